// Beispiel: ohne Argument die Fake-Repositories, mit Verbindungszeichenfolge (und Mandanten-IDs dahinter) die SQL-Repositories.
using Erkennung.Db;
using Erkennung.Gesellschaften;
using Erkennung.Vertraege;

// The SQL branch passes one connection factory and this agency repository to both the company and
// the contract repositories.
IAgenturenRepository agenturen;
GesellschaftenRepository gesellschaften;
VertraegeRepository vertraege;
SqlVertraegeRepository? sqlVertraege = null;
if (args.Length == 0)
{
    agenturen = new FakeAgenturenRepository();
    gesellschaften = new FakeGesellschaftenRepository();
    vertraege = new FakeVertraegeRepository();
}
else
{
    var factory = new SqlConnectionFactory(args[0]);
    agenturen = new SqlAgenturenRepository(factory);
    gesellschaften = new SqlGesellschaftenRepository(agenturen, factory);
    // Every argument after the connection string goes through decimal.Parse with the current
    // culture, so a non-numeric ID throws before anything is printed; sqlVertraege keeps the SQL
    // repository so that only in SQL mode the tenant groups are printed at the end.
    vertraege = sqlVertraege = new SqlVertraegeRepository(agenturen, factory, false, Console.WriteLine, args.Skip(1).Select(decimal.Parse).ToArray());
}

Console.WriteLine($"Agenturen: {agenturen.AlleLaden().Count()}");
// Companies are loaded asynchronously here before Vorhandene is read.
await gesellschaften.AlleLaden();
Console.WriteLine("Gesellschaften:");
foreach (var g in gesellschaften.Vorhandene) Console.WriteLine("  " + g);
Console.WriteLine("Verträge:");
foreach (var v in vertraege.Vorhandene) Console.WriteLine("  " + v);

Console.WriteLine("Nächster Vertrag (normierte Distanz):");
(Vertrag, Vertrag, double)? naechstesPaar = null;
foreach (var v in vertraege.Vorhandene)
{
    // For each contract, the other contracts are compared by normalized distance (second argument
    // true), and the one with the smallest value is taken.
    var (anderer, distanz) = vertraege.Vorhandene.Where(w => w != v).Select(w => (w, v.Distance(w, true))).MinBy(p => p.Item2);
    if (anderer is null) continue;
    Console.WriteLine($"  {v}  ->  {anderer}  ({distanz:0.00})");
    // Strict less-than keeps the first pair found when two pairs tie, so the explanation below is
    // for the overall closest pair.
    if (naechstesPaar is null || distanz < naechstesPaar.Value.Item3) naechstesPaar = (v, anderer, distanz);
}
if (naechstesPaar is var (a, b, _))
{
    Console.WriteLine($"Erklärung für {a} / {b}:");
    Console.WriteLine(a.Erklaere(b));
}
if (sqlVertraege is not null)
{
    foreach (var gruppe in sqlVertraege.GetMandantenGruppen()) Console.WriteLine("Mandantengruppe: " + string.Join(", ", gruppe));
}
