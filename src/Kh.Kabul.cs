/*
 * Checks and fills in a kabul record and its kalem lines before saving. After saving, it writes
 * each line's pricing and barcode, blocks deletion while lines are linked, and rebuilds each
 * line's counters and status from parti, uygunsuzluk and sevk tables. KabulOnce runs before the
 * save. KabulSonra runs after it and recomputes every line through KalemYenile with ust false,
 * then refreshes the kabul status once through KabulDurumYenile. A direct KalemYenile call with
 * the default ust true refreshes the parent kabul itself. The kabul status is derived only from
 * the stored kalem_durum and sevk_adet values of its lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;

namespace KaplamaHanePro;

public static partial class Kh
{
    // ---------- kabul ----------
    public static Kayit KabulOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler)
    {
        // An id of 0 means the kabul is new and has no stored lines yet.
        var id = eski?.Id ?? 0;
        // When no lines are submitted, the stored lines are used, so totals can still be
        // recomputed. A new kabul with no lines gets an empty list.
        var liste = kalemler ?? (id != 0 ? app.Kalemler("kabul", id) : []);
        if (id != 0 && kalemler != null)
        {
            // Any stored line left out of the submitted set counts as a deletion, and a deletion
            // is refused when that line is linked elsewhere.
            var onceki = app.Kalemler("kabul", id).ToDictionary(r => r.Id);
            var tut = kalemler.Select(s => s.Tam("id")).ToHashSet();
            foreach (var (kid, k0) in onceki)
                if (!tut.Contains(kid) && KalemBagli(app, kid))
                    throw new Hata(k0.Metin("barkod") + " barkodlu kalem partiye, ölçüme, uygunsuzluğa ya da " +
                        "sevke bağlı; kabulden silinemez.");
            foreach (var k0 in kalemler)
            {
                var kid = k0.Tam("id");
                if (kid != 0 && onceki.TryGetValue(kid, out var o))
                {
                    // The already-consumed quantity is adet minus bekleyen_adet, and a null
                    // bekleyen_adet counts as nothing consumed. For example, adet 10 and bekleyen
                    // 4 gives 6, so saving the line with adet 5 throws.
                    var alinmis = o.Tam("adet") - (o["bekleyen_adet"] == null ? o.Tam("adet") : o.Tam("bekleyen_adet"));
                    if (k0.Tam("adet") < alinmis)
                        throw new Hata($"{o.Metin("barkod")}: adet {alinmis} adetten az olamaz " +
                            "(bu kadarı planlandı, işlendi ya da sevk edildi).");
                }
            }
        }
        // Cancelling checks the stored lines, not the submitted ones. One linked line is enough to
        // block it.
        if (k.Metin("durum") == "iptal" && id != 0)
            foreach (var k0 in app.Kalemler("kabul", id))
                if (KalemBagli(app, k0.Id))
                    throw new Hata("İşlem görmüş kalemi olan kabul iptal edilemez.");
        // KabulHesapla results are read in the same order as liste. The sums are rounded to 2, 3
        // and 2 decimals.
        var hesap = KabulHesapla(app, k, liste);
        k["kalem_toplam_kg"] = Yuvarla(hesap.Sum(h => h.Kg), 2);
        k["toplam_m2"] = Yuvarla(hesap.Sum(h => h.M2), 3);
        k["tahmini_tutar"] = Yuvarla(hesap.Sum(h => h.Tutar), 2);
        // The termin date and the durum are filled only when they are empty, so values entered by
        // the user are kept.
        if (k.Bos("termin_tarihi")) k["termin_tarihi"] = Termin(app, k, liste);
        if (k.Bos("durum")) k["durum"] = "kabul";
        // Warnings are built only when lines were submitted. They are reported without blocking
        // the save.
        if (kalemler != null)
        {
            var uyar = new List<string>();
            // Net weight is gross minus tare, clamped at zero. For example, 1000 − 100 = 900 net
            // against 850 kg of lines is a 5.56% gap, which is above the default tolerance of 3
            // and so gives a warning.
            var brut = Math.Max(0m, k.Ondalik("kantar_brut_kg") - k.Ondalik("kantar_dara_kg"));
            var tol = app.SektorAyarOndalik("kantar_tolerans", 3m);
            var kgTop = k.Ondalik("kalem_toplam_kg");
            if (brut > 0 && Math.Abs(brut - kgTop) / brut * 100 > tol)
                uyar.Add($"Kalem kg toplamı ({Tr.SayiBicim(kgTop)} kg) kantar net tartımıyla " +
                         $"({Tr.SayiBicim(brut)} kg) uyuşmuyor.");
            var kart = k.Bos("cari_id") ? null : app.Bul("cari", k.Tam("cari_id"));
            // The risk check runs only for a new kabul whose customer has a positive risk limit.
            if (kart != null && kart.Ondalik("risk_limiti") > 0 && id == 0)
            {
                // Risk: cari bakiye + (faturalanmamış sevkler + bu kabulün tahmini tutarı, KDV dahil).
                var acik = CariFaturalanmamis(app, kart.Id, 0) + k.Ondalik("tahmini_tutar");
                // For example, a balance of 10000 plus 5000 open at 20% VAT gives 10000 + 6000 =
                // 16000, which is compared with risk_limiti.
                var risk = CariBakiye(app, kart.Id) + acik * (1 + app.SektorAyarOndalik("kdv_orani", 20m) / 100);
                if (risk > kart.Ondalik("risk_limiti"))
                    uyar.Add("Müşterinin risk limiti bu kabulle aşılıyor (" + Tr.ParaBicim(risk, "₺") + " / "
                        + Tr.ParaBicim(kart["risk_limiti"], "₺") + "). Sevkte yönetici onayı gerekecek.");
            }
            for (int i = 0; i < hesap.Count; i++)
                foreach (var u in hesap[i].Uyarilar) uyar.Add($"{i + 1}. kalem: {u}");
            // Duplicate messages are dropped and at most six warnings are shown.
            foreach (var u in uyar.Distinct().Take(6)) app.Bildir("uyari", u);
        }
        return k;
    }

    /// <summary>
    /// KabulSonra reloads the saved lines and recomputes their pricing, writing the results back
    /// line by line. A sira of 0 falls back to the line's position. For example, kabul_no K12 with
    /// sira 3 gives barcode K12-03.
    /// </summary>
    public static void KabulSonra(Kayit k, Uygulama app)
    {
        var id = k.Id;
        var liste = app.Kalemler("kabul", id);
        var hesap = KabulHesapla(app, k, liste);
        for (int i = 0; i < liste.Count; i++)
        {
            var kal = liste[i];
            var h = hesap[i];
            var sira = kal.Tam("sira") == 0 ? i + 1 : kal.Tam("sira");
            app.Db.Guncelle("kabul_kalem", new Kayit
            {
                // Barkod otomatik: kabul no + kalem sırası.
                ["barkod"] = k.Metin("kabul_no") + "-" + sira.ToString("00", Inv),
                ["kg"] = h.Kg, ["m2"] = h.M2, ["metre"] = h.Metre,
                ["fiyat_birimi"] = h.FiyatBirimi, ["birim_fiyat"] = h.BirimFiyat,
                ["efektif_fiyat"] = h.EfektifFiyat, ["faturalanacak_miktar"] = h.Miktar,
                ["tutar"] = h.Tutar, ["fiyat_notu"] = h.FiyatNotu, ["onay_gerekli"] = h.OnayGerekli
            }, kal.Id);
            // Passing false skips the parent refresh for each line. The parent status is refreshed
            // once, after the loop.
            KalemYenile(app, kal.Id, false);
        }
        KabulDurumYenile(app, id);
    }

    /// <summary>
    /// This uses the same link check as cancelling, so deletion is refused when any line is linked.
    /// </summary>
    public static void KabulSilOnce(Kayit k, Uygulama app)
    {
        foreach (var k0 in app.Kalemler("kabul", k.Id))
            if (KalemBagli(app, k0.Id))
                throw new Hata("Bu kabulün kalemleri partiye, ölçüme, uygunsuzluğa ya da sevke bağlı; " +
                    "kabul silinemez (iptal edilemez de). Kayıtları geri alın.");
    }

    // ---------- dağıtım ----------

    /// <summary>Kalemin dağıtım sayaçlarını ve akış durumunu parti, uygunsuzluk ve sevk kayıtlarından
    /// yeniden kurar.</summary>
    public static void KalemYenile(Uygulama app, long id, bool ust = true)
    {
        // A missing line is ignored silently.
        var k = app.Bul("kabul_kalem", id);
        if (k == null) return;
        // A negative adet is treated as zero.
        var toplam = Math.Max(0, k.Tam("adet"));
        // Partilerin kendi durumuna göre dağıtımı.
        var durum = new Dictionary<string, long> { ["planlandi"] = 0, ["islemde"] = 0,
            ["kalite_bekliyor"] = 0, ["tamamlandi"] = 0 };
        // Only the four listed parti statuses are counted. Rows with any other status are skipped.
        foreach (var r in app.Db.Satirlar(
            "SELECT p.`durum` AS d, SUM(pk.`adet`) AS a FROM `parti_kalem` pk " +
            "JOIN `parti` p ON p.`id` = pk.`parti_id` WHERE pk.`kabul_kalem_id` = ? GROUP BY p.`durum`", id))
            if (durum.ContainsKey(r.Metin("d"))) durum[r.Metin("d")] = r.Tam("a");
        long yenidenToplam = 0, hurda = 0, fireHazir = 0, iadeToplam = 0, iadeHazir = 0;
        foreach (var r in app.Db.Satirlar(
            "SELECT `karar`, `asama`, SUM(`adet`) AS a FROM `uygunsuzluk` WHERE `kabul_kalem_id` = ? " +
            "GROUP BY `karar`, `asama`", id))
        {
            // Rework returns pieces to pending. Scrap and returns with asama kabul leave pending,
            // while those in other stages are held back from ready.
            var a = r.Tam("a"); var kabul = r.Metin("asama") == "kabul";
            switch (r.Metin("karar"))
            {
                case "yeniden_islem" or "soyup_yeniden_boya": yenidenToplam += a; break;
                case "hurda": hurda += a; if (kabul) { fireHazir += a; } break;
                case "iade": iadeToplam += a; if (kabul) { iadeHazir += a; } break;
            }
        }
        long sevk = 0, sevkIade = 0; // sevkedilen ve müşterinin geri getirdiği (iade sevki)
        // Cancelled shipments are excluded. Rows with islem_durumu iade are counted as returned
        // pieces, separate from normal shipments.
        foreach (var r in app.Db.Satirlar(
            "SELECT sk.`islem_durumu` AS d, SUM(sk.`adet`) AS a FROM `sevk_kalem` sk " +
            "JOIN `sevk` s ON s.`id` = sk.`sevk_id` WHERE sk.`kabul_kalem_id` = ? AND COALESCE(s.`durum`,'') != 'iptal' " +
            "GROUP BY sk.`islem_durumu`", id))
            if (r.Metin("d") == "iade") sevkIade += r.Tam("a"); else sevk += r.Tam("a");
        var planlanan = durum["planlandi"] + durum["islemde"];
        var teslim = durum["kalite_bekliyor"];
        var onayli = durum["tamamlandi"];
        // Çıkış kg: bu kalem üzerinden çıkan tartımlı partilerin, o kalemin payına düşen çıkış kısmı.
        decimal cikisKg = 0m;
        // Each weighed parti's output is shared in proportion to this line's input kg. For
        // example, an output of 900 with 300 of 1000 input kg gives 270.
        foreach (var r in app.Db.Satirlar(
            "SELECT p.`id` AS pid, p.`cikis_kg_tartim` AS c, pk.`kg` AS kg FROM `parti_kalem` pk " +
            "JOIN `parti` p ON p.`id` = pk.`parti_id` WHERE pk.`kabul_kalem_id` = ? " +
            "AND p.`durum` IN ('kalite_bekliyor','tamamlandi') AND p.`cikis_kg_tartim` > 0", id))
        {
            var girilen = app.Db.DegerOndalik("SELECT COALESCE(SUM(`kg`),0) FROM `parti_kalem` WHERE `parti_id` = ?",
                r.Tam("pid"));
            if (girilen > 0) cikisKg += r.Ondalik("c") * r.Ondalik("kg") / girilen;
        }
        // For example, toplam 10, planned 2, in quality 1, approved 5, rework 1 and shipped 3 give
        // bekleyen 3, hazir 1 and kalan 7.
        var bekleyen = Math.Max(0, toplam - planlanan - teslim - onayli + yenidenToplam - fireHazir - iadeHazir);
        var hazir = Math.Max(0, onayli - yenidenToplam - (hurda - fireHazir) - (iadeToplam - iadeHazir) - sevk);
        var kalan = Math.Max(0, toplam - sevk - sevkIade - hurda);
        var iadeBekleyen = Math.Max(0, iadeToplam - sevkIade);
        // The first matching condition wins. A line with nothing left to ship is teslim, whatever
        // its other counters say.
        var kalemDurum = toplam > 0 && kalan == 0 ? "teslim"
            : bekleyen > 0 && yenidenToplam > 0 ? "yeniden_islem"
            : teslim > 0 ? "kalitede"
            : durum["islemde"] > 0 ? "islemde"
            : planlanan > 0 ? "planlandi"
            : hazir > 0 ? (bekleyen > 0 ? "kismi_hazir" : "hazir")
            : bekleyen > 0 ? (k.Tam("onay_gerekli") == 1 ? "onay_bekliyor" : "bekliyor")
            : iadeBekleyen > 0 ? "iade_bekliyor" : "hazir";
        string? hazirTarihi = null;
        if (hazir > 0)
        {
            // Hazır tarihi: parti kapanış (onay) tarihi.
            var z = app.Db.DegerMetin(
                "SELECT MAX(p.`onay_zamani`) FROM `parti_kalem` pk JOIN `parti` p ON p.`id` = pk.`parti_id` " +
                "WHERE pk.`kabul_kalem_id` = ? AND p.`durum` = 'tamamlandi'", id);
            // When no parti approval time is stored, today's date is used.
            hazirTarihi = string.IsNullOrEmpty(z) ? Tr.Bugun() : Gun(z);
        }
        app.Db.Guncelle("kabul_kalem", new Kayit
        {
            ["planli_adet"] = planlanan, ["islenen_adet"] = teslim + onayli,
            ["onayli_adet"] = onayli, ["yeniden_adet"] = yenidenToplam, ["fire_adet"] = hurda,
            ["iade_adet"] = iadeToplam, ["sevk_adet"] = sevk + sevkIade, ["sevk_iade_adet"] = sevkIade,
            ["hazir_adet"] = hazir,
            ["bekleyen_adet"] = bekleyen,
            ["kalan_adet"] = kalan,
            ["kalan_kg"] = toplam > 0 ? Yuvarla(k.Ondalik("kg") * kalan / toplam, 2) : 0m,
            ["cikis_kg"] = cikisKg > 0 ? Yuvarla(cikisKg, 2) : null,
            ["hazir_tarihi"] = hazirTarihi,
            ["kalem_durum"] = kalemDurum
        }, id);
        // The parent kabul is refreshed only when ust is true and the line has a kabul_id.
        if (ust && k.Bos("kabul_id") == false) KabulDurumYenile(app, k.Tam("kabul_id"));
    }

    /// <summary>Kabulün durumu kalemlerin durumundan türetilir; parça da olsa sevk edildiyse kısmi
    /// teslimdir.</summary>
    public static void KabulDurumYenile(Uygulama app, long kabulId)
    {
        var k = app.Db.Satir("SELECT `id`, `durum` FROM `kabul` WHERE `id` = ?", kabulId);
        // A cancelled or missing kabul is never changed, and neither is a kabul with no lines.
        if (k == null || k.Metin("durum") == "iptal") return;
        var kalemler = app.Db.Satirlar(
            "SELECT `kalem_durum`, `sevk_adet` FROM `kabul_kalem` WHERE `kabul_id` = ?", kabulId);
        if (kalemler.Count == 0) return;
        var durumlar = kalemler.Select(r => r.Metin("kalem_durum")).ToList();
        var sevk = kalemler.Sum(r => r.Tam("sevk_adet")); // müşteriye giden parça (iade sevki dahil)
        bool Hepsi(params string[] d) => durumlar.All(x => d.Contains(x));
        bool Biri(params string[] d) => durumlar.Any(x => d.Contains(x));
        // The conditions are checked in priority order. Any shipped piece, including returns,
        // makes the status kismi_teslim unless every line is teslim.
        var adim = Hepsi("teslim") ? "teslim_edildi"
            : sevk > 0 ? "kismi_teslim"          // parça da olsa müşteriye çıktı = teslimat açıldı
            : Hepsi("hazir", "iade_bekliyor") ? "hazir"
            : Biri("hazir", "kismi_hazir") ? "kismi_hazir"
            : Biri("kalitede") ? "kalitede"
            : Biri("planlandi", "islemde", "yeniden_islem") ? "islemde" : "kabul";
        // The row is written only when the derived status differs from the stored one.
        if (adim != k.Metin("durum")) app.Db.Guncelle("kabul", new Kayit { ["durum"] = adim }, kabulId);
    }
}
