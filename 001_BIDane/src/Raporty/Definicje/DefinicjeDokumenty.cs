/*
 * Fills the report catalogue with the sales (SPR), purchase (ZAK), order (ZAM) and warehouse (MAG)
 * report definitions. Konfiguruj looks up each report by id through KatalogRaportow.Znajdz and
 * fills it through chained builder calls with measures, dimensions, filters, register columns,
 * tiles and explanation text, all expressed as SQL fragments. Shared pieces come from the private
 * generators here (header and amount columns, measure sets, filter sets) and from Wspolne. Two
 * steps attached with Potem, DoliczZmianeMiesieczna and OstrzezOMieszaniuAsortymentow, act on the
 * finished result table. The fragments refer to table aliases such as d, w, x, k and z and to the
 * parameters @od, @do and @dzis.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace BI.Dane.Raporty.Definicje;

/// <summary>
/// Definicje raportów dokumentów: sprzedaż (SPR), zakupy (ZAK), zamówienia (ZAM)
/// i magazyn (MAG). Założenia (Subiekt nexo):
/// sprzedaż = faktury (FS), paragony (PA), faktury marża (FM) i inne dokumenty
/// sprzedaży minus unieważnione (UN) i zaliczkowe (ZAL); zakupy = FZ i RR minus
/// unieważnione; oddział = jednostka organizacyjna MiejsceWprowadzenia; koszt
/// własny = koszt, od którego nexo liczy marżę dokumentu;
/// zamówienia do dostawcy (ZD) liczone osobno, bez udziału w sprzedaży.
/// </summary>
public static class DefinicjeDokumenty
{
    /// <summary>Predykat rozpoznający korektę sprzedaży i zakupów (zwrot).</summary>
    public const string KorektaTyp = "x.korekta = 1";

    /// <summary>Pozycje porównywane z kosztem: bez korekt, bez kosztu szacowanego
    /// i tylko towary magazynowe (nie usługi).</summary>
    private const string PozycjaZKosztem = "x.korekta = 0 AND w.szac = 0 AND ra.StanyMagazynowe = 1";

    /// <summary>Cena jednostkowa pozycji netto na dokumencie zakupu.</summary>
    private const string CenaPozycjiZakupu = "w.netto / NULLIF(w.ilosc, 0)";

    /// <summary>Identyfikator miary liczby różnych asortymentów w wierszu.</summary>
    private const string MiaraTowary = "towary";

    /// <summary>Status zamówienia słowem (status jest liczbą).</summary>
    private const string StatusZamowieniaEtykieta =
        "CASE z.status WHEN 1 THEN '1. niezrealizowane' WHEN 2 THEN '2. niezrealizowane z rezerwacją' " +
        "WHEN 3 THEN '3. zrealizowane częściowo' WHEN 4 THEN '4. zrealizowane' ELSE '5. anulowane' END";

    /// <summary>Miary sprzedaży rozszerzone o rabaty, korekty i nowych klientów (SPR-04/05/06).</summary>
    public static IEnumerable<Miara> MiaryRozszerzone()
    {
        // The base sales measures are yielded first, unchanged, and the eight measures below
        // follow them. A report using this set therefore has every standard sales measure plus the
        // correction, new-customer, below-cost and discount figures.
        foreach (var m in Wspolne.MiarySprzedazy()) yield return m;
        // Counts distinct documents, not lines, so a correction with three lines adds 1. The CASE
        // gives NULL for other documents and COUNT skips NULLs. A distinct count per group cannot
        // be added across groups without counting a document twice, hence no plain sum.
        yield return new Miara("korekty", "Korekty i zwroty (dok.)",
            "COUNT(DISTINCT CASE WHEN x.korekta = 1 THEN d.Id END)",
            EFormat.Liczba, ESumowanie.Brak, false, "Liczba korekt i zwrotów w grupie.");
        // Sums the net value of correction lines only; every other line adds 0. A return of goods
        // worth 200 shows as -200 here, matching the description's rule that a negative value
        // reduces sales.
        yield return new Miara("korekty_wart", "Korekty i zwroty (wartość)",
            "SUM(CASE WHEN x.korekta = 1 THEN w.netto ELSE 0 END)",
            EFormat.Kwota, ESumowanie.Suma, false, "Wartość netto korekt i zwrotów (ujemna = pomniejsza sprzedaż).");
        // A customer is new when pierw.pierwszy, the first sales date read through the pierw alias
        // named in Wymaga, lies in the half-open range from @od inclusive to @do exclusive. Taking
        // distinct PodmiotId keeps a customer with five documents in the period at 1.
        yield return new Miara("nowi_klienci", "Nowi klienci",
            "COUNT(DISTINCT CASE WHEN pierw.pierwszy >= @od AND pierw.pierwszy < @do THEN d.PodmiotId END)",
            EFormat.Liczba, ESumowanie.Brak, false,
            "Kontrahenci, których pierwszy dokument sprzedaży w całej bazie przypada w wybranym okresie.")
            .Wymaga("pierw");
        // PozycjaZKosztem limits the count to stock goods lines that are neither corrections nor
        // carry an estimated cost, because a correction difference or an estimated cost would skew
        // the comparison. Each remaining line whose net is below cost adds 1.
        yield return new Miara("poz_ponizej", "Pozycje poniżej kosztu",
            "SUM(CASE WHEN " + PozycjaZKosztem + " AND w.netto < w.koszt THEN 1 ELSE 0 END)",
            EFormat.Liczba, ESumowanie.Suma, false,
            "Pozycje towarowe sprzedane taniej niż koszt z wydania (bez korekt i bez kosztu szacowanego).");
        // Uses the same line filter as poz_ponizej but sums netto minus koszt, which is negative
        // for every line it takes. A line sold for 80 with a cost of 100 adds -20, so the total is
        // the loss itself, shown below zero.
        yield return new Miara("strata_ponizej", "Strata na pozycjach poniżej kosztu",
            "SUM(CASE WHEN " + PozycjaZKosztem + " AND w.netto < w.koszt THEN w.netto - w.koszt ELSE 0 END)",
            EFormat.Kwota, ESumowanie.Suma, false, "Suma ujemnych marż tych pozycji.");
        // Line margin percent is (netto - koszt) / netto * 100. NULLIF turns a zero net into NULL,
        // which makes the comparison unknown and leaves the line uncounted. {p:prog} names the
        // prog filter added on SPR-05. With netto 100 and koszt 97 the margin is 3 %, counted
        // against the default threshold of 5.
        yield return new Miara("poz_ponizej_progu", "Pozycje poniżej progu marży",
            "SUM(CASE WHEN " + PozycjaZKosztem + " AND (w.netto - w.koszt) / NULLIF(w.netto, 0) * 100 < {p:prog} THEN 1 ELSE 0 END)",
            EFormat.Liczba, ESumowanie.Suma, false,
            "Pozycje z marżą % poniżej progu podanego w parametrach (domyślnie 5 %).");
        // Counts every line with a positive discount percent, corrections included, unlike the
        // cost-based measures above. It is also the numerator of udzial_z_rabatem.
        yield return new Miara("poz_z_rabatem", "Pozycje z rabatem",
            "SUM(CASE WHEN w.rabat_proc > 0 THEN 1 ELSE 0 END)",
            EFormat.Liczba, ESumowanie.Suma, false);
        // Share of discounted lines among all lines of the group, in percent. The CASE returns
        // NULL for an empty group. The 100.0 literal keeps the result fractional, so 3 of 8 lines
        // gives 37.5. Przelicz pairs the measure with poz_z_rabatem and pozycje, the numerator and
        // denominator of this ratio.
        yield return new Miara("udzial_z_rabatem", "Pozycje z rabatem %",
            "CASE WHEN COUNT(*) > 0 THEN SUM(CASE WHEN w.rabat_proc > 0 THEN 1 ELSE 0 END) * 100.0 / COUNT(*) END",
            EFormat.Procent, ESumowanie.Przelicz, false,
            "Udział pozycji z rabatem w liczbie pozycji.").Przelicz("poz_z_rabatem", "pozycje");
    }

    // =======================================================================
    //  Rejestry nagłówków dokumentów
    // =======================================================================

    /// <summary>Wspólne kolumny nagłówka. Zakup: data z faktury dostawcy.</summary>
    private static IEnumerable<KolumnaRejestru> KolumnyNaglowka(ENaglowek rodzaj)
    {
        // The flag picks the labels and date expressions below. Purchase headers show the
        // supplier's issue date, while sales and orders use the entry date.
        bool zakup = rodzaj == ENaglowek.Zakup;

        // The hidden document id comes first in every header column set, ahead of the visible
        // number.
        yield return new KolumnaRejestru("dok_id", "Id", "d.Id", EFormat.Liczba, ESumowanie.Brak, false).Ukryj();
        yield return new KolumnaRejestru("numer", "Numer", "d.NumerWewnetrzny_PelnaSygnatura", EFormat.Tekst, ESumowanie.Brak, false);
        // Type, like contractor, warehouse and the other repeating text columns, passes true in
        // the last argument. Number, dates and NIP pass false.
        yield return new KolumnaRejestru("typ", "Typ", "d.Symbol", EFormat.Tekst, ESumowanie.Brak, true);
        // For purchases, ISNULL falls back to DataWprowadzenia when the supplier's date is empty,
        // so every purchase row still gets a date.
        yield return new KolumnaRejestru("data", zakup ? "Data wystawienia (dostawca)" : "Data wystawienia",
            zakup ? "ISNULL(d.DataWydaniaWystawienia, d.DataWprowadzenia)" : "d.DataWprowadzenia",
            EFormat.Data, ESumowanie.Brak, false);
        // The second date column, data_mag, exists only for sales (sale date) and purchases (entry
        // date). ENaglowek.Zamowienie matches neither branch, so orders get no second date.
        if (rodzaj == ENaglowek.Sprzedaz)
        {
            // Sale date, which can differ from the issue date shown in the data column.
            yield return new KolumnaRejestru("data_mag", "Data sprzedaży", "d.DataSprzedazy",
                EFormat.Data, ESumowanie.Brak, false);
        }
        else if (zakup)
        {
            // For purchases, data already holds the supplier date, so the entry date is offered
            // here. The ZAK-01 text notes that it can fall in the following month.
            yield return new KolumnaRejestru("data_mag", "Data wprowadzenia", "d.DataWprowadzenia",
                EFormat.Data, ESumowanie.Brak, false);
        }
        // The label switches to supplier for purchases; the expression reads alias k, which Wymaga
        // lists.
        yield return new KolumnaRejestru("kontrahent", zakup ? "Dostawca" : "Kontrahent", "k.NazwaSkrocona",
            EFormat.Tekst, ESumowanie.Brak, true).Wymaga("k");
        // Tax number from the same contractor alias k.
        yield return new KolumnaRejestru("nip", "NIP", "k.NIP", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("k");
        // The recipient column is skipped only for purchases; sales and orders both include it.
        if (rodzaj != ENaglowek.Zakup)
        {
            // Shows the recipient only when it differs from the buyer. A missing OdbiorcaId, or
            // one equal to PodmiotId, gives an empty string. So does a recipient with no matching
            // ao row, through ISNULL.
            yield return new KolumnaRejestru("odbiorca", "Odbiorca",
                "CASE WHEN d.OdbiorcaId IS NULL OR d.OdbiorcaId = d.PodmiotId THEN '' ELSE ISNULL(ao.NazwaSkrocona, '') END",
                EFormat.Tekst, ESumowanie.Brak, true).Wymaga("ao")
                .ZOpisem("Odbiorca towaru z dokumentu, gdy inny niż nabywca; pusty = ten sam.");
        }
        // The city reads ak.Miejscowosc, and Wymaga names both k and ak.
        yield return new KolumnaRejestru("miejscowosc", "Miejscowość", "ak.Miejscowosc",
            EFormat.Tekst, ESumowanie.Brak, true).Wymaga("k", "ak");
        // Warehouse, branch and category names each come through their own alias, named in the
        // Wymaga call beside them.
        yield return new KolumnaRejestru("magazyn", "Magazyn", "m.Nazwa", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("m");
        yield return new KolumnaRejestru("oddzial", "Oddział", "odd.Symbol", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("odd");
        yield return new KolumnaRejestru("kategoria", "Kategoria", "kat.Nazwa", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("kat");
        // Issuer: u.Nazwa when present, otherwise first and last name joined with a space and
        // trimmed. NULLIF turns a blank result into NULL, so a person with no name data shows NULL
        // rather than a single space. The label reads "received" for purchases.
        yield return new KolumnaRejestru("wystawil", zakup ? "Odebrał" : "Wystawił",
            "COALESCE(u.Nazwa, NULLIF(LTRIM(RTRIM(ISNULL(uo.Imie, '') + ' ' + ISNULL(uo.Nazwisko, ''))), ''))",
            EFormat.Tekst, ESumowanie.Brak, true).Wymaga("u");
    }

    /// <summary>Kwoty, waluty i rozliczenia nagłówka. Kwoty przeliczone kursem dokumentu do PLN.</summary>
    private static IEnumerable<KolumnaRejestru> KolumnyKwot()
    {
        // Every amount in this set multiplies a document value in its own currency by x.kurs and
        // rounds to 2 places per document. For example, 1000.00 at a rate of 4.3215 gives 4321.50
        // in PLN. Header net excludes returnable packaging, as the description states.
        yield return new KolumnaRejestru("netto", "Netto", "ROUND(d.Wartosc_NettoPoRabacie * x.kurs, 2)",
            EFormat.Kwota, ESumowanie.Suma, false)
            .ZOpisem("Wartość netto dokumentu w PLN, jak na liście dokumentów nexo (bez opakowań zwrotnych).");
        // VAT and gross follow the same conversion and rounding as net.
        yield return new KolumnaRejestru("vat", "VAT", "ROUND(d.Wartosc_VatPoRabacie * x.kurs, 2)",
            EFormat.Kwota, ESumowanie.Suma, false);
        yield return new KolumnaRejestru("brutto", "Brutto", "ROUND(d.Wartosc_BruttoPoRabacie * x.kurs, 2)",
            EFormat.Kwota, ESumowanie.Suma, false);
        // Currency symbol of the document; the amounts around it are already in PLN.
        yield return new KolumnaRejestru("waluta", "Waluta", "wal.Symbol", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("wal");
        // The rate itself, shown with quantity formatting and ESumowanie.Brak like the other
        // non-additive columns.
        yield return new KolumnaRejestru("kurs", "Kurs", "x.kurs", EFormat.Ilosc, ESumowanie.Brak, false);
        // Due date from the settlement alias roz.
        yield return new KolumnaRejestru("termin", "Termin płatności", "roz.termin", EFormat.Data, ESumowanie.Brak, false).Wymaga("roz");
        // Unsettled amount in PLN. ISNULL maps a document with no settlement row to 0, which the
        // description reads as settled.
        yield return new KolumnaRejestru("do_zaplaty", "Do zapłaty",
            "ROUND(ISNULL(roz.pozostalo, 0) * x.kurs, 2)", EFormat.Kwota, ESumowanie.Suma, false)
            .Wymaga("roz")
            .ZOpisem("Kwota nierozliczona rozrachunków dokumentu w PLN (0 = rozliczony).");
        // A remaining amount of 0 means settled, whatever the due date. Otherwise a due date
        // before @dzis means overdue. Anything else, including a NULL due date, is unsettled,
        // because NULL < @dzis is not true.
        yield return new KolumnaRejestru("rozliczenie", "Rozliczenie",
            "CASE WHEN ISNULL(roz.pozostalo, 0) = 0 THEN 'rozliczony' " +
            "WHEN roz.termin < @dzis THEN 'po terminie' ELSE 'nierozliczony' END",
            EFormat.Tekst, ESumowanie.Brak, true).Wymaga("roz");
        // Each payment-form sum turns NULL into 0 before conversion. A document paid only in cash
        // therefore shows zeros, not blanks, in the card, deferred, credit and prepayment columns.
        yield return new KolumnaRejestru("gotowka", "Gotówka", "ROUND(ISNULL(d.SumaPlatnosciGotowkowych, 0) * x.kurs, 2)",
            EFormat.Kwota, ESumowanie.Suma, false);
        yield return new KolumnaRejestru("karta", "Karta", "ROUND(ISNULL(d.SumaPlatnosciKarta, 0) * x.kurs, 2)",
            EFormat.Kwota, ESumowanie.Suma, false);
        // Deferred payments, the ones with a due date, per the description.
        yield return new KolumnaRejestru("odroczona", "Odroczona (przelew)", "ROUND(ISNULL(d.SumaPlatnosciOdroczonych, 0) * x.kurs, 2)",
            EFormat.Kwota, ESumowanie.Suma, false).ZOpisem("Płatności z terminem (przelew, kredyt kupiecki).");
        yield return new KolumnaRejestru("kredyt", "Kredyt / raty", "ROUND(ISNULL(d.SumaPlatnosciKredytowych, 0) * x.kurs, 2)",
            EFormat.Kwota, ESumowanie.Suma, false);
        yield return new KolumnaRejestru("przedplaty", "Przedpłaty", "ROUND(ISNULL(d.SumaPrzedplat, 0) * x.kurs, 2)",
            EFormat.Kwota, ESumowanie.Suma, false);
        // Payment form name through alias fp.
        yield return new KolumnaRejestru("forma", "Forma płatności", "fp.Nazwa", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("fp");
        // Number of the corrected document, read through alias dk.
        yield return new KolumnaRejestru("powiazany", "Dokument korygowany", "dk.NumerWewnetrzny_PelnaSygnatura",
            EFormat.Tekst, ESumowanie.Brak, false).Wymaga("dk");
        yield return new KolumnaRejestru("uwagi", "Uwagi", "d.Uwagi", EFormat.Tekst, ESumowanie.Brak, false);
    }

    /// <summary>Uzupełnia definicje raportów dokumentów w katalogu.</summary>
    public static void Konfiguruj()
    {
        // Runs the four groups in order: sales, purchases, orders, warehouse. Each step fetches
        // its reports by id from KatalogRaportow and changes those definitions; nothing is
        // returned.
        KonfigurujSprzedaz();
        KonfigurujZakupy();
        KonfigurujZamowienia();
        KonfigurujMagazyn();
    }

    /// <summary>
    /// SPR-01 to SPR-03 use the base sales measures, SPR-04 to SPR-06 use MiaryRozszerzone, and
    /// SPR-12 is a header register.
    /// </summary>
    private static void KonfigurujSprzedaz()
    {
        KonfigurujSpr01();
        KonfigurujSpr02();
        KonfigurujSpr03();
        KonfigurujSpr04();
        KonfigurujSpr05();
        KonfigurujSpr06();
        KonfigurujSpr12();
    }

    private static void KonfigurujSpr01()
    {
        // Aggregate over Zrodla.Sprzedaz with the shared sales measures, dimensions and filters,
        // grouped by month by default. The tile ids netto, marza, marza_proc and dokumenty refer
        // to measures from Wspolne.MiarySprzedazy, since this file defines none of them. The
        // explanation text states the sales scope and the rounding gap on foreign-currency
        // invoices.
        KatalogRaportow.Znajdz("SPR-01").Agregat(Zrodla.Sprzedaz).Miary_(Wspolne.MiarySprzedazy())
            .Wymiary_(Wspolne.WymiarySprzedazy())
            .Filtry_(Wspolne.FiltrySprzedazy()).Domyslnie("miesiac")
            .Kafle("netto", "marza", "marza_proc", "dokumenty").Wykres(EWykres.Slupki).Drazenie_(EDrazenie.Dokumenty)
            .Objasnij("Sprzedaż = faktury (FS), paragony (PA), faktury marża i inne dokumenty sprzedaży oraz ich korekty i zwroty — korekta liczy się różnicą (zwrot 2 szt. pomniejsza sprzedaż o 2 szt.). Faktury do paragonów (FD) są pominięte, bo paragony już są policzone; unieważnione i zaliczki (bez faktury końcowej) też. Wartości w PLN (dokumenty walutowe po kursie dokumentu). Koszt własny to koszt, od którego nexo liczy marżę dokumentu (dla wydanego towaru — z dostaw); gdy towar nie został jeszcze wydany (odłożone wydanie, rezerwacja), koszt jest szacowany z ceny ewidencyjnej (kolumna „Koszt szacowany %”). Porównując z zestawieniami sprzedaży Subiekta nexo, ustaw w nich Oddział i Magazyn na „(dowolny)”, bo domyślnie liczą tylko oddział zalogowanego użytkownika, a później pamiętają ostatnio wybrane ustawienia. Przy fakturach w walucie obcej wynik może się różnić o 1 do 3 groszy: nexo zaokrągla dopiero sumę, a ten raport każdą pozycję, tak jak na dokumencie.");
    }

    private static void KonfigurujSpr02()
    {
        // Same data as SPR-01, grouped by document type by default, with a pie chart and Udzial.
        // The explanation says the share is relative to the main measure.
        KatalogRaportow.Znajdz("SPR-02").Agregat(Zrodla.Sprzedaz).Miary_(Wspolne.MiarySprzedazy())
            .Wymiary_(Wspolne.WymiarySprzedazy())
            .Filtry_(Wspolne.FiltrySprzedazy()).Domyslnie("typdok")
            .Kafle("netto", "brutto", "marza_proc", "dokumenty").Wykres(EWykres.Kolowy).Udzial().Drazenie_(EDrazenie.Dokumenty)
            .Objasnij("Udział % liczony w obrębie wyniku (miara główna). Zmień grupowanie na „Kategoria dokumentu”, żeby zobaczyć podział Hurt/Detal, na „Forma płatności” — gotówka/przelew/karta, albo dodaj „Miesiąc” jako drugi poziom, żeby śledzić zmiany struktury w czasie. Porównując z zestawieniami sprzedaży Subiekta nexo, ustaw w nich Oddział i Magazyn na „(dowolny)”, bo domyślnie liczą tylko oddział zalogowanego użytkownika, a później pamiętają ostatnio wybrane ustawienia. Przy fakturach w walucie obcej wynik może się różnić o 1 do 3 groszy: nexo zaokrągla dopiero sumę, a ten raport każdą pozycję, tak jak na dokumencie.");
    }

    private static void KonfigurujSpr03()
    {
        // Same data grouped by branch by default. The sredni_dok tile refers to the average
        // document value from the shared sales measures.
        KatalogRaportow.Znajdz("SPR-03").Agregat(Zrodla.Sprzedaz).Miary_(Wspolne.MiarySprzedazy())
            .Wymiary_(Wspolne.WymiarySprzedazy())
            .Filtry_(Wspolne.FiltrySprzedazy()).Domyslnie("oddzial")
            .Kafle("netto", "marza", "dokumenty", "sredni_dok").Wykres(EWykres.Slupki).Udzial()
            .Drazenie_(EDrazenie.Dokumenty).Objasnij("Oddział = jednostka organizacyjna nexo, w której wprowadzono dokument (centrala, sklepy). Zmień grupowanie na „Magazyn”, żeby zobaczyć magazyn dokumentu. Dodaj „Miesiąc” jako drugi poziom albo włącz „Okresy w kolumnach”, żeby porównać trend. Porównując z zestawieniami sprzedaży Subiekta nexo, ustaw w nich Oddział i Magazyn na „(dowolny)”, bo domyślnie liczą tylko oddział zalogowanego użytkownika, a później pamiętają ostatnio wybrane ustawienia. Przy fakturach w walucie obcej wynik może się różnić o 1 do 3 groszy: nexo zaokrągla dopiero sumę, a ten raport każdą pozycję, tak jak na dokumencie.");
    }

    private static void KonfigurujSpr04()
    {
        // Uses MiaryRozszerzone because the nowi_klienci tile exists only in that set. Grouping
        // defaults to the issuer, so each row reads as one salesperson.
        KatalogRaportow.Znajdz("SPR-04").Agregat(Zrodla.Sprzedaz).Miary_(MiaryRozszerzone()).Wymiary_(Wspolne.WymiarySprzedazy())
            .Filtry_(Wspolne.FiltrySprzedazy()).Domyslnie("wystawil")
            .Kafle("netto", "marza_proc", "klienci", "nowi_klienci").Wykres(EWykres.SlupkiPoziome).Udzial().Drazenie_(EDrazenie.Dokumenty)
            .Objasnij("Handlowiec = osoba wystawiająca dokument (pole „Wystawił” w nexo). Alternatywnie grupuj po „Opiekun klienta” — opiekun z karty kontrahenta, albo „Operator (utworzył)”. Włącz kolumny „Rabat % (ważony)”, „Korekty i zwroty” i „Nowi klienci” (Miary), żeby zobaczyć, kto sprzedaje dużo, ale tanio, i kto generuje korekty. Nowy klient = pierwszy dokument sprzedaży w bazie przypada w wybranym okresie. Porównując z zestawieniami sprzedaży Subiekta nexo, ustaw w nich Oddział i Magazyn na „(dowolny)”, bo domyślnie liczą tylko oddział zalogowanego użytkownika, a później pamiętają ostatnio wybrane ustawienia. Przy fakturach w walucie obcej wynik może się różnić o 1 do 3 groszy: nexo zaokrągla dopiero sumę, a ten raport każdą pozycję, tak jak na dokumencie.");
        // After the chain, Ustaw sets Domyslna on four measures by id. Ids the report lacks are
        // skipped without error.
        Ustaw("SPR-04", "rabat_proc", true);
        Ustaw("SPR-04", "korekty", true);
        Ustaw("SPR-04", "nowi_klienci", true);
        Ustaw("SPR-04", "sredni_dok", true);
    }

    private static void KonfigurujSpr05()
    {
        // The prog filter, marked Parametr with default "5", has the id that the {p:prog}
        // placeholder in poz_ponizej_progu names. The report adds the margin band dimension,
        // groups by grupatw and sorts by marza.
        KatalogRaportow.Znajdz("SPR-05").Agregat(Zrodla.Sprzedaz).Miary_(MiaryRozszerzone())
            .Wymiary_(Wspolne.WymiarySprzedazy())
            .Filtry_(Wspolne.FiltrySprzedazy())
            .Filtr(new DefinicjaFiltru("prog", "Próg marży % (alarm)", ETypFiltru.Liczba, null, "5")
                .Parametr().ZOpisem("Pozycje z marżą poniżej tego progu liczy kolumna „Pozycje poniżej progu marży”."))
            .Wymiar(Wspolne.PrzedzialMarzy()).Domyslnie("grupatw").SortujPo("marza")
            .Kafle("netto", "koszt", "marza", "marza_proc").Wykres(EWykres.Slupki).Drazenie_(EDrazenie.Dokumenty)
            .Objasnij("Marża = sprzedaż netto − koszt własny (koszt z dostaw wydanego towaru — ta sama wartość, od której nexo liczy marżę na dokumencie). Marża % liczona od przychodu, narzut % od kosztu. Usługi nie mają kosztu magazynowego — ich marża to cała wartość; grupuj po „Rodzaj asortymentu”, żeby oddzielić towary od usług. Kolumna „Koszt szacowany %” mówi, jaka część pozycji nie była jeszcze wydana z magazynu (koszt z ceny ewidencyjnej — szacunek). Co zrobić: sprawdź „Pozycje poniżej kosztu” i „poniżej progu” (dwuklik = dokumenty), ustal, czy to celowe promocje, błędne ceny zakupu na PZ, czy rabaty handlowca. Porównując z zestawieniami sprzedaży Subiekta nexo, ustaw w nich Oddział i Magazyn na „(dowolny)”, bo domyślnie liczą tylko oddział zalogowanego użytkownika, a później pamiętają ostatnio wybrane ustawienia. Przy fakturach w walucie obcej wynik może się różnić o 1 do 3 groszy: nexo zaokrągla dopiero sumę, a ten raport każdą pozycję, tak jak na dokumencie.");
        // Switches on markup, estimated-cost share and the three below-cost measures, which
        // MiaryRozszerzone creates as non-default.
        Ustaw("SPR-05", "narzut_proc", true);
        Ustaw("SPR-05", "szac_proc", true);
        Ustaw("SPR-05", "poz_ponizej", true);
        Ustaw("SPR-05", "strata_ponizej", true);
        Ustaw("SPR-05", "poz_ponizej_progu", true);
    }

    private static void KonfigurujSpr06()
    {
        // Adds the discount band dimension, groups by contractor and sorts by rabat. SpadekDobry
        // lists the four discount measures by id.
        KatalogRaportow.Znajdz("SPR-06").Agregat(Zrodla.Sprzedaz).Miary_(MiaryRozszerzone())
            .Wymiary_(Wspolne.WymiarySprzedazy())
            .Filtry_(Wspolne.FiltrySprzedazy()).Wymiar(Wspolne.PrzedzialRabatu())
            .Domyslnie("kontrahent").SortujPo("rabat")
            .Kafle("rabat", "rabat_proc", "netto", "udzial_z_rabatem")
            .SpadekDobry("rabat", "rabat_proc", "udzial_z_rabatem", "poz_z_rabatem")
            .Wykres(EWykres.SlupkiPoziome).Drazenie_(EDrazenie.Dokumenty)
            .Objasnij("Rabat pozycji = wartość przed rabatem − wartość netto pozycji (nexo zapisuje obie wartości na pozycji, więc rabat dokumentu rozpisany na pozycje też tu jest). To marża oddana klientowi 1:1. Grupuj po handlowcu, żeby zobaczyć, kto rozdaje najwięcej; po asortymencie — które produkty „nie sprzedają się” bez rabatu.");
        // Unlike Ustaw, this loop sets Domyslna on every SPR-06 measure: true for the nine ids
        // listed, false for all others. It replaces whatever defaults the measure constructors
        // gave.
        foreach (var miara in KatalogRaportow.Znajdz("SPR-06").Miary)
        {
            // Besides the discount figures, net, margin, margin percent and the document count
            // stay on, so a discount can be read against the margin it reduced.
            miara.Domyslna = miara.Id == "przedrabatem" || miara.Id == "rabat" || miara.Id == "rabat_proc"
                || miara.Id == "netto" || miara.Id == "marza" || miara.Id == "marza_proc"
                || miara.Id == "poz_z_rabatem" || miara.Id == "udzial_z_rabatem" || miara.Id == "dokumenty";
        }
    }

    private static void KonfigurujSpr12()
    {
        // Register over the sales headers. The number filter matches the internal or the external
        // number with LIKE {p}. The unsettled toggle, off by default, needs the roz alias. Sorting
        // is newest first, with the id as a tie-break among documents of the same date.
        var r = KatalogRaportow.Znajdz("SPR-12").Rejestr(Zrodla.SprzedazNaglowki)
            .Filtry_(Wspolne.FiltryDokumentu(ESlownik.TypyDokSprzedazy)).Filtry_(Wspolne.FiltryKontrahenta())
            .Filtr(new DefinicjaFiltru("numer_txt", "Numer dokumentu", ETypFiltru.Tekst,
                "(d.NumerWewnetrzny_PelnaSygnatura LIKE {p} OR d.NumerZewnetrzny LIKE {p})"))
            .Filtr(new DefinicjaFiltru("nierozliczone", "Tylko nierozliczone", ETypFiltru.Przelacznik,
                "ISNULL(roz.pozostalo, 0) <> 0", "0").Wymaga("roz"))
            .Sortuj("d.DataWprowadzenia DESC, d.Id DESC").Drazenie_(EDrazenie.Dokumenty)
            .Objasnij("Lista dokumentów sprzedaży (ten sam zestaw co w raportach sprzedaży). Dwuklik = pozycje dokumentu. Kolumny „Grupuj według” zwijają listę w grupy z sumami. Kwota „Netto” jest z nagłówka (jak lista nexo, bez opakowań zwrotnych), marża z pozycji. Pokazywane jest najwyżej 5000 najnowszych dokumentów — zawęź okres, jeśli pojawi się ostrzeżenie.");
        // Columns are added in three stages: header columns, then amount columns, then the four
        // cost columns below, which sets the register's column order.
        foreach (var k in KolumnyNaglowka(ENaglowek.Sprzedaz)) r.Kolumna(k);
        foreach (var k in KolumnyKwot()) r.Kolumna(k);
        // Cost and margin come from alias kosz. Header net excludes returnable packaging, so
        // kosz.opakowania is added back to get the line net. With net 1000, packaging 20 and cost
        // 700, the margin is 320 and the margin percent is 320 / 1020 * 100 ≈ 31.37. NULLIF yields
        // NULL instead of dividing by zero.
        r.Kolumna(new KolumnaRejestru("koszt", "Koszt własny", "ISNULL(kosz.koszt, 0)",
                EFormat.Kwota, ESumowanie.Suma, false).Wymaga("kosz"))
         .Kolumna(new KolumnaRejestru("marza", "Marża",
                "ROUND(d.Wartosc_NettoPoRabacie * x.kurs, 2) + ISNULL(kosz.opakowania, 0) - ISNULL(kosz.koszt, 0)",
                EFormat.Kwota, ESumowanie.Suma, false).Wymaga("kosz").ZOpisem("Netto pozycji (z opakowaniami) − koszt własny."))
         .Kolumna(new KolumnaRejestru("marza_proc", "Marża %",
                "(ROUND(d.Wartosc_NettoPoRabacie * x.kurs, 2) + ISNULL(kosz.opakowania, 0) - ISNULL(kosz.koszt, 0)) / " +
                "NULLIF(ROUND(d.Wartosc_NettoPoRabacie * x.kurs, 2) + ISNULL(kosz.opakowania, 0), 0) * 100",
                EFormat.Procent, ESumowanie.Brak, false).Wymaga("kosz"))
         .Kolumna(new KolumnaRejestru("poz_szac", "Pozycje z kosztem szacowanym", "ISNULL(kosz.szac, 0)",
                EFormat.Liczba, ESumowanie.Suma, false).Wymaga("kosz"));
        // Looks up marza_proc among the register columns and sets its summing to Brak. The !
        // relies on the column added just above being present.
        r.KolumnyRejestru.Find(k => k.Id == "marza_proc")!.Sumowanie = ESumowanie.Brak;
    }

    /// <summary>
    /// Finds the measure by id on the named report and sets Domyslna. When no measure has that id,
    /// nothing changes.
    /// </summary>
    private static void Ustaw(string raport, string miara, bool domyslna)
    {
        var m = KatalogRaportow.Znajdz(raport).Miary.Find(x => x.Id == miara);
        if (m != null) m.Domyslna = domyslna;
    }

    // =======================================================================
    //  Magazyn: przyjęcia i wydania (na podstawie dokumentów magazynowych)
    // =======================================================================

    /// <summary>Wymiary raportów WZ/PZ bez faktury: magazyn, osoby, kategoria, czas i towar.</summary>
    private static IEnumerable<Wymiar> WymiaryBezFaktury()
    {
        // Dimension list shared by MAG-02 and MAG-06. Each report adds the contractor dimension
        // separately with its own label, and the age bands come from WymiarWieku.
        yield return new Wymiar("magazyn", "Magazyn", "d.MagazynId", "m.Nazwa", EGranulacja.Brak).Wymaga("m");
        // Issuer and operator dimensions come from Wspolne.
        yield return Wspolne.Wystawil("Wystawił");
        yield return Wspolne.Operator();
        yield return new Wymiar("kategoria", "Kategoria dokumentu", "d.KategoriaDokumentuId", "kat.Nazwa",
            EGranulacja.Brak).Wymaga("kat");
        // Time dimensions first, then the product dimensions with the true flag, which MAG-07
        // passes as false.
        foreach (var w in Wspolne.Czas()) yield return w;
        foreach (var w in Wspolne.Towar(true)) yield return w;
    }

    /// <summary>Wspólne ustawienia raportów WZ/PZ bez faktury: grupowanie, kafle, wykres i okres.</summary>
    private static DefinicjaRaportu UstawieniaBezFaktury(DefinicjaRaportu r) => r.Domyslnie("kontrahent")
        .Kafle("wartosc", "dokumenty", "najstarszy", "wart_mag")
        .SpadekDobry("wartosc", "wart_mag", "dokumenty", "pozycje", "ilosc", "najstarszy", "sr_wiek")
        .Wykres(EWykres.SlupkiPoziome).Drazenie_(EDrazenie.Dokumenty).Okres(EPresetOkresu.Ostatnie365Dni);

    /// <summary>Miary wspólne raportów „bez faktury" — wartość (ceny z dokumentu), wartość magazynowa,
    /// wiek, statystyki pozycji; opisy miar zależne od rodzaju dokumentu.</summary>
    private static IEnumerable<Miara> MiaryBezFaktury(string nazwaDok, string opisWartosci, string opisWartMag, string opisNajstarszy)
    {
        // wartosc sums document prices and wart_mag sums cost, both from line alias w. The texts
        // passed in make the same ids read correctly for WZ and for PZ.
        yield return new Miara("wartosc", "Wartość netto (ceny z dokumentu)", "SUM(w.netto)",
            EFormat.Kwota, ESumowanie.Suma, true, opisWartosci);
        yield return new Miara("wart_mag", "Wartość magazynowa", "SUM(w.koszt)",
            EFormat.Kwota, ESumowanie.Suma, true, opisWartMag);
        // The caller's document name becomes the label, for example "WZ bez faktury".
        yield return new Miara("dokumenty", nazwaDok, "COUNT(DISTINCT d.Id)", EFormat.Liczba, ESumowanie.Brak, true);
        // Line count, summed across groups unlike the distinct document count.
        yield return new Miara("pozycje", "Pozycje", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, false);
        // Quantity in the units stored on the line.
        yield return new Miara("ilosc", "Ilość", "SUM(w.ilosc)", EFormat.Ilosc, ESumowanie.Suma, true);
        // Largest w.wiek in days within the group. Its summing is Max, so the total row keeps the
        // largest group value.
        yield return new Miara("najstarszy", "Najstarsze (dni)", "MAX(w.wiek)",
            EFormat.Dni, ESumowanie.Max, true, opisNajstarszy);
        // Value-weighted mean age: SUM(wiek × netto) / SUM(netto), NULL when net sums to zero.
        // Lines of 10 days at 100 and 40 days at 300 give (1000 + 12000) / 400 = 32.5 days.
        // Przelicz names wiek_kw and wartosc, the numerator and the denominator.
        yield return new Miara("sr_wiek", "Średni wiek (dni, ważony)", "CASE WHEN SUM(w.netto) <> 0 THEN SUM(w.wiek * w.netto) / SUM(w.netto) END",
            EFormat.Dni, ESumowanie.Przelicz, false).Przelicz("wiek_kw", "wartosc");
        // Numerator of sr_wiek, exposed as its own summed measure.
        yield return new Miara("wiek_kw", "Σ dni × wartość", "SUM(w.wiek * w.netto)", EFormat.Liczba, ESumowanie.Suma, false);
    }

    /// <summary>Wymiar wiek dokumentu w przedziałach (dni) — „co wisi najdłużej".</summary>
    private static Wymiar WymiarWieku(string nazwa) => new(
        "wiek", nazwa,
        "CASE WHEN w.wiek <= 7 THEN 1 WHEN w.wiek <= 14 THEN 2 WHEN w.wiek <= 30 THEN 3 WHEN w.wiek <= 60 THEN 4 ELSE 5 END",
        "CASE WHEN w.wiek <= 7 THEN '1. 0–7 dni' WHEN w.wiek <= 14 THEN '2. 8–14 dni' WHEN w.wiek <= 30 THEN '3. 15–30 dni' " +
        "WHEN w.wiek <= 60 THEN '4. 31–60 dni' ELSE '5. ponad 60 dni' END", EGranulacja.Brak);

    /// <summary>Filtry wspólne raportów magazynowych: magazyn, kategoria (z opcjonalnym opisem) i wystawił.</summary>
    private static IEnumerable<DefinicjaFiltru> FiltryMagazynowe(string? opisKategorii)
    {
        // Warehouse and category filter through IN lists. The category filter gets a description
        // only when one is passed, so MAG-01 (null) shows it without text.
        yield return new DefinicjaFiltru("magazyn", "Magazyn", ESlownik.Magazyny, "d.MagazynId IN ({in})");
        var katFiltr = new DefinicjaFiltru("kategoria", "Kategoria", ESlownik.Kategorie, "d.KategoriaDokumentuId IN ({in})");
        yield return opisKategorii == null ? katFiltr : katFiltr.ZOpisem(opisKategorii);
        // Matches the issuer, or the receiver when no issuer is set, through COALESCE.
        yield return new DefinicjaFiltru("wystawil", "Wystawił", ESlownik.Wystawiajacy,
            "COALESCE(d.WystawilaOsobaId, d.OdebralaOsobaId) IN ({in})");
    }
    /// <summary>Filtry wspólne raportów WZ/PZ bez faktury: magazyn, wystawił, wiek, kontrahent, towar.</summary>
    private static IEnumerable<DefinicjaFiltru> FiltryBezFaktury(string? opisKategorii)
    {
        // Builds on the warehouse filters and adds age, contractor and product filters.
        foreach (var f in FiltryMagazynowe(opisKategorii)) yield return f;
        // min_wiek defaults to 0, so w.wiek >= 0 keeps any line whose age is at least 0.
        yield return new DefinicjaFiltru("min_wiek", "Starsze niż (dni)", ETypFiltru.Liczba, "w.wiek >= {p}", "0");
        foreach (var f in Wspolne.FiltryKontrahenta()) yield return f;
        foreach (var f in Wspolne.FiltryTowaru()) yield return f;
    }

    private static void KonfigurujMagazyn()
    {
        // MAG-01, then the two lists without an invoice, then the month-end value report.
        KonfigurujMag01();
        KonfigurujMag02();
        KonfigurujMag06();
        KonfigurujMag07();
    }

    private static void KonfigurujMag01()
    {
        // Movements are signed: w.ruch_il and w.ruch_wart are positive in and negative out.
        // Inbound and outbound measures split them by sign and negate the outbound part, so both
        // show positive, while the balances keep the sign. Moves of +10 and -4 give 10 in, 4 out
        // and a balance of 6. The kierunek dimension counts a zero-quantity line with a
        // non-negative value as inflow. bez_auto, off by default, keeps only documents with
        // PowstalZHandlowego 0 or NULL.
        KatalogRaportow.Znajdz("MAG-01").Agregat(Zrodla.DokMagazynowe)
            .Miara(new Miara("dokumenty", "Dokumenty", "COUNT(DISTINCT d.Id)", EFormat.Liczba, ESumowanie.Brak, true))
            .Miara(new Miara("pozycje", "Pozycje", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, true))
            .Miara(new Miara("przychod_il", "Przyjęto (ilość)", "SUM(CASE WHEN w.ruch_il > 0 THEN w.ruch_il ELSE 0 END)",
                EFormat.Ilosc, ESumowanie.Suma, true, "PZ, PW, MP i zwroty na magazyn (korekty WZ)."))
            .Miara(new Miara("rozchod_il", "Wydano (ilość)", "SUM(CASE WHEN w.ruch_il < 0 THEN -w.ruch_il ELSE 0 END)",
                EFormat.Ilosc, ESumowanie.Suma, true, "WZ, RW, MW i zwroty do dostawcy (korekty PZ)."))
            .Miara(new Miara("przychod", "Przyjęto (wartość mag.)", "SUM(CASE WHEN w.ruch_wart > 0 THEN w.ruch_wart ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, true, "Koszt magazynowy przyjęć."))
            .Miara(new Miara("rozchod", "Wydano (wartość mag.)", "SUM(CASE WHEN w.ruch_wart < 0 THEN -w.ruch_wart ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, true, "Koszt magazynowy wydań."))
            .Miara(new Miara("saldo", "Saldo (wartość mag.)", "SUM(w.ruch_wart)",
                EFormat.Kwota, ESumowanie.Suma, true, "Przyjęto − wydano."))
            .Miara(new Miara("saldo_il", "Saldo (ilość)", "SUM(w.ruch_il)", EFormat.Ilosc, ESumowanie.Suma, false))
            .Wymiary_(Wspolne.Czas())
            .Wymiar(new Wymiar("magazyn", "Magazyn", "d.MagazynId", "m.Nazwa", EGranulacja.Brak).Wymaga("m"))
            .Wymiar(new Wymiar("typdok", "Typ dokumentu", "d.Symbol + CASE WHEN ISNULL(d.DokumentMagazynowy_PowstalZHandlowego, 0) = 1 THEN ' (auto)' ELSE '' END",
                "d.Symbol + CASE WHEN ISNULL(d.DokumentMagazynowy_PowstalZHandlowego, 0) = 1 THEN ' (auto)' ELSE '' END",
                EGranulacja.Brak).ZOpisem("„(auto)” = dokument magazynowy wystawiony automatycznie do faktury lub paragonu.", false))
            .Wymiar(new Wymiar("kierunek", "Kierunek",
                "CASE WHEN w.ruch_il > 0 OR (w.ruch_il = 0 AND w.ruch_wart >= 0) THEN 1 ELSE 2 END",
                "CASE WHEN w.ruch_il > 0 OR (w.ruch_il = 0 AND w.ruch_wart >= 0) THEN 'przychód' ELSE 'rozchód' END", EGranulacja.Brak))
            .Wymiar(new Wymiar("kategoria", "Kategoria dokumentu", "d.KategoriaDokumentuId", "kat.Nazwa", EGranulacja.Brak).Wymaga("kat"))
            .Wymiar(Wspolne.Wystawil("Wystawił"))
            .Wymiar(Wspolne.Operator())
            .Wymiar(new Wymiar("mag_do", "Magazyn docelowy (MW)", "d.DokumentMMW_MagazynDocelowyId", "mdo.Nazwa", EGranulacja.Brak).Wymaga("mdo"))
            .Wymiary_(Wspolne.Towar(true)).Wymiary_(Wspolne.Kontrahent("Kontrahent"))
            .Filtry_(FiltryMagazynowe(null))
            .Filtr(new DefinicjaFiltru("typdok", "Typ dokumentu", ESlownik.TypyDokMagazynowych, "d.Symbol IN ({in})").Tekstowy())
            .Filtr(new DefinicjaFiltru("bez_auto", "Bez dokumentów automatycznych (do FS/FZ/PA)", ETypFiltru.Przelacznik,
                "ISNULL(d.DokumentMagazynowy_PowstalZHandlowego, 0) = 0", "0"))
            .Filtry_(Wspolne.FiltryTowaru()).Filtry_(Wspolne.FiltryKontrahenta())
            .Domyslnie("miesiac").Kafle("dokumenty", "przychod", "rozchod", "saldo").Wykres(EWykres.Slupki)
            .Drazenie_(EDrazenie.Dokumenty)
            .Objasnij("Dokumenty magazynowe ze skutkiem magazynowym: PZ, PW i MP (+), WZ, RW i MW (−), korekty wg znaku różnicy. Wartość magazynowa = koszt z dostaw, nie cena sprzedaży. Przesunięcie między magazynami to dwa dokumenty: MW (rozchód z magazynu źródłowego, kolumna „Magazyn docelowy (MW)” pokazuje, dokąd) i MP (przychód na docelowy). Dokumenty odłożone i rezerwacje nie są liczone, bo nie ruszają stanu. Przełącznik „Bez dokumentów automatycznych” zostawia tylko ruchy wystawione ręcznie (WZ/PZ samodzielne, PW, RW, MW/MP). Zwrot od klienta (korekta WZ) jest tu przyjęciem na magazyn, a w „Raporcie magazynowym” Subiekta nexo zmniejsza ilość wydaną; saldo i stan końcowy są takie same.");
    }

    private static void KonfigurujMag02()
    {
        // Aggregate over the WZ-without-invoice source. The texts make wartosc read as the amount
        // to invoice and najstarszy as days since the oldest WZ. Age bands come first, then the
        // contractor, then the shared dimensions. The category filter text asks the user to tick
        // the categories to count.
        KatalogRaportow.Znajdz("MAG-02").Agregat(Zrodla.WzBezFaktury)
            .Miary_(MiaryBezFaktury("WZ bez faktury",
                "Wartość pozycji WZ w cenach sprzedaży z dokumentu — tyle jest do zafakturowania.",
                "Koszt wydanego towaru.", "Dni od daty wydania najstarszej WZ w grupie."))
            .Wymiar(WymiarWieku("Wiek wydania"))
            .Wymiary_(Wspolne.Kontrahent("Kontrahent")).Wymiary_(WymiaryBezFaktury())
            .Filtry_(FiltryBezFaktury(
                "Wybierz kategorie, które MAJĄ być liczone; WZ celowo niefakturowane oznaczaj w nexo osobną kategorią i jej tu nie zaznaczaj."));
        // The definition is fetched again by id and passed to UstawieniaBezFaktury, which adds
        // grouping by kontrahent, tiles, chart, drill-down and a 365-day period. The explanation
        // is then set on the definition it returns.
        UstawieniaBezFaktury(KatalogRaportow.Znajdz("MAG-02")).Objasnij(
            "WZ wystawione samodzielnie (nie do faktury), do których nie powstała jeszcze faktura — towar wyszedł, " +
            "pieniądze nie zostały zafakturowane. Po wystawieniu faktury do WZ nexo łączy dokumenty i WZ znika z listy. " +
            "Co zrobić: dwuklik na kliencie → lista WZ → w nexo „Faktura do WZ”. WZ celowo niefakturowane (np. użyczenia) " +
            "oznacz kategorią i odfiltruj ją tutaj. Sprawdź „Najstarsze (dni)”: wydania starsze niż termin płatności to realne ryzyko nieściągalności.");
    }

    private static void KonfigurujMag06()
    {
        // Same pattern as MAG-02 for PZ without a purchase invoice. The contractor dimension is
        // labelled as the supplier and the age bands as receipt age.
        KatalogRaportow.Znajdz("MAG-06").Agregat(Zrodla.PzBezFaktury)
            .Miary_(MiaryBezFaktury("PZ bez faktury",
                "Wartość pozycji PZ w cenach zakupu z dokumentu — tyle dostawca może jeszcze zafakturować.",
                "Wartość, po jakiej towar wszedł na magazyn.", "Dni od daty przyjęcia najstarszego PZ w grupie."))
            .Wymiar(WymiarWieku("Wiek przyjęcia"))
            .Wymiary_(Wspolne.Kontrahent("Dostawca")).Wymiary_(WymiaryBezFaktury())
            .Filtry_(FiltryBezFaktury(
                "Wybierz kategorie, które MAJĄ być liczone; PZ celowo bez faktury (np. depozyt, użyczenie) oznacz w nexo kategorią i tu ją pomiń."));
        // Same two-step settings as MAG-02. The explanation states that these PZ stay out of the
        // purchase reports.
        UstawieniaBezFaktury(KatalogRaportow.Znajdz("MAG-06")).Objasnij(
            "PZ wystawione samodzielnie (nie do faktury zakupu), do których nie powstała jeszcze FZ — towar jest na magazynie, " +
            "ale faktury od dostawcy nie ma, więc koszt i VAT naliczony nie są zaksięgowane, a zobowiązanie nie widnieje w rozrachunkach. " +
            "Dlatego tych PZ nie ma w raportach zakupów (osobna lista tutaj). Po wystawieniu FZ do PZ nexo łączy dokumenty i PZ znika z listy. " +
            "Co zrobić: dwuklik na dostawcy → lista PZ → upomnij się o fakturę. PZ celowo bez faktury (depozyt, użyczenie) oznacz kategorią i odfiltruj ją tutaj.");
    }

    private static void KonfigurujMag07()
    {
        // Month-end stock snapshots. Value, quantity, item and batch measures all use Brak,
        // because values from different month ends must not be added. The month dimension keys on
        // pe.koniec with monthly granularity and no label expression. The recycle-bin toggle
        // defaults to on and keeps rows with t.IsInRecycleBin = 0. Potem attaches
        // DoliczZmianeMiesieczna, which replaces the tiles.
        KatalogRaportow.Znajdz("MAG-07").Agregat(Zrodla.WartoscWCzasie)
            .Miara(new Miara("wartosc", "Wartość magazynu", "SUM(s.wartosc)",
                EFormat.Kwota, ESumowanie.Brak, true, "Stan na ostatni dzień miesiąca: pozostałe ilości partii × cena przyjęcia obowiązująca tego dnia. Wiersz sumy pusty — wartości z różnych dni się nie sumują."))
            .Miara(new Miara("stan", "Stan (ilość)", "SUM(s.stan)", EFormat.Ilosc, ESumowanie.Brak, true, "Ilość na magazynie na koniec miesiąca."))
            .Miara(new Miara("sku", "Pozycje (asortymenty)", "COUNT(DISTINCT s.aso_id)", EFormat.Liczba, ESumowanie.Brak, true, "Asortymenty ze stanem na koniec miesiąca."))
            .Miara(new Miara("partie", "Partie (dostawy)", "SUM(s.dostawy)", EFormat.Liczba, ESumowanie.Brak, false,
                "Dostawy z pozostałą ilością na koniec miesiąca."))
            .Wymiar(new Wymiar("miesiac", "Miesiąc", "pe.koniec", null!, EGranulacja.Miesiac).ZOpisem("Stan na ostatni dzień miesiąca (miesiące okresu raportu).", false))
            .Wymiar(new Wymiar("magazyn", "Magazyn", "s.mag_id", "m.Nazwa", EGranulacja.Brak).Wymaga("m"))
            .Wymiary_(Wspolne.Towar(false))
            .Filtr(new DefinicjaFiltru("magazyn", "Magazyn", ESlownik.Magazyny, "s.mag_id IN ({in})"))
            .Filtry_(Wspolne.FiltryTowaru())
            .Filtr(new DefinicjaFiltru("bez_zablokowanych", "Bez usuniętych (w koszu)", ETypFiltru.Przelacznik,
                "t.IsInRecycleBin = 0", "1"))
            .Domyslnie("miesiac")
            .Kafle("_liczy_DoliczZmianeMiesieczna")
            .Wykres(EWykres.Linia).Okres(EPresetOkresu.Ostatnie365Dni).Drazenie_(EDrazenie.Dostawy)
            .Potem(DoliczZmianeMiesieczna)
            .Objasnij("Ile kapitału było zamrożone w magazynie na koniec każdego miesiąca okresu — stan odtworzony z przyjęć i wydań partii do tego dnia, w cenach przyjęcia obowiązujących tego dnia (jak remanent na dzień), dla wszystkich miesięcy naraz. Dodaj „Magazyn” albo „Grupa asortymentu” jako drugi poziom, żeby zobaczyć, gdzie zapas rośnie; „Δ m/m” to zmiana wobec poprzedniego miesiąca tego samego wiersza. Kafle: wartość na początek i koniec okresu, zmiana, najwyższy miesiąc. Wiersz sumy jest pusty, bo wartości z różnych dni nie wolno dodawać. Dwuklik na miesiącu → asortymenty ze stanem tego dnia, potem partie (lista partii pokazuje stan dzisiejszy). Okres dłuższy niż 10 lat ucinany do 120 miesięcy. Zestawienie Subiekta nexo „Remanent na dzień” może się różnić o kilka groszy przez inne zaokrąglanie wartości partii.");
    }

    /// <summary>Do grupowania obejmującego wymiar czasu dodaje kolumny Δ m/m i Δ m/m % (zmiana wobec
    /// poprzedniego miesiąca tego samego wiersza; pierwszy miesiąc okresu pusty) oraz kafle: wartość
    /// magazynu na koniec i początek okresu, najwyższy miesiąc i liczbę miesięcy. Bez wymiaru czasu
    /// dodaje ostrzeżenie; w trybie przestawnym nie zmienia wyniku.</summary>
    private static void DoliczZmianeMiesieczna(WynikRaportu w, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
    {
        // The first dimension column with a time granularity becomes the month axis. Its key
        // column name is preferred, with the display name as fallback.
        var czas = w.KolumnyWymiarow.FirstOrDefault(k => k.Granulacja != EGranulacja.Brak);
        var kolCzasu = czas?.KolumnaKlucza ?? czas?.Nazwa;
        // Without a time dimension, month-end values would be added across months. So the method
        // only adds a warning and leaves the table as it is.
        if (czas == null)
        {
            w.Ostrzezenia.Add(
                "Dodaj „Miesiąc” do grupowania — bez niego wartości z końców miesięcy sumują się i nic nie znaczą.");
            return;
        }
        // Stops when the wartosc column is absent or the result is in pivot mode (Przestawna not
        // Brak). Deltas and tiles are therefore computed only on a flat table that has the value.
        if (!w.Tabela.Columns.Contains("wartosc") || par.Przestawna != EGranulacja.Brak) return;

        // klucz tego samego wiersza: kolumny wymiarów poza czasem (magazyn, grupa asortymentu...)
        var innePoKluczu = w.KolumnyWymiarow.Where(k => k != czas)
            .Select(k => k.KolumnaKlucza ?? k.Nazwa).ToList();
        // Both columns are added before the loop, so every row has them. A row with no earlier
        // month for its key keeps DBNull, which is the empty first month.
        w.Tabela.Columns.Add("delta", typeof(decimal));
        w.Tabela.Columns.Add("delta_proc", typeof(decimal));
        // Maps a row key, made from the non-time dimension values, to the value of the latest
        // month already seen for it. Ordinal comparison keeps the keys exact.
        var wczesniej = new Dictionary<string, decimal>(StringComparer.Ordinal);
        // Only rows whose month cell holds a DateTime take part. Ordering by month makes each
        // row's predecessor the latest earlier month present for the same key.
        var posortowane = w.Tabela.Rows.Cast<System.Data.DataRow>()
            .Where(r => r[kolCzasu!] is DateTime)
            .OrderBy(r => (DateTime)r[kolCzasu!]).ToList();
        foreach (var r in posortowane)
        {
            // Builds the key from the other dimension columns, so each warehouse or group gets its
            // own chain of months.
            var key = Wspolne.KluczWiersza(r, innePoKluczu);
            var wartosc = Wartosc(r);
            // Warehouse A at 1000 in January and 1200 in February gives February a delta of 200
            // and a delta percent of 200 / 1000 * 100 = 20. January keeps both empty.
            if (wczesniej.TryGetValue(key, out var pop))
            {
                r["delta"] = wartosc - pop;
                // The percent is skipped when the previous value is 0. Math.Abs keeps the sign
                // tied to the direction of change, so a rise from -50 to 0 gives +100 %.
                if (pop != 0) r["delta_proc"] = (wartosc - pop) / Math.Abs(pop) * 100m;
            }
            // Stored after the comparison, so the next month of this key compares against this
            // one.
            wczesniej[key] = wartosc;
        }
        // Describes the two added table columns for display, both with summing Brak.
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "delta", Naglowek = "Δ m/m", Format = EFormat.Kwota,
            Sumowanie = ESumowanie.Brak, Opis = "Zmiana wartości wobec poprzedniego miesiąca tego samego wiersza (magazynu, grupy); pusta w pierwszym miesiącu okresu." });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "delta_proc", Naglowek = "Δ m/m %", Format = EFormat.Procent,
            Sumowanie = ESumowanie.Brak, Opis = "Zmiana m/m w procentach poprzedniego miesiąca." });

        // kafle: wartość magazynu na koniec i początek okresu, najwyższy miesiąc
        var miesiace = posortowane
            .GroupBy(r => (DateTime)r[kolCzasu!]).OrderBy(g => g.Key)
            .Select(g => new { Miesiac = g.Key, Suma = g.Sum(r => Wartosc(r)) }).ToList();
        // When no row has a DateTime month, the method ends here and the tiles set on the report
        // stay.
        if (miesiace.Count == 0) return;
        // First and last month after ordering. maks is the month with the largest total; on a tie
        // it is the earliest, because OrderByDescending is stable.
        var pocz = miesiace[0]; var konc = miesiace[^1];
        var maks = miesiace.OrderByDescending(x => x.Suma).First();
        // Existing tiles are cleared and replaced by four computed ones. The end tile carries the
        // start total as Poprzednia, so the comparison is end of period against start. Totals of
        // 80000 in the first month and 95000 in the last give Wartosc 95000 and Poprzednia 80000.
        w.Kpi.Clear();
        w.Kpi.Add(new Kpi { Id = "koniec", Nazwa = "Na koniec okresu (" + Mies(konc.Miesiac) + ")", Wartosc = konc.Suma,
            Poprzednia = pocz.Suma, Format = EFormat.Kwota, OpisPorownania = "początek okresu (" + Mies(pocz.Miesiac) + ")" });
        w.Kpi.Add(new Kpi { Id = "poczatek", Nazwa = "Na początek okresu (" + Mies(pocz.Miesiac) + ")",
            Wartosc = pocz.Suma, Format = EFormat.Kwota });
        w.Kpi.Add(new Kpi { Id = "maks", Nazwa = "Najwyższa wartość (" + Mies(maks.Miesiac) + ")",
            Wartosc = maks.Suma, Format = EFormat.Kwota });
        // Counts the distinct months that have data rows, which can be fewer than the months in
        // the chosen period.
        w.Kpi.Add(new Kpi { Id = "miesiace", Nazwa = "Miesięcy w okresie", Wartosc = miesiace.Count, Format = EFormat.Liczba });

        // Treats DBNull as 0 and converts other values with the invariant culture. Both the month
        // totals and the deltas count a missing value as zero.
        static decimal Wartosc(System.Data.DataRow r) => r["wartosc"] is DBNull ? 0m : Convert.ToDecimal(r["wartosc"], CultureInfo.InvariantCulture);
        // Month label in yyyy-MM form for the tile names, independent of the user's culture.
        static string Mies(DateTime d) => d.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    }

    // =======================================================================
    //  Zakupy
    // =======================================================================

    /// <summary>Miary historii cen zakupu (ZAK-02): średnia cena ważona ilością, cena najniższa
    /// i najwyższa, rozpiętość cen, ilość, wartość, liczba faktur, dostawców i asortymentów w wierszu.
    /// Cena = netto pozycji po rabacie / ilość w jednostce podstawowej, w PLN.</summary>
    private static IEnumerable<Miara> MiaryCenZakupu()
    {
        // Quantity-weighted average: total net / total quantity, NULL when quantity sums to 0.
        // Lines of 10 × 5.00 and 30 × 6.00 give 230 / 40 = 5.75, where a simple mean of the prices
        // would be 5.50. Przelicz lists netto and ilosc, which this set also defines.
        yield return new Miara("sr_cena", "Średnia cena zakupu",
            "CASE WHEN SUM(w.ilosc) <> 0 THEN SUM(w.netto) / SUM(w.ilosc) END",
            EFormat.Kwota, ESumowanie.Przelicz, true, "Netto / ilość — średnia ważona ilością, w PLN za jednostkę podstawową.")
            .Przelicz("netto", "ilosc");
        // Per-line unit price from CenaPozycjiZakupu. A zero-quantity line gives NULL through
        // NULLIF, and MIN and MAX ignore it.
        yield return new Miara("cena_min", "Cena najniższa", "MIN(" + CenaPozycjiZakupu + ")",
            EFormat.Kwota, ESumowanie.Min, true, "Najniższa cena jednostkowa wśród pozycji wiersza (PLN).");
        yield return new Miara("cena_max", "Cena najwyższa", "MAX(" + CenaPozycjiZakupu + ")",
            EFormat.Kwota, ESumowanie.Max, true, "Najwyższa cena jednostkowa wśród pozycji wiersza (PLN).");
        // Spread = (max - min) / min * 100, only when the minimum is positive. Prices of 5.00 and
        // 6.00 give 20 %. A zero or negative minimum gives NULL.
        yield return new Miara("rozpietosc", "Rozpiętość cen %",
            "CASE WHEN MIN(" + CenaPozycjiZakupu + ") > 0 THEN (MAX(" + CenaPozycjiZakupu + ") - MIN(" + CenaPozycjiZakupu + ")) / MIN(" + CenaPozycjiZakupu + ") * 100 END",
            EFormat.Procent, ESumowanie.Brak, true,
            "O ile najwyższa cena w wierszu przewyższa najniższą — ten sam towar kupowany po różnych cenach.");
        // Quantity in the base unit, the same unit the unit prices divide by.
        yield return new Miara("ilosc", "Ilość", "SUM(w.ilosc)", EFormat.Ilosc, ESumowanie.Suma, true,
            "Ilość w jednostce podstawowej.");
        yield return new Miara("netto", "Zakupy netto", "SUM(w.netto)", EFormat.Kwota, ESumowanie.Suma, true);
        // Counts invoices, distinct per group.
        yield return new Miara("dokumenty", "Faktury", "COUNT(DISTINCT d.Id)", EFormat.Liczba, ESumowanie.Brak, true);
        yield return new Miara("dostawcy", "Dostawcy", "COUNT(DISTINCT d.PodmiotId)", EFormat.Liczba, ESumowanie.Brak, false);
        // Distinct assortment count stored under MiaraTowary. OstrzezOMieszaniuAsortymentow reads
        // the result column by the same constant.
        yield return new Miara(MiaraTowary, "Asortymenty", "COUNT(DISTINCT p.AsortymentAktualnyId)",
            EFormat.Liczba, ESumowanie.Brak, true,
            "Liczba różnych asortymentów w wierszu — więcej niż 1 znaczy, że „Średnia cena zakupu” miesza produkty o różnych cenach (grupa, cecha, miesiąc bez asortymentu).");
    }

    private static void KonfigurujZak02()
    {
        // Aggregate over Zrodla.Zakup with the price measures. bez_korekt defaults to on and keeps
        // only x.korekta = 0 lines, because a correction line carries a difference, not a price.
        // Grouping defaults to towar then miesiac, with sr_cena as the main measure and a line
        // chart over the last 365 days.
        var r = KatalogRaportow.Znajdz("ZAK-02").Agregat(Zrodla.Zakup)
            .Miary_(MiaryCenZakupu())
            .Wymiary_(WymiaryZakupu())
            .Filtry_(FiltryZakupu())
            .Filtr(new DefinicjaFiltru("bez_korekt", "Bez korekt (tylko FZ i RR)", ETypFiltru.Przelacznik,
                "x.korekta = 0", "1").ZOpisem("Pozycja korekty niesie różnicę ilości i wartości, a nie cenę zakupu — domyślnie pominięta."))
            .Domyslnie("towar", "miesiac").SortujPo("netto").GlownaMiara("sr_cena")
            .Kafle("sr_cena", "cena_min", "cena_max", "dokumenty")
            .Wykres(EWykres.Linia).Drazenie_(EDrazenie.Dokumenty).Okres(EPresetOkresu.Ostatnie365Dni);
        // The explanation describes grouping, the year-earlier comparison and the currency effect
        // on PLN prices.
        r.Objasnij("Historia cen zakupu: każdy asortyment to grupa, a w niej miesiące z ceną zakupu z faktur " +
            "(FZ, RR) — średnią ważoną ilością, najniższą i najwyższą; cena = wartość netto pozycji po rabacie / ilość, w PLN za " +
            "jednostkę podstawową. Kliknij nagłówek asortymentu, żeby rozwinąć miesiące — wykres pokaże wtedy linię ceny tego " +
            "towaru; kolumny „poprz. okres” porównują cenę miesiąca z tym samym miesiącem rok wcześniej (przy domyślnym okresie " +
            "365 dni). Duża rozpiętość cen w wierszu asortymentu znaczy, że ten sam towar kupujemy po różnych cenach — zmień " +
            "grupowanie na „Dostawca”, żeby zobaczyć, kto sprzedaje drożej; filtr „Asortyment” zawęża do jednego towaru " +
            "(„=symbol” = dokładnie ten symbol, bez podobnych) — tak samo działa menu „Historia ceny zakupu tego asortymentu” na wierszu innego raportu. Historia grupy albo " +
            "cechy: wybierz ją w filtrach i zostaw grupowanie po asortymencie — wiersz miesiąca bez asortymentu uśredniałby różne " +
            "produkty (kolumna „Asortymenty” mówi, ile ich jest w wierszu). Dwuklik w wiersz = faktury, z których policzono cenę. " +
            "Faktury walutowe są przeliczone kursem dokumentu, więc w PLN cena zmienia się także z kursem.");
        // Attaches the mixed-assortment warning through Potem, the same mechanism MAG-07 uses for
        // its month deltas.
        r.Potem(OstrzezOMieszaniuAsortymentow);
    }

    /// <summary>
    /// Adds a single warning when any row holds more than one assortment. It does nothing when the
    /// towary column is absent.
    /// </summary>
    private static void OstrzezOMieszaniuAsortymentow(WynikRaportu w, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
    {
        if (!w.Tabela.Columns.Contains(MiaraTowary)) return;
        // Any stops at the first match, so one row with a count of 2 triggers the warning once,
        // however many rows mix products. DBNull cells are skipped.
        if (!w.Tabela.Rows.Cast<DataRow>().Any(r => !(r[MiaraTowary] is DBNull) && Convert.ToDecimal(r[MiaraTowary], CultureInfo.InvariantCulture) > 1))
            return;
        w.Ostrzezenia.Add("Wiersze obejmują kilka różnych asortymentów (kolumna „Asortymenty”), więc " +
            "„Średnia cena zakupu” miesza produkty o różnych cenach. Dodaj „Asortyment” jako poziom grupowania " +
            "albo wpisz jeden asortyment w filtrze, żeby zobaczyć cenę każdego osobno.");
    }

    private static void KonfigurujZak06()
    {
        // Passes the ZD realization source and zakup: true, so labels read ZD and FZ and the
        // document filters use purchase types. Only the explanation text is specific to this call.
        KonfigurujPorownanieZamowien("ZAK-06", Zrodla.RealizacjaZd, zakup: true,
            "Każdy wiersz to pozycja zamówienia do dostawcy (ZD) i pozycja faktury zakupu (FZ), która ją zrealizowała — " +
            "nexo zapisuje to powiązanie przy wystawianiu FZ z ZD. Cena = netto po rabacie za jednostkę podstawową, w walucie " +
            "dokumentu (gdy waluty się różnią — obie w PLN). Różnica dodatnia = dostawca zafakturował drożej, niż zamówiliśmy. " +
            "Jak szukać nieprawidłowości: włącz „Tylko pozycje z inną ceną” albo wpisz próg w „Różnica ceny co najmniej %” — lista " +
            "jest posortowana od największej różnicy; grupuj po dostawcy, żeby zobaczyć, kto zmienia ceny najczęściej, a suma " +
            "„Różnica wartości” mówi, ile łącznie zapłaciliśmy więcej (lub mniej). Pozycje ZD jeszcze bez faktury są w raporcie " +
            "„Rejestr zamówień”. Dwuklik = pozycje faktury.");
    }

    private static void KonfigurujZam05()
    {
        // Sales side of the same register: the ZK realization source, zakup: false, sales document
        // types and ZK/FS labels.
        KonfigurujPorownanieZamowien("ZAM-05", Zrodla.RealizacjaZk, zakup: false,
            "Każdy wiersz to pozycja zamówienia od klienta (ZK) i pozycja faktury sprzedaży lub paragonu, która ją zrealizowała — " +
            "nexo zapisuje to powiązanie przy wystawianiu dokumentu z ZK. Cena = netto po rabacie za jednostkę podstawową, w walucie " +
            "dokumentu (gdy waluty się różnią — obie w PLN). Różnica dodatnia = na fakturze cena wyższa niż w zamówieniu klienta; " +
            "ujemna = sprzedaliśmy taniej, niż klient zamówił (np. dodatkowy rabat przy wystawianiu). Włącz „Tylko pozycje z inną " +
            "ceną” albo próg „Różnica ceny co najmniej %”; grupuj po kontrahencie lub handlowcu (filtr „Wystawił”). Pozycje ZK jeszcze " +
            "bez faktury są w raporcie „Rejestr zamówień”. Dwuklik = pozycje faktury.");
    }

    /// <summary>Wspólna treść ZAM-05 (przy sprzedaży) i ZAK-06 (przy zakupie): pozycje zamówienia z
    /// dołączonymi pozycjami dokumentów, które je realizują, z cenami z obu stron i różnicą;
    /// lista posortowana od największej różnicy procentowej.</summary>
    private static void KonfigurujPorownanieZamowien(string id, ZrodloDanych zrodlo, bool zakup, string objasnienie)
    {
        // The two symbols appear only in column labels and descriptions.
        var symbolZam = zakup ? "ZD" : "ZK";
        var symbolFakt = zakup ? "FZ" : "FS";
        // Register over the realization source, with filters for document, contractor, product and
        // a number text matching the invoice or the order. tylko_roznice keeps rows where
        // |roznica| is at least 0.005, so a difference that rounds to 0.00 counts as equal.
        // min_proc compares |roznica_proc| with the entered value, 0 by default. Rows sort by
        // absolute percent difference, then {data} and id, newest first.
        KatalogRaportow.Znajdz(id).Rejestr(zrodlo).Filtry_(Wspolne.FiltryDokumentu(zakup ? ESlownik.TypyDokZakupu : ESlownik.TypyDokSprzedazy))
            .Filtry_(Wspolne.FiltryKontrahenta())
            .Filtry_(Wspolne.FiltryTowaru())
            .Filtr(new DefinicjaFiltru("numer_txt", "Numer faktury lub zamówienia", ETypFiltru.Tekst,
                "(d.NumerWewnetrzny_PelnaSygnatura LIKE {p} OR z.NumerWewnetrzny_PelnaSygnatura LIKE {p})"))
            .Filtr(new DefinicjaFiltru("tylko_roznice", "Tylko pozycje z inną ceną", ETypFiltru.Przelacznik,
                "ABS(w.roznica) >= 0.005", "0"))
            .Filtr(new DefinicjaFiltru("min_proc", "Różnica ceny co najmniej %", ETypFiltru.Liczba,
                "ABS(w.roznica_proc) >= {p}", "0"))
            .Sortuj("ABS(w.roznica_proc) DESC, {data} DESC, d.Id DESC").Drazenie_(EDrazenie.Dokumenty)
            .Okres(EPresetOkresu.Ostatnie365Dni).Objasnij(objasnienie)
            .Kolumna(new KolumnaRejestru("dok_id", "Id", "d.Id", EFormat.Liczba, ESumowanie.Brak, false).Ukryj())
            .Kolumna(new KolumnaRejestru("numer", "Faktura", "d.NumerWewnetrzny_PelnaSygnatura", EFormat.Tekst, ESumowanie.Brak, false))
            .Kolumna(new KolumnaRejestru("typ", "Typ", "d.Symbol", EFormat.Tekst, ESumowanie.Brak, true))
            .Kolumna(new KolumnaRejestru("data", "Data faktury", "{data}", EFormat.Data, ESumowanie.Brak, false))
            .Kolumna(new KolumnaRejestru("kontrahent", zakup ? "Dostawca" : "Kontrahent", "k.NazwaSkrocona",
                EFormat.Tekst, ESumowanie.Brak, true).Wymaga("k"))
            .Kolumna(new KolumnaRejestru("zam_numer", "Zamówienie (" + symbolZam + ")", "z.NumerWewnetrzny_PelnaSygnatura",
                EFormat.Tekst, ESumowanie.Brak, true))
            .Kolumna(new KolumnaRejestru("zam_data", "Data zamówienia", "z.DataWprowadzenia", EFormat.Data, ESumowanie.Brak, false))
            .Kolumna(new KolumnaRejestru("towar", "Asortyment", "COALESCE(t.Symbol, ah.Symbol, '') + ' · ' + COALESCE(t.Nazwa, ah.Nazwa, '')",
                EFormat.Tekst, ESumowanie.Brak, true).Wymaga("ah"))
            .Kolumna(new KolumnaRejestru("jm", "Jm", "jm.Symbol", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("jm"))
            .Kolumna(new KolumnaRejestru("il_zam", "Ilość zamówiona", "w.il_zam", EFormat.Ilosc, ESumowanie.Suma, false)
                .ZOpisem("Cała pozycja zamówienia, w jednostce podstawowej."))
            .Kolumna(new KolumnaRejestru("il_real", "Ilość na fakturze", "w.il_real", EFormat.Ilosc, ESumowanie.Suma, false)
                .ZOpisem("Ilość z tej pozycji zamówienia zrealizowana tą pozycją faktury (dostawa częściowa = kilka wierszy)."))
            .Kolumna(new KolumnaRejestru("cena_zam", "Cena " + symbolZam, "w.cena_zam", EFormat.Kwota, ESumowanie.Brak, false)
                .ZOpisem("Netto po rabacie za jednostkę podstawową, w walucie dokumentu."))
            .Kolumna(new KolumnaRejestru("cena_fakt", "Cena " + symbolFakt, "w.cena_fakt", EFormat.Kwota, ESumowanie.Brak, false)
                .ZOpisem("Netto po rabacie za jednostkę podstawową, w walucie dokumentu."))
            .Kolumna(new KolumnaRejestru("waluta", "Waluta", "CASE WHEN x.ta_sama_waluta = 1 THEN wal.Symbol ELSE 'PLN' END",
                EFormat.Tekst, ESumowanie.Brak, true).Wymaga("wal")
                .ZOpisem("Waluta cen w wierszu; gdy zamówienie i faktura mają różne waluty, obie ceny są przeliczone na PLN."))
            .Kolumna(new KolumnaRejestru("roznica", "Różnica ceny", "w.roznica", EFormat.Kwota, ESumowanie.Brak, false)
                .ZOpisem("Cena " + symbolFakt + " − cena " + symbolZam + " (dodatnia = faktura droższa niż zamówienie)."))
            .Kolumna(new KolumnaRejestru("roznica_proc", "Różnica %", "w.roznica_proc", EFormat.Procent, ESumowanie.Brak, false))
            .Kolumna(new KolumnaRejestru("roznica_wart", "Różnica wartości (PLN)", "w.roznica_wart",
                EFormat.Kwota, ESumowanie.Suma, false)
                .ZOpisem("Różnica ceny × ilość na fakturze, w PLN."))
            .Kolumna(new KolumnaRejestru("magazyn", "Magazyn", "m.Nazwa", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("m"));
    }

    /// <summary>
    /// Dimensions in order: time, document, contractor labelled as the supplier, product, then
    /// Wspolne.VatPozycji(). ZAK-01 and ZAK-02 share them.
    /// </summary>
    private static IEnumerable<Wymiar> WymiaryZakupu()
    {
        // Time first, as in the other aggregate reports of this file.
        foreach (var w in Wspolne.Czas()) yield return w;
        foreach (var w in Wspolne.Dokument()) yield return w;
        foreach (var w in Wspolne.Kontrahent("Dostawca")) yield return w;
        foreach (var w in Wspolne.Towar(true)) yield return w;
        yield return Wspolne.VatPozycji();
    }

    /// <summary>
    /// Purchase measures of ZAK-01. Values come from w in PLN and corrections carry the sign of
    /// their difference.
    /// </summary>
    private static IEnumerable<Miara> MiaryZakupu()
    {
        yield return new Miara("netto", "Zakupy netto", "SUM(w.netto)", EFormat.Kwota, ESumowanie.Suma, true,
            "Wartość netto pozycji faktur zakupu w PLN; korekty ze znakiem różnicy.");
        yield return new Miara("brutto", "Zakupy brutto", "SUM(w.brutto)", EFormat.Kwota, ESumowanie.Suma, false);
        yield return new Miara("ilosc", "Ilość", "SUM(w.ilosc)", EFormat.Ilosc, ESumowanie.Suma, true, "Ilość w jednostce podstawowej.");
        // Distinct document count, not additive across groups.
        yield return new Miara("dokumenty", "Dokumenty", "COUNT(DISTINCT d.Id)", EFormat.Liczba, ESumowanie.Brak, true);
        yield return new Miara("pozycje", "Pozycje", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, false);
        yield return new Miara("dostawcy", "Dostawcy", "COUNT(DISTINCT d.PodmiotId)", EFormat.Liczba, ESumowanie.Brak, true);
        // Same distinct assortment measure as in the price set, here non-default.
        yield return new Miara(MiaraTowary, "Asortymenty",
            "COUNT(DISTINCT p.AsortymentAktualnyId)", EFormat.Liczba, ESumowanie.Brak, false);
        // Net divided by distinct documents, NULL when there are none. Three invoices totalling
        // 9000 give 3000. Przelicz names netto and dokumenty.
        yield return new Miara("sredni_dok", "Średnia wartość dokumentu",
            "CASE WHEN COUNT(DISTINCT d.Id) > 0 THEN SUM(w.netto) / COUNT(DISTINCT d.Id) END",
            EFormat.Kwota, ESumowanie.Przelicz, true).Przelicz("netto", "dokumenty");
        // Correction count and value use the same x.korekta = 1 test as KorektaTyp.
        yield return new Miara("korekty", "Korekty (dok.)", "COUNT(DISTINCT CASE WHEN x.korekta = 1 THEN d.Id END)",
            EFormat.Liczba, ESumowanie.Brak, false);
        yield return new Miara("korekty_wart", "Korekty (wartość)", "SUM(CASE WHEN x.korekta = 1 THEN w.netto ELSE 0 END)",
            EFormat.Kwota, ESumowanie.Suma, false);
        // Same id and formula as sr_cena in MiaryCenZakupu, here non-default. ZAK-01 switches it
        // on afterwards with Ustaw.
        yield return new Miara("sr_cena", "Średnia cena zakupu",
            "CASE WHEN SUM(w.ilosc) <> 0 THEN SUM(w.netto) / SUM(w.ilosc) END",
            EFormat.Kwota, ESumowanie.Przelicz, false, "Netto / ilość (ważona).").Przelicz("netto", "ilosc");
    }

    /// <summary>
    /// Document, contractor and product filters in that order, shared by ZAK-01 and ZAK-02.
    /// </summary>
    private static IEnumerable<DefinicjaFiltru> FiltryZakupu()
    {
        foreach (var f in Wspolne.FiltryDokumentu(ESlownik.TypyDokZakupu)) yield return f;
        foreach (var f in Wspolne.FiltryKontrahenta()) yield return f;
        foreach (var f in Wspolne.FiltryTowaru()) yield return f;
    }

    private static void KonfigurujZakupy()
    {
        // Purchases grouped by supplier by default, with a Pareto chart and ABC classes. The
        // explanation dates invoices by the supplier's issue date.
        KatalogRaportow.Znajdz("ZAK-01").Agregat(Zrodla.Zakup).Miary_(MiaryZakupu())
            .Wymiary_(WymiaryZakupu()).Filtry_(FiltryZakupu()).Domyslnie("kontrahent")
            .Kafle("netto", "dokumenty", "dostawcy", "sredni_dok").Wykres(EWykres.Pareto).ABC()
            .Drazenie_(EDrazenie.Dokumenty)
            .Objasnij("Zakupy = faktury zakupu (FZ, RR) i ich korekty (różnicą). Przyjęcia zewnętrzne bez faktury (PZ samodzielne) nie są tu liczone: zobacz raport „Przyjęcia niezafakturowane (PZ bez faktury)” w sekcji Magazyn. Okres wg daty wystawienia faktury przez dostawcę. Pareto i klasa ABC dostawców pokazują koncentrację zakupów: gdy kilku dostawców klasy A ma ponad 80 % zakupów, firma jest od nich zależna. Grupuj po „Miesiąc”, żeby zobaczyć trend, po „Asortyment” — co i po jakiej średniej cenie kupujemy. Faktura zakupu liczy się tu w dacie wystawienia przez dostawcę. Zestawienia zakupu Subiekta nexo pokazują datę otrzymania, więc fakturę wystawioną pod koniec miesiąca, a wprowadzoną w następnym, porównuj z uwzględnieniem obu dat. W zestawieniach nexo ustaw też Oddział i Magazyn na „(dowolny)”.");
        // Switches on the average purchase price, which MiaryZakupu creates as non-default.
        Ustaw("ZAK-01", "sr_cena", true);

        // ZAK-05 Rejestr dokumentów zakupu
        var r = KatalogRaportow.Znajdz("ZAK-05").Rejestr(Zrodla.ZakupNaglowki)
            .Filtry_(Wspolne.FiltryDokumentu(ESlownik.TypyDokZakupu)).Filtry_(Wspolne.FiltryKontrahenta())
            .Filtr(new DefinicjaFiltru("numer_txt", "Numer dokumentu", ETypFiltru.Tekst,
                "(d.NumerWewnetrzny_PelnaSygnatura LIKE {p} OR d.NumerZewnetrzny LIKE {p})"))
            .Filtr(new DefinicjaFiltru("nierozliczone", "Tylko nierozliczone", ETypFiltru.Przelacznik,
                "ISNULL(roz.pozostalo, 0) <> 0", "0").Wymaga("roz"))
            .Sortuj("ISNULL(d.DataWydaniaWystawienia, d.DataWprowadzenia) DESC, d.Id DESC").Drazenie_(EDrazenie.Dokumenty)
            .Objasnij("FZ, RR, ich korekty i zamówienia do dostawców (ZD, bez anulowanych); przyjęcia bez faktury (PZ samodzielne) są w raporcie „Przyjęcia niezafakturowane (PZ bez faktury)”. „Numer dostawcy” to numer z faktury dostawcy. Dwuklik = pozycje. Faktura zakupu liczy się tu w dacie wystawienia przez dostawcę. Zestawienia zakupu Subiekta nexo pokazują datę otrzymania, więc fakturę wystawioną pod koniec miesiąca, a wprowadzoną w następnym, porównuj z uwzględnieniem obu dat. W zestawieniach nexo ustaw też Oddział i Magazyn na „(dowolny)”.");
        // Purchase header columns first, then the supplier's own number, then the amount columns,
        // then the status from st.Nazwa.
        foreach (var k in KolumnyNaglowka(ENaglowek.Zakup)) r.Kolumna(k);
        // External number, the one printed on the supplier's invoice, as the explanation says.
        r.Kolumna(new KolumnaRejestru("nr_oryg", "Numer dostawcy", "d.NumerZewnetrzny", EFormat.Tekst, ESumowanie.Brak, false));
        foreach (var k in KolumnyKwot()) r.Kolumna(k);
        r.Kolumna(new KolumnaRejestru("status", "Status", "st.Nazwa", EFormat.Tekst, ESumowanie.Brak, true));

        // ZAK-02/06 Historia cen zakupu i porównanie cen zamówień z fakturami
        KonfigurujZak02();
        // ZAK-02 and ZAK-06 are filled after ZAK-01 and ZAK-05 within the purchase step.
        KonfigurujZak06();
    }

    // =======================================================================
    //  Zamówienia
    // =======================================================================

    /// <summary>Miary portfela zamówień (ZAM-01): otwarte (status 1/2/3) — ile czeka, za ile,
    /// ile po terminie; z rezerwacją (status 2); „Pozostało do realizacji” = niezrealizowane ilości
    /// pozycji otwartych zamówień × cena netto pozycji. Czas realizacji = od daty zamówienia do
    /// pierwszego dokumentu, który je realizuje; udział zamówień zrealizowanych w terminie.</summary>
    private static IEnumerable<Miara> MiaryZamowien()
    {
        // One row per order, so COUNT(*) counts orders and can be summed.
        yield return new Miara("liczba", "Zamówienia", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, true);
        yield return new Miara("wartosc", "Wartość netto", "SUM(z.netto)", EFormat.Kwota, ESumowanie.Suma, true);
        // Statuses 1, 2 and 3 are open per StatusZamowieniaEtykieta. The whole order net is taken
        // even when the order is partly realized; the remainder is measured by pozostalo.
        yield return new Miara("niezreal", "Otwarte (wartość)",
            "SUM(CASE WHEN z.status IN (1, 2, 3) THEN z.netto ELSE 0 END)",
            EFormat.Kwota, ESumowanie.Suma, true, "Wartość całych zamówień jeszcze niezamkniętych (także częściowo zrealizowanych) — ile zostało, pokazuje „Pozostało do realizacji”.");
        yield return new Miara("niezreal_n", "Otwarte (liczba)", "SUM(CASE WHEN z.status IN (1, 2, 3) THEN 1 ELSE 0 END)",
            EFormat.Liczba, ESumowanie.Suma, true);
        // ISNULL maps an order with no pozost row to 0, so the sum covers every order in the
        // group.
        yield return new Miara("pozostalo", "Pozostało do realizacji", "SUM(ISNULL(pozost.netto, 0))",
            EFormat.Kwota, ESumowanie.Suma, true, "Niezrealizowane ilości pozycji otwartych zamówień × cena netto pozycji (PLN).")
            .Wymaga("pozost");
        // Status counts for 2, 3, 4 and 5 split the orders by the same codes that the status label
        // spells out.
        yield return new Miara("rezerw_n", "Z rezerwacją", "SUM(CASE WHEN z.status = 2 THEN 1 ELSE 0 END)",
            EFormat.Liczba, ESumowanie.Suma, false, "Otwarte zamówienia rezerwujące towar.");
        yield return new Miara("czesc_n", "Zrealizowane częściowo", "SUM(CASE WHEN z.status = 3 THEN 1 ELSE 0 END)",
            EFormat.Liczba, ESumowanie.Suma, true);
        yield return new Miara("zreal_n", "Zrealizowane", "SUM(CASE WHEN z.status = 4 THEN 1 ELSE 0 END)",
            EFormat.Liczba, ESumowanie.Suma, true);
        yield return new Miara("anul_n", "Anulowane", "SUM(CASE WHEN z.status = 5 THEN 1 ELSE 0 END)",
            EFormat.Liczba, ESumowanie.Suma, true);
        yield return new Miara("zreal", "Zrealizowane (wartość)", "SUM(CASE WHEN z.status = 4 THEN z.netto ELSE 0 END)",
            EFormat.Kwota, ESumowanie.Suma, false);
        // Overdue means open with TerminRealizacji before @dzis. An order without a due date is
        // not counted, because NULL < @dzis is not true.
        yield return new Miara("opoznione_n", "Opóźnione (po terminie)",
            "SUM(CASE WHEN z.status IN (1, 2, 3) AND d.TerminRealizacji < @dzis THEN 1 ELSE 0 END)",
            EFormat.Liczba, ESumowanie.Suma, true, "Otwarte z terminem realizacji przed dzisiaj.");
        // Value version of the same overdue condition.
        yield return new Miara("opoznione", "Opóźnione (wartość)",
            "SUM(CASE WHEN z.status IN (1, 2, 3) AND d.TerminRealizacji < @dzis THEN z.netto ELSE 0 END)",
            EFormat.Kwota, ESumowanie.Suma, true);
        // Average days from order entry to zreal.pierwsza over orders that have one. The others
        // give NULL, which AVG skips. The * 1.0 keeps fractions, so 2 and 3 days average to 2.5.
        // Przelicz names czas_suma and zreal_pow, which cover the same orders, so the recomputed
        // mean matches.
        yield return new Miara("sr_czas", "Średni czas realizacji (dni)",
            "AVG(CASE WHEN zreal.pierwsza IS NOT NULL THEN DATEDIFF(day, d.DataWprowadzenia, zreal.pierwsza) * 1.0 END)",
            EFormat.Dni, ESumowanie.Przelicz, true, "Od daty zamówienia do pierwszego dokumentu, który je realizuje (FS, PA, WZ; dla ZD — FZ, PZ).")
            .Przelicz("czas_suma", "zreal_pow");
        // Sum of days; orders without a realizing document add 0 and are left out of zreal_pow.
        yield return new Miara("czas_suma", "Σ dni realizacji",
            "SUM(CASE WHEN zreal.pierwsza IS NOT NULL THEN DATEDIFF(day, d.DataWprowadzenia, zreal.pierwsza) ELSE 0 END)",
            EFormat.Liczba, ESumowanie.Suma, false);
        yield return new Miara("zreal_pow", "Z dokumentem realizującym",
            "SUM(CASE WHEN zreal.pierwsza IS NOT NULL THEN 1 ELSE 0 END)", EFormat.Liczba, ESumowanie.Suma, false);
        // The denominator counts orders with both a first realization and a due date. The
        // numerator compares dates only through CONVERT(date), so a realization later on the due
        // day is on time. A NULL due date makes the comparison unknown, keeping the order out of
        // the numerator too. Three of four gives 75.0.
        yield return new Miara("w_terminie_proc", "Zrealizowane w terminie %",
            "CASE WHEN SUM(CASE WHEN zreal.pierwsza IS NOT NULL AND d.TerminRealizacji IS NOT NULL THEN 1 ELSE 0 END) > 0 " +
            "THEN SUM(CASE WHEN zreal.pierwsza IS NOT NULL AND CONVERT(date, zreal.pierwsza) <= CONVERT(date, d.TerminRealizacji) THEN 1 ELSE 0 END) * 100.0 " +
            "/ SUM(CASE WHEN zreal.pierwsza IS NOT NULL AND d.TerminRealizacji IS NOT NULL THEN 1 ELSE 0 END) END",
            EFormat.Procent, ESumowanie.Przelicz, true, "Pierwszy dokument realizujący nie później niż termin realizacji zamówienia.")
            .Przelicz("w_terminie_n", "z_terminem");
        // The numerator and denominator of the on-time share, summed, so the share can be
        // recomputed from them.
        yield return new Miara("w_terminie_n", "Zrealizowane w terminie",
            "SUM(CASE WHEN zreal.pierwsza IS NOT NULL AND CONVERT(date, zreal.pierwsza) <= CONVERT(date, d.TerminRealizacji) THEN 1 ELSE 0 END)",
            EFormat.Liczba, ESumowanie.Suma, false);
        yield return new Miara("z_terminem", "Z realizacją i terminem",
            "SUM(CASE WHEN zreal.pierwsza IS NOT NULL AND d.TerminRealizacji IS NOT NULL THEN 1 ELSE 0 END)",
            EFormat.Liczba, ESumowanie.Suma, false);
    }

    /// <summary>
    /// The typdok filter uses a fixed two-item ZK/ZD list instead of a dictionary (ESlownik.Brak).
    /// ZAM-01 passes "ZK" as the default and ZAM-04 passes null.
    /// </summary>
    private static IEnumerable<DefinicjaFiltru> FiltryZamowien(string? domyslnyTyp)
    {
        yield return new DefinicjaFiltru("typdok", "Typ zamówienia", ESlownik.Brak, "d.Symbol IN ({in})")
        {
            Domyslna = domyslnyTyp,
            Pozycje = new List<PozycjaSlownika> { new("ZK", "ZK — od klientów"), new("ZD", "ZD — do dostawców") }
        }.Tekstowy();
        yield return new DefinicjaFiltru("magazyn", "Magazyn", ESlownik.Magazyny, "d.MagazynId IN ({in})");
        // Issuer, or receiver when there is none, the same COALESCE as in the warehouse filters.
        yield return new DefinicjaFiltru("wystawil", "Wystawił", ESlownik.Wystawiajacy, "COALESCE(d.WystawilaOsobaId, d.OdebralaOsobaId) IN ({in})");
        // Both toggles are off by default. The first keeps statuses 1–3, the second drops status
        // 5.
        yield return new DefinicjaFiltru("tylko_niezreal", "Tylko otwarte", ETypFiltru.Przelacznik, "z.status IN (1, 2, 3)", "0");
        yield return new DefinicjaFiltru("bez_anulowanych", "Bez anulowanych", ETypFiltru.Przelacznik, "z.status <> 5", "0");
    }

    private static void KonfigurujZamowienia()
    {
        // ZAM-01 (aggregate), ZAM-04 (register), then ZAM-05 (price comparison).
        KonfigurujZam01();
        KonfigurujZam04();
        KonfigurujZam05();
    }

    private static void KonfigurujZam01()
    {
        // The age dimension puts closed orders (status 4 or 5) in band 0, whatever their age. Open
        // orders fall into 0–7, 8–14 or over 14 days since entry, so an open order entered 10 days
        // before @dzis lands in band 2. termin_t groups by week of the due date. Grouping defaults
        // to status, sorted by open value.
        KatalogRaportow.Znajdz("ZAM-01").Agregat(Zrodla.Zamowienia).Miary_(MiaryZamowien())
            .Wymiar(new Wymiar("status", "Status realizacji", "z.status", StatusZamowieniaEtykieta, EGranulacja.Brak))
            .Wymiar(new Wymiar("wiek", "Wiek otwartych", "CASE WHEN z.status IN (4, 5) THEN 0 WHEN DATEDIFF(day, d.DataWprowadzenia, @dzis) <= 7 THEN 1 WHEN DATEDIFF(day, d.DataWprowadzenia, @dzis) <= 14 THEN 2 ELSE 3 END",
                "CASE WHEN z.status IN (4, 5) THEN '0. zamknięte' WHEN DATEDIFF(day, d.DataWprowadzenia, @dzis) <= 7 THEN '1. 0–7 dni' WHEN DATEDIFF(day, d.DataWprowadzenia, @dzis) <= 14 THEN '2. 8–14 dni' ELSE '3. ponad 14 dni' END",
                EGranulacja.Brak))
            .Wymiar(Wspolne.TypDokumentu()).Wymiary_(Wspolne.Czas())
            .Wymiar(new Wymiar("termin_t", "Tydzień terminu realizacji", "d.TerminRealizacji", null!, EGranulacja.Tydzien))
            .Wymiar(new Wymiar("magazyn", "Magazyn", "d.MagazynId", "m.Nazwa", EGranulacja.Brak).Wymaga("m"))
            .Wymiar(new Wymiar("oddzial", "Oddział", "d.MiejsceWprowadzeniaId", "odd.Symbol", EGranulacja.Brak).Wymaga("odd"))
            .Wymiar(Wspolne.Wystawil("Handlowiec (wystawił)"))
            .Wymiar(Wspolne.Operator()).Wymiary_(Wspolne.Kontrahent("Kontrahent"))
            .Filtry_(FiltryZamowien("ZK")).Filtry_(Wspolne.FiltryKontrahenta())
            .Domyslnie("status").SortujPo("niezreal")
            .Kafle("niezreal", "pozostalo", "opoznione", "sr_czas")
            .SpadekDobry("niezreal", "niezreal_n", "pozostalo", "opoznione", "opoznione_n", "sr_czas", "rezerw_n", "anul_n")
            .Wykres(EWykres.SlupkiPoziome).Drazenie_(EDrazenie.Dokumenty).Okres(EPresetOkresu.Ostatnie365Dni)
            .Objasnij("Lejek: ile zamówień (i za ile) czeka, ile jest w trakcie, ile zamknięto, ile anulowano. nexo zamyka zamówienie dopiero po pełnej realizacji — otwarte z dokumentem realizującym to „zrealizowane częściowo”, a kolumna „Pozostało do realizacji” mówi, za ile jeszcze trzeba wydać towar. „Opóźnione” = otwarte z minionym terminem realizacji. Czas realizacji liczony do pierwszego dokumentu wystawionego z zamówienia (FS, PA, WZ). Co zrobić: dwuklik na „opóźnione” → lista zamówień do kontaktu z klientem lub do anulowania; wiersz „z rezerwacją” blokuje towar na magazynie — sprawdź, czy rezerwacje są jeszcze potrzebne.");
    }

    private static void KonfigurujZam04()
    {
        // With a null type default the register lists both ZK and ZD. It sorts newest first by
        // entry date with the id as a tie-break.
        var r = KatalogRaportow.Znajdz("ZAM-04").Rejestr(Zrodla.Zamowienia).Filtry_(FiltryZamowien(null))
            .Filtr(new DefinicjaFiltru("numer_txt", "Numer dokumentu", ETypFiltru.Tekst,
                "(d.NumerWewnetrzny_PelnaSygnatura LIKE {p} OR d.NumerZewnetrzny LIKE {p})"))
            .Filtry_(Wspolne.FiltryKontrahenta()).Sortuj("d.DataWprowadzenia DESC, d.Id DESC").Drazenie_(EDrazenie.Dokumenty)
            .Okres(EPresetOkresu.Ostatnie365Dni)
            .Objasnij("Zamówienia od klientów (ZK) i do dostawców (ZD) ze statusem realizacji, dniami po terminie i wartością pozostałą do realizacji. Dwuklik = pozycje.");
        // Order header columns: no second date column, but the recipient column is included.
        foreach (var k in KolumnyNaglowka(ENaglowek.Zamowienie)) r.Kolumna(k);
        // dni_po_terminie is set only for open orders past due, so an order due 5 days before
        // @dzis shows 5. Closed or not-yet-due orders give NULL. Its summing is Max, not a sum.
        r.Kolumna(new KolumnaRejestru("termin_real", "Termin realizacji", "d.TerminRealizacji",
                EFormat.Data, ESumowanie.Brak, false))
         .Kolumna(new KolumnaRejestru("status", "Status", StatusZamowieniaEtykieta, EFormat.Tekst, ESumowanie.Brak, true))
         .Kolumna(new KolumnaRejestru("dni_po_terminie", "Dni po terminie",
                "CASE WHEN z.status IN (1, 2, 3) AND d.TerminRealizacji < @dzis THEN DATEDIFF(day, d.TerminRealizacji, @dzis) END",
                EFormat.Dni, ESumowanie.Max, false))
         .Kolumna(new KolumnaRejestru("netto", "Netto", "z.netto", EFormat.Kwota, ESumowanie.Suma, false))
         .Kolumna(new KolumnaRejestru("brutto", "Brutto", "z.brutto", EFormat.Kwota, ESumowanie.Suma, false))
         .Kolumna(new KolumnaRejestru("pozostalo", "Pozostało do realizacji", "ISNULL(pozost.netto, 0)",
                EFormat.Kwota, ESumowanie.Suma, false).Wymaga("pozost"))
         .Kolumna(new KolumnaRejestru("waluta", "Waluta", "wal.Symbol", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("wal"))
         .Kolumna(new KolumnaRejestru("realizacja", "Pierwsza realizacja", "zreal.pierwsza",
                EFormat.Data, ESumowanie.Brak, false))
         .Kolumna(new KolumnaRejestru("dok_real", "Dokumenty realizujące", "ISNULL(zreal.n, 0)",
                EFormat.Liczba, ESumowanie.Suma, false))
         .Kolumna(new KolumnaRejestru("uwagi", "Uwagi", "d.Uwagi", EFormat.Tekst, ESumowanie.Brak, false));
    }

    /// <summary>Rodzaj dokumentu, dla którego składane są kolumny nagłówka.</summary>
    private enum ENaglowek
    {
        /// <summary>
        /// Sprzedaz adds the sale date; Zakup switches labels and date expressions, adds the entry
        /// date and drops the recipient; Zamowienie takes only the shared branches.
        /// </summary>
        Sprzedaz = 0,
        Zakup = 1,
        Zamowienie = 2,
    }
}
