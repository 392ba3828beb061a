/*
 * Runs the chosen system repairs on a worker thread while a progress window shows the status, log
 * lines and a final summary. The window is created on the UI thread. The fixer reports through two
 * callbacks: one carries the percent, status and detail, and one carries log text with a success
 * flag.
 */
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using lanneren.Properties.Langs;
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;

namespace lanneren.Services;

public static class SystemFixSession
{
    public static async Task RunAsync(bool fixSystem, bool fixApps, bool fixServices, Microsoft.UI.Xaml.Window? owner = null)
    {
        // With nothing selected, no window is shown at all.
        if (!fixSystem && !fixApps && !fixServices)
            return;

        // The window is built through UiDispatcher.Invoke, which returns it to the caller for
        // later updates.
        var session = UiDispatcher.Invoke(() => {
            var w = new SystemFixProgressWindow();
            if (owner != null) w.AttachOwner(owner);
            w.ShowReady();
            return w;
        });
        // The hint depends on whether the process already runs elevated.
        session.AddLog(AdminElevationHelper.IsRunningAsAdmin()
                ? lang.SystemFix_LiveHint
                : lang.SystemFix_UacHint,
            TempCleanLogKind.Info);
        session.SetProgress(2);
        session.SetStatus(lang.SystemFix_Working);

        try
        {
            // The callbacks are invoked from inside Task.Run. ConfigureAwait(true) resumes on the
            // captured context, if there is one, for the final calls.
            await Task.Run(() => SystemWindowsFixer.RunSelectedFixes(fixSystem, fixApps, fixServices,
                (percent, status, detail) =>
                {
                    session.SetProgress(percent);
                    // A blank status keeps the previous status text, but the detail is always
                    // replaced.
                    if (!string.IsNullOrWhiteSpace(status))
                        session.SetStatus(status);
                    session.SetDetail(detail);
                },
                (text, ok) => session.AddLog(text, ok ? TempCleanLogKind.Success : TempCleanLogKind.Warn))
            ).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            // A failure is logged as a warning, and the window still reaches 100 and finishes.
            session.AddLog(ex.Message, TempCleanLogKind.Warn);
        }

        session.SetProgress(100);
        session.MarkFinished(lang.SystemFix_DoneSummary);
    }
}
