/*
 * Applies business rules to production batches and to stock movements. PartiOnce validates a batch
 * before it is written: allowed process types, one colour, open quantities and line capacity. It
 * also fills the totals, load percentage, powder estimate, timings and cost fields. PartiOnce
 * stores the batch's earlier receipt-line ids under "parti_" + id, and PartiSonra reads them back
 * after saving, so lines removed from the batch are refreshed too. PartiSonra then calls
 * PartiStokYaz, which keeps the batch's 'tuketim_parti' stock rows in step with its status.
 * StokOnce and StokSonra pass the previous material id the same way under "stok_" + id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Veri;

namespace KaplamaHanePro;

/// <summary>Parti (iş emri) ve stok hareketi kuralları: kalem denetimi, toz boya teorik tüketimi,
/// şarj doluluğu, süre, yaklaşık maliyet kırılımı ve partiye bağlı stok tüketimi.</summary>
public static partial class Kh {

    /// <summary>Parti kaydı yazılmadan önce.</summary>
    public static Kayit PartiOnce(Kayit k, Kayit? eski, Uygulama app, List<Kayit>? kalemler) {
        long id = eski?.Id ?? 0;
        // Form-submitted lines take priority. An existing batch falls back to its stored lines,
        // and a new batch without form lines has none.
        List<Kayit> ks = kalemler ?? (id != 0 ? app.Kalemler("parti", id) : new List<Kayit>());
        bool degisti = kalemler != null;                      // yalnızca form üzerinden gelen kalemleri denetle
        var eskiAdet = new Dictionary<long, long>();
        if (id != 0) {
            // A receipt line may appear in several rows of this batch, so quantities are summed
            // per line rather than overwritten.
            foreach (var ka in app.Db.Satirlar("SELECT `kabul_kalem_id`, `adet` FROM `parti_kalem` WHERE `parti_id` = ?", id))
                eskiAdet[ka.Tam("kabul_kalem_id")] = eskiAdet.GetValueOrDefault(ka.Tam("kabul_kalem_id")) + ka.Tam("adet");
            Bellek("parti_" + id, eskiAdet.Keys.ToList());
        }

        string durum = k.Metin("durum"); if (durum == "") durum = "planlandi"; k["durum"] = durum;
        string eskiDurum = eski?.Metin("durum") ?? "";
        // Kalitede/tamamlanmış partinin kalemlerini yalnız yönetici değiştirebilir
        if (eski != null && degisti && (eskiDurum is "kalite_bekliyor" or "tamamlandi") && !Yonetici(app))
            throw new Hata("Kalitede ya da tamamlanmış partinin kalemleri değiştirilemez.");

        Kayit? ekipman = !k.Bos("ekipman_id") ? app.Bul("ekipman", k.Tam("ekipman_id")) : null;
        if (ekipman != null && (ekipman.Metin("durum") is "arizali" or "bakimda")) {
            // A broken or in-maintenance line only blocks choosing it. A batch already stored on
            // that same line can still be edited.
            if (eski == null || eski.Tam("ekipman_id") != ekipman.Id)
                throw new Hata(ekipman.Metin("ad") + " şu an " + (ekipman.Metin("durum") == "arizali" ? "arızalı" : "bakımda") + "; bu hatta parti planlanamaz.");
        }
        // An empty list, from no equipment or a blank field, means the process-type check below
        // never fires.
        List<string> uygun = ekipman == null ? new() : ekipman.Metin("uygun_islemler").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        var turler = new List<string>();
        var rallar = new List<string>();
        var kalemAdet = new Dictionary<long, long>();
        long topAdet = 0, askiToplam = 0;
        decimal topKg = 0, topM2 = 0, giris = 0;
        var kalinliklar = new List<(decimal M2, decimal Hedef)>();
        Kayit? ilk = null;
        bool yeniIslem = !k.Bos("yeniden_islem");

        foreach (var pk in ks) {
            long kalem = pk.Tam("kabul_kalem_id");
            Kayit? ka = kalem != 0 ? app.Bul("kabul_kalem", kalem) : null;
            // Lines without a valid receipt line are rejected only when they came from the form;
            // stored ones are skipped silently.
            if (ka == null) { if (degisti) throw new Hata("Parti kalemi için geçerli bir barkodlu kabul kalemi seçin."); continue; }
            // The first valid line supplies the default colour, customer and powder material
            // further down.
            ilk ??= ka;
            long adet = Math.Max(0, pk.Tam("adet"));
            Kayit? hizmet = !ka.Bos("hizmet_id") ? app.Bul("hizmet", ka.Tam("hizmet_id")) : null;
            string tur = Mt(hizmet, "islem_turu");
            if (tur == "") tur = "diger";
            if (!turler.Contains(tur)) turler.Add(tur);
            if (tur is "toz_boya" or "yas_boya") {
                string ral = RalNorm(ka["ral_kodu"]);
                if (!rallar.Contains(ral)) rallar.Add(ral);
            }
            if (degisti && durum != "iptal") {
                if (uygun.Count > 0 && !uygun.Contains(tur))
                    throw new Hata(ka.Metin("barkod") + ": «" + Islem.GetValueOrDefault(tur, tur) + "» işlemi " + ekipman!.Metin("ad") + " hattında yapılamaz.");
                if (ka.Metin("kalem_durum") == "onay_bekliyor")
                    throw new Hata(ka.Metin("barkod") + ": kapalı hacimli parça; havalandırma deliği açılıp kalem onaylanmadan işleme alınamaz.");
            }
            kalemAdet[kalem] = kalemAdet.GetValueOrDefault(kalem) + adet;
            // The share of the receipt line taken into this batch. For example, 50 of 200 pieces
            // gives 0.25, so 400 kg becomes 100 kg.
            decimal oran = ka.Tam("adet") > 0 ? (decimal)adet / ka.Tam("adet") : 0;
            decimal kgK = ka.Ondalik("kg") * oran, m2K = ka.Ondalik("m2") * oran;
            topAdet += adet; topKg += kgK; topM2 += m2K;
            // Rework batches carry no revenue.
            giris += yeniIslem ? 0 : ka.Ondalik("tutar") * oran;
            long aski = Tam(!ka.Bos("parca_karti_id") ? app.Bul("parca_karti", ka.Tam("parca_karti_id")) : null, "aski_basina_adet");
            // Hangers are rounded up per line: 50 pieces at 12 per hanger gives 5.
            askiToplam += aski > 0 ? (long)Math.Ceiling((decimal)adet / aski) : 0;
            if (tur == "toz_boya") {
                decimal h = ka.Ondalik("hedef_kalinlik_um");
                if (h == 0) h = Ond(hizmet, "hedef_min");
                // Thickness falls back from the line, to the service minimum, to 70 µm.
                if (h == 0) h = 70;
                kalinliklar.Add((m2K, h));
            }
        }
        // Tek işlem türü / tek renk / stok denetimi (yalnızca kalem değiştiren kayıtta)
        if (degisti && durum != "iptal") {
            if (turler.Count > 1) throw new Hata("Bir partide yalnızca tek işlem türü olabilir (bulunan: " + string.Join(", ", turler.Select(t => Islem.GetValueOrDefault(t, t))) + ").");
            if (rallar.Count > 1) throw new Hata("Toz boya partisinde tek renk olur; aynı RAL, parlaklık ve dokudaki kalemleri birleştirin (bulunan: " + string.Join(", ", rallar) + ").");
            foreach (var (kalem, adet) in kalemAdet) {
                Kayit kk = app.Bul("kabul_kalem", kalem)!;
                // For example, 30 pending plus 20 already held by this batch allows up to 50.
                long izinli = kk.Tam("bekleyen_adet") + (eskiDurum != "iptal" ? eskiAdet.GetValueOrDefault(kalem) : 0);   // bu parti iptalse geri alınır → o adet boşta sayılır
                if (adet > izinli) throw new Hata($"{kk.Metin("barkod")}: partiye en fazla {izinli} adet alınabilir (işlenmemiş adet), girilen {adet}.");
            }
        }

        // The batch type is the first line's type. Without lines it is the form's value, or
        // "diger".
        string tb = turler.Count > 0 ? turler[0] : (k.Metin("islem_turu") is { Length: > 0 } t0 ? t0 : "diger");
        k["islem_turu"] = tb;
        // The weight check applies only to kg-based process types, and only to form-changed lines
        // that are not cancelled.
        if (KgBazli.Contains(tb) && ekipman != null && ekipman.Ondalik("max_sarj_kg") > 0 && topKg > ekipman.Ondalik("max_sarj_kg") && degisti && durum != "iptal")
            throw new Hata("Şarj ağırlığı " + Tr.SayiBicim(topKg, 0) + " kg; " + ekipman.Metin("ad") + " kapasitesi " + Tr.SayiBicim(ekipman["max_sarj_kg"], 0) + " kg. Partiyi bölün.");
        // Toz boya partisinin kendi rengi/malzemesi (tüketildiğinde stoktan düşülür)
        if (rallar.Count > 0 && k.Bos("ral_kodu")) k["ral_kodu"] = ilk?.MetinVeyaNull("ral_kodu") ?? rallar[0];
        long cari = 0;
        if (ilk != null) cari = app.Db.DegerTam("SELECT `cari_id` FROM `kabul` WHERE `id` = ?", ilk.Tam("kabul_id"));
        if (tb == "toz_boya" && k.Bos("malzeme_id"))
            k["malzeme_id"] = ilk != null && !ilk.Bos("malzeme_id") ? ilk.Tam("malzeme_id") : TozBul(app, k["ral_kodu"], cari);
        Kayit? tozMlz = !k.Bos("malzeme_id") ? app.Bul("malzeme", k.Tam("malzeme_id")) : null;

        k["toplam_adet"] = topAdet; k["toplam_kg"] = Yuvarla(topKg, 2); k["toplam_m2"] = Yuvarla(topM2, 3);
        // A positive hanger count typed by the user is kept over the computed one.
        if (k.Tam("aski_sayisi") <= 0 && askiToplam > 0) k["aski_sayisi"] = askiToplam;
        // This is cleared first so a stale percentage does not survive when no capacity figure
        // applies.
        k["doluluk_yuzde"] = null;
        if (ekipman != null) {
            // Kg-based types use weight, for example 100 kg on a 400 kg line gives 25.0. Other
            // types use hangers over hanger capacity.
            if (KgBazli.Contains(tb) && ekipman.Ondalik("max_sarj_kg") > 0) k["doluluk_yuzde"] = Yuvarla(topKg / ekipman.Ondalik("max_sarj_kg") * 100, 1);
            else if (ekipman.Tam("aski_kapasitesi") > 0 && k.Tam("aski_sayisi") > 0) k["doluluk_yuzde"] = Yuvarla((decimal)k.Tam("aski_sayisi") / ekipman.Tam("aski_kapasitesi") * 100, 1);
            // For example, 30 m² on a 40 m²/h line gives 45 minutes. Without equipment this field
            // is left untouched.
            k["tahmini_sure_dk"] = ekipman.Ondalik("kapasite_m2_saat") > 0 && topM2 > 0 ? (long)Yuvarla(topM2 / ekipman.Ondalik("kapasite_m2_saat") * 60, 0) : null;
        }

        // Toz boya teorik tüketimi (kg) = Σ alan (m²) × kalınlık (µm) × yoğunluk / verim / 1000
        decimal teorik = 0;
        // With the 1.5 density and 65% yield defaults, 10 m² at 70 µm gives 10 × (105 / 0.65) /
        // 1000 ≈ 1.615 kg.
        if (tb == "toz_boya") {
            decimal yog = Ond(tozMlz, "yogunluk_g_cm3");
            if (yog == 0) yog = 1.5m;
            decimal verim = Ond(tozMlz, "verim_yuzde");
            if (verim == 0) verim = 65;
            foreach (var (alanM2, hedefUm) in kalinliklar)
                teorik += alanM2 * (hedefUm * yog / (verim / 100)) / 1000m;
        }
        k["teorik_toz_kg"] = tb == "toz_boya" ? Yuvarla(teorik, 3) : null;
        decimal fiili = FiiliToz(k);
        k["fiili_toz_kg"] = fiili > 0 ? Yuvarla(fiili, 3) : null;
        // For example, 12 kg actual against 10 kg theoretical gives 20.0. The field stays null
        // unless both are positive.
        k["toz_sapma_yuzde"] = teorik > 0 && fiili > 0 ? Yuvarla((fiili - teorik) / teorik * 100, 1) : null;

        string s = Tr.Simdi();
        // Start and end stamps are set only once, when first reaching these states. Later saves
        // keep them.
        if ((durum == "islemde" || durum == "kalite_bekliyor" || durum == "tamamlandi") && k.Bos("baslangic")) k["baslangic"] = s;
        if ((durum == "kalite_bekliyor" || durum == "tamamlandi") && k.Bos("bitis")) k["bitis"] = s;
        // Minutes round half away from zero, and a negative span is clamped to 0.
        k["sure_dk"] = !k.Bos("baslangic") && !k.Bos("bitis") && Cevir.Tarih(k["bitis"]) is { } bt && Cevir.Tarih(k["baslangic"]) is { } bs ? (object)Math.Max(0L, (long)Math.Round((bt - bs).TotalSeconds / 60.0, MidpointRounding.AwayFromZero)) : null;
        // Leaving the completed state clears the approval time. Re-entering it stamps a new one.
        k["onay_zamani"] = durum == "tamamlandi" ? (k.Bos("onay_zamani") ? s : k["onay_zamani"]) : null;
        k["parti_geliri"] = Yuvarla(giris, 2);

        // Yaklaşık maliyet kırılımı (yalnız kalitede/tamamlanmış partide hesaplanır)
        foreach (var m in PartiMaliyet(app, k, ekipman, tozMlz, durum == "kalite_bekliyor" || durum == "tamamlandi"))
            k[m.Key] = m.Value;
        return k;
    }

    /// <summary>Fiili toz tüketimi — yalnız tartım girildiyse (başlangıç + eklenen − artan); yoksa 0.</summary>
    public static decimal FiiliToz(Kayit k) {
        // Both readings zero or less means no weighing was done.
        if (k.Ondalik("toz_bitis_kg") <= 0 && k.Ondalik("toz_baslangic_kg") <= 0) return 0;
        // Without an end reading the weighing is unfinished, so no consumption is reported. For
        // example, 10 + 5 − 3 gives 12 kg.
        if (Cevir.NullVeyaBos(k["toz_bitis_kg"])) return 0;
        return Math.Max(0, k.Ondalik("toz_baslangic_kg") + k.Ondalik("toz_eklenen_kg") - k.Ondalik("toz_bitis_kg"));
    }

    /// <summary>Parti için yaklaşık maliyet kırılımı (TL): toz (fiili ya da teorik kg × birim maliyet;
    /// emanet malzemede yok), enerji (gaz m³ + elektrik kWh sektör ayarlarıyla; ölçüm yoksa hattın
    /// saatlik enerji maliyeti), işçilik (süre × personel × saatlik işçilik), kimyasal (galvanizde ton
    /// başı + çinko, diğerlerinde m² başı ön işlem), genel gider (kg bazlı işlemde ton, diğerlerinde
    /// m² başı). <paramref name="hesapla"/> false → boş kırılım.</summary>
    public static Dictionary<string, object?> PartiMaliyet(Uygulama app, Kayit k, Kayit? hat, Kayit? malzeme, bool hesapla) {
        // Both branches return these same eight keys, so the caller overwrites every cost field.
        string[] anahtar = ["toz_maliyet", "enerji_maliyet", "iscilik_maliyet", "kimyasal_maliyet", "genel_gider", "toplam_maliyet", "m2_maliyet", "marj_yuzde"];
        if (!hesapla) return anahtar.ToDictionary(a => a, _ => (object?)null);
        string tur = k.Metin("islem_turu");
        decimal sure = k.Ondalik("sure_dk"), m2 = k.Ondalik("toplam_m2"), kg = k.Ondalik("toplam_kg");
        decimal fiili = FiiliToz(k);
        decimal toz = 0;
        if (tur == "toz_boya" && malzeme != null && malzeme.Bos("emanet_cari_id"))       // emanet malzemede toz maliyeti yok
            toz = (fiili > 0 ? fiili : k.Ondalik("teorik_toz_kg")) * malzeme.Ondalik("birim_maliyet");
        decimal gaz = k.Ondalik("gaz_m3"), elek = k.Ondalik("elektrik_kwh");
        decimal enerji = gaz * app.SektorAyarOndalik("gaz_tl_m3") + elek * app.SektorAyarOndalik("elektrik_tl_kwh");
        // For example, 90 minutes at 200 per hour gives 300.
        if (gaz <= 0 && elek <= 0) enerji = sure / 60m * Ond(hat, "saatlik_enerji_maliyeti");   // ölçüm yoksa planlanan
        // A null, zero or negative staff count is treated as 1.
        long personel = k["personel_sayisi"] == null ? 1 : Math.Max(1, k.Tam("personel_sayisi"));
        decimal iscilik = sure / 60m * personel * Ond(hat, "saatlik_iscilik_maliyeti");
        decimal kimyasal;
        if (tur == "sicak_daldirma_galvaniz") {
            // ton başı kimyasal + çıkış-giriş tartım farkı kadar çinko
            decimal cinkoKg = app.Db.DegerOndalik("SELECT `birim_maliyet` FROM `malzeme` WHERE `tur` = 'cinko_kulce' AND `aktif` = 1 ORDER BY `id` LIMIT 1");
            decimal cozulen = Math.Max(0, k.Ondalik("cikis_kg_tartim") - k.Ondalik("giris_kg_tartim"));
            kimyasal = kg / 1000m * app.SektorAyarOndalik("kimyasal_tl_ton")
                     + (k.Ondalik("cikis_kg_tartim") > 0 ? cozulen : 0) * cinkoKg;
        } else kimyasal = m2 * app.SektorAyarOndalik("on_islem_tl_m2");
        decimal genel = KgBazli.Contains(tur) ? kg / 1000m * app.SektorAyarOndalik("genel_gider_tl_ton") : m2 * app.SektorAyarOndalik("genel_gider_tl_m2");
        decimal top = toz + enerji + iscilik + kimyasal + genel;
        decimal gelir = k.Ondalik("parti_geliri");
        // Cost per m² is null for zero area. Margin is null without revenue, for example 1000
        // revenue and 800 cost gives 20.0.
        return new() {
            ["toz_maliyet"] = Yuvarla(toz, 2), ["enerji_maliyet"] = Yuvarla(enerji, 2), ["iscilik_maliyet"] = Yuvarla(iscilik, 2),
            ["kimyasal_maliyet"] = Yuvarla(kimyasal, 2), ["genel_gider"] = Yuvarla(genel, 2), ["toplam_maliyet"] = Yuvarla(top, 2),
            ["m2_maliyet"] = m2 > 0 ? Yuvarla(top / m2, 2) : null,
            ["marj_yuzde"] = gelir > 0 ? Yuvarla((gelir - top) / gelir * 100, 1) : null
        };
    }

    /// <summary>Parti kalemlerinin müşteri/kg/m²/gelir payı alanlarını yeniler, partinin stok
    /// tüketimini yazar, etkilenen kabul kalemlerini ve kabul durumlarını günceller.</summary>
    public static void PartiSonra(Kayit k, Uygulama app) {
        long id = k.Id;
        // These ids come from PartiOnce. Current lines are appended below so both former and
        // present lines get refreshed.
        List<long> once = Bellek("parti_" + id, null);
        foreach (var pk in app.Kalemler("parti", id)) {
            Kayit? ka = !pk.Bos("kabul_kalem_id") ? app.Bul("kabul_kalem", pk.Tam("kabul_kalem_id")) : null;
            if (ka == null) continue;
            once.Add(ka.Id);
            decimal oran = ka.Tam("adet") > 0 ? (decimal)pk.Tam("adet") / ka.Tam("adet") : 0;
            Kayit? h = app.Db.Satir("SELECT c.`kisa_ad`, c.`unvan` FROM `kabul` k JOIN `cari` c ON c.`id` = k.`cari_id` WHERE k.`id` = ?", ka.Tam("kabul_id"));
            app.Db.Guncelle("parti_kalem", new Kayit {
                ["musteri"] = Tr.Kisalt(CariKisaAd(h), 60),
                ["kg"] = Yuvarla(ka.Ondalik("kg") * oran, 2), ["m2"] = Yuvarla(ka.Ondalik("m2") * oran, 3),
                ["gelir_payi"] = k.Bos("yeniden_islem") ? Yuvarla(ka.Ondalik("tutar") * oran, 2) : 0
            }, pk.Id);
        }
        // Stock rows are reconciled after the line rows, from the batch values just saved.
        PartiStokYaz(app, k);
        var kabuller = new List<long>();
        // Distinct avoids refreshing a line twice when it was in the batch both before and now.
        foreach (var ka in once.Distinct()) {
            KalemYenile(app, ka, false);              // partiden çıkarılan kalemler de yenilenir
            kabuller.Add(app.Db.DegerTam("SELECT `kabul_id` FROM `kabul_kalem` WHERE `id` = ?", ka));
        }
        // Zero ids, from lines no longer found, are skipped, and each receipt is refreshed once.
        foreach (long kabul in kabuller.Where(x => x != 0).Distinct()) KabulDurumYenile(app, kabul);
    }

    /// <summary>Parti silinmeden önce: partinin tüketim stok hareketlerini siler ve malzeme toplamlarını
    /// yeniler; kalemler serbest kalır. Kalitede/tamamlanmış partiyi yalnız yönetici siler.</summary>
    public static void PartiSilOnce(Kayit k, Uygulama app) {
        string d = k.Metin("durum");
        if (d is "kalite_bekliyor" or "tamamlandi" && !Yonetici(app))
            throw new Hata("İşlenmiş parti silinemez; gerekirse yönetici iptal etsin.");
        long id = k.Id;
        // Material ids are read before the delete so their totals can be recomputed afterwards.
        var malzemeler = app.Db.KolonTam("SELECT DISTINCT `malzeme_id` FROM `stok_hareket` WHERE `parti_id` = ? AND `hareket_turu` = 'tuketim_parti'", id);
        app.Db.Sorgu("DELETE FROM `stok_hareket` WHERE `parti_id` = ? AND `hareket_turu` = 'tuketim_parti'", id);
        foreach (long ml in malzemeler) MalzemeYenile(app, ml);
        // Line ids are captured before their rows are deleted, then each freed receipt line is
        // refreshed.
        var kalemler = app.Db.KolonTam("SELECT `kabul_kalem_id` FROM `parti_kalem` WHERE `parti_id` = ?", id);
        app.Db.Sorgu("DELETE FROM `parti_kalem` WHERE `parti_id` = ?", id);
        foreach (long ka in kalemler.Distinct()) KalemYenile(app, ka, true);
    }

    /// <summary>Partinin stok tüketim hareketlerini geçerli hâline eşitler: kalitede/tamamlanmış toz boya
    /// partisinde toz (fiili, yoksa teorik), galvanizde çinko alımı. Miktar farklıysa düzeltir,
    /// beklenmeyen satırları siler, eksikleri parti bitiş tarihiyle ekler.</summary>
    public static void PartiStokYaz(Uygulama app, Kayit p) {
        long id = p.Id;
        var beklenen = new Dictionary<long, (decimal Tutar, string Aciklama)>();
        // In any other state nothing is expected, so every existing consumption row for the batch
        // is deleted below.
        if (p.Metin("durum") is "kalite_bekliyor" or "tamamlandi") {
            if (p.Metin("islem_turu") == "toz_boya" && !p.Bos("malzeme_id")) {
                decimal f = p.Ondalik("fiili_toz_kg");
                decimal tutar = f > 0 ? f : p.Ondalik("teorik_toz_kg");
                if (tutar > 0) beklenen[p.Tam("malzeme_id")] = (Yuvarla(tutar, 3), f > 0 ? "fiili tartım" : "tahmini (teorik) tüketim — tartım girilmedi");
            }
            if (p.Metin("islem_turu") == "sicak_daldirma_galvaniz" && p.Ondalik("cinko_alim_kg") > 0) {
                long cinko = app.Db.DegerTam("SELECT `id` FROM `malzeme` WHERE `tur` = 'cinko_kulce' AND `aktif` = 1 ORDER BY `id` LIMIT 1");
                if (cinko != 0) beklenen[cinko] = (Yuvarla(p.Ondalik("cinko_alim_kg"), 3), "çinko alımı (giriş-çıkış tartımı)");
            }
        }
        var etkilenen = new List<long>();
        var sessiz = new KaydetSecenek { Sessiz = true, Denetim = false };
        // Each existing row is matched by material against the expected set.
        foreach (var h in app.Db.Satirlar("SELECT `id`, `malzeme_id`, `miktar` FROM `stok_hareket` WHERE `parti_id` = ? AND `hareket_turu` = 'tuketim_parti'", id)) {
            long ml = h.Tam("malzeme_id");
            if (beklenen.TryGetValue(ml, out var b)) {
                // Stored quantities are negative, so absolute values are compared. Differences up
                // to 0.0005 are ignored.
                if (Math.Abs(Math.Abs(h.Ondalik("miktar")) - b.Tutar) > 0.0005m)
                    app.Kaydet("stok_hareket", new Kayit { ["miktar"] = -b.Tutar, ["aciklama"] = p.Metin("parti_no") + " · " + b.Aciklama }, h.Id, null, sessiz);
                // Matched materials are removed so they are not inserted again below.
                beklenen.Remove(ml);
            } else { app.Db.SilId("stok_hareket", h.Id); etkilenen.Add(ml); }
        }
        foreach (var (malzeme, (miktar, neden)) in beklenen)
            app.Kaydet("stok_hareket", new Kayit {
                ["tarih"] = p.Bos("bitis") ? Tr.Simdi() : p["bitis"], ["malzeme_id"] = malzeme, ["hareket_turu"] = "tuketim_parti",
                ["miktar"] = -miktar, ["parti_id"] = id, ["aciklama"] = p.Metin("parti_no") + " · " + neden
            }, null, null, sessiz);
        foreach (long ml in etkilenen.Distinct()) MalzemeYenile(app, ml);
    }

    /// <summary>Partinin ölçüm durumu: her ölçüm türünün en güncel sonucuna göre
    /// «yok», «uygun_degil», «bekliyor» ya da «uygun».</summary>
    public static string PartiOlcumDurumu(Uygulama app, long partiId) {
        var son = new Dictionary<string, string>(StringComparer.Ordinal);
        // Rows are newest first, so TryAdd keeps only the latest result of each measurement type.
        foreach (var o in app.Db.Satirlar("SELECT `olcum_turu`, `sonuc` FROM `olcum` WHERE `parti_id` = ? ORDER BY `olcum_tarihi` DESC, `id` DESC", partiId))
            son.TryAdd(o.Metin("olcum_turu"), o.Metin("sonuc"));   // tür başına en güncel
        if (son.Count == 0) return "yok";
        // Any failing latest result outranks a pending one. An empty result counts as pending.
        if (son.ContainsValue("uygun_degil")) return "uygun_degil";
        if (son.ContainsValue("")) return "bekliyor";
        return "uygun";
    }

    /// <summary>Stok hareketi yazılmadan önce: miktarın işareti hareket türünden, birim maliyet boşsa
    /// malzemeden, tutar = |miktar| × birim maliyet.</summary>
    public static Kayit StokOnce(Kayit h, Kayit? eski, Uygulama app) {
        string tur = h.Metin("hareket_turu");
        decimal m = Math.Abs(h.Ondalik("miktar"));
        // Types in neither set keep the entered sign.
        if (StokGiris.Contains(tur)) h["miktar"] = m;
        else if (StokCikis.Contains(tur)) h["miktar"] = -m;
        if (h.Ondalik("birim_maliyet") <= 0 && !h.Bos("malzeme_id"))
            h["birim_maliyet"] = app.Db.DegerOndalik("SELECT `birim_maliyet` FROM `malzeme` WHERE `id` = ?", h.Tam("malzeme_id"));
        // For example, −12 kg at 40 per kg gives 480.
        h["tutar"] = Yuvarla(Math.Abs(h.Ondalik("miktar")) * h.Ondalik("birim_maliyet"), 2);
        if (eski != null) Bellek("stok_" + eski.Id, new List<long> { eski.Tam("malzeme_id") });   // eski malzemenin toplamı da yenilensin
        return h;
    }
    /// <summary>
    /// Recomputes totals for the current material and for any previous material stored by StokOnce;
    /// Distinct avoids a double refresh when both are the same.
    /// </summary>
    public static void StokSonra(Kayit h, Uygulama app) {
        var ad = new List<long> { h.Tam("malzeme_id") };
        ad.AddRange(Bellek("stok_" + h.Id, null));
        foreach (long m in ad.Distinct()) MalzemeYenile(app, m);
    }
    /// <summary>Partiye bağlı stok hareketleri ancak partiden yönetilir (sessiz sapmayı önler).</summary>
    public static void StokSilOnce(Kayit h, Uygulama app) {
        // Only non-administrators are blocked. Batch-linked consumption rows are otherwise
        // reconciled by PartiStokYaz.
        if (h.Metin("hareket_turu") == "tuketim_parti" && !h.Bos("parti_id") && !Yonetici(app))
            throw new Hata("Parti tüketimi partiden yönetilir; partideki tartımı düzeltin.");
    }
}
