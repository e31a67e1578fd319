/*
 * Loads, caches and serves the lookup lists used by report filters, one list per ESlownik
 * dimension of a database. Wczytaj runs every query in Zapytania through
 * BazaSubiekta.WykonajTabele and turns each result into PozycjaSlownika entries via Pozycje. It
 * keeps the finished set in a static cache for ten minutes. A query that throws leaves an empty
 * list and a message in Bledy instead of stopping the load, while cancellation ends it. Pobierz
 * falls back to the fixed lists from Stale, and ZZapytania builds a list on demand from a report's
 * own list query.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Threading;

namespace BI.Dane.Raporty;

/// <summary>
/// One lookup entry: the key kept as text and the label shown to the user; ToString returns the
/// label, so a list bound to a control displays names rather than keys.
/// </summary>
public class PozycjaSlownika
{
    public string Klucz { get; set; }
    public string Nazwa { get; set; }

    public PozycjaSlownika(string klucz, string nazwa) { Klucz = klucz; Nazwa = nazwa; }

    public override string ToString() { return Nazwa; }
}

public class SlownikiPodmiotu
{
    public string Baza { get; private set; }
    /// <summary>
    /// Set only after every query has run; Wczytaj compares it with DateTime.Now to decide whether
    /// a cached copy is still fresh.
    /// </summary>
    public DateTime Wczytano { get; private set; }
    /// <summary>
    /// One list per loaded dimension; each value is a non-null list, left empty when its query
    /// failed.
    /// </summary>
    public Dictionary<ESlownik, List<PozycjaSlownika>> Dane { get; private set; }
    /// <summary>
    /// One "dimension: message" text per query that threw, so a caller can report partial failures
    /// while still using the other lists.
    /// </summary>
    public List<string> Bledy { get; private set; }

    /// <summary>
    /// Private, so instances come only from Wczytaj, starting with empty Dane and Bledy.
    /// </summary>
    private SlownikiPodmiotu(string baza) { Baza = baza; Dane = new Dictionary<ESlownik, List<PozycjaSlownika>>(); Bledy = new List<string>(); }

    public List<PozycjaSlownika> Pobierz(ESlownik s)
    {
        // Gives the loaded list when Dane has one, else the fixed list from Stale, which is empty
        // for dimensions without one, so the result is never null.
        List<PozycjaSlownika> lst; return Dane.TryGetValue(s, out lst) ? lst : Stale(s);
    }

    public string NazwaPola(string idWymiaru, string domyslna) { return domyslna; }

    public static SlownikiPodmiotu ZCache(string baza)
    {
        // Looks up the shared cache by the given key with no age check; a null key or a miss gives
        // null.
        SlownikiPodmiotu s; return baza != null && _cache.TryGetValue(baza, out s) ? s : null;
    }

    /// <summary>
    /// A null key is ignored, and removing an absent key changes nothing.
    /// </summary>
    public static void Wyczysc(string baza) { if (baza != null) { SlownikiPodmiotu x; _cache.TryRemove(baza, out x); } }

    private static string SqlTypyDokumentow(string klasy)
    {
        // Key is the document Symbol; the label is the symbol, a dash, "korekta / zwrot: " when
        // any document of that symbol has SposobKorygowania set, then the configuration name or
        // nothing. GROUP BY with MAX collapses the many documents of one symbol into one row.
        // klasy is pasted verbatim into the IN list, so callers pass ready quoted literals such as
        // "'DokumentDS', 'DokumentKDS'".
        return "SELECT d.Symbol, d.Symbol + N' — ' + " +
               "CASE WHEN MAX(d.SposobKorygowania) IS NOT NULL THEN N'korekta / zwrot: ' ELSE N'' END " +
               "+ ISNULL(MAX(k.Nazwa), N'')\n" +
               "FROM ModelDanychContainer.Dokumenty d LEFT JOIN ModelDanychContainer.Konfiguracje k ON k.Id = d.KonfiguracjaId\n" +
               "WHERE d.KlasaDokumentu IN (" + klasy + ") GROUP BY d.Symbol ORDER BY d.Symbol";
    }

    private static KeyValuePair<ESlownik, string> Z(ESlownik s, string sql)
    {
        return new KeyValuePair<ESlownik, string>(s, sql);
    }

    /// <summary>
    /// Static and shared by all threads; keys compare with OrdinalIgnoreCase.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SlownikiPodmiotu> _cache =
        new ConcurrentDictionary<string, SlownikiPodmiotu>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each query must return the key in column 0 and the display text in column 1, because Pozycje
    /// reads them by position. Entries load one after another in this order. Several lists keep
    /// only values that documents, addresses or link tables actually reference, so unused entries
    /// never appear.
    /// </summary>
    private static readonly KeyValuePair<ESlownik, string>[] Zapytania = new[]
    {
            Z(ESlownik.Magazyny,       "SELECT Id, Nazwa FROM ModelDanychContainer.Magazyny ORDER BY Nazwa"),
            Z(ESlownik.Oddzialy,
                      "SELECT Id, Symbol + ISNULL(N' — ' + NULLIF(Opis, N''), N'') FROM ModelDanychContainer.JednostkiOrganizacyjne ORDER BY Symbol"),
            Z(ESlownik.Kategorie,
                      "SELECT k.Id, k.Nazwa FROM ModelDanychContainer.KategorieDokumentow k " +
                      "WHERE k.Id IN (SELECT DISTINCT KategoriaDokumentuId FROM ModelDanychContainer.Dokumenty " +
                      "WHERE KategoriaDokumentuId IS NOT NULL) ORDER BY k.Nazwa"),
            Z(ESlownik.Uzytkownicy,
                      "SELECT Id, Nazwa + N' (' + ISNULL(Login, N'') + N')' FROM ModelDanychContainer.Uzytkownicy WHERE Ukryty = 0 ORDER BY Nazwa"),
            Z(ESlownik.Opiekunowie,
                      "SELECT u.Id, u.Nazwa FROM ModelDanychContainer.Uzytkownicy u " +
                      "WHERE u.Id IN (SELECT DISTINCT UzytkownikId FROM ModelDanychContainer.OpiekunowiePodmiotu " +
                      "WHERE PodmiotOpiekunaPodstawowego_Id IS NOT NULL) ORDER BY u.Nazwa"),
            Z(ESlownik.Wystawiajacy,
                      "SELECT o.Id, COALESCE(u.Nazwa, NULLIF(LTRIM(RTRIM(ISNULL(o.Imie, N'') + N' ' + ISNULL(o.Nazwisko, N''))), N''), " +
                      "N'(osoba ' + CONVERT(nvarchar(12), o.Id) + N')') AS nazwa\n" +
                      "FROM ModelDanychContainer.Osoby o\n" +
                      "OUTER APPLY (SELECT TOP 1 u1.Nazwa FROM ModelDanychContainer.Uzytkownicy u1 WHERE u1.Osoba_Id = o.Id " +
                      "ORDER BY u1.IsInRecycleBin, u1.Id) u\n" +
                      "WHERE o.Id IN (SELECT DISTINCT COALESCE(WystawilaOsobaId, OdebralaOsobaId) FROM ModelDanychContainer.Dokumenty) ORDER BY nazwa"),
            Z(ESlownik.GrupyTowarow,   "SELECT Id, Nazwa FROM ModelDanychContainer.GrupyAsortymentu WHERE IsInRecycleBin = 0 ORDER BY Nazwa"),
            Z(ESlownik.CechyTowarow,   "SELECT Id, Nazwa FROM ModelDanychContainer.CechyAsortymentu WHERE IsInRecycleBin = 0 ORDER BY Nazwa"),
            Z(ESlownik.GrupyKontrahentow,
                      "SELECT Id, Nazwa FROM ModelDanychContainer.Grupy WHERE Id IN (SELECT DISTINCT Grupy_Id FROM ModelDanychContainer.PodmiotGrupa) ORDER BY Nazwa"),
            Z(ESlownik.CechyKontrahentow,
                      "SELECT Id, Nazwa FROM ModelDanychContainer.Cechy WHERE Id IN (SELECT DISTINCT Cechy_Id FROM ModelDanychContainer.CechaPodmiot) ORDER BY Nazwa"),
            Z(ESlownik.Wojewodztwa,    "SELECT Id, Nazwa FROM ModelDanychContainer.Wojewodztwa WHERE Id IN (SELECT DISTINCT Wojewodztwo_Id FROM ModelDanychContainer.AdresySzczegoly) ORDER BY Nazwa"),
            Z(ESlownik.Panstwa,        "SELECT Id, Nazwa FROM ModelDanychContainer.Panstwa WHERE Id IN (SELECT DISTINCT Panstwo_Id FROM ModelDanychContainer.Adresy) ORDER BY Nazwa"),
            Z(ESlownik.Producenci,
                      "SELECT p.Id, p.NazwaSkrocona FROM ModelDanychContainer.Podmioty p WHERE p.Id IN (SELECT DISTINCT Podmiot_Id FROM ModelDanychContainer.DaneAsortymentuDlaPodmiotow WHERE (Rola & 1) = 1) ORDER BY p.NazwaSkrocona"),
            Z(ESlownik.Dostawcy,
                      "SELECT p.Id, p.NazwaSkrocona FROM ModelDanychContainer.Podmioty p WHERE p.Id IN (SELECT DISTINCT Podmiot_Id FROM ModelDanychContainer.DaneAsortymentuDlaPodmiotow WHERE AsortymentDlaKtoregoDostawcaPodstawowy_Id IS NOT NULL) ORDER BY p.NazwaSkrocona"),
            Z(ESlownik.Waluty,
                      "SELECT Id, Symbol FROM ModelDanychContainer.Waluty " +
                      "WHERE Id IN (SELECT DISTINCT Dokument_Waluta_Id FROM ModelDanychContainer.Dokumenty " +
                      "UNION SELECT DISTINCT Waluta_Id FROM ModelDanychContainer.Rozrachunki) ORDER BY Symbol"),
            Z(ESlownik.PoziomyCen,     "SELECT Id, Nazwa FROM ModelDanychContainer.PoziomyCen ORDER BY Nazwa"),
            Z(ESlownik.StawkiVat,      "SELECT Id, Symbol + N' — ' + Nazwa FROM ModelDanychContainer.StawkiVat ORDER BY KolejnoscDlaSprzedazy, Symbol"),
            Z(ESlownik.FormyPlatnosci,
                      "SELECT Id, Nazwa FROM ModelDanychContainer.FormyPlatnosci WHERE Aktywna = 1 " +
                      "OR Id IN (SELECT DISTINCT FormaPlatnosciId FROM ModelDanychContainer.Dokumenty) ORDER BY Nazwa"),
            Z(ESlownik.Branze,         "SELECT Id, Nazwa FROM ModelDanychContainer.Branze ORDER BY Nazwa"),
            Z(ESlownik.Regiony,        "SELECT Id, Nazwa FROM ModelDanychContainer.Regiony ORDER BY Nazwa"),
            Z(ESlownik.ZrodlaPozyskania, "SELECT Id, Nazwa FROM ModelDanychContainer.ZrodlaPozyskania ORDER BY Nazwa"),
            Z(ESlownik.Istotnosci,
                      "SELECT Id, Nazwa FROM ModelDanychContainer.IstotnosciKlienta ORDER BY Nazwa"),
            Z(ESlownik.RodzajeTowaru,  "SELECT Id, Nazwa FROM ModelDanychContainer.RodzajeAsortymentu ORDER BY Id"),
            Z(ESlownik.TransakcjeHandlowe,
                      "SELECT Id, Nazwa + N' (' + Symbol + N')' FROM ModelDanychContainer.TransakcjeHandlowe " +
                      "WHERE RodzajOperacjiHandlowej = 1 ORDER BY Kolejnosc, Symbol"),
            Z(ESlownik.TypyDokSprzedazy, SqlTypyDokumentow("'DokumentDS', 'DokumentKDS'")),
            Z(ESlownik.TypyDokZakupu, SqlTypyDokumentow("'DokumentDZ', 'DokumentKDZ', 'DokumentZD'")),
            Z(ESlownik.TypyDokMagazynowych, SqlTypyDokumentow(
                      "'DokumentPZ', 'DokumentPW', 'DokumentMMP', 'DokumentKPZ', 'DokumentKPW', " +
                      "'DokumentWZ', 'DokumentRW', 'DokumentMMW', 'DokumentKWZ', 'DokumentKRW'")),
    };

    public static SlownikiPodmiotu Wczytaj(DanePolaczenia dane, int limitSek, CancellationToken anulowanie, bool wymus = false)
    {
        // Server and database together form the key, so the same database name on two servers gets
        // separate entries.
        string klucz = dane.Serwer + "|" + dane.Baza;
        SlownikiPodmiotu s;
        // A cached copy younger than 10 minutes is returned unless wymus is set: loaded 9.5
        // minutes ago it is reused, at 10 minutes it is reloaded.
        if (!wymus && _cache.TryGetValue(klucz, out s) && (DateTime.Now - s.Wczytano).TotalMinutes < 10) return s;
        s = new SlownikiPodmiotu(dane.Baza);
        // Per-query timeout clamped to 5–30 seconds: 2 gives 5, 12 stays 12, 60 gives 30.
        int limitSlownika = Math.Min(Math.Max(limitSek, 5), 30);     // słowniki są krótkie — ale i tak pod siatką bezpieczeństwa
        Func<string, IDictionary<string, object>, DataTable> q =
            (sql, p) => BazaSubiekta.WykonajTabele(dane, sql, p, limitSlownika, anulowanie);
        // Queries run one by one with the same timeout and token; an OperationCanceledException
        // from any of them leaves the method before the cache is touched.
        foreach (KeyValuePair<ESlownik, string> z in Zapytania) s.Zaladuj(z.Key, q, z.Value);
        s.Wczytano = DateTime.Now;
        // The new set replaces the cached one even when Bledy has entries, so a partial load is
        // served until it ages out or wymus forces a reload.
        _cache[klucz] = s;
        return s;
    }

    /// <summary>
    /// Słownik obliczany na żywo z zapytania listy raportu — wszystkie nie-puste wartości wymiaru.
    /// </summary>
    public static List<PozycjaSlownika> ZZapytania(DefinicjaRaportu def, DefinicjaFiltru filtr,
        ParametryRaportu par, KontekstRaportu ctx, CancellationToken anulowanie)
    {
        Zapytanie z = BudowniczyZapytania.ZbudujListe(def, filtr, par, par.Okres, ctx);
        // Runs the report's list query through its own context; the query's first two columns
        // become key and name.
        return Pozycje(ctx.Wykonaj(z.Sql, z.Parametry, anulowanie));
    }

    private static List<PozycjaSlownika> Pozycje(DataTable t)
    {
        var lst = new List<PozycjaSlownika>();
        foreach (DataRow row in t.Rows)
        {
            // Invariant culture keeps numeric ids free of culture-specific formatting; DBNull
            // converts to an empty string, so such rows are skipped below.
            string k = Convert.ToString(row[0], System.Globalization.CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(k)) continue;
            string n = Tekst(row[1]);
            // A blank name is replaced by "(bez nazwy) " plus the key, e.g. key 42 with a NULL
            // name gives "(bez nazwy) 42".
            lst.Add(new PozycjaSlownika(k, string.IsNullOrWhiteSpace(n) ? "(bez nazwy) " + k : n));
        }
        return lst;
    }

    private void Zaladuj(ESlownik slownik, Func<string, IDictionary<string, object>, DataTable> q, string sql)
    {
        // Cancellation is rethrown so the whole load stops; any other exception is recorded in
        // Bledy and the dimension gets an empty list, letting the remaining queries run.
        try { Dane[slownik] = Pozycje(q(sql, null)); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Bledy.Add(slownik + ": " + ex.Message);
            Dane[slownik] = new List<PozycjaSlownika>();
        }
    }

    private static string Tekst(object o)
    {
        // Null and DBNull give an empty string; anything else is converted with invariant culture
        // and trimmed.
        return o == null || o == DBNull.Value ? "" : Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture).Trim();
    }

    /// <summary>Czy wymiar ma zdefiniowaną listę bez odpytywania bazy.</summary>
    public static bool JestStaly(ESlownik s)
    {
        // True only for dimensions Stale fills, which in the switch below is PrzedzialyWieku
        // alone.
        List<PozycjaSlownika> l = Stale(s); return l != null && l.Count > 0;
    }

    /// <summary>Lista na sztywno. Pusta dla wymiarów dynamicznych.</summary>
    public static List<PozycjaSlownika> Stale(ESlownik s)
    {
        switch (s)
        {
            // A new list on each call, so a caller may change it without affecting later calls;
            // keys "1" to "7" run from on time to over 90 days.
            case ESlownik.PrzedzialyWieku: return new List<PozycjaSlownika>(new[] {
                new PozycjaSlownika("1", "w terminie"),   new PozycjaSlownika("2", "1–7 dni"),
                new PozycjaSlownika("3", "8–14 dni"),     new PozycjaSlownika("4", "15–30 dni"),
                new PozycjaSlownika("5", "31–60 dni"),    new PozycjaSlownika("6", "61–90 dni"),
                new PozycjaSlownika("7", "ponad 90 dni") });
        }
        // Empty rather than null, so callers can iterate the result directly.
        return new List<PozycjaSlownika>();
    }
}
