/*
 * Renders workshop paperwork onto a BelgeYazici: a receipt slip, an operator batch sheet, a
 * quality certificate, a dispatch note preview and barcode labels. Each public method takes the
 * record being printed and the Uygulama. It looks up related records through app.Bul and
 * app.Kalemler, then writes headers, tables, notes and signature blocks in call order, which is
 * also their order on the page. Free-text values go through K, numbers and dates through the Tr
 * helpers. Only Sertifika switches label language, through its local ha function.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Belge;
using CY.Veri;

namespace KaplamaHanePro;

/// <summary>
/// Atölye belgeleri: kabul fişi, parti föyü, sertifika (TR/EN), sevk irsaliyesi
/// taslağı ve barkod etiketleri.
/// </summary>
public static class KhBelgeler
{
    /// <summary>
    /// Used wherever a plain integer (row number, hanger count, reading count) is turned into text,
    /// so the digits never depend on the current culture.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Boş satırları eler.</summary>
    public static KutuIcerigi Kutu(string baslik, params string[] satirlar)
        => new(baslik, satirlar.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray());

    /// <summary>
    /// Turns null into an empty string before escaping, so a missing related record (cari?.Metin on
    /// a null cari) prints as an empty cell instead of failing.
    /// </summary>
    static string K(string? s) => BelgeBicim.Kacis(s ?? string.Empty);

    // ================= Kabul fişi =================

    public static void KabulFisi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // Both lookups use ids stored on the receipt record; cari may be null, and every later use
        // of it goes through ?. to allow for that.
        var cari = app.Bul("cari", kayit.Tam("cari_id"));
        var kalemler = app.Kalemler("kabul", kayit.Id);
        // Net weight is gross minus tare, clamped at zero: gross 1250 and tare 400 give 850, while
        // tare larger than gross gives 0.
        var net = Math.Max(0m, kayit.Ondalik("kantar_brut_kg") - kayit.Ondalik("kantar_dara_kg"));

        // The right-hand table drops every pair whose value is null, which removes the "Kantar
        // net" row when net is zero. A priority other than normal, acil or ekspres leaves an empty
        // label before the "·" and the deadline.
        b.IkiSutun(
            sol => sol.Kutu("Müşteri", k => k.TanimTablosu(new (string, string)[]
            {
                ("Ünvan", K(cari?.Metin("unvan"))),
                ("Telefon", Tr.TelefonBicim(cari?.Metin("telefon"))),
                ("Müşteri irsaliye no", K(kayit.Metin("musteri_irsaliye_no"))),
                ("e-İrsaliye ETTN", K(kayit.Metin("irsaliye_ettn")))
            })),
            sag => sag.Kutu("Kabul", k => k.TanimTablosu(new (string, string?)[]
            {
                ("Kabul no", $"**{K(kayit.Metin("kabul_no"))}**"),
                ("Kabul zamanı", Tr.TarihSaatBicim(kayit["kabul_tarihi"])),
                ("Öncelik / termin", $"{ (kayit.Metin("oncelik") == "normal" ? "Normal" : kayit.Metin("oncelik") == "acil" ? "Acil" : kayit.Metin("oncelik") == "ekspres" ? "Ekspres" : "") } · {Tr.TarihBicim(kayit["termin_tarihi"])}"),
                ("Teslim eden / plaka", K($"{kayit.Metin("teslim_eden")} {kayit.Metin("plaka")}".Trim())),
                ("Kantar net", net > 0 ? $"{Tr.SayiBicim(net, 0)} kg" : null)
            }.Where(x => x.Item2 != null).ToArray())));

        // Only the piece count is summed here; the kg and m² totals in the footer come from the
        // header fields kalem_toplam_kg and toplam_m2.
        long adet = 0;
        var satirlar = new List<IReadOnlyList<string>>();
        foreach (var a in kalemler)
        {
            adet += a.Tam("adet");
            // Damage is a comma-separated code list; empty entries are dropped and each code is
            // mapped through Kh.Hasar, with unknown codes printed as-is. For "a,,b" two entries
            // remain, and an empty list prints as "Sağlam".
            var hasar = a.Metin("hasar").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(x => Kh.Hasar.GetValueOrDefault(x, x)).ToList();
            // The service name is looked up only when hizmet_id is set; otherwise the cell starts
            // empty.
            var hizmet = a.Bos("hizmet_id") ? string.Empty : app.GorunumAdi("hizmet", a.Tam("hizmet_id"));
            // The third cell stacks service, RAL code and a masking flag on separate lines. The
            // last cell adds the approval warning only when onay_gerekli is exactly 1.
            satirlar.Add(new[]
            {
                $"**{K(a.Metin("barkod"))}**",
                K(a.Metin("parca_tanimi")),
                $"{K(hizmet)}" + (a.Bos("ral_kodu") ? "" : $"\n{K(a.Metin("ral_kodu"))}") + (!a.Bos("maskeleme") ? "\nmaskeleme" : ""),
                Tr.SayiBicim(a["adet"], 0), Tr.SayiBicim(a["kg"], 1), Tr.SayiBicim(a["m2"], 2),
                (hasar.Count > 0 ? string.Join(", ", hasar) : "Sağlam") + (a.Tam("onay_gerekli") == 1 ? "\n**Onay bekliyor (kapalı hacim)**" : "")
            });
        }
        // sagYasli right-aligns the Adet, Kg and m² columns by index. The total row has one entry
        // per header, with null for the columns left blank.
        b.Tablo(new[] { "Barkod", "Parça", "Hizmet / renk", "Adet", "Kg", "m²", "Hasar / yüzey durumu" }, satirlar,
            sagYasli: [3, 4, 5],
            toplamSatiri: ["**Toplam**", null, null, Tr.SayiBicim(adet, 0), Tr.SayiBicim(kayit["kalem_toplam_kg"], 1), Tr.SayiBicim(kayit["toplam_m2"], 2), null]);

        if (!kayit.Bos("aciklama")) b.Not($"**Not:** {K(kayit.Metin("aciklama"))}");
        // Working hours come from the sector setting, pass through Cevir.Metin and are escaped. An
        // unset setting gives the empty default.
        b.Not($"Yukarıdaki parçalar belirtilen adet ve yüzey durumuyla teslim alınmıştır. Mutabakat adet üzerinden yapılır; kaplama nedeniyle sevk ağırlığı giriş ağırlığından fazla olabilir. Teslim saatleri: {K(Cevir.Metin(app.SektorAyar("calisma_saatleri", string.Empty)))}.");
        b.Imzalar(new Imza("Teslim eden (müşteri)", "Ad soyad / imza"), new Imza("Teslim alan (atölye)", "Ad soyad / imza"));
    }

    // ================= Parti föyü (operatör A4) =================

    public static void PartiFoyu(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // Equipment and material are looked up only when their ids are set; a null result prints
        // as an empty hat name or omits the material part.
        var ekipman = kayit.Bos("ekipman_id") ? null : app.Bul("ekipman", kayit.Tam("ekipman_id"));
        var malzeme = kayit.Bos("malzeme_id") ? null : app.Bul("malzeme", kayit.Tam("malzeme_id"));
        var islem = kayit.Metin("islem_turu");

        // In "Renk / toz" the material name and optional lot are appended after the RAL code, and
        // Trim removes the spaces left when parts are empty. The hanger count is added to "Yük"
        // only when it is non-zero.
        var plan = new List<(string, string)>
        {
            ("Hat", K(ekipman?.Metin("ad"))),
            ("Plan günü / sıra", $"{Tr.TarihBicim(kayit["plan_tarihi"])} · {kayit.Tam("sira")}. parti"),
            ("İşlem", Kh.Islem.GetValueOrDefault(islem, islem) + (!kayit.Bos("yeniden_islem") ? " (yeniden işlem)" : "")),
            ("Renk / toz", K($"{kayit.Metin("ral_kodu")}{(malzeme != null ? $" · {malzeme.Metin("malzeme_adi")}" + (malzeme.Bos("lot_no") ? "" : $" (lot {malzeme.Metin("lot_no")})") : "")}".Trim())),
            ("Yük", $"{Tr.SayiBicim(kayit["toplam_adet"], 0)} adet · {Tr.SayiBicim(kayit["toplam_m2"], 1)} m² · {Tr.SayiBicim(kayit["toplam_kg"], 0)} kg{(kayit.Tam("aski_sayisi") == 0 ? "" : $" · {kayit.Tam("aski_sayisi")} askı")}")
        };
        // The theoretical powder amount is shown only for powder coating batches.
        if (islem == "toz_boya") plan.Add(("Teorik toz", $"{Tr.SayiBicim(kayit["teorik_toz_kg"], 1)} kg"));

        var proses = new List<(string, string)>();
        // Powder coating and hot-dip galvanizing have their own field sets below, so the program
        // or recipe row appears only for other process types.
        if (islem != "toz_boya" && islem != "sicak_daldirma_galvaniz")
            proses.Add(("Program / reçete", K(kayit.Metin("program_adi")) + " "));
        // The process type selects which recorded values are listed. Any value other than the two
        // named types, including an empty one, gets the temperature, dwell time and current
        // density fields.
        proses.AddRange(islem switch
        {
            "toz_boya" =>
            [
                ("Toz başlangıç (kg)", Deger("toz_baslangic_kg")), ("Eklenen toz (kg)", Deger("toz_eklenen_kg")),
                ("Toz bitiş (kg)", Deger("toz_bitis_kg")), ("Fırın sıcaklığı (°C)", Deger("firin_sicaklik_c")),
                ("Kür süresi (dk)", Deger("kur_suresi_dk")),
            ],
            "sicak_daldirma_galvaniz" =>
            [
                ("Giriş tartımı (kg)", Deger("giris_kg_tartim")), ("Çıkış tartımı (kg)", Deger("cikis_kg_tartim")),
                ("Kazan sıcaklığı (°C)", Deger("kazan_sicaklik_c")), ("Daldırma süresi (dk)", Deger("daldirma_suresi_dk")),
            ],
            _ =>
            [
                ("Proses sıcaklığı (°C)", Deger("proses_sicaklik_c")),
                ("Bekleme süresi (dk)", Deger("bekleme_suresi_dk")),
                ("Akım yoğunluğu (A/dm²)", Deger("akim_yogunlugu")),
            ],
        });
        // These two rows are added for every process type, after the type-specific fields.
        proses.Add(("Ön işlem kontrolü", "□ Yağ alma  □ Durulama  □ Kurutma"));
        proses.Add(("Başlangıç / bitiş", $"{Tr.TarihSaatBicim(kayit["baslangic"])} – {Tr.TarihSaatBicim(kayit["bitis"])}"));

        // Local function declared after its first use, which C# allows. It returns a single space
        // for a null or empty field, leaving the cell blank; otherwise it formats the number
        // through Tr.SayiKisa with 2 as the digit argument.
        string Deger(string a) => Cevir.NullVeyaBos(kayit[a]) ? " " : Tr.SayiKisa(kayit[a], 2);

        b.IkiSutun(
            sol => sol.Kutu("Plan", k => k.TanimTablosu(plan)),
            sag => sag.Kutu("Proses kaydı", k => k.TanimTablosu(proses)));

        var satirlar = new List<IReadOnlyList<string>>();
        var sira = 0;
        // Each batch line points to a receipt line through kabul_kalem_id. Barcode and part text
        // come from that receipt line, and hanger data comes from the part card linked to it.
        foreach (var a in app.Kalemler("parti", kayit.Id))
        {
            var ka = app.Bul("kabul_kalem", a.Tam("kabul_kalem_id"));
            var kart = ka != null && !ka.Bos("parca_karti_id") ? app.Bul("parca_karti", ka.Tam("parca_karti_id")) : null;
            // Zero when the receipt line or its part card is missing, which selects the "—" branch
            // in the hanger column.
            var askiBasina = kart?.Tam("aski_basina_adet") ?? 0;
            // Rows are numbered from 1 through the pre-increment. Hangers needed is the piece
            // count divided by pieces per hanger, rounded up: 25 pieces at 6 per hanger give
            // ceil(4.17) = 5. Masking instructions are shortened to 80 characters through
            // Tr.Kisalt.
            satirlar.Add(new[]
            {
                (++sira).ToString(Inv),
                $"**{K(ka?.Metin("barkod"))}**",
                K(a.Metin("musteri")),
                K(ka?.Metin("parca_tanimi")) + (kart != null && !kart.Bos("maskeleme_talimati") ? $"\n{K(Tr.Kisalt(kart.Metin("maskeleme_talimati"), 80))}" : ""),
                Tr.SayiBicim(a["adet"], 0),
                askiBasina <= 0 ? "—" : ((long)Math.Ceiling(a.Tam("adet") / (decimal)askiBasina)).ToString(Inv),
                Tr.SayiBicim(a["m2"], 1),
                Tr.SayiBicim(a["kg"], 0),
                a.Bos("yuklendi") ? "□" : "Yüklendi"
            });
        }
        b.Tablo(new[] { "#", "Barkod", "Müşteri", "Parça / askılama notu", "Adet", "Askı", "m²", "kg", "Yüklendi" },
            satirlar, sagYasli: [4, 5, 6, 7]);

        b.Imzalar(new Imza("Operatör", "Ad soyad / imza"), new Imza("Hat şefi / kalite", "Ad soyad / imza"));
    }

    // ================= Sertifika 2.1 / 2.2 / 3.1 =================

    public static void Sertifika(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        // "en" prints English labels, "tr_en" prints both, and any other value prints Turkish.
        var dil = kayit.Metin("dil");

        // With dil "tr_en", ha("Tarih", "Date") returns "Tarih / Date".
        string ha(string tr, string en) => dil switch { "en" => en, "tr_en" => $"{tr} / {en}", _ => tr };

        // An unrecognized certificate type gives an empty string, so the heading ends with "EN
        // 10204" and no type number.
        var tip = kayit.Metin("sertifika_tipi") switch { "tip_21" => "2.1", "tip_22" => "2.2", "tip_31" => "3.1", _ => string.Empty };
        var kabul = app.Bul("kabul", kayit.Tam("kabul_id"));
        var cari = app.Bul("cari", kayit.Tam("cari_id"));
        var sevk = kayit.Bos("sevk_id") ? null : app.Bul("sevk", kayit.Tam("sevk_id"));

        // Onaylı sertifikada kayıtlı ölçüm listesi, taslakta kabulün sertifika ölçümleri kullanılır.
        var onayli = kayit.Metin("durum") == "onaylandi";
        // An approved certificate lists the measurement ids stored in olcum_listesi and skips any
        // id that no longer resolves. A draft takes the receipt's certificate measurements from
        // Kh.SertifikaOlcumleri. A draft with no receipt keeps an empty list.
        var olcumler = new List<Kayit>();
        if (onayli)
            foreach (var id in Kh.OlcumIdleri(kayit["olcum_listesi"]))
            {
                var o = app.Bul("olcum", id);
                if (o != null) olcumler.Add(o);
            }
        else if (kabul != null)
            olcumler = Kh.SertifikaOlcumleri(app, kabul.Id);

        // The watermark and warning note are written before the heading, so they come first on
        // draft output.
        if (!onayli) { b.Filigran = "TASLAK"; b.Not("**TASLAK — onaylanmadan geçerli değildir. / DRAFT — not valid until approved.**"); }
        b.Paragraf($"**{ha("Kalite Sertifikası", "Inspection Certificate")} · EN 10204 {tip}**", boyut: 13);

        b.IkiSutun(
            sol => sol.Kutu(ha("Müşteri", "Customer"), k => k.TanimTablosu(new (string, string)[]
            {
                (ha("Ünvan", "Name"), K(cari?.Metin("unvan"))),
                (ha("Sipariş no", "Order no"), K(kayit.Metin("musteri_siparis_no"))),
                (ha("Müşteri irsaliyesi", "Customer delivery note"), K(kabul?.Metin("musteri_irsaliye_no")))
            })),
            sag => sag.Kutu(ha("Belge", "Document"), k => k.TanimTablosu(new (string, string)[]
            {
                (ha("Sertifika no", "Certificate no"), $"**{K(kayit.Metin("sertifika_no"))}**"),
                (ha("Tarih", "Date"), Tr.TarihBicim(kayit["duzenleme_tarihi"])),
                (ha("Kabul no", "Receipt no"), K(kabul?.Metin("kabul_no"))),
                (ha("Sevk irsaliyesi", "Dispatch note"), K(sevk?.Metin("sevk_no")) + (sevk != null && !sevk.Bos("e_irsaliye_no") ? $" · {K(sevk.Metin("e_irsaliye_no"))}" : ""))
            })));

        b.Kutu(ha("Beyan", "Declaration"), K(kayit.Metin("standart_beyani")));

        // A missing receipt gives an empty part table instead of a lookup by a null id.
        var parcalar = (kabul == null ? [] : app.Kalemler("kabul", kabul.Id)).Select(r => (IReadOnlyList<string>)new[]
        {
            K(r.Metin("barkod")), K(r.Metin("parca_tanimi")),
            r.Bos("hizmet_id") ? string.Empty : K(app.GorunumAdi("hizmet", r.Tam("hizmet_id"))),
            K(r.Metin("ral_kodu")),
            Tr.SayiBicim(r["adet"], 0), Tr.SayiBicim(r["kg"], 1)
        }).ToList();
        b.Tablo(new[] { ha("Barkod", "Item"), ha("Parça", "Part"), ha("İşlem", "Process"), "RAL", ha("Adet", "Qty"), "kg" }, parcalar, sagYasli: [4, 5]);

        var olcumSatirlari = new List<IReadOnlyList<string>>();
        foreach (var o in olcumler)
        {
            var cihaz = !o.Bos("cihaz_id") ? app.Bul("ekipman", o.Tam("cihaz_id")) : null;
            // When an average minimum limit exists it prints as "≥ avg / local" (the local part is
            // optional). Otherwise the target range prints: min 60 and max 80 give "60–80", only
            // max 80 gives "–80", and neither gives an empty cell.
            var sinir = o["ortalama_min_sinir"] != null
                ? $"≥ {Tr.SayiKisa(o["ortalama_min_sinir"], 4)}" + (o["yerel_min_sinir"] != null ? $" / {Tr.SayiKisa(o["yerel_min_sinir"], 4)}" : "")
                : $"{(o["hedef_min"] != null ? Tr.SayiKisa(o["hedef_min"], 4) : "")}{(o["hedef_max"] != null ? $"–{Tr.SayiKisa(o["hedef_max"], 4)}" : "")}".Trim();
            // Any result code outside the three known ones prints as "—".
            var sonuc = o.Metin("sonuc") switch { "uygun" => "Uygun / Pass", "sartli_uygun" => "Şartlı uygun", "uygun_degil" => "Uygun değil / Fail", _ => "—" };
            olcumSatirlari.Add(new[]
            {
                K(o.Metin("olcum_no")),
                $"{Kh.OlcumTuru.GetValueOrDefault(o.Metin("olcum_turu"), o.Metin("olcum_turu"))}\n{Kh.Standart.GetValueOrDefault(o.Metin("standart"), o.Metin("standart"))}",
                o.Tam("okuma_sayisi").ToString(Inv), Tr.SayiBicim(o["ortalama"], 1), $"{Tr.SayiBicim(o["en_dusuk"], 1)} / {Tr.SayiBicim(o["en_yuksek"], 1)}",
                sinir, $"**{sonuc}**",
                cihaz != null ? K($"{cihaz.Metin("ad")}" + (cihaz.Bos("seri_no") ? "" : $" ({cihaz.Metin("seri_no")})")) + (!cihaz.Bos("son_kalibrasyon") ? $"\nKal. {Tr.TarihBicim(cihaz["son_kalibrasyon"])}" : "") : "—"
            });
        }
        // The placeholder row has eight cells, one per header column, so an empty measurement list
        // still renders a well-formed table.
        if (olcumSatirlari.Count == 0)
            olcumSatirlari.Add(new[] { ha("Ölçüm kaydı yok", "No test records"), null, null, null, null, null, null, null });

        b.Tablo(new[] { ha("Ölçüm", "Test"), ha("Tür / standart", "Type / standard"), "n", ha("Ortalama", "Mean"), ha("En düşük / en yüksek", "Min / max"), ha("Sınır", "Limit"), ha("Sonuç", "Result"), ha("Cihaz", "Instrument") },
            olcumSatirlari, sagYasli: [2, 3, 4]);

        // A stored approver id is shown as that user's name. An approved certificate with no
        // approver shows "Yönetici", and a draft shows nothing.
        var onaylayan = !kayit.Bos("onaylayan") ? app.KullaniciAdi(kayit.Tam("onaylayan")) : onayli ? "Yönetici" : string.Empty;
        var kod = kayit.Bos("dogrulama_kodu") ? "—" : kayit.Metin("dogrulama_kodu");
        b.IkiSutun(
            sol => sol.Kutu(ha("Onay", "Approval"), k => k.TanimTablosu(new (string, string)[]
            {
                (ha("Onaylayan", "Approved by"), K(onaylayan)),
                (ha("Onay zamanı", "Approved at"), Tr.TarihSaatBicim(kayit["onay_zamani"]))
            })),
            sag => sag.Kutu(ha("Doğrulama", "Verification"), k =>
            {
                // An unset verification code prints as "—" in large type.
                k.Paragraf($"**{kod}**", boyut: 20);
                k.Paragraf(ha("Sertifika no ve bu kodu atölyemize sorarak ya da doğrulama ekranında kayıtlarla karşılaştırabilirsiniz.", "Verify this code together with the certificate number against our records."), gri: true);
            }));

        // The second signature is labelled with the company name setting, or left empty when that
        // setting is null.
        b.Imzalar(new Imza(ha("Kalite sorumlusu", "Quality manager"), ha("İmza / kaşe", "Signature / stamp")),
                  new Imza(app.Ayar("firma_adi") ?? string.Empty));
    }

    // ================= Sevk irsaliyesi (taslak) =================

    public static void SevkIrsaliyesi(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var cari = app.Bul("cari", kayit.Tam("cari_id"));
        // Kutu drops null and blank lines, so a missing VKN, customer or exit weight simply
        // removes that line. Trimming spaces and slashes turns an empty district with il "Bursa"
        // into "Bursa", and empty values for both into an empty line.
        b.Kutular(
            Kutu("Alıcı", $"**{K(cari?.Metin("unvan"))}**",
                cari == null || cari.Bos("vkn_tckn") ? null : $"VKN/TCKN: {cari.Metin("vkn_tckn")}" + (cari.Bos("vergi_dairesi") ? "" : $" · {K(cari.Metin("vergi_dairesi"))} V.D."),
                K(cari?.Metin("adres")), cari == null ? null : K($"{cari.Metin("ilce")} / {cari.Metin("il")}".Trim(' ', '/'))),
            Kutu("Sevk",
                $"Sevk no: **{K(kayit.Metin("sevk_no"))}**",
                $"Sevk zamanı: {Tr.TarihSaatBicim(kayit["sevk_tarihi"])}",
                kayit.Bos("e_irsaliye_no") ? "e-İrsaliye no: (entegratörde düzenlenecek)" : $"e-İrsaliye no: {K(kayit.Metin("e_irsaliye_no"))}",
                $"Plaka / şoför: {K($"{kayit.Metin("plaka")} · {kayit.Metin("sofor")}".Trim(' ', '·'))}",
                kayit.Ondalik("cikis_kantar_kg") > 0 ? $"Çıkış kantarı: {Tr.SayiBicim(kayit["cikis_kantar_kg"], 0)} kg" : null));

        var satirlar = new List<IReadOnlyList<string>>();
        long adet = 0;
        var sira = 0;
        // Dispatch lines carry their own description, piece count and kg. Only the barcode is
        // taken from the linked receipt line.
        foreach (var s in app.Kalemler("sevk", kayit.Id))
        {
            var ka = app.Bul("kabul_kalem", s.Tam("kabul_kalem_id"));
            // As on the receipt slip, only the piece count is summed; the kg total comes from
            // kalem_toplam_kg on the dispatch record.
            adet += s.Tam("adet");
            // Status shows "İşlenmeden iade" only for the "iade" state; every other state prints
            // as processed.
            satirlar.Add(new[]
            {
                (++sira).ToString(Inv), $"**{K(ka?.Metin("barkod"))}**", K(s.Metin("aciklama")),
                s.Metin("islem_durumu") == "iade" ? "İşlenmeden iade" : "İşlenmiş",
                Tr.SayiBicim(s["adet"], 0), Tr.SayiBicim(s["kg"], 1)
            });
        }
        // Here the total label sits in the second column because the first holds row numbers.
        b.Tablo(new[] { "#", "Barkod", "Mal / hizmet açıklaması", "Durum", "Adet", "Kg" }, satirlar, sagYasli: [4, 5],
            toplamSatiri: [null, "**Toplam**", null, null, Tr.SayiBicim(adet, 0), Tr.SayiBicim(kayit["kalem_toplam_kg"], 1)]);
        if (!kayit.Bos("aciklama")) b.Not($"**Not:** {K(kayit.Metin("aciklama"))}");
        b.Not("Bu belge sevk irsaliyesi ön izlemesidir; resmi e-İrsaliye entegratörünüzde düzenlenir. Kaplama nedeniyle sevk ağırlığı giriş ağırlığından fazla olabilir; mutabakat adet üzerinden yapılır.");
        // Without a recorded receiver, the receiving signature keeps the blank name and signature
        // prompt.
        b.Imzalar(new Imza("Teslim eden", app.Ayar("firma_adi")), new Imza("Teslim alan", kayit.Bos("teslim_alan") ? "Ad soyad / imza" : kayit.Metin("teslim_alan")));
    }

    // ================= Barkod etiketi =================

    public static void BarkodEtiketleri(BelgeYazici b, Kayit kayit, Uygulama app)
    {
        var cari = app.Bul("cari", kayit.Tam("cari_id"));
        var kalemler = app.Kalemler("kabul", kayit.Id);
        // A receipt without lines produces only this note and no labels.
        if (kalemler.Count == 0) { b.Not("Bu kabulde kalem yok."); return; }
        // Labels are laid out two per row: five lines give pairs (0,1), (2,3) and (4, none), and
        // the last right column stays empty.
        for (var i = 0; i < kalemler.Count; i += 2)
        {
            var sol = kalemler[i];
            var sag = i + 1 < kalemler.Count ? kalemler[i + 1] : null;
            // Captures cari, kayit and app from the method, so every label shows the same customer
            // short name and the receipt's deadline.
            void Kart(BelgeIcerigi k, Kayit r)
            {
                var hizmet = r.Bos("hizmet_id") ? string.Empty : app.GorunumAdi("hizmet", r.Tam("hizmet_id"));
                k.Kutu(Kh.CariKisaAd(cari), e =>
                {
                    // The barcode text is drawn as an SVG and then repeated below it as bold,
                    // centered text.
                    e.Svg(Barkod.Svg(r.Metin("barkod"), 1.4, 46), 46);
                    e.Paragraf($"**{K(r.Metin("barkod"))}**", hiza: Hiza.Orta, boyut: 12);
                    e.TanimTablosu(new (string, string)[]
                    {
                        ("Parça", K(r.Metin("parca_tanimi"))),
                        ("Adet / kg", $"{Tr.SayiBicim(r["adet"], 0)} adet · {Tr.SayiBicim(r["kg"], 1)} kg"),
                        ("İşlem", K($"{hizmet} {r.Metin("ral_kodu")}".Trim())),
                        ("Termin", Tr.TarihBicim(kayit["termin_tarihi"]))
                    });
                });
            }
            b.IkiSutun(s => Kart(s, sol), s => { if (sag != null) Kart(s, sag); });
        }
        // Written once, after all label rows.
        b.Not("Etiketi parçaya ya da askı kartına yapıştırın. Hat terminalinde barkod okutulunca kalem askıya yüklendi olarak işaretlenir.");
    }
}
