// Ersatz (stubs/): SimilaritySearch.IItem, ein Element einer Ähnlichkeitssuche, nur mit dem aufgerufenen Mitglied.
namespace SimilaritySearch
{
    /// <summary>
    /// Element, das seinen Abstand zu einem anderen Element angeben kann.
    /// </summary>
    public interface IItem
    {
        /// <summary>Abstand zu other: 0 gleich, größer ferner.</summary>
        double Distance(IItem other);
    }
}
