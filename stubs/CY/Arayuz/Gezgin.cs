// Stand-in for the missing CY framework: navigation, printing, the record form and outside links.
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using CY.Belge;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Sayfaların çağırdığı gezinme: kayıt, sayfa ve rapor açar, belge basar, kayıt formu gösterir.
/// Host açık uygulamayı ve ana pencereyi burada tutar.</summary>
public static class Gezgin
{
    internal static Uygulama? App { get; set; }
    internal static AnaPencere? Pencere { get; set; }

    static Uygulama Uyg => App ?? throw new InvalidOperationException("Açık veri dosyası yok.");
    static AnaPencere Ana => Pencere ?? throw new InvalidOperationException("Ana pencere açılmadı.");

    public static void Ac(string varlik, long id) => Ana.KayitAc(varlik, id);

    public static void Sayfa(string ad, object? parametreler = null) => Ana.SayfaAc("s", ad, parametreler);

    public static void Rapor(string ad, object? parametreler = null) => Ana.SayfaAc("r", ad, parametreler);

    /// <summary>Belgeyi PDF olarak üretir, kaydeder ve açar; belge verilemiyorsa nedeni bildirim olur.</summary>
    public static void Yazdir(string varlik, long id, string belge)
    {
        var app = Uyg;
        try
        {
            byte[] pdf = BelgeServisi.PdfUret(app, belge, id);
            string ad = (app.Sema.Belgeler.TryGetValue(belge, out var t) ? t.Baslik : belge) + " - " + app.GorunumAdi(varlik, id);
            DisaAktar.Ac(DisaAktar.Kaydet(app, ad + ".pdf", pdf));
        }
        catch (Hata e)
        {
            app.Bildir("hata", e.Message);
        }
    }

    /// <summary>Tablonun alanlarıyla kayıt formu açar (nesnenin özellikleri ön değerdir); kaydedilirse yeni kimliği döndürür.</summary>
    public static long? YeniKayit(string varlik, object? onDegerler = null)
        => Form(Uyg, varlik, null, SayfaBaglami.Nesneden(onDegerler).Parametreler);

    internal static long? Form(Uygulama app, string varlik, long? id, IReadOnlyDictionary<string, object?> degerler)
    {
        var v = app.Varlik(varlik);
        var kontroller = v.Alanlar.Where(a => !a.Hesaplanan)
            .Select(a => Ui.AlanGirdisi(app, a, degerler.TryGetValue(a.Anahtar, out var d) ? d : null)).ToList();
        var hata = new TextBlock { Foreground = Ui.Firca("kirmizi"), TextWrapping = TextWrapping.Wrap };
        var pencere = new Window
        {
            Title = (id is null ? "Yeni kayıt: " : "Düzenle: ") + v.Baslik, Width = 760, Height = 680,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = AnaPencere.Zemin,
        };
        if (Application.Current?.MainWindow is { IsVisible: true } sahip) pencere.Owner = sahip;
        // Kalemli tabloda (ör. kabul → kabul_kalem) kalem satırları: saklı olanlar kimlikleriyle; eklenir, çıkarılır.
        string kalemTablosu = varlik + "_kalem";
        bool kalemli = app.Varliklar.Contains(kalemTablosu);
        var kalemSatirlari = new List<(Border Kart, long Id, List<AlanKontrolu> Kontroller)>();
        var kalemPaneli = new StackPanel();
        void KalemEkle(Kayit k)
        {
            var ks = app.Varlik(kalemTablosu).Alanlar.Where(a => !a.Hesaplanan && a.Anahtar != varlik + "_id")
                .Select(a => Ui.AlanGirdisi(app, a, k[a.Anahtar])).ToList();
            Border kart = null!;
            kart = Ui.Kart(Ui.Form(ks.Select(x => ((UIElement)x.Girdi, AlanGenisligi.Ceyrek)).ToArray()), "Kalem",
                Ui.Buton("Çıkar", "hayalet", "geri", () =>
                {
                    kalemPaneli.Children.Remove(kart);
                    kalemSatirlari.RemoveAll(s => s.Kart == kart);
                }));
            kart.Margin = new Thickness(0, 0, 0, 8);
            kalemSatirlari.Add((kart, k.Id, ks));
            kalemPaneli.Children.Add(kart);
        }
        if (kalemli && id is > 0) app.Kalemler(varlik, id.Value).ForEach(KalemEkle);

        long? sonuc = null;
        var kaydet = Ui.Buton("Kaydet", "ana", "kaydet", () =>
        {
            static Kayit Oku(Kayit k, List<AlanKontrolu> ks)
            {
                foreach (var x in ks) k[x.Anahtar] = x.Deger;
                return k;
            }
            var veri = Oku(new Kayit(), kontroller);
            var kalemler = kalemli ? kalemSatirlari.Select(s => Oku(new Kayit { ["id"] = s.Id > 0 ? s.Id : null }, s.Kontroller)).ToList() : null;
            try
            {
                sonuc = app.Kaydet(varlik, veri, id, kalemler);
                KayitIslemleri.Duyur(varlik, sonuc.Value);
                pencere.DialogResult = true;
            }
            catch (DogrulamaHatasi e)
            {
                hata.Text = string.Join("\n", e.Hatalar.Select(h => Ui.Etiket(h.Key) + ": " + h.Value));
            }
            catch (Hata e)
            {
                hata.Text = e.Message;
            }
        });
        kaydet.IsDefault = true;
        var vazgec = Ui.Buton("Vazgeç", "hayalet", "geri", () => pencere.DialogResult = false);
        vazgec.IsCancel = true;
        var govde = Ui.Dikey(12, Ui.Form(kontroller.Select(k => ((UIElement)k.Girdi, AlanGenisligi.Normal)).ToArray()),
            kalemli ? Ui.Kart(Ui.Dikey(8, kalemPaneli, Ui.Buton("Kalem ekle", "ikincil", "ekle", () => KalemEkle(new Kayit()))),
                app.Varlik(kalemTablosu).Baslik) : null,
            hata, Ui.Yatay(8, kaydet, vazgec));
        pencere.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border { Padding = new Thickness(20), Child = govde },
        };
        pencere.ShowDialog();
        return sonuc;
    }
}

public static class Ileti
{
    /// <summary>Bağlantıyı (ör. wa.me adresi) sistemin varsayılan programıyla açar.</summary>
    public static void Baglanti(string adres)
    {
        try
        {
            Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true });
        }
        catch (Win32Exception e) when (Gezgin.App is { } app)
        {
            app.Bildir("hata", "Bağlantı açılamadı: " + e.Message);
        }
    }
}
