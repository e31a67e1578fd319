/*
 * Builds a SQL Server connection string from the properties: the server name is trimmed, the
 * connect timeout is 30 seconds by default, and encryption is optional with the server certificate
 * trusted. Sign-in uses either Windows integrated security or a user name and password, where null
 * becomes empty. The database is set only when it is non-blank.
 */
using Microsoft.Data.SqlClient;

namespace BI.Dane;

/// <summary>Parametry połączenia do bazy nexo.</summary>
public class DanePolaczenia
{
    public string Serwer { get; set; }          // np. .\INSERTNEXO albo SRV-SQL\INSERTNEXO
    public bool AutentykacjaWindows { get; set; }
    public string Uzytkownik { get; set; }
    public string Haslo { get; set; }
    public string Baza { get; set; }            // opcjonalnie

    public string ConnectionString(int limitPolaczeniaSek = 30)
    {
        var b = new SqlConnectionStringBuilder
        {
            DataSource = (Serwer ?? "").Trim(),
            ConnectTimeout = limitPolaczeniaSek,
            ApplicationName = "Subiekt nexo PRO - Analizy BI",
            TrustServerCertificate = true,     // certyfikat serwera SQL w LAN biura bywa self-signed
            Encrypt = SqlConnectionEncryptOption.Optional,
        };
        if (AutentykacjaWindows)
            b.IntegratedSecurity = true;
        else
        {
            b.IntegratedSecurity = false;
            b.UserID = Uzytkownik ?? "";
            b.Password = Haslo ?? "";
        }
        if (!string.IsNullOrWhiteSpace(Baza)) b.InitialCatalog = Baza.Trim();
        return b.ConnectionString;
    }

    /// <summary>
    /// Opis never includes the password and shows Serwer untrimmed; for server S, Baza "BI" and
    /// Windows sign-in it returns "S / BI (Windows)".
    /// </summary>
    public string Opis() => $"{Serwer}" + (string.IsNullOrWhiteSpace(Baza) ? "" : $" / {Baza}")
        + (AutentykacjaWindows ? " (Windows)" : $" (użytkownik {Uzytkownik})");
}
