-- KaplamaHane Pro sektör şeması (SQLite). Yeni veritabanında bir kez çalıştırılır.
-- Tarihler metin: tarih 'yyyy-MM-dd', tarih-saat 'yyyy-MM-dd HH:mm:ss'.

CREATE TABLE IF NOT EXISTS cari (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    unvan TEXT,
    kisa_ad TEXT,
    cari_tipi TEXT,
    vkn_tckn TEXT,
    vergi_dairesi TEXT,
    adres TEXT,
    il TEXT,
    ilce TEXT,
    telefon TEXT,
    whatsapp_telefon TEXT,
    eposta TEXT,
    yetkili TEXT,
    lisans_no TEXT,
    aktif INTEGER DEFAULT 1,
    risk_limiti REAL,
    odeme_vadesi_gun INTEGER,
    iskonto_yuzde REAL,
    e_fatura_mukellefi INTEGER,
    tevkifata_tabi INTEGER,
    tevkifat_orani REAL,
    ucretsiz_bekleme_gun INTEGER
);

CREATE TABLE IF NOT EXISTS ekipman (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    ad TEXT,
    tur TEXT,
    durum TEXT DEFAULT 'aktif',
    uretim_hatti INTEGER,
    uygun_islemler TEXT,
    aski_kapasitesi INTEGER,
    kapasite_m2_saat REAL,
    saatlik_enerji_maliyeti REAL,
    saatlik_iscilik_maliyeti REAL,
    max_boy_mm REAL,
    max_sarj_kg REAL,
    son_periyodik_kontrol TEXT,
    periyodik_kontrol_ay INTEGER,
    sonraki_periyodik_kontrol TEXT,
    marka_model TEXT,
    seri_no TEXT,
    son_kalibrasyon TEXT,
    kalibrasyon_periyot_ay INTEGER,
    sonraki_kalibrasyon TEXT,
    notlar TEXT
);

CREATE TABLE IF NOT EXISTS hizmet (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    hizmet_adi TEXT,
    islem_turu TEXT,
    fiyat_birimi TEXT,
    ekipman_id INTEGER REFERENCES ekipman(id),
    standart_sure_gun INTEGER,
    acil_zam_yuzde REAL,
    maskeleme_ucreti_adet REAL,
    min_is_bedeli REAL,
    standart TEXT,
    olcum_turu TEXT,
    hedef_min REAL,
    hedef_max REAL,
    sertifika_sablonu TEXT,
    fatura_agirligi TEXT,
    varsayilan_cinko_alim_yuzde REAL,
    aktif INTEGER DEFAULT 1
);

CREATE TABLE IF NOT EXISTS hizmet_fiyat (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    hizmet_id INTEGER REFERENCES hizmet(id),
    cari_id INTEGER REFERENCES cari(id),
    birim TEXT,
    ral_grubu TEXT,
    min_miktar REAL,
    birim_fiyat REAL,
    gecerlilik_baslangic TEXT,
    gecerlilik_bitis TEXT,
    aciklama TEXT
);

CREATE TABLE IF NOT EXISTS parca_karti (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    cari_id INTEGER REFERENCES cari(id),
    parca_adi TEXT,
    musteri_parca_kodu TEXT,
    malzeme_cinsi TEXT,
    geometri TEXT,
    kalinlik_mm REAL,
    cevre_mm REAL,
    boy_mm REAL,
    birim_kg REAL,
    birim_m2 REAL,
    birim_metre REAL,
    aski_basina_adet INTEGER,
    kapali_hacim INTEGER,
    havalandirma_deligi_var INTEGER,
    maskeleme_talimati TEXT,
    ozel_birim_fiyat REAL,
    ozel_fiyat_birimi TEXT,
    aktif INTEGER DEFAULT 1
);

CREATE TABLE IF NOT EXISTS malzeme (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    malzeme_adi TEXT,
    tur TEXT,
    ral_kodu TEXT,
    tedarikci_id INTEGER REFERENCES cari(id),
    emanet_cari_id INTEGER REFERENCES cari(id),
    kritik_stok REAL,
    stok_miktar REAL,
    birim_maliyet REAL,
    yogunluk_g_cm3 REAL,
    verim_yuzde REAL,
    lot_no TEXT,
    son_kullanma TEXT,
    parlaklik TEXT,
    doku TEXT,
    renk_acikligi REAL,
    birim TEXT,
    aktif INTEGER DEFAULT 1
);

CREATE TABLE IF NOT EXISTS stok_hareket (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    tarih TEXT,
    malzeme_id INTEGER REFERENCES malzeme(id),
    hareket_turu TEXT,
    miktar REAL,
    birim_maliyet REAL,
    tutar REAL,
    cari_id INTEGER REFERENCES cari(id),
    belge_no TEXT,
    parti_id INTEGER REFERENCES parti(id),
    aciklama TEXT
);

CREATE TABLE IF NOT EXISTS kabul (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    kabul_no TEXT,
    cari_id INTEGER REFERENCES cari(id),
    kabul_tarihi TEXT DEFAULT (strftime('%Y-%m-%d %H:%M:%S','now','localtime')),
    musteri_irsaliye_no TEXT,
    oncelik TEXT DEFAULT 'normal',
    teslim_eden TEXT,
    plaka TEXT,
    kantar_brut_kg REAL,
    kantar_dara_kg REAL,
    aciklama TEXT,
    hazir_bildirimi TEXT,
    irsaliye_ettn TEXT,
    kalem_toplam_kg REAL,
    toplam_m2 REAL,
    tahmini_tutar REAL,
    termin_tarihi TEXT,
    durum TEXT
);

CREATE TABLE IF NOT EXISTS kabul_kalem (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    kabul_id INTEGER REFERENCES kabul(id),
    sira INTEGER,
    hizmet_id INTEGER REFERENCES hizmet(id),
    parca_karti_id INTEGER REFERENCES parca_karti(id),
    parca_tanimi TEXT,
    adet INTEGER,
    malzeme_cinsi TEXT,
    hasar TEXT,
    ral_kodu TEXT,
    ral_grubu TEXT,
    maskeleme INTEGER,
    fiyat_birimi TEXT,
    hedef_kalinlik_um REAL,
    kg REAL,
    m2 REAL,
    metre REAL,
    kalinlik_mm REAL,
    cevre_mm REAL,
    zorluk REAL,
    malzeme_id INTEGER REFERENCES malzeme(id),
    birim_fiyat REAL,
    efektif_fiyat REAL,
    faturalanacak_miktar REAL,
    tutar REAL,
    fiyat_notu TEXT,
    onay_gerekli INTEGER,
    barkod TEXT,
    planli_adet INTEGER,
    islenen_adet INTEGER,
    onayli_adet INTEGER,
    yeniden_adet INTEGER,
    fire_adet INTEGER,
    iade_adet INTEGER,
    sevk_adet INTEGER,
    sevk_iade_adet INTEGER,
    hazir_adet INTEGER,
    bekleyen_adet INTEGER,
    kalan_adet INTEGER,
    kalan_kg REAL,
    cikis_kg REAL,
    hazir_tarihi TEXT,
    kalem_durum TEXT
);

CREATE TABLE IF NOT EXISTS parti (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    parti_no TEXT,
    ekipman_id INTEGER REFERENCES ekipman(id),
    plan_tarihi TEXT,
    sira INTEGER,
    durum TEXT,
    islem_turu TEXT,
    ral_kodu TEXT,
    malzeme_id INTEGER REFERENCES malzeme(id),
    yeniden_islem INTEGER,
    toplam_adet INTEGER,
    toplam_kg REAL,
    toplam_m2 REAL,
    aski_sayisi INTEGER,
    doluluk_yuzde REAL,
    tahmini_sure_dk INTEGER,
    teorik_toz_kg REAL,
    fiili_toz_kg REAL,
    toz_sapma_yuzde REAL,
    toz_baslangic_kg REAL,
    toz_eklenen_kg REAL,
    toz_bitis_kg REAL,
    firin_sicaklik_c REAL,
    kur_suresi_dk INTEGER,
    giris_kg_tartim REAL,
    cikis_kg_tartim REAL,
    cinko_alim_kg REAL GENERATED ALWAYS AS (
        CASE WHEN giris_kg_tartim > 0 AND cikis_kg_tartim > 0
             THEN round(cikis_kg_tartim - giris_kg_tartim, 3) END) VIRTUAL,
    cinko_alim_yuzde REAL GENERATED ALWAYS AS (
        CASE WHEN giris_kg_tartim > 0 AND cikis_kg_tartim > 0
             THEN round((cikis_kg_tartim - giris_kg_tartim) / giris_kg_tartim * 100, 1) END) VIRTUAL,
    kazan_sicaklik_c REAL,
    daldirma_suresi_dk REAL,
    program_adi TEXT,
    proses_sicaklik_c REAL,
    bekleme_suresi_dk INTEGER,
    akim_yogunlugu REAL,
    personel_sayisi INTEGER,
    gaz_m3 REAL,
    elektrik_kwh REAL,
    notlar TEXT,
    baslangic TEXT,
    bitis TEXT,
    sure_dk INTEGER,
    onay_zamani TEXT,
    operator INTEGER,
    parti_geliri REAL,
    toz_maliyet REAL,
    enerji_maliyet REAL,
    iscilik_maliyet REAL,
    kimyasal_maliyet REAL,
    genel_gider REAL,
    toplam_maliyet REAL,
    m2_maliyet REAL,
    marj_yuzde REAL
);

CREATE TABLE IF NOT EXISTS parti_kalem (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    parti_id INTEGER REFERENCES parti(id),
    kabul_kalem_id INTEGER REFERENCES kabul_kalem(id),
    adet INTEGER,
    yuklendi INTEGER,
    musteri TEXT,
    kg REAL,
    m2 REAL,
    gelir_payi REAL
);

CREATE TABLE IF NOT EXISTS olcum (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    olcum_no TEXT,
    parti_id INTEGER REFERENCES parti(id),
    kabul_kalem_id INTEGER REFERENCES kabul_kalem(id),
    olcum_tarihi TEXT DEFAULT (strftime('%Y-%m-%d %H:%M:%S','now','localtime')),
    cihaz_id INTEGER REFERENCES ekipman(id),
    standart TEXT,
    olcum_turu TEXT,
    okumalar TEXT,
    celik_kalinlik_mm REAL,
    dokum_mu INTEGER,
    eloksal_sinifi TEXT,
    hedef_min REAL,
    hedef_max REAL,
    okuma_sayisi INTEGER,
    ortalama REAL,
    en_dusuk REAL,
    en_yuksek REAL,
    std_sapma REAL,
    yerel_min_sinir REAL,
    ortalama_min_sinir REAL,
    sonuc_onerisi TEXT,
    sonuc TEXT,
    degerlendirme TEXT,
    kalibrasyon_gecmis INTEGER,
    kilitli INTEGER,
    notlar TEXT
);

CREATE TABLE IF NOT EXISTS sertifika (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sertifika_no TEXT,
    kabul_id INTEGER REFERENCES kabul(id),
    cari_id INTEGER REFERENCES cari(id),
    sevk_id INTEGER REFERENCES sevk(id),
    duzenleme_tarihi TEXT,
    sertifika_tipi TEXT,
    dil TEXT,
    musteri_siparis_no TEXT,
    durum TEXT,
    sablon TEXT,
    standart_beyani TEXT,
    olcum_listesi TEXT,
    onaylayan INTEGER,
    onay_zamani TEXT,
    dogrulama_kodu TEXT
);

CREATE TABLE IF NOT EXISTS uygunsuzluk (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    tarih TEXT DEFAULT (date('now','localtime')),
    asama TEXT,
    kaynak TEXT,
    kabul_kalem_id INTEGER REFERENCES kabul_kalem(id),
    parti_id INTEGER REFERENCES parti(id),
    cari_id INTEGER REFERENCES cari(id),
    hata_turu TEXT,
    adet INTEGER,
    karar TEXT,
    aciklama TEXT,
    kok_neden TEXT,
    duzeltici_faaliyet TEXT,
    durum TEXT,
    ek_maliyet REAL
);

CREATE TABLE IF NOT EXISTS sevk (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sevk_no TEXT,
    cari_id INTEGER REFERENCES cari(id),
    sevk_tarihi TEXT DEFAULT (strftime('%Y-%m-%d %H:%M:%S','now','localtime')),
    plaka TEXT,
    sofor TEXT,
    teslim_alan TEXT,
    e_irsaliye_no TEXT,
    cikis_kantar_kg REAL,
    aciklama TEXT,
    durum TEXT,
    toplam_tutar REAL,
    kalem_toplam_kg REAL,
    risk_onayi INTEGER
);

CREATE TABLE IF NOT EXISTS sevk_kalem (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    sevk_id INTEGER REFERENCES sevk(id),
    kabul_kalem_id INTEGER REFERENCES kabul_kalem(id),
    adet INTEGER,
    islem_durumu TEXT,
    kg REAL,
    m2 REAL,
    faturalanacak_miktar REAL,
    birim_fiyat REAL,
    ek_tutar REAL,
    tutar REAL,
    min_bedel_farki REAL,
    aciklama TEXT,
    fatura_id INTEGER REFERENCES fatura(id),
    faturalandi INTEGER DEFAULT 0
);

-- ara_toplam = Σ fatura_kalem.tutar (tetikleyicilerle güncel tutulur); diğer toplamlar hesaplanan sütun.
-- round() REAL'de 86028,275'i (ikilikte 86028,27499…) aşağı yuvarlar; (1 + 1e-13) çarpanı yarımı Kh.Yuvarla gibi sıfırdan uzağa yuvarlatır.
-- Oranlar yüzde: kdv_orani 20 = %20, iskonto_yuzde 3 = %3, tevkifat_orani 50 = KDV'nin %50'si (5/10).
CREATE TABLE IF NOT EXISTS fatura (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    ic_no TEXT,
    cari_id INTEGER REFERENCES cari(id),
    fatura_tarihi TEXT DEFAULT (date('now','localtime')),
    vade_tarihi TEXT,
    durum TEXT,
    aciklama TEXT,
    fatura_no TEXT,
    ettn TEXT,
    tur TEXT,
    iskonto_yuzde REAL,
    tevkifat_orani REAL,
    kdv_orani REAL,
    tahsil_edilen REAL,
    kalan REAL,
    ara_toplam REAL DEFAULT 0,
    iskonto_tutari REAL GENERATED ALWAYS AS (
        round(COALESCE(ara_toplam, 0) * COALESCE(iskonto_yuzde, 0) / 100 * (1 + 1e-13), 2)) VIRTUAL,
    matrah REAL GENERATED ALWAYS AS (
        round(COALESCE(ara_toplam, 0) - iskonto_tutari, 2)) VIRTUAL,
    kdv_tutari REAL GENERATED ALWAYS AS (
        round(matrah * COALESCE(kdv_orani, 0) / 100 * (1 + 1e-13), 2)) VIRTUAL,
    tevkifat_tutari REAL GENERATED ALWAYS AS (
        round(kdv_tutari * COALESCE(tevkifat_orani, 0) / 100 * (1 + 1e-13), 2)) VIRTUAL,
    genel_toplam REAL GENERATED ALWAYS AS (
        round(matrah + kdv_tutari - tevkifat_tutari, 2)) VIRTUAL
);

CREATE TABLE IF NOT EXISTS fatura_kalem (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    fatura_id INTEGER REFERENCES fatura(id),
    sevk_kalem_id INTEGER REFERENCES sevk_kalem(id),
    aciklama TEXT,
    miktar REAL,
    birim TEXT,
    birim_fiyat REAL,
    tutar REAL GENERATED ALWAYS AS (round(COALESCE(miktar, 0) * COALESCE(birim_fiyat, 0) * (1 + 1e-13), 2)) VIRTUAL
);

CREATE TABLE IF NOT EXISTS tahsilat (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    tarih TEXT DEFAULT (date('now','localtime')),
    cari_id INTEGER REFERENCES cari(id),
    fatura_id INTEGER REFERENCES fatura(id),
    tutar REAL,
    yontem TEXT,
    banka TEXT,
    cek_no TEXT,
    vade_tarihi TEXT,
    aciklama TEXT,
    durum TEXT
);

CREATE TABLE IF NOT EXISTS atik (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    atik_kodu TEXT,
    miktar_kg REAL,
    ekipman_id INTEGER REFERENCES ekipman(id),
    olusma_tarihi TEXT,
    depo_giris_tarihi TEXT,
    durum TEXT,
    aciklama TEXT,
    alici_cari_id INTEGER REFERENCES cari(id),
    cikis_tarihi TEXT,
    motat_belge_no TEXT,
    islem_turu TEXT,
    tehlikeli INTEGER,
    azami_depolama_gun INTEGER,
    son_depolama_tarihi TEXT,
    beyan_yili TEXT
);

CREATE TABLE IF NOT EXISTS banyo_analiz (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    analiz_no TEXT,
    tarih TEXT DEFAULT (strftime('%Y-%m-%d %H:%M:%S','now','localtime')),
    ekipman_id INTEGER REFERENCES ekipman(id),
    banyo TEXT,
    parametre TEXT,
    deger REAL,
    birim TEXT,
    alt_limit REAL,
    ust_limit REAL,
    islem TEXT,
    takviye_malzeme_id INTEGER REFERENCES malzeme(id),
    takviye_miktar REAL,
    atik_kodu TEXT,
    atik_miktar_kg REAL,
    notlar TEXT,
    limit_disi INTEGER,
    stok_hareket_id INTEGER REFERENCES stok_hareket(id),
    atik_id INTEGER REFERENCES atik(id)
);

-- Fatura ara toplamı: kalem eklenince, değişince, silinince yeniden hesaplanır.
CREATE TRIGGER IF NOT EXISTS fatura_kalem_ekle AFTER INSERT ON fatura_kalem
BEGIN
    UPDATE fatura SET ara_toplam = (SELECT round(COALESCE(SUM(k.tutar), 0), 2)
        FROM fatura_kalem k WHERE k.fatura_id = fatura.id)
    WHERE id = NEW.fatura_id;
END;

CREATE TRIGGER IF NOT EXISTS fatura_kalem_degis AFTER UPDATE ON fatura_kalem
BEGIN
    UPDATE fatura SET ara_toplam = (SELECT round(COALESCE(SUM(k.tutar), 0), 2)
        FROM fatura_kalem k WHERE k.fatura_id = fatura.id)
    WHERE id IN (OLD.fatura_id, NEW.fatura_id);
END;

CREATE TRIGGER IF NOT EXISTS fatura_kalem_sil AFTER DELETE ON fatura_kalem
BEGIN
    UPDATE fatura SET ara_toplam = (SELECT round(COALESCE(SUM(k.tutar), 0), 2)
        FROM fatura_kalem k WHERE k.fatura_id = fatura.id)
    WHERE id = OLD.fatura_id;
END;

-- Başlık kaydı eski bir ara_toplam yazarsa kalemlerden geri hesaplanır.
CREATE TRIGGER IF NOT EXISTS fatura_ara_toplam_koru AFTER UPDATE ON fatura
WHEN NEW.ara_toplam IS NOT (SELECT round(COALESCE(SUM(k.tutar), 0), 2)
    FROM fatura_kalem k WHERE k.fatura_id = NEW.id)
BEGIN
    UPDATE fatura SET ara_toplam = (SELECT round(COALESCE(SUM(k.tutar), 0), 2)
        FROM fatura_kalem k WHERE k.fatura_id = NEW.id)
    WHERE id = NEW.id;
END;

CREATE INDEX IF NOT EXISTS ix_kabul_kalem_kabul ON kabul_kalem(kabul_id);
CREATE INDEX IF NOT EXISTS ix_kabul_kalem_barkod ON kabul_kalem(barkod);
CREATE INDEX IF NOT EXISTS ix_parti_kalem_parti ON parti_kalem(parti_id);
CREATE INDEX IF NOT EXISTS ix_sevk_kalem_sevk ON sevk_kalem(sevk_id);
CREATE INDEX IF NOT EXISTS ix_fatura_kalem_fatura ON fatura_kalem(fatura_id);
