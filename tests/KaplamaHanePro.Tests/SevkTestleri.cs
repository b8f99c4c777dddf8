/*
 * Tests shipments against demo acceptance lines. Each shipment checks ready and returnable counts,
 * prices each row pro rata to its line's area, adds the minimum charge once and enforces the
 * customer's risk limit. Cancelling or deleting a shipment puts its units back to ready, while an
 * invoiced shipment is frozen. The helpers find lines by barcode suffix and build rows whose state
 * defaults to islenmis.
 */
using CY.Veri;
using Xunit;

namespace KaplamaHanePro.Tests;

/// <summary>Sevk: hazır ve iade adedi, minimum iş bedeli, risk limiti, faturalı sevk, iptal ve silme.</summary>
public class SevkTestleri
{
    static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;

    static long Cari(Uygulama app, string ad) => app.Listele("cari", new Kosul { ["kisa_ad"] = ad }, null, 1)[0].Id;
    /// <summary>
    /// First acceptance line whose barcode ends in a dash followed by the given suffix.
    /// </summary>
    static Kayit KK(Uygulama app, string barkodSonu) => app.Listele("kabul_kalem", new Kosul { ["barkod LIKE"] = "%-" + barkodSonu })[0];
    static Kayit SevkOf(Uygulama app, string cari) => app.Listele("sevk", new Kosul { ["cari_id"] = Cari(app, cari) })[0];
    static Kayit Satir(long kk, long adet, string durum = "islenmis") => new() { ["kabul_kalem_id"] = kk, ["adet"] = adet, ["islem_durumu"] = durum };
    static long Sevk(Uygulama app, string cari, params Kayit[] satirlar) => app.Kaydet("sevk", new Kayit { ["cari_id"] = Cari(app, cari) }, null, satirlar, S);
    /// <summary>
    /// Asserts that the action throws Hata and returns the message, so tests can match its wording.
    /// </summary>
    static string Red(Action is_) => Assert.Throws<Hata>(is_).Message;
    /// <summary>
    /// Records a nonconformance at the quality stage with a return decision. This lowers the line's
    /// ready count and makes those units returnable.
    /// </summary>
    static void Iade(Uygulama app, long kk, long adet) => app.Kaydet("uygunsuzluk", new Kayit { ["kabul_kalem_id"] = kk, ["asama"] = "kalite",
        ["kaynak"] = "musteri_kaynakli", ["adet"] = adet, ["karar"] = "iade" }, null, null, S);

    [Fact]
    public void Hazir_is_sevk_edilir_tutari_ve_kalemi_guncellenir()
    {
        using var app = DemoDosyasi.Ac();
        var kk = KK(app, "0007-02"); // Yıldız Raf RAL 7035: 200 adet hazır, 680 kg, 115,4 m², 88 ₺/m²
        // Ships 50 of the line's 200 ready units.
        long sid = Sevk(app, "Yıldız Raf", Satir(kk.Id, 50));
        var s = app.Bul("sevk", sid);
        var sk = app.Kalemler("sevk", sid).Single();
        // 115,4 × 50/200 = 28,85 m² × 88 = 2.538,80 ₺; 680 × 50/200 = 170 kg
        Assert.Equal(("sevk_edildi", 2538.80m, 170m), (s.Metin("durum"), s.Ondalik("toplam_tutar"), s.Ondalik("kalem_toplam_kg")));
        Assert.Equal((28.85m, 88m, 2538.80m), (sk.Ondalik("faturalanacak_miktar"), sk.Ondalik("birim_fiyat"), sk.Ondalik("tutar")));
        kk = app.Bul("kabul_kalem", kk.Id);
        // Ready drops to 150 and shipped rises to 50.
        Assert.Equal((150L, 50L), (kk.Tam("hazir_adet"), kk.Tam("sevk_adet")));
    }

    [Fact]
    public void Baska_musterinin_kalemi_hazirdan_ve_iadeden_fazlasi_reddedilir()
    {
        using var app = DemoDosyasi.Ac();
        long kk = KK(app, "0007-02").Id;
        // A line belonging to another customer cannot go on this shipment.
        Assert.Contains("başka bir müşteriye ait", Red(() => Sevk(app, "Yıldız Raf", Satir(KK(app, "0008-01").Id, 1))));
        // Kalitede 3 adede iade kararı: hazır 200 − 3 = 197, iade edilebilir 3. Aynı kalemin satırları toplanır.
        Iade(app, kk, 3);
        // 100 + 98 = 198 exceeds 197 ready.
        Assert.Contains("hazır adet 197, girilen 198", Red(() => Sevk(app, "Yıldız Raf", Satir(kk, 100), Satir(kk, 98))));
        // Four returned units exceed the 3 returnable, even though the 10 normal units fit.
        Assert.Contains("iade edilebilecek adet 3 ", Red(() => Sevk(app, "Yıldız Raf", Satir(kk, 10), Satir(kk, 4, "iade"))));
        // Kayıtlı sevk düzeltilirken kendi adedi izne eklenir: 500 (hazır 0 + 500) kalır, 501 reddedilir.
        long s6 = SevkOf(app, "Yıldız Raf").Id, kk10 = KK(app, "0007-01").Id;
        // Re-saving the demo shipment with 500 units of another line is accepted.
        app.Kaydet("sevk", new Kayit(), s6, new[] { Satir(kk10, 500) }, S);
        Assert.Contains("hazır adet 500, girilen 501", Red(() => app.Kaydet("sevk", new Kayit(), s6, new[] { Satir(kk10, 501) }, S)));
    }

    [Fact]
    public void Iade_satiri_bedelsizdir_ve_irsaliyenin_faturalanmasini_engellemez()
    {
        using var app = DemoDosyasi.Ac();
        long kk = KK(app, "0007-02").Id;
        Iade(app, kk, 3);
        // Ten normal units plus the 3 returned units on one shipment.
        long sid = Sevk(app, "Yıldız Raf", Satir(kk, 10), Satir(kk, 3, "iade"));
        var sk = app.Kalemler("sevk", sid);
        // 115,4 × 10/200 = 5,77 m² × 88 = 507,76; iade satırı bedelsiz
        Assert.Equal((507.76m, 0m, 0m), (sk[0].Ondalik("tutar"), sk[1].Ondalik("tutar"), sk[1].Ondalik("faturalanacak_miktar")));
        // The returned count is recorded on the line.
        Assert.Equal(3, app.Bul("kabul_kalem", kk).Tam("sevk_iade_adet"));
        // Value throws if no draft is produced for the customer.
        long fid = Kh.FaturaTaslagi(app, Cari(app, "Yıldız Raf"))!.Value;
        app.Kaydet("fatura", new Kayit { ["durum"] = "kesildi" }, fid, null, S);
        // Issuing the invoice marks the shipment faturalandi despite its free return row.
        Assert.Equal("faturalandi", app.Bul("sevk", sid).Metin("durum"));
    }

    [Fact]
    public void Minimum_is_bedeli_kabul_ve_hizmet_basina_bir_kez_ilk_satira_eklenir()
    {
        using var app = DemoDosyasi.Ac();
        long kk = KK(app, "0008-01").Id; // Akın: 300 adet 34,56 m², 82 ₺/m²; toz boya asgarisi 750 ₺
        // 34.56 × 10/300 = 1.152 m² and 34.56 × 20/300 = 2.304 m².
        long s1 = Sevk(app, "Akın Mobilya", Satir(kk, 10), Satir(kk, 20));
        var sk = app.Kalemler("sevk", s1);
        // 1,152 m² × 82 = 94,46; 2,304 m² × 82 = 188,93; fark 750 − 283,39 = 466,61 ilk satıra: 561,07
        Assert.Equal((466.61m, 561.07m), (sk[0].Ondalik("min_bedel_farki"), sk[0].Ondalik("tutar")));
        Assert.Equal((0m, 188.93m), (sk[1].Ondalik("min_bedel_farki"), sk[1].Ondalik("tutar")));
        // The total is lifted to exactly the 750 minimum.
        Assert.Equal(750m, app.Bul("sevk", s1).Ondalik("toplam_tutar"));
        // Aynı kabul ve hizmetin sonraki sevki asgariye tamamlanmaz.
        Assert.Equal(94.46m, app.Bul("sevk", Sevk(app, "Akın Mobilya", Satir(kk, 10))).Ondalik("toplam_tutar"));
    }

    [Fact]
    public void Risk_limiti_asimi_kullaniciyi_durdurur_yonetici_sevki_isaretlenir()
    {
        using var app = DemoDosyasi.Ac();
        long kk = KK(app, "0007-02").Id;
        // Açık sevk 25.388 + 100 adet (57,7 m² × 88 = 5.077,60) = 30.465,60 × 1,20 = 36.558,72 = limit: aşılmaz.
        app.Db.Sorgu("UPDATE `cari` SET `risk_limiti` = 36558.72 WHERE `kisa_ad` = 'Yıldız Raf'");
        Assert.True(app.Kimlik.GirisYap("kabul@demo.local", "Demo1234"));
        // At exactly the limit the acceptance user can ship, and no risk approval is recorded.
        Assert.True(app.Bul("sevk", Sevk(app, "Yıldız Raf", Satir(kk, 100))).Bos("risk_onayi"));
        // İkinci 100 adet: (30.465,60 + 5.077,60) × 1,20 = 42.651,84 > limit
        Assert.Contains("Risk limiti aşılıyor", Red(() => Sevk(app, "Yıldız Raf", Satir(kk, 100))));
        app.Kimlik.Cikis();
        // After logout the same over-limit shipment saves, with risk_onayi set and a warning
        // raised.
        long sid = Sevk(app, "Yıldız Raf", Satir(kk, 100));
        Assert.False(app.Bul("sevk", sid).Bos("risk_onayi"));
        Assert.Contains(app.BildirimleriAl(), b => b.Tur == "uyari" && b.Mesaj.Contains("Risk limiti aşıldı"));
    }

    [Fact]
    public void Faturali_sevk_iptal_edilemez_degistirilemez_silinemez()
    {
        using var app = DemoDosyasi.Ac();
        // An invoiced demo shipment.
        long sid = SevkOf(app, "Bursa Otomotiv").Id; // faturası kesilmiş
        // It cannot be cancelled or deleted.
        Assert.Contains("iptal edilemez", Red(() => app.Kaydet("sevk", new Kayit { ["durum"] = "iptal" }, sid, null, S)));
        Assert.Contains("silinemez", Red(() => app.Sil("sevk", sid)));
        app.Kimlik.GirisYap("kabul@demo.local", "Demo1234");
        // Even an unchanged re-save of its rows is refused, and the shipment keeps its state and
        // single row.
        Assert.Contains("Faturaya aktarılmış", Red(() => app.Kaydet("sevk", new Kayit(), sid, app.Kalemler("sevk", sid), S)));
        Assert.Equal(("faturalandi", 1), (app.Bul("sevk", sid).Metin("durum"), app.Kalemler("sevk", sid).Count));
    }

    [Fact]
    public void Iptal_ve_silinen_sevkin_kalemleri_yeniden_hazir_olur()
    {
        using var app = DemoDosyasi.Ac();
        var s = SevkOf(app, "Marmara Tarım"); // 60 çamurluk + 8 şasi, faturasız
        // Cancels a demo shipment that has no invoice.
        app.Kaydet("sevk", new Kayit { ["durum"] = "iptal" }, s.Id, null, S);
        var kk = KK(app, "0005-01");
        // The line is back to 60 ready with none shipped, and it and its acceptance return to
        // hazir.
        Assert.Equal((60L, 0L, "hazir"), (kk.Tam("hazir_adet"), kk.Tam("sevk_adet"), kk.Metin("kalem_durum")));
        Assert.Equal("hazir", app.Bul("kabul", kk.Tam("kabul_id")).Metin("durum"));
        // The cancelled shipment leaves nothing to invoice for that customer.
        Assert.Null(Kh.FaturaTaslagi(app, s.Tam("cari_id")));
        // Adetler başka sevkle çıkınca iptal sevk geri açılamaz.
        Sevk(app, "Marmara Tarım", Satir(kk.Id, 60));
        // Once another shipment takes those 60 units, reopening the cancelled one is refused.
        Assert.Contains("hazır adet 0, girilen 60", Red(() => app.Kaydet("sevk", new Kayit { ["durum"] = "sevk_edildi" }, s.Id, null, S)));
        app.Sil("sevk", SevkOf(app, "Yıldız Raf").Id);
        Assert.Equal(500, KK(app, "0007-01").Tam("hazir_adet"));
    }
}
