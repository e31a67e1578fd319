/*
 * Runs delivery and return reports over the "dostawy" data set, with the period fixed to calendar
 * 2025 and "today" pinned to 31.07.2025. A callback can adjust dimensions and filters before the
 * engine runs. Dec rounds to four places so ratios such as 2/6 compare exactly as 33.3333.
 * RaportyZwrotowTests reuses the delivery class's helpers, and both classes share one BazaDostaw
 * through the "Dostawy" collection.
 */
using System.Data;
using BI.Dane;
using BI.Dane.Raporty;
using BIDane.Tests.Baza;

namespace BIDane.Tests;

/// <summary>
/// Fixture that only passes the area name "dostawy" to BazaTestowa.
/// </summary>
public sealed class BazaDostaw() : BazaTestowa("dostawy");

/// <summary>
/// Gives the two test classes below a single shared BazaDostaw instance.
/// </summary>
[CollectionDefinition("Dostawy")]
public class KolekcjaDostaw : ICollectionFixture<BazaDostaw>;

/// <summary>Raporty dostaw (DST) na firmie testowej z danymi obszaru dostawy.sql: okres 2025, porównanie z 2024 (firma.sql).</summary>
[Collection("Dostawy")]
public class RaportyDostawTests(BazaDostaw baza)
{
    /// <summary>
    /// Every report here covers 2025. The callback runs after the defaults, so it can still replace
    /// the period.
    /// </summary>
    internal static WynikRaportu Raport(BazaTestowa baza, string id, Action<ParametryRaportu>? ustaw = null)
    {
        var par = new ParametryRaportu { Preset = EPresetOkresu.Wlasny, OkresOd = new DateTime(2025, 1, 1), OkresDo = new DateTime(2025, 12, 31) };
        ustaw?.Invoke(par);
        return SilnikRaportow.Wykonaj(KatalogRaportow.Znajdz(id)!, par, new KontekstRaportu(baza.Polaczenie) { Dzis = new DateTime(2025, 7, 31) }, default);
    }

    /// <summary>
    /// Unlike the sales helper, rounds to four places: 1/6 × 100 becomes 16.6667, matching the
    /// expected literals exactly.
    /// </summary>
    internal static decimal Dec(DataRow r, string kol) => r[kol] is DBNull ? 0m : Math.Round(Convert.ToDecimal(r[kol]), 4);

    internal static DataRow Wiersz(WynikRaportu w, string kol, string wartosc) => w.Tabela.Rows.Cast<DataRow>().Single(r => (string)r[kol] == wartosc);

    /// <summary>
    /// KPI tiles rounded to two places; a missing previous value stays null.
    /// </summary>
    internal static (string, decimal, decimal?)[] Kafle(WynikRaportu w) =>
        w.Kpi.Select(k => (k.Id, Math.Round(k.Wartosc!.Value, 2), k.Poprzednia is { } p ? Math.Round(p, 2) : (decimal?)null)).ToArray();

    private WynikRaportu Raport(string id, Action<ParametryRaportu>? ustaw = null) => Raport(baza, id, ustaw);

    [Fact]
    public void Dst01_rozchod_dostawy_i_okno_rozchodu_z_przelacznikami()
    {
        // D/2025/1: przyjęto 10, sprzedano 6, zwrot 1, rozchód 5, na stanie 2; ostatnia sprzedaż FS 2/2025 z 10.06 (WZ 2/2025 z 30.05).
        var w = Raport("DST-01", p => p.Wymiary = ["kod"]);
        var r = Wiersz(w, "kod", "D/2025/1");
        // Rozchod is sold minus returned, 6 − 1 = 5. The last outflow date is the FS date 10.06,
        // not the WZ date 30.05.
        Assert.Equal((10m, 6m, 1m, 5m, 2m, new DateTime(2025, 6, 10)),
            (Dec(r, "przyjeto"), Dec(r, "sprzedano"), Dec(r, "zwroty"), Dec(r, "rozchod"), Dec(r, "pozostalo"), (DateTime)r["ostatni_rozchod"]));
        // 11/64 = 17.19 % now against 10/160 = 6.25 % for 2024.
        Assert.Equal([("przyjeto", 64m, 160m), ("rozchod", 11m, 10m), ("rozchod_proc", 17.19m, 6.25m), ("pozostalo", 50m, 149m)], Kafle(w));

        // Okno 01.03–31.05, wszystkie wydania, bez odejmowania zwrotów: FS 1 3 + PA 1 1 (FS 2 wg daty faktury poza oknem),
        // zwrot z 20.06 liczony wg daty FS 1, WZ 2, RW 1 → 4 + 2 + 1 = 7.
        var o = Raport("DST-01", p =>
        {
            // Filter switches are passed as the text "1"/"0", and the tuple assignments set two
            // filters at once.
            p.Wymiary = ["kod"];
            (p.Filtr("rozchod_od").Tekst, p.Filtr("rozchod_do").Tekst) = ("2025-03-01", "2025-05-31");
            (p.Filtr("wszystkie_wydania").Tekst, p.Filtr("odejmij_zwroty").Tekst) = ("1", "0");
        });
        r = Wiersz(o, "kod", "D/2025/1");
        // With returns not subtracted: FS 1 3 + PA 1 = 4 sold, and 4 + WZ 2 + RW 1 = 7 outflow.
        Assert.Equal((4m, 1m, 7m), (Dec(r, "sprzedano"), Dec(r, "zwroty"), Dec(r, "rozchod")));
    }

    [Fact]
    public void Dst02_sprzedaz_wg_dostaw_i_klientow_z_marza_po_cenie_dostawy()
    {
        // FS 2/2025 (4 × 2400 przez WZ 2/2025) dzieli się na dwie dostawy: koszt 2 × 1900 i 2 × 1775; ALFA = FS 1/2025 3 szt. − zwrot 1 szt.
        var w = Raport("DST-02");
        // Rows are re-sorted ordinally before comparing, so the expectation does not depend on the
        // report's own order; "(bez kodu)" sorts first because '(' precedes 'D'.
        Assert.Equal([("(bez kodu)", "(brak)", 4m, 320m, 200m), ("D/2025/1", "ALFA", 2m, 5000m, 3800m), ("D/2025/1", "BETA", 2m, 4800m, 3800m),
                      ("D/2025/1", "Kowalski Jan", 1m, 2600m, 1900m), ("D/2025/2", "BETA", 2m, 4800m, 3550m)],
            w.Tabela.Rows.Cast<DataRow>().Select(r => ((string)r["kod"], (string)r["kontrahent"], Dec(r, "ilosc"), Dec(r, "netto"), Dec(r, "koszt")))
                .OrderBy(x => x.Item1, StringComparer.Ordinal).ThenBy(x => x.Item2, StringComparer.Ordinal));
        // Only the first three tiles are checked. Net 320 + 5000 + 4800 + 2600 + 4800 = 17520
        // minus cost 13250 gives 4270.
        Assert.Equal([("ilosc", 11m, 10m), ("netto", 17520m, 8805m), ("marza", 4270m, 3215m)], Kafle(w).Take(3));
    }

    [Fact]
    public void Dst03_dostawcy_wobec_kartoteki_a_produkcja_bez_przelacznika_zakupow()
    {
        // Laptopy od dostawcy podstawowego 10 i od Vento SA 4 (1775/szt.), słuchawki bez dostawcy podstawowego 20; PW 30 tylko bez „Tylko zakupy”.
        var w = Raport("DST-03", p => p.Wymiary = ["zgodnosc"]);
        // Value outside the primary supplier is 4 × 1775 = 7100.
        Assert.Equal([("od innego dostawcy", 4m, 7100m), ("od dostawcy podstawowego", 10m, 0m), ("asortyment bez dostawcy podstawowego", 20m, 0m)],
            w.Tabela.Rows.Cast<DataRow>().Select(r => ((string)r["zgodnosc"], Dec(r, "przyjeto"), Dec(r, "wart_poza"))));
        // Share outside the primary supplier is 4/34 = 11.76 %.
        Assert.Equal([("przyjeto", 34m, 160m), ("poza_podst", 4m, 0m), ("poza_proc", 11.76m, 0m), ("dostawcy", 2m, 2m)], Kafle(w));

        // Turning "tylko_zakupy" off adds the 30 pieces received by PW.
        var wsz = Raport("DST-03", p => { p.Wymiary = ["zgodnosc"]; p.Filtr("tylko_zakupy").Tekst = "0"; });
        Assert.Equal(30m, Dec(Wiersz(wsz, "zgodnosc", "bez dostawcy (produkcja, PZ bez kontrahenta)"), "przyjeto"));

        var inni = Raport("DST-03", p => p.Filtr("zgodnosc").Wybrane = ["2"]);
        // With the zgodnosc filter set to "2", the first tile counts only the 4 pieces.
        Assert.Equal(4m, Kafle(inni)[0].Item2);
    }

    [Fact]
    public void Dst04_cena_przyjecia_wobec_ceny_deklarowanej()
    {
        // Laptop, deklarowana 1800: 10 × 1900 (drożej) + 4 × 1775 (taniej) = 26100 wobec 14 × 1800 = 25200; słuchawki bez ceny, PW poza zakupami.
        var w = Raport("DST-04");
        var r = Assert.Single(w.Tabela.Rows.Cast<DataRow>());
        // 26100 − 25200 = 900; one delivery was dearer than declared and one cheaper.
        Assert.Equal(("LAP-01 · Laptop Vento 14", 26100m, 25200m, 900m, 1m, 1m),
            ((string)r["towar"], Dec(r, "wart_przyjecia"), Dec(r, "wart_dekl"), Dec(r, "roznica"), Dec(r, "drozej"), Dec(r, "taniej")));
        // The average price is 26100/14 = 1864.29; the difference share is 900/25200 = 3.57 %.
        Assert.Equal([("sr_cena", 1864.29m, 131.25m), ("cena_dekl", 1800m, 131.25m), ("roznica", 900m, 0m), ("roznica_proc", 3.57m, 0m)], Kafle(w));
    }
}

/// <summary>Raporty zwrotów (ZWR) na tych samych danych: KFS 1/2025 (laptop, 2500) i ZW 1/2025 bez dokumentu sprzedaży (słuchawki, 160).</summary>
[Collection("Dostawy")]
public class RaportyZwrotowTests(BazaDostaw baza)
{
    /// <summary>
    /// Reuses the 2025 period and pinned date of the delivery tests.
    /// </summary>
    private WynikRaportu Raport(string id, Action<ParametryRaportu>? ustaw = null) => RaportyDostawTests.Raport(baza, id, ustaw);

    /// <summary>
    /// Projects each row to (label, returned net, sold net, return %), with values rounded to four
    /// places by the shared Dec.
    /// </summary>
    private static IEnumerable<(string, decimal, decimal, decimal)> Wskazniki(WynikRaportu w, string wymiar) =>
        w.Tabela.Rows.Cast<DataRow>().Select(r => ((string)r[wymiar], RaportyDostawTests.Dec(r, "zwroty_netto"), RaportyDostawTests.Dec(r, "sprz_netto"),
            RaportyDostawTests.Dec(r, "zwroty_proc")));

    [Fact]
    public void Zwr01_czas_do_zwrotu_ze_zwrotem_bez_dokumentu_sprzedazy_i_wskaznik_zwrotow()
    {
        // KFS 1/2025 109 dni po FS 1/2025; wskaźnik = 2660 / sprzedaż 2025 20180; przy czasie zwrotu bez wskaźnika w wierszach.
        var w = Raport("ZWR-01", p => p.Wymiary = ["dni_do_zwrotu"]);
        Assert.Equal([("5. ponad 90 dni", 2500m, 1m), ("9. brak dokumentu sprzedaży", 160m, 2m)],
            w.Tabela.Rows.Cast<DataRow>().Select(r => ((string)r["dni_do_zwrotu"], RaportyDostawTests.Dec(r, "zwroty_netto"), RaportyDostawTests.Dec(r, "zwroty_il"))));
        // The return ratio is 2660/20180 = 13.18 % and has no previous value; the average time to
        // return is 109 days.
        Assert.Equal([("wskaznik_zwrotow", 13.18m, null), ("zwroty_netto", 2660m, 80m), ("zwroty_il", 3m, 1m), ("dokumenty", 2m, 1m), ("sr_dni", 109m, 15m)],
            RaportyDostawTests.Kafle(w));
        // When grouping by time to return, the per-row ratio is replaced by this warning.
        Assert.Contains(w.Ostrzezenia, o => o.StartsWith("Wskaźnik zwrotów per wiersz"));
    }

    [Fact]
    public void Zwr02_zwracany_asortyment_wg_ilosci_ze_wskaznikiem_wobec_sprzedazy()
    {
        // Słuchawki: 2 z 6 sprzedanych (160 z 480); laptop: 1 z 8 (2500 z 7500 + 2600 + 9600).
        var w = Raport("ZWR-02");
        // 160/480 = 33.3333 % and 2500/19700 = 12.6904 %.
        Assert.Equal([("SLU-01 · Słuchawki przewodowe", 160m, 480m, 33.3333m), ("LAP-01 · Laptop Vento 14", 2500m, 19700m, 12.6904m)], Wskazniki(w, "towar"));
        // Rows run from the largest returned quantity down: 2 before 1.
        Assert.Equal([2m, 1m], w.Tabela.Rows.Cast<DataRow>().Select(r => RaportyDostawTests.Dec(r, "zwroty_il")));
    }

    [Fact]
    public void Zwr03_klienci_ze_zwrotami_a_paragon_bez_klienta_w_wierszu_brak()
    {
        // ALFA: 2500 z FS 1/2025 7500; ZW 1/2025 i PA 2/2025 bez klienta łączą się w „(brak)”.
        Assert.Equal([("ALFA", 2500m, 7500m, 33.3333m), ("(brak)", 160m, 480m, 33.3333m)], Wskazniki(Raport("ZWR-03"), "kontrahent"));
    }

    [Fact]
    public void Zwr04_zwroty_wg_dostaw_tylko_dostawy_ze_zwrotami()
    {
        // Słuchawki (bez kodu): 2 z 6, przyjęto 20, na stanie 16; D/2025/1: 1 z 6, przyjęto 10, na stanie 2; 2024: mysz 1 z 5.
        var w = Raport("ZWR-04");
        // 2/6 = 33.3333 % and 1/6 = 16.6667 %; only deliveries with returns appear.
        Assert.Equal([("(bez kodu)", 2m, 6m, 33.3333m, 16m), ("D/2025/1", 1m, 6m, 16.6667m, 2m)],
            w.Tabela.Rows.Cast<DataRow>().Select(r => ((string)r["kod"], RaportyDostawTests.Dec(r, "zwroty"), RaportyDostawTests.Dec(r, "sprzedano"),
                RaportyDostawTests.Dec(r, "zwroty_proc"), RaportyDostawTests.Dec(r, "pozostalo"))));
        // 3/12 = 25 % now against 1/5 = 20 % for 2024.
        Assert.Equal([("zwroty", 3m, 1m), ("sprzedano", 12m, 5m), ("zwroty_proc", 25m, 20m), ("przyjeto", 30m, 50m)], RaportyDostawTests.Kafle(w));
    }
}
