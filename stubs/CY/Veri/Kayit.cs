// Stand-in for the missing CY framework: a record as a string-keyed bag of values, and list filters.
using System.Collections;

namespace CY.Veri;

/// <summary>Bir kayıt: alan adı → değer. Olmayan alan null okunur.</summary>
public sealed class Kayit : IEnumerable<KeyValuePair<string, object?>>
{
    readonly Dictionary<string, object?> alanlar = new(StringComparer.Ordinal);

    public object? this[string alan]
    {
        get => alanlar.TryGetValue(alan, out var v) ? v : null;
        set => alanlar[alan] = value;
    }

    public long Id => Tam("id");
    public int Count => alanlar.Count;
    public IEnumerable<string> Anahtarlar => alanlar.Keys;

    public bool ContainsKey(string alan) => alanlar.ContainsKey(alan);
    public string Metin(string alan) => Cevir.Metin(this[alan]);
    public string? MetinVeyaNull(string alan) => Cevir.NullVeyaBos(this[alan]) ? null : Metin(alan);
    public long Tam(string alan) => Cevir.Tam(this[alan]);
    public decimal Ondalik(string alan) => Cevir.Ondalik(this[alan]);
    public decimal? OndalikVeyaNull(string alan) => Cevir.NullVeyaBos(this[alan]) ? null : Ondalik(alan);
    public bool Bos(string alan) => Cevir.Bos(this[alan]);

    public Kayit Kopya()
    {
        var k = new Kayit();
        foreach (var (a, v) in alanlar) k[a] = v;
        return k;
    }

    /// <summary>Kopyanın üzerine <paramref name="ek"/> alanlarını yazar.</summary>
    public Kayit Birlestir(Kayit ek)
    {
        var k = Kopya();
        foreach (var (a, v) in ek) k[a] = v;
        return k;
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() => alanlar.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Listeleme koşulu: "alan" = değer (dizi → IN, null → IS NULL), "alan !=|<=|>=|<|>" ve ham SQL.
/// ":bugun" ve ":-30gun" gibi değerler bugünden gün farkıdır.</summary>
public sealed class Kosul : IEnumerable
{
    readonly List<(string Anahtar, object? Deger)> ifadeler = new();
    readonly List<string> hamlar = new();

    public object? this[string anahtar]
    {
        set => ifadeler.Add((anahtar, value));
    }

    public void Add(string anahtar, object? deger) => ifadeler.Add((anahtar, deger));
    public void Add(string hamSql) => hamlar.Add(hamSql);

    /// <summary>WHERE gövdesi (boşsa "1=1") ve parametreleri.</summary>
    public (string Sql, List<object?> Parametreler) Sql()
    {
        var parcalar = new List<string>();
        var p = new List<object?>();
        foreach (var (anahtar, ham) in ifadeler)
        {
            var bolum = anahtar.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string kolon = "`" + bolum[0] + "`", op = bolum.Length > 1 ? bolum[1].Trim() : "=";
            var deger = Makro(ham);
            if (deger is null)
                parcalar.Add(kolon + (op == "!=" ? " IS NOT NULL" : " IS NULL"));
            else if (deger is IEnumerable dizi and not string)
            {
                var ogeler = dizi.Cast<object?>().Select(Makro).ToList();
                parcalar.Add(ogeler.Count == 0 ? (op == "!=" ? "1=1" : "1=0")
                    : kolon + (op == "!=" ? " NOT IN (" : " IN (") + string.Join(",", ogeler.Select(_ => "?")) + ")");
                p.AddRange(ogeler);
            }
            else
            {
                parcalar.Add(kolon + " " + op + " ?");
                p.Add(deger);
            }
        }
        parcalar.AddRange(hamlar.Select(h => "(" + h + ")"));
        return (parcalar.Count == 0 ? "1=1" : string.Join(" AND ", parcalar), p);
    }

    static object? Makro(object? deger)
    {
        if (deger is not string s || !s.StartsWith(':') || !s.EndsWith("gun")) return deger;
        if (s == ":bugun") return Tr.Bugun();
        return int.TryParse(s[1..^3], out int gun) ? Tr.TarihEkle(Tr.Bugun(), gun) : deger;
    }

    public override string ToString()
    {
        var (sql, p) = Sql();
        return sql + (p.Count > 0 ? " [" + string.Join(", ", p.Select(Cevir.Metin)) + "]" : "");
    }

    IEnumerator IEnumerable.GetEnumerator() => ifadeler.GetEnumerator();
}
