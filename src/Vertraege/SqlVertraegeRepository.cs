/*
 * Loads contracts from SQL Server and turns each row into a Vertrag, or a VpVertrag when a second
 * person is attached, together with its Gesellschaft, Mandant, Sparte and persons. AlleLaden runs
 * one streaming query that fills the inherited _Vorhandene list and reports progress. Reading
 * Neueste calls UpdateLatest, which runs at most once per five minutes. It fetches only rows
 * changed since the last server timestamp and merges them into _Neueste by ID. GetAgenturen then
 * attaches agency numbers to the Gesellschaften seen in that batch. All queries share the
 * ConnectionFactory and the optional Mandanten filter, and GetMandantenGruppen reads groups of
 * Mandant IDs.
 */
#pragma warning disable CA1416 // SQL-Klassen sind nur auf Windows verfügbar
using BJ.Collections;
using Erkennung.Db;
using Erkennung.Gesellschaften;
using Erkennung.Personen;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Data;
using Microsoft.Data.SqlClient;

namespace Erkennung.Vertraege;

public class SqlVertraegeRepository : VertraegeRepository
{
    /// <summary>
    /// Source of agency entries, grouped by Gesellschaft during the full load in AlleLaden.
    /// </summary>
    IAgenturenRepository aRepo;
    ISqlConnectionFactory ConnectionFactory;
    /// <summary>
    /// Optional Mandant ID filter; null or empty leaves both contract queries unfiltered.
    /// </summary>
    decimal[]? Mandanten;
    /// <summary>
    /// When true, the full load is cut to the first 1500 rows by a TOP clause.
    /// </summary>
    bool limit;
    Action<string>? progress;
    /// <summary>
    /// Contracts changed since construction, with one entry per contract ID; only UpdateLatest
    /// fills it.
    /// </summary>
    protected List<Vertrag> _Neueste;
    /// <summary>
    /// Lower bound for the next incremental query. It starts as local construction time and is
    /// afterwards replaced by the server's GETDATE().
    /// </summary>
    DateTime LatestUpdate;
    /// <summary>
    /// Local time of the last incremental query; together with UpdateInterval it throttles
    /// UpdateLatest.
    /// </summary>
    DateTime LetzteAbfrage;
    TimeSpan UpdateInterval;

    public SqlVertraegeRepository(IAgenturenRepository ar, ISqlConnectionFactory ConnectionFactory, bool limit, Action<string>? progress = null, params decimal[]? Mandanten)
    {
        aRepo = ar;
        this.ConnectionFactory = ConnectionFactory;
        this.Mandanten = Mandanten;
        this.limit = limit;
        this.progress = progress;
        this._Neueste = [];
        LatestUpdate = DateTime.Now;
        // Setting this to now means the first refresh happens only after five minutes. For
        // example, if the object is built at 10:00 and Neueste is read at 10:03, it stays empty.
        LetzteAbfrage = LatestUpdate;
        UpdateInterval = TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Each read may refresh first, and returns the same list instance, which later refreshes
    /// change in place.
    /// </summary>
    public List<Vertrag> Neueste
    {
        get
        {
            UpdateLatest();
            return _Neueste;
        }
    }

    /// <summary>
    /// Each call replaces _Vorhandene with a new list, so earlier results are dropped.
    /// </summary>
    public override void AlleLaden()
    {

        // The {0} placeholder takes the optional TOP clause. A contract with several VertraegeVP
        // rows, or a person with several KundenPersonen rows, yields one row per combination, and
        // each row is added as its own contract.
        var Sql = "SELECT {0}\r\n" +
                    "    COUNT(*) OVER() AS TotalCount, -- Anzahl im Voraus wissen ohne DataTable oder doppelte Ausführung!\r\n" +
                    "    LTRIM(RTRIM(v.Policenummer)) AS PNr, LTRIM(RTRIM(g.Name)) AS GName, LTRIM(RTRIM(g.BaFinNummer)) AS BaFinNummer, g.ID AS GID,\r\n" +
                    "    LTRIM(RTRIM(g.Kurzbezeichnung)) AS Kurzbezeichnung, LTRIM(RTRIM(g.Suchname)) AS Suchname, LTRIM(RTRIM(m.Name)) AS MName, m.ID AS MID,\r\n" +
                    "    LTRIM(RTRIM(s.Nummer)) AS Sparte, LTRIM(RTRIM(s.Gruppe)) AS Gruppe,\r\n" +
                    "    vn.ID as VNID, LTRIM(RTRIM(vn.Vorname)) AS Vorname, LTRIM(RTRIM(vn.Name)) AS Name, vn.Geburtsdatum, v.Beginndatum, v.ID,\r\n" +
                    "    kpk.Postleitzahl,\r\n" +
                    "    vp.ID AS VPID, LTRIM(RTRIM(vp.Vorname)) AS VPVorname, LTRIM(RTRIM(vp.Name)) AS VPName, vp.Geburtsdatum AS VPGeburtsdatum, kvp.Postleitzahl AS VPPlz\r\n" +
                    "FROM Vertraege v\r\n" +
                    "    INNER JOIN Gesellschaften g ON g.ID = v.Gesellschaften\r\n" +
                    "    INNER JOIN Mandanten m ON m.ID = v.Mandanten\r\n" +
                    "    LEFT JOIN Produkte p ON p.ID = v.Produkte\r\n" +
                    "    LEFT JOIN Sparten s ON s.Nummer = p.Sparte\r\n" +
                    "    LEFT JOIN ((KundenPersonen kp INNER JOIN Kunden kpk ON kpk.ID=kp.KundenID) INNER JOIN Person vn ON vn.ID = kp.PersonID) ON kp.PersonID=v.Person\r\n" +
                    "    LEFT JOIN (((VertraegeVP vvp INNER JOIN Person vp on vvp.VPID=vp.ID) INNER JOIN KundenPersonen kp2 ON kp2.PersonID=vvp.VPID) INNER JOIN Kunden kvp ON kvp.ID = kp2.KundenID) ON vvp.VID=v.ID\r\n" +
                    "WHERE v.Policenummer IS NOT NULL\r\n" +
                    "ORDER BY v.ID DESC  -- Neuere Verträge zuerst laden, um möglichst zügige Bereitstellung zu erhalten";

        if (limit)
        {
            Sql = string.Format(Sql, "TOP 1500");
        }
        else
        {
            // Formatting with an empty string still removes the placeholder, leaving a plain
            // SELECT.
            Sql = string.Format(Sql, "");
        }

        // we will find Agenturnummer per Gesellschaft here...
        var dictAgenturen = aRepo.AlleLaden().ToLookup(a => a.Gesellschaft);

        if (Mandanten is not null && Mandanten.Length > 0)
        {
            // The filter is spliced in as text right before ORDER BY, so it is ANDed onto the
            // existing WHERE clause.
            Sql = Sql.Replace("\r\nORDER BY", " AND v.Mandanten IN (" + Mandanten.Concatenate(@",") + ")\r\nORDER BY");
        }

        using var conn = ConnectionFactory.CreateConnection(true);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = Sql;

        using var reader = cmd.ExecuteReader();

        // _Vorhandene is inherited; the capacity of one million only pre-sizes the list and does
        // not cap it.
        _Vorhandene = new List<Vertrag>(1_000_000);
        // -1 marks that the total has not yet been read from the first row.
        int total = -1;
        int count = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (reader.Read())
        {
            // erst einmal Ausführen und TotalCount lesen - mit COUNT(*) OVER() - SO KANN MAN IN EINEM DURCHGANG DIE ANZAHL MISST!
            // COUNT(*) OVER() zählt vor dem TOP, also höchstens 1500 bei limit
            if (total == -1) { total = limit ? Math.Min(reader.GetInt32("TotalCount"), 1500) : reader.GetInt32("TotalCount"); }

            // GID is read without a null check because the INNER JOIN on Gesellschaften guarantees
            // a value.
            decimal gid = reader.GetDecimal("GID");

            // An ILookup returns an empty sequence for a missing key, so a Gesellschaft without
            // agencies gets an empty array. Each row builds its own LGesellschaft here, with no
            // caching.
            var agenturen = dictAgenturen[gid].Select(a => a.Nummer).ToArray();
            var g = new LGesellschaft(
                gid,
                GetStringOrNull("GName", reader),
                GetStringOrNull("Kurzbezeichnung", reader),
                GetStringOrNull("Suchname", reader),
                GetStringOrNull("BaFinNummer", reader),
                agenturen
            );
            // VNID is null when the LEFT JOIN found no customer person; the contract is then
            // stored with no policyholder.
            var vn = GetDecimalOrNull("VNID", reader) == null ? null : new Person(
                vorname: GetStringOrNull("Vorname", reader),
                nachname: GetStringOrNull("Name", reader),
                geburtsdatum: GetDateOrNull("Geburtsdatum", reader),
                plz: GetStringOrNull("Postleitzahl", reader)
            );
            // A non-null VPID decides below whether the row becomes a VpVertrag.
            var vp = GetDecimalOrNull("VPID", reader) == null ? null : new Person
            (
                vorname: GetStringOrNull("VPVorname", reader),
                nachname: GetStringOrNull("VPName", reader),
                geburtsdatum: GetDateOrNull("VPGeburtsdatum", reader),
                plz: GetStringOrNull("VPPlz", reader)
            );
            // PNr cannot be null, because of the WHERE filter and because trimming a non-null
            // value stays non-null; this justifies the ! below.
            var pnr = GetStringOrNull("PNr", reader); //Policenummer
            var mid = GetDecimalOrNull("MID", reader); //Mandant
            var s_nr = GetStringOrNull("Sparte", reader);
            var s_gr = GetStringOrNull("Gruppe", reader);
            var beginn = GetDateOrNull("Beginndatum", reader);
            if (vp == null)
            {
                _Vorhandene.Add(new Vertrag(pnr!, g, mid, s_nr, s_gr, vn, beginn, AnlageStamm: reader.GetDecimal("ID")));
            }
            else
            {
                _Vorhandene.Add(new VpVertrag(pnr!, g, mid, s_nr, s_gr, vn, beginn, AnlageStamm: reader.GetDecimal("ID"), vp));
            }

            count++;
            // Progress is reported at rows 1, 101, 201 and so on. For example, at row 101 after 2
            // s with a total of 1500, the average is about 0.0198 s per row and the rest is 1399 ×
            // 0.0198 ≈ 27.7 s. The message reads "Geladen: 6.7% (101/1500), Rest: 00:27".
            if (count % 100 == 1 && total > 0)
            {
                // ETA - Zeit für Rest = Durchschnitt * Anzahl verbleibend
                double durchschn = sw.Elapsed.TotalSeconds / count;
                double restZeit = durchschn * (total - count);
                progress?.Invoke($"Geladen: {(count * 100.0 / total):F1}% ({count}/{total}), Rest: {(int)restZeit / 60:00}:{(int)restZeit % 60:00}");
            }
        }
    }


    /// <summary>
    /// Returns the Mandant IDs of each group, sorted ascending within the group.
    /// </summary>
    public IEnumerable<IEnumerable<decimal>> GetMandantenGruppen()
    {
        using var conn = ConnectionFactory.CreateConnection(true);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Every Mandant joins with itself. Each Mandant whose Art is not Extern also joins with
        // every Mandant whose Art is Vertrieb. So a Vertrieb group lists all non-external
        // Mandanten, and any other group lists only itself.
        cmd.CommandText = "SELECT  gm.ID AS Gruppe, m.ID AS Mandant, m.Name\r\n" +
               "FROM Mandanten m\r\n" +
               "JOIN Mandanten gm ON (m.Art <> 'Extern' AND gm.Art IN ('Vertrieb')) OR gm.ID = m.ID\r\n" +
               "ORDER BY gm.ID, m.ID";

        using var reader = cmd.ExecuteReader();
        var result = new Dictionary<decimal, List<decimal>>();
        while (reader.Read())
        {
            decimal gruppenId = reader.GetDecimal(reader.GetOrdinal("Gruppe"));
            decimal mandantId = reader.GetDecimal(reader.GetOrdinal("Mandant"));

            if (!result.TryGetValue(gruppenId, out var list))
            {
                list = new List<decimal>();
                result[gruppenId] = list;
            }

            list.Add(mandantId);
        }

        return result.Values;
    }

    public void UpdateLatest()
    {
        // Returns early while less than UpdateInterval has passed. With the last query at 10:00, a
        // call at 10:04 does nothing and a call at 10:05:01 queries again.
        if (LetzteAbfrage + UpdateInterval > DateTime.Now)
        {
            return;
        }
        using var conn = ConnectionFactory.CreateConnection(true);
        conn.Open();
        using var cmd = conn.CreateCommand();
        // Unlike AlleLaden, this query reads Policenummer and the Gesellschaft strings untrimmed
        // and has no TOP or ORDER BY. GETDATE() provides the server time for the next lower bound.
        cmd.CommandText = "SELECT v.Antragsnummer, v.Policenummer, v.Gesellschaften, v.Mandanten, v.Person, v.Beginndatum, v.ID,\r\n" +
                          "  s.Nummer, s.Gruppe, GETDATE() AS LatestUpdate,\r\n" +
                          "  g.Kurzbezeichnung, g.Name AS GesellschaftName, g.Suchname, g.BaFinNummer,\r\n" +
                          "  vn.ID AS VNID, LTRIM(RTRIM(vn.Vorname)) AS Vorname, LTRIM(RTRIM(vn.Name)) AS Name, vn.Geburtsdatum, kpk.Postleitzahl,\r\n" +
                          "  vp.ID AS VPID, LTRIM(RTRIM(vp.Vorname)) AS VPVorname, LTRIM(RTRIM(vp.Name)) AS VPName, vp.Geburtsdatum AS VPGeburtsdatum, kvp.Postleitzahl AS VPPlz\r\n" +
                          "FROM vertraege v\r\n" +
                          "  LEFT JOIN Produkte pr ON pr.ID = v.Produkte\r\n" +
                          "  LEFT JOIN Sparten s ON s.Nummer = pr.Sparte\r\n" +
                          "  INNER JOIN Gesellschaften g ON g.ID = v.Gesellschaften\r\n" +
                          "LEFT JOIN ((KundenPersonen kp INNER JOIN Kunden kpk ON kpk.ID=kp.KundenID) INNER JOIN Person vn ON vn.ID = kp.PersonID) ON kp.PersonID=v.Person\r\n" +
                          "LEFT JOIN (((VertraegeVP vvp INNER JOIN Person vp on vvp.VPID=vp.ID) INNER JOIN KundenPersonen kp2 ON kp2.PersonID=vvp.VPID) INNER JOIN Kunden kvp ON kvp.ID = kp2.KundenID) ON vvp.VID=v.ID\r\n" +
                          "WHERE v.Updatedatum > @dt AND v.Policenummer IS NOT NULL";

        // The first bound is the local construction time, compared against the server-side
        // Updatedatum.
        cmd.Parameters.AddWithValue("@dt", LatestUpdate);
        if (Mandanten is not null && Mandanten.Length > 0)
        {
            // Placeholders are numbered by position; for example, Mandanten {3, 7} appends " AND
            // v.Mandanten IN (@m0,@m1)". Appending at the end works because the query ends inside
            // its WHERE clause.
            cmd.CommandText += " AND v.Mandanten IN (" + string.Join(",", Mandanten.Select((m, i) => "@m" + i)) + ")";
            for (int i = 0; i < Mandanten.Length; i++) { cmd.Parameters.AddWithValue("@m" + i, Mandanten[i]); }
        }

        // Cache for LGesellschaften and Personen as we likely see mostly the same after updates have been found
        Dictionary<decimal, LGesellschaft> gesellschaftenCache = new();
        // One cache serves both policyholder and VP, since both are keyed by Person ID.
        Dictionary<decimal, Person> personenCache = new();

        // Stays null when no row matched, which keeps LatestUpdate unchanged.
        DateTime? Serverzeit = null;
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            Serverzeit = (DateTime)rd["LatestUpdate"];
            // Ordinal 2 is v.Gesellschaften in the select list.
            var gesNr = rd.GetDecimal(2);

            var vnId = GetDecimalOrNull("VNID", rd);
            var vpId = GetDecimalOrNull("VPID", rd);

            // Lade/Verwende Gesellschaft aus Cache
            if (!gesellschaftenCache.TryGetValue(gesNr, out var g))
            {
                // The Gesellschaft starts with no agency numbers; GetAgenturen fills them in after
                // the loop, on objects the contracts already reference.
                g = new LGesellschaft(
                    gesNr,
                    rd["GesellschaftName"].ToString() ?? throw new Exception("Gesellschaftsname darf nicht null sein!"),
                    rd["Kurzbezeichnung"] as string,
                    rd["Suchname"] as string,
                    rd["BaFinNummer"] as string,
                    []
                );
                gesellschaftenCache[gesNr] = g;
            }

            // Lade/Verwende Person aus Cache
            var vn = GetPersonFromCache(vnId, "Vorname", "Name", "Geburtsdatum", "Postleitzahl", rd, personenCache);
            // Lade/Verwende VP-Person aus Cache
            var vp = GetPersonFromCache(vpId, "VPVorname", "VPName", "VPGeburtsdatum", "VPPlz", rd, personenCache);

            // For DBNull, "as string" yields null, which turns into this exception.
            var pnr = (rd["Policenummer"] as string) ?? throw new Exception("Policenummer darf nicht leer sein!"); // Policenummer
            // For DBNull, "as decimal?" yields null, so a missing Mandant becomes null rather than
            // an error.
            var mid = rd["Mandanten"] as decimal?; // Mandant
            var s_nr = rd["Nummer"] as string;
            var s_gr = rd["Gruppe"] as string;
            var beginn = rd["Beginndatum"] as DateTime?;
            var ID = (decimal)rd["ID"]!;

            var vertrag = vp == null
                ? new Vertrag(pnr, g, mid, s_nr, s_gr, vn, beginn, ID)
                : new VpVertrag(pnr, g, mid, s_nr, s_gr, vn, beginn, ID, vp);

            // Entferne mögliche ältere Fassung desselben Vertrags
            _Neueste.RemoveAll(x => x.ID == vertrag.ID);
            // The new version is appended at the end, so the list order follows the latest arrival
            // of each contract. RemoveAll scans the whole list once per fetched row.
            _Neueste.Add(vertrag);
        }
        // Mutating the cached LGesellschaft objects updates every contract of this batch that
        // points to them.
        GetAgenturen(gesellschaftenCache);
        // The next refresh starts from the server time at which this query began; without rows
        // it starts from the same point again.
        LatestUpdate = Serverzeit ?? LatestUpdate;
        // The throttle clock advances even when no rows were found.
        LetzteAbfrage = DateTime.Now;
    }

    /// <summary>
    /// These helpers look columns up by name and map DBNull to null; any other value must already
    /// have the requested type.
    /// </summary>
    private static string? GetStringOrNull(string name, SqlDataReader reader)
    {
        return reader.IsDBNull(name) ? null : reader.GetString(name);
    }

    private static DateTime? GetDateOrNull(string name, SqlDataReader reader)
    {
        return reader.IsDBNull(name) ? null : reader.GetDateTime(name);
    }

    private static decimal? GetDecimalOrNull(string name, SqlDataReader reader)
    {
        return reader.IsDBNull(name) ? null : reader.GetDecimal(name);
    }

    void GetAgenturen(Dictionary<decimal, LGesellschaft> gesellschaftenCache) 
    {
        // we will find Agenturnummer per Gesellschaft here...
        if (!gesellschaftenCache.Any()) { return; }

        using var conn = ConnectionFactory.CreateConnection(true);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText =
            "SELECT Gesellschaft, Agenturnummer\r\n" +
            "FROM Agenturen\r\n" +
            "WHERE Gesellschaft IN (" + string.Join(',', gesellschaftenCache.Values.Select(g => g.ID)) + ")";

        using var reader = cmd.ExecuteReader();

        // Seeding a list per ID gives every Gesellschaft an entry, even without agencies. The
        // loop's indexer always finds its key because the query filters on exactly these IDs.
        var dictAgenturen = gesellschaftenCache.Values.ToDictionary(g => g.ID, g => new List<string>());

        while (reader.Read())
        {
            decimal gid = reader.GetDecimal(0);
            string agNr = reader.GetString(1);
            dictAgenturen[gid].Add(agNr);
        }

        foreach (var g in gesellschaftenCache.Values)
        {
            // Numbers that Bereinigen turns into null or empty are dropped, whereas AlleLaden
            // takes the repository's Nummer as it is.
            g.Agenturnummern = dictAgenturen[g.ID].Select(a => Base.Query.Bereinigen(a)).Where(a => !string.IsNullOrEmpty(a)).ToArray();
        }
    }

    /// <summary>
    /// A cache hit returns the instance first built for that ID, ignoring the column names given.
    /// So one person who is both policyholder and VP is a single shared object.
    /// </summary>
    private Person? GetPersonFromCache(decimal? id, string vorname, string name, string geburtsdatum, string plz, SqlDataReader rd, Dictionary<decimal, Person> personenCache)
    {
        if (id == null) { return null; }
        if (personenCache.TryGetValue(id.Value, out var pers)) { return pers; }
        pers = new(
            vorname: GetStringOrNull(vorname, rd),
            nachname: GetStringOrNull(name, rd),
            geburtsdatum: GetDateOrNull(geburtsdatum, rd),
            plz: GetStringOrNull(plz, rd)
        );
        personenCache[id.Value] = pers;
        return pers;
    }
}
#pragma warning restore CA1416
