// Stand-in serwera SQL Server: przepisanie T-SQL, który wysyła biblioteka, na SQL PostgreSQL — na tokenach:
// N'..' i [nazwy], @parametry → $n, @@DATEFIRST, ISNULL, CONVERT/CAST z typami, DATEADD/DATEDIFF/DATEPART (część daty
// w apostrofach; same funkcje są w schemat.sql), CROSS/OUTER APPLY → JOIN LATERAL, TOP → LIMIT,
// STUFF((SELECT .. FOR XML PATH(''))..) → string_agg, ORDER BY z NULL-ami jak w SQL Server, pominięte polecenia SET.
// WITH (NOLOCK) znika. Konkatenację tekstu "+", LIKE ze wzorcami T-SQL i resztę funkcji załatwia schemat tsql w schemat.sql.
using System.Text;

namespace SerwerSql;

public static class TlumaczTsql
{
    private record Tok(string T, char R, bool Sp = true);   // R: w słowo, s tekst, q nazwa w cudzysłowie, p parametr, n liczba, o symbol

    /// <summary>Polecenia PostgreSQL z listą nazw parametrów (bez @) w kolejności $1, $2, …</summary>
    public static List<(string Sql, List<string> Parametry)> Tlumacz(string tsql)
    {
        var t = Tokeny(tsql);
        for (int i = t.Count - 1; i >= 0; i--) Funkcje(t, i);
        for (int i = t.Count - 1; i >= 0; i--) Apply(t, i);
        for (int i = t.Count - 1; i >= 0; i--) ForXml(t, i);
        for (int i = t.Count - 1; i >= 0; i--) OrderBy(t, i);
        for (int i = t.Count - 1; i >= 0; i--) Top(t, i);

        var wynik = new List<(string, List<string>)>();
        int od = 0;
        for (int i = 0; i <= t.Count; i++)
        {
            // Only semicolons outside parentheses split the batch into separate PostgreSQL
            // commands; SQL Server also accepts statements with no semicolon between them.
            if (i < t.Count && !(t[i].T == ";" && Glebokosc(t, od, i) == 0)) continue;
            var p = t.GetRange(od, i - od);
            od = i + 1;
            // SET commands are dropped, not run, so SET DATEFIRST, SET NOCOUNT and the rest change
            // nothing, while SQL Server applies them to the session.
            if (p.Count == 0 || Slowo(p[0], "SET")) continue;
            var nazwy = new List<string>();
            var sb = new StringBuilder();
            foreach (var k in p)
            {
                if (sb.Length > 0 && k.Sp) sb.Append(' ');
                if (k.R != 'p') { sb.Append(k.T); continue; }
                int n = nazwy.FindIndex(x => x.Equals(k.T, StringComparison.OrdinalIgnoreCase));
                if (n < 0) { nazwy.Add(k.T); n = nazwy.Count - 1; }
                sb.Append('$').Append(n + 1);
            }
            wynik.Add((sb.ToString(), nazwy));
        }
        return wynik;
    }

    private static List<Tok> Tokeny(string s)
    {
        var t = new List<Tok>();
        bool sp = false;
        for (int i = 0; i < s.Length;)
        {
            char c = s[i];
            int j = i + 1;
            if (char.IsWhiteSpace(c)) { sp = true; i++; continue; }
            if (c == '-' && j < s.Length && s[j] == '-') { while (i < s.Length && s[i] != '\n') i++; sp = true; continue; }
            if (c == '/' && j < s.Length && s[j] == '*') { i = s.IndexOf("*/", j, StringComparison.Ordinal) + 2; if (i < 2) i = s.Length; sp = true; continue; }
            Tok k;
            if (c == '\'' || (c is 'N' or 'n' && j < s.Length && s[j] == '\''))
            {
                int a = c == '\'' ? i : j;
                for (j = a + 1; j < s.Length; j++) if (s[j] == '\'') { if (j + 1 < s.Length && s[j + 1] == '\'') j++; else break; }
                j++;
                k = new Tok(s[a..Math.Min(j, s.Length)], 's');
            }
            else if (c == '[' || c == '"')
            {
                char z = c == '[' ? ']' : '"';
                var sb = new StringBuilder();
                for (; j < s.Length; j++) { if (s[j] == z) { if (j + 1 < s.Length && s[j + 1] == z) j++; else break; } sb.Append(s[j]); }
                j++;
                k = new Tok("\"" + sb.Replace("\"", "\"\"") + "\"", 'q');
            }
            else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
            {
                while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] is '_' or '@' or '#' or '$')) j++;
                string w = s[i..j];
                // @@DATEFIRST is always 7, as SET DATEFIRST is never applied; in SQL Server it
                // follows the session's setting and language.
                k = w.Equals("@@DATEFIRST", StringComparison.OrdinalIgnoreCase) ? new Tok("7", 'n')
                  : w.StartsWith('@') && !w.StartsWith("@@") ? new Tok(w[1..], 'p') : new Tok(w, 'w');
            }
            else if (char.IsDigit(c) || (c == '.' && j < s.Length && char.IsDigit(s[j])))
            {
                while (j < s.Length && (char.IsDigit(s[j]) || s[j] == '.' || ((s[j] is 'e' or 'E') && j + 1 < s.Length && (char.IsDigit(s[j + 1]) || s[j + 1] is '-' or '+')))) j += s[j] is 'e' or 'E' ? 2 : 1;
                k = new Tok(s[i..j], 'n');
            }
            else
            {
                if (j < s.Length && (s.Substring(i, 2) is "<>" or "<=" or ">=" or "!=" or "!<" or "!>" or "||" or "::")) j++;
                k = new Tok(s[i..j], 'o');
            }
            t.Add(k with { Sp = sp });
            sp = false;
            i = j;
        }
        return t;
    }

    private static bool Slowo(Tok k, string w) => k.R == 'w' && k.T.Equals(w, StringComparison.OrdinalIgnoreCase);
    private static bool Slowo(List<Tok> t, int i, string w) => i < t.Count && Slowo(t[i], w);
    private static bool Nawias(List<Tok> t, int i) => i < t.Count && t[i].T == "(";

    private static int Zamkniecie(List<Tok> t, int i)
    {
        for (int g = 0; i < t.Count; i++)
            if (t[i].T == "(") g++;
            else if (t[i].T == ")" && --g == 0) return i;
        return t.Count - 1;
    }

    private static int Glebokosc(List<Tok> t, int od, int doo)
    {
        int g = 0;
        for (int i = od; i < doo; i++) g += t[i].T == "(" ? 1 : t[i].T == ")" ? -1 : 0;
        return g;
    }

    /// <summary>Argumenty wywołania (od nawiasu otwierającego): zakresy [od, do) rozdzielone przecinkami na głębokości 0.</summary>
    private static List<(int Od, int Do)> Argumenty(List<Tok> t, int otw, int zam)
    {
        var a = new List<(int, int)>();
        int od = otw + 1;
        for (int i = od, g = 0; i <= zam; i++)
        {
            if (t[i].T == "(") g++;
            else if (t[i].T == ")" && i < zam) g--;
            if (i == zam || (t[i].T == "," && g == 0)) { a.Add((od, i)); od = i + 1; }
        }
        return a;
    }

    /// <summary>Koniec zapytania zaczętego w i: zamykający nawias, średnik albo koniec tekstu.</summary>
    private static int KoniecZakresu(List<Tok> t, int i)
    {
        for (int g = 0; i < t.Count; i++)
        {
            if (t[i].T == "(") g++;
            else if (t[i].T == ")" && --g < 0) return i;
            else if (t[i].T == ";" && g == 0) return i;
        }
        return t.Count;
    }

    private static void Zamien(List<Tok> t, int od, int doo, IEnumerable<Tok> nowe)
    {
        bool sp = od < t.Count && t[od].Sp;
        t.RemoveRange(od, doo - od);
        var n = nowe.ToList();
        if (n.Count > 0) n[0] = n[0] with { Sp = sp };
        t.InsertRange(od, n);
    }

    private static IEnumerable<Tok> W(params string[] s) => s.Select(x => new Tok(x, x is "(" or ")" or "," ? 'o' : 'w', x != ")" && x != ","));

    private static void Funkcje(List<Tok> t, int i)
    {
        if (t[i].R != 'w' || !Nawias(t, i + 1)) return;
        string f = t[i].T.ToUpperInvariant();
        if (f == "WITH" && Slowo(t, i + 2, "NOLOCK")) t.RemoveRange(i, Zamkniecie(t, i + 1) - i + 1);
        else if (f == "ISNULL") t[i] = t[i] with { T = "COALESCE" };
        else if (f is "DATEADD" or "DATEDIFF" or "DATEPART" && t[i + 2].R == 'w')
            t[i + 2] = t[i + 2] with { T = "'" + t[i + 2].T.ToLowerInvariant() + "'", R = 's' };
        else if (f == "CONVERT")
        {
            int zam = Zamkniecie(t, i + 1);
            var a = Argumenty(t, i + 1, zam);
            string typ = Typ(t, a[0].Od, a[0].Do);
            var wyr = t.GetRange(a[1].Od, a[1].Do - a[1].Od);
            string styl = a.Count > 2 ? string.Concat(t.GetRange(a[2].Od, a[2].Do - a[2].Od).Select(x => x.T)) : null;
            // Only styles 23, 20/120 and 21/121 become formats; any other style is dropped and the
            // value is plainly cast, where SQL Server would format it by that style.
            string format = styl switch { "23" => "'YYYY-MM-DD'", "120" or "20" => "'YYYY-MM-DD HH24:MI:SS'", "121" or "21" => "'YYYY-MM-DD HH24:MI:SS.MS'", _ => null };
            Zamien(t, i, zam + 1, format != null
                ? W("to_char", "(").Concat(wyr).Concat(W(",", format, ")"))
                : W("CAST", "(").Concat(wyr).Concat(W("AS", typ, ")")));
        }
        else if (f == "CAST")
        {
            int zam = Zamkniecie(t, i + 1);
            for (int j = zam - 1; j > i + 1; j--)
                if (Slowo(t[j], "AS") && Glebokosc(t, i + 2, j) == 0) { Zamien(t, j + 1, zam, W(Typ(t, j + 1, zam))); break; }
        }
    }

    /// <summary>Typ T-SQL → typ PostgreSQL.</summary>
    private static string Typ(List<Tok> t, int od, int doo)
    {
        string nazwa = t[od].T.Trim('"').ToLowerInvariant();
        string arg = string.Concat(t.GetRange(od + 1, doo - od - 1).Select(x => x.T)).ToLowerInvariant();
        // Casts to bit and tinyint give smallint, so the client reads a 16-bit number where SQL
        // Server returns a bit or a byte.
        return nazwa switch
        {
            "nvarchar" or "varchar" or "nchar" or "char" or "sysname" => arg is "" or "(max)" ? "text" : "varchar" + arg,
            "datetime" or "datetime2" or "smalldatetime" => "timestamp",
            "decimal" or "numeric" => "numeric" + arg,
            "money" or "smallmoney" => "numeric(19,4)",
            "int" => "integer",
            "tinyint" or "bit" => "smallint",
            "float" => "float8",
            "real" => "float4",
            "uniqueidentifier" => "uuid",
            _ => nazwa + arg,
        };
    }

    private static void Apply(List<Tok> t, int i)
    {
        if (!Slowo(t, i + 1, "APPLY") || !(Slowo(t[i], "CROSS") || Slowo(t[i], "OUTER"))) return;
        bool zewn = Slowo(t[i], "OUTER");
        if (zewn)
        {
            int j = Zamkniecie(t, i + 2) + 1;
            if (Slowo(t, j, "AS")) j++;
            if (Nawias(t, j + 1)) j = Zamkniecie(t, j + 1);
            t.InsertRange(j + 1, W("ON", "TRUE"));
        }
        Zamien(t, i, i + 2, W(zewn ? "LEFT" : "CROSS", "JOIN", "LATERAL"));
    }

    /// <summary>(SELECT e FROM … [ORDER BY o] FOR XML PATH(''), TYPE).value(…) → (SELECT string_agg(e, '' ORDER BY o) FROM …).</summary>
    private static void ForXml(List<Tok> t, int i)
    {
        if (!Slowo(t[i], "FOR") || !Slowo(t, i + 1, "XML")) return;
        int kon = Zamkniecie(t, i + 3) + 1;
        if (kon < t.Count && t[kon].T == "," && Slowo(t, kon + 1, "TYPE")) kon += 2;
        int zakres = KoniecZakresu(t, i);
        if (zakres + 2 < t.Count && t[zakres + 1].T == "." && Slowo(t, zakres + 2, "value"))
            t.RemoveRange(zakres + 1, Zamkniecie(t, zakres + 3) - zakres);
        int sel = i;
        for (int g = 0; sel > 0; sel--) { if (t[sel].T == ")") g++; else if (t[sel].T == "(" && --g < 0) break; }
        sel++;
        int from = -1, order = i;
        for (int j = sel + 1, g = 0; j < i; j++)
        {
            g += t[j].T == "(" ? 1 : t[j].T == ")" ? -1 : 0;
            if (g == 0 && from < 0 && Slowo(t[j], "FROM")) from = j;
            if (g == 0 && Slowo(t[j], "ORDER") && Slowo(t, j + 1, "BY")) order = j;
        }
        if (from < 0) from = order;
        var nowe = W("string_agg", "(").Concat(t.GetRange(sel + 1, from - sel - 1)).Concat(W(",", "''"));
        if (order < i) nowe = nowe.Concat(t.GetRange(order, i - order));
        nowe = nowe.Concat(W(")")).Concat(t.GetRange(from, order - from)).ToList();
        Zamien(t, sel + 1, kon, nowe);
    }

    private static readonly HashSet<string> KoniecOrderBy = new(["LIMIT", "OFFSET", "FOR", "UNION", "EXCEPT", "INTERSECT", "ROWS", "RANGE"], StringComparer.OrdinalIgnoreCase);

    /// <summary>SQL Server stawia NULL-e na początku przy ASC i na końcu przy DESC.</summary>
    private static void OrderBy(List<Tok> t, int i)
    {
        if (!Slowo(t[i], "ORDER") || !Slowo(t, i + 1, "BY")) return;
        var konce = new List<(int Poz, bool Desc)>();
        int j = i + 2, g = 0;
        bool nulls = false;
        for (; j <= t.Count; j++)
        {
            bool koniec = j == t.Count || (g == 0 && (t[j].T is ")" or ";" or "," || (t[j].R == 'w' && KoniecOrderBy.Contains(t[j].T))));
            if (koniec)
            {
                if (!nulls) konce.Add((j, Slowo(t[j - 1], "DESC")));
                nulls = false;
                if (j == t.Count || t[j].T != ",") break;
                continue;
            }
            if (t[j].T == "(") g++;
            else if (t[j].T == ")") g--;
            else if (g == 0 && Slowo(t[j], "NULLS")) nulls = true;
        }
        for (int k = konce.Count - 1; k >= 0; k--)
            t.InsertRange(konce[k].Poz, W("NULLS", konce[k].Desc ? "LAST" : "FIRST"));
    }

    private static void Top(List<Tok> t, int i)
    {
        if (!Slowo(t[i], "SELECT")) return;
        int j = i + 1;
        if (Slowo(t, j, "DISTINCT") || Slowo(t, j, "ALL")) j++;
        if (!Slowo(t, j, "TOP")) return;
        // Only the count after TOP moves to LIMIT; PERCENT and WITH TIES are not translated.
        int kon = Nawias(t, j + 1) ? Zamkniecie(t, j + 1) : j + 1;
        var n = t.GetRange(j + 1, kon - j);
        t.RemoveRange(j, kon - j + 1);
        int zakres = KoniecZakresu(t, j);
        t.InsertRange(zakres, W("LIMIT").Concat(n.Select((x, k) => k == 0 ? x with { Sp = true } : x)));
    }
}
