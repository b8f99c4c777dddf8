/*
 * Covers the certificate rules: filling the template and declaration from service and language,
 * approval rights and preconditions, the lock on approved certificates, and cancellation with
 * measurement unlocking. The helpers save through Kaydet and reload, so tests see the fields the
 * save filled in.
 */
using CY.Veri;
using Xunit;

namespace KaplamaHanePro.Tests;

/// <summary>Sertifika: şablon ve beyan, onay yetkisi ve koşulları, onaylı sertifikanın korunması, iptal.</summary>
public class SertifikaTestleri
{
    /// <summary>
    /// Returns the acceptance id of the newest line (id DESC) with this description.
    /// </summary>
    static long KabulId(Uygulama app, string tanim)
        => app.Listele("kabul_kalem", new Kosul { ["parca_tanimi"] = tanim }, "id DESC", 1)[0].Tam("kabul_id");

    static Kayit Kaydet(Uygulama app, Kayit v, long? id = null)
        => app.Bul("sertifika", app.Kaydet("sertifika", v, id, null, KaydetSecenek.SessizSecenek))!;

    /// <summary>
    /// A demo approved certificate, found by its customer order number.
    /// </summary>
    static Kayit Onayli(Uygulama app) => app.Listele("sertifika", new Kosul { ["musteri_siparis_no"] = "BO-SAS-44120" })[0];

    [Fact]
    public void Sablon_ve_beyan_hizmete_ve_dile_gore_dolar()
    {
        using var app = DemoDosyasi.Ac();
        long kabul = KabulId(app, "Akü braketi 3 mm");
        // With only kabul_id, the save fills taslak, the toz_boya template and the Turkish
        // declaration, and copies the customer from the acceptance.
        var s = Kaydet(app, new Kayit { ["kabul_id"] = kabul });
        Assert.Equal(("taslak", "toz_boya", Kh.Beyan["toz_boya"].Tr), (s.Metin("durum"), s.Metin("sablon"), s.Metin("standart_beyani")));
        Assert.Equal(app.Bul("kabul", kabul)!.Tam("cari_id"), s.Tam("cari_id"));

        s = Kaydet(app, new Kayit { ["kabul_id"] = KabulId(app, "Pencere profili 6 m"), ["dil"] = "en" });
        Assert.Equal(("toz_boya", Kh.Beyan["toz_boya"].En), (s.Metin("sablon"), s.Metin("standart_beyani")));
        // tr_en joins the Turkish and English declarations with a newline, and a heat-treatment
        // line selects the isil_islem template.
        s = Kaydet(app, new Kayit { ["kabul_id"] = KabulId(app, "Pulluk ucu (42CrMo4)"), ["dil"] = "tr_en" });
        var b = Kh.Beyan["isil_islem"];
        Assert.Equal(("isil_islem", b.Tr + "\n" + b.En), (s.Metin("sablon"), s.Metin("standart_beyani")));

        // A certificate without an acceptance is refused.
        Assert.Contains("kabul", Assert.Throws<Hata>(() => Kaydet(app, new Kayit { ["dil"] = "tr" })).Message);
    }

    [Fact]
    public void Onay_kalite_disi_kullaniciya_olcumsuz_ve_uygunsuz_kabule_kapali()
    {
        using var app = DemoDosyasi.Ac();
        long taslak = app.Listele("sertifika", new Kosul { ["durum"] = "taslak" })[0].Id;
        var onay = new Kayit { ["durum"] = "onaylandi" };

        app.Kimlik.GirisYap("operator@demo.local", "Demo1234");
        // An operator cannot approve, and the record stays in draft; Kopya gives each attempt its
        // own record.
        Assert.Contains("kalite", Assert.Throws<Hata>(() => Kaydet(app, onay.Kopya(), taslak)).Message);
        Assert.Equal("taslak", app.Bul("sertifika", taslak)!.Metin("durum"));
        app.Kimlik.GirisYap("kalite@demo.local", "Demo1234");
        // The quality user can approve, and the approver is recorded as that user's id.
        Assert.Equal(app.Kimlik.Kullanici!.Id, Kaydet(app, onay.Kopya(), taslak).Tam("onaylayan"));

        // Partileri yalnız planlı kabulün ölçümü yok.
        app.Kimlik.Cikis();
        // An acceptance whose batches are only planned has no measurements yet.
        long kabul = KabulId(app, "Pencere profili 6 m");
        var yeni = new Kayit { ["kabul_id"] = kabul, ["durum"] = "onaylandi" };
        Assert.Contains("ölçüm kaydı yok", Assert.Throws<Hata>(() => Kaydet(app, yeni.Kopya())).Message);
        // Kalemin ölçümü uygun değil (ortalama 45 < 60).
        app.Kaydet("olcum", new Kayit { ["kabul_kalem_id"] = app.Kalemler("kabul", kabul)[0].Id, ["okumalar"] = "40 45 50" },
            null, null, KaydetSecenek.SessizSecenek);
        // After one measurement with readings 40, 45 and 50, approval is refused as not
        // conforming.
        Assert.Contains("uygun değil", Assert.Throws<Hata>(() => Kaydet(app, yeni.Kopya())).Message);
    }

    [Fact]
    public void Onayli_sertifika_degistirilemez_taslaga_donmez_silinemez()
    {
        using var app = DemoDosyasi.Ac();
        var s = Onayli(app);
        // Değişmeden yeniden kayıt serbest; kod yerinde kalır.
        Assert.Equal(s.Metin("dogrulama_kodu"), Kaydet(app, new Kayit(), s.Id).Metin("dogrulama_kodu"));
        // Once approved, any field change is refused, a return to draft is refused and deletion is
        // refused.
        Assert.Contains("değiştirilemez", Assert.Throws<Hata>(() => Kaydet(app, new Kayit { ["musteri_siparis_no"] = "X" }, s.Id)).Message);
        Assert.Contains("taslağa", Assert.Throws<Hata>(() => Kaydet(app, new Kayit { ["durum"] = "taslak" }, s.Id)).Message);
        Assert.Contains("silinemez", Assert.Throws<Hata>(() => app.Sil("sertifika", s.Id)).Message);
    }

    [Fact]
    public void Iptali_yonetici_yapar_baska_onayli_sertifikadaki_olcum_kilitli_kalir()
    {
        using var app = DemoDosyasi.Ac();
        var ilk = Onayli(app);
        // A second certificate approved on the same acceptance gets the same measurement list.
        var ikinci = Kaydet(app, new Kayit { ["kabul_id"] = ilk["kabul_id"], ["durum"] = "onaylandi" });
        var olcumler = Kh.OlcumIdleri(ilk["olcum_listesi"]);
        Assert.NotEmpty(olcumler);
        Assert.Equal(ilk.Metin("olcum_listesi"), ikinci.Metin("olcum_listesi"));
        // True when every listed measurement has kilitli equal to k.
        bool Kilitli(long k) => olcumler.All(id => app.Bul("olcum", id)!.Tam("kilitli") == k);

        app.Kimlik.GirisYap("kalite@demo.local", "Demo1234");
        // The quality user cannot cancel; after logout the cancel succeeds.
        Assert.Contains("yönetici", Assert.Throws<Hata>(() => Kaydet(app, new Kayit { ["durum"] = "iptal" }, ilk.Id)).Message);
        app.Kimlik.Cikis();
        Assert.Equal("iptal", Kaydet(app, new Kayit { ["durum"] = "iptal" }, ilk.Id).Metin("durum"));
        // The measurements stay locked while the second certificate is still approved, and unlock
        // only when it is cancelled too.
        Assert.True(Kilitli(1));
        Kaydet(app, new Kayit { ["durum"] = "iptal" }, ikinci.Id);
        Assert.True(Kilitli(0));
    }
}
