/*
 * Holds one dashboard alert: its text, level, optional count and amount, and the report and
 * parameters it opens.
 */
namespace BI.Dane.Raporty
{
    public class Alert
    {
        public string Tekst { get; set; }
        public string RaportId { get; set; }
        public ParametryRaportu Parametry { get; set; }
        public int Poziom { get; set; }
        public decimal? Liczba { get; set; }
        public decimal? Kwota { get; set; }
    }
}
