/*
 * Prepares a WPF DataGrid to show a report result. It maps each report format to a .NET composite
 * format string, builds text columns bound by column name to the result's DataTable, creates a row
 * view that can be grouped by the leading dimension columns, sorts on column clicks and builds a
 * text of numeric totals. Format and Liczbowy drive both the column bindings and the totals text,
 * so cells and sums are formatted the same way under the current culture. Sortuj works on whatever
 * view is the grid's ItemsSource.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BI.Dane;
using BI.Dane.Raporty;

namespace AnalizyBI.Raporty
{
    /// <summary>
    /// Wspólna obsługa siatki wyników (DataGrid) — budowa kolumn wg specyfikacji raportu, opisy
    /// nagłówków podpowiedzią, sortowanie, wyrównanie liczb do prawej, grupowanie
    /// wierszy z sumami.
    /// </summary>
    public static class Siatka
    {
        /// <summary>
        /// Returns a composite string with a {0} placeholder, usable both as Binding.StringFormat
        /// and in string.Format. For example, Kwota turns 1234.5 into "1,234.50" under en-US, and
        /// Ilosc shows up to three decimals without trailing zeros, so 2.5 gives "2.5". Tekst and
        /// any unlisted value give null, which means no formatting.
        /// </summary>
        public static string Format(EFormat f)
        {
            switch (f)
            {
                case EFormat.Kwota: return "{0:N2}";
                case EFormat.Ilosc: return "{0:#,##0.###}";
                case EFormat.Procent: return "{0:N1} %";
                case EFormat.Liczba: return "{0:N0}";
                case EFormat.Dni: return "{0:N0}";
                case EFormat.Data: return "{0:yyyy-MM-dd}";
                case EFormat.DataCzas: return "{0:yyyy-MM-dd HH:mm}";
                default: return null;   // Tekst — bez formatu
            }
        }

        /// <summary>
        /// Only these five formats count as numeric, so dates and text get no right alignment and
        /// take no part in totals.
        /// </summary>
        public static bool Liczbowy(EFormat f)
        {
            return f == EFormat.Kwota || f == EFormat.Ilosc || f == EFormat.Procent || f == EFormat.Liczba || f == EFormat.Dni;
        }

        /// <summary>Wartość komórki w <b>formie wyświetlanej</b> wg kolumny (format raportu + kultura) — spójnie z
        /// siatką i jej sumami.</summary>
        public static string Sformatuj(object v, EFormat f)
        {
            // Both null and DBNull give empty text, so missing database values show as blank.
            if (v == null || v == DBNull.Value) return "";
            string fmt = Format(f);
            if (fmt == null) return Convert.ToString(v, CultureInfo.CurrentCulture);
            // If formatting throws, the value falls back to a plain culture-aware conversion
            // instead of failing.
            try { return string.Format(CultureInfo.CurrentCulture, fmt, v); }
            catch { return Convert.ToString(v, CultureInfo.CurrentCulture); }
        }

        public static string Sformatuj(decimal? v, EFormat f)
        {
            // A missing total shows as a dash, unlike the empty string used for a null cell.
            return v.HasValue ? Sformatuj((object)v.Value, f) : "—";
        }

        /// <summary>Buduje kolumny wg listy z raportu (ukryte pomija; opisy → ⓘ z podpowiedzią).</summary>
        public static void ZbudujKolumny(DataGrid grid, WynikRaportu wynik, Style stylLiczba, Style stylNaglowekLiczba = null)
        {
            // Existing columns are cleared first, so a repeat call replaces the columns rather
            // than appending. A null result leaves the grid with no columns.
            grid.Columns.Clear();
            if (wynik == null) return;
            foreach (KolumnaWyniku k in wynik.Kolumny)
            {
                // Hidden columns are skipped, as are columns named in the spec but absent from the
                // table, so no column is bound to missing data.
                if (k.Ukryta || !wynik.Tabela.Columns.Contains(k.Nazwa)) continue;
                // The "[Nazwa]" path goes through the DataRowView indexer. SortMemberPath holds
                // the bare name that Sortuj sorts on.
                DataGridTextColumn col = new DataGridTextColumn
                {
                    Header = k.Naglowek,
                    Binding = new Binding("[" + k.Nazwa + "]") { StringFormat = Format(k.Format), ConverterCulture = CultureInfo.CurrentCulture },
                    SortMemberPath = k.Nazwa,
                    MinWidth = 60
                };
                if (Liczbowy(k.Format))
                {
                    col.ElementStyle = stylLiczba;
                    if (stylNaglowekLiczba != null) col.HeaderStyle = stylNaglowekLiczba;
                }
                if (!string.IsNullOrEmpty(k.Opis))
                {
                    // When a description exists, the header becomes a TextBlock with ⓘ whose
                    // tooltip stays visible for 30000 ms.
                    TextBlock th = new TextBlock { Text = k.Naglowek + " ⓘ", ToolTip = k.Opis };
                    ToolTipService.SetShowDuration(th, 30000);
                    col.Header = th;
                }
                grid.Columns.Add(col);
            }
        }

        /// <summary>Widok wierszy z grupowaniem po prowadzących wymiarach (gdy <paramref name="grupuj"/>).</summary>
        public static ICollectionView ZbudujWidok(WynikRaportu wynik, bool grupuj, bool rejestr)
        {
            // Each call wraps the table in a new DataView.
            ICollectionView view = CollectionViewSource.GetDefaultView(new DataView(wynik.Tabela));
            view.GroupDescriptions.Clear();
            // A register groups by every dimension column, while other reports leave the last one
            // ungrouped. With 3 dimensions that is 3 versus 2 levels, and Math.Max keeps n at 0
            // when there are none.
            int n = rejestr ? wynik.KolumnyWymiarow.Count : Math.Max(0, wynik.KolumnyWymiarow.Count - 1);
            if (grupuj)
                for (int i = 0; i < n; i++)
                    view.GroupDescriptions.Add(new PropertyGroupDescription("[" + wynik.KolumnyWymiarow[i].Nazwa + "]"));
            return view;
        }

        /// <summary>Sortowanie kolumny siatki po jej ścieżce sortowania — kolejne kliknięcia przełączają kierunek
        /// (rosnąco/malejąco). Błąd sortowania czyści sortowanie i trafia do logu.</summary>
        public static void Sortuj(DataGrid grid, DataGridSortingEventArgs e, System.Action<string> loguj)
        {
            // Marking the event handled stops the DataGrid's built-in sorting, so only the sorting
            // below applies.
            e.Handled = true;
            DataGridColumn kol = e.Column;
            string member = kol.SortMemberPath;
            if (string.IsNullOrEmpty(member)) return;

            // Any direction other than Ascending, including none, gives Ascending. The first click
            // therefore sorts ascending, and later clicks alternate.
            ListSortDirection kier = kol.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            ICollectionView widok = grid.ItemsSource as ICollectionView ?? CollectionViewSource.GetDefaultView(grid.ItemsSource);
            if (widok is null) return;
            try
            {
                // DeferRefresh makes the clear and the add cause a single refresh.
                using (widok.DeferRefresh())
                {
                    widok.SortDescriptions.Clear();
                    widok.SortDescriptions.Add(new SortDescription(member, kier));
                }
                // Resets the arrows on all columns so only the clicked column shows one.
                foreach (DataGridColumn c in grid.Columns) c.SortDirection = null;
                kol.SortDirection = kier;
            }
            catch (System.Exception ex)
            {
                // The cleanup is itself guarded. Column arrows keep their previous state, and the
                // message goes to loguj only if one was given.
                try { widok.SortDescriptions.Clear(); } catch { }
                loguj?.Invoke("Sortowanie po kolumnie „" + member + "” nieudane: " + ex.Message);
            }
        }

        /// <summary>Tekst sum liczbowych (do stopki wiersza / bez grupowania) — fragmenty „Naglowek wartość".</summary>
        public static string TekstSum(DataTable t, IList<KolumnaWyniku> kolumny, IEnumerable<DataRow> wiersze, int maks = 6)
        {
            // Totals are computed over the given rows only and keyed by column name.
            var sumy = BI.Dane.Eksport.Sumy.Policz(t, kolumny, wiersze);
            List<string> fr = new List<string>();
            foreach (KolumnaWyniku k in kolumny)
            {
                // Only visible, non-dimension, summed numeric columns that have an entry in the
                // totals contribute.
                if (k.Ukryta || k.Wymiar) continue;
                if (k.Sumowanie == ESumowanie.Brak) continue;   // kolumny bez sum
                decimal? v;
                if (Liczbowy(k.Format) && sumy.TryGetValue(k.Nazwa, out v))
                {
                    fr.Add(k.Naglowek + " " + Sformatuj(v, k.Format));
                    // Stops at maks fragments. With maks 6 and 8 eligible columns, the first 6 in
                    // spec order are shown.
                    if (fr.Count >= maks) break;
                }
            }
            return string.Join("  ·  ", fr);
        }
    }
}
