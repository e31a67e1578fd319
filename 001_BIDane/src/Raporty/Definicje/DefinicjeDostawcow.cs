/*
 * Sets up two supplier reports, DST-03 and DST-04, in the report catalogue by building SQL
 * fragments into measures, a dimension and filters over the DostawyRozchod source. ZgodnoscSql
 * sorts each received row into one of four classes by comparing the document's party (alias d)
 * with the item's primary-supplier record (alias dsx). DeklSql yields the declared price only when
 * it is net and in PLN, and NULL otherwise. Most measures wrap these fragments in conditional
 * SUMs, so a row counts only when its class or declared price fits. Fragments that touch dsx or
 * wdd declare those joins through Wymaga.
 */
namespace BI.Dane.Raporty.Definicje;

/// <summary>
/// Raporty „Dostawy": dostawca w dokumentach przyjęcia (PZ / FZ) - wobec dostawców podstawowych z kartoteki
/// asortymentów, wobec cen deklarowanych.
/// </summary>
public static class DefinicjeDostawcow
{
    /// <summary>Zgodność dostawcy dokumentu z dostawcą podstawowym asortymentu: 1 podstawowy / 2 inny /
    /// 3 asortyment bez dostawcy podstawowego / 4 bez dostawcy (produkcja, przyjęcie bez kontrahenta).</summary>
    private const string ZgodnoscSql =
        "CASE WHEN d.PodmiotId IS NULL THEN 4 WHEN dsx.Podmiot_Id IS NULL THEN 3 WHEN d.PodmiotId = dsx.Podmiot_Id THEN 1 ELSE 2 END";

    /// <summary>Cena deklarowana u dostawcy podstawowego w PLN netto - tylko gdy podana netto i w PLN.</summary>
    private const string DeklSql =
        "CASE WHEN dsx.CenaDeklarowana > 0 AND ISNULL(dsx.CenaBrutto, 0) = 0 AND ISNULL(wdd.Symbol, 'PLN') = 'PLN' THEN dsx.CenaDeklarowana END";

    /// <summary>Wartość przyjętej partii w PLN netto.</summary>
    private const string WartoscPartii = "ROUND(a.Ilosc * cp.cena, 2)";

    /// <summary>Tolerancja różnicy cen: pół grosza.</summary>
    private const string TolerancjaCeny = "0.005";

    /// <summary>Miara: ilość przyjęta w danej zgodności z kartoteką.</summary>
    private static string IloscGdy(int zgodnosc)
        => $"SUM(CASE WHEN {ZgodnoscSql} = {zgodnosc} THEN a.Ilosc ELSE 0 END)";

    /// <summary>Miara ceny deklarowanej: suma tylko z dostaw z ceną deklarowaną w kartotece.</summary>
    private static string SumaGdyDeklarowana(string wyrazenie)
        => $"SUM(CASE WHEN {DeklSql} IS NOT NULL THEN {wyrazenie} ELSE 0 END)";

    /// <summary>Rejestruje raporty dostawców.</summary>
    public static void Konfiguruj()
    {
        // Each call looks up its report by id in KatalogRaportow and fills it in. Both reports
        // reuse the same dimension and shared filters.
        KonfigurujDostawcePodstawowego();
        KonfigurujCeneDeklarowana();
    }

    /// <summary>
    /// The key is the raw CASE number from 1 to 4. The label wraps that same CASE in parentheses
    /// and maps it through Zgodnosci. The WHEN order matters: a row without a document party gets 4
    /// before the primary supplier is checked. Example: PodmiotId 7 with primary supplier 7 gives
    /// key 1, "od dostawcy podstawowego"; PodmiotId 7 with primary supplier 9 gives 2.
    /// </summary>
    private static Wymiar WymiarZgodnosci() => new Wymiar(
            id: "zgodnosc",
            nazwa: "Dostawca wobec kartoteki",
            sqlKlucz: ZgodnoscSql,
            sqlEtykieta: DefinicjeDostaw.EtykietaCase(
                $"({ZgodnoscSql})",
                Zgodnosci),
            granulacja: EGranulacja.Brak)
        .Wymaga("dost")
        .ZOpisem(
            "Czy dostawca dokumentu przyjęcia (PZ / FZ) jest dostawcą podstawowym z kartoteki asortymentu, innym dostawcą, czy asortyment nie ma dostawcy podstawowego.");

    /// <summary>Filtry raportów kartoteki: dostawy + zgodność dostawcy + rozchód + dokument
    /// + kontrahenci i asortymenty.</summary>
    private static System.Collections.Generic.IEnumerable<DefinicjaFiltru> FiltryKartoteki()
    {
        // Shared delivery filters, given this report's table aliases "d", "fz" and "x".
        foreach (var f in DefinicjeDostaw.FiltryDostawy("d", "fz", "x"))
        {
            yield return f;
        }

        // On by default ("1"), so only rows whose document class is 'DokumentPZ' are kept. Class 4
        // then appears only for PZ documents without a party, unless the switch is turned off.
        yield return new DefinicjaFiltru(
                id: "tylko_zakupy",
                nazwa: "Tylko zakupy (PZ / FZ)",
                typ: ETypFiltru.Przelacznik,
                Sql: "d.KlasaDokumentu = 'DokumentPZ'",
                Domyslna: "1")
            .Wierzch()
            .ZOpisem(
                "Włączone: tylko dokumenty przyjęcia od dostawcy (PZ, także do FZ). Wyłączone: także produkcja (PW) i inne przyjęcia, które nie mają dostawcy.");
        // In the interpolated string, the doubled braces produce a literal "{in}" placeholder,
        // left in the template for the chosen keys. The choices come from Zgodnosci, so they are
        // the same values 1–4 that the CASE returns.
        yield return new DefinicjaFiltru(
                id: "zgodnosc",
                nazwa: "Dostawca wobec kartoteki",
                slownik: ESlownik.Brak,
                sqlSzablon: $"({ZgodnoscSql}) IN ({{in}})")
            { Pozycje = DefinicjeDostaw.Pozycje(Zgodnosci) }
            .Wymaga("dost")
            .Wierzch();
        // Shared outflow filters, called with zeSposobem set to false.
        foreach (var f in DefinicjeDostaw.FiltryRozchodu(zeSposobem: false))
        {
            yield return f;
        }

        foreach (var f in DefinicjeDostaw.FiltryDokumentuBezTypu())
        {
            yield return f;
        }

        // Contractor and item filters come last, after the report-specific ones.
        foreach (var f in Wspolne.FiltryKontrahenta())
        {
            yield return f;
        }

        foreach (var f in Wspolne.FiltryTowaru())
        {
            yield return f;
        }
    }

    /// <summary>Miary dostaw wobec dostawcy podstawowego.</summary>
    private static System.Collections.Generic.IEnumerable<Miara> MiaryDostawcyPodstawowego()
    {
        // Shared outflow measures, indexed by Id so selected ones can be placed among the new
        // measures. ToDictionary throws on a duplicate Id, and the indexer throws if an id such as
        // "przyjeto" is missing. Because this is an iterator, both happen only when the sequence
        // is enumerated.
        var bazowe = DefinicjeDostaw.MiaryRozchodu().ToDictionary(m => m.Id);
        yield return bazowe["przyjeto"];
        // IloscGdy(1) sums a.Ilosc only for rows classed 1; every other row adds 0.
        yield return new Miara(
            id: "od_podst",
            nazwa: "Od dostawcy podstawowego (ilość)",
            sql: IloscGdy(1),
            format: EFormat.Ilosc,
            sumowanie: ESumowanie.Suma,
            Domyslna: true,
            Opis: "Ilość przyjęta od dostawcy wskazanego w kartotece asortymentu jako podstawowy.").Wymaga("dost");
        yield return new Miara(
            id: "poza_podst",
            nazwa: "Od innego dostawcy (ilość)",
            sql: IloscGdy(2),
            format: EFormat.Ilosc,
            sumowanie: ESumowanie.Suma,
            Domyslna: true,
            Opis: "Ilość przyjęta od dostawcy innego niż podstawowy z kartoteki - zakupy poza umową lub nieaktualna kartoteka.").Wymaga("dost");
        // Class-2 quantity over all received quantity, including classes 3 and 4. Example: 30 of
        // 120 gives 25. NULLIF turns a zero total into NULL rather than a division error. Przelicz
        // names poza_podst and przyjeto so totals are recomputed from them rather than summed as
        // percentages.
        yield return new Miara(
            id: "poza_proc",
            nazwa: "Od innego dostawcy % przyjęcia",
            sql: $"{IloscGdy(2)} / NULLIF(SUM(a.Ilosc), 0) * 100",
            format: EFormat.Procent,
            sumowanie: ESumowanie.Przelicz,
            Domyslna: true,
            Opis: "Jaka część przyjętej ilości przyszła od innego dostawcy niż podstawowy.").Przelicz("poza_podst", "przyjeto").Wymaga("dost");
        yield return new Miara(
            id: "bez_podst",
            nazwa: "Asortyment bez dostawcy podstawowego (ilość)",
            sql: IloscGdy(3),
            format: EFormat.Ilosc,
            sumowanie: ESumowanie.Suma,
            Opis: "Przyjęcia asortymentu, który w kartotece nie ma dostawcy podstawowego - kandydat do uzupełnienia kartoteki.").Wymaga("dost");
        // Each row's value is rounded to the grosz before summing, the same expression as
        // WartoscPartii.
        yield return new Miara(
            id: "wart_poza",
            nazwa: "Wartość przyjęcia od innych dostawców",
            sql: $"SUM(CASE WHEN {ZgodnoscSql} = 2 THEN ROUND(a.Ilosc * cp.cena, 2) ELSE 0 END)",
            format: EFormat.Kwota,
            sumowanie: ESumowanie.Suma,
            Domyslna: true,
            Opis: "Ilość × cena przyjęcia partii dla dostaw od innego dostawcy niż podstawowy (PLN).").Wymaga("dost");
        yield return bazowe["wart_przyjecia"];
        // COUNT DISTINCT skips NULL, so rows without a party do not count. It uses only d and
        // needs no "dost" join. ESumowanie.Brak because one supplier can appear in several rows,
        // so adding row counts would count it twice.
        yield return new Miara(
            id: "dostawcy",
            nazwa: "Dostawcy (faktyczni)",
            sql: "COUNT(DISTINCT d.PodmiotId)",
            format: EFormat.Liczba,
            sumowanie: ESumowanie.Brak,
            Domyslna: true,
            Opis: "Ilu różnych dostawców dostarczało ten asortyment (dokumenty PZ / FZ).");
        // The CASE has no ELSE, so rows outside class 2 give NULL and drop out of the distinct
        // count.
        yield return new Miara(
            id: "dostawcy_inni",
            nazwa: "Inni dostawcy niż podstawowy",
            sql: $"COUNT(DISTINCT CASE WHEN {ZgodnoscSql} = 2 THEN d.PodmiotId END)",
            format: EFormat.Liczba,
            sumowanie: ESumowanie.Brak).Wymaga("dost");
        yield return bazowe["dostawy"];
    }

    /// <summary>Raport „Dostawcy wobec kartoteki": DST-03.</summary>
    private static void KonfigurujDostawcePodstawowego()
    {
        // Rows are grouped first by class, then by item, and sorted by poza_podst. SpadekDobry
        // marks a fall in the off-primary quantity and share as an improvement.
        KatalogRaportow
            .Znajdz("DST-03")
            .Agregat(Zrodla.DostawyRozchod)
            .Miary_(MiaryDostawcyPodstawowego())
            .Wymiar(WymiarZgodnosci())
            .Wymiary_(DefinicjeDostaw.WymiaryRozchodu())
            .Filtry_(FiltryKartoteki())
            .Domyslnie("zgodnosc", "towar")
            .SortujPo("poza_podst")
            .Kafle("przyjeto", "poza_podst", "poza_proc", "dostawcy")
            .SpadekDobry("poza_podst", "poza_proc")
            .Wykres(EWykres.SlupkiPoziome)
            .Drazenie_(EDrazenie.Partie)
            .Okres(EPresetOkresu.Ostatnie365Dni)
            .AllInclusive()
            .Objasnij(
                "Kartoteka asortymentu w nexo wskazuje dostawcę podstawowego. Raport zestawia go z dostawcą z dokumentów przyjęcia (PZ, FZ) z okresu u góry: ile przyjęto od dostawcy podstawowego, ile od innych dostawców (zakupy poza umową albo nieaktualna kartoteka) i ile przypada na asortyment, który dostawcy podstawowego w ogóle nie ma. Grupowanie: zgodność z kartoteką, potem asortyment; zmień na „Dostawca”, żeby zobaczyć, kto dostarcza cudzy asortyment, albo na „Producent”. Filtr „Dostawca wobec kartoteki” zostawia np. tylko dostawy od innych dostawców. Dwuklik pokazuje dostawy (partie) wiersza, potem każdy ruch z dostawy. Ceny wobec ceny deklarowanej u dostawcy podstawowego: raport „Cena przyjęcia a cena deklarowana”.");
    }

    /// <summary>Miary porównania cen.</summary>
    private static System.Collections.Generic.IEnumerable<Miara> MiaryCenyDeklarowanej()
    {
        // Unlike DST-03, this list defines its own wart_przyjecia below instead of taking the
        // shared one.
        var bazowe = DefinicjeDostaw.MiaryRozchodu().ToDictionary(m => m.Id);
        yield return bazowe["przyjeto"];
        yield return new Miara(
            id: "wart_przyjecia",
            nazwa: "Wartość przyjęcia",
            sql: $"SUM({WartoscPartii})",
            format: EFormat.Kwota,
            sumowanie: ESumowanie.Suma,
            Domyslna: true,
            Opis: "Ilość przyjęta × cena jednostkowa przyjęcia partii (PLN, po korektach kosztu i z kosztami dodatkowymi).");
        // Weighted average price. Example: 10 units at 2.00 and 30 at 3.00 give (20 + 90) / 40 =
        // 2.75. Przelicz recomputes it from the two sums on totals.
        yield return new Miara(
            id: "sr_cena",
            nazwa: "Średnia cena przyjęcia",
            sql: $"SUM({WartoscPartii}) / NULLIF(SUM(a.Ilosc), 0)",
            format: EFormat.Kwota,
            sumowanie: ESumowanie.Przelicz,
            Domyslna: true,
            Opis: "Wartość przyjęcia / ilość: średnia ważona cena jednostkowa (PLN netto).").Przelicz("wart_przyjecia", "przyjeto");
        // Only rows where DeklSql is not NULL add quantity. This is the denominator for the
        // declared-price comparison.
        yield return new Miara(
            id: "il_porown",
            nazwa: "Ilość z ceną deklarowaną",
            sql: SumaGdyDeklarowana("a.Ilosc"),
            format: EFormat.Ilosc,
            sumowanie: ESumowanie.Suma,
            Opis: "Ilość przyjęta asortymentu, który ma w kartotece cenę deklarowaną u dostawcy podstawowego (PLN netto) - tylko ona wchodzi do porównania.").Wymaga("dost", "wdd");
        yield return new Miara(
            id: "wart_porown",
            nazwa: "Wartość przyjęcia (porównywana)",
            sql: SumaGdyDeklarowana(WartoscPartii),
            format: EFormat.Kwota,
            sumowanie: ESumowanie.Suma,
            Opis: "Wartość przyjęcia dostaw z ceną deklarowaną w kartotece.").Wymaga("dost", "wdd");
        // Quantity times declared price, rounded per row. Rows without a declared price add 0.
        yield return new Miara(
            id: "wart_dekl",
            nazwa: "Wartość wg ceny deklarowanej",
            sql: SumaGdyDeklarowana($"ROUND(a.Ilosc * {DeklSql}, 2)"),
            format: EFormat.Kwota,
            sumowanie: ESumowanie.Suma,
            Domyslna: true,
            Opis: "Ile kosztowałyby te dostawy po cenie deklarowanej u dostawcy podstawowego z kartoteki.").Wymaga("dost", "wdd");
        // wart_dekl over il_porown. Example: 10 units declared at 2.00 and 30 at 3.00 give 110 /
        // 40 = 2.75, so a row holding several items shows a quantity-weighted price.
        yield return new Miara(
            id: "cena_dekl",
            nazwa: "Cena deklarowana",
            sql: SumaGdyDeklarowana($"ROUND(a.Ilosc * {DeklSql}, 2)")
                     + " / NULLIF(" + SumaGdyDeklarowana("a.Ilosc") + ", 0)",
            format: EFormat.Kwota,
            sumowanie: ESumowanie.Przelicz,
            Domyslna: true,
            Opis: "Cena deklarowana u dostawcy podstawowego z kartoteki (PLN netto); przy kilku asortymentach w wierszu - średnia ważona ilością.").Przelicz("wart_dekl", "il_porown").Wymaga("dost", "wdd");
        // Positive when more was paid. Example: 10 units at cp.cena 2.10, declared 2.00: 21.00 −
        // 20.00 = 1.00.
        yield return new Miara(
            id: "roznica",
            nazwa: "Zapłacono więcej (+) / mniej (-) niż wg ceny deklarowanej",
            sql: SumaGdyDeklarowana($"{WartoscPartii} - ROUND(a.Ilosc * {DeklSql}, 2)"),
            format: EFormat.Kwota,
            sumowanie: ESumowanie.Suma,
            Domyslna: true,
            Opis: "Wartość przyjęcia minus wartość wg ceny deklarowanej (tylko dostawy z ceną deklarowaną w kartotece).").Wymaga("dost", "wdd");
        // roznica over wart_dekl, times 100. Continuing the example: 1.00 / 20.00 × 100 = 5. A
        // zero declared value gives NULL through NULLIF.
        yield return new Miara(
            id: "roznica_proc",
            nazwa: "Różnica % ceny deklarowanej",
            sql: SumaGdyDeklarowana($"{WartoscPartii} - ROUND(a.Ilosc * {DeklSql}, 2)")
                     + " / NULLIF(" + SumaGdyDeklarowana($"ROUND(a.Ilosc * {DeklSql}, 2)") + ", 0) * 100",
            format: EFormat.Procent,
            sumowanie: ESumowanie.Przelicz,
            Domyslna: true,
            Opis: "O ile procent cena przyjęcia odbiega od ceny deklarowanej.").Przelicz("roznica", "wart_dekl").Wymaga("dost", "wdd");
        // Counts rows (batches) by comparing the unit price, not the rounded value. With a NULL
        // declared price the comparison is not true, so the row adds 0. Example against 2.00:
        // 2.004 is not counted, 2.006 is.
        yield return new Miara(
            id: "drozej",
            nazwa: "Dostawy drożej niż deklarowana",
            sql: $"SUM(CASE WHEN cp.cena > {DeklSql} + {TolerancjaCeny} THEN 1 ELSE 0 END)",
            format: EFormat.Liczba,
            sumowanie: ESumowanie.Suma,
            Domyslna: true,
            Opis: "Liczba partii przyjętych po cenie wyższej niż deklarowana (powyżej pół grosza).").Wymaga("dost", "wdd");
        // The mirror of drozej, below the declared price minus half a grosz. It is not shown by
        // default.
        yield return new Miara(
            id: "taniej",
            nazwa: "Dostawy taniej niż deklarowana",
            sql: $"SUM(CASE WHEN cp.cena < {DeklSql} - {TolerancjaCeny} THEN 1 ELSE 0 END)",
            format: EFormat.Liczba,
            sumowanie: ESumowanie.Suma).Wymaga("dost", "wdd");
        // Appended last, as in DST-03.
        yield return bazowe["dostawy"];
    }

    /// <summary>Raport „Cena przyjęcia a cena deklarowana": DST-04.</summary>
    private static void KonfigurujCeneDeklarowana()
    {
        // Adds two switches to the shared filters. tylko_z_cena is on by default, so the report
        // starts with comparable rows only. tylko_roznica is off by default. When on, a NULL
        // declared price makes ABS NULL, so those rows are dropped too. The grouping drops the
        // class and keeps only the item, sorted by roznica.
        KatalogRaportow
            .Znajdz("DST-04")
            .Agregat(Zrodla.DostawyRozchod)
            .Miary_(MiaryCenyDeklarowanej())
            .Wymiar(WymiarZgodnosci())
            .Wymiary_(DefinicjeDostaw.WymiaryRozchodu())
            .Filtry_(FiltryKartoteki())
            .Filtr(new DefinicjaFiltru(
                id: "tylko_z_cena",
                nazwa: "Tylko asortyment z ceną deklarowaną",
                typ: ETypFiltru.Przelacznik,
                Sql: $"{DeklSql} IS NOT NULL",
                Domyslna: "1")
                .Wymaga("dost", "wdd")
                .ZOpisem("Włączone: tylko dostawy asortymentu, który ma w kartotece cenę deklarowaną u dostawcy podstawowego (PLN netto). Wyłączone: wszystkie dostawy, porównanie tylko tam, gdzie cena jest."))
            .Filtr(new DefinicjaFiltru(
                id: "tylko_roznica",
                nazwa: "Tylko dostawy w innej cenie niż deklarowana",
                typ: ETypFiltru.Przelacznik,
                Sql: $"ABS(cp.cena - {DeklSql}) > {TolerancjaCeny}",
                Domyslna: "0")
                .Wymaga("dost", "wdd"))
            .Domyslnie("towar")
            .SortujPo("roznica")
            .Kafle("sr_cena", "cena_dekl", "roznica", "roznica_proc")
            .SpadekDobry("roznica", "roznica_proc")
            .Wykres(EWykres.SlupkiPoziome)
            .Drazenie_(EDrazenie.Partie)
            .Okres(EPresetOkresu.Ostatnie365Dni)
            .AllInclusive()
            .Objasnij(
                "Kartoteka asortymentu w nexo ma cenę deklarowaną u dostawcy podstawowego. Raport porównuje z nią cenę przyjęcia każdej dostawy (partii) z okresu u góry: średnia cena przyjęcia, cena deklarowana, o ile zapłacono więcej lub mniej (wartość i procent) oraz ile dostaw było droższych niż deklarowana. Cena przyjęcia to cena partii jak w wartości magazynu (po korektach kosztu, z kosztami dodatkowymi), w PLN netto; cena deklarowana brana wprost z kartoteki (bez rabatu deklarowanego), a brutto albo w walucie obcej nie wchodzi do porównania. Grupowanie: asortyment; zmień na „Dostawca” (kto fakturuje drożej), „Dokument przyjęcia” albo „Dostawca wobec kartoteki” (czy drożej jest u innych dostawców). Włącz „Tylko dostawy w innej cenie niż deklarowana”, żeby zostawić wyjątki. Dwuklik pokazuje dostawy (partie) wiersza. Ceny zakupu w czasie bez odniesienia do kartoteki: raport „Ceny zakupu w czasie”.");
    }

    /// <summary>
    /// The string keys must match the numbers returned by ZgodnoscSql. They feed both the dimension
    /// labels and the filter choices.
    /// </summary>
    private static readonly System.Collections.Generic.KeyValuePair<string, string>[] Zgodnosci =
    {
        new("1", "od dostawcy podstawowego"),
        new("2", "od innego dostawcy"),
        new("3", "asortyment bez dostawcy podstawowego"),
        new("4", "bez dostawcy (produkcja, PZ bez kontrahenta)")
    };
}
