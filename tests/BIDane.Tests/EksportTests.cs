/*
 * Checks CSV, clipboard and Excel export of one hand-built report result under pl-PL culture.
 * xUnit builds a new instance for every test, so each test gets its own temporary directory and a
 * culture switch, and Dispose undoes both. The sample rows cover formula-like text, separators and
 * quotes inside text, DBNull values, a hidden column and three ways of totalling.
 */
using System.Data;
using System.Globalization;
using System.Text;
using BI.Dane.Eksport;
using BI.Dane.Raporty;
using OfficeOpenXml;

namespace BIDane.Tests;

public class EksportTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the culture as it was
    /// before the switch to pl-PL.
    /// </summary>
    private readonly CultureInfo _kultura = CultureInfo.CurrentCulture;
    private readonly string _katalog = Directory.CreateTempSubdirectory("bi-eksport").FullName;

    /// <summary>
    /// pl-PL supplies the decimal comma that every expected number depends on, for example 1234,50.
    /// </summary>
    public EksportTests() => CultureInfo.CurrentCulture = new CultureInfo("pl-PL");

    public void Dispose()
    {
        CultureInfo.CurrentCulture = _kultura;
        Directory.Delete(_katalog, true);
    }

    /// <summary>Tekst, kwoty, procent (przeliczany), ilość (średnia), data, kolumna ukryta i NULL-e.</summary>
    private static WynikRaportu Wynik()
    {
        var t = new DataTable();
        t.Columns.Add("nazwa", typeof(string));
        foreach (var c in new[] { "netto", "marza", "marza_proc", "ilosc" }) t.Columns.Add(c, typeof(decimal));
        t.Columns.Add("data", typeof(DateTime));
        t.Columns.Add("id", typeof(int));
        // The leading '=' is there to test formula protection. The CSV and clipboard text gain an
        // apostrophe in front, while the Excel cell A5 keeps the text unchanged.
        t.Rows.Add("=SUMA(A1)", 1234.5m, 123.45m, 10m, 2.5m, new DateTime(2026, 1, 5), 1);
        t.Rows.Add("Alfa; Beta", -200m, -30m, 15m, 1.125m, DBNull.Value, 2);
        t.Rows.Add("Sklep \"Gama\"", 65.5m, DBNull.Value, DBNull.Value, 3m, new DateTime(2026, 2, 28), 3);
        return new WynikRaportu
        {
            Tabela = t,
            Sql = "SELECT 1",
            Kolumny =
            {
                new KolumnaWyniku { Nazwa = "nazwa", Naglowek = "Kontrahent", Format = EFormat.Tekst, Wymiar = true },
                new KolumnaWyniku { Nazwa = "netto", Naglowek = "Netto", Format = EFormat.Kwota },
                new KolumnaWyniku { Nazwa = "marza", Naglowek = "Marża", Format = EFormat.Kwota },
                new KolumnaWyniku { Nazwa = "marza_proc", Naglowek = "Marża %", Format = EFormat.Procent,
                    Sumowanie = ESumowanie.Przelicz, LicznikId = "marza", MianownikId = "netto" },
                new KolumnaWyniku { Nazwa = "ilosc", Naglowek = "Ilość", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Srednia },
                new KolumnaWyniku { Nazwa = "data", Naglowek = "Data", Format = EFormat.Data },
                new KolumnaWyniku { Nazwa = "id", Naglowek = "Id", Format = EFormat.Liczba, Ukryta = true },
            },
        };
    }

    [Fact]
    public void Csv_i_schowek_BezUkrytych_LiczbyWgKultury_OchronaFormul_Cudzyslowy()
    {
        string sciezka = Path.Combine(_katalog, "raport.csv");
        File.WriteAllText(sciezka, "stary");
        // The export writes over an existing file; the check further down requires that no ".tmp"
        // file is left next to it.
        EksportCsv.Zapisz(sciezka, Wynik());

        var bajty = File.ReadAllBytes(sciezka);
        // The CSV must start with the UTF-8 byte order mark; the rest of the bytes are decoded
        // without it.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bajty.Take(3));
        // The separator is ';' and the hidden id column is left out. Kwota gets two decimals,
        // Procent one, and Ilosc up to three with trailing zeros dropped (2,5, 1,125, 3). Dates
        // are written yyyy-MM-dd and DBNull gives an empty field. A field containing ';' or '"' is
        // quoted, with inner quotes doubled.
        Assert.Equal(new[]
        {
            "Kontrahent;Netto;Marża;Marża %;Ilość;Data",
            "'=SUMA(A1);1234,50;123,45;10,0;2,5;2026-01-05",
            "\"Alfa; Beta\";-200,00;-30,00;15,0;1,125;",
            "\"Sklep \"\"Gama\"\"\";65,50;;;3;2026-02-28",
        }, Encoding.UTF8.GetString(bajty, 3, bajty.Length - 3).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        Assert.False(File.Exists(sciezka + ".tmp"));

        // The clipboard text is tab-separated and ends with a newline. "Alfa; Beta" stays unquoted
        // because it holds no tab, but the field containing quotes is still quoted and the
        // apostrophe before '=' is kept.
        Assert.Equal(string.Join(Environment.NewLine,
            "Kontrahent\tNetto\tMarża\tMarża %\tIlość\tData",
            "'=SUMA(A1)\t1234,50\t123,45\t10,0\t2,5\t2026-01-05",
            "Alfa; Beta\t-200,00\t-30,00\t15,0\t1,125\t",
            "\"Sklep \"\"Gama\"\"\"\t65,50\t\t\t3\t2026-02-28", ""), EksportCsv.DoSchowka(Wynik()));
    }

    [Fact]
    public void Excel_TytulNaglowekFormatyIWierszRazem()
    {
        // Exporting a default-constructed WynikRaportu must throw ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => EksportExcel.Zapisz(Path.Combine(_katalog, "x.xlsx"), "T", "", new WynikRaportu()));

        string sciezka = Path.Combine(_katalog, "raport.xlsx");
        EksportExcel.Zapisz(sciezka, "Marża", "Okres: maj 2026", Wynik());

        // Expected layout: title in bold in A1, subtitle in A2, an empty row 3, headers in row 4
        // and data from row 5 onward. G4 stays null because the hidden column is not written.
        using var pk = new ExcelPackage(new FileInfo(sciezka));
        var a = pk.Workbook.Worksheets["Raport"];
        Assert.Equal("Marża", a.Cells["A1"].Value);
        Assert.True(a.Cells["A1"].Style.Font.Bold);
        Assert.Equal("Okres: maj 2026", a.Cells["A2"].Value);
        Assert.Null(a.Cells["A3"].Value);
        Assert.Equal(new object?[] { "Kontrahent", "Netto", "Marża", "Marża %", "Ilość", "Data", null },
            Enumerable.Range(1, 7).Select(k => a.Cells[4, k].Value));

        Assert.Equal("=SUMA(A1)", a.Cells["A5"].Value);
        Assert.Equal(1234.5, a.Cells["B5"].Value);
        // These are the Excel number formats expected for Kwota, Procent, Ilosc and Data, in that
        // order.
        Assert.Equal(new[] { "#,##0.00", "0.0", "#,##0.###", "yyyy-mm-dd" },
            new[] { "B5", "D5", "E5", "F5" }.Select(c => a.Cells[c].Style.Numberformat.Format));
        Assert.Equal(new DateTime(2026, 1, 5), a.Cells["F5"].GetValue<DateTime>());
        // The DBNull margin in the third data row must leave the cell empty rather than zero.
        Assert.Null(a.Cells["C7"].Value);
        Assert.True(a.Column(1).Width > a.DefaultColWidth); // AutoFitColumns (System.Drawing: libgdiplus)

        // Razem: suma formułą, procent z sum licznika i mianownika, średnia z wartości niepustych.
        Assert.Equal("Razem", a.Cells["A8"].Value);
        // Amount totals are live formulas over data rows 5 to 7. Function 109 of SUBTOTAL sums
        // while skipping hidden rows.
        Assert.Equal("SUBTOTAL(109,B5:B7)", a.Cells["B8"].Formula);
        Assert.Equal("SUBTOTAL(109,C5:C7)", a.Cells["C8"].Formula);
        // The percentage total is computed from column totals. Margin: 123.45 − 30 = 93.45, with
        // the null skipped. Net: 1234.5 − 200 + 65.5 = 1100, including the row whose margin is
        // null. That gives 93.45 / 1100 × 100 ≈ 8.495, not the mean of 10 and 15.
        Assert.Equal(93.45 / 1100 * 100, (double)a.Cells["D8"].Value, 9);
        // The average covers all three non-null quantities: (2.5 + 1.125 + 3) / 3 = 6.625 / 3 ≈
        // 2.208.
        Assert.Equal(6.625 / 3, (double)a.Cells["E8"].Value, 9);
        // The date column gets no total.
        Assert.Null(a.Cells["F8"].Value);
        // The query text goes to a second sheet named Zapytanie, in cell A2.
        Assert.Equal("SELECT 1", pk.Workbook.Worksheets["Zapytanie"].Cells["A2"].Value);
    }
}
