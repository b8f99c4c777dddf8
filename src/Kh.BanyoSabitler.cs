using System;
using System.Collections.Generic;
using System.Globalization;
using CY.Belge;
using CY.Veri;
using CY.Arayuz;

namespace KaplamaHanePro;

/// <summary>Kaplama Haneleri — iş kuralları.</summary>
public static partial class Kh
{
    // ============================================================
    // ---- Banyo analizi (yeni/silinen kayıt) ----
    // ============================================================

    /// <summary>Banyo analizi kaydından sonra: takviyede stok tüketim hareketi (tür tuketim_diger, belge = analiz no),
    /// banyo değişiminde tehlikeli atık defterine kayıt; limit dışı değerde uyarı.</summary>
    public static void BanyoSonra(Kayit b, Kayit? eski, Uygulama app)
    {
        // Child records are written without notices or audit entries. The user gets one summary
        // notice from this method instead.
        var sessiz = new KaydetSecenek { Sessiz = true, Denetim = false };
        // An empty name drops the " · line" suffix in the texts below.
        string ekipmanAd = b.Bos("ekipman_id") ? "" : app.GorunumAdi("ekipman", b.Tam("ekipman_id"));
        string banyoAd = app.Goster("banyo_analiz", "banyo", b["banyo"]);
        // Collects only the link columns that changed. They are written in one update at the end,
        // and only when non-empty.
        var duz = new Kayit();

        // 1) TAKVİYE → elde tüketim hareketi (stok düşer). Yoksa veya miktar 0 ise varsa kaldırılır.
        long stokHareketId = b.Tam("stok_hareket_id");
        // A top-up with a zero or negative amount is treated as no top-up, so any linked movement
        // is removed.
        if (b.Metin("islem") == "takviye" && !b.Bos("takviye_malzeme_id") && b.Ondalik("takviye_miktar") > 0)
        {
            var hareket = new Kayit
            {
                ["tarih"] = b["tarih"],
                ["malzeme_id"] = b.Tam("takviye_malzeme_id"),
                ["hareket_turu"] = "tuketim_diger",
                ["miktar"] = b.Ondalik("takviye_miktar"),
                ["belge_no"] = b.Metin("analiz_no"),
                ["aciklama"] = "Banyo takviyesi · " + banyoAd + (ekipmanAd.Length > 0 ? " · " + ekipmanAd : ""),
            };
            // The linked movement is updated in place. If the link points to a deleted row, a new
            // movement is created and the link is replaced.
            if (stokHareketId != 0 && app.Bul("stok_hareket", stokHareketId) is not null)
                app.Kaydet("stok_hareket", hareket, stokHareketId, null, sessiz);
            else
                duz["stok_hareket_id"] = app.Kaydet("stok_hareket", hareket, null, null, sessiz);
        }
        else if (stokHareketId != 0)
        {
            // The material is read before the delete because the row is gone afterwards. Its stock
            // is then rebuilt.
            long mlz = app.Db.DegerTam("SELECT `malzeme_id` FROM `stok_hareket` WHERE `id` = ?", stokHareketId);
            app.Db.SilId("stok_hareket", stokHareketId);
            MalzemeYenile(app, mlz);
            duz["stok_hareket_id"] = null;
        }

        // 2) BANYO DEĞİŞİMİ → tehlikeli atık defterine "Banyo sıvısı" kaydı (kg).
        long atikId = b.Tam("atik_id");
        if (b.Metin("islem") == "banyo_degisimi")
        {
            var atik = new Kayit
            {
                ["atik_kodu"] = b["atik_kodu"],
                ["miktar_kg"] = b.Ondalik("atik_miktar_kg"),
                ["ekipman_id"] = b["ekipman_id"],
                ["olusma_tarihi"] = Gun(b["tarih"]),
                ["depo_giris_tarihi"] = Gun(b["tarih"]),
                ["aciklama"] = "Banyo değişimi (" + b.Metin("analiz_no") + "): " + banyoAd + (ekipmanAd.Length > 0 ? " · " + ekipmanAd : ""),
            };
            var mevcut = atikId != 0 ? app.Bul("atik", atikId) : null;
            if (mevcut is not null)
            {
                if (mevcut.Metin("durum") == "depoda")           // lisanslı firmaya göndereni elle düzenlemiyoruz
                    app.Kaydet("atik", atik, atikId, null, sessiz);
            }
            else
            {
                // A new waste record always starts in the depot. Only depot records are edited or
                // removed here.
                atik["durum"] = "depoda";
                duz["atik_id"] = app.Kaydet("atik", atik, null, null, sessiz);
                app.Bildir("bilgi", "Banyo değişimi için tehlikeli atık defterine kayıt açıldı ("
                    + Tr.SayiKisa(b.Ondalik("atik_miktar_kg"), 1) + " kg).");
            }
        }
        else if (atikId != 0 && app.Bul("atik", atikId) is { } mevcutAtik
                 && mevcutAtik.Metin("durum") == "depoda")          // işlem artık banyo değişimi değil; depodaki atık kaydı kaldırılır
        {
            app.Db.SilId("atik", atikId);
            duz["atik_id"] = null;
        }

        if (duz.Count > 0) app.Db.Guncelle("banyo_analiz", duz, b.Id);

        // Limit dışı uyarı (yeni kayıtta ya da değer değiştiğinde)
        if (b.Tam("limit_disi") == 1 && (eski is null || eski.Tam("limit_disi") != 1
                                          || !AyniDeger(eski["deger"], b["deger"])))
        {
            app.Bildir("uyari", banyoAd + (ekipmanAd.Length > 0 ? " (" + ekipmanAd + ")" : "")
                + ": " + app.Goster("banyo_analiz", "parametre", b["parametre"]) + " "
                + Tr.SayiKisa(b["deger"], 2) + " " + b.Metin("birim")
                + " — limit dışı (" + Tr.SayiKisa(b["alt_limit"], 2) + " – "
                + Tr.SayiKisa(b["ust_limit"], 2) + "). Takviye ya da banyo değişimi planlayın.");
        }
    }

    /// <summary>
    /// The check runs before any delete, so a blocked delete leaves the stock movement and the
    /// waste record untouched.
    /// </summary>
    public static void BanyoSilOnce(Kayit b, Uygulama app)
    {
        // Bu analizden açılan atık kaydı depodan çıkmışsa analiz silinemez.
        if (!b.Bos("atik_id"))
        {
            var altAtik = app.Bul("atik", b.Tam("atik_id"));
            if (altAtik is not null && altAtik.Metin("durum") != "depoda")
                throw new Hata("Bu analizden açılan atık kaydı lisanslı firmaya teslim edilmiş; analiz silinemez.");
        }
        if (!b.Bos("stok_hareket_id"))
        {
            long mlz = app.Db.DegerTam("SELECT `malzeme_id` FROM `stok_hareket` WHERE `id` = ?", b.Tam("stok_hareket_id"));
            app.Db.SilId("stok_hareket", b.Tam("stok_hareket_id"));
            MalzemeYenile(app, mlz);
        }
        // Reached only when the waste record is missing or still in the depot.
        if (!b.Bos("atik_id")) app.Db.SilId("atik", b.Tam("atik_id"));
    }

    /// <summary>
    /// Two values match when their text is equal or both are numeric and differ by less than
    /// 0.0001. So "12.50" and "12.5" are the same, and 1.23449 and 1.2345 are too.
    /// </summary>
    public static bool AyniDeger(object? e, object? y) =>
        Cevir.Metin(e) == Cevir.Metin(y) || (Cevir.SayisalMi(e) && Cevir.SayisalMi(y)
            && Math.Abs(Cevir.Ondalik(e) - Cevir.Ondalik(y)) < 0.0001m);

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ============================================================
    // ---- Sabit haritalar ----
    // ============================================================

    public static readonly IReadOnlyDictionary<string, string> Islem = new Dictionary<string, string>
    {
        ["toz_boya"] = "Elektrostatik toz boya",     ["yas_boya"] = "Yaş boya",
        ["sicak_daldirma_galvaniz"] = "Sıcak daldırma galvaniz", ["elektro_galvaniz"] = "Elektro galvaniz",
        ["eloksal"] = "Eloksal (anodize)",           ["kumlama"] = "Kumlama / bilyalama",
        ["isil_islem"] = "Isıl işlem",               ["fosfat"] = "Fosfat / ön işlem", ["diger"] = "Diğer",
    };

    /// <summary>Kg bazlı işlemler.</summary>
    public static readonly string[] KgBazli = ["sicak_daldirma_galvaniz", "isil_islem"];

    /// <summary>Malzemeye göre yoğunluk (kg/dm³) — kütle = hacim × ρ.</summary>
    public static readonly IReadOnlyDictionary<string, decimal> Yogunluk = new Dictionary<string, decimal>
    {
        ["celik"] = 7.85m, ["galvanizli_sac"] = 7.85m, ["aluminyum"] = 2.70m,
        ["paslanmaz"] = 7.93m, ["dokme_demir"] = 7.20m, ["pirinc"] = 8.50m, ["diger"] = 7.85m,
    };

    public static readonly IReadOnlyDictionary<string, string> FiyatBirim = new Dictionary<string, string>
    { ["kg"] = "kg", ["m2"] = "m²", ["adet"] = "Adet", ["metre"] = "Metre" };

    public static readonly IReadOnlyDictionary<string, string> RalGrup = new Dictionary<string, string>
    { ["standart"] = "Standart", ["ozel"] = "Özel renk", ["metalik"] = "Metalik", ["dokulu"] = "Dokulu / kırışık" };

    public static readonly IReadOnlyDictionary<string, string> Standart = new Dictionary<string, string>
    {
        ["ISO_2360"] = "TS EN ISO 2360 / 2178 — boya kalınlığı",  ["Qualicoat"] = "Qualicoat — alüminyumda toz boya",
        ["ISO_1461"] = "TS EN ISO 1461 — sıcak daldırma galvaniz", ["ISO_7599"] = "TS EN ISO 7599 — eloksal sınıfı",
        ["ISO_6508"] = "TS EN ISO 6508 — Rockwell sertlik",       ["ISO_6507"] = "TS EN ISO 6507 — Vickers sertlik",
        ["ISO_2409"] = "TS EN ISO 2409 — çapraz kesim yapışma",   ["ISO_2813"] = "TS EN ISO 2813 — parlaklık",
        ["ISO_8501_1"] = "TS EN ISO 8501-1 — kumlama temizlik derecesi",
        ["musteri"] = "Müşteri şartnamesi", ["yok"] = "Yok / görsel kontrol",
    };

    public static readonly IReadOnlyDictionary<string, string> OlcumTuru = new Dictionary<string, string>
    {
        ["kalinlik"] = "Kaplama kalınlığı", ["sertlik"] = "Sertlik", ["yapisma"] = "Yapışma (çapraz kesim)",
        ["parlaklik"] = "Parlaklık", ["temizlik"] = "Temizlik derecesi", ["gorsel"] = "Görsel kontrol",
    };

    public static readonly IReadOnlyDictionary<string, string> Hasar = new Dictionary<string, string>
    {
        ["saglam"] = "Sağlam", ["cizik"] = "Çizik", ["ezik"] = "Ezik", ["pasli"] = "Paslı",
        ["yagli"] = "Yağlı", ["kaynak_curufu"] = "Kaynak cürufu", ["eski_boyali"] = "Eski boyalı",
        ["kapali_hacim"] = "Kapalı hacim", ["egri"] = "Eğri / çarpık",
    };

    /// <summary>
    /// Labels for item states. BarkodYukle shows the raw code for any state not listed here.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> KalemDurum = new Dictionary<string, string>
    {
        ["onay_bekliyor"] = "Onay bekliyor", ["bekliyor"] = "Plan bekliyor", ["planlandi"] = "Planlandı",
        ["islemde"] = "İşlemde", ["kalitede"] = "Kalitede", ["yeniden_islem"] = "Yeniden işlem",
        ["kismi_hazir"] = "Kısmen hazır", ["hazir"] = "Hazır", ["iade_bekliyor"] = "İade bekliyor",
        ["teslim"] = "Teslim edildi",
    };

    /// <summary>Kalem durumlarının renkleri.</summary>
    public static readonly IReadOnlyDictionary<string, string> KalemRenk = new Dictionary<string, string>
    {
        ["onay_bekliyor"] = "kirmizi", ["bekliyor"] = "gri", ["planlandi"] = "mavi", ["islemde"] = "turkuaz",
        ["kalitede"] = "mor", ["yeniden_islem"] = "turuncu", ["kismi_hazir"] = "sari", ["hazir"] = "yesil",
        ["iade_bekliyor"] = "pembe", ["teslim"] = "gri",
    };

    /// <summary>Atık anahtarı → (atık kodu, ad). Yıldızlı kodlar tehlikeli atıktır.</summary>
    public static readonly IReadOnlyDictionary<string, (string Kodu, string Ad)> Atik =
        new Dictionary<string, (string Kodu, string Ad)>
    {
        // Keys are "k" plus the code's six digits. A star on the code marks hazardous waste.
        ["k080201"] = ("08 02 01",  "Atık kaplama tozları"),
        ["k110105"] = ("11 01 05*", "Asitleme asitleri"),
        ["k110109"] = ("11 01 09*", "Tehlikeli madde içeren çamur ve filtre kekleri"),
        ["k110113"] = ("11 01 13*", "Tehlikeli madde içeren yağ alma atıkları"),
        ["k110501"] = ("11 05 01",  "Sert çinko"),
        ["k110502"] = ("11 05 02",  "Çinko külü"),
        ["k110504"] = ("11 05 04*", "Kullanılmış flux"),
        ["k120116"] = ("12 01 16*", "Tehlikeli madde içeren kumlama atıkları"),
        ["k120117"] = ("12 01 17",  "Kumlama atıkları (12 01 16 dışındaki)"),
        ["k150110"] = ("15 01 10*", "Tehlikeli madde kalıntıları içeren ambalajlar"),
        ["k150202"] = ("15 02 02*", "Tehlikeli maddelerle kirlenmiş emici, filtre ve bezler"),
        ["k130205"] = ("13 02 05*", "Mineral bazlı yağlama yağları"),
    };

    /// <summary>Yaygın RAL renkleri için yaklaşık renk kodu.</summary>
    public static readonly IReadOnlyDictionary<string, string> RalRenk = new Dictionary<string, string>
    {
        ["1013"] = "#e3d9c6", ["1015"] = "#e6d2b5", ["1021"] = "#f6b600", ["2004"] = "#e25303",
        ["3000"] = "#a72920", ["3003"] = "#8d1d2c", ["3020"] = "#c1121c", ["5002"] = "#20214f",
        ["5010"] = "#0e4c96", ["5012"] = "#3b83bd", ["6005"] = "#114232", ["6009"] = "#27352a",
        ["7001"] = "#8c969d", ["7016"] = "#383e42", ["7021"] = "#2f3234", ["7024"] = "#474a50",
        ["7035"] = "#cbd0cc", ["7040"] = "#9da3a6", ["8017"] = "#442f29", ["8019"] = "#3d3635",
        ["9001"] = "#e9e0d2", ["9005"] = "#0a0a0d", ["9006"] = "#a1a1a0", ["9007"] = "#878581",
        ["9010"] = "#f7f9ef", ["9016"] = "#f6f8f3",
    };

    static readonly Dictionary<string, List<long>> BellekDeposu = new(StringComparer.Ordinal);

    public static readonly string[] StokGiris = ["alis", "emanet_giris"];

    /// <summary>
    /// BanyoSonra's "tuketim_diger" is in this outgoing list, so a bath top-up lowers stock.
    /// </summary>
    public static readonly string[] StokCikis = ["tuketim_parti", "tuketim_diger", "emanet_iade", "fire", "tedarikci_iade"];

    /// <summary>İşlem türüne göre uygunluk beyanı metni (Türkçe, İngilizce).</summary>
    public static readonly IReadOnlyDictionary<string, (string Tr, string En)> Beyan = new Dictionary<string, (string Tr, string En)>
    {
        // Keys differ from the Islem keys. Galvanising is "galvaniz" and the fallback is "genel",
        // so a lookup by the Islem key alone finds no galvanising entry.
        ["toz_boya"] = ("Aşağıda belirtilen parçalara elektrostatik toz boya uygulanmış, kaplama kalınlığı manyetik / girdap akımı yöntemiyle (TS EN ISO 2360 / 2178) ölçülmüş ve sipariş şartlarına uygun bulunmuştur.",
                        "The parts listed below have been electrostatically powder coated; coating thickness was measured by magnetic / eddy current method (EN ISO 2360 / 2178) and found to comply with the order requirements."),
        ["galvaniz"] = ("Aşağıda belirtilen çelik parçalar TS EN ISO 1461 standardına göre sıcak daldırma galvaniz kaplanmış; yerel ve ortalama kaplama kalınlıkları standart tablosundaki sınırlara uygun bulunmuştur.",
                        "The steel parts listed below have been hot-dip galvanized in accordance with EN ISO 1461; local and mean coating thicknesses comply with the limits of the standard."),
        ["eloksal"] = ("Aşağıda belirtilen alüminyum parçalar TS EN ISO 7599 standardına göre anodik oksit (eloksal) kaplanmış ve belirtilen sınıf kalınlığını sağlamıştır.",
                       "The aluminium parts listed below have been anodized in accordance with EN ISO 7599 and meet the stated class thickness."),
        ["isil_islem"] = ("Aşağıda belirtilen parçalara belirtilen ısıl işlem uygulanmış; sertlik değerleri TS EN ISO 6508 / 6507 yöntemiyle ölçülmüş ve istenen aralıkta bulunmuştur.",
                          "The parts listed below have been heat treated as stated; hardness values were measured per EN ISO 6508 / 6507 and found within the required range."),
        ["kumlama"] = ("Aşağıda belirtilen parçalar TS EN ISO 8501-1 standardında belirtilen temizlik derecesine kumlanmıştır.",
                       "The parts listed below have been blast cleaned to the stated preparation grade of EN ISO 8501-1."),
        ["genel"] = ("Aşağıda belirtilen parçalara yapılan yüzey işleminin sipariş şartlarına uygun olduğunu beyan ederiz.",
                     "We hereby declare that the surface treatment of the parts listed below complies with the order requirements."),
    };

    /// <summary>Fiyat arama sonucu: fiyat, kaynağı, tüm RAL gruplarına geçerli olup olmadığı ve kademe.</summary>
    public sealed record FiyatSonucu(decimal Fiyat, string Kaynak, bool Hepsi, decimal Kademe);

    /// <summary>Teklif/sipariş kaleminden parça başına kg, m², fiyatlama birimi, fiyat kaydı ve hesaplanan tutar.</summary>
    public sealed class KalemHesap
    {
        public decimal Kg { get; init; }
        public decimal M2 { get; init; }
        public decimal Metre { get; init; }
        public decimal Miktar { get; init; }
        public string FiyatBirimi { get; init; } = "kg";
        public decimal BirimFiyat { get; init; }
        public decimal ListeFiyati { get; init; }
        public decimal EfektifFiyat { get; init; }
        public decimal MaskelemeTutari { get; init; }
        public string FiyatNotu { get; init; } = "";
        public decimal Tutar { get; init; }
        public List<string> Uyarilar { get; init; } = [];
        public int OnayGerekli { get; init; }
    }

    sealed class KalemAra
    {
        /// <summary>
        /// Set before use. The null! only satisfies the compiler's nullability check.
        /// </summary>
        public CY.Veri.Kayit Satir = null!, Hizmet = null!, Parca = null!;
        public long Adet;
        public decimal Kg, M2, Metre, Miktar;
        public string Birim = "kg";
        public bool Onay;
        public List<string> Uyarilar = [];
    }

    /// <summary>Okunan ölçüm alanı: etiket ve değerleri.</summary>
    public sealed record OkumaAlani(string Etiket, List<decimal> Degerler);

    /// <summary>Sevk satırı için faturalanacak miktar ve tutar hesabı.</summary>
    public sealed class SevkHesap
    {
        public decimal Kg { get; set; }
        public decimal M2 { get; set; }
        public decimal Metre { get; set; }
        public decimal FaturalanacakMiktar { get; set; }
        public string Birim { get; set; } = "kg";
        public decimal BirimFiyat { get; set; }
        public decimal Tutar { get; set; }
        public decimal MinBedelFarki { get; set; }
        public string Aciklama { get; set; } = "";
    }

    /// <summary>
    /// Working totals and a minimum for one acceptance/service pair, plus the indexes of the rows
    /// that belong to it.
    /// </summary>
    sealed class MinGrup
    {
        public decimal Toplam, Min;
        public long Kabul, Hizmet;
        public List<int> Satirlar { get; } = [];
    }
}
