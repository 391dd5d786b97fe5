/*
 * Models an insurance contract as a Query that is matched against another contract by a weighted
 * score. Skaliere zeroes the weight of each field this contract lacks. ErkenneI scores each field
 * pair: exact matches for Sparte, Gruppe, Beginn and Mandant, Erkenne for VN and Gesellschaft, and
 * string similarity for Policenummer. The nested Vertragsgewichte holds either weights or scores,
 * normalises the weights and combines them with the scores. Erklaere runs the same sequence and
 * writes each intermediate vector as text.
 */
using BJ.Sys;
using Erkennung.Base;
using Erkennung.Gesellschaften;
using Erkennung.Personen;
using System;

namespace Erkennung.Vertraege
{
    [GewichtsvektorAttribut(typeof(Vertragsgewichte))]
    public class Vertrag : Query
    {
        public string? Policenummer { get; set; }
        public Gesellschaft? Gesellschaft { get; set; }
        public decimal? Mandant { get; set; }
        public string Sparte { get; set; }
        public string Gruppe { get; set; }
        public Person? VN { get; set; }
        public DateTime? Beginn { get; set; }
        public decimal? ID { get; set; }

        public Vertrag()
        {
        }
        /// <summary>
        /// Policenummer, Sparte and Gruppe pass through Bereinigen before they are stored, so all
        /// later comparisons see the cleaned values. Beschreibung becomes Gruppe and AnlageStamm
        /// becomes ID.
        /// </summary>
        public Vertrag(string? VersicherungsscheinNr, Gesellschaft? Gesellschaft, decimal? Mandant, string? Sparte, string? Beschreibung, Person? Versicherungsnehmer, DateTime? Versicherungsbeginn, decimal? AnlageStamm)
        {
            this.Policenummer = Bereinigen(VersicherungsscheinNr);
            this.Gesellschaft = Gesellschaft;
            this.Mandant = Mandant;
            this.Sparte = Bereinigen(Sparte);
            this.Gruppe = Bereinigen(Beschreibung);
            this.VN = Versicherungsnehmer;
            this.Beginn = Versicherungsbeginn;
            this.ID = AnlageStamm;
        }

        /// <summary>
        /// Erklaere calls this once for each side of a comparison on the same vector. A field
        /// missing on either contract therefore ends with weight 0 and cannot add to the score.
        /// </summary>
        public override void Skaliere(IGewichte g)
        {
            if(g is not Vertragsgewichte w)
            {
                throw new InvalidOperationException("Verträge können nur Vertragsgewichte skalieren.");
            }

            if(string.IsNullOrEmpty(Policenummer))
            {
                w.Policenummer = 0.0f;
            }
            if(Gesellschaft is null)
            {
                w.Gesellschaft = 0.0f;
            }
            if(Mandant is null)
            {
                w.Mandant = 0.0f;
            }
            if(string.IsNullOrEmpty(Sparte))
            {
                w.Sparte = 0.0f;
            }
            if(string.IsNullOrEmpty(Gruppe))
            {
                w.Gruppe = 0.0f;
            }
            if(VN is null)
            {
                w.VN = 0.0f;
            }
            // Beginn counts as missing when it is null, earlier than 50 years before today, or
            // later than 500 years from now.
            if(Beginn is null || Beginn < DateTime.Today.AddYears(-50) || Beginn > DateTime.Now.AddYears(500))
            {
                w.Beginn = 0.0f;
            }
        }
        /// <summary>
        /// Produces match scores, not weights. Sparte and Gruppe score 1 on a case-insensitive
        /// invariant match, Beginn on identical ticks and Mandant on equal values, otherwise 0. A
        /// null on either side scores 0.
        /// </summary>
        protected override Gewichtsvektor ErkenneI(Query q)
        {
            if (q is not Vertrag v)
            {
                throw new InvalidOperationException("Verträge können nur andere Verträge erkennen!");
            }
            var g = new Vertragsgewichte();
            g.Policenummer = ErkennePolicennummer(v.Policenummer);
            g.Sparte = Sparte is not null && Sparte.Equals(v.Sparte, StringComparison.InvariantCultureIgnoreCase) ? 1 : 0;
            g.Gruppe = Gruppe is not null && Gruppe.Equals(v.Gruppe, StringComparison.InvariantCultureIgnoreCase) ? 1 : 0;
            // Comparing Ticks needs the same date and time down to 100 nanoseconds, so two starts
            // on the same day at different times score 0.
            g.Beginn = Beginn is not null && v.Beginn is not null && Beginn.Value.Ticks.Equals(v.Beginn.Value.Ticks) ? 1 : 0;
            g.Mandant = Mandant is not null && Mandant.Equals(v.Mandant) ? 1: 0;
            g.VN = ErkenneVN(v.VN);
            g.Gesellschaft = ErkenneGes(v.Gesellschaft);
            return g;
        }
        /// <summary>
        /// Walks through the full comparison for diagnosis. Its field scoring repeats ErkenneI, so
        /// a change to one scoring rule must be made in both, or the explanation drifts from the
        /// real result.
        /// </summary>
        public virtual  string Erklaere(IQuery other)
        {
            if(this == other)
            {
                return "Identische Objekte";
            }
            if (other is not Vertrag v)
            {
                throw new InvalidOperationException("Verträge können nur Verträge erkennen!");
            }
            var res = new System.Text.StringBuilder();
            var g = new Vertragsgewichte();
            res.AppendLine($"Gewichte anfangs:           {g}");
            // Both sides must scale before Normiere, because Normiere folds the sum of the
            // surviving weights into Restgewicht, and Erkennbar then tests that value.
            Skaliere(g);
            res.AppendLine($"Gewichte skaliert mit this: {g}");
            v.Skaliere(g);
            res.AppendLine($"Gewichte skaliert mit QBE:  {g}");
            g.Normiere();
            res.AppendLine($"Gewichte normiert:          {g}");
            // If the weight left after normalising is below MinimalesRestgewicht (0.35), the
            // result is 0 and no field scores are computed.
            if (!g.Erkennbar)
            {
                res.AppendLine($"{g.Restgewicht} ist kleiner als das minimale Restgewicht => Ergebnis 0.");
                return res.ToString();
            }

            var erk = new Vertragsgewichte();
            erk.Policenummer = ErkennePolicennummer(v.Policenummer);
            erk.Sparte = Sparte is not null && Sparte.Equals(v.Sparte, StringComparison.InvariantCultureIgnoreCase) ? 1 : 0;
            erk.Gruppe = Gruppe is not null && Gruppe.Equals(v.Gruppe, StringComparison.InvariantCultureIgnoreCase) ? 1 : 0;
            erk.Beginn = Beginn is not null && v.Beginn is not null && Beginn.Value.Ticks.Equals(v.Beginn.Value.Ticks) ? 1 : 0;
            erk.Mandant = Mandant is not null && Mandant.Equals(v.Mandant) ? 1 : 0;
            erk.VN = ErkenneVN(v.VN);
            erk.Gesellschaft = ErkenneGes(v.Gesellschaft);

            // Dot product of the normalised weights with the scores. Distance(v) and its
            // normalised form, called with true, are reported next to it.
            float gewichte = g.Gewichte(erk);
            double dist = Distance(v);
            double normDist = Distance(v, true);

            res.AppendLine($"Erkennung der Policennummer = {erk.Policenummer:#,##0.00}");
            res.AppendLine($"Erkennung der Sparte = {erk.Sparte:#,##0.00}");
            res.AppendLine($"Erkennung der Gruppe = {erk.Gruppe:#,##0.00}");
            res.AppendLine($"Erkennung des Beginns = {erk.Beginn:#,##0.00}");
            res.AppendLine($"Erkennung des Mandanten = {erk.Mandant:#,##0.00}");
            res.AppendLine($"Erkennung des VN = {erk.VN:#,##0.00}");
            res.AppendLine($"Erkennung der Gesellschaft = {erk.Gesellschaft:#,##0.00}");
            res.AppendLine($"Gewichtete Summe der normierten Erkennungen = {gewichte:#,##0.00}");
            res.AppendLine($"Neue Distanz = {dist:#,##0.00}");
            res.AppendLine($"Normierte Distanz = {normDist:#,##0.00}");
            return res.ToString();
        }

        /// <summary>
        /// Scores 0 when either company is missing; otherwise it hands both companies to the
        /// inherited Erkenne.
        /// </summary>
        protected float ErkenneGes(Gesellschaft? g)
        {
            if (g is null || Gesellschaft is null)
            {
                return 0.0f;
            }
            return Erkenne(Gesellschaft, g);
        }

        /// <summary>
        /// Follows the same pattern as ErkenneGes, applied to the two policyholders.
        /// </summary>
        protected float ErkenneVN(Person? p)
        {
            if (VN is null || p is null)
            {
                return 0.0f;
            }
            return Erkenne(VN, p);
        }

        /// <summary>
        /// Returns 0 if either number is null or empty. The LCS score is returned unchanged when it
        /// is a perfect 1 or when the shorter number has fewer than 8 characters. Otherwise the
        /// higher of the LCS and DLD scores is returned. For example, two 7-character numbers use
        /// LCS only, while two 10-character numbers get the maximum of both.
        /// </summary>
        protected float ErkennePolicennummer(string? AnderePNr)
        {
            if (string.IsNullOrEmpty(Policenummer) || string.IsNullOrEmpty(AnderePNr))
            {
                return 0.0f;
            }

            float res = MatchByLcs(Policenummer, AnderePNr);
            if (res == 1.0f || Math.Min(Policenummer.Length, AnderePNr.Length) < 8)
            {
                return res;
            }
            res = Math.Max(res, MatchByDld(Policenummer, AnderePNr));
            return res;
        }

        public override string ToString()
        {
            // Missing parts print as *, a missing Mandant prints as -1, and a null Beginn prints
            // as an empty date.
            return $"{Policenummer} bei {Gesellschaft?.Name ?? "*"} über {Mandant ?? -1} für {Sparte ?? "*"} von {VN?.ToString() ?? "*"} ab {Beginn:dd.MM.yy}";
        }

        /// <summary>
        /// Each comparison uses two instances: one holds weights, whose defaults below add up to
        /// 1.00 in decimal terms, and the other holds per-field scores from ErkenneI. Gewichte
        /// pairs the two.
        /// </summary>
        protected class Vertragsgewichte : Gewichtsvektor
        {
            /// <summary>
            /// Gewicht der Ähnlichkeit der Policenummer.
            /// </summary>
            public float Policenummer { get; set; } = 0.68f;
            /// <summary>
            /// Gewicht der direkten Ähnlichkeit der Gesellschaften.
            /// </summary>
            public float Gesellschaft { get; set; } = 0.05f;
            /// <summary>
            /// Gewicht der Ähnlichkeit des Mandanten der Verträge.
            /// </summary>
            public float Mandant { get; set; } = 0.06f;
            /// <summary>
            /// Gewicht der Ähnlichkeit der Sparte der Verträge.
            /// </summary>
            public float Sparte { get; set; } = 0.03f;
            /// <summary>
            /// Gewicht der Ähnlichkeit der Gruppe der Verträge.
            /// </summary>
            public float Gruppe { get; set; } = 0.04f;
            /// <summary>
            /// Gewicht der Ähnlichkeit des VN
            /// </summary>
            public float VN { get; set; } = 0.13f;
            /// <summary>
            /// Relatives Gewicht des Beginns.
            /// </summary>
            public float Beginn { get; set; } = 0.01f;

            public Vertragsgewichte()
            {
                // Sets the threshold that Erkennbar checks after Normiere.
                MinimalesRestgewicht = 0.35f;
            }

            /// <summary>
            /// Rescales the surviving weights so they sum to 1 and multiplies Restgewicht by their
            /// former sum. For example, with only Policenummer zeroed, Basis is 0.32, Restgewicht
            /// shrinks by that factor, and VN becomes 0.13 / 0.32 ≈ 0.41.
            /// </summary>
            public override void Normiere()
            {
                float Basis = Policenummer + Gesellschaft + Mandant + Sparte + Gruppe + VN + Beginn;
                // A sum of exactly 1.0f leaves both the weights and Restgewicht unchanged.
                if (Basis== 1.0f) return;
                Restgewicht *= Basis;
                // When every weight was zeroed, Restgewicht becomes 0 and the division is skipped.
                if (Basis == 0.0f) return;
                Policenummer /= Basis;
                Gesellschaft /= Basis;
                Mandant /= Basis;
                Sparte /= Basis;
                Gruppe /= Basis;
                VN /= Basis;
                Beginn /= Basis;
            }

            /// <summary>
            /// Returns the weighted sum of the scores. The argument must be a Vertragsgewichte:
            /// otherwise the as-cast yields null and the first field access throws. For example,
            /// normalised defaults with Policenummer scored 1 and VN scored 0.5 give 0.68 + 0.065 =
            /// 0.745.
            /// </summary>
            public override float Gewichte(Gewichtsvektor Vergleichsergebnis)
            {
                Vertragsgewichte erk = (Vergleichsergebnis as Vertragsgewichte)!;
                return
                    Policenummer * erk.Policenummer
                    + Gesellschaft * erk.Gesellschaft
                    + Mandant * erk.Mandant
                    + Sparte * erk.Sparte
                    + Gruppe * erk.Gruppe
                    + VN * erk.VN
                    + Beginn * erk.Beginn;
            }

            public override string ToString()
            {
                return $"P={Policenummer:#,##0.00}, G={Gesellschaft:#,##0.00}, M={Mandant:#,##0.00}, S={Sparte:#,##0.00}, Gr={Gruppe:#,##0.00}, VN={VN:#,##0.00}, B={Beginn:#,##0.00}.";
            }
        }
    }
}
