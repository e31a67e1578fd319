/*
 * Builds drill-down detail lists for a clicked report row, plus four fixed detail queries. Lista
 * copies a report's source, filters and fixed parameters into a new definition. It turns each
 * dimension column of the clicked row into an extra filter, then adds the column set registered
 * for the source in ListyWgZrodla. It runs the result through SilnikRaportow with a row limit and
 * no grouping dimensions. Most column builders also tag the list with an EDrazenie kind.
 * RuchyDostawy, PozycjeDokumentu, DostawyTowaru and SplatyRozrachunku each run one hand-written
 * query through ctx.Wykonaj with a single id parameter and declare their own result columns.
 */
using System.Data;
using System.Globalization;
using System.Linq;

namespace BI.Dane.Raporty;

/// <summary>
/// Stateless: the only static data is the read-only source-to-columns map, so concurrent calls
/// share nothing that changes.
/// </summary>
public static class Drazenie
{
    /// <summary>Limit wierszy listy szczegółów.</summary>
    public const int Limit = 2000;

    /// <summary>Raport z listą poszczególnych pozycji spod klikniętego wiersza, bez sum: źródło i filtry danego raportu
    /// oraz kryteria wynikające z kolumn wymiarów, które tworzą ten wiersz.</summary>
    public static WynikRaportu Lista(DefinicjaRaportu def, ParametryRaportu par, WynikRaportu wynik, DataRow wiersz, KontekstRaportu ctx, CancellationToken anulowanie)
    {
        // A report without a Zrodlo has no source to re-query, so drilling is refused before any
        // definition is built.
        if (def.Zrodlo == null) throw new InvalidOperationException("Raport specjalny nie obsługuje drążenia.");

        // The list gets its own id, formed by appending "#lista" to the parent id, and the title
        // "Szczegóły". Everything it filters on is copied in from the parent below.
        var defListy = new DefinicjaRaportu(def.Id + "#lista", def.Modul, "", "Szczegóły", "", false);
        defListy.Rejestr(def.Zrodlo);
        defListy.Filtry_(def.Filtry);
        // Fixed parameters are copied one by one through the indexer, so a duplicate key
        // overwrites the earlier value instead of throwing.
        foreach (var stały in def.StaleParametry) defListy.StaleParametry[stały.Key] = stały.Value;
        // Drill filter values, the row limit and the emptied dimensions are all set on this clone,
        // so the caller's par is left as it was.
        var parListy = par.Klon();

        // With no clicked row or no result, no row criteria are added and the list covers
        // everything the parent's own filters allow.
        if (wiersz != null && wynik != null)
        {
            // Counter for unique parameter names dr0, dr1, … It advances for every column that
            // reaches the name step, even if the period branch then skips it. For example, a
            // period column with no date takes dr0 and adds nothing, so the next column gets dr1.
            var lp = 0;
            foreach (var kol in wynik.KolumnyWymiarow)
            {
                // Result columns whose dimension is not defined in the parent report cannot be
                // turned into SQL and are ignored.
                var wym = def.Wymiary.FirstOrDefault(w => w.Id == kol.WymiarId);
                if (wym == null) continue;
                // The key column, when present, holds the raw value that matches SqlKlucz. The
                // display name is used only when no key column is given.
                var kolumna = kol.KolumnaKlucza ?? kol.Nazwa;
                // The row's table may lack the column (e.g. a hidden key not fetched), in which
                // case no criterion can be derived.
                if (!wiersz.Table.Columns.Contains(kolumna)) continue;
                var wartosc = wiersz[kolumna];
                // Invariant culture keeps the numeric suffix in plain digits regardless of the
                // current culture.
                var p = "dr" + lp++.ToString(CultureInfo.InvariantCulture);

                // Period dimensions filter on a half-open range [start, end), so every row grouped
                // into the clicked period matches and nothing from the next period does.
                if (wym.Granulacja != EGranulacja.Brak)
                {
                    if (wartosc is not DateTime od) continue;                      // okres bez wartości = brak kryterium
                    // The end is exclusive. For a month bucket starting on the 1st, it is the 1st
                    // of the following month. For a quarter it is three months later.
                    var doDaty = KoniecOkresu(od, wym.Granulacja);
                    // The same Okres expression that buckets the dimension is used on both sides
                    // of the range, so the filter matches the grouping exactly.
                    var wyr = SqlWspolne.Okres(wym.Granulacja, wym.SqlKlucz);
                    // {p} and {p2} are filled from Obiekt and Obiekt2 of the parameter named p.
                    // The dimension's joins are required so the filter's columns are available;
                    // null joins become an empty list.
                    var f = new DefinicjaFiltru(p, wym.Nazwa, ETypFiltru.Zakres, wyr + " >= {p} AND " + wyr + " < {p2}").Wymaga(wym.Joiny ?? []);
                    defListy.Filtr(f);
                    // Start and exclusive end go into the clone's filter parameter under the same
                    // name as the definition.
                    var w = parListy.Filtr(p); w.Obiekt = od; w.Obiekt2 = doDaty;
                }
                else if (wartosc == null || wartosc == DBNull.Value || (wartosc is string s && s == "(brak)" && kolumna == kol.Nazwa && kol.KolumnaKlucza == kol.Nazwa))
                {
                    // Null values become an IS NULL switch filter with value "1" and no parameter
                    // value. The text "(brak)" is treated the same way only when the value was
                    // read through the display name and the key column is explicitly set to that
                    // same name.
                    var f = new DefinicjaFiltru(p, wym.Nazwa, ETypFiltru.Przelacznik, wym.SqlKlucz + " IS NULL", "1").Wymaga(wym.Joiny ?? []);
                    defListy.Filtr(f);
                }
                else
                {
                    // Any other value becomes an equality filter on the dimension key.
                    var f = new DefinicjaFiltru(p, wym.Nazwa, ETypFiltru.Wartosc, wym.SqlKlucz + " = {p}").Wymaga(wym.Joiny ?? []);
                    defListy.Filtr(f);
                    // Text values are passed through BazaSubiekta.TekstParametr with length 255;
                    // other types are passed unchanged.
                    parListy.Filtr(p).Obiekt = wartosc is string tekst ? BazaSubiekta.TekstParametr(tekst, 255) : wartosc;
                }
            }
        }

        // Source-specific columns are added only after all row filters exist. An unknown source
        // throws here, and nothing has been executed yet.
        KolumnyListy(defListy, def.Zrodlo.Id);
        // The list is capped at Limit (2000) rows because it returns individual items rather than
        // sums.
        parListy.LimitWierszy = Limit;
        // Clearing the dimensions means no grouping chosen in the parent's parameters carries over
        // to the detail list.
        parListy.Wymiary = [];

        var wynikListy = SilnikRaportow.Wykonaj(defListy, parListy, ctx, anulowanie);
        // The period is passed to the result only for reports that have one; otherwise it is null.
        wynikListy.Okres = def.MaOkres ? par.Okres : null;
        return wynikListy;
    }

    /// <summary>
    /// Exclusive end of a bucket starting at od. A week is od plus seven days, so it relies on od
    /// already being the bucket start. An unlisted granulation falls back to one day.
    /// </summary>
    private static DateTime KoniecOkresu(DateTime od, EGranulacja g) => g switch
    {
        EGranulacja.Dzien => od.AddDays(1),
        EGranulacja.Tydzien => od.AddDays(7),
        EGranulacja.Miesiac => od.AddMonths(1),
        EGranulacja.Kwartal => od.AddMonths(3),
        EGranulacja.Rok => od.AddYears(1),
        _ => od.AddDays(1),
    };

    /// <summary>Nagłówki dokumentów zsumowane z pozycji.</summary>
    private static DefinicjaRaportu DokumentyZPozycji(DefinicjaRaportu def)
    {
        // One row per document built from position rows. Header fields are wrapped in MAX because
        // every caller here groups by d.Id, and MAX returns the single header value. COUNT(*)
        // gives the number of position rows per document.
        def.Kolumna(new KolumnaRejestru("dok_id", "Id", "d.Id", EFormat.Liczba, ESumowanie.Brak, false).Ukryj())
           .Kolumna(new KolumnaRejestru("numer", "Numer", "MAX(d.NumerWewnetrzny_PelnaSygnatura)", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("typ", "Typ", "MAX(d.Symbol)", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("data", "Data", "MAX(d.DataWprowadzenia)", EFormat.Data, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("kontrahent", "Kontrahent", "MAX(k.NazwaSkrocona)", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("k"))
           .Kolumna(new KolumnaRejestru("magazyn", "Magazyn", "MAX(m.Nazwa)", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("m"))
           .Kolumna(new KolumnaRejestru("pozycje", "Pozycje", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, false));
        // Rows of these lists identify documents through the hidden dok_id, so they are tagged as
        // document drill-downs.
        def.Drazenie = EDrazenie.Dokumenty;
        return def;
    }

    /// <summary>Nagłówki dokumentów z podanymi wyrażeniami kwot i terminu.</summary>
    private static void DokumentyZNaglowkow(DefinicjaRaportu def, string netto, string brutto, string termin, params string[] joinyTerminu)
    {
        // One row per header row with no aggregation, so plain column references are used. Callers
        // supply the amount and due-date expressions, and joinyTerminu lists the joins the
        // due-date expression needs.
        def.Kolumna(new KolumnaRejestru("dok_id", "Id", "d.Id", EFormat.Liczba, ESumowanie.Brak, false).Ukryj())
           .Kolumna(new KolumnaRejestru("numer", "Numer", "d.NumerWewnetrzny_PelnaSygnatura", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("typ", "Typ", "d.Symbol", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("data", "Data", "d.DataWprowadzenia", EFormat.Data, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("kontrahent", "Kontrahent", "k.NazwaSkrocona", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("k"))
           .Kolumna(new KolumnaRejestru("magazyn", "Magazyn", "m.Nazwa", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("m"))
           .Kolumna(new KolumnaRejestru("netto", "Netto", netto, EFormat.Kwota, ESumowanie.Suma, false))
           .Kolumna(new KolumnaRejestru("brutto", "Brutto", brutto, EFormat.Kwota, ESumowanie.Suma, false))
           .Kolumna(new KolumnaRejestru("termin", "Termin", termin, EFormat.Data, ESumowanie.Brak, false).Wymaga(joinyTerminu))
           .Kolumna(new KolumnaRejestru("wystawil", "Wystawił", "COALESCE(u.Nazwa, NULLIF(LTRIM(RTRIM(ISNULL(uo.Imie, '') + ' ' + ISNULL(uo.Nazwisko, ''))), ''))", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("u"))
           .Sortuj("d.DataWprowadzenia DESC, d.NumerWewnetrzny_PelnaSygnatura");
        // Header lists also carry dok_id and are tagged as document drill-downs.
        def.Drazenie = EDrazenie.Dokumenty;
    }

    // ---- kolumny listy szczegółów, osobno dla każdego źródła ----

    private static readonly Dictionary<string, Action<DefinicjaRaportu>> ListyWgZrodla = new()
    {
        ["sprzedaz"] = t => ListaHandlowa(t, sprzedaz: true),
        ["zakup"] = t => ListaHandlowa(t, sprzedaz: false),
        ["wz_bez_faktury"] = ListaBezFaktury,
        ["pz_bez_faktury"] = ListaBezFaktury,
        ["dokmag"] = ListaMagazynowa,
        ["sprzedaz_nag"] = ListaNaglowkowHandlowych,
        ["zakup_nag"] = ListaNaglowkowHandlowych,
        ["zam"] = t => DokumentyZNaglowkow(t, "z.netto", "z.brutto", "d.TerminRealizacji"),
        ["rozrachunki"] = ListaRozrachunkow,
        ["splaty"] = ListaSplat,
        ["stany"] = ListaStanow,
        ["stany_rotacja"] = ListaStanow,
        ["stany_na_dzien"] = ListaStanow,
        ["wartosc_w_czasie"] = ListaStanow,
        ["towary"] = ListaTowarow,
        ["kontrahenci"] = ListaKontrahentow,
        ["kontrahenci_okres"] = ListaKontrahentow,
        ["dostawy_rozchod"] = ListaDostaw,
        ["dostawy_sprzedaz"] = ListaSprzedazyZDostaw,
        ["zwroty"] = ListaZwrotow,
    };

    /// <summary>
    /// Picks the column builder by source id and applies it to the list definition in place.
    /// </summary>
    private static void KolumnyListy(DefinicjaRaportu def, string zrodlo)
    {
        // Every source that can be drilled must be registered in ListyWgZrodla; a missing one ends
        // with a named exception.
        if (!ListyWgZrodla.TryGetValue(zrodlo, out var dodaj)) throw new InvalidOperationException($"Źródło „{zrodlo}” nie ma listy szczegółów.");
        dodaj(def);
    }

    /// <summary>Sprzedaż albo zakup zsumowane do dokumentów — ilość i wartość, a przy sprzedaży także koszt i marża.</summary>
    private static void ListaHandlowa(DefinicjaRaportu def, bool sprzedaz)
    {
        // Starts from the per-document header columns and adds position sums of quantity, net and
        // gross.
        DokumentyZPozycji(def)
           .Kolumna(new KolumnaRejestru("ilosc", "Ilość", "SUM(w.ilosc)", EFormat.Ilosc, ESumowanie.Suma, false))
           .Kolumna(new KolumnaRejestru("netto", "Netto", "SUM(w.netto)", EFormat.Kwota, ESumowanie.Suma, false))
           .Kolumna(new KolumnaRejestru("brutto", "Brutto", "SUM(w.brutto)", EFormat.Kwota, ESumowanie.Suma, false));
        // Only the sales list gets cost and margin. Margin is summed per position as netto −
        // koszt, e.g. positions (100−60) and (50−45) give 45.
        if (sprzedaz)
            def.Kolumna(new KolumnaRejestru("koszt", "Koszt własny", "SUM(w.koszt)", EFormat.Kwota, ESumowanie.Suma, false))
               .Kolumna(new KolumnaRejestru("marza", "Marża", "SUM(w.netto - w.koszt)", EFormat.Kwota, ESumowanie.Suma, false));
        // Issuer: the user name if set, otherwise first and last name joined by a space. When both
        // names are empty, the trimmed text is '' and NULLIF turns it into NULL. Newest documents
        // come first.
        def.Kolumna(new KolumnaRejestru("wystawil", "Wystawił", "MAX(COALESCE(u.Nazwa, NULLIF(LTRIM(RTRIM(ISNULL(uo.Imie, '') + ' ' + ISNULL(uo.Nazwisko, ''))), '')))", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("u"))
           .Grupuj("d.Id").Sortuj("MAX(d.DataWprowadzenia) DESC, MAX(d.NumerWewnetrzny_PelnaSygnatura)");
    }

    /// <summary>Dokumenty bez faktury — wiek to maksimum z pozycji (najstarszy towar na dokumencie).</summary>
    private static void ListaBezFaktury(DefinicjaRaportu def) =>
        DokumentyZPozycji(def)
            .Kolumna(new KolumnaRejestru("ilosc", "Ilość", "SUM(w.ilosc)", EFormat.Ilosc, ESumowanie.Suma, false))
            .Kolumna(new KolumnaRejestru("netto", "Netto", "SUM(w.netto)", EFormat.Kwota, ESumowanie.Suma, false))
            .Kolumna(new KolumnaRejestru("koszt", "Wartość magazynowa", "SUM(w.koszt)", EFormat.Kwota, ESumowanie.Suma, false))
            .Kolumna(new KolumnaRejestru("wiek", "Dni od dokumentu", "MAX(w.wiek)", EFormat.Dni, ESumowanie.Max, false))
            .Grupuj("d.Id").Sortuj("MAX(d.DataWprowadzenia), MAX(d.NumerWewnetrzny_PelnaSygnatura)");

    /// <summary>Ilości i wartości ze znakiem kierunku ruchu.</summary>
    private static void ListaMagazynowa(DefinicjaRaportu def) =>
        DokumentyZPozycji(def)
            .Kolumna(new KolumnaRejestru("ilosc", "Ilość (± kierunek)", "SUM(w.ruch_il)", EFormat.Ilosc, ESumowanie.Suma, false))
            .Kolumna(new KolumnaRejestru("wartosc", "Wartość mag. (± kierunek)", "SUM(w.ruch_wart)", EFormat.Kwota, ESumowanie.Suma, false))
            .Kolumna(new KolumnaRejestru("wystawil", "Wystawił", "MAX(COALESCE(u.Nazwa, NULLIF(LTRIM(RTRIM(ISNULL(uo.Imie, '') + ' ' + ISNULL(uo.Nazwisko, ''))), '')))", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("u"))
            .Grupuj("d.Id").Sortuj("MAX(d.DataWprowadzenia) DESC, MAX(d.NumerWewnetrzny_PelnaSygnatura)");

    /// <summary>Sprzedaż i zakup: netto i brutto przeliczone na PLN kursem dokumentu.</summary>
    private static void ListaNaglowkowHandlowych(DefinicjaRaportu def) =>
        DokumentyZNaglowkow(def, "ROUND(d.Wartosc_NettoPoRabacie * x.kurs, 2)", "ROUND(d.Wartosc_BruttoPoRabacie * x.kurs, 2)",
                            "roz.termin", "roz");

    /// <summary>Kwoty rat w PLN i w walucie rozrachunku, wiek od terminu.</summary>
    private static void ListaRozrachunkow(DefinicjaRaportu def)
    {
        // One row per schedule entry (rata) with hidden ids of the entry and its document. Amounts
        // come in PLN from the source's w columns, and the unsettled remainder also appears in the
        // original currency.
        def.Kolumna(new KolumnaRejestru("nzf_id", "Id", "r.Id", EFormat.Liczba, ESumowanie.Brak, false).Ukryj())
           .Kolumna(new KolumnaRejestru("dok_id", "IdDok", "r.Dokument_Id", EFormat.Liczba, ESumowanie.Brak, false).Ukryj())
           .Kolumna(new KolumnaRejestru("numer", "Dokument", "COALESCE(rd.NumerWewnetrzny_PelnaSygnatura, r.DokumentZrodlowy)", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("rata", "Rata", "h.LiczbaPorzadkowa", EFormat.Liczba, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("kontrahent", "Kontrahent", "k.NazwaSkrocona", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("data", "Data dokumentu", "r.DataDokumentuZrodlowego", EFormat.Data, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("termin", "Termin płatności", "h.TerminPlatnosci", EFormat.Data, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("wiek", "Dni po terminie", "w.wiek", EFormat.Dni, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("pierwotna", "Kwota raty (PLN)", "w.kwota", EFormat.Kwota, ESumowanie.Suma, false))
           .Kolumna(new KolumnaRejestru("pozostalo", "Pozostało (PLN)", "w.pozostalo", EFormat.Kwota, ESumowanie.Suma, false))
           .Kolumna(new KolumnaRejestru("waluta", "Waluta", "rw.Symbol", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("pozostalo_wal", "Pozostało (waluta)", "h.KwotaNierozliczona", EFormat.Kwota, ESumowanie.Brak, false))
           .Sortuj("w.wiek DESC, w.pozostalo DESC");
        // Tagged so each instalment row can drill further into its settlements.
        def.Drazenie = EDrazenie.Splaty;
    }

    /// <summary>
    /// Repayment rows carry no hidden id and set no Drazenie, so this list is the end of the drill
    /// path. The latest repayments come first.
    /// </summary>
    private static void ListaSplat(DefinicjaRaportu def)
    {
        def.Kolumna(new KolumnaRejestru("numer", "Dokument", "COALESCE(d.NumerWewnetrzny_PelnaSygnatura, r.DokumentZrodlowy)", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("kontrahent", "Kontrahent", "k.NazwaSkrocona", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("termin", "Termin płatności", "sp.termin", EFormat.Data, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("data_splaty", "Data spłaty", "sp.data_splaty", EFormat.Data, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("opoznienie", "Opóźnienie (dni)", "sp.opoznienie", EFormat.Dni, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("kwota", "Kwota spłaty (PLN)", "sp.kwota", EFormat.Kwota, ESumowanie.Suma, false))
           .Sortuj("sp.data_splaty DESC");
    }

    /// <summary>
    /// Shared by the four stock-based sources; they all expose the same s.* stock columns. Rows are
    /// sorted by stock value, highest first.
    /// </summary>
    private static void ListaStanow(DefinicjaRaportu def)
    {
        def.Kolumna(new KolumnaRejestru("tw_id", "Id", "t.Id", EFormat.Liczba, ESumowanie.Brak, false).Ukryj())
           .Kolumna(new KolumnaRejestru("symbol", "Symbol", "t.Symbol", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("nazwa", "Nazwa", "t.Nazwa", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("magazyn", "Magazyn", "m.Nazwa", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("m"))
           .Kolumna(new KolumnaRejestru("stan", "Stan", "s.stan", EFormat.Ilosc, ESumowanie.Suma, false))
           .Kolumna(new KolumnaRejestru("rez", "Rezerwacje", "s.rez", EFormat.Ilosc, ESumowanie.Suma, false))
           .Kolumna(new KolumnaRejestru("wartosc", "Wartość", "s.wartosc", EFormat.Kwota, ESumowanie.Suma, false))
           .Kolumna(new KolumnaRejestru("najstarsza", "Najstarsza dostawa", "s.najstarsza", EFormat.Data, ESumowanie.Brak, false))
           .Sortuj("s.wartosc DESC");
        // Rows carry the hidden tw_id and are tagged for drilling into deliveries.
        def.Drazenie = EDrazenie.Dostawy;
    }

    /// <summary>
    /// ISNULL shows 0 stock and value for goods that have no stock or value row instead of blanks.
    /// </summary>
    private static void ListaTowarow(DefinicjaRaportu def) =>
        def.Kolumna(new KolumnaRejestru("tw_id", "Id", "t.Id", EFormat.Liczba, ESumowanie.Brak, false).Ukryj())
           .Kolumna(new KolumnaRejestru("symbol", "Symbol", "t.Symbol", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("nazwa", "Nazwa", "t.Nazwa", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("stan", "Stan", "ISNULL(s.stan, 0)", EFormat.Ilosc, ESumowanie.Suma, false))
           .Kolumna(new KolumnaRejestru("wartosc", "Wartość", "ISNULL(wp.wartosc, 0)", EFormat.Kwota, ESumowanie.Suma, false))
           .Sortuj("t.Nazwa");

    /// <summary>
    /// Contractor list sorted by name; the town column requires the ak join.
    /// </summary>
    private static void ListaKontrahentow(DefinicjaRaportu def) =>
        def.Kolumna(new KolumnaRejestru("kh_id", "Id", "k.Id", EFormat.Liczba, ESumowanie.Brak, false).Ukryj())
           .Kolumna(new KolumnaRejestru("symbol", "Symbol", "k.Sygnatura_PelnaSygnatura", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("nazwa", "Nazwa", "k.NazwaSkrocona", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("nip", "NIP", "k.NIP", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("miejscowosc", "Miejscowość", "ak.Miejscowosc", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("ak"))
           .Sortuj("k.NazwaSkrocona");

    /// <summary>Jedna dostawa = jeden wiersz: ile przyjęto, ile sprzedano, zwrócono i wydano
    /// oraz ile z niej zostało na stanie dziś.</summary>
    private static void ListaDostaw(DefinicjaRaportu def)
    {
        // One row per delivery batch. The receipt document column prefixes the fz document number
        // and " / " only when fz exists. Quantities issued by WZ, RW and other movements are added
        // into one column.
        def.Kolumna(new KolumnaRejestru("partia_id", "Id", "pa.Id", EFormat.Liczba, ESumowanie.Brak, false).Ukryj())
           .Kolumna(new KolumnaRejestru("data", "Przyjęto dnia", "a.Data", EFormat.Data, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("dokument", "Dokument przyjęcia", "CASE WHEN fz.Id IS NOT NULL THEN fz.NumerWewnetrzny_PelnaSygnatura + ' / ' ELSE '' END + d.NumerWewnetrzny_PelnaSygnatura", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("kod", "Kod dostawy", "pa.Numer", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("opis", "Opis dostawy", "pa.Komentarz", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("towar", "Asortyment", "ISNULL(t.Symbol, '') + ' · ' + ISNULL(t.Nazwa, '')", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("dostawca", "Dostawca", "k.NazwaSkrocona", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("k"))
           .Kolumna(new KolumnaRejestru("przyjeto", "Przyjęto", "a.Ilosc", EFormat.Ilosc, ESumowanie.Suma, false))
           .Kolumna(new KolumnaRejestru("sprzedano", "Sprzedano", "s.sprzedano", EFormat.Ilosc, ESumowanie.Suma, false))
           .Kolumna(new KolumnaRejestru("zwroty", "Zwroty", "s.zwroty", EFormat.Ilosc, ESumowanie.Suma, false))
           .Kolumna(new KolumnaRejestru("wydano", "WZ / RW / inne", "s.wz + s.rw + s.inne", EFormat.Ilosc, ESumowanie.Suma, false))
           .Kolumna(new KolumnaRejestru("pozostalo", "Na stanie dziś", "stn.pozostalo", EFormat.Ilosc, ESumowanie.Suma, false))
           .Kolumna(new KolumnaRejestru("wartosc", "Wartość na stanie", "stn.wart_pozostala", EFormat.Kwota, ESumowanie.Suma, false))
           .Sortuj("a.Data DESC, pa.Id DESC");
        // Rows carry partia_id and are tagged for drilling into that batch's movements.
        def.Drazenie = EDrazenie.Partie;
    }

    /// <summary>Dokumenty sprzedaży towaru z dostaw — kody dostaw, ilość, netto i koszt po cenie dostawy.</summary>
    private static void ListaSprzedazyZDostaw(DefinicjaRaportu def) =>
        DokumentyZPozycji(def)
            .Kolumna(new KolumnaRejestru("kody", "Kody dostaw", "CASE WHEN COUNT(DISTINCT pa.Numer) > 1 THEN MIN(pa.Numer) + ' (+' + CONVERT(varchar(10), COUNT(DISTINCT pa.Numer) - 1) + ')' ELSE MIN(pa.Numer) END", EFormat.Tekst, ESumowanie.Brak, false))
            .Kolumna(new KolumnaRejestru("ilosc", "Ilość", "SUM(w.ilosc)", EFormat.Ilosc, ESumowanie.Suma, false))
            .Kolumna(new KolumnaRejestru("netto", "Netto", "SUM(w.netto)", EFormat.Kwota, ESumowanie.Suma, false))
            .Kolumna(new KolumnaRejestru("koszt", "Koszt (cena dostawy)", "SUM(w.koszt)", EFormat.Kwota, ESumowanie.Suma, false))
            .Grupuj("d.Id").Sortuj("MAX(d.DataWprowadzenia) DESC, MAX(d.NumerWewnetrzny_PelnaSygnatura)");

    /// <summary>
    /// Built directly rather than through DokumentyZPozycji because returns add the related sales
    /// document, reason and days since sale. It still groups positions by document with MAX on
    /// header fields.
    /// </summary>
    private static void ListaZwrotow(DefinicjaRaportu def)
    {
        def.Kolumna(new KolumnaRejestru("dok_id", "Id", "d.Id", EFormat.Liczba, ESumowanie.Brak, false).Ukryj())
           .Kolumna(new KolumnaRejestru("numer", "Numer", "MAX(d.NumerWewnetrzny_PelnaSygnatura)", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("typ", "Typ", "MAX(d.Symbol)", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("data", "Data zwrotu", "MAX(d.DataWprowadzenia)", EFormat.Data, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("kontrahent", "Klient", "MAX(k.NazwaSkrocona)", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("k"))
           .Kolumna(new KolumnaRejestru("dok_sprzedazy", "Do dokumentu", "MAX(ds.NumerWewnetrzny_PelnaSygnatura)", EFormat.Tekst, ESumowanie.Brak, false))
           .Kolumna(new KolumnaRejestru("przyczyna", "Przyczyna", "MAX(prz.Nazwa)", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("prz"))
           .Kolumna(new KolumnaRejestru("pozycje", "Pozycje", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, false))
           .Kolumna(new KolumnaRejestru("ilosc", "Zwrócono (ilość)", "SUM(w.il)", EFormat.Ilosc, ESumowanie.Suma, false))
           .Kolumna(new KolumnaRejestru("netto", "Wartość netto", "SUM(w.netto)", EFormat.Kwota, ESumowanie.Suma, false))
           .Kolumna(new KolumnaRejestru("dni", "Dni od sprzedaży", "MAX(w.dni)", EFormat.Dni, ESumowanie.Brak, false))
           .Grupuj("d.Id").Sortuj("MAX(d.DataWprowadzenia) DESC, MAX(d.NumerWewnetrzny_PelnaSygnatura)");
        // Return rows identify documents by dok_id like the other document lists.
        def.Drazenie = EDrazenie.Dokumenty;
    }

    /// <summary>Ruchy jednej dostawy w kolejności: przyjęcie, potem wszystko, co z niej poszło i kiedy —
    /// z kontrahentem, magazynem i netto sprzedaży albo zwrotu przypadającym na ten ruch.</summary>
    public static WynikRaportu RuchyDostawy(int partiaId, KontekstRaportu ctx, CancellationToken anulowanie)
    {
        // Ilość ze znakiem: dodatnia przy przyjęciu, zwrocie i przesunięciu na magazyn, ujemna przy wydaniach.
        // „Zostało z tego zapisu” tylko dla ruchów przychodowych.
        var sql = $"""
SELECT k.data, CASE k.rodzaj WHEN 0 THEN 'przyjęcie' WHEN 1 THEN 'sprzedaż' WHEN 2 THEN 'wydanie bez faktury (WZ)' WHEN 3 THEN 'rozchód wewnętrzny (RW)'
         WHEN 4 THEN 'inne wydanie' WHEN 5 THEN 'zwrot od klienta' WHEN 6 THEN 'przesunięcie MM (wydanie)' ELSE 'przesunięcie MM (przyjęcie)' END AS ruch,
       k.numer AS dokument, ISNULL(kh.NazwaSkrocona, '') AS kontrahent, m.Nazwa AS magazyn,
       CASE WHEN k.rodzaj IN (0, 5, 7) THEN k.il ELSE -k.il END AS ilosc, k.il AS ilosc_ruchu,
       CASE WHEN k.rodzaj IN (0, 5, 7) THEN k.il - ISNULL((SELECT SUM(ro.Ilosc) FROM ModelDanychContainer.Rozchody ro WHERE ro.PrzychodZrodlowy_Id = k.ruch_id AND ro.Wydanie_Id IS NOT NULL), 0) END AS pozostalo,
       k.netto, k.dok_id
FROM ({Zrodla.SqlRuchyPartiiDrazenie}) k
LEFT JOIN ModelDanychContainer.Podmioty kh ON kh.Id = k.kontrahent_id
LEFT JOIN ModelDanychContainer.Magazyny m ON m.Id = k.magazyn_id
ORDER BY k.data, k.rodzaj, k.ruch_id
""";
        // The batch id is the only parameter, bound as "partia". Incoming movements (rodzaj 0, 5,
        // 7 per the CASE labels) get a positive quantity and a remainder. For example, a receipt
        // of 10 with issues of 3 and 2 recorded against it shows +10 and a remainder of 5, while a
        // sale of 3 shows −3. Sorting by date, then rodzaj, then ruch_id puts a same-day receipt
        // before the issues from it.
        var tabela = ctx.Wykonaj(sql, new Dictionary<string, object?> { ["partia"] = partiaId }, anulowanie);
        // The SQL text is returned with the table. Summing ilosc gives the stock left today, while
        // ilosc_ruchu keeps the unsigned size of each movement.
        return new WynikRaportu
        {
            Tabela = tabela,
            Sql = sql,
            Kolumny =
            {
                new KolumnaWyniku { Nazwa = "data", Naglowek = "Data", Format = EFormat.Data, Wymiar = true },
                new KolumnaWyniku { Nazwa = "ruch", Naglowek = "Ruch", Format = EFormat.Tekst, Wymiar = true },
                new KolumnaWyniku { Nazwa = "dokument", Naglowek = "Dokument", Format = EFormat.Tekst, Wymiar = true },
                new KolumnaWyniku { Nazwa = "kontrahent", Naglowek = "Kontrahent", Format = EFormat.Tekst, Wymiar = true },
                new KolumnaWyniku { Nazwa = "magazyn", Naglowek = "Magazyn", Format = EFormat.Tekst, Wymiar = true },
                new KolumnaWyniku { Nazwa = "ilosc", Naglowek = "Ilość (+ / −)", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma, Opis = "+ przyjęcie, zwrot i przesunięcie na magazyn; − sprzedaż, wydania i przesunięcie z magazynu. Suma = na stanie dziś." },
                new KolumnaWyniku { Nazwa = "ilosc_ruchu", Naglowek = "Ilość ruchu", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Brak },
                new KolumnaWyniku { Nazwa = "pozostalo", Naglowek = "Zostało z tego zapisu", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma },
                new KolumnaWyniku { Nazwa = "netto", Naglowek = "Netto sprzedaży (PLN)", Format = EFormat.Kwota, Sumowanie = ESumowanie.Brak, Opis = "Wartość netto sprzedaży albo zwrotu przypadająca na ten ruch." },
                new KolumnaWyniku { Nazwa = "dok_id", Naglowek = "Id", Format = EFormat.Liczba, Ukryta = true },
            },
        };
    }

    /// <summary>Pozycje dokumentu liczone tak, jak w raportach: netto i brutto po rabacie przeliczone kursem na PLN,
    /// koszt i marża, a przy korekcie — różnica.</summary>
    public static WynikRaportu PozycjeDokumentu(int dokId, KontekstRaportu ctx, CancellationToken anulowanie)
    {
        // A const interpolated string, so SqlWspolne.SkadPozycji must itself be a constant. For
        // corrections, quantity and cost are the recorded differences (0 when missing). Cost comes
        // from w for the DokumentDS/DokumentKDS classes and from the warehouse cost otherwise.
        // Margin is NULL outside those two classes. VAT is shown as a percentage, e.g. a rate of
        // 0.23 gives 23.
        const string sql = $"""
SELECT p.LP AS lp, COALESCE(t.Symbol, ah.Symbol) AS symbol, COALESCE(t.Nazwa, ah.Nazwa) AS nazwa, jm.Symbol AS jm,
       CASE WHEN x.korekta = 0 THEN p.Ilosc ELSE ISNULL(pk.IloscRoznica, 0) END AS ilosc,
       p.Cena_NettoPoRabacie AS cena, w.rabat_proc AS rabat, w.netto, w.brutto,
       CASE WHEN d.KlasaDokumentu IN ('DokumentDS', 'DokumentKDS') THEN w.koszt
            WHEN x.korekta = 1 THEN ISNULL(pk.KosztMagazynowyRoznicaIlosciowa, 0) + ISNULL(pk.KosztMagazynowyRoznicaWartosciowa, 0)
            ELSE p.KosztMagazynowy END AS koszt,
       CASE WHEN d.KlasaDokumentu IN ('DokumentDS', 'DokumentKDS') THEN w.netto - w.koszt END AS marza,
       vp.Stawka * 100 AS vat, CASE WHEN x.korekta = 1 THEN 'korekta (różnica)' WHEN w.szac = 1 THEN 'koszt szacowany' ELSE '' END AS status
{SqlWspolne.SkadPozycji}
WHERE d.Id = @dok
ORDER BY p.LP, p.Id
""";
        // The document id is bound as @dok. The same SkadPozycji source is used, so amounts match
        // the report figures.
        var tabela = ctx.Wykonaj(sql, new Dictionary<string, object?> { ["dok"] = dokId }, anulowanie);
        // Lp is the only non-dimension column without a summing rule besides price, discount and
        // VAT, which would be meaningless as totals.
        return new WynikRaportu
        {
            Tabela = tabela,
            Sql = sql,
            Kolumny =
            {
                new KolumnaWyniku { Nazwa = "lp", Naglowek = "Lp", Format = EFormat.Liczba },
                new KolumnaWyniku { Nazwa = "symbol", Naglowek = "Symbol", Format = EFormat.Tekst, Wymiar = true },
                new KolumnaWyniku { Nazwa = "nazwa", Naglowek = "Nazwa", Format = EFormat.Tekst, Wymiar = true },
                new KolumnaWyniku { Nazwa = "jm", Naglowek = "Jm", Format = EFormat.Tekst, Wymiar = true },
                new KolumnaWyniku { Nazwa = "ilosc", Naglowek = "Ilość", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma },
                new KolumnaWyniku { Nazwa = "cena", Naglowek = "Cena netto", Format = EFormat.Kwota, Opis = "Cena po rabacie w walucie dokumentu." },
                new KolumnaWyniku { Nazwa = "rabat", Naglowek = "Rabat %", Format = EFormat.Procent },
                new KolumnaWyniku { Nazwa = "netto", Naglowek = "Netto (PLN)", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma },
                new KolumnaWyniku { Nazwa = "brutto", Naglowek = "Brutto (PLN)", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma },
                new KolumnaWyniku { Nazwa = "koszt", Naglowek = "Koszt", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma, Opis = "Sprzedaż: koszt, od którego nexo liczy marżę; dokumenty magazynowe: koszt magazynowy." },
                new KolumnaWyniku { Nazwa = "marza", Naglowek = "Marża", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma },
                new KolumnaWyniku { Nazwa = "vat", Naglowek = "VAT %", Format = EFormat.Procent },
                new KolumnaWyniku { Nazwa = "status", Naglowek = "Uwagi", Format = EFormat.Tekst, Wymiar = true },
            },
        };
    }

    /// <summary>Z których dostaw jest tego towaru dziś, na którym magazynie i po jakiej cenie przyjęcia.</summary>
    public static WynikRaportu DostawyTowaru(int twId, KontekstRaportu ctx, CancellationToken anulowanie)
    {
        // Receipts are grouped per batch and warehouse, and received minus issued gives the
        // remainder; HAVING keeps only groups with stock left. Unit price comes from the purchase
        // cost record with the highest Lp, multiplied by its rate, plus extra costs, divided by
        // quantity. For example, (100 × 4 + 20) / 10 = 42. Zero quantity gives a NULL price
        // through NULLIF. The CROSS APPLY drops batches with no cost record. The delivery date is
        // the earliest non-return receipt in the batch.
        const string sql = """
SELECT dp.data_przyjecia AS data, m.Nazwa AS magazyn, dok.numer AS dokument, pr.ilosc, pr.pozostalo,
       cp.cena, ROUND(pr.pozostalo * cp.cena, 2) AS wartosc, pa.Termin AS termin, DATEDIFF(day, dp.data_przyjecia, @dzis) AS wiek
FROM (SELECT p.Partia_Id, p.Magazyn_Id, SUM(p.Ilosc) AS ilosc, SUM(p.Ilosc - ISNULL(wy.ilosc, 0)) AS pozostalo, MIN(p.Id) AS id
      FROM ModelDanychContainer.Przychody p
      LEFT JOIN (SELECT PrzychodZrodlowy_Id, SUM(Ilosc) AS ilosc FROM ModelDanychContainer.Rozchody WHERE Wydanie_Id IS NOT NULL AND Asortyment_Id = @tw GROUP BY PrzychodZrodlowy_Id) wy
             ON wy.PrzychodZrodlowy_Id = p.Id
      WHERE p.Asortyment_Id = @tw
      GROUP BY p.Partia_Id, p.Magazyn_Id
      HAVING SUM(p.Ilosc - ISNULL(wy.ilosc, 0)) > 0) pr
JOIN ModelDanychContainer.Partie pa ON pa.Id = pr.Partia_Id
JOIN ModelDanychContainer.Przyjecia pp ON pp.Id = pa.Przyjecie_Id
CROSS APPLY (SELECT TOP 1 k.Wartosc, k.Kurs, k.Ilosc FROM ModelDanychContainer.KosztyZakupu k
             WHERE k.Id = pp.KosztPierwotny_Id OR k.PrzyjecieDlaKtoregoKorekta_Id = pp.Id ORDER BY k.Lp DESC) kz
OUTER APPLY (SELECT SUM(x.Wartosc * x.Kurs) AS wartosc FROM ModelDanychContainer.KosztyDodatkowe x WHERE x.Przyjecie_Id = pp.Id) kd
CROSS APPLY (SELECT (kz.Wartosc * kz.Kurs + ISNULL(kd.wartosc, 0)) / NULLIF(kz.Ilosc, 0) AS cena) cp
OUTER APPLY (SELECT MIN(p2.Data) AS data_przyjecia FROM ModelDanychContainer.Przychody p2 WHERE p2.Partia_Id = pr.Partia_Id AND p2.Zwrot_Id IS NULL) dp
OUTER APPLY (SELECT TOP 1 d.NumerWewnetrzny_PelnaSygnatura AS numer FROM ModelDanychContainer.PozycjeDokumentu pd
             JOIN ModelDanychContainer.Dokumenty d ON d.Id = pd.Dokument_Id WHERE pd.Przyjecie_Id = pp.Id ORDER BY d.Id) dok
LEFT JOIN ModelDanychContainer.Magazyny m ON m.Id = pr.Magazyn_Id
ORDER BY dp.data_przyjecia, pr.id
""";
        // Age is counted up to ctx.Dzis, passed as @dzis, so it follows the context's date rather
        // than the server clock.
        var tabela = ctx.Wykonaj(sql, new Dictionary<string, object?> { ["tw"] = twId, ["dzis"] = ctx.Dzis }, anulowanie);
        // Value is rounded to 2 places per row, so the column total is a sum of rounded values.
        return new WynikRaportu
        {
            Tabela = tabela,
            Sql = sql,
            Kolumny =
            {
                new KolumnaWyniku { Nazwa = "data", Naglowek = "Data dostawy", Format = EFormat.Data, Wymiar = true },
                new KolumnaWyniku { Nazwa = "magazyn", Naglowek = "Magazyn", Format = EFormat.Tekst, Wymiar = true },
                new KolumnaWyniku { Nazwa = "dokument", Naglowek = "Dokument przyjęcia", Format = EFormat.Tekst, Wymiar = true },
                new KolumnaWyniku { Nazwa = "ilosc", Naglowek = "Przyjęto na magazyn", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma },
                new KolumnaWyniku { Nazwa = "pozostalo", Naglowek = "Pozostało", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma },
                new KolumnaWyniku { Nazwa = "cena", Naglowek = "Cena przyjęcia", Format = EFormat.Kwota },
                new KolumnaWyniku { Nazwa = "wartosc", Naglowek = "Wartość", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma },
                new KolumnaWyniku { Nazwa = "termin", Naglowek = "Termin ważności", Format = EFormat.Data },
                new KolumnaWyniku { Nazwa = "wiek", Naglowek = "Wiek (dni)", Format = EFormat.Dni },
            },
        };
    }

    /// <summary>Kiedy spłacono daną ratę i jak po terminie — rozliczenia, które cięły tę ratę, z datą, kwotą i rodzajem.</summary>
    public static WynikRaportu SplatyRozrachunku(int rozrachunekId, KontekstRaportu ctx, CancellationToken anulowanie)
    {
        // Lists settlement positions on all schedule entries of one rozrachunek, taking only
        // sessions whose Status is 0. Delay is days from the due date to the settlement date,
        // negative when paid early. The counterpart is the first other position (lowest Id) in the
        // same settlement; its document number, or its source-document text, shows where the
        // amount was settled from.
        const string sql = """
SELECT l.DataRozliczenia AS data, COALESCE(dd.NumerWewnetrzny_PelnaSygnatura, r2.DokumentZrodlowy) AS dokument, pr.Kwota AS kwota, rw.Symbol AS waluta,
       DATEDIFF(day, h.TerminPlatnosci, l.DataRozliczenia) AS opoznienie,
       CASE l.RodzajRozliczenia WHEN 2 THEN 'korekta dokumentu' WHEN 3 THEN 'kompensata' ELSE CASE se.Typ WHEN 0 THEN 'spłata' WHEN 1 THEN 'umorzenie' ELSE 'inne' END END AS rodzaj
FROM ModelDanychContainer.PozycjeRozliczen pr
JOIN ModelDanychContainer.Rozliczenia l ON l.Id = pr.Rozliczenie_Id
JOIN ModelDanychContainer.SesjeRozliczeniowe se ON se.Id = l.Sesja_Id AND se.Status = 0
JOIN ModelDanychContainer.PozycjeHarmonogramowRozrachunkow h ON h.Id = pr.PozycjaHarmonogramuRozrachunku_Id
JOIN ModelDanychContainer.Rozrachunki r ON r.Id = h.Rozrachunek_Id
JOIN ModelDanychContainer.Waluty rw ON rw.Id = r.Waluta_Id
OUTER APPLY (SELECT TOP 1 r3.Id FROM ModelDanychContainer.PozycjeRozliczen p2
             JOIN ModelDanychContainer.PozycjeHarmonogramowRozrachunkow h2 ON h2.Id = p2.PozycjaHarmonogramuRozrachunku_Id
             JOIN ModelDanychContainer.Rozrachunki r3 ON r3.Id = h2.Rozrachunek_Id
             WHERE p2.Rozliczenie_Id = pr.Rozliczenie_Id AND p2.Id <> pr.Id ORDER BY p2.Id) drugi
LEFT JOIN ModelDanychContainer.Rozrachunki r2 ON r2.Id = drugi.Id
LEFT JOIN ModelDanychContainer.Dokumenty dd ON dd.Id = r2.Dokument_Id
WHERE r.Id = @id
ORDER BY l.DataRozliczenia, pr.Id
""";
        // The rozrachunek id is bound as @id. Rows are ordered by settlement date, then position
        // id.
        var tabela = ctx.Wykonaj(sql, new Dictionary<string, object?> { ["id"] = rozrachunekId }, anulowanie);
        // Amounts stay in the rozrachunek's currency, with that currency shown alongside. The
        // kwota total is meaningful only because every row shares that one currency.
        return new WynikRaportu
        {
            Tabela = tabela,
            Sql = sql,
            Kolumny =
            {
                new KolumnaWyniku { Nazwa = "data", Naglowek = "Data rozliczenia", Format = EFormat.Data, Wymiar = true },
                new KolumnaWyniku { Nazwa = "dokument", Naglowek = "Rozliczono z", Format = EFormat.Tekst, Wymiar = true },
                new KolumnaWyniku { Nazwa = "rodzaj", Naglowek = "Rodzaj", Format = EFormat.Tekst, Wymiar = true },
                new KolumnaWyniku { Nazwa = "kwota", Naglowek = "Kwota (waluta rozrachunku)", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma },
                new KolumnaWyniku { Nazwa = "waluta", Naglowek = "Waluta", Format = EFormat.Tekst, Wymiar = true },
                new KolumnaWyniku { Nazwa = "opoznienie", Naglowek = "Opóźnienie (dni)", Format = EFormat.Dni },
            },
        };
    }
}
