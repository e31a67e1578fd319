using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace AnalizyBI.Klasy
{
    public static class Schowek
    {
        private const int Proby = 10;

        /// <summary>
        /// Kopiuje tekst do schowka; gdy schowek jest zajęty przez inny program, ponawia próbę,
        /// a po ostatniej nieudanej rzuca wyjątek.
        /// </summary>
        public static void Skopiuj(string tekst)
        {
            for (int proba = 1; ; proba++)
            {
                try
                {
                    Clipboard.SetDataObject(tekst ?? "", true);
                    return;
                }
                catch (ExternalException) when (proba < Proby)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
