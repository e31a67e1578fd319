using ApiNexoDodatki;
using System.Collections.Concurrent;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AnalizyBI
{
    /// <summary>
    /// Stan licencji sprawdzonej jednym przebiegiem
    /// </summary>
    public class StatusLicencji
    {
        /// <summary>
        /// True only when the licence was found, is not blocked, has not expired and, for the basic
        /// licence, its key matches the entered one.
        /// </summary>
        public bool Wazna;
        public bool Znaleziona;
        public bool Zablokowana;
        public bool KluczPasuje;
        public bool Wygasla;
        public DateTime? WaznaDo;
        public bool Bezterminowa;
        public string Powod;
        public bool BladPobrania;
        public string BladPobraniaOpis;
    }

    public class StanLicencji
    {
        public StatusLicencji Podstawowa;
        public StatusLicencji AllIn;
    }

    public static class UstawieniaGlobalne
    {
        // ===============================================================================

        public static string Wersja = "1.0.0";
        public static string[] InfoOWersji;

        public const string StatusPolaczono = "Połączono";
        public const string StatusNiepolaczony = "Niepołączony";
        public const string StatusAktywna = "Aktywna";
        public const string StatusNieaktywna = "Nieaktywna";

        // ===============================================================================


        public static string PodanyKlucz = "";   



        // Tryb demo i jego powód (opis dla użytkownika w OpisPowoduDemo).
        public static volatile bool Demo = true;
        /// <summary>
        /// "demo" is the sentinel for "no NIP"; licence checks return an empty status for it
        /// without contacting the server.
        /// </summary>
        public static string Nip = "demo";
        public static EPowodDemo PowodDemo = EPowodDemo.BrakKluczaLubNip;
        public static string PowodDemoSzczegoly = "";   // datę ważności / powód blokady / opis problemu z połączeniem

        public static Brush KolorSukces = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 8, 139, 32));
        public static Brush KolorBlad = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 211, 5, 5));
        public static Brush KolorOstrzezenie = new System.Windows.Media.SolidColorBrush(Color.FromArgb(255, 241, 147, 9));

        // czy ważna jest licencja All Inclusive
        public static volatile bool AllInclusive = false;

        public readonly static string LinkPobierz = "https://www.dodatki-producent.example/moduly/nexo/analizy_bi.html#pobieranie";
        public readonly static string LinkKup = "https://www.dodatki-producent.example/moduly/nexo/analizy_bi.html#kup";
        public readonly static string LinkAllInclusive = "https://www.dodatki-producent.example/moduly/nexo/all_inclusive.html";

        

        #region zmienne globalne foldery logi i bazy 
        // Katalog ustawień dodatku w %AppData% (config, licencje, logi).
        public static readonly string FolderUstawienUI = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),   // %AppData%
            "ZENRILOR",
            "Subiekt nexo PRO - Analizy BI");

        // Bazowy katalog danych dodatku w AppData.
        public static readonly string EnvAppDataFolder = FolderUstawienUI;
        // Stały katalog logów dodatku (nie zależy od CurrentDomain.BaseDirectory).
        // Wszystkie logowe wywołania powinny używać tej ścieżki.
        public static readonly string SciezkaLogow = FolderUstawienUI + @"\logi";
        #endregion


        #region Stare zmienne 
        private static DaneProgramu DaneDodatku = new DaneProgramu();
        public static ApiZenrilor ApiZenrilor = new ApiZenrilor(FolderUstawienUI);

        // klient licencji per NIP licencji (osobny folder cache dla każdego NIP-u), a nie jeden
        // statyczny klient, żeby zmiana NIP-u licencji nie mieszała danych w cache
        private static readonly ConcurrentDictionary<string, ApiZenrilor> _klienciLicencji = new ConcurrentDictionary<string, ApiZenrilor>();
        private static readonly object _blokadaOdswiezania = new object();

        public static DaneProgramu Pobierz_DaneDodatku()
        {
            DaneDodatku.Symbol = "bi_NEXO";
            DaneDodatku.Wersja = Wersja;
            DaneDodatku.Nazwa = "Subiekt nexo PRO - Analizy BI";
            return DaneDodatku;
        }

        // nazwa katalogu NIP-u: same cyfry, a gdy ich brak — "demo"
        private static string KluczKatalogNipu(string nip)
        {
            // Keeps digits only, so "123-456-78-90" and "1234567890" share one cache folder and
            // one client; input with no digits falls into "demo".
            string n = new string((nip ?? "").Where(char.IsDigit).ToArray());
            return n.Length > 0 ? n : "demo";
        }

        // ścieżka folderu cache licencji dla podanego NIP-u
        public static string SciezkaCacheLicencji(string nip)
        {
            return System.IO.Path.Combine(FolderUstawienUI, "Licencje", KluczKatalogNipu(nip));
        }

        // klient API z folderem cache per NIP licencji
        public static ApiZenrilor ApiDlaNipu(string nip)
        {
            // One client per normalized NIP, created once and reused; GetOrAdd may run the factory
            // more than once under contention, but only one instance is kept.
            return _klienciLicencji.GetOrAdd(KluczKatalogNipu(nip),
                k => new ApiZenrilor(System.IO.Path.Combine(FolderUstawienUI, "Licencje", k)));
        }

        #endregion

        #region Nowe zmienne        
        public static MainWindow MainWindowRef = null;
        // Obiekt blokady odświeżania stanu licencji (ten sam, którego używa OdswiezStanLicencji).
        public static object BlokadaOdswiezania => _blokadaOdswiezania;
        #endregion

        #region Licencje

        /// <summary>
        /// Opis powodu trybu demo dla użytkownika.
        /// </summary>
        public static string OpisPowoduDemo()
        {
            switch (PowodDemo)
            {
                case EPowodDemo.BladPobrania:
                    return "Nie udało się pobrać danych licencji (problem z połączeniem, firewall/proxy lub serwer licencji chwilowo niedostępny). Program działa w trybie demo — jeżeli posiadasz aktywną licencję, sprawdź status licencji i uruchom ponownie."
                        + (string.IsNullOrEmpty(PowodDemoSzczegoly) ? "" : " Szczegóły: " + PowodDemoSzczegoly);
                case EPowodDemo.BlednyKlucz:
                    return "Wpisany klucz licencyjny nie pasuje do licencji dla podanego NIP (być może to klucz z innego dodatku).";
                case EPowodDemo.Zablokowana:
                    return "Licencja jest zablokowana" + (string.IsNullOrEmpty(PowodDemoSzczegoly) ? "" : " — " + PowodDemoSzczegoly) + ".";
                case EPowodDemo.Wygasla:
                    return "Licencja wygasła" + (string.IsNullOrEmpty(PowodDemoSzczegoly) ? "" : " (ważna do " + PowodDemoSzczegoly + ")") + ".";
                case EPowodDemo.BrakLicencji:
                    return "Nie odnaleziono licencji dla podanego NIP.";
                case EPowodDemo.NiezgodnyNip:
                    return "Licencja jest wystawiona na inny NIP niż podmiot Subiekta nexo, z którym program jest połączony"
                        + (string.IsNullOrEmpty(PowodDemoSzczegoly) ? "" : " (" + PowodDemoSzczegoly + ")") + ".";
                case EPowodDemo.BrakKluczaLubNip:
                    return "Nie podano NIP/klucza licencji — tryb demonstracyjny.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Sprawdza licencję podstawową dla NIP-u.
        /// Wyjątek przy pobieraniu (brak sieci, firewall/proxy, błąd serwera) jest zapisywany jako błąd pobrania,
        /// a nie jako brak licencji.
        /// </summary>
        /// <remarks>DLA LICENCJI PODSTAWOWEJ</remarks>
        /// <returns>stan licencji (pusty dla braku NIP-u lub NIP-u "demo")</returns>
        /// <param name="proby">liczba prób pobrania licencji</param>
        public static StatusLicencji SprawdzPodstawowa(string nip, int proby = 5, int przerwaMs = 3000, bool wymusPobranie = false)
        {
            StatusLicencji r = new StatusLicencji();
            try
            {
                // Returns an all-false status, so the caller sees neither a licence nor a download
                // error.
                if (string.IsNullOrWhiteSpace(nip) || nip == "demo") return r;     // brak NIP: nie ma czego sprawdzać
                DaneProgramu d = Pobierz_DaneDodatku();
                Licencja licencja = null;
                string blad = null;
                for (int proba = 0; proba < proby; proba++)
                {
                    try
                    {
                        licencja = ApiDlaNipu(nip).PobierzLicencjeNexo(nip, d.Symbol, PodanyKlucz, wymusPobranie);
                        // A null result without an exception is retried immediately, with no
                        // pause; only exceptions wait przerwaMs between attempts.
                        if (licencja is not null) break;                            // licencja pobrana — koniec prób
                    }
                    catch (Exception ex)
                    {
                        blad = ex.Message;                                          // pamiętamy ostatni błąd: wyjątek = problem z połączeniem
                        // No pause after the last attempt; with the defaults, 5 failing attempts
                        // wait 4 × 3000 ms = 12 s in total.
                        if (proba < (proby-1)) System.Threading.Thread.Sleep(przerwaMs);
                    }
                }
                // Nie znaleziono licencji podstawowej — sprawdzamy licencję All Inclusive, która obejmuje funkcjonalność
                // podstawową; uznajemy ją tylko wtedy, gdy jej klucz zgadza się z podanym.
                if (licencja is null)
                {
                    try
                    {
                        Licencja licencjaAllIn = ApiDlaNipu(nip).PobierzLicencjeAllInNexo(nip, wymusPobranie);
                        if (licencjaAllIn is not null
                            && !string.IsNullOrEmpty(licencjaAllIn.Klucz)
                            && NormalizujKlucz(licencjaAllIn.Klucz) == NormalizujKlucz(PodanyKlucz))
                        {
                            licencja = licencjaAllIn;
                            // The All Inclusive licence replaces the basic one, so earlier
                            // connection errors must not be reported as a download error.
                            blad = null;
                        }
                    }
                    catch { }
                }

                // A download error is reported only when no licence was obtained; a later
                // successful attempt overrides earlier exceptions.
                if (licencja is null && blad is not null) 
                { r.BladPobrania = true; r.BladPobraniaOpis = blad; }
                if (licencja is not null && !string.IsNullOrEmpty(licencja.Klucz))
                {
                    r.Znaleziona = true;
                    r.Zablokowana = licencja.Zablokowana;
                    r.WaznaDo = licencja.WaznaDo;
                    r.Bezterminowa = licencja.CzyBezterminowa;
                    r.Powod = licencja.ZablokowanaPowod;
                    // Keys are compared after removing spaces and uppercasing, so "ab cd" matches
                    // "ABCD".
                    r.KluczPasuje = NormalizujKlucz(licencja.Klucz) == NormalizujKlucz(PodanyKlucz);
                    // When WaznaDo is null the lifted comparison is false, so a licence with no
                    // end date never counts as expired.
                    r.Wygasla = licencja.WaznaDo < licencja.DataDzis;
                    if (r.KluczPasuje && !r.Wygasla && !licencja.Zablokowana)
                        r.Wazna = true;
                }
            }
            catch { }
            return r;
        }

        
        /// <summary>
        /// Sprawdza licencję All Inclusive dla NIP-u.
        /// Wyjątek przy pobieraniu (brak sieci, firewall/proxy, błąd serwera) jest zapisywany jako błąd pobrania,
        /// a nie jako brak licencji.
        /// </summary>
        /// <remarks>DLA LICENCJI ALL INCLUSIVE</remarks>
        /// <returns>stan licencji (pusty dla braku NIP-u lub NIP-u "demo")</returns>
        /// <param name="proby">liczba prób pobrania licencji</param>
        public static StatusLicencji SprawdzAllIn(string nip, int proby = 5, int przerwaMs = 3000, bool wymusPobranie = false)
        {
            StatusLicencji r = new StatusLicencji();
            try
            {
                if (string.IsNullOrWhiteSpace(nip) || nip == "demo") return r;     // brak NIP: nie ma czego sprawdzać
                Licencja licencja = null;
                string blad = null;
                for (int proba = 0; proba < proby; proba++)
                {
                    try
                    {
                        licencja = ApiDlaNipu(nip).PobierzLicencjeAllInNexo(nip, wymusPobranie);
                        if (licencja is not null) break;      // licencja pobrana — koniec prób
                    }
                    catch (Exception ex)
                    {
                        blad = ex.Message;
                        if (proba < (proby-1)) System.Threading.Thread.Sleep(przerwaMs);
                    }
                }
                if (licencja is null && blad is not null) { r.BladPobrania = true; r.BladPobraniaOpis = blad; }
                if (licencja is not null && !string.IsNullOrEmpty(licencja.Klucz))
                {
                    r.Znaleziona = true;
                    r.Zablokowana = licencja.Zablokowana;
                    r.WaznaDo = licencja.WaznaDo;
                    r.Bezterminowa = licencja.CzyBezterminowa;
                    r.Powod = licencja.ZablokowanaPowod;
                    // The All Inclusive licence is accepted for the NIP alone, with no key check.
                    r.KluczPasuje = true;       // klucza licencji All Inclusive nie porównujemy z podanym
                    r.Wygasla = licencja.WaznaDo < licencja.DataDzis;
                    if (!r.Wygasla && !licencja.Zablokowana)
                        r.Wazna = true;
                }
            }
            catch { }
            return r;
        }



        /// <summary>
        /// Odświeża pamiętane stany licencji podstawowej i licencji All Inclusive
        /// </summary>
        /// <remarks>
        /// Ustawia Nip, PodanyKlucz, Demo, PowodDemo, PowodDemoSzczegoly i AllInclusive. Wywołania są szeregowane blokadą.
        /// </remarks>
        /// <param name="proby">liczba prób pobrania każdej z licencji</param>
        public static StanLicencji OdswiezStanLicencji(string nipLicencji, string klucz, string nipPodmiotu = null, int proby = 5, bool wymusPobranie = false)
        {
            lock (_blokadaOdswiezania)
                return OdswiezStanLicencjiBezBlokady(nipLicencji, klucz, nipPodmiotu, proby, wymusPobranie);
        }

        private static StanLicencji OdswiezStanLicencjiBezBlokady(string nipLicencji, string klucz, string nipPodmiotu, int proby, bool wymusPobranie)
        {
            // Trimmed values are stored in the shared fields before any check, so PodanyKlucz is
            // already set when SprawdzPodstawowa compares keys.
            Nip = (nipLicencji ?? "demo").Trim();
            PodanyKlucz = (klucz ?? "").Trim();

            PowodDemoSzczegoly = "";
            StanLicencji wynik = new StanLicencji();
            // A missing NIP or a missing key both mean demo mode without any network call;
            // AllInclusive is reset too, so no state from an earlier check remains.
            if (string.IsNullOrWhiteSpace(Nip) || Nip == "demo" || string.IsNullOrWhiteSpace(PodanyKlucz) || PodanyKlucz == "demo")
            {
                Demo = true; AllInclusive = false; PowodDemo = EPowodDemo.BrakKluczaLubNip;
                return wynik;
            }

            StatusLicencji podstawowa = SprawdzPodstawowa(Nip, proby, 3000, wymusPobranie);
            wynik.Podstawowa = podstawowa;
            if (podstawowa.Wazna)
            { Demo = false; PowodDemo = EPowodDemo.Licencjonowany; }
            else
            {
                Demo = true;
                // The order sets priority: a download error is reported before "not found",
                // blocked before expired, and expired before a wrong key.
                if (podstawowa.BladPobrania)
                { PowodDemo = EPowodDemo.BladPobrania; PowodDemoSzczegoly = podstawowa.BladPobraniaOpis ?? ""; }
                else if (!podstawowa.Znaleziona)
                    PowodDemo = EPowodDemo.BrakLicencji;
                else if (podstawowa.Zablokowana)
                { PowodDemo = EPowodDemo.Zablokowana; PowodDemoSzczegoly = podstawowa.Powod ?? ""; }
                else if (podstawowa.Wygasla)
                { PowodDemo = EPowodDemo.Wygasla; PowodDemoSzczegoly = podstawowa.WaznaDo.HasValue ? podstawowa.WaznaDo.Value.ToString("yyyy-MM-dd") : ""; }
                else if (!podstawowa.KluczPasuje)
                    PowodDemo = EPowodDemo.BlednyKlucz;
            }
            // Ważna licencja, ale wystawiona na inny NIP niż podmiot, z którym program jest połączony — tryb demo.
            if (!Demo && !string.IsNullOrWhiteSpace(nipPodmiotu) && !NipZgodny(Nip, nipPodmiotu))
            { Demo = true; PowodDemo = EPowodDemo.NiezgodnyNip; PowodDemoSzczegoly = "licencja: " + Nip + ", podmiot: " + nipPodmiotu; }

            // All Inclusive is checked even in demo mode and does not depend on the NIP matching
            // the subject.
            wynik.AllIn = SprawdzAllIn(Nip, proby, 3000, wymusPobranie);
            AllInclusive = wynik.AllIn.Wazna;
            return wynik;
        }

        /// <summary>
        /// Sprawdza, czy licencja podstawowa dla NIP-u jest ważna.
        /// </summary>
        /// <returns>czy aktywna licencja</returns>
        public static bool CzyWaznaLicencja(string nip)
        {
            return SprawdzPodstawowa(nip).Wazna;
        }
        /// <summary>
        /// Odpytuje o Licencję All Inclusive
        /// </summary>
        /// <returns>czy aktywna licencja</returns>
        public static bool CzyWaznaLicencjaAllIn(string nip)
        {
            return SprawdzAllIn(nip).Wazna;
        }

        /// <summary>
        /// Czy wersja zapisana w InfoOWersji jest wyższa niż wersja dodatku.
        /// </summary>
        /// <returns></returns>
        public static bool CzyJestNowszaWersja()
        {
            string[] vers_info = InfoOWersji;

            // A missing or empty recorded version means no update is reported; an unparsable
            // version on either side also returns false.
            if (vers_info == null || vers_info.Count() == 0 || string.IsNullOrWhiteSpace(vers_info[0]))
                return false;
            Version wersja_dodatku;
            if (!Version.TryParse(Wersja, out wersja_dodatku))
                return false;



            if (Version.TryParse(vers_info[0], out Version wersja_zarejestrowana) && wersja_zarejestrowana > wersja_dodatku)
            {
                return true;
            }
            return false;
        }

        // Normalizuje klucz do porównań: bez spacji, wielkie litery.
        private static string NormalizujKlucz(string k)
        {
            // Null is treated as an empty key, so two null keys are considered equal.
            return (k ?? "").Replace(" ", "").Trim().ToUpperInvariant();
        }

        // Dwa NIP-y są zgodne, gdy po pozostawieniu samych cyfr są równe albo jeden z nich kończy się drugim.
        public static bool NipZgodny(string a, string b)
        {
            Func<string, string> tylkoCyfry = (string s) => new string((s ?? "").Where(char.IsDigit).ToArray());

            string na = tylkoCyfry(a), nb = tylkoCyfry(b);
            if (na.Length == 0 || nb.Length == 0) return false;
            // Suffix matching lets a prefixed form such as "PL1234567890" match "1234567890"; a
            // very short digit string also matches any NIP ending with it.
            return na == nb || na.EndsWith(nb) || nb.EndsWith(na);
        }
        #endregion
    }
}
