/*
 * Holds one comparison setup built by Pulpit.OkresyPorownania: the current and earlier periods,
 * both partial and full, the grouping dimension, the slot count, and functions that map a date to
 * a slot and a slot to a label.
 */
using System;


namespace BI.Dane.Raporty
{
    public class ZakresPorownania
    {
        public EZakresPorownania Zakres { get; set; }
        public Okres Biezacy { get; set; }
        public Okres BiezacyPelny { get; set; }
        public Okres Poprzedni { get; set; }
        public Okres PoprzedniPelny { get; set; }
        public string Wymiar { get; set; }
        public int Slotow { get; set; }
        public Func<DateTime, DateTime, int> Slot { get; set; }
        /// <summary>etykieta kolumny</summary>
        public Func<int, string> Etykieta { get; set; }
        public bool RokDoRoku { get; set; }

        public string NazwaPorownania => RokDoRoku ? "rok wcześniej" : "poprzedni tydzień";
        public string NazwaBiezacego { get; set; }
    }
}
