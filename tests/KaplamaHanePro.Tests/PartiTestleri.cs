/*
 * Tests batch planning and completion on a fresh copy of the demo database. The helpers add an
 * acceptance line for a customer, plan a batch on a named line, then finish it with weighings and
 * energy readings. Each test then checks the totals, costs, stock movements and line states that
 * the application derives. Each test opens and disposes its own demo file through DemoDosyasi.Ac,
 * so no state carries over between tests. The helpers must run in order: the acceptance line must
 * exist before Parti can plan it, and Bitir only updates an existing batch id.
 */
using CY.Veri;
using Xunit;

namespace KaplamaHanePro.Tests;

public class PartiTestleri
{
    /// <summary>
    /// Shared save option passed to every Kaydet call made by the helpers and most tests.
    /// </summary>
    static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;
    /// <summary>
    /// Returns the id of the first record in table v whose field alan equals d, ordered by id
    /// ascending and limited to one row. Indexing [0] throws when nothing matches, so a mistyped
    /// demo name fails at the lookup itself.
    /// </summary>
    static long Id(Uygulama a, string v, string alan, object d) => a.Listele(v, new Kosul { [alan] = d }, "id ASC", 1)[0].Id;
    /// <summary>
    /// Finds an equipment (line) record by its exact name through Id.
    /// </summary>
    static long Hat(Uygulama a, string ad) => Id(a, "ekipman", "ad", ad);
    const string Hat1 = "Toz Boya Hattı 1 (konveyörlü)";

    /// <summary>
    /// Saves a new acceptance header for the customer found by short name, with the single given
    /// line. It returns the id of that acceptance's first child line, not the header id, because
    /// batches are planned against lines.
    /// </summary>
    static long Kabul(Uygulama a, string cari, Kayit kalem)
        => a.Kalemler("kabul", a.Kaydet("kabul", new Kayit { ["cari_id"] = Id(a, "cari", "kisa_ad", cari) }, null, [kalem], S))[0].Id;

    /// <summary>
    /// Plans a batch for today on the named line, with one child row carrying the acceptance line
    /// id and count, and returns the new batch id. Planning throws Hata when the line is under
    /// maintenance, faulty or over capacity, as the third test shows.
    /// </summary>
    static long Parti(Uygulama a, string hat, long kalem, long adet)
        => a.Kaydet("parti", new Kayit { ["ekipman_id"] = Hat(a, hat), ["plan_tarihi"] = Tr.Bugun() }, null, [new Kayit { ["kabul_kalem_id"] = kalem, ["adet"] = adet }], S);

    // Akın Mobilya, RAL 9016, 60 adet · 120 kg · 18 m², hedef 80 µm, sandalye kartı (askı başına 4); 18 × 82 = 1.476 ₺
    static long TozKalem(Uygulama a, string ral = "RAL 9016") => Kabul(a, "Akın Mobilya", new Kayit { ["hizmet_id"] = Id(a, "hizmet", "hizmet_adi", "Elektrostatik toz boya (m²)"),
        ["parca_karti_id"] = Id(a, "parca_karti", "parca_adi", "Sandalye iskeleti"), ["adet"] = 60, ["m2"] = 18, ["kg"] = 120, ["ral_kodu"] = ral, ["hedef_kalinlik_um"] = 80 });

    /// <summary>
    /// Moves the batch to kalite_bekliyor with a fixed 08:00–09:00 window today, merged with the
    /// extra fields in ek. That one-hour window is what yields sure_dk 60 and one hour of labour in
    /// the cost checks. Calling it again on the same batch re-saves it, and the second test uses
    /// this to recompute costs after a corrected weighing.
    /// </summary>
    static Kayit Bitir(Uygulama a, long pid, Kayit ek)
    {
        a.Kaydet("parti", new Kayit { ["durum"] = "kalite_bekliyor", ["baslangic"] = Tr.Bugun() + " 08:00:00", ["bitis"] = Tr.Bugun() + " 09:00:00" }.Birlestir(ek), pid, null, S);
        // Reloads the batch so the fields derived during the save are visible to the caller.
        return a.Bul("parti", pid)!;
    }

    /// <summary>
    /// Stock movements of type tuketim_parti tied to the batch. The tests expect exactly one per
    /// finished batch, replaced on refinish and removed on deletion.
    /// </summary>
    static List<Kayit> Tuketim(Uygulama a, long pid) => a.Listele("stok_hareket", new Kosul { ["parti_id"] = pid, ["hareket_turu"] = "tuketim_parti" });
    static decimal Stok(Uygulama a, long m) => a.Bul("malzeme", m)!.Ondalik("stok_miktar");

    [Fact]
    public void Yeni_toz_partisi_toplam_doluluk_sure_ve_teorik_toz()
    {
        using var app = DemoDosyasi.Ac();
        // The batch takes all 60 units of the line, so the line has nothing left pending.
        long kalem = TozKalem(app), pid = Parti(app, Hat1, kalem, 60);
        var p = app.Bul("parti", pid)!;
        Assert.Equal(("planlandi", "toz_boya", "RAL 9016"), (p.Metin("durum"), p.Metin("islem_turu"), p.Metin("ral_kodu")));
        // The batch's material resolves to the demo's RAL 9016 gloss polyester powder, which
        // matches the RAL code carried over from the line.
        Assert.Equal(Id(app, "malzeme", "malzeme_adi", "Polyester toz RAL 9016 parlak"), p.Tam("malzeme_id"));
        Assert.Equal((60L, 120m, 18m, 1476m), (p.Tam("toplam_adet"), p.Ondalik("toplam_kg"), p.Ondalik("toplam_m2"), p.Ondalik("parti_geliri")));
        // 60 / 4 = 15 askı / 120 = %12,5; 18 m² / 90 m²/saat = 12 dk; 18 × 80 × 1,5 / 0,65 / 1000 = 3,323 kg
        Assert.Equal((15L, 12.5m, 12L, 3.323m), (p.Tam("aski_sayisi"), p.Ondalik("doluluk_yuzde"), p.Tam("tahmini_sure_dk"), p.Ondalik("teorik_toz_kg")));
        // Cost and actual powder stay empty until the batch is finished with weighings.
        Assert.True(p.Bos("toplam_maliyet") && p.Bos("fiili_toz_kg"));
        var kk = app.Bul("kabul_kalem", kalem)!;
        Assert.Equal((60L, 0L, "planlandi"), (kk.Tam("planli_adet"), kk.Tam("bekleyen_adet"), kk.Metin("kalem_durum")));
        // Planning one of its lines moves the acceptance header itself to islemde.
        Assert.Equal("islemde", app.Bul("kabul", kk.Tam("kabul_id"))!.Metin("durum"));
        // With a single child row, that row carries the whole batch income of 1,476 as its share.
        Assert.Equal(("Akın Mobilya", 1476m), (app.Kalemler("parti", pid)[0].Metin("musteri"), app.Kalemler("parti", pid)[0].Ondalik("gelir_payi")));
        // partiden çıkan kalem yeniden beklemeye düşer
        app.Kaydet("parti", new Kayit(), pid, [new Kayit { ["kabul_kalem_id"] = TozKalem(app), ["adet"] = 10 }], S);
        // Re-saving with a new children list that omits the original line drops the original line
        // back to bekliyor.
        Assert.Equal("bekliyor", app.Bul("kabul_kalem", kalem)!.Metin("kalem_durum"));
    }

    [Fact]
    public void Tartimla_biten_parti_maliyeti_ve_tek_stok_tuketimi()
    {
        using var app = DemoDosyasi.Ac();
        // Sets the four sector rates: gas 10 per m³, electricity 3 per kWh, pretreatment 5 per m²
        // and overhead 20 per m². These feed the cost breakdown asserted below.
        foreach (var (a, d) in new[] { ("gaz_tl_m3", 10), ("elektrik_tl_kwh", 3), ("on_islem_tl_m2", 5), ("genel_gider_tl_m2", 20) }) app.AyarYaz("sektor_" + a, d);
        long kalem = TozKalem(app), pid = Parti(app, Hat1, kalem, 60);
        // Captures the batch material and its stock before finishing, so that consumption can be
        // checked as a difference.
        long beyaz = app.Bul("parti", pid)!.Tam("malzeme_id");
        decimal stok = Stok(app, beyaz);
        // Weighs 20 kg at start, adds 2 kg and ends at 18 kg, with 6 m³ gas, 10 kWh and two
        // workers. Together with Bitir's one-hour window this gives 1 h × 2 × 230 = 460 labour.
        var p = Bitir(app, pid, new Kayit { ["toz_baslangic_kg"] = 20, ["toz_eklenen_kg"] = 2, ["toz_bitis_kg"] = 18, ["gaz_m3"] = 6, ["elektrik_kwh"] = 10, ["personel_sayisi"] = 2 });
        // fiili 20 + 2 − 18 = 4 kg; sapma (4 − 3,3231) / 3,3231 = %20,4
        Assert.Equal((60L, 4m, 20.4m), (p.Tam("sure_dk"), p.Ondalik("fiili_toz_kg"), p.Ondalik("toz_sapma_yuzde")));
        // toz 4 × 185 = 740; enerji 6 × 10 + 10 × 3 = 90; işçilik 1 saat × 2 × 230 = 460; ön işlem 18 × 5 = 90; genel 18 × 20 = 360
        Assert.Equal((740m, 90m, 460m, 90m, 360m), (p.Ondalik("toz_maliyet"), p.Ondalik("enerji_maliyet"), p.Ondalik("iscilik_maliyet"), p.Ondalik("kimyasal_maliyet"), p.Ondalik("genel_gider")));
        // toplam 1.740; m² 1.740 / 18 = 96,67; marj (1.476 − 1.740) / 1.476 = −%17,9
        Assert.Equal((1740m, 96.67m, -17.9m), (p.Ondalik("toplam_maliyet"), p.Ondalik("m2_maliyet"), p.Ondalik("marj_yuzde")));
        // Exactly one consumption movement is written, and its quantity is negative: −4 kg.
        Assert.Equal(-4m, Assert.Single(Tuketim(app, pid)).Ondalik("miktar"));
        Assert.Equal(stok - 4, Stok(app, beyaz));
        // Finishing the batch moves the acceptance line to kalitede.
        Assert.Equal("kalitede", app.Bul("kabul_kalem", kalem)!.Metin("kalem_durum"));
        // tartım düzeltildi (3 kg), enerji ölçümü silindi → hattın saatlik enerjisi 650
        p = Bitir(app, pid, new Kayit { ["toz_bitis_kg"] = 19, ["gaz_m3"] = null, ["elektrik_kwh"] = null });
        Assert.Equal((555m, 650m), (p.Ondalik("toz_maliyet"), p.Ondalik("enerji_maliyet")));
        // The movement is replaced rather than added to: still a single row of −3, and stock is
        // the original minus 3, not minus 7.
        Assert.Equal(-3m, Assert.Single(Tuketim(app, pid)).Ondalik("miktar"));
        Assert.Equal(stok - 3, Stok(app, beyaz));
        // emanet tozda toz maliyeti yok
        var emanet = app.Listele("parti", new Kosul { ["malzeme_id"] = Id(app, "malzeme", "malzeme_adi", "Emanet toz RAL 5010 (Yıldız Raf)") })[0];
        // A demo batch that uses customer-supplied powder records actual powder but no powder
        // cost.
        Assert.True(emanet.Ondalik("fiili_toz_kg") > 0 && emanet.Ondalik("toz_maliyet") == 0);
    }

    [Fact]
    public void Arizali_bakimdaki_hat_ve_asiri_galvaniz_sarji_reddedilir()
    {
        using var app = DemoDosyasi.Ac();
        long pulluk = Id(app, "kabul_kalem", "parca_tanimi", "Pulluk ucu (42CrMo4)");
        // The demo heat-treatment furnace is under maintenance, so planning on it is refused with
        // a message containing bakımda.
        Assert.Contains("bakımda", Assert.Throws<Hata>(() => Parti(app, "Isıl İşlem Fırını (ıslah)", pulluk, 10)).Message);
        // hat arızalanmadan planlanan parti güncellenir; yeni parti planlanamaz
        const string kabin = "Toz Boya Kabini 2 (büyük parça)";
        long kalem = TozKalem(app), pid = Parti(app, kabin, kalem, 10);
        // Marks the cabinet faulty directly through Db.Guncelle rather than through Kaydet, after
        // a batch was already planned on it.
        app.Db.Guncelle("ekipman", new Kayit { ["durum"] = "arizali" }, Hat(app, kabin));
        // A batch that already exists on the faulty line can still be re-saved, here raised to 20
        // units.
        app.Kaydet("parti", new Kayit(), pid, [new Kayit { ["kabul_kalem_id"] = kalem, ["adet"] = 20 }], S);
        Assert.Equal(20L, app.Bul("parti", pid)!.Tam("toplam_adet"));
        Assert.Contains("arızalı", Assert.Throws<Hata>(() => Parti(app, kabin, kalem, 10)).Message);
        // kazan 6.000 kg: 10 × 650 = 6.500 kg reddedilir; 9 adet 5.850 kg → %97,5
        const string kazan = "Galvaniz Kazanı (7,5 m)";
        // Ten pieces weighing 6,500 kg in total, i.e. 650 kg each.
        long galv = Kabul(app, "Uludağ Çelik", new Kayit { ["hizmet_id"] = Id(app, "hizmet", "hizmet_adi", "Sıcak daldırma galvaniz"), ["adet"] = 10, ["kg"] = 6500 });
        // The kettle holds 6,000 kg, so 10 × 650 = 6,500 kg is refused.
        Assert.Contains("kapasitesi", Assert.Throws<Hata>(() => Parti(app, kazan, galv, 10)).Message);
        pid = Parti(app, kazan, galv, 9);
        // Nine pieces weigh 5,850 kg, and 5,850 / 6,000 gives 97.5% fill.
        Assert.Equal(97.5m, app.Bul("parti", pid)!.Ondalik("doluluk_yuzde"));
        // galvaniz maliyeti: kimyasal 5,85 t × 200 + çinko 350 kg × 118 = 42.470; genel 5,85 × 100 = 585
        app.AyarYaz("sektor_kimyasal_tl_ton", 200);
        app.AyarYaz("sektor_genel_gider_tl_ton", 100);
        // Goes in at 5,850 kg and comes out at 6,200 kg: 350 kg zinc pickup. Cost is 5.85 × 200 +
        // 350 × 118 = 1,170 + 41,300 = 42,470, and overhead is 5.85 × 100 = 585.
        var p = Bitir(app, pid, new Kayit { ["giris_kg_tartim"] = 5850, ["cikis_kg_tartim"] = 6200 });
        Assert.Equal((42470m, 585m), (p.Ondalik("kimyasal_maliyet"), p.Ondalik("genel_gider")));
    }

    [Fact]
    public void Kalitedeki_partinin_kalemlerini_yalniz_yonetici_degistirir()
    {
        using var app = DemoDosyasi.Ac();
        // Takes a demo batch that is already waiting for quality.
        long pid = Id(app, "parti", "durum", "kalite_bekliyor");
        var kl = app.Kalemler("parti", pid);
        app.Kimlik.GirisYap("kalite@demo.local", "Demo1234");
        // The quality user cannot resubmit the children of a batch in quality, but a header-only
        // save with a note goes through.
        Assert.Contains("değiştirilemez", Assert.Throws<Hata>(() => app.Kaydet("parti", new Kayit(), pid, kl, S)).Message);
        app.Kaydet("parti", new Kayit { ["notlar"] = "not" }, pid, null, S);
        app.Kimlik.Cikis();
        // With the quality user logged out, cutting the first child by 5 is accepted, and those 5
        // units return to the line's pending count.
        kl[0]["adet"] = kl[0].Tam("adet") - 5;
        app.Kaydet("parti", new Kayit(), pid, kl, S);
        Assert.Equal(5L, app.Bul("kabul_kalem", kl[0].Tam("kabul_kalem_id"))!.Tam("bekleyen_adet"));
    }

    [Fact]
    public void Islenmis_parti_yalniz_yoneticice_silinir_kalemler_ve_tuketim_geri_alinir()
    {
        using var app = DemoDosyasi.Ac();
        long kalem = TozKalem(app), pid = Parti(app, Hat1, kalem, 60);
        long beyaz = app.Bul("parti", pid)!.Tam("malzeme_id");
        decimal stok = Stok(app, beyaz);
        // Weighing 10 kg down to 6 kg writes a single 4 kg consumption.
        Bitir(app, pid, new Kayit { ["toz_baslangic_kg"] = 10, ["toz_bitis_kg"] = 6 });
        Assert.Single(Tuketim(app, pid));
        app.Kimlik.GirisYap("planlama@demo.local", "Demo1234");
        // The planning user cannot delete a processed batch.
        Assert.Contains("silinemez", Assert.Throws<Hata>(() => app.Sil("parti", pid)).Message);
        app.Kimlik.Cikis();
        // After logout the delete succeeds and undoes everything: consumption rows are removed,
        // stock is restored, the line is back to 60 pending with nothing planned or processed, and
        // the header returns to kabul.
        app.Sil("parti", pid);
        Assert.Empty(Tuketim(app, pid));
        Assert.Equal(stok, Stok(app, beyaz));
        var kk = app.Bul("kabul_kalem", kalem)!;
        Assert.Equal((60L, 0L, 0L, "bekliyor"), (kk.Tam("bekleyen_adet"), kk.Tam("planli_adet"), kk.Tam("islenen_adet"), kk.Metin("kalem_durum")));
        Assert.Equal("kabul", app.Bul("kabul", kk.Tam("kabul_id"))!.Metin("durum"));
    }

    [Fact]
    public void Olcum_durumu_tur_basina_en_guncel_sonuctan()
    {
        using var app = DemoDosyasi.Ac();
        long pid = Parti(app, Hat1, TozKalem(app), 60);
        string Durum() => Kh.PartiOlcumDurumu(app, pid);
        // Inserts measurement rows with raw SQL so that each row's measurement time can be set
        // freely, independent of insertion order.
        void Olcum(string tur, string? sonuc, string saat) => app.Db.Sorgu("INSERT INTO `olcum` (`parti_id`, `olcum_turu`, `sonuc`, `olcum_tarihi`) VALUES (?, ?, ?, ?)", pid, tur, sonuc, Tr.Bugun() + " " + saat);
        Assert.Equal("yok", Durum());
        Olcum("kalinlik", "uygun", "11:00:00");
        // This row is inserted later but timed earlier, so the 11:00 uygun stays the latest result
        // for kalinlik.
        Olcum("kalinlik", "uygun_degil", "10:00:00");   // sonra girilmiş ama daha eski
        Assert.Equal("uygun", Durum());
        Olcum("yapisma", null, "12:00:00");
        // A latest result that is still null on another type makes the overall status bekliyor.
        Assert.Equal("bekliyor", Durum());
        Olcum("gorsel", "uygun_degil", "09:00:00");
        // One type whose latest result is uygun_degil turns the overall status to uygun_degil,
        // even with a pending type present.
        Assert.Equal("uygun_degil", Durum());
    }
}
