/*
 * Turns the app's overlay toggles, sensor readings and live FPS statistics into one formatted
 * OverlayHudSnapshot per paint, along with a short bottleneck note and the chart history. It also
 * decides whether the overlay surfaces stay up, hands focus back to the game, and runs the
 * dispatcher timer that drives chip fades. The friends chip has its own path: it builds a view
 * from FriendsSync, places and paints it, and handles drag and resize. A shared `_friendsStamp`
 * string caches the last paint, and clearing it forces the next ShowFriends to repaint.
 * IgnoredGame checks whether a window's process is excluded and memoizes the answer per HWND and
 * list revision.
 */
using Microsoft.UI.Dispatching;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Engine.Windows;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Windows.UI;

namespace lanneren.Services;

/// <summary>Shared Pro overlay HUD. Multi-window GDI+ layered surface + WinEvent follow.</summary>
public static partial class OverlayHudService
{
    /// <summary>
    /// Each toggle falls back to a built-in default when `app` is null. The steps run in order:
    /// toggles, the perf gate, sensors, session, FPS, the limit estimate, charts, then the
    /// snapshot. `cpuValue`, `fpsFill` and the raw sensor strings are filled along the way because
    /// EstimateLimit needs them.
    /// </summary>
    private static OverlayHudSnapshot BuildSnapshot(App? app)
    {
        var showCpu = app?.OverlayShowCpu ?? true;
        var showRam = app?.OverlayShowRam ?? true;
        var showGpu = app?.OverlayShowGpu ?? true;
        var showTemp = app?.OverlayShowTemp ?? true;
        var showGpuTemp = app?.OverlayShowGpuTemp ?? false;
        var showSession = app?.OverlayShowSession ?? true;
        // The FPS lines go through OverlayModuleIgnore.Live under the "fps" key, and so do both
        // low lines below. The average line also requires `wantFps`.
        var wantFps = OverlayModuleIgnore.Live("fps", app?.OverlayShowFps ?? true);
        var showFpsMs = wantFps;
        var showFpsAvg = (app?.OverlayShowAvg ?? false) && wantFps;
        var look = OverlayHudStyle.Current;
        var showFpsLow = OverlayModuleIgnore.Live("fps", look.ShowLow);
        var showFpsLow01 = OverlayModuleIgnore.Live("fps", look.ShowLow01);
        var showBottleneck = app?.OverlayShowBottleneck ?? false;
        var showClocks = app?.OverlayShowClocks ?? false;
        // When the "perf" gate is closed, every sensor-driven line is forced off, including clocks
        // and the bottleneck note. PeekHud below is then called with all four flags false.
        if (!OverlayModuleIgnore.Live("perf", true))
        {
            showCpu = false;
            showRam = false;
            showGpu = false;
            showTemp = false;
            showGpuTemp = false;
            showClocks = false;
            showBottleneck = false;
        }

        // The refresh rate is only queried when the Hz option is on. A result of 0 becomes "-" in
        // the snapshot.
        var hz = app?.OverlayShowHz == true ? OverlayRefreshRate.Of(_gameHwnd) : 0;

        string cpu = "-", ram = "-";
        // -1 marks "no reading". EstimateLimit compares these against thresholds of 88% and 92%,
        // so -1 never raises a note.
        float cpuValue = -1;
        int ramValue = -1;
        // The flags request the CPU/RAM group, the GPU group, temperatures and clocks. The
        // bottleneck note asks for the first three because EstimateLimit reads load and
        // temperature.
        var sensors = OverlayOsSampler.PeekHud(
            showCpu || showRam || showBottleneck,
            showGpu || showTemp || showGpuTemp || showBottleneck,
            showTemp || showGpuTemp || showBottleneck,
            showClocks);
        if (showCpu || showRam || showBottleneck)
        {
            // A negative CPU figure is treated like an unknown one and leaves `cpuValue` at -1.
            if (sensors.CpuKnown && sensors.Cpu >= 0)
                cpuValue = sensors.Cpu;
            if (sensors.RamKnown)
                ramValue = sensors.Ram;
            if (showCpu)
                cpu = SensorText(sensors.CpuKnown, cpuValue >= 0 ? cpuValue.ToString("0",
                    System.Globalization.CultureInfo.InvariantCulture) + "%"
                    : "-");
            if (showRam)
                ram = SensorText(sensors.RamKnown, ramValue >= 0 ? ramValue.ToString(
                    System.Globalization.CultureInfo.InvariantCulture) + "%"
                    : "-");
        }

        var delta = "-";
        var suspend = "-";
        var sessionOn = false;
        if (showSession)
        {
            var test = app?.optimizeProApp?.GetTestSessionMetrics();
            // The session counts as on if either the aggressive mode flag or an active test
            // session is set.
            sessionOn = app?.optimizeagressivepro == true || test?.SessionActive == true;
            if (test?.HasRamSample == true)
                delta = CompactDelta(test.RamFreedBytes);
            if (test?.SuspendedCount > 0)
                suspend = test.SuspendedCount.ToString();
        }

        var gpu = "-";
        var cpuTemp = "-";
        var gpuTemp = "-";
        var rawGpu = "-";
        var rawCpuTemp = "-";
        var rawGpuTemp = "-";
        var cpuClock = "-";
        var gpuClock = "-";
        if (showClocks)
        {
            cpuClock = SensorText(sensors.ClockKnown, string.IsNullOrEmpty(sensors.CpuClock) ? "-" : sensors.CpuClock);
            gpuClock = SensorText(sensors.ClockKnown, string.IsNullOrEmpty(sensors.GpuClock) ? "-" : sensors.GpuClock);
        }
        if (showGpu || showTemp || showGpuTemp || showBottleneck)
        {
            // The raw strings are filled whenever the GPU group was sampled, even if their own
            // lines are hidden, so the bottleneck estimate still sees load and temperatures.
            rawGpu = string.IsNullOrEmpty(sensors.Gpu) ? "-" : sensors.Gpu;
            rawCpuTemp = string.IsNullOrEmpty(sensors.CpuTemp) ? "-" : sensors.CpuTemp;
            rawGpuTemp = string.IsNullOrEmpty(sensors.GpuTemp) ? "-" : sensors.GpuTemp;
            if (showGpu)
                gpu = SensorText(sensors.GpuKnown, rawGpu);
            if (showTemp)
                cpuTemp = SensorText(sensors.GpuKnown, rawCpuTemp);
            if (showGpuTemp)
                gpuTemp = SensorText(sensors.GpuKnown, rawGpuTemp);
        }

        var fps = "-";
        var fpsLow = "-";
        var fpsLow01 = "-";
        var fpsMs = "-";
        var fpsAvg = "-";
        // These are the plain localized labels. When a line is shown, the block below replaces its
        // label with one that carries a window badge.
        string fpsLabel = LangExtension.Get("nav_fps", "FPS");
        string fpsLowLabel = LangExtension.Get("overlay_hud_low", "1% LOW");
        string fpsLow01Label = LangExtension.Get("overlay_hud_low01", "0.1% LOW");
        string fpsMsLabel = LangExtension.Get("overlay_hud_ms", "ms");
        string fpsAvgLabel = LangExtension.Get("overlay_hud_avg", "avg");
        var fpsIdle = true;
        double fpsFill = 0d;
        double oneLowFill = 0d;
        if (showFpsMs || showFpsAvg || showBottleneck || showFpsLow || showFpsLow01)
        {
            // While ProSeekRunner is running, every window uses its SampleSeconds instead of the
            // user's preferences, and the badges read "N s".
            var watcher = ProSeekRunner.IsRunning;
            var avgSec = watcher ? ProSeekRunner.SampleSeconds : app?.OverlayAvgSec ?? 30;
            var lowSec = watcher ? ProSeekRunner.SampleSeconds : app?.OverlayLowSec ?? FadeIdleMs;
            var msSec = app?.OverlayMsSec ?? 10;
            if (showFpsMs)
            {
                fpsLabel = watcher ? LangExtension.Get("nav_fps", "FPS") + "  " + avgSec + " s"
                    : LangExtension.Get("nav_fps", "FPS");
                fpsMsLabel = LangExtension.Get("overlay_hud_ms", "ms") + "  " + OverlayPrefs.FormatAvgWindow(msSec);
            }
            // One badge is shared by the 1% and 0.1% low labels.
            var lowBadge = "  " + (watcher ? avgSec + " s" : OverlayPrefs.FormatLowWindow(lowSec));
            if (showFpsLow)
                fpsLowLabel = LangExtension.Get("overlay_hud_low", "1% LOW") + lowBadge;
            if (showFpsLow01)
                fpsLow01Label = LangExtension.Get("overlay_hud_low01", "0.1% LOW") + lowBadge;
            if (showFpsAvg)
                fpsAvgLabel = LangExtension.Get("overlay_hud_avg", "avg") + "  "
                    + (watcher ? avgSec + " s" : OverlayPrefs.FormatAvgWindow(avgSec));
            var live = FpsSessionService.Live;
            fpsIdle = !live.Recording;
            // At least two frames are required before any FPS figure is shown. `fpsIdle` stays
            // true while nothing is recording.
            if (live.Recording && live.Frames >= 2)
            {
                double frameAvg = 0d;
                // Outside a watcher run, a 1-second window average is preferred for a responsive
                // readout. If that average is 0.5 or less, the session average is used instead.
                // For example, a window of 143.7 displays as "144".
                if (!watcher && FpsSessionService.TryGetWindowAvg(1d, out var frameWindow))
                    frameAvg = frameWindow;
                fpsFill = watcher ? live.AvgFps : (frameAvg > 0.5 ? frameAvg : live.AvgFps);
                oneLowFill = live.OnePercentLow;
                if (showFpsMs && fpsFill > 0.5)
                    fps = fpsFill.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                if (showFpsLow)
                {
                    // Until a 1% low above 0.5 exists, the current FPS is shown in its place.
                    if (live.OnePercentLow > 0.5)
                        fpsLow = live.OnePercentLow.ToString("0",
                            System.Globalization.CultureInfo.InvariantCulture);
                    else if (fpsFill > 0.5)
                        fpsLow = fpsFill.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                }
                if (showFpsLow01 && live.PointOneLow > 0.5)
                    fpsLow01 = live.PointOneLow.ToString("0",
                        System.Globalization.CultureInfo.InvariantCulture);
                // Frame time keeps one decimal from 10 ms upward and two below. For example, 16.67
                // shows as "16.7" and 6.944 as "6.94".
                if (showFpsMs && live.FrameMs > 0.05)
                    fpsMs = live.FrameMs.ToString(live.FrameMs >= 10 ? "0.0" : "0.00",
                        System.Globalization.CultureInfo.InvariantCulture);
                if (showFpsAvg && FpsSessionService.TryGetWindowAvg(avgSec, out var windowAvg) && windowAvg > 0.5)
                    fpsAvg = windowAvg.ToString("0",
                        System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        // The estimate works from the raw values, not the display strings, so hidden lines can
        // still feed the note when their group was sampled.
        var limit = EstimateLimit(cpuValue, ramValue, rawGpu, rawCpuTemp, rawGpuTemp, fpsFill, oneLowFill);
        // LimitNote is a one-line copy with newlines turned into spaces. It stays empty for "-"
        // and "OK".
        LimitNote = limit == "-" || limit == "OK"
            ? ""
            : limit.Replace('\n', ' ');

        // Only hotkeys that are not switched off produce a hint. The two hints are joined with
        // five spaces into the Flags line.
        var shortcuts = new List<string>(2);
        if (!OverlayHotkeyCombo.IsOff(app?.OverlayHudHotkey))
            shortcuts.Add(OverlayHotkeyCombo.Display(app?.OverlayHudHotkey, "Alt+I")
                          + "  " + LangExtension.Get("overlay_hint_hud", "overlay"));
        if (!OverlayHotkeyCombo.IsOff(app?.OverlayXhHotkey))
            shortcuts.Add(OverlayHotkeyCombo.Display(app?.OverlayXhHotkey, "Alt+C")
                          + "  " + LangExtension.Get("overlay_hint_xh", "crosshair"));
        var hintLine = string.Join("     ", shortcuts);

        // The charts receive the formatted strings, the same text the HUD displays.
        PushCharts(app, showFpsMs, showFpsAvg, showCpu, showRam, showGpu, showTemp, showClocks, showFpsLow, showFpsLow01,
            fps, fpsLow, fpsLow01, fpsAvg, cpu, ram, gpu, cpuTemp, gpuTemp, cpuClock, gpuClock);

        // FrameTimes carries the last 240 frame times only when the frame graph is on. FpsIdle is
        // reported only if at least one FPS line is visible.
        return new OverlayHudSnapshot
        {
            SessionOn = sessionOn,
            Cpu = cpu,
            CpuClock = cpuClock,
            GpuClock = gpuClock,
            RamLoad = ram,
            RamDelta = delta,
            Gpu = gpu,
            CpuTemp = cpuTemp,
            GpuTemp = gpuTemp,
            Hz = hz > 0 ? hz.ToString(System.Globalization.CultureInfo.InvariantCulture) : "-",
            FrameTimes = app?.OverlayShowFrameGraph == true ? FpsSessionService.RecentFrameMs(240) : Array.Empty<float>(),
            Suspend = suspend,
            Affinity = "-",
            Flags = hintLine,
            Fps = fps,
            FpsLabel = fpsLabel,
            OneLowLabel = fpsLowLabel,
            FrameMs = fpsMs,
            FrameMsLabel = fpsMsLabel,
            OneLow = fpsLow,
            PointOneLow = fpsLow01,
            PointOneLowLabel = fpsLow01Label,
            Avg = fpsAvg,
            AvgLabel = fpsAvgLabel,
            Limit = limit,
            FpsIdle = fpsIdle && (showFpsMs || showFpsAvg || showFpsLow || showFpsLow01),
            FpsLiveShortcut = OverlayHotkeyCombo.Shown(app?.FpsLiveHotkey, "Alt+G"),
            FpsShortcut = OverlayHotkeyCombo.Shown(app?.FpsMeasureHotkey, "Alt+F"),
        };
    }

    /// <summary>
    /// Builds the bottleneck note from entries in priority order: a hot background process,
    /// temperatures, loads, whatever FpsPaceNotes adds, then a hitch entry. At most four entries
    /// are kept, joined by newlines. With no entries the result is "OK" above 20 FPS and "-"
    /// otherwise.
    /// </summary>
    private static string EstimateLimit(float cpu, int ram, string gpu, string cpuTemp, string gpuTemp,
        double fps, double low)
    {
        var parts = new List<string>(4);
        // A hot background process comes first and is shown as its trimmed exe name plus its CPU
        // percentage.
        if (FpsBackgroundWatch.TryHot(out var hotName, out var hotCpu))
            parts.Add(TrimExe(hotName) + " " + hotCpu.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%");
        // Sensor strings such as "49°C" are parsed to integers. "-" and "…" give -1, which stays
        // below every threshold.
        var cpuT = LeadingInt(cpuTemp);
        var gpuT = LeadingInt(gpuTemp);
        var gpuL = LeadingInt(gpu);
        // The thresholds are 90° for CPU temperature, 85° for GPU temperature, 92% for GPU load,
        // 88% for CPU load and 92% for RAM.
        if (cpuT >= 90)
            parts.Add("CPU " + cpuT.ToString(System.Globalization.CultureInfo.InvariantCulture) + "°");
        if (gpuT >= 85)
            parts.Add("GPU " + gpuT.ToString(System.Globalization.CultureInfo.InvariantCulture) + "°");
        if (gpuL >= 92)
            parts.Add("GPU " + gpuL.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%");
        if (cpu >= 88f)
            parts.Add("CPU " + cpu.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%");
        if (ram >= 92)
            parts.Add("RAM " + ram.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%");
        FpsPaceNotes.Add(parts, cpu);
        // A hitch is flagged when the 1% low is under 40% of the current FPS above 20. For
        // example, 120 FPS with a low of 40 gives 40 < 48, so the entry is added. The entry spans
        // two lines.
        if (fps > 20d && low > 0.5 && low < fps * 0.4)
            parts.Add(LangExtension.Get("overlay_limit_hitch", "1% low drop") + "\n"
                      + LangExtension.Get("overlay_limit_hitch_sub", "well under the current FPS"));
        if (parts.Count == 0)
            return fps > 20d ? "OK" : "-";
        // When more than four entries exist, the earlier, higher-priority ones win.
        var max = Math.Min(4, parts.Count);
        return string.Join("\n", parts.GetRange(0, max));
    }

    /// <summary>Drop the ".exe" tail for the chip limit line: "game.exe" reads as "game".</summary>
    private static string TrimExe(string name)
    {
        // The length check leaves a bare ".exe" unchanged instead of returning an empty name.
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && name.Length > 4)
            return name[..^4];
        return name;
    }

    /// <summary>First integer in a sensor string ("49°C" → 49); -1 when there is none ("…", "-").</summary>
    private static int LeadingInt(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return -1;
        // Digits before the first non-digit that follows a digit are accumulated, so "49°C" gives
        // 49. A leading minus sign is skipped, so "-5" gives 5.
        var n = 0;
        var any = false;
        foreach (var ch in text)
        {
            if (ch >= '0' && ch <= '9')
            {
                any = true;
                n = n * 10 + (ch - '0');
                // This stops accumulating once the value passes 999, so "12345" yields 1234.
                if (n > 999)
                    break;
                continue;
            }

            if (any)
                break;
        }

        return any ? n : -1;
    }

    private static void PushCharts(App? app, bool wantFps, bool wantAvg, bool wantCpu, bool wantRam,
        bool wantGpu, bool wantTemp, bool wantClocks, bool wantLow, bool wantLow01,
        string fps, string oneLow, string pointOneLow, string avg,
        string cpu, string ram, string gpu, string cpuTemp, string gpuTemp,
        string cpuClock, string gpuClock)
    {
        // When the chart is off, the history is cleared, so turning it back on starts from empty
        // series.
        if (app?.OverlayShowChart != true)
        {
            OverlayChartHistory.Clear();
            return;
        }

        // Each wanted series gets one sample, then Commit runs once per snapshot.
        if (wantFps)
            OverlayChartHistory.Sample("fps", fps);
        if (wantLow)
            OverlayChartHistory.Sample("low", oneLow);
        if (wantLow01)
            OverlayChartHistory.Sample("low01", pointOneLow);
        if (wantAvg)
            OverlayChartHistory.Sample("avg", avg);
        if (wantCpu)
            OverlayChartHistory.Sample("cpu", cpu);
        if (wantRam)
            OverlayChartHistory.Sample("ram", ram);
        if (wantGpu)
            OverlayChartHistory.Sample("gpu", gpu);
        if (wantClocks)
        {
            OverlayChartHistory.Sample("cpuclk", cpuClock);
            OverlayChartHistory.Sample("gpuclk", gpuClock);
        }
        if (wantTemp)
            OverlayChartHistory.Sample("cput", cpuTemp);
        if (app?.OverlayShowGpuTemp == true)
            OverlayChartHistory.Sample("gput", gpuTemp);
        OverlayChartHistory.Commit();
    }

    private static string SensorText(bool known, string value) => known ? value : "…";

    private static string CompactDelta(long bytes)
    {
        var abs = Math.Abs(bytes);
        var sign = bytes > 0 ? "+" : bytes < 0 ? "-" : "";
        var c = System.Globalization.CultureInfo.InvariantCulture;
        if (abs >= 1024L * 1024L * 1024L)
            return sign + (abs / (1024.0 * 1024.0 * 1024.0)).ToString("0.0", c) + "G";
        if (abs >= 1024L * 1024L)
            return sign + (abs / (1024.0 * 1024.0)).ToString("0", c) + "M";
        if (abs >= 1024L)
            return sign + (abs / 1024.0).ToString("0", c) + "K";
        return sign + abs.ToString("0", c);
    }

    /// <summary>
    /// Asks both crosshair surfaces and the layered surface to drop their cached images.
    /// </summary>
    public static void ForgetCrosshairImage()
    {
        _xh?.ForgetImage();
        _xhPreview?.ForgetImage();
        OverlayLayeredSurface.ForgetCardImage();
    }

    /// <summary>
    /// One truth for the pile's look. Runtime changes (show-option toggle, compact strip,
    /// position) bump _lookRev, settings/ini/hardware/custom-skin changes touch OverlayHudStyle.
    /// </summary>
    public static void RefreshLook()
    {
        // Calls from other threads are re-queued onto the UI dispatcher, and the work then runs
        // there.
        if (!lanneren.Core.Compat.UiDispatcher.TryCheckAccess())
        {
            lanneren.Core.Compat.UiDispatcher.Enqueue(RefreshLook);
            return;
        }

        // Bumps the revision and touches the style before repainting. If nothing wants the
        // surface, it is hidden instead.
        _lookRev++;
        OverlayHudStyle.Touch();
        if (WantsWatch() || _hudOn || _menuOpen)
        {
            PlaceAndPaint();
            return;
        }

        HideSurface();
    }

    /// <summary>
    /// Non-Pro users never get a watch. Otherwise any active module or any web pin keeps it
    /// running.
    /// </summary>
    private static bool WantsWatch()
    {
        if (!IsPro())
            return false;
        if (IsHudSettingOn() || WantsCrosshair() || WantsThermal() || WantsFriends() || WantsProStatus())
            return true;
        return _webPins.Count > 0;
    }

    private static bool WantsThermal() => OverlayModuleIgnore.Live("thermal", OverlayThermalPrefs.Enabled);

    /// <summary>
    /// The surface is also needed for a notice-only display or an open menu, even without a watch.
    /// </summary>
    private static bool WantsSurface() => WantsWatch() || _noticeOnly || _menuOpen;

    private static bool WantsCrosshair()
    {
        // The crosshair needs both the gated enable setting and the shown flag.
        if (!IsPro() || App.Current is not App app)
            return false;
        return OverlayModuleIgnore.Live("xh", app.OverlayCrosshair) && app.OverlayXhShown;
    }

    private static bool IsHudSettingOn()
    {
        if (App.Current is App app)
            return app.OverlayHudEnabled;
        return false;
    }

    /// <summary>
    /// True when one of the overlay menu panes is the foreground window. Cheap HWND compares.
    /// </summary>
    public static bool IsOverlayChromeForeground()
    {
        // Without panes or an open menu, no chrome can be in front. Any exception during the
        // compare reads as "not foreground".
        if (_panes.Count == 0 || !_menuOpen)
            return false;
        try
        {
            var fg = FpsGameProbe.ForegroundHwnd();
            if (fg == IntPtr.Zero)
                return false;
            foreach (var pane in _panes.Values)
                if (fg == pane.Hwnd)
                    return true;
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Hand foreground back to the captured game HWND when the user's click (or our Show() on
    /// a fresh spawn) left it on a chrome surface.
    /// </summary>
    public static void ReleaseActivationToGame()
    {
        try
        {
            // The window is found through a fallback chain: the probe, then the cached
            // `_gameHwnd`, then a visible window of the live session's process. PIDs of 4 and
            // below are skipped as system processes. The found handle is cached and brought to the
            // front, and any exception is swallowed.
            var gh = FpsGameProbe.TryGetGameHwnd();
            if (gh == IntPtr.Zero && _gameHwnd != IntPtr.Zero)
                gh = _gameHwnd;
            if (gh == IntPtr.Zero)
            {
                var pid = FpsSessionService.Live.Pid;
                if (pid > 4)
                    gh = FpsGameProbe.TryFindVisibleHwnd(pid);
            }
            if (gh == IntPtr.Zero)
                return;
            _gameHwnd = gh;
            SetForegroundWindow(gh);
        }
        catch
        {
        }
    }

    /// <summary>
    /// The list is created on first use.
    /// </summary>
    private static List<ChipFade> Fades => _fadeList ??= new List<ChipFade>();

    /// <summary>
    /// Only one timer ever exists. It is created on the UI dispatcher's queue or the current
    /// thread's queue; if neither is available, fades do not run. It starts at the idle interval.
    /// </summary>
    private static void EnsureChipFade()
    {
        if (_fadeTimer != null)
            return;
        var q = lanneren.Core.Compat.UiDispatcher.Queue ?? DispatcherQueue.GetForCurrentThread();
        if (q == null)
            return;
        _fadeTimer = q.CreateTimer();
        _fadeTimer.Interval = TimeSpan.FromMilliseconds(FadeIdleMs);
        _fadeTimer.Tick += (_, _) => TickChipFade();
        _fadeLastTick = Environment.TickCount64;
        _fadeTimer.Start();
    }

    private static void TickChipFade()
    {
        var now = Environment.TickCount64;
        // While fades are moving, the real elapsed time is used, clamped to 1–100 ms so a stall
        // cannot jump a fade. While idle, a fixed FadeFrameMs step is assumed.
        double sincePrev = _fadeMoving ? Math.Clamp(now - _fadeLastTick, 1L, 100L) : FadeFrameMs;
        _fadeLastTick = now;
        // The tick time is stamped before this early return, so the next moving tick measures from
        // now.
        if (GlideNow < 0.98)
            return;
        var live = GetCursorPos(out var cur);
        var moving = false;
        // Every fade steps on each tick. If any still changes, the tick counts as moving.
        foreach (var f in Fades)
            moving |= f.Step(live, cur.X, cur.Y, sincePrev);
        // Input rates are only ticked on ticks where no fade moved.
        if (!moving)
            TickInputCps();
        // When no chip surface is shown, the timer is stopped and discarded. EnsureChipFade
        // recreates it later.
        var anyVisible = _hud?.IsShown == true || _music?.IsShown == true || _input?.IsShown == true
            || _inputMouse?.IsShown == true || _pad?.IsShown == true || _thermal?.IsShown == true
            || _manualPro?.IsShown == true || _proStatus?.IsShown == true;
        if (!anyVisible)
        {
            _fadeTimer?.Stop();
            _fadeTimer = null;
            return;
        }

        _fadeMoving = moving;
        // The interval switches between the frame rate and the idle rate, and is only reassigned
        // when it differs.
        var want = moving ? FadeFrameMs : FadeIdleMs;
        if (_fadeTimer != null && (int)_fadeTimer.Interval.TotalMilliseconds != want)
            _fadeTimer.Interval = TimeSpan.FromMilliseconds(want);
    }

    private static void SyncFriends()
    {
        // The friends chip requires Pro and the gated "friends" enable. Clearing the stamp forces
        // a repaint on the next ShowFriends.
        _friendsOn = IsPro() && OverlayModuleIgnore.Live("friends",
                                                          OverlayFriendsPrefs.Enabled);
        _friendsStamp = "";
        // The Changed handler is attached once. It marshals to the UI thread and repaints only if
        // the service has started, friends are on, and the watch is wanted.
        if (!_friendsHooked)
        {
            _friendsHooked = true;
            FriendsSync.Changed += () => lanneren.Core.Compat.UiDispatcher.Enqueue(() =>
            {
                _friendsStamp = "";
                if (_started && _friendsOn && WantsWatch())
                    PlaceAndPaint();
            });
        }

        if (_friendsOn)
            FriendsSync.Start();
        else
            HideFriends();
    }

    private static bool WantsFriends() => OverlayModuleIgnore.Live("friends",
                                                                    OverlayFriendsPrefs.Enabled);

    /// <summary>Settings "Reset position" — next PlaceAndPaint lays the chip at its default 1/3 spot.</summary>
    public static void ResetFriendsPosition()
    {
        OverlayFriendsPrefs.Drag.Reset();
        _friendsStamp = "";
        if (lanneren.Core.Compat.UiDispatcher.TryCheckAccess())
            PlaceAndPaint();
        else
            lanneren.Core.Compat.UiDispatcher.Enqueue(() => PlaceAndPaint());
    }

    /// <summary>
    /// Only friends in the "ingame", "online" or "tray" state count. When Show is 1, only in-game
    /// friends count. `total` counts every match, but rows stop at MaxRows, and the rest are
    /// reported as the hidden count.
    /// </summary>
    private static OverlayFriendsView FriendsViewNow(bool edit)
    {
        var snap = FriendsSync.Current;
        var ingOnly = OverlayFriendsPrefs.Show == 1;
        var rows = new System.Collections.Generic.List<OverlayFriendRow>();
        var total = 0;
        FriendsGameCatalog.EnsureLoaded();
        if (snap != null)
        {
            foreach (var f in snap.Friends)
            {
                var inGame = f.State == "ingame";
                if (inGame || f.State == "online" || f.State == "tray")
                {
                    if (ingOnly && !inGame)
                        continue;
                    total++;
                    if (rows.Count < OverlayFriendsPrefs.MaxRows)
                    {
                        // In-game rows show the catalog name of their game, or a generic in-game
                        // label when no game is set. Blank nicks show as "?".
                        var gameText = inGame
                            ? string.IsNullOrEmpty(f.Game)
                                ? LangExtension.Get("friends_state_ingame", "w grze")
                                : FriendsGameCatalog.Find(f.Game).Name
                            : "";
                        rows.Add(new OverlayFriendRow(
                            string.IsNullOrWhiteSpace(f.Nick) ? "?" : f.Nick, inGame, gameText));
                    }
                }
            }
        }

        var invite = "";
        // One invite names its sender. Several name the first sender plus a count: 3 invites give
        // "first (+2)".
        if (OverlayFriendsPrefs.Invites && snap != null)
        {
            var inc = snap.Incoming;
            if (inc != null && inc.Count > 0)
            {
                var first = inc[0].Nick ?? "?";
                invite = inc.Count == 1
                    ? string.Format(LangExtension.Get("overlay_friends_invite", "Zaproszenie: {0}"), first)
                    : string.Format(
                        LangExtension.Get("overlay_friends_invites", "Zaproszenia: {0} (+{1})"),
                        first, inc.Count - 1);
            }
        }

        var title = string.Format(LangExtension.Get("overlay_friends_title", "Znajomi · {0}"), total);
        // The empty text depends on whether a snapshot exists: with none the user is asked to log
        // in, and with one it says nobody is online.
        var empty = snap == null
            ? LangExtension.Get("overlay_friends_login", "Zaloguj się, żeby widzieć znajomych")
            : LangExtension.Get("overlay_friends_empty", "Nikt nie jest teraz online");
        return new OverlayFriendsView(rows, Math.Max(0, total - rows.Count), title, invite, empty, edit);
    }

    /// <summary>
    /// Edit mode means the menu is open and no ProSeek run is active. Outside edit mode, a chip
    /// with no rows and no invite is hidden.
    /// </summary>
    private static void ShowFriends(int gx, int gy, int gw, int gh, int pad)
    {
        if (!_friendsOn)
        {
            HideFriends();
            return;
        }

        var edit = _menuOpen && !ProSeekRunner.IsRunning;
        var view = FriendsViewNow(edit);
        if (!edit && view.Rows.Count == 0 && view.Invite.Length == 0)
        {
            HideFriends();
            return;
        }

        var sc = OverlayFriendsPrefs.Scale;
        var cz = OverlayFriendsChip.Measure(view, sc);
        var cw = cz.Width;
        var ch = cz.Height;
        // A chip larger than the target rect, less a margin, is hidden instead of being drawn
        // clipped.
        if (cw > gw - FadeFrameMs || ch > gh - FadeFrameMs)
        {
            HideFriends();
            return;
        }

        if (_friends == null)
        {
            _friends = new OverlayLayeredSurface(@"friends");
            _friends.MouseInput = OnFriendsMouse;
            _friends.CursorId = ChipMoveCursor;
        }

        // While a drag or resize is active in edit mode, the mouse handler owns placement, so
        // nothing is laid out here.
        if (edit && (OverlayFriendsPrefs.Drag.Active || _friendsResize.Active))
            return;
        int px, py;
        // A saved position is fitted into the game rect. Otherwise the chip goes to the left edge,
        // one third down, clamped inside the padding. For example, gy=0, gh=1080, ch=200, pad=16
        // gives py=360 within [16, 864].
        if (OverlayFriendsPrefs.Drag.TryGetSaved(out var sx, out var sy))
            OverlayChipDrag.Place(sx, sy, gx, gy, gw, gh, cw, ch, out px, out py);
        else
        {
            px = gx + pad;
            py = Math.Clamp(gy + gh / 3, gy + pad, Math.Max(gy + pad, gy + gh - ch - pad));
        }

        // Entering or leaving edit mode flips click-through, so the chip only takes mouse input
        // while editing. Any half-done gesture is cancelled.
        if (_friendsEdit != edit || _friends.PassesClicks == edit)
        {
            _friendsEdit = edit;
            _friendsResize.End();
            OverlayFriendsPrefs.Drag.Cancel();
            _friends.SetClickThrough(!edit);
        }

        // The stamp covers content, scale and rect. If it matches and the chip is shown, the
        // repaint is skipped.
        var stamp = OverlayFriendsChip.Stamp(view, sc) + "|" + px + ":" + py + ":" + cw + ":" + ch;
        if (stamp == _friendsStamp && _friends.IsShown)
            return;
        // A chip that was hidden snaps its fade state before being placed.
        if (!_friends.IsShown)
            _friendsFade.Snap();
        _friendsStamp = stamp;
        _laidFriendsW = cw;
        _laidFriendsH = ch;
        _friends.ResetOpacity(_friendsFade.Current);
        _friends.Place(px, py, cw, ch);
        _friends.PaintCustom((g, _) => OverlayFriendsChip.Draw(g, view, cw, ch,
            FriendsAlpha(false), sc));
        EnsureChipFade();
    }
    private static void OnFriendsMouse(OverlayMouse kind, int sx, int sy, int delta)
    {
        // Input is handled only in edit mode with a known target rect. `lx`/`ly` are chip-local
        // coordinates, used for the resize hit test.
        if (_friends == null || !_friendsEdit || !TryTargetRect(out var gx, out var gy, out var gw, out var gh))
            return;
        var drag = OverlayFriendsPrefs.Drag;
        var lx = sx - _friends.X;
        var ly = sy - _friends.Y;
        switch (kind)
        {
            case OverlayMouse.Right:
                ShowChipMenu(sx, sy, @"friends", null);
                break;

            case OverlayMouse.Down:
                // A press inside the resize hit zone starts a resize; a press anywhere else starts
                // a drag.
                if (OverlayChipResize.Hit(_laidFriendsW, _laidFriendsH, lx, ly))
                {
                    _friendsResize.Begin(sx, OverlayFriendsPrefs.Scale, _laidFriendsW, _friends.X, _friends.Y);
                    _friends.CursorId = ChipResizeCursor;
                    break;
                }
                drag.Begin(sx, sy, _friends.X, _friends.Y);
                _friends.CursorId = ChipMoveCursor;
                break;

            case OverlayMouse.Move:
                if (_friendsResize.Active)
                {
                    ApplyFriendsScale(sx, gx, gy, gw, gh);
                    break;
                }

                if (drag.Active)
                {
                    drag.Track(sx, sy, gx, gy, gw, gh, _laidFriendsW, _laidFriendsH,
                        out var mx, out var my);
                    _friends.MoveTo(mx, my);
                    break;
                }

                // With no gesture active, the cursor shows which action a press would start.
                _friends.CursorId = OverlayChipResize.Hit(_laidFriendsW, _laidFriendsH, lx, ly)
                    ? ChipResizeCursor
                    : ChipMoveCursor;
                break;

            case OverlayMouse.Up:
            case OverlayMouse.Lost:
                // On release or capture loss, a resize stores its scale and commits the current
                // position. A drag ends at the chip's position. Both clear the stamp so the next
                // layout repaints.
                if (_friendsResize.Active)
                {
                    OverlayFriendsPrefs.Scale = _friendsResize.Track(sx);
                    _friendsResize.End();
                    drag.Commit(_friends.X, _friends.Y, gx, gy, gw, gh, _laidFriendsW, _laidFriendsH);
                    _friendsStamp = "";
                }
                if (drag.Active)
                {
                    drag.End(_friends.X, _friends.Y, gx, gy, gw, gh, _laidFriendsW, _laidFriendsH);
                    _friendsStamp = "";
                }
                break;
        }
    }

    /// <summary>
    /// Re-measures the chip at the tracked scale. It keeps the resize pin point, clamped inside the
    /// game rect, and paints at hover opacity.
    /// </summary>
    private static void ApplyFriendsScale(int sx, int gx, int gy, int gw, int gh)
    {
        if (_friends == null)
            return;
        var sc = _friendsResize.Track(sx);
        var view = FriendsViewNow(true);
        var cz = OverlayFriendsChip.Measure(view, sc);
        var cw = cz.Width;
        var ch = cz.Height;
        var px = Math.Clamp(_friendsResize.PinX, gx, Math.Max(gx, gx + gw - cw));
        var py = Math.Clamp(_friendsResize.PinY, gy, Math.Max(gy, gy + gh - ch));
        _laidFriendsW = cw;
        _laidFriendsH = ch;
        _friends.CursorId = ChipResizeCursor;
        _friends.Place(px, py, cw, ch);
        _friendsStamp = "";
        _friends.PaintCustom((g, _) => OverlayFriendsChip.Draw(g, view, cw, ch,
            FriendsAlpha(true), sc));
    }

    private static byte FriendsAlpha(bool hover)
    {
        var normal = OverlayFriendsPrefs.Opacity;
        var hot = Math.Min(OverlayFriendsPrefs.HoverOpacity, normal);
        // Opacity is a percentage scaled to a byte: 80 becomes 204. Hover opacity is capped at the
        // normal opacity.
        return (byte)Math.Clamp((int)Math.Round((hover ? hot : normal) * 2.55), 0, 255);
    }

    private static void StageFriendsNudge(int dx, int dy)
    {
        // Nudges are skipped while hidden, before the first layout, or during a drag. A staged
        // move joins the batch through AddMove.
        if (_friends == null || !_friends.IsShown || _laidFriendsW <= 0 || OverlayFriendsPrefs.Drag.Active)
            return;
        if (_friends.StageNudge(dx, dy, out var hwnd, out var x, out var y))
            AddMove(hwnd, x, y);
    }

    private static void HideFriends()
    {
        _friendsStamp = "";
        _friendsResize.End();
        OverlayFriendsPrefs.Drag.Cancel();
        try { _friends?.Hide(); } catch { }
    }

    private static void TearDownFriends()
    {
        try { _friends?.Dispose(); } catch { }
        _friends = null;
        _friendsStamp = "";
    }

    /// <summary>
    /// Reports whether the window's process should get no overlay. The result is memoized per HWND
    /// and ignore-list revision, and a revision of -1 forces a recheck.
    /// </summary>
    private static bool IgnoredGame(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero)
            return false;
        EnsureIgnoreHooks();
        // (hwnd, list revision) memo: the list's IsExcluded does OrdinalIgnoreCase
        // HashSet lookups on a process-name string; skip them while nothing changed.
        if (hwnd == _ignoreHwnd && _ignoreRev == OverlayIgnoreList.Rev)
            return _ignoreHit;
        _ignoreHwnd = hwnd;
        _ignoreRev = OverlayIgnoreList.Rev;
        _ignoreHit = false;
        var pid = FpsGameProbe.WindowPid(hwnd);
        // PIDs of 4 and below are never ignored. The memo already holds false for this handle.
        if (pid <= 4)
            return false;
        var name = FpsGameProbe.TrySnapshotExeName((int)pid);
        // The bench exe is always ignored. A listed exe is ignored unless it is the manual target
        // and ManualBypass is on.
        if (IsBenchExe(name))
        {
            _ignoreHit = true;
            return true;
        }

        if (OverlayIgnoreList.IsExcluded(name) && !(OverlayManualTarget.Is(hwnd) && OverlayDetectPrefs.ManualBypass))
        {
            _ignoreHit = true;
            return true;
        }

        // Processes that are not excluded are reported through NoteSeen.
        OverlayIgnoreList.NoteSeen(name);
        return false;
    }

    private static void EnsureIgnoreHooks()
    {
        // Both handlers are attached only once. Each one resets the memo revision and refreshes
        // the look. A failure while refreshing the catalog excludes is swallowed.
        if (_ignoreHooked)
            return;
        _ignoreHooked = true;
        OverlayIgnoreList.Changed += () =>
        {
            _ignoreRev = -1;
            RefreshLook();
        };
        OverlayDetectPrefs.Changed += () =>
        {
            // No manual pin = nothing to keep.
            if (!OverlayDetectPrefs.ManualPin)
                OverlayManualTarget.Clear();
            _ignoreRev = -1;   // recompute once the manual toggle moved
            RefreshLook();
        };
        try
        {
            OverlayCatalogExcludes.RefreshSoon();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Matches "LanneRen.Bench" with any extension or none, ignoring case.
    /// </summary>
    private static bool IsBenchExe(string name) =>
        string.Equals(System.IO.Path.GetFileNameWithoutExtension(name), "LanneRen.Bench",
            StringComparison.OrdinalIgnoreCase);
}
