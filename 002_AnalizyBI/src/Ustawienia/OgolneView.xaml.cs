using System;
using System.Globalization;
using System.IO;
using System.Windows;

namespace AnalizyBI.Ustawienia
{
    /// <summary>
    /// Ustawienia ogólne — opcje aplikacji wspólne dla wszystkich użytkowników (są zapisywane w profilu).
    /// </summary>
    public partial class OgolneView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set once the profile was loaded; guards both reloading and saving unloaded controls.
        /// </summary>
        private bool _wczytano;

        private UI_UserSettings.Profil Aktywny => UI_UserSettings.UIManager.Ustawienia.Aktywny;

        public OgolneView()
        {
            InitializeComponent();
            runKatalogDanych.Text = UstawieniaGlobalne.FolderUstawienUI;

            // `Loaded` strzela za każdym przeniesieniem zakładki w drzewie — bez tego
            // przełączanie tam i z powrotem kasowało wszystko, co w niej wpisano.
            Loaded += (s, e) => { if (!_wczytano) PrzeladujZProfilu(); };
        }

        /// <summary>Wypełnia kontrolki wartościami z aktywnego profilu.</summary>
        public void PrzeladujZProfilu()
        {
            // Invariant culture keeps the number free of locale separators and matches the
            // invariant parse on save.
            textBoxLimitCzasu.Text = Aktywny.Raporty_LimitCzasuSek.ToString(CultureInfo.InvariantCulture);

            // Falls back to the first item when the profile value is not in the list.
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
            // Before loading the controls are empty, and saving them would overwrite the profile.
            if (!_wczytano)
                return;

            // An invalid timeout leaves the profile value unchanged instead of failing.
            if (SprobujOdczytacLimit(out int limit))
                Aktywny.Raporty_LimitCzasuSek = limit;

            if (comboLimitRejestru.SelectedItem is System.Windows.Controls.ComboBoxItem pozycja)
                Aktywny.Raporty_LimitRejestru = Convert.ToInt32(pozycja.Tag, CultureInfo.InvariantCulture);
        }

        private bool SprobujOdczytacLimit(out int limit)
        {
            // Accepted range is 10 to 3600 seconds; spaces around the number are ignored.
            return int.TryParse(textBoxLimitCzasu.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out limit)
                && limit >= 10
                && limit <= 3600;
        }

        // ====================== ZAPIS ======================
        private void buttonZapisz_Click(object sender, RoutedEventArgs e)
        {
            // Checked before saving so an invalid timeout is reported instead of silently kept.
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
            // A failure to create the folder is ignored; opening is still attempted.
            try { Directory.CreateDirectory(sciezka); } catch { }
            FunkcjeUI.OtworzAdres(sciezka);
        }
    }
}
