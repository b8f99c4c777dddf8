/*
 * Tests how stock movements change a material's stock quantity and unit cost. Small helpers find a
 * material by name, save a movement without prompts and read back (stock, unit cost). Each test
 * opens the demo data with DemoDosyasi.Ac and disposes it at the end, so the expected numbers
 * start from the demo's seed stock, such as grit at 1,650 units and a cost of 38.
 */
using CY.Veri;
using Xunit;

namespace KaplamaHanePro.Tests;

public class StokTestleri
{
    /// <summary>
    /// Returns the lowest-id material with exactly this name; indexing [0] throws if no row
    /// matches.
    /// </summary>
    static long Malzeme(Uygulama a, string ad) => a.Listele("malzeme", new Kosul { ["malzeme_adi"] = ad }, "id ASC", 1)[0].Id;
    static long Hareket(Uygulama a, long m, string tur, decimal miktar, decimal? bm = null)
        => a.Kaydet("stok_hareket", new Kayit { ["tarih"] = Tr.Simdi(), ["malzeme_id"] = m, ["hareket_turu"] = tur, ["miktar"] = miktar, ["birim_maliyet"] = bm }, null, null, KaydetSecenek.SessizSecenek);
    static (decimal, decimal) Durum(Uygulama a, long m) { var k = a.Bul("malzeme", m)!; return (k.Ondalik("stok_miktar"), k.Ondalik("birim_maliyet")); }

    [Fact]
    public void Hareket_isareti_birim_maliyeti_ve_ortalama_alis_maliyeti()
    {
        using var app = DemoDosyasi.Ac();
        long grit = Malzeme(app, "Çelik grit G40");   // demo: alış 2.000 × 38, tüketim 350
        // The purchase is entered as −1000 but read back as +1000 with a total of 1000 × 50 =
        // 50,000, so the stored sign comes from the movement type and not from the input.
        var h = app.Bul("stok_hareket", Hareket(app, grit, "alis", -1000, 50))!;
        Assert.Equal((1000m, 50000m), (h.Ondalik("miktar"), h.Ondalik("tutar")));
        // stok 1.650 + 1.000; ortalama (2.000 × 38 + 1.000 × 50) / 3.000 = 42
        Assert.Equal((2650m, 42m), Durum(app, grit));
        // A consumption of 50 is stored as −50 at the current average of 42, giving 50 × 42 =
        // 2,100; the average stays 42.
        h = app.Bul("stok_hareket", Hareket(app, grit, "tuketim_diger", 50))!;
        Assert.Equal((-50m, 42m, 2100m), (h.Ondalik("miktar"), h.Ondalik("birim_maliyet"), h.Ondalik("tutar")));
        Assert.Equal((2600m, 42m), Durum(app, grit));
    }

    [Fact]
    public void Tasinan_hareket_iki_malzemeyi_yeniler_parti_tuketimini_yalniz_yonetici_siler()
    {
        using var app = DemoDosyasi.Ac();
        long grit = Malzeme(app, "Çelik grit G40"), asit = Malzeme(app, "Hidroklorik asit %32 (asitleme)");
        long id = Hareket(app, grit, "alis", 1000, 50);
        // Only malzeme_id changes: grit returns to its seed 1,650 at 38 and the acid takes on the
        // purchase.
        app.Kaydet("stok_hareket", new Kayit { ["malzeme_id"] = asit }, id, null, KaydetSecenek.SessizSecenek);
        Assert.Equal((1650m, 38m), Durum(app, grit));
        // asit: alış 3.000 × 9, takviye 450 → 2.550 + 1.000; (27.000 + 50.000) / 4.000 = 19,25
        Assert.Equal((3550m, 19.25m), Durum(app, asit));

        var t = app.Listele("stok_hareket", new Kosul { ["hareket_turu"] = "tuketim_parti" }, "id ASC", 1)[0];
        var (stok, _) = Durum(app, t.Tam("malzeme_id"));
        // While logged in as the operator, deleting a batch consumption fails with "partiden
        // yönetilir"; after Cikis the same delete goes through.
        app.Kimlik.GirisYap("operator@demo.local", "Demo1234");
        Assert.Contains("partiden yönetilir", Assert.Throws<Hata>(() => app.Sil("stok_hareket", t.Id)).Message);
        app.Kimlik.Cikis();
        app.Sil("stok_hareket", t.Id);
        // Deleting subtracts the movement's signed quantity, so removing a negative consumption
        // raises the stock.
        Assert.Equal(stok - t.Ondalik("miktar"), Durum(app, t.Tam("malzeme_id")).Item1);
    }
}
