/*
 * Prints the sector's five documents from demo records through BelgeServisi.PdfUret and checks
 * them by parsing the returned PDF bytes. Oku interprets each page's content stream. It tracks
 * translations and the black fill colour across q/Q, keeps black filled rectangles as barcode
 * bars, and decodes hex text through each font's ToUnicode map built by Cmap. B strips whitespace
 * from both the text and the expectations, so an expectation is the concatenation of adjacent
 * cells. Bars are grouped into rows and split at quiet zones into module-width lists, which are
 * compared with Barkod.Moduller.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using CY.Belge;
using CY.Veri;
using PdfSharpCore.Pdf.IO;
using Xunit;

namespace KaplamaHanePro.Tests;

/// <summary>Sektörün beş belgesi, programın baskı servisinden (BelgeServisi.PdfUret) demo kayıtlarla; içerik PDF'ten okunur.</summary>
public class BelgeTestleri
{
    [Fact]
    public void Kabul_fisi_kalem_barkodlarini_ve_toplamlari_yazar()
    {
        using var app = DemoDosyasi.Ac();
        // Uses the lowest-id acceptance record; Single fails the test if the demo has none.
        var kabul = app.Listele("kabul", null, "id ASC", 1).Single();
        var kalemler = app.Kalemler("kabul", kabul.Id);
        var pdf = Oku(BelgeServisi.PdfUret(app, "kabul-fisi", kabul.Id));

        Assert.Contains(B("Mal Kabul Fişi"), pdf.Metin);
        // Each item's barcode must be directly followed by its part description in the text order,
        // as cells of one row.
        Assert.All(kalemler, k => Assert.Contains(B(k.Metin("barkod") + k.Metin("parca_tanimi")), pdf.Metin));
        // Expects the totals row as "Toplam", total pieces, kg to one decimal and m² to two
        // decimals, in that order with nothing between.
        Assert.Contains(B("Toplam " + Tr.SayiBicim(kalemler.Sum(k => k.Tam("adet")), 0) + Tr.SayiBicim(kabul["kalem_toplam_kg"], 1)
            + Tr.SayiBicim(kabul["toplam_m2"], 2)), pdf.Metin);
    }

    [Fact]
    public void Barkod_etiketlerindeki_cubuklar_kalem_barkodunun_modulleridir()
    {
        using var app = DemoDosyasi.Ac();
        var kabul = app.Listele("kabul", null, "id ASC", 1).Single();
        var barkodlar = app.Kalemler("kabul", kabul.Id).Select(k => k.Metin("barkod")).ToList();
        var pdf = Oku(BelgeServisi.PdfUret(app, "barkod-etiketleri", kabul.Id));

        // Each printed bar row must equal one item's module list, in item order. A count mismatch
        // also fails.
        Assert.Equal(barkodlar.Select(b => string.Join(",", Barkod.Moduller(b))), pdf.Barkodlar.Select(m => string.Join(",", m)));
        Assert.All(barkodlar, b => Assert.Contains(B(b), pdf.Metin));
    }

    [Fact]
    public void Parti_foyu_kalemleri_ve_proses_alanlarini_yazar()
    {
        using var app = DemoDosyasi.Ac();
        // Uses the first completed powder-coating batch.
        var parti = app.Listele("parti", new Kosul { ["islem_turu"] = "toz_boya", ["durum"] = "tamamlandi" }, "id ASC", 1).Single();
        var pdf = Oku(BelgeServisi.PdfUret(app, "parti-foyu", parti.Id));

        // Batch items hold only a kabul_kalem_id, so each barcode is looked up on the linked
        // acceptance item.
        Assert.All(app.Kalemler("parti", parti.Id), k => Assert.Contains(B(app.Bul("kabul_kalem", k.Tam("kabul_kalem_id"))!.Metin("barkod")), pdf.Metin));
        Assert.Contains(B("Proses kaydı"), pdf.Metin);
        // Each process label must be followed directly by its value in short format with two
        // decimals.
        foreach (var (ad, alan) in new[] { ("Fırın sıcaklığı (°C)", "firin_sicaklik_c"), ("Kür süresi (dk)", "kur_suresi_dk"), ("Toz başlangıç (kg)", "toz_baslangic_kg") })
            Assert.Contains(B(ad + Tr.SayiKisa(parti[alan], 2)), pdf.Metin);
    }

    [Fact]
    public void Taslak_sertifika_TASLAK_filigranli_onayli_sertifika_numara_kod_ve_olcumlerle_basilir()
    {
        using var app = DemoDosyasi.Ac();
        var taslak = app.Listele("sertifika", new Kosul { ["durum"] = "taslak" }, "id ASC", 1).Single();
        var t = Oku(BelgeServisi.PdfUret(app, "sertifika", taslak.Id));
        // Expects at least two matches: one in the note and one in the watermark on each page.
        Assert.True(Regex.Matches(t.Metin, "TASLAK").Count >= 2, "not ve filigran"); // not + her sayfada filigran
        Assert.Contains(B(taslak.Metin("sertifika_no")), t.Metin);

        var onayli = app.Listele("sertifika", new Kosul { ["durum"] = "onaylandi" }, "id ASC", 1).Single();
        var o = Oku(BelgeServisi.PdfUret(app, "sertifika", onayli.Id));
        Assert.DoesNotContain("TASLAK", o.Metin);
        Assert.Contains(B(onayli.Metin("sertifika_no")), o.Metin);
        Assert.Contains(B(onayli.Metin("dogrulama_kodu")), o.Metin);
        // Resolves the measurement ids stored in olcum_listesi into records. NotEmpty guards
        // against a vacuous All below.
        var olcumler = Kh.OlcumIdleri(onayli["olcum_listesi"]).Select(id => app.Bul("olcum", id)!).ToList();
        Assert.NotEmpty(olcumler);
        Assert.All(olcumler, m => Assert.Contains(B(m.Metin("olcum_no")), o.Metin));
        Assert.All(olcumler, m => Assert.Contains(B(Tr.SayiBicim(m["ortalama"], 1)), o.Metin));
    }

    [Fact]
    public void Sevk_irsaliyesi_kalemleri_yazar_iptal_sevki_basmaz()
    {
        using var app = DemoDosyasi.Ac();
        // Faturaya aktarılmamış bir sevk: iptal edilebilir.
        var sevk = app.Listele("sevk", null, "id ASC").First(s => app.Kalemler("sevk", s.Id).All(k => k.Bos("fatura_id")));
        var kalemler = app.Kalemler("sevk", sevk.Id);
        var pdf = Oku(BelgeServisi.PdfUret(app, "sevk-irsaliyesi", sevk.Id));

        Assert.Contains(B(sevk.Metin("sevk_no")), pdf.Metin);
        Assert.All(kalemler, k => Assert.Contains(B(app.Bul("kabul_kalem", k.Tam("kabul_kalem_id"))!.Metin("barkod")), pdf.Metin));
        Assert.Contains(B("Toplam " + Tr.SayiBicim(kalemler.Sum(k => k.Tam("adet")), 0) + Tr.SayiBicim(sevk["kalem_toplam_kg"], 1)), pdf.Metin);

        // After cancelling, printing the delivery note must throw Hata.
        app.Kaydet("sevk", new Kayit { ["durum"] = "iptal" }, sevk.Id);
        Assert.Throws<Hata>(() => BelgeServisi.PdfUret(app, "sevk-irsaliyesi", sevk.Id));
    }

    // ---------- PDF okuma: metin (ToUnicode ile) ve siyah dolgulu dikdörtgenler (barkod çubukları) ----------

    static string B(string s) => Regex.Replace(s, @"\s+", "");

    /// <summary>Metin boşluksuz: sözcük ve hücre sınırları PDF'te her zaman boşluk olarak görünmez.</summary>
    sealed record PdfIcerigi(string Metin, List<List<int>> Barkodlar);

    /// <summary>
    /// Returns the decoded text and the barcodes. The null-forgiving operators assume every page
    /// has a /Font resource and every font has a /ToUnicode stream.
    /// </summary>
    static PdfIcerigi Oku(byte[] pdf)
    {
        var metin = new StringBuilder();
        var kara = new List<(int Sayfa, double X, double Y, double W, double H)>();
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        for (int s = 0; s < doc.PageCount; s++)
        {
            var sayfa = doc.Pages[s];
            var fontlar = sayfa.Elements.GetDictionary("/Resources")!.Elements.GetDictionary("/Font")!;
            // Latin1 maps each byte to one char, so binary stream bytes survive into the string
            // unchanged for the regexes.
            var cmaplar = fontlar.Elements.Keys.ToDictionary(k => k, k => Cmap(Encoding.Latin1.GetString(
                fontlar.Elements.GetDictionary(k)!.Elements.GetDictionary("/ToUnicode")!.Stream.UnfilteredValue)));
            // Merges the page's content streams into one, so a single pass sees every operator in
            // order.
            string icerik = Encoding.Latin1.GetString(sayfa.Contents.CreateSingleContent().Stream.UnfilteredValue);
            // Stack of translation and black flag, saved by q and restored by Q.
            var yigin = new Stack<(double, double, bool)>();
            double dx = 0, dy = 0;
            bool siyah = false;
            Dictionary<int, string>? cmap = null;
            var op = new List<string>();
            var bekleyen = new List<(double, double, double, double)>();
            double D(int i) => double.Parse(op[^i], CultureInfo.InvariantCulture);
            // Tokens are hex strings or runs without whitespace, brackets or angle brackets. TJ
            // array brackets are dropped, so the array's hex strings become plain operands.
            foreach (Match m in Regex.Matches(icerik, @"<[0-9A-Fa-f]*>|[^\s\[\]<>]+"))
            {
                string t = m.Value;
                // Hex strings, names and numbers are operands. Anything else is an operator, and
                // op is cleared after it, so operands belong only to the next operator.
                if (t[0] is '<' or '/' or '-' or '.' || char.IsDigit(t[0])) { op.Add(t); continue; }
                switch (t)
                {
                    case "q": yigin.Push((dx, dy, siyah)); break;
                    case "Q": (dx, dy, siyah) = yigin.Pop(); break;
                    // D(i) is the i-th operand from the end. For "1 0 0 1 50 700 cm", D(6) = D(3)
                    // = 1, so 50 and 700 are added; other matrices are not tracked.
                    case "cm" when D(6) == 1 && D(3) == 1: dx += D(2); dy += D(1); break;
                    // Only "0 0 0 rg" counts as black fill.
                    case "rg": siyah = D(3) == 0 && D(2) == 0 && D(1) == 0; break;
                    // x and y are shifted by the current translation. The rectangle waits for the
                    // painting operator that follows.
                    case "re": bekleyen.Add((D(4) + dx, D(3) + dy, D(2), D(1))); break;
                    case "f" or "f*":
                        // Pending rectangles become bars only when filled in black. Stroked,
                        // unpainted or fill-and-stroke paths are discarded below.
                        if (siyah) kara.AddRange(bekleyen.Select(r => (s, r.Item1, r.Item2, r.Item3, r.Item4)));
                        bekleyen.Clear();
                        break;
                    case "S" or "n" or "B": bekleyen.Clear(); break;
                    // For "/F1 12 Tf", op[^2] is the font name that selects the map.
                    case "Tf": cmap = cmaplar.GetValueOrDefault(op[^2]); break;
                    case "Tj" or "TJ":
                        // Each hex string is read as 4-digit codes, so "<00410042>" gives codes
                        // 0x41 and 0x42. An unmapped code, or no selected font, gives "?".
                        foreach (var h in op.Where(x => x[0] == '<').Select(x => x[1..^1]))
                            for (int i = 0; i + 4 <= h.Length; i += 4)
                                metin.Append(cmap?.GetValueOrDefault(Convert.ToInt32(h.Substring(i, 4), 16)) ?? "?");
                        metin.Append(' ');
                        break;
                }
                op.Clear();
            }
        }

        // Aynı satırdaki çubuklar soldan sağa; 5 modülden geniş boşluk (sessiz bölge) barkodu ayırır.
        var barkodlar = new List<List<int>>();
        // Bars of one printed row share page, rounded y and height. Rows run page by page from the
        // top, since y decreases downward.
        foreach (var satir in kara.GroupBy(r => (r.Sayfa, Math.Round(r.Y, 1), Math.Round(r.H, 1))).OrderBy(g => g.Key.Sayfa).ThenByDescending(g => g.Key.Item2))
        {
            var cubuklar = satir.OrderBy(r => r.X).ToList();
            // The narrowest bar defines one module.
            double modul = cubuklar.Min(r => r.W);
            List<int>? barkod = null;
            for (int i = 0; i < cubuklar.Count; i++)
            {
                double bosluk = i == 0 ? double.MaxValue : cubuklar[i].X - cubuklar[i - 1].X - cubuklar[i - 1].W;
                // The first bar, or a gap wider than 5 modules, starts a new barcode. Otherwise
                // the gap is recorded first, so the list alternates bar, space, bar…
                if (bosluk > 5 * modul) barkodlar.Add(barkod = new List<int>());
                else barkod!.Add((int)Math.Round(bosluk / modul));
                // With a module of 0.5, a bar 1.5 wide is recorded as 3.
                barkod.Add((int)Math.Round(cubuklar[i].W / modul));
            }
        }
        return new PdfIcerigi(B(metin.ToString()), barkodlar);
    }

    /// <summary>
    /// Builds a map from glyph code to text out of a ToUnicode CMap.
    /// </summary>
    static Dictionary<int, string> Cmap(string cmap)
    {
        var harita = new Dictionary<int, string>();
        int H(string x) => Convert.ToInt32(x, 16);
        // A range line "<0003> <0005> <0041>" maps 3, 4 and 5 to 0x41, 0x42 and 0x43, each offset
        // from the start code.
        foreach (Match b in Regex.Matches(cmap, @"beginbfrange(.*?)endbfrange", RegexOptions.Singleline))
            foreach (Match r in Regex.Matches(b.Groups[1].Value, @"<(\w+)>\s*<(\w+)>\s*<(\w+)>"))
                for (int k = H(r.Groups[1].Value); k <= H(r.Groups[2].Value); k++)
                    harita[k] = char.ConvertFromUtf32(H(r.Groups[3].Value) + k - H(r.Groups[1].Value));
        // Single-code entries come second, so they override any range entry for the same code.
        foreach (Match b in Regex.Matches(cmap, @"beginbfchar(.*?)endbfchar", RegexOptions.Singleline))
            foreach (Match r in Regex.Matches(b.Groups[1].Value, @"<(\w+)>\s*<(\w+)>"))
                harita[H(r.Groups[1].Value)] = char.ConvertFromUtf32(H(r.Groups[2].Value));
        return harita;
    }
}
