/*
 * Builds the control for the About tab. If constructing it throws, it returns a stand-alone card
 * instead, showing a localized title, a fixed explanation and the caught exception's message.
 * Create is the only entry point, and the fallback receives the exception Create chose to display.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using lanneren.SolvoVia.View;
using lanneren.Properties.Langs;

namespace lanneren.SolvoVia.View
{
    /// <summary>
    /// Konstruuje <see cref="AboutV"/>. Pierwsze wejście w <see cref="AboutV"/> ładuje <c>Hardware.Info.dll</c> — na niektórych
    /// konfiguracjach Windows <b>Zasady bezpieczeństwa</b> mogą to odrzucić, a powstały
    /// <c>TypeInitializationException</c> unosi się właśnie z konstruktora zakładki. Tutaj po prostu podmieniamy ekran, żeby reszta aplikacji działała.
    /// </summary>
    internal static class AboutViewFactory
    {
        /// <summary>
        /// Whatever AboutV's constructor throws is caught here, so callers get a UserControl in
        /// either case.
        /// </summary>
        public static UserControl Create()
        {
            try
            {
                return new AboutV();
            }
            catch (TypeInitializationException ex)
            {
                // A failing static initializer is reported wrapped, so the inner exception is
                // unwrapped to show the real cause; the wrapper itself is used if it has no inner
                // exception.
                return new AboutVLoadFallback(ex.InnerException ?? ex);
            }
            catch (Exception ex)
            {
                // This general catch must stay after the TypeInitializationException one, because
                // C# rejects a more specific catch placed after a broader one.
                return new AboutVLoadFallback(ex);
            }
        }
    }

    internal sealed class AboutVLoadFallback : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// A null cause is tolerated: the detail line then shows an empty string.
        /// </summary>
        public AboutVLoadFallback(Exception cause)
        {
            Background = System.Windows.Media.Brushes.Transparent;
            // Dark rounded card with a 1-pixel border, capped at 720 units wide so it does not
            // stretch across wide windows.
            var root = new System.Windows.Controls.Border
            {
                Background = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(19, 19, 19)),
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(47, 47, 47)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(24),
                MaxWidth = 720,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
            };
            var panel = new System.Windows.Controls.StackPanel();
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = lang.About,
                FontSize = 18,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
                Margin = new Thickness(0, 0, 0, 10)
            });
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Nie udało się uruchomić zakładki Your PC na tym komputerze. Jeśli w szczegółach widać Hardware.Info / 0x800711C7 — to polityka blokuje unsigned DLL (podpisz DLL przy publish albo pozwól na plik w SoftRestrict / WDAC). Pozostałe funkcje działają normalnie.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(176, 176, 176)),
                FontSize = 13,
                LineHeight = 20,
                Margin = new Thickness(0, 0, 0, 12)
            });
            // The exception message goes in small grey monospace text below the explanation.
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = cause?.Message ?? string.Empty,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(112, 112, 112)),
                FontSize = 11,
                FontFamily = new System.Windows.Media.FontFamily("Consolas")
            });
            root.Child = panel;
            Content = root;
        }
    }
}
