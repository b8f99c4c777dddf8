/*
 * Tests customer account and delivery behaviour, each against its own fresh copy of the demo data
 * file. The areas covered are computed fields on part cards and equipment, a customer's balance
 * and in-house quantities, grouping of ready work with its message and storage fee, and the
 * messaging link built from phone numbers. Every test opens its copy through DemoDosyasi.Ac inside
 * a using, so changes made in one test do not reach another. The helpers save with the silent
 * option S and then read the record back by id. Assertions therefore see the values the save
 * filled in, not the dictionary that was passed in.
 */
using CY.Veri;
using Xunit;

namespace KaplamaHanePro.Tests;

public class CariTeslimTestleri
{
    static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;
    static string Gun(int n) => Tr.TarihEkle(Tr.Bugun(), n);
    /// <summary>
    /// Returns the first customer, ordered by id, whose kisa_ad equals the name. The [0] index
    /// throws if the demo has no such customer.
    /// </summary>
    static Kayit Cari(Uygulama app, string ad) => app.Listele("cari", new Kosul { ["kisa_ad"] = ad }, "id ASC", 1)[0];
    /// <summary>
    /// Saves, then re-reads with Bul; the ! assumes the returned id is found. With an id, the tests
    /// pass only the changed fields and rely on the other stored fields staying as they were.
    /// </summary>
    static Kayit Kaydet(Uygulama app, string v, Kayit k, long? id = null) => app.Bul(v, app.Kaydet(v, k, id, null, S))!;

    [Fact]
    public void Parca_birim_m2_olculerden_ekipman_sonraki_tarihleri_periyottan_hesaplanir()
    {
        using var app = DemoDosyasi.Ac();
        // Saves a new part card and returns the birim_m2 that the save derived from the card's
        // geometry.
        decimal M2(Kayit p) => Kaydet(app, "parca_karti", p).Ondalik("birim_m2");
        // Profil: 6 m boy × 0,16 m çevre = 0,96 m² (kalınlık ve kg verilse de)
        Assert.Equal(0.96m, M2(new() { ["geometri"] = "profil_boru", ["boy_mm"] = 6000, ["cevre_mm"] = 160, ["kalinlik_mm"] = 2, ["birim_kg"] = 9 }));
        // Sac: 2 yüz × kg / (yoğunluk × kalınlık): alüminyum 2 × 5,4 / (2,70 × 2) = 2; cinsi boşsa çelik 2 × 3,14 / (7,85 × 1) = 0,8
        Assert.Equal(2m, M2(new() { ["geometri"] = "sac", ["malzeme_cinsi"] = "aluminyum", ["kalinlik_mm"] = 2, ["birim_kg"] = 5.4m }));
        Assert.Equal(0.8m, M2(new() { ["geometri"] = "sac", ["kalinlik_mm"] = 1, ["birim_kg"] = 3.14m }));
        // When birim_m2 is given directly, the test expects 0.45 to be kept rather than the 0.96
        // that the 6000 mm × 160 mm dimensions would give.
        Assert.Equal(0.45m, M2(new() { ["geometri"] = "profil_boru", ["boy_mm"] = 6000, ["cevre_mm"] = 160, ["birim_m2"] = 0.45m }));

        // 31.01.2026 + 12 ay = 31.01.2027; 31.08.2025 + 6 ay = 28.02.2026 (ay sonu)
        var e = Kaydet(app, "ekipman", new() { ["ad"] = "KÖ-3", ["son_kalibrasyon"] = "2026-01-31", ["kalibrasyon_periyot_ay"] = 12,
            ["son_periyodik_kontrol"] = "2025-08-31", ["periyodik_kontrol_ay"] = 6 });
        // Month addition clamps to the month's last day: six months after the 31st lands in
        // February, which has no 31st, so the 28th is expected.
        Assert.Equal(("2027-01-31", "2026-02-28"), (e.Metin("sonraki_kalibrasyon"), e.Metin("sonraki_periyodik_kontrol")));
        // Yalnız son kalibrasyon değişince saklı periyotla yeniden hesaplanır
        Assert.Equal("2027-03-15", Kaydet(app, "ekipman", new() { ["son_kalibrasyon"] = "2026-03-15" }, e.Id).Metin("sonraki_kalibrasyon"));
    }

    [Fact]
    public void Cari_bakiyesi_kesilen_faturayla_artar_tahsilatla_duser_yalniz_fiyat_gorene_gosterilir()
    {
        using var app = DemoDosyasi.Ac();
        var ege = Cari(app, "Ege Alüminyum");
        var bakiye = app.Davranis.Sanallar["cari"]["bakiye"];
        // Single() also asserts that the demo holds exactly one shipment and one invoice for this
        // customer.
        long sevk = app.Listele("sevk", new Kosul { ["cari_id"] = ege.Id }).Single().Id;
        long fatura = app.Listele("fatura", new Kosul { ["cari_id"] = ege.Id }).Single().Id;
        // Demo: 19.800 ₺ sevk taslak faturada; taslak bakiyeye girmez, sevk faturalanmamış sayılır (kendisi hariç: 0)
        Assert.Equal(0m, bakiye(ege, app));
        // The second call passes the shipment's own id as the one to leave out. Since that
        // shipment is the customer's only unbilled one, the result drops from 19800 to 0.
        Assert.Equal((19800m, 0m), (Kh.CariFaturalanmamis(app, ege.Id), Kh.CariFaturalanmamis(app, ege.Id, sevk)));
        // Kesilince 19.800 + %20 KDV = 23.760 borç; nakit 3.760 düşer, karşılıksız çek düşmez: 20.000
        app.Kaydet("fatura", new Kayit { ["durum"] = "kesildi" }, fatura, null, S);
        // Once the invoice is issued, its shipment no longer counts as unbilled.
        Assert.Equal(0m, Kh.CariFaturalanmamis(app, ege.Id));
        Assert.Equal(23760m, bakiye(ege, app));
        // The (string?) cast gives both tuples the same element type, because the cash
        // collection's status is null.
        foreach (var (tutar, yontem, durum) in new[] { (3760m, "nakit", (string?)null), (1000m, "cek", "karsiliksiz") })
            app.Kaydet("tahsilat", new Kayit { ["cari_id"] = ege.Id, ["tutar"] = tutar, ["yontem"] = yontem, ["durum"] = durum }, null, null, S);
        Assert.Equal(20000m, bakiye(ege, app));
        // The balance delegate depends on who is logged in. This user still gets 20000, but after
        // the next login the same call returns null, matching the test's rule that only users who
        // may see prices get a balance.
        Assert.True(app.Kimlik.GirisYap("kabul@demo.local", "Demo1234"));
        Assert.Equal(20000m, bakiye(ege, app));
        Assert.True(app.Kimlik.GirisYap("kalite@demo.local", "Demo1234"));
        Assert.Null(bakiye(ege, app));
    }

    [Fact]
    public void Cari_iceride_iptal_olmayan_kabullerin_kalanini_sayar_pasif_cari_gri()
    {
        using var app = DemoDosyasi.Ac();
        var ege = Cari(app, "Ege Alüminyum");
        // Demo: sevk edilen kabul 0; işlemdeki kabul 80 + 40 adet, 384 + 192 kg
        Assert.Equal((120L, 576m), Kh.CariIcerideki(app, ege.Id));
        // The new intake has one item of 10 pieces and 50 kg, so both totals rise by exactly that:
        // 120 + 10 = 130 and 576 + 50 = 626.
        long kabul = app.Kaydet("kabul", new Kayit { ["cari_id"] = ege.Id }, null,
            [new Kayit { ["parca_tanimi"] = "Kapı kolu", ["adet"] = 10, ["kg"] = 50 }], S);
        Assert.Equal((130L, 626m), Kh.CariIcerideki(app, ege.Id));
        // Cancelling the intake removes its item from the count, so the totals return to 120 and
        // 576.
        app.Kaydet("kabul", new Kayit { ["durum"] = "iptal" }, kabul, null, S);
        Assert.Equal((120L, 576m), Kh.CariIcerideki(app, ege.Id));

        // Single() asserts that the customer table has exactly one row-colour rule. It gives null
        // for an active customer and "gri" once aktif is saved as 0.
        var renk = app.Davranis.SatirRenkleri["cari"].Single();
        Assert.Null(renk(ege, app));
        Assert.Equal("gri", renk(Kaydet(app, "cari", new() { ["aktif"] = 0 }, ege.Id), app));
    }

    [Fact]
    public void Hazir_isler_musteriye_gore_toplanir_mesaj_sablondan_ardiye_ucretsiz_gunden_sonra()
    {
        using var app = DemoDosyasi.Ac();
        var akin = Cari(app, "Akın Mobilya");
        // Akın: 299/300 hazır kalem (10 gün önce) ve işlemdeki kabulden 50/100 adet (20 gün önce) hazır
        var ids = app.Db.KolonTam("SELECT kk.`id` FROM `kabul_kalem` kk JOIN `kabul` k ON k.`id` = kk.`kabul_id` WHERE k.`cari_id` = ? AND kk.`kalan_adet` > 0 ORDER BY kk.`id`", akin.Id);
        long k1 = ids[0], k2 = ids[1];
        // These writes go through app.Db rather than app.Kaydet. They set fixed ready dates and
        // amounts so the ordering, message and fee arithmetic below is predictable.
        app.Db.Guncelle("kabul_kalem", new Kayit { ["hazir_tarihi"] = Gun(-10), ["tutar"] = 3000 }, k1);
        app.Db.Guncelle("kabul_kalem", new Kayit { ["hazir_adet"] = 50, ["hazir_tarihi"] = Gun(-20), ["tutar"] = 2000 }, k2);

        var gruplar = Kh.TeslimBekleyenler(app);
        // Groups must come out sorted by customer id with no customer repeated: the distinct,
        // ordered id list has to equal the raw list.
        Assert.Equal(gruplar.Select(g => g.CariId).Distinct().Order(), gruplar.Select(g => g.CariId));
        var hazir = gruplar.Single(g => g.CariId == akin.Id).Kalemler;
        // Within a group the oldest-ready item comes first: k2, ready 20 days ago, precedes k1,
        // ready 10 days ago, which reverses their id order.
        Assert.Equal([k2, k1], hazir.Select(k => k.Id));
        // Passing a customer id limits the result to that customer's single group.
        Assert.Equal([akin.Id], Kh.TeslimBekleyenler(app, akin.Id).Select(g => g.CariId));

        // Tutar: 2.000 × 50/100 + 3.000 × 299/300 = 1.000 + 2.990 = 3.990
        Assert.Equal("Sayın Akın Mobilya, aşağıdaki işleriniz hazırdır:\n"
            + $"• {hazir[0].Metin("barkod")}: 50 adet RAL 7016 mat Elektrostatik toz boya (m²) (Sandalye iskeleti)\n"
            + $"• {hazir[1].Metin("barkod")}: 299 adet RAL 7016 mat Elektrostatik toz boya (m²) (Masa ayağı 40×40 kutu profil)\n"
            + "Tutar: 3.990,00 ₺ + KDV. Teslim saatlerimiz: hafta içi 08:00–18:00.\nDemirtaş Kaplama Yüzey İşlem San. ve Tic. Ltd. Şti.",
            Kh.HazirMesaj(app, akin, hazir));
        // With a custom template, known placeholders are filled in and an unknown one such as {x}
        // stays as written. The expected text carries neither the "+ KDV" suffix nor the footer of
        // the default message.
        app.AyarYaz("sektor_whatsapp_hazir_sablonu", "{musteri}: {tutar} {x}");
        Assert.Equal("Akın Mobilya: 3.990,00 ₺ {x}", Kh.HazirMesaj(app, akin, hazir));

        // Ardiye 150 ₺/ton·gün, 15 ücretsiz gün: (20 − 15) × 320 kg × 50/100 / 1000 × 150 = 120; 10 gün → 0
        Assert.Equal((120m, 0m), (Kh.Ardiye(app, hazir[0], akin), Kh.Ardiye(app, hazir[1], akin)));
        // Güneş Panel 7 ücretsiz gün: hazır 300/300, 2.880 kg, 10 gün: (10 − 7) × 2,88 × 150 = 1.296
        var gunes = Cari(app, "Güneş Panel");
        // hazir_tarihi is changed only on the returned in-memory record and never saved. The fee
        // call uses that value, so this is enough for the assertion.
        var g1 = Kh.TeslimBekleyenler(app, gunes.Id).Single().Kalemler.Single();
        g1["hazir_tarihi"] = Gun(-10);
        Assert.Equal(1296m, Kh.Ardiye(app, g1, gunes));
        // Clearing the per-ton-per-day rate setting to null makes the fee 0 even for the item that
        // is 20 days past ready.
        app.AyarYaz("sektor_ardiye_tl_ton_gun", null);
        Assert.Equal(0m, Kh.Ardiye(app, hazir[0], akin));

        // İptal kabulün kalemi, yalnız iadesi bekleyen kalem
        app.Db.Guncelle("kabul", new Kayit { ["durum"] = "iptal" }, hazir[0].Tam("kabul_id"));
        app.Db.Guncelle("kabul_kalem", new Kayit { ["hazir_adet"] = 0, ["iade_adet"] = 2 }, k1);
        Assert.Equal([k1], Kh.TeslimBekleyenler(app, akin.Id).Single().Kalemler.Select(k => k.Id));
    }

    [Fact]
    public void Whatsapp_baglantisi_once_whatsapp_telefonunu_kullanir_telefonsuz_yoktur()
    {
        using var app = DemoDosyasi.Ac();
        var c = Kaydet(app, "cari", new() { ["kisa_ad"] = "Deneme", ["telefon"] = "0224 111 22 33", ["whatsapp_telefon"] = "+90 (532) 444 55 66" });
        // The WhatsApp number is preferred over telefon. Only digits are kept, and the number is
        // given the 90 country prefix. The text is URL-encoded, so a space becomes %20 and &
        // becomes %26.
        Assert.Equal("https://wa.me/905324445566?text=a%20b%26c", Kh.Whatsapp(Kh.CariTelefon(c), "a b&c"));
        c = Kaydet(app, "cari", new() { ["whatsapp_telefon"] = null }, c.Id);
        // With the WhatsApp number cleared, the landline is used instead: its leading 0 is dropped
        // and 90 is put in front, giving 902241112233.
        Assert.Equal("https://wa.me/902241112233?text=x", Kh.Whatsapp(Kh.CariTelefon(c), "x"));
        // With both numbers empty there is no link at all: null.
        Assert.Null(Kh.Whatsapp(Kh.CariTelefon(Kaydet(app, "cari", new() { ["telefon"] = "" }, c.Id)), "x"));
    }
}
