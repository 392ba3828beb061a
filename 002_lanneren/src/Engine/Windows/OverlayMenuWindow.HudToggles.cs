/*
 * Handles the HUD part of the overlay menu. Each switch or slider handler writes one value into
 * the app settings (through SettingUse or OverlayPrefs), the style record (OverlayHudStyle) or the
 * window prefs (OverlayWindowPrefs), then asks OverlayHudService to reapply. The shared _syncing
 * flag ties it together: code that sets controls itself (OnHudMeasureUi, SyncLows,
 * ShowAppliedPreset, PaintDiagGroup, DiagGroup_Toggled) raises the flag first, so the Toggled and
 * ValueChanged events it triggers return early instead of writing the values back. The limiter
 * group switch is derived from five setting keys rather than stored on its own. Crosshair presets
 * go through OverlayXhPresetStore, and the start list window is opened with the mouse handed to
 * it.
 */
using System;
using System.Linq;
using Windows.Graphics;
using Microsoft.UI.Windowing;
using System.Runtime.InteropServices;
using lanneren.Services;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Animation;

namespace lanneren.Engine.Windows
{
    public sealed partial class OverlayMenuWindow
    {
        // Take the mouse now and once more from the queue, unless the
        // start list has opened in the meantime.
        private void ClaimSeekPointer()
        {
            // The immediate grab skips the _suspendWindow check, but the queued retry checks it,
            // so a list opened before the queue runs keeps the pointer. A TakePointer failure is
            // swallowed and the step simply does nothing.
            if (_gone || ProSeekRunner.IsRunning) return;
            try { WindowDwmHelper.TakePointer(this); } catch { }
            DispatcherQueue.TryEnqueue(() =>
            {
                if (_gone || ProSeekRunner.IsRunning || _suspendWindow != null) return;
                try { WindowDwmHelper.TakePointer(this); } catch { }
            });
        }

        // After clicking Add/Remove the start list pops up and gets
        // the cursor for easier choice.
        private void OpenSuspendList()
        {
            if (_gone || ProSeekRunner.IsRunning) return;
            // _suspendWindow is the only record of an open list, so a second click brings the
            // existing window forward and re-grabs the pointer rather than creating another.
            if (_suspendWindow != null)
            {
                try { _suspendWindow.Activate(); WindowDwmHelper.TakePointer(_suspendWindow); } catch { }
                return;
            }
            _suspendWindow = new SeekSuspendWindow();
            // The field is cleared first so the next OpenSuspendList builds a fresh window and the
            // queued check in ClaimSeekPointer no longer sees a list; _seekFocusHanded is set
            // before the pointer is claimed.
            _suspendWindow.Closed += (_, _) =>
            {
                _suspendWindow = null;
                // The list may have been edited - push it into the
                // runner right away, not on the next run.
                ProSeekRunner.SettleSuspend();
                // The list closed, so the mouse goes straight back to the menu.
                _seekFocusHanded = true;
                ClaimSeekPointer();
            };
            // The pointer is taken right after activation and once more from the queue; the queued
            // try is skipped if the list has already closed.
            _suspendWindow.Activate();
            try { WindowDwmHelper.TakePointer(_suspendWindow); } catch { }
            DispatcherQueue.TryEnqueue(() =>
            {
                if (_suspendWindow == null) return;
                try { WindowDwmHelper.TakePointer(_suspendWindow); } catch { }
            });
        }

        /// <summary>
        /// Fills the out values from AppWindow even when it returns false; the result is false
        /// unless both sides exceed 40, so a 300 x 40 frame gives false while 41 x 41 gives true.
        /// </summary>
        internal bool TryFrame(out int x, out int y, out int w, out int h)
        {
            var p = AppWindow.Position;
            var s = AppWindow.Size;
            x = p.X; y = p.Y; w = s.Width; h = s.Height;
            return w > 40 && h > 40;
        }

        private void MenuFocus_Toggled(object sender, RoutedEventArgs e)
        {
            // The pattern most toggles here follow: skip while _syncing is set or no App instance
            // exists, store the switch state under its setting key, then reapply the HUD.
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("OverlayMenuFocus", MenuFocusSwitch.IsOn);
            OverlayHudService.ApplyMenuFocus();
        }

        private void BaseHints_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("OverlayShowBaseHints", BaseHintsSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void KeyHints_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("OverlayShowKeyHints", KeyHintsSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void WindowBlur_Toggled(object sender, RoutedEventArgs e)
        {
            // Blur and dock centre live in OverlayWindowPrefs rather than the App settings, so
            // these two handlers need no App instance.
            if (_syncing) return;
            OverlayWindowPrefs.Blur = WindowBlurSwitch.IsOn;
            OverlayHudService.ApplyPaneBackdrop();
        }

        private void DockCenter_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            OverlayWindowPrefs.DockCenter = DockCenterSwitch.IsOn;
            OverlayHudService.ApplyDockLayout();
        }

        private void Measure_Toggled(object sender, RoutedEventArgs e)
        {
            // Only stores the flag; nothing on the HUD is refreshed here.
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("FpsSessionMeasure", MeasureSwitch.IsOn);
        }

        private void AutoFps_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("FpsAutoPro", AutoFpsSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void AlwaysOn_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("OverlayAlwaysOn", AlwaysOnSwitch.IsOn);
            OverlayHudService.ApplyEnabled();
        }

        private void ShowFps_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("OverlayShowFps", ShowFpsSwitch.IsOn);
            // The lows switches and row are synced first, then the average and frame time rows
            // follow the FPS switch; the ms window row needs both switches on, so FPS on with ms
            // off collapses it.
            SyncLows(ShowFpsSwitch.IsOn);
            AvgSecRow.Visibility = ShowFpsSwitch.IsOn ? Visibility.Visible : Visibility.Collapsed;
            MsShowRow.Visibility = ShowFpsSwitch.IsOn ? Visibility.Visible : Visibility.Collapsed;
            MsSecRow.Visibility = ShowFpsSwitch.IsOn && ShowMsSwitch.IsOn
                ? Visibility.Visible : Visibility.Collapsed;
            OverlayHudService.RefreshLook();
        }

        private void SyncLows(bool fpsOn)
        {
            // The lows switches are driven from the style record, not the App settings.
            var look = OverlayHudStyle.Current;
            var prev = _syncing;
            // The earlier flag value is restored rather than cleared, so a caller that already
            // holds _syncing (such as OnHudMeasureUi) keeps it after this returns, and finally
            // restores it even if a set throws.
            _syncing = true;
            try
            {
                ShowLowSwitch.IsOn = look.ShowLow;
                ShowLow01Switch.IsOn = look.ShowLow01;
            }
            finally { _syncing = prev; }
            // The window row stays visible when any lows source is on: FPS off but ShowLow01 on
            // still shows it.
            LowSecRow.Visibility = fpsOn || look.ShowLow || look.ShowLow01
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowLow_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            // One handler serves both lows switches, so it reads both and writes them together
            // into the style record via a with-copy.
            var low = ShowLowSwitch.IsOn;
            var low01 = ShowLow01Switch.IsOn;
            OverlayHudStyle.Set(look => look with { ShowLow = low, ShowLow01 = low01 });
            // Re-reading the style after the write keeps the switches and row in step with what
            // was actually stored.
            SyncLows(ShowFpsSwitch.IsOn);
        }

        private void LowSec_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            // The slider holds an index, truncated to int, which LowSecFromIndex maps to seconds;
            // the seconds value is what gets saved and labelled.
            int idx = (int)LowSecSlider.Value;
            int sec = OverlayPrefs.LowSecFromIndex(idx);
            OverlayPrefs.SaveInt(app, "OverlayLowSec", sec);
            LowSecLabel.Text = OverlayPrefs.FormatLowWindow(sec);
            OverlayHudService.RefreshLook();
        }

        private void ShowCpu_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("OverlayShowCpu", ShowCpuSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void ShowRam_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("OverlayShowRam", ShowRamSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void ShowClocks_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("OverlayShowClocks", ShowClocksSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void ShowHz_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("OverlayShowHz", ShowHzSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void ShowFrameGraph_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("OverlayShowFrameGraph", ShowFrameGraphSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void PresetSave_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current is not App app) return;
            // A null name box is passed as an empty string.
            OverlayXhPresetStore.SaveCurrent(app, PresetNameBox.Text ?? "");
            // Leave PresetNameBox blank so the next Save auto-fills "Preset N" instead of reusing this name.
            PresetNameBox.Text = "";
            // The row is rebuilt and hotkeys rebound because the saved set has changed.
            FillPresets();
            OverlayHudService.RebindHotkeys();
        }

        // Rebuild the saved row from the central store, wired the same
        // way every time, so the initial fill and a fresh save can't drift apart.
        private void FillPresets() => Views.XhPresetUi.Fill(
            PresetHost, ApplyPreset, DeletePreset, OverwritePreset, false);

        // Applying a slot pushes its measures too, so every field and the label line below
        // have to follow right away rather than waiting for the next open.
        private void ApplyPreset(string id)
        {
            if (Application.Current is not App app) return;
            // A failed apply leaves every control as it was.
            if (!OverlayXhPresetStore.TryApply(app, id)) return;
            ShowAppliedPreset(app);
        }

        private void ShowAppliedPreset(App app)
        {
            // The flag is held across all the assignments so no slider or switch handler fires and
            // writes its value back; the HUD is refreshed once, after the flag is cleared.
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
            OverlayHudService.RefreshLook();
        }

        // Overwrites this slot silently, without
        // first switching the current crosshair to it.
        private void OverwritePreset(string id)
        {
            if (Application.Current is not App app) return;
            // The row is rebuilt only when the store reports success; hotkeys are not rebound
            // here.
            if (OverlayXhPresetStore.Overwrite(app, id)) FillPresets();
        }

        private void DeletePreset(string id)
        {
            // Deleting needs no App instance; the row and hotkeys follow the smaller set.
            OverlayXhPresetStore.Delete(id);
            FillPresets();
            OverlayHudService.RebindHotkeys();
        }

        private void ShowGpu_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("OverlayShowGpu", ShowGpuSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void ShowTemp_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("OverlayShowTemp", ShowTempSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void ShowSession_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("OverlayShowSession", ShowSessionSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void ShowChart_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("OverlayShowChart", ShowChartSwitch.IsOn);
            // Turning the chart off empties its history, so turning it back on starts from
            // nothing.
            if (!ShowChartSwitch.IsOn) OverlayChartHistory.Clear();
            OverlayHudService.RefreshLook();
        }

        private void ShowLimit_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("OverlayShowBottleneck", ShowLimitSwitch.IsOn);
            // This switch is one of the five group keys, so the group switch and button are
            // recomputed.
            PaintDiagGroup(app);
            OverlayHudService.RefreshLook();
        }

        // The whole limiter group in one switch, staying on the same
        // setting keys the rows use - the group reads as on only when
        // every key reads on, so no parallel flag can drift.
        private void DiagGroup_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            var on = DiagGroupSwitch.IsOn;
            // The button is repainted first, then all five keys are written before the child
            // switches are moved.
            PaintDiagButton();
            app.SettingUse("OverlayShowBottleneck", on);
            app.SettingUse("FpsWatchCore", on);
            app.SettingUse("FpsWatchClock", on);
            app.SettingUse("FpsWatchVram", on);
            app.SettingUse("FpsWatchGpuTemp", on);
            var prev = _syncing;
            // The child switches are set under _syncing so their own handlers neither write the
            // keys again nor run PaintDiagGroup mid-update.
            _syncing = true;
            ShowLimitSwitch.IsOn = on;
            WatchCoreSwitch.IsOn = on;
            WatchClockSwitch.IsOn = on;
            WatchVramSwitch.IsOn = on;
            WatchGpuTempSwitch.IsOn = on;
            _syncing = prev;
            OverlayHudService.RefreshLook();
        }

        // The limiter button flips the group switch, which carries
        // the change to every child.
        private void DiagGroupBtn_Click(object sender, RoutedEventArgs e)
        {
            // Setting IsOn raises Toggled, so DiagGroup_Toggled does the writes unless _syncing is
            // set.
            DiagGroupSwitch.IsOn = !DiagGroupSwitch.IsOn;
            PaintDiagButton();
        }

        // The button shows the state it would switch to.
        private void PaintDiagButton() =>
            DiagGroupBtn.Content = LangExtension.Get(
                DiagGroupSwitch.IsOn ? "opt_group_off" : "opt_group_on", null);

        // One action per card: "1" turns every measure on, anything else turns them off.
        private void HudAll_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.Tag is not string tag
                || Application.Current is not App app) return;
            // Any tag other than "1" turns the fourteen keys off.
            var on = tag == "1";
            foreach (var k in new[] { "OverlayShowFps", "OverlayShowAvg", "OverlayShowMs", "OverlayShowCpu",
                "OverlayShowRam", "OverlayShowGpu", "OverlayShowClocks", "OverlayShowHz", "OverlayShowFrameGraph",
                "OverlayShowTemp", "OverlayShowGpuTemp", "OverlayShowSession", "OverlayShowChart", "OverlayShowBottleneck" })
                app.SettingUse(k, on);
            // Reuses the settings-changed handler to pull the new values into the switches it
            // covers.
            OnHudMeasureUi(null, EventArgs.Empty);
            var prev = _syncing;
            _syncing = true;
            // Average, ms, session and chart are not covered by OnHudMeasureUi, so they are set
            // here under _syncing.
            ShowAvgSwitch.IsOn = app.OverlayShowAvg;
            ShowMsSwitch.IsOn = app.OverlayShowMs;
            ShowSessionSwitch.IsOn = app.OverlayShowSession;
            ShowChartSwitch.IsOn = app.OverlayShowChart;
            _syncing = prev;
            // Only the bottleneck key was written above, so the group reads on only if the four
            // watch keys were already on: "1" with FpsWatchVram off leaves the group off.
            PaintDiagGroup(app);
            // Let the other surfaces follow the same change.
            app.NotifyHudMeasureUiChanged();
            OverlayHudService.RefreshLook();
        }

        // The button lights only when every child of the group is lit,
        // so a lone child switch never claims the whole group.
        private void PaintDiagGroup(App app)
        {
            // Painted first so the button is current even when the switch needs no change.
            PaintDiagButton();
            var all = app.OverlayShowBottleneck && app.FpsWatchCore && app.FpsWatchClock
                && app.FpsWatchVram && app.FpsWatchGpuTemp;
            // Nothing to do when the switch already matches the five keys.
            if (DiagGroupSwitch.IsOn == all) return;
            var prev = _syncing;
            // Without the flag, turning one child off would flip the group off, and
            // DiagGroup_Toggled would then turn every other child off too.
            _syncing = true;
            DiagGroupSwitch.IsOn = all;
            _syncing = prev;
            PaintDiagButton();
        }

        private void OnHudMeasureUi(object? sender, EventArgs e)
        {
            // Acts as an event handler, so it also runs after other surfaces change the same
            // settings; nothing happens once the window is gone.
            if (_gone || Application.Current is not App app) return;
            var prev = _syncing;
            _syncing = true;
            try
            {
                MeasureSwitch.IsOn = app.FpsSessionMeasure;
                ShowFpsSwitch.IsOn = app.OverlayShowFps;
                var fps = app.OverlayShowFps;
                SyncLows(fps);
                AvgSecRow.Visibility = fps ? Visibility.Visible : Visibility.Collapsed;
                MsShowRow.Visibility = fps ? Visibility.Visible : Visibility.Collapsed;
                // As in ShowFps_Toggled, the ms window row needs both FPS and ms on.
                var msVis = fps && app.OverlayShowMs ? Visibility.Visible : Visibility.Collapsed;
                MsSecRow.Visibility = msVis;
                ShowCpuSwitch.IsOn = app.OverlayShowCpu;
                ShowRamSwitch.IsOn = app.OverlayShowRam;
                ShowGpuSwitch.IsOn = app.OverlayShowGpu;
                ShowClocksSwitch.IsOn = app.OverlayShowClocks;
                ShowHzSwitch.IsOn = app.OverlayShowHz;
                ShowFrameGraphSwitch.IsOn = app.OverlayShowFrameGraph;
                ShowTempSwitch.IsOn = app.OverlayShowTemp;
                ShowLimitSwitch.IsOn = app.OverlayShowBottleneck;
                WatchCoreSwitch.IsOn = app.FpsWatchCore;
                WatchClockSwitch.IsOn = app.FpsWatchClock;
                WatchVramSwitch.IsOn = app.FpsWatchVram;
                WatchGpuTempSwitch.IsOn = app.FpsWatchGpuTemp;
                OverlayGpuTempSwitch.IsOn = app.OverlayShowGpuTemp;
                // The group switch is rebuilt from the same five keys PaintDiagGroup checks.
                DiagGroupSwitch.IsOn = app.OverlayShowBottleneck && app.FpsWatchCore
                    && app.FpsWatchClock && app.FpsWatchVram && app.FpsWatchGpuTemp;
                PaintDiagButton();
            }
            finally { _syncing = prev; }
        }

        private void WatchCore_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            // Each watch switch writes its own key, then the group switch is re-derived from all
            // five.
            app.SettingUse("FpsWatchCore", WatchCoreSwitch.IsOn);
            PaintDiagGroup(app);
            OverlayHudService.RefreshLook();
        }

        private void WatchClock_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("FpsWatchClock", WatchClockSwitch.IsOn);
            PaintDiagGroup(app);
            OverlayHudService.RefreshLook();
        }

        private void WatchVram_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("FpsWatchVram", WatchVramSwitch.IsOn);
            PaintDiagGroup(app);
            OverlayHudService.RefreshLook();
        }

        private void WatchGpuTemp_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("FpsWatchGpuTemp", WatchGpuTempSwitch.IsOn);
            PaintDiagGroup(app);
            OverlayHudService.RefreshLook();
        }

        private void OverlayGpuTemp_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            // GPU temperature on the overlay is not one of the group keys, so no group repaint
            // follows.
            app.SettingUse("OverlayShowGpuTemp", OverlayGpuTempSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        // The two temperature toggles share one row label, telling the
        // CPU and the GPU apart just as "CPU usage" / "GPU usage" do.
        private void PaintGpuTempCopy()
        {
            // The language is chosen by testing the start of a translated string; any other text
            // falls back to English.
            bool pl = LangExtension.Get("About_3", "").StartsWith("Aktualna",
                StringComparison.Ordinal);
            TempShowLabel.Text = pl ? "Temperatura CPU" : "CPU temperature";
            TempShowHint.Text = pl ? "Temperatura procesora na nakładce."
                : "Processor temperature on the overlay.";
            // The switch accessible names are taken from the label text so they match what is
            // shown.
            AutomationProperties.SetName(ShowTempSwitch, TempShowLabel.Text);
            OverlayGpuTempTitle.Text = pl ? "Temperatura GPU" : "GPU temperature";
            OverlayGpuTempHint.Text = pl ? "Temperatura głównej karty na nakładce."
                : "Main card temperature on the overlay.";
            AutomationProperties.SetName(OverlayGpuTempSwitch, OverlayGpuTempTitle.Text);
            WatchGpuTempHint.Text = pl
                ? "Do wyniku limitu temperatura karty wpada dopiero od 80°C."
                : "The limiter result gets the card temperature only from 80°C.";
        }

        private void ShowMs_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("OverlayShowMs", ShowMsSwitch.IsOn);
            // The row follows both switches, so turning ms on while FPS is off still leaves it
            // collapsed.
            MsSecRow.Visibility = ShowFpsSwitch.IsOn && ShowMsSwitch.IsOn
                ? Visibility.Visible : Visibility.Collapsed;
            OverlayHudService.RefreshLook();
        }

        private void ShowAvg_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            app.SettingUse("OverlayShowAvg", ShowAvgSwitch.IsOn);
            OverlayHudService.RefreshLook();
        }

        private void AvgSec_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            int idx = (int)AvgSecSlider.Value;
            // The average window passes 30 as the second argument to SpanFromIndex, the frame time
            // window below passes 10; seconds, not the index, are saved.
            int sec = OverlayPrefs.SpanFromIndex(idx, 30);
            OverlayPrefs.SaveInt(app, "OverlayAvgSec", sec);
            // The label is the translated title, two spaces, then the formatted window.
            AvgWindowLabel.Text = LangExtension.Get("overlay_avg_window", "Average window") + "  " + OverlayPrefs.FormatAvgWindow(sec);
            OverlayHudService.RefreshLook();
        }

        private void MsSec_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            int idx = (int)MsSecSlider.Value;
            int sec = OverlayPrefs.SpanFromIndex(idx, 10);
            OverlayPrefs.SaveInt(app, "OverlayMsSec", sec);
            MsWindowLabel.Text = LangExtension.Get("overlay_ms_window", "Average frame time") + "  " + OverlayPrefs.FormatAvgWindow(sec);
            OverlayHudService.RefreshLook();
        }

        private void Pos_Click(object sender, RoutedEventArgs e)
        {
            if (_syncing || Application.Current is not App app
                || sender is not Button b) return;
            // The anchor comes from the button Tag; a Tag that does not parse as an integer is
            // ignored.
            if (!int.TryParse(b.Tag as string, out int anchor)) return;
            OverlayPrefs.SaveInt(app, "OverlayHudAnchor", anchor);
            // The chosen button is marked before the HUD moves.
            MarkPos(anchor);
            OverlayHudService.RefreshLook();
        }

        private void Pad_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing || Application.Current is not App app) return;
            // The slider value is truncated to int, saved, and shown as the raw number after the
            // title.
            int v = (int)PadSlider.Value;
            OverlayPrefs.SaveInt(app, "OverlayHudPad", v);
            PadLabel.Text = LangExtension.Get("overlay_pos_pad", "Margin") + "  " + v;
            OverlayHudService.RefreshLook();
        }
    }
}
