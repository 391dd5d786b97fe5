/*
 * Base for contract repositories that load on demand: subclasses fill _Vorhandene in AlleLaden,
 * and reading Vorhandene, the indexer or Count triggers it.
 */
using Erkennung.Base;
using System.Collections.Generic;

namespace Erkennung.Vertraege
{
    public abstract class VertraegeRepository : IVertraegeRepository
    {
        public List<Vertrag> Vorhandene
        {
            get
            {
                // An empty list counts as not loaded, so a load that finds nothing runs AlleLaden
                // again on every access.
                if (_Vorhandene.Count < 1)
                {
                    AlleLaden();
                }
                return _Vorhandene;
            }
        }

        public Vertrag this[int index] => Vorhandene[index];
        public int Count => Vorhandene.Count;
        protected List<Vertrag> _Vorhandene = [];

        public abstract void AlleLaden();
    }
}
