/*
 * Shows the report screen for one definition. The constructor builds the parameter panel from the
 * definition, fills it from the given parameters or the defaults, and lists the saved settings. On
 * the first Loaded it loads the filter lists and, if it was opened with parameters, runs the
 * report. Running collects the panel into parameters, calls SilnikRaportow.WykonajAsync on the
 * active connection, applies demo limits, and keeps the result and its parameters for the grid,
 * chart, drill-down and export. Runs and list loads each own a cancellation source: a newer one
 * cancels the older, and a result whose source is no longer current is dropped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AnalizyBI.Klasy;
using AnalizyBI.UI_UserSettings;
using BI.Dane;
using BI.Dane.Eksport;
using BI.Dane.Raporty;

namespace AnalizyBI.Raporty
{
    /// <summary>
    /// Ekran raportu: parametry definicji (okres, typ daty, porównanie, wymiary, miary, filtry),
    /// wykonanie w tle w limicie czasu z profilu, kafle KPI, siatka z grupami i sumami, wykres
    /// z legendą, drążenie do szczegółów, eksport, zapamiętane ustawienia i ulubione.
    /// </summary>
    public partial class RaportView : UserControl
    {
        /// <summary>
        /// The definition this screen was built for; it is fixed for the view's lifetime.
        /// </summary>
        private readonly DefinicjaRaportu _def;
        /// <summary>Pole filtra wg identyfikatora: FiltrWieloWyboru, TextBox, CheckBox albo DatePicker.</summary>
        private readonly Dictionary<string, FrameworkElement> _filtry = new();
        /// <summary>
        /// The three grouping combos, in grouping order; the first chosen value is the outermost
        /// group.
        /// </summary>
        private readonly ComboBox[] _wymiary;
        /// <summary>Serie ukryte w legendzie — zostają ukryte po ponownym rysowaniu wykresu.</summary>
        private readonly HashSet<string> _ukryteSerie = new();
        /// <summary>
        /// Token for loading the company dictionaries of this screen.
        /// </summary>
        private readonly CancellationTokenSource _ctsSlowniki = new();
        /// <summary>
        /// Source of the current run; after each await it is compared with the run's own local copy
        /// to decide whether that run is still the latest.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Source of the current pass of filter list loading; a new pass cancels the previous one.
        /// </summary>
        private CancellationTokenSource _ctsListy;
        /// <summary>
        /// Set by the cancel button and on unload, so a cancellation is reported as an interruption
        /// rather than a timeout.
        /// </summary>
        private bool _przerwane;
        /// <summary>
        /// True while code is setting controls, so the change handlers do not treat those changes
        /// as user edits.
        /// </summary>
        private bool _ustawianie;
        /// <summary>
        /// Null until dictionary filters have loaded; it is passed into every context and
        /// drill-down window.
        /// </summary>
        private SlownikiPodmiotu _slowniki;
        /// <summary>
        /// Last result shown on screen; export, copy and drill-down do nothing while it is null.
        /// </summary>
        private WynikRaportu _wynik;
        /// <summary>
        /// Parameters that produced _wynik, which can differ from what the panel shows now.
        /// </summary>
        private ParametryRaportu _par;
        /// <summary>
        /// Parameters last applied to the panel; it supplies the values of filters that have no
        /// field.
        /// </summary>
        private ParametryRaportu _bazowe;
        /// <summary>
        /// Chart measure the user last chose; it is used when the measure combo has no selection.
        /// </summary>
        private string _miaraWykresu;

        public RaportView(DefinicjaRaportu def, ParametryRaportu? par = null)
        {
            InitializeComponent();
            _def = def;
            _wymiary = new[] { comboWymiar1, comboWymiar2, comboWymiar3 };
            textBlockNazwa.Text = def.Id + " · " + def.Nazwa;
            textBlockOpisRaportu.Text = def.Opis;
            textBlockOpisRaportu.ToolTip = def.Objasnienie;
            // The panel must be built before UstawParametry, because Wybierz picks from the items
            // added here.
            ZbudujPanel();
            // Incoming parameters are cloned so edits on this screen do not change the caller's
            // object.
            UstawParametry(par?.Klon() ?? Domyslne());
            OdswiezPresety();
            checkUlubiony.IsChecked = Profil.Raporty_Ulubione.Contains(def.Id);
            // Loaded comes again whenever the host shows the view anew; dictionaries load once.
            RoutedEventHandler poZaladowaniu = null;
            // The handler removes itself, so showing the view again neither reloads dictionaries
            // nor reruns; a report opened without parameters waits for Wykonaj.
            poZaladowaniu = (_, _) =>
            {
                Loaded -= poZaladowaniu;
                WczytajSlowniki();
                // A report opened with parameters (from a dashboard tile or alert) runs at once.
                if (par != null) Wykonaj();
            };
            Loaded += poZaladowaniu;
            // Leaving the screen stops its running queries.
            Unloaded += (_, _) => { _przerwane = true; try { _cts?.Cancel(); _ctsListy?.Cancel(); } catch { } };
        }

        private static Profil Profil => UIManager.Ustawienia.Aktywny;

        /// <summary>
        /// A new context on every call, so it picks up the current connection, time limit, today's
        /// date and whatever dictionaries have loaded so far.
        /// </summary>
        private KontekstRaportu Kontekst() => new KontekstRaportu(MainWindow.DanePolaczeniaAktywne, Profil.Raporty_LimitCzasuSek) { Dzis = DateTime.Today, Slowniki = _slowniki, PakietAllInclusive = UstawieniaGlobalne.AllInclusive };

        private static void Loguj(string tekst, ERodzajInfo rodzaj)
        {
            // Logging failures are swallowed so that they cannot replace the error the user should
            // see.
            try { new Serwis.PlikLog(UstawieniaGlobalne.SciezkaLogow, "raporty").Loguj(tekst, rodzaj); } catch { }
        }

        /// <summary>
        /// A register groups by its own columns and gets no comparison or pivot options.
        /// </summary>
        private bool Rejestr => _def.Rodzaj == ERodzajRaportu.Rejestr;

        #region Panel parametrów

        private void ZbudujPanel()
        {
            panelOkres.Visibility = _def.MaOkres ? Visibility.Visible : Visibility.Collapsed;
            foreach (EPresetOkresu p in Enum.GetValues(typeof(EPresetOkresu)))
                comboOkres.Items.Add(new ComboBoxItem { Content = Okres.NazwaPresetu(p), Tag = p });
            // Both pickers share the selectable range defined by Okres.
            dataOd.DisplayDateStart = dataDo.DisplayDateStart = Okres.MinWyboru;
            dataOd.DisplayDateEnd = dataDo.DisplayDateEnd = Okres.MaxWyboru;
            // The date type choice appears only when the source has a KolumnaDatyMag column.
            panelTypDaty.Visibility = string.IsNullOrEmpty(_def.Zrodlo?.KolumnaDatyMag) ? Visibility.Collapsed : Visibility.Visible;
            comboTypDaty.Items.Add(new ComboBoxItem { Content = "wystawienia", Tag = ETypDaty.Wystawienia });
            comboTypDaty.Items.Add(new ComboBoxItem { Content = "sprzedaży (magazynowa)", Tag = ETypDaty.Sprzedazy });

            // Comparison applies only to non-register reports that have a period.
            panelPorownanie.Visibility = !Rejestr && _def.MaOkres ? Visibility.Visible : Visibility.Collapsed;
            comboPorownanie.Items.Add(new ComboBoxItem { Content = "bez porównania", Tag = EPorownanie.Brak });
            comboPorownanie.Items.Add(new ComboBoxItem { Content = "poprzedni okres", Tag = EPorownanie.PoprzedniOkres });
            comboPorownanie.Items.Add(new ComboBoxItem { Content = "rok wcześniej", Tag = EPorownanie.RokWczesniej });

            // The engine adds the period dimension only to an aggregate whose source groups by its date.
            panelPrzestawna.Visibility = !Rejestr && _def.Specjalny == null && _def.MaOkres && !_def.Zrodlo.OkresTylkoWPodzapytaniu ? Visibility.Visible : Visibility.Collapsed;
            foreach (var (g, nazwa) in new[] { (EGranulacja.Brak, "nie"), (EGranulacja.Dzien, "dni"), (EGranulacja.Tydzien, "tygodnie"), (EGranulacja.Miesiac, "miesiące"), (EGranulacja.Kwartal, "kwartały"), (EGranulacja.Rok, "lata") })
                comboPrzestawna.Items.Add(new ComboBoxItem { Content = nazwa, Tag = g });
            // The checkbox appears only when the source provides SqlBezKorekt.
            checkZKorektami.Visibility = string.IsNullOrEmpty(_def.Zrodlo?.SqlBezKorekt) ? Visibility.Collapsed : Visibility.Visible;

            // A register groups by its groupable columns, other reports by the definition's dimensions.
            var wymiary = Rejestr
                ? _def.KolumnyRejestru.Where(k => k.Grupowalna).Select(k => (k.Id, k.Nazwa, k.Opis)).ToList()
                : _def.Wymiary.Select(w => (w.Id, w.Nazwa, w.Opis)).ToList();
            if (Rejestr) textBlockWymiary.Text = "Grupowanie (do 3 kolumn)";
            panelWymiary.Visibility = wymiary.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Each combo starts with "(brak)", whose null tag is what Wybierz matches for "no
            // dimension" and what ZbierzParametry drops.
            foreach (var combo in _wymiary)
            {
                combo.Items.Add(new ComboBoxItem { Content = "(brak)", Tag = null });
                foreach (var w in wymiary)
                    combo.Items.Add(new ComboBoxItem { Content = w.Nazwa, Tag = w.Id, ToolTip = w.Opis });
            }

            // Each checkbox carries its measure id in Tag, which UstawParametry and
            // ZbierzParametry use.
            panelMiary.Visibility = _def.Miary.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var m in _def.Miary)
                panelMiaryLista.Children.Add(new CheckBox { Content = m.Nazwa, Tag = m.Id, ToolTip = m.Opis, Margin = new Thickness(0, 1, 0, 1) });

            // Value and range filters carry objects set from code (drill-down), so they get no field.
            // Parameter-only filters (no SQL condition, read by the report's code) do get one.
            foreach (var f in _def.Filtry.Where(x => x.Typ != ETypFiltru.Wartosc && x.Typ != ETypFiltru.Zakres).OrderBy(x => x.NaWierzchu ? 0 : 1))
            {
                FrameworkElement pole;
                // Filters marked NaWierzchu come first, and the stable OrderBy keeps definition
                // order within each group.
                switch (f.Typ)
                {
                    case ETypFiltru.WieleZeSlownika:
                        var fw = new FiltrWieloWyboru { FiltrId = f.Id, Nazwa = f.Nazwa, ToolTip = f.Opis };
                        // Fixed items are set at once; other multi-select filters are marked as
                        // loading until dictionaries or their own query fill them.
                        if (f.Pozycje != null) fw.UstawPozycje(f.Pozycje, null);
                        else fw.Laduje = true;
                        // A change reloads the query-backed lists that this filter narrows.
                        fw.Zmieniono += filtr_Zmieniono;
                        panelFiltryLista.Children.Add(fw);
                        _filtry[f.Id] = fw;
                        // The multi-select control shows its own name, so it skips the caption and
                        // the shared steps below.
                        continue;
                    case ETypFiltru.Przelacznik:
                        pole = new CheckBox { Content = f.Nazwa, Margin = new Thickness(0, 2, 0, 4) };
                        break;
                    case ETypFiltru.Data:
                        pole = new DatePicker { DisplayDateStart = Okres.MinWyboru, DisplayDateEnd = Okres.MaxWyboru, Margin = new Thickness(0, 0, 0, 6) };
                        break;
                    default:
                        pole = new TextBox { Margin = new Thickness(0, 0, 0, 6) };
                        break;
                }
                pole.ToolTip = f.Opis;
                // A checkbox shows its name as its content; the other fields get a caption above
                // them.
                if (f.Typ != ETypFiltru.Przelacznik)
                    panelFiltryLista.Children.Add(new TextBlock { Text = f.Nazwa, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 2), ToolTip = f.Opis });
                panelFiltryLista.Children.Add(pole);
                _filtry[f.Id] = pole;
            }
            // The filter section is hidden when the definition yields no editable field.
            panelFiltry.Visibility = _filtry.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            foreach (var (rodzaj, nazwa) in new[] { (EWykres.Slupki, "Słupki"), (EWykres.SlupkiPoziome, "Słupki poziome"), (EWykres.Linia, "Linia"), (EWykres.Kolowy, "Kołowy"), (EWykres.Pareto, "Pareto") })
                comboRodzajWykresu.Items.Add(new ComboBoxItem { Content = nazwa, Tag = rodzaj });
            // The scatter option is added only for definitions that allow it.
            if (_def.MaWykresPunktowy)
                comboRodzajWykresu.Items.Add(new ComboBoxItem { Content = "Punktowy: obrót × marża %", Tag = EWykres.Punktowy });
        }

        private ParametryRaportu Domyslne()
        {
            var p = new ParametryRaportu { Preset = _def.DomyslnyOkres, Wykres = _def.DomyslnyWykres.ToString(), MiaraGlowna = _def.MiaraGlowna };
            // The default preset is turned into concrete dates for today.
            var o = Okres.ZPresetu(p.Preset, DateTime.Today);
            p.OkresOd = o.Od; p.OkresDo = o.DoWlacznie;
            return p;
        }

        private static void Wybierz(ComboBox combo, object tag)
        {
            // Falls back to the first item when no tag matches; Equals compares boxed enum values
            // by value and handles the null tag of "(brak)".
            combo.SelectedItem = combo.Items.Cast<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, tag)) ?? combo.Items.Cast<ComboBoxItem>().FirstOrDefault();
        }

        /// <summary>Ustawia pola panelu z parametrów (domyślnych, z kafla pulpitu albo z zapamiętanych ustawień).</summary>
        private void UstawParametry(ParametryRaportu p)
        {
            // The flag stays set for the whole method, so none of the handlers react while fields
            // are filled.
            _ustawianie = true;
            // Kept so that ZbierzParametry can start from these values.
            _bazowe = p;
            Wybierz(comboOkres, p.Preset);
            // A named preset means the same span today (e.g. "this month"), not the dates it was saved with.
            var o = p.Preset == EPresetOkresu.Wlasny ? p.Okres : Okres.ZPresetu(p.Preset, DateTime.Today);
            dataOd.SelectedDate = o.Od;
            dataDo.SelectedDate = o.DoWlacznie;
            Wybierz(comboTypDaty, p.TypDaty);
            Wybierz(comboPorownanie, p.Porownanie);
            Wybierz(comboPrzestawna, p.Przestawna);
            checkZKorektami.IsChecked = p.ZKorektami;
            // Example: Wymiary ["a"] selects a in the first combo and "(brak)" in the other two;
            // null falls back to the definition's default dimensions, then to none.
            var wymiary = p.Wymiary ?? _def.DomyslneWymiary ?? new List<string>();
            for (int i = 0; i < _wymiary.Length; i++)
                Wybierz(_wymiary[i], i < wymiary.Count ? wymiary[i] : null);
            foreach (CheckBox cb in panelMiaryLista.Children)
            {
                var m = _def.Miary.First(x => x.Id == (string)cb.Tag);
                // An empty or missing measure list means each measure takes its own Domyslna flag.
                cb.IsChecked = p.Miary != null && p.Miary.Count > 0 ? p.Miary.Contains(m.Id) : m.Domyslna;
            }
            foreach (var f in _def.Filtry.Where(x => _filtry.ContainsKey(x.Id)))
            {
                var w = p.Filtr(f.Id);
                switch (_filtry[f.Id])
                {
                    case FiltrWieloWyboru fw:
                        // With no saved selection, the default is split on commas and trimmed, so
                        // "1, 2" becomes ["1", "2"].
                        fw.Wybrane = w.Wybrane != null && w.Wybrane.Count > 0 ? w.Wybrane
                            : string.IsNullOrWhiteSpace(f.Domyslna) ? new List<string>() : f.Domyslna.Split(',').Select(x => x.Trim()).ToList();
                        break;
                    case CheckBox cb:
                        // The checkbox is on only when the saved text, or the default when there
                        // is no saved text, is exactly "1".
                        cb.IsChecked = (string.IsNullOrWhiteSpace(w.Tekst) ? f.Domyslna : w.Tekst) == "1";
                        break;
                    case DatePicker dp:
                        dp.SelectedDate = BudowniczyZapytania.ParametrData(p, f.Id, BudowniczyZapytania.DomyslnaData(f, DateTime.Today));
                        break;
                    case TextBox tb:
                        // Only a Liczba filter falls back to its default on empty text; other text
                        // fields stay empty.
                        tb.Text = string.IsNullOrWhiteSpace(w.Tekst) && f.Typ == ETypFiltru.Liczba ? f.Domyslna ?? "" : w.Tekst ?? "";
                        break;
                }
            }
            // The chart kind is stored as a string; a name that does not parse falls back to the
            // definition's default chart.
            Wybierz(comboRodzajWykresu, Enum.TryParse(p.Wykres, out EWykres rodzaj) ? rodzaj : _def.DomyslnyWykres);
            _miaraWykresu = p.MiaraGlowna;
            _ustawianie = false;
        }

        /// <summary>Parametry z pól panelu; limit wierszy rejestru z profilu.</summary>
        private ParametryRaportu ZbierzParametry()
        {
            // Values the panel has no field for (value and range filters) come from the parameters
            // the view was opened or last set with.
            var p = _bazowe.Klon();
            // Every combo has a selection by now, because UstawParametry ran in the constructor
            // and Wybierz falls back to the first item.
            p.Preset = (EPresetOkresu)((ComboBoxItem)comboOkres.SelectedItem).Tag;
            // A cleared date picker counts as today.
            p.OkresOd = dataOd.SelectedDate ?? DateTime.Today;
            p.OkresDo = dataDo.SelectedDate ?? DateTime.Today;
            p.TypDaty = (ETypDaty)((ComboBoxItem)comboTypDaty.SelectedItem).Tag;
            p.Porownanie = (EPorownanie)((ComboBoxItem)comboPorownanie.SelectedItem).Tag;
            p.Przestawna = (EGranulacja)((ComboBoxItem)comboPrzestawna.SelectedItem).Tag;
            p.ZKorektami = checkZKorektami.IsChecked == true;
            // Empty slots are dropped and repeats removed, so [x, (brak), x] becomes [x].
            p.Wymiary = _wymiary.Select(c => ((ComboBoxItem)c.SelectedItem).Tag as string).Where(x => x != null).Distinct().ToList();
            p.Miary = panelMiaryLista.Children.Cast<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
            p.Wykres = (((ComboBoxItem)comboRodzajWykresu.SelectedItem)?.Tag ?? _def.DomyslnyWykres).ToString();
            // Measure order: the combo's value, then the remembered choice, then the definition's
            // main measure.
            p.MiaraGlowna = comboMiaraWykresu.SelectedValue as string ?? _miaraWykresu ?? _def.MiaraGlowna;
            // Read from the profile on each call, so a changed limit applies to the next run.
            p.LimitWierszy = Profil.Raporty_LimitRejestru;
            // Writes into the filter entries of the clone, so filters without a field keep their
            // values from _bazowe.
            foreach (var (id, pole) in _filtry)
            {
                var w = p.Filtr(id);
                switch (pole)
                {
                    case FiltrWieloWyboru fw: w.Wybrane = fw.Wybrane; break;
                    case CheckBox cb: w.Tekst = cb.IsChecked == true ? "1" : "0"; break;
                    // Stored as an invariant yyyy-MM-dd string, independent of the user's culture.
                    case DatePicker dp: w.Tekst = dp.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); break;
                    case TextBox tb: w.Tekst = tb.Text.Trim(); break;
                }
            }
            return p;
        }

        private void comboOkres_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores code-driven changes and the custom preset; a named preset sets both dates
            // for today.
            if (_ustawianie || comboOkres.SelectedItem is not ComboBoxItem { Tag: EPresetOkresu p } || p == EPresetOkresu.Wlasny) return;
            var o = Okres.ZPresetu(p, DateTime.Today);
            // The flag keeps data_SelectedDateChanged from switching the preset back to custom
            // while the dates are set.
            _ustawianie = true;
            dataOd.SelectedDate = o.Od;
            dataDo.SelectedDate = o.DoWlacznie;
            _ustawianie = false;
            // Reloads every query-backed list, since lists may depend on the period.
            WczytajListy(null);
        }

        private void data_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only user edits switch the preset; dates set by code are skipped.
            if (_ustawianie) return;
            // A date typed by hand turns the period into a custom one.
            _ustawianie = true;
            Wybierz(comboOkres, EPresetOkresu.Wlasny);
            _ustawianie = false;
            WczytajListy(null);
        }

        #endregion

        #region Słowniki filtrów

        /// <summary>
        /// Listy filtrów wielokrotnego wyboru: słowniki podmiotu (SlownikiPodmiotu) dla filtrów
        /// słownikowych, a potem listy z zapytania filtra.
        /// </summary>
        private async void WczytajSlowniki()
        {
            // With no connection set no query is sent; the lists and the result area say so instead.
            if (!Profil.MSSQL_SkonfigurowanoPolaczenie)
            {
                // Fields still waiting for items show the no-connection text instead of loading
                // forever.
                foreach (var fw in _filtry.Values.OfType<FiltrWieloWyboru>().Where(x => x.Laduje))
                    fw.PokazBlad(MainWindow.TekstBezPolaczenia);
                PokazBezPolaczenia();
                return;
            }
            // Dictionary filters are multi-selects that have neither fixed items nor their own
            // query.
            var slownikowe = _def.Filtry.Where(f => _filtry.ContainsKey(f.Id) && f.Typ == ETypFiltru.WieleZeSlownika && f.Pozycje == null && f.SqlPozycji == null).ToList();
            if (slownikowe.Count > 0)
            {
                try
                {
                    // Connection and limit are read on the UI thread before the work moves to the
                    // worker thread.
                    var polaczenie = MainWindow.DanePolaczeniaAktywne;
                    var limit = Profil.Raporty_LimitCzasuSek;
                    _slowniki = await Task.Run(() => SlownikiPodmiotu.Wczytaj(polaczenie, limit, _ctsSlowniki.Token));
                    foreach (var f in slownikowe)
                    {
                        var fw = (FiltrWieloWyboru)_filtry[f.Id];
                        fw.Laduje = false;
                        // Each filter takes its list from the loaded dictionaries by its Slownik
                        // key.
                        fw.UstawPozycje(_slowniki.Pobierz(f.Slownik), null);
                    }
                    // Partial failures are logged as warnings; the lists that did load are still
                    // filled.
                    if (_slowniki.Bledy.Count > 0)
                        Loguj("Słowniki raportu " + _def.Id + ": " + string.Join("; ", _slowniki.Bledy), ERodzajInfo.Ostrzezenie);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    Loguj("Słowniki raportu " + _def.Id + " nieudane: " + ex, ERodzajInfo.Blad);
                    // On total failure each pending dictionary filter shows the user-facing error.
                    foreach (var f in slownikowe)
                        ((FiltrWieloWyboru)_filtry[f.Id]).PokazBlad(PolaczenieSubiekta.OpiszBlad(ex, MainWindow.DanePolaczeniaAktywne));
                }
            }
            // Query-backed lists load after the dictionaries, even when there are none or they
            // failed, so their context carries whatever dictionaries exist.
            WczytajListy(null);
        }

        /// <summary>
        /// Listy filtrów z własnym zapytaniem (SlownikiPodmiotu.ZZapytania) — wszystkie, albo tylko
        /// te, które zawęża zmieniony filtr.
        /// </summary>
        private async void WczytajListy(string zmieniony)
        {
            // Example: a filter whose FiltryZawezajace contains "A" reloads when A changes; with
            // zmieniony null every list that has its own query reloads.
            var listy = _def.Filtry.Where(f => _filtry.ContainsKey(f.Id) && f.SqlPozycji != null
                && (zmieniony == null || (f.FiltryZawezajace ?? Array.Empty<string>()).Contains(zmieniony))).ToList();
            // With nothing to load, or no connection, the method returns before cancelling any
            // earlier pass.
            if (listy.Count == 0 || !Profil.MSSQL_SkonfigurowanoPolaczenie) return;
            // Cancelling the older pass stops it from filling fields with lists based on outdated
            // parameters.
            _ctsListy?.Cancel();
            var cts = _ctsListy = new CancellationTokenSource();
            // One snapshot of the panel and one context serve every list in this pass.
            var par = ZbierzParametry();
            var ctx = Kontekst();
            // Lists load one after another, each marked as loading while its query runs.
            foreach (var f in listy)
            {
                var fw = (FiltrWieloWyboru)_filtry[f.Id];
                fw.Laduje = true;
                try
                {
                    var pozycje = await Task.Run(() => SlownikiPodmiotu.ZZapytania(_def, f, par, ctx, cts.Token));
                    // A newer pass has taken over; the remaining fields are left for it.
                    if (cts.IsCancellationRequested) return;
                    fw.Laduje = false;
                    fw.UstawPozycje(pozycje, null);
                }
                catch (OperationCanceledException) { return; }
                catch (Exception ex)
                {
                    Loguj("Lista filtra " + f.Id + " raportu " + _def.Id + " nieudana: " + ex, ERodzajInfo.Blad);
                    // The error stays on this field, and the loop goes on with the next list.
                    fw.PokazBlad(PolaczenieSubiekta.OpiszBlad(ex, MainWindow.DanePolaczeniaAktywne));
                }
            }
        }

        /// <summary>
        /// The sender's FiltrId picks only the lists that this filter narrows.
        /// </summary>
        private void filtr_Zmieniono(object sender, EventArgs e) => WczytajListy(((FiltrWieloWyboru)sender).FiltrId);

        #endregion

        #region Wykonanie

        private void buttonWykonaj_Click(object sender, RoutedEventArgs e) => Wykonaj();

        private void buttonAnuluj_Click(object sender, RoutedEventArgs e)
        {
            // Set before Cancel so the catch in Wykonaj shows "Przerwano." and not the timeout
            // text.
            _przerwane = true;
            try { _cts?.Cancel(); } catch { }
        }

        /// <summary>
        /// SilnikRaportow.WykonajAsync z parametrami panelu. Zapytania mają limit czasu z profilu,
        /// a całe wykonanie jest przerywane po tym samym czasie albo przyciskiem „Przerwij”.
        /// </summary>
        private async void Wykonaj()
        {
            var par = ZbierzParametry();
            // A reversed period stops the run before any query is sent.
            if (_def.MaOkres && par.OkresOd > par.OkresDo)
            {
                MessageBox.Show(Window.GetWindow(this), "Początek okresu jest późniejszy niż jego koniec.", _def.Nazwa, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!Profil.MSSQL_SkonfigurowanoPolaczenie)
            {
                PokazBezPolaczenia();
                return;
            }
            // Starting a run cancels the previous one; its result will then be dropped by the
            // checks below.
            try { _cts?.Cancel(); } catch { }
            var cts = _cts = new CancellationTokenSource();
            var limit = Profil.Raporty_LimitCzasuSek;
            // The whole run is cancelled after the same number of seconds as each query's limit,
            // for example 60 s for a limit of 60.
            cts.CancelAfter(TimeSpan.FromSeconds(limit));
            // Reset so that a timeout in this run is not reported as a user interruption.
            _przerwane = false;
            overlay.Visibility = Visibility.Visible;
            buttonWykonaj.IsEnabled = false;
            buttonAnuluj.Visibility = Visibility.Visible;
            borderBlad.Visibility = Visibility.Collapsed;
            textBlockStatus.Text = "Wykonywanie…";
            try
            {
                // The context is built now, with the dictionaries loaded so far.
                var w = await SilnikRaportow.WykonajAsync(_def, par, Kontekst(), cts.Token);
                // A newer run has replaced _cts, so this result is discarded.
                if (cts != _cts) return;
                // Demo limits are applied before the result is kept, so grid, chart and every export see the same rows.
                Demo.Zastosuj(w, _def);
                // Result and the parameters that produced it are stored together, because
                // drill-down needs both to match.
                _wynik = w;
                _par = par;
                Pokaz(w);
            }
            catch (OperationCanceledException)
            {
                // Only the latest run writes the status; the message tells an interruption apart
                // from the time limit.
                if (cts == _cts)
                    textBlockStatus.Text = _przerwane ? "Przerwano." : "Przerwano po limicie czasu (" + limit.ToString(CultureInfo.CurrentCulture) + " s).";
            }
            catch (Exception ex)
            {
                // Logged even when the run has been superseded; only the display is skipped.
                Loguj("Raport " + _def.Id + " nieudany: " + ex, ERodzajInfo.Blad);
                if (cts != _cts) return;
                textBlockBlad.Text = PolaczenieSubiekta.OpiszBlad(ex, MainWindow.DanePolaczeniaAktywne);
                borderBlad.Visibility = Visibility.Visible;
                textBlockStatus.Text = "";
            }
            finally
            {
                // Only the latest run restores the controls, so a newer run keeps its overlay and
                // disabled button.
                if (cts == _cts)
                {
                    overlay.Visibility = Visibility.Collapsed;
                    buttonWykonaj.IsEnabled = true;
                    buttonAnuluj.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void PokazBezPolaczenia()
        {
            // Uses the same error area as a failed run.
            textBlockBlad.Text = MainWindow.TekstBezPolaczenia;
            borderBlad.Visibility = Visibility.Visible;
        }

        private void Pokaz(WynikRaportu w)
        {
            // KPI tiles are rebuilt from scratch for each result.
            panelKpi.Children.Clear();
            foreach (var k in w.Kpi)
                panelKpi.Children.Add(KafelKpi(k));

            textBlockOstrzezenia.Text = string.Join("\n", w.Ostrzezenia.Select(o => "⚠ " + o));
            textBlockOstrzezenia.Visibility = w.Ostrzezenia.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The shared converter receives this result's columns and table before the grid is
            // rebuilt, so group sums refer to the new rows.
            var sumy = (SumaGrupyConverter)FindResource("sumaGrupy");
            sumy.Kolumny = w.Kolumny;
            sumy.Tabela = w.Tabela;
            // The group expanders read Tag once when they are created.
            grid.Tag = _def.GrupyRozwiniete;
            Siatka.ZbudujKolumny(grid, w, (Style)FindResource("DataGridKomorkaLiczba"));
            // The view is built with true and the register flag.
            grid.ItemsSource = Siatka.ZbudujWidok(w, true, Rejestr);
            // Rows look clickable only when double-click can drill.
            grid.RowStyle = MozeDrazyc ? (Style)FindResource("DataGridWierszKlikalny") : null;
            // Totals cover every row of the table; an empty result shows no totals line.
            textBlockSumy.Text = w.Tabela.Rows.Count == 0 ? "" : "Razem:  " + Siatka.TekstSum(w.Tabela, w.Kolumny, w.Tabela.Rows.Cast<DataRow>(), 8);
            var c = CultureInfo.CurrentCulture;
            // Example: 1234 rows in 2500 ms read "1,234 wierszy · 2.5 s" under an English culture,
            // followed by the period when the result has one.
            textBlockStatus.Text = w.Tabela.Rows.Count.ToString("N0", c) + " wierszy · " + (w.CzasMs / 1000.0).ToString("0.0", c) + " s"
                + (w.Okres != null ? " · okres " + w.Okres : "");

            _ustawianie = true;
            // Chart measures are the visible numeric non-dimension columns present in the table.
            comboMiaraWykresu.ItemsSource = w.Kolumny.Where(k => !k.Wymiar && !k.Ukryta && Siatka.Liczbowy(k.Format) && w.Tabela.Columns.Contains(k.Nazwa)).ToList();
            comboMiaraWykresu.SelectedValue = _par.MiaraGlowna;
            // When the saved measure is not among them, the first measure is chosen.
            if (comboMiaraWykresu.SelectedIndex < 0) comboMiaraWykresu.SelectedIndex = 0;
            // The flag keeps wykres_SelectionChanged from drawing while the combo is set, so the
            // chart is drawn once below.
            _ustawianie = false;
            RysujWykres();
        }

        /// <summary>Kafel wskaźnika: nazwa, wartość i zmiana wobec okresu porównawczego (zielona, gdy na lepsze).</summary>
        internal static Border KafelKpi(Kpi k)
        {
            var c = CultureInfo.CurrentCulture;
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = k.Nazwa, FontSize = 11, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock { Text = Siatka.Sformatuj(k.Wartosc, k.Format), FontSize = 18, FontWeight = FontWeights.SemiBold });
            // A comparison period with no data shows this note in place of the change.
            if (k.PorownanieBezDanych)
                panel.Children.Add(new TextBlock { Text = "brak danych w okresie porównawczym", FontSize = 11, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap });
            else if (k.Delta is decimal d)
            {
                // Example: d = −150 and DeltaProc −12.5 read "▼ −150 (−12.5 %)" with the value
                // formatted by k.Format; the colour is green only when the direction matches
                // WzrostDobry, and grey when d is 0.
                panel.Children.Add(new TextBlock
                {
                    Text = (d > 0 ? "▲ +" : d < 0 ? "▼ −" : "") + Siatka.Sformatuj(Math.Abs(d), k.Format) + (k.DeltaProc is decimal p ? " (" + p.ToString("+0.0;−0.0;0", c) + " %)" : ""),
                    FontSize = 11,
                    Foreground = d == 0 ? Brushes.Gray : (d > 0) == k.WzrostDobry ? UstawieniaGlobalne.KolorSukces : UstawieniaGlobalne.KolorBlad
                });
                if (!string.IsNullOrEmpty(k.OpisPorownania))
                    panel.Children.Add(new TextBlock { Text = "wobec: " + k.OpisPorownania, FontSize = 10, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap });
            }
            // Width is held between 150 and 260 so tiles wrap evenly in a WrapPanel.
            return new Border
            {
                Child = panel, ToolTip = k.Opis,
                Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 8, 8), MinWidth = 150, MaxWidth = 260,
                BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
            };
        }

        #endregion

        #region Siatka i wykres

        /// <summary>
        /// Sorting is handled by Siatka; its messages are logged as warnings.
        /// </summary>
        private void grid_Sorting(object sender, DataGridSortingEventArgs e) => Siatka.Sortuj(grid, e, m => Loguj(m, ERodzajInfo.Ostrzezenie));

        /// <summary>
        /// Drążenie wg definicji (Drazenie): z raportu agregującego lista pozycji spod wiersza
        /// (Drazenie.Lista w SzczegolyWindow), z rejestru to, co otwiera wiersz (np. pozycje dokumentu).
        /// </summary>
        private bool MozeDrazyc => _def.Drazenie != EDrazenie.Brak && _def.Zrodlo != null;

        private void grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a double-click on a row drills; headers and group captions do not.
            if (ItemsControl.ContainerFromElement(grid, e.OriginalSource as DependencyObject) is not DataGridRow) return;
            // Drilling needs a selected data row, a shown result and a definition that can drill.
            if (grid.SelectedItem is not DataRowView rv || _wynik is null || !MozeDrazyc) return;
            // The index is the row's position in the table's load order, not its place in the
            // sorted grid, matching the rows Demo.Zastosuj leaves intact.
            if (Demo.AktywneDla(_def) && _wynik.Tabela.Rows.IndexOf(rv.Row) >= 3)
            {
                MessageBox.Show(Window.GetWindow(this), Demo.Powod(_def) + " — szczegóły są dostępne dla pierwszych trzech wierszy.", "Wersja demo", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A register row opens through OknoRejestru; other reports open the row's detail with
            // the result, its parameters and the dictionaries.
            var okno = Rejestr ? OknoRejestru(rv.Row) : new SzczegolyWindow(_def, _par, _wynik, rv.Row, _slowniki);
            // A register row without an id opens nothing.
            if (okno is null) return;
            okno.Owner = Window.GetWindow(this);
            okno.Width = 1000;
            okno.Height = 560;
            // Shown non-modally, so several detail windows can be open; the owner keeps them tied
            // to the main window.
            okno.Show();
        }

        /// <summary>Wiersz rejestru otwiera listę po swoim ukrytym identyfikatorze; wiersz bez niego — nic.</summary>
        private SzczegolyWindow OknoRejestru(DataRow r)
        {
            // Each drill kind maps to a hidden id column and a title prefix; any other kind maps
            // to null, and no window opens.
            var (kolumna, tytul) = _def.Drazenie switch
            {
                EDrazenie.Dokumenty => ("dok_id", "Pozycje dokumentu "),
                EDrazenie.Dostawy => ("tw_id", "Dostawy towaru "),
                EDrazenie.Partie => ("partia_id", "Ruchy dostawy "),
                EDrazenie.Splaty => ("nzf_id", "Spłaty rozrachunku "),
                _ => (null, null),
            };
            // A missing id column or an empty id yields no window.
            if (kolumna is null || !r.Table.Columns.Contains(kolumna) || r[kolumna] is DBNull) return null;
            var id = Convert.ToInt32(r[kolumna], CultureInfo.InvariantCulture);
            // Only Splaty reaches the fallback arm, because every other kind has already returned
            // null above.
            Func<KontekstRaportu, CancellationToken, WynikRaportu> zapytanie = _def.Drazenie switch
            {
                EDrazenie.Dokumenty => (c, t) => Drazenie.PozycjeDokumentu(id, c, t),
                EDrazenie.Dostawy => (c, t) => Drazenie.DostawyTowaru(id, c, t),
                EDrazenie.Partie => (c, t) => Drazenie.RuchyDostawy(id, c, t),
                _ => (c, t) => Drazenie.SplatyRozrachunku(id, c, t),
            };
            // The title's suffix is the row's numer, else its nazwa, else its id; for example
            // numer "FS 12" gives "Pozycje dokumentu FS 12".
            var opis = r.Table.Columns.Contains("numer") ? Convert.ToString(r["numer"], CultureInfo.CurrentCulture)
                : r.Table.Columns.Contains("nazwa") ? Convert.ToString(r["nazwa"], CultureInfo.CurrentCulture) : id.ToString(CultureInfo.CurrentCulture);
            return new SzczegolyWindow(tytul + opis, zapytanie, _slowniki, _def);
        }

        private void wykres_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_ustawianie) return;
            // A cleared selection keeps the previous measure.
            _miaraWykresu = comboMiaraWykresu.SelectedValue as string ?? _miaraWykresu;
            RysujWykres();
        }

        /// <summary>Horizontal bars fit their count to the height, so a new height redraws them.</summary>
        private void obszarWykresu_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only a height change while horizontal bars are shown triggers a redraw.
            if (e.HeightChanged && comboRodzajWykresu.SelectedItem is ComboBoxItem { Tag: EWykres.SlupkiPoziome }) RysujWykres();
        }

        private void RysujWykres()
        {
            if (_wynik is null || comboRodzajWykresu.SelectedItem is not ComboBoxItem { Tag: EWykres rodzaj }) return;
            var w = _wynik;
            // Labels come from the first dimension or, failing that, from the first visible text
            // column in the table.
            var etykieta = w.KolumnyWymiarow.FirstOrDefault()
                ?? w.Kolumny.FirstOrDefault(k => !k.Ukryta && k.Format == EFormat.Tekst && w.Tabela.Columns.Contains(k.Nazwa));
            var opis = Wykres.Zbuduj(chart, pie, w, rodzaj, comboMiaraWykresu.SelectedValue as string, Enumerable.Range(0, w.Tabela.Rows.Count).ToList(), etykieta);
            // The pie supplies the legend's series for a pie chart, otherwise the cartesian chart
            // does.
            Legenda.Zbuduj(panelLegenda, rodzaj == EWykres.Kolowy ? pie.Series : chart.Series, _ukryteSerie);
            // Example: 20 shown and 35 left over read "Pokazano 20 z 55 pozycji."; when nothing is
            // left over the text is empty.
            textBlockOpisWykresu.Text = opis.Pozostale > 0
                ? "Pokazano " + opis.Pokazane.ToString("N0", CultureInfo.CurrentCulture) + " z " + (opis.Pokazane + opis.Pozostale).ToString("N0", CultureInfo.CurrentCulture) + " pozycji."
                : "";
        }

        #endregion

        #region Eksport

        private string NazwaPliku(string ext)
        {
            var b = _def.Id + " " + _def.Nazwa;
            // Characters not allowed in file names become "_", so "A/B" turns into "A_B".
            foreach (var c in Path.GetInvalidFileNameChars()) b = b.Replace(c, '_');
            // The timestamp goes down to the minute, so two exports within one minute propose the
            // same name.
            return b + " " + DateTime.Now.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + ext;
        }

        private async void buttonExcel_Click(object sender, RoutedEventArgs e)
        {
            if (_wynik is null) return;
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = NazwaPliku(".xlsx") };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            // Taken into a local before awaiting, so a run that finishes during the write does not
            // change what is written.
            var w = _wynik;
            var tytul = _def.Id + " " + _def.Nazwa;
            var podtytul = (w.Okres != null ? "Okres " + w.Okres + " · " : "") + DateTime.Now.ToString("g", CultureInfo.CurrentCulture);
            // The file is written off the UI thread, and the status changes only after writing
            // succeeds.
            try { await Task.Run(() => EksportExcel.Zapisz(dlg.FileName, tytul, podtytul, w)); textBlockStatus.Text = "Zapisano: " + dlg.FileName; }
            catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), "Nie udało się zapisać pliku:\n" + ex.Message, "Eksport", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void buttonCsv_Click(object sender, RoutedEventArgs e)
        {
            if (_wynik is null) return;
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = NazwaPliku(".csv") };
            if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
            var w = _wynik;
            // Same pattern as the Excel export, without a title or subtitle.
            try { await Task.Run(() => EksportCsv.Zapisz(dlg.FileName, w)); textBlockStatus.Text = "Zapisano: " + dlg.FileName; }
            catch (Exception ex) { MessageBox.Show(Window.GetWindow(this), "Nie udało się zapisać pliku:\n" + ex.Message, "Eksport", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void buttonKopiuj_Click(object sender, RoutedEventArgs e)
        {
            if (_wynik is null) return;
            // Schowek retries while the clipboard is busy; the exception after its last attempt is
            // handled here.
            try { Schowek.Skopiuj(EksportCsv.DoSchowka(_wynik)); textBlockStatus.Text = "Skopiowano do schowka."; }
            catch (Exception ex)
            {
                Loguj("Schowek: " + ex, ERodzajInfo.Ostrzezenie);
                MessageBox.Show(Window.GetWindow(this), "Nie udało się skopiować do schowka (schowek jest zajęty przez inny program). Spróbuj ponownie za chwilę.\n\n" + ex.Message, "Schowek", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        #endregion

        #region Zapamiętane ustawienia i ulubione

        private void OdswiezPresety()
        {
            // The flag keeps a replaced list from firing the selection handler and applying a
            // preset.
            _ustawianie = true;
            comboPresety.ItemsSource = Profil.Raporty_Presety.Where(p => p.RaportId == _def.Id).ToList();
            _ustawianie = false;
        }

        private void comboPresety_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Picking a saved preset fills the panel with a clone of its parameters, reloads the
            // lists and runs the report.
            if (_ustawianie || comboPresety.SelectedItem is not PresetRaportu p || p.Parametry == null) return;
            textBoxNazwaPresetu.Text = p.Nazwa;
            UstawParametry(p.Parametry.Klon());
            WczytajListy(null);
            Wykonaj();
        }

        private void buttonZapiszPreset_Click(object sender, RoutedEventArgs e)
        {
            var nazwa = textBoxNazwaPresetu.Text.Trim();
            if (nazwa.Length == 0)
            {
                MessageBox.Show(Window.GetWindow(this), "Wpisz nazwę, pod którą zapamiętać ustawienia.", _def.Nazwa, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A preset with the same report and the exact same name is overwritten rather than
            // duplicated.
            var preset = Profil.Raporty_Presety.FirstOrDefault(p => p.RaportId == _def.Id && p.Nazwa == nazwa);
            if (preset == null)
                Profil.Raporty_Presety.Add(preset = new PresetRaportu { RaportId = _def.Id, Nazwa = nazwa });
            // The current panel state is saved, not the parameters of the last run.
            preset.Parametry = ZbierzParametry();
            if (!Zapisz()) return;
            OdswiezPresety();
            // Selecting the saved preset must not rerun the report, so the handler is suppressed.
            _ustawianie = true;
            comboPresety.SelectedItem = preset;
            _ustawianie = false;
        }

        private void checkUlubiony_Click(object sender, RoutedEventArgs e)
        {
            // Removing first and adding only when checked keeps the id in the list at most once.
            Profil.Raporty_Ulubione.Remove(_def.Id);
            if (checkUlubiony.IsChecked == true) Profil.Raporty_Ulubione.Add(_def.Id);
            Zapisz();
        }

        private bool Zapisz()
        {
            // Every change to the profile on this screen goes through here; false means the change
            // was not saved.
            try { UIManager.Zapisz(); return true; }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Nie udało się zapisać ustawień:\n" + ex.Message, "Ustawienia", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        #endregion
    }
}
