// Stand-in for the missing CY framework: a printable document (heading, blocks) rendered to PDF.
namespace CY.Belge;

/// <summary>
/// Bir belge: başlık (firma, belge adı, alt başlık, tarih) ve sırayla yazılan bloklar. <see cref="Pdf"/> A4 PDF üretir.
/// </summary>
public sealed class BelgeYazici : BelgeIcerigi
{
    public BelgeYazici(string firma, string baslik, string? altBaslik, DateTime tarih, bool yatay = false)
    {
        Firma = firma;
        Baslik = baslik;
        AltBaslik = altBaslik;
        Tarih = tarih;
        Yatay = yatay;
    }

    public string Firma { get; }
    public string Baslik { get; }
    public string? AltBaslik { get; }
    public DateTime Tarih { get; }

    /// <summary>Yatay A4.</summary>
    public bool Yatay { get; }

    /// <summary>Her sayfaya çapraz, soluk basılan yazı (ör. "TASLAK").</summary>
    public string? Filigran { get; set; }

    /// <summary>Yan yana iki sütun.</summary>
    public void IkiSutun(Action<BelgeIcerigi> sol, Action<BelgeIcerigi> sag)
    {
        var s = new BelgeIcerigi();
        var g = new BelgeIcerigi();
        sol(s);
        sag(g);
        Bloklar.Add(new IkiSutunBlogu(s, g));
    }

    /// <summary>Yan yana, eşit genişlikte metin kutuları.</summary>
    public void Kutular(params KutuIcerigi[] kutular) => Bloklar.Add(new KutularBlogu(kutular));

    /// <summary>
    /// Başlık satırı sayfa başında yinelenen tablo. <paramref name="sagYasli"/> sağa yaslanan sütunların sırası (0'dan),
    /// <paramref name="toplamSatiri"/> tablonun altına vurgulu eklenen satır. Boş (null) hücre boş kalır.
    /// </summary>
    public void Tablo(IEnumerable<string> basliklar, IEnumerable<IReadOnlyList<string?>> satirlar,
        IEnumerable<int>? sagYasli = null, IEnumerable<string?>? toplamSatiri = null)
        => Bloklar.Add(new TabloBlogu(basliklar.ToList(), satirlar.ToList(),
            (sagYasli ?? []).ToHashSet(), toplamSatiri?.ToList()));

    /// <summary>Belgenin altına yan yana imza alanları.</summary>
    public void Imzalar(params Imza[] imzalar) => Bloklar.Add(new ImzalarBlogu(imzalar));

    /// <summary>Belgeyi PDF olarak üretir.</summary>
    public byte[] Pdf() => new BelgeCizici(this).Ciz();
}
