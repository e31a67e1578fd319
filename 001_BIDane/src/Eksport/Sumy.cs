using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using BI.Dane.Raporty;

namespace BI.Dane.Eksport;

/// <summary>Sumy kolumn wynikowych — to samo liczy wiersz „Razem” siatki i eksportu, więc powinny
/// się zgadzać.</summary>
public static class Sumy
{
    /// <param name="wiersze">Wiersze do zsumowania. Domyślnie całe <paramref name="t"/>; siatka podaje
    /// wiersze po filtrze i sortowaniu, żeby wiersz „Razem" dotyczył widocznego zestawu.</param>
    public static Dictionary<string, decimal?> Policz(DataTable t, IList<KolumnaWyniku> kolumny, IEnumerable<DataRow>? wiersze = null)
    {
        // Materialised once because the row sequence is enumerated again for each column.
        var listaWierszy = (wiersze ?? t.Rows.Cast<DataRow>()).ToList();
        var wyniki = new Dictionary<string, decimal?>();
        var sumyKol = new Dictionary<string, decimal>();

        foreach (var k in kolumny)
        {
            // Skips the same column kinds as the export totals row, so both totals rows agree on
            // which columns are empty.
            if (!t.Columns.Contains(k.Nazwa) || k.Wymiar || k.Format == EFormat.Tekst || k.Format == EFormat.Data || k.Format == EFormat.DataCzas) continue;
            // Przelicz and Brak columns get no aggregate here; Przelicz is handled in the second
            // pass.
            if (k.Sumowanie != ESumowanie.Suma && k.Sumowanie != ESumowanie.Max && k.Sumowanie != ESumowanie.Min && k.Sumowanie != ESumowanie.Srednia) continue;
            decimal suma = 0, mx = 0, mn = 0; int n = 0;
            bool init = false;
            foreach (var r in listaWierszy)
            {
                var v = r[k.Nazwa];
                if (v == null || v == DBNull.Value) continue;
                decimal d;
                // Values that do not convert to decimal are skipped and counted neither in the sum
                // nor in the average's n.
                try { d = Convert.ToDecimal(v, CultureInfo.InvariantCulture); } catch { continue; }
                suma += d; n++;
                if (!init) { mx = mn = d; init = true; }
                else { if (d > mx) mx = d; if (d < mn) mn = d; }
            }
            // Kept for every aggregated column so ratio columns can reuse it as numerator or
            // denominator.
            sumyKol[k.Nazwa] = suma;
            switch (k.Sumowanie)
            {
                case ESumowanie.Suma: wyniki[k.Nazwa] = suma; break;
                // With no usable values Max, Min and Srednia give null rather than zero, while
                // Suma gives 0.
                case ESumowanie.Max: wyniki[k.Nazwa] = init ? mx : (decimal?)null; break;
                case ESumowanie.Min: wyniki[k.Nazwa] = init ? mn : (decimal?)null; break;
                case ESumowanie.Srednia: wyniki[k.Nazwa] = n > 0 ? suma / n : (decimal?)null; break;
            }
        }
        // wyliczane z innych sum: udział% i marża% (suma licznika do sumy mianownika, a nie „Razem" kolumny dla całości — wtedy udział wyniósłby 100%)
        foreach (var k in kolumny.Where(x => x.Sumowanie == ESumowanie.Przelicz))
        {
            // A ratio is null when its numerator or denominator is a column explicitly marked
            // Brak.
            if (new[] { k.LicznikId, k.MianownikId }.Any(id => id != null && kolumny.Any(x => x.Nazwa == id && x.Sumowanie == ESumowanie.Brak)))
            { wyniki[k.Nazwa] = null; continue; } // licznik lub mianownik bez sumowania – bez sensownego „Razem"
            foreach (var id in new[] { k.LicznikId, k.MianownikId })
                if (id != null && !sumyKol.ContainsKey(id) && t.Columns.Contains(id))
                {
                    // Numerator or denominator columns not aggregated above are summed here over
                    // the same rows.
                    decimal suma = 0;
                    foreach (var r in listaWierszy) { var v = r[id]; if (v != null && v != DBNull.Value) try { suma += Convert.ToDecimal(v, CultureInfo.InvariantCulture); } catch { } }
                    sumyKol[id] = suma;
                }
            // Ratio of sums: numerator 30 and denominator 200 give 15 for a Procent column; a zero
            // or missing denominator gives null.
            if (k.LicznikId != null && k.MianownikId != null && sumyKol.TryGetValue(k.LicznikId, out var licznik)
                && sumyKol.TryGetValue(k.MianownikId, out var mianownik) && mianownik != 0)
                wyniki[k.Nazwa] = k.Format == EFormat.Procent ? licznik / mianownik * 100 : licznik / mianownik;
            else wyniki[k.Nazwa] = null;
        }
        // Columns that are skipped have no key at all; callers must use TryGetValue.
        return wyniki;
    }
}
