/*
 * Checks the fake repositories that serve built-in sample data: how many companies, agencies and
 * contracts they return, sample contents and how agency numbers come back. It also checks that the
 * contracts repository uses a passed array instead of its samples.
 */
using Erkennung.Gesellschaften;
using Erkennung.Vertraege;

namespace Erkennung.Tests;

public class FakeRepositoryTests
{
    [Fact]
    public void FakeGesellschaften_LadenBeimZugriff()
    {
        // No load call comes before Count, so the test expects the data to be loaded on first
        // access.
        var repo = new FakeGesellschaftenRepository();
        Assert.Equal(16, repo.Count);
        Assert.Equal("AllianzVersicherungsAG", repo[0].Name);
        Assert.Null(repo.Vorhandene[3].Agenturnummern);
        // Doppelte Nummer bleibt, unerlaubte Zeichen fallen weg.
        Assert.Equal(["1103806", "304900627", "302300123", "Luftfahrt9303210", "304902149", "302300123", "32300670"], repo[0].Agenturnummern!);
    }

    [Fact]
    public void FakeAgenturen_AlleLaden()
    {
        var agenturen = new FakeAgenturenRepository().AlleLaden().ToList();
        Assert.Equal(7, agenturen.Count);
        Assert.Equal(2, agenturen.Count(a => a.Gesellschaft == 678m));
    }

    [Fact]
    public void FakeVertraege_BeispieldatenOderUebergebene()
    {
        var repo = new FakeVertraegeRepository();
        Assert.Equal(17, repo.Count);
        Assert.Equal(5, repo.Vorhandene.OfType<VpVertrag>().Count());
        Assert.Equal("22", repo[3].VN!.Postleitzahl);
        // Only the first and last of the eight constructor arguments are set. The passed instance
        // itself must come back, as Assert.Same checks.
        Vertrag[] eigene = [new("X1", null, null, null, null, null, null, 1)];
        var eigenesRepo = new FakeVertraegeRepository(eigene);
        Assert.Single(eigenesRepo.Vorhandene);
        Assert.Same(eigene[0], eigenesRepo[0]);
    }
}
