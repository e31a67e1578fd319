/*
 * Defines the report model. Measures, dimensions and filter definitions describe what a report can
 * compute, ParametryRaportu holds the user's choices, and WynikRaportu carries back the table,
 * column metadata and KPIs. Definitions are configured by chained methods that set a field and
 * return the same instance. Periods in ParametryRaportu are stored as inclusive dates and turned
 * into a half-open Okres when read. Kpi derives the absolute and percentage change from its
 * current and previous values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Serialization;


namespace BI.Dane.Raporty
{
    /// <summary>Miara: wartość, którą można sumować lub przeliczyć.</summary>
    public class Miara
    {
        public string Id { get; set; }
        public string Nazwa { get; set; }
        public string Sql { get; set; }
        public EFormat Format { get; set; }
        public ESumowanie Sumowanie { get; set; }
        public string LicznikId { get; set; }
        public string MianownikId { get; set; }
        public string Opis { get; set; }
        public bool Domyslna { get; set; }
        public string[] Joiny { get; set; }

        public Miara(string id, string nazwa, string sql, EFormat format, ESumowanie sumowanie = ESumowanie.Suma, bool Domyslna = true, string Opis = null)
        {
            Id = id; Nazwa = nazwa; Sql = sql; Format = format; Sumowanie = sumowanie; this.Domyslna = Domyslna; this.Opis = Opis;
        }

        /// <summary>
        /// Switches summing to Przelicz and stores the two measure ids in LicznikId and
        /// MianownikId. It changes and returns this same instance rather than a copy.
        /// </summary>
        public Miara Przelicz(string licznik, string mianownik)
        {
            Sumowanie = ESumowanie.Przelicz; LicznikId = licznik; MianownikId = mianownik;
            return this;
        }
        
        /// <summary>
        /// Replaces the join list rather than appending to it, so a second call discards the ids
        /// from the first.
        /// </summary>
        public Miara Wymaga(params string[] joiny)
        {
            Joiny = joiny;
            return this;
        }
    }

    /// <summary>Wymiar: kolumna, po której się grupuje; Granulacja określa sposób grupowania dat.</summary>
    public class Wymiar
    {
        public string Id { get; set; }
        public string Nazwa { get; set; }
        public string SqlKlucz { get; set; }
        /// <summary>Wyrażenie SQL etykiety; domyślnie takie samo jak klucz.</summary>
        public string SqlEtykieta { get; set; }
        public EGranulacja Granulacja { get; set; }
        public string[] Joiny { get; set; }
        public string Opis { get; set; }
        public bool WieleDoWielu { get; set; }
        public EFormat Format { get; set; }

        public Wymiar(string id, string nazwa, string sqlKlucz, string sqlEtykieta = null, EGranulacja granulacja = EGranulacja.Brak)
        {
            // The label expression falls back to the key. The format follows the granulation:
            // EGranulacja.Brak gives Tekst, and any other granulation gives Data.
            Id = id; Nazwa = nazwa; SqlKlucz = sqlKlucz; SqlEtykieta = sqlEtykieta ?? sqlKlucz; Granulacja = granulacja;
            Format = granulacja == EGranulacja.Brak ? EFormat.Tekst : EFormat.Data;
        }

        public Wymiar Wymaga(params string[] joiny) { Joiny = joiny; return this; }
        public Wymiar ZOpisem(string opis, bool wieleDoWielu = false)
        {
            Opis = opis; WieleDoWielu = wieleDoWielu;
            return this;
        }
    }

    /// <summary>Definicja filtru raportu.</summary>
    public class DefinicjaFiltru
    {
        public string Id { get; set; }
        public string Nazwa { get; set; }
        public ETypFiltru Typ { get; set; }
        /// <summary>Źródło listy pozycji.</summary>
        public ESlownik Slownik { get; set; }
        public string SqlSzablon { get; set; }
        public string[] Joiny { get; set; }
        public string Opis { get; set; }
        public string Domyslna { get; set; }
        /// <summary>Filtr działa, ale nie ma go w panelu.</summary>
        public bool TylkoParametr { get; set; }
        /// <summary>Klucz ze słownika jest tekstowy, nie liczba.</summary>
        public bool KluczTekstowy { get; set; }
        /// <summary>Pozycje filtru wbudowane w aplikację.</summary>
        public List<PozycjaSlownika> Pozycje { get; set; }
        public bool NaWierzchu { get; set; }
        public string SqlPozycji { get; set; }
        public string[] FiltryZawezajace { get; set; }

        public DefinicjaFiltru(string id, string nazwa, ESlownik slownik, string sqlSzablon)
        {
            // This overload always sets Typ to WieleZeSlownika and takes its items from the given
            // dictionary source.
            Id = id; Nazwa = nazwa; Slownik = slownik; SqlSzablon = sqlSzablon; Typ = ETypFiltru.WieleZeSlownika;
        }

        public DefinicjaFiltru(string id, string nazwa, ETypFiltru typ, string Sql = null, string Domyslna = null)
        {
            // This overload takes the type explicitly and sets Slownik to ESlownik.Brak; the SQL
            // template and the default value are optional.
            Id = id; Nazwa = nazwa; Typ = typ; SqlSzablon = Sql; this.Domyslna = Domyslna; Slownik = ESlownik.Brak;
        }

        public DefinicjaFiltru Wymaga(params string[] joiny)     { Joiny = joiny; return this; }
        public DefinicjaFiltru ZOpisem(string opis) { Opis = opis; return this; }
        public DefinicjaFiltru Parametr() { TylkoParametr = true; return this; }
        public DefinicjaFiltru Tekstowy() { KluczTekstowy = true; return this; }

        public DefinicjaFiltru Wierzch() { NaWierzchu = true; return this; }
        /// <summary>
        /// Stores the query for the filter's items together with the ids of the narrowing filters.
        /// A call with no extra ids gives an empty array, not null.
        /// </summary>
        public DefinicjaFiltru ZZapytania(string sql, params string[] filtryZawezajace)
        {
            SqlPozycji = sql; FiltryZawezajace = filtryZawezajace; return this;
        }
    }

    /// <summary>Wybrana wartość dla filtru.</summary>
    public class WartoscFiltru
    {
        public string Id { get; set; }
        /// <summary>Wybrane klucze słownika.</summary>
        public List<string> Wybrane { get; set; }
        /// <summary>Tekst wpisany dla filtru.</summary>
        public string Tekst { get; set; }

        /// <summary>
        /// Both objects are excluded from XML, so ParametryRaportu.Klon loses them.
        /// </summary>
        [XmlIgnore] public object Obiekt { get; set; }
        [XmlIgnore] public object Obiekt2 { get; set; }

        public WartoscFiltru() { Wybrane = new List<string>(); }
        public WartoscFiltru(string id) : this() { Id = id; }

        /// <summary>
        /// Empty only when no key is selected and the text is null or whitespace; for example,
        /// Tekst "1" on its own makes the value non-empty.
        /// </summary>
        [XmlIgnore] public bool Pusta => (Wybrane == null || Wybrane.Count == 0) && string.IsNullOrWhiteSpace(Tekst);
    }

    /// <summary>Wszystko co użytkownik ustawił w raporcie.</summary>
    public class ParametryRaportu
    {
        public EPresetOkresu Preset { get; set; }
        public DateTime OkresOd { get; set; }
        public DateTime OkresDo { get; set; }
        public ETypDaty TypDaty { get; set; }
        public EPorownanie Porownanie { get; set; }
        public List<string> Wymiary { get; set; }
        public List<string> Miary { get; set; }
        public List<WartoscFiltru> Filtry { get; set; }
        public EGranulacja Przestawna { get; set; }
        public string MiaraGlowna { get; set; }
        public string Wykres { get; set; }
        public bool ZKorektami { get; set; }
        public int LimitWierszy { get; set; }

        /// <summary>
        /// The defaults are the current calendar year, the issue-date type, comparison with the
        /// previous period, and corrections included. Wymiary stays null, while Miary and Filtry
        /// start as empty lists.
        /// </summary>
        public ParametryRaportu()
        {
            Preset = EPresetOkresu.TenRok;
            var okres = Okres.ZPresetu(EPresetOkresu.TenRok, DateTime.Today);
            // OkresDo keeps the last day inclusive: for the current year it is 31 December, not 1
            // January of the next year.
            OkresOd = okres.Od; OkresDo = okres.DoWlacznie;
            TypDaty = ETypDaty.Wystawienia; Porownanie = EPorownanie.PoprzedniOkres;
            Wymiary = null;
            Miary = new List<string>(); Filtry = new List<WartoscFiltru>();
            ZKorektami = true;
        }

        /// <summary>
        /// Adds one day to the inclusive OkresDo to get an exclusive end. For example, OkresOd 1
        /// January and OkresDo 31 December give a range from 1 January to 1 January of the
        /// following year.
        /// </summary>
        [XmlIgnore] public Okres Okres => new Okres(OkresOd.Date, OkresDo.Date.AddDays(1));
        /// <summary>
        /// Returns the value for the filter id, or appends a new empty one, so callers can assign
        /// Tekst or Wybrane directly. A null list is created first. If ids are duplicated, the
        /// first match wins.
        /// </summary>
        public WartoscFiltru Filtr(string id)
        {
            if (Filtry == null) Filtry = new List<WartoscFiltru>();
            foreach (var w in Filtry) if (w.Id == id) return w;
            var nowy = new WartoscFiltru(id); Filtry.Add(nowy);
            return nowy;
        }

        /// <summary>
        /// Makes a deep copy by serializing to memory and reading the result back. Only members
        /// that XmlSerializer writes are carried over.
        /// </summary>
        public ParametryRaportu Klon()
        {
            // Obiekt i Obiekt2 odpadają, bo są [XmlIgnore]
            var s = new System.Xml.Serialization.XmlSerializer(typeof(ParametryRaportu));
            using var ms = new System.IO.MemoryStream();
            s.Serialize(ms, this);
            // The stream is rewound before reading; without this, deserialization would start at
            // the end of the written data.
            ms.Position = 0;
            return (ParametryRaportu)s.Deserialize(ms);
        }
    }

    /// <summary>Jedna kolumna wyniku, z metadanymi do formatowania i sumowania</summary>
    public class KolumnaWyniku
    {
        public string Nazwa { get; set; }
        public string Naglowek { get; set; }
        public EFormat Format { get; set; }
        /// <summary>true = wymiar (grupuje); false = miara</summary>
        public bool Wymiar { get; set; }
        public bool Ukryta { get; set; }
        public ESumowanie Sumowanie { get; set; }
        public string LicznikId { get; set; }
        public string MianownikId { get; set; }
        public string Opis { get; set; }
        public EGranulacja Granulacja { get; set; }
        public string WymiarId { get; set; } // dla komórek: do jakiego wymiaru należy
        public string KolumnaKlucza { get; set; } // dla komórek: skąd brać ID (domyślnie Nazwa)
    }

    /// <summary>Wskaźnik liczbowy z porównaniem do poprzedniej wartości.</summary>
    public class Kpi
    {
        public string Id { get; set; }
        public string Nazwa { get; set; }
        public decimal? Wartosc { get; set; }
        public decimal? Poprzednia { get; set; }
        public EFormat Format { get; set; }
        public string Opis { get; set; }
        public string OpisPorownania { get; set; }
        public bool WzrostDobry { get; set; }
        public bool PorownanieBezDanych { get; set; }

        /// <summary>
        /// WzrostDobry starts as true; Pulpit.Z can override it with false.
        /// </summary>
        public Kpi() { WzrostDobry = true; }

        /// <summary>
        /// Null when either value is missing. For example, 120 now and 100 before give 20.
        /// </summary>
        public decimal? Delta =>
            Wartosc.HasValue && Poprzednia.HasValue ? Wartosc.Value - Poprzednia.Value : (decimal?)null;

        /// <summary>
        /// Null when either value is missing or the previous value is zero. Dividing by the
        /// absolute previous value keeps the sign of the change: 80 after -100 gives (80 + 100) /
        /// 100 × 100 = 180.
        /// </summary>
        public decimal? DeltaProc =>
            Wartosc.HasValue && Poprzednia.HasValue && Poprzednia.Value != 0
                ? (Wartosc.Value - Poprzednia.Value) / System.Math.Abs(Poprzednia.Value) * 100m
                : (decimal?)null;
    }

    /// <summary>Wynik wykonania raportu przez silnik</summary>
    public class WynikRaportu
    {
        /// <summary>
        /// WierszBezKlucza treats this label in the key column the same as a missing key.
        /// </summary>
        public const string EtykietaBraku = "(brak)";

        public DataTable Tabela { get; set; }
        public List<KolumnaWyniku> Kolumny { get; set; }
        public List<Kpi> Kpi { get; set; }
        public List<string> Ostrzezenia { get; set; }
        public long CzasMs { get; set; }
        public string Sql { get; set; }
        public Okres Okres { get; set; }
        public Okres OkresPorownania { get; set; }
        public bool Uciety { get; set; }
        public string Naglowek { get; set; }
        public List<KolumnaWyniku> KolumnyWymiarow { get; set; }

        public WynikRaportu()
        {
            Kolumny = new List<KolumnaWyniku>(); Kpi = new List<Kpi>(); Ostrzezenia = new List<string>(); KolumnyWymiarow = new List<KolumnaWyniku>();
        }

        /// <summary>
        /// Linear search by column name that returns the first match, or null when there is none.
        /// </summary>
        public KolumnaWyniku Kolumna(string nazwa)
        {
            foreach (var k in Kolumny) if (k.Nazwa == nazwa) return k;
            return null;
        }

        /// <summary>Czy wiersz nie ma klucza wymiaru (pusty klucz albo etykieta braku).</summary>
        public static bool WierszBezKlucza(System.Data.DataRow r, KolumnaWyniku wymiar)
        {
            // Null arguments, or a table without the key column, return false, so such rows are
            // not treated as keyless.
            if (r == null || wymiar == null) return false;
            // The key comes from KolumnaKlucza when it is set, and otherwise from the column
            // itself. The "(brak)" label counts only when the key is the column itself; a label
            // column keyed by a hidden id column is keyless only when that id is null.
            var klucz = wymiar.KolumnaKlucza ?? wymiar.Nazwa;
            if (!r.Table.Columns.Contains(klucz)) return false;
            var v = r[klucz];
            if (v == null || v == System.DBNull.Value) return true;
            return klucz == wymiar.Nazwa && v is string tekst && tekst == EtykietaBraku;
        }
    }
}
