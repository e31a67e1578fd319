/*
 * Runs a report query on a background task, shows the resulting table in a grid with totals and a
 * status line, and opens a new instance of itself for the next drill-down level when a row is
 * double-clicked. One constructor drills from a row of a parent report through Drazenie.Lista; the
 * other runs any supplied query. Wykonaj stores the result in _wynik and chooses the drill-down
 * kind in _dalej from the columns present. The double-click, Excel, CSV and clipboard handlers all
 * read _wynik and do nothing until it is set. Closing the window cancels the shared token, and a
 * result that arrives afterwards is dropped.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AnalizyBI.Klasy;
using AnalizyBI.UI_UserSettings;
using BI.Dane;
using BI.Dane.Eksport;
using BI.Dane.Raporty;

namespace AnalizyBI.Raporty
{
    public partial class SzczegolyWindow : Window
    {
        /// <summary>
        /// Last result shown in the grid; stays null until Wykonaj succeeds, and every action
        /// handler returns early while it is null.
        /// </summary>
        private WynikRaportu _wynik;
        /// <summary>
        /// Base name for exported files; NazwaPliku replaces characters that are invalid in file
        /// names and appends a timestamp.
        /// </summary>
        private readonly string _tytulPliku;
        private readonly DefinicjaRaportu _def;
        /// <summary>
        /// One token for the whole life of the window; it is passed to Task.Run and to the query,
        /// and cancelled in Window_Closing.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Wykonaj first sets this to the caller's value, then replaces it with a value chosen from
        /// the result's columns.
        /// </summary>
        private EDrazenie _dalej;

        /// <summary>
        /// File names start with the report Id, so Id "R1" gives "R1 szczegoly". The Dokumenty
        /// passed here is overwritten once the result arrives.
        /// </summary>
        public SzczegolyWindow(DefinicjaRaportu def, ParametryRaportu par, WynikRaportu wynikRaportu, DataRow wiersz, SlownikiPodmiotu slowniki)
        {
            InitializeComponent();
            _def = def;
            _tytulPliku = def.Id + " szczegoly";
            textBlockOpis.Text = "Dwuklik na wierszu pokazuje pozycje dokumentu (albo dostawy / spłaty).";
            var ctx = Kontekst(slowniki);
            Wykonaj(() => Drazenie.Lista(def, par, wynikRaportu, wiersz, ctx, _cts.Token), EDrazenie.Dokumenty);
        }

        /// <summary>
        /// Used for each further drill-down level; the grid handler passes null dictionaries and
        /// the parent's definition.
        /// </summary>
        public SzczegolyWindow(string tytul, Func<KontekstRaportu, CancellationToken, WynikRaportu> zapytanie, SlownikiPodmiotu slowniki, DefinicjaRaportu def)
        {
            InitializeComponent();
            _def = def;
            Title = tytul;
            _tytulPliku = "szczegoly";
            textBlockOpis.Text = tytul;
            var ctx = Kontekst(slowniki);
            Wykonaj(() => zapytanie(ctx, _cts.Token), EDrazenie.Brak);
        }

        /// <summary>
        /// Connection and time limit are read when the window is created, so later setting changes
        /// do not affect a query that is already running.
        /// </summary>
        private static KontekstRaportu Kontekst(SlownikiPodmiotu slowniki) => new KontekstRaportu(MainWindow.DanePolaczeniaAktywne, UIManager.Ustawienia.Aktywny.Raporty_LimitCzasuSek) { Dzis = DateTime.Today, Slowniki = slowniki, PakietAllInclusive = UstawieniaGlobalne.AllInclusive };

        /// <summary>
        /// async void, so every exception must be handled here; the overlay covers the window until
        /// the finally block hides it.
        /// </summary>
        private async void Wykonaj(Func<WynikRaportu> praca, EDrazenie dalej)
        {
            _dalej = dalej;
            overlay.Visibility = Visibility.Visible;
            var sw = Stopwatch.StartNew();
            try
            {
                // If the token is cancelled before the task starts, Task.Run throws
                // OperationCanceledException, which the first catch ignores.
                var w = await Task.Run(praca, _cts.Token);
                // The window was closed while the query ran, so the result is dropped and no
                // controls are updated.
                if (_cts.IsCancellationRequested) return;
                // Demo.Zastosuj is applied before the result is stored, so the grid, the totals
                // and the exports all use the same object.
                Demo.Zastosuj(w, _def);
                _wynik = w;
                Siatka.ZbudujKolumny(grid, w, (Style)FindResource("DataGridKomorkaLiczba"));
                grid.ItemsSource = new DataView(w.Tabela);
                // An empty table shows no totals line; otherwise the sums are computed over every
                // row of the table.
                textBlockSumy.Text = w.Tabela.Rows.Count == 0 ? "" : "Razem:  " + Siatka.TekstSum(w.Tabela, w.Kolumny, w.Tabela.Rows.Cast<DataRow>(), 8);
                // For example, 1234 rows in 2345 ms give "1,234 wierszy · 2.3 s" under en-US
                // formatting. Each warning is added on its own line with a ⚠ prefix.
                textBlockStatus.Text = w.Tabela.Rows.Count.ToString("N0", CultureInfo.CurrentCulture) + " wierszy · " + (sw.ElapsedMilliseconds / 1000.0).ToString("0.0", CultureInfo.CurrentCulture) + " s" + (w.Ostrzezenia.Count > 0 ? "\n" + string.Join("\n", w.Ostrzezenia.Select(o => "⚠ " + o)) : "");
                // The drill-down target follows the first matching column in this order, so a
                // table holding both partia_id and dok_id opens delivery movements, and one holding
                // nzf_id and dok_id (instalments) opens the payment history, not document items.
                _dalej = w.Tabela.Columns.Contains("partia_id") ? EDrazenie.Partie
                        : w.Tabela.Columns.Contains("nzf_id") ? EDrazenie.Splaty
                        : w.Tabela.Columns.Contains("dok_id") ? EDrazenie.Dokumenty
                        : w.Tabela.Columns.Contains("tw_id") ? EDrazenie.Dostawy
                        : EDrazenie.Brak;
                // The hint matches the chosen drill-down kind and is left empty when no drill-down
                // is available.
                textBlockOpis.Text = _dalej == EDrazenie.Dokumenty ? "Dwuklik na dokumencie pokazuje jego pozycje."
                        : _dalej == EDrazenie.Partie ? "Dwuklik na dostawie pokazuje każdy ruch z niej: sprzedaż, zwroty, wydania, przesunięcia."
                        : _dalej == EDrazenie.Dostawy ? "Dwuklik na towarze pokazuje dostawy (partie) z pozostałą ilością."
                        : _dalej == EDrazenie.Splaty ? "Dwuklik na rozrachunku pokazuje historię spłat." : "";
                // Rows only get the clickable style when a double-click will open something.
                grid.RowStyle = _dalej != EDrazenie.Brak ? (Style)FindResource("DataGridWierszKlikalny") : null;
                // Removing the handler before adding it keeps it attached exactly once, even if
                // Wykonaj runs again.
                grid.Sorting -= grid_Sorting; grid.Sorting += grid_Sorting;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // A failure to write the log is swallowed so that it cannot stop the error panel
                // from showing.
                try { new Serwis.PlikLog(UstawieniaGlobalne.SciezkaLogow, "raporty").Loguj("Szczegóły nieudane: " + ex, ERodzajInfo.Blad); } catch { }
                textBlockBlad.Text = PolaczenieSubiekta.OpiszBlad(ex, MainWindow.DanePolaczeniaAktywne);
                borderBlad.Visibility = Visibility.Visible;
            }
            finally { overlay.Visibility = Visibility.Collapsed; }
        }

        /// <summary>
        /// Sorting is handed to Siatka.Sortuj; messages it reports are logged as warnings, and
        /// errors while logging are ignored.
        /// </summary>
        private void grid_Sorting(object sender, DataGridSortingEventArgs e) => Siatka.Sortuj(grid, e, m => { try { new Serwis.PlikLog(UstawieniaGlobalne.SciezkaLogow, "raporty").Loguj(m, ERodzajInfo.Ostrzezenie); } catch { } });

        private void grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click does nothing without a selected row, a loaded result and a drill-down
            // kind.
            if (grid.SelectedItem is not DataRowView rv || _wynik is null || _dalej == EDrazenie.Brak) return;
            // The index comes from the DataTable, not the sorted view, so in demo mode the limit
            // applies to the first three rows in load order, whatever the grid's sort order.
            if (Demo.AktywneDla(_def) && _wynik.Tabela.Rows.IndexOf(rv.Row) >= 3) { MessageBox.Show(this, Demo.Powod(_def) + " — szczegóły są dostępne dla pierwszych trzech wierszy.", "Wersja demo", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            SzczegolyWindow okno = null;
            switch (_dalej)
            {
                case EDrazenie.Dokumenty:
                    {
                        // A row whose id is DBNull opens nothing.
                        var dd = rv.Row["dok_id"]; if (dd is DBNull) return;
                        var id = Convert.ToInt32(dd, CultureInfo.InvariantCulture);
                        // The caption uses numer if that column exists, then dokument, then the
                        // numeric id.
                        var nrd = _wynik.Tabela.Columns.Contains("numer") ? Convert.ToString(rv.Row["numer"]) : _wynik.Tabela.Columns.Contains("dokument") ? Convert.ToString(rv.Row["dokument"]) : id.ToString();
                        // The child window gets the same definition, so the demo limit also
                        // applies at the next level.
                        okno = new SzczegolyWindow("Pozycje dokumentu " + nrd, (c, t) => Drazenie.PozycjeDokumentu(id, c, t), null, _def);
                        break;
                    }
                case EDrazenie.Partie:
                    {
                        var dd = rv.Row["partia_id"]; if (dd is DBNull) return;
                        var id = Convert.ToInt32(dd, CultureInfo.InvariantCulture);
                        // A towar of "A" with a kod of "K1" gives "A · kod K1"; a DBNull kod adds
                        // nothing.
                        var opis = (_wynik.Tabela.Columns.Contains("towar") ? Convert.ToString(rv.Row["towar"]) : "") + (_wynik.Tabela.Columns.Contains("kod") && rv.Row["kod"] is not DBNull ? " · kod " + Convert.ToString(rv.Row["kod"]) : "");
                        okno = new SzczegolyWindow("Ruchy dostawy " + opis, (c, t) => Drazenie.RuchyDostawy(id, c, t), null, _def);
                        break;
                    }
                case EDrazenie.Dostawy:
                    {
                        var dd = rv.Row["tw_id"]; if (dd is DBNull) return;
                        var id = Convert.ToInt32(dd, CultureInfo.InvariantCulture);
                        var nz = _wynik.Tabela.Columns.Contains("nazwa") ? Convert.ToString(rv.Row["nazwa"]) : id.ToString();
                        okno = new SzczegolyWindow("Dostawy towaru " + nz, (c, t) => Drazenie.DostawyTowaru(id, c, t), null, _def);
                        break;
                    }
                case EDrazenie.Splaty:
                    {
                        var dd = rv.Row["nzf_id"]; if (dd is DBNull) return;
                        var id = Convert.ToInt32(dd, CultureInfo.InvariantCulture);
                        var nrd = _wynik.Tabela.Columns.Contains("numer") ? Convert.ToString(rv.Row["numer"]) : id.ToString();
                        okno = new SzczegolyWindow("Spłaty rozrachunku " + nrd, (c, t) => Drazenie.SplatyRozrachunku(id, c, t), null, _def);
                        break;
                    }
            }
            // The window is non-modal and owned by this one, so several levels can stay open and
            // they close with their owner.
            if (okno is not null) { okno.Owner = this; okno.Width = 900; okno.Height = 480; okno.Show(); }
        }

        private string NazwaPliku(string ext)
        {
            var b = _tytulPliku;
            foreach (var c in Path.GetInvalidFileNameChars()) b = b.Replace(c, '_');
            // The timestamp uses the invariant culture, so file names have the same format in
            // every locale.
            return b + " " + DateTime.Now.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + ext;
        }

        private async void buttonExcel_Click(object sender, RoutedEventArgs e)
        {
            if (_wynik is null) return;
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = NazwaPliku(".xlsx") };
            if (dlg.ShowDialog(this) != true) return;
            // Title is a WPF dependency property and must be read on the UI thread, so it is
            // captured together with the result before the background task starts.
            var w = _wynik; var tytul = Title;
            try { await Task.Run(() => EksportExcel.Zapisz(dlg.FileName, tytul, "Subiekt nexo PRO - Analizy BI · " + DateTime.Now.ToString("g", CultureInfo.CurrentCulture), w)); textBlockStatus.Text = "Zapisano: " + dlg.FileName; }
            catch (Exception ex) { MessageBox.Show(this, "Nie udało się zapisać pliku:\n" + ex.Message, "Eksport", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void buttonCsv_Click(object sender, RoutedEventArgs e)
        {
            if (_wynik is null) return;
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = NazwaPliku(".csv") };
            if (dlg.ShowDialog(this) != true) return;
            // The result is captured so the background write does not depend on the field changing
            // later.
            var w = _wynik;
            try { await Task.Run(() => EksportCsv.Zapisz(dlg.FileName, w)); textBlockStatus.Text = "Zapisano: " + dlg.FileName; }
            catch (Exception ex) { MessageBox.Show(this, "Nie udało się zapisać pliku:\n" + ex.Message, "Eksport", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void buttonKopiuj_Click(object sender, RoutedEventArgs e)
        {
            if (_wynik is null) return;
            // The clipboard is used on the UI thread. On failure the exception is logged as a
            // warning and the user is asked to try again.
            try { Schowek.Skopiuj(EksportCsv.DoSchowka(_wynik)); textBlockStatus.Text = "Skopiowano do schowka."; }
            catch (Exception ex) { try { new Serwis.PlikLog(UstawieniaGlobalne.SciezkaLogow, "raporty").Loguj("Schowek: " + ex, ERodzajInfo.Ostrzezenie); } catch { } MessageBox.Show(this, "Nie udało się skopiować do schowka (schowek jest zajęty przez inny program). Spróbuj ponownie za chwilę.\n\n" + ex.Message, "Schowek", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Cancelling lets a running query stop and makes Wykonaj drop its result; any exception
        /// from Cancel is ignored so the window still closes.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e) { try { _cts.Cancel(); } catch { } }
    }
}
