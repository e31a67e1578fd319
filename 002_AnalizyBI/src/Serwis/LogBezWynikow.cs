using System;
using System.IO;

namespace AnalizyBI.Serwis
{
    /// <summary>
    /// Zapytania wyszukiwarki, które nie dały wyników (z nazwą bazy) — do poprawy słownika wyszukiwarki.
    /// </summary>
    public class LogBezWynikow
    {
        public string Sciezka { get; private set; }

        /// <summary>Opis błędu ostatniego nieudanego zapisu; null po udanym.</summary>
        public string OstatniBlad { get; private set; }

        public LogBezWynikow(string katalog)
        {
            Sciezka = Path.Combine(katalog, "wyszukiwarka_bez_wynikow.log");
        }

        /// <summary>Dopisuje zapytanie; false, gdy zapis się nie udał (błąd w OstatniBlad).</summary>
        public bool Zapisz(string zapytanie, string baza)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Sciezka));
                File.AppendAllText(Sciezka, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + baza + "\t" + zapytanie.Trim() + Environment.NewLine);
                OstatniBlad = null;
                return true;
            }
            catch (Exception ex)
            {
                OstatniBlad = ex.Message;
                return false;
            }
        }
    }
}
