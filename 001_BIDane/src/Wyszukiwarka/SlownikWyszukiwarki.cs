using System.Collections.Generic;

namespace BI.Dane.Wyszukiwarka;

/// Słownik haseł i synonimów Wyszukiwarki.
/// Celowo bez logiki: same dane (łatwo rozszerzyć).
public static class SlownikWyszukiwarki
{
    /// Hasła wyszukiwarki: id raportu (np. "FIN-01", "PUL-01", "SPR-02") -> frazy, po których można go znaleźć.
    public static readonly IReadOnlyDictionary<string, string> Hasla = new Dictionary<string, string>
    {
        // Ogólne
        ["PUL-01"] = "pulpit, dashboard, kokpit, podsumowanie, przegląd, wskaźniki, kpi, dziś, dzisiaj, " +
                     "wyniki firmy, jak idzie firma, sytuacja firmy",

        // Sprzedaż
        ["SPR-01"] = "obroty, obrót, przychód, przychody, utarg, sprzedaż miesięczna, sprzedaż dzienna, " +
                     "sprzedaż roczna, dynamika, wzrost, spadek, trend, rok do roku, porównanie okresów, " +
                     "historia sprzedaży, wykres sprzedaży",
        ["SPR-02"] = "faktury, paragony, paragon, fs, pa, fv, detal, hurt, kategoria dokumentu, " +
                     "rodzaj dokumentu, typ dokumentu, kanał sprzedaży, korekty",
        ["SPR-03"] = "oddział, oddziały, sklep, sklepy, filia, filie, punkt sprzedaży, lokalizacja, magazyny, " +
                     "porównanie sklepów, średni koszyk",
        ["SPR-04"] = "sprzedawca, sprzedawcy, handlowiec, handlowcy, pracownik, pracownicy, przedstawiciel, " +
                     "operator, użytkownik, wystawiający, prowizja, premia, ranking pracowników, wyniki handlowców, " +
                     "kto sprzedaje, nowi klienci",
        ["SPR-05"] = "zysk, zarobek, dochód, zarabiamy, rentowność, narzut, koszt zakupu, koszt własny, " +
                     "zyskowność, opłacalność, na czym zarabiamy",
        ["SPR-06"] = "upust, upusty, zniżka, zniżki, promocja, promocje, obniżka, utracona marża, poziom cen, " +
                     "cennik, ile oddajemy",
        ["SPR-12"] = "lista faktur, lista paragonów, lista dokumentów, rejestr sprzedaży, faktury sprzedaży, " +
                     "wykaz faktur, eksport faktur, excel, dokumenty sprzedaży, forma płatności",
        ["SPR-13"] = "prognoza, prognozowanie, przewidywanie, plan sprzedaży, budżet, sezonowość, sezon, " +
                     "przyszłość, ile sprzedamy, zapotrzebowanie, zatowarowanie, forecast",

        // Zakupy
        ["ZAK-01"] = "zakupy, zakup, dostawcy, dostawca, faktury zakupu, fz, kupujemy, hurtownie, zaopatrzenie, " +
                     "koszty zakupu, pareto dostawców",
        ["ZAK-02"] = "ceny zakupu, cena zakupu, historia cen, zmiana ceny, podwyżki, podrożało, inflacja dostaw, " +
                     "po ile kupujemy, cena u dostawcy, najtańszy dostawca, rozpiętość cen, " +
                     "cena w czasie, historia cen towaru, historia ceny, po ile kupowaliśmy, " +
                     "jak zmieniała się cena, wykres ceny, trend ceny, " +
                     "historia cen grupy towarów, ceny grupy w czasie, " +
                     "ceny towarów z cechą, historia cen asortymentu",
        ["ZAK-05"] = "lista faktur zakupu, rejestr zakupów, faktury kosztowe, fz, kfz, zd, termin płatności, " +
                     "do zapłaty, faktury od dostawców",
        ["ZAK-06"] = "zd a fz, zamówienie a faktura, różnica ceny, inna cena niż zamówiona, dostawca zmienił cenę, " +
                     "kontrola faktur zakupu, porównanie zamówienia z fakturą, zafakturowano drożej, " +
                     "nieprawidłowości, realizacja zd, rozbieżności",

        // Zamówienia
        ["ZAM-01"] = "zamówienia, zk, zamówienia klientów, zamówienia w toku, niezrealizowane, realizacja, " +
                     "opóźnione zamówienia, rezerwacje, portfel zamówień, czas realizacji",
        ["ZAM-04"] = "lista zamówień, zk, zd, zamówienia do dostawców, zamówienia od klientów, status zamówienia, " +
                     "wykaz zamówień",
        ["ZAM-05"] = "zk a fs, zamówienie klienta a faktura, różnica ceny, inna cena niż w zamówieniu, " +
                     "kontrola faktur sprzedaży, porównanie zamówienia z fakturą, sprzedano taniej, rabat przy " +
                     "fakturze, realizacja zk, rozbieżności",

        // Magazyn
        ["MAG-01"] = "ruch magazynowy, pz, wz, pw, rw, mm, iw, przyjęcia, wydania, przesunięcia, " +
                     "dokumenty magazynowe, magazynier, obroty magazynowe",
        ["MAG-02"] = "wz, wydania bez faktury, niezafakturowane, do zafakturowania, zapomniane faktury, " +
                     "wydany towar, brak faktury, fakturowanie",
        ["MAG-06"] = "pz, przyjęcia bez faktury, brak faktury zakupu, niezafakturowane dostawy, dostawa bez faktury, " +
                     "upomnieć się o fakturę",
        ["MAG-07"] = "wartość magazynu w czasie, historia magazynu, trend magazynu, " +
                     "zamrożony kapitał, kapitał w magazynie, koniec miesiąca, magazyn miesięcznie, " +
                     "wartość zapasu w czasie, jak zmienia się magazyn, remanent miesięczny, " +
                     "magazyn na koniec miesiąca, power bi magazyn",

        // Dostawy i partie
        ["DST-01"] = "kod dostawy, kody dostaw, dostawa, dostawy, partia, partie, numer partii, import, " +
                     "importowany towar, towar z importu, wnt, kontener, ile sprzedano z dostawy, " +
                     "ile zostało z dostawy, co się stało z dostawą, rozchód dostawy, produkcja, " +
                     "produkcja własna, pw, wyroby gotowe, wyprodukowane, ile sprzedaliśmy z produkcji, " +
                     "fifo, powiązanie przyjęcia ze sprzedażą, śledzenie partii, traceability, opis dostawy",
        ["DST-02"] = "sprzedaż z dostawy, z której dostawy, komu sprzedaliśmy dostawę, komu sprzedano partię, " +
                     "reklamacja partii, wycofanie partii, kod dostawy na fakturze, sprzedaż wg kodu dostawy, " +
                     "marża na dostawie, marża partii, wiek towaru przy sprzedaży, sprzedaż wg partii",
        ["DST-03"] = "dostawca podstawowy, dostawca z kartoteki, dostawca asortymentu, od kogo kupujemy, " +
                     "kto dostarcza, inny dostawca, zakupy poza dostawcą, zakupy u innego dostawcy, " +
                     "dostawca inny niż w kartotece, asortyment bez dostawcy, kartoteka dostawcy, " +
                     "dostawcy towaru, zgodność z kartoteką, dostawca podstawowy a faktyczny, " +
                     "kto naprawdę dostarcza, zamiennik dostawcy, dostawca zastępczy",
        ["DST-04"] = "cena deklarowana, cena u dostawcy, cena z kartoteki, cena zakupu z kartoteki, " +
                     "cena przyjęcia, cena dostawy, czy kupujemy po cenach z kartoteki, " +
                     "drożej niż w kartotece, taniej niż w kartotece, przepłacamy, różnica ceny zakupu, " +
                     "cena umowna, cennik dostawcy, porównanie cen zakupu z kartoteką, " +
                     "zapłacono więcej, dostawca fakturuje drożej, cena deklarowana a cena przyjęcia",

        // Zwroty i reklamacje
        ["ZWR-01"] = "zwroty, zwrot, korekty, korekta faktury, kfs, zw, zwroty towaru, przyczyny zwrotów, " +
                     "przyczyna korekty, reklamacje, reklamacja, wskaźnik zwrotów, ile zwracają, odstąpienie od umowy, " +
                     "zwroty w czasie, uszkodzony towar",
        ["ZWR-02"] = "najczęściej zwracane towary, zwracane towary, towary zwracane, co klienci zwracają, " +
                     "zwroty towarów, wadliwe towary, reklamowane towary, jakość towaru, ranking zwrotów, towar wraca",
        ["ZWR-03"] = "klienci zwracający, kto zwraca, klienci którzy zwracają, najwięcej zwrotów, " +
                     "zwroty klientów, zwroty per klient, klient zwraca towar, problematyczni klienci, " +
                     "reklamujący klienci",
        ["ZWR-04"] = "zwroty wg dostaw, wadliwa partia, wadliwa dostawa, zwroty z dostawy, " +
                     "reklamacja u dostawcy, zwroty kod dostawy, która dostawa wraca, partia do reklamacji, " +
                     "jakość dostawcy",

        // Finanse
        ["FIN-01"] = "należności, dłużnicy, dłużnik, długi, dług, zaległości, zaległe, windykacja, " +
                     "niezapłacone faktury, kto nie zapłacił, kto nie płaci, kto nam wisi, " +
                     "przeterminowane, po terminie, aging, wiekowanie, struktura wiekowa, monitoring płatności, " +
                     "ściąganie należności",
        ["FIN-02"] = "zobowiązania, płatności, do zapłaty, co zapłacić, kalendarz płatności, harmonogram, " +
                     "przelewy, faktury do zapłaty, płynność, cash flow, przepływy, wydatki, termin płatności",
        ["FIN-03"] = "terminowość, dso, spóźnienia, opóźnienia, kto się spóźnia, płatnicy, scoring, " +
                     "rotacja należności, średni czas zapłaty, cykl należności",

        // Towary
        ["TOW-01"] = "ranking towarów, najlepiej sprzedające się, bestsellery, hity, abc, pareto, 80/20, " +
                     "najpopularniejsze, top towary, najważniejsze produkty, sprzedaż i stan, " +
                     "sprzedaż ze stanem magazynowym, ile sprzedaliśmy i ile zostało",
        ["TOW-03"] = "rotacja, rotacja zapasów, dni zapasu, obrót zapasem, zapas, na ile starczy, " +
                     "pokrycie zapasu, szybkość sprzedaży",
        ["TOW-04"] = "martwy zapas, leżaki, zalegający towar, nierotujący, niesprzedawalny, " +
                     "zamrożone pieniądze, nie sprzedaje się, stary towar, wolno rotujący, wyprzedaż",
        ["TOW-05"] = "wartość magazynu, stan magazynu, stany magazynowe, remanent, inwentaryzacja, ile wart magazyn, " +
                     "zapas, towar na stanie, wycena magazynu, stan na dzień, remanent na dzień dowolny, " +
                     "wartość magazynu na dzień, magazyn wstecz, ile było na magazynie, stan magazynu wstecz",
        ["TOW-06"] = "braki, brakuje, stany minimalne, stan minimalny, minimum, maksimum, nadwyżki, " +
                     "za dużo towaru, uzupełnić, stany, dostępność",
        ["TOW-07"] = "co zamówić, ile zamówić, zamówienie do dostawcy, propozycja zamówienia, zatowarowanie, " +
                     "uzupełnienie, kiedy zabraknie, wyczerpanie zapasu, prognoza, zaopatrzenie, zapas bezpieczeństwa",
        ["TOW-08"] = "marża towaru, zysk na towarze, sprzedaż poniżej kosztu, strata, dopłacamy, " +
                     "poniżej ceny zakupu, nierentowne towary, opłacalność produktów",
        ["TOW-11"] = "grupy towarowe, kategorie, cechy, producenci, marki, linie produktowe, asortyment, " +
                     "stawka vat, rodzaj asortymentu, pkwiu, sprzedaż i stan, " +
                     "stan magazynowy ze sprzedażą, sprzedaż ze stanem, stan obok sprzedaży, " +
                     "zestawienie sprzedaży a stan magazynowy",
        ["TOW-19"] = "audyt, porządki, błędy w kartotece, czyszczenie danych, kody kreskowe, ean, brak ceny, " +
                     "duplikaty, jakość danych, kartoteka towarów",
        ["TOW-20"] = "lista towarów, kartoteka, cennik, ceny, stany, eksport towarów, wykaz asortymentu, excel, " +
                     "kody kreskowe, ean",

        // Klienci
        ["KH-01"] = "ranking klientów, najlepsi klienci, najwięksi klienci, top klienci, kto kupuje najwięcej, " +
                    "abc, koncentracja, zależność od klientów, kluczowi klienci, vip",
        ["KH-02"] = "rfm, segmentacja, segmenty, lojalność, lojalni klienci, mistrzowie, uśpieni, wartość klienta, " +
                    "grupy klientów, marketing, mailing, kampania",
        ["KH-03"] = "trend klienta, rosnący klienci, malejący klienci, spadki, wzrosty, historia zakupów klienta, " +
                    "dynamika klientów, kto kupuje mniej",
        ["KH-04"] = "churn, utraceni klienci, straceni, zagrożeni, odeszli, przestali kupować, nie kupuje, odchodzą, " +
                    "powrót klientów, reaktywacja, do kontaktu",
        ["KH-07"] = "nierentowni klienci, zysk na kliencie, marża klienta, rabaty klientów, opłacalność klientów, " +
                    "drodzy w obsłudze, perły, zwroty, korekty",
        ["KH-08"] = "grupy klientów, branże, regiony, województwa, kraje, opiekunowie, źródło pozyskania, segmenty, " +
                    "geografia, mapa sprzedaży, istotność klienta",
        ["KH-09"] = "karta klienta, informacje o kliencie, historia klienta, wszystko o kliencie, profil klienta, 360, " +
                    "przed telefonem, przed negocjacją, kontakt, szczegóły klienta",
        ["KH-11"] = "limit kredytowy, kredyt kupiecki, przekroczony limit, wstrzymać sprzedaż, blokada, dłużnicy, " +
                    "należności klienta, saldo klienta, lista alarmowa",
        ["KH-12"] = "scoring, terminowość klientów, kto płaci na czas, kto się spóźnia, opóźnienia płatności, " +
                    "wiarygodność, ocena płatnicza, termin płatności, rekomendowany limit",
        ["KH-13"] = "dostawcy, ranking dostawców, ceny dostawców, podwyżki, terminowość dostaw, zobowiązania wobec " +
                    "dostawców, ocena dostawców",
        ["KH-17"] = "audyt, porządki, błędy w kartotece, brak nip, duplikaty, brak e-mail, kody pocztowe, jakość danych, " +
                    "kartoteka kontrahentów, nieaktywni",
        ["KH-18"] = "lista kontrahentów, lista klientów, kartoteka, baza klientów, adresy, e-maile, telefony, " +
                    "eksport klientów, wykaz kontrahentów, excel, mailing",
    };

    /// Synonimy biznesowe dokładane do zapytań.
    public static readonly IReadOnlyDictionary<string, string> Synonimy = new Dictionary<string, string>
    {
        ["zysk"] = "marża rentowność",
        ["zarobek"] = "marża",
        ["dochód"] = "marża",
        ["zyskowność"] = "marża rentowność",
        ["opłacalność"] = "marża rentowność",

        ["obrót"] = "sprzedaż",
        ["przychód"] = "sprzedaż",
        ["utarg"] = "sprzedaż",

        ["dłużnik"] = "należności",
        ["dług"] = "należności",
        ["zaległość"] = "należności przeterminowane",
        ["windykacja"] = "należności",

        ["klient"] = "kontrahent",
        ["odbiorca"] = "klient kontrahent",
        ["nabywca"] = "klient kontrahent",
        ["kontrahent"] = "klient",

        ["sprzedawca"] = "handlowiec",
        ["pracownik"] = "handlowiec użytkownik",
        ["przedstawiciel"] = "handlowiec",
        ["operator"] = "użytkownik",

        ["produkt"] = "towar",
        ["artykuł"] = "towar",
        ["asortyment"] = "towar",

        ["zapas"] = "magazyn stan",
        ["stan"] = "magazyn zapas",
        ["sklep"] = "magazyn oddział",
        ["filia"] = "magazyn oddział",

        ["upust"] = "rabat",
        ["zniżka"] = "rabat",
        ["promocja"] = "rabat",

        ["fv"] = "faktura",
        ["fs"] = "faktura",
        ["pa"] = "paragon",

        ["hurtownia"] = "dostawca",
        ["podwyżka"] = "ceny",
        ["spóźnienie"] = "opóźnienie terminowość",
        ["opóźnienie"] = "terminowość",

        ["przewidywanie"] = "prognoza",
        ["bestseller"] = "ranking",
        ["top"] = "ranking",
        ["najlepszy"] = "ranking",
        ["najwięcej"] = "ranking",
    };

    /// Słowa pomijane podczas analizy zapytania (nie niosą znaczenia biznesowego).
    internal static readonly HashSet<string> Pomijane = new()
    {
        "a", "i", "o", "u", "w", "z", "we", "ze", "na", "do", "od", "po", "za",
        "dla", "przy", "pod", "nad", "oraz", "lub", "albo", "czy", "jak", "jaki",
        "jaka", "jakie", "jakich", "kto", "co", "czego", "czym", "ile", "gdzie",
        "kiedy", "ktory", "ktora", "ktore", "ktorzy", "ktorych", "ktorym",
        "mi", "mnie", "nam", "nas", "my", "ja", "sie", "jest", "sa", "byl", "byla",
        "byly", "mam", "mamy", "ma", "maja", "nie", "tak", "to", "ten", "ta", "te",
        "tego", "tej", "tym", "moj", "moje", "moi", "nasz", "nasze", "naszych",
        "nasi", "raport", "raporty", "raportu", "zestawienie", "zestawienia",
        "pokaz", "chce", "potrzebuje", "szukam", "prosze", "wszystkie", "wszystko",
        "juz", "jeszcze", "bardzo", "tylko", "per", "wg", "vs",
    };
}
