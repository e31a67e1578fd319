/*
 * Runs the finance reports through SilnikRaportow against one shared "finanse" database and
 * compares their rows and KPI tiles with hand-computed numbers. Each test calls Wykonaj, which
 * builds a custom-period ParametryRaportu and fixes the report's today at 2024-07-10, so ageing
 * and overdue days do not depend on the clock. The small helpers then turn the DataTable rows and
 * KPI list into tuples for Assert.Equal.
 */
using System.Data;
using BI.Dane;
using BI.Dane.Raporty;
using BIDane.Tests.Baza;

namespace BIDane.Tests;

public sealed class BazaFinansow() : BazaTestowa("finanse");

/// <summary>
/// xUnit creates one BazaFinansow for the "Finanse" collection and passes it to the test class
/// constructor, so every test here reads the same database.
/// </summary>
[CollectionDefinition("Finanse")]
public class KolekcjaFinansow : ICollectionFixture<BazaFinansow>;

/// <summary>Raporty finansowe (FIN-01..03, KH-11, KH-12) na firmie z finanse.sql; dziś = 2024-07-10, liczby z nagłówka finanse.sql.</summary>
[Collection("Finanse")]
public class RaportyFinansoweTests(BazaFinansow baza)
{
    /// <summary>
    /// The period defaults to 2024-01-01 through today. The dimension and the switch are applied
    /// only when given, and the measures are copied into the list, which stays empty when none are
    /// passed.
    /// </summary>
    private WynikRaportu Wykonaj(string id, string? wymiar = null, string? przelacznik = null, string od = "2024-01-01", string @do = "2024-07-10",
        params string[] miary)
    {
        var par = new ParametryRaportu { Preset = EPresetOkresu.Wlasny, OkresOd = DateTime.Parse(od), OkresDo = DateTime.Parse(@do), Miary = [.. miary] };
        if (wymiar != null) par.Wymiary = [wymiar];
        // A report switch is sent as a filter whose text is "1".
        if (przelacznik != null) par.Filtry.Add(new WartoscFiltru(przelacznik) { Tekst = "1" });
        return SilnikRaportow.Wykonaj(KatalogRaportow.Znajdz(id)!, par, new KontekstRaportu(baza.Polaczenie) { Dzis = new DateTime(2024, 7, 10) }, default);
    }

    private static IEnumerable<DataRow> Wiersze(WynikRaportu w) => w.Tabela.Rows.Cast<DataRow>();
    /// <summary>
    /// Turns DBNull into null and rounds other values to 2 places using Math.Round's default
    /// to-even rule, so 4.9333 becomes 4.93.
    /// </summary>
    private static decimal? Dni(object o) => o is DBNull ? null : Math.Round(Convert.ToDecimal(o), 2);
    /// <summary>
    /// Single throws if the tile id is missing or repeated, and .Value throws if the tile has no
    /// value.
    /// </summary>
    private static decimal Kpi(WynikRaportu w, string id) => w.Kpi.Single(k => k.Id == id).Wartosc!.Value;

    [Fact]
    public void Naleznosci_w_przedzialach_wieku_i_tylko_po_terminie_dluznicy_z_najstarsza()
    {
        // The rows are sorted by the bucket key przedzial_k, so the assert does not depend on the
        // engine's row order. The buckets sum to 26307.30, the saldo tile, and without the "w
        // terminie" 6150 they give 20157.30, the po_terminie tile.
        var w = Wykonaj("FIN-01", "przedzial");
        Assert.Equal([("1. w terminie", 6150m), ("2. 1–7 dni", 12300m), ("3. 8–14 dni", 500m), ("4. 15–30 dni", 425m), ("5. 31–60 dni", 2000m),
                      ("6. 61–90 dni", 1230m), ("7. ponad 90 dni", 3702.30m)],
            Wiersze(w).OrderBy(r => r["przedzial_k"]).Select(r => ((string)r["przedzial"], (decimal)r["saldo"])));
        Assert.Equal((26307.30m, 20157.30m, 4m), (Kpi(w, "saldo"), Kpi(w, "po_terminie"), Kpi(w, "dluznicy")));

        // The overdue-only rows add up to the same 20157.30 (14300 + 4127.30 + 1230 + 500).
        // najstarsza is converted with Convert.ToInt32 because its column type is not fixed here.
        var po = Wykonaj("FIN-01", przelacznik: "tylko_po_terminie");
        Assert.Equal([("ALFA", 14300m, 31), ("BETA", 4127.30m, 101), ("GAMMA", 1230m, 81), ("Kowalski Jan", 500m, 12)],
            Wiersze(po).Select(r => ((string)r["kontrahent"], (decimal)r["saldo"], Convert.ToInt32(r["najstarsza"]))));
    }

    [Fact]
    public void Zobowiazania_kalendarz_platnosci_tygodniami()
    {
        var w = Wykonaj("FIN-02", "termin_t", miary: ["saldo", "po_terminie", "ten_tydzien", "do_30"]);

        Assert.Equal([("2024-W07 (12.02)", 1230m, 1230m, 0m, 0m), ("2024-W27 (01.07)", 4100m, 4100m, 0m, 0m),
                      ("2024-W28 (08.07)", 4100m, 0m, 4100m, 4100m), ("2024-W32 (05.08)", 4100m, 0m, 0m, 4100m)],
            Wiersze(w).Select(r => ((string)r["termin_t_e"], (decimal)r["saldo"], (decimal)r["po_terminie"], (decimal)r["ten_tydzien"], (decimal)r["do_30"])));
        // saldo is the four weeks together (13530) and po_terminie the two past weeks (1230 +
        // 4100). do_7 equals the week of 08.07, which contains today, and ten_miesiac equals the
        // two July weeks (8200).
        Assert.Equal((13530m, 5330m, 4100m, 8200m), (Kpi(w, "saldo"), Kpi(w, "po_terminie"), Kpi(w, "do_7"), Kpi(w, "ten_miesiac")));
    }

    [Fact]
    public void Terminowosc_miesiacami_z_porownaniem_i_DSO()
    {
        // II kwartał: Kowalski 800 po 45 dniach (D); czerwiec ALFA 4150 i BETA 620,50 przed terminem (A).
        // I kwartał (firma.sql): ALFA 5000 + 2380, (30000 + 47600) / 7380 = 10,51. DSO = 26307,30 / 37951,65 × 365.
        var w = Wykonaj("FIN-03", od: "2024-04-01", @do: "2024-06-30");

        // May is absent. June's amount is 4150 + 620.50.
        Assert.Equal([("2024-04", 800m, 45m, "D — ponad 30 dni"), ("2024-06", 4770.50m, -4.87m, "A — w terminie")],
            Wiersze(w).Select(r => ((string)r["miesiac_e"], (decimal)r["kwota"], Dni(r["sr_opoznienie"])!.Value, (string)r["scoring"])));
        // Take(2) relies on kwota and sr_opoznienie being the first two tiles. The current 2.29 is
        // amount-weighted: (800 × 45 + 4770.50 × −4.87) / 5570.50 ≈ 2.29.
        Assert.Equal([("kwota", 5570.50m, 7380m), ("sr_opoznienie", 2.29m, 10.51m)],
            w.Kpi.Take(2).Select(k => (k.Id, Math.Round(k.Wartosc!.Value, 2), Math.Round(k.Poprzednia!.Value, 2))));
        // The formula above gives about 253.01, so the exact 253.0 means the DSO tile is already
        // rounded. nal_po equals the FIN-01 overdue total.
        Assert.Equal((253.0m, 20157.30m, 31m), (Kpi(w, "dso"), Kpi(w, "nal_po"), Kpi(w, "nal_sr")));
    }

    [Fact]
    public void Przekroczenia_limitu_ze_scoringiem_i_klient_bez_splat()
    {
        // GAMMA: jedyne rozliczenie w sesji wstępnej, więc bez opóźnienia i scoringu.
        var w = Wykonaj("KH-11", przelacznik: "tylko_przekroczenia");

        // 230 over at 123 % implies a limit of 1000 and a balance of 1230 for GAMMA, the same 1230
        // that FIN-01 shows as overdue.
        Assert.Equal([("ALFA", 102.25m, 450m, 4.93m, "B"), ("GAMMA", 123m, 230m, null, "")],
            Wiersze(w).Select(r => ((string)r["kontrahent"], Math.Round((decimal)r["wykorzystanie"], 2), (decimal)r["przekroczenie"],
                Dni(r["opoznienie"]), (string)r["scoring"])));
    }

    [Fact]
    public void Terminowosc_klientow_scoring_i_rekomendacja()
    {
        var w = Wykonaj("KH-12");

        // The rows come in descending amount. ALFA's 11530 is its first-quarter 7380 plus June's
        // 4150.
        Assert.Equal([("ALFA", 3, 11530m, 4.93m, "B — do 7 dni", "bez zmian"), ("Kowalski Jan", 1, 800m, 45m, "D — ponad 30 dni", "przedpłata lub gotówka"),
                      ("BETA", 1, 620.50m, -4m, "A — w terminie", "można wydłużyć termin / podnieść limit")],
            Wiersze(w).Select(r => ((string)r["kontrahent"], Convert.ToInt32(r["splaty"]), (decimal)r["kwota"], Dni(r["sr_opoznienie"])!.Value,
                (string)r["scoring"], (string)r["rekomendacja"])));
    }
}
