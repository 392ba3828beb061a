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
        async Task RefreshCachedHardwareAdviceAsync(CancellationToken cancellationToken)
        {
            // Checked before and after the await so a cancelled refresh neither waits on analysis
            // nor overwrites the cached advice.
            cancellationToken.ThrowIfCancellationRequested();
            var advice = await ResolveSystemOptimizeAdviceAsync(HardwareAdviceTimeoutMs).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Cached before the dispatcher call, so the advice is kept even if opening the window
            // fails below.
            _cachedHardwareAdvice = advice;
            UiDispatcher.Invoke(() =>
            {
                try
                {
                    // Only one Smooth Advisor window is allowed; a second search while it is open
                    // shows a message instead.
                    if (OpenWindows.Any(w => w is SmoothAdvisorWindow))
                    {
                        var ty = AppCurrent?.language == "pl-PL"
                            ? "Zamknij otwarty panel Smooth Advisor przed ponownym wyszukaniem."
                            : "Close Smooth Advisor before searching again.";
                        new OptimizeMessageWindow(ty).ActivatePainted();
                        return;
                    }

                    ActivationMotion.PlayMilestone(optGpuBadge);
                    var win = new SmoothAdvisorWindow();
                    win.ActivatePainted(760, 900);
                }
                catch (Exception ex)
                {
                    CrashProbe.Fail("Hardware refresh", ex);
                    // The error window itself may fail to open; that failure is only written to
                    // debug output so the dispatcher callback never throws.
                    try
                    {
                        var msg = string.Format(
                            AppCurrent?.language == "pl-PL" ? "Błąd: {0}" : "Error: {0}",
                            ex.Message);
                        new OptimizeMessageWindow(msg).ActivatePainted();
                    }
                    catch (Exception ox)
                    {
                        Debug.WriteLine(ox.Message);
                    }
                }
            });
        }

        static async Task<SystemOptimizeAdvice> ResolveSystemOptimizeAdviceAsync(int timeoutMs)
        {
            var analysisTask = Task.Run(() =>
            {
                // If AnalyzeFromApp throws, Analyze() is tried inside the same task, so the
                // timeout above also covers the fallback.
                try
                {
                    return SystemOptimizeHardwareAdvisor.AnalyzeFromApp();
                }
                catch
                {
                    return SystemOptimizeHardwareAdvisor.Analyze();
                }
            });

            // On timeout the background analysis is left running and its result is discarded; a
            // fresh Analyze() result is returned instead, so the caller waits at most timeoutMs
            // plus one Analyze() call.
            var completed = await Task.WhenAny(analysisTask, Task.Delay(timeoutMs)).ConfigureAwait(false);
            if (completed != analysisTask)
                return SystemOptimizeHardwareAdvisor.Analyze();

            // A null result from the analysis is treated like a failure and falls back to
            // Analyze(), so callers never receive null from this path.
            return await analysisTask.ConfigureAwait(false) ?? SystemOptimizeHardwareAdvisor.Analyze();
        }

        /// <summary>Render System cards immediately, then refresh dynamic hardware state in the background.</summary>
        internal void ApplySystemDisplayCardVisibility()
        {
            try
            {
                // While this flag is set, switch changes come from code rather than the user; it
                // is cleared in finally so an exception cannot leave it stuck.
                _dispSyncing = true;
                DispIgpuDesc.Text = LangExtension.Get("disp_igpu_ready", "Ready");

                var dgpuForceVisible = OptimizeGamesOnDgpu();
                DispDgpuCard.Visibility = dgpuForceVisible ? Visibility.Visible : Visibility.Collapsed;
                var dgpuChk = (bool)ReadCurrentSmSetting(OptimizationCatalog.High_Performance_GPU_Preference.Id);
                // The switch is on whenever the card is forced visible, even if the stored setting
                // is off.
                DispDgpuSwitch.IsOn = dgpuForceVisible || dgpuChk;

                // The windowed card starts hidden and off until the deferred query below decides
                // whether it applies.
                DispWindowedCard.Visibility = Visibility.Collapsed;
                DispWindowedSwitch.IsOn = false;
            }
            finally { _dispSyncing = false; }
            SyncDispNew();
            RelayoutOptSysCards(); 
            _ = SyncGpuBadgeAsync();
            _ = RefreshCpuStateAsync();
            SyncDpiCurrent();

            // Defer heavier WMI/driver queries so the section renders right away.
            UiDispatcher.Invoke(async () =>
            {
                try
                {
                    // Shorter wait than HardwareAdviceTimeoutMs; on timeout the fallback analysis
                    // result is used.
                    var hardwareAdvice = await ResolveSystemOptimizeAdviceAsync(4000);

                    var isLaptop = hardwareAdvice.IsLaptop;
                    bool igpu = hardwareAdvice.HasIntegratedGraphics;
                    bool dgpu = hardwareAdvice.HasDiscreteGpu;
                    var laptop = isLaptop;

                    // The iGPU name and registry read run off the UI thread; only their results
                    // are applied to controls afterwards.
                    var (ggTitle, showDgpu, showWindowed, windowedOn) = await Task.Run<(string, bool, bool, bool)>(() =>
                    (
                        igpu ? SmEngine.GetIGPUName() : null,
                        dgpu,
                        laptop,
                        DisplaySettings.GetIntFromRegistry(@"Software\Microsoft\DirectX\GraphicsSettings", "SwapEffectUpgradeCache") == 0
                    ));

                    _dispSyncing = true;
                    try
                    {
                        // With no iGPU name the card keeps the "Ready" text and its current
                        // visibility.
                        if (ggTitle != null)
                        {
                            DispIgpuDesc.Text = string.Format(LangExtension.Get("disp_igpu_desc", "{0}"), ggTitle);
                            DispIgpuCard.Visibility = Visibility.Visible;
                        }
                        DispDgpuCard.Visibility = showDgpu ? Visibility.Visible : Visibility.Collapsed;

                        // Replaces the earlier switch state with the app setting, defaulting to on
                        // when the app instance is null.
                        DispDgpuSwitch.IsOn = AppCurrent?.GamesOnDgpu ?? true;
                        DispWindowedCard.Visibility = showWindowed ? Visibility.Visible : Visibility.Collapsed;
                        DispWindowedSwitch.IsOn = windowedOn;
                    }
                    finally { _dispSyncing = false; }
                    SyncDispNew();
                    RelayoutOptSysCards();
                }
                catch (Exception ex)
                {
                    CrashProbe.Fail("System display cards", ex);
                }
            });
        }

        async void OptimizeAllButton_Click(object sender, RoutedEventArgs e)
        {
            await RunOptimizeAllAsync();
        }

        async void RemoveAppsBTN_Click(object sender, RoutedEventArgs e)
        {
            // Disabled for the whole removal so it cannot start twice; re-enabled after success or
            // failure.
            RemoveAppsBTN.IsEnabled = false;
            Stacklog.Visibility = Visibility.Visible;
            LogBox.Text = string.Empty;
            try
            {
                await Scripts.Pro.AppRemovalPro.RemoveUnnecessaryApps((line, _) =>
                {
                    UiDispatcher.BeginInvoke(() =>
                    {
                        // Progress lines may arrive off the UI thread, so each append is
                        // marshalled through the dispatcher.
                        LogBox.Text += line + Environment.NewLine;
                    });
                }, 0);
            }
            catch (Exception ex)
            {
                LogBox.Text += ex.Message + Environment.NewLine;
            }
            RemoveAppsBTN.IsEnabled = true;
        }

        async void CreateRestorePointBTN_Click(object sender, RoutedEventArgs e)
        {
            // Creating the restore point runs on a worker thread so the progress bar stays
            // responsive.
            RestoreProgressBar.Visibility = Visibility.Visible;
            var result = await Task.Run(() => RestorePointManager.CreateRestorePointDetailed());
            RestoreProgressBar.Visibility = Visibility.Collapsed;

            string msg;
            switch (result)
            {
                case RestorePointManager.RestorePointResult.Created:
                    msg = AppCurrent?.language == "pl-PL"
                        ? "Punkt przywracania utworzony."
                        : "Restore point created.";
                    break;
                case RestorePointManager.RestorePointResult.ProtectionDisabled:
                    msg = AppCurrent?.language == "pl-PL"
                        ? "Ochrona systemu jest wyłączona. Włącz ją w ustawieniach przywracania."
                        : "System Protection is off. Enable it in restore settings.";
                    break;
                // Every result other than Created or ProtectionDisabled is reported as a generic
                // failure.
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
