// Stand-in for the missing CY framework: the host's print service (document heading, registered documents to PDF).
using CY.Veri;

namespace CY.Belge;

/// <summary>Belge üretimi: başlıklı yazıcı ve sektörün kaydettiği belgelerin PDF'i.</summary>
public static class BelgeServisi
{
    /// <summary>
    /// Firma adı (<c>firma_adi</c> ayarı), belge adı, alt başlık ve tarihle başlayan boş belge. <paramref name="yatay"/>:
    /// yatay A4. <paramref name="ek"/> çağıranlarca hep boş geçilir ve başlıkta kullanılmaz.
    /// </summary>
    public static BelgeYazici Yazici(Uygulama app, string baslik, string? altBaslik, object? ek, DateTime tarih, bool yatay)
        => new(app.Ayar("firma_adi") ?? string.Empty, baslik, altBaslik, tarih, yatay);

    /// <summary>
    /// <paramref name="belge"/> anahtarıyla kayıtlı belgeyi <paramref name="id"/> kaydı için üretir. Belgenin koşulu
    /// (<c>BelgeKosulu</c>) kaydı geri çeviriyorsa <see cref="Hata"/> verir.
    /// </summary>
    public static byte[] PdfUret(Uygulama app, string belge, long id)
    {
        if (!app.Sema.Belgeler.TryGetValue(belge, out var tanim) || !app.Davranis.Belgeler.TryGetValue(belge, out var yaz))
            throw new Hata($"Tanımlı olmayan belge: {belge}.");
        var kayit = app.Bul(tanim.Varlik, id) ?? throw new Hata($"{tanim.Baslik}: kayıt bulunamadı (#{id}).");
        if (app.Davranis.BelgeKosullari.TryGetValue(belge, out var kosul) && !kosul(kayit, app))
            throw new Hata($"{tanim.Baslik} bu kayıt için basılamaz ({app.GorunumAdi(tanim.Varlik, id)}).");

        var yazici = Yazici(app, tanim.Baslik, app.GorunumAdi(tanim.Varlik, id), null, Saat.Bugun, false);
        yaz(yazici, kayit, app);
        return yazici.Pdf();
    }
}
