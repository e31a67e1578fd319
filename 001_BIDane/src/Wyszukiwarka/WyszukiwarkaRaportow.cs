/*
 * Searches the report catalogue for free text a user typed. Each report is indexed once into
 * weighted fields of normalized words. The query is split into words the same way, and each word
 * keeps its single best hit across fields, report-symbol letters and synonyms. The hits are summed
 * per report. A typed report symbol overrides text scoring. Weak results are cut relative to the
 * best one before sorting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BI.Dane.Wyszukiwarka
{
  public class WynikWyszukiwania
  {
    public DefinicjaRaportu Raport { get; internal set; }
    public double Punkty { get; internal set; }
    public int TrafioneSlowa { get; internal set; }
    public string Dlaczego { get; internal set; }

    /// <summary>
    /// The module name, plus " › " and the section only when the report has a non-empty section.
    /// </summary>
    public string Miejsce => KatalogRaportow.NazwaModulu(Raport.Modul)
      + (string.IsNullOrEmpty(Raport.Sekcja) ? "" : " › " + Raport.Sekcja);

    public string Tekst => Raport.Id + " · " + Raport.Nazwa;

    /// <summary>
    /// The report's position in the catalogue, used as the last tie-breaker so equal results keep
    /// catalogue order.
    /// </summary>
    internal int Kolejnosc { get; set; }
  }

  /// <summary>
  /// Wyszukiwarka raportów: tekst szukającego, a nie lista symboli.
  /// </summary>
  public static class WyszukiwarkaRaportow
  {
    /// <summary>Waga pola raportu, w którym słowo szukającego się znalazło.</summary>
    private const double WagaNazwy = 5.0;
    private const double WagaHasla = 4.0;
    private const double WagaMiejsca = 2.5;
    private const double WagaOpisu = 2.0;
    private const double WagaKolumn = 1.5;
    private const double WagaObjasnienia = 1.0;
    /// <summary>
    /// A query word equal to just the letters of a report's symbol scores this, unless a field hit
    /// already scores as much or more.
    /// </summary>
    private const double WagaLiterSymbolu = 3.0;

    /// <summary>Trafienie przez synonim waży mniej niż trafienie właściwego terminu.</summary>
    private const double MnoznikSynonimu = 0.75;

    /// <summary>Wpisanie symbolu to najmocniejszy sygnał — zawsze wygrywa z tekstem.</summary>
    private const double PunktySymbolu = 50.0;

    /// <summary>Premia za całą frazę szukającego pod rząd w nazwie raportu.</summary>
    private const double PremiaFrazy = 3.0;

    /// <summary>Najniższa liczba punktów, z jaką raport trafia do wyników.</summary>
    private const double MinPunkty = 1.0;

    /// <summary>
    /// Raporty słabsze niż jedna piąta najlepszego wyniku nie są już pokazywane.
    /// </summary>
    private const double MinUdzialNajlepszego = 0.20;

    /// <summary>
    /// Caps how many distinct reasons are joined into Dlaczego.
    /// </summary>
    private const int MaxPowodow = 4;

    public static List<WynikWyszukiwania> Szukaj(string tekst)
    {
      var wyniki = new List<WynikWyszukiwania>();
      if (string.IsNullOrWhiteSpace(tekst))
        return wyniki;

      // Pomijanie dzieje się w tym samym miejscu, co przy indeksowaniu raportów —
      // inaczej oba końce rozeszłyby się co do tego, o co chodzi szukającemu
      var zapytanie = Przygotuj(tekst);

      // Indeks.Value builds the index on the first search; later searches reuse it.
      foreach (var raport in Indeks.Value)
      {
        var wynik = Ocen(raport, zapytanie);
        if (wynik != null)
          wyniki.Add(wynik);
      }

      // Max below would throw on an empty list, so return before it.
      if (wyniki.Count == 0)
        return wyniki;

      // Raport trafiony przypadkiem, jednym krótkim słowem i w luźnym objaśnieniu,
      // nie może wypchnąć raportu trafionego właściwie wszystkim
      double prog = Math.Max(MinPunkty,
        wyniki.Max(w => w.Punkty) * MinUdzialNajlepszego);

      // Matched word count ranks before points. A report matching more query words outranks a
      // higher-scoring one matching fewer. Example: best 50 (a symbol hit) gives a threshold of
      // 10; best 6 gives max(1.0, 1.2) = 1.2.
      return wyniki
        .Where(w => w.Punkty >= prog)
        .OrderByDescending(w => w.TrafioneSlowa)
        .ThenByDescending(w => w.Punkty)
        .ThenBy(w => w.Kolejnosc)
        .ToList();
    }

    private static Zapytanie Przygotuj(string tekst)
    {
      // Stop words are removed before anything else, so they never count toward TrafioneSlowa or
      // the phrase.
      var slowa = BezPomijanych(TekstSzukania.Slowa(tekst));

      // Typo matching is only enabled for words whose form and stem appear nowhere in the reports
      // or synonym keys. A known word is therefore not treated as a typo of another one.
      // KluczSymbolu is taken from the whole raw text, including dropped words.
      return new Zapytanie
      {
        Slowa = slowa,
        Literowki = new HashSet<Slowo>(slowa.Where(s =>
          !ZnaneFormy.Value.Contains(s.Norm)
          && !ZnaneRdzenie.Value.Contains(s.Rdzen))),
        Rozwiniecia = slowa.Distinct().ToDictionary(s => s, s => Rozwin(s)),
        KluczSymbolu = TekstSzukania.KluczSymbolu(tekst),
        Fraza = string.Join(" ", slowa.Select(s => s.Norm)),
      };
    }

    /// <summary>
    /// Drops stop words and one-character words, except a single digit.
    /// </summary>
    private static List<Slowo> BezPomijanych(IEnumerable<Slowo> slowa)
    {
      // Cyfra to numer modułu albo symbol raportu — zostaje nawet jako pojedynczy znak
      return slowa
        .Where(s => !SlownikWyszukiwarki.Pomijane.Contains(s.Norm)
          && (s.Norm.Length >= 2 || char.IsDigit(s.Norm[0])))
        .ToList();
    }

    private static WynikWyszukiwania Ocen(RaportIndeksu r, Zapytanie z)
    {
      // Count + 1 exceeds any text result's TrafioneSlowa, so a symbol match sorts first whatever
      // the text scores.
      if (z.KluczSymbolu.Length > 0 && z.KluczSymbolu == r.KluczSymbolu)
        return new WynikWyszukiwania
        {
          Raport = r.Raport,
          Kolejnosc = r.Kolejnosc,
          Punkty = PunktySymbolu,
          TrafioneSlowa = z.Slowa.Count + 1,
          Dlaczego = "symbol raportu",
        };

      double punkty = 0.0;
      int trafione = 0;
      var powody = new List<string>();

      // Each query word adds its own best hit, so a repeated query word is counted each time it
      // appears.
      foreach (var slowo in z.Slowa)
      {
        var trafienie = OcenSlowo(r, slowo, z);
        if (trafienie == null)
          continue;

        punkty += trafienie.Punkty;
        trafione++;
        // Identical descriptions from different words are listed once.
        if (!powody.Contains(trafienie.Opis))
          powody.Add(trafienie.Opis);
      }

      if (trafione == 0)
        return null;

      // Raport trafiony całym wpisanym wyrażeniem stoi wyżej od raportu trafionego
      // tymi samymi słowami, ale porozrzucanymi
      if (z.Slowa.Count > 1
        && (" " + r.NazwaFraza + " ").Contains(" " + z.Fraza + " "))
        punkty += PremiaFrazy;

      return new WynikWyszukiwania
      {
        Raport = r.Raport,
        Kolejnosc = r.Kolejnosc,
        Punkty = punkty,
        TrafioneSlowa = trafione,
        Dlaczego = string.Join(", ", powody.Take(MaxPowodow)),
      };
    }

    /// <summary>
    /// Najlepsze trafienie jednego słowa w raporcie. Trafienie przez synonim
    /// liczone jest z mniejszą wagą.
    /// </summary>
    private static Trafienie OcenSlowo(RaportIndeksu r, Slowo slowo, Zapytanie z)
    {
      // Direct hits use typo tolerance only if Przygotuj marked this word as unknown.
      var najlepsze = NajlepszeWPolach(r, slowo, z.Literowki.Contains(slowo), 1.0, null);

      // Słowo równe samym literom symbolu raportu
      if (slowo.Norm == r.LiterySymbolu)
      {
        if (najlepsze == null || najlepsze.Punkty < WagaLiterSymbolu)
          najlepsze = new Trafienie { Punkty = WagaLiterSymbolu, Opis = r.Raport.Id + " (symbol)" };
      }

      // Synonym hits never use typo tolerance and are scaled by 0.75. Example: a synonym matching
      // the name exactly gives 5 × 1 × 0.75 = 3.75, which replaces a direct exact hit in the
      // description (2.0). A synonym hit replaces the current best only when it is strictly
      // higher.
      foreach (var syn in z.Rozwiniecia[slowo])
      {
        var t = NajlepszeWPolach(r, syn, false, MnoznikSynonimu, slowo.Oryginal + " ≈ ");
        if (t != null && (najlepsze == null || t.Punkty > najlepsze.Punkty))
          najlepsze = t;
      }

      return najlepsze;
    }

    private static Trafienie NajlepszeWPolach(
      RaportIndeksu r, Slowo slowo, bool literowka, double mnoznik, string prefiksOpisu)
    {
      Trafienie najlepsze = null;

      foreach (var pole in r.Pola)
        foreach (var slowoRaportu in pole.Slowa)
        {
          // Field weight × match level × multiplier. Example: a prefix hit in the name gives 5 ×
          // 0.75 × 1 = 3.75.
          double punkty = pole.Waga
            * TekstSzukania.Dopasowanie(slowo, slowoRaportu, literowka)
            * mnoznik;

          // The comparison is strict, so on a tie the earlier field and word win. Name comes
          // first, as laid out in Zbuduj.
          if (punkty > 0 && (najlepsze == null || punkty > najlepsze.Punkty))
            najlepsze = new Trafienie
            {
              Punkty = punkty,
              Opis = prefiksOpisu + slowoRaportu.Oryginal + " (" + pole.Nazwa + ")",
            };
        }

      return najlepsze;
    }

    /// <summary>Słowa w przybliżeniu znaczące to samo, co zapytanie.</summary>
    private static List<Slowo> Rozwin(Slowo slowo)
    {
      // A synonym key applies only for an exact or same-stem match (≥ 0.90), never for prefixes or
      // typos. Every word of its value text becomes a candidate.
      return Synonimy.Value
        .Where(syn => TekstSzukania.Dopasowanie(slowo, syn.Key, false) >= TekstSzukania.TenSamRdzen)
        .SelectMany(syn => syn.Value)
        .ToList();
    }

    // --- indeks raportów -------------------------------------------------

    private class Pole
    {
      public string Nazwa;
      public double Waga;
      public List<Slowo> Slowa;
    }

    private class RaportIndeksu
    {
      public DefinicjaRaportu Raport;
      public int Kolejnosc;
      /// <summary>
      /// Letters and digits of the Id, with leading zeros of each number dropped, compared against
      /// the query's key.
      /// </summary>
      public string KluczSymbolu;
      /// <summary>
      /// Only the letters of the Id, e.g. "Z.05A" gives "za".
      /// </summary>
      public string LiterySymbolu;
      /// <summary>
      /// Built with the same stop-word filtering as Zapytanie.Fraza, so the phrase bonus compares
      /// like with like.
      /// </summary>
      public string NazwaFraza;
      public List<Pole> Pola;
    }

    private class Zapytanie
    {
      public List<Slowo> Slowa;
      public HashSet<Slowo> Literowki;
      public Dictionary<Slowo, List<Slowo>> Rozwiniecia;
      public string KluczSymbolu;
      public string Fraza;
    }

    private class Trafienie
    {
      public double Punkty;
      public string Opis;
    }

    private static readonly Lazy<List<RaportIndeksu>> Indeks =
      new Lazy<List<RaportIndeksu>>(() => Zbuduj(KatalogRaportow.Wszystkie));

    /// <summary>
    /// Keys become single words; values are split into all their words.
    /// </summary>
    private static readonly Lazy<List<KeyValuePair<Slowo, List<Slowo>>>> Synonimy =
      new Lazy<List<KeyValuePair<Slowo, List<Slowo>>>>(() =>
        SlownikWyszukiwarki.Synonimy
          .Select(s => new KeyValuePair<Slowo, List<Slowo>>(
            new Slowo(s.Key, TekstSzukania.Normalizuj(s.Key)),
            TekstSzukania.Slowa(s.Value)))
          .ToList());

    /// <summary>Wszystkie słowa, które rozpoznajemy gdziekolwiek — w raportach i w słowniku.</summary>
    private static readonly Lazy<List<Slowo>> SlowaZnane =
      new Lazy<List<Slowo>>(() =>
        Indeks.Value.SelectMany(r => r.Pola).SelectMany(p => p.Slowa)
          .Concat(Synonimy.Value.Select(s => s.Key))
          .ToList());

    /// <summary>
    /// Together with ZnaneRdzenie, these decide which query words count as unknown and so get typo
    /// tolerance.
    /// </summary>
    private static readonly Lazy<HashSet<string>> ZnaneFormy =
      new Lazy<HashSet<string>>(() => new HashSet<string>(SlowaZnane.Value.Select(s => s.Norm)));

    private static readonly Lazy<HashSet<string>> ZnaneRdzenie =
      new Lazy<HashSet<string>>(() => new HashSet<string>(SlowaZnane.Value.Select(s => s.Rdzen)));

    private static List<RaportIndeksu> Zbuduj(IEnumerable<DefinicjaRaportu> raporty)
    {
      // Field order here decides ties in NajlepszeWPolach.
      return raporty.Select((r, i) => new RaportIndeksu
      {
        Raport = r,
        Kolejnosc = i,
        KluczSymbolu = TekstSzukania.KluczSymbolu(r.Id),
        LiterySymbolu = new string(TekstSzukania.Normalizuj(r.Id).Where(char.IsLetter).ToArray()),
        NazwaFraza = string.Join(" ", BezPomijanych(TekstSzukania.Slowa(r.Nazwa)).Select(s => s.Norm)),
        Pola = new List<Pole>
        {
          NowePole("nazwa", WagaNazwy, r.Nazwa),
          NowePole("słowo kluczowe", WagaHasla,
            SlownikWyszukiwarki.Hasla.TryGetValue(r.Id, out var haslo) ? haslo : null),
          NowePole("zakładka", WagaMiejsca,
            string.Join(" ", r.Miejsca().Select(m => KatalogRaportow.NazwaModulu(m.Modul) + " " + m.Sekcja))),
          NowePole("opis", WagaOpisu, r.Opis),
          NowePole("kolumny i filtry", WagaKolumn,
            string.Join(" ", NazwyElementow(r))),
          NowePole("objaśnienie", WagaObjasnienia, r.Objasnienie),
        },
      }).ToList();
    }

    /// <summary>
    /// Wszystko, co raport rozumie jako nazwane pole — miary, wymiary, filtry
    /// i kolumny rejestru.
    /// </summary>
    private static IEnumerable<string> NazwyElementow(DefinicjaRaportu r)
    {
      // Order: measures, dimensions, filters, then register columns.
      return r.Miary.Select(m => m.Nazwa)
        .Concat(r.Wymiary.Select(w => w.Nazwa))
        .Concat(r.Filtry.Select(f => f.Nazwa))
        .Concat(r.KolumnyRejestru.Select(k => k.Nazwa));
    }

    private static Pole NowePole(string nazwa, double waga, string tekst)
    {
      // Keeps the first word per normalized form, so a word repeated in a field is scored once. A
      // null text yields an empty field.
      var slowa = TekstSzukania.Slowa(tekst).GroupBy(s => s.Norm).Select(g => g.First()).ToList();
      return new Pole { Nazwa = nazwa, Waga = waga, Slowa = slowa };
    }
  }
}
