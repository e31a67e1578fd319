namespace BI.Dane;

/// <summary>
/// Do jakiego drążenia prowadzi ta kolumna wyniku raportu.
/// </summary>
public enum EDrazenie
{
    /// <summary>
    /// Default meaning the column leads to no drill-down.
    /// </summary>
    Brak,
    Dokumenty,
    Rozrachunki,
    Dostawy,
    Splaty,
    Towary,
    Kontrahenci,
    Partie,
}
