// Stand-in for the missing CY framework: the small markup of document texts (**bold**, line breaks, escapes).
using System.Text;

namespace CY.Belge;

/// <summary>
/// Belge metinlerinin işaretlemesi: <c>**kalın**</c>, <c>\n</c> satır sonu. <c>\*</c> ve <c>\\</c> harfi harfine
/// yıldız ve ters bölüdür.
/// </summary>
public static class BelgeBicim
{
    /// <summary>Kullanıcı metnini işaretlemeden arındırır: yıldız kalın yapmaz, olduğu gibi basılır.</summary>
    public static string Kacis(string metin)
    {
        if (string.IsNullOrEmpty(metin)) return string.Empty;
        var sb = new StringBuilder(metin.Length + 4);
        foreach (char c in metin)
        {
            if (c is '\\' or '*') sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Metni satırlara, satırı da kalın / düz parçalara ayırır (kaçışlar çözülmüş olarak).</summary>
    internal static List<List<(string Metin, bool Kalin)>> Coz(string? metin)
    {
        var satirlar = new List<List<(string, bool)>> { new() };
        if (string.IsNullOrEmpty(metin)) return satirlar;
        var parca = new StringBuilder();
        bool kalin = false;

        void Bosalt()
        {
            if (parca.Length > 0) satirlar[^1].Add((parca.ToString(), kalin));
            parca.Clear();
        }

        for (int i = 0; i < metin.Length; i++)
        {
            char c = metin[i];
            if (c == '\\' && i + 1 < metin.Length && metin[i + 1] is '\\' or '*')
                parca.Append(metin[++i]);
            else if (c == '*' && i + 1 < metin.Length && metin[i + 1] == '*')
            {
                Bosalt();
                kalin = !kalin;
                i++;
            }
            else if (c == '\n')
            {
                Bosalt();
                satirlar.Add(new());
            }
            else if (c != '\r')
                parca.Append(c);
        }
        Bosalt();
        return satirlar;
    }
}
