using System;
using System.IO;

namespace AnalizyBI.Serwis
{
    /// <summary>
    /// Log w pliku tekstowym: katalog\nazwa.log, jeden wiersz na wpis.
    /// </summary>
    public class PlikLog
    {
        // One lock for every log file, so writers on different threads do not interleave lines.
        private static readonly object _blokada = new object();
        private readonly string _katalog;
        private readonly string _sciezka;

        public PlikLog(string katalog, string nazwa)
        {
            _katalog = katalog;
            _sciezka = Path.Combine(katalog, nazwa + ".log");
        }

        /// <summary>Dopisuje wpis; błąd zapisu idzie do wywołującego.</summary>
        public void Loguj(string tekst, ERodzajInfo rodzaj)
        {
            lock (_blokada)
            {
                Directory.CreateDirectory(_katalog);
                File.AppendAllText(_sciezka, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + rodzaj + "] " + tekst + Environment.NewLine);
            }
        }
    }
}
