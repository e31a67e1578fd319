/*
 * Builds parameterized SQL Server queries from a report definition: an aggregate grouped by
 * dimensions with measures, a register of rows capped at limit + 1, and the item list of a single
 * filter. Each builder collects SELECT expressions and the set of join ids they need. ZlozFiltry
 * then adds filter conditions and their values to the same Zapytanie, and OkresSql adds the date
 * range. ZlozFrom expands join dependencies and fills the source markers, and PodstawParametry
 * runs last to add @dzis, the constant parameters and the {p:Id} parameters. The {data} marker in
 * every expression becomes the date column picked by the date type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BI.Dane.Raporty;

/// <summary>
/// Budowa zapytań raportów z definicji: źródło danych to SQL z markerami
/// {joins} {okres} {filtry} i {data}, za które podstawiane są klauzule,
/// a parametry {p:Id} zamieniane na parametry zapytania.
/// </summary>
public static class BudowniczyZapytania
{
    /// <summary>
    /// A trimmed text filter that starts with this prefix and has more after it is matched exactly
    /// instead of as a fragment.
    /// </summary>
    public const string PrefiksDokladny = "=";

    /// <summary>Zapytanie agregujące: wymiary grupują, miary liczone w komórkach.</summary>
    public static Zapytanie ZbudujAgregat(DefinicjaRaportu def, ParametryRaportu par,
        IList<Wymiar> wymiary, IList<Miara> miary, Okres okres, KontekstRaportu ctx)
    {
        var q = new Zapytanie();
        var joiny = new HashSet<string>();
        // Empty when the source is missing, which also makes OkresSql add no date range.
        string kolData = KolumnaDaty(def.Zrodlo, par.TypDaty);

        var select = new List<string>();
        var groupBy = new List<string>();
        var orderBy = new List<string>();
        // The sort measure is the definition's MiaraSortujaca only if it sums. Otherwise it is the
        // first summing measure, else the first measure at all, else none, and then COUNT(*) is
        // used.
        Miara? sort = def.MiaraSortujaca != null
            ? miary.FirstOrDefault(m => m.Id == def.MiaraSortujaca
                                        && m.Sumowanie == ESumowanie.Suma)
            : null;
        sort ??= miary.FirstOrDefault(m => m.Sumowanie == ESumowanie.Suma)
                 ?? miary.FirstOrDefault();
        string zagr = sort != null ? Wyrazenie(sort.Sql, kolData) : "COUNT(*)";
        var parOkna = new List<string>();

        foreach (var wd in wymiary)
        {
            DodajJoiny(joiny, wd.Joiny);
            // wymiar z granulacją: klucz okresu, sortowany rosnąco
            if (wd.Granulacja != EGranulacja.Brak)
            {
                // A period dimension is selected, grouped and partitioned by its period key and
                // ordered ascending, so time stays chronological instead of following totals.
                string okr = SqlWspolne.Okres(wd.Granulacja,
                    Wyrazenie(wd.SqlKlucz, kolData));
                select.Add(okr + " AS [" + wd.Id + "]");
                groupBy.Add(okr);
                parOkna.Add(okr);
                orderBy.Add(okr + " ASC");
                continue;
            }
            var etyk = Wyrazenie(wd.SqlEtykieta, kolData);
            var klucz = Wyrazenie(wd.SqlKlucz, kolData);
            // When key and label differ, the key is also selected as Id_k and grouped, so two
            // items sharing a label but with different keys stay separate rows.
            if (klucz != etyk)
            {
                select.Add(klucz + " AS [" + wd.Id + "_k]");
                groupBy.Add(klucz);
            }
            // Only the selected copy is converted and has nulls shown as (brak); grouping uses the
            // raw label expression.
            select.Add($"ISNULL(CONVERT(nvarchar(255), {etyk}), N'(brak)')" + " AS [" + wd.Id + "]");
            groupBy.Add(etyk);
            // Partitions grow with each dimension, so the window for the second dimension is
            // partitioned by the first and second keys.
            parOkna.Add(klucz);
            // The window sums the sort aggregate over the keys of this dimension and all earlier
            // ones. Each level is thus ordered by its own total within its parent. For example,
            // with region then product, regions come by region total and products by product total
            // inside each region. The key then keeps the children of parents with equal totals
            // together.
            orderBy.Add(Okno(zagr, parOkna) + " DESC");
            orderBy.Add(klucz);
        }
        foreach (var m in miary)
        {
            DodajJoiny(joiny, m.Joiny);
            select.Add(Wyrazenie(m.Sql, kolData) + " AS [" + m.Id + "]");
        }
        // With no measures, a row count column n is the only value.
        if (miary.Count == 0) select.Add("COUNT(*) AS [n]");

        // Filters must be built before ZlozFrom, because they add the joins their conditions need
        // to joiny.
        string filtry = ZlozFiltry(def, par, q, joiny, kolData, ctx);
        string okresSql = OkresSql(def, par, okres, kolData, q);

        var sb = new StringBuilder("SELECT ");
        sb.Append(string.Join(",\n       ", select));
        sb.Append('\n');
        sb.Append(ZlozFrom(def.Zrodlo, joiny, okresSql, filtry));
        // Distinct drops repeated expressions, for example when two dimensions share the same key.
        if (groupBy.Count > 0) sb.Append("\nGROUP BY ").Append(
            string.Join(", ", groupBy.Distinct()));
        if (orderBy.Count > 0)
            sb.Append("\nORDER BY ").Append(string.Join(", ", orderBy.Distinct()));
        else if (sort != null)
            sb.Append("\nORDER BY 1");

        // Parameters are substituted after the full text is assembled, so {p:Id} markers coming
        // from the source SQL and from filter templates are replaced too.
        q.Sql = PodstawParametry(sb.ToString(), def, par, q, ctx);
        return q;
    }

    /// <summary>
    /// Rejestr: kolumny z definicji, najwyżej limit + 1 wierszy, opcjonalnie
    /// grupowany i sortowany wyrażeniem z definicji (domyślnie "1 DESC").
    /// </summary>
    public static Zapytanie ZbudujRejestr(DefinicjaRaportu def, ParametryRaportu par,
        Okres okres, KontekstRaportu ctx, int limit)
    {
        var q = new Zapytanie();
        var joiny = new HashSet<string>();
        string kolData = KolumnaDaty(def.Zrodlo, par.TypDaty);
        var select = new List<string>();
        foreach (var kol in def.KolumnyRejestru)
        {
            DodajJoiny(joiny, kol.Joiny);
            select.Add(Wyrazenie(kol.Sql, kolData) + " AS [" + kol.Id + "]");
        }
        string filtry = ZlozFiltry(def, par, q, joiny, kolData, ctx);
        string okresSql = OkresSql(def, par, okres, kolData, q);
        var sb = new StringBuilder();
        // At most limit + 1 rows are fetched, one more than the limit, so a result longer than
        // limit shows that more rows exist; limit 100 gives TOP (101).
        sb.Append("SELECT TOP (" + (limit + 1).ToString(CultureInfo.InvariantCulture) + ") ");
        sb.Append(string.Join(",\n       ", select));
        sb.Append('\n');
        sb.Append(ZlozFrom(def.Zrodlo, joiny, okresSql, filtry));
        if (!string.IsNullOrEmpty(def.GrupujRejestr))
            sb.Append("\nGROUP BY ").Append(Wyrazenie(def.GrupujRejestr, kolData));
        // With no sort expression in the definition, rows go by the first column descending.
        sb.Append("\nORDER BY ")
          .Append(string.IsNullOrEmpty(def.SortRejestru) ? "1 DESC"
                                   : Wyrazenie(def.SortRejestru, kolData));
        q.Sql = PodstawParametry(sb.ToString(), def, par, q, ctx);
        return q;
    }

    /// <summary>
    /// Wartość parametru liczbowego z filtra (pusty = wartość domyślna definicji),
    /// ograniczona do dopuszczalnego zakresu; nieczytelna = <paramref name="domyslna"/>.
    /// </summary>
    public static decimal ParametrLiczbowy(DefinicjaRaportu def, ParametryRaportu par,
        string id, decimal domyslna)
    {
        var df = def.Filtry.FirstOrDefault(x => x.Id == id);
        string t = par.Filtr(id).Tekst;
        // Empty or whitespace input falls back to the filter's default text from the definition,
        // if that filter is defined.
        if (string.IsNullOrWhiteSpace(t) && df != null) t = df.Domyslna;
        // The comma becomes a dot, so "12,5" parses as 12.5. An unparsable value returns domyslna
        // without clamping, while "3000000000" parses and is clamped to 2000000000.
        if (!decimal.TryParse((t ?? "").Trim().Replace(',', '.'),
                System.Globalization.NumberStyles.Number,
                CultureInfo.InvariantCulture, out decimal v))
            return domyslna;
        return Ogranicz(v);
    }

    /// <summary>Ogranicza wartość do przedziału ±2 000 000 000.</summary>
    public static decimal Ogranicz(decimal v) =>
        v > 2_000_000_000m ? 2_000_000_000m
        : v < -2_000_000_000m ? -2_000_000_000m : v;

    private static string KolumnaDaty(ZrodloDanych? z, ETypDaty typ)
    {
        if (z == null) return "";
        // Sales dates use KolumnaDatyMag when it is set; every other case, and an unset
        // KolumnaDatyMag, uses KolumnaDatyWyst.
        return typ == ETypDaty.Sprzedazy && !string.IsNullOrEmpty(z.KolumnaDatyMag)
            ? z.KolumnaDatyMag : (z.KolumnaDatyWyst ?? "");
    }

    private static string Wyrazenie(string sql, string kolData) =>
        (sql ?? "").Replace("{data}", kolData);

    /// <summary>Suma wyrażenia w oknie partycjonowanym po podanych wyrażeniach.</summary>
    private static string Okno(string expr, List<string> partycje) =>
        "SUM(" + expr + ") OVER (PARTITION BY " + string.Join(", ", partycje) + ")";

    /// <summary>
    /// Duplicate ids collapse in the set, so a join shared by several dimensions, measures or
    /// filters is emitted once.
    /// </summary>
    private static void DodajJoiny(HashSet<string> joiny, string[]? wymagane)
    {
        if (wymagane == null) return;
        foreach (var w in wymagane) joiny.Add(w);
    }

    private static string OkresSql(DefinicjaRaportu def, ParametryRaportu par,
        Okres okres, string kolData, Zapytanie q)
    {
        // The range is half-open, from @od inclusive to @do exclusive. @dni is only added as a
        // parameter for the source SQL to use. The leading " AND " means {okres} must follow an
        // existing condition in the source.
        if (def.Zrodlo == null || !def.Zrodlo.MaOkres
            || okres == null || string.IsNullOrEmpty(kolData))
            return "";
        q.Parametry["od"] = okres.Od;
        q.Parametry["do"] = okres.Do;
        q.Parametry["dni"] = okres.LiczbaDni;
        return " AND " + kolData + " >= @od AND " + kolData + " < @do";
    }

    /// <summary>
    /// Zapytanie listy pozycji filtra, zawężonej filtrami wskazanymi w jego definicji.
    /// </summary>
    public static Zapytanie ZbudujListe(DefinicjaRaportu def, DefinicjaFiltru filtr,
        ParametryRaportu par, Okres okres, KontekstRaportu ctx)
    {
        var q = new Zapytanie();
        // Only filters named in FiltryZawezajace narrow the list; with none, {filtry} becomes
        // empty.
        var ids = new HashSet<string>(filtr.FiltryZawezajace ?? Array.Empty<string>(), StringComparer.Ordinal);
        // A clone is changed, so the caller's parameters keep their ZKorektami value, and setting
        // it true keeps SqlBezKorekt out of the list query.
        var dop = par.Klon(); dop.ZKorektami = true;
        // Joins go to a throwaway set and the date column is empty, so {data} in these conditions
        // is replaced with nothing.
        string filtry = ids.Count == 0 ? "" : ZlozFiltry(def, dop, q,
            new HashSet<string>(), "", ctx, f => ids.Contains(f.Id));
        q.Parametry["od"] = okres.Od;
        q.Parametry["do"] = okres.Do;
        q.Parametry["dzis"] = ctx.Dzis.Date;
        q.Sql = filtr.SqlPozycji.Replace("{filtry}", filtry);
        return q;
    }

    /// <summary>
    /// Warunki SQL filtrów z definicji; wartości trafiają do parametrów zapytania.
    /// </summary>
    private static string ZlozFiltry(DefinicjaRaportu def, ParametryRaportu par,
        Zapytanie q, HashSet<string> joiny, string kolData, KontekstRaportu ctx,
        Func<DefinicjaFiltru, bool>? tylko = null)
    {
        var sb = new StringBuilder();
        // One counter numbers f0, f1, ... across all filters, so parameter names never repeat
        // within one call.
        int k = 0;
        foreach (var f in def.Filtry)
        {
            if (f.TylkoParametr) continue; // parametr bez warunku SQL
            if (tylko != null && !tylko(f)) continue;
            var wart = par.Filtr(f.Id);
            string? w = null;
            switch (f.Typ)
            {
                case ETypFiltru.WieleZeSlownika:
                    IEnumerable<string>? wybrane;
                    // Selected keys win; otherwise the default is split on commas, and with no
                    // selection and no default the filter adds no condition.
                    if (wart.Wybrane != null && wart.Wybrane.Count > 0)
                        wybrane = wart.Wybrane;
                    else if (string.IsNullOrWhiteSpace(f.Domyslna))
                        wybrane = null;
                    else
                        wybrane = f.Domyslna.Split(',').Select(x => x.Trim());
                    if (wybrane == null) break;
                    bool neg = false;
                    List<string> klucze = wybrane.ToList();
                    var kluczeP = KluczeSlownika(f, ctx);
                    // Example: a dictionary of 10 keys with 7 known keys selected gives 14 > 10,
                    // so the query becomes NOT IN the other 3. Selecting all 10 or only 5 keeps a
                    // plain IN, and keys missing from the dictionary are dropped.
                    if (kluczeP != null && kluczeP.Count > 0 && MoznaDopelnic(f.SqlSzablon))
                    {
                        // gdy wybrano ponad połowę słownika, pytamy o dopełnienie (NOT)
                        var zWybranych = new HashSet<string>(
                            klucze.Where(kluczeP.Contains), StringComparer.Ordinal);
                        if (zWybranych.Count == 0)
                        {
                            // Here the filter yields an always-false condition and the result is
                            // empty, unlike the case below where no key parses and no condition is
                            // added.
                            w = "1 = 0"; // żaden wybrany klucz nie występuje w słowniku
                            break;
                        }
                        if (zWybranych.Count * 2 > kluczeP.Count
                            && zWybranych.Count < kluczeP.Count)
                        {
                            klucze = kluczeP.Where(x => !zWybranych.Contains(x)).ToList();
                            neg = true;
                        }
                        else klucze = zWybranych.ToList();
                    }
                    var phs = new List<string>();
                    foreach (var val in klucze)
                    {
                        string n = "f" + (k++).ToString(CultureInfo.InvariantCulture);
                        // Numeric keys that fail to parse as int are skipped, and if none remain
                        // the filter adds nothing.
                        if (f.KluczTekstowy)
                            q.Parametry[n] = BazaSubiekta.TekstParametr(val, 50);
                        else if (int.TryParse(val, NumberStyles.Integer,
                                 CultureInfo.InvariantCulture, out int iv))
                            q.Parametry[n] = iv;
                        else continue;
                        phs.Add("@" + n);
                    }
                    if (phs.Count == 0) break;
                    w = f.SqlSzablon.Replace("{in}", string.Join(", ", phs));
                    if (neg) w = "NOT (" + w + ")";
                    break;
                case ETypFiltru.Tekst:
                    if (string.IsNullOrWhiteSpace(wart.Tekst)) break;
                    string n2 = "f" + (k++).ToString(CultureInfo.InvariantCulture);
                    // The text becomes a LIKE pattern from WzorzecTekstu, passed through
                    // TekstParametr with 260.
                    q.Parametry[n2] = BazaSubiekta.TekstParametr(
                        WzorzecTekstu(wart.Tekst), 260);
                    w = f.SqlSzablon.Replace("{p}", "@" + n2);
                    break;
                case ETypFiltru.Liczba:
                    // pusty = wartość domyślna definicji
                {
                    // Empty input falls back to the definition's default, and the parsed value is
                    // clamped by Ogranicz.
                    string? lt = string.IsNullOrWhiteSpace(wart.Tekst)
                        ? f.Domyslna : wart.Tekst;
                    if (decimal.TryParse((lt ?? "").Trim().Replace(',', '.'),
                            NumberStyles.Number, CultureInfo.InvariantCulture,
                            out decimal ld))
                    {
                        string nl = "f" + (k++).ToString(CultureInfo.InvariantCulture);
                        q.Parametry[nl] = Ogranicz(ld);
                        w = f.SqlSzablon.Replace("{p}", "@" + nl);
                    }
                    break;
                }
                case ETypFiltru.Przelacznik:
                    // A switch adds its template unchanged, with no parameter, only when its value
                    // or default is exactly "1".
                    if ((string.IsNullOrWhiteSpace(wart.Tekst) ? f.Domyslna : wart.Tekst) == "1")
                        w = f.SqlSzablon;
                    break;
                case ETypFiltru.Wartosc:
                    if (wart.Obiekt == null) break;
                    string n3 = "f" + (k++).ToString(CultureInfo.InvariantCulture);
                    q.Parametry[n3] = wart.Obiekt;
                    w = f.SqlSzablon.Replace("{p}", "@" + n3);
                    break;
                case ETypFiltru.Zakres:
                    // A range needs both bounds; with one missing the filter is skipped.
                    if (wart.Obiekt == null || wart.Obiekt2 == null) break;
                    string n4 = "f" + (k++).ToString(CultureInfo.InvariantCulture),
                          n5 = "f" + (k++).ToString(CultureInfo.InvariantCulture);
                    q.Parametry[n4] = wart.Obiekt;
                    q.Parametry[n5] = wart.Obiekt2;
                    w = f.SqlSzablon.Replace("{p2}", "@" + n5).Replace("{p}", "@" + n4);
                    break;
            }
            if (w == null) continue;
            // A filter's joins are requested only when it actually produced a condition.
            DodajJoiny(joiny, f.Joiny);
            sb.Append("\n  AND (").Append(Wyrazenie(w, kolData)).Append(')');
        }
        // Unless corrections are requested, the source's SqlBezKorekt condition is always appended
        // after the filters.
        if (!par.ZKorektami && !string.IsNullOrEmpty(def.Zrodlo?.SqlBezKorekt))
            sb.Append("\n  AND (").Append(def.Zrodlo!.SqlBezKorekt).Append(')');
        return sb.ToString();
    }

    private static List<string>? KluczeSlownika(DefinicjaFiltru f, KontekstRaportu? ctx)
    {
        // Items given in the filter definition take precedence over the context dictionary; with
        // neither, the result is null and keys are used as given.
        var pozycje = f.Pozycje ?? ctx?.Slowniki?.Pobierz(f.Slownik);
        return pozycje?.Select(p => p.Klucz).ToList();
    }

    /// <summary>
    /// Szablon kończący się na "IN ({in})" i bez EXISTS można zapisać
    /// dopełnieniem listy (NOT).
    /// </summary>
    private static bool MoznaDopelnic(string? szablon)
    {
        // Only a template that ends in the plain list, such as "x.Id IN ({in})", and has no EXISTS
        // anywhere may be wrapped in NOT with the complement list.
        string s = (szablon ?? "").Trim();
        return s.EndsWith("IN ({in})", StringComparison.Ordinal)
               && s.IndexOf("EXISTS", StringComparison.OrdinalIgnoreCase) < 0;
    }

    /// <summary>Zabezpiecza znaki specjalne wzorca LIKE.</summary>
    public static string Like(string s) =>
        s.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");

    /// <summary>Wzorzec LIKE: tekst fragmentem, '=' na początku = dokładne dopasowanie.</summary>
    public static string WzorzecTekstu(string tekst)
    {
        string wpis = tekst.Trim();
        // "=abc" gives the exact pattern "abc", "abc" gives "%abc%", and a lone "=" is too short
        // for the prefix rule, so it gives "%=%".
        return wpis.Length > PrefiksDokladny.Length
               && wpis.StartsWith(PrefiksDokladny, StringComparison.Ordinal)
            ? Like(wpis.Substring(PrefiksDokladny.Length).Trim())
            : "%" + Like(wpis) + "%";
    }

    /// <summary>
    /// SQL źródła z podstawionymi joinami (wraz z zależnymi), okresem i filtrami.
    /// </summary>
    private static string ZlozFrom(ZrodloDanych z, HashSet<string> joiny,
        string okresSql, string filtry)
    {
        // rozwiń zależności joinów
        bool wraca = true;
        // Dependencies are added until a full pass adds nothing, so chains resolve: requesting B
        // with B needing A and A needing C yields A, B and C. The ToList snapshot lets the set
        // change during a pass.
        while (wraca)
        {
            wraca = false;
            foreach (var id in joiny.ToList())
                if (z.Zaleznosci.TryGetValue(id, out var rodzice))
                    foreach (var r in rodzice)
                        if (joiny.Add(r)) wraca = true;
        }
        var sb = new StringBuilder();
        // Joins are written in the order of z.Joiny, not in request order.
        foreach (var kv in z.Joiny)
            if (joiny.Contains(kv.Key)) sb.Append(kv.Value).Append('\n');
        return z.Sql
            .Replace("{joins}", sb.ToString().TrimEnd('\n'))
            .Replace("{okres}", okresSql)
            .Replace("{filtry}", filtry);
    }

    /// <summary>
    /// Dodaje parametr @dzis i parametry stałe definicji, a {p:Id} zamienia na @p_Id.
    /// </summary>
    private static string PodstawParametry(string sql, DefinicjaRaportu def,
        ParametryRaportu par, Zapytanie q, KontekstRaportu ctx)
    {
        // Constant parameters are set after @dzis, so a constant with the same name replaces it.
        q.Parametry["dzis"] = ctx.Dzis.Date;
        if (def.StaleParametry != null)
            foreach (var kv in def.StaleParametry) q.Parametry[kv.Key] = kv.Value;
        return ReParametr.Replace(sql, m =>
        {
            string id = m.Groups[1].Value;
            var df = def.Filtry.FirstOrDefault(x => x.Id == id);
            // A Data filter gives a date parameter, defaulting to its definition date or today.
            // Anything else, including an Id with no filter, gives a clamped number defaulting to
            // 0. A repeated marker reuses the same @p_Id.
            q.Parametry["p_" + id] = df != null && df.Typ == ETypFiltru.Data
                ? (object)ParametrData(par, id, DomyslnaData(df, ctx.Dzis))
                : (object)ParametrLiczbowy(def, par, id, decimal.Zero);
            return "@p_" + id;
        });
    }

    /// <summary>Domyślna data pola z definicji (YYYY-MM-DD, brak = dziś).</summary>
    public static DateTime DomyslnaData(DefinicjaFiltru? f, DateTime dzis) =>
        f != null && DateTime.TryParseExact(f.Domyslna ?? "", "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : dzis.Date;

    /// <summary>
    /// Data z filtra (YYYY-MM-DD); nieczytelna = <paramref name="domyslna"/>.
    /// </summary>
    public static DateTime ParametrData(ParametryRaportu par, string id,
        DateTime domyslna) =>
        DateTime.TryParseExact((par.Filtr(id).Tekst ?? "").Trim(), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.Date : domyslna.Date;

    /// <summary>
    /// Ids may hold only ASCII letters, digits and underscores; markers with other characters are
    /// left in the SQL untouched.
    /// </summary>
    private static readonly Regex ReParametr =
        new Regex(@"\{p:([A-Za-z0-9_]+)\}", RegexOptions.Compiled);
}
