using BI.Dane.Raporty.Planista;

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
        KonfigurujDostawcePodstawowego();
        KonfigurujCeneDeklarowana();
    }

    /// <summary>
    /// Both reports build their own instance of this dimension. Its ExprSql yields the numeric
    /// code, while the grouping expression turns it into a label from Zgodnosci; the CASE needs the
    /// "dost" join, because it reads dsx.
    /// </summary>
    private static Wymiar WymiarZgodnosci() => new(
            Id: "zgodnosc",
            TekstWbudowany: "Dostawca wobec kartoteki",
            ExprSql: ZgodnoscSql,
            ExprGroupSql: DefinicjeDostaw.EtykietaCase(
                $"({ZgodnoscSql})",
                Zgodnosci),
            Granulacja: EGranulacja.Brak)
        .Wymaga("dost")
        .ZOpisem(
            "Czy dostawca dokumentu przyjęcia (PZ / FZ) jest dostawcą podstawowym z kartoteki asortymentu, innym dostawcą, czy asortyment nie ma dostawcy podstawowego.");

    /// <summary>Filtry raportów kartoteki: dostawy + zgodność dostawcy + rozchód + dokument
    /// + kontrahenci i asortymenty.</summary>
    private static System.Collections.Generic.IEnumerable<DefinicjaFiltru> FiltryKartoteki()
    {
        foreach (var f in DefinicjeDostaw.FiltryDostawy("d", "fz", "x"))
        {
            yield return f;
        }

        // Switched on by default, so zgodność 4 (no supplier) only shows when the user turns this
        // off.
        yield return new DefinicjaFiltru(
                Id: "tylko_zakupy",
                TekstWbudowany: "Tylko zakupy (PZ / FZ)",
                Typ: ETypFiltru.Przelacznik,
                ExprWhere: "d.KlasaDokumentu = 'DokumentPZ'",
                DomyslnaStr: "1")
            .Wierzch()
            .ZOpisem(
                "Włączone: tylko dokumenty przyjęcia od dostawcy (PZ, także do FZ). Wyłączone: także produkcja (PW) i inne przyjęcia, które nie mają dostawcy.");
        // Values chosen by the user are substituted for {in} and compared with the CASE result, so
        // they must be the Zgodnosci keys.
        yield return new DefinicjaFiltru(
                Id: "zgodnosc",
                TekstWbudowany: "Dostawca wobec kartoteki",
                Typ: ESlownik.Brak,
                ExprWhere: $"({ZgodnoscSql}) IN ({{in}})")
            { Pozycje = DefinicjeDostaw.Pozycje(Zgodnosci) }
            .Wymaga("dost")
            .Wierzch();
        foreach (var f in DefinicjeDostaw.FiltryRozchodu(tworzenie: false))
        {
            yield return f;
        }

        foreach (var f in DefinicjeDostaw.FiltryDokumentuBezTypu())
        {
            yield return f;
        }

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
        // Shared measures are looked up by Id so this report keeps their definitions; a missing Id
        // throws KeyNotFoundException while the measure list is being enumerated.
        var bazowe = DefinicjeDostaw.MiaryRozchodu().ToDictionary(m => m.Id);
        yield return bazowe["przyjeto"];
        yield return new Miara(
            Id: "od_podst",
            TekstWbudowany: "Od dostawcy podstawowego (ilość)",
            ExprSql: IloscGdy(1),
            Format: EFormat.Ilosc,
            Sumowanie: ESumowanie.Suma,
            Domyslnie: true,
            Opis: "Ilość przyjęta od dostawcy wskazanego w kartotece asortymentu jako podstawowy.").Wymaga("dost");
        yield return new Miara(
            Id: "poza_podst",
            TekstWbudowany: "Od innego dostawcy (ilość)",
            ExprSql: IloscGdy(2),
            Format: EFormat.Ilosc,
            Sumowanie: ESumowanie.Suma,
            Domyslnie: true,
            Opis: "Ilość przyjęta od dostawcy innego niż podstawowy z kartoteki - zakupy poza umową lub nieaktualna kartoteka.").Wymaga("dost");
        // Recomputed from "poza_podst" and "przyjeto" in totals instead of summing row
        // percentages; a row with zero received quantity gives NULL, not an error.
        yield return new Miara(
            Id: "poza_proc",
            TekstWbudowany: "Od innego dostawcy % przyjęcia",
            ExprSql: $"{IloscGdy(2)} / NULLIF(SUM(a.Ilosc), 0) * 100",
            Format: EFormat.Procent,
            Sumowanie: ESumowanie.Przelicz,
            Domyslnie: true,
            Opis: "Jaka część przyjętej ilości przyszła od innego dostawcy niż podstawowy.").Przelicz("poza_podst", "przyjeto").Wymaga("dost");
        yield return new Miara(
            Id: "bez_podst",
            TekstWbudowany: "Asortyment bez dostawcy podstawowego (ilość)",
            ExprSql: IloscGdy(3),
            Format: EFormat.Ilosc,
            Sumowanie: ESumowanie.Suma,
            Opis: "Przyjęcia asortymentu, który w kartotece nie ma dostawcy podstawowego - kandydat do uzupełnienia kartoteki.").Wymaga("dost");
        // Repeats the WartoscPartii expression inline; it must stay identical to it, or this value
        // stops matching the part of wart_przyjecia coming from other suppliers.
        yield return new Miara(
            Id: "wart_poza",
            TekstWbudowany: "Wartość przyjęcia od innych dostawców",
            ExprSql: $"SUM(CASE WHEN {ZgodnoscSql} = 2 THEN ROUND(a.Ilosc * cp.cena, 2) ELSE 0 END)",
            Format: EFormat.Kwota,
            Sumowanie: ESumowanie.Suma,
            Domyslnie: true,
            Opis: "Ilość × cena przyjęcia partii dla dostaw od innego dostawcy niż podstawowy (PLN).").Wymaga("dost");
        yield return bazowe["wart_przyjecia"];
        // COUNT DISTINCT ignores NULL, so receipts without a supplier (zgodność 4) do not add to
        // the count; distinct counts cannot be summed across rows, hence no totalling.
        yield return new Miara(
            Id: "dostawcy",
            TekstWbudowany: "Dostawcy (faktyczni)",
            ExprSql: "COUNT(DISTINCT d.PodmiotId)",
            Format: EFormat.Liczba,
            Sumowanie: ESumowanie.Brak,
            Domyslnie: true,
            Opis: "Ilu różnych dostawców dostarczało ten asortyment (dokumenty PZ / FZ).");
        // Counts only suppliers that differ from the primary one; the CASE gives NULL for every
        // other zgodność, and COUNT DISTINCT skips those.
        yield return new Miara(
            Id: "dostawcy_inni",
            TekstWbudowany: "Inni dostawcy niż podstawowy",
            ExprSql: $"COUNT(DISTINCT CASE WHEN {ZgodnoscSql} = 2 THEN d.PodmiotId END)",
            Format: EFormat.Liczba,
            Sumowanie: ESumowanie.Brak).Wymaga("dost");
        yield return bazowe["dostawy"];
    }

    /// <summary>Raport „Dostawcy wobec kartoteki": DST-03.</summary>
    private static void KonfigurujDostawcePodstawowego()
    {
        // The measure, dimension and filter lists are lazy iterators and run when the catalog
        // enumerates them.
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
        // Only "przyjeto" and "dostawy" are reused here; wart_przyjecia is defined again below
        // with the WartoscPartii rounding.
        var bazowe = DefinicjeDostaw.MiaryRozchodu().ToDictionary(m => m.Id);
        yield return bazowe["przyjeto"];
        yield return new Miara(
            Id: "wart_przyjecia",
            TekstWbudowany: "Wartość przyjęcia",
            ExprSql: $"SUM({WartoscPartii})",
            Format: EFormat.Kwota,
            Sumowanie: ESumowanie.Suma,
            Domyslnie: true,
            Opis: "Ilość przyjęta × cena jednostkowa przyjęcia partii (PLN, po korektach kosztu i z kosztami dodatkowymi).");
        // Uses the same per-batch rounding as wart_przyjecia, so the average ties exactly to value
        // divided by quantity and recomputes from them in totals.
        yield return new Miara(
            Id: "sr_cena",
            TekstWbudowany: "Średnia cena przyjęcia",
            ExprSql: $"SUM({WartoscPartii}) / NULLIF(SUM(a.Ilosc), 0)",
            Format: EFormat.Kwota,
            Sumowanie: ESumowanie.Przelicz,
            Domyslnie: true,
            Opis: "Wartość przyjęcia / ilość: średnia ważona cena jednostkowa (PLN netto).").Przelicz("wart_przyjecia", "przyjeto");
        yield return new Miara(
            Id: "il_porown",
            TekstWbudowany: "Ilość z ceną deklarowaną",
            ExprSql: SumaGdyDeklarowana("a.Ilosc"),
            Format: EFormat.Ilosc,
            Sumowanie: ESumowanie.Suma,
            Opis: "Ilość przyjęta asortymentu, który ma w kartotece cenę deklarowaną u dostawcy podstawowego (PLN netto) - tylko ona wchodzi do porównania.").Wymaga("dost", "wdd");
        yield return new Miara(
            Id: "wart_porown",
            TekstWbudowany: "Wartość przyjęcia (porównywana)",
            ExprSql: SumaGdyDeklarowana(WartoscPartii),
            Format: EFormat.Kwota,
            Sumowanie: ESumowanie.Suma,
            Opis: "Wartość przyjęcia dostaw z ceną deklarowaną w kartotece.").Wymaga("dost", "wdd");
        yield return new Miara(
            Id: "wart_dekl",
            TekstWbudowany: "Wartość wg ceny deklarowanej",
            ExprSql: SumaGdyDeklarowana($"ROUND(a.Ilosc * {DeklSql}, 2)"),
            Format: EFormat.Kwota,
            Sumowanie: ESumowanie.Suma,
            Domyslnie: true,
            Opis: "Ile kosztowałyby te dostawy po cenie deklarowanej u dostawcy podstawowego z kartoteki.").Wymaga("dost", "wdd");
        // Weighted by quantity rather than averaging unit prices: 10 units at 4.00 and 30 units at
        // 6.00 give (40 + 180) / 40 = 5.50, not 5.00. Without the NULLIF, a row with no declared
        // quantity would fail with division by zero.
        yield return new Miara(
            Id: "cena_dekl",
            TekstWbudowany: "Cena deklarowana",
            ExprSql: SumaGdyDeklarowana($"ROUND(a.Ilosc * {DeklSql}, 2)")
                     + " / NULLIF(" + SumaGdyDeklarowana("a.Ilosc") + ", 0)",
            Format: EFormat.Kwota,
            Sumowanie: ESumowanie.Przelicz,
            Domyslnie: true,
            Opis: "Cena deklarowana u dostawcy podstawowego z kartoteki (PLN netto); przy kilku asortymentach w wierszu - średnia ważona ilością.").Przelicz("wart_dekl", "il_porown").Wymaga("dost", "wdd");
        // Each side is rounded to the grosz per batch before subtracting, so the difference equals
        // wart_porown minus wart_dekl exactly in every row and total.
        yield return new Miara(
            Id: "roznica",
            TekstWbudowany: "Zapłacono więcej (+) / mniej (-) niż wg ceny deklarowanej",
            ExprSql: SumaGdyDeklarowana($"{WartoscPartii} - ROUND(a.Ilosc * {DeklSql}, 2)"),
            Format: EFormat.Kwota,
            Sumowanie: ESumowanie.Suma,
            Domyslnie: true,
            Opis: "Wartość przyjęcia minus wartość wg ceny deklarowanej (tylko dostawy z ceną deklarowaną w kartotece).").Wymaga("dost", "wdd");
        // Both sums are limited to deliveries with a declared price, so batches without one shift
        // neither side. Example: received 1 050.00, declared value 1 000.00, difference 50.00,
        // which is 5 %. NULLIF returns NULL rather than a division error when the declared value
        // is zero.
        yield return new Miara(
            Id: "roznica_proc",
            TekstWbudowany: "Różnica % ceny deklarowanej",
            ExprSql: SumaGdyDeklarowana($"{WartoscPartii} - ROUND(a.Ilosc * {DeklSql}, 2)")
                     + " / NULLIF(" + SumaGdyDeklarowana($"ROUND(a.Ilosc * {DeklSql}, 2)") + ", 0) * 100",
            Format: EFormat.Procent,
            Sumowanie: ESumowanie.Przelicz,
            Domyslnie: true,
            Opis: "O ile procent cena przyjęcia odbiega od ceny deklarowanej.").Przelicz("roznica", "wart_dekl").Wymaga("dost", "wdd");
        // DeklSql yields NULL for gross, foreign-currency or missing declared prices, so the
        // comparison is unknown and the batch counts 0 here, not as dearer. The half-grosz
        // tolerance keeps rounding noise out: with declared 10.00, a batch at 10.004 is not
        // counted, one at 10.006 is.
        yield return new Miara(
            Id: "drozej",
            TekstWbudowany: "Dostawy drożej niż deklarowana",
            ExprSql: $"SUM(CASE WHEN cp.cena > {DeklSql} + {TolerancjaCeny} THEN 1 ELSE 0 END)",
            Format: EFormat.Liczba,
            Sumowanie: ESumowanie.Suma,
            Domyslnie: true,
            Opis: "Liczba partii przyjętych po cenie wyższej niż deklarowana (powyżej pół grosza).").Wymaga("dost", "wdd");
        // Mirror of "drozej" with the same tolerance; a batch inside ±0.005 of the declared price
        // is counted in neither measure.
        yield return new Miara(
            Id: "taniej",
            TekstWbudowany: "Dostawy taniej niż deklarowana",
            ExprSql: $"SUM(CASE WHEN cp.cena < {DeklSql} - {TolerancjaCeny} THEN 1 ELSE 0 END)",
            Format: EFormat.Liczba,
            Sumowanie: ESumowanie.Suma).Wymaga("dost", "wdd");
        yield return bazowe["dostawy"];
    }

    /// <summary>Raport „Cena przyjęcia a cena deklarowana": DST-04.</summary>
    private static void KonfigurujCeneDeklarowana()
    {
        // Shares the source, filters and zgodność dimension with DST-03, so the zgodność logic in
        // ZgodnoscSql applies to both reports.
        KatalogRaportow
            .Znajdz("DST-04")
            .Agregat(Zrodla.DostawyRozchod)
            .Miary_(MiaryCenyDeklarowanej())
            .Wymiar(WymiarZgodnosci())
            .Wymiary_(DefinicjeDostaw.WymiaryRozchodu())
            .Filtry_(FiltryKartoteki())
            .Filtr(new DefinicjaFiltru(
                Id: "tylko_z_cena",
                TekstWbudowany: "Tylko asortyment z ceną deklarowaną",
                Typ: ETypFiltru.Przelacznik,
                ExprWhere: $"{DeklSql} IS NOT NULL",
                DomyslnaStr: "1")
                .Wymaga("dost", "wdd")
                .ZOpisem("Włączone: tylko dostawy asortymentu, który ma w kartotece cenę deklarowaną u dostawcy podstawowego (PLN netto). Wyłączone: wszystkie dostawy, porównanie tylko tam, gdzie cena jest."))
            .Filtr(new DefinicjaFiltru(
                Id: "tylko_roznica",
                TekstWbudowany: "Tylko dostawy w innej cenie niż deklarowana",
                Typ: ETypFiltru.Przelacznik,
                ExprWhere: $"ABS(cp.cena - {DeklSql}) > {TolerancjaCeny}",
                DomyslnaStr: "0")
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
    /// The keys must equal the integers returned by ZgodnoscSql (1 to 4); the group labels and the
    /// "zgodnosc" filter items are built from this array, so a new branch in the CASE needs a
    /// matching entry here or it shows without a label and cannot be picked.
    /// </summary>
    private static readonly System.Collections.Generic.KeyValuePair<string, string>[] Zgodnosci =
    {
        new("1", "od dostawcy podstawowego"),
        new("2", "od innego dostawcy"),
        new("3", "asortyment bez dostawcy podstawowego"),
        new("4", "bez dostawcy (produkcja, PZ bez kontrahenta)")
    };
}
