/*
 * Runs catalogue reports for sales, purchasing, orders and the warehouse against one shared test
 * database loaded with the "dokumenty" data set. Each test compares result rows, KPI tiles and
 * warnings with figures worked out by hand in its comments. The static Raport helper builds a
 * custom-period parameter set, pins "today" to 10.07.2024, optionally loads dictionaries and runs
 * the report through SilnikRaportow. The second test class reuses Raport, Dec, Wiersz and Kafle,
 * and both classes share a single BazaDokumentow through the "Dokumenty" xUnit collection.
 */
using System.Data;
using BI.Dane;
using BI.Dane.Raporty;
using BIDane.Tests.Baza;

namespace BIDane.Tests;

/// <summary>
/// Fixture whose only content is the area name "dokumenty" passed to the BazaTestowa base.
/// </summary>
public sealed class BazaDokumentow() : BazaTestowa("dokumenty");

/// <summary>
/// Binds the collection name "Dokumenty" to one BazaDokumentow instance that xUnit creates once and
/// injects into every test class marked with this collection; classes in one collection do not run
/// in parallel with each other.
/// </summary>
[CollectionDefinition("Dokumenty")]
public class KolekcjaDokumentow : ICollectionFixture<BazaDokumentow>;

/// <summary>Raporty sprzedaży (SPR) na firmie testowej z danymi obszaru dokumenty.sql, „dziś” = 10.07.2024.</summary>
[Collection("Dokumenty")]
public class RaportySprzedazyTests(BazaDokumentow baza)
{
    /// <summary>
    /// Builds explicit OkresOd/OkresDo bounds from date strings such as "2024-02-01", with the
    /// Wlasny preset. The optional callback can change filters, dimensions or limits, and the
    /// optional flag loads dictionaries before the catalogue entry for id is executed.
    /// </summary>
    internal static WynikRaportu Raport(BazaTestowa baza, string id, string od, string @do, Action<ParametryRaportu>? ustaw = null, bool slowniki = false)
    {
        var par = new ParametryRaportu { Preset = EPresetOkresu.Wlasny, OkresOd = DateTime.Parse(od), OkresDo = DateTime.Parse(@do) };
        // The callback runs after the defaults are set, so a test can override the period as well
        // as add filters.
        ustaw?.Invoke(par);
        // Pins "today" so date-relative results stay the same on every run, such as days past due
        // in ZAM-04 or the last full month in SPR-13.
        var ctx = new KontekstRaportu(baza.Polaczenie) { Dzis = new DateTime(2024, 7, 10) };
        // Dictionaries are loaded only on request; SPR-03 needs them to resolve key "2" to a
        // person and to drop key "99", which has no entry.
        if (slowniki) ctx.Slowniki = SlownikiPodmiotu.Wczytaj(baza.Polaczenie, 30, default, wymus: true);
        return SilnikRaportow.Wykonaj(KatalogRaportow.Znajdz(id)!, par, ctx, default);
    }

    /// <summary>
    /// Maps DBNull to 0 so empty cells compare equal to 0m, and converts any numeric column type to
    /// decimal; an empty "netto_poprz" reads as 0.
    /// </summary>
    internal static decimal Dec(DataRow r, string kol) => r[kol] is DBNull ? 0m : Convert.ToDecimal(r[kol]);

    /// <summary>
    /// Single throws when no row or more than one row has the label, so each lookup also asserts
    /// that the label is unique.
    /// </summary>
    internal static DataRow Wiersz(WynikRaportu w, string kol, string wartosc) =>
        w.Tabela.Rows.Cast<DataRow>().Single(r => (string)r[kol] == wartosc);

    /// <summary>
    /// Projects each KPI tile to (id, value, previous value), rounded to miejsca places. A null
    /// previous value stays null, so tests can tell "no comparison" apart from 0. A tile without a
    /// value fails the test through .Value.
    /// </summary>
    internal static (string, decimal, decimal?)[] Kafle(WynikRaportu w, int miejsca = 2) =>
        w.Kpi.Select(k => (k.Id, Math.Round(k.Wartosc!.Value, miejsca), k.Poprzednia is { } p ? Math.Round(p, miejsca) : (decimal?)null)).ToArray();

    /// <summary>
    /// Instance shortcut that supplies this class's fixture.
    /// </summary>
    private WynikRaportu Raport(string id, string od, string @do, Action<ParametryRaportu>? ustaw = null, bool slowniki = false)
        => Raport(baza, id, od, @do, ustaw, slowniki);

    [Fact]
    public void Spr02_typy_dokumentow_z_udzialem_a_porownanie_sprzed_1753_pominiete()
    {
        // Luty–marzec: FS 1/2024 6000 + FS 2/2024 3010 = 9010, PA 75, KFS −80; udział w sumie dodatnich 9085.
        var w = Raport("SPR-02", "2024-02-01", "2024-03-31");
        // Assert.Equal compares sequences element by element, so the row order is part of the
        // expectation. Shares are taken of the positive total 9085: 9010/9085 = 99.17 %, 75/9085 =
        // 0.83 %, and the negative KFS row gets 0.
        Assert.Equal([("FS", 9010m, 2m, 99.17m), ("PA", 75m, 1m, 0.83m), ("KFS", -80m, 1m, 0m)],
            w.Tabela.Rows.Cast<DataRow>().Select(r => ((string)r["typdok"], Dec(r, "netto"), Dec(r, "dokumenty"), Math.Round(Dec(r, "udzial"), 2))));

        // A period in 1753 makes the comparison period fall before 1753; the report is expected to
        // drop the comparison and warn instead of failing.
        var stary = Raport("SPR-02", "1753-01-01", "1753-12-31");
        Assert.Null(stary.OkresPorownania);
        Assert.Contains(stary.Ostrzezenia, o => o.Contains("przed 1753"));
    }

    [Fact]
    public void Spr03_oddzialy_z_filtrem_wystawil_pomija_nieznany_klucz_slownika()
    {
        // Piotr Wiśniewski (klucz 2; 99 nie ma w słowniku): kwiecień–lipiec FS 4/2024 w centrali 5750, marża 1950;
        // grudzień–marzec PA 1/2024 75, marża 45.
        var w = Raport("SPR-03", "2024-04-01", "2024-07-31", p => p.Filtr("wystawil").Wybrane = ["2", "99"], slowniki: true);

        // Assert.Single also checks that the person filter leaves only one branch.
        var r = Assert.Single(w.Tabela.Rows.Cast<DataRow>());
        Assert.Equal(("CENTRALA", 5750m, 100m), ((string)r["oddzial"], Dec(r, "netto"), Dec(r, "udzial")));
        // The previous values come from December–March, the four months before April–July. The
        // average document is 5750/1 now and 75/1 before.
        Assert.Equal([("netto", 5750m, 75m), ("marza", 1950m, 45m), ("dokumenty", 1m, 1m), ("sredni_dok", 5750m, 75m)], Kafle(w));
    }

    [Fact]
    public void Spr04_handlowcy_bez_korekt_takze_w_okresie_porownawczym()
    {
        // Kwiecień–lipiec: FS 4/2024 Piotra 5750 (koszt 3800), ALFA kupuje od lutego — nie jest nowa.
        // Grudzień–marzec bez KFS: 6000 + 75 + 3010 = 9085 (z korektą byłoby 9005), koszt 5630, trzech nowych klientów.
        var w = Raport("SPR-04", "2024-04-01", "2024-07-31", p => p.ZKorektami = false);

        var r = Assert.Single(w.Tabela.Rows.Cast<DataRow>());
        // netto_poprz is 75 because only PA 1/2024 falls in the comparison period for this person;
        // korekty is 0 because ZKorektami is off.
        Assert.Equal(("Piotr Wiśniewski", 5750m, 75m, 0m), ((string)r["wystawil"], Dec(r, "netto"), Dec(r, "netto_poprz"), Dec(r, "korekty")));
        // marza_proc is 1950/5750 = 33.91 % now and (9085 − 5630)/9085 = 3455/9085 = 38.03 % in
        // the comparison period.
        Assert.Equal([("netto", 5750m, 9085m), ("marza_proc", 33.91m, 38.03m), ("klienci", 1m, 3m), ("nowi_klienci", 0m, 3m)], Kafle(w));
    }

    [Fact]
    public void Spr05_marza_grupy_z_pozycja_ponizej_kosztu_i_progiem()
    {
        // Akcesoria luty–lipiec: myszy FS 1/2024 400/200, kable PA 75/30, zwrot KFS −80/−40, myszy FS 4/2024 150/200 (−50).
        // Próg 55 %: myszy z FS 1/2024 (50 %) i z FS 4/2024 (−33 %).
        var w = Raport("SPR-05", "2024-02-01", "2024-07-31", p => p.Filtr("prog").Tekst = "55");

        var r = Wiersz(w, "grupatw", "Akcesoria");
        // Sums over the group: netto 400 + 75 − 80 + 150 = 545, koszt 200 + 30 − 40 + 200 = 390,
        // margin 155. Only the FS 4/2024 mouse sells below cost (150 − 200 = −50), and the two
        // positions listed in the comment fall under the 55 % threshold.
        Assert.Equal((545m, 390m, 155m, 1m, -50m, 2m), (Dec(r, "netto"), Dec(r, "koszt"), Dec(r, "marza"),
            Dec(r, "poz_ponizej"), Dec(r, "strata_ponizej"), Dec(r, "poz_ponizej_progu")));
    }

    [Fact]
    public void Spr06_rabaty_klienta_i_kafle()
    {
        // ALFA luty–marzec: FS 1/2024 przed rabatem 6000 + 400 + 250, netto 6000, zwrot −80; rabat na 2 z 4 pozycji.
        // Razem przed rabatem 9655, netto 9005, 2 z 6 pozycji z rabatem.
        var w = Raport("SPR-06", "2024-02-01", "2024-03-31");

        var r = Wiersz(w, "kontrahent", "ALFA");
        // Before discount 6650 − 80 = 6570; discount 6650 − 6000 = 650; 650/6570 = 9.89 %; 2 of 4
        // positions = 50 %.
        Assert.Equal((6570m, 650m, 9.89m, 2m, 50m), (Dec(r, "przedrabatem"), Dec(r, "rabat"), Math.Round(Dec(r, "rabat_proc"), 2),
            Dec(r, "poz_z_rabatem"), Dec(r, "udzial_z_rabatem")));
        // Report-wide tiles: discount 650, 650/9655 = 6.73 %, net 9005 = 9655 − 650, and 2 of 6
        // positions = 33.33 %.
        Assert.Equal([650m, 6.73m, 9005m, 33.33m], Kafle(w).Select(k => k.Item2));
    }

    [Fact]
    public void Spr12_rejestr_z_limitem_wierszy_i_grupowaniem()
    {
        // Styczeń–lipiec, od najnowszych: FS 4/2024 (5750 − 3800), FS 2/2024 (700 EUR × 4,30 = 3010 − 1800,
        // nierozliczone 861 EUR = 3702,30 po terminie 31.03), dalej KFS, PA, FS 1/2024 — ucięte limitem 2.
        var w = Raport("SPR-12", "2024-01-01", "2024-07-31", p => { p.LimitWierszy = 2; p.Wymiary = ["kontrahent"]; });

        // Margin 3010 − 1800 = 1210 and outstanding 861 × 4.30 = 3702.30 for FS 2/2024; 5750 −
        // 3800 = 1950 for FS 4/2024. The limit keeps only these two newest documents.
        Assert.Equal([("FS 4/2024", "ALFA", 5750m, 1950m, 0m, "rozliczony"), ("FS 2/2024", "BETA", 3010m, 1210m, 3702.30m, "po terminie")],
            w.Tabela.Rows.Cast<DataRow>().Select(r => ((string)r["numer"], (string)r["kontrahent"], Dec(r, "netto"), Dec(r, "marza"),
                Dec(r, "do_zaplaty"), (string)r["rozliczenie"])));
        // Uciety marks that rows beyond the limit were dropped.
        Assert.True(w.Uciety);
        Assert.Contains(w.Ostrzezenia, o => o.StartsWith("Pokazano pierwsze 2 wierszy"));
        // Each entry in Wymiary is expected to come back as one dimension column.
        Assert.Equal("kontrahent", Assert.Single(w.KolumnyWymiarow).Nazwa);
    }

    [Fact]
    public void Spr13_prognoza_po_towarach_z_zapotrzebowaniem()
    {
        // Ostatni pełny miesiąc 07.2024; laptopy w 12 mies.: 5400 + 3010 + 5600 = 14010 (5 szt.) -> 1167,50 / mies.,
        // bez trendu i sezonu (krótka historia); 0,42 szt./mies. x 3 = 1,26 wobec 4 + 5 szt. na stanie.
        // Błąd wsteczny całości: luty 100 %, marzec |3010 − 5995/12| / 3010, lipiec |5750 − 9005/12| / 5750 -> 90,1 %.
        var w = Raport("SPR-13", "2024-01-01", "2024-07-31", p => p.Wymiary = ["towar"]);

        // Rows[0] relies on the laptop being the first row.
        var r = w.Tabela.Rows[0];
        // 14010/12 = 1167.50 per month and × 3 = 3502.5. Quantity is 5/12 ≈ 0.42 × 3 = 1.26
        // against 4 + 5 = 9 in stock, so nothing needs ordering.
        Assert.Equal(("LAP-01 · Laptop Vento 14", 14010m, 1167.5m, 3502.5m, 1.26m, 9m, 0m),
            ((string)r["towar"], Dec(r, "sprzedaz12"), Dec(r, "prognoza_1"), Dec(r, "prognoza"), Dec(r, "prognoza_il"), Dec(r, "dostepne"), Dec(r, "do_zamowienia")));
        // The error is the mean of 100 %, 2510.42/3010 = 83.40 % and 4999.58/5750 = 86.95 %, which
        // is 90.12 %. It is compared exactly with 90.1, so the report is expected to round it to
        // one place.
        Assert.Equal((0m, 90.1m), (w.Kpi.Single(k => k.Id == "trend_proc").Wartosc!.Value, w.Kpi.Single(k => k.Id == "blad_proc").Wartosc!.Value));
    }
}

/// <summary>Raporty zakupu (ZAK), zamówień (ZAM) i magazynu (MAG) na firmie testowej z danymi obszaru dokumenty.sql.</summary>
[Collection("Dokumenty")]
public class RaportyZakupuZamowienMagazynuTests(BazaDokumentow baza)
{
    /// <summary>
    /// Delegates to the shared helper without dictionaries.
    /// </summary>
    private WynikRaportu Raport(string id, string od, string @do, Action<ParametryRaportu>? ustaw = null)
        => RaportySprzedazyTests.Raport(baza, id, od, @do, ustaw);

    private static decimal Dec(DataRow r, string kol) => RaportySprzedazyTests.Dec(r, kol);

    [Fact]
    public void Zak01_dostawcy_z_porownaniem_do_poprzedniego_polrocza()
    {
        // Luty–lipiec: FZ 3/2024 DOSTAWCA-TECH 10090; sierpień–styczeń: FZ 1/2024 20000 (DOSTAWCA-TECH) + FZ 2/2024 1000.
        var w = Raport("ZAK-01", "2024-02-01", "2024-07-31");

        var r = Assert.Single(w.Tabela.Rows.Cast<DataRow>());
        // (10090 − 20000)/20000 = −49.55 %, compared exactly as −49.6. A single supplier carries
        // the whole value and falls in class "A".
        Assert.Equal(("DOSTAWCA-TECH", 10090m, 20000m, -49.6m, "A"), ((string)r["kontrahent"], Dec(r, "netto"), Dec(r, "netto_poprz"), Dec(r, "netto_delta_proc"), (string)r["abc"]));
        // The previous average document is 21000/2 = 10500.
        Assert.Equal([("netto", 10090m, 21000m), ("dokumenty", 1m, 2m), ("dostawcy", 1m, 2m), ("sredni_dok", 10090m, 10500m)], RaportySprzedazyTests.Kafle(w));
    }

    [Fact]
    public void Zak02_ceny_zakupu_miesiacami_ostrzegaja_o_mieszaniu_towarow()
    {
        // Styczeń: 20000 + 1000 za 10 + 50 + 100 szt.; lipiec: 9250 + 840 za 5 + 20 szt. (po 1850 i 42).
        var w = Raport("ZAK-02", "2024-01-01", "2024-07-31", p => p.Wymiary = ["miesiac"]);

        // The average price is value over quantity: January 21000/160 = 131.25, July 10090/25 =
        // 403.6.
        Assert.Equal([("2024-01", 131.25m, 10m, 1800m, 3m), ("2024-07", 403.6m, 42m, 1850m, 2m)],
            w.Tabela.Rows.Cast<DataRow>().Select(r => ((string)r["miesiac_e"], Dec(r, "sr_cena"), Dec(r, "cena_min"), Dec(r, "cena_max"), Dec(r, "towary"))));
        // Both months average several different items, which the warning reports.
        Assert.Contains(w.Ostrzezenia, o => o.Contains("kilka różnych asortymentów"));
    }

    [Fact]
    public void Zak05_rejestr_zakupu_i_zamowien_do_dostawcow()
    {
        // Od najnowszej daty dostawcy: FZ 3/2024 (08.07), ZD 2/2024, ZD 1/2024, FZ 2/2024, FZ 1/2024 (zapłacona).
        var w = Raport("ZAK-05", "2024-01-01", "2024-07-31", p => p.Wymiary = ["typ"]);

        // Rows are ordered by the supplier's date, newest first, and ZD orders appear alongside FZ
        // invoices.
        Assert.Equal([("FZ 3/2024", 10090m), ("ZD 2/2024", 800m), ("ZD 1/2024", 9000m), ("FZ 2/2024", 1000m), ("FZ 1/2024", 20000m)],
            w.Tabela.Rows.Cast<DataRow>().Select(r => ((string)r["numer"], Dec(r, "netto"))));
        // Uses this class's Wiersz, declared at the end of the class.
        Assert.Equal("rozliczony", Wiersz(w, "numer", "FZ 1/2024")["rozliczenie"]);
        Assert.Equal("typ", Assert.Single(w.KolumnyWymiarow).Nazwa);
    }

    [Fact]
    public void Zak06_pozycje_zd_obok_faktury_od_najwiekszej_roznicy()
    {
        // FZ 3/2024 realizuje ZD 2/2024 (mysz 40 -> 42, +5 %, 20 szt. = +40) i ZD 1/2024 (laptop 1800 -> 1850, +2,78 %, 5 szt. = +250).
        var w = Raport("ZAK-06", "2024-07-01", "2024-07-31");

        // Rows are ordered by percentage difference: 2/40 = 5 % comes before 50/1800 = 2.78 %,
        // although +40 is smaller than +250.
        Assert.Equal([("ZD 2/2024", 20m, 40m, 42m, 2m, 5m, 40m), ("ZD 1/2024", 5m, 1800m, 1850m, 50m, 2.78m, 250m)],
            w.Tabela.Rows.Cast<DataRow>().Select(r => ((string)r["zam_numer"], Dec(r, "il_real"), Dec(r, "cena_zam"), Dec(r, "cena_fakt"),
                Dec(r, "roznica"), Math.Round(Dec(r, "roznica_proc"), 2), Dec(r, "roznica_wart"))));
    }

    [Fact]
    public void Zam01_lejek_zamowien_od_klientow()
    {
        // Czerwiec–lipiec, ZK: ZK 1/2024 8700 częściowo (FS 4/2024 po 12 dniach, zostaje 2900, termin 05.07 minął),
        // ZK 2/2024 1300 otwarte, ZK 3/2024 anulowane; w kwietniu–maju zamówień nie było.
        var w = Raport("ZAM-01", "2024-06-01", "2024-07-31");

        // Status labels carry numeric prefixes; here the rows run from the largest value down:
        // 8700, 1300, 250.
        Assert.Equal([("3. zrealizowane częściowo", 1m, 8700m), ("1. niezrealizowane", 1m, 1300m), ("5. anulowane", 1m, 250m)],
            w.Tabela.Rows.Cast<DataRow>().Select(r => ((string)r["status"], Dec(r, "liczba"), Dec(r, "wartosc"))));
        Assert.Equal([10000m, 4200m, 8700m, 12m], w.Kpi.Select(k => k.Wartosc!.Value));
        // April–May had no orders, so every tile flags that its comparison has no data.
        Assert.All(w.Kpi, k => Assert.True(k.PorownanieBezDanych));
    }

    [Fact]
    public void Zam04_rejestr_zamowien_ze_statusem_i_opoznieniem()
    {
        var w = Raport("ZAM-04", "2024-06-01", "2024-07-31", p => p.Wymiary = ["status"]);

        // ZK 1/2024 is 5 days late: its deadline is 05.07 and today is 10.07. 2900 of it remains.
        Assert.Equal([("ZK 3/2024", "5. anulowane", 0m, 0m), ("ZD 2/2024", "3. zrealizowane częściowo", 2m, 0m),
                ("ZK 2/2024", "1. niezrealizowane", 0m, 1300m), ("ZD 1/2024", "3. zrealizowane częściowo", 0m, 0m),
                ("ZK 1/2024", "3. zrealizowane częściowo", 5m, 2900m)],
            w.Tabela.Rows.Cast<DataRow>().Select(r => ((string)r["numer"], (string)r["status"], Dec(r, "dni_po_terminie"), Dec(r, "pozostalo"))));
        Assert.Equal("status", Assert.Single(w.KolumnyWymiarow).Nazwa);
    }

    [Fact]
    public void Zam05_pozycja_zk_obok_faktury_tylko_wspolnego_towaru()
    {
        // FS 4/2024 realizuje ZK 1/2024: laptop 2 z 3 szt. po 2800 zamiast 2900; mysz z faktury nie była zamówiona.
        var w = Raport("ZAM-05", "2024-07-01", "2024-07-31");

        var r = Assert.Single(w.Tabela.Rows.Cast<DataRow>());
        // 2800 − 2900 = −100, −100/2900 = −3.45 % and × 2 delivered pieces = −200. There is only
        // one row because the mouse was not ordered.
        Assert.Equal(("FS 4/2024", "ZK 1/2024", 3m, 2m, -100m, -3.45m, -200m), ((string)r["numer"], (string)r["zam_numer"], Dec(r, "il_zam"), Dec(r, "il_real"),
            Dec(r, "roznica"), Math.Round(Dec(r, "roznica_proc"), 2), Dec(r, "roznica_wart")));
    }

    [Fact]
    public void Mag01_ruch_magazynowy_wg_typu()
    {
        // I półrocze: PZ 1, 2 i 4/2024 = 20000 + 1000 + 900 (220 szt.), WZ 1/2024 do faktury 3800, WZ 2/2024 2000, RW 10.
        var w = Raport("MAG-01", "2024-01-01", "2024-06-30", p => p.Wymiary = ["typdok"]);

        // Three PZ documents: 20000 + 1000 + 900 = 21900 for 220 pieces.
        Assert.Equal((3m, 220m, 21900m), (Dec(Wiersz(w, "typdok", "PZ"), "dokumenty"), Dec(Wiersz(w, "typdok", "PZ"), "przychod_il"), Dec(Wiersz(w, "typdok", "PZ"), "przychod")));
        // "WZ (auto)" is the label expected for the WZ created for an invoice, kept apart from the
        // manual WZ.
        Assert.Equal([3800m, 2000m, 10m], new[] { "WZ (auto)", "WZ", "RW" }.Select(t => Dec(Wiersz(w, "typdok", t), "rozchod")));
        // 6 documents, intake 21900, outflow 3800 + 2000 + 10 = 5810, and the difference 21900 −
        // 5810 = 16090.
        Assert.Equal([6m, 21900m, 5810m, 16090m], w.Kpi.Select(k => k.Wartosc!.Value));

        // Przychód i rozchód mają po 5 pozycji (PZ 2 + 1 + 2; WZ 2 + 2, RW 1): magazyny zostają pod swoim kierunkiem.
        var k = Raport("MAG-01", "2024-01-01", "2024-06-30", p => p.Wymiary = ["kierunek", "magazyn"]);
        // Rows are grouped by direction first, then by warehouse: 3 + 2 intake and 4 + 1 outflow
        // positions.
        Assert.Equal([("przychód", "Magazyn Kraków", 3m), ("przychód", "Magazyn główny", 2m), ("rozchód", "Magazyn główny", 4m), ("rozchód", "Magazyn Kraków", 1m)],
            k.Tabela.Rows.Cast<DataRow>().Select(r => ((string)r["kierunek"], (string)r["magazyn"], Dec(r, "pozycje"))));
    }

    [Fact]
    public void Mag02_i_Mag06_dokumenty_magazynowe_bez_faktury()
    {
        // WZ 2/2024 z 15.06 (WZ 1/2024 powstała do faktury); PZ 4/2024 z 10.06 (PZ 1–3/2024 mają FZ).
        var wz = Assert.Single(Raport("MAG-02", "2024-01-01", "2024-07-31").Tabela.Rows.Cast<DataRow>());
        // Each report is expected to return exactly one document without an invoice.
        var pz = Assert.Single(Raport("MAG-06", "2024-01-01", "2024-07-31").Tabela.Rows.Cast<DataRow>());

        Assert.Equal(("BETA", 3400m, 2000m, 6m, 25m), ((string)wz["kontrahent"], Dec(wz, "wartosc"), Dec(wz, "wart_mag"), Dec(wz, "ilosc"), Dec(wz, "najstarszy")));
        Assert.Equal(("Hurtownia Kabel", 900m, 900m, 60m, 30m), ((string)pz["kontrahent"], Dec(pz, "wartosc"), Dec(pz, "wart_mag"), Dec(pz, "ilosc"), Dec(pz, "najstarszy")));
    }

    [Fact]
    public void Mag07_wartosc_magazynu_na_koniec_miesiecy()
    {
        // Rachunek w nagłówku dokumenty.sql: 15400, 14300, 20590.
        var w = Raport("MAG-07", "2024-05-01", "2024-07-31");

        // The delta is month over month: 14300 − 15400 = −1100 and 20590 − 14300 = 6290. The first
        // month gets 0.
        Assert.Equal([("2024-05", 15400m, 0m), ("2024-06", 14300m, -1100m), ("2024-07", 20590m, 6290m)],
            w.Tabela.Rows.Cast<DataRow>().Select(r => ((string)r["miesiac_e"], Dec(r, "wartosc"), Dec(r, "delta"))));
        // Only the "koniec" tile carries a previous value; the other tiles have none.
        Assert.Equal([("koniec", 20590m, 15400m), ("poczatek", 15400m, null), ("maks", 20590m, null), ("miesiace", 3m, null)],
            RaportySprzedazyTests.Kafle(w));
    }

    /// <summary>
    /// Shortcut to the shared lookup, used by the ZAK-05 and MAG-01 tests.
    /// </summary>
    private static DataRow Wiersz(WynikRaportu w, string kol, string wartosc) => RaportySprzedazyTests.Wiersz(w, kol, wartosc);
}
