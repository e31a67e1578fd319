/*
 * Turns a CollectionViewGroup into header text made of the group key, the row count and the
 * numeric totals over every row in the group, including rows in nested subgroups. Kolumny and
 * Tabela must be set for totals to appear; without them only the key and count are shown. The
 * totals come from Siatka.TekstSum, so they use the same formatting as the grid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using BI.Dane.Raporty;

namespace AnalizyBI.Raporty
{
    /// <summary>
    /// Nagłówek grupy na siatce raportu: wartość grupy + liczba wierszy + sumy liczbowe z wierszy grupy.
    /// Operuje na nazwach kolumn wyniku.
    /// </summary>
    public class SumaGrupyConverter : IValueConverter
    {
        public IList<KolumnaWyniku> Kolumny { get; set; }
        public DataTable Tabela { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            CollectionViewGroup g = value as CollectionViewGroup;
            if (g is null) return "";
            // A null or DBNull group key shows as "(brak)".
            string klucz = g.Name is null || g.Name == DBNull.Value ? "(brak)" : System.Convert.ToString(g.Name, culture);
            string sumy = "";
            // Any exception while totalling is swallowed, and the header still shows the key and
            // count.
            try
            {
                if (Kolumny != null && Tabela != null)
                {
                    // Rows reach this point as DataRowView because the view wraps a DataView; the
                    // underlying DataRow is taken for summing.
                    List<DataRow> wiersze = Rozwin(g).OfType<DataRowView>().Select(r => r.Row).ToList();
                    sumy = Siatka.TekstSum(Tabela, Kolumny, wiersze, 6);
                }
            }
            catch { }
            // For example, key "North" with 1234 rows gives "North   (1,234)   —   " followed by
            // the totals text.
            return klucz + "   (" + g.ItemCount.ToString("N0", culture) + ")" + (sumy.Length > 0 ? "   —   " + sumy : "");
        }

        /// <summary>Zwija grupy zagnieżdżone do płaskiej sekwencji wierszy (DataRowView) — suma liczy sumy wszystkich.</summary>
        private static IEnumerable<object> Rozwin(CollectionViewGroup g)
        {
            // Recurses once per nesting level, returning leaf rows in view order.
            foreach (object o in g.Items)
            {
                if (o is CollectionViewGroup sub)
                {
                    foreach (object x in Rozwin(sub)) yield return x;
                }
                else yield return o;
            }
        }

        /// <summary>
        /// One-way converter, so converting back is not supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
