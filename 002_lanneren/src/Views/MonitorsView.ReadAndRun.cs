using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Windows.Foundation;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;
using lanneren.Services;
using Windows.UI;

namespace lanneren.Views;

public sealed partial class MonitorsView : UserControl
{
    // Re-reads the real desktop layout and reconciles it into the panel state: when the
    // screens are unchanged the layout edits are kept, but whenever they changed (count
    // or position) the edits are discarded and the panel reverts to the real layout.
    private async Task ReadLayoutAsync()
    {
        List<DisplayTopology.Screen> screens;
        try
        {
            screens = await Task.Run(() =>
            {
                var snapshot = DisplayTopology.Capture();
                return snapshot == null ? new List<DisplayTopology.Screen>() : DisplayTopology.Screens(snapshot);
            }).ConfigureAwait(true);
        }
        catch (Exception e)
        {
            // A failed read is recorded and treated as an empty layout.
            CrashProbe.Fail("Monitors layout read", e);
            screens = new List<DisplayTopology.Screen>();
        }
        // Screens count as unchanged only when the counts match and every new screen has an old
        // one with the same device name within 1 pixel on each axis, so (1920,0) against (1921,0)
        // still matches.
        var changed = screens.Count != _screens.Count
            || !screens.All(f => _screens.Any(p => p.Gdi == f.Gdi
                && Math.Abs(p.X - f.X) <= 1
                && Math.Abs(p.Y - f.Y) <= 1));
        _screens = screens;
        // Edits are also dropped when their count no longer matches the screen count, even if the
        // screens themselves did not move.
        if (changed || _layoutPos.Count != screens.Count) ResetLayoutEdits();
    }

    private async Task ReadAsync()
    {
        // A read requested while one is running only sets a flag and returns; the running loop
        // then makes one more pass.
        if (_reading)
        {
            _readAgain = true;
            return;
        }
        _reading = true;
        try
        {
            do
            {
                // The flag is cleared before reading, so a request that arrives during this pass
                // triggers another pass.
                _readAgain = false;
                _monitors = await Task.Run(DisplayMonitors.Read).ConfigureAwait(true);
                await ReadLayoutAsync().ConfigureAwait(true);
            }
            while (_readAgain);
        }
        catch (Exception e)
        {
            CrashProbe.Fail("Monitors read", e);
            _monitors = new List<DisplayMonitors.MonitorInfo>();
            ShowError(LangExtension.Get("mon_err_read", "Could not read monitors"), RefreshRateFlow.ExceptionText(e));
        }
        finally
        {
            _reading = false;
        }
        // This runs after the finally block, so the page is rendered whether the read succeeded or
        // failed.
        Render();
    }

    // Runs a flow action and refreshes afterwards so the page always shows what the
    // desktop really looks like. An exception from the action must not escape upward:
    // these are called from button handlers as `_ =`, so a thrown failure would be
    // dropped silently.
    private async Task RunAsync(string what, Func<Task<RefreshRateFlow.Result>> action)
    {
        // Nothing runs while a refresh-rate apply is in progress.
        if (RefreshRateFlow.IsApplying) return;
        ClearMessages();
        try
        {
            // The action is started before the page is rendered, so the render happens while it is
            // underway and before its result is awaited.
            var pending = action();
            RenderPage();
            var result = await pending;
            // The refresh happens before any message is shown, so the messages follow the
            // refreshed state.
            await RefreshAsync();
            if (result.IsError && result.Message != null)
                ShowError(string.Format(LangExtension.Get("mon_err_title", "{0}"), what), result.Message);
            else if (result.Message != null)
                ShowInfo(result.Message);
            else if (result.Saved)
                ShowInfo(LangExtension.Get("mon_saved", "Saved"));
        }
        catch (Exception e)
        {
            CrashProbe.Fail("Monitors action " + what, e);
            await RefreshAsync();
            ShowError(string.Format(LangExtension.Get("mon_err_title", "{0}"), what), RefreshRateFlow.ExceptionText(e));
        }
    }

    // Same contract as RunAsync but for in-process changes, which carry numeric status
    // codes instead of strings — those are translated here so the UI layer never sees a
    // code, only finished user-facing text.
    private async Task RunDirectAsync(string what, Func<int> action)
    {
        ClearMessages();
        try
        {
            // The action runs off the UI thread; a nonzero code is an error.
            var code = await Task.Run(action);
            CrashProbe.Line("DISP " + what + " code=" + code);
            await RefreshAsync();
            if (code == 0) ShowInfo(LangExtension.Get("mon_saved", "Saved"));
            else ShowError(string.Format(LangExtension.Get("mon_err_title", "{0}"), what), RefreshRateFlow.ErrorText(code));
        }
        catch (Exception e)
        {
            CrashProbe.Fail("Monitors direct " + what, e);
            await RefreshAsync();
            ShowError(string.Format(LangExtension.Get("mon_err_title", "{0}"), what), RefreshRateFlow.ExceptionText(e));
        }
    }

#if MONITORSVIEW_APPLYFLOW_GENERATION // stays out: another generation of the topology change (DisplayTopology.Apply/NullSnapshot, DisplayChangeConfirmDialog, RefreshRateFlow.ResolveChange/TryRevert, a 4-part Result); nothing calls it, MonitorsView.LayoutRun RunLayoutAsync is the built path
    // Applies a DisplayTopology change through RunAsync: when Windows wants confirmation
    // the change is undone once the countdown ends, "keep" keeps it.
    private async Task TopologyAsync(string description, Func<DisplayTopology.Snapshot, int> apply, string what)
    {
        await RunAsync(what, () => Task.Run(() =>
        {
            // A failed capture falls back to NullSnapshot rather than passing null to Apply.
            var code = DisplayTopology.Apply(DisplayTopology.Capture() ?? DisplayTopology.NullSnapshot, apply, out var need, out var rollback);
            if (code != 0) return Task.FromResult(new RefreshRateFlow.Result(null, false, false, RefreshRateFlow.ErrorText(code)));
            if (!need)
            {
                ApplyResolutionSixty();
                return Task.FromResult(new RefreshRateFlow.Result(true, false, false, null));
            }
            // Any pending confirmation must be cleared once the prompts end, or it would
            // later answer an unrelated resolution or topology change.
            Action onResolve = () => DisplayChangeConfirmDialog.ClearPending();
            // With no countdown offered there is nothing to confirm, and the change is reported as
            // discarded.
            if (rollback == false)
                return Task.FromResult(new RefreshRateFlow.Result(null, false, false, LangExtension.Get("mon_apply_nocountdown", "Windows did not offer a confirm-or-revert countdown, so the change was discarded.")));
            // Two prompts are raised for the same change, the in-page confirm and the dialog;
            // whichever resolves first closes the other.
            var choice = RunOnUi(() => ConfirmAsync(
                LangExtension.Get("mon_keep_title", "Keep this display layout?"),
                string.Format(LangExtension.Get("mon_keep_body", "Windows changed {0}. Keep the new arrangement?"), description),
                LangExtension.Get("mon_keep_keep", "Keep"), true, LangExtension.Get("mon_keep_revert", "Undo"), onResolve));
            var keep = RunOnUi(() => DisplayChangeConfirmDialog.ShowAsync(
                lanneren.App.Current.MainWindow?.Content.XamlRoot, onResolve, reason: RefreshTitle.FlowReason.RateApply));
            void CloseOtherPrompt()
            {
                var xaml = lanneren.App.Current.MainWindow?.Content.XamlRoot;
                // Any in-page result closes the dialog, and a dialog answer of Keep closes the
                // in-page confirm.
                if (choice.IsCompleted) RunOnUi(() => DisplayChangeConfirmDialog.CloseFor(xaml));
                else if (keep.IsCompleted && keep.Result == RefreshRateFlow.ChangeChoice.Keep) RunOnUi(() => CloseConfirmDialog());
            }
            // The continuations close the other prompt whichever one finishes first.
            _ = choice.ContinueWith(_ => CloseOtherPrompt());
            _ = keep.ContinueWith(_ => CloseOtherPrompt());
            // The wait allows two seconds beyond the dialog countdown before the change counts as
            // not kept.
            var r = RefreshRateFlow.ResolveChange(keep, TimeSpan.FromSeconds(DisplayChangeConfirmDialog.Seconds + 2));
            // An in-page Keep counts as kept even though it closed the dialog.
            if (!r.Keep && choice.IsCompleted && choice.Result == 0) r = (r.Note, true);
            if (!r.Keep)
            {
                // Prompts still open are closed before the undo, so none of them can answer the
                // reverted change.
                ClosePendingTopologyPrompts();
                // The note reports whether the undo was sent; Keep stays false.
                r = (RefreshRateFlow.TryRevert() ? LangExtension.Get("mon_apply_reverted", "The previous arrangement was restored.") : LangExtension.Get("mon_apply_revfail", "The automatic undo could not be sent; undo the change manually."), false);
            }
            return Task.FromResult(new RefreshRateFlow.Result(null, false, false, r.Keep ? null : r.Note));
        }));
    }
#endif
}
