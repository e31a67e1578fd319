using System.Collections.Generic;

namespace BI.Dane.Raporty;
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

    public bool MaOkres { get; set; }

    /// <summary>Warunek wyłączający korekty.</summary>
    public string SqlBezKorekt { get; set; }

    /// <summary>
    /// New sources have a period by default. The lists start empty so that Join can append at once.
    /// </summary>
    public ZrodloDanych(string id, string sql) { Id = id; Sql = sql; MaOkres = true; Joiny = new List<KeyValuePair<string, string>>(); Zaleznosci = new Dictionary<string, string[]>(); }

    public ZrodloDanych Join(string alias, string sql, params string[] wymaga)
    {
        Joiny.Add(new KeyValuePair<string, string>(alias, sql));
        // An alias joined without dependencies gets no entry in Zaleznosci. A second Join with the
        // same alias replaces its dependencies but adds another entry to Joiny.
        if (wymaga != null && wymaga.Length > 0) Zaleznosci[alias] = wymaga;
        return this;
    }

    public ZrodloDanych Daty(string wyst, string mag) { KolumnaDatyWyst = wyst; KolumnaDatyMag = mag; return this; }
    public ZrodloDanych BezOkresu() { MaOkres = false; return this; }

    public bool OkresTylkoWPodzapytaniu { get; set; }

    public ZrodloDanych OkresWPodzapytaniu() { OkresTylkoWPodzapytaniu = true; return this; }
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
    /// Empty strings are turned to NULL so COALESCE moves on: first the company name, then the
    /// person's name, then the short name.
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
    /// Lists the settlement lines of payer instalments with the delay in days between the due date
    /// and the settlement date. A negative delay means early payment. A line is dropped when the
    /// same settlement also pays a document dated earlier, so only the oldest document of a
    /// settlement counts.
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
        // This is an amount-weighted mean. 10 days on 100 plus 0 days on 300 gives 1000 / 400 =
        // 2.5 days. NULLIF makes the result NULL, not a divide-by-zero error, when the amounts sum
        // to zero. The query expects an @dzis parameter.
        return "LEFT JOIN (SELECT sp.podmiot, SUM(sp.opoznienie * sp.kwota) / NULLIF(SUM(sp.kwota), 0) AS sr_opoznienie\n" +
               "       FROM (" + SqlSplat + ") sp WHERE sp.data_splaty >= DATEADD(day, -365, @dzis) GROUP BY sp.podmiot) opl ON opl.podmiot = " + kolumnaKh;
    }

    /// <summary>
    /// Pozostała do rozliczenia kwota dokumentu (ze znakiem według typu rozrachunku) oraz termin płatności —
    /// najwcześniejszy z nierozliczonych rat, a gdy takich brak, najwcześniejszy w ogóle.
    /// </summary>
    public static string RozrachunekDokumentu(int typDodatni)
    {
        int dodatni = typDodatni;
        // Instalments of the rozrachunek type passed in count as positive and all others as
        // negative, so the sign of pozostalo depends on the caller's choice.
        return "OUTER APPLY (SELECT SUM(CASE WHEN r.Typ = " + dodatni + " THEN h.KwotaNierozliczona ELSE -h.KwotaNierozliczona END) AS pozostalo,\n" +
               "                   ISNULL(MIN(CASE WHEN h.KwotaNierozliczona <> 0 THEN h.TerminPlatnosci END), MIN(h.TerminPlatnosci)) AS termin\n" +
               "       FROM ModelDanychContainer.Rozrachunki r JOIN ModelDanychContainer.PozycjeHarmonogramowRozrachunkow h ON h.Rozrachunek_Id = r.Id\n" +
               "       WHERE r.Dokument_Id = d.Id) roz";
    }

    /// <summary>Wyrażenie okresu — początek okresu danej granulacji, zawsze jako data.</summary>
    public static string Okres(EGranulacja g, string kolumnaDaty)
    {
        switch (g)
        {
            case EGranulacja.Dzien:     return "CONVERT(datetime, CONVERT(date, " + kolumnaDaty + "))";
            // Shifts the date back to Monday whatever @@DATEFIRST is: (weekday + @@DATEFIRST - 2)
            // % 7 is 0 on Monday. With DATEFIRST 7, a Wednesday has weekday 4, so (4 + 7 - 2) % 7
            // = 2 and the date moves back two days to Monday.
            case EGranulacja.Tydzien:   return "DATEADD(day, -((DATEPART(weekday, " + kolumnaDaty + ") + @@DATEFIRST - 2) % 7), CONVERT(datetime, CONVERT(date, " + kolumnaDaty + ")))";
            // Counts whole months from day 0 (1900-01-01) and adds them back, which drops the day
            // and time. A date of 2024-05-17 14:00 gives the first of May at midnight.
            case EGranulacja.Miesiac:   return "DATEADD(month, DATEDIFF(month, 0, " + kolumnaDaty + "), 0)";
            // Uses the same day-0 arithmetic as the month case, so the result is the first day of
            // the quarter.
            case EGranulacja.Kwartal:   return "DATEADD(quarter, DATEDIFF(quarter, 0, " + kolumnaDaty + "), 0)";
            case EGranulacja.Rok:       return "DATEADD(year, DATEDIFF(year, 0, " + kolumnaDaty + "), 0)";
            // An unknown granularity returns the column unchanged, so rows are grouped by the raw
            // date and time.
            default:                    return kolumnaDaty;
        }
    }
}

/// <summary>
/// Źródła danych raportów.
/// </summary>
public static class Zrodla
{
    public static readonly ZrodloDanych Sprzedaz = new ZrodloDanych("sprzedaz", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych SprzedazNaglowki = new ZrodloDanych("sprzedaz_nag", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych Zakup = new ZrodloDanych("zakup", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych ZakupNaglowki = new ZrodloDanych("zakup_nag", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych Zamowienia = new ZrodloDanych("zam", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych RealizacjaZk = new ZrodloDanych("realizacja_zk", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych RealizacjaZd = new ZrodloDanych("realizacja_zd", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych DokMagazynowe = new ZrodloDanych("dokmag", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych WzBezFaktury = new ZrodloDanych("wz_bez_faktury", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych PzBezFaktury = new ZrodloDanych("pz_bez_faktury", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych WartoscWCzasie = new ZrodloDanych("wartosc_w_czasie", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych Stany = new ZrodloDanych("stany", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych StanyNaDzien = new ZrodloDanych("stany_na_dzien", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych StanyRotacja = new ZrodloDanych("stany_rotacja", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych Towary = new ZrodloDanych("towary", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych Kontrahenci = new ZrodloDanych("kontrahenci", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych KontrahenciZObrotem = new ZrodloDanych("kontrahenci_okres", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych Rozrachunki = new ZrodloDanych("rozrachunki", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych Splaty = new ZrodloDanych("splaty", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych DostawyRozchod = new ZrodloDanych("dostawy_rozchod", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych DostawySprzedaz = new ZrodloDanych("dostawy_sprzedaz", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");
    public static readonly ZrodloDanych Zwroty = new ZrodloDanych("zwroty", "FROM ModelDanychContainer.Dokumenty d WHERE 1=1 {okres}{filtry}");

    public static string JoinFakturyZakupu(string dok, string fz) => "LEFT JOIN ModelDanychContainer.Dokumenty " + fz + " ON 1 = 0";
    public static string RodzajPrzyjecia(string dok, string fz) => "5";
    public static string TransakcjaDostawy(string dok, string fz) => "NULL";
    public const string SqlRuchyPartiiDrazenie = "SELECT NULL AS data";
}
