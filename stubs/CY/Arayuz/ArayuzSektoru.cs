// Stand-in for the missing CY framework: what a sector with a window hands the host (no WPF types here).
using CY.Veri;

namespace CY.Arayuz;

public sealed class Marka
{
    public string Ad { get; init; } = "";
    public string AsciiAd { get; init; } = "";
    public string UrunKodu { get; init; } = "";
    public string Sektor { get; init; } = "";
    public string Slogan { get; init; } = "";
    public string Renk { get; init; } = "";
    public string Ikon { get; init; } = "";
    public string Surum { get; init; } = "";
    /// <summary>"ikon|metin" maddeleri.</summary>
    public IReadOnlyList<string> GirisMaddeleri { get; init; } = Array.Empty<string>();
}

/// <summary>Ekran görüntüsü alınacak bir hedef: "s:sayfa" ya da "r:rapor" ve parametreleri.</summary>
public sealed record EkranSenaryosu(string Ad, string Hedef, object? Parametreler = null);

public abstract class ArayuzSektoru : Sektor
{
    public abstract Marka Marka { get; }
    public virtual string SektorSatiri => "";
    public virtual string GirisBasligi => "";
    public virtual string FirmaEtiketi => "";
    public virtual string FirmaOrnegi => "";
    public virtual string DemoFirmaAdi => "";
    public virtual IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app) { yield break; }
}
