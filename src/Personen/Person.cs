/// <summary>
/// Eine Person
/// </summary>

namespace Erkennung.Personen;

/// <summary></summary>
[Base.GewichtsvektorAttribut(typeof(Person.Personengewichte))]
public class Person : Base.Query
{
    /// <summary>
    /// Gibt den Vornamen an.
    /// </summary>
    public string? Vorname { get; set; }

    /// <summary>
    /// Gibt den Nachnamen an.
    /// </summary>
    public string? Nachname { get; set; }

    /// <summary>
    /// Gibt die Geburtsdatum an.
    /// </summary>
    public DateTime? Geburtsdatum { get; set; }

    /// <summary>
    /// Gibt die Postleitzahl an.
    /// </summary>
    public string? Postleitzahl { get; set; }

    /// <summary></summary>
    public Person()
    : base()
    {
    }

    /// <summary></summary>
    /// <param name="vorname"></param>
    /// <param name="nachname"></param>
    /// <param name="geburtsdatum"></param>
    /// <param name="plz"></param>
    public Person(string? vorname, string? nachname, DateTime? geburtsdatum, string? plz)
    : this()
    {
        // The names are only trimmed, with no further cleaning; case is handled later by
        // NameAehnlichkeit.
        this.Vorname = vorname?.Trim();
        this.Nachname = nachname?.Trim();
        this.Geburtsdatum = geburtsdatum;
        // The postcode is run through Filter with the ten digits in OnlyThese mode before it is
        // stored, and the prefix comparisons in ErkennePostleitzahl work on that stored text. A
        // null plz stays null.
        this.Postleitzahl = plz is not null ? plz.Filter("0123456789".ToCharArray(), BJ.Sys.StringEx.FilterMode.OnlyThese) : default;
    }

    /// <summary></summary>
    /// <returns></returns>
    public override string ToString() => $"{this.Vorname} {this.Nachname}";

    /// <summary></summary>
    /// <param name="q"></param>
    /// <returns></returns>
    protected override Base.Gewichtsvektor ErkenneI(Base.Query q)
    {
        // The birth-date checks are tiered, and the first matching tier wins.
        float ErkenneGeburtsdatum(DateTime? other)
        {
            // A missing date on either side gives 0.
            if (!this.Geburtsdatum.HasValue || !other.HasValue) return 0f;
            // Exact equality gives 1. The same day and month in another year give 0.6. The same
            // year gives 0.3. Fewer than 30 days apart gives 0.2. Because the same-year test comes
            // first, 1977-05-28 against 1977-06-10 gets 0.3 even though they are only 13 days
            // apart.
            if (this.Geburtsdatum == other) return 1f;
            else if (this.Geburtsdatum.Value.Month == other.Value.Month && this.Geburtsdatum.Value.Day == other.Value.Day) return 0.6f;
            else if (this.Geburtsdatum.Value.Year == other.Value.Year) return 0.3f;
            else if (Math.Abs((this.Geburtsdatum.Value - other.Value).TotalDays) < 30) return 0.2f;
            else return 0f;
        }

        // The postcode score grows with the length of the common prefix.
        float ErkennePostleitzahl(string? other)
        {
            // Example: 22087 against 22085 shares four digits and gives 0.9. 22087 against 22305
            // shares only "22" and gives 0.4.
            if (string.IsNullOrEmpty(this.Postleitzahl) || string.IsNullOrEmpty(other)) return 0f;
            if (this.Postleitzahl == other) return 1f;
            else if (StartetGleich(this.Postleitzahl, other, 4)) return 0.9f;
            else if (StartetGleich(this.Postleitzahl, other, 3)) return 0.7f;
            else if (StartetGleich(this.Postleitzahl, other, 2)) return 0.4f;
            else return 0f;
        }

        // The name score is the best of an exact match, containment tiers and MatchByDld.
        float NameAehnlichkeit(string? x, string? y)
        {
            // An empty or null name on either side gives 0 before any comparison.
            if (string.IsNullOrEmpty(x) || string.IsNullOrEmpty(y)) return 0f;
            // A case-insensitive exact match gives 1.
            if (x.Equals(y, StringComparison.OrdinalIgnoreCase)) return 1f;

            // Example: "Hartmann" against "mann" is a suffix and scores at least 0.8, while a name
            // found only in the middle scores at least 0.6.
            float score = 0f;
            if (x.Contains(y, StringComparison.OrdinalIgnoreCase) || y.Contains(x, StringComparison.OrdinalIgnoreCase)) score = 0.6f;
            // The prefix or suffix check runs after the containment check and raises its 0.6 to
            // 0.8, so only inner containment keeps 0.6.
            if (x.StartsWith(y, StringComparison.OrdinalIgnoreCase) || y.StartsWith(x, StringComparison.OrdinalIgnoreCase)
            || x.EndsWith(y, StringComparison.OrdinalIgnoreCase) || y.EndsWith(x, StringComparison.OrdinalIgnoreCase)) score = 0.8f;

            // MatchByDld can still lift the score above the containment tiers.
            return Math.Max(score, MatchByDld(x, y));
        }

        // Only another Person can be compared.
        if (q is not Person other) throw new InvalidOperationException("Personen können nur andere Personen erkennen");

        // These are raw scores per field; Personengewichte.Gewichte combines them later.
        return new Personengewichte()
        {
            Geburtsdatum = ErkenneGeburtsdatum(other.Geburtsdatum),
            Postleitzahl = ErkennePostleitzahl(other.Postleitzahl),
            Name = NameAehnlichkeit(this.Nachname, other.Nachname),
            Vorname = NameAehnlichkeit(this.Vorname, other.Vorname),
        };
    }

    /// <summary></summary>
    /// <param name="g"></param>
    public override void Skaliere(Base.IGewichte g)
    {
        // Zeroes the weight of each field this person lacks; the other person's gaps are not
        // checked here.
        if (g is not Personengewichte gewichte) throw new InvalidOperationException("Personen können nur Personen skalieren!");
        if (string.IsNullOrEmpty(this.Nachname)) gewichte.Name = 0f;
        if (string.IsNullOrEmpty(this.Vorname)) gewichte.Vorname = 0f;
        if (!this.Geburtsdatum.HasValue) gewichte.Geburtsdatum = 0f;
        if (string.IsNullOrEmpty(this.Postleitzahl)) gewichte.Postleitzahl = 0f;
    }

    /// <summary>
    /// Compares the first len characters ordinally. If either string is shorter than len the result
    /// is false, e.g. "220" against "22087" with len 4.
    /// </summary>
    internal static bool StartetGleich(string a, string b, int len) => a.Length >= len && b.Length >= len && a.AsSpan(0, len).SequenceEqual(b.AsSpan(0, len));

    /// <summary></summary>
    public class Personengewichte : Base.Gewichtsvektor
    {
        /// <summary>Name</summary>
        public float Name { get; set; } = 0.31f;
        /// <summary>Vorname</summary>
        public float Vorname { get; set; } = 0.23f;
        /// <summary>Geburtsdatum</summary>
        public float Geburtsdatum { get; set; } = 0.25f;
        /// <summary>Postleitzahl</summary>
        public float Postleitzahl { get; set; } = 0.21f;

        /// <summary></summary>
        public Personengewichte()
        : base() => this.MinimalesRestgewicht = 0.3f;

        /// <summary></summary>
        public override void Normiere()
        {
            // Unlike the company weights, Restgewicht is always multiplied by s, even when s is
            // already 1.
            float s = this.Name + this.Vorname + this.Geburtsdatum + this.Postleitzahl;
            // Example: Skaliere zeroed Postleitzahl, so s = 0.79 and Name becomes 0.31 / 0.79 ≈
            // 0.392.
            this.Restgewicht *= s;
            // All-zero weights leave Restgewicht at 0 and skip the division, so nothing is divided
            // by zero.
            if (s == 0f) return;
            this.Name /= s;
            this.Vorname /= s;
            this.Geburtsdatum /= s;
            this.Postleitzahl /= s;
        }

        /// <summary></summary>
        /// <param name="Vergleichsergebnis"></param>
        /// <returns></returns>
        public override float Gewichte(Base.Gewichtsvektor Vergleichsergebnis)
        {
            // The argument must be a Personengewichte; any other type becomes null here.
            Personengewichte gegengewichte = (Vergleichsergebnis as Personengewichte)!;
            // There is no decisive single field here; the result is always the weighted sum.
            // Example with default weights, all scores 1 except postcode 0.4: 0.31 + 0.23 + 0.25 +
            // 0.21 × 0.4 = 0.874.
            return
                this.Name * gegengewichte.Name
              + this.Vorname * gegengewichte.Vorname
              + this.Geburtsdatum * gegengewichte.Geburtsdatum
              + this.Postleitzahl * gegengewichte.Postleitzahl;
        }

        /// <summary></summary>
        /// <returns></returns>
        public override string ToString() => $"N={this.Name:#,##0.00}, V={this.Vorname:#,##0.00}, G={this.Geburtsdatum:#,##0.00}, P={this.Postleitzahl:#,##0.00}";
    }
}
