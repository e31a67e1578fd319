/*
 * Registers the contractor reports in the report catalog and supplies the custom code that runs
 * three of them. Konfiguruj is the entry point. Each Konfiguruj* method looks up a report by id
 * with KatalogRaportow.Znajdz and fills it through a fluent chain: source, measures, dimensions,
 * filters, defaults, tiles, chart and help text. The record-audit report combines nine SQL
 * conditions, kept as string constants, into a problem count and a comma-separated problem list.
 * Rfm and Churn run an aggregate on a lazily built helper definition through SilnikRaportow. They
 * then score, rebuild and re-column the DataTable in memory, and KH-01 gets a Koncentracja
 * post-step that adds share tiles.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using BI.Dane;

namespace BI.Dane.Raporty.Definicje;

/// <summary>
/// Raporty modułu kontrahentów: ranking sprzedaży, scoring płatniczy, dłużnicy, zakupy od dostawców, kartoteka, RFM, churn, karta klienta.
/// </summary>
public static class DefinicjeKontrahenci
{
    /// <summary>Firmy bez NIP — e-faktury i JPK nie dojdą.</summary>
    private const string FlagaBezNip = "k.Typ = 2 AND ISNULL(k.NIP, '') = ''";
    /// <summary>
    /// Each flag constant is a SQL condition that is true for one kind of record problem and works
    /// only if its join alias (em, gk, opp, nal, obr, ak, pan) is present in the query; here a
    /// missing e-mail contact row means no e-mail.
    /// </summary>
    private const string FlagaBezEmaila = "em.Wartosc IS NULL";
    private const string FlagaBezGrupy = "gk.Id IS NULL";
    private const string FlagaBezOpiekuna = "opp.Id IS NULL";
    /// <summary>Nieaktywny, a nadal ma niezapłacone należności.</summary>
    private const string FlagaNieaktywnyZNal = "k.Aktywny = 0 AND ISNULL(nal.saldo, 0) > 0";
    /// <summary>Ostatni zakup ponad 2 lata temu — kandydat do archiwum.</summary>
    private const string FlagaBezZakupow = "obr.ostatni IS NOT NULL AND obr.ostatni < DATEADD(year, -2, @dzis)";
    /// <summary>Firma z PL, ale kod pocztowy w innym formacie albo brak województwa.</summary>
    private const string FlagaAdres = "k.Typ = 2 AND ISNULL(pan.Nazwa, N'Polska') = N'Polska' AND (ISNULL(ak.KodPocztowy, '') NOT LIKE '[0-9][0-9]-[0-9][0-9][0-9]' OR ak.Wojewodztwo_Id IS NULL)";
    /// <summary>Domyślny termin płatności ustawiony, limit zostawiony na 0 — kredyt bez górnej granicy (KH-11 liczy przekroczenie tylko z limitem).</summary>
    private const string FlagaTerminBezLimitu = "ISNULL(k.TerminPlatnosciSprzedaz, 0) > 0 AND ISNULL(k.LimitKredytuKupieckiego, 0) = 0";
    /// <summary>
    /// Adds one CASE per problem, each worth 0 or 1, so the result runs from 0 to 9; a company with
    /// no NIP and no e-mail but otherwise complete scores 2. The conditions are written out again
    /// instead of using the Flaga constants, so changing one condition means editing it here, in
    /// AudytKhOpis and in the matching constant.
    /// </summary>
    private const string AudytKhFlagi =
        "CASE WHEN k.Typ = 2 AND ISNULL(k.NIP, '') = '' THEN 1 ELSE 0 END" +
        " + CASE WHEN ISNULL(dupl_nip.n, 0) > 1 THEN 1 ELSE 0 END" +
        " + CASE WHEN em.Wartosc IS NULL THEN 1 ELSE 0 END" +
        " + CASE WHEN gk.Id IS NULL THEN 1 ELSE 0 END" +
        " + CASE WHEN opp.Id IS NULL THEN 1 ELSE 0 END" +
        " + CASE WHEN k.Aktywny = 0 AND ISNULL(nal.saldo, 0) > 0 THEN 1 ELSE 0 END" +
        " + CASE WHEN obr.ostatni IS NOT NULL AND obr.ostatni < DATEADD(year, -2, @dzis) THEN 1 ELSE 0 END" +
        " + CASE WHEN k.Typ = 2 AND ISNULL(pan.Nazwa, N'Polska') = N'Polska' AND (ISNULL(ak.KodPocztowy, '') NOT LIKE '[0-9][0-9]-[0-9][0-9][0-9]' OR ak.Wojewodztwo_Id IS NULL) THEN 1 ELSE 0 END" +
        " + CASE WHEN ISNULL(k.TerminPlatnosciSprzedaz, 0) > 0 AND ISNULL(k.LimitKredytuKupieckiego, 0) = 0 THEN 1 ELSE 0 END";
    /// <summary>
    /// Parentheses let the sum be used as a column expression on its own without operator
    /// precedence mixing it into surrounding SQL.
    /// </summary>
    private const string AudytKhLiczba = "(" + AudytKhFlagi + ")";
    /// <summary>
    /// Each true flag adds ", label" and STUFF(...,1,2,'') cuts the first two characters, so ",
    /// firma bez NIP, bez grupy" becomes "firma bez NIP, bez grupy". The label order here follows
    /// the order of the conditions in AudytKhFlagi.
    /// </summary>
    private const string AudytKhOpis =
        "STUFF(" +
        "CASE WHEN k.Typ = 2 AND ISNULL(k.NIP, '') = '' THEN ', firma bez NIP' ELSE '' END" +
        " + CASE WHEN ISNULL(dupl_nip.n, 0) > 1 THEN ', zdublowany NIP' ELSE '' END" +
        " + CASE WHEN em.Wartosc IS NULL THEN ', bez e-maila' ELSE '' END" +
        " + CASE WHEN gk.Id IS NULL THEN ', bez grupy' ELSE '' END" +
        " + CASE WHEN opp.Id IS NULL THEN ', bez opiekuna' ELSE '' END" +
        " + CASE WHEN k.Aktywny = 0 AND ISNULL(nal.saldo, 0) > 0 THEN ', nieaktywny z należnościami' ELSE '' END" +
        " + CASE WHEN obr.ostatni IS NOT NULL AND obr.ostatni < DATEADD(year, -2, @dzis) THEN ', bez zakupów ponad 2 lata' ELSE '' END" +
        " + CASE WHEN k.Typ = 2 AND ISNULL(pan.Nazwa, N'Polska') = N'Polska' AND (ISNULL(ak.KodPocztowy, '') NOT LIKE '[0-9][0-9]-[0-9][0-9][0-9]' OR ak.Wojewodztwo_Id IS NULL) THEN ', zły kod pocztowy lub brak województwa' ELSE '' END" +
        " + CASE WHEN ISNULL(k.TerminPlatnosciSprzedaz, 0) > 0 AND ISNULL(k.LimitKredytuKupieckiego, 0) = 0 THEN ', termin płatności bez limitu kredytu' ELSE '' END" +
        ", 1, 2, '')";

    /// <summary>
    /// Each call builds a new Miara, so every report gets its own instance and a later change to
    /// Domyslna on one report does not reach another. MAX pulls the single per-contractor delay
    /// value back out of the joined opl row within each group, and Wymaga("opl") asks for that
    /// join.
    /// </summary>
    private static Miara MiaraOpoznienia() => new Miara(
        "opoznienie", "Śr. opóźnienie płatności (dni)", "MAX(opl.sr_opoznienie)",
        EFormat.Dni, ESumowanie.Max, Domyslna: true,
        Opis: "Średnie opóźnienie spłat należności tego kontrahenta z ostatnich 365 dni, ważone kwotą (jak KH-12); ujemne = płaci przed terminem; puste = brak spłat.").Wymaga("opl");

    /// <summary>
    /// The WHEN branches are checked in order, so each value falls into the first band whose limit
    /// it does not exceed: -2 gives A, 5 gives B, 30 gives C, 31 gives D, and no repayments (NULL)
    /// gives an empty string rather than a grade.
    /// </summary>
    private static Miara MiaraScoringu() => new Miara(
        "scoring", "Scoring płatniczy",
        "CASE WHEN MAX(opl.sr_opoznienie) IS NULL THEN '' WHEN MAX(opl.sr_opoznienie) <= 0 THEN 'A' WHEN MAX(opl.sr_opoznienie) <= 7 THEN 'B' WHEN MAX(opl.sr_opoznienie) <= 30 THEN 'C' ELSE 'D' END",
        EFormat.Tekst, ESumowanie.Brak, Domyslna: true,
        Opis: "A ≤ 0 dni, B ≤ 7, C ≤ 30, D > 30 (średnie opóźnienie spłat z 365 dni, jak w KH-12).").Wymaga("opl");

    /// <summary>
    /// A lazy iterator that yields the shared contractor, time, document and goods dimensions in
    /// that order, building a fresh sequence on each enumeration.
    /// </summary>
    private static IEnumerable<Wymiar> WymiaryKlienta()
    {
        foreach (var w in Wspolne.Kontrahent("Kontrahent")) yield return w;
        foreach (var w in Wspolne.Czas())        yield return w;
        foreach (var w in Wspolne.Dokument())    yield return w;
        foreach (var w in Wspolne.Towar(true))   yield return w;
    }

    /// <summary>
    /// Starts from the extended document measures and appends the client-specific ones, so every
    /// report that uses this set gets identical ids.
    /// </summary>
    private static IEnumerable<Miara> MiaryKlienta()
    {
        foreach (var m in DefinicjeDokumenty.MiaryRozszerzone()) yield return m;
        yield return new Miara("ostatni", "Ostatni zakup", "MAX(d.DataWprowadzenia)", EFormat.Data, ESumowanie.Max,
            Domyslna: true, Opis: "Data ostatniego dokumentu sprzedaży w okresie.");
        yield return new Miara("pierwszy", "Pierwszy zakup", "MIN(d.DataWprowadzenia)", EFormat.Data, ESumowanie.Min);
        // The CASE returns NULL instead of dividing by zero when the group has no contractor.
        // Przelicz("netto", "klienci") recomputes the total row from those two totals instead of
        // adding row averages, so 10000 net over 4 clients shows 2500.
        yield return new Miara("sr_na_klienta", "Średni obrót na klienta", "CASE WHEN COUNT(DISTINCT d.PodmiotId) > 0 THEN SUM(w.netto) / COUNT(DISTINCT d.PodmiotId) END", EFormat.Kwota,
            ESumowanie.Przelicz, Opis: "Sprzedaż netto / liczba klientów.").Przelicz("netto", "klienci");
        // MAX picks one address per group, which is meaningful only when rows are grouped by
        // contractor; the measure needs both the contractor and e-mail joins.
        yield return new Miara("email", "E-mail", "MAX(em.Wartosc)", EFormat.Tekst, ESumowanie.Brak,
            Opis: "Z kontaktów kontrahenta (tylko przy grupowaniu po kontrahencie).").Wymaga("k", "em");
        yield return new Miara("telefon", "Telefon", "MAX(k.Telefon)", EFormat.Tekst, ESumowanie.Brak,
            Opis: "Telefon główny z kartoteki.").Wymaga("k");
    }

    /// <summary>
    /// Configures all contractor reports. Every step fetches its report by id, so those ids must
    /// already be in KatalogRaportow before this runs.
    /// </summary>
    public static void Konfiguruj()
    {
        KonfigurujSprzedazKlientow();
        KonfigurujPlatnosci();
        KonfigurujKartoteke();
        KonfigurujSpecjalne();
    }

    /// <summary>
    /// Sales-based reports: ranking, monthly turnover, profitability scoring, segmentation and
    /// purchases from suppliers.
    /// </summary>
    private static void KonfigurujSprzedazKlientow()
    {
        KonfigurujRankingSprzedazy();
        KonfigurujKlienciMiesiace();
        KonfigurujScoring();
        KonfigurujSegmentacja();
        KonfigurujZakupyDostawcy();
    }

    /// <summary>
    /// Receivables against credit limits, and repayment delay history.
    /// </summary>
    private static void KonfigurujPlatnosci()
    {
        KonfigurujDluznicy();
        KonfigurujSplatyKlienta();
    }

    /// <summary>
    /// Two row registers over the contractor records: the problem audit and the full register with
    /// turnover.
    /// </summary>
    private static void KonfigurujKartoteke()
    {
        KonfigurujAudytKartoteki();
        KonfigurujRejestrKartoteki();
    }

    /// <summary>
    /// Reports that bypass the standard aggregate view through Specjalnie: RFM, churn and the
    /// single-client card.
    /// </summary>
    private static void KonfigurujSpecjalne()
    {
        KonfigurujRfm();
        KonfigurujChurn();
        KonfigurujKartaKlienta();
    }

    /// <summary>
    /// Potem(Koncentracja) runs after the standard aggregate and adds top-N share tiles.
    /// Koncentracja reads the "udzial" and "abc" columns of the result, so the share and ABC
    /// settings on this chain feed it.
    /// </summary>
    private static void KonfigurujRankingSprzedazy() =>
        KatalogRaportow.Znajdz("KH-01").Agregat(Zrodla.Sprzedaz).Miary_(MiaryKlienta()).Wymiary_(WymiaryKlienta())
            .Filtry_(Wspolne.FiltrySprzedazy())
            .Domyslnie("kontrahent").Kafle("netto", "marza", "klienci", "dokumenty").Wykres(EWykres.Pareto).ABC()
            .Drazenie_(EDrazenie.Dokumenty)
            .Potem(Koncentracja)
            .Objasnij("ABC klientów: A = klienci dający łącznie 80 % obrotu, B = kolejne 15 %, C = reszta. " +
                      "Kafle „Top 5/10/20 = X %” to wskaźnik koncentracji: gdy 5 klientów robi ponad połowę obrotu, " +
                      "utrata jednego z nich to kryzys — warto zadbać o ich obsługę i jednocześnie rozwijać klasę B. " +
                      "Paragony bez wskazanego klienta są w wierszu „(brak)”. " +
                      "Zmień miarę główną na „Marża”, żeby zobaczyć, kto naprawdę zarabia dla firmy. " +
                      "Porównując z zestawieniami sprzedaży Subiekta nexo, ustaw w nich Oddział i Magazyn na „(dowolny)”, " +
                      "bo domyślnie liczą tylko oddział zalogowanego użytkownika, a później pamiętają ostatnio wybrane ustawienia." +
                      " Przy fakturach w walucie obcej wynik może się różnić o 1 do 3 groszy: nexo zaokrągla dopiero sumę, a ten raport każdą pozycję, tak jak na dokumencie.");

    /// <summary>
    /// Groups by contractor and month by default, so each contractor becomes a collapsible group
    /// with one row per month.
    /// </summary>
    private static void KonfigurujKlienciMiesiace() =>
        KatalogRaportow.Znajdz("KH-03").Agregat(Zrodla.Sprzedaz).Miary_(MiaryKlienta()).Wymiary_(WymiaryKlienta())
            .Filtry_(Wspolne.FiltrySprzedazy())
            .Domyslnie("kontrahent", "miesiac").Kafle("netto", "marza", "klienci", "sredni_dok").Wykres(EWykres.Slupki)
            .Drazenie_(EDrazenie.Dokumenty)
            .Objasnij("Obrót i marża klienta w miesiącach (grupy zwijane; nagłówek grupy = suma klienta). " +
                      "Włącz „Okresy w kolumnach: miesiące”, żeby dostać tabelę klient × miesiąc i od razu widzieć, " +
                      "kto rośnie, a kto gaśnie. Porównanie w kaflach: „rok do roku”.");

    /// <summary>
    /// Adds the payment delay and scoring measures to the normal client set, so each client row
    /// shows profitability and payment behaviour side by side. The "prog" filter defaults to 5 and
    /// is declared with Parametr().
    /// </summary>
    private static void KonfigurujScoring()
    {
        KatalogRaportow.Znajdz("KH-07").Agregat(Zrodla.Sprzedaz)
            .Miary_(MiaryKlienta())
            .Miara(MiaraOpoznienia()).Miara(MiaraScoringu())
            .Wymiary_(WymiaryKlienta())
            .Filtry_(Wspolne.FiltrySprzedazy())
            .Filtr(new DefinicjaFiltru("prog", "Próg marży % (alarm)", ETypFiltru.Liczba, Domyslna: "5").Parametr())
            .Domyslnie("kontrahent").Kafle("netto", "marza_proc", "rabat_proc", "korekty")
            .SpadekDobry("rabat", "rabat_proc", "korekty", "korekty_wart", "poz_ponizej")
            .Wykres(EWykres.Punktowy).Udzial().Drazenie_(EDrazenie.Dokumenty)
            .Objasnij("Kto jest rentowny: obrót obok marży %, rabatu %, korekt i opóźnień płatności (średnie opóźnienie spłat z 365 dni i scoring A/B/C/D jak w KH-12). " +
                      "Wykres punktowy: każdy klient to punkt (obrót w poziomie, marża % w pionie), ćwiartki dzieli mediana obrotu i średnia marża raportu. " +
                      "Duży obrót + wysoka marża = perły; duży obrót + niska marża = „duzi, ale tani” (negocjuj warunki, ogranicz rabaty); " +
                      "mały obrót + niska marża + korekty + opóźnienia = „drodzy w obsłudze”. Najedź na punkt, żeby zobaczyć nazwę; " +
                      "kliknij, żeby otworzyć dokumenty klienta. Sortuj po „Marża %” rosnąco, żeby zobaczyć, komu dokładamy. " +
                      "Porównując z zestawieniami sprzedaży Subiekta nexo, ustaw w nich Oddział i Magazyn na „(dowolny)”, " +
                      "bo domyślnie liczą tylko oddział zalogowanego użytkownika, a później pamiętają ostatnio wybrane ustawienia." +
                      " Przy fakturach w walucie obcej wynik może się różnić o 1 do 3 groszy: nexo zaokrągla dopiero sumę, a ten raport każdą pozycję, tak jak na dokumencie.");
        // After the chain, extra measures are switched on as defaults by id. Every measure with a
        // matching id is set, and an id with no matching measure changes nothing.
        foreach (var id in new[] { "rabat_proc", "korekty", "korekty_wart", "poz_ponizej", "sredni_dok" })
            foreach (var m in KatalogRaportow.Znajdz("KH-07").Miary) if (m.Id == id) m.Domyslna = true;
    }

    /// <summary>
    /// Segments by contractor group by default and draws a pie chart of shares.
    /// </summary>
    private static void KonfigurujSegmentacja()
    {
        KatalogRaportow.Znajdz("KH-08").Agregat(Zrodla.Sprzedaz).Miary_(MiaryKlienta()).Wymiary_(WymiaryKlienta())
            .Filtry_(Wspolne.FiltrySprzedazy())
            .Domyslnie("grupakh").Kafle("netto", "marza", "klienci", "sr_na_klienta").Wykres(EWykres.Kolowy).Udzial()
            .Drazenie_(EDrazenie.Dokumenty)
            .Objasnij("Segmenty klientów wg atrybutów kartoteki nexo: grupa, cecha (klient z kilkoma cechami liczy się w każdej), " +
                      "województwo, państwo, branża, region, źródło pozyskania, istotność klienta, opiekun, osoba/firma. " +
                      "„Średni obrót na klienta” = sprzedaż / liczba klientów segmentu.");
        // Switches on the per-client average only for KH-08, after its measures are attached.
        foreach (var m in KatalogRaportow.Znajdz("KH-08").Miary) if (m.Id == "sr_na_klienta") m.Domyslna = true;
    }

    /// <summary>
    /// Uses the purchase source and the purchase document types, with the contractor dimension
    /// labelled as supplier. Each Wymiary_ call appends to the report's dimension list, so the
    /// dimensions appear in call order.
    /// </summary>
    private static void KonfigurujZakupyDostawcy()
    {
        KatalogRaportow.Znajdz("KH-13").Agregat(Zrodla.Zakup).Miary_(MiaryZakupuDostawcy())
            .Wymiary_(Wspolne.Kontrahent("Dostawca"))
            .Wymiary_(Wspolne.Czas())
            .Wymiary_(Wspolne.Towar(true))
            .Wymiary_(Wspolne.Dokument())
            .Filtry_(Wspolne.FiltryDokumentu(ESlownik.TypyDokZakupu))
            .Filtry_(Wspolne.FiltryKontrahenta())
            .Filtry_(Wspolne.FiltryTowaru())
            .Domyslnie("kontrahent").Kafle("netto", "dokumenty", "zobowiazania", "zob_po_terminie")
            .SpadekDobry("zobowiazania", "zob_po_terminie", "korekty", "korekty_wart")
            .Wykres(EWykres.Pareto).ABC().Drazenie_(EDrazenie.Dokumenty)
            .Objasnij("Ranking dostawców (zakupy netto z faktur zakupu i ich korekt; przyjęcia bez faktury są osobno w raporcie „Przyjęcia niezafakturowane”), " +
                      "ABC, udział, liczba asortymentów, dla których dostawca jest podstawowy w kartotece, oraz otwarte zobowiązania (stan na dziś — niezależnie od okresu). " +
                      "Korekty = reklamacje/pomyłki. Zmianę cen dostawcy zobaczysz w raporcie zakupów wg asortymentu " +
                      "(grupuj: Asortyment, okresy w kolumnach, miara „Średnia cena zakupu”). " +
                      "Faktura zakupu liczy się tu w dacie wystawienia przez dostawcę. " +
                      "Zestawienia zakupu Subiekta nexo pokazują datę otrzymania, więc fakturę wystawioną pod koniec miesiąca, " +
                      "a wprowadzoną w następnym, porównuj z uwzględnieniem obu dat. W zestawieniach nexo ustaw też Oddział i Magazyn na „(dowolny)”.");
    }

    /// <summary>
    /// Works on settlements with the fixed parameter typRoz set to 1 and adds credit-limit measures
    /// to the ageing set. Wykorzystanie: receivables 15000 against a limit of 10000 gives 150; a
    /// limit of 0 gives NULL. Przekroczenie for the same numbers is 5000, and it is 0 when there is
    /// no limit or no excess. The "tylko_przekroczenia" switch applies the same limit test as a row
    /// filter and needs the nal join.
    /// </summary>
    private static void KonfigurujDluznicy() =>
        KatalogRaportow.Znajdz("KH-11").Agregat(Zrodla.Rozrachunki).Staly("typRoz", 1)
            .Miary_(DefinicjeFinanse.MiaryAging("Dłużnicy"))
            .Miara(new Miara("limit", "Limit kredytu kupieckiego", "MAX(ISNULL(k.LimitKredytuKupieckiego, 0))", EFormat.Kwota, ESumowanie.Max, Domyslna: true,
                Opis: "Limit kredytu kupieckiego z karty kontrahenta; 0 = brak limitu."))
            .Miara(new Miara("wykorzystanie", "Wykorzystanie limitu %",
                "CASE WHEN MAX(ISNULL(k.LimitKredytuKupieckiego, 0)) > 0 THEN MAX(ISNULL(nal.saldo, 0)) / MAX(k.LimitKredytuKupieckiego) * 100 END",
                EFormat.Procent, ESumowanie.Przelicz, Domyslna: true,
                Opis: "Wszystkie należności kontrahenta / limit × 100 (tylko przy grupowaniu po kontrahencie).").Przelicz("saldo", "limit").Wymaga("nal"))
            .Miara(new Miara("przekroczenie", "Przekroczenie limitu",
                "CASE WHEN MAX(ISNULL(k.LimitKredytuKupieckiego, 0)) > 0 AND MAX(ISNULL(nal.saldo, 0)) > MAX(k.LimitKredytuKupieckiego) THEN MAX(ISNULL(nal.saldo, 0)) - MAX(k.LimitKredytuKupieckiego) ELSE 0 END",
                EFormat.Kwota, ESumowanie.Suma, Domyslna: true, Opis: "O ile należności kontrahenta przekraczają limit.").Wymaga("nal"))
            .Miara(new Miara("termin_dni", "Termin płatności (dni)", "MAX(k.TerminPlatnosciSprzedaz)", EFormat.Dni, ESumowanie.Max, Domyslna: true,
                Opis: "Domyślny termin płatności sprzedaży z karty kontrahenta (puste = z typu dokumentu)."))
            .Miara(MiaraOpoznienia())
            .Miara(MiaraScoringu())
            .Wymiary_(DefinicjeFinanse.WymiaryRozrachunku("Kontrahent (dłużnik)"))
            .Filtry_(DefinicjeFinanse.FiltryRozrachunku())
            .Filtr(new DefinicjaFiltru("tylko_przekroczenia", "Tylko przekroczenia limitu", ETypFiltru.Przelacznik,
                Sql: "k.LimitKredytuKupieckiego > 0 AND ISNULL(nal.saldo, 0) > k.LimitKredytuKupieckiego", Domyslna: "0")
                .Wymaga("nal"))
            .Domyslnie("kontrahent").Kafle("saldo", "po_terminie", "przekroczenie", "dluznicy")
            .SpadekDobry("saldo", "po_terminie", "udzial_przeterm", "najstarsza", "przekroczenie", "sr_wiek", "dokumenty", "dluznicy")
            .Wykres(EWykres.SlupkiPoziome).Drazenie_(EDrazenie.Rozrachunki)
            .Objasnij("Należności klienta wobec limitu kredytu kupieckiego z karty kontrahenta w nexo. " +
                      "„Przekroczenie” = należności ponad limit; „Najstarsza (dni po terminie)” obok domyślnego terminu płatności; " +
                      "„Scoring płatniczy” z historii spłat (365 dni, jak KH-12) — klient D z dużym saldem to pierwszy do wstrzymania. Przełącznik „Tylko przekroczenia” daje listę alarmową — komu wstrzymać sprzedaż z odroczonym terminem. " +
                      "Dwuklik → rozrachunki i spłaty. " +
                      "Zestawienie Subiekta nexo „Rozrachunki na dany dzień” sumuje kwoty w walucie bez przeliczenia na złote, " +
                      "liczy też rozrachunki innych rodzajów (zwroty pieniędzy klientom, „Spłata zobowiązania”) i uwzględnia rozliczenia wstępne, " +
                      "dlatego jego saldo bywa inne. Bliżej jest zestawienie „Wiekowanie rozrachunków” (przelicza waluty), " +
                      "ale ono także liczy rozrachunki innych rodzajów i rozliczenia wstępne.");

    /// <summary>
    /// Repayment analysis sorted by amount, with a default window of the last 365 days.
    /// MiaraOpoznienia and MiaraScoringu describe their values with the same 365-day window and the
    /// same grade bands.
    /// </summary>
    private static void KonfigurujSplatyKlienta() =>
        KatalogRaportow.Znajdz("KH-12").Agregat(Zrodla.Splaty).Miary_(DefinicjeFinanse.MiarySplat())
            .Wymiary_(DefinicjeFinanse.WymiarySplat("Kontrahent"))
            .Filtry_(DefinicjeFinanse.FiltrySplat())
            .Domyslnie("kontrahent").SortujPo("kwota").Kafle("kwota", "sr_opoznienie", "po_terminie_proc", "max_opoznienie")
            .SpadekDobry("sr_opoznienie", "po_terminie_proc", "max_opoznienie", "po_terminie_n", "po_terminie_kw")
            .Wykres(EWykres.SlupkiPoziome).Drazenie_(EDrazenie.Splaty).Okres(EPresetOkresu.Ostatnie365Dni)
            .Objasnij("Opóźnienie = data rozliczenia spłaty − termin płatności (ujemne = zapłacił przed terminem), ważone kwotą. " +
                      "Liczona sprzedaż na termin (bez paragonów i płatności przy wystawieniu). " +
                      "Scoring: A ≤ 0 dni (płaci w terminie), B ≤ 7, C ≤ 30, D > 30 dni. Rekomendacja: A — można wydłużyć termin/limit, B — bez zmian, C — skrócić termin, przypominać przed terminem, D — przedpłata lub gotówka. " +
                      "Liczone z rozliczonych spłat w okresie; otwarte należności są w raporcie „Należności i limity”. Dwuklik → spłaty klienta.");

    /// <summary>
    /// A row register over contractor records that lists the problems of each record.
    /// </summary>
    private static void KonfigurujAudytKartoteki()
    {
        // Join aliases needed by the combined flag expressions; the same list is passed to the
        // count, the description and the "tylko_problemy" filter so every flag can be evaluated.
        var flagi = new[] { "obr", "nal", "dupl_nip", "ak", "pan", "em", "gk", "op" };
        // "tylko_problemy" defaults to on and keeps rows whose flag sum is above 0. Each per-flag
        // switch narrows the list to one condition. Rows are sorted by the flag sum descending and
        // then by short name, so the records with the most problems come first.
        KatalogRaportow.Znajdz("KH-17").Rejestr(Zrodla.Kontrahenci)
            .Kolumna(new KolumnaRejestru("kh_id", "Id", "k.Id", EFormat.Liczba, ESumowanie.Brak, Wymiar: false).Ukryj())
            .Kolumna(new KolumnaRejestru("symbol", "Symbol", "k.Sygnatura_PelnaSygnatura", EFormat.Tekst, ESumowanie.Brak, Wymiar: false))
            .Kolumna(new KolumnaRejestru("nazwa", "Nazwa", "k.NazwaSkrocona", EFormat.Tekst, ESumowanie.Brak, Wymiar: false))
            .Kolumna(new KolumnaRejestru("typ", "Typ", "CASE k.Typ WHEN 1 THEN 'osoba' ELSE 'firma' END", EFormat.Tekst, ESumowanie.Brak, Wymiar: true))
            .Kolumna(new KolumnaRejestru("problemy_n", "Liczba problemów", AudytKhLiczba, EFormat.Liczba, ESumowanie.Suma, Wymiar: false).Wymaga(flagi))
            .Kolumna(new KolumnaRejestru("problemy", "Problemy", AudytKhOpis, EFormat.Tekst, ESumowanie.Brak, Wymiar: false).Wymaga(flagi).ZOpisem(
                "Bez NIP → e-faktury i JPK; zdublowany NIP → obrót klienta rozbity na dwie kartoteki; " +
                "bez e-maila → brak wysyłki dokumentów; bez grupy/opiekuna → puste „(brak)” w raportach; " +
                "nieaktywny z należnościami → pilnuj spłaty; brak zakupów od 2 lat → kandydat do archiwum; " +
                "zły kod pocztowy/województwo → błędna mapa."))
            .Kolumna(new KolumnaRejestru("nip", "NIP", "k.NIP", EFormat.Tekst, ESumowanie.Brak, Wymiar: false))
            .Kolumna(new KolumnaRejestru("email", "E-mail", "em.Wartosc", EFormat.Tekst, ESumowanie.Brak, Wymiar: false).Wymaga("em"))
            .Kolumna(new KolumnaRejestru("kod", "Kod pocztowy", "ak.KodPocztowy", EFormat.Tekst, ESumowanie.Brak, Wymiar: false).Wymaga("ak"))
            .Kolumna(new KolumnaRejestru("miejscowosc", "Miejscowość", "ak.Miejscowosc", EFormat.Tekst, ESumowanie.Brak, Wymiar: false).Wymaga("ak"))
            .Kolumna(new KolumnaRejestru("grupa", "Grupa", "gk.Nazwa", EFormat.Tekst, ESumowanie.Brak, Wymiar: true).Wymaga("gk"))
            .Kolumna(new KolumnaRejestru("opiekun", "Opiekun", "op.Nazwa", EFormat.Tekst, ESumowanie.Brak, Wymiar: true).Wymaga("op"))
            .Kolumna(new KolumnaRejestru("ostatni", "Ostatni zakup", "obr.ostatni", EFormat.Data, ESumowanie.Brak, Wymiar: false).Wymaga("obr"))
            .Kolumna(new KolumnaRejestru("saldo", "Należności", "ISNULL(nal.saldo, 0)", EFormat.Kwota, ESumowanie.Suma, Wymiar: false).Wymaga("nal"))
            .Kolumna(new KolumnaRejestru("aktywny", "Nieaktywny", "CASE WHEN k.Aktywny = 0 THEN 'tak' ELSE '' END", EFormat.Tekst, ESumowanie.Brak, Wymiar: false))
            .Filtry_(Wspolne.FiltryKontrahenta())
            .Filtr(new DefinicjaFiltru("tylko_problemy", "Tylko z problemami", ETypFiltru.Przelacznik,
                Sql: $"({AudytKhFlagi}) > 0", Domyslna: "1").Wymaga(flagi))
            .Filtr(new DefinicjaFiltru("f_nip", "Firma bez NIP", ETypFiltru.Przelacznik, Sql: FlagaBezNip, Domyslna: "0"))
            .Filtr(new DefinicjaFiltru("f_dupl", "Zdublowany NIP", ETypFiltru.Przelacznik, Sql: "ISNULL(dupl_nip.n, 0) > 1", Domyslna: "0").Wymaga("dupl_nip"))
            .Filtr(new DefinicjaFiltru("f_email", "Bez e-maila", ETypFiltru.Przelacznik, Sql: FlagaBezEmaila, Domyslna: "0").Wymaga("em"))
            .Filtr(new DefinicjaFiltru("f_grupa", "Bez grupy", ETypFiltru.Przelacznik, Sql: FlagaBezGrupy, Domyslna: "0").Wymaga("gk"))
            .Filtr(new DefinicjaFiltru("f_opiekun", "Bez opiekuna", ETypFiltru.Przelacznik, Sql: FlagaBezOpiekuna, Domyslna: "0").Wymaga("op"))
            .Filtr(new DefinicjaFiltru("f_zablok", "Nieaktywny z należnościami", ETypFiltru.Przelacznik, Sql: FlagaNieaktywnyZNal, Domyslna: "0").Wymaga("nal"))
            .Filtr(new DefinicjaFiltru("f_nieakt", "Bez zakupów ponad 2 lata", ETypFiltru.Przelacznik, Sql: FlagaBezZakupow, Domyslna: "0").Wymaga("obr"))
            .Filtr(new DefinicjaFiltru("f_kod", "Zły kod pocztowy / brak województwa (firma z PL)", ETypFiltru.Przelacznik, Sql: FlagaAdres, Domyslna: "0").Wymaga("ak", "pan"))
            .Filtr(new DefinicjaFiltru("f_limit", "Termin płatności bez limitu kredytu", ETypFiltru.Przelacznik, Sql: FlagaTerminBezLimitu, Domyslna: "0")
                .ZOpisem("Kontrahent ma domyślny termin płatności, ale bez limitu kredytu kupieckiego = kredyt kupiecki bez górnej granicy."))
            .Sortuj("(" + AudytKhFlagi + ") DESC, k.NazwaSkrocona")
            .Objasnij("Higiena kartoteki kontrahentów: każdy wiersz to kontrahent z co najmniej jednym problemem i wyjaśnieniem, " +
                      "dlaczego to szkodzi. Przełączniki zawężają do jednego rodzaju. Uzupełnij w nexo NIP, e-mail, grupę, opiekuna; " +
                      "scal duplikaty; kontrahentów bez zakupów od ponad 2 lat i bez należności można oznaczyć jako nieaktywnych. " +
                      "Przedstawiciele firm, pracownicy i urzędy nie są tu pokazywani.");
    }

    /// <summary>
    /// A register over contractors joined with turnover. The full name uses the company name,
    /// otherwise the trimmed first and last name, otherwise the short name; NULLIF turns empty
    /// strings into NULL so COALESCE moves on to the next choice, and a person with only a first
    /// name gets just that name. The discount shows Procent × 100 only for percentage discounts
    /// (0.05 becomes 5) and is NULL otherwise. The "bez_zablokowanych" switch is on by default, and
    /// rows are sorted by period net turnover descending.
    /// </summary>
    private static void KonfigurujRejestrKartoteki() =>
        KatalogRaportow.Znajdz("KH-18").Rejestr(Zrodla.KontrahenciZObrotem)
            .Kolumna(new KolumnaRejestru("kh_id", "Id", "k.Id", EFormat.Liczba, ESumowanie.Brak, Wymiar: false).Ukryj())
            .Kolumna(new KolumnaRejestru("symbol", "Symbol", "k.Sygnatura_PelnaSygnatura", EFormat.Tekst, ESumowanie.Brak, Wymiar: false))
            .Kolumna(new KolumnaRejestru("nazwa", "Nazwa", "k.NazwaSkrocona", EFormat.Tekst, ESumowanie.Brak, Wymiar: false))
            .Kolumna(new KolumnaRejestru("nazwa_pelna", "Nazwa pełna",
                "COALESCE(NULLIF(kf.Nazwa, ''), NULLIF(LTRIM(RTRIM(ISNULL(ko.Imie, '') + ' ' + ISNULL(ko.Nazwisko, ''))), ''), k.NazwaSkrocona)",
                EFormat.Tekst, ESumowanie.Brak, Wymiar: false).Wymaga("kf", "ko"))
            .Kolumna(new KolumnaRejestru("typ", "Typ", "CASE k.Typ WHEN 1 THEN 'osoba' ELSE 'firma' END", EFormat.Tekst, ESumowanie.Brak, Wymiar: true))
            .Kolumna(new KolumnaRejestru("nip", "NIP", "k.NIP", EFormat.Tekst, ESumowanie.Brak, Wymiar: false))
            .Kolumna(new KolumnaRejestru("miejscowosc", "Miejscowość", "ak.Miejscowosc", EFormat.Tekst, ESumowanie.Brak, Wymiar: true).Wymaga("ak"))
            .Kolumna(new KolumnaRejestru("wojewodztwo", "Województwo", "woj.Nazwa", EFormat.Tekst, ESumowanie.Brak, Wymiar: true).Wymaga("woj"))
            .Kolumna(new KolumnaRejestru("panstwo", "Państwo", "pan.Nazwa", EFormat.Tekst, ESumowanie.Brak, Wymiar: true).Wymaga("pan"))
            .Kolumna(new KolumnaRejestru("grupa", "Grupy", "grupy.lista", EFormat.Tekst, ESumowanie.Brak, Wymiar: true).Wymaga("grupy"))
            .Kolumna(new KolumnaRejestru("cechy", "Cechy", "cechy.lista", EFormat.Tekst, ESumowanie.Brak, Wymiar: false).Wymaga("cechy"))
            .Kolumna(new KolumnaRejestru("opiekun", "Opiekun", "op.Nazwa", EFormat.Tekst, ESumowanie.Brak, Wymiar: true).Wymaga("op"))
            .Kolumna(new KolumnaRejestru("branza", "Branża", "bra.Nazwa", EFormat.Tekst, ESumowanie.Brak, Wymiar: true).Wymaga("bra"))
            .Kolumna(new KolumnaRejestru("region", "Region", "reg.Nazwa", EFormat.Tekst, ESumowanie.Brak, Wymiar: true).Wymaga("reg"))
            .Kolumna(new KolumnaRejestru("zrodlo", "Źródło pozyskania", "zpo.Nazwa", EFormat.Tekst, ESumowanie.Brak, Wymiar: true).Wymaga("zpo"))
            .Kolumna(new KolumnaRejestru("istotnosc", "Istotność", "ist.Nazwa", EFormat.Tekst, ESumowanie.Brak, Wymiar: true).Wymaga("ist"))
            .Kolumna(new KolumnaRejestru("pozyskany", "Data pozyskania", "k.DataPozyskania", EFormat.Data, ESumowanie.Brak, Wymiar: false))
            .Kolumna(new KolumnaRejestru("email", "E-mail", "em.Wartosc", EFormat.Tekst, ESumowanie.Brak, Wymiar: false).Wymaga("em"))
            .Kolumna(new KolumnaRejestru("telefon", "Telefon", "k.Telefon", EFormat.Tekst, ESumowanie.Brak, Wymiar: false))
            .Kolumna(new KolumnaRejestru("poziom", "Poziom cen", "pck.Nazwa", EFormat.Tekst, ESumowanie.Brak, Wymiar: true).Wymaga("pck"))
            .Kolumna(new KolumnaRejestru("rabat", "Rabat %", "CASE WHEN rab.Procentowy = 1 THEN rab.Procent * 100 END", EFormat.Procent, ESumowanie.Brak, Wymiar: false).Wymaga("rab"))
            .Kolumna(new KolumnaRejestru("limit", "Limit kredytu", "k.LimitKredytuKupieckiego", EFormat.Kwota, ESumowanie.Brak, Wymiar: false))
            .Kolumna(new KolumnaRejestru("termin", "Termin płatności (dni)", "k.TerminPlatnosciSprzedaz", EFormat.Dni, ESumowanie.Brak, Wymiar: false))
            .Kolumna(new KolumnaRejestru("netto", "Obrót netto (okres)", "ISNULL(ok.netto, 0)", EFormat.Kwota, ESumowanie.Suma, Wymiar: false))
            .Kolumna(new KolumnaRejestru("marza", "Marża (okres)", "ISNULL(ok.marza, 0)", EFormat.Kwota, ESumowanie.Suma, Wymiar: false))
            .Kolumna(new KolumnaRejestru("dokumenty", "Dokumenty (okres)", "ISNULL(ok.dokumenty, 0)", EFormat.Liczba, ESumowanie.Suma, Wymiar: false))
            .Kolumna(new KolumnaRejestru("ostatni", "Ostatni zakup (historia)", "obr.ostatni", EFormat.Data, ESumowanie.Brak, Wymiar: false).Wymaga("obr"))
            .Kolumna(new KolumnaRejestru("saldo", "Należności", "ISNULL(nal.saldo, 0)", EFormat.Kwota, ESumowanie.Suma, Wymiar: false).Wymaga("nal"))
            .Kolumna(new KolumnaRejestru("po_terminie", "Po terminie", "ISNULL(nal.po_terminie, 0)", EFormat.Kwota, ESumowanie.Suma, Wymiar: false).Wymaga("nal"))
            .Kolumna(new KolumnaRejestru("aktywny", "Nieaktywny", "CASE WHEN k.Aktywny = 0 THEN 'tak' ELSE '' END", EFormat.Tekst, ESumowanie.Brak, Wymiar: true))
            .Filtry_(Wspolne.FiltryKontrahenta())
            .Filtr(new DefinicjaFiltru("tylko_z_obrotem", "Tylko z obrotem w okresie", ETypFiltru.Przelacznik, Sql: "ISNULL(ok.netto, 0) <> 0", Domyslna: "0"))
            .Filtr(new DefinicjaFiltru("bez_zablokowanych", "Bez nieaktywnych", ETypFiltru.Przelacznik, Sql: "k.Aktywny = 1", Domyslna: "1"))
            .Sortuj("ISNULL(ok.netto, 0) DESC, k.NazwaSkrocona")
            .Objasnij("Kartoteka z warunkami handlowymi, obrotem i marżą w wybranym okresie, saldem należności i ostatnim zakupem. " +
                      "Pokazywane jest najwyżej 5000 kontrahentów — zawęź filtrami.");

    /// <summary>
    /// Only the contractor dimension and the sales filters are declared here, and the default
    /// window is 365 days. Specjalnie(Rfm) hands execution to Rfm, which uses its own helper
    /// definition for the measures.
    /// </summary>
    private static void KonfigurujRfm() =>
        KatalogRaportow.Znajdz("KH-02").Agregat(Zrodla.Sprzedaz).Wymiary_(Wspolne.Kontrahent("Kontrahent"))
            .Filtry_(Wspolne.FiltrySprzedazy())
            .Okres(EPresetOkresu.Ostatnie365Dni).Drazenie_(EDrazenie.Dokumenty)
            .Specjalnie(Rfm)
            .Objasnij("RFM: R = dni od ostatniego zakupu, F = liczba dokumentów w oknie (okres raportu, domyślnie 365 dni), M = obrót netto. " +
                      "Każda ocena 1–5 (kwintyle wśród klientów z oknem). Segmenty: Mistrzowie (R≥4, F≥4), Lojalni (F≥4), " +
                      "Obiecujący nowi (R≥4, F≤2), Zagrożeni (R≤2, F≥3), Straceni (R=1), Uśpieni (R=2), Wymagają uwagi (reszta). " +
                      "Kolumna „Etykieta” to segment jednym słowem (VIP · Aktywny · Nowy · Spada · Uśpiony · Utracony — ⓘ przy kolumnie mówi, skąd się bierze; " +
                      "to samo słowo widać w karcie klienta). Kolumna „Co zrobić” podpowiada akcję; grupy są zwinięte per segment — " +
                      "rozwiń „Zagrożeni” i eksportuj listę z telefonem i e-mailem.");

    /// <summary>
    /// The two parameters declared here, "tylko_zagrozeni" (default on) and "min_zakupow" (default
    /// 3), are read back inside Churn.
    /// </summary>
    private static void KonfigurujChurn() =>
        KatalogRaportow.Znajdz("KH-04").Agregat(Zrodla.Sprzedaz).Wymiary_(Wspolne.Kontrahent("Kontrahent"))
            .Filtry_(Wspolne.FiltryKontrahenta())
            .Filtry_(Wspolne.FiltryDokumentu(ESlownik.TypyDokSprzedazy))
            .Filtr(new DefinicjaFiltru("tylko_zagrozeni", "Tylko zagrożeni i utraceni", ETypFiltru.Przelacznik, Domyslna: "1").Parametr())
            .Filtr(new DefinicjaFiltru("min_zakupow", "Minimalna liczba zakupów", ETypFiltru.Liczba, Domyslna: "3").Parametr()
                .ZOpisem("Rytm zakupów liczymy tylko dla klientów z co najmniej tyloma dniami zakupowymi w okresie."))
            .Okres(EPresetOkresu.Ostatnie365Dni).Drazenie_(EDrazenie.Dokumenty)
            .Specjalnie(Churn)
            .Objasnij("Typowy rytm = mediana odstępu (dni) między dniami zakupowymi klienta w okresie. " +
                      "„Spóźnienie” = dni od ostatniego zakupu / rytm: powyżej 2 → zagrożony, powyżej 4 → utracony " +
                      "(kolumna „Etykieta”: w rytmie = Aktywny, zagrożony = Spada, utracony = Utracony — to samo słowo widać w karcie klienta). " +
                      "„Utracony potencjał” = średni miesięczny obrót klienta w okresie. " +
                      "Lista „do telefonu dziś”: sortuj po potencjale, rozwiń zagrożonych, weź telefon/e-mail. " +
                      "Rozszerz okres do 2 lat (zakres własny), żeby objąć klientów kupujących rzadziej.");

    /// <summary>
    /// The contractor text filter has no default value; execution is delegated to
    /// KartaKlienta.Wykonaj, and groups are expanded.
    /// </summary>
    private static void KonfigurujKartaKlienta() =>
        KatalogRaportow.Znajdz("KH-09").Agregat(Zrodla.Sprzedaz)
            .Filtr(new DefinicjaFiltru("kontrahent_txt", "Kontrahent (nazwa, symbol lub NIP)", ETypFiltru.Tekst, Domyslna: null).Parametr()
                .ZOpisem("Wpisz fragment nazwy — gdy pasuje kilku, program pokaże listę do doprecyzowania."))
            .Okres(EPresetOkresu.Ostatnie365Dni).RozwinGrupy()
            .Specjalnie(KartaKlienta.Wykonaj)
            .Objasnij("Wszystko o jednym kliencie przed telefonem: dane i warunki handlowe, obrót i marża po miesiącach (2 lata wstecz od końca okresu), " +
                      "należności i płatności, ostatnie dokumenty, top asortyment z okresu, pozycje, których przestał kupować " +
                      "(kupował w poprzednim okresie tej samej długości, teraz nie), zamówienia w toku i WZ bez faktury. " +
                      "Okres raportu = okno „teraz”. Eksport do Excela daje jednostronicową kartę.");

    /// <summary>
    /// Measures for the supplier ranking.
    /// </summary>
    private static IEnumerable<Miara> MiaryZakupuDostawcy()
    {
        yield return new Miara("netto", "Zakupy netto", "SUM(w.netto)", EFormat.Kwota, ESumowanie.Suma, Domyslna: true);
        yield return new Miara("brutto", "Zakupy brutto", "SUM(w.brutto)", EFormat.Kwota, ESumowanie.Suma);
        yield return new Miara("dokumenty", "Dokumenty", "COUNT(DISTINCT d.Id)", EFormat.Liczba, ESumowanie.Brak, Domyslna: true);
        yield return new Miara("towary", "Asortymenty kupowane", "COUNT(DISTINCT p.AsortymentAktualnyId)", EFormat.Liczba, ESumowanie.Brak, Domyslna: true);
        // tg holds one count per supplier. MAX returns it within a supplier group, and Suma adds
        // those counts across suppliers in the total row.
        yield return new Miara("tow_glowny", "Asortymenty z tym dostawcą jako podstawowym", "MAX(ISNULL(tg.n, 0))", EFormat.Liczba, ESumowanie.Suma, Domyslna: true,
            Opis: "Kartoteki, w których ten podmiot jest dostawcą podstawowym (przy grupowaniu po dostawcy)." ).Wymaga("tg");
        // Counts distinct documents flagged as corrections, so a correction with many lines counts
        // once.
        yield return new Miara("korekty", "Korekty (dok.)", "COUNT(DISTINCT CASE WHEN x.korekta = 1 THEN d.Id END)", EFormat.Liczba, ESumowanie.Brak, Domyslna: true);
        yield return new Miara("korekty_wart", "Korekty (wartość)", "SUM(CASE WHEN x.korekta = 1 THEN w.netto ELSE 0 END)", EFormat.Kwota, ESumowanie.Suma);
        // zob is a present-day balance per supplier repeated on every joined row. MAX returns it
        // once per supplier, and the total row adds the suppliers together.
        yield return new Miara("zobowiazania", "Zobowiązania otwarte", "MAX(ISNULL(zob.saldo, 0))", EFormat.Kwota, ESumowanie.Suma, Domyslna: true,
            Opis: "Stan na dziś, niezależnie od okresu; poprawne przy grupowaniu po dostawcy.").Wymaga("zob");
        yield return new Miara("zob_po_terminie", "Zobowiązania po terminie", "MAX(ISNULL(zob.po_terminie, 0))", EFormat.Kwota, ESumowanie.Suma, Domyslna: true).Wymaga("zob");
        // Average net value per document, with NULL instead of a division by zero; the total row
        // is recomputed from the netto and dokumenty totals.
        yield return new Miara("sredni_dok", "Średnia wartość dokumentu", "CASE WHEN COUNT(DISTINCT d.Id) > 0 THEN SUM(w.netto) / COUNT(DISTINCT d.Id) END", EFormat.Kwota,
            ESumowanie.Przelicz).Przelicz("netto", "dokumenty");
        // Uses the issue date when it is present and the entry date otherwise.
        yield return new Miara("ostatni", "Ostatni zakup", "MAX(ISNULL(d.DataWydaniaWystawienia, d.DataWprowadzenia))", EFormat.Data, ESumowanie.Max, Domyslna: true);
    }

    /// <summary>
    /// Post-step for KH-01 that adds share tiles for the largest rows. It does nothing when there
    /// is no table or no "udzial" column, or when the result is grouped by anything other than
    /// exactly one dimension.
    /// </summary>
    private static void Koncentracja(WynikRaportu w, ParametryRaportu par, KontekstRaportu ctx, System.Threading.CancellationToken ct)
    {
        if (w.Tabela == null || !w.Tabela.Columns.Contains("udzial") || w.KolumnyWymiarow.Count != 1) return;
        // Converts each row's share with the invariant culture and treats DBNull as 0, so missing
        // shares lower the sums instead of failing.
        var udzialy = w.Tabela.Rows.Cast<DataRow>().Select(r => r["udzial"] is DBNull ? 0m : Convert.ToDecimal(r["udzial"], CultureInfo.InvariantCulture)).ToList();
        // Sums the first n rows in the table's current order; with fewer than n rows all of them
        // are summed. Shares 30, 20, 10, 5, 5, 4 give Top 5 = 70.
        foreach (var n in new[] { 5, 10, 20 })
            w.Kpi.Add(new Kpi { Id = "top" + n, Nazwa = "Top " + n + " = % obrotu",
                Wartosc = udzialy.Take(n).Sum(), Format = EFormat.Procent,
                Opis = "Udział " + n + " największych wierszy w sumie miary głównej — wskaźnik koncentracji (zależności od kilku klientów)." });
        // Counts rows whose "abc" value is exactly "A".
        w.Kpi.Add(new Kpi { Id = "klasaA", Nazwa = "Klasa A (liczba)", Wartosc = w.Tabela.Rows.Cast<DataRow>().Count(r => Convert.ToString(r["abc"]) == "A"), Format = EFormat.Liczba });
    }

    /// <summary>
    /// Contact measures shared by the RFM and churn helper definitions. Their ids (email, telefon,
    /// opiekun) must match the measure lists that Rfm and Churn request.
    /// </summary>
    private static IEnumerable<Miara> MiaryKontaktu()
    {
        yield return new Miara("email", "E-mail", "MAX(em.Wartosc)", EFormat.Tekst, ESumowanie.Brak, Domyslna: true).Wymaga("k", "em");
        yield return new Miara("telefon", "Telefon", "MAX(k.Telefon)", EFormat.Tekst, ESumowanie.Brak, Domyslna: true).Wymaga("k");
        yield return new Miara("opiekun", "Opiekun", "MAX(op.Nazwa)", EFormat.Tekst, ESumowanie.Brak, Domyslna: true).Wymaga("k", "op");
    }

    /// <summary>
    /// Built on the first call and reused afterwards. The measure ids ostatni, f, m and marza must
    /// match the list that Rfm requests and the column names Rfm reads.
    /// </summary>
    private static DefinicjaRaportu? _rfmDef;
    private static DefinicjaRaportu RfmDef() => _rfmDef ??= new DefinicjaRaportu("KH-02#", EModul.Kontrahenci,
        "", "RFM (pomocniczy)").Agregat(Zrodla.Sprzedaz)
        .Miara(new Miara("ostatni", "Ostatni zakup", "MAX(d.DataWprowadzenia)", EFormat.Data, ESumowanie.Max, Domyslna: true))
        .Miara(new Miara("f", "Zakupy (dokumenty)", "COUNT(DISTINCT d.Id)", EFormat.Liczba, ESumowanie.Brak, Domyslna: true))
        .Miara(new Miara("m", "Obrót netto", "SUM(w.netto)", EFormat.Kwota, ESumowanie.Suma, Domyslna: true))
        .Miara(new Miara("marza", "Marża", "SUM(w.netto - w.koszt)", EFormat.Kwota, ESumowanie.Suma, Domyslna: true))
        .Miary_(MiaryKontaktu())
        .Wymiary_(Wspolne.Kontrahent("Kontrahent"))
        .Filtry_(Wspolne.FiltrySprzedazy());

    /// <summary>Segmenty RFM i ich akcje — jedno źródło dla wykonania i dla etykiety z EtykietaKlienta.</summary>
    private static readonly string[] SegmentyRfm =
        ["1. Mistrzowie", "2. Lojalni", "3. Obiecujący nowi", "4. Wymagają uwagi", "5. Zagrożeni", "6. Uśpieni", "7. Straceni"];
    /// <summary>
    /// Action texts matched to SegmentyRfm by index. Both arrays must keep the same length and
    /// order, because Rfm uses one index for both and for the s0/s1/s4/s6 tile ids.
    /// </summary>
    private static readonly string[] AkcjeRfm =
    [
        "Dbaj: priorytet obsługi, program lojalnościowy, pytaj o polecenia.",
        "Utrzymuj kontakt, proponuj nowości i wyższy koszyk (cross-sell).",
        "Zadzwoń po 2. zakupie: oferta powitalna, poznaj potrzeby.",
        "Przypomnij o sobie: promocja na to, co kupował najczęściej.",
        "Pilny telefon: zapytaj, co się zmieniło; oferta ratunkowa.",
        "Kampania reaktywacyjna (mail/SMS), niski koszt.",
        "Zamknij rozsądnie: jedna próba kontaktu, potem nie inwestuj.",
    ];

    /// <summary>
    /// Builds the RFM view from one aggregate row per contractor.
    /// </summary>
    internal static WynikRaportu Rfm(KontekstRaportu ctx, ParametryRaportu par, System.Threading.CancellationToken ct)
    {
        // Works on a clone so the caller's parameters stay unchanged, then forces a single
        // contractor dimension and the helper measures.
        var p = par.Klon();
        p.Wymiary = new List<string> { "kontrahent" };
        p.Miary = new List<string> { "ostatni", "f", "m", "marza", "email", "telefon", "opiekun" };
        // Comparison and pivoting are turned off so the result keeps one plain row per contractor,
        // which is what the scoring loop reads.
        p.Porownanie = EPorownanie.Brak; p.Przestawna = EGranulacja.Brak;
        var wynik = SilnikRaportow.WykonajAgregat(RfmDef(), p, ctx, ct);
        var tab = wynik.Tabela;
        // Score, segment, action and label columns are added to the engine's table; the result
        // table is later cloned from this schema.
        tab.Columns.Add("r", typeof(int)); tab.Columns.Add("r_s", typeof(int)); tab.Columns.Add("f_s", typeof(int)); tab.Columns.Add("m_s", typeof(int));
        tab.Columns.Add("segment", typeof(string)); tab.Columns.Add("akcja", typeof(string));
        tab.Columns.Add("etykieta", typeof(string));
        // Only rows with a last-purchase date and a customer key are scored. Rows without a
        // customer, for example receipts without a buyer, get no segment. They are left out of
        // tabelaRfm and out of the "Customers in window" tile.
        var wierszeRfm = tab.Rows.Cast<DataRow>().Where(r => r["ostatni"] is DateTime && r["kontrahent_k"] is not DBNull).ToList();
        // r is whole days between today's date and the last purchase date, so a purchase 10 days
        // ago gives 10.
        foreach (var r in wierszeRfm)
            r["r"] = (int)(ctx.Dzis.Date - ((DateTime)r["ostatni"]).Date).TotalDays;
        // The key is negated so that fewer days sort later and receive the higher score.
        Kwintyle(wierszeRfm, r => -Convert.ToDecimal(r["r"]), "r_s");          // mniej dni = wyższa ocena
        Kwintyle(wierszeRfm, r => Convert.ToDecimal(r["f"]), "f_s");
        Kwintyle(wierszeRfm, r => Convert.ToDecimal(r["m"], CultureInfo.InvariantCulture), "m_s");
        // Per-segment counters indexed like SegmentyRfm, feeding the tiles below.
        int[] licz = new int[SegmentyRfm.Length];
        foreach (var r in wierszeRfm)
        {
            int R = (int)r["r_s"], F = (int)r["f_s"];
            // The conditions are checked in order and the first match wins: R5/F5 gives
            // Mistrzowie, R3/F4 Lojalni, R4/F2 Obiecujący nowi, R2/F3 and R1/F3 Zagrożeni, R2/F1
            // Uśpieni, R1/F1 Straceni, and R3/F3 or R4/F3 fall through to Wymagają uwagi.
            int s = R >= 4 && F >= 4 ? 0 : F >= 4 ? 1 : R >= 4 && F <= 2 ? 2 : R <= 2 && F >= 3 ? 4 : R == 2 ? 5 : R == 1 ? 6 : 3;
            r["segment"] = SegmentyRfm[s]; r["akcja"] = AkcjeRfm[s];
            r["etykieta"] = EtykietaKlienta.DlaSegmentuRfm(SegmentyRfm[s]);
            licz[s]++;
        }
        // Clone copies only the schema. Scored rows are imported ordered by segment text, where
        // the digit prefix gives list order, and then by M descending; unscored rows are dropped.
        var tabelaRfm = tab.Clone();
        foreach (var r in wierszeRfm.OrderBy(r => (string)r["segment"]).ThenByDescending(r => Convert.ToDecimal(r["m"], CultureInfo.InvariantCulture))) tabelaRfm.ImportRow(r);
        wynik.Tabela = tabelaRfm;
        // Replaces the engine's columns with the RFM layout, which names the columns added above.
        wynik.Kolumny = KolumnyRfm(wynik.Kolumny);
        // Segment becomes the grouping column, followed by the visible contractor column; this
        // relies on the engine having returned such a column with WymiarId "kontrahent".
        wynik.KolumnyWymiarow = new List<KolumnaWyniku> { wynik.Kolumny[0], wynik.Kolumny.First(k => k.WymiarId == "kontrahent" && !k.Ukryta) };
        // Removes the engine's tiles, which were computed before the unscored rows were dropped.
        wynik.Kpi.Clear();
        wynik.Kpi.Add(new Kpi { Id = "n", Nazwa = "Klienci w oknie", Wartosc = wierszeRfm.Count, Format = EFormat.Liczba });
        // The tile ids s0, s1, s4 and s6 are the segment indexes in SegmentyRfm.
        wynik.Kpi.Add(new Kpi { Id = "s0", Nazwa = "Mistrzowie", Wartosc = licz[0], Format = EFormat.Liczba });
        wynik.Kpi.Add(new Kpi { Id = "s1", Nazwa = "Lojalni", Wartosc = licz[1], Format = EFormat.Liczba });
        wynik.Kpi.Add(new Kpi { Id = "s4", Nazwa = "Zagrożeni", Wartosc = licz[4], Format = EFormat.Liczba, WzrostDobry = false });
        wynik.Kpi.Add(new Kpi { Id = "s6", Nazwa = "Straceni", Wartosc = licz[6], Format = EFormat.Liczba, WzrostDobry = false });
        // Reports the caller's period, not the clone's.
        wynik.Okres = par.Okres;
        return wynik;
    }

    /// <summary>
    /// Builds the visible column list: segment first, then the engine's dimension columns, then the
    /// label, scores and contact fields. The engine's measure columns are replaced by these
    /// entries, whose Nazwa values must match the table's column names.
    /// </summary>
    private static List<KolumnaWyniku> KolumnyRfm(List<KolumnaWyniku> zSilnika)
    {
        var lista = new List<KolumnaWyniku>
        {
            new() { Nazwa = "segment", Naglowek = "Segment", Format = EFormat.Tekst, Wymiar = true, Sumowanie = ESumowanie.Brak, WymiarId = "segment", KolumnaKlucza = "segment" },
        };
        lista.AddRange(zSilnika.Where(k => k.Wymiar));
        lista.Add(KolumnaEtykiety());
        // Min summation makes the total row show the freshest purchase instead of a meaningless
        // sum of days.
        lista.Add(new() { Nazwa = "r", Naglowek = "R — dni od zakupu", Format = EFormat.Dni, Sumowanie = ESumowanie.Min, Opis = "Dni od ostatniego dokumentu sprzedaży." });
        lista.Add(new() { Nazwa = "f", Naglowek = "F — zakupy", Format = EFormat.Liczba, Sumowanie = ESumowanie.Suma, Opis = "Liczba dokumentów w oknie." });
        lista.Add(new() { Nazwa = "m", Naglowek = "M — obrót netto", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma });
        lista.Add(new() { Nazwa = "marza", Naglowek = "Marża", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma });
        lista.Add(new() { Nazwa = "r_s", Naglowek = "R", Format = EFormat.Liczba, Sumowanie = ESumowanie.Brak, Opis = "Ocena świeżości 1–5 (5 = kupował niedawno)." });
        lista.Add(new() { Nazwa = "f_s", Naglowek = "F", Format = EFormat.Liczba, Sumowanie = ESumowanie.Brak, Opis = "Ocena częstotliwości 1–5." });
        lista.Add(new() { Nazwa = "m_s", Naglowek = "M", Format = EFormat.Liczba, Sumowanie = ESumowanie.Brak, Opis = "Ocena wartości 1–5." });
        lista.Add(new() { Nazwa = "akcja", Naglowek = "Co zrobić", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
        lista.Add(new() { Nazwa = "telefon", Naglowek = "Telefon", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
        lista.Add(new() { Nazwa = "email", Naglowek = "E-mail", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
        lista.Add(new() { Nazwa = "opiekun", Naglowek = "Opiekun", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
        return lista;
    }

    /// <summary>Jedno słowo statusu klienta (ta sama skala co w karcie klienta i churnie).</summary>
    private static KolumnaWyniku KolumnaEtykiety() => new()
    {
        Nazwa = "etykieta", Naglowek = "Etykieta", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak,
        Opis = "Jedno słowo zamiast segmentu: VIP = Mistrzowie RFM (kupuje często i niedawno); Aktywny = Lojalni RFM albo w rytmie zakupów (KH-04); Nowy = Obiecujący nowi (niedawno, jeszcze rzadko); Spada = Wymagają uwagi lub Zagrożeni RFM albo spóźnienie ponad 2× rytm (KH-04); Uśpiony = Uśpieni RFM (dawno nie kupował); Utracony = Straceni RFM albo spóźnienie ponad 4× rytm (KH-04).",
    };

    /// <summary>Kwintyle 1–5 wg klucza; równe wartości klucza dostają tę samą ocenę.</summary>
    private static void Kwintyle(List<DataRow> wiersze, Func<DataRow, decimal> klucz, string kolumna)
    {
        // Pairs each row with its key once and sorts ascending, so the lowest keys get score 1.
        var posortowane = wiersze.Select(r => new { R = r, K = klucz(r) }).OrderBy(x => x.K).ToList();
        // With an empty list the loop does not run and nothing is written.
        int n = posortowane.Count;
        for (int i = 0; i < n; i++)
        {
            // Integer division spreads positions over five bands; with n = 10, positions 0–1 get
            // 1, 2–3 get 2, and so on up to 8–9 getting 5. With n = 3 the scores are 1, 2 and 4.
            int ocena = Math.Min(5, 1 + i * 5 / Math.Max(1, n));
            // A row whose key equals the previous one copies the score already written to that
            // row, so a run of equal keys keeps the score of its first member; keys 1, 1, 1, 1, 9
            // score 1, 1, 1, 1, 5.
            if (i > 0 && posortowane[i].K == posortowane[i - 1].K) ocena = (int)posortowane[i - 1].R[kolumna]!; // remisy = ta sama ocena
            posortowane[i].R[kolumna] = ocena;
        }
    }

    /// <summary>
    /// Like the RFM helper, it is built on the first call and reused afterwards. It includes the
    /// time dimensions so Churn can group by purchase day, and the sales document-type filters so
    /// the churn parameters apply.
    /// </summary>
    private static DefinicjaRaportu? _churnDef;
    private static DefinicjaRaportu ChurnDef() => _churnDef ??= new DefinicjaRaportu("KH-04#", EModul.Kontrahenci,
        "", "Churn (pomocniczy)").Agregat(Zrodla.Sprzedaz)
        .Miara(new Miara("netto", "Obrót netto", "SUM(w.netto)", EFormat.Kwota, ESumowanie.Suma, Domyslna: true))
        .Miary_(MiaryKontaktu())
        .Wymiary_(Wspolne.Kontrahent("Kontrahent")).Wymiary_(Wspolne.Czas())
        .Filtry_(Wspolne.FiltryKontrahenta())
        .Filtry_(Wspolne.FiltryDokumentu(ESlownik.TypyDokSprzedazy));

    /// <summary>Klienci pogrupowani po dniach zakupowych (dokumenty z tego samego dnia to jeden zakup);
    /// rytm = mediana odstępu, spóźnienie = dni od zakupu / rytm: powyżej 2 zagrożony, powyżej 4 utracony.</summary>
    internal static WynikRaportu Churn(KontekstRaportu ctx, ParametryRaportu par, System.Threading.CancellationToken ct)
    {
        // Requests one row per contractor and day, so each row is one purchase day and same-day
        // documents are merged.
        var p = par.Klon();
        p.Wymiary = new List<string> { "kontrahent", "dzien" };
        p.Miary = new List<string> { "netto", "email", "telefon", "opiekun" };
        p.Porownanie = EPorownanie.Brak; p.Przestawna = EGranulacja.Brak;
        var wynik = SilnikRaportow.WykonajAgregat(ChurnDef(), p, ctx, ct);
        // An empty or whitespace value counts as on, the same as "1"; any other value shows all
        // statuses.
        string? wybor = par.Filtr("tylko_zagrozeni").Tekst;
        bool tylkoZagrozeni = string.IsNullOrWhiteSpace(wybor) || wybor == "1";
        // Reads min_zakupow with a default of 3 and raises it to at least 2. Two purchase days
        // give at least one gap, which RytmKlienta.Policz needs to take a median.
        int minZakupow = (int)Math.Max(2, BudowniczyZapytania.ParametrLiczbowy(KatalogRaportow.Znajdz("KH-04"), par, "min_zakupow", 3));
        var t = TabelaChurn();
        // The last-bought items come from a separate query keyed by contractor id, fetched once
        // for the whole report.
        var ostatnio = OstatnioKupowane(ctx, par, ct);
        // Counters indexed by status: 0 active, 1 at risk, 2 lost.
        var licz = new int[3];
        // Rows without a date are skipped. The customer key is compared as text, and keys that do
        // not parse as an int, for example a missing customer, are left out by the TryParse below.
        foreach (var klient in wynik.Tabela.Rows.Cast<DataRow>().Where(r => r["dzien"] is DateTime).GroupBy(r => Convert.ToString(r["kontrahent_k"], CultureInfo.InvariantCulture)!))
        {
            if (!int.TryParse(klient.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int khId)) continue;
            // Returns null when the customer has fewer distinct purchase days than minZakupow;
            // such customers are neither counted nor listed.
            var rytm = RytmKlienta.Policz(klient.ToList(), ctx.Dzis, minZakupow);
            // A customer who is in rhythm is still counted in the tile before being hidden.
            if (rytm == null) continue;
            licz[rytm.Status]++;
            if (tylkoZagrozeni && rytm.Status == 0) continue;
            // The contractor name and contact fields are taken from the customer's first day row.
            var first = klient.First();
            var row = t.NewRow();
            // The status text carries a digit prefix. ThenBy orders on this text, and
            // EtykietaKlienta gets the same string. The "pot" tile below compares against "1.
            // aktywny", so changing the text would break both.
            row["status"] = rytm.Status == 2 ? "3. utracony" : rytm.Status == 1 ? "2. zagrożony" : "1. aktywny";
            row["etykieta"] = EtykietaKlienta.DlaStatusuChurn((string)row["status"]);
            row["kontrahent_k"] = khId;
            row["kontrahent"] = Convert.ToString(first["kontrahent"]);
            row["ostatni"] = rytm.Ostatni;
            row["dni_od"] = rytm.DniOd;
            row["rytm"] = rytm.Rytm;
            row["spoznienie"] = rytm.Spoznienie;
            row["zakupy"] = rytm.Zakupy;
            row["netto"] = rytm.Netto;
            row["potencjal"] = rytm.Potencjal;
            row["telefon"] = first["telefon"];
            row["email"] = first["email"];
            row["opiekun"] = first["opiekun"];
            // An empty string is used when the contractor has no item list.
            row["ostatnio"] = ostatnio.TryGetValue(khId, out var ostatnioStr) ? ostatnioStr : "";
            t.Rows.Add(row);
        }
        // Najcenniejsi na górze.
        var tab = t.Clone();
        // Highest monthly potential first; the status text breaks ties, and its digit prefix puts
        // active before at risk before lost.
        foreach (var r in t.Rows.Cast<DataRow>().OrderByDescending(r => (decimal)r["potencjal"]).ThenBy(r => (string)r["status"]))
            tab.ImportRow(r);
        // A fresh result that keeps the engine's SQL and the caller's period.
        var w = new WynikRaportu { Tabela = tab, Sql = wynik.Sql, Okres = par.Okres };
        KolumnyChurn(w);
        w.Kpi.Add(new Kpi { Id = "zagr", Nazwa = "Zagrożeni", Wartosc = licz[1], Format = EFormat.Liczba, WzrostDobry = false });
        w.Kpi.Add(new Kpi { Id = "utr", Nazwa = "Utraceni", Wartosc = licz[2], Format = EFormat.Liczba, WzrostDobry = false });
        // Sums potential over listed rows that are not active. When all statuses are shown, active
        // rows stay in the table but are excluded by the status text.
        w.Kpi.Add(new Kpi { Id = "pot", Nazwa = "Utracony potencjał (mies.)", Wartosc = tab.Rows.Cast<DataRow>().Where(r => (string)r["status"] != "1. aktywny").Sum(r => (decimal)r["potencjal"]), Format = EFormat.Kwota, WzrostDobry = false });
        w.Kpi.Add(new Kpi { Id = "akt", Nazwa = "Aktywni (w rytmie)", Wartosc = licz[0], Format = EFormat.Liczba });
        if (tylkoZagrozeni) w.Ostrzezenia.Add("Pokazani tylko zagrożeni i utraceni (przełącznik w parametrach); aktywni policzeni w kaflu.");
        return w;
    }

    /// <summary>
    /// The column types must match the values Churn assigns: int for days, rhythm and purchase
    /// days, and decimal for delay, net turnover and potential.
    /// </summary>
    private static DataTable TabelaChurn() => new()
    {
        Columns = { { "status", typeof(string) }, { "kontrahent_k", typeof(int) }, { "kontrahent", typeof(string) },
            { "ostatni", typeof(DateTime) }, { "dni_od", typeof(int) }, { "rytm", typeof(int) },
            { "spoznienie", typeof(decimal) }, { "zakupy", typeof(int) }, { "netto", typeof(decimal) },
            { "potencjal", typeof(decimal) }, { "telefon", typeof(string) }, { "email", typeof(string) }, { "opiekun", typeof(string) },
            { "ostatnio", typeof(string) }, { "etykieta", typeof(string) } },
    };

    /// <summary>
    /// The id column is hidden but carries WymiarId "kontrahent", and the visible name column uses
    /// kontrahent_k as its key. Status and contractor become the grouping columns.
    /// </summary>
    private static void KolumnyChurn(WynikRaportu wynik)
    {
        wynik.Kolumny.Add(new() { Nazwa = "status", Naglowek = "Status", Format = EFormat.Tekst, Wymiar = true, Sumowanie = ESumowanie.Brak, WymiarId = "status", KolumnaKlucza = "status" });
        wynik.Kolumny.Add(new() { Nazwa = "kontrahent_k", Naglowek = "Id", Format = EFormat.Liczba, Wymiar = true, Ukryta = true, WymiarId = "kontrahent" });
        var kh = new KolumnaWyniku { Nazwa = "kontrahent", Naglowek = "Kontrahent", Format = EFormat.Tekst, Wymiar = true, Sumowanie = ESumowanie.Brak, WymiarId = "kontrahent", KolumnaKlucza = "kontrahent_k" };
        wynik.Kolumny.Add(kh);
        wynik.Kolumny.Add(KolumnaEtykiety());
        wynik.Kolumny.Add(new() { Nazwa = "ostatni", Naglowek = "Ostatni zakup", Format = EFormat.Data, Sumowanie = ESumowanie.Brak });
        wynik.Kolumny.Add(new() { Nazwa = "dni_od", Naglowek = "Dni od zakupu", Format = EFormat.Dni, Sumowanie = ESumowanie.Max });
        wynik.Kolumny.Add(new() { Nazwa = "rytm", Naglowek = "Rytm (dni)", Format = EFormat.Dni, Sumowanie = ESumowanie.Brak, Opis = "Mediana odstępu między dniami zakupowymi." });
        wynik.Kolumny.Add(new() { Nazwa = "spoznienie", Naglowek = "Spóźnienie (× rytm)", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Brak, Opis = "Dni od zakupu / rytm; > 2 zagrożony, > 4 utracony." });
        wynik.Kolumny.Add(new() { Nazwa = "zakupy", Naglowek = "Dni zakupowe", Format = EFormat.Liczba, Sumowanie = ESumowanie.Suma });
        wynik.Kolumny.Add(new() { Nazwa = "netto", Naglowek = "Obrót netto (okres)", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma });
        wynik.Kolumny.Add(new() { Nazwa = "potencjal", Naglowek = "Utracony potencjał (mies.)", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma, Opis = "Średni miesięczny obrót w okresie aktywności." });
        wynik.Kolumny.Add(new() { Nazwa = "telefon", Naglowek = "Telefon", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
        wynik.Kolumny.Add(new() { Nazwa = "email", Naglowek = "E-mail", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
        wynik.Kolumny.Add(new() { Nazwa = "opiekun", Naglowek = "Opiekun", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
        wynik.Kolumny.Add(new() { Nazwa = "ostatnio", Naglowek = "Ostatnio kupowane", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak, Opis = "Trzy pozycje z ostatnich zakupów w okresie (od najświeższej) — o co zapytać przy telefonie." });
        wynik.KolumnyWymiarow = new List<KolumnaWyniku> { wynik.Kolumny[0], kh };
    }

    private static Dictionary<int, string> OstatnioKupowane(KontekstRaportu ctx, ParametryRaportu par, System.Threading.CancellationToken ct)
    {
        var p = new Dictionary<string, object?> { ["od"] = par.Okres.Od, ["do"] = par.Okres.Do };
        var t = ctx.Wykonaj(
            "SELECT kl.kh, x.lista\n" +
            "FROM (SELECT DISTINCT d.PodmiotId AS kh FROM ModelDanychContainer.Dokumenty d JOIN ModelDanychContainer.StatusyDokumentow st ON st.Id = d.StatusDokumentuId\n" +
            "      WHERE d.KlasaDokumentu IN ('DokumentDS', 'DokumentKDS') AND st.Uniewazniony = 0 AND st.Przejsciowy = 0 AND ISNULL(d.DokumentHandlowy_ZastepujeInnyDokumentHandlowy, 0) = 0 AND ISNULL(d.DokumentHandlowy_SprzedazZaliczkowa, 1) <> 2 AND d.PodmiotId IS NOT NULL AND d.DataWprowadzenia >= @od AND d.DataWprowadzenia < @do) kl\n" +
            "OUTER APPLY (SELECT STUFF((SELECT ', ' + q.nazwa FROM (SELECT TOP 3 COALESCE(a.Nazwa, ah.Nazwa) AS nazwa, MAX(d.DataWprowadzenia) AS ost, SUM(p.Wartosc_NettoPoRabacie) AS netto\n       FROM ModelDanychContainer.Dokumenty d\n       JOIN ModelDanychContainer.StatusyDokumentow st ON st.Id = d.StatusDokumentuId\n       JOIN ModelDanychContainer.PozycjeDokumentu p ON p.Dokument_Id = d.Id\n       LEFT JOIN ModelDanychContainer.Asortymenty a ON a.Id = p.AsortymentAktualnyId\n       LEFT JOIN ModelDanychContainer.AsortymentyHistoria ah ON ah.Id = p.AsortymentWybranyId\n       WHERE d.PodmiotId = kl.kh AND d.KlasaDokumentu IN ('DokumentDS', 'DokumentKDS') AND st.Uniewazniony = 0 AND st.Przejsciowy = 0 AND ISNULL(d.DokumentHandlowy_ZastepujeInnyDokumentHandlowy, 0) = 0 AND ISNULL(d.DokumentHandlowy_SprzedazZaliczkowa, 1) <> 2 AND d.SposobKorygowania IS NULL AND d.DataWprowadzenia >= @od AND d.DataWprowadzenia < @do\n       GROUP BY COALESCE(a.Nazwa, ah.Nazwa) ORDER BY MAX(d.DataWprowadzenia) DESC, SUM(p.Wartosc_NettoPoRabacie) DESC) q\n       FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, '') AS lista) x",
            p, ct);
        // Rows with no contractor or no list are skipped. If a contractor id appears twice, the
        // later row overwrites the earlier one.
        var dict = new Dictionary<int, string>();
        foreach (DataRow r in t.Rows)
            if (r["kh"] is not DBNull && r["lista"] is not DBNull)
                dict[Convert.ToInt32(r["kh"], CultureInfo.InvariantCulture)] = Convert.ToString(r["lista"])!;
        return dict;
    }

    /// <summary>Rytm zakupów jednego klienta wyliczony z jego dni zakupowych.</summary>
    private sealed class RytmKlienta
    {
        /// <summary>
        /// Result fields filled by Policz and copied column by column into the churn table.
        /// </summary>
        public int Zakupy;
        public int Rytm;
        public int DniOd;
        public int Status;
        public DateTime Ostatni;
        public decimal Spoznienie;
        public decimal Netto;
        public decimal Potencjal;

        /// <summary>
        /// Works on all day rows of one customer.
        /// </summary>
        public static RytmKlienta? Policz(IList<DataRow> wiersze, DateTime dzis, int minZakupow)
        {
            // Distinct purchase days in ascending order; rows for the same day count once.
            var dni = wiersze.Select(r => (DateTime)r["dzien"]).Distinct().OrderBy(d => d).ToList();
            // Returning null here keeps the median below from reading an empty gap list.
            if (dni.Count < minZakupow) return null;
            var odstepy = new List<int>();
            // Whole-day gaps between consecutive purchase days.
            for (int i = 1; i < dni.Count; i++)
                odstepy.Add((int)(dni[i] - dni[i - 1]).TotalDays);
            odstepy.Sort();
            // For an odd count it takes the middle gap; for an even count it takes the integer
            // average of the two middle gaps, so gaps 7, 10, 14, 30 give (10+14)/2 = 12.
            int mediana = odstepy.Count % 2 == 1
                ? odstepy[odstepy.Count / 2]
                : (odstepy[odstepy.Count / 2 - 1] + odstepy[odstepy.Count / 2]) / 2;
            // The floor of 1 keeps the delay division below from dividing by zero when the median
            // gap is 0.
            var wynik = new RytmKlienta { Zakupy = dni.Count, Rytm = Math.Max(1, mediana), Ostatni = dni[^1] };
            wynik.DniOd = (int)(dzis.Date - wynik.Ostatni).TotalDays;
            // With 45 days since the last purchase and a rhythm of 12, the delay is 3.75 after
            // rounding to two places.
            wynik.Spoznienie = Math.Round((decimal)wynik.DniOd / wynik.Rytm, 2);
            // The comparisons are strict: 2.00 is still active, 3.75 is at risk, and 4.01 is lost.
            wynik.Status = wynik.Spoznienie > 4 ? 2 : wynik.Spoznienie > 2 ? 1 : 0;
            // Adds net turnover from all of the customer's day rows and treats DBNull as 0.
            wynik.Netto = wiersze.Sum(r => r["netto"] is DBNull ? 0m : Convert.ToDecimal(r["netto"], CultureInfo.InvariantCulture));
            // The number of months is the span from first to last purchase day divided by 30.4,
            // plus 1, and is never below 1. A 304-day span gives 11 months, so 22000 net gives a
            // potential of 2000 a month.
            double miesiace = Math.Max(1d, (dni[^1] - dni[0]).TotalDays / 30.4 + 1d);
            wynik.Potencjal = Math.Round(wynik.Netto / (decimal)miesiace, 2);
            return wynik;
        }
    }
}
