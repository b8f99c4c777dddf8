// Stand-in for the missing CY framework: value conversions, Turkish formats and the clock.
using System.Globalization;
using System.Text;

namespace CY.Veri;

/// <summary>Değer dönüşümleri; sayılar değişmez kültürle ("72.5") okunur.</summary>
public static class Cevir
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly string[] TarihBicimleri = ["yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "dd.MM.yyyy HH:mm", "dd.MM.yyyy", "d.M.yyyy"];

    public static string Metin(object? v) => v switch
    {
        null => "",
        string s => s,
        decimal d => d.ToString("0.############################", Inv),
        double d => ((decimal)d).ToString("0.############################", Inv),
        float f => ((decimal)f).ToString("0.############################", Inv),
        DateTime t => t.ToString(t.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", Inv),
        bool b => b ? "1" : "0",
        IFormattable f => f.ToString(null, Inv),
        _ => v.ToString() ?? "",
    };

    public static bool SayisalMi(object? v) => v switch
    {
        null => false,
        long or int or short or byte or decimal or double or float => true,
        string s => decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out _),
        _ => false,
    };

    public static decimal Ondalik(object? v)
    {
        try
        {
            return v switch
            {
                null => 0,
                decimal d => d,
                double d => (decimal)d,
                float f => (decimal)f,
                long or int or short or byte => Convert.ToDecimal(v, Inv),
                bool b => b ? 1 : 0,
                string s => decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out var d) ? d : 0,
                _ => 0,
            };
        }
        catch (OverflowException)
        {
            return 0;
        }
    }

    public static long Tam(object? v) => v switch
    {
        long l => l,
        int i => i,
        _ => (long)Math.Round(Ondalik(v), MidpointRounding.AwayFromZero),
    };

    /// <summary>null, "" ve sayısal 0 boştur.</summary>
    public static bool Bos(object? v) => v switch
    {
        null => true,
        string s => s.Length == 0,
        long or int or short or byte or decimal or double or float => Ondalik(v) == 0,
        bool b => !b,
        _ => false,
    };

    /// <summary>Yalnız null ve boş metin; 0 gerçek bir değerdir.</summary>
    public static bool NullVeyaBos(object? v) => v is null || v is string s && s.Trim().Length == 0;

    public static DateTime? Tarih(object? v)
    {
        if (v is DateTime t) return t;
        var s = Metin(v).Trim();
        return DateTime.TryParseExact(s, TarihBicimleri, Inv, DateTimeStyles.None, out var d) ? d : null;
    }
}

/// <summary>Saat: uygulamanın tek saati.</summary>
public static class Saat
{
    public static DateTime Bugun => DateTime.Today;
    public static DateTime Simdi => DateTime.Now;
}

/// <summary>Türkçe biçimler: sayı "1.234,50", para "1.234,50 ₺", tarih "31.12.2026", telefon.</summary>
public static class Tr
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly NumberFormatInfo Sayi = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = ".", NegativeSign = "-" };

    public static string Bugun() => Saat.Bugun.ToString("yyyy-MM-dd", Inv);
    public static string Simdi() => Saat.Simdi.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    public static string SayiBicim(this object? deger, int basamak = 0)
        => Cevir.NullVeyaBos(deger) ? "" : Cevir.Ondalik(deger).ToString("N" + basamak, Sayi);

    /// <summary>En çok <paramref name="basamak"/> ondalıkla, sondaki sıfırlar olmadan.</summary>
    public static string SayiKisa(object? deger, int basamak)
        => Cevir.NullVeyaBos(deger) ? "" : Cevir.Ondalik(deger).ToString("#,##0." + new string('#', Math.Max(basamak, 0)), Sayi);

    public static string ParaBicim(object? deger, string? simge = "₺")
        => Cevir.Ondalik(deger).ToString("N2", Sayi) + (string.IsNullOrEmpty(simge) ? "" : " " + simge);

    public static string TarihBicim(this object? deger) => Cevir.Tarih(deger)?.ToString("dd.MM.yyyy", Inv) ?? "";
    public static string TarihSaatBicim(object? deger) => Cevir.Tarih(deger)?.ToString("dd.MM.yyyy HH:mm", Inv) ?? "";
    public static DateTime? TarihCoz(string? metin) => Cevir.Tarih(metin);

    /// <summary>Tarihe gün ("day"), hafta ("week"), ay ("month") ya da yıl ("year") ekler; "yyyy-MM-dd" döner, çözülemezse "".</summary>
    public static string TarihEkle(string tarih, int miktar, string birim = "day")
    {
        if (Cevir.Tarih(tarih) is not { } t) return "";
        t = birim switch
        {
            "month" => t.AddMonths(miktar),
            "year" => t.AddYears(miktar),
            "week" => t.AddDays(7 * miktar),
            _ => t.AddDays(miktar),
        };
        return t.ToString("yyyy-MM-dd", Inv);
    }

    public static string Kisalt(string? metin, int uzunluk)
    {
        metin ??= "";
        return metin.Length <= uzunluk ? metin : metin[..Math.Max(uzunluk - 1, 0)] + "…";
    }

    public static string TrBuyuk(this string? metin)
        => (metin ?? "").Replace('i', 'İ').Replace('ı', 'I').ToUpperInvariant();

    static string Rakamlar(string? telefon) => new((telefon ?? "").Where(char.IsAsciiDigit).ToArray());

    /// <summary>Ulusal biçim: "0532 123 45 67".</summary>
    public static string TelefonBicim(string? telefon)
    {
        var r = Rakamlar(telefon);
        if (r.StartsWith("90") && r.Length == 12) r = r[2..];
        if (r.StartsWith('0')) r = r[1..];
        return r.Length == 10 ? $"0{r[..3]} {r[3..6]} {r[6..8]} {r[8..]}" : telefon ?? "";
    }

    /// <summary>Ülke koduyla, yalnız rakam: "905321234567"; telefon yoksa "".</summary>
    public static string TelefonUluslararasi(string? telefon)
    {
        var r = Rakamlar(telefon);
        if (r.StartsWith("00")) r = r[2..];
        if (r.StartsWith('0')) r = r[1..];
        return r.Length == 10 ? "90" + r : r;
    }

    /// <summary>Dosya adına uygun ASCII kısa ad: "Akın Mobilya" → "akin-mobilya".</summary>
    public static string KisaAdYap(string? metin, string ayrac)
    {
        var sb = new StringBuilder();
        foreach (char c in (metin ?? "").Replace('İ', 'i').Replace('I', 'ı').ToLowerInvariant())
        {
            char a = c switch { 'ç' => 'c', 'ğ' => 'g', 'ı' => 'i', 'ö' => 'o', 'ş' => 's', 'ü' => 'u', 'â' => 'a', 'î' => 'i', 'û' => 'u', _ => c };
            if (char.IsAsciiLetterOrDigit(a)) sb.Append(a);
            else if (sb.Length > 0 && !sb.ToString().EndsWith(ayrac)) sb.Append(ayrac);
        }
        return sb.ToString().TrimEnd(ayrac.ToCharArray());
    }
}
