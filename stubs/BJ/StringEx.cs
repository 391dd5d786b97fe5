// Ersatz (stubs/): BJ.Sys.StringEx, nur mit den aufgerufenen Mitgliedern: längster gemeinsamer Teilstring,
// Editierdistanzen (Ukkonen, Damerau-Levenshtein) und Zeichenfilter.
namespace BJ.Sys
{
    public static class StringEx
    {
        public enum FilterMode
        {
            /// <summary>Nur die angegebenen Zeichen bleiben stehen.</summary>
            OnlyThese,
        }

        /// <summary>
        /// Filtert die Zeichenkette nach den angegebenen Zeichen.
        /// </summary>
        public static string Filter(this string s, char[] zeichen, FilterMode mode)
        {
            return new string(s.Where(c => zeichen.Contains(c)).ToArray());
        }

        /// <summary>
        /// Länge des längsten gemeinsamen (zusammenhängenden) Teilstrings; der Teilstring selbst in lcs.
        /// </summary>
        public static int lcs(string s1, string s2, out string lcs)
        {
            int[] vorher = new int[s2.Length + 1], aktuell = new int[s2.Length + 1];
            int laenge = 0, ende = 0;
            for (int i = 1; i <= s1.Length; i++)
            {
                for (int j = 1; j <= s2.Length; j++)
                {
                    aktuell[j] = s1[i - 1] == s2[j - 1] ? vorher[j - 1] + 1 : 0;
                    if (aktuell[j] > laenge)
                    {
                        laenge = aktuell[j];
                        ende = i;
                    }
                }
                (vorher, aktuell) = (aktuell, vorher);
            }
            lcs = s1.Substring(ende - laenge, laenge);
            return laenge;
        }

        /// <summary>
        /// Levenshtein-Distanz nach Ukkonen: gleicher Anfang und gleiches Ende werden abgeschnitten,
        /// gerechnet wird nur im Band der Diagonalen bis zur Schranke maximum. Liegt die Distanz darüber,
        /// wird maximum + 1 geliefert.
        /// </summary>
        public static int ukkonen(string s1, string s2, int maximum)
        {
            if (s1.Length > s2.Length) (s1, s2) = (s2, s1);
            int vorn = 0;
            while (vorn < s1.Length && s1[vorn] == s2[vorn]) vorn++;
            int hinten = 0;
            while (hinten < s1.Length - vorn && s1[s1.Length - 1 - hinten] == s2[s2.Length - 1 - hinten]) hinten++;
            string a = s1.Substring(vorn, s1.Length - vorn - hinten), b = s2.Substring(vorn, s2.Length - vorn - hinten);
            if (b.Length - a.Length > maximum) return maximum + 1;
            if (a.Length == 0) return b.Length;

            const int unendlich = int.MaxValue / 2;
            int[] vorher = new int[b.Length + 1], aktuell = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) vorher[j] = j <= maximum ? j : unendlich;
            for (int i = 1; i <= a.Length; i++)
            {
                int von = Math.Max(1, i - maximum), bis = Math.Min(b.Length, i + maximum);
                Array.Fill(aktuell, unendlich);
                if (i <= maximum) aktuell[0] = i;
                int kleinste = aktuell[0];
                for (int j = von; j <= bis; j++)
                {
                    int kosten = a[i - 1] == b[j - 1] ? 0 : 1;
                    aktuell[j] = Math.Min(Math.Min(vorher[j] + 1, aktuell[j - 1] + 1), vorher[j - 1] + kosten);
                    kleinste = Math.Min(kleinste, aktuell[j]);
                }
                if (kleinste > maximum) return maximum + 1;
                (vorher, aktuell) = (aktuell, vorher);
            }
            return Math.Min(vorher[b.Length], maximum + 1);
        }

        /// <summary>
        /// Damerau-Levenshtein-Distanz (Einfügen, Löschen, Ersetzen und Vertauschen benachbarter Zeichen).
        /// </summary>
        public static int dld(string s1, string s2)
        {
            var d = new int[s1.Length + 1, s2.Length + 1];
            for (int i = 0; i <= s1.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= s2.Length; j++) d[0, j] = j;
            for (int i = 1; i <= s1.Length; i++)
            {
                for (int j = 1; j <= s2.Length; j++)
                {
                    int kosten = s1[i - 1] == s2[j - 1] ? 0 : 1;
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + kosten);
                    if (i > 1 && j > 1 && s1[i - 1] == s2[j - 2] && s1[i - 2] == s2[j - 1])
                        d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
                }
            }
            return d[s1.Length, s2.Length];
        }
    }
}
