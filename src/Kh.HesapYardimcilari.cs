/*
 * Shared helpers for a coating shop: text, number and date normalisation, role checks, RAL colour
 * lookups, surface-area estimation, price lookup, line pricing, due dates and per-customer
 * database totals. KabulHesapla is the central path. It fills each line's missing kg, m² and metre
 * from the part card, then from M2Hesapla. It then picks a price unit and collects warnings, sums
 * quantities per service and unit, and asks FiyatBul for the best tier price before applying RAL,
 * priority and difficulty surcharges. Termin relies on IsGunuEkle, which skips Sundays. Bellek
 * hands lists between callers through the lock-guarded BellekDeposu dictionary, each stored list
 * being taken once.
 */
namespace KaplamaHanePro;

using System.Globalization;
using System.Text.RegularExpressions;
using CY.Veri;

/// <summary>Ortak sabit tablolar ve hesap yardımcıları.</summary>
public static partial class Kh
{
    /// <summary>
    /// Halves round away from zero, so 2.345 at 2 places gives 2.35 rather than the banker's 2.34.
    /// Every amount, area and quantity in this class is rounded this way.
    /// </summary>
    public static decimal Yuvarla(decimal x, int basamak) => Math.Round(x, basamak, MidpointRounding.AwayFromZero);

    /// <summary>Tarih metninin ilk 10 karakteri (yyyy-MM-dd).</summary>
    public static string Gun(object s)
    {
        // Values carrying a time part are cut to their first ten characters. Shorter text comes
        // back unchanged, so an empty value yields an empty string, which callers treat as "no
        // date".
        string m = Cevir.Metin(s);
        return m.Length < 10 ? m : m.Substring(0, 10);
    }

    /// <summary>
    /// Null becomes an empty string; anything else is converted and trimmed.
    /// </summary>
    public static string Metin(object x) => x != null ? Cevir.Metin(x).Trim() : string.Empty;

    /// <summary>Sayıyı ya da Türkçe/İngilizce yazılmış sayı metnini ondalığa çevirir; çözülemezse 0.</summary>
    public static decimal Sayi(object x)
    {
        // Numeric types skip text parsing entirely, so separator rules below never apply to them.
        if (x is decimal or double or float or int or long) return Cevir.Ondalik(x);
        // Plain and non-breaking spaces are removed first, so "1 234,5" parses like "1234,5".
        string s = Metin(x).Replace(" ", string.Empty).Replace("\u00A0", string.Empty);
        if (s.Length == 0) return 0m;
        // With a comma present, whichever separator comes last is the decimal mark: "1.234,5"
        // drops dots and becomes "1234.5", while "1,234.5" drops commas. Without a comma the text
        // is left as is, so "1.234" reads as 1.234.
        if (s.Contains(',')) s = s.LastIndexOf('.') > s.LastIndexOf(',') ? s.Replace(",", string.Empty) : s.Replace(".", string.Empty).Replace(',', '.');
        // Text that still isn't numeric yields 0 instead of throwing.
        return Cevir.SayisalMi(s) ? Cevir.Ondalik(s) : 0m;
    }

    /// <summary>
    /// With no signed-in user this returns true, so every Rol check also passes.
    /// </summary>
    public static bool Yonetici(Uygulama app) => app.Kimlik.Kullanici == null || app.Kimlik.Yonetici;

    public static bool Rol(Uygulama app, params string[] roller) => Yonetici(app) || roller.Contains(app.Kimlik.Rol);

    /// <summary>
    /// Roles "ofis" and "kabul_sevk" see prices, while only "ofis" (or an administrator) sees costs
    /// in MaliyetGorur.
    /// </summary>
    public static bool FiyatGorur(Uygulama app) => Rol(app, "ofis", "kabul_sevk");

    public static bool MaliyetGorur(Uygulama app) => Rol(app, "ofis");

    /// <summary>
    /// Null when nobody is signed in.
    /// </summary>
    public static long? KullaniciId(Uygulama app) => app.Kimlik.Kullanici?.Id;

    /// <summary>Değer verilirse saklar; verilmezse saklananı alıp siler (yoksa boş liste).</summary>
    public static List<long> Bellek(string anahtar, List<long> deger = null)
    {
        // One lock over the shared dictionary serialises both storing and taking.
        lock (BellekDeposu)
        {
            if (deger != null)
            {
                BellekDeposu[anahtar] = deger;
                return deger;
            }
            // Removing on read makes each stored list readable only once. A second read, or an
            // unknown key, gets a fresh empty list.
            if (!BellekDeposu.Remove(anahtar, out var c)) c = new List<long>();
            return c;
        }
    }

    /// <summary>SQL için "?,?,…" yer tutucu dizisi.</summary>
    public static string Yer(int adet) => string.Join(",", Enumerable.Repeat("?", adet));

    /// <summary>a tarihinden b tarihine (yoksa bugüne) geçen gün sayısı.</summary>
    public static int GunSay(object a, object b = null)
    {
        // An empty start date gives 0 days at once.
        string bas = Gun(a);
        if (bas.Length == 0) return 0;
        DateTime? d1 = Tr.TarihCoz(bas);
        // A missing end date means today.
        DateTime? d2 = Tr.TarihCoz(Cevir.Bos(b) ? Tr.Bugun() : Gun(b));
        // Both dates are cut to midnight, so the result is whole days, e.g. day 5 minus day 2
        // gives 3; it is negative when b precedes a. It is 0 if either date fails to parse.
        return d1.HasValue && d2.HasValue ? (int)Math.Round((d2.Value.Date - d1.Value.Date).TotalDays, MidpointRounding.AwayFromZero) : 0;
    }

    /// <summary>Tarihe iş günü ekler; pazar günleri sayılmaz.</summary>
    public static string IsGunuEkle(string tarih, int gun)
    {
        // An empty or unparseable date falls back to today, and a Sunday start is moved to Monday
        // before counting.
        DateTime d = (Tr.TarihCoz(Gun(tarih)) ?? Saat.Bugun).Date;
        while (d.DayOfWeek == DayOfWeek.Sunday) d = d.AddDays(1);
        // Only non-Sunday days advance i. Starting on Saturday with gun 1, Sunday is passed over
        // and Monday is returned; gun 0 returns the start itself.
        for (int i = 0; i < gun;)
        {
            d = d.AddDays(1);
            if (d.DayOfWeek != DayOfWeek.Sunday) i++;
        }
        return d.ToString("yyyy-MM-dd", Inv);
    }

    public static string AyEkle(object tarih, long ay)
    {
        // Null for a missing date or a non-positive month count.
        if (Cevir.Bos(tarih) || ay <= 0) return null;
        string s = Tr.TarihEkle(Gun(tarih), (int)ay, "month");
        // An empty result from Tr.TarihEkle is reported as null.
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>
    /// Returns the fallback when the record is null or the field holds null, so hizmet's zinc
    /// pickup falls back to its own default.
    /// </summary>
    static decimal Ond(Kayit k, string alan, decimal yoksa = 0m) => k != null && k[alan] != null ? k.Ondalik(alan) : yoksa;

    static long Tam(Kayit k, string alan) => k != null ? k.Tam(alan) : 0L;

    static string Mt(Kayit k, string alan) => k != null ? k.Metin(alan) : string.Empty;

    /// <summary>Esas RAL renk kodu → 4 haneli kod (ör. "RAL 9005 / …" → "9005").</summary>
    public static string RalKod4(object ral)
    {
        // Takes the first run of four digits anywhere in the text, so "RAL 90051" gives "9005";
        // text with no such run gives null.
        var m = Regex.Match(Cevir.Metin(ral), @"(\d{4})");
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>RAL'i tutarlı yazıma getirir (boşluk standardı).</summary>
    public static string RalNorm(object ral)
    {
        // Uppercases through Tr.TrBuyuk, drops any leading "RAL" prefix and collapses whitespace,
        // then re-adds a single "RAL " prefix: "ral  9005 " becomes "RAL 9005". Empty input stays
        // empty.
        string s = Tr.TrBuyuk(Cevir.Metin(ral).Trim());
        s = Regex.Replace(s, @"^RAL\s*", string.Empty);
        s = Regex.Replace(s, @"\s+", " ");
        return s.Length > 0 ? "RAL " + s : string.Empty;
    }

    /// <summary>RAL koduna karşılık gelen renk (hex); bilinmiyorsa null.</summary>
    public static string RalHex(object ral)
    {
        string kod = RalKod4(ral);
        // Null when no four-digit code exists or RalRenk has no entry for it.
        return kod != null && RalRenk.TryGetValue(kod, out string hex) ? hex : null;
    }

    /// <summary>Renk açıklığı (CIE L*, 0–100): malzemede kayıtlıysa o, yoksa RAL renginden; renk bilinmiyorsa 50.</summary>
    public static decimal RalAciklik(object ral, Kayit malzeme = null)
    {
        // Standard sRGB decoding of a 0–255 channel to linear light.
        static double Lin(int c)
        {
            double v = c / 255d;
            return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }
        // A lightness stored on the material record takes precedence over anything computed from
        // the colour.
        if (malzeme != null && !Cevir.NullVeyaBos(malzeme["renk_acikligi"])) return malzeme.Ondalik("renk_acikligi");
        string hex = RalHex(ral);
        // Offsets 1, 3 and 5 skip the first character of the hex text. The local function is
        // declared before the null check but only called after it.
        int Hx(int i) => int.Parse(hex.Substring(i, 2), NumberStyles.HexNumber, Inv);
        if (hex == null) return 50m;
        // Relative luminance from linear RGB, then CIE L*: 116·∛Y − 16 above 0.008856, else
        // 903.3·Y. White gives Y = 1 and L* = 100.
        double y = 0.2126 * Lin(Hx(1)) + 0.7152 * Lin(Hx(3)) + 0.0722 * Lin(Hx(5));
        return Yuvarla((decimal)(y > 0.008856 ? 116d * Math.Pow(y, 1d / 3d) - 16d : 903.3 * y), 1);
    }

    /// <summary>Otomatik atama bilgisi: RAL'e göre toz stoğu bul (koda tam uyanlar; müşterinin emaneti, sonra stoğu çok olan öncelikli).</summary>
    public static long? TozBul(Uygulama app, object ral, long cariId = 0)
    {
        // An empty or blank RAL gives no match at all.
        var hedef = RalNorm(ral);
        if (hedef.Length == 0) return null;
        (long Id, decimal Skor)? en = null;
        foreach (var t in app.Db.Satirlar("SELECT `id`, `ral_kodu`, `emanet_cari_id`, `stok_miktar` FROM `malzeme` WHERE `tur` = 'toz_boya' AND `aktif` = 1"))
        {
            string kod = RalKod4(t["ral_kodu"]);
            // Only the four-digit codes are compared, so differently written finishes of the same
            // code all qualify.
            if (kod == null || kod != RalKod4(hedef)) continue;
            long e = t.Tam("emanet_cari_id");
            if (e != 0 && e != cariId) continue; // başkasının emanet malzemesi
            // Own consignment stock gets a 1,000,000 bonus: 5 units of the customer's own stock
            // (1,000,005) beat 800 units of free stock. Among equals the first row read wins. With
            // cariId 0 only non-consignment stock qualifies.
            decimal skor = (e != 0 && e == cariId ? 1_000_000m : 0) + t.Ondalik("stok_miktar");
            if (!en.HasValue || skor > en.Value.Skor) en = (t.Id, skor);
        }
        return en?.Id;
    }

    /// <summary>m² hesabı: profilde metre × çevre; sacda kg + cins + kalınlık → 2·kg/(yoğunluk·kalınlık).</summary>
    public static decimal M2Hesapla(string cins, decimal kg, decimal kalinlikMm, decimal metre, decimal cevreMm)
    {
        // The profile path is tried first: metres × perimeter in mm / 1000 gives m², e.g. 12 m ×
        // 250 mm = 3 m².
        if (cevreMm > 0 && metre > 0) return Yuvarla(metre * cevreMm / 1000m, 3);
        if (kalinlikMm > 0 && kg > 0)
        {
            // An unknown material kind falls back to a density of 7.85. With kg and mm,
            // kg/(density·mm) is one face in m², and the factor 2 doubles it: 78.5 kg of 2 mm
            // steel gives 2·78.5/15.7 = 10 m².
            decimal yog = Yogunluk.TryGetValue(cins, out decimal y) ? y : 7.85m;
            return Yuvarla(2m * kg / (yog * kalinlikMm), 3);
        }
        // Neither path is usable; KabulHesapla warns when such a line is priced by m².
        return 0m;
    }

    /// <summary>RAL grubuna göre birim fiyat artış yüzdesi — sektor_ayar'dan, yoksa varsayılanlar.</summary>
    public static decimal RalZam(Uygulama app, string grup) => grup switch
    {
        "ozel" => app.SektorAyarOndalik("ral_zam_ozel", 10m),
        "metalik" => app.SektorAyarOndalik("ral_zam_metalik", 20m),
        "dokulu" => app.SektorAyarOndalik("ral_zam_dokulu", 10m),
        _ => 0m,
    };

    /// <summary>Müşteri fiyat listesi → genel liste → parça kartı özel fiyatı. Eşleşme: kalemin RAL grubuna uyan satır > "hepsi"; sonra en yüksek uygun kademe.</summary>
    public static FiyatSonucu FiyatBul(Uygulama app, long cariId, long hizmetId, string birim, string ralGrubu, decimal miktar, string tarih, Kayit parca = null)
    {
        // Without a service no list rows exist, so only the part-card price can apply.
        var satirlar = hizmetId != 0
            ? app.Db.Satirlar("SELECT * FROM `hizmet_fiyat` WHERE `hizmet_id` = ? AND `birim` = ?", hizmetId, birim)
            : new List<Kayit>();
        // An empty RAL group is matched as "standart".
        string rgHedef = string.IsNullOrEmpty(ralGrubu) ? "standart" : ralGrubu;
        (Kayit Satir, decimal Kademe, int Uyum, string RalGrubu)? Tara(long? cid)
        {
            (Kayit Satir, decimal Kademe, int Uyum, string RalGrubu)? enIyi = null;
            foreach (var f in satirlar)
            {
                // With a customer id only that customer's rows count; with null only general rows
                // (cari_id 0) count.
                if (cid != null ? f.Tam("cari_id") != cid.Value : f.Tam("cari_id") != 0) continue;
                // Validity bounds compare yyyy-MM-dd strings ordinally and include both ends; an
                // empty bound leaves that side open.
                bool tarihUyar = (f.Metin("gecerlilik_baslangic").Length == 0 || string.CompareOrdinal(Gun(f["gecerlilik_baslangic"]), tarih) <= 0)
                    && (f.Metin("gecerlilik_bitis").Length == 0 || string.CompareOrdinal(Gun(f["gecerlilik_bitis"]), tarih) >= 0);
                if (!tarihUyar) continue;
                string rg = f.Metin("ral_grubu"); if (rg.Length == 0) rg = "hepsi";
                if (rg != "hepsi" && rg != rgHedef) continue;
                decimal kademe = f.Ondalik("min_miktar");
                // A tier qualifies only if its minimum does not exceed the total quantity.
                if (kademe > miktar) continue;
                int uyum = rg == "hepsi" ? 0 : 1;
                // An exact group match beats "hepsi" whatever the tier, and within one level the
                // higher minimum wins. For 150 units with rows hepsi/0, hepsi/100 and standart/0,
                // standart/0 is chosen.
                if (enIyi == null || uyum > enIyi.Value.Uyum || uyum == enIyi.Value.Uyum && kademe > enIyi.Value.Kademe)
                    enIyi = (f, kademe, uyum, rg);
            }
            return enIyi;
        }

        // Customer rows are tried first; general rows only when none fit.
        var en = cariId != 0 ? Tara(cariId) : null;
        string kaynak = "Müşteri fiyatı";
        if (en == null) { en = Tara(null); kaynak = "Genel liste"; }
        if (en != null)
        {
            var f = en.Value.Satir;
            // The last flag marks a generic "hepsi" row, which later lets KabulHesapla add the RAL
            // surcharge.
            return new FiyatSonucu(f.Ondalik("birim_fiyat"), kaynak, en.Value.RalGrubu == "hepsi", en.Value.Kademe);
        }
        // The part-card price is used only when no list row fits and its unit equals the requested
        // one.
        if (parca != null && parca.Ondalik("ozel_birim_fiyat") > 0 && parca.Metin("ozel_fiyat_birimi") == birim)
            return new FiyatSonucu(parca.Ondalik("ozel_birim_fiyat"), "Parça kartı fiyatı", false, 0);
        // A zero price with this source label signals that the price must be entered by hand.
        return new FiyatSonucu(0, "Fiyat bulunamadı", false, 0);
    }

    /// <summary>
    /// Kabul kalemlerinin miktar, fiyat ve tutarlarını kaydetmeden hesaplar; fiyat kademesi için aynı hizmet ve birimdeki
    /// kalemlerin miktarları toplanır.
    /// </summary>
    public static List<KalemHesap> KabulHesapla(Uygulama app, Kayit kabul, IReadOnlyList<Kayit> satirlar)
    {
        string tarih = Gun(kabul["kabul_tarihi"]);
        // A missing acceptance date prices against today's list.
        if (tarih.Length == 0) tarih = Tr.Bugun();
        long cariId = kabul.Tam("cari_id");
        string oncelik = kabul.MetinVeyaNull("oncelik") ?? "normal";
        var ara = new List<KalemAra>();
        foreach (var satir in satirlar)
        {
            var hizmet = !Cevir.Bos(satir["hizmet_id"]) ? app.Bul("hizmet", satir.Tam("hizmet_id")) : null;
            var parca = !Cevir.Bos(satir["parca_karti_id"]) ? app.Bul("parca_karti", satir.Tam("parca_karti_id")) : null;
            // Negative piece counts are clamped to 0.
            long adet = Math.Max(0, satir.Tam("adet"));
            decimal kg = satir.Ondalik("kg");
            // A zero thickness or perimeter on the line is taken from the part card instead.
            decimal m2 = satir.Ondalik("m2"), metre = satir.Ondalik("metre"),
                kalinlik = satir.Ondalik("kalinlik_mm") is 0 ? Ond(parca, "kalinlik_mm") : satir.Ondalik("kalinlik_mm"),
                cevre = satir.Ondalik("cevre_mm") is 0 ? Ond(parca, "cevre_mm") : satir.Ondalik("cevre_mm");
            // Material kind falls back from line to part card to "celik".
            string cins = satir.Metin("malzeme_cinsi"); if (cins.Length == 0) cins = Mt(parca, "malzeme_cinsi"); if (cins.Length == 0) cins = "celik";
            var uy = new List<string>();
            if (parca != null) // eksik miktarları parça kartındaki birim kg/m²/metre değerlerinden tamamla
            {
                decimal bKg = parca.Ondalik("birim_kg"), bM2 = parca.Ondalik("birim_m2"), bMt = parca.Ondalik("birim_metre");
                // This runs before kg is filled, so only a kg entered on the line scales m² by
                // weight: 50 kg with birim_kg 5 and birim_m2 0.4 gives 4 m². Otherwise pieces ×
                // unit m² is used.
                if (m2 <= 0 && bM2 > 0) m2 = kg > 0 && bKg > 0 ? kg / bKg * bM2 : adet * bM2;
                if (kg <= 0 && bKg > 0) kg = adet * bKg;
                if (metre <= 0 && bMt > 0) metre = adet * bMt;
            }
            // Computed only if both the line and the part card left m² at zero.
            if (m2 <= 0) m2 = M2Hesapla(cins, kg, kalinlik, metre, cevre); // m² hâlâ yoksa kg/kalınlık ya da metre/çevreden hesap
            string fb = satir.Metin("fiyat_birimi"); if (fb.Length == 0) fb = Mt(hizmet, "fiyat_birimi"); if (fb.Length == 0) fb = "kg";
            // A unit missing from FiyatBirim is forced to kg.
            if (!FiyatBirim.ContainsKey(fb)) fb = "kg";
            string islemTuru = Mt(hizmet, "islem_turu");
            bool cikisKg = Mt(hizmet, "fatura_agirligi") == "cikis_kg";
            decimal cinkoAlim = Ond(hizmet, "varsayilan_cinko_alim_yuzde", 6m);
            // Outgoing-weight billing adds the zinc pickup: 100 kg at 6% bills 106 kg.
            decimal miktar = fb switch
            {
                "m2" => m2,
                "adet" => adet,
                "metre" => metre,
                _ => cikisKg ? kg * (1m + cinkoAlim / 100m) : kg,
            };
            if (fb == "kg" && cikisKg && kg > 0)
                uy.Add($"Tutar tahmini çıkış ağırlığıyla (çinko alımı %{Tr.SayiKisa(cinkoAlim, 4)}) hesaplandı; sevkte gerçek çıkış tartımı kullanılır.");
            if (fb == "m2" && m2 <= 0 && adet > 0)
                uy.Add("m² hesaplanamadı: sac kalınlığı ve kg ya da profil çevresi ve metre girin (veya parça kartı seçin).");
            // Damage flags are a comma list with "0" entries dropped.
            var hasar = satir.Metin("hasar").Split(',', StringSplitOptions.RemoveEmptyEntries).Where(x => x != "0").ToList();
            bool onay = false;
            if (islemTuru == "sicak_daldirma_galvaniz")
            {
                // A closed volume flagged on the line, or on a part card without a vent hole,
                // marks the line as needing approval.
                if (hasar.Contains("kapali_hacim") || parca != null && parca.Tam("kapali_hacim") == 1 && parca.Tam("havalandirma_deligi_var") == 0)
                {
                    onay = true; uy.Add("Kapalı hacimli parça: havalandırma deliği açılmadan galvanize alınamaz (patlama riski). Kalem \"onay bekliyor\" durumunda kalır.");
                }
                if (parca != null && parca.Ondalik("boy_mm") > 0)
                {
                    var ekip = !Cevir.Bos(hizmet?["ekipman_id"]) ? app.Bul("ekipman", hizmet.Tam("ekipman_id")) : null;
                    // The warning fires once the part is within 100 mm of the bath limit: a 6950
                    // mm part in a 7000 mm bath exceeds 6900.
                    if (ekip != null && ekip.Ondalik("max_boy_mm") > 0 && parca.Ondalik("boy_mm") > ekip.Ondalik("max_boy_mm") - 100)
                        uy.Add("Parça boyu kazan boyunu aşıyor; çift daldırma gerekir (çift daldırma ücretini ek tutar olarak ekleyin).");
                }
            }
            if (islemTuru is "sicak_daldirma_galvaniz" or "eloksal" && hasar.Any(x => x is "eski_boyali" or "yagli"))
                uy.Add("Eski boya / yağ işaretli: işlemden önce kumlama ya da söküm hizmeti önerilir.");
            ara.Add(new KalemAra { Satir = satir, Hizmet = hizmet, Parca = parca, Adet = adet, Kg = kg, M2 = m2, Metre = metre, Birim = fb, Miktar = miktar, Uyarilar = uy, Onay = onay });
        }
        var ton = new Dictionary<string, decimal>(StringComparer.Ordinal);
        // Quantities are summed per service id and unit, so two 60 kg lines of one service reach a
        // 100 kg tier together.
        foreach (var a in ara) { string ak = a.Satir.Tam("hizmet_id").ToString(Inv) + "|" + a.Birim; ton[ak] = (ton.TryGetValue(ak, out var v) ? v : 0m) + a.Miktar; }
        var sonuc = new List<KalemHesap>();
        foreach (var a in ara)
        {
            var satir = a.Satir; var hizmet = a.Hizmet;
            string ralGrubu = satir.MetinVeyaNull("ral_grubu") ?? "standart";
            var fiyat = FiyatBul(app, cariId, satir.Tam("hizmet_id"), a.Birim, ralGrubu, ton[satir.Tam("hizmet_id").ToString(Inv) + "|" + a.Birim], tarih, a.Parca);
            decimal elle = satir.Ondalik("birim_fiyat");
            // A manual price within 0.005 of the list price is treated as the list price, not as
            // an override.
            bool elleSaglandi = elle > 0 && Math.Abs(elle - fiyat.Fiyat) > 0.005m;
            var bf = elle > 0 ? elle : fiyat.Fiyat;
            // The RAL surcharge applies only to list prices from a "hepsi" row; rows priced for
            // the specific group and manual overrides get none.
            decimal zam = !elleSaglandi && fiyat.Hepsi ? RalZam(app, satir.Metin("ral_grubu")) : 0m;
            decimal acil = Ond(hizmet, "acil_zam_yuzde");
            // Express doubles the urgent percentage.
            decimal oncelikZam = oncelik == "acil" ? acil : oncelik == "ekspres" ? 2m * acil : 0m;
            decimal zorluk = satir.Ondalik("zorluk");
            if (zorluk == 0) zorluk = 1m;
            // Surcharges multiply: price 10, difficulty 1.2, RAL 10% and urgent 20% give
            // 10·1.2·1.1·1.2 = 15.84.
            decimal efektifFiyat = Yuvarla(bf * zorluk * (1 + zam / 100) * (1 + oncelikZam / 100), 2);
            // Masking is a per-piece fee added after the quantity × price product and is not
            // surcharged.
            decimal mas = !Cevir.Bos(satir["maskeleme"]) ? a.Adet * Ond(hizmet, "maskeleme_ucreti_adet") : 0m;
            decimal tutar = Yuvarla(a.Miktar * efektifFiyat, 2) + mas;
            var notlar = new List<string>();
            if (bf <= 0) { notlar.Add("Fiyat girilmeli"); a.Uyarilar.Add("Fiyat listesinde uygun satır yok: birim fiyatı elle girin."); }
            else if (elleSaglandi)
            {
                notlar.Add("Elle fiyat" + (fiyat.Fiyat > 0 ? " (liste: " + Tr.ParaBicim(fiyat.Fiyat, "₺") + ")" : string.Empty));
                // A manual price more than 10% below a non-zero list price adds a warning.
                if (fiyat.Fiyat > 0 && elle < fiyat.Fiyat * 0.9m)
                    a.Uyarilar.Add("Elle girilen fiyat liste fiyatının %10'dan fazla altında (liste: " + Tr.ParaBicim(fiyat.Fiyat, "₺") + ").");
            }
            else notlar.Add(fiyat.Kaynak + (fiyat.Kademe > 0 ? " · kademe ≥ " + Tr.SayiKisa(fiyat.Kademe, 4) + " " + FiyatBirim.GetValueOrDefault(a.Birim, string.Empty) : string.Empty));
            if (zam > 0) notlar.Add(RalGrup.GetValueOrDefault(satir.Metin("ral_grubu"), string.Empty) + " +%" + Tr.SayiKisa(zam, 4));
            if (oncelikZam > 0) notlar.Add((oncelik == "ekspres" ? "Ekspres" : "Acil") + " +%" + Tr.SayiKisa(oncelikZam, 4));
            if (zorluk != 1) notlar.Add("Zorluk ×" + Tr.SayiKisa(zorluk, 2));
            if (mas > 0) notlar.Add("Maskeleme " + Tr.ParaBicim(mas, "₺"));
            // ListeFiyati keeps the unrounded list price, while the other amounts are rounded.
            sonuc.Add(new KalemHesap
            {
                Kg = Yuvarla(a.Kg, 2), M2 = Yuvarla(a.M2, 3), Metre = Yuvarla(a.Metre, 2), FiyatBirimi = a.Birim, Miktar = Yuvarla(a.Miktar, 3), BirimFiyat = Yuvarla(bf, 2), ListeFiyati = fiyat.Fiyat,
                EfektifFiyat = efektifFiyat, MaskelemeTutari = mas, Tutar = Yuvarla(tutar, 2), FiyatNotu = Tr.Kisalt(string.Join(" · ", notlar), 250), OnayGerekli = a.Onay ? 1 : 0, Uyarilar = a.Uyarilar,
            });
        }
        return sonuc;
    }

    /// <summary>Tahmini termin: kalemlerdeki hizmetlerin en uzun standart süresi (tanımsızsa 3 gün); acil 1, ekspres 0 iş günü. Pazar günleri atlanır.</summary>
    public static string Termin(Uygulama app, Kayit kabul, IReadOnlyList<Kayit> satirlar)
    {
        long gun = 0;
        foreach (var satir in satirlar)
        {
            var hizmet = !Cevir.Bos(satir["hizmet_id"]) ? app.Bul("hizmet", satir.Tam("hizmet_id")) : null;
            // A line without a service, or one whose standard duration is null, counts as 3 days,
            // and the longest duration wins.
            gun = Math.Max(gun, hizmet == null || hizmet["standart_sure_gun"] == null ? 3 : hizmet.Tam("standart_sure_gun"));
        }
        // If every duration was 0, 3 days is used.
        if (gun == 0) gun = 3;
        string oncelik = kabul.MetinVeyaNull("oncelik") ?? "normal";
        // Priority overrides the duration: urgent means 1 working day, and express means the same
        // day, moved to Monday if it is a Sunday.
        if (oncelik == "acil") gun = 1;
        else if (oncelik == "ekspres") gun = 0;
        string tarih = Gun(kabul["kabul_tarihi"]);
        return IsGunuEkle(tarih.Length == 0 ? Tr.Bugun() : tarih, (int)gun);
    }

    /// <summary>Müşteri cari bakiyesi (SQL): kesilmiş faturalar − karşılıksız olmayan tahsilatlar.</summary>
    public static decimal CariBakiye(Uygulama app, long cariId)
    {
        // Invoices issued, partly paid or paid, minus collections not marked bounced; a positive
        // result means the customer owes money.
        decimal fat = app.Db.DegerOndalik("SELECT COALESCE(SUM(`genel_toplam`),0) FROM `fatura` WHERE `cari_id` = ? AND `durum` IN ('kesildi','kismi_tahsil','tahsil_edildi')", cariId);
        decimal tah = app.Db.DegerOndalik("SELECT COALESCE(SUM(`tutar`),0) FROM `tahsilat` WHERE `cari_id` = ? AND COALESCE(`durum`,'') != 'karsiliksiz'", cariId);
        return Yuvarla(fat - tah, 2);
    }

    /// <summary>Sevk edilmiş ama faturalanmamış kalemlerin toplamı; haricSevk hariç.</summary>
    public static decimal CariFaturalanmamis(Uygulama app, long cariId, long haricSevk = 0) =>
        Yuvarla(app.Db.DegerOndalik("SELECT COALESCE(SUM(sk.`tutar`),0) FROM `sevk_kalem` sk JOIN `sevk` s ON s.`id` = sk.`sevk_id` WHERE s.`cari_id` = ? AND s.`durum` = 'sevk_edildi' AND COALESCE(sk.`faturalandi`,0) = 0 AND s.`id` != ?", cariId, haricSevk), 2);

    /// <summary>Cari'nin iptal edilmemiş kabullerinde kalan (henüz sevk edilmemiş) adet ve kg toplamı.</summary>
    public static (long Adet, decimal Kg) CariIcerideki(Uygulama app, long cariId)
    {
        var r = app.Db.Satir("SELECT COALESCE(SUM(kk.`kalan_adet`),0) AS a, COALESCE(SUM(kk.`kalan_kg`),0) AS kg FROM `kabul_kalem` kk JOIN `kabul` k ON k.`id` = kk.`kabul_id` WHERE k.`cari_id` = ? AND COALESCE(k.`durum`,'') != 'iptal'", cariId);
        // A missing row is read as zero pieces and zero kg.
        return (r?.Tam("a") ?? 0L, r?.Ondalik("kg") ?? 0m);
    }

    /// <summary>Müşteriye hazır, tıklayınca açılan WhatsApp bağlantısı (otomatik gönderim yok); telefon yoksa null.</summary>
    public static string Whatsapp(string telefon, string mesaj)
    {
        string u = Tr.TelefonUluslararasi(telefon);
        // Null when Tr.TelefonUluslararasi yields nothing; the message is URI-escaped into the
        // text parameter.
        return u.Length > 0 ? "https://wa.me/" + u + "?text=" + Uri.EscapeDataString(mesaj) : null;
    }

    /// <summary>WhatsApp telefonu varsa o, yoksa normal telefon.</summary>
    public static string CariTelefon(Kayit cari) => !cari.Bos("whatsapp_telefon") ? cari.Metin("whatsapp_telefon") : cari.Metin("telefon");

    /// <summary>
    /// A null customer gives an empty name, and an empty short name falls back to the title.
    /// </summary>
    public static string CariKisaAd(Kayit cari) => cari != null ? (cari.Bos("kisa_ad") ? cari.Metin("unvan") : cari.Metin("kisa_ad")) : string.Empty;

    /// <summary>Kabul kalemi parti/sevk/uygunsuzluk kayıtlarından herhangi biriyle ilişkiliyse (düzenleme/silme engeli).</summary>
    public static bool KalemBagli(Uygulama app, long kalemId)
    {
        // Stops at the first of the four tables with a referencing row.
        foreach (string tbl in new[] { "parti_kalem", "sevk_kalem", "uygunsuzluk", "olcum" })
            if (app.Db.DegerTam("SELECT COUNT(*) FROM `" + tbl + "` WHERE `kabul_kalem_id` = ?", kalemId) > 0) return true;
        return false;
    }
}
