namespace BI.Dane.Raporty.Definicje;

/// <summary>
/// Wspólne doprecyzowania „Różnicy zest. Nexo" w raportach, które dublują fabryczne zestawienie Subiekta nexo.
/// Stałe, bo zdania opisu muszą być identyczne w całym programie (jeden źródłowy szablon, brak rozstrzału słownictwa).
/// </summary>
internal static class RoznicaZNexo
{
    /// <summary>Zestawienia sprzedaży — ustawienia Oddziału i Magazynu w nexo oraz różnica 1–3 groszy przy fakturach walutowych (inne miejsce zaokrąglenia).</summary>
    public const string Sprzedaz = " Porównując z zestawieniami sprzedaży Subiekta nexo, ustaw w nich Oddział i Magazyn na „(dowolny)”, bo domyślnie liczą tylko oddział zalogowanego użytkownika, a później pamiętają ostatnio wybrane ustawienia. Przy fakturach w walucie obcej wynik może się różnić o 1 do 3 groszy: nexo zaokrągla dopiero sumę, a ten raport każdą pozycję, tak jak na dokumencie.";

    /// <summary>Zestawienia zakupu — nexo liczy fakturę w dacie otrzymania, a nie w dacie wystawienia przez dostawcę.</summary>
    public const string Zakup = " Faktura zakupu liczy się tu w dacie wystawienia przez dostawcę. Zestawienia zakupu Subiekta nexo pokazują datę otrzymania, więc fakturę wystawioną pod koniec miesiąca, a wprowadzoną w następnym, porównuj z uwzględnieniem obu dat. W zestawieniach nexo ustaw też Oddział i Magazyn na „(dowolny)”.";

    /// <summary>Zestawienie rozrachunków — nexo sumuje kwoty w walucie bez przeliczenia, liczy rozrachunki innych rodzajów i rozliczenia wstępne.</summary>
    public const string Rozrachunki = " Zestawienie Subiekta nexo „Rozrachunki na dany dzień” sumuje kwoty w walucie bez przeliczenia na złote, liczy też rozrachunki innych rodzajów (zwroty pieniędzy klientom, „Spłata zobowiązania”) i uwzględnia rozliczenia wstępne, dlatego jego saldo bywa inne. Bliżej jest zestawienie „Wiekowanie rozrachunków” (przelicza waluty), ale ono także liczy rozrachunki innych rodzajów i rozliczenia wstępne.";

    /// <summary>Martwy zapas — tu ocena prowadzona osobno dla każdego magazynu; nexo liczy „Asortyment niechodliwy" na całą firmę.</summary>
    public const string MartwyZapas = " Brak sprzedaży jest oceniany osobno w każdym magazynie: towar leżący w jednym magazynie, a sprzedawany z innego, jest tu martwym zapasem. Zestawienie Subiekta nexo „Asortyment niechodliwy” patrzy na całą firmę.";

    /// <summary>Remanent — kwoty u nexo mogą się różnić o kilka groszy przez inne zaokrąglanie wartości partii.</summary>
    public const string Remanent = " Zestawienie Subiekta nexo „Remanent na dzień” może się różnić o kilka groszy przez inne zaokrąglanie wartości partii.";
}
