using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace BI.Dane;

/// <summary>
/// Dostęp do bazy Subiekta.
///
/// <para>Komendy idą prefiksowane <c>SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;</c>.</para>
/// </summary>
public static class BazaSubiekta
{
    /// <summary>Domyślny limit czasu komendy (sekundy).</summary>
    public const int DomyslnyLimitSek = 120;

    /// <summary>
    /// The prefix is prepended to every command text, so each query runs at read-uncommitted
    /// isolation; the trailing newline keeps the caller's SQL starting on its own line.
    /// </summary>
    private const string PrefiksIzolacji =
        "SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;\r\n";

    /// <summary>Zwraca tabelę wynikową. Nazwy w <paramref name="parametry"/> mogą być
    /// podane bez @.</summary>
    public static DataTable WykonajTabele(DanePolaczenia dane, string sql,
        IDictionary<string, object>? parametry, int limitSek = DomyslnyLimitSek,
        CancellationToken anulowanie = default)
    {
        using var polaczenie = new SqlConnection(dane.ConnectionString(30));
        polaczenie.Open();
        using var cmd = polaczenie.CreateCommand();
        cmd.CommandText = PrefiksIzolacji + sql;
        // Zero or a negative limit falls back to the default 120 seconds instead of meaning "no
        // limit".
        cmd.CommandTimeout = limitSek > 0 ? limitSek : DomyslnyLimitSek;
        DodajParametry(cmd, parametry);

        // Anulowanie przerywa zapytanie po stronie serwera; błąd samego Cancel() jest pomijany.
        using var rejestracja = anulowanie.Register(() =>
        {
            // Cancel can race with the command finishing or being disposed, so its own failure is
            // swallowed and never escapes from the callback thread.
            try { cmd.Cancel(); } catch { }
        });

        using var adapter = new SqlDataAdapter(cmd);
        var tabela = new DataTable();
        try
        {
            adapter.Fill(tabela);
        }
        // Przerwane zapytanie kończy się SqlException — przy żądanym anulowaniu
        // zamieniane na OperationCanceledException, inne błędy SQL idą dalej bez zmian.
        catch (SqlException) when (anulowanie.IsCancellationRequested)
        {
            // Only a SqlException raised while cancellation was requested becomes
            // OperationCanceledException; a timeout or SQL error without a request surfaces
            // unchanged.
            throw new OperationCanceledException(anulowanie);
        }
        // Covers cancellation requested after Fill returned normally, so a late cancel still
        // discards the result.
        anulowanie.ThrowIfCancellationRequested();
        return tabela;
    }

    /// <summary>
    /// Runs the synchronous query on a pool thread; the token both skips a not-yet-started task and
    /// cancels the running command.
    /// </summary>
    public static Task<DataTable> WykonajTabeleAsync(DanePolaczenia dane, string sql,
        IDictionary<string, object>? parametry, int limitSek = DomyslnyLimitSek,
        CancellationToken anulowanie = default)
        => Task.Run(() => WykonajTabele(dane, sql, parametry, limitSek, anulowanie), anulowanie);

    /// <summary>
    /// Has no cancellation token, only the time limit; a database NULL comes back as null, not
    /// DBNull.
    /// </summary>
    public static object? Skalar(DanePolaczenia dane, string sql,
        IDictionary<string, object>? parametry, int limitSek = DomyslnyLimitSek)
    {
        using var polaczenie = new SqlConnection(dane.ConnectionString(30));
        polaczenie.Open();
        using var cmd = polaczenie.CreateCommand();
        cmd.CommandText = PrefiksIzolacji + sql;
        cmd.CommandTimeout = limitSek > 0 ? limitSek : DomyslnyLimitSek;
        DodajParametry(cmd, parametry);
        var wynik = cmd.ExecuteScalar();
        return wynik == DBNull.Value ? null : wynik;
    }

    private static void DodajParametry(SqlCommand cmd, IDictionary<string, object>? parametry)
    {
        if (parametry == null) return;
        foreach (var (nazwa, wartosc) in parametry)
        {
            // A name without @ gets it added, so "od" and "@od" both become "@od"; supplying both
            // forms makes a duplicate parameter on the command.
            var pelna = nazwa.StartsWith("@", StringComparison.Ordinal) ? nazwa : "@" + nazwa;

            // Gotowy SqlParameter (np. z TekstParametr) idzie z nadaną nazwą.
            if (wartosc is SqlParameter gotowy)
            {
                // The ready parameter object is renamed and attached to this command, so the same
                // instance cannot be reused for another command.
                gotowy.ParameterName = pelna;
                cmd.Parameters.Add(gotowy);
                continue;
            }

            // Pozostałe wartości — AddWithValue, null jako DBNull.
            cmd.Parameters.AddWithValue(pelna, wartosc ?? DBNull.Value);
        }
    }

    /// <summary>Parametr tekstowy Z TYPEM — używaj, gdy wartość idzie do KOLUMNY o znanym typie.</summary>
    public static SqlParameter TekstParametr(string? wartosc, int maksDlugosc = 255) => new()
    {
        SqlDbType = System.Data.SqlDbType.NVarChar, Size = maksDlugosc,
        Value = (object?)wartosc ?? System.DBNull.Value,
    };
}
