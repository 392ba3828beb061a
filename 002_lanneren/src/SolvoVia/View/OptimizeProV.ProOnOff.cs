/*
 * Switches the optimization mode kept on the application object between its states, and runs a
 * watcher for the trial button. The mode methods set a local optimizePro flag and, in two of them,
 * the App's copy. They create the shared optimizePRO instance on the App if it is missing, call
 * its FullScreenOptimizer, and refresh the UI through the static optimizePRO.UiUpdate on the
 * dispatcher. Each mode method catches its own errors and shows them in a message box instead of
 * throwing. The trial handler keeps one CancellationTokenSource field, so only the latest click's
 * polling loop stays alive.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Management;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using Newtonsoft.Json;
using static lanneren.Admin;
using static lanneren.Engine.Functions;
using System.Windows.Media.Animation;
using System.Net.Http;
using System.Security.Principal;
using lanneren;
using lanneren.Services;
using lanneren.Engine;
using System.Threading;
using lanneren.Core;
using Microsoft.Extensions.DependencyInjection;

namespace lanneren.SolvoVia.View
{
    /// <summary>
    /// Interaction logic for OptimizeProV.xaml
    /// </summary>
    public partial class OptimizeProV : System.Windows.Controls.UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        private async Task OptimizePro_On()
        {
            try
            {
                // The optimizer instance lives on the App object so views can share it. It is
                // created on first use here and in OptimizePro_AppBooster, whichever runs first.
                if (((lanneren.App)System.Windows.Application.Current).optimizeProApp == null)
                {
                    ((lanneren.App)System.Windows.Application.Current).optimizeProApp = new optimizePRO();
                }

                // The local flag is set and copied onto the App before FullScreenOptimizer(false)
                // is called, so both copies read false while it runs.
                optimizePro = false;
                ((lanneren.App)System.Windows.Application.Current).optimizePro = optimizePro;
                ((lanneren.App)System.Windows.Application.Current).optimizeProApp.FullScreenOptimizer(false);

                await Task.Delay(10);
                // Dispatcher.Invoke runs the refresh synchronously on this control's UI thread,
                // whatever thread the await resumed on.
                Dispatcher.Invoke(() =>
                {
                    lanneren.Engine.optimizePRO.UiUpdate(true);
                });

            }
            catch (Exception ex)
            {
                // Failures are shown to the user and not rethrown, so the caller's awaited task
                // completes normally.
                Dispatcher.Invoke(() =>
                {
                    System.Windows.MessageBox.Show(string.Format(LocalizationService.Format("Dashboard.DisableOptimizeProDisableToast", "Could not disable OptimizeProV !!!{0}{1}"), Environment.NewLine, ex.Message), "LanneRen", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }

        private async Task OptimizePro_Off()
        {
            try
            {
                skipUIchanges = true;
                // Only the local flag is set here; the App's copy of optimizePro is left
                // unchanged.
                optimizePro = true;

                await Task.Delay(10);
                Dispatcher.Invoke(() =>
                {
                    lanneren.Engine.optimizePRO.UiUpdate(false);
                });

                // Passes true and revertOnlyCpuPower: true to the runner. The done message below
                // appears only if this await completes without throwing.
                await OptimizeRunner.OptimizePro_Run(true, revertOnlyCpuPower: true);
                Dispatcher.Invoke(() =>
                {
                    System.Windows.MessageBox.Show(LocalizationService.GetString("Dashboard.DisableOptimizeProDoneMessage"), "LanneRen", MessageBoxButton.OK, MessageBoxImage.Information);
                });
            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    System.Windows.MessageBox.Show(LocalizationService.GetString("Dashboard.DisableOptimizeProFail") + ex.Message, "LanneRen", MessageBoxButton.OK, MessageBoxImage.Error);
                });
                // skipUIchanges is cleared here before the early return, because the reset at the
                // end of the method is skipped on this path.
                skipUIchanges = false;
                return;
            }
            skipUIchanges = false;
        }

        private async Task OptimizePro_AppBooster()
        {
            try
            {
                if (((lanneren.App)System.Windows.Application.Current).optimizeProApp == null)
                {
                    ((lanneren.App)System.Windows.Application.Current).optimizeProApp = new optimizePRO();
                }
                optimizePro = true;
                ((lanneren.App)System.Windows.Application.Current).optimizePro = optimizePro;


                await Task.Delay(10);
                Dispatcher.Invoke(() =>
                {
                    lanneren.Engine.optimizePRO.UiUpdate(true);
                });

                await Task.Delay(10);
                ((lanneren.App)System.Windows.Application.Current).optimizeProApp.FullScreenOptimizer(true);

                // UiUpdate(true) runs both before and after FullScreenOptimizer(true), so the UI
                // shows the on state while the optimizer works and again once it returns.
                Dispatcher.Invoke(() =>
                {
                    lanneren.Engine.optimizePRO.UiUpdate(true);
                });

            }
            catch (Exception ex)
            {
                Dispatcher.Invoke(() =>
                {
                    System.Windows.MessageBox.Show(string.Format(LocalizationService.Format("Dashboard.LanneRenAppBoosterProToast", "{0} App Booster !!!{1}{2}"), lanneren.Branding.ProductName, Environment.NewLine, ex.Message), "LanneRen", MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
        }

        private async void BTNTrial_Click(object sender, RoutedEventArgs e)
        {
            // Any earlier watcher is cancelled and disposed before a new source is made, so a
            // second click stops the first polling loop. That loop's Task.Delay then throws
            // OperationCanceledException, which is caught below.
            _trialWatcherCts?.Cancel();
            _trialWatcherCts?.Dispose();
            _trialWatcherCts = new CancellationTokenSource();
            var token = _trialWatcherCts.Token;

            // Runs the Functions trial routine synchronously on the UI thread before the Settings
            // page is opened.
            var func = new lanneren.Engine.Functions(); func.BTNTrial();
            
            try
            {
                await Task.Run(async () =>
                {
                    var psi = new ProcessStartInfo("ms-settings:optional-features") { UseShellExecute = true };
                    var proc = Process.Start(psi);

                    // task marks that the prompt has not yet been shown. It is cleared after the
                    // prompt, so the loop ends after one prompt.
                    task = true;
                    while (!token.IsCancellationRequested)
                    {
                        await Task.Delay(1500, token).ConfigureAwait(false);
                        // Polls every 1.5 seconds. The first poll that finds no systemsettings
                        // process, for example after the user closes Settings, triggers the
                        // prompt.
                        Process[] proc2 = Process.GetProcessesByName("systemsettings");
                        if (proc2.Length == 0)
                        {
                            if (task == true)
                            {
                                var result = System.Windows.MessageBox.Show(LocalizationService.GetString("Dashboard.DisableRDP"),
                                                                            lanneren.Branding.ProductName,
                                                                            MessageBoxButton.YesNo,
                                                                            MessageBoxImage.Question);
                                if (result == MessageBoxResult.Yes)
                                {
                                    // On Yes, a PowerShell pipeline lists the online Windows
                                    // capabilities, keeps those whose name matches Rsat*, and
                                    // removes them.
                                    System.Management.Automation.PowerShell.Create().AddScript("Get-WindowsCapability -Online | Where-Object { $_.Name -like 'Rsat*' } | Remove-WindowsCapability -Online").Invoke();
                                }
                                task = false;
                                break;
                            }
                        }
                    }
                }, token);
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
            }
        }

    }
}
