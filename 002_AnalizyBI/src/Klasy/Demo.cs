using System;
using System.Data;
using System.Linq;
using AnalizyBI.Raporty;
using BI.Dane;
using BI.Dane.Raporty;

namespace AnalizyBI.Klasy
{
    /// <summary>
    /// Ograniczenia wersji demo: wartości i szczegóły tylko dla pierwszych trzech wierszy wyniku.
    /// </summary>
    public static class Demo
    {
        public const int Wiersze = 3;

        /// <summary>Demo bez licencji albo raport All Inclusive bez tego pakietu.</summary>
        public static bool AktywneDla(DefinicjaRaportu def) =>
            UstawieniaGlobalne.Demo || (def.WymagaAllInclusive && !UstawieniaGlobalne.AllInclusive);

        public static string Powod(DefinicjaRaportu def) =>
            UstawieniaGlobalne.Demo ? "Wersja demo: " + UstawieniaGlobalne.OpisPowoduDemo().TrimEnd('.')
                : "Raport " + def.Id + " należy do pakietu All Inclusive, który nie jest aktywny";

        /// <summary>
        /// Czyści wartości liczbowe (miary) od czwartego wiersza w kolejności wczytania i dopisuje
        /// ostrzeżenie; wiersze i wymiary zostają, więc widać, co raport pokazuje.
        /// </summary>
        public static void Zastosuj(WynikRaportu w, DefinicjaRaportu def)
        {
            if (!AktywneDla(def) || w.Tabela.Rows.Count <= Wiersze)
                return;
            var miary = w.Kolumny
                .Where(k => !k.Wymiar && !k.Ukryta && Siatka.Liczbowy(k.Format) && w.Tabela.Columns.Contains(k.Nazwa))
                .Select(k => w.Tabela.Columns[k.Nazwa])
                .Where(c => string.IsNullOrEmpty(c.Expression))
                .ToList();
            foreach (DataColumn c in miary)
                c.ReadOnly = false;
            for (int i = Wiersze; i < w.Tabela.Rows.Count; i++)
                foreach (DataColumn c in miary)
                    w.Tabela.Rows[i][c] = DBNull.Value;
            w.Ostrzezenia.Add(Powod(def) + " — wartości są pokazane dla pierwszych trzech wierszy.");
        }
    }
}
