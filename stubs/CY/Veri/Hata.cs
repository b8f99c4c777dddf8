// Stand-in for the missing CY framework: errors shown to the user and the save options.
namespace CY.Veri;

/// <summary>Kullanıcıya gösterilen iş kuralı hatası; kaydı geri alır.</summary>
public class Hata : Exception
{
    public Hata(string mesaj) : base(mesaj) { }
}

/// <summary>Alan bazlı doğrulama hatası.</summary>
public class DogrulamaHatasi : Hata
{
    public DogrulamaHatasi(string alan, string mesaj) : base(mesaj) => Hatalar[alan] = mesaj;

    public Dictionary<string, string> Hatalar { get; } = new();
}

/// <summary>Kaydetme seçenekleri; kancalar her durumda çalışır.</summary>
public sealed class KaydetSecenek
{
    /// <summary>Koddan kayıt: bildirim yok, etkinlik günlüğü yok.</summary>
    public static KaydetSecenek SessizSecenek { get; } = new() { Sessiz = true, Denetim = false };

    /// <summary>Başarı bildirimi verilmez.</summary>
    public bool Sessiz { get; set; }

    /// <summary>Etkinlik günlüğüne yazılır.</summary>
    public bool Denetim { get; set; } = true;
}
