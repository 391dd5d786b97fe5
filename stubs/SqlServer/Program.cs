// Ersatz (stubs/) für SQL Server, als Konsolenprogramm:
// dotnet run --project stubs/SqlServer -- <port> <sqlite-datei> <sql-skripte...>
// Die Skripte laufen nur, wenn die SQLite-Datei neu angelegt wird.
using SqlServerErsatz;

if (args.Length < 2)
{
    Console.Error.WriteLine("Aufruf: SqlServer <port> <sqlite-datei> [sql-skripte...]");
    return 1;
}
bool neu = !File.Exists(args[1]);
using var server = new TdsServer(args[1], int.Parse(args[0]));
if (neu)
{
    foreach (var skript in args.Skip(2)) server.FuehreSkriptAus(skript);
}
server.Start();
Console.WriteLine($"SQL-Server-Ersatz hört auf 127.0.0.1,{server.Port} (SQLite: {args[1]})");
await Task.Delay(Timeout.Infinite);
return 0;
