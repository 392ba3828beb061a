/*
 * Builds two parts of the web overlay card in code: an import panel for bringing data in from
 * another source, and the contents of the "more" menu flyout. In the import panel, the source
 * picker drives a list of that source's extensions, each with an Add button that jumps to the
 * extensions settings section and passes the store id to _extInstall. The Import button runs
 * ImportAsync with the two checkbox choices and then refreshes the card. The menu is rebuilt on
 * every opening, and items with a pin key get a toggle backed by OverlayWebPrefs.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Services;

namespace lanneren.Views
{
    public sealed partial class OverlayWebCard : UserControl
    {
        /// <summary>
        /// Returns a padded Border. When sources is empty it holds only the title and a "none"
        /// note, with no picker, extension list, checkboxes or Import button.
        /// </summary>
        Border BuildImportSection(List<OverlayWebImport.Source> sources)
        {
            var col = new StackPanel { Spacing = 10 };
            var section = new Border { Child = col, Padding = new Thickness(12) };
            col.Children.Add(new TextBlock
            {
                Text = LangExtension.Get("overlay_web_import_title"),
                FontSize = 15, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Brush("SwFgBrush"),
            });
            if (sources.Count == 0)
            {
                col.Children.Add(new TextBlock
                {
                    Text = LangExtension.Get("overlay_web_import_none"),
                    FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Brush("SwMutedBrush"),
                });
                return section;
            }

            var pick = new ComboBox { Width = 260 };
            foreach (var s in sources)
                pick.Items.Add(s.Name + " (" + s.Key + ")");
            // Set before SelectionChanged is wired, so no handler fires here and the first fill is
            // done by the explicit FillExts call below.
            pick.SelectedIndex = 0;

            // rozszerzenia do wyboru (Chrome Web Store) - zwykła instalacja, z pytaniem o uprawnienia dla każdego
            var exts = new StackPanel { Spacing = 4 };
            // Clears and rebuilds the extension rows for whichever source is selected now, so
            // switching sources never leaves rows from the previous one.
            void FillExts()
            {
                exts.Children.Clear();
                // Math.Max maps a SelectedIndex of -1 to 0; sources is known to be non-empty at
                // this point, so index 0 is always valid.
                var sel = sources[Math.Max(0, pick.SelectedIndex)];
                List<OverlayWebImport.Found> found;
                // A failing lookup is logged with the source key and leaves the list empty instead
                // of letting the exception escape the SelectionChanged handler.
                try { found = OverlayWebImport.Extensions(sel); }
                catch (Exception ex) { CrashProbe.Line("OverlayWeb: rozszerzenia z " + sel.Key + ": " + ex.Message); return; }
                // With no extensions found, not even the header line is shown.
                if (found.Count == 0) return;
                exts.Children.Add(new TextBlock
                {
                    Text = string.Format(LangExtension.Get("overlay_web_import_exts",
                        "Extensions from {0} (Chrome Web Store) - each one asks for consent:"), sel.Name),
                    FontSize = 12, TextWrapping = TextWrapping.Wrap, Foreground = Brush("SwFgBrush"),
                });
                foreach (var f in found)
                {
                    // Copied into a local so each Add button's click lambda captures its own row's
                    // store id.
                    string id = f.StoreId;
                    var row = new Grid { ColumnSpacing = 8, MinHeight = 32 };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.Children.Add(new TextBlock
                    {
                        Text = f.Name, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis,
                        Foreground = Brush("SwFgBrush"), VerticalAlignment = VerticalAlignment.Center,
                    });
                    var btn = new Button
                    {
                        Content = LangExtension.Get("overlay_web_perm_add", "Add"),
                        Style = Res("SwGhostButton") as Style,
                    };
                    // The automation id embeds the store id, giving each row's button a distinct
                    // id.
                    AutomationProperties.SetAutomationId(btn, "WebImportExt_" + f.StoreId);
                    btn.Click += (_, _) =>
                    {
                        // montaż idzie do sekcji "Rozszerzenia"
                        OpenSettingsAt("ext", () => _extSection, -1);
                        _extInstall?.Invoke(id);
                    };
                    Grid.SetColumn(btn, 1);
                    row.Children.Add(btn);
                    exts.Children.Add(row);
                }
            }
            // Re-fill on every selection change; the initial fill follows directly.
            pick.SelectionChanged += (_, _) => FillExts();
            FillExts();

            var marks = new CheckBox { Content = LangExtension.Get("overlay_web_import_marks"), IsChecked = true };
            var history = new CheckBox { Content = LangExtension.Get("overlay_web_import_history"), IsChecked = true };
            var status = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Brush("SwMutedBrush") };
            var go = new Button { Content = LangExtension.Get("overlay_web_import_go", "Import"), Style = Res("SwAccentButton") as Style, HorizontalAlignment = HorizontalAlignment.Left };
            // The handler is async, so the UI thread stays free while ImportAsync runs. Checkbox
            // states are read at click time, and an indeterminate (null) IsChecked counts as
            // false.
            go.Click += async (_, _) =>
            {
                // Disabled for the duration of the await so a second click cannot start an
                // overlapping import.
                go.IsEnabled = false;
                status.Text = LangExtension.Get("overlay_web_import_running", "Importing...");
                // The source is looked up again at click time, so the import uses the current
                // picker selection, not the one at build time, and the returned string replaces
                // the "Importing..." status.
                status.Text = await ImportAsync(sources[Math.Max(0, pick.SelectedIndex)],
                    marks.IsChecked == true, history.IsChecked == true);
                go.IsEnabled = true;
                // Refreshes the card after the import so it reflects the newly imported data.
                RefreshAll();
            };
            col.Children.Add(pick);
            col.Children.Add(new TextBlock
            {
                Text = LangExtension.Get("overlay_web_import_locked_title"),
                FontSize = 12.5, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = Brush("SwFgBrush"),
            });
            col.Children.Add(new TextBlock
            {
                Text = LangExtension.Get("overlay_web_import_locked_note"),
                FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Foreground = Brush("SwMutedBrush"), Margin = new Thickness(0, 0, 0, 4),
            });
            // Layout order below is picker, locked-data title and note, extension list,
            // checkboxes, Import button, status.
            exts.Margin = new Thickness(0, 6, 0, 4);   // lista rozszerzeń pod opisem blokady
            col.Children.Add(exts);
            col.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 18, Margin = new Thickness(0, 4, 0, 0),
                Children = { marks, history },
            });
            col.Children.Add(go);
            col.Children.Add(status);
            return section;
        }

        /// <summary>
        /// Only hooks the flyout's Opening event. All rows are created inside that handler, so
        /// enabled states and pin glyphs always match the active tab and saved pins at the moment
        /// the menu opens.
        /// </summary>
        void WireMoreFlyout(Flyout flyout, StackPanel panel)
        {
            // Builds one menu row: icon, localized label and optional shortcut hint in a
            // three-column grid inside a stretched button. With pin null the button is added
            // directly; otherwise it is wrapped in a two-column grid with a pin toggle on the
            // right.
            void AddAction(string glyph, string key, string shortcut, bool enabled,
                Action act, string pin = null, string id = null)
            {
                var row = new Grid { ColumnSpacing = 10 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(new FontIcon
                {
                    Glyph = glyph, FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 14, Foreground = Brush("SwMutedBrush"), VerticalAlignment = VerticalAlignment.Center,
                });
                var label = new TextBlock
                {
                    Text = LangExtension.Get(key), FontSize = 13, Foreground = Brush("SwFgBrush"),
                    VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                };
                Grid.SetColumn(label, 1);
                row.Children.Add(label);
                // shortcut must not be null; callers pass an empty string when there is no
                // shortcut, which leaves the third column empty.
                if (shortcut.Length > 0)
                {
                    var sc = new TextBlock { Text = shortcut, FontSize = 11.5, Foreground = Brush("SwDimBrush"),
                        VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(sc, 2);
                    row.Children.Add(sc);
                }
                var button = new Button
                {
                    Content = row, HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Style = Res("SwGhostButton") as Style, BorderThickness = new Thickness(0),
                    Padding = new Thickness(10, 7, 10, 7), IsEnabled = enabled,
                };
                // The label's localization key also supplies the accessible name, so screen
                // readers read the same text as the visible label.
                AutomationProperties.SetName(button, LangExtension.Get(key));
                if (id != null) AutomationProperties.SetAutomationId(button, id);
                button.Click += (_, _) => act();
                if (pin == null) { panel.Children.Add(button); return; }
                // szpilka po prawej
                var wrap = new Grid { ColumnSpacing = 2 };
                wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                wrap.Children.Add(button);
                // Pin state is read from OverlayWebPrefs each time the row is built, so every
                // opening shows the saved state.
                bool pinned = OverlayWebPrefs.IsPinned(pin);
                Button pinButton = null;
                // Created with an empty click handler; the real toggle is attached below, where it
                // can refer to pinButton to update its glyph.
                pinButton = Icon(pinned ? "\uE841" : "\uE718", pinned ? "overlay_web_more_unpin" : "overlay_web_more_pin",
                    (_, _) => { }, 32, 13);
                AutomationProperties.SetAutomationId(pinButton, "WebMorePin_" + pin);
                // Only the pinned state gets the accent brush; an unpinned button keeps the
                // default brush from Icon.
                if (pinned) SetGlyph(pinButton, "\uE841", Brush("SwAccBrush"));
                pinButton.Click += (_, _) =>
                {
                    // The new state comes from TogglePin's return value, with a value above zero
                    // meaning pinned now, rather than from the flag captured when the row was
                    // built, which would be stale after a toggle.
                    int pinned = OverlayWebPrefs.TogglePin(pin);
                    // When _pinBarLoaded is set, only this button's glyph and tooltip are updated;
                    // otherwise RepaintPinnedAll redraws everything. The notes card is refilled in
                    // both cases.
                    if (_pinBarLoaded)
                    {
                        SetGlyph(pinButton, pinned > 0 ? "\uE841" : "\uE718",
                            pinned > 0 ? Brush("SwAccBrush") : Brush("SwMutedBrush"));
                        ToolTipService.SetToolTip(pinButton, LangExtension.Get(pinned > 0 ? "overlay_web_more_unpin" : "overlay_web_more_pin"));
                    }
                    else RepaintPinnedAll();
                    FillNotesCard();
                };
                Grid.SetColumn(pinButton, 1);
                wrap.Children.Add(pinButton);
                panel.Children.Add(wrap);
            }

            void AddMoreSeparator()
                => panel.Children.Add(new Border { Height = 1, Margin = new Thickness(8, 4, 8, 4),
                    Background = Brush("SwLineBrush") });

            flyout.Opening += (_, _) =>
            {
                panel.Children.Clear();
                // True only when the active tab exists and its CoreWebView2 is initialized;
                // actions that work on the page are created disabled when it is false.
                bool page = Active()?.View?.CoreWebView2 != null;    // przyciski działające na stronie: wyłączone bez niej
                AddAction("\uE710", "overlay_web_new_tab", "Ctrl+T", true, () => NewTab(), null, "WebMoreNewTab");
                AddAction("\uE727", "overlay_web_private_title", "Ctrl+Shift+N", true, WebBrowserWindow.OpenPrivate, null, "WebMorePrivate");   // nowe okno prywatne
                AddMoreSeparator();
                // History opens the _list button's flyout anchored on the _more button instead of
                // changing the menu itself.
                AddAction("\uE81C", "overlay_web_history", "", true, () => _list.Flyout?.ShowAt(_more), "history", "WebMoreHistory");
                AddAction("\uE896", "overlay_web_downloads", "", page, ToggleDownloads, "downloads", "WebMoreDownloads");
                AddAction("\uEA86", "overlay_web_ext_button", "", true, () =>
                {
                    // With at least one saved extension the extensions flyout opens; with none,
                    // settings open at the extensions section so the user can add one.
                    if (OverlayWebPrefs.Extensions().Count > 0) _ext.Flyout?.ShowAt(_more);
                    else OpenSettingsAt("ext", () => _extSection, -1);
                }, "ext", "WebMoreExt");
                AddAction("\uE7FC", "overlay_web_game", "", page, () => _game.Flyout?.ShowAt(_more), "game", "WebMoreGame");
                AddAction("\uE767", "overlay_web_mute", "", page, ToggleMute, "mute", "WebMoreMute");
                AddAction("\uEE49", "overlay_web_pip_short", "", page, () => PictureInPicture(), "pip", "WebMorePip");
                // Private windows get no AI chat entry, and further down no import entry either.
                if (!_private) AddAction("\uE8BD", "overlay_web_ai_chat", "", true, ToggleChat, "chat", "WebMoreChat");
                AddMoreSeparator();
                AddAction("\uE721", "overlay_web_more_find", "Ctrl+F", page, OpenFind, null, "WebMoreFind");
                AddAction("\uE749", "overlay_web_more_print", "Ctrl+P", page, Print, null, "WebMorePrint");
                AddAction("\uE8A4", "overlay_web_more_bar", "Ctrl+Shift+B", true, () => Key("bar"), null, "WebMoreBar");
                AddMoreSeparator();
                if (!_private) AddAction("\uE896", "overlay_web_import", "", true,    // prywatna bez importu/montażu
                    () => OpenSettingsAt("marks", () => _importSection, -1), null, "WebMoreImport");
                // Settings is the last entry and can be pinned under the key "settings".
                AddAction("\uE713", "overlay_web_settings", "", true, OpenSettings, "settings", "WebMoreSettings");
            };
        }
    }
}
