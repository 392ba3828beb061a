/*
 * Handles the PRO optimize screen's switches and buttons: the main optimize switch, a test run
 * that opens a test window, three hardware-dependent switches (high-precision timer, MMCSS, RAM
 * cleaner) and CPU core affinity presets. The handlers share two guards. _syncingProToggles is set
 * while code flips a switch itself, so the event that follows is ignored. _proRunBusy is set
 * around each OptimizeRunner.OptimizePro_Run call while the loading overlay is refreshed. The
 * hardware switches consult HwOptionAdvisor, may ask for confirmation before turning on, persist
 * the final value and then call NotifyHwMismatchChanged.
 */
using CommunityToolkit.WinUI.Controls;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using lanneren.Core;
using lanneren.Services;
using lanneren.Engine;
using lanneren.Engine.Windows;

namespace lanneren.Views
{
    /// <summary>
    /// PRO optimize screen — dedicated layout for pro_apps / pro_system tiers.
    /// </summary>
    public sealed partial class OptimizeProV : UserControl
    {
        private async void BtnOptimizePro_New_Toggled(object sender, RoutedEventArgs e)
        {
            // Events raised by code setting IsOn under _syncingProToggles are ignored here, which
            // keeps this handler from re-entering itself.
            if (_syncingProToggles)
                return;
            // A click during a running pass starts no second run; the switch is pulled back to the
            // app's current state instead.
            if (IsProRunBusy)
            {
                SyncOptimizeToggleFromApp();
                return;
            }

            // The switch state is read before any await, so the requested value is fixed for this
            // run.
            bool optimizeOn = BtnOptimizePro_New.IsOn;
            _proRunBusy = true;
            ApplyLoadingOverlay(true);
            ApplySessionProgress();
            try
            {
                await OptimizeRunner.OptimizePro_Run(true, optimizeOn);
                // The value sent is AppCurrent.optimizePro as it stands after the run, not
                // optimizeOn.
                AppCurrent?._mobileServer?.SendOptionChangeONOFF("OptimizePro", AppCurrent.optimizePro);
            }
            finally
            {
                // The finally block clears the busy flag even if the run throws, then re-syncs the
                // switch to the app's actual state.
                _proRunBusy = false;

                ApplyLoadingOverlay(true);
                ApplySessionProgress();
                SyncOptimizeToggleFromApp();
            }
        }

        /// <summary>
        /// The async void method is started without awaiting, so its exceptions are not observed by
        /// this click handler.
        /// </summary>
        private void Btn_test_optimize_pro_Click(object sender, RoutedEventArgs e) => RunTestOptimizeProAsync();

        /// <summary>Run All on OptimizePro: engine test window + real apply sequence.</summary>
        private async void RunTestOptimizeProAsync()
        {
            // Returns while an optimize pass is running, before the button is disabled.
            if (IsProRunBusy)
                return;

            Btn_test_optimize_pro.IsEnabled = false;

            // The original switch state decides whether optimization is turned on for the test and
            // turned off again afterwards.
            var wasOn = BtnOptimizePro_New.IsOn;

            try
            {
                if (!wasOn)
                {
                    // Setting IsOn under the guard keeps BtnOptimizePro_New_Toggled from starting
                    // its own run; the run is awaited directly here.
                    _syncingProToggles = true;
                    try { BtnOptimizePro_New.IsOn = true; }
                    finally { _syncingProToggles = false; }
                    _proRunBusy = true;
                    ApplyLoadingOverlay(true);
                    try
                    {
                        await OptimizeRunner.OptimizePro_Run(true, true);
                    }
                    finally
                    {
                        _proRunBusy = false;
                        ApplyLoadingOverlay(true);
                        SyncOptimizeToggleFromApp();
                    }

                    // If enabling did not take effect, no test window opens; the outer finally
                    // still re-enables the button.
                    if (AppCurrent?.optimizePro != true)
                        return;
                }

                await Task.Delay(300);

                var testWin = new TestWindow();
                // The task completes from the window's Closed event, so awaiting it suspends the
                // method until the user closes the window; TrySetResult tolerates a repeated
                // Closed event.
                var closed = new TaskCompletionSource<bool>();
                testWin.Closed += (_, __) => closed.TrySetResult(true);
                testWin.ShowForTest();
                _isTestRunning = true;

                try
                {
                    try
                    {
                        await closed.Task;
                    }
                    catch (Exception ex)
                    {
                        testWin.UpdateProgress(0, $"Error: {ex.Message}", "");
                    }
                }
                finally
                {
                    // Optimization is switched back off only when this test turned it on, which
                    // restores the state the user had before.
                    if (!wasOn)
                    {
                        _syncingProToggles = true;
                        try { BtnOptimizePro_New.IsOn = false; }
                        finally { _syncingProToggles = false; }
                        _proRunBusy = true;
                        ApplyLoadingOverlay(true);
                        try
                        {
                            await OptimizeRunner.OptimizePro_Run(true, false);
                        }
                        finally
                        {
                            _proRunBusy = false;
                            ApplyLoadingOverlay(true);
                            SyncOptimizeToggleFromApp();
                        }
                    }

                    await Task.Delay(300);
                }
            }
            finally
            {
                // Re-enabled on every exit path, including the early return when enabling failed.
                Btn_test_optimize_pro.IsEnabled = true;
            }
        }

        /// <summary>
        /// Only direct ToggleButton children are yielded; any other child element is skipped.
        /// </summary>
        private static IEnumerable<ToggleButton> EnumerateCpuCoreToggles(Panel panel)
        {
            foreach (var child in panel.Children)
            {
                if (child is ToggleButton tb)
                    yield return tb;
            }
        }

        private static void SetSelectedCores(WrapPanel? panel, IEnumerable<int> allowed)
        {
            if (panel == null) return;
            var set = allowed.ToHashSet();
            foreach (var tb in EnumerateCpuCoreToggles(panel))
            {
                // Each toggle's Tag holds a logical processor index; a toggle with a missing or
                // non-numeric Tag is left untouched.
                if (!int.TryParse(tb.Tag?.ToString(), out int lp)) continue;
                bool on = set.Contains(lp);
                // Only changed states are written, so unchanged toggles raise no check events.
                if (tb.IsChecked != on) tb.IsChecked = on;
            }
        }

        private async void ApplyKernelToggleAsync()
        {
            // _proSettingsReady being false means saved settings are still being applied, so
            // programmatic changes are not persisted.
            if (_syncingProToggles || !_proSettingsReady)
                return;
            bool on = KernelTimer_High_Freq.IsOn;
            var advice = HwOptionAdvisor.Evaluate();
            // Only turning on asks for confirmation; declining stores and persists off, while
            // turning off applies directly.
            if (on && !await ConfirmHwEnableAsync(KernelTimer_High_Freq, advice.Kernel,
                    "kernel_timer_high_freq", "High-precision timer", advice.KernelOffReason))
                on = false;
            _kernelTimerHighFreqOnOff = on;
            PersistProBool("KernelTimer_High_Freq", _kernelTimerHighFreqOnOff);
            try
            {
                // High precision is enabled only when the switch is on and either aggressive pro
                // mode or pending pro session work exists; failures are swallowed so the persisted
                // value stands.
                if (_kernelTimerHighFreqOnOff &&
                    (AppCurrent?.optimizeagressivepro == true || AppCurrent?.optimizeProApp?.HasProSessionWork() == true))
                    AppCurrent?._timerService.EnableHighPrecision();
                else
                    AppCurrent?._timerService.DisableHighPrecision();
            }
            catch { }
            NotifyHwMismatchChanged();
        }

        private async void ApplyMmcssGamesToggleAsync()
        {
            if (_syncingProToggles || !_proSettingsReady)
                return;
            bool on = MmcssGames_pro_new.IsOn;
            var advice = HwOptionAdvisor.Evaluate();
            if (on && !await ConfirmHwEnableAsync(MmcssGames_pro_new, advice.Mmcss,
                    "pro_mmcss_games", "MMCSS", advice.MmcssOffReason))
                on = false;
            _mmcssGamesProOnOff = on;
            // The MMCSS options sub-panel is visible only while the switch is on.
            SetOptionSubPanelVisible(MmcssGames_OptionsPanel, _mmcssGamesProOnOff, true);
            PersistProBool("MmcssGames_pro", _mmcssGamesProOnOff);
            NotifyHwMismatchChanged();
        }

        /// <summary>Offers the core-affinity presets and applies the chosen one to the Background and Game panels.</summary>
        private async void CpuAffinityPreset_Click(object sender, RoutedEventArgs e)
        {
            // Without a pro license the click does nothing.
            if (!_isProLicense)
                return;
            try
            {
                EnsureCpuCoreButtons();
                int logicalCores = Environment.ProcessorCount;
                var allCores = Enumerable.Range(0, logicalCores).ToList();
                // Core-0 thread indexes outside 0 to ProcessorCount-1 are dropped.
                var core0Threads = ProSeekRunner.Core0Threads()
                    .Where(t => t >= 0 && t < logicalCores)
                    .ToList();
                // Example: 16 logical processors with core-0 threads {0,1} and CPU sets supported
                // allows "improved", giving Background 0 and 1 and Game 0 to 15.
                bool canImprove = ProCpuSets.Supported && logicalCores >= 8 && core0Threads.Count >= 1;
                var choice = await AffinityVariantDialogAsync(logicalCores, core0Threads, canImprove);
                if (choice == null)
                    return;
                if (choice == "improved")
                {
                    SetSelectedCores(BackgroundCpuPanel, core0Threads);
                    SetSelectedCores(GameCpuPanel, allCores);
                }
                else
                {
                    SetSelectedCores(BackgroundCpuPanel, allCores);
                    // Example: with 8 logical processors, Background gets 0 to 7 and Game gets 1
                    // to 7; Math.Max keeps the range count from going negative.
                    SetSelectedCores(GameCpuPanel, Enumerable.Range(1, Math.Max(0, logicalCores - 1)).ToList());
                }
                // Stopping then starting the timer restarts its interval, so rapid preset changes
                // are saved once.
                _cpuSaveDebounceTimer?.Stop();
                _cpuSaveDebounceTimer?.Start();
            }
            catch (Exception)
            {
            }
        }

        private async void ApplyRamUssageBackgroundToggleAsync()
        {
            if (_syncingProToggles || !_proSettingsReady)
                return;
            bool on = Ram_ussage_background_new.IsOn;
            var advice = HwOptionAdvisor.Evaluate();
            if (on && !await ConfirmHwEnableAsync(Ram_ussage_background_new, advice.RamClean,
                    "ram_background_pro", "RAM cleaner", advice.RamCleanOffReason))
                on = false;
            // If the user declines confirmation, off is stored, the skip-list panel stays hidden
            // and off is persisted.
            _ramUsageBackground = on;
            SetOptionSubPanelVisible(RamCleanSkipList_Panel, _ramUsageBackground, true);
            SyncRamCatalogLinkVisibility();
            PersistProBool("ram_ussage_background", _ramUsageBackground);
            NotifyHwMismatchChanged();
        }
    }
}
