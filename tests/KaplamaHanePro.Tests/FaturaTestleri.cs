/*
 * Exercises invoice and collection rules on a fresh demo copy per test. Customer fields are
 * sometimes set with raw SQL first, so that the defaults copied onto a new invoice and the totals
 * derived from them are known. Fatura builds a one-line invoice on a fixed date. Toplamlar reads
 * the six amount fields in a fixed order, so a whole calculation is checked as one tuple. Red runs
 * an action that must be refused and returns the Hata message for a Contains check. Later steps
 * within a test read records again with Bul, because saves and deletions rewrite the statuses and
 * amounts of related invoices, shipments and collections.
 */
using CY.Veri;
using Xunit;

namespace KaplamaHanePro.Tests;

/// <summary>Fatura ve tahsilat: cari varsayılanları, iskonto/tevkifatlı toplamlar, taslak silme, iptal, tahsil durumu.</summary>
public class FaturaTestleri
{
    static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;

    /// <summary>
    /// Returns only the id of the first customer with that short name; the [0] index throws when
    /// there is none.
    /// </summary>
    static long Cari(Uygulama app, string ad) => app.Listele("cari", new Kosul { ["kisa_ad"] = ad }, null, 1)[0].Id;
    /// <summary>
    /// Takes the customer's first invoice; the tests rely on the demo holding the one invoice each
    /// comment describes.
    /// </summary>
    static Kayit FaturaOf(Uygulama app, string cari) => app.Listele("fatura", new Kosul { ["cari_id"] = Cari(app, cari) })[0];
    /// <summary>
    /// Fails the test unless the action throws Hata, and returns the message so callers can check a
    /// fragment of it.
    /// </summary>
    static string Red(Action is_) => Assert.Throws<Hata>(is_).Message;
    static long Tahsil(Uygulama app, Kayit t, long? id = null) => app.Kaydet("tahsilat", t, id, null, S);
    /// <summary>
    /// Builds an invoice with a single line of miktar × birim_fiyat on a fixed date. The expected
    /// due dates are that date plus the customer's payment term.
    /// </summary>
    static Kayit Fatura(Uygulama app, string cari, decimal miktar, decimal fiyat, string durum = "taslak")
        => app.Bul("fatura", app.Kaydet("fatura", new Kayit { ["cari_id"] = Cari(app, cari), ["fatura_tarihi"] = "2026-03-10", ["durum"] = durum },
            null, new[] { new Kayit { ["aciklama"] = "İş", ["miktar"] = miktar, ["birim_fiyat"] = fiyat } }, S));
    static (decimal, decimal, decimal, decimal, decimal, decimal) Toplamlar(Kayit f) => (f.Ondalik("ara_toplam"), f.Ondalik("iskonto_tutari"),
        f.Ondalik("matrah"), f.Ondalik("kdv_tutari"), f.Ondalik("tevkifat_tutari"), f.Ondalik("genel_toplam"));

    [Fact]
    public void Cari_varsayilanlari_ve_iskonto_tevkifatli_toplamlar()
    {
        using var app = DemoDosyasi.Ac();
        // Akın: %3 iskonto, e-fatura mükellefi, 30 gün vade; tevkifat oranı var ama tevkifata tabi değil.
        app.Db.Sorgu("UPDATE `cari` SET `tevkifata_tabi` = 0, `tevkifat_orani` = 50 WHERE `kisa_ad` = 'Akın Mobilya'");
        var f = Fatura(app, "Akın Mobilya", 10, 100);
        // 30 days after the fixed invoice date gives the expected due date; kdv_orani 20 is the
        // rate used in every total below.
        Assert.Equal(("e_fatura", "2026-04-09", 3m, 0m, 20m), (f.Metin("tur"), f.Metin("vade_tarihi"),
            f.Ondalik("iskonto_yuzde"), f.Ondalik("tevkifat_orani"), f.Ondalik("kdv_orani")));
        // 1.000 − %3 (30) = 970; KDV 194; genel 1.164
        Assert.Equal((1000m, 30m, 970m, 194m, 0m, 1164m), Toplamlar(f));
        // Marmara Tarım: tevkifata tabi %50 (5/10), %10 iskonto; e-arşiv, 60 gün vade. Yarım kuruşlar yukarı yuvarlanır (Kh.Yuvarla).
        app.Db.Sorgu("UPDATE `cari` SET `tevkifata_tabi` = 1, `tevkifat_orani` = 50, `iskonto_yuzde` = 10 WHERE `kisa_ad` = 'Marmara Tarım'");
        // A unit price of 1000.05 is chosen so that the discount, VAT and withholding each land on
        // an exact half kuruş, which tests the rounding direction.
        f = Fatura(app, "Marmara Tarım", 1, 1000.05m);
        Assert.Equal(("e_arsiv", "2026-05-09", 10m, 50m), (f.Metin("tur"), f.Metin("vade_tarihi"), f.Ondalik("iskonto_yuzde"), f.Ondalik("tevkifat_orani")));
        // iskonto 100,005 → 100,01; matrah 900,04; KDV 180,008 → 180,01; tevkifat 90,005 → 90,01; genel 990,04
        Assert.Equal((1000.05m, 100.01m, 900.04m, 180.01m, 90.01m, 990.04m), Toplamlar(f));
    }

    [Fact]
    public void Taslakta_minimum_is_bedeli_farki_ayri_kalem_olur()
    {
        using var app = DemoDosyasi.Ac();
        long cari = Cari(app, "Akın Mobilya");
        // The LIKE picks the item whose barcode ends in -0008-01. Its area per piece is 34.56 /
        // 300 = 0.1152 m², so the 10 pieces shipped next give 1.152 m².
        long kk = app.Listele("kabul_kalem", new Kosul { ["barkod LIKE"] = "%-0008-01" })[0].Id; // 300 adet 34,56 m², 82 ₺/m²
        app.Kaydet("sevk", new Kayit { ["cari_id"] = cari }, null, new[] { new Kayit { ["kabul_kalem_id"] = kk, ["adet"] = 10 } }, S);
        // FaturaTaslagi returns a nullable id, and .Value asserts that a draft was produced from
        // the new unbilled shipment.
        var f = app.Bul("fatura", Kh.FaturaTaslagi(app, cari)!.Value);
        var k = app.Kalemler("fatura", f.Id);
        // 1,152 m² × 82 = 94,46; asgari 750'ye fark 655,54 tek adetlik ek bedel satırı
        Assert.Equal((1.152m, 94.46m, 1m, 655.54m), (k[0].Ondalik("miktar"), k[0].Ondalik("tutar"), k[1].Ondalik("miktar"), k[1].Ondalik("tutar")));
        // 750 − %3 = 727,50; KDV 145,50; genel 873
        Assert.Equal((750m, 22.5m, 727.5m, 145.5m, 0m, 873m), Toplamlar(f));
    }

    [Fact]
    public void Yalniz_taslak_silinir_ve_sevk_kalemleri_serbest_kalir()
    {
        using var app = DemoDosyasi.Ac();
        long taslak = FaturaOf(app, "Ege Alüminyum").Id;
        // The draft's first line points at a shipment item. The test checks that the item is
        // released once the draft is deleted.
        long sk = app.Kalemler("fatura", taslak)[0].Tam("sevk_kalem_id");
        app.Sil("fatura", taslak);
        Assert.True(app.Bul("sevk_kalem", sk).Bos("fatura_id"));

        var kesik = FaturaOf(app, "Uludağ Çelik"); // tahsil edilmiş
        Assert.Contains("Kesilmiş fatura silinemez", Red(() => app.Sil("fatura", kesik.Id)));
        // Even with this user logged in, saving the issued invoice with its lines is refused with
        // the "cannot be changed" message.
        app.Kimlik.GirisYap("ofis@demo.local", "Demo1234");
        Assert.Contains("kalemleri değiştirilemez", Red(() => app.Kaydet("fatura", new Kayit(), kesik.Id, app.Kalemler("fatura", kesik.Id), S)));
        // İptal edilen fatura sevk kalemlerini bırakır; yeni taslak irsaliye tutarına kuruşu kuruşuna eşit:
        // 3.246,35 kg × 26,50 = 86.028,275 → 86.028,28; 681,65 × 26,50 = 18.063,725 → 18.063,73; toplam 104.092,01
        app.Kaydet("fatura", new Kayit { ["durum"] = "iptal" }, kesik.Id, null, S);
        // After the cancellation the shipment is back to sevk_edildi, its total is unchanged, and
        // no line keeps an invoice link or the billed flag.
        var sevk = app.Listele("sevk", new Kosul { ["cari_id"] = kesik.Tam("cari_id") })[0];
        Assert.Equal(("sevk_edildi", 104092.01m), (sevk.Metin("durum"), sevk.Ondalik("toplam_tutar")));
        Assert.All(app.Kalemler("sevk", sevk.Id), r => Assert.True(r.Bos("fatura_id") && r.Bos("faturalandi")));
        // Because the lines are free again, a new draft can be built, and its subtotal equals the
        // shipment total to the kuruş.
        Assert.Equal(104092.01m, app.Bul("fatura", Kh.FaturaTaslagi(app, kesik.Tam("cari_id"))!.Value).Ondalik("ara_toplam"));
    }

    [Fact]
    public void Tam_tahsilat_faturayi_kapatir_silinince_geri_acar()
    {
        using var app = DemoDosyasi.Ac();
        var f = FaturaOf(app, "Bursa Otomotiv"); // kesildi: 10.500 × 1,20 = 12.600
        // The collection is given only the invoice. The expected cari_id shows the customer is
        // taken from the invoice, and paying the full 12600 marks both the collection and the
        // invoice as tahsil_edildi.
        long t = Tahsil(app, new Kayit { ["fatura_id"] = f.Id, ["tutar"] = 12600, ["yontem"] = "havale_eft" });
        Assert.Equal((f.Tam("cari_id"), "tahsil_edildi"), (app.Bul("tahsilat", t).Tam("cari_id"), app.Bul("tahsilat", t).Metin("durum")));
        f = app.Bul("fatura", f.Id);
        Assert.Equal(("tahsil_edildi", 12600m, 0m), (f.Metin("durum"), f.Ondalik("tahsil_edilen"), f.Ondalik("kalan")));
        // Deleting the collection puts the invoice back to kesildi with the whole 12600
        // outstanding.
        app.Sil("tahsilat", t);
        f = app.Bul("fatura", f.Id);
        Assert.Equal(("kesildi", 0m, 12600m), (f.Metin("durum"), f.Ondalik("tahsil_edilen"), f.Ondalik("kalan")));
    }

    [Fact]
    public void Baska_carinin_faturasi_reddedilir_cek_portfoyde_karsiliksiz_sayilmaz()
    {
        using var app = DemoDosyasi.Ac();
        var f = FaturaOf(app, "Bursa Otomotiv");
        Assert.Contains("başka bir cariye ait", Red(() => Tahsil(app, new Kayit { ["cari_id"] = Cari(app, "Akın Mobilya"),
            ["fatura_id"] = f.Id, ["tutar"] = 100, ["yontem"] = "nakit" })));
        // A cheque still in the portfolio counts as paid: 12600 − 2600 leaves 10000 outstanding,
        // giving kismi_tahsil.
        long cek = Tahsil(app, new Kayit { ["fatura_id"] = f.Id, ["tutar"] = 2600, ["yontem"] = "cek", ["cek_no"] = "1" });
        Assert.Equal("portfoyde", app.Bul("tahsilat", cek).Metin("durum"));
        Assert.Equal(("kismi_tahsil", 10000m), (app.Bul("fatura", f.Id).Metin("durum"), app.Bul("fatura", f.Id).Ondalik("kalan")));
        // Marking the cheque as bounced removes it from the invoice entirely: the status returns
        // to kesildi and the collected amount returns to 0.
        Tahsil(app, new Kayit { ["durum"] = "karsiliksiz" }, cek);
        Assert.Equal(("kesildi", 0m), (app.Bul("fatura", f.Id).Metin("durum"), app.Bul("fatura", f.Id).Ondalik("tahsil_edilen")));
        // Akın'ın çeki (5.769,69) yeni faturaya (1.164) taşınınca iki fatura da yeniden hesaplanır.
        var akinCek = app.Listele("tahsilat", new Kosul { ["cari_id"] = Cari(app, "Akın Mobilya") })[0];
        long yeni = Fatura(app, "Akın Mobilya", 10, 100, "kesildi").Id;
        // Only fatura_id is changed. The old invoice reopens as kesildi, and the new one, 1164, is
        // fully paid because the 5769.69 cheque exceeds it.
        Tahsil(app, new Kayit { ["fatura_id"] = yeni }, akinCek.Id);
        Assert.Equal("kesildi", app.Bul("fatura", akinCek.Tam("fatura_id")).Metin("durum"));
        Assert.Equal("tahsil_edildi", app.Bul("fatura", yeni).Metin("durum"));
    }
}
