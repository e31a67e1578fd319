/*
 * Edits the active profile's connection, licence and report limits. PrzeladujZProfilu fills the
 * controls from the profile and ZapiszDoModelu copies them back. The Save button validates the
 * time limit, copies the values, persists them through UIManager.Zapisz and then reconnects the
 * main window. The _wczytano flag ties these steps together: loading happens once, and copying
 * back is skipped until the controls have been filled. The connection test works on a clone, so
 * unsaved input never reaches the active profile.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using AnalizyBI.Klasy;
using BI.Dane;
using BI.Dane.Raporty;

namespace AnalizyBI.Ustawienia
{
    /// <summary>
    /// Ustawienia ogólne — opcje aplikacji wspólne dla wszystkich użytkowników (są zapisywane w profilu).
    /// </summary>
    public partial class OgolneView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set once the controls hold profile values; it guards both the Loaded reload and
        /// ZapiszDoModelu.
        /// </summary>
        private bool _wczytano;

        /// <summary>
        /// Read anew on each access, so it follows whichever profile UIManager currently has
        /// active.
        /// </summary>
        private UI_UserSettings.Profil Aktywny => UI_UserSettings.UIManager.Ustawienia.Aktywny;

        public OgolneView()
        {
            InitializeComponent();
            runKatalogDanych.Text = UstawieniaGlobalne.FolderUstawienUI;
            // The choices are the library's register limits, so a saved value survives
            // UzupelnijBraki on the next load.
            foreach (int limit in SilnikRaportow.LimityRejestru)
                comboLimitRejestru.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = limit.ToString("N0", CultureInfo.CurrentCulture), Tag = limit });

            // `Loaded` strzela za każdym przeniesieniem zakładki w drzewie — bez tego
            // przełączanie tam i z powrotem kasowało wszystko, co w niej wpisano.
            Loaded += (s, e) => { if (!_wczytano) PrzeladujZProfilu(); };
        }

        /// <summary>Wypełnia kontrolki wartościami z aktywnego profilu.</summary>
        public void PrzeladujZProfilu()
        {
            textBoxSerwer.Text = Aktywny.MSSQL_Adres;
            checkBoxAutentykacjaWindows.IsChecked = Aktywny.MSSQL_Autentykacja;
            textBoxUzytkownik.Text = Aktywny.MSSQL_User;
            passwordBoxHaslo.Password = Aktywny.MSSQL_Password;
            textBoxBaza.Text = Aktywny.ERP_Podmiot;
            textBoxNip.Text = Aktywny.Licencja_NIP;
            textBoxKlucz.Text = Aktywny.Licencja_Klucz;
            PokazLicencje();

            textBoxLimitCzasu.Text = Aktywny.Raporty_LimitCzasuSek.ToString(CultureInfo.InvariantCulture);

            // The first entry is the fallback; if no tag equals the profile's limit, it stays
            // selected and is written back on the next save.
            comboLimitRejestru.SelectedIndex = 0;
            foreach (System.Windows.Controls.ComboBoxItem pozycja in comboLimitRejestru.Items)
            {
                if (Convert.ToInt32(pozycja.Tag, CultureInfo.InvariantCulture) == Aktywny.Raporty_LimitRejestru)
                    comboLimitRejestru.SelectedItem = pozycja;
            }

            _wczytano = true;
        }

        /// <summary>Przenosi wartości z kontrolek do aktywnego profilu (zapis do pliku robi wywołujący).</summary>
        public void ZapiszDoModelu()
        {
            // Without this, saving before the page was ever loaded would write empty control
            // values into the profile.
            if (!_wczytano)
                return;

            ZapiszPolaczenie(Aktywny);
            // Any save marks the connection as configured, whether or not it was tested.
            Aktywny.MSSQL_SkonfigurowanoPolaczenie = true;
            Aktywny.Licencja_NIP = textBoxNip.Text.Trim();
            Aktywny.Licencja_Klucz = textBoxKlucz.Text.Trim();

            // An invalid limit is silently skipped and the previous value is kept; only
            // buttonZapisz_Click warns about it.
            if (SprobujOdczytacLimit(out int limit))
                Aktywny.Raporty_LimitCzasuSek = limit;

            if (comboLimitRejestru.SelectedItem is System.Windows.Controls.ComboBoxItem pozycja)
                Aktywny.Raporty_LimitRejestru = Convert.ToInt32(pozycja.Tag, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes into the profile passed in, so the same code serves the active profile and the
        /// test clone; the password setter encrypts the value.
        /// </summary>
        private void ZapiszPolaczenie(UI_UserSettings.Profil p)
        {
            p.MSSQL_Adres = textBoxSerwer.Text.Trim();
            p.MSSQL_Autentykacja = checkBoxAutentykacjaWindows.IsChecked == true;
            p.MSSQL_User = textBoxUzytkownik.Text.Trim();
            p.MSSQL_Password = passwordBoxHaslo.Password;
            p.ERP_Podmiot = textBoxBaza.Text.Trim();
        }

        /// <summary>Stan licencji z ostatniego sprawdzenia (UstawieniaGlobalne).</summary>
        private void PokazLicencje()
        {
            // Shows the stored licence state from UstawieniaGlobalne without checking it again;
            // the All Inclusive part is appended only when that flag is set.
            textBlockLicencja.Text = "Licencja: " + (UstawieniaGlobalne.Demo ? UstawieniaGlobalne.StatusNieaktywna + " — " + UstawieniaGlobalne.OpisPowoduDemo() : UstawieniaGlobalne.StatusAktywna)
                + (UstawieniaGlobalne.AllInclusive ? " · All Inclusive: " + UstawieniaGlobalne.StatusAktywna : "");
            textBlockLicencja.Foreground = UstawieniaGlobalne.Demo ? UstawieniaGlobalne.KolorOstrzezenie : UstawieniaGlobalne.KolorSukces;
        }

        // Tests the values typed in the form (on a copy of the profile), before they are saved.
        private async void buttonTestuj_Click(object sender, RoutedEventArgs e)
        {
            // Clone first so the typed values are tested without changing the active profile.
            var p = Aktywny.Klonuj();
            ZapiszPolaczenie(p);
            DanePolaczenia dane = PolaczenieSubiekta.Dane(p);
            // Disabled while the query runs so tests cannot overlap; the finally block turns it
            // back on even after an error.
            buttonTestuj.IsEnabled = false;
            textBlockTest.Foreground = System.Windows.SystemColors.ControlTextBrush;
            textBlockTest.Text = "Łączenie z " + dane.Opis() + "…";
            try
            {
                // The query runs on a worker thread to keep the window responsive; after the await
                // the code continues on the UI thread, so the text block can be updated.
                await Task.Run(() => BazaSubiekta.Skalar(dane, "SELECT 1", null, 30));
                textBlockTest.Text = UstawieniaGlobalne.StatusPolaczono + ": " + dane.Opis();
                textBlockTest.Foreground = UstawieniaGlobalne.KolorSukces;
            }
            catch (Exception ex)
            {
                textBlockTest.Text = UstawieniaGlobalne.StatusNiepolaczony + ": " + PolaczenieSubiekta.OpiszBlad(ex, dane);
                textBlockTest.Foreground = UstawieniaGlobalne.KolorBlad;
            }
            finally { buttonTestuj.IsEnabled = true; }
        }

        private bool SprobujOdczytacLimit(out int limit)
        {
            // Accepts whole numbers from 10 to 3600 inclusive in invariant format: " 45 " trims to
            // 45 and passes, "5" fails the range check, and "1,000" fails to parse.
            return int.TryParse(textBoxLimitCzasu.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out limit)
                && limit >= 10
                && limit <= 3600;
        }

        // ====================== ZAPIS ======================
        private void buttonZapisz_Click(object sender, RoutedEventArgs e)
        {
            // Checked before anything is copied, so a bad limit leaves the profile untouched.
            if (!SprobujOdczytacLimit(out _))
            {
                System.Windows.MessageBox.Show(
                    "Limit czasu raportu musi być liczbą całkowitą z zakresu 10–3600 sekund.",
                    "Nieprawidłowa wartość", MessageBoxButton.OK, MessageBoxImage.Warning);
                textBoxLimitCzasu.Focus();
                return;
            }

            try
            {
                ZapiszDoModelu();
                UI_UserSettings.UIManager.Zapisz();
                // Reconnects and checks the licence again with the saved values.
                UstawieniaGlobalne.MainWindowRef?.Polacz();
                // Refreshes the licence text after the reconnect above.
                PokazLicencje();

                System.Windows.MessageBox.Show("Ustawienia zostały zapisane.",
                                "Sukces", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Błąd podczas zapisywania ustawień:\n\n" + ex.Message,
                                "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void hyperlinkKatalogDanych_Click(object sender, RoutedEventArgs e)
        {
            OtworzKatalog(UstawieniaGlobalne.FolderUstawienUI);
        }

        private void hyperlinkKatalogLogow_Click(object sender, RoutedEventArgs e)
        {
            OtworzKatalog(UstawieniaGlobalne.SciezkaLogow);
        }

        private static void OtworzKatalog(string sciezka)
        {
            // A folder that cannot be created is ignored and the path is opened anyway.
            try { Directory.CreateDirectory(sciezka); } catch { }
            FunkcjeUI.OtworzAdres(sciezka);
        }
    }
}
