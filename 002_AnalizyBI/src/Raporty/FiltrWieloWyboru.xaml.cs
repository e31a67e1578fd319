using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BI.Dane.Raporty;

namespace AnalizyBI.Raporty;

/// <summary>
/// Pole filtra wielokrotnego wyboru: etykieta z podsumowaniem wyboru, a po rozwinięciu — pole
/// szukania (po nazwie) i lista z CheckBoxami. `Zmieniono` wystrzeliwuje przy zamknięciu listy,
/// jeśli na niej coś zmieniono.
/// </summary>
public partial class FiltrWieloWyboru : UserControl
{
    /// <summary>
    /// Set only through the Laduje property, which also updates the loading panel and the summary.
    /// </summary>
    private bool _laduje;
    private const string BrakPozycji = "Brak pozycji";

    /// <summary>Identyfikator filtra.</summary>
    public string FiltrId { get; set; }

    /// <summary>Zaznaczenie zmienione przez użytkownika (po zamknięciu listy).</summary>
    public event EventHandler? Zmieniono;

    public FiltrWieloWyboru()
    {
        InitializeComponent();
        lista.ItemsSource = _pozycje;
        // Snapshot the selection on open so the close handler can tell whether anything actually
        // changed. Clearing the search text also clears the view filter through TextChanged.
        popup.Opened += (_, _) =>
        {
            _wybraneNaOtwarciu = new HashSet<string>(Wybrane);
            textBoxSzukaj.Text = "";
            textBoxSzukaj.Focus();
        };
        popup.Closed += (_, _) =>
        {
            // Remember the checked keys as the requested selection, so a later UstawPozycje
            // without explicit keys restores them; an empty list keeps the requested keys.
            _zadane = Wybrane;
            // Set comparison ignores order and duplicates, so re-ticking the same items does not
            // raise Zmieniono.
            if (!_wybraneNaOtwarciu.SetEquals(Wybrane)) Zmieniono?.Invoke(this, EventArgs.Empty);
        };
    }

    public string Nazwa
    {
        get => textBlockNazwa.Text;
        set => textBlockNazwa.Text = value;
    }

    public bool Laduje
    {
        get => _laduje;
        set
        {
            _laduje = value;
            panelLadowanie.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            // While loading, "Brak pozycji" would be misleading for a list that is still being
            // fetched.
            if (value) textBlockPusto.Visibility = Visibility.Collapsed;
            OdswiezPodsumowanie();
        }
    }

    /// <summary>Słownik nie dał się załadować — lista zostaje pusta, a w jej miejscu widać komunikat.</summary>
    public void PokazBlad(string tekst)
    {
        Laduje = false;
        // Null keys keep the previously requested selection, so it survives a failed load. The
        // message must be set after this call, because UstawPozycje resets the text to
        // BrakPozycji.
        UstawPozycje(null, null);
        textBlockPusto.Text = tekst;
        textBlockPusto.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Załadowany słownik. Gdy podano wybrane klucze, zostają zapamiętane (zadane); pozycje,
    /// których klucze są wśród zadanych, są zaznaczane.
    /// </summary>
    public void UstawPozycje(IEnumerable<PozycjaSlownika>? pozycje, IEnumerable<string>? wybrane)
    {
        // A null wybrane keeps the earlier requested keys, e.g. after PokazBlad or on a reload.
        if (wybrane != null) _zadane = wybrane.ToList();
        var wybraneSet = new HashSet<string>(_zadane);
        _pozycje.Clear();
        foreach (var p in pozycje ?? [])
            _pozycje.Add(new Pozycja { Klucz = p.Klucz, Nazwa = p.Nazwa, Zaznaczona = wybraneSet.Contains(p.Klucz) });
        // Restores the default text, which PokazBlad may have replaced with an error message.
        textBlockPusto.Text = BrakPozycji;  // pusta lista = „Brak pozycji"
        textBlockPusto.Visibility = _pozycje.Count == 0 && !_laduje ? Visibility.Visible : Visibility.Collapsed;
        OdswiezPodsumowanie();
    }

    /// <summary>Nazwy zaznaczonych pozycji.</summary>
    public List<string> WybraneNazwy =>
        _pozycje.Where(p => p.Zaznaczona).Select(p => p.Nazwa).ToList();

    /// <summary>
    /// Zaznaczone klucze. Gdy lista ma załadowane pozycje — to, co zaznaczone; inaczej zapamiętane
    /// zadane klucze.
    /// </summary>
    public List<string> Wybrane
    {
        // With no items loaded, this returns a copy of the requested keys, so callers see the
        // intended selection before the dictionary arrives.
        get => _pozycje.Count > 0
            ? _pozycje.Where(p => p.Zaznaczona).Select(p => p.Klucz).ToList()
            : [.. _zadane];
        set
        {
            // Null is treated as an empty selection; keys with no matching item are kept for a
            // later load.
            _zadane = (value ?? []).ToList();
            var zaznaczone = new HashSet<string>(_zadane);
            foreach (var p in _pozycje) p.Zaznaczona = zaznaczone.Contains(p.Klucz);
            OdswiezPodsumowanie();
        }
    }

    private readonly ObservableCollection<Pozycja> _pozycje = [];
    private HashSet<string> _wybraneNaOtwarciu = [];
    private List<string> _zadane = [];

    private void OdswiezPodsumowanie()
    {
        var wybrane = _pozycje.Where(p => p.Zaznaczona).ToList();
        // Branch order matters. With exactly one item checked, its name wins over "(wszystkie
        // zaznaczone)", even when the list has only that one item.
        if (_laduje && _pozycje.Count == 0)
            textBlockWybor.Text = _zadane.Count > 0 ? $"{_zadane.Count} wybrane (wczytywanie…)" : "wczytywanie…";
        else if (wybrane.Count == 0)
            textBlockWybor.Text = "(wszystkie)";
        else if (wybrane.Count == 1)
            textBlockWybor.Text = wybrane[0].Nazwa;
        else if (wybrane.Count == _pozycje.Count)
            textBlockWybor.Text = "(wszystkie zaznaczone)";
        else
            textBlockWybor.Text = $"{wybrane.Count} wybrane";
        // The tooltip lists at most 30 names, e.g. 45 checked items show the first 30.
        toggle.ToolTip = wybrane.Count == 0 ? null : string.Join("\n", wybrane.Select(p => p.Nazwa).Take(30));
    }

    private void pozycja_Zmiana(object sender, RoutedEventArgs e) => OdswiezPodsumowanie();

    private void textBoxSzukaj_TextChanged(object sender, TextChangedEventArgs e)
    {
        var q = textBoxSzukaj.Text.Trim();
        // A null filter shows every item. Matching is a case-insensitive substring search in the
        // current culture.
        CollectionViewSource.GetDefaultView(_pozycje).Filter = string.IsNullOrEmpty(q)
            ? null
            : o => ((Pozycja)o).Nazwa.Contains(q, StringComparison.CurrentCultureIgnoreCase);
    }

    private void buttonWszystkie_Click(object sender, RoutedEventArgs e)
    {
        // Only items that pass the current search filter are checked. "Żadne" below clears every
        // item, including hidden ones.
        foreach (var p in CollectionViewSource.GetDefaultView(_pozycje).Cast<Pozycja>())
            p.Zaznaczona = true;
        OdswiezPodsumowanie();
    }

    private void buttonZadne_Click(object sender, RoutedEventArgs e)
    {
        foreach (var p in _pozycje) p.Zaznaczona = false;
        OdswiezPodsumowanie();
    }

    private void buttonOk_Click(object sender, RoutedEventArgs e) => popup.IsOpen = false;

    /// <summary>Pozycja listy z kluczem, nazwą i zaznaczeniem.</summary>
    public class Pozycja : INotifyPropertyChanged
    {
        public string Klucz { get; set; }
        public string Nazwa { get; set; }
        private bool _zaznaczona;
        public bool Zaznaczona
        {
            get => _zaznaczona;
            // Raises the notification only on a real change, so bulk updates don't notify
            // unchanged items.
            set { if (_zaznaczona != value) { _zaznaczona = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Zaznaczona))); } }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
