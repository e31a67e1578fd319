using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BI.Dane.Wyszukiwarka
{
  /// <summary>Słowo z tekstu — w wersji oryginalnej i znormalizowanej.</summary>
  public class Slowo
  {
    public string Oryginal { get; private set; }
    public string Norm { get; private set; }

    /// <summary>Przybliżenie rdzenia słowa — wspólny werdykt odmiany i literówek.</summary>
    public string Rdzen { get; private set; }

    public Slowo(string oryginal, string norm)
    {
      Oryginal = oryginal;
      Norm = norm;
      Rdzen = TekstSzukania.Rdzen(norm);
    }
  }

  /// <summary>
  /// Normalizacja tekstu pod wyszukiwanie: małe litery, bez polskich ogonków
  /// i bez akcentów, podział na słowa. Bez zewnętrznych zależności.
  /// </summary>
  public static class TekstSzukania
  {
    /// <summary>Progi dopasowania słowa zapytania do słowa tekstu.</summary>
    public const double Dokladne = 1.0;
    public const double TenSamRdzen = 0.90;
    public const double Poczatek = 0.75;
    public const double RdzenPokrewny = 0.60;
    public const double Literowka = 0.50;

    /// <summary>Końcówki odmiany zdejmowane przy wyznaczaniu rdzenia.</summary>
    private static readonly string[] Koncowki =
    {
      "owanych", "owanymi", "owanego", "owanej", "owanym",
      "osciami", "osciach", "owane", "owana", "owany",
      "onych", "osci", "iami", "owie", "ach", "ami", "owi",
      "owy", "owa", "owe", "ego", "emu", "ych", "ymi", "imi",
      "osc", "ony", "one", "ona", "ow", "om", "em", "ej", "ym",
      "ie", "ia", "iu", "ii", "ic", "yc",
      "y", "i", "a", "e", "o", "u",
    };

    /// <summary>Końcówki zamieniane na formę rdzenną.</summary>
    private static readonly string[][] Wymiany =
    {
      new[] { "iec", "c" },
      new[] { "nci", "nt" },
      new[] { "icy", "ik" },
    };

    private const int MinRdzen = 3;

    public static string Normalizuj(string tekst)
    {
      if (string.IsNullOrEmpty(tekst))
        return "";

      // Lowercasing before decomposing to FormD lets the accent become a separate non-spacing mark
      // that the loop drops; "ł" has no decomposition, so it is mapped by hand.
      var forma = tekst.ToLowerInvariant().Normalize(NormalizationForm.FormD);
      var bufor = new StringBuilder(forma.Length);

      foreach (var znak in forma)
      {
        if (CharUnicodeInfo.GetUnicodeCategory(znak) == UnicodeCategory.NonSpacingMark)
          continue;

        bufor.Append(znak == 'ł' ? 'l' : znak);
      }

      return bufor.ToString();
    }

    public static List<Slowo> Slowa(string tekst)
    {
      var lista = new List<Slowo>();
      if (string.IsNullOrEmpty(tekst))
        return lista;

      int start = -1;
      // The loop runs one step past the end so that a word touching the end of the text is still
      // closed and added.
      for (int i = 0; i <= tekst.Length; i++)
      {
        bool litera = i < tekst.Length && char.IsLetterOrDigit(tekst[i]);
        if (litera && start < 0)
          start = i;
        else if (!litera && start >= 0)
        {
          var oryginal = tekst.Substring(start, i - start);
          lista.Add(new Slowo(oryginal, Normalizuj(oryginal)));
          start = -1;
        }
      }

      return lista;
    }

    /// <summary>
    /// Przybliżenie rdzenia słowa. Kilka końcówek zamienia na formę rdzenną,
    /// a końcówkę odmiany zdejmuje (kontraktowego → kontraktow), jeżeli zostanie
    /// ciąg znaków nie krótszy niż najkrótszy sensowny rdzeń.
    /// </summary>
    public static string Rdzen(string norm)
    {
      // Words of up to three letters are their own stem; null comes back as "" so callers can
      // compare stems without null checks.
      if (string.IsNullOrEmpty(norm) || norm.Length <= MinRdzen)
        return norm ?? "";

      // Replacements run before ending removal and return at once, so a word ending in "iec" never
      // loses a further ending.
      foreach (var wymiana in Wymiany)
        if (norm.EndsWith(wymiana[0], System.StringComparison.Ordinal)
            && norm.Length - wymiana[0].Length + wymiana[1].Length >= MinRdzen)
          return norm.Substring(0, norm.Length - wymiana[0].Length) + wymiana[1];

      // Koncowki is scanned in order and the first match wins, so longer endings must stay ahead
      // of their shorter suffixes ("owanych" before "ych" before "y").
      foreach (var koncowka in Koncowki)
        if (norm.EndsWith(koncowka, System.StringComparison.Ordinal)
            && norm.Length - koncowka.Length >= MinRdzen)
          return norm.Substring(0, norm.Length - koncowka.Length);

      return norm;
    }

    /// <summary>
    /// Jak dobrze słowo zapytania rozpoznaje słowo znalezione w tekście — całe
    /// słowo, nie fragment, więc szuka „umowa", nie „owa" w „kontraktowego".
    /// </summary>
    public static double Dopasowanie(Slowo zapytanie, Slowo tekst, bool literowki)
    {
      string zap = zapytanie.Norm, cel = tekst.Norm;
      if (zap == cel)
        return Dokladne;

      // Krótkie słowa to szum: dwuliterowe trafiałyby niemal wszędzie
      if (zap.Length <= 2 || cel.Length <= 2)
        return 0.0;

      if (zapytanie.Rdzen == tekst.Rdzen)
        return TenSamRdzen;

      // Przedrostek: „bank" trafia „bankowy", „stre" — „strefa"
      if (cel.StartsWith(zap, System.StringComparison.Ordinal))
        return Poczatek;

      // Rdzenie obu słów leżące na tej samej podstawie: „kontraktow" i
      // „kontraktowy/kontraktowego". Zbyt krótkie rdzenie są pomijane.
      var a = zapytanie.Rdzen;
      var b = tekst.Rdzen;
      // Both stems need at least five characters, so short stems sharing a common start do not
      // count as related.
      if (System.Math.Min(a.Length, b.Length) >= MinRdzen + 2
        && (b.StartsWith(a, System.StringComparison.Ordinal)
          || a.StartsWith(b, System.StringComparison.Ordinal)))
        return RdzenPokrewny;

      // Typos are tried only for query words of five or more letters: 5–7 letters allow one edit,
      // 8 or more allow two.
      if (literowki && zap.Length >= 5)
      {
        // Dłuższe słowo może pozwolić sobie na dwie pomyłki
        int limit = zap.Length >= 8 ? 2 : 1;
        if (Odleglosc(zap, cel, limit) <= limit)
          return Literowka;
      }

      return 0.0;
    }

    /// <summary>
    /// Odległość edycyjna (Damerau-Levenshtein): przestawienie dwóch sąsiednich
    /// liter to jeden krok, a nie dwa. Przerywa obliczenia, gdy wynik z pewnością
    /// przekracza limit.
    /// </summary>
    public static int Odleglosc(string a, string b, int limit)
    {
      // A length gap above the limit already needs more edits than allowed, so the table is never
      // built.
      if (System.Math.Abs(a.Length - b.Length) > limit)
        return limit + 1;

      var d = new int[a.Length + 1, b.Length + 1];
      for (int i = 0; i <= a.Length; i++)
        d[i, 0] = i;
      for (int j = 0; j <= b.Length; j++)
        d[0, j] = j;

      for (int i = 1; i <= a.Length; i++)
      {
        int najlepszy = int.MaxValue;
        for (int j = 1; j <= b.Length; j++)
        {
          int koszt = a[i - 1] == b[j - 1] ? 0 : 1;
          int wartosc = System.Math.Min(
            System.Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
            d[i - 1, j - 1] + koszt);

          // Transpozycja dwóch sąsiednich liter
          if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1])
            wartosc = System.Math.Min(wartosc, d[i - 2, j - 2] + 1);

          d[i, j] = wartosc;
          if (wartosc < najlepszy)
            najlepszy = wartosc;
        }

        // Każda droga przez ten wiersz musi ją przekroczyć — dalej nie ma sensu iść
        if (najlepszy > limit)
          return limit + 1;
      }

      return d[a.Length, b.Length];
    }

    /// <summary>
    /// Klucz symbolu — same litery i cyfry, np. „Z.05A" → „z5a".
    /// Szukający wpisuje symbol bez kropek i odruchowo zrzuca zero z przodu liczby.
    /// </summary>
    public static string KluczSymbolu(string tekst)
    {
      var bufor = new StringBuilder();
      bool poczatek = true;
      // Małe litery znaczą, że symbol da się pisać zarówno małymi, jak i dużymi literami
      foreach (var znak in Normalizuj(tekst))
      {
        if (char.IsLetter(znak))
        {
          bufor.Append(znak);
          poczatek = true;
        }
        else if (char.IsDigit(znak) && !(znak == '0' && poczatek))
        {
          bufor.Append(znak);
          poczatek = false;
        }
      }

      return bufor.ToString();
    }
  }
}
