// Stand-in for the missing CY framework: the WPF host that opens the data file and shows the windows.
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CY.Veri;

namespace CY.Arayuz;

public static class Baslat
{
    /// <summary>Veri dosyasını açar (ilk argüman, yoksa yerel uygulama verisinde), karşılama ve ana pencereyi gösterir.
    /// <c>--ekranlar klasör</c> ile her ekran senaryosunun görüntüsünü PNG olarak kaydedip çıkar.</summary>
    public static int Calistir(Sektor sektor, string[] args)
    {
        var arayuz = sektor as ArayuzSektoru;
        int e = Array.IndexOf(args, "--ekranlar");
        string? ekranKlasoru = e >= 0 && e + 1 < args.Length ? args[e + 1] : null;
        string? dosya = args.Where((a, i) => !a.StartsWith("--") && (e < 0 || i != e + 1)).FirstOrDefault();
        if (dosya is null)
        {
            string ad = arayuz?.Marka.AsciiAd is { Length: > 0 } a ? a : sektor.GetType().Name;
            string klasor = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ad);
            Directory.CreateDirectory(klasor);
            dosya = Path.Combine(klasor, ad + ".db");
        }

        using var app = Uygulama.Ac(sektor, dosya);
        Gezgin.App = app;
        if (arayuz?.Marka.Renk is { Length: > 0 } renk) Ui.AnaRengiAyarla(renk);
        FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage("tr-TR")));
        var uygulama = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        uygulama.Resources["LineStrongBrush"] = Ui.Firca("ana");
        uygulama.Resources["WarnBrush"] = Ui.Firca("turuncu");
        uygulama.DispatcherUnhandledException += (_, h) =>
        {
            if (h.Exception is Hata hata) app.Bildir("hata", hata.Message);
            else MessageBox.Show(h.Exception.Message, arayuz?.Marka.Ad, MessageBoxButton.OK, MessageBoxImage.Error);
            h.Handled = true;
        };

        if (ekranKlasoru != null)
        {
            if (app.Yeni)
            {
                app.DemoYukle();
                app.AyarYaz("firma_adi", arayuz?.DemoFirmaAdi);
            }
            Gezgin.Pencere = new AnaPencere(app, arayuz);
            return EkranlariKaydet(app, arayuz, Gezgin.Pencere, ekranKlasoru);
        }

        if (new GirisPenceresi(app, arayuz).ShowDialog() != true) return 1;
        var ana = new AnaPencere(app, arayuz);
        Gezgin.Pencere = ana;
        uygulama.MainWindow = ana;
        uygulama.ShutdownMode = ShutdownMode.OnMainWindowClose;
        return uygulama.Run(ana);
    }

    static int EkranlariKaydet(Uygulama app, ArayuzSektoru? sektor, AnaPencere pencere, string klasor)
    {
        Directory.CreateDirectory(klasor);
        foreach (var s in sektor?.EkranSenaryolari(app).ToList() ?? new List<EkranSenaryosu>())
        {
            string tur = s.Hedef.StartsWith("r:") ? "r" : "s";
            var gorunum = new System.Windows.Controls.Border
            {
                Width = 1280, Padding = new Thickness(24), Background = AnaPencere.Zemin,
                Child = pencere.Guvenli(() => pencere.SayfaGorunumu(tur, s.Hedef[2..], SayfaBaglami.Nesneden(s.Parametreler))),
            };
            gorunum.Measure(new Size(1280, double.PositiveInfinity));
            gorunum.Arrange(new Rect(gorunum.DesiredSize));
            gorunum.UpdateLayout();
            var resim = new RenderTargetBitmap((int)Math.Ceiling(gorunum.ActualWidth), Math.Max(1, (int)Math.Ceiling(gorunum.ActualHeight)),
                96, 96, PixelFormats.Pbgra32);
            resim.Render(gorunum);
            var kodlayici = new PngBitmapEncoder();
            kodlayici.Frames.Add(BitmapFrame.Create(resim));
            using var akis = File.Create(Path.Combine(klasor, s.Ad + ".png"));
            kodlayici.Save(akis);
        }
        return 0;
    }
}
