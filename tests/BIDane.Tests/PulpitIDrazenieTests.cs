using System.Data;
using System.Globalization;
using BI.Dane;
using BI.Dane.Raporty;
using BIDane.Tests.Baza;

namespace BIDane.Tests;

/// <summary>
/// The area "pulpit" gives the database its own name suffix and loads pulpit.sql after firma.sql.
/// </summary>
public sealed class BazaPulpitu() : BazaTestowa("pulpit");

[CollectionDefinition("Pulpit")]
public class KolekcjaPulpitu : ICollectionFixture<BazaPulpitu>;

/// <summary>Kafle pulpitu, drążenie i listy filtrów z SQL na firmie testowej z danymi Baza/pulpit.sql; „dziś” = 10.07.2024.</summary>
[Collection("Pulpit")]
public class PulpitIDrazenieTests(BazaPulpitu baza)
{
    /// <summary>
    /// A new context is built on every access, always with Dzis fixed, so the tiles never depend on
    /// the real date.
    /// </summary>
    private KontekstRaportu Ctx => new(baza.Polaczenie) { Dzis = new DateTime(2024, 7, 10) };

    /// <summary>
    /// The tile is found by id and computed with a default cancellation token.
    /// </summary>
    private WynikKafla Kafel(string id) => Pulpit.Kafle.Single(k => k.Id == id).Licz(Ctx, default);

    /// <summary>
    /// Values become invariant text: null and DBNull give an empty string and dates give
    /// yyyy-MM-dd. Decimals keep at most two places without trailing zeros, so 3702.30 gives 3702.3
    /// and 1150.00 gives 1150; 1430 / 3450 × 100 gives 41.45.
    /// </summary>
    private static string T(object? v) => v switch
    {
        null or DBNull => "",
        DateTime d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        decimal m => m.ToString("0.##", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => v.ToString()!,
    };

    /// <summary>
    /// Chosen columns are joined by spaces within a row and rows by "; ".
    /// </summary>
    private static string Wiersze(DataTable t, params string[] kolumny) =>
        string.Join("; ", t.Rows.Cast<DataRow>().Select(r => string.Join(" ", kolumny.Select(k => T(r[k])))));

    /// <summary>
    /// Each indicator prints as current/previous; nothing after the slash means no previous value.
    /// </summary>
    private static string Wskazniki(WynikKafla w) => string.Join("; ", w.Wskazniki.Select(k => T(k.Wartosc) + "/" + T(k.Poprzednia)));

    [Fact]
    public void Kafle_wskaznikow_sprzedazy_rozrachunkow_magazynu_zamowien_i_WZ()
    {
        // Dziś FS 8/2024 3000 vs wczoraj PA 2/2024 50; MTD 400 + 50 + 3000 (21–30.06 bez sprzedaży, FS 3/2024 w buforze);
        // YTD firma 9005 + 6950 vs FS 1/2023 1000; marża MTD 1430 / 3450; średni koszyk 3450 / 3.
        Assert.Equal("3000/50; 3450/; 15955/1000; 41.45/; 3/0; 1150/", Wskazniki(Kafel("sprzedaz")));
        // FS 2/2024 861 EUR × 4,30 (101 dni po terminie 31.03) + FS 8/2024 3690 w terminie.
        Assert.Equal("7392.3/; 3702.3/; 1/; 101/", Wskazniki(Kafel("naleznosci")));
        // FZ 2/2024: raty 615 (05.07, po terminie) i 615 (15.07).
        Assert.Equal("1230/; 615/; 615/; 1230/", Wskazniki(Kafel("zobowiazania")));
        // 6 × 1800 + 41 × 40 + 92 × 10; MON-01 w Krakowie 0 < 1; ZD 1/2024 5 laptopów.
        Assert.Equal("13360/; 3/; 1/; 5/", Wskazniki(Kafel("magazyn")));
        // ZK 1/2024 8700 (termin 05.07 minął) + ZK 2/2024 800 + ZK 3/2024 5800.
        Assert.Equal("15300/; 3/; 8700/; 1/", Wskazniki(Kafel("zamowienia")));
        // One WZ worth 50 net, the oldest 12 days old; the same figures appear in the MAG-02 alert
        // below.
        Assert.Equal("1/; 50/; 12/", Wskazniki(Kafel("wz")));
    }

    [Theory]
    [InlineData("tydzien_sprzedaz", "3050/400; 2/1 | 1: 50/400, 2: 3000/0")]
    [InlineData("miesiac_sprzedaz", "3450/1000; 3/1 | 1: 400/0, 4: 0/1000, 8: 50/0, 9: 3000/0")]
    [InlineData("rok_sprzedaz", "15955/1000; 10/1 | 1: 5995/0, 2: 3260/0, 3: 250/0, 4: 3000/0, 6: 3450/1000")]
    [InlineData("rok_zamowienia", "15300/2800; 3/1 | 5: 8700/0, 6: 6600/2800")]
    public void Kafle_porownan_tydzien_miesiac_rok(string kafel, string oczekiwane)
    {
        // Delta wobec tych samych dni (01–03.07, 01–10.07.2023, 01.01–10.07.2023); sloty tylko niezerowe.
        var w = Kafel(kafel);
        // Only slots with a non-zero current or previous value are listed. Slots count from 0, so
        // in the week case Tuesday 9 July is slot 1 and Wednesday 10 July is slot 2.
        var sloty = w.Wynik.Tabela.Rows.Cast<DataRow>().Where(r => (decimal)r["biez"] != 0 || (decimal)r["poprz"] != 0)
            .Select(r => $"{r["slot"]}: {T(r["biez"])}/{T(r["poprz"])}");

        Assert.Equal(oczekiwane, Wskazniki(w) + " | " + string.Join(", ", sloty));
    }

    [Fact]
    public void Wykres_12_miesiecy_topy_miesiaca_i_wiek_naleznosci()
    {
        // The chart always has 12 monthly rows, empty months included. The filter below keeps only
        // months with a value this year or a year earlier, so June is absent.
        var wykres = Kafel("wykres12").Wynik.Tabela;
        Assert.Equal(12, wykres.Rows.Count);
        Assert.Equal("02.2024 5995 0; 03.2024 3260 0; 04.2024 250 0; 05.2024 3000 0; 07.2024 3450 1000",
            Wiersze(wykres.Select("netto <> 0 OR netto_rok <> 0", "miesiac").CopyToDataTable(), "miesiac_e", "netto", "netto_rok"));
        // Marża % lipca: (1200 + 30 + 200) / 3450; czerwiec bez sprzedaży — bez marży.
        Assert.Equal(", 41.45", string.Join(", ", wykres.Rows.Cast<DataRow>().TakeLast(2).Select(r => T(r["marza_proc"]))));

        // PA 2/2024 bez kontrahenta wypada z top klientów; Kowalski: 400 + 3000.
        var klienci = Kafel("top_klienci");
        // The caption must say that receipts without a customer are excluded from the ranking.
        Assert.Equal("Kowalski Jan 3400", Wiersze(klienci.Wynik.Tabela, "kontrahent", "netto"));
        Assert.EndsWith("bez sprzedaży paragonowej bez kontrahenta", klienci.Podpis);
        Assert.Equal("LAP-01 · Laptop Vento 14 3000; MYS-01 · Mysz bezprzewodowa 400; KAB-01 · Kabel HDMI 2 m 50",
            Wiersze(Kafel("top_towary").Wynik.Tabela, "towar", "netto"));
        // Only non-empty ageing buckets appear; the numeric prefix keeps them in order.
        Assert.Equal("1. w terminie 3690; 7. ponad 90 dni 3702.3", Wiersze(Kafel("aging").Wynik.Tabela, "przedzial", "saldo"));
    }

    /// <summary>
    /// The expected order puts level-2 alerts before level-1 ones. Amounts are formatted with N2 in
    /// the current culture, the same as in the code under test.
    /// </summary>
    [Fact]
    public void Alerty_z_poziomem_i_tekstem()
    {
        // TOW-07: MON-01 2 szt. / 365 dni × (36 + 7 + 30) = 0,4 szt. × 1000; KH-04: BETA zagrożona, ALFA utracona (pulpit.sql).
        Assert.Equal(
        [
            "2 KH-04 1 klient zagrożony odejściem i 1 utracony (spóźnienie wobec rytmu zakupów)",
            $"2 FIN-01 1 należność ponad 90 dni po terminie na {3702.30m:N2} zł (1 dłużnik)",
            $"1 TOW-07 1 pozycja (towar w magazynie) do zamówienia — zapas skończy się przed dostawą, szacowany koszt {400m:N2} zł",
            "1 TOW-06 1 pozycja (towar w magazynie) poniżej stanu minimalnego",
            $"1 ZAM-01 1 zamówienie od klienta po terminie realizacji na {8700m:N2} zł",
            $"1 MAG-02 1 WZ bez faktury na {50m:N2} zł netto (najstarsze 12 dni)",
        ], Kafel("alerty").Alerty.Select(a => $"{a.Poziom} {a.RaportId} {a.Tekst}"));
    }

    [Theory]
    [InlineData("SPR-01", "miesiac", "2024", "2024-03-01", "numer netto", "FS 4/2024 250; FS 2/2024 3010")]
    [InlineData("ZAK-01", "kontrahent", "2024", "5", "numer netto", "FZ 2/2024 1000", true)]
    [InlineData("MAG-02", "kontrahent", "2024", "2", "numer netto wiek", "WZ 2/2024 50 12")]
    [InlineData("MAG-01", "magazyn", "2024", "2", "numer ilosc wartosc", "WZ 2/2024 -2 -20; PZ 3/2024 2 2000; RW 1/2024 -1 -10; PZ 2/2024 100 1000")]
    [InlineData("SPR-12", "", "2024-07", "", "numer netto", "FS 8/2024 3000; PA 2/2024 50; FS 7/2024 400")]
    [InlineData("ZAK-05", "", "2024", "", "numer netto", "ZD 1/2024 9000; FZ 2/2024 1000; FZ 1/2024 20000")]
    [InlineData("ZAM-01", "status", "2024-07", "1", "numer netto termin", "ZK 3/2024 5800 2024-07-20; ZK 2/2024 800 2024-07-31")]
    [InlineData("FIN-01", "kontrahent", "2024", "2", "numer pozostalo wiek", "FS 2/2024 3702.3 101")]
    [InlineData("FIN-03", "miesiac", "2024", "2024-03-01", "numer kwota opoznienie", "FS 1/2024 2380 20")]
    [InlineData("TOW-06", "sytuacja", "2024", "1", "symbol stan", "MON-01 0")]
    [InlineData("TOW-03", "towar", "2024", "2", "symbol stan wartosc", "MYS-01 41 1640")]
    [InlineData("TOW-05", "magazyn", "2024", "2", "symbol stan wartosc", "KAB-01 92 920")]
    [InlineData("MAG-07", "miesiac", "2024", "2024-04-01", "symbol stan wartosc", "LAP-01 7 12600; MON-01 2 2000; MYS-01 46 1840; KAB-01 96 960")]
    [InlineData("TOW-19", "", "2024", "", "symbol stan", "MON-01 0")]
    [InlineData("KH-17", "", "2024", "", "nazwa", "BETA; DOSTAWCA-TECH; Hurtownia Kabel; Kowalski Jan; Vento SA")]
    [InlineData("KH-18", "", "2024", "", "nazwa", "ALFA; BETA; DOSTAWCA-TECH; Hurtownia Kabel; Kowalski Jan; Vento SA")]
    [InlineData("DST-01", "kod", "2024", "P/2024/2", "kod przyjeto sprzedano zwroty pozostalo", "P/2024/2 50 10 1 41")]
    [InlineData("DST-02", "kontrahent", "2024", "", "numer kody ilosc netto", "PA 2/2024 P/2024/3 2 50")]
    [InlineData("ZWR-03", "kontrahent", "2024", "1", "numer ilosc netto dni", "KFS 1/2024 1 80 15")]
    public void Lista_spod_kliknietego_wiersza_kazdego_zrodla(string raport, string wymiar, string okres, string klucz, string kolumny,
        string oczekiwane, bool przestawna = false)
    {
        // Okres "2024" = cały rok, "2024-07" = miesiąc; klucz "" = wiersz bez klucza (DST-02: PA 2/2024 bez kontrahenta)
        // albo rejestr bez wymiarów; ZAK-01 jako tabela przestawna po miesiącach, SPR-01/FIN-03/MAG-07 — kolumna okresu.
        var def = KatalogRaportow.Znajdz(raport)!;
        // "2024" becomes 1 January to 31 December and "2024-07" becomes 1 to 31 July. OkresDo here
        // is the last included day.
        var od = DateTime.ParseExact(okres.Length == 4 ? okres + "-01" : okres, "yyyy-MM", CultureInfo.InvariantCulture);
        var par = new ParametryRaportu
        {
            Preset = EPresetOkresu.Wlasny, OkresOd = od, OkresDo = (okres.Length == 4 ? od.AddYears(1) : od.AddMonths(1)).AddDays(-1),
            Porownanie = EPorownanie.Brak, Wymiary = wymiar == "" ? [] : [wymiar], Przestawna = przestawna ? EGranulacja.Miesiac : EGranulacja.Brak,
        };
        var w = SilnikRaportow.Wykonaj(def, par, Ctx, default);
        // Only the first dimension is matched. With no dimensions kol is null and the first row is
        // taken.
        var kol = w.KolumnyWymiarow.FirstOrDefault();
        // The key column is used when it is set, otherwise the shown column. So MAG-01's key "2"
        // is a warehouse id, while SPR-01's key is the month date.
        var wiersz = w.Tabela.Rows.Cast<DataRow>().First(r => kol == null || T(r[kol.KolumnaKlucza ?? kol.Nazwa]) == klucz);

        // The drill-down gets the definition, the parameters, the whole result and the clicked
        // row.
        Assert.Equal(oczekiwane, Wiersze(Drazenie.Lista(def, par, w, wiersz, Ctx, default).Tabela, kolumny.Split(' ')));
    }

    /// <summary>
    /// Ids 2 and 1 are database keys: batch P/2024/2, the product MYS-01 (the same key "2" as in
    /// TOW-03 above), and the settlement of FS 1/2024.
    /// </summary>
    [Fact]
    public void Ruchy_i_dostawy_partii_oraz_splaty_rozrachunku()
    {
        // Partia P/2024/2 (myszy): PZ 1/2024 +50, FS 1/2024 (przez WZ 1/2024) −5 za 400, zwrot KFS 1/2024 +1 za −80, FS 7/2024 −5 za 400.
        Assert.Equal("2024-01-10 przyjęcie PZ 1/2024 50 40 ; 2024-02-05 sprzedaż FS 1/2024 -5  400; " +
                     "2024-02-20 zwrot od klienta KFS 1/2024 1 1 -80; 2024-07-02 sprzedaż FS 7/2024 -5  400",
            Wiersze(Drazenie.RuchyDostawy(2, Ctx, default).Tabela, "data", "ruch", "dokument", "ilosc", "pozostalo", "netto"));
        // 50 + zwrot 1 − 10 = 41 po 2000 / 50 = 40; wiek 10.01–10.07.2024 = 182 dni.
        Assert.Equal("2024-01-10 PZ 1/2024 51 41 40 1640 182",
            Wiersze(Drazenie.DostawyTowaru(2, Ctx, default).Tabela, "data", "dokument", "ilosc", "pozostalo", "cena", "wartosc", "wiek"));
        // FS 1/2024 (termin 19.02): 5000 z KP 1/2024 25.02 i 2380 z KP 2/2024 10.03.
        Assert.Equal("2024-02-25 KP 1/2024 5000 6 spłata; 2024-03-10 KP 2/2024 2380 20 spłata",
            Wiersze(Drazenie.SplatyRozrachunku(1, Ctx, default).Tabela, "data", "dokument", "kwota", "opoznienie", "rodzaj"));
    }

    [Fact]
    public void Slowniki_z_danych_firmy()
    {
        var s = SlownikiPodmiotu.Wczytaj(baza.Polaczenie, 30, default, wymus: true);
        string Lista(ESlownik e) => string.Join("; ", s.Pobierz(e).Select(p => p.Klucz + "=" + p.Nazwa));

        Assert.Empty(s.Bledy);
        // There must be no load errors, and every dictionary must hold at least two entries.
        Assert.All(s.Dane.Values, l => Assert.True(l.Count >= 2));
        Assert.Equal("1=Magazyn główny; 2=Magazyn Kraków", Lista(ESlownik.Magazyny));
        Assert.Equal("FS=FS — Faktura sprzedaży; KFS=KFS — korekta / zwrot: Korekta faktury sprzedaży; PA=PA — Paragon",
            Lista(ESlownik.TypyDokSprzedazy));
        Assert.Equal("PZ=PZ — Przyjęcie zewnętrzne; RW=RW — Rozchód wewnętrzny; WZ=WZ — Wydanie zewnętrzne", Lista(ESlownik.TypyDokMagazynowych));
        Assert.Equal("1=CENTRALA — Warszawa; 2=KRK — Oddział Kraków; 3=WRO", Lista(ESlownik.Oddzialy));
        Assert.Equal("1=Anna Nowak; 2=Piotr Wiśniewski", Lista(ESlownik.Wystawiajacy));
        // Entries are sorted by name, not key: Gotówka, Karta, Kompensata, Przelew, and below that
        // EUR before PLN.
        Assert.Equal("1=Gotówka; 3=Karta; 4=Kompensata; 2=Przelew 14 dni", Lista(ESlownik.FormyPlatnosci));
        Assert.Equal("a0000000-0000-0000-0000-000000000002=EUR; a0000000-0000-0000-0000-000000000001=PLN", Lista(ESlownik.Waluty));
    }

    [Fact]
    public void Pozycje_faktury_ilosci_netto_po_rabacie_i_marza()
    {
        // Discount is a percentage and margin is net minus cost. For example, LAP-01 is 5400 −
        // 3600 = 1800, and USL-01 has no cost, so its margin equals its net value.
        var t = Drazenie.PozycjeDokumentu(5, new KontekstRaportu(baza.Polaczenie), default).Tabela;

        Assert.Equal(
            [("LAP-01", 2m, 10m, 5400m, 3600m, 1800m), ("MYS-01", 5m, 0m, 400m, 200m, 200m), ("USL-01", 1m, 20m, 200m, 0m, 200m)],
            t.Rows.Cast<DataRow>().Select(r => ((string)r["symbol"], (decimal)r["ilosc"], (decimal)r["rabat"], (decimal)r["netto"],
                (decimal)r["koszt"], (decimal)r["marza"])));
    }

    [Fact]
    public void Lista_dostaw_w_filtrze_z_SQL_zawezona_filtrami()
    {
        var dst01 = KatalogRaportow.Znajdz("DST-01")!;
        var par = new ParametryRaportu { Preset = EPresetOkresu.Wlasny, OkresOd = new DateTime(2024, 1, 1), OkresDo = new DateTime(2024, 12, 31) };
        // The options of the "dok_przyjecia" filter come from a query that respects the other
        // filters already set.
        string Lista(DefinicjaRaportu def) => string.Join("; ", SlownikiPodmiotu.ZZapytania(def, def.Filtry.Single(f => f.Id == "dok_przyjecia"),
            par, Ctx, default).Select(p => p.Klucz));

        Assert.Equal("101; 4; 2", Lista(dst01));
        // par is changed step by step, so the DST-02 check below still has warehouse 2 chosen in
        // addition to the supplier text.
        par.Filtr("magazyn").Wybrane = ["2"];
        Assert.Equal("101; 4", Lista(dst01));
        // DST-02 (dostawy sprzedaży): zawęża dostawca dostawy.
        par.Filtr("dostawca_dost_txt").Tekst = "Hurtownia";
        Assert.Equal("4", Lista(KatalogRaportow.Znajdz("DST-02")!));
    }
}

/// <summary>Pulpit na samej firmie testowej przed jej terminami: nic nie wymaga uwagi.</summary>
[Collection("Baza")]
public class PulpitBezAlertowTests(BazaTestowa baza)
{
    [Fact]
    public void Brak_alertow()
    {
        // On 1 January 2024 the firm data is before all its due dates. The tile must then return
        // exactly one level-0 alert saying that nothing needs attention.
        var alerty = Pulpit.Kafle.Single(k => k.Id == "alerty").Licz(new KontekstRaportu(baza.Polaczenie) { Dzis = new DateTime(2024, 1, 1) }, default).Alerty;

        Assert.Equal("0 Brak alertów — nic nie wymaga dziś uwagi.", Assert.Single(alerty.Select(a => a.Poziom + " " + a.Tekst)));
    }
}
