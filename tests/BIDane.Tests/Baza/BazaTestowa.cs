/*
 * Creates a PostgreSQL database for each test process and each area, loading schemat.sql, then
 * firma.sql, then an optional area script. It then starts a SerwerTds with port argument 0 and
 * reads the actual port back into the SqlClient connection data. Dispose clears the SqlClient
 * pools, stops the server, clears the Npgsql pools and drops the database. xUnit collection
 * fixtures share one instance per collection.
 */
using BI.Dane;
using Microsoft.Data.SqlClient;
using Npgsql;
using SerwerSql;

namespace BIDane.Tests.Baza;

/// <summary>
/// Świeża baza PostgreSQL (z BI_PG) ze schematem stand-inu SerwerSql i firmą testową (firma.sql, a po niej
/// dane obszaru, który ją rozszerza), a przed nią SerwerSql na wolnym porcie pętli zwrotnej;
/// <see cref="Polaczenie"/> prowadzi do niej przez prawdziwy SqlClient.
/// </summary>
public class BazaTestowa : IDisposable
{
    private readonly string _pg = Environment.GetEnvironmentVariable("BI_PG")
        ?? throw new InvalidOperationException("Brak BI_PG: export BI_PG=\"$(bash .ci/postgres)\" (robi to .ci/run).");
    private readonly string _baza;
    private readonly SerwerTds _serwer;

    public DanePolaczenia Polaczenie { get; }

    public BazaTestowa() : this(null) { }

    protected BazaTestowa(string? obszar)
    {
        // The process id keeps concurrent test processes apart. The area suffix keeps an area
        // fixture's database apart from the plain one created by the same process.
        _baza = "bi_test_" + Environment.ProcessId + (obszar == null ? "" : "_" + obszar);
        // When obszar is null the second name becomes ".sql" and is filtered out, so only
        // firma.sql remains. Together with the Prepend below, scripts run in the order schema,
        // firm, area.
        var pliki = new[] { "firma.sql", obszar + ".sql" }.Where(p => p != ".sql")
            .Select(p => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Baza", p)));
        // The DROP removes a database left over from an earlier process with the same id, and
        // FORCE ends its sessions. template0 is needed because PostgreSQL only allows a locale
        // different from the template's when copying template0.
        Wykonaj(_pg, $"DROP DATABASE IF EXISTS {_baza} WITH (FORCE)",
            $"CREATE DATABASE {_baza} TEMPLATE template0 LOCALE_PROVIDER icu ICU_LOCALE 'pl' LOCALE 'C.UTF-8'");
        Wykonaj(new NpgsqlConnectionStringBuilder(_pg) { Database = _baza }.ConnectionString,
            pliki.Prepend(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schemat.sql"))).ToArray());
        _serwer = new SerwerTds(0, _pg, "bi", "haslo-testowe");
        Polaczenie = new DanePolaczenia { Serwer = "127.0.0.1," + _serwer.Port, Uzytkownik = "bi", Haslo = "haslo-testowe", Baza = _baza };
    }

    private static void Wykonaj(string polaczenie, params string[] polecenia)
    {
        using var c = new NpgsqlConnection(polaczenie);
        c.Open();
        foreach (var sql in polecenia) new NpgsqlCommand(sql, c).ExecuteNonQuery();
    }

    public void Dispose()
    {
        // Both pools are cleared before the server stops and the database is dropped. Otherwise
        // idle pooled connections would still point at them.
        SqlConnection.ClearAllPools();
        _serwer.Dispose();
        NpgsqlConnection.ClearAllPools();
        Wykonaj(_pg, $"DROP DATABASE IF EXISTS {_baza} WITH (FORCE)");
    }
}

/// <summary>
/// Test classes marked [Collection("Baza")] share one BazaTestowa instance, and so one database and
/// one server.
/// </summary>
[CollectionDefinition("Baza")]
public class KolekcjaBazy : ICollectionFixture<BazaTestowa>;
