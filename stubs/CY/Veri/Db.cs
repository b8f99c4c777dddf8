// Stand-in for the missing CY framework: direct SQL on the SQLite file (no hooks run here).
using System.Text;
using Microsoft.Data.Sqlite;

namespace CY.Veri;

/// <summary>Doğrudan SQL: ters tırnaklı adlar, "?" sıralı parametreler. Kanca çalıştırmaz.</summary>
public sealed class Db
{
    readonly SqliteConnection baglanti;
    int derinlik;

    internal Db(SqliteConnection baglanti) => this.baglanti = baglanti;

    /// <summary>Tablo → yazılabilir kolonlar (id ve hesaplanan kolonlar hariç).</summary>
    internal Dictionary<string, HashSet<string>> Kolonlar { get; } = new();

    SqliteCommand Komut(string sql, object?[] p)
    {
        var sb = new StringBuilder();
        char? tirnak = null;
        int n = 0;
        foreach (char c in sql)
        {
            if (tirnak is { } t) { if (c == t) tirnak = null; }
            else if (c is '\'' or '"' or '`') tirnak = c;
            else if (c == '?') { sb.Append("$p").Append(++n); continue; }
            sb.Append(c);
        }
        var k = baglanti.CreateCommand();
        k.CommandText = sb.ToString();
        for (int i = 0; i < p.Length; i++) k.Parameters.AddWithValue("$p" + (i + 1), Deger(p[i]));
        return k;
    }

    static object Deger(object? v) => v switch
    {
        null => DBNull.Value,
        decimal d => (double)d,
        bool b => b ? 1L : 0L,
        int i => (long)i,
        DateTime t => Cevir.Metin(t),
        _ => v,
    };

    static object? Oku(object v) => v is DBNull ? null : v;

    public long DegerTam(string sql, params object?[] p) => Cevir.Tam(Skaler(sql, p));
    public decimal DegerOndalik(string sql, params object?[] p) => Cevir.Ondalik(Skaler(sql, p));
    public string? DegerMetin(string sql, params object?[] p) => Skaler(sql, p) is { } v ? Cevir.Metin(v) : null;

    object? Skaler(string sql, object?[] p)
    {
        using var k = Komut(sql, p);
        return k.ExecuteScalar() is { } v ? Oku(v) : null;
    }

    public Kayit? Satir(string sql, params object?[] p) => Satirlar(sql, p).FirstOrDefault();

    public List<Kayit> Satirlar(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        var liste = new List<Kayit>();
        while (r.Read())
        {
            var s = new Kayit();
            for (int i = 0; i < r.FieldCount; i++) s[r.GetName(i)] = Oku(r.GetValue(i));
            liste.Add(s);
        }
        return liste;
    }

    public IEnumerable<object?> Kolon(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        using var r = k.ExecuteReader();
        var liste = new List<object?>();
        while (r.Read()) liste.Add(Oku(r.GetValue(0)));
        return liste;
    }

    public List<long> KolonTam(string sql, params object?[] p) => Kolon(sql, p).Select(Cevir.Tam).ToList();

    public int Sorgu(string sql, params object?[] p)
    {
        using var k = Komut(sql, p);
        return k.ExecuteNonQuery();
    }

    /// <summary>Yalnız verilen (tablodaki) kolonları günceller.</summary>
    public void Guncelle(string tablo, Kayit alanlar, long id)
    {
        var kolonlar = alanlar.Anahtarlar.Where(Kolonlar[tablo].Contains).ToList();
        if (kolonlar.Count == 0) return;
        Sorgu($"UPDATE `{tablo}` SET {string.Join(", ", kolonlar.Select(a => "`" + a + "` = ?"))} WHERE `id` = ?",
            [.. kolonlar.Select(a => alanlar[a]), id]);
    }

    internal long Ekle(string tablo, Kayit alanlar)
    {
        var kolonlar = alanlar.Anahtarlar.Where(Kolonlar[tablo].Contains).ToList();
        Sorgu(kolonlar.Count == 0 ? $"INSERT INTO `{tablo}` DEFAULT VALUES"
            : $"INSERT INTO `{tablo}` ({string.Join(", ", kolonlar.Select(a => "`" + a + "`"))}) VALUES ({string.Join(", ", kolonlar.Select(_ => "?"))})",
            [.. kolonlar.Select(a => alanlar[a])]);
        return DegerTam("SELECT last_insert_rowid()");
    }

    public void SilId(string tablo, long id) => Sorgu($"DELETE FROM `{tablo}` WHERE `id` = ?", id);

    /// <summary>Bir kayıt noktası içinde çalıştırır; hata olursa hepsi geri alınır.</summary>
    public void Islem(Action is_) => Islem(() => { is_(); return 0; });

    public T Islem<T>(Func<T> is_)
    {
        string ad = "n" + ++derinlik;
        Sorgu("SAVEPOINT " + ad);
        try
        {
            var sonuc = is_();
            Sorgu("RELEASE " + ad);
            return sonuc;
        }
        catch
        {
            Sorgu("ROLLBACK TO " + ad);
            Sorgu("RELEASE " + ad);
            throw;
        }
        finally
        {
            derinlik--;
        }
    }

    /// <summary>Çalıştırır ve ne olursa olsun geri alır (kayıtlı testler için).</summary>
    internal void GeriAlarak(Action is_)
    {
        string ad = "g" + ++derinlik;
        Sorgu("SAVEPOINT " + ad);
        try { is_(); }
        finally
        {
            Sorgu("ROLLBACK TO " + ad);
            Sorgu("RELEASE " + ad);
            derinlik--;
        }
    }
}
