using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Views;

public sealed partial class OverlayWebCard
{
    // The theme editor's other half: picking and deleting a tile, and the colour rows of the
    // working copy (every edit previews at once and is stored 600 ms after the last one).
    private sealed partial class ThemeEditor
    {
        private void Pick(OverlayWebTheme.Data theme)
        {
            Select(theme);
            Commit();
        }

        private void Delete(OverlayWebTheme.Data theme)
        {
            OverlayWebPrefs.RemoveTheme(theme.Id);
            // Deleting the theme in use falls back to the first preset.
            if (OverlayWebTheme.Current.Id == theme.Id) Select(OverlayWebTheme.Presets()[0]);
            else FillTiles();
        }

        internal void FillEditor()
        {
            editor.Children.Clear();
            Row("overlay_web_theme_accent", "Accent", () => work.Accent, v => work.Accent = v);
            Row("overlay_web_theme_bg", "Background", () => work.Bg, v => work.Bg = v);
            Row("overlay_web_theme_panel", "Toolbar", () => work.Panel, v => work.Panel = v);
            Row("overlay_web_theme_card", "Tabs", () => work.Card, v => work.Card = v);
            Row("overlay_web_theme_fg", "Text", () => work.Fg, v => work.Fg = v);
            Row("overlay_web_theme_page", "Page", () => work.Page, v => work.Page = v);
            var radius = new Slider { Header = LangExtension.Get("overlay_web_theme_radius", "Corner radius"), Minimum = 0, Maximum = 16, StepFrequency = 1, Value = work.Radius, MaxWidth = 260, HorizontalAlignment = HorizontalAlignment.Left };
            radius.ValueChanged += (_, e) => { work.Radius = (int)e.NewValue; Changed(); };
            editor.Children.Add(radius);
        }

        private void Row(string key, string fallback, System.Func<string> get, System.Action<string> set)
        {
            var swatch = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(5), Background = new SolidColorBrush(OverlayWebTheme.Parse(get())) };
            var box = new TextBox { Text = get(), Width = 110, Header = LangExtension.Get(key, fallback) };
            box.LostFocus += (_, _) =>
            {
                var text = box.Text.Trim();
                // Only a #RRGGBB colour is taken; anything else puts the stored value back.
                if (text.Length == 7 && text[0] == '#' && int.TryParse(text[1..], System.Globalization.NumberStyles.HexNumber, null, out _))
                {
                    set(text.ToUpperInvariant());
                    swatch.Background = new SolidColorBrush(OverlayWebTheme.Parse(get()));
                    Changed();
                }
                else box.Text = get();
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            swatch.VerticalAlignment = VerticalAlignment.Bottom;
            row.Children.Add(box);
            row.Children.Add(swatch);
            editor.Children.Add(row);
        }
    }
}
