// Stand-in for the missing CY framework: panels, the table view and the page result type.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CY.Arayuz;

/// <summary>Dikey yığın: sonradan eklenenler dahil her öğenin üstünde <see cref="Aralik"/> kadar boşluk bırakır.</summary>
public class Yigin : StackPanel
{
    public double Aralik { get; set; }

    protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
    {
        base.OnVisualChildrenChanged(visualAdded, visualRemoved);
        if (visualAdded is FrameworkElement f && Children.Count > 1 && Children.IndexOf(f) > 0)
            f.Margin = new Thickness(f.Margin.Left, f.Margin.Top + Aralik, f.Margin.Right, f.Margin.Bottom);
    }
}

/// <summary>Eşit genişlikte hücrelerden tek satır.</summary>
public class EsitIzgara : UniformGrid { }

/// <summary>Sayfanın döndürdüğü içerik: başlık, alt başlık ve üst sağdaki düğmeler.</summary>
public sealed class SayfaIcerigi
{
    public SayfaIcerigi(UIElement icerik, string? baslik = null)
    {
        Icerik = icerik;
        Baslik = baslik;
    }

    public UIElement Icerik { get; }
    public string? Baslik { get; }
    public string? AltBaslik { get; set; }
    public List<UIElement> Aksiyonlar { get; } = new();
}

/// <summary>Tablo sütunu: <c>sayi</c> sağa yaslı, <c>genislik</c> WPF ızgara uzunluğu ("Auto", "2*", "100"),
/// <c>tekSatir</c> uzun metni kesip tek satırda tutar.</summary>
public sealed class TabloSutunu
{
    public TabloSutunu(string baslik, bool sayi = false, string genislik = "Auto", double minGenislik = 0, bool tekSatir = false)
    {
        Baslik = baslik;
        Sayi = sayi;
        MinGenislik = minGenislik;
        TekSatir = tekSatir;
        try { Genislik = (GridLength)new GridLengthConverter().ConvertFromInvariantString(genislik)!; }
        catch (Exception e) when (e is FormatException or NotSupportedException) { Genislik = GridLength.Auto; }
    }

    public TabloSutunu(string baslik, string Genislik) : this(baslik, false, Genislik) { }

    public string Baslik { get; }
    public bool Sayi { get; }
    public GridLength Genislik { get; }
    public double MinGenislik { get; }
    public bool TekSatir { get; }
}

/// <summary>Izgara tablo: başlık, satırlar (hücre: metin, sayı ya da öğe), toplam satırı; satır tıklaması
/// <c>satirlar</c> içindeki sırayı verir. Sayfalanırsa ilk satırlar ve "tümünü göster" düğmesi çizilir.</summary>
public class TabloGorunumu : Border
{
    const int SayfaBoyu = 30;
    static readonly SolidColorBrush Zebra = Ui.Firca("#f9fafb");
    static readonly SolidColorBrush ToplamZemini = Ui.Firca("#f3f4f6");

    readonly List<TabloSutunu> sutunlar;
    readonly List<List<object?>> satirlar;
    readonly List<object?>? toplam;
    readonly Action<int>? onSatir;
    readonly string? bos;
    readonly bool alternatif;
    readonly Func<int, string?>? satirRengi;
    readonly Dictionary<int, int> satirSirasi = new();
    readonly Grid izgara = new();
    int gosterilen;

    internal TabloGorunumu(IEnumerable<TabloSutunu> sutunlar, IEnumerable<IEnumerable<object?>> satirlar, IEnumerable<object?>? toplam,
        Action<int>? onSatir, string? bos, bool alternatif, bool sayfalansin, Func<int, string?>? satirRengi)
    {
        this.sutunlar = sutunlar.ToList();
        this.satirlar = satirlar.Select(s => s.ToList()).ToList();
        this.toplam = toplam?.ToList();
        this.onSatir = onSatir;
        this.bos = bos;
        this.alternatif = alternatif;
        this.satirRengi = satirRengi;
        gosterilen = sayfalansin ? Math.Min(SayfaBoyu, this.satirlar.Count) : this.satirlar.Count;
        if (onSatir != null)
        {
            izgara.Cursor = Cursors.Hand;
            izgara.MouseLeftButtonUp += Tikla;
        }
        Ciz();
    }

    void Ciz()
    {
        izgara.Children.Clear();
        izgara.RowDefinitions.Clear();
        izgara.ColumnDefinitions.Clear();
        satirSirasi.Clear();
        foreach (var s in sutunlar) izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = s.Genislik, MinWidth = s.MinGenislik });
        if (sutunlar.Count == 0) izgara.ColumnDefinitions.Add(new ColumnDefinition());

        Satir(sutunlar.Select(s => (object?)s.Baslik).ToList(), null, true, true);
        for (int i = 0; i < gosterilen; i++)
        {
            satirSirasi[izgara.RowDefinitions.Count] = i;
            Brush? zemin = satirRengi?.Invoke(i) is { } renk ? Ui.Firca(renk, 0x26) : alternatif && i % 2 == 1 ? Zebra : null;
            Satir(satirlar[i], zemin, false, false);
        }
        if (satirlar.Count == 0)
        {
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Ui.Yerlestir(izgara, new TextBlock
            {
                Text = bos ?? "Kayıt yok.", Foreground = Ui.Soluk, Margin = new Thickness(8, 14, 8, 14),
                HorizontalAlignment = HorizontalAlignment.Center,
            }, izgara.RowDefinitions.Count - 1, 0, izgara.ColumnDefinitions.Count);
        }
        if (toplam != null) Satir(toplam, ToplamZemini, true, false);

        var kok = new StackPanel();
        kok.Children.Add(izgara);
        if (gosterilen < satirlar.Count)
        {
            var hepsi = Ui.Buton($"Tümünü göster ({satirlar.Count})", "hayalet", "ileri", () =>
            {
                gosterilen = satirlar.Count;
                Ciz();
            });
            hepsi.HorizontalAlignment = HorizontalAlignment.Left;
            kok.Children.Add(hepsi);
        }
        Child = kok;
    }

    void Satir(List<object?> hucreler, Brush? zemin, bool kalin, bool baslik)
    {
        int r = izgara.RowDefinitions.Count;
        izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Ui.Yerlestir(izgara, new Border
        {
            Background = zemin ?? Brushes.Transparent, BorderBrush = Ui.Cizgi,
            BorderThickness = new Thickness(0, 0, 0, baslik ? 2 : 1),
        }, r, 0, izgara.ColumnDefinitions.Count);
        for (int c = 0; c < sutunlar.Count && c < hucreler.Count; c++)
            Ui.Yerlestir(izgara, Hucre(hucreler[c], sutunlar[c], kalin, baslik), r, c);
    }

    static UIElement Hucre(object? deger, TabloSutunu sutun, bool kalin, bool baslik)
    {
        var hizalama = sutun.Sayi ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        UIElement icerik;
        if (deger is UIElement e)
        {
            if (e is FrameworkElement f) f.HorizontalAlignment = hizalama;
            icerik = e;
        }
        else
        {
            var t = new TextBlock
            {
                Text = deger is IFormattable b ? b.ToString(null, Ui.TrKultur) : deger?.ToString() ?? "",
                FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal,
                TextAlignment = sutun.Sayi ? TextAlignment.Right : TextAlignment.Left,
                TextWrapping = sutun.TekSatir ? TextWrapping.NoWrap : TextWrapping.Wrap,
                TextTrimming = sutun.TekSatir ? TextTrimming.CharacterEllipsis : TextTrimming.None,
            };
            if (baslik) t.Foreground = Ui.Soluk;
            icerik = t;
        }
        return new Border { Padding = new Thickness(8, 6, 8, 6), VerticalAlignment = VerticalAlignment.Center, Child = icerik };
    }

    void Tikla(object sender, MouseButtonEventArgs e)
    {
        if (Ui.EtkilesimliMi(e.OriginalSource, izgara)) return;
        DependencyObject? o = e.OriginalSource as DependencyObject, cocuk = null;
        while (o != null && o != izgara)
        {
            cocuk = o;
            o = o is Visual ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o);
        }
        if (o == izgara && cocuk is UIElement u && satirSirasi.TryGetValue(Grid.GetRow(u), out int i))
        {
            e.Handled = true;
            onSatir!(i);
        }
    }
}
