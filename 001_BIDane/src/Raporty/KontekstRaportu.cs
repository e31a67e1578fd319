/*
 * Bundles what a report run needs: the connection, a timeout in seconds, today's date, and
 * optional logging and dictionaries. Wykonaj passes a query and its parameters to the shared
 * table-execution helper, together with this connection and timeout.
 */
using System;
using System.Collections.Generic;
using System.Data;


namespace BI.Dane.Raporty
{
    /// <summary>Kontekst wykonania raportu: połączenie, limit czasu i słowniki.</summary>
    public class KontekstRaportu
    {
        public DanePolaczenia Polaczenie { get; set; }
        public int LimitSek { get; set; }
        public Action<string> Loguj { get; set; }
        public DateTime Dzis { get; set; }
        public SlownikiPodmiotu Slowniki { get; set; }
        public bool PakietAllInclusive { get; set; }

        public KontekstRaportu(DanePolaczenia polaczenie, int limitSek = BazaSubiekta.DomyslnyLimitSek)
        {
            // Dzis is fixed at construction to today's date with no time part, so every period
            // derived from one context uses the same day.
            Polaczenie = polaczenie; LimitSek = limitSek; Dzis = DateTime.Today;
        }

        public DataTable Wykonaj(string sql, IDictionary<string, object> parametry, System.Threading.CancellationToken anulowanie)
            => BazaSubiekta.WykonajTabele(Polaczenie, sql, parametry, LimitSek, anulowanie);
    }
}
