/*
 * Describes reports declaratively through a fluent builder, where each setter changes the object
 * and returns it so calls can be chained. A `DefinicjaRaportu` collects measures, dimensions,
 * filters, register columns and presentation defaults. `Agregat`, `Rejestr` or `Specjalnie` choose
 * how the report gets its data. `Miejsca` lists the module and section pairs where the report
 * appears: first its main place, then any places added with `TakzeW_`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BI.Dane.Raporty;

namespace BI.Dane;

/// <summary>
/// Register column whose builder methods return the same instance, so `Wymaga`, `Ukryj` and
/// `ZOpisem` can be chained after the constructor.
/// </summary>
public class KolumnaRejestru
{
    public string Id { get; set; }
    public string Nazwa { get; set; }
    public string? Sql { get; set; }
    public EFormat Format { get; set; }
    public ESumowanie Sumowanie { get; set; }
    public string[]? Joiny { get; set; }
    public string? Opis { get; set; }
    public bool Ukryta { get; set; }
    /// <summary>Czy kolumna może służyć do grupowania.</summary>
    public bool Grupowalna { get; set; }

    /// <summary>
    /// The `Wymiar` argument sets only `Grupowalna`. By default a column has no summing and cannot
    /// be used for grouping.
    /// </summary>
    public KolumnaRejestru(string id, string nazwa, string? sql, EFormat format,
        ESumowanie sumowanie = ESumowanie.Brak, bool Wymiar = false)
    {
        Id = id; Nazwa = nazwa; Sql = sql; Format = format; Sumowanie = sumowanie;
        Grupowalna = Wymiar;
    }

    /// <summary>
    /// Replaces the whole `Joiny` array rather than appending, so a second call discards the joins
    /// given to the first.
    /// </summary>
    public KolumnaRejestru Wymaga(params string[] joiny) { Joiny = joiny; return this; }

    public KolumnaRejestru Ukryj() { Ukryta = true; return this; }

    public KolumnaRejestru ZOpisem(string opis) { Opis = opis; return this; }
}
/// <summary>
/// Pairs a report with one module and section; `Glowne` is true only for the entry built from the
/// report's own `Modul` and `Sekcja`.
/// </summary>
public class MiejsceRaportu
{
    public DefinicjaRaportu Raport { get; set; }
    public EModul Modul { get; set; }
    public string Sekcja { get; set; }
    public bool Glowne { get; set; }
}
public class DefinicjaRaportu
{
    /// <summary>Miara obrotu (netto).</summary>
    public const string MiaraObrotu = "netto";
    /// <summary>Miara marży procentowej.</summary>
    public const string MiaraMarzyProc = "marza_proc";
    /// <summary>
    /// Margin measure id; unlike `MiaraObrotu` and `MiaraMarzyProc`, `MaWykresPunktowy` does not
    /// check it.
    /// </summary>
    public const string MiaraMarzy = "marza";

    public string Id { get; set; }
    public EModul Modul { get; set; }
    public string Sekcja { get; set; }
    /// <summary>Pozostałe miejsca, w których raport jest widoczny.</summary>
    public List<MiejsceRaportu> TakzeW { get; private set; }
    public string Nazwa { get; set; }
    public string Opis { get; set; }
    public bool Wyroznik { get; set; }
    public string? Objasnienie { get; set; }
    public bool GrupyRozwiniete { get; set; }
    public bool GrupowanieSpecjalne { get; set; }
    public ERodzajRaportu Rodzaj { get; set; }
    public ZrodloDanych? Zrodlo { get; set; }
    public EDrazenie Drazenie { get; set; }

    public List<Miara> Miary { get; private set; }
    public List<Wymiar> Wymiary { get; private set; }
    public List<DefinicjaFiltru> Filtry { get; private set; }
    /// <summary>
    /// `Domyslnie`, `Kafle` and `SpadekDobry` replace these three lists whole, while `Miara`,
    /// `Wymiar` and `Filtr` append to theirs.
    /// </summary>
    public List<string> DomyslneWymiary { get; set; }
    public List<string> Kpi { get; set; }
    public List<string> KpiSpadekDobry { get; set; }
    public EWykres DomyslnyWykres { get; set; }
    public List<KolumnaRejestru> KolumnyRejestru { get; private set; }
    public string? SortRejestru { get; set; }
    public string? MiaraSortujaca { get; set; }
    public string? MiaraGlowna { get; set; }
    public string? GrupujRejestr { get; set; }
    /// <summary>Parametry ustawione z kodu.</summary>
    public Dictionary<string, object> StaleParametry { get; set; }
    public ERozszerzenie Rozszerzenie { get; set; }
    /// <summary>
    /// Set by `Specjalnie`; it lets a report count as `Gotowy` even with no `Zrodlo`.
    /// </summary>
    public Func<KontekstRaportu, ParametryRaportu, CancellationToken, WynikRaportu>? Specjalny { get; set; }
    public Action<WynikRaportu, ParametryRaportu, KontekstRaportu, CancellationToken>? PoWykonaniu { get; set; }
    public EPresetOkresu DomyslnyOkres { get; set; }
    public bool WymagaAllInclusive { get; set; }

    /// <summary>
    /// A report is ready once it has a data source or a special delegate. For example, after
    /// `Agregat(z)` it is true, and for a report built only from its constructor it is false.
    /// </summary>
    public bool Gotowy => Zrodlo != null || Specjalny != null;
    /// <summary>Wykres punktowy wymaga miary obrotu i marży procentowej.</summary>
    public bool MaWykresPunktowy => Miary.Any(m => m.Id == MiaraObrotu)
        && Miary.Any(m => m.Id == MiaraMarzyProc);
    /// <summary>
    /// False whenever `Zrodlo` is null, for example for a report set up only through `Specjalnie`.
    /// </summary>
    public bool MaOkres => Zrodlo != null && Zrodlo.MaOkres;

    /// <summary>
    /// `Pulpit` maps to `Wyroznik`. Every list and the dictionary start empty, so builder calls and
    /// `MaWykresPunktowy` never meet null. The defaults are a bar chart and the current-year
    /// period.
    /// </summary>
    public DefinicjaRaportu(string id, EModul modul, string sekcja,
        string nazwa, string opis = "", bool Pulpit = false)
    {
        Id = id; Modul = modul; Sekcja = sekcja;
        Nazwa = nazwa; Opis = opis; Wyroznik = Pulpit;
        Miary = new List<Miara>();
        Wymiary = new List<Wymiar>();
        Filtry = new List<DefinicjaFiltru>();
        DomyslneWymiary = new List<string>();
        Kpi = new List<string>();
        KpiSpadekDobry = new List<string>();
        KolumnyRejestru = new List<KolumnaRejestru>();
        StaleParametry = new Dictionary<string, object>();
        TakzeW = new List<MiejsceRaportu>();
        DomyslnyWykres = EWykres.Slupki;
        DomyslnyOkres = EPresetOkresu.TenRok;
    }

    /// <summary>Dodaje kolejne miejsce, w którym raport jest widoczny.</summary>
    public DefinicjaRaportu TakzeW_(EModul modul, string sekcja = "")
    {
        // A null section becomes "", matching how `Miejsca` treats the main section; extra places
        // are never marked as main.
        TakzeW.Add(new MiejsceRaportu { Raport = this, Modul = modul, Sekcja = sekcja ?? "", Glowne = false });
        return this;
    }

    /// <summary>Wszystkie miejsca raportu: najpierw główne (<see cref="Modul"/> i <see cref="Sekcja"/>),
    /// potem <see cref="TakzeW"/>.</summary>
    public IEnumerable<MiejsceRaportu> Miejsca()
    {
        // The main place is built anew on each enumeration and is not stored in `TakzeW`. Because
        // iteration is lazy, places added later still appear.
        yield return new MiejsceRaportu { Raport = this, Modul = Modul, Sekcja = Sekcja ?? "", Glowne = true };
        foreach (var miejsce in TakzeW)
            yield return miejsce;
    }

    /// <summary>
    /// `Agregat` and `Rejestr` both overwrite `Zrodlo` and `Rodzaj`, so the last call wins. Neither
    /// clears `Specjalny`.
    /// </summary>
    public DefinicjaRaportu Agregat(ZrodloDanych zrodlo)
    {
        Rodzaj = ERodzajRaportu.Agregat;
        Zrodlo = zrodlo;
        return this;
    }

    public DefinicjaRaportu Rejestr(ZrodloDanych zrodlo)
    {
        Rodzaj = ERodzajRaportu.Rejestr;
        Zrodlo = zrodlo;
        return this;
    }

    /// <summary>
    /// These methods append without checking ids, so adding the same measure, dimension or filter
    /// twice keeps both copies.
    /// </summary>
    public DefinicjaRaportu Miara(Miara m) { Miary.Add(m); return this; }
    public DefinicjaRaportu Miary_(IEnumerable<Miara> m) { Miary.AddRange(m); return this; }
    public DefinicjaRaportu Wymiar(Wymiar w) { Wymiary.Add(w); return this; }
    public DefinicjaRaportu Wymiary_(IEnumerable<Wymiar> w) { Wymiary.AddRange(w); return this; }
    public DefinicjaRaportu Filtr(DefinicjaFiltru f) { Filtry.Add(f); return this; }
    public DefinicjaRaportu Filtry_(IEnumerable<DefinicjaFiltru> f) { Filtry.AddRange(f); return this; }
    public DefinicjaRaportu Kolumna(KolumnaRejestru k) { KolumnyRejestru.Add(k); return this; }
    public DefinicjaRaportu Domyslnie(params string[] wymiary) { DomyslneWymiary = wymiary.ToList(); return this; }
    public DefinicjaRaportu Kafle(params string[] miary) { Kpi = miary.ToList(); return this; }
    public DefinicjaRaportu SpadekDobry(params string[] miary) { KpiSpadekDobry = miary.ToList(); return this; }
    public DefinicjaRaportu Wykres(EWykres w) { DomyslnyWykres = w; return this; }
    public DefinicjaRaportu Drazenie_(EDrazenie d) { Drazenie = d; return this; }

    /// <summary>Wstawienie do <see cref="StaleParametry"/>.</summary>
    public DefinicjaRaportu Staly(string nazwa, object wartosc) { StaleParametry[nazwa] = wartosc; return this; }
    /// <summary>
    /// `ABC` and `Udzial` write the same single `Rozszerzenie` field, so only the later call takes
    /// effect.
    /// </summary>
    public DefinicjaRaportu ABC() { Rozszerzenie = ERozszerzenie.ABC; return this; }
    public DefinicjaRaportu Udzial() { Rozszerzenie = ERozszerzenie.Udzial; return this; }
    public DefinicjaRaportu Objasnij(string tekst) { Objasnienie = tekst; return this; }
    public DefinicjaRaportu RozwinGrupy() { GrupyRozwiniete = true; return this; }
    public DefinicjaRaportu ZGrupowaniem() { GrupowanieSpecjalne = true; return this; }
    public DefinicjaRaportu Okres(EPresetOkresu p) { DomyslnyOkres = p; return this; }
    public DefinicjaRaportu Sortuj(string sql) { SortRejestru = sql; return this; }
    public DefinicjaRaportu SortujPo(string miaraId) { MiaraSortujaca = miaraId; return this; }
    public DefinicjaRaportu GlownaMiara(string miaraId) { MiaraGlowna = miaraId; return this; }
    public DefinicjaRaportu Grupuj(string sql) { GrupujRejestr = sql; return this; }
    /// <summary>
    /// Sets `Rodzaj` to `Specjalny` but leaves any earlier `Zrodlo` in place.
    /// </summary>
    public DefinicjaRaportu Specjalnie(Func<KontekstRaportu, ParametryRaportu, CancellationToken, WynikRaportu> f)
    { Rodzaj = ERodzajRaportu.Specjalny; Specjalny = f; return this; }

    /// <summary>
    /// Holds one action only; a second `Potem` call replaces the first instead of adding to it.
    /// </summary>
    public DefinicjaRaportu Potem(Action<WynikRaportu, ParametryRaportu, KontekstRaportu, CancellationToken> f) { PoWykonaniu = f; return this; }
    public DefinicjaRaportu AllInclusive() { WymagaAllInclusive = true; return this; }
}
