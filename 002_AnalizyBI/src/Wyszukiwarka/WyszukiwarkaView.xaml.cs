using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AnalizyBI.Serwis;
using BI.Dane;
using BI.Dane.Raporty;
using BI.Dane.Wyszukiwarka;

namespace AnalizyBI.Wyszukiwarka
{
    /// <summary>
    /// Wyszukiwarka raportów — rozwijana lista wyników podpięta pod pole tekstowe.
    /// Klik na wyniku otwiera raport (<see cref="RaportWybrany"/>).
    /// </summary>
    public partial class WyszukiwarkaView : UserControl
    {
        /// <summary>
        /// Keeps the popup usable next to a narrow search box; matches the MinWidth set on the
        /// popup border.
        /// </summary>
        private const double MinSzerokoscListy = 640;
        /// <summary>
        /// Rows moved by PageUp and PageDown.
        /// </summary>
        private const int KrokStrony = 5;

        /// <summary>Raport wybrany w wyszukiwarce.</summary>
        public event Action<DefinicjaRaportu> RaportWybrany;

        private Window _okno;
        private List<WynikWyszukiwania> _wyniki = new List<WynikWyszukiwania>();
        /// <summary>
        /// Log of searches that found nothing, kept in the application's log folder.
        /// </summary>
        private readonly LogBezWynikow _logBezWynikow = new LogBezWynikow(UstawieniaGlobalne.SciezkaLogow);
        /// <summary>
        /// Debounce: a query with no results is saved only after two seconds without typing.
        /// </summary>
        private readonly DispatcherTimer _timerBezWynikow = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>Wpisane zapytanie bez wyników jest już zapisane; zmiana tekstu to kasuje.</summary>
        private bool _zapisanoBezWynikow;

        public WyszukiwarkaView()
        {
            InitializeComponent();

            foreach (string przyklad in Przyklady)
            {
                panelPrzyklady.Children.Add(UtworzPrzyklad(przyklad));
            }

            // The window is reachable only once the control is in the visual tree, so hooking
            // waits for Loaded.
            Loaded += (s, e) => PodepnijOkno();
            _timerBezWynikow.Tick += (s, e) => ZapiszBezWynikow();
        }

        /// <summary>
        /// Zapisuje zapytanie, które nie dało wyników — po 2 s bez pisania, żeby nie
        /// zapisywać każdej litery wpisywanej w trakcie.
        /// </summary>
        private void ZapiszBezWynikow()
        {
            _timerBezWynikow.Stop();
            // Typing may have brought results or cleared the box since the timer started, so both
            // are checked again at save time; a query already saved is not saved twice.
            if (_wyniki.Count > 0 || string.IsNullOrWhiteSpace(textSzukaj.Text) || _zapisanoBezWynikow)
                return;

            // With no active entity an empty database name is logged.
            _zapisanoBezWynikow = _logBezWynikow.Zapisz(textSzukaj.Text, MainWindow.PodmiotAktywny != null ? MainWindow.PodmiotAktywny.Baza : "");
            if (!_zapisanoBezWynikow)
            {
                // A failed save with no recorded error writes nothing to the log.
                if (_logBezWynikow.OstatniBlad != null)
                    new PlikLog(UstawieniaGlobalne.SciezkaLogow, "raporty").Loguj("Wyszukiwarka: nie udało się zapisać zapytania bez wyników do " + _logBezWynikow.Sciezka + ": " + _logBezWynikow.OstatniBlad, ERodzajInfo.Ostrzezenie);
            }
        }

        /// <summary>
        /// Ustawia fokus w polu wyszukiwania; gdy pole już go ma — zaznacza wpisany
        /// tekst i pokazuje wyniki.
        /// </summary>
        public void Aktywuj()
        {
            // The first call only gives focus; GotKeyboardFocus then selects the text and opens
            // the list.
            if (!textSzukaj.IsKeyboardFocused)
            {
                textSzukaj.Focus();
                return;
            }

            textSzukaj.SelectAll();
            Pokaz();
        }

        private void PodepnijOkno()
        {
            // Loaded can fire again when the control is re-parented; this keeps the window
            // handlers from being added twice.
            if (_okno != null)
                return;

            _okno = Window.GetWindow(this);
            if (_okno == null)
                return;

            // The popup does not follow its owner, so deactivating, moving or resizing the window
            // closes it.
            _okno.Deactivated += (s, e) => Zamknij();
            _okno.LocationChanged += (s, e) => Zamknij();
            _okno.SizeChanged += (s, e) => Zamknij();

            // Klik w oknie poza wyszukiwarką i listą wyników zamyka listę.
            _okno.PreviewMouseDown += (s, e) =>
            {
                // Clicks inside the popup border count as inside, so choosing a result does not
                // close the list first.
                if (!IsMouseOver && !ramkaPopup.IsMouseOver)
                    Zamknij();
            };
        }

        /// <summary>
        /// Przykładowe zapytania — klik wstawia tekst w pole wyszukiwania.
        /// </summary>
        private static readonly string[] Przyklady =
        {
            "kto nam nie zapłacił",
            "co zamówić",
            "marża na klientach",
            "martwy towar",
            "WZ bez faktury",
            "TOW-01"
        };

        /// <summary>Przykład jako przycisk — klik wstawia tekst w pole.</summary>
        private Button UtworzPrzyklad(string tekst)
        {
            Button przycisk = new Button
            {
                Content = tekst,
                Style = (Style)FindResource("przyklad"),
                ToolTip = $"Wpisz „{tekst}” w pole wyszukiwania"
            };

            przycisk.Click += (s, e) =>
            {
                textSzukaj.Text = tekst;
                // Puts the caret after the inserted text rather than at the start.
                textSzukaj.CaretIndex = tekst.Length;
                textSzukaj.Focus();
            };

            return przycisk;
        }

        private void Szukaj()
        {
            string tekst = textSzukaj.Text;
            bool puste = string.IsNullOrWhiteSpace(tekst);

            // The placeholder hides on any character, even a space, while "puste" below trims
            // whitespace.
            textPodpowiedz.Visibility = tekst.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            buttonWyczysc.Visibility = tekst.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

            _wyniki = WyszukiwarkaRaportow.Szukaj(tekst);
            listaWynikow.ItemsSource = _wyniki;
            // The first hit is preselected so Enter opens it at once.
            listaWynikow.SelectedIndex = _wyniki.Count > 0 ? 0 : -1;
            if (_wyniki.Count > 0)
                listaWynikow.ScrollIntoView(_wyniki[0]);

            listaWynikow.Visibility = _wyniki.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            panelPrzyklady.Visibility = _wyniki.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // Zapytanie bez wyników zapisywane jest dopiero po chwili bez pisania —
            // każda zmiana tekstu odlicza od nowa.
            _timerBezWynikow.Stop();
            // A blank query never starts the timer, so whitespace-only input is never logged.
            if (!puste && _wyniki.Count == 0)
                _timerBezWynikow.Start();

            if (puste)
            {
                textNaglowek.Text = "Wpisz, czego szukasz: nazwę raportu, symbol (np. TOW-04) albo pytanie. " +
                                    "Szukamy we wszystkich zakładkach — po nazwach, opisach, kolumnach i słowach potocznych. " +
                                    "Przykłady:";
            }
            else if (_wyniki.Count == 0)
            {
                textNaglowek.Text = $"Nie znaleziono raportu dla „{tekst.Trim()}”. Spróbuj innego słowa " +
                                    $"(np. sprzedaż, marża, dłużnicy, stany, zamówienia) albo jednego z przykładów:";
            }
            else
            {
                textNaglowek.Text = $"Znaleziono {Pulpit.Licz(_wyniki.Count, "raport", "raporty", "raportów")} we wszystkich zakładkach:";
            }
        }

        private void Pokaz()
        {
            Szukaj();

            // The popup matches the search box width but is never narrower than 640.
            ramkaPopup.Width = Math.Max(textSzukaj.ActualWidth, MinSzerokoscListy);
            popup.IsOpen = true;
        }

        private void Zamknij()
        {
            popup.IsOpen = false;
        }

        private void Otworz(WynikWyszukiwania wynik)
        {
            if (wynik == null)
                return;

            Zamknij();
            RaportWybrany?.Invoke(wynik.Raport);
        }

        private void PrzesunZaznaczenie(int krok)
        {
            // Arrow keys on a closed list only open it; the selection moves from the next press.
            if (!popup.IsOpen)
            {
                Pokaz();
                return;
            }
            if (_wyniki.Count == 0)
                return;

            // Clamped to the list, e.g. 3 results, index 1, PageDown (+5) stops at index 2.
            int pozycja = Math.Max(0, Math.Min(_wyniki.Count - 1, listaWynikow.SelectedIndex + krok));
            listaWynikow.SelectedIndex = pozycja;
            listaWynikow.ScrollIntoView(_wyniki[pozycja]);
        }

        private void textSzukaj_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Przy fokusie w polu pokazuje listę, bez fokusu tylko odświeża wyniki.
            _zapisanoBezWynikow = false;
            if (textSzukaj.IsKeyboardFocused)
                Pokaz();
            else
                Szukaj();
        }

        private void textSzukaj_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down:
                    PrzesunZaznaczenie(1);
                    break;
                case Key.Up:
                    PrzesunZaznaczenie(-1);
                    break;
                case Key.PageDown:
                    PrzesunZaznaczenie(KrokStrony);
                    break;
                case Key.PageUp:
                    PrzesunZaznaczenie(-KrokStrony);
                    break;
                case Key.Enter:
                    // Enter with the list closed opens nothing but is still marked handled.
                    Otworz(popup.IsOpen ? listaWynikow.SelectedItem as WynikWyszukiwania : null);
                    break;
                // Escape closes an open list first; a second Escape clears the text.
                case Key.Escape when popup.IsOpen:
                    Zamknij();
                    break;
                case Key.Escape:
                    textSzukaj.Clear();
                    break;
                default:
                    // Other keys stay unhandled so normal typing reaches the TextBox.
                    return;
            }

            e.Handled = true;
        }

        private void textSzukaj_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Pierwszy klik tylko ustawia fokus (z zaznaczeniem całej frazy),
            // nie przestawia kursora w tekście.
            if (textSzukaj.IsKeyboardFocusWithin)
                return;

            textSzukaj.Focus();
            // Handling the press keeps WPF from placing the caret and undoing SelectAll.
            e.Handled = true;
        }

        private void textSzukaj_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Fokus zaznacza wpisaną frazę i od razu pokazuje wyniki.
            textSzukaj.SelectAll();
            Pokaz();
        }

        private void textSzukaj_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Utrata fokusu zapisuje zapytanie bez wyników od razu, bez czekania na licznik.
            ZapiszBezWynikow();
            Zamknij();
        }

        private void buttonWyczysc_Click(object sender, RoutedEventArgs e)
        {
            textSzukaj.Clear();
            textSzukaj.Focus();
        }

        private void listaWynikow_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ListBoxItem pozycja = Pozycja(e.OriginalSource as DependencyObject);
            if (pozycja != null)
                Otworz(pozycja.DataContext as WynikWyszukiwania);
        }

        /// <summary>Pozycja listy, w której leży kliknięty element.</summary>
        private static ListBoxItem Pozycja(DependencyObject d)
        {
            // Run elements in the template are not Visuals, so the walk falls back to the logical
            // tree for them.
            while (d != null && !(d is ListBoxItem))
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            return d as ListBoxItem;
        }
    }
}
