namespace Erkennung.Gesellschaften
{
    /// <summary>
    /// Stellt eine Datenbankanbindung für Gesellschaften Datensätze bereit
    /// </summary>
    public interface IGesellschaftenRepository
    {
        /// <summary>
        ///Alle verfügbaren Gesellschaften
        /// </summary>
        public List<LGesellschaft> Vorhandene { get; }
        /// <summary>
        /// Implementations fill Vorhandene; callers should await this before reading it.
        /// </summary>
        public Task AlleLaden();
    }

}
