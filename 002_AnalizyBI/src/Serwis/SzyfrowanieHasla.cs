using System;
using System.Security.Cryptography;
using System.Text;

namespace AnalizyBI.Serwis
{
    /// <summary>
    /// Szyfrowanie hasła SQL zapisywanego w profilu: DPAPI w zakresie komputera, bo ustawienia są
    /// wspólne dla wszystkich użytkowników stacji.
    /// </summary>
    public static class SzyfrowanieHasla
    {
        public static string Zaszyfruj(string haslo)
        {
            if (string.IsNullOrEmpty(haslo))
                return "";
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(haslo), null, DataProtectionScope.LocalMachine));
        }

        /// <summary>
        /// A value that cannot be decrypted (e.g. a profile copied from another computer) gives an
        /// empty password, so the user enters it again instead of the program failing.
        /// </summary>
        public static string Odszyfruj(string zaszyfrowane)
        {
            if (string.IsNullOrEmpty(zaszyfrowane))
                return "";
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(zaszyfrowane), null, DataProtectionScope.LocalMachine));
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
