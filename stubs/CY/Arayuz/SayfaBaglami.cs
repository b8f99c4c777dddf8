// Stand-in for the missing CY framework: the page contract and the save helpers (no WPF types here).
using CY.Veri;

namespace CY.Arayuz;

/// <summary>Bir sayfaya ya da rapora host'un verdiği bağlam: parametreler, kayıt kimliği ve yeniden çizim.</summary>
public sealed class SayfaBaglami
{
    public SayfaBaglami(long? id = null, Action? yenile = null)
    {
        Id = id;
        YenileIslemi = yenile;
    }

    public long? Id { get; }
    public Dictionary<string, object?> Parametreler { get; } = new();
    public Action? YenileIslemi { get; set; }

    public object? Al(string anahtar) => Parametreler.TryGetValue(anahtar, out var v) ? v : null;
    public void Yenile() => YenileIslemi?.Invoke();

    /// <summary>Bir gezinme nesnesinin özelliklerinden bağlam kurar; "id" özelliği <see cref="Id"/> olur.</summary>
    public static SayfaBaglami Nesneden(object? parametreler, Action? yenile = null)
    {
        var sozluk = new Dictionary<string, object?>();
        if (parametreler != null)
            foreach (var p in parametreler.GetType().GetProperties())
                sozluk[p.Name] = p.GetValue(parametreler);
        long? id = sozluk.TryGetValue("id", out var i) && Cevir.SayisalMi(i) ? Cevir.Tam(i) : null;
        var b = new SayfaBaglami(id, yenile);
        foreach (var (k, v) in sozluk) b.Parametreler[k] = v;
        return b;
    }
}

/// <summary>Sayfaların kayıt işlemlerini sarar: hatayı bildirir, değişikliği duyurur.</summary>
public static class KayitIslemleri
{
    /// <summary>Bir kayıt değiştiğinde (varlık, id; 0 = herhangi biri) çağrılır; host listelerini tazeler.</summary>
    public static event Action<string, long>? Degisti;

    public static bool Dene(Uygulama app, Action islem)
    {
        try
        {
            islem();
            return true;
        }
        catch (DogrulamaHatasi e)
        {
            app.Bildir("hata", string.Join(" ", e.Hatalar.Values));
            return false;
        }
        catch (Hata e)
        {
            app.Bildir("hata", e.Message);
            return false;
        }
    }

    public static void Duyur(string varlik, long id) => Degisti?.Invoke(varlik, id);
}
