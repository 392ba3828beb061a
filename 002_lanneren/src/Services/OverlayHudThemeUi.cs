/*
 * Builds the palette picker. Fill rebuilds a panel with one button for each entry in
 * OverlayHudTheme.All. Each button shows the background, card and accent colours as three equal
 * swatches above the translated label. The caller's click handler receives the clicked button,
 * whose Tag holds the theme id.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;

namespace lanneren.Services
{
    /// <summary>Shared picker for the overlay HUD palette (Settings + launch picker).</summary>
    internal static class OverlayHudThemeUi
    {
        public static void Fill(Panel host, string selected, RoutedEventHandler pick)
        {
            // Clearing first lets Fill run again on the same panel without duplicating tiles.
            host.Children.Clear();
            // Resolving through Find means an unknown or null selection highlights the first
            // palette rather than none.
            string norm = OverlayHudTheme.Find(selected).Id;
            foreach (var t in OverlayHudTheme.All)
            {
                // Plain ordinal equality is enough because norm is itself an Id taken from All.
                bool on = t.Id == norm;
                var g = new Grid { Height = 28, ColumnSpacing = 0 };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star) });
                g.Children.Add(Swatch(t.BgR, t.BgG, t.BgB, 0));
                g.Children.Add(Swatch(t.CardR, t.CardG, t.CardB, 1));
                g.Children.Add(Swatch(t.AccentR, t.AccentG, t.AccentB, 2));
                // The selected tile gets a 2-pixel accent border and the others get 1, so exactly
                // one tile stands out.
                var card = new Border
                {
                    Width = 108,
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(6, 6, 6, 4),
                    BorderThickness = new Thickness(on ? 2 : 1),
                    BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, t.AccentR, t.AccentG, t.AccentB)),
                    Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SwCardHiBrush"],
                    Child = new StackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            g,
                            new TextBlock
                            {
                                Text = LangExtension.Get(t.LabelKey, t.Id),
                                FontSize = 11,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SwFgBrush"],
                            }
                        }
                    }
                };
                // Tag carries the theme id, so the shared pick handler can tell from its sender
                // which tile was clicked.
                var tile = new Button
                {
                    Tag = t.Id,
                    Margin = new Thickness(0, 0, 8, 8),
                    Padding = new Thickness(0),
                    Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwGhostButton"],
                    Content = card,
                };
                tile.Click += pick;
                host.Children.Add(tile);
            }
        }

        /// <summary>
        /// Each swatch is an opaque rectangle placed in the given grid column, 0 to 2.
        /// </summary>
        private static Microsoft.UI.Xaml.Shapes.Rectangle Swatch(byte r, byte g, byte b, int column)
        {
            var rect = new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Fill = new SolidColorBrush(Windows.UI.Color.FromArgb(255, r, g, b)),
            };
            // Without the attached column, all three rectangles would stack in column 0.
            Grid.SetColumn(rect, column);
            return rect;
        }
    }
}
