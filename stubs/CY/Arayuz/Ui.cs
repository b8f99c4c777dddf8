// Stand-in for the missing CY framework: the plain WPF building blocks the pages are drawn with.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

public static class Ui
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    internal static readonly CultureInfo TrKultur = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>Renk adı → renk kodu; "ana" markanın rengidir.</summary>
    static readonly Dictionary<string, string> Renkler = new()
    {
        ["kirmizi"] = "#dc2626", ["sari"] = "#ca8a04", ["yesil"] = "#16a34a", ["mavi"] = "#2563eb",
        ["gri"] = "#6b7280", ["turuncu"] = "#ea580c", ["mor"] = "#7c3aed", ["turkuaz"] = "#0d9488",
        ["pembe"] = "#db2777", ["ana"] = "#9a3412",
    };

    /// <summary>Simge anahtarı → yazı simgesi.</summary>
    static readonly Dictionary<string, string> Simgeler = new()
    {
        ["artis"] = "↗", ["belge"] = "▤", ["cuzdan"] = "¤", ["damla"] = "◉", ["depo"] = "▦", ["ekle"] = "+",
        ["etiket"] = "⌗", ["excel"] = "▦", ["fabrika"] = "⌂", ["filtre"] = "▽", ["fis"] = "▭", ["gelen"] = "↓",
        ["geri"] = "←", ["gonder"] = "↑", ["hesap"] = "Σ", ["ileri"] = "→", ["indir"] = "⤓", ["kalkan"] = "◊",
        ["kamyon"] = "⛟", ["katman"] = "≡", ["kaydet"] = "✓", ["mesaj"] = "✉", ["olcu"] = "⌀", ["onay"] = "✔",
        ["pano"] = "▣", ["para"] = "₺", ["pasta"] = "◔", ["pdf"] = "▤", ["takvim"] = "▦", ["terazi"] = "⚖",
        ["tik"] = "✓", ["uyari"] = "⚠", ["whatsapp"] = "✆", ["yazdir"] = "⎙", ["yenile"] = "↻",
    };

    /// <summary>Seçenek rozetlerinin renkleri, seçeneğin sırasına göre.</summary>
    static readonly string[] SecenekRenkleri = ["yesil", "sari", "kirmizi", "mavi", "mor", "turuncu", "turkuaz", "pembe"];

    internal static readonly SolidColorBrush Soluk = Firca("gri");
    internal static readonly SolidColorBrush Cizgi = Firca("#e5e7eb");

    internal static void AnaRengiAyarla(string renk) => Renkler["ana"] = renk;

    internal static SolidColorBrush Firca(string? renk, byte alfa = 255)
    {
        string kod = renk is null ? Renkler["gri"] : Renkler.TryGetValue(renk, out var k) ? k : renk.StartsWith('#') ? renk : "#" + renk;
        Color c;
        try { c = (Color)ColorConverter.ConvertFromString(kod); }
        catch (Exception e) when (e is FormatException or NotSupportedException) { c = Colors.Gray; }
        c.A = alfa;
        var f = new SolidColorBrush(c);
        f.Freeze();
        return f;
    }

    internal static string Simge(string ikon) => Simgeler.TryGetValue(ikon, out var s) ? s : "•";

    /// <summary>Alan anahtarından okunur etiket: "parti_id" → "Parti".</summary>
    internal static string Etiket(string anahtar)
    {
        string s = (anahtar.EndsWith("_id") ? anahtar[..^3] : anahtar).Replace('_', ' ').Replace('-', ' ');
        return s.Length == 0 ? s : char.ToUpper(s[0], TrKultur) + s[1..];
    }

    internal static void EtiketEkle(Panel p, string? etiket)
    {
        if (!string.IsNullOrEmpty(etiket))
            p.Children.Add(new TextBlock { Text = etiket, FontSize = 12, Foreground = Soluk, Margin = new Thickness(0, 0, 0, 3) });
    }

    internal static void Yerlestir(Grid g, UIElement e, int satir, int sutun, int yayilim = 1)
    {
        Grid.SetRow(e, satir);
        Grid.SetColumn(e, sutun);
        Grid.SetColumnSpan(e, Math.Max(1, yayilim));
        g.Children.Add(e);
    }

    /// <summary>Tıklama bir düğme, kutu ya da bağlantıdan geldiyse true (satır/kart tıklaması sayılmaz).</summary>
    internal static bool EtkilesimliMi(object? kaynak, DependencyObject sinir)
    {
        for (var o = kaynak as DependencyObject; o != null && o != sinir;
             o = o is Visual ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
            if (o is ButtonBase or TextBoxBase or Selector or DatePicker or Hyperlink or PasswordBox)
                return true;
        return false;
    }

    public static MetinAlani Metin(string? etiket, string? deger = null, string? ipucu = null) => new(etiket, deger, ipucu);

    public static Border Kart(UIElement icerik, string? baslik = null, UIElement? sag = null)
    {
        var govde = new DockPanel();
        if (baslik != null || sag != null)
        {
            var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            if (sag != null)
            {
                DockPanel.SetDock(sag, Dock.Right);
                ust.Children.Add(sag);
            }
            ust.Children.Add(Yazi(baslik ?? "", false, 15, true));
            DockPanel.SetDock(ust, Dock.Top);
            govde.Children.Add(ust);
        }
        govde.Children.Add(icerik);
        return new Border
        {
            Background = Brushes.White, BorderBrush = Cizgi, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(14), Child = govde,
        };
    }

    public static Yigin Dikey(double aralik, params UIElement?[] ogeler)
    {
        var y = new Yigin { Aralik = aralik };
        foreach (var o in ogeler)
            if (o != null) y.Children.Add(o);
        return y;
    }

    public static StackPanel Yatay(double aralik, params UIElement?[] ogeler)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var o in ogeler)
        {
            if (o is null) continue;
            if (o is FrameworkElement f)
            {
                f.VerticalAlignment = VerticalAlignment.Center;
                if (p.Children.Count > 0) f.Margin = new Thickness(f.Margin.Left + aralik, f.Margin.Top, f.Margin.Right, f.Margin.Bottom);
            }
            p.Children.Add(o);
        }
        return p;
    }

    public static UIElement Form(params (UIElement Girdi, AlanGenisligi Genislik)[] alanlar)
        => Form(alanlar.Select(a => (a.Girdi, a.Genislik switch { AlanGenisligi.Ceyrek => 3, AlanGenisligi.Geniş => 12, _ => 6 })).ToArray());

    /// <summary>On iki sütunluk form: her girdi verilen sütun sayısı kadar yer kaplar, sığmayan alt satıra iner.</summary>
    public static UIElement Form(params (UIElement Girdi, int Sutun)[] alanlar)
    {
        var g = new Grid();
        for (int i = 0; i < 12; i++) g.ColumnDefinitions.Add(new ColumnDefinition());
        int satir = -1, sutun = 12;
        foreach (var (girdi, genislik) in alanlar)
        {
            int n = Math.Clamp(genislik, 1, 12);
            if (sutun + n > 12)
            {
                satir++;
                sutun = 0;
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            if (girdi is FrameworkElement f) f.Margin = new Thickness(0, 0, 10, 8);
            Yerlestir(g, girdi, satir, sutun, n);
            sutun += n;
        }
        return g;
    }

    public static Button Buton(string etiket, string tur, string ikon, Action tikla)
    {
        (SolidColorBrush zemin, SolidColorBrush yazi, SolidColorBrush kenar) = tur switch
        {
            "ana" => (Firca("ana"), Brushes.White, Firca("ana")),
            "basari" => (Firca("yesil"), Brushes.White, Firca("yesil")),
            "tehlike" => (Firca("kirmizi"), Brushes.White, Firca("kirmizi")),
            "hayalet" => (Brushes.Transparent, Firca("ana"), Brushes.Transparent),
            _ => (Brushes.White, Firca("#1f2937"), Cizgi),
        };
        var b = new Button
        {
            Content = ikon.Length == 0 ? etiket : Simge(ikon) + "  " + etiket, Background = zemin, Foreground = yazi, BorderBrush = kenar,
            Padding = new Thickness(12, 6, 12, 6), Cursor = Cursors.Hand,
        };
        b.Click += (_, _) => tikla();
        return b;
    }

    public static UIElement Bos(string metin, string ikon, UIElement? aksiyon = null)
    {
        if (aksiyon is FrameworkElement f) f.HorizontalAlignment = HorizontalAlignment.Center;
        var p = Dikey(8,
            new TextBlock { Text = Simge(ikon), FontSize = 28, Foreground = Soluk, HorizontalAlignment = HorizontalAlignment.Center },
            new TextBlock
            {
                Text = metin, Foreground = Soluk, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 560,
            },
            aksiyon);
        p.Margin = new Thickness(0, 20, 0, 20);
        return p;
    }

    public static UIElement Uyari(string metin, string tur)
    {
        string renk = tur switch { "hata" => "kirmizi", "uyari" => "turuncu", "basari" => "yesil", _ => "mavi" };
        string simge = tur switch { "hata" or "uyari" => "⚠", "basari" => "✔", _ => "ℹ" };
        return new Border
        {
            Background = Firca(renk, 0x1a), BorderBrush = Firca(renk, 0x66), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8),
            Child = new TextBlock { Text = simge + "  " + metin, Foreground = Firca(renk), TextWrapping = TextWrapping.Wrap },
        };
    }

    public static UIElement TanimListesi(params (string Etiket, string? Deger)[] satirlar)
    {
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition());
        foreach (var (etiket, deger) in satirlar)
        {
            int r = g.RowDefinitions.Count;
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Yerlestir(g, new TextBlock { Text = etiket, Foreground = Soluk, Margin = new Thickness(0, 3, 16, 3) }, r, 0);
            Yerlestir(g, new TextBlock { Text = string.IsNullOrEmpty(deger) ? "—" : deger, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3) }, r, 1);
        }
        return g;
    }

    /// <summary>Seçenekli alanın etiketi, seçeneğin sırasına göre renkli rozetle.</summary>
    public static UIElement SecimRozeti(Uygulama app, string varlik, string alan, object? deger)
    {
        string d = Cevir.Metin(deger);
        if (d.Length == 0) return Yazi("—", true);
        var secenekler = app.Varlik(varlik).Alan(alan)?.Secenekler?.Keys.ToList() ?? new List<string>();
        int i = secenekler.IndexOf(d);
        return Rozet(app.Goster(varlik, alan, deger), i < 0 ? "gri" : SecenekRenkleri[i % SecenekRenkleri.Length]);
    }

    public static TabloGorunumu Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar,
        IEnumerable<object?>? toplam = null, Action<int>? onSatir = null, string? bos = null, bool alternatif = true)
        => new(sutunlar, satirlar, toplam, onSatir, bos, alternatif, false, null);

    public static TabloGorunumu Tablo(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar,
        Action<int>? dokunma, string? bosIleti = null, bool sayfalansin = false)
        => new(sutunlar, satirlar, null, dokunma, bosIleti, true, sayfalansin, null);

    public static UIElement Istatistik(string baslik, string deger, string ikon, string renk, string? alt = null)
    {
        var simge = new Border
        {
            Width = 38, Height = 38, CornerRadius = new CornerRadius(8), Background = Firca(renk, 0x22),
            Child = new TextBlock
            {
                Text = Simge(ikon), Foreground = Firca(renk), FontSize = 18,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
        var metin = Dikey(2, Yazi(baslik, true, 12), Yazi(deger, false, 20, true));
        if (alt != null) metin.Children.Add(Yazi(alt, true, 12));
        return new Border
        {
            Background = Brushes.White, BorderBrush = Cizgi, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(14), Child = Yatay(12, simge, metin),
        };
    }

    /// <summary>Öğeleri <paramref name="sutun"/> eşit sütuna dizer; <paramref name="minGenislik"/> bir sütunun en dar hâlidir.</summary>
    public static UIElement Izgara(IEnumerable<UIElement> ogeler, int sutun = 2, double yatay = 10, double minGenislik = 0)
    {
        var liste = ogeler.ToList();
        sutun = Math.Max(1, sutun);
        var g = new Grid();
        for (int i = 0; i < sutun; i++) g.ColumnDefinitions.Add(new ColumnDefinition { MinWidth = minGenislik });
        for (int i = 0; i < liste.Count; i++)
        {
            int c = i % sutun;
            if (c == 0) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (liste[i] is FrameworkElement f)
                f.Margin = new Thickness(c == 0 ? 0 : yatay / 2, i < sutun ? 0 : yatay, c == sutun - 1 ? 0 : yatay / 2, 0);
            Yerlestir(g, liste[i], i / sutun, c);
        }
        return g;
    }

    public static EsitIzgara DengeliIzgara(IEnumerable<UIElement> ogeler)
    {
        var liste = ogeler.ToList();
        var g = new EsitIzgara { Rows = 1, Columns = Math.Max(1, liste.Count) };
        for (int i = 0; i < liste.Count; i++)
        {
            if (liste[i] is FrameworkElement f) f.Margin = new Thickness(i == 0 ? 0 : 5, 0, i == liste.Count - 1 ? 0 : 5, 0);
            g.Children.Add(liste[i]);
        }
        return g;
    }

    public static TextBlock Ipucu(string metin)
        => new() { Text = metin, FontSize = 12, Foreground = Soluk, TextWrapping = TextWrapping.Wrap };

    /// <summary>Yazı: <paramref name="ince"/> soluk, <paramref name="kalin"/> kalın, <paramref name="li"/> eğik.</summary>
    public static TextBlock Yazi(string metin, bool ince = false, double boyut = 13, bool kalin = false, bool li = false)
    {
        var t = new TextBlock
        {
            Text = metin, FontSize = boyut, TextWrapping = TextWrapping.Wrap,
            FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal, FontStyle = li ? FontStyles.Italic : FontStyles.Normal,
        };
        if (ince) t.Foreground = Soluk;
        return t;
    }

    /// <summary>Renkli etiket; <paramref name="kucuk"/> daha küçük yazı ve dolgu.</summary>
    public static Border Rozet(string metin, string renk, bool kucuk = false) => new()
    {
        Background = Firca(renk, 0x26), CornerRadius = new CornerRadius(10),
        Padding = kucuk ? new Thickness(6, 1, 6, 1) : new Thickness(8, 2, 8, 2),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = metin, FontSize = kucuk ? 11 : 12, Foreground = Firca(renk), FontWeight = FontWeights.SemiBold },
    };

    public static TextBlock Kalin(string metin) => new() { Text = metin, FontWeight = FontWeights.Bold };

    /// <summary>Üstte ana satır, altta soluk (ya da <paramref name="altRengi"/> kaynağının renginde) ikinci satır.</summary>
    public static StackPanel IkiSatir(string ust, string? alt, bool kalin = false, string? altRengi = null)
    {
        var p = new StackPanel();
        p.Children.Add(new TextBlock { Text = ust, TextWrapping = TextWrapping.Wrap, FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal });
        if (!string.IsNullOrEmpty(alt))
        {
            var t = new TextBlock { Text = alt, FontSize = 11.5, Foreground = Soluk, TextWrapping = TextWrapping.Wrap };
            if (altRengi != null) t.SetResourceReference(TextBlock.ForegroundProperty, altRengi);
            p.Children.Add(t);
        }
        return p;
    }

    public static UIElement RenkliAd(string renkHex, string ad) => Yatay(6,
        new Border
        {
            Width = 14, Height = 14, CornerRadius = new CornerRadius(3), Background = Firca(renkHex),
            BorderBrush = Cizgi, BorderThickness = new Thickness(1),
        },
        new TextBlock { Text = ad });

    public static UIElement Bolum(string baslik, UIElement icerik) => Kart(icerik, baslik);

    /// <summary>Açılır seçim; <paramref name="bosSecilebilir"/> ise başa <paramref name="bosMetin"/> etiketli boş seçenek eklenir.</summary>
    public static SecimAlani Secim(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili = null,
        string? bosMetin = null, bool bosSecilebilir = false, object? ipucu = null)
        => new(etiket, ogeler, secili, bosMetin, bosSecilebilir, ipucu);

    /// <summary>Sayı girişi; <paramref name="negatif"/> değilse eksi değer geçersizdir.</summary>
    public static SayiAlani Sayi(string? etiket, decimal? deger = null, int basamak = 2, string? birim = null,
        bool negatif = false, object? ipucu = null)
        => new(etiket, deger, basamak, birim, negatif, ipucu);

    public static TarihAlani Tarih(string? etiket, DateTime? deger = null) => new(etiket, deger);

    /// <summary>Parçalar: düz metin ya da (metin, kalın) ikilisi.</summary>
    public static TextBlock ZenginYazi(params object[] parcalar)
    {
        var t = new TextBlock { TextWrapping = TextWrapping.Wrap };
        foreach (var p in parcalar)
            t.Inlines.Add(p is ValueTuple<string, bool> v
                ? new Run(v.Item1) { FontWeight = v.Item2 ? FontWeights.Bold : FontWeights.Normal }
                : new Run(Cevir.Metin(p)));
        return t;
    }

    /// <summary>Öğeyi tıklanabilir yapar; fare üstündeyken kenarını <paramref name="vurguFirca"/> kaynağıyla boyar.</summary>
    public static void Tiklanabilir(FrameworkElement hedef, Action tikla, string? vurguFirca = null)
    {
        hedef.Cursor = Cursors.Hand;
        hedef.MouseLeftButtonUp += (_, e) =>
        {
            if (EtkilesimliMi(e.OriginalSource, hedef)) return;
            e.Handled = true;
            tikla();
        };
        if (vurguFirca != null && hedef is Border b)
        {
            var eski = b.BorderBrush;
            b.MouseEnter += (_, _) => b.SetResourceReference(Border.BorderBrushProperty, vurguFirca);
            b.MouseLeave += (_, _) => b.BorderBrush = eski;
        }
    }

    /// <summary>Alanın türüne göre girdi: seçenekli → seçim, ilişkili → kayıt seçimi, sayı, tarih ya da metin.</summary>
    public static AlanKontrolu AlanGirdisi(Uygulama app, Alan alan, object? deger)
    {
        string etiket = Etiket(alan.Anahtar);
        if (alan.Secenekler is { Count: > 0 } secenekler)
        {
            var s = Secim(etiket, secenekler.Select(x => new SecimOgesi(x.Key, x.Value)),
                Cevir.NullVeyaBos(deger) ? null : Cevir.Metin(deger), "—", true);
            return new AlanKontrolu(alan.Anahtar, s, () => Cevir.NullVeyaBos(s.SeciliDeger) ? null : s.SeciliDeger);
        }
        if (alan.Iliski is { } iliski)
        {
            var s = Secim(etiket, app.Listele(iliski).Select(r => new SecimOgesi(r.Id.ToString(Inv), app.GorunumAdi(iliski, r.Id))),
                Cevir.Bos(deger) ? null : Cevir.Tam(deger).ToString(Inv), "—", true);
            return new AlanKontrolu(alan.Anahtar, s, () => Cevir.SayisalMi(s.SeciliDeger) ? Cevir.Tam(s.SeciliDeger) : null);
        }
        if (alan.Tur is "REAL" or "INTEGER")
        {
            bool tam = alan.Tur == "INTEGER";
            var s = Sayi(etiket, Cevir.NullVeyaBos(deger) ? null : Cevir.Ondalik(deger), tam ? 0 : 2, null, true);
            s.SabitBasamak = false;
            return new AlanKontrolu(alan.Anahtar, s, () => s.Deger is { } d ? tam ? (object)(long)d : d : null);
        }
        if (alan.Anahtar.Contains("tarih"))
        {
            // Gün değişmediyse saklı değer (saatiyle) korunur.
            string ham = Cevir.Metin(deger);
            var t = Tarih(etiket, Cevir.Tarih(deger));
            return new AlanKontrolu(alan.Anahtar, t, () => t.Deger is not { } d ? null
                : ham.Length > 0 && Cevir.Tarih(ham)?.Date == d.Date ? ham : d.ToString("yyyy-MM-dd", Inv));
        }
        var m = Metin(etiket, Cevir.Metin(deger));
        return new AlanKontrolu(alan.Anahtar, m, () => m.Deger.Length == 0 ? null : m.Deger);
    }

    public static Button SimgeButon(string ikon, string ipucu, Action tikla)
    {
        var b = new Button
        {
            Content = Simge(ikon), ToolTip = ipucu, Background = Brushes.Transparent, BorderBrush = Brushes.Transparent,
            Foreground = Firca("ana"), Padding = new Thickness(6, 2, 6, 2), Cursor = Cursors.Hand,
        };
        b.Click += (_, _) => tikla();
        return b;
    }

    public static UIElement Baglanti(string metin, Action tikla)
    {
        var h = new Hyperlink(new Run(metin));
        h.Click += (_, _) => tikla();
        return new TextBlock(h);
    }
}
