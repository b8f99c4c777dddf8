// Stand-in for the missing CY framework: the blocks a print function writes into a document.
namespace CY.Belge;

/// <summary>Paragraf hizası.</summary>
public enum Hiza { Sol, Orta, Sag }

/// <summary><c>Kutular</c> için başlıklı, satır satır metin kutusu. Satırlar <c>**kalın**</c> ve <c>\n</c> içerebilir.</summary>
public sealed class KutuIcerigi
{
    public KutuIcerigi(string baslik, IReadOnlyList<string> satirlar)
    {
        Baslik = baslik;
        Satirlar = satirlar;
    }

    public string Baslik { get; }
    public IReadOnlyList<string> Satirlar { get; }
}

/// <summary>İmza alanı: başlık ve altında gri açıklama (ad soyad, kaşe…).</summary>
public sealed class Imza
{
    public Imza(string baslik, string? alt = null)
    {
        Baslik = baslik;
        Alt = alt;
    }

    public string Baslik { get; }
    public string? Alt { get; }
}

/// <summary>
/// Bir kutunun ya da sütunun içine yazılabilen bloklar. İçerik metinlerinde (paragraf, not, tanım değeri, kutu
/// satırı, tablo hücresi) <c>**kalın**</c> ve <c>\n</c> (satır sonu) işaretlenir; kullanıcı metni
/// <see cref="BelgeBicim.Kacis"/> ile olduğu gibi kalır. Başlıklar (kutu, tablo sütunu, tanım adı, imza) düz metindir.
/// </summary>
public class BelgeIcerigi
{
    internal List<Blok> Bloklar { get; } = new();

    /// <summary>Başlıklı, düz metinli kutu.</summary>
    public void Kutu(string baslik, string metin)
    {
        var icerik = new BelgeIcerigi();
        icerik.Paragraf(metin);
        Bloklar.Add(new KutuBlogu(baslik, icerik));
    }

    /// <summary>Başlıklı kutu; içi <paramref name="icerik"/> ile yazılır.</summary>
    public void Kutu(string baslik, Action<BelgeIcerigi> icerik)
    {
        var ic = new BelgeIcerigi();
        icerik(ic);
        Bloklar.Add(new KutuBlogu(baslik, ic));
    }

    /// <summary>Ad – değer satırları. Yalnız boşluktan oluşan değer elle doldurulacak noktalı satır olur.</summary>
    public void TanimTablosu(IEnumerable<(string, string?)> satirlar)
        => Bloklar.Add(new TanimBlogu(satirlar.ToList()));

    public void Paragraf(string metin, int boyut = 9, Hiza hiza = Hiza.Sol, bool gri = false)
        => Bloklar.Add(new ParagrafBlogu(metin, boyut, hiza, gri));

    /// <summary>Küçük puntolu açıklama.</summary>
    public void Not(string metin) => Bloklar.Add(new NotBlogu(metin));

    /// <summary>
    /// Dikey çubuklardan oluşan SVG (<see cref="Barkod.Svg"/>): <c>&lt;rect&gt;</c> öğelerinin x ve genişliği çizilir.
    /// SVG birimi piksel (1/96 inç) sayılır; <paramref name="yukseklik"/> da piksel.
    /// </summary>
    public void Svg(string svg, double yukseklik) => Bloklar.Add(new SvgBlogu(svg, yukseklik));
}

internal abstract record Blok;

internal sealed record KutuBlogu(string Baslik, BelgeIcerigi Icerik) : Blok;

internal sealed record KutularBlogu(IReadOnlyList<KutuIcerigi> Kutular) : Blok;

internal sealed record IkiSutunBlogu(BelgeIcerigi Sol, BelgeIcerigi Sag) : Blok;

internal sealed record TanimBlogu(IReadOnlyList<(string Ad, string? Deger)> Satirlar) : Blok;

internal sealed record TabloBlogu(IReadOnlyList<string> Basliklar, IReadOnlyList<IReadOnlyList<string?>> Satirlar,
    IReadOnlySet<int> SagYasli, IReadOnlyList<string?>? Toplam) : Blok;

internal sealed record NotBlogu(string Metin) : Blok;

internal sealed record ParagrafBlogu(string Metin, int Boyut, Hiza Hiza, bool Gri) : Blok;

internal sealed record ImzalarBlogu(IReadOnlyList<Imza> Imzalar) : Blok;

internal sealed record SvgBlogu(string Svg, double Yukseklik) : Blok;
