namespace BI.Dane.Raporty.Definicje;

/// <summary>
/// Definicje pulpitów.
/// </summary>
public static class DefinicjePulpit
{
    /// <summary>
    /// Empty body: calling this registers nothing and changes no state.
    /// </summary>
    public static void Konfiguruj()
    {
    }
}
