/*
 * Keeps one settings profile: SQL Server connection, ERP entity, licence data, report limits,
 * report presets, dashboard tiles and favourite reports. The constructor gives every property a
 * default. UzupelnijBraki repairs an instance whose strings or lists are null or whose limits are
 * out of range, so readers can use the values without null checks. The whole object goes through
 * XmlSerializer, which Klonuj uses for a deep copy, and the password is held there only in
 * encrypted form because the plain-text property is excluded from serialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using AnalizyBI.Serwis;
using BI.Dane;
using BI.Dane.Raporty;

namespace AnalizyBI.UI_UserSettings
{
    /// <summary>
    /// Zapamiętane ustawienia raportu (preset) — raport z wypełnionymi parametrami.
    /// </summary>
    public class PresetRaportu
    {
        /// <summary>
        /// Identyfikator raportu.
        /// </summary>
        public string RaportId { get; set; }

        /// <summary>
        /// Nazwa presetu nadana przez użytkownika.
        /// </summary>
        public string Nazwa { get; set; }

        /// <summary>
        /// Wypełnione parametry raportu.
        /// </summary>
        public ParametryRaportu Parametry { get; set; }

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to rebuild presets stored inside
        /// a Profil.
        /// </summary>
        public PresetRaportu()
        {
        }
    }

    public class Profil
    {                                            
        public Profil()
        {
            NazwaProfilu = "Domyślny";

            MSSQL_Adres = @"(local)\INSERTNEXO";
            MSSQL_Autentykacja = true;
            MSSQL_User = "sa";
            MSSQL_PasswordEnc = "";
            // Stays false until the settings page saves the profile, which sets it to true.
            MSSQL_SkonfigurowanoPolaczenie = false;

            ERP_Podmiot = "";

            Licencja_NIP = "demo";
            Licencja_Klucz = "demo";

            Raporty_LimitCzasuSek = BazaSubiekta.DomyslnyLimitSek;
            Raporty_LimitRejestru = SilnikRaportow.DomyslnyLimitRejestru;
            // Lists start empty rather than null, matching what UzupelnijBraki enforces after a
            // load.
            Raporty_Presety = new List<PresetRaportu>();
            Pulpit_Kafle = new List<string>();
            Pulpit_KafleUkryte = new List<string>();
            Raporty_Ulubione = new List<string>();
        }

        /// <summary>
        /// Uzupełnia braki w pliku profilu — brakujące teksty, wartości poza dozwolonym zakresem → domyślne,
        /// usunięcie pustych wpisów z list.
        /// </summary>
        public void UzupelnijBraki()
        {
            // Blank or whitespace-only names fall back to the same name the constructor uses.
            if (string.IsNullOrWhiteSpace(NazwaProfilu))
                NazwaProfilu = "Domyślny";

            // Null strings become empty, except the licence fields, which return to the
            // constructor's defaults; an empty server address is kept as is rather than restored.
            if (MSSQL_Adres == null) MSSQL_Adres = "";
            if (MSSQL_User == null) MSSQL_User = "";
            if (MSSQL_PasswordEnc == null) MSSQL_PasswordEnc = "";
            if (ERP_Podmiot == null) ERP_Podmiot = "";
            if (Licencja_NIP == null) Licencja_NIP = "demo";
            if (Licencja_Klucz == null) Licencja_Klucz = "demo";

            // Wartość niedodatnia albo spoza listy dozwolonych limitów → domyślna.
            if (Raporty_LimitCzasuSek <= 0)
                Raporty_LimitCzasuSek = BazaSubiekta.DomyslnyLimitSek;

            // The limit must exactly equal one entry of SilnikRaportow.LimityRejestru; a value
            // lying between two allowed entries is not rounded but replaced by the default.
            if (Array.IndexOf(SilnikRaportow.LimityRejestru, Raporty_LimitRejestru) < 0)
                Raporty_LimitRejestru = SilnikRaportow.DomyslnyLimitRejestru;

            if (Raporty_Presety == null)
                Raporty_Presety = new List<PresetRaportu>();

            // Drops null presets and those without a report id or name; a preset whose Parametry
            // is null is kept.
            Raporty_Presety.RemoveAll(p => p == null || string.IsNullOrWhiteSpace(p.RaportId) || string.IsNullOrWhiteSpace(p.Nazwa));

            if (Pulpit_Kafle == null)
                Pulpit_Kafle = new List<string>();
            Pulpit_Kafle.RemoveAll(string.IsNullOrWhiteSpace);

            if (Pulpit_KafleUkryte == null)
                Pulpit_KafleUkryte = new List<string>();
            Pulpit_KafleUkryte.RemoveAll(string.IsNullOrWhiteSpace);

            if (Raporty_Ulubione == null)
                Raporty_Ulubione = new List<string>();
            Raporty_Ulubione.RemoveAll(string.IsNullOrWhiteSpace);
        }

        // === Ogólne ===============================================
        public string NazwaProfilu { get; set; }

        // === MSSQL ================================================

        public string MSSQL_Adres { get; set; }
        public bool MSSQL_Autentykacja { get; set; }
        public string MSSQL_User { get; set; }

        /// <summary>
        /// Excluded from XML so the plain password never lands in the serialized output or in
        /// Klonuj copies; only MSSQL_PasswordEnc is written.
        /// </summary>
        [XmlIgnore]
        public string MSSQL_Password
        {
            // Every read decrypts and every write encrypts, so the two properties always describe
            // the same password.
            get { return SzyfrowanieHasla.Odszyfruj(MSSQL_PasswordEnc); }
            set { MSSQL_PasswordEnc = SzyfrowanieHasla.Zaszyfruj(value); }
        }

        public string MSSQL_PasswordEnc { get; set; }

        public bool MSSQL_SkonfigurowanoPolaczenie { get; set; }

        // === ERP ==================================================

        public string ERP_Podmiot { get; set; }

        // === Licencja =============================================

        public string Licencja_NIP { get; set; }
        public string Licencja_Klucz { get; set; }

        // === Raporty ==============================================

        /// <summary>
        /// Po tym czasie raport jest przerywany (sekundy).
        /// </summary>
        public int Raporty_LimitCzasuSek { get; set; }

        /// <summary>
        /// Limit wierszy wczytywanych z rejestru.
        /// </summary>
        public int Raporty_LimitRejestru { get; set; }

        /// <summary>
        /// Zapamiętane ustawienia raportów (presety).
        /// </summary>
        public List<PresetRaportu> Raporty_Presety { get; set; }

        /// <summary>
        /// Kafle pokazywane na pulpicie.
        /// </summary>
        public List<string> Pulpit_Kafle { get; set; }

        /// <summary>
        /// Kafle ukryte na pulpicie.
        /// </summary>
        public List<string> Pulpit_KafleUkryte { get; set; }

        /// <summary>
        /// Ulubione raporty.
        /// </summary>
        public List<string> Raporty_Ulubione { get; set; }
        
        /// <summary>
        /// Deep copy made by serializing to memory and reading it back: only public read/write
        /// properties not marked XmlIgnore survive, so the password comes across through
        /// MSSQL_PasswordEnc. The settings page tests a connection on such a copy without touching
        /// the active profile.
        /// </summary>
        public Profil Klonuj()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(Profil));
            using (MemoryStream ms = new MemoryStream())
            {
                serializer.Serialize(ms, this);
                ms.Position = 0;
                return (Profil)serializer.Deserialize(ms);
            }
        }

        /// <summary>
        /// Returns the profile name, so anything that shows the object as text shows that name.
        /// </summary>
        public override string ToString()
        {
            return NazwaProfilu;
        }
    }
}
