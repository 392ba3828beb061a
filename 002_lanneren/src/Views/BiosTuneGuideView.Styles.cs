/*
 * Builds the styled pieces of the guide's UI in code (cards, headings, chips, banners and buttons)
 * and wires its download-progress and navigation handlers. Every colour goes through Res, which
 * looks up an app-wide brush by key and falls back to a fixed colour, so the view still renders
 * without the theme dictionary. Fonts and button styles, by contrast, are read straight from
 * Application.Current.Resources, so those keys must exist. The progress and click handlers update
 * or call into instance state (_installFrac, _dlBar, _dlText, _session) held by the rest of the
 * partial class.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.UI.Popups;
using lanneren.Core.Compat;
using lanneren.Services.BiosTune;
using lanneren.Services.Bench;

namespace lanneren.Views
{
    public sealed partial class BiosTuneGuideView : UserControl
    {
        // ---------------- style helpers ----------------
        static readonly Windows.UI.Color InfoBg = Windows.UI.Color.FromArgb(0x22, 0x7E, 0xCB, 0xFF), InfoFg = Windows.UI.Color.FromArgb(0xFF, 0xB8, 0xDC, 0xFF);
        /// <summary>
        /// Backgrounds are mostly transparent (alpha 0x22 or 0x26), so they tint whatever card lies
        /// beneath, while the foregrounds are fully opaque for legible text.
        /// </summary>
        static readonly Windows.UI.Color RiskBg = Windows.UI.Color.FromArgb(0x26, 0xE0, 0x55, 0x4B), RiskFg = Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x8A, 0x80);

        /// <summary>
        /// A true hi argument only swaps the background key, so a highlighted card keeps the same
        /// border, corner radius and padding as a normal one.
        /// </summary>
        static Border Card(bool hi = false) => new Border
        {
            Background = Res(hi ? "SwCardHiBrush" : "SwCardBrush", Colors.Black),
            BorderBrush = Res("SwTileBorderBrush", Colors.DimGray),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 16, 18, 16),
        };

        static Panel WrapButtons()
        {
            var p = new global::lanneren.Core.Compat.WrapPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, -8, -8) };
            p.Loaded += (_, _) =>
            {
                double w = p.ActualWidth;
                if (w <= 0)
                {
                    var pp = VisualTreeHelper.GetParent(p);
                    while (pp != null && pp is not Panel) pp = VisualTreeHelper.GetParent(pp);
                    if (pp != null) { w = ((FrameworkElement)pp).ActualWidth - 20; }
                }
            };
            return p;
        }

        /// <summary>
        /// The style is read through the resource indexer and cast with no fallback, so a missing
        /// SwAccentButton or SwGhostButton key fails here rather than producing an unstyled button.
        /// </summary>
        static Button Button(string text, bool accent, string id, bool small = false)
        {
            var b = new Button { Content = text, MinHeight = small ? 30 : 36,
                Style = (Style)Application.Current.Resources[accent ? "SwAccentButton" : "SwGhostButton"] };
            // The id lets UI automation locate this button regardless of its displayed text.
            AutomationProperties.SetAutomationId(b, id);
            return b;
        }
        static TextBlock H1(string text) => new()
        { Text = text, FontSize = 19, FontFamily = Font("SwFontBold"), Foreground = Res("SwFgBrush", Colors.White), TextWrapping = TextWrapping.Wrap };
        static TextBlock H2(string text) => new()
        { Text = text, FontSize = 14.5, FontFamily = Font("SwFontSemiBold"), Foreground = Res("SwFgBrush", Colors.White), TextWrapping = TextWrapping.Wrap };
        static TextBlock Lead(string text) => new()
        { Text = text, FontSize = 12.5, Foreground = Res("SwMutedBrush", Colors.Gray), TextWrapping = TextWrapping.Wrap, LineHeight = 19 };
        static TextBlock Note(string text) => new()
        { Text = text, FontSize = 11.5, Foreground = Res("SwDimBrush", Colors.Gray), TextWrapping = TextWrapping.Wrap, LineHeight = 17 };
        static TextBlock Caps(string text) => new()
        { Text = text, FontSize = 11, FontFamily = Font("SwFontSemiBold"), Foreground = Res("SwMutedBrush", Colors.Gray), CharacterSpacing = 60 };

        static FrameworkElement Badges() => new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 6,
            Children = {
                Chip(T("bt_badge_preview", "BETA PREVIEW"), Res("SwWarnSoftBrush", Colors.DarkOrange), Res("SwWarnBrush", Colors.Orange)),
                Chip(T("bt_badge_advanced", "ADVANCED"), new SolidColorBrush(RiskBg), new SolidColorBrush(RiskFg)),
                Chip(T("bt_badge_risk", "NA WŁASNE RYZYKO"), new SolidColorBrush(RiskBg), new SolidColorBrush(RiskFg)),
            },
        };

        /// <summary>
        /// Only the exact strings "high" and "mid" pick the red and orange chips; any other value,
        /// including null or different casing, falls to the green low-risk chip.
        /// </summary>
        static Border RiskChip(string risk) => risk switch
        { "high" => Chip(T("bt_risk_high", "RYZYKO WYSOKIE"), new SolidColorBrush(RiskBg), new SolidColorBrush(RiskFg)),
          "mid" => Chip(T("bt_risk_mid", "RYZYKO ŚREDNIE"), Res("SwWarnSoftBrush", Colors.DarkOrange), Res("SwWarnBrush", Colors.Orange)),
          _ => Chip(T("bt_risk_low", "RYZYKO NISKIE"), Res("SwAccSoftBrush", Colors.DarkGreen), Res("SwAccHiBrush", Colors.LightGreen)) };

        static Border Chip(string text, Brush bg, Brush fg) => new()
        { Background = bg, CornerRadius = new CornerRadius(5), Padding = new Thickness(8, 3, 8, 3), VerticalAlignment = VerticalAlignment.Center,
          Child = new TextBlock { Text = text, FontSize = 10.5, FontFamily = Font("SwFontBold"), Foreground = fg } };

        static Border Banner(string text, bool warn, bool ok = false, bool bad = false)
        {
            // The flags are tested in the order bad, warn, ok, so with both warn and ok set the
            // banner is orange; with none set it uses the blue info colours.
            Brush bg = bad ? new SolidColorBrush(RiskBg) : warn ? Res("SwWarnSoftBrush", Colors.DarkOrange) : ok ? Res("SwAccSoftBrush", Colors.DarkGreen) : new SolidColorBrush(InfoBg);
            Brush fg = bad ? new SolidColorBrush(RiskFg) : warn ? Res("SwWarnBrush", Colors.Orange) : ok ? Res("SwAccHiBrush", Colors.LightGreen) : new SolidColorBrush(InfoFg);
            return new Border { Background = bg, CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 9, 12, 9),
                Child = new TextBlock { Text = text, FontSize = 12.5, Foreground = fg, TextWrapping = TextWrapping.Wrap, LineHeight = 19 } };
        }

        /// <summary>
        /// A key that is missing, or that holds something other than a Brush, yields a new solid
        /// brush of the fallback colour each call.
        /// </summary>
        static Brush Res(string key, Windows.UI.Color fallback)
            => Application.Current.Resources.TryGetValue(key, out var o) && o is Brush b ? b : new SolidColorBrush(fallback);
        /// <summary>
        /// Unlike Res there is no fallback, so every key passed here must be defined in the
        /// application resources.
        /// </summary>
        static FontFamily Font(string key) => (FontFamily)Application.Current.Resources[key];

        /// <summary>
        /// The search starts at the parent, so the child itself is never returned even if it is a
        /// T; the result is null when no ancestor matches.
        /// </summary>
        static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var p = VisualTreeHelper.GetParent(child);
            while (p != null && p is not T) p = VisualTreeHelper.GetParent(p);
            return p as T;
        }

        async void DownloadTool_Click(object sender, RoutedEventArgs e) => await InstallToolAsync();

        void OnBenchProgress(BenchDownloadProgress p)
        {
            // With Total 104857600 and Done 52428800 this gives 0.5; a Total of 0 or less gives 0
            // instead of dividing by zero.
            _installFrac = p.Total > 0 ? (double)p.Done / p.Total : 0;
            // A fraction of 0 means there is no measurable progress yet, so the bar switches to
            // indeterminate; otherwise its value is the percentage, e.g. 0.5 becomes 50.
            if (_dlBar != null) { _dlBar.IsIndeterminate = _installFrac <= 0; _dlBar.Value = _installFrac * 100; }
            // Any stage other than "verify" shows the byte counts converted to megabytes by
            // dividing by 1048576, so the example above reads 50 of 100 MB.
            if (_dlText != null) _dlText.Text = p.Stage == "verify"
                ? T("bt_g_dl_verify", "Sprawdzam pliki i podpis…")
                : string.Format(CultureInfo.CurrentCulture, T("bt_g_dl_mb", "Pobieram… {0:0} z {1:0} MB"), p.Done / 1048576.0, p.Total / 1048576.0);
        }

        async void AbortClick(object sender, RoutedEventArgs e) => await AbortAsync();

        async void BackClick(object sender, RoutedEventArgs e)
        {
            // In demo mode going back only ends the demo and returns without calling PauseAsync.
            if (_session.Demo) { EndDemo(); return; }
            await PauseAsync();
        }
    }
}
