/*
 * Applies the windowed-optimization switch off the UI thread, and on failure flips the switch back
 * with _dispSyncing set so that the revert doesn't rerun the change.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Views;

public sealed partial class OptimizeSystem : UserControl
{
    private async void DispWindowedSwitch_Toggled(object sender, RoutedEventArgs e)
    {
        if (_dispSyncing) return;
        bool on = DispWindowedSwitch.IsOn;
        DispWindowedSwitch.IsEnabled = false;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the later switch updates
            // require.
            await Task.Run(() => DisplayGpuTweaks.SetWindowedOpt(on)).ConfigureAwait(true);
            CrashProbe.Line("DISP windowed opt=" + on);
        }
        catch (Exception ex)
        {
            CrashProbe.Fail("DISP windowed", ex);
            _dispSyncing = true;
            DispWindowedSwitch.IsOn = !on;
            _dispSyncing = false;
        }
        finally
        {
            // Runs after success and failure alike, so the switch is re-enabled in both cases.
            DispWindowedSwitch.IsEnabled = true;
        }
    }
}
