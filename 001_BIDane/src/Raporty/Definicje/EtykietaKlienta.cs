/*
 * Maps RFM segment names and churn statuses onto one-word customer labels. Lookups use exact,
 * ordinal matches on the numbered names, and null or unknown input gives Brak.
 */
namespace BI.Dane.Raporty.Definicje;

/// <summary>
/// Etykieta klienta — jedno słowo zamiast segmentu RFM albo statusu churn.
/// </summary>
public static class EtykietaKlienta
{
    public const string VIP = "VIP";
    public const string Aktywny = "Aktywny";
    public const string Spada = "Spada";
    public const string Uspiony = "Uśpiony";
    public const string Utracony = "Utracony";
    public const string Nowy = "Nowy";
    /// <summary>
    /// Returned whenever no mapping applies. It is not part of Wszystkie.
    /// </summary>
    public const string Brak = "—";

    public const string Objasnienie =
        "Jedno słowo zamiast segmentu: VIP = Mistrzowie RFM (kupuje często i niedawno); Aktywny = Lojalni RFM albo w rytmie zakupów (KH-04); " +
        "Nowy = Obiecujący nowi (niedawno, jeszcze rzadko); Spada = Wymagają uwagi lub Zagrożeni RFM albo spóźnienie ponad 2× rytm (KH-04); " +
        "Uśpiony = Uśpieni RFM (dawno nie kupował); Utracony = Straceni RFM albo spóźnienie ponad 4× rytm (KH-04).";

    /// <summary>Kolejność wierszy w tabelach podsumowań (od najlepszych do straconych, potem statusy poboczne).</summary>
    public static readonly string[] Wszystkie =
        [VIP, Aktywny, Spada, Uspiony, Utracony, Nowy];

    /// <summary>
    /// Two segments collapse into Spada, so the mapping cannot be reversed.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ZSegmentuRfm = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["1. Mistrzowie"] = VIP,
        ["2. Lojalni"] = Aktywny,
        ["3. Obiecujący nowi"] = Nowy,
        ["4. Wymagają uwagi"] = Spada,
        ["5. Zagrożeni"] = Spada,
        ["6. Uśpieni"] = Uspiony,
        ["7. Straceni"] = Utracony,
    };

    /// <summary>
    /// Churn statuses only produce Aktywny, Spada or Utracony.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ZeStatusuChurn = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["1. aktywny"] = Aktywny,
        ["2. zagrożony"] = Spada,
        ["3. utracony"] = Utracony,
    };

    /// <summary>
    /// Example: '1. Mistrzowie' gives VIP, while 'Mistrzowie' without the prefix gives '—'.
    /// </summary>
    public static string DlaSegmentuRfm(string? segment) =>
        segment != null && ZSegmentuRfm.TryGetValue(segment, out var e) ? e : Brak;

    public static string DlaStatusuChurn(string? status) =>
        status != null && ZeStatusuChurn.TryGetValue(status, out var e) ? e : Brak;
}
