/*
 * Builds the finance report definitions (receivables and payables aging, the payment schedule, and
 * customer payment punctuality) as SQL fragments wrapped in Miara, Wymiar and DefinicjaFiltru
 * objects. The fragments use aliases such as w, r, h, rd, rw and sp, which the aggregate sources
 * Zrodla.Rozrachunki and Zrodla.Splaty must provide. Konfiguruj attaches these sets to the
 * catalogue entries FIN-01, FIN-02 and FIN-03. FIN-01 and FIN-02 share the aging metrics,
 * dimensions and filters and differ in the typRoz constant and the party label. FIN-03 also
 * registers DoliczDso, which runs its own two queries and appends company-wide KPIs to the result.
 */
namespace BI.Dane.Raporty.Definicje
{
    /// <summary>
    /// Finanse: należności i zobowiązania (struktura wiekowa/aging), harmonogram
    /// zapłat, terminowość klientów (DSO) oraz spłaty należności. Źródła –
    /// pozycje harmonogramów rozrachunków nexo: kwota nierozliczona przeliczona na PLN
    /// po kursie dokumentu albo z tabeli kursów.
    /// </summary>
    public static class DefinicjeFinanse
    {
        /// <summary>Przedział wieku rozrachunku (dni po terminie) - słowo SQL; 1 = w terminie, 7 = ponad 90 dni.</summary>
        public const string PrzedzialKlucz =
            "CASE WHEN w.wiek <= 0 THEN 1 WHEN w.wiek <= 7 THEN 2 WHEN w.wiek <= 14 THEN 3 " +
            "WHEN w.wiek <= 30 THEN 4 WHEN w.wiek <= 60 THEN 5 WHEN w.wiek <= 90 THEN 6 ELSE 7 END";
        /// <summary>
        /// Uses the same thresholds as PrzedzialKlucz, so keys and labels must change together. The
        /// numeric prefix keeps label order the same as key order. For example, wiek 10 fails the 0
        /// and 7 tests and passes 14, giving key 3 and label '3. 8–14 dni'.
        /// </summary>
        public const string PrzedzialEtykieta =
            "CASE WHEN w.wiek <= 0 THEN '1. w terminie' WHEN w.wiek <= 7 THEN '2. 1–7 dni' " +
            "WHEN w.wiek <= 14 THEN '3. 8–14 dni' WHEN w.wiek <= 30 THEN '4. 15–30 dni' " +
            "WHEN w.wiek <= 60 THEN '5. 31–60 dni' WHEN w.wiek <= 90 THEN '6. 61–90 dni' " +
            "ELSE '7. ponad 90 dni' END";

        // Skąd rozrachunek - kody Rozrachunki.Zrodlo (nexo).
        private const string ZrodloKlucz =
            "CASE r.Zrodlo WHEN 5 THEN 5 WHEN 1 THEN 1 WHEN 7 THEN 7 WHEN 17 THEN 17 ELSE 0 END";
        /// <summary>
        /// Uses the same WHEN list as ZrodloKlucz. Any Zrodlo code other than 5, 1, 7 or 17 falls
        /// into key 0, labelled 'inny', so unknown codes are merged rather than shown separately.
        /// </summary>
        private const string ZrodloEtykieta =
            "CASE r.Zrodlo WHEN 5 THEN 'z dokumentu' WHEN 1 THEN 'ręczny / bilans otwarcia' " +
            "WHEN 7 THEN 'cesja (karta, pobranie, raty)' WHEN 17 THEN 'szybka płatność' ELSE 'inny' END";

        // Pozycje słownika filtra „Źródło rozrachunku”.
        private static readonly System.Collections.Generic.List<PozycjaSlownika> ZrodlaRozrachunku =
            new System.Collections.Generic.List<PozycjaSlownika>
            {
                new PozycjaSlownika("5", "z dokumentu"),
                new PozycjaSlownika("1", "ręczny / bilans otwarcia"),
                new PozycjaSlownika("7", "cesja (karta, pobranie, raty)"),
                new PozycjaSlownika("17", "szybka płatność"),
                new PozycjaSlownika("0", "inny"),
            };

        /// <summary>Średnie opóźnienie spłat ważone kwotą: Σ (opóźnienie × kwota) / Σ kwota.</summary>
        private const string SrOpoznienie = "SUM(sp.opoznienie * sp.kwota) / SUM(sp.kwota)";

        /// <summary>
        /// Struktura wiekowa otwartych należności lub zobowiązań na dziś:
        /// wiek = dni po terminie płatności harmonogramu
        /// (dodatnie = po terminie, ujemne = przed terminem). Nadpłaty i przedpłaty klientów
        /// nie pomniejszają tu salda (pokazuje je karta klienta).
        /// </summary>
        public static System.Collections.Generic.IEnumerable<Miara> MiaryAging(string kto)
        {
            // Serves as the denominator that the Przelicz metrics udzial_przeterm and sr_wiek use
            // when totals are recomputed. For every row, w_terminie plus po_terminie equals saldo,
            // because the two CASE conditions split wiek at 0.
            yield return new Miara("saldo", "Saldo", "SUM(w.pozostalo)", EFormat.Kwota, ESumowanie.Suma,
                true, "Kwota pozostała do zapłaty w PLN (rata rozrachunku, bez sesji wstępnych).");
            // A wiek of 0 (due today) counts as on time, which matches bucket 1 of PrzedzialKlucz.
            yield return new Miara("w_terminie", "W terminie", "SUM(CASE WHEN w.wiek <= 0 THEN w.pozostalo ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, true, "Termin płatności jeszcze nie minął.");
            yield return new Miara("po_terminie", "Po terminie", "SUM(CASE WHEN w.wiek > 0 THEN w.pozostalo ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, true, "Termin płatności minął (przeterminowane).");
            // The six bucket metrics p1_7 to p90 cover the positive ages with the same edges as
            // PrzedzialKlucz. For whole-day ages they add up to po_terminie.
            yield return new Miara("p1_7", "1–7 dni", "SUM(CASE WHEN w.wiek BETWEEN 1 AND 7 THEN w.pozostalo ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, true, null);
            yield return new Miara("p8_14", "8–14 dni", "SUM(CASE WHEN w.wiek BETWEEN 8 AND 14 THEN w.pozostalo ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, true, null);
            yield return new Miara("p15_30", "15–30 dni", "SUM(CASE WHEN w.wiek BETWEEN 15 AND 30 THEN w.pozostalo ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, true, null);
            yield return new Miara("p31_60", "31–60 dni", "SUM(CASE WHEN w.wiek BETWEEN 31 AND 60 THEN w.pozostalo ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, true, null);
            yield return new Miara("p61_90", "61–90 dni", "SUM(CASE WHEN w.wiek BETWEEN 61 AND 90 THEN w.pozostalo ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, true, null);
            yield return new Miara("p90", "ponad 90 dni", "SUM(CASE WHEN w.wiek > 90 THEN w.pozostalo ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, true, null);
            // The CASE returns NULL instead of dividing by zero when saldo is 0. With
            // ESumowanie.Przelicz, a total is recomputed from the summed po_terminie and saldo
            // rather than by adding percentages. For example, groups 50/100 and 0/300 give 50/400
            // = 12.5%, not 50%.
            yield return new Miara("udzial_przeterm", "Przeterminowane %",
                "CASE WHEN SUM(w.pozostalo) <> 0 THEN SUM(CASE WHEN w.wiek > 0 THEN w.pozostalo ELSE 0 END) / SUM(w.pozostalo) * 100 END",
                EFormat.Procent, ESumowanie.Przelicz, true, "Po terminie / saldo × 100.").Przelicz("po_terminie", "saldo");
            // COUNT(DISTINCT r.Id) counts a settlement split into several installment rows only
            // once within a group.
            yield return new Miara("dokumenty", "Rozrachunki", "COUNT(DISTINCT r.Id)", EFormat.Liczba, ESumowanie.Suma,
                true, "Liczba otwartych rozrachunków (dokumentów; rozrachunek w ratach liczony raz).");
            // The caption comes from kto ("Dłużnicy" or "Wierzyciele"). Per-group distinct counts
            // cannot simply be added, because one party can appear in several groups, so this
            // metric uses ESumowanie.Brak rather than Suma.
            yield return new Miara("dluznicy", kto, "COUNT(DISTINCT r.Podmiot_Id)", EFormat.Liczba, ESumowanie.Brak, true);
            // MAX with ESumowanie.Max makes the total the largest group value, not a sum.
            yield return new Miara("najstarsza", "Najstarsza (dni po terminie)", "MAX(w.wiek)", EFormat.Dni, ESumowanie.Max,
                true, "Największa liczba dni po terminie w grupie.");
            // Amount-weighted average age. For example, 100 PLN at 10 days and 300 PLN at −2 days
            // give (1000 − 600) / 400 = 1 day. The total is recomputed from wiek_kw and saldo, and
            // the CASE yields NULL when saldo is 0.
            yield return new Miara("sr_wiek", "Średni wiek (dni, ważony)",
                "CASE WHEN SUM(w.pozostalo) <> 0 THEN SUM(w.wiek * w.pozostalo) / SUM(w.pozostalo) END",
                EFormat.Dni, ESumowanie.Przelicz, false, "Średnia liczba dni po terminie ważona kwotą (ujemna = średnio przed terminem).").Przelicz("wiek_kw", "saldo");
            // Hidden helper column (false flag) that exists so sr_wiek can be recomputed from
            // summed numerators.
            yield return new Miara("wiek_kw", "Σ dni × kwota", "SUM(w.wiek * w.pozostalo)", EFormat.Liczba, ESumowanie.Suma, false);
        }

        /// <summary>Wymiary kontrahenta wykorzystywane przez raporty finansów (dłużnik / wierzyciel).</summary>
        private static System.Collections.Generic.IEnumerable<Wymiar> WymiaryKontrahentaFinansow(string kto)
        {
            // Whitelist of shared counterparty dimension ids. Output follows the order of
            // Wspolne.Kontrahent, not this array, and an id missing from Wspolne simply produces
            // nothing.
            string[] uzyte = { "kontrahent", "grupakh", "cechakh", "opiekun", "wojewodztwo", "branza", "region", "istotnosc" };
            foreach (Wymiar w in Wspolne.Kontrahent(kto))
            {
                if (System.Array.IndexOf(uzyte, w.Id) >= 0) yield return w;
            }
        }

        /// <summary>
        /// Order of the result: aging bucket first, then counterparty dimensions, then document,
        /// currency, source and due-date dimensions. Expressions that need extra joins request them
        /// through Wymaga.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<Wymiar> WymiaryRozrachunku(string kto)
        {
            yield return new Wymiar("przedzial", "Przedział wieku", PrzedzialKlucz, PrzedzialEtykieta, EGranulacja.Brak)
                .ZOpisem("Dni po terminie płatności (stan na dziś): w terminie, 1–7, 8–14, 15–30, 31–60, 61–90, ponad 90.", false);
            foreach (Wymiar w in WymiaryKontrahentaFinansow(kto)) yield return w;
            // The key falls back to OdebralaOsobaId when WystawilaOsobaId is NULL. The label
            // prefers u.Nazwa and otherwise builds "first last" from uo. NULLIF turns a blank
            // trimmed name into NULL, so an empty string is never used as a label.
            yield return new Wymiar("wystawil", "Handlowiec (wystawił dokument)",
                "COALESCE(rd.WystawilaOsobaId, rd.OdebralaOsobaId)",
                "COALESCE(u.Nazwa, NULLIF(LTRIM(RTRIM(ISNULL(uo.Imie, '') + ' ' + ISNULL(uo.Nazwisko, ''))), ''))", EGranulacja.Brak).Wymaga("u");
            // Wymaga("m") requests the join that supplies m.Nazwa for the label.
            yield return new Wymiar("magazyn", "Magazyn dokumentu", "rd.MagazynId", "m.Nazwa", EGranulacja.Brak).Wymaga("m");
            // The document symbol is both key and label, so groups are per symbol with no separate
            // lookup.
            yield return new Wymiar("typdok", "Typ dokumentu", "rd.Symbol", "rd.Symbol", EGranulacja.Brak);
            // Grouped by currency id and labelled with the rw.Symbol joined through r.Waluta_Id.
            yield return new Wymiar("waluta", "Waluta", "r.Waluta_Id", "rw.Symbol", EGranulacja.Brak);
            // Uses ZrodloKlucz, whose keys are the same codes listed in ZrodlaRozrachunku, so a
            // grouped value matches a filter choice.
            yield return new Wymiar("rodzaj", "Źródło rozrachunku", ZrodloKlucz, ZrodloEtykieta, EGranulacja.Brak)
                .ZOpisem("Skąd rozrachunek: dokument (faktura, paragon na termin), wprowadzony ręcznie (np. bilans otwarcia), cesja — należność od operatora karty, firmy kurierskiej (pobranie) albo banku (raty), szybka płatność.", false);
            // With a NULL label and a granularity, the due date itself is the key. termin_m and
            // termin_t read the same column and differ only in EGranulacja.
            yield return new Wymiar("termin_m", "Miesiąc terminu płatności", "h.TerminPlatnosci", null, EGranulacja.Miesiac);
            yield return new Wymiar("termin_t", "Tydzień terminu płatności", "h.TerminPlatnosci", null, EGranulacja.Tydzien);
        }

        /// <summary>
        /// Mirrors the whitelist in WymiaryKontrahentaFinansow, except that the counterparty filter
        /// id is "kontrahent_txt" and not "kontrahent".
        /// </summary>
        private static System.Collections.Generic.IEnumerable<DefinicjaFiltru> FiltryKontrahentaFinansow()
        {
            string[] uzyte = { "kontrahent_txt", "grupakh", "cechakh", "opiekun", "wojewodztwo", "branza", "region", "istotnosc" };
            foreach (DefinicjaFiltru f in Wspolne.FiltryKontrahenta())
            {
                if (System.Array.IndexOf(uzyte, f.Id) >= 0) yield return f;
            }
        }

        /// <summary>
        /// Filters shared by FIN-01 and FIN-02. Each condition is a SQL predicate with an {in} or
        /// {p} token for the chosen values.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<DefinicjaFiltru> FiltryRozrachunku()
        {
            // Repeats the ZrodloKlucz CASE inline, so codes picked from ZrodlaRozrachunku compare
            // against the same mapped value. Choosing "0" selects every source outside 5, 1, 7 and
            // 17.
            yield return new DefinicjaFiltru("rodzaj", "Źródło rozrachunku", ESlownik.Brak, "CASE r.Zrodlo WHEN 5 THEN 5 WHEN 1 THEN 1 WHEN 7 THEN 7 WHEN 17 THEN 17 ELSE 0 END IN ({in})")
            {
                Pozycje = ZrodlaRozrachunku
            }.ZOpisem("Domyślnie wszystkie. Cesje to należności od operatora karty, firmy kurierskiej (pobranie) lub banku (raty) — do windykacji klientów zostaw „z dokumentu” i „ręczny / bilans otwarcia”.");
            foreach (DefinicjaFiltru f in FiltryKontrahentaFinansow()) yield return f;
            yield return new DefinicjaFiltru("magazyn", "Magazyn dokumentu", ESlownik.Magazyny, "rd.MagazynId IN ({in})");
            yield return new DefinicjaFiltru("wystawil", "Wystawił dokument", ESlownik.Wystawiajacy, "COALESCE(rd.WystawilaOsobaId, rd.OdebralaOsobaId) IN ({in})");
            yield return new DefinicjaFiltru("waluta", "Waluta", ESlownik.Waluty, "r.Waluta_Id IN ({in})").Tekstowy();
            // Switch with default "0". Its predicate w.wiek > 0 uses the same boundary as
            // po_terminie, so with the switch on, w_terminie becomes 0.
            yield return new DefinicjaFiltru("tylko_po_terminie", "Tylko po terminie", ETypFiltru.Przelacznik, "w.wiek > 0", "0");
            // Applied to each row of w (one installment), not to a settlement or counterparty
            // total. Default "0".
            yield return new DefinicjaFiltru("min_kwota", "Minimalna kwota (PLN)", ETypFiltru.Liczba, "w.pozostalo >= {p}", "0");
        }

        // ============================== FIN-03: spłaty należności ==============================

        /// <summary>
        /// Terminowość klientów: rzeczywiste daty
        /// spłat rat należności, czyli data rozliczenia minus termin płatności harmonogramu.
        /// Ujemne opóźnienie = klient zapłacił przed terminem; DSO i kalendarz płatności
        /// (FIN-02) dają tylko stan na dziś, tu jest historia w czasie.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<Miara> MiarySplat()
        {
            // COUNT(*) counts rows of sp, one per installment repayment in the period.
            yield return new Miara("splaty", "Spłaty", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, true, "Liczba spłat rat należności w okresie (data rozliczenia).");
            yield return new Miara("kwota", "Kwota spłat (PLN)", "SUM(sp.kwota)", EFormat.Kwota, ESumowanie.Suma, true);
            // NULL when the amount sum is 0. For example, 1000 PLN paid 4 days late and 1000 PLN
            // paid 2 days early give (4000 − 2000) / 2000 = 1 day. Totals are recomputed from
            // op_kw and kwota.
            yield return new Miara("sr_opoznienie", "Średnie opóźnienie (dni, ważone)",
                "CASE WHEN SUM(sp.kwota) <> 0 THEN SUM(sp.opoznienie * sp.kwota) / SUM(sp.kwota) END",
                EFormat.Dni, ESumowanie.Przelicz, true, "Σ (dni po terminie × kwota) / Σ kwota; ujemne = przed terminem.").Przelicz("op_kw", "kwota");
            // Hidden numerator kept so sr_opoznienie can be recomputed at total level.
            yield return new Miara("op_kw", "Σ dni × kwota", "SUM(sp.opoznienie * sp.kwota)", EFormat.Liczba, ESumowanie.Suma, false);
            yield return new Miara("max_opoznienie", "Maks. opóźnienie (dni)", "MAX(sp.opoznienie)", EFormat.Dni, ESumowanie.Max, true);
            // A repayment counts as late only when opoznienie > 0, so paying on the due date is on
            // time, as in the aging metrics.
            yield return new Miara("po_terminie_n", "Spłaty po terminie", "SUM(CASE WHEN sp.opoznienie > 0 THEN 1 ELSE 0 END)",
                EFormat.Liczba, ESumowanie.Suma, true);
            yield return new Miara("po_terminie_kw", "Kwota po terminie", "SUM(CASE WHEN sp.opoznienie > 0 THEN sp.kwota ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, false);
            // Share by count, not amount. Multiplying by 100.0 keeps the division non-integer; for
            // example, 1 late out of 3 gives 33.33. The total is recomputed from po_terminie_n and
            // splaty.
            yield return new Miara("po_terminie_proc", "Po terminie %", "CASE WHEN COUNT(*) > 0 THEN SUM(CASE WHEN sp.opoznienie > 0 THEN 1 ELSE 0 END) * 100.0 / COUNT(*) END",
                EFormat.Procent, ESumowanie.Przelicz, true, "Udział spłat po terminie w liczbie spłat.").Przelicz("po_terminie_n", "splaty");
            // Repeats the weighted-average expression inline for each threshold. An empty string
            // is returned when no amount was repaid. For example, an average of 12 days fails the
            // 0 and 7 tests and passes 30, giving 'C — do 30 dni'.
            yield return new Miara("scoring", "Scoring",
                "CASE WHEN SUM(sp.kwota) = 0 THEN '' WHEN SUM(sp.opoznienie * sp.kwota) / SUM(sp.kwota) <= 0 THEN 'A — w terminie' WHEN SUM(sp.opoznienie * sp.kwota) / SUM(sp.kwota) <= 7 THEN 'B — do 7 dni' WHEN SUM(sp.opoznienie * sp.kwota) / SUM(sp.kwota) <= 30 THEN 'C — do 30 dni' ELSE 'D — ponad 30 dni' END",
                EFormat.Tekst, ESumowanie.Brak, true, "A ≤ 0 dni, B ≤ 7, C ≤ 30, D > 30 (średnie opóźnienie ważone kwotą).");
            // Same thresholds as scoring, mapped to an action per grade. The two CASE expressions
            // must stay aligned so grade and recommendation agree.
            yield return new Miara("rekomendacja", "Rekomendacja",
                "CASE WHEN SUM(sp.kwota) = 0 THEN '' WHEN SUM(sp.opoznienie * sp.kwota) / SUM(sp.kwota) <= 0 THEN 'można wydłużyć termin / podnieść limit' WHEN SUM(sp.opoznienie * sp.kwota) / SUM(sp.kwota) <= 7 THEN 'bez zmian' WHEN SUM(sp.opoznienie * sp.kwota) / SUM(sp.kwota) <= 30 THEN 'skróć termin, przypominaj przed terminem' ELSE 'przedpłata lub gotówka' END",
                EFormat.Tekst, ESumowanie.Brak, true);
            // Distinct payer count, hidden by default and using ESumowanie.Brak for the same
            // reason as dluznicy in aging.
            yield return new Miara("dluznicy", "Klienci", "COUNT(DISTINCT sp.podmiot)", EFormat.Liczba, ESumowanie.Brak, false);
        }

        /// <summary>
        /// Counterparty dimensions come first, then the shared issuer dimension, then delay buckets
        /// and repayment-date granularities.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<Wymiar> WymiarySplat(string kto)
        {
            foreach (Wymiar w in WymiaryKontrahentaFinansow(kto)) yield return w;
            yield return Wspolne.Wystawil("Handlowiec (wystawił dokument)");
            // Five delay buckets (8–30 days is one bucket here), unlike the seven aging buckets.
            // For example, opoznienie 20 gives key 3, '3. 8–30 dni'. Key and label must change
            // together.
            yield return new Wymiar("przedzial", "Przedział opóźnienia",
                "CASE WHEN sp.opoznienie <= 0 THEN 1 WHEN sp.opoznienie <= 7 THEN 2 WHEN sp.opoznienie <= 30 THEN 3 WHEN sp.opoznienie <= 60 THEN 4 ELSE 5 END",
                "CASE WHEN sp.opoznienie <= 0 THEN '1. w terminie' WHEN sp.opoznienie <= 7 THEN '2. 1–7 dni' WHEN sp.opoznienie <= 30 THEN '3. 8–30 dni' WHEN sp.opoznienie <= 60 THEN '4. 31–60 dni' ELSE '5. ponad 60 dni' END",
                EGranulacja.Brak);
            // The key is the {data} placeholder token, not a column name. The three date
            // dimensions differ only in granularity.
            yield return new Wymiar("miesiac", "Miesiąc spłaty", "{data}", null, EGranulacja.Miesiac);
            yield return new Wymiar("kwartal", "Kwartał spłaty", "{data}", null, EGranulacja.Kwartal);
            yield return new Wymiar("rok", "Rok spłaty", "{data}", null, EGranulacja.Rok);
        }

        /// <summary>
        /// Counterparty filters plus a lower bound on each repayment row's amount. Default "0".
        /// </summary>
        public static System.Collections.Generic.IEnumerable<DefinicjaFiltru> FiltrySplat()
        {
            foreach (DefinicjaFiltru f in FiltryKontrahentaFinansow()) yield return f;
            yield return new DefinicjaFiltru("min_kwota", "Minimalna kwota spłaty", ETypFiltru.Liczba, "sp.kwota >= {p}", "0");
        }

        /// <summary>
        /// Looks up three catalogue entries and configures each through a fluent chain. The FIN-02
        /// default-flag loop runs after its chain because it reads the metrics added there.
        /// </summary>
        public static void Konfiguruj()
        {
            // FIN-01 is fixed to typRoz 1 and labels parties as debtors. It groups by kontrahent
            // by default, sorts by po_terminie, and drills down into Rozrachunki.
            KatalogRaportow.Znajdz("FIN-01")
                .Agregat(Zrodla.Rozrachunki).Staly("typRoz", 1)
                .Miary_(MiaryAging("Dłużnicy"))
                .Wymiary_(WymiaryRozrachunku("Kontrahent (dłużnik)"))
                .Filtry_(FiltryRozrachunku())
                .Domyslnie("kontrahent").SortujPo("po_terminie")
                .Kafle("saldo", "po_terminie", "udzial_przeterm", "dluznicy")
                .SpadekDobry("saldo", "po_terminie", "udzial_przeterm", "najstarsza", "p1_7", "p8_14", "p15_30", "p31_60", "p61_90", "p90", "sr_wiek", "dokumenty", "dluznicy")
                .Wykres(EWykres.SlupkiPoziome)
                .Drazenie_(EDrazenie.Rozrachunki)
                .Objasnij("Struktura wiekowa (aging) dzieli otwarte należności według liczby dni po terminie płatności " +
                          "— stan na dziś, z rozrachunków nexo (każda rata osobno, kwota nierozliczona przeliczona na PLN). " +
                          "Należności obejmują faktury i paragony na termin, rozrachunki wprowadzone ręcznie (bilans otwarcia) i cesje — należności od operatora karty, firmy kurierskiej albo banku; grupuj „Źródło rozrachunku” albo zawęź filtrem, gdy chcesz listę do windykacji klientów. Nadpłaty i przedpłaty klientów nie pomniejszają tej listy (pokazuje je karta klienta). " +
                          "Im dalej w prawo (61–90, ponad 90 dni), tym mniejsza szansa odzyskania pieniędzy: 1–14 dni to zwykle opóźnienie w księgowaniu (przypomnienie), 15–60 dni wymaga telefonu i wstrzymania odroczonych terminów, ponad 90 dni to sprawa do windykacji. Dwuklik na wierszu pokazuje rozrachunki, z których policzono kwotę. " +
                          "Zestawienie Subiekta nexo „Rozrachunki na dany dzień” sumuje kwoty w walucie bez przeliczenia na złote, liczy też rozrachunki innych rodzajów (zwroty pieniędzy klientom, „Spłata zobowiązania”) i uwzględnia rozliczenia wstępne, dlatego jego saldo bywa inne. " +
                          "Bliżej jest zestawienie „Wiekowanie rozrachunków” (przelicza waluty), ale ono także liczy rozrachunki innych rodzajów i rozliczenia wstępne.");

            // FIN-02 is fixed to typRoz 2 and appends the schedule metrics after the aging ones.
            // Its tiles do_7 and ten_miesiac exist only because MiaryHarmonogramu is added here.
            KatalogRaportow.Znajdz("FIN-02")
                .Agregat(Zrodla.Rozrachunki).Staly("typRoz", 2)
                .Miary_(MiaryAging("Wierzyciele")).Miary_(MiaryHarmonogramu())
                .Wymiary_(WymiaryRozrachunku("Kontrahent (wierzyciel)"))
                .Filtry_(FiltryRozrachunku())
                .Domyslnie("kontrahent").SortujPo("po_terminie")
                .Kafle("saldo", "po_terminie", "do_7", "ten_miesiac")
                .SpadekDobry("saldo", "po_terminie", "udzial_przeterm", "najstarsza", "p1_7", "p8_14", "p15_30", "p31_60", "p61_90", "p90", "sr_wiek", "dokumenty", "dluznicy", "do_7", "do_30", "ten_tydzien", "ten_miesiac")
                .Wykres(EWykres.SlupkiPoziome)
                .Drazenie_(EDrazenie.Rozrachunki)
                .Objasnij("Ile i komu musimy zapłacić: otwarte zobowiązania wobec dostawców (faktury zakupu i rozrachunki kosztowe) z podziałem na dni po terminie oraz harmonogram: „do 7 dni” i „do 30 dni” = termin mija w tym oknie (bez przeterminowanych), „ten tydzień” / „ten miesiąc” = termin w bieżącym tygodniu (pon.–niedz.) lub miesiącu, także już po terminie. Kwota pozostała nie uwzględnia przygotowanych, a niewysłanych przelewów (sesji wstępnych). " +
                          "Kalendarz płatności: grupuj „Tydzień terminu płatności” — wykres pokazuje, ile gotówki potrzeba w kolejnych tygodniach. Dwuklik → rozrachunki i spłaty. " +
                          "Zestawienie Subiekta nexo „Rozrachunki na dany dzień” sumuje kwoty w walucie bez przeliczenia na złote, liczy też rozrachunki innych rodzajów (zwroty pieniędzy klientom, „Spłata zobowiązania”) i uwzględnia rozliczenia wstępne, dlatego jego saldo bywa inne. " +
                          "Bliżej jest zestawienie „Wiekowanie rozrachunków” (przelicza waluty), ale ono także liczy rozrachunki innych rodzajów i rozliczenia wstępne.");
            // Turns off the middle age buckets as defaults in FIN-02, leaving p1_7 and p90 among
            // the visible buckets. This must run after Miary_ has added them.
            foreach (Miara m in KatalogRaportow.Znajdz("FIN-02").Miary)
            {
                if (m.Id == "p8_14" || m.Id == "p15_30" || m.Id == "p31_60" || m.Id == "p61_90") m.Domyslna = false;
            }

            // Spłaty należności i wskaźnik DSO w kaflach FIN-03.
            KatalogRaportow.Znajdz("FIN-03")
                .Agregat(Zrodla.Splaty).Miary_(MiarySplat()).Wymiary_(WymiarySplat("Klient"))
                .Filtry_(FiltrySplat())
                .Domyslnie("miesiac")
                .Kafle("kwota", "sr_opoznienie", "po_terminie_proc", "max_opoznienie")
                .SpadekDobry("sr_opoznienie", "po_terminie_proc", "max_opoznienie", "po_terminie_n", "po_terminie_kw")
                .Wykres(EWykres.Linia)
                .Drazenie_(EDrazenie.Splaty)
                .Okres(EPresetOkresu.Ostatnie365Dni)
                .Potem(DoliczDso)
                .Objasnij("Terminowość liczona ze spłat rat należności rozliczonych w okresie: opóźnienie = data rozliczenia − termin płatności (ujemne = klient zapłacił przed terminem), średnia ważona kwotą. Liczona tylko sprzedaż na termin — paragony i faktury zapłacone gotówką lub kartą przy wystawieniu zawsze byłyby „w terminie”; pomijamy też przedpłaty, umorzenia i rozliczenia korekt. " +
                          "Trend miesięczny pokazuje, czy klienci płacą coraz później; grupuj „Klient” dla scoringu A/B/C/D i rankingu najgorzej płacących. " +
                          "DSO (Days Sales Outstanding) = ile dni średnio czekamy na pieniądze: otwarte należności dziś / sprzedaż brutto ostatnich 365 dni × 365 — liczone dla całej firmy, niezależnie od filtrów. " +
                          "Co zrobić: klienci C/D → krótszy termin, przypomnienie przed terminem, przedpłata; DSO rosnące miesiąc do miesiąca → przegląd limitów kredytowych (raport „Należności i limity”).");
        }

        /// <summary>Kolumny harmonogramu płatności (stan na dziś, z tabel Subiekta; bez sklepu BI).</summary>
        public static System.Collections.Generic.IEnumerable<Miara> MiaryHarmonogramu()
        {
            // wiek from −7 to 0 means due today or within 7 days. For example, due in 3 days gives
            // wiek −3, which is included, while 1 day overdue gives wiek 1, which is excluded.
            // do_30 includes every do_7 amount, so the two overlap.
            yield return new Miara("do_7", "Do zapłaty w 7 dni",
                "SUM(CASE WHEN w.wiek BETWEEN -7 AND 0 THEN w.pozostalo ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, true, "Termin płatności w ciągu najbliższych 7 dni (bez przeterminowanych).");
            yield return new Miara("do_30", "Do zapłaty w 30 dni",
                "SUM(CASE WHEN w.wiek BETWEEN -30 AND 0 THEN w.pozostalo ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, true, "Termin płatności w ciągu najbliższych 30 dni (bez przeterminowanych).");
            // tydzien holds an SQL expression for the start of the current week, built from @dzis.
            // The window is [start, start + 7 days).
            string tydzien = SqlWspolne.Okres(EGranulacja.Tydzien, "@dzis"); // pon. bieżącego tygodnia
            yield return new Miara("ten_tydzien", "Ten tydzień",
                "SUM(CASE WHEN h.TerminPlatnosci >= " + tydzien + " AND h.TerminPlatnosci < DATEADD(day, 7, " + tydzien + ") THEN w.pozostalo ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, false, "Termin w bieżącym tygodniu (poniedziałek–niedziela), także już minione dni.");
            // DATEADD(month, DATEDIFF(month, 0, @dzis), 0) gives the first day of the current
            // month. The window ends before the first day of the next month, so earlier overdue
            // days of this month are included.
            yield return new Miara("ten_miesiac", "Ten miesiąc",
                "SUM(CASE WHEN h.TerminPlatnosci >= DATEADD(month, DATEDIFF(month, 0, @dzis), 0) AND h.TerminPlatnosci < DATEADD(month, DATEDIFF(month, 0, @dzis) + 1, 0) THEN w.pozostalo ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, true, "Termin w bieżącym miesiącu kalendarzowym, także już minione dni.");
        }

        /// <summary>
        /// Dogrywka FIN-03: DSO i wskaźniki bieżące z tabel Subiekta (stan na dziś) — niezależnie
        /// od okresu i od filtrów raportu, bo DSO dotyczy całej firmy.
        /// </summary>
        public static void DoliczDso(WynikRaportu w, ParametryRaportu par, KontekstRaportu ctx, System.Threading.CancellationToken ct)
        {
            // Both queries share these parameters. The receivables query converts each
            // installment's unsettled amount to PLN at the document rate, then the table rate,
            // then 1.0, and rounds it to 2 decimals. Neither query uses the report's filters or
            // period.
            System.Collections.Generic.Dictionary<string, object> p = new System.Collections.Generic.Dictionary<string, object>
            {
                ["dzis"] = ctx.Dzis,
                ["od365"] = ctx.Dzis.AddDays(-365),
            };
            // Otwarte należności odbiorców (raty Typ=1) na dziś, przeliczone na PLN.
            // Nadpłaty i przedpłaty nie są tu odejmowane.
            System.Data.DataRow naleznosci = ctx.Wykonaj(
                "SELECT ISNULL(SUM(x.pozostalo), 0) AS saldo, ISNULL(SUM(CASE WHEN x.termin < @dzis THEN x.pozostalo ELSE 0 END), 0) AS po,\n" +
                "       SUM(CASE WHEN x.termin < @dzis THEN DATEDIFF(day, x.termin, @dzis) * x.pozostalo ELSE 0 END) / NULLIF(SUM(CASE WHEN x.termin < @dzis THEN x.pozostalo ELSE 0 END), 0) AS sr_po\n" +
                "FROM (SELECT h.TerminPlatnosci AS termin, ROUND(h.KwotaNierozliczona * rk.kurs, 2) AS pozostalo\n" +
                "      \n" +
                "FROM ModelDanychContainer.PozycjeHarmonogramowRozrachunkow h\n" +
                "JOIN ModelDanychContainer.Rozrachunki r ON r.Id = h.Rozrachunek_Id\n" +
                "JOIN ModelDanychContainer.PodtypyRozrachunkow pt ON pt.Id = r.Podtyp_Id\n" +
                "JOIN ModelDanychContainer.Waluty rw ON rw.Id = r.Waluta_Id\n" +
                "LEFT JOIN ModelDanychContainer.Dokumenty rd ON rd.Id = r.Dokument_Id\n" +
                "LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu rkd ON rkd.Id = rd.Dokument_KursWalutyDokumentu_Id\n" +
                "LEFT JOIN ModelDanychContainer.TabelaKursowWalutPozycje rtk ON rtk.Id = r.TabelaKursowWalutPozycjaId\n" +
                "CROSS APPLY (SELECT CASE WHEN rw.KartotekaWalut_Id IS NOT NULL THEN 1.0\n" +
                "                         ELSE COALESCE(rkd.Kurs / NULLIF(rkd.LiczbaJednostek, 0), rtk.Kurs / NULLIF(rtk.LiczbaJednostek, 0), 1.0) END AS kurs) rk\n" +
                "      WHERE r.Typ = 1 AND pt.Rodzaj = 1 AND pt.MagazynWalut = 0 AND pt.RodzajRK = 0 AND h.KwotaNierozliczona <> 0) x", p, ct).Rows[0];
            // Gross sales after discount within the od365..today window, converted to PLN at the
            // document rate (1 when none), with rows excluded by status and document-type flags.
            // ISNULL makes an empty set 0.
            System.Data.DataRow sprzedaz = ctx.Wykonaj(
                "SELECT ISNULL(SUM(ROUND(d.Wartosc_BruttoPoRabacie * ISNULL(kw.Kurs / NULLIF(kw.LiczbaJednostek, 0), 1), 2)), 0) AS brutto\n" +
                "FROM ModelDanychContainer.Dokumenty d\n" +
                "JOIN ModelDanychContainer.StatusyDokumentow st ON st.Id = d.StatusDokumentuId\n" +
                "LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu kw ON kw.Id = d.Dokument_KursWalutyDokumentu_Id\n" +
                "WHERE d.KlasaDokumentu IN ('DokumentDS', 'DokumentKDS') AND st.Uniewazniony = 0 AND st.Przejsciowy = 0 AND ISNULL(d.DokumentHandlowy_ZastepujeInnyDokumentHandlowy, 0) = 0 AND ISNULL(d.DokumentHandlowy_SprzedazZaliczkowa, 1) <> 2 AND d.DataWprowadzenia >= @od365 AND d.DataWprowadzenia < DATEADD(day, 1, @dzis)", p, ct).Rows[0];
            // Rows[0] is safe because an aggregate query without GROUP BY returns exactly one row.
            // ISNULL keeps saldo, po and brutto from ever being DBNull, so Convert.ToDecimal
            // always gets a number.
            decimal saldo = System.Convert.ToDecimal(naleznosci["saldo"]);
            decimal po = System.Convert.ToDecimal(naleznosci["po"]);
            decimal brutto = System.Convert.ToDecimal(sprzedaz["brutto"]);
            // Example: saldo 50 000 and brutto 365 000 give 50 000 / 365 000 × 365 = 50.0 days. If
            // brutto is 0 or negative, DSO is null rather than a division error.
            decimal? dso = brutto > 0 ? System.Math.Round(saldo / brutto * 365, 1) : (decimal?)null;
            // When DSO is null, the description gains a note that there were no sales in the last
            // 365 days.
            w.Kpi.Add(new Kpi { Id = "dso", Nazwa = "DSO (dni, na dziś)", Wartosc = dso, Format = EFormat.Dni, WzrostDobry = false,
                Opis = "Otwarte należności / sprzedaż brutto ostatnich 365 dni × 365 — dla całej firmy" + (dso == null ? " (brak sprzedaży w ostatnich 365 dniach)" : "") + "." });
            // Reuses saldo and po from the receivables query, so these tiles match the FIN-01
            // totals whatever the FIN-03 filters are.
            w.Kpi.Add(new Kpi { Id = "nal_otw", Nazwa = "Należności otwarte (dziś)", Wartosc = saldo, Format = EFormat.Kwota, WzrostDobry = false,
                Opis = "Cała firma — te same należności co raport „Należności — struktura wiekowa”." });
            w.Kpi.Add(new Kpi { Id = "nal_po", Nazwa = "Otwarte po terminie (dziś)", Wartosc = po, Format = EFormat.Kwota, WzrostDobry = false });
            // sr_po is DBNull when nothing is overdue, because NULLIF makes the denominator NULL,
            // and it maps to null here. For example, 1000 PLN at 10 days and 3000 PLN at 2 days
            // give (10 000 + 6000) / 4000 = 4 days, rounded to whole days.
            w.Kpi.Add(new Kpi { Id = "nal_sr", Nazwa = "Śr. opóźnienie otwartych (dni)",
                Wartosc = naleznosci["sr_po"] is System.DBNull ? (decimal?)null : System.Math.Round(System.Convert.ToDecimal(naleznosci["sr_po"]), 0), Format = EFormat.Dni, WzrostDobry = false,
                Opis = "Dni po terminie niezapłaconych należności, ważone kwotą (opóźnienie otwarte, liczone do dziś)." });
        }
    }
}
