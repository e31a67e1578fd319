/*
 * Builds a chart legend as a row of buttons, one per series marked for the legend, whose swatch
 * and label reflect the series' visibility and whose click flips it. When a set of hidden names is
 * passed, Zbuduj hides series already in it, and each click adds or removes the name, so the set
 * carries visibility across rebuilds. The swatch colour comes from the fill, else the stroke, else
 * gray.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LiveChartsCore;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.SkiaSharpView.Painting;

namespace AnalizyBI.Raporty;

/// <summary>
/// Legenda wykresu zbudowana z przycisków: kliknięcie pozycji pokazuje lub chowa serię,
/// a nazwy ukrytych serii są zapamiętywane w podanym zbiorze. Kolor próbki brany z wypełnienia
/// lub obrysu serii.
/// </summary>
public static class Legenda
{
    public static void Zbuduj(Panel panel, IEnumerable<ISeries>? serie, ISet<string>? ukryte = null)
    {
        // Clearing first makes repeated calls replace the legend instead of appending; nr counts
        // only added series, so automation ids run legenda_0, legenda_1 with no gaps.
        panel.Children.Clear();
        if (serie == null) return;
        int nr = 0;
        foreach (var seria in serie)
        {
            if (!seria.IsVisibleAtLegend) continue;
            // Done before the button is built so its first Odswiez already shows the hidden look;
            // unnamed series are never hidden here.
            if (ukryte != null && seria.Name is string nm && ukryte.Contains(nm)) seria.IsVisible = false;
            panel.Children.Add(Pozycja(seria, nr++, ukryte));
        }
    }

    private static readonly Brush KolorTekstu = new SolidColorBrush(Color.FromRgb(0x46, 0x46, 0x46));

    private static Button Pozycja(ISeries seria, int nr, ISet<string>? ukryte)
    {
        var probka = new Border
        {
            Width = 12,
            Height = 12,
            CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(Kolor(seria)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 5, 0),
        };
        var tekst = new TextBlock { Text = seria.Name, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Foreground = KolorTekstu };
        var wiersz = new StackPanel { Orientation = Orientation.Horizontal };
        wiersz.Children.Add(probka);
        wiersz.Children.Add(tekst);
        var przycisk = new Button
        {
            Content = wiersz,
            Margin = new Thickness(0, 2, 8, 2),
            Padding = new Thickness(6, 2, 6, 2),
            MinWidth = 0,
            MinHeight = 0,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = "Kliknij, aby ukryć lub pokazać tę serię na wykresie",
        };
        AutomationProperties.SetAutomationId(przycisk, "legenda_" + nr);
        // A hidden series gets a 25% swatch, struck-through gray text and " (ukryta)" in its
        // automation name.
        void Odswiez()
        {
            bool widoczna = seria.IsVisible;
            probka.Opacity = widoczna ? 1 : 0.25;
            tekst.TextDecorations = widoczna ? null : TextDecorations.Strikethrough;
            tekst.Foreground = widoczna ? KolorTekstu : Brushes.Gray;
            AutomationProperties.SetName(przycisk, seria.Name + (widoczna ? "" : " (ukryta)"));
        }
        przycisk.Click += (_, _) =>
        {
            seria.IsVisible = !seria.IsVisible;
            // Only named series are remembered; unnamed ones still toggle.
            if (ukryte != null && seria.Name is string nm)
            {
                if (seria.IsVisible) ukryte.Remove(nm); else ukryte.Add(nm);
            }
            Odswiez();
        };
        Odswiez();
        return przycisk;
    }

    private static Color Kolor(ISeries seria)
    {
        // A non-solid fill falls through to the stroke, and without either the colour is gray.
        var pędzel = (seria as IStrokedAndFilled)?.Fill as SolidColorPaint
                     ?? (seria as IStrokedAndFilled)?.Stroke as SolidColorPaint;
        return pędzel == null ? Colors.Gray : FromSk(pędzel.Color);
    }

    private static Color FromSk(SkiaSharp.SKColor c) => Color.FromArgb(c.Alpha, c.Red, c.Green, c.Blue);
}
