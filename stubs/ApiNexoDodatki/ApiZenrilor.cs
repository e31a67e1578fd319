// Stand-in for the maker's licence library (ApiNexoDodatki), which cannot be had: only the
// members the program calls. It stands in for the licence server and always refuses: no licence
// is ever found, whatever NIP, key or cache folder is passed, so the program stays in demo mode.
using System;

namespace ApiNexoDodatki;

public class DaneProgramu
{
    public string Symbol { get; set; }
    public string Wersja { get; set; }
    public string Nazwa { get; set; }
}

public class Licencja
{
    // Nothing outside this library can make a licence, and this library makes none.
    private Licencja() { }

    public string Klucz { get; private set; }
    public bool Zablokowana { get; private set; }
    public string ZablokowanaPowod { get; private set; }
    public DateTime? WaznaDo { get; private set; }
    public bool CzyBezterminowa { get; private set; }
    public DateTime DataDzis { get; private set; }
}

public class ApiZenrilor
{
    public ApiZenrilor(string folderCache) { }

    /// <summary>Licencja podstawowa: null = nie znaleziono (zawsze).</summary>
    public Licencja PobierzLicencjeNexo(string nip, string symbolProgramu, string klucz, bool wymusPobranie) => null;

    /// <summary>Licencja All Inclusive: null = nie znaleziono (zawsze).</summary>
    public Licencja PobierzLicencjeAllInNexo(string nip, bool wymusPobranie) => null;
}
