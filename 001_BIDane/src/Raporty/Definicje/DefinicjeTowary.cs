/*
 * Registers the assortment reports in the report catalog. Each Konfiguruj… method looks up a
 * report by id in KatalogRaportow and fills it through a fluent chain: data source, measures,
 * dimensions, filters, tiles, chart and explanation text. Measures, dimensions and filters carry
 * SQL fragments, and the private constants at the top are spliced into several of them so that a
 * formula and the filter built from it stay identical. Konfiguruj is the public entry and calls
 * the sales, stock, rotation and item-register groups in turn. Two sales reports also get
 * DoliczStany as a post-step; it runs a second aggregate query over a lazily built stock
 * definition and merges its columns into the sales rows by dimension key.
 */
using System.Data;

namespace BI.Dane.Raporty.Definicje;

/// <summary>
/// Raporty asortymentowe: sprzedaż (wspólne wymiary ze sprzedażą), ABC, centrum marży, stany, rotacje,
/// propozycja zamówienia, higiena kartoteki oraz eksport rejestru towarów (progi na parametrach).
/// </summary>
public static class DefinicjeTowary
{
    /// <summary>Średnia dzienna sprzedaż z okresu (wspólny fragment stanów × sprzedaży).</summary>
    private const string SrDzienna = "(ISNULL(sp.ilosc, 0) / CONVERT(decimal(18, 6), @dni))";

    /// <summary>Wiek najstarszej dostawy z pozostałą ilością (w dniach).</summary>
    private const string WiekZapasu = "DATEDIFF(day, s.najstarsza, @dzis)";

    /// <summary>Czas dostawy z karty asortymentu; brak wartości traktujemy jako zakup z dnia na dzień.</summary>
    private const string CzasDostawy = "ISNULL(t.LiczbaDniDoRealizacjiDostawcy, 0)";

    /// <summary>Cena zakupu asortymentu dla formuł plan-vs-real: cena ewidencyjna, a gdy pusta — cena kalkulacyjna z cennika.</summary>
    private const string CenaZakupu = "ISNULL(NULLIF(t.CenaEwidencyjna, 0), ISNULL(c.CenaKalkulacyjna, 0))";

    /// <summary>Rodzaj rekordu w słowniku asortymentu: towar TW i katalogowy KT.</summary>
    private const string Towarowy = "ra.Symbol IN ('TW', 'KT')";

    // --- Wspólne filtry flag kartoteki (TOW-19) — trzymane jako const, żeby formuła i filtr nie rozjechały się ---
    private const string FlagaBezGrupy = "t.Grupa_Id IS NULL";
    /// <summary>
    /// Only TW and KT kinds can be flagged for a missing sales price, and a missing or zero
    /// c.CenaNetto both count. Like the other Flaga constants, this text is shared by the problem
    /// count, the problem list and its own toggle in TOW-19, so editing it changes all three at
    /// once.
    /// </summary>
    private const string FlagaBezCeny = "ra.Symbol IN ('TW', 'KT') AND ISNULL(c.CenaNetto, 0) = 0";
    /// <summary>
    /// Needs a positive sales price, so an item with no price is reported only by FlagaBezCeny and
    /// not twice. For example, CenaNetto 8 with CenaEwidencyjna 10 sets the flag, while CenaNetto 0
    /// does not.
    /// </summary>
    private const string FlagaPonizej = "c.CenaNetto > 0 AND c.CenaNetto < t.CenaEwidencyjna";
    /// <summary>
    /// Only TW rows are checked. ISNULL turns a missing ean row into '', so a missing code and an
    /// empty code are the same problem.
    /// </summary>
    private const string FlagaBezEan = "ra.Symbol = 'TW' AND ISNULL(ean.Kod, '') = ''";
    /// <summary>
    /// Limited to TW. The flag rests on the dsx row being absent, while TOW-19 asks for the "dost"
    /// source when this flag is used as a filter.
    /// </summary>
    private const string FlagaBezDostawcy = "ra.Symbol = 'TW' AND dsx.Podmiot_Id IS NULL";
    /// <summary>
    /// Any nonzero stock counts, negative stock included. ISNULL makes a missing s row equal to
    /// zero stock, so such a row does not raise the flag.
    /// </summary>
    private const string FlagaKoszZeStanem = "t.IsInRecycleBin = 1 AND ISNULL(s.stan, 0) <> 0";
    /// <summary>
    /// A NULL ls.ostatnia means no sale date was found. Items already in the recycle bin are left
    /// out of this flag whatever their sales.
    /// </summary>
    private const string FlagaNigdy = "ra.Symbol IN ('TW', 'KT') AND ls.ostatnia IS NULL AND t.IsInRecycleBin = 0";
    /// <summary>
    /// Raised when the jm join yields no unit symbol.
    /// </summary>
    private const string FlagaBezJm = "jm.Symbol IS NULL";

    /// <summary>Suma flag problemów (0..10) — sortowanie „najbardziej niepoprawne na górze”.</summary>
    private const string AudytFlagi =
        $"CASE WHEN {FlagaBezGrupy} THEN 1 ELSE 0 END" +
        $" + CASE WHEN {FlagaBezCeny} THEN 1 ELSE 0 END" +
        $" + CASE WHEN {FlagaPonizej} THEN 1 ELSE 0 END" +
        $" + CASE WHEN {FlagaBezEan} THEN 1 ELSE 0 END" +
        $" + CASE WHEN {FlagaBezDostawcy} THEN 1 ELSE 0 END" +
        $" + CASE WHEN {FlagaKoszZeStanem} THEN 1 ELSE 0 END" +
        $" + CASE WHEN {FlagaNigdy} THEN 1 ELSE 0 END" +
        $" + CASE WHEN {FlagaBezJm} THEN 1 ELSE 0 END" +
        " + CASE WHEN ISNULL(dupl.n, 0) > 1 THEN 1 ELSE 0 END" +
        " + CASE WHEN ISNULL(dupl_ean.n, 0) > 1 THEN 1 ELSE 0 END";

    /// <summary>Liczba problemów pozycji (0..10) — kryterium filtra.</summary>
    private const string AudytLiczba =
        "(" + AudytFlagi + ")";

    /// <summary>Lista problemów pozycji po przecinku (puste = pozycja poprawna).</summary>
    private const string AudytOpis =
        "STUFF(" +
        "CASE WHEN " + FlagaBezGrupy + " THEN ', bez grupy' ELSE '' END" +
        " + CASE WHEN " + FlagaBezCeny + " THEN ', bez ceny sprzedaży' ELSE '' END" +
        " + CASE WHEN " + FlagaPonizej + " THEN ', cena sprzedaży poniżej ewidencyjnej' ELSE '' END" +
        " + CASE WHEN " + FlagaBezEan + " THEN ', bez kodu kreskowego' ELSE '' END" +
        " + CASE WHEN " + FlagaBezDostawcy + " THEN ', bez dostawcy' ELSE '' END" +
        " + CASE WHEN " + FlagaKoszZeStanem + " THEN ', w koszu ze stanem' ELSE '' END" +
        " + CASE WHEN " + FlagaNigdy + " THEN ', nigdy niesprzedany' ELSE '' END" +
        " + CASE WHEN " + FlagaBezJm + " THEN ', bez jednostki miary' ELSE '' END" +
        " + CASE WHEN ISNULL(dupl.n, 0) > 1 THEN ', zdublowana nazwa' ELSE '' END" +
        " + CASE WHEN ISNULL(dupl_ean.n, 0) > 1 THEN ', zdublowany kod kreskowy' ELSE '' END," +
        " 1, 2, '')";

    /// <summary>Miary stanu doliczane do wyników raportów sprzedaży.</summary>
    private static readonly string[] MiaryStanuWSprzedazy = ["stan", "rez", "dostepne"];

    /// <summary>
    /// Cache for StanyDef. It stays null until the first merge needs it and is then reused for
    /// every later merge.
    /// </summary>
    private static DefinicjaRaportu? _stanyDef;

    /// <summary>
    /// Pomocnicza definicja stanów na źródle <see cref="Zrodla.Stany"/> dla doliczania stanów do raportów sprzedaży.
    /// Budowana leniwie: wyłącznie gdy doliczanie jest potrzebne.
    /// </summary>
    private static DefinicjaRaportu StanyDef()
    {
        // The helper uses the same MiaryStanu, WymiaryStanu and FiltryStanu as the stock reports.
        // The dimension ids checked in DoliczStany and the "bez_zablokowanych" filter changed
        // there therefore come from those methods.
        return _stanyDef ??= new DefinicjaRaportu(
            "TOW-11#stany", EModul.Towary, "",
            "Stany (pomocniczy)", "",
            false)
            .Agregat(Zrodla.Stany)
            .Miary_(MiaryStanu())
            .Wymiary_(WymiaryStanu())
            .Filtry_(FiltryStanu());
    }

    /// <summary>
    /// Dolicza stany, rezerwacje i ilość dostępną na dziś (zapytanie stanów <see cref="Zrodla.Stany"/>) do wyniku raportu
    /// sprzedaży asortymentu. Wykonuje dodatkowe zapytanie stanów grupowane wymiarami wyniku sprzedażowego i uzgadnia
    /// wiersze po kluczu wymiarów.
    /// <para>
    /// Pomijane przy tabeli przestawnej, przy wyniku bez wymiarów lub bez wierszy oraz gdy któryś wymiar nie istnieje
    /// w definicji stanów (np. okres, kontrahent) albo jest magazynem. Wiersze sprzedaży bez odpowiednika w stanach
    /// zostają z pustymi kolumnami stanu.
    /// </para></summary>
    private static void DoliczStany(WynikRaportu w, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
    {
        // A pivoted result has no plain row-per-key layout to merge into, and with no dimension
        // columns or no rows there is nothing to match. In each of these cases the sales result is
        // left unchanged.
        if (par.Przestawna != EGranulacja.Brak || w.KolumnyWymiarow.Count == 0 || w.Tabela.Rows.Count == 0)
            return;

        // First use here builds and caches the helper definition.
        DefinicjaRaportu defStanow = StanyDef();
        List<string> wymiaryKlucz = [.. w.KolumnyWymiarow.Select(k => k.WymiarId)];
        // One dimension column with a null WymiarId, or with an id the stock definition lacks,
        // stops the merge for the whole result. For example, grouping by towar and a period
        // returns here even though towar alone would match. "magazyn" is refused by id even though
        // WymiaryStanu defines it.
        if (wymiaryKlucz.Any(id => id == null || defStanow.Wymiary.All(x => x.Id != id) || id == "magazyn")) return;

        // The stock query runs on the object returned by Klon, so the changes below are made to
        // parStanow and not to par.
        ParametryRaportu parStanow = par.Klon();
        // Same dimension ids in the same order as the sales result, so the key columns of both
        // tables line up one to one.
        parStanow.Wymiary = wymiaryKlucz;
        // Only the three quantities merged below are requested.
        parStanow.Miary = [.. MiaryStanuWSprzedazy];
        // Comparison and pivot are switched off so the stock result has one plain row per
        // dimension key.
        parStanow.Porownanie = EPorownanie.Brak;
        parStanow.Przestawna = EGranulacja.Brak;
        // Setting the toggle text to "0" turns off the recycle-bin exclusion that FiltryStanu
        // enables by default, so stock is also computed for items in the recycle bin.
        parStanow.Filtr("bez_zablokowanych")!.Tekst = "0";
        // A second, separate aggregate query over Zrodla.Stany using the stock definition.
        WynikRaportu wynikStanow = SilnikRaportow.WykonajAgregat(defStanow, parStanow, ctx, ct);
        // Each key column comes from KolumnaKlucza when set, otherwise from the column name. The
        // sales side uses the same rule, so both key strings are built alike.
        List<string> kluczeStanow = [.. wynikStanow.KolumnyWymiarow.Select(k => k.KolumnaKlucza ?? k.Nazwa)];
        // Ordinal comparison keeps the key match exact and case-sensitive. If two stock rows give
        // the same key, the later one overwrites the earlier.
        Dictionary<string, DataRow> stanyPoKluczu = new Dictionary<string, DataRow>(StringComparer.Ordinal);
        foreach (DataRow r in wynikStanow.Tabela.Rows) stanyPoKluczu[Wspolne.KluczWiersza(r, kluczeStanow)] = r;

        // Built from the sales result's own columns; names may differ from the stock side while
        // the dimension order matches.
        List<string> kluczeSprzedazy = [.. w.KolumnyWymiarow.Select(k => k.KolumnaKlucza ?? k.Nazwa)];
        // Columns are added before the loop so every sales row has them. Rows left unmatched keep
        // DBNull in all three columns.
        foreach (string m in MiaryStanuWSprzedazy) w.Tabela.Columns.Add(m, typeof(decimal));
        foreach (DataRow r in w.Tabela.Rows)
        {
            // No stock row for this key: the row is skipped, so its stock cells stay empty rather
            // than zero.
            if (!stanyPoKluczu.TryGetValue(Wspolne.KluczWiersza(r, kluczeSprzedazy), out DataRow? s)) continue;
            // Copies stan, rez and dostepne by name; the names equal the measure ids requested for
            // the stock query.
            foreach (string m in MiaryStanuWSprzedazy) r[m] = s[m];
        }

        // Column descriptions are appended after the data so the result's column list covers the
        // new DataTable columns. All three columns are summed in totals.
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "stan", Naglowek = "Stan bieżący", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma,
            Opis = "Stan magazynowy dziś (wszystkie magazyny albo te z filtra „Magazyn”) — obok sprzedaży z okresu." });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "rez", Naglowek = "Rezerwacje", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma,
            Opis = "Rezerwacje (dziś)." });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "dostepne", Naglowek = "Dostępne", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma,
            Opis = "Stan bez rezerwacji (dziś)." });
    }

    /// <summary>Filtry definicji stanów.</summary>
    private static IEnumerable<DefinicjaFiltru> FiltryStanu()
    {
        // {in} is the placeholder for the chosen warehouse ids in the condition on s.mag_id.
        yield return new DefinicjaFiltru("magazyn", "Magazyn", ESlownik.Magazyny, "s.mag_id IN ({in})");

        // The shared assortment filters follow, so stock reports narrow assortment the same way as
        // every report that uses Wspolne.FiltryTowaru.
        foreach (DefinicjaFiltru f in Wspolne.FiltryTowaru()) yield return f;

        // The default "1" hides items in the recycle bin; DoliczStany overrides it with "0" for
        // its helper query.
        yield return new DefinicjaFiltru("bez_zablokowanych", "Bez usuniętych (w koszu)", ETypFiltru.Przelacznik,
            "t.IsInRecycleBin = 0", "1");
    }

    /// <summary>Miary definicji stanów.</summary>
    private static IEnumerable<Miara> MiaryStanu()
    {
        // stan includes reserved goods; dostepne below is what remains after reservations.
        yield return new Miara("stan", "Stan", "SUM(s.stan)", EFormat.Ilosc, ESumowanie.Suma, true,
            "Stan magazynowy w jednostce podstawowej (towar fizycznie na magazynie, także zarezerwowany).");
        yield return new Miara("rez", "Rezerwacje", "SUM(s.rez)", EFormat.Ilosc, ESumowanie.Suma, true,
            "Rezerwacje (ilościowe i dostaw) z zamówień i dokumentów rezerwujących.");
        yield return new Miara("dostepne", "Dostępne", "SUM(s.dostepne)", EFormat.Ilosc, ESumowanie.Suma, true,
            "Ilość, którą można jeszcze sprzedać (stan bez rezerwacji).");
        yield return new Miara("wartosc", "Wartość magazynu", "SUM(s.wartosc)", EFormat.Kwota, ESumowanie.Suma, true,
            "Σ pozostała ilość partii × cena przyjęcia partii (z kosztami dodatkowymi i korektami kosztu), każda partia zaokrąglona do grosza.");
        // COUNT(DISTINCT) cannot be added across groups, because an item present in two groups
        // would be counted twice. The total is therefore ESumowanie.Brak.
        yield return new Miara("sku", "Pozycje (asortymenty)", "COUNT(DISTINCT s.aso_id)", EFormat.Liczba, ESumowanie.Brak, true, "Liczba różnych asortymentów w grupie.");
        // Counts source rows, one per asortyment and magazyn pair, so unlike sku it adds up across
        // groups.
        yield return new Miara("wiersze", "Asortyment × magazyn", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, false);
        // Counts batches with remaining quantity and is summed across groups.
        yield return new Miara("dostawy", "Dostawy (partie)", "SUM(s.dostawy)", EFormat.Liczba, ESumowanie.Suma, false,
            "Liczba dostaw z pozostałą ilością.");
        // The CASE returns NULL for an empty group instead of dividing by zero. For totals,
        // ESumowanie.Przelicz is given wartosc and sku, the two parts of the ratio, rather than
        // summing row averages. For example, wartosc 10000 over 4 items gives 2500.
        yield return new Miara("sr_wart_sku", "Średnia wartość na asortyment",
                "CASE WHEN COUNT(DISTINCT s.aso_id) > 0 THEN SUM(s.wartosc) / COUNT(DISTINCT s.aso_id) END",
                EFormat.Kwota, ESumowanie.Przelicz, false)
            .Przelicz("wartosc", "sku");
        // Takes the oldest batch in the group, and totals take the maximum too. A group with no
        // batches gives NULL, since DATEDIFF on a NULL date is NULL.
        yield return new Miara("najstarszy", "Najstarsza dostawa (dni)", "MAX(DATEDIFF(day, s.najstarsza, @dzis))",
            EFormat.Dni, ESumowanie.Max, false, "Wiek najstarszej partii z pozostałą ilością.");
    }

    /// <summary>Wymiary definicji stanów.</summary>
    private static IEnumerable<Wymiar> WymiaryStanu()
    {
        // Assortment dimensions come first, followed by warehouse and stock age.
        foreach (Wymiar t in Wspolne.Towar(false)) yield return t;
        // Groups by s.mag_id and shows m.Nazwa, so the warehouse alias m is required.
        yield return new Wymiar("magazyn", "Magazyn", "s.mag_id", "m.Nazwa", EGranulacja.Brak).Wymaga("m");
        // The numeric expression and the text label use the same bands. An oldest remaining
        // delivery 100 days before @dzis gives 2, "2. 3–6 mies.", and no delivery at all gives 0.
        // The numeric prefix in each label keeps text order equal to numeric order.
        yield return new Wymiar("wiek", "Wiek zapasu",
                "CASE WHEN s.najstarsza IS NULL THEN 0 WHEN " + WiekZapasu + " <= 90 THEN 1 " +
                "WHEN " + WiekZapasu + " <= 180 THEN 2 WHEN " + WiekZapasu + " <= 365 THEN 3 ELSE 4 END",
                "CASE WHEN s.najstarsza IS NULL THEN '0. bez dostawy' WHEN DATEDIFF(day, s.najstarsza, @dzis) <= 90 THEN '1. 0–3 mies.' " +
                "WHEN DATEDIFF(day, s.najstarsza, @dzis) <= 180 THEN '2. 3–6 mies.' WHEN DATEDIFF(day, s.najstarsza, @dzis) <= 365 THEN '3. 6–12 mies.' ELSE '4. ponad 12 mies.' END",
                EGranulacja.Brak)
            .ZOpisem("Od najstarszej dostawy z pozostałą ilością.", false);
    }

    /// <summary>Konfiguruje w katalogu wszystkie raporty asortymentowe.</summary>
    public static void Konfiguruj()
    {
        // Each group looks up only its own report ids, so the groups can be configured in any
        // order.
        KonfigurujSprzedazAsortymentu();
        KonfigurujStany();
        KonfigurujRotacje();
        KonfigurujKartoteke();
    }

    /// <summary>
    /// Trzy raporty sprzedaży asortymentu (TOW-01/08/11) na wspólnym źródle <see cref="Zrodla.Sprzedaz"/>
    /// i wspólnych wymiarach/miarach (<see cref="Wspolne"/>).
    /// </summary>
    private static void KonfigurujSprzedazAsortymentu()
    {
        // All three reports share Zrodla.Sprzedaz and Wspolne.FiltrySprzedazy; only TOW-01 and
        // TOW-11 receive the stock merge.
        KonfigurujTow01();
        KonfigurujTow08();
        KonfigurujTow11();
    }

    /// <summary>TOW-01 — sprzedaż wg asortymentu + „Klasa ABC” (udział w sprzedaży) i wykres Pareto.</summary>
    private static void KonfigurujTow01()
    {
        // DoliczStany is attached through Potem. Its parameters are the finished WynikRaportu plus
        // the run's parameters, context and cancellation token, and it adds stock columns only
        // when the grouping passes its checks.
        KatalogRaportow.Znajdz("TOW-01")
            .Agregat(Zrodla.Sprzedaz)
            .Miary_(Wspolne.MiarySprzedazy())
            .Wymiary_(Wspolne.Towar(true))
            .Wymiary_(Wspolne.Czas())
            .Wymiary_(Wspolne.Dokument())
            .Wymiary_(Wspolne.Kontrahent("Kontrahent"))
            .Filtry_(Wspolne.FiltrySprzedazy())
            .Domyslnie("towar")
            .Kafle("netto", "marza", "ilosc", "klienci")
            .Wykres(EWykres.Pareto)
            .ABC()
            .Drazenie_(EDrazenie.Dokumenty)
            .Potem(DoliczStany)
            .Objasnij("Klasa ABC: asortyment uporządkowany od największej sprzedaży netto; A = pozycje, które łącznie dają 80 % sprzedaży, B = kolejne 15 %, C = ostatnie 5 %. Klasa A to zwykle 10–20 % pozycji — tych nie może zabraknąć na stanie. Klasa C zajmuje półkę i kapitał; sprawdź je w raporcie „Martwy i wolno rotujący zapas”. Zmień miarę główną na „Marża”, żeby zobaczyć ABC wg zysku, a nie obrotu. Porównując z zestawieniami sprzedaży Subiekta nexo, ustaw w nich Oddział i Magazyn na „(dowolny)”, bo domyślnie liczą tylko oddział zalogowanego użytkownika, a później pamiętają ostatnio wybrane ustawienia. Przy fakturach w walucie obcej wynik może się różnić o 1 do 3 groszy: nexo zaokrągla dopiero sumę, a ten raport każdą pozycję, tak jak na dokumencie.");
    }

    /// <summary>
    /// TOW-08 — centrum marży: procent narzutu/marży, straty, plan-vs-real (<c>marza_plan</c> z cennika bazowego)
    /// i liczebniki pozycji poniżej progu/kosztu; domyślne kolumny to te marżowe.
    /// </summary>
    private static void KonfigurujTow08()
    {
        // marza_min and marza_max only look at lines with x.korekta = 0 and w.szac = 0 for items
        // with ra.StanyMagazynowe = 1. NULLIF turns a zero netto into NULL, which MIN and MAX
        // skip; netto 100 with koszt 90 gives 10. marza_plan reads the price list through alias c,
        // hence Wymaga("c"). The "prog" filter has no SQL condition and serves only as a
        // parameter, with default 5.
        KatalogRaportow.Znajdz("TOW-08")
            .Agregat(Zrodla.Sprzedaz)
            .Miary_(DefinicjeDokumenty.MiaryRozszerzone())
            .Miara(new Miara("marza_min", "Min marża % pozycji",
                "MIN(CASE WHEN x.korekta = 0 AND w.szac = 0 AND ra.StanyMagazynowe = 1 THEN (w.netto - w.koszt) / NULLIF(w.netto, 0) * 100 END)",
                EFormat.Procent, ESumowanie.Min, true, "Najgorsza pojedyncza sprzedaż w grupie (pozycje towarowe z kosztem z wydania)."))
            .Miara(new Miara("marza_max", "Max marża % pozycji",
                "MAX(CASE WHEN x.korekta = 0 AND w.szac = 0 AND ra.StanyMagazynowe = 1 THEN (w.netto - w.koszt) / NULLIF(w.netto, 0) * 100 END)",
                EFormat.Procent, ESumowanie.Max, false))
            .Miara(new Miara("marza_plan", "Marża planowana % (cennik)",
                "MAX((c.CenaNetto - c.CenaKalkulacyjna) / NULLIF(c.CenaNetto, 0) * 100)",
                EFormat.Procent, ESumowanie.Max, true,
                "Marża z cennika bazowego: (cena netto − cena kalkulacyjna) / cena netto — „planowana”; porównaj z realizowaną.")
                .Wymaga("c"))
            .Wymiary_(Wspolne.Towar(true))
            .Wymiary_(Wspolne.Kontrahent("Kontrahent"))
            .Wymiary_(Wspolne.Dokument())
            .Wymiary_(Wspolne.Czas())
            .Filtry_(Wspolne.FiltrySprzedazy())
            .Filtr(new DefinicjaFiltru("prog", "Próg marży % (alarm)", ETypFiltru.Liczba, null, "5").Parametr())
            .Wymiar(Wspolne.PrzedzialMarzy())
            .Domyslnie("towar")
            .Kafle("netto", "marza", "marza_proc", "poz_ponizej")
            .SpadekDobry("poz_ponizej", "poz_ponizej_progu", "strata_ponizej")
            .Wykres(EWykres.SlupkiPoziome)
            .Drazenie_(EDrazenie.Dokumenty)
            .Objasnij("Marża realizowana per asortyment (netto − koszt z dostaw) obok planowanej z cennika bazowego. " +
                      "Kolumny „Pozycje poniżej kosztu” i „poniżej progu” wskazują sprzedaż ze stratą lub z marżą poniżej progu z parametrów. " +
                      "Co zrobić: dwuklik na pozycji → dokumenty → zobacz, kto i komu sprzedał poniżej kosztu (błędna cena zakupu na PZ? rabat handlowca? promocja?). " +
                      "Dodaj „Kontrahent” jako drugi poziom, żeby dostać macierz asortyment × klient. Porównując z zestawieniami sprzedaży Subiekta nexo, ustaw w nich Oddział i Magazyn na „(dowolny)”, bo domyślnie liczą tylko oddział zalogowanego użytkownika, a później pamiętają ostatnio wybrane ustawienia. Przy fakturach w walucie obcej wynik może się różnić o 1 do 3 groszy: nexo zaokrągla dopiero sumę, a ten raport każdą pozycję, tak jak na dokumencie.");
        // After the chain, five measures from DefinicjeDokumenty.MiaryRozszerzone are marked as
        // default. An id with no matching measure is passed over without error, and the report is
        // looked up again for each id.
        foreach (string id in new[] { "narzut_proc", "poz_ponizej", "strata_ponizej", "poz_ponizej_progu", "szac_proc" })
            foreach (Miara m in KatalogRaportow.Znajdz("TOW-08").Miary)
                if (m.Id == id) m.Domyslna = true;
    }

    /// <summary>TOW-11 — przegląd sprzedaży wg atrybutów asortymentu (grupa, cecha, producent, dostawca, rodzaj/VAT/PKWiU).</summary>
    private static void KonfigurujTow11()
    {
        // Same sales source as TOW-01, plus the line VAT dimension, with grupatw as the default
        // grouping. The stock merge adds columns only when every grouping is also a stock
        // dimension, so grouping by period or customer leaves them out.
        KatalogRaportow.Znajdz("TOW-11")
            .Agregat(Zrodla.Sprzedaz)
            .Miary_(Wspolne.MiarySprzedazy())
            .Wymiary_(Wspolne.Towar(true))
            .Wymiar(Wspolne.VatPozycji())
            .Wymiary_(Wspolne.Dokument())
            .Wymiary_(Wspolne.Czas())
            .Wymiary_(Wspolne.Kontrahent("Kontrahent"))
            .Filtry_(Wspolne.FiltrySprzedazy())
            .Domyslnie("grupatw")
            .Kafle("netto", "marza", "marza_proc", "ilosc")
            .Wykres(EWykres.Kolowy)
            .Udzial()
            .Drazenie_(EDrazenie.Dokumenty)
            .Potem(DoliczStany)
            .Objasnij("Sprzedaż w przekroju atrybutów kartoteki: grupa, cecha (asortyment z kilkoma cechami liczy się w każdej), producent, dostawca podstawowy, rodzaj, stawka VAT, PKWiU. Włącz „Okresy w kolumnach”, żeby zobaczyć, czy struktura sprzedaży zmienia się w czasie. Sprzedaż i stan w jednej tabeli: kolumny „Stan bieżący”, „Rezerwacje” i „Dostępne” pokazują dzisiejszy stan magazynu wiersza (wszystkie magazyny albo te z filtra „Magazyn”) obok sprzedaży z okresu — przy grupowaniu po atrybutach asortymentu; przy grupowaniu po okresie lub kliencie kolumn stanu nie ma. Porównując z zestawieniami sprzedaży Subiekta nexo, ustaw w nich Oddział i Magazyn na „(dowolny)”, bo domyślnie liczą tylko oddział zalogowanego użytkownika, a później pamiętają ostatnio wybrane ustawienia. Przy fakturach w walucie obcej wynik może się różnić o 1 do 3 groszy: nexo zaokrągla dopiero sumę, a ten raport każdą pozycję, tak jak na dokumencie.");
    }

    /// <summary>
    /// Two stock reports: valuation on a chosen day (TOW-05) and minimum/optimum levels (TOW-06).
    /// </summary>
    private static void KonfigurujStany()
    {
        KonfigurujTow05();
        KonfigurujTow06();
    }

    /// <summary>TOW-05 — wartość magazynu na dziś lub wstecz (<c>@dzis</c>): stan, wartość wg cen partii, rezerwacje, wiek zapasu.</summary>
    private static void KonfigurujTow05()
    {
        // Reads Zrodla.StanyNaDzien. "dzien" is only a parameter, with no SQL condition and no
        // default value. The shared stock measures, dimensions and filters are reused, plus a
        // stock > 0 toggle that is on by default.
        KatalogRaportow.Znajdz("TOW-05")
            .Agregat(Zrodla.StanyNaDzien)
            .Miary_(MiaryStanu()).Wymiary_(WymiaryStanu())
            .Filtr(new DefinicjaFiltru("dzien", "Stan na dzień", ETypFiltru.Data, null, null).Parametr().Wierzch()
                .ZOpisem("Dziś (domyślnie) = stan bieżący z rezerwacjami; wcześniejszy dzień = " +
                         "stan odtworzony z przyjęć i wydań partii do tego dnia, w cenach przyjęcia obowiązujących tego dnia " +
                         "(jak remanent na dzień). Rezerwacje tylko dla dnia dzisiejszego."))
            .Filtry_(FiltryStanu())
            .Filtr(new DefinicjaFiltru("tylko_ze_stanem", "Tylko ze stanem > 0", ETypFiltru.Przelacznik, "s.stan > 0", "1"))
            .Domyslnie("magazyn").SortujPo("wartosc")
            .Kafle("wartosc", "stan", "sku", "rez")
            .Wykres(EWykres.Kolowy).Udzial()
            .Drazenie_(EDrazenie.Dostawy)
            .Objasnij("Wartość magazynu = suma pozostałych ilości partii × ich cena przyjęcia (z kosztami dodatkowymi i korektami kosztu), każda partia zaokrąglona do grosza — tak wycenia magazyn nexo. „Stan na dzień” cofa raport w czasie: na wybrany dzień program odtwarza z przyjęć i wydań, ile każdej partii było na magazynie, w cenie obowiązującej tego dnia; rezerwacje są tylko dla dnia dzisiejszego. Grupuj po grupie asortymentu, producencie albo dostawcy, żeby zobaczyć, w czym zamrożony jest kapitał; „Wiek zapasu” pokazuje, jak stare są partie. Dwuklik na wierszu → asortymenty, potem dostawy (partie — lista partii pokazuje stan dzisiejszy). Zestawienie Subiekta nexo „Remanent na dzień” może się różnić o kilka groszy przez inne zaokrąglanie wartości partii.");
    }

    /// <summary>TOW-06 — poziomy minimum/optimum, braki, nadwyżki ponad optimum, zamówienia dostawców.</summary>
    private static void KonfigurujTow06()
    {
        // A minimum or optimum of 0 means the level is not set, and it never counts. Minimum 10
        // with stan 4 gives brak_il 6 and braki_n 1; optimum 20 with stan 25 gives nadw_il 5 and
        // nadwyzki_n 1. In "sytuacja" the below-minimum case is tested first, so minimum 10,
        // optimum 5 and stan 7 give 1 although the row is also above optimum. Both toggles are off
        // by default.
        KatalogRaportow.Znajdz("TOW-06")
            .Agregat(Zrodla.Stany)
            .Miary_(MiaryStanu())
            .Miara(new Miara("minimum", "Stan minimalny", "SUM(s.minimum)", EFormat.Ilosc, ESumowanie.Suma, true,
                "Stan minimalny z karty asortymentu (zakładka stanów, per magazyn)."))
            .Miara(new Miara("optimum", "Stan optymalny", "SUM(s.optimum)", EFormat.Ilosc, ESumowanie.Suma, true,
                "Stan optymalny z karty asortymentu (per magazyn) — nexo nie ma stanu maksymalnego."))
            .Miara(new Miara("brak_il", "Brakuje (do minimum)", "SUM(CASE WHEN s.minimum > 0 AND s.stan < s.minimum THEN s.minimum - s.stan ELSE 0 END)",
                EFormat.Ilosc, ESumowanie.Suma, true, "Ile trzeba dokupić, żeby osiągnąć minimum."))
            .Miara(new Miara("do_opt_il", "Do stanu optymalnego", "SUM(CASE WHEN s.optimum > 0 AND s.stan < s.optimum THEN s.optimum - s.stan ELSE 0 END)",
                EFormat.Ilosc, ESumowanie.Suma, false, "Ile brakuje do stanu optymalnego."))
            .Miara(new Miara("braki_n", "Braki (pozycje)", "SUM(CASE WHEN s.minimum > 0 AND s.stan < s.minimum THEN 1 ELSE 0 END)", EFormat.Liczba, ESumowanie.Suma, true,
                "Asortyment × magazyn ze stanem poniżej minimum."))
            .Miara(new Miara("nadw_il", "Ponad optymalny (ilość)", "SUM(CASE WHEN s.optimum > 0 AND s.stan > s.optimum THEN s.stan - s.optimum ELSE 0 END)", EFormat.Ilosc, ESumowanie.Suma, true))
            .Miara(new Miara("nadwyzki_n", "Ponad optymalny (pozycje)", "SUM(CASE WHEN s.optimum > 0 AND s.stan > s.optimum THEN 1 ELSE 0 END)", EFormat.Liczba, ESumowanie.Suma, true))
            .Miara(new Miara("zamowione", "Zamówione u dostawców (ZD)", "SUM(s.w_drodze)", EFormat.Ilosc, ESumowanie.Suma, true,
                "Ilość pozostała na otwartych zamówieniach do dostawców (w drodze)."))
            .Wymiary_(WymiaryStanu())
            .Wymiar(new Wymiar("sytuacja", "Sytuacja",
                "CASE WHEN s.minimum > 0 AND s.stan < s.minimum THEN 1 WHEN s.optimum > 0 AND s.stan > s.optimum THEN 3 ELSE 2 END",
                "CASE WHEN s.minimum > 0 AND s.stan < s.minimum THEN '1. brak (poniżej minimum)' " +
                "WHEN s.optimum > 0 AND s.stan > s.optimum THEN '3. ponad stan optymalny' ELSE '2. w normie' END", EGranulacja.Brak))
            .Filtry_(FiltryStanu())
            .Filtr(new DefinicjaFiltru("tylko_braki", "Tylko braki", ETypFiltru.Przelacznik, "s.minimum > 0 AND s.stan < s.minimum", "0"))
            .Filtr(new DefinicjaFiltru("tylko_nadwyzki", "Tylko ponad optymalny", ETypFiltru.Przelacznik,
                "s.optimum > 0 AND s.stan > s.optimum", "0"))
            .Domyslnie("sytuacja", "towar").SortujPo("brak_il")
            .Kafle("braki_n", "brak_il", "nadwyzki_n", "zamowione")
            .SpadekDobry("braki_n", "brak_il", "nadwyzki_n", "nadw_il")
            .Wykres(EWykres.SlupkiPoziome)
            .Drazenie_(EDrazenie.Dostawy)
            .Objasnij("Stan minimalny i optymalny bierzemy z karty asortymentu w nexo (ustawiane per magazyn). Brak = stan poniżej minimum; „ponad optymalny” = stan wyższy niż optymalny (nexo nie ma stanu maksymalnego — duża nadwyżka nad optymalnym to kandydat do wyprzedaży). " +
                      "„Zamówione u dostawców” to ilość na otwartych ZD — brak z pokryciem w ZD nie wymaga działania. Lista „do zamówienia”: przełącz „Tylko braki” i grupuj po dostawcy podstawowym.");
    }

    /// <summary>
    /// TOW-03 — rotacja (ilościowa i wartościowa) i dni zapasu per asortyment/magazyn;
    /// TOW-04 — martwy/wolno rotujący zapas (stan bieżący vs sprzedaż w oknie); TOW-07 — propozycja zamówienia.
    /// </summary>
    private static void KonfigurujRotacje()
    {
        // Joins period sales onto stock through Zrodla.StanyRotacja, with a 90-day default period.
        // koszt_sprz 30000 against wartosc 10000 gives rotacja 3, and stan 60 at an average of 2 a
        // day gives dni_zapasu 30.
        KatalogRaportow.Znajdz("TOW-03")
            .Agregat(Zrodla.StanyRotacja)
            .Miary_(MiaryStanu()).Miary_(MiaryRotacji()).Wymiary_(WymiaryStanu()).Filtry_(FiltryStanu())
            .Filtr(new DefinicjaFiltru("tylko_ze_stanem", "Tylko ze stanem > 0", ETypFiltru.Przelacznik, "s.stan > 0", "1"))
            .Domyslnie("towar").SortujPo("wartosc")
            .Kafle("wartosc", "koszt_sprz", "rotacja", "dni_zapasu")
            .SpadekDobry("dni_zapasu", "wartosc")
            .Wykres(EWykres.SlupkiPoziome)
            .Drazenie_(EDrazenie.Dostawy)
            .Okres(EPresetOkresu.Ostatnie90Dni)
            .Objasnij("Rotacja = koszt sprzedanego towaru w okresie / obecna wartość zapasu (ile razy w okresie „obrócił się” magazyn; przybliżenie: wartość bieżąca zamiast średniej). " +
                      "Dni zapasu = stan / średnia dzienna sprzedaż z okresu — na ile dni wystarczy towaru przy dotychczasowym tempie. Zmień okres (30/90/365 dni), żeby uśrednić sezonowość. " +
                      "Co zrobić: dni zapasu poniżej czasu dostawy → zamów (raport „Propozycja zamówienia”); setki dni → kandydat do wyprzedaży. Sortuj po „Dni zapasu”, żeby zobaczyć najwolniejsze.");

        // In ostatnia_sprz a never-sold item gets 99999, so MIN over a group picks any real sale
        // first and shows 99999 only when nothing in the group ever sold. bez_sprzedazy is on by
        // default and uses <= 0, so a period whose signed corrections bring quantity to zero or
        // below also counts as no sales.
        KatalogRaportow.Znajdz("TOW-04")
            .Agregat(Zrodla.StanyRotacja)
            .Miary_(MiaryStanu()).Miary_(MiaryRotacji())
            .Miara(new Miara("ostatnia_sprz", "Dni od ostatniej sprzedaży", "MIN(CASE WHEN ls.ostatnia IS NULL THEN 99999 ELSE DATEDIFF(day, ls.ostatnia, @dzis) END)",
                EFormat.Dni, ESumowanie.Min, true, "Najświeższa sprzedaż asortymentu w całej historii (99999 = nigdy).").Wymaga("ls"))
            .Miara(new Miara("ostatnia_dost", "Dni od ostatniej dostawy", "MIN(DATEDIFF(day, s.ostatnia_dostawa, @dzis))",
                EFormat.Dni, ESumowanie.Min, true, "Najświeższa dostawa z pozostałą ilością."))
            .Wymiary_(WymiaryStanu()).Filtry_(FiltryStanu())
            .Filtr(new DefinicjaFiltru("tylko_ze_stanem", "Tylko ze stanem > 0", ETypFiltru.Przelacznik, "s.stan > 0", "1"))
            .Filtr(new DefinicjaFiltru("bez_sprzedazy", "Tylko bez sprzedaży w okresie", ETypFiltru.Przelacznik,
                "ISNULL(sp.ilosc, 0) <= 0", "1").ZOpisem("Asortymenty ze stanem, których nie sprzedano ani razu w wybranym okresie (90/180/365 dni)."))
            .Domyslnie("wiek", "towar").SortujPo("wartosc")
            .Kafle("wartosc", "stan", "sku", "najstarszy")
            .SpadekDobry("wartosc", "stan", "sku", "najstarszy", "wiersze", "dostawy")
            .Wykres(EWykres.SlupkiPoziome)
            .Drazenie_(EDrazenie.Dostawy)
            .Okres(EPresetOkresu.Ostatnie365Dni)
            .Objasnij("Martwy zapas = towar ze stanem, którego nie sprzedano w wybranym okresie (ustaw okres: ostatnie 90, 180 lub 365 dni). „Wartość magazynu” to zamrożony kapitał, „Wiek zapasu” — od najstarszej dostawy, więc długo leżąca partia podnosi też ryzyko przeterminowania. " +
                      "Co zrobić: wyłącz przełącznik „bez sprzedaży”, żeby zobaczyć wolno rotujące (mała sprzedaż przy dużym stanie — kolumna „Dni zapasu”); " +
                      "listę do wyprzedaży grupuj po dostawcy (zwrot?) albo po grupie (promocja). Dwuklik → asortymenty → dostawy z datą i ceną zakupu. " +
                      "Brak sprzedaży jest oceniany osobno w każdym magazynie: towar leżący w jednym magazynie, a sprzedawany z innego, jest tu martwym zapasem. Zestawienie Subiekta nexo „Asortyment niechodliwy” patrzy na całą firmę.");

        KonfigurujPropozycjeZamowienia();
    }

    /// <summary>
    /// TOW-07 — proste progi zamówień bez „AI”: średnia dzienna sprzedaż × (czas dostawy + bufor),
    /// pomniejszona o to, co jest i co jedzie.
    /// </summary>
    private static void KonfigurujPropozycjeZamowienia()
    {
        // Sugerowana ilość: pokrycie na czas dostawy + bufor + dni pokrycia, pomniejszone o dostępne i w drodze.
        // Do zamówienia: jest sprzedaż, a dostępne + w drodze nie pokrywa czasu dostawy + bufora.
        string sugerowane = SrDzienna +
            " * (" + CzasDostawy + " + {p:bufor} + {p:pokrycie}) - s.dostepne - s.w_drodze";
        // {p:bufor} and {p:pokrycie} are placeholders for the parameters defined near the end of
        // the chain below. With an average of 2 a day, lead 5, bufor 7 and pokrycie 30, the
        // suggestion is 2 × 42 − dostepne − w_drodze. With dostepne 10 and w_drodze 10 that is 64,
        // and the order condition 20 <= 2 × 12 = 24 holds. With 20 and 20 the condition fails (40
        // > 24), yet the suggestion is still 44. An item without sales has an average of 0 and
        // fails the first condition.
        string doZamowienia = SrDzienna + " > 0 AND (s.dostepne + s.w_drodze) <= " +
            SrDzienna + " * (" + CzasDostawy + " + {p:bufor})";

        // In the $-strings below, {{p:bufor}} is doubled so interpolation leaves {p:bufor} as
        // literal text; the concatenated strings above need no escaping. Suggested quantities are
        // clipped to 0 per row inside SUM, so an overstocked warehouse does not cancel a shortage
        // in another. Through CenaZakupu, a CenaEwidencyjna of 0 becomes NULL and CenaKalkulacyjna
        // is used, or 0 when that is missing too. dni_do_wyczerpania refers to dostepne_i_zd, a
        // measure added after it; 40 available over 2 a day gives 20.
        KatalogRaportow.Znajdz("TOW-07")
            .Agregat(Zrodla.StanyRotacja)
            .Miara(new Miara("stan", "Stan", "SUM(s.stan)", EFormat.Ilosc, ESumowanie.Suma, true))
            .Miara(new Miara("rez", "Rezerwacje", "SUM(s.rez)", EFormat.Ilosc, ESumowanie.Suma))
            .Miara(new Miara("dostepne", "Dostępne", "SUM(s.dostepne)", EFormat.Ilosc, ESumowanie.Suma, true, "Stan bez rezerwacji."))
            .Miara(new Miara("zamowione", "W drodze (ZD)", "SUM(s.w_drodze)", EFormat.Ilosc, ESumowanie.Suma, true, "Ilość pozostała na otwartych zamówieniach do dostawców."))
            .Miara(new Miara("sprzedaz_il", "Sprzedano w okresie", "SUM(ISNULL(sp.ilosc, 0))", EFormat.Ilosc, ESumowanie.Suma, true))
            .Miara(new Miara("sr_dzienna", "Średnia dzienna", $"SUM({SrDzienna})", EFormat.Ilosc, ESumowanie.Suma, true, "Sprzedana ilość / liczba dni okresu."))
            .Miara(new Miara("dni_do_wyczerpania", "Dni do wyczerpania",
                $"CASE WHEN SUM({SrDzienna}) > 0 THEN SUM(s.dostepne + s.w_drodze) / SUM({SrDzienna}) END",
                EFormat.Dni, ESumowanie.Przelicz, true, "(Dostępne + w drodze) / średnia dzienna — za ile dni skończy się towar przy obecnym tempie.")
                .Przelicz("dostepne_i_zd", "sr_dzienna"))
            .Miara(new Miara("dostepne_i_zd", "Dostępne + w drodze", "SUM(s.dostepne + s.w_drodze)", EFormat.Ilosc, ESumowanie.Suma))
            .Miara(new Miara("lead", "Czas dostawy (dni)", $"MAX({CzasDostawy})", EFormat.Dni, ESumowanie.Max, true, "Liczba dni do realizacji u dostawcy z karty asortymentu."))
            .Miara(new Miara("punkt", "Punkt zamówienia (ilość)", $"SUM({SrDzienna} * ({CzasDostawy} + {{p:bufor}}))",
                EFormat.Ilosc, ESumowanie.Suma, true,
                "Średnia dzienna × (czas dostawy + zapas bezpieczeństwa w dniach). Gdy dostępne + w drodze spada poniżej — czas zamawiać."))
            .Miara(new Miara("do_zamowienia", "Sugerowana ilość", $"SUM(CASE WHEN {sugerowane} > 0 THEN {sugerowane} ELSE 0 END)",
                EFormat.Ilosc, ESumowanie.Suma, true,
                "Pokrycie na (czas dostawy + bufor + dni pokrycia) − dostępne − w drodze; 0 = nie zamawiać."))
            .Miara(new Miara("koszt_zam", "Szacowany koszt zamówienia",
                $"SUM(CASE WHEN {sugerowane} > 0 THEN ({sugerowane}) * {CenaZakupu} ELSE 0 END)", EFormat.Kwota, ESumowanie.Suma, true,
                "Sugerowana ilość × cena ewidencyjna asortymentu (a gdy pusta — cena kalkulacyjna z cennika).").Wymaga("c"))
            .Miara(new Miara("pozycje_zam", "Pozycje do zamówienia", $"SUM(CASE WHEN {doZamowienia} THEN 1 ELSE 0 END)", EFormat.Liczba, ESumowanie.Suma, true,
                "Asortyment × magazyn, gdzie dostępne + w drodze nie pokrywa czasu dostawy + bufora."))
            .Wymiary_(WymiaryStanu()).Filtry_(FiltryStanu())
            .Filtr(new DefinicjaFiltru("bufor", "Zapas bezpieczeństwa (dni)", ETypFiltru.Liczba, null, "7").Parametr()
                .ZOpisem("Dodatkowe dni pokrycia ponad czas dostawy (opóźnienia dostawcy)."))
            .Filtr(new DefinicjaFiltru("pokrycie", "Zamawiaj na (dni)", ETypFiltru.Liczba, null, "30").Parametr()
                .ZOpisem("Ile dni sprzedaży ma pokryć zamówienie."))
            .Filtr(new DefinicjaFiltru("tylko_do_zam", "Tylko do zamówienia", ETypFiltru.Przelacznik, doZamowienia, "1"))
            .Domyslnie("dostawca", "towar").SortujPo("koszt_zam")
            .Kafle("pozycje_zam", "do_zamowienia", "koszt_zam", "zamowione")
            .SpadekDobry("pozycje_zam", "do_zamowienia", "koszt_zam")
            .Wykres(EWykres.SlupkiPoziome)
            .Drazenie_(EDrazenie.Dostawy)
            .Okres(EPresetOkresu.Ostatnie90Dni)
            .Objasnij("Prosty, przewidywalny model (bez „AI”): średnia dzienna sprzedaż z wybranego okresu (30/90 dni) × (czas dostawy z karty asortymentu + zapas bezpieczeństwa) = punkt zamówienia. " +
                      "Gdy dostępne + w drodze (ZD) spada poniżej punktu, pozycja trafia na listę, a sugerowana ilość pokrywa czas dostawy + bufor + „Zamawiaj na (dni)”, pomniejszona o to, co jest i co jedzie. " +
                      "Grupowanie po dostawcy podstawowym daje gotową listę do jednego ZD; koszt = ilość × cena ewidencyjna. " +
                      "Uwaga: sezonowość — przed sezonem wydłuż okres do 365 dni albo zwiększ „Zamawiaj na”. Asortyment bez sprzedaży w okresie nie jest proponowany (średnia 0).");
    }

    /// <summary>Miary rotacji (sprzedaż z okresu doliczona do stanów).</summary>
    private static IEnumerable<Miara> MiaryRotacji()
    {
        // A stock row without period sales has a NULL sp.ilosc, and ISNULL makes it add 0 instead
        // of NULL.
        yield return new Miara("sprzedaz_il", "Sprzedano (ilość)", "SUM(ISNULL(sp.ilosc, 0))", EFormat.Ilosc, ESumowanie.Suma, true, "Ilość sprzedana w okresie (korekty i zwroty ze znakiem).");
        yield return new Miara("sprzedaz_netto", "Sprzedano (netto)", "SUM(ISNULL(sp.netto, 0))", EFormat.Kwota, ESumowanie.Suma);
        yield return new Miara("koszt_sprz", "Koszt sprzedanych", "SUM(ISNULL(sp.koszt, 0))", EFormat.Kwota, ESumowanie.Suma, true, "Koszt własny sprzedanego towaru w okresie.");
        yield return new Miara("dokumenty", "Dokumenty sprzedaży", "SUM(ISNULL(sp.dokumenty, 0))", EFormat.Liczba, ESumowanie.Suma);
        // CONVERT of @dni to decimal keeps the division from truncating to whole units. Because
        // @dni is the same for every row, summing per-row averages equals total sold / @dni; 180
        // sold over 90 days gives 2.
        yield return new Miara("sr_dzienna", "Średnia dzienna sprzedaż", $"SUM({SrDzienna})", EFormat.Ilosc, ESumowanie.Suma, true, "Sprzedana ilość / liczba dni okresu.");
        // Returns NULL when stock value is 0 or less, instead of dividing by it. Totals are
        // recomputed from koszt_sprz and wartosc.
        yield return new Miara("rotacja", "Rotacja (razy w okresie)", $"CASE WHEN SUM(s.wartosc) > 0 THEN SUM(ISNULL(sp.koszt, 0)) / SUM(s.wartosc) END",
                EFormat.Ilosc, ESumowanie.Przelicz, true, "Koszt sprzedanych w okresie / wartość zapasu (bieżąca).")
            .Przelicz("koszt_sprz", "wartosc");
        // Empty when the group had no sales in the period, because the average is then 0.
        yield return new Miara("dni_zapasu", "Dni zapasu", $"CASE WHEN SUM({SrDzienna}) > 0 THEN SUM(s.stan) / SUM({SrDzienna}) END",
                EFormat.Dni, ESumowanie.Przelicz, true, "Stan / średnia dzienna sprzedaż — na ile dni wystarczy zapasu. Puste = brak sprzedaży w okresie.")
            .Przelicz("stan", "sr_dzienna");
    }

    /// <summary>
    /// Two register reports over Zrodla.Towary: data hygiene (TOW-19) and the item export (TOW-20).
    /// </summary>
    private static void KonfigurujKartoteke()
    {
        KonfigurujTow19();
        KonfigurujTow20();
    }

    /// <summary>
    /// TOW-19 — higiena kartoteki: lista asortymentu, u których coś psuje resztę systemu: brak grupy
    /// (raporty grupują do „(brak)”), brak ceny lub cena poniżej zakupu (fałszywa marża planowana),
    /// usunięty ze stanem (wartości magazynu, które nie będą nigdy wydane), nigdy niesprzedany
    /// (kandydat do usunięcia) i zdublowane nazwy/EAN (sprzedaż i stan rozbite na dwie kartoteki).
    /// </summary>
    private static void KonfigurujTow19()
    {
        // Join aliases referenced by AudytLiczba and AudytOpis. The same array is required by both
        // problem columns and by the "tylko_problemy" filter. dsx columns are used under "dost"
        // both here and in TOW-20.
        string[] zrodla = ["c", "ls", "dupl", "dupl_ean", "ean", "dost", "jm"];
        // Rows sort by problem count descending, then by name; an item with no group and a
        // duplicated EAN scores 2 and sorts above single-problem items. "tylko_problemy" is on by
        // default, so only items with at least one flag are listed, while each f_ toggle is off by
        // default and narrows to one problem. Duplicate counts raise a problem only above 1.
        KatalogRaportow.Znajdz("TOW-19")
            .Rejestr(Zrodla.Towary)
            .Kolumna(new KolumnaRejestru("tw_id", "Id", "t.Id", EFormat.Liczba, ESumowanie.Brak, false).Ukryj())
            .Kolumna(new KolumnaRejestru("symbol", "Symbol", "t.Symbol", EFormat.Tekst, ESumowanie.Brak, false))
            .Kolumna(new KolumnaRejestru("nazwa", "Nazwa", "t.Nazwa", EFormat.Tekst, ESumowanie.Brak, false))
            .Kolumna(new KolumnaRejestru("rodzaj", "Rodzaj", "ra.Nazwa", EFormat.Tekst, ESumowanie.Brak, true))
            .Kolumna(new KolumnaRejestru("grupa", "Grupa", "ISNULL(gt.Nazwa, '(brak)')", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("gt"))
            .Kolumna(new KolumnaRejestru("problemy_n", "Liczba problemów", AudytLiczba, EFormat.Liczba, ESumowanie.Suma, false).Wymaga(zrodla))
            .Kolumna(new KolumnaRejestru("problemy", "Problemy", AudytOpis, EFormat.Tekst, ESumowanie.Brak, false).Wymaga(zrodla)
                .ZOpisem("Każdy problem psuje któryś raport: bez grupy → puste „(brak)” w grupowaniach; bez ceny lub cena poniżej zakupu → fałszywa marża planowana; usunięty (w koszu) ze stanem → wartość magazynu bez właściciela; nigdy niesprzedany → kandydat do usunięcia; zdublowana nazwa/EAN → sprzedaż rozbita na dwie kartoteki."))
            .Kolumna(new KolumnaRejestru("stan", "Stan", "ISNULL(s.stan, 0)", EFormat.Ilosc, ESumowanie.Suma, false))
            .Kolumna(new KolumnaRejestru("wartosc", "Wartość mag.", "ISNULL(wp.wartosc, 0)", EFormat.Kwota, ESumowanie.Suma, false))
            .Kolumna(new KolumnaRejestru("cena_ewid", "Cena ewidencyjna", "t.CenaEwidencyjna", EFormat.Kwota, ESumowanie.Brak, false))
            .Kolumna(new KolumnaRejestru("cena", "Cena sprzedaży netto", "c.CenaNetto", EFormat.Kwota, ESumowanie.Brak, false).Wymaga("c"))
            .Kolumna(new KolumnaRejestru("ean", "Kod kreskowy", "ean.Kod", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("ean"))
            .Kolumna(new KolumnaRejestru("dostawca", "Dostawca podst.", "dost.NazwaSkrocona", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("dost"))
            .Kolumna(new KolumnaRejestru("ostatnia_sprz", "Ostatnia sprzedaż", "ls.ostatnia", EFormat.Data, ESumowanie.Brak, false).Wymaga("ls"))
            .Kolumna(new KolumnaRejestru("usuniety", "W koszu", "CASE WHEN t.IsInRecycleBin = 1 THEN 'tak' ELSE '' END", EFormat.Tekst, ESumowanie.Brak, false))
            .Filtry_(Wspolne.FiltryTowaru())
            .Filtr(new DefinicjaFiltru("tylko_problemy", "Tylko z problemami", ETypFiltru.Przelacznik,
                $"({AudytLiczba}) > 0", "1").Wymaga(zrodla))
            .Filtr(new DefinicjaFiltru("f_bez_grupy", "Bez grupy", ETypFiltru.Przelacznik, FlagaBezGrupy, "0"))
            .Filtr(new DefinicjaFiltru("f_bez_ceny", "Bez ceny sprzedaży", ETypFiltru.Przelacznik, FlagaBezCeny, "0").Wymaga("c"))
            .Filtr(new DefinicjaFiltru("f_ponizej", "Cena sprzedaży < ewidencyjnej", ETypFiltru.Przelacznik, FlagaPonizej, "0").Wymaga("c"))
            .Filtr(new DefinicjaFiltru("f_bez_ean", "Bez kodu kreskowego", ETypFiltru.Przelacznik, FlagaBezEan, "0").Wymaga("ean"))
            .Filtr(new DefinicjaFiltru("f_bez_dost", "Bez dostawcy", ETypFiltru.Przelacznik, FlagaBezDostawcy, "0").Wymaga("dost"))
            .Filtr(new DefinicjaFiltru("f_zablok", "W koszu ze stanem", ETypFiltru.Przelacznik, FlagaKoszZeStanem, "0"))
            .Filtr(new DefinicjaFiltru("f_nigdy", "Nigdy niesprzedany", ETypFiltru.Przelacznik, FlagaNigdy, "0").Wymaga("ls"))
            .Filtr(new DefinicjaFiltru("f_dubl", "Zdublowana nazwa lub kod", ETypFiltru.Przelacznik,
                "(ISNULL(dupl.n, 0) > 1 OR ISNULL(dupl_ean.n, 0) > 1)", "0").Wymaga("dupl", "dupl_ean"))
            .Sortuj($"({AudytFlagi}) DESC, t.Nazwa")
            .Drazenie_(EDrazenie.Dostawy)
            .Objasnij("Higiena danych: każdy wiersz to asortyment z co najmniej jednym problemem i wyjaśnieniem w kolumnie „Problemy”. Przełączniki zawężają do jednego rodzaju problemu. Popraw w nexo (grupa, cena, dostawca, EAN) albo scal duplikaty — raporty sprzedaży i magazynu będą wtedy wiarygodne. Dwuklik → dostawy (partie).");
    }

    /// <summary>TOW-20 — eksport kartoteki asortymentu z cenami, stanami i datami.</summary>
    private static void KonfigurujTow20()
    {
        // The export gives one row per item with price-list, stock and date columns. marza_plan
        // uses the same formula as in TOW-08: CenaNetto 100 with CenaKalkulacyjna 75 gives 25, and
        // a zero net price yields NULL. "tylko_ze_stanem" uses <> 0, so negative stock also
        // counts; it is off by default, while recycle-bin items are hidden by default.
        KatalogRaportow.Znajdz("TOW-20")
            .Rejestr(Zrodla.Towary)
            .Kolumna(new KolumnaRejestru("tw_id", "Id", "t.Id", EFormat.Liczba, ESumowanie.Brak, false).Ukryj())
            .Kolumna(new KolumnaRejestru("symbol", "Symbol", "t.Symbol", EFormat.Tekst, ESumowanie.Brak, false))
            .Kolumna(new KolumnaRejestru("nazwa", "Nazwa", "t.Nazwa", EFormat.Tekst, ESumowanie.Brak, false))
            .Kolumna(new KolumnaRejestru("rodzaj", "Rodzaj", "ra.Nazwa", EFormat.Tekst, ESumowanie.Brak, true))
            .Kolumna(new KolumnaRejestru("grupa", "Grupa", "gt.Nazwa", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("gt"))
            .Kolumna(new KolumnaRejestru("cechy", "Cechy", "cechy.lista", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("cechy"))
            .Kolumna(new KolumnaRejestru("producent", "Producent", "prod.NazwaSkrocona", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("prod"))
            .Kolumna(new KolumnaRejestru("dostawca", "Dostawca podst.", "dost.NazwaSkrocona", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("dost"))
            .Kolumna(new KolumnaRejestru("jm", "Jm", "jm.Symbol", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("jm"))
            .Kolumna(new KolumnaRejestru("vat", "VAT sprzedaży", "vat.Symbol", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("vat"))
            .Kolumna(new KolumnaRejestru("ean", "Kod kreskowy", "ean.Kod", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("ean"))
            .Kolumna(new KolumnaRejestru("pkwiu", "PKWiU", "t.PKWiU", EFormat.Tekst, ESumowanie.Brak, false))
            .Kolumna(new KolumnaRejestru("cena_ewid", "Cena ewidencyjna", "t.CenaEwidencyjna", EFormat.Kwota, ESumowanie.Brak, false))
            .Kolumna(new KolumnaRejestru("cena_dost", "Cena u dostawcy", "dsx.CenaDeklarowana", EFormat.Kwota, ESumowanie.Brak, false).Wymaga("dost")
                .ZOpisem("Cena deklarowana u dostawcy podstawowego (w walucie dostawcy)."))
            .Kolumna(new KolumnaRejestru("cena_netto", "Cena sprzedaży netto", "c.CenaNetto", EFormat.Kwota, ESumowanie.Brak, false).Wymaga("c")
                .ZOpisem("Cena z cennika bazowego (zatwierdzonego) pierwszego poziomu cen."))
            .Kolumna(new KolumnaRejestru("cena_brutto", "Cena sprzedaży brutto", "c.CenaBrutto", EFormat.Kwota, ESumowanie.Brak, false).Wymaga("c"))
            .Kolumna(new KolumnaRejestru("marza_plan", "Marża % (cennik)", "(c.CenaNetto - c.CenaKalkulacyjna) / NULLIF(c.CenaNetto, 0) * 100", EFormat.Procent, ESumowanie.Brak, false).Wymaga("c"))
            .Kolumna(new KolumnaRejestru("stan", "Stan (wszystkie mag.)", "ISNULL(s.stan, 0)", EFormat.Ilosc, ESumowanie.Suma, false))
            .Kolumna(new KolumnaRejestru("rez", "Rezerwacje", "ISNULL(s.rez, 0)", EFormat.Ilosc, ESumowanie.Suma, false))
            .Kolumna(new KolumnaRejestru("wartosc", "Wartość mag.", "ISNULL(wp.wartosc, 0)", EFormat.Kwota, ESumowanie.Suma, false))
            .Kolumna(new KolumnaRejestru("czas_dost", "Czas dostawy (dni)", "t.LiczbaDniDoRealizacjiDostawcy", EFormat.Dni, ESumowanie.Brak, false))
            .Kolumna(new KolumnaRejestru("ostatnia_sprz", "Ostatnia sprzedaż", "ls.ostatnia", EFormat.Data, ESumowanie.Brak, false).Wymaga("ls"))
            .Kolumna(new KolumnaRejestru("pierwsza_sprz", "Pierwsza sprzedaż", "ls.pierwsza", EFormat.Data, ESumowanie.Brak, false).Wymaga("ls"))
            .Kolumna(new KolumnaRejestru("ostatnia_dost", "Ostatnia dostawa", "wp.ostatnia_dostawa", EFormat.Data, ESumowanie.Brak, false))
            .Kolumna(new KolumnaRejestru("utworzono", "Założony", "CONVERT(datetime, ne.Utworzono)", EFormat.Data, ESumowanie.Brak, false).Wymaga("ne"))
            .Kolumna(new KolumnaRejestru("usuniety", "W koszu", "CASE WHEN t.IsInRecycleBin = 1 THEN 'tak' ELSE '' END", EFormat.Tekst, ESumowanie.Brak, true))
            .Filtry_(Wspolne.FiltryTowaru())
            .Filtr(new DefinicjaFiltru("bez_zablokowanych", "Bez usuniętych (w koszu)", ETypFiltru.Przelacznik, "t.IsInRecycleBin = 0", "1"))
            .Filtr(new DefinicjaFiltru("tylko_ze_stanem", "Tylko ze stanem", ETypFiltru.Przelacznik, "ISNULL(s.stan, 0) <> 0", "0"))
            .Sortuj("t.Nazwa")
            .Drazenie_(EDrazenie.Dostawy)
            .Objasnij("Kartoteka asortymentu z cenami, stanami, ostatnią sprzedażą i dostawą — do grupowania i eksportu. Dwuklik → dostawy (partie). Pokazywane jest najwyżej 5000 pozycji.");
    }
}
