/*
 * Runs a display layout change through the shared keep/revert flow, and opens a settings link from
 * a control's Tag. For a layout change, the topology is captured before anything changes, and that
 * same snapshot is used both to apply the change and to restore it afterwards.
 */
using System.Linq;
using System.Windows.Input;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;
using lanneren.Services;

namespace lanneren.Views
{
    public sealed partial class MonitorsView : UserControl
    {

        /// <summary>Captures the current topology, applies the change and runs the shared
        /// keep/revert countdown, restoring the captured topology when the change is not kept.</summary>
        private System.Threading.Tasks.Task RunLayoutAsync(string title, string description,
            System.Func<DisplayTopology.Snapshot, int> apply)
        {
            return RunAsync(title, async () =>
            {
                // The capture runs on a thread-pool thread, so the UI thread stays responsive
                // while the topology is read.
                var before = await System.Threading.Tasks.Task.Run(DisplayTopology.Capture);
                // With no snapshot nothing can be restored, so apply is never called.
                if (before == null)
                    return new RefreshRateFlow.Result(false, RefreshRateFlow.ErrorText(-111), true);

                // The snapshot passed to apply is the same one Restore receives.
                return await RefreshRateFlow.ConfirmChangeAsync(description, () => apply(before),
                    DisplayTopology.SaveCurrent, () => DisplayTopology.Restore(before),
                    XamlRoot, DispatcherQueue, null, null, null);
            });
        }

        /// <summary>Opens the settings link carried in the sender's Tag.</summary>
        private async void Primary_Click(object s, RoutedEventArgs e)
        {
            // A sender without a string Tag is ignored silently.
            if ((s as FrameworkElement)?.Tag is not string uri) return;
            try
            {
                // A malformed string makes the Uri constructor throw, which the catch below
                // reports; a false launch result shows the URI instead.
                if (!await Windows.System.Launcher.LaunchUriAsync(new System.Uri(uri)))
                    ShowError(LangExtension.Get("mon_err_link", "Could not open settings"), uri);
            }
            catch (System.Exception ex) { CrashProbe.Fail("Monitors link", ex); ShowError(LangExtension.Get("mon_err_link", "Could not open settings"), RefreshRateFlow.ExceptionText(ex)); }
        }
    }
}
