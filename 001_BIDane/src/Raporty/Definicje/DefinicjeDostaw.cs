/*
 * Registers three reports in KatalogRaportow: DST-01 (delivery outflow), DST-02 (sales by
 * delivery) and ZWR-04 (returns by delivery). Each one gets measures, dimensions and filters whose
 * SQL fragments use table aliases supplied by the Zrodla data sources. Konfiguruj calls one
 * configurator per report, and each looks up its catalog entry by id and chains builder calls on
 * it. The shared generators WymiaryDostawy and FiltryDostawy take the receipt-document,
 * purchase-invoice and CROSS APPLY aliases as strings. That lets one definition serve the outflow
 * source (d/fz/x) and the sales source (dp/dpf/xd). ZWR-04 reuses DST-01 measures by their ids.
 */
using System.Collections.Generic;
using System.Linq;

namespace BI.Dane.Raporty.Definicje;

/// <summary>
/// Raporty śledztwa po dostawach (partiach towarowych): skąd pochodzi sprzedaż, co wraca i
/// co zostało. Podstawy wszystkie z <see cref="Zrodla"/> (partie FIFO nexo).
/// </summary>
public static class DefinicjeDostaw
{
    // Kod dostawy = Numer partii (tabela Partie); część pozycji go nie ma →
    // ISNULL do „(bez kodu)”. Opis dostawy = Komentarz w tejże tabeli.
    private const string KodSql = "ISNULL(NULLIF(pa.Numer, ''), '(bez kodu)')";
    /// <summary>
    /// NULLIF turns an empty comment into NULL, so NULL and '' both fall back to the placeholder; a
    /// Komentarz of '' shows as '(bez opisu)'.
    /// </summary>
    private const string OpisSql = "ISNULL(NULLIF(pa.Komentarz, ''), '(bez opisu)')";
    /// <summary>
    /// th is reached through a LEFT JOIN, so a row whose transaction id matches nothing has a NULL
    /// th.Nazwa and gets this fallback label.
    /// </summary>
    private const string EtykietaTransakcji = "ISNULL(th.Nazwa, 'nie dotyczy (produkcja, inne)')";

    /// <summary>
    /// Builds a simple CASE over the column. Keys go in unquoted, so they must be SQL literals such
    /// as numbers, and labels go between single quotes. Any value not in the map, including NULL,
    /// gives '(brak)'. For example, ("x.rodzaj_prz", {1→"zakup…", 3→"produkcja (PW)"}) yields "CASE
    /// x.rodzaj_prz WHEN 1 THEN 'zakup…' WHEN 3 THEN 'produkcja (PW)' ELSE '(brak)' END".
    /// </summary>
    internal static string EtykietaCase(string kolumna,
        IEnumerable<KeyValuePair<string, string>> mapa)
        => "CASE " + kolumna + " " + string.Join(" ",
               mapa.Select(m => "WHEN " + m.Key + " THEN '" + m.Value + "'")) +
           " ELSE '(brak)' END";

    /// <summary>
    /// Turns the same key/label pairs into selection-list entries in map order; the keys are the
    /// values later substituted into a filter's IN ({in}).
    /// </summary>
    internal static List<PozycjaSlownika> Pozycje(
        IEnumerable<KeyValuePair<string, string>> mapa)
        => mapa.Select(m => new PozycjaSlownika(m.Key, m.Value)).ToList();

    // Lista dokumentów przyjęcia (PZ/PW, z fakturą zakupu, jeśli jest) do wyboru w filtrze
    // „Dokumenty przyjęcia”. Filtry kontekstowe zawężają listę przez {filtry}.
    // Wyświetlenie: numer · data · dostawca (produkcja dla PW) · symbol transakcji.
    // Dla raportów sprzedaży lista sięga 24 mies. przed okresem; EXISTS odcina
    // dokumenty bez pozycji z partią.
    private static string SqlListyDostaw(string dok, string fz)
    {
        // Only the alias "d" (the outflow-based reports) counts as the receipt-period case; any
        // other alias, such as dp in sales, gets the widened window below.
        var pz = dok == "d";
        // For sales, the list starts 24 months before @od, because goods sold in the period can
        // come from deliveries received long before it. The upper bound stays @do in both
        // branches.
        var warunekOkresu = pz
            ? dok + ".DataWprowadzenia >= @od AND " + dok + ".DataWprowadzenia < @do"
            : dok + ".DataWprowadzenia >= DATEADD(month, -24, @od) AND " +
              dok + ".DataWprowadzenia < @do";
        // The CROSS APPLY alias must equal the one FiltryDostawy uses in its rov and rodzaj_prz
        // expressions, since those filter ids are in FiltryZawezajaceListe and narrow this query
        // through {filtry}.
        var x = pz ? "x" : "xd";
        // The display text is "[FZ number / ]receipt number · yyyy-mm-dd (CONVERT style 23) ·
        // counterparty[ · transaction symbol]". The ISNULL wraps the whole fallback, so the
        // warehouse name in parentheses appears only when there is no counterparty; a PW shows
        // 'produkcja (warehouse)'. The symbol is skipped when th is missing or th.Rodzaj is 2.
        // Invalidated and transient documents are excluded. EXISTS keeps only documents with at
        // least one item whose Przyjecie_Id has a Partie row. Results are capped at 5000, newest
        // first, with Id breaking ties on the same date.
        return "SELECT TOP 5000 " + dok + ".Id,\n" +
               "       CASE WHEN " + fz + ".Id IS NOT NULL THEN " + fz +
               ".NumerWewnetrzny_PelnaSygnatura + ' / ' ELSE '' END + " + dok +
               ".NumerWewnetrzny_PelnaSygnatura + ' · ' + CONVERT(char(10), " + dok +
               ".DataWprowadzenia, 23)\n" +
               "       + ' · ' + ISNULL(k.NazwaSkrocona, CASE WHEN " + dok +
               ".KlasaDokumentu = 'DokumentPW' THEN 'produkcja' ELSE '(bez kontrahenta)' END + ' (' + ISNULL(m.Nazwa, '') + ')')\n" +
               "       + CASE WHEN th.Id IS NOT NULL AND th.Rodzaj <> 2 THEN ' · ' + th.Symbol ELSE '' END\n" +
               "FROM ModelDanychContainer.Dokumenty " + dok + "\n" +
               "JOIN ModelDanychContainer.StatusyDokumentow st ON st.Id = " + dok + ".StatusDokumentuId\n" +
               Zrodla.JoinFakturyZakupu(dok, fz) + "\n" +
               "LEFT JOIN ModelDanychContainer.Podmioty k ON k.Id = " + dok + ".PodmiotId\n" +
               "LEFT JOIN ModelDanychContainer.Podmioty kd ON kd.Id = " + dok + ".PodmiotId\n" +
               "LEFT JOIN ModelDanychContainer.Firmy kf ON kf.Firma_Podmiot_Id = k.Id\n" +
               "LEFT JOIN ModelDanychContainer.Magazyny m ON m.Id = " + dok + ".MagazynId\n" +
               "CROSS APPLY (SELECT " + Zrodla.RodzajPrzyjecia(dok, fz) + " AS rodzaj_prz, " +
               Zrodla.TransakcjaDostawy(dok, fz) + " AS rov) " + x + "\n" +
               "LEFT JOIN ModelDanychContainer.TransakcjeHandlowe th ON th.Id = " + x + ".rov\n" +
               "WHERE " + dok + ".KlasaDokumentu IN ('DokumentPZ', 'DokumentPW') AND st.Uniewazniony = 0 AND st.Przejsciowy = 0 AND " +
               warunekOkresu + "\n" +
               "  AND EXISTS (SELECT 1 FROM ModelDanychContainer.PozycjeDokumentu p JOIN ModelDanychContainer.Partie pa ON pa.Przyjecie_Id = p.Przyjecie_Id WHERE p.Dokument_Id = " + dok + ".Id)\n" +
               "  {filtry}\nORDER BY " + dok + ".DataWprowadzenia DESC, " + dok + ".Id DESC";
    }

    // Filtry raportu, które zawężają listę dokumentów przyjęcia: dla raportów dostaw —
    // dostawca, transakcja, rodzaj przyjęcia, magazyn, oddział, kategoria i wystawiający;
    // dla sprzedaży — transakcja, rodzaj przyjęcia i dostawca dostawy.
    private static string[] FiltryZawezajaceListe(string dok)
        => dok == "d"
            ? new[] { "kontrahent_txt", "grupakh", "cechakh", "branza", "region", "rov",
                      "rodzaj_prz", "magazyn", "oddzial", "kategoria", "wystawil" }
            : new[] { "rov", "rodzaj_prz", "dostawca_dost_txt" };

    /// <summary>
    /// Public entry point; each called configurator looks up its report by id in KatalogRaportow
    /// and configures that entry in place.
    /// </summary>
    public static void Konfiguruj()
    {
        KonfigurujRozchod();
        KonfigurujSprzedaz();
        KonfigurujZwrotyWgDostaw();
    }

    // --- Wspólne wymiary i filtry dostaw ---

    // `dok` = dokument przyjęcia (PZ albo PW), `fz` = faktura zakupu, do której był PZ;
    // numer widoczny użytkownikowi łączy FZ i PZ/PW.
    // `x` / `xd` = alias podzapytania CROSS APPLY z rodzajem przyjęcia i rodzajem transakcji.
    private static IEnumerable<Wymiar> WymiaryDostawy(string dok, string fz, string x)
    {
        // KodSql is both the grouping key and the label (label null), so all rows without a batch
        // number fall into a single '(bez kodu)' group. "kod" is also the default first grouping
        // of DST-01, DST-02 and ZWR-04.
        yield return new Wymiar("kod", "Kod dostawy", KodSql, null, EGranulacja.Brak)
            .ZOpisem("Kod dostawy (numer partii) z pozycji dokumentu przyjęcia (PZ/FZ/PW) — " +
                     "nexo przenosi go na każdy rozchód z tej partii.");
        // Grouped by the resolved text, so every batch with a NULL or empty comment lands in one
        // '(bez opisu)' group.
        yield return new Wymiar("opis_dostawy", "Opis dostawy", OpisSql, null, EGranulacja.Brak)
            .ZOpisem("Komentarz partii z pozycji dokumentu przyjęcia.");
        // The key is the document Id, not the text, so two receipts with identical displayed
        // number and date stay separate groups. The label uses the same FZ/receipt composition as
        // the selection list, without the counterparty.
        yield return new Wymiar("dok_przyjecia", "Dokument przyjęcia", dok + ".Id",
            "CASE WHEN " + fz + ".Id IS NOT NULL THEN " + fz + ".NumerWewnetrzny_PelnaSygnatura + ' / ' ELSE '' END + " +
            dok + ".NumerWewnetrzny_PelnaSygnatura + ' z ' + CONVERT(char(10), " + dok + ".DataWprowadzenia, 23)",
            EGranulacja.Brak)
            .ZOpisem("Faktura zakupu / PZ albo PW z datą — jedna dostawa może mieć kilka asortymentów.");
        // The key is the code computed by Zrodla.RodzajPrzyjecia in the CROSS APPLY. The label
        // maps it through RodzajePrzyjecia, and any code not listed there shows '(brak)'.
        yield return new Wymiar("rodzaj_prz", "Rodzaj przyjęcia", x + ".rodzaj_prz",
            EtykietaCase(x + ".rodzaj_prz", RodzajePrzyjecia), EGranulacja.Brak);
        // Declares the th alias because the label reads th.Nazwa; the key itself comes from the
        // CROSS APPLY column rov.
        yield return new Wymiar("rov", "Rodzaj transakcji dostawy", x + ".rov", EtykietaTransakcji,
                EGranulacja.Brak)
            .Wymaga("th")
            .ZOpisem("Transakcja handlowa (VAT) z faktury zakupu albo PZ: zakup krajowy, WNT, " +
                     "import towarów…; produkcja i inne przyjęcia — „nie dotyczy”.");
    }

    /// <summary>
    /// Shared by DST-01 and ZWR-04 (d, fz, x) and by DST-02 (dp, dpf, xd). The aliases must match
    /// those the report's source query defines.
    /// </summary>
    internal static IEnumerable<DefinicjaFiltru> FiltryDostawy(string dok, string fz, string x)
    {
        // The selected receipt ids replace {in}. The list comes from SqlListyDostaw, narrowed by
        // the filters listed in FiltryZawezajaceListe for the same alias. The help text mentions
        // the 24-month extension only for non-"d" aliases, matching the period condition in
        // SqlListyDostaw.
        yield return new DefinicjaFiltru("dok_przyjecia", "Dokumenty przyjęcia", ESlownik.Brak,
            dok + ".Id IN ({in})")
            .ZZapytania(SqlListyDostaw(dok, fz), FiltryZawezajaceListe(dok))
            .Wierzch()
            .ZOpisem("Zaznacz dostawy (PZ / FZ / PW), które mają wejść do raportu — lista z okresu u góry" +
                     (dok == "d" ? "" : " i 24 miesięcy przed nim") +
                     ", zawężona pozostałymi filtrami (dostawca, rodzaj transakcji, rodzaj " +
                     "przyjęcia…) po „Pokaż raport”; szukajka w liście zawęża po numerze" +
                     ", dostawcy lub symbolu transakcji (WNT, IM), a „Wszystkie” zaznacza widoczne. " +
                     "Puste = wszystkie dostawy.");
        // Uses the fixed RodzajePrzyjecia list instead of a dictionary (ESlownik.Brak); the
        // numeric keys are what go into IN ({in}).
        yield return new DefinicjaFiltru("rodzaj_prz", "Rodzaj przyjęcia", ESlownik.Brak,
            x + ".rodzaj_prz IN ({in})")
        { Pozycje = Pozycje(RodzajePrzyjecia) }.Wierzch()
            .ZOpisem("Zakup z faktury (PZ do FZ), PZ bez faktury, produkcja (PW) — np. tylko " +
                     "produkcja własna albo tylko zakupy.");
        // Options come from the TransakcjeHandlowe dictionary and are matched against the
        // transaction id computed in the CROSS APPLY, not against th directly.
        yield return new DefinicjaFiltru("rov", "Rodzaj transakcji", ESlownik.TransakcjeHandlowe,
            x + ".rov IN ({in})").Tekstowy().Wierzch()
            .ZOpisem("Np. „Import towarów” i „Wewnątrzwspólnotowe nabycie towarów” = towar " +
                     "przyjęty z importu.");
        // The LIKE runs on the raw column, not on KodSql, so batches without a number never match
        // and the '(bez kodu)' placeholder cannot be searched for.
        yield return new DefinicjaFiltru("kod_txt", "Kod dostawy", ETypFiltru.Tekst,
            "pa.Numer LIKE {p}");
        // Like the code filter, this matches the raw Komentarz, so an empty or NULL comment never
        // matches.
        yield return new DefinicjaFiltru("opis_txt", "Opis dostawy", ETypFiltru.Tekst,
            "pa.Komentarz LIKE {p}");
        // A receipt passes if any of its own internal or external numbers, or those of its
        // purchase invoice, matches the pattern. A PZ can therefore be found by the supplier's
        // invoice number.
        yield return new DefinicjaFiltru("numer_txt", "Numer dokumentu przyjęcia",
            ETypFiltru.Tekst,
            "(" + dok + ".NumerWewnetrzny_PelnaSygnatura LIKE {p} OR " + dok +
            ".NumerZewnetrzny LIKE {p} OR " + fz + ".NumerWewnetrzny_PelnaSygnatura LIKE {p} OR " +
            fz + ".NumerZewnetrzny LIKE {p})")
            .ZOpisem("Numer FZ, PZ albo PW — albo numer faktury dostawcy" + " (numer zewnętrzny).");
        // Off by default ("0"). When on, it drops batches whose Numer is NULL or empty, the same
        // test KodSql uses, so it removes exactly the '(bez kodu)' group.
        yield return new DefinicjaFiltru("tylko_z_kodem", "Tylko dostawy z kodem dostawy",
            ETypFiltru.Przelacznik, "ISNULL(pa.Numer, '') <> ''", "0");
    }

    // --- DST-01: Rozchód dostaw ---

    private static readonly KeyValuePair<string, string>[] RodzajePrzyjecia =
    {
        new("1", "zakup z faktury (PZ do FZ)"), new("2", "przyjęcie bez faktury (PZ)"),
        new("3", "produkcja (PW)"), new("5", "inne (korekta przyjęcia)"),
    };

    /// <summary>
    /// With zeSposobem false (ZWR-04) only the two outflow dates are produced; DST-01 passes true
    /// and also gets the "all issues" and "subtract returns" switches.
    /// </summary>
    internal static IEnumerable<DefinicjaFiltru> FiltryRozchodu(bool zeSposobem)
    {
        // Has no WHERE expression (null) and is marked Parametr. The far-past default leaves the
        // start of the outflow period open when the user leaves it empty.
        yield return new DefinicjaFiltru("rozchod_od", "Rozchód od", ETypFiltru.Data,
                null, "1900-01-01").Parametr()
            .ZOpisem("Początek okresu sprzedaży i wydań z przyjętych dostaw (data faktury/" +
                     "paragonu, a bez niej — data wydania). Puste = od przyjęcia.");
        // The far-future default likewise leaves the end of the outflow period open.
        yield return new DefinicjaFiltru("rozchod_do", "Rozchód do", ETypFiltru.Data,
                null, "2999-12-31").Parametr()
            .ZOpisem("Koniec okresu sprzedaży i wydań. Puste = do dziś (bez ograniczenia). " +
                     "„Na stanie dziś” nie zależy od tego okresu.");
        // Ends the sequence early, so ZWR-04 has no switch to widen outflow or skip returns.
        if (!zeSposobem) yield break;
        // Off by default, so outflow means invoice and receipt sales only unless the user turns it
        // on.
        yield return new DefinicjaFiltru("wszystkie_wydania", "Rozchód = wszystkie wydania",
                ETypFiltru.Przelacznik, null, "0").Parametr()
            .ZOpisem("Wyłączone: rozchód = sprzedaż (faktury, paragony). Włączone: także WZ " +
                     "bez faktury, RW (zużycie, produkcja) i inne wydania.");
        // On by default ("1"), so the outflow measure is net of customer returns.
        yield return new DefinicjaFiltru("odejmij_zwroty", "Odejmij zwroty od rozchodu",
                ETypFiltru.Przelacznik, null, "1").Parametr()
            .ZOpisem("Towar zwrócony przez klienta (korekta faktury, zwrot do paragonu) wraca " +
                     "na stan tej samej partii — odjęty, rozchód pokazuje, ile naprawdę zeszło.");
    }

    /// <summary>
    /// Takes the common document filters for purchase document types and drops four by id; all
    /// other common filters pass through unchanged.
    /// </summary>
    internal static IEnumerable<DefinicjaFiltru> FiltryDokumentuBezTypu()
        => Wspolne.FiltryDokumentu(ESlownik.TypyDokZakupu)
            .Where(f => f.Id != "typdok" && f.Id != "poziomcen" && f.Id != "waluta"
                    && f.Id != "formaplat");

    /// <summary>
    /// The expressions read aliases the DostawyRozchod source must provide: a (received batch
    /// rows), y (outflow), stn (stock today), s (breakdown by issue type) and cp (current receipt
    /// price). ZWR-04 indexes this list with ToDictionary, so ids must stay unique.
    /// </summary>
    internal static IEnumerable<Miara> MiaryRozchodu()
    {
        yield return new Miara("przyjeto", "Przyjęto (ilość)", "SUM(a.Ilosc)", EFormat.Ilosc,
            ESumowanie.Suma, true,
            "Ilość przyjęta dostawą (PZ/FZ/PW) w jednostce podstawowej.");
        // Unlike sprzedano, y.rozchod depends on the "all issues" and "subtract returns" switches,
        // so the two measures can differ for the same batch.
        yield return new Miara("rozchod", "Rozchód (ilość)", "SUM(y.rozchod)", EFormat.Ilosc,
            ESumowanie.Suma, true,
            "Sprzedaż z tych dostaw w okresie rozchodu (faktury, paragony); z „Rozchód = " +
            "wszystkie wydania” także WZ bez faktury, RW i inne; z „Odejmij zwroty” — minus " +
            "zwroty klientów.");
        // The ratio is computed from sums, not summed per row. Totals are recomputed from rozchod
        // and przyjeto: 200 received and 150 out gives 150 / 200 × 100 = 75. NULLIF makes a zero
        // receipt give NULL instead of a division error.
        yield return new Miara("rozchod_proc", "Rozchód % przyjęcia",
                "SUM(y.rozchod) / NULLIF(SUM(a.Ilosc), 0) * 100", EFormat.Procent,
                ESumowanie.Przelicz, true,
                "Jaka część przyjętej ilości zeszła (rozchód / przyjęto × 100).")
            .Przelicz("rozchod", "przyjeto");
        // Stock today is independent of the outflow dates, and it follows the batch after MM
        // moves, so moved goods are not lost.
        yield return new Miara("pozostalo", "Na stanie dziś", "SUM(stn.pozostalo)",
            EFormat.Ilosc, ESumowanie.Suma, true,
            "Ile z tych dostaw jest dziś na magazynach (także po przesunięciu MM do innego magazynu).");
        // The same recompute rule as rozchod_proc: 200 received and 40 left gives 20.
        yield return new Miara("pozostalo_proc", "Na stanie % przyjęcia",
                "SUM(stn.pozostalo) / NULLIF(SUM(a.Ilosc), 0) * 100", EFormat.Procent,
                ESumowanie.Przelicz)
            .Przelicz("pozostalo", "przyjeto");
        // Counts invoice and receipt issues before returns, in contrast to rozchod, which returns
        // can reduce.
        yield return new Miara("sprzedano", "Sprzedano (FS, PA)", "SUM(s.sprzedano)",
            EFormat.Ilosc, ESumowanie.Suma, true,
            "Wydania na fakturach i paragonach w okresie rozchodu (przed zwrotami).");
        // Returns are attributed to sales made in the outflow period, even when the return
        // document itself is dated later.
        yield return new Miara("zwroty", "Zwroty od klientów", "SUM(s.zwroty)", EFormat.Ilosc,
            ESumowanie.Suma, true,
            "Towar z tych dostaw zwrócony przez klientów (korekty faktur, zwroty do paragonów) — " +
            "ze sprzedaży z okresu rozchodu (także gdy zwrot przyszedł później).");
        // WZ issues that have no invoice.
        yield return new Miara("wydano_wz", "Wydano WZ bez faktury", "SUM(s.wz)", EFormat.Ilosc,
            ESumowanie.Suma);
        yield return new Miara("zuzyto_rw", "Zużyto (RW)", "SUM(s.rw)", EFormat.Ilosc,
            ESumowanie.Suma, false, "Rozchód wewnętrzny — zużycie, komponenty do produkcji.");
        yield return new Miara("inne", "Inne wydania", "SUM(s.inne)", EFormat.Ilosc,
            ESumowanie.Suma, false, "Np. zwrot do dostawcy (korekta przyjęcia).");
        // Each batch is rounded to the grosz before summing, so a total can differ slightly from
        // rounding the summed product once.
        yield return new Miara("wart_przyjecia", "Wartość przyjęcia",
            "SUM(ROUND(a.Ilosc * cp.cena, 2))", EFormat.Kwota, ESumowanie.Suma,
            false, "Ilość przyjęta × aktualna cena jednostkowa przyjęcia partii (PLN, po korektach kosztu).");
        // Summed from a value already computed per row in stn, so it follows that source's
        // rounding.
        yield return new Miara("wart_pozostala", "Wartość na stanie dziś",
                "SUM(stn.wart_pozostala)", EFormat.Kwota, ESumowanie.Suma, true,
                "Pozostała ilość × aktualna cena przyjęcia partii (po korektach kosztu i kosztach " +
                "dodatkowych), zaokrąglona do grosza — jak wartość magazynu w raporcie „Wartość " +
                "i struktura magazynu”.");
        // Per the description, an invoice line drawn from several batches is split among them in
        // proportion to quantity.
        yield return new Miara("sprzedaz_netto", "Sprzedaż netto (z tych dostaw)",
            "SUM(s.sprzedaz_netto)", EFormat.Kwota, ESumowanie.Suma,
            false, "Wartość netto faktur i paragonów przypadająca na towar z tych dostaw " +
            "(pozycja z kilku dostaw — proporcjonalnie do ilości).");
        // Counts the rows aggregated, one per batch (delivery × item).
        yield return new Miara("dostawy", "Dostawy (partie)", "COUNT(*)", EFormat.Liczba,
            ESumowanie.Suma, false, "Liczba partii (dostawa × asortyment).");
        // MAX gives the most recent outflow date among the grouped batches.
        yield return new Miara("ostatni_rozchod", "Ostatni rozchód", "MAX(s.ostatni_rozchod)",
            EFormat.Data, ESumowanie.Max);
        // MAX over days since receipt picks the oldest batch in the group: receipts 40 and 10 days
        // before @dzis give 40.
        yield return new Miara("dni_od_przyjecia", "Dni od przyjęcia (najstarsza)",
            "MAX(DATEDIFF(day, a.Data, @dzis))", EFormat.Dni, ESumowanie.Max);
    }

    /// <summary>
    /// Dimensions for the outflow source, also reused by ZWR-04; receipt aliases are d, fz and x.
    /// </summary>
    internal static IEnumerable<Wymiar> WymiaryRozchodu()
    {
        foreach (var w in WymiaryDostawy("d", "fz", "x")) yield return w;
        foreach (var w in Wspolne.Towar(false)) yield return w;
        foreach (var w in Wspolne.Kontrahent("Dostawca")) yield return w;
        // m is joined only when this dimension is used.
        yield return new Wymiar("magazyn", "Magazyn przyjęcia", "d.MagazynId",
            "m.Nazwa").Wymaga("m");
        // Groups by the receipt document's place of entry; odd is required for the symbol label.
        yield return new Wymiar("oddzial", "Oddział przyjęcia", "d.MiejsceWprowadzeniaId",
            "odd.Symbol").Wymaga("odd");
        // Groups by the receipt document's category; kat supplies the name.
        yield return new Wymiar("kategoria", "Kategoria dokumentu przyjęcia",
            "d.KategoriaDokumentuId", "kat.Nazwa").Wymaga("kat");
        // Waluta faktury zakupu; bez faktury — waluta dokumentu przyjęcia.
        yield return new Wymiar("waluta_zakupu", "Waluta zakupu",
            "ISNULL(fz.Dokument_Waluta_Id, d.Dokument_Waluta_Id)",
            "ISNULL(walz.Symbol, 'PLN')").Wymaga("walz");
        // Common time dimensions are appended last.
        foreach (var w in Wspolne.Czas()) yield return w;
    }

    /// <summary>
    /// Filters for DST-01 in order: delivery filters, outflow parameters with switches, stock
    /// switch, then document, counterparty and item filters.
    /// </summary>
    private static IEnumerable<DefinicjaFiltru> FiltryRozchoduDostaw()
    {
        foreach (var f in FiltryDostawy("d", "fz", "x")) yield return f;
        foreach (var f in FiltryRozchodu(true)) yield return f;
        // Off by default. It compares the stn.pozostalo value of each batch row, so batches with
        // zero or negative stock are excluded when on.
        yield return new DefinicjaFiltru("tylko_ze_stanem", "Tylko dostawy, z których coś zostało",
            ETypFiltru.Przelacznik, "stn.pozostalo > 0", "0");
        // Filtry dokumentu bez typu dokumentu, poziomu cen, waluty i formy płatności.
        foreach (var f in FiltryDokumentuBezTypu()) yield return f;
        // Counterparty filters; counterparty dimensions in this report are labelled as the
        // supplier.
        foreach (var f in Wspolne.FiltryKontrahenta()) yield return f;
        foreach (var f in Wspolne.FiltryTowaru()) yield return f;
    }

    /// <summary>
    /// Configures DST-01 on the DostawyRozchod source. The id strings in Domyslnie, SortujPo and
    /// Kafle must match ids produced by MiaryRozchodu and WymiaryRozchodu.
    /// </summary>
    private static void KonfigurujRozchod()
    {
        // Defaults to grouping by code then item, sorted by quantity received, with drill-down to
        // batches. The explanation text tells the user that the top period filters by receipt
        // date.
        KatalogRaportow.Znajdz("DST-01").Agregat(Zrodla.DostawyRozchod)
            .Miary_(MiaryRozchodu())
            .Wymiary_(WymiaryRozchodu())
            .Filtry_(FiltryRozchoduDostaw())
            .Domyslnie("kod", "towar").SortujPo("przyjeto")
            .Kafle("przyjeto", "rozchod", "rozchod_proc", "pozostalo")
            .Wykres(EWykres.Slupki)
            .Drazenie_(EDrazenie.Partie)
            .Okres(EPresetOkresu.Ostatnie365Dni).AllInclusive()
            .Objasnij(
                "Okres u góry = kiedy towar PRZYJĘTO (data PZ / FZ / PW). Dla każdej dostawy " +
                "(partii) raport pokazuje, ile przyjęto, ile z niej sprzedano (faktury i " +
                "paragony), ile wróciło od klientów i ile zostało dziś na magazynach — nexo " +
                "zapamiętuje, z której partii wydał towar (FIFO), więc " +
                "liczby dotyczą dokładnie " +
                "tej dostawy, a nie całego asortymentu. „Rozchód od / do” ogranicza sprzedaż do wybranego okresu " +
                "(np. dostawa w styczniu, sprzedaż w lipcu); puste = cała historia. Które dostawy " +
                "liczyć, wskazujesz w „Dokumenty przyjęcia” (lista PZ / FZ / PW z okresu) — do ich wyboru pomagają filtry: " +
                "„Rodzaj transakcji” (import towarów, WNT…), „Rodzaj przyjęcia” (zakup, PZ " +
                "bez faktury, produkcja PW), dostawca, kod dostawy. Zużyte komponenty " +
                "produkcji (RW) — raport „Ruch magazynowy w czasie” z typem RW. Grupowanie: " +
                "kod dostawy → asortyment; zmień na „Dokument przyjęcia” albo „Dostawca”. " +
                "Dwuklik → dostawy wiersza, potem każdy ruch z dostawy (sprzedaż, zwrot, MM, " +
                "RW) z dokumentem i klientem. Przesunięcie między magazynami (MM) nie jest " +
                "nową dostawą, więc nie zwiększa „Przyjęto”, inaczej niż w zestawieniu Subiekta nexo " +
                "„Przyjęcia magazynowe wg kodów dostaw, asortymentu i klientów”.");
    }

    // --- DST-02: Sprzedaż wg dostaw ---

    private static IEnumerable<Miara> MiarySprzedazy()
    {
        // w.ilosc carries returns as negative values, so the sum is sales net of returns.
        yield return new Miara("ilosc", "Ilość sprzedana", "SUM(w.ilosc)", EFormat.Ilosc,
            ESumowanie.Suma, true,
            "Ilość wydana klientom z tych dostaw; zwroty (korekty faktur, zwroty do paragonów) z minusem.");
        // Net sales value attributed to each batch.
        yield return new Miara("netto", "Sprzedaż netto", "SUM(w.netto)", EFormat.Kwota,
            ESumowanie.Suma, true,
            "Wartość netto pozycji faktur i paragonów przypadająca na tę dostawę (pozycja z " +
            "kilku dostaw — proporcjonalnie do ilości).");
        // Cost is taken at the time of issue from this batch's receipt price, so margin reflects
        // the actual delivery cost.
        yield return new Miara("koszt", "Koszt (cena dostawy)", "SUM(w.koszt)", EFormat.Kwota,
            ESumowanie.Suma, true,
            "Koszt magazynowy wydania z tej partii (ilość × cena przyjęcia w chwili wydania).");
        // Margin is the netto − koszt difference summed per row.
        yield return new Miara("marza", "Marża", "SUM(w.netto - w.koszt)", EFormat.Kwota,
            ESumowanie.Suma, true);
        // Totals are recomputed from marza and netto: netto 1000 and margin 300 give 30. NULLIF
        // turns zero sales into NULL.
        yield return new Miara("marza_proc", "Marża %",
                "SUM(w.netto - w.koszt) / NULLIF(SUM(w.netto), 0) * 100", EFormat.Procent,
                ESumowanie.Przelicz, true)
            .Przelicz("marza", "netto");
        // ESumowanie.Brak means no total, since one document can appear in several grouped rows
        // and summing distinct counts would double-count.
        yield return new Miara("dokumenty", "Dokumenty sprzedaży", "COUNT(DISTINCT d.Id)",
            EFormat.Liczba, ESumowanie.Brak, true);
        // Same reason: one customer can appear in several rows.
        yield return new Miara("klienci", "Klienci", "COUNT(DISTINCT d.PodmiotId)",
            EFormat.Liczba, ESumowanie.Brak);
        // Distinct batch ids feeding the sold goods.
        yield return new Miara("dostawy", "Dostawy (partie)", "COUNT(DISTINCT pa.Id)",
            EFormat.Liczba, ESumowanie.Brak,
            false, "Z ilu dostaw pochodził sprzedany towar.");
        // Średni wiek towaru przy sprzedaży, ważony ilością.
        yield return new Miara("wiek_il", "Σ dni × ilość", "SUM(z.wiek * w.il_znak)", EFormat.Liczba,
            ESumowanie.Suma);
        // In SQL this is a weighted average. For example, 10 units at 20 days and 30 units at 60
        // days give (200 + 1800) / 40 = 50. Totals are recomputed from wiek_il and ilosc.
        yield return new Miara("sr_wiek", "Średni wiek towaru przy sprzedaży (dni)",
            "SUM(z.wiek * w.il_znak) / NULLIF(SUM(w.il_znak), 0)", EFormat.Dni,
            ESumowanie.Przelicz, true,
            "Ile dni (średnio, ważone ilością) minęło od przyjęcia dostawy do sprzedaży.")
            .Przelicz("wiek_il", "ilosc");
        // Age of the oldest batch sold within the group.
        yield return new Miara("max_wiek", "Najstarsza sprzedana dostawa (dni)", "MAX(z.wiek)",
            EFormat.Dni, ESumowanie.Max);
    }

    /// <summary>
    /// Delivery aliases here are dp, dpf and xd. The sales document itself is d, as the measures'
    /// d.Id shows.
    /// </summary>
    private static IEnumerable<Wymiar> WymiarySprzedazy()
    {
        // Dostawa, z której pochodzi sprzedany towar.
        foreach (var w in WymiaryDostawy("dp", "dpf", "xd")) yield return w;
        // kd is the supplier of the delivery document, not the customer of the sale.
        yield return new Wymiar("dostawca_dost", "Dostawca (dostawy)", "dp.PodmiotId",
            "kd.NazwaSkrocona").Wymaga("kd");
        // Groups by the receipt date of the batch, at month granularity.
        yield return new Wymiar("miesiac_dostawy", "Miesiąc przyjęcia dostawy", "a.Data",
            null, EGranulacja.Miesiac);
        // The numeric key 1–5 fixes the sort order, and the labels carry the same number prefix.
        // For example, 45 days gives 2 ('2. 31–90 dni'), 365 gives 4 and 366 gives 5. A NULL age
        // matches no WHEN and falls into 5.
        yield return new Wymiar("wiek_dostawy", "Wiek dostawy przy sprzedaży",
            "CASE WHEN z.wiek <= 30 THEN 1 WHEN z.wiek <= 90 THEN 2 WHEN z.wiek <= 180 THEN 3 " +
            "WHEN z.wiek <= 365 THEN 4 ELSE 5 END",
            "CASE WHEN z.wiek <= 30 THEN '1. do 30 dni' WHEN z.wiek <= 90 THEN '2. 31–90 dni' " +
            "WHEN z.wiek <= 180 THEN '3. 91–180 dni' WHEN z.wiek <= 365 THEN '4. 181–365 dni' " +
            "ELSE '5. ponad rok' END", EGranulacja.Brak);
        // Counterparty dimensions labelled as the customer.
        foreach (var w in Wspolne.Kontrahent("Klient")) yield return w;
        // Item dimensions for the sales report.
        foreach (var w in Wspolne.Towar(true)) yield return w;
        // Common time dimensions.
        foreach (var w in Wspolne.Czas()) yield return w;
        // Common document dimensions except the price-level one.
        foreach (var w in Wspolne.Dokument().Where(x => x.Id != "poziomcen")) yield return w;
    }

    // Filtry dostaw, dostawca dostawy i filtry sprzedaży.
    private static IEnumerable<DefinicjaFiltru> FiltrySprzedazy()
    {
        // Dostawa sprzedanego towaru: dokument przyjęcia, rodzaj przyjęcia i transakcji,
        // kod, opis, numer dokumentu przyjęcia (PZ albo FZ — numer zewnętrzny to faktura dostawcy).
        foreach (var f in FiltryDostawy("dp", "dpf", "xd")) yield return f;
        // Its id is in the non-"d" list of FiltryZawezajaceListe, so besides filtering rows it
        // narrows the receipt-document selection list; it requires kd.
        yield return new DefinicjaFiltru("dostawca_dost_txt", "Dostawca dostawy (nazwa/NIP)",
            ETypFiltru.Tekst, "(kd.NazwaSkrocona LIKE {p} OR kd.NIP LIKE {p})")
            .Wymaga("kd");
        // Common sales filters are appended after the delivery filters.
        foreach (var f in Wspolne.FiltrySprzedazy()) yield return f;
    }

    /// <summary>
    /// Configures DST-02 on the DostawySprzedaz source. The ids used must exist in MiarySprzedazy
    /// and WymiarySprzedazy.
    /// </summary>
    private static void KonfigurujSprzedaz()
    {
        // Defaults to grouping by code then customer, sorted by quantity sold, with drill-down to
        // documents; the top period here is the sale date.
        KatalogRaportow.Znajdz("DST-02").Agregat(Zrodla.DostawySprzedaz)
            .Miary_(MiarySprzedazy())
            .Wymiary_(WymiarySprzedazy())
            .Filtry_(FiltrySprzedazy())
            .Domyslnie("kod", "kontrahent").SortujPo("ilosc")
            .Kafle("ilosc", "netto", "marza", "sr_wiek")
            .Wykres(EWykres.SlupkiPoziome)
            .Drazenie_(EDrazenie.Dokumenty)
            .Okres(EPresetOkresu.Ostatnie365Dni).AllInclusive()
            .Objasnij(
                "Okres u góry = kiedy SPRZEDANO (data faktury / paragonu). Każda sprzedana " +
                "sztuka ma przypisaną partię, z której nexo ją wydał, więc widać, z której " +
                "dostawy (kod, dokument przyjęcia, miesiąc przyjęcia) pochodziła sprzedaż i " +
                "komu ją sprzedano — np. sprzedaż z lipca z dostawy styczniowej. Konkretne " +
                "dostawy wskazujesz w „Dokumenty przyjęcia” (lista z 24 miesięcy przed " +
                "okresem). Przydaje się przy " +
                "reklamacji partii: zaznacz dostawę albo wpisz kod " +
                "dostawy i grupuj po kliencie. Marża " +
                "liczona od ceny tej konkretnej dostawy. Zwroty (korekty faktur, zwroty do " +
                "paragonów) odejmują się automatycznie — odznacz „z korektami i zwrotami”, " +
                "żeby zobaczyć sprzedaż przed zwrotami. Ile z dostawy w ogóle zeszło i ile " +
                "zostało — raport „Rozchód dostaw”. Usługi nie mają dostaw, więc ich sprzedaży " +
                "tu nie ma (w zestawieniu Subiekta nexo „Sprzedaż wg kodów dostaw, asortymentu i " +
                "klientów” są w wierszu bez kodu dostawy).");
    }

    // --- ZWR-04: Zwroty wg dostaw ---

    // Które dostawy wracają od klientów i jakie mają wskaźniki zwrotów — wadliwa partia
    // (reklamacja u dostawcy). Miary z DST-01 (zwroty, sprzedano, przyjęto, pozostalo,
    // dostawy), wymiary i filtry z dostaw.
    private static void KonfigurujZwrotyWgDostaw()
    {
        // Builds a fresh measure set and indexes it by id; ToDictionary throws on a duplicate id,
        // and a missing id below would throw on lookup.
        var miary = MiaryRozchodu().ToDictionary(m => m.Id);

        // Uses the same DostawyRozchod source as DST-01, so the s, stn and a aliases the reused
        // measures need are available. zwroty_proc is recomputed from totals: 10 returned of 200
        // sold gives 5. "Only deliveries with returns" is on by default, and SpadekDobry marks a
        // fall in returns as good.
        KatalogRaportow.Znajdz("ZWR-04").Agregat(Zrodla.DostawyRozchod)
            .Miara(miary["zwroty"])
            .Miara(miary["sprzedano"])
            .Miara(new Miara("zwroty_proc", "Zwroty % sprzedaży",
                    "SUM(s.zwroty) / NULLIF(SUM(s.sprzedano), 0) * 100", EFormat.Procent,
                    ESumowanie.Przelicz, true,
                    "Ile sztuk z tej dostawy wróciło na 100 sprzedanych — dostawa z wysokim " +
                    "wskaźnikiem to kandydat na reklamację u dostawcy.")
                .Przelicz("zwroty", "sprzedano"))
            .Miara(miary["przyjeto"])
            .Miara(miary["pozostalo"])
            .Miara(miary["dostawy"])
            .Wymiary_(WymiaryRozchodu())
            .Filtry_(FiltryDostawy("d", "fz", "x"))
            .Filtry_(FiltryRozchodu(false))
            .Filtr(new DefinicjaFiltru("tylko_ze_zwrotami", "Tylko dostawy ze zwrotami",
                ETypFiltru.Przelacznik, "s.zwroty > 0", "1"))
            .Filtry_(FiltryDokumentuBezTypu())
            .Filtry_(Wspolne.FiltryKontrahenta())
            .Filtry_(Wspolne.FiltryTowaru())
            .Domyslnie("kod", "towar").SortujPo("zwroty")
            .Kafle("zwroty", "sprzedano", "zwroty_proc", "przyjeto")
            .SpadekDobry("zwroty", "zwroty_proc")
            .Wykres(EWykres.SlupkiPoziome)
            .Drazenie_(EDrazenie.Partie)
            .Okres(EPresetOkresu.Ostatnie365Dni).AllInclusive()
            .Objasnij(
                "Które dostawy (kody dostaw, dokumenty przyjęcia, dostawcy) wracają od " +
                "klientów: zwroty (korekty faktur, zwroty do paragonów) policzone dla partii, " +
                "z której towar był sprzedany, i wskaźnik zwrotów = zwroty / sprzedaż z tej " +
                "dostawy. Wysoki wskaźnik jednej dostawy przy niskim innych dostaw tego samego " +
                "asortymentu = wadliwa partia — argument w reklamacji u dostawcy. Okres u góry " +
                "= data przyjęcia dostawy; „Rozchód od / do” zawęża sprzedaż i zwroty. Dwuklik " +
                "→ dostawy wiersza, potem każdy ruch z dostawy. Zwroty wg asortymentu, klienta " +
                "i przyczyny — pozostałe raporty sekcji „Zwroty”.");
    }
}
