/*
 * Runs two end-to-end checks. One opens a brand-new file with the sector and loads the demo. The
 * other runs the sector's registered tests and compares a text dump of every table before and
 * after.
 */
using CY.Veri;
using Xunit;

namespace KaplamaHanePro.Tests;

/// <summary>Programın kendi yolu: yeni dosyada demo yüklenir, sektörün kayıtlı testleri çalışır.</summary>
public class ProgramTestleri
{
    [Fact]
    public void Demo_yeni_dosyada_yuklenir_ve_kayitlari_olusur()
    {
        // Opening a new file sets Yeni, which is the state in which the demo is loaded here.
        using var app = Uygulama.Ac(new KaplamaHaneProSektoru(), DemoDosyasi.YeniDosya());
        Assert.True(app.Yeni);
        app.DemoYukle();

        Assert.True(app.Say("cari", new Kosul { ["cari_tipi"] = new[] { "musteri", "musteri_tedarikci" } }) >= 4);
        Assert.NotEmpty(app.Listele("ekipman", new Kosul { ["uretim_hatti"] = 1 }));
        var kabul = app.Listele("kabul", null, "id ASC", 1).Single();
        Assert.Matches(@"^MK-\d{4}-0001$", kabul.Metin("kabul_no"));
        // The first line's barcode is the acceptance number with -01 appended.
        Assert.Equal(kabul.Metin("kabul_no") + "-01", app.Kalemler("kabul", kabul.Id)[0].Metin("barkod"));
        Assert.NotEmpty(app.Listele("parti"));
        var onayli = app.Listele("sertifika", new Kosul { ["durum"] = "onaylandi" });
        Assert.Equal(2, onayli.Count);
        Assert.All(onayli, s => Assert.Equal(8, s.Metin("dogrulama_kodu").Length));
    }

    [Fact]
    public void Kayitli_testler_gecer_ve_veriyi_degistirmez()
    {
        using var app = DemoDosyasi.Ac();
        // Joins every field of every row of every entity into one string, so any change anywhere
        // shows up as a difference.
        string Icerik() => string.Join("\n", app.Varliklar.SelectMany(v => app.Listele(v))
            .Select(k => string.Join("|", k.Select(p => Cevir.Metin(p.Value)))));
        string once = Icerik();

        var sonuclar = app.TestleriCalistir();

        // Expects exactly eight registered tests, each passing with its error shown on failure.
        Assert.Equal(8, sonuclar.Count);
        Assert.All(sonuclar, s => Assert.True(s.Basarili, s.Ad + ": " + s.Hata));
        Assert.Equal(once, Icerik());
    }
}
