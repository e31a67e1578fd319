/*
 * Tests that need no database: period presets and shifts, comparison periods with their slot
 * numbering, and the SQL and parameters built for a register report with dictionary, text and
 * number filters.
 */
using System.Data;
using System.Globalization;
using BI.Dane;
using BI.Dane.Raporty;

namespace BIDane.Tests;

public class OkresyIZapytaniaTests
{
    private static DateTime D(string s) => DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Periods are shown as Od/Do. The expected values show that Do is exclusive, the day after the
    /// last included day.
    /// </summary>
    private static string Tekst(Okres o) => $"{o.Od:yyyy-MM-dd}/{o.Do:yyyy-MM-dd}";

    // 2026-05-13 to środa, 2026-05-17 niedziela.
    [Theory]
    [InlineData(EPresetOkresu.Dzis, "2026-05-13", "2026-05-13/2026-05-14")]
    [InlineData(EPresetOkresu.Wczoraj, "2026-05-13", "2026-05-12/2026-05-13")]
    [InlineData(EPresetOkresu.TenTydzien, "2026-05-13", "2026-05-11/2026-05-18")]
    [InlineData(EPresetOkresu.TenTydzien, "2026-05-17", "2026-05-11/2026-05-18")]
    [InlineData(EPresetOkresu.TenMiesiac, "2026-05-13", "2026-05-01/2026-06-01")]
    [InlineData(EPresetOkresu.TenKwartal, "2026-05-13", "2026-04-01/2026-07-01")]
    [InlineData(EPresetOkresu.TenRok, "2026-05-13", "2026-01-01/2027-01-01")]
    [InlineData(EPresetOkresu.Ostatnie30Dni, "2026-05-13", "2026-04-14/2026-05-14")]
    [InlineData(EPresetOkresu.Ostatnie90Dni, "2026-05-13", "2026-02-13/2026-05-14")]
    [InlineData(EPresetOkresu.Ostatnie365Dni, "2026-05-13", "2025-05-14/2026-05-14")]
    [InlineData(EPresetOkresu.PoprzedniMiesiac, "2026-05-13", "2026-04-01/2026-05-01")]
    [InlineData(EPresetOkresu.PoprzedniRok, "2026-05-13", "2025-01-01/2026-01-01")]
    [InlineData(EPresetOkresu.Wlasny, "2026-05-13", "2026-01-01/2026-05-14")]
    public void ZPresetu(EPresetOkresu preset, string dzis, string okres)
        => Assert.Equal(okres, Tekst(Okres.ZPresetu(preset, D(dzis).AddHours(15))));

    [Fact]
    public void Poprzedni_MiesiacamiAlboDniami_RokWczesniej()
    {
        // A quarter steps back by whole months, so April–June becomes January–March. The 10-day
        // range 11–20 May steps back ten days to 1–10 May.
        Assert.Equal("2026-01-01/2026-04-01", Tekst(new Okres(D("2026-04-01"), D("2026-07-01")).Poprzedni()));
        Assert.Equal("2026-05-01/2026-05-11", Tekst(new Okres(D("2026-05-11"), D("2026-05-21")).Poprzedni()));
        // Pusty zakres cofa się o jeden dzień.
        Assert.Equal("2026-05-12/2026-05-13", Tekst(new Okres(D("2026-05-13"), D("2026-05-13")).Poprzedni()));
        // Going a year back from 29 February 2024 gives 28 February 2023, since 2023 has no 29
        // February.
        Assert.Equal("2023-02-28/2023-03-01", Tekst(new Okres(D("2024-02-29"), D("2024-03-01")).RokWczesniej()));
    }

    // Bieżący okres do dziś, porównanie z tymi samymi dniami; ten sam dzień w obu okresach trafia do tego samego slotu.
    [Theory]
    [InlineData(EZakresPorownania.Tydzien, "2026-05-11/2026-05-14", "2026-05-11/2026-05-18", "2026-05-04/2026-05-07", "2026-05-04/2026-05-11", 7, 2)]
    [InlineData(EZakresPorownania.Miesiac, "2026-05-01/2026-05-14", "2026-05-01/2026-06-01", "2025-05-01/2025-05-14", "2025-05-01/2025-06-01", 31, 12)]
    [InlineData(EZakresPorownania.Rok, "2026-01-01/2026-05-14", "2026-01-01/2027-01-01", "2025-01-01/2025-05-14", "2025-01-01/2026-01-01", 12, 4)]
    public void OkresyPorownania(EZakresPorownania zakres, string biezacy, string biezacyPelny,
        string poprzedni, string poprzedniPelny, int slotow, int slot)
    {
        // Wednesday 13 May 2026.
        var dzis = D("2026-05-13");
        var z = Pulpit.OkresyPorownania(zakres, dzis);

        Assert.Equal(new[] { biezacy, biezacyPelny, poprzedni, poprzedniPelny },
            new[] { z.Biezacy, z.BiezacyPelny, z.Poprzedni, z.PoprzedniPelny }.Select(Tekst));
        Assert.Equal(slotow, z.Slotow);
        // Slots count from 0. For the week, Wednesday after Monday 11 May is slot 2. For the
        // month, the 13th is slot 12. For the year, May is slot 4.
        Assert.Equal(slot, z.Slot(dzis, z.BiezacyPelny.Od));
        // The matching day is a year earlier for month and year comparisons and seven days earlier
        // for the week. It must land in the same slot as today.
        Assert.Equal(slot, z.Slot(z.RokDoRoku ? dzis.AddYears(-1) : dzis.AddDays(-7), z.PoprzedniPelny.Od));
    }

    // Warunki filtrów rejestru: słownik (4 magazyny), tekst (LIKE / '=' dokładnie), liczba (domyślna 30).
    [Theory]
    [InlineData("1,2,3", "=AB_C", "", "NOT (d.MagId IN (@f0))|k.Nazwa LIKE @f1|d.Dni > @f2", "f0=4 f1=AB[_]C f2=30")]
    [InlineData("2,9", "50%_[x]", "5000000000000", "d.MagId IN (@f0)|k.Nazwa LIKE @f1|d.Dni > @f2", "f0=2 f1=%50[%][_][[]x]% f2=2000000000")]
    [InlineData("9", "=", "1,5", "1 = 0|k.Nazwa LIKE @f0|d.Dni > @f1", "f0=%=% f1=1.5")]
    [InlineData("", " ", "abc", "", "")]
    public void Rejestr_OkresIFiltry(string magazyny, string klient, string dni, string warunki, string parametry)
    {
        // The source template has {joins}, {okres} and {filtry} placeholders. Daty gives two date
        // columns, and Join registers "k" so that only filters requiring it pull the join in.
        var zrodlo = new ZrodloDanych("test", "FROM T d {joins} WHERE 1 = 1{okres}{filtry}")
            .Daty("d.Data", "d.DataMag").Join("k", "JOIN K k ON k.Id = d.K");
        // In the cases above, choosing 1,2,3 of four entries gives NOT IN with the unchosen 4.
        // Choosing "2,9" keeps only 2, and "9" alone gives 1 = 0. "=AB_C" matches exactly with '_'
        // escaped, while plain text is wrapped in '%'. 5000000000000 becomes 2000000000 and "1,5"
        // becomes 1.5. Blank text, an empty number and "abc" add no condition.
        var def = new DefinicjaRaportu("T-01", EModul.Dokumenty, "", "Test", "").Rejestr(zrodlo)
            .Kolumna(new KolumnaRejestru("nr", "Numer", "d.Nr", EFormat.Tekst))
            .Filtr(new DefinicjaFiltru("mag", "Magazyn", ESlownik.Magazyny, "d.MagId IN ({in})")
                { Pozycje = new[] { "1", "2", "3", "4" }.Select(x => new PozycjaSlownika(x, "M" + x)).ToList() })
            .Filtr(new DefinicjaFiltru("kli", "Klient", ETypFiltru.Tekst, "k.Nazwa LIKE {p}").Wymaga("k"))
            .Filtr(new DefinicjaFiltru("dni", "Dni", ETypFiltru.Liczba, "d.Dni > {p}", "30"));
        // With ETypDaty.Sprzedazy the expected SQL filters on d.DataMag, the second column passed
        // to Daty. OkresDo 31 May becomes @do 1 June, an exclusive bound.
        var par = new ParametryRaportu { TypDaty = ETypDaty.Sprzedazy, OkresOd = D("2026-05-01"), OkresDo = D("2026-05-31") };
        par.Filtr("mag").Wybrane = magazyny.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
        par.Filtr("kli").Tekst = klient;
        par.Filtr("dni").Tekst = dni;

        // With a limit of 100 the expected SQL asks for TOP (101).
        var q = BudowniczyZapytania.ZbudujRejestr(def, par, par.Okres, new KontekstRaportu(null), 100);

        // The join appears only when the text filter is active, because that filter is the only
        // one that requires "k".
        string join = string.IsNullOrWhiteSpace(klient) ? "" : "JOIN K k ON k.Id = d.K";
        string where = string.Concat(warunki.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(w => "\n  AND (" + w + ")"));
        Assert.Equal($"SELECT TOP (101) d.Nr AS [nr]\nFROM T d {join} WHERE 1 = 1 AND d.DataMag >= @od AND d.DataMag < @do{where}\nORDER BY 1 DESC", q.Sql);
        // The "dni" entry is 31 in every case, the day count from 1 May to 1 June. The f0, f1…
        // names follow only the filters that produced a condition.
        Assert.Equal(new object[] { D("2026-05-01"), D("2026-06-01"), 31 }, new[] { q.Parametry["od"], q.Parametry["do"], q.Parametry["dni"] });
        // A filter parameter may be stored as an IDataParameter or as a bare value, and both are
        // unwrapped before comparison.
        Assert.Equal(parametry, string.Join(" ", q.Parametry.Where(p => p.Key.StartsWith('f')).OrderBy(p => p.Key)
            .Select(p => p.Key + "=" + Convert.ToString(p.Value is IDataParameter dp ? dp.Value : p.Value, CultureInfo.InvariantCulture))));
    }
}
