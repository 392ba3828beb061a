/*
 * Builds the Tools tab's dialogs and text from small helpers: it picks Polish or English copy,
 * looks up theme brushes and styles by key, and creates tool windows, muted and strong text
 * blocks, cards and accent-coloured radio buttons. TryShowActionWindow maps a tool id to one of
 * four action starters and reports whether the id matched, so callers can handle other ids another
 * way. Every builder reads from Application.Current.Resources, so the brush and style keys it
 * names must be present there.
 */
using System;
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Win32;
using lanneren.Engine.Windows;
using lanneren.Core.Compat;
using Process = System.Diagnostics.Process;

namespace lanneren.Views
{
    /// <summary>
    /// LanneRen Tools tab: tool tiles and cards that open ToolWindow dialogs,
    /// with per-language copy.
    /// </summary>
    public sealed partial class ToolsView : UserControl
    {
        private bool _shortcutButtons;
        private bool _tweakSync, _tweaksLoading;

        private const double TileWidth = 138, TileHeight = 134;
        private bool _tiles = true;
        private Border? _folderRow;
        private Action? _closeFolder;

        private bool _classicEnabled, _endTaskEnabled;

        private bool _syncing, _zonesSyncing;
        private bool _hintsAdded;
        private const double ToolsNarrowWidth = 640;

        /// <summary>Polish copy when the app language is pl-PL, English otherwise.</summary>
        private static string L(string pl, string en)
        {
            // English is the fallback both when the current application is not an App and when the
            // language is anything but exactly "pl-PL"; for example "pl" or "pl-pl" gives the
            // English text.
            var app = Microsoft.UI.Xaml.Application.Current as App;
            if (app == null || app.language != "pl-PL") return en;
            return pl;
        }

        /// <summary>
        /// The cast throws InvalidCastException if the resource under the key is not a Brush.
        /// </summary>
        private static Microsoft.UI.Xaml.Media.Brush ResBrush(string key)
            => (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

        /// <summary>Opens the action window for the id; true if the id is one.</summary>
        private bool TryShowActionWindow(string id)
        {
            // The starters are called without await, so true only means the action was started,
            // not that it finished.
            switch (id)
            {
                case "ram-cleaner": RamCleanPromptAsync(); return true;
                case "shader-cache": StartShaderClean(); return true;
                case "restore-point": RestoreWindowAsync(); return true;
                case "dns": DnsWindowAsync(); return true;
                default: return false;
            }
        }

        private static FriendDialogWindow ToolWindow(string glyph, string title, string subtitle, int height)
        {
            // Every tool window is 520 wide; only the height varies per caller, and the header's
            // last argument is always the localized tools caption.
            var f = new FriendDialogWindow(520, height);
            f.SetIconHeader(glyph, title, subtitle, L("Narzędzia LanneRen", "LanneRen tools"));
            return f;
        }

        private static Microsoft.UI.Xaml.Controls.TextBlock Muted(string text)
            => new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 13, LineHeight = 19,
                Foreground = ResBrush("SwMutedBrush")
            };

        private static Border Card(UIElement child)
            => new Border
            {
                Background = ResBrush("SwCardHiBrush"), BorderBrush = ResBrush("SwTileBorderBrush"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12), Child = child
            };

        private static Microsoft.UI.Xaml.Controls.TextBlock Strong(string text)
            => new Microsoft.UI.Xaml.Controls.TextBlock
            {
                Text = text, Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwSetRowTitle"],
                TextWrapping = TextWrapping.Wrap
            };

        /// <summary>Checked radio buttons take the accent colour in every state.</summary>
        private static void AccentRadio(RadioButton radio)
        {
            var acc = ResBrush("SwAccBrush");
            // The empty suffix covers the resting state; for example "PointerOver" yields the key
            // RadioButtonOuterEllipseCheckedFillPointerOver.
            foreach (var state in new[] { "", "PointerOver", "Pressed" })
            {
                // Writing to radio.Resources overrides the theme keys for this one control only,
                // leaving other radio buttons unchanged.
                radio.Resources["RadioButtonOuterEllipseCheckedFill" + state] = acc;
                radio.Resources["RadioButtonOuterEllipseCheckedStroke" + state] = acc;
                // The check glyph takes the background brush so it stands out against the accent
                // fill.
                radio.Resources["RadioButtonCheckGlyphFill" + state] = ResBrush("SwBgBrush");
            }
        }
    }
}
