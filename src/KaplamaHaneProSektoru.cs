/*
 * Configures one product sector by overriding members of ArayuzSektoru: a Marka record and fixed
 * label texts, a Davranislar method that attaches per-table lambdas to a Davranis object, and an
 * EkranSenaryolari iterator. Most lambdas pass their arguments straight to static methods on Kh,
 * KhArayuz, KhBelgeler and the page classes, so the business rules live there. The inline lambdas
 * here only choose a colour string per row from status, date and stock fields, or decide whether
 * an action or document applies. EkranSenaryolari queries the Uygulama data and yields a scenario
 * only when its query finds a row, so an empty database yields nothing.
 */
using System.Collections.Generic;
using System.Linq;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using static KaplamaHanePro.Kh;

namespace KaplamaHanePro;

public sealed class KaplamaHaneProSektoru : ArayuzSektoru
{
    /// <summary>
    /// Each GirisMaddeleri entry is two parts joined by a vertical bar: a short key such as
    /// "etiket", then the display sentence.
    /// </summary>
    public override Marka Marka { get; } = new()
    {
        Ad = "KaplamaHane Pro",
        AsciiAd = "KaplamaHanePro",
        UrunKodu = "KHP",
        Sektor = "Yüzey İşlem Fason Atölyeleri (Elektrostatik Toz Boya, Galvaniz, Eloksal, Kumlama, Isıl İşlem)",
        Slogan = "Barkodlu mal kabulden RAL sıralı parti planına, ölçümden sertifikaya",
        Renk = "#9a3412",
        Ikon = "katman",
        Surum = "1.0.0",
        GirisMaddeleri = new[]
        {
            "etiket|Barkodlu mal kabul, kg–m²–adet dönüşümü ve kademeli müşteri fiyatı",
            "takvim|Açıktan koyuya RAL sıralı parti planı, hat kapasitesi ve toz ihtiyacı",
            "olcu|ISO 1461 / 7599 tablolarıyla otomatik uygunluk ve doğrulama kodlu sertifika",
            "terazi|Adet bazlı müşteri malı mutabakatı, WhatsApp ile hazır bildirimi ve sevk",
            "hesap|Parti maliyeti ve marj, toz sapması, çinko alımı, banyo ve atık takibi",
        },
    };

    public override string SektorSatiri => "Yüzey İşlem Fason Atölyesi Programı";
    public override string GirisBasligi => "Mal kabulden sertifikaya, fason kaplama atölyesi tek ekranda.";
    public override string FirmaEtiketi => "Atölye";
    public override string FirmaOrnegi => "Örn. Demirtaş Kaplama Yüzey İşlem Ltd. Şti.";
    public override string DemoFirmaAdi => "Demirtaş Kaplama Yüzey İşlem San. ve Tic. Ltd. Şti.";

    /// <summary>
    /// Table names used here are the same strings that EkranSenaryolari passes to app.Listele, such
    /// as "parti", "ekipman", "sertifika" and "sevk". Renaming one in only one place breaks the
    /// link between them.
    /// </summary>
    public override void Davranislar(Davranis d)
    {
        // Bakiye sanal alanı — yalnız fiyat görebilene
        d.Sanal("cari", "bakiye", (k, app) => Kh.FiyatGorur(app) ? Kh.CariBakiye(app, k.Id) : null);
        d.DetayEk("cari", (k, app) => KhArayuz.CariDetay(k, app));
        // A customer row is greyed out when its aktif field is empty. Any non-empty value leaves
        // the row uncoloured.
        d.SatirRengi("cari", (k, app) => k.Bos("aktif") ? "gri" : null);

        // Kayıt öncesi — parça kartı
        d.KaydetOnce("parca_karti", (p, eski, app, kal) => Kh.ParcaOnce(p));

        // Kayıt öncesi — ekipman
        d.KaydetOnce("ekipman", (e, eski, app, kal) => Kh.EkipmanOnce(e));

        // İşlemler yalnız üretim hatlarında
        d.IslemKosulu("ekipman", 0, (k, app) => k.Tam("uretim_hatti") == 1);
        // Actions 0 and 1 both require uretim_hatti to equal exactly 1, so an empty field or any
        // other number hides both actions.
        d.IslemKosulu("ekipman", 1, (k, app) => k.Tam("uretim_hatti") == 1);
        // The arizali check comes first, so it decides the colour. Every status other than arizali
        // and bakimda gets null, meaning no colour.
        d.SatirRengi("ekipman", (k, app) => k.Metin("durum") == "arizali" ? "kirmizi"
            : k.Metin("durum") == "bakimda" ? "sari" : null);

        // Mal kabul
        d.KaydetOnce("kabul", (k, eski, app, kalemler) => Kh.KabulOnce(k, eski, app, kalemler));
        d.KaydetSonra("kabul", (k, eski, app, kalemler) => Kh.KabulSonra(k, app));
        d.SilOnce("kabul", (k, app) => Kh.KabulSilOnce(k, app));
        d.DetayEk("kabul", (k, app) => KhArayuz.KabulDetay(k, app));
        // Checks run in order: iptal gives grey; then an overdue termin_tarihi gives red only
        // while the status is one of the four open states; then a non-normal oncelik gives yellow
        // unless the job is teslim_edildi or hazir. Example: termin yesterday and status islemde
        // gives red, while the same date with status hazir falls through to the priority check.
        // The overdue test compares strings ordinally, so Kh.Gun and Tr.Bugun must produce dates
        // in the same sortable form.
        d.SatirRengi("kabul", (k, app) => k.Metin("durum") == "iptal" ? "gri"
            : !k.Bos("termin_tarihi") && string.CompareOrdinal(Kh.Gun(k["termin_tarihi"]), Tr.Bugun()) < 0
              && k.Metin("durum") is "kabul" or "islemde" or "kalitede" or "kismi_hazir" ? "kirmizi"
            : k.Metin("oncelik") != "normal" && k.Metin("durum") is not ("teslim_edildi" or "hazir") ? "sari" : null);

        // Parti
        d.KaydetOnce("parti", (k, eski, app, kalemler) => Kh.PartiOnce(k, eski, app, kalemler));
        d.KaydetSonra("parti", (k, eski, app, kalemler) => Kh.PartiSonra(k, app));
        d.SilOnce("parti", (k, app) => Kh.PartiSilOnce(k, app));
        d.DetayEk("parti", (k, app) => KhArayuz.PartiDetay(k, app));
        // Action 0 on a batch is offered only while its status is planlandi or islemde.
        d.IslemKosulu("parti", 0, (k, app) => k.Metin("durum") is "planlandi" or "islemde");
        // Statuses other than the three listed, such as planlandi, get no colour.
        d.SatirRengi("parti", (k, app) => k.Metin("durum") switch
        {
            "iptal" => "gri",
            "kalite_bekliyor" => "sari",
            "islemde" => "mavi",
            _ => null,
        });

        // Malzeme: kritik stoğun altı ve müşteri malı
        d.SatirRengi("malzeme", (k, app) => k.Ondalik("kritik_stok") > 0
            && k.Ondalik("stok_miktar") < k.Ondalik("kritik_stok") ? "kirmizi"
            : !k.Bos("emanet_cari_id") ? "mavi" : null);
        d.KaydetOnce("stok_hareket", (h, eski, app, kal) => Kh.StokOnce(h, eski, app));
        d.KaydetSonra("stok_hareket", (h, eski, app, kal) => Kh.StokSonra(h, app));
        d.SilOnce("stok_hareket", (h, app) => Kh.StokSilOnce(h, app));
        // After a stock movement is deleted, the malzeme_id is read from the deleted row and
        // passed to Kh.MalzemeYenile.
        d.SilSonra("stok_hareket", (h, app) => Kh.MalzemeYenile(app, h.Tam("malzeme_id")));

        // Ölçüm
        d.KaydetOnce("olcum", (o, eski, app, kal) => Kh.OlcumOnce(o, eski, app));
        d.KaydetSonra("olcum", (o, eski, app, kal) => Kh.OlcumSonra(o, app));
        d.SilOnce("olcum", (o, app) => Kh.OlcumSilOnce(o));
        // A uygun_degil result or any non-empty kalibrasyon_gecmis value gives red before
        // sartli_uygun is tested. Example: a sartli_uygun measurement with kalibrasyon_gecmis set
        // shows red, not yellow.
        d.SatirRengi("olcum", (k, app) => k.Metin("sonuc") == "uygun_degil" || !k.Bos("kalibrasyon_gecmis") ? "kirmizi"
            : k.Metin("sonuc") == "sartli_uygun" ? "sari" : null);

        // Sertifika
        d.KaydetOnce("sertifika", (s, eski, app, kal) => Kh.SertifikaOnce(s, eski, app));
        d.KaydetSonra("sertifika", (s, eski, app, kal) => Kh.SertifikaSonra(s, eski, app));
        d.SilOnce("sertifika", (s, app) => Kh.SertifikaSilOnce(s));
        // Action 0 on a certificate is offered only in the onaylandi status.
        d.IslemKosulu("sertifika", 0, (k, app) => k.Metin("durum") == "onaylandi");
        d.SatirRengi("sertifika", (k, app) => k.Metin("durum") == "iptal" ? "gri"
            : k.Metin("durum") == "taslak" ? "sari" : null);

        // Uygunsuzluk
        d.KaydetOnce("uygunsuzluk", (u, eski, app, kal) => Kh.UygunsuzlukOnce(u, eski, app));
        d.KaydetSonra("uygunsuzluk", (u, eski, app, kal) => Kh.UygunsuzlukSonra(u, app));
        d.SilSonra("uygunsuzluk", (u, app) => Kh.UygunsuzlukSilSonra(u, app));
        d.DetayEk("uygunsuzluk", (u, app) => KhArayuz.UygunsuzlukDetay(u, app));
        // A closed record (kapandi) shows grey even if its karar is still beklemede.
        d.SatirRengi("uygunsuzluk", (k, app) => k.Metin("durum") == "kapandi" ? "gri"
            : k.Metin("karar") == "beklemede" ? "sari" : null);

        // Sevk: risk onaylı sevkler sarı
        d.KaydetOnce("sevk", (s, eski, app, kalemler) => Kh.SevkOnce(s, eski, app, kalemler));
        d.KaydetSonra("sevk", (s, eski, app, kalemler) => Kh.SevkSonra(s, app));
        d.SilOnce("sevk", (s, app) => Kh.SevkSilOnce(s, app));
        // Action 0 on a shipment is available in every status except iptal.
        d.IslemKosulu("sevk", 0, (k, app) => k.Metin("durum") != "iptal");
        // A cancelled shipment is grey first. Otherwise a non-empty risk_onayi marks it yellow.
        d.SatirRengi("sevk", (k, app) => k.Metin("durum") == "iptal" ? "gri"
            : !k.Bos("risk_onayi") ? "sari" : null);

        // Fatura/tahsilat
        d.KaydetOnce("fatura", (f, eski, app, kalemler) => Kh.FaturaOnce(f, eski, app, kalemler));
        d.KaydetSonra("fatura", (f, eski, app, kalemler) => Kh.FaturaSonra(f, app));
        d.SilOnce("fatura", (f, app) => Kh.FaturaSilOnce(f, app));
        // The pattern "kesildi" or "kismi_tahsil" is tested first, and only then the two date
        // conditions. So an unpaid invoice whose vade_tarihi is before today shows red, while a
        // paid one or one with no due date stays uncoloured. The due date is compared as an
        // ordinal string against Tr.Bugun(), as in the kabul rule.
        d.SatirRengi("fatura", (k, app) => k.Metin("durum") == "iptal" ? "gri"
            : k.Metin("durum") is "kesildi" or "kismi_tahsil" && !k.Bos("vade_tarihi")
                && string.CompareOrdinal(Kh.Gun(k["vade_tarihi"]), Tr.Bugun()) < 0 ? "kirmizi" : null);
        d.KaydetOnce("tahsilat", (t, eski, app, kal) => Kh.TahsilatOnce(t, eski, app));
        d.KaydetSonra("tahsilat", (t, eski, app, kal) => Kh.TahsilatSonra(t, app));
        d.SilSonra("tahsilat", (t, app) => Kh.TahsilatSilSonra(t, app));
        // A karsiliksiz status gives red and portfoyde gives blue. Other statuses get no colour.
        d.SatirRengi("tahsilat", (k, app) => k.Metin("durum") == "karsiliksiz" ? "kirmizi"
            : k.Metin("durum") == "portfoyde" ? "mavi" : null);

        // Atık: kalan gün sayısı sanal alanı
        d.Sanal("atik", "kalan_gun", (k, app) => Kh.AtikKalanGun(k));
        d.KaydetOnce("atik", (a, eski, app, kalemler) => Kh.AtikOnce(a, app));
        // Kh.AtikKalanGun returns a nullable day count. A null count skips both day checks and
        // goes to the status test. Example: -2 gives red, 0 to 30 gives yellow, and 31 with status
        // depoda gives no colour. The same value is computed once for each check.
        d.SatirRengi("atik", (k, app) => Kh.AtikKalanGun(k) is { } g && g < 0 ? "kirmizi"
            : Kh.AtikKalanGun(k) is { } g2 && g2 <= 30 ? "sari"
            : k.Metin("durum") != "depoda" ? "gri" : null);

        // Banyo analiz
        d.KaydetOnce("banyo_analiz", (b, eski, app, kalemler) => Kh.BanyoOnce(b, eski, app));
        d.KaydetSonra("banyo_analiz", (b, eski, app, kal) => Kh.BanyoSonra(b, eski, app));
        d.SilOnce("banyo_analiz", (b, app) => Kh.BanyoSilOnce(b, app));
        // A limit_disi value of 1 takes precedence over the banyo_degisimi colour.
        d.SatirRengi("banyo_analiz", (k, app) => k.Tam("limit_disi") == 1 ? "kirmizi"
            : k.Metin("islem") == "banyo_degisimi" ? "mavi" : null);

        // Pano bölümleri
        d.PanoOzel(6, KhArayuz.PanoPartiPlani);
        d.PanoOzel(7, KhArayuz.PanoHazir);
        d.PanoOzel(8, KhArayuz.PanoUyarilar);
        d.Rapor("mutabakat", MutabakatRaporu.Ciz);

        // İptal edilmiş kayıtların belgesi basılmaz
        d.BelgeKosulu("parti-foyu", (k, app) => k.Metin("durum") != "iptal");
        // These three keys are the same names registered with BelgeYaz below, so an iptal record
        // cannot print its parti foyu, sertifika or sevk irsaliyesi.
        d.BelgeKosulu("sertifika", (k, app) => k.Metin("durum") != "iptal");
        d.BelgeKosulu("sevk-irsaliyesi", (k, app) => k.Metin("durum") != "iptal");

        // Yazılabilir belgeler
        d.BelgeYaz("kabul-fisi", KhBelgeler.KabulFisi);
        // Only kabul-fisi and barkod-etiketleri have no BelgeKosulu registered in this method.
        d.BelgeYaz("parti-foyu", KhBelgeler.PartiFoyu);
        d.BelgeYaz("sertifika", KhBelgeler.Sertifika);
        d.BelgeYaz("sevk-irsaliyesi", KhBelgeler.SevkIrsaliyesi);
        d.BelgeYaz("barkod-etiketleri", KhBelgeler.BarkodEtiketleri);

        // EkranSenaryolari refers to these page keys with an "s:" prefix, for example
        // "s:hat-terminali".
        d.Sayfa("parti-plani", PartiPlaniSayfasi.Ciz);
        d.Sayfa("hat-terminali", HatTerminaliSayfasi.Ciz);
        d.Sayfa("teslim", TeslimSayfasi.Ciz);
        d.Sayfa("sertifika-dogrula", SertifikaDogrulaSayfasi.Ciz);
        d.IslemAdi("hazir_bildirimi", "Hazır bildirimi (WhatsApp)");

        d.Demo(KhDemo.Yukle);
        KhTestler.Kaydet(d);
    }

    /// <summary>
    /// Each lookup is independent and limited to one row. Because this is an iterator, a query runs
    /// only when the caller enumerates that far. Both hat-terminali queries can match the same
    /// batch, and then two scenarios point to one record.
    /// </summary>
    public override IEnumerable<EkranSenaryosu> EkranSenaryolari(Uygulama app)
    {
        // Hat terminali: bugünün ilk partisi
        if (app.Listele("parti", new Kosul
        {
            ["durum"] = new[] { "islemde", "planlandi" },
            ["plan_tarihi"] = Tr.Bugun(),
        }, "sira ASC", 1).FirstOrDefault() is { } parti)
            yield return new EkranSenaryosu("sayfa-hat-terminali-parti", "s:hat-terminali", new
            {
                hat = parti.Tam("ekipman_id"),
                parti = parti.Id,
            });
        // The second query narrows the first to planlandi batches of islem_turu toz_boya, taking
        // the lowest sira among those planned for today.
        if (app.Listele("parti", new Kosul
        {
            ["durum"] = "planlandi",
            ["islem_turu"] = "toz_boya",
            ["plan_tarihi"] = Tr.Bugun(),
        }, "sira ASC", 1).FirstOrDefault() is { } tozParti)
            yield return new EkranSenaryosu("sayfa-hat-terminali-toz", "s:hat-terminali", new
            {
                hat = tozParti.Tam("ekipman_id"),
                parti = tozParti.Id,
            });

        // Parti planı: ilk galvaniz kazanı
        if (app.Listele("ekipman", new Kosul { ["tur"] = "galvaniz_kazani" }, "id ASC", 1)
                .FirstOrDefault() is { } kazan)
            yield return new EkranSenaryosu("sayfa-parti-plani-kazan", "s:parti-plani", new
            {
                hat = kazan.Id,
            });

        // Doğrulama sayfası: onaylı ilk sertifikanın numarası ve kodu
        if (app.Listele("sertifika", new Kosul { ["durum"] = "onaylandi" }, "id ASC", 1)
                .FirstOrDefault() is { } sertifika)
            yield return new EkranSenaryosu("sayfa-sertifika-dogrula-kod", "s:sertifika-dogrula", new
            {
                no = sertifika.Metin("sertifika_no"),
                kod = sertifika.Metin("dogrulama_kodu"),
            });

        // Elektronik irsaliye önizlemesi: teslim sayfasında son sevk
        if (app.Listele("sevk", new Kosul { ["durum !="] = "iptal" }, "sevk_tarihi DESC", 1)
                .FirstOrDefault() is { } sevk)
            yield return new EkranSenaryosu("sayfa-teslim-e-irsaliye", "s:teslim", new
            {
                v = "sevk",
                id = sevk.Id,
            });

        // Mutabakat önizlemesi: en çok mal kabul kalemi olan müşteri, son 60 gün
        var cariId = app.Db.DegerTam("SELECT k.`cari_id` FROM `kabul_kalem` kk JOIN `kabul` k " +
            "ON k.`id` = kk.`kabul_id` GROUP BY k.`cari_id` ORDER BY COUNT(*) DESC LIMIT 1");
        // DegerTam yields 0 when no kabul_kalem rows exist, and then no mutabakat scenario is
        // produced. Otherwise the customer with the most receipt lines is chosen, and the report
        // range runs from Tr.TarihEkle(Tr.Bugun(), -60) to today.
        if (cariId != 0)
            yield return new EkranSenaryosu("rapor-mutabakat-musteri", "r:mutabakat", new
            {
                cari = cariId,
                bas = Tr.TarihEkle(Tr.Bugun(), -60),
                bit = Tr.Bugun(),
            });
    }
}
