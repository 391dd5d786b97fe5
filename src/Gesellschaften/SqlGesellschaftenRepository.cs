/*
 * Loads all companies from the Gesellschaften table and attaches to each one its agency numbers
 * from the injected agency repository. The base Vorhandene getter calls AlleLaden when the list is
 * empty, and the call replaces the inherited list rather than adding to it.
 */
using Erkennung.Db;
using Microsoft.Data.SqlClient;

namespace Erkennung.Gesellschaften
{
    /// <summary>
    /// Repository für Gesellschaften und Agenturen.
    /// </summary>
    public class SqlGesellschaftenRepository : GesellschaftenRepository
    {
        private IAgenturenRepository _AgenturenRepository;
        private ISqlConnectionFactory _ConnectionFactory;

        /// <summary>
        /// Konstruktor mit Dependency Injection.
        /// </summary>
        /// <param name="AgenturenRepository">Repository für Agenturen</param>
        /// <param name="ConnectionFactory">Factory für SQL-Verbindungen</param>
        public SqlGesellschaftenRepository(IAgenturenRepository AgenturenRepository, ISqlConnectionFactory ConnectionFactory)
        {
            _AgenturenRepository = AgenturenRepository;
            _ConnectionFactory = ConnectionFactory;
        }

        /// <summary>
        /// Lädt alle Gesellschaften und ordnet ihnen ihre Agenturen zu.
        /// </summary>
        public override async Task AlleLaden()
        {
            await using var Connection = _ConnectionFactory.CreateConnection();
            await Connection.OpenAsync();

            await using var cmd = Connection.CreateCommand();
            cmd.CommandText = @"SELECT g.ID, g.BaFinNummer, g.Name, g.Suchname, g.Kurzbezeichnung AS Kurzname
FROM Gesellschaften g
ORDER BY g.Name";
            await using var reader = await cmd.ExecuteReaderAsync();

            // The capacity is only a starting size; more rows simply grow the list.
            _Vorhandene = new List<LGesellschaft>(1300);
            // All agencies are loaded once and grouped by company id, so each row needs only a
            // lookup. An id with no agencies yields an empty sequence, and so an empty array,
            // never null.
            var AgenturenByGID = _AgenturenRepository.AlleLaden().ToLookup(a => a.Gesellschaft);

            while (await reader.ReadAsync())
            {
                decimal ID = reader.GetDecimal(0);
                var Agenturen = AgenturenByGID[ID].Select(a => a.Nummer).ToArray();


                // Column indexes follow the SELECT order: 0 ID, 1 BaFinNummer, 2 Name, 3 Suchname,
                // 4 Kurzname. GetString and GetDecimal need non-NULL values.
                _Vorhandene.Add(new LGesellschaft(
                    Id: ID,
                    Name: reader.GetString(2),
                    Kurzname: reader.GetString(4),
                    Suchname: reader.GetString(3),
                    Bafin: reader.GetString(1),
                    Agenturnummern: Agenturen
                ));
            }
        }
    }

}
