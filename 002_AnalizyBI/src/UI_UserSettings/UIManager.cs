using System;
using System.IO;
using System.Xml.Serialization;

namespace AnalizyBI.UI_UserSettings
{
    /// <summary>
    /// Ustawienia programu: aktywny profil.
    /// </summary>
    public class UstawieniaProgramu
    {
        public Profil Aktywny { get; set; } = new Profil();
    }

    /// <summary>
    /// Plik profilu (XML) w katalogu ustawień, z kopią zapasową ostatniego zapisu.
    /// </summary>
    public static class UIManager
    {
        public static UstawieniaProgramu Ustawienia { get; } = new UstawieniaProgramu();

        public static string SciezkaPliku { get; } = Path.Combine(UstawieniaGlobalne.FolderUstawienUI, "Profil.xml");

        private static string SciezkaKopii => SciezkaPliku + ".bak";

        /// <summary>Niepusty, gdy ustawienia przywrócono z kopii zapasowej.</summary>
        public static string OstatnieOstrzezenieWczytania { get; private set; } = "";

        // Set until a load succeeds, so a failed load never lets defaults overwrite the file.
        private static bool _zapisZablokowany = true;

        /// <summary>
        /// Wczytuje profil z pliku, a gdy plik jest uszkodzony lub go brak — z kopii zapasowej.
        /// Brak obu plików to pierwsze uruchomienie: ustawienia domyślne. Rzuca, gdy nie da się
        /// wczytać żadnego z istniejących plików (zapis zostaje wtedy zablokowany).
        /// </summary>
        public static void Wczytaj()
        {
            OstatnieOstrzezenieWczytania = "";
            _zapisZablokowany = true;
            Ustawienia.Aktywny = new Profil();
            if (!File.Exists(SciezkaPliku) && !File.Exists(SciezkaKopii))
            {
                _zapisZablokowany = false;
                return;
            }

            Profil profil;
            try
            {
                profil = Czytaj(SciezkaPliku);
            }
            catch (Exception ex)
            {
                if (!File.Exists(SciezkaKopii))
                    throw;
                profil = Czytaj(SciezkaKopii);
                OstatnieOstrzezenieWczytania = "Nie udało się wczytać pliku ustawień " + SciezkaPliku + " (" + ex.Message + ").\n\n"
                    + "Ustawienia przywrócono z kopii zapasowej " + SciezkaKopii + ".";
            }
            profil.UzupelnijBraki();
            Ustawienia.Aktywny = profil;
            _zapisZablokowany = false;
        }

        /// <summary>
        /// Zapisuje profil do pliku i jego kopii zapasowej. Rzuca, gdy wczytanie się nie udało.
        /// </summary>
        public static void Zapisz()
        {
            if (_zapisZablokowany)
                throw new InvalidOperationException("Zapis ustawień jest zablokowany, bo nie udało się ich wczytać z pliku "
                    + SciezkaPliku + ". Popraw lub usuń ten plik i uruchom program ponownie.");

            Directory.CreateDirectory(Path.GetDirectoryName(SciezkaPliku));
            // Written to a temporary file first, so a failed write leaves the previous file whole.
            string tymczasowy = SciezkaPliku + ".tmp";
            using (FileStream fs = File.Create(tymczasowy))
                new XmlSerializer(typeof(Profil)).Serialize(fs, Ustawienia.Aktywny);
            File.Copy(tymczasowy, SciezkaKopii, true);
            File.Move(tymczasowy, SciezkaPliku, true);
        }

        private static Profil Czytaj(string sciezka)
        {
            using (FileStream fs = File.OpenRead(sciezka))
                return (Profil)new XmlSerializer(typeof(Profil)).Deserialize(fs)
                    ?? throw new InvalidDataException("Pusty plik ustawień.");
        }
    }
}
