/*
 * Picks hardware-based optimization advice under a time limit and handles two buttons. One button
 * runs the full optimization pass. The other creates a system restore point on a background
 * thread, shows a progress bar while it runs, then reports the outcome in a message window.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics;
using lanneren.Core.Compat;


namespace lanneren.Views
{
    public sealed partial class OptimizeSystem : UserControl
    {
        static async Task<SystemOptimizeAdvice> ResolveSystemOptimizeAdviceAsync(int timeoutMs)
        {
            // Analysis runs on the thread pool so a slow call does not hold up the caller; if
            // AnalyzeFromApp throws, Analyze supplies the advice instead.
            var analysisTask = Task.Run(() =>
            {
                try
                {
                    return SystemOptimizeHardwareAdvisor.AnalyzeFromApp();
                }
                catch
                {
                    return SystemOptimizeHardwareAdvisor.Analyze();
                }
            });

            // Races the analysis against a delay: with timeoutMs 2000 and a 3-second analysis, the
            // delay finishes first and Analyze is used, while the late result is dropped.
            var completed = await Task.WhenAny(analysisTask, Task.Delay(timeoutMs)).ConfigureAwait(false);
            if (completed != analysisTask)
                return SystemOptimizeHardwareAdvisor.Analyze();

            // A null result from the analysis also falls back to Analyze.
            return await analysisTask.ConfigureAwait(false) ?? SystemOptimizeHardwareAdvisor.Analyze();
        }

        async void OptimizeAllButton_Click(object sender, RoutedEventArgs e)
        {
            await RunOptimizeAllAsync();
        }

        async void CreateRestorePointBTN_Click(object sender, RoutedEventArgs e)
        {
            RestoreProgressBar.Visibility = Visibility.Visible;
            // Creating the restore point off the UI thread lets the progress bar render; the await
            // resumes on the UI thread, so the bar can be collapsed afterwards.
            var result = await Task.Run(() => RestorePointManager.CreateRestorePointDetailed());
            RestoreProgressBar.Visibility = Visibility.Collapsed;

            string msg;
            switch (result)
            {
                case RestorePointManager.RestorePointResult.Created:
                    // Polish text is used only when the language is exactly "pl-PL"; a null
                    // AppCurrent gets English.
                    msg = AppCurrent?.language == "pl-PL"
                        ? "Punkt przywracania utworzony."
                        : "Restore point created.";
                    break;
                case RestorePointManager.RestorePointResult.ProtectionDisabled:
                    msg = AppCurrent?.language == "pl-PL"
                        ? "Ochrona systemu jest wyłączona. Włącz ją w ustawieniach przywracania."
                        : "System Protection is off. Enable it in restore settings.";
                    break;
                // Any result other than Created or ProtectionDisabled gets the generic failure
                // message.
                default:
                    msg = AppCurrent?.language == "pl-PL"
                        ? "Nie udało się utworzyć punktu przywracania."
                        : "Could not create a restore point.";
                    break;
            }
            new OptimizeMessageWindow(msg).ActivatePainted();
        }

    }
}
