// Stand-in for the missing CY framework: Code 128 (subset B) barcodes as module widths and as SVG.
using System.Globalization;
using System.Text;
using CY.Veri;

namespace CY.Belge;

/// <summary>Code 128, yalnız B alt kümesi: her karakter bir sembol (sayı dizileri C'ye sıkıştırılmaz).</summary>
public static class Barkod
{
    /// <summary>Her iki yanda bırakılan sessiz bölge (modül).</summary>
    public const int SessizBolge = 10;

    const int BaslaB = 104, Dur = 106;

    // Sembol değeri 0..106 → çubuk, boşluk, çubuk, boşluk, çubuk, boşluk genişlikleri (Dur'da 7 öğe).
    static readonly string[] Desenler =
    {
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    };

    /// <summary>
    /// Modül genişlikleri, sırayla: başla (B), her karakter, sağlama, dur; çubukla başlayıp çubuk/boşluk dönüşümlü.
    /// Toplam <c>11 × (uzunluk + 2) + 13</c> modüldür.
    /// </summary>
    public static IReadOnlyList<int> Moduller(string metin)
    {
        ArgumentNullException.ThrowIfNull(metin);
        var semboller = new List<int> { BaslaB };
        foreach (char c in metin)
        {
            if (c < ' ' || c > '~') throw new Hata($"Barkoda yazılamayan karakter: '{c}' ({metin}). Code 128 B yalnız ASCII 32–126 karakterlerini kodlar.");
            semboller.Add(c - ' ');
        }
        long toplam = BaslaB;
        for (int i = 1; i < semboller.Count; i++) toplam += (long)semboller[i] * i;
        semboller.Add((int)(toplam % 103));
        semboller.Add(Dur);

        var moduller = new List<int>(semboller.Count * 6 + 1);
        foreach (int s in semboller)
            foreach (char d in Desenler[s])
                moduller.Add(d - '0');
        return moduller;
    }

    /// <summary>
    /// Barkodun SVG'si: her çubuk bir <c>&lt;rect&gt;</c>; iki yanda <see cref="SessizBolge"/> modül boşluk.
    /// <paramref name="modul"/> ve <paramref name="yukseklik"/> piksel.
    /// </summary>
    public static string Svg(string metin, double modul, double yukseklik)
    {
        if (modul <= 0 || yukseklik <= 0) throw new ArgumentOutOfRangeException(nameof(modul), "Modül ve yükseklik pozitif olmalı.");
        var moduller = Moduller(metin);
        int toplam = moduller.Sum() + 2 * SessizBolge;
        var sb = new StringBuilder();
        sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"").Append(S(toplam * modul))
          .Append("\" height=\"").Append(S(yukseklik))
          .Append("\" viewBox=\"0 0 ").Append(S(toplam * modul)).Append(' ').Append(S(yukseklik))
          .Append("\" shape-rendering=\"crispEdges\">");
        int x = SessizBolge;
        for (int i = 0; i < moduller.Count; i++)
        {
            if (i % 2 == 0)
                sb.Append("<rect x=\"").Append(S(x * modul)).Append("\" y=\"0\" width=\"").Append(S(moduller[i] * modul))
                  .Append("\" height=\"").Append(S(yukseklik)).Append("\" fill=\"#000\"/>");
            x += moduller[i];
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    static string S(double d) => Math.Round(d, 4).ToString("0.####", CultureInfo.InvariantCulture);
}
