/*
 * Returns a fixed list of agency numbers with their company ids, built anew on each call.
 */
namespace Erkennung.Gesellschaften
{
    public class FakeAgenturenRepository : IAgenturenRepository
    {
        /// <summary>
        /// Lädt alle Agenturen aus der Datenbank.
        /// </summary>
        /// <returns>Liste aller gültigen Agenturen</returns>
        public IEnumerable<Agentur> AlleLaden()
        {
            // Two entries share company id 678, so a lookup by company returns two numbers for
            // that id.
            return
            [
                new Agentur("123", 123m),
                new Agentur("345", 345m),
                new Agentur("678", 678m),
                new Agentur("678-2", 678m),
                new Agentur("Hallo", 99999m),
                new Agentur("2874987648723486327843294-a", 100000m),
                new Agentur("       100.000.1 M 402", 100001m),
            ];
        }

    }
}
