/*
 * Fills an empty application with a consistent set of demo records by calling app.Kaydet one table
 * at a time, each time through a small local helper that adds default fields with Arti before
 * saving. Each save returns an id that later records use: accounts and equipment feed services,
 * price rows and part cards; receptions (Kabul) return item ids that batches (Parti) take; batches
 * are then completed (Tamamla) and measured; and shipments, invoices and payments build on the
 * same ids. Every date is an offset in days from Saat.Bugun, so the data always covers the weeks
 * before the day it is loaded. Random values come from Demo's seeded generator, so the output
 * repeats only while the number and order of those calls stay the same.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CY.Belge;
using CY.Veri;

namespace KaplamaHanePro;

/// <summary>
/// Demo veri yükleyici: firma ayarları, kullanıcılar, cariler, ekipman, hizmet ve fiyat listesi,
/// parça kartları, malzeme ve stok hareketleri; son haftalara yayılan kabul, parti, ölçüm,
/// uygunsuzluk, sevk, fatura, tahsilat, sertifika, atık ve banyo analizi kayıtları.
/// </summary>
public static class KhDemo
{
    // ---------------- yardımcılar ----------------

    private static readonly System.Globalization.CultureInfo Inv =
        System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Shared save option passed to every app.Kaydet call in this class, so all demo rows are
    /// written with the same setting.
    /// </summary>
    private static readonly KaydetSecenek Sessiz = KaydetSecenek.SessizSecenek;

    // Bugünden ±g gün.
    private static string Tarih(int g)
        => Saat.Bugun.AddDays(g).ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// Tarih formats with the invariant culture, so the yyyy-MM-dd text does not depend on the
    /// machine's culture. Zaman appends a time of day, which is 09:00:00 when none is given;
    /// Zaman(-3) is the date three days back followed by a space and 09:00:00.
    /// </summary>
    private static string Zaman(int g, string saat = "09:00:00") => Tarih(g) + " " + saat;

    // sol'da olmayan alanları sag'dan tamamlar.
    private static Kayit Arti(Kayit sol, Kayit sag)
    {
        // Works on a copy, so the left record passed in is not changed. The left side always wins
        // and the right side only adds keys the left lacks; this is how a caller's fields override
        // a helper's defaults.
        var k = sol.Kopya();
        // The cast selects the key/value pair enumeration of Kayit, so each entry can be
        // deconstructed into its key and value.
        foreach (var (anahtar, deger) in (IEnumerable<KeyValuePair<string, object>>)sag)
        {
            // A key already on the left is kept even when the right holds another value:
            // Arti({durum: bakimda}, {durum: aktif}) keeps bakimda.
            if (!k.ContainsKey(anahtar)) k[anahtar] = deger;
        }
        return k;
    }

    // kalınlık okuma metni ("A1: 100 105 98"; satır = alan, sütun = okuma).
    private static string Okuma(int alan, int okumaSayisi, int min, int max)
    {
        // One text line per measured area, numbered from A1.
        var satirlar = new List<string>();
        for (int no = 1; no <= alan; no++)
        {
            var sutun = new List<string>();
            // Demo.Sayi includes both ends, so every reading lies in min..max. For example,
            // Okuma(2, 3, 60, 120) gives two lines shaped like "A1: 73 101 88", each with three
            // readings.
            for (int a = 0; a < okumaSayisi; a++) sutun.Add(Demo.Sayi(min, max).ToString(Inv));
            satirlar.Add("A" + no + ": " + string.Join(" ", sutun));
        }
        // Lines are joined with a bare newline, the same layout as the hand-written readings
        // stored for one measurement further down.
        return string.Join("\n", satirlar);
    }

    // kabul kalemi: hizmet, varsa parça kartı, tanım ve adet; ek alanlar üzerine eklenir.
    internal static Kayit KalemSarti(long hizmet, long? parca, string tanim, long adet,
        Kayit ek = null)
    {
        var k = new Kayit { ["hizmet_id"] = hizmet };
        // The part card id is written only when one is given. Items without a card carry just the
        // free-text description and their own kg, m2 or thickness fields from ek.
        if (parca is { } p) k["parca_karti_id"] = p;
        k["parca_tanimi"] = tanim;
        k["adet"] = adet;
        // Extra fields are merged with Kayit.Birlestir rather than Arti; when ek is null the base
        // item is returned unchanged.
        return ek is null ? k : k.Birlestir(ek);
    }

    /// <summary>Taze veritabanında firma, kullanıcı, cari, ekipman, katalog ve hareket verisini kurar.</summary>
    public static void Yukle(Uygulama app)
    {
        // ---------------- firma + ayarlar ----------------
        app.AyarYaz("firma_adi", "Demirtaş Kaplama Yüzey İşlem San. ve Tic. Ltd. Şti.");
        app.AyarYaz("firma_adres", "Demirtaş Organize Sanayi Bölgesi, Lacivert Cad. No: 14, Osmangazi / Bursa");
        app.AyarYaz("firma_telefon", "0224 261 48 30");
        app.AyarYaz("firma_eposta", "info@demirtaskaplama.example");
        app.AyarYaz("firma_vergi_dairesi", "Uludağ");
        // The company tax number is the first value in Yukle that is drawn from Demo's seeded
        // sequence, so every later random value depends on this call staying first.
        app.AyarYaz("firma_vergi_no", Demo.Vkn());
        app.AyarYaz("sektor_ardiye_tl_ton_gun", 150);

        // ---------------- kullanıcılar ----------------
        app.KullaniciOlustur("Selin Aydın", "ofis@demo.local", "Demo1234", "ofis");
        // Six users are created, one per role string (ofis, kabul_sevk, planlama, operator,
        // kalite, cevre_isg), and all share the same demo password.
        app.KullaniciOlustur("Murat Kaya", "kabul@demo.local", "Demo1234", "kabul_sevk");
        app.KullaniciOlustur("Hakan Demir", "planlama@demo.local", "Demo1234", "planlama");
        app.KullaniciOlustur("Emre Şahin", "operator@demo.local", "Demo1234", "operator");
        app.KullaniciOlustur("Zeynep Arslan", "kalite@demo.local", "Demo1234", "kalite");
        app.KullaniciOlustur("Burcu Yıldız", "cevre@demo.local", "Demo1234", "cevre_isg");

        // ---------------- cariler ----------------
        long Cari(Kayit v) => app.Kaydet("cari", Arti(v, new Kayit
        {
            ["vkn_tckn"] = Demo.Vkn(), ["telefon"] = Demo.Telefon(), ["il"] = "Bursa", ["aktif"] = 1
        }), null, null, Sessiz);

        // Cari adds a random tax number and phone, a default province and aktif 1 only where the
        // record lacks them, so an account that sets its own il keeps it. Each call draws new
        // random values and moves the seeded sequence forward.
        var uludag = Cari(new Kayit
        {
            ["unvan"] = "Uludağ Çelik Konstrüksiyon A.Ş.", ["kisa_ad"] = "Uludağ Çelik", ["cari_tipi"] = "musteri",
            ["ilce"] = "Nilüfer", ["vergi_dairesi"] = "Nilüfer", ["yetkili"] = "Kemal Ersoy", ["risk_limiti"] = 450000,
            ["odeme_vadesi_gun"] = 45, ["e_fatura_mukellefi"] = 1, ["eposta"] = "satinalma@uludagcelik.example"
        });
        var akin = Cari(new Kayit
        {
            ["unvan"] = "Akın Mobilya Metal Aksam Ltd. Şti.", ["kisa_ad"] = "Akın Mobilya", ["cari_tipi"] = "musteri",
            ["ilce"] = "İnegöl", ["vergi_dairesi"] = "İnegöl", ["yetkili"] = "Serkan Akın", ["risk_limiti"] = 120000,
            ["odeme_vadesi_gun"] = 30, ["iskonto_yuzde"] = 3, ["e_fatura_mukellefi"] = 1
        });
        var otomotiv = Cari(new Kayit
        {
            ["unvan"] = "Bursa Otomotiv Yan Sanayi A.Ş.", ["kisa_ad"] = "Bursa Otomotiv", ["cari_tipi"] = "musteri",
            ["ilce"] = "Nilüfer", ["vergi_dairesi"] = "Ertuğrulgazi", ["yetkili"] = "Pınar Güler", ["risk_limiti"] = 250000,
            ["odeme_vadesi_gun"] = 30, ["e_fatura_mukellefi"] = 1
        });
        var ege = Cari(new Kayit
        {
            ["unvan"] = "Ege Alüminyum Doğrama Ltd. Şti.", ["kisa_ad"] = "Ege Alüminyum", ["cari_tipi"] = "musteri",
            ["ilce"] = "Yıldırım", ["vergi_dairesi"] = "Yıldırım", ["yetkili"] = "Okan Ege", ["risk_limiti"] = 80000,
            ["odeme_vadesi_gun"] = 30
        });
        var tarim = Cari(new Kayit
        {
            ["unvan"] = "Marmara Tarım Makinaları San. ve Tic. A.Ş.", ["kisa_ad"] = "Marmara Tarım", ["cari_tipi"] = "musteri",
            ["ilce"] = "Mustafakemalpaşa", ["vergi_dairesi"] = "Mustafakemalpaşa", ["yetkili"] = "Halil Tunç",
            ["risk_limiti"] = 150000, ["odeme_vadesi_gun"] = 60
        });
        var ges = Cari(new Kayit
        {
            ["unvan"] = "Güneş Panel Konstrüksiyon Enerji Ltd. Şti.", ["kisa_ad"] = "Güneş Panel", ["cari_tipi"] = "musteri",
            ["ilce"] = "Kestel", ["vergi_dairesi"] = "Kestel", ["yetkili"] = "Deniz Kara", ["risk_limiti"] = 200000,
            ["odeme_vadesi_gun"] = 30, ["ucretsiz_bekleme_gun"] = 7
        });
        // This account has a zero payment term and the smallest risk limit. Later it gets a cash
        // advance with no invoice and two receptions on the current day.
        var kardes = Cari(new Kayit
        {
            ["unvan"] = "Kardeşler Demir Doğrama", ["kisa_ad"] = "Kardeşler Demir", ["cari_tipi"] = "musteri",
            ["ilce"] = "Osmangazi", ["yetkili"] = "Ali Kardeş", ["risk_limiti"] = 15000, ["odeme_vadesi_gun"] = 0
        });
        // An account of type musteri_tedarikci. It is the cari of the consigned-powder stock entry
        // and the emanet_cari_id of that material, besides being a customer with its own
        // receptions.
        var yildizRaf = Cari(new Kayit
        {
            ["unvan"] = "Yıldız Raf ve Depolama Sistemleri San. Ltd. Şti.", ["kisa_ad"] = "Yıldız Raf",
            ["cari_tipi"] = "musteri_tedarikci", ["ilce"] = "Gürsu", ["vergi_dairesi"] = "Yıldırım",
            ["yetkili"] = "Tuncay Yıldız", ["risk_limiti"] = 100000, ["odeme_vadesi_gun"] = 30
        });
        // Supplier accounts set il themselves, so Cari's default province is not applied to them.
        // Their ids become tedarikci_id of materials and cari_id of purchase movements.
        var tozcu = Cari(new Kayit
        {
            ["unvan"] = "Anadolu Toz Boya Kimya San. A.Ş.", ["kisa_ad"] = "Anadolu Toz Boya", ["cari_tipi"] = "tedarikci",
            ["il"] = "Kocaeli", ["ilce"] = "Gebze"
        });
        var cinkocu = Cari(new Kayit
        {
            ["unvan"] = "Marmara Çinko ve Metal Tic. Ltd. Şti.", ["kisa_ad"] = "Marmara Çinko", ["cari_tipi"] = "tedarikci",
            ["il"] = "İstanbul", ["ilce"] = "Tuzla"
        });
        // Waste-handling accounts carry a licence number. They are referenced only as
        // alici_cari_id of delivered or declared waste records.
        var tasiyici1 = Cari(new Kayit
        {
            ["unvan"] = "Yeşil Çevre Atık Geri Kazanım Ltd. Şti.", ["kisa_ad"] = "Yeşil Çevre", ["cari_tipi"] = "atik_firmasi",
            ["ilce"] = "Kestel", ["lisans_no"] = "GK-16-0347"
        });
        var tasiyici2 = Cari(new Kayit
        {
            ["unvan"] = "Nilüfer Endüstriyel Atık Bertaraf A.Ş.", ["kisa_ad"] = "Nilüfer Atık", ["cari_tipi"] = "atik_firmasi",
            ["ilce"] = "Nilüfer", ["lisans_no"] = "BR-16-0112"
        });

        // ---------------- ekipman ----------------
        long Ekipman(Kayit v) => app.Kaydet("ekipman", Arti(v, new Kayit { ["durum"] = "aktif" }), null, null, Sessiz);

        // Ekipman adds durum aktif unless the record sets its own. The returned ids are what
        // services, batches, waste records and bath analyses point to.
        var hatTozKonv = Ekipman(new Kayit
        {
            ["ad"] = "Toz Boya Hattı 1 (konveyörlü)", ["tur"] = "toz_boya_hatti", ["uretim_hatti"] = 1,
            ["uygun_islemler"] = "toz_boya", ["aski_kapasitesi"] = 120, ["kapasite_m2_saat"] = 90,
            ["saatlik_enerji_maliyeti"] = 650, ["saatlik_iscilik_maliyeti"] = 230, ["max_boy_mm"] = 6500,
            ["son_periyodik_kontrol"] = Tarih(-350), ["periyodik_kontrol_ay"] = 12
        });
        var hatTozKabin = Ekipman(new Kayit
        {
            ["ad"] = "Toz Boya Kabini 2 (büyük parça)", ["tur"] = "toz_boya_hatti", ["uretim_hatti"] = 1,
            ["uygun_islemler"] = "toz_boya,yas_boya", ["aski_kapasitesi"] = 40, ["kapasite_m2_saat"] = 35,
            ["saatlik_enerji_maliyeti"] = 420, ["saatlik_iscilik_maliyeti"] = 230
        });
        // The galvanizing kettle is the equipment of the galvanizing service and of every
        // galvanizing batch below; it is also the source equipment of most waste records.
        var kazan = Ekipman(new Kayit
        {
            ["ad"] = "Galvaniz Kazanı (7,5 m)", ["tur"] = "galvaniz_kazani", ["uretim_hatti"] = 1,
            ["uygun_islemler"] = "sicak_daldirma_galvaniz", ["max_sarj_kg"] = 6000, ["max_boy_mm"] = 7500,
            ["saatlik_enerji_maliyeti"] = 1850, ["saatlik_iscilik_maliyeti"] = 230,
            ["son_periyodik_kontrol"] = Tarih(-200), ["periyodik_kontrol_ay"] = 12
        });
        var kumlama = Ekipman(new Kayit
        {
            ["ad"] = "Kumlama Kabini", ["tur"] = "kumlama_kabini", ["uretim_hatti"] = 1, ["uygun_islemler"] = "kumlama",
            ["kapasite_m2_saat"] = 25, ["saatlik_enerji_maliyeti"] = 380, ["saatlik_iscilik_maliyeti"] = 230
        });
        var eloksal = Ekipman(new Kayit
        {
            ["ad"] = "Eloksal Hattı", ["tur"] = "eloksal_hatti", ["uretim_hatti"] = 1, ["uygun_islemler"] = "eloksal",
            ["aski_kapasitesi"] = 30, ["kapasite_m2_saat"] = 40, ["saatlik_enerji_maliyeti"] = 900,
            ["saatlik_iscilik_maliyeti"] = 230
        });
        // This oven sets durum bakimda, which overrides the aktif default. No batch is ever
        // planned on it, and the heat-treatment reception near the end stays without one.
        var firin = Ekipman(new Kayit
        {
            ["ad"] = "Isıl İşlem Fırını (ıslah)", ["tur"] = "isil_islem_firini", ["uretim_hatti"] = 1,
            ["uygun_islemler"] = "isil_islem", ["max_sarj_kg"] = 1200, ["saatlik_enerji_maliyeti"] = 1100,
            ["saatlik_iscilik_maliyeti"] = 230, ["durum"] = "bakimda"
        });
        // ko1 is the cihaz_id Olcum adds to every measurement that does not name its own device.
        var ko1 = Ekipman(new Kayit
        {
            ["ad"] = "Kalınlık ölçer KÖ-1", ["tur"] = "olcum_cihazi", ["marka_model"] = "Manyetik / girdap akımı, Fe-NFe prob",
            ["seri_no"] = "KO1-22817", ["son_kalibrasyon"] = Tarih(-200), ["kalibrasyon_periyot_ay"] = 12
        });
        // Its last calibration is 380 days back against a 12-month period, so its calibration has
        // lapsed; exactly one thickness measurement further down names this device.
        var ko2 = Ekipman(new Kayit
        {
            ["ad"] = "Kalınlık ölçer KÖ-2 (yedek)", ["tur"] = "olcum_cihazi", ["marka_model"] = "Manyetik prob",
            ["seri_no"] = "KO2-10954", ["son_kalibrasyon"] = Tarih(-380), ["kalibrasyon_periyot_ay"] = 12,
            ["notlar"] = "Kalibrasyon süresi doldu; akreditasyonlu laboratuvara gönderilecek."
        });
        // The ids of this device and the weighbridge are not kept, because no later record refers
        // to them.
        Ekipman(new Kayit
        {
            ["ad"] = "Rockwell sertlik ölçer", ["tur"] = "olcum_cihazi", ["seri_no"] = "HR-7731",
            ["son_kalibrasyon"] = Tarih(-100), ["kalibrasyon_periyot_ay"] = 12
        });
        Ekipman(new Kayit
        {
            ["ad"] = "Araç kantarı 30 t", ["tur"] = "kantar", ["seri_no"] = "KNT-3001",
            ["son_kalibrasyon"] = Tarih(-340), ["kalibrasyon_periyot_ay"] = 12,
            ["son_periyodik_kontrol"] = Tarih(-340), ["periyodik_kontrol_ay"] = 12
        });

        // ---------------- hizmetler + fiyat listesi ----------------
        long Hizmet(Kayit v) => app.Kaydet("hizmet", Arti(v, new Kayit { ["aktif"] = 1 }), null, null, Sessiz);

        // Hizmet adds aktif 1. This m2 powder service, with a 60–120 target band, is the one most
        // powder reception items use, whichever powder line their batch runs on.
        var hTozBeton = Hizmet(new Kayit
        {
            ["hizmet_adi"] = "Elektrostatik toz boya (m²)", ["islem_turu"] = "toz_boya", ["fiyat_birimi"] = "m2",
            ["ekipman_id"] = hatTozKonv, ["standart_sure_gun"] = 3, ["acil_zam_yuzde"] = 25,
            ["maskeleme_ucreti_adet"] = 4, ["min_is_bedeli"] = 750, ["standart"] = "ISO_2360",
            ["olcum_turu"] = "kalinlik", ["hedef_min"] = 60, ["hedef_max"] = 120, ["sertifika_sablonu"] = "toz_boya"
        });
        var hTozKonst = Hizmet(new Kayit
        {
            ["hizmet_adi"] = "Toz boya — konstrüksiyon (kg)", ["islem_turu"] = "toz_boya", ["fiyat_birimi"] = "kg",
            ["ekipman_id"] = hatTozKabin, ["standart_sure_gun"] = 4, ["acil_zam_yuzde"] = 25, ["min_is_bedeli"] = 1000,
            ["standart"] = "ISO_2360", ["olcum_turu"] = "kalinlik", ["hedef_min"] = 70, ["hedef_max"] = 140,
            ["sertifika_sablonu"] = "toz_boya"
        });
        // This service sets fatura_agirligi to cikis_kg and gives a default zinc pickup percent.
        // It has no hedef_min or hedef_max. Tamamla's galvanizing branch records the input and
        // output weighings for its batches.
        var hGalvaniz = Hizmet(new Kayit
        {
            ["hizmet_adi"] = "Sıcak daldırma galvaniz", ["islem_turu"] = "sicak_daldirma_galvaniz", ["fiyat_birimi"] = "kg",
            ["fatura_agirligi"] = "cikis_kg", ["varsayilan_cinko_alim_yuzde"] = 6, ["ekipman_id"] = kazan,
            ["standart_sure_gun"] = 4, ["acil_zam_yuzde"] = 20, ["min_is_bedeli"] = 2000, ["standart"] = "ISO_1461",
            ["olcum_turu"] = "kalinlik", ["sertifika_sablonu"] = "galvaniz"
        });
        var hKumlama = Hizmet(new Kayit
        {
            ["hizmet_adi"] = "Kumlama Sa 2½", ["islem_turu"] = "kumlama", ["fiyat_birimi"] = "m2", ["ekipman_id"] = kumlama,
            ["standart_sure_gun"] = 2, ["acil_zam_yuzde"] = 20, ["min_is_bedeli"] = 500, ["standart"] = "ISO_8501_1",
            ["olcum_turu"] = "temizlik", ["sertifika_sablonu"] = "kumlama"
        });
        var hEloksal = Hizmet(new Kayit
        {
            ["hizmet_adi"] = "Eloksal AA15 naturel", ["islem_turu"] = "eloksal", ["fiyat_birimi"] = "m2",
            ["ekipman_id"] = eloksal, ["standart_sure_gun"] = 5, ["acil_zam_yuzde"] = 30, ["min_is_bedeli"] = 1000,
            ["standart"] = "ISO_7599", ["olcum_turu"] = "kalinlik", ["hedef_min"] = 15, ["sertifika_sablonu"] = "eloksal"
        });
        // Points at the oven that is under maintenance, so this service has a price row but no
        // batch.
        var hIslah = Hizmet(new Kayit
        {
            ["hizmet_adi"] = "Isıl işlem — ıslah (28–34 HRC)", ["islem_turu"] = "isil_islem", ["fiyat_birimi"] = "kg",
            ["ekipman_id"] = firin, ["standart_sure_gun"] = 4, ["acil_zam_yuzde"] = 30, ["min_is_bedeli"] = 600,
            ["standart"] = "ISO_6508", ["olcum_turu"] = "sertlik", ["hedef_min"] = 28, ["hedef_max"] = 34,
            ["sertifika_sablonu"] = "isil_islem"
        });

        // fiyatlar: genel, miktar kademeli ve cariye özel; geçerlilik yıl başından
        string yilBasi = Saat.Bugun.Year.ToString(Inv) + "-01-01";
        // Each row written by Fiyat is valid from the first day of the current year and has no end
        // date. min defaults to 0, cari to null (a general price) and rg to hepsi.
        void Fiyat(long h, string birim, decimal fiyat, decimal min = 0, long? cari = null, string rg = "hepsi")
            => app.Kaydet("hizmet_fiyat", new Kayit
            {
                ["hizmet_id"] = h, ["cari_id"] = cari, ["birim"] = birim, ["ral_grubu"] = rg,
                ["min_miktar"] = min, ["birim_fiyat"] = fiyat, ["gecerlilik_baslangic"] = yilBasi
            }, null, null, Sessiz);
        // Three rows for the same service form quantity tiers at 0, 100 and 500 m2, priced 95, 88
        // and 80; the next row is an account-specific m2 price.
        Fiyat(hTozBeton, "m2", 95m);
        Fiyat(hTozBeton, "m2", 88m, 100);
        Fiyat(hTozBeton, "m2", 80m, 500);
        Fiyat(hTozBeton, "m2", 82m, 0, akin);
        // Per-piece prices for one account, with a second tier from 1000 pieces. That account's
        // reception items set fiyat_birimi adet to match these rows.
        Fiyat(hTozBeton, "adet", 9.5m, 0, otomotiv);
        Fiyat(hTozBeton, "adet", 8.75m, 1000, otomotiv);
        Fiyat(hTozKonst, "kg", 18m);
        Fiyat(hTozKonst, "kg", 16m, 1000);
        // Galvanizing tiers at 0, 5000 and 20000 kg, followed by an account-specific rate of 26.5.
        Fiyat(hGalvaniz, "kg", 32m);
        Fiyat(hGalvaniz, "kg", 29m, 5000);
        Fiyat(hGalvaniz, "kg", 27m, 20000);
        Fiyat(hGalvaniz, "kg", 26.5m, 0, uludag);
        Fiyat(hKumlama, "m2", 75m);
        Fiyat(hEloksal, "m2", 140m);
        Fiyat(hEloksal, "m2", 125m, 100);
        Fiyat(hIslah, "kg", 45m);
        // Written without Fiyat because Fiyat has no end date. This row runs from 180 days back to
        // 20 days ahead, so it is in force on the load day and expires soon after.
        app.Kaydet("hizmet_fiyat", new Kayit
        {
            ["hizmet_id"] = hGalvaniz, ["cari_id"] = ges, ["birim"] = "kg", ["ral_grubu"] = "hepsi", ["min_miktar"] = 0,
            ["birim_fiyat"] = 28, ["gecerlilik_baslangic"] = Tarih(-180), ["gecerlilik_bitis"] = Tarih(20),
            ["aciklama"] = "GES projesi sözleşme fiyatı"
        }, null, null, Sessiz);

        // ---------------- parça kartları ----------------
        long Karti(Kayit v) => app.Kaydet("parca_karti", Arti(v, new Kayit { ["aktif"] = 1 }), null, null, Sessiz);

        // Karti adds aktif 1. Each card belongs to one account through cari_id and stores geometry
        // fields and a unit weight; reception items refer to cards through parca_karti_id.
        var karti1 = Karti(new Kayit
        {
            ["cari_id"] = uludag, ["parca_adi"] = "HEA 200 kolon 6 m", ["musteri_parca_kodu"] = "UC-K200",
            ["malzeme_cinsi"] = "celik", ["geometri"] = "profil_boru", ["kalinlik_mm"] = 10, ["cevre_mm"] = 1136,
            ["boy_mm"] = 6000, ["birim_kg"] = 254
        });
        var karti2 = Karti(new Kayit
        {
            ["cari_id"] = uludag, ["parca_adi"] = "Bağlantı plakası 10 mm", ["musteri_parca_kodu"] = "UC-BP10",
            ["malzeme_cinsi"] = "celik", ["geometri"] = "sac", ["kalinlik_mm"] = 10, ["birim_kg"] = 3.2m
        });
        // kapali_hacim 1 together with havalandirma_deligi_var 1 describes a closed hollow part
        // that has vent holes; the last card sets the same closed flag with 0.
        var karti3 = Karti(new Kayit
        {
            ["cari_id"] = akin, ["parca_adi"] = "Masa ayağı 40×40 kutu profil", ["musteri_parca_kodu"] = "AK-MA40",
            ["malzeme_cinsi"] = "celik", ["geometri"] = "profil_boru", ["kalinlik_mm"] = 1.5m, ["cevre_mm"] = 160,
            ["boy_mm"] = 720, ["birim_kg"] = 1.1m, ["aski_basina_adet"] = 12, ["kapali_hacim"] = 1,
            ["havalandirma_deligi_var"] = 1
        });
        // A card-level masking instruction; the reception items of this card also set maskeleme 1.
        var karti4 = Karti(new Kayit
        {
            ["cari_id"] = akin, ["parca_adi"] = "Sandalye iskeleti", ["musteri_parca_kodu"] = "AK-SI02",
            ["malzeme_cinsi"] = "celik", ["geometri"] = "karma", ["birim_kg"] = 3.2m, ["birim_m2"] = 0.45m,
            ["aski_basina_adet"] = 4, ["maskeleme_talimati"] = "Vida dişleri silikon tapa ile kapatılacak."
        });
        var karti5 = Karti(new Kayit
        {
            ["cari_id"] = otomotiv, ["parca_adi"] = "Akü braketi 3 mm", ["musteri_parca_kodu"] = "BO-48211",
            ["malzeme_cinsi"] = "celik", ["geometri"] = "sac", ["kalinlik_mm"] = 3, ["birim_kg"] = 0.85m,
            ["aski_basina_adet"] = 20
        });
        var karti6 = Karti(new Kayit
        {
            ["cari_id"] = ege, ["parca_adi"] = "Pencere profili 6 m", ["musteri_parca_kodu"] = "EA-P62",
            ["malzeme_cinsi"] = "aluminyum", ["geometri"] = "profil_boru", ["kalinlik_mm"] = 1.6m, ["cevre_mm"] = 220,
            ["boy_mm"] = 6000, ["birim_kg"] = 4.8m, ["aski_basina_adet"] = 10
        });
        var karti7 = Karti(new Kayit
        {
            ["cari_id"] = tarim, ["parca_adi"] = "Römork çamurluğu", ["musteri_parca_kodu"] = "MT-C12",
            ["malzeme_cinsi"] = "celik", ["geometri"] = "sac", ["kalinlik_mm"] = 2, ["birim_kg"] = 9.5m,
            ["aski_basina_adet"] = 2
        });
        var karti8 = Karti(new Kayit
        {
            ["cari_id"] = ges, ["parca_adi"] = "GES montaj C profili 4 m", ["musteri_parca_kodu"] = "GP-C100",
            ["malzeme_cinsi"] = "celik", ["geometri"] = "profil_boru", ["kalinlik_mm"] = 2.5m, ["cevre_mm"] = 300,
            ["boy_mm"] = 4000, ["birim_kg"] = 9.6m
        });
        var karti9 = Karti(new Kayit
        {
            ["cari_id"] = yildizRaf, ["parca_adi"] = "Raf dikmesi 2 m", ["musteri_parca_kodu"] = "YR-D200",
            ["malzeme_cinsi"] = "celik", ["geometri"] = "sac", ["kalinlik_mm"] = 1.5m, ["birim_kg"] = 3.4m,
            ["aski_basina_adet"] = 10
        });
        // A closed hollow part with no vent hole and no customer part code. The galvanizing
        // reception for it on the current day has no batch and a note that approval to drill holes
        // is awaited.
        var karti10 = Karti(new Kayit
        {
            ["cari_id"] = kardes, ["parca_adi"] = "Bahçe kapısı (kutu profil)", ["malzeme_cinsi"] = "celik",
            ["geometri"] = "karma", ["kalinlik_mm"] = 2, ["boy_mm"] = 2200, ["birim_kg"] = 28, ["birim_m2"] = 2.4m,
            ["kapali_hacim"] = 1, ["havalandirma_deligi_var"] = 0
        });

        // ---------------- malzemeler (toz boya, emanet toz, kimyasal, çinko) ----------------
        long Malzeme(Kayit v) => app.Kaydet("malzeme", Arti(v, new Kayit { ["aktif"] = 1, ["birim"] = "kg" }),
            null, null, Sessiz);
        // Builds a powder as Arti(ek, defaults), so ek wins: the red powder keeps its own 45-day
        // son_kullanma and the metallic one its own 1.45 density. The random lot_no and the
        // 150–420-day son_kullanma are drawn on every call even when ek overrides them, so each
        // powder moves the seeded sequence forward by the same amount. Malzeme then adds aktif 1
        // and birim kg.
        long Toz(string ral, string ad, decimal kritik, Kayit ek = null) => Malzeme(Arti(ek ?? new Kayit(), new Kayit
        {
            ["malzeme_adi"] = ad, ["tur"] = "toz_boya", ["ral_kodu"] = ral, ["tedarikci_id"] = tozcu,
            ["kritik_stok"] = kritik, ["yogunluk_g_cm3"] = 1.5m, ["verim_yuzde"] = 65,
            ["lot_no"] = "L" + Demo.Sayi(240000, 249999).ToString(Inv), ["son_kullanma"] = Tarih((int)Demo.Sayi(150, 420))
        }));

        var tozBeyaz = Toz("RAL 9016", "Polyester toz RAL 9016 parlak", 100, new Kayit { ["parlaklik"] = "parlak", ["doku"] = "duz" });
        var tozAntrasit = Toz("RAL 7016 mat", "Polyester toz RAL 7016 mat", 80, new Kayit { ["parlaklik"] = "mat", ["doku"] = "duz" });
        var tozSiyah = Toz("RAL 9005 mat", "Polyester toz RAL 9005 mat", 120, new Kayit { ["parlaklik"] = "mat", ["doku"] = "duz" });
        var tozKirmizi = Toz("RAL 3000", "Polyester toz RAL 3000 parlak", 70, new Kayit { ["parlaklik"] = "parlak", ["son_kullanma"] = Tarih(45) });
        var tozYesil = Toz("RAL 6005", "Polyester toz RAL 6005 ipek mat", 40, new Kayit { ["parlaklik"] = "ipek_mat" });
        var tozGumus = Toz("RAL 9006", "Metalik toz RAL 9006 (bonded)", 25, new Kayit { ["parlaklik"] = "ipek_mat",
            ["doku"] = "metalik", ["yogunluk_g_cm3"] = 1.45m });
        var tozGri = Toz("RAL 7035", "Epoksi-polyester toz RAL 7035", 40, new Kayit { ["parlaklik"] = "parlak" });
        var tozBej = Toz("RAL 1013", "Dokulu toz RAL 1013", 20, new Kayit { ["doku"] = "dokulu" });
        // The consigned powder is built directly with Malzeme rather than Toz, so it has no
        // supplier, lot, expiry or kritik_stok; emanet_cari_id ties it to the owning account.
        var emanetToz = Malzeme(new Kayit
        {
            ["malzeme_adi"] = "Emanet toz RAL 5010 (Yıldız Raf)", ["tur"] = "toz_boya", ["ral_kodu"] = "RAL 5010",
            ["emanet_cari_id"] = yildizRaf, ["yogunluk_g_cm3"] = 1.55m, ["verim_yuzde"] = 65, ["parlaklik"] = "parlak"
        });
        var cinko = Malzeme(new Kayit { ["malzeme_adi"] = "Çinko külçe SHG %99,995", ["tur"] = "cinko_kulce",
            ["tedarikci_id"] = cinkocu, ["kritik_stok"] = 8000 });
        // birim lt in this record overrides the kg default that Malzeme adds.
        var kimya = Malzeme(new Kayit { ["malzeme_adi"] = "Nano seramik ön işlem kimyasalı", ["tur"] = "kimyasal",
            ["birim"] = "lt", ["tedarikci_id"] = tozcu, ["kritik_stok"] = 150 });
        var grit = Malzeme(new Kayit { ["malzeme_adi"] = "Çelik grit G40", ["tur"] = "kumlama_sarf", ["kritik_stok"] = 500 });
        var asit = Malzeme(new Kayit { ["malzeme_adi"] = "Hidroklorik asit %32 (asitleme)", ["tur"] = "kimyasal", ["kritik_stok"] = 1000 });

        // stok hareketleri (alış, emanet giriş, tüketim)
        void Stok(long m, decimal miktar, decimal fiyat, int g, string tur = "alis", long? cari = null)
            => app.Kaydet("stok_hareket", new Kayit
            {
                ["tarih"] = Zaman(g, "10:00:00"), ["malzeme_id"] = m, ["hareket_turu"] = tur, ["miktar"] = miktar,
                ["birim_maliyet"] = fiyat, ["cari_id"] = cari,
                ["belge_no"] = tur == "alis" ? "ATB2026" + Demo.Sayi(100000, 999999).ToString(Inv) : null
            }, null, null, Sessiz);

        // Stok writes one movement at 10:00 on the given day. belge_no is generated only when
        // hareket_turu is alis and is null for every other type; cari defaults to null. These
        // purchases lie 60 to 45 days back, before the earliest reception at -38.
        Stok(tozBeyaz, 400, 185, -60, "alis", tozcu);
        Stok(tozAntrasit, 250, 210, -60, "alis", tozcu);
        Stok(tozSiyah, 300, 195, -60, "alis", tozcu);
        // A second purchase of the same powder, 20 days back, at a different unit cost.
        Stok(tozSiyah, 100, 199, -20, "alis", tozcu);
        Stok(tozKirmizi, 75, 220, -58, "alis", tozcu);
        Stok(tozYesil, 90, 215, -58, "alis", tozcu);
        Stok(tozGumus, 50, 340, -45, "alis", tozcu);
        Stok(tozGri, 120, 175, -45, "alis", tozcu);
        Stok(tozBej, 30, 260, -45, "alis", tozcu);
        // Consigned stock comes in at unit cost 0 with the owning account as cari, one day before
        // the reception whose first item uses this material through malzeme_id.
        Stok(emanetToz, 120, 0, -11, "emanet_giris", yildizRaf);
        Stok(cinko, 25000, 118, -50, "alis", cinkocu);
        Stok(kimya, 600, 85, -40, "alis", tozcu);
        // Grit is bought without a supplier account, and 350 kg is then booked out as
        // tuketim_diger five days back.
        Stok(grit, 2000, 38, -40);
        Stok(grit, 350, 38, -5, "tuketim_diger");
        Stok(asit, 3000, 9, -30);

        // ---------------- kabul, parti, ölçüm yardımcıları ----------------
        (long id, List<long> kalemIds) Kabul(long cariId, int g, Kayit[] kalemler, Kayit ek = null)
        {
            // kabul saati güne göre 08:00–15:59 arasında dağıtılır
            string saat = (8 + Math.Abs(g) % 8).ToString("00", Inv) + ":" +
                (17 * Math.Abs(g) % 60).ToString("00", Inv) + ":00";
            // Arti(ek, defaults) lets ek replace any default, such as oncelik acil or a fixed
            // musteri_irsaliye_no, yet the random waybill number, person name and plate are drawn
            // anyway. The hour is 8 + |g| mod 8 and the minute is 17·|g| mod 60: g = -38 gives 8 +
            // 6 = 14 and 646 mod 60 = 46, so 14:46:00, while g = 0 gives 08:00:00. The items are
            // saved as child rows of the reception.
            long id = app.Kaydet("kabul", Arti(ek ?? new Kayit(), new Kayit
            {
                ["cari_id"] = cariId, ["kabul_tarihi"] = Zaman(g, saat),
                ["musteri_irsaliye_no"] = "A" + Demo.Sayi(100000, 999999).ToString(Inv),
                ["oncelik"] = "normal", ["teslim_eden"] = Demo.AdSoyad(), ["plaka"] = Demo.Plaka("16")
            }), null, kalemler, Sessiz);
            // Item ids are read back from the saved record. Callers index them by position
            // (kalemIds[0], kalemIds[1]) in the order they passed the items.
            var ids = app.Kalemler("kabul", id).Select(r => r.Id).ToList();
            return (id, ids);
        }

        long Parti(long hat, int g, (long kalem, long adet, int yuklu)[] satirlar, Kayit ek = null)
        {
            // Each tuple becomes one batch row: reception item id, number of pieces in this batch,
            // and the yuklendi flag. The flag is 1 for every batch that is later processed and 0
            // for the batches planned for day 0.
            var p = satirlar.Select(x => new Kayit { ["kabul_kalem_id"] = x.kalem,
                ["adet"] = x.adet, ["yuklendi"] = x.yuklu }).ToList();
            // Every new batch is saved as planlandi on plan_tarihi. Status, times and consumption
            // are written afterwards by Tamamla or by a direct update.
            return app.Kaydet("parti", Arti(ek ?? new Kayit(), new Kayit
            {
                ["ekipman_id"] = hat, ["plan_tarihi"] = Tarih(g), ["durum"] = "planlandi"
            }), null, p, Sessiz);
        }

        // parti başlangıç/bitiş zamanı ve işlem türüne göre sarf/enerji değerleri
        void Tamamla(long pid, int g, string durum, decimal sapma = 0, Kayit ek = null)
        {
            // The batch is re-read because its duration, area, process type, weight and
            // theoretical powder are taken from the saved record. Tamamla must therefore run after
            // Parti has saved the batch.
            var b = app.Bul("parti", pid);
            long sure = b.Tam("tahmini_sure_dk");
            // A missing duration (0) becomes 90 minutes, and anything shorter than 40 is raised to
            // 40: 0 → 90, 25 → 40, 150 → 150.
            sure = Math.Max(40, sure == 0 ? 90 : sure);
            var bas = Zaman(g, "08:30:00");
            // The start text is parsed back with Cevir.Tarih so minutes can be added; the
            // null-forgiving operator relies on the text built just above parsing. With the
            // 90-minute fallback, 08:30:00 ends at 10:00:00 on the same day.
            var bit = (Cevir.Tarih(bas)!.Value.AddMinutes(sure))
                .ToString("yyyy-MM-dd HH:mm:ss", Inv);
            var d = new Kayit { ["durum"] = durum, ["baslangic"] = bas, ["bitis"] = bit };
            var m2 = b.Ondalik("toplam_m2");
            if (b.Metin("islem_turu") == "toz_boya")
            {
                // A sapma of 0 means none was given, so a random deviation of -6..9 percent is
                // used; an exact zero deviation cannot be asked for. The conditional has type
                // decimal, so sap / 100 is not integer division.
                var sap = sapma != 0 ? sapma : Demo.Sayi(-6, 9);
                // With teorik_toz_kg 20 and sap 5, the result is 20 × 1.05 = 21.00. The start
                // weight is that plus 12 and the end weight is 12, so start minus end equals the
                // adjusted amount.
                var teorik = Kh.Yuvarla(b.Ondalik("teorik_toz_kg") * (1 + sap / 100), 2);
                // Gas and electricity scale with batch area: 100 m2 gives 32.0 m3 of gas and 55.0
                // kWh.
                d = Arti(d, new Kayit
                {
                    ["toz_baslangic_kg"] = Kh.Yuvarla(teorik + 12, 2), ["toz_eklenen_kg"] = 0,
                    ["toz_bitis_kg"] = 12, ["firin_sicaklik_c"] = 195, ["kur_suresi_dk"] = 12,
                    ["gaz_m3"] = Kh.Yuvarla(m2 * 0.32m, 1),
                    ["elektrik_kwh"] = Kh.Yuvarla(m2 * 0.55m, 1)
                });
            }
            else if (b.Metin("islem_turu") == "sicak_daldirma_galvaniz")
            {
                // çıkış ağırlığı girişe çinko alımı (%5,5–7,2) eklenerek bulunur
                var giris = b.Ondalik("toplam_kg");
                // Consumption scales per tonne of input: 2000 kg gives 56.0 m3 of gas and 70.0
                // kWh. If 60 is drawn, the output weighing is 2000 × (1 + 60/1000) = 2120 kg.
                d = Arti(d, new Kayit
                {
                    ["giris_kg_tartim"] = Kh.Yuvarla(giris, 0),
                    ["cikis_kg_tartim"] = Kh.Yuvarla(giris * (1m + Demo.Sayi(55, 72) / 1000m), 0),
                    ["kazan_sicaklik_c"] = 452, ["daldirma_suresi_dk"] = 6.5m,
                    ["gaz_m3"] = Kh.Yuvarla(giris / 1000m * 28m, 1),
                    ["elektrik_kwh"] = Kh.Yuvarla(giris / 1000m * 35m, 1)
                });
            }
            else d = Arti(d, new Kayit { ["elektrik_kwh"] = Kh.Yuvarla(m2 * 1.2m, 1) });
            // Any other process type, such as anodising or blasting, gets only electricity at 1.2
            // kWh per m2, so 34 m2 gives 40.8 kWh. onay_zamani is set only for tamamlandi, three
            // hours after bitis; batches left at kalite_bekliyor get no onay_zamani.
            if (durum == "tamamlandi")
            {
                d["onay_zamani"] = Cevir.Tarih(bit)!.Value.AddHours(3)
                    .ToString("yyyy-MM-dd HH:mm:ss", Inv);
            }
            // Arti(ek, d) lets ek override computed fields. Passing pid makes this save update the
            // existing batch instead of creating a new one.
            app.Kaydet("parti", Arti(ek ?? new Kayit(), d), pid, null, Sessiz);
        }

        // Arti(v, {cihaz_id: ko1}) keeps a device already given in v. Only measurements without
        // one get ko1; the measurement that names ko2 keeps ko2.
        long Olcum(Kayit v)
            => app.Kaydet("olcum", Arti(v, new Kayit { ["cihaz_id"] = ko1 }), null, null, Sessiz);

        // hazır adedi olan kalemleri sevk eder; hazır kalem yoksa sevk oluşmaz
        long? Sevk(long cariId, int g, List<long> kalemIds, Kayit ek = null)
        {
            var k = new List<Kayit>();
            foreach (var kalem in kalemIds)
            {
                // Each item is re-read so its current hazir_adet is used. An item that is not
                // found or has no ready pieces is skipped; every included item ships its full
                // ready count as islenmis.
                var d = app.Bul("kabul_kalem", kalem);
                if (d is not null && d.Tam("hazir_adet") > 0)
                    k.Add(new Kayit { ["kabul_kalem_id"] = kalem, ["adet"] = d.Tam("hazir_adet"),
                        ["islem_durumu"] = "islenmis" });
            }
            // When no item can ship, nothing is saved and null is returned. The certificate that
            // stores the first shipment's id can therefore receive a null sevk_id.
            if (k.Count == 0) return null;
            // The shipment time is fixed at 16:30:00; the plate, names and e-waybill number are
            // drawn at random.
            return app.Kaydet("sevk", Arti(ek ?? new Kayit(), new Kayit
            {
                ["cari_id"] = cariId, ["sevk_tarihi"] = Zaman(g, "16:30:00"), ["plaka"] = Demo.Plaka("16"),
                ["sofor"] = Demo.AdSoyad(), ["teslim_alan"] = Demo.AdSoyad(),
                ["e_irsaliye_no"] = "DKS2026" + Demo.Sayi(100000000, 999999999).ToString(Inv)
            }), null, k, Sessiz);
        }

        // cari için fatura taslağı oluşturur; kes ise fatura no ve ETTN ile kesilmiş sayılır
        long? Fatura(long cariId, int g, bool kes)
        {
            // Kh.FaturaTaslagi builds a draft invoice for the account. When it returns no id,
            // nothing more is done and null is returned, which is why the payments below check
            // HasValue.
            long? fid = Kh.FaturaTaslagi(app, cariId);
            if (!fid.HasValue) return null;
            var c = app.Bul("cari", cariId);
            // The due date comes from Tr.TarihEkle, given the invoice date, the account's
            // odeme_vadesi_gun and the unit day.
            var d = new Kayit { ["fatura_tarihi"] = Tarih(g),
                ["vade_tarihi"] = Tr.TarihEkle(Tarih(g), (int)c.Tam("odeme_vadesi_gun"), "day") };
            if (kes)
            {
                d["durum"] = "kesildi";
                // A fixed prefix followed by a random 100–999 padded to nine digits, so 417
                // becomes 000000417.
                d["fatura_no"] = "DKY2026" + Demo.Sayi(100, 999).ToString(Inv).PadLeft(9, '0');
                var veri1 = Demo.Sayi(0, 0x7FFFFFFF);
                var veri2 = Demo.Sayi(0, 0xFFFF);
                var veri3 = Demo.Sayi(0, 0xFFF);
                var veri4 = Demo.Sayi(0, 0xFFF);
                var veri5 = Demo.Sayi(0, 0x7FFFFFFF);
                // ettn is built from five random numbers written as lowercase hex in groups of 8,
                // 4, 4, 4 and 12 characters. The third group starts with a fixed 4 and the fourth
                // with a fixed a; x12 pads the last value with leading zeros.
                d["ettn"] = veri1.ToString("x8", Inv) + "-" + veri2.ToString("x4", Inv) + "-4" +
                    veri3.ToString("x3", Inv) + "-a" + veri4.ToString("x3", Inv) + "-" +
                    veri5.ToString("x12", Inv);
            }
            // Saving with fid updates the draft. With kes false only the two dates are written,
            // and durum, number and ettn stay untouched.
            app.Kaydet("fatura", d, fid, null, Sessiz);
            return fid;
        }

        // ---------------- kabuller ----------------
        var k1 = Kabul(uludag, -38, new[]
        {
            KalemSarti(hGalvaniz, karti1, "HEA 200 kolon 6 m", 12,
                new Kayit { ["malzeme_cinsi"] = "celik", ["hasar"] = "pasli" }),
            KalemSarti(hGalvaniz, karti2, "Bağlantı plakası 10 mm", 200,
                new Kayit { ["malzeme_cinsi"] = "celik", ["hasar"] = "saglam" })
        }, new Kayit { ["kantar_brut_kg"] = 18230, ["kantar_dara_kg"] = 14520,
            ["musteri_irsaliye_no"] = "UCK2026000417" });
        // The reception's weighbridge brut minus dara is 18230 − 14520 = 3710 kg. Both of its
        // items go into one galvanizing batch two days later, which is completed and measured
        // before any shipment is created.
        long p1 = Parti(kazan, -36, new[]
        {
            (k1.kalemIds[0], 12L, 1), (k1.kalemIds[1], 200L, 1)
        }, new Kayit { ["sira"] = 1, ["personel_sayisi"] = 4 });
        Tamamla(p1, -36, "tamamlandi");
        // The galvanizing measurement stores ISO_1461, the steel thickness and five areas of five
        // readings in 96–132.
        Olcum(new Kayit { ["olcum_tarihi"] = Zaman(-35, "09:20:00"), ["parti_id"] = p1, ["standart"] = "ISO_1461",
            ["celik_kalinlik_mm"] = 10, ["okumalar"] = Okuma(5, 5, 96, 132) });

        var k2 = Kabul(akin, -35, new[]
        {
            KalemSarti(hTozBeton, karti3, "Masa ayağı 40×40 kutu profil", 400, new Kayit
                { ["ral_kodu"] = "RAL 9005 mat", ["ral_grubu"] = "standart", ["hasar"] = "yagli" }),
            KalemSarti(hTozBeton, karti4, "Sandalye iskeleti", 150, new Kayit
                { ["ral_kodu"] = "RAL 9005 mat", ["ral_grubu"] = "standart", ["maskeleme"] = 1 })
        });
        // Both items of this reception share one batch on the conveyor powder line; sira orders
        // batches on the same line and day.
        var p2 = Parti(hatTozKonv, -34, new[] { (k2.kalemIds[0], 400L, 1), (k2.kalemIds[1], 150L, 1) },
            new Kayit { ["sira"] = 1 });
        Tamamla(p2, -34, "tamamlandi");
        Olcum(new Kayit { ["olcum_tarihi"] = Zaman(-34, "15:10:00"), ["parti_id"] = p2, ["okumalar"] = Okuma(4, 5, 66, 104) });

        var k3 = Kabul(otomotiv, -30, new[]
        {
            KalemSarti(hTozBeton, karti5, "Akü braketi 3 mm", 1200, new Kayit
                { ["ral_kodu"] = "RAL 9005 mat", ["ral_grubu"] = "standart", ["fiyat_birimi"] = "adet",
                  ["hedef_kalinlik_um"] = 80 })
        }, new Kayit { ["musteri_irsaliye_no"] = "BOY2026001288" });
        var p3 = Parti(hatTozKonv, -29, new[] { (k3.kalemIds[0], 1200L, 1) }, new Kayit { ["sira"] = 2 });
        Tamamla(p3, -29, "tamamlandi");
        Olcum(new Kayit { ["olcum_tarihi"] = Zaman(-29, "14:40:00"), ["parti_id"] = p3,
            ["okumalar"] = Okuma(5, 5, 74, 102) });

        var k4 = Kabul(ege, -28, new[]
        {
            KalemSarti(hEloksal, karti6, "Pencere profili 6 m", 120, new Kayit { ["malzeme_cinsi"] = "aluminyum" })
        });
        // The anodising batch passes program name, current density and holding time through ek;
        // Tamamla's fallback branch gives it electricity only.
        var p4 = Parti(eloksal, -26, new[] { (k4.kalemIds[0], 120L, 1) }, new Kayit { ["sira"] = 1,
            ["program_adi"] = "AA15 naturel", ["akim_yogunlugu"] = 1.5m, ["bekleme_suresi_dk"] = 45 });
        Tamamla(p4, -26, "tamamlandi");
        Olcum(new Kayit { ["olcum_tarihi"] = Zaman(-25, "10:00:00"), ["parti_id"] = p4, ["standart"] = "ISO_7599",
            ["eloksal_sinifi"] = "AA15", ["okumalar"] = Okuma(3, 5, 15, 19) });

        var k5 = Kabul(tarim, -26, new[]
        {
            KalemSarti(hTozBeton, karti7, "Römork çamurluğu", 60, new Kayit
                { ["ral_kodu"] = "RAL 3000", ["ral_grubu"] = "standart", ["hasar"] = "ezik,pasli" }),
            KalemSarti(hKumlama, null, "Römork şasi parçası", 8, new Kayit
                { ["kg"] = 640, ["m2"] = 34, ["malzeme_cinsi"] = "celik", ["hasar"] = "pasli,eski_boyali" })
        });
        // A reception-stage nonconformity on the first item, already closed with conditional
        // acceptance.
        app.Kaydet("uygunsuzluk", new Kayit { ["tarih"] = Tarih(-26), ["asama"] = "kabul",
            ["kaynak"] = "musteri_kaynakli", ["kabul_kalem_id"] = k5.kalemIds[0], ["hata_turu"] = "kabul_hasari",
            ["adet"] = 2, ["karar"] = "sartli_kabul",
            ["aciklama"] = "İki çamurlukta kenar ezik; müşteri telefonla bilgilendirildi, olduğu gibi boyanması onaylandı.",
            ["durum"] = "kapandi" }, null, null, Sessiz);
        // The second item is blasted on the blasting cabin one day before the first item is
        // powder-coated on the cabin line, so one reception's items end up in different batches on
        // different equipment.
        var p5 = Parti(kumlama, -25, new[] { (k5.kalemIds[1], 8L, 1) }, new Kayit { ["sira"] = 1 });
        Tamamla(p5, -25, "tamamlandi");
        var p6 = Parti(hatTozKabin, -24, new[] { (k5.kalemIds[0], 60L, 1) }, new Kayit { ["sira"] = 1 });
        Tamamla(p6, -24, "tamamlandi");
        Olcum(new Kayit { ["olcum_tarihi"] = Zaman(-24, "16:00:00"), ["parti_id"] = p6,
            ["okumalar"] = Okuma(4, 5, 72, 110) });
        // The cleanliness result is one text reading with sonuc uygun; olcum_turu and standart in
        // v take precedence. It is saved after the coating measurement although its time is
        // earlier.
        Olcum(new Kayit { ["olcum_tarihi"] = Zaman(-25, "11:30:00"), ["parti_id"] = p5, ["olcum_turu"] = "temizlik",
            ["standart"] = "ISO_8501_1", ["okumalar"] = "A1: 2.5", ["sonuc"] = "uygun",
            ["notlar"] = "Sa 2½ görsel karşılaştırma, pürüzlülük orta (G)." });

        // ---------------- sevkler, faturalar, tahsilatlar ----------------
        var sevk1 = Sevk(uludag, -34, k1.kalemIds, new Kayit { ["cikis_kantar_kg"] = 3930 });
        // Shipments follow in reception order, and each ships only the items whose hazir_adet is
        // positive at this point.
        Sevk(akin, -32, k2.kalemIds);
        Sevk(otomotiv, -27, k3.kalemIds);
        Sevk(ege, -24, k4.kalemIds);
        // Offset of the first day of the current month: day 10 gives -9 and day 1 gives 0.
        int ayBasi = -(Saat.Bugun.Day - 1);
        // Math.Max picks the later of 22 days back and the month start, so this shipment never
        // falls in an earlier month: on day 10 it is -9, on day 28 it is -22.
        Sevk(tarim, Math.Max(-22, ayBasi), k5.kalemIds);
        // Invoices are created after the shipments. The first three are issued with number and
        // ettn; the fourth stays a draft.
        var f1 = Fatura(uludag, -33, true);
        var f2 = Fatura(akin, -31, true);
        Fatura(otomotiv, -27, true);
        Fatura(ege, -23, false);
        // Full payment by bank transfer of the first invoice, using genel_toplam as read back from
        // the saved invoice.
        if (f1.HasValue)
        {
            var fat = app.Bul("fatura", f1.Value);
            app.Kaydet("tahsilat", new Kayit { ["tarih"] = Tarih(-12), ["cari_id"] = uludag, ["fatura_id"] = f1,
                ["tutar"] = fat.Ondalik("genel_toplam"), ["yontem"] = "havale_eft", ["banka"] = "Ziraat Bankası",
                ["aciklama"] = "Fatura ödemesi" }, null, null, Sessiz);
        }
        if (f2.HasValue)
        {
            var fat = app.Bul("fatura", f2.Value);
            // Half the total paid by cheque, rounded to 2 decimals: a total of 12345.50 gives
            // 6172.75.
            app.Kaydet("tahsilat", new Kayit { ["tarih"] = Tarih(-5), ["cari_id"] = akin, ["fatura_id"] = f2,
                ["tutar"] = Kh.Yuvarla(fat.Ondalik("genel_toplam") / 2, 2), ["yontem"] = "cek",
                ["vade_tarihi"] = Tarih(5), ["cek_no"] = "0048813", ["banka"] = "Halkbank İnegöl" }, null, null, Sessiz);
        }
        // A cash payment with no fatura_id, recorded 40 days back, before any reception in this
        // data.
        app.Kaydet("tahsilat", new Kayit { ["tarih"] = Tarih(-40), ["cari_id"] = kardes, ["tutar"] = 2500,
            ["yontem"] = "nakit", ["aciklama"] = "Önceki iş — avans" }, null, null, Sessiz);

        // ---------------- son günlerin işleri ----------------
        var k6 = Kabul(ges, -12, new[]
        {
            KalemSarti(hGalvaniz, karti8, "GES montaj C profili 4 m", 300, new Kayit { ["malzeme_cinsi"] = "celik" })
        }, new Kayit { ["kantar_brut_kg"] = 17460, ["kantar_dara_kg"] = 14540 });
        // For this reception, brut minus dara is 17460 − 14540 = 2920 kg. Its single item is
        // galvanized in one batch two days later.
        var p7 = Parti(kazan, -10, new[] { (k6.kalemIds[0], 300L, 1) }, new Kayit { ["sira"] = 1, ["personel_sayisi"] = 4 });
        Tamamla(p7, -10, "tamamlandi");
        Olcum(new Kayit { ["olcum_tarihi"] = Zaman(-10, "15:00:00"), ["parti_id"] = p7, ["standart"] = "ISO_1461",
            ["celik_kalinlik_mm"] = 2.5m, ["okumalar"] = Okuma(5, 5, 58, 84) });
        // A workshop nonconformity on the same batch and item, already closed with conditional
        // acceptance.
        app.Kaydet("uygunsuzluk", new Kayit { ["tarih"] = Tarih(-10), ["asama"] = "kalite", ["kaynak"] = "atolye_kaynakli",
            ["parti_id"] = p7, ["kabul_kalem_id"] = k6.kalemIds[0], ["hata_turu"] = "cinko_akintisi",
            ["adet"] = 4, ["karar"] = "sartli_kabul", ["aciklama"] = "Uç kısımlarda çinko damlası; taşlanarak düzeltildi.",
            ["durum"] = "kapandi" }, null, null, Sessiz);
        // The ready-notice time is written straight to the reception through app.Db.Guncelle
        // rather than through Kaydet.
        app.Db.Guncelle("kabul", new Kayit { ["hazir_bildirimi"] = Zaman(-9, "10:15:00") }, k6.id);

        // Two items share one part card and differ in colour: the first uses the consigned powder
        // through malzeme_id, the second a stocked colour.
        var k7 = Kabul(yildizRaf, -10, new[]
        {
            KalemSarti(hTozBeton, karti9, "Raf dikmesi 2 m", 500, new Kayit
                { ["ral_kodu"] = "RAL 5010", ["ral_grubu"] = "standart", ["malzeme_id"] = emanetToz }),
            KalemSarti(hTozBeton, karti9, "Raf dikmesi 2 m", 200, new Kayit
                { ["ral_kodu"] = "RAL 7035", ["ral_grubu"] = "standart" })
        });
        // The two colours run the same day on different lines, each in its own batch.
        var p8 = Parti(hatTozKonv, -8, new[] { (k7.kalemIds[0], 500L, 1) }, new Kayit { ["sira"] = 1 });
        Tamamla(p8, -8, "tamamlandi");
        var p9 = Parti(hatTozKabin, -8, new[] { (k7.kalemIds[1], 200L, 1) }, new Kayit { ["sira"] = 1 });
        Tamamla(p9, -8, "tamamlandi");
        Olcum(new Kayit { ["olcum_tarihi"] = Zaman(-8, "16:20:00"), ["parti_id"] = p8, ["okumalar"] = Okuma(4, 5, 64, 98) });
        Olcum(new Kayit { ["olcum_tarihi"] = Zaman(-8, "16:40:00"), ["parti_id"] = p9, ["okumalar"] = Okuma(4, 5, 68, 101) });
        // Only the first item is passed, which produces a partial shipment; the second item is
        // completed but not shipped. Math.Max keeps the date inside the current month, as with the
        // earlier shipment.
        Sevk(yildizRaf, Math.Max(-6, ayBasi), new List<long> { k7.kalemIds[0] }, new Kayit
            { ["aciklama"] = "RAL 5010 raf dikmeleri kısmi sevk; RAL 7035 dikmeler müşteri aracını bekliyor." });

        var k8 = Kabul(akin, -8, new[]
        {
            KalemSarti(hTozBeton, karti3, "Masa ayağı 40×40 kutu profil", 300, new Kayit
                { ["ral_kodu"] = "RAL 7016 mat", ["ral_grubu"] = "standart" })
        });
        var p10 = Parti(hatTozKonv, -6, new[] { (k8.kalemIds[0], 300L, 1) }, new Kayit { ["sira"] = 2 });
        // sapma 24 sets powder use 24 percent above theoretical instead of a random deviation; the
        // readings and note of the next measurement record thickness near the upper limit.
        Tamamla(p10, -6, "tamamlandi", 24m);
        Olcum(new Kayit { ["olcum_tarihi"] = Zaman(-6, "15:30:00"), ["parti_id"] = p10, ["okumalar"] = Okuma(4, 5, 82, 118),
            ["notlar"] = "Kalınlık üst sınıra yakın; tabanca ayarı kontrol edilecek." });
        // An open nonconformity with a scrap decision for one piece of the same batch.
        app.Kaydet("uygunsuzluk", new Kayit { ["tarih"] = Tarih(-6), ["asama"] = "islem", ["kaynak"] = "atolye_kaynakli",
            ["parti_id"] = p10, ["kabul_kalem_id"] = k8.kalemIds[0], ["hata_turu"] = "carpilma",
            ["adet"] = 1, ["karar"] = "hurda",
            ["aciklama"] = "Askıdan düşen parça eğildi; müşteriye bilgi verildi, bedeli düşülecek.",
            ["durum"] = "acik" }, null, null, Sessiz);
        app.Db.Guncelle("kabul", new Kayit { ["hazir_bildirimi"] = Zaman(-5, "09:40:00") }, k8.id);

        var k9 = Kabul(otomotiv, -4, new[]
        {
            KalemSarti(hTozBeton, karti5, "Akü braketi 3 mm", 800, new Kayit
                { ["ral_kodu"] = "RAL 9005 mat", ["ral_grubu"] = "standart", ["fiyat_birimi"] = "adet",
                  ["hedef_kalinlik_um"] = 80 })
        }, new Kayit { ["musteri_irsaliye_no"] = "BOY2026001342" });
        // The batch id goes straight into Tamamla. kalite_bekliyor leaves onay_zamani unset, and
        // no measurement is saved for this batch.
        Tamamla(Parti(hatTozKonv, -3, new[] { (k9.kalemIds[0], 800L, 1) }, new Kayit { ["sira"] = 1 }),
            -3, "kalite_bekliyor");

        // An urgent galvanizing reception; its batch is completed the next day and left awaiting
        // quality.
        var k10 = Kabul(uludag, -3, new[]
        {
            KalemSarti(hGalvaniz, karti1, "HEA 200 kolon 6 m", 8, new Kayit { ["malzeme_cinsi"] = "celik" })
        }, new Kayit { ["oncelik"] = "acil" });
        var p11 = Parti(kazan, -2, new[] { (k10.kalemIds[0], 8L, 1) }, new Kayit { ["sira"] = 1, ["personel_sayisi"] = 4 });
        // Left at kalite_bekliyor, with a thickness measurement dated the following day.
        Tamamla(p11, -2, "kalite_bekliyor");
        Olcum(new Kayit { ["olcum_tarihi"] = Zaman(-1, "09:00:00"), ["parti_id"] = p11, ["standart"] = "ISO_1461",
            ["celik_kalinlik_mm"] = 10, ["okumalar"] = Okuma(5, 5, 98, 128) });

        var k11 = Kabul(tarim, -5, new[]
        {
            KalemSarti(hTozBeton, karti7, "Römork çamurluğu", 40, new Kayit
                { ["ral_kodu"] = "RAL 6005", ["ral_grubu"] = "standart" })
        });
        // Runs on the cabin line under the m2 service and stays kalite_bekliyor; two measurements
        // follow, one with low readings and one after sorting.
        var p12 = Parti(hatTozKabin, -4, new[] { (k11.kalemIds[0], 40L, 1) }, new Kayit { ["sira"] = 2 });
        Tamamla(p12, -4, "kalite_bekliyor");
        // Fixed readings taken with the backup gauge whose calibration has lapsed. Several values
        // (44, 48, 52) fall below the 60 hedef_min of this service.
        Olcum(new Kayit { ["olcum_tarihi"] = Zaman(-3, "10:00:00"), ["parti_id"] = p12, ["cihaz_id"] = ko2,
            ["okumalar"] = "A1: 66 71 44 52 69\nA2: 70 48 63 72 68\nA3: 74 69 71 66 70",
            ["notlar"] = "Arka yüzde ince bölgeler." });
        // An open nonconformity for 6 pieces with a rework decision, root cause and corrective
        // action filled in.
        app.Kaydet("uygunsuzluk", new Kayit { ["tarih"] = Tarih(-3), ["asama"] = "kalite", ["kaynak"] = "atolye_kaynakli",
            ["parti_id"] = p12, ["kabul_kalem_id"] = k11.kalemIds[0], ["hata_turu"] = "kalinlik_dusuk",
            ["adet"] = 6, ["karar"] = "yeniden_islem",
            ["aciklama"] = "Altı çamurlukta iç kenar 50 µm altında; ikinci kat uygulanacak.",
            ["kok_neden"] = "Askı açısı nedeniyle Faraday kafesi etkisi.",
            ["duzeltici_faaliyet"] = "Askı aparatı 30° döndürüldü.", ["durum"] = "acik" }, null, null, Sessiz);
        // A second measurement on the default gauge after the 6 rejected pieces are set aside: 40
        // − 6 = 34 pieces measured.
        Olcum(new Kayit { ["olcum_tarihi"] = Zaman(-3, "11:30:00"), ["parti_id"] = p12, ["okumalar"] = Okuma(4, 5, 70, 96),
            ["notlar"] = "Kusurlu 6 adet ayrıldıktan sonra kalan 34 adet ölçüldü." });

        // ---------------- bekleyen ve planlanan işler ----------------
        Kabul(kardes, 0, new[]
        {
            KalemSarti(hGalvaniz, karti10, "Bahçe kapısı (kutu profil)", 6, new Kayit
                { ["malzeme_cinsi"] = "celik", ["hasar"] = "kapali_hacim,kaynak_curufu" })
        }, new Kayit { ["aciklama"] = "Kapılarda havalandırma deliği yok; müşteriden delik açma onayı bekleniyor." });

        // A reception without a part card, giving its weight and thickness directly on the item;
        // it gets a galvanizing batch planned for today with yuklendi 0.
        var k12 = Kabul(kardes, 0, new[]
        {
            KalemSarti(hGalvaniz, null, "Balkon korkuluğu", 10, new Kayit
                { ["kg"] = 185, ["kalinlik_mm"] = 3, ["malzeme_cinsi"] = "celik" })
        });
        Parti(kazan, 0, new[] { (k12.kalemIds[0], 10L, 0) }, new Kayit { ["sira"] = 1 });

        // Two items of the same card differ in colour and ral_grubu; both are batched below on the
        // conveyor line.
        var k13 = Kabul(ege, -1, new[]
        {
            KalemSarti(hTozBeton, karti6, "Pencere profili 6 m", 80, new Kayit
                { ["malzeme_cinsi"] = "aluminyum", ["ral_kodu"] = "RAL 9016", ["ral_grubu"] = "standart" }),
            KalemSarti(hTozBeton, karti6, "Pencere profili 6 m", 40, new Kayit
                { ["malzeme_cinsi"] = "aluminyum", ["ral_kodu"] = "RAL 9006", ["ral_grubu"] = "metalik" })
        });
        // An urgent reception; its batch takes sira 1, ahead of the two items received a day
        // earlier.
        var k14 = Kabul(akin, 0, new[]
        {
            KalemSarti(hTozBeton, karti4, "Sandalye iskeleti", 100, new Kayit
                { ["ral_kodu"] = "RAL 7016 mat", ["ral_grubu"] = "standart", ["maskeleme"] = 1 })
        }, new Kayit { ["oncelik"] = "acil" });
        // Three batches planned on the same line for today in sira order 1–3; none is completed.
        Parti(hatTozKonv, 0, new[] { (k14.kalemIds[0], 100L, 0) }, new Kayit { ["sira"] = 1 });
        Parti(hatTozKonv, 0, new[] { (k13.kalemIds[0], 80L, 0) }, new Kayit { ["sira"] = 2 });
        Parti(hatTozKonv, 0, new[] { (k13.kalemIds[1], 40L, 0) }, new Kayit { ["sira"] = 3 });

        // A heat-treatment reception with no batch, matching the oven's bakimda status and the
        // note in the record.
        Kabul(tarim, -9, new[]
        {
            KalemSarti(hIslah, null, "Pulluk ucu (42CrMo4)", 150, new Kayit
                { ["kg"] = 270, ["malzeme_cinsi"] = "celik" })
        }, new Kayit { ["aciklama"] = "Isıl işlem fırını bakımda; müşteriye termin kayması bildirildi." });

        var k15 = Kabul(yildizRaf, -2, new[]
        {
            KalemSarti(hKumlama, null, "Raf ayağı (eski boyalı)", 100, new Kayit
                { ["m2"] = 12, ["kg"] = 210, ["malzeme_cinsi"] = "celik", ["hasar"] = "eski_boyali" })
        });
        // The batch is saved as planlandi and then updated in place to islemde with a start time.
        // Tamamla is not called, so it has no end time or consumption values.
        var p13 = Parti(kumlama, 0, new[] { (k15.kalemIds[0], 100L, 1) }, new Kayit { ["sira"] = 1 });
        app.Kaydet("parti", new Kayit { ["durum"] = "islemde", ["baslangic"] = Zaman(0, "08:15:00") }, p13, null, Sessiz);

        // A reception for the kg-priced construction powder service, in a textured colour; it is
        // left without a batch.
        Kabul(yildizRaf, -1, new[]
        {
            KalemSarti(hTozKonst, null, "Depo raf kirişi 2,7 m", 60, new Kayit
                { ["kg"] = 690, ["ral_kodu"] = "RAL 1013", ["ral_grubu"] = "dokulu" })
        });

        // ---------------- sertifikalar ----------------
        app.Kaydet("sertifika", new Kayit { ["kabul_id"] = k1.id, ["sevk_id"] = sevk1,
            ["duzenleme_tarihi"] = Tarih(-34), ["sertifika_tipi"] = "tip_31", ["dil"] = "tr_en",
            ["musteri_siparis_no"] = "PO-2026-0815", ["durum"] = "onaylandi" }, null, null, Sessiz);
        // This certificate has no sevk_id. The one before it carries the first shipment's id,
        // which is null if that shipment was not created.
        app.Kaydet("sertifika", new Kayit { ["kabul_id"] = k3.id, ["duzenleme_tarihi"] = Tarih(-27),
            ["sertifika_tipi"] = "tip_22", ["dil"] = "tr", ["musteri_siparis_no"] = "BO-SAS-44120",
            ["durum"] = "onaylandi" }, null, null, Sessiz);
        // A draft certificate for the reception whose batch is still awaiting quality.
        app.Kaydet("sertifika", new Kayit { ["kabul_id"] = k11.id, ["duzenleme_tarihi"] = Tarih(-2),
            ["sertifika_tipi"] = "tip_21", ["dil"] = "tr", ["durum"] = "taslak" }, null, null, Sessiz);

        // ---------------- atıklar ----------------
        void Atik(Kayit v) => app.Kaydet("atik", v, null, null, Sessiz);
        // Atik saves each record as given, with no defaults. The first three waste records are
        // still depoda and have no receiver.
        Atik(new Kayit { ["atik_kodu"] = "k110502", ["miktar_kg"] = 850, ["ekipman_id"] = kazan,
            ["olusma_tarihi"] = Tarih(-150), ["depo_giris_tarihi"] = Tarih(-150), ["durum"] = "depoda",
            ["aciklama"] = "Kazan yüzeyinden alınan çinko külü (big bag 3 adet)." });
        Atik(new Kayit { ["atik_kodu"] = "k110109", ["miktar_kg"] = 320, ["ekipman_id"] = kazan,
            ["olusma_tarihi"] = Tarih(-174), ["depo_giris_tarihi"] = Tarih(-174), ["durum"] = "depoda",
            ["aciklama"] = "Asitleme banyosu dip çamuru." });
        Atik(new Kayit { ["atik_kodu"] = "k080201", ["miktar_kg"] = 140, ["ekipman_id"] = hatTozKonv,
            ["olusma_tarihi"] = Tarih(-40), ["depo_giris_tarihi"] = Tarih(-40), ["durum"] = "depoda",
            ["aciklama"] = "Siklon ve filtre altı atık toz." });
        // Delivered waste adds a receiver account, an exit date, a document number and islem_turu
        // geri_kazanim; the next delivered record has no document number.
        Atik(new Kayit { ["atik_kodu"] = "k110105", ["miktar_kg"] = 2400, ["ekipman_id"] = kazan,
            ["olusma_tarihi"] = Tarih(-95), ["depo_giris_tarihi"] = Tarih(-95), ["durum"] = "teslim_edildi",
            ["alici_cari_id"] = tasiyici2, ["cikis_tarihi"] = Tarih(-20),
            ["motat_belge_no"] = "MT-2026-" + Demo.Sayi(100000, 999999).ToString(Inv),
            ["islem_turu"] = "geri_kazanim", ["aciklama"] = "Tükenmiş HCl banyosu değişimi." });
        Atik(new Kayit { ["atik_kodu"] = "k120117", ["miktar_kg"] = 600, ["ekipman_id"] = kumlama,
            ["olusma_tarihi"] = Tarih(-60), ["depo_giris_tarihi"] = Tarih(-60), ["durum"] = "teslim_edildi",
            ["alici_cari_id"] = tasiyici1, ["cikis_tarihi"] = Tarih(-15), ["islem_turu"] = "bertaraf" });
        // beyan_edildi status with receiver, exit date, document number and islem_turu satis.
        Atik(new Kayit { ["atik_kodu"] = "k110501", ["miktar_kg"] = 1250, ["ekipman_id"] = kazan,
            ["olusma_tarihi"] = Tarih(-70), ["depo_giris_tarihi"] = Tarih(-70), ["durum"] = "beyan_edildi",
            ["alici_cari_id"] = tasiyici1, ["cikis_tarihi"] = Tarih(-30),
            ["motat_belge_no"] = "MT-2026-" + Demo.Sayi(100000, 999999).ToString(Inv), ["islem_turu"] = "satis",
            ["aciklama"] = "Kazan dibi sert çinko (dross)." });

        // ---------------- proses banyoları + analizler ----------------
        var banyoYagAlma = Ekipman(new Kayit { ["ad"] = "Yağ alma banyosu (galvaniz ön işlem)", ["tur"] = "proses_banyosu",
            ["uygun_islemler"] = "sicak_daldirma_galvaniz", ["marka_model"] = "12 m³ alkali yağ alma" });
        // The process baths go through the same Ekipman helper, so they get durum aktif and ids
        // issued after all earlier equipment; only bath analyses refer to them.
        var banyoAsit = Ekipman(new Kayit { ["ad"] = "Asitleme banyosu 1 (HCl)", ["tur"] = "proses_banyosu",
            ["uygun_islemler"] = "sicak_daldirma_galvaniz", ["marka_model"] = "14 m³ PP tank" });
        var banyoFlux = Ekipman(new Kayit { ["ad"] = "Flux banyosu", ["tur"] = "proses_banyosu",
            ["uygun_islemler"] = "sicak_daldirma_galvaniz", ["marka_model"] = "10 m³ çinko amonyum klorür" });
        var banyoFosfat = Ekipman(new Kayit { ["ad"] = "Nano seramik ön işlem banyosu", ["tur"] = "proses_banyosu",
            ["uygun_islemler"] = "toz_boya", ["marka_model"] = "Toz boya hattı 1 ön işlem tüneli" });

        // Analiz saves each record unchanged. Each record names its bath equipment, the parameter,
        // value and unit, and the limits the value is compared with.
        void Analiz(Kayit v) => app.Kaydet("banyo_analiz", v, null, null, Sessiz);
        // A value of 168 is above ust_limit 150; the record logs a bath change with a waste code
        // and quantity.
        Analiz(new Kayit { ["tarih"] = Zaman(-28, "08:10:00"), ["ekipman_id"] = banyoAsit, ["banyo"] = "asitleme",
            ["parametre"] = "demir", ["deger"] = 168, ["birim"] = "g/l", ["ust_limit"] = 150,
            ["islem"] = "banyo_degisimi", ["atik_kodu"] = "k110105", ["atik_miktar_kg"] = 1800,
            ["notlar"] = "Demir birikimi limiti aştı; banyo boşaltılıp yenilendi." });
        Analiz(new Kayit { ["tarih"] = Zaman(-21, "08:05:00"), ["ekipman_id"] = banyoAsit, ["banyo"] = "asitleme",
            ["parametre"] = "konsantrasyon", ["deger"] = 14.5m, ["birim"] = "% HCl", ["alt_limit"] = 12, ["ust_limit"] = 16,
            ["islem"] = "kontrol" });
        // 10.8 is below alt_limit 12, so islem is takviye, with the acid material and 450 as the
        // amount; the check a day later reads 13.9, back inside 12–16.
        Analiz(new Kayit { ["tarih"] = Zaman(-14, "08:00:00"), ["ekipman_id"] = banyoAsit, ["banyo"] = "asitleme",
            ["parametre"] = "konsantrasyon", ["deger"] = 10.8m, ["birim"] = "% HCl", ["alt_limit"] = 12, ["ust_limit"] = 16,
            ["islem"] = "takviye", ["takviye_malzeme_id"] = asit, ["takviye_miktar"] = 450,
            ["notlar"] = "Konsantrasyon düştü; HCl takviyesi yapıldı." });
        Analiz(new Kayit { ["tarih"] = Zaman(-13, "08:30:00"), ["ekipman_id"] = banyoAsit, ["banyo"] = "asitleme",
            ["parametre"] = "konsantrasyon", ["deger"] = 13.9m, ["birim"] = "% HCl", ["alt_limit"] = 12,
            ["ust_limit"] = 16, ["islem"] = "kontrol", ["notlar"] = "Takviye sonrası kontrol." });
        Analiz(new Kayit { ["tarih"] = Zaman(-7, "08:15:00"), ["ekipman_id"] = banyoYagAlma, ["banyo"] = "yag_alma",
            ["parametre"] = "sicaklik", ["deger"] = 58, ["birim"] = "°C", ["alt_limit"] = 55, ["ust_limit"] = 70,
            ["islem"] = "kontrol" });
        Analiz(new Kayit { ["tarih"] = Zaman(-6, "08:20:00"), ["ekipman_id"] = banyoFlux, ["banyo"] = "flux",
            ["parametre"] = "yogunluk", ["deger"] = 21, ["birim"] = "Bé", ["alt_limit"] = 18, ["ust_limit"] = 24,
            ["islem"] = "kontrol" });
        // 2.6 exceeds ust_limit 2, but islem is only kontrol, with the planned action described in
        // notlar.
        Analiz(new Kayit { ["tarih"] = Zaman(-4, "08:10:00"), ["ekipman_id"] = banyoFlux, ["banyo"] = "flux",
            ["parametre"] = "demir", ["deger"] = 2.6m, ["birim"] = "g/l", ["ust_limit"] = 2,
            ["islem"] = "kontrol", ["notlar"] = "Demir yüksek; hidrojen peroksitle oksidasyon ve filtrasyon planlandı." });
        // A takviye of 25 units of the pretreatment chemical while the value of 480 is still below
        // ust_limit 600.
        Analiz(new Kayit { ["tarih"] = Zaman(-2, "07:50:00"), ["ekipman_id"] = banyoFosfat, ["banyo"] = "fosfat",
            ["parametre"] = "iletkenlik", ["deger"] = 480, ["birim"] = "µS/cm", ["ust_limit"] = 600,
            ["islem"] = "takviye", ["takviye_malzeme_id"] = kimya, ["takviye_miktar"] = 25 });
        Analiz(new Kayit { ["tarih"] = Zaman(-1, "08:00:00"), ["ekipman_id"] = banyoFosfat, ["banyo"] = "fosfat",
            ["parametre"] = "ph", ["deger"] = 4.1m, ["birim"] = "pH", ["alt_limit"] = 3.8m, ["ust_limit"] = 4.6m,
            ["islem"] = "kontrol" });

        // Called once, after every record above has been saved.
        app.BildirimleriAl();
    }
}
