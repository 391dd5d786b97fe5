using System.Collections;

namespace Erkennung.Gesellschaften
{
    /// <summary>
    /// Listet die Agenturnummern einer oder mehrerer Gesellschaften
    /// </summary>
    public interface IAgenturenRepository
    {
        /// <summary>
        /// Returns all agencies of all insurers at once; grouping is up to the caller.
        /// </summary>
        IEnumerable<Agentur> AlleLaden();
    }
}
