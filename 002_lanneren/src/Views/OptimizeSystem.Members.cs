using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Controls;
using lanneren.Engine.Management;
using lanneren.Scripts.SystemOpt;
using lanneren.Services;

namespace lanneren.Views
{
    // Members the Optimize System parts call under names the page holds under others, and the
    // steps that exist only as their callers' names.
    public sealed partial class OptimizeSystem
    {
        private void SetRecommendation(TextBlock tb, bool recommendOn, string reason) => SetRecText(tb, recommendOn, reason);

        private Task UpdateAllDataFromSystem() => optimizeSystemDataFormatData();

        private void ApplyMouseStateToUi(MouseOptimizeState state) => BindMouseExtras(state);

        private void ApplyExplorerStateToUi(ExplorerOptimizeOptions options) => BindExplorerExtras(options);

        /// <summary>Sets a switch from the system state without running its handler's work.</summary>
        private void SetToggleState(ToggleSwitch toggle, bool on)
        {
            if (toggle == null || toggle.IsOn == on) return;
            _syncingToggles = true;
            try { toggle.IsOn = on; }
            finally { _syncingToggles = false; }
        }

        /// <summary>Shows the cached hardware advice again (e.g. after a failure text replaced a line).</summary>
        private void ApplyRecommendedAdvice()
        {
            var advice = _cachedHardwareAdvice ?? LanneRenService.GetCachedSystemOptimizeAdvice();
            if (advice != null) ApplyHardwareRecommendationsUi(advice);
        }

        /// <summary>Analyses the hardware again (bounded by HardwareAdviceTimeoutMs) and shows its advice.</summary>
        private async Task RefreshHardwareRecommendationsAsync()
        {
            var advice = await ResolveSystemOptimizeAdviceAsync(HardwareAdviceTimeoutMs).ConfigureAwait(true);
            _cachedHardwareAdvice = advice;
            LanneRenService.RememberSystemOptimizeAdvice(advice);
            ApplyHardwareRecommendationsUi(advice);
        }

        /// <summary>On: telemetry with the parts chosen in its sub-checks; off: the plain off path.</summary>
        private static void OptimizeTelemetry(bool on, SystemOptiVault.SystemOptiDesired desired)
        {
            if (!on) { SystemOptiHealService.ApplyTelemetry(false); return; }
            desired ??= new SystemOptiVault.SystemOptiDesired();
            desired.Telemetry = true;
            SystemOptiHealService.ApplyTelemetryDesired(desired);
        }

        // Both steps answer false when Windows kept the old value; the page shows that text.
        private static void OptimizeMenuDelayWork(bool on)
        {
            if (!MenuShowDelayOptimization.TrySet(on)) throw new InvalidOperationException(MenuDelayFailText());
        }

        private static void OptimizeStartRecWork(bool on)
        {
            if (!StartRecommendationsOptimization.TrySet(on)) throw new InvalidOperationException(MenuDelayFailText());
        }

        private static void OptimizeTransferPrivacySettings(bool on) => OptimizeTransferWork(on);

        private static void OptimizeUsbSuspendWork(bool on) => OptimizeUsbWork(on);
        // The Explorer options read back after the step was switched on (OptimizeExplorer_Click).
        private ExplorerOptimizeOptions _cachedExplorerOptions;

        /// <summary>
        /// Reads every optimizePRO step's state off the UI thread ("check" only changes nothing),
        /// then sets the page's switches and their flags from it without running their work.
        /// </summary>
        private async Task LoadOptimizeSystemTogglesAsync()
        {
            var state = await Task.Run(() =>
            {
                var opt = new lanneren.Engine.optimizePRO();
                static bool On(string answer) => answer == "enabled";
                return new[]
                {
                    On(opt.FixPrivacySettings("check", 1)), On(opt.BlockTelemetryHosts("check", 1)), On(opt.UserInterface("check", 1)),
                    On(opt.WindowsUpdateOpti("check")), On(opt.Regedit_LowerRamUsage("check")), On(opt.Regedit_AutomaticDrivers("check")),
                    On(opt.RedEdit_FastStartup("check")), On(opt.RedEdit_GameMode("check")), On(opt.RedEdit_GameDVR("check")),
                    On(opt.RedEdit_TransferLimit("check")), On(opt.MouseOptimize("check")), On(opt.KeyboardOptimize("check")),
                    On(opt.ExplorerOptimize("check")), On(opt.HagsOptimize("check")), On(opt.UsbSelectiveSuspend("check")),
                    On(opt.VbsMemoryIntegrity("check")),
                };
            }).ConfigureAwait(true);

            SetToggleState(FixPrivacySettings, OptimizePrivacySettingsBool = state[0]);
            SetToggleState(BlockTelemetryandSomeAdds, OptimizeBlockTelemetryandSomeAddsBool = state[1]);
            SetToggleState(UserInterface, OptimizeUserInterfaceBool = state[2]);
            SetToggleState(WindowsUpdate, OptimizeWindowsUpdateBool = state[3]);
            SetToggleState(LowerRamUsage, OptimizeLowerRamUsageBool = state[4]);
            SetToggleState(AutomaticDriversFinder, OptimizeAutomaticDriversFinderBool = state[5]);
            SetToggleState(FastStartup, OptimizeFastStartupBool = state[6]);
            SetToggleState(OptimizeGameMode, OptimizeOptimizeGameModeBool = state[7]);
            SetToggleState(OptimizeGameDVR, OptimizeOptimizeGameDVRBool = state[8]);
            SetToggleState(OptimizeTransferInternet, OptimizeOptimizeTransferInternetBool = state[9]);
            SetToggleState(OptimizeMouse, OptimizeMouseBool = state[10]);
            SetToggleState(OptimizeKeyboard, OptimizeKeyboardBool = state[11]);
            SetToggleState(OptimizeExplorer, OptimizeExplorerBool = state[12]);
            SetToggleState(OptimizeHags, OptimizeHagsBool = state[13]);
            SetToggleState(OptimizeUsbSuspend, OptimizeUsbSuspendBool = state[14]);
            SetToggleState(OptimizeVbs, OptimizeVbsBool = state[15]);
        }
    }
}
