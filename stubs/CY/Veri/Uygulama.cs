// Stand-in for the missing CY framework: the data engine on one SQLite file (save/delete pipeline with hooks).
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

public sealed record TestSonucu(string Ad, bool Basarili, string? Hata);

/// <summary>Kayıtlı bir testin başarısız <c>Dogrula</c>'sı; <see cref="Hata"/> değildir, testlerin hata beklemesi onu yutmaz.</summary>
public sealed class TestHatasi(string mesaj) : Exception(mesaj);

/// <summary>Bir veri dosyası üzerinde çalışan uygulama: tablolar, kancalar, ayarlar, kullanıcılar, bildirimler ve etkinlik günlüğü.</summary>
public sealed class Uygulama : IDisposable
{
    const string CerceveTablolari = @"
CREATE TABLE IF NOT EXISTS `cy_ayar` (`anahtar` TEXT PRIMARY KEY, `deger` TEXT);
CREATE TABLE IF NOT EXISTS `cy_kullanici` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `ad_soyad` TEXT, `eposta` TEXT UNIQUE, `sifre` TEXT, `rol` TEXT);
CREATE TABLE IF NOT EXISTS `cy_etkinlik` (`id` INTEGER PRIMARY KEY AUTOINCREMENT, `zaman` TEXT, `kullanici_id` INTEGER,
    `islem` TEXT, `varlik` TEXT, `kayit_id` INTEGER, `aciklama` TEXT);";

    readonly SqliteConnection baglanti;
    readonly Dictionary<string, Varlik> varliklar = new();
    readonly List<(string Tur, string Mesaj)> bildirimler = new();

    Uygulama(Sektor sektor, string dosya)
    {
        Sektor = sektor;
        Dosya = dosya;
        baglanti = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = dosya, Pooling = false, ForeignKeys = false }.ToString());
        baglanti.Open();
        Db = new Db(baglanti);
        Yeni = Db.DegerTam("SELECT COUNT(*) FROM sqlite_master WHERE `name` = 'cy_ayar'") == 0;
        Db.Sorgu(CerceveTablolari + Sema.Kaynak("Sema.sql"));
        Sema = Sema.Oku(Sema.Kaynak("Sema.json"));
        SemaOku();
        Kimlik = new Kimlik(this);
        sektor.Davranislar(Davranis);
    }

    /// <summary>Veri dosyasını açar (yoksa kurar) ve sektörün davranışlarını kaydeder.</summary>
    public static Uygulama Ac(Sektor sektor, string dosya) => new(sektor, dosya);

    public string Dosya { get; }
    public Sektor Sektor { get; }
    public Davranis Davranis { get; } = new();
    public Sema Sema { get; }
    public Db Db { get; }
    public Kimlik Kimlik { get; }

    /// <summary>Dosya bu açılışta kuruldu.</summary>
    public bool Yeni { get; }

    public IReadOnlyList<string> Varliklar => varliklar.Keys.ToList();
    public Varlik Varlik(string ad) => varliklar.TryGetValue(ad, out var v) ? v : throw new Hata("Tanımsız tablo: " + ad);

    public event Action<string, string>? Bildirildi;

    void SemaOku()
    {
        foreach (var tablo in Db.Kolon("SELECT `name` FROM sqlite_master WHERE `type` = 'table' AND `name` NOT LIKE 'sqlite%' AND `name` NOT LIKE 'cy\\_%' ESCAPE '\\' ORDER BY rowid").Select(Cevir.Metin))
        {
            var iliskiler = Db.Satirlar($"PRAGMA foreign_key_list(`{tablo}`)").ToDictionary(r => r.Metin("from"), r => r.Metin("table"));
            var alanlar = Db.Satirlar($"PRAGMA table_xinfo(`{tablo}`)").Where(r => r.Metin("name") != "id").Select(r => new Alan(tablo, r.Metin("name"),
                r.Metin("type").ToUpperInvariant(), iliskiler.GetValueOrDefault(r.Metin("name")),
                Sema.Secenekler.GetValueOrDefault(tablo + "." + r.Metin("name")), r.Tam("hidden") != 0, r.MetinVeyaNull("dflt_value"))).ToList();
            varliklar[tablo] = new Varlik(tablo, Sema.Tablolar.GetValueOrDefault(tablo) ?? tablo, alanlar);
            Db.Kolonlar[tablo] = alanlar.Where(a => !a.Hesaplanan).Select(a => a.Anahtar).ToHashSet();
        }
    }

    // ---------------- okuma ----------------

    public Kayit? Bul(string varlik, long id)
        => id == 0 ? null : Db.Satir($"SELECT * FROM `{Varlik(varlik).Ad}` WHERE `id` = ?", id);

    /// <summary>`varlik_kalem` satırları, giriş sırasıyla.</summary>
    public List<Kayit> Kalemler(string varlik, long id)
        => Db.Satirlar($"SELECT * FROM `{Varlik(varlik + "_kalem").Ad}` WHERE `{varlik}_id` = ? ORDER BY `id`", id);

    public List<Kayit> Listele(string varlik, Kosul? kosul = null, string? sira = null, int limit = 0)
    {
        var (sql, p) = (kosul ?? new Kosul()).Sql();
        return Db.Satirlar($"SELECT * FROM `{Varlik(varlik).Ad}` WHERE {sql} ORDER BY {sira ?? "`id`"}" + (limit > 0 ? " LIMIT " + limit : ""), [.. p]);
    }

    public long Say(string varlik, Kosul? kosul = null)
    {
        var (sql, p) = (kosul ?? new Kosul()).Sql();
        return Db.DegerTam($"SELECT COUNT(*) FROM `{Varlik(varlik).Ad}` WHERE {sql}", [.. p]);
    }

    // ---------------- kaydetme ----------------

    /// <summary>Saklı satırla birleştirir, numaralar, KaydetOnce kancalarını çalıştırır, satırı ve kalemleri yazar,
    /// yeniden okur ve KaydetSonra kancalarını çalıştırır; hepsi bir kayıt noktasında.</summary>
    public long Kaydet(string varlik, Kayit veri, long? id = null, IEnumerable<Kayit>? kalemler = null, KaydetSecenek? secenek = null)
    {
        secenek ??= new KaydetSecenek();
        var tanim = Varlik(varlik);
        long kayitId = Db.Islem(() =>
        {
            var eski = id is > 0 ? Bul(varlik, id.Value) ?? throw new Hata($"{tanim.Baslik}: kayıt bulunamadı (#{id}).") : null;
            var kayit = eski?.Birlestir(veri) ?? veri.Kopya();
            if (eski is null)
            {
                kayit["id"] = null;
                Varsayilanlar(tanim, kayit);
                Numarala(varlik, kayit);
            }
            // Varsayılanı saat tutan kolon (tarih-saat) yalnız günle yazılırsa o günün 00:00:00'ı olur.
            foreach (var alan in tanim.Alanlar)
                if (alan.Varsayilan?.Contains("%H") == true && kayit[alan.Anahtar] is string gun && gun.Length == 10)
                    kayit[alan.Anahtar] = gun + " 00:00:00";
            var liste = kalemler?.ToList();
            foreach (var kanca in Davranis.KaydetOnceler.GetValueOrDefault(varlik) ?? [])
                kayit = kanca(kayit, eski, this, liste);

            long yeniId = eski?.Id ?? 0;
            if (eski is null) yeniId = Db.Ekle(varlik, kayit);
            else Db.Guncelle(varlik, kayit, yeniId);
            if (liste != null && varliklar.ContainsKey(varlik + "_kalem")) KalemleriYaz(varlik, yeniId, liste);

            var son = kayit.Birlestir(Bul(varlik, yeniId)!);
            foreach (var kanca in Davranis.KaydetSonralar.GetValueOrDefault(varlik) ?? [])
                kanca(son, eski, this, liste);
            if (secenek.Denetim) KayitEkle(eski is null ? "ekle" : "guncelle", varlik, yeniId, null);
            return yeniId;
        });
        if (!secenek.Sessiz) Bildir("basari", $"{tanim.Baslik}: {GorunumAdi(varlik, kayitId)} kaydedildi.");
        return kayitId;
    }

    void Varsayilanlar(Varlik tanim, Kayit kayit)
    {
        foreach (var alan in tanim.Alanlar)
            if (alan.Varsayilan is { } ifade && kayit[alan.Anahtar] is null)
                kayit[alan.Anahtar] = Db.Satir("SELECT " + ifade + " AS d")!["d"];
    }

    /// <summary>Sema.json "numaralar": "MK-{yyyy}-{0000}" → yıl içinde sıradaki numara.</summary>
    void Numarala(string varlik, Kayit kayit)
    {
        foreach (var (yer, bicim) in Sema.Numaralar)
        {
            var parca = yer.Split('.');
            if (parca[0] != varlik || !kayit.Bos(parca[1])) continue;
            int sifir = bicim.IndexOf("{0000}", StringComparison.Ordinal);
            string onek = bicim[..sifir].Replace("{yyyy}", Saat.Bugun.Year.ToString("0000"));
            long son = Db.DegerTam($"SELECT COALESCE(MAX(CAST(substr(`{parca[1]}`, ?) AS INTEGER)), 0) FROM `{varlik}` WHERE substr(`{parca[1]}`, 1, ?) = ?",
                onek.Length + 1, onek.Length, onek);
            kayit[parca[1]] = onek + (son + 1).ToString("0000") + bicim[(sifir + 6)..];
        }
    }

    /// <summary>Id'li satırlar güncellenir, listede olmayanlar silinir, yeniler eklenir.</summary>
    void KalemleriYaz(string varlik, long id, List<Kayit> liste)
    {
        string tablo = varlik + "_kalem", bag = varlik + "_id";
        var mevcut = Db.KolonTam($"SELECT `id` FROM `{tablo}` WHERE `{bag}` = ?", id).ToHashSet();
        var kalan = liste.Where(k => mevcut.Contains(k.Id)).Select(k => k.Id).ToHashSet();
        foreach (var silinecek in mevcut.Except(kalan)) Db.SilId(tablo, silinecek);
        foreach (var k in liste)
        {
            k[bag] = id;
            if (kalan.Contains(k.Id)) Db.Guncelle(tablo, k, k.Id);
            else
            {
                Varsayilanlar(varliklar[tablo], k);
                k["id"] = Db.Ekle(tablo, k);
            }
        }
    }

    /// <summary>SilOnce kancaları, kalemleriyle silme, SilSonra kancaları.</summary>
    public void Sil(string varlik, long id)
    {
        Db.Islem(() =>
        {
            var kayit = Bul(varlik, id) ?? throw new Hata($"{Varlik(varlik).Baslik}: kayıt bulunamadı (#{id}).");
            foreach (var kanca in Davranis.SilOnceler.GetValueOrDefault(varlik) ?? []) kanca(kayit, this);
            if (varliklar.ContainsKey(varlik + "_kalem")) Db.Sorgu($"DELETE FROM `{varlik}_kalem` WHERE `{varlik}_id` = ?", id);
            Db.SilId(varlik, id);
            foreach (var kanca in Davranis.SilSonralar.GetValueOrDefault(varlik) ?? []) kanca(kayit, this);
            KayitEkle("sil", varlik, id, GorunumAdiKayittan(varlik, kayit));
        });
    }

    // ---------------- ayarlar ----------------

    public string? Ayar(string anahtar, string? varsayilan = null)
        => Db.DegerMetin("SELECT `deger` FROM `cy_ayar` WHERE `anahtar` = ?", anahtar) ?? varsayilan;

    public void AyarYaz(string anahtar, object? deger)
    {
        if (deger is null) Db.Sorgu("DELETE FROM `cy_ayar` WHERE `anahtar` = ?", anahtar);
        else Db.Sorgu("INSERT OR REPLACE INTO `cy_ayar` (`anahtar`, `deger`) VALUES (?, ?)", anahtar, Cevir.Metin(deger));
    }

    /// <summary>Sektör ayarı: "sektor_" önekli ayar.</summary>
    public object? SektorAyar(string anahtar, object? varsayilan = null) => Ayar("sektor_" + anahtar) ?? varsayilan;

    public decimal SektorAyarOndalik(string anahtar, decimal varsayilan = 0)
        => SektorAyar(anahtar) is { } v && Cevir.SayisalMi(v) ? Cevir.Ondalik(v) : varsayilan;

    public long SektorAyarTam(string anahtar, long varsayilan = 0)
        => SektorAyar(anahtar) is { } v && Cevir.SayisalMi(v) ? Cevir.Tam(v) : varsayilan;

    // ---------------- bildirimler, görünüm ----------------

    public void Bildir(string tur, string mesaj)
    {
        bildirimler.Add((tur, mesaj));
        Bildirildi?.Invoke(tur, mesaj);
    }

    public List<(string Tur, string Mesaj)> BildirimleriAl()
    {
        var liste = bildirimler.ToList();
        bildirimler.Clear();
        return liste;
    }

    /// <summary>Kaydın görünen adı: Sema.json "gorunum" kolonlarından ilk dolu olanı, yoksa ilk metin alanı.</summary>
    public string GorunumAdi(string varlik, long id) => Bul(varlik, id) is { } k ? GorunumAdiKayittan(varlik, k) : "";

    string GorunumAdiKayittan(string varlik, Kayit k)
    {
        var kolonlar = Sema.Gorunum.GetValueOrDefault(varlik)
            ?? Varlik(varlik).Alanlar.Where(a => a.Tur == "TEXT").Select(a => a.Anahtar).Take(1).ToList();
        return kolonlar.Select(k.Metin).FirstOrDefault(m => m.Length > 0) ?? "#" + k.Id;
    }

    /// <summary>Bir alan değerinin görünen metni: seçenek etiketi, bağlı kaydın adı ya da biçimli değer.</summary>
    public string Goster(string varlik, string alan, object? deger)
    {
        if (Cevir.NullVeyaBos(deger)) return "";
        var a = Varlik(varlik).Alan(alan);
        if (a?.Secenekler is { } s) return s.GetValueOrDefault(Cevir.Metin(deger)) ?? Cevir.Metin(deger);
        if (a?.Iliski is { } tablo) return GorunumAdi(tablo, Cevir.Tam(deger));
        return a?.Tur switch
        {
            "INTEGER" => deger.SayiBicim(),
            "REAL" => Tr.SayiKisa(deger, 3),
            _ => Cevir.Metin(deger).Length == 10 && Cevir.Tarih(deger) is { } ? deger.TarihBicim()
                : Cevir.Metin(deger).Length == 19 && Cevir.Tarih(deger) is { } ? Tr.TarihSaatBicim(deger) : Cevir.Metin(deger),
        };
    }

    // ---------------- kullanıcılar, günlük ----------------

    public long KullaniciOlustur(string adSoyad, string eposta, string sifre, string rol)
    {
        Db.Sorgu("INSERT INTO `cy_kullanici` (`ad_soyad`, `eposta`, `sifre`, `rol`) VALUES (?, ?, ?, ?)",
            adSoyad, eposta.Trim().ToLowerInvariant(), Kimlik.Ozet(sifre, RandomNumberGenerator.GetHexString(16)), rol);
        return Db.DegerTam("SELECT last_insert_rowid()");
    }

    public string KullaniciAdi(long id) => Db.DegerMetin("SELECT `ad_soyad` FROM `cy_kullanici` WHERE `id` = ?", id) ?? "";

    public void KayitEkle(string islem, string varlik, long id, string? aciklama)
        => Db.Sorgu("INSERT INTO `cy_etkinlik` (`zaman`, `kullanici_id`, `islem`, `varlik`, `kayit_id`, `aciklama`) VALUES (?, ?, ?, ?, ?, ?)",
            Tr.Simdi(), Kimlik.Kullanici?.Id, islem, varlik, id, aciklama);

    /// <summary>Kaydın etkinlik günlüğü, yeniden eskiye.</summary>
    public List<Kayit> KayitGecmisi(string varlik, long id)
        => Db.Satirlar("SELECT * FROM `cy_etkinlik` WHERE `varlik` = ? AND `kayit_id` = ? ORDER BY `id` DESC", varlik, id);

    // ---------------- demo ve kayıtlı testler ----------------

    /// <summary>Sektörün demo yükleyicilerini tek işlemde çalıştırır.</summary>
    public void DemoYukle()
    {
        Demo.Sifirla();
        Db.Islem(() => Davranis.DemoYukleyiciler.ForEach(y => y(this)));
    }

    /// <summary>Kayıtlı testleri sırayla, her birini geri alınan bir kayıt noktasında çalıştırır.</summary>
    public IReadOnlyList<TestSonucu> TestleriCalistir()
    {
        var sonuclar = new List<TestSonucu>();
        foreach (var (ad, test) in Davranis.Testler)
        {
            var kullanici = Kimlik.Kullanici;
            string? hata = null;
            try { Db.GeriAlarak(() => test(this)); }
            catch (Exception e) { hata = e.Message; }
            Kimlik.Kullanici = kullanici;
            bildirimler.Clear();
            sonuclar.Add(new TestSonucu(ad, hata is null, hata));
        }
        return sonuclar;
    }

    /// <summary>Kayıtlı bir testin koşulu; sağlanmazsa test <paramref name="mesaj"/> ile başarısız olur.</summary>
    public void Dogrula(bool kosul, string mesaj)
    {
        if (!kosul) throw new TestHatasi(mesaj);
    }

    public void Dispose() => baglanti.Dispose();
}

public sealed class Kullanici
{
    public long Id { get; init; }
    public string AdSoyad { get; init; } = "";
    public string Eposta { get; init; } = "";
    public string Rol { get; init; } = "";
}

/// <summary>Oturum: kullanıcı yoksa yönetici.</summary>
public sealed class Kimlik
{
    readonly Uygulama app;

    internal Kimlik(Uygulama app) => this.app = app;

    public Kullanici? Kullanici { get; internal set; }
    public bool Yonetici => Kullanici is null;
    public string Rol => Kullanici?.Rol ?? "yonetici";

    /// <summary>Yönetici her şeyi yazar; Sema.json "yazma"da adı geçen tabloları yalnız listelenen roller yazar.</summary>
    public bool Izin(string varlik, string islem)
        => Yonetici || islem != "yaz" || app.Sema.Yazma.GetValueOrDefault(varlik) is not { } roller || roller.Contains(Rol);

    /// <summary>E-posta ve parola ile giriş; boş e-posta yöneticidir.</summary>
    public bool GirisYap(string eposta, string sifre)
    {
        if (string.IsNullOrWhiteSpace(eposta))
        {
            Kullanici = null;
            return true;
        }
        var k = app.Db.Satir("SELECT * FROM `cy_kullanici` WHERE `eposta` = ?", eposta.Trim().ToLowerInvariant());
        if (k is null || Ozet(sifre, k.Metin("sifre").Split(':')[0]) != k.Metin("sifre")) return false;
        Kullanici = new Kullanici { Id = k.Id, AdSoyad = k.Metin("ad_soyad"), Eposta = k.Metin("eposta"), Rol = k.Metin("rol") };
        return true;
    }

    public void Cikis() => Kullanici = null;

    /// <summary>"tuz:SHA256(tuz + parola)".</summary>
    internal static string Ozet(string sifre, string tuz)
        => tuz + ":" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(tuz + sifre)));
}
