// Stand-in for the missing CY framework: the welcome window and the main window, built in code.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Karşılama: yeni dosyada firma adı ya da örnek veri, sonra e-posta ve şifre (boş: yönetici).</summary>
sealed class GirisPenceresi : Window
{
    readonly Uygulama app;
    readonly ArayuzSektoru? sektor;
    readonly ContentControl sag = new() { Margin = new Thickness(40), VerticalAlignment = VerticalAlignment.Center };

    public GirisPenceresi(Uygulama app, ArayuzSektoru? sektor)
    {
        this.app = app;
        this.sektor = sektor;
        var marka = sektor?.Marka;
        Title = marka?.Ad ?? "";
        Width = 940;
        Height = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.CanMinimize;

        var tanitim = Ui.Dikey(10,
            Beyaz(Ui.Simge(marka?.Ikon ?? "") + "  " + marka?.Ad, 28, true),
            Beyaz(sektor?.SektorSatiri ?? "", 14),
            Beyaz(sektor?.GirisBasligi ?? "", 20, true, 18),
            Beyaz(marka?.Slogan ?? "", 13));
        foreach (var madde in marka?.GirisMaddeleri ?? Array.Empty<string>())
        {
            var parca = madde.Split('|', 2);
            tanitim.Children.Add(Beyaz(parca.Length == 2 ? Ui.Simge(parca[0]) + "  " + parca[1] : madde, 13, false, 2));
        }
        tanitim.Children.Add(Beyaz(marka?.Surum is { Length: > 0 } s ? "Sürüm " + s : "", 11, false, 18));
        var sol = new Border { Background = Ui.Firca("ana"), Width = 450, Padding = new Thickness(36), Child = tanitim };
        var kok = new DockPanel();
        DockPanel.SetDock(sol, Dock.Left);
        kok.Children.Add(sol);
        kok.Children.Add(sag);
        Content = kok;
        sag.Content = app.Yeni ? FirmaAdimi() : GirisAdimi();
    }

    static TextBlock Beyaz(string metin, double boyut, bool kalin = false, double ust = 0) => new()
    {
        Text = metin, FontSize = boyut, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap,
        FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal, Margin = new Thickness(0, ust, 0, 0),
    };

    static TextBlock HataYazisi() => new() { Foreground = Ui.Firca("kirmizi"), TextWrapping = TextWrapping.Wrap };

    UIElement FirmaAdimi()
    {
        string etiket = sektor?.FirmaEtiketi is { Length: > 0 } e ? e : "Firma";
        var firma = Ui.Metin(etiket + " adı", null, sektor?.FirmaOrnegi);
        var hata = HataYazisi();
        var basla = Ui.Buton("Başla", "ana", "ileri", () =>
        {
            if (firma.Deger.Length == 0)
            {
                hata.Text = etiket + " adını yazın.";
                return;
            }
            app.AyarYaz("firma_adi", firma.Deger);
            sag.Content = GirisAdimi();
        });
        basla.IsDefault = true;
        var demo = Ui.Buton("Örnek verilerle dene", "ikincil", "katman", () =>
        {
            try
            {
                app.DemoYukle();
                app.AyarYaz("firma_adi", sektor?.DemoFirmaAdi);
                sag.Content = GirisAdimi();
            }
            catch (Hata h)
            {
                hata.Text = h.Message;
            }
        });
        demo.ToolTip = sektor?.DemoFirmaAdi;
        return Ui.Dikey(12, Ui.Yazi("Yeni veri dosyası", false, 20, true), Ui.Ipucu(app.Dosya), firma, hata, Ui.Yatay(8, basla, demo));
    }

    UIElement GirisAdimi()
    {
        var eposta = Ui.Metin("E-posta");
        var sifre = new PasswordBox { Padding = new Thickness(6, 4, 6, 4) };
        var sifreAlani = new StackPanel();
        Ui.EtiketEkle(sifreAlani, "Şifre");
        sifreAlani.Children.Add(sifre);
        var hata = HataYazisi();
        var gir = Ui.Buton("Giriş", "ana", "ileri", () =>
        {
            try
            {
                if (app.Kimlik.GirisYap(eposta.Deger, sifre.Password)) DialogResult = true;
                else hata.Text = "E-posta ya da şifre hatalı.";
            }
            catch (Hata h)
            {
                hata.Text = h.Message;
            }
        });
        gir.IsDefault = true;
        gir.HorizontalAlignment = HorizontalAlignment.Left;
        return Ui.Dikey(12, Ui.Yazi(app.Ayar("firma_adi") ?? "", false, 20, true), eposta, sifreAlani,
            Ui.Ipucu("Yönetici girişi için e-postayı ve şifreyi boş bırakın."), hata, gir);
    }
}

/// <summary>Ana pencere: solda gezinme (pano, sayfalar, raporlar, tablolar), ortada içerik, altta bildirimler.</summary>
sealed class AnaPencere : Window
{
    internal static readonly SolidColorBrush Zemin = Ui.Firca("#f3f4f6");

    readonly Uygulama app;
    readonly ScrollViewer alan = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    readonly StackPanel bildirimler = new() { Margin = new Thickness(16, 0, 16, 8) };
    readonly Stack<Action> gecmis = new();
    Action? gecerli;
    bool basaDon, yenilemeBekliyor;

    public AnaPencere(Uygulama app, ArayuzSektoru? sektor)
    {
        this.app = app;
        string firma = app.Ayar("firma_adi", "") ?? "";
        Title = (sektor?.Marka.Ad ?? "") + " · " + firma;
        Width = 1360;
        Height = 860;
        Background = Zemin;

        var ust = new Border
        {
            Background = Ui.Firca("ana"), Padding = new Thickness(16, 10, 16, 10),
            Child = Ui.Yatay(16, Beyaz((sektor?.Marka.Ad ?? "") + "  ", 16, true), Beyaz(firma, 13),
                Beyaz(app.Kimlik.Kullanici?.AdSoyad ?? "Yönetici", 13)),
        };
        var menu = Ui.Dikey(2);
        void Grup(string baslik) => menu.Children.Add(new TextBlock
        {
            Text = baslik.ToUpper(Ui.TrKultur), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Ui.Soluk, Margin = new Thickness(8, 14, 0, 2),
        });
        void Oge(string etiket, Action ac)
        {
            var b = Ui.Buton(etiket, "hayalet", "", ac);
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            menu.Children.Add(b);
        }
        Oge("Pano", Pano);
        Grup("Sayfalar");
        foreach (var ad in app.Davranis.Sayfalar.Keys) Oge(Baslik(ad), () => SayfaAc("s", ad, null));
        Grup("Raporlar");
        foreach (var ad in app.Davranis.Raporlar.Keys) Oge(Baslik(ad), () => SayfaAc("r", ad, null));
        Grup("Kayıtlar");
        foreach (var t in app.Varliklar.Where(t => !t.EndsWith("_kalem"))) Oge(app.Varlik(t).Baslik, () => ListeAc(t));
        if (app.Kimlik.Yonetici)
        {
            Grup("Yönetim");
            Oge("Testler", () => Git(() => Yerlestir(TestGorunumu)));
        }
        var sol = new Border
        {
            Background = Brushes.White, BorderBrush = Ui.Cizgi, BorderThickness = new Thickness(0, 0, 1, 0), Width = 250,
            Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new Border { Padding = new Thickness(8), Child = menu } },
        };

        var kok = new DockPanel();
        DockPanel.SetDock(ust, Dock.Top);
        DockPanel.SetDock(sol, Dock.Left);
        DockPanel.SetDock(bildirimler, Dock.Bottom);
        kok.Children.Add(ust);
        kok.Children.Add(sol);
        kok.Children.Add(bildirimler);
        kok.Children.Add(alan);
        Content = kok;

        app.Bildirildi += (_, _) => Dispatcher.InvokeAsync(BildirimleriGoster);
        KayitIslemleri.Degisti += (_, _) =>
        {
            if (yenilemeBekliyor) return;
            yenilemeBekliyor = true;
            Dispatcher.InvokeAsync(() =>
            {
                yenilemeBekliyor = false;
                gecerli?.Invoke();
            });
        };
        Pano();
    }

    static TextBlock Beyaz(string metin, double boyut, bool kalin = false) => new()
    {
        Text = metin, FontSize = boyut, Foreground = Brushes.White, FontWeight = kalin ? FontWeights.Bold : FontWeights.Normal,
    };

    string Baslik(string ad) => app.Sema.Basliklar.TryGetValue(ad, out var b) ? b : Ui.Etiket(ad);

    void BildirimleriGoster()
    {
        foreach (var (tur, mesaj) in app.BildirimleriAl())
        {
            var b = (FrameworkElement)Ui.Uyari(DateTime.Now.ToString("HH:mm") + "  " + mesaj, tur);
            b.Margin = new Thickness(0, 4, 0, 0);
            bildirimler.Children.Insert(0, b);
            while (bildirimler.Children.Count > 3) bildirimler.Children.RemoveAt(3);
        }
    }

    // ---- gezinme

    void Git(Action ciz)
    {
        if (gecerli != null) gecmis.Push(gecerli);
        gecerli = ciz;
        basaDon = true;
        ciz();
    }

    void Geri()
    {
        if (gecmis.Count == 0) return;
        gecerli = gecmis.Pop();
        basaDon = true;
        gecerli();
    }

    void Pano() => Git(() => Yerlestir(PanoGorunumu));

    internal void ListeAc(string varlik) => Git(() => Yerlestir(() => ListeGorunumu(varlik)));

    internal void KayitAc(string varlik, long id) => Git(() => Yerlestir(() => KayitGorunumu(varlik, id)));

    /// <summary>Sayfa ("s") ya da rapor ("r") açar; bağlamın Yenile'si sayfayı güncel parametrelerle yeniden çizer.</summary>
    internal void SayfaAc(string tur, string ad, object? parametreler)
    {
        Action ciz = null!;
        var b = SayfaBaglami.Nesneden(parametreler, () =>
        {
            if (gecerli == ciz) ciz();
        });
        ciz = () => Yerlestir(() => SayfaGorunumu(tur, ad, b));
        Git(ciz);
    }

    void Yerlestir(Func<FrameworkElement> kur)
    {
        double konum = basaDon ? 0 : alan.VerticalOffset;
        basaDon = false;
        alan.Content = new Border { Padding = new Thickness(24), Child = Guvenli(kur) };
        alan.UpdateLayout();
        alan.ScrollToVerticalOffset(konum);
    }

    /// <summary>Görünümü kurar; kurulurken çıkan hata görünümün yerine yazılır.</summary>
    internal FrameworkElement Guvenli(Func<FrameworkElement> kur)
    {
        try
        {
            return kur();
        }
        catch (Exception e)
        {
            return Baslikli("Görüntülenemedi", Ui.Uyari(e.Message, "hata"));
        }
    }

    static UIElement? Eleman(object? o) => o switch
    {
        null => null,
        UIElement e => e,
        SayfaIcerigi s => s.Icerik,
        _ => Ui.Yazi(Cevir.Metin(o)),
    };

    FrameworkElement Baslikli(string baslik, UIElement? icerik, string? alt = null, IEnumerable<UIElement>? aksiyonlar = null)
    {
        var ust = new DockPanel { Margin = new Thickness(0, 0, 0, 16) };
        var sag = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (var a in aksiyonlar ?? Enumerable.Empty<UIElement>())
        {
            if (a is FrameworkElement f) f.Margin = new Thickness(8, 0, 0, 4);
            sag.Children.Add(a);
        }
        DockPanel.SetDock(sag, Dock.Right);
        ust.Children.Add(sag);
        if (gecmis.Count > 0)
        {
            var geri = Ui.SimgeButon("geri", "Geri", Geri);
            geri.FontSize = 18;
            geri.Margin = new Thickness(0, 0, 8, 0);
            DockPanel.SetDock(geri, Dock.Left);
            ust.Children.Add(geri);
        }
        var basliklar = Ui.Dikey(2, Ui.Yazi(baslik, false, 22, true));
        if (!string.IsNullOrEmpty(alt)) basliklar.Children.Add(Ui.Yazi(alt, true, 13));
        ust.Children.Add(basliklar);
        return Ui.Dikey(0, ust, icerik);
    }

    // ---- görünümler

    FrameworkElement PanoGorunumu()
    {
        var govde = Ui.Dikey(16);
        foreach (var (_, bolum) in app.Davranis.PanoBolumleri)
        {
            object? sonuc;
            try
            {
                sonuc = bolum(app);
            }
            catch (Exception e)
            {
                sonuc = Ui.Uyari(e.Message, "hata");
            }
            if (Eleman(sonuc) is { } e2) govde.Children.Add(Ui.Kart(e2));
        }
        if (govde.Children.Count == 0) govde.Children.Add(Ui.Kart(Ui.Bos("Panoda gösterilecek bölüm yok.", "pano")));
        return Baslikli("Pano", govde, (app.Ayar("firma_adi", "") ?? "") + " · " + Tr.TarihBicim(Tr.Bugun()));
    }

    internal FrameworkElement SayfaGorunumu(string tur, string ad, SayfaBaglami b)
    {
        var kayitlar = tur == "r" ? app.Davranis.Raporlar : app.Davranis.Sayfalar;
        if (!kayitlar.TryGetValue(ad, out var ciz)) throw new Hata((tur == "r" ? "Rapor" : "Sayfa") + " tanımlı değil: " + ad);
        object sonuc = ciz(app, b);
        return sonuc is SayfaIcerigi s
            ? Baslikli(s.Baslik ?? Baslik(ad), s.Icerik, s.AltBaslik, s.Aksiyonlar)
            : Baslikli(Baslik(ad), Eleman(sonuc));
    }

    /// <summary>Kayıtlı testler: düğmeyle çalıştırılır, her testin adı, sonucu ve iletisi listelenir.</summary>
    FrameworkElement TestGorunumu()
    {
        var sonuc = new ContentControl { Content = Ui.Kart(Ui.Bos("Testler henüz çalıştırılmadı.", "onay")) };
        var calistir = Ui.Buton("Testleri çalıştır", "ana", "ileri", () => sonuc.Content = Ui.Kart(Ui.Tablo(
            [new TabloSutunu("Test"), new TabloSutunu("Sonuç"), new TabloSutunu("İleti", false, "2*")],
            app.TestleriCalistir().Select(t => new object?[] { t.Ad, t.Basarili ? "Geçti" : "Kaldı", t.Hata }), bos: "Kayıtlı test yok.")));
        return Baslikli("Testler", sonuc, app.Davranis.Testler.Count + " kayıtlı test", [calistir]);
    }

    static bool SayiMi(Alan a) => a.Tur is "REAL" or "INTEGER" && a.Iliski is null && a.Secenekler is null;

    static string SanalMetin(object? v) => v is decimal or double or float ? Tr.SayiBicim(v, 2) : Cevir.Metin(v);

    FrameworkElement ListeGorunumu(string varlik)
    {
        var v = app.Varlik(varlik);
        var alanlar = v.Alanlar.Take(8).ToList();
        var sanallar = app.Davranis.Sanallar.GetValueOrDefault(varlik) ?? new();
        var renkler = app.Davranis.SatirRenkleri.GetValueOrDefault(varlik) ?? new();
        var kayitlar = app.Listele(varlik, null, "id DESC", 500);
        var sutunlar = alanlar.Select(a => new TabloSutunu(Ui.Etiket(a.Anahtar), SayiMi(a)))
            .Concat(sanallar.Keys.Select(s => new TabloSutunu(Ui.Etiket(s), true)));
        var satirlar = kayitlar.Select(k => alanlar.Select(a => (object?)app.Goster(varlik, a.Anahtar, k[a.Anahtar]))
            .Concat(sanallar.Values.Select(f => (object?)SanalMetin(f(k, app)))).ToList());
        var tablo = new TabloGorunumu(sutunlar, satirlar, null, i => Gezgin.Ac(varlik, kayitlar[i].Id), "Kayıt yok.", false, true,
            i => renkler.Select(f => f(kayitlar[i], app)).FirstOrDefault(r => r != null));
        var aksiyonlar = new List<UIElement>();
        if (app.Kimlik.Izin(varlik, "yaz"))
            aksiyonlar.Add(Ui.Buton("Yeni", "ana", "ekle", () =>
            {
                if (Gezgin.YeniKayit(varlik) is { } id) KayitAc(varlik, id);
            }));
        return Baslikli(v.Baslik, Ui.Kart(tablo), kayitlar.Count + " kayıt" + (kayitlar.Count == 500 ? " (son 500)" : ""), aksiyonlar);
    }

    FrameworkElement KayitGorunumu(string varlik, long id)
    {
        var v = app.Varlik(varlik);
        var k = app.Bul(varlik, id) ?? throw new Hata(v.Baslik + ": kayıt bulunamadı.");
        var sanallar = app.Davranis.Sanallar.GetValueOrDefault(varlik) ?? new();
        var govde = Ui.Dikey(16);
        govde.Children.Add(Ui.Kart(Ui.TanimListesi(v.Alanlar
            .Select(a => (Ui.Etiket(a.Anahtar), (string?)app.Goster(varlik, a.Anahtar, k[a.Anahtar])))
            .Concat(sanallar.Select(s => (Ui.Etiket(s.Key), (string?)SanalMetin(s.Value(k, app))))).ToArray()), "Bilgiler"));

        string kalemTablosu = varlik + "_kalem";
        if (app.Varliklar.Contains(kalemTablosu))
        {
            var kv = app.Varlik(kalemTablosu);
            var ka = kv.Alanlar.Where(a => a.Anahtar != varlik + "_id").Take(8).ToList();
            govde.Children.Add(Ui.Kart(Ui.Tablo(ka.Select(a => new TabloSutunu(Ui.Etiket(a.Anahtar), SayiMi(a))),
                app.Kalemler(varlik, id).Select(r => ka.Select(a => (object?)app.Goster(kalemTablosu, a.Anahtar, r[a.Anahtar]))),
                bos: "Kalem yok."), kv.Baslik));
        }

        foreach (var ek in app.Davranis.DetayEkleri.GetValueOrDefault(varlik) ?? new())
            if (Eleman(ek(k, app)) is { } e) govde.Children.Add(e);

        var dugmeler = new List<UIElement>();
        var kosullar = app.Davranis.IslemKosullari.GetValueOrDefault(varlik);
        if (app.Sema.Islemler.TryGetValue(varlik, out var islemler))
            for (int no = 0; no < islemler.Count; no++)
            {
                var islem = islemler[no];
                if (kosullar != null && kosullar.TryGetValue(no, out var kosul) && !kosul(k, app)) continue;
                dugmeler.Add(Ui.Buton(islem.Ad, "ikincil", "ileri", () => Gezgin.Sayfa(islem.Sayfa, new { v = varlik, id })));
            }
        foreach (var (belge, tanim) in app.Sema.Belgeler)
            if (tanim.Varlik == varlik && (!app.Davranis.BelgeKosullari.TryGetValue(belge, out var izin) || izin(k, app)))
                dugmeler.Add(Ui.Buton(tanim.Baslik, "hayalet", "yazdir", () => Gezgin.Yazdir(varlik, id, belge)));
        if (app.Kimlik.Izin(varlik, "yaz"))
        {
            dugmeler.Add(Ui.Buton("Düzenle", "ikincil", "kaydet",
                () => Gezgin.Form(app, varlik, id, k.ToDictionary(x => x.Key, x => x.Value))));
            dugmeler.Add(Ui.Buton("Sil", "tehlike", "uyari", () => Sil(varlik, id)));
        }

        govde.Children.Add(Ui.Kart(Ui.Tablo(
            [new TabloSutunu("Zaman"), new TabloSutunu("İşlem"), new TabloSutunu("Kullanıcı"), new TabloSutunu("Açıklama", false, "2*")],
            app.KayitGecmisi(varlik, id).Select(g => new object?[]
            {
                Tr.TarihSaatBicim(g["zaman"]), IslemAdi(g.Metin("islem")),
                g.Tam("kullanici_id") == 0 ? "Yönetici" : app.KullaniciAdi(g.Tam("kullanici_id")), g.Metin("aciklama"),
            }), bos: "Kayıt geçmişi yok."), "Kayıt geçmişi"));
        return Baslikli(v.Baslik + " · " + app.GorunumAdi(varlik, id), govde, null, dugmeler);
    }

    string IslemAdi(string islem) => app.Davranis.IslemAdlari.TryGetValue(islem, out var ad) ? ad : islem switch
    {
        "ekle" => "Eklendi",
        "guncelle" => "Güncellendi",
        "sil" => "Silindi",
        _ => islem,
    };

    void Sil(string varlik, long id)
    {
        if (MessageBox.Show(this, "Bu kayıt silinsin mi?", Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (!KayitIslemleri.Dene(app, () => app.Sil(varlik, id))) return;
        app.Bildir("basari", "Kayıt silindi.");
        gecerli = null;
        ListeAc(varlik);
        KayitIslemleri.Duyur(varlik, id);
    }
}
