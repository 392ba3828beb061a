/*
 * Runs a quick on/off toggle for a background optimizer loop. QuickToggleOn reads feature flags
 * from text files in a temp folder. It then calls AgresiveProcessCleaner over and over on a thread
 * pool task until the app-wide cancellation token source is cancelled. QuickToggleOff cancels that
 * source, calls TurnOffOptimizer and clears the source so the loop can start again. Both methods
 * coordinate only through the token source held on the App object and through isTaskRunning, while
 * helpers wait for explorer and hide the minimize mask.
 */
using Microsoft.Win32;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Shell;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using Hardcodet.Wpf.TaskbarNotification;
using System.IO;
using System.Management;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Runtime.ConstrainedExecution;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Security.AccessControl;
using System.Windows.Interop; 
using System.IO.Compression;
using Microsoft.Extensions.DependencyInjection;

namespace lanneren
{
    public partial class optimizePRO
    {

        /// <summary>
        /// A flags enum of thread access rights, so values can be combined with bitwise OR.
        /// </summary>
        [Flags]
        public enum ThreadAccess : int
        {
            TERMINATE = (0x0001),
            SUSPEND_RESUME = (0x0002),
            GET_CONTEXT = (0x0008),
            SET_CONTEXT = (0x0010),
            SET_INFORMATION = (0x0020),
            QUERY_INFORMATION = (0x0040),
            SET_THREAD_TOKEN = (0x0080),
            IMPERSONATE = (0x0100),
            DIRECT_IMPERSONATION = (0x0200)
        }

        /// <summary>
        /// Explorer is made active before the mask is hidden, so the mask stays up until that call
        /// has completed.
        /// </summary>
        private async Task CloseStartMenu()
        {
            await MakeExplorerActive();
            // Invoke blocks until the UI dispatcher has hidden the mask, because that window
            // belongs to the UI thread.
            Application.Current.Dispatcher.Invoke(() => ((App)Application.Current).minimizeMask.Hide());    
        }

        private async Task WaitForExplorerReady()
        {
            // Wait for explorer.exe to spawn its initial window
            int attempts = 0;
            // Polls at most 10 times, 100 ms apart, so it gives up after about one second if
            // explorer never appears.
            while (!IsProcessRunning("explorer") && attempts < 10)
            {
                await Task.Delay(100);
                attempts++;
            }

            // Small delay to let the UI thread stabilize
            if (IsProcessRunning("explorer"))
            {
                await Task.Delay(100);

                Process[] explorerProcs = Process.GetProcessesByName("explorer");
                if (explorerProcs.Length > 0)
                {
                    // Only the first explorer process found is used, and its main window is shown
                    // and brought to the foreground.
                    IntPtr hWnd = explorerProcs[0].MainWindowHandle;
                    ShowWindow(hWnd, 9);
                    SetForegroundWindow(hWnd);
                }
                await Task.Delay(100);
            }
        }

        private async Task QuickToggleOn()
        {
            var optimizationApp = (lanneren.App)Application.Current;

            // A source that is non-null and not cancelled means a loop is already running, so a
            // second call returns without starting another one.
            if (optimizationApp.OptimizerCancellationTokenSource != null && 
                !optimizationApp.OptimizerCancellationTokenSource.IsCancellationRequested)
                return;

            // A fresh source is made here, and the token read on the next line belongs to it.
            optimizationApp.ResetOptimizerCancellationToken();
            var token = optimizationApp.OptimizerCancellationTokenSource.Token;
            isTaskRunning = true;

            string appfolder = mainfolderofapp;
            if (!Directory.Exists(appfolder)) Directory.CreateDirectory(appfolder);
            string gtemppath = Path.Combine(appfolder, "temp");
            if (!Directory.Exists(gtemppath)) Directory.CreateDirectory(gtemppath);
            // Each flag is loaded once, before the loop starts, so edits to these files take
            // effect only on the next toggle on.
            FullScreenAppONOFF = ReadBoolFromFile(Path.Combine(gtemppath, "fsopt.txt"));
            FullScreenAppONOFFexplorer_exe = ReadBoolFromFile(Path.Combine(gtemppath, "fsopt_expl.txt"));
            FullScreenAppONOFFexplorer_mask = ReadBoolFromFile(Path.Combine(gtemppath, "fsopt_expl_mask.txt"));
            FullScreenAppONOFFdelay10sec = ReadBoolFromFile(Path.Combine(gtemppath, "fsopt_delay_10_sec.txt"));
            FullScreenAppONOFFsuspend_list_onoff = ReadBoolFromFile(Path.Combine(gtemppath, "fsopt_suspend_list_onoff.txt"));
            FullScreenAppONOFFCustomDetectListPro = ReadBoolFromFile(Path.Combine(gtemppath, "fsopt_CustomDetectListPro.txt"));
            FullScreenAppONOFFexcludes_list_onoff = ReadBoolFromFile(Path.Combine(gtemppath, "fsopt_excludes_list_onoff.txt"));
            FullScreenAppONOFFafinity_pro_onoff = ReadBoolFromFile(Path.Combine(gtemppath, "fsopt_afinity_pro_onoff.txt"));

            await Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    // Errors other than cancellation are swallowed, so one failing round does not
                    // stop the loop.
                    try
                    {
                        AgresiveProcessCleaner();
                        // The delay takes the token, so cancelling ends the wait at once with
                        // OperationCanceledException rather than after the full interval.
                        await Task.Delay(FullScreenAppONOFFdelay10sec ? delay10SecInterval : defaultInterval, token);
                    }
                    catch (OperationCanceledException)
                    {
                        break; // Exit loop immediately if token is cancelled
                    }
                    catch (Exception)
                    {
                        // For any other errors, continue with the next round
                    }
                }

                // Cleared only after the loop exits, so it stays true while any round is in
                // progress.
                isTaskRunning = false;
            }, token);
        }

        private async Task QuickToggleOff()
        {
            var optimizationApp = (lanneren.App)Application.Current;

            // Uses the same guard as QuickToggleOn, so nothing happens when no loop is active.
            if (optimizationApp.OptimizerCancellationTokenSource != null && 
                !optimizationApp.OptimizerCancellationTokenSource.IsCancellationRequested)
            {
                // Cancelling first wakes the loop from its delay before the shutdown work runs.
                optimizationApp.OptimizerCancellationTokenSource.Cancel();

                // Run on a threadpool thread to ensure it isn't blocked
                await Task.Run(() => TurnOffOptimizer());
                optimizationApp.OptimizerCancellationTokenSource.Dispose();
                // Setting the source to null lets a later QuickToggleOn pass its guard and create
                // a new source.
                optimizationApp.OptimizerCancellationTokenSource = null;
                // TurnOffOptimizer runs a second time here, on the calling context, after the
                // thread pool call has finished.
                TurnOffOptimizer();
            }
        }
    }
}
