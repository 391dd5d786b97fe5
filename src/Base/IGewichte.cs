namespace Erkennung.Base
{
    /// <summary>
    /// Beschreibung einer Query.
    /// </summary>
    /// <remarks>
    /// Der unter Punkt.Query hinterlegte Typ darf von Klassen implementiert werden, denen zur Berechnung
    /// ein konkretes Objekt vom Typ Gewichtsvektor zugeordnet werden kann.
    /// </remarks>
    public interface IQuery
    {
        /// <summary>
        /// Skaliert alle Gewichte, sodass sie in diesem Gewichtsvektor den Wert von x ergeben.
        /// Die Bezeichnung ohne Accessor dient der Bestimmung der zu skalierenden Werte.
        /// </summary>
        /// <remarks>
        /// Die Bezeichnung ist absolut und dient nicht der Konkatenation bestehender Werte.
        /// Die Operation ändert am Charakter der Werte nichts außer am absoluten Wert. 
        /// </remarks>
        void Skaliere(IGewichte g);
    }

    /// <summary>
    /// Gibt der Query ein IGewichte zur Auswertung.
    /// </summary>
    public interface IGewichte
    {
    }



}
