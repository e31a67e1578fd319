using System.Collections.Generic;

namespace BI.Dane.Raporty
{
  /// <summary>
  /// Tekst zapytania SQL raportu wraz z parametrami.
  /// </summary>
  public class Zapytanie
  {
    public string Sql { get; set; }
    public Dictionary<string, object> Parametry { get; private set; }
    /// <summary>
    /// Parametry is set in the constructor and has a private setter, so it is never null after
    /// construction.
    /// </summary>
    public Zapytanie() { Parametry = new Dictionary<string, object>(); }
  }
}
