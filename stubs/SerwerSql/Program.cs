// Stand-in serwera SQL Server: program konsolowy uruchamiający SerwerTds z ustawień
// (argumenty --port, --pg, --uzytkownik, --haslo albo zmienne BI_SQL_PORT, BI_PG, BI_SQL_UZYTKOWNIK, BI_SQL_HASLO).
using SerwerSql;

string Ustawienie(string nazwa, string zmienna)
{
    int i = Array.IndexOf(args, "--" + nazwa);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : Environment.GetEnvironmentVariable(zmienna);
}

using var serwer = new SerwerTds(int.Parse(Ustawienie("port", "BI_SQL_PORT") ?? "14330"),
    Ustawienie("pg", "BI_PG") ?? throw new ArgumentException("brak --pg (połączenie Npgsql do PostgreSQL)"),
    Ustawienie("uzytkownik", "BI_SQL_UZYTKOWNIK") ?? "bi", Ustawienie("haslo", "BI_SQL_HASLO") ?? "");
Console.WriteLine($"SerwerSql: 127.0.0.1,{serwer.Port} -> PostgreSQL");
await Task.Delay(Timeout.Infinite);
