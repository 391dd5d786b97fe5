/*
 * Exposes the loaded contracts and a synchronous call that loads them.
 */
namespace Erkennung.Vertraege
{
    public interface IVertraegeRepository
    {
        List<Vertrag> Vorhandene { get; }
        void AlleLaden();
    }
}
