/*
 * Runs three monitor overclock flows on one monitor: an automatic step search, a manual rate the
 * user types, and removal of saved custom modes. AutoAsync and ManualAsync take the shared
 * _running flag and open a Session on a background thread. They then show a risk dialog, apply
 * trial rates through the Session and end in a timed keep-or-revert dialog. RemoveAsync talks to
 * the vendor driver directly. Session holds the trial state, a lock that serializes Restore with
 * the panic hotkey, and the dialog the hotkey closes; driver calls go through Task.Run while
 * dialogs and timers run on the dispatcher queue.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static lanneren.Scripts.SystemOpt.DisplayMonitors;

namespace lanneren.Services;

// Raises a display above its EDID maximum in 5 Hz steps.
//
// Safety budget: +50% of the EDID maximum.
//
// One monitor, one test at a time. Every driver call uses the adapter device name.
// Each trial is reverted unless the user keeps it, and a panic hotkey
// reverts at once.
// The picture is the judge.
internal static partial class MonitorOcFlow
{
    // The fixed steps. Not a setting: bounding them is what makes the flow safe.
    private const int StepHz = 5;
    /// <summary>
    /// How long each automatic step waits for an answer; AskAsync closes the step as Bad when it
    /// runs out.
    /// </summary>
    private const int StepSeconds = 10;
    /// <summary>
    /// Countdown of the final keep dialog; if it runs out, the mode is reverted.
    /// </summary>
    private const int KeepSeconds = 15;

    /// <summary>
    /// Multiplier applied by CapHz; Session copies the result into Cap, which bounds both the
    /// automatic search and the manual NumberBox.
    /// </summary>
    private const double CapFactor = 1.5;
    /// <summary>
    /// Matched case-insensitively against the GPU name; the NVIDIA string also serves as Session's
    /// vendor name for NVIDIA.
    /// </summary>
    private static string VendorNvidia = "n" + "v" + "i" + "d" + "i" + "a";
    private static string VendorAmd = "am" + "d";
    private static string VendorIntel = "in" + "tel";

    /// <summary>
    /// 0 when idle, 1 while any of the three flows runs. Interlocked.Exchange claims it and each
    /// flow's finally clears it, so only one overclock or removal runs at a time.
    /// </summary>
    private static int _running;
    public static bool IsRunning => Volatile.Read(ref _running) != 0;

    private static RefreshRateFlow.Result ProOnly() => new(false,
        LangExtension.Get("mon_oc_pro_only", "Monitor overclock is a PRO feature."), true);

    // Why a monitor cannot be overclocked from here, or null. MaxHz is what Windows reads
    // from the monitor's EDID.
    public static string? Blocker(MonitorInfo m)
    {
        // Checks run in order: vendor first, then orientation, missing rate data and the Intel
        // built-in screen case, so the first matching reason is the one returned.
        if (!IsNvidia(m) && !IsAmd(m) && !IsIntel(m))
            return LangExtension.Get("mon_oc_only_nv_amd", "Only monitors on an NVIDIA or AMD card.");
        // Any non-zero orientation is refused.
        if (m.Orientation != 0)
            return LangExtension.Get("mon_oc_rotated", "Landscape orientation only.");
        // A zero or negative MaxHz would make CapHz and the step search meaningless, so such
        // monitors stop here.
        if (m.MaxHz <= 0 || m.Width <= 0)
            return LangExtension.Get("mon_oc_no_data", "No refresh rate data.");
        // Intel-only gate. NVIDIA, AMD and every other integrated GPU are unaffected.
        if (IsIntel(m) && m.Connector == "Internal")
            return LangExtension.Get("mon_oc_intel_internal",
                "Built-in laptop screen on Intel graphics: the Intel driver allows "
                + "custom modes only on DisplayPort and HDMI monitors.");
        // Null means the monitor may be offered for overclocking.
        return null;
    }

    /// <summary>
    /// Vendor tests compare against the GPU name string, so a name containing several vendor words
    /// resolves in the NVIDIA, AMD, Intel order that Vendor uses.
    /// </summary>
    private static bool IsNvidia(MonitorInfo m) => m.Gpu.Contains(VendorNvidia, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// AMD is also recognised by the word "Radeon" in the GPU name.
    /// </summary>
    private static bool IsAmd(MonitorInfo m) => m.Gpu.Contains(VendorAmd, StringComparison.OrdinalIgnoreCase)
        || m.Gpu.Contains("Radeon", StringComparison.OrdinalIgnoreCase);
    private static bool IsIntel(MonitorInfo m) => m.Gpu.Contains(VendorIntel, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Returns the vendor key that Report and RemoveAsync switch on; an empty string means no known
    /// vendor.
    /// </summary>
    private static string Vendor(MonitorInfo m) => IsNvidia(m) ? "nvidia" : IsAmd(m) ? "amd" : IsIntel(m) ? "intel" : "";

    /// <summary>
    /// Forwards a failure to MonitorOcReporter, tagged with the step name, driver code and trial
    /// rate.
    /// </summary>
    private static void Report(string vendor, MonitorInfo m, string step, int code, int hz = 0, string detail = "")
    {
        // NVIDIA and unknown vendors are not reported.
        if (vendor == "nvidia" || vendor.Length == 0) return;
        // For Intel the last raw driver code, as eight hex digits, and the output flags are
        // prefixed to the detail, with surrounding spaces trimmed.
        if (vendor == "intel")
            detail = ("igcl=0x" + IntelEdidOverride.LastRaw.ToString("X8")
                + " flags=" + IntelEdidOverride.LastOutFlags + " " + detail).Trim();
        // Only AMD and Intel reach this call.
        MonitorOcReporter.Report(vendor, m, step, code, hz, detail);
    }

    // Test ceiling: 50% headroom above the EDID maximum.
    public static int CapHz(int baseMaxHz) => (int)Math.Floor(baseMaxHz * CapFactor);

    // ---------------------------------------------------------------------
    // Automatic: +5 Hz after +5 Hz, 10 s each, capped at the x1.5 budget.
    // ---------------------------------------------------------------------
    public static async Task<RefreshRateFlow.Result> AutoAsync(MonitorInfo m, XamlRoot? root, DispatcherQueue queue)
    {
        // The PRO check comes before the busy flag is claimed, so a refused call never touches
        // _running.
        if (!HasPro()) return ProOnly();
        // A null root returns Busy through short-circuit, before the flag is set; if the exchange
        // finds 1, another flow owns the flag and it is left as is.
        if (root is null || Interlocked.Exchange(ref _running, 1) != 0)
            return RefreshRateFlow.Result.Busy;
        // Declared outside the try so the catch can restore it and the finally can dispose it.
        Session? s = null;
        try
        {
            (s, var blocker) = await Task.Run(() => Session.Open(m, queue));
            if (s is null) return new RefreshRateFlow.Result(false, blocker, true);
            // The automatic flow ignores the rate the warning returns.
            if (!(await WarnAsync(s, root, manual: false)).ok) return new RefreshRateFlow.Result(false);

            // lastGood starts at the EDID maximum, so "nothing worked" means lastGood never rose
            // above MaxHz.
            int lastGood = m.MaxHz;
            // failHz is the lowest rate known to fail. It starts at Cap + 1 so the cap acts like a
            // failure: with MaxHz 144 and Cap 216, steps go 149, 154 … 214; 219 reaches 217, so 1
            // Hz steps try 215 and 216, then 217 ends the loop.
            int fail = 0, failHz = s.Cap + 1, hz = lastGood + StepHz, chosenStep = StepHz;
            CrashProbe.Line("DISP OC auto " + m.Device + " from " + lastGood + " cap " + s.Cap);
            // The loop also ends when the panic hotkey has fired during a driver call.
            while (!s.Panicked)
            {
                // Reaching a failing rate with 5 Hz steps switches once to 1 Hz steps from
                // lastGood + 1. Example: 159 is bad after 154 was good, so 155 to 158 are tried;
                // at 159 the step is already 1 and the loop breaks with lastGood 158.
                if (hz >= failHz)
                {
                    if (chosenStep != 1) { chosenStep = 1; hz = lastGood + 1; continue; }
                    break;
                }
                // Every trial starts from the restored original mode, so custom modes from the
                // previous trial are removed first.
                await Task.Run(s.Restore);              // clean slate before each trial
                int code = await Task.Run(() => s.Try(hz));
                CrashProbe.Line("DISP OC try " + hz + " code=" + code);
                // A refused rate is treated like a bad picture: it becomes failHz, and hz is
                // unchanged, so the next pass takes the ceiling branch. The code is kept for the
                // final message.
                if (code != 0) { fail = code; failHz = hz; continue; }

                var ans = await AskAsync(s, root, queue,
                    string.Format(LangExtension.Get("mon_oc_step_title", "Test: {0} Hz"), hz),
                    left => string.Format(LangExtension.Get("mon_oc_step_body",
                        "{0}: {1} Hz. {3} Hz in {2} s. {4}"),
                        m.Name, hz, left, lastGood, PanicLine(s)),
                    LangExtension.Get("mon_oc_step_good", "Picture OK, next"),
                    LangExtension.Get("mon_oc_step_enough", "That's enough"),
                    LangExtension.Get("mon_oc_step_bad", "Picture is bad"),
                    StepSeconds);
                CrashProbe.Line("DISP OC answer " + hz + " " + ans);
                // The hotkey already restored the original mode, so no further driver call is
                // made.
                if (s.Panicked) break;                  // hotkey: reverted there and stays so
                if (ans == Answer.Bad)
                {
                    // Marking this rate as failing sends the next pass into the ceiling branch,
                    // which either narrows to 1 Hz steps or ends the search.
                    failHz = hz;
                    await Task.Run(s.Restore);
                    continue;
                }
                lastGood = hz;
                // "That's enough" keeps the rate on screen as the result without trying higher.
                if (ans == Answer.Enough) break;
                hz += chosenStep;
            }

            // A panic at any point ends with the original mode and no keep dialog.
            if (s.Panicked) return PanicResult(s);

            // No rate above MaxHz was accepted; the last driver refusal, if any, is appended as a
            // reason.
            if (lastGood <= m.MaxHz)
            {
                await Task.Run(s.Restore);
                string why = fail != 0 ? " " + NvText(fail) + "." : "";
                return new RefreshRateFlow.Result(false,
                    string.Format(LangExtension.Get("mon_oc_none_better",
                        "Nothing above {0} Hz worked."), m.MaxHzText) + why);
            }
            // TrialHz is zero after Restore, so this branch runs when the last trial was bad or
            // refused. lastGood is then applied again before asking to keep it.
            if (s.TrialHz != lastGood)        // Windows did not switch: asking "keep?" would lie
            {
                await Task.Run(s.Restore);
                int code = await Task.Run(() => s.Try(lastGood));
                // A refusal on the re-apply restores the original mode and reports that rate and
                // code.
                if (code != 0)
                {
                    await Task.Run(s.Restore);
                    return DriverRefused(lastGood, code);
                }
            }

            // Keep commits the mode; every other answer reverts it.
            return await KeepOrRevertAsync(s, lastGood, root, queue);
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("DISP OC auto", ex);
            // SafeRestoreAsync swallows its own errors, so the exception text below is the one
            // reported.
            await SafeRestoreAsync(s);
            return new RefreshRateFlow.Result(false, RefreshRateFlow.ExceptionText(ex), true);
        }
        finally { s?.Dispose(); Volatile.Write(ref _running, 0); }
    }

    // ---------------------------------------------------------------------
    // Manual: the user types the Hz, no steps. The warning's ceiling
    // covers this choice, and it keeps the same 15 s confirmation.
    // ---------------------------------------------------------------------
    public static async Task<RefreshRateFlow.Result> ManualAsync(MonitorInfo m, XamlRoot? root, DispatcherQueue queue)
    {
        // The same guards as AutoAsync: PRO first, then root and the shared flag.
        if (!HasPro()) return ProOnly();
        if (root is null || Interlocked.Exchange(ref _running, 1) != 0)
            return RefreshRateFlow.Result.Busy;
        Session? s = null;
        try
        {
            (s, var blocker) = await Task.Run(() => Session.Open(m, queue));
            if (s is null) return new RefreshRateFlow.Result(false, blocker, true);

            // ok is true only if the risk box was ticked and the typed value lay within BaseMaxHz
            // + 1 to Cap.
            var (ok, typed) = await WarnAsync(s, root, manual: true);
            if (!ok) return new RefreshRateFlow.Result(false);
            // No stepping: the single typed rate is tried once.
            int hz = typed;

            CrashProbe.Line("DISP OC manual " + m.Device + " " + hz);
            int code = await Task.Run(() => s.Try(hz));
            if (code != 0)
            {
                await Task.Run(s.Restore);    // Windows may have switched before refusing
                return DriverRefused(hz, code);
            }
            // The same timed keep dialog as the automatic flow, with its own countdown.
            return await KeepOrRevertAsync(s, hz, root, queue);
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("DISP OC manual", ex);
            await SafeRestoreAsync(s);
            return new RefreshRateFlow.Result(false, RefreshRateFlow.ExceptionText(ex), true);
        }
        finally { s?.Dispose(); Volatile.Write(ref _running, 0); }
    }

    // Removes the overclock modes from this monitor, so Windows reports only
    // what the monitor's EDID declares again.
    public static async Task<RefreshRateFlow.Result> RemoveAsync(MonitorInfo m)
    {
        // No PRO check and no XamlRoot: removal shows no dialog and only needs the shared flag.
        if (Interlocked.Exchange(ref _running, 1) != 0) return RefreshRateFlow.Result.Busy;
        try
        {
            // The whole removal runs on one worker thread.
            return await Task.Run(() =>
            {
                string vendor = Vendor(m);
                // Anything that is neither AMD nor Intel takes the NVIDIA path, which first
                // resolves a display id from the device name.
                bool amd = vendor == "amd";
                bool intel = vendor == "intel";

                uint id = 0;
                int code = amd ? AmdCustomDisplay.Init()
                    : intel ? IntelEdidOverride.Init()
                    : NvCustomDisplay.DisplayId(m.Device, out id);
                var saved = new List<NvCustomDisplay.Mode>();
                // Saved modes are read only when the driver initialised; a failure at either step
                // is reported with the same message.
                if (code == 0) code = amd ? AmdCustomDisplay.Saved(m.Device, out saved)
                    : intel ? IntelEdidOverride.Saved(m.Device, out saved)
                    : NvCustomDisplay.Saved(id, out saved);
                if (code != 0)
                {
                    Report(vendor, m, "remove_read", code);
                    return new RefreshRateFlow.Result(false,
                        string.Format(LangExtension.Get("mon_oc_no_driver", "{0}"), NvText(code)), true);
                }
                // An empty list ends here without deleting or switching.
                if (saved.Count == 0)
                    return new RefreshRateFlow.Result(false,
                        LangExtension.Get("mon_oc_removed_none", "No custom modes."));

                // Only custom modes at the monitor's current resolution can be the rate now on
                // screen.
                var customHz = saved.Where(c => c.Width == m.Width && c.Height == m.Height)
                    .Select(c => c.Hz).ToHashSet();

                // If the screen runs one of these modes, move it to the best EDID rate first.
                if (customHz.Contains(m.CurrentHz))
                {
                    // The highest listed rate that is not a custom one; 0 when every option is
                    // custom. Example: options 60, 144, 150, 155 with custom 150 and 155 give 144.
                    int edidHz = m.HzOptions.Where(h => !customHz.Contains(h)).DefaultIfEmpty(0).Max();
                    if (edidHz > 0)
                    {
                        // The outcome of this switch is only logged; removal goes ahead even if it
                        // fails.
                        int switchCode = DisplayMonitors.ApplyMode(m.Device, 0, 0, edidHz, true);
                        CrashProbe.Line("DISP OC remove switch " + edidHz + " code=" + switchCode);
                    }
                }

                int total = saved.Count;
                // AMD deletes with no filter, Intel undoes its EDID override, NVIDIA deletes all
                // modes for the display id; total starts at the number read, in case the driver
                // call leaves it unchanged.
                code = amd ? AmdCustomDisplay.Delete(m.Device, null, out total)
                    : intel ? IntelEdidOverride.Undo(m.Device)
                    : NvCustomDisplay.DeleteAll(id, out total);
                CrashProbe.Line("DISP OC remove " + m.Device + " deleted=" + total + " code=" + code);
                if (code != 0)
                {
                    Report(vendor, m, "remove", code);
                    return new RefreshRateFlow.Result(false,
                        string.Format(LangExtension.Get("mon_oc_no_driver", "{0}"), NvText(code)), true);
                }

                // The message lists every saved mode read earlier, at any resolution, as
                // width×height and rate.
                string hzList = string.Join(", ", saved.Select(c => c.Width + "×" + c.Height + " " + c.Hz + " Hz"));
                return new RefreshRateFlow.Result(true,
                    string.Format(LangExtension.Get("mon_oc_removed", "Removed: {0}"), hzList));
            });
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("DISP OC remove", ex);
            return new RefreshRateFlow.Result(false, RefreshRateFlow.ExceptionText(ex), true);
        }
        finally { Volatile.Write(ref _running, 0); }
    }

    // Revert is the default; Keep is the only way to leave the mode, and it
    // saves it.
    private static async Task<RefreshRateFlow.Result> KeepOrRevertAsync(
        Session s, int hz, XamlRoot? root, DispatcherQueue queue)
    {
        // No secondary button: the only answers are Keep, Revert, timeout or panic.
        var ans = await AskAsync(s, root, queue,
            string.Format(LangExtension.Get("mon_oc_keep_title", "Keep {0} Hz?"), hz),
            left => string.Format(LangExtension.Get("mon_oc_keep_body",
                "{0}: {1} Hz. {3} in {2} s. {4}"),
                s.Monitor.Name, hz, left, s.BeforeText, PanicLine(s)),
            LangExtension.Get("disp_mon_keep", "Keep"), null,
            LangExtension.Get("disp_mon_revert", "Revert"),
            seconds: KeepSeconds);

        if (s.Panicked) return PanicResult(s);
        // Revert, timeout, closing the dialog or a dialog error all take this path and restore the
        // mode.
        if (ans != Answer.Good)
        {
            await Task.Run(s.Restore);
            return new RefreshRateFlow.Result(false,
                string.Format(LangExtension.Get("disp_mon_reverted", "{0}"), s.BeforeText));
        }

        // Commit runs only after Keep; Dispose then skips its restore when the session records the
        // commit.
        int code = await Task.Run(s.Commit);
        CrashProbe.Line("DISP OC commit " + s.Monitor.Device + " " + hz + " code=" + code);
        if (code == 0)
            return new RefreshRateFlow.Result(true,
                string.Format(LangExtension.Get("mon_oc_saved", "Saved {0} Hz."), hz));
        // A failed commit puts back the original mode; CommitError from the session is preferred
        // over the generic code text.
        await Task.Run(s.Restore);
        return new RefreshRateFlow.Result(false,
            string.Format(LangExtension.Get("mon_oc_save_failed", "{0} ({1})"),
                s.BeforeText, s.CommitError ?? NvText(code)), true);
    }

    /// <summary>
    /// Shows the mode the hotkey went back to.
    /// </summary>
    private static RefreshRateFlow.Result PanicResult(Session s) => new(false,
        string.Format(LangExtension.Get("mon_oc_panic_done", "{0}"), s.BeforeText));

    private static RefreshRateFlow.Result DriverRefused(int hz, int code) => new(false,
        string.Format(LangExtension.Get("mon_oc_driver_refused", "{0} Hz: {1}"), hz, NvText(code)),
        true);

    // Restore from a catch: never a second exception.
    private static async Task SafeRestoreAsync(Session? s)
    {
        if (s is null) return;
        try { await Task.Run(s.Restore); } catch { }
    }

    /// <summary>
    /// Picks the text for whether the session's hotkey was registered; the key name itself is
    /// fixed.
    /// </summary>
    private static string PanicLine(Session s) => string.Format(
        LangExtension.Get(s.PanicRegistered ? "mon_oc_panic_line" : "mon_oc_panic_busy",
        "{0}"), "Ctrl+Alt+Shift+Backspace");

    /// <summary>
    /// Maps driver result codes to messages: small negatives are NVIDIA codes, -1000 to -1104 are
    /// AMD, -2001 to -2006 are Intel. Specific codes must come before the range arm. A code such as
    /// -1005 falls into it and shows as ADLX code 5, and anything above -1000 not listed shows as a
    /// raw NVAPI code.
    /// </summary>
    public static string NvText(int code) => code switch
    {
        -104 => LangExtension.Get("mon_oc_nv_unsupported", "Not supported by the card"),
        -137 => LangExtension.Get("mon_oc_nv_admin", "Requires administrator rights"),
        -150 => LangExtension.Get("mon_oc_nv_modechange", "The mode change failed"),
        -187 => LangExtension.Get("mon_oc_nv_displayid", "This monitor does not support custom modes"),
        -204 => LangExtension.Get("mon_oc_nv_timing", "The monitor or the cable does not take this timing"),
        -9 => LangExtension.Get("mon_oc_nv_version", "Incompatible driver version"),
        -6 or -2 => LangExtension.Get("mon_oc_nv_nodevice", "NVIDIA driver not found"),

        -1100 => LangExtension.Get("mon_oc_amd_nodevice", "AMD driver (ADLX) not found"),
        -1101 => LangExtension.Get("mon_oc_amd_nodisplay", "The AMD driver does not see this monitor"),
        -1102 => LangExtension.Get("mon_oc_amd_unsupported", "The AMD driver gives no custom modes on this monitor (e.g. Duplicate or Eyefinity)"),
        -1103 => LangExtension.Get("mon_oc_amd_ambiguous", "Two identical monitors: the AMD driver cannot tell them apart"),
        -1104 => LangExtension.Get("mon_oc_amd_nomode", "Windows did not get the new mode"),
        -1004 => LangExtension.Get("mon_oc_amd_rejected", "The AMD driver rejected this mode: too much for the monitor or the cable (on HDMI try DisplayPort)"),

        -2001 => LangExtension.Get("mon_oc_intel_nodevice", "Intel driver (IGCL) not found"),
        -2002 => LangExtension.Get("mon_oc_intel_nodisplay", "The Intel driver does not see this monitor"),
        -2006 => LangExtension.Get("mon_oc_intel_edid", "The monitor's EDID has no room for another mode"),
        -2003 => LangExtension.Get("mon_oc_amd_ambiguous", "Two identical monitors: the driver cannot tell them apart"),
        -2004 => LangExtension.Get("mon_oc_removed_none", "No custom modes."),
        -2005 => string.Format(LangExtension.Get("mon_oc_intel_code", "Intel driver code 0x{0}"), IntelEdidOverride.LastRaw.ToString("X8")),
        <= -1000 => string.Format(LangExtension.Get("mon_oc_amd_code", "ADLX code {0}"), -1000 - code),
        _ => string.Format(LangExtension.Get("mon_oc_nv_code", "NVAPI code {0}"), code),
    };

    /// <summary>
    /// Returns ok only if Start was pressed with the risk box ticked; in manual mode it also
    /// returns the rounded typed rate, otherwise 0.
    /// </summary>
    private static async Task<(bool ok, int hz)> WarnAsync(Session s, XamlRoot? root, bool manual)
    {
        var stack = new StackPanel { Spacing = 10, MaxWidth = 460 };
        stack.Children.Add(new TextBlock
        {
            Text = LangExtension.Get("mon_oc_warn_body",
                "Overclocking can cause a black screen."),
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock { Text = PanicLine(s), TextWrapping = TextWrapping.Wrap });
        // The Intel note is shown only for Intel sessions.
        if (s.IsIntel)
            stack.Children.Add(new TextBlock
            {
                Text = LangExtension.Get("mon_oc_warn_intel",
                    "Intel: each step reconnects the monitor for a moment. Windows can jump "
                    + "to another screen and a fullscreen game will minimize. Errors are "
                    + "sent to LanneRen to improve support."),
                TextWrapping = TextWrapping.Wrap
            });
        stack.Children.Add(new HyperlinkButton
        {
            Content = LangExtension.Get("mon_oc_warn_frameskip",
                "Check for frame skipping"),
            NavigateUri = new Uri("https://www.testufo.com/frameskipping"),
            Padding = new Thickness(0),
        });

        // Manual rates run from one above the EDID maximum up to the session cap. Example: base
        // 144 gives 145 to 216.
        int lo = s.BaseMaxHz + 1, hi = s.Cap;
        NumberBox? box = null;
        if (manual)
        {
            // The starting value is MaxHz + 5 clamped into the range. InvalidInputOverwritten
            // replaces bad typing with the last valid value.
            box = new NumberBox
            {
                Header = string.Format(LangExtension.Get("mon_oc_warn_hz", "Hz ({0}-{1})"), lo, hi),
                Minimum = lo, Maximum = hi,
                Value = Math.Clamp(s.Monitor.MaxHz + 5, lo, hi),
                SmallChange = 1, LargeChange = 5,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline,
                ValidationMode = NumberBoxValidationMode.InvalidInputOverwritten,
                HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 160
            };
            stack.Children.Add(box);
        }

        var accept = new CheckBox
        {
            Content = LangExtension.Get("mon_oc_warn_accept", "I understand the risk")
        };
        stack.Children.Add(accept);

        // Start stays disabled until Valid holds, and Close is the default button, so pressing
        // Enter cancels.
        var dialog = new ContentDialog
        {
            Title = LangExtension.Get("mon_oc_warn_title", "Monitor overclock (not recommended)"),
            Content = new ScrollViewer { Content = stack },
            PrimaryButtonText = LangExtension.Get("mon_oc_start", "Start"),
            CloseButtonText = LangExtension.Get("mon_oc_cancel", "Cancel"),
            DefaultButton = ContentDialogButton.Close,
            IsPrimaryButtonEnabled = false,
            XamlRoot = root
        };

        // NaN covers a cleared NumberBox.
        bool Valid() => accept.IsChecked == true
            && (box is null || (!double.IsNaN(box.Value) && box.Value >= lo && box.Value <= hi));

        accept.Checked += (_, _) => dialog.IsPrimaryButtonEnabled = Valid();
        accept.Unchecked += (_, _) => dialog.IsPrimaryButtonEnabled = Valid();
        if (box is not null) box.ValueChanged += (_, _) => dialog.IsPrimaryButtonEnabled = Valid();

        try
        {
            // Valid is checked again after the dialog closes, so a Primary result alone is not
            // enough.
            return await dialog.ShowAsync() == ContentDialogResult.Primary && Valid()
                ? (true, box is not null ? (int)Math.Round(box.Value) : 0)
                : (false, 0);
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("DISP OC warn dialog", ex);
            return (false, 0);
        }
    }

    /// <summary>
    /// Shows a countdown dialog and turns its result into Good, Enough or Bad; the body callback is
    /// re-rendered with the seconds left on each tick.
    /// </summary>
    private static async Task<Answer> AskAsync(Session s, XamlRoot? root, DispatcherQueue queue,
        string title, Func<int, string> body, string good, string? enough, string bad, int seconds)
    {
        // Example with 10 s: the text shows 10, each tick lowers it by one, and the tenth tick
        // shows 0 and closes the dialog.
        int left = seconds;
        var text = new TextBlock { Text = body(left), TextWrapping = TextWrapping.Wrap, MaxWidth = 440 };
        var dialog = new ContentDialog
        {
            Title = title,
            Content = text,
            PrimaryButtonText = good,
            CloseButtonText = bad,
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root
        };
        // Without an "enough" text the dialog has no secondary button, as in the keep dialog.
        if (enough is not null) dialog.SecondaryButtonText = enough;

        // When the countdown runs out or the panic key fires, the dialog closes.
        // Closing the dialog any other way than its buttons is Bad, which
        // restores the original mode.
        bool timedOut = false;
        // The timer comes from the dispatcher queue, so Tick runs on the UI thread and may touch
        // the dialog and its text.
        var timer = queue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        timer.Tick += (_, _) =>
        {
            text.Text = body(Math.Max(0, --left));
            // The timer keeps running while time remains and no panic has happened; a panic closes
            // the dialog on the next tick even when OnPanic's own Hide did not.
            if (left > 0 && !s.Panicked) return;
            timer.Stop();
            timedOut = true;
            dialog.Hide();
        };

        // Published so OnPanic can hide this dialog from the hotkey.
        s.OpenDialog = dialog;
        timer.Start();
        try
        {
            var result = await dialog.ShowAsync();
            // A close forced by the timer or the panic is Bad, whatever result ShowAsync reports.
            if (timedOut || s.Panicked) return Answer.Bad;
            return result switch
            {
                ContentDialogResult.Primary => Answer.Good,
                ContentDialogResult.Secondary => Answer.Enough,
                _ => Answer.Bad
            };
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("DISP OC dialog", ex);
            return Answer.Bad;   // any dialog failure restores the previous mode
        }
        finally { timer.Stop(); s.OpenDialog = null; }
    }

    /// <summary>
    /// Good goes on or keeps, Enough stops the search at the current rate, Bad restores.
    /// </summary>
    private enum Answer { Good, Enough, Bad }

    // ---------------------------------------------------------------------
    // One session per dialog: its own monitor, its own test mode, its own
    // hotkey. The driver calls run on background threads.
    // ---------------------------------------------------------------------
    private sealed partial class Session : IDisposable
    {
        /// <summary>
        /// Serializes RestoreLocked between the flow's worker threads and the panic hotkey.
        /// </summary>
        private readonly object _lock = new();
        private readonly DispatcherQueue _queue;
        /// <summary>
        /// NVIDIA display id used by Revert; AMD and Intel paths do not read it.
        /// </summary>
        private readonly uint _id;
        private readonly bool _amd;
        /// <summary>
        /// Not readonly, unlike the AMD flag.
        /// </summary>
        private bool _intel;
        /// <summary>
        /// Intel EDID state: the override written for a trial, the override present before the
        /// session, and whether one is active. Restore puts back the previous override or removes
        /// it.
        /// </summary>
        private byte[]? _intelMonitorEdid;
        private byte[]? _intelPrevOverride;
        private bool _intelOverridden;
        private DisplayPanicKey? _key;
        /// <summary>
        /// Volatile because the hotkey sets it while the UI thread and flow tasks read it.
        /// </summary>
        private volatile bool _panicked;
        /// <summary>
        /// True while a trial mode may be active. RestoreLocked does nothing when it is false, so
        /// extra Restore calls are cheap.
        /// </summary>
        private bool _trial;
        private bool _committed;
        /// <summary>
        /// Rates this session added on AMD, so cleanup deletes only those and leaves other custom
        /// modes.
        /// </summary>
        private readonly HashSet<int> _amdCreated = new();

        private Session(MonitorInfo m, uint id, bool amd, int baseMax, DispatcherQueue queue)
        {
            Monitor = m;
            _id = id;
            _amd = amd;
            _queue = queue;
            BaseMaxHz = baseMax;
            // Cap is fixed at open time from the base maximum; both flows read it from here.
            Cap = CapHz(baseMax);
            // Captured before any trial so revert and panic messages can name the original mode.
            BeforeText = m.Width + " × " + m.Height + ", " + m.CurrentHzText + " Hz";
        }

        public MonitorInfo Monitor { get; }
        public int BaseMaxHz { get; }
        public int Cap { get; }
        public string BeforeText { get; }
        public bool Panicked => _panicked;
        public bool PanicRegistered => _key?.Registered == true;
        public int TrialHz { get; private set; }
        public string? CommitError { get; private set; }
        public ContentDialog? OpenDialog { get; set; }    // touched on the UI thread only
        private string VendorName => _amd ? "amd" : _intel ? "intel" : VendorNvidia;
        public bool IsIntel => _intel;

        private int WindowsHz() => DisplayMonitors.CurrentMode(Monitor.Device).Item3;   // what is actually on screen

        /// <summary>
        /// Asks Windows for the rate up to attempts times, 100 ms apart. -100 means the mode is not
        /// available yet. Any other error returns -150 at once, and running out of attempts returns
        /// -1104; NvText maps both to messages.
        /// </summary>
        private int SwitchTo(int hz, int attempts)
        {
            int w = Monitor.Width, h = Monitor.Height;
            for (int i = 0; i < attempts; i++)
            {
                int code = DisplayMonitors.ApplyMode(Monitor.Device, w, h, hz, false);
                // Not taken yet: try one below when that rate is not already an option.
                if (code == -100 && !Monitor.HzOptions.Contains(hz - 1))
                    code = DisplayMonitors.ApplyMode(Monitor.Device, w, h, hz - 1, false);
                if (code == 0) return 0;
                if (code != -100)
                {
                    CrashProbe.Line("DISP OC switch " + hz + " code=" + code);
                    return -150;       // driver will not change the mode: retrying cannot help
                }
                Thread.Sleep(100);
            }
            return -1104;             // Windows took too long to report the new mode
        }

        // ---- revert -------------------------------------------------------
        public void Restore()
        {
            lock (_lock) RestoreLocked();
        }

        private void RestoreLocked()
        {
            if (!_trial) return;
            // AMD and Intel need no driver revert call; the registry mode is restored for every
            // vendor.
            int code = _amd || _intel ? 0 : NvCustomDisplay.Revert(_id);
            int reg = NvCustomDisplay.RestoreRegistryMode(Monitor.Device);
            // The AMD delete filter matches only this resolution and the created rates; the set is
            // cleared even if the delete fails, so the next restore does not repeat it.
            if (_amd && _amdCreated.Count > 0)
            {
                // One delete call for every rate this session created.
                int w = Monitor.Width, h = Monitor.Height;
                code = AmdCustomDisplay.Delete(Monitor.Device,
                    c => c.Width == w && c.Height == h && _amdCreated.Contains(c.Hz), out int removed);
                CrashProbe.Line("DISP OC amd cleanup deleted=" + removed + " code=" + code);
                if (code != 0)
                    Report("amd", Monitor, "cleanup", code, TrialHz, "left=" + string.Join(",", _amdCreated));
                _amdCreated.Clear();
            }
            // Intel puts back the previous override if one existed, otherwise removes the
            // override.
            if (_intel && _intelOverridden)
            {
                code = _intelPrevOverride is not null
                    ? IntelEdidOverride.Override(Monitor.Device, _intelPrevOverride)
                    : IntelEdidOverride.Undo(Monitor.Device);
                CrashProbe.Line("DISP OC intel restore prev=" + (_intelPrevOverride is not null) + " code=" + code);
                if (code != 0)
                    Report("intel", Monitor, "restore", code, TrialHz, "prev=" + (_intelPrevOverride is not null));
                // Waits before re-applying the registry mode, since the Intel change reconnects
                // the monitor.
                Thread.Sleep(1500);
                reg = NvCustomDisplay.RestoreRegistryMode(Monitor.Device);
                if (reg != 0)
                    Report("intel", Monitor, "restore_registry", reg, TrialHz, "");
                _intelOverridden = false;
            }
            // The logged revert code is the last vendor call made, not the NVIDIA one alone.
            CrashProbe.Line("DISP OC restore " + Monitor.Device + " revert=" + code + " registry=" + reg);
            _trial = false;
            // Zero TrialHz is what AutoAsync reads as "nothing applied".
            TrialHz = 0;
        }

        // Hotkey: revert right away, then close whichever dialog is open.
        private void OnPanic()
        {
            // Set before taking the lock so the UI countdown and the flow see the panic even while
            // a driver call holds the lock.
            _panicked = true;
            lock (_lock)
            {
                // Forces the restore even when no trial is marked active.
                _trial = true;
                RestoreLocked();
            }
            // Dialogs belong to the UI thread, so Hide is queued there, and any error from it is
            // ignored.
            _queue.TryEnqueue(() => { try { OpenDialog?.Hide(); } catch { } });
        }

        public void Dispose()
        {
            // The hotkey is released first, so no panic can fire after disposal.
            _key?.Dispose();
            _key = null;
            // A committed mode is left in place; any other ending restores the trial, and errors
            // are logged rather than thrown from the flows' finally blocks.
            if (_committed) return;      // Keep saved it
            try { Restore(); }
            catch (Exception ex) { CrashProbe.Fail("DISP OC dispose", ex); }
        }
    }
}
