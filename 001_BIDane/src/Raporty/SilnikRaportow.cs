/*
 * Runs a report definition against the data context and turns the returned DataTable into a
 * WynikRaportu that carries column descriptors, KPI tiles, comparison columns and warnings.
 * Wykonaj dispatches to a custom delegate, the register path or the aggregate path, then runs the
 * post-processing hook, records the elapsed time and logs. The aggregate path builds the main
 * query plus up to three extra queries: KPI totals without dimensions, the same totals for the
 * comparison period, and the comparison broken down by the row dimensions. It starts the extra
 * queries on the thread pool and blocks on them only after the main query returns. The main table
 * is then enriched in a fixed order: column descriptors, period labels, row comparison, ABC or
 * share, pivot, and finally KPI tiles.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;

namespace BI.Dane.Raporty;

/// <summary>
/// Wykonanie zapytania raportu i zbudowanie <see cref="WynikRaportu"/>.
/// </summary>
public static class SilnikRaportow
{
    /// <summary>
    /// Domyślny limit wierszy raportu rejestrowego.
    /// </summary>
    public const int DomyslnyLimitRejestru = 5000;

    /// <summary>Dostępne limity wierszy raportu rejestrowego.</summary>
    public static readonly int[] LimityRejestru = { DomyslnyLimitRejestru, 20000, 1000000 };

    /// <summary>
    /// Wraps the synchronous Wykonaj in Task.Run. The token is passed to Task.Run as well, so a
    /// token that is already cancelled yields a cancelled task without running the report.
    /// </summary>
    public static Task<WynikRaportu> WykonajAsync(
        DefinicjaRaportu def, ParametryRaportu par, KontekstRaportu ctx, CancellationToken anulowanie)
        => Task.Run(() => Wykonaj(def, par, ctx, anulowanie), anulowanie);

    public static WynikRaportu Wykonaj(
        DefinicjaRaportu def, ParametryRaportu par, KontekstRaportu ctx, CancellationToken anulowanie)
    {
        // A definition that is not Gotowy is rejected before any query is built or timed.
        if (def == null) throw new ArgumentNullException(nameof(def));
        if (!def.Gotowy)
            throw new InvalidOperationException("Raport " + def.Id + " nie ma jeszcze definicji zapytania.");

        var sw = Stopwatch.StartNew();
        WynikRaportu wynik;
        // A Specjalny delegate takes precedence over Rodzaj: when it is set, neither the register
        // nor the aggregate path runs.
        if (def.Specjalny != null)
            wynik = def.Specjalny(ctx, par, anulowanie);
        else if (def.Rodzaj == ERodzajRaportu.Rejestr)
            wynik = WykonajRejestr(def, par, ctx, anulowanie);
        else
            wynik = WykonajAgregat(def, par, ctx, anulowanie);

        // Checked after the query and before the hook, so a cancelled run throws
        // OperationCanceledException instead of handing a possibly partial result to PoWykonaniu.
        anulowanie.ThrowIfCancellationRequested();

        // The hook receives the finished result and may modify it in place. It runs before CzasMs
        // is read, so its time is included in the reported duration.
        if (def.PoWykonaniu != null)
            def.PoWykonaniu(wynik, par, ctx, anulowanie);

        wynik.CzasMs = sw.ElapsedMilliseconds;
        // Okres is filled in only when the chosen path left it empty, as a Specjalny delegate may,
        // and only for sources that have a period.
        if (wynik.Okres == null && def.Zrodlo != null && def.Zrodlo.MaOkres)
            wynik.Okres = par.Okres;

        // The logged row count is 0 when the result has no table, and the suffix is added only for
        // a result truncated by the register limit.
        if (ctx.Loguj != null)
            ctx.Loguj("Raport " + def.Id + ": " + (wynik.Tabela != null ? wynik.Tabela.Rows.Count : 0) +
                      " wierszy w " + wynik.CzasMs + " ms" + (wynik.Uciety ? " (ucięty limitem)" : ""));
        return wynik;
    }

    #region Raport agregujący

    /// <summary>
    /// Runs a grouped report. All queries come from BudowniczyZapytania with the same definition
    /// and parameters; they differ only in dimensions, measures and period. The returned table is
    /// then reshaped step by step, and later steps depend on columns added by earlier ones.
    /// </summary>
    public static WynikRaportu WykonajAgregat(
        DefinicjaRaportu def, ParametryRaportu par, KontekstRaportu ctx, CancellationToken anulowanie)
    {
        List<Wymiar> wymiary = WybraneWymiary(def, par);
        List<Miara> miary = WybraneMiary(def, par);
        Okres okres = par.Okres;

        // wymiar przestawny okresu — dodawany jak normalny (grupowalny) wymiar
        Wymiar? wOkres = null;
        // The period pivot is only possible when the source exposes its date at the outer query
        // level. The fixed id "_okres" is what Przestaw later looks for, both in the table and in
        // the column descriptors.
        if (par.Przestawna != EGranulacja.Brak && def.Zrodlo.MaOkres && !def.Zrodlo.OkresTylkoWPodzapytaniu)
        {
            wOkres = new Wymiar("_okres", "Okres", "{data}", null, par.Przestawna);
            wymiary = wymiary.Concat(new[] { wOkres }).ToList();
        }

        Zapytanie zBiezace = BudowniczyZapytania.ZbudujAgregat(def, par, wymiary, miary, okres, ctx);
        List<Miara> miaryKpi = MiaryKpi(def, miary);
        Okres? okresPor = OkresPorownania(par, def);

        // asynchronicznie: KPI bez wymiarów oraz porównanie okresów
        Task<DataTable>? zadKpi = null, zadPor = null;
        // Separate KPI queries are needed only when the main table cannot serve as the KPI source:
        // rows are split by dimensions, the pivot dimension included, or a comparison period needs
        // its own totals. Otherwise the single row of the main table is used further down.
        if (miaryKpi.Count > 0 && (wymiary.Count > 0 || okresPor != null))
        {
            Zapytanie? qKpi = BudowniczyZapytania.ZbudujAgregat(def, par, new List<Wymiar>(), miaryKpi, okres, ctx);
            // These background calls and the main call below run on the same ctx at the same time,
            // so ctx.Wykonaj must tolerate concurrent use.
            zadKpi = Task.Run(() => ctx.Wykonaj(qKpi.Sql, qKpi.Parametry, anulowanie), anulowanie);
            if (okresPor != null)
            {
                Zapytanie qPor = BudowniczyZapytania.ZbudujAgregat(def, par, new List<Wymiar>(), miaryKpi, okresPor, ctx);
                zadPor = Task.Run(() => ctx.Wykonaj(qPor.Sql, qPor.Parametry, anulowanie), anulowanie);
            }
        }

        // porównanie rozbite na wymiary (do wierszy) — też równolegle z głównym zapytaniem
        Task<DataTable>? zadPorW = null;
        // Per-row comparison is skipped for the pivot, because Przestaw replaces the table and its
        // column list, which would drop the comparison columns anyway.
        if (okresPor != null && wymiary.Count > 0 && wOkres == null)
        {
            Zapytanie qPorW = BudowniczyZapytania.ZbudujAgregat(def, par, wymiary, miary, okresPor, ctx);
            zadPorW = Task.Run(() => ctx.Wykonaj(qPorW.Sql, qPorW.Parametry, anulowanie), anulowanie);
        }

        // The main query runs on the calling thread while the background queries are in flight.
        DataTable tBiezaca = ctx.Wykonaj(zBiezace.Sql, zBiezace.Parametry, anulowanie);

        var wynik = new WynikRaportu
        {
            Tabela = tBiezaca,
            Sql = zBiezace.Sql,
            Okres = def.Zrodlo.MaOkres ? okres : null,
            OkresPorownania = okresPor
        };
        // Any requested comparison that OkresPorownania rejected on a source with a period
        // produces this warning.
        if (okresPor == null && par.Porownanie != EPorownanie.Brak && def.Zrodlo.MaOkres)
            wynik.Ostrzezenia.Add(
                "Porównanie okresów pominięte: okres porównawczy wypadałby przed 1753 r., czyli poza zakresem dat SQL Server.");

        // OpiszKolumny names "_e" label columns for time dimensions, and EtykietyCzasu adds those
        // columns to the DataTable, so both calls must stay together.
        OpiszKolumny(wynik, wymiary, miary);
        EtykietyCzasu(wynik, wymiary);

        // GetAwaiter().GetResult() blocks and rethrows the query's own exception rather than an
        // AggregateException. It runs before the ABC step, because that step rebuilds the table
        // from a schema clone that must already contain the comparison columns.
        if (zadPorW != null)
            DoliczPorownanieWierszy(wynik, wymiary, miary, zadPorW.GetAwaiter().GetResult(), par);

        // Each many-to-many dimension adds its own warning, including when it comes from the
        // definition's defaults.
        foreach (var w in wymiary.Where(x => x.WieleDoWielu))
            wynik.Ostrzezenia.Add(
                "Wymiar „" + w.Nazwa + "” jest wiele-do-wielu: obiekt z kilkoma wartościami liczy się w każdej z nich, " +
                "więc suma wierszy może przekraczać sumę raportu.");

        // rozszerzenia wyniku (ABC / udział) — na tabeli bieżącej, przed ewentualnym przestawieniem
        if (def.Rozszerzenie == ERozszerzenie.ABC)
            DoliczABC(wynik, miary, par, false);
        else if (def.Rozszerzenie == ERozszerzenie.Udzial)
            DoliczABC(wynik, miary, par, true);

        // The pivot comes last among the table transforms. It keeps only dimension columns and one
        // measure, so ABC or share columns added above do not survive it.
        if (wOkres != null)
            Przestaw(wynik, wymiary, miary, par);

        // kafle KPI
        if (zadKpi != null)
        {
            // zadPor is null when there is no comparison period, and ZbudujKpi then builds tiles
            // without previous values.
            DataTable tPor = zadPor?.GetAwaiter().GetResult();
            ZbudujKpi(wynik, miaryKpi, zadKpi.GetAwaiter().GetResult(), tPor, par, def);
        }
        else if (wymiary.Count == 0 && tBiezaca.Rows.Count == 1)
            ZbudujKpi(wynik, miaryKpi, tBiezaca, null, par, def);

        return wynik;
    }

    /// <summary>Wymiary zaznaczone w parametrach (albo domyślne z definicji, maks. 3) — w kolejności zaznaczenia.</summary>
    private static List<Wymiar> WybraneWymiary(DefinicjaRaportu def, ParametryRaportu par)
    {
        // A non-null par.Wymiary wins even when it is empty, which gives a report with no
        // dimensions. Unknown and duplicate ids are skipped, and the cap of three counts only
        // accepted dimensions. For example, ids [a, x, a, b, c, d] with x unknown give [a, b, c].
        List<string>? ids = par.Wymiary ?? def.DomyslneWymiary;
        var wynik = new List<Wymiar>();
        if (ids == null) return wynik;
        foreach (string id in ids)
        {
            Wymiar? w = def.Wymiary.FirstOrDefault(x => x.Id == id);
            if (w != null && !wynik.Contains(w)) wynik.Add(w);
            if (wynik.Count == 3) break;
        }
        return wynik;
    }

    /// <summary>Miary zaznaczone w parametrach. Bez wyboru → miary oznaczone <c>Domyslna</c>, a gdy i takich
    /// brak — wszystkie miary definicji. Do miar pochodnych dopisywane są ich składowe (licznik/mianownik).</summary>
    private static List<Miara> WybraneMiary(DefinicjaRaportu def, ParametryRaportu par)
    {
        var wynik = new List<Miara>();
        // Unknown ids are ignored. If none of the requested ids match, the result falls back to
        // the defaults exactly as if nothing had been selected.
        if (par.Miary != null && par.Miary.Count > 0)
        {
            foreach (string id in par.Miary)
            {
                Miara? m = def.Miary.FirstOrDefault(x => x.Id == id);
                if (m != null && !wynik.Contains(m)) wynik.Add(m);
            }
        }
        if (wynik.Count == 0)
            wynik = def.Miary.Where(m => m.Domyslna).ToList();
        if (wynik.Count == 0)
            wynik = def.Miary.ToList();
        // miary pochodne zawsze niosą swoje składowe — bez nich nie policzą się ani KPI ani wierszy
        foreach (Miara m in wynik.ToList())
            if (m.Sumowanie == ESumowanie.Przelicz)
                foreach (string skladowa in new[] { m.LicznikId, m.MianownikId })
                {
                    var s = def.Miary.FirstOrDefault(x => x.Id == skladowa);
                    if (s != null && !wynik.Contains(s)) wynik.Add(s);
                }
        return wynik;
    }

    /// <summary>Miary pod kafle KPI: ze zdefiniowanej listy <c>Kpi</c>, inaczej
    /// pierwsze cztery wybrane miary. Plus składowe miar pochodnych (licznik/mianownik).</summary>
    private static List<Miara> MiaryKpi(DefinicjaRaportu def, List<Miara> miary)
    {
        // Without a Kpi list, the first four of the selected measures are used, with components
        // already appended. For example, a selection [A, R] where R = A/B becomes [A, R, B], and
        // all three are taken.
        List<string> kpi = def.Kpi != null && def.Kpi.Count > 0
            ? def.Kpi
            : miary.Take(4).Select(m => m.Id).ToList();
        var wynik = new List<Miara>();
        foreach (string id in kpi)
        {
            Miara? m = def.Miary.FirstOrDefault(x => x.Id == id);
            if (m != null && !wynik.Contains(m)) wynik.Add(m);
        }
        // Components are appended so that derived tiles can be recomputed from their parts.
        // ZbudujKpi still shows tiles only for ids on the KPI list.
        foreach (Miara m in wynik.ToList())
            if (m.Sumowanie == ESumowanie.Przelicz)
                foreach (string skladowa in new[] { m.LicznikId, m.MianownikId })
                {
                    var s = def.Miary.FirstOrDefault(x => x.Id == skladowa);
                    if (s != null && !wynik.Contains(s)) wynik.Add(s);
                }
        return wynik;
    }

    /// <summary>Okres porównawczy, o ile ma to sens (raport z okresem, okres porównawczy nie wypada przed 1753 r.).</summary>
    private static Okres? OkresPorownania(ParametryRaportu par, DefinicjaRaportu def)
    {
        // Comparison only makes sense when the source has a period. With no period source, the
        // method returns null regardless of par.Porownanie.
        if (def.Zrodlo == null || !def.Zrodlo.MaOkres) return null;
        Okres o = par.Okres;
        if (o.Od < Okres.MinSql) return null;           // SQL Server datetime: od 1753-01-01
        // Counts the calendar years that the period touches. For example, 2024-03-01..2025-02-28
        // gives 2, and a start year of 2 or less would then be rejected as a guard against
        // shifting before year 1.
        var latOkresu = (o.Do.Year - o.Od.Year + 1);       // zachowanie długości przy „poprzedni okres”
        if (o.Od.Year - latOkresu < 1) return null;
        Okres? oPor = par.Porownanie switch
        {
            EPorownanie.PoprzedniOkres => par.Okres.Poprzedni(),
            EPorownanie.RokWczesniej => par.Okres.RokWczesniej(),
            _ => null
        };
        // A lifted comparison on null is false, so "no comparison" and "comparison starting before
        // MinSql" both return null.
        return oPor?.Od >= Okres.MinSql ? oPor : null;
    }

    /// <summary>Opisy kolumn tabeli: nagłówki wymiarów (z ukrytymi kolumnami klucza/daty tam, gdzie potrzebne)
    /// oraz nagłówki miar.</summary>
    private static void OpiszKolumny(WynikRaportu wynik, IList<Wymiar> wymiary, IList<Miara> miary)
    {
        // Each dimension gives one visible label column. Before it, a non-time dimension gets a
        // hidden "_k" key column when its key and label SQL differ, and a time dimension gets a
        // hidden date column named by its Id, with the label in "_e". For example, a monthly
        // dimension "m" yields hidden "m" (the date) followed by visible "m_e".
        foreach (Wymiar w in wymiary)
        {
            bool czas = w.Granulacja != EGranulacja.Brak;
            // When key and label SQL are identical, one column named by Id serves as both, and
            // KolumnaKlucza points back to itself.
            bool samKlucz = !czas && w.SqlKlucz != w.SqlEtykieta;
            if (samKlucz)
                wynik.Kolumny.Add(new KolumnaWyniku
                {
                    Nazwa = w.Id + "_k", Naglowek = w.Nazwa + " (id)", Format = EFormat.Tekst,
                    Wymiar = true, Ukryta = true, WymiarId = w.Id
                });

            // kolumna etykiety (widoczna, z odwołaniem do kolumny klucza)
            var kolEtyk = new KolumnaWyniku
            {
                Nazwa = czas ? w.Id + "_e" : w.Id,
                Naglowek = w.Nazwa,
                Format = EFormat.Tekst,
                Wymiar = true,
                Opis = w.Opis,
                Sumowanie = ESumowanie.Brak,
                WymiarId = w.Id,
                Granulacja = w.Granulacja,
                KolumnaKlucza = czas ? w.Id : (samKlucz ? w.Id + "_k" : w.Id)
            };
            // dla wymiarów czasowych dodatkowo ukryta data-klucz (sortowanie chronologiczne)
            if (czas)
                wynik.Kolumny.Add(new KolumnaWyniku
                {
                    Nazwa = w.Id, Naglowek = w.Nazwa + " (data)", Format = EFormat.Data,
                    Wymiar = true, Ukryta = true, WymiarId = w.Id, Granulacja = w.Granulacja
                });

            // Only the visible label column is registered in KolumnyWymiarow. The hidden key and
            // date columns stay in Kolumny only.
            wynik.Kolumny.Add(kolEtyk);
            wynik.KolumnyWymiarow.Add(kolEtyk);
        }

        // Every measure, including components added for derived measures, becomes a visible
        // column. LicznikId and MianownikId let derived columns be recomputed in totals.
        foreach (Miara m in miary)
            wynik.Kolumny.Add(new KolumnaWyniku
            {
                Nazwa = m.Id,
                Naglowek = m.Nazwa,
                Format = m.Format,
                Sumowanie = m.Sumowanie,
                LicznikId = m.LicznikId,
                MianownikId = m.MianownikId,
                Opis = m.Opis,
                Ukryta = false
            });
    }

    /// <summary>Dodaje kolumny tekstowe z etykietami okresów (granulacja tygodniowa, kwartalna itp.);
    /// kolumny kluczy czasowych zostają ukryte i służą do sortowania chronologicznego.</summary>
    private static void EtykietyCzasu(WynikRaportu wynik, IList<Wymiar> wymiary)
    {
        // Fills the "_e" columns that OpiszKolumny already described. A time dimension whose key
        // column is missing from the result is skipped silently.
        foreach (Wymiar w in wymiary.Where(x => x.Granulacja != EGranulacja.Brak))
        {
            if (!wynik.Tabela.Columns.Contains(w.Id)) continue;
            var kol = new DataColumn(w.Id + "_e", typeof(string));
            wynik.Tabela.Columns.Add(kol);
            // Columns.Add appends at the end, so SetOrdinal moves the label next to its date key.
            // The key's index is read after the Add.
            kol.SetOrdinal(wynik.Tabela.Columns.IndexOf(w.Id) + 1); // tuż za kluczem czasowym
            foreach (DataRow r in wynik.Tabela.Rows)
            {
                // Anything that is not a DateTime, such as DBNull, is labelled "(brak)".
                r[kol] = r[w.Id] is DateTime d ? EtykietaOkresu(d, w.Granulacja) : "(brak)";
            }
        }
    }

    /// <summary>Etykieta okresu: data / tydzień ISO („2025-W14 (31.03)”) / miesiąc / „2025 Q1” / rok.</summary>
    public static string EtykietaOkresu(DateTime d, EGranulacja g)
    {
        // Produces display labels with the invariant culture, so the output does not depend on the
        // machine's regional settings.
        switch (g)
        {
            case EGranulacja.Dzien: return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            case EGranulacja.Tydzien:
                // Shifting by three days moves a Monday to the Thursday of its week, and that
                // Thursday fixes both the ISO week number and the ISO year. For example, Monday
                // 2024-12-30 becomes Thursday 2025-01-02, which gives "2025-W01 (30.12)"; the day
                // and month in brackets stay those of the original date.
                int tydz = CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d.AddDays(3), CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
                return d.AddDays(3).Year.ToString(CultureInfo.InvariantCulture) + "-W" + tydz.ToString("00", CultureInfo.InvariantCulture)
                       + " (" + d.ToString("dd.MM", CultureInfo.InvariantCulture) + ")";
            case EGranulacja.Miesiac: return d.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            case EGranulacja.Kwartal:
                // Quarter from the month: August gives (7 / 3) + 1 = 3, so the label is "2025 Q3".
                return d.Year.ToString(CultureInfo.InvariantCulture) + " Q" + (((d.Month - 1) / 3) + 1).ToString(CultureInfo.InvariantCulture);
            case EGranulacja.Rok: return d.Year.ToString(CultureInfo.InvariantCulture);
            default: return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Builds one tile per KPI id from the first row of the current table and the first row of the
    /// comparison table. Ids on the list that are not among the KPI measures are skipped.
    /// </summary>
    private static void ZbudujKpi(WynikRaportu wynik, IList<Miara> miary, DataTable? biezaca, DataTable? por,
                                  ParametryRaportu par, DefinicjaRaportu def)
    {
        DataRow? rb = biezaca != null && biezaca.Rows.Count > 0 ? biezaca.Rows[0] : null;
        DataRow? rp = por != null && por.Rows.Count > 0 ? por.Rows[0] : null;
        List<string> kpi = def.Kpi != null && def.Kpi.Count > 0 ? def.Kpi : miary.Take(4).Select(m => m.Id).ToList();
        // gdy okres porównawczy nie trafi w żaden obiekt, wszystkie wartości będą NULL — oznaczamy jawnie,
        // żeby w interfejsie nie wyglądało to jak zera
        bool porPustePorownanie = wynik.OkresPorownania != null && (rp == null || miary.All(x =>
            Dec(rp, x.Id) is not { } v || (x.Sumowanie == ESumowanie.Brak && v == 0)));
        foreach (string id in kpi)
        {
            Miara? m = miary.FirstOrDefault(x => x.Id == id);
            if (m == null) continue;
            decimal? poprzednia = rp != null ? Dec(rp, m.Id) : null;
            // gdy w okresie porównawczym są dane, a miara bez sumowania nie ma wartości — przyjmujemy 0
            if (rp != null && poprzednia == null && m.Sumowanie == ESumowanie.Brak) poprzednia = 0m;
            decimal? wartosc = Dec(rb, m.Id);
            if (rb != null && wartosc == null && m.Sumowanie == ESumowanie.Brak) wartosc = 0m;    // to samo po stronie bieżącej
            var kafel = new Kpi
            {
                Id = m.Id,
                Nazwa = m.Nazwa,
                Format = m.Format,
                Opis = m.Opis,
                Wartosc = wartosc,
                Poprzednia = poprzednia,
                PorownanieBezDanych = porPustePorownanie,
                WzrostDobry = def.KpiSpadekDobry == null || !def.KpiSpadekDobry.Contains(m.Id),
                OpisPorownania = wynik.OkresPorownania != null
                    ? (par.Porownanie == EPorownanie.RokWczesniej ? "rok wcześniej" : "poprzedni okres")
                      + " (" + wynik.OkresPorownania + ")"
                    : null
            };
            wynik.Kpi.Add(kafel);
        }
    }

    /// <summary>Wiersze raportu z bieżącego okresu dostają zbiorczą miarę okresu porównawczego + delta + %.
    /// <paramref name="tPor"/> = wynik zapytania o okres porównawczy ROZBITY NA TE SAME WYMIARY co wiersze
    /// (a nie spłaszczony do kafli KPI); każdy wiersz bieżący łapie sobie odpowiednik po kluczu.</summary>
    private static void DoliczPorownanieWierszy(WynikRaportu wynik, IList<Wymiar> wymiary, IList<Miara> miary,
                                                DataTable? tPor, ParametryRaportu par)
    {
        // The row comparison uses the main measure only when it is a non-summed or derived
        // measure. Otherwise it uses the first summed measure. Without such a measure, a
        // comparison table, the measure column in it, or either period, no columns are added.
        Miara? m = miary.FirstOrDefault(x => x.Id == par.MiaraGlowna && (x.Sumowanie == ESumowanie.Brak || x.Sumowanie == ESumowanie.Przelicz)) ??
                   miary.FirstOrDefault(x => x.Sumowanie == ESumowanie.Suma);
        if (m == null || tPor == null || !tPor.Columns.Contains(m.Id) || wynik.Okres == null || wynik.OkresPorownania == null)
            return;
        // Derived measures are treated as summable for the new columns. Only measures without
        // summing keep Brak.
        ESumowanie suma = m.Sumowanie == ESumowanie.Brak ? ESumowanie.Brak : ESumowanie.Suma;
        DataTable tb = wynik.Tabela;
        Okres por = wynik.OkresPorownania;
        string kolPor = m.Id + "_poprz";
        tb.Columns.Add(kolPor, typeof(decimal));
        tb.Columns.Add(m.Id + "_delta", typeof(decimal));
        tb.Columns.Add(m.Id + "_delta_proc", typeof(decimal));

        // mapa: klucz (wartości wymiarów; daty przesunięte na okres bieżący) → suma miary
        Dictionary<string, decimal> mapa = MapaPorownania(tPor, wymiary, m.Id, PrzesuniecieKlucza(wynik.Okres, por));

        foreach (DataRow r in tb.Rows)
        {
            // A row with no counterpart is left empty (DBNull) for non-summed measures. For summed
            // measures it compares against 0, so new items show their full value as the delta.
            if (!mapa.TryGetValue(KluczWiersza(r, wymiary, null), out decimal p))
            {
                if (suma == ESumowanie.Brak) continue;
                p = 0m;
            }
            decimal b = Dec(r, m.Id) ?? 0;
            r[kolPor] = p;
            r[m.Id + "_delta"] = b - p;
            // The change is taken against |p|, so the sign follows the direction of change. For
            // example, b = 120 and p = 100 give 20.0, b = −30 and p = −50 give 40.0, and p = 0
            // gives DBNull.
            r[m.Id + "_delta_proc"] = p != 0 ? (object)Math.Round((b - p) / Math.Abs(p) * 100, 1) : DBNull.Value;
        }

        string opis = par.Porownanie == EPorownanie.RokWczesniej ? "rok wcześniej" : "poprz. okres";
        wynik.Kolumny.Add(new KolumnaWyniku
        {
            Nazwa = kolPor, Naglowek = m.Nazwa + " — " + opis, Format = m.Format, Sumowanie = suma,
            Opis = "Ta sama miara w okresie porównawczym (" + wynik.OkresPorownania + ") dla tego wiersza. Wiersz sumy liczy tylko wiersze obecne w bieżącym okresie (np. 9 miesięcy do dziś), a kafle KPI — cały okres porównawczy."
        });
        wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = m.Id + "_delta", Naglowek = "Δ " + m.Nazwa, Format = m.Format, Sumowanie = suma, Opis = "Bieżący okres − okres porównawczy." });
        // Declared as derived from delta over previous, so the total row recomputes the percentage
        // instead of adding up row percentages.
        wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = m.Id + "_delta_proc", Naglowek = "Δ %", Format = EFormat.Procent, Sumowanie = ESumowanie.Przelicz,
            LicznikId = m.Id + "_delta", MianownikId = m.Id + "_poprz", Opis = "Zmiana wobec okresu porównawczego; puste = brak danych w okresie porównawczym." });
    }

    /// <summary>Suma miary okresu porównawczego według klucza wiersza (daty przesunięte na okres bieżący).</summary>
    private static Dictionary<string, decimal> MapaPorownania(DataTable tPor, IList<Wymiar> wymiary, string miara,
                                                             Func<DateTime, EGranulacja, DateTime> przesun)
    {
        // Values are accumulated rather than overwritten, because several comparison rows can
        // collapse onto the same key once their dates are shifted and truncated to the start of
        // their period. Null measure values count as 0.
        var mapa = new Dictionary<string, decimal>();
        foreach (DataRow r in tPor.Rows)
        {
            string k = KluczWiersza(r, wymiary, przesun);
            decimal w = Dec(r, miara) ?? 0;
            mapa[k] = mapa.TryGetValue(k, out decimal ex) ? ex + w : w;
        }
        return mapa;
    }

    /// <summary>Przesunięcie dat okresu porównawczego na odpowiadające im daty okresu bieżącego: o pełne miesiące,
    /// gdy oba okresy zaczynają się i kończą pierwszego dnia miesiąca (poza tygodniami), inaczej o liczbę dni;
    /// przy granulacji data sprowadzana jest do początku swojego okresu.</summary>
    private static Func<DateTime, EGranulacja, DateTime> PrzesuniecieKlucza(Okres okres, Okres okresPor)
    {
        // For example, current 2025-01-01..2025-04-01 and comparison 2024-01-01..2024-04-01 are
        // all first-of-month dates, so the shift is 12 months and the key 2024-03-01 maps to
        // 2025-03-01. With current starting 2025-01-15 and comparison starting 2024-01-15, the
        // shift is 366 days.
        DateTime bOd = okres.Od, pOd = okresPor.Od;
        bool miesiace = bOd.Day == 1 && okres.Do.Day == 1 && pOd.Day == 1 && okresPor.Do.Day == 1;
        int przesuniecieMies = (bOd.Year - pOd.Year) * 12 + bOd.Month - pOd.Month;
        int przesuniecieDni = (int)(bOd - pOd).TotalDays;
        return (d, g) =>
        {
            // Weekly keys always move by days, which preserves the weekday. PoczatekOkresu then
            // snaps the result to a Monday.
            DateTime p = miesiace && g != EGranulacja.Tydzien ? d.AddMonths(przesuniecieMies)
                                                              : d.AddDays(przesuniecieDni);
            return g != EGranulacja.Brak ? PoczatekOkresu(p, g) : p;
        };
    }

    /// <summary>
    /// Picks the key column with the same rule OpiszKolumny uses. Dates are written as ticks, so
    /// the key does not depend on culture. A missing column contributes an empty string, and a
    /// separator after each value keeps "a"+"bc" distinct from "ab"+"c".
    /// </summary>
    private static string KluczWiersza(DataRow r, IList<Wymiar> wymiary, Func<DateTime, EGranulacja, DateTime>? przesun)
    {
        var sb = new System.Text.StringBuilder();
        foreach (Wymiar w in wymiary)
        {
            string kol = w.Granulacja != EGranulacja.Brak || w.SqlKlucz == w.SqlEtykieta ? w.Id : w.Id + "_k";
            object? v = r.Table.Columns.Contains(kol) ? r[kol] : null;
            if (v is DateTime d && przesun != null) v = przesun(d, w.Granulacja);
            sb.Append(v is DateTime dt ? dt.Ticks.ToString(CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\u001F');
        }
        return sb.ToString();
    }

    /// <summary>Początek okresu grupowania, w którym leży data (poniedziałek tygodnia ISO) — do sprowadzenia
    /// wszystkich dat w grupie do jednakowego klucza na potrzeby porównania okresów.</summary>
    public static DateTime PoczatekOkresu(DateTime d, EGranulacja g)
    {
        // The time of day is dropped first, so keys from datetime values group by calendar date.
        d = d.Date;
        switch (g)
        {
            // DayOfWeek counts Sunday as 0, so (n + 6) % 7 is the number of days since Monday.
            // Wednesday (3) goes back 2 days and Sunday goes back 6.
            case EGranulacja.Tydzien: return d.AddDays(-(((int)d.DayOfWeek + 6) % 7)); // poniedziałek
            case EGranulacja.Miesiac: return new DateTime(d.Year, d.Month, 1);
            // August gives ((8 − 1) / 3) * 3 + 1 = 7, so the start of the quarter is July 1.
            case EGranulacja.Kwartal: return new DateTime(d.Year, ((d.Month - 1) / 3) * 3 + 1, 1);
            case EGranulacja.Rok: return new DateTime(d.Year, 1, 1);
            default: return d;
        }
    }

    /// <summary>
    /// Returns null for a null row, a missing column, a database null, or a value that cannot be
    /// converted. Conversion errors are swallowed, so callers usually treat null as 0 or as "no
    /// data".
    /// </summary>
    private static decimal? Dec(DataRow? r, string kol)
    {
        if (r == null || !r.Table.Columns.Contains(kol)) return null;
        object v = r[kol];
        if (v == null || v == DBNull.Value) return null;
        try { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); }
        catch { return null; }
    }

    /// <summary>Dodaje kolumnę ABC (A≈80 % / B≈15 % / C≈5 % udziału — Pareto) i sortuje tabelę
    /// malejąco po mierze głównej. Przy rozszerzeniu „Udział” (<paramref name="tylkoUdzial"/>) — bez
    /// sortowania i bez kolumny ABC, tylko procent udziału w sumie.</summary>
    private static void DoliczABC(WynikRaportu wynik, IList<Miara> miary, ParametryRaportu par, bool tylkoUdzial)
    {
        // The main measure is used only if its column exists in the table. Otherwise the first
        // summed measure is used, and failing that the first measure.
        string miara = !string.IsNullOrEmpty(par.MiaraGlowna) && wynik.Tabela.Columns.Contains(par.MiaraGlowna)
            ? par.MiaraGlowna
            : (miary.FirstOrDefault(m => m.Sumowanie == ESumowanie.Suma) ?? miary.First()).Id;

        DataTable tb = wynik.Tabela;
        tb.Columns.Add("udzial", typeof(decimal));

        if (tylkoUdzial)
        {
            // Only positive values enter the total, and non-positive rows get a 0 share. For
            // example, 60, 30 and −10 give a total of 90 and shares 66.67, 33.33 and 0.
            decimal suma = 0;
            foreach (DataRow r0 in tb.Rows)
            {
                decimal v0 = Dec(r0, miara) ?? 0;
                if (v0 > 0) suma += v0;
            }
            foreach (DataRow r in tb.Rows)
            {
                decimal v = Dec(r, miara) ?? 0;
                r["udzial"] = suma > 0 && v > 0 ? v / suma * 100 : 0m;
            }
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "udzial", Naglowek = "Udział %", Format = EFormat.Procent, Sumowanie = ESumowanie.Suma, Opis = "Udział wiersza w sumie miary głównej (tylko wartości dodatnie)." });
            return;
        }

        tb.Columns.Add("skum", typeof(decimal));
        tb.Columns.Add("abc", typeof(string));

        decimal suma2 = 0;
        foreach (DataRow r in tb.Rows)
        {
            decimal v = Dec(r, miara) ?? 0;
            if (v > 0) suma2 += v;
        }

        // sortowanie malejąco po mierze głównej
        var lista = new List<DataRow>();
        foreach (DataRow r in tb.Rows) lista.Add(r);
        // Sorts a list of row references in descending order of the measure, with nulls counted as
        // 0. The table itself is reordered later by copying.
        lista.Sort((a, b) => (Dec(b, miara) ?? 0).CompareTo(Dec(a, miara) ?? 0));

        decimal skum = 0;
        foreach (DataRow r in lista)
        {
            decimal v = Dec(r, miara) ?? 0;
            decimal u = suma2 > 0 && v > 0 ? v / suma2 * 100 : 0;
            decimal dotad = skum;
            skum += u;
            r["udzial"] = u;
            // Capped at 100 so that rounding in the decimal division cannot show more than 100 %.
            r["skum"] = Math.Min(skum, 100);
            // The class depends on the cumulative share before the row, so the row that crosses 80
            // % is still A. For example, 50, 30, 15 and 5 give A (0 before it), A (50), B (80) and
            // C (95). Non-positive values are always C.
            r["abc"] = v <= 0 ? "C" : dotad < 80 ? "A" : dotad < 95 ? "B" : "C";
        }

        // kolejność wierszy: malejąco (kopia tabeli z nową kolejnością)
        DataTable sortowana = tb.Clone();
        foreach (DataRow r in lista) sortowana.ImportRow(r);
        wynik.Tabela = sortowana;

        wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "udzial", Naglowek = "Udział %", Format = EFormat.Procent, Sumowanie = ESumowanie.Suma, Opis = "Udział wiersza w sumie miary głównej (tylko wartości dodatnie)." });
        wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "skum", Naglowek = "Skumulowany %", Format = EFormat.Procent, Sumowanie = ESumowanie.Brak });
        wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "abc", Naglowek = "Klasa ABC", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak, Opis = "A = pozycje dające łącznie 80 % wartości, B = kolejne 15 %, C = ostatnie 5 % (Pareto)." });
    }

    /// <summary>Przestawienie okresowe: każdy okres (konkretna data grupowania) staje się kolumną z wartością
    /// miary głównej (sumowalnej), wiersze = kombinacje wartości wymiarów, na końcu kolumna „Razem”.</summary>
    private static void Przestaw(WynikRaportu wynik, IList<Wymiar> wymiary, IList<Miara> miary, ParametryRaportu par)
    {
        // The pivot adds values across periods, so it prefers the main measure only if it is
        // summed. Otherwise it takes the first summed measure, and failing that the first measure.
        DataTable tb = wynik.Tabela;
        Miara m = miary.FirstOrDefault(x => x.Id == par.MiaraGlowna && x.Sumowanie == ESumowanie.Suma)
                  ?? miary.FirstOrDefault(x => x.Sumowanie == ESumowanie.Suma)
                  ?? miary.First();
        string miaraId = m.Id;
        // If the measure column is missing, the table stays unpivoted, but the "_okres" dimension
        // columns remain in it.
        if (!tb.Columns.Contains(miaraId)) return;

        // kolumny wymiarów (bez wymiaru okresu) + unikalne okresy
        var wKol = wynik.Kolumny.Where(k => k.Wymiar && k.WymiarId != "_okres").ToList();
        // Distinct sorted period dates become the columns. Rows whose "_okres" is not a DateTime
        // still contribute their dimension values but no amounts.
        var okresy = tb.Rows.Cast<DataRow>()
            .Where(r => r["_okres"] is DateTime).Select(r => (DateTime)r["_okres"]).Distinct().OrderBy(d => d).ToList();

        var tp = new DataTable();
        foreach (KolumnaWyniku k in wKol)
            tp.Columns.Add(k.Nazwa, tb.Columns[k.Nazwa].DataType);
        foreach (DateTime d in okresy)
            tp.Columns.Add("ok_" + d.ToString("yyyyMMdd", CultureInfo.InvariantCulture), typeof(decimal));
        tp.Columns.Add("razem", typeof(decimal));

        var mapa = new Dictionary<string, DataRow>();
        var wiersze = new List<DataRow>();
        foreach (DataRow r in tb.Rows)
        {
            // Rows are grouped by all non-period dimension columns, hidden key columns included.
            // For example, (X, 2025-01-01, 10) and (X, 2025-02-01, 5) merge into one row X with
            // ok_20250101 = 10, ok_20250201 = 5 and razem = 15.
            string klucz = string.Join("\u0001", wKol.Select(k => Convert.ToString(r[k.Nazwa], CultureInfo.InvariantCulture)));
            DataRow? nowy;
            if (!mapa.TryGetValue(klucz, out nowy))
            {
                nowy = tp.NewRow();
                foreach (KolumnaWyniku k in wKol) nowy[k.Nazwa] = r[k.Nazwa];
                nowy["razem"] = 0m;
                mapa[klucz] = nowy;
                wiersze.Add(nowy);
                tp.Rows.Add(nowy);
            }
            if (r["_okres"] is DateTime dt)
            {
                string kol = "ok_" + dt.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                decimal v = Dec(r, miaraId) ?? 0;
                // Period cells start as DBNull and become decimals on first use. Periods with no
                // data for a row stay empty, while razem starts at 0.
                nowy[kol] = (nowy[kol] == DBNull.Value ? 0m : (decimal)nowy[kol]) + v;
                nowy["razem"] = (decimal)nowy["razem"] + v;
            }
        }
        // The new table drops every measure column except the pivoted value, so the column
        // descriptors are rebuilt to match below.
        wynik.Tabela = tp;

        // kolumny wynikowe
        var kolumny = new List<KolumnaWyniku>(wKol);
        EGranulacja przestawna = par.Przestawna;
        foreach (DateTime d in okresy)
            kolumny.Add(new KolumnaWyniku
            {
                Nazwa = "ok_" + d.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
                Naglowek = EtykietaOkresu(d, przestawna),
                Format = m.Format,
                Sumowanie = ESumowanie.Suma
            });
        kolumny.Add(new KolumnaWyniku { Nazwa = "razem", Naglowek = "Razem", Format = m.Format, Sumowanie = ESumowanie.Suma });
        wynik.Kolumny = kolumny;
        // Only visible dimension columns remain as grouping columns, and the hidden key columns
        // stay in Kolumny.
        wynik.KolumnyWymiarow = wKol.Where(k => !k.Ukryta).ToList();
        wynik.Ostrzezenia.Add("Tabela przestawna: kolumny = okresy, wartość = „" + m.Nazwa + "”" +
                              (m.Id != par.MiaraGlowna && !string.IsNullOrEmpty(par.MiaraGlowna)
                                  ? " (wskaźnika nie da się sumować po okresach — użyto pierwszej miary sumowalnej)."
                                  : "."));
    }

    #endregion

    #region Raport rejestrowy

    /// <summary>
    /// Runs a flat listing without grouping or KPI tiles. A limit of 0 or less in the parameters
    /// means the default limit.
    /// </summary>
    private static WynikRaportu WykonajRejestr(
        DefinicjaRaportu def, ParametryRaportu par, KontekstRaportu ctx, CancellationToken anulowanie)
    {
        int limit = par.LimitWierszy > 0 ? par.LimitWierszy : DomyslnyLimitRejestru;
        Zapytanie z = BudowniczyZapytania.ZbudujRejestr(def, par, par.Okres, ctx, limit);
        DataTable tabela = ctx.Wykonaj(z.Sql, z.Parametry, anulowanie);
        var wynik = new WynikRaportu
        {
            Tabela = tabela,
            Sql = z.Sql,
            Okres = def.Zrodlo.MaOkres ? par.Okres : null
        };
        // Only one row is removed, so the query is expected to return at most one row beyond the
        // limit. That extra row is what signals truncation.
        if (tabela.Rows.Count > limit)
        {
            tabela.Rows.RemoveAt(tabela.Rows.Count - 1);
            wynik.Uciety = true;
            wynik.Ostrzezenia.Add("Pokazano pierwsze " + limit.ToString("N0", CultureInfo.CurrentCulture) +
                                  " wierszy — zawęź okres lub filtry albo podnieś limit w Ustawieniach, " +
                                  "żeby zobaczyć wszystko (eksport też obejmuje tylko pokazane wiersze).");
        }

        foreach (KolumnaRejestru kr in def.KolumnyRejestru)
        {
            // Text and date columns count as dimensions for display. WymiarId is set only for
            // columns marked Grupowalna, which is what the grouping check below relies on.
            wynik.Kolumny.Add(new KolumnaWyniku
            {
                Nazwa = kr.Id,
                Naglowek = ctx.Slowniki != null ? ctx.Slowniki.NazwaPola(kr.Id, kr.Nazwa) : kr.Nazwa,
                Format = kr.Format,
                Sumowanie = kr.Sumowanie,
                Opis = kr.Opis,
                Ukryta = kr.Ukryta,
                Wymiar = kr.Format == EFormat.Tekst || kr.Format == EFormat.Data || kr.Format == EFormat.DataCzas,
                WymiarId = kr.Grupowalna ? kr.Id : null
            });
        }
        // grupowanie z parametrów (tylko kolumny grupowalne)
        if (par.Wymiary != null)
            foreach (string id in par.Wymiary)
            {
                // Requested grouping ids are kept in the given order, and only register columns
                // that allow grouping are accepted.
                KolumnaWyniku? k = wynik.Kolumna(id);
                if (k != null && def.KolumnyRejestru.Any(x => x.Id == id && x.Grupowalna)) wynik.KolumnyWymiarow.Add(k);
            }
        return wynik;
    }

    #endregion
}
