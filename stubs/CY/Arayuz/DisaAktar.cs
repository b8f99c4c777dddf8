// Stand-in for the missing CY framework: saving documents and tables next to the data file and opening them.
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using CY.Belge;
using CY.Veri;
using MiniExcelLibs;

namespace CY.Arayuz;

/// <summary>Belge ve tablo dışa aktarımı: veri dosyasının yanındaki <c>Belgeler</c> klasörüne kaydedip açar.</summary>
public static class DisaAktar
{
    /// <summary>Belgeyi <c>dosyaAdi.pdf</c> olarak kaydeder ve açar.</summary>
    public static void Pdf(Uygulama app, BelgeYazici belge, string dosyaAdi)
        => Ac(Kaydet(app, Uzanti(dosyaAdi, ".pdf"), belge.Pdf()));

    /// <summary>
    /// Tabloyu <c>dosyaAdi.xlsx</c> olarak, adı <paramref name="sayfaAdi"/> olan tek sayfalı bir çalışma kitabına (ilk satır
    /// başlıklar; sayılar sayı hücresi, metinler metin) kaydeder ve açar.
    /// </summary>
    public static void Tablo(Uygulama app, string dosyaAdi, string sayfaAdi, IReadOnlyList<string> basliklar, IEnumerable<IReadOnlyList<object?>> satirlar)
    {
        // Sütun anahtarları sıra numarasıdır: başlıklar da ilk satır olarak yazılır, aynı başlık iki kez geçebilir.
        var sayfa = new[] { basliklar.Cast<object?>().ToList() }.Concat(satirlar)
            .Select(satir => satir.Select((d, i) => (i, d)).ToDictionary(h => h.i.ToString(CultureInfo.InvariantCulture), h => h.d));
        using var akis = new MemoryStream();
        MiniExcel.SaveAs(akis, sayfa, printHeader: false, sheetName: sayfaAdi);
        Ac(Kaydet(app, Uzanti(dosyaAdi, ".xlsx"), akis.ToArray()));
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
}
