/*
 * Covers intake records: pricing of each item from customer, tier and per-part prices with its
 * surcharges, totals, barcodes, and the due date that skips Sunday. It also covers price validity
 * dates, weighbridge and risk-limit warnings, and the locks that a production batch puts on an
 * intake and its items. Id finds rows by a single field, and Gun picks the next given weekday so
 * weekend due-date rules can be tested on any day. Kabul merges extra header fields onto the
 * customer and date and saves the header and items together with the silent option.
 */
using CY.Veri;
using Xunit;

namespace KaplamaHanePro.Tests;

public class KabulTestleri
{
    /// <summary>
    /// Returns the id of the first row, by id order, whose field equals the value; it throws if
    /// there is none.
    /// </summary>
    static long Id(Uygulama a, string v, string alan, object d) => a.Listele(v, new Kosul { [alan] = d }, "id ASC", 1)[0].Id;
    static long Hizmet(Uygulama a, string ad) => Id(a, "hizmet", "hizmet_adi", ad);
    /// <summary>
    /// Returns the next date falling on the given weekday, counting today, plus ek days. (target −
    /// today + 7) % 7 is always 0–6. For example, today Wednesday (3) and target Friday (5) gives
    /// (5 − 3 + 7) % 7 = 2 days ahead.
    /// </summary>
    static string Gun(DayOfWeek d, int ek = 0) => Tr.TarihEkle(Tr.Bugun(), ((int)d - (int)Saat.Bugun.DayOfWeek + 7) % 7 + ek);
    static long Kabul(Uygulama a, string cari, string tarih, Kayit ek, params Kayit[] k)
        => a.Kaydet("kabul", new Kayit { ["cari_id"] = Id(a, "cari", "kisa_ad", cari), ["kabul_tarihi"] = tarih }.Birlestir(ek), null, k, KaydetSecenek.SessizSecenek);

    [Fact]
    public void Yeni_kabul_fiyatlanir_barkodlanir_termini_pazari_atlar()
    {
        using var app = DemoDosyasi.Ac();
        long akin = Id(app, "cari", "kisa_ad", "Akın Mobilya"), toz = Hizmet(app, "Elektrostatik toz boya (m²)");
        // A part card with a customer-specific price of 7.5 per piece. The third item uses it
        // because the price list has no per-piece price.
        long kart = app.Kaydet("parca_karti", new Kayit { ["cari_id"] = akin, ["parca_adi"] = "Kulp", ["ozel_birim_fiyat"] = 7.5, ["ozel_fiyat_birimi"] = "adet" });
        // A Friday intake, so the lead time has to cross the weekend.
        string cuma = Gun(DayOfWeek.Friday);
        long id = Kabul(app, "Akın Mobilya", cuma, new Kayit(),
            // Sandalye kartı 3,2 kg / 0,45 m²: 100 adet → 320 kg, 45 m²; müşteri fiyatı 82 × metalik %20 = 98,40; 45 × 98,40 + 100 × 4 maskeleme = 4.828
            new Kayit { ["hizmet_id"] = toz, ["parca_karti_id"] = Id(app, "parca_karti", "parca_adi", "Sandalye iskeleti"), ["adet"] = 100, ["ral_grubu"] = "metalik", ["maskeleme"] = 1 },
            // genel liste ≥ 1000 kg kademesi 16 × zorluk 1,5 = 24; 1200 × 24 = 28.800
            new Kayit { ["hizmet_id"] = Hizmet(app, "Toz boya — konstrüksiyon (kg)"), ["adet"] = 30, ["kg"] = 1200, ["zorluk"] = 1.5 },
            // adet fiyatı listede yok → parça kartı 7,5; 40 × 7,5 = 300
            new Kayit { ["hizmet_id"] = toz, ["parca_karti_id"] = kart, ["adet"] = 40, ["fiyat_birimi"] = "adet" });
        var k = app.Bul("kabul", id);
        var kk = app.Kalemler("kabul", id);
        Assert.Equal((45m, 320m, 98.40m, 4828m), (kk[0].Ondalik("m2"), kk[0].Ondalik("kg"), kk[0].Ondalik("efektif_fiyat"), kk[0].Ondalik("tutar")));
        Assert.Equal((24m, 28800m), (kk[1].Ondalik("efektif_fiyat"), kk[1].Ondalik("tutar")));
        Assert.Equal((7.5m, 300m), (kk[2].Ondalik("efektif_fiyat"), kk[2].Ondalik("tutar")));
        // Weight 320 + 1200 = 1520, since the third item carries no kg. Area is 45, from the first
        // item only. Estimated amount 4828 + 28800 + 300 = 33928.
        Assert.Equal((1520m, 45m, 33928m), (k.Ondalik("kalem_toplam_kg"), k.Ondalik("toplam_m2"), k.Ondalik("tahmini_tutar")));
        // en uzun süre 4 iş günü: cumartesi, pazartesi, salı, çarşamba
        Assert.Equal(Tr.TarihEkle(cuma, 5), k.Metin("termin_tarihi"));
        Assert.Equal("kabul", k.Metin("durum"));
        // Each barcode is the intake number followed by a two-digit item sequence in save order.
        Assert.Equal(new[] { "-01", "-02", "-03" }, kk.Select(x => x.Metin("barkod")[k.Metin("kabul_no").Length..]));
        Assert.All(kk, x => Assert.Equal(("bekliyor", 0L), (x.Metin("kalem_durum"), x.Tam("onay_gerekli"))));
    }

    [Fact]
    public void Acil_ve_ekspres_zammi_termini_ve_kademe_toplami()
    {
        using var app = DemoDosyasi.Ac();
        long toz = Hizmet(app, "Elektrostatik toz boya (m²)");
        // A Saturday intake, so the next working day is Monday.
        string cts = Gun(DayOfWeek.Saturday);
        long id = Kabul(app, "Marmara Tarım", cts, new Kayit { ["oncelik"] = "acil" },
            new Kayit { ["hizmet_id"] = toz, ["adet"] = 10, ["m2"] = 91 },
            // kg verilmiş, m² yok: 64 / 3,2 × 0,45 = 9 m²
            new Kayit { ["hizmet_id"] = toz, ["parca_karti_id"] = Id(app, "parca_karti", "parca_adi", "Sandalye iskeleti"), ["adet"] = 10, ["kg"] = 64 });
        var kk = app.Kalemler("kabul", id);
        // 91 + 9 = 100 m² → kademe 88; acil %25 → 110
        Assert.Equal((9m, 110m), (kk[1].Ondalik("m2"), kk[1].Ondalik("efektif_fiyat")));
        Assert.Equal((10010m, 990m), (kk[0].Ondalik("tutar"), kk[1].Ondalik("tutar")));
        // The urgent lead time ends on the following Monday, Saturday + 2, because Sunday is
        // skipped.
        Assert.Equal(Tr.TarihEkle(cts, 2), app.Bul("kabul", id).Metin("termin_tarihi"));
        // ekspres: 95 × (1 + 2 × %25) = 142,50; pazar kabulü 0 gün → pazartesi
        id = Kabul(app, "Marmara Tarım", Tr.TarihEkle(cts, 1), new Kayit { ["oncelik"] = "ekspres" }, new Kayit { ["hizmet_id"] = toz, ["adet"] = 1, ["m2"] = 10 });
        Assert.Equal(142.50m, app.Kalemler("kabul", id)[0].Ondalik("efektif_fiyat"));
        Assert.Equal(Tr.TarihEkle(cts, 2), app.Bul("kabul", id).Metin("termin_tarihi"));
    }

    [Fact]
    public void Fiyat_gecerlilik_tarihleri_sinirlar_dahil()
    {
        using var app = DemoDosyasi.Ac();
        long galv = Hizmet(app, "Sıcak daldırma galvaniz"), kum = Hizmet(app, "Kumlama Sa 2½");
        // A customer-specific metallic price that starts five days from today.
        app.Kaydet("hizmet_fiyat", new Kayit { ["hizmet_id"] = kum, ["cari_id"] = Id(app, "cari", "kisa_ad", "Marmara Tarım"), ["birim"] = "m2", ["ral_grubu"] = "metalik",
            ["min_miktar"] = 0, ["birim_fiyat"] = 60, ["gecerlilik_baslangic"] = Tr.TarihEkle(Tr.Bugun(), 5) });
        decimal Fiyat(string cari, int gun, Kayit kalem)
            => app.Kalemler("kabul", Kabul(app, cari, Tr.TarihEkle(Tr.Bugun(), gun), new Kayit(), kalem))[0].Ondalik("efektif_fiyat");
        // Güneş Panel sözleşme fiyatı 28, bitişi bugün + 20; sonrasında genel liste 32
        var g = new Kayit { ["hizmet_id"] = galv, ["adet"] = 5, ["kg"] = 100 };
        // Day 20 is the contract's last day and still gets 28; the end date is inclusive. Day 21
        // falls back to the general 32.
        Assert.Equal(28m, Fiyat("Güneş Panel", 20, g));
        Assert.Equal(32m, Fiyat("Güneş Panel", 21, g));
        // metalik satır başlamadan genel 75 × metalik %20 = 90; başlayınca 60, zamsız
        var k = new Kayit { ["hizmet_id"] = kum, ["adet"] = 5, ["m2"] = 10, ["ral_grubu"] = "metalik" };
        // Day 4 is before the start and gets the general price with the metallic surcharge. Day 5
        // is the start day, and the special price applies from then.
        Assert.Equal(90m, Fiyat("Marmara Tarım", 4, k));
        Assert.Equal(60m, Fiyat("Marmara Tarım", 5, k));
    }

    [Fact]
    public void Kantar_farki_ve_risk_limiti_bildirilir()
    {
        using var app = DemoDosyasi.Ac();
        app.Kaydet("cari", new Kayit { ["unvan"] = "Riskli Ltd", ["kisa_ad"] = "Riskli", ["cari_tipi"] = "musteri", ["risk_limiti"] = 1000 });
        // Called once to discard notifications already queued, so the next call returns only those
        // raised by this intake.
        app.BildirimleriAl();
        // net 1000 − 200 = 800 kg, kalemler 700 kg: %12,5 > %3; tutar 700 × 18 = 12.600, KDV'li 15.120 > 1.000
        long id = Kabul(app, "Riskli", Tr.Bugun(), new Kayit { ["kantar_brut_kg"] = 1000, ["kantar_dara_kg"] = 200 },
            new Kayit { ["hizmet_id"] = Hizmet(app, "Toz boya — konstrüksiyon (kg)"), ["adet"] = 7, ["kg"] = 700 });
        var b = app.BildirimleriAl();
        Assert.Contains(b, x => x.Tur == "uyari" && x.Mesaj.Contains("kantar"));
        Assert.Contains(b, x => x.Tur == "uyari" && x.Mesaj.Contains("risk limiti") && x.Mesaj.Contains("15.120"));
        // tolerans %15: kantar uyarısı yok; risk yalnız yeni kabulde
        app.AyarYaz("sektor_kantar_tolerans", 15);
        app.Kaydet("kabul", new Kayit(), id, app.Kalemler("kabul", id), KaydetSecenek.SessizSecenek);
        Assert.Empty(app.BildirimleriAl());
    }

    [Fact]
    public void Partiye_bagli_kalem_ve_kabul_silinemez_iptal_edilemez()
    {
        using var app = DemoDosyasi.Ac();
        // All 10 pieces of this demo item are in a production batch, which blocks the edits that
        // follow.
        var kalem = app.Bul("kabul_kalem", Id(app, "kabul_kalem", "parca_tanimi", "Balkon korkuluğu"))!;
        long id = kalem.Tam("kabul_id");
        // Saving the intake with an empty item list amounts to deleting the item, and this is
        // refused.
        var e = Assert.Throws<Hata>(() => app.Kaydet("kabul", new Kayit(), id, new List<Kayit>()));
        Assert.Contains("kabulden silinemez", e.Message);
        // Lowering the count to 5, below the 10 already in the batch, is refused.
        kalem["adet"] = 5; // 10 adedin hepsi partide
        Assert.Contains("az olamaz", Assert.Throws<Hata>(() => app.Kaydet("kabul", new Kayit(), id, [kalem])).Message);
        Assert.Contains("kabul silinemez", Assert.Throws<Hata>(() => app.Sil("kabul", id)).Message);
        Assert.Contains("iptal edilemez", Assert.Throws<Hata>(() => app.Kaydet("kabul", new Kayit { ["durum"] = "iptal" }, id)).Message);
        // parti silinince kabul iptal edilir, durumu kalemlerden geri yazılmaz; sonra silinir
        app.Sil("parti", app.Db.DegerTam("SELECT `parti_id` FROM `parti_kalem` WHERE `kabul_kalem_id` = ?", kalem.Id));
        // Cancellation is now allowed. The status stays iptal rather than being recomputed from
        // the items, and the intake can then be deleted.
        app.Kaydet("kabul", new Kayit { ["durum"] = "iptal" }, id);
        Assert.Equal("iptal", app.Bul("kabul", id)!.Metin("durum"));
        app.Sil("kabul", id);
        Assert.Null(app.Bul("kabul", id));
    }
}
