/*
 * Handles the overlay settings page: module switches, tab visibility, per-game switch locks, the
 * paywall preview, hotkey capture and the crosshair look. A module switch writes either a global
 * pref or, when _profile is non-empty, a per-game listing. ApplyModuleTabs then shows the tabs
 * that match the prefs, relocks the switches and falls back to the "set" pane if the open pane is
 * hidden. _listen holds the hotkey slot being captured: BeginListen pauses hotkeys, and
 * FinishBind, EndListen or ClearBind end the capture. Crosshair buttons save prefs, refresh the
 * HUD look and repaint the preview; _syncing makes every handler a no-op while code is setting
 * controls.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Engine.Windows;
using lanneren.Services;

namespace lanneren.Views
{
    public sealed partial class OverlayView
    {
        private void ModOc_Toggled(object sender, RoutedEventArgs e)
        {
            // AfterPaint sets _syncing while it pushes values into controls, so a switch change
            // made by code returns here and writes nothing back.
            if (_syncing) return;
            // CommitMod gets the module id, the new switch state, the currently stored pref and a
            // setter closure. Oc, seek, mixer, web and sens pass a setter that only assigns the
            // pref.
            CommitMod("oc", ModOcSwitch.IsOn, OverlayModulePrefs.Oc, () => OverlayModulePrefs.Oc = ModOcSwitch.IsOn);
        }

        private void ModSeek_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            CommitMod("seek", ModSeekSwitch.IsOn, OverlayModulePrefs.Seek, () => OverlayModulePrefs.Seek = ModSeekSwitch.IsOn);
        }

        private void ModMixer_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            CommitMod("mixer", ModMixerSwitch.IsOn, OverlayModulePrefs.Mixer, () => OverlayModulePrefs.Mixer = ModMixerSwitch.IsOn);
        }

        private void ModMusic_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            // Music, input, thermal, friends, pad and pins use a setter that also calls
            // OverlayHudService.ApplyEnabled right after storing the pref.
            CommitMod("music", ModMusicSwitch.IsOn, OverlayMusicPrefs.Enabled, () =>
            {
                OverlayMusicPrefs.Enabled = ModMusicSwitch.IsOn;
                OverlayHudService.ApplyEnabled();
            });
        }

        private void ModInput_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            CommitMod("input", ModInputSwitch.IsOn, OverlayInputPrefs.Enabled, () =>
            {
                OverlayInputPrefs.Enabled = ModInputSwitch.IsOn;
                OverlayHudService.ApplyEnabled();
            });
        }

        private void ModThermal_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            CommitMod("thermal", ModThermalSwitch.IsOn, OverlayThermalPrefs.Enabled, () =>
            {
                OverlayThermalPrefs.Enabled = ModThermalSwitch.IsOn;
                OverlayHudService.ApplyEnabled();
            });
        }

        private void ModFriends_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            CommitMod("friends", ModFriendsSwitch.IsOn, OverlayFriendsPrefs.Enabled, () =>
            {
                OverlayFriendsPrefs.Enabled = ModFriendsSwitch.IsOn;
                OverlayHudService.ApplyEnabled();
            });
        }

        private void ModPad_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            CommitMod("pad", ModPadSwitch.IsOn, OverlayPadPrefs.Enabled, () =>
            {
                OverlayPadPrefs.Enabled = ModPadSwitch.IsOn;
                OverlayHudService.ApplyEnabled();
            });
        }

        private void ModPins_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            CommitMod("pins", ModPinsSwitch.IsOn, OverlayPinPrefs.Enabled, () =>
            {
                OverlayPinPrefs.Enabled = ModPinsSwitch.IsOn;
                OverlayHudService.ApplyEnabled();
            });
        }

        private void ModWeb_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            // "web" has no tab entry in ModuleTabOpen or ApplyModuleTabs. ModuleTabOpen treats it
            // as closed through its default arm.
            CommitMod("web", ModWebSwitch.IsOn, OverlayModulePrefs.Web, () => OverlayModulePrefs.Web = ModWebSwitch.IsOn);
        }

        private void ModSens_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            CommitMod("sens", ModSensSwitch.IsOn, OverlayModulePrefs.Sens, () => OverlayModulePrefs.Sens = ModSensSwitch.IsOn);
        }

        private void ModManualPro_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            // A non-empty _profile means the switch edits the entry for that game profile. The
            // global pref is passed only as the fourth argument, and the return skips the global
            // write and the tab rebuild.
            if (_profile.Length > 0)
            {
                OverlayModuleIgnore.SetListed(_profile, "mpro", ModManualProSwitch.IsOn, OverlayManualProPrefs.Enabled);
                // Turning the switch off for the profile of the game now running, matched
                // case-insensitively, also releases the manual hold at once.
                if (!ModManualProSwitch.IsOn && string.Equals(OverlayModuleIgnore.CurrentGame(), _profile, StringComparison.OrdinalIgnoreCase))
                    (Application.Current as App)?.optimizeProApp?.SetManualHold(false);
                return;
            }
            // Without a profile the global pref changes, a switch-off releases the manual hold,
            // and the HUD and tabs are refreshed so the ManualPro tab follows the switch.
            OverlayManualProPrefs.Enabled = ModManualProSwitch.IsOn;
            if (!ModManualProSwitch.IsOn) (Application.Current as App)?.optimizeProApp?.SetManualHold(false);
            OverlayHudService.ApplyEnabled();
            ApplyModuleTabs();
        }

        private void ModProStatus_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            // Same split as ManualPro: a profile edit only updates the per-game listing and
            // returns before the global pref and tabs are touched.
            if (_profile.Length > 0)
            {
                OverlayModuleIgnore.SetListed(_profile, "prostatus", ModProStatusSwitch.IsOn, OverlayProStatusPrefs.Enabled);
                return;
            }
            OverlayProStatusPrefs.Enabled = ModProStatusSwitch.IsOn;
            OverlayHudService.ApplyEnabled();
            ApplyModuleTabs();
        }

        private void ModBrowser_Toggled(object sender, RoutedEventArgs e)
        {
            // The browser switch is also null-checked. It only stores the pref, with no HUD apply
            // or tab rebuild.
            if (_syncing || ModBrowserSwitch == null) return;
            OverlayBrowserPrefs.Enabled = ModBrowserSwitch.IsOn;
        }

        /// <summary>
        /// Answers whether the pane with this tag is currently visible, using the same prefs that
        /// ApplyModuleTabs uses. "set", "perf" and "stream" are always open. Any unknown tag,
        /// including "web" and "look", gives false. Without an App only "set" counts as open.
        /// </summary>
        private bool ModuleTabOpen(string tag)
        {
            var app = Application.Current as App;
            if (app == null) return tag == "set";
            return tag switch
            {
                "set" => true,
                "oc" => OverlayModulePrefs.Oc,
                "perf" => true,
                "xh" => app.OverlayCrosshair,
                "seek" => OverlayModulePrefs.Seek,
                "mixer" => OverlayModulePrefs.Mixer,
                "music" => OverlayMusicPrefs.Enabled,
                "input" => OverlayInputPrefs.Enabled,
                "pad" => OverlayPadPrefs.Enabled,
                "thermal" => OverlayThermalPrefs.Enabled,
                "friends" => OverlayFriendsPrefs.Enabled,
                "pins" => OverlayPinPrefs.Enabled,
                "sens" => OverlayModulePrefs.Sens,
                "mpro" => OverlayManualProPrefs.Enabled,
                "prostatus" => OverlayProStatusPrefs.Enabled,
                "stream" => true,
                _ => false,
            };
        }

        /// <summary>
        /// Visibility is driven straight from the prefs. For example, disabling music collapses
        /// OverlayTabMusic, and if _overlayPane was "music", the ModuleTabOpen check at the end
        /// switches the view to "set". The look tab is always collapsed here.
        /// </summary>
        private void ApplyModuleTabs()
        {
            var app = Application.Current as App;
            if (app == null) return;
            ShowTab(OverlayTabPerf, true);
            ShowTab(OverlayTabOc, OverlayModulePrefs.Oc);
            OverlayHudService.SyncModuleDocks();
            ShowTab(OverlayTabXh, app.OverlayCrosshair);
            ShowTab(OverlayTabLook, false);
            ShowTab(OverlayTabSeek, OverlayModulePrefs.Seek);
            ShowTab(OverlayTabMusic, OverlayMusicPrefs.Enabled);
            ShowTab(OverlayTabInput, OverlayInputPrefs.Enabled);
            ShowTab(OverlayTabPad, OverlayPadPrefs.Enabled);
            ShowTab(OverlayTabThermal, OverlayThermalPrefs.Enabled);
            ShowTab(OverlayTabFriends, OverlayFriendsPrefs.Enabled);
            ShowTab(OverlayTabPins, OverlayPinPrefs.Enabled);
            ShowTab(OverlayTabMixer, OverlayModulePrefs.Mixer);
            ShowTab(OverlayTabSens, OverlayModulePrefs.Sens);
            ShowTab(OverlayTabManualPro, OverlayManualProPrefs.Enabled);
            ShowTab(OverlayTabProStatus, OverlayProStatusPrefs.Enabled);
            ShowTab(OverlayTabStream, true);
            // Locks are recomputed after the tabs, and the pane check runs last so it sees the
            // final tab state.
            LockModuleSwitches();
            if (!ModuleTabOpen(_overlayPane)) ShowOverlayTab("set");
        }

        /// <summary>
        /// When a profile is being edited, every switch stays enabled with no tooltip, because the
        /// profile itself is what is being changed. Otherwise a running game whose overrides
        /// include this id disables the switch. For example, if the current game overrides "seek",
        /// ModSeekSwitch is greyed out and its tooltip is the localized "overlay_mod_locked" text
        /// formatted with the game name.
        /// </summary>
        private void LockModule(ToggleSwitch sw, string id)
        {
            if (sw == null) return;
            if (_profile.Length > 0)
            {
                sw.IsEnabled = true;
                ToolTipService.SetToolTip(sw, null);
                return;
            }
            var game = OverlayModuleIgnore.CurrentGame();
            var locked = game.Length > 0 && OverlayModuleIgnore.Overrides(game, id);
            sw.IsEnabled = !locked;
            ToolTipService.SetToolTip(sw, locked && game.Length > 0 ? string.Format(LangExtension.Get("overlay_mod_locked", null), game) : null);
        }

        /// <summary>
        /// Covers fifteen switches, including CrosshairSwitch and FpsSwitch, which have no handlers
        /// in this file. ModBrowserSwitch is not locked.
        /// </summary>
        private void LockModuleSwitches()
        {
            LockModule(ModOcSwitch, "oc");
            LockModule(CrosshairSwitch, "xh");
            LockModule(ModSeekSwitch, "seek");
            LockModule(ModMixerSwitch, "mixer");
            LockModule(ModMusicSwitch, "music");
            LockModule(ModInputSwitch, "input");
            LockModule(ModPadSwitch, "pad");
            LockModule(ModThermalSwitch, "thermal");
            LockModule(ModFriendsSwitch, "friends");
            LockModule(ModPinsSwitch, "pins");
            LockModule(ModSensSwitch, "sens");
            LockModule(ModWebSwitch, "web");
            LockModule(ModManualProSwitch, "mpro");
            LockModule(ModProStatusSwitch, "prostatus");
            LockModule(FpsSwitch, "fps");
        }

        /// <summary>
        /// A missing tab element is skipped, so layouts that omit a tab do not throw.
        /// </summary>
        private static void ShowTab(RadioButton tab, bool on)
        {
            if (tab != null) tab.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Each resize hands the new width to PaywallHeroLayout.Apply, which arranges the hero grid
        /// and its actions.
        /// </summary>
        private void PaywallHero_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            PaywallHeroLayout.Apply(PaywallHeroGrid, PaywallHeroActions, e.NewSize.Width);
        }

        private void PayPreviewTab_Click(object sender, RoutedEventArgs e)
        {
            // A missing, non-string or empty tag keeps the previous selection, but the preview and
            // upsell are still repainted.
            if (sender is FrameworkElement fe && fe.Tag is string tag && tag.Length > 0) _payTab = tag;
            ShowPayPreview();
            ShowOverlayUpsell();
        }

        private void PayPreviewShape_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag && tag.Length > 0) _payShape = tag;
            ShowPayPreview();
            ShowOverlayUpsell();
        }

        private void PayPreviewSkin_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag && tag.Length > 0) _paySkin = tag;
            ShowPayPreview();
            ShowOverlayUpsell();
        }

        /// <summary>
        /// Only PayPreviewSetPanel is null-checked, as the sign that the paywall tree exists. At
        /// most one panel is visible: a _payTab value outside the seven known tags collapses all of
        /// them. The monitor choice is fixed to the main monitor.
        /// </summary>
        private void ShowPayPreview()
        {
            if (PayPreviewSetPanel == null) return;
            FillPayModules();
            PayPreviewSetPanel.Visibility = _payTab == "set" ? Visibility.Visible : Visibility.Collapsed;
            PayPreviewPerfPanel.Visibility = _payTab == "perf" ? Visibility.Visible : Visibility.Collapsed;
            PayPreviewXhPanel.Visibility = _payTab == "xh" ? Visibility.Visible : Visibility.Collapsed;
            PayPreviewLookPanel.Visibility = _payTab == "look" ? Visibility.Visible : Visibility.Collapsed;
            PayPreviewMusicPanel.Visibility = _payTab == "music" ? Visibility.Visible : Visibility.Collapsed;
            PayPreviewInputPanel.Visibility = _payTab == "input" ? Visibility.Visible : Visibility.Collapsed;
            PayPreviewSeekPanel.Visibility = _payTab == "seek" ? Visibility.Visible : Visibility.Collapsed;
            HighlightShape(PayPreviewSet, _payTab == "set");
            HighlightShape(PayPreviewPerf, _payTab == "perf");
            HighlightShape(PayPreviewXh, _payTab == "xh");
            HighlightShape(PayPreviewLook, _payTab == "look");
            HighlightShape(PayPreviewMusic, _payTab == "music");
            HighlightShape(PayPreviewInput, _payTab == "input");
            HighlightShape(PayPreviewSeek, _payTab == "seek");
            HighlightShape(PayMonMain, true);
            HighlightShape(PayMonPick, false);
            HighlightShape(PayMonAll, false);
            HighlightShape(PayShapeCross, _payShape == "cross");
            HighlightShape(PayShapePlus, _payShape == "plus");
            HighlightShape(PayShapeDot, _payShape == "dot");
            HighlightShape(PayShapeCircle, _payShape == "circle");
            HighlightShape(PayShapeCustom, _payShape == "custom");
            HighlightShape(PayShapePng, _payShape == "png");
            HighlightShape(PaySkinOnyx, _paySkin == "onyx");
            HighlightShape(PaySkinLime, _paySkin == "lime");
            HighlightShape(PaySkinIce, _paySkin == "ice");
        }

        private void PaintBinds()
        {
            var app = Application.Current as App;
            if (app == null) return;
            // While this slot is capturing, the button shows the localized prompt. Otherwise it
            // shows the stored combo through OverlayHotkeyCombo.Shown, with "Alt+I" passed as the
            // default text.
            if (HudBindBtn != null) HudBindBtn.Content = _listen == "hud" ? LangExtension.Get("hotkey_press", "Press a key…") : OverlayHotkeyCombo.Shown(app.OverlayHudHotkey, "Alt+I");
            if (XhBindBtn != null) XhBindBtn.Content = _listen == "xh" ? LangExtension.Get("hotkey_press", "Press a key…") : OverlayHotkeyCombo.Shown(app.OverlayXhHotkey, "Alt+C");
            // The clear button is hidden during capture and also when the stored combo counts as
            // off, for example after ClearBind saved "-".
            MarkClear(HudClearBtn, app.OverlayHudHotkey, _listen == "hud");
            MarkClear(XhClearBtn, app.OverlayXhHotkey, _listen == "xh");
        }

        private void HudBind_Click(object sender, RoutedEventArgs e)
        {
            BeginListen("hud");
            // Focus is moved to the bind button so the next key press reaches its KeyDown handler,
            // and leaving it fires Bind_LostFocus, which cancels the capture.
            HudBindBtn.Focus(FocusState.Programmatic);
        }

        private void XhBind_Click(object sender, RoutedEventArgs e)
        {
            var app = Application.Current as App;
            // Crosshair hotkey capture needs HasProCatalogAccess. When there is no App instance,
            // the check is skipped and capture still starts.
            if (app != null && !app.HasProCatalogAccess()) return;
            BeginListen("xh");
            XhBindBtn.Focus(FocusState.Programmatic);
        }

        /// <summary>
        /// Pauses both the HUD hotkeys and the FPS session hotkey for the duration of the capture,
        /// and repaints so the button shows the prompt.
        /// </summary>
        private void BeginListen(string slot)
        {
            _listen = slot;
            OverlayHudService.PauseHotkeys(true);
            FpsSessionService.PauseHotkey(true);
            PaintBinds();
        }

        /// <summary>
        /// Reverses BeginListen: clears the slot, resumes both hotkey services and repaints the
        /// buttons.
        /// </summary>
        private void EndListen()
        {
            _listen = null;
            OverlayHudService.PauseHotkeys(false);
            FpsSessionService.PauseHotkey(false);
            PaintBinds();
        }

        private void Bind_LostFocus(object sender, RoutedEventArgs e)
        {
            // Focus loss with no capture active is ignored, so ordinary tabbing through the
            // buttons does nothing.
            if (_listen == null) return;
            EndListen();
        }

        private void HudBind_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            FinishBind(e, "hud", "OverlayHudHotkey", OverlayHudService.RebindHotkeys);
        }

        private void XhBind_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            FinishBind(e, "xh", "OverlayXhHotkey", OverlayHudService.RebindHotkeys);
        }

        private void HudClear_Click(object sender, RoutedEventArgs e) => ClearBind("hud", "OverlayHudHotkey");

        private void XhClear_Click(object sender, RoutedEventArgs e)
        {
            var app = Application.Current as App;
            if (app != null && !app.HasProCatalogAccess()) return;
            ClearBind("xh", "OverlayXhHotkey");
        }

        /// <summary>
        /// Stores "-" as the combo for this key. If that slot was being captured, EndListen resumes
        /// the hotkeys and repaints, and the early return means RebindHotkeys is not called on that
        /// path. Otherwise the hotkeys are rebound and the buttons repainted.
        /// </summary>
        private void ClearBind(string slot, string key)
        {
            var app = Application.Current as App;
            if (app == null) return;
            OverlayPrefs.SaveString(app, key, "-");
            if (_listen == slot) { EndListen(); return; }
            OverlayHudService.RebindHotkeys();
            PaintBinds();
        }

        private static void MarkClear(Button button, string stored, bool listening)
        {
            if (button == null) return;
            button.Visibility = !listening && !OverlayHotkeyCombo.IsOff(stored) ? Visibility.Visible : Visibility.Collapsed;
            ToolTipService.SetToolTip(button, OverlayHotkeyCombo.ClearTip());
        }

        private void FinishBind(KeyRoutedEventArgs e, string slot, string key, Action apply)
        {
            // Key presses are ignored unless this exact slot is capturing, so a stray KeyDown on
            // the other button cannot overwrite its binding.
            if (_listen != slot) return;
            // Escape cancels the capture without saving and is marked handled.
            if (e.Key == Windows.System.VirtualKey.Escape) { EndListen(); e.Handled = true; return; }
            // If the event cannot be turned into modifiers plus a virtual key, the capture stays
            // active and the next key press is tried.
            if (!OverlayHotkeyCombo.TryFromRouted(e, out var mods, out var vk) || Application.Current is not App app) return;
            // The formatted combo is saved first, so that apply (RebindHotkeys) reads the new
            // value. Unlike EndListen, only the FPS hotkey is unpaused directly here.
            OverlayPrefs.SaveString(app, key, OverlayHotkeyCombo.Format(mods, vk));
            _listen = null;
            apply();
            FpsSessionService.PauseHotkey(false);
            PaintBinds();
            e.Handled = true;
        }

        private void Skin_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current is not App app || sender is not Button b) return;
            // A button with no string tag saves "onyx". MarkSkin reads the skin back from
            // app.OverlaySkin rather than using the tag.
            OverlayPrefs.SaveString(app, "OverlaySkin", b.Tag as string ?? "onyx");
            MarkSkin(app.OverlaySkin);
            OverlayHudService.RefreshLook();
        }

        private void Shape_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current is not App app || sender is not Button b) return;
            // The "custom" shape is not saved here; it opens the paint window, and AfterPaint
            // refreshes the shape UI once painting finishes.
            if (b.Tag as string == "custom")
            {
                lanneren.Engine.Windows.XhPaintWindow.Open(app, AfterPaint);
                return;
            }
            // A missing tag saves "cross". The stored shape is read back and then drives the
            // button marks, the shape-specific UI, the HUD, the preview and the extra card's shape
            // event, in that order.
            OverlayPrefs.SaveString(app, "OverlayXhShape", b.Tag as string ?? "cross");
            MarkShape(app.OverlayXhShape);
            ApplyShapeUi(app.OverlayXhShape);
            OverlayHudService.RefreshLook();
            PaintPreview();
            OverlayXhExtraCard.RaiseShapeChanged();
        }

        private void OnXhExtraChanged()
        {
            // The change may be raised away from this view's thread, so the repaint is queued on
            // its DispatcherQueue. A null queue skips it.
            DispatcherQueue?.TryEnqueue(PaintPreview);
        }

        private void OnXhImported()
        {
            // After an import, Bind reloads the controls from prefs before the preview repaints,
            // both on the UI thread.
            DispatcherQueue?.TryEnqueue(() => { Bind(); PaintPreview(); });
        }

        /// <summary>
        /// Renders the real crosshair into a 200×200 bitmap and adds it to PreviewCanvas as an
        /// unscaled Image. Returns false after clearing all of PreviewCanvas's children if any step
        /// throws.
        /// </summary>
        private bool TryPaintRealPreview()
        {
            const int px = 200;
            try
            {
                // The preview always renders as if the game were 1080 pixels tall. The shared
                // XhGameHeight is restored in finally, even when rendering throws.
                var saved = OverlayLayeredSurface.XhGameHeight;
                OverlayLayeredSurface.XhGameHeight = 1080;
                System.Drawing.Bitmap bitmap;
                try
                {
                    bitmap = OverlayLayeredSurface.RenderCrosshairPreview(px, null);
                }
                finally
                {
                    OverlayLayeredSurface.XhGameHeight = saved;
                }
                using (bitmap)
                {
                    // Format32bppPArgb stores premultiplied pixels in B,G,R,A byte order, the
                    // layout that WriteableBitmap's pixel buffer uses.
                    var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, px, px),
                        System.Drawing.Imaging.ImageLockMode.ReadOnly,
                        System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                    // For 200 pixels at 4 bytes each, the stride is 800, so 800 × 200 = 160,000
                    // bytes, exactly the size of the 200×200 WriteableBitmap buffer.
                    var bytes = new byte[data.Stride * px];
                    System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                    bitmap.UnlockBits(data);

                    var wb = new WriteableBitmap(px, px);
                    using (var stream = wb.PixelBuffer.AsStream())
                        stream.Write(bytes, 0, bytes.Length);
                    // Invalidate is needed after writing the pixel buffer, or the Image keeps
                    // showing the old content.
                    wb.Invalidate();
                    PreviewCanvas.Children.Add(new Microsoft.UI.Xaml.Controls.Image
                    {
                        Source = wb,
                        Width = px,
                        Height = px,
                        Stretch = Microsoft.UI.Xaml.Media.Stretch.None,
                    });
                }
                return true;
            }
            catch (Exception)
            {
                PreviewCanvas.Children.Clear();
                return false;
            }
        }

        private void PaintEdit_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current is not App app) return;
            lanneren.Engine.Windows.XhPaintWindow.Open(app, AfterPaint);
        }

        private void PaintRes_Click(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            if (sender is not FrameworkElement fe) return;
            // Only the tag "64" selects a 64-cell paint grid. Any other or missing tag gives 32.
            var dim = fe.Tag as string == "64" ? 64 : 32;
            XhPaintWindow.UseGrid(app, dim);
            MarkPaintRes();
            PaintPreview();
            OverlayHudService.RefreshLook();
        }

        private void AfterPaint()
        {
            if (Application.Current is not App app) return;
            // _syncing is raised while measures are pushed into the controls, so their change
            // handlers return early instead of saving the same values back.
            _syncing = true;
            PushMeasures(app);
            PaintMeasureLabels(app);
            _syncing = false;
            // The paint window may have switched the shape to custom, so the shape marks and UI
            // are refreshed from the stored shape.
            MarkShape(app.OverlayXhShape);
            ApplyShapeUi(app.OverlayXhShape);
            PaintPreview();
            OverlayHudService.RefreshLook();
        }

        private void Shadow_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            // The shadow flag is saved before the repaint and the HUD refresh, which draw from the
            // stored prefs.
            OverlayPrefs.SaveBool(app, "OverlayXhShadow", ShadowSwitch.IsOn);
            PaintPreview();
            OverlayHudService.RefreshLook();
        }
    }
}
