// Stand-in for the missing CY framework: tables and fields read from the database, and src/Sema.json.
using System.IO;
using System.Text.Json;

namespace CY.Veri;

public sealed record IslemTanimi(string Ad, string Sayfa);
public sealed record BelgeTanimi(string Varlik, string Baslik);

/// <summary>DDL'nin söyleyemedikleri (src/Sema.json): numaralar, seçenek etiketleri, görünüm kolonları, işlemler, belgeler, başlıklar, yazma rolleri.</summary>
public sealed class Sema
{
    public Dictionary<string, string> Numaralar { get; } = new();
    public Dictionary<string, Dictionary<string, string>> Secenekler { get; } = new();
    public Dictionary<string, List<string>> Gorunum { get; } = new();
    public Dictionary<string, List<IslemTanimi>> Islemler { get; } = new();
    public Dictionary<string, BelgeTanimi> Belgeler { get; } = new();
    public Dictionary<string, string> Basliklar { get; } = new();
    public Dictionary<string, string> Tablolar { get; } = new();
    public Dictionary<string, List<string>> Yazma { get; } = new();

    internal static string Kaynak(string ad)
    {
        using var akis = typeof(Sema).Assembly.GetManifestResourceStream(ad)
            ?? throw new InvalidOperationException("Gömülü kaynak yok: " + ad);
        using var okuyucu = new StreamReader(akis);
        return okuyucu.ReadToEnd();
    }

    internal static Sema Oku(string json)
    {
        var s = new Sema();
        using var belge = JsonDocument.Parse(json);
        var kok = belge.RootElement;
        IEnumerable<JsonProperty> Bolum(string ad) => kok.TryGetProperty(ad, out var e) ? e.EnumerateObject() : [];
        static List<string> Liste(JsonElement e) => e.ValueKind == JsonValueKind.Array
            ? e.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : [e.GetString() ?? ""];

        foreach (var p in Bolum("numaralar")) s.Numaralar[p.Name] = p.Value.GetString() ?? "";
        // Bir alanın seçenekleri, önceki bir alanın adıyla ("tablo.alan") onunkiler olarak da verilebilir.
        foreach (var p in Bolum("secenekler"))
            s.Secenekler[p.Name] = p.Value.ValueKind == JsonValueKind.String ? s.Secenekler[p.Value.GetString()!]
                : p.Value.EnumerateObject().ToDictionary(x => x.Name, x => x.Value.GetString() ?? x.Name);
        foreach (var p in Bolum("gorunum")) s.Gorunum[p.Name] = Liste(p.Value);
        foreach (var p in Bolum("islemler"))
            s.Islemler[p.Name] = p.Value.EnumerateArray()
                .Select(x => new IslemTanimi(x.GetProperty("ad").GetString() ?? "", x.GetProperty("sayfa").GetString() ?? "")).ToList();
        foreach (var p in Bolum("belgeler"))
            s.Belgeler[p.Name] = new BelgeTanimi(p.Value.GetProperty("varlik").GetString() ?? "", p.Value.GetProperty("baslik").GetString() ?? p.Name);
        foreach (var p in Bolum("basliklar")) s.Basliklar[p.Name] = p.Value.GetString() ?? p.Name;
        foreach (var p in Bolum("tablolar")) s.Tablolar[p.Name] = p.Value.GetString() ?? p.Name;
        foreach (var p in Bolum("yazma")) s.Yazma[p.Name] = Liste(p.Value);
        return s;
    }
}

/// <summary>Bir tablo: adı, başlığı ve alanları (id hariç, şema sırasıyla).</summary>
public sealed class Varlik
{
    readonly Dictionary<string, Alan> sozluk;

    internal Varlik(string ad, string baslik, List<Alan> alanlar)
    {
        Ad = ad;
        Baslik = baslik;
        Alanlar = alanlar;
        sozluk = alanlar.ToDictionary(a => a.Anahtar);
    }

    public string Ad { get; }
    public string Baslik { get; }
    public IReadOnlyList<Alan> Alanlar { get; }

    public Alan? Alan(string anahtar) => sozluk.GetValueOrDefault(anahtar);
}

/// <summary>Bir alan: türü ("INTEGER", "REAL", "TEXT"), bağlı olduğu tablo, seçenek etiketleri, hesaplanıp hesaplanmadığı.</summary>
public sealed class Alan
{
    internal Alan(string varlik, string anahtar, string tur, string? iliski, IReadOnlyDictionary<string, string>? secenekler,
        bool hesaplanan, string? varsayilan)
    {
        Varlik = varlik;
        Anahtar = anahtar;
        Tur = tur;
        Iliski = iliski;
        Secenekler = secenekler;
        Hesaplanan = hesaplanan;
        Varsayilan = varsayilan;
    }

    public string Varlik { get; }
    public string Anahtar { get; }
    public string Tur { get; }
    public string? Iliski { get; }
    public IReadOnlyDictionary<string, string>? Secenekler { get; }
    public bool Hesaplanan { get; }

    /// <summary>DDL'deki DEFAULT ifadesi.</summary>
    internal string? Varsayilan { get; }

    /// <summary>Serbest tarih metnini "yyyy-MM-dd" yapar; çözülemezse null.</summary>
    public static string? TarihCoz(string? metin)
        => Cevir.Tarih(metin?.Trim())?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
