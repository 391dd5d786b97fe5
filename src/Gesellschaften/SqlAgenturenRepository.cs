using Erkennung.Db;
using Microsoft.Data.SqlClient;
using System.Collections;

namespace Erkennung.Gesellschaften
{
    /// <summary>
    /// Implementiert IAgenturenRepository für SQL Server.
    /// 
    /// Dieses Repository lädt alle gültigen Agentur-Datensätze aus der Tabelle "Agenturen".
    /// </summary>
    public class SqlAgenturenRepository : IAgenturenRepository
    {
        // SQL Connection Factory (aus Dependency Injection)
        private ISqlConnectionFactory _ConnectionFactory;

        /// <summary>
        /// Konstruktor – initialisiert das Repository mit einer Verbindung.
        /// </summary>
        public SqlAgenturenRepository(ISqlConnectionFactory ConnectionFactory)
        {
            _ConnectionFactory = ConnectionFactory;
        }

        /// <summary>
        /// Lädt alle Agenturen aus der Datenbank.
        /// </summary>
        /// <returns>Liste aller gültigen Agenturen</returns>
        public IEnumerable<Agentur> AlleLaden()
        {
            using var Connection = _ConnectionFactory.CreateConnection();
            Connection.Open();

            using var cmd = Connection.CreateCommand();
            // Rows whose Agenturnummer is empty or only blanks are filtered out in SQL, so callers
            // never see an agency without a number.
            cmd.CommandText = "SELECT Gesellschaft, Agenturnummer FROM Agenturen WHERE LTRIM(RTRIM(Agenturnummer)) <> ''";
            using var Reader = cmd.ExecuteReader();

            var Liste = new List<Agentur>(128);
            while (Reader.Read())
            {
                // Column 1 is the number and column 0 the owning insurer's ID, which is the
                // reverse of the SELECT order; a NULL in either column throws here.
                Liste.Add(new Agentur(Reader.GetString(1), Reader.GetDecimal(0)));
            }

            return Liste;
        }
    }
}
