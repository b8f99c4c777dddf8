// Stand-in for the missing CY framework: lays a document's blocks out with MigraDocCore and renders the PDF.
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace CY.Belge;

/// <summary>
/// A4 yerleşimi: başlık, bloklar, altbilgi. Kutu, sütun ve tablolar MigraDoc tablosu olur; hücre içinde tablo
/// çizilemediği için kutu içindeki tanım satırları sekmeli paragraf, barkod da sabit boyutlu çerçevede çubuk tablosudur.
/// </summary>
internal sealed class BelgeCizici
{
    static readonly string Yazitipi = OperatingSystem.IsWindows() ? "Arial" : "DejaVu Sans";
    const double Mm = 72 / 25.4;
    const double GovdeBoyut = 9, TabloBoyut = 8.5, BaslikBoyut = 8, NotBoyut = 8;
    const double Ara = 8;           // yan yana kutular arası
    const double KutuIcBosluk = 5;  // kutu hücresinin sol / sağ iç boşluğu
    const double HucreIcBosluk = 3; // tablo hücresinin sol / sağ iç boşluğu
    static readonly Color Koyu = new(0x1F, 0x2D, 0x3D), Gri = new(0x5F, 0x6B, 0x78), Cizgi = new(0x9A, 0xA5, 0xB1),
        Zemin = new(0xE6, 0xEA, 0xF0), AcikZemin = new(0xF4, 0xF6, 0xF8);

    readonly BelgeYazici belge;
    readonly XGraphics olcum = XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards);
    readonly Dictionary<(double, bool), XFont> fontlar = new();

    public BelgeCizici(BelgeYazici belge) => this.belge = belge;

    public byte[] Ciz()
    {
        var doc = new Document();
        doc.Info.Title = belge.Baslik + (string.IsNullOrEmpty(belge.AltBaslik) ? "" : " " + belge.AltBaslik);
        doc.Info.Author = belge.Firma;
        var normal = doc.Styles[StyleNames.Normal];
        normal.Font.Name = Yazitipi;
        normal.Font.Size = GovdeBoyut;
        normal.Font.Color = Koyu;

        var bolum = doc.AddSection();
        var sayfa = bolum.PageSetup;
        sayfa.PageFormat = PageFormat.A4;
        sayfa.Orientation = belge.Yatay ? Orientation.Landscape : Orientation.Portrait;
        sayfa.PageWidth = Unit.FromMillimeter(210); // yatayda MigraDoc kendisi çevirir
        sayfa.PageHeight = Unit.FromMillimeter(297);
        sayfa.LeftMargin = sayfa.RightMargin = Unit.FromMillimeter(15);
        sayfa.TopMargin = Unit.FromMillimeter(14);
        sayfa.BottomMargin = Unit.FromMillimeter(18);
        sayfa.FooterDistance = Unit.FromMillimeter(8);
        double genislik = ((belge.Yatay ? 297 : 210) - 30) * Mm;

        Baslik(bolum.Elements, genislik);
        Altbilgi(bolum, genislik);
        Yaz(bolum.Elements, belge.Bloklar, genislik, hucre: false);

        var cizici = new PdfDocumentRenderer(true) { Document = doc };
        cizici.RenderDocument();
        if (!string.IsNullOrWhiteSpace(belge.Filigran))
            foreach (PdfPage s in cizici.PdfDocument.Pages)
                FiligranCiz(s, belge.Filigran!);
        using var akis = new MemoryStream();
        cizici.PdfDocument.Save(akis, false);
        return akis.ToArray();
    }

    // ---------- başlık, altbilgi, filigran ----------

    void Baslik(DocumentElements hedef, double genislik)
    {
        var t = hedef.AddTable();
        t.AddColumn(Unit.FromPoint(genislik * 0.62)).LeftPadding = 0;
        t.AddColumn(Unit.FromPoint(genislik * 0.38)).RightPadding = 0;
        var r = t.AddRow();
        r.BottomPadding = 5;
        r.Borders.Bottom.Width = 1.2;
        r.Borders.Bottom.Color = Koyu;

        var firma = r.Cells[0].AddParagraph();
        firma.AddFormattedText(belge.Firma, TextFormat.Bold);
        firma.Format.Font.Size = 10;
        firma.Format.Font.Color = Gri;
        var ad = r.Cells[0].AddParagraph();
        ad.AddFormattedText(belge.Baslik, TextFormat.Bold);
        ad.Format.Font.Size = 16;
        ad.Format.SpaceBefore = 2;

        r.Cells[1].Format.Alignment = ParagraphAlignment.Right;
        r.Cells[1].VerticalAlignment = VerticalAlignment.Bottom;
        if (!string.IsNullOrEmpty(belge.AltBaslik))
        {
            var alt = r.Cells[1].AddParagraph();
            alt.AddFormattedText(belge.AltBaslik, TextFormat.Bold);
            alt.Format.Font.Size = 11;
        }
        var tarih = r.Cells[1].AddParagraph("Tarih: " + belge.Tarih.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));
        tarih.Format.Font.Size = 8.5;
        tarih.Format.Font.Color = Gri;
        Aralik(hedef, 10);
    }

    void Altbilgi(Section bolum, double genislik)
    {
        var p = bolum.Footers.Primary.AddParagraph();
        p.Format.Font.Size = 7;
        p.Format.Font.Color = Gri;
        p.Format.Borders.Top.Width = 0.5;
        p.Format.Borders.Top.Color = Cizgi;
        p.Format.Borders.DistanceFromTop = 3;
        p.Format.TabStops.AddTabStop(Unit.FromPoint(genislik), TabAlignment.Right);
        p.AddText(string.Join(" · ", new[] { belge.Firma, belge.Baslik, belge.AltBaslik }.Where(x => !string.IsNullOrWhiteSpace(x))));
        p.AddTab();
        p.AddText("Sayfa ");
        p.AddPageField();
        p.AddText(" / ");
        p.AddNumPagesField();
    }

    void FiligranCiz(PdfPage sayfa, string yazi)
    {
        using var g = XGraphics.FromPdfPage(sayfa, XGraphicsPdfPageOptions.Append);
        double w = g.PageSize.Width, h = g.PageSize.Height;
        double kosegen = Math.Sqrt(w * w + h * h);
        double boyut = Math.Min(120, kosegen * 0.55 / Math.Max(1, g.MeasureString(yazi, Font(1, true)).Width));
        g.TranslateTransform(w / 2, h / 2);
        g.RotateTransform(-Math.Atan2(h, w) * 180 / Math.PI);
        g.DrawString(yazi, Font(boyut, true), new XSolidBrush(XColor.FromArgb(40, 190, 30, 30)), new XPoint(0, 0), XStringFormats.Center);
    }

    // ---------- bloklar ----------

    void Yaz(DocumentElements hedef, IEnumerable<Blok> bloklar, double genislik, bool hucre)
    {
        foreach (var blok in bloklar)
            switch (blok)
            {
                case KutuBlogu k when hucre: IcKutu(hedef, k, genislik); break;
                case KutuBlogu k: KutuTablosu(hedef, [(k.Baslik, k.Icerik.Bloklar)], genislik); break;
                case KutularBlogu k:
                    KutuTablosu(hedef, k.Kutular.Select(x => ((string, IReadOnlyList<Blok>)?)(x.Baslik, x.Satirlar
                        .Select(s => (Blok)new ParagrafBlogu(s, (int)GovdeBoyut, Hiza.Sol, false)).ToList())).ToList(), genislik);
                    break;
                case IkiSutunBlogu s: IkiSutun(hedef, s, genislik); break;
                case TanimBlogu t: Tanim(hedef, t, genislik); break;
                case TabloBlogu t: Tablo(hedef, t, genislik); break;
                case NotBlogu n:
                {
                    var p = hedef.AddParagraph();
                    p.Format.Font.Size = NotBoyut;
                    p.Format.Font.Color = Gri;
                    p.Format.SpaceBefore = 3;
                    p.Format.SpaceAfter = 3;
                    Yazi(p.AddFormattedText(), n.Metin);
                    break;
                }
                case ParagrafBlogu b:
                {
                    var p = hedef.AddParagraph();
                    p.Format.Font.Size = b.Boyut;
                    p.Format.Alignment = b.Hiza switch { Hiza.Orta => ParagraphAlignment.Center, Hiza.Sag => ParagraphAlignment.Right, _ => ParagraphAlignment.Left };
                    if (b.Gri) p.Format.Font.Color = Gri;
                    p.Format.SpaceAfter = hucre ? 2 : 6;
                    Yazi(p.AddFormattedText(), b.Metin);
                    break;
                }
                case ImzalarBlogu i: Imzalar(hedef, i, genislik); break;
                case SvgBlogu s: Svg(hedef, s, genislik); break;
            }
    }

    /// <summary>Yan yana başlıklı kutular (boş olan yer kalır): başlık satırı ve eşit yükseklikte gövde satırı.</summary>
    void KutuTablosu(DocumentElements hedef, IReadOnlyList<(string Baslik, IReadOnlyList<Blok> Icerik)?> kutular, double genislik)
    {
        int n = kutular.Count;
        if (n == 0) return;
        double w = (genislik - Ara * (n - 1)) / n;
        var t = hedef.AddTable();
        for (int i = 0; i < n; i++)
        {
            if (i > 0) Sutun(t, Ara, 0);
            Sutun(t, w, KutuIcBosluk);
        }
        var bas = t.AddRow();
        var govde = t.AddRow();
        bas.KeepWith = 1;
        bas.TopPadding = bas.BottomPadding = 2.5;
        govde.TopPadding = govde.BottomPadding = 4;
        for (int i = 0; i < n; i++)
        {
            if (kutular[i] is not { } k) continue;
            KutuBasligi(bas.Cells[2 * i], k.Baslik);
            Cerceve(govde.Cells[2 * i]);
            Yaz(govde.Cells[2 * i].Elements, k.Icerik, w - 2 * KutuIcBosluk, hucre: true);
        }
        Aralik(hedef, 8);
    }

    void IkiSutun(DocumentElements hedef, IkiSutunBlogu s, double genislik)
    {
        var kutular = new[] { TekKutu(s.Sol), TekKutu(s.Sag) };
        if (kutular[0] != null && (kutular[1] != null || s.Sag.Bloklar.Count == 0)
            || kutular[1] != null && s.Sol.Bloklar.Count == 0)
        {
            // Yan yana iki kutu (biri boş olabilir): başlıklar ve gövdeler aynı satırda.
            KutuTablosu(hedef, kutular.Select(k => k is null ? null : ((string, IReadOnlyList<Blok>)?)(k.Baslik, k.Icerik.Bloklar)).ToList(), genislik);
            return;
        }
        double w = (genislik - Ara) / 2;
        var t = hedef.AddTable();
        Sutun(t, w, 0);
        Sutun(t, Ara, 0);
        Sutun(t, w, 0);
        var r = t.AddRow();
        Yaz(r.Cells[0].Elements, s.Sol.Bloklar, w, hucre: true);
        Yaz(r.Cells[2].Elements, s.Sag.Bloklar, w, hucre: true);
        Aralik(hedef, 8);
    }

    static KutuBlogu? TekKutu(BelgeIcerigi icerik) => icerik.Bloklar is [KutuBlogu k] ? k : null;

    /// <summary>Hücre içindeki kutu: altı çizili kalın başlık ve içerik.</summary>
    void IcKutu(DocumentElements hedef, KutuBlogu k, double genislik)
    {
        var p = hedef.AddParagraph();
        p.Format.SpaceBefore = 4;
        p.Format.SpaceAfter = 3;
        p.Format.Borders.Bottom.Width = 0.5;
        p.Format.Borders.Bottom.Color = Cizgi;
        p.AddFormattedText(k.Baslik, TextFormat.Bold);
        Yaz(hedef, k.Icerik.Bloklar, genislik, hucre: true);
    }

    void KutuBasligi(Cell hucre, string baslik)
    {
        Cerceve(hucre);
        hucre.Shading.Color = Zemin;
        var p = hucre.AddParagraph();
        p.Format.Font.Size = BaslikBoyut;
        p.AddFormattedText(baslik, TextFormat.Bold);
    }

    static void Cerceve(Cell hucre)
    {
        foreach (var b in new[] { hucre.Borders.Left, hucre.Borders.Right, hucre.Borders.Top, hucre.Borders.Bottom })
        {
            b.Width = 0.6;
            b.Color = Cizgi;
        }
    }

    /// <summary>Ad – değer satırları: ad gri, değer ada göre hizalı sekmede; uzun değer aynı hizada alta sarar.</summary>
    void Tanim(DocumentElements hedef, TanimBlogu t, double genislik)
    {
        if (t.Satirlar.Count == 0) return;
        double sinir = genislik * 0.42;
        double enUzun = t.Satirlar.Select(s => Olc(BelgeBicim.Kacis(s.Ad), GovdeBoyut - 0.5, false)).Where(x => x <= sinir).DefaultIfEmpty(0).Max();
        double sekme = enUzun + 8; // en uzun addan sonra da 8 pt boşluk kalır
        foreach (var (ad, deger) in t.Satirlar)
        {
            var p = hedef.AddParagraph();
            p.Format.LeftIndent = Unit.FromPoint(sekme);
            p.Format.FirstLineIndent = Unit.FromPoint(-sekme);
            p.Format.SpaceAfter = 2;
            p.Format.TabStops.ClearAll();
            p.Format.TabStops.AddTabStop(Unit.FromPoint(sekme));
            var a = p.AddFormattedText(ad);
            a.Color = Gri;
            a.Size = GovdeBoyut - 0.5;
            if (Olc(BelgeBicim.Kacis(ad), GovdeBoyut - 0.5, false) > sinir) p.AddLineBreak();
            else p.AddTab();
            if (string.IsNullOrWhiteSpace(deger) && deger is { Length: > 0 })
            {
                // Elle doldurulacak alan: sağ kenara kadar noktalı çizgi.
                p.Format.TabStops.AddTabStop(Unit.FromPoint(genislik - 2), TabAlignment.Right, TabLeader.Dots);
                p.AddTab();
                p.Format.LineSpacingRule = LineSpacingRule.AtLeast;
                p.Format.LineSpacing = 14;
            }
            else
                Yazi(p.AddFormattedText(), (deger ?? string.Empty).Trim());
        }
    }

    void Tablo(DocumentElements hedef, TabloBlogu tb, double genislik)
    {
        int n = tb.Basliklar.Count;
        if (n == 0) return;
        var gen = SutunGenislikleri(tb, genislik);
        var t = hedef.AddTable();
        t.Borders.Bottom.Width = 0.6;
        t.Borders.Bottom.Color = Cizgi;
        for (int i = 0; i < n; i++) Sutun(t, gen[i], HucreIcBosluk).Format.Alignment = tb.SagYasli.Contains(i) ? ParagraphAlignment.Right : ParagraphAlignment.Left;

        var bas = t.AddRow();
        bas.HeadingFormat = true;
        bas.Shading.Color = Zemin;
        bas.TopPadding = bas.BottomPadding = 3;
        bas.VerticalAlignment = VerticalAlignment.Bottom;
        bas.Borders.Bottom.Width = 0.8;
        bas.Borders.Bottom.Color = Koyu;
        for (int i = 0; i < n; i++)
        {
            var p = bas.Cells[i].AddParagraph();
            p.Format.Font.Size = BaslikBoyut;
            p.AddFormattedText(tb.Basliklar[i], TextFormat.Bold);
        }

        foreach (var satir in tb.Satirlar)
        {
            var r = SatirEkle(t, satir, n);
            r.Borders.Bottom.Width = 0.4;
            r.Borders.Bottom.Color = Zemin;
        }
        if (tb.Toplam != null)
        {
            var r = SatirEkle(t, tb.Toplam, n);
            r.Shading.Color = AcikZemin;
            r.Borders.Top.Width = 0.8;
            r.Borders.Top.Color = Koyu;
        }
        Aralik(hedef, 8);
    }

    static Row SatirEkle(Table t, IReadOnlyList<string?> satir, int n)
    {
        var r = t.AddRow();
        r.TopPadding = r.BottomPadding = 2.5;
        for (int i = 0; i < n && i < satir.Count; i++)
        {
            if (string.IsNullOrEmpty(satir[i])) continue;
            var p = r.Cells[i].AddParagraph();
            p.Format.Font.Size = TabloBoyut;
            Yazi(p.AddFormattedText(), satir[i]!);
        }
        return r;
    }

    /// <summary>Sütun genişliği içeriğe göre: sığıyorsa en uzun satır kadar (artan pay orantılı), sığmıyorsa en uzun kelimeden başlayarak.</summary>
    double[] SutunGenislikleri(TabloBlogu tb, double genislik)
    {
        int n = tb.Basliklar.Count;
        var en = new double[n];
        var az = new double[n];
        void Hesapla(int i, string? metin, double boyut, bool kalin)
        {
            foreach (var satir in BelgeBicim.Coz(metin))
            {
                en[i] = Math.Max(en[i], satir.Sum(p => Olc(p.Metin, boyut, kalin || p.Kalin)));
                foreach (var p in satir)
                    foreach (var kelime in p.Metin.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                        az[i] = Math.Max(az[i], Olc(kelime, boyut, kalin || p.Kalin));
            }
        }
        for (int i = 0; i < n; i++) Hesapla(i, BelgeBicim.Kacis(tb.Basliklar[i]), BaslikBoyut, true);
        foreach (var satir in tb.Satirlar.Append(tb.Toplam ?? []))
            for (int i = 0; i < n && i < satir.Count; i++) Hesapla(i, satir[i], TabloBoyut, false);
        for (int i = 0; i < n; i++)
        {
            en[i] += 2 * HucreIcBosluk + 1;
            az[i] = Math.Min(en[i], az[i] + 2 * HucreIcBosluk + 1);
        }
        double toplamEn = en.Sum(), toplamAz = az.Sum();
        if (toplamEn <= genislik) return en.Select(x => x + (genislik - toplamEn) * x / toplamEn).ToArray();
        if (toplamAz >= genislik) return az.Select(x => x * genislik / toplamAz).ToArray();
        double pay = genislik - toplamAz, fark = toplamEn - toplamAz;
        return az.Select((x, i) => x + pay * (en[i] - x) / fark).ToArray();
    }

    void Imzalar(DocumentElements hedef, ImzalarBlogu i, double genislik)
    {
        int n = i.Imzalar.Count;
        if (n == 0) return;
        const double imzaArasi = 36;
        double w = (genislik - imzaArasi * (n - 1)) / n;
        Aralik(hedef, 14);
        var t = hedef.AddTable();
        for (int k = 0; k < n; k++)
        {
            if (k > 0) Sutun(t, imzaArasi, 0);
            Sutun(t, w, 0);
        }
        var bosluk = t.AddRow();
        bosluk.Height = Unit.FromPoint(40);
        bosluk.KeepWith = 2;
        var ad = t.AddRow();
        ad.TopPadding = 3;
        var alt = t.AddRow();
        for (int k = 0; k < n; k++)
        {
            var imza = i.Imzalar[k];
            ad.Cells[2 * k].Borders.Top.Width = 0.8;
            ad.Cells[2 * k].Borders.Top.Color = Koyu;
            ad.Cells[2 * k].AddParagraph().AddFormattedText(imza.Baslik, TextFormat.Bold);
            if (string.IsNullOrEmpty(imza.Alt)) continue;
            var p = alt.Cells[2 * k].AddParagraph();
            p.Format.Font.Size = NotBoyut;
            p.Format.Font.Color = Gri;
            p.AddText(imza.Alt);
        }
    }

    /// <summary>
    /// SVG'deki çubuklar (<c>&lt;rect&gt;</c>) bir çerçeve içinde siyah / beyaz hücreli tek satırlık tablo olarak çizilir.
    /// En ince öğe modül sayılır; her öğe modülün tam katı, modül de 1/300 inçin tam katı olur (yazıcıda eşit çubuklar).
    /// </summary>
    void Svg(DocumentElements hedef, SvgBlogu s, double genislik)
    {
        const double Px = 0.75; // pt / px
        var cubuklar = SvgCubuklari(s.Svg, out double svgGenislik);
        double yukseklik = s.Yukseklik * Px;
        var cerceve = hedef.AddTextFrame();
        cerceve.Width = Unit.FromPoint(genislik);
        cerceve.Height = Unit.FromPoint(yukseklik + 4);
        cerceve.WrapFormat.Style = WrapStyle.TopBottom;
        if (cubuklar.Count == 0) return;

        // Öğeler: sırayla (genişlik, siyah mı); baştaki ve sondaki boşluk sessiz bölgedir.
        var ogeler = new List<(double Genislik, bool Siyah)>();
        double x = 0;
        foreach (var (bx, bw) in cubuklar)
        {
            if (bx > x) ogeler.Add((bx - x, false));
            ogeler.Add((bw, true));
            x = Math.Max(x, bx + bw);
        }
        if (svgGenislik > x) ogeler.Add((svgGenislik - x, false));
        double modul = ogeler.Min(o => o.Genislik);
        var katlar = ogeler.Select(o => Math.Max(1, (int)Math.Round(o.Genislik / modul))).ToList();
        int toplamModul = katlar.Sum();
        const double Nokta = 72.0 / 300;
        double hedefPt = Math.Min(modul * Px, genislik / toplamModul);
        double modulPt = Math.Max(1, Math.Floor(hedefPt / Nokta + 1e-9)) * Nokta;

        var t = cerceve.AddTable();
        t.Borders.Visible = false;
        double sol = Math.Max(0, (genislik - toplamModul * modulPt) / 2);
        if (sol > 0) Sutun(t, sol, 0);
        foreach (int k in katlar) Sutun(t, k * modulPt, 0);
        var r = t.AddRow();
        r.Height = Unit.FromPoint(yukseklik);
        r.HeightRule = RowHeightRule.Exactly;
        r.TopPadding = r.BottomPadding = 0;
        int ilk = sol > 0 ? 1 : 0;
        for (int i = 0; i < ogeler.Count; i++)
            if (ogeler[i].Siyah) r.Cells[ilk + i].Shading.Color = Colors.Black;
    }

    static readonly Regex RectDeseni = new(@"<rect\b[^>]*>", RegexOptions.IgnoreCase);
    static readonly Regex SvgDeseni = new(@"<svg\b[^>]*>", RegexOptions.IgnoreCase);

    /// <summary>Dolgusu beyaz ya da yok olmayan dikdörtgenlerin (x, genişlik) listesi, soldan sağa.</summary>
    static List<(double X, double Genislik)> SvgCubuklari(string svg, out double genislik)
    {
        var kok = SvgDeseni.Match(svg);
        genislik = kok.Success ? Sayi(Nitelik(kok.Value, "width")) : 0;
        var liste = new List<(double, double)>();
        foreach (Match m in RectDeseni.Matches(svg))
        {
            var dolgu = (Nitelik(m.Value, "fill") ?? "#000").Trim().ToLowerInvariant();
            if (dolgu is "none" or "white" or "#fff" or "#ffffff" or "transparent") continue;
            double w = Sayi(Nitelik(m.Value, "width"));
            if (w > 0) liste.Add((Sayi(Nitelik(m.Value, "x")), w));
        }
        liste.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        if (liste.Count > 0) genislik = Math.Max(genislik, liste.Max(c => c.Item1 + c.Item2));
        return liste;
    }

    static string? Nitelik(string oge, string ad)
    {
        var m = Regex.Match(oge, @"\s" + ad + @"\s*=\s*[""']([^""']*)[""']", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    static double Sayi(string? s)
        => double.TryParse(Regex.Match(s ?? "", @"^\s*-?[\d.]+").Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    // ---------- yardımcılar ----------

    /// <summary>Sütun ekler. MigraDoc tabloyu ilk sütunun iç boşluğu kadar sola taşırdı; tablo kenarı sayfa kenarına hizalanır.</summary>
    static Column Sutun(Table t, double genislik, double icBosluk)
    {
        var c = t.AddColumn(Unit.FromPoint(genislik));
        c.LeftPadding = c.RightPadding = Unit.FromPoint(icBosluk);
        if (t.Columns.Count == 1) t.Rows.LeftIndent = Unit.FromPoint(icBosluk);
        return c;
    }

    static void Aralik(DocumentElements hedef, double pt)
    {
        var p = hedef.AddParagraph();
        p.Format.Font.Size = 1;
        p.Format.LineSpacingRule = LineSpacingRule.Exactly;
        p.Format.LineSpacing = Unit.FromPoint(pt);
    }

    /// <summary>İşaretli metni (<c>**kalın**</c>, <c>\n</c>, kaçışlar) biçimli metne yazar.</summary>
    static FormattedText Yazi(FormattedText hedef, string metin)
    {
        var satirlar = BelgeBicim.Coz(metin);
        for (int i = 0; i < satirlar.Count; i++)
        {
            if (i > 0) hedef.AddLineBreak();
            foreach (var (parca, kalin) in satirlar[i])
                if (kalin) hedef.AddFormattedText(parca, TextFormat.Bold);
                else hedef.AddText(parca);
        }
        return hedef;
    }

    double Olc(string metin, double boyut, bool kalin)
    {
        double toplam = 0;
        foreach (var satir in BelgeBicim.Coz(metin))
            toplam = Math.Max(toplam, satir.Sum(p => olcum.MeasureString(p.Metin, Font(boyut, kalin || p.Kalin)).Width));
        return toplam;
    }

    XFont Font(double boyut, bool kalin)
    {
        if (!fontlar.TryGetValue((boyut, kalin), out var f))
            fontlar[(boyut, kalin)] = f = new XFont(Yazitipi, boyut, kalin ? XFontStyle.Bold : XFontStyle.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
        return f;
    }
}
