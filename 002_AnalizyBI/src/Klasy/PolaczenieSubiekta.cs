using System;
using AnalizyBI.UI_UserSettings;
using BI.Dane;
using Microsoft.Data.SqlClient;

namespace AnalizyBI.Klasy
{
    /// <summary>
    /// Połączenie z bazą podmiotu Subiekta: dane połączenia z profilu i opis błędu dla użytkownika.
    /// </summary>
    public static class PolaczenieSubiekta
    {
        /// <summary>Dane połączenia z pól MSSQL_* i bazy podmiotu (ERP_Podmiot) profilu.</summary>
        public static DanePolaczenia Dane(Profil p) => new DanePolaczenia
        {
            Serwer = p.MSSQL_Adres,
            AutentykacjaWindows = p.MSSQL_Autentykacja,
            Uzytkownik = p.MSSQL_User,
            Haslo = p.MSSQL_Password,
            Baza = p.ERP_Podmiot,
        };

        /// <summary>Komunikat dla użytkownika: co się nie udało i co sprawdzić.</summary>
        public static string OpiszBlad(Exception ex, DanePolaczenia polaczenie)
        {
            string serwer = polaczenie?.Serwer ?? "";
            if (ex is AggregateException ag && ag.InnerException is not null)
                ex = ag.InnerException;
            if (ex is SqlException sql)
            {
                switch (sql.Number)
                {
                    case -2:
                        return "Przekroczono limit czasu zapytania. Zawęź zakres dat w filtrze raportu albo zwiększ limit czasu w Ustawieniach.";
                    case 18456:
                        return "Logowanie do serwera SQL „" + serwer + "” nie powiodło się (" + (polaczenie?.AutentykacjaWindows == true ? "autentykacja Windows" : "użytkownik " + polaczenie?.Uzytkownik)
                            + "). Sprawdź użytkownika i hasło w Ustawieniach.\n\n" + sql.Message;
                    case 4060:
                        return "Nie można otworzyć bazy podmiotu „" + polaczenie?.Baza + "” na serwerze „" + serwer + "”. Sprawdź nazwę bazy w Ustawieniach.\n\n" + sql.Message;
                    case -1:
                    case 2:
                    case 53:
                    case 26:
                    case 10060:
                    case 10061:
                        return "Nie można połączyć się z serwerem SQL „" + serwer + "”. Sprawdź adres serwera w Ustawieniach i czy usługa SQL Server działa.\n\n" + sql.Message;
                }
                return "Błąd serwera SQL (" + sql.Number + "): " + sql.Message;
            }
            if (ex is TimeoutException)
                return "Przekroczono limit czasu: " + ex.Message;
            // Errors of the report library itself (e.g. a report with no drill-down) are already
            // worded for the user.
            return ex.Message;
        }
    }
}
