/*
 * Writes a report result into an .xlsx workbook with a title block, a styled header row, typed
 * data cells, a bold totals row and, when the result carries SQL, a second sheet holding the query
 * text. Rows are placed with a running row counter, so the header, data and totals positions shift
 * depending on whether a subtitle exists. Summed columns get SUBTOTAL formulas over the data
 * range, while the other summaries are fixed values from Sumy.Policz. The package is saved to a
 * ".tmp" file next to the target and then moved or replaced over it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using BI.Dane.Raporty;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace BI.Dane.Eksport;

/// <summary>Eksport wyniku raportu do .xlsx: nagłówek, format liczb, podsumowania, wiersz sum.</summary>
public static class EksportExcel
{
    /// <summary>Zapisuje (najpierw do pliku tymczasowego, atomowo) plik .xlsx.</summary>
    /// <param name="kolumny">Zestaw kolumn arkusza; opcjonalny, gdy arkusz ma mieć inny zestaw niż raport.</param>
    public static void Zapisz(string sciezka, string tytul, string podtytul, WynikRaportu wynik, IList<KolumnaWyniku>? kolumny = null)
    {
        if (wynik == null || wynik.Tabela == null) throw new ArgumentNullException(nameof(wynik));

        // Hidden columns and columns missing from the table are dropped, so list index i maps to
        // sheet column i + 1 and every lookup r[kol[i].Nazwa] finds a column.
        var kol = (kolumny ?? wynik.Kolumny).Where(k => !k.Ukryta && wynik.Tabela.Columns.Contains(k.Nazwa)).ToList();

        string tymczas = sciezka + ".tmp";
        using (var pk = new ExcelPackage())
        {
            var arkusz = pk.Workbook.Worksheets.Add("Raport");

            // nagłówek raportu
            int w = 1;
            arkusz.Cells[w, 1].Value = tytul;
            arkusz.Cells[w, 1].Style.Font.Bold = true;
            arkusz.Cells[w, 1].Style.Font.Size = 14;
            w++;
            if (!string.IsNullOrWhiteSpace(podtytul)) { arkusz.Cells[w, 1].Value = podtytul; w++; }
            // Leaves one blank row, so the header lands on row 4 with a subtitle and on row 3
            // without one.
            w += 1;

            int wNaglowek = w;
            for (int i = 0; i < kol.Count; i++)
            {
                var c = arkusz.Cells[wNaglowek, i + 1];
                c.Value = kol[i].Naglowek;
                c.Style.Font.Bold = true;
                c.Style.Fill.PatternType = ExcelFillStyle.Solid;
                c.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(232, 238, 244));
                c.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
            }

            int wDane = wNaglowek + 1;
            int w0 = wDane;
            foreach (DataRow r in wynik.Tabela.Rows)
            {
                for (int i = 0; i < kol.Count; i++)
                {
                    var v = r[kol[i].Nazwa];
                    var komorka = arkusz.Cells[wDane, i + 1];
                    // Null and DBNull leave the cell empty rather than zero, which also keeps them
                    // out of SUBTOTAL and averages.
                    if (v == null || v == DBNull.Value) continue;
                    switch (kol[i].Format)
                    {
                        case EFormat.Kwota:
                        case EFormat.Ilosc:
                        case EFormat.Procent:
                        case EFormat.Liczba:
                        case EFormat.Dni:
                            // Numeric formats are stored as doubles so Excel can sum and format
                            // them, and a value that cannot be converted throws here.
                            komorka.Value = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                            komorka.Style.Numberformat.Format = FormatLiczby(kol[i].Format);
                            break;
                        case EFormat.Data:
                            // The direct cast needs the column to hold DateTime, and any other
                            // type throws InvalidCastException.
                            komorka.Value = (DateTime)v;
                            komorka.Style.Numberformat.Format = "yyyy-mm-dd";
                            break;
                        case EFormat.DataCzas:
                            komorka.Value = (DateTime)v;
                            komorka.Style.Numberformat.Format = "yyyy-mm-dd hh:mm";
                            break;
                        default:
                            komorka.Value = Convert.ToString(v, CultureInfo.CurrentCulture);
                            break;
                    }
                }
                wDane++;
            }
            int wOstatniDane = wDane - 1;

            // With no data rows there is no totals row and no autofilter.
            if (wOstatniDane >= w0)
            {
                // wiersz sum
                arkusz.Cells[wDane, 1].Value = "Razem";
                arkusz.Cells[wDane, 1].Style.Font.Bold = true;
                var sumy = Sumy.Policz(wynik.Tabela, kol);
                for (int i = 0; i < kol.Count; i++)
                {
                    var k = kol[i];
                    var komorka = arkusz.Cells[wDane, i + 1];
                    komorka.Style.Font.Bold = true;
                    komorka.Style.Border.Top.Style = ExcelBorderStyle.Thin;
                    // Dimension, text and date columns get only the bold top border in the totals
                    // row.
                    if (k.Wymiar || k.Format == EFormat.Tekst || k.Format == EFormat.Data || k.Format == EFormat.DataCzas)
                        continue;
                    if (k.Sumowanie == ESumowanie.Suma)
                    {
                        string lit = ExcelCellAddress.GetColumnLetter(i + 1);
                        // For example, column C with data rows 4 to 10 gives SUBTOTAL(109,C4:C10).
                        komorka.Formula = $"SUBTOTAL(109,{lit}{w0}:{lit}{wOstatniDane})"; // 109 = SUMA, ignoruje ukryte przez filtr wiersze
                        komorka.Style.Numberformat.Format = FormatLiczby(k.Format);
                    }
                    else
                    {
                        // pozostałe podsumowania (średnia, max, min, przeliczane) jako wartości policzone przez Sumy
                        if (sumy.TryGetValue(k.Nazwa, out var wart) && wart != null)
                        {
                            // Max, Min, Srednia and Przelicz results are written as fixed numbers,
                            // so unlike Suma they do not follow rows hidden by the filter.
                            komorka.Value = (double)wart.Value;
                            komorka.Style.Numberformat.Format = FormatLiczby(k.Format);
                        }
                    }
                }
                // The filter covers the header and data rows but not the totals row, so filtering
                // never hides the totals.
                arkusz.Cells[wNaglowek, 1, wOstatniDane, kol.Count].AutoFilter = true;
            }
            // Freezes every row above the first data row, which keeps the title and header visible
            // while scrolling.
            arkusz.View.FreezePanes(w0, 1);

            // When there are no data rows the range falls back to the header row alone, and any
            // AutoFit failure is ignored. Column widths are kept between 8 and 60.
            try { arkusz.Cells[wNaglowek, 1, Math.Max(wOstatniDane, wNaglowek), kol.Count].AutoFitColumns(8, 60); } catch { }

            // SQL — arkusz techniczny (audyt: „skąd ta liczba”)
            if (!string.IsNullOrEmpty(wynik.Sql))
            {
                var sq = pk.Workbook.Worksheets.Add("Zapytanie");
                sq.Cells[1, 1].Value = "Zapytanie SQL (tylko odczyt), którym policzono raport:";
                sq.Cells[2, 1].Value = wynik.Sql;
                sq.Cells[2, 1].Style.WrapText = true;
                sq.Column(1).Width = 150;
            }

            // Saving to the temporary path first means a failed save leaves any existing file at
            // sciezka untouched.
            pk.SaveAs(new FileInfo(tymczas));
        }

        // File.Replace swaps the temporary file over an existing target. File.Move covers the
        // first write, because Move throws when the destination already exists.
        if (File.Exists(sciezka)) File.Replace(tymczas, sciezka, null);
        else File.Move(tymczas, sciezka);
    }

    /// <summary>
    /// Liczba and any unlisted format fall back to "#,##0", which has no decimal places.
    /// </summary>
    private static string FormatLiczby(EFormat f) => f switch
    {
        EFormat.Kwota => "#,##0.00",
        EFormat.Ilosc => "#,##0.###",
        EFormat.Procent => "0.0",
        EFormat.Dni => "0",
        _ => "#,##0",
    };
}
