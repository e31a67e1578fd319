using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using AnalizyBI.Ekrany;
using AnalizyBI.Klasy;
using AnalizyBI.Raporty;
using AnalizyBI.UI_UserSettings;
using BI.Dane;
using BI.Dane.Raporty;

namespace AnalizyBI
{
    /// <summary>
    /// Okno główne: moduły katalogu raportów, wyszukiwarka (Ctrl+F), pulpit, ekran raportu i ustawienia.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>Połączenie z bazą podmiotu z aktywnego profilu.</summary>
        public static DanePolaczenia DanePolaczeniaAktywne;

        /// <summary>Słowniki aktywnego podmiotu; null, dopóki nie połączono się z jego bazą.</summary>
        public static SlownikiPodmiotu PodmiotAktywny;

        private readonly Ustawienia.Ustawienia _ustawienia = new Ustawienia.Ustawienia();

        /// <summary>Pokazywane zamiast wyników, dopóki w profilu nie ustawiono połączenia z bazą.</summary>
        public const string TekstBezPolaczenia = UstawieniaGlobalne.StatusNiepolaczony + " — ustaw połączenie z bazą w Ustawieniach.";

        /// <summary>
        /// Runs behind the splash: the licence check and the connection settings are in place before
        /// the window is shown; the company's dictionaries load in the background.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            UstawieniaGlobalne.MainWindowRef = this;
            Title = UstawieniaGlobalne.Pobierz_DaneDodatku().Nazwa + " " + UstawieniaGlobalne.Wersja;
            wyszukiwarka.RaportWybrany += def => { listaRaportow.SelectedItem = null; OtworzRaport(def); };
            foreach (EModul m in Enum.GetValues(typeof(EModul)))
                listaModulow.Items.Add(new ListBoxItem { Content = KatalogRaportow.NazwaModulu(m), Tag = m });
            Polacz();
            // Pulpit is the first module, so the program starts on the dashboard.
            listaModulow.SelectedIndex = 0;
        }

        /// <summary>Pokazuje pulpit (raport modułu Pulpit) albo ekran raportu.</summary>
        public void OtworzRaport(DefinicjaRaportu def, ParametryRaportu? par = null)
        {
            // A report opened from outside the menu (a dashboard tile or alert, the search) leaves the
            // menu, so that choosing the dashboard or a report there fires again.
            if (def.Modul != EModul.Pulpit && (listaRaportow.SelectedItem as MiejsceRaportu)?.Raport != def)
            {
                listaRaportow.SelectedItem = null;
                if (listaModulow.SelectedItem is ListBoxItem { Tag: EModul.Pulpit }) listaModulow.SelectedItem = null;
            }
            obszar.Content = def.Modul == EModul.Pulpit ? new PulpitView() : new RaportView(def, par);
        }

        /// <summary>
        /// Buduje połączenie z aktywnego profilu, sprawdza licencję (NIP i klucz z profilu) i wczytuje
        /// słowniki podmiotu. The licence check runs before the first await, so it is synchronous:
        /// at start behind the splash, after saving settings before the caller goes on.
        /// </summary>
        public async void Polacz()
        {
            Profil p = UIManager.Ustawienia.Aktywny;
            UstawieniaGlobalne.OdswiezStanLicencji(p.Licencja_NIP, p.Licencja_Klucz);
            textBlockLicencja.Text = "Licencja: " + (UstawieniaGlobalne.Demo ? UstawieniaGlobalne.StatusNieaktywna + " (wersja demo)" : UstawieniaGlobalne.StatusAktywna)
                + (UstawieniaGlobalne.AllInclusive ? " · All Inclusive" : "");
            textBlockLicencja.ToolTip = UstawieniaGlobalne.Demo ? UstawieniaGlobalne.OpisPowoduDemo() : null;
            textBlockLicencja.Foreground = UstawieniaGlobalne.Demo ? UstawieniaGlobalne.KolorOstrzezenie : UstawieniaGlobalne.KolorSukces;

            DanePolaczenia dane = PolaczenieSubiekta.Dane(p);
            DanePolaczeniaAktywne = dane;
            PodmiotAktywny = null;
            if (!p.MSSQL_SkonfigurowanoPolaczenie)
            {
                Status(TekstBezPolaczenia, UstawieniaGlobalne.KolorOstrzezenie);
                return;
            }
            Status("Łączenie z " + dane.Opis() + "…", SystemColors.ControlTextBrush);
            int limit = p.Raporty_LimitCzasuSek;
            try
            {
                var slowniki = await Task.Run(() =>
                {
                    // A quick test first: without it, every dictionary query would wait for its
                    // own connection timeout.
                    BazaSubiekta.Skalar(dane, "SELECT 1", null, limit);
                    return SlownikiPodmiotu.Wczytaj(dane, limit, CancellationToken.None);
                });
                // A later Polacz (settings saved meanwhile) has replaced this connection.
                if (dane != DanePolaczeniaAktywne) return;
                PodmiotAktywny = slowniki;
                Status(UstawieniaGlobalne.StatusPolaczono + ": " + dane.Opis()
                    + (slowniki.Bledy.Count > 0 ? " (nie wczytano słowników: " + slowniki.Bledy.Count + ")" : ""), UstawieniaGlobalne.KolorSukces);
                textBlockPolaczenie.ToolTip = slowniki.Bledy.Count > 0 ? string.Join("\n", slowniki.Bledy) : null;
            }
            catch (Exception ex)
            {
                if (dane != DanePolaczeniaAktywne) return;
                try { new Serwis.PlikLog(UstawieniaGlobalne.SciezkaLogow, "program").Loguj("Połączenie z " + dane.Opis() + ": " + ex, ERodzajInfo.Blad); } catch { }
                Status(UstawieniaGlobalne.StatusNiepolaczony + ": " + PolaczenieSubiekta.OpiszBlad(ex, dane), UstawieniaGlobalne.KolorBlad);
            }
        }

        private void Status(string tekst, Brush kolor)
        {
            textBlockPolaczenie.Text = tekst;
            textBlockPolaczenie.Foreground = kolor;
            textBlockPolaczenie.ToolTip = null;
        }

        private void listaModulow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listaModulow.SelectedItem is not ListBoxItem pozycja) return;
            var modul = (EModul)pozycja.Tag;
            // The module's favourite reports come first, in a section of their own.
            var ulubione = KatalogRaportow.DlaModulu(modul).Where(r => UIManager.Ustawienia.Aktywny.Raporty_Ulubione.Contains(r.Id))
                .Select(r => new MiejsceRaportu { Raport = r, Modul = modul, Sekcja = "Ulubione" });
            var widok = new ListCollectionView(ulubione.Concat(KatalogRaportow.MiejscaModulu(modul)).ToList());
            widok.GroupDescriptions.Add(new PropertyGroupDescription(nameof(MiejsceRaportu.Sekcja)));
            listaRaportow.ItemsSource = widok;
            // The Pulpit module has one screen, the dashboard, so choosing it opens it.
            if (modul == EModul.Pulpit)
                OtworzRaport(KatalogRaportow.DlaModulu(modul).First());
        }

        private void listaRaportow_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listaRaportow.SelectedItem is MiejsceRaportu miejsce)
                OtworzRaport(miejsce.Raport);
        }

        private void buttonUstawienia_Click(object sender, RoutedEventArgs e)
        {
            // Cleared so that clicking the report that was open before reopens it.
            listaRaportow.SelectedItem = null;
            _ustawienia.PrzeladujZProfilu();
            obszar.Content = _ustawienia;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            {
                wyszukiwarka.Aktywuj();
                e.Handled = true;
            }
        }
    }
}
