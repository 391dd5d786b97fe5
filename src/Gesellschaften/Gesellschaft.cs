/// <summary>
/// Versicherungsgesellschaft
/// </summary>

namespace Erkennung.Gesellschaften;

using System.Diagnostics;
using System.Linq;
using System.Xml.Serialization;

/// <summary>Versicherungsgesellschaft</summary>
/// <param name="Name">Voller Name</param>
/// <param name="Bafin">Bafin-Nummer der Versicherungsgesellschaft</param>
/// <param name="Agenturnummern">Alle Agenturnummern als Zeichenkette</param>
[DebuggerDisplay("{ToString()}")]
[XmlInclude(typeof(Gesellschaften.LGesellschaft))]
[Base.GewichtsvektorAttribut(typeof(Gesellschaften.Gesellschaft.Gesellschaftsgewichte))]
public abstract class Gesellschaft(string Name, string? Bafin, string?[]? Agenturnummern) : Base.Query
{
    /// <summary>Voller Name</summary>
    public string Name { get; set; } = Base.Query.Bereinigen(Name)!;
    /// <summary>Bafin-Nummer</summary>
    public string? Bafin { get; set; } = Base.Query.Bereinigen(Bafin);
    /// <summary>Listet alle Agenturen auf, die mit der Versicherungsgesellschaft kooperieren</summary>
    public string?[]? Agenturnummern { get; set; } = Agenturnummern?.Select(a => Base.Query.Bereinigen(a)).Where(a => !string.IsNullOrEmpty(a)).ToArray();

    /// <summary></summary>
    /// <returns></returns>
    public override string ToString()
    {
        // The name always comes first, followed by the Bafin and how many agency numbers there
        // are.
        string result = this.Name;
        // A null Bafin is shown as "(unbekannt)".
        string bafin = this.Bafin ?? "(unbekannt)";
        // Only a non-null but blank Bafin reaches this point, because the null case was already
        // replaced. It is wrapped in quotes so that it stays visible.
        if (string.IsNullOrWhiteSpace(bafin)) bafin = "'" + Bafin! + "'";
        // "(keine)" stays for both a null array and an empty one.
        string agenten = "(keine)";
        if (this.Agenturnummern is not null)
        {
            // Exactly one number prints as "eine", more print as their count, e.g. four numbers
            // give "4 A-Nr.".
            if (this.Agenturnummern.Length == 1) agenten = "eine";
            if (this.Agenturnummern.Length > 1) agenten = this.Agenturnummern.Length.ToString();
        }

        // Example: "Name, Bafin (unbekannt), (keine) A-Nr." for a company with neither a Bafin nor
        // agency numbers.
        result += $", Bafin {bafin}, {agenten} A-Nr.";
        return result;
    }

    /// <summary></summary>
    /// <param name="q"></param>
    /// <returns></returns>
    protected override Base.Gewichtsvektor ErkenneI(Base.Query q)
    {
        // The comparison is only defined between companies, so any other Query type stops here
        // with an exception.
        if (q is not Gesellschaft gegen) throw new InvalidOperationException("Gesellschaften können nur andere Gesellschaften erkennen.");
        // Produces raw match scores, not weights. Bafin is 1 only when this company has one and it
        // equals the other's ignoring case, so two null Bafins give 0. Agenturnummern is 1 when
        // both lists are non-empty and share at least one exactly equal string: "72.00106189" and
        // "72-00106189" do not match. Name uses the shared MatchByDld score.
        return new Gesellschaftsgewichte()
        {
            Bafin = this.Bafin is not null && this.Bafin.Equals(gegen.Bafin, StringComparison.InvariantCultureIgnoreCase) ? 1f : 0f,
            Agenturnummern =
                this.Agenturnummern is not null && this.Agenturnummern.Length != 0
                && gegen.Agenturnummern is not null && gegen.Agenturnummern.Length != 0
                && Agenturnummern.Intersect(gegen.Agenturnummern).Any() ? 1f : 0f,
            Name = Base.Query.MatchByDld(this.Name, gegen.Name)
        };
    }

    /// <summary></summary>
    /// <param name="g"></param>
    public override void Skaliere(Base.IGewichte g)
    {
        // Fields this company lacks get weight 0, so missing data neither helps nor hurts the
        // match. The argument must be a Gesellschaftsgewichte.
        if (g is not Gesellschaftsgewichte gewichte) throw new InvalidOperationException("Gesellschaften können nur Gesellschaftsgewichte skalieren.");

        // This runs on the weights of this instance's data only; the compared company's gaps are
        // not considered here.
        if (string.IsNullOrEmpty(this.Name)) gewichte.Name = 0f;
        if (this.Bafin is null) gewichte.Bafin = 0f;
        if (this.Agenturnummern is null || this.Agenturnummern.Length == 0) gewichte.Agenturnummern = 0f;
    }

    /// <summary></summary>
    public class Gesellschaftsgewichte : Base.Gewichtsvektor
    {
        /// <summary>Name</summary>
        public float Name { get; set; } = 0.2f;
        /// <summary>Bafin</summary>
        public float Bafin { get; set; } = 0.5f;
        /// <summary>Agenturnummern</summary>
        public float Agenturnummern { get; set; } = 0.3f;

        /// <summary></summary>
        public Gesellschaftsgewichte()
        : base() => this.MinimalesRestgewicht = 0.2f;

        /// <summary></summary>
        public override void Normiere()
        {
            // Rescales the three weights to sum 1 and carries the lost share into Restgewicht.
            float s = this.Name + this.Bafin + this.Agenturnummern;
            // Already-normed weights are left as they are, including Restgewicht.
            if (s == 1f) return;
            // Example: Skaliere zeroed Bafin, so s = 0.2 + 0.3 = 0.5. Restgewicht is halved, Name
            // becomes 0.4 and Agenturnummern 0.6.
            this.Restgewicht *= s;
            // With every weight zero, Restgewicht drops to 0 and the division below is skipped to
            // avoid dividing by zero.
            if (s == 0f) return;
            this.Name /= s;
            this.Bafin /= s;
            this.Agenturnummern /= s;
        }

        /// <summary></summary>
        /// <param name="Vergleichsergebnis"></param>
        /// <returns></returns>
        public override float Gewichte(Base.Gewichtsvektor Vergleichsergebnis)
        {
            // The argument must be a Gesellschaftsgewichte. Any other type turns into null here,
            // and the next line then fails.
            Gesellschaftsgewichte gegengewichte = (Vergleichsergebnis as Gesellschaftsgewichte)!;
            // An equal Bafin or a shared agency number is decisive on its own. It returns full
            // certainty whatever the name score and the weights are.
            if (gegengewichte.Bafin == 1f || gegengewichte.Agenturnummern == 1f) return 1f;
            // Otherwise this is the weighted sum. Example with default weights where only the name
            // scores 0.5: 0.2 × 0.5 = 0.1.
            return
                this.Name * gegengewichte.Name
              + this.Bafin * gegengewichte.Bafin
              + this.Agenturnummern * gegengewichte.Agenturnummern;
        }

        /// <summary></summary>
        /// <returns></returns>
        public override string ToString() => $"N={this.Name:#,##0.00}, B={this.Bafin:#,##0.00}, A={this.Agenturnummern:#,##0.00}";
    }
}

/// <summary>Kurzversion einer Gesellschaft</summary>
public class SGesellschaft(string? Name, string? Bafin, string?[]? Agenturnummern) : Gesellschaft(Name!, Bafin, Agenturnummern);

/// <summary>Vollversion einer Gesellschaft</summary>
public class LGesellschaft : Gesellschaft
{
    /// <summary></summary>
    /// <param name="Id"></param>
    /// <param name="Name">Voller Name</param>
    /// <param name="Kurzname">Verkürzter Name</param>
    /// <param name="Suchname">Für die Suche gedachter Name, wenn der Kurzname ungünstig ist.</param>
    /// <param name="Bafin">Bafin-Nummer der Versicherungsgesellschaft</param>
    /// <param name="Agenturnummern">Alle Agenturnummern als Zeichenkette</param>
    public LGesellschaft(decimal Id, string? Name, string? Kurzname, string? Suchname, string? Bafin, string?[]? Agenturnummern)
    : base(Name!, Bafin, Agenturnummern)
    {
        // The base constructor has already cleaned Name, Bafin and Agenturnummern; the two extra
        // names are cleaned the same way.
        this.Kurzname = Base.Query.Bereinigen(Kurzname);
        this.Suchname = Base.Query.Bereinigen(Suchname);
        // The Id is stored unchanged; several instances with the same Id can hold different Bafin
        // and agency data.
        this.ID = Id;
    }

    /// <summary>Kurzversion des Namens</summary>
    public string? Kurzname { get; set; }
    /// <summary>Für den Suchalgorithmus gedachter Name, ist eingtlich zur Berücksichtigung von Schreibfehlern gedacht</summary>
    public string? Suchname { get; set; }
    /// <summary>Id des Docscanvergleichs</summary>
    public decimal ID { get; set; }

    /// <summary></summary>
    /// <returns></returns>
    public override string ToString()
    {
        // This version matches the base format but lists the extra names in brackets and writes
        // "ANr." instead of "A-Nr.".
        string result = this.Name;
        // The bracket appears only if at least one extra name exists. With both it reads "Name
        // [Kurz, Such]", with only Suchname it reads "Name [Such]".
        if (this.Kurzname is not null || this.Suchname is not null)
        {
            result += " [";
            if (this.Kurzname is not null)
            {
                result += this.Kurzname;
                if (this.Suchname is not null) result += ", " + this.Suchname;
            }
            else result += this.Suchname;
            result += "]";
        }
        // The Bafin and count handling is the same as in the base ToString.
        string bafin = this.Bafin ?? "(unbekannt)";
        if (string.IsNullOrWhiteSpace(bafin)) bafin = "'" + Bafin + "'";
        string agenten = "(keine)";
        if (this.Agenturnummern is not null)
        {
            if (this.Agenturnummern.Length == 1) agenten = "eine";
            if (this.Agenturnummern.Length > 1) agenten = this.Agenturnummern.Length.ToString();
        }

        result += $", Bafin {bafin}, {agenten} ANr.";
        return result;
    }

    /// <summary></summary>
    /// <param name="q"></param>
    /// <returns></returns>
    protected override Base.Gewichtsvektor ErkenneI(Base.Query q)
    {
        // Finds the best name score over every pair of name variants on both sides, so a match on
        // a short or search name counts too.
        float MatchName()
        {
            string?[] matchme = [this.Name, this.Kurzname, this.Suchname];
            // A company that is not an LGesellschaft offers only its full name, which gives three
            // pairs instead of nine. The cast cannot fail, because MatchName is only called after
            // base.ErkenneI has rejected non-companies.
            string?[] matched = q is LGesellschaft q2 ? [q2.Name, q2.Kurzname, q2.Suchname] : [((Gesellschaft)q).Name];
            // Starts at 0 and keeps the maximum, so null variants or weak pairs never lower the
            // result.
            float result = 0f;
            foreach (string? me in matchme)
                foreach (string? me2 in matched)
                    result = Math.Max(result, Base.Query.MatchByDld(me, me2));
            return result;
        }

        // Reuses the base Bafin and agency scores and the full-name score; only the name may be
        // improved below.
        Gesellschaft.Gesellschaftsgewichte result = (Gesellschaft.Gesellschaftsgewichte)base.ErkenneI(q);
        // A perfect full-name score is kept as it is. Otherwise the best of all variant pairs
        // replaces it, and that search includes the full-name pair itself.
        if (result.Name != 1f) result.Name = MatchName();
        return result;
    }
}

/// <summary>Bezeichnet die Agentur mit der angegebenen Nummer.</summary>
/// <param name="Nummer">Agenturnummer</param>
/// <param name="Gesellschaft">ID der zugehörigen Gesellschaft.</param>
public record Agentur(string Nummer, decimal Gesellschaft);
