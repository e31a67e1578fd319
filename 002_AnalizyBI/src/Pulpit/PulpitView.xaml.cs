/*
 * Builds the dashboard. Each time the view loads, it clears the tile panel and takes the library's
 * tiles, minus those the profile hides, in the profile's order. It adds a bordered tile for each
 * one, computes its content on a worker thread, and shows that content by tile kind. All tiles of
 * one refresh share one cancellation source; a new refresh or unloading cancels it, so older
 * computations stop or drop their results. Tile buttons and alert lines open a report through the
 * main window with the parameters the result carries. Hiding a tile, or showing hidden tiles
 * again, changes the active profile and saves it.
 */
using System;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using AnalizyBI.Klasy;
using AnalizyBI.Raporty;
using AnalizyBI.UI_UserSettings;
using BI.Dane;
using BI.Dane.Raporty;
using LiveChartsCore.SkiaSharpView.WPF;

namespace AnalizyBI.Ekrany
{
    /// <summary>
    /// Pulpit: kafle z Pulpit.Kafle bez ukrytych w profilu (kolejność wg Pulpit_Kafle), każdy
    /// liczony w tle z aktywnym kontekstem i pokazany wg rodzaju. Kafel i alert otwierają swój
    /// raport z parametrami, które niosą.
    /// </summary>
    public partial class PulpitView : UserControl
    {
        /// <summary>Szerokość jednej kolumny siatki kafli (KafelPulpitu.Kolumny), DIP.</summary>
        private const double SzerokoscKolumny = 300;
        /// <summary>
        /// Source whose token every tile of the current refresh received; replaced by each Odswiez
        /// and cancelled on unload.
        /// </summary>
        private CancellationTokenSource _cts;

        public PulpitView()
        {
            InitializeComponent();
            // Tiles are computed each time the dashboard is shown, and their queries stop when it is left.
            Loaded += (_, _) => Odswiez();
            // Exceptions from cancelling are ignored so that unloading the view cannot fail here.
            Unloaded += (_, _) => { try { _cts?.Cancel(); } catch { } };
        }

        /// <summary>
        /// Read on every use, so the dashboard always works with whichever profile is active at
        /// that moment.
        /// </summary>
        private static Profil Profil => UIManager.Ustawienia.Aktywny;

        private static void Loguj(string tekst, ERodzajInfo rodzaj)
        {
            // A failure to write the log is swallowed, so the tile can still show its error text
            // to the user.
            try { new Serwis.PlikLog(UstawieniaGlobalne.SciezkaLogow, "raporty").Loguj(tekst, rodzaj); } catch { }
        }

        private void Odswiez()
        {
            // Cancelling the previous refresh stops the queries of tiles that Clear has just
            // removed from the panel.
            try { _cts?.Cancel(); } catch { }
            // The local copy gives every tile of this refresh the same token, even after a later
            // refresh replaces _cts.
            var cts = _cts = new CancellationTokenSource();
            panelKafle.Children.Clear();
            // The button that brings hidden tiles back is shown only while at least one tile id is
            // hidden.
            buttonPokazUkryte.Visibility = Profil.Pulpit_KafleUkryte.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // With no connection set no tile sends its query; the dashboard says so instead.
            if (!Profil.MSSQL_SkonfigurowanoPolaczenie)
            {
                panelKafle.Children.Add(new TextBlock { Text = MainWindow.TekstBezPolaczenia, Foreground = UstawieniaGlobalne.KolorOstrzezenie, TextWrapping = TextWrapping.Wrap });
                return;
            }
            // Example: with Pulpit_Kafle = [B, A] and library order A, B, C, the keys are A = 1, B
            // = 0 and C = int.MaxValue, so the order is B, A, C; ties keep library order because
            // OrderBy is stable.
            var kolejnosc = Profil.Pulpit_Kafle;
            // Tiles named in Pulpit_Kafle come first in that order, the rest keep the library's order.
            foreach (var k in BI.Dane.Raporty.Pulpit.Kafle.Where(x => !Profil.Pulpit_KafleUkryte.Contains(x.Id))
                         .OrderBy(x => kolejnosc.IndexOf(x.Id) is var i && i >= 0 ? i : int.MaxValue))
                DodajKafel(k, cts.Token);
        }

        /// <summary>Kafel: tytuł, przyciski, treść po policzeniu w tle (KafelPulpitu.Licz) i podpis.</summary>
        private async void DodajKafel(KafelPulpitu k, CancellationToken ct)
        {
            // Stays null until the computation finishes; until then the open button falls back to
            // the tile's own RaportId with no parameters.
            WynikKafla wynik = null;
            var naglowek = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            // Docked right and added first, so it sits at the far right and the open button lands
            // to its left.
            var ukryj = new Button { Content = "✕", ToolTip = "Ukryj kafel", Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(4, 0, 0, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
            DockPanel.SetDock(ukryj, Dock.Right);
            naglowek.Children.Add(ukryj);
            // Tiles with no RaportId get no open button.
            if (k.RaportId != null)
            {
                var otworz = new Button { Content = "Otwórz raport ›", Padding = new Thickness(6, 0, 6, 0), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
                // The tile's own result says which report and parameters stand behind its figures.
                otworz.Click += (_, _) => OtworzRaport(wynik?.RaportId ?? k.RaportId, wynik?.Parametry);
                DockPanel.SetDock(otworz, Dock.Right);
                naglowek.Children.Add(otworz);
            }
            // Added last among the header children, so the title fills the remaining width and is
            // trimmed with an ellipsis when too long.
            naglowek.Children.Add(new TextBlock { Text = k.Tytul, FontSize = 13, FontWeight = FontWeights.SemiBold, ToolTip = k.Opis, TextTrimming = TextTrimming.CharacterEllipsis });
            var tresc = new ContentControl { Content = new TextBlock { Text = "liczenie…", Foreground = Brushes.Gray } };
            var podpis = new TextBlock { FontSize = 10, Foreground = Brushes.Gray, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
            // Header goes on top and caption at the bottom; tresc is added last so it fills the
            // middle of the DockPanel.
            DockPanel.SetDock(naglowek, Dock.Top);
            DockPanel.SetDock(podpis, Dock.Bottom);
            var uklad = new DockPanel();
            uklad.Children.Add(naglowek);
            uklad.Children.Add(podpis);
            uklad.Children.Add(tresc);
            // Example: a two-column tile is 2 × 300 − 10 = 590 wide, and its right margin of 10
            // makes its footprint exactly two column widths.
            var kafel = new Border
            {
                Child = uklad, Width = k.Kolumny * SzerokoscKolumny - 10, Margin = new Thickness(0, 0, 10, 10), Padding = new Thickness(10),
                Background = Brushes.White, BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
            };
            // A tile is never wider than the panel, so a four-column tile fits a narrower window.
            kafel.SetBinding(MaxWidthProperty, new Binding(nameof(ActualWidth)) { Source = panelKafle });
            // Hiding needs the Border itself so that just this tile leaves the panel.
            ukryj.Click += (_, _) => Ukryj(k, kafel);
            panelKafle.Children.Add(kafel);

            try
            {
                // The context is built when the tile starts and uses the connection that
                // MainWindow holds at that moment.
                var ctx = new KontekstRaportu(MainWindow.DanePolaczeniaAktywne, Profil.Raporty_LimitCzasuSek) { Dzis = DateTime.Today, PakietAllInclusive = UstawieniaGlobalne.AllInclusive };
                // If the token is already cancelled, Task.Run does not start the work and the
                // await throws OperationCanceledException, which is caught below.
                wynik = await Task.Run(() => k.Licz(ctx, ct), ct);
                // Cancellation during the computation means the dashboard was refreshed or left;
                // the tile keeps "liczenie…" and shows no stale result.
                if (ct.IsCancellationRequested) return;
                // A tile's table is limited like its report's in demo mode.
                if (wynik.Wynik != null && KatalogRaportow.Znajdz(wynik.RaportId ?? k.RaportId) is { } def) Demo.Zastosuj(wynik.Wynik, def);
                // Content is chosen after demo limits, so charts and lists show only the allowed
                // values.
                tresc.Content = Tresc(k, wynik);
                // Example: CzasMs 1234 gives "1.2 s", or "1,2 s" under a culture with a decimal
                // comma.
                podpis.Text = wynik.Podpis + " · " + (wynik.CzasMs / 1000.0).ToString("0.0", CultureInfo.CurrentCulture) + " s";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the tile shows the user-facing text
                // from OpiszBlad.
                Loguj("Kafel pulpitu " + k.Id + " nieudany: " + ex, ERodzajInfo.Blad);
                tresc.Content = new TextBlock { Text = PolaczenieSubiekta.OpiszBlad(ex, MainWindow.DanePolaczeniaAktywne), Foreground = UstawieniaGlobalne.KolorBlad, TextWrapping = TextWrapping.Wrap };
            }
        }

        /// <summary>Treść kafla wg rodzaju: wskaźniki, wykres, lista, alerty albo porównanie (wskaźniki + wykres).</summary>
        private FrameworkElement Tresc(KafelPulpitu k, WynikKafla wynik)
        {
            // Any kind not listed, including plain indicators, falls to the default branch and
            // shows the indicator tiles.
            switch (k.Rodzaj)
            {
                case ERodzajKafla.Wykres:
                    return WykresKafla(wynik.Wynik, EWykres.Slupki);
                case ERodzajKafla.Porownanie:
                {
                    var sp = new StackPanel();
                    // Comparison tiles show the indicators above the chart in one stack.
                    sp.Children.Add(Wskazniki(wynik));
                    // A month has more days than the bar limit, so days are drawn as a line.
                    sp.Children.Add(WykresKafla(wynik.Wynik, wynik.Wynik.Tabela.Rows.Count > Wykres.MaksSlupkow ? EWykres.Linia : EWykres.Slupki));
                    return sp;
                }
                case ERodzajKafla.Lista:
                {
                    // Read-only grid with columns built from the result; MaxHeight makes a long
                    // list scroll inside the tile.
                    var g = new DataGrid
                    {
                        AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, MaxHeight = 260,
                        HeadersVisibility = k.Numeruj ? DataGridHeadersVisibility.All : DataGridHeadersVisibility.Column,
                        GridLinesVisibility = DataGridGridLinesVisibility.None,
                    };
                    Siatka.ZbudujKolumny(g, wynik.Wynik, (Style)FindResource("DataGridKomorkaLiczba"));
                    // Row numbers come from each row's position as it loads, so the first visible
                    // row is 1.
                    if (k.Numeruj) g.LoadingRow += (_, e) => e.Row.Header = (e.Row.GetIndex() + 1).ToString(CultureInfo.CurrentCulture);
                    // The grid binds through a DataView over the result's table.
                    g.ItemsSource = new DataView(wynik.Wynik.Tabela);
                    return g;
                }
                case ERodzajKafla.Alerty:
                {
                    var sp = new StackPanel();
                    // Colour by level: 2 or more uses the error colour, 1 the warning colour, and
                    // anything lower grey; for example, level 3 is shown as an error.
                    foreach (var a in wynik.Alerty)
                    {
                        var tekst = new TextBlock
                        {
                            Text = "● " + a.Tekst, TextWrapping = TextWrapping.Wrap,
                            Foreground = a.Poziom >= 2 ? UstawieniaGlobalne.KolorBlad : a.Poziom == 1 ? UstawieniaGlobalne.KolorOstrzezenie : Brushes.Gray,
                        };
                        // An alert without a report is plain text, with the same vertical padding
                        // the buttons get.
                        if (a.RaportId == null) { tekst.Margin = new Thickness(0, 2, 0, 2); sp.Children.Add(tekst); continue; }
                        var b = new Button
                        {
                            Content = tekst, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(0, 2, 0, 2),
                            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = Cursors.Hand, ToolTip = "Otwórz raport " + a.RaportId,
                        };
                        // Each iteration has its own a, so each button opens its own alert's
                        // report with that alert's parameters.
                        b.Click += (_, _) => OtworzRaport(a.RaportId, a.Parametry);
                        sp.Children.Add(b);
                    }
                    return sp;
                }
                default:
                    return Wskazniki(wynik);
            }
        }

        /// <summary>
        /// Uses the report screen's KafelKpi, so indicators on the dashboard and on a report look
        /// the same.
        /// </summary>
        private static WrapPanel Wskazniki(WynikKafla wynik)
        {
            var wp = new WrapPanel();
            foreach (var kpi in wynik.Wskazniki)
                wp.Children.Add(RaportView.KafelKpi(kpi));
            return wp;
        }

        /// <summary>
        /// Wykres kafla z tego samego WynikRaportu (Wykres.Zbuduj): pierwsza sumowana miara,
        /// druga jako seria porównawcza i marża % (gdy jest) jako linia na własnej osi, z legendą.
        /// </summary>
        private static FrameworkElement WykresKafla(WynikRaportu w, EWykres rodzaj)
        {
            // Chart and pie share one fixed-height Grid cell; the pie starts collapsed, and
            // Wykres.Zbuduj receives both controls.
            var chart = new CartesianChart();
            var pie = new PieChart { Visibility = Visibility.Collapsed };
            var obszar = new Grid { Height = 220 };
            obszar.Children.Add(chart);
            obszar.Children.Add(pie);
            var legenda = new WrapPanel();
            // Visible, non-dimension, summed columns: the first is the main series, the second the
            // comparison series, and either is null when missing.
            var miary = w.Kolumny.Where(x => !x.Wymiar && !x.Ukryta && x.Sumowanie == ESumowanie.Suma).ToList();
            // Every row of the result is passed by index, together with the first dimension column
            // as labels.
            Wykres.Zbuduj(chart, pie, w, rodzaj, miary.FirstOrDefault()?.Nazwa, Enumerable.Range(0, w.Tabela.Rows.Count).ToList(),
                w.KolumnyWymiarow.FirstOrDefault(), miary.Skip(1).FirstOrDefault()?.Nazwa, DefinicjaRaportu.MiaraMarzyProc);
            // The legend is built from the cartesian series only; the dashboard keeps no set of
            // hidden series.
            Legenda.Zbuduj(legenda, chart.Series);
            var sp = new StackPanel();
            sp.Children.Add(obszar);
            sp.Children.Add(legenda);
            return sp;
        }

        private static void OtworzRaport(string raportId, ParametryRaportu par)
        {
            // An id that is not in the catalogue opens nothing.
            var def = KatalogRaportow.Znajdz(raportId);
            if (def != null) UstawieniaGlobalne.MainWindowRef.OtworzRaport(def, par);
        }

        private void Ukryj(KafelPulpitu k, Border kafel)
        {
            // The id goes into the profile first, and the tile leaves the panel only if saving the
            // profile succeeds.
            Profil.Pulpit_KafleUkryte.Add(k.Id);
            if (!Zapisz()) return;
            panelKafle.Children.Remove(kafel);
            buttonPokazUkryte.Visibility = Visibility.Visible;
        }

        private void buttonPokazUkryte_Click(object sender, RoutedEventArgs e)
        {
            // Clears every hidden id and then recomputes all tiles, not only the ones that were
            // hidden.
            Profil.Pulpit_KafleUkryte.Clear();
            Zapisz();
            Odswiez();
        }

        /// <summary>
        /// Recomputes every tile; running computations are cancelled first by Odswiez.
        /// </summary>
        private void buttonOdswiez_Click(object sender, RoutedEventArgs e) => Odswiez();

        /// <summary>
        /// Returns false after telling the user, so callers can skip steps that depend on a saved
        /// profile.
        /// </summary>
        private bool Zapisz()
        {
            try { UIManager.Zapisz(); return true; }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Nie udało się zapisać ustawień:\n" + ex.Message, "Ustawienia", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
    }
}
