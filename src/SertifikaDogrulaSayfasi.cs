/*
 * Renders a certificate verification page from the page parameters or, when it is opened from a
 * certificate record, from that record's stored number and code. Typed values are written back
 * into the page parameters and the page is refreshed, so each search runs Ciz again. A certificate
 * found by number is rejected unless its status is "onaylandi". Otherwise its verification code is
 * recomputed and compared in fixed time against both the entered code and the stored one. A result
 * banner, a summary list and a table of the linked measurements make up the returned view.
 */
using CY.Arayuz;
using CY.Belge;
using CY.Veri;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Controls;

namespace KaplamaHanePro;

/// <summary>
/// Sertifika doğrulama sayfası: sertifika numarası ve doğrulama kodu girilir; kod, sertifika ve
/// ölçüm kayıtlarından yeniden hesaplanıp hem hesaplanan hem de saklanan kodla karşılaştırılır.
/// </summary>
public static class SertifikaDogrulaSayfasi
{
    /// <summary>
    /// Every outcome keeps the search card at the top of the returned stack, so the user can retry
    /// from any result.
    /// </summary>
    public static object Ciz(Uygulama app, SayfaBaglami b)
    {
        string no = Kh.Metin(b.Al("no")).TrBuyuk(), kod = Kh.Metin(b.Al("kod")).TrBuyuk();
        // Opening from a certificate record replaces the typed values with that record's own
        // number and stored code.
        if (Kh.Metin(b.Al("v")) == "sertifika" && b.Id is { } id && app.Bul("sertifika", id) is { } kayit)
        {
            no = kayit.Metin("sertifika_no");
            kod = kayit.Metin("dogrulama_kodu");
        }
        var noKutu = Ui.Metin("Sertifika no", no, "ör. SRT-2026-0001");
        var kodKutu = Ui.Metin("Doğrulama kodu", kod, "8 karakter");
        foreach (var kutu in new[] { noKutu, kodKutu })
            kutu.Kutu.KeyDown += (_, e) =>
            {
                if (e.Key != System.Windows.Input.Key.Enter) return;
                e.Handled = true; Ara();
            };
        // Clears the earlier parameters before setting the two search values, then refreshes so
        // the next render reads them.
        void Ara()
        {
            b.Parametreler.Clear();
            b.Parametreler["no"] = noKutu.Deger;
            b.Parametreler["kod"] = kodKutu.Deger;
            b.Yenile();
        }
        var arama = Ui.Kart(Ui.Dikey(10, Ui.Form((noKutu, 6), (kodKutu, 6)),
            KhArayuz.Satir(Ui.Buton("Doğrula", "ana", "kalkan", Ara))));
        // An empty number shows only the search card and a hint, without any lookup.
        if (no.Length == 0)
            return Ui.Dikey(16, arama, Ui.Kart(Ui.Bos(
                "Sertifikanın altındaki sertifika numarasını ve 8 karakterlik doğrulama kodunu girin.", "kalkan")));

        // The query is limited to one row, and only that first match by number is checked.
        var kayitS = app.Listele("sertifika", new Kosul { ["sertifika_no"] = no }, null, 1).FirstOrDefault();
        if (kayitS is null)
            return Ui.Dikey(16, arama, Ui.Uyari("Bu numarayla düzenlenmiş sertifika bulunamadı.", "hata"));
        // Any status other than "onaylandi" fails: "iptal" is reported as cancelled and every
        // other status as a draft.
        if (kayitS.Metin("durum") != "onaylandi")
            return Ui.Dikey(16, arama, Ui.Uyari("Sertifika " + (kayitS.Metin("durum") == "iptal" ? "İPTAL EDİLMİŞ" : "henüz onaylanmamış (taslak)") + "; geçerli değildir.", "hata"));

        string kodHesap = Kh.DogrulamaKodu(app, kayitS);
        // Both comparisons must hold. The recomputed code shows the current records still produce
        // it, and the stored code shows it was the one issued. An empty entry never matches.
        bool eslesti = kod.Length > 0 && Esit(kodHesap, kod) && Esit(kayitS.Metin("dogrulama_kodu"), kod);
        var satirlar = new List<object[]>();
        var idler = new List<long>();
        // Measurements whose record is missing are skipped. idler grows in step with satirlar, so
        // a clicked row index i maps to its measurement id.
        foreach (var olcumId in Kh.OlcumIdleri(kayitS["olcum_listesi"]))
        {
            if (app.Bul("olcum", olcumId) is not { } olcum) continue;
            idler.Add(olcumId);
            satirlar.Add(new object[] { olcum.Metin("olcum_no"),
                Kh.OlcumTuru.GetValueOrDefault(olcum.Metin("olcum_turu"), olcum.Metin("olcum_turu")),
                Kh.Standart.GetValueOrDefault(olcum.Metin("standart"), olcum.Metin("standart")),
                olcum["ortalama"].SayiBicim(1), olcum["en_dusuk"].SayiBicim(1), Ui.SecimRozeti(app, "olcum", "sonuc", olcum["sonuc"]) });
        }
        var kabul = app.Bul("kabul", kayitS.Tam("kabul_id"));
        var hesapDok = Ui.TanimListesi(("Sertifika no", kayitS.Metin("sertifika_no")),
            ("Düzenleme tarihi", kayitS["duzenleme_tarihi"].TarihBicim()),
            ("Müşteri", app.GorunumAdi("cari", kayitS.Tam("cari_id"))),
            ("Mal kabul", kabul?.Metin("kabul_no") ?? ""),
            ("Onaylayan", kayitS.Bos("onaylayan") ? "Yönetici" : app.KullaniciAdi(kayitS.Tam("onaylayan"))));
        var uyariKutu = eslesti
            ? Ui.Uyari("Doğrulama kodu kayıtlarla eşleşiyor: sertifika geçerli ve ölçüm kayıtları değiştirilmemiş.", "basari")
            : Ui.Uyari("Doğrulama kodu eşleşmiyor. Sertifika üzerinde değişiklik yapılmış olabilir; atölyeyle iletişime geçin.", "hata");
        var olcumTablosu = Ui.Tablo(new[] { new TabloSutunu("Ölçüm"), new TabloSutunu("Tür"),
            new TabloSutunu("Standart", false, "2*"), new TabloSutunu("Ortalama", true), new TabloSutunu("En düşük", true),
            new TabloSutunu("Sonuç") }, satirlar, null, i => Gezgin.Ac("olcum", idler[i]), "Ölçüm yok", true);
        // The id is copied to a local so the button's lambda can open that certificate.
        var sert = kayitS.Id;
        return Ui.Dikey(16, arama, uyariKutu, Ui.Kart(Ui.Dikey(12, hesapDok, olcumTablosu),
            "Kayıt", Ui.Buton("Sertifikayı aç", "hayalet", "belge", () => Gezgin.Ac("sertifika", sert))));
    }

    /// <summary>
    /// FixedTimeEquals compares the UTF-8 bytes without stopping at the first differing byte, and
    /// inputs of different length return false.
    /// </summary>
    private static bool Esit(string a, string b)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));
}
