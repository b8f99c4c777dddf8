/*
 * Renders the line terminal page and handles its barcode, start and save actions. Ciz works out
 * the line and batch from the page parameters and shortcut id, then builds one of two views: a
 * card list of the line's batches, or a single batch screen with start, barcode loading, the
 * hanger table and a value form. Every action calls BarkodYukle, Baslat or Kaydet, which write
 * through app. On success each calls the local Git callback, which rewrites the page parameters
 * and refreshes the page. Controls that write data are built only when the current identity holds
 * the "parti"/"yaz" permission.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using Button = System.Windows.Controls.Button;

namespace KaplamaHanePro;

/// <summary>
/// Hat terminali: üstte hat seçimi, altında o hattın bugünkü parti kartları.
/// Bir partiye girildiğinde başlatma, barkodla yükleme, askı listesi, değer girişi ve bitirme ekranı gösterilir.
/// Operatörün parti yazma izni yoksa ekran salt okunurdur.
/// </summary>
public static class HatTerminaliSayfasi
{
    /// <summary>
    /// Ids written into page parameters use invariant formatting, so they read back as plain digits
    /// whatever the UI culture.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>İşlem türüne göre forma eklenen alanlar.</summary>
    private static readonly Dictionary<string, string[]> TurAlanlari = new()
    {
        ["toz_boya"] = ["toz_baslangic_kg", "toz_eklenen_kg", "toz_bitis_kg", "firin_sicaklik_c", "kur_suresi_dk"],
        ["sicak_daldirma_galvaniz"] = ["giris_kg_tartim", "cikis_kg_tartim", "kazan_sicaklik_c", "daldirma_suresi_dk"],
        ["isil_islem"] = ["program_adi", "proses_sicaklik_c", "bekleme_suresi_dk"],
        ["eloksal"] = ["program_adi", "akim_yogunlugu", "bekleme_suresi_dk"],
    };

    /// <summary>
    /// These keys are appended after the type-specific ones, so the form shows type fields first.
    /// Any key that the "parti" entity has no field for is dropped when the form is built.
    /// </summary>
    private static readonly string[] Ortak = ["aski_sayisi", "personel_sayisi", "gaz_m3", "elektrik_kwh", "notlar"];

    /// <summary>
    /// Returns an empty-state card when no line can be resolved. Otherwise it returns page content
    /// whose subtitle is the line name.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // Hat listesi — iki durumda da gereklidir (üst çubuk için); boşsa orası uyarır.
        var hatlar = Kh.Hatlar(app);
        // A missing or non-numeric parameter becomes 0, which means "not chosen" for both line and
        // batch.
        long hatId = Cevir.SayisalMi(Kh.Metin(b.Al("hat"))) ? Cevir.Tam(Kh.Metin(b.Al("hat"))) : 0;
        long pid = Cevir.SayisalMi(Kh.Metin(b.Al("parti"))) ? Cevir.Tam(Kh.Metin(b.Al("parti"))) : 0;

        // Kısayoldan gelenler: "parti" = parti kimliği; "ekipman" = hat.
        string v = Kh.Metin(b.Al("v"));
        // A shortcut id overrides the query parameter, but only when b.Id is a long.
        if (v == "parti" && b.Id is long partiId) pid = partiId;
        else if (v == "ekipman" && b.Id is long hatKimlik) hatId = hatKimlik;

        Kayit? parti = pid > 0 ? app.Bul("parti", pid) : null;
        // The batch decides the line, so a batch link opens on its own line whatever "hat" said.
        if (parti is not null) hatId = parti.Tam("ekipman_id");
        if (hatId == 0 || hatlar.All(h => h.Id != hatId)) hatId = Kh.VarsayilanHat(app, hatlar);
        if (hatId == 0)
            return Ui.Kart(Ui.Bos("Tanımlı üretim hattı yok.", "fabrika"));

        // hatId is non-zero here and came from hatlar or from the default, so the lookup is
        // assumed to succeed.
        Kayit hat = app.Bul("ekipman", hatId)!;
        if (parti?.Tam("ekipman_id") != hatId) parti = null; // başka hattan bayat kısayol — listeye düş

        // Read once per render. Start, barcode loading and the value form are built only when it
        // is true.
        bool duzenleyebilir = app.Kimlik.Izin("parti", "yaz");

        // Clears every parameter, keeps only the current line and optionally a batch. Passing null
        // returns to the batch list.
        void Git(long? hedefParti)
        {
            b.Parametreler.Clear();
            b.Parametreler["hat"] = hatId.ToString(Inv);
            if (hedefParti.HasValue) b.Parametreler["parti"] = hedefParti.Value.ToString(Inv);
            b.Yenile();
        }

        // Hat seçimi üstte, her ekranda kalır.
        var hatSecim = Ui.Secim(null, hatlar.Select(h => new SecimOgesi(h.Id.ToString(Inv), h.Ad)),
            hatId.ToString(Inv), "Seçiniz…", false, null);
        hatSecim.Width = 320;
        hatSecim.Degisti += (_, _) =>
        {
            // A non-numeric selection converts to 0, which the next check ignores.
            long secili = Cevir.Tam(hatSecim.SeciliDeger);
            if (secili == 0 || secili == hatId) return; // temizleme (programatik) ya da aynı hat: sayfayı yenileme
            b.Parametreler.Clear();
            b.Parametreler["hat"] = secili.ToString(Inv);
            b.Yenile();
        };
        var ust = Ui.Dikey(16,
            Ui.Kart(KhArayuz.Satir(Ui.Yazi("Hat", false, 13, true), hatSecim)));

        // List view: no valid batch for this line.
        if (parti is null)
        {
            // Hat listesi: bugüne kadar planlanmış açık partiler ve bugünün kaliteye giden/tamamlanan partileri.
            var partiler = app.Listele("parti",
                new Kosul { ["ekipman_id"] = hatId, ["durum"] = (object)new[] { "planlandi", "islemde" }, ["plan_tarihi <="] = ":bugun" }, "plan_tarihi ASC, sira ASC", 40)
                .Concat(app.Listele("parti",
                    new Kosul { ["ekipman_id"] = hatId, ["durum"] = (object)new[] { "kalite_bekliyor", "tamamlandi" }, ["plan_tarihi"] = ":bugun" }, "sira ASC", 40))
                .ToList();
            // Two queries of at most 40 rows each are joined, so up to 80 cards appear. Open
            // batches planned on any day up to today come first, by date then sequence. Today's
            // quality-pending and completed batches follow.
            if (partiler.Count == 0)
            {
                ust.Children.Add(Ui.Kart(Ui.Bos("Bu hatta bugün için parti yok.", "katman",
                    Ui.Buton("Parti planı", "ikincil", "takvim",
                        () => Gezgin.Sayfa("parti-plani", new { hat = hatId })))));
                return new SayfaIcerigi(ust) { AltBaslik = hat.Metin("ad") };
            }

            // Each card opens its own batch through Git.
            ust.Children.Add(Ui.Izgara(partiler.Select(p => PartiKarti(p, () => Git(p.Id))).ToList(), 3, 14, 260));
            // The date suffix is added only when there are cards; the empty view above shows just
            // the line name.
            return new SayfaIcerigi(ust) { AltBaslik = hat.Metin("ad") + " · " + Tr.TarihBicim(Tr.Bugun()) };
        }

        // Parti ekranı — başlat/yükle/bitir.
        long pid2 = parti.Id;
        string durum = parti.Metin("durum");
        var kalemler = app.Kalemler("parti", pid2);
        // Items with a non-empty "yuklendi" count as scanned. The count feeds the "x / total"
        // barcode card title.
        int okutulan = kalemler.Count(k => !k.Bos("yuklendi"));

        var bilgi = Ui.Dikey(8,
            Ui.Yatay(10, Ui.Yazi(parti.Metin("parti_no"), false, 20, true), parti.Metin("islem_turu") == "toz_boya" ? KhArayuz.RalRozet(parti["ral_kodu"]) : Ui.Yazi(Kh.Islem.GetValueOrDefault(parti.Metin("islem_turu"), string.Empty)), KhArayuz.PartiDurumRozeti(durum)),
            Ui.Yazi($"{Tr.SayiBicim(parti["toplam_adet"], 0)} adet · {Tr.SayiBicim(parti["toplam_m2"], 1)} m² · {Tr.SayiBicim(parti["toplam_kg"], 0)} kg{(parti.Tam("aski_sayisi") == 0 ? "" : " · " + parti.Tam("aski_sayisi") + " askı")}", true, 13, false, true));
        // The powder row needs both a powder process and a material id. A missing material record
        // shows an empty name and zero stock.
        if (parti.Metin("islem_turu") == "toz_boya" && !parti.Bos("malzeme_id"))
        {
            var toz = app.Bul("malzeme", parti.Tam("malzeme_id"));
            bilgi.Children.Add(Ui.ZenginYazi("Toz: ", (toz?.Metin("malzeme_adi") ?? string.Empty, true),
                " · teorik ihtiyaç " + Tr.SayiBicim(parti["teorik_toz_kg"], 1) + " kg · stok " + Tr.SayiBicim(toz?["stok_miktar"] ?? 0, 1) + " kg"));
        }

        // Başlat yalnızca planlanmış partide ve yazma izniyle görünür.
        bilgi.Children.Add(KhArayuz.Satir(
            durum == "planlandi" & duzenleyebilir ? Ui.Buton("Başlat", "basari", "ileri", () => Baslat(app, parti!, () => Git(pid2))) : null,
            Ui.Buton("Sorun bildir", "tehlike", "uyari", () => Gezgin.YeniKayit("uygunsuzluk", new { parti_id = pid2, asama = "islem" })),
            Ui.Buton("Parti föyü", "hayalet", "yazdir", () => Gezgin.Yazdir("parti", pid2, "parti-foyu")),
            Ui.Buton("Tüm partiler", "hayalet", "geri", () => Git(null))));
        ust.Children.Add(Ui.Kart(bilgi, baslik: hat.Metin("ad")));

        // Barkod okutma: kalemi askıya yüklendi olarak işaretler.
        if (durum is "planlandi" or "islemde" && duzenleyebilir)
        {
            // Only the Enter key and the button below submit the barcode.
            var barkod = Ui.Metin(null, null, "Barkodu okutun (ör. MK-2026-0001-01)");
            barkod.Width = 320;
            barkod.Kutu.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                // The key is marked handled so Enter is not processed further by the control.
                e.Handled = true;
                // The page refreshes only on a successful match, so a failed scan leaves the typed
                // text in place.
                if (BarkodYukle(app, parti!, barkod.Deger)) Git(pid2);
            };
            ust.Children.Add(Ui.Kart(
                KhArayuz.Satir(barkod, Ui.Buton("Yüklendi", "ana", "tik", () =>
                {
                    if (BarkodYukle(app, parti!, barkod.Deger)) Git(pid2);
                })),
                baslik: $"Barkodla yükleme ({okutulan} / {kalemler.Count})"));
        }

        // Askı listesi.
        var satirlar = kalemler.Select(pk =>
        {
            // One lookup per batch item to get barcode, part description and masking.
            var kk = app.Bul("kabul_kalem", pk.Tam("kabul_kalem_id"));
            // Cell order must match the seven columns declared below.
            return new object[] { Ui.Kalin(kk?.Metin("barkod") ?? string.Empty), pk.Metin("musteri"), kk?.Metin("parca_tanimi"), Tr.SayiBicim(pk["adet"], 0), Tr.SayiBicim(pk["m2"], 1), kk is not null && !kk.Bos("maskeleme") ? "Maskeleme" : string.Empty, !pk.Bos("yuklendi") ? Ui.Rozet("Yüklendi", "yesil", true) : Ui.Rozet("Bekliyor", "gri", true) };
        }).ToList();
        ust.Children.Add(Ui.Kart(Ui.Tablo(
            [
                new TabloSutunu("Barkod", false, "Auto", 0, false),
                new TabloSutunu("Müşteri", false, "1.2*", 0, false),
                new TabloSutunu("Parça", false, "2*", 0, false),
                new TabloSutunu("Adet", true, "Auto", 0, false),
                new TabloSutunu("m²", true, "Auto", 0, false),
                new TabloSutunu("Not", false, "Auto", 0, false),
                new TabloSutunu("Yükleme", false, "Auto", 0, false),
            ], satirlar, bos: "Kalem yok"),
            baslik: "Askı listesi"));

        // Bitir / değer girişi: tipe göre dinamik alanlar.
        if (durum is "islemde" or "planlandi" or "kalite_bekliyor" && duzenleyebilir)
        {
            // The form is also offered for planned and quality-pending batches, so values can be
            // saved outside processing. Only "islemde" gets the finish button.
            var t = app.Varlik("parti");
            // An unknown process type yields only the common fields.
            var alanAnahtarlari = (TurAlanlari.TryGetValue(parti.Metin("islem_turu"), out var ek) ? ek : []).Concat(Ortak);
            var kontroller = alanAnahtarlari.Select(a =>
            {
                var al = t.Alan(a);
                // Null entries for keys without a field are removed by OfType.
                return al is null ? null : Ui.AlanGirdisi(app, al, parti[a]);
            }).OfType<AlanKontrolu>().ToList();
            // Only the notes field gets the wide layout.
            var en = Ui.Form([.. kontroller.Select(k => ((UIElement)k.Girdi, k.Anahtar == "notlar" ? AlanGenisligi.Geniş : AlanGenisligi.Normal))]);
            // Saving reopens the same batch; finishing returns to the list.
            var kaydet = Ui.Buton("Kaydet", "ikincil", "kaydet", () => Kaydet(app, parti!, kontroller, false, () => Git(pid2)));
            var bitir = durum == "islemde" ? Ui.Buton("Bitir → kaliteye gönder", "basari", "onay", () => Kaydet(app, parti!, kontroller, true, () => Git(null))) : null;
            ust.Children.Add(Ui.Kart(Ui.Dikey(10, en, KhArayuz.Satir(kaydet, bitir)), "Tartım, sıcaklık ve süre"));
        }

        // This notice appears without the write permission as well.
        if (durum == "kalite_bekliyor")
            ust.Children.Add(Ui.Dikey(8,
                Ui.Uyari("Parti kalite ölçümü bekliyor.", "bilgi"),
                KhArayuz.Satir(Ui.Buton("Ölçüm gir", "ikincil", "olcu", () =>
                {
                    // Refreshes only when a new record was actually created.
                    if (Gezgin.YeniKayit("olcum", new { parti_id = pid2 }).HasValue) Git(pid2);
                }))));

        return new SayfaIcerigi(ust) { AltBaslik = hat.Metin("ad") };
    }

    /// <summary>
    /// Builds a clickable summary card; ac runs on click.
    /// </summary>
    private static UIElement PartiKarti(Kayit p, Action ac)
    {
        // The earlier-day badge appears when the plan day string sorts ordinally before today's
        // string.
        var kart = Ui.Kart(Ui.Dikey(6,
            Ui.Yatay(8, Ui.Rozet(p.Tam("sira").ToString(Inv), "ana", false), Ui.Yazi(p.Metin("parti_no"), false, 15, true)),
            p.Metin("islem_turu") == "toz_boya" ? KhArayuz.RalRozet(p["ral_kodu"]) : Ui.Yazi(Kh.Islem.GetValueOrDefault(p.Metin("islem_turu"), string.Empty)),
            Ui.Yazi($"{Tr.SayiBicim(p["toplam_adet"], 0)} adet · {Tr.SayiBicim(p["toplam_m2"], 1)} m² · {Tr.SayiBicim(p["toplam_kg"], 0)} kg", true, 13, false, true),
            Ui.Yatay(6, KhArayuz.PartiDurumRozeti(p["durum"]),
                string.CompareOrdinal(Kh.Gun(p["plan_tarihi"]), Tr.Bugun()) < 0 ? Ui.Rozet("Önceki gün: " + Tr.TarihBicim(p["plan_tarihi"]), "turuncu", true) : null)));
        Ui.Tiklanabilir(kart, ac, "LineStrongBrush");
        return kart;
    }

    /// <summary>Okunan barkoda göre partideki kalemi yüklendi olarak işaretler; false = barkod bu partide yok.</summary>
    public static bool BarkodYukle(Uygulama app, Kayit parti, string? okunan)
    {
        // Both sides are upper-cased with Turkish rules, so matching ignores case.
        string aranan = Tr.TrBuyuk(Kh.Metin(okunan));
        Kayit? hedef = null;
        // Issues one query per item. The loop does not stop early, so the last matching item wins.
        // An empty input never matches.
        foreach (var pk in app.Kalemler("parti", parti.Id)) // küçük küme (tek parti); tek tek karşılaştırma
            if (Tr.TrBuyuk(app.Db.DegerMetin("SELECT `barkod` FROM `kabul_kalem` WHERE `id` = ?", pk.Tam("kabul_kalem_id")) ?? string.Empty) is var b && aranan.Length > 0 && b == aranan)
                hedef = pk;
        if (hedef is not null)
        {
            // Only the "yuklendi" flag is written on the batch item.
            app.Kaydet("parti_kalem", new Kayit { ["yuklendi"] = 1 }, hedef.Id, null, new KaydetSecenek { Sessiz = true, Denetim = false });
            app.Bildir("basari", aranan + " askıya yüklendi."); return true;
        }
        // With no match in this batch, the barcode is searched across all items to tell "in
        // another batch" from "unknown". Empty input skips the query.
        var baska = aranan.Length > 0 ? app.Db.Satir("SELECT `id`, `kalem_durum` FROM `kabul_kalem` WHERE `barkod` = ?", aranan) : null;
        // A status with no label in KalemDurum is shown raw.
        app.Bildir("uyari", aranan + (baska is not null ? " bu partide yok (kalem durumu: " + Kh.KalemDurum.GetValueOrDefault(baska.Metin("kalem_durum"), baska.Metin("kalem_durum")) + "). Parti planını kontrol edin." : " barkodu bulunamadı."));
        return false;
    }

    /// <summary>
    /// The status is re-read from the database inside Dene, so a stale screen cannot start a batch
    /// that has already moved on. A thrown Hata or any failure makes Dene return false, and then no
    /// notice, broadcast or refresh happens.
    /// </summary>
    private static void Baslat(Uygulama app, Kayit parti, Action git)
    {
        if (!KayitIslemleri.Dene(app, () =>
        {
            if (app.Bul("parti", parti.Id)!.Metin("durum") != "planlandi")
                throw new Hata("Yalnızca planlanmış parti başlatılabilir.");
            app.Kaydet("parti", new Kayit
            {
                ["durum"] = "islemde",
                ["baslangic"] = Tr.Simdi(),
                ["operator"] = Kh.KullaniciId(app),
            }, parti.Id);
        })) return;
        // The batch number comes from the record loaded before starting.
        app.Bildir("basari", parti.Metin("parti_no") + " başlatıldı.");
        KayitIslemleri.Duyur("parti", parti.Id);
        git();
    }

    private static void Kaydet(Uygulama app, Kayit parti, List<AlanKontrolu> kontroller, bool bitir, Action git)
    {
        var veri = new Kayit();
        // Every control is copied, including empty ones, so saving can also clear stored values.
        foreach (var k in kontroller) veri[k.Anahtar] = k.Deger;
        // Read back after saving so the checks below see values this form does not set, such as
        // "toz_sapma_yuzde" and "cinko_alim_yuzde".
        Kayit? guncel = null;
        if (!KayitIslemleri.Dene(app, () =>
        {
            if (bitir)
            {
                // Finishing requires "islemde" in the stored record, not on screen.
                if (app.Bul("parti", parti.Id)!.Metin("durum") != "islemde")
                    throw new Hata("Partiyi bitirmeden önce başlatın.");
                // The status change and end time go into the same save as the entered values.
                veri["durum"] = "kalite_bekliyor";
                veri["bitis"] = Tr.Simdi();
            }
            app.Kaydet("parti", veri, parti.Id);
            guncel = app.Bul("parti", parti.Id);
        }) || guncel is null) return;
        KayitIslemleri.Duyur("parti", parti.Id);
        // The zinc check runs only when an exit weight above zero is stored. Example: an uptake of
        // 2.5 triggers the warning.
        if (bitir)
        {
            app.Bildir("basari", guncel.Metin("parti_no") + " bitti; kalite ölçümü bekliyor.");
            // The default threshold is 15. Example: a deviation of -18.2 has an absolute value of
            // 18.2, which is above 15, so the warning is shown.
            var esik = app.SektorAyarOndalik("toz_sapma_esik", 15);
            if (guncel["toz_sapma_yuzde"] is not null && Math.Abs(guncel.Ondalik("toz_sapma_yuzde")) > esik)
                app.Bildir("uyari", $"Toz tüketimi teorik değerden %{Tr.SayiBicim(guncel["toz_sapma_yuzde"], 1)} saptı; tabanca ayarı ve geri kazanımı kontrol edin.");
            // Galvaniz: çinko alımı %3–%12 dışındaysa tartımlar kontrol edilmeli.
            if (guncel["cinko_alim_yuzde"] is not null && guncel.Ondalik("cikis_kg_tartim") > 0
                && (guncel.Ondalik("cinko_alim_yuzde") < 3 || guncel.Ondalik("cinko_alim_yuzde") > 12))
                app.Bildir("uyari", $"Çinko alımı %{Tr.SayiBicim(guncel["cinko_alim_yuzde"], 1)}; tartımları kontrol edin.");
        }
        else app.Bildir("basari", "Değerler kaydedildi.");
        // Reached only after a successful save, whether or not the batch was finished.
        git();
    }
}
