using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

// One place that decides whether a new mode sticks.
//
// A mode is applied, the user is shown what changed, and it is kept only if
// the user answers. No answer in 15 seconds puts the old values back.
internal static partial class RefreshRateFlow
{
    private const int ConfirmSeconds = 15;

    private static int _applying;
    public static bool IsApplying => Volatile.Read(ref _applying) != 0;

    /// <summary>
    /// 0 for width and height keeps the current resolution, and only the refresh rate moves to
    /// MaxHz.
    /// </summary>
    public static Task<Result> ApplyMaxAsync(DisplayMonitors.MonitorInfo m,
        XamlRoot root, DispatcherQueue queue) =>
        ApplyModeAsync(m, 0, 0, m.MaxHz, root, queue);

    // Width/height native, Hz left at whatever is current.
    public static Task<Result> ApplyNativeAsync(DisplayMonitors.MonitorInfo m,
        XamlRoot root, DispatcherQueue queue) =>
        ApplyModeAsync(m, m.NativeWidth, m.NativeHeight, 0, root, queue);

    public static Task<Result> ApplyModeAsync(DisplayMonitors.MonitorInfo m,
        int width, int height, int hz, XamlRoot root, DispatcherQueue queue)
    {
        return ConfirmFlowAsync(m,
            persist => DisplayMonitors.ApplyMode(m.Device, width, height, hz, persist),
            // Put back the previous values, not necessarily the native one.
            () => DisplayMonitors.ApplyMode(m.Device, m.Width, m.Height, m.CurrentHz, false),
            root, queue);
    }

    public static Task<Result> ApplyOrientationAsync(DisplayMonitors.MonitorInfo m,
        int orientation, XamlRoot root, DispatcherQueue queue)
    {
        DisplayTopology.Snapshot? before = null;

        return ConfirmFlowAsync(m,
            persist =>
            {
                // Taken once, then only ever reused. Snapshotting inside the
                // call would capture whatever was on screen after the first
                // attempt, and a later failure would "restore" the broken
                // layout instead of the working one.
                before ??= DisplayTopology.Capture();

                int rc = DisplayMonitors.ApplyOrientation(m.Device, orientation,
                    persist);

                // After the rotation the monitor may no longer fit where it
                // was on the desktop, so reattach it to the captured layout.
                if (rc == 0 && before != null)
                {
                    // A failed reattach is only logged. The rotation itself has succeeded, so rc
                    // still decides the outcome.
                    int rc2 = DisplayTopology.ReattachAfterResize(before, m.Device,
                        persist);
                    if (rc2 != 0)
                        CrashProbe.Line("DISP reattach " + m.Device
                                        + " code=" + rc2);
                }
                return rc;
            },
            () =>
            {
                // The whole captured layout is restored first. Only if that fails, or no snapshot
                // was taken, is the single monitor rotated back.
                if (before != null && DisplayTopology.Restore(before) == 0)
                    return 0;
                // Fall through: put this monitor straight back as it was.
                return DisplayMonitors.ApplyOrientation(m.Device, m.Orientation,
                    false);
            },
            root, queue);
    }

    // The single implementation of confirm-or-revert for one monitor.
    private static async Task<Result> ConfirmFlowAsync(DisplayMonitors.MonitorInfo m,
        Func<bool, int> apply, Func<int> revert,
        XamlRoot root, DispatcherQueue queue)
    {
        // The exchange returns the old value. Only a caller that sees 0 owns the flow, and a
        // second caller gets Busy instead of opening a second dialog.
        if (Interlocked.Exchange(ref _applying, 1) != 0)
            return Result.Busy;

        // Captured before any of this runs, so the message can name the mode
        // the monitor was in before the switch.
        string before = ModeText(m.Width, m.Height, m.CurrentHz);

        try
        {
            // The first attempt is made with persist false, so a reboot before the user confirms
            // comes back in the old mode. Only a confirmed mode is applied again with persist
            // true.
            int rc = await Task.Run(() => apply(false));
            CrashProbe.Line("DISP try " + m.Device + " from " + before
                            + " code=" + rc);
            if (rc != 0)
                return new Result(false, ErrorText(rc), true);

            (int w, int h, int hz) = await Task.Run(() =>
                DisplayMonitors.CurrentMode(m.Device));

            bool keep = await ConfirmAsync(m.Name, ModeText(w, h, hz), before,
                root, queue);

            // When keep is false, -1 stands in for the code. It is never shown, because the
            // not-kept branch below builds its own message.
            int rc2 = keep ? await Task.Run(() => apply(true)) : -1;
            CrashProbe.Line("DISP confirm " + m.Device + " keep=" + keep
                            + " code=" + rc2);
            if (keep && rc2 == 0)
                return new Result(true, null, false);

            // No decision, a decision to revert, or persisting it failed.
            int rcRevert = await Task.Run(revert);
            if (rcRevert != 0)
                CrashProbe.Line("DISP revert " + m.Device + " code=" + rcRevert);
            // When the user chose keep but persisting failed, the result is an error carrying the
            // persist code. A decline or a timeout is reported as a plain, non-error message
            // naming the previous mode.
            return keep
                ? new Result(false, ErrorText(rc2), true)
                : new Result(false,
                    string.Format(
                        LangExtension.Get("disp_mon_reverted", "{0}"), before),
                    false);
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("DISP apply", ex);

            // The revert is best-effort here. A second exception must not hide the first, which is
            // the one reported.
            try { await Task.Run(revert); } catch { }

            return new Result(false, ExceptionText(ex), true);
        }
        finally
        {
            // The flag is released on every exit path, including early returns and exceptions.
            // Without this, any failure would leave every later call returning Busy.
            Volatile.Write(ref _applying, 0);
        }
    }

    public static string ModeText(int w, int h, int hz) =>
        w + " × " + h + ", " + hz + " Hz";

    public static string ErrorText(int code) => code switch
    {
        1 => LangExtension.Get("mon_err_restart", "Restart required"),
        -1 => LangExtension.Get("mon_err_failed", "The graphics driver refused"),
        -2 => LangExtension.Get("mon_err_badmode", "Mode not supported"),
        -3 => LangExtension.Get("mon_err_notupdated", "Windows did not save it"),
        -100 => LangExtension.Get("mon_err_nomode", "Mode not found"),
        -102 or -101 => LangExtension.Get("mon_err_nodevice", "Monitor not found"),
        5 => LangExtension.Get("mon_err_denied", "Access denied"),
        31 => LangExtension.Get("mon_err_topo_driver", "The graphics driver could not apply it"),
        50 => LangExtension.Get("mon_err_unsupported", "Not supported"),
        87 or 1610 => LangExtension.Get("mon_err_topo_invalid", "Windows rejected this layout"),
        -110 => LangExtension.Get("mon_err_cross_adapter", "Different graphics cards"),
        -112 or -111 => LangExtension.Get("mon_err_no_config", "Could not read the display configuration"),
        _ => string.Format(LangExtension.Get("mon_err_code", "Windows refused (code {0})"), code),
    };

    // Builds the message from the exception, so an apply failure does not
    // look like an unexplained one.
    public static string ExceptionText(Exception ex) => string.Format(
        LangExtension.Get("mon_err_exception", "{0}"),
        ex.GetType().Name + ": " + ex.Message);

    // The general confirm-or-revert for a change over a whole desktop.
    // tryApply  - the change itself, run off the UI thread
    // keep       - makes it the persisted setup
    // revert     - puts the old one back
    // title/body - optional wording overrides; body takes the seconds left
    //              and returns the text, so it can count down.
    // errorText  - translates a code; defaults to the display ones
    public static async Task<Result> ConfirmChangeAsync(string description,
        Func<int> tryApply, Func<int> keep, Func<int> revert,
        XamlRoot root, DispatcherQueue queue,
        string? title = null, Func<int, string>? errorText = null,
        Func<int, string>? body = null)
    {
        // Same gate as the single-display flow, so a desktop-wide layout change
        // and a single monitor's mode change cannot both be waiting on a
        // dialog at once.
        if (Interlocked.Exchange(ref _applying, 1) != 0)
            return Result.Busy;

        errorText ??= ErrorText;

        try
        {
            int rc = await Task.Run(tryApply);
            CrashProbe.Line("DISP layout try '" + description + "' code=" + rc);
            if (rc != 0)
            {
                // Reverted even on failure, because a failed apply may have left part of a
                // multi-display layout changed.
                await Task.Run(revert);
                return new Result(false, errorText(rc), true);
            }

            // Give Windows a moment to settle the new layout before asking.
            await Task.Delay(700);

            bool keeping = await ConfirmAsync(
                title ?? LangExtension.Get("mon_layout_confirm_title",
                    "Keep this display layout?"),
                body ?? (left => string.Format(
                    LangExtension.Get("mon_layout_confirm_body",
                        "{0} ({1} s)"), description, left)),
                root, queue);

            int rc2 = keeping ? await Task.Run(keep) : -1;
            CrashProbe.Line("DISP layout confirm keep=" + keeping
                            + " code=" + rc2);

            if (keeping && rc2 == 0)
                return new Result(true, null, false);

            // No decision, a decision to revert, or persisting it failed.
            int rcRevert = await Task.Run(revert);
            // A failed revert is reported ahead of everything else, because the screen may be left
            // in the unconfirmed state.
            if (rcRevert != 0)
                return new Result(false, string.Format(
                    LangExtension.Get("mon_layout_revert_failed", "{0}"),
                    errorText(rcRevert)), true);
            return keeping
                ? new Result(false, errorText(rc2), true)
                : new Result(false,
                    title == null
                        ? LangExtension.Get("mon_layout_reverted",
                            "Previous layout restored")
                        : LangExtension.Get("mon_change_reverted",
                            "Previous state restored"),
                    false);
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("DISP layout", ex);
            try { await Task.Run(revert); } catch { }
            return new Result(false, ExceptionText(ex), true);
        }
        finally
        {
            Volatile.Write(ref _applying, 0);
        }
    }

    // Saved, Message / IsError - Message is null for a plain keep.
    public readonly record struct Result(bool Saved, string? Message,
        bool IsError)
    {
        public Result(bool Saved, string? Message = null) : this(Saved, Message, false) { }
        public static Result Busy => new(false, null, false);
    }

    // Pops a dialog naming the monitor, the new mode and the previous one.
    private static Task<bool> ConfirmAsync(string name, string mode, string before,
        XamlRoot root, DispatcherQueue queue) =>
        ConfirmAsync(
            LangExtension.Get("disp_mon_confirm_title",
                "Keep these display settings?"),
            left => string.Format(
                LangExtension.Get("disp_mon_confirm_body",
                    "{0}: {1} ({2} s, {3})"), name, mode, left, before),
            root, queue);

    // The yes / no gate itself. The countdown timer is created on the given
    // queue, so the dialog it closes is on the same thread.
    private static async Task<bool> ConfirmAsync(string title,
        Func<int, string> bodyText, XamlRoot root, DispatcherQueue queue)
    {
        // Without a XamlRoot no dialog can be shown, so the answer is false and the caller
        // reverts.
        if (root == null) return false;

        int left = ConfirmSeconds;
        TextBlock body = new() { Text = bodyText(left), TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420 };

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(body);

        var dialog = new ContentDialog
        {
            Title = title,
            Content = panel,
            PrimaryButtonText = LangExtension.Get("disp_mon_keep", "Keep"),
            CloseButtonText = LangExtension.Get("disp_mon_revert", "Revert"),
            // The safe answer is the one that puts the old mode back.
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = root,
        };

        bool timedOut = false;

        // A key combination that closes the dialog and takes the old mode
        // back, for when the dialog itself cannot be read.
        bool panicked = false;
        DisplayPanicKey? key = null;
        try
        {
            // The callback may fire on another thread, so it posts to the queue. The flag and Hide
            // then run on the dialog's thread.
            key = DisplayPanicKey.Start(
                () => queue.TryEnqueue(() =>
                {
                    panicked = true;
                    dialog.Hide();
                }));
            // The hint is shown only when the combination was actually registered. A failure to
            // start it is logged, and the dialog still works without it.
            if (key.Registered)
                panel.Children.Add(new TextBlock
                {
                    Text = string.Format(LangExtension.Get("mon_panic_hint",
                        "{0}"), "Ctrl+Alt+Shift+Backspace"),
                    TextWrapping = TextWrapping.Wrap, MaxWidth = 420,
                    Opacity = 0.75, FontSize = 12
                });
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("DISP panic key", ex);
        }

        var timer = queue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(1);
        // The body counts down from 15 once per second. At 0 the timer stops and the dialog is
        // hidden, which reads as a decline.
        timer.Tick += (_, _) =>
        {
            left--;
            body.Text = bodyText(left);
            if (left <= 0)
            {
                timer.Stop();
                timedOut = true;
                dialog.Hide();
            }
        };
        timer.Start();

        try
        {
            ContentDialogResult result = await dialog.ShowAsync();
            // Hide() makes ShowAsync return None, but the flags are checked as well, so a close
            // caused by a timeout or the panic key can never count as keep.
            return result == ContentDialogResult.Primary
                   && !timedOut && !panicked;
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("DISP confirm dialog", ex);
            // If the dialog fails to show (for example, another ContentDialog is already open on
            // this root), the answer is "don't keep".
            return false;
        }
        finally
        {
            // Disarm the combination once the dialog is gone, so a later press
            // does not act on a dialog that no longer exists.
            timer.Stop();
            try { key?.Dispose(); } catch { }
        }
    }

    // Reports display setting changes, debounced, on the given queue.
    public static IDisposable WatchDisplayChanges(DispatcherQueue queue,
        Action onChanged)
    {
        return new Watch(queue, onChanged);
    }

    private sealed class Watch : IDisposable
    {
        private readonly DispatcherQueue _queue;
        private readonly DispatcherQueueTimer _debounce;

        public Watch(DispatcherQueue queue, Action onChanged)
        {
            _queue = queue;
            _debounce = queue.CreateTimer();
            _debounce.Interval = TimeSpan.FromMilliseconds(400);
            _debounce.IsRepeating = false;
            _debounce.Tick += (_, _) =>
            {
                try { onChanged(); }
                catch (Exception ex) { CrashProbe.Fail("DISP display change", ex); }
            };

            SynchronizationContext? prev = SynchronizationContext.Current;
            // SystemEvents raises DisplaySettingsChanged through the SynchronizationContext
            // current at subscription time. Clearing it here keeps the UI context from being
            // captured, so the handler runs on the system events thread and OnChanged has to
            // marshal to the queue itself.
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                SystemEvents.DisplaySettingsChanged += OnChanged;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(prev);
            }
        }

        private void OnChanged(object? sender, EventArgs e)
        {
            // While the session gate reports quiet, changes are dropped rather than queued, so
            // nothing fires once it lifts.
            if (WindowsSessionGate.IsQuiet) return;

            _queue.TryEnqueue(() =>
            {
                // Stopping and restarting on every event means onChanged fires once, 400 ms after
                // the last change in a burst. A rotation or a mode switch usually raises several
                // events in a row.
                _debounce.Stop();
                _debounce.Start();
            });
        }

        public void Dispose()
        {
            SystemEvents.DisplaySettingsChanged -= OnChanged;
            // The timer belongs to the queue's thread, so it is stopped there. Dispose may be
            // called from any thread.
            _queue.TryEnqueue(_debounce.Stop);
        }
    }
}
