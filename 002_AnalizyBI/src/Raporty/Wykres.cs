using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Drawing.Geometries;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using SkiaSharp;
using BI.Dane;
using BI.Dane.Raporty;

namespace AnalizyBI.Raporty;

/// <summary>
/// Wykres raportu budowany z TEGO SAMEGO WynikRaportu, co siatka — jedno zapytanie
/// do bazy i jedna prawda danych dla obu widoków.
/// </summary>
public static class Wykres
{
    /// Maksymalna liczba prezentowanych słupków. Poziome słupki mają limit zależny
    /// od wysokości wykresu (LimitSlupkow).
    public const int MaksSlupkow = 30;

    /// Wysokość jednego słupka poziomego, DIP.
    private const double WysokoscSlupkaPoziomego = 22;
    /// Miejsce na oś kategorii.
    private const double WysokoscOsiX = 36;
    /// Najmniej słupków poziomych, nawet w niskim oknie.
    private const int MinSlupkowPoziomych = 6;
    /// Liczba słupków poziomych, gdy wykres nie jest jeszcze w układzie — pierwszy przebieg
    /// renderowania, zaraz potem przychodzi zmiana rozmiaru.
    private const int SlupkiPoziomeBezUkladu = 12;
    private const int MaksPunktowCzasu = 400;

    private static readonly SKColor Akcent = new SKColor(180, 83, 9);
    private static readonly SKColor Akcent2 = new SKColor(13, 93, 149);
    private static readonly SKColor Szary = new SKColor(154, 154, 154);
    /// Paleta sektorów wykresu kołowego.
    private static readonly SKColor[] PaletaKolowego =
    {
        Akcent,                       // bursztyn
        Akcent2,                      // akcent
        new SKColor(46, 125, 50),     // zieleń
        new SKColor(142, 36, 170),
        new SKColor(0, 137, 123),
        new SKColor(198, 40, 40),
        new SKColor(109, 76, 65),
        new SKColor(57, 73, 171),
        new SKColor(244, 81, 30),
        new SKColor(84, 110, 122),
    };

    /// Granica wydajności wykresu punktowego: więcej punktów się nie rysuje.
    public const int MaksPunktow = 500;

    /// Ile słupków zmieści wykres: dla słupków poziomych tyle, ile wejdzie w wysokość
    /// wykresu (między MinSlupkowPoziomych a MaksSlupkow), dla pozostałych MaksSlupkow.
    public static int LimitSlupkow(EWykres rodzaj, double wysokoscWykresu)
    {
        if (rodzaj != EWykres.SlupkiPoziome)
            return MaksSlupkow;
        // ActualHeight is 0 before the first layout pass, so a fixed count is used until the
        // resize arrives.
        if (wysokoscWykresu <= 0)
            return SlupkiPoziomeBezUkladu;
        // Example: a height of 300 gives floor((300 - 36) / 22) = 12 bars. Below about 168 DIP the
        // result is raised to MinSlupkowPoziomych, and above 696 it is capped at MaksSlupkow.
        var miesci = (int)Math.Floor((wysokoscWykresu - WysokoscOsiX) / WysokoscSlupkaPoziomego);
        return Math.Max(MinSlupkowPoziomych, Math.Min(MaksSlupkow, miesci));
    }

    /// <summary>
    /// Either chart control can be the visible one; the pie's height is used while the cartesian
    /// chart has no height yet.
    /// </summary>
    private static double WysokoscObszaru(CartesianChart chart, PieChart pie) =>
        chart.ActualHeight > 0 ? chart.ActualHeight : pie.ActualHeight;

    /// Wykres punktowy jest dostępny, gdy wynik ma obrót netto i marżę procentową.
    public static bool MaPunktowy(WynikRaportu? wynik) =>
        wynik is not null && wynik.Tabela is not null
        && wynik.Tabela.Columns.Contains("netto") && wynik.Tabela.Columns.Contains("marza_proc");

    /// <summary>
    /// Wykres punktowy obrót netto × marża % z tego samego wyniku, co siatka. Każdy punkt
    /// to wiersz; serię wyznaczają progi: mediana obrotu i średnia ważona marży (albo zwykła
    /// średnia marży, gdy nie ma kolumny marży lub obrót sumuje się do zera):
    /// duży obrót, wysoka marża / duży obrót, niska marża / mały obrót, wysoka marża /
    /// mały obrót, niska marża. Wiersz „(brak)” nie jest punktem, a jego pominięcie
    /// opisuje nazwa osi X.
    /// </summary>
    private static Opis Punktowy(CartesianChart chart, WynikRaportu wynik, List<int> wiersze, KolumnaWyniku? kolEtykiety, Opis opis)
    {
        var t = wynik.Tabela;

        var kolNetto = "netto";
        var kolMarza = "marza";
        var kolMarzaProc = "marza_proc";
        opis.Miara = kolNetto;
        // The note is decided on all rows, not only the plotted ones, so it also appears when the
        // "(brak)" row would have fallen past MaksPunktow.
        var maBrak = wiersze.Any(i => WynikRaportu.WierszBezKlucza(t.Rows[i], kolEtykiety));

        // Take runs after Where, so up to MaksPunktow drawable points are kept and rows past that
        // are dropped in their existing order. The thresholds are then computed only over the kept
        // points.
        var punkty = wiersze
            .Where(i => MaPunkt(t.Rows[i], kolEtykiety))
            .Take(MaksPunktow)
            .Select(i => new Punkt { X = Dbl(t.Rows[i][kolNetto]), Y = Dbl(t.Rows[i][kolMarzaProc]), Nazwa = Skroc(kolEtykiety is not null ? Convert.ToString(t.Rows[i][kolEtykiety.Nazwa], CultureInfo.CurrentCulture) : "razem"), Wiersz = i }).ToList();
        foreach (var p in punkty)
            opis.Wiersze.Add(p.Wiersz);
        // With no points, the median index and Average would throw, so the series are cleared and
        // the method returns before any threshold is computed.
        if (punkty.Count == 0)
        {
            chart.Series = Array.Empty<ISeries>();
            return opis;
        }
        // Upper median: for an even count it takes the higher of the two middle values, so with 4
        // points the index is 2. The count is at least 1 here, so the index stays in range.
        var progX = punkty.Select(p => p.X).OrderBy(x => x).ToList()[punkty.Count / 2];
        // The margin threshold is weighted by turnover: sum of "marza" over sum of "netto", times
        // 100. For netto 100 and 300 with marza 10 and 60, it is 70/400*100 = 17.5. Otherwise it
        // falls back to the plain mean of Y.
        var progY = punkty.Sum(p => p.X) != 0 && t.Columns.Contains(kolMarza)
            ? punkty.Sum(p => Dbl(t.Rows[p.Wiersz][kolMarza])) / punkty.Sum(p => p.X) * 100
            : punkty.Average(p => p.Y);
        var fmtX = Siatka.Format(EFormat.Kwota) ?? "{0:N2}";
        var fmtY = Siatka.Format(EFormat.Procent) ?? "{0:N2}";
        var c = CultureInfo.CurrentCulture;

        chart.Series = new ISeries[]
        {
            SeriaPunktow("duży obrót, wysoka marża (perły)", PaletaKolowego[2],
                punkty.Where(p => p.X >= progX && p.Y >= progY), fmtX, fmtY),
            SeriaPunktow("duży obrót, niska marża (duzi, ale tani)", Akcent2,
                punkty.Where(p => p.X >= progX && p.Y < progY), fmtX, fmtY),
            SeriaPunktow("mały obrót, wysoka marża", Akcent,
                punkty.Where(p => p.X < progX && p.Y >= progY), fmtX, fmtY),
            SeriaPunktow("mały obrót, niska marża (drodzy w obsłudze)", PaletaKolowego[5],
                punkty.Where(p => p.X < progX && p.Y < progY), fmtX, fmtY)
        };
        var uwagaBrak = maBrak ? "; " + OpisPominietych(kolEtykiety) : "";
        chart.XAxes = new[] { new Axis
        {
            Name = $"Obrót netto (mediana {Kompakt(progX)}{uwagaBrak})", NameTextSize = 11,
            Labeler = v => Kompakt(v),
            TextSize = 11
        } };
        chart.YAxes = new[] { new Axis
        {
            Name = $"Marża % (średnia {string.Format(c, fmtY, progY)})", NameTextSize = 11,
            Labeler = v => string.Format(c, fmtY, v),
            TextSize = 11,
        } };
        return opis;
    }

    /// Wiersz do wykresu punktowego ma obrót netto; wiersz „(brak)” nie jest punktem.
    private static bool MaPunkt(DataRow r, KolumnaWyniku? kolEtykiety) =>
        r["netto"] != DBNull.Value && !WynikRaportu.WierszBezKlucza(r, kolEtykiety);

    private static string OpisPominietych(KolumnaWyniku? kolEtykiety) =>
        kolEtykiety?.WymiarId == "kontrahent" ? "bez sprzedaży bez kontrahenta" : "bez wiersza „(brak)”";

    private static ScatterSeries<Punkt> SeriaPunktow(string nazwa, SKColor kolor, IEnumerable<Punkt> punkty, string fmtX, string fmtY)
    {
        var c = CultureInfo.CurrentCulture;
        return new ScatterSeries<Punkt>
        {
            Values = punkty.ToList(),
            Name = nazwa,
            GeometrySize = 11,
            Fill = new SolidColorPaint(kolor.WithAlpha(160)),
            Stroke = new SolidColorPaint(kolor) { StrokeThickness = 1 },
            Mapping = (p, _) => new LiveChartsCore.Kernel.Coordinate(p.X, p.Y),
            XToolTipLabelFormatter = pt => $"{pt.Model!.Nazwa} — obrót {string.Format(c, fmtX, pt.Model.X)}",
            YToolTipLabelFormatter = pt => $"marża {string.Format(c, fmtY, pt.Model!.Y)}"
        };
    }

    /// <summary>
    /// Wykres wybranego rodzaju z wyniku raportu: słupki, słupki poziome, linia, kołowy, Pareto
    /// albo punktowy. Kołowy rysuje się na PieChart, pozostałe na CartesianChart; widoczny jest
    /// tylko ten, który rysuje. Kolumna porównania (domyślnie „miara_poprz” z porównania okresów)
    /// daje drugą, jaśniejszą serię słupków lub linii. Kolumna linii (np. marża %) rysuje się na
    /// słupkach pionowych jako linia na własnej, prawej osi.
    /// </summary>
    public static Opis Zbuduj(CartesianChart chart, PieChart pie, WynikRaportu wynik, EWykres rodzaj, string? miaraId,
        List<int> wiersze, KolumnaWyniku? kolEtykiety, string? kolPorownania = null, string? kolLinii = null)
    {
        var opis = new Opis();
        // The height is read before the visibility changes, while the previously shown control
        // still has it.
        var limit = LimitSlupkow(rodzaj, WysokoscObszaru(chart, pie));
        chart.Visibility = rodzaj == EWykres.Kolowy ? Visibility.Collapsed : Visibility.Visible;
        pie.Visibility = rodzaj == EWykres.Kolowy ? Visibility.Visible : Visibility.Collapsed;
        chart.Series = Array.Empty<ISeries>();
        pie.Series = Array.Empty<ISeries>();
        if (wynik?.Tabela is null || rodzaj == EWykres.Brak)
            return opis;
        if (rodzaj == EWykres.Punktowy)
            return MaPunktowy(wynik) ? Punktowy(chart, wynik, wiersze, kolEtykiety, opis) : opis;
        var kol = Miara(wynik, miaraId);
        if (kol is null)
            return opis;
        opis.Miara = kol.Nazwa;
        kolPorownania ??= kol.Nazwa + "_poprz";
        if (!wynik.Tabela.Columns.Contains(kolPorownania))
            kolPorownania = null;
        var fmt = Siatka.Format(kol.Format) ?? "{0:N2}";
        switch (rodzaj)
        {
            case EWykres.Kolowy: return Kolowy(pie, wynik, kol, wiersze, kolEtykiety, fmt, opis);
            case EWykres.Linia: return Linia(chart, wynik, kol, kolPorownania, wiersze, kolEtykiety, fmt, opis);
            case EWykres.Pareto: return Pareto(chart, wynik, kol, wiersze, kolEtykiety, limit, fmt, opis);
            default: return Slupki(chart, wynik, kol, kolPorownania, wiersze, kolEtykiety, limit, rodzaj == EWykres.SlupkiPoziome, fmt, opis, kolLinii);
        }
    }

    /// <summary>
    /// Pozycje wykresu z kolejnych wierszy. Ponad limit ostatnie miejsce zajmuje suma pozostałych
    /// wierszy („pozostałe”, Wiersz = -1).
    /// </summary>
    private static List<Punkt> Pozycje(DataTable t, string kolumna, List<int> wiersze, KolumnaWyniku? kolEtykiety, int limit)
    {
        var n = wiersze.Count > limit ? limit - 1 : wiersze.Count;
        var lista = wiersze.Take(n).Select((i, x) => new Punkt
        {
            X = x, Y = Dbl(t.Rows[i][kolumna]), Wiersz = i,
            Nazwa = Skroc(kolEtykiety is not null ? Convert.ToString(t.Rows[i][kolEtykiety.Nazwa], CultureInfo.CurrentCulture) : "razem")
        }).ToList();
        if (n < wiersze.Count)
            lista.Add(new Punkt { X = n, Y = wiersze.Skip(n).Sum(i => Dbl(t.Rows[i][kolumna])), Nazwa = $"pozostałe ({wiersze.Count - n})", Wiersz = -1 });
        return lista;
    }

    private static void Opisz(Opis opis, List<Punkt> pozycje, int wszystkich)
    {
        foreach (var p in pozycje)
            opis.Wiersze.Add(p.Wiersz >= 0 ? p.Wiersz : null);
        opis.Pokazane = pozycje.Count(p => p.Wiersz >= 0);
        opis.Pozostale = wszystkich - opis.Pokazane;
    }

    private static Opis Slupki(CartesianChart chart, WynikRaportu wynik, KolumnaWyniku kol, string? kolPorownania, List<int> wiersze,
        KolumnaWyniku? kolEtykiety, int limit, bool poziome, string fmt, Opis opis, string? kolLinii)
    {
        var t = wynik.Tabela;
        var pozycje = Pozycje(t, kol.Nazwa, wiersze, kolEtykiety, limit);
        Opisz(opis, pozycje, wiersze.Count);
        var porownanie = kolPorownania is null ? null : Pozycje(t, kolPorownania, wiersze, kolEtykiety, limit);
        // Horizontal bars are numbered from the bottom, so the order is reversed to put the first
        // row at the top.
        if (poziome)
            foreach (var p in pozycje.Concat(porownanie ?? []))
                p.X = pozycje.Count - 1 - p.X;
        var etykiety = new string[pozycje.Count];
        foreach (var p in pozycje)
            etykiety[(int)p.X] = p.Nazwa;

        var serie = new List<ISeries>();
        if (porownanie is not null)
            serie.Add(Seria(NazwaPorownania(wynik, kolPorownania!), Akcent.WithAlpha(90), porownanie.Where(p => p.Wiersz >= 0), poziome, fmt));
        serie.Add(Seria(kol.Naglowek, Akcent, pozycje.Where(p => p.Wiersz >= 0), poziome, fmt));
        if (pozycje.Any(p => p.Wiersz < 0))
            serie.Add(Seria("pozostałe", Szary, pozycje.Where(p => p.Wiersz < 0), poziome, fmt, true));
        // The line column (e.g. margin %) gets its own axis; a row without a value (a month with
        // no margin) gets no point rather than a zero.
        var linia = !poziome && kolLinii is not null && t.Columns.Contains(kolLinii) ? wynik.Kolumna(kolLinii) : null;
        var fmtLinii = linia is null ? fmt : Siatka.Format(linia.Format) ?? "{0:N2}";
        if (linia is not null)
            serie.Add(SeriaLinii(linia.Naglowek, Akcent2, Pozycje(t, linia.Nazwa, wiersze, kolEtykiety, limit).Where(p => p.Wiersz >= 0 && t.Rows[p.Wiersz][linia.Nazwa] is not DBNull), fmtLinii, 1));
        chart.Series = serie.ToArray();

        var osKategorii = new Axis { Labels = etykiety, TextSize = 11, LabelsRotation = poziome ? 0 : (etykiety.Length > 8 ? 30 : 0) };
        var osWartosci = new Axis { Name = kol.Naglowek, NameTextSize = 11, Labeler = v => Kompakt(v), TextSize = 11 };
        chart.XAxes = new[] { poziome ? osWartosci : osKategorii };
        chart.YAxes = poziome ? new[] { osKategorii } : linia is null ? new[] { osWartosci }
            : new[] { osWartosci, new Axis { Name = linia.Naglowek, NameTextSize = 11, Position = AxisPosition.End, Labeler = v => string.Format(CultureInfo.CurrentCulture, fmtLinii, v), TextSize = 11 } };
        return opis;
    }

    /// <summary>
    /// Seria słupków. Seria „osobno” (pozostałe) zajmuje całą szerokość swojego miejsca, zamiast
    /// dzielić je z pozostałymi seriami.
    /// </summary>
    private static ISeries Seria(string nazwa, SKColor kolor, IEnumerable<Punkt> punkty, bool poziome, string fmt, bool osobno = false)
    {
        var c = CultureInfo.CurrentCulture;
        if (poziome)
            return new RowSeries<Punkt>
            {
                Values = punkty.ToList(), Name = nazwa, Fill = new SolidColorPaint(kolor), IgnoresBarPosition = osobno,
                Mapping = (p, _) => new Coordinate(p.X, p.Y),
                YToolTipLabelFormatter = pt => pt.Model!.Nazwa,
                XToolTipLabelFormatter = pt => string.Format(c, fmt, pt.Model!.Y)
            };
        return new ColumnSeries<Punkt>
        {
            Values = punkty.ToList(), Name = nazwa, Fill = new SolidColorPaint(kolor), IgnoresBarPosition = osobno,
            Mapping = (p, _) => new Coordinate(p.X, p.Y),
            XToolTipLabelFormatter = pt => pt.Model!.Nazwa,
            YToolTipLabelFormatter = pt => string.Format(c, fmt, pt.Model!.Y)
        };
    }

    private static string NazwaPorownania(WynikRaportu wynik, string kolPorownania) =>
        wynik.Kolumna(kolPorownania)?.Naglowek ?? (wynik.OkresPorownania is not null ? "okres porównawczy " + wynik.OkresPorownania : "okres porównawczy");

    private static LineSeries<Punkt> SeriaLinii(string nazwa, SKColor kolor, IEnumerable<Punkt> punkty, string fmt, int skala = 0)
    {
        var c = CultureInfo.CurrentCulture;
        return new LineSeries<Punkt>
        {
            Values = punkty.ToList(), Name = nazwa, ScalesYAt = skala,
            Fill = null, Stroke = new SolidColorPaint(kolor) { StrokeThickness = 2 },
            GeometrySize = 5, GeometryFill = new SolidColorPaint(kolor), GeometryStroke = null, LineSmoothness = 0,
            Mapping = (p, _) => new Coordinate(p.X, p.Y),
            XToolTipLabelFormatter = pt => pt.Model!.Nazwa,
            YToolTipLabelFormatter = pt => string.Format(c, fmt, pt.Model!.Y)
        };
    }

    /// Linia: kolejne wiersze (zwykle wymiar czasu), najwyżej MaksPunktowCzasu punktów.
    private static Opis Linia(CartesianChart chart, WynikRaportu wynik, KolumnaWyniku kol, string? kolPorownania, List<int> wiersze,
        KolumnaWyniku? kolEtykiety, string fmt, Opis opis)
    {
        var rysowane = wiersze.Take(MaksPunktowCzasu).ToList();
        var pozycje = Pozycje(wynik.Tabela, kol.Nazwa, rysowane, kolEtykiety, MaksPunktowCzasu);
        Opisz(opis, pozycje, wiersze.Count);
        var serie = new List<ISeries>();
        if (kolPorownania is not null)
            serie.Add(SeriaLinii(NazwaPorownania(wynik, kolPorownania), Szary, Pozycje(wynik.Tabela, kolPorownania, rysowane, kolEtykiety, MaksPunktowCzasu), fmt));
        serie.Add(SeriaLinii(kol.Naglowek, Akcent2, pozycje, fmt));
        chart.Series = serie.ToArray();
        chart.XAxes = new[] { new Axis { Labels = pozycje.Select(p => p.Nazwa).ToArray(), TextSize = 11, LabelsRotation = pozycje.Count > 12 ? 30 : 0 } };
        chart.YAxes = new[] { new Axis { Name = kol.Naglowek, NameTextSize = 11, Labeler = v => Kompakt(v), TextSize = 11 } };
        return opis;
    }

    /// <summary>
    /// Kołowy: udziały dodatnich wartości miary, po jednym sektorze na wiersz w kolorach palety;
    /// wiersze ponad paletę tworzą szary sektor „pozostałe”.
    /// </summary>
    private static Opis Kolowy(PieChart pie, WynikRaportu wynik, KolumnaWyniku kol, List<int> wiersze, KolumnaWyniku? kolEtykiety, string fmt, Opis opis)
    {
        var c = CultureInfo.CurrentCulture;
        // A share of a negative or zero value has no sector, so such rows are left out.
        var dodatnie = wiersze.Where(i => Dbl(wynik.Tabela.Rows[i][kol.Nazwa]) > 0).ToList();
        var pozycje = Pozycje(wynik.Tabela, kol.Nazwa, dodatnie, kolEtykiety, PaletaKolowego.Length);
        Opisz(opis, pozycje, wiersze.Count);
        var suma = pozycje.Sum(p => p.Y);
        pie.Series = pozycje.Select((p, i) => (ISeries)new PieSeries<double>
        {
            Values = new[] { p.Y }, Name = p.Nazwa,
            Fill = new SolidColorPaint(p.Wiersz < 0 ? Szary : PaletaKolowego[i % PaletaKolowego.Length]),
            ToolTipLabelFormatter = pt => string.Format(c, fmt, pt.Model) + (suma > 0 ? $" ({pt.Model / suma * 100:N1} %)" : "")
        }).ToArray();
        return opis;
    }

    /// <summary>
    /// Pareto: słupki miary malejąco i linia skumulowanego udziału (prawa oś, 0–100 %) liczona
    /// od sumy dodatnich wartości wszystkich wierszy.
    /// </summary>
    private static Opis Pareto(CartesianChart chart, WynikRaportu wynik, KolumnaWyniku kol, List<int> wiersze,
        KolumnaWyniku? kolEtykiety, int limit, string fmt, Opis opis)
    {
        var t = wynik.Tabela;
        var malejaco = wiersze.OrderByDescending(i => Dbl(t.Rows[i][kol.Nazwa])).ToList();
        var pozycje = Pozycje(t, kol.Nazwa, malejaco, kolEtykiety, limit);
        Opisz(opis, pozycje, wiersze.Count);
        var suma = malejaco.Sum(i => Math.Max(0, Dbl(t.Rows[i][kol.Nazwa])));
        double narastajaco = 0;
        var udzialy = pozycje.Select(p =>
        {
            narastajaco += Math.Max(0, p.Y);
            return new Punkt { X = p.X, Y = suma > 0 ? Math.Min(100, narastajaco / suma * 100) : 0, Nazwa = p.Nazwa, Wiersz = p.Wiersz };
        }).ToList();

        var serie = new List<ISeries> { Seria(kol.Naglowek, Akcent, pozycje.Where(p => p.Wiersz >= 0), false, fmt) };
        if (pozycje.Any(p => p.Wiersz < 0))
            serie.Add(Seria("pozostałe", Szary, pozycje.Where(p => p.Wiersz < 0), false, fmt, true));
        serie.Add(SeriaLinii("udział skumulowany %", Akcent2, udzialy, "{0:N1} %", 1));
        chart.Series = serie.ToArray();
        chart.XAxes = new[] { new Axis { Labels = pozycje.Select(p => p.Nazwa).ToArray(), TextSize = 11, LabelsRotation = pozycje.Count > 8 ? 30 : 0 } };
        chart.YAxes = new[]
        {
            new Axis { Name = kol.Naglowek, NameTextSize = 11, Labeler = v => Kompakt(v), TextSize = 11 },
            new Axis { Name = "Udział skumulowany %", NameTextSize = 11, Position = AxisPosition.End, MinLimit = 0, MaxLimit = 100, Labeler = v => v.ToString("0", CultureInfo.CurrentCulture) + " %", TextSize = 11 }
        };
        return opis;
    }

    /// Zwięzły zapis liczby: mld, mln, tys., a poniżej pełna wartość.
    public static string Kompakt(double v)
    {
        var c = CultureInfo.CurrentCulture;
        var abs = Math.Abs(v);
        if (abs >= 1e9)
            return (v / 1e9).ToString("0.##", c) + " mld";
        if (abs >= 1e6)
            return (v / 1e6).ToString("0.##", c) + " mln";
        // Between 1000 and 9999 the full number is shown instead of "tys.". A value of 9999.5
        // shows as "10 000" with N0.
        if (abs >= 10000)
            return (v / 1000).ToString("0.#", c) + " tys.";
        // Whole numbers and anything at or above 100 lose their decimals. Only fractional values
        // below 100 keep up to two decimals.
        if (abs >= 100 || abs == 0 || v == Math.Floor(v))
            return v.ToString("N0", c);
        return v.ToString("0.##", c);
    }

    /// Kolumna miary: wskazana po nazwie, a gdy jej nie ma — pierwsza sumowana kolumna
    /// liczbowa, a potem pierwsza dowolna kolumna liczbowa.
    private static KolumnaWyniku? Miara(WynikRaportu w, string? id)
    {
        KolumnaWyniku? kol = null;
        // The column named by id is used only if it is a visible, numeric, non-dimension column;
        // otherwise the fallbacks below apply.
        if (!string.IsNullOrEmpty(id))
            kol = w.Kolumny.FirstOrDefault(x => x.Nazwa == id && !x.Wymiar && !x.Ukryta && Siatka.Liczbowy(x.Format));
        kol ??= w.Kolumny.FirstOrDefault(x => !x.Wymiar && !x.Ukryta && x.Sumowanie == ESumowanie.Suma && Siatka.Liczbowy(x.Format));
        kol ??= w.Kolumny.FirstOrDefault(x => !x.Wymiar && !x.Ukryta && Siatka.Liczbowy(x.Format));
        // A column described in Kolumny but absent from the table gives no measure.
        if (kol is null || !w.Tabela.Columns.Contains(kol.Nazwa))
            return null;
        return kol;
    }

    public static double Dbl(object? o)
    {
        if (o is null || o == DBNull.Value)
            return 0;
        try
        {
            // Values are converted with the invariant culture, so a string value parses with "."
            // as the decimal separator whatever the UI culture is.
            return Convert.ToDouble(o, CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }
    }

    private static string Skroc(string? s)
    {
        if (string.IsNullOrEmpty(s))
            return "(brak)";
        if (s.Length <= 28)
            return s;
        // 26 characters plus the ellipsis keep the label within 28 characters.
        return s.Substring(0, 26) + "…";
    }

    /// Opis tego, co pokazuje wykres: miara, liczba pozycji pokazanych i pozostałych oraz
    /// wiersze — indeksy do WynikRaportu.Tabela, wspólnej dla siatki i wykresu.
    public class Opis
    {
        public string? Miara;
        public int Pokazane;
        public int Pozostale;
        /// <summary>
        /// Nullable entries let an item that has no table row be listed alongside row indices.
        /// </summary>
        public List<int?> Wiersze = new();
    }

    public class Punkt
    {
        public double X;
        public double Y;
        public string Nazwa = "";
        public int Wiersz;
    }
}
