namespace BI.Dane;

/// <summary>Kategoria raportu wg menu Subiekta (do filtrowania listy). Pulpit = bez kategorii (osobny ekran).</summary>
public enum EModul
{
    /// <summary>
    /// Dashboard entry; reports in it have no menu category.
    /// </summary>
    Pulpit,
    Dokumenty,
    Towary,
    Kontrahenci,
    Finanse,
}

/// <summary>
/// Typ raportu:
/// - Agregat — sumuje przez GROUP BY wybranych wymiarów,
/// - Rejestr — wylicza wiersze (np. rejestr VAT),
/// - Specjalny — filtry wbudowane w SQL.
/// </summary>
public enum ERodzajRaportu
{
    /// <summary>
    /// Aggregating by the GROUP BY over the chosen dimensions means one result row per dimension
    /// combination.
    /// </summary>
    Agregat,
    Rejestr,
    Specjalny,
}

/// <summary>
/// Rozszerzenie wyniku raportu:
/// - Brak,
/// - Udzial — udział procentowy,
/// - ABC.
/// </summary>
public enum ERozszerzenie
{
    Brak,
    Udzial,
    ABC,
}
