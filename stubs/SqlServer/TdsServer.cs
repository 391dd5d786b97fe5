// Ersatz (stubs/) für SQL Server: ein TCP-Listener auf Loopback, der den Teil von TDS 7.4 spricht, den
// Microsoft.Data.SqlClient für die Aufrufe der Repositories braucht (PRELOGIN ohne Verschlüsselung, LOGIN7,
// SQL-Batch, RPC sp_executesql), und jede Anweisung an SQLite (Microsoft.Data.Sqlite) weiterreicht.
// Geschrieben nach der öffentlichen Protokollbeschreibung MS-TDS. Kein TLS, keine Transaktionen, kein PLP.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerErsatz;

public sealed class TdsServer : IDisposable
{
    /// <summary>Format, in dem Datumswerte in SQLite stehen (vergleichbar als Text).</summary>
    const string Datumsformat = "yyyy-MM-dd'T'HH:mm:ss.fff";

    static readonly byte[] Kollation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    const byte NVarChar = 0xE7, IntN = 0x26, NumericN = 0x6C, DecimalN = 0x6A, DateTimeN = 0x6F;
    const int Paketgroesse = 4096;

    readonly string sqliteVerbindung;
    readonly TcpListener listener;

    public TdsServer(string sqliteDatei, int port = 0)
    {
        sqliteVerbindung = new SqliteConnectionStringBuilder { DataSource = sqliteDatei, Pooling = false }.ToString();
        listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>Verbindungszeichenfolge für SqlClient zu diesem Ersatz.</summary>
    public string Verbindungszeichenfolge => $"Server=127.0.0.1,{Port};Encrypt=false";

    public void Start()
    {
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Bediene(client));
            }
        });
    }

    public void Dispose() => listener.Stop();

    /// <summary>Führt ein SQL-Skript direkt in SQLite aus (Schema, Beispieldaten).</summary>
    public void FuehreSkriptAus(string datei)
    {
        using var verbindung = Oeffne();
        using var cmd = verbindung.CreateCommand();
        cmd.CommandText = File.ReadAllText(datei);
        cmd.ExecuteNonQuery();
    }

    SqliteConnection Oeffne()
    {
        var verbindung = new SqliteConnection(sqliteVerbindung);
        verbindung.Open();
        // Wie bei SQL Server einmal je Anweisung ausgewertet.
        verbindung.CreateFunction("GETDATE", () => DateTime.Now.ToString(Datumsformat, CultureInfo.InvariantCulture), isDeterministic: true);
        return verbindung;
    }

    void Bediene(TcpClient client)
    {
        using var _ = client;
        using var sqlite = Oeffne();
        var strom = client.GetStream();
        try
        {
            while (LeseNachricht(strom) is (byte typ, byte[] daten))
            {
                // Other message types, such as an attention request, get no reply here, whereas
                // SQL Server acknowledges an attention with a DONE token.
                switch (typ)
                {
                    case 0x12: Sende(strom, PreloginAntwort()); break;
                    // Every LOGIN7 is answered with success without checking user or password,
                    // unlike SQL Server, which authenticates the login.
                    case 0x10: Sende(strom, LoginAntwort()); break;
                    case 0x01: Sende(strom, Ausfuehren(sqlite, Encoding.Unicode.GetString(daten.AsSpan(BitConverter.ToInt32(daten, 0))), [])); break;
                    case 0x03: Sende(strom, Rpc(sqlite, daten)); break;
                }
            }
        }
        catch (IOException) { }
    }

    // ─── Pakete ─────────────────────────────────────────────

    static (byte, byte[])? LeseNachricht(Stream strom)
    {
        var nachricht = new MemoryStream();
        var kopf = new byte[8];
        while (true)
        {
            if (!LeseGenau(strom, kopf)) return null;
            var teil = new byte[((kopf[2] << 8) | kopf[3]) - 8];
            if (!LeseGenau(strom, teil)) return null;
            nachricht.Write(teil);
            if ((kopf[1] & 0x01) != 0) return (kopf[0], nachricht.ToArray());
        }
    }

    static bool LeseGenau(Stream strom, byte[] puffer)
    {
        try
        {
            strom.ReadExactly(puffer);
            return true;
        }
        catch (EndOfStreamException) { return false; }
    }

    static void Sende(Stream strom, byte[] daten)
    {
        int pos = 0;
        byte nummer = 1;
        do
        {
            int n = Math.Min(Paketgroesse - 8, daten.Length - pos);
            bool letztes = pos + n >= daten.Length;
            // Kopf und Inhalt in einem Schreibvorgang, sonst hält Nagle den Inhalt bis zur Bestätigung zurück.
            strom.Write([0x04, (byte)(letztes ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, nummer++, 0, .. daten.AsSpan(pos, n)]);
            pos += n;
        } while (pos < daten.Length);
        strom.Flush();
    }

    // ─── Anmeldung ──────────────────────────────────────────

    static byte[] PreloginAntwort()
    {
        // Optionen: VERSION (6 Bytes), ENCRYPTION = 2 (nicht unterstützt), INSTOPT, THREADID (leer), MARS = 0.
        (byte option, byte[] wert)[] optionen = [(0, [15, 0, 0x07, 0xD0, 0, 0]), (1, [2]), (2, [0]), (3, []), (4, [0])];
        var antwort = new List<byte>();
        int offset = optionen.Length * 5 + 1;
        foreach (var (option, wert) in optionen)
        {
            antwort.AddRange([option, (byte)(offset >> 8), (byte)offset, 0, (byte)wert.Length]);
            offset += wert.Length;
        }
        antwort.Add(0xFF);
        foreach (var (_, wert) in optionen) antwort.AddRange(wert);
        return [.. antwort];
    }

    static byte[] LoginAntwort()
    {
        var w = new Schreiber();
        // ENVCHANGE 7: SQL-Kollation, ohne sie scheitert jeder RPC mit Zeichenkettenparameter im Client.
        w.Byte(0xE3); w.UShort(8); w.Byte(7); w.Byte(5); w.Bytes(Kollation); w.Byte(0);
        // LOGINACK: Schnittstelle 1, TDS 7.4, Programmname, Programmversion.
        const string programm = "SqlServerErsatz";
        w.Byte(0xAD); w.UShort((ushort)(1 + 4 + 1 + programm.Length * 2 + 4));
        w.Byte(1); w.Bytes([0x74, 0x00, 0x00, 0x04]); w.BVarChar(programm); w.Bytes([15, 0, 0x07, 0xD0]);
        w.Done(0, 0);
        return w.ToArray();
    }

    // ─── RPC ────────────────────────────────────────────────

    byte[] Rpc(SqliteConnection sqlite, byte[] daten)
    {
        var l = new Leser(daten, BitConverter.ToInt32(daten, 0));
        try
        {
            // SQL Server also accepts RPCs by procedure name and other procedure IDs; here
            // anything but the ID form with ID 10 is answered with an error.
            if (l.UShort() != 0xFFFF || l.UShort() != 10) throw new NotSupportedException("Nur sp_executesql wird unterstützt.");
            l.UShort();
            var parameter = new List<(string, object?)>();
            while (!l.Ende)
            {
                string name = l.Text(l.Byte());
                l.Byte();
                parameter.Add((name, l.Wert()));
            }
            // @stmt und @params kommen unbenannt zuerst, dann die benannten Parameter.
            return Ausfuehren(sqlite, (string)parameter[0].Item2!, parameter.Skip(2));
        }
        catch (Exception e) when (e is NotSupportedException or InvalidCastException or ArgumentException)
        {
            return Fehler(e.Message);
        }
    }

    sealed class Leser(byte[] daten, int pos)
    {
        public bool Ende => pos >= daten.Length;
        public byte Byte() => daten[pos++];
        public ushort UShort() { pos += 2; return BitConverter.ToUInt16(daten, pos - 2); }
        public byte[] Bytes(int n) { pos += n; return daten[(pos - n)..pos]; }
        public string Text(int zeichen) => Encoding.Unicode.GetString(Bytes(zeichen * 2));

        public object? Wert()
        {
            byte typ = Byte();
            switch (typ)
            {
                case NVarChar:
                    UShort(); Bytes(5);
                    int laenge = UShort();
                    return laenge == 0xFFFF ? null : Encoding.Unicode.GetString(Bytes(laenge));
                case IntN:
                    Byte();
                    var ganz = Bytes(Byte());
                    return ganz.Length switch { 0 => null, 1 => ganz[0], 2 => BitConverter.ToInt16(ganz), 4 => BitConverter.ToInt32(ganz), _ => BitConverter.ToInt64(ganz) };
                case NumericN or DecimalN:
                    Byte(); Byte();
                    byte scale = Byte();
                    var zahl = Bytes(Byte());
                    if (zahl.Length == 0) return null;
                    var betrag = (decimal)new BigInteger(zahl.AsSpan(1), isUnsigned: true) / (decimal)Math.Pow(10, scale);
                    return zahl[0] == 1 ? betrag : -betrag;
                case DateTimeN:
                    Byte();
                    var datum = Bytes(Byte());
                    if (datum.Length == 0) return null;
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(datum)).AddTicks(BitConverter.ToUInt32(datum, 4) * TimeSpan.TicksPerSecond / 300);
                default:
                    throw new NotSupportedException($"Parametertyp 0x{typ:X2} wird nicht unterstützt.");
            }
        }
    }

    // ─── Ausführung ─────────────────────────────────────────

    static readonly Regex Top = new(@"^(\s*SELECT\s+)TOP\s+(\d+)\s", RegexOptions.IgnoreCase);

    static byte[] Ausfuehren(SqliteConnection sqlite, string sql, IEnumerable<(string Name, object? Wert)> parameter)
    {
        // SELECT TOP n wird zu einem angehängten LIMIT n (auf eigener Zeile, da die Anfrage mit einem Kommentar enden kann).
        var top = Top.Match(sql);
        // Only a leading SELECT TOP with literal digits is rewritten; TOP (@n), TOP in a subquery
        // and other SQL Server syntax reach SQLite unchanged and give a SQLite error instead of
        // running as on SQL Server.
        if (top.Success) sql = Top.Replace(sql, "$1") + "\nLIMIT " + top.Groups[2].Value;
        var w = new Schreiber();
        try
        {
            using var cmd = sqlite.CreateCommand();
            cmd.CommandText = sql;
            foreach (var (name, wert) in parameter)
            {
                cmd.Parameters.AddWithValue(name, wert switch
                {
                    null => DBNull.Value,
                    DateTime d => d.ToString(Datumsformat, CultureInfo.InvariantCulture),
                    _ => wert
                });
            }
            using var reader = cmd.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0) continue;
                var zeilen = new List<object?[]>();
                while (reader.Read())
                {
                    var zeile = new object?[reader.FieldCount];
                    for (int i = 0; i < zeile.Length; i++) zeile[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    zeilen.Add(zeile);
                }
                var spalten = Enumerable.Range(0, reader.FieldCount).Select(i => Spalte.Aus(reader, i, zeilen)).ToArray();
                w.Metadaten(spalten);
                foreach (var zeile in zeilen) w.Zeile(spalten, zeile);
                w.Done(0x11, zeilen.Count);
            } while (reader.NextResult());
            w.Done(reader.RecordsAffected >= 0 ? (ushort)0x10 : (ushort)0, Math.Max(reader.RecordsAffected, 0));
            return w.ToArray();
        }
        catch (Exception e) when (e is SqliteException or FormatException or InvalidCastException or OverflowException)
        {
            return Fehler(e.Message);
        }
    }

    static byte[] Fehler(string meldung)
    {
        // ERROR: Nummer, Status, Klasse 16, Meldung, Servername, Prozedur, Zeile; dann DONE mit Fehlerbit.
        var w = new Schreiber();
        w.Byte(0xAA); w.UShort((ushort)(4 + 1 + 1 + 2 + meldung.Length * 2 + 1 + 1 + 4));
        w.Int(50000); w.Byte(1); w.Byte(16);
        w.UShort((ushort)meldung.Length); w.Bytes(Encoding.Unicode.GetBytes(meldung));
        w.BVarChar(""); w.BVarChar(""); w.Int(1);
        w.Done(0x02, 0);
        return w.ToArray();
    }

    /// <summary>Eine Ergebnisspalte mit ihrem TDS-Typ: nach dem deklarierten Typ, sonst nach den Werten (Text im Datumsformat, etwa GETDATE(), als datetime).</summary>
    sealed record Spalte(string Name, byte Typ, byte Scale)
    {
        public static Spalte Aus(SqliteDataReader reader, int i, List<object?[]> zeilen)
        {
            var werte = zeilen.Select(z => z[i]).Where(v => v is not null).ToList();
            string deklariert = (Deklariert(reader, i) ?? "").ToUpperInvariant();
            byte typ = deklariert switch
            {
                _ when deklariert.Contains("NUM") || deklariert.Contains("DEC") => NumericN,
                _ when deklariert.Contains("DATE") || deklariert.Contains("TIME") => DateTimeN,
                _ when deklariert.Contains("CHAR") || deklariert.Contains("TEXT") => NVarChar,
                _ when deklariert.Contains("INT") => IntN,
                _ => werte.FirstOrDefault() switch
                {
                    long => IntN,
                    double => NumericN,
                    string t when DateTime.TryParseExact(t, Datumsformat, CultureInfo.InvariantCulture, DateTimeStyles.None, out _) => DateTimeN,
                    _ => NVarChar
                }
            };
            byte scale = typ == NumericN ? werte.Select(v => (byte)Zahl(v!).Scale).DefaultIfEmpty((byte)0).Max() : (byte)0;
            return new Spalte(reader.GetName(i), typ, scale);
        }

        static string? Deklariert(SqliteDataReader reader, int i)
        {
            // Nur der deklarierte Typ der Tabellenspalte zählt; ohne ihn nennt Sqlite den Typ des Werts.
            string name = reader.GetDataTypeName(i);
            return name is "INTEGER" or "REAL" or "TEXT" or "BLOB" ? null : name;
        }
    }

    static decimal Zahl(object wert) => Convert.ToDecimal(wert, CultureInfo.InvariantCulture);

    /// <summary>Schreibt Tokens little-endian.</summary>
    sealed class Schreiber
    {
        readonly MemoryStream puffer = new();
        public void Byte(byte b) => puffer.WriteByte(b);
        public void Bytes(ReadOnlySpan<byte> b) => puffer.Write(b);
        public void UShort(ushort u) => Bytes(BitConverter.GetBytes(u));
        public void Int(int i) => Bytes(BitConverter.GetBytes(i));
        public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public byte[] ToArray() => puffer.ToArray();

        public void Done(ushort status, long anzahl)
        {
            Byte(0xFD); UShort(status); UShort(0xC1); Bytes(BitConverter.GetBytes(anzahl));
        }

        public void Metadaten(Spalte[] spalten)
        {
            Byte(0x81); UShort((ushort)spalten.Length);
            foreach (var s in spalten)
            {
                Int(0); UShort(0x0001); Byte(s.Typ);
                switch (s.Typ)
                {
                    // Every text column is announced with a maximum of 8000 bytes, regardless of
                    // its declared length, which SQL Server would report.
                    case NVarChar: UShort(8000); Bytes(Kollation); break;
                    // Numeric columns always report precision 38 and the largest scale found among
                    // the values, where SQL Server reports the declared precision and scale.
                    case NumericN: Byte(17); Byte(38); Byte(s.Scale); break;
                    case IntN: Byte(4); break;
                    case DateTimeN: Byte(8); break;
                }
                BVarChar(s.Name);
            }
        }

        public void Zeile(Spalte[] spalten, object?[] werte)
        {
            Byte(0xD1);
            for (int i = 0; i < spalten.Length; i++)
            {
                object? wert = werte[i];
                switch (spalten[i].Typ)
                {
                    case NVarChar when wert is null: UShort(0xFFFF); break;
                    case NVarChar:
                        var text = Encoding.Unicode.GetBytes(Convert.ToString(wert, CultureInfo.InvariantCulture)!);
                        UShort((ushort)text.Length); Bytes(text);
                        break;
                    case NumericN when wert is null: Byte(0); break;
                    case NumericN:
                        decimal zahl = Zahl(wert) * (decimal)Math.Pow(10, spalten[i].Scale);
                        var betrag = new byte[16];
                        new BigInteger(Math.Abs(decimal.Round(zahl))).TryWriteBytes(betrag, out _, isUnsigned: true);
                        Byte(17); Byte(zahl < 0 ? (byte)0 : (byte)1); Bytes(betrag);
                        break;
                    case IntN when wert is null: Byte(0); break;
                    // Integer columns are always announced and sent as 4-byte int, where SQL
                    // Server sends bigint columns with 8 bytes.
                    case IntN: Byte(4); Int(Convert.ToInt32(wert, CultureInfo.InvariantCulture)); break;
                    case DateTimeN when wert is null: Byte(0); break;
                    case DateTimeN:
                        var datum = wert is DateTime d ? d : DateTime.Parse(Convert.ToString(wert, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture);
                        Byte(8); Int((datum.Date - new DateTime(1900, 1, 1)).Days);
                        Bytes(BitConverter.GetBytes((uint)Math.Round(datum.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond)));
                        break;
                }
            }
        }
    }
}
