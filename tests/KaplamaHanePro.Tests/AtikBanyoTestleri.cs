/*
 * Tests the sector's waste and bath-analysis rules through the data engine. Each test opens the
 * demo data file with DemoDosyasi.Ac in a using block, so it is disposed at the end. The tests
 * save records with the shared option S, then check four things: stored columns, the virtual
 * column and row-colour callbacks registered for waste, the exact type and text of thrown errors,
 * and the notifications queued by saves. The helpers let each assertion trace back to a stated
 * number of days or a pair of limits.
 */
using CY.Veri;
using Xunit;

namespace KaplamaHanePro.Tests;

public class AtikBanyoTestleri
{
    /// <summary>
    /// Used by every Kaydet call in this file.
    /// </summary>
    static readonly KaydetSecenek S = KaydetSecenek.SessizSecenek;
    /// <summary>
    /// Gives the date n days from today as text; a negative n is in the past, so Gun(-100) is a
    /// depot entry 100 days ago.
    /// </summary>
    static string Gun(int n) => Tr.TarihEkle(Tr.Bugun(), n);
    /// <summary>
    /// Returns the id of the lowest-id account whose kisa_ad equals ad. With a limit of 1 and [0],
    /// the test fails if the demo has no such account.
    /// </summary>
    static long Cari(Uygulama app, string ad) => app.Listele("cari", new Kosul { ["kisa_ad"] = ad }, "id ASC", 1)[0].Id;

    /// <summary>
    /// Inserts a new waste record (no id) whose base is the given code, 100 kg and status depoda,
    /// then merges in the fields from ek, so a test states only what differs.
    /// </summary>
    static long Atik(Uygulama app, string kod, Kayit ek)
        => app.Kaydet("atik", new Kayit { ["atik_kodu"] = kod, ["miktar_kg"] = 100, ["durum"] = "depoda" }.Birlestir(ek), null, null, S);

    /// <summary>
    /// Evaluates the virtual kalan_gun column and the first row-colour rule registered for waste on
    /// the record as read back. kalan_gun is cast to long? so that an absent value stays null.
    /// </summary>
    static void Durum(Uygulama app, long id, long? kalan, string? renk)
    {
        var a = app.Bul("atik", id)!;
        Assert.Equal(kalan, (long?)app.Davranis.Sanallar["atik"]["kalan_gun"](a, app));
        Assert.Equal(renk, app.Davranis.SatirRenkleri["atik"][0](a, app));
    }

    [Fact]
    public void Atik_azami_sure_ayardan_gelir_kalan_gun_ve_satir_rengi_hesaplanir()
    {
        using var app = DemoDosyasi.Ac();
        // Because the key carries the sektor_ prefix, 90 days becomes the maximum storage for
        // records that give no limit of their own.
        app.AyarYaz("sektor_atik_azami_gun", 90);
        // Depoya 100 gün önce girdi, azami 90 gün: son gün 10 gün önceydi; kalan 90 − 100 = −10 → kırmızı
        long gecmis = Atik(app, "k110109", new Kayit { ["depo_giris_tarihi"] = Gun(-100) });
        // The record is read back so that the values filled in during the save are checked, not
        // the ones sent.
        var a = app.Bul("atik", gecmis)!;
        // The limit is copied into the record, and the last day is the entry day plus 90: Gun(-100
        // + 90) = Gun(-10).
        Assert.Equal((90L, Gun(-10)), (a.Tam("azami_depolama_gun"), a.Metin("son_depolama_tarihi")));
        Durum(app, gecmis, -10, "kirmizi");
        // Kayıttaki süre ayarı ezer: 120 − 100 = 20 gün (≤ 30) → sarı
        Durum(app, Atik(app, "k110109", new Kayit { ["depo_giris_tarihi"] = Gun(-100), ["azami_depolama_gun"] = 120 }), 20, "sari");
        // 90 − 10 = 80 gün: renk yok
        long tehlikesiz = Atik(app, "k120117", new Kayit { ["depo_giris_tarihi"] = Gun(-10) });
        Durum(app, tehlikesiz, 80, null);
        // Tehlikesiz atık MoTAT belgesiz teslim edilir; depoda olmayanın kalan günü yok, satırı gri
        app.Kaydet("atik", new Kayit { ["durum"] = "teslim_edildi", ["alici_cari_id"] = Cari(app, "Yeşil Çevre"), ["cikis_tarihi"] = Tr.Bugun() }, tehlikesiz, null, S);
        // The code is stored as not hazardous (tehlikeli 0), and the new status is persisted.
        Assert.Equal((0L, "teslim_edildi"), (app.Bul("atik", tehlikesiz)!.Tam("tehlikeli"), app.Bul("atik", tehlikesiz)!.Metin("durum")));
        Durum(app, tehlikesiz, null, "gri");
    }

    static Kayit Analiz(decimal deger, decimal alt, decimal ust, string islem = "kontrol") => new()
    {
        ["banyo"] = "asitleme", ["parametre"] = "konsantrasyon", ["deger"] = deger, ["birim"] = "%",
        ["alt_limit"] = alt, ["ust_limit"] = ust, ["islem"] = islem,
    };

    [Fact]
    public void Banyo_analizi_limit_ve_takviye_denetlenir_limit_disi_deger_bildirilir()
    {
        using var app = DemoDosyasi.Ac();
        long Kaydet(Kayit k, long? id = null) => app.Kaydet("banyo_analiz", k, id, null, S);
        // Lower limit 16 is above upper limit 12. Assert.Throws matches the exact type, so this
        // must be DogrulamaHatasi itself, while the two takviye checks below must throw Hata, not
        // a subclass.
        Assert.Contains("Üst limit", Assert.Throws<DogrulamaHatasi>(() => Kaydet(Analiz(14, 16, 12))).Message);
        var tak = Analiz(10, 12, 16, "takviye");
        tak["takviye_miktar"] = 50;
        // A takviye with an amount but no chemical id is refused.
        Assert.Contains("takviye kimyasalını", Assert.Throws<Hata>(() => Kaydet(tak)).Message);
        tak["takviye_malzeme_id"] = 1;
        tak["takviye_miktar"] = 0;
        // A takviye with a chemical but an amount of 0 is refused too.
        Assert.Contains("miktarını", Assert.Throws<Hata>(() => Kaydet(tak)).Message);
        // Empties the queue of anything added during the failed saves, so the next assertion sees
        // only the valid save's warning.
        app.BildirimleriAl();

        // 17.5 is above 16, so exactly one warning is expected, with the value in Turkish decimal
        // format and the limits in parentheses.
        long id = Kaydet(Analiz(17.5m, 12, 16));
        Assert.Equal(new[] { ("uyari", "Asitleme banyosu: Konsantrasyon 17,5 % — limit dışı (12 – 16). Takviye ya da banyo değişimi planlayın.") },
            app.BildirimleriAl());
        // Değer aynı kaldıkça yeniden uyarmaz; değişince uyarır; sınır değeri (16) limit içidir
        Kaydet(new Kayit { ["notlar"] = "tekrar" }, id);
        Assert.Empty(app.BildirimleriAl());
        // 18 differs from the stored 17.5 and is still out of range, so exactly one new warning is
        // expected.
        Kaydet(new Kayit { ["deger"] = 18 }, id);
        Assert.Single(app.BildirimleriAl());
        Kaydet(new Kayit { ["deger"] = 16 }, id);
        // 16 equals the upper limit, so limit_disi is stored as 0 and no warning follows.
        Assert.Equal(0, app.Bul("banyo_analiz", id)!.Tam("limit_disi"));
        Assert.Empty(app.BildirimleriAl());
    }

    [Fact]
    public void Banyo_degisimi_kontrole_donunce_depodaki_atigi_kalkar_teslim_edilmisse_degismez_silinmez()
    {
        using var app = DemoDosyasi.Ac();
        // Demo: tek banyo değişimi analizi, açtığı atık (11 01 05*) depoda
        var an = app.Listele("banyo_analiz", new Kosul { ["islem"] = "banyo_degisimi" }).Single();
        long atik = an.Tam("atik_id");
        var kontrol = new Kayit { ["islem"] = "kontrol" };
        // Delivers the linked waste with a document number before the analysis is touched.
        app.Kaydet("atik", new Kayit { ["durum"] = "teslim_edildi", ["alici_cari_id"] = Cari(app, "Nilüfer Atık"),
            ["cikis_tarihi"] = Tr.Bugun(), ["motat_belge_no"] = "MT-1" }, atik, null, S);
        // With the waste delivered, both switching the analysis back to kontrol and deleting it
        // must be refused.
        Assert.Contains("geri alınamaz", Assert.Throws<Hata>(() => app.Kaydet("banyo_analiz", kontrol, an.Id, null, S)).Message);
        Assert.Contains("silinemez", Assert.Throws<Hata>(() => app.Sil("banyo_analiz", an.Id)).Message);
        // Neither refused call may leave a change behind: the waste keeps its status and the
        // analysis keeps its link.
        Assert.Equal("teslim_edildi", app.Bul("atik", atik)!.Metin("durum"));
        Assert.Equal(atik, app.Bul("banyo_analiz", an.Id)!.Tam("atik_id"));

        // Once the waste is back in depot, the same switch succeeds: the waste record is removed
        // and atik_id is cleared.
        app.Kaydet("atik", new Kayit { ["durum"] = "depoda" }, atik, null, S);
        app.Kaydet("banyo_analiz", kontrol, an.Id, null, S);
        Assert.Null(app.Bul("atik", atik));
        Assert.True(app.Bul("banyo_analiz", an.Id)!.Bos("atik_id"));
    }
}
