/*
 * Drives the static page methods that do not touch the window: automatic batch planning, colour
 * ordering, barcode loading and the reconciliation Excel export. It also checks the sector's
 * screen scenarios against the demo file. The two private report methods are reached through
 * reflection, and each test opens its own demo copy.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using CY.Arayuz;
using CY.Veri;
using MiniExcelLibs;
using Xunit;

namespace KaplamaHanePro.Tests;

/// <summary>Sayfaların pencereye dokunmayan yöntemleri ve sektörün ekran senaryoları, demo dosyası üzerinde.</summary>
public class SayfaTestleri
{
    [Fact]
    public void Otomatik_islem_ve_RAL_ile_gruplar_hat_kapasitesinde_boler()
    {
        using var app = DemoDosyasi.Ac();
        var hat = app.Listele("ekipman", new Kosul { ["tur"] = "toz_boya_hatti", ["uygun_islemler"] = "toz_boya" }, "id ASC", 1).Single();
        // Cuts hanger capacity to 2, so a line with a per-hanger count must be split over several
        // batches.
        app.Kaydet("ekipman", new Kayit { ["aski_kapasitesi"] = 2 }, hat.Id);
        hat = app.Bul("ekipman", hat.Id)!;
        var bekleyen = Kh.BekleyenKalemler(app, hat);
        // Group key of a pending line, built from its tur and ral_anahtar. Single throws if a
        // planned row refers to a line that was not pending.
        string Grup(long kalemId) => bekleyen.Where(r => r.Id == kalemId).Select(r => r.Metin("tur") + "|" + r.Metin("ral_anahtar")).Single();
        string yarin = Tr.TarihEkle(Tr.Bugun(), 1);

        // Plans for tomorrow and returns how many batches it created.
        int olusan = PartiPlaniSayfasi.Otomatik(app, hat, yarin, 0, () => { });

        var kalemler = app.Listele("parti", new Kosul { ["ekipman_id"] = hat.Id, ["plan_tarihi"] = yarin }, "sira ASC")
            .Select(p => app.Kalemler("parti", p.Id)).ToList();
        Assert.Equal(olusan, kalemler.Count);
        // Each batch holds rows of one group only.
        Assert.All(kalemler, ks => Assert.Single(ks.Select(pk => Grup(pk.Tam("kabul_kalem_id"))).Distinct()));
        // The number of distinct groups planned equals the number pending, so no group is left
        // out.
        Assert.Equal(bekleyen.Select(r => Grup(r.Id)).Distinct().Count(),
            kalemler.Select(ks => Grup(ks[0].Tam("kabul_kalem_id"))).Distinct().Count());

        // Askı başına adedi olan kalem, iki askılık kapasiteye göre partilere bölünür.
        var askili = bekleyen.First(r => !r.Bos("parca_karti_id"));
        long askiBasina = app.Db.DegerTam("SELECT `aski_basina_adet` FROM `parca_karti` WHERE `id` = ?", askili.Tam("parca_karti_id"));
        var adetler = kalemler.SelectMany(ks => ks).Where(pk => pk.Tam("kabul_kalem_id") == askili.Id).Select(pk => pk.Tam("adet")).ToList();
        Assert.True(adetler.Count > 1);
        Assert.Equal(askili.Tam("bekleyen_adet"), adetler.Sum());
        // The split covers all pending units, spans more than one batch and never exceeds 2
        // hangers × per-hanger count in one batch.
        Assert.All(adetler, a => Assert.True(a <= 2 * askiBasina));
    }

    [Fact]
    public void Sirala_toz_partilerini_acik_renkten_koyuya_dizer_ve_renk_degisimini_azaltir()
    {
        using var app = DemoDosyasi.Ac();
        var hat = app.Listele("ekipman", new Kosul { ["tur"] = "toz_boya_hatti", ["uygun_islemler"] = "toz_boya" }, "id ASC", 1).Single();
        // Picks a pending line with no part card and at least 2 units, so it can be halved into
        // two batches of the same colour.
        var kalem = Kh.BekleyenKalemler(app, hat).First(r => r.Bos("parca_karti_id") && r.Tam("bekleyen_adet") >= 2);
        // Aynı renkten iki parti, bugünün planına aralı eklenir: renk değişimi gereksiz yere artar.
        foreach (int sira in new[] { 1, 9 })
            app.Kaydet("parti", new Kayit { ["ekipman_id"] = hat.Id, ["plan_tarihi"] = Tr.Bugun(), ["sira"] = sira, ["durum"] = "planlandi" },
                kalemler: [new Kayit { ["kabul_kalem_id"] = kalem.Id, ["adet"] = kalem.Tam("bekleyen_adet") / 2 }]);
        // Today's non-cancelled batches on the line, ordered by sira then id.
        List<Kayit> Plan() => app.Listele("parti", new Kosul { ["ekipman_id"] = hat.Id, ["plan_tarihi"] = Tr.Bugun(), ["durum !="] = "iptal" }, "sira ASC, id ASC");
        // Drains earlier notifications, so the Single below sees only the sorter's message.
        app.BildirimleriAl();
        bool bitti = false;

        PartiPlaniSayfasi.Sirala(app, Plan(), 20, () => bitti = true);

        Assert.True(bitti);
        var mesaj = app.BildirimleriAl().Single(b => b.Tur == "basari").Mesaj;
        // Parses the before and after colour-change counts from the success message.
        var m = Regex.Match(mesaj, @"Renk değişimi (\d+) → (\d+)");
        Assert.True(m.Success, mesaj);
        Assert.True(int.Parse(m.Groups[2].Value) < int.Parse(m.Groups[1].Value), mesaj);
        var toz = Plan().Where(p => p.Metin("durum") == "planlandi" && p.Metin("islem_turu") == "toz_boya").ToList();
        // The reported after count equals RenkDegisim recomputed over the planned powder batches.
        Assert.Equal(int.Parse(m.Groups[2].Value), Kh.RenkDegisim(toz));
        // Planned powder batches end up ordered by descending PartiAciklik.
        Assert.Equal(toz.OrderByDescending(p => Kh.PartiAciklik(app, p)).Select(p => p.Id), toz.Select(p => p.Id));
    }

    [Fact]
    public void BarkodYukle_kalemi_yukler_baska_partinin_barkodunu_reddeder()
    {
        using var app = DemoDosyasi.Ac();
        var planli = app.Listele("parti", new Kosul { ["durum"] = "planlandi" }, "id ASC", 2);
        Kayit parti = planli[0], baska = planli[1];
        string Barkod(Kayit p) => app.Bul("kabul_kalem", app.Kalemler("parti", p.Id)[0].Tam("kabul_kalem_id"))!.Metin("barkod");

        // The other batch's barcode is refused with a warning, and that batch's row is not marked
        // loaded.
        Assert.False(HatTerminaliSayfasi.BarkodYukle(app, parti, Barkod(baska)));
        Assert.Contains(app.BildirimleriAl(), b => b.Tur == "uyari" && b.Mesaj.Contains("bu partide yok"));
        Assert.True(app.Kalemler("parti", baska.Id)[0].Bos("yuklendi"));

        Assert.True(HatTerminaliSayfasi.BarkodYukle(app, parti, Barkod(parti)));
        // The batch's own barcode marks its row with yuklendi = 1.
        Assert.Equal(1, app.Kalemler("parti", parti.Id)[0].Tam("yuklendi"));
    }

    [Fact]
    public void Mutabakat_Excel_dokumu_Mutabakat_sayfasinda_basliklar_ve_sayi_hucreleri_yazar()
    {
        using var app = DemoDosyasi.Ac();
        var ege = app.Listele("cari", new Kosul { ["kisa_ad"] = "Ege Alüminyum" }, "id ASC", 1).Single();
        string bas = Tr.TarihEkle(Tr.Bugun(), -365), bit = Tr.Bugun();
        const BindingFlags Gizli = BindingFlags.NonPublic | BindingFlags.Static;
        // Calls the private static Hazirla and then Excel methods over the last 365 days.
        var veri = typeof(MutabakatRaporu).GetMethod("Hazirla", Gizli)!.Invoke(null, [app, ege.Id, bas, bit]);

        typeof(MutabakatRaporu).GetMethod("Excel", Gizli)!.Invoke(null, [app, ege, bas, bit, veri]);

        // The file is expected under Belgeler next to the data file, named from the short name and
        // both dates.
        string yol = Path.Combine(Path.GetDirectoryName(app.Dosya)!, "Belgeler", $"mutabakat-{Tr.KisaAdYap(Kh.CariKisaAd(ege), "-")}-{bas}-{bit}.xlsx");
        Assert.Equal(["Mutabakat"], MiniExcel.GetSheetNames(yol));
        var satirlar = MiniExcel.Query(yol, sheetName: "Mutabakat").Cast<IDictionary<string, object>>().ToList();
        // Without a header row, Query keys cells by column letter, so row 0 holds the titles.
        Assert.Equal(("Kabul", "Giren kg"), (satirlar[0]["A"], satirlar[0]["E"]));
        var kalemler = app.Db.Satirlar("SELECT kk.* FROM `kabul_kalem` kk JOIN `kabul` k ON k.`id` = kk.`kabul_id` WHERE k.`cari_id` = ? ORDER BY k.`kabul_tarihi`, kk.`sira`", ege.Id);
        // Each data row's D and E columns match the customer's acceptance lines' count and kg, in
        // date and line order. Cells read back as double, so both sides are compared as double.
        Assert.Equal(kalemler.Select(k => ((double)k.Tam("adet"), (double)k.Ondalik("kg"))), satirlar.Skip(1).Select(r => ((double)r["D"], (double)r["E"])));
    }

    /// <summary>Her hedefin okuduğu parametreler (HatTerminali:36-37, PartiPlani:23, SertifikaDogrula:20, Teslim:20, Mutabakat:27-29).</summary>
    static readonly Dictionary<string, string[]> Okunanlar = new()
    {
        ["s:hat-terminali"] = ["hat", "parti"],
        ["s:parti-plani"] = ["hat"],
        ["s:sertifika-dogrula"] = ["kod", "no"],
        ["s:teslim"] = ["id", "v"],
        ["r:mutabakat"] = ["bas", "bit", "cari"],
    };

    [Fact]
    public void Ekran_senaryolari_sayfalarin_okudugu_anahtarlari_gonderir()
    {
        using var app = DemoDosyasi.Ac();

        var senaryolar = new KaplamaHaneProSektoru().EkranSenaryolari(app).ToList();

        // Six scenarios share five targets, so at least one target appears twice.
        Assert.Equal(6, senaryolar.Count);
        foreach (var s in senaryolar)
        {
            // An r: prefix looks the target up among reports, anything else among pages; the
            // two-character prefix is cut off before the lookup.
            var kayitli = s.Hedef.StartsWith("r:") ? app.Davranis.Raporlar.Keys : app.Davranis.Sayfalar.Keys;
            Assert.Contains(s.Hedef[2..], kayitli);
            var b = SayfaBaglami.Nesneden(s.Parametreler);
            // The sorted parameter keys must equal what that target reads, and no value may be
            // empty.
            Assert.Equal(Okunanlar[s.Hedef], b.Parametreler.Keys.Order());
            Assert.All(b.Parametreler.Values, d => Assert.False(Cevir.Bos(d), s.Ad));
        }
        var teslim = SayfaBaglami.Nesneden(senaryolar.Single(s => s.Hedef == "s:teslim").Parametreler);
        Assert.Equal("sevk", teslim.Al("v"));
        // The delivery scenario opens an existing shipment record.
        Assert.NotNull(app.Bul("sevk", teslim.Id!.Value));
    }
}
