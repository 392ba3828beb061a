/*
 * Part of the overlay settings page: it copies the application's overlay, HUD, FPS, module and
 * crosshair settings into the page's controls, and handles the general toggles and sliders. Bind
 * fills every control while _syncing is true, so the change events those writes raise return at
 * once and nothing is saved back. When the user changes a control, its handler saves the value,
 * through App.SettingUse, OverlayPrefs or a static prefs class, then asks OverlayHudService to
 * apply it. Some handlers also show or hide dependent rows or repaint the status chip or preview.
 * The only state shared between handlers is _syncing and the controls themselves.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Services;

namespace lanneren.Views
{
    public sealed partial class OverlayView : UserControl
    {
        // Zbinduj stan aplikacji do kontrolek — BEZ wykonywania akcji.
        private void Bind()
        {
            // Nothing is bound unless the current application is App, so no control changes in
            // that case.
            if (Microsoft.UI.Xaml.Application.Current is not App app) return;
            // Setting IsOn, Value or IsChecked below raises Toggled, ValueChanged or Click; with
            // _syncing true each handler returns early. The finally block clears the flag even if
            // a step throws, so later user changes are still saved.
            _syncing = true;
            try
            {
                EnableSwitch.IsOn = app.OverlayHudEnabled;
                PaintEnableChip();
                MenuFocusSwitch.IsOn   = app.OverlayMenuFocus;
                WindowBlurSwitch.IsOn  = OverlayWindowPrefs.Blur;
                DockCenterSwitch.IsOn  = OverlayWindowPrefs.DockCenter;
                KeyHintsSwitch.IsOn    = app.OverlayShowKeyHints;
                BaseHintsSwitch.IsOn   = app.OverlayShowBaseHints;
                AutoFpsSwitch.IsOn     = app.FpsAutoPro;
                AlwaysSwitch.IsOn      = app.OverlayAlwaysOn;
                // Only the "everywhere" controls and ModBrowserSwitch are null-checked here; every
                // other control is used directly.
                if (EverywhereFollowSwitch != null) EverywhereFollowSwitch.IsOn = app.OverlayAlwaysFollow;
                // The normalized screen value checks at most one of the four radio buttons; a
                // value matching none of "auto", "main", "pick" or "all" leaves all four
                // unchecked.
                var mon = OverlayPrefs.NormalizeScreen(app.OverlayAlwaysScreen);
                if (EverywhereMonAuto != null) EverywhereMonAuto.IsChecked = mon == "auto";
                if (EverywhereMonMain != null) EverywhereMonMain.IsChecked = mon == "main";
                if (EverywhereMonPick != null) EverywhereMonPick.IsChecked = mon == "pick";
                if (EverywhereMonAll  != null) EverywhereMonAll.IsChecked  = mon == "all";
                FillEverywhereMonitors(app);
                // PaintEverywhereExtra reads AlwaysSwitch and EverywhereMonPick, so it has to run
                // after both are set above.
                PaintEverywhereExtra();
                FpsSwitch.IsOn         = app.OverlayShowFps;
                LowSecRow.Visibility   = app.OverlayShowFps ? Visibility.Visible : Visibility.Collapsed;
                // These sliders store a position in a table, not a number of seconds: Maximum is
                // the last index, Value is the index of the saved seconds, and the label formats
                // the seconds. With a five-entry table the slider runs from 0 to 4.
                LowSecSlider.Maximum   = OverlayPrefs.LowWindowSec.Length - 1;
                LowSecSlider.Value     = OverlayPrefs.LowWindowIndex(app.OverlayLowSec);
                LowSecLabel.Text       = OverlayPrefs.FormatLowWindow(app.OverlayLowSec);
                AvgSwitch.IsOn         = app.OverlayShowAvg;
                AvgSecSlider.Maximum   = OverlayPrefs.SpanSec.Length - 1;
                // The second argument (30 here, 10 for the frame-time slider) must equal the one
                // AvgSec_Changed and MsSec_Changed pass to SpanFromIndex, or the index-to-seconds
                // round trip would not match.
                AvgSecSlider.Value     = OverlayPrefs.SpanIndex(app.OverlayAvgSec, 30);
                AvgSecLabel.Text       = LangExtension.Get("overlay_avg_window", "Average window") + "  "
                                         + OverlayPrefs.FormatAvgWindow(app.OverlayAvgSec);
                MsSwitch.IsOn          = app.OverlayShowMs;
                MsSecSlider.Maximum    = OverlayPrefs.SpanSec.Length - 1;
                MsSecSlider.Value      = OverlayPrefs.SpanIndex(app.OverlayMsSec, 10);
                MsSecLabel.Text        = LangExtension.Get("overlay_ms_window", "Average frame time") + "  "
                                         + OverlayPrefs.FormatAvgWindow(app.OverlayMsSec);
                // Wiersze średniej i czasu klatki widoczne tylko przy FPS.
                bool fpsVisible = app.OverlayShowFps;
                // SyncLows sets LowSecRow's visibility again, replacing the value set above: the
                // row also stays visible while FPS is off if either low line is enabled.
                SyncLows(fpsVisible);
                AvgSecRow.Visibility   = fpsVisible ? Visibility.Visible : Visibility.Collapsed;
                MsShowRow.Visibility   = fpsVisible ? Visibility.Visible : Visibility.Collapsed;
                // The frame-time window row needs both FPS and the frame-time switch on;
                // Fps_Toggled and Ms_Toggled use the same rule.
                MsSecRow.Visibility    = fpsVisible && app.OverlayShowMs
                                         ? Visibility.Visible : Visibility.Collapsed;
                PadSlider.Value        = app.OverlayHudPad;
                PadLabel.Text          = LangExtension.Get("overlay_pos_pad", "Margin") + "  " + app.OverlayHudPad;
                HudSizeSlider.Value    = app.OverlayHudScale;
                HudSizeLabel.Text      = LangExtension.Get("overlay_hud_size", "Size") + "  " + app.OverlayHudScale + "%";
                HudOpacitySlider.Value = app.OverlayHudOpacity;
                HudOpacityLabel.Text   = LangExtension.Get("overlay_hud_opacity", "Opacity") + "  " + app.OverlayHudOpacity + "%";
                HudHoverOpacitySlider.Value = app.OverlayHudHoverOpacity;
                HudHoverOpacityLabel.Text   = LangExtension.Get("overlay_hud_hover_opacity", "Opacity on hover")
                                              + "  " + app.OverlayHudHoverOpacity + "%";
                HudRadiusSlider.Value  = OverlayLookPrefs.Radius;
                HudRadiusLabel.Text    = LangExtension.Get("overlay_hud_radius", "Corner") + "  "
                                         + OverlayLookPrefs.Radius;
                HudGapSlider.Value     = OverlayLookPrefs.Gap;
                HudGapLabel.Text       = LangExtension.Get("overlay_hud_gap", "Spacing") + "  "
                                         + OverlayLookPrefs.Gap;
                MarkPos(app.OverlayHudAnchor);
                CpuSwitch.IsOn         = app.OverlayShowCpu;
                RamSwitch.IsOn         = app.OverlayShowRam;
                GpuSwitch.IsOn         = app.OverlayShowGpu;
                ClocksSwitch.IsOn      = app.OverlayShowClocks;
                HzSwitch.IsOn          = app.OverlayShowHz;
                FrameGraphSwitch.IsOn  = app.OverlayShowFrameGraph;
                TempSwitch.IsOn        = app.OverlayShowTemp;
                SessionSwitch.IsOn     = app.OverlayShowSession;
                ChartSwitch.IsOn       = app.OverlayShowChart;
                LimitSwitch.IsOn       = app.OverlayShowBottleneck;
                WatchCoreSwitch.IsOn   = app.FpsWatchCore;
                WatchClockSwitch.IsOn  = app.FpsWatchClock;
                WatchVramSwitch.IsOn   = app.FpsWatchVram;
                WatchGpuTempSwitch.IsOn = app.FpsWatchGpuTemp;
                OverlayGpuTempSwitch.IsOn = app.OverlayShowGpuTemp;
                PaintGpuTempCopy();
                PaintDiagGroup(app);
                CrosshairSwitch.IsOn   = app.OverlayCrosshair;
                ModOcSwitch.IsOn    = OverlayModulePrefs.Oc;
                ModSeekSwitch.IsOn  = OverlayModulePrefs.Seek;
                ModMixerSwitch.IsOn = OverlayModulePrefs.Mixer;
                ModMusicSwitch.IsOn = OverlayMusicPrefs.Enabled;
                ModInputSwitch.IsOn = OverlayInputPrefs.Enabled;
                ModPadSwitch.IsOn   = OverlayPadPrefs.Enabled;
                ModThermalSwitch.IsOn = OverlayThermalPrefs.Enabled;
                ModFriendsSwitch.IsOn = OverlayFriendsPrefs.Enabled;
                ModPinsSwitch.IsOn  = OverlayPinPrefs.Enabled;
                ModSensSwitch.IsOn  = OverlayModulePrefs.Sens;
                ModWebSwitch.IsOn   = OverlayModulePrefs.Web;
                ModManualProSwitch.IsOn = OverlayManualProPrefs.Enabled;
                ModProStatusSwitch.IsOn = OverlayProStatusPrefs.Enabled;
                if (ModBrowserSwitch != null) ModBrowserSwitch.IsOn = OverlayBrowserPrefs.Enabled;
                // ApplyModuleTabs runs after all module switches have their saved values.
                ApplyModuleTabs();
                // The pro gate is applied after every switch is set, using the app's current
                // catalog access.
                ApplyProGate(app.HasProCatalogAccess());
                PaintBinds();
                PushMeasures(app);
                GapSlider.Value        = app.OverlayXhGap;
                ThickSlider.Value      = app.OverlayXhThick;
                OpacSlider.Value       = app.OverlayXhOpacity;
                RotSlider.Value        = app.OverlayXhRot;
                OutlineThickSlider.Value = app.OverlayXhOutlineThick;
                OutlineOpacSlider.Value  = app.OverlayXhOutlineOpac;
                DotSwitch.IsOn         = app.OverlayXhDot;
                DotSizeSlider.Value    = app.OverlayXhDotSize;
                BindShadowUi(app);
                RoundLinesSwitch.IsOn  = app.OverlayXhRoundLines;
                RoundDotSwitch.IsOn    = app.OverlayXhRoundDot;
                RoundPctSlider.Value   = app.OverlayXhRoundPct;
                RoundPctLabel.Text     = LangExtension.Get("overlay_xh_round_pct", "Roundness") + "  " + app.OverlayXhRoundPct + "%";
                PaintMeasureLabels(app);
                GapLabel.Text          = LangExtension.Get("overlay_xh_gap", "Gap") + "  " + app.OverlayXhGap;
                ThickLabel.Text        = LangExtension.Get("overlay_xh_thick", "Thickness") + "  " + app.OverlayXhThick;
                OpacLabel.Text         = LangExtension.Get("overlay_xh_opacity", "Opacity") + "  " + app.OverlayXhOpacity;
                RotLabel.Text          = LangExtension.Get("overlay_xh_rot", "Rotation") + "  " + app.OverlayXhRot;
                OutlineThickLabel.Text = LangExtension.Get("overlay_xh_outline_thick", "Outline thickness")
                                         + "  " + app.OverlayXhOutlineThick;
                OutlineOpacLabel.Text  = LangExtension.Get("overlay_xh_outline_opac", "Outline opacity")
                                         + "  " + app.OverlayXhOutlineOpac;
                DotSizeLabel.Text      = LangExtension.Get("overlay_xh_dot_size", "Dot size") + "  " + app.OverlayXhDotSize;
                // A null or whitespace-only PNG path shows as an empty text box.
                PngPathText.Text       = string.IsNullOrWhiteSpace(app.OverlayXhPng) ? "" : app.OverlayXhPng;
                // Zaznacz aktywny motyw i kształt celownika.
                MarkSkin(app.OverlaySkin);
                MarkShape(app.OverlayXhShape);
                ApplyShapeUi(app.OverlayXhShape);
                MarkOutline(app.OverlayXhOutlineMode);
                // RefreshXhCode runs after every crosshair value and mark is set, so it works from
                // the bound state.
                RefreshXhCode(true);
                FillPresets();
            }
            finally { _syncing = false; }
        }

        private void ShowNow_Click(object sender, RoutedEventArgs e)
        {
            // The button does nothing without pro catalog access.
            if (Microsoft.UI.Xaml.Application.Current is not App app || !app.HasProCatalogAccess()) return;
            if (!app.OverlayHudEnabled)
            {
                // If the HUD is off, it is switched on first: the setting is saved, the switch is
                // moved while _syncing is true so Enable_Toggled does not save and apply a second
                // time, the chip is repainted and the service applies the new state. The menu
                // opens only after that.
                app.SettingUse("OverlayHudEnabled", true);
                _syncing = true;
                EnableSwitch.IsOn = true;
                _syncing = false;
                PaintEnableChip();
                OverlayHudService.ApplyEnabled();
            }
            OverlayHudService.OpenMenuFromApp();
        }

        private void Enable_Toggled(object sender, RoutedEventArgs e)
        {
            // Changes made by Bind or ShowNow_Click are ignored here.
            if (_syncing) return;
            // Without pro catalog access the new switch position is not saved and not applied.
            if (Microsoft.UI.Xaml.Application.Current is App a && a.HasProCatalogAccess())
            {
                a.SettingUse("OverlayHudEnabled", EnableSwitch.IsOn);
                PaintEnableChip();
                OverlayHudService.ApplyEnabled();
            }
        }

        // Duży stan nad przyciskiem — kolory wyłączony/włączony.
        private void PaintEnableChip()
        {
            // Returns early if any of the four controls is null.
            if (EnableStatusChip == null || EnableStatusDot == null || EnableStatusText == null || EnableSwitch == null) return;

            // The colours follow the switch position, not the stored setting, so callers set
            // EnableSwitch before painting.
            bool on = EnableSwitch.IsOn;
            var res = Microsoft.UI.Xaml.Application.Current.Resources;
            EnableStatusChip.Background = (Brush)res[on ? "SwAccSoftBrush" : "SwCardHiBrush"];
            EnableStatusDot.Fill        = (Brush)res[on ? "SwAccBrush" : "SwDimBrush"];
            EnableStatusText.Foreground = (Brush)res[on ? "SwAccHiBrush" : "SwMutedBrush"];
            EnableStatusText.Text       = on ? LangExtension.Get("account_status_active", "Active")
                                             : LangExtension.Get("Disabled", "Disabled");
        }

        private void BaseHints_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            if (Microsoft.UI.Xaml.Application.Current is App a)
            {
                a.SettingUse("OverlayShowBaseHints", BaseHintsSwitch.IsOn);
                OverlayHudService.RefreshLook();
            }
        }

        private void KeyHints_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            if (Microsoft.UI.Xaml.Application.Current is App a)
            {
                a.SettingUse("OverlayShowKeyHints", KeyHintsSwitch.IsOn);
                OverlayHudService.RefreshLook();
            }
        }

        private void WindowBlur_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            // Blur and dock settings live in OverlayWindowPrefs, not in App, so these two handlers
            // work without looking up the application object.
            OverlayWindowPrefs.Blur = WindowBlurSwitch.IsOn;
            OverlayHudService.ApplyPaneBackdrop();
        }

        private void DockCenter_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            OverlayWindowPrefs.DockCenter = DockCenterSwitch.IsOn;
            OverlayHudService.ApplyDockLayout();
        }

        private void MenuFocus_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            if (Microsoft.UI.Xaml.Application.Current is App a)
            {
                a.SettingUse("OverlayMenuFocus", MenuFocusSwitch.IsOn);
                OverlayHudService.ApplyMenuFocus();
            }
        }

        private void AutoFps_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            if (Microsoft.UI.Xaml.Application.Current is App a)
            {
                a.SettingUse("FpsAutoPro", AutoFpsSwitch.IsOn);
                OverlayHudService.RefreshLook();
            }
        }

        private void Always_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            if (Microsoft.UI.Xaml.Application.Current is App a)
            {
                a.SettingUse("OverlayAlwaysOn", AlwaysSwitch.IsOn);
                // PaintEverywhereExtra reads AlwaysSwitch, so it shows or hides the extra options
                // right after the switch moves.
                PaintEverywhereExtra();
                OverlayHudService.ApplyEnabled();
            }
        }

        private void EverywhereFollow_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            if (Microsoft.UI.Xaml.Application.Current is App a)
            {
                a.SettingUse("OverlayAlwaysFollow", EverywhereFollowSwitch.IsOn);
                OverlayHudService.ApplyEnabled();
            }
        }

        private void EverywhereMon_Click(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            if (Microsoft.UI.Xaml.Application.Current is not App a) return;
            if (sender is not RadioButton rb) return;
            // Each radio button's Tag holds its screen mode; it is normalized the same way Bind
            // normalizes it before comparing.
            var val = OverlayPrefs.NormalizeScreen(rb.Tag as string);
            // The value goes both into the in-memory property and into storage through SaveString,
            // not through SettingUse as the toggles do.
            a.OverlayAlwaysScreen = val;
            OverlayPrefs.SaveString(a, "OverlayAlwaysScreen", val);
            // Repainting after the mode changes shows the monitor list only in "pick" mode.
            PaintEverywhereExtra();
            OverlayHudService.RefreshLook();
        }

        private void EverywhereMonList_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_syncing) return;
            if (Microsoft.UI.Xaml.Application.Current is not App a) return;
            // Only a ComboBoxItem whose Tag is an int is used; FillEverywhereMonitors sets each
            // item's Tag to the monitor's 1-based index.
            if (EverywhereMonList?.SelectedItem is not ComboBoxItem { Tag: int idx }) return;
            a.OverlayAlwaysScreenIndex = idx;
            OverlayPrefs.SaveInt(a, "OverlayAlwaysScreenIndex", idx);
            OverlayHudService.RefreshLook();
        }

        private void PaintEverywhereExtra()
        {
            // A missing control counts as off, because a null-conditional IsOn is not equal to
            // true.
            bool on = AlwaysSwitch?.IsOn == true;
            if (EverywhereExtra != null) EverywhereExtra.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            bool pick = EverywhereMonPick?.IsChecked == true;
            if (EverywhereMonList != null) EverywhereMonList.Visibility = on && pick ? Visibility.Visible : Visibility.Collapsed;
        }

        private void FillEverywhereMonitors(App app)
        {
            if (EverywhereMonList == null) return;
            // The "main" suffix is chosen by testing whether the localized About_3 text starts
            // with "Aktualna", an ordinal prefix comparison.
            bool pl = LangExtension.Get("About_3", null).StartsWith("Aktualna", StringComparison.Ordinal);
            EverywhereMonList.Items.Clear();
            // Monitor numbers start at 1, so a stored 0 or negative index asks for monitor 1.
            // selPos starts at 0: if no monitor has the wanted number, for example 3 saved with
            // only 2 monitors, the first entry is selected.
            int wantIdx = Math.Max(1, app.OverlayAlwaysScreenIndex);
            int selPos = 0;
            var list = TrayDisplayHelper.GetMonitors();
            for (int i = 0; i < list.Count; i++)
            {
                var m = list[i];
                string mark = m.IsPrimary ? (pl ? " · główny" : " · main") : "";
                var item = new ComboBoxItem
                {
                    Content = m.Index1Based + "  " + m.Bounds.Width + "×" + m.Bounds.Height + mark,
                    Tag = m.Index1Based
                };
                EverywhereMonList.Items.Add(item);
                if (m.Index1Based == wantIdx) selPos = i;
            }
            // With no monitors the list stays empty and nothing is selected.
            if (EverywhereMonList.Items.Count > 0)
                EverywhereMonList.SelectedIndex = selPos;
        }

        private void Fps_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            if (Microsoft.UI.Xaml.Application.Current is App a)
            {
                a.SettingUse("OverlayShowFps", FpsSwitch.IsOn);
                // These visibility rules match those in Bind, so the rows look the same after a
                // toggle as after a rebind.
                SyncLows(FpsSwitch.IsOn);
                AvgSecRow.Visibility = FpsSwitch.IsOn ? Visibility.Visible : Visibility.Collapsed;
                MsShowRow.Visibility = FpsSwitch.IsOn ? Visibility.Visible : Visibility.Collapsed;
                MsSecRow.Visibility = FpsSwitch.IsOn && MsSwitch.IsOn ? Visibility.Visible : Visibility.Collapsed;
                OverlayHudService.RefreshLook();
                // The preview is repainted after the service refresh so it shows the new FPS
                // state.
                PaintPreview();
            }
        }

        // Okno czasu widoczne przy FPS albo przy włączonym dowolnym z dwóch wierszy "low".
        private void SyncLows(bool fpsOn)
        {
            // The two low flags come from OverlayHudStyle.Current, not from App settings, unlike
            // the other FPS options.
            var look = OverlayHudStyle.Current;
            // The earlier _syncing value is restored rather than cleared. Bind calls this method
            // while _syncing is already true, and clearing it would let the rest of Bind's control
            // writes trigger saves.
            bool prev = _syncing;
            _syncing = true;
            try
            {
                ShowLowSwitch.IsOn = look.ShowLow;
                ShowLow01Switch.IsOn = look.ShowLow01;
            }
            finally { _syncing = prev; }
            // Example: with FPS off and only the 0.1% low line enabled, the window row stays
            // visible.
            LowSecRow.Visibility = fpsOn || look.ShowLow || look.ShowLow01
                                   ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Low_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            // Both switches are read together, so either toggle writes the full pair in one Set
            // call with a record copy.
            bool low = ShowLowSwitch.IsOn, low01 = ShowLow01Switch.IsOn;
            OverlayHudStyle.Set(l => l with { ShowLow = low, ShowLow01 = low01 });
            // FpsSwitch is read from the control here, not from the app setting.
            SyncLows(FpsSwitch.IsOn);
            PaintPreview();
        }

        private void LowSec_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing) return;
            if (Microsoft.UI.Xaml.Application.Current is not App a) return;
            // The slider value is cast to int, dropping any fraction, and then mapped back to
            // seconds from the window table.
            int sec = OverlayPrefs.LowSecFromIndex((int)LowSecSlider.Value);
            // The seconds are saved through OverlayPrefs.SaveInt, not SettingUse, and the label is
            // rebuilt from the same value.
            OverlayPrefs.SaveInt(a, "OverlayLowSec", sec);
            LowSecLabel.Text = OverlayPrefs.FormatLowWindow(sec);
            OverlayHudService.RefreshLook();
        }

        private void Ms_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            if (Microsoft.UI.Xaml.Application.Current is App a)
            {
                a.SettingUse("OverlayShowMs", MsSwitch.IsOn);
                // Hiding the window row when FPS is off keeps it consistent with Fps_Toggled.
                MsSecRow.Visibility = FpsSwitch.IsOn && MsSwitch.IsOn ? Visibility.Visible : Visibility.Collapsed;
                OverlayHudService.RefreshLook();
                PaintPreview();
            }
        }

        private void Avg_Toggled(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            if (Microsoft.UI.Xaml.Application.Current is App a)
            {
                a.SettingUse("OverlayShowAvg", AvgSwitch.IsOn);
                OverlayHudService.RefreshLook();
            }
        }

        private void AvgSec_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing) return;
            if (Microsoft.UI.Xaml.Application.Current is not App a) return;
            // The 30 must match the value Bind passes to SpanIndex for this slider.
            int sec = OverlayPrefs.SpanFromIndex((int)AvgSecSlider.Value, 30);
            OverlayPrefs.SaveInt(a, "OverlayAvgSec", sec);
            AvgSecLabel.Text = LangExtension.Get("overlay_avg_window", "Average window") + "  "
                               + OverlayPrefs.FormatAvgWindow(sec);
            OverlayHudService.RefreshLook();
        }

        private void MsSec_Changed(object sender, RangeBaseValueChangedEventArgs e)
        {
            if (_syncing) return;
            if (Microsoft.UI.Xaml.Application.Current is not App a) return;
            // The 10 must match the value Bind passes to SpanIndex for the frame-time slider.
            int sec = OverlayPrefs.SpanFromIndex((int)MsSecSlider.Value, 10);
            OverlayPrefs.SaveInt(a, "OverlayMsSec", sec);
            MsSecLabel.Text = LangExtension.Get("overlay_ms_window", "Average frame time") + "  "
                              + OverlayPrefs.FormatAvgWindow(sec);
            OverlayHudService.RefreshLook();
        }
    }
}
