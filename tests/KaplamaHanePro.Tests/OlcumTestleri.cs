/*
 * Tests measurement records against the demo data. The standard, the measurement type and the
 * target limits come from the item's service and from the item itself. Readings are parsed,
 * averaged and judged against the rules for each standard, with limits and tolerances adjustable
 * through sector settings. Saving can attach the measurement to the item's batch and complete it.
 * Tests check who may overrule a suggested result and what locks a measurement against deletion.
 * Olc saves silently and reads the record back, so computed fields such as sonuc_onerisi and sonuc
 * can be asserted.
 */
using CY.Veri;
using Xunit;

namespace KaplamaHanePro.Tests;

/// <summary>Ölçüm kaydı: standart ve hedefin varsayılanı, standartlara göre değerlendirme, sonuç yetkisi, parti ve kilit.</summary>
public class OlcumTestleri
{
    /// <summary>
    /// Finds an item by description and piece count together, in id order, taking the first match.
    /// </summary>
    static Kayit Kalem(Uygulama app, string tanim, long adet)
        => app.Listele("kabul_kalem", new Kosul { ["parca_tanimi"] = tanim, ["adet"] = adet }, "id ASC", 1)[0];

    static Kayit Olc(Uygulama app, Kayit v, long? id = null)
        => app.Bul("olcum", app.Kaydet("olcum", v, id, null, KaydetSecenek.SessizSecenek))!;

    [Fact]
    public void Kalem_olcumu_standardi_ve_hedefi_hizmetten_ve_kalemden_alir_partisini_tamamlar()
    {
        using var app = DemoDosyasi.Ac();
        var kalem = Kalem(app, "Akü braketi 3 mm", 800);
        long pid = app.Db.DegerTam("SELECT `parti_id` FROM `parti_kalem` WHERE `kabul_kalem_id` = ?", kalem.Id);
        Assert.Equal("kalite_bekliyor", app.Bul("parti", pid)!.Metin("durum"));

        // The A1: label prefix is part of the readings; the values are 85, 90, 95 and 130.
        var o = Olc(app, new Kayit { ["kabul_kalem_id"] = kalem.Id, ["okumalar"] = "A1: 85 90 95 130" });

        // Hizmet: ISO 2360 kalınlık, 60–120 µm; kalemin 80 µm hedefi en azın yerine geçer.
        Assert.Equal("ISO_2360", o.Metin("standart"));
        Assert.Equal("kalinlik", o.Metin("olcum_turu"));
        Assert.Equal(80m, o.Ondalik("hedef_min"));
        Assert.Equal(120m, o.Ondalik("hedef_max"));
        // Ortalama 400 / 4 = 100 ≤ 120; en düşük 85 ≥ 80 × 0,8 = 64; en yüksek 130 ≤ 120 × 1,25 → uygun.
        Assert.Equal(100m, o.Ondalik("ortalama"));
        // The local lower limit is 0.8 × the item's 80 µm target, which is 64.
        Assert.Equal(64m, o.Ondalik("yerel_min_sinir"));
        Assert.Equal("uygun", o.Metin("sonuc"));
        // The measurement is attached to the item's batch, and the batch moves from
        // kalite_bekliyor to tamamlandi.
        Assert.Equal(pid, o.Tam("parti_id"));
        Assert.Equal("tamamlandi", app.Bul("parti", pid)!.Metin("durum"));
    }

    [Fact]
    public void Iso2360_asiri_kalinlik_sartli_yerel_alt_sinir_uygun_degil()
    {
        using var app = DemoDosyasi.Ac();
        long kk = Kalem(app, "Akü braketi 3 mm", 800).Id;
        // 85 90 95 160: ortalama 107,5 ≤ 120, en yüksek 160 > 120 × 1,25 = 150 → şartlı uygun.
        Assert.Equal("sartli_uygun", Olc(app, new Kayit { ["kabul_kalem_id"] = kk, ["okumalar"] = "85 90 95 160" }).Metin("sonuc"));
        // 63 90 95 100: ortalama 87 ≥ 80 ama en düşük 63 < 64 → uygun değil; oran 0,75 ile sınır 60 → uygun.
        Assert.Equal("uygun_degil", Olc(app, new Kayit { ["kabul_kalem_id"] = kk, ["okumalar"] = "63 90 95 100" }).Metin("sonuc"));
        // With a ratio of 0.75 the local limit becomes 80 × 0.75 = 60, so the lowest reading of 63
        // now passes.
        app.AyarYaz("sektor_min_okuma_orani", 0.75m);
        Assert.Equal("uygun", Olc(app, new Kayit { ["kabul_kalem_id"] = kk, ["okumalar"] = "63 90 95 100" }).Metin("sonuc"));
    }

    [Fact]
    public void Okumalar_etiketli_alanlara_ve_ondalik_virgule_gore_ayrilir()
    {
        // Areas are split by lines and by |. A label comes before a colon; values are split by
        // spaces, semicolons and slashes, and a decimal comma is read as a point. The text x
        // yields no value, and the third, unlabelled area is named A3 after its position.
        var alanlar = Kh.Okumalar("A1: 72,5; 80/90\r\n\nB: 100 x|7 8");
        Assert.Equal(new[] { "A1", "B", "A3" }, alanlar.Select(a => a.Etiket));
        Assert.Equal(new[] { 72.5m, 80m, 90m, 100m, 7m, 8m }, alanlar.SelectMany(a => a.Degerler));
    }

    [Fact]
    public void Iso7599_sinif_kalinligi_ve_Iso6508_sertlik_araligi()
    {
        using var app = DemoDosyasi.Ac();
        long eloksal = Kalem(app, "Pencere profili 6 m", 120).Id;
        // AA20: ortalama ≥ 20, en düşük ≥ 16. 19 20 22 → 20,33 ve 19 → uygun; 15 22 24 → en düşük 15 < 16.
        var o = Olc(app, new Kayit { ["kabul_kalem_id"] = eloksal, ["eloksal_sinifi"] = "AA20", ["okumalar"] = "19 20 22" });
        // AA20 gives a mean limit of 20 and a local limit of 16 (0.8 × 20). 19 20 22 has mean
        // 20.33 and minimum 19, so it passes.
        Assert.Equal(("ISO_7599", 20m, 16m, "uygun"), (o.Metin("standart"), o.Ondalik("ortalama_min_sinir"), o.Ondalik("yerel_min_sinir"), o.Metin("sonuc")));
        Assert.Equal("uygun_degil", Olc(app, new Kayit { ["kabul_kalem_id"] = eloksal, ["eloksal_sinifi"] = "AA20", ["okumalar"] = "15 22 24" }).Metin("sonuc"));
        // Sınıf yoksa hizmetin hedefi (15): 15 15 16 → ortalama 15,33 ≥ 15, en düşük 15 ≥ 12.
        o = Olc(app, new Kayit { ["kabul_kalem_id"] = eloksal, ["okumalar"] = "15 15 16" });
        // Without a class, the service's target of 15 is the mean limit, and the local limit is
        // 0.8 × 15 = 12.
        Assert.Equal((15m, "uygun"), (o.Ondalik("ortalama_min_sinir"), o.Metin("sonuc")));

        // Isıl işlem 28–34 HRC, sınırlar dahil; partisi olmayan kalem.
        long islah = Kalem(app, "Pulluk ucu (42CrMo4)", 150).Id;
        o = Olc(app, new Kayit { ["kabul_kalem_id"] = islah, ["okumalar"] = "28 31 34" });
        Assert.Equal(("ISO_6508", "sertlik", "uygun"), (o.Metin("standart"), o.Metin("olcum_turu"), o.Metin("sonuc")));
        // This item belongs to no batch, so the measurement has no parti_id.
        Assert.True(o.Bos("parti_id"));
        // 34.5 is above the 34 HRC upper limit, so the result is uygun_degil.
        Assert.Equal("uygun_degil", Olc(app, new Kayit { ["kabul_kalem_id"] = islah, ["okumalar"] = "30 34,5" }).Metin("sonuc"));
    }

    [Fact]
    public void Iso2409_ve_Iso2813_sektor_ayarlariyla_degerlendirilir()
    {
        using var app = DemoDosyasi.Ac();
        long kk = Kalem(app, "Akü braketi 3 mm", 800).Id;
        // Sets the standard and type explicitly with hedef_min 80, and returns only the suggested
        // result.
        string Oneri(string std, string okuma) => Olc(app, new Kayit { ["kabul_kalem_id"] = kk, ["standart"] = std,
            ["olcum_turu"] = std, ["hedef_min"] = 80, ["okumalar"] = okuma }).Metin("sonuc_onerisi");

        // Çapraz kesim: varsayılan en çok sınıf 1; ayar 2 olunca sınıf 2 kabul.
        Assert.Equal("uygun", Oneri("ISO_2409", "0 1 1"));
        Assert.Equal("uygun_degil", Oneri("ISO_2409", "0 2"));
        app.AyarYaz("sektor_max_yapisma_sinifi", 2);
        Assert.Equal("uygun", Oneri("ISO_2409", "0 2"));
        // Parlaklık: hedef 80 GU, 84 86 → ortalama 85, sapma 5 ≤ 5; tolerans 4 olunca aşar.
        Assert.Equal("uygun", Oneri("ISO_2813", "84 86"));
        // Tolerance 4 is less than the deviation of 5 (85 − 80), so the same readings now fail.
        app.AyarYaz("sektor_parlaklik_tolerans", 4);
        Assert.Equal("uygun_degil", Oneri("ISO_2813", "84 86"));
    }

    [Fact]
    public void Kalite_disi_kullanici_uygun_degili_uygun_yapamaz_Iso8501_sonucu_kullanicinin()
    {
        using var app = DemoDosyasi.Ac();
        long kk = Kalem(app, "Akü braketi 3 mm", 800).Id;
        // The following saves run as the operator until the quality user logs in further down.
        app.Kimlik.GirisYap("operator@demo.local", "Demo1234");

        // ISO 8501-1 (kumlama hizmeti): öneri yok, sonucu kullanıcı seçer.
        long kum = Kalem(app, "Raf ayağı (eski boyalı)", 100).Id;
        var o = Olc(app, new Kayit { ["kabul_kalem_id"] = kum, ["okumalar"] = "A1: 2.5" });
        // For ISO 8501-1 neither a suggestion nor a result is filled in; the user then sets uygun
        // by hand.
        Assert.Equal(("ISO_8501_1", "temizlik", "", ""), (o.Metin("standart"), o.Metin("olcum_turu"), o.Metin("sonuc_onerisi"), o.Metin("sonuc")));
        Assert.Equal("uygun", Olc(app, new Kayit { ["sonuc"] = "uygun" }, o.Id).Metin("sonuc"));

        // 40 45 50: ortalama 45 < 80 → uygun değil; operatör "uygun" yazamaz.
        var yeni = new Kayit { ["kabul_kalem_id"] = kk, ["okumalar"] = "40 45 50", ["sonuc"] = "uygun" };
        // Kopya passes a copy, so the later attempt under the quality login starts from the same
        // unchanged fields.
        Assert.Contains("kalite", Assert.Throws<Hata>(() => Olc(app, yeni.Kopya())).Message);
        // Önerisiyle kalan sonuç yeni okumalarla birlikte değişir; operatör engellenmez.
        long id = Olc(app, new Kayit { ["kabul_kalem_id"] = kk, ["okumalar"] = "85 90 95 100" }).Id;
        // A result that still equals its old suggestion follows the new readings and becomes
        // uygun_degil, so the operator is not blocked.
        Assert.Equal("uygun_degil", Olc(app, new Kayit { ["okumalar"] = "40 45 50" }, id).Metin("sonuc"));

        app.Kimlik.GirisYap("kalite@demo.local", "Demo1234");
        o = Olc(app, yeni.Kopya());
        // The quality user may overrule: the suggestion stays uygun_degil while the saved result
        // is uygun.
        Assert.Equal(("uygun_degil", "uygun"), (o.Metin("sonuc_onerisi"), o.Metin("sonuc")));
    }

    [Fact]
    public void Olcum_parti_ya_da_kalem_ister_kilitli_olcum_silinmez()
    {
        using var app = DemoDosyasi.Ac();
        // A measurement with neither a batch nor an item is refused with a message mentioning the
        // batch.
        Assert.Contains("parti", Assert.Throws<Hata>(() => Olc(app, new Kayit { ["okumalar"] = "80 90" })).Message);
        // Kalemin tek partisi henüz planlı: ölçüm partiye bağlanmaz.
        var o = Olc(app, new Kayit { ["kabul_kalem_id"] = Kalem(app, "Sandalye iskeleti", 100).Id, ["okumalar"] = "80 90" });
        Assert.True(o.Bos("parti_id"));
        app.Sil("olcum", o.Id);
        Assert.Null(app.Bul("olcum", o.Id));

        var sert = app.Listele("sertifika", new Kosul { ["durum"] = "onaylandi" }, "id ASC", 1)[0];
        // The first measurement listed on an approved certificate is locked, so deleting it is
        // refused and it remains.
        long kilitli = Kh.OlcumIdleri(sert["olcum_listesi"])[0];
        Assert.Contains("silinemez", Assert.Throws<Hata>(() => app.Sil("olcum", kilitli)).Message);
        Assert.NotNull(app.Bul("olcum", kilitli));
    }
}
