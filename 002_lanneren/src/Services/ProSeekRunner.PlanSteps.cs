/*
 * Builds the ordered list of steps for a seek run and supplies the per-step helpers that run it.
 * BuildRows turns the option flags into rows, or into a short plan when a check result exists, and
 * CountSteps gives a step count for the preview. For each step, other helpers pick the settle
 * delay and its explanation, skip changes this PC cannot make, and read back whether a change
 * really took. Before a measurement, WaitQuiet samples the CPU time of all other processes until
 * background load nears the run's idle reference, and names likely causes if it never does.
 * GameModeStep runs its own measure, restore and re-measure sequence and keeps the better state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using LanneRen.Core.Engine;
using lanneren.Core;
using lanneren.Engine;
using RowState = lanneren.Services.SeekState;

namespace lanneren.Services;

/// <summary>
/// Proseek session runner: resumes the SAME session the check opened (check booth, engine,
/// mods, gpu watcher all reused) and walks the plan configuration by configuration:
/// baseline -> each proven setting one at a time, measured against the baseline ->
/// then measured vs nearest reference (as in mix.cs) -> the winners are combined on the
/// last step of the same session and measured vs baseline -> keep whichever is better.
/// </summary>
internal static partial class ProSeekRunner
{
    /// <summary>Plan = base, enabled basic settings, enabled PRO settings and the final row.</summary>
    private static List<SeekRow> BuildRows()
    {
        // The base row is always first, so every later row has a starting measurement to compare
        // against.
        List<SeekRow> rows = [Row("base", "base", "seek_step_base", "No optimization")];
        // When a check result exists, the plan is only base, final and possibly one shell check
        // row, and none of the option flags below are read.
        if (_check is not null)
        {
            rows.Add(Row("final", "final", "cfg_step_check", "Recommended set"));
            if (_optShell && _check.ProTested)
            {
                // The shell row tests the state the check did not choose: if the picks contain
                // "shell-off", the row measures the interface switched on, and otherwise switched
                // off.
                var shellOn = _check.Picks.Any(p => p.Id == "shell-off");
                rows.Add(shellOn
                    ? Row("shell-gpu", "shellchk", "seek_step_shell_gpu_on", "Windows interface on (check on this arena)")
                    : Row("shell-gpu", "shellchk", "seek_step_shell_gpu_off", "Windows interface off (check on this arena)"));
            }
            return rows;
        }
        if (_optPlan) rows.Add(Row("plan", "basic", "seek_step_plan", "Basic: power plan"));
        // Services rows are added as an off/on pair, and only when SvcUnits has at least one
        // entry.
        if (_optSvc && SvcUnits().Count > 0)
        {
            rows.Add(Row("svc-all-off", "svc", "seek_step_svc_all_off", "Background services: off"));
            rows.Add(Row("svc-all-on",  "svc", "seek_step_svc_all_on",  "Background services: on"));
        }
        if (_optGameMode)
        {
            // A null reading means the Game Mode state is unknown, so no row is added. Otherwise
            // only the opposite of the current state is tested: on gives a "gamemode-off" row, off
            // gives a "gamemode-on" row.
            var gameMode = SeekSysTweaks.ReadGameMode();
            if (gameMode is not null)
                rows.Add(gameMode.Value
                    ? Row("sys-gamemode-off", "sys", "seek_step_gamemode_off", "Game Mode off")
                    : Row("sys-gamemode-on",  "sys", "seek_step_gamemode_on",  "Game Mode on"));
        }
        if (_optPro)
        {
            rows.Add(Row("pro", "pro", "seek_step_pro", "PRO on (your profile)"));
            // One row per priority class. CheckPriority later maps these exact ids back to a
            // ProcessPriorityClass.
            if (_optPrio) { rows.Add(Row("prio-normal", "prio", "seek_step_normal", "Priority: normal")); rows.Add(Row("prio-above", "prio", "seek_step_above", "Priority: above normal")); rows.Add(Row("prio-high", "prio", "seek_step_high", "Priority: high")); }
            if (_optTimer) { rows.Add(Row("timer-off", "timer", "seek_step_timer_off", "Kernel timer off")); rows.Add(Row("timer-on", "timer", "seek_step_timer_on", "Kernel timer 0.5 ms")); }
            if (_optFocus) { rows.Add(Row("focus-off", "focus", "seek_step_focus_off", "Focus Assist off")); rows.Add(Row("focus-on", "focus", "seek_step_focus_on", "Focus Assist on")); }
            if (_optCores)
            {
                rows.Add(Row("cores-off", "cores", "seek_step_cores_off", "Cores: all free"));
                // The saved-map row is offered only when SavedCoresDistinct reports the saved map
                // as distinct.
                if (SavedCoresDistinct())
                    rows.Add(Row("cores-saved", "cores", "seek_step_cores_saved", "Cores: your map"));
                var cpuN = Environment.ProcessorCount;
                // The reserve row needs at least 4 logical processors. The reserve2 row needs at
                // least 8 and at least two threads on core 0.
                if (cpuN >= 4)
                    rows.Add(Row("cores-reserve", "cores", "seek_step_cores_reserve", "Cores: game skips CPU 0, background on all (safe)"));
                if (cpuN >= 8 && Core0Threads().Count >= 2)
                    rows.Add(Row("cores-reserve2", "cores", "seek_step_cores_reserve2", "Cores: background on core 0 (both threads)"));
            }
            if (_optShell) { rows.Add(Row("shell-off", "shell", "seek_step_shell_off", "System shell off")); rows.Add(Row("shell-on", "shell", "seek_step_shell_on", "System shell on")); }
            if (_optCpuMin) { rows.Add(Row("cpumin-off", "cpumin", "seek_step_cpumin_off", "Minimum processor state: system")); rows.Add(Row("cpumin-on", "cpumin", "seek_step_cpumin_on", "Minimum processor state: 100%")); }
            if (_optStandby) { rows.Add(Row("standby-off", "standby", "seek_step_standby_off", "Standby memory cleanup off")); rows.Add(Row("standby-on", "standby", "seek_step_standby_on", "Standby memory cleanup on")); }
        }
        // The final row is added only if some step besides base was added; with every option off,
        // the plan is just the base row.
        if (rows.Count > 1) rows.Add(Row("final", "final", "seek_step_final", "Best set together"));
        return rows;
    }

    /// <summary>Rows this run will produce, for the preview.</summary>
    public static int CountSteps(bool plan, bool svc, bool pro, bool prio, bool timer, bool focus,
        bool cores, bool shell, bool gameMode = true, bool cpumin = true, bool standby = true, bool full = false)
    {
        // The count starts at 2 for the base and final rows, and the flags below add to it.
        int n = 2; // base + final
        if (plan) n++;
        // Services count as two rows under the same SvcUnits condition that BuildRows uses.
        if (svc && SvcUnits().Count > 0) n += 2; // off + on
        if (gameMode) n += 2;
        if (!pro) return n + 1;

        n++; // PRO
        if (prio) n += Alt(3);
        // Timer rows are counted when full is set, or when TimerPerProcess returns false.
        if (timer) { if (full || !TimerPerProcess()) n += Alt(2); }
        if (focus) n += Alt(2);
        if (cores)
        {
            var cpuN = Environment.ProcessorCount;
            // m follows the cores conditions in BuildRows. For example, with 8 logical CPUs, a
            // distinct saved map and two core-0 threads, m = 1 + 1 + 1 + 1 = 4 before Alt is
            // applied.
            var m = 1 + (SavedCoresDistinct() ? 1 : 0) + (cpuN >= 4 ? 1 : 0) + (cpuN >= 8 && Core0Threads().Count >= 2 ? 1 : 0);
            n += Alt(m);
        }
        if (shell) n += Alt(2);
        n += (cpumin ? Alt(2) : 0) + (standby ? Alt(2) : 0);
        return n + 1 + 3;
    }

    /// <summary>
    /// Id drives the switches in SettleFor, SettleWhy, Applicable and VerifyTweak, and Group is
    /// what GroupOn and group-based checks look at.
    /// </summary>
    private static SeekRow Row(string id, string group, string key, string fallback) =>
        new() { Id = id, Group = group, Title = key.Get(fallback) };

    /// <summary>Wait after a change before measuring, in milliseconds; longer without a configured source.</summary>
    private static int SettleFor(string id)
    {
        // Without a configured source, every wait is longer: 15 s for shell rows, 12 s for cores,
        // 10 s for plan, pro, final and services, and 8 s for everything else.
        if (_source is null)
        {
            if (id is "shell-off" or "shell-on") return 15000;
            if (id.StartsWith("cores-", StringComparison.Ordinal)) return 12000;
            if (id is "plan" or "pro" or "final" || id.StartsWith("svc-", StringComparison.Ordinal)) return 10000;
            return 8000;
        }

        // With a source, shell rows wait 8 s, standby-on 6 s, plan, pro, final and services 5 s,
        // cores use SettleMs, and the rest 3 s. Standby-on is tested before the fallback so it
        // gets its longer wait.
        if (id is "shell-off" or "shell-on") return 8000;
        if (id == "standby-on") return 6000;
        if (id is "plan" or "pro" or "final" || id.StartsWith("svc-", StringComparison.Ordinal)) return 5000;
        if (id.StartsWith("cores-", StringComparison.Ordinal)) return SettleMs;
        return 3000;
    }

    private static string SettleWhy(string id)
    {
        // Exact ids are tested before groups, so "cpumin-on" gets the power text rather than the
        // quick one. Each text keeps a {0} placeholder for the seconds.
        var group = GroupOf(id);
        if (id is "base") return Loc("seek_settle_base", "Measuring the starting state, first a short pause ({0} s)...");
        if (id == "shell-off") return Loc("seek_settle_shell_off", "Explorer is off, waiting until Windows frees its memory and CPU ({0} s)...");
        if (id is "plan" or "cpumin-on" or "cpumin-off")
            return Loc("seek_settle_power", "New power settings apply, the processor changes its clocks ({0} s)...");
        if (id == "standby-on") return Loc("seek_settle_standby", "Standby memory cleared, Windows loads it back ({0} s)...");
        if (id == "shell-on") return Loc("seek_settle_shell_on", "Explorer starts again, waiting until it finishes loading the desktop ({0} s)...");
        if (id is "pro" or "final") return Loc("seek_settle_pro", "The PRO session closes and pauses background programs, waiting until the system settles ({0} s)...");
        if (group is "cores") return Loc("seek_settle_cores", "Windows moves game and background threads to the new cores ({0} s)...");
        if (group is "svc") return Loc("seek_settle_svc", "Services are switching, waiting until Windows is done ({0} s)...");
        return Loc("seek_settle_quick", "The setting works right away, a short pause to even out ({0} s)...");
    }

    /// <summary>A step whose change cannot happen on this PC (for example a power scheme value this PC
    /// does not expose) is shown and skipped instead of being measured.</summary>
    private static bool Applicable(string id, out string why)
    {
        // An empty reason goes with a true result, meaning the step can run.
        why = "";
        try
        {
            // Minimum processor state rows are skipped on battery power, and also when CanMinCpu
            // fails; the battery check comes first.
            if (id.StartsWith("cpumin-", StringComparison.Ordinal))
            {
                if (SeekSysTweaks.OnBattery())
                { why = "seek_skip_battery".Get("The PC runs on battery. This option only works plugged in."); return false; }
                if (!ProSessionTweaks.CanMinCpu(out _))
                { why = "seek_skip_cpumin".Get("The power plan does not let us read the minimum processor state."); return false; }
            }
            // Both standby rows are skipped when the memory lists cannot be read. Any exception
            // also skips the step, with its message as the reason.
            if (id.StartsWith("standby-", StringComparison.Ordinal) && !ProSessionTweaks.ReadMemoryLists(out _, out _))
            { why = "seek_skip_standby".Get("Windows does not let us read the memory lists."); return false; }
            return true;
        }
        catch (Exception ex) { why = ex.Message; return false; }
    }

    /// <summary>Per-step readback: null when the change took, otherwise the reason shown on the row.</summary>
    private static string? VerifyTweak(string id)
    {
        try
        {
            // One shared failure text is used by every case that has no more specific message.
            var bad = "seek_tweak_fail".Get("The change did not apply, so this step was not measured.");
            switch (id)
            {
                // "cpumin-on" passes only on an exact reading of 100. "cpumin-off" fails only when
                // a value of 100 or more is read, so a null reading passes.
                case "cpumin-on":   return ProSessionTweaks.ReadMinCpu() is 100 ? null : bad;
                case "cpumin-off":  { var mn = ProSessionTweaks.ReadMinCpu(); return mn is { } v && v >= 100 ? bad : null; }
                // Standby cleanup cannot be read back, so the result of the last purge in
                // _lastPurgeOk decides.
                case "standby-on":  return _lastPurgeOk ? null : bad;
                case "prio-normal":
                case "prio-high":
                case "prio-above":  return CheckPriority(id) ? null : bad;
                case "focus-on":    return ProSessionEnhancements.FocusAssistApplied ? null : bad;
                case "focus-off":   return ProSessionEnhancements.FocusAssistApplied ? bad : null;
                case "timer-on":
                case "timer-off":
                    // If the app has no timer service, there is nothing to check and the step
                    // passes.
                    if ((Microsoft.UI.Xaml.Application.Current as App)?._timerService is not { } timer) return null;
                    // The service's active state must match the row: active for "timer-on",
                    // inactive for "timer-off".
                    if (timer.IsActive != (id == "timer-on")) return bad;
                    var ms = timer.QueryCurrentMilliseconds();
                    // "timer-on" also needs a current resolution of at most 0.6 ms. For example, a
                    // reading of 1.0 ms gives the specific message with "1.00".
                    return id == "timer-on" && ms > 0.6
                        ? string.Format(CultureInfo.CurrentCulture, "seek_check_timer_fail".Get("Windows did not accept the 0.5 ms timer (now {0} ms)."),
                            ms.ToString("0.00", CultureInfo.CurrentCulture))
                        : null;
                // Ids starting with "cores-" are checked through the affinity mask. Any other id
                // has no readback and counts as applied.
                default:            return id.StartsWith("cores-", StringComparison.Ordinal) ? (CheckCores(id) ? null : bad) : null;
            }
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>The priority class is read back from the game process; a process that cannot be read counts as passed.</summary>
    private static bool CheckPriority(string id)
    {
        try
        {
            using var p = Process.GetProcessById(_gamePid);
            // Any id that is not high or above maps to Normal, which covers "prio-normal".
            var want = id switch { "prio-high" => ProcessPriorityClass.High, "prio-above" => ProcessPriorityClass.AboveNormal, _ => ProcessPriorityClass.Normal };
            return p.PriorityClass == want;
        }
        catch { return true; }
    }

    /// <summary>Compares the game's affinity mask with the one the step should have left; a failed read counts as passed.</summary>
    private static bool CheckCores(string id)
    {
        try
        {
            // The mask is limited to 64 bits. With n = 64 every bit is set through -1, because a
            // 64-bit shift would not produce that value.
            var n = Math.Min(Environment.ProcessorCount, 64);
            long full = n >= 64 ? -1L : (1L << n) - 1L;
            // With 8 CPUs, full is 0xFF: reserve clears CPU 0 giving 0xFE, reserve2 keeps 0xFF,
            // split clears the lower half giving 0xF0, and saved sets one bit per saved thread
            // below 64. Any other id, or a missing saved map, expects the full mask.
            long mask = id switch
            {
                "cores-reserve"  => full & ~1L,
                "cores-reserve2" => full,
                "cores-split"    => full & ~((1L << (n / 2)) - 1L),
                "cores-saved"    => SavedCores(out var th, out _) && th is not null
                    ? th.Where(c => c < 64).Aggregate(0L, (m, c) => m | (1L << c))
                    : full,
                _                => full,
            };
            using var p = Process.GetProcessById(_gamePid);
            // The whole mask must match exactly; a superset or subset fails.
            return p.ProcessorAffinity == mask;
        }
        catch { return true; }
    }

    /// <summary>Lowest utilisation (100% = whole CPU) of every process except our own and the game, over given one-second samples.</summary>
    private static double OtherCpuPercent(CancellationTokenSource cts, int samples)
    {
        // best stays at MaxValue only if no interval had positive wall time, and that case returns
        // 0.
        double best = double.MaxValue;
        var last = OtherCpuTicks();
        DateTime when = DateTime.UtcNow;
        for (int s = 0; s < samples; s++)
        {
            Sleep(cts, 1000);
            var now = OtherCpuTicks();
            DateTime at = DateTime.UtcNow;
            // Wall time is multiplied by the processor count, so 100 means every CPU is busy. For
            // example, 1 s on 8 CPUs with 0.4 s of CPU used by other processes gives 5%.
            double wall = (at - when).Ticks * (double)Environment.ProcessorCount;
            // The lowest interval is kept, so one quiet second sets the result even if the others
            // were busy.
            if (wall > 0) best = Math.Min(best, Math.Max(0, (now - last) / wall * 100));
            last = now; when = at;
        }
        return best == double.MaxValue ? 0 : best;
    }

    /// <summary>Hold before a measured step until background CPU use drops near this run's idle level, for at most 20 s.
    /// Returns the seconds the wait took.</summary>
    private static double WaitQuiet(CancellationTokenSource cts, List<SeekRow> rows, string id)
    {
        // A negative _quietRef means this run has no idle reference, so there is no wait.
        if (_quietRef < 0) return 0;
        // The threshold is the larger of reference + 1.5 points and reference × 1.3. A reference
        // of 2% gives max(3.5, 2.6) = 3.5; a reference of 10% gives max(11.5, 13) = 13.
        double need = Math.Max(_quietRef + 1.5, _quietRef * 1.3);
        DateTime started = DateTime.UtcNow;
        // The snapshot taken before the wait lets Causes attribute CPU time to processes if the
        // system never settles.
        var before = Snap();
        long lastTicks = OtherCpuTicks();
        DateTime lastAt = DateTime.UtcNow;
        int below = 0;
        while ((DateTime.UtcNow - started).TotalMilliseconds < 20_000)
        {
            Sleep(cts, 1000);
            long now = OtherCpuTicks();
            DateTime at = DateTime.UtcNow;
            double wall = (at - lastAt).Ticks * (double)Environment.ProcessorCount;
            double used = wall > 0 ? Math.Max(0, (now - lastTicks) / wall * 100) : 0;
            lastTicks = now; lastAt = at;
            // Two quiet seconds in a row end the wait. A busy second resets the counter and shows
            // the current load against the limit.
            if (used <= need) { if (++below >= 2) break; }
            else
            {
                below = 0;
                Note(string.Format(CultureInfo.CurrentCulture, "seek_quiet_wait2".Get("Waiting for the system to settle after the change: background uses {0:0}% of the CPU, at most {1:0.0}% is needed ({2} s, at most {3} s)..."),
                    used, need, (int)(DateTime.UtcNow - started).TotalSeconds, 20));
            }
        }
        // On timeout the row gets a warning listing the likely causes, and the measurement still
        // goes ahead.
        if (below < 2)
        {
            string causes = Causes(before, started);
            Alert(rows, id, string.Format(CultureInfo.CurrentCulture, "seek_alert_quiet".Get("The system did not settle within {0} s. {1} Measuring anyway, this result is less certain."),
                20, causes));
        }
        return (DateTime.UtcNow - started).TotalSeconds - 2;
    }

    /// <summary>Raises the game window before a measurement, but only when the foreground window is the desktop or the taskbar:
    /// anything else has its own reason to be on top and keeps it.</summary>
    private static void FocusArena(string id)
    {
        try
        {
            // The foreground window's class name decides whether the desktop or taskbar is in
            // front.
            var fg0 = GetForegroundWindow();
            var cls0 = "";
            if (fg0 != IntPtr.Zero) { var sb = new StringBuilder(128); GetClassName(fg0, sb, 128); cls0 = sb.ToString(); }
            // No foreground window at all is treated the same as the desktop.
            bool desktop = fg0 == IntPtr.Zero || cls0 is "Shell_TrayWnd" or "Shell_SecondaryTrayWnd" or "Progman" or "WorkerW";
            if (!desktop) return;
            using var proc = Process.GetProcessById(_gamePid);
            IntPtr hwnd = proc.MainWindowHandle;
            // There is nothing to do if the game has no main window or already has the foreground.
            if (hwnd == IntPtr.Zero || hwnd == fg0) return;
            uint myTid = GetCurrentThreadId();
            uint fgTid = fg0 != IntPtr.Zero ? GetWindowThreadProcessId(fg0, out _) : 0;
            // Input is attached to the foreground window's thread only when that thread exists and
            // differs from ours. It is detached in the finally block, even if raising the window
            // throws.
            bool attached = fgTid != 0 && fgTid != myTid && AttachThreadInput(myTid, fgTid, true);
            try
            {
                BringWindowToTop(hwnd);
                SetForegroundWindow(hwnd);
            }
            finally { if (attached) AttachThreadInput(myTid, fgTid, false); }
            Engine.Windows.ConfigRunWindow.RaiseNow();
            // The trace records which window class held the focus and whether the game window is
            // now in the foreground.
            Trace($"{id}: fokus mial {(cls0.Length > 0 ? cls0 : "nikt")}, oddany arenie ({(GetForegroundWindow() == hwnd ? "ok" : "nie wyszlo")})");
        }
        catch (Exception ex) { Trace("fokus areny: " + ex.Message); }
    }

    private static (float Temp, float Mhz) Therm()
    {
        try
        {
            // A temperature counts only if it is strictly between 5 and 125 °C, and a clock only
            // from 200 MHz up. Other readings, and any exception, become -1, meaning unknown.
            var p = OverlayOsSampler.TryReadPace(true, false);
            float temp = p.CpuTemp;
            return (temp is > 5 and < 125 ? p.CpuTemp : -1f, p.CpuMhz >= 200 ? p.CpuMhz : -1f);
        }
        catch { return (-1f, -1f); }
    }

    /// <summary>
    /// Snapshot of cumulative CPU ticks by process id. It skips ids of 4 or below, this process,
    /// the game and any process named LanneRen.Bench. Processes that throw on read are left out,
    /// and each Process object is disposed.
    /// </summary>
    private static Dictionary<int, (string Name, long Ticks)> Snap()
    {
        var d = new Dictionary<int, (string Name, long Ticks)>();
        int me = Environment.ProcessId;
        foreach (var p in Process.GetProcesses())
        {
            try { if (p.Id > 4 && p.Id != me && p.Id != _gamePid && !p.ProcessName.Equals("LanneRen.Bench", StringComparison.OrdinalIgnoreCase)) d[p.Id] = (p.ProcessName, p.TotalProcessorTime.Ticks); }
            catch { }
            finally { p.Dispose(); }
        }
        return d;
    }

    /// <summary>Names what was most active between snapshots: a process that lives for the whole interval and moved the most CPU.</summary>
    private static string Causes(Dictionary<int, (string Name, long Ticks)> a, DateTime t0)
    {
        var cul = CultureInfo.CurrentCulture;
        var causes = new List<string>();
        try
        {
            // A second snapshot is compared with the first for ids present in both. Deltas are
            // summed by process name, so two same-name processes at 3% each show as 6%. Names at
            // 1% or more are ranked, and at most three are kept.
            var b = Snap();
            double wall = (DateTime.UtcNow - t0).Ticks * (double)Environment.ProcessorCount;
            if (wall > 0)
            {
                var top = b.Where(kv => kv.Key % 4 == 0 && a.ContainsKey(kv.Key))
                    .GroupBy(kv => kv.Value.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(g => (Name: g.Key, Pct: g.Sum(kv => Math.Max(0, kv.Value.Ticks - a[kv.Key].Ticks)) / wall * 100))
                    .Where(x => x.Pct >= 1).OrderByDescending(x => x.Pct).Take(3).ToList();
                if (top.Count > 0)
                    causes.Add(string.Format(cul, "seek_cause_procs".Get("Most CPU in the background: {0}."),
                        string.Join(", ", top.Select(x => string.Format(cul, "seek_cause_proc".Get("{0} {1:0}%"), x.Name, x.Pct)))));
            }
        }
        catch { }
        // At most one thermal cause is added, checked in order: 90 °C or more; else a clock below
        // 92% of the run's base (a base of 4000 MHz means below 3680); else a temperature at least
        // 12 °C above the base.
        var th = Therm();
        if (th.Temp >= 90) causes.Add(string.Format(cul, "seek_cause_hot".Get("The processor is hot ({0:0} °C), it may slow itself down."), th.Temp));
        else if (_thermBase.Mhz > 0 && th.Mhz > 0 && th.Mhz < _thermBase.Mhz * 0.92)
            causes.Add(string.Format(cul, "seek_cause_clock".Get("The processor clock dropped from {0:0} to {1:0} MHz (temperature {2})."), _thermBase.Mhz, th.Mhz, th.Temp > 0 ? th.Temp.ToString("0", cul) + " °C" : "?"));
        else if (_thermBase.Temp > 0 && th.Temp > 0 && th.Temp >= _thermBase.Temp + 12)
            causes.Add(string.Format(cul, "seek_cause_warmer".Get("The processor got warmer since the start ({0:0} to {1:0} °C)."), _thermBase.Temp, th.Temp));
        // The result always has at least one sentence, so the alert text is never empty.
        if (causes.Count == 0) causes.Add("seek_cause_none".Get("No single program or temperature stood out."));
        return string.Join(" ", causes);
    }

    private static void Alert(List<SeekRow> rows, string id, string text)
    {
        Trace(id + ": ostrzezenie: " + text);
        // The row warning and the view alert are changed together under Gate. A text already
        // present in the row's warning is not appended again, but it still becomes the current
        // view alert.
        lock (Gate)
        {
            var r = rows.FirstOrDefault(x => x.Id == id);
            if (r is not null && !r.Warn.Contains(text, StringComparison.Ordinal))
                r.Warn = string.IsNullOrWhiteSpace(r.Warn) ? text : r.Warn + " " + text;
            _view.Alert = text;
            _view.Version++;
        }
    }

    /// <summary>
    /// Uses the same process filter as Snap but returns only the sum of ticks. Callers use the
    /// difference between two calls over a timed interval.
    /// </summary>
    private static long OtherCpuTicks()
    {
        long t = 0;
        int me = Environment.ProcessId;
        foreach (var p in Process.GetProcesses())
        {
            try { if (p.Id > 4 && p.Id != me && p.Id != _gamePid && !p.ProcessName.Equals("LanneRen.Bench", StringComparison.OrdinalIgnoreCase)) t += p.TotalProcessorTime.Ticks; }
            catch { }
            finally { p.Dispose(); }
        }
        return t;
    }

    /// <summary>
    /// Game Mode step: switches Game Mode, measures, switches back and measures the reference again;
    /// the better state is kept.
    /// </summary>
    private static (SeekRow cur, (double Fps, double Frame) nRef) GameModeStep(List<SeekRow> rows, string id,
        SeekRow reference, (double Fps, double Frame) before, List<SeekPick> picks, CancellationTokenSource cts, SeekRow baseRow)
    {
        // The target state comes from the row id, and every exit path switches back to the
        // opposite state unless this one wins.
        var wantOn = id == "sys-gamemode-on";
        try
        {
            Arm(rows, id, "seek_apply_gamemode".Get("Switching Windows Game Mode..."));
            SetRef(rows, id, reference, false);
            // If switching fails, the row is marked failed, the opposite state is set again, and
            // the previous reference and its numbers are returned unchanged.
            if (!SeekSysTweaks.SetGameMode(wantOn))
            {
                Fail(rows, id, "seek_gamemode_fail".Get("Game Mode did not switch."), true);
                SeekSysTweaks.SetGameMode(!wantOn);
                return (reference, before);
            }
            Sleep(cts, 2000);
            // A sample that does not end Done stops the step after restoring the original state.
            if (Sample(rows, id, cts, baseRow, out _, null).State != RowState.Done)
            {
                SeekSysTweaks.SetGameMode(!wantOn);
                return (reference, before);
            }

            // Restoring the original state and measuring the reference again lets the judgement
            // use the mean of the reference before and after the step.
            SeekSysTweaks.SetGameMode(!wantOn);
            Sleep(cts, 2000);
            Sample(rows, reference.Id, cts, baseRow, out (double Fps, double Frame) refNow, Again(reference.Title));
            var after = Mean(before, refNow);
            double drift = Drift(before, refNow);
            // If the reference moved by more than DriftMax (and the new reading has frames), the
            // step and reference are measured once more. The judgement then uses only the two
            // newer reference readings.
            if (drift > DriftMax && refNow.Fps > 0)
            {
                // The reference moved: repeat the pair before judging.
                SeekSysTweaks.SetGameMode(wantOn);
                Sleep(cts, 2000);
                Sample(rows, id, cts, baseRow, out _, Again(Get(rows, id).Title));
                SeekSysTweaks.SetGameMode(!wantOn);
                Sleep(cts, 2000);
                Sample(rows, reference.Id, cts, baseRow, out (double Fps, double Frame) refAgain, Again(reference.Title));
                after = Mean(refNow, refAgain);
                drift = Drift(refNow, refAgain);
                refNow = refAgain;
            }
            _groupLowDrift = 0;
            Judge(rows, id, reference.Id, after, drift);

            var cur = Get(rows, id);
            // On a win, the tested state is switched back on. Gain is the step average over the
            // reference average minus 1, so 110 against 100 gives 0.10, and the step's last result
            // becomes the new reference.
            if (cur.State == RowState.Done && Beats(cur, RefOf(after)))
            {
                SeekSysTweaks.SetGameMode(wantOn); // keep the winning state
                picks.Add(new SeekPick { Group = "sys", Id = id, Title = cur.Title, Gain = after.Avg > 0 ? cur.Avg / after.Avg - 1 : 0 });
                return (cur, Last(id));
            }
            // On a loss, the original state is already set. The reference row is returned with its
            // fresh reading, or with the earlier numbers if the fresh one had no frames.
            return (Get(rows, reference.Id), refNow.Fps > 0 ? refNow : before);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Any other error restores the opposite state and fails the row. Cancellation is
            // rethrown before this point without restoring.
            SeekSysTweaks.SetGameMode(!wantOn);
            Fail(rows, id, ex.Message, true);
            return (reference, before);
        }
    }

    /// <summary>True when the option for this group is enabled; other groups always count.</summary>
    private static bool GroupOn(string group) => group switch
    {
        "timer" => _optTimer,
        "focus" => _optFocus,
        "cores" => _optCores,
        "shell" => _optShell,
        "prio" => _optPrio,
        "cpumin" => _optCpuMin,
        "standby" => _optStandby,
        _ => true,
    };
}
