/*
 * Fills an overlay menu window with localized text, loads stored settings into its controls and
 * keeps a few live readouts up to date. ApplyCopy sets fixed captions, and Bind then copies values
 * from the running App and static preference classes into switches, sliders and value labels. Bind
 * must run after ApplyCopy, because it rewrites some captions ApplyCopy set, such as the dot size
 * and average window labels, with the current number appended. RefreshLive repaints the tip for
 * the process named cs2 and the FPS or crosshair readouts, depending on the `_dock` field. The
 * click handlers copy text to the clipboard and set `_cs2TipOff` and `_xhCode`, which other
 * refresh paths read.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core.Compat;
using lanneren.Core;
using lanneren.Engine.Management;
using lanneren.Services;
using lanneren.Views;

namespace lanneren.Engine.Windows;

public sealed partial class OverlayMenuWindow : AppWindowBase
{
    /// <summary>
    /// Each LangExtension.Get call takes a string key and a fallback text. This method only sets
    /// captions, tooltips and accessible names and reads no setting values, so it can be rerun on
    /// its own to refresh wording.
    /// </summary>
    private void ApplyCopy()
    {
        DragHint.Text = LangExtension.Get("overlay_menu_drag", "Drag");
        // The back button gets the same text as both tooltip and automation name, so screen
        // readers announce what sighted users see on hover.
        ToolTipService.SetToolTip(BackBtn, LangExtension.Get("overlay_back_game", "Back to game"));
        AutomationProperties.SetName(BackBtn, LangExtension.Get("overlay_back_game", "Back to game"));

        // Fixed pane codes are tried first, and the "oc" title is a literal with no lookup. Only a
        // code that matches none of them reaches the OverlayWebPrefs.IsOverlay test, which gives
        // the browser title. Anything else gets the overview title, so an unknown code still shows
        // a heading.
        PaneTitle.Text = Pane switch
        {
            "xh" => LangExtension.Get("overlay_xh_title", "Crosshair"),
            "oc" => "GPU OC",
            "look" => LangExtension.Get("overlay_skin_title", "Look"),
            "seek" => LangExtension.Get("seek_title", "PRO settings finder"),
            "pins" => LangExtension.Get("overlay_tab_pins", "Pinned images"),
            "mpro" => LangExtension.Get("overlay_tab_manual_pro", "Manual PRO"),
            "set" => LangExtension.Get("overlay_menu_set_tab", "Overlay settings"),
            "pad" => LangExtension.Get("overlay_tab_pad", "Gamepad"),
            "music" => LangExtension.Get("overlay_tab_music", "Music"),
            "input" => LangExtension.Get("overlay_tab_input", "Keys"),
            "mixer" => LangExtension.Get("overlay_tab_mixer", "Mixer"),
            "thermal" => LangExtension.Get("overlay_tab_thermal", "Throttling & maxed out"),
            "stream" => LangExtension.Get("overlay_tab_streamers", "For streamers"),
            "sens" => LangExtension.Get("overlay_tab_sens", "Sensitivity"),
            _ when OverlayWebPrefs.IsOverlay(Pane) => LangExtension.Get("overlay_tab_web", "Browser"),
            _ => LangExtension.Get("overlay_overview_title", "Overview and modules"),
        };
        // The seek pane needs extra text of its own. It is painted right after its title, so it
        // follows the same language pass.
        if (Pane == "seek") PaintSeekCopy();

        FpsPanelTitle.Text = LangExtension.Get("overlay_content_title", null!);
        FpsPanelHint.Text = LangExtension.Get("overlay_menu_fps_hint", "Live FPS while you play.");
        SetPanelTitle.Text = LangExtension.Get("overlay_menu_set_tab", "Overlay settings");
        SetPanelHint.Text = LangExtension.Get("overlay_menu_set_hint", "Choose the performance data visible during play.");
        // The OC card sets its own captions, so a language change reaches it only through this
        // call.
        OcCard.PaintCopy();
        MenuFocusLabel.Text = LangExtension.Get("overlay_menu_focus_title", "Take focus");
        MenuFocusHint.Text = LangExtension.Get("overlay_menu_focus_hint", "On: the menu takes the mouse so you can click it. CS2 then caps FPS until you set engine_no_focus_sleep 0. Off: the game stays in front and keeps its frame rate, and it also keeps the mouse.");
        FpsMeasureLabel.Text = LangExtension.Get("fps_measure_title", "Measure FPS");
        AutoFpsLabel.Text = LangExtension.Get("fps_auto_pro_title", "Automatically start FPS counter");
        AutoFpsHint.Text = LangExtension.Get("fps_auto_pro_hint", null);
        AlwaysOnLabel.Text = LangExtension.Get("overlay_always_title", "Show everywhere");
        FpsShowLabel.Text = LangExtension.Get("overlay_show_fps", "Show FPS");
        CpuShowLabel.Text = LangExtension.Get("overlay_show_cpu", "Show CPU");
        RamShowLabel.Text = LangExtension.Get("overlay_show_ram", "Show RAM");
        GpuShowLabel.Text = LangExtension.Get("overlay_show_gpu", "Show GPU");
        TempShowLabel.Text = LangExtension.Get("overlay_show_temp", "Show temperatures");
        SessionShowLabel.Text = LangExtension.Get("overlay_show_session", "Show PRO session");
        ChartShowLabel.Text = LangExtension.Get("overlay_show_chart", "Show chart");
        ChartShowHint.Text = LangExtension.Get("overlay_show_chart_hint", "A line under FPS, 1% low, CPU, RAM, GPU and temperatures.");
        LimitShowLabel.Text = LangExtension.Get("overlay_show_limit", "Bottleneck");
        LimitShowHint.Text = LangExtension.Get("overlay_show_limit_hint", null);
        CostHint.Text = LangExtension.Get("overlay_cost_menu", "GPU and temperatures use sensors. Off means they do not run.");
        AvgShowLabel.Text = LangExtension.Get("overlay_show_avg", "Show average FPS");
        AvgCostHint.Text = LangExtension.Get("overlay_cost_none", "No extra cost");
        AvgWindowLabel.Text = LangExtension.Get("overlay_avg_window", "Average window");
        LowWindowLabel.Text = LangExtension.Get("overlay_low_window", "1% low window");
        PosTitle.Text = LangExtension.Get("overlay_pos_title", "HUD position");
        PosHint.Text = LangExtension.Get("overlay_pos_hint", "HUD stays visible here so you can line it up.");
        PosTl.Content = LangExtension.Get("overlay_pos_tl", "Top left");
        PosTc.Content = LangExtension.Get("overlay_pos_tc", "Top center");
        PosTr.Content = LangExtension.Get("overlay_pos_tr", "Top right");
        PosBl.Content = LangExtension.Get("overlay_pos_bl", "Bottom left");
        PosBc.Content = LangExtension.Get("overlay_pos_bc", "Bottom center");
        PosBr.Content = LangExtension.Get("overlay_pos_br", "Bottom right");
        HudSizeTitle.Text = LangExtension.Get("overlay_hud_size", "Size");
        HudSizeHint.Text = LangExtension.Get("overlay_hud_size_hint", "Scales the metrics panel.");
        HudOpacityTitle.Text = LangExtension.Get("overlay_hud_opacity", "Opacity");
        HudOpacityHint.Text = LangExtension.Get("overlay_hud_opacity_hint", "How solid the metrics panel is.");
        HudHoverOpacityTitle.Text = LangExtension.Get("overlay_hud_hover_opacity", "Opacity on hover");
        HudHoverOpacityHint.Text = LangExtension.Get("overlay_hud_hover_opacity_hint", "Fades while the cursor is over the panel, so the click underneath stays visible.");
        FillCustomBtn.Content = LangExtension.Get("overlay_xh_custom_color", "Custom");
        OutlineCustomBtn.Content = LangExtension.Get("overlay_xh_custom_color", "Custom");
        DotCustomBtn.Content = LangExtension.Get("overlay_xh_custom_color", "Custom");
        XhPanelTitle.Text = LangExtension.Get("overlay_xh_custom", "Crosshair");
        XhEnableLabel.Text = LangExtension.Get("overlay_xh_title", "Crosshair");
        ShapeCrossLabel.Text = LangExtension.Get("overlay_xh_cross", "Cross");
        ShapePlusLabel.Text = LangExtension.Get("overlay_xh_plus", "Plus");
        ShapeDotLabel.Text = LangExtension.Get("overlay_xh_dot", "Dot");
        ShapeCircleLabel.Text = LangExtension.Get("overlay_xh_circle", "Circle");
        ShapeTLabel.Text = LangExtension.Get("overlay_xh_t", "T");
        ShapeCustomLabel.Text = LangExtension.Get("overlay_xh_paint", "Custom");
        ShapePngLabel.Text = LangExtension.Get("overlay_xh_png", "PNG");
        PaintResLabel.Text = LangExtension.Get("overlay_xh_paint_res", "Drawing resolution");
        PaintRes32.Content = LangExtension.Get("overlay_xh_paint_res_32", "32 px");
        PaintRes64.Content = LangExtension.Get("overlay_xh_paint_res_64", "64 px");
        ShapeSquareLabel.Text = LangExtension.Get("overlay_xh_square", "Square");
        ShapeQuadLabel.Text = LangExtension.Get("overlay_xh_quad", "Quadrant");
        PngPickBtn.Content = LangExtension.Get("overlay_xh_png_pick", "Choose PNG…");
        XhCodeTitle.Text = LangExtension.Get("overlay_xh_code", "Crosshair code");
        XhCodeHint.Text = LangExtension.Get("overlay_xh_code_hint", "Share these settings. PNG is not part of the code.");
        XhCodeCopyBtn.Content = LangExtension.Get("overlay_xh_code_copy", "Copy");
        XhCodeImportBtn.Content = LangExtension.Get("overlay_xh_code_import", "Import");
        FillLabel.Text = LangExtension.Get("overlay_xh_fill", "Lines");
        OutlineLabel.Text = LangExtension.Get("overlay_xh_outline", "Outline");
        OutlineOff.Content = LangExtension.Get("overlay_xh_outline_off", "Off");
        OutlineFull.Content = LangExtension.Get("overlay_xh_outline_full", "Full");
        OutlineHalf.Content = LangExtension.Get("overlay_xh_outline_half", "Half");
        OutlineColorLabel.Text = LangExtension.Get("overlay_xh_outline_color", "Outline color");
        DotLabel.Text = LangExtension.Get("overlay_xh_center_dot", "Center dot");
        DotSizeLabel.Text = LangExtension.Get("overlay_xh_dot_size", "Dot size");
        DotColorLabel.Text = LangExtension.Get("overlay_xh_dot_color", "Dot color");
        LookPanelTitle.Text = LangExtension.Get("overlay_skin_title", "Look");
        // The tag is assigned before OverlayOptionIcons.Apply receives the window content, so the
        // look title already carries it when that call runs.
        LookPanelTitle.Tag = "opt:look";
        OverlayOptionIcons.Apply(Content);
        LookHint.Text = LangExtension.Get("overlay_menu_look_hint", "Skin of the HUD around the screen.");
    }

    /// <summary>
    /// Returns at once, changing nothing, when Application.Current is not the App type. Otherwise
    /// it reads every setting from that App instance or from static prefs such as
    /// OverlayWindowPrefs and OverlayLookPrefs.
    /// </summary>
    private void Bind()
    {
        if (Application.Current is not App app) return;
        // `_syncing` is raised for the whole pass and lowered in the finally block. It is
        // therefore set only while controls are being filled from stored values, and it is cleared
        // even if a step throws.
        _syncing = true;
        try
        {
            MenuFocusSwitch.IsOn = app.OverlayMenuFocus;
            WindowBlurSwitch.IsOn = Services.OverlayWindowPrefs.Blur;
            DockCenterSwitch.IsOn = Services.OverlayWindowPrefs.DockCenter;
            KeyHintsSwitch.IsOn = app.OverlayShowKeyHints;
            BaseHintsSwitch.IsOn = app.OverlayShowBaseHints;
            MeasureSwitch.IsOn = app.FpsSessionMeasure;
            AutoFpsSwitch.IsOn = app.FpsAutoPro;
            AlwaysOnSwitch.IsOn = app.OverlayAlwaysOn;
            ShowFpsSwitch.IsOn = app.OverlayShowFps;
            // The 1% low row appears only while FPS display is on. The same rule is applied again
            // through SyncLows further down.
            LowSecRow.Visibility = app.OverlayShowFps ? Visibility.Visible : Visibility.Collapsed;
            // The slider works on positions in the LowWindowSec array, not on seconds. If that
            // array held five entries, the slider would run from 0 to 4, and LowWindowIndex turns
            // the stored seconds into one of those positions.
            LowSecSlider.Maximum = OverlayPrefs.LowWindowSec.Length - 1;
            LowSecSlider.Value = OverlayPrefs.LowWindowIndex(app.OverlayLowSec);
            LowSecLabel.Text = OverlayPrefs.FormatLowWindow(app.OverlayLowSec);
            ShowMsSwitch.IsOn = app.OverlayShowMs;
            MsShowLabel.Text = LangExtension.Get("overlay_show_ms", "Average ms");
            MsShowHint.Text = LangExtension.Get("overlay_show_ms_hint", "Frame-time box. The slider below is its window.");
            MsSecSlider.Maximum = OverlayPrefs.SpanSec.Length - 1;
            // The ms and average sliders both index SpanSec. The two SpanIndex calls differ only
            // in their second argument, 10 here and 30 for the average slider.
            MsSecSlider.Value = OverlayPrefs.SpanIndex(app.OverlayMsSec, 10);
            // Value labels are built as caption, two spaces, then the formatted value, so the
            // caption stays translatable while the number comes from the setting.
            MsWindowLabel.Text = LangExtension.Get("overlay_ms_window", "Average frame time") + "  " + OverlayPrefs.FormatAvgWindow(app.OverlayMsSec);
            ShowCpuSwitch.IsOn = app.OverlayShowCpu;
            ShowRamSwitch.IsOn = app.OverlayShowRam;
            ShowGpuSwitch.IsOn = app.OverlayShowGpu;
            ShowClocksSwitch.IsOn = app.OverlayShowClocks;
            ShowHzSwitch.IsOn = app.OverlayShowHz;
            ShowFrameGraphSwitch.IsOn = app.OverlayShowFrameGraph;
            ShowTempSwitch.IsOn = app.OverlayShowTemp;
            ShowSessionSwitch.IsOn = app.OverlayShowSession;
            ShowChartSwitch.IsOn = app.OverlayShowChart;
            ShowLimitSwitch.IsOn = app.OverlayShowBottleneck;
            WatchCoreSwitch.IsOn = app.FpsWatchCore;
            WatchClockSwitch.IsOn = app.FpsWatchClock;
            WatchVramSwitch.IsOn = app.FpsWatchVram;
            WatchGpuTempSwitch.IsOn = app.FpsWatchGpuTemp;
            OverlayGpuTempSwitch.IsOn = app.OverlayShowGpuTemp;
            PaintGpuTempCopy();
            PaintDiagGroup(app);
            PaintDiagButton();
            ShowAvgSwitch.IsOn = app.OverlayShowAvg;
            // The average, ms and window rows all follow the FPS switch, not the average switch.
            // The ms window row also needs the ms switch. For example, with FPS on and ms off,
            // MsShowRow is visible and MsSecRow is collapsed.
            bool avgFps = app.OverlayShowFps;
            SyncLows(avgFps);
            AvgSecRow.Visibility = avgFps ? Visibility.Visible : Visibility.Collapsed;
            MsShowRow.Visibility = avgFps ? Visibility.Visible : Visibility.Collapsed;
            MsSecRow.Visibility = avgFps && app.OverlayShowMs ? Visibility.Visible : Visibility.Collapsed;
            AvgSecSlider.Maximum = OverlayPrefs.SpanSec.Length - 1;
            AvgSecSlider.Value = OverlayPrefs.SpanIndex(app.OverlayAvgSec, 30);
            AvgWindowLabel.Text = LangExtension.Get("overlay_avg_window", "Average window") + "  " + OverlayPrefs.FormatAvgWindow(app.OverlayAvgSec);

            // Integer settings are shown with plain ToString. For example, a margin of 12 reads
            // "Margin  12", and a HUD scale of 110 reads "Size  110%".
            PadSlider.Value = app.OverlayHudPad;
            PadLabel.Text = LangExtension.Get("overlay_pos_pad", "Margin") + "  " + app.OverlayHudPad.ToString();

            HudSizeSlider.Value = app.OverlayHudScale;
            HudSizeLabel.Text = LangExtension.Get("overlay_hud_size", "Size") + "  " + app.OverlayHudScale.ToString() + "%";
            HudOpacitySlider.Value = app.OverlayHudOpacity;
            HudOpacityLabel.Text = LangExtension.Get("overlay_hud_opacity", "Opacity") + "  " + app.OverlayHudOpacity.ToString() + "%";
            HudHoverOpacitySlider.Value = app.OverlayHudHoverOpacity;
            HudHoverOpacityLabel.Text = LangExtension.Get("overlay_hud_hover_opacity", "Opacity on hover") + "  " + app.OverlayHudHoverOpacity.ToString() + "%";
            // Corner radius and spacing come from OverlayLookPrefs and not from App, so they are
            // shared look settings rather than App properties.
            HudRadiusSlider.Value = OverlayLookPrefs.Radius;
            HudRadiusLabel.Text = LangExtension.Get("overlay_hud_radius", "Corner") + "  " + OverlayLookPrefs.Radius.ToString();
            HudGapSlider.Value = OverlayLookPrefs.Gap;
            HudGapLabel.Text = LangExtension.Get("overlay_hud_gap", "Spacing") + "  " + OverlayLookPrefs.Gap.ToString();
            // Highlights the button that matches the stored HUD anchor among the six position
            // buttons labelled in ApplyCopy.
            MarkPos(app.OverlayHudAnchor);

            XhSwitch.IsOn = app.OverlayCrosshair;
            // Runs before the crosshair sliders are given their stored values.
            PushMeasures(app);
            GapSlider.Value = app.OverlayXhGap;
            ThickSlider.Value = app.OverlayXhThick;
            OpacSlider.Value = app.OverlayXhOpacity;
            OutlineThickSlider.Value = app.OverlayXhOutlineThick;
            OutlineOpacSlider.Value = app.OverlayXhOutlineOpac;
            RotSlider.Value = app.OverlayXhRot;
            DotSwitch.IsOn = app.OverlayXhDot;
            DotSizeSlider.Value = app.OverlayXhDotSize;
            BindShadowUi(app);
            RoundLinesSwitch.IsOn = app.OverlayXhRoundLines;
            RoundDotSwitch.IsOn = app.OverlayXhRoundDot;
            RoundPctSlider.Value = app.OverlayXhRoundPct;
            RoundPctLabel.Text = LangExtension.Get("overlay_xh_round_pct", "Roundness") + "  " + app.OverlayXhRoundPct.ToString() + "%";
            // Replaces the plain "Dot size" caption from ApplyCopy with one that includes the
            // current size.
            DotSizeLabel.Text = LangExtension.Get("overlay_xh_dot_size", "Dot size") + "  " + app.OverlayXhDotSize.ToString();
            MarkOutline(app.OverlayXhOutlineMode);
            PaintMeasureLabels(app);
            GapLabel.Text = LangExtension.Get("overlay_xh_gap", "Gap") + "  " + app.OverlayXhGap.ToString();
            ThickLabel.Text = LangExtension.Get("overlay_xh_thick", "Thickness") + "  " + app.OverlayXhThick.ToString();
            OpacLabel.Text = LangExtension.Get("overlay_xh_opacity", "Opacity") + "  " + app.OverlayXhOpacity.ToString();
            OutlineThickLabel.Text = LangExtension.Get("overlay_xh_outline_thick", "Outline thickness") + "  " + app.OverlayXhOutlineThick.ToString();
            OutlineOpacLabel.Text = LangExtension.Get("overlay_xh_outline_opac", "Outline opacity") + "  " + app.OverlayXhOutlineOpac.ToString();
            RotLabel.Text = LangExtension.Get("overlay_xh_rot", "Rotation") + "  " + app.OverlayXhRot.ToString();
            // A blank or whitespace-only PNG path shows as empty text, and any other value shows
            // as stored.
            PngPathText.Text = string.IsNullOrWhiteSpace(app.OverlayXhPng) ? "" : app.OverlayXhPng;
            // Shape and skin marks are set first, then ApplyShapeUi adjusts the panel for the
            // shape. The crosshair code and presets are filled last, once every crosshair value is
            // in place and while `_syncing` is still set.
            MarkShape(app.OverlayXhShape);
            MarkSkin(app.OverlaySkin);
            ApplyShapeUi(app.OverlayXhShape);
            RefreshXhCode(true);
            FillPresets();
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// Shows the focus tip only when a cs2 process is detected and the user has not dismissed it.
    /// Every path that does not reach the end leaves the tip collapsed.
    /// </summary>
    private void PaintCs2Tip()
    {
        if (_cs2TipOff) { Cs2FocusTip.Visibility = Visibility.Collapsed; return; }
        bool cs2 = false;
        try
        {
            // The foreground probe is tried first, and the process name is compared without regard
            // to case. If that gives no match, the live session's process name is checked, with a
            // null name treated as empty so the comparison cannot throw.
            if (FpsGameProbe.TryFind(out _, out string? name, FpsFindMode.ForceForeground))
                cs2 = name!.Equals("cs2", StringComparison.OrdinalIgnoreCase);
            if (!cs2) cs2 = (FpsSessionService.Live.ProcessName ?? "").Equals("cs2", StringComparison.OrdinalIgnoreCase);
        }
        catch { cs2 = false; }
        if (!cs2) { Cs2FocusTip.Visibility = Visibility.Collapsed; return; }
        // The texts are set each time the tip is shown, so a language change is picked up on the
        // next refresh.
        Cs2FocusTipTitle.Text = LangExtension.Get("overlay_cs2_focus_title", "CS2 caps FPS while this menu is in front");
        Cs2FocusTipBody.Text = LangExtension.Get("overlay_cs2_focus_body", "If that drop gets in the way, type this once in the CS2 console: engine_no_focus_sleep 0");
        Cs2FocusTipBtn.Content = LangExtension.Get("overlay_cs2_focus_hide", "Don't show");
        Cs2FocusCopyBtn.Content = LangExtension.Get("overlay_cs2_focus_copy", "Copy command");
        Cs2FocusTip.Visibility = Visibility.Visible;
    }

    private void Cs2TipCopy_Click(object sender, RoutedEventArgs e)
    {
        // On success the button caption changes to the copied text. Otherwise it is set back to
        // the copy caption, so a second attempt after a failure shows the normal label.
        bool ok = OptimizeMessageWindow.TryCopyToClipboard("engine_no_focus_sleep 0");
        Cs2FocusCopyBtn.Content = LangExtension.Get(ok ? "overlay_cs2_focus_copied" : "overlay_cs2_focus_copy", ok ? "Copied" : "Copy command");
    }

    private void Cs2TipDismiss_Click(object sender, RoutedEventArgs e)
    {
        // The in-memory flag is set and the tip hidden before the save. A failed save is
        // swallowed, so the tip stays hidden for this window either way.
        _cs2TipOff = true;
        Cs2FocusTip.Visibility = Visibility.Collapsed;
        try { UserDataVault.UpsertSettingBool("OverlayCs2FocusTipOff", true); } catch { }
    }

    private void RefreshLive()
    {
        // The cs2 tip is checked on every refresh, whichever dock is active.
        PaintCs2Tip();
        // The crosshair dock only refreshes its code, passing false where Bind passes true. Any
        // dock other than crosshair or fps stops here.
        if (_dock == "xh") { RefreshXhCode(false); return; }
        if (_dock != "fps") return;
        PaintOverview();
        FpsLiveSnapshot snap = FpsSessionService.Live;
        // Live numbers are shown only while recording with at least two frames and an average
        // above 0.5. The "0" format rounds, so an average of 57.6 shows as 58. A recording with
        // one frame falls through to the dashes.
        if (snap.Recording && snap.Frames >= 2 && snap.AvgFps > 0.5)
        {
            LiveFpsText.Text = snap.AvgFps.ToString("0");
            LiveLowText.Text = snap.OnePercentLow.ToString("0");
            LiveMetaText.Text = snap.ProcessName ?? "";
            return;
        }
        // These defaults stay in use when Application.Current is not App. Otherwise
        // OverlayHotkeyCombo.Shown formats the stored hotkeys and is given the same default text.
        string measure = "Alt+F";
        string live = "Alt+G";
        if (Application.Current is App app)
        {
            measure = OverlayHotkeyCombo.Shown(app.FpsMeasureHotkey, "Alt+F");
            live = OverlayHotkeyCombo.Shown(app.FpsLiveHotkey, "Alt+G");
        }
        LiveFpsText.Text = "-";
        LiveLowText.Text = "-";
        // When not recording, the meta line is empty if key hints are off, or otherwise the format
        // text with the live hotkey in {0} and the measure hotkey in {1}. When recording without
        // usable frames, the waiting text is shown.
        LiveMetaText.Text = !snap.Recording ? (Application.Current is App a && !a.OverlayShowKeyHints ? "" :
            string.Format(CultureInfo.CurrentCulture, LangExtension.Get("overlay_fps_press", "Start FPS counter: {0}   or counter with a log: {1}"), live, measure)) : LangExtension.Get("fps_status_wait", "Looking for game frames");
    }

    private void XhCodeCopy_Click(object sender, RoutedEventArgs e)
    {
        // Without App or catalog access, the method returns with no status text and leaves the
        // code box unchanged.
        if (Application.Current is not App app || !app.HasProCatalogAccess()) return;
        // TryExport returns false for PNG crosshairs. The status line then explains this and the
        // previous code stays in the box.
        if (!OverlayXhCode.TryExport(app, out string code))
        {
            XhCodeStatus.Text = LangExtension.Get("overlay_xh_code_png", "A PNG crosshair has no code.");
            return;
        }
        // The box and `_xhCode` are updated before the clipboard attempt, so the exported code
        // stays visible whether or not the copy succeeds.
        XhCodeBox.Text = code;
        _xhCode = code;
        XhCodeStatus.Text = OptimizeMessageWindow.TryCopyToClipboard(code)
            ? LangExtension.Get("overlay_xh_code_copied", "Copied")
            : LangExtension.Get("overlay_xh_code_bad", "This is not a LanneRen crosshair code.");
    }
}
