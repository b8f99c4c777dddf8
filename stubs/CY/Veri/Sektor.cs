// Stand-in for the missing CY framework: the base of every sector plug-in.
namespace CY.Veri;

/// <summary>Bir sektör eklentisi: tablolarına kancalarını, sayfalarını ve belgelerini kaydeder.</summary>
public abstract class Sektor
{
    public virtual void Davranislar(Davranis d) { }
}
