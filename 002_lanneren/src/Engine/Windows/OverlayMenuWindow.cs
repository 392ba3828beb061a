/*
 * Drives the overlay menu's settings pages and its overview: the crosshair code box, switching
 * between settings tabs, live sensor readings, quick module switches and per-game module
 * exclusions. The quick and game-off buttons are built on the first PaintOverview into the _quick
 * and _gameOff dictionaries, keyed by module id. After that they are only repainted from the
 * stored preferences and OverlayModuleIgnore state. _setTab holds the normalized tab id, and
 * _xhCode holds the last crosshair code written into the box, so the user's own text can be told
 * apart from stale text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;

namespace lanneren.Engine.Windows
{
    public sealed partial class OverlayMenuWindow : AppWindowBase
    {
        /// <summary>
        /// Returns silently unless the App instance exists and has pro catalog access. On a failed
        /// import only the status text changes. Bind and the HUD look refresh run only after a
        /// successful import, and in that order.
        /// </summary>
        private void XhCodeImport_Click(object sender, RoutedEventArgs e)
        {
            if (Microsoft.UI.Xaml.Application.Current is not App app || !app.HasProCatalogAccess()) return;
            if (!OverlayXhCode.TryImport(app, XhCodeBox.Text))
            {
                XhCodeStatus.Text = LangExtension.Get("overlay_xh_code_bad", "This is not a LanneRen crosshair code.");
                return;
            }

            Bind();
            OverlayHudService.RefreshLook();
            XhCodeStatus.Text = LangExtension.Get("overlay_xh_code_ok", "Crosshair imported");
        }

        /// <summary>
        /// An export failure yields an empty code. With force, the box is always overwritten.
        /// Otherwise it is overwritten only when empty or still holding the last code this method
        /// wrote. Edited text that differs from _xhCode survives even after focus leaves the box.
        /// </summary>
        private void RefreshXhCode(bool force)
        {
            if (Microsoft.UI.Xaml.Application.Current is not App app) return;
            string code = OverlayXhCode.TryExport(app, out string exported) ? exported : "";

            // the user is typing one right here: leave their text alone rather than
            // clobbering it every rebuild
            bool istyping = XhCodeBox.FocusState != FocusState.Unfocused
                         && !string.Equals(XhCodeBox.Text, _xhCode, StringComparison.Ordinal);
            if (!force && istyping) return;

            // Example: the box holds "A", _xhCode is "A" and the box is focused; istyping is false
            // because the texts match, so the box is replaced. If the box holds pasted "B" and is
            // unfocused, istyping is false but the text is non-empty and differs, so it is kept.
            if (force || string.IsNullOrEmpty(XhCodeBox.Text) || string.Equals(XhCodeBox.Text, _xhCode, StringComparison.Ordinal))
            {
                XhCodeBox.Text = code;
                // Recording what was written lets the next rebuild tell untouched text from user
                // edits.
                _xhCode = code;
            }
        }

        private void Back_Click(object sender, RoutedEventArgs e) => SafeDismiss();

        /// <summary>
        /// Returns the tab id as last normalized by ShowSetTab, so it is always one of the five
        /// known ids once a tab has been shown.
        /// </summary>
        internal string SetTab => _setTab;

        /// <summary>
        /// External callers go through the same normalization and visibility logic as a tab click.
        /// </summary>
        internal void SelectSetTab(string tab) => ShowSetTab(tab);

        private void SetTab_Click(object sender, RoutedEventArgs e)
        {
            // Tab buttons carry their tab id in Tag; a sender without a string Tag is ignored.
            if (sender is not FrameworkElement element || element.Tag is not string tab) return;
            ShowSetTab(tab);
        }

        private void ShowSetTab(string tab)
        {
            // Unknown ids, null included, fall back to "general". For example, "foo" shows the
            // general tab.
            _setTab = tab is "general" or "hud" or "games" or "look" or "keys" ? tab : "general";
            // Every tab except hud counts as general here: the tabs bar is hidden only on the hud
            // page, which stands alone. The look tab uses LookPanel rather than a SetTab
            // container.
            bool general = _setTab != "hud";
            SetTabsBar.Visibility = general ? Visibility.Visible : Visibility.Collapsed;
            SetTabGeneral.Visibility = _setTab == "general" ? Visibility.Visible : Visibility.Collapsed;
            SetTabHud.Visibility = _setTab == "hud" ? Visibility.Visible : Visibility.Collapsed;
            SetTabGames.Visibility = _setTab == "games" ? Visibility.Visible : Visibility.Collapsed;
            // the keys card is built only the first time its tab opens
            if (_setTab == "keys" && SetTabKeys.Content == null) SetTabKeys.Content = new Views.OverlayKeysCard();
            // it stays in the tree afterwards, so coming back is instant
            SetTabKeys.Visibility = _setTab == "keys" ? Visibility.Visible : Visibility.Collapsed;
            SetTabKeysBtn.IsChecked = _setTab == "keys";
            SetTabGeneralBtn.IsChecked = _setTab == "general";
            LookPanel.Visibility = _setTab == "look" ? Visibility.Visible : Visibility.Collapsed;
            SetTabLookBtn.IsChecked = _setTab == "look";
            SetTabGamesBtn.IsChecked = _setTab == "games";
            if (_setTab == "hud")
            {
                // On hud the panel title is set but hidden, leaving the pane title and hint to
                // describe the page.
                PaneTitle.Text = "HUD";
                SetPanelTitle.Text = "HUD";
                SetPanelTitle.Visibility = Visibility.Collapsed;
                SetPanelHint.Text = LangExtension.Get("overlay_hud_menu_hint", "What the HUD shows. Temperatures and limits stay on the Limit window.");
            }
            else
            {
                // the pane title reads over the whole window: tabs included
                PaneTitle.Text = LangExtension.Get("overlay_menu_set_tab", "Overlay settings");
                SetPanelTitle.Visibility = Visibility.Visible;
                // Only look gets its own panel title and hint; general, games and keys share the
                // overlay settings wording.
                SetPanelTitle.Text = _setTab == "look" ? LangExtension.Get("overlay_set_tab_look", "Look") : LangExtension.Get("overlay_menu_set_tab", "Overlay settings");
                SetPanelHint.Text = _setTab == "look" ? LangExtension.Get("overlay_menu_look_hint", "Skin, position and size of the overlay.")
                    : LangExtension.Get("overlay_menu_set_hint", "Choose the performance data visible during play.");
            }
            // Scrolls to the top with animation disabled, so each tab opens at its start instead
            // of keeping the previous tab's offset.
            PanelScroll.ChangeView(null, 0, null, true);
        }

        /// <summary>
        /// Overview: live sensor readings, the quick switches and the per-game module toggles.
        /// </summary>
        private void PaintOverview()
        {
            var sensors = OverlayOsSampler.PeekHud(true, true, true, false);
            // Missing readings show "-" for load and blank for temperatures. CPU load is rounded
            // to a whole number, so 37.6 becomes "38%".
            LiveCpuText.Text = sensors.CpuKnown ? sensors.Cpu.ToString("0") + "%" : "-";
            LiveCpuTemp.Text = string.IsNullOrWhiteSpace(sensors.CpuTemp) ? "" : sensors.CpuTemp;
            LiveGpuText.Text = string.IsNullOrWhiteSpace(sensors.Gpu) ? "-" : sensors.Gpu;
            LiveGpuTemp.Text = string.IsNullOrWhiteSpace(sensors.GpuTemp) ? "" : sensors.GpuTemp;

            // Both button sets are built once; after that the dictionaries are non-empty and later
            // calls only repaint.
            if (_quick.Count == 0) BuildQuick();
            if (_gameOff.Count == 0) BuildGameOff();
            PaintQuick();
            PaintGameOff();
            PaintKeys();
        }

        /// <summary>
        /// The call order sets the button order in QuickHost. "pad" and "web" pass no image, so
        /// they fall back to a font glyph.
        /// </summary>
        private void BuildQuick()
        {
            AddQuick("fps", "\uE9D9", "overlay_overview_q_fps", "overlay/dock-fps.png");
            AddQuick("oc", "\uE945", "", "overlay/dock-oc.png");
            AddQuick("xh", "\uE710", "overlay_tab_crosshair", "overlay/dock-xh.png");
            AddQuick("seek", "\uE721", "seek_tab", "overlay/dock-seek.png");
            AddQuick("mixer", "\uE9E9", "overlay_tab_mixer", "overlay/dock-mixer.png");
            AddQuick("music", "\uE8D6", "overlay_tab_music", "overlay/dock-music.png");
            AddQuick("input", "\uE765", "overlay_tab_input", "overlay/dock-input.png");
            AddQuick("pad", "\uE7FC", "overlay_tab_pad");
            AddQuick("thermal", "\uE9CA", "overlay_tab_thermal", "overlay/dock-limit.png");
            AddQuick("pins", "\uE718", "overlay_tab_pins", "overlay/dock-pins.png");
            AddQuick("sens", "\uE962", "overlay_tab_sens", "overlay/dock-sens.png");
            AddQuick("mpro", "\uE9F5", "overlay_tab_manual_pro", "overlay/dock-pro.png");
            AddQuick("web", "\uE774", "overlay_tab_web");
        }

        private void AddQuick(string id, string glyph, string key, string? image = null)
        {
            // An image icon is drawn at 16 px from an embedded bitmap requested at size 32.
            // Without an image, the glyph is rendered from the Segoe icon fonts.
            FrameworkElement icon = image != null
                ? new Image { Width = 16, Height = 16, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, Source = EmbeddedAssets.GetBitmap(image, 32) }
                : new FontIcon { Glyph = glyph, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 14 };
            var button = new Button
            {
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwGhostButton"],
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(12, 7, 14, 7),
                Tag = id,
                Content = new StackPanel
                {
                    Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                    Spacing = 8,
                    Children = { icon, new TextBlock { Text = key.Length == 0 ? "GPU OC" : LangExtension.Get(key, null), FontSize = 12.5 } }
                }
            };
            button.Click += Quick_Click;
            // Tag and the dictionary key are the same id, which Quick_Click and PaintQuick use to
            // find the module.
            _quick[id] = button;
            QuickHost.Children.Add(button);
        }

        private void BuildGameOff()
        {
            // One button per id, in the order OverlayModuleIgnore.Ids yields them.
            foreach (string id in OverlayModuleIgnore.Ids) AddGameOff(id);
        }

        private void AddGameOff(string id)
        {
            // Maps ids to the same label keys the quick buttons use. "friends" and "prostatus"
            // exist here but not among the quick switches, and "oc" again maps to an empty key so
            // the label reads "GPU OC".
            string key = id switch
            {
                "fps" => "overlay_overview_q_fps",
                "pad" => "overlay_tab_pad",
                "web" => "overlay_tab_web",
                "oc" => "",
                "xh" => "overlay_tab_crosshair",
                "seek" or "sens" => id == "sens" ? "overlay_tab_sens" : "seek_tab",
                "pins" => "overlay_tab_pins",
                "mpro" => "overlay_tab_manual_pro",
                "mixer" => "overlay_tab_mixer",
                "music" => "overlay_tab_music",
                "input" => "overlay_tab_input",
                "thermal" => "overlay_tab_thermal",
                "friends" => "overlay_tab_friends",
                "prostatus" => "overlay_tab_pro_status",
                _ => ""
            };
            var button = new Button
            {
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["SwGhostButton"],
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(12, 7, 14, 7),
                Tag = id,
                Content = new TextBlock { Text = key.Length == 0 ? "GPU OC" : LangExtension.Get(key, null), FontSize = 12.5 }
            };
            button.Click += GameOff_Click;
            _gameOff[id] = button;
            GameOffHost.Children.Add(button);
        }

        private void PaintGameOff()
        {
            string game = OverlayModuleIgnore.CurrentGame();
            // An empty game name means no game is detected as running.
            bool playing = game.Length > 0;
            GameOffHint.Text = playing
                ? string.Format(LangExtension.Get("overlay_mod_off_hint", null), game)
                : LangExtension.Get("overlay_exclude_game_none", null);

            bool excluded = playing && OverlayIgnoreList.IsExcluded(game);
            // The exclude button is usable only while a game runs and is not already on the ignore
            // list. Its label switches among three strings, formatting the game name into the last
            // two.
            ExcludeGameBtn.IsEnabled = playing && !excluded;
            ExcludeGameBtn.Content = !playing ? LangExtension.Get("overlay_exclude_game_btn", null)
                : excluded ? string.Format(LangExtension.Get("overlay_exclude_game_done", null), game)
                : string.Format(LangExtension.Get("overlay_exclude_game", null), game);

            // Without a running game the buttons are hidden and disabled, and none are drawn
            // crossed out because off requires playing.
            GameOffHost.Visibility = playing ? Visibility.Visible : Visibility.Collapsed;
            var resources = Microsoft.UI.Xaml.Application.Current.Resources;
            foreach (var entry in _gameOff)
            {
                bool off = playing && OverlayModuleIgnore.Has(game, entry.Key);
                entry.Value.IsEnabled = playing;
                // Non-excluded game-off buttons get neutral card and line brushes; the accent
                // colours are used only for quick switches.
                PaintExcluded(entry.Value, off, (Brush)resources["SwCardHiBrush"], (Brush)resources["SwCtlLineBrush"]);
            }
        }

        /// <summary>
        /// Shared by both button sets. Content is either a bare TextBlock or a Panel with an icon
        /// and a TextBlock. When not excluded, ClearValue hands the foreground back to the style
        /// instead of fixing a colour, and icons return to full opacity.
        /// </summary>
        private static void PaintExcluded(Button button, bool excluded, Brush fill, Brush edge)
        {
            button.Background = excluded ? ExcludedFill : fill;
            button.BorderBrush = excluded ? ExcludedEdge : edge;
            button.BorderThickness = new Thickness(1);
            var text = (button.Content as TextBlock) ?? (button.Content as Panel)?.Children.OfType<TextBlock>().FirstOrDefault();
            // Background and border are already applied, so a button without a TextBlock still
            // shows its excluded state by colour.
            if (text == null) return;
            text.TextDecorations = excluded ? global::Windows.UI.Text.TextDecorations.Strikethrough : global::Windows.UI.Text.TextDecorations.None;
            if (excluded) text.Foreground = ExcludedInk; else text.ClearValue(TextBlock.ForegroundProperty);
            if (button.Content is Panel panel)
                foreach (var child in panel.Children) if (child is not TextBlock) child.Opacity = excluded ? 0.45 : 1;
        }

        private void ExcludeGame_Click(object sender, RoutedEventArgs e)
        {
            string game = OverlayModuleIgnore.CurrentGame();
            if (game.Length == 0) return;
            // The result of TryAdd is discarded; the repaint shows the outcome by disabling the
            // button once the game is on the list.
            OverlayIgnoreList.TryAdd(game, out _);
            PaintGameOff();
        }

        private void GameOff_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not string id) return;
            string game = OverlayModuleIgnore.CurrentGame();
            if (game.Length == 0) return;
            // Flips one module's per-game flag. Quick buttons are repainted too, because
            // PaintQuick reads the same per-game state through Overrides.
            OverlayModuleIgnore.Set(game, id, !OverlayModuleIgnore.Has(game, id));
            PaintQuick();
            PaintGameOff();
        }

        /// <summary>
        /// Reads each module's stored switch: fps and crosshair from App settings, the rest from
        /// static preference classes. Unknown ids, or no App instance, read as off.
        /// </summary>
        private static bool QuickOn(string id)
        {
            if (Microsoft.UI.Xaml.Application.Current is not App app) return false;
            return id switch
            {
                "fps" => app.OverlayShowFps,
                "xh" => app.OverlayCrosshair,
                "oc" => OverlayModulePrefs.Oc,
                "seek" => OverlayModulePrefs.Seek,
                "mixer" => OverlayModulePrefs.Mixer,
                "music" => OverlayMusicPrefs.Enabled,
                "input" => OverlayInputPrefs.Enabled,
                "pad" => OverlayPadPrefs.Enabled,
                "thermal" => OverlayThermalPrefs.Enabled,
                "pins" => OverlayPinPrefs.Enabled,
                "sens" => OverlayModulePrefs.Sens,
                "mpro" => OverlayManualProPrefs.Enabled,
                "web" => OverlayModulePrefs.Web,
                _ => false
            };
        }

        /// <summary>
        /// Each quick button's fill comes from the Live state of its switch: accent brushes when
        /// on, neutral when off. A per-game override crosses it out with a tooltip naming the game;
        /// otherwise the tooltip is cleared with null.
        /// </summary>
        private void PaintQuick()
        {
            var resources = Microsoft.UI.Xaml.Application.Current.Resources;
            // a module switched off for the running game is drawn crossed out, with a tooltip saying why
            foreach (var entry in _quick)
            {
                bool off = OverlayModuleIgnore.Overrides(OverlayModuleIgnore.CurrentGame(), entry.Key);
                bool on = OverlayModuleIgnore.Live(entry.Key, QuickOn(entry.Key));
                // Buttons stay enabled even when locked; the lock is enforced in Quick_Click
                // instead.
                entry.Value.IsEnabled = true;
                PaintExcluded(entry.Value, off, (Brush)resources[on ? "SwAccSoftBrush" : "SwCardHiBrush"],
                              (Brush)resources[on ? "SwAccBrush" : "SwCtlLineBrush"]);
                ToolTipService.SetToolTip(entry.Value, off
                    ? string.Format(LangExtension.Get("overlay_mod_locked", null), OverlayModuleIgnore.CurrentGame())
                    : null);
            }
        }

        private void Quick_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not string id || Microsoft.UI.Xaml.Application.Current is not App app) return;
            // a module locked off for the running game ignores the tap
            if (OverlayModuleIgnore.Overrides(OverlayModuleIgnore.CurrentGame(), id)) return;
            // The toggle inverts the stored preference from QuickOn, not the Live value used for
            // painting.
            bool now = !QuickOn(id);
            switch (id)
            {
                case "fps":
                    // FPS is saved through SettingUse under its setting name, and the measure UI
                    // is notified before the look refresh.
                    app.SettingUse("OverlayShowFps", now);
                    app.NotifyHudMeasureUiChanged();
                    OverlayHudService.RefreshLook();
                    break;
                case "xh":
                    app.SettingUse("OverlayCrosshair", now);
                    // The crosshair needs both ApplyEnabled, for its visibility, and RefreshLook.
                    OverlayHudService.ApplyEnabled();
                    OverlayHudService.RefreshLook();
                    break;
                // These modules only change a preference; their docks follow through
                // SyncModuleDocks below.
                case "oc": OverlayModulePrefs.Oc = now; break;
                case "seek": OverlayModulePrefs.Seek = now; break;
                case "mixer": OverlayModulePrefs.Mixer = now; break;
                case "music":
                    OverlayMusicPrefs.Enabled = now;
                    OverlayHudService.ApplyEnabled();
                    break;
                case "input":
                    OverlayInputPrefs.Enabled = now;
                    OverlayHudService.ApplyEnabled();
                    break;
                case "pad":
                    OverlayPadPrefs.Enabled = now;
                    OverlayHudService.ApplyEnabled();
                    break;
                case "thermal":
                    OverlayThermalPrefs.Enabled = now;
                    OverlayHudService.ApplyEnabled();
                    break;
                case "pins":
                    OverlayPinPrefs.Enabled = now;
                    OverlayHudService.ApplyEnabled();
                    break;
                case "sens":
                    OverlayModulePrefs.Sens = now;
                    break;
                case "mpro":
                    OverlayManualProPrefs.Enabled = now;
                    // Turning manual pro off also releases its manual hold; the null-conditional
                    // skips this when optimizeProApp is absent.
                    if (!now) app.optimizeProApp?.SetManualHold(false);
                    OverlayHudService.ApplyEnabled();
                    break;
                case "web":
                    OverlayModulePrefs.Web = now;
                    break;
            }
            // Every branch ends here, so docks are synced and the quick buttons repainted after
            // any toggle. An unmatched id changes nothing but still triggers both calls.
            OverlayHudService.SyncModuleDocks();
            PaintQuick();
        }
    }
}
