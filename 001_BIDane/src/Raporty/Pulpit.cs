/*
 * Computes the dashboard tiles listed in Kafle by running catalogue reports with parameters that
 * Par builds for fixed periods. KPI tiles turn report totals into Kpi objects through Z and Wart,
 * reading either the report's own KPIs or its first table row. Comparison tiles run a report three
 * times: TabelaPorownania and Dosyp spread the rows into fixed day or month slots, and the delta
 * comes from a separate same-days run. Chart, list and alert tiles reshape or trim result tables.
 * Every tile carries the report id and the parameters it links to.
 */
using System.Data;
using System.Globalization;

namespace BI.Dane.Raporty;

/// <summary>
/// Kafle i wskaźniki pulpitu — liczone tym samym SilnikRaportow co raporty.
/// </summary>
public static class Pulpit
{
    /// <summary>
    /// Looks up the report by id in the catalogue and runs it through SilnikRaportow with the given
    /// parameters, context and token.
    /// </summary>
    static WynikRaportu Raport(string id, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
        => SilnikRaportow.Wykonaj(KatalogRaportow.Znajdz(id), par, ctx, ct);

    /// <summary>Parametry raportu: okres + porównanie + wymiary grupowania.</summary>
    public static ParametryRaportu Par(Okres? o, EPorownanie porownanie, params string[] wymiary)
    {
        // Wymiary becomes a list of the given dimensions, which is empty rather than null when
        // none are passed.
        var p = new ParametryRaportu
        {
            Porownanie = porownanie,
            Wymiary = [.. wymiary],
        };
        // A given period switches the preset to Wlasny and stores its inclusive last day, which
        // ParametryRaportu.Okres turns back into the same half-open range. With null, the
        // constructor's current-year default stays in place.
        if (o != null) { p.Preset = EPresetOkresu.Wlasny; p.OkresOd = o.Od; p.OkresDo = o.DoWlacznie; }
        return p;
    }

    /// <summary>
    /// Each helper ends on the day after today, so today is included.
    /// </summary>
    public static Okres Dzis(DateTime dzis) => new(dzis.Date, dzis.Date.AddDays(1));
    public static Okres Mtd(DateTime dzis) => new(new DateTime(dzis.Year, dzis.Month, 1), dzis.Date.AddDays(1));
    public static Okres Ytd(DateTime dzis) => new(new DateTime(dzis.Year, 1, 1), dzis.Date.AddDays(1));
    /// <summary>
    /// Starts 11 months before the first day of the current month. For example, in mid-May the
    /// range runs from 1 June of the previous year to tomorrow: twelve calendar months, with the
    /// current month partial.
    /// </summary>
    public static Okres Ostatnie12Miesiecy(DateTime dzis) => new(new DateTime(dzis.Year, dzis.Month, 1).AddMonths(-11), dzis.Date.AddDays(1));
    public static Okres Ostatnie365(DateTime dzis) => new(dzis.Date.AddDays(-364), dzis.Date.AddDays(1));

    /// <summary>
    /// Reads the named column of the first row as a decimal using invariant culture. A null table,
    /// no rows, a missing column, or a null or DBNull value all give null, so single-row totals can
    /// be read without further checks.
    /// </summary>
    static decimal? Wart(DataTable? t, string kol)
        => t is { Rows.Count: > 0 } && t.Columns.Contains(kol) && t.Rows[0][kol] is not (null or DBNull)
            ? Convert.ToDecimal(t.Rows[0][kol], CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// The value comes from the report's matching Kpi when there is one, and otherwise from the
    /// first table row. The format is taken from the result column, then the Kpi, then defaults to
    /// Kwota. An explicit wzrostDobry wins over the report's flag, which wins over true. Comparison
    /// fields come only from the report Kpi, so without one Poprzednia stays null.
    /// </summary>
    static Kpi Z(WynikRaportu w, string miara, string nazwa, string? opis = null, bool? wzrostDobry = null)
    {
        var k = w.Kpi.FirstOrDefault(x => x.Id == miara);
        var kol = w.Kolumny.FirstOrDefault(x => x.Nazwa == miara);
        return new()
        {
            Id = miara, Nazwa = nazwa,
            Opis = opis ?? kol?.Opis,
            Format = kol?.Format ?? k?.Format ?? EFormat.Kwota,
            Wartosc = k != null ? k.Wartosc : Wart(w.Tabela, miara),
            Poprzednia = k?.Poprzednia, OpisPorownania = k?.OpisPorownania, PorownanieBezDanych = k?.PorownanieBezDanych ?? false,
            WzrostDobry = wzrostDobry ?? k?.WzrostDobry ?? true,
        };
    }

    static WynikKafla Sprzedaz(KontekstRaportu ctx, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var dzis = ctx.Dzis;
        // Dzień: dziś vs wczoraj.
        var dP = Par(Dzis(dzis), EPorownanie.PoprzedniOkres);
        // Miesiąc: od początku miesiąca vs ten sam okres bezpośrednio przed; rok: YTD vs rok wcześniej.
        var m = Par(Mtd(dzis), EPorownanie.PoprzedniOkres);
        // Only the month run lists its measures explicitly; the day and year runs use the report's
        // default measures. The month parameters are also the set the tile links to.
        m.Miary = ["netto", "marza_proc", "dokumenty", "sredni_dok"];
        var r = Par(Ytd(dzis), EPorownanie.RokWczesniej);
        // The three runs are sequential and share one context and token, so CzasMs covers all of
        // them.
        var rDz = Raport("SPR-01", dP, ctx, ct);
        var rM = Raport("SPR-01", m, ctx, ct);
        var rR = Raport("SPR-01", r, ctx, ct);
        var mtd = Mtd(dzis);
        // Counts the days of the month so far. For example, on the 15th the range 1st to 16th
        // gives 15, which is used in the MTD description.
        var dniMies = mtd.LiczbaDni;
        return new WynikKafla
        {
            RaportId = "SPR-01", Parametry = m, CzasMs = sw.ElapsedMilliseconds,
            Podpis = $"miesiąc: {mtd} · rok: od {Ytd(dzis).Od.ToString("d", CultureInfo.CurrentCulture)}",
            Wskazniki =
            {
                Z(rDz, "netto", "Dziś", "Sprzedaż netto dziś; porównanie z wczoraj."),
                Z(rM, "netto", "Miesiąc (MTD)",
                    $"Sprzedaż netto od początku miesiąca ({dniMies} dni); porównanie z {dniMies} dniami bezpośrednio przed początkiem miesiąca (jak „poprzedni okres” w raporcie)."),
                Z(rR, "netto", "Rok (YTD)", "Sprzedaż netto od początku roku; porównanie z tym samym okresem rok wcześniej."),
                Z(rM, "marza_proc", "Marża % (MTD)"),
                Z(rM, "dokumenty", "Dokumenty (MTD)"),
                Z(rM, "sredni_dok", "Średni koszyk (MTD)", "Sprzedaż netto / liczba dokumentów od początku miesiąca."),
            },
        };
    }

    static WynikKafla Naleznosci(KontekstRaportu ctx, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Both runs use the default current-year parameters with no comparison. The second sets
        // the tylko_po_terminie text filter to "1", and only its dluznicy value is shown.
        var f = Par(null, EPorownanie.Brak);
        var rF = Raport("FIN-01", f, ctx, ct);
        var d = Par(null, EPorownanie.Brak);
        d.Filtr("tylko_po_terminie").Tekst = "1";
        var rD = Raport("FIN-01", d, ctx, ct);
        return new WynikKafla
        {
            RaportId = "FIN-01", Parametry = f, CzasMs = sw.ElapsedMilliseconds, Podpis = "stan na dziś",
            Wskazniki =
            {
                Z(rF, "saldo", "Należności ogółem", null, false),
                Z(rF, "po_terminie", "Przeterminowane", null, false),
                Z(rD, "dluznicy", "Dłużnicy po terminie", "Kontrahenci z co najmniej jedną należnością po terminie.", false),
                Z(rF, "najstarsza", "Najstarsza (dni po terminie)", null, false),
            },
        };
    }

    static WynikKafla Zobowiazania(KontekstRaportu ctx, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var p = Par(null, EPorownanie.Brak);
        // One run supplies all four KPIs. The tile links to a fresh parameter set without this
        // measure list.
        p.Miary = ["saldo", "po_terminie", "do_7", "ten_miesiac", "dluznicy"];
        var rp = Raport("FIN-02", p, ctx, ct);
        return new WynikKafla
        {
            RaportId = "FIN-02", Parametry = Par(null, EPorownanie.Brak), CzasMs = sw.ElapsedMilliseconds, Podpis = "stan na dziś",
            Wskazniki =
            {
                Z(rp, "saldo", "Zobowiązania ogółem", null, false),
                Z(rp, "po_terminie", "Po terminie", null, false),
                Z(rp, "do_7", "Do zapłaty w 7 dni", null, false),
                Z(rp, "ten_miesiac", "Termin w tym miesiącu", null, false),
            },
        };
    }

    static WynikKafla Magazyn(KontekstRaportu ctx, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var stany = Par(null, EPorownanie.Brak);
        // Stock value and item count come from TOW-05 with its default measures; shortage counts
        // and ordered quantities come from TOW-06.
        var rs = Raport("TOW-05", stany, ctx, ct);
        var braki = Par(null, EPorownanie.Brak);
        braki.Miary = ["braki_n", "zamowione"];
        var rb = Raport("TOW-06", braki, ctx, ct);
        return new WynikKafla
        {
            RaportId = "TOW-05", Parametry = stany, CzasMs = sw.ElapsedMilliseconds, Podpis = "stan na dziś",
            Wskazniki =
            {
                Z(rs, "wartosc", "Wartość magazynu"),
                Z(rs, "sku", "Towary ze stanem"),
                Z(rb, "braki_n", "Poniżej minimum (pozycje)", "Towar × magazyn ze stanem poniżej minimum (raport „Stany minimalne”).", false),
                Z(rb, "zamowione", "W drodze (ZD)", "Ilość na otwartych zamówieniach do dostawców."),
            },
        };
    }

    static WynikKafla Zamowienia(KontekstRaportu ctx, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Orders are read over the last 365 days including today, and the same range is used for
        // the link.
        var p = Par(Ostatnie365(ctx.Dzis), EPorownanie.Brak);
        p.Miary = ["niezreal", "niezreal_n", "opoznione", "opoznione_n"];
        var r = Raport("ZAM-01", p, ctx, ct);
        return new WynikKafla
        {
            RaportId = "ZAM-01", Parametry = Par(Ostatnie365(ctx.Dzis), EPorownanie.Brak), CzasMs = sw.ElapsedMilliseconds, Podpis = "ZK z ostatnich 365 dni",
            Wskazniki =
            {
                Z(r, "niezreal", "Niezrealizowane (wartość)"),
                Z(r, "niezreal_n", "Niezrealizowane (liczba)"),
                Z(r, "opoznione", "Opóźnione (wartość)", null, false),
                Z(r, "opoznione_n", "Opóźnione (liczba)", null, false),
            },
        };
    }

    static WynikKafla WzBezFaktury(KontekstRaportu ctx, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var p = Par(Ostatnie365(ctx.Dzis), EPorownanie.Brak);
        // A single MAG-02 run over the last 365 days feeds all three KPIs.
        p.Miary = ["dokumenty", "wartosc", "najstarszy"];
        var r = Raport("MAG-02", p, ctx, ct);
        return new WynikKafla
        {
            RaportId = "MAG-02", Parametry = Par(Ostatnie365(ctx.Dzis), EPorownanie.Brak), CzasMs = sw.ElapsedMilliseconds, Podpis = "stan na dziś",
            Wskazniki =
            {
                Z(r, "dokumenty", "WZ bez faktury", null, false),
                Z(r, "wartosc", "Do zafakturowania (netto)"),
                Z(r, "najstarszy", "Najstarsze (dni)", null, false),
            },
        };
    }

    // 12 miesięcy sprzedaży netto i marży % obok sprzedaży z tych samych miesięcy rok wcześniej.
    static WynikKafla Wykres12(KontekstRaportu ctx, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The comparison run covers the same twelve months moved back one year through
        // RokWczesniej, and it asks only for netto.
        var o = Ostatnie12Miesiecy(ctx.Dzis);
        var biez = Par(o, EPorownanie.Brak, "miesiac");
        biez.Miary = ["netto", "marza", "marza_proc"];
        var rB = Raport("SPR-01", biez, ctx, ct);
        var rok = Par(o.RokWczesniej(), EPorownanie.Brak, "miesiac");
        rok.Miary = ["netto"];
        var rR = Raport("SPR-01", rok, ctx, ct);

        // The target table has one row per calendar month: a hidden date key, an MM.yyyy label,
        // current net, year-earlier net, and margin percentage.
        var t = new DataTable();
        t.Columns.Add("miesiac", typeof(DateTime));
        t.Columns.Add("miesiac_e", typeof(string));
        t.Columns.Add("netto", typeof(decimal));
        t.Columns.Add("netto_rok", typeof(decimal));
        t.Columns.Add("marza_proc", typeof(decimal));

        // Rows are indexed by their month date, and rows whose month is not a DateTime are
        // skipped. ToDictionary needs unique months; a repeated month throws.
        var wierszeB = rB.Tabela.Rows.Cast<DataRow>().Where(r => r["miesiac"] is DateTime)
            .ToDictionary(r => (DateTime)r["miesiac"], r => r);
        var wierszeR = rR.Tabela.Rows.Cast<DataRow>().Where(r => r["miesiac"] is DateTime)
            .ToDictionary(r => ((DateTime)r["miesiac"]).AddYears(1), r => r); // klucz = data „tego” miesiąca

        // Walks month starts from o.Od while they are before o.Do. Because o.Do is tomorrow, the
        // current month comes last and the table gets twelve rows. A lookup only matches when the
        // report's month value equals this first-of-month date exactly.
        for (var d = o.Od; d < o.Do; d = d.AddMonths(1))
        {
            // A missing or null net value becomes 0, while a missing margin stays DBNull. When
            // TryGetValue fails, a0 is null, which is why the margin is guarded by a0 != null.
            t.Rows.Add(
                d,
                d.ToString("MM.yyyy", CultureInfo.InvariantCulture),
                wierszeB.TryGetValue(d, out var a0) && a0["netto"] is not DBNull ? Convert.ToDecimal(a0["netto"], CultureInfo.InvariantCulture) : 0m,
                wierszeR.TryGetValue(d, out var a1) && a1["netto"] is not DBNull ? Convert.ToDecimal(a1["netto"], CultureInfo.InvariantCulture) : 0m,
                (object?)(a0 != null && a0["marza_proc"] is not DBNull ? Convert.ToDecimal(a0["marza_proc"], CultureInfo.InvariantCulture) : DBNull.Value));
        }

        // The result is built by hand with only Okres set, so no comparison period is attached.
        var w = new WynikRaportu { Tabela = t, Okres = o };
        w.Kolumny.Add(new() { Nazwa = "miesiac", Naglowek = "Miesiąc", Format = EFormat.Data, Wymiar = true, Ukryta = true, WymiarId = "miesiac", Granulacja = EGranulacja.Miesiac });
        // The visible label takes its key from the hidden miesiac column via KolumnaKlucza, and it
        // is the only column registered in KolumnyWymiarow.
        var lbl = new KolumnaWyniku { Nazwa = "miesiac_e", Naglowek = "Miesiąc", Format = EFormat.Tekst, Wymiar = true, Sumowanie = ESumowanie.Brak, WymiarId = "miesiac", Granulacja = EGranulacja.Miesiac, KolumnaKlucza = "miesiac" };
        w.Kolumny.Add(lbl);
        w.Kolumny.Add(new() { Nazwa = "netto", Naglowek = "Sprzedaż netto", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma });
        w.Kolumny.Add(new() { Nazwa = "netto_rok", Naglowek = "Rok wcześniej", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma });
        // Uses Brak because margin percentages are not added across months.
        w.Kolumny.Add(new() { Nazwa = "marza_proc", Naglowek = "Marża %", Format = EFormat.Procent, Sumowanie = ESumowanie.Brak });
        w.KolumnyWymiarow.Add(lbl);

        // The link uses the same twelve months with year-earlier comparison, although both queries
        // ran without comparison.
        return new WynikKafla { RaportId = "SPR-01", Parametry = Par(o, EPorownanie.RokWczesniej, "miesiac"), Wynik = w, CzasMs = sw.ElapsedMilliseconds, Podpis = o.ToString() };
    }

    /// <summary>Porównanie bieżącego okresu z poprzednim: tydzień, miesiąc lub rok.</summary>
    public static ZakresPorownania OkresyPorownania(EZakresPorownania zakres, DateTime dzis)
    {
        dzis = dzis.Date;
        var kultura = CultureInfo.CurrentCulture;
        var p = new ZakresPorownania { Zakres = zakres };
        switch (zakres)
        {
            case EZakresPorownania.Tydzien:
            {
                // Finds Monday of the current week using the same formula as Okres.ZPresetu.
                var pon = dzis.AddDays(-(((int)dzis.DayOfWeek + 6) % 7)); // poniedziałek bieżącego tygodnia
                p.BiezacyPelny = new Okres(pon, pon.AddDays(7));
                p.Biezacy = new Okres(pon, dzis.AddDays(1));
                p.PoprzedniPelny = new Okres(pon.AddDays(-7), pon);
                // Covers the same weekdays last week: on a Wednesday, the end is today − 7 + 1
                // (exclusive), giving Monday to Wednesday of the previous week.
                p.Poprzedni = new Okres(pon.AddDays(-7), dzis.AddDays(-6)); // te same dni tygodnia
                p.Wymiar = "dzien";
                p.Slotow = 7;
                // The slot is the number of days since the start date passed in, so 0 is Monday
                // and 6 is Sunday; Dosyp passes a different start for each run.
                p.Slot = (d, od) => (int)(d.Date - od).TotalDays;
                // Slot i maps to DayOfWeek (i + 1) % 7, so slot 0 gives Monday and slot 6 gives
                // Sunday (0). Names come from the culture captured when this method ran.
                p.Etykieta = i => kultura.DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)((i + 1) % 7));
                p.NazwaBiezacego = "ten tydzień";
                break;
            }
            case EZakresPorownania.Miesiac:
            {
                var start = new DateTime(dzis.Year, dzis.Month, 1);
                // The slot count follows the current month, and year-earlier days beyond it are
                // skipped; for example, 29 February of a leap year has no slot when the current
                // February has 28 days.
                var dni = DateTime.DaysInMonth(dzis.Year, dzis.Month);
                p.BiezacyPelny = new Okres(start, start.AddMonths(1));
                p.Biezacy = new Okres(start, dzis.AddDays(1));
                // Year over year: both the full and the partial current month are shifted back one
                // year.
                p.PoprzedniPelny = p.BiezacyPelny.RokWczesniej();
                p.Poprzedni = p.Biezacy.RokWczesniej();
                p.Wymiar = "dzien";
                p.Slotow = dni;
                // The slot is the day of the month minus one; the start date is ignored.
                p.Slot = (d, od) => d.Day - 1;
                p.Etykieta = i => (i + 1).ToString(kultura);
                p.RokDoRoku = true;
                p.NazwaBiezacego = "ten miesiąc";
                break;
            }
            default:
            {
                var start = new DateTime(dzis.Year, 1, 1);
                p.BiezacyPelny = new Okres(start, start.AddYears(1));
                p.Biezacy = new Okres(start, dzis.AddDays(1));
                p.PoprzedniPelny = p.BiezacyPelny.RokWczesniej();
                p.Poprzedni = p.Biezacy.RokWczesniej();
                p.Wymiar = "miesiac";
                p.Slotow = 12;
                // Twelve month slots. A date's slot is its month minus one, so rows from either
                // year land in the same month slot.
                p.Slot = (d, od) => d.Month - 1;
                p.Etykieta = i => kultura.DateTimeFormat.GetAbbreviatedMonthName(i + 1);
                p.RokDoRoku = true;
                p.NazwaBiezacego = "ten rok";
                break;
            }
        }
        return p;
    }

    /// <summary>Źródło do porównania: sprzedaż netto (faktury, paragony, korekty) lub zamówienia od klientów (ZK).</summary>
    class ZrodloPorownania
    {
        /// <summary>
        /// This value is written into the typdok filter when orders are compared.
        /// </summary>
        public const string TypZK = "ZK";
        public bool Zamowienia;

        public string Raport => Zamowienia ? "ZAM-01" : "SPR-01";
        public string Kwota => Zamowienia ? "wartosc" : "netto";
        public string Liczba => Zamowienia ? "liczba" : "dokumenty";
        public string NazwaKwoty => Zamowienia ? "Wartość netto zamówień od klientów (ZK)" : "Sprzedaż netto (faktury, paragony, korekty)";
        public string NazwaLiczby => Zamowienia ? "Liczba zamówień od klientów (ZK)" : "Liczba dokumentów sprzedaży (faktury, paragony, korekty)";
    }

    static ParametryRaportu ParPorownania(ZrodloPorownania zr, Okres o, EPorownanie porownanie, string? wymiar)
    {
        // Without a dimension the report is not grouped, so Wart can read its single total row.
        // With one, rows come per day or month for Dosyp.
        var p = wymiar == null ? Par(o, porownanie) : Par(o, porownanie, wymiar);
        p.Miary = [zr.Kwota, zr.Liczba];
        // Order comparisons narrow the report by setting the typdok filter to the single key ZK.
        if (zr.Zamowienia) p.Filtr("typdok").Wybrane = [ZrodloPorownania.TypZK];
        return p;
    }

    static WynikKafla Porownanie(KontekstRaportu ctx, CancellationToken ct, bool zamowienia, EZakresPorownania zakres)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var z = OkresyPorownania(zakres, ctx.Dzis);
        var zr = new ZrodloPorownania { Zamowienia = zamowienia };

        // The current partial period, grouped by slot, fills the current column pair.
        var rB = Raport(zr.Raport, ParPorownania(zr, z.Biezacy, EPorownanie.Brak, z.Wymiar), ctx, ct);
        // The full previous period, also grouped, fills the comparison pair, so the table covers
        // the whole earlier period, not just the days up to today's point.
        var rP = Raport(zr.Raport, ParPorownania(zr, z.PoprzedniPelny, EPorownanie.Brak, z.Wymiar), ctx, ct);
        var rPTeSameDni = Raport(zr.Raport, ParPorownania(zr, z.Poprzedni, EPorownanie.Brak, null), ctx, ct); // te same dni poprzedniego okresu — do delty

        var dane = TabelaPorownania(z, zr, rB.Tabela, rP.Tabela);
        var nazwaPor = $"{z.NazwaPorownania} ({z.Poprzedni})";
        // Current totals are summed from the slot table, so only rows that landed in a slot count.
        // The decimal cast holds because every cell starts at 0m.
        var sumaB = dane.Tabela.Rows.Cast<DataRow>().Sum(r => (decimal)r["biez"]);
        var sumaBD = dane.Tabela.Rows.Cast<DataRow>().Sum(r => (decimal)r["biez_n"]);

        // The tile links to the full current period with year-earlier or previous-period
        // comparison, depending on RokDoRoku; for orders it keeps the ZK filter.
        var w = new WynikKafla
        {
            RaportId = zr.Raport, Wynik = dane, CzasMs = sw.ElapsedMilliseconds,
            Parametry = ParPorownania(zr, z.BiezacyPelny, z.RokDoRoku ? EPorownanie.RokWczesniej : EPorownanie.PoprzedniOkres, z.Wymiar),
            Podpis = $"{z.Biezacy} vs {z.NazwaPorownania} {z.Poprzedni} (te same dni); wykres: cały okres porównawczy",
        };

        // The no-data flag checks the full previous run, while Poprzednia comes from the same-days
        // run and falls back to 0, which makes Kpi.DeltaProc null.
        bool brakPoprz = rP.Tabela == null || rP.Tabela.Rows.Count == 0;
        w.Wskazniki.Add(new Kpi
        {
            Id = "kwota", Nazwa = zr.NazwaKwoty, Format = EFormat.Kwota, Wartosc = sumaB,
            PorownanieBezDanych = brakPoprz, OpisPorownania = nazwaPor,
            Opis = $"Wartość netto w okresie {z.Biezacy}; delta wobec tych samych dni: {z.Poprzedni}.",
            Poprzednia = Wart(rPTeSameDni.Tabela, zr.Kwota) ?? 0m,
        });
        w.Wskazniki.Add(new Kpi
        {
            Id = "liczba", Nazwa = zr.NazwaLiczby, Format = EFormat.Liczba, Wartosc = sumaBD,
            PorownanieBezDanych = brakPoprz, OpisPorownania = nazwaPor,
            Opis = $"Liczba dokumentów w okresie {z.Biezacy}; delta wobec tych samych dni: {z.Poprzedni}.",
            Poprzednia = Wart(rPTeSameDni.Tabela, zr.Liczba) ?? 0m,
        });
        return w;
    }

    // Tabela porównawcza: slot, etykieta, bieżący vs poprzedni okres (kwota + liczba).
    static WynikRaportu TabelaPorownania(ZakresPorownania z, ZrodloPorownania zr, DataTable? biez, DataTable? poprz)
    {
        // Every slot gets a row up front, filled with zeros, so the row index equals the slot
        // number and Dosyp can address rows by index. Slots with no data show 0.
        var t = new DataTable();
        t.Columns.Add("slot", typeof(int));
        t.Columns.Add("etykieta", typeof(string));
        t.Columns.Add("biez", typeof(decimal));
        t.Columns.Add("poprz", typeof(decimal));
        t.Columns.Add("biez_n", typeof(decimal));
        t.Columns.Add("poprz_n", typeof(decimal));
        for (var i = 0; i < z.Slotow; i++)
            t.Rows.Add(i, z.Etykieta(i), 0m, 0m, 0m, 0m);

        // The current source fills biez and biez_n; the previous source fills poprz and poprz_n.
        Dosyp(t, biez, z, zr, biezacy: true);
        Dosyp(t, poprz, z, zr, biezacy: false);

        var w = new WynikRaportu { Tabela = t, Okres = z.Biezacy, OkresPorownania = z.Poprzedni };
        // The label column takes its key from the hidden slot column and is the only column in
        // KolumnyWymiarow.
        var etykieta = new KolumnaWyniku { Nazwa = "etykieta", Naglowek = z.Wymiar == "miesiac" ? "Miesiąc" : "Dzień", Format = EFormat.Tekst, Wymiar = true, Sumowanie = ESumowanie.Brak, WymiarId = "etykieta", KolumnaKlucza = "slot" };
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "slot", Naglowek = "Nr", Format = EFormat.Liczba, Wymiar = true, Ukryta = true, WymiarId = "etykieta" });
        w.Kolumny.Add(etykieta);
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "biez", Naglowek = $"{zr.NazwaKwoty} — {z.NazwaBiezacego}", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "poprz", Naglowek = $"{zr.NazwaKwoty} — {z.NazwaPorownania}", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "biez_n", Naglowek = $"{zr.NazwaLiczby} — {z.NazwaBiezacego}", Format = EFormat.Liczba, Sumowanie = ESumowanie.Suma });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "poprz_n", Naglowek = $"{zr.NazwaLiczby} — {z.NazwaPorownania}", Format = EFormat.Liczba, Sumowanie = ESumowanie.Suma });
        w.KolumnyWymiarow.Add(etykieta);
        return w;
    }

    // Dodaje kwotę i liczbę z wierszy datowanych do odpowiednich slotów; wiersze bez daty lub spoza zakresu slotów są pomijane.
    static void Dosyp(DataTable t, DataTable? zrodlo, ZakresPorownania z, ZrodloPorownania zr, bool biezacy)
    {
        if (zrodlo == null || !zrodlo.Columns.Contains(z.Wymiar)) return;
        // The start date matters only for week slots, which count days from it. For example, a
        // previous-week row two days after PoprzedniPelny.Od lands in slot 2, which is Wednesday.
        var od = biezacy ? z.Biezacy.Od : z.PoprzedniPelny.Od;
        var kwota = biezacy ? "biez" : "poprz";
        // Each count column is named after its amount column plus _n.
        var liczba = kwota + "_n";
        foreach (DataRow row in zrodlo.Rows)
        {
            if (row[z.Wymiar] is not DateTime d) continue;
            var idx = z.Slot(d, od);
            if (idx < 0 || idx >= z.Slotow) continue;
            // Values are added to the existing cell, so several rows in one slot are summed;
            // DBNull counts as 0.
            t.Rows[idx][kwota] = (decimal)t.Rows[idx][kwota] + (row[zr.Kwota] is DBNull ? 0m : Convert.ToDecimal(row[zr.Kwota], CultureInfo.InvariantCulture));
            t.Rows[idx][liczba] = (decimal)t.Rows[idx][liczba] + (row[zr.Liczba] is DBNull ? 0m : Convert.ToDecimal(row[zr.Liczba], CultureInfo.InvariantCulture));
        }
    }

    static WynikKafla TopKlienci(KontekstRaportu ctx, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Month-to-date sales by customer with net and margin. The link uses the same period with
        // previous-period comparison.
        var p = Par(Mtd(ctx.Dzis), EPorownanie.Brak, "kontrahent");
        p.Miary = ["netto", "marza_proc"];
        var r = Raport("SPR-01", p, ctx, ct);
        // Rows with a null customer key are dropped before trimming, so they cannot take a
        // top-five place, and the caption then notes the removal.
        var usunieto = UsunWierszeBezKlucza(r, "kontrahent_k");
        // Keeps the first five rows in the order the report returned them.
        Utnij(r, 5);
        return new WynikKafla { RaportId = "KH-01", Parametry = Par(Mtd(ctx.Dzis), EPorownanie.PoprzedniOkres, "kontrahent"), Wynik = r, CzasMs = sw.ElapsedMilliseconds, Podpis = Mtd(ctx.Dzis) + (usunieto ? " · bez sprzedaży paragonowej bez kontrahenta" : "") };
    }

    static WynikKafla TopTowary(KontekstRaportu ctx, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Works like the customer list, but rows without a key are kept.
        var p = Par(Mtd(ctx.Dzis), EPorownanie.Brak, "towar");
        p.Miary = ["netto", "ilosc"];
        var r = Raport("SPR-01", p, ctx, ct);
        Utnij(r, 5);
        return new WynikKafla { RaportId = "TOW-01", Parametry = Par(Mtd(ctx.Dzis), EPorownanie.PoprzedniOkres, "towar"), Wynik = r, CzasMs = sw.ElapsedMilliseconds, Podpis = Mtd(ctx.Dzis).ToString() };
    }

    static WynikKafla Aging(KontekstRaportu ctx, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var p = Par(null, EPorownanie.Brak, "przedzial");
        p.Miary = ["saldo", "dokumenty"];
        var r = Raport("FIN-01", p, ctx, ct);
        // Copies the rows, ordered by the przedzial label with ordinal comparison, into a clone
        // with the same columns. A table without that column is left as returned.
        if (r.Tabela is { } t && t.Columns.Contains("przedzial"))
        {
            var w = t.Clone();
            foreach (var row in t.Rows.Cast<DataRow>().OrderBy(x => Convert.ToString(x["przedzial"]), StringComparer.Ordinal))
                w.ImportRow(row);
            r.Tabela = w;
        }
        return new WynikKafla { RaportId = "FIN-01", Parametry = Par(null, EPorownanie.Brak, "przedzial"), Wynik = r, CzasMs = sw.ElapsedMilliseconds, Podpis = "stan na dziś" };
    }

    static WynikKafla Alerty(KontekstRaportu ctx, CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // CzasMs is set at the end, once all runs are done.
        var wyn = new WynikKafla { CzasMs = 0, Podpis = "stan na dziś" };
        var dzis = ctx.Dzis;

        // Each check below runs one report, reads a total with Wart, and adds an alert only when
        // the total is positive. A null total compares false with > 0, so missing data raises no
        // alert.
        var ile = Par(Ostatnie365(dzis), EPorownanie.Brak);
        ile.Miary = ["pozycje_zam", "koszt_zam"];
        var rDoZam = Raport("TOW-07", ile, ctx, ct);
        var doZam = Wart(rDoZam.Tabela, "pozycje_zam");
        var koszt = Wart(rDoZam.Tabela, "koszt_zam");
        if (doZam > 0)
            wyn.Alerty.Add(new Alert
            {
                Poziom = 1, RaportId = "TOW-07", Parametry = Par(Ostatnie365(dzis), EPorownanie.Brak), Liczba = doZam, Kwota = koszt,
                Tekst = $"{Licz(doZam, "pozycja (towar w magazynie) do zamówienia", "pozycje (towar w magazynie) do zamówienia", "pozycji (towar w magazynie) do zamówienia")} — zapas skończy się przed dostawą, szacowany koszt {Kw(koszt)}",
            });

        var braki = Par(null, EPorownanie.Brak);
        braki.Miary = ["braki_n"];
        // Shortages are read as a current state with no period. The alert opens TOW-06 with
        // tylko_braki set to "1".
        var n = Wart(Raport("TOW-06", braki, ctx, ct).Tabela, "braki_n");
        if (n > 0)
        {
            var p = Par(null, EPorownanie.Brak);
            p.Filtr("tylko_braki").Tekst = "1";
            wyn.Alerty.Add(new Alert
            {
                Poziom = 1, RaportId = "TOW-06", Parametry = p, Liczba = n,
                Tekst = $"{Licz(n, "pozycja (towar w magazynie) poniżej", "pozycje (towar w magazynie) poniżej", "pozycji (towar w magazynie) poniżej")} stanu minimalnego",
            });
        }

        var kh = Par(Ostatnie365(dzis), EPorownanie.Brak);
        kh.Filtr("tylko_zagrozeni").Tekst = "1";
        var rKH = Raport("KH-04", kh, ctx, ct);
        // Counts come from the zagr and utr KPIs of the KH-04 run filtered by tylko_zagrozeni. A
        // missing KPI counts as 0, and the cast to int drops fractions.
        int zagr = (int)(rKH.Kpi.FirstOrDefault(k => k.Id == "zagr")?.Wartosc ?? 0m);
        var utr = (int)(rKH.Kpi.FirstOrDefault(k => k.Id == "utr")?.Wartosc ?? 0m);
        if (zagr + utr > 0)
        {
            // The text names both groups, or only the one that is non-zero; for example, 3 and 0
            // gives only the zagrożeni wording.
            var opis = zagr > 0 && utr > 0
                ? $"{Licz(zagr, "klient zagrożony", "klientów zagrożonych", "klientów zagrożonych")} odejściem i {Licz(utr, "utracony", "utraconych", "utraconych")}"
                : zagr > 0 ? $"{Licz(zagr, "klient zagrożony", "klientów zagrożonych", "klientów zagrożonych")} odejściem" : $"{Licz(utr, "klient utracony", "klientów utraconych", "klientów utraconych")}";
            // The level is 2 when the zagr count is positive, otherwise 1.
            wyn.Alerty.Add(new Alert
            {
                Poziom = zagr > 0 ? 2 : 1, RaportId = "KH-04", Parametry = kh, Liczba = zagr + utr,
                Tekst = opis + " (spóźnienie wobec rytmu zakupów)",
            });
        }

        var alerty = Par(null, EPorownanie.Brak, "przedzial");
        alerty.Miary = ["saldo", "dokumenty", "dluznicy"];
        var af = Raport("FIN-01", alerty, ctx, ct);
        // Takes the first row whose przedzial_k key (or przedzial label when the key is DBNull)
        // equals "7", or whose label starts with "7.".
        var rd = af.Tabela.Rows.Cast<DataRow>().FirstOrDefault(r => Convert.ToString(r["przedzial_k"] is DBNull ? r["przedzial"] : r["przedzial_k"], CultureInfo.InvariantCulture) == "7" || Convert.ToString(r["przedzial"]).StartsWith("7."));
        // No alert is added when there is no such row or its saldo is not positive.
        if (rd != null && Convert.ToDecimal(rd["saldo"], CultureInfo.InvariantCulture) > 0)
        {
            // The link adds a customer dimension and the tylko_po_terminie filter.
            var p = Par(null, EPorownanie.Brak, "przedzial", "kontrahent");
            p.Filtr("tylko_po_terminie").Tekst = "1";
            wyn.Alerty.Add(new Alert
            {
                Poziom = 2, RaportId = "FIN-01", Parametry = p, Liczba = Convert.ToDecimal(rd["dokumenty"], CultureInfo.InvariantCulture), Kwota = Convert.ToDecimal(rd["saldo"], CultureInfo.InvariantCulture),
                Tekst = $"{Licz(Convert.ToDecimal(rd["dokumenty"], CultureInfo.InvariantCulture), "należność", "należności", "należności")} ponad 90 dni po terminie na {Kw(Convert.ToDecimal(rd["saldo"], CultureInfo.InvariantCulture))} ({Licz(Convert.ToDecimal(rd["dluznicy"], CultureInfo.InvariantCulture), "dłużnik", "dłużników", "dłużników")})",
            });
        }

        var zpo = Par(Ostatnie365(dzis), EPorownanie.Brak);
        zpo.Miary = ["opoznione_n", "opoznione"];
        var zam = Raport("ZAM-01", zpo, ctx, ct);
        var liczbaOpoznionych = Wart(zam.Tabela, "opoznione_n");
        if (liczbaOpoznionych > 0)
        {
            var p = Par(Ostatnie365(dzis), EPorownanie.Brak);
            // The link narrows the orders through the tylko_niezreal filter.
            p.Filtr("tylko_niezreal").Tekst = "1";
            wyn.Alerty.Add(new Alert
            {
                Poziom = 1, RaportId = "ZAM-01", Parametry = p, Liczba = liczbaOpoznionych, Kwota = Wart(zam.Tabela, "opoznione"),
                Tekst = $"{Licz(liczbaOpoznionych, "zamówienie od klienta", "zamówienia od klientów", "zamówień od klientów")} po terminie realizacji na {Kw(Wart(zam.Tabela, "opoznione"))}",
            });
        }

        var wzr = Par(Ostatnie365(dzis), EPorownanie.Brak);
        wzr.Miary = ["dokumenty", "wartosc", "najstarszy"];
        var wz = Raport("MAG-02", wzr, ctx, ct);
        var dok = Wart(wz.Tabela, "dokumenty");
        if (dok > 0)
            wyn.Alerty.Add(new Alert
            {
                Poziom = 1, RaportId = "MAG-02", Parametry = Par(Ostatnie365(dzis), EPorownanie.Brak), Liczba = dok, Kwota = Wart(wz.Tabela, "wartosc"),
                Tekst = $"{Licz(dok, "WZ bez faktury", "WZ bez faktury", "WZ bez faktury")} na {Kw(Wart(wz.Tabela, "wartosc"))} netto (najstarsze {Wart(wz.Tabela, "najstarszy")} dni)",
            });

        // When no check fired, a level-0 entry with no report keeps the list non-empty.
        if (wyn.Alerty.Count == 0)
            wyn.Alerty.Add(new Alert { Poziom = 0, Tekst = "Brak alertów — nic nie wymaga dziś uwagi." });

        // Sorted by level, highest first. OrderByDescending is stable, so alerts with equal levels
        // keep the order in which they were added.
        wyn.Alerty = wyn.Alerty.OrderByDescending(a => a.Poziom).ToList();
        wyn.CzasMs = sw.ElapsedMilliseconds;
        return wyn;
    }

    /// <summary>Usuwa wiersze, w których kolumna-klucz jest pusta (NULL) — np. sprzedaż paragonowa niepowiązana z kontrahentem.
    /// Zwraca, czy coś usunięto.</summary>
    static bool UsunWierszeBezKlucza(WynikRaportu r, string kolumnaKlucza)
    {
        if (r.Tabela == null || !r.Tabela.Columns.Contains(kolumnaKlucza)) return false;
        // The rows are collected into a list first so the row collection is not changed while it
        // is being enumerated.
        var bez = r.Tabela.Rows.Cast<DataRow>().Where(x => x[kolumnaKlucza] == DBNull.Value).ToList();
        foreach (var x in bez) r.Tabela.Rows.Remove(x);
        return bez.Count > 0;
    }

    static void Utnij(WynikRaportu r, int n)
    {
        // Tables with n rows or fewer are left as they are. Otherwise a clone with the same
        // columns receives the first n rows.
        if (r.Tabela == null || r.Tabela.Rows.Count <= n) return;
        var t = r.Tabela.Clone();
        foreach (var row in r.Tabela.Rows.Cast<DataRow>().Take(n)) t.ImportRow(row);
        r.Tabela = t;
    }

    /// <summary>
    /// Null prints an em dash; any other value prints two decimals in the current culture followed
    /// by zł.
    /// </summary>
    static string Kw(decimal? v) => v == null ? "—" : $"{v.Value.ToString("N2", CultureInfo.CurrentCulture)} zł";

    // Formy polskiej pluralizacji: 1 → jeden, 2–4 (oprócz 12–14) → dwa/cztery, reszta → pięć.
    public static string Licz(decimal? n, string jeden, string dwaCztery, string piec)
    {
        // Null counts as 0 and fractions are truncated. For example: 1 gives jeden, 3 and 22 give
        // dwaCztery, 12, 13, 0 and 25 give piec. Negative values always fall to piec.
        var v = (long)(n ?? 0);
        var r = v % 10;
        var r2 = v % 100;
        var s = v == 1 ? jeden : r is >= 2 and <= 4 && (r2 is < 12 or > 14) ? dwaCztery : piec;
        return $"{v.ToString("N0", CultureInfo.CurrentCulture)} {s}";
    }

    /// <summary>
    /// A static list of tiles, each pairing display settings with the method that computes it. The
    /// comparison entries wrap Porownanie in lambdas that fix the source and the range.
    /// </summary>
    public static readonly IReadOnlyList<KafelPulpitu> Kafle = new[]
    {
        new KafelPulpitu("sprzedaz", "Sprzedaż", ERodzajKafla.Wskazniki, "SPR-01", 2,
            "Sprzedaż netto dziś (vs wczoraj), od początku miesiąca (vs tyle samo dni bezpośrednio przed) i od początku roku (vs rok wcześniej); marża %, dokumenty i średni koszyk z bieżącego miesiąca.", Sprzedaz),
        new KafelPulpitu("naleznosci", "Należności", ERodzajKafla.Wskazniki, "FIN-01", 1,
            "Otwarte należności od kontrahentów (stan na dziś), z tego przeterminowane; liczba dłużników po terminie i najstarsza należność.", Naleznosci),
        new KafelPulpitu("zobowiazania", "Zobowiązania", ERodzajKafla.Wskazniki, "FIN-02", 1,
            "Otwarte zobowiązania wobec dostawców, po terminie, do zapłaty w 7 dni i w tym miesiącu.", Zobowiazania),

        // Porównanie tygodniowe.
        new KafelPulpitu("tydzien_sprzedaz", "Sprzedaż — ten tydzień vs poprzedni", ERodzajKafla.Porownanie, "SPR-01", 4,
            "Sprzedaż netto i liczba dokumentów (faktury, paragony, korekty ze znakiem) po dniach tygodnia: ten tydzień (do dziś) obok poprzedniego. Delta liczona za te same dni tygodnia.",
            (c, ct) => Porownanie(c, ct, zamowienia: false, EZakresPorownania.Tydzien)),
        new KafelPulpitu("tydzien_zamowienia", "Zamówienia (ZK) — ten tydzień vs poprzedni", ERodzajKafla.Porownanie, "ZAM-01", 4,
            "Zamówienia od klientów wystawione w tym tygodniu (wartość netto i liczba) po dniach tygodnia obok poprzedniego tygodnia. Delta liczona za te same dni tygodnia.",
            (c, ct) => Porownanie(c, ct, zamowienia: true, EZakresPorownania.Tydzien)),

        // Porównanie miesięczne.
        new KafelPulpitu("miesiac_sprzedaz", "Sprzedaż — ten miesiąc vs rok wcześniej", ERodzajKafla.Porownanie, "SPR-01", 4,
            "Sprzedaż netto i liczba dokumentów po dniach miesiąca: od 1. do dziś obok tych samych dni rok wcześniej (np. 1–21.09.2026 vs 1–21.09.2025).",
            (c, ct) => Porownanie(c, ct, zamowienia: false, EZakresPorownania.Miesiac)),
        new KafelPulpitu("miesiac_zamowienia", "Zamówienia (ZK) — ten miesiąc vs rok wcześniej", ERodzajKafla.Porownanie, "ZAM-01", 4,
            "Zamówienia od klientów po dniach miesiąca: od 1. do dziś obok tych samych dni rok wcześniej.",
            (c, ct) => Porownanie(c, ct, zamowienia: true, EZakresPorownania.Miesiac)),

        // Porównanie roczne.
        new KafelPulpitu("rok_sprzedaz", "Sprzedaż — ten rok vs poprzedni (miesiące)", ERodzajKafla.Porownanie, "SPR-01", 4,
            "Sprzedaż netto i liczba dokumentów po miesiącach: ten rok obok całego roku poprzedniego. Delta liczona od 1 stycznia do dziś w obu latach.",
            (c, ct) => Porownanie(c, ct, zamowienia: false, EZakresPorownania.Rok)),
        new KafelPulpitu("rok_zamowienia", "Zamówienia (ZK) — ten rok vs poprzedni (miesiące)", ERodzajKafla.Porownanie, "ZAM-01", 4,
            "Zamówienia od klientów po miesiącach: ten rok obok całego roku poprzedniego. Delta liczona od 1 stycznia do dziś w obu latach.",
            (c, ct) => Porownanie(c, ct, zamowienia: true, EZakresPorownania.Rok)),
        new KafelPulpitu("magazyn", "Magazyn", ERodzajKafla.Wskazniki, "TOW-05", 1,
            "Wartość magazynu (Σ pozostało × cena dostawy), liczba towarów ze stanem, pozycje poniżej stanu minimalnego, ilość w drodze (ZD).", Magazyn),
        new KafelPulpitu("zamowienia", "Zamówienia od klientów", ERodzajKafla.Wskazniki, "ZAM-01", 1,
            "ZK z ostatnich 365 dni: niezrealizowane (kwota i liczba) oraz opóźnione (termin realizacji minął).", Zamowienia),
        new KafelPulpitu("wz", "WZ bez faktury", ERodzajKafla.Wskazniki, "MAG-02", 1,
            "Wydania magazynowe, do których nie wystawiono faktury — do zafakturowania; najstarsze w dniach.", WzBezFaktury),
        new KafelPulpitu("wykres12", "Sprzedaż i marża — 12 miesięcy vs rok wcześniej", ERodzajKafla.Wykres, "SPR-01", 2,
            "Sprzedaż netto po miesiącach (słupki) z tym samym miesiącem rok wcześniej (jaśniejsze słupki) i marżą % (linia).", Wykres12),
        new KafelPulpitu("top_klienci", "Top 5 klientów miesiąca", ERodzajKafla.Lista, "KH-01", 1,
            "Najwięksi klienci od początku miesiąca (sprzedaż netto).", TopKlienci),
        new KafelPulpitu("top_towary", "Top 5 towarów miesiąca", ERodzajKafla.Lista, "TOW-01", 1,
            "Najlepiej sprzedające się towary od początku miesiąca (sprzedaż netto).", TopTowary),
        new KafelPulpitu("aging", "Należności wg wieku", ERodzajKafla.Lista, "FIN-01", 1,
            "Struktura otwartych należności po dniach po terminie.", Aging) { Numeruj = false },
        new KafelPulpitu("alerty", "Alerty", ERodzajKafla.Alerty, null, 2,
            "Co wymaga uwagi dziś: towary do zamówienia i poniżej minimum, klienci zagrożeni odejściem, należności ponad 90 dni, opóźnione ZK, WZ bez faktury. Każdy alert otwiera raport z tymi danymi.",
            Alerty),
    };
}
