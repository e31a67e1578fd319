/*
 * Defines three return reports, grouped by month, by product and by customer, that share one set
 * of measures, dimensions and filters over the returns source, and then adds sales-based return
 * rates to each. After the returns aggregate runs, DoliczSprzedaz first inserts a whole-report
 * return-rate tile. Then, if every grouping dimension also exists in a sales definition built on
 * first use, it runs a sales aggregate with the same dimensions and filters and joins it to the
 * returns rows by key. SekcjaKarty builds the customer-card rows from a separate definition that
 * is also built once, is filtered by customer id, and is paired with a sales total for the same
 * period.
 */
using System.Data;
using System.Globalization;

namespace BI.Dane.Raporty.Definicje;

/// <summary>
/// Raporty zwrotów — pozycje korekt faktur i zwrotów do paragonów (<see cref="Zrodla.Zwroty"/>).
/// Wskaźnik zwrotów = zwroty / sprzedaż netto (faktury i paragony, bez korekt) w tym samym okresie i z tymi samymi filtrami (kafel i kolumny przy zgodnych wymiarach).
/// Czas od sprzedaży do zwrotu to różnica dat dokumentu zwrotu i dokumentu sprzedaży w dniach.
/// </summary>
public static class DefinicjeZwrotow
{
    /// <summary>
    /// Each call fetches the catalogue entry by id and decorates it; the three reports differ only
    /// in default dimension, sort measure and chart type.
    /// </summary>
    public static void Konfiguruj()
    {
        Zwroty("ZWR-01", wymiar: "miesiac", miaraSortujaca: "zwroty_netto", EWykres.Slupki)
            .Objasnij("Zwroty od klientów: pozycje korekt faktur (KFS, KFM…) i zwrotów do paragonów (ZW) ze zmniejszeniem ilości — korekty samej ceny nie są zwrotem towaru i tu nie wchodzą. Kafel „Wskaźnik zwrotów” = wartość zwrotów / sprzedaż netto (faktury i paragony) w tym samym okresie i z tymi samymi filtrami; kolumny „Zwroty % sprzedaży” są przy grupowaniu po czasie, asortymencie, kliencie, magazynie i handlowcu. Grupuj po „Przyczyna zwrotu” (przyczyna korekty z nexo), „Czas od sprzedaży do zwrotu” (do 14 dni = odstąpienie od umowy) albo „Rodzaj zwrotu”. Dwuklik → dokumenty zwrotu, potem ich pozycje.");

        Zwroty("ZWR-02", wymiar: "towar", miaraSortujaca: "zwroty_il", EWykres.Pareto)
            .Objasnij("Asortyment, który klienci zwracają najczęściej: ilość i wartość zwrotów, liczba dokumentów zwrotu i wskaźnik zwrotów (zwroty / sprzedaż tego asortymentu w okresie). Wysoki wskaźnik przy dużej sprzedaży = problem z jakością albo opisem; dodaj „Przyczyna zwrotu” jako drugi poziom, żeby zobaczyć dlaczego. Która dostawa (partia) wraca — raport „Zwroty wg dostaw”. Dwuklik → dokumenty zwrotu.");

        Zwroty("ZWR-03", wymiar: "kontrahent", miaraSortujaca: "zwroty_netto", EWykres.SlupkiPoziome)
            .Objasnij("Klienci, którzy najczęściej zwracają: wartość i liczba zwrotów oraz wskaźnik zwrotów (zwroty / zakupy klienta w okresie). Klient z wysokim wskaźnikiem zwrotów obniża realną marżę — sprawdź go w karcie klienta (sekcja „Zwroty”). Zwroty do paragonów bez kontrahenta są w wierszu „(brak)”. Dwuklik → dokumenty zwrotu klienta.");
    }

    /// <summary>
    /// Every report gets the same source, measures, dimensions and filters, four KPI tiles, and a
    /// default period of the last 365 days. SpadekDobry lists the measures where a fall counts as
    /// good. Potem hooks DoliczSprzedaz as the step after the aggregate; that step adds the tile
    /// and the sales columns.
    /// </summary>
    private static DefinicjaRaportu Zwroty(string id, string wymiar, string miaraSortujaca, EWykres wykres) =>
        KatalogRaportow.Znajdz(id)
            .Agregat(Zrodla.Zwroty)
            .Miary_(MiaryZwrotow())
            .Wymiary_(WymiaryZwrotow())
            .Filtry_(FiltryZwrotow())
            .Domyslnie(wymiar)
            .SortujPo(miaraSortujaca)
            .Kafle("zwroty_netto", "zwroty_il", "dokumenty", "sr_dni")
            .SpadekDobry("zwroty_netto", "zwroty_il", "dokumenty", "zwroty_brutto", "koszt")
            .Wykres(wykres)
            .Drazenie_(EDrazenie.Dokumenty)
            .Okres(EPresetOkresu.Ostatnie365Dni)
            .Potem(DoliczSprzedaz)
            .AllInclusive();

    private static IEnumerable<Miara> MiaryZwrotow()
    {
        yield return new Miara("zwroty_netto", "Wartość zwrotów netto", "SUM(w.netto)", EFormat.Kwota, ESumowanie.Suma, true, "Wartość netto zwróconych pozycji (różnica korekty) w PLN.");
        yield return new Miara("zwroty_il", "Zwrócono (ilość)", "SUM(w.il)", EFormat.Ilosc, ESumowanie.Suma, true, "Ilość zwróconego towaru w jednostce podstawowej.");
        // A distinct document count cannot be added across rows, because one document can appear
        // in several groups, so it has no total (ESumowanie.Brak).
        yield return new Miara("dokumenty", "Dokumenty zwrotu", "COUNT(DISTINCT d.Id)", EFormat.Liczba, ESumowanie.Brak, true);
        yield return new Miara("klienci", "Klienci", "COUNT(DISTINCT d.PodmiotId)", EFormat.Liczba, ESumowanie.Brak);
        yield return new Miara("towary", "Asortymenty", "COUNT(DISTINCT p.AsortymentAktualnyId)", EFormat.Liczba, ESumowanie.Brak);
        yield return new Miara("pozycje", "Pozycje zwrotu", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma);
        yield return new Miara("zwroty_brutto", "Wartość zwrotów brutto", "SUM(w.brutto)", EFormat.Kwota, ESumowanie.Suma);
        yield return new Miara("koszt", "Koszt zwróconego towaru", "SUM(w.koszt)", EFormat.Kwota, ESumowanie.Suma, false, "Koszt własny (dla marży) towaru przyjętego z powrotem na magazyn.");
        // dni_il and il_z_dniami are the numerator and denominator of sr_dni, so that totals can
        // be recomputed from them.
        yield return new Miara("dni_il", "Σ dni × ilość", "SUM(w.dni * w.il)", EFormat.Liczba, ESumowanie.Suma);
        yield return new Miara("il_z_dniami", "Ilość ze znaną datą sprzedaży", "SUM(CASE WHEN w.dni IS NOT NULL THEN w.il ELSE 0 END)", EFormat.Ilosc, ESumowanie.Suma);
        // Quantity-weighted mean. Example: 2 units at 10 days and 1 unit at 40 days gives (20 +
        // 40) / 3 = 20 days. Rows with no sale date (w.dni NULL) drop out of both sums, and NULLIF
        // gives NULL instead of dividing by zero when no quantity has a known date. With Przelicz,
        // totals are recomputed from the two helper sums rather than added up row by row.
        yield return new Miara("sr_dni", "Średni czas do zwrotu (dni)", "SUM(w.dni * w.il) / NULLIF(SUM(CASE WHEN w.dni IS NOT NULL THEN w.il ELSE 0 END), 0)", EFormat.Dni, ESumowanie.Przelicz, true, "Dni od faktury / paragonu do zwrotu, średnio (ważone ilością).")
            .Przelicz("dni_il", "il_z_dniami");
        yield return new Miara("max_dni", "Najdłuższy czas do zwrotu (dni)", "MAX(w.dni)", EFormat.Dni, ESumowanie.Max);
    }

    private static IEnumerable<Wymiar> WymiaryZwrotow()
    {
        // Needs the join alias prz. A position without a correction reason is grouped under '(nie
        // podano)'.
        yield return new Wymiar("przyczyna", "Przyczyna zwrotu", "pk.PrzyczynaKorekty_Id", "ISNULL(prz.Nazwa, '(nie podano)')", EGranulacja.Brak)
            .Wymaga("prz")
            .ZOpisem("Przyczyna korekty z pozycji korekty (słownik „Przyczyny korekt” nexo).", wieleDoWielu: false);
        // The key is the document symbol. Documents with SposobKorygowania 2 get the
        // receipt-return label and all others get the invoice-correction label, each with the
        // symbol appended.
        yield return new Wymiar("rodzaj_zwrotu", "Rodzaj zwrotu", "d.Symbol", "CASE WHEN d.SposobKorygowania = 2 THEN 'zwrot do paragonu (' + d.Symbol + ')' ELSE 'korekta faktury (' + d.Symbol + ')' END", EGranulacja.Brak);
        // Numeric keys keep the buckets in order, and the bounds are inclusive. Example: 14 days
        // goes to 1, 15 days to 2, 91 days to 5. No linked sale (NULL) goes to 9, which sorts
        // last.
        yield return new Wymiar("dni_do_zwrotu", "Czas od sprzedaży do zwrotu", "CASE WHEN w.dni IS NULL THEN 9 WHEN w.dni <= 14 THEN 1 WHEN w.dni <= 30 THEN 2 WHEN w.dni <= 60 THEN 3 WHEN w.dni <= 90 THEN 4 ELSE 5 END", "CASE WHEN w.dni IS NULL THEN '9. brak dokumentu sprzedaży' WHEN w.dni <= 14 THEN '1. do 14 dni' WHEN w.dni <= 30 THEN '2. 15–30 dni' WHEN w.dni <= 60 THEN '3. 31–60 dni' WHEN w.dni <= 90 THEN '4. 61–90 dni' ELSE '5. ponad 90 dni' END", EGranulacja.Brak);
        yield return new Wymiar("dok_sprzedazy", "Dokument sprzedaży (zwracany)", "ds.Id", "ds.NumerWewnetrzny_PelnaSygnatura", EGranulacja.Brak);

        foreach (var w in Wspolne.Towar(pozycje: true))
            yield return w;
        foreach (var w in Wspolne.Kontrahent("Klient"))
            yield return w;
        foreach (var w in Wspolne.Czas())
            yield return w;
        // Takes the shared document dimensions except typdok and poziomcen.
        foreach (var w in Wspolne.Dokument().Where(x => x.Id is not "typdok" and not "poziomcen"))
            yield return w;

    }

    private static IEnumerable<DefinicjaFiltru> FiltryZwrotow()
    {
        // {p} is replaced by the filter value, matched with LIKE against the full number of the
        // returned sales document.
        yield return new DefinicjaFiltru("numer_sprz_txt", "Numer dokumentu sprzedaży", ETypFiltru.Tekst, "ds.NumerWewnetrzny_PelnaSygnatura LIKE {p}");
        // Shared document filters over sales document types, without poziomcen.
        foreach (var f in Wspolne.FiltryDokumentu(ESlownik.TypyDokSprzedazy).Where(x => x.Id != "poziomcen"))
            yield return f;
        foreach (var f in Wspolne.FiltryKontrahenta())
            yield return f;
        foreach (var f in Wspolne.FiltryTowaru())
            yield return f;
    }

    // definicja sprzedaży do wskaźnika zwrotów: sprzedaż bez korekt, z wymiarami czasu, dokumentu, klienta i asortymentu
    // oraz filtrem kontrahenta po id
    private static DefinicjaRaportu? _sprzedaz;
    /// <summary>
    /// Built on first call and reused. Its dimension and filter ids must match the returns reports,
    /// because DoliczSprzedaz joins on dimension keys and ParametrySprzedazy copies filters by id.
    /// The extra kh_id filter serves SekcjaKarty.
    /// </summary>
    private static DefinicjaRaportu SprzedazDef() => _sprzedaz ??= new DefinicjaRaportu("ZWR#sprzedaz", EModul.Dokumenty, "", "Sprzedaż do wskaźnika zwrotów", "", false)
        .Agregat(Zrodla.Sprzedaz)
        .Miara(new Miara("sprz_il", "Sprzedano (ilość)", "SUM(w.ilosc)", EFormat.Ilosc, ESumowanie.Suma, true))
        .Miara(new Miara("sprz_netto", "Sprzedaż netto", "SUM(w.netto)", EFormat.Kwota, ESumowanie.Suma, true))
        .Wymiary_(Wspolne.Czas())
        .Wymiary_(Wspolne.Dokument())
        .Wymiary_(Wspolne.Kontrahent("Klient"))
        .Wymiary_(Wspolne.Towar(pozycje: true))
        .Filtry_(Wspolne.FiltryDokumentu(ESlownik.TypyDokSprzedazy))
        .Filtry_(Wspolne.FiltryKontrahenta())
        .Filtry_(Wspolne.FiltryTowaru())
        .Filtr(new DefinicjaFiltru("kh_id", "Kontrahent (id)", ETypFiltru.Wartosc, "d.PodmiotId = {p}"));

    /// <summary>
    /// Clones the report parameters so the period and filters carry over, then forces the given
    /// dimensions, the two sales measures, no comparison and no pivot. ZKorektami = false leaves
    /// corrections out of sales.
    /// </summary>
    private static ParametryRaportu ParametrySprzedazy(ParametryRaportu par, IList<string> wymiary)
    {
        var def = SprzedazDef();
        var p = par.Klon();
        p.Wymiary = [.. wymiary];
        p.Miary = ["sprz_il", "sprz_netto"];
        p.Porownanie = EPorownanie.Brak;
        p.Przestawna = EGranulacja.Brak;
        p.ZKorektami = false;
        // A typdok filter is never passed on, and filters the sales definition does not know are
        // dropped, so sales can cover more than the filtered returns.
        p.Filtry = [.. par.Filtry.Where(f => f.Id != "typdok" && def.Filtry.Any(x => x.Id == f.Id))];
        return p;
    }

    private static void DoliczSprzedaz(WynikRaportu w, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
    {
        var wspolne = w.KolumnyWymiarow.Select(k => k.WymiarId).ToList();
        // The tile is added before the early exits, so it appears even for pivot, ungrouped or
        // empty results.
        DoliczKafelWskaznika(w, par, ctx, ct);
        // Per-row columns are skipped for a pivot, a result with no grouping, or an empty table.
        if (par.Przestawna != EGranulacja.Brak || wspolne.Count == 0 || w.Tabela.Rows.Count == 0)
            return;
        // Grouping by a returns-only dimension such as przyczyna or dni_do_zwrotu has no sales
        // counterpart, so a warning is added and only the tile remains.
        if (wspolne.Any(id => id == null || SprzedazDef().Wymiary.All(x => x.Id != id)))
        {
            w.Ostrzezenia.Add("Wskaźnik zwrotów per wiersz jest przy grupowaniu po czasie, asortymencie, kliencie i dokumencie (magazyn, handlowiec) — przy przyczynie, rodzaju i czasie zwrotu sprzedaż nie ma odpowiednika; kafel „Wskaźnik zwrotów” dotyczy całego raportu.");
            return;
        }
        // Sales are grouped by exactly the same dimension ids as the returns rows, so the row keys
        // can match.
        var sprz = SilnikRaportow.WykonajAgregat(SprzedazDef(), ParametrySprzedazy(par, wspolne), ctx, ct);
        var kluczeSprz = sprz.KolumnyWymiarow.Select(k => k.KolumnaKlucza ?? k.Nazwa).ToList();
        // klucz wiersza bierze kolumnę klucza wymiaru (id), gdy ją ma — sama etykieta nie musi rozróżniać wierszy
        Dictionary<string, DataRow> Indeksuj(DataTable t, IReadOnlyList<string> kolumny)
        {
            var d = new Dictionary<string, DataRow>(StringComparer.Ordinal);
            foreach (DataRow r in t.Rows)
                d[Wspolne.KluczWiersza(r, kolumny)] = r;
            return d;
        }
        var slownik = Indeksuj(sprz.Tabela, kluczeSprz);
        var kluczeZw = w.KolumnyWymiarow.Select(k => k.KolumnaKlucza ?? k.Nazwa).ToList();
        // The columns are added to the whole table, so returns rows without a matching sales row
        // keep DBNull in all four.
        foreach (var kol in new[] { "sprz_il", "sprz_netto", "zwroty_proc_il", "zwroty_proc" })
            w.Tabela.Columns.Add(kol, typeof(decimal));
        foreach (DataRow r in w.Tabela.Rows)
        {
            // A returns group with no sales in the period (for example a product sold before the
            // period) gets no sales or percentages.
            if (!slownik.TryGetValue(Wspolne.KluczWiersza(r, kluczeZw), out var s))
                continue;
            r["sprz_il"] = s["sprz_il"];
            r["sprz_netto"] = s["sprz_netto"];
            r["zwroty_proc_il"] = Procent(r, "zwroty_il", s, "sprz_il");
            r["zwroty_proc"] = Procent(r, "zwroty_netto", s, "sprz_netto");
        }
        // The two percentage columns use Przelicz with LicznikId/MianownikId, so their totals are
        // recomputed from the summed numerator and denominator rather than added up.
        w.Kolumny.Add(new KolumnaWyniku
        {
            Nazwa = "sprz_il", Naglowek = "Sprzedano (ilość)", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma,
            Opis = "Ilość sprzedana w tym samym okresie (faktury, paragony — bez korekt).",
        });
        w.Kolumny.Add(new KolumnaWyniku
        {
            Nazwa = "sprz_netto", Naglowek = "Sprzedaż netto", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma,
            Opis = "Sprzedaż netto w tym samym okresie (bez korekt i zwrotów).",
        });
        w.Kolumny.Add(new KolumnaWyniku
        {
            Nazwa = "zwroty_proc_il", Naglowek = "Zwroty % sprzedaży (ilość)", Format = EFormat.Procent, Sumowanie = ESumowanie.Przelicz,
            LicznikId = "zwroty_il", MianownikId = "sprz_il", Opis = "Zwrócona ilość / sprzedana ilość × 100.",
        });
        w.Kolumny.Add(new KolumnaWyniku
        {
            Nazwa = "zwroty_proc", Naglowek = "Zwroty % sprzedaży (wartość)", Format = EFormat.Procent, Sumowanie = ESumowanie.Przelicz,
            LicznikId = "zwroty_netto", MianownikId = "sprz_netto", Opis = "Wartość zwrotów / sprzedaż netto × 100.",
        });
    }

    // licznik/mianownik: brak kolumny lub wartości licznika, mianownik NULL albo zero — wynik NULL
    private static object Procent(DataRow licznik, string kolLicznika, DataRow mianownik, string kolMianownika)
    {
        if (!licznik.Table.Columns.Contains(kolLicznika) || licznik[kolLicznika] is DBNull || mianownik[kolMianownika] is DBNull)
            return DBNull.Value;
        var m = Convert.ToDecimal(mianownik[kolMianownika], CultureInfo.InvariantCulture);
        // Example: 5 returned of 200 sold gives 5 / 200 × 100 = 2.5, rounded to 4 decimal places.
        return m == 0m ? DBNull.Value : Math.Round(Convert.ToDecimal(licznik[kolLicznika], CultureInfo.InvariantCulture) / m * 100m, 4);
    }

    /// <summary>
    /// Sales with no dimensions give one total row covering the report's period and the filters it
    /// can carry over.
    /// </summary>
    private static void DoliczKafelWskaznika(WynikRaportu w, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
    {
        // wskaźnik zwrotów = zwroty / sprzedaż netto w TYM SAMYM zakresie (okres, filtry raportu, sprzedaż bez korekt)
        var sprz = SilnikRaportow.WykonajAgregat(SprzedazDef(), ParametrySprzedazy(par, []), ctx, ct);
        // wartość zwrotów z kafla; bez kafla liczona osobnym agregatem bez wymiarów
        var parZ = par.Klon();
        parZ.Wymiary = [];
        parZ.Miary = ["zwroty_netto"];
        parZ.Porownanie = EPorownanie.Brak;
        parZ.Przestawna = EGranulacja.Brak;
        // Reuses the zwroty_netto tile when the result has one. Otherwise it runs ZWR-01 with no
        // dimensions under the same parameters. Wartosc turns a missing value into 0.
        var zwrotyNetto = w.Kpi.FirstOrDefault(k => k.Id == "zwroty_netto")?.Wartosc ?? Wartosc(SilnikRaportow.WykonajAgregat(KatalogRaportow.Znajdz("ZWR-01"), parZ, ctx, ct), "zwroty_netto");
        var sprzNetto = Wartosc(sprz, "sprz_netto");
        // Inserted at index 0 so it is the first tile. Example: returns 1 200 and sales 48 000
        // give 2.5; zero sales give null instead of a division.
        w.Kpi.Insert(0, new Kpi
        {
            Id = "wskaznik_zwrotow", Nazwa = "Wskaźnik zwrotów (wartość)",
            Wartosc = sprzNetto == 0m ? null : Math.Round(zwrotyNetto / sprzNetto * 100m, 4),
            Format = EFormat.Procent, WzrostDobry = false,
            Opis = $"Wartość zwrotów / sprzedaż netto (faktury i paragony bez korekt) w okresie i z filtrami raportu × 100; sprzedaż: {sprzNetto.ToString("N2", CultureInfo.CurrentCulture)} zł.",
        });
    }

    /// <summary>
    /// Reads the first row of a one-row aggregate as a decimal. No rows, no such column or DBNull
    /// all give 0, so callers cannot tell missing data from a real zero.
    /// </summary>
    private static decimal Wartosc(WynikRaportu w, string kolumna) =>
        w.Tabela.Rows.Count > 0 && w.Tabela.Columns.Contains(kolumna) && w.Tabela.Rows[0][kolumna] is not DBNull ? Convert.ToDecimal(w.Tabela.Rows[0][kolumna], CultureInfo.InvariantCulture) : 0m;

    /// <summary>Sekcja karty kontrahenta (All Inclusive): wartość i liczba zwrotów, wskaźnik zwrotów (zwroty / sprzedaż netto), najczęściej zwracany asortyment i przyczyny w podanym okresie; bez zwrotów — jeden wiersz „brak zwrotów”.</summary>
    public static void SekcjaKarty(KontekstRaportu ctx, int khId, Okres okres, CancellationToken ct, Action<string, string, string, decimal?, decimal?, DateTime?> dodaj)
    {
        // Without the package, a single row pointing to it is emitted and no query runs.
        if (!ctx.PakietAllInclusive)
        {
            dodaj("9. Zwroty (24 mies.)", "Dostępne w pakiecie All Inclusive", "zwroty klienta: wartość, wskaźnik zwrotów, najczęściej zwracany asortyment i przyczyny (raporty sekcji „Zwroty”)", null, null, null);
            return;
        }
        // ZWR-03 serves only as the template for the card definition.
        var zwr = KatalogRaportow.Znajdz("ZWR-03");
        // filtr kontrahenta jest na dokumencie (d.PodmiotId)
        WynikRaportu Wynik(string? wymiar, params string[] miary)
        {
            // The report end date is set one day before okres.Do, and comparison is off.
            var par = new ParametryRaportu { Preset = EPresetOkresu.Wlasny, OkresOd = okres.Od, OkresDo = okres.Do.AddDays(-1), Porownanie = EPorownanie.Brak, Wymiary = wymiar == null ? [] : [wymiar], Miary = [.. miary] };
            par.Filtr("kh_id").Obiekt = khId;
            return SilnikRaportow.WykonajAgregat(DefinicjaKarty(zwr), par, ctx, ct);
        }
        var tot = Wynik(null, "zwroty_netto", "zwroty_il", "dokumenty", "sr_dni");
        // Sales for the same customer and period, without corrections, give the denominator of the
        // card's return rate.
        var parS = new ParametryRaportu { Preset = EPresetOkresu.Wlasny, OkresOd = okres.Od, OkresDo = okres.Do.AddDays(-1), Porownanie = EPorownanie.Brak, Wymiary = [], Miary = ["sprz_netto"], ZKorektami = false };
        parS.Filtr("kh_id").Obiekt = khId;
        var sprzNetto = Wartosc(SilnikRaportow.WykonajAgregat(SprzedazDef(), parS, ctx, ct), "sprz_netto");
        var zwrotyNetto = Wartosc(tot, "zwroty_netto");
        // The distinct document count read back as decimal is cast to int; zero means the customer
        // has no returns in the period.
        var dokZ = (int)Wartosc(tot, "dokumenty");
        if (dokZ == 0)
        {
            // With no return documents, exactly one row with value 0 is emitted and the product
            // and reason lists are skipped.
            dodaj("9. Zwroty (24 mies.)", "Zwroty", "brak zwrotów w 24 miesiącach", 0m, null, null);
            return;
        }
        // sr_dni is DBNull when none of the returned quantity has a known sale date, and then the
        // average-days part is left out of the text.
        var srDni = tot.Tabela.Rows[0]["sr_dni"];
        // The rate is shown as '-' when sales are zero, otherwise as a percentage with one decimal
        // place. Returns and sales values are also passed as the row's two numbers.
        dodaj("9. Zwroty (24 mies.)", "Zwroty",
              $"{dokZ} dok. zwrotu, {Wartosc(tot, "zwroty_il").ToString("#,##0.###", CultureInfo.CurrentCulture)} szt., " +
              $"wskaźnik zwrotów {(sprzNetto == 0m ? "-" : (zwrotyNetto / sprzNetto * 100m).ToString("0.0", CultureInfo.CurrentCulture) + " % zakupów")}" +
              $"{(srDni is DBNull ? "" : ", średnio " + Convert.ToDecimal(srDni, CultureInfo.InvariantCulture).ToString("0", CultureInfo.CurrentCulture) + " dni od zakupu")}",
              zwrotyNetto, sprzNetto, null);
        // Takes the first five rows in the order the engine returns them. The card definition
        // carries ZWR-03's sort measure (see DefinicjaKarty).
        foreach (DataRow r in Wynik("towar", "zwroty_il", "zwroty_netto").Tabela.Rows.Cast<DataRow>().Take(5))
            dodaj("9. Zwroty (24 mies.)", "Zwracany asortyment: " + r["towar"]?.ToString(), "ilość " + Convert.ToDecimal(r["zwroty_il"], CultureInfo.InvariantCulture).ToString("#,##0.###", CultureInfo.CurrentCulture), Convert.ToDecimal(r["zwroty_netto"], CultureInfo.InvariantCulture), null, null);
        // Up to five reasons, each with its document count and return value.
        foreach (DataRow r in Wynik("przyczyna", "zwroty_netto", "dokumenty").Tabela.Rows.Cast<DataRow>().Take(5))
            dodaj("9. Zwroty (24 mies.)", "Przyczyna: " + r["przyczyna"]?.ToString(), r["dokumenty"]?.ToString() + " dok.", Convert.ToDecimal(r["zwroty_netto"], CultureInfo.InvariantCulture), null, null);
    }

    /// <summary>
    /// Card definition, built once on first use and reused afterwards.
    /// </summary>
    private static DefinicjaRaportu? _karta;
    // definicja pod kontekst karty: źródło, miary, wymiary i sortowanie jak w raporcie, filtr kontrahenta
    private static DefinicjaRaportu DefinicjaKarty(DefinicjaRaportu zwr)
    {
        if (_karta != null)
            return _karta;
        // Copies only the source, measures and dimensions of the template and adds the kh_id
        // filter. It registers no Potem step, so card queries get no sales columns or return-rate
        // tile.
        _karta = new DefinicjaRaportu("ZWR#karta", EModul.Kontrahenci, "", "Zwroty klienta", "", false)
            .Agregat(zwr.Zrodlo)
            .Miary_(zwr.Miary)
            .Wymiary_(zwr.Wymiary)
            .Filtr(new DefinicjaFiltru("kh_id", "Kontrahent (id)", ETypFiltru.Wartosc, "d.PodmiotId = {p}"));
        // The sort measure is copied separately because the chain above does not carry it.
        _karta.MiaraSortujaca = zwr.MiaraSortujaca;
        return _karta;
    }
}
