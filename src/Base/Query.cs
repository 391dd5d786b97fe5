using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using SimilaritySearch;

namespace Erkennung.Base
{
    public abstract class Query : IQuery, IItem
    {
        // ─── KONSTANTEN ──────────────────────────────────────────────

        /// <summary>
        /// Standardzeichenklasse. Alle anderen werden vorher entfernt.
        /// </summary>
        private static char[] Standardzeichenklasse = @"ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789".ToCharArray();

        /// <summary>
        /// Bitmap-Repräsentation der Standardzeichenklasse (4 × 64 Bit).
        /// Wird einmalig beim Typ-Start berechnet.
        /// </summary>
        private static readonly ulong[] DefaultBitmap = BuildBitmap(Standardzeichenklasse);

        /// <summary>
        /// Was der Name schon sagt.
        /// </summary>
        protected const float VOLLER_MATCH = 1f;

        /// <summary>
        /// Gegnteil Voller Match.
        /// </summary>
        protected const float ZONK = 0f;

        /// <summary>
        /// Selects the distance routine in MatchByDld; when true, the call passes 1000 as its last
        /// argument.
        /// </summary>
        private static bool USE_UKKONEN = true;

        /// <summary>
        /// Cache: kartesisches Paar (q1.GetType(), q2.GetType()) → erster gemeinsamer Vorfahr.
        /// Beschleunigt die wiederholte Ermittlung der Basisklasse.
        /// </summary>
        private static readonly ConcurrentDictionary<(Type a, Type b), Type> commonBaseCache = new();

        /// <summary>
        /// Cache: System.Type → Gewichtsvektor-Fabrikfunktion.
        /// Vermeidet wiederholte Reflexion und Aktivierung bei gleichem Typ.
        /// </summary>
        private static readonly Lazy<ConcurrentDictionary<Type, Func<IGewichte>>> standardWeightFactories =
        new(() => GetStandardGewichtsFactories());

        /// <summary>
        /// Liefert die Gewichte, die sich aus dem Vergleich dieser Query mit der übergebenen ergeben.
        /// </summary>
        /// <param name="q">Vergleichspartner</param>
        /// <returns>Gewichtsvektor des Vergleichs</returns>
        protected abstract Gewichtsvektor ErkenneI(Query q);

        /// <summary>
        /// Skaliert die übergebenen Gewichte anhand dieser Query.
        /// </summary>
        /// <param name="g">Zu skalierende Gewichte</param>
        public abstract void Skaliere(IGewichte g);

        /// <summary>
        /// Erstellt oder liefert aus dem Cache Gewichte zum übergebenen Typ
        /// </summary>
        /// <param name="qec">Kontext mit beiden Queries, gemeinsamer Basis und Normierungswunsch</param>
        /// <returns>Ein initialisierter Gewichtsvektor oder null wenn nicht normierbar.</returns>
        private static Gewichtsvektor? FetchAndSkaliereGewichte(ref QueryErkennungContext qec)
        {
            //---------------------------------
            //1) Prüfe, ob gemeinsame Basis übergeben wurde

            Gewichtsvektor currentWeights = (Gewichtsvektor)GetStandardgewichte(qec.commonBase);

            //--------------------------------
            //2) Gewicht beider Queries kalibrieren. Der übergebene dient als Kalibrierungstool

            qec.q1.Skaliere(currentWeights);
            // Both queries scale the same instance in turn, so each one's reductions add up on the
            // shared vector.
            qec.q2.Skaliere(currentWeights);


            //-----------------------------------
            //3) Falls normiert werden soll -> normieren und prüfen, ob das Ergebnis noch sinnvoll ist.

            if (qec.normiere)
            {
                // Normiere reduces Restgewicht by the weight left, so the check follows it.
                currentWeights.Normiere();
                if (!currentWeights.Erkennbar)
                {
                    return null;
                }
            }
            return currentWeights;
        }

        /// <summary>
        /// Ermittelt die Gewichte des Vergleichs beider Queries und bewertet sie mit den kalibrierten Gewichten.
        /// </summary>
        /// <param name="currentWeights">Kalibrierte Gewichte</param>
        /// <param name="qec">Kontext mit beiden Queries</param>
        /// <returns>Ein Ähnlichkeitswert. 0 bis 1</returns>
        private static float FetchAndErkenne(Gewichtsvektor currentWeights, ref QueryErkennungContext qec)
        {
            // Only q1 computes the comparison vector, so the score may differ when the arguments
            // are swapped.
            Gewichtsvektor qbeWeights = qec.q1.ErkenneI(qec.q2);
            return currentWeights.Gewichte(qbeWeights);
        }

        /// <summary>
        /// Sucht einen freigegebenen Typ, der das IQuery - Interface implementiert und beide
        /// übergebenen Parameter akzeptiert.
        /// </summary>
        /// <param name="type1"></param>
        /// <param name="type2"></param>
        /// <returns></returns>
        private static Type GetCommonBaseCached(Type type1, Type type2)
        {

            // The key is ordered, so (A,B) and (B,A) are cached separately.
            return commonBaseCache.GetOrAdd((type1, type2), key =>
                BJ.Sys.Tools.GetCommonBaseClass(key.Item1, key.Item2));
        }

        /// <summary>
        /// Prüft zwei Queries auf Ähnlichkeit.
        /// </summary>
        /// <remarks>
        /// Eine einseitig desgeignete Query (Eine die keine Gewichte mitbringt) erzeugt immer die 0 als Ergebnis.
        /// Wenn die Ergebnisse mit und ohne Normierung VOLLER_MATCH ergeben würden, gibt der Algo immer mit Normierung VOLLER_MATCH zurück. 
        /// </remarks>
        /// <param name="q1">Erstes Ding</param>
        /// <param name="q2">Zweites Ding</param>
        /// <returns>Aus den mitgelieferten Gewichten abgeleiteter Wert.</returns>
        public static float Erkenne(Query q1, Query q2)
        {
            return Erkenne(q1, q2, false);
        }

        /// <summary>
        /// Bereinigungsfunktion - ausgelagert aus der Selbstdisziplin der Aufrufer
        /// </summary>
        /// <param name="input"></param>
        /// <param name="AsciiAllowed"></param>
        /// <returns></returns>
        public static string? Bereinigen(string input, char[]? AsciiAllowed = null)
        {
            if (string.IsNullOrEmpty(input))
                return null;

            // Bitmap aufbauen (falls AsciiAllowed gesetzt)
            ulong[] bitmap = AsciiAllowed == null
                ? DefaultBitmap
                : BuildBitmap(AsciiAllowed);

            // Falls hohe Codepoints vorhanden sind → NFKD-Normalisierung nur wenn nötig
            string InputNormalized = input.Any(c => c > 255)
                ? input.Normalize(NormalizationForm.FormKD)
                : input;

            // Counting first gives the exact output length, so the filtered string is built in one
            // allocation.
            int keep = InputNormalized.Count(c => IsAllowed(c, bitmap));
            if (keep == 0)
                return null;

            // When nothing is removed, the input itself, or its normalised form, is returned
            // without a copy.
            if (keep == InputNormalized.Length)
                return InputNormalized;

            // Neues String-Array mit allokierten Char-Buffer
            return string.Create(keep, InputNormalized, (span, src) =>
            {
                int idx = 0;
                for (var i = 0; i < src.Length; i++)
                {
                    char ch = src[i];
                    if (IsAllowed(ch, bitmap))
                        span[idx++] = ch;
                }
            });
        }

        /// <summary>
        /// Erstellt ein 256-Bit-Bitschema (gespeichert als 4×64-Bit-Array)
        /// aus einem Zeichenarray. Jedes Zeichen (0–255) repräsentiert ein Bit.
        /// </summary>
        /// <param name="allowed">Zeichen, die als erlaubt gelten</param>
        /// <returns>Bitmap (4 × 64-Bit)</returns>
        private static ulong[] BuildBitmap(char[] allowed)
        {
            ulong[] bitmap = new ulong[4];
            if (allowed.Length == 0) return bitmap;

            foreach (char c in allowed)
            {
                if (c <= 255)
                {
                    int wordIndex = c >> 6; // Teilt durch 64 → Array-Index
                    int bitIndex = c & 63; // Rest → Bitposition
                    bitmap[wordIndex] |= 1UL << bitIndex;
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Prüft, ob ein Zeichen in der Bitmap enthalten ist.
        /// Extrem schnell, da nur ein Bitvergleich pro Zeichen.
        /// </summary>
        /// <param name="c">Zu prüfendes Zeichen</param>
        /// <param name="bitmap">Das bereitgestellte Bit-Schema</param>
        internal static bool IsAllowed(char c, ulong[] bitmap)
        {
            return c <= 255 && (bitmap[c >> 6] & (1UL << (c & 63))) != 0;
        }

        /// <summary>
        /// Liefert einen Malus abhängig von der Anzahl fehlender Zeichen.
        /// Dient dazu, unvollständige Übereinstimmungen geringer zu bewerten
        /// als vollständige Matches.
        /// </summary>
        public static float Malus(int fehlt)
        {
            // Example: fehlt 3 gives 0.2, 5 gives 0.4, and from 11 on it is capped at 1.0.
            if (fehlt >= 3)
                return Math.Min(0.1f + (0.1f * (fehlt - 2)), 1.0f);
            // 0, 1 or 2 missing characters give 0, 0.05 or 0.10, so the step to 3 jumps from 0.10
            // to 0.20.
            return fehlt * 0.05f; // 0..2 fehlende Zeichen → leichter Malus
        }

        /// <summary>
        /// LCS-Methode. Vergleicht speicheroptimiert zwei Zeichenketten und ermittelt,
        /// wie viel Text aus s2 in s1 vollständig enthalten ist.
        /// </summary>
        public static float MatchByLcs(string s1, string s2)
        {
            // Null- oder Leere-Strings behandeln
            if (string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2)) return VOLLER_MATCH;
            // Exactly one empty or null string is treated as no similarity at all.
            if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2)) return ZONK;

            // Groß-/Kleinschreibung angleichen
            s1 = s1.ToUpperInvariant();
            // Invariant upper-casing makes the result independent of case and of the current
            // culture.
            s2 = s2.ToUpperInvariant();

            // Strings so sortieren, dass s1 lexikografisch nicht kleiner als s2 ist
            if (string.Compare(s1, s2, StringComparison.Ordinal) < 0)
            {
                (s1, s2) = (s2, s1);
            }

            // After sorting by ordinal order, the swap makes the result symmetric in the two
            // arguments.
            if ( s1.Equals(s2))
                return VOLLER_MATCH;

            int lcsLength = BJ.Sys.StringEx.lcs(s1, s2, out var lcsChars);

            // Kein gemeinsamer Teilstring → ZONK
            if (lcsLength == 0)
                return ZONK;

            // Gemeinsamer Teilstring am Rand → nur fehlende Zeichen bestrafen
            if (s2.StartsWith(lcsChars, StringComparison.Ordinal) || s2.EndsWith(lcsChars, StringComparison.Ordinal))
            {
                // Example: "ABCDE" and "ABC" give lcs 3, fehlt = max(0, 2) = 2, result 1 - 0.10 =
                // 0.90.
                int fehlt = Math.Max(s2.Length - lcsLength, s1.Length - lcsLength);
                return VOLLER_MATCH - Malus(fehlt);
            }

            // Inner match: the base is 0.8, e.g. 1 missing in front and 1 behind give 0.8 - 0.05 -
            // 0.05 = 0.70.
            var fehltVorn = s2.IndexOf(lcsChars, StringComparison.Ordinal);
            var fehltHinten = s2.Length - fehltVorn - lcsLength;
            return Math.Max(0.8f - Malus(fehltVorn) - Malus(fehltHinten), 0f);
        }

        /// <summary>
        /// Berechnet einen Gewichtsfaktor anhand des klassischen Levenshtein-Algs.
        /// Der Faktor repräsentiert, wie ähnlich sich zwei Zeichenketten nach der Damerau–Levenshtein-Distanz sind.
        /// </summary>
        /// <param name="eigenerAspekt">Erster Wert</param>
        /// <param name="vorhandenerAspekt">zweiter Wert</param>
        /// <returns>Der an beiden Werten messbare Behelfsfaktor für die Ähnlichkeit.</returns>
        public static float MatchByDld(string? eigenerAspekt, string? vorhandenerAspekt)
        {
            // Prüfe auf Leer- und NULL-Fälle
            if (string.IsNullOrEmpty(eigenerAspekt) && string.IsNullOrEmpty(vorhandenerAspekt)) return VOLLER_MATCH;
            // One null and one empty string return ZONK here; two empty strings were already
            // VOLLER_MATCH above.
            if (eigenerAspekt == null || vorhandenerAspekt == null) return ZONK;

            // Toupper
            eigenerAspekt = eigenerAspekt.ToUpperInvariant();
            vorhandenerAspekt = vorhandenerAspekt.ToUpperInvariant();

            // max is at least 1 here, since both empty returned earlier, so the division is safe.
            var max = Math.Max(eigenerAspekt.Length, vorhandenerAspekt.Length);
            var d = (USE_UKKONEN) ? BJ.Sys.StringEx.ukkonen(eigenerAspekt, vorhandenerAspekt, 1000) : BJ.Sys.StringEx.dld(eigenerAspekt, vorhandenerAspekt);
            // Example: distance 1 over 4 characters gives 0.75; a distance above max would give a
            // negative value.
            return 1f - ((float)d / max);
        }

        /// <summary>
        /// Erkennt die Ähnlichkeit zweier Queries, ermittelt mit den Gewichten Ihrer gemeinsamen Basisklasse.
        /// </summary>
        /// <param name="q1">Eine Query</param>
        /// <param name="q2">Andere Query</param>
        /// <param name="normiere">if true, wird der Algorithmus </param>
        /// <returns>Ein Ähnlichkeitswert. 0 bis 1</returns>
        public static float Erkenne(Query q1, Query q2, bool normiere)
        {
            return ErkenneCore(q1, q2, normiere);

        }

        /// <summary>
        /// Passed by ref to avoid copying; commonBase is set only after the identity check.
        /// </summary>
        struct QueryErkennungContext
        {
            public Type? commonBase = null;
            public Query? q1 = null;
            public Query? q2 = null;
            public bool normiere = false;

            public QueryErkennungContext() { }
        }






        /// <summary>
        /// Kernlogik der Erkennung
        /// </summary>
        /// <param name="q1"></param>
        /// <param name="q2"></param>
        /// <param name="normiere"></param>
        /// <returns></returns>
        private static float ErkenneCore(Query q1, Query q2, bool normiere)
        {
            //---------------------------------
            //1) Falls Objekte identisch gegeben sind -> VOLLER_MATCH
            QueryErkennungContext context = new QueryErkennungContext() { q1 = q1, q2 = q2, normiere = normiere };
            // Reference equality: the same instance scores 1 without any weight lookup.
            if (context.q1 == context.q2)
            {
                return VOLLER_MATCH;
            }

            //---------------------------------
            //2) Prüfe auf gemeinsame Basis von q1 und q2 
            context.commonBase = GetCommonBaseCached(context.q1.GetType(), context.q2.GetType());


            Gewichtsvektor? currentWeights = FetchAndSkaliereGewichte(ref context);
            // Only reachable with normalisation: an unrecognisable weight vector scores 0.
            if (currentWeights == null) return 0;



            //-------------------------------
            //3) Berechnung aller Gewichte in beiden Objekten mit den kalibrierten Werten
            return FetchAndErkenne(currentWeights, ref context);

        }


        /// <summary>
        /// Durchsucht alle geladene Typen und liefert alle
        /// anwendbaren Typen als IEnumerable zurück.
        /// </summary>
        /// <returns></returns>
        private static IEnumerable<Type> GetAllTypesFromLoadedAssemblies()
        {
            // Only assemblies already loaded at the first access count; the scan runs once through
            // the Lazy cache, so later-loaded types are missed.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] asmTypes;
                try
                {
                    // einen Type-Array aus jeder Assembly holen und in den Enumerator stopfen
                    asmTypes = asm.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // wenn das nicht geht, nützt es keinem, wenn der Req ausfällt
                    asmTypes = ex.Types.Where(t => t != null).ToArray();
                }

                // The where clause also catches the null entries ReflectionTypeLoadException
                // leaves for types that failed to load.
                foreach (var t in asmTypes.Where(t => t != null))
                {
                    // nur was nicht null ist zum Verwenden übergeben
                    yield return t;
                }
            }
        }

        /// <summary>
        /// Erzeugt einen ConcurrentDictionary, der auf Basis des
        /// übergebenen Types ein initialisiertes Gewichtsvektor Objekt zurückgibt.
        /// </summary>
        /// <returns></returns>
        private static ConcurrentDictionary<Type, Func<IGewichte>> GetStandardGewichtsFactories()
        {
            var dict = new ConcurrentDictionary<Type, Func<IGewichte>>();

            // Every loaded class is probed, and only those carrying the attribute, directly or
            // inherited, get a factory.
            foreach (var t in GetAllTypesFromLoadedAssemblies().Where(t => t.IsClass))
            {
                var factory = BuildFactory(t);
                if (factory != null) dict[t] = factory;
            }

            return dict;
        }

        /// <summary>
        /// Kümmert sich abhängig vom Query-Paar um die Auswahl der geeigneten Gewichtungstabelle und gibt diese zurück.
        /// </summary>
        /// <param name="queryType"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public static IGewichte GetStandardgewichte(Type queryType)
        {

            // 1) Versuche zuerst Typ aus dem cache zu beziehen
            if (standardWeightFactories.Value.TryGetValue(queryType, out var cachedFactory) && cachedFactory != null)
            {
                // Die gecachete Fabrikfunktion erzeugt eine neue Instanz des Gewichtsvektors
                return cachedFactory();
            }

            // 2) sonst cachen wir eine neue Fabrikfunktion
            // Funktion zur Übergabe an den Code initialisiert
            var factory = standardWeightFactories.Value.GetOrAdd(queryType, t => BuildFactory(t) ?? throw new InvalidOperationException("Kein Standardgewichte-Attribut an " + t.Name));

            // With the throwing GetOrAdd above, this branch is always taken; a type without the
            // attribute throws from GetOrAdd.
            if (factory != null)
            {
                // das neu gecacheate Objekt wird instanziert und entspricht unserem neu gefundenen Standard-Gewichtsvektor
                return factory();
            }

            throw new InvalidOperationException("Kein Standardgewichte-Attribut an " + queryType.Name);

        }

        /// <summary>
        /// Erstellt eine Fabrikfunktion zur erstellung einer Instanz des
        /// im Attribut GewichtsvektorAttribut  des übergebenen Types Deklarierten Wichting.
        /// </summary>
        /// <param name="t">Einer der Derivate des Typen Query</param>
        /// <returns></returns>
        private static Func<IGewichte>? BuildFactory(Type t)
        {
            // die vorkommenden Klassen dürfen mit dem GewichtsvektorAttribut getaggt sein - welches immer den Zielvektor enthält!
            var attr = t.GetCustomAttribute<GewichtsvektorAttribut>(inherit: true);
            // inherit: true lets a derived query reuse the weights its base class declares.
            if (attr == null) return null;

            // Fabrikfunktion für den im Attribut angegebenen Zielvektor zurückgeben.
            return () => (IGewichte)Activator.CreateInstance(attr.GewichtsTyp);
        }

        // ─── SIMILARITYSEARCH HELFER ─────────────────────────────────

        /// <summary>
        /// Berechnung einer Distanz (absteigende Matrix) für die Query zwischen this und other.
        /// </summary>
        /// <param name="other">Vergleichspartner, der auf Redundanz verglichen werden soll.</param>
        /// <returns></returns>
        public double Distance(IItem other)
        {
            return Distance(other, false);
        }


        /// <summary>
        /// Berechnung einer Distanz (absteigende Matrix) für die Query zwischen this und other.
        /// unter Verwendung des Parameters norm
        /// </summary>
        /// <param name="other">Vergleichspartner, der auf Redundanz verglichen werden soll.</param>
        /// <returns></returns>
        public double Distance(IItem other, bool normiert)
        {
            if (other is Query q2)
            {
                return 1f - Erkenne(this, q2, normiert); // Distanz: je geringer der Score, desto näher
            }
            throw new InvalidOperationException($"Vergleich zwischen {other.GetType().Name} und {this.GetType().Name} nicht möglich!");
        }

        /// <summary>
        /// Schätzt Qualität des LCS ab, gibt Erklärung aus.
        /// </summary>
        public static string ExplainMatchByLcs(string s1, string s2)
        {
            // Each branch below repeats MatchByLcs step by step, so changes to one must be made to
            // both or the check at the end throws.
            float result = MatchByLcs(s1, s2); // Originalalgorithmus
            string explanation;
            float reconstructed;

            if (string.IsNullOrEmpty(s1) && string.IsNullOrEmpty(s2))
            {
                reconstructed = 1f;
                explanation = $"Beide Zeichenketten sind leer → voller Match ({reconstructed:0.0})";
            }
            else if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2))
            {
                reconstructed = 0f;
                explanation = $"Eine der Zeichenketten ist leer → kein Match ({reconstructed:0.0})";
            }
            else
            {
                s1 = s1.ToUpperInvariant();
                s2 = s2.ToUpperInvariant();

                if (string.Compare(s1, s2, StringComparison.Ordinal) < 0)
                    (s1, s2) = (s2, s1);

                if (s1 == s2)
                {
                    reconstructed = 1f;
                    explanation = $"Zeichenketten sind identisch → voller Match ({reconstructed:0.0})";
                }
                else
                {
                    int lcsLength = BJ.Sys.StringEx.lcs(s1, s2, out var lcsChars);

                    if (lcsLength == 0)
                    {
                        reconstructed = 0f;
                        explanation = $"Kein gemeinsamer Teilstring gefunden → kein Match ({reconstructed:0.0})";
                    }
                    else if (s2.StartsWith(lcsChars, StringComparison.Ordinal) || s2.EndsWith(lcsChars, StringComparison.Ordinal))
                    {
                        int fehlt = Math.Max(s2.Length - lcsLength, s1.Length - lcsLength);
                        float malus = Malus(fehlt);
                        reconstructed = 1f - malus;
                        explanation = $"Längster gemeinsamer Substring ('{lcsChars}') am Rand → fehlende Zeichen: {fehlt}, Malus = {malus:0.##} → Match = {reconstructed:0.##}";
                    }
                    else
                    {
                        int fehltVorn = s2.IndexOf(lcsChars, StringComparison.Ordinal);
                        int fehltHinten = s2.Length - fehltVorn - lcsLength;
                        float malusVorn = Malus(fehltVorn);
                        float malusHinten = Malus(fehltHinten);
                        reconstructed = Math.Max(0.8f - malusVorn - malusHinten, 0f);

                        explanation = $"Längster gemeinsamer Substring ('{lcsChars}') in der Mitte → vorn fehlen {fehltVorn} Zeichen (Malus = {malusVorn:0.##}), hinten {fehltHinten} Zeichen (Malus = {malusHinten:0.##}) → Match = {reconstructed:0.##}";
                    }
                }
            }

            // Tolerance of 0.0001 absorbs float rounding between the two calculations.
            if (Math.Abs(result - reconstructed) > 0.0001f)
                throw new InvalidOperationException($"Abweichung vom Originalergebnis: erwartet {reconstructed:0.###}, erhalten {result:0.###}");

            return explanation;
        }

        /// <summary>
        /// Rekonstruiert und erklärt die interne Reinigung einer Zeichenkette
        /// nach demselben Prinzip wie <see cref="Bereinigen(string)"/>.
        /// </summary>
        public static string ExplainBereinigen(string input, char[]? AsciiAllowed = null)
        {
            // Originalmethode zuerst ausführen (referenzwert)
            string? result = Bereinigen(input, AsciiAllowed);

            // Ab jetzt nur noch unterstützenden Kram aufzeichnen.
            string? reconstructed = null;
            var parts = new List<string>();

            // leere Eingabe
            if (string.IsNullOrEmpty(input))
            {
                parts.Add("Eingabe ist leer oder null → Ergebnis = null");
            }
            else
            {
                // Bitmap aufbauen (falls AsciiAllowed gesetzt)
                ulong[] bitmap = AsciiAllowed == null
                    ? DefaultBitmap
                    : BuildBitmap(AsciiAllowed);

                string? InputNormalized = input.Any(c => c > 255)
                    ? input.Normalize(NormalizationForm.FormKD)
                    : input;

                // A reference compare tells whether normalisation ran, since the unchanged input
                // is reused as is.
                if (!ReferenceEquals(InputNormalized, input))
                    parts.Add("Zeichen über 255 gefunden → Eingabe wurde normalisiert (FormKD)");

                int keep = InputNormalized.Count(c => IsAllowed(c, bitmap));
                if (keep == 0)
                {
                    parts.Add("Keine erlaubten Zeichen vorhanden → Ergebnis = null");
                }
                else if (keep == InputNormalized.Length)
                {
                    parts.Add("Alle Zeichen sind erlaubt → Eingabe bleibt unverändert");
                    reconstructed = InputNormalized;
                }
                else
                {
                    parts.Add($"{keep} von {InputNormalized.Length} Zeichen sind erlaubt → unerlaubte Zeichen werden entfernt");
                    reconstructed = string.Create(keep, InputNormalized, (span, src) =>
                    {
                        int idx = 0;
                        foreach (char ch in src)
                            if (IsAllowed(ch, bitmap))
                                span[idx++] = ch;
                    });
                    parts.Add("Ergebnis: '" + reconstructed + "'");
                }
            }

            // Abweichungsprüfung (nur Textkonsistenz, keine numerische Tretmine)
            if (result != reconstructed)
                throw new InvalidOperationException($"Abweichung vom Originalergebnis: erwartet '{result}', rekonstruiert '{reconstructed}'.");

            return string.Join(" ", parts);
        }
    }
}
