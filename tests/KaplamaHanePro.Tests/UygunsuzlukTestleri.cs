/*
 * Tests nonconformity records: how the receipt item, batch and account fill in from one another,
 * the limit on count, the extra rework cost, and how the item's counters follow saves, moves and
 * deletes. The Kaydet helper saves without prompts and then re-reads the record, so that derived
 * fields such as kabul_kalem_id, cari_id and ek_maliyet can be checked.
 */
using CY.Veri;
using Xunit;

namespace KaplamaHanePro.Tests;

/// <summary>Uygunsuzluk: kalem ve partinin bulunması, adet sınırı, ek maliyet, kabulde hurda/iade, kalem sayaçlarının yenilenmesi.</summary>
public class UygunsuzlukTestleri
{
    /// <summary>
    /// Picks the newest receipt item with this part description; it throws if there is none.
    /// </summary>
    static Kayit Kalem(Uygulama app, string tanim)
        => app.Listele("kabul_kalem", new Kosul { ["parca_tanimi"] = tanim }, "id DESC", 1)[0];

    static Kayit Kaydet(Uygulama app, Kayit v, long? id = null)
        => app.Bul("uygunsuzluk", app.Kaydet("uygunsuzluk", v, id, null, KaydetSecenek.SessizSecenek))!;

    [Fact]
    public void Partiden_kalem_ve_cari_bulunur_kalite_iadesi_hazirdan_duser()
    {
        using var app = DemoDosyasi.Ac();
        var kalem = Kalem(app, "Masa ayağı 40×40 kutu profil");
        // Reaches the item's batch through the parti_kalem link table.
        long pid = app.Db.DegerTam("SELECT `parti_id` FROM `parti_kalem` WHERE `kabul_kalem_id` = ?", kalem.Id);

        // Only parti_id is given; the assertions below expect kabul_kalem_id and cari_id to be
        // derived from it.
        var u = Kaydet(app, new Kayit { ["parti_id"] = pid, ["asama"] = "kalite", ["kaynak"] = "musteri_kaynakli",
            ["hata_turu"] = "renk_farki", ["adet"] = 2, ["karar"] = "iade" });

        Assert.Equal(kalem.Id, u.Tam("kabul_kalem_id"));
        Assert.Equal(app.Bul("kabul", kalem.Tam("kabul_id"))!.Tam("cari_id"), u.Tam("cari_id"));
        // A customer-caused fault leaves ek_maliyet empty.
        Assert.True(u.Bos("ek_maliyet"));
        var k = app.Bul("kabul_kalem", kalem.Id)!;
        // A return of 2 at the quality stage raises iade_adet by 2 and lowers hazir_adet by 2, and
        // leaves kalan_adet unchanged.
        Assert.Equal((2L, kalem.Tam("hazir_adet") - 2, kalem.Tam("kalan_adet")), (k.Tam("iade_adet"), k.Tam("hazir_adet"), k.Tam("kalan_adet")));

        // Yalnız kalem verilince parti kalite aşamasında bulunur, kabul aşamasında boş kalır.
        Kayit Asama(string a) => Kaydet(app, new Kayit { ["kabul_kalem_id"] = kalem.Id, ["asama"] = a, ["adet"] = 1, ["karar"] = "sartli_kabul" });
        Assert.Equal(pid, Asama("kalite").Tam("parti_id"));
        Assert.True(Asama("kabul").Bos("parti_id"));
    }

    [Fact]
    public void Kalemsiz_ve_kalem_adedini_asan_uygunsuzluk_reddedilir()
    {
        using var app = DemoDosyasi.Ac();
        // A record with neither item nor batch is rejected with a message that mentions "kalem".
        Assert.Contains("kalem", Assert.Throws<Hata>(() => Kaydet(app, new Kayit { ["asama"] = "kalite", ["adet"] = 1 })).Message);
        var kalem = Kalem(app, "Römork çamurluğu"); // 40 adet
        var v = new Kayit { ["kabul_kalem_id"] = kalem.Id, ["asama"] = "kalite", ["adet"] = 41, ["karar"] = "hurda" };
        // 41 exceeds the item's 40 units; fire_adet is then checked as unchanged, so the rejected
        // save changes no counter.
        Assert.Contains("aşamaz", Assert.Throws<Hata>(() => Kaydet(app, v)).Message);
        Assert.Equal(kalem.Tam("fire_adet"), app.Bul("kabul_kalem", kalem.Id)!.Tam("fire_adet"));
    }

    [Fact]
    public void Atolye_kaynakli_yeniden_islem_ve_soyma_ek_maliyeti()
    {
        using var app = DemoDosyasi.Ac();
        // Son 30 günün partileri 12 ₺/m²; daha eskiler hesaba girmez.
        app.Db.Sorgu("UPDATE `parti` SET `m2_maliyet` = CASE WHEN `plan_tarihi` < ? THEN 1000 ELSE 12 END", Tr.TarihEkle(Tr.Bugun(), -31));
        var kalem = Kalem(app, "Römork çamurluğu"); // 40 adet
        decimal m2 = kalem.Ondalik("m2");
        Assert.True(m2 > 0);
        // Each call saves a new 4-unit record and returns its computed extra cost.
        decimal Ek(string kaynak, string karar) => Kaydet(app, new Kayit { ["kabul_kalem_id"] = kalem.Id, ["asama"] = "kalite",
            ["kaynak"] = kaynak, ["adet"] = 4, ["karar"] = karar }).Ondalik("ek_maliyet");

        // 4 / 40 adetin m²'si × 12 ₺; soyma varsayılan katsayı 1,5, ayarla 2.
        Assert.Equal(Kh.Yuvarla(m2 * 4 / 40 * 12, 2), Ek("atolye_kaynakli", "yeniden_islem"));
        // For example, with m2 = 80: 80 × 4 / 40 × 12 = 96, and × 1.5 gives 144.
        Assert.Equal(Kh.Yuvarla(m2 * 4 / 40 * 12 * 1.5m, 2), Ek("atolye_kaynakli", "soyup_yeniden_boya"));
        app.AyarYaz("sektor_soyma_katsayisi", 2);
        Assert.Equal(Kh.Yuvarla(m2 * 4 / 40 * 12 * 2, 2), Ek("atolye_kaynakli", "soyup_yeniden_boya"));
        // A customer-caused fault costs 0 even for rework.
        Assert.Equal(0m, Ek("musteri_kaynakli", "yeniden_islem"));
    }

    [Fact]
    public void Kabul_asamasinda_hurda_ve_iade_bekleyenden_duser()
    {
        using var app = DemoDosyasi.Ac();
        var kalem = Kalem(app, "Depo raf kirişi 2,7 m"); // 60 adet, partisiz
        Kayit Yaz(long kk, string karar, long adet) => Kaydet(app, new Kayit { ["kabul_kalem_id"] = kk, ["asama"] = "kabul",
            ["kaynak"] = "musteri_kaynakli", ["adet"] = adet, ["karar"] = karar });

        // At the receiving stage no batch is looked up, so parti_id stays empty.
        Assert.True(Yaz(kalem.Id, "hurda", 2).Bos("parti_id"));
        Yaz(kalem.Id, "iade", 3);
        var k = app.Bul("kabul_kalem", kalem.Id)!;
        // Bekleyen 60 − 2 − 3 = 55; içeride 60 − 2 = 58 (iade edilen henüz çıkmadı).
        Assert.Equal((55L, 2L, 3L, 58L), (k.Tam("bekleyen_adet"), k.Tam("fire_adet"), k.Tam("iade_adet"), k.Tam("kalan_adet")));

        // Tüm adetleri iade edilen kalem iade bekler.
        var kapi = Kalem(app, "Bahçe kapısı (kutu profil)"); // 6 adet
        Yaz(kapi.Id, "iade", 6);
        k = app.Bul("kabul_kalem", kapi.Id)!;
        // All 6 units returned leaves none waiting, and the item status becomes iade_bekliyor.
        Assert.Equal((0L, "iade_bekliyor"), (k.Tam("bekleyen_adet"), k.Metin("kalem_durum")));
    }

    [Fact]
    public void Baska_kaleme_tasima_iki_kalemi_silme_kalemi_yeniler()
    {
        using var app = DemoDosyasi.Ac();
        long a = Kalem(app, "Depo raf kirişi 2,7 m").Id, b = Kalem(app, "Pulluk ucu (42CrMo4)").Id;
        long Fire(long kk) => app.Bul("kabul_kalem", kk)!.Tam("fire_adet");
        long id = Kaydet(app, new Kayit { ["kabul_kalem_id"] = a, ["asama"] = "kabul", ["adet"] = 2, ["karar"] = "hurda" }).Id;
        Assert.Equal(2, Fire(a));

        // Changing only kabul_kalem_id moves the 2 scrapped units from a to b, and a's waiting
        // count returns to 60.
        Kaydet(app, new Kayit { ["kabul_kalem_id"] = b }, id);
        Assert.Equal((0L, 2L), (Fire(a), Fire(b)));
        Assert.Equal(60, app.Bul("kabul_kalem", a)!.Tam("bekleyen_adet"));

        app.Sil("uygunsuzluk", id);
        // Deleting the record clears b's fire_adet back to 0, and b's bekleyen_adet then reads
        // 150.
        Assert.Equal((0L, 150L), (Fire(b), app.Bul("kabul_kalem", b)!.Tam("bekleyen_adet")));
    }
}
