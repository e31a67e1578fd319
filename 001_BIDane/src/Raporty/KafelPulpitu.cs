/*
 * Describes dashboard tiles and what computing one yields. A KafelPulpitu holds display settings
 * and a Licz delegate. Calling Licz with a report context and a cancellation token returns a
 * WynikKafla. Its KPI list, result table or alert list feeds the tile, along with the report id
 * and parameters tied to it and the elapsed time.
 */
using System;
using System.Collections.Generic;
using System.Threading;


namespace BI.Dane.Raporty
{
    /// <summary>Wynik policzenia kafla pulpitu</summary>
    public class WynikKafla
    {
        public List<Kpi> Wskazniki { get; set; }
        public WynikRaportu Wynik { get; set; }
        public List<Alert> Alerty { get; set; }
        public string RaportId { get; set; }
        public ParametryRaportu Parametry { get; set; }
        public string Podpis { get; set; }
        public long CzasMs { get; set; }

        public WynikKafla()
        {
            // Both lists start empty because Pulpit fills Wskazniki with collection initializers
            // (Wskazniki = { ... }), which add to the existing list and need it to be non-null.
            Wskazniki = new List<Kpi>(); Alerty = new List<Alert>();
        }
    }

    /// <summary>Jeden kafel pulpitu.</summary>
    public class KafelPulpitu
    {
        public string Id { get; set; }
        public string Tytul { get; set; }
        public string Opis { get; set; }
        public ERodzajKafla Rodzaj { get; set; }
        public string RaportId { get; set; }
        /// <summary>Szerokość w kolumnach siatki.</summary>
        public int Kolumny { get; set; }
        public bool Numeruj { get; set; }
        public Func<KontekstRaportu, CancellationToken, WynikKafla> Licz { get; set; }

        public KafelPulpitu(string id, string tytul, ERodzajKafla rodzaj, string raportId, int kolumny,
            string opis, Func<KontekstRaportu, CancellationToken, WynikKafla> licz)
        {
            Id = id; Tytul = tytul; Rodzaj = rodzaj; RaportId = raportId; Kolumny = kolumny;
            // Numbering is on by default. A tile turns it off by setting the property after
            // construction.
            Opis = opis; Licz = licz; Numeruj = true;
        }
    }
}
