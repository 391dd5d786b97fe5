// Ersatz (stubs/): BJ.Collections, nur mit dem aufgerufenen Mitglied.
namespace BJ.Collections
{
    public static class Extensions
    {
        /// <summary>
        /// Verbindet die Elemente der Folge mit dem Trennzeichen zu einer Zeichenkette.
        /// </summary>
        public static string Concatenate<T>(this IEnumerable<T> folge, string trenner)
        {
            return string.Join(trenner, folge);
        }
    }
}
