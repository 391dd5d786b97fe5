/*
 * Extends the contract comparison with a second person, VP, scored like VN and carried in an
 * eight-weight vector. Each override runs the base step first and then adds the VP part. Skaliere
 * zeroes the VP weight when VP is missing, and ErkenneI copies the seven base scores into a
 * VpVertragsgewichte and adds the VP score. Erklaere reports all eight fields, and it falls back
 * to the base explanation when the other contract is not a VpVertrag.
 */
using BJ.Sys;
using Erkennung.Base;
using Erkennung.Gesellschaften;
using Erkennung.Personen;
using System;

namespace Erkennung.Vertraege
{
    [GewichtsvektorAttribut(typeof(VpVertragsgewichte))]
    public class VpVertrag : Vertrag
    {
        public Person VP { get; set; }
        /// <summary>
        /// base.Skaliere runs first and throws unless g is a Vertragsgewichte. The VP weight is
        /// changed only when g is the derived vector.
        /// </summary>
        public override void Skaliere(IGewichte g)
        {
            base.Skaliere(g);
            if (g is VpVertragsgewichte e )
            {
                if (VP is null)
                {
                    e.VP = 0.0f;
                }
            }
        }
        protected override Gewichtsvektor ErkenneI(Query q)
        {
            // The base result is a plain Vertragsgewichte, so its seven scores are copied into a
            // new VpVertragsgewichte. The VP score is set only when q is a VpVertrag.
            VpVertragsgewichte Res = new((Vertragsgewichte)base.ErkenneI(q));
            if (q is VpVertrag v)
            {
                Res.VP = ErkenneVP(v.VP);
            }
            return Res;
        }
        /// <summary>
        /// Scores 0 when either VP is missing; otherwise it hands both persons to Erkenne.
        /// </summary>
        protected float ErkenneVP(Person? p)
        {
            if (VP is null || p is null)
            {
                return 0.0f;
            }
            return Erkenne(VP, p);
        }

        /// <summary>
        /// Fahrer is stored as VP. The other arguments go through the base constructor, including
        /// its Bereinigen cleanup.
        /// </summary>
        public VpVertrag(string? VersicherungsscheinNr, Gesellschaft? Gesellschaft, decimal? Mandant, string? Sparte, string? Beschreibung, Person? Versicherungsnehmer, DateTime? Versicherungsbeginn, decimal? AnlageStamm, Person? Fahrer) : base(VersicherungsscheinNr, Gesellschaft, Mandant, Sparte, Beschreibung, Versicherungsnehmer, Versicherungsbeginn, AnlageStamm)
        {
            this.VP = Fahrer;
        }
        public VpVertrag() : base()
        {
        }
        /// <summary>
        /// Follows the same sequence as the base Erklaere with VP added. Its field scoring must
        /// stay in step with ErkenneI in both classes.
        /// </summary>
        public override string Erklaere(IQuery other)
        {
            if (this == other) return "Identische Objekte";
            if (other is not VpVertrag v)
            {
                return base.Erklaere(other);
            }
            var Res = new System.Text.StringBuilder();
            VpVertragsgewichte Gewichte = new VpVertragsgewichte();
            Res.AppendLine("Gewichte anfangs:           " + Gewichte.ToString());
            Skaliere(Gewichte);
            Res.AppendLine("Gewichte skaliert mit this: " + Gewichte.ToString());
            v.Skaliere(Gewichte);
            Res.AppendLine("Gewichte skaliert mit QBE:  " + Gewichte.ToString());
            Gewichte.Normiere();
            Res.AppendLine("Gewichte normiert:          " + Gewichte.ToString());
            if (!Gewichte.Erkennbar)
            {
                // The message names 0,35 directly instead of reading MinimalesRestgewicht, so it
                // must change along with the constructor value.
                Res.AppendLine("Restgewicht ist kleiner als 0,35 => Ergebnis 0.");
                return Res.ToString();
            }
            VpVertragsgewichte Erkennung = new VpVertragsgewichte();
            Erkennung.Policenummer = ErkennePolicennummer(v.Policenummer);
            Res.AppendLine($"Erkennung der Policennummer = {Erkennung.Policenummer:#,##0.00}");
            Erkennung.Sparte = Sparte is not null && Sparte.Equals(v.Sparte, StringComparison.InvariantCultureIgnoreCase) ? 1 : 0;
            Res.AppendLine($"Erkennung der Sparte = {Erkennung.Sparte:#,##0.00} ");
            Erkennung.Gruppe = Gruppe is not null && Gruppe.Equals(v.Gruppe, StringComparison.InvariantCultureIgnoreCase) ? 1 : 0;
            Res.AppendLine($"Erkennung der Gruppe = {Erkennung.Gruppe:#,##0.00} ");
            Erkennung.Beginn = Beginn.HasValue && v.Beginn.HasValue && Beginn.Value.Ticks.Equals(v.Beginn.Value.Ticks) ? 1 : 0;
            Res.AppendLine($"Erkennung des Beginns = {Erkennung.Beginn:#,##0.00} ");
            Erkennung.Mandant = Mandant is not null && Mandant.Equals(v.Mandant) ? 1 : 0;
            Res.AppendLine($"Erkennung des Mandanten = {Erkennung.Mandant:#,##0.00} ");
            Erkennung.VN = ErkenneVN(v.VN);
            Res.AppendLine($"Erkennung des VN = {Erkennung.VN:#,##0.00} ");
            Erkennung.VP = ErkenneVP(v.VP);
            Res.AppendLine($"Erkennung der VP = {Erkennung.VP:#,##0.00} ");
            Erkennung.Gesellschaft = ErkenneGes(v.Gesellschaft);
            Res.AppendLine($"Erkennung der Gesellschaft = {Erkennung.Gesellschaft:#,##0.00} ");
            float summe = Gewichte.Gewichte(Erkennung);
            var NeueDistanz = Distance(v);
            var NormierteDistanz = Distance(v, true);
            Res.AppendLine($"Gewichtete Summe der normierten Erkennungen = {summe:#,##0.00}");
            Res.AppendLine($"Neue Distanz = {NeueDistanz:#,##0.00}");
            Res.AppendLine($"Normierte Distanz = {NormierteDistanz:#,##0.00}");
            return Res.ToString();
        }

        /// <summary>
        /// Adds VP to the weight vector. With VP's 0.13, the defaults sum to 1.13, so Normiere
        /// rescales a vector in which no weight was zeroed.
        /// </summary>
        protected class VpVertragsgewichte : Vertragsgewichte
        {
            /// <summary>
            /// Copies the seven base fields; VP keeps its initializer value until the caller sets
            /// it.
            /// </summary>
            public VpVertragsgewichte(Vertragsgewichte erk) : this()
            {
                Policenummer = erk.Policenummer;
                Gesellschaft = erk.Gesellschaft;
                Mandant = erk.Mandant;
                Sparte = erk.Sparte;
                Gruppe = erk.Gruppe;
                VN = erk.VN;
                Beginn = erk.Beginn;
            }

            /// <summary>
            /// Relatives Gewicht der VP.
            /// </summary>
            public float VP { get; set; } = 0.13f;
            public VpVertragsgewichte() : base()
            {
                // Repeats the threshold that the base constructor already sets.
                MinimalesRestgewicht = 0.35f;
            }
            /// <summary>
            /// Applies the base Normiere rules to eight weights. For example, with nothing zeroed,
            /// Basis is 1.13, Restgewicht grows by that factor, and Policenummer becomes 0.68 /
            /// 1.13 ≈ 0.60.
            /// </summary>
            public override void Normiere()
            {
                float Basis = Policenummer + Gesellschaft + Mandant + Sparte + Gruppe + VN + Beginn + VP;
                if (Basis== 1.0f) return;
                Restgewicht *= Basis;
                if (Basis == 0.0f) return;
                Policenummer /= Basis;
                Gesellschaft /= Basis;
                Mandant /= Basis;
                Sparte /= Basis;
                Gruppe /= Basis;
                VN /= Basis;
                Beginn /= Basis;
                VP /= Basis;
            }
            /// <summary>
            /// Eight-term weighted sum. As in the base version, an argument that is not a
            /// VpVertragsgewichte becomes null and throws on the first field access.
            /// </summary>
            public override float Gewichte(Gewichtsvektor Vergleichsergebnis)
            {
                VpVertragsgewichte erk = (Vergleichsergebnis as VpVertragsgewichte)!;
                return
                    Policenummer * erk.Policenummer
                    + Gesellschaft * erk.Gesellschaft
                    + Mandant * erk.Mandant
                    + Sparte * erk.Sparte
                    + Gruppe * erk.Gruppe
                    + VN * erk.VN
                    + Beginn * erk.Beginn
                    + VP * erk.VP;
            }
            public override string ToString()
            {
                return $"P={Policenummer:#,##0.00}, G={Gesellschaft:#,##0.00}, M={Mandant:#,##0.00}, S={Sparte:#,##0.00}, Gr={Gruppe:#,##0.00}, VN={VN:#,##0.00}, B={Beginn:#,##0.00}, VP={VP:#,##0.00}";
            }
        }
    }
}
