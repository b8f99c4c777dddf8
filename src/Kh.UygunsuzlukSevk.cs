/*
 * Business rules that run before and after saving records in a coating shop: nonconformities,
 * shipments (dispatch notes), storage fees, ready-for-pickup messages and invoices. The "Once"
 * methods check a record and fill its derived fields before it is saved, and throw Hata to reject
 * the save. The "Sonra" methods run after the save: they write computed line values and refresh
 * the linked acceptance items through KalemYenile and KabulDurumYenile. For updates, a pre-save
 * hook stores the acceptance item ids linked before the edit with Bellek under "uy_<id>" or
 * "sevk_<id>". The matching post-save hook reads that list with the same key and a null value, so
 * it can also refresh items the edit unlinked. SevkHesapla only computes. SevkOnce uses it to set
 * header totals, and SevkSonra uses it to write per-line amounts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CY.Veri;

namespace KaplamaHanePro
{
    /// <summary>Kaplama Hane olayları: kayıt öncesi/sonrası iş kuralları (uygunsuzluk, sevk, ardiye, hazır bildirimi, fatura).</summary>
    public static partial class Kh
    {
        // ---- sertifika ----
        public static void SertifikaSilOnce(Kayit s)
        {
            // Only the "onaylandi" status blocks deletion; any other status, including an empty
            // one, lets the delete go ahead.
            if (s.Metin("durum") == "onaylandi")
                throw new Hata("Onaylı sertifika silinemez; yönetici iptal edebilir.");
        }

        // ---- uygunsuzluk: önce/sonra çifti ----
        public static Kayit UygunsuzlukOnce(Kayit u, Kayit eski, Uygulama app)
        {
            // The item comes from kabul_kalem_id first; when that is empty or not found and a
            // batch is given, the first item of the batch by parti_kalem id is used instead.
            Kayit kalem = !u.Bos("kabul_kalem_id") ? app.Bul("kabul_kalem", u.Tam("kabul_kalem_id")) : null;
            if (kalem == null && !u.Bos("parti_id"))
            {
                long kk = app.Db.DegerTam(
                    "SELECT `kabul_kalem_id` FROM `parti_kalem` WHERE `parti_id` = ? ORDER BY `id` LIMIT 1",
                    u.Tam("parti_id"));
                // A result of 0 from DegerTam means no item was found for the batch.
                kalem = kk != 0 ? app.Bul("kabul_kalem", kk) : null;
                // The resolved id (or null) is written back so the saved record points at the item
                // the checks below used.
                u["kabul_kalem_id"] = kalem?.Id;
            }
            if (kalem == null)
                throw new Hata("Uygunsuzluk için barkodlu kabul kalemi seçin.");
            // The customer is always taken from the item's acceptance, which overwrites any
            // customer entered on the record.
            u["cari_id"] = app.Db.DegerTam("SELECT `cari_id` FROM `kabul` WHERE `id` = ?", kalem.Tam("kabul_id"));
            long adet = u.Tam("adet");
            // Only the upper bound is checked, and against the item's full count, not against what
            // other nonconformities have already claimed.
            if (adet > kalem.Tam("adet"))
                throw new Hata($"{kalem.Metin("barkod")}: uygunsuz adet ({adet}) kalem adedini ({kalem.Tam("adet")}) aşamaz.");
            // Outside the "kabul" stage, an empty batch is filled with the newest batch (highest
            // parti_id) holding this item, or with null when there is none.
            if (u.Bos("parti_id") && u.Metin("asama") != "kabul")
            {
                long p = app.Db.DegerTam(
                    "SELECT `parti_id` FROM `parti_kalem` WHERE `kabul_kalem_id` = ? ORDER BY `parti_id` DESC LIMIT 1",
                    kalem.Id);
                u["parti_id"] = p != 0 ? (object)p : null;
            }
            // Atölye kaynaklı uygunsuzlukta ekstra işçilik maliyeti (ek_maliyet)
            u["ek_maliyet"] = null;
            if (u.Metin("kaynak") == "atolye_kaynakli"
                && (u.Metin("karar") == "yeniden_islem" || u.Metin("karar") == "soyup_yeniden_boya"))
            {
                // Rate is the average per-m2 cost of batches planned in the last 30 days that have
                // a positive cost; with no such batch it is 0, so the extra cost is 0.
                decimal oran = app.Db.DegerOndalik(
                    "SELECT COALESCE(AVG(`m2_maliyet`),0) FROM `parti` WHERE `m2_maliyet` > 0 AND `plan_tarihi` >= ?",
                    Tr.TarihEkle(Tr.Bugun(), -30, "day"));
                // Example: item of 100 pieces and 25 m2 with 10 nonconforming gives 2.5 m2; at
                // rate 40 with the 1.5 stripping multiplier, 2.5 × 40 × 1.5 = 150.00.
                decimal kalemM2 = kalem.Tam("adet") > 0 ? kalem.Ondalik("m2") * adet / kalem.Tam("adet") : 0;
                decimal carpan = u.Metin("karar") == "soyup_yeniden_boya"
                    ? app.SektorAyarOndalik("soyma_katsayisi", 1.5m)
                    : 1m;
                u["ek_maliyet"] = Yuvarla(kalemM2 * oran * carpan, 2);
            }
            // On update, remembers the item the record was linked to before the edit, so
            // UygunsuzlukSonra can refresh it too if the link changed.
            if (eski != null)
                Bellek("uy_" + eski.Id, new List<long> { eski.Tam("kabul_kalem_id") });
            return u;
        }

        /// <summary>
        /// Refreshes the current item and any item remembered by UygunsuzlukOnce; Distinct keeps an
        /// unchanged link from being refreshed twice, and id 0 is skipped.
        /// </summary>
        public static void UygunsuzlukSonra(Kayit u, Uygulama app)
        {
            var hedef = new List<long> { u.Tam("kabul_kalem_id") };
            hedef.AddRange(Bellek("uy_" + u.Id, null));
            foreach (long k in hedef.Distinct())
                if (k != 0) KalemYenile(app, k, true);
        }

        public static void UygunsuzlukSilSonra(Kayit u, Uygulama app)
        {
            // After deletion only the item the record pointed at is refreshed.
            if (!u.Bos("kabul_kalem_id"))
                KalemYenile(app, u.Tam("kabul_kalem_id"), true);
        }

        // ---- sevk: toplam tutar + durum + risk ----

        /// <summary>Sevk kalemleri için kg/fiyat/tutar türetimi — kaydetmez.</summary>
        public static List<SevkHesap> SevkHesapla(Uygulama app, IReadOnlyList<Kayit> satirlar, long sevkId)
        {
            // Holds one entry per input row, in the same order, with null for rows whose item
            // cannot be resolved; SevkSonra pairs hesaplar[i] with satirlar[i], so this order must
            // be kept.
            var sonuc = new List<SevkHesap>();
            // Active lines are grouped by "kabul_id|hizmet_id" for the minimum fee; grupSirasi
            // keeps the order in which each group was first seen, so surcharges are applied in
            // line order.
            var gruplar = new Dictionary<string, MinGrup>(StringComparer.Ordinal);
            var grupSirasi = new List<string>();
            for (int i = 0; i < satirlar.Count; i++)
            {
                var k = satirlar[i];
                var kalem = !k.Bos("kabul_kalem_id") ? app.Bul("kabul_kalem", k.Tam("kabul_kalem_id")) : null;
                if (kalem == null) { sonuc.Add(null); continue; }
                var hizmet = !kalem.Bos("hizmet_id") ? app.Bul("hizmet", kalem.Tam("hizmet_id")) : null;
                var kabul = app.Db.Satir(
                    "SELECT `id`, `kabul_no`, `musteri_irsaliye_no` FROM `kabul` WHERE `id` = ?",
                    kalem.Tam("kabul_id"));
                // Negative quantities are clamped to 0.
                long adet = Math.Max(0, k.Tam("adet"));
                // Share of the item carried by this line. Example: item of 40 pieces and 480 kg,
                // line of 10 pieces gives 0.25 and kgFull 120.
                decimal oran = kalem.Tam("adet") > 0 ? (decimal)adet / kalem.Tam("adet") : 0m;
                decimal kgFull = kalem.Ondalik("kg") * oran;
                decimal cikisKgFull = kalem.Ondalik("cikis_kg") * oran;
                bool cikisKg = Mt(hizmet, "fatura_agirligi") == "cikis_kg";
                // A kg value typed on the line wins; otherwise output weight is used when the
                // service bills by output weight and one is recorded, else the input-weight share.
                decimal kg = k.Ondalik("kg") != 0 ? k.Ondalik("kg") : (cikisKg && cikisKgFull > 0 ? cikisKgFull : kgFull);
                decimal m2 = kalem.Ondalik("m2") * oran;
                decimal metre = kalem.Ondalik("metre") * oran;
                string birim = kalem.Metin("fiyat_birimi");
                // An empty price unit is treated as kg.
                if (birim.Length == 0) birim = "kg";
                bool tahmini = false;
                decimal miktar;
                switch (birim)
                {
                    case "m2": miktar = m2; break;
                    case "adet": miktar = adet; break;
                    case "metre": miktar = metre; break;
                    default: // kg
                        // For kg billing by output weight with no output weight recorded, the
                        // input share is raised by the service's zinc pickup percentage (Ond is
                        // given 6 as the fallback). Example: 120 kg × 1.06 = 127.2 kg.
                        miktar = cikisKg
                            ? (cikisKgFull > 0 ? cikisKgFull
                                               : kgFull * (1 + Ond(hizmet, "varsayilan_cinko_alim_yuzde", 6) / 100))
                            : kgFull;
                        break;
                }
                if (birim == "kg" && cikisKg && cikisKgFull <= 0)
                    tahmini = true;
                // A missing processing status counts as "islenmis"; only "iade" lines are
                // inactive, billing just their ek_tutar with quantity 0, no masking and no
                // minimum-fee group.
                bool aktif = (k.MetinVeyaNull("islem_durumu") ?? "islenmis") != "iade";
                // A non-zero price on the line overrides the item's effective price.
                decimal fiyat = k.Ondalik("birim_fiyat") != 0 ? k.Ondalik("birim_fiyat") : kalem.Ondalik("efektif_fiyat");
                decimal maskeleme = aktif && !kalem.Bos("maskeleme")
                    ? adet * Ond(hizmet, "maskeleme_ucreti_adet", 0) : 0;
                decimal ekTutar = k.Ondalik("ek_tutar");
                // Quantity × price is rounded before masking and extras are added. Example: 127.2
                // × 12.50 = 1590.00, plus 10 pieces × 2 masking = 1610.00.
                decimal tutar = aktif
                    ? Yuvarla(miktar * fiyat, 2) + maskeleme + ekTutar
                    : ekTutar;
                string aciklama = ((Mt(hizmet, "hizmet_adi") + " " + kalem.Metin("ral_kodu")).Trim()
                    + " · " + kalem.Metin("parca_tanimi")
                    + " · " + Mt(kabul, "kabul_no")
                    + (kabul != null && !kabul.Bos("musteri_irsaliye_no") ? " · Müşteri irs. " + kabul.Metin("musteri_irsaliye_no") : string.Empty)
                    + (!aktif ? " · işlenmeden / kusurlu iade" : string.Empty)
                    + (tahmini ? " · tahmini ağırlık" : string.Empty));
                // MinBedelFarki starts at 0 and is set only by the minimum-fee pass below, which
                // also raises Tutar on the same entry.
                sonuc.Add(new SevkHesap
                {
                    Kg = Yuvarla(kg, 2),
                    M2 = Yuvarla(m2, 3),
                    Metre = Yuvarla(metre, 2),
                    FaturalanacakMiktar = Yuvarla(aktif ? miktar : 0m, 3),
                    Birim = birim,
                    BirimFiyat = Yuvarla(fiyat, 2),
                    Tutar = Yuvarla(tutar, 2),
                    MinBedelFarki = 0m,
                    Aciklama = Tr.Kisalt(aciklama, 250)
                });
                // Only active lines whose service has a positive minimum fee join a group.
                if (aktif && hizmet != null && hizmet.Ondalik("min_is_bedeli") > 0)
                {
                    string anahtar = kalem.Tam("kabul_id") + "|" + hizmet.Id;
                    if (!gruplar.TryGetValue(anahtar, out var grup))
                    {
                        grup = new MinGrup();
                        gruplar[anahtar] = grup;
                        grupSirasi.Add(anahtar);
                    }
                    grup.Satirlar.Add(i);
                    grup.Toplam += tutar;
                    grup.Min = hizmet.Ondalik("min_is_bedeli");
                    grup.Kabul = kalem.Tam("kabul_id");
                    grup.Hizmet = hizmet.Id;
                }
            }
            // Minimum iş bedeli — kabul başına + hizmet tipi başına asgari tutar
            foreach (var grup in grupSirasi.Select(x => gruplar[x]))
            {
                // Groups that already reach the minimum get no surcharge.
                if (grup.Toplam >= grup.Min) continue;
                // Counts active lines for the same acceptance and service on other non-cancelled
                // shipments, leaving out this one (sevkId is 0 for a new shipment). If any exist,
                // no difference is added here. The minimum is therefore applied only when this
                // shipment is the only one carrying that pair.
                long diger = app.Db.DegerTam(
                    "SELECT COUNT(*) FROM `sevk_kalem` sk JOIN `sevk` s ON s.`id` = sk.`sevk_id` "
                    + "JOIN `kabul_kalem` kk ON kk.`id` = sk.`kabul_kalem_id` "
                    + "WHERE kk.`kabul_id` = ? AND kk.`hizmet_id` = ? AND sk.`sevk_id` != ? AND COALESCE(s.`durum`,'') != 'iptal' "
                    + "AND COALESCE(sk.`islem_durumu`,'islenmis') != 'iade'",
                    grup.Kabul, grup.Hizmet, sevkId);
                if (diger > 0) continue;
                // The whole difference goes onto the group's first line. Example: minimum 500 and
                // group total 320 add 180.00 to that line's amount.
                var ilk = sonuc[grup.Satirlar[0]];
                decimal fark = Yuvarla(grup.Min - grup.Toplam, 2);
                ilk.MinBedelFarki = fark;
                ilk.Tutar = Yuvarla(ilk.Tutar + fark, 2);
                ilk.Aciklama = Tr.Kisalt(ilk.Aciklama + " · minimum iş bedeli farkı " + Tr.ParaBicim(fark, "₺"), 250);
            }
            return sonuc;
        }

        /// <summary>
        /// A null kalemler means the lines were not edited; the stored lines of an existing
        /// shipment are then checked instead.
        /// </summary>
        public static Kayit SevkOnce(Kayit s, Kayit eski, Uygulama app, List<Kayit> kalemler)
        {
            long eskiId = eski?.Id ?? 0;
            var satirlar = kalemler ?? (eskiId != 0 ? app.Kalemler("sevk", eskiId) : new List<Kayit>());
            string durum = s.Metin("durum");
            // An empty status defaults to "sevk_edildi".
            if (durum.Length == 0) durum = "sevk_edildi";
            s["durum"] = durum;
            string eskiDurum = eski?.Metin("durum") ?? string.Empty;
            var eskiKalem = new Dictionary<long, (long fiyat, long iade)>();
            if (eskiId != 0)
            {
                // Stored item ids are handed to SevkSonra so items dropped from the shipment are
                // refreshed as well.
                var depolanan = app.Kalemler("sevk", eskiId);
                Bellek("sevk_" + eskiId, depolanan.Select(r => r.Tam("kabul_kalem_id")).ToList());
                // A shipment counts as invoiced when any stored line carries a fatura_id.
                bool faturali = depolanan.Any(r => !r.Bos("fatura_id"));
                if (faturali)
                {
                    // On an invoiced shipment, line edits need a manager; cancelling is refused by
                    // the next check even for a manager.
                    if (kalemler != null || durum == "iptal")
                    {
                        if (!Yonetici(app))
                            throw new Hata("Faturaya aktarılmış sevkin kalemleri değiştirilemez; önce faturayı iptal edin.");
                    }
                }
                // Faturaya aktarılmış sevk iptal edilemez; önce fatura iptal edilmeli.
                if (faturali && durum == "iptal")
                    throw new Hata("Faturaya aktarılmış sevk iptal edilemez; önce faturayı iptal edin.");
                // A shipment already dispatched or invoiced needs a manager for line edits, even
                // if no line is invoiced yet.
                bool degisecekSevk = kalemler != null && (eskiDurum == "sevk_edildi" || eskiDurum == "faturalandi");
                if (degisecekSevk && !Yonetici(app))
                    throw new Hata("Sevk edilmiş irsaliyenin kalemlerini yalnızca yönetici değiştirebilir.");
                // Old quantities per item are summed into priced and returned parts, unless the
                // old shipment was cancelled. They are added to the allowances below, so re-saving
                // can keep the quantities this shipment already held on top of the item's current
                // counts.
                if (eskiDurum != "iptal")
                    foreach (var k in depolanan)
                    {
                        long kk = k.Tam("kabul_kalem_id");
                        var m = eskiKalem.GetValueOrDefault(kk);
                        eskiKalem[kk] = k.Metin("islem_durumu") == "iade"
                            ? (m.fiyat, m.iade + k.Tam("adet"))
                            : (m.fiyat + k.Tam("adet"), m.iade);
                    }
            }
            // Same split for the new lines; sirali keeps first-seen order, so errors name the
            // first item that fails.
            var yeniToplam = new Dictionary<long, (long fiyat, long iade)>();
            var sirali = new List<long>();
            foreach (var k in satirlar)
            {
                long kk = k.Tam("kabul_kalem_id");
                if (!yeniToplam.ContainsKey(kk)) sirali.Add(kk);
                var m = yeniToplam.GetValueOrDefault(kk);
                yeniToplam[kk] = k.Metin("islem_durumu") == "iade"
                    ? (m.fiyat, m.iade + k.Tam("adet"))
                    : (m.fiyat + k.Tam("adet"), m.iade);
            }
            // A cancelled shipment skips the item, customer and quantity checks.
            if (durum != "iptal")
                foreach (long kk in sirali)
                {
                    var kaynak = yeniToplam[kk];
                    var kalem = kk != 0 ? app.Bul("kabul_kalem", kk) : null;
                    if (kalem == null)
                        throw new Hata("Sevk kalemi için geçerli bir barkodlu kabul kalemi seçin.");
                    long cari = app.Db.DegerTam("SELECT `cari_id` FROM `kabul` WHERE `id` = ?", kalem.Tam("kabul_id"));
                    // The first item fills an empty customer; every later item must belong to that
                    // same customer.
                    if (!s.Bos("cari_id") && cari != s.Tam("cari_id"))
                        throw new Hata(kalem.Metin("barkod") + ": bu kalem başka bir müşteriye ait.");
                    if (s.Bos("cari_id")) s["cari_id"] = cari;
                    var eh = eskiKalem.GetValueOrDefault(kk);
                    // Example: hazir_adet 30 plus 10 priced on the old shipment allows 40; with
                    // iade_adet 8 and sevk_iade_adet 5, returns allow 3 plus the old returned
                    // count.
                    long fiyatIzin = kalem.Tam("hazir_adet") + eh.fiyat;
                    long iadeIzin = Math.Max(0, kalem.Tam("iade_adet") - kalem.Tam("sevk_iade_adet")) + eh.iade;
                    if (kaynak.fiyat > fiyatIzin)
                        throw new Hata(kalem.Metin("barkod") + $": sevk edilebilecek hazır adet {fiyatIzin}, girilen {kaynak.fiyat}. Kalite onayı almamış iş sevk edilemez.");
                    if (kaynak.iade > iadeIzin)
                        throw new Hata(kalem.Metin("barkod") + $": iade edilebilecek adet {iadeIzin} (uygunsuzlukta \"iade\" kararı verilmiş adet), girilen {kaynak.iade}.");
                }
            // eskiId is passed so the minimum-fee check does not count this shipment's own stored
            // lines as another shipment.
            var hesaplar = SevkHesapla(app, satirlar, eskiId);
            s["toplam_tutar"] = Yuvarla(hesaplar.Where(h => h != null).Sum(h => h.Tutar), 2);
            s["kalem_toplam_kg"] = Yuvarla(hesaplar.Where(h => h != null).Sum(h => h.Kg), 2);
            // Risk limiti (yönetici onayı) — yalnızca yeni sevkte veya iptalden geri alınırken denetlenir
            if (durum != "iptal" && (eski == null || eskiDurum == "iptal") && !s.Bos("cari_id"))
            {
                var cri = app.Bul("cari", s.Tam("cari_id"));
                decimal limit = cri?.Ondalik("risk_limiti") ?? 0;
                if (cri != null && limit > 0)
                {
                    // Example: balance 10000, uninvoiced 4000, this shipment 1000, VAT 20: 10000 +
                    // 5000 × 1.2 = 16000, which is over a 15000 limit.
                    decimal yeniBakiye = CariBakiye(app, cri.Id)
                        + (CariFaturalanmamis(app, cri.Id, eskiId) + s.Ondalik("toplam_tutar"))
                          * (1 + app.SektorAyarOndalik("kdv_orani", 20) / 100);
                    if (yeniBakiye > limit)
                    {
                        if (!Yonetici(app))
                            throw new Hata("Risk limiti aşılıyor: " + Tr.ParaBicim(yeniBakiye, "₺") + " / "
                                + Tr.ParaBicim(limit, "₺") + ". Bu sevki yönetici onaylamalı (yönetici hesabıyla kaydedin).");
                        // Managers pass; their user id is stored as the approval, or -1 when
                        // KullaniciId returns null.
                        s["risk_onayi"] = KullaniciId(app) ?? -1;
                        app.Bildir("uyari", "Risk limiti aşıldı (" + Tr.ParaBicim(yeniBakiye, "₺") + " / " + Tr.ParaBicim(limit, "₺")
                            + "); sevk yönetici onayıyla kaydedildi.");
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// Re-runs SevkHesapla on the saved lines and writes each line's values and the header
        /// totals. It then refreshes every affected item, current or remembered, and after that
        /// each distinct acceptance once.
        /// </summary>
        public static void SevkSonra(Kayit s, Uygulama app)
        {
            long id = s.Id;
            var satirlar = app.Kalemler("sevk", id);
            var hesaplar = SevkHesapla(app, satirlar, id);
            var etkilenen = Bellek("sevk_" + id, null);
            decimal toplam = 0, toplamKg = 0;
            for (int i = 0; i < satirlar.Count; i++)
            {
                var k = satirlar[i];
                etkilenen.Add(k.Tam("kabul_kalem_id"));
                // Guards the index in case the result list is shorter than the lines.
                var h = i < hesaplar.Count ? hesaplar[i] : null;
                // Lines without a resolvable item are neither written nor counted in the totals.
                if (h == null) continue;
                toplam += h.Tutar;
                toplamKg += h.Kg;
                app.Db.Guncelle("sevk_kalem", new Kayit
                {
                    ["kg"] = h.Kg,
                    ["m2"] = h.M2,
                    ["faturalanacak_miktar"] = h.FaturalanacakMiktar,
                    ["birim_fiyat"] = h.BirimFiyat,
                    ["tutar"] = h.Tutar,
                    ["min_bedel_farki"] = h.MinBedelFarki != 0 ? (object)h.MinBedelFarki : null,
                    ["aciklama"] = h.Aciklama
                }, k.Id);
            }
            app.Db.Guncelle("sevk", new Kayit { ["toplam_tutar"] = Yuvarla(toplam, 2), ["kalem_toplam_kg"] = Yuvarla(toplamKg, 2) }, id);
            var etkilenenIsler = new List<long>();
            // Items are refreshed before their acceptances; id 0 is skipped in both passes.
            foreach (long kk in etkilenen.Where(x => x != 0).Distinct())
            {
                KalemYenile(app, kk, false);
                etkilenenIsler.Add(app.Db.DegerTam("SELECT `kabul_id` FROM `kabul_kalem` WHERE `id` = ?", kk));
            }
            foreach (long kb in etkilenenIsler.Where(x => x != 0).Distinct())
                KabulDurumYenile(app, kb);
        }

        public static void SevkSilOnce(Kayit s, Uygulama app)
        {
            long id = s.Id;
            // Any invoiced line blocks deletion outright, with no manager override here.
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `sevk_kalem` WHERE `sevk_id` = ? AND `fatura_id` IS NOT NULL", id) > 0)
                throw new Hata("Faturaya aktarılmış sevk silinemez; önce faturayı iptal edin.");
            // Item ids are read before the lines are deleted; refreshing afterwards leaves the
            // deleted lines out of the items' counts.
            var etkilenen = app.Db.KolonTam("SELECT `kabul_kalem_id` FROM `sevk_kalem` WHERE `sevk_id` = ?", id);
            app.Db.Sorgu("DELETE FROM `sevk_kalem` WHERE `sevk_id` = ?", id);
            foreach (long kk in etkilenen.Distinct())
                KalemYenile(app, kk, true);
        }

        /// <summary>Fatura kesiminde irsaliye durumu: tüm kalemler faturalanmışsa "faturalandi";
        /// iptalde geri "sevk_edildi".</summary>
        public static void SevkDurumYenile(Uygulama app, long sevkId)
        {
            // Only "sevk_edildi" and "faturalandi" shipments are moved between each other;
            // cancelled or other statuses are left alone.
            var s = app.Db.Satir("SELECT `id`, `durum` FROM `sevk` WHERE `id` = ?", sevkId);
            if (s == null || (s.Metin("durum") != "sevk_edildi" && s.Metin("durum") != "faturalandi")) return;
            // Fiyatsız kalem (tutarı 0.00) hiçbir faturaya gitmez; irsaliyeyi "faturalandi" saymaya engel olmaz
            string yeni = app.Db.DegerTam("SELECT COUNT(*) FROM `sevk_kalem` WHERE `sevk_id` = ? AND `tutar` > 0 AND COALESCE(`faturalandi`,0) = 0", sevkId) == 0
                ? "faturalandi" : "sevk_edildi";
            // Written only when the status actually changes.
            if (yeni != s.Metin("durum"))
                app.Db.Guncelle("sevk", new Kayit { ["durum"] = yeni }, sevkId);
        }

        // ---- ardiye + hazır bilgilendirme ----

        /// <summary>Hazır bekleyen adedin ardiyesi: ücretsiz bekleme günü üstü, ton-gün başına.</summary>
        public static decimal Ardiye(Uygulama app, Kayit kk, Kayit cari)
        {
            decimal oran = app.SektorAyarOndalik("ardiye_tl_ton_gun", 0);
            // No fee when the rate setting is not positive, no ready date is set, or nothing is
            // ready.
            if (oran <= 0 || kk.Bos("hazir_tarihi") || kk.Tam("hazir_adet") <= 0) return 0;
            int gun = GunSay(kk["hazir_tarihi"], null);
            // Free days default to 15 when there is no customer or the customer field is null; a
            // stored 0 means the fee starts on the first day.
            long ucretsiz = cari == null || cari["ucretsiz_bekleme_gun"] == null ? 15 : cari.Tam("ucretsiz_bekleme_gun");
            if (gun <= ucretsiz || kk.Tam("adet") <= 0) return 0;
            // Example: 400 kg item of 20 pieces with 5 ready gives 100 kg; 20 days with 15 free at
            // rate 50 gives 5 × 0.1 t × 50 = 25.00.
            decimal hazirKg = kk.Ondalik("kg") * kk.Tam("hazir_adet") / kk.Tam("adet");
            return Yuvarla((gun - ucretsiz) * hazirKg / 1000 * oran, 2);
        }

        /// <summary>Hazır bildirimi şablon metni; {musteri}, {isler}, {tutar}, {saatler}, {firma} yer tutucularını doldurur.</summary>
        public static string HazirMesaj(Uygulama app, Kayit cari, IEnumerable<Kayit> kalemler)
        {
            var satirlar = new List<string>();
            decimal toplam = 0;
            foreach (var k in kalemler)
            {
                var h = !k.Bos("hizmet_id") ? app.Bul("hizmet", k.Tam("hizmet_id")) : null;
                satirlar.Add("• " + k.Metin("barkod") + ": " + Tr.SayiBicim(k["hazir_adet"], 0) + " adet "
                    + (k.Metin("ral_kodu") + " " + Mt(h, "hizmet_adi")).Trim() + " (" + k.Metin("parca_tanimi") + ")");
                // The total is the ready share of each item's amount, 0 for items with no pieces.
                toplam += k.Tam("adet") > 0 ? k.Ondalik("tutar") * k.Tam("hazir_adet") / k.Tam("adet") : 0;
            }
            string sablon = Cevir.Metin(app.SektorAyar("whatsapp_hazir_sablonu", string.Empty));
            // An empty template setting falls back to the built-in text.
            if (sablon.Length == 0)
                sablon = "Sayın {musteri}, aşağıdaki işleriniz hazırdır:\n{isler}\nTutar: {tutar} + KDV. Teslim saatlerimiz: {saatler}.\n{firma}";
            var degis = new Dictionary<string, string>
            {
                ["{musteri}"] = CariKisaAd(cari),
                ["{isler}"] = string.Join("\n", satirlar),
                ["{tutar}"] = Tr.ParaBicim(toplam, "₺"),
                ["{saatler}"] = Cevir.Metin(app.SektorAyar("calisma_saatleri", "hafta içi 08:00–18:00")),
                ["{firma}"] = app.Ayar("firma_adi", null) ?? string.Empty
            };
            // Only these five placeholders are replaced; the dictionary holds each one, so the
            // lookup cannot miss, and other braces stay as written.
            return Regex.Replace(sablon, @"\{(musteri|isler|tutar|saatler|firma)\}", m => degis[m.Value]);
        }

        // ---- fatura: varsayılanlar + tahsil toplamı + çakışma önleme ----
        public static Kayit FaturaOnce(Kayit f, Kayit eski, Uygulama app, List<Kayit> kalemler)
        {
            long eskiId = eski?.Id ?? 0;
            var cari = !f.Bos("cari_id") ? app.Bul("cari", f.Tam("cari_id")) : null;
            string durum = f.Metin("durum");
            if (durum.Length == 0) durum = "taslak";
            f["durum"] = durum;
            // Discount, withholding and invoice type defaults come from the customer only on a new
            // invoice; later saves keep whatever is stored.
            if (eski == null)
            {
                if (f["iskonto_yuzde"] == null) f["iskonto_yuzde"] = Ond(cari, "iskonto_yuzde", 0);
                if (f["tevkifat_orani"] == null)
                    f["tevkifat_orani"] = cari != null && !cari.Bos("tevkifata_tabi") ? cari.Ondalik("tevkifat_orani") : 0m;
                if (f.Bos("tur"))
                    f["tur"] = cari != null && !cari.Bos("e_fatura_mukellefi") ? "e_fatura" : "e_arsiv";
            }
            if (f["kdv_orani"] == null)
                f["kdv_orani"] = app.SektorAyarOndalik("kdv_orani", 20);
            // Due date is invoice date plus the customer's payment term, 30 days when unset.
            // Example: invoice date plus 30 days.
            if (f.Bos("vade_tarihi") && !f.Bos("fatura_tarihi"))
                f["vade_tarihi"] = Tr.TarihEkle(Gun(f["fatura_tarihi"]),
                    cari == null || cari["odeme_vadesi_gun"] == null ? 30 : (int)cari.Tam("odeme_vadesi_gun"), "day");
            // Kesilmiş (taslak olmayan) faturanın kalemleri yalnızca yönetici tarafından değiştirilebilir.
            if (eski != null && kalemler != null && eski.Metin("durum") != "taslak" && !Yonetici(app))
                throw new Hata("Kesilmiş faturanın kalemleri değiştirilemez.");
            // A cancelled invoice skips the double-invoicing check, so cancelling never conflicts.
            if (durum != "iptal")
            {
                // Sevk kalemi bir başka faturada zaten varsa çakışan kesimi engelle
                foreach (var k in kalemler ?? (eskiId != 0 ? app.Kalemler("fatura", eskiId) : new List<Kayit>()))
                {
                    long sk = k.Tam("sevk_kalem_id");
                    if (sk == 0) continue;
                    // Looks only at other, non-cancelled invoices; eskiId 0 for a new invoice
                    // excludes nothing.
                    string baska = app.Db.DegerMetin(
                        "SELECT f.`ic_no` FROM `fatura_kalem` fk JOIN `fatura` f ON f.`id` = fk.`fatura_id` "
                        + "WHERE fk.`sevk_kalem_id` = ? AND f.`id` != ? AND f.`durum` != 'iptal' LIMIT 1", sk, eskiId);
                    if (!string.IsNullOrEmpty(baska))
                        throw new Hata("Sevk kalemi zaten " + baska + " faturasında; aynı sevk kalemi iki faturaya eklenemez.");
                }
            }
            // The collected amount is recomputed from payments not marked "karsiliksiz", and set
            // to 0 for a new invoice.
            f["tahsil_edilen"] = eskiId != 0
                ? Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `fatura_id` = ? AND COALESCE(`durum`,'') != 'karsiliksiz'", eskiId), 2)
                : 0;
            return f;
        }
    }
}
