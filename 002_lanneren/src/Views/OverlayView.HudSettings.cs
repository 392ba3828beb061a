/*
 * Handles the overlay settings page's HUD controls: position, margin, size, opacity, corner and
 * spacing sliders, metric toggles, the diagnostic group, crosshair presets, per-game module
 * profiles and switching between tab panes. Most handlers first check the shared _syncing flag and
 * return while it is set. This means code that pushes stored values into controls does not write
 * those values back, and the push methods raise the flag around their writes. Changes are saved
 * through App settings or the prefs classes, and then OverlayHudService.RefreshLook redraws the
 * HUD. When _profile is non-empty, module switches read and write that profile's list in
 * OverlayModuleIgnore instead of the global prefs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Views
{
    public sealed partial class OverlayView : UserControl
    {
        /// <summary>
        /// The button's Tag holds the anchor number as a string. A Tag that does not parse as an
        /// int is ignored, so nothing is saved. Otherwise the value is stored first, then the six
        /// position markers are repainted and the HUD is redrawn.
        /// </summary>
        private void Pos_Click(object sender, RoutedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            if (sender is not Button b) return;
            if (!int.TryParse(b.Tag as string, out int v)) return;
            OverlayPrefs.SaveInt(app, "OverlayHudAnchor", v);
            MarkPos(v);
            OverlayHudService.RefreshLook();
        }

        /// <summary>
        /// Slider values are truncated to int, so 12.7 is stored as 12, and the label shows the
        /// same truncated value.
        /// </summary>
        private void Pad_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            int v = (int)PadSlider.Value;
            OverlayPrefs.SaveInt(app, "OverlayHudPad", v);
            PadLabel.Text = LangExtension.Get("overlay_pos_pad", "Margin") + "  " + v;
            OverlayHudService.RefreshLook();
        }

        /// <summary>
        /// Unlike the margin label, the size label reads app.OverlayHudScale back after the save.
        /// It therefore shows the value as the App property returns it, not the raw slider
        /// position.
        /// </summary>
        private void HudSize_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            int v = (int)HudSizeSlider.Value;
            OverlayPrefs.SaveInt(app, "OverlayHudScale", v);
            HudSizeLabel.Text = LangExtension.Get("overlay_hud_size", "Size") + "  " + app.OverlayHudScale + "%";
            OverlayHudService.RefreshLook();
        }

        /// <summary>
        /// Follows the same save-then-read-back pattern as the size slider: the label text comes
        /// from app.OverlayHudOpacity after SaveInt.
        /// </summary>
        private void HudOpacity_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            OverlayPrefs.SaveInt(app, "OverlayHudOpacity", (int)HudOpacitySlider.Value);
            HudOpacityLabel.Text = LangExtension.Get("overlay_hud_opacity", "Opacity") + "  " + app.OverlayHudOpacity + "%";
            OverlayHudService.RefreshLook();
        }

        /// <summary>
        /// Tab buttons carry the section key in Tag. A sender without a string Tag does nothing.
        /// </summary>
        private void AppSetTab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag) ShowSetSection(tag);
        }

        /// <summary>
        /// "general" is the fallback: any tag other than "modules", "detect" or "exclude",
        /// including an unknown one, shows the general pane. After the call exactly one of the four
        /// panes is visible and exactly one tab is marked.
        /// </summary>
        private void ShowSetSection(string tag)
        {
            bool mod = tag == "modules", det = tag == "detect", exc = tag == "exclude";
            bool gen = !mod && !det && !exc;
            SetPaneGeneral.Visibility = gen ? Visibility.Visible : Visibility.Collapsed;
            SetPaneModules.Visibility = mod ? Visibility.Visible : Visibility.Collapsed;
            SetPaneDetect.Visibility = det ? Visibility.Visible : Visibility.Collapsed;
            SetPaneExclude.Visibility = exc ? Visibility.Visible : Visibility.Collapsed;
            MarkOverlayTab(AppSetGeneral, gen);
            MarkOverlayTab(AppSetModules, mod);
            MarkOverlayTab(AppSetDetect, det);
            MarkOverlayTab(AppSetExclude, exc);
        }

        private void XhTab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag) ShowXhSection(tag);
        }

        /// <summary>
        /// Works like the settings tabs, but for the crosshair pages. "saved" is the fallback for
        /// any tag that does not match edit, codes, fit or stream.
        /// </summary>
        private void ShowXhSection(string tag)
        {
            bool edit = tag == "edit", codes = tag == "codes", fit = tag == "fit", stream = tag == "stream";
            bool saved = !edit && !codes && !fit && !stream;
            XhPaneSaved.Visibility = saved ? Visibility.Visible : Visibility.Collapsed;
            XhPaneEdit.Visibility = edit ? Visibility.Visible : Visibility.Collapsed;
            XhPaneCodes.Visibility = codes ? Visibility.Visible : Visibility.Collapsed;
            XhPaneFit.Visibility = fit ? Visibility.Visible : Visibility.Collapsed;
            XhPaneStream.Visibility = stream ? Visibility.Visible : Visibility.Collapsed;
            MarkOverlayTab(XhTabSaved, saved);
            MarkOverlayTab(XhTabEdit, edit);
            MarkOverlayTab(XhTabCodes, codes);
            MarkOverlayTab(XhTabFit, fit);
            MarkOverlayTab(XhTabStream, stream);
        }

        private void AppPerfTab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag) ShowPerfSection(tag);
        }

        /// <summary>
        /// There are only two panes here: "look" shows the look pane and any other tag shows the
        /// general one. The panes are null-checked, so a missing pane is skipped while the tab
        /// buttons are still marked.
        /// </summary>
        private void ShowPerfSection(string tag)
        {
            bool look = tag == "look";
            if (PerfPaneGeneral != null) PerfPaneGeneral.Visibility = look ? Visibility.Collapsed : Visibility.Visible;
            if (PerfPaneLook != null) PerfPaneLook.Visibility = look ? Visibility.Visible : Visibility.Collapsed;
            MarkOverlayTab(AppPerfGeneral, !look);
            MarkOverlayTab(AppPerfLook, look);
        }

        /// <summary>
        /// The default entry's text is localized, so every comparison against it uses this same
        /// lookup. A name that matches the label in any letter case is treated as the default.
        /// </summary>
        private static string ProfileDefaultLabel() => LangExtension.Get("overlay_profile_default", "Default");

        /// <summary>
        /// The list is rebuilt each time the dropdown opens, so it reflects the profiles
        /// OverlayModuleIgnore holds at that moment.
        /// </summary>
        private void ProfileList_Opened(object sender, object e) => FillProfileList();

        /// <summary>
        /// Returns while FillProfileList is repopulating the list (_profileFill), because clearing
        /// and adding items raises selection changes. Picking the default label, in any letter
        /// case, sets _profile to empty, which means the global module settings.
        /// </summary>
        private void ProfileList_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_profileFill || ProfileList?.SelectedItem is not string picked) return;
            _profile = string.Equals(picked, ProfileDefaultLabel(), StringComparison.OrdinalIgnoreCase) ? "" : picked;
            if (ProfileClearBtn != null) ProfileClearBtn.Visibility = _profile.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            OnModulesChanged();
        }

        /// <summary>
        /// The typed name goes through FpsDetectList.Normalize. An empty result, or one equal to
        /// the default label ignoring case, is rejected. Otherwise the name becomes the active
        /// profile and is remembered, the list is rebuilt, and the module switches are re-read for
        /// that profile.
        /// </summary>
        private void ProfileAdd_Click(object sender, RoutedEventArgs e)
        {
            string name = FpsDetectList.Normalize(ProfileNameBox?.Text);
            if (name.Length == 0 || string.Equals(name, ProfileDefaultLabel(), StringComparison.OrdinalIgnoreCase)) return;
            _profile = name;
            if (ProfileNameBox != null) ProfileNameBox.Text = "";
            OverlayModuleIgnore.Remember(name);
            FillProfileList();
            OnModulesChanged();
        }

        /// <summary>
        /// Does nothing when the global view is active. The id is copied before _profile is emptied
        /// so the right profile's list gets cleared, and the view then returns to the global
        /// settings.
        /// </summary>
        private void ProfileClear_Click(object sender, RoutedEventArgs e)
        {
            if (_profile.Length == 0) return;
            string id = _profile;
            _profile = "";
            OverlayModuleIgnore.Clear(id);
            FillProfileList();
            OnModulesChanged();
        }

        // jedno miejsce: stan modułu widoczny w widoku aktywnej gry
        private bool ShownMod(string id, bool globalOn)
            => _profile.Length <= 0 ? globalOn : OverlayModuleIgnore.OnFor(_profile, id, globalOn);

        /// <summary>
        /// Writes a module's switch state. With an active profile, SetListed records it for that
        /// profile alongside the global value and leaves the global prefs untouched. With no
        /// profile, the caller's setGlobal action saves it globally.
        /// </summary>
        private void CommitMod(string id, bool on, bool globalOn, Action setGlobal)
        {
            if (_profile.Length > 0) OverlayModuleIgnore.SetListed(_profile, id, on, globalOn);
            else setGlobal();
        }

        /// <summary>
        /// Builds the list in this order: the default label first, then the stored profiles with
        /// any entry matching the default label dropped, then the active profile if the stored list
        /// lacks it. Example with label "Default": stored {"cs2","default"} and _profile "Apex"
        /// give [Default, cs2, Apex].
        /// </summary>
        private void FillProfileList()
        {
            if (ProfileList == null) return;
            string def = ProfileDefaultLabel();
            var items = new List<string> { def };
            foreach (string n in OverlayModuleIgnore.Profiles())
                if (!string.Equals(n, def, StringComparison.OrdinalIgnoreCase)) items.Add(n);
            if (_profile.Length > 0 && !items.Exists(n => string.Equals(n, _profile, StringComparison.OrdinalIgnoreCase)))
                items.Add(_profile);
            // _profileFill keeps ProfileList_Changed from reacting to the clear, the adds and the
            // selection below.
            _profileFill = true;
            ProfileList.Items.Clear();
            foreach (string n in items) ProfileList.Items.Add(n);
            string pick = _profile.Length == 0 ? def : _profile;
            // The match is case-insensitive. When nothing matches, the default label is selected.
            ProfileList.SelectedItem = items.Find(n => string.Equals(n, pick, StringComparison.OrdinalIgnoreCase)) ?? def;
            // If no string ended up selected, the active profile falls back to global so that
            // _profile agrees with the list.
            if (_profile.Length > 0 && ProfileList.SelectedItem is not string) _profile = "";
            _profileFill = false;
            // The clear button shows only while a profile is active, since ProfileClear_Click
            // ignores the global view.
            if (ProfileClearBtn != null) ProfileClearBtn.Visibility = _profile.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Corner radius goes straight to OverlayLookPrefs without needing the App instance, unlike
        /// the size and opacity sliders.
        /// </summary>
        private void HudRadius_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing) return;
            int v = (int)HudRadiusSlider.Value;
            OverlayLookPrefs.Radius = v;
            HudRadiusLabel.Text = LangExtension.Get("overlay_hud_radius", "Corner") + "  " + v;
            OverlayHudService.RefreshLook();
        }

        private void HudGap_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing) return;
            int v = (int)HudGapSlider.Value;
            OverlayLookPrefs.Gap = v;
            HudGapLabel.Text = LangExtension.Get("overlay_hud_gap", "Spacing") + "  " + v;
            OverlayHudService.RefreshLook();
        }

        /// <summary>
        /// Uses the same save-and-read-back pattern as the opacity slider, for the opacity used on
        /// hover.
        /// </summary>
        private void HudHoverOpacity_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            OverlayPrefs.SaveInt(app, "OverlayHudHoverOpacity", (int)HudHoverOpacitySlider.Value);
            HudHoverOpacityLabel.Text = LangExtension.Get("overlay_hud_hover_opacity", "Opacity on hover") + "  " + app.OverlayHudHoverOpacity + "%";
            OverlayHudService.RefreshLook();
        }

        /// <summary>
        /// Maps anchor numbers to markers: 0 PosTl, 4 PosTc, 1 PosTr, 2 PosBl, 5 PosBc, 3 PosBr.
        /// Any other value leaves all six unhighlighted.
        /// </summary>
        private void MarkPos(int anchor)
        {
            HighlightShape(PosTl, anchor == 0);
            HighlightShape(PosTc, anchor == 4);
            HighlightShape(PosTr, anchor == 1);
            HighlightShape(PosBl, anchor == 2);
            HighlightShape(PosBc, anchor == 5);
            HighlightShape(PosBr, anchor == 3);
        }

        /// <summary>
        /// Each metric toggle saves its switch through app.SettingUse under its own key and then
        /// redraws. The _syncing guard stops OnHudMeasureUi's writes from being saved again.
        /// </summary>
        private void Cpu_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            app.SettingUse("OverlayShowCpu", CpuSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void Ram_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            app.SettingUse("OverlayShowRam", RamSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void Clocks_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            app.SettingUse("OverlayShowClocks", ClocksSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void Hz_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            app.SettingUse("OverlayShowHz", HzSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void FrameGraph_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            app.SettingUse("OverlayShowFrameGraph", FrameGraphSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        /// <summary>
        /// A null name is passed as empty. After saving, the name box is cleared, the preset list
        /// is rebuilt and hotkeys are rebound so the changed preset set takes effect.
        /// </summary>
        private void PresetSave_Click(object sender, RoutedEventArgs e)
        {
            if (Microsoft.UI.Xaml.Application.Current is not App a) return;
            OverlayXhPresetStore.SaveCurrent(a, PresetNameBox.Text ?? "");
            PresetNameBox.Text = "";
            FillPresets();
            OverlayHudService.RebindHotkeys();
        }

        /// <summary>
        /// Each preset row gets apply, delete and overwrite callbacks bound to its id.
        /// </summary>
        private void FillPresets() => XhPresetUi.Fill(PresetHost,
            id => ApplyPreset(id),
            id => DeletePreset(id),
            id => OverwritePreset(id),
            true);

        /// <summary>
        /// Nothing is repainted when TryApply reports failure.
        /// </summary>
        private void ApplyPreset(string id)
        {
            if (Microsoft.UI.Xaml.Application.Current is not App app || !OverlayXhPresetStore.TryApply(app, id)) return;
            ShowAppliedPreset(app);
        }

        /// <summary>
        /// _syncing stays set while the crosshair controls are loaded from App, so their change
        /// handlers do not save the values back one by one. It is cleared before the preview and
        /// the HUD are redrawn from the new settings.
        /// </summary>
        private void ShowAppliedPreset(App app)
        {
            _syncing = true;
            PushMeasures(app);
            GapSlider.Value = app.OverlayXhGap;
            ThickSlider.Value = app.OverlayXhThick;
            OpacSlider.Value = app.OverlayXhOpacity;
            RotSlider.Value = app.OverlayXhRot;
            OutlineThickSlider.Value = app.OverlayXhOutlineThick;
            OutlineOpacSlider.Value = app.OverlayXhOutlineOpac;
            DotSwitch.IsOn = app.OverlayXhDot;
            DotSizeSlider.Value = app.OverlayXhDotSize;
            BindShadowUi(app);
            RoundLinesSwitch.IsOn = app.OverlayXhRoundLines;
            RoundDotSwitch.IsOn = app.OverlayXhRoundDot;
            RoundPctSlider.Value = app.OverlayXhRoundPct;
            PngPathText.Text = app.OverlayXhPng ?? "";
            MarkShape(app.OverlayXhShape);
            ApplyShapeUi(app.OverlayXhShape);
            MarkOutline(app.OverlayXhOutlineMode);
            PaintMeasureLabels(app);
            _syncing = false;
            PaintPreview();
            OverlayHudService.RefreshLook();
        }

        /// <summary>
        /// The list is rebuilt only when Overwrite succeeds.
        /// </summary>
        private void OverwritePreset(string id)
        {
            if (Microsoft.UI.Xaml.Application.Current is not App a || !OverlayXhPresetStore.Overwrite(a, id)) return;
            FillPresets();
        }

        /// <summary>
        /// Hotkeys are rebound after a delete, the same as on the save path.
        /// </summary>
        private void DeletePreset(string id)
        {
            OverlayXhPresetStore.Delete(id);
            FillPresets();
            OverlayHudService.RebindHotkeys();
        }

        private void Gpu_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            app.SettingUse("OverlayShowGpu", GpuSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void Temp_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            app.SettingUse("OverlayShowTemp", TempSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void Session_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            app.SettingUse("OverlayShowSession", SessionSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void Chart_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            app.SettingUse("OverlayShowChart", ChartSwitch.IsOn);
            if (!ChartSwitch.IsOn) OverlayChartHistory.Clear(); // wykres nie zostanie – historia nie puchnie
            OverlayHudService.RefreshLook();
        }

        /// <summary>
        /// After saving, the group switch is repainted because its state depends on this setting.
        /// </summary>
        private void Limit_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            app.SettingUse("OverlayShowBottleneck", LimitSwitch.IsOn);
            PaintDiagGroup(app);
            OverlayHudService.RefreshLook();
        }

        /// <summary>
        /// Turns the bottleneck display and all four watch settings on or off together. The
        /// individual switches are then set under _syncing, so their own handlers neither save
        /// again nor repaint the group. The earlier flag value is restored afterwards.
        /// </summary>
        private void DiagGroup_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            bool on = DiagGroupSwitch.IsOn;
            app.SettingUse("OverlayShowBottleneck", on);
            app.SettingUse("FpsWatchCore", on);
            app.SettingUse("FpsWatchClock", on);
            app.SettingUse("FpsWatchVram", on);
            app.SettingUse("FpsWatchGpuTemp", on);
            bool syncing = _syncing;
            _syncing = true;
            LimitSwitch.IsOn = on;
            WatchCoreSwitch.IsOn = on;
            WatchClockSwitch.IsOn = on;
            WatchVramSwitch.IsOn = on;
            WatchGpuTempSwitch.IsOn = on;
            _syncing = syncing;
            OverlayHudService.RefreshLook();
        }

        /// <summary>
        /// The group switch shows on only when all five settings are on. For example, bottleneck,
        /// core, clock and GPU temperature on with VRAM off gives off. The switch is left alone
        /// when it already matches; when it does change, it is set under _syncing so
        /// DiagGroup_Toggled does not fire its bulk write.
        /// </summary>
        private void PaintDiagGroup(App app)
        {
            bool on = app.OverlayShowBottleneck && app.FpsWatchCore
                && app.FpsWatchClock && app.FpsWatchVram && app.FpsWatchGpuTemp;
            if (DiagGroupSwitch.IsOn == on) return;
            bool syncing = _syncing;
            _syncing = true;
            DiagGroupSwitch.IsOn = on;
            _syncing = syncing;
        }

        /// <summary>
        /// Event handler that copies the stored HUD metric settings into the switches under
        /// _syncing. The try/finally restores the prior flag value even if a control write throws.
        /// </summary>
        private void OnHudMeasureUi(object sender, EventArgs e)
        {
            if (Microsoft.UI.Xaml.Application.Current is not App app) return;
            bool syncing = _syncing;
            _syncing = true;
            try
            {
                FpsSwitch.IsOn = app.OverlayShowFps;
                bool fps = app.OverlayShowFps;
                SyncLows(fps);
                // Rows tied to FPS hide when FPS is off. MsSecRow needs both FPS and
                // OverlayShowMs, so FPS on with ms off hides it.
                AvgSecRow.Visibility = fps ? Visibility.Visible : Visibility.Collapsed;
                MsShowRow.Visibility = fps ? Visibility.Visible : Visibility.Collapsed;
                MsSecRow.Visibility = fps && app.OverlayShowMs ? Visibility.Visible : Visibility.Collapsed;
                CpuSwitch.IsOn = app.OverlayShowCpu;
                RamSwitch.IsOn = app.OverlayShowRam;
                GpuSwitch.IsOn = app.OverlayShowGpu;
                ClocksSwitch.IsOn = app.OverlayShowClocks;
                HzSwitch.IsOn = app.OverlayShowHz;
                FrameGraphSwitch.IsOn = app.OverlayShowFrameGraph;
                TempSwitch.IsOn = app.OverlayShowTemp;
                LimitSwitch.IsOn = app.OverlayShowBottleneck;
                WatchCoreSwitch.IsOn = app.FpsWatchCore;
                WatchClockSwitch.IsOn = app.FpsWatchClock;
                WatchVramSwitch.IsOn = app.FpsWatchVram;
                WatchGpuTempSwitch.IsOn = app.FpsWatchGpuTemp;
                OverlayGpuTempSwitch.IsOn = app.OverlayShowGpuTemp;
                // Uses the same all-five rule as PaintDiagGroup.
                DiagGroupSwitch.IsOn = app.OverlayShowBottleneck && app.FpsWatchCore
                    && app.FpsWatchClock && app.FpsWatchVram && app.FpsWatchGpuTemp;
            }
            finally { _syncing = syncing; }
        }

        /// <summary>
        /// Each watch toggle saves its key and then repaints the group switch. That switch flips on
        /// when this was the last watch to turn on, or off when it was the first to turn off.
        /// </summary>
        private void WatchCore_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            app.SettingUse("FpsWatchCore", WatchCoreSwitch.IsOn);
            PaintDiagGroup(app);
            OverlayHudService.RefreshLook();
        }

        private void WatchClock_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            app.SettingUse("FpsWatchClock", WatchClockSwitch.IsOn);
            PaintDiagGroup(app);
            OverlayHudService.RefreshLook();
        }

        private void WatchVram_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            app.SettingUse("FpsWatchVram", WatchVramSwitch.IsOn);
            PaintDiagGroup(app);
            OverlayHudService.RefreshLook();
        }

        private void WatchGpuTemp_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            app.SettingUse("FpsWatchGpuTemp", WatchGpuTempSwitch.IsOn);
            PaintDiagGroup(app);
            OverlayHudService.RefreshLook();
        }

        private void OverlayGpuTemp_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            app.SettingUse("OverlayShowGpuTemp", OverlayGpuTempSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        /// <summary>
        /// The wording is picked by checking whether the localized About_3 string starts with
        /// "Aktualna"; otherwise the English text is used. Accessibility names are copied from the
        /// titles, so screen readers announce the same text that is shown.
        /// </summary>
        private void PaintGpuTempCopy()
        {
            bool pl = LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal);
            TempShowTitle.Text = pl ? "Temperatura CPU" : "CPU temperature";
            TempShowHint.Text = pl ? "Temperatura procesora na nakładce." : "Processor temperature on the overlay.";
            AutomationProperties.SetName(TempSwitch, TempShowTitle.Text);
            OverlayGpuTempTitle.Text = pl ? "Temperatura GPU" : "GPU temperature";
            OverlayGpuTempHint.Text = pl ? "Temperatura głównej karty na nakładce." : "Main card temperature on the overlay.";
            AutomationProperties.SetName(OverlayGpuTempSwitch, OverlayGpuTempTitle.Text);
            WatchGpuTempHint.Text = pl
                ? "Do wyniku limitu temperatura karty wpada dopiero od 80°C."
                : "The limiter result gets the card temperature only from 80°C.";
        }

        /// <summary>
        /// The button's Tag names the colour target and defaults to "fill". The callback repaints
        /// the preview after a pick.
        /// </summary>
        private void CustomColor_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            OverlayColorPick.Show(fe, fe.Tag as string ?? "fill", () => PaintPreview());
        }

        private void Crosshair_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            if (_profile.Length > 0)
            {
                // per-tytuł: globalne widzi tylko gra bez profilu
                OverlayModuleIgnore.SetListed(_profile, "xh", CrosshairSwitch.IsOn, app.OverlayCrosshair);
                return;
            }
            // With no profile, the global setting is saved and the HUD's enabled state, look,
            // preview and module tabs are all refreshed. The profile branch above skips every one
            // of these.
            app.SettingUse("OverlayCrosshair", CrosshairSwitch.IsOn);
            OverlayHudService.ApplyEnabled();
            OverlayHudService.RefreshLook();
            PaintPreview();
            ApplyModuleTabs();
        }

        /// <summary>
        /// When not on the UI thread, the method re-posts itself to the DispatcherQueue and
        /// returns. It also returns while _syncing is already set, so a call made during another
        /// sync is dropped. Otherwise each module switch is set, under _syncing, to the state
        /// ShownMod gives for the active profile, or the global state when there is none.
        /// </summary>
        private void OnModulesChanged()
        {
            if (!DispatcherQueue.HasThreadAccess) { DispatcherQueue.TryEnqueue(OnModulesChanged); return; }
            if (_syncing || Microsoft.UI.Xaml.Application.Current is not App app) return;
            _syncing = true;
            try
            {
                ModOcSwitch.IsOn = ShownMod("oc", OverlayModulePrefs.Oc);
                ModSeekSwitch.IsOn = ShownMod("seek", OverlayModulePrefs.Seek);
                ModMixerSwitch.IsOn = ShownMod("mixer", OverlayModulePrefs.Mixer);
                ModMusicSwitch.IsOn = ShownMod("music", OverlayMusicPrefs.Enabled);
                ModInputSwitch.IsOn = ShownMod("input", OverlayInputPrefs.Enabled);
                ModPadSwitch.IsOn = ShownMod("pad", OverlayPadPrefs.Enabled);
                ModThermalSwitch.IsOn = ShownMod("thermal", OverlayThermalPrefs.Enabled);
                ModFriendsSwitch.IsOn = ShownMod("friends", OverlayFriendsPrefs.Enabled);
                ModPinsSwitch.IsOn = ShownMod("pins", OverlayPinPrefs.Enabled);
                ModSensSwitch.IsOn = ShownMod("sens", OverlayModulePrefs.Sens);
                ModWebSwitch.IsOn = ShownMod("web", OverlayModulePrefs.Web);
                ModManualProSwitch.IsOn = ShownMod("mpro", OverlayManualProPrefs.Enabled);
                ModProStatusSwitch.IsOn = ShownMod("prostatus", OverlayProStatusPrefs.Enabled);
                // The browser switch is null-checked and shows the global value only, ignoring the
                // active profile.
                if (ModBrowserSwitch != null) ModBrowserSwitch.IsOn = OverlayBrowserPrefs.Enabled;
                CrosshairSwitch.IsOn = ShownMod("xh", app.OverlayCrosshair);
            }
            finally { _syncing = false; }
            // Module tabs are updated after the flag is cleared, outside the try block.
            ApplyModuleTabs();
        }
    }
}
