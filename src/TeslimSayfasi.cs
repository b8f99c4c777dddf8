/*
 * Builds the delivery and dispatch screen. For each customer with work waiting, ready and return
 * quantities become rows that can be ticked, with a notify-and-reconcile strip and dispatch
 * fields. The live row controls are kept in SevkSecimi records, which SevkOlustur reads when its
 * button is pressed. Bildir, SevkOlustur and FaturaOlustur run their work inside
 * KayitIslemleri.Dene, then announce changes and either navigate or redraw. When the context asks
 * for a dispatch, Ciz hands off to EIrsaliye, which rebuilds rows from the stored dispatch lines
 * for display and for export.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Veri;

namespace KaplamaHanePro;

/// <summary>
/// Teslim / sevk ekranı: müşteri malı mutabakatı, WhatsApp ile "iş hazır" bildirimi, sevk irsaliyesi
/// (iade edilebilir adet) ve e-İrsaliye kalem dökümü.
/// </summary>
public static class TeslimSayfasi
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Teslim ekranını, bağlam.Al("v") "sevk" ise e-İrsaliye dökümünü çizer.</summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // The export view is drawn only when the view value is "sevk", an id is present and that
        // id resolves to a dispatch record; if any of these fails, the main screen is drawn.
        if (Kh.Metin(b.Al("v")) == "sevk" && b.Id is { } ayrintiId
            && app.Bul("sevk", ayrintiId) is { } sevkArac)
            return EIrsaliye(app, b, sevkArac);

        bool fiyatGorur = Kh.FiyatGorur(app);
        bool yazar = app.Kimlik.Izin("sevk", "yaz");
        var teslim = Kh.TeslimBekleyenler(app);

        // Totals across all customers: adet counts only processed units, tutar adds each
        // customer's processed amount, and bildirilmemis counts customers with at least one
        // unnotified ready line.
        long adet = 0;
        decimal tutar = 0;
        int bildirilmemis = 0;
        var musteriler = new List<UIElement>();
        foreach (var (cariId, kalemler) in teslim)
        {
            // A customer whose record cannot be found is skipped, so its items stay out of every
            // total.
            if (app.Bul("cari", cariId) is not { } cari) continue;
            var satirlar = new List<object?[]>();
            var secimler = new List<SevkSecimi>();
            int enEski = 0;
            decimal cariTutar = 0;
            bool tumBildirilmis = true;
            foreach (var r in kalemler)
            {
                // The returnable quantity is units ruled for return minus returns already shipped,
                // floored at zero; for example, 5 ruled and 7 shipped gives 0.
                long hazir = r.Tam("hazir_adet"), iade = Math.Max(0, r.Tam("iade_adet") - r.Tam("sevk_iade_adet"));
                // A line counts as notified if it has a notification stamp or nothing on it is
                // ready, so a single unnotified ready line marks the whole customer as unnotified.
                tumBildirilmis &= !r.Bos("hazir_bildirimi") || hazir == 0;
                // Each item yields up to two rows, one for processed units and one for returns,
                // and a zero quantity yields no row.
                foreach (var (tur, miktar) in new[] { ("islenmis", hazir), ("iade", iade) })
                    if (miktar > 0)
                    {
                        // Waiting days are counted only for processed rows; enEski keeps the
                        // largest value, which drives the 7-day badge.
                        int gun = tur == "islenmis" ? Kh.GunSay(r["hazir_tarihi"]) : 0;
                        enEski = Math.Max(enEski, gun);
                        // The amount is prorated by quantity: tutar 1000, adet 40 and miktar 10
                        // give 250. A zero adet gives 0 instead of dividing by zero. Return rows
                        // show an amount but do not add to cariTutar or adet.
                        decimal satirTutar = r.Tam("adet") > 0 ? r.Ondalik("tutar") * miktar / r.Tam("adet") : 0;
                        if (tur == "islenmis") { cariTutar += satirTutar; adet += miktar; }
                        decimal ardiye = tur == "islenmis" ? Kh.Ardiye(app, r, cari) : 0;

                        var kutu = new CheckBox { IsChecked = true, IsEnabled = yazar, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Seç" };
                        var adetAlani = Ui.Sayi(null, miktar);
                        adetAlani.Width = 84;
                        adetAlani.SabitBasamak = false;
                        // The record holds the controls themselves, so the tick and the quantity
                        // are read at click time, including any edits the user made.
                        secimler.Add(new SevkSecimi(kutu, adetAlani, r.Id, tur));
                        // The cells follow the column order declared for tablo below, and the
                        // amount cell is added under the same fiyatGorur condition as its column,
                        // so rows and headers stay aligned.
                        var satir = new List<object?> { kutu, adetAlani, Ui.Kalin(r.Metin("barkod")), Ui.IkiSatir(Tr.Kisalt(r.Metin("parca_tanimi"), 40), r.Bos("musteri_irsaliye_no") ? null : "İrs. " + r.Metin("musteri_irsaliye_no")), r.Bos("ral_kodu") ? string.Empty : KhArayuz.RalRozet(r["ral_kodu"]), tur == "iade" ? Ui.Rozet("İşlenmeden iade", "pembe") : Ui.Rozet("Hazır", "yesil"), tur == "islenmis" ? KhArayuz.BeklemeRozeti(gun) : "—" };
                        if (fiyatGorur) satir.Add(KhArayuz.SagIkiSatir(Tr.ParaBicim(satirTutar), ardiye > 0 ? "ardiye önerisi " + Tr.ParaBicim(ardiye) : null, false, "WarnBrush"));
                        satirlar.Add([.. satir]);
                    }
            }

            tutar += cariTutar;
            if (!tumBildirilmis) bildirilmemis++;
            // The Tutar column is spread in only when prices are visible, which matches the
            // optional cell added to each row.
            var tablo = Ui.Tablo([new(string.Empty, false, "34"), new("Adet", Genislik: "100"), new("Barkod", Genislik: "Auto"), new("Parça", false, "2*", 150), new("RAL", Genislik: "Auto"), new("Tür", Genislik: "Auto"), new("Bekleme", Genislik: "Auto"), .. fiyatGorur ? [new TabloSutunu("Tutar", true, "Auto")] : new TabloSutunu[]{}], satirlar);
            // The WhatsApp button appears only if some item has a ready quantity, so a customer
            // with only returns gets no notify button.
            var secilecek = kalemler.Where(r => r.Tam("hazir_adet") > 0).ToList();
            // Üst şerit: bildirim rozetleri, WhatsApp bildirimi ve mutabakat.
            var ust = KhArayuz.Satir(
                tumBildirilmis ? Ui.Rozet("Bildirildi", "yesil") : Ui.Rozet("Bildirilmedi", "turuncu"),
                enEski >= 7 ? Ui.Rozet(enEski + " gündür bekliyor", "kirmizi") : null,
                secilecek.Count > 0 ? Ui.Buton("WhatsApp ile \"iş hazır\" bildir", "ikincil", "whatsapp", () => Bildir(app, cariId, () =>
                {
                    // After notifying, both the dispatch and receipt listings are announced and
                    // the page is redrawn, so the new notification stamps show up.
                    KayitIslemleri.Duyur("sevk", 0);
                    KayitIslemleri.Duyur("kabul", 0);
                    b.Yenile();
                })) : null,
                Ui.Buton("Mutabakat", "hayalet", "terazi", () => Gezgin.Rapor("mutabakat", new { cari = cariId })));

            // These fields are created once per customer card, so each card's dispatch button
            // reads only its own plate, receiver, driver and weighbridge values.
            var plaka = Ui.Metin("Plaka"); var teslimAlan = Ui.Metin("Teslim alan"); var sofor = Ui.Metin("Şoför");
            var kantar = Ui.Sayi("Çıkış kantarı (kg)", birim: "kg");
            var alanlar = Ui.Form((plaka, AlanGenisligi.Ceyrek), (teslimAlan, AlanGenisligi.Ceyrek), (sofor, AlanGenisligi.Ceyrek), (kantar, AlanGenisligi.Ceyrek));
            var sevk = yazar ? Ui.Buton("Seçilenlerle sevk irsaliyesi oluştur", "ana", "kamyon", () => SevkOlustur(app, cariId, secimler, plaka.Deger, teslimAlan.Deger, sofor.Deger, kantar.Deger)) : null;
            var govde = Ui.Dikey(10, ust, tablo, alanlar, KhArayuz.Satir(sevk));
            govde.Margin = new Thickness(0, 0, 0, 4);
            musteriler.Add(Ui.Kart(govde, Kh.CariKisaAd(cari) + (fiyatGorur ? " · " + Tr.ParaBicim(cariTutar) + " + KDV" : string.Empty)));
        }

        var ozet = new List<UIElement>
        {
            Ui.Istatistik("Hazır bekleyen", Tr.SayiBicim(adet) + " adet", "onay", "yesil", teslim.Count + " müşteri"),
            Ui.Istatistik("Bildirilmemiş müşteri", bildirilmemis.ToString(Inv), "mesaj", bildirilmemis > 0 ? "turuncu" : "gri")
        };
        if (fiyatGorur) ozet.Add(Ui.Istatistik("Hazır iş tutarı", Tr.ParaBicim(tutar), "para", "mavi", "KDV hariç"));
        var kok = Ui.Dikey(16, Ui.Izgara(ozet, ozet.Count, 16, 200));
        if (musteriler.Count == 0)
            kok.Children.Add(Ui.Kart(Ui.Bos("Hazır ya da iade bekleyen iş yok.", "onay")));
        foreach (var m in musteriler) kok.Children.Add(m);
        // Only the office role sees this. The query groups dispatched lines that are unbilled and
        // have a positive amount by customer. n counts distinct dispatches, and the oldest first
        // dispatch is listed first.
        if (Kh.Rol(app, "ofis"))
        {
            // Sevk edildi ama henüz faturaya bağlanmayan kalemler; fatura taslağı buradan üretilir.
            var faturalanacak = app.Db.Satirlar(
                "SELECT s.`cari_id`, COUNT(DISTINCT s.`id`) AS n, COALESCE(SUM(sk.`tutar`),0) AS t, " +
                "MIN(s.`sevk_tarihi`) AS ilk FROM `sevk_kalem` sk JOIN `sevk` s ON s.`id` = sk.`sevk_id` " +
                "WHERE s.`durum` = 'sevk_edildi' AND COALESCE(sk.`faturalandi`,0) = 0 " +
                "AND sk.`fatura_id` IS NULL AND sk.`tutar` > 0 GROUP BY s.`cari_id` ORDER BY MIN(s.`sevk_tarihi`) ASC");
            var tablo = Ui.Tablo(
                [new("Müşteri", false, "2*"), new("Sevk", true, "Auto"), new("İlk sevk", Genislik: "Auto"), new("Tutar (KDV hariç)", true, "Auto"), new(string.Empty, Genislik: "Auto")],
                [.. faturalanacak.Select(r =>
                {
                    // The customer id is copied into a local variable, so each row's button lambda
                    // captures its own customer.
                    long cariId = r.Tam("cari_id");
                    return new object?[] { app.GorunumAdi("cari", cariId), r.Tam("n").ToString(Inv), Tr.TarihBicim(r["ilk"]), Tr.ParaBicim(r["t"]),
                        Ui.Buton("Fatura taslağı oluştur", "ikincil", "fis", () => FaturaOlustur(app, cariId)) };
                })], bos: "Faturalanmamış sevk yok.", alternatif: false);
            kok.Children.Add(Ui.Kart(tablo, "Faturalanmamış sevkler"));
        }
        kok.Children.Add(Ui.Ipucu("Yalnızca kalite onayı almış (hazır) ve uygunsuzlukta \"iade\" kararı verilmiş adetler sevk edilebilir. WhatsApp düğmesi mesajı şablondan hazırlar ve bildirim zamanını kabule yazar; mesajı siz gönderirsiniz (otomatik gönderim yoktur)."));
        var icerik = new SayfaIcerigi(kok) { Aksiyonlar = { Ui.Buton("Müşteri malı mutabakatı", "hayalet", "terazi", () => Gezgin.Rapor("mutabakat")) } };
        return icerik;
    }

    /// <summary>
    /// The customer's ready lines are fetched again from the database rather than taken from the
    /// screen. A missing customer, no ready work or no usable phone number each raise an error
    /// inside Dene. Each receipt is stamped before the link is opened and the screen is refreshed.
    /// </summary>
    private static void Bildir(Uygulama app, long cariId, Action yenile)
    {
        var cari = app.Bul("cari", cariId);
        KayitIslemleri.Dene(app, () =>
        {
            if (cari is null) throw new Hata("Müşteri seçilmedi.");
            var hazir = Kh.TeslimBekleyenler(app, cariId).SelectMany(g => g.Kalemler).Where(r => r.Tam("hazir_adet") > 0).ToList();
            if (hazir.Count == 0) throw new Hata("Bu müşterinin hazır işi yok.");
            var url = Kh.Whatsapp(Kh.CariTelefon(cari), Kh.HazirMesaj(app, cari, hazir));
            if (url is null) throw new Hata("Müşteri kartında WhatsApp / telefon numarası yok.");
            // Distinct gives a receipt with several ready lines exactly one stamp and one log
            // entry.
            foreach (long kabulId in hazir.Select(r => r.Tam("kabul_id")).Distinct())
            {
                app.Db.Guncelle("kabul", new Kayit { ["hazir_bildirimi"] = Tr.Simdi() }, kabulId);
                app.KayitEkle("hazir_bildirimi", "kabul", kabulId, Kh.CariKisaAd(cari));
            }
            Ileti.Baglanti(url);
            yenile();
        });
    }

    private sealed record SevkSecimi(CheckBox Kutu, SayiAlani Adet, long KalemId, string Tur);

    private static void SevkOlustur(Uygulama app, long cariId, List<SevkSecimi> secimler, string plaka, string teslimAlan,
        string? sofor, decimal? kantar)
    {
        // The selection is filtered at click time: rows that are unticked or have zero quantity
        // are dropped. The decimal quantity is cast to long, which truncates, so 12.7 becomes 12.
        var satirlar = secimler.Where(s => s.Kutu.IsChecked == true && s.Adet.Deger > 0)
            .Select(s => new Kayit { ["kabul_kalem_id"] = s.KalemId, ["adet"] = (long)s.Adet.Deger!, ["islem_durumu"] = s.Tur })
            .ToList();
        // sid is set inside the lambda; if Dene reports failure, the method returns before looking
        // the dispatch up.
        long sid = 0;
        if (!KayitIslemleri.Dene(app, () =>
        {
            // The empty check runs inside Dene, so an empty selection is reported through its
            // error path rather than saved.
            if (satirlar.Count == 0) throw new Hata("Sevk edilecek barkodları seçin.");
            // The header and its lines are saved in one Kaydet call, and each line carries the
            // item id, the quantity and whether it is processed or a return.
            sid = app.Kaydet("sevk", new Kayit { ["cari_id"] = cariId, ["sevk_tarihi"] = Tr.Simdi(), ["plaka"] = Kh.Metin(plaka), ["teslim_alan"] = Kh.Metin(teslimAlan),
                ["sofor"] = Kh.Metin(sofor), ["cikis_kantar_kg"] = kantar }, kalemler: satirlar);
        })) return;
        // The null-forgiving lookup relies on Kaydet having succeeded and returned the new id.
        var sevk = app.Bul("sevk", sid)!;
        app.Bildir("basari", sevk.Metin("sevk_no") + " sevk irsaliyesi oluşturuldu.");
        KayitIslemleri.Duyur("sevk", sid); KayitIslemleri.Duyur("kabul", 0);
        Gezgin.Ac("sevk", sid);
    }

    /// <summary>
    /// The office role is checked again inside the action, even though the button is built only for
    /// that role.
    /// </summary>
    private static void FaturaOlustur(Uygulama app, long cariId)
    {
        long? fid = null;
        if (!KayitIslemleri.Dene(app, () =>
        {
            if (!Kh.Rol(app, "ofis")) throw new Hata("Fatura taslağını ofis / muhasebe oluşturur.");
            // A null draft id means there was nothing to bill, and it is turned into an error; the
            // fid null check after Dene guards the navigation as well.
            fid = Kh.FaturaTaslagi(app, cariId) ?? throw new Hata("Faturalanmamış sevk kalemi yok.");
        }) || fid is null) return;
        app.Bildir("basari", "Fatura taslağı oluşturuldu; entegratörde kestikten sonra numarasını girip \"Kesildi\" yapın.");
        KayitIslemleri.Duyur("fatura", fid.Value);
        Gezgin.Ac("fatura", fid.Value);
    }
    #region e-İrsaliye (sevk dökümü)
    /// <summary>
    /// There are thirteen headers, and EIrsaliyeSatirlari must emit its values in exactly this
    /// order for the display and for export.
    /// </summary>
    private static readonly string[] EIrsaliyeBasliklari = ["Sevk no", "Sevk tarihi", "Alıcı", "VKN/TCKN", "Plaka", "Sıra", "Barkod", "Mal / hizmet açıklaması", "Miktar", "Birim", "Adet", "Kg", "Müşteri irsaliye no"];

    /// <summary>
    /// Sevk irsaliyesindeki kalemleri e-İrsaliye yükleme şablonu kolon sırasıyla verir. Yasal irsaliyeyi
    /// entegratör kestiği için dosyayı siz taşırsınız.
    /// </summary>
    private static List<object?[]> EIrsaliyeSatirlari(Uygulama app, Kayit sevk)
    {
        // If the customer is missing, the title and tax-number cells become empty strings instead
        // of failing.
        var cari = app.Bul("cari", sevk.Tam("cari_id"));
        var satirlar = new List<object?[]>();
        int sira = 0;
        foreach (var kalem in app.Kalemler("sevk", sevk.Id))
        {
            var barkod = app.Bul("kabul_kalem", kalem.Tam("kabul_kalem_id"));
            // The customer's waybill number comes from the receipt behind the line's barcode; a
            // missing barcode record or a null result gives an empty string.
            string musteriIrs = barkod is null ? string.Empty : app.Db.DegerMetin(
                "SELECT `musteri_irsaliye_no` FROM `kabul` WHERE `id` = ?", barkod.Tam("kabul_id")) ?? string.Empty;
            // Sıra is pre-incremented, so numbering starts at 1. Miktar is the count as an
            // invariant string and Adet the raw number. Kg is rounded to two places and formatted
            // with the Turkish comma, for example 12.5 becomes "12,50".
            satirlar.Add([sevk.Metin("sevk_no"), Tr.TarihBicim(sevk["sevk_tarihi"]), cari?.Metin("unvan") ?? string.Empty,
                cari?.Metin("vkn_tckn") ?? string.Empty, sevk.Metin("plaka"), ++sira, barkod?.Metin("barkod") ?? string.Empty, kalem.Metin("aciklama"),
                kalem.Tam("adet").ToString(Inv), "Adet", kalem.Tam("adet"), Kh.Yuvarla(kalem.Ondalik("kg"), 2).ToString("0.00", CultureInfo.GetCultureInfo("tr-TR")), musteriIrs
            ]);
        }
        return satirlar;
    }

    /// <summary>Sevk irsaliyesi içeriğini e-İrsaliye yükleme şablonu olarak CSV/Excel'e verir.</summary>
    private static object EIrsaliye(Uygulama app, SayfaBaglami b, Kayit sevk)
    {
        // These rows are used for the on-screen table only; the export button builds the rows
        // again when it is clicked.
        var satirlar = EIrsaliyeSatirlari(app, sevk);
        // The numeric columns get the true flag, and the description column takes the star width
        // with a 220 minimum.
        var tablo = Ui.Tablo(EIrsaliyeBasliklari.Select(x => new TabloSutunu(x, x is "Miktar" or "Adet" or "Kg" or "Sıra",
            x == "Mal / hizmet açıklaması" ? "3*" : "Auto", x == "Mal / hizmet açıklaması" ? 220d : 0)), satirlar, bos: "Sevk kalemi yok.");
        var indir = Ui.Buton("Excel / CSV olarak kaydet", "ana", "indir", () =>
            DisaAktar.Tablo(app, "e-irsaliye-" + sevk.Metin("sevk_no"), "e-İrsaliye", EIrsaliyeBasliklari,
                EIrsaliyeSatirlari(app, sevk).Select(s => (IReadOnlyList<object?>)s).ToList()));
        var govde = Ui.Dikey(16,
            Ui.Uyari("Bu döküm e-İrsaliye entegratörünüze ya da muhasebe programınıza aktarılmak üzere hazırlanır; program e-İrsaliye göndermez. Entegratörde düzenlenen irsaliye numarasını sevk kaydına girin.", "bilgi"),
            Ui.Kart(tablo, sevk.Metin("sevk_no") + " · " + app.GorunumAdi("cari", sevk.Tam("cari_id")) + " · " + Tr.TarihSaatBicim(sevk["sevk_tarihi"]), indir));
        // The "Hazır işler" action clears the context parameters before redrawing, which removes
        // the view value so Ciz falls back to the main screen.
        return new SayfaIcerigi(govde, "e-İrsaliye kalem dökümü") { AltBaslik = sevk.Metin("sevk_no"), Aksiyonlar =
        {
            Ui.Buton("Sevk irsaliyesi", "hayalet", "yazdir", () => Gezgin.Yazdir("sevk", sevk.Id, "sevk-irsaliyesi")),
            Ui.Buton("Hazır işler", "hayalet", "geri", () => { b.Parametreler.Clear(); b.Yenile(); }),
        } };
    }
    #endregion
}
