namespace AnalizyBI
{
    /// <summary>
    /// Rodzaj wpisu w logu. Info is the default, used by the progress form of WiadomoscLoga.
    /// </summary>
    public enum ERodzajInfo
    {
        Info,
        Ostrzezenie,
        Blad,
    }

    /// <summary>
    /// Powód trybu demo (opis dla użytkownika: UstawieniaGlobalne.OpisPowoduDemo).
    /// </summary>
    public enum EPowodDemo
    {
        Licencjonowany,
        BrakKluczaLubNip,
        BladPobrania,
        BlednyKlucz,
        Zablokowana,
        Wygasla,
        BrakLicencji,
        NiezgodnyNip,
    }
}
