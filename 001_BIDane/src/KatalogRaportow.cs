/*
 * Holds one static catalog of report definitions, each built from a code, an EModul, a group
 * label, a title and a description, some flagged Pulpit and some given extra modules via TakzeW_.
 * MiejscaModulu flattens every report's Miejsca(), keeps one module's entries, and puts main
 * places first; the stable OrderBy keeps list order within each half. DlaModulu reduces those
 * places to reports, dropping repeats by DefinicjaRaportu equality. Znajdz compares ids with
 * ordinal, case-sensitive ==, so "KH-09" matches but "kh-09" returns null, and with duplicate ids
 * only the first counts. NazwaModulu gives fixed names, falling back to ToString().
 */
using BI.Dane.Raporty;
using BI.Dane.Raporty.Definicje;

namespace BI.Dane;

/// <summary>Centralny katalog raportów BI: menu, strony modułów i pulpit z jednego miejsca.</summary>
public static class KatalogRaportow
{
    /// <summary>Wszystkie zdefiniowane raporty. Każdy raport deklaruje swoje pozycje w menu i (opcjonalnie) miejsce na stronie modułu.</summary>
    public static readonly IReadOnlyList<DefinicjaRaportu> Wszystkie = new List<DefinicjaRaportu>
    {
        // ===== Pulpit i ogólne =====
        new("PUL-01", EModul.Pulpit, "", "Pulpit menedżera",
            "Jak stoi firma dziś, w tym miesiącu i w tym roku — bez klikania po raportach? Kafle: sprzedaż dziś / miesiąc / rok z porównaniem do poprzedniego okresu, marża %, liczba dokumentów i średni koszyk, należności ogółem i przeterminowane, zobowiązania do zapłaty w 7 dni, wartość magazynu.", Pulpit: true),

        // ===== DOKUMENTY SPRZEDAŻY =====
        new("SPR-01", EModul.Dokumenty, "Sprzedaż", "Sprzedaż w czasie",
            "Ile sprzedajemy, czy rośniemy, jaki jest trend? Netto, brutto, koszt własny, marża, liczba dokumentów i klientów w dniach, tygodniach, miesiącach — z porównaniem do poprzedniego okresu i roku."),
        new("SPR-02", EModul.Dokumenty, "Sprzedaż", "Sprzedaż wg typów i kategorii dokumentów",
            "Ile idzie fakturami, ile paragonami, ile w której kategorii (np. Hurt, Detal, Serwis)? Udziały i zmiany w czasie."),
        new("SPR-03", EModul.Dokumenty, "Sprzedaż", "Sprzedaż wg magazynów / oddziałów",
            "Który oddział, sklep lub magazyn zarabia, a który stoi? Sprzedaż, marża, liczba dokumentów i średni koszyk per oddział i magazyn."),
        new("SPR-04", EModul.Dokumenty, "Sprzedaż", "Sprzedaż wg handlowców",
            "Kto sprzedaje najwięcej i najrentowniej? Kto daje największe rabaty? Sprzedaż, marża, liczba klientów, nowi klienci, średni rabat i korekty per osoba wystawiająca dokumenty.", Pulpit: true),
        new("SPR-05", EModul.Dokumenty, "Sprzedaż", "Marża i rentowność sprzedaży",
            "Na czym naprawdę zarabiamy? Ile zostaje po koszcie zakupu? Przychód, koszt własny, marża zł i %, narzut — w dowolnym przekroju: dokument, klient, towar, grupa, handlowiec, magazyn, miesiąc.", Pulpit: true),
        new("SPR-06", EModul.Dokumenty, "Sprzedaż", "Rabaty — ile oddajemy",
            "Ile marży rozdajemy rabatami i komu? Wartość przed rabatem, rabat zł i %, utracona marża — per klient, handlowiec, towar, grupa, poziom cen.", Pulpit: true),
        new("SPR-12", EModul.Dokumenty, "Sprzedaż", "Rejestr dokumentów sprzedaży",
            "Lista wszystkich dokumentów sprzedaży z pełnymi atrybutami (kontrahent, oddział, magazyn, kategoria, handlowiec, kwoty, koszt, marża, forma płatności, rozliczenie) — z filtrami, grupowaniem, sumami i eksportem do Excela."),
        new("SPR-13", EModul.Dokumenty, "Sprzedaż", "Prognoza sprzedaży i zapotrzebowanie",
            "Ile sprzedamy w kolejnych miesiącach i ile towaru zamówić? Prognoza ze średniej, sezonowości i trendu (bez „AI”), z błędem prognozy wstecznej; po towarach — prognoza ilości minus dostępne i w drodze = do zamówienia.", Pulpit: true),

        // ===== DOKUMENTY ZAKUPU =====
        new("ZAK-01", EModul.Dokumenty, "Zakupy", "Zakupy w czasie i wg dostawców",
            "Ile i u kogo kupujemy, jak to się zmienia? Wartość faktur zakupu i ich korekt, liczba dokumentów, udział dostawców, korekty — per dostawca, towar, grupa, magazyn, okres."),
        new DefinicjaRaportu("ZAK-02", EModul.Dokumenty, "Zakupy", "Ceny zakupu w czasie",
            "Po ile kupujemy i jak to się zmienia? Średnia, najniższa i najwyższa cena zakupu asortymentu z faktur zakupu — per towar, dostawca, miesiąc; co podrożało wobec poprzedniego okresu.")
            .TakzeW_(EModul.Towary, "Ceny zakupu"),
        new("ZAK-05", EModul.Dokumenty, "Zakupy", "Rejestr dokumentów zakupu",
            "Lista dokumentów zakupu (FZ, KFZ, ZD) z terminem płatności, kwotą do zapłaty i rozliczeniem — do własnych analiz i eksportu."),
        new("ZAK-06", EModul.Dokumenty, "Zakupy", "Zamówienia do dostawców a faktury zakupu (ZD → FZ)",
            "Czy dostawca zafakturował to, co zamówiliśmy, i po tej samej cenie? Pozycja zamówienia obok pozycji faktury, która ją realizuje: ilości, ceny, różnica ceny i wartości — do namierzania nieprawidłowości."),

        // ===== ZAMÓWIENIA =====
        new("ZAM-01", EModul.Dokumenty, "Zamówienia", "Zamówienia od klientów — lejek realizacji",
            "Ile mamy zamówień w toku, na jaką kwotę, co jest opóźnione, jak szybko realizujemy? ZK otwarte, częściowo zrealizowane i zrealizowane, anulowane, z rezerwacją, po terminie, pozostało do realizacji, średni czas realizacji.", Pulpit: true),
        new("ZAM-04", EModul.Dokumenty, "Zamówienia", "Rejestr zamówień",
            "Lista zamówień od klientów i do dostawców ze statusami realizacji i terminami — z filtrami, grupowaniem i eksportem."),
        new("ZAM-05", EModul.Dokumenty, "Zamówienia", "Zamówienia od klientów a faktury sprzedaży (ZK → FS)",
            "Czy faktura dla klienta zgadza się z jego zamówieniem? Pozycja ZK obok pozycji FS lub paragonu, która ją realizuje: ilości, ceny, różnica ceny i wartości."),

        // ===== MAGAZYN =====
        new("MAG-01", EModul.Dokumenty, "Magazyn", "Ruch magazynowy w czasie",
            "Ile przyjmujemy i wydajemy, kto wystawia dokumenty magazynowe? Liczba dokumentów i pozycji, ilość i wartość magazynowa PZ/WZ/PW/RW/MW/MP per magazyn, typ, osoba wystawiająca, okres."),
        new("MAG-02", EModul.Dokumenty, "Magazyn", "Wydania niezafakturowane (WZ bez faktury)",
            "Za co wydaliśmy towar i nie wystawiliśmy faktury? Realne pieniądze, o których firma zapomina: WZ bez powiązanej faktury z wartością, wiekiem i klientem — lista do zafakturowania.", Pulpit: true),
        new("MAG-06", EModul.Dokumenty, "Magazyn", "Przyjęcia niezafakturowane (PZ bez faktury)",
            "Jaki towar przyjęliśmy bez faktury od dostawcy? PZ bez powiązanej FZ z wartością, wiekiem i dostawcą — koszt i VAT jeszcze niezaksięgowane, zobowiązanie niewidoczne w rozrachunkach; lista do upomnienia się o fakturę."),
        new DefinicjaRaportu("MAG-07", EModul.Dokumenty, "Magazyn", "Wartość magazynu w czasie",
            "Ile kapitału było zamrożone w magazynie na koniec każdego miesiąca? Stan i wartość magazynu (jak remanent na dzień) na koniec miesięcy okresu per magazyn lub grupa asortymentu, ze zmianą miesiąc do miesiąca — trend zapasu, którego nexo nie pokazuje dla wielu miesięcy naraz.", Pulpit: true)
            .TakzeW_(EModul.Towary),

        // ===== DOSTAWY =====
        new("DST-01", EModul.Dokumenty, "Dostawy", "Rozchód dostaw — co się stało z przyjętym towarem",
            "Ile z każdej dostawy (partii: kod dostawy, PZ / FZ / PW — import, WNT, zakup krajowy, produkcja) sprzedano, ile wróciło od klientów i ile zostało na stanie — dla dostaw z wybranego okresu i sprzedaży z dowolnego okresu (np. dostawa w styczniu, sprzedaż w lipcu).", Pulpit: true),
        new("DST-02", EModul.Dokumenty, "Dostawy", "Sprzedaż z dostaw — z której dostawy i komu",
            "Sprzedaż (ilość, wartość, marża od ceny tej dostawy) z podziałem na dostawy, z których nexo wydał towar: kod dostawy, dokument przyjęcia, miesiąc przyjęcia, klient — także do ustalenia, komu trafiła reklamowana partia.", Pulpit: true),
        new DefinicjaRaportu("DST-03", EModul.Dokumenty, "Dostawy", "Dostawy a dostawca podstawowy z kartoteki",
            "Od kogo naprawdę kupujemy? Ile przyjęto od dostawcy podstawowego wskazanego w kartotece asortymentu, ile od innych dostawców i który asortyment nie ma dostawcy podstawowego, z wartością i liczbą faktycznych dostawców.", Pulpit: true)
            .TakzeW_(EModul.Kontrahenci),
        new DefinicjaRaportu("DST-04", EModul.Dokumenty, "Dostawy", "Cena przyjęcia a cena deklarowana u dostawcy",
            "Czy kupujemy po cenach z kartoteki? Średnia cena przyjęcia dostaw wobec ceny deklarowanej u dostawcy podstawowego: ile zapłacono więcej lub mniej, które dostawy i którzy dostawcy odbiegają od ceny z kartoteki.", Pulpit: true)
            .TakzeW_(EModul.Towary, "Ceny zakupu"),

        // ===== ZWROTY POWIĄZANE SPRZEDAŻY / ZAKUPU =====
        new("ZWR-01", EModul.Dokumenty, "Zwroty", "Zwroty w czasie i przyczyny",
            "Ile wraca od klientów i dlaczego? Wartość i ilość zwrotów (korekty faktur, zwroty do paragonów), wskaźnik zwrotów wobec sprzedaży, przyczyny korekt, czas od sprzedaży do zwrotu — w dniach, tygodniach, miesiącach.", Pulpit: true),
        new DefinicjaRaportu("ZWR-02", EModul.Dokumenty, "Zwroty", "Najczęściej zwracane towary",
            "Które towary klienci oddają najczęściej? Ilość i wartość zwrotów, liczba zwrotów i wskaźnik zwrotów wobec sprzedaży towaru, przyczyny.", Pulpit: true)
            .TakzeW_(EModul.Towary, "Zwroty"),
        new DefinicjaRaportu("ZWR-03", EModul.Dokumenty, "Zwroty", "Klienci, którzy najczęściej zwracają",
            "Kto zwraca najwięcej i najczęściej? Wartość i liczba zwrotów oraz wskaźnik zwrotów wobec zakupów klienta — klienci obniżający realną marżę.", Pulpit: true)
            .TakzeW_(EModul.Kontrahenci, "Zwroty"),
        new("ZWR-04", EModul.Dokumenty, "Zwroty", "Zwroty wg dostaw (wadliwe partie)",
            "Która dostawa wraca od klientów? Zwroty i wskaźnik zwrotów per kod dostawy, dokument przyjęcia i dostawca — argument do reklamacji partii u dostawcy.", Pulpit: true),

        // ===== FINANSE WSPÓLNE =====
        new("FIN-01", EModul.Finanse, "", "Należności — struktura wiekowa (aging)",
            "Kto i ile jest nam winien, jak dawno po terminie? Saldo należności w terminie i po terminie w przedziałach 1–7, 8–14, 15–30, 31–60, 61–90, ponad 90 dni; liczba dłużników, najstarsza należność, udział przeterminowanych.", Pulpit: true),
        new("FIN-02", EModul.Finanse, "", "Zobowiązania — aging i harmonogram płatności",
            "Ile i komu musimy zapłacić, kiedy, co jest już po terminie? Struktura wiekowa zobowiązań i kalendarz płatności na najbliższe tygodnie."),
        new("FIN-03", EModul.Finanse, "", "Terminowość płatności klientów i DSO",
            "Kto płaci na czas, kto zawsze spóźnia, ile średnio czekamy na pieniądze? Średnie opóźnienie zapłaty, % dokumentów po terminie, wskaźnik DSO firmy z trendem, scoring płatniczy klientów A/B/C/D.", Pulpit: true),

        // ===== TOWARY =====
        new("TOW-01", EModul.Towary, "", "Ranking towarów i analiza ABC",
            "Które towary robią obrót i marżę, a które tylko zajmują półkę? Sprzedaż, ilość, marża, liczba klientów, udział skumulowany i klasa ABC (A = 80 % wartości, B = 15 %, C = 5 %).", Pulpit: true),
        new("TOW-03", EModul.Towary, "", "Rotacja zapasów i dni zapasu",
            "Jak szybko obraca się towar i na ile dni sprzedaży wystarczy obecny stan? Rotacja, dni zapasu, średnia sprzedaż dzienna z ostatnich 30/90/365 dni, wartość zapasu.", Pulpit: true),
        new("TOW-04", EModul.Towary, "", "Martwy i wolno rotujący zapas",
            "Ile pieniędzy zamroziliśmy w towarze, który się nie sprzedaje? Towary ze stanem bez sprzedaży od 90/180/365 dni, zamrożona wartość, wiek zapasu, ostatnia sprzedaż i dostawa.", Pulpit: true),
        new("TOW-05", EModul.Towary, "", "Wartość i struktura magazynu",
            "Ile jest wart magazyn i z czego się składa? Ilość, wartość, udział, liczba pozycji, rezerwacje i ilość dostępna — per magazyn, grupa, cecha, producent, dostawca, klasa ABC."),
        new("TOW-06", EModul.Towary, "", "Stany vs minimum i stan optymalny, braki i nadwyżki",
            "Czego brakuje, czego jest za dużo? Stan wobec stanu minimalnego i optymalnego z kartoteki, rezerwacje, ilość zamówiona u dostawców, ilość dostępna — per magazyn, grupa, dostawca."),
        new("TOW-07", EModul.Towary, "", "Propozycja zamówienia i prognoza wyczerpania zapasu",
            "Co zamówić, ile i u kogo, żeby nie zabrakło i nie przepłacić? Za ile dni skończy się towar? Średnia sprzedaż dzienna, dni do wyczerpania, czas dostawy, zapas bezpieczeństwa i proponowana ilość.", Pulpit: true),
        new("TOW-08", EModul.Towary, "", "Marża per towar i sprzedaż poniżej kosztu",
            "Na których towarach zarabiamy, na których dokładamy? Przychód, koszt, marża i narzut per towar, pozycje sprzedane poniżej kosztu, marża planowana z cennika vs realizowana.", Pulpit: true),
        new DefinicjaRaportu("TOW-11", EModul.Towary, "", "Sprzedaż wg grup, cech, producentów i dostawców",
            "Jak sprzedają się linie produktowe opisane atrybutami kartoteki? Sprzedaż, marża, ilość i stan per grupa, cecha, producent, dostawca, rodzaj asortymentu, stawka VAT, PKWiU.")
            .TakzeW_(EModul.Dokumenty, "Sprzedaż"),
        new("TOW-19", EModul.Towary, "", "Audyt kartoteki towarów",
            "Co jest źle opisane i psuje raporty? Towary bez grupy, bez ceny, z ceną sprzedaży niższą od zakupu, bez kodu kreskowego, zdublowane, bez dostawcy, w koszu ze stanem, nigdy niesprzedane.", Pulpit: true),
        new("TOW-20", EModul.Towary, "", "Rejestr towarów z pełnymi atrybutami",
            "Lista kartoteki z grupą, cechami, ceną ewidencyjną i ceną z cennika, stanem, rezerwacjami, wartością, ostatnią sprzedażą i dostawą, dostawcą i producentem — do grupowania i eksportu."),

        // ===== KONTRAHENCI =====
        new("KH-01", EModul.Kontrahenci, "", "Ranking klientów i analiza ABC, koncentracja",
            "Kto nas utrzymuje? Jak bardzo zależymy od kilku klientów? Obrót, marża, liczba dokumentów, ostatni zakup, klasa ABC i udział top 5/10/20 klientów w obrocie (wskaźnik koncentracji).", Pulpit: true),
        new("KH-02", EModul.Kontrahenci, "", "Segmentacja RFM",
            "Którzy klienci są najcenniejsi, którzy zasypiają, których tracimy? Ocena świeżości, częstotliwości i wartości zakupów; segmenty: Mistrzowie, Lojalni, Obiecujący nowi, Wymagają uwagi, Zagrożeni, Uśpieni, Straceni.", Pulpit: true),
        new("KH-03", EModul.Kontrahenci, "", "Wartość klienta w czasie (trend)",
            "Który klient rośnie, który maleje? Obrót i marża per klient w miesiącach i kwartałach, zmiana wobec poprzedniego okresu i roku, ranking spadków."),
        new("KH-04", EModul.Kontrahenci, "", "Klienci utraceni i zagrożeni (churn)",
            "Kogo tracimy i kto przestał kupować? Klienci bez zakupu dłużej niż ich typowy rytm, z wartością utraconego obrotu, ostatnim zakupem i opiekunem — lista do kontaktu.", Pulpit: true),
        new("KH-07", EModul.Kontrahenci, "", "Marża i rabaty per klient (klienci nierentowni)",
            "Na których klientach zarabiamy, a którzy kosztują (niska marża, duże rabaty, korekty, zwroty, opóźnienia)? Obrót × marża % z podziałem na perły, dużych, ale tanich, oraz małych i drogich w obsłudze.", Pulpit: true),
        new DefinicjaRaportu("KH-08", EModul.Kontrahenci, "", "Sprzedaż wg grup, cech, regionów, branż i opiekunów",
            "Które segmenty klientów są najważniejsze? Obrót, marża, liczba klientów i średni obrót na klienta per grupa, cecha, województwo, kraj, branża, region, źródło pozyskania, istotność klienta, opiekun.")
            .TakzeW_(EModul.Dokumenty, "Sprzedaż"),
        new("KH-09", EModul.Kontrahenci, "", "Karta klienta 360°",
            "Wszystko o jednym kliencie na jednym ekranie — przed telefonem, przed negocjacją: dane i kontakt, obrót i marża 24 mies., segment RFM, ostatnie dokumenty, top asortyment, pozycje, których przestał kupować, należności i historia płatności.", Pulpit: true),
        new DefinicjaRaportu("KH-11", EModul.Kontrahenci, "", "Należności i limity kredytowe per klient",
            "Kto ile jest winien, kto przekracza limit, komu wstrzymać sprzedaż? Saldo, przeterminowane, najstarsza należność, limit kredytu kupieckiego i jego wykorzystanie, lista alarmowa przekroczeń.")
            .TakzeW_(EModul.Finanse),
        new DefinicjaRaportu("KH-12", EModul.Kontrahenci, "", "Terminowość płatności per klient (scoring)",
            "Kto płaci na czas, a kto zawsze się spóźnia? Średnie i maksymalne opóźnienie, % dokumentów po terminie, trend i rekomendowany termin płatności oraz limit.", Pulpit: true)
            .TakzeW_(EModul.Finanse),
        new DefinicjaRaportu("KH-13", EModul.Kontrahenci, "", "Dostawcy — ranking, korekty, zobowiązania",
            "U kogo kupujemy najwięcej i komu ile jesteśmy winni? Obrót zakupowy, udział i klasa ABC, korekty, liczba asortymentów z dostawcą podstawowym i otwarte zobowiązania per dostawca.")
            .TakzeW_(EModul.Dokumenty, "Zakupy"),
        new("KH-17", EModul.Kontrahenci, "", "Audyt kartoteki kontrahentów",
            "Co w kartotece psuje raporty? Firmy bez NIP, zdublowany NIP, brak e-maila, grupy lub opiekuna, nieaktywni z otwartymi należnościami, bez zakupów ponad 2 lata, błędne kody pocztowe i województwa.", Pulpit: true),
        new("KH-18", EModul.Kontrahenci, "", "Rejestr kontrahentów z pełnymi atrybutami",
            "Lista kartoteki z grupą, cechami, adresem, regionem, opiekunem, warunkami handlowymi, obrotem i marżą w okresie, saldem, ostatnim zakupem, istotnością i źródłem pozyskania — do grupowania i eksportu."),
    };

    /// <summary>Nazwa modułu na ekranie (stabilna w raportach i logach).</summary>
    public static string NazwaModulu(EModul m) => m switch
    {
        EModul.Pulpit => "Pulpit",
        EModul.Dokumenty => "Dokumenty",
        EModul.Towary => "Towary",
        EModul.Kontrahenci => "Kontrahenci",
        EModul.Finanse => "Finanse",
        _ => m.ToString(),
    };

    /// <summary>Raporty prezentowane w danym module, bez powtórzeń.</summary>
    public static IEnumerable<DefinicjaRaportu> DlaModulu(EModul m)
        => MiejscaModulu(m).Select(x => x.Raport).Distinct();

    /// <summary>Miejsca prezentacji raportów w danym module, najpierw miejsca główne.</summary>
    public static IEnumerable<MiejsceRaportu> MiejscaModulu(EModul m)
        => Wszystkie.SelectMany(r => r.Miejsca()).Where(x => x.Modul == m).OrderBy(x => x.Glowne ? 0 : 1);

    /// <summary>Raport o danym identyfikatorze (np. do otwarcia z pulpitu) lub null.</summary>
    public static DefinicjaRaportu? Znajdz(string id) => Wszystkie.FirstOrDefault(r => r.Id == id);

    /// <summary>
    /// Runs once, on first use of any static member of the class, including NazwaModulu, which
    /// never reads the list. The Wszystkie field initializer has already finished by then, so every
    /// Konfiguruj call below sees the complete list. The runtime runs this body a single time even
    /// if several threads touch the class at once. If any call throws, every later access to the
    /// class throws TypeInitializationException, so one failing setup call leaves menus, module
    /// pages and the dashboard without a catalog for the rest of the process.
    /// </summary>
    static KatalogRaportow()
    {
        // The setup calls run strictly in this order, one after another. Append new areas at the
        // end rather than inserting them, so the calls already here keep their relative order.
        BI.Dane.Raporty.Definicje.DefinicjeDokumenty.Konfiguruj();
        BI.Dane.Raporty.Definicje.DefinicjeTowary.Konfiguruj();
        BI.Dane.Raporty.Definicje.DefinicjeKontrahenci.Konfiguruj();
        BI.Dane.Raporty.Definicje.DefinicjeFinanse.Konfiguruj();
        BI.Dane.Raporty.Definicje.DefinicjePulpit.Konfiguruj();
        BI.Dane.Raporty.Definicje.PrognozaSprzedazy.Konfiguruj();
        BI.Dane.Raporty.Definicje.DefinicjeDostaw.Konfiguruj();
        BI.Dane.Raporty.Definicje.DefinicjeDostawcow.Konfiguruj();
        // This is the final setup step. Once it returns, later member calls never run these
        // methods again, so whatever they set up stays in place for the life of the application
        // domain.
        BI.Dane.Raporty.Definicje.DefinicjeZwrotow.Konfiguruj();
    }
}
