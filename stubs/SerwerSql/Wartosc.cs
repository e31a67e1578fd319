// Stand-in serwera SQL Server: odczyt wartości parametrów RPC (TYPE_INFO + dane TDS) i ich przekazanie do Npgsql.
using System.Numerics;
using System.Text;
using Npgsql;
using NpgsqlTypes;

namespace SerwerSql;

internal static class Wartosc
{
    /// <summary>Tekst idzie bez typu (PostgreSQL dobierze go z kontekstu: uuid, int, text), bool jako 0/1.</summary>
    public static NpgsqlParameter Parametr(object w) => w switch
    {
        null => new NpgsqlParameter { Value = DBNull.Value, NpgsqlDbType = NpgsqlDbType.Unknown },
        string s => new NpgsqlParameter { Value = s, NpgsqlDbType = NpgsqlDbType.Unknown },
        bool b => new NpgsqlParameter { Value = b ? 1 : 0 },
        _ => new NpgsqlParameter { Value = w },
    };

    public static object Czytaj(byte[] d, ref int p)
    {
        byte typ = d[p++];
        switch (typ)
        {
            case 0x1F: return null;
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:   // INTN BITN FLTN MONEYN DATETIMN GUID
            {
                p++;
                int n = d[p++];
                var b = d.AsSpan(p, n); p += n;
                if (n == 0) return null;
                return typ switch
                {
                    0x26 => n switch { 1 => (int)b[0], 2 => (int)BitConverter.ToInt16(b), 4 => (object)BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
                    0x68 => b[0] != 0,
                    0x6D => n == 4 ? (double)BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                    0x6E => n == 4 ? BitConverter.ToInt32(b) / 10000m : ((long)BitConverter.ToInt32(b) << 32 | BitConverter.ToUInt32(b[4..])) / 10000m,
                    0x6F => n == 4 ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b[2..]))
                                   : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b[4..]) * 100000m / 3)),
                    _ => new Guid(b),
                };
            }
            case 0x6A: case 0x6C:                                                   // DECIMALN NUMERICN
            {
                p += 2;
                int skala = d[p++], n = d[p++];
                if (n == 0) return null;
                var m = new BigInteger(d.AsSpan(p + 1, n - 1), isUnsigned: true);
                bool ujemna = d[p] == 0; p += n;
                var v = (decimal)m / (decimal)BigInteger.Pow(10, skala);
                return ujemna ? -v : v;
            }
            case 0x28: case 0x2A:                                                   // DATEN DATETIME2N
            {
                int skala = typ == 0x2A ? d[p++] : 0, n = d[p++];
                if (n == 0) return null;
                int dt = n - 3;
                long czas = 0;
                for (int i = dt - 1; i >= 0; i--) czas = czas << 8 | d[p + i];
                int dni = d[p + dt] | d[p + dt + 1] << 8 | d[p + dt + 2] << 16;
                p += n;
                return DateTime.MinValue.AddDays(dni).AddTicks(czas * (long)Math.Pow(10, 7 - skala));
            }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:       // NVARCHAR NCHAR VARCHAR CHAR VARBINARY BINARY
            {
                int max = BitConverter.ToUInt16(d, p); p += 2;
                if (typ != 0xA5 && typ != 0xAD) p += 5;
                byte[] b;
                if (max == 0xFFFF)
                {
                    long calosc = BitConverter.ToInt64(d, p); p += 8;
                    if (calosc == -1) return null;
                    var m = new MemoryStream();
                    for (int k; (k = BitConverter.ToInt32(d, p)) != 0; p += 4 + k) m.Write(d, p + 4, k);
                    p += 4;
                    b = m.ToArray();
                }
                else
                {
                    int n = BitConverter.ToUInt16(d, p); p += 2;
                    if (n == 0xFFFF) return null;
                    b = d.AsSpan(p, n).ToArray(); p += n;
                }
                // VARCHAR and CHAR bytes are decoded as Latin-1, and the five collation bytes
                // skipped above are ignored. SQL Server instead decodes such data with the code
                // page of that collation.
                return typ switch { 0xE7 or 0xEF => Encoding.Unicode.GetString(b), 0xA7 or 0xAF => Encoding.Latin1.GetString(b), _ => b };
            }
            case 0x63: case 0x23: case 0x22:                                        // NTEXT TEXT IMAGE
            {
                p += 4;
                if (typ != 0x22) p += 5;
                int n = BitConverter.ToInt32(d, p); p += 4;
                if (n == -1) return null;
                var b = d.AsSpan(p, n).ToArray(); p += n;
                return typ switch { 0x63 => Encoding.Unicode.GetString(b), 0x23 => Encoding.Latin1.GetString(b), _ => b };
            }
            // Any type code without a case here ends in error 8009, which includes TIMEN and
            // DATETIMEOFFSETN. SQL Server accepts both of these as RPC parameters.
            default: throw new BladTsql(8009, $"Nieobsługiwany typ parametru TDS 0x{typ:X2}.");
        }
    }
}
