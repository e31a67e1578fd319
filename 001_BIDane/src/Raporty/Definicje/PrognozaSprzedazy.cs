/*
 * Builds the SPR-13 sales forecast report. Konfiguruj registers Wykonaj as the report's executor.
 * Wykonaj works out the last full month and the horizon, and PobierzHistorie loads 48 months of
 * net value and quantity through a cached history definition. Dopasuj fits each series to a model
 * of level × seasonal index × yearly trend, and BladWsteczny refits that model month by month to
 * score it without later data. With no grouping the result is a month table; with a dimension it
 * is one row per item, plus stock and order quantities when grouping by goods.
 */
using System.Data;
using System.Globalization;

namespace BI.Dane.Raporty.Definicje;

/// <summary>
/// Prognoza sprzedaży na bazie sezonowości i trendu rocznego: średnia miesięczna z
/// ostatnich 12 pełnych miesięcy × wskaźnik sezonowy miesiąca (wobec średniej w dwóch poprzednich
/// latach) × trend roczny (ostatnie 12 miesięcy wobec poprzednich 12, ograniczony). Z porównania
/// modelu do faktu na ostatnich 12 miesiącach wychodzi KPI „Błąd prognozy wstecznej".
/// </summary>
public static class PrognozaSprzedazy
{
    /// <summary>
    /// Length of every history series. Index 0 is Ustawienia.Start and index MiesiecyHistorii − 1
    /// is the last full month, which Koniec must match.
    /// </summary>
    private const int MiesiecyHistorii = 48;
    /// <summary>
    /// First history index shown in the month table, so rows 24..47 are the last 24 months before
    /// the forecast rows.
    /// </summary>
    private const int MiesiecyWTabeli = 24;
    /// <summary>
    /// Number of trailing months that BladWsteczny refits and scores; DodajWierszMiesiaca treats
    /// indices 36..47 as this backtest window.
    /// </summary>
    private const int MiesiecyBacktestu = 12;
    /// <summary>
    /// The horizon parameter is clamped to 1..12. The upper bound also keeps i − 12 inside the
    /// 48-element arrays when forecast rows read the value from a year earlier.
    /// </summary>
    private const int MinHoryzont = 1;
    private const int MaksHoryzont = 12;
    /// <summary>
    /// A 12-month window counts for trend or seasonality only if at least this many of its months
    /// are positive. Sparser windows fall back to trend 0 or seasonal index 1.
    /// </summary>
    private const int MinMiesiecyOkna = 10;

    /// <summary>
    /// Index of the last full month in each 48-month series, i.e. MiesiecyHistorii − 1.
    /// </summary>
    private const int Koniec = 47;

    /// <summary>Definicja miesięcznej historii: wymiary i filtry jak w SPR-13, plus wymiar czasu.</summary>
    private static DefinicjaRaportu? _historiaDef;

    /// <summary>
    /// Sets up SPR-13's source, dimensions, filters and the numeric "horyzont" parameter (default
    /// 3), and hands execution to Wykonaj. The ids passed to Kafle must match the Kpi ids that
    /// DodajKpi produces.
    /// </summary>
    public static void Konfiguruj()
    {
        KatalogRaportow.Znajdz("SPR-13")
            .Agregat(Zrodla.Sprzedaz)
            .Wymiary_(Wspolne.Towar(true))
            .Wymiary_(Wspolne.Dokument())
            .Wymiary_(Wspolne.Kontrahent())
            .Filtry_(Wspolne.FiltrySprzedazy())
            .Filtr(new DefinicjaFiltru("horyzont", "Prognoza na (miesiące)", ETypFiltru.Liczba,
                    Domyslna: "3")
                .Parametr().Wierzch()
                .ZOpisem("Ile miesięcy do przodu prognozować (1–12), licząc od miesiąca po ostatnim pełnym miesiącu okresu."))
            .Domyslnie()
            .ZGrupowaniem()
            .Kafle("prognoza_1", "prognoza", "trend_proc", "blad_proc")
            .Wykres(EWykres.Slupki)
            .Drazenie_(EDrazenie.Dokumenty)
            .Okres(EPresetOkresu.Ostatnie365Dni)
            .Specjalnie(Wykonaj)
            .Objasnij("Prognoza = średnia miesięczna sprzedaż z ostatnich 12 pełnych miesięcy × wskaźnik sezonowy miesiąca (ile ten miesiąc zwykle robił wobec średniej w dwóch poprzednich latach) × trend roczny (ostatnie 12 miesięcy wobec poprzednich 12). Żadnej „sztucznej inteligencji” — te same liczby wyjdą jutro i u każdego. Koniec okresu raportu = ostatni miesiąc, który model zna: ustaw 31.12 zeszłego roku, a zobaczysz, co model przewidziałby na ten rok, obok tego, co się naprawdę sprzedało (kolumna „Błąd %”). KPI „Błąd prognozy wstecznej” = średni błąd modelu na ostatnich 12 miesiącach; poniżej 15 % można planować, powyżej 30 % prognoza jest tylko orientacją (sezonowość albo skoki, których model nie zna). Grupuj po „Asortyment”, żeby dostać zapotrzebowanie: prognoza ilości na wybrane miesiące minus dostępne i w drodze = ile zamówić (0 = wystarczy). Filtry (grupa, magazyn, handlowiec) zawężają model do tej części firmy. Dwuklik na miesiącu pokazuje dokumenty tylko z okresu raportu — dla starszych miesięcy wydłuż okres.");
    }

    /// <summary>Definicja miesięcznej historii: źródło, wymiary i filtry — jednym źródłem prawdy.</summary>
    private static DefinicjaRaportu HistoriaDef()
    {
        // Built once and kept in a static field, so the copied SPR-13 dimensions and filters are
        // the ones present at the first call.
        if (_historiaDef != null) return _historiaDef;
        var def = KatalogRaportow.Znajdz("SPR-13");
        // Separate definition "SPR-13#" that adds explicit netto/ilosc sums and the Wspolne.Czas
        // dimensions; PobierzHistorie queries it with the "miesiac" dimension.
        return _historiaDef = new DefinicjaRaportu(
            "SPR-13#", EModul.Dokumenty, "", "Prognoza (historia miesięczna)", "", false)
            .Agregat(Zrodla.Sprzedaz)
            .Miara(new Miara("netto", "Sprzedaż netto", "SUM(w.netto)", EFormat.Kwota, ESumowanie.Suma))
            .Miara(new Miara("ilosc", "Ilość", "SUM(w.ilosc)", EFormat.Ilosc, ESumowanie.Suma))
            .Miara(new Miara("dokumenty", "Dokumenty", "COUNT(DISTINCT d.Id)", EFormat.Liczba, ESumowanie.Brak))
            .Wymiary_(def.Wymiary)
            .Wymiary_(Wspolne.Czas())
            .Filtry_(def.Filtry);
    }

    /// <summary>Index = miesiąc kalendarzowy 1..12.</summary>
    public class Model
    {
        /// <summary>
        /// Average monthly value of the last 12 months of the window, used as the level at the
        /// window's middle.
        /// </summary>
        public decimal Poziom;
        /// <summary>
        /// Yearly growth as a fraction. Dopasuj clamps it to −0.5..1 and sets it to 0 when the
        /// earlier year is too sparse.
        /// </summary>
        public decimal Trend;
        /// <summary>
        /// Seasonal index per calendar month. Element 0 is unused, and every month defaults to 1,
        /// meaning no seasonality.
        /// </summary>
        public decimal[] Sezon = Enumerable.Repeat(1m, 13).ToArray();
        /// <summary>
        /// Number of yearly windows (0–2) that fed Sezon; 0 means the defaults of 1 were kept.
        /// </summary>
        public int LatSezonu;

        /// <summary>
        /// Forecast for the k-th month after the last full one, where c is its calendar month. The
        /// exponent (k + 5.5)/12 grows the level from the centre of the 12-month window, 5.5 months
        /// before its end. Example: Poziom 1000, Sezon[c] 1.1, Trend 0.2 and k = 1 give g =
        /// 1.2^(6.5/12) ≈ 1.1038, so the forecast is about 1214.18.
        /// </summary>
        public decimal Prognozuj(int k, int c)
        {
            double g = Math.Pow(1 + (double)Trend, (k + 5.5) / 12.0);
            return Math.Round(Poziom * Sezon[c] * (decimal)g, 2);
        }

        /// <summary>Suma prognoz za miesiące po ostatnim pełnym, na horyzont miesięcy.</summary>
        public decimal PrognozaHoryzontu(DateTime ostatniPelny, int horyzont)
            => Enumerable.Range(1, horyzont).Sum(k => Prognozuj(k, ostatniPelny.AddMonths(k).Month));
    }

    /// <summary>Parametry prognozy zebrane z raportu: start historii, ostatni pełny miesiąc, horyzont, wymiar.</summary>
    private class Ustawienia
    {
        /// <summary>
        /// Original report parameters; PobierzHistorie clones them and Stany reads their filters.
        /// </summary>
        public ParametryRaportu Par = null!;
        /// <summary>
        /// First month of the history axis, 47 months before OstatniPelny, so it maps to index 0.
        /// </summary>
        public DateTime Start;
        /// <summary>
        /// First day of the last full month, which maps to index Koniec.
        /// </summary>
        public DateTime OstatniPelny;
        public int Horyzont;
        /// <summary>
        /// First grouping dimension chosen in the report, or null for a single total series.
        /// </summary>
        public Wymiar? Wymiar;
        /// <summary>
        /// Calendar month after the last full one; for example, December gives 1.
        /// </summary>
        public int MiesiacNastepny => OstatniPelny.AddMonths(1).Month;
    }

    /// <summary>Szereg miesięczny jednej pozycji (razem albo grupa) na osi historii.</summary>
    private class Szereg
    {
        /// <summary>
        /// Raw dimension key taken from the history row, null for the total. It is turned into an
        /// invariant string for the hidden key column and for the stock lookup.
        /// </summary>
        public object? Klucz;
        public string Etykieta = "";
        /// <summary>
        /// Net value per history month with index 0 = Start; months without rows stay 0.
        /// </summary>
        public decimal[] Netto = new decimal[MiesiecyHistorii];
        public decimal[] Ilosc = new decimal[MiesiecyHistorii];
    }

    /// <summary>Dopasowanie modelu do jednej pozycji: prognozy dla netto i ilości + wsteczny błąd netto.</summary>
    private class Dopasowanie
    {
        public Model Netto;
        public Model Ilosc;
        /// <summary>
        /// Backtest forecasts indexed like the series; BladWsteczny fills only indices 36..47.
        /// </summary>
        public decimal[] WsteczneNetto = null!;
        public decimal[] WsteczneIlosc = null!;
        /// <summary>
        /// Mean absolute percentage error of the net backtest, or null when no backtest month had
        /// positive sales.
        /// </summary>
        public decimal? Blad;

        /// <summary>
        /// Fits the net and quantity models on history ending at Koniec and backtests both series.
        /// Only the net error is kept as Blad, while both backtest arrays feed the month table.
        /// </summary>
        public Dopasowanie(Szereg s, int cKoniec)
        {
            Netto = Dopasuj(s.Netto, Koniec, cKoniec);
            Ilosc = Dopasuj(s.Ilosc, Koniec, cKoniec);
            Blad = BladWsteczny(s.Netto, Koniec, cKoniec, out WsteczneNetto);
            BladWsteczny(s.Ilosc, Koniec, cKoniec, out WsteczneIlosc);
        }
    }

    /// <summary>KPI prognozy: na następny miesiąc, na horyzont, trend, błąd wsteczny, flaga braku sezonu.</summary>
    private class KpiPrognozy
    {
        /// <summary>
        /// In the grouped table, Prognoza1 and PrognozaH are sums of per-item forecasts. Trend,
        /// Blad and BezSezonu come from a model fitted to the summed series.
        /// </summary>
        public decimal Prognoza1;
        public decimal PrognozaH;
        public decimal Trend;
        public decimal? Blad;
        public bool BezSezonu;
    }

    /// <summary>Dopasowuje model do szeregu (index 0..47, ostatni pełny miesiąc na 47).</summary>
    public static Model Dopasuj(decimal[] szereg, int koniec, int cKoniec)
    {
        var m = new Model();
        decimal ostatnie12 = Suma(szereg, koniec - 11, koniec);
        decimal poprzednie12 = Suma(szereg, koniec - 23, koniec - 12);
        // The level is always the plain 12-month mean, so months with 0 pull it down.
        m.Poziom = ostatnie12 / 12;
        // Example: 120 000 in the last 12 months against 100 000 before gives Trend 0.2, while 250
        // 000 against 100 000 gives 1.5, capped at 1. A non-positive earlier total, or fewer than
        // 10 selling months in it, gives 0.
        m.Trend = poprzednie12 > 0 && MiesiecyZeSprzedaza(szereg, koniec - 23, koniec - 12) >= MinMiesiecyOkna
            ? Math.Max(-0.5m, Math.Min(1m, ostatnie12 / poprzednie12 - 1m))
            : 0m;

        // Sezon z danych odtrendowanych: sprowadzamy do poziomu końca okna, żeby inflacja/wzrost
        // nie przekrzywiły współczynników. Wskaźnik miesiąca = średnia z dwóch ostatnich okien rocznych.
        decimal[] deTrend = new decimal[szereg.Length];
        // Dividing by (1 + Trend)^((i − koniec)/12) rescales each month to the level at koniec.
        // With Trend 0.2, a value 12 months back is divided by 1/1.2, i.e. multiplied by 1.2.
        for (int i = 0; i < szereg.Length; i++)
            deTrend[i] = szereg[i] / (decimal)Math.Pow(1 + (double)m.Trend, (i - koniec) / 12.0);

        // Index 0 is unused; calendar months 1..12 accumulate ratios from each accepted window.
        var suma = new decimal[13];
        int latSezonu = 0;
        // The two yearly windows end at koniec and koniec − 12. Both end in calendar month
        // cKoniec, so one offset mapping serves both.
        foreach (int e in new[] { koniec, koniec - 12 })
        {
            // Skips a window that would start before index 0.
            if (e - 11 < 0) continue;
            decimal poziomOkna = Suma(deTrend, e - 11, e);
            // A window with a non-positive total or too few selling months adds nothing to the
            // seasonal indices.
            if (poziomOkna <= 0 || MiesiecyZeSprzedaza(deTrend, e - 11, e) < MinMiesiecyOkna) continue;
            latSezonu++;
            // Each month's ratio to the window mean: 1 300 in a window averaging 1 000 adds 1.3 to
            // that calendar month.
            for (int m2 = 0; m2 < 12; m2++)
                suma[MiesiacKalendarzowy(cKoniec, -m2)] += deTrend[e - m2] / (poziomOkna / 12);
        }
        // Averages over the accepted windows; with none accepted, Sezon keeps its defaults of 1.
        if (latSezonu > 0)
            for (int c = 1; c <= 12; c++)
                m.Sezon[c] = suma[c] / latSezonu;

        m.LatSezonu = latSezonu;
        return m;
    }

    /// <summary>
    /// Inclusive sum over od..doWlacznie, clipped to the array bounds, so parts outside the array
    /// count as 0.
    /// </summary>
    private static decimal Suma(decimal[] s, int od, int doWlacznie)
    {
        decimal z = 0m;
        for (int i = Math.Max(0, od); i <= doWlacznie && i < s.Length; i++) z += s[i];
        return z;
    }

    /// <summary>
    /// Counts strictly positive months over the same clipped range; zero and negative months are
    /// not counted.
    /// </summary>
    private static int MiesiecyZeSprzedaza(decimal[] s, int od, int doWlacznie)
    {
        int n = 0;
        for (int i = Math.Max(0, od); i <= doWlacznie && i < s.Length; i++) if (s[i] > 0) n++;
        return n;
    }

    /// <summary>Numer miesiąca kalendarzowego 1..12 przesuniętego o <paramref name="o"/> miesięcy od miesiąca <paramref name="c"/>.</summary>
    private static int MiesiacKalendarzowy(int c, int o) => ((c - 1 + o) % 12 + 12) % 12 + 1;

    /// <summary>
    /// Model dopasowywany tylko do tego, co było przed miesiącem ocenianym (dopasowanie
    /// co miesiąc, bez „wglądu w przyszłość").
    /// </summary>
    public static decimal? BladWsteczny(decimal[] szereg, int koniec, int cKoniec, out decimal[] prognozyWsteczne)
    {
        // Sized like the series so that indices match; entries outside the scored months stay 0.
        prognozyWsteczne = new decimal[szereg.Length];
        decimal suma = 0m;
        int n = 0;
        // Scores the months koniec − 11..koniec.
        for (int m = koniec - MiesiecyBacktestu + 1; m <= koniec; m++)
        {
            // A month needs 12 earlier indices; with koniec 47 this never skips.
            if (m - 12 < 0) continue;
            // Refits on data up to m − 1 only, ending at the calendar month of m − 1, then
            // forecasts one month ahead into m. Example: koniec 47 in March and m = 42 give ((3 −
            // 1 − 6) % 12 + 12) % 12 + 1 = 9, so the fit ends in September and month m is October.
            var mm = Dopasuj(szereg, m - 1, MiesiacKalendarzowy(cKoniec, m - 1 - koniec));
            decimal p = mm.Prognozuj(1, MiesiacKalendarzowy(cKoniec, m - koniec));
            prognozyWsteczne[m] = p;
            // Months with a zero or negative actual are left out of the mean, since the ratio
            // divides by the actual value.
            if (szereg[m] > 0) { suma += Math.Abs(szereg[m] - p) / szereg[m]; n++; }
        }
        // Mean of the absolute ratios as a percent; errors of 0.10 and 0.20 give 15.0. Returns
        // null when no month qualified.
        return n > 0 ? Math.Round(suma / n * 100, 1) : (decimal?)null;
    }

    private static WynikRaportu Wykonaj(KontekstRaportu ctx, ParametryRaportu par, CancellationToken ct)
    {
        var def = KatalogRaportow.Znajdz("SPR-13");

        // Numeric "horyzont" parameter, with 3 passed as the default.
        decimal rawHoryzont = BudowniczyZapytania.ParametrLiczbowy(def, par, "horyzont", 3m);
        // The horizon is clamped, then (int) truncates it, so 3.7 becomes 3 and 0 becomes 1. The
        // month containing Okres.Do is never taken as full: Do = 15.06 gives 01.05, and so does Do
        // = 01.06.
        var u = new Ustawienia
        {
            Par = par,
            Horyzont = (int)Math.Max(MinHoryzont, Math.Min(MaksHoryzont, rawHoryzont)),
            OstatniPelny = (par.Okres.Do.Day == 1 ? par.Okres.Do : new DateTime(par.Okres.Do.Year, par.Okres.Do.Month, 1)).AddMonths(-1)
        };
        // 47 months back from OstatniPelny, so Start..OstatniPelny spans exactly 48 months.
        u.Start = u.OstatniPelny.AddMonths(-(MiesiecyHistorii - 1));
        // Only the first requested dimension is used. An id not found among SPR-13's dimensions
        // leaves Wymiar null, and the ungrouped month table is built.
        u.Wymiar = par.Wymiary is { Count: > 0 }
            ? def.Wymiary.FirstOrDefault(w => w.Id == par.Wymiary[0]) : null;

        var ostrzezenia = new List<string>();
        var szeregi = PobierzHistorie(u, ctx, ct, ostrzezenia);

        // With no history rows, the ungrouped path still runs on an all-zero "razem" series, so
        // the forecasts are 0.
        var wynik = u.Wymiar is null ? TabelaMiesiecy(szeregi.FirstOrDefault() ?? new Szereg { Etykieta = "razem" }, u)
            : TabelaWymiaru(szeregi, u, ctx, ct);
        wynik.Okres = par.Okres;
        wynik.Ostrzezenia.AddRange(ostrzezenia);
        wynik.Ostrzezenia.Add(
            $"Model zna dane do {u.OstatniPelny.ToString("MM.yyyy", CultureInfo.InvariantCulture)} (ostatni pełny miesiąc przed końcem okresu); prognoza od {u.OstatniPelny.AddMonths(1).ToString("MM.yyyy", CultureInfo.InvariantCulture)} na {u.Horyzont} mies. " +
            "Filtry raportu zawężają historię i prognozę.");
        return wynik;
    }

    /// <summary>Miesięczna historia (jak w SPR-13) na stałej osi 48 m-cy, jedno zapytanie — per wymiar.</summary>
    private static List<Szereg> PobierzHistorie(Ustawienia u, KontekstRaportu ctx, CancellationToken ct, List<string> ostrzezenia)
    {
        // Works on a clone so the report's own parameters are not altered. The period is replaced
        // by Start through the last day of OstatniPelny.
        var historiaPar = u.Par.Klon();
        historiaPar.Preset = EPresetOkresu.Wlasny;
        historiaPar.OkresOd = u.Start;
        historiaPar.OkresDo = u.OstatniPelny.AddMonths(1).AddDays(-1);
        // Wymiar (jeśli wybrany), a po nim miesiąc.
        historiaPar.Wymiary = u.Wymiar is null ? new() { "miesiac" } : new() { u.Wymiar.Id, "miesiac" };
        historiaPar.Miary = new() { "netto", "ilosc", "dokumenty" };
        historiaPar.Porownanie = EPorownanie.Brak;
        historiaPar.Przestawna = EGranulacja.Brak;

        var historia = SilnikRaportow.WykonajAgregat(HistoriaDef(), historiaPar, ctx, ct);
        // Warnings from the history query are carried into the final result.
        ostrzezenia.AddRange(historia.Ostrzezenia);

        // The key column comes from the query's column metadata for the dimension, falling back to
        // the dimension id. First throws if the result has no column for that dimension.
        string? kolKlucza = u.Wymiar is null ? null
            : historia.KolumnyWymiarow.First(k => k.WymiarId == u.Wymiar.Id).KolumnaKlucza ?? u.Wymiar.Id;
        var indeks = new Dictionary<string, Szereg>();
        var szeregi = new List<Szereg>();
        foreach (DataRow r in historia.Tabela.Rows)
        {
            if (r["miesiac"] is not DateTime d) continue;
            // Month index relative to Start: Start 05.2021 and a row for 07.2021 give (2021·12 +
            // 7) − (2021·12 + 5) = 2.
            int rm = (d.Year * 12 + d.Month) - (u.Start.Year * 12 + u.Start.Month);
            if (rm < 0 || rm >= MiesiecyHistorii) continue;
            // Series are keyed by the invariant string of the dimension key (an empty string for
            // the total). New series are appended in the order their first row arrives.
            string kl = u.Wymiar is null ? "" : Convert.ToString(r[kolKlucza!], CultureInfo.InvariantCulture)!;
            if (!indeks.TryGetValue(kl, out var sz))
            { sz = new Szereg { Klucz = u.Wymiar is null ? null : r[kolKlucza!], Etykieta = u.Wymiar is null ? "razem" : Convert.ToString(r[u.Wymiar.Id], CultureInfo.CurrentCulture)! }; indeks[kl] = sz; szeregi.Add(sz); }
            // Adds rather than assigns, so several rows for the same key and month accumulate;
            // DBNull counts as 0.
            sz.Netto[rm] += r["netto"] is DBNull ? 0m : Convert.ToDecimal(r["netto"], CultureInfo.InvariantCulture);
            sz.Ilosc[rm] += r["ilosc"] is DBNull ? 0m : Convert.ToDecimal(r["ilosc"], CultureInfo.InvariantCulture);
        }
        return szeregi;
    }

    private static WynikRaportu TabelaMiesiecy(Szereg s, Ustawienia u)
    {
        // The fit ends in the calendar month of OstatniPelny, matching index Koniec.
        var d = new Dopasowanie(s, u.OstatniPelny.Month);

        // Ostatnie 24 m-ce historii + horyzont.
        var t = new DataTable();
        t.Columns.Add("miesiac", typeof(DateTime));
        t.Columns.Add("miesiac_e", typeof(string));
        t.Columns.Add("rodzaj", typeof(string));
        foreach (var c in new[] { "netto", "prognoza", "blad_proc", "ilosc", "prognoza_il", "rok_wczesniej", "sezon" })
            t.Columns.Add(c, typeof(decimal));
        // Indices 24..47 are history and 48..47 + Horyzont are forecasts, so horizon 3 gives 27
        // rows.
        for (int m = MiesiecyWTabeli; m <= Koniec + u.Horyzont; m++)
            DodajWierszMiesiaca(t, s, d, m, u.OstatniPelny);

        var w = new WynikRaportu { Tabela = t };
        KolumnyMiesiecy(w);

        // All KPIs here come from the net model of the single series.
        var kpi = new KpiPrognozy
        {
            Prognoza1 = d.Netto.Prognozuj(1, u.MiesiacNastepny),
            PrognozaH = d.Netto.PrognozaHoryzontu(u.OstatniPelny, u.Horyzont),
            Trend = d.Netto.Trend,
            Blad = d.Blad,
            BezSezonu = d.Netto.LatSezonu == 0
        };
        DodajKpi(w, kpi, u);
        return w;
    }

    /// <summary>Jeden miesiąc osi: historia (w oknie backtestu z prognozą wsteczną) albo prognoza, wiersz do tabeli.</summary>
    private static void DodajWierszMiesiaca(DataTable t, Szereg s, Dopasowanie d, int i, DateTime ostatniPelny)
    {
        // Maps the axis index to a date: i = 47 is OstatniPelny and i = 48 is the month after it.
        DateTime dzien = ostatniPelny.AddMonths(i - Koniec);
        // Rows after Koniec are forecasts. History rows 36..47 are backtest rows, which show the
        // forecast made without that month's data.
        bool prognoza = i > Koniec, backtest = !prognoza && i > Koniec - MiesiecyBacktestu;
        // For forecast rows, k = i − Koniec, so the first forecast row uses k = 1.
        decimal? prgN = prognoza ? d.Netto.Prognozuj(i - Koniec, dzien.Month)
            : backtest ? d.WsteczneNetto[i] : (decimal?)null;
        decimal? prgIl = prognoza ? d.Ilosc.Prognozuj(i - Koniec, dzien.Month)
            : backtest ? d.WsteczneIlosc[i] : (decimal?)null;
        var r = t.NewRow();
        r["miesiac"] = dzien;
        r["miesiac_e"] = SilnikRaportow.EtykietaOkresu(dzien, EGranulacja.Miesiac) + (prognoza ? " P" : "");
        r["rodzaj"] = prognoza ? "prognoza" : "sprzedaż";
        // The netto and ilosc columns hold the actual value in history rows and the forecast in
        // forecast rows.
        r["netto"] = prognoza ? prgN!.Value : s.Netto[i];
        r["ilosc"] = prognoza ? prgIl!.Value : s.Ilosc[i];
        r["prognoza"] = prgN.HasValue ? prgN.Value : DBNull.Value;
        r["prognoza_il"] = prgIl.HasValue ? prgIl.Value : DBNull.Value;
        // Błąd modelu: tylko w backteście (model z danych sprzed miesiąca, bez wglądu w przyszłość).
        r["blad_proc"] = backtest && s.Netto[i] > 0 ? Math.Round((s.Netto[i] - prgN!.Value) / s.Netto[i] * 100, 1) : DBNull.Value;
        // With the horizon at most 12, i − 12 stays at or below 47, so the lookup never leaves the
        // history array.
        r["rok_wczesniej"] = i - 12 >= 0 ? s.Netto[i - 12] : DBNull.Value;
        // Uses the seasonal index of the full model, not the backtest model, even in backtest
        // rows.
        r["sezon"] = Math.Round(d.Netto.Sezon[dzien.Month], 2);
        t.Rows.Add(r);
    }

    private static void KolumnyMiesiecy(WynikRaportu w)
    {
        // The hidden date column carries the month key. The visible label points to it through
        // KolumnaKlucza and is registered as the dimension column.
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "miesiac", Naglowek = "Miesiąc (data)", Format = EFormat.Data, Wymiar = true, Ukryta = true, WymiarId = "miesiac", Granulacja = EGranulacja.Miesiac });
        var etykieta = new KolumnaWyniku { Nazwa = "miesiac_e", Naglowek = "Miesiąc", Format = EFormat.Tekst, Wymiar = true, Sumowanie = ESumowanie.Brak, WymiarId = "miesiac", Granulacja = EGranulacja.Miesiac, KolumnaKlucza = "miesiac", Opis = "„P” = miesiąc prognozowany." };
        w.Kolumny.Add(etykieta);
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "rodzaj", Naglowek = "Rodzaj", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "netto", Naglowek = "Sprzedaż netto / prognoza", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma, Opis = "Rzeczywista sprzedaż; w miesiącach „P” — prognoza." });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "prognoza", Naglowek = "Prognoza netto", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma, Opis = "W miesiącach historii: prognoza wsteczna (model z danych sprzed tego miesiąca)." });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "blad_proc", Naglowek = "Błąd %", Format = EFormat.Procent, Sumowanie = ESumowanie.Brak, Opis = "(rzeczywista − prognoza wsteczna) / rzeczywista; dodatni = model nie doszacował." });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "ilosc", Naglowek = "Ilość / prognoza", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "prognoza_il", Naglowek = "Prognoza ilości", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "rok_wczesniej", Naglowek = "Rok wcześniej (netto)", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "sezon", Naglowek = "Wskaźnik sezonowy", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Brak, Opis = "1,00 = przeciętny miesiąc; 1,30 = ten miesiąc robi 30 % więcej niż średnia roku." });
        w.KolumnyWymiarow.Add(etykieta);
    }

    private static void DodajKpi(WynikRaportu w, KpiPrognozy k, Ustawienia u)
    {
        // These Kpi ids are the ones named in Kafle in Konfiguruj.
        w.Kpi.Add(new Kpi { Id = "prognoza_1", Nazwa = "Prognoza: " + u.OstatniPelny.AddMonths(1).ToString("MM.yyyy", CultureInfo.InvariantCulture), Wartosc = k.Prognoza1, Format = EFormat.Kwota, Opis = "Prognoza sprzedaży netto na następny miesiąc po ostatnim pełnym." });
        w.Kpi.Add(new Kpi { Id = "prognoza", Nazwa = "Prognoza: " + u.Horyzont + " mies.", Wartosc = k.PrognozaH, Format = EFormat.Kwota, Opis = "Suma prognozy na wybrany horyzont." });
        w.Kpi.Add(new Kpi { Id = "trend_proc", Nazwa = "Trend roczny", Wartosc = Math.Round(k.Trend * 100, 1), Format = EFormat.Procent, Opis = "Ostatnie 12 miesięcy wobec poprzednich 12 (ograniczony do −50…+100 %; 0 przy historii krótszej niż 22 miesiące)." });
        w.Kpi.Add(new Kpi
        {
            Id = "blad_proc",
            Nazwa = "Błąd prognozy wstecznej",
            Wartosc = k.Blad,
            Format = EFormat.Procent,
            WzrostDobry = false,
            Opis = "Średni błąd bezwzględny modelu na ostatnich 12 miesiącach dla całości (każdy miesiąc prognozowany z danych sprzed niego). " +
                   "Poniżej 15 % — można planować; powyżej 30 % — orientacja. Przy grupowaniu błąd pojedynczej pozycji jest w kolumnie „Błąd wsteczny %”." +
                   (k.BezSezonu ? " Brak pełnego roku historii: bez sezonowości." : "")
        });
    }

    /// <summary>Per pozycja wymiaru: sprzedaż, prognoza, dostępność i zamówienie (tylko dla asortymentu).</summary>
    private static WynikRaportu TabelaWymiaru(List<Szereg> szeregi, Ustawienia u, KontekstRaportu ctx, CancellationToken ct)
    {
        // Stock and order columns are produced only when the dimension id is "towar".
        bool towar = u.Wymiar!.Id == "towar";

        // Dostępne i w drodze — jak TOW-06 (to samo źródło prawdy; filtry raportu przekazywane 1:1,
        // tylko te, które są w katalogu TOW-06 — pozostałe pomijamy).
        Dictionary<string, decimal[]>? stany = towar ? Stany(u.Par, ctx, ct) : null;

        var t = new DataTable();
        // The hidden "_k" column holds the key as an invariant string; the next column holds the
        // display label.
        t.Columns.Add(u.Wymiar.Id + "_k", typeof(string));
        t.Columns.Add(u.Wymiar.Id, typeof(string));
        foreach (var c in new[] { "sprzedaz12", "ilosc12", "prognoza_1", "prognoza", "prognoza_il", "trend_proc", "sezon_nast", "blad_proc", "dostepne", "w_drodze", "do_zamowienia" })
            t.Columns.Add(c, typeof(decimal));

        var kpi = new KpiPrognozy();
        var razem = new Szereg { Etykieta = "razem" };
        decimal doZamowieniaIl = 0m;
        int doZamowieniaN = 0;

        foreach (var s in szeregi)
        {
            // Each item gets its own model, so its trend, seasonality and error are independent of
            // the other items.
            var d = new Dopasowanie(s, u.OstatniPelny.Month);
            var r = t.NewRow();
            decimal prg1 = d.Netto.Prognozuj(1, u.MiesiacNastepny);
            decimal prgH = d.Netto.PrognozaHoryzontu(u.OstatniPelny, u.Horyzont);
            // The quantity forecast is floored at 0, so a declining item never produces a negative
            // need.
            decimal ilH = Math.Max(0, d.Ilosc.PrognozaHoryzontu(u.OstatniPelny, u.Horyzont));
            r[u.Wymiar.Id + "_k"] = Convert.ToString(s.Klucz, CultureInfo.InvariantCulture);
            r[u.Wymiar.Id] = s.Etykieta;
            r["sprzedaz12"] = Suma(s.Netto, Koniec - 11, Koniec);
            r["ilosc12"] = Suma(s.Ilosc, Koniec - 11, Koniec);
            r["prognoza_1"] = prg1; r["prognoza"] = prgH; r["prognoza_il"] = ilH;
            r["trend_proc"] = Math.Round(d.Netto.Trend * 100, 1);
            r["sezon_nast"] = Math.Round(d.Netto.Sezon[u.MiesiacNastepny], 2);
            r["blad_proc"] = d.Blad.HasValue ? d.Blad.Value : DBNull.Value;
            if (towar)
            {
                // DoZamowienia fills the stock columns of this row and returns the quantity to
                // order.
                decimal z = DoZamowienia(r, stany, Convert.ToString(s.Klucz, CultureInfo.InvariantCulture)!, ilH);
                if (z > 0) { doZamowieniaN++; doZamowieniaIl += z; }
            }
            t.Rows.Add(r);
            kpi.Prognoza1 += prg1; kpi.PrognozaH += prgH;
            // Only net values are summed into the total, so its quantity series stays zero.
            for (int m = 0; m < MiesiecyHistorii; m++) { razem.Netto[m] += s.Netto[m]; }
        }

        // Największe prognozy na górę.
        var sorted = t.Clone();
        // Clone copies only the schema; rows are imported in descending order of the horizon
        // forecast.
        foreach (var r in t.Rows.Cast<DataRow>().OrderByDescending(r => (decimal)r["prognoza"]))
            sorted.ImportRow(r);

        var w = new WynikRaportu { Tabela = sorted };
        KolumnyWymiaru(w, u, towar);

        // Trend, error and the seasonality flag come from a model fitted to the summed net series,
        // not from any single item.
        var dop = new Dopasowanie(razem, u.OstatniPelny.Month);
        kpi.Trend = dop.Netto.Trend;
        kpi.Blad = dop.Blad;
        kpi.BezSezonu = dop.Netto.LatSezonu == 0;
        DodajKpi(w, kpi, u);
        if (towar)
        {
            // Number of goods with a positive order quantity, and the total of those quantities.
            w.Kpi.Add(new Kpi { Id = "do_zam_n", Nazwa = "Towary do zamówienia", Wartosc = doZamowieniaN, Format = EFormat.Liczba, WzrostDobry = false });
            w.Kpi.Add(new Kpi { Id = "do_zam_il", Nazwa = "Ilość do zamówienia", Wartosc = doZamowieniaIl, Format = EFormat.Ilosc, WzrostDobry = false });
        }
        return w;
    }

    /// <summary>do zamówienia = prognoza ilości na horyzont − dostępne − w drodze (stany jak w TOW-06, 1 wiersz na towar).</summary>
    private static decimal DoZamowienia(DataRow r, Dictionary<string, decimal[]>? stany, string kluczTowaru, decimal prognozaIl)
    {
        // A goods key missing from the dictionary, or a null dictionary, counts as 0 available and
        // 0 in transit.
        decimal[]? s = null;
        stany?.TryGetValue(kluczTowaru, out s);
        decimal dostepne = s?[0] ?? 0, wDrodze = s?[1] ?? 0;
        // Example: forecast 120, available 30 and in transit 50 give 40; with 70 and 60 the result
        // is −10, which becomes 0. Rounded to 3 decimals.
        decimal doZam = Math.Max(0, Math.Round(prognozaIl - dostepne - wDrodze, 3));
        r["dostepne"] = dostepne; r["w_drodze"] = wDrodze; r["do_zamowienia"] = doZam;
        return doZam;
    }

    private static void KolumnyWymiaru(WynikRaportu w, Ustawienia u, bool towar)
    {
        var wym = u.Wymiar!;
        // Hidden key column; the label column after it points to it through KolumnaKlucza.
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = wym.Id + "_k", Naglowek = wym.Nazwa + " (id)", Format = EFormat.Tekst, Wymiar = true, Ukryta = true, WymiarId = wym.Id });
        var etykieta = new KolumnaWyniku { Nazwa = wym.Id, Naglowek = wym.Nazwa, Format = EFormat.Tekst, Wymiar = true, Sumowanie = ESumowanie.Brak, WymiarId = wym.Id, KolumnaKlucza = wym.Id + "_k" };
        w.Kolumny.Add(etykieta);
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "sprzedaz12", Naglowek = "Sprzedaż netto 12 mies.", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "ilosc12", Naglowek = "Ilość 12 mies.", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "prognoza_1", Naglowek = "Prognoza netto: " + u.OstatniPelny.AddMonths(1).ToString("MM.yyyy", CultureInfo.InvariantCulture), Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "prognoza", Naglowek = "Prognoza netto: " + u.Horyzont + " mies.", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "prognoza_il", Naglowek = "Prognoza ilości: " + u.Horyzont + " mies.", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma, Opis = "Ilość w jednostce podstawowej, jaką model przewiduje sprzedać w horyzoncie." });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "trend_proc", Naglowek = "Trend r/r %", Format = EFormat.Procent, Sumowanie = ESumowanie.Brak });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "sezon_nast", Naglowek = "Sezon nast. mies.", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Brak, Opis = "Wskaźnik sezonowy następnego miesiąca (1,00 = przeciętny)." });
        w.Kolumny.Add(new KolumnaWyniku { Nazwa = "blad_proc", Naglowek = "Błąd wsteczny %", Format = EFormat.Procent, Sumowanie = ESumowanie.Brak, Opis = "Średni błąd modelu na ostatnich 12 miesiącach tej pozycji; puste = za mało historii." });
        if (towar)
        {
            w.Kolumny.Add(new KolumnaWyniku { Nazwa = "dostepne", Naglowek = "Dostępne (stan − rez.)", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma, Opis = "Ze wszystkich magazynów (albo z magazynów z filtra)." });
            w.Kolumny.Add(new KolumnaWyniku { Nazwa = "w_drodze", Naglowek = "W drodze (ZD)", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma });
            w.Kolumny.Add(new KolumnaWyniku { Nazwa = "do_zamowienia", Naglowek = "Do zamówienia", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma, Opis = "Prognoza ilości − dostępne − w drodze (0 = zapas wystarczy na horyzont)." });
        }
        w.KolumnyWymiarow.Add(etykieta);
    }

    /// <summary>Stan dostępny i w drodze per towar — ta sama definicja co TOW-06.</summary>
    private static Dictionary<string, decimal[]> Stany(ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
    {
        var tow06 = KatalogRaportow.Znajdz("TOW-06");
        // The stock query sets no period and groups only by goods, with the "dostepne" and
        // "zamowione" measures.
        var stanPar = new ParametryRaportu { Wymiary = new() { "towar" }, Miary = new() { "dostepne", "zamowione" }, Porownanie = EPorownanie.Brak };
        // Copies only non-empty report filters whose id also exists in TOW-06; all other filters
        // are dropped.
        foreach (var f in par.Filtry.Where(f => !f.Pusta && tow06.Filtry.Any(d => d.Id == f.Id))) stanPar.Filtry.Add(f);
        var stany = SilnikRaportow.WykonajAgregat(tow06, stanPar, ctx, ct);
        var slo = new Dictionary<string, decimal[]>();
        foreach (DataRow r in stany.Tabela.Rows)
        {
            // Keyed by the invariant string of "towar_k", the same conversion used for
            // Szereg.Klucz, so the keys from both queries can match. A repeated key keeps its last
            // row.
            string k = Convert.ToString(r["towar_k"], CultureInfo.InvariantCulture)!;
            decimal dostepne = r["dostepne"] is DBNull ? 0m : Convert.ToDecimal(r["dostepne"], CultureInfo.InvariantCulture);
            decimal wDrodze = r["zamowione"] is DBNull ? 0m : Convert.ToDecimal(r["zamowione"], CultureInfo.InvariantCulture);
            // Element 0 is available stock and element 1 is the quantity on order; DBNull counts
            // as 0.
            slo[k] = new[] { dostepne, wDrodze };
        }
        return slo;
    }
}
