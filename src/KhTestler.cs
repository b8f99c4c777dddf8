/*
 * Registers database-backed checks of the coating shop's pricing, batch planning, quality,
 * shipping, invoicing, bath chemistry, barcode and waste rules on a Davranis instance. Each test
 * is a lambda that receives the application, looks up seeded demo rows through Bul, and writes
 * records through app.Kaydet with the shared Sessiz option. It then re-reads rows to assert
 * derived fields with app.Dogrula. Expected rejections go through HataBekle, which only accepts a
 * thrown Hata. Steps inside a test depend on the rows written by earlier steps, so their order
 * matters.
 */
using System.Globalization;
using CY.Veri;

namespace KaplamaHanePro;

/// <summary>Uygulamanın gerçek veritabanında çalışan otomatik testler.</summary>
public static class KhTestler
{
    /// <summary>Kodla kayıt için sessiz seçenek — testler ölçüm kaydı yapar; kayıt kapandı diye çöküp kalmamalı.</summary>
    private static readonly KaydetSecenek Sessiz = KaydetSecenek.SessizSecenek;

    /// <summary>Testleri davranışa kaydeder; başarısız durumlar Dogrula üzerinden bildirilir.</summary>
    public static void Kaydet(Davranis d)
    {
        // ---------- Birim dönüşümü, müşteriye özel fiyat, RAL grubu ----------
        d.Test("Birim dönüşümü, müşteriye özel kademeli fiyat ve RAL grubu farkı", app =>
        {
            // 3 mm çelik levha: ağırlık/yüz alanı = 0,003 × 7850 = 23,55 kg/m² → 500 kg = 42,463 m².
            decimal m2 = Kh.M2Hesapla("celik", 500, 3, 0, 0);
            // The expected 42.463 is twice 500 / 23.55 ≈ 21.231, so the asserted area counts both
            // faces of the sheet. Yakin with 0.001 accepts the four-decimal rounding of that
            // quotient.
            app.Dogrula(Yakin(m2, 42.463m, 0.001m), $"3 mm çelik sac 500 kg ≈ 42,463 m² olmalı, bulunan: {m2}");
            // Profil: 120 m çevre × 160 mm boy = 19,2 m².
            app.Dogrula(Yakin(Kh.M2Hesapla("celik", 0, 0, 120m, 160m), 19.2m, 0.001m),
                "Profilde 120 m × 160 mm çevre = 19,2 m² olmalı");
            // Kademeli fiyat: Bursa Otomotiv'e özel, adet bazında standart RAL grubu.
            var cari = Bul(app, "cari", new Kosul { ["kisa_ad"] = "Bursa Otomotiv" });
            // Both records must already exist in the demo data; Bul throws rather than returning
            // null, so a missing seed row aborts the test with the table name.
            var hiz = Bul(app, "hizmet", new Kosul { ["hizmet_adi"] = "Elektrostatik toz boya (m²)" });
            // Same customer, service, unit, RAL group and date for both calls; only the quantity
            // differs, so any price difference comes from the quantity tier alone.
            Kh.FiyatSonucu f1 = Kh.FiyatBul(app, cari.Id, hiz.Id, "adet", "standart", 1200, Tr.Bugun());
            Kh.FiyatSonucu f2 = Kh.FiyatBul(app, cari.Id, hiz.Id, "adet", "standart", 500, Tr.Bugun());
            // Exact decimal equality, not Yakin, because tier prices are expected to come back as
            // stored, unrounded values.
            app.Dogrula(f1.Fiyat == 8.75m && f2.Fiyat == 9.50m,
                $"Kademe: 1200 adet 8,75; 500 adet 9,50 olmalı (bulunan {f1.Fiyat} / {f2.Fiyat})");
            // Cari 0 ile fiyat genel listeden gelir.
            Kh.FiyatSonucu fg = Kh.FiyatBul(app, 0, hiz.Id, "m2", "metalik", 150, Tr.Bugun());
            // Passing customer id 0 exercises the no-customer path, and the check also pins the
            // Kaynak label so a customer-specific price cannot satisfy it by accident.
            app.Dogrula(fg.Fiyat == 88m && fg.Kaynak == "Genel liste",
                "Genel listede 150 m² için 88 TL/m² beklenirdi, bulunan: " + fg.Fiyat);
            // Hesap: 42,463 m² × metalik grubun zamlı fiyatı 142,50.
            Kh.KalemHesap h = Kh.KabulHesapla(app,
                new Kayit { ["cari_id"] = 0, ["kabul_tarihi"] = Tr.Bugun(), ["oncelik"] = "acil" },
                new[] { new Kayit { ["hizmet_id"] = hiz.Id, ["parca_tanimi"] = "Test sac", ["adet"] = 10, ["kg"] = 500,
                    ["kalinlik_mm"] = 3, ["malzeme_cinsi"] = "celik", ["ral_grubu"] = "metalik", ["fiyat_birimi"] = "m2" } })[0];
            // The item supplies kg and thickness but no m², so the area must be derived during
            // KabulHesapla the same way as the direct M2Hesapla call above.
            app.Dogrula(Yakin(h.M2, 42.463m, 0.001m), "Kalem m² hesaplanmadı: " + h.M2);
            // The item asks for the "metalik" group at m² pricing, so the effective price checked
            // here differs from the 88 list price found above for the same group.
            app.Dogrula(Yakin(h.EfektifFiyat, 142.50m, 0.01m), "Zamlı fiyat 142,50 olmalı, bulunan: " + h.EfektifFiyat);
            // Expected total is 42.463 × 142.50 = 6050.9775, rounded to two places. The 0.02
            // tolerance covers the gap between that product and the item's own, unrounded m²
            // figure.
            app.Dogrula(Yakin(h.Tutar, Kh.Yuvarla(42.463m * 142.50m, 2), 0.02m), "Tutar m² × zamlı fiyat olmalı, bulunan: " + h.Tutar);
        });

        // ---------- Partide tek işlem / tek RAL; galvaniz sınırı ----------
        d.Test("Partide tek işlem ve tek RAL; kapalı hacimli parça galvanize alınmaz", app =>
        {
            // Only the first row by ascending id is used when several rows match the condition.
            var mobilya = Bul(app, "cari", new Kosul { ["kisa_ad"] = "Akın Mobilya" });
            var hiz = Bul(app, "hizmet", new Kosul { ["hizmet_adi"] = "Elektrostatik toz boya (m²)" });
            var hat = Bul(app, "ekipman", new Kosul { ["ad"] = "Toz Boya Hattı 1 (konveyörlü)" });
            // İki m² seçilerek kabul aç → 2 kalem + 2 barkod; kabul açarken kalem durumu "bekliyor".
            long id = app.Kaydet("kabul", new Kayit { ["cari_id"] = mobilya.Id, ["kabul_tarihi"] = Tr.Simdi() }, null, new[]
            {
                new Kayit { ["hizmet_id"] = hiz.Id, ["parca_tanimi"] = "Test A", ["adet"] = 20, ["m2"] = 4, ["ral_kodu"] = "RAL 9016" },
                new Kayit { ["hizmet_id"] = hiz.Id, ["parca_tanimi"] = "Test B", ["adet"] = 20, ["m2"] = 4, ["ral_kodu"] = "RAL 9005 mat" },
            }, Sessiz);
            // kk is indexed in the order the two items were passed to Kaydet; the later checks
            // assume kk[0] is "Test A" (RAL 9016) and kk[1] is "Test B".
            var kk = app.Kalemler("kabul", id);
            // Barcode must be non-null before Metin is read, and the "-01" suffix marks the first
            // item of the new intake.
            app.Dogrula(kk[0]["barkod"] is not null && kk[0].Metin("barkod").EndsWith("-01", StringComparison.Ordinal)
                        && kk[0].Metin("kalem_durum") == "bekliyor",
                "Kalem barkodu ve \"plan bekliyor\" durumu oluşmalı");
            // Both items carry different ral_kodu values, so a single batch holding both must be
            // refused with a Hata.
            HataBekle(() => app.Kaydet("parti", new Kayit { ["ekipman_id"] = hat.Id, ["plan_tarihi"] = Tr.Bugun() }, null,
                new[] { new Kayit { ["kabul_kalem_id"] = kk[0].Id, ["adet"] = 20 }, new Kayit { ["kabul_kalem_id"] = kk[1].Id, ["adet"] = 20 } }, Sessiz),
                "İki farklı RAL aynı partiye girmemeliydi");
            // kk[0] has 20 pieces, so asking for 25 exceeds what is still unplanned and must be
            // refused.
            HataBekle(() => app.Kaydet("parti", new Kayit { ["ekipman_id"] = hat.Id, ["plan_tarihi"] = Tr.Bugun() }, null,
                new[] { new Kayit { ["kabul_kalem_id"] = kk[0].Id, ["adet"] = 25 } }, Sessiz),
                "İşlenmemiş adetten fazlası partiye alınmamalıydı");
            // 12 adet partiye alınınca kalan 8 adet beklemede kalır.
            long pid = app.Kaydet("parti", new Kayit { ["ekipman_id"] = hat.Id, ["plan_tarihi"] = Tr.Bugun() }, null,
                new[] { new Kayit { ["kabul_kalem_id"] = kk[0].Id, ["adet"] = 12 } }, Sessiz);
            // Re-read the item so the counters reflect the batch just saved: 20 − 12 = 8 waiting
            // and 12 planned. The count of 8 also requires the two rejected saves above to have
            // left nothing behind.
            var k1 = app.Bul("kabul_kalem", kk[0].Id);
            app.Dogrula(k1.Tam("bekleyen_adet") == 8 && k1.Tam("planli_adet") == 12,
                "Planlanan 12 adet bekleyenden düşmeli (bekleyen " + k1.Tam("bekleyen_adet") + ")");
            // islem_turu and teorik_toz_kg are not in the saved batch header, so the check proves
            // they were filled in during the save.
            var parti = app.Bul("parti", pid);
            app.Dogrula(parti.Metin("islem_turu") == "toz_boya" && parti.Ondalik("teorik_toz_kg") > 0,
                "Parti işlem türü ve teorik toz hesaplanmalı");
            // Galvaniz: kapalı hacimli parça galvanize alınmaz; toz boya kalemi kazana girmez.
            var kapi = Bul(app, "kabul_kalem", new Kosul { ["parca_tanimi"] = "Bahçe kapısı (kutu profil)" });
            // Galvanizing kettle looked up by its exact name; the closed-profile item and the
            // kettle both come from seed data.
            var kazan = Bul(app, "ekipman", new Kosul { ["ad"] = "Galvaniz Kazanı (7,5 m)" });
            // A closed-volume item stays in "onay_bekliyor" rather than "bekliyor", and this state
            // is what the next save must refuse.
            app.Dogrula(kapi.Metin("kalem_durum") == "onay_bekliyor",
                "Kapalı hacimli kalem \"onay bekliyor\" olmalı, bulunan: " + kapi.Metin("kalem_durum"));
            // Six pieces of the seeded gate item into the kettle must raise Hata.
            HataBekle(() => app.Kaydet("parti", new Kayit { ["ekipman_id"] = kazan.Id, ["plan_tarihi"] = Tr.Bugun() }, null,
                new[] { new Kayit { ["kabul_kalem_id"] = kapi.Id, ["adet"] = 6 } }, Sessiz),
                "Kapalı hacimli parça partiye alınmamalıydı");
            // kk[1] is a powder-coating item, so placing it in the galvanizing kettle must fail on
            // process type, independent of piece counts.
            HataBekle(() => app.Kaydet("parti", new Kayit { ["ekipman_id"] = kazan.Id, ["plan_tarihi"] = Tr.Bugun() }, null,
                new[] { new Kayit { ["kabul_kalem_id"] = kk[1].Id, ["adet"] = 5 } }, Sessiz),
                "Toz boya kalemi galvaniz kazanına alınmamalıydı");
        });

        // ---------- Kalite onayı olmadan sevk yok; ölçüm kilidi; ISO 1461 ----------
        d.Test("Kalite onayı olmadan sevk yok; uygun ölçüm partiyi tamamlar, sevk kalemi kapatır", app =>
        {
            var gunes = Bul(app, "cari", new Kosul { ["kisa_ad"] = "Güneş Panel" });
            var galvHizmet = Bul(app, "hizmet", new Kosul { ["hizmet_adi"] = "Sıcak daldırma galvaniz" });
            var kazan = Bul(app, "ekipman", new Kosul { ["ad"] = "Galvaniz Kazanı (7,5 m)" });
            // A single galvanizing item with 1000 kg and 5 mm thickness; the thickness drives the
            // ISO 1461 limits asserted below.
            long id = app.Kaydet("kabul", new Kayit { ["cari_id"] = gunes.Id, ["kabul_tarihi"] = Tr.Simdi() }, null, new[]
            {
                new Kayit { ["hizmet_id"] = galvHizmet.Id, ["parca_tanimi"] = "Test direk", ["adet"] = 10, ["kg"] = 1000, ["kalinlik_mm"] = 5 },
            }, Sessiz);
            // Only one item was passed, so index 0 is that item.
            var kk = app.Kalemler("kabul", id)[0];
            // Tüm adetleri partiye sok.
            long pid = app.Kaydet("parti", new Kayit { ["ekipman_id"] = kazan.Id, ["plan_tarihi"] = Tr.Bugun() }, null,
                new[] { new Kayit { ["kabul_kalem_id"] = kk.Id, ["adet"] = 10 } }, Sessiz);
            // Giriş ve çıkış tartımı farkı çinko alımıdır: 1065 − 1000 = 65 kg (%6,5).
            app.Kaydet("parti", new Kayit { ["durum"] = "kalite_bekliyor", ["giris_kg_tartim"] = 1000, ["cikis_kg_tartim"] = 1065 }, pid, null, Sessiz);
            // Zinc uptake is asserted after an update that only set weights and status, so both
            // figures must be derived on save: 65 kg and 65 / 1000 = 6.5 %.
            var parti = app.Bul("parti", pid);
            app.Dogrula(Yakin(parti.Ondalik("cinko_alim_kg"), 65m, 0.01m) && Yakin(parti.Ondalik("cinko_alim_yuzde"), 6.5m, 0.01m),
                "Çinko alımı 65 kg / %6,5 olmalı");
            // Filtered by this batch and by the consumption movement type, so movements from other
            // batches do not count.
            var hareketler = app.Listele("stok_hareket", new Kosul { ["parti_id"] = pid, ["hareket_turu"] = "tuketim_parti" });
            // Exactly one movement is expected, and its sign is negative because the zinc leaves
            // stock: −65.
            app.Dogrula(hareketler.Count == 1 && Yakin(hareketler[0].Ondalik("miktar"), -65m, 0.01m),
                "Çinko alımı stoktan düşmeli");
            // Ölçüm yokken sevk açılmak istenirse engellenir.
            HataBekle(() => app.Kaydet("sevk", new Kayit { ["cari_id"] = gunes.Id },
                null, new[] { new Kayit { ["kabul_kalem_id"] = kk.Id, ["adet"] = 10 } }, Sessiz),
                "Kalite onayı almamış iş sevk edilmemeliydi");
            // ISO 1461, 5 mm: ortalama sınırı 70, yerel sınır 55. Ortalamalar 75,8 ve 75,2 → uygun.
            long jid = app.Kaydet("olcum", new Kayit { ["parti_id"] = pid, ["standart"] = "ISO_1461",
                ["okumalar"] = "A1: 72 75 80 78 74\nA2: 69 77 81 73 76" }, null, null, Sessiz);
            // The readings give means 379 / 5 = 75.8 for A1 and 376 / 5 = 75.2 for A2, and the
            // lowest single value is 69. All of them clear the 70 and 55 limits.
            var o = app.Bul("olcum", jid);
            // No thickness is passed with the measurement, so the 70 µm limit must come from the
            // batch's item at 5 mm.
            app.Dogrula(o.Metin("sonuc") == "uygun" && o.Ondalik("ortalama_min_sinir") == 70m,
                "ISO 1461 ölçümü uygun ve ortalama sınırı 70 µm olmalı");
            // A passing measurement alone must move the batch to "tamamlandi"; no explicit status
            // update is saved here.
            app.Dogrula(app.Bul("parti", pid).Metin("durum") == "tamamlandi", "Uygun ölçüm partiyi tamamlamalı");
            kk = app.Bul("kabul_kalem", kk.Id);
            // Exit weight on the item equals the batch's exit weighing, because the batch held all
            // 10 pieces of this one item.
            app.Dogrula(kk.Tam("hazir_adet") == 10 &&
                        Yakin(kk.Ondalik("cikis_kg"), 1065m, 0.01m),
                "Kalem 10 adet hazır ve çıkış ağırlığı 1065 kg olmalı");
            // Sevk: çıkış tartımıyla (1.000 + 65 = 1.065 kg) × 28 ₺ faturalanır.
            long sid = app.Kaydet("sevk", new Kayit { ["cari_id"] = gunes.Id }, null,
                new[] { new Kayit { ["kabul_kalem_id"] = kk.Id, ["adet"] = 10 } }, Sessiz);
            // The shipment had one item, so index 0 is its line.
            var sk = app.Kalemler("sevk", sid)[0];
            // Billing quantity is the exit weight, not the 1000 kg intake: 1065 × 28 = 29 820.
            app.Dogrula(Yakin(sk.Ondalik("faturalanacak_miktar"), 1065m, 0.01m) && Yakin(sk.Ondalik("tutar"), 29820m, 0.01m),
                "Galvaniz çıkış tartımıyla faturalanmalı: 1065 kg × 28 = 29.820, bulunan " + sk.Ondalik("tutar"));
            // All 10 pieces of the only item were shipped, so both the intake and the item must
            // read as delivered.
            app.Dogrula(app.Bul("kabul", id).Metin("durum") == "teslim_edildi"
                        && app.Bul("kabul_kalem", kk.Id).Metin("kalem_durum") == "teslim",
                "Kabul ve kalem teslim edildi olmalı");
        });

        // ---------- Kalibrasyon süresi ve ölçüm kilidi ----------
        d.Test("Kalibrasyonu geçmiş cihaz ve uygun olmayan ölçüm sertifikayı engeller; onay ölçümleri kilitler", app =>
        {
            // ISO 1461 tablo değerleri.
            app.Dogrula(Kh.Iso1461(4, false) == (55, 70) && Kh.Iso1461(8, false) == (70, 85)
                        && Kh.Iso1461(8, true) == (70, 80), "ISO 1461 tablo değerleri hatalı");
            // Matched on both part name and RAL code, which picks a specific seeded item.
            var kalem = Bul(app, "kabul_kalem", new Kosul { ["parca_tanimi"] = "Römork çamurluğu", ["ral_kodu"] = "RAL 6005" });
            // The draft certificate is found through the item's intake id, so it belongs to the
            // same intake as this item.
            var sert = Bul(app, "sertifika", new Kosul { ["kabul_id"] = kalem.Tam("kabul_id"), ["durum"] = "taslak" });
            var yedek = Bul(app, "ekipman", new Kosul { ["ad"] = "Kalınlık ölçer KÖ-2 (yedek)" });
            // Takes the batch that most recently contained this item, ordered by descending
            // parti_kalem id.
            long pid = app.Db.DegerTam("SELECT `parti_id` FROM `parti_kalem` WHERE `kabul_kalem_id` = ? ORDER BY `id` DESC LIMIT 1", kalem.Id);
            // Kalibrasyonu geçmiş cihazla ölçüm alınabilir, ancak o ölçüm sertifikaya giremez.
            long jid = app.Kaydet("olcum", new Kayit { ["parti_id"] = pid, ["cihaz_id"] = yedek.Id,
                ["okumalar"] = "A1: 80 82 79 85 81" }, null, null, Sessiz);
            // The measurement is still stored; only its flag marks the expired calibration.
            app.Dogrula(app.Bul("olcum", jid).Tam("kalibrasyon_gecmis") == 1, "Kalibrasyonu geçmiş cihaz işaretlenmeli");
            // Approving the draft must fail while the flagged measurement exists for this batch.
            string hata = HataBekle(() => app.Kaydet("sertifika", new Kayit { ["durum"] = "onaylandi" }, sert.Id, null, Sessiz),
                "Kalibrasyonu geçmiş cihazla yapılan ölçüm sertifikaya girmemeliydi");
            // Ordinal Contains is case-sensitive, so the message must hold the lowercase word
            // "kalibrasyon".
            app.Dogrula(hata.Contains("kalibrasyon", StringComparison.Ordinal), "Hata mesajı kalibrasyonu belirtmeli: " + hata);
            // Cihazsız yeni ölçüm bir dakika ileri tarihle eklenir; sertifika bu kez onaylanır.
            app.Kaydet("olcum", new Kayit { ["parti_id"] = pid,
                ["olcum_tarihi"] = Saat.Simdi.AddSeconds(60).ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                ["okumalar"] = "A1: 80 82 79 85 81" }, null, null, Sessiz);
            // The same approval that failed above is retried after the device-free measurement was
            // added.
            app.Kaydet("sertifika", new Kayit { ["durum"] = "onaylandi" }, sert.Id, null, Sessiz);
            var s = app.Bul("sertifika", sert.Id);
            // The stored code must match a fresh Kh.DogrulamaKodu computation for the saved
            // certificate, so the code can be recomputed from the record.
            app.Dogrula(s.Metin("dogrulama_kodu").Length == 8 && s.Metin("dogrulama_kodu") == Kh.DogrulamaKodu(app, s),
                "Onayda 8 karakterlik doğrulama kodu üretilmeli");
            // Kilitli ölçüm değiştirilemez.
            long ilk = Kh.OlcumIdleri((object?)s["olcum_listesi"])[0];
            // Approval must set the lock flag on the measurements it includes.
            app.Dogrula(app.Bul("olcum", ilk).Tam("kilitli") == 1, "Sertifikadaki ölçüm kilitlenmeli");
            // Even a notes-only edit of a locked measurement must raise Hata.
            HataBekle(() => app.Kaydet("olcum", new Kayit { ["notlar"] = "değişiklik" }, ilk, null, Sessiz),
                "Kilitli ölçüm değiştirilmemeliydi");
        });

        // ---------- Uygunsuzluk ve yeniden işlem ----------
        d.Test("Yeniden işlem kararı adedi plana geri düşürür; hurda fire sayılır", app =>
        {
            // Part name and RAL code together select one seeded item.
            var kalem = Bul(app, "kabul_kalem", new Kosul { ["parca_tanimi"] = "Raf dikmesi 2 m", ["ral_kodu"] = "RAL 7035" });
            // Snapshot of the counters before the two nonconformities, used as the baseline for
            // every difference checked below.
            var onceki = app.Bul("kabul_kalem", kalem.Id);
            // Kalite aşamasında atölye kaynaklı: 5 yeniden işlem, 2 hurda.
            app.Kaydet("uygunsuzluk", new Kayit
            {
                ["asama"] = "kalite", ["kaynak"] = "atolye_kaynakli",
                ["kabul_kalem_id"] = kalem.Id, ["hata_turu"] = "renk_farki", ["adet"] = 5, ["karar"] = "yeniden_islem",
            }, null, null, Sessiz);
            // Second record on the same item: 2 pieces with a scrap decision.
            app.Kaydet("uygunsuzluk", new Kayit
            {
                ["asama"] = "kalite", ["kaynak"] = "atolye_kaynakli",
                ["kabul_kalem_id"] = kalem.Id, ["hata_turu"] = "carpilma", ["adet"] = 2, ["karar"] = "hurda",
            }, null, null, Sessiz);
            // Re-read after both saves so all four counters reflect both records together.
            var k = app.Bul("kabul_kalem", kalem.Id);
            // Only the 5 rework pieces return to waiting; the 2 scrapped pieces do not.
            app.Dogrula(k.Tam("bekleyen_adet") == onceki.Tam("bekleyen_adet") + 5, "Yeniden işlem adedi bekleyene eklenmeli");
            // Ready count falls by both decisions: 5 + 2 = 7.
            app.Dogrula(k.Tam("hazir_adet") == onceki.Tam("hazir_adet") - 7, "Hazır adet yeniden işlem + hurda kadar azalmalı");
            // Scrap raises the waste count by 2 and lowers the remaining count by 2; rework leaves
            // the remaining count unchanged.
            app.Dogrula(k.Tam("fire_adet") == onceki.Tam("fire_adet") + 2 && k.Tam("kalan_adet") == onceki.Tam("kalan_adet") - 2,
                "Hurda fire sayılmalı ve içerideki adetten düşmeli");
            // After a rework decision the item's state must switch to "yeniden_islem".
            app.Dogrula(k.Metin("kalem_durum") == "yeniden_islem", "Kalem \"yeniden işlem\" durumuna geçmeli");
        });

        // ---------- Fatura taslağı ve tahsilat kalanı ----------
        d.Test("Sevkten fatura taslağı; aynı sevk kalemi iki faturaya girmez, tahsilat kalanı düşürür", app =>
        {
            // Seed customer expected to have shipped but uninvoiced items.
            var cari = Bul(app, "cari", new Kosul { ["kisa_ad"] = "Marmara Tarım" });
            // FaturaTaslagi returns null when nothing is left to invoice, so a non-null id proves
            // a draft was made.
            long? fid = Kh.FaturaTaslagi(app, cari.Id);
            app.Dogrula(fid is not null, "Faturalanmamış sevk kalemlerinden taslak oluşmalı");
            // A second call right away must find nothing, because the first draft has already
            // claimed every open shipment item.
            app.Dogrula(Kh.FaturaTaslagi(app, cari.Id) is null, "Aynı sevk kalemleri ikinci taslağa girmemeli");
            var f = app.Bul("fatura", fid!.Value);
            var satir = app.Kalemler("fatura", fid.Value);
            // COALESCE returns 0 when no shipment item points at this invoice, so the sum is never
            // null.
            decimal ara = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `sevk_kalem` WHERE `fatura_id` = ?", fid.Value);
            app.Dogrula(Yakin(f.Ondalik("ara_toplam"), ara, 0.02m), "Fatura ara toplamı sevk tutarına eşit olmalı");
            // Expected total is the taxable base × 1.2, rounded to two places; the check uses
            // matrah, not ara_toplam.
            app.Dogrula(Yakin(f.Ondalik("genel_toplam"), Kh.Yuvarla(f.Ondalik("matrah") * 1.2m, 2), 0.05m),
                "KDV %20 ile genel toplam hesaplanmalı");
            // Aynı sevk kalemi elle de ikinci faturaya eklenemez.
            HataBekle(() => app.Kaydet("fatura", new Kayit { ["cari_id"] = cari.Id, ["durum"] = "taslak" },
                null, new[] { new Kayit { ["sevk_kalem_id"] = satir[0]["sevk_kalem_id"], ["aciklama"] = "Tekrar", ["miktar"] = 1, ["birim_fiyat"] = 10 } }, Sessiz),
                "Aynı sevk kalemi ikinci faturaya eklenmemeliydi");
            // Fatura kesilir; kısmi tahsilat kalanı düşürür.
            app.Kaydet("fatura", new Kayit { ["durum"] = "kesildi", ["fatura_no"] = "TST2026000000001" }, fid.Value, null, Sessiz);
            // A 1000 cash payment is tied to this invoice.
            app.Kaydet("tahsilat", new Kayit { ["cari_id"] = cari.Id, ["fatura_id"] = fid.Value, ["tutar"] = 1000, ["yontem"] = "nakit" }, null, null, Sessiz);
            f = app.Bul("fatura", fid.Value);
            // Status becomes "kismi_tahsil" and the balance is the total minus 1000; this assumes
            // the invoice total exceeds 1000.
            app.Dogrula(f.Metin("durum") == "kismi_tahsil" && Yakin(f.Ondalik("kalan"), f.Ondalik("genel_toplam") - 1000m, 0.01m),
                "Kısmi tahsilat faturayı \"kısmen tahsil\" yapmalı ve kalanı düşürmeli");
            // Faturası kesilen sevk kalemleri "faturalandı" olur.
            long sid = app.Db.DegerTam("SELECT `sevk_id` FROM `sevk_kalem` WHERE `fatura_id` = ? LIMIT 1", fid.Value);
            // Any one shipment whose items are on this invoice is checked; LIMIT 1 takes the first
            // match.
            app.Dogrula(app.Bul("sevk", sid).Metin("durum") == "faturalandi", "Faturası kesilen sevk \"faturalandı\" olmalı");
        });

        // ---------- Banyo analizi, takviye, banyo değişimi ----------
        d.Test("Banyo analizinde limit dışı değer işaretlenir; takviye stoktan düşer, banyo değişimi atık kaydı açar", app =>
        {
            var banyo = Bul(app, "ekipman", new Kosul { ["ad"] = "Asitleme banyosu 1 (HCl)" });
            var tak = Bul(app, "malzeme", new Kosul { ["malzeme_adi"] = "Hidroklorik asit %32 (asitleme)" });
            // Baseline stock read before any analysis; every later stock check is measured against
            // it.
            decimal stok0 = app.Bul("malzeme", tak.Id).Ondalik("stok_miktar");
            // Asit konsantrasyonu alt limitin altında (9,5 < 12): limit dışı; takviye yapıldı.
            long aid = app.Kaydet("banyo_analiz", new Kayit { ["ekipman_id"] = banyo.Id, ["banyo"] = "asitleme",
                ["parametre"] = "konsantrasyon", ["deger"] = 9.5m, ["alt_limit"] = 12, ["ust_limit"] = 16,
                ["islem"] = "takviye", ["takviye_malzeme_id"] = tak.Id, ["takviye_miktar"] = 200 }, null, null, Sessiz);
            // 9.5 is below the lower limit of 12, so limit_disi must be set to 1.
            var an = app.Bul("banyo_analiz", aid);
            app.Dogrula(an.Tam("limit_disi") == 1, "Alt limitin altındaki değer limit dışı işaretlenmeli");
            // 200 units of top-up are deducted from stock.
            app.Dogrula(Yakin(app.Bul("malzeme", tak.Id).Ondalik("stok_miktar"), stok0 - 200, 0.01m), "Takviye kimyasalı stoktan düşmeli");
            // Takviye miktarı düzeltilince stok hareketi de güncellenmeli (yeni kayıt açılmamalı).
            app.Kaydet("banyo_analiz", new Kayit { ["takviye_miktar"] = 150 }, aid, null, Sessiz);
            // After the edit, stock must be the baseline minus 150. A second movement would
            // instead give baseline − 350, and an unchanged movement would leave baseline − 200.
            app.Dogrula(Yakin(app.Bul("malzeme", tak.Id).Ondalik("stok_miktar"), stok0 - 150, 0.01m),
                "Takviye düzeltilince stok hareketi güncellenmeli (yeni kayıt açılmamalı)");
            // Banyo değişimi: atık kodu ve miktar zorunlu; kayıt tehlikeli atık defterine düşer.
            HataBekle(() => app.Kaydet("banyo_analiz", new Kayit { ["ekipman_id"] = banyo.Id, ["banyo"] = "asitleme",
                ["parametre"] = "demir", ["deger"] = 170, ["islem"] = "banyo_degisimi" }, null, null, Sessiz),
                "Atık kodu ve miktarı girilmeden banyo değişimi kaydedilmemeliydi");
            // Value 170 is above the upper limit of 150, and the bath change carries a waste code
            // and 1500 kg.
            long did = app.Kaydet("banyo_analiz", new Kayit { ["ekipman_id"] = banyo.Id, ["banyo"] = "asitleme",
                ["parametre"] = "demir", ["deger"] = 170, ["ust_limit"] = 150, ["islem"] = "banyo_degisimi",
                ["atik_kodu"] = "k110105", ["atik_miktar_kg"] = 1500 }, null, null, Sessiz);
            var degisim = app.Bul("banyo_analiz", did);
            // Bos is checked first so Tam is never read from an empty atik_id; atik stays null if
            // no waste record was linked.
            var atik = degisim.Bos("atik_id") ? null : app.Bul("atik", degisim.Tam("atik_id"));
            // The linked waste record must be in storage, flagged hazardous and carry the 1500 kg.
            app.Dogrula(atik is not null && atik.Metin("durum") == "depoda" && atik.Tam("tehlikeli") == 1
                        && Yakin(atik.Ondalik("miktar_kg"), 1500m, 0.01m),
                "Banyo değişimi tehlikeli atık defterine depoda kaydı açmalı");
            // Deleting the bath change must also remove the waste record it opened.
            app.Sil("banyo_analiz", did);
            app.Dogrula(app.Bul("atik", atik!.Id) is null, "Analiz silinince depodaki atık kaydı da silinmeli");
            // Deleting the top-up analysis must return the 150 units, bringing stock back to the
            // baseline.
            app.Sil("banyo_analiz", aid);
            app.Dogrula(Yakin(app.Bul("malzeme", tak.Id).Ondalik("stok_miktar"), stok0, 0.01m),
                "Analiz silinince takviye stoğa geri dönmeli");
        });

        // ---------- Barkod etiketi, tehlikeli atık sınırları ----------
        d.Test("Code 128 barkod etiketi sağlama karakteri doğru; tehlikeli atık teslimde MoTAT zorunlu", app =>
        {
            // "A" Code B'de 33; sağlama (104 + 33) mod 103 = 34 → desen 131123.
            var mod = Barkod.Moduller("A");
            // Start, data, check symbol = 3 × 6 bars and spaces, plus the 7-element stop pattern =
            // 25 entries. Widths sum to 3 × 11 + 13 = 46 modules.
            app.Dogrula(mod.Count == 25 && mod.Sum() == 46, "Code 128 modül sayısı hatalı");
            // Entries 12–17 are the third symbol, the check character (104 + 33) mod 103 = 34.
            app.Dogrula(string.Concat(mod.Skip(12).Take(6)) == "131123",
                "Sağlama karakteri (34) deseni hatalı: " + string.Concat(mod.Skip(12).Take(6)));
            // Defterdeki bir kalem barkodu: genişlik metin uzunluğuyla uyuşmalı.
            var kalem = Bul(app, "kabul_kalem", new Kosul { ["parca_tanimi"] = "Römork çamurluğu" });
            // Any barcode text from the seed item is encoded here.
            var m2 = Barkod.Moduller(kalem.Metin("barkod"));
            // Each character, the start symbol and the check symbol take 11 modules and the stop
            // pattern takes 13. A 10-character barcode therefore gives 11 × 12 + 13 = 145; the
            // check holds only if every character is one Code B symbol.
            app.Dogrula(m2.Sum() == 11 * (kalem.Metin("barkod").Length + 2) + 13, "Barkod uzunluğu metinle uyuşmuyor");
            // Tehlikeli atık: yıldızlı kod tehlikeli, beyan yılı binlik ayraçsız yazılır, depolama süresi hesaplanır.
            var atikci = Bul(app, "cari", new Kosul { ["kisa_ad"] = "Nilüfer Atık" });
            // Code, quantity, today's dates and "depoda" are given; the hazardous flag and
            // declaration year are not.
            long aid = app.Kaydet("atik", new Kayit { ["atik_kodu"] = "k110504", ["miktar_kg"] = 90,
                ["olusma_tarihi"] = Tr.Bugun(), ["depo_giris_tarihi"] = Tr.Bugun(), ["durum"] = "depoda" }, null, null, Sessiz);
            var a = app.Bul("atik", aid);
            // Both the stored value and its display through Goster must equal the plain
            // invariant-culture year, with no thousands separator in the shown text.
            app.Dogrula(a.Tam("tehlikeli") == 1 && a.Metin("beyan_yili") == Saat.Bugun.Year.ToString(CultureInfo.InvariantCulture)
                        && app.Goster("atik", "beyan_yili", a["beyan_yili"]) == Saat.Bugun.Year.ToString(CultureInfo.InvariantCulture),
                "Yıldızlı kod tehlikeli sayılmalı; beyan yılı binlik ayraçsız yazılmalı (bulunan " + app.Goster("atik", "beyan_yili", a["beyan_yili"]) + ")");
            // Latest storage date must be today plus 180 days, computed by the same Tr.TarihEkle
            // helper.
            app.Dogrula(a.Metin("son_depolama_tarihi") == Tr.TarihEkle(Tr.Bugun(), 180, "day"),
                "Son depolama tarihi azami süreyle (180 gün) hesaplanmalı");
            // Eksiksiz teslim belgesi olmadan (MoTAT no yok) teslim edilemez.
            string msg = HataBekle(() => app.Kaydet("atik", new Kayit { ["durum"] = "teslim_edildi", ["alici_cari_id"] = atikci.Id, ["cikis_tarihi"] = Tr.Bugun() }, aid, null, Sessiz),
                "MoTAT belge no olmadan tehlikeli atık teslim edilmemeliydi");
            // The returned Hata message must contain "MoTAT" in that exact case.
            app.Dogrula(msg.Contains("MoTAT", StringComparison.Ordinal), "Hata eksik MoTAT belge no'yu belirtmeli: " + msg);
            // Same delivery as the rejected attempt, with only the MoTAT document number added.
            app.Kaydet("atik", new Kayit { ["durum"] = "teslim_edildi", ["alici_cari_id"] = atikci.Id,
                ["cikis_tarihi"] = Tr.Bugun(), ["motat_belge_no"] = "MT-TEST-1" }, aid, null, Sessiz);
            // Re-read confirms the delivered status was actually persisted.
            app.Dogrula(app.Bul("atik", aid).Metin("durum") == "teslim_edildi", "Eksiksiz teslim kaydedilmeli");
        });
    }

    /// <summary>Test verisi her zaman var olmalı; yoksa nedeniyle birlikte çöksün.</summary>
    private static Kayit Bul(Uygulama app, string v, Kosul kosul)
        => app.Listele(v, kosul, "id ASC", 1).FirstOrDefault()
           ?? throw new InvalidOperationException("Demo kaydı bulunamadı: " + v + " " + kosul);

    /// <summary>`Hata` fırlatması beklenir; normal dönerse test başarısız.</summary>
    private static string HataBekle(Action fn, string mesaj)
    {
        // Only Hata is caught and its message returned; any other exception type from fn
        // propagates and fails the test.
        try { fn(); }
        catch (Hata e) { return e.Message; }
        // Reached only when fn returned normally; the thrown message is the caller's description
        // of what should have been refused.
        throw new InvalidOperationException(mesaj);
    }

    /// <summary>
    /// Absolute difference strictly below tol; a difference exactly equal to tol fails. Example:
    /// Yakin(42.4628, 42.463, 0.001) gives 0.0002 &lt; 0.001, which is true.
    /// </summary>
    private static bool Yakin(decimal a, decimal b, decimal tol) => Math.Abs(a - b) < tol;
}
