// Stand-in for the missing CY framework: saving documents and tables next to the data file and opening them.
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Belge ve tablo dışa aktarımı: veri dosyasının yanındaki <c>Belgeler</c> klasörüne kaydedip açar.</summary>
public static class DisaAktar
{
    /// <summary>Belgeyi <c>dosyaAdi.pdf</c> olarak kaydeder ve açar.</summary>
    public static void Pdf(Uygulama app, BelgeYazici belge, string dosyaAdi)
        => Ac(Kaydet(app, Uzanti(dosyaAdi, ".pdf"), belge.Pdf()));

    /// <summary>
    /// Tabloyu <c>dosyaAdi.csv</c> olarak (UTF-8 BOM'lu, <c>;</c> ayraçlı, sayılar noktalı) kaydeder ve açar.
    /// CSV'de sayfa olmadığından <paramref name="sayfaAdi"/> dosyaya yazılmaz.
    /// </summary>
    public static void Tablo(Uygulama app, string dosyaAdi, string sayfaAdi, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        var sb = new StringBuilder();
        sb.Append(string.Join(";", basliklar.Select(Alan))).Append("\r\n");
        foreach (var satir in satirlar)
            sb.Append(string.Join(";", satir.Select(d => Alan(Hucre(d))))).Append("\r\n");
        var icerik = new UTF8Encoding(true).GetPreamble().Concat(new UTF8Encoding(false).GetBytes(sb.ToString())).ToArray();
        Ac(Kaydet(app, Uzanti(dosyaAdi, ".csv"), icerik));
    }

    /// <summary>
    /// İçeriği veri dosyasının yanındaki <c>Belgeler</c> klasörüne yazar ve yolu döndürür. Ad dosya adına uygun hale
    /// getirilir; aynı adlı dosya başka bir programda açık olduğu için yazılamazsa "ad (2).uzantı" denenir.
    /// </summary>
    public static string Kaydet(Uygulama app, string dosyaAdi, byte[] icerik)
    {
        string klasor = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(app.Dosya)) ?? ".", "Belgeler");
        Directory.CreateDirectory(klasor);
        string ad = GuvenliAd(dosyaAdi);
        string govde = Path.GetFileNameWithoutExtension(ad), uzanti = Path.GetExtension(ad);
        for (int i = 1; ; i++)
        {
            string yol = Path.Combine(klasor, i == 1 ? ad : $"{govde} ({i}){uzanti}");
            try
            {
                File.WriteAllBytes(yol, icerik);
                return yol;
            }
            catch (IOException) when (i < 20 && File.Exists(yol)) { }
        }
    }

    /// <summary>Dosyayı işletim sisteminin varsayılan programıyla açar; ilişkili program yoksa bir şey yapmaz.</summary>
    public static void Ac(string yol)
    {
        try
        {
            using var _ = Process.Start(new ProcessStartInfo(yol) { UseShellExecute = true });
        }
        catch (Win32Exception) { }
    }

    static string Uzanti(string ad, string uzanti)
        => ad.EndsWith(uzanti, StringComparison.OrdinalIgnoreCase) ? ad : ad + uzanti;

    static string GuvenliAd(string ad)
    {
        var yasak = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToHashSet();
        string temiz = new string(ad.Select(c => yasak.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return temiz.Length == 0 ? "belge" : temiz;
    }

    static string Hucre(object? d) => d switch
    {
        null => string.Empty,
        string s => s,
        DateTime t => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        bool b => b ? "1" : "0",
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => d.ToString() ?? string.Empty,
    };

    static string Alan(string metin)
        => metin.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0 || metin != metin.Trim()
            ? "\"" + metin.Replace("\"", "\"\"") + "\""
            : metin;
}
