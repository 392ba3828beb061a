/*
 * Builds the web card's start page and keeps the toolbar, tab chips and fullscreen state in step
 * with the tabs. PaintStart assembles a centred stack of logo, search field, pinned-site tiles,
 * recent history and an optional move prompt. It places that stack in the _start scroll viewer and
 * sizes it with Fit. PaintNav reads the active tab's CoreWebView2 to enable, show and light the
 * toolbar buttons, then hands the tab to PaintLabel, which also serves background tabs. Fullscreen
 * comes from two flags: PaintChrome hides the chrome when either is set or the pinned look is on,
 * and RaiseFull reports only changes to their combined value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using lanneren.Core;
using lanneren.Services;
using UXButton = Microsoft.UI.Xaml.Controls.Button;

namespace lanneren.Views
{
    public sealed partial class OverlayWebCard
    {
        /// <summary>
        /// Rebuilds the whole start page on each call, reading the engine, marks and history from
        /// OverlayWebPrefs afresh, then replaces _start's content.
        /// </summary>
        private void PaintStart()
        {
            var box = new StackPanel { Spacing = 18, HorizontalAlignment = HorizontalAlignment.Center };
            var heading = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 12, 0, 0) };
            heading.Children.Add(Logo(40));
            heading.Children.Add(new TextBlock { Text = "LanneRen", FontSize = 30,
                FontFamily = Res("SwFontSemiBold") as FontFamily, Foreground = Brush("SwFgBrush"),
                VerticalAlignment = VerticalAlignment.Center });
            box.Children.Add(heading);
            if (_private) box.Children.Add(new TextBlock { Text = LangExtension.Get("overlay_web_private_note"), FontSize = 13, MaxWidth = 520,
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                Foreground = Brush("SwMutedBrush"), HorizontalAlignment = HorizontalAlignment.Center });
            // First needs an engine entry whose id equals OverlayWebPrefs.Engine; if none matches
            // it throws InvalidOperationException before anything is shown.
            string engineName = OverlayWebPrefs.Engines.First(x => x.id == OverlayWebPrefs.Engine).name;
            var search = new TextBox { PlaceholderText = string.Format(
                    LangExtension.Get("overlay_web_start_search", "Search with {0} or type an address"), engineName),
                BorderThickness = new Thickness(0), Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                VerticalAlignment = VerticalAlignment.Center, FontSize = 15 };
            AutomationProperties.SetAutomationId(search, "WebStartSearch");
            search.KeyDown += (_, e) =>
            {
                if (e.Key != Windows.System.VirtualKey.Enter) return;
                // The key is marked handled before the text is resolved, so Enter is consumed even
                // when the text resolves to no target.
                e.Handled = true;
                // A null target leaves the page as it is; otherwise a fresh tab is opened and sent
                // to the resolved address.
                var target = ChatTarget.Resolve(search.Text, OverlayWebPrefs.Engine);
                if (target == null) return;
                var first = NewTab();
                NavigateTab(first, target.Uri);
            };
            // Box shape and the magnifier with it: anyone meeting a search
            // field finds the input out of the box, and it shrinks together
            // with the tabs on a narrow overlay.
            var Adapter = new Grid { ColumnSpacing = 6 };
            Adapter.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Adapter.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Adapter.Children.Add(new FontIcon { Glyph = "\uE721",
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 16,
                Foreground = Brush("SwMutedBrush"), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0) });
            Grid.SetColumn(search, 1);
            Adapter.Children.Add(search);
            var searchBox = new Border { Child = Adapter, MaxWidth = 620, MinHeight = 50,
                Padding = new Thickness(16, 6, 16, 6), CornerRadius = new CornerRadius(25),
                Background = Brush("SwCardBrush"), BorderBrush = Brush("SwLineBrush"),
                BorderThickness = new Thickness(1), Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow(),
                Translation = new System.Numerics.Vector3(0, 0, 12) };
            // With MinHeight 50, a radius of 25 rounds the ends fully; focus tightens it to 18,
            // and losing focus restores 25.
            search.GotFocus += delegate { searchBox.CornerRadius = new CornerRadius(18); };
            search.LostFocus += delegate { searchBox.CornerRadius = new CornerRadius(25); };
            box.Children.Add(searchBox);
            // Folders are skipped and at most 16 marks are kept, so there are at most four rows in
            // the overlay and three outside it.
            var marks = OverlayWebPrefs.Marks().Where(m => !m.IsFolder).Take(16).ToList();
            var rows = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            int perRow = _overlay ? 4 : 6;
            // Rows are counted first and the marks are then spread evenly over them: 10 marks in
            // the overlay give (10+3)/4 = 3 rows and (10+2)/3 = 4 per row, so 4, 4, 2; 7 marks
            // outside give 2 rows of 4 and 3.
            int totalRows = (marks.Count + perRow - 1) / perRow;
            // With no marks the row count is zero, and the guard keeps the per-row division from
            // dividing by it.
            int perStack = totalRows == 0 ? 0 : (marks.Count + totalRows - 1) / totalRows;
            for (int r = 0; r < totalRows; r++)
            {
                var stack = new StackPanel { Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center };
                foreach (var e in marks.Skip(r * perStack).Take(perStack)) stack.Children.Add(Tile(e));
                rows.Children.Add(stack);
            }
            if (marks.Count > 0) box.Children.Add(rows);
            else box.Children.Add(new TextBlock { Text = LangExtension.Get("overlay_web_bar_empty"),
                FontSize = 12, Foreground = Brush("SwDimBrush"), HorizontalAlignment = HorizontalAlignment.Center });
            // Private mode never reads history, so the recent section is left out.
            var recent = _private ? new List<OverlayWebPrefs.Entry>()
                : OverlayWebPrefs.History().Take(6).ToList();
            if (recent.Count > 0)
            {
                // Two columns outside the overlay, one column inside it.
                var list = new Grid { ColumnSpacing = 6, RowSpacing = 2 };
                list.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                bool wide = !_overlay;
                if (wide) list.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                for (int i = 0; i < recent.Count; i++)
                {
                    // In two columns entry i goes to row i/2 and column i%2: six entries fill
                    // three rows, and five leave the last row with only its left cell.
                    int row = wide ? i / 2 : i;
                    // Row definitions are added only when an entry first reaches a new row, so the
                    // grid never holds empty rows.
                    if (list.RowDefinitions.Count <= row) list.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var link = Link(recent[i]);
                    Grid.SetRow(link, row);
                    Grid.SetColumn(link, wide ? i % 2 : 0);
                    list.Children.Add(link);
                }
                box.Children.Add(Section("overlay_web_recent", list));
            }
            var moveCta = MoveCta();
            // MoveCta may return null, and then no prompt is added.
            if (moveCta != null) box.Children.Add(moveCta);
            _start.Content = box;
            // Caps the page at 760 wide; Fit does nothing yet if _start has not been laid out.
            Fit(_start, 760);
        }

        private static void Fit(ScrollViewer host, double max)
        {
            // Returns early when the host has no width yet or holds something other than a
            // StackPanel, leaving the box unsized.
            if (host.Content is not StackPanel box || host.ActualWidth <= 0) return;
            // A 900-wide host gives a 760-wide box with padding 24/36/24/24; a 500-wide host gives
            // a 500-wide box with the compact 12/16 padding.
            box.Width = Math.Min(max, host.ActualWidth);
            bool tight = box.Width < 560;
            box.Padding = host.ActualWidth < 560 ? new Thickness(12, 16, 12, 16)
                : new Thickness(24, tight ? 24 : 36, 24, 24);
        }

        private FrameworkElement Logo(double size)
        {
            // The app logo, or a glyph when the file is missing or cannot be loaded.
            _logoFile ??= EmbeddedAssets.GetTempFile("Assets/Images/LanneRen-Logo.png");
            try
            {
                // The bitmap is decoded at twice the displayed size; any failure while loading is
                // swallowed and falls through to the glyph.
                if (_logoFile != null && File.Exists(_logoFile))
                    return new Image { Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new Uri(_logoFile)) { DecodePixelWidth = (int)(size * 2) },
                        Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
            }
            catch { }
            return new FontIcon { Glyph = "\uE774", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = size * 0.7, Foreground = Brush("SwAccBrush"), VerticalAlignment = VerticalAlignment.Center };
        }

        // A pinned site on the start page: a round face with the name beneath.
        // Right-click opens the mark menu.
        private UXButton Tile(OverlayWebPrefs.Entry e)
        {
            // An empty title falls back to the URL, both for the caption and for the automation
            // name.
            string host = e.Title.Length > 0 ? e.Title : e.Url;
            var face = new Border { Width = 56, Height = 56, CornerRadius = new CornerRadius(28),
                Background = Brush("SwCardBrush"), BorderBrush = Brush("SwLineBrush"), BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center, Child = MarkIcon(e, 28) };
            ((FrameworkElement)face.Child).HorizontalAlignment = HorizontalAlignment.Center;
            var body = new StackPanel { Spacing = 8, Width = 100 };
            body.Children.Add(face);
            body.Children.Add(new TextBlock { Text = host, FontSize = 12, TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 2, TextWrapping = TextWrapping.Wrap,
                Foreground = Brush("SwFgBrush") });
            var b = new UXButton { Content = body, Padding = new Thickness(6, 12, 6, 10),
                Margin = new Thickness(4), Style = NavStyle(), CornerRadius = new CornerRadius(12),
                VerticalAlignment = VerticalAlignment.Top };
            ToolTipService.SetToolTip(b, e.Url);
            AutomationProperties.SetName(b, host);
            // The URL is copied into a local so the click handler and the menu keep this entry's
            // address.
            string url = e.Url;
            b.Click += (_, _) => NavigateTab(null, url);
            b.ContextFlyout = MarkMenu(url);
            return b;
        }
        /// <summary>
        /// Swaps the start page for the install view; the _installing flag lets RunInstall start
        /// only once, however often this is called.
        /// </summary>
        private void ShowInstall()
        {
            _start.Visibility = Visibility.Collapsed;
            _install.Visibility = Visibility.Visible;
            if (_installing) return;
            _installing = true;
            // The task is discarded, so its errors must be handled inside RunInstall.
            _ = RunInstall();
        }

        private void ShowError(Exception ex)
        {
            // An InvalidOperationException shows only its own message; any other exception gets
            // the localized runtime-missing text and a download link, then its message.
            _error.Text = ex is InvalidOperationException ? ex.Message
                : LangExtension.Get("overlay_web_runtime_missing", "WebView2 Runtime is missing.")
                    + "\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703\n\n" + ex.Message;
            _error.Visibility = Visibility.Visible;
            // Selection is enabled so the link and message can be copied from the error text.
            _error.IsTextSelectionEnabled = true;
            CrashProbe.Line("OverlayWeb: " + ex.Message);
        }

        private void PaintNav()
        {
            var t = Active();
            // With no active tab, or a tab without a view or core, core is null and every
            // core-dependent button below is disabled or hidden.
            var core = t?.View?.CoreWebView2;
            _back.IsEnabled = core?.CanGoBack ?? false;
            _forward.IsEnabled = core?.CanGoForward ?? false;
            _reload.IsEnabled = core != null;
            SetGlyph(_reload, t?.View != null && IsLoading(t.View) ? "\uE711" : "\uE72C");
            _mute.IsEnabled = core != null;
            _downloads.IsEnabled = core != null;
            // The star needs a tab with a non-empty URL; it lights only when that URL is already
            // marked.
            _star.IsEnabled = t != null && t.Url.Length > 0;
            bool marked = t != null && t.Url.Length > 0 && OverlayWebPrefs.IsMarked(t.Url);
            SetOn(_star, marked);
            _mute.Visibility = core != null && OverlayWebPrefs.IsPinned("mute") ? Visibility.Visible : Visibility.Collapsed;
            _game.Visibility = core != null && OverlayWebPrefs.IsPinned("game") ? Visibility.Visible : Visibility.Collapsed;
            // The extensions button needs both at least one extension and the pin, with or without
            // a page.
            _ext.Visibility = OverlayWebPrefs.Extensions().Count > 0 && OverlayWebPrefs.IsPinned("ext") ? Visibility.Visible : Visibility.Collapsed;
            _list.Visibility = OverlayWebPrefs.IsPinned("history") ? Visibility.Visible : Visibility.Collapsed;
            if (_pipBtn != null) _pipBtn.Visibility = core != null && OverlayWebPrefs.IsPinned("pip") ? Visibility.Visible : Visibility.Collapsed;
            if (_chatBtn != null) _chatBtn.Visibility = !_private && OverlayWebPrefs.IsPinned("chat") ? Visibility.Visible : Visibility.Collapsed;
            PaintMedia();
            // The gear stays visible while the settings panel is open, even when it is not pinned.
            _gear.Visibility = OverlayWebPrefs.IsPinned("settings")
                || _settings.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
            _pinned.Visibility = core != null ? Visibility.Visible : Visibility.Collapsed;
            SetOn(_game, IsGameTab(t));
            _downloads.Visibility = core != null && OverlayWebPrefs.IsPinned("downloads")
                ? Visibility.Visible : Visibility.Collapsed;
            // The star glyph and accent brush follow the same marked value used for SetOn above.
            SetGlyph(_star, marked ? "\uE735" : "\uE734", marked ? Brush("SwAccBrush") : null);
            bool muted = core?.IsMuted ?? false;
            SetGlyph(_mute, muted ? "\uE74F" : "\uE767", muted ? Brush("SwAccBrush") : null);
            // A busy toggle is what a page looks like while it makes noise.
            bool audio = core?.IsDocumentPlayingAudio ?? false;
            // The mute toggle is lit while the page plays audio or is muted.
            SetOn(_mute, audio || muted);
            // This runs after the mute glyph is set, so playing unmuted audio recolours the volume
            // glyph with the accent brush.
            if (audio && !muted) SetGlyph(_mute, "\uE767", Brush("SwAccBrush"));
            if (t != null) PaintLabel(t);
        }

        // A tab's own label, icons and tooltip, for background tabs as well as
        // the active one.
        private void PaintLabel(Tab tab)
        {
            // Uses the title unless it is empty or equals the URL, then the host of an absolute
            // URL, then the localized new-tab text; a page titled with its own address shows just
            // its host.
            string label = tab.Title.Length > 0 && tab.Title != tab.Url ? tab.Title
                : tab.Url.Length > 0 && Uri.TryCreate(tab.Url, UriKind.Absolute, out var u) ? u.Host
                : LangExtension.Get("overlay_web_new_tab", "New tab");
            tab.Label.Text = label;
            // Sleeping tabs dim their label and favicon to 0.55 opacity.
            tab.Label.Opacity = tab.Slept ? 0.55 : 1;
            tab.Favicon.Opacity = tab.Slept ? 0.55 : 1;
            SizeTab(tab);
            ToolTipService.SetToolTip(tab.Chip, tab.Url.Length > 0 ? tab.Url : null);
            // Freeze and clean modes get their own glyphs; live hides the icon, and any other mode
            // leaves a visible but empty icon.
            tab.ModeIcon.Glyph = tab.Mode == "freeze" ? "\uE769" : tab.Mode == "clean" ? "\uE74D" : "";
            tab.ModeIcon.Visibility = tab.Mode == "live" ? Visibility.Collapsed : Visibility.Visible;
            // The site's own mark when there is one; a globe for a pinned live
            // tab without one.
            tab.Favicon.Visibility = tab.Favicon.Source != null ? Visibility.Visible : Visibility.Collapsed;
            // This overrides the collapse above, so a pinned live tab without a favicon still
            // shows a glyph.
            if (tab.Pinned && tab.Favicon.Source == null && tab.Mode == "live")
            {
                tab.ModeIcon.Glyph = "\uE774";
                tab.ModeIcon.Visibility = Visibility.Visible;
            }
            var pcore = tab.View?.CoreWebView2;
            // The tab's own mute, and its audio whether or not it is the active
            // one. The toolbar button still follows the active tab.
            bool m = pcore?.IsMuted ?? false;
            tab.Audio.Glyph = m ? "\uE74F" : "\uE767";  // volume / mute
            // The audio icon shows when the tab is muted or playing; with no core both checks fail
            // and it stays hidden.
            tab.Audio.Visibility = m || pcore?.IsDocumentPlayingAudio == true ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The chrome shows only when the pinned look, page fullscreen and user fullscreen are all
        /// off.
        /// </summary>
        private void PaintChrome() => _chrome.Visibility = !_pinnedLook && !_fullscreen && !_userFull
            ? Visibility.Visible : Visibility.Collapsed;

        internal void KeyF11() => Key("f11");
        /// <summary>
        /// The flag is flipped before repainting and before raising, so both see the new value.
        /// </summary>
        private void ToggleUserFull() { _userFull = !_userFull; PaintChrome(); RaiseFull(); }

        private void RaiseFull()
        {
            // _shownFull holds the last reported value, so the event fires only on a change: if
            // user fullscreen is already on, a page entering fullscreen raises nothing.
            bool now = _fullscreen || _userFull;
            if (now == _shownFull) return;
            _shownFull = now;
            FullscreenChanged?.Invoke(now);
        }

        /// <summary>
        /// An unset IsChecked counts as unchecked and gets the plain pin tip.
        /// </summary>
        private void PaintPin() => ToolTipService.SetToolTip(_pin, LangExtension.Get(_pin.IsChecked.GetValueOrDefault()
            ? "overlay_web_pin_on_tip" : "overlay_web_pin_tip"));
    }
}
