/*
 * Runs the SQL-backed repositories against a fresh server per test and checks what they read. This
 * covers agencies, companies with cleaned agency numbers, contracts with VP parts, Mandanten
 * filters, the 1500 limit with progress messages, the Neueste refresh window and Mandanten groups.
 * Bestand sets up two companies, two people and three contracts used by most tests.
 * ZurueckDatieren moves private timestamps back by reflection, so an interval counts as elapsed.
 */
using System.Reflection;
using Erkennung.Db;
using Erkennung.Gesellschaften;
using Erkennung.Vertraege;
using Microsoft.Data.SqlClient;

namespace Erkennung.Tests;

public class SqlRepositoryTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets its own server, which Dispose
    /// removes.
    /// </summary>
    readonly SqlErsatz db = new();

    public void Dispose() => db.Dispose();

    void Bestand()
    {
        db.Gesellschaft(1, "Stuttgarter", "72.00106189", "  ", "");
        db.Gesellschaft(2, "Allianz", "1103806", "30/230/0123");
        db.Person(10, "Jonas", "Hartmann", new DateTime(1977, 5, 28), "22087");
        db.Person(11, "Tom", "Schmidt", new DateTime(2002, 7, 22), "20095");
        db.Vertrag(1, "1234567890", 2, 1, 10);
        db.Vertrag(2, "111.505-2221284", 1, 3, 10);
        // Contract 3 has person 10 as VN and person 11 as VP, so it loads as VpVertrag.
        db.Vertrag(3, "VP-123-321", 2, 1, 10, null, 11);
    }

    [Fact]
    public void Agenturen_OhneLeereNummern()
    {
        Bestand();
        var agenturen = new SqlAgenturenRepository(db.Factory).AlleLaden().ToList();
        // The blank agency numbers are dropped, but punctuation stays here. Only the company and
        // contract views show the numbers without it.
        Assert.Equal([new Agentur("72.00106189", 1), new Agentur("1103806", 2), new Agentur("30/230/0123", 2)], agenturen);
    }

    [Fact]
    public void FehlerDerDatenbank_KommtAlsSqlException()
    {
        db.Ausfuehren("DROP TABLE Agenturen");
        var fehler = Assert.Throws<SqlException>(() => new SqlAgenturenRepository(db.Factory).AlleLaden().ToList());
        Assert.Contains("no such table: Agenturen", fehler.Message);
    }

    [Fact]
    public async Task Gesellschaften_NachNameMitAgenturnummern()
    {
        Bestand();
        db.Gesellschaft(3, "Gothaer");
        var repo = new SqlGesellschaftenRepository(new SqlAgenturenRepository(db.Factory), db.Factory);
        await repo.AlleLaden();
        Assert.Equal(["Allianz", "Gothaer", "Stuttgarter"], repo.Vorhandene.Select(g => g.Name));
        Assert.Equal(2m, repo[0].ID);
        Assert.Equal("B2", repo[0].Bafin);
        // "30/230/0123" comes back without slashes. Gothaer has no agencies and gets an empty
        // array, not null.
        Assert.Equal(["1103806", "302300123"], repo[0].Agenturnummern!);
        Assert.Empty(repo[1].Agenturnummern!);

        // Ohne await lädt der erste Zugriff vollständig, ohne das Zertifikat blind zu vertrauen.
        Assert.Equal(3, new SqlGesellschaftenRepository(new SqlAgenturenRepository(db.Factory), db.Factory).Count);
        Assert.False(new SqlConnectionStringBuilder(((ISqlConnectionFactory)db.Factory).CreateConnection().ConnectionString).TrustServerCertificate);
    }

    [Fact]
    public void Vertraege_NeuesteZuerst_VpVertragMitVp_Fortschritt()
    {
        Bestand();
        var meldungen = new List<string>();
        var repo = new SqlVertraegeRepository(new SqlAgenturenRepository(db.Factory), db.Factory, false, meldungen.Add);
        Assert.Equal([3m, 2m, 1m], repo.Vorhandene.Select(v => v.ID!.Value));
        var vp = Assert.IsType<VpVertrag>(repo[0]);
        Assert.Equal("Schmidt", vp.VP.Nachname);
        Assert.Equal("20095", vp.VP.Postleitzahl);
        Assert.Equal("Jonas", vp.VN!.Vorname);
        Assert.Equal(new DateTime(2020, 1, 4), vp.Beginn);
        Assert.Equal("RLV", vp.Sparte);
        Assert.Equal("Vorsorge", vp.Gruppe);
        Assert.IsNotType<VpVertrag>(repo[1]);
        // Contract 2 belongs to company 1, whose only non-blank agency number loses its dot.
        Assert.Equal(["7200106189"], ((LGesellschaft)repo[1].Gesellschaft!).Agenturnummern!);
        Assert.Equal(3m, repo[1].Mandant);
        Assert.Single(meldungen);
        Assert.StartsWith("Geladen: ", meldungen[0]);
        Assert.Contains("(1/3), Rest: ", meldungen[0]);
    }

    [Fact]
    public void Vertraege_NurDieGegebenenMandanten()
    {
        Bestand();
        // Mandanten 3 and 2 are passed. Only contract 2 has Mandant 3, and none has Mandant 2.
        var repo = new SqlVertraegeRepository(new SqlAgenturenRepository(db.Factory), db.Factory, false, null, 3, 2);
        Assert.Equal([2m], repo.Vorhandene.Select(v => v.ID!.Value));
    }

    [Fact]
    public void Vertraege_Top1500NurMitLimit()
    {
        db.Gesellschaft(1, "Allianz");
        // The ids run from 1 to 1501. The limited repository starts with 1501, so id 1 falls away.
        db.Vertraege(1501, 1);
        var meldungen = new List<string>();
        var begrenzt = new SqlVertraegeRepository(new SqlAgenturenRepository(db.Factory), db.Factory, true, meldungen.Add);
        Assert.Equal(1500, begrenzt.Count);
        Assert.Equal(1501m, begrenzt[0].ID);
        // The messages fit one per 100 rows starting at row 1. Rows 1, 101 and so on up to 1401
        // give 15 messages, the second at row 101.
        Assert.Equal(15, meldungen.Count);
        Assert.Contains("(101/1500)", meldungen[1]);
        Assert.Equal(1501, new SqlVertraegeRepository(new SqlAgenturenRepository(db.Factory), db.Factory, false).Count);
    }

    /// <summary>
    /// The field is looked up by name. If LetzteAbfrage or LatestUpdate is renamed, GetField
    /// returns null and SetValue throws.
    /// </summary>
    static void ZurueckDatieren(SqlVertraegeRepository repo, string feld = "LetzteAbfrage") =>
        typeof(SqlVertraegeRepository).GetField(feld, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(repo, DateTime.Now.AddMinutes(-10));

    [Fact]
    public void Neueste_NachDemIntervallNurGeaenderteJeEinmal()
    {
        Bestand();
        db.Person(12, "Anna", "Krause", new DateTime(1985, 11, 4), "22305");
        var repo = new SqlVertraegeRepository(new SqlAgenturenRepository(db.Factory), db.Factory, false);
        db.Vertrag(4, "995987-662", 1, 1, 10, DateTime.Now);
        db.Vertrag(5, "VP-Signal-445", 2, 2, 12, DateTime.Now, 11, 12);
        // Right after construction the interval has not passed, so contracts 4 and 5 stay hidden.
        Assert.Empty(repo.Neueste);

        ZurueckDatieren(repo, "LatestUpdate");
        ZurueckDatieren(repo);
        var neueste = repo.Neueste;
        Assert.Equal([4m, 5m], neueste.Select(v => v.ID!.Value).Order().ToArray());
        // Contract 5 has two VPs yet must appear once, and its VN comes from person 12.
        var vp = Assert.IsType<VpVertrag>(neueste.Single(v => v.ID == 5));
        Assert.Equal(2m, vp.Mandant);
        Assert.Equal("Krause", vp.VN!.Nachname);
        Assert.Equal(["7200106189"], neueste.Single(v => v.ID == 4).Gesellschaft!.Agenturnummern!);
        Assert.Equal(["1103806", "302300123"], vp.Gesellschaft!.Agenturnummern!);

        // Innerhalb des Intervalls bleibt die Liste, wie sie ist.
        db.Vertrag(6, "P6", 1, 1, 10, DateTime.Now);
        Assert.Equal(2, repo.Neueste.Count);
    }

    [Fact]
    public void Neueste_NurGegebeneMandanten_MitPolicenummer_AuchMitFruehererZeit()
    {
        Bestand();
        var repo = new SqlVertraegeRepository(new SqlAgenturenRepository(db.Factory), db.Factory, false, null, 1, 2);
        ZurueckDatieren(repo, "LatestUpdate");
        ZurueckDatieren(repo);
        // The Bestand contracts were updated an hour ago, before the backdated time, so nothing
        // counts as new.
        Assert.Empty(repo.Neueste);

        // Vertrag 4 wurde vor dem Ende der letzten Abfrage geändert, aber erst danach sichtbar.
        db.Vertrag(4, "P4", 1, 1, 10, DateTime.Now.AddMinutes(-1));
        // Contract 5 has Mandant 3, which is outside the filter, and contract 6 has no
        // Policenummer. Both are expected to be left out.
        db.Vertrag(5, "P5", 1, 3, 10, DateTime.Now);
        db.Ausfuehren("INSERT INTO Vertraege (ID, Gesellschaften, Mandanten, Updatedatum) VALUES (6, 1, 1, @p0)", DateTime.Now);
        ZurueckDatieren(repo);
        Assert.Equal([4m], repo.Neueste.Select(v => v.ID!.Value));
    }

    [Fact]
    public void MandantenGruppen_EigenerUndFuerVertriebAlleNichtExternen()
    {
        var repo = new SqlVertraegeRepository(new FakeAgenturenRepository(), db.Factory, false);
        // FakeAgenturenRepository suffices here, since the groups come from the seeded Mandanten:
        // 1 Vertrieb, 2 Intern and 3 Extern. Each Mandant forms its own group, and Vertrieb adds
        // the non-Extern Mandant 2.
        Assert.Equal([[1m, 2m], [2m], [3m]], repo.GetMandantenGruppen().Select(g => g.ToArray()));
    }
}
