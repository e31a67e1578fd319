/*
 * Static UI helpers: one opens an address or file through the shell and shows a warning instead of
 * throwing on failure; the other, an extension method, lets pending rendering run while the UI
 * thread is otherwise busy.
 */
using ApiNexoDodatki;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace AnalizyBI
{
    public static class FunkcjeUI
    {
        /// <summary>
        /// Otwiera adres stronę www lub plik w domyślnej przeglądarce / programie.
        /// </summary>
        public static void OtworzAdres(string adres)
        {
            try
            {
                // UseShellExecute hands the address to the shell, so it opens in its default
                // browser or program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(adres) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Nie udało się otworzyć:\n" + adres + "\n\n" + ex.Message,
                    "Błąd", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Wymusza odświeżenie UIElement'a
        /// </summary>
        /// <param name="uiElement"></param>
        public static void Refresh(this UIElement uiElement)
        {
            Action act = delegate { };
            // A synchronous Invoke of an empty delegate at Render priority returns only after
            // queued work of that priority or higher, rendering included, has run.
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, act);
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Render, act);
        }
    }
}
