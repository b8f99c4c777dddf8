// Stand-in for the missing CY framework: seeded random values for demo data.
namespace CY.Veri;

/// <summary>Demo verisi için tohumlu rastgele değerler: her demo yüklemesi aynı veriyi üretir.</summary>
public static class Demo
{
    static Random rastgele = new(2026);
    static readonly string[] Adlar = ["Ahmet", "Mehmet", "Ayşe", "Fatma", "Mustafa", "Zeynep", "Ali", "Elif", "Hüseyin", "Emine", "Hasan", "Merve", "İbrahim", "Esra", "Osman", "Gül"];
    static readonly string[] Soyadlar = ["Yılmaz", "Kaya", "Demir", "Şahin", "Çelik", "Yıldız", "Yıldırım", "Öztürk", "Aydın", "Özdemir", "Arslan", "Doğan", "Kılıç", "Aslan", "Çetin", "Koç"];
    const string PlakaHarfleri = "ABCDEFGHJKLMNPRSTUVYZ";

    internal static void Sifirla() => rastgele = new Random(2026);

    /// <summary>[enAz, enCok] aralığında tam sayı.</summary>
    public static long Sayi(long enAz, long enCok) => rastgele.NextInt64(enAz, enCok + 1);

    /// <summary>Denetim basamağı geçerli 10 haneli vergi kimlik numarası.</summary>
    public static string Vkn()
    {
        var r = new int[10];
        int toplam = 0;
        for (int i = 0; i < 9; i++)
        {
            r[i] = (int)Sayi(i == 0 ? 1 : 0, 9);
            int v = (r[i] + 9 - i) % 10;
            toplam += v == 9 ? 9 : v * (1 << (9 - i)) % 9;
        }
        r[9] = (10 - toplam % 10) % 10;
        return string.Concat(r);
    }

    public static string Telefon() => $"05{Sayi(30, 55)} {Sayi(100, 999)} {Sayi(10, 99)} {Sayi(10, 99)}";

    public static string AdSoyad() => Adlar[Sayi(0, Adlar.Length - 1)] + " " + Soyadlar[Sayi(0, Soyadlar.Length - 1)];

    public static string Plaka(string ilKodu)
    {
        var harf = string.Concat(Enumerable.Range(0, (int)Sayi(1, 3)).Select(_ => PlakaHarfleri[(int)Sayi(0, PlakaHarfleri.Length - 1)]));
        return $"{ilKodu} {harf} {Sayi(harf.Length == 3 ? 10 : 100, harf.Length == 1 ? 9999 : 999)}";
    }
}
