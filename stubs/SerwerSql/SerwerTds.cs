// Stand-in serwera SQL Server: nasłuch TDS 7.4 na pętli zwrotnej dla Microsoft.Data.SqlClient (PRELOGIN bez
// szyfrowania, LOGIN7 z loginem SQL, wsad SQL, RPC sp_executesql, ATTENTION, błędy jako ERROR). Polecenia przepisuje
// TlumaczTsql, wykonuje je PostgreSQL (Npgsql), a wyniki wracają kolumnami typów SQL Servera.
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Npgsql;

namespace SerwerSql;

public sealed class SerwerTds : IDisposable
{
    private readonly TcpListener _nasluch;
    internal readonly string Pg, Uzytkownik, Haslo;

    public int Port => ((IPEndPoint)_nasluch.LocalEndpoint).Port;

    /// <summary>Port 0 = dowolny wolny. <paramref name="pg"/> to połączenie Npgsql; bazę wybiera login klienta.</summary>
    public SerwerTds(int port, string pg, string uzytkownik, string haslo)
    {
        Pg = pg; Uzytkownik = uzytkownik; Haslo = haslo;
        // Binds to the loopback address only, so unlike SQL Server no other computer can connect,
        // whatever port is given.
        _nasluch = new TcpListener(IPAddress.Loopback, port);
        _nasluch.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient k;
                try { k = await _nasluch.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(() => new Sesja(this, k).Obsluz());
            }
        });
    }

    public void Dispose() => _nasluch.Stop();
}

internal sealed class Sesja(SerwerTds serwer, TcpClient klient)
{
    private const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    private readonly NetworkStream _s = klient.GetStream();
    private readonly object _zapis = new();
    private NpgsqlConnection _pg;
    private CancellationTokenSource _cts;
    private bool _przerwano;
    private int _rozmiarPakietu = 4096;

    public async Task Obsluz()
    {
        try
        {
            while (true)
            {
                var (typ, dane) = await Czytaj();
                if (dane == null) break;
                if (typ == 0x12) Wyslij(Prelogin());
                else if (typ == 0x10) { if (!await Loguj(dane)) break; }
                else if (typ == 0x06) Przerwij();
                else if (typ == 0x01 || typ == 0x03) Uruchom(typ == 0x03, dane);
                else Wyslij(Blad(new Tokeny(), 50000, 16, "Nieobsługiwany pakiet TDS " + typ).Koniec(Done, 2, 0));
            }
        }
        catch (IOException) { }
        finally { _pg?.Dispose(); klient.Dispose(); }
    }

    private async Task<(int, byte[])> Czytaj()
    {
        var wynik = new MemoryStream();
        var nagl = new byte[8];
        while (true)
        {
            if (!await CzytajDokladnie(nagl)) return (0, null);
            var tresc = new byte[(nagl[2] << 8 | nagl[3]) - 8];
            if (!await CzytajDokladnie(tresc)) return (0, null);
            wynik.Write(tresc);
            if ((nagl[1] & 1) != 0) return (nagl[0], wynik.ToArray());
        }
    }

    private async Task<bool> CzytajDokladnie(byte[] b)
    {
        for (int n = 0, r; n < b.Length; n += r)
            if ((r = await _s.ReadAsync(b.AsMemory(n))) == 0) return false;
        return true;
    }

    private void Wyslij(Tokeny t) { lock (_zapis) WyslijPakiety(t.ToArray()); }

    private void WyslijPakiety(byte[] dane)
    {
        int max = _rozmiarPakietu - 8;
        byte id = 1;
        for (int p = 0; p < dane.Length || p == 0; p += max)
        {
            int n = Math.Min(max, dane.Length - p);
            var pak = new byte[n + 8];
            pak[0] = 0x04; pak[1] = (byte)(p + n >= dane.Length ? 1 : 0);
            pak[2] = (byte)((n + 8) >> 8); pak[3] = (byte)(n + 8); pak[6] = id++;
            Array.Copy(dane, p, pak, 8, n);
            _s.Write(pak);
            if (n == 0) break;
        }
    }

    private static Tokeny Prelogin()
    {
        // VERSION 16.0.1000, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT, MARS wyłączone.
        var t = new Tokeny();
        byte[][] opcje = [[16, 0, 0x03, 0xE8, 0, 0], [2], [0], [0]];
        byte[] kody = [0, 1, 2, 4];
        int poz = opcje.Length * 5 + 1;
        for (int i = 0; i < opcje.Length; i++)
        {
            t.B(kody[i]).B((byte)(poz >> 8)).B((byte)poz).B(0).B((byte)opcje[i].Length);
            poz += opcje[i].Length;
        }
        t.B(0xFF);
        foreach (var o in opcje) t.Bajty(o);
        return t;
    }

    private async Task<bool> Loguj(byte[] d)
    {
        string Pole(int przes) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, przes), BitConverter.ToUInt16(d, przes + 2) * 2);
        _rozmiarPakietu = Math.Clamp(BitConverter.ToInt32(d, 8), 512, 32767);
        string uzytkownik = Pole(40), baza = Pole(68);
        // Hasło LOGIN7: każdy bajt z zamienionymi połówkami i XOR 0xA5 — odwrócenie.
        var h = d.AsSpan(BitConverter.ToUInt16(d, 44), BitConverter.ToUInt16(d, 46) * 2).ToArray();
        for (int i = 0; i < h.Length; i++) { int b = h[i] ^ 0xA5; h[i] = (byte)((b << 4 | b >> 4) & 0xFF); }
        var t = new Tokeny();
        // Only the one login passed to the constructor is accepted, its name compared without
        // regard to case; SQL Server checks its own set of logins.
        if (!string.Equals(uzytkownik, serwer.Uzytkownik, StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(h) != serwer.Haslo)
        {
            Wyslij(Blad(t, 18456, 14, $"Login failed for user '{uzytkownik}'.").Koniec(Done, 2, 0));
            return false;
        }
        var pg = new NpgsqlConnectionStringBuilder(serwer.Pg) { SearchPath = "tsql, pg_catalog, public" };
        // An empty database in the login keeps the database named in the PostgreSQL connection
        // string, where SQL Server would use the login's default database.
        if (baza != "") pg.Database = baza;
        try
        {
            _pg = new NpgsqlConnection(pg.ConnectionString);
            await _pg.OpenAsync();
        }
        catch (Exception ex) when (ex is PostgresException || ex is NpgsqlException)
        {
            Wyslij(Blad(t, 4060, 11, $"Cannot open database \"{pg.Database}\" requested by the login. The login failed.").Koniec(Done, 2, 0));
            return false;
        }
        t.Zmiana(1, pg.Database, "master").Zmiana(2, "us_english", "")
         .Zmiana(4, _rozmiarPakietu.ToString(), "4096");
        t.B(0xE3).U16(8).B(7).B(5).Bajty(Tokeny.Collation).B(0);
        var nazwa = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        t.B(0xAD).U16((ushort)(10 + nazwa.Length)).B(1).B(0x74).B(0).B(0).B(4)
         .B((byte)(nazwa.Length / 2)).Bajty(nazwa).B(16).B(0).B(0x03).B(0xE8);
        Wyslij(t.Koniec(Done, 0, 0));
        return true;
    }

    private void Uruchom(bool rpc, byte[] dane)
    {
        var cts = new CancellationTokenSource();
        lock (_zapis) { _cts = cts; _przerwano = false; }
        _ = Task.Run(async () =>
        {
            Tokeny odp;
            try { odp = await Wykonaj(rpc, dane, cts.Token); }
            catch (Exception ex) when (!(ex is IOException))
            {
                // Any failure replaces the whole response with one error, so result sets built
                // before it in the same batch never reach the client, unlike SQL Server.
                odp = Blad(new Tokeny(), ex is BladTsql b ? b.Numer : 50000, 16, ex.Message).Koniec(rpc ? DoneProc : Done, 2, 0);
            }
            lock (_zapis)
            {
                WyslijPakiety((_przerwano ? new Tokeny().Koniec(Done, 0x20, 0) : odp).ToArray());
                _cts = null;
            }
        });
    }

    private void Przerwij()
    {
        lock (_zapis)
        {
            if (_cts != null) { _przerwano = true; _cts.Cancel(); }
            else WyslijPakiety(new Tokeny().Koniec(Done, 0x20, 0).ToArray());
        }
    }

    private async Task<Tokeny> Wykonaj(bool rpc, byte[] d, CancellationToken anuluj)
    {
        int p = BitConverter.ToInt32(d, 0);                       // ALL_HEADERS
        string sql;
        var parametry = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        if (!rpc) sql = Encoding.Unicode.GetString(d, p, d.Length - p);
        else
        {
            int dl = BitConverter.ToUInt16(d, p); p += 2;
            int proc = dl == 0xFFFF ? BitConverter.ToUInt16(d, p) : -1;
            string nazwa = dl == 0xFFFF ? "" : Encoding.Unicode.GetString(d, p, dl * 2);
            p += dl == 0xFFFF ? 2 : dl * 2;
            // Only sp_executesql runs, by name or by number; any other procedure gets error 2812,
            // even one SQL Server would have.
            if (proc != 10 && !nazwa.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new BladTsql(2812, $"Could not find stored procedure '{(proc >= 0 ? "#" + proc : nazwa)}'.");
            p += 2;                                               // OptionFlags
            var wartosci = new List<object>();
            while (p < d.Length && d[p] != 0x80 && d[p] != 0xFF && d[p] != 0xFE)
            {
                string np = Encoding.Unicode.GetString(d, p + 1, d[p] * 2); p += 1 + d[p] * 2 + 1;
                var w = Wartosc.Czytaj(d, ref p);
                if (wartosci.Count >= 2) parametry[np.TrimStart('@')] = w;
                wartosci.Add(w);
            }
            sql = (string)wartosci[0];
        }

        var t = new Tokeny();
        var wsad = new NpgsqlBatch(_pg);
        foreach (var (tekst, nazwy) in TlumaczTsql.Tlumacz(sql))
        {
            var k = new NpgsqlBatchCommand(tekst);
            foreach (var n in nazwy)
                k.Parameters.Add(parametry.TryGetValue(n, out var w) ? Wartosc.Parametr(w)
                    : throw new BladTsql(137, $"Must declare the scalar variable \"@{n}\"."));
            wsad.BatchCommands.Add(k);
        }
        try
        {
            if (wsad.BatchCommands.Count == 0) return t.Koniec(rpc ? DoneProc : Done, 0, 0);
            await using var r = await wsad.ExecuteReaderAsync(anuluj);
            do
            {
                // Statements without a result set send no DONE with a row count, so unlike SQL
                // Server the client is not told how many rows an INSERT, UPDATE or DELETE changed.
                if (r.FieldCount == 0) continue;
                var kolumny = Enumerable.Range(0, r.FieldCount).Select(i => new Kolumna(r.GetName(i), r.GetFieldType(i), r.GetDataTypeName(i))).ToArray();
                // All rows of a result are read before any is sent, whereas SQL Server streams
                // them, so a large result is held wholly in memory.
                var wiersze = new List<object[]>();
                while (await r.ReadAsync(anuluj))
                    wiersze.Add(kolumny.Select((k, i) => k.Odczytaj(r, i)).ToArray());
                for (int i = 0; i < kolumny.Length; i++) kolumny[i].Dopasuj(wiersze.Select(w => w[i]));
                t.B(0x81).U16((ushort)kolumny.Length);
                foreach (var k in kolumny) k.Metadane(t);
                foreach (var w in wiersze)
                {
                    t.B(0xD1);
                    for (int i = 0; i < kolumny.Length; i++) kolumny[i].Zapisz(t, w[i]);
                }
                t.Koniec(rpc ? DoneInProc : Done, 0x11, wiersze.Count, 0xC1);
            } while (await r.NextResultAsync(anuluj));
        }
        catch (PostgresException pe)
        {
            // PostgreSQL errors all get number 50000 and PostgreSQL's text with the translated
            // commands appended, not SQL Server's own number and message.
            throw new BladTsql(50000, $"{pe.MessageText} [PostgreSQL {pe.SqlState}: {string.Join(";\n", wsad.BatchCommands.Select((NpgsqlBatchCommand k) => k.CommandText))}]");
        }
        if (rpc) t.B(0x79).I32(0);
        return t.Koniec(rpc ? DoneProc : Done, 0, 0);
    }

    private static Tokeny Blad(Tokeny t, int numer, byte klasa, string tekst)
    {
        var msg = Encoding.Unicode.GetBytes(tekst.Length > 16000 ? tekst[..16000] : tekst);
        var srv = Encoding.Unicode.GetBytes("SerwerSql");
        t.B(0xAA).U16((ushort)(4 + 1 + 1 + 2 + msg.Length + 1 + srv.Length + 1 + 4))
         .I32(numer).B(1).B(klasa).U16((ushort)(msg.Length / 2)).Bajty(msg)
         .B((byte)(srv.Length / 2)).Bajty(srv).B(0).I32(1);
        return t;
    }
}

internal sealed class BladTsql(int numer, string tekst) : Exception(tekst)
{
    public int Numer { get; } = numer;
}

/// <summary>Strumień tokenów TDS (little-endian).</summary>
internal sealed class Tokeny
{
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
    private readonly MemoryStream _m = new();

    public Tokeny B(byte b) { _m.WriteByte(b); return this; }
    public Tokeny Bajty(ReadOnlySpan<byte> b) { _m.Write(b); return this; }
    public Tokeny U16(ushort v) => Bajty(BitConverter.GetBytes(v));
    public Tokeny I32(int v) => Bajty(BitConverter.GetBytes(v));
    public Tokeny I64(long v) => Bajty(BitConverter.GetBytes(v));
    public byte[] ToArray() => _m.ToArray();

    public Tokeny Zmiana(byte typ, string nowa, string stara)
    {
        var n = Encoding.Unicode.GetBytes(nowa); var s = Encoding.Unicode.GetBytes(stara);
        return B(0xE3).U16((ushort)(3 + n.Length + s.Length)).B(typ)
            .B((byte)(n.Length / 2)).Bajty(n).B((byte)(s.Length / 2)).Bajty(s);
    }

    public Tokeny Koniec(byte token, ushort status, long wiersze, ushort polecenie = 0)
        => B(token).U16(status).U16(polecenie).I64(wiersze);
}

/// <summary>Kolumna wyniku: typ PostgreSQL → typ TDS (INTN, DECIMALN, FLTN, BITN, DATEN, DATETIME2N, GUID, NVARCHAR).</summary>
internal sealed class Kolumna(string nazwa, Type typ, string typPg)
{
    private Type _typ = typ == typeof(float) ? typeof(double) : typ == typeof(DateOnly) ? typeof(DateTime) : typ;
    private readonly bool _data = typ == typeof(DateOnly) || typPg == "date";
    private int _skala, _dlugosc;

    public object Odczytaj(NpgsqlDataReader r, int i)
    {
        if (r.IsDBNull(i)) return null;
        if (_typ == typeof(decimal))
            try { return r.GetDecimal(i); } catch (OverflowException) { return (decimal)r.GetDouble(i); }
        if (_typ == typeof(double)) return r.GetDouble(i);
        var v = r.GetValue(i);
        if (v is DateOnly d) return d.ToDateTime(TimeOnly.MinValue);
        return _typ == typeof(int) || _typ == typeof(long) || _typ == typeof(short) || _typ == typeof(bool)
            || _typ == typeof(Guid) || _typ == typeof(DateTime) ? v : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Skala liczb = największa w danych (do 10), tekst ponad 4000 znaków → NVARCHAR(MAX),
    /// bigint (COUNT, SUM z int) mieszczący się w int → int, jak w SQL Server.</summary>
    public void Dopasuj(IEnumerable<object> wartosci)
    {
        bool wInt = true;
        foreach (var v in wartosci)
            if (v is decimal d) _skala = Math.Max(_skala, Math.Min(10, (int)d.Scale));
            else if (v is string s) _dlugosc = Math.Max(_dlugosc, s.Length);
            else if (v is long l) wInt &= l is >= int.MinValue and <= int.MaxValue;
        if (_typ == typeof(long) && wInt) _typ = typeof(int);
    }

    public void Metadane(Tokeny t)
    {
        // Column types follow the .NET type from PostgreSQL and the data: decimals are precision
        // 38 with the largest scale seen, timestamps datetime2(7), text NVARCHAR(4000) or
        // NVARCHAR(MAX), not the column's declared SQL Server type.
        t.I32(0).U16(1);
        if (_typ == typeof(int) || _typ == typeof(long) || _typ == typeof(short)) t.B(0x26).B(Dlugosc());
        else if (_typ == typeof(bool)) t.B(0x68).B(1);
        else if (_typ == typeof(double)) t.B(0x6D).B(8);
        else if (_typ == typeof(decimal)) t.B(0x6A).B(17).B(38).B((byte)_skala);
        else if (_typ == typeof(Guid)) t.B(0x24).B(16);
        else if (_typ == typeof(DateTime)) { if (_data) t.B(0x28); else t.B(0x2A).B(7); }
        else t.B(0xE7).U16(_dlugosc > 4000 ? (ushort)0xFFFF : (ushort)8000).Bajty(Tokeny.Collation);
        var n = Encoding.Unicode.GetBytes(nazwa == "?column?" ? "" : nazwa);
        t.B((byte)(n.Length / 2)).Bajty(n);
    }

    private byte Dlugosc() => _typ == typeof(short) ? (byte)2 : _typ == typeof(long) ? (byte)8 : (byte)4;

    public void Zapisz(Tokeny t, object v)
    {
        bool plp = _dlugosc > 4000 && _typ == typeof(string);
        if (v == null) { if (plp) t.I64(-1); else if (_typ == typeof(string)) t.U16(0xFFFF); else t.B(0); return; }
        switch (v)
        {
            case short x: t.B(2).Bajty(BitConverter.GetBytes(x)); break;
            case int x: t.B(4).I32(x); break;
            case long x: if (_typ == typeof(int)) t.B(4).I32((int)x); else t.B(8).I64(x); break;
            case bool x: t.B(1).B(x ? (byte)1 : (byte)0); break;
            case double x: t.B(8).Bajty(BitConverter.GetBytes(x)); break;
            case Guid x: t.B(16).Bajty(x.ToByteArray()); break;
            case DateTime x:
                var dni = BitConverter.GetBytes((x.Date - DateTime.MinValue).Days);
                if (_data) t.B(3).Bajty(dni.AsSpan(0, 3));
                else t.B(8).Bajty(BitConverter.GetBytes(x.TimeOfDay.Ticks).AsSpan(0, 5)).Bajty(dni.AsSpan(0, 3));
                break;
            case decimal x:
                x = Math.Round(x, _skala, MidpointRounding.AwayFromZero);
                var bity = decimal.GetBits(x);
                var m = (new BigInteger((uint)bity[2]) << 64 | new BigInteger((uint)bity[1]) << 32 | (uint)bity[0])
                        * BigInteger.Pow(10, _skala - x.Scale);
                var b = new byte[16];
                m.TryWriteBytes(b, out _, isUnsigned: true);
                t.B(17).B(x < 0 ? (byte)0 : (byte)1).Bajty(b);
                break;
            default:
                var s = Encoding.Unicode.GetBytes((string)v);
                if (!plp) t.U16((ushort)s.Length).Bajty(s);
                else { t.I64(s.Length); if (s.Length > 0) t.I32(s.Length).Bajty(s); t.I32(0); }
                break;
        }
    }
}
