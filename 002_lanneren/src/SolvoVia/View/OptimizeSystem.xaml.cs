/*
 * Part of the optimize tab control: it provides a cancel hook for tab switches and two ways to
 * request a Windows restore point with PowerShell's Checkpoint-Computer. One variant runs the
 * command before its task completes and reports the outcome as a toast and a bool. The other runs
 * it on a pool thread, shows a toast only on success and gives the caller nothing to wait on.
 */
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Dialogs;
using lanneren.Dialogs;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.EntryPoints;
using lanneren.Helper;
using lanneren.Helper;
using lanneren.Models;
using lanneren.Optimization;
using lanneren.Optimization;
using lanneren.Properties.Langs;
using lanneren.Services;
using lanneren.Services;
using System;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Action = System.Action;
using Application = System.Windows.Application;

namespace lanneren.SolvoVia.View
{
    /// <summary>
    /// Interaction logic for OptimizeSytem.xaml
    /// </summary>
    public partial class OptimizeSystem : UserControl, IDisposable, ITabUiCancellable
    {
        #region Navigation cancel (Home tab switch)

        /// <summary>
        /// Called by Home_Base when the user switches tabs. Cancels any running
        /// optimization loop and lets the normal cleanup path run.
        /// </summary>
        public void CancelOptimizeIfRunning()
        {
            // Delegates to CancelOptimizeAllIfRunning, so a tab switch cancels the same way that
            // method does.
            CancelOptimizeAllIfRunning();
        }

        #endregion
        /// <summary>Create a native Windows restore point.</summary>
        private async Task<bool> RecordRestorePointOnceAsync()
        {
            try
            {
                // No await precedes this call, so the command runs on the caller's thread before
                // the returned task completes.
                lanneren.Services.SystemCommandRunner.RunPowerShell("Checkpoint-Computer -Description 'LanneRen Optimize - RestorePoint' -RestorePointType 'MODIFY_SETTINGS';");
                Sn.ShowToast(Properties.Langs.lang.Restore_point_created);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the command ends here, so callers get false instead of an
                // exception.
                Sn.ShowToast(Properties.Langs.lang.Restore_point_failed);
                return false;
            }
        }

        private void RecordRestorePointFireAndForget()
        {
            // The task is discarded, so the caller continues at once and never observes the result
            // or any failure.
            _ = Task.Run(async () =>
            {
                bool ok = false;
                try
                {
                    lanneren.Services.SystemCommandRunner.RunPowerShell("Checkpoint-Computer -Description 'LanneRen Optimize - RestorePoint' -RestorePointType 'MODIFY_SETTINGS';");
                    ok = true;
                    // The toast goes through the Dispatcher because this code runs on a pool
                    // thread, not the UI thread.
                    _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => Sn.ShowToast(Properties.Langs.lang.Restore_point_created)));
                }
                catch
                {
                    // Non-admin or System Protection is off. Theme/opt/debloat still works — skip silently.
                }
                return ok;
            });
        }
    }
}
