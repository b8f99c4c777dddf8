// Müşteri malı mutabakatı: seçilen müşterinin dönemdeki her kabuldeki her kalemi için
// GİREN – SEVK EDİLEN (işlenmiş + iade) – ATÖLYE FİRESİ = KALAN adet tablosu. Kaplamada malın
// ağırlığı değişse de adet değişmez; kalan adet üzerinden mutabakat yapılır, giriş kg ile
// sevk edilen kg arasındaki fark bilgi olarak (çinko/boya ağırlığı) gösterilir. Ekstre PDF ve
// Excel olarak da alınabilir.
namespace KaplamaHanePro;

using System.Windows;
using System.Windows.Controls;
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using static KaplamaHanePro.Kh;

using static CY.Veri.Tr;

public static class MutabakatRaporu
{
    /// <summary>
    /// Invariant culture keeps customer ids and yyyy-MM-dd dates free of the machine's locale, so
    /// the values written into the page parameters parse back the same way on the next draw.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Headers for the PDF table and the Excel sheet. Their order must match the eleven values
    /// built in SatirMetni and Excel, and it repeats the on-screen column order in Ciz.
    /// </summary>
    static readonly string[] Basliklar =
    {
        "Kabul", "Barkod", "Parça", "Giren adet", "Giren kg", "İşlenmiş sevk", "İade", "Atölye firesi", "Kalan adet", "Kalan kg", "Kaplama ağırlığı (kg)"
    };

    /// <summary>
    /// Reads the "cari", "bas" and "bit" page parameters and always shows the filter row. Then it
    /// shows either an empty-state card or the summary cards, the item table and the PDF/Excel
    /// actions. Göster writes new parameters and calls Yenile, so Ciz runs again with them.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        // A missing or non-numeric "cari" becomes 0. When the id matches no listed customer, cari
        // stays null and the empty state is returned.
        long cariId = Cevir.SayisalMi(Metin(b.Al("cari"))) ? Cevir.Tam(Metin(b.Al("cari"))) : 0;
        // With no usable start date, the range begins 90 days before today. A missing end date
        // defaults to today.
        string bas = Alan.TarihCoz(Metin(b.Al("bas"))) ?? Tr.TarihEkle(Tr.Bugun(), -90);
        string bit = Alan.TarihCoz(Metin(b.Al("bit"))) ?? Tr.Bugun();

        // Only musteri and musteri_tedarikci customers are offered, ordered by title. A parameter
        // id outside this list also leaves cari null.
        List<Kayit> cariler = app.Listele("cari", new Kosul { ["cari_tipi"] = new[] { "musteri", "musteri_tedarikci" } }, "unvan ASC");
        Kayit? cari = cariler.FirstOrDefault(c => c.Id == cariId);
        SecimAlani secim = Ui.Secim(null, cariler.Select(c => new SecimOgesi(c.Id.ToString(Inv), c.Metin("unvan"))),
            cari != null ? cariId.ToString(Inv) : null, "Müşteri seçin");
        secim.Width = 320;
        TarihAlani basGirdi = Ui.Tarih(null, Tr.TarihCoz(bas));
        basGirdi.Width = 150;
        TarihAlani bitGirdi = Ui.Tarih(null, Tr.TarihCoz(bit));
        bitGirdi.Width = 150;
        Button goster = Ui.Buton("Göster", "ikincil", "filtre", () =>
        {
            // Clearing first means a selection the user has emptied drops the old "cari" value
            // instead of keeping it. A date picker with no value falls back to the current bas or
            // bit.
            b.Parametreler.Clear();
            if (!Cevir.Bos(secim.SeciliDeger)) b.Parametreler["cari"] = secim.SeciliDeger;
            b.Parametreler["bas"] = basGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bas;
            b.Parametreler["bit"] = bitGirdi.Deger?.ToString("yyyy-MM-dd", Inv) ?? bit;
            b.Yenile();
        });
        TextBlock tarih = Ui.Yazi("Kabul tarihi", ince: true);
        WrapPanel filtre = KhArayuz.Satir(secim, tarih, basGirdi, Ui.Yazi("–", true), bitGirdi, goster);

        if (cari == null)
        {
            return Ui.Dikey(16, Ui.Kart(filtre), Ui.Kart(Ui.Bos("Mutabakat için müşteri seçin. Giren, sevk edilen (işlenmiş / iade), atölye firesi ve kalan adet barkod bazında listelenir.", "terazi")));
        }

        // The data is loaded once for the screen. The export buttons call Hazirla again when
        // clicked, so an export reflects the data at click time.
        Veri veri = Hazirla(app, cariId, bas, bit);

        // A row click uses its index into veri.Satirlar to open the acceptance, so the table rows
        // must stay in the same order as that list.
        TabloGorunumu tablo = Ui.Tablo(new[]
        {
            new TabloSutunu("Kabul"),
            new TabloSutunu("Barkod"),
            new TabloSutunu("Parça", false, "2*", 160),
            new TabloSutunu("Giren adet", sayi: true),
            new TabloSutunu("Giren kg", sayi: true),
            new TabloSutunu("İşlenmiş sevk", sayi: true),
            new TabloSutunu("İade", sayi: true),
            new TabloSutunu("Atölye firesi", sayi: true),
            new TabloSutunu("Kalan adet", sayi: true),
            new TabloSutunu("Kalan kg", sayi: true),
            new TabloSutunu("Kaplama ağırlığı (kg)", sayi: true)
        }, veri.Satirlar.Select(s =>
        {
            // A remaining count of zero or less shows a plain "0". A positive count also shows how
            // many days the goods have been inside, counted from the acceptance date.
            Kayit r = s.R;
            return new object?[]
            {
                Tr.TarihBicim(r["kabul_tarihi"]),
                Ui.Kalin(r.Metin("barkod")),
                Ui.IkiSatir(r.Metin("parca_tanimi"), r.Bos("musteri_irsaliye_no") ? null : "İrs. " + r.Metin("musteri_irsaliye_no")),
                Tr.SayiBicim(r["adet"]),
                Tr.SayiBicim(r["kg"], 1),
                Tr.SayiBicim(s.Isl),
                Tr.SayiBicim(r["sevk_iade_adet"]),
                Tr.SayiBicim(r["fire_adet"]),
                r.Tam("kalan_adet") <= 0 ? "0" : KhArayuz.SagIkiSatir(Tr.SayiBicim(r["kalan_adet"]), (Kh.GunSay(r["kabul_tarihi"]) + " gündür içeride"), true, null),
                Tr.SayiBicim(r["kalan_kg"], 1),
                s.Fark != 0 ? Tr.SayiBicim(s.Fark, 1) : "—"
            };
        }).ToList(), new object?[] { Ui.Kalin("Toplam"), null, null, Ui.Kalin(Tr.SayiBicim(veri.Giren)), Tr.SayiBicim(veri.Gkg, 1), Tr.SayiBicim(veri.Isl), Tr.SayiBicim(veri.Iade), Tr.SayiBicim(veri.Fire), Ui.Kalin(Tr.SayiBicim(veri.Kalan)), Tr.SayiBicim(veri.Kkg, 1), Tr.SayiBicim(veri.Fark, 1) }, i => Gezgin.Ac("kabul", veri.Satirlar[i].R.Tam("kabul_id")),
            "Bu dönemde kabul yok.");

        // The "Çıkan" card adds processed and returned counts, since both leave the workshop. The
        // waste card turns red only when total waste is above zero.
        EsitIzgara kartlar = Ui.DengeliIzgara(new[]
        {
            Ui.Istatistik("Giren", Tr.SayiBicim(veri.Giren) + " adet", "gelen", "mavi", Tr.SayiBicim(veri.Gkg) + " kg"),
            Ui.Istatistik("Çıkan", Tr.SayiBicim(veri.Isl + veri.Iade) + " adet", "gonder", "yesil", "İşlenmiş " + Tr.SayiBicim(veri.Isl) + " · iade " + Tr.SayiBicim(veri.Iade)),
            Ui.Istatistik("Atölye firesi", Tr.SayiBicim(veri.Fire) + " adet", "uyari", veri.Fire > 0 ? "kirmizi" : "gri"),
            Ui.Istatistik("Kalan (içeride)", Tr.SayiBicim(veri.Kalan) + " adet", "depo", "turuncu", Tr.SayiBicim(veri.Kkg) + " kg")
        });

        Yigin sayfa = Ui.Dikey(16,
            Ui.Kart(filtre),
            kartlar,
            Ui.Kart(tablo, cari.Metin("unvan") + " · " + Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit)),
            Ui.Ipucu("Mutabakat adet üzerinden yapılır: kalan = giren − sevk edilen (işlenmiş + iade) − atölye firesi. " +
                "Sevk edilen kg ile giriş kg arasındaki fark kaplama (çinko / boya) ağırlığıdır ve ayrıca gösterilir."));

        Button pdf = Ui.Buton("Mutabakat ekstresi (PDF)", "hayalet", "pdf", () =>
        {
            // The null-forgiving cari! holds, because a null cari returned before these buttons
            // were built. The file name ends with the period's end date.
            DisaAktar.Pdf(app, Belge(app, cari, bas, bit, Hazirla(app, cariId, bas, bit)), "Mutabakat - " + cari!.Metin("unvan") + " - " + bit);
        });
        Button excel = Ui.Buton("Excel", "hayalet", "excel", () => { Excel(app, cari, bas, bit, Hazirla(app, cariId, bas, bit)); });
        return new SayfaIcerigi(sayfa) { Aksiyonlar = { pdf, excel } };
    }

    /// <summary>Dönemdeki kabul kalemlerini tara ve mutabakat satırlarını hazırla. Satırlar kabul tarihine göre artan.</summary>
    static Veri Hazirla(Uygulama app, long cariId, string bas, string bit)
    {
        // The running totals are summed over the same rows that go into satirlar, so the footer
        // equals the column sums.
        var satirlar = new List<Satir>();
        long giren = 0, isl = 0, iade = 0, fire = 0, kalan = 0;
        decimal gkg = 0, kkg = 0, fark = 0;

        // İptal edilen sevkler ve iade dökümleri atlanır.
        const string kaplamaSevkFil = " AND COALESCE(s.`durum`,'') != 'iptal' AND COALESCE(sk.`islem_durumu`,'islenmis') != 'iade'";
        // Only non-cancelled acceptances of this customer inside the date range are read. They are
        // ordered by acceptance date, then by the item's sira.
        string kalemSql = "SELECT kk.*, k.`kabul_no`, k.`kabul_tarihi`, k.`musteri_irsaliye_no` FROM `kabul_kalem` kk JOIN `kabul` k ON k.`id` = kk.`kabul_id` " +
            "WHERE k.`cari_id` = ? AND k.`kabul_tarihi` >= ? AND k.`kabul_tarihi` <= ? AND COALESCE(k.`durum`,'') != 'iptal' ORDER BY k.`kabul_tarihi` ASC, kk.`sira` ASC";
        // Adding 00:00:00 and 23:59:59 makes both the start day and the end day inclusive when
        // kabul_tarihi carries a time.
        foreach (Kayit kalem in app.Db.Satirlar(kalemSql, cariId, bas + " 00:00:00", bit + " 23:59:59"))
        {
            // İade edilen adeti sevk edilen adetten düş; işlenmiş adetin giriş kg'si giriş adedine oranla bulunur.
            decimal islKg = app.Db.DegerOndalik(
                "SELECT COALESCE(SUM(sk.`kg`),0) FROM `sevk_kalem` sk JOIN `sevk` s ON s.`id` = sk.`sevk_id` WHERE sk.`kabul_kalem_id` = ?" + kaplamaSevkFil, kalem.Id);
            // The processed count is the shipped count minus the returned count. Example:
            // sevk_adet 100 and sevk_iade_adet 10 give 90.
            long islAdet = kalem.Tam("sevk_adet") - kalem.Tam("sevk_iade_adet");
            // Entry kg is scaled by the share of the count that was processed. Example: 50 kg over
            // 100 pieces with 90 processed gives 45 kg. An adet of 0 yields 0 instead of dividing
            // by zero.
            decimal islKgUyg = kalem.Tam("adet") > 0 ? kalem.Ondalik("kg") * islAdet / kalem.Tam("adet") : 0;
            // The coating weight is shipped kg minus the proportional entry kg. Example: 47.2 − 45
            // = 2.2 kg. With nothing processed the difference is 0, whatever the sum.
            decimal farkK = islAdet > 0 ? islKg - islKgUyg : 0;
            giren += kalem.Tam("adet");
            gkg += kalem.Ondalik("kg");
            isl += islAdet;
            iade += kalem.Tam("sevk_iade_adet");
            fire += kalem.Tam("fire_adet");
            // The remaining count and kg come from the stored item row. They are not recalculated
            // here from the entered, shipped and waste counts.
            kalan += kalem.Tam("kalan_adet");
            kkg += kalem.Ondalik("kalan_kg");
            fark += farkK;
            satirlar.Add(new Satir(kalem, islAdet, farkK));
        }
        return new Veri(satirlar, giren, gkg, isl, iade, fire, kalan, kkg, fark);
    }

    /// <summary>
    /// Builds a PDF row as text. The part name and waybill number are escaped with
    /// BelgeBicim.Kacis, because the writer reads ** as bold. Unlike the screen, the remaining
    /// count here is always printed as a number.
    /// </summary>
    static string[] SatirMetni(Satir s)
    {
        return new[]
        {
            Tr.TarihBicim(s.R["kabul_tarihi"]),
            s.R.Metin("barkod"),
            BelgeBicim.Kacis(s.R.Metin("parca_tanimi")) + (s.R.Bos("musteri_irsaliye_no") ? "" : "\nİrs. " + BelgeBicim.Kacis(s.R.Metin("musteri_irsaliye_no"))),
            Tr.SayiBicim(s.R["adet"]),
            Tr.SayiBicim(s.R["kg"], 1),
            Tr.SayiBicim(s.Isl),
            Tr.SayiBicim(s.R["sevk_iade_adet"]),
            Tr.SayiBicim(s.R["fire_adet"]),
            Tr.SayiBicim(s.R["kalan_adet"]),
            Tr.SayiBicim(s.R["kalan_kg"], 1),
            s.Fark != 0 ? Tr.SayiBicim(s.Fark, 1) : "—"
        };
    }

    /// <summary>
    /// Requires a non-null cari, as the null-forgiving operators show. The only caller is Ciz's PDF
    /// button, which exists only after the null check.
    /// </summary>
    static BelgeYazici Belge(Uygulama app, Kayit? cari, string bas, string bit, Veri v)
    {
        var icerik = BelgeServisi.Yazici(app, "Müşteri Malı Mutabakatı", cari!.Metin("unvan"), null, DateTime.Today, true);
        icerik.Kutular(
            KhBelgeler.Kutu("Müşteri", "**" + BelgeBicim.Kacis(cari.Metin("unvan")) + "**",
                cari.Bos("vkn_tckn") ? null : "VKN/TCKN: " + cari.Metin("vkn_tckn"),
                cari.Bos("adres") ? null : BelgeBicim.Kacis(cari.Metin("adres"))),
            KhBelgeler.Kutu("Dönem ve özet",
                "Kabul tarihi: " + Tr.TarihBicim(bas) + " – " + Tr.TarihBicim(bit),
                "Giren **" + Tr.SayiBicim(v.Giren) + "** adet · çıkan " + Tr.SayiBicim(v.Isl + v.Iade) + " adet (iade " + Tr.SayiBicim(v.Iade) + ")",
                "Atölye firesi " + Tr.SayiBicim(v.Fire) + " adet · içeride **" + Tr.SayiBicim(v.Kalan) + "** adet (" + Tr.SayiBicim(v.Kkg) + " kg)")
        );
        // The index list names columns 3 to 10, from "Giren adet" through "Kaplama ağırlığı (kg)",
        // which are the numeric ones. Columns 0 to 2 are text.
        icerik.Tablo(Basliklar,
            v.Satirlar.Select(SatirMetni).ToList(),
            new[] { 3, 4, 5, 6, 7, 8, 9, 10 },
            new[] { "**Toplam**", null, null, Tr.SayiBicim(v.Giren), Tr.SayiBicim(v.Gkg, 1), Tr.SayiBicim(v.Isl), Tr.SayiBicim(v.Iade), Tr.SayiBicim(v.Fire), Tr.SayiBicim(v.Kalan), Tr.SayiBicim(v.Kkg, 1), Tr.SayiBicim(v.Fark, 1) });
        icerik.Not("Mutabakat adet üzerinden yapılır: kalan = giren − sevk edilen (işlenmiş + iade) − atölye firesi. Sevk edilen kg ile giriş kg arasındaki fark kaplama (çinko / boya) ağırlığıdır.");
        // Adds a signature block for the customer's approval and one for the workshop, named from
        // the firma_adi setting.
        icerik.Imzalar(new Imza("Müşteri onayı", cari.Metin("unvan")), new Imza("Atölye", app.Ayar("firma_adi")));
        return icerik;
    }

    /// <summary>
    /// Excel cells get raw long and decimal values instead of formatted strings, so they stay
    /// numeric. Only Fark is rounded to one decimal, and the part column leaves out the waybill
    /// number.
    /// </summary>
    static void Excel(Uygulama app, Kayit? cari, string bas, string bit, Veri v)
    {
        var satirlar = v.Satirlar.Select(s => (IReadOnlyList<object?>)new object?[]
        {
            Tr.TarihBicim(s.R["kabul_tarihi"]), s.R.Metin("barkod"), s.R.Metin("parca_tanimi"),
            s.R.Tam("adet"), s.R.Ondalik("kg"), s.Isl, s.R.Tam("sevk_iade_adet"), s.R.Tam("fire_adet"), s.R.Tam("kalan_adet"), s.R.Ondalik("kalan_kg"), Kh.Yuvarla(s.Fark, 1)
        }).ToList();
        // The file name joins a slug of the customer's short name with the raw start and end date
        // strings.
        DisaAktar.Tablo(app, "mutabakat-" + Tr.KisaAdYap(Kh.CariKisaAd(cari), "-") + "-" + bas + "-" + bit, "Mutabakat", Basliklar, satirlar);
    }

    /// <summary>
    /// R is the item row joined with its acceptance fields. Isl is the processed count and Fark the
    /// coating weight of one item.
    /// </summary>
    sealed record Satir(Kayit R, long Isl, decimal Fark);

    /// <summary>
    /// Holds the rows plus the column totals that feed the cards, the table footer and the PDF
    /// summary.
    /// </summary>
    sealed record Veri(List<Satir> Satirlar, long Giren, decimal Gkg, long Isl, long Iade, long Fire, long Kalan, decimal Kkg, decimal Fark);
}
