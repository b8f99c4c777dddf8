using CY.Veri;
using KaplamaHanePro;
using Xunit;

// The sector keeps state between a save's hooks in one static store keyed by record id: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KaplamaHanePro.Tests;

/// <summary>Programın açtığı gibi açılmış, demosu yüklü bir veri dosyası. Demo bir kez yüklenir; her test kendi kopyasını alır.</summary>
public static class DemoDosyasi
{
    /// <summary>
    /// The template is opened and loaded with demo data once per test run, and Lazy makes later
    /// callers reuse that file. The app is disposed before the path is returned, so the file is
    /// closed before any copy is made.
    /// </summary>
    static readonly Lazy<string> Sablon = new(() =>
    {
        string dosya = YeniDosya();
        using var app = Uygulama.Ac(new KaplamaHaneProSektoru(), dosya);
        app.DemoYukle();
        return dosya;
    });

    public static string YeniDosya() => Path.Combine(Path.GetTempPath(), "khp-" + Guid.NewGuid().ToString("N") + ".db");

    public static Uygulama Ac()
    {
        string dosya = YeniDosya();
        // Each test gets its own copy at a fresh temp path, so its writes never reach the template
        // or any other test.
        File.Copy(Sablon.Value, dosya);
        return Uygulama.Ac(new KaplamaHaneProSektoru(), dosya);
    }
}
