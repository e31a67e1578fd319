/*
 * Describes, as SQL fragments, the dimensions (Wymiar), filters (DefinicjaFiltru) and measures
 * (Miara) that the reports use, all written against shared table aliases such as d, k, t, p and w.
 * The small builders (Czas, Dokument, Kontrahent, Towar, the filter groups) are yield-based
 * iterators, so each enumeration creates new objects. WymiarySprzedazy, FiltrySprzedazy and
 * MiarySprzedazy concatenate them into the Sprzedaż model. Each dimension has a key expression and
 * a label expression, so rows are grouped by id and shown by name. KluczWiersza joins a row's
 * column values with the unit separator (U+001F) so the key can be compared as one string.
 */
using System.Collections.Generic;

namespace BI.Dane.Raporty.Definicje;

/// <summary>
/// Wymiary i filtry, z których korzystają raporty; budowane z mapowań nexo.
/// </summary>
public static class Wspolne
{
    /// <summary>
    /// Matches the ' · ' literal placed between symbol and name in the label SQL of Towar.
    /// </summary>
    public const string SeparatorSymbolu = " · ";

    /// <summary>Granulacje czasu.</summary>
    public static IEnumerable<Wymiar> Czas()
    {
        // All five time dimensions share the {data} placeholder instead of a column and a null
        // label. Only the EGranulacja value tells day, week, month, quarter and year apart.
        yield return new Wymiar("dzien",    "Dzień",    "{data}", null, EGranulacja.Dzien);
        yield return new Wymiar("tydzien",  "Tydzień",  "{data}", null, EGranulacja.Tydzien);
        yield return new Wymiar("miesiac",  "Miesiąc",  "{data}", null, EGranulacja.Miesiac);
        yield return new Wymiar("kwartal",  "Kwartał",  "{data}", null, EGranulacja.Kwartal);
        yield return new Wymiar("rok",      "Rok",      "{data}", null, EGranulacja.Rok);
    }

    // --- Dokument -------------------------------------------------------------

    /// <summary>Typ dokumentu (Symbol, np. FS/PARAGON/FZ).</summary>
    public static Wymiar TypDokumentu() =>
        new("typdok", "Typ dokumentu", "d.Symbol", "d.Symbol");

    /// <summary>
    /// Wystawił. Osoba wystawiająca dokument (<c>WystawilaOsobaId</c>); gdy jej brak
    /// (np. FZ/PZ) — osoba, która dokument odebrała (<c>OdebralaOsobaId</c>).
    /// Etykieta: nazwa operatora nexo tej osoby, a bez niej imię i nazwisko.
    /// </summary>
    public static Wymiar Wystawil(string nazwa = "Handlowiec (wystawił)") =>
        new Wymiar("wystawil", nazwa,
            "COALESCE(d.WystawilaOsobaId, d.OdebralaOsobaId)",
            "COALESCE(u.Nazwa, NULLIF(LTRIM(RTRIM(ISNULL(uo.Imie, '') + ' ' + ISNULL(uo.Nazwisko, ''))), ''))")
            .Wymaga(new[] { "u" })
            .ZOpisem("Osoba wystawiająca dokument (na FZ/PZ — osoba, która go odebrała) — nazwa operatora nexo tej osoby.", false);

    /// <summary>
    /// Operator (utworzył) — nazwa operatora zapisana przy tworzeniu dokumentu
    /// (<c>UtworzonoOperatorNazwa</c>).
    /// </summary>
    public static Wymiar Operator() =>
        new Wymiar("operator", "Operator (utworzył)", "ne.UtworzonoOperatorNazwa", "ne.UtworzonoOperatorNazwa")
            .Wymaga(new[] { "ne" })
            .ZOpisem("Operator nexo zalogowany przy tworzeniu dokumentu (może się różnić od osoby wystawiającej).", false);

    /// <summary>
    /// The order of the yields sets the order of the document dimensions in the Sprzedaż model,
    /// because WymiarySprzedazy forwards them unchanged.
    /// </summary>
    public static IEnumerable<Wymiar> Dokument()
    {
        // Groups by MagazynId and shows m.Nazwa, so two warehouses with the same name still form
        // separate rows.
        yield return new Wymiar("magazyn", "Magazyn", "d.MagazynId", "m.Nazwa").Wymaga(new[] { "m" });
        // The key is MiejsceWprowadzeniaId (where the document was entered), and the label is the
        // unit's symbol rather than its name.
        yield return new Wymiar("oddzial", "Oddział", "d.MiejsceWprowadzeniaId", "odd.Symbol")
            .Wymaga(new[] { "odd" })
            .ZOpisem("Oddział (jednostka organizacyjna), w którym wprowadzono dokument — w nexo zwykle centrala i sklepy/oddziały.", false);
        // Reuses the public TypDokumentu factory, so this dimension is the same one callers can
        // get on its own.
        yield return TypDokumentu();
        yield return new Wymiar("kategoria", "Kategoria dokumentu", "d.KategoriaDokumentuId", "kat.Nazwa").Wymaga(new[] { "kat" });
        // Called with its default label, "Handlowiec (wystawił)".
        yield return Wystawil();
        yield return Operator();
        // A document with several payments lands in a single row, under the form stored on the
        // header.
        yield return new Wymiar("formaplat", "Forma płatności", "d.FormaPlatnosciId", "fp.Nazwa")
            .Wymaga(new[] { "fp" })
            .ZOpisem("Forma płatności wybrana na dokumencie (gotówka, przelew, karta…). Dokument z kilkoma płatnościami ma jedną formę główną.", false);
        // Grouping is by currency id. The label is the currency symbol from alias wal.
        yield return new Wymiar("waluta", "Waluta dokumentu", "d.Dokument_Waluta_Id", "wal.Symbol")
            .Wymaga(new[] { "wal" });
        yield return new Wymiar("poziomcen", "Poziom cen dokumentu", "d.PoziomCenId", "pc.Nazwa")
            .Wymaga(new[] { "pc" });
    }

    // --- Kontrahent -----------------------------------------------------------

    /// <summary>
    /// Kontrahent i jego atrybuty. <c>nazwaRoli</c> pozwala nazwać wymiar
    /// w konkretnym raporcie.
    /// </summary>
    public static IEnumerable<Wymiar> Kontrahent(string nazwaRoli = "Kontrahent")
    {
        // The id is the key and the short name the label. Its description places receipts without
        // a customer in the "(brak)" row.
        yield return new Wymiar("kontrahent", nazwaRoli, "k.Id", "k.NazwaSkrocona")
            .Wymaga(new[] { "k" })
            .ZOpisem("Nazwa skrócona z kartoteki nexo. Paragony bez wskazanego klienta są w wierszu „(brak)”.", false);
        // Requires both k and gk because the group alias hangs off the contractor. Its description
        // says each contractor is counted once, in the first group alphabetically.
        yield return new Wymiar("grupakh", "Grupa kontrahentów", "gk.Id", "gk.Nazwa")
            .Wymaga(new[] { "k", "gk" })
            .ZOpisem("Kontrahent może należeć w nexo do kilku grup — tu liczony raz, w pierwszej alfabetycznie (filtr grup sprawdza wszystkie).", false);
        // Unlike grupakh, a contractor with several features appears under each one, so row totals
        // can exceed the report total. This is the case the true flag marks.
        yield return new Wymiar("cechakh", "Cecha kontrahenta", "ckh.Id", "ckh.Nazwa")
            .Wymaga(new[] { "k", "ckh" })
            .ZOpisem("Kontrahent z kilkoma cechami liczy się w każdej z nich — sumy wierszy mogą przekraczać sumę raportu.", true);
        yield return new Wymiar("wojewodztwo", "Województwo", "ak.Wojewodztwo_Id", "woj.Nazwa")
            .Wymaga(new[] { "k", "ak", "woj" });
        yield return new Wymiar("panstwo", "Państwo", "aka.Panstwo_Id", "pan.Nazwa")
            .Wymaga(new[] { "k", "ak", "pan" });
        // Uses the raw text column as both key and label, so spelling variants of the same town
        // form separate rows.
        yield return new Wymiar("miejscowosc", "Miejscowość", "ak.Miejscowosc", "ak.Miejscowosc")
            .Wymaga(new[] { "k", "ak" });
        // The key is the user id from opp and the label the user name from op.
        yield return new Wymiar("opiekun", "Opiekun klienta", "opp.UzytkownikId", "op.Nazwa")
            .Wymaga(new[] { "k", "op" })
            .ZOpisem("Opiekun podstawowy z karty kontrahenta.", false);
        // Like grupakh, counted once, in the first industry alphabetically, even when several
        // industries are assigned.
        yield return new Wymiar("branza", "Branża", "bra.Id", "bra.Nazwa")
            .Wymaga(new[] { "k", "bra" })
            .ZOpisem("Kontrahent może mieć w nexo kilka branż — tu liczony raz, w pierwszej alfabetycznie.", false);
        yield return new Wymiar("region", "Region", "k.Podmiot_Region_Id", "reg.Nazwa")
            .Wymaga(new[] { "k", "reg" });
        yield return new Wymiar("zrodlo", "Źródło pozyskania", "k.Podmiot_ZrodloPozyskania_Id", "zpo.Nazwa")
            .Wymaga(new[] { "k", "zpo" });
        // The key is the lookup id on the contractor and the label comes from alias ist.
        yield return new Wymiar("istotnosc", "Istotność klienta", "k.Podmiot_IstotnoscKlienta_Id", "ist.Nazwa")
            .Wymaga(new[] { "k", "ist" });
        // Osoba prywatna / firma (KZ.Podmiot.Typ: 1 = osoba, 2 = firma).
        yield return new Wymiar("osoba", "Osoba / firma", "k.Typ", "CASE k.Typ WHEN 1 THEN 'osoba' WHEN 2 THEN 'firma' END")
            .Wymaga(new[] { "k" });
    }

    // --- Towar (i jego atrybuty) ----------------------------------------------

    /// <summary>
    /// Towar. Raporty na pozycjach dokumentów używają <c>pozycje: true</c>
    /// (kolumna <c>AsortymentAktualnyId</c>; usługi jednorazowe bez kartoteki
    /// biorą nazwę z dokumentu).
    /// </summary>
    public static IEnumerable<Wymiar> Towar(bool pozycje = false)
    {
        // For document lines the key is AsortymentAktualnyId. The label falls back from the
        // catalogue (t) to ah, and then to an empty string, so one-off services without a
        // catalogue card still get a name. Without pozycje the key is t.Id and missing parts
        // become empty strings.
        yield return pozycje
            ? new Wymiar("towar", "Asortyment", "p.AsortymentAktualnyId", "COALESCE(t.Symbol, ah.Symbol, '') + ' · ' + COALESCE(t.Nazwa, ah.Nazwa, '')")
                .Wymaga(new[] { "ah" })
                .ZOpisem("Symbol i nazwa z kartoteki; usługi jednorazowe (bez kartoteki) — nazwa z dokumentu.", false)
            : new Wymiar("towar", "Asortyment", "t.Id", "ISNULL(t.Symbol, '') + ' · ' + ISNULL(t.Nazwa, '')");
        yield return new Wymiar("grupatw", "Grupa asortymentu", "t.Grupa_Id", "gt.Nazwa").Wymaga(new[] { "gt" });
        // Items with several features are counted in each feature, so sums across rows can exceed
        // the report total.
        yield return new Wymiar("cechatw", "Cecha asortymentu", "ctw.Id", "ctw.Nazwa")
            .Wymaga(new[] { "ctw" })
            .ZOpisem("Asortyment z kilkoma cechami liczy się w każdej z nich — sumy wierszy mogą przekraczać sumę raportu.", true);
        yield return new Wymiar("producent", "Producent", "prod.Id", "prod.NazwaSkrocona").Wymaga(new[] { "prod" });
        yield return new Wymiar("dostawca", "Dostawca podstawowy", "dost.Id", "dost.NazwaSkrocona").Wymaga(new[] { "dost" });
        // Passes no Wymaga aliases, unlike its neighbours.
        yield return new Wymiar("rodzajtw", "Rodzaj asortymentu", "ra.Id", "ra.Nazwa")
            .ZOpisem("Towar, usługa, opakowanie, komplet… (rodzaj z pozycji dokumentu albo z kartoteki).", false);
        yield return new Wymiar("vattw", "Stawka VAT (kartoteka)", "t.StawkaVatSprzedaz_Id", "vat.Symbol")
            .Wymaga(new[] { "vat" });
        // PKWiU text serves as both key and label, so an empty value forms its own row.
        yield return new Wymiar("pkwiu", "PKWiU", "t.PKWiU", "t.PKWiU");
    }

    /// <summary>
    /// Marża pozycji w przedziałach procentowych (od przychodu — tak jak „Marża %”
    /// w podstawie): ile pozycji ma marżę 0–5 %, 5–10 %, 10–20 %, ponad 20 %…
    /// </summary>
    public static Wymiar PrzedzialMarzy()
    {
        // Margin as a percentage of revenue. NULLIF turns zero net into NULL, so zero-revenue
        // lines yield NULL instead of a division error.
        string marza = "((w.netto - w.koszt) / NULLIF(w.netto, 0) * 100)";
        // Numeric sort key for the buckets below. Boundaries are half-open: exactly 5 is not < 5,
        // so it falls into bucket 3. Example: netto 100, koszt 92 gives 8, which lands in bucket
        // 3.
        string s = $"CASE WHEN {marza} IS NULL THEN 0 " +
                   $"WHEN {marza} < 0 THEN 1 WHEN {marza} < 5 THEN 2 WHEN {marza} < 10 THEN 3 " +
                   $"WHEN {marza} < 20 THEN 4 WHEN {marza} < 30 THEN 5 ELSE 6 END";
        // Labels repeat the bucket numbers as prefixes so they also sort in bucket order as text.
        // Keep them in step with the CASE above. A line with koszt 0 has a margin of 100 and falls
        // to ELSE ('6. ponad 30 %').
        string o = $"CASE WHEN {marza} IS NULL THEN '0. bez wartości' " +
                   $"WHEN {marza} < 0 THEN '1. poniżej kosztu' WHEN {marza} < 5 THEN '2. 0–5 %' " +
                   $"WHEN {marza} < 10 THEN '3. 5–10 %' WHEN {marza} < 20 THEN '4. 10–20 %' " +
                   $"WHEN {marza} < 30 THEN '5. 20–30 %' ELSE '6. ponad 30 %' END";
        // The key expression is the bucket number and the label expression the prefixed text, so
        // grouping yields at most seven rows.
        return new Wymiar("przedzial_marzy", "Przedział marży % pozycji", s, o)
            .ZOpisem("Marża % każdej pozycji (od przychodu); usługi bez kosztu trafiają do „ponad 30 %”. Grupuj, żeby zobaczyć, jaka część sprzedaży idzie z niską marżą.", false);
    }

    /// <summary>Rabat pozycji w przedziałach — „na jak dużym rabacie schodzi towar".</summary>
    public static Wymiar PrzedzialRabatu()
    {
        // Boundaries here are inclusive (<=): a 5 % discount is '2. do 5 %' and exactly 10 is
        // bucket 3. Zero or negative discounts form bucket 1.
        string s = "CASE WHEN w.rabat_proc <= 0 THEN 1 WHEN w.rabat_proc <= 5 THEN 2 " +
                   "WHEN w.rabat_proc <= 10 THEN 3 WHEN w.rabat_proc <= 20 THEN 4 " +
                   "WHEN w.rabat_proc <= 30 THEN 5 ELSE 6 END";
        // Label prefixes mirror the numeric key above and must be changed together with it.
        string o = "CASE WHEN w.rabat_proc <= 0 THEN '1. bez rabatu' WHEN w.rabat_proc <= 5 THEN '2. do 5 %' " +
                   "WHEN w.rabat_proc <= 10 THEN '3. 5–10 %' WHEN w.rabat_proc <= 20 THEN '4. 10–20 %' " +
                   "WHEN w.rabat_proc <= 30 THEN '5. 20–30 %' ELSE '6. ponad 30 %' END";
        return new Wymiar("przedzial_rabatu", "Przedział rabatu pozycji", s, o)
            .ZOpisem("Rabat pozycji w przedziałach — ile sprzedaży idzie z jakim rabatem.", false);
    }

    /// <summary>Stawka VAT pozycji (<c>StawkaVatId</c>).</summary>
    public static Wymiar VatPozycji() =>
        new Wymiar("vat", "Stawka VAT pozycji", "p.StawkaVatId", "vp.Symbol").Wymaga(new[] { "vp" });

    // --- Filtry ---------------------------------------------------------------

    /// <summary>Filtry dokumentu (wiersze <c>KZ.DokumentyHandloweNaglowki</c>).</summary>
    public static IEnumerable<DefinicjaFiltru> FiltryDokumentu(ESlownik typyDok)
    {
        // {in} marks where the list of selected ids goes. Each filter id matches the id of the
        // corresponding dimension.
        yield return new DefinicjaFiltru("magazyn",    "Magazyn",            ESlownik.Magazyny,      "d.MagazynId IN ({in})");
        yield return new DefinicjaFiltru("oddzial",    "Oddział",            ESlownik.Oddzialy,      "d.MiejsceWprowadzeniaId IN ({in})");
        // d.Symbol holds text symbols (FS, PARAGON), so this filter is marked Tekstowy. The
        // dictionary is passed in so each model can offer its own document types.
        yield return new DefinicjaFiltru("typdok",     "Typ dokumentu",      typyDok,                "d.Symbol IN ({in})").Tekstowy();
        yield return new DefinicjaFiltru("kategoria",  "Kategoria",          ESlownik.Kategorie,     "d.KategoriaDokumentuId IN ({in})");
        // Uses the same COALESCE as the Wystawil dimension, so filtering and grouping agree on who
        // issued a purchase document.
        yield return new DefinicjaFiltru("wystawil",   "Wystawił",           ESlownik.Wystawiajacy,  "COALESCE(d.WystawilaOsobaId, d.OdebralaOsobaId) IN ({in})");
        yield return new DefinicjaFiltru("formaplat",  "Forma płatności",    ESlownik.FormyPlatnosci, "d.FormaPlatnosciId IN ({in})");
        // Also Tekstowy, like the document type filter.
        yield return new DefinicjaFiltru("waluta",     "Waluta", ESlownik.Waluty, "d.Dokument_Waluta_Id IN ({in})").Tekstowy();
        yield return new DefinicjaFiltru("poziomcen",  "Poziom cen dokumentu", ESlownik.PoziomyCen, "d.PoziomCenId IN ({in})");
    }

    /// <summary>Filtry kontrahenta.</summary>
    public static IEnumerable<DefinicjaFiltru> FiltryKontrahenta()
    {
        // A free-text filter. The single {p} parameter is compared with LIKE against the short
        // name, NIP, full signature and kf.Nazwa, which needs the k and kf aliases.
        yield return new DefinicjaFiltru("kontrahent_txt", "Kontrahent (nazwa/NIP/symbol)", ETypFiltru.Tekst,
            "(k.NazwaSkrocona LIKE {p} OR k.NIP LIKE {p} OR k.Sygnatura_PelnaSygnatura LIKE {p} OR kf.Nazwa LIKE {p})")
            .Wymaga(new[] { "k", "kf" });
        // EXISTS checks every group membership, whereas the grupakh dimension counts only the
        // first group. A contractor in any selected group passes, and document rows are not
        // multiplied.
        yield return new DefinicjaFiltru("grupakh", "Grupa kontrahentów", ESlownik.GrupyKontrahentow,
            "EXISTS (SELECT 1 FROM ModelDanychContainer.PodmiotGrupa gf WHERE gf.Podmioty_Id = k.Id AND gf.Grupy_Id IN ({in}))")
            .Wymaga(new[] { "k" });
        // Same EXISTS pattern for features, so a contractor with several selected features is
        // still counted once by the filter.
        yield return new DefinicjaFiltru("cechakh", "Cecha kontrahenta", ESlownik.CechyKontrahentow,
            "EXISTS (SELECT 1 FROM ModelDanychContainer.CechaPodmiot cf WHERE cf.Podmioty_Id = k.Id AND cf.Cechy_Id IN ({in}))")
            .Wymaga(new[] { "k" });
        yield return new DefinicjaFiltru("wojewodztwo", "Województwo", ESlownik.Wojewodztwa,
            "ak.Wojewodztwo_Id IN ({in})").Wymaga(new[] { "k", "ak" });
        yield return new DefinicjaFiltru("panstwo", "Państwo", ESlownik.Panstwa,
            "aka.Panstwo_Id IN ({in})").Wymaga(new[] { "k", "ak" });
        // Marked Tekstowy and requires k and op.
        yield return new DefinicjaFiltru("opiekun", "Opiekun klienta", ESlownik.Opiekunowie,
            "opp.UzytkownikId IN ({in})").Tekstowy().Wymaga(new[] { "k", "op" });
        // Checks all industries through EXISTS, while the branza dimension counts only the first
        // alphabetically.
        yield return new DefinicjaFiltru("branza", "Branża", ESlownik.Branze,
            "EXISTS (SELECT 1 FROM ModelDanychContainer.BranzaPodmiot bf WHERE bf.Podmioty_Id = k.Id AND bf.Branze_Id IN ({in}))")
            .Wymaga(new[] { "k" });
        yield return new DefinicjaFiltru("region", "Region", ESlownik.Regiony, "k.Podmiot_Region_Id IN ({in})").Wymaga(new[] { "k" });
        yield return new DefinicjaFiltru("istotnosc", "Istotność klienta", ESlownik.Istotnosci, "k.Podmiot_IstotnoscKlienta_Id IN ({in})").Wymaga(new[] { "k" });
    }

    /// <summary>
    /// Klucz wiersza = złączenie tekstowych wartości podanych kolumn
    /// (kultura niezmienna, separator US).
    /// </summary>
    public static string KluczWiersza(System.Data.DataRow r, System.Collections.Generic.IReadOnlyList<string> kolumny)
        => string.Join("\u001F", System.Linq.Enumerable.Select(kolumny, k =>
            r[k] == System.DBNull.Value ? "" :
            System.Convert.ToString(r[k], System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>Filtry towaru / jego atrybutów.</summary>
    public static IEnumerable<DefinicjaFiltru> FiltryTowaru()
    {
        // Matches symbol or name with LIKE. Its Wymaga lists no aliases.
        yield return new DefinicjaFiltru("towar_txt", "Asortyment (symbol/nazwa)", ETypFiltru.Tekst,
            "(t.Symbol LIKE {p} OR t.Nazwa LIKE {p})");
        yield return new DefinicjaFiltru("grupatw", "Grupa asortymentu", ESlownik.GrupyTowarow, "t.Grupa_Id IN ({in})");
        // The feature join table is named CechyAsortymentuAsortyment. EXISTS keeps an item with
        // several matching features to one row.
        yield return new DefinicjaFiltru("cechatw", "Cecha asortymentu", ESlownik.CechyTowarow,
            "EXISTS (SELECT 1 FROM ModelDanychContainer.CechyAsortymentuAsortyment cf WHERE cf.Asortymenty_Id = t.Id AND cf.Cechy_Id IN ({in}))");
        yield return new DefinicjaFiltru("producent", "Producent", ESlownik.Producenci, "prod.Id IN ({in})").Wymaga(new[] { "prod" });
        yield return new DefinicjaFiltru("dostawca", "Dostawca podstawowy", ESlownik.Dostawcy, "dost.Id IN ({in})").Wymaga(new[] { "dost" });
        yield return new DefinicjaFiltru("rodzajtw", "Rodzaj asortymentu", ESlownik.RodzajeTowaru, "ra.Id IN ({in})");
        // Compares the sales VAT rate from the item card, not the VAT on the document line. That
        // is VatPozycji, which has no filter here.
        yield return new DefinicjaFiltru("vattw", "Stawka VAT (kartoteka)", ESlownik.StawkiVat, "t.StawkaVatSprzedaz_Id IN ({in})").Tekstowy()
            .ZOpisem("Stawka VAT sprzedaży z kartoteki asortymentu, nie z pozycji dokumentu.");
    }

    // --- Miary i wymiary modelu Sprzedaż --------------------------------------

    /// <summary>Miary modelu Sprzedaż.</summary>
    public static IEnumerable<Miara> MiarySprzedazy()
    {
        // The true flag appears on the headline measures (netto, koszt, marza, marza_proc, ilosc,
        // dokumenty, klienci). Corrections reduce netto by their difference.
        yield return new Miara("netto", "Sprzedaż netto", "SUM(w.netto)", EFormat.Kwota, ESumowanie.Suma, true,
            "Wartość netto pozycji sprzedaży w PLN; korekty i zwroty pomniejszają ją o różnicę z korekty.");
        yield return new Miara("brutto", "Sprzedaż brutto", "SUM(w.brutto)", EFormat.Kwota, ESumowanie.Suma, false, null);
        yield return new Miara("vatkw", "VAT", "SUM(w.vat)", EFormat.Kwota, ESumowanie.Suma, false, null);
        yield return new Miara("koszt", "Koszt własny", "SUM(w.koszt)", EFormat.Kwota, ESumowanie.Suma, true,
            "Koszt, od którego nexo liczy marżę (dla wydanego towaru — koszt z dostaw wg FIFO). Bez wydania (odłożone, rezerwacja): szacunek z ceny ewidencyjnej — patrz „Koszt szacowany %”.");
        yield return new Miara("marza", "Marża", "SUM(w.netto - w.koszt)", EFormat.Kwota, ESumowanie.Suma, true,
            "Sprzedaż netto − koszt własny.");
        // Computed as a ratio of sums, not an average of row percentages. Example: rows 20/100 and
        // 30/300 give 50/400 = 12.5 %, not 15 %. It is marked Przelicz with its inputs marza and
        // netto, and the CASE yields NULL when netto sums to 0.
        yield return new Miara("marza_proc", "Marża %", "CASE WHEN SUM(w.netto) <> 0 THEN SUM(w.netto - w.koszt) / SUM(w.netto) * 100 END",
            EFormat.Procent, ESumowanie.Przelicz, true, "Marża / sprzedaż netto × 100 (od przychodu).").Przelicz("marza", "netto");
        // Same pattern, but the denominator is cost, so a margin of 25 on a cost of 100 gives 25 %
        // markup, while the margin % on revenue 125 is 20 %.
        yield return new Miara("narzut_proc", "Narzut %", "CASE WHEN SUM(w.koszt) <> 0 THEN SUM(w.netto - w.koszt) / SUM(w.koszt) * 100 END",
            EFormat.Procent, ESumowanie.Przelicz, false, "Marża / koszt własny × 100 (od kosztu).").Przelicz("marza", "koszt");
        yield return new Miara("ilosc", "Ilość", "SUM(w.ilosc)", EFormat.Ilosc, ESumowanie.Suma, true,
            "Ilość w jednostce podstawowej (magazynowej) asortymentu.");
        // Uses DISTINCT counts with ESumowanie.Brak. One document spread over several rows is
        // counted in each, so adding row values would overcount.
        yield return new Miara("dokumenty", "Dokumenty", "COUNT(DISTINCT d.Id)", EFormat.Liczba, ESumowanie.Brak, true,
            "Liczba różnych dokumentów (suma wierszy może być większa niż liczba dokumentów raportu).");
        // Receipts with no PodmiotId are NULL and are left out by COUNT(DISTINCT).
        yield return new Miara("klienci", "Klienci", "COUNT(DISTINCT d.PodmiotId)", EFormat.Liczba, ESumowanie.Brak, true,
            "Liczba różnych kontrahentów (paragony bez klienta nie są liczone).");
        // COUNT(*) counts lines, so unlike dokumenty it can be summed (ESumowanie.Suma).
        yield return new Miara("pozycje", "Pozycje", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, false, null);
        // The CASE avoids division by zero. It is derived from netto and dokumenty, for example
        // 1000 net over 4 documents gives 250.
        yield return new Miara("sredni_dok", "Średnia wartość dokumentu",
            "CASE WHEN COUNT(DISTINCT d.Id) > 0 THEN SUM(w.netto) / COUNT(DISTINCT d.Id) END", EFormat.Kwota, ESumowanie.Przelicz, false,
            "Sprzedaż netto / liczba dokumentów.").Przelicz("netto", "dokumenty");
        yield return new Miara("szac", "Pozycje z kosztem szacowanym", "SUM(w.szac)", EFormat.Liczba, ESumowanie.Suma, false,
            "Pozycje towarowe bez wydania z magazynu (odłożone wydanie, rezerwacja) — koszt policzony z ceny ewidencyjnej.");
        // Multiplying by 100.0 before dividing keeps the fraction. For example, 3 estimated lines
        // out of 8 give 37.5 rather than an integer result.
        yield return new Miara("szac_proc", "Koszt szacowany %",
            "CASE WHEN COUNT(*) > 0 THEN SUM(w.szac) * 100.0 / COUNT(*) END", EFormat.Procent, ESumowanie.Przelicz, false,
            "Udział pozycji z kosztem szacowanym — im wyższy, tym mniej pewna marża.").Przelicz("szac", "pozycje");
        yield return new Miara("przedrabatem", "Wartość przed rabatem", "SUM(w.przed_rabatem)", EFormat.Kwota, ESumowanie.Suma, false,
            "Wartość netto pozycji przed rabatem.");
        // The discount value is the difference of two sums. For example, 200 before discount and
        // 150 net give a discount of 50.
        yield return new Miara("rabat", "Rabat", "SUM(w.przed_rabatem - w.netto)", EFormat.Kwota, ESumowanie.Suma, false,
            "Wartość udzielonych rabatów (przed rabatem − netto).");
        // Weighted by value: in the example above 50 / 200 × 100 = 25 %. It is derived from rabat
        // and przedrabatem, and is NULL when the pre-discount total is 0.
        yield return new Miara("rabat_proc", "Rabat % (ważony)",
            "CASE WHEN SUM(w.przed_rabatem) <> 0 THEN SUM(w.przed_rabatem - w.netto) / SUM(w.przed_rabatem) * 100 END",
            EFormat.Procent, ESumowanie.Przelicz, false, "Rabat / wartość przed rabatem × 100 (ważony wartością).").Przelicz("rabat", "przedrabatem");
    }

    /// <summary>Wymiary modelu Sprzedaż.</summary>
    public static IEnumerable<Wymiar> WymiarySprzedazy()
    {
        // Time dimensions come first, then document, contractor and item (line variant), with the
        // line VAT rate last.
        foreach (var w in Czas()) yield return w;
        foreach (var w in Dokument()) yield return w;
        foreach (var w in Kontrahent()) yield return w;
        // pozycje: true selects the line-based item dimension keyed by AsortymentAktualnyId.
        foreach (var w in Towar(pozycje: true)) yield return w;
        yield return VatPozycji();
    }

    /// <summary>Filtry modelu Sprzedaż.</summary>
    public static IEnumerable<DefinicjaFiltru> FiltrySprzedazy()
    {
        // Passes the sales document-type dictionary to the typdok filter, then adds contractor and
        // item filters.
        foreach (var f in FiltryDokumentu(ESlownik.TypyDokSprzedazy)) yield return f;
        foreach (var f in FiltryKontrahenta()) yield return f;
        foreach (var f in FiltryTowaru()) yield return f;
    }
}
