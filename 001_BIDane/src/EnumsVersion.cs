namespace BI.Dane;

/// <summary>Stan zgodności wersji dostępnej na serwerze z wersją działającego programu.</summary>
public enum EStanWersji
{
    Zgodna,
    /// <summary>
    /// Despite the name, this value means the server holds a newer release than the running
    /// program.
    /// </summary>
    Starsza, // na serwerze jest wydanie NOWSZE niż to, na którym pracujesz – sprawdź przed uruchomieniem.
    Nieznana,
}

/// <summary>Typ wizualizacji danych raportu (zestawienie bez wykresu dostaje <see cref="Brak"/>).</summary>
public enum EWykres
{
    /// <summary>
    /// Used for summaries that have no chart.
    /// </summary>
    Brak,
    Slupki,
    Linia,
    Kolowy,
    Pareto,
    SlupkiPoziome,
    Punktowy,
}
