using ApiNexoDodatki;
using System;
using System.Windows;




namespace AnalizyBI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Set only after the main window has been shown; the second-instance callback and the
        /// unhandled-exception handler both read null as "still starting".
        /// </summary>
        static MainWindow _mainW;

        // Jeśli drugie uruchomienie poprosiło o pokazanie okna, zanim pierwsza instancja zdążyła zbudować
        // MainWindow (np. w trakcie pokazu okna startowego), nie ma czego podnosić — zapamiętujemy prośbę
        // i po zbudowaniu pokazujemy istniejące okno.
        static bool _pokazPoStarcie;

        /// <summary>
        /// pokazuje okno startowe i inicjuje program
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Subscribed first so that failures during settings load or main window construction
            // are also logged and, while no main window exists, end the process.
            DispatcherUnhandledException += App_DispatcherUnhandledException;

            // ========================================================
            // JEDNA INSTANCJA: jeśli program już działa, próbujemy pokazać
            // istniejące okno programu (ponowne kliknięcie pliku/skrótu)
            // zamiast otwierać kolejne, po czym kończymy.
            // ========================================================
            if (!Serwis.JednaInstancjaOkna.Zajmij())
            {
                // Pierwsza instancja może być jeszcze w trakcie otwierania, więc czekamy
                // krótko na pojawienie się okna programu i je podnosimy.
                for (int i = 0; i < 15 && !Serwis.JednaInstancjaOkna.PokazIstniejace(); i++)
                    System.Threading.Thread.Sleep(200);

                // This instance never took the single-instance slot, so it exits whether or not
                // the existing window was raised; the wait above is at most 15 tries of 200 ms,
                // about 3 seconds.
                Shutdown();
                return;
            }

            // The callback is registered before the main window exists, so a request arriving
            // during the splash is only remembered in the flag and handled once the window is
            // shown.
            Serwis.JednaInstancjaOkna.Nasluchuj(() =>
            {
                if (_mainW != null) PokazIstniejaceOkno();
                else _pokazPoStarcie = true;
            });

            // Wczytanie ustawień interfejsu synchronicznie na wątku UI, przed zbudowaniem okna głównego.
            try
            {
                // Runs before the main window is built, so the window is created with the loaded
                // settings or, if loading throws, with defaults.
                AnalizyBI.UI_UserSettings.UIManager.Wczytaj();
                // Ostrzeżenie pokazujemy tylko wtedy, gdy wczytanie zgłosiło, że ustawienia przywrócono z kopii zapasowej.
                if (!string.IsNullOrEmpty(AnalizyBI.UI_UserSettings.UIManager.OstatnieOstrzezenieWczytania))
                    MessageBox.Show(AnalizyBI.UI_UserSettings.UIManager.OstatnieOstrzezenieWczytania,
                        "Ustawienia przywrócone z kopii zapasowej", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception exUI)
            {
                // Nie udało się wczytać ustawień — informujemy użytkownika, program działa na ustawieniach domyślnych.
                MessageBox.Show(
                    "Nie udało się wczytać ustawień programu — plik konfiguracji może być uszkodzony.\n\n"
                    + "Program uruchomi się z ustawieniami domyślnymi, ale ZAPIS ustawień będzie zablokowany, "
                    + "żeby nie nadpisać istniejącej konfiguracji pustymi danymi.\n\n"
                    + "Plik: " + AnalizyBI.UI_UserSettings.UIManager.SciezkaPliku
                    + "\n\nSzczegóły: " + exUI.Message,
                    "Błąd wczytywania ustawień", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // The splash stays visible only while the MainWindow constructor runs on this thread,
            // so all startup work done in that constructor happens behind it.
            LoadingWindow loadingMainWindow = new LoadingWindow
            {
                textBlockWersja = { Text = "Wersja: " + UstawieniaGlobalne.Wersja }
            };
            loadingMainWindow.Show();
            // Paints the splash before the constructor below keeps this thread busy.
            loadingMainWindow.Refresh();
            MainWindow m = new MainWindow();

            loadingMainWindow.Close();

            // Set explicitly because the splash was the first window shown and would otherwise be
            // taken as the application's main window.
            Current.MainWindow = m;
            m.Show();
            _mainW = m;            
            // Handles a show request that arrived while the window was still being built.
            if (_pokazPoStarcie) PokazIstniejaceOkno();
        }



        /// <summary>
        /// Restores from minimized first, because Activate alone does not bring a minimized window
        /// back; any failure is ignored since this is only a convenience.
        /// </summary>
        private static void PokazIstniejaceOkno()
        {
            try
            {
                if (_mainW.WindowState == WindowState.Minimized) _mainW.WindowState = WindowState.Normal;
                _mainW.Show();
                _mainW.Activate();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Nieobsłużony wyjątek w wątku UI: logujemy go do pliku w katalogu logów dodatku i pokazujemy komunikat.
        /// Wyjątek oznaczamy jako obsłużony, więc program zostaje przy życiu. Awaria podczas startu
        /// (zanim powstało okno główne) kończy program.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Logging is wrapped separately so that a failure to write the log still lets the
            // message box and the Handled flag run.
            try { new Serwis.PlikLog(UstawieniaGlobalne.SciezkaLogow, "program").Loguj("Nieobsłużony wyjątek: " + e.Exception?.ToString(), ERodzajInfo.Blad); } catch { }
            try
            {
                MessageBox.Show("Wystąpił nieoczekiwany błąd programu:\n\n" + e.Exception.Message
                    + "\n\nSzczegóły zapisano w logu (O programie → Katalog logów). Jeśli błąd się powtarza, prześlij nam plik logu przez „Zgłoś błąd”.",
                    "Subiekt nexo PRO - Analizy BI", MessageBoxButton.OK, MessageBoxImage.Error);
                // Handled is set only if the message box succeeded; if showing it throws, the
                // exception stays unhandled.
                e.Handled = true;   // proces zostaje przy życiu
            }
            catch { }
            // With no main window yet, startup never finished, so the process exits with code 1
            // instead of staying alive without a window.
            if (_mainW == null)
                try { Shutdown(1); } catch { }        // awaria podczas startu (jeszcze bez MainWindowa) — zamykamy
        }
    }
}
