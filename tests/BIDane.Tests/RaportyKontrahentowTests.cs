/*
 * Runs the customer and supplier (KH) reports on the shared "kontrahenci" database for the second
 * half of 2024, with today fixed at 2024-12-31, and checks rows and KPI tiles against numbers
 * worked out in the comments. Wykonaj sets the default period and context. An optional callback
 * then overrides parameters such as the period, dimensions, pivot granularity, text filters or the
 * row limit. The tests cover ABC ranking, RFM segments, a monthly pivot, buying-rhythm churn,
 * margin and payment scoring, segment breakdowns, the customer card with its name lookup, supplier
 * ranking, master-data audit and a limited register.
 */
using System.Data;
using BI.Dane;
using BI.Dane.Raporty;
using BIDane.Tests.Baza;

namespace BIDane.Tests;

public sealed class BazaKontrahentow() : BazaTestowa("kontrahenci");

[CollectionDefinition("Kontrahenci")]
public class KolekcjaKontrahentow : ICollectionFixture<BazaKontrahentow>;

/// <summary>Raporty kontrahentów (KH) na danych z Baza/kontrahenci.sql: okres II półrocze 2024, dziś 2024-12-31.</summary>
[Collection("Kontrahenci")]
public class RaportyKontrahentowTests(BazaKontrahentow baza)
{
    /// <summary>
    /// The same date serves as the period end and as the report's today, so day counts such as 141
    /// days since purchase are measured from 2024-12-31.
    /// </summary>
    private static readonly DateTime Dzis = new(2024, 12, 31);

    private WynikRaportu Wykonaj(string id, Action<ParametryRaportu>? ustaw = null)
    {
        var par = new ParametryRaportu { Preset = EPresetOkresu.Wlasny, OkresOd = new DateTime(2024, 7, 1), OkresDo = Dzis };
        // The callback runs after the defaults, so it can replace anything set above.
        ustaw?.Invoke(par);
        return SilnikRaportow.Wykonaj(KatalogRaportow.Znajdz(id)!, par, new KontekstRaportu(baza.Polaczenie) { Dzis = Dzis }, default);
    }

    private static IEnumerable<DataRow> Wiersze(WynikRaportu w) => w.Tabela.Rows.Cast<DataRow>();

    /// <summary>Kafel: wartość i wartość z okresu porównania (0, gdy jej nie ma).</summary>
    private static (decimal, decimal) Kpi(WynikRaportu w, string id)
    {
        var k = w.Kpi.Single(x => x.Id == id);
        // A missing comparison value becomes 0, so a real 0 and "no previous period" look the same
        // in asserts.
        return (k.Wartosc!.Value, k.Poprzednia ?? 0);
    }

    [Fact]
    public void KH01_ranking_klientow_z_ABC_i_koncentracja()
    {
        // 25900 netto: OMEGA 46,3 % (A), DELTA do 81,1 % (A, bo przed nią 46,3), GAMMA (B), Kowalski (C).
        var w = Wykonaj("KH-01");

        // The class comes from the cumulative share before each row: OMEGA starts at 0 % and DELTA
        // at 46.3 %, both below 80 % (A). GAMMA starts at 81.1 % (B) and Kowalski at 25800 / 25900
        // ≈ 99.6 % (C).
        Assert.Equal([("OMEGA", 12000m, "A"), ("DELTA", 9000m, "A"), ("GAMMA", 4800m, "B"), ("Kowalski Jan", 100m, "C")],
            Wiersze(w).Select(r => ((string)r["kontrahent"], (decimal)r["netto"], (string)r["abc"])));
        // The 9505 is the comparison-period net.
        Assert.Equal((25900m, 9505m), Kpi(w, "netto"));
        Assert.Equal(2m, Kpi(w, "klasaA").Item1);
    }

    [Fact]
    public void KH02_segmenty_RFM_z_kwintyli_wsrod_czterech_klientow()
    {
        // Kwintyle przy 4 klientach: 1 + i·5/4 = 1, 2, 3, 4. R (dni): DELTA 141, Kowalski 56, GAMMA 21, OMEGA 11 → 1, 2, 3, 4;
        // F (dokumenty): OMEGA 1, Kowalski 1 (remis), DELTA 4, GAMMA 6 → 1, 1, 3, 4.
        var w = Wykonaj("KH-02");

        // The rows are ordered by segment number, not by value. r is days since the last purchase,
        // and its score r_s runs the other way: the fewest days get the highest score.
        Assert.Equal([("GAMMA", 21, 3, 4, "2. Lojalni", "Aktywny"), ("OMEGA", 11, 4, 1, "3. Obiecujący nowi", "Nowy"),
                      ("DELTA", 141, 1, 3, "5. Zagrożeni", "Spada"), ("Kowalski Jan", 56, 2, 1, "6. Uśpieni", "Uśpiony")],
            Wiersze(w).Select(r => ((string)r["kontrahent"], (int)r["r"], (int)r["r_s"], (int)r["f_s"], (string)r["segment"], (string)r["etykieta"])));
        // n counts the customers, and each sN tile counts the customers in segment N, in this
        // fixed order.
        Assert.Equal([("n", 4m), ("s0", 0m), ("s1", 1m), ("s4", 1m), ("s6", 0m)], w.Kpi.Select(k => (k.Id, k.Wartosc!.Value)));
    }

    [Fact]
    public void KH03_obrot_klienta_w_miesiacach_w_kolumnach()
    {
        // DELTA: lipiec 3 × 2250, sierpień 2250, wrzesień bez zakupów.
        var w = Wykonaj("KH-03", p => { p.Wymiary = ["kontrahent"]; p.Przestawna = EGranulacja.Miesiac; });

        var delta = Wiersze(w).Single(r => (string)r["kontrahent"] == "DELTA");
        // Pivot columns are named ok_ plus the month's first day. razem is 6750 + 2250 = 9000.
        Assert.Equal([6750m, 2250m, 9000m], new[] { "ok_20240701", "ok_20240801", "razem" }.Select(k => (decimal)delta[k]));
        // A month with no purchases is DBNull, not 0.
        Assert.Equal(DBNull.Value, delta["ok_20240901"]);
    }

    [Fact]
    public void KH04_utracony_wg_wlasnego_rytmu_a_aktywny_tylko_w_kaflu()
    {
        // DELTA: zakupy co 14 dni, ostatni 08-12 → 141 dni = 10,07 × rytm (> 4 → utracony); 9000 / (42 / 30,4 + 1) mies.
        // GAMMA: rytm 31 dni, 21 dni od zakupu → w rytmie, ukryty przełącznikiem, ale policzony w kaflu.
        var w = Wykonaj("KH-04");

        var r = Assert.Single(Wiersze(w));
        // spoznienie = 141 / 14 ≈ 10.07. The 42 in the potential formula is three 14-day gaps
        // between DELTA's four documents: 9000 / (42 / 30.4 + 1) ≈ 3779.01.
        Assert.Equal(("DELTA", 14, 141, 10.07m, 3779.01m, "Utracony"),
            ((string)r["kontrahent"], (int)r["rytm"], (int)r["dni_od"], (decimal)r["spoznienie"], (decimal)r["potencjal"], (string)r["etykieta"]));
        // akt is 1 because GAMMA is counted in the tile even though the default switch hides its
        // row.
        Assert.Equal([("zagr", 0m), ("utr", 1m), ("pot", 3779.01m), ("akt", 1m)], w.Kpi.Select(k => (k.Id, k.Wartosc!.Value)));
    }

    [Fact]
    public void KH07_marza_rabat_i_scoring_platniczy_klientow()
    {
        // DELTA: rabat 3000 z 12000, spłata 40 dni po terminie (D); GAMMA: 5 dni (B); OMEGA i Kowalski bez spłat.
        var w = Wykonaj("KH-07");

        // Convert.ToString turns DBNull into "", so customers without payments compare as an empty
        // score. rabat_proc 25 = 3000 / (9000 + 3000).
        Assert.Equal([("OMEGA", 40m, 0m, ""), ("DELTA", 20m, 25m, "D"), ("GAMMA", 50m, 0m, "B"), ("Kowalski Jan", 60m, 0m, "")],
            Wiersze(w).Select(r => ((string)r["kontrahent"], (decimal)r["marza_proc"], (decimal)r["rabat_proc"], Convert.ToString(r["scoring"]))));
        // The overall discount share is 3000 / (25900 + 3000) ≈ 10.38 %, discount measured against
        // net plus discount.
        Assert.Equal(10.38m, Math.Round(Kpi(w, "rabat_proc").Item1, 2));
        // No corrections now, one in the comparison period.
        Assert.Equal((0m, 1m), Kpi(w, "korekty"));
    }

    [Fact]
    public void KH08_sprzedaz_wg_grupy_cechy_i_regionu_klienta()
    {
        // Runs KH-08 once per dimension. klienci goes through Convert.ToDecimal because its column
        // type is not fixed here.
        IEnumerable<(string, decimal, decimal)> Segmenty(string wymiar) =>
            Wiersze(Wykonaj("KH-08", p => p.Wymiary = [wymiar])).Select(r => ((string)r[wymiar], (decimal)r["netto"], Convert.ToDecimal(r["klienci"])));

        // Groups and regions each add up to 25900 net, and a customer without a group lands in
        // "(brak)".
        Assert.Equal([("(brak)", 12000m, 1m), ("Hurtownie", 9000m, 1m), ("Stali klienci", 4900m, 2m)], Segmenty("grupakh"));
        // GAMMA ma cechy VIP i Eksport: liczy się w obu, wiersze dają razem więcej niż 25900.
        Assert.Equal([("Eksport", 13800m, 2m), ("(brak)", 12100m, 2m), ("VIP", 4800m, 1m)], Segmenty("cechakh"));
        Assert.Equal([("Południe", 21000m, 2m), ("Centrum", 4900m, 2m)], Segmenty("region"));
    }

    [Fact]
    public void KH09_karta_klienta_znalezionego_po_nazwie()
    {
        // „gamma” pasuje do GAMMA i GAMMA Serwis; pierwszy wiersz równy wpisanej nazwie wygrywa.
        // 24 mies.: FS z 05-10 (500 / 300) i 6 × 800 / 400; otwarta FS 20/2024 984 po terminie 12-24.
        var w = Wykonaj("KH-09", p => p.Filtr("kontrahent_txt").Tekst = "gamma");
        // Reads the wartosc of the one row whose pozycja matches, and throws if none or several
        // match.
        string Wartosc(string pozycja) => (string)Wiersze(w).Single(r => (string)r["pozycja"] == pozycja)["wartosc"];

        Assert.StartsWith("Klient: GAMMA Sp. z o.o. · NIP 1130000011", w.Naglowek);
        // The tiles are compared by position, so their order matters.
        Assert.Equal([5300m, 2700m, 984m, 984m], w.Kpi.Select(k => k.Wartosc!.Value));
        Assert.StartsWith("1 spłat, 1 po terminie; średnie opóźnienie 5 dni", Wartosc("Terminowość (24 mies.)"));
        Assert.Contains("RFM: Aktywny (RFM: 2. Lojalni) · rytm zakupów: Aktywny (rytm 31 dni", Wartosc("Etykieta (segment)"));
        // Sections are picked by their leading digit, 5 or 6.
        Assert.Equal([("5. Top asortyment (okres)", "MYS-01 · Mysz bezprzewodowa", 4800m), ("6. Przestał kupować (kupował w poprzednim okresie)", "KAB-01 · Kabel HDMI 2 m", 500m)],
            Wiersze(w).Where(r => ((string)r["sekcja"]).StartsWith('5') || ((string)r["sekcja"]).StartsWith('6'))
                .Select(r => ((string)r["sekcja"], (string)r["pozycja"], (decimal)r["kwota"])));
    }

    [Fact]
    public void KH09_niejednoznaczny_tekst_daje_liste_a_nieznany_komunikat()
    {
        // "GAM" equals neither name, so the report lists the candidates and gives no KPIs. An
        // unknown text yields a single message row.
        var lista = Wykonaj("KH-09", p => p.Filtr("kontrahent_txt").Tekst = "GAM");
        var brak = Wykonaj("KH-09", p => p.Filtr("kontrahent_txt").Tekst = "Nieznany");

        Assert.Equal(["GAMMA", "GAMMA Serwis"], Wiersze(lista).Select(r => (string)r["pozycja"]));
        Assert.Empty(lista.Kpi);
        Assert.Equal("Nie znaleziono kontrahenta pasującego do „Nieznany”.", (string)Assert.Single(Wiersze(brak))["pozycja"]);
    }

    [Fact]
    public void KH13_ranking_dostawcow_z_korektami_i_zobowiazaniami()
    {
        // Hurtownia Kabel: FZ 2000 i KFZ −100, zobowiązanie 2460 po terminie 09-16; poprzednio FZ 1/2024 i 2/2024.
        var w = Wykonaj("KH-13");

        // Hurtownia Kabel's net 1900 is FZ 2000 minus the −100 correction.
        Assert.Equal([("DOSTAWCA-TECH", 9000m, 0m, 0m, 0m, "A"), ("Hurtownia Kabel", 1900m, 1m, -100m, 2460m, "B")],
            Wiersze(w).Select(r => ((string)r["kontrahent"], (decimal)r["netto"], Convert.ToDecimal(r["korekty"]), (decimal)r["korekty_wart"],
                (decimal)r["zob_po_terminie"], (string)r["abc"])));
        // 10900 = 9000 + 1900, against 21000 in the comparison period.
        Assert.Equal((10900m, 21000m), Kpi(w, "netto"));
        Assert.Equal(2460m, Kpi(w, "zobowiazania").Item1);
    }

    [Fact]
    public void KH17_audyt_kartoteki_od_najwiecej_problemow()
    {
        var w = Wykonaj("KH-17");

        // Sorted by descending problem count; within equal counts the names appear alphabetically.
        Assert.Equal([("OMEGA", 4), ("Vento SA", 4), ("DOSTAWCA-TECH", 3), ("Hurtownia Kabel", 3), ("STARY Handel", 3),
                      ("Kowalski Jan", 2), ("BETA", 1), ("GAMMA", 1), ("GAMMA Serwis", 1)],
            Wiersze(w).Select(r => ((string)r["nazwa"], Convert.ToInt32(r["problemy_n"]))));
        // Problems are joined with ", ", and their number matches problemy_n (4 for OMEGA).
        Assert.Equal("firma bez NIP, bez e-maila, bez grupy, bez opiekuna", Wiersze(w).First()["problemy"]);
        Assert.Equal(("nieaktywny z należnościami, bez zakupów ponad 2 lata, zły kod pocztowy lub brak województwa", 1230m),
            Wiersze(w).Where(r => (string)r["nazwa"] == "STARY Handel").Select(r => ((string)r["problemy"], (decimal)r["saldo"])).Single());
        Assert.Equal("zdublowany NIP", Wiersze(w).Last()["problemy"]);
    }

    [Fact]
    public void KH18_kartoteka_z_obrotem_w_okresie_uciety_limitem_i_grupowana()
    {
        // Aktywni kontrahenci od największego obrotu w okresie (jest ich 10); limit 3 ucina resztę z ostrzeżeniem.
        var w = Wykonaj("KH-18", p => { p.LimitWierszy = 3; p.Wymiary = ["region"]; });

        // LimitWierszy 3 keeps the three largest turnovers, and GAMMA's 984 overdue matches the
        // open invoice seen in the KH-09 card.
        Assert.Equal([("OMEGA", 12000m, 4800m, 0m, "Południe"), ("DELTA", 9000m, 1800m, 0m, "Południe"), ("GAMMA", 4800m, 2400m, 984m, "Centrum")],
            Wiersze(w).Select(r => ((string)r["nazwa"], (decimal)r["netto"], (decimal)r["marza"], (decimal)r["po_terminie"], (string)r["region"])));
        // Only "region" becomes a dimension column.
        Assert.Equal("region", Assert.Single(w.KolumnyWymiarow).Nazwa);
    }
}
