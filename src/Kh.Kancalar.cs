/*
 * Holds static hooks that the data engine calls before or after saving or deleting records, plus
 * the business rules a coating shop needs: invoices, collections, equipment, waste, parts,
 * production lines, batches, deliveries and bath analyses. "Once" hooks take the incoming Kayit,
 * validate or fill derived fields, and either return it or throw Hata to stop the save. "Sonra"
 * hooks run after the write and recompute dependent rows. The invoice flow links shipment items in
 * FaturaSonra and recomputes collection totals in FaturaTahsilYenile, which the collection hooks
 * also call. TahsilatOnce and TahsilatSonra pass a collection's previous invoice id through a
 * Bellek key named after the record id.
 */
namespace KaplamaHanePro;

using System;
using System.Linq;
using CY.Veri;

/// <summary>Veri motorunun iş olaylarına bağlanan kancalar ve kaplama hanesine özel iş kuralları.</summary>
public static partial class Kh {
    // ---------------- fatura ----------------

    /// <summary>Fatura kaydedilince: fatura kalemlerindeki sevk kalemleri faturaya bağlanır,
    /// artık bağlı olmayanlar çözülür.</summary>
    public static void FaturaSonra(Kayit f, Uygulama app) {
        // A cancelled invoice keeps nothing linked, so its mapping list stays empty. A draft keeps
        // its links but leaves faturalandi at 0.
        var id = f.Id;
        var yazilacak = f.Metin("durum") != "iptal";
        var faturali = f.Metin("durum") is not ("taslak" or "iptal");
        // Only non-zero, distinct shipment item ids named by this invoice's lines are kept.
        var esleme = yazilacak
            ? app.Db.KolonTam("SELECT `sevk_kalem_id` FROM `fatura_kalem` WHERE `fatura_id` = ?", id).Where(x => x != 0).Distinct().ToList()
            : new List<long>();
        var sevkler = new List<long>();
        // Shipment items that point to this invoice but are no longer named on any line are
        // unlinked. Their shipments are queued for a status refresh.
        foreach (var r in app.Db.Satirlar("SELECT `id`, `sevk_id` FROM `sevk_kalem` WHERE `fatura_id` = ?", id)) {
            if (esleme.Contains(r.Id)) continue;
            app.Db.Guncelle("sevk_kalem", new Kayit { ["fatura_id"] = null, ["faturalandi"] = 0 }, r.Id);
            sevkler.Add(r.Tam("sevk_id"));
        }
        // Every mapped item is pointed at this invoice, even if it was linked elsewhere before,
        // and its shipment is queued as well.
        foreach (var sk in esleme) {
            app.Db.Guncelle("sevk_kalem", new Kayit { ["fatura_id"] = id, ["faturalandi"] = faturali ? 1 : 0 }, sk);
            sevkler.Add(app.Db.DegerTam("SELECT `sevk_id` FROM `sevk_kalem` WHERE `id` = ?", sk));
        }
        // Each affected shipment is refreshed only once, and the zero ids of unlinked items are
        // skipped. Totals are recomputed last, after the links are settled.
        foreach (var sevk in sevkler.Where(x => x != 0).Distinct()) SevkDurumYenile(app, sevk);
        FaturaTahsilYenile(app, id);
    }

    /// <summary>Fatura silinmeden önce: yalnız taslak silinebilir. Tahsilatı olan faturada
    /// sevk kalemlerine dokunulmaz.</summary>
    public static void FaturaSilOnce(Kayit f, Uygulama app) {
        // Only a draft can be deleted. Every other status throws before any row is touched.
        if (f.Metin("durum") != "taslak")
            throw new Hata("Kesilmiş fatura silinemez; durumunu \"İptal\" yapın.");
        // If any collection references the draft, the method returns at once, and its shipment
        // items stay linked to it.
        if (app.Db.DegerTam("SELECT COUNT(*) FROM `tahsilat` WHERE `fatura_id` = ?", f.Id) > 0)
            return;
        // The shipment ids are read before the UPDATE, because afterwards no item carries this
        // fatura_id.
        var sevkler = app.Db.KolonTam("SELECT DISTINCT `sevk_id` FROM `sevk_kalem` WHERE `fatura_id` = ?", f.Id);
        app.Db.Sorgu("UPDATE `sevk_kalem` SET `fatura_id` = NULL, `faturalandi` = 0 WHERE `fatura_id` = ?", f.Id);
        foreach (var sevk in sevkler) SevkDurumYenile(app, sevk);
    }

    /// <summary>Faturanın tahsil edilen/kalan tutarı tahsilatlardan yeniden hesaplanır; durum
    /// yalnız "kesildi/kısmi/tahsil" ise güncellenir.</summary>
    public static void FaturaTahsilYenile(Uygulama app, long faturaId) {
        // If the invoice is missing, nothing happens.
        var f = app.Db.Satir("SELECT `id`, `durum`, `genel_toplam` FROM `fatura` WHERE `id` = ?", faturaId);
        if (f is null) return;
        // Collections with durum 'karsiliksiz' are left out of the sum. A NULL durum counts as an
        // ordinary collection.
        var tahsil = Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `fatura_id` = ? AND COALESCE(`durum`,'') != 'karsiliksiz'", faturaId), 2);
        var toplam = f.Ondalik("genel_toplam");
        var alanlar = new Kayit { ["tahsil_edilen"] = tahsil, ["kalan"] = Yuvarla(toplam - tahsil, 2) };
        // Statuses outside these three, such as taslak or iptal, are kept as they are. Only the
        // amounts are updated for them.
        if (f.Metin("durum") is "kesildi" or "kismi_tahsil" or "tahsil_edildi")
            alanlar["durum"] = tahsil >= toplam - 0.01m && toplam > 0 ? "tahsil_edildi" : (tahsil > 0 ? "kismi_tahsil" : "kesildi");
        app.Db.Guncelle("fatura", alanlar, faturaId);
    }

    // ---------------- tahsilat ----------------

    public static Kayit TahsilatOnce(Kayit t, Kayit eski, Uygulama app) {
        // When an invoice is chosen, the collection's cari must match the invoice's cari, or the
        // save throws. An empty cari is filled from the invoice.
        if (!t.Bos("fatura_id")) {
            var fa = app.Bul("fatura", t.Tam("fatura_id"));
            if (fa is not null) {
                if (!t.Bos("cari_id") && t.Tam("cari_id") != fa.Tam("cari_id"))
                    throw new Hata("Seçilen fatura başka bir cariye ait.");
                t["cari_id"] = fa["cari_id"];
            }
        }
        // The default status depends on the payment method: cek and senet start as portfoyde, and
        // every other method as tahsil_edildi.
        if (t.Bos("durum"))
            t["durum"] = t.Metin("yontem") is "cek" or "senet" ? "portfoyde" : "tahsil_edildi";
        // eski faturası (taşındıysa) sonra TahsilatSonra'da yeniden hesaplanır
        if (eski is not null) Bellek($"th_{eski.Id}", new List<long> { eski.Tam("fatura_id") });
        return t;
    }
    public static void TahsilatSonra(Kayit t, Uygulama app) {
        // The current invoice and the one stored by TahsilatOnce are each recomputed once, and a
        // zero id is skipped.
        var faturalar = new List<long> { t.Tam("fatura_id") };
        faturalar.AddRange(Bellek($"th_{t.Id}", null));
        foreach (var faturaId in faturalar.Distinct()) if (faturaId != 0) FaturaTahsilYenile(app, faturaId);
    }
    public static void TahsilatSilSonra(Kayit t, Uygulama app) {
        if (!t.Bos("fatura_id")) FaturaTahsilYenile(app, t.Tam("fatura_id"));
    }

    /// <summary>Bekleyen faturalanabilir sevk kalemlerinden taslak fatura üretir.</summary>
    public static long? FaturaTaslagi(Uygulama app, long cariId) {
        // Candidate rows are items of shipments already sent to this cari that are not yet
        // invoiced and carry a positive tutar. They are ordered by shipment date and then by id,
        // which also fixes the order of the invoice lines.
        var satirlar = app.Db.Satirlar(
            "SELECT sk.*, s.`sevk_no`, kk.`fiyat_birimi` FROM `sevk_kalem` sk " +
            "JOIN `sevk` s ON s.`id` = sk.`sevk_id` JOIN `kabul_kalem` kk ON kk.`id` = sk.`kabul_kalem_id` " +
            "WHERE s.`cari_id` = ? AND s.`durum` = 'sevk_edildi' AND COALESCE(sk.`faturalandi`,0) = 0 AND sk.`fatura_id` IS NULL " +
            "AND sk.`tutar` > 0 ORDER BY s.`sevk_tarihi` ASC, sk.`id` ASC", cariId);
        // With nothing to invoice, no draft is created and null is returned.
        if (satirlar.Count == 0) return null;
        var fkalem = new List<Kayit>();
        var irsaliyeler = new List<string>();
        foreach (var s in satirlar) {
            // Shipment numbers are gathered once each, in first-seen order, for the invoice
            // description.
            if (!irsaliyeler.Contains(s.Metin("sevk_no"))) irsaliyeler.Add(s.Metin("sevk_no"));
            var faturalik = Yuvarla(s.Ondalik("faturalanacak_miktar"), 3);
            var fiyat = Yuvarla(s.Ondalik("birim_fiyat"), 2);
            // The goods value is the rounded quantity times the rounded price. For example, 10 ×
            // 2.50 gives 25.00.
            var mal = Yuvarla(faturalik * fiyat, 2);
            // Without a positive quantity and price no goods line is written, and mal becomes 0.
            // The item's whole tutar then goes into the extra-charge line.
            if (faturalik > 0 && fiyat > 0)
                fkalem.Add(new Kayit {
                    ["sevk_kalem_id"] = s.Id,
                    ["aciklama"] = Tr.Kisalt($"{s.Metin("sevk_no")} · {s.Metin("aciklama")}", 250),
                    ["miktar"] = faturalik, ["birim"] = s.Bos("fiyat_birimi") ? "kg" : s.Metin("fiyat_birimi"), ["birim_fiyat"] = fiyat
                });
            else mal = 0;
            // ek bedeller (maskeleme / minimum iş bedeli / ek tutar) ayrı kalem olarak
            var ekBedel = Yuvarla(s.Ondalik("tutar") - mal, 2);
            // The remainder tutar − mal becomes a line with quantity 1. With tutar 30 and mal 25
            // that line has birim_fiyat 5. Differences under one cent are dropped, and a negative
            // difference yields a negative price.
            if (Math.Abs(ekBedel) >= 0.01m)
                fkalem.Add(new Kayit {
                    ["sevk_kalem_id"] = s.Id,
                    ["aciklama"] = Tr.Kisalt($"{s.Metin("sevk_no")} · ek bedeller (maskeleme / minimum iş bedeli / ek tutar)", 250),
                    ["miktar"] = 1, ["birim"] = "adet", ["birim_fiyat"] = ekBedel
                });
        }
        // The draft is saved together with its lines. FaturaSonra then links the referenced
        // shipment items, but leaves faturalandi at 0 while the invoice is still a draft.
        return app.Kaydet("fatura", new Kayit { ["cari_id"] = cariId, ["fatura_tarihi"] = Tr.Bugun(), ["durum"] = "taslak",
                                                ["aciklama"] = $"Sevk irsaliyeleri: {string.Join(", ", irsaliyeler)}" },
                          null, fkalem, KaydetSecenek.SessizSecenek);
    }

    // ---------------- ekipman ----------------

    public static Kayit EkipmanOnce(Kayit e) {
        // Next due dates are recomputed only when both the last date and a positive period in
        // months are present. Otherwise the stored next date is left unchanged.
        if (!e.Bos("son_kalibrasyon") && e.Tam("kalibrasyon_periyot_ay") > 0)
            e["sonraki_kalibrasyon"] = AyEkle(e["son_kalibrasyon"], e.Tam("kalibrasyon_periyot_ay"));
        if (!e.Bos("son_periyodik_kontrol") && e.Tam("periyodik_kontrol_ay") > 0)
            e["sonraki_periyodik_kontrol"] = AyEkle(e["son_periyodik_kontrol"], e.Tam("periyodik_kontrol_ay"));
        return e;
    }

    // ---------------- atık ----------------

    /// <summary>Atık kaydı kaydedilirken: atık koduna göre tehlikeli mi, azami depolama süresi
    /// (boşsa sektör ayarından), son depolama tarihi ve beyan yılı; tehlikeli atık tesliminde
    /// zorunlu alanlar denetlenir.</summary>
    public static Kayit AtikOnce(Kayit a, Uygulama app) {
        // A record counts as hazardous only when its code is found in Atik and the entry's Kodu
        // contains '*'. An unknown code counts as not hazardous.
        var tehlikeli = Atik.TryGetValue(a.Metin("atik_kodu"), out var atik) && atik.Kodu.Contains('*');
        a["tehlikeli"] = tehlikeli ? 1L : 0L;
        // A zero or negative storage limit is replaced by the sector setting, with 180 days as the
        // fallback value.
        if (a.Tam("azami_depolama_gun") <= 0) a["azami_depolama_gun"] = app.SektorAyarTam("atik_azami_gun", 180);
        // son depolama tarihi: depoya giriş (yoksa oluşma) tarihinden
        var giris = Gun(a.Bos("depo_giris_tarihi") ? a["olusma_tarihi"] : a["depo_giris_tarihi"]);
        // Without any usable date the deadline is cleared to null.
        a["son_depolama_tarihi"] = giris.Length > 0 ? Tr.TarihEkle(giris, (int)a.Tam("azami_depolama_gun"), "day") : null;
        // beyan yılı: oluşma tarihinin yılı (yoksa depo giriş tarihinin)
        var oluma = Gun(a["olusma_tarihi"]);
        if (oluma.Length == 0) oluma = giris;
        // The year is taken only when the day string starts with four ASCII digits. Anything else
        // clears beyond_yili to null.
        var yil = oluma.Length >= 4 ? oluma[..4] : oluma;
        a["beyan_yili"] = yil.Length == 4 && yil.All(char.IsAsciiDigit) ? yil : null;
        // The required-field check applies only to hazardous waste whose status is teslim_edildi
        // or beyan_edildi. All missing fields are reported together in one error.
        if (a.Metin("durum") is "teslim_edildi" or "beyan_edildi" && tehlikeli) {
            // tehlikeli atık tesliminde alıcı firma, çıkış tarihi, MoTAT belge no zorunlu
            var eksik = new List<string>();
            foreach (var (alan, ad) in new (string alan, string ad)[] {
                ("alici_cari_id", "alıcı lisanslı firma"), ("cikis_tarihi", "çıkış tarihi"),
                ("motat_belge_no", "MoTAT belge no"),
            }) if (a.Bos(alan)) eksik.Add(ad);
            if (eksik.Count > 0)
                throw new Hata($"Tehlikeli atık teslim edilirken şunlar zorunludur: {string.Join(", ", eksik)}.");
        }
        return a;
    }

    /// <summary>Depodaki tehlikeli atığın izni dolmasına kalan gün (negatif = süresi geçti).</summary>
    public static long? AtikKalanGun(Kayit a) =>
        a.Metin("durum") != "depoda" || a.Bos("depo_giris_tarihi") ? null
            : (a.Bos("azami_depolama_gun") ? 180 : a.Tam("azami_depolama_gun"))
              - GunSay(a["depo_giris_tarihi"], null);

    // ---------------- parça ----------------

    /// <summary>Birim m² boşsa ölçülerden hesaplanır: profil-boru için boy × çevre,
    /// diğerleri için malzeme cinsi, ağırlık ve kalınlıktan.</summary>
    public static Kayit ParcaOnce(Kayit p) {
        // A positive birim_m2 is never overwritten.
        if (p.Ondalik("birim_m2") <= 0) {
            // For a profile or tube, the area is length × perimeter in metres. For example, 6000
            // mm and 200 mm give 6 × 0.2 = 1.2 m².
            if (p.Metin("geometri") == "profil_boru" && p.Ondalik("boy_mm") > 0 && p.Ondalik("cevre_mm") > 0)
                p["birim_m2"] = Yuvarla(p.Ondalik("boy_mm") / 1000m * (p.Ondalik("cevre_mm") / 1000m), 4);
            else if (p.Ondalik("kalinlik_mm") > 0 && p.Ondalik("birim_kg") > 0)
                p["birim_m2"] = Yuvarla(M2Hesapla(p.MetinVeyaNull("malzeme_cinsi") ?? "celik", p.Ondalik("birim_kg"), p.Ondalik("kalinlik_mm"), 0m, 0m), 4);
        }
        return p;
    }

    /// <summary>Üretim hatları (aktif olmayanların adına durumu eklenir).</summary>
    public static List<(long Id, string Ad)> Hatlar(Uygulama app) =>
        app.Listele("ekipman", new Kosul { ["uretim_hatti"] = 1 }, "ad ASC").Select(e =>
            (e.Id, e.Metin("ad") + (e.Metin("durum") != "aktif" ? $" ({(e.Metin("durum") == "arizali" ? "arızalı" : "bakımda")})" : ""))).ToList();
    public static long VarsayilanHat(Uygulama app, List<(long Id, string Ad)> hatlar) {
        // With no lines, 0 is returned.
        if (hatlar.Count == 0) return 0;
        // bugün için iptal olmayan partisi planlanmış ilk hat; yoksa bekleyen işlerden
        // birine uygun ilk aktif hat; o da yoksa ilk hat
        foreach (var (id, _) in hatlar)
            if (app.Say("parti", new Kosul { ["ekipman_id"] = id, ["plan_tarihi"] = Tr.Bugun(), ["durum !="] = "iptal" }) > 0) return id;
        var bekleyen = BekleyenKalemler(app);
        foreach (var (id, _) in hatlar) {
            var e = app.Bul("ekipman", id);
            if (e is null || e.Metin("durum") != "aktif") continue;
            // An empty uygun_islemler list lets the line accept any pending type. If there are no
            // pending items at all, this stage picks nothing.
            var uygun = e.Metin("uygun_islemler").Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (bekleyen.Any(r => uygun.Length == 0 || uygun.Contains(r.Metin("tur")))) return id;
        }
        return hatlar[0].Id;
    }

    /// <summary>Bekleyen adedi olan kabul kalemleri (iptal kabuller hariç), bekleyen oranında
    /// m²/kg ile. Hattın uygun işlem türlerine göre süzülebilir.</summary>
    public static List<Kayit> BekleyenKalemler(Uygulama app, Kayit hat = null) {
        // Without a line, turler is empty and no filtering is done.
        var turler = hat is null ? new List<string>() : hat.Metin("uygun_islemler").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        var kalemler = app.Db.Satirlar(
            "SELECT kk.*, k.`kabul_no`, k.`cari_id`, k.`termin_tarihi`, k.`oncelik`, h.`islem_turu`, h.`hizmet_adi` " +
            "FROM `kabul_kalem` kk JOIN `kabul` k ON k.`id` = kk.`kabul_id` LEFT JOIN `hizmet` h ON h.`id` = kk.`hizmet_id` " +
            "WHERE kk.`bekleyen_adet` > 0 AND COALESCE(k.`durum`,'') != 'iptal' ORDER BY k.`termin_tarihi` ASC, kk.`id` ASC");
        var liste = new List<Kayit>();
        foreach (var k in kalemler) {
            // A missing service type becomes "diger", both for filtering and in the tur field.
            var tur = k.Metin("islem_turu"); if (tur.Length == 0) tur = "diger";
            if (turler.Count > 0 && !turler.Contains(tur)) continue;
            // Area and weight are scaled by the pending share. With adet 10, bekleyen_adet 4 and
            // m2 25, b_m2 is 10. An item with adet 0 gets zero values.
            var bekleyenOran = k.Tam("adet") > 0 ? (decimal)k.Tam("bekleyen_adet") / k.Tam("adet") : 0;
            k["tur"] = tur;
            k["b_m2"] = Yuvarla(k.Ondalik("m2") * bekleyenOran, 2);
            k["b_kg"] = Yuvarla(k.Ondalik("kg") * bekleyenOran, 1);
            // A RAL key is set only for the two paint types, so other types never group by colour.
            k["ral_anahtar"] = tur is "toz_boya" or "yas_boya" ? RalNorm(k["ral_kodu"]) : "";
            liste.Add(k);
        }
        return liste;
    }

    /// <summary>Partinin renk açıklık skoru (RAL kodu ve malzemeden).</summary>
    public static decimal PartiAciklik(Uygulama app, Kayit p) {
        var malzeme = p.Bos("malzeme_id") ? null : app.Bul("malzeme", p.Tam("malzeme_id"));
        return RalAciklik(p["ral_kodu"], malzeme);
    }

    /// <summary>Renk sıralaması: toz boya partileri önce, açıktan koyuya ve RAL'e göre;
    /// diğer işlemler sonra, sıra numarasına göre.</summary>
    public static List<Kayit> RenkSirala(Uygulama app, IEnumerable<Kayit> partiler) =>
        partiler.Select(p => {
            var toz = p.Metin("islem_turu") == "toz_boya";
            // Toz boya batches come first, with a higher PartiAciklik score earlier because the
            // score is negated. Ties are broken by the ordinal RAL key, then sira, then id. Other
            // batches share grup 1, ak 0 and an empty ral, so they sort by sira and then id.
            return (p, grup: toz ? 0 : 1, ak: toz ? -PartiAciklik(app, p) : 0m, ral: toz ? RalNorm(p["ral_kodu"]) : "", sira: p.Tam("sira"), id: p.Id);
        }).OrderBy(x => x.grup).ThenBy(x => x.ak).ThenBy(x => x.ral, StringComparer.Ordinal).ThenBy(x => x.sira).ThenBy(x => x.id).Select(x => x.p).ToList();

    /// <summary>Toz boya partileri arasında ardışık RAL değişim sayısı.</summary>
    public static int RenkDegisim(IEnumerable<Kayit> partiler) {
        var sayac = 0; string once = null;
        foreach (var p in partiler) {
            // Non-toz batches are skipped without resetting the previous key. The RAL keys A, A,
            // B, A count 2 changes.
            if (p.Metin("islem_turu") != "toz_boya") continue;
            var anahtar = RalNorm(p["ral_kodu"]);
            if (once is not null && anahtar != once) sayac++;
            once = anahtar;
        }
        return sayac;
    }

    /// <summary>Partinin toz stoğu yeterliliği: null = toz boyalı iş değil, false =
    /// toz malzemesi seçilmemiş ya da stok yetersiz.</summary>
    public static bool? TozYeterli(Uygulama app, Kayit p) {
        if (p.Metin("islem_turu") != "toz_boya") return null;
        if (p.Bos("malzeme_id")) return false;
        // A tolerance of 0.0005 kg applies. A stock of 1.9996 still covers a need of 2.
        return app.Db.DegerOndalik("SELECT `stok_miktar` FROM `malzeme` WHERE `id` = ?", p.Tam("malzeme_id")) + 0.0005m >= p.Ondalik("teorik_toz_kg");
    }

    // ---------------- teslim ----------------

    /// <summary>Teslime hazır bekleyenler (cari bazında, eskiden yeniye).</summary>
    public static List<(long CariId, List<Kayit> Kalemler)> TeslimBekleyenler(Uygulama app, long cariId = 0) {
        // The cari filter and its parameter are added together, so the placeholder count matches
        // the arguments passed.
        var sql = "SELECT kk.*, k.`kabul_no`, k.`cari_id`, k.`hazir_bildirimi`, k.`musteri_irsaliye_no` FROM `kabul_kalem` kk " +
                  "JOIN `kabul` k ON k.`id` = kk.`kabul_id` WHERE (kk.`hazir_adet` > 0 OR kk.`iade_adet` > kk.`sevk_iade_adet`) " +
                  "AND COALESCE(k.`durum`,'') != 'iptal'" + (cariId != 0 ? " AND k.`cari_id` = ?" : "") + " ORDER BY k.`cari_id` ASC, kk.`hazir_tarihi` ASC, kk.`id` ASC";
        var sonuc = new List<(long CariId, List<Kayit> Kalemler)>();
        foreach (var r in cariId != 0 ? app.Db.Satirlar(sql, cariId) : app.Db.Satirlar(sql)) {
            var c = r.Tam("cari_id");
            // Grouping looks only at the last group, so it relies on the ORDER BY on cari_id to
            // keep each cari's rows together.
            if (sonuc.Count == 0 || sonuc[^1].CariId != c) sonuc.Add((c, new List<Kayit>()));
            sonuc[^1].Kalemler.Add(r);
        }
        return sonuc;
    }

    // ---------------- banyo analizi ----------------

    /// <summary>Banyo analizi kaydedilmeden önce: limit dışı işareti, takviye ve banyo değişimi
    /// için zorunlu alanlar; açtığı atık teslim edilmişse banyo değişimi geri alınamaz.</summary>
    public static Kayit BanyoOnce(Kayit b, Kayit eski, Uygulama app) {
        var deger = b.Ondalik("deger");
        // Empty limits become null and are not checked.
        decimal? alt = Cevir.NullVeyaBos(b["alt_limit"]) ? null : b.Ondalik("alt_limit");
        decimal? ust = Cevir.NullVeyaBos(b["ust_limit"]) ? null : b.Ondalik("ust_limit");
        if (alt is not null && ust is not null && alt > ust) throw new DogrulamaHatasi("ust_limit", "Üst limit alt limitten küçük olamaz.");
        // A value equal to a limit is not counted as outside the limit.
        b["limit_disi"] = (alt != null && deger < alt) || (ust != null && deger > ust) ? 1L : 0L;
        var islem = b.Metin("islem");
        if (islem == "takviye" && (b.Bos("takviye_malzeme_id") || b.Ondalik("takviye_miktar") <= 0))
            throw new Hata("Kimyasal takviyesinde takviye kimyasalını ve miktarını girin.");
        if (islem == "banyo_degisimi") {
            if (b.Bos("atik_kodu") || b.Ondalik("atik_miktar_kg") <= 0)
                throw new Hata("Banyo değişiminde oluşan atığın kodunu ve miktarını girin (tehlikeli atık defterine kaydedilir).");
        }
        // This applies when a record that had opened a waste entry changes away from
        // banyo_degisimi. The change is allowed only while that waste is still depoda or the waste
        // record is missing.
        if (eski is not null && !eski.Bos("atik_id") && islem != "banyo_degisimi") {
            var bagli = app.Bul("atik", eski.Tam("atik_id"));
            if (bagli is not null && bagli.Metin("durum") != "depoda")
                throw new Hata("Bu analizden açılan atık kaydı teslim edilmiş; banyo değişimi geri alınamaz.");
        }
        return b;
    }
}
