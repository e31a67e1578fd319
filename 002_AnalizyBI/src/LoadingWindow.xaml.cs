/*
 * Window with only its XAML-defined content, shown as the startup splash.
 */
using System.Windows;

namespace AnalizyBI
{

    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            InitializeComponent();
        }
    }
}
