namespace BI.Dane.Raporty;

/// <summary>Format wartości kolumny wyniku.</summary>
public enum EFormat
{
    Tekst,
    Kwota,
    Ilosc,
    /// <summary>
    /// Values in this format are treated as already scaled to 0–100; ratio totals are multiplied by
    /// 100 for it.
    /// </summary>
    Procent,
    Liczba,
    Data,
    DataCzas,
    Dni,
}

/// <summary>Granulacja okresu w raporcie.</summary>
public enum EGranulacja
{
    Brak,
    Dzien,
    Tydzien,
    Miesiac,
    Kwartal,
    Rok,
}

/// <summary>Okres porównawczy.</summary>
public enum EPorownanie
{
    Brak,
    PoprzedniOkres,
    RokWczesniej,
}

/// <summary>Gotowe ustawienia okresu raportu.</summary>
public enum EPresetOkresu
{
    Dzis,
    Wczoraj,
    TenTydzien,
    TenMiesiac,
    TenKwartal,
    TenRok,
    Ostatnie30Dni,
    Ostatnie90Dni,
    Ostatnie365Dni,
    PoprzedniMiesiac,
    PoprzedniRok,
    Wlasny,
}

/// <summary>Rodzaj kafla pulpitu.</summary>
public enum ERodzajKafla
{
    Wskazniki,
    Wykres,
    Lista,
    Alerty,
    Porownanie,
}

/// <summary>Słownik, z którego pochodzą wartości filtru.</summary>
public enum ESlownik
{
    Brak,
    Magazyny,
    TypyDokSprzedazy,
    TypyDokZakupu,
    TypyDokMagazynowych,
    Kategorie,
    Uzytkownicy,
    Wystawiajacy,
    GrupyTowarow,
    CechyTowarow,
    GrupyKontrahentow,
    CechyKontrahentow,
    Wojewodztwa,
    Panstwa,
    Producenci,
    Dostawcy,
    Waluty,
    PoziomyCen,
    StawkiVat,
    FormyPlatnosci,
    Branze,
    Regiony,
    ZrodlaPozyskania,
    Opiekunowie,
    RodzajeTowaru,
    StatusyZK,
    PrzedzialyWieku,
    Oddzialy,
    Istotnosci,
    TransakcjeHandlowe,
}

/// <summary>Sposób podsumowania kolumny w wierszu „Razem”.</summary>
public enum ESumowanie
{
    /// <summary>
    /// Only Suma becomes a live SUBTOTAL formula in the export; the other modes are written as
    /// computed values.
    /// </summary>
    Suma,
    /// <summary>
    /// A column marked Brak also blanks the total of any Przelicz column that uses it as numerator
    /// or denominator.
    /// </summary>
    Brak,
    Srednia,
    /// <summary>
    /// Computed from the summed numerator and denominator columns named by LicznikId and
    /// MianownikId, not from the ratio column itself.
    /// </summary>
    Przelicz,
    Max,
    Min,
}

/// <summary>Data dokumentu, według której liczony jest okres.</summary>
public enum ETypDaty
{
    Wystawienia,
    Sprzedazy,
}

/// <summary>Rodzaj filtru raportu.</summary>
public enum ETypFiltru
{
    WieleZeSlownika,
    Tekst,
    Liczba,
    Przelacznik,
    Wartosc,
    Zakres,
    Data,
}

/// <summary>Zakres porównania.</summary>
public enum EZakresPorownania
{
    Tydzien,
    Miesiac,
    Rok,
}
