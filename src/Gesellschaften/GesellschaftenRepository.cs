namespace Erkennung.Gesellschaften
{

    /// <summary>
    /// Stellt eine Datenbankanbindung für Gesellschaften Datensätze bereit
    /// </summary>
    public abstract class GesellschaftenRepository : IGesellschaftenRepository
    {

        /// <summary>
        /// Die Liste der vorhandenen Gesellschaften.
        /// </summary>
        protected List<LGesellschaft> _Vorhandene = [];

        /// <summary>
        ///Alle verfügbaren Gesellschaften
        /// </summary>
        public List<LGesellschaft> Vorhandene
        {
            get
            {
                // An empty list is treated as "not loaded yet", so a source without rows triggers
                // a fresh load on every access.
                if (_Vorhandene.Count < 1)
                {
                    // The load is awaited on the thread pool, so the list is complete when it is returned.
                    Task.Run(AlleLaden).GetAwaiter().GetResult();
                }
                return _Vorhandene;

            }

        }

        /// <summary>
        /// Ermöglicht den indizierten Zugriff auf den Bestand 
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public LGesellschaft this[int index]
        {
            // An index outside 0..Count-1 throws from the underlying list.
            get { return Vorhandene[index]; }
        }

        /// <summary>
        /// Ermöglicht das Abfragen der Bestandsstärke
        /// </summary>
        public int Count
        {
            get
            {
                return Vorhandene.Count;
            }
        }

        /// <summary>
        /// Implementations must replace or fill _Vorhandene; Vorhandene relies on it being
        /// non-empty after a load.
        /// </summary>
        public abstract Task AlleLaden();

    }
}
