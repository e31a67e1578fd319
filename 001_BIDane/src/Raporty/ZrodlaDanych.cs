/*
 * Describes report data sources as SQL text assembled while the types initialize. ZrodloDanych
 * carries a base query from FROM to WHERE with {joins}, {okres} and {filtry} markers, plus an
 * ordered list of named optional joins and the aliases each one reads. It also holds the date
 * columns a period applies to and flags for period and correction handling. SqlWspolne supplies
 * shared fragments, and Zrodla chains them through extension methods into one static source per
 * report family. Static readonly fields initialize in textual order, so a field built from another
 * must be declared after it.
 */
using System.Collections.Generic;

namespace BI.Dane.Raporty;
/// <summary>
/// Builder for one source: each configuring method changes this instance and returns it, so a
/// definition is a single expression chain. The sources in Zrodla are single static instances, so
/// any later change to their lists is seen by every user of that field.
/// </summary>
public class ZrodloDanych
{
    /// <summary>Identyfikator źródła.</summary>
    public string Id { get; set; }

    /// <summary>Z jakiego źródła czytać.</summary>
    public string Sql { get; set; }

    /// <summary>Dołączane podzapytania (klient, towar). Kolejność = kolejność dołączania.</summary>
    public List<KeyValuePair<string, string>> Joiny { get; set; }

    /// <summary>Na jakie joiny powołuje się dane wyrażenie, np. "netto" → ["konf"].</summary>
    public Dictionary<string, string[]> Zaleznosci { get; set; }

    /// <summary>Kolumna daty wystawienia.</summary>
    public string KolumnaDatyWyst { get; set; }

    /// <summary>Kolumna daty operacji magazynowej (wydania / przyjęcia).</summary>
    public string KolumnaDatyMag { get; set; }

    /// <summary>
    /// True from the constructor; BezOkresu clears it. Each source in Zrodla that calls BezOkresu
    /// (Stany, StanyNaDzien, Towary, Kontrahenci, Rozrachunki) has no {okres} marker in its SQL.
    /// </summary>
    public bool MaOkres { get; set; }

    /// <summary>Warunek wyłączający korekty.</summary>
    public string SqlBezKorekt { get; set; }

    /// <summary>
    /// MaOkres starts true and both collections start empty; the date columns and SqlBezKorekt stay
    /// null until Daty or BezKorekt sets them.
    /// </summary>
    public ZrodloDanych(string id, string sql) { Id = id; Sql = sql; MaOkres = true; Joiny = new List<KeyValuePair<string, string>>(); Zaleznosci = new Dictionary<string, string[]>(); }

    /// <summary>
    /// Registers a join fragment under alias, with wymaga naming aliases the fragment reads; e.g.
    /// JoinyKontrahenta registers "woj" with "ak" because woj joins on ak.Wojewodztwo_Id.
    /// </summary>
    public ZrodloDanych Join(string alias, string sql, params string[] wymaga)
    {
        // Appended, not keyed, so the list keeps call order and a repeated alias adds a second
        // entry.
        Joiny.Add(new KeyValuePair<string, string>(alias, sql));
        // Only non-empty dependency lists are stored, so a join given no wymaga has no Zaleznosci
        // entry; a repeated alias with dependencies overwrites the earlier array.
        if (wymaga != null && wymaga.Length > 0) Zaleznosci[alias] = wymaga;
        return this;
    }

    /// <summary>
    /// Either column may be null; Zamowienia, DokMagazynowe, Splaty and Zwroty among others pass
    /// null for the warehouse date.
    /// </summary>
    public ZrodloDanych Daty(string wyst, string mag) { KolumnaDatyWyst = wyst; KolumnaDatyMag = mag; return this; }
    public ZrodloDanych BezOkresu() { MaOkres = false; return this; }

    /// <summary>
    /// Set by OkresWPodzapytaniu. In StanyRotacja and KontrahenciZObrotem the {okres} marker sits
    /// inside a grouped subquery where alias d exists, while the outer query has no d, and the date
    /// columns given to Daty refer to that inner d.
    /// </summary>
    public bool OkresTylkoWPodzapytaniu { get; set; }

    public ZrodloDanych OkresWPodzapytaniu() { OkresTylkoWPodzapytaniu = true; return this; }
    /// <summary>
    /// Stores a condition that leaves out corrections; Sprzedaz and DostawySprzedaz pass x.korekta
    /// = 0, valid because their base SQL defines x through FromPozycjiHandlowych or FromPozycji.
    /// </summary>
    public ZrodloDanych BezKorekt(string warunek) { SqlBezKorekt = warunek; return this; }
}

/// <summary>
/// Stałe SQL-owe wyrażenia wspólne dla źródeł i kolumn.
/// </summary>
public static class SqlWspolne
{
    /// <summary>Kurs dokumentu przeliczony na jedną jednostkę waluty.</summary>
    public const string Kurs = "ISNULL(kw.Kurs / NULLIF(kw.LiczbaJednostek, 0), 1)";

    /// <summary>Dołączenie kursu dokumentu (alias kw).</summary>
    public const string JoinKurs = "LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu kw ON kw.Id = d.Dokument_KursWalutyDokumentu_Id";

    /// <summary>Warunek dokumentu sprzedaży.</summary>
    public const string WarunekSprzedazy = "d.KlasaDokumentu IN ('DokumentDS', 'DokumentKDS') AND st.Uniewazniony = 0 AND st.Przejsciowy = 0 " +
                                           "AND ISNULL(d.DokumentHandlowy_ZastepujeInnyDokumentHandlowy, 0) = 0 " +
                                           "AND ISNULL(d.DokumentHandlowy_SprzedazZaliczkowa, 1) <> 2";

    /// <summary>Warunek dokumentu zakupu.</summary>
    public const string WarunekZakupu = "d.KlasaDokumentu IN ('DokumentDZ', 'DokumentKDZ') AND st.Uniewazniony = 0 AND st.Przejsciowy = 0 " +
                                        "AND ISNULL(d.DokumentHandlowy_SprzedazZaliczkowa, 1) <> 2";

    /// <summary>Data wydania / wystawienia dokumentu, a gdy jej brak — data wprowadzenia.</summary>
    public const string DataZakupu = "ISNULL(d.DataWydaniaWystawienia, d.DataWprowadzenia)";

    /// <summary>
    /// Pozycje dokumentów przeliczone kursem dokumentu, przy korekcie wartości różnicowe pozycji.
    /// </summary>
    // Dokument dołączony jako d, status jako st.
    public const string FromPozycjiHandlowych =
        "\nFROM ModelDanychContainer.Dokumenty d\n" +
        "JOIN ModelDanychContainer.StatusyDokumentow st ON st.Id = d.StatusDokumentuId\n" +
        "JOIN ModelDanychContainer.PozycjeDokumentu p ON p.Dokument_Id = d.Id\n" +
        "LEFT JOIN ModelDanychContainer.PozycjeDokumentu_PozycjaKorekty pk ON pk.Id = p.Id\n" +
        "LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu kw ON kw.Id = d.Dokument_KursWalutyDokumentu_Id\n" +
        "LEFT JOIN ModelDanychContainer.RodzajeAsortymentu ra ON ra.Id = p.RodzajAsortymentuId\n" +
        "LEFT JOIN ModelDanychContainer.Asortymenty t ON t.Id = p.AsortymentAktualnyId\n" +
        "CROSS APPLY (SELECT ISNULL(kw.Kurs / NULLIF(kw.LiczbaJednostek, 0), 1) AS kurs, " +
        "CASE WHEN d.SposobKorygowania IS NULL THEN 0 ELSE 1 END AS korekta) x\n" +
        "CROSS APPLY (SELECT\n" +
        "    CASE WHEN x.korekta = 0 THEN p.IloscWJednostceBazowej ELSE ISNULL(pk.IloscRoznicaWJednostceBazowej, 0) END AS ilosc,\n" +
        "    ROUND(CASE WHEN x.korekta = 0 THEN p.Wartosc_NettoPoRabacie ELSE ISNULL(pk.WartoscRoznica_NettoPoRabacie, 0) END * x.kurs, 2) AS netto,\n" +
        "    ROUND(CASE WHEN x.korekta = 0 THEN p.Wartosc_BruttoPoRabacie ELSE ISNULL(pk.WartoscRoznica_BruttoPoRabacie, 0) END * x.kurs, 2) AS brutto,\n" +
        "    ROUND(CASE WHEN x.korekta = 0 THEN p.Wartosc_VatPoRabacie ELSE ISNULL(pk.WartoscRoznica_VatPoRabacie, 0) END * x.kurs, 2) AS vat,\n" +
        "    ROUND(CASE WHEN x.korekta = 0 THEN p.Wartosc_NettoPrzedRabatem ELSE ISNULL(pk.WartoscRoznica_NettoPrzedRabatem, 0) END * x.kurs, 2) AS przed_rabatem,\n" +
        "    CASE WHEN x.korekta = 1 THEN ISNULL(pk.KosztDlaMarzyRoznica, 0)\n" +
        "         WHEN d.SkutekMagazynowy = 3 OR p.KosztDlaMarzy <> 0 OR ISNULL(ra.StanyMagazynowe, 0) = 0 THEN p.KosztDlaMarzy\n" +
        "         ELSE ISNULL(p.KosztEwidencyjny, 0) END AS koszt,\n" +
        "    CASE WHEN x.korekta = 0 AND d.SkutekMagazynowy <> 3 AND p.KosztDlaMarzy = 0 AND ra.StanyMagazynowe = 1 THEN 1 ELSE 0 END AS szac,\n" +
        "    ISNULL(p.Cena_RabatProcent, 0) * 100 AS rabat_proc) w";

    /// <summary>Pozycje jednego dokumentu liczone jak w raportach, z asortymentem z historii, jednostką i stawką VAT.</summary>
    public const string SkadPozycji = FromPozycjiHandlowych + "\n" +
        "LEFT JOIN ModelDanychContainer.AsortymentyHistoria ah ON ah.Id = p.AsortymentWybranyId\n" +
        "LEFT JOIN ModelDanychContainer.JednostkiMiar jm ON jm.Id = p.JednostkaMiaryId\n" +
        "LEFT JOIN ModelDanychContainer.StawkiVat vp ON vp.Id = p.StawkaVatId";

    /// <summary>Nazwa skrócona oraz pełna nazwa kontrahenta.</summary>
    public const string NazwaKontrahenta = "k.NazwaSkrocona";
    /// <summary>
    /// Company name first, then the trimmed first and last name of the person, then the short name.
    /// NULLIF turns empty text into NULL so COALESCE moves on: with no company row and both name
    /// parts NULL, LTRIM(RTRIM(' ')) gives '', which becomes NULL, so k.NazwaSkrocona is used.
    /// Needs aliases k, kf and ko, which JoinyKontrahenta provides.
    /// </summary>
    public const string NazwaPelnaKontrahenta = "COALESCE(NULLIF(kf.Nazwa, ''), NULLIF(LTRIM(RTRIM(ISNULL(ko.Imie, '') + ' ' + ISNULL(ko.Nazwisko, ''))), ''), k.NazwaSkrocona)";

    /// <summary>Klucz osoby wystawiającej — WystawilaOsobaId, a gdy go brak, OdebralaOsobaId.</summary>
    public const string KluczWystawiajacego = "COALESCE(d.WystawilaOsobaId, d.OdebralaOsobaId)";

    /// <summary>
    /// Nazwa użytkownika wystawiającego, a gdy jej brak — imię i nazwisko osoby.
    /// </summary>
    public const string NazwaWystawiajacego = "COALESCE(u.Nazwa, NULLIF(LTRIM(RTRIM(ISNULL(uo.Imie, '') + ' ' + ISNULL(uo.Nazwisko, ''))), ''))";

    /// <summary>Procent marży liczony z pozycji — NULL, gdy netto wyszło zerowe.</summary>
    public const string MarzaProcPozycji = "((w.netto - w.koszt) / NULLIF(w.netto, 0) * 100)";

    /// <summary>
    /// Tabela powiązań dokumentów (realizacji).
    /// </summary>
    public const string TabelaRealizacji = "ModelDanychContainer.DokumentDokument";

    /// <summary>
    /// Pozycje harmonogramów rozrachunków z rozrachunkiem, podtypem, walutą i kursem (alias rk).
    /// </summary>
    public const string FromRat =
        "\nFROM ModelDanychContainer.PozycjeHarmonogramowRozrachunkow h\n" +
        "JOIN ModelDanychContainer.Rozrachunki r ON r.Id = h.Rozrachunek_Id\n" +
        "JOIN ModelDanychContainer.PodtypyRozrachunkow pt ON pt.Id = r.Podtyp_Id\n" +
        "JOIN ModelDanychContainer.Waluty rw ON rw.Id = r.Waluta_Id\n" +
        "LEFT JOIN ModelDanychContainer.Dokumenty rd ON rd.Id = r.Dokument_Id\n" +
        "LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu rkd ON rkd.Id = rd.Dokument_KursWalutyDokumentu_Id\n" +
        "LEFT JOIN ModelDanychContainer.TabelaKursowWalutPozycje rtk ON rtk.Id = r.TabelaKursowWalutPozycjaId\n" +
        "CROSS APPLY (SELECT CASE WHEN rw.KartotekaWalut_Id IS NOT NULL THEN 1.0\n" +
        "                         ELSE COALESCE(rkd.Kurs / NULLIF(rkd.LiczbaJednostek, 0), rtk.Kurs / NULLIF(rtk.LiczbaJednostek, 0), 1.0) END AS kurs) rk";

    /// <summary>
    /// Złączenia raty (h) z rozrachunkiem, podtypem, walutą i kursem rozrachunku.
    /// </summary>
    private const string ZlaczeniaRaty =
        "\nJOIN ModelDanychContainer.Rozrachunki r ON r.Id = h.Rozrachunek_Id\n" +
        "JOIN ModelDanychContainer.PodtypyRozrachunkow pt ON pt.Id = r.Podtyp_Id\n" +
        "JOIN ModelDanychContainer.Waluty rw ON rw.Id = r.Waluta_Id\n" +
        "LEFT JOIN ModelDanychContainer.Dokumenty rd ON rd.Id = r.Dokument_Id\n" +
        "LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu rkd ON rkd.Id = rd.Dokument_KursWalutyDokumentu_Id\n" +
        "LEFT JOIN ModelDanychContainer.TabelaKursowWalutPozycje rtk ON rtk.Id = r.TabelaKursowWalutPozycjaId\n" +
        "CROSS APPLY (SELECT CASE WHEN rw.KartotekaWalut_Id IS NOT NULL THEN 1.0\n" +
        "                         ELSE COALESCE(rkd.Kurs / NULLIF(rkd.LiczbaJednostek, 0), rtk.Kurs / NULLIF(rtk.LiczbaJednostek, 0), 1.0) END AS kurs) rk";

    /// <summary>
    /// One row per settlement position paid against a receivable installment: payer, installment,
    /// due date, settlement date, amount converted with rk.kurs and rounded to 2 places, and
    /// opoznienie as days from due date to settlement (due on the 10th, settled on the 15th gives
    /// 5; settled on the 8th gives −2). The installment must have a payment of RodzajPlatnosci 3 or
    /// fall due after the source document date. NOT EXISTS drops a position when another position
    /// in the same settlement belongs to a settlement with an older document date, so only the
    /// oldest document date per settlement remains, ties included.
    /// </summary>
    public const string SqlSplat =
        "SELECT r.Podmiot_Id AS podmiot, h.Id AS rata, h.TerminPlatnosci AS termin, l.DataRozliczenia AS data_splaty,\n" +
        "              ROUND(pr.Kwota * rk.kurs, 2) AS kwota, DATEDIFF(day, h.TerminPlatnosci, l.DataRozliczenia) AS opoznienie, r.Id AS rozrachunek, pr.Rozliczenie_Id AS rozliczenie\n" +
        "         FROM ModelDanychContainer.PozycjeRozliczen pr\n" +
        "         JOIN ModelDanychContainer.Rozliczenia l ON l.Id = pr.Rozliczenie_Id\n" +
        "         JOIN ModelDanychContainer.SesjeRozliczeniowe se ON se.Id = l.Sesja_Id\n" +
        "         JOIN ModelDanychContainer.PozycjeHarmonogramowRozrachunkow h ON h.Id = pr.PozycjaHarmonogramuRozrachunku_Id\n" +
        ZlaczeniaRaty + "\n" +
        "         WHERE r.Typ = 1 AND pt.Rodzaj = 1 AND pt.MagazynWalut = 0 AND pt.RodzajRK = 0 AND r.Zrodlo <> 7\n" +
        "           AND se.Status = 0 AND se.Typ = 0 AND ISNULL(l.RodzajRozliczenia, 0) <> 2 AND h.TerminPlatnosci IS NOT NULL\n" +
        "           AND (EXISTS (SELECT 1 FROM ModelDanychContainer.PlatnosciDokumentow pd WHERE pd.PozycjaHarmonogramuRozrachunku_Id = h.Id AND pd.RodzajPlatnosci = 3)\n" +
        "                OR CONVERT(date, h.TerminPlatnosci) > CONVERT(date, r.DataDokumentuZrodlowego))\n" +
        "           AND NOT EXISTS (SELECT 1 FROM ModelDanychContainer.PozycjeRozliczen p2\n" +
        "                           JOIN ModelDanychContainer.PozycjeHarmonogramowRozrachunkow h2 ON h2.Id = p2.PozycjaHarmonogramuRozrachunku_Id\n" +
        "                           JOIN ModelDanychContainer.Rozrachunki r2 ON r2.Id = h2.Rozrachunek_Id\n" +
        "                           WHERE p2.Rozliczenie_Id = pr.Rozliczenie_Id AND p2.Id <> pr.Id\n" +
        "                             AND CONVERT(date, r2.DataDokumentuZrodlowego) < CONVERT(date, r.DataDokumentuZrodlowego))";

    /// <summary>Średnie opóźnienie płatności w dniach, ważone kwotą, ze spłat z ostatnich 365 dni.</summary>
    public static string OpoznieniePlatnosci(string kolumnaKh)
    {
        // Averages delay weighted by paid amount per payer over settlements dated within 365 days
        // before @dzis, exposed as opl.sr_opoznienie and joined on kolumnaKh. Example: 100 paid 10
        // days late and 300 paid 2 days early give (1000 − 600) / 400 = 1 day. NULLIF yields NULL
        // when the amounts sum to zero, and a payer with no settlements in the window gets NULL
        // from the LEFT JOIN. The query must supply @dzis, and kolumnaKh must be in scope where
        // the join is placed.
        return "LEFT JOIN (SELECT sp.podmiot, SUM(sp.opoznienie * sp.kwota) / NULLIF(SUM(sp.kwota), 0) AS sr_opoznienie\n" +
               "       FROM (" + SqlSplat + ") sp WHERE sp.data_splaty >= DATEADD(day, -365, @dzis) GROUP BY sp.podmiot) opl ON opl.podmiot = " + kolumnaKh;
    }

    /// <summary>
    /// Pozostała do rozliczenia kwota dokumentu (ze znakiem według typu rozrachunku) oraz termin płatności —
    /// najwcześniejszy z nierozliczonych rat, a gdy takich brak, najwcześniejszy w ogóle.
    /// </summary>
    public static string RozrachunekDokumentu(int typDodatni)
    {
        // pozostalo sums KwotaNierozliczona over all installments of every settlement of document
        // d, positive for r.Typ equal to typDodatni and negated otherwise: with typDodatni 1, an
        // open 500 on a type-1 settlement and 200 on a type-2 one give 300. termin is the earliest
        // due date among open installments; with none open the inner MIN is NULL and ISNULL falls
        // back to the earliest due date overall. OUTER APPLY keeps documents without settlements,
        // both values NULL. Requires alias d; SprzedazNaglowki passes 1, ZakupNaglowki 2.
        return "OUTER APPLY (SELECT SUM(CASE WHEN r.Typ = " + typDodatni + " THEN h.KwotaNierozliczona ELSE -h.KwotaNierozliczona END) AS pozostalo,\n" +
               "                   ISNULL(MIN(CASE WHEN h.KwotaNierozliczona <> 0 THEN h.TerminPlatnosci END), MIN(h.TerminPlatnosci)) AS termin\n" +
               "       FROM ModelDanychContainer.Rozrachunki r JOIN ModelDanychContainer.PozycjeHarmonogramowRozrachunkow h ON h.Rozrachunek_Id = r.Id\n" +
               "       WHERE r.Dokument_Id = d.Id) roz";
    }

    /// <summary>Wyrażenie okresu — początek okresu danej granulacji, zawsze jako data.</summary>
    public static string Okres(EGranulacja g, string kolumnaDaty)
    {
        // kolumnaDaty is pasted into the expression as given, so it may be any SQL date expression
        // valid where the result is used.
        switch (g)
        {
            // Going through date and back to datetime drops the time, so every row of one day
            // groups under midnight.
            case EGranulacja.Dzien:     return "CONVERT(datetime, CONVERT(date, " + kolumnaDaty + "))";
            // Always steps back to Monday whatever @@DATEFIRST is, since (weekday + @@DATEFIRST −
            // 2) % 7 counts days since Monday. With DATEFIRST 7 a Wednesday has weekday 4, giving
            // (4 + 7 − 2) % 7 = 2 days back; with DATEFIRST 1 a Monday has weekday 1, giving 0.
            case EGranulacja.Tydzien:   return "DATEADD(day, -((DATEPART(weekday, " + kolumnaDaty + ") + @@DATEFIRST - 2) % 7), CONVERT(datetime, CONVERT(date, " + kolumnaDaty + ")))";
            // DATEDIFF counts whole months from day 0 and DATEADD adds them back to day 0, giving
            // the first day of the month at midnight, e.g. any time on the 17th becomes the 1st.
            case EGranulacja.Miesiac:   return "DATEADD(month, DATEDIFF(month, 0, " + kolumnaDaty + "), 0)";
            // Same pattern by quarters: any date in the quarter's second or third month maps to
            // midnight on the first day of its first month.
            case EGranulacja.Kwartal:   return "DATEADD(quarter, DATEDIFF(quarter, 0, " + kolumnaDaty + "), 0)";
            // Same pattern by years, giving January 1st at midnight.
            case EGranulacja.Rok:       return "DATEADD(year, DATEDIFF(year, 0, " + kolumnaDaty + "), 0)";
            // Any other granulation groups by the raw column value with no truncation.
            default:                    return kolumnaDaty;
        }
    }
}

/// <summary>
/// Źródła danych raportów: SQL od FROM do WHERE z markerami {joins}, {okres} i {filtry} oraz złączenia,
/// o które proszą miary, wymiary, filtry i kolumny rejestrów (<c>Wymaga</c>).
/// </summary>
public static class Zrodla
{
    // ---- części wspólne ----

    /// <summary>Początek <see cref="SqlWspolne.FromPozycjiHandlowych"/> do x (kurs, korekta) włącznie — bez wartości w,
    /// które źródło liczy po swojemu.</summary>
    private static readonly string FromPozycji = SqlWspolne.FromPozycjiHandlowych.Substring(0,
        SqlWspolne.FromPozycjiHandlowych.IndexOf("\nCROSS APPLY (SELECT\n", System.StringComparison.Ordinal));

    /// <summary>Kontrahenci bez przedstawicieli firm, pracowników i urzędów (jak w wyborze klienta karty).</summary>
    private const string WarunekKontrahenta =
        "k.Podtyp IN (3, 7) AND ISNULL(k.Jednorazowy, 0) = 0\n" +
        "  AND (k.Podtyp = 7 OR NOT EXISTS (SELECT 1 FROM ModelDanychContainer.Przedstawiciele prz JOIN ModelDanychContainer.Osoby po ON po.Id = prz.Osoba_Id WHERE po.Podmiot_Id = k.Id)\n" +
        "       OR EXISTS (SELECT 1 FROM ModelDanychContainer.Dokumenty dx WHERE dx.PodmiotId = k.Id))";

    /// <summary>Cena jednostkowa partii pa (cp.cena): ostatni koszt zakupu (pierwotny albo korekta) po kursie
    /// plus koszty dodatkowe, na jednostkę.</summary>
    private const string CenaPartii =
        "LEFT JOIN ModelDanychContainer.Przyjecia pp ON pp.Id = pa.Przyjecie_Id\n" +
        "OUTER APPLY (SELECT TOP 1 kz1.Wartosc, kz1.Kurs, kz1.Ilosc FROM ModelDanychContainer.KosztyZakupu kz1\n" +
        "             WHERE kz1.Id = pp.KosztPierwotny_Id OR kz1.PrzyjecieDlaKtoregoKorekta_Id = pp.Id ORDER BY kz1.Lp DESC) kz\n" +
        "OUTER APPLY (SELECT SUM(kx.Wartosc * kx.Kurs) AS wartosc FROM ModelDanychContainer.KosztyDodatkowe kx WHERE kx.Przyjecie_Id = pp.Id) kdod\n" +
        "CROSS APPLY (SELECT (kz.Wartosc * kz.Kurs + ISNULL(kdod.wartosc, 0)) / NULLIF(kz.Ilosc, 0) AS cena) cp";

    /// <summary>Rezerwacje (rozchody bez wydania) na asortyment × magazyn.</summary>
    private const string Rezerwacje =
        "SELECT pr.Asortyment_Id AS aso_id, pr.Magazyn_Id AS mag_id, SUM(ro.Ilosc) AS rez\n" +
        "  FROM ModelDanychContainer.Rozchody ro JOIN ModelDanychContainer.Przychody pr ON pr.Id = ro.PrzychodZrodlowy_Id\n" +
        "  WHERE ro.Wydanie_Id IS NULL GROUP BY pr.Asortyment_Id, pr.Magazyn_Id";

    /// <summary>Ilość pozycji zamówienia zrealizowana dokumentami realizującymi (alias zr).</summary>
    private static string Zrealizowano(string zam, string poz) =>
        "OUTER APPLY (SELECT SUM(pr2.IloscWJednostceBazowej) AS ilosc FROM " + SqlWspolne.TabelaRealizacji + " dr\n" +
        "             JOIN ModelDanychContainer.PozycjeDokumentu pr2 ON pr2.Dokument_Id = dr.DokumentyRealizujace_Id\n" +
        "             WHERE dr.DokumentyRealizowane_Id = " + zam + ".Id AND pr2.AsortymentAktualnyId = " + poz + ".AsortymentAktualnyId) zr";

    /// <summary>Pozostałe do dostarczenia ilości otwartych zamówień do dostawców (ZD) na asortyment × magazyn.</summary>
    private static readonly string WDrodze =
        "SELECT pz.AsortymentAktualnyId AS aso_id, dz.MagazynId AS mag_id,\n" +
        "       SUM(CASE WHEN pz.IloscWJednostceBazowej > ISNULL(zr.ilosc, 0) THEN pz.IloscWJednostceBazowej - ISNULL(zr.ilosc, 0) ELSE 0 END) AS ilosc\n" +
        "  FROM ModelDanychContainer.Dokumenty dz\n" +
        "  JOIN ModelDanychContainer.StatusyDokumentow sz ON sz.Id = dz.StatusDokumentuId\n" +
        "  JOIN ModelDanychContainer.PozycjeDokumentu pz ON pz.Dokument_Id = dz.Id\n" +
        "  " + Zrealizowano("dz", "pz") + "\n" +
        "  WHERE dz.KlasaDokumentu = 'DokumentZD' AND sz.Uniewazniony = 0 AND sz.Zamkniety = 0\n" +
        "  GROUP BY pz.AsortymentAktualnyId, dz.MagazynId";

    /// <summary>
    /// Stan partii na asortyment × magazyn: przychody minus wydania sprzed daty <paramref name="doDaty"/>
    /// (wyłącznie; null = wszystko do dziś), wartość = pozostało × cena partii zaokrąglona na partii.
    /// </summary>
    private static string StanNaDzien(string? doDaty)
    {
        // Null means no receipt filter; otherwise only receipts dated strictly before doDaty
        // count. doDaty is pasted in as SQL, so callers pass an expression such as DATEADD(day, 1,
        // {p:dzien}) to include that day. WHERE 1 = 1 lets the filter start with AND in both
        // cases.
        string przychody = doDaty == null ? "" : " AND pr.Data < " + doDaty;
        // Issues count only when the issuing document's DataWprowadzenia is before doDaty, so
        // receipts are cut by pr.Data and issues by the issuing document's entry date.
        string wydania = doDaty == null ? "" :
            " AND EXISTS (SELECT 1 FROM ModelDanychContainer.PozycjeDokumentu pw JOIN ModelDanychContainer.Dokumenty dw ON dw.Id = pw.Dokument_Id" +
            " WHERE pw.Id = ro.Wydanie_Id AND dw.DataWprowadzenia < " + doDaty + ")";
        // The inner query groups receipts by product, warehouse and batch: pozostalo is received
        // minus issued, data the first receipt date. The outer query sums per product × warehouse,
        // and wartosc rounds each batch's remainder × cp.cena before summing. dostawy counts
        // batches with stock left, najstarsza is the oldest such batch, ostatnia_dostawa the
        // latest batch even if used up. Example: batch A with 6 left at 2.505 gives 15.03 and
        // batch B with 0 left adds nothing, so wartosc is 15.03 and dostawy 1. Rozchody with
        // Wydanie_Id NULL are not subtracted here; Rezerwacje handles them.
        return "SELECT pn.aso_id, pn.mag_id, SUM(pn.pozostalo) AS stan, SUM(ROUND(pn.pozostalo * cp.cena, 2)) AS wartosc,\n" +
               "       SUM(CASE WHEN pn.pozostalo > 0 THEN 1 ELSE 0 END) AS dostawy, MIN(CASE WHEN pn.pozostalo > 0 THEN pn.data END) AS najstarsza,\n" +
               "       MAX(pn.data) AS ostatnia_dostawa\n" +
               "  FROM (SELECT pr.Asortyment_Id AS aso_id, pr.Magazyn_Id AS mag_id, pr.Partia_Id AS partia, MIN(pr.Data) AS data,\n" +
               "               SUM(pr.Ilosc - ISNULL(wy.ilosc, 0)) AS pozostalo\n" +
               "          FROM ModelDanychContainer.Przychody pr\n" +
               "          OUTER APPLY (SELECT SUM(ro.Ilosc) AS ilosc FROM ModelDanychContainer.Rozchody ro\n" +
               "                       WHERE ro.PrzychodZrodlowy_Id = pr.Id AND ro.Wydanie_Id IS NOT NULL" + wydania + ") wy\n" +
               "          WHERE 1 = 1" + przychody + "\n" +
               "          GROUP BY pr.Asortyment_Id, pr.Magazyn_Id, pr.Partia_Id) pn\n" +
               "  LEFT JOIN ModelDanychContainer.Partie pa ON pa.Id = pn.partia\n" +
               CenaPartii + "\n" +
               "  GROUP BY pn.aso_id, pn.mag_id";
    }

    /// <summary>
    /// Ruchy partii <paramref name="partia"/>: przychody (0 przyjęcie, 5 zwrot od klienta, 7 MM przyjęcie) i wydania
    /// (1 sprzedaż — także WZ powiązana z fakturą, wtedy z jej pozycją; 2 WZ, 3 RW, 4 inne wydanie, 6 MM wydanie) z dokumentem,
    /// ilością bez znaku i netto sprzedaży albo zwrotu.
    /// </summary>
    private static string RuchyPartii(string partia) =>
        "SELECT pr.Data AS data, CASE WHEN pr.Zwrot_Id IS NOT NULL THEN 5 WHEN dp.KlasaDokumentu = 'DokumentMMP' THEN 7 ELSE 0 END AS rodzaj,\n" +
        "       dp.NumerWewnetrzny_PelnaSygnatura AS numer, dp.PodmiotId AS kontrahent_id, pr.Magazyn_Id AS magazyn_id, pr.Ilosc AS il, pr.Id AS ruch_id,\n" +
        "       CASE WHEN pr.Zwrot_Id IS NOT NULL THEN -ROUND(ABS(ISNULL(pkp.WartoscRoznica_NettoPoRabacie, 0)) * pr.Ilosc / NULLIF(ABS(pkp.IloscRoznicaWJednostceBazowej), 0) * " +
        SqlWspolne.Kurs.Replace("kw.", "kwp.") + ", 2) END AS netto, dp.Id AS dok_id\n" +
        "  FROM ModelDanychContainer.Przychody pr\n" +
        "  LEFT JOIN ModelDanychContainer.PozycjeDokumentu pdp ON pdp.Id = COALESCE(pr.Zwrot_Id, pr.PozycjaDokumentu_Id)\n" +
        "  LEFT JOIN ModelDanychContainer.PozycjeDokumentu_PozycjaKorekty pkp ON pkp.Id = pdp.Id\n" +
        "  LEFT JOIN ModelDanychContainer.Dokumenty dp ON dp.Id = pdp.Dokument_Id\n" +
        "  LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu kwp ON kwp.Id = dp.Dokument_KursWalutyDokumentu_Id\n" +
        "  WHERE pr.Partia_Id = " + partia + "\n" +
        "UNION ALL\n" +
        "SELECT COALESCE(dsp.DataWprowadzenia, dw.DataWprowadzenia), CASE WHEN ps.Id IS NOT NULL THEN 1 WHEN dw.KlasaDokumentu = 'DokumentWZ' THEN 2 WHEN dw.KlasaDokumentu = 'DokumentRW' THEN 3\n" +
        "            WHEN dw.KlasaDokumentu = 'DokumentMMW' THEN 6 ELSE 4 END,\n" +
        "       COALESCE(dsp.NumerWewnetrzny_PelnaSygnatura, dw.NumerWewnetrzny_PelnaSygnatura), COALESCE(dsp.PodmiotId, dw.PodmiotId), pr.Magazyn_Id, ro.Ilosc, pr.Id,\n" +
        "       ROUND(ps.Wartosc_NettoPoRabacie * ro.Ilosc / NULLIF(ps.IloscWJednostceBazowej, 0) * " + SqlWspolne.Kurs.Replace("kw.", "kww.") + ", 2), COALESCE(dsp.Id, dw.Id)\n" +
        "  FROM ModelDanychContainer.Rozchody ro\n" +
        "  JOIN ModelDanychContainer.Przychody pr ON pr.Id = ro.PrzychodZrodlowy_Id\n" +
        "  LEFT JOIN ModelDanychContainer.PozycjeDokumentu pw ON pw.Id = ro.Wydanie_Id\n" +
        "  LEFT JOIN ModelDanychContainer.Dokumenty dw ON dw.Id = pw.Dokument_Id\n" +
        "  OUTER APPLY (SELECT TOP 1 pf1.Id FROM " + SqlWspolne.TabelaRealizacji + " drf\n" +
        "               JOIN ModelDanychContainer.Dokumenty df1 ON df1.Id = drf.DokumentyRealizowane_Id AND drf.DokumentyRealizujace_Id = dw.Id\n" +
        "                                                      OR df1.Id = drf.DokumentyRealizujace_Id AND drf.DokumentyRealizowane_Id = dw.Id\n" +
        "               JOIN ModelDanychContainer.PozycjeDokumentu pf1 ON pf1.Dokument_Id = df1.Id AND pf1.AsortymentAktualnyId = pw.AsortymentAktualnyId\n" +
        "               WHERE df1.KlasaDokumentu = 'DokumentDS' AND dw.KlasaDokumentu = 'DokumentWZ' ORDER BY pf1.Id) pf\n" +
        "  LEFT JOIN ModelDanychContainer.PozycjeDokumentu ps ON ps.Id = CASE WHEN dw.KlasaDokumentu = 'DokumentDS' THEN pw.Id ELSE pf.Id END\n" +
        "  LEFT JOIN ModelDanychContainer.Dokumenty dsp ON dsp.Id = ps.Dokument_Id\n" +
        "  LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu kww ON kww.Id = dsp.Dokument_KursWalutyDokumentu_Id\n" +
        "  WHERE pr.Partia_Id = " + partia + " AND ro.Wydanie_Id IS NOT NULL";

    /// <summary>Otwarte raty rozrachunków typu <paramref name="typ"/> na kontrahenta: saldo i po terminie (PLN).</summary>
    private static string SaldoRozrachunkow(int typ, string alias, string kolumnaKh) =>
        "LEFT JOIN (SELECT r.Podmiot_Id AS podmiot, SUM(ROUND(h.KwotaNierozliczona * rk.kurs, 2)) AS saldo,\n" +
        "                  SUM(CASE WHEN h.TerminPlatnosci < @dzis THEN ROUND(h.KwotaNierozliczona * rk.kurs, 2) ELSE 0 END) AS po_terminie" +
        SqlWspolne.FromRat + "\n" +
        "       WHERE r.Typ = " + typ + " AND pt.Rodzaj = 1 AND pt.MagazynWalut = 0 AND pt.RodzajRK = 0 AND h.KwotaNierozliczona <> 0\n" +
        "       GROUP BY r.Podmiot_Id) " + alias + " ON " + alias + ".podmiot = " + kolumnaKh;

    /// <summary>Pierwsza (MIN) albo ostatnia (MAX) data sprzedaży kontrahentowi w całej bazie.</summary>
    private static string DataSprzedazyKlienta(string alias, string funkcja, string kolumna, string kolumnaKh) =>
        "LEFT JOIN (SELECT d.PodmiotId AS podmiot, " + funkcja + "(d.DataWprowadzenia) AS " + kolumna + "\n" +
        "       FROM ModelDanychContainer.Dokumenty d JOIN ModelDanychContainer.StatusyDokumentow st ON st.Id = d.StatusDokumentuId\n" +
        "       WHERE " + SqlWspolne.WarunekSprzedazy + " GROUP BY d.PodmiotId) " + alias + " ON " + alias + ".podmiot = " + kolumnaKh;

    /// <summary>Nazwy ze słownika połączone przecinkami (alias.lista).</summary>
    private static string Lista(string alias, string tabelaLaczaca, string kolumnaKlucza, string kolumnaSlownika, string tabelaSlownika, string klucz) =>
        "OUTER APPLY (SELECT STUFF((SELECT ', ' + sl.Nazwa FROM ModelDanychContainer." + tabelaLaczaca + " l JOIN ModelDanychContainer." + tabelaSlownika +
        " sl ON sl.Id = l." + kolumnaSlownika + " WHERE l." + kolumnaKlucza + " = " + klucz +
        " ORDER BY sl.Nazwa FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, '') AS lista) " + alias;

    /// <summary>Ostatnia i pierwsza sprzedaż asortymentu w całej bazie (ls).</summary>
    private static string OstatniaSprzedaz(string kolumnaAso) =>
        "LEFT JOIN (SELECT p.AsortymentAktualnyId AS aso_id, MAX(d.DataWprowadzenia) AS ostatnia, MIN(d.DataWprowadzenia) AS pierwsza\n" +
        "       FROM ModelDanychContainer.Dokumenty d JOIN ModelDanychContainer.StatusyDokumentow st ON st.Id = d.StatusDokumentuId\n" +
        "       JOIN ModelDanychContainer.PozycjeDokumentu p ON p.Dokument_Id = d.Id\n" +
        "       WHERE " + SqlWspolne.WarunekSprzedazy + " AND d.SposobKorygowania IS NULL GROUP BY p.AsortymentAktualnyId) ls ON ls.aso_id = " + kolumnaAso;

    // ---- wspólne listy złączeń ----

    /// <summary>Złączenia dokumentu <paramref name="dok"/>: magazyn, oddział, kategoria, wystawił, operator, forma płatności, waluta, poziom cen.</summary>
    private static ZrodloDanych JoinyDokumentu(this ZrodloDanych z, string dok = "d") => z
        .Join("m", "LEFT JOIN ModelDanychContainer.Magazyny m ON m.Id = " + dok + ".MagazynId")
        .Join("mdo", "LEFT JOIN ModelDanychContainer.Magazyny mdo ON mdo.Id = " + dok + ".DokumentMMW_MagazynDocelowyId")
        .Join("odd", "LEFT JOIN ModelDanychContainer.JednostkiOrganizacyjne odd ON odd.Id = " + dok + ".MiejsceWprowadzeniaId")
        .Join("kat", "LEFT JOIN ModelDanychContainer.KategorieDokumentow kat ON kat.Id = " + dok + ".KategoriaDokumentuId")
        .Join("u", "LEFT JOIN ModelDanychContainer.Osoby uo ON uo.Id = " + SqlWspolne.KluczWystawiajacego.Replace("d.", dok + ".") + "\n" +
                   "OUTER APPLY (SELECT TOP 1 u1.Nazwa FROM ModelDanychContainer.Uzytkownicy u1 WHERE u1.Osoba_Id = uo.Id ORDER BY u1.IsInRecycleBin, u1.Id) u")
        .Join("ne", "LEFT JOIN ModelDanychContainer.MetadaneRekordow ne ON ne.Dokument_Id = " + dok + ".Id")
        .Join("fp", "LEFT JOIN ModelDanychContainer.FormyPlatnosci fp ON fp.Id = " + dok + ".FormaPlatnosciId")
        .Join("wal", "LEFT JOIN ModelDanychContainer.Waluty wal ON wal.Id = " + dok + ".Dokument_Waluta_Id")
        .Join("pc", "LEFT JOIN ModelDanychContainer.PoziomyCen pc ON pc.Id = " + dok + ".PoziomCenId");

    /// <summary>Złączenia kontrahenta k (po <paramref name="kolumnaKh"/>; null = k jest już w podstawie źródła) i jego atrybutów.</summary>
    private static ZrodloDanych JoinyKontrahenta(this ZrodloDanych z, string? kolumnaKh)
    {
        // Given kolumnaKh, k is joined on it with no dependencies; with null, the base SQL must
        // already expose k, as in Kontrahenci, Rozrachunki and Splaty. The LEFT JOIN keeps rows
        // whose contractor is missing.
        if (kolumnaKh != null) z.Join("k", "LEFT JOIN ModelDanychContainer.Podmioty k ON k.Id = " + kolumnaKh);
        // Each attribute join below declares "k" in Zaleznosci, except woj and pan, which declare
        // "ak" because the ak fragment also defines aka. ko takes the person with the lowest Id
        // and only when k.Typ = 1; gk, bra and em each take one row through TOP 1 (groups and
        // industries by name, contacts of Rodzaj_Id 3 with Podstawowy first). ckh and op are plain
        // LEFT JOINs, so a contractor with several features or caretakers repeats the row once per
        // match.
        return z
            .Join("kf", "LEFT JOIN ModelDanychContainer.Firmy kf ON kf.Firma_Podmiot_Id = k.Id", "k")
            .Join("ko", "LEFT JOIN ModelDanychContainer.Osoby ko ON ko.Podmiot_Id = k.Id AND k.Typ = 1 AND ko.Id = (SELECT MIN(o2.Id) FROM ModelDanychContainer.Osoby o2 WHERE o2.Podmiot_Id = k.Id)", "k")
            .Join("ak", "LEFT JOIN ModelDanychContainer.Adresy_AdresPodmiotu ap ON ap.PodmiotAdresuPodstawowego_Id = k.Id\n" +
                        "LEFT JOIN ModelDanychContainer.Adresy aka ON aka.Id = ap.Id\n" +
                        "LEFT JOIN ModelDanychContainer.AdresySzczegoly ak ON ak.Adres_Id = ap.Id", "k")
            .Join("woj", "LEFT JOIN ModelDanychContainer.Wojewodztwa woj ON woj.Id = ak.Wojewodztwo_Id", "ak")
            .Join("pan", "LEFT JOIN ModelDanychContainer.Panstwa pan ON pan.Id = aka.Panstwo_Id", "ak")
            .Join("gk", "OUTER APPLY (SELECT TOP 1 g.Id, g.Nazwa FROM ModelDanychContainer.PodmiotGrupa pg JOIN ModelDanychContainer.Grupy g ON g.Id = pg.Grupy_Id\n" +
                        "             WHERE pg.Podmioty_Id = k.Id ORDER BY g.Nazwa, g.Id) gk", "k")
            .Join("ckh", "LEFT JOIN ModelDanychContainer.CechaPodmiot ckp ON ckp.Podmioty_Id = k.Id\n" +
                         "LEFT JOIN ModelDanychContainer.Cechy ckh ON ckh.Id = ckp.Cechy_Id", "k")
            .Join("op", "LEFT JOIN ModelDanychContainer.OpiekunowiePodmiotu opp ON opp.PodmiotOpiekunaPodstawowego_Id = k.Id\n" +
                        "LEFT JOIN ModelDanychContainer.Uzytkownicy op ON op.Id = opp.UzytkownikId", "k")
            .Join("bra", "OUTER APPLY (SELECT TOP 1 b.Id, b.Nazwa FROM ModelDanychContainer.BranzaPodmiot bp JOIN ModelDanychContainer.Branze b ON b.Id = bp.Branze_Id\n" +
                         "             WHERE bp.Podmioty_Id = k.Id ORDER BY b.Nazwa, b.Id) bra", "k")
            .Join("reg", "LEFT JOIN ModelDanychContainer.Regiony reg ON reg.Id = k.Podmiot_Region_Id", "k")
            .Join("zpo", "LEFT JOIN ModelDanychContainer.ZrodlaPozyskania zpo ON zpo.Id = k.Podmiot_ZrodloPozyskania_Id", "k")
            .Join("ist", "LEFT JOIN ModelDanychContainer.IstotnosciKlienta ist ON ist.Id = k.Podmiot_IstotnoscKlienta_Id", "k")
            .Join("em", "OUTER APPLY (SELECT TOP 1 kt.Wartosc FROM ModelDanychContainer.Kontakty kt WHERE kt.Podmiot_Id = k.Id AND kt.Rodzaj_Id = 3 ORDER BY kt.Podstawowy DESC, kt.Id) em", "k");
    }

    /// <summary>Złączenia asortymentu t (przy pozycjach także ah i vp z pozycji p).</summary>
    private static ZrodloDanych JoinyTowaru(this ZrodloDanych z, bool pozycje)
    {
        // ah and vp read p.AsortymentWybranyId and p.StawkaVatId, so pozycje is true only for
        // sources whose base SQL has position alias p. The stock sources and Towary pass false,
        // and so does DostawyRozchod.
        if (pozycje)
            z.Join("ah", "LEFT JOIN ModelDanychContainer.AsortymentyHistoria ah ON ah.Id = p.AsortymentWybranyId")
             .Join("vp", "LEFT JOIN ModelDanychContainer.StawkiVat vp ON vp.Id = p.StawkaVatId");
        // These joins read t and register no dependency, so every caller's base SQL must define t.
        // prod takes one producer (Rola bit 1) by name, then Id. dost joins through its own helper
        // alias dsx, so wdd, which reads dsx, depends on dost rather than on t. c takes one price
        // row, lowest PoziomCen_Id first. ctw is a plain LEFT JOIN, so a product with several
        // features yields one row per feature.
        return z
            .Join("gt", "LEFT JOIN ModelDanychContainer.GrupyAsortymentu gt ON gt.Id = t.Grupa_Id")
            .Join("ctw", "LEFT JOIN ModelDanychContainer.CechyAsortymentuAsortyment cta ON cta.Asortymenty_Id = t.Id\n" +
                         "LEFT JOIN ModelDanychContainer.CechyAsortymentu ctw ON ctw.Id = cta.Cechy_Id")
            .Join("prod", "OUTER APPLY (SELECT TOP 1 pr1.Id, pr1.NazwaSkrocona FROM ModelDanychContainer.DaneAsortymentuDlaPodmiotow dap\n" +
                          "             JOIN ModelDanychContainer.Podmioty pr1 ON pr1.Id = dap.Podmiot_Id\n" +
                          "             WHERE dap.Asortyment_Id = t.Id AND (dap.Rola & 1) = 1 ORDER BY pr1.NazwaSkrocona, pr1.Id) prod")
            .Join("dost", "LEFT JOIN ModelDanychContainer.DaneAsortymentuDlaPodmiotow dsx ON dsx.AsortymentDlaKtoregoDostawcaPodstawowy_Id = t.Id\n" +
                          "LEFT JOIN ModelDanychContainer.Podmioty dost ON dost.Id = dsx.Podmiot_Id")
            .Join("wdd", "LEFT JOIN ModelDanychContainer.Waluty wdd ON wdd.Id = dsx.Waluta_Id", "dost")
            .Join("vat", "LEFT JOIN ModelDanychContainer.StawkiVat vat ON vat.Id = t.StawkaVatSprzedaz_Id")
            .Join("c", "OUTER APPLY (SELECT TOP 1 ce.CenaNetto, ce.CenaBrutto, ce.CenaKalkulacyjna FROM ModelDanychContainer.CenyAsortymentu ce\n" +
                       "             WHERE ce.Asortyment_Id = t.Id ORDER BY ce.PoziomCen_Id, ce.Id) c");
    }

    // ---- złączenia funkcji dostaw ----

    /// <summary>LEFT JOIN faktury zakupu (alias <paramref name="fz"/>), którą zrealizowano przyjęcie <paramref name="dok"/> (PZ).</summary>
    public static string JoinFakturyZakupu(string dok, string fz) =>
        "LEFT JOIN ModelDanychContainer.Dokumenty " + fz + " ON " + fz + ".Id = (SELECT MIN(f.Id) FROM " + SqlWspolne.TabelaRealizacji + " dr\n" +
        "       JOIN ModelDanychContainer.Dokumenty f ON f.Id = dr.DokumentyRealizujace_Id AND dr.DokumentyRealizowane_Id = " + dok + ".Id\n" +
        "                                       OR f.Id = dr.DokumentyRealizowane_Id AND dr.DokumentyRealizujace_Id = " + dok + ".Id\n" +
        "       WHERE f.KlasaDokumentu = 'DokumentDZ')";

    /// <summary>Rodzaj przyjęcia (klucze DefinicjeDostaw.RodzajePrzyjecia): 1 PZ do FZ, 2 PZ bez faktury, 3 PW, 5 inne.</summary>
    public static string RodzajPrzyjecia(string dok, string fz) =>
        "CASE WHEN " + dok + ".KlasaDokumentu = 'DokumentPW' THEN 3 WHEN " + dok + ".KlasaDokumentu <> 'DokumentPZ' THEN 5 " +
        "WHEN " + fz + ".Id IS NOT NULL THEN 1 ELSE 2 END";

    /// <summary>Rodzaj transakcji dostawy (TransakcjeHandlowe.Id) — z faktury, a bez niej z PZ; dla PW brak.</summary>
    public static string TransakcjaDostawy(string dok, string fz) =>
        "CASE WHEN " + dok + ".KlasaDokumentu = 'DokumentPW' THEN NULL ELSE COALESCE(" + fz + ".TransakcjaHandlowaId, " + dok + ".TransakcjaHandlowaId) END";

    /// <summary>Wszystkie ruchy partii @partia (kolumny: data, rodzaj, numer, kontrahent_id, magazyn_id, il, ruch_id, netto, dok_id).</summary>
    public static readonly string SqlRuchyPartiiDrazenie = RuchyPartii("@partia");

    // ---- dokumenty handlowe ----

    /// <summary>Pozycje sprzedaży (FS, PA i ich korekty) — SPR, TOW-01/08/11, KH.</summary>
    public static readonly ZrodloDanych Sprzedaz = new ZrodloDanych("sprzedaz",
            SqlWspolne.FromPozycjiHandlowych + "\n{joins}\nWHERE " + SqlWspolne.WarunekSprzedazy + "{okres}{filtry}")
        .JoinyDokumentu().JoinyKontrahenta("d.PodmiotId").JoinyTowaru(true)
        .Join("opl", SqlWspolne.OpoznieniePlatnosci("d.PodmiotId"))
        .Join("pierw", DataSprzedazyKlienta("pierw", "MIN", "pierwszy", "d.PodmiotId"))
        .Daty("d.DataWprowadzenia", "ISNULL(d.DataSprzedazy, d.DataWprowadzenia)").BezKorekt("x.korekta = 0");

    /// <summary>Nagłówki dokumentów sprzedaży — SPR-12.</summary>
    public static readonly ZrodloDanych SprzedazNaglowki = new ZrodloDanych("sprzedaz_nag",
            "FROM ModelDanychContainer.Dokumenty d\n" +
            "JOIN ModelDanychContainer.StatusyDokumentow st ON st.Id = d.StatusDokumentuId\n" +
            SqlWspolne.JoinKurs + "\n" +
            "CROSS APPLY (SELECT " + SqlWspolne.Kurs + " AS kurs) x\n" +
            "{joins}\nWHERE " + SqlWspolne.WarunekSprzedazy + "{okres}{filtry}")
        .JoinyDokumentu().JoinyKontrahenta("d.PodmiotId")
        .Join("ao", "LEFT JOIN ModelDanychContainer.Podmioty ao ON ao.Id = d.OdbiorcaId")
        .Join("dk", "LEFT JOIN ModelDanychContainer.Dokumenty dk ON dk.Id = d.DokumentKorygowanyId")
        .Join("roz", SqlWspolne.RozrachunekDokumentu(1))
        .Join("kosz", "LEFT JOIN (SELECT d.Id AS dok, SUM(w.koszt) AS koszt, SUM(CASE WHEN ra.Symbol = 'OZ' THEN w.netto ELSE 0 END) AS opakowania, SUM(w.szac) AS szac" +
                      SqlWspolne.FromPozycjiHandlowych + "\n       GROUP BY d.Id) kosz ON kosz.dok = d.Id")
        .Daty("d.DataWprowadzenia", "ISNULL(d.DataSprzedazy, d.DataWprowadzenia)");

    /// <summary>Pozycje zakupu (FZ, RR i ich korekty) — ZAK-01, ZAK-02, KH-13.</summary>
    public static readonly ZrodloDanych Zakup = new ZrodloDanych("zakup",
            SqlWspolne.FromPozycjiHandlowych + "\n{joins}\nWHERE " + SqlWspolne.WarunekZakupu + "{okres}{filtry}")
        .JoinyDokumentu().JoinyKontrahenta("d.PodmiotId").JoinyTowaru(true)
        .Join("tg", "OUTER APPLY (SELECT COUNT(*) AS n FROM ModelDanychContainer.DaneAsortymentuDlaPodmiotow dt\n" +
                    "             WHERE dt.Podmiot_Id = d.PodmiotId AND dt.AsortymentDlaKtoregoDostawcaPodstawowy_Id IS NOT NULL) tg")
        .Join("zob", SaldoRozrachunkow(2, "zob", "d.PodmiotId"))
        .Daty(SqlWspolne.DataZakupu, "d.DataWprowadzenia");

    /// <summary>Nagłówki dokumentów zakupu i zamówień do dostawców — ZAK-05.</summary>
    public static readonly ZrodloDanych ZakupNaglowki = new ZrodloDanych("zakup_nag",
            "FROM ModelDanychContainer.Dokumenty d\n" +
            "JOIN ModelDanychContainer.StatusyDokumentow st ON st.Id = d.StatusDokumentuId\n" +
            SqlWspolne.JoinKurs + "\n" +
            "CROSS APPLY (SELECT " + SqlWspolne.Kurs + " AS kurs) x\n" +
            "{joins}\nWHERE (" + SqlWspolne.WarunekZakupu + " OR d.KlasaDokumentu = 'DokumentZD' AND st.Uniewazniony = 0){okres}{filtry}")
        .JoinyDokumentu().JoinyKontrahenta("d.PodmiotId")
        .Join("dk", "LEFT JOIN ModelDanychContainer.Dokumenty dk ON dk.Id = d.DokumentKorygowanyId")
        .Join("roz", SqlWspolne.RozrachunekDokumentu(2))
        .Daty(SqlWspolne.DataZakupu, "d.DataWprowadzenia");

    /// <summary>Zamówienia od klientów (ZK) i do dostawców (ZD) ze statusem realizacji — ZAM-01, ZAM-04.</summary>
    public static readonly ZrodloDanych Zamowienia = new ZrodloDanych("zam",
            "FROM ModelDanychContainer.Dokumenty d\n" +
            "JOIN ModelDanychContainer.StatusyDokumentow st ON st.Id = d.StatusDokumentuId\n" +
            SqlWspolne.JoinKurs + "\n" +
            "CROSS APPLY (SELECT " + SqlWspolne.Kurs + " AS kurs) x\n" +
            "OUTER APPLY (SELECT MIN(h.DataWprowadzenia) AS pierwsza, COUNT(*) AS n FROM " + SqlWspolne.TabelaRealizacji + " dr\n" +
            "             JOIN ModelDanychContainer.Dokumenty h ON h.Id = dr.DokumentyRealizujace_Id\n" +
            "             JOIN ModelDanychContainer.StatusyDokumentow hs ON hs.Id = h.StatusDokumentuId\n" +
            "             WHERE dr.DokumentyRealizowane_Id = d.Id AND hs.Uniewazniony = 0) zreal\n" +
            "CROSS APPLY (SELECT CASE WHEN st.Uniewazniony = 1 THEN 5 WHEN st.Zamkniety = 1 THEN 4 WHEN zreal.n > 0 THEN 3\n" +
            "                         WHEN d.SkutekMagazynowy = 2 THEN 2 ELSE 1 END AS status,\n" +
            "                    ROUND(d.Wartosc_NettoPoRabacie * x.kurs, 2) AS netto, ROUND(d.Wartosc_BruttoPoRabacie * x.kurs, 2) AS brutto) z\n" +
            "{joins}\nWHERE d.KlasaDokumentu IN ('DokumentZK', 'DokumentZD') AND st.Przejsciowy = 0{okres}{filtry}")
        .JoinyDokumentu().JoinyKontrahenta("d.PodmiotId")
        .Join("ao", "LEFT JOIN ModelDanychContainer.Podmioty ao ON ao.Id = d.OdbiorcaId")
        .Join("pozost", "OUTER APPLY (SELECT SUM(ROUND(CASE WHEN pz.IloscWJednostceBazowej > ISNULL(zr.ilosc, 0)\n" +
                        "             THEN (pz.IloscWJednostceBazowej - ISNULL(zr.ilosc, 0)) * pz.Wartosc_NettoPoRabacie / NULLIF(pz.IloscWJednostceBazowej, 0) ELSE 0 END * x.kurs, 2)) AS netto\n" +
                        "             FROM ModelDanychContainer.PozycjeDokumentu pz\n" +
                        "             " + Zrealizowano("d", "pz") + "\n" +
                        "             WHERE pz.Dokument_Id = d.Id AND z.status IN (1, 2, 3)) pozost")
        .Daty("d.DataWprowadzenia", null);

    /// <summary>Pozycje zamówień od klientów z pozycjami faktur i paragonów, które je zrealizowały — ZAM-05.</summary>
    public static readonly ZrodloDanych RealizacjaZk = Realizacja("realizacja_zk", "DokumentZK", "d.KlasaDokumentu = 'DokumentDS'")
        .Daty("d.DataWprowadzenia", "ISNULL(d.DataSprzedazy, d.DataWprowadzenia)");

    /// <summary>Pozycje zamówień do dostawców z pozycjami faktur zakupu, które je zrealizowały — ZAK-06.</summary>
    public static readonly ZrodloDanych RealizacjaZd = Realizacja("realizacja_zd", "DokumentZD", "d.KlasaDokumentu = 'DokumentDZ'")
        .Daty(SqlWspolne.DataZakupu, "d.DataWprowadzenia");

    /// <summary>
    /// Pozycja zamówienia z (klasy <paramref name="klasaZam"/>) × pozycja dokumentu d, który je realizuje, tego samego asortymentu:
    /// ilości w jednostce podstawowej, ceny netto po rabacie w walucie dokumentów (gdy waluty różne — obie w PLN).
    /// </summary>
    private static ZrodloDanych Realizacja(string id, string klasaZam, string warunekDok) => new ZrodloDanych(id,
            "FROM ModelDanychContainer.Dokumenty d\n" +
            "JOIN ModelDanychContainer.StatusyDokumentow st ON st.Id = d.StatusDokumentuId\n" +
            "JOIN " + SqlWspolne.TabelaRealizacji + " dr ON dr.DokumentyRealizujace_Id = d.Id\n" +
            "JOIN ModelDanychContainer.Dokumenty z ON z.Id = dr.DokumentyRealizowane_Id AND z.KlasaDokumentu = '" + klasaZam + "'\n" +
            "JOIN ModelDanychContainer.PozycjeDokumentu p ON p.Dokument_Id = d.Id\n" +
            "JOIN ModelDanychContainer.PozycjeDokumentu pz ON pz.Dokument_Id = z.Id AND pz.AsortymentAktualnyId = p.AsortymentAktualnyId\n" +
            SqlWspolne.JoinKurs + "\n" +
            "LEFT JOIN ModelDanychContainer.KursyWalutyDokumentu kwz ON kwz.Id = z.Dokument_KursWalutyDokumentu_Id\n" +
            "LEFT JOIN ModelDanychContainer.RodzajeAsortymentu ra ON ra.Id = p.RodzajAsortymentuId\n" +
            "LEFT JOIN ModelDanychContainer.Asortymenty t ON t.Id = p.AsortymentAktualnyId\n" +
            "CROSS APPLY (SELECT " + SqlWspolne.Kurs + " AS kurs, " + SqlWspolne.Kurs.Replace("kw.", "kwz.") + " AS kurs_zam,\n" +
            "                    CASE WHEN z.Dokument_Waluta_Id = d.Dokument_Waluta_Id OR z.Dokument_Waluta_Id IS NULL AND d.Dokument_Waluta_Id IS NULL THEN 1 ELSE 0 END AS ta_sama_waluta) x\n" +
            "CROSS APPLY (SELECT pz.IloscWJednostceBazowej AS il_zam, p.IloscWJednostceBazowej AS il_real,\n" +
            "                    pz.Wartosc_NettoPoRabacie / NULLIF(pz.IloscWJednostceBazowej, 0) * CASE WHEN x.ta_sama_waluta = 1 THEN 1 ELSE x.kurs_zam END AS cena_zam,\n" +
            "                    p.Wartosc_NettoPoRabacie / NULLIF(p.IloscWJednostceBazowej, 0) * CASE WHEN x.ta_sama_waluta = 1 THEN 1 ELSE x.kurs END AS cena_fakt) cz\n" +
            "CROSS APPLY (SELECT cz.il_zam, cz.il_real, ROUND(cz.cena_zam, 2) AS cena_zam, ROUND(cz.cena_fakt, 2) AS cena_fakt,\n" +
            "                    ROUND(cz.cena_fakt - cz.cena_zam, 2) AS roznica, (cz.cena_fakt - cz.cena_zam) / NULLIF(cz.cena_zam, 0) * 100 AS roznica_proc,\n" +
            "                    ROUND((cz.cena_fakt - cz.cena_zam) * cz.il_real * CASE WHEN x.ta_sama_waluta = 1 THEN x.kurs ELSE 1 END, 2) AS roznica_wart) w\n" +
            "{joins}\nWHERE " + warunekDok + " AND st.Uniewazniony = 0 AND st.Przejsciowy = 0 AND d.SposobKorygowania IS NULL{okres}{filtry}")
        .JoinyDokumentu().JoinyKontrahenta("d.PodmiotId").JoinyTowaru(true)
        .Join("jm", "LEFT JOIN ModelDanychContainer.JednostkiMiar jm ON jm.Id = t.JednostkaMiary_Id");

    // ---- magazyn ----

    /// <summary>Pozycje dokumentów magazynowych z ruchem ze znakiem (+ przyjęcia, − wydania) — MAG-01.</summary>
    public static readonly ZrodloDanych DokMagazynowe = new ZrodloDanych("dokmag",
            FromPozycji + "\n" +
            "CROSS APPLY (SELECT CASE WHEN d.KlasaDokumentu IN ('DokumentWZ', 'DokumentRW', 'DokumentMMW', 'DokumentKWZ', 'DokumentKRW') THEN -1 ELSE 1 END AS znak) kr\n" +
            "CROSS APPLY (SELECT kr.znak * CASE WHEN x.korekta = 0 THEN p.IloscWJednostceBazowej ELSE ISNULL(pk.IloscRoznicaWJednostceBazowej, 0) END AS ruch_il,\n" +
            "                    kr.znak * CASE WHEN x.korekta = 0 THEN p.KosztMagazynowy\n" +
            "                                   ELSE ISNULL(pk.KosztMagazynowyRoznicaIlosciowa, 0) + ISNULL(pk.KosztMagazynowyRoznicaWartosciowa, 0) END AS ruch_wart) w\n" +
            "{joins}\nWHERE d.KlasaDokumentu IN ('DokumentPZ', 'DokumentPW', 'DokumentMMP', 'DokumentKPZ', 'DokumentKPW', " +
            "'DokumentWZ', 'DokumentRW', 'DokumentMMW', 'DokumentKWZ', 'DokumentKRW')\n" +
            "  AND d.SkutekMagazynowy = 3 AND st.Uniewazniony = 0 AND st.Przejsciowy = 0{okres}{filtry}")
        .JoinyDokumentu().JoinyKontrahenta("d.PodmiotId").JoinyTowaru(true)
        .Daty("d.DataWprowadzenia", null);

    /// <summary>WZ wystawione samodzielnie, do których nie ma faktury sprzedaży — MAG-02.</summary>
    public static readonly ZrodloDanych WzBezFaktury = BezFaktury("wz_bez_faktury", "DokumentWZ", "DokumentDS");

    /// <summary>PZ wystawione samodzielnie, do których nie ma faktury zakupu — MAG-06.</summary>
    public static readonly ZrodloDanych PzBezFaktury = BezFaktury("pz_bez_faktury", "DokumentPZ", "DokumentDZ");

    private static ZrodloDanych BezFaktury(string id, string klasa, string klasaFaktury) => new ZrodloDanych(id,
            FromPozycji + "\n" +
            "CROSS APPLY (SELECT p.IloscWJednostceBazowej AS ilosc, ROUND(p.Wartosc_NettoPoRabacie * x.kurs, 2) AS netto, p.KosztMagazynowy AS koszt,\n" +
            "                    DATEDIFF(day, d.DataWprowadzenia, @dzis) AS wiek) w\n" +
            "{joins}\nWHERE d.KlasaDokumentu = '" + klasa + "' AND ISNULL(d.DokumentMagazynowy_PowstalZHandlowego, 0) = 0 AND d.SkutekMagazynowy = 3 AND st.Uniewazniony = 0\n" +
            "  AND NOT EXISTS (SELECT 1 FROM " + SqlWspolne.TabelaRealizacji + " dr JOIN ModelDanychContainer.Dokumenty h ON h.Id = dr.DokumentyRealizujace_Id\n" +
            "                  JOIN ModelDanychContainer.StatusyDokumentow hs ON hs.Id = h.StatusDokumentuId\n" +
            "                  WHERE dr.DokumentyRealizowane_Id = d.Id AND h.KlasaDokumentu = '" + klasaFaktury + "' AND hs.Uniewazniony = 0){okres}{filtry}")
        .JoinyDokumentu().JoinyKontrahenta("d.PodmiotId").JoinyTowaru(true)
        .Daty("d.DataWprowadzenia", null);

    /// <summary>Stan bieżący na asortyment × magazyn (s): stan, rezerwacje, dostępne, wartość, partie, minimum, optimum, w drodze (ZD).</summary>
    private static readonly string StanyBiezace =
        "(SELECT kl.aso_id, kl.mag_id, ISNULL(sn.stan, 0) AS stan, ISNULL(rz.rez, 0) AS rez, ISNULL(sn.stan, 0) - ISNULL(rz.rez, 0) AS dostepne,\n" +
        "        ISNULL(sn.wartosc, 0) AS wartosc, ISNULL(sn.dostawy, 0) AS dostawy, sn.najstarsza, sn.ostatnia_dostawa,\n" +
        "        ISNULL(nz.Minimum, 0) AS minimum, ISNULL(nz.Optimum, 0) AS optimum, ISNULL(zd.ilosc, 0) AS w_drodze\n" +
        "   FROM (SELECT Asortyment_Id AS aso_id, Magazyn_Id AS mag_id FROM ModelDanychContainer.Przychody\n" +
        "         UNION SELECT Asortyment_Id, Magazyn_Id FROM ModelDanychContainer.NormyZapasow) kl\n" +
        "   LEFT JOIN (" + StanNaDzien(null) + ") sn ON sn.aso_id = kl.aso_id AND sn.mag_id = kl.mag_id\n" +
        "   LEFT JOIN (" + Rezerwacje + ") rz ON rz.aso_id = kl.aso_id AND rz.mag_id = kl.mag_id\n" +
        "   LEFT JOIN ModelDanychContainer.NormyZapasow nz ON nz.Asortyment_Id = kl.aso_id AND nz.Magazyn_Id = kl.mag_id\n" +
        "   LEFT JOIN (" + WDrodze + ") zd ON zd.aso_id = kl.aso_id AND zd.mag_id = kl.mag_id\n" +
        "  WHERE ISNULL(sn.stan, 0) <> 0 OR ISNULL(rz.rez, 0) <> 0 OR nz.Minimum > 0 OR zd.ilosc > 0)";

    /// <summary>Asortyment stanu (t po s.aso_id) z rodzajem.</summary>
    private const string AsortymentStanu =
        "JOIN ModelDanychContainer.Asortymenty t ON t.Id = s.aso_id\n" +
        "LEFT JOIN ModelDanychContainer.RodzajeAsortymentu ra ON ra.Id = t.RodzajAsortymentu_Id";

    /// <summary>Stan bieżący — TOW-06 (i pomocniczy stanów TOW-11), pulpit.</summary>
    public static readonly ZrodloDanych Stany = new ZrodloDanych("stany",
            "FROM " + StanyBiezace + " s\n" + AsortymentStanu + "\n{joins}\nWHERE 1 = 1{filtry}")
        .Join("m", "LEFT JOIN ModelDanychContainer.Magazyny m ON m.Id = s.mag_id")
        .JoinyTowaru(false)
        .BezOkresu();

    /// <summary>Stan na dzień {p:dzien} odtworzony z przyjęć i wydań partii; rezerwacje tylko na dziś — TOW-05.</summary>
    public static readonly ZrodloDanych StanyNaDzien = new ZrodloDanych("stany_na_dzien",
            "FROM (SELECT sn.aso_id, sn.mag_id, sn.stan, rz2.rez, sn.stan - rz2.rez AS dostepne, sn.wartosc, sn.dostawy, sn.najstarsza\n" +
            "        FROM (" + StanNaDzien("DATEADD(day, 1, {p:dzien})") + ") sn\n" +
            "        LEFT JOIN (" + Rezerwacje + ") rz ON rz.aso_id = sn.aso_id AND rz.mag_id = sn.mag_id\n" +
            "        CROSS APPLY (SELECT CASE WHEN {p:dzien} >= @dzis THEN ISNULL(rz.rez, 0) ELSE 0 END AS rez) rz2\n" +
            "       WHERE sn.stan <> 0) s\n" +
            AsortymentStanu + "\n{joins}\nWHERE 1 = 1{filtry}")
        .Join("m", "LEFT JOIN ModelDanychContainer.Magazyny m ON m.Id = s.mag_id")
        .JoinyTowaru(false)
        .BezOkresu();

    /// <summary>Stan bieżący ze sprzedażą okresu (sp) na asortyment × magazyn — TOW-03, TOW-04, TOW-07.</summary>
    public static readonly ZrodloDanych StanyRotacja = new ZrodloDanych("stany_rotacja",
            "FROM " + StanyBiezace + " s\n" + AsortymentStanu + "\n" +
            "LEFT JOIN (SELECT p.AsortymentAktualnyId AS aso_id, d.MagazynId AS mag_id, SUM(w.ilosc) AS ilosc, SUM(w.netto) AS netto, SUM(w.koszt) AS koszt,\n" +
            "                  COUNT(DISTINCT d.Id) AS dokumenty" + SqlWspolne.FromPozycjiHandlowych + "\n" +
            "       WHERE " + SqlWspolne.WarunekSprzedazy + "{okres}\n" +
            "       GROUP BY p.AsortymentAktualnyId, d.MagazynId) sp ON sp.aso_id = s.aso_id AND sp.mag_id = s.mag_id\n" +
            "{joins}\nWHERE 1 = 1{filtry}")
        .Join("m", "LEFT JOIN ModelDanychContainer.Magazyny m ON m.Id = s.mag_id")
        .JoinyTowaru(false)
        .Join("ls", OstatniaSprzedaz("t.Id"))
        .Daty("d.DataWprowadzenia", "ISNULL(d.DataSprzedazy, d.DataWprowadzenia)").OkresWPodzapytaniu();

    /// <summary>Wartość magazynu na koniec każdego miesiąca okresu (pe.koniec; bieżący miesiąc — dzień przed końcem okresu) — MAG-07.</summary>
    public static readonly ZrodloDanych WartoscWCzasie = new ZrodloDanych("wartosc_w_czasie",
            "FROM (SELECT CASE WHEN DATEADD(month, mi.n + 1, DATEADD(month, DATEDIFF(month, 0, @od), 0)) >= @do THEN DATEADD(day, -1, @do)\n" +
            "                  ELSE DATEADD(day, -1, DATEADD(month, mi.n + 1, DATEADD(month, DATEDIFF(month, 0, @od), 0))) END AS koniec\n" +
            "        FROM (SELECT j.n + 10 * dz.n AS n FROM (VALUES (0), (1), (2), (3), (4), (5), (6), (7), (8), (9)) j(n)\n" +
            "              CROSS JOIN (VALUES (0), (1), (2), (3), (4), (5), (6), (7), (8), (9), (10), (11)) dz(n)) mi\n" +
            "       WHERE DATEADD(month, mi.n, DATEADD(month, DATEDIFF(month, 0, @od), 0)) < @do) pe\n" +
            "CROSS APPLY (SELECT sn.aso_id, sn.mag_id, sn.stan, sn.wartosc, sn.dostawy, sn.najstarsza, 0 AS rez\n" +
            "             FROM (" + StanNaDzien("DATEADD(day, 1, pe.koniec)") + ") sn) s\n" +
            AsortymentStanu + "\n{joins}\nWHERE s.stan <> 0{okres}{filtry}")
        .Join("m", "LEFT JOIN ModelDanychContainer.Magazyny m ON m.Id = s.mag_id")
        .JoinyTowaru(false)
        .Daty("pe.koniec", null);

    /// <summary>Kartoteka asortymentu ze stanem (wszystkie magazyny) — TOW-19, TOW-20.</summary>
    public static readonly ZrodloDanych Towary = new ZrodloDanych("towary",
            "FROM ModelDanychContainer.Asortymenty t\n" +
            "LEFT JOIN ModelDanychContainer.RodzajeAsortymentu ra ON ra.Id = t.RodzajAsortymentu_Id\n" +
            "LEFT JOIN (SELECT sb.aso_id, SUM(sb.stan) AS stan, SUM(sb.rez) AS rez, SUM(sb.wartosc) AS wartosc FROM " + StanyBiezace + " sb" +
            " GROUP BY sb.aso_id) s ON s.aso_id = t.Id\n" +
            "OUTER APPLY (SELECT ISNULL(s.wartosc, 0) AS wartosc, (SELECT MAX(pr.Data) FROM ModelDanychContainer.Przychody pr\n" +
            "             WHERE pr.Asortyment_Id = t.Id AND pr.Zwrot_Id IS NULL) AS ostatnia_dostawa) wp\n" +
            "{joins}\nWHERE 1 = 1{filtry}")
        .JoinyTowaru(false)
        .Join("cechy", Lista("cechy", "CechyAsortymentuAsortyment", "Asortymenty_Id", "Cechy_Id", "CechyAsortymentu", "t.Id"))
        .Join("dupl", "OUTER APPLY (SELECT COUNT(*) AS n FROM ModelDanychContainer.Asortymenty t2 WHERE t2.Nazwa = t.Nazwa AND t2.IsInRecycleBin = 0) dupl")
        .Join("ean", "OUTER APPLY (SELECT TOP 1 kk.Kod FROM ModelDanychContainer.KodyKreskowe kk WHERE kk.Asortyment_Id = t.Id ORDER BY kk.Podstawowy DESC, kk.Id) ean")
        .Join("dupl_ean", "OUTER APPLY (SELECT COUNT(DISTINCT k2.Asortyment_Id) AS n FROM ModelDanychContainer.KodyKreskowe k2 WHERE k2.Kod = ean.Kod) dupl_ean", "ean")
        .Join("jm", "LEFT JOIN ModelDanychContainer.JednostkiMiar jm ON jm.Id = t.JednostkaMiary_Id")
        .Join("ls", OstatniaSprzedaz("t.Id"))
        .Join("ne", "LEFT JOIN ModelDanychContainer.MetadaneRekordow ne ON ne.Asortyment_Id = t.Id")
        .BezOkresu();

    // ---- kontrahenci i rozrachunki ----

    /// <summary>Kartoteka kontrahentów (bez przedstawicieli, pracowników i urzędów) — KH-17.</summary>
    public static readonly ZrodloDanych Kontrahenci = KartotekaKontrahentow("kontrahenci",
            "FROM ModelDanychContainer.Podmioty k\n{joins}\nWHERE " + WarunekKontrahenta + "{filtry}")
        .BezOkresu();

    /// <summary>Kartoteka kontrahentów z obrotem, marżą i liczbą dokumentów sprzedaży w okresie (ok) — KH-18.</summary>
    public static readonly ZrodloDanych KontrahenciZObrotem = KartotekaKontrahentow("kontrahenci_okres",
            "FROM ModelDanychContainer.Podmioty k\n" +
            "LEFT JOIN (SELECT d.PodmiotId AS podmiot, SUM(w.netto) AS netto, SUM(w.netto - w.koszt) AS marza, COUNT(DISTINCT d.Id) AS dokumenty" +
            SqlWspolne.FromPozycjiHandlowych + "\n" +
            "       WHERE " + SqlWspolne.WarunekSprzedazy + "{okres}\n" +
            "       GROUP BY d.PodmiotId) ok ON ok.podmiot = k.Id\n" +
            "{joins}\nWHERE " + WarunekKontrahenta + "{filtry}")
        .Daty("d.DataWprowadzenia", "ISNULL(d.DataSprzedazy, d.DataWprowadzenia)").OkresWPodzapytaniu();

    /// <summary>
    /// Shared kartoteka joins for Kontrahenci and KontrahenciZObrotem; sql must define k, since
    /// JoinyKontrahenta gets null. dupl_nip counts contractors of Podtyp 3 or 7 with the same NIP,
    /// the row itself included when its Podtyp qualifies: 0 for an empty or NULL NIP, 1 when
    /// unique, 2 or more for duplicates. nal is the receivables balance with its overdue part and
    /// obr the last sale date in the whole database. grupy and cechy are comma-separated name lists
    /// sorted by name, while pck and rab give the contractor's price level and discount.
    /// </summary>
    private static ZrodloDanych KartotekaKontrahentow(string id, string sql) => new ZrodloDanych(id, sql)
        .JoinyKontrahenta(null)
        .Join("dupl_nip", "OUTER APPLY (SELECT COUNT(*) AS n FROM ModelDanychContainer.Podmioty k2\n" +
                          "             WHERE k2.NIP = k.NIP AND ISNULL(k.NIP, '') <> '' AND k2.Podtyp IN (3, 7)) dupl_nip")
        .Join("nal", SaldoRozrachunkow(1, "nal", "k.Id"))
        .Join("obr", DataSprzedazyKlienta("obr", "MAX", "ostatni", "k.Id"))
        .Join("grupy", Lista("grupy", "PodmiotGrupa", "Podmioty_Id", "Grupy_Id", "Grupy", "k.Id"))
        .Join("cechy", Lista("cechy", "CechaPodmiot", "Podmioty_Id", "Cechy_Id", "Cechy", "k.Id"))
        .Join("pck", "LEFT JOIN ModelDanychContainer.PoziomyCen pck ON pck.Id = k.Podmiot_PoziomCen_Id")
        .Join("rab", "LEFT JOIN ModelDanychContainer.Rabaty rab ON rab.Id = k.Podmiot_Rabat_Id");

    /// <summary>Otwarte raty rozrachunków typu @typRoz (1 należności, 2 zobowiązania) na dziś — FIN-01, FIN-02, KH-11, pulpit.</summary>
    public static readonly ZrodloDanych Rozrachunki = new ZrodloDanych("rozrachunki",
            SqlWspolne.FromRat + "\n" +
            "LEFT JOIN ModelDanychContainer.Podmioty k ON k.Id = r.Podmiot_Id\n" +
            "CROSS APPLY (SELECT ROUND(h.KwotaNierozliczona * rk.kurs, 2) AS pozostalo, ROUND(h.Kwota * rk.kurs, 2) AS kwota,\n" +
            "                    DATEDIFF(day, h.TerminPlatnosci, @dzis) AS wiek) w\n" +
            "{joins}\nWHERE r.Typ = @typRoz AND pt.Rodzaj = 1 AND pt.MagazynWalut = 0 AND pt.RodzajRK = 0 AND h.KwotaNierozliczona <> 0{filtry}")
        .JoinyKontrahenta(null)
        .JoinyDokumentu("rd")
        .Join("nal", SaldoRozrachunkow(1, "nal", "r.Podmiot_Id"))
        .Join("opl", SqlWspolne.OpoznieniePlatnosci("r.Podmiot_Id"))
        .BezOkresu();

    /// <summary>Spłaty rat odbiorców z opóźnieniem wobec terminu — FIN-03, KH-12.</summary>
    public static readonly ZrodloDanych Splaty = new ZrodloDanych("splaty",
            "FROM (" + SqlWspolne.SqlSplat + ") sp\n" +
            "JOIN ModelDanychContainer.Rozrachunki r ON r.Id = sp.rozrachunek\n" +
            "LEFT JOIN ModelDanychContainer.Dokumenty d ON d.Id = r.Dokument_Id\n" +
            "LEFT JOIN ModelDanychContainer.Podmioty k ON k.Id = sp.podmiot\n" +
            "{joins}\nWHERE 1 = 1{okres}{filtry}")
        .JoinyKontrahenta(null)
        .JoinyDokumentu()
        .Daty("sp.data_splaty", null);

    // ---- dostawy (partie) ----

    /// <summary>
    /// Jedna partia (dostawa × asortyment) z dokumentem przyjęcia d (PZ/PW), fakturą fz, ilością przyjętą (a),
    /// rozchodem w oknie {p:rozchod_od}–{p:rozchod_do} (s, y; zwrot liczony wg daty sprzedaży, którą koryguje) i stanem dziś (stn) — DST-01, DST-03, DST-04, ZWR-04.
    /// </summary>
    public static readonly ZrodloDanych DostawyRozchod = new ZrodloDanych("dostawy_rozchod",
            "FROM ModelDanychContainer.Partie pa\n" +
            "JOIN ModelDanychContainer.PozycjeDokumentu p ON p.Przyjecie_Id = pa.Przyjecie_Id\n" +
            "JOIN ModelDanychContainer.Dokumenty d ON d.Id = p.Dokument_Id\n" +
            "JOIN ModelDanychContainer.StatusyDokumentow st ON st.Id = d.StatusDokumentuId\n" +
            JoinFakturyZakupu("d", "fz") + "\n" +
            "CROSS APPLY (SELECT " + RodzajPrzyjecia("d", "fz") + " AS rodzaj_prz, " + TransakcjaDostawy("d", "fz") + " AS rov) x\n" +
            "LEFT JOIN ModelDanychContainer.RodzajeAsortymentu ra ON ra.Id = p.RodzajAsortymentuId\n" +
            "LEFT JOIN ModelDanychContainer.Asortymenty t ON t.Id = p.AsortymentAktualnyId\n" +
            CenaPartii + "\n" +
            "CROSS APPLY (SELECT MIN(pr.Data) AS Data, ISNULL(SUM(pr.Ilosc), 0) AS Ilosc FROM ModelDanychContainer.Przychody pr\n" +
            "             WHERE pr.Partia_Id = pa.Id AND pr.Zwrot_Id IS NULL AND pr.Magazyn_Id = d.MagazynId) a\n" +
            "OUTER APPLY (SELECT SUM(CASE WHEN rp.rodzaj = 1 THEN rp.il ELSE 0 END) AS sprzedano, SUM(CASE WHEN rp.rodzaj = 5 THEN rp.il ELSE 0 END) AS zwroty,\n" +
            "                    SUM(CASE WHEN rp.rodzaj = 2 THEN rp.il ELSE 0 END) AS wz, SUM(CASE WHEN rp.rodzaj = 3 THEN rp.il ELSE 0 END) AS rw,\n" +
            "                    SUM(CASE WHEN rp.rodzaj = 4 THEN rp.il ELSE 0 END) AS inne, SUM(CASE WHEN rp.rodzaj IN (1, 5) THEN rp.netto ELSE 0 END) AS sprzedaz_netto,\n" +
            "                    MAX(CASE WHEN rp.rodzaj IN (1, 2, 3, 4) THEN rp.data END) AS ostatni_rozchod\n" +
            "             FROM (" + RuchyPartii("pa.Id") + ") rp\n" +
            "             LEFT JOIN ModelDanychContainer.Dokumenty dzw ON rp.rodzaj = 5 AND dzw.Id = rp.dok_id\n" +
            "             LEFT JOIN ModelDanychContainer.Dokumenty dzs ON dzs.Id = dzw.DokumentKorygowanyId\n" +
            "             WHERE ISNULL(dzs.DataWprowadzenia, rp.data) >= {p:rozchod_od} AND ISNULL(dzs.DataWprowadzenia, rp.data) < DATEADD(day, 1, {p:rozchod_do})) s\n" +
            "CROSS APPLY (SELECT ISNULL(s.sprzedano, 0) + CASE WHEN {p:wszystkie_wydania} = 1 THEN ISNULL(s.wz, 0) + ISNULL(s.rw, 0) + ISNULL(s.inne, 0) ELSE 0 END\n" +
            "                    - CASE WHEN {p:odejmij_zwroty} = 1 THEN ISNULL(s.zwroty, 0) ELSE 0 END AS rozchod) y\n" +
            "OUTER APPLY (SELECT SUM(pr.Ilosc - ISNULL((SELECT SUM(ro.Ilosc) FROM ModelDanychContainer.Rozchody ro\n" +
            "                                            WHERE ro.PrzychodZrodlowy_Id = pr.Id AND ro.Wydanie_Id IS NOT NULL), 0)) AS pozostalo\n" +
            "             FROM ModelDanychContainer.Przychody pr WHERE pr.Partia_Id = pa.Id) sd\n" +
            "CROSS APPLY (SELECT ISNULL(sd.pozostalo, 0) AS pozostalo, ROUND(ISNULL(sd.pozostalo, 0) * cp.cena, 2) AS wart_pozostala) stn\n" +
            "{joins}\nWHERE d.KlasaDokumentu IN ('DokumentPZ', 'DokumentPW', 'DokumentKPZ', 'DokumentKPW') AND st.Uniewazniony = 0 AND st.Przejsciowy = 0{okres}{filtry}")
        .JoinyDokumentu().JoinyKontrahenta("d.PodmiotId").JoinyTowaru(false)
        .Join("th", "LEFT JOIN ModelDanychContainer.TransakcjeHandlowe th ON th.Id = x.rov")
        .Join("walz", "LEFT JOIN ModelDanychContainer.Waluty walz ON walz.Id = ISNULL(fz.Dokument_Waluta_Id, d.Dokument_Waluta_Id)")
        .Daty("d.DataWprowadzenia", null);

    /// <summary>Pozycje sprzedaży rozbite na partie, z których wydano towar — wprost albo WZ powiązaną z dokumentem
    /// (zwroty — na partie, do których wrócił) — DST-02.</summary>
    public static readonly ZrodloDanych DostawySprzedaz = new ZrodloDanych("dostawy_sprzedaz",
            FromPozycji + "\n" +
            "CROSS APPLY (SELECT prz.Partia_Id AS partia, ro.Ilosc AS ilosc FROM ModelDanychContainer.Rozchody ro\n" +
            "             JOIN ModelDanychContainer.Przychody prz ON prz.Id = ro.PrzychodZrodlowy_Id WHERE ro.Wydanie_Id = p.Id\n" +
            "             UNION ALL SELECT prw.Partia_Id, rw2.Ilosc FROM " + SqlWspolne.TabelaRealizacji + " drw\n" +
            "             JOIN ModelDanychContainer.PozycjeDokumentu pww ON (pww.Dokument_Id = drw.DokumentyRealizujace_Id AND drw.DokumentyRealizowane_Id = d.Id\n" +
            "                                                              OR pww.Dokument_Id = drw.DokumentyRealizowane_Id AND drw.DokumentyRealizujace_Id = d.Id)\n" +
            "                                                             AND pww.AsortymentAktualnyId = p.AsortymentAktualnyId\n" +
            "             JOIN ModelDanychContainer.Dokumenty dww ON dww.Id = pww.Dokument_Id AND dww.KlasaDokumentu = 'DokumentWZ'\n" +
            "             JOIN ModelDanychContainer.Rozchody rw2 ON rw2.Wydanie_Id = pww.Id\n" +
            "             JOIN ModelDanychContainer.Przychody prw ON prw.Id = rw2.PrzychodZrodlowy_Id\n" +
            "             WHERE x.korekta = 0 AND p.Id = (SELECT MIN(p3.Id) FROM ModelDanychContainer.PozycjeDokumentu p3\n" +
            "                                             WHERE p3.Dokument_Id = d.Id AND p3.AsortymentAktualnyId = p.AsortymentAktualnyId)\n" +
            "             UNION ALL SELECT pz.Partia_Id, -pz.Ilosc FROM ModelDanychContainer.Przychody pz WHERE pz.Zwrot_Id = p.Id) rp\n" +
            "JOIN ModelDanychContainer.Partie pa ON pa.Id = rp.partia\n" +
            CenaPartii + "\n" +
            "OUTER APPLY (SELECT MIN(pr.Data) AS Data FROM ModelDanychContainer.Przychody pr WHERE pr.Partia_Id = pa.Id AND pr.Zwrot_Id IS NULL) a\n" +
            "LEFT JOIN ModelDanychContainer.Dokumenty dp ON dp.Id = (SELECT MIN(pd.Dokument_Id) FROM ModelDanychContainer.PozycjeDokumentu pd\n" +
            "       JOIN ModelDanychContainer.Dokumenty dd ON dd.Id = pd.Dokument_Id\n" +
            "       WHERE pd.Przyjecie_Id = pa.Przyjecie_Id AND dd.KlasaDokumentu IN ('DokumentPZ', 'DokumentPW', 'DokumentKPZ', 'DokumentKPW'))\n" +
            JoinFakturyZakupu("dp", "dpf") + "\n" +
            "CROSS APPLY (SELECT " + RodzajPrzyjecia("dp", "dpf") + " AS rodzaj_prz, " + TransakcjaDostawy("dp", "dpf") + " AS rov) xd\n" +
            "CROSS APPLY (SELECT DATEDIFF(day, a.Data, d.DataWprowadzenia) AS wiek) z\n" +
            "CROSS APPLY (SELECT rp.ilosc AS ilosc, rp.ilosc AS il_znak, ROUND(rp.ilosc * cp.cena, 2) AS koszt,\n" +
            "                    ROUND(CASE WHEN x.korekta = 0 THEN p.Wartosc_NettoPoRabacie / NULLIF(p.IloscWJednostceBazowej, 0)\n" +
            "                               ELSE ISNULL(pk.WartoscRoznica_NettoPoRabacie, 0) / NULLIF(pk.IloscRoznicaWJednostceBazowej, 0) END * rp.ilosc * x.kurs, 2) AS netto) w\n" +
            "{joins}\nWHERE " + SqlWspolne.WarunekSprzedazy + "{okres}{filtry}")
        .JoinyDokumentu().JoinyKontrahenta("d.PodmiotId").JoinyTowaru(true)
        .Join("kd", "LEFT JOIN ModelDanychContainer.Podmioty kd ON kd.Id = dp.PodmiotId")
        .Join("th", "LEFT JOIN ModelDanychContainer.TransakcjeHandlowe th ON th.Id = xd.rov")
        .Daty("d.DataWprowadzenia", "ISNULL(d.DataSprzedazy, d.DataWprowadzenia)").BezKorekt("x.korekta = 0");

    // ---- zwroty ----

    /// <summary>
    /// Pozycje korekt sprzedaży zmniejszające ilość (zwroty), wartości dodatnie; ds = korygowany dokument sprzedaży,
    /// w.dni = dni od sprzedaży do zwrotu — ZWR-01..03.
    /// </summary>
    public static readonly ZrodloDanych Zwroty = new ZrodloDanych("zwroty",
            FromPozycji + "\n" +
            "LEFT JOIN ModelDanychContainer.Dokumenty ds ON ds.Id = d.DokumentKorygowanyId\n" +
            "CROSS APPLY (SELECT -pk.IloscRoznicaWJednostceBazowej AS il,\n" +
            "                    -ROUND(ISNULL(pk.WartoscRoznica_NettoPoRabacie, 0) * x.kurs, 2) AS netto,\n" +
            "                    -ROUND(ISNULL(pk.WartoscRoznica_BruttoPoRabacie, 0) * x.kurs, 2) AS brutto,\n" +
            "                    -ISNULL(pk.KosztDlaMarzyRoznica, 0) AS koszt,\n" +
            "                    DATEDIFF(day, ds.DataWprowadzenia, d.DataWprowadzenia) AS dni) w\n" +
            "{joins}\nWHERE " + SqlWspolne.WarunekSprzedazy + " AND x.korekta = 1 AND pk.IloscRoznicaWJednostceBazowej < 0{okres}{filtry}")
        .JoinyDokumentu().JoinyKontrahenta("d.PodmiotId").JoinyTowaru(true)
        .Join("prz", "LEFT JOIN ModelDanychContainer.PrzyczynyKorekt prz ON prz.Id = pk.PrzyczynaKorekty_Id")
        .Daty("d.DataWprowadzenia", null);
}
