// Stand-in for the missing CY framework: the sector's registrations (hooks, pages, documents, demo, tests).
using CY.Arayuz;
using CY.Belge;

namespace CY.Veri;

public delegate Kayit KaydetOnceKancasi(Kayit kayit, Kayit? eski, Uygulama app, List<Kayit>? kalemler);
public delegate void KaydetSonraKancasi(Kayit kayit, Kayit? eski, Uygulama app, List<Kayit>? kalemler);

/// <summary>Sektörün <c>Davranislar(d)</c> içinde yaptığı bütün kayıtlar; veri motoru ve arayüz bunları okur.</summary>
public sealed class Davranis
{
    public Dictionary<string, List<KaydetOnceKancasi>> KaydetOnceler { get; } = new();
    public Dictionary<string, List<KaydetSonraKancasi>> KaydetSonralar { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilOnceler { get; } = new();
    public Dictionary<string, List<Action<Kayit, Uygulama>>> SilSonralar { get; } = new();
    public Dictionary<string, Dictionary<string, Func<Kayit, Uygulama, object?>>> Sanallar { get; } = new();
    public Dictionary<string, List<Func<Kayit, Uygulama, object?>>> DetayEkleri { get; } = new();
    public Dictionary<string, List<Func<Kayit, Uygulama, string?>>> SatirRenkleri { get; } = new();
    public Dictionary<string, SortedDictionary<int, Func<Kayit, Uygulama, bool>>> IslemKosullari { get; } = new();
    public SortedDictionary<int, Func<Uygulama, object?>> PanoBolumleri { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Raporlar { get; } = new();
    public Dictionary<string, Func<Uygulama, SayfaBaglami, object>> Sayfalar { get; } = new();
    public Dictionary<string, Func<Kayit, Uygulama, bool>> BelgeKosullari { get; } = new();
    public Dictionary<string, Action<BelgeYazici, Kayit, Uygulama>> Belgeler { get; } = new();
    public Dictionary<string, string> IslemAdlari { get; } = new();
    public List<Action<Uygulama>> DemoYukleyiciler { get; } = new();
    public List<(string Ad, Action<Uygulama> Test)> Testler { get; } = new();

    static void Ekle<T>(Dictionary<string, List<T>> sozluk, string anahtar, T deger)
    {
        if (!sozluk.TryGetValue(anahtar, out var liste)) sozluk[anahtar] = liste = new List<T>();
        liste.Add(deger);
    }

    public void KaydetOnce(string varlik, Func<Kayit, Kayit?, Uygulama, List<Kayit>?, Kayit> f) => Ekle(KaydetOnceler, varlik, new KaydetOnceKancasi(f));
    public void KaydetSonra(string varlik, Action<Kayit, Kayit?, Uygulama, List<Kayit>?> f) => Ekle(KaydetSonralar, varlik, new KaydetSonraKancasi(f));
    public void SilOnce(string varlik, Action<Kayit, Uygulama> f) => Ekle(SilOnceler, varlik, f);
    public void SilSonra(string varlik, Action<Kayit, Uygulama> f) => Ekle(SilSonralar, varlik, f);
    public void DetayEk(string varlik, Func<Kayit, Uygulama, object?> f) => Ekle(DetayEkleri, varlik, f);
    public void SatirRengi(string varlik, Func<Kayit, Uygulama, string?> f) => Ekle(SatirRenkleri, varlik, f);

    public void Sanal(string varlik, string alan, Func<Kayit, Uygulama, object?> f)
    {
        if (!Sanallar.TryGetValue(varlik, out var alanlar)) Sanallar[varlik] = alanlar = new();
        alanlar[alan] = f;
    }

    public void IslemKosulu(string varlik, int islemNo, Func<Kayit, Uygulama, bool> f)
    {
        if (!IslemKosullari.TryGetValue(varlik, out var kosullar)) IslemKosullari[varlik] = kosullar = new();
        kosullar[islemNo] = f;
    }

    public void PanoOzel(int sira, Func<Uygulama, object?> f) => PanoBolumleri[sira] = f;
    public void Rapor(string ad, Func<Uygulama, SayfaBaglami, object> f) => Raporlar[ad] = f;
    public void Sayfa(string ad, Func<Uygulama, SayfaBaglami, object> f) => Sayfalar[ad] = f;
    public void BelgeKosulu(string belge, Func<Kayit, Uygulama, bool> f) => BelgeKosullari[belge] = f;
    public void BelgeYaz(string belge, Action<BelgeYazici, Kayit, Uygulama> f) => Belgeler[belge] = f;
    public void IslemAdi(string islem, string ad) => IslemAdlari[islem] = ad;
    public void Demo(Action<Uygulama> yukle) => DemoYukleyiciler.Add(yukle);
    public void Test(string ad, Action<Uygulama> test) => Testler.Add((ad, test));
}
