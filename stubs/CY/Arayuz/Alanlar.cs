// Stand-in for the missing CY framework: the input fields the pages and the record form read values from.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace CY.Arayuz;

public enum AlanGenisligi { Ceyrek, Normal, Geniş }

public sealed record SecimOgesi(string Deger, string Etiket);

/// <summary>Etiketli metin kutusu; boşken ipucu yazısı görünür.</summary>
public sealed class MetinAlani : StackPanel
{
    public MetinAlani(string? etiket, string? deger, string? ipucu)
    {
        Ui.EtiketEkle(this, etiket);
        Kutu = new TextBox { Text = deger ?? "", Padding = new Thickness(6, 4, 6, 4) };
        var kutu = new Grid();
        kutu.Children.Add(Kutu);
        if (!string.IsNullOrEmpty(ipucu))
        {
            var yazi = new TextBlock { Text = ipucu, Foreground = Ui.Soluk, Margin = new Thickness(9, 5, 0, 0), IsHitTestVisible = false };
            void Guncelle() => yazi.Visibility = Kutu.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Kutu.TextChanged += (_, _) => Guncelle();
            Guncelle();
            kutu.Children.Add(yazi);
        }
        Children.Add(kutu);
    }

    public TextBox Kutu { get; }
    public string Deger => Kutu.Text.Trim();
}

/// <summary>Sayı kutusu: "12,5" (virgüllü) ya da "12.5" okunur; geçersiz girişte kenar kırmızıdır.</summary>
public sealed class SayiAlani : StackPanel
{
    readonly TextBox kutu = new() { TextAlignment = TextAlignment.Right, Padding = new Thickness(6, 4, 6, 4) };
    readonly int basamak;
    readonly bool negatif;
    bool sabitBasamak = true;

    public SayiAlani(string? etiket, decimal? deger, int basamak, string? birim, bool negatif, object? ipucu)
    {
        this.basamak = Math.Max(0, basamak);
        this.negatif = negatif;
        ToolTip = ipucu;
        Ui.EtiketEkle(this, etiket);
        var satir = new DockPanel();
        if (birim != null)
        {
            var b = new TextBlock { Text = birim, Foreground = Ui.Soluk, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(b, Dock.Right);
            satir.Children.Add(b);
        }
        satir.Children.Add(kutu);
        Children.Add(satir);
        Deger = deger;
        kutu.TextChanged += (_, _) =>
        {
            if (kutu.Text.Trim().Length > 0 && Deger is null) kutu.BorderBrush = Ui.Firca("kirmizi");
            else kutu.ClearValue(Control.BorderBrushProperty);
        };
        kutu.LostFocus += (_, _) =>
        {
            if (Deger is { } d) Deger = d;
        };
    }

    /// <summary>true iken değer her zaman <c>basamak</c> ondalıkla yazılır.</summary>
    public bool SabitBasamak
    {
        get => sabitBasamak;
        set
        {
            sabitBasamak = value;
            if (Deger is { } d) Deger = d;
        }
    }

    public decimal? Deger
    {
        get
        {
            string s = kutu.Text.Trim();
            if (s.Length == 0) return null;
            var kultur = s.Contains(',') ? Ui.TrKultur : CultureInfo.InvariantCulture;
            if (!decimal.TryParse(s, NumberStyles.Number, kultur, out var d) || d < 0 && !negatif) return null;
            return d;
        }
        set => kutu.Text = value is { } d
            ? d.ToString(sabitBasamak && basamak > 0 ? "0." + new string('0', basamak) : sabitBasamak ? "0" : "0.##########", Ui.TrKultur)
            : "";
    }
}

public sealed class TarihAlani : StackPanel
{
    readonly DatePicker secici = new();

    public TarihAlani(string? etiket, DateTime? deger)
    {
        Ui.EtiketEkle(this, etiket);
        secici.SelectedDate = deger;
        Children.Add(secici);
    }

    public DateTime? Deger
    {
        get => secici.SelectedDate;
        set => secici.SelectedDate = value;
    }
}

public sealed class SecimAlani : StackPanel
{
    readonly ComboBox kutu = new() { DisplayMemberPath = nameof(SecimOgesi.Etiket), Padding = new Thickness(6, 4, 6, 4) };
    readonly List<SecimOgesi> ogeler;

    public SecimAlani(string? etiket, IEnumerable<SecimOgesi> ogeler, string? secili, string? bosMetin, bool bosSecilebilir, object? ipucu)
    {
        ToolTip = ipucu;
        Ui.EtiketEkle(this, etiket);
        this.ogeler = ogeler.ToList();
        if (bosSecilebilir || secili is null && bosMetin != null) this.ogeler.Insert(0, new SecimOgesi("", bosMetin ?? ""));
        kutu.ItemsSource = this.ogeler;
        SeciliDeger = secili;
        kutu.SelectionChanged += (_, _) => Degisti?.Invoke(this, EventArgs.Empty);
        Children.Add(kutu);
    }

    /// <summary>Seçili öğenin değeri; boş seçenekte "".</summary>
    public string? SeciliDeger
    {
        get => (kutu.SelectedItem as SecimOgesi)?.Deger;
        set => kutu.SelectedItem = ogeler.FirstOrDefault(o => o.Deger == (value ?? ""));
    }

    public event EventHandler? Degisti;
}

/// <summary>Bir tablo alanının girdisi: <see cref="Deger"/> kaydedilecek değeri verir (boşsa null).</summary>
public sealed class AlanKontrolu
{
    readonly Func<object?> okuyucu;

    public AlanKontrolu(string anahtar, FrameworkElement girdi, Func<object?> okuyucu)
    {
        Anahtar = anahtar;
        Girdi = girdi;
        this.okuyucu = okuyucu;
    }

    public string Anahtar { get; }
    public FrameworkElement Girdi { get; }
    public object? Deger => okuyucu();
}
