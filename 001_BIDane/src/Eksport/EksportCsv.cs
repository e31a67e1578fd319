using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BI.Dane.Raporty;

namespace BI.Dane.Eksport;

/// <summary>
/// Eksport wyniku raportu: CSV (UTF-8 z BOM, separator `;` — kompatybilny
/// z polskim Excelem, który ignoruje UTF-8 bez BOM) i kopiowanie do schowka
/// (TAB — wkleja się wprost do komórek). Liczby wg bieżącej kultury,
/// daty w formacie `yyyy-MM-dd`.
/// </summary>
public static class EksportCsv
{
    /// <summary>Zapisuje wynik do pliku CSV (separator `;`, nagłówki z etykiet kolumn).</summary>
    public static void Zapisz(string sciezka, WynikRaportu wynik, IList<KolumnaWyniku>? kolumny = null)
    {
        // The current culture sets the decimal separator; the ';' delimiter avoids clashing with
        // the comma that Polish culture uses for decimals.
        string csv = Zbuduj(wynik, kolumny, ";", CultureInfo.CurrentCulture);
        // Atomowo: .tmp + Replace — ponowny zapis nie może zostawić uciętego CSV.
        string tmp = sciezka + ".tmp";
        File.WriteAllText(tmp, csv, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        // File.Replace needs the target to exist, so a first save uses Move. Move throws if the
        // file appeared in between.
        if (File.Exists(sciezka)) File.Replace(tmp, sciezka, null);
        else File.Move(tmp, sciezka);
    }

    /// <summary>Tekst do schowka (TAB-separowany, liczby wg bieżącej kultury).</summary>
    public static string DoSchowka(WynikRaportu wynik, IList<KolumnaWyniku>? kolumny = null)
        => Zbuduj(wynik, kolumny, "\t", CultureInfo.CurrentCulture);

    private static string Zbuduj(WynikRaportu wynik, IList<KolumnaWyniku>? kolumny, string sep, CultureInfo kultura)
    {
        // Hidden columns, and columns absent from the data table, are dropped so the header and
        // every row keep the same count of fields.
        var cols = (kolumny ?? wynik.Kolumny).Where(k => !k.Ukryta && wynik.Tabela.Columns.Contains(k.Nazwa)).ToList();
        var sb = new StringBuilder();
        sb.AppendLine(string.Join(sep, cols.Select(k => Pole(k.Naglowek, sep))));
        foreach (DataRow r in wynik.Tabela.Rows)
        {
            var pola = new List<string>();
            foreach (var k in cols)
            {
                object v = r[k.Nazwa];
                // NULL gives an empty field, not "0", so a missing value stays separate from a
                // zero.
                if (v is null || v == DBNull.Value) { pola.Add(""); continue; }
                switch (k.Format)
                {
                    case EFormat.Kwota:
                        // Numeric and date formats never contain the separator or a leading
                        // formula character, so they skip Pole. A negative number still keeps its
                        // leading '-'.
                        pola.Add(Convert.ToDecimal(v, CultureInfo.InvariantCulture).ToString("0.00", kultura));
                        break;
                    case EFormat.Procent:
                        pola.Add(Convert.ToDecimal(v, CultureInfo.InvariantCulture).ToString("0.0", kultura));
                        break;
                    case EFormat.Ilosc:
                        pola.Add(Convert.ToDecimal(v, CultureInfo.InvariantCulture).ToString("0.###", kultura));
                        break;
                    case EFormat.Liczba:
                    case EFormat.Dni:
                        pola.Add(Convert.ToDecimal(v, CultureInfo.InvariantCulture).ToString("0", kultura));
                        break;
                    case EFormat.Data:
                        pola.Add(((DateTime)v).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                        break;
                    case EFormat.DataCzas:
                        pola.Add(((DateTime)v).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                        break;
                    default:
                        // Only text values and headers pass through Pole for escaping.
                        pola.Add(Pole(Convert.ToString(v, kultura) ?? "", sep));
                        break;
                }
            }
            sb.AppendLine(string.Join(sep, pola));
        }
        return sb.ToString();
    }

    private static string Pole(string s, string sep)
    {
        if (s is null) return "";
        // Ochrona przed formula injection (CWE-1236): nazwy skrócone i opisy towarów
        // z kartoteki nexo są wpisywane przez handlowców — komórka mogłaby zacząć się
        // od =HYPERLINK(...)/=cmd|… i wykonać się po otwarciu CSV w Excelu/LibreOffice.
        // Wiodący TAB/CR (uwagi dokumentów, opisy) otwiera tę samą ścieżkę po Trim.
        if (s is { Length: > 0 } && (s[0] is '=' or '+' or '-' or '@' or '\t' or '\r'))
            s = "'" + s;
        // Any field holding the separator, a quote or a line break is wrapped in quotes with inner
        // quotes doubled (a"b becomes "a""b"). The check runs after the apostrophe prefix, so the
        // prefix ends up inside the quotes.
        if (s.Contains(sep) || s.Contains('"') || s.Contains('\n') || s.Contains('\r'))
            s = "\"" + s.Replace("\"", "\"\"") + "\"";
        return s;
    }
}
