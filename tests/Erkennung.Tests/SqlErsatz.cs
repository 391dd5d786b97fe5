/*
 * Starts a TdsServer over a temporary file, runs the schema script from the output folder, and
 * gives tests a connection factory plus helpers that insert rows through numbered parameters. The
 * constructor seeds three Mandanten, one Sparte and Produkt 1, which the contract helpers rely on.
 * Each helper opens its own connection, except Vertraege, which keeps one connection and
 * transaction for bulk rows. Dispose stops the server, then deletes the file.
 */
using Erkennung.Db;
using Microsoft.Data.SqlClient;
using SqlServerErsatz;

namespace Erkennung.Tests;

/// <summary>Startet den SQL-Server-Ersatz mit dem Schema auf einem freien Port und legt Zeilen mit Parametern an.</summary>
public sealed class SqlErsatz : IDisposable
{
    readonly string datei = Path.GetTempFileName();
    readonly TdsServer server;

    public SqlConnectionFactory Factory { get; }

    public SqlErsatz()
    {
        server = new TdsServer(datei);
        // The schema runs before Start, so the tables exist before the seed rows below are
        // inserted.
        server.FuehreSkriptAus(Path.Combine(AppContext.BaseDirectory, "Db", "Schema.sql"));
        server.Start();
        Factory = new SqlConnectionFactory(server.Verbindungszeichenfolge);
        // The three Arten feed the Mandanten group expectations in the repository tests. Vertrag
        // always points at Produkt 1, whose Sparte is RLV.
        Ausfuehren("INSERT INTO Mandanten (ID, Name, Art) VALUES (1, 'Zentrale', 'Vertrieb'), (2, 'Filiale', 'Intern'), (3, 'Partner', 'Extern')");
        Ausfuehren("INSERT INTO Sparten (Nummer, Gruppe) VALUES ('RLV', 'Vorsorge')");
        Ausfuehren("INSERT INTO Produkte (ID, Sparte) VALUES (1, 'RLV')");
    }

    public void Ausfuehren(string sql, params object?[] werte)
    {
        using var verbindung = Factory.CreateConnection();
        verbindung.Open();
        Ausfuehren(verbindung, sql, werte);
    }

    static void Ausfuehren(SqlConnection verbindung, string sql, params object?[] werte)
    {
        using var cmd = verbindung.CreateCommand();
        cmd.CommandText = sql;
        // Value i binds to @p followed by i, so the SQL must name parameters @p0, @p1 and so on in
        // the order of werte. A null value is sent as DBNull.Value.
        for (int i = 0; i < werte.Length; i++) cmd.Parameters.AddWithValue("@p" + i, werte[i] ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    public void Gesellschaft(decimal id, string name, params string[] agenturen)
    {
        // Kurzbezeichnung takes the first two characters, so a name shorter than two throws.
        // BaFinNummer is B plus the id, so id 2 gives B2. Each agency string, even a blank one,
        // becomes its own row.
        Ausfuehren("INSERT INTO Gesellschaften (ID, Name, Kurzbezeichnung, Suchname, BaFinNummer) VALUES (@p0, @p1, @p2, @p3, @p4)", id, name, name[..2], name, "B" + id);
        foreach (var agentur in agenturen) Ausfuehren("INSERT INTO Agenturen (Gesellschaft, Agenturnummer) VALUES (@p0, @p1)", id, agentur);
    }

    /// <summary>Person mit gleichnamigem Kunden (gleiche ID) und dessen Postleitzahl.</summary>
    public void Person(decimal id, string vorname, string name, DateTime geburtsdatum, string plz)
    {
        Ausfuehren("INSERT INTO Person (ID, Vorname, Name, Geburtsdatum) VALUES (@p0, @p1, @p2, @p3)", id, vorname, name, geburtsdatum);
        Ausfuehren("INSERT INTO Kunden (ID, Postleitzahl) VALUES (@p0, @p1)", id, plz);
        // Both columns read @p0, so Kunde and Person share the one id.
        Ausfuehren("INSERT INTO KundenPersonen (KundenID, PersonID) VALUES (@p0, @p0)", id);
    }

    public void Vertrag(decimal id, string policenummer, decimal gesellschaft, decimal mandant, decimal? person, DateTime? update = null, params decimal[] vps)
    {
        // Beginndatum is a fixed start plus id days, so id 3 lands three days later. Updatedatum
        // defaults to one hour before the call.
        Ausfuehren("INSERT INTO Vertraege (ID, Antragsnummer, Policenummer, Gesellschaften, Mandanten, Produkte, Person, Beginndatum, Updatedatum) VALUES (@p0, @p1, @p2, @p3, @p4, 1, @p5, @p6, @p7)",
            id, "A" + id, policenummer, gesellschaft, mandant, person, new DateTime(2020, 1, 1).AddDays((double)id), update ?? DateTime.Now.AddHours(-1));
        foreach (var vp in vps) Ausfuehren("INSERT INTO VertraegeVP (VID, VPID) VALUES (@p0, @p1)", id, vp);
    }

    /// <summary>Viele Verträge ohne Person in einer Transaktion auf einer Verbindung.</summary>
    public void Vertraege(int anzahl, decimal gesellschaft)
    {
        using var verbindung = Factory.CreateConnection();
        verbindung.Open();
        // All rows share one transaction on this connection. They get ids from 1 up and set no
        // Person, Antragsnummer or Updatedatum.
        Ausfuehren(verbindung, "BEGIN TRANSACTION");
        for (int id = 1; id <= anzahl; id++)
            Ausfuehren(verbindung, "INSERT INTO Vertraege (ID, Policenummer, Gesellschaften, Mandanten) VALUES (@p0, @p1, @p2, 1)", id, "P" + id, gesellschaft);
        Ausfuehren(verbindung, "COMMIT");
    }

    public void Dispose()
    {
        server.Dispose();
        File.Delete(datei);
    }
}
