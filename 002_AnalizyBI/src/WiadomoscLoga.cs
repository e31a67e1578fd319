/*
 * Carries one log entry: either a message with its kind, or progress as completed and total
 * operation counts. Each constructor fills only its own pair and leaves the other pair at default
 * values.
 */
namespace AnalizyBI
{
    public class WiadomoscLoga
    {
        public string Wiadomosc { get; private set; }
        public ERodzajInfo RodzajInfo { get; private set; }


        public int WykonanaOperacja { get; set; }
        public int SumaOperacji { get; set; }


        public WiadomoscLoga(string wiadomosc, ERodzajInfo rodzajInfo)
        {
            Wiadomosc = wiadomosc;
            RodzajInfo = rodzajInfo;
        }

        public WiadomoscLoga(int operacja , int sumaOperacji)
        {
            WykonanaOperacja = operacja;
            SumaOperacji = sumaOperacji;
        }
    }
}
