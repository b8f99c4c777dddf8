/*
 * Saves records shaped like the entry form's output, where every non-computed field is present and
 * blank ones are null. It then checks that defaults are still filled in. It also checks that an
 * intake entered with a date but no time is counted by the reconciliation report for that period.
 */
using System.Reflection;
using CY.Veri;
using Xunit;

namespace KaplamaHanePro.Tests;

public class FormTestleri
{
    /// <summary>Kayıt formunun gönderdiği gibi: tablonun her alanı var, boş bırakılanlar null.</summary>
    static Kayit Form(Uygulama app, string varlik, Kayit dolu)
    {
        var k = new Kayit();
        // Every non-computed field is first set to null and the given values are merged over them.
        // Defaults must therefore replace explicit nulls, not only missing keys.
        foreach (var a in app.Varlik(varlik).Alanlar.Where(a => !a.Hesaplanan)) k[a.Anahtar] = null;
        return k.Birlestir(dolu);
    }

    [Fact]
    public void Formdan_yeni_kayit_varsayilanlari_alir_ve_gunle_girilen_kabul_mutabakata_girer()
    {
        using var app = DemoDosyasi.Ac();
        long cari = app.Kaydet("cari", Form(app, "cari", new Kayit { ["unvan"] = "Yeni Metal Ltd.", ["cari_tipi"] = "musteri" }));
        long hat = app.Kaydet("ekipman", Form(app, "ekipman", new Kayit { ["ad"] = "Yeni hat", ["uretim_hatti"] = 1 }));
        long hizmet = app.Listele("hizmet", null, "id ASC", 1)[0].Id;
        string bas = Tr.TarihEkle(Tr.Bugun(), -3);
        long Kabul(string? tarih, long adet) => app.Kaydet("kabul", Form(app, "kabul", new Kayit { ["cari_id"] = cari, ["kabul_tarihi"] = tarih }), null,
            [Form(app, "kabul_kalem", new Kayit { ["hizmet_id"] = hizmet, ["adet"] = adet, ["kg"] = 10, ["m2"] = 2 })]);
        var bugunku = app.Bul("kabul", Kabul(null, 5));
        var gunle = app.Bul("kabul", Kabul(bas, 8));

        Assert.Equal(1L, app.Bul("cari", cari).Tam("aktif"));
        Assert.Equal("aktif", app.Bul("ekipman", hat).Metin("durum"));
        Assert.Equal("normal", bugunku.Metin("oncelik"));
        // An intake saved with a null date gets today's date with a time of day; one given only a
        // day is stored at midnight.
        Assert.Matches("^" + Tr.Bugun() + @" \d\d:\d\d:\d\d$", bugunku.Metin("kabul_tarihi"));
        Assert.Equal(bas + " 00:00:00", gunle.Metin("kabul_tarihi"));
        // Hazirla is private and static, so it is called by reflection with the customer, a start
        // three days back, and today. Giren of 13 is 5 + 8 pieces, which shows that the
        // midnight-stamped intake falls inside the range.
        var veri = typeof(MutabakatRaporu).GetMethod("Hazirla", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [app, cari, bas, Tr.Bugun()])!;
        Assert.Equal(13L, veri.GetType().GetProperty("Giren")!.GetValue(veri));
    }
}
