using System.Data;
using BI.Dane;
using BI.Dane.Raporty;
using BIDane.Tests.Baza;

namespace BIDane.Tests;

public sealed class BazaTowarow() : BazaTestowa("towary");

[CollectionDefinition("Towary")]
public class KolekcjaTowarow : ICollectionFixture<BazaTowarow>;

/// <summary>Raporty asortymentowe (TOW) na firmie testowej z danymi towary.sql; dziś = 1.07.2024.</summary>
[Collection("Towary")]
public class RaportyTowarowTests(BazaTowarow baza)
{
    private const string Lap = "LAP-01 · Laptop Vento 14", Mon = "MON-01 · Monitor 24 cale";

    private WynikRaportu Wykonaj(string id, string od, string @do, Action<ParametryRaportu>? ustaw = null)
    {
        var par = new ParametryRaportu { Preset = EPresetOkresu.Wlasny, OkresOd = DateTime.Parse(od), OkresDo = DateTime.Parse(@do) };
        ustaw?.Invoke(par);
        return SilnikRaportow.Wykonaj(KatalogRaportow.Znajdz(id)!, par,
            new KontekstRaportu(baza.Polaczenie) { Dzis = new DateTime(2024, 7, 1) }, default);
    }

    private static IEnumerable<DataRow> Wiersze(WynikRaportu w) => w.Tabela.Rows.Cast<DataRow>();

    private static decimal? D(DataRow r, string kolumna) => r[kolumna] is DBNull ? null : Math.Round(Convert.ToDecimal(r[kolumna]), 2);

    private static (decimal, decimal?) Kpi(WynikRaportu w, string id) =>
        w.Kpi.Where(k => k.Id == id).Select(k => (Math.Round(k.Wartosc!.Value, 2), k.Poprzednia)).Single();

    [Fact]
    public void TOW01_klasy_ABC_wg_narastajacego_udzialu_przed_wierszem_i_stan_obok_sprzedazy()
    {
        // I półrocze: netto 11605. Udział narastająco przed wierszem: LAP 0 % (A), MON 72,5 % (A, choć z nim suma przekracza 80 %),
        // MYS 94,9 % (B), USL 97,6 % (C), KAB 99,4 % (C). Usługa nie ma stanu.
        var w = Wykonaj("TOW-01", "2024-01-01", "2024-06-30");

        Assert.Equal([(Lap, 8410m, "A", 7m), (Mon, 2600m, "A", 6m), ("MYS-01 · Mysz bezprzewodowa", 320m, "B", 46m),
                      ("USL-01 · Montaż i konfiguracja", 200m, "C", null), ("KAB-01 · Kabel HDMI 2 m", 75m, "C", 96m)],
            Wiersze(w).Select(r => ((string)r["towar"], D(r, "netto")!.Value, (string)r["abc"], D(r, "stan"))));
    }

    [Fact]
    public void TOW03_rotacja_i_dni_zapasu_ze_sprzedazy_okresu()
    {
        // Czerwiec (30 dni): MON sprzedany 8 + 1 szt., koszt 2400 + 350; stan 2 + 4 szt. za 600 + 1400.
        // Średnio 0,3 szt./dzień -> 6 / 0,3 = 20 dni; rotacja 2750 / 2000. Całość: 175 szt. / 0,3 = 583,33 dni.
        var w = Wykonaj("TOW-03", "2024-06-01", "2024-06-30");

        var mon = Wiersze(w).Single(r => (string)r["towar"] == Mon);
        Assert.Equal((6m, 2000m, 9m, 2750m, 1.38m, 20m),
            (D(mon, "stan"), D(mon, "wartosc"), D(mon, "sprzedaz_il"), D(mon, "koszt_sprz"), D(mon, "rotacja"), D(mon, "dni_zapasu")));
        Assert.Null(D(Wiersze(w).Single(r => (string)r["towar"] == Lap), "dni_zapasu"));
        Assert.Equal((18000m, 18000m), Kpi(w, "wartosc"));
        Assert.Equal((2750m, 0m), Kpi(w, "koszt_sprz"));
        Assert.Equal(583.33m, Kpi(w, "dni_zapasu").Item1);
    }

    [Fact]
    public void TOW04_martwy_zapas_bez_sprzedazy_w_okresie_wg_wieku_najstarszej_dostawy()
    {
        // II kwartał: bez sprzedaży leżą LAP, MYS (dostawy 10.01 -> 173 dni) i KAB (15.01 -> 168 dni; ostatnia sprzedaż LAP 1.03
        // -> 122 dni) oraz ZAS (15.05.2023 -> 413 dni, nigdy niesprzedany). W I kwartale martwe były MON (2000) i ZAS (600).
        var w = Wykonaj("TOW-04", "2024-04-01", "2024-06-30", p => p.Wymiary = ["wiek"]);

        Assert.Equal([("2. 3–6 mies.", 149m, 15400m, 122m, 168m), ("4. ponad 12 mies.", 20m, 600m, 99999m, 413m)],
            Wiersze(w).Select(r => ((string)r["wiek"], D(r, "stan")!.Value, D(r, "wartosc")!.Value, D(r, "ostatnia_sprz")!.Value, D(r, "ostatnia_dost")!.Value)));
        Assert.Equal((16000m, 2600m), Kpi(w, "wartosc"));
    }

    [Fact]
    public void TOW05_stan_na_dzien_wstecz_bez_rezerwacji_a_dzis_z_rezerwacjami()
    {
        // 29.02.2024: bez FS 2/2024 (1.03, laptop) i RW 1/2024 (5.03, kabel), przed monitorami; ZAS z 2023 r. jest.
        // Gł.: LAP 8 x 1800 + MYS 46 x 40; Kraków: KAB 97 x 10 + ZAS 20 x 30. Rezerwacja 3 laptopów liczy się tylko dziś.
        var w = Wykonaj("TOW-05", "2024-07-01", "2024-07-01", p => p.Filtr("dzien").Tekst = "2024-02-29");
        var dzis = Wykonaj("TOW-05", "2024-07-01", "2024-07-01");

        Assert.Equal([("Magazyn główny", 54m, 16240m, 0m), ("Magazyn Kraków", 117m, 1570m, 0m)],
            Wiersze(w).Select(r => ((string)r["magazyn"], D(r, "stan")!.Value, D(r, "wartosc")!.Value, D(r, "rez")!.Value)));
        Assert.Equal((18000m, 3m), (Kpi(dzis, "wartosc").Item1, Kpi(dzis, "rez").Item1));
    }

    [Fact]
    public void TOW06_braki_ponizej_minimum_nadwyzki_ponad_optimum_i_zamowione_u_dostawcow()
    {
        // MON/gł. 2 < min 8 -> brak 6; MON/Kr. 4 = opt 4 -> w normie; LAP, MYS, KAB, ZAS ponad optimum o 2 + 16 + 46 + 10.
        // W drodze: ZD 1/2024 5 laptopów, ZD 2/2024 10 monitorów.
        var w = Wykonaj("TOW-06", "2024-07-01", "2024-07-01", p => p.Wymiary = ["sytuacja"]);

        Assert.Equal([("1. brak (poniżej minimum)", 2m, 6m, 0m), ("2. w normie", 4m, 0m, 0m), ("3. ponad stan optymalny", 169m, 0m, 74m)],
            Wiersze(w).Select(r => ((string)r["sytuacja"], D(r, "stan")!.Value, D(r, "brak_il")!.Value, D(r, "nadw_il")!.Value)).OrderBy(x => x.Item1));
        Assert.Equal([1m, 6m, 4m, 15m], w.Kpi.Select(k => k.Wartosc!.Value));
    }

    [Fact]
    public void TOW07_propozycja_zamowienia_gdy_dostepne_nie_pokrywa_czasu_dostawy_i_bufora()
    {
        // Czerwiec: MON/gł. 8 szt. / 30 dni; dostępne 2 <= 8/30 x (5 dni dostawy + 7 bufora) = 3,2 -> zamówić
        // 8/30 x (5 + 7 + 30) - 2 = 9,2 szt. x cena ewid. 300 = 2760. MON/Kr. ma 4 + 10 w drodze, LAP nie schodzi.
        var w = Wykonaj("TOW-07", "2024-06-01", "2024-06-30");

        var r = Assert.Single(Wiersze(w));
        Assert.Equal(("DOSTAWCA-TECH", Mon, 3.2m, 9.2m, 2760m),
            ((string)r["dostawca"], (string)r["towar"], D(r, "punkt")!.Value, D(r, "do_zamowienia")!.Value, D(r, "koszt_zam")!.Value));
    }

    [Fact]
    public void TOW08_marza_pozycji_sprzedaz_ponizej_kosztu_i_marza_z_cennika()
    {
        // II kwartał: FS 4/2024 8 x 250 = 2000 przy koszcie 2400 (-20 %), FS 5/2024 600 przy 350; cennik 600 / kalk. 300 = 50 %.
        // I kwartał: netto 5400 + 400 + 200 + 75 + 3010 - 80 = 9005, koszt 5590.
        var w = Wykonaj("TOW-08", "2024-04-01", "2024-06-30");

        var r = Assert.Single(Wiersze(w));
        Assert.Equal((Mon, 2600m, -150m, 1m, -400m, -20m, 50m), ((string)r["towar"], D(r, "netto")!.Value, D(r, "marza")!.Value,
            D(r, "poz_ponizej")!.Value, D(r, "strata_ponizej")!.Value, D(r, "marza_min")!.Value, D(r, "marza_plan")!.Value));
        Assert.Equal((2600m, 9005m), Kpi(w, "netto"));
        Assert.Equal((-150m, 3415m), Kpi(w, "marza"));
    }

    [Fact]
    public void TOW11_sprzedaz_wg_grupy_ze_stanem_grupy_i_wg_producenta()
    {
        // I półrocze: Elektronika = LAP 8410 + MON 2600 (stan 7 + 6), Akcesoria = MYS 320 + KAB 75 (stan 46 + 96 + ZAS 20).
        var w = Wykonaj("TOW-11", "2024-01-01", "2024-06-30");
        var prod = Wykonaj("TOW-11", "2024-01-01", "2024-06-30", p => p.Wymiary = ["producent"]);

        Assert.Equal([("Elektronika", 11010m, 94.87m, 13m), ("Akcesoria", 395m, 3.40m, 162m), ("Usługi", 200m, 1.72m, null)],
            Wiersze(w).Select(r => ((string)r["grupatw"], D(r, "netto")!.Value, D(r, "udzial")!.Value, D(r, "stan"))));
        Assert.Equal([("Vento SA", 11010m), ("(brak)", 520m), ("Hurtownia Kabel", 75m)],
            Wiersze(prod).Select(r => ((string)r["producent"], D(r, "netto")!.Value)));
    }

    [Fact]
    public void TOW19_audyt_kartoteki_najwiecej_problemow_na_gorze()
    {
        var w = Wykonaj("TOW-19", "2024-07-01", "2024-07-01");

        Assert.Equal([("MYS-02", 5m, "bez grupy, bez ceny sprzedaży, bez dostawcy, nigdy niesprzedany, zdublowana nazwa"),
                      ("ZAS-01", 2m, "bez kodu kreskowego, nigdy niesprzedany"), ("MYS-01", 1m, "zdublowana nazwa")],
            Wiersze(w).Select(r => ((string)r["symbol"], D(r, "problemy_n")!.Value, (string)r["problemy"])));
    }

    [Fact]
    public void TOW20_rejestr_towarow_wg_nazwy_z_limitem_wierszy_i_grupowaniem()
    {
        var w = Wykonaj("TOW-20", "2024-07-01", "2024-07-01", p => { p.LimitWierszy = 3; p.Wymiary = ["grupa", "nazwa"]; });

        Assert.Equal(["KAB-01", "LAP-01", "MON-01"], Wiersze(w).Select(r => (string)r["symbol"]));
        var mon = Wiersze(w).Last();
        Assert.Equal((6m, 2000m, new DateTime(2024, 5, 10), new DateTime(2024, 6, 20)),
            (D(mon, "stan")!.Value, D(mon, "wartosc")!.Value, (DateTime)mon["ostatnia_dost"], (DateTime)mon["ostatnia_sprz"]));
        Assert.Equal(["grupa"], w.KolumnyWymiarow.Select(k => k.Nazwa));
    }
}
