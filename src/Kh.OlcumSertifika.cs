/*
 * Keeps material stock and average purchase cost current, turns free-text coating readings into
 * statistics, and checks them against limits that depend on the standard, then controls
 * certificates that bundle the newest measurements of a goods receipt. A measurement save runs
 * OlcumOnce, which validates, calls OlcumDegerlendir, checks the role and links a batch, and then
 * OlcumSonra, which may move the batch forward. A certificate save runs SertifikaOnce, which sets
 * the template and declaration, rules on state changes and gates approval through
 * SertifikaOlcumleri, and then SertifikaSonra, which writes the verification code and locks or
 * unlocks measurements. The measurement `kilitli` flag is shared state: SertifikaSonra sets and
 * clears it, and OlcumOnce and OlcumSilOnce refuse changes while it is set.
 */
global using System;
global using System.Collections.Generic;
global using CY.Arayuz;
global using CY.Belge;
global using CY.Veri;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace KaplamaHanePro;

public static partial class Kh
{
    /// <summary>
    /// Stock is the sum of all movement quantities. Unit cost is the weighted average over 'alis'
    /// movements with a positive cost: 10 at 4 and 30 at 6 give (40+180)/40 = 5.50. If no such
    /// purchase exists, the stored unit cost is left untouched.
    /// </summary>
    public static void MalzemeYenile(Uygulama app, long mid)
    {
        // Non-positive ids return before any database access.
        if (mid <= 0) return;
        var stok = app.Db.DegerOndalik("SELECT COALESCE(SUM(`miktar`),0) FROM `stok_hareket` WHERE `malzeme_id` = ?", mid);
        var alis = app.Db.Satir(@"SELECT COALESCE(SUM(`miktar` * `birim_maliyet`),0) AS t, COALESCE(SUM(`miktar`),0) AS m
FROM `stok_hareket` WHERE `malzeme_id` = ? AND `hareket_turu` = 'alis' AND `birim_maliyet` > 0", mid);
        var yama = new Kayit { ["stok_miktar"] = Yuvarla(stok, 3) };
        if (alis != null && alis.Ondalik("m") > 0) yama["birim_maliyet"] = Yuvarla(alis.Ondalik("t") / alis.Ondalik("m"), 2);
        app.Db.Guncelle("malzeme", yama, mid);
    }

    /// <summary>
    /// Each line or '|' segment is one area, with an optional label before a colon. Numbers are
    /// split on whitespace, ';' or '/', and a comma is read as a decimal point. "Ön: 80 85;90 |
    /// 75/78" gives area "Ön" [80,85,90] and an unlabeled area named "A2" with [75,78].
    /// </summary>
    public static List<OkumaAlani> Okumalar(string? metin)
    {
        var sonuc = new List<OkumaAlani>();
        foreach (var parca in Regex.Split(metin ?? string.Empty, @"\r\n|\r|\n|\|"))
        {
            var s = parca.Trim();
            if (s.Length == 0) continue;
            string? alan = null;
            // The label must be 1–12 non-colon characters. If the first colon comes later than
            // that, the whole segment is read as numbers.
            var m = Regex.Match(s, @"^([^:]{1,12}):(.*)$");
            if (m.Success) { alan = m.Groups[1].Value.Trim(); s = m.Groups[2].Value; }
            var liste = new List<decimal>();
            foreach (var p in Regex.Split(s.Trim(), @"[\s;\/]+"))
            {
                // A trailing dot is trimmed, so "80." counts. Tokens that fail SayisalMi are
                // dropped without error.
                var r = p.Replace(',', '.').TrimEnd('.');
                if (r.Length > 0 && Cevir.SayisalMi(r)) liste.Add(Cevir.Ondalik(r));
            }
            // Segments with no numeric token are skipped, so default names count only the areas
            // that were kept.
            if (liste.Count > 0) sonuc.Add(new OkumaAlani(alan ?? "A" + (sonuc.Count + 1), liste));
        }
        return sonuc;
    }

    /// <summary>
    /// Returns the local and mean minimum thickness in µm for a steel thickness t in mm. A non-cast
    /// t = 3 is not above 3 but is at least 1.5, so it gives (45,55). A cast piece of exactly 6 mm
    /// takes the upper pair (70,80).
    /// </summary>
    public static (int Yerel, int Ortalama) Iso1461(decimal t, bool dokum)
    {
        if (dokum) return t >= 6 ? (70, 80) : (60, 70);
        return t > 6 ? (70, 85) : t > 3 ? (55, 70) : t >= 1.5m ? (45, 55) : (35, 45);
    }

    /// <summary>
    /// A direct line link wins. Otherwise the lowest-id line of the batch is used. A batch with no
    /// lines yields 0 from DegerTam, which is treated as no line.
    /// </summary>
    public static Kayit? OlcumKalem(Uygulama app, Kayit o)
    {
        if (!o.Bos("kabul_kalem_id")) return app.Bul("kabul_kalem", o.Tam("kabul_kalem_id"));
        if (!o.Bos("parti_id"))
        {
            var kk = app.Db.DegerTam("SELECT `kabul_kalem_id` FROM `parti_kalem` WHERE `parti_id` = ? ORDER BY `id` LIMIT 1", o.Tam("parti_id"));
            return kk == 0 ? null : app.Bul("kabul_kalem", kk);
        }
        return null;
    }

    /// <summary>
    /// Fills defaults and statistics on the given record in place and returns that same record.
    /// Defaults come from the service of the resolved line, then the fixed fallbacks ISO_2360 and
    /// kalinlik.
    /// </summary>
    public static Kayit OlcumDegerlendir(Uygulama app, Kayit o)
    {
        var kalem = OlcumKalem(app, o);
        var hizmet = kalem != null && !kalem.Bos("hizmet_id") ? app.Bul("hizmet", kalem.Tam("hizmet_id")) : null;
        if (o.Bos("standart")) o["standart"] = hizmet?.MetinVeyaNull("standart") ?? "ISO_2360";
        if (o.Bos("olcum_turu")) o["olcum_turu"] = hizmet?.MetinVeyaNull("olcum_turu") ?? "kalinlik";
        var standart = o.Metin("standart");
        // The line's target thickness becomes the minimum only for thickness measurements outside
        // ISO 1461, because ISO 1461 takes its limits from steel thickness. Otherwise the
        // service's value is used, which may be null.
        if (Cevir.NullVeyaBos(o["hedef_min"])) o["hedef_min"] = kalem != null && kalem.Ondalik("hedef_kalinlik_um") > 0 && o.Metin("olcum_turu") == "kalinlik" && standart != "ISO_1461"
            ? kalem.Ondalik("hedef_kalinlik_um") : hizmet?["hedef_min"];
        if (Cevir.NullVeyaBos(o["hedef_max"])) o["hedef_max"] = hizmet?["hedef_max"];
        var okumalar = Okumalar(o.Metin("okumalar"));
        var degerler = okumalar.SelectMany(a => a.Degerler).ToList();
        int n = degerler.Count;
        o["okuma_sayisi"] = (long)n;
        // Statistics pool the readings of all areas. The deviation uses n−1 and is set only when
        // there are at least two readings.
        decimal? ortalama = n > 0 ? Yuvarla(degerler.Sum() / n, 2) : null;
        decimal? enDusuk = n > 0 ? degerler.Min() : null;
        decimal? enYuksek = n > 0 ? degerler.Max() : null;
        o["ortalama"] = ortalama; o["en_dusuk"] = enDusuk; o["en_yuksek"] = enYuksek;
        o["std_sapma"] = n > 1 ? Yuvarla((decimal)Math.Sqrt((double)degerler.Sum(x => (x - ortalama!.Value) * (x - ortalama.Value)) / (n - 1)), 2) : null;
        // The limit fields are cleared so limits from an earlier evaluation under another standard
        // do not survive.
        o["yerel_min_sinir"] = null; o["ortalama_min_sinir"] = null;
        decimal? hmin = Cevir.NullVeyaBos(o["hedef_min"]) ? null : o.Ondalik("hedef_min");
        decimal? hmax = Cevir.NullVeyaBos(o["hedef_max"]) ? null : o.Ondalik("hedef_max");
        string? oneri = null;
        var ozet = string.Empty;

        // With no readings no branch runs, so the suggestion stays null and the summary stays
        // empty.
        if (n > 0)
        {
            var ort = ortalama!.Value;
            switch (standart)
            {
                case "ISO_1461": {
                    var celik = o.Ondalik("celik_kalinlik_mm");
                    // Falls back to the line's kalinlik_mm. A value of zero or less ends the
                    // branch with only a message and no suggestion.
                    if (celik == 0) celik = kalem?.Ondalik("kalinlik_mm") ?? 0;
                    if (celik <= 0) { ozet = "ISO 1461 için çelik kalınlığı girilmeli."; break; }
                    o["celik_kalinlik_mm"] = celik;
                    var dokum = !o.Bos("dokum_mu");
                    var (yerel, ortSin) = Iso1461(celik, dokum);
                    o["yerel_min_sinir"] = (decimal)yerel; o["ortalama_min_sinir"] = (decimal)ortSin;
                    // ISO 1461 judges each area's mean as one local thickness, and the stored mean
                    // becomes the mean of those area means. Areas [80,90] and [70] give locals 85
                    // and 70 and a mean of 77.5, where the pooled mean would be 80.
                    var tamOkumalar = okumalar.Select(a => a.Degerler.Sum() / a.Degerler.Count).ToList();
                    var tamOrt = tamOkumalar.Sum() / tamOkumalar.Count;
                    o["ortalama"] = Yuvarla(tamOrt, 2);
                    // Areas with fewer than five readings only add a warning and do not change the
                    // suggestion.
                    int seyrek = okumalar.Count(a => a.Degerler.Count < 5);
                    oneri = tamOkumalar.Min() >= yerel && tamOrt >= ortSin ? "uygun" : "uygun_degil";
                    ozet = $"ISO 1461 · {(dokum ? "döküm" : "çelik")} {Tr.SayiKisa(celik, 2)} mm → yerel ≥ {yerel} µm, ortalama ≥ {ortSin} µm. " +
                        $"Yerel kalınlıklar: {string.Join(" / ", tamOkumalar.Select(y => Tr.SayiKisa(Yuvarla(y, 1), 4)))} µm; " +
                        $"ortalama {Tr.SayiKisa(Yuvarla(tamOrt, 1), 4)} µm." +
                        (seyrek > 0 ? $" Uyarı: {seyrek} referans alanında 5'ten az okuma var." : string.Empty);
                    break;
                }
                case "ISO_7599": {
                    // The class number is the digits of eloksal_sinifi, so "AA20" gives 20. If
                    // there are none, hmin is truncated, or 15 is used. AA20 then requires a mean
                    // of at least 20 and a lowest reading of at least 16.
                    var sinifDigit = Regex.Replace(o.Metin("eloksal_sinifi"), @"\D", string.Empty);
                    var sinifNo = sinifDigit.Length > 0 ? Cevir.Tam(sinifDigit) : 0L;
                    if (sinifNo == 0) sinifNo = (long)(hmin ?? 15);
                    decimal yerSinir = 0.8m;
                    o["yerel_min_sinir"] = Yuvarla(sinifNo * yerSinir, 1);
                    o["ortalama_min_sinir"] = (decimal)sinifNo;
                    oneri = ort >= sinifNo && enDusuk!.Value >= sinifNo * yerSinir ? "uygun" : "uygun_degil";
                    ozet = $"ISO 7599 · AA{sinifNo} → ortalama ≥ {sinifNo} µm, en düşük ≥ {Tr.SayiKisa(sinifNo * yerSinir, 1)} µm.";
                    break;
                }
                case "ISO_6508":
                case "ISO_6507": {
                    // Hardness needs both bounds, and every single reading must lie inside the
                    // inclusive range.
                    if (hmin == null || hmax == null) { ozet = "Sertlik için hedef en az ve en çok değerleri girilmeli."; break; }
                    int aralikDisi = degerler.Count(x => x < hmin || x > hmax);
                    oneri = aralikDisi == 0 ? "uygun" : "uygun_degil";
                    ozet = $"Tüm okumalar {Tr.SayiKisa(hmin, 4)}–{Tr.SayiKisa(hmax, 4)} aralığında olmalı" +
                        (aralikDisi > 0 ? $"; aralık dışı {aralikDisi} okuma." : ".");
                    break;
                }
                case "ISO_2409": {
                    var sinir = app.SektorAyarOndalik("max_yapisma_sinifi", 1);
                    // The highest cross-cut class must not exceed the max_yapisma_sinifi setting,
                    // which is read with 1 as its fallback.
                    oneri = enYuksek!.Value <= sinir ? "uygun" : "uygun_degil";
                    ozet = $"Çapraz kesim sınıfı ≤ {Tr.SayiKisa(sinir, 4)} olmalı.";
                    break;
                }
                case "ISO_2813": {
                    var tol = app.SektorAyarOndalik("parlaklik_tolerans", 5);
                    if (hmin == null) { ozet = "Parlaklık için hedef (en az alanına) girilmeli."; break; }
                    // Gloss compares the mean with hmin ± tolerance and ignores hmax. With hmin 80
                    // and tol 5, a mean of 84 passes and 86 fails.
                    oneri = Math.Abs(ort - hmin.Value) <= tol ? "uygun" : "uygun_degil";
                    ozet = $"Hedef {Tr.SayiKisa(hmin, 4)} GU ± {Tr.SayiKisa(tol, 4)}.";
                    break;
                }
                case "ISO_8501_1":
                // Leaves the suggestion null, so a person must choose the result.
                case "yok":
                    ozet = "Bu standartta otomatik değerlendirme yok; sonucu kalite seçer.";
                    break;
                // Covers ISO_2360 and any standard not named above. With hmin 60, ratio 0.8 and
                // hmax 100, a mean of 70 with a lowest reading of 50 passes (50 ≥ 48). A highest
                // reading of 130, which exceeds 125, turns the pass into sartli_uygun.
                default: {
                    if (hmin == null) { ozet = "Hedef en az kalınlık girilmeli."; break; }
                    var yerelOran = app.SektorAyarOndalik("min_okuma_orani", 0.8m);
                    o["yerel_min_sinir"] = Yuvarla(hmin.Value * yerelOran, 1);
                    o["ortalama_min_sinir"] = hmin.Value;
                    bool uyar = ort >= hmin && enDusuk!.Value >= hmin * yerelOran && (hmax == null || ort <= hmax);
                    oneri = uyar ? "uygun" : "uygun_degil";
                    ozet = $"Ortalama ≥ {Tr.SayiKisa(hmin, 4)}" + (hmax != null ? $" ve ≤ {Tr.SayiKisa(hmax, 4)}" : string.Empty) +
                        $", en düşük ≥ {Tr.SayiKisa(hmin.Value * yerelOran, 1)}.";
                    if (uyar && hmax != null && enYuksek!.Value > hmax * 1.25m)
                    {
                        oneri = "sartli_uygun";
                        ozet += " Aşırı kalınlık: montaj ve tolerans kontrolü yapılmalı.";
                    }
                    break;
                }
            }
        }
        o["sonuc_onerisi"] = oneri;
        o["degerlendirme"] = Tr.Kisalt(ozet, 500);
        o["kalibrasyon_gecmis"] = 0L;
        if (!o.Bos("cihaz_id"))
        {
            var cihaz = app.Bul("ekipman", o.Tam("cihaz_id"));
            // A missing measurement date counts as today. The ordinal comparison orders dates
            // correctly only if Gun yields fixed-width, year-first text.
            var tarih = Gun(o["olcum_tarihi"]);
            if (tarih.Length == 0) tarih = Tr.Bugun();
            if (cihaz != null && !cihaz.Bos("sonraki_kalibrasyon") && string.CompareOrdinal(Gun(cihaz["sonraki_kalibrasyon"]), tarih) < 0)
                o["kalibrasyon_gecmis"] = 1L;
        }
        return o;
    }

    public static Kayit OlcumOnce(Kayit o, Kayit? eski, Uygulama app)
    {
        // Requires a batch or a line, and refuses any edit to a locked record. The old suggestion
        // is captured before re-evaluation overwrites it.
        if (o.Bos("parti_id") && o.Bos("kabul_kalem_id")) throw new Hata("Ölçüm için parti ya da barkodlu kalem seçin.");
        if (eski != null && !eski.Bos("kilitli")) throw new Hata("Bu ölçüm onaylı bir sertifikaya bağlı olduğu için kilitli; değiştirilemez.");
        var eskiOneri = eski?.Metin("sonuc_onerisi") ?? string.Empty;
        o = OlcumDegerlendir(app, o);
        var sonuc = o.Metin("sonuc");
        // The result follows the suggestion when it is empty, or when the user left it equal to
        // the old suggestion. If both were uygun and new readings give uygun_degil, the result
        // becomes uygun_degil, while a manual override is kept.
        if (sonuc.Length == 0 || (eski != null && eski.Metin("sonuc") == eskiOneri && sonuc == eskiOneri))
            o["sonuc"] = o["sonuc_onerisi"];
        // Saving a passing result for a measurement the evaluation rejected requires the kalite
        // role.
        bool onaysiz = o.Metin("sonuc_onerisi") == "uygun_degil" &&
            o.Metin("sonuc") is "uygun" or "sartli_uygun";
        if (onaysiz && !Rol(app, "kalite"))
            throw new Hata("Standart değerlendirmesi \"uygun değil\"; sonucu yalnızca kalite sorumlusu değiştirebilir.");
        if (o.Bos("parti_id") && !o.Bos("kabul_kalem_id"))
        {
            // A line-only measurement is attached to the newest batch of that line in
            // kalite_bekliyor or tamamlandi, or to none.
            var p = app.Db.DegerTam(@"SELECT pk.`parti_id` FROM `parti_kalem` pk JOIN `parti` p ON p.`id` = pk.`parti_id`
WHERE pk.`kabul_kalem_id` = ? AND p.`durum` IN ('kalite_bekliyor','tamamlandi') ORDER BY pk.`parti_id` DESC LIMIT 1", o.Tam("kabul_kalem_id"));
            o["parti_id"] = p != 0 ? p : null;
        }
        // New records start unlocked. Only SertifikaSonra changes the flag later.
        o["kilitli"] = eski != null ? eski.Tam("kilitli") : 0L;
        return o;
    }

    public static void OlcumSonra(Kayit o, Uygulama app)
    {
        // A batch waiting for quality is set to tamamlandi once PartiOlcumDurumu reports uygun.
        // The save uses SessizSecenek.
        if (o.Bos("parti_id")) return;
        var parti = app.Bul("parti", o.Tam("parti_id"));
        if (parti != null && parti.Metin("durum") == "kalite_bekliyor" && PartiOlcumDurumu(app, parti.Id) == "uygun")
            app.Kaydet("parti", new Kayit { ["durum"] = "tamamlandi" }, parti.Id, null, KaydetSecenek.SessizSecenek);
    }

    public static void OlcumSilOnce(Kayit o)
    {
        // Deletion is blocked while an approved certificate holds the lock.
        if (!o.Bos("kilitli")) throw new Hata("Onaylı sertifikaya bağlı ölçüm silinemez.");
    }

    // Kabul fişindeki kalemlerin ve bağlı partilerin, her ölçüm türü için en yeni ölçümleri.
    public static List<Kayit> SertifikaOlcumleri(Uygulama app, long kabulId)
    {
        // Collects the receipt's lines, the quality-state batches that contain them, and the
        // measurements tied to either. Rows come newest first, so TryAdd keeps the newest per key,
        // and sira keeps that first-seen order.
        var kalemIdleri = app.Db.KolonTam("SELECT `id` FROM `kabul_kalem` WHERE `kabul_id` = ?", kabulId);
        // An empty receipt returns early, which also avoids building an empty IN () clause.
        if (kalemIdleri.Count == 0) return new List<Kayit>();
        var argumanlar = kalemIdleri.Cast<object>().ToList();
        var partiIdleri = app.Db.KolonTam(@"SELECT DISTINCT pk.`parti_id` FROM `parti_kalem` pk JOIN `parti` p ON p.`id` = pk.`parti_id`
WHERE pk.`kabul_kalem_id` IN (" + Yer(kalemIdleri.Count) + ") AND p.`durum` IN ('kalite_bekliyor','tamamlandi')", argumanlar.ToArray());
        var sql = "SELECT * FROM `olcum` WHERE `kabul_kalem_id` IN (" + Yer(kalemIdleri.Count) + ")" +
            (partiIdleri.Count > 0 ? " OR `parti_id` IN (" + Yer(partiIdleri.Count) + ")" : string.Empty) +
            " ORDER BY `olcum_tarihi` DESC, `id` DESC";
        var args = argumanlar.Concat(partiIdleri.Cast<object>()).ToArray();
        var son = new Dictionary<string, Kayit>(StringComparer.Ordinal);
        var sira = new List<string>();
        foreach (var o in app.Db.Satirlar(sql, args))
        {
            // A measurement with a batch is keyed by the batch even when it also has a line, so
            // batch-level and line-level measurements form separate entries.
            var anahtar = (o.Bos("parti_id") ? "k" + o.Tam("kabul_kalem_id") : "p" + o.Tam("parti_id")) + "|" + o.Metin("olcum_turu");
            if (son.TryAdd(anahtar, o)) sira.Add(anahtar);
        }
        return sira.Select(a => son[a]).ToList();
    }

    public static string Gizli(Uygulama app)
    {
        // On first use, 16 random bytes are stored as 32 lowercase hex characters. Later calls
        // reuse the stored value.
        var gizli = app.Ayar("kh_sertifika_anahtari") ?? string.Empty;
        if (gizli.Length == 0)
        {
            gizli = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            app.AyarYaz("kh_sertifika_anahtari", gizli);
        }
        return gizli;
    }

    /// <summary>
    /// Entries that are not numeric, or that equal zero, are dropped.
    /// </summary>
    public static List<long> OlcumIdleri(object? liste)
        => Cevir.Metin(liste).Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => Cevir.SayisalMi(x.Trim()) ? Cevir.Tam(x.Trim()) : 0L).Where(x => x != 0).ToList();

    public static string DogrulamaKodu(Uygulama app, Kayit s)
    {
        var ids = OlcumIdleri(s["olcum_listesi"]);
        // The code is the first 8 hex characters of a SHA-256 over the certificate number, the
        // issue day, the sum of the listed measurements' means in invariant "0.00", and the
        // secret. Listed ids with no row add nothing to the sum.
        decimal ort = ids.Count > 0 ? app.Db.DegerOndalik("SELECT COALESCE(SUM(`ortalama`),0) FROM `olcum` WHERE `id` IN (" + Yer(ids.Count) + ")", ids.Cast<object>().ToArray()) : 0;
        var icerik = s.Metin("sertifika_no") + "|" + Gun(s["duzenleme_tarihi"]) + "|" + Yuvarla(ort, 2).ToString("0.00", Inv) + "|" + Gizli(app);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(icerik)))[..8].ToUpperInvariant();
    }

    public static Kayit SertifikaOnce(Kayit s, Kayit? eski, Uygulama app)
    {
        // Requires a receipt and copies its customer. A template named in the first line's service
        // is used only if Beyan knows it; otherwise "genel". "en" picks English, "tr_en" joins
        // both lines, and anything else picks Turkish.
        var kabul = !s.Bos("kabul_id") ? app.Bul("kabul", s.Tam("kabul_id")) : null;
        if (kabul == null) throw new Hata("Sertifika için mal kabul fişi seçin.");
        s["cari_id"] = kabul["cari_id"];
        var durum = s.Metin("durum"); if (durum.Length == 0) durum = "taslak"; s["durum"] = durum;
        if (s.Bos("sablon"))
        {
            var otomatikSablon = app.Db.DegerMetin("SELECT h.`sertifika_sablonu` FROM `kabul_kalem` kk JOIN `hizmet` h ON h.`id` = kk.`hizmet_id` WHERE kk.`kabul_id` = ? ORDER BY kk.`id` LIMIT 1", kabul.Id) ?? string.Empty;
            s["sablon"] = Beyan.ContainsKey(otomatikSablon) ? otomatikSablon : "genel";
        }
        if (s.Bos("standart_beyani"))
        {
            var b = Beyan.TryGetValue(s.Metin("sablon"), out var beyanMetni) ? beyanMetni : Beyan["genel"];
            var dil = s.MetinVeyaNull("dil") ?? "tr";
            s["standart_beyani"] = dil == "en" ? b.En : dil == "tr_en" ? b.Tr + "\n" + b.En : b.Tr;
        }
        var eskiDurum = eski?.Metin("durum") ?? string.Empty;
        // An approved certificate may stay approved only if the listed fields are unchanged. It
        // may be cancelled only by Yonetici, and any other target state is rejected.
        if (eskiDurum == "onaylandi")
        {
            if (durum == "onaylandi")
            {
                foreach (var alan in new[] { "kabul_id", "sertifika_tipi", "dil", "duzenleme_tarihi", "standart_beyani", "sevk_id", "musteri_siparis_no" })
                    if (eski!.Metin(alan) != s.Metin(alan)) throw new Hata("Onaylı sertifika değiştirilemez; gerekirse yönetici iptal edip yeni sertifika düzenleyin.");
            }
            else if (durum == "iptal")
            {
                if (!Yonetici(app)) throw new Hata("Onaylı sertifikayı yalnızca yönetici iptal edebilir.");
            }
            else throw new Hata("Onaylı sertifika taslağa döndürülemez.");
        }
        // First approval needs the kalite role and at least one measurement. Every measurement
        // must have no calibration flag and a result of uygun or sartli_uygun.
        if (durum == "onaylandi" && eskiDurum != "onaylandi")
        {
            if (!Rol(app, "kalite")) throw new Hata("Sertifikayı yalnızca kalite sorumlusu ya da yönetici onaylar.");
            var olcumler = SertifikaOlcumleri(app, kabul.Id);
            if (olcumler.Count == 0) throw new Hata("Bu kabule ait ölçüm kaydı yok; sertifika onaylanamaz.");
            foreach (var ol in olcumler)
            {
                if (!ol.Bos("kalibrasyon_gecmis")) throw new Hata($"{ol.Metin("olcum_no")} ölçümü kalibrasyon tarihi geçmiş cihazla yapıldı; sertifikaya giremez. Kalibrasyonlu cihazla yeniden ölçün.");
                if (ol.Metin("sonuc") != "uygun" && ol.Metin("sonuc") != "sartli_uygun")
                {
                    var oz = ol.Metin("degerlendirme");
                    throw new Hata($"{ol.Metin("olcum_no")} ölçümünün sonucu " +
                        (ol.Metin("sonuc").Length > 0 ? "uygun değil" : "girilmemiş (" + (oz.Length > 0 ? oz : "değerlendirme yok") + ")") +
                        "; sertifika onaylanamaz.");
                }
            }
            // This snapshot fixes the certificate's measurements. Later measurements do not alter
            // it, and SertifikaSonra locks exactly these ids.
            s["olcum_listesi"] = string.Join(",", olcumler.Select(o => o.Id));
            s["onaylayan"] = KullaniciId(app);
            s["onay_zamani"] = Tr.Simdi();
        }
        return s;
    }

    public static void SertifikaSonra(Kayit s, Kayit? eski, Uygulama app)
    {
        // Cancelling from approved unlocks only ids that no other approved certificate lists. If A
        // lists 5,6 and approved B lists 6, cancelling A unlocks only 5.
        var liste = OlcumIdleri(s["olcum_listesi"]);
        if (s.Metin("durum") == "onaylandi")
        {
            // The code is written only while empty, so later saves keep it stable. It is computed
            // from the values saved on s.
            if (s.Bos("dogrulama_kodu"))
                app.Db.Guncelle("sertifika", new Kayit { ["dogrulama_kodu"] = DogrulamaKodu(app, s) }, s.Id);
            if (liste.Count > 0) app.Db.Sorgu("UPDATE `olcum` SET `kilitli` = 1 WHERE `id` IN (" + Yer(liste.Count) + ")", liste.Cast<object>().ToArray());
        }
        else if (s.Metin("durum") == "iptal" && eski?.Metin("durum") == "onaylandi" && liste.Count > 0)
        {
            var digerleri = new HashSet<long>();
            foreach (var listeVar in app.Db.Kolon("SELECT `olcum_listesi` FROM `sertifika` WHERE `durum` = 'onaylandi' AND `id` != ?", s.Id))
                digerleri.UnionWith(OlcumIdleri(listeVar));
            var serbest = liste.Where(x => !digerleri.Contains(x)).ToList();
            if (serbest.Count > 0) app.Db.Sorgu("UPDATE `olcum` SET `kilitli` = 0 WHERE `id` IN (" + Yer(serbest.Count) + ")", serbest.Cast<object>().ToArray());
        }
    }
}
