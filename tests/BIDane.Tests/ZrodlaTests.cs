/*
 * Exercises the report sources on the shared "Baza" database: one test runs every catalogued
 * report that has a source over 2024 and gathers any failures, another checks SPR-01's March
 * figures against February.
 */
using System.Data;
using BI.Dane;
using BI.Dane.Raporty;
using BIDane.Tests.Baza;

namespace BIDane.Tests;

/// <summary>Źródła danych (Zrodla) na firmie testowej przez SerwerSql.</summary>
[Collection("Baza")]
public class ZrodlaTests(BazaTestowa baza)
{
    private static ParametryRaportu Okres(string od, string @do) => new()
    {
        Preset = EPresetOkresu.Wlasny, OkresOd = DateTime.Parse(od), OkresDo = DateTime.Parse(@do)
    };

    [Fact]
    public void Kazdy_raport_ze_zrodlem_wykonuje_sie_bez_bledu_SQL()
    {
        // Parametry domyślne, tylko okres = rok danych firmy, żeby zapytania szły po wierszach.
        var ctx = new KontekstRaportu(baza.Polaczenie) { Dzis = new DateTime(2024, 7, 1) };
        var bledy = new List<string>();
        // Exceptions are collected with the report id instead of stopping the loop, so one failing
        // query does not hide the rest.
        foreach (var def in KatalogRaportow.Wszystkie.Where(d => d.Zrodlo != null))
            try { SilnikRaportow.Wykonaj(def, Okres("2024-01-01", "2024-12-31"), ctx, default); }
            catch (Exception e) { bledy.Add(def.Id + ": " + e.Message); }

        Assert.Empty(bledy);
    }

    [Fact]
    public void Sprzedaz_w_czasie_miesiacami_z_porownaniem_do_poprzedniego_miesiaca()
    {
        // Marzec 2024: FS 2/2024 = 700 EUR × 4,30 = 3010 netto, 1 dokument.
        // Luty (okres poprzedni): FS 1/2024 6000 + PA 1/2024 75 + KFS 1/2024 −80 = 5995 netto, 3 dokumenty.
        var w = SilnikRaportow.Wykonaj(KatalogRaportow.Znajdz("SPR-01")!, Okres("2024-03-01", "2024-03-31"),
            new KontekstRaportu(baza.Polaczenie), default);

        var r = Assert.Single(w.Tabela.Rows.Cast<DataRow>());
        // The 3010 comes from a EUR invoice converted at 4.30 (700 × 4.30). netto_poprz repeats
        // February's 5995 on the March row.
        Assert.Equal(("2024-03", 3010m, 1m, 5995m), ((string)r["miesiac_e"], (decimal)r["netto"], Convert.ToDecimal(r["dokumenty"]), (decimal)r["netto_poprz"]));
        // marza_proc is left out of this comparison.
        Assert.Equal([("netto", 3010m, 5995m), ("marza", 1210m, 2205m), ("dokumenty", 1m, 3m)],
            w.Kpi.Where(k => k.Id != "marza_proc").Select(k => (k.Id, k.Wartosc!.Value, k.Poprzednia!.Value)));
    }
}
