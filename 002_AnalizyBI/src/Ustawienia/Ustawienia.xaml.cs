using System.Windows;

namespace AnalizyBI.Ustawienia
{
    public partial class Ustawienia : System.Windows.Controls.UserControl
    {
        public Ustawienia()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Wczytuje dane z aktywnego profilu do widoku ustawień.
        /// </summary>
        public void PrzeladujZProfilu()
        {
            // Null-conditional because the named child may not exist yet while the template is not
            // built.
            Ustawienia_OgolneView?.PrzeladujZProfilu();
        }

        /// <summary>
        /// Przenosi dane z widoku ustawień do aktywnego profilu.
        /// </summary>
        public void ZapiszDoModelu()
        {
            // Only copies values into the profile; writing the file is left to the caller.
            Ustawienia_OgolneView?.ZapiszDoModelu();
        }
    }
}
