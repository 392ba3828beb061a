using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Scripts.SystemOpt;
using lanneren.Services;

namespace lanneren.Views
{
    public sealed partial class OptimizeSystem
    {
        /// <summary>
        /// The optimize-all choices, read back from the store the page writes (SystemOptiVault,
        /// PersistDesiredFromUi). Before the page has saved an intent, the hardware advice stands in,
        /// so a first "optimize all" applies what the advice recommends rather than turning steps off.
        /// </summary>
        private static class Settings
        {
            internal sealed class Choices
            {
                public List<OptimizeAllProfile> Profiles { get; } = new();
                public string ActiveProfileId { get; init; } = "";
            }

            internal static Choices Read()
            {
                var desired = SystemOptiVault.IsInitialized && SystemOptiVault.HasIntent
                    ? SystemOptiVault.GetDesired()
                    : FromAdvice(LanneRenService.GetCachedSystemOptimizeAdvice() ?? SystemOptimizeHardwareAdvisor.Analyze());
                // Menu delay and Start recommendations have no saved choice: they keep their live state.
                var profile = new OptimizeAllProfile(desired, MenuShowDelayOptimization.Check() == "enabled", StartRecommendationsOptimization.Check())
                {
                    Id = "current",
                };
                var s = new Choices { ActiveProfileId = profile.Id };
                s.Profiles.Add(profile);
                return s;
            }

            private static SystemOptiVault.SystemOptiDesired FromAdvice(SystemOptimizeAdvice a) => new()
            {
                Privacy = a.Privacy, Telemetry = a.Telemetry, UserInterface = a.UserInterface, WindowsUpdate = a.WindowsUpdate,
                LowerRam = a.LowerRamUsage, BlockAutoDrivers = a.BlockAutoDrivers, FastStartup = a.FastStartupEnabled,
                GameMode = a.GameMode, GameDvrOff = a.OptimizeGameDvr, RecallOff = a.RecallOff, WidgetsOff = a.WidgetsOff,
                CopilotButtonOff = a.CopilotButtonOff, SearchHighlightsOff = a.SearchHighlightsOff, DeliveryOptOff = a.DeliveryOptOff,
                RemoveTransferLimit = a.RemoveTransferLimit, MouseOptimize = a.MouseOptimize, KeyboardOptimize = a.KeyboardOptimize,
                ExplorerOptimize = a.ExplorerOptimize, Hags = a.Hags, UsbSelectiveSuspend = a.UsbSelectiveSuspend, VbsDisable = a.VbsDisable,
                ExplorerExtrasSaved = true, ExplorerCompact = a.ExplorerCompact, ExplorerFullPath = a.ExplorerFullPath,
                ExplorerQuickAccess = a.ExplorerQuickAccess, ExplorerAltTab = a.ExplorerAltTab,
                TelemetryExtrasSaved = true, TelemetryPolicy = a.TelemetryPolicy, TelemetryHosts = a.TelemetryHosts, TelemetryTasks = a.TelemetryTasks,
            };
        }

        /// <summary>One set of optimize-all choices, in the page's switch names.</summary>
        internal sealed class OptimizeAllProfile
        {
            internal OptimizeAllProfile(SystemOptiVault.SystemOptiDesired desired, bool menuDelay, bool startRec)
            {
                Desired = desired ?? new SystemOptiVault.SystemOptiDesired();
                OptimizeMenuDelayBool = menuDelay;
                OptimizeStartRecBool = startRec;
            }

            public string Id { get; init; } = "";
            public SystemOptiVault.SystemOptiDesired Desired { get; }
            public bool OptimizeMenuDelayBool { get; }
            public bool OptimizeStartRecBool { get; }
            public bool OptimizePrivacySettingsBool => Desired.Privacy;
            public bool OptimizeTelemetryBool => Desired.Telemetry;
            public bool OptimizeUserInterfaceBool => Desired.UserInterface;
            public bool OptimizeWindowsUpdateBool => Desired.WindowsUpdate;
            public bool OptimizeLowerRamUsageBool => Desired.LowerRam;
            public bool OptimizeAutomaticDriversFinderBool => Desired.BlockAutoDrivers;
            public bool OptimizeFastStartupBool => Desired.FastStartup;
            public bool OptimizeOptimizeGameModeBool => Desired.GameMode;
            public bool OptimizeOptimizeGameDVRBool => Desired.GameDvrOff;
            public bool OptimizeRecallBool => Desired.RecallOff;
            public bool OptimizeWidgetsBool => Desired.WidgetsOff;
            public bool OptimizeCopilotButtonBool => Desired.CopilotButtonOff;
            public bool OptimizeSearchHighlightsBool => Desired.SearchHighlightsOff;
            public bool OptimizeDeliveryOptBool => Desired.DeliveryOptOff;
            public bool OptimizeTransferInternetBool => Desired.RemoveTransferLimit;
            public bool OptimizeMouseBool => Desired.MouseOptimize;
            public bool OptimizeKeyboardBool => Desired.KeyboardOptimize;
            public bool OptimizeExplorerBool => Desired.ExplorerOptimize;
            public bool OptimizeHagsBool => Desired.Hags;
            public bool OptimizeUsbSuspendBool => Desired.UsbSelectiveSuspend;
            public bool OptimizeVbsBool => Desired.VbsDisable;
        }

        /// <summary>Shows the profile's saved mouse curve/speed/precision in the mouse sub-options (no registry write).</summary>
        private void ApplyMouseExtrasFromSettings(OptimizeAllProfile p)
        {
            var d = p.Desired;
            if (!d.MouseExtrasSaved || !Enum.TryParse(d.MouseCurve, out MouseCurveProfile curve)) return;
            _syncingToggles = true;
            try { BindMouseExtras(new MouseOptimizeState { Profile = curve, Sensitivity = d.MouseSpeed, PrecisionOn = d.MousePrecision }); }
            finally { _syncingToggles = false; }
        }

        /// <summary>Shows the profile's saved Explorer sub-options.</summary>
        private void ApplyExplorerExtrasFromSettings(OptimizeAllProfile p)
        {
            var d = p.Desired;
            if (!d.ExplorerExtrasSaved) return;
            BindExplorerExtras(new ExplorerOptimizeOptions
            {
                CompactView = d.ExplorerCompact, FullPath = d.ExplorerFullPath,
                HideQuickAccessRecent = d.ExplorerQuickAccess, AltTabWindowsOnly = d.ExplorerAltTab,
            });
        }

        /// <summary>Shows the profile's saved telemetry sub-options.</summary>
        private void ApplyTelemetryExtrasFromSettings(OptimizeAllProfile p)
        {
            var d = p.Desired;
            if (!d.TelemetryExtrasSaved) return;
            if (TelemetryPolicyCheck != null) TelemetryPolicyCheck.IsChecked = d.TelemetryPolicy;
            if (TelemetryHostsCheck != null) TelemetryHostsCheck.IsChecked = d.TelemetryHosts;
            if (TelemetryTasksCheck != null) TelemetryTasksCheck.IsChecked = d.TelemetryTasks;
        }

        /// <summary>
        /// The gaming step's GPU half: the "games on the dedicated GPU" choice only means something on a
        /// hybrid (integrated + discrete) machine, and Windows takes that preference per game exe, which
        /// the Pro session writes for the running game (optimizePRO: PreferHighPerformance on its exe).
        /// Optimize-all has no game exe, so here the choice is only checked and logged.
        /// </summary>
        private static void OptimizeGamingRespectDgpu()
        {
            bool dgpu = (Microsoft.UI.Xaml.Application.Current as App)?.GamesOnDgpu ?? true;
            CrashProbe.Line("SYSOPT games on dGPU=" + dgpu + " hybrid=" + DisplayGpuTweaks.IsHybridGpu());
        }

        /// <summary>The display section's step: the windowed-games optimization (Windows 11 only).</summary>
        private static void OptimizeDispPrivacySettings(bool on)
        {
            if (!DisplayGpuTweaks.WindowedOptSupported()) return;
            try { DisplayGpuTweaks.SetWindowedOpt(on); }
            catch (Exception ex) { CrashProbe.Fail("SYSOPT windowed", ex); }
        }

        /// <summary>Number of fixed local disks (drive letters on fixed drives).</summary>
        private static class DiskCount
        {
            internal static int Count()
            {
                try { return DriveInfo.GetDrives().Count(d => d.DriveType == DriveType.Fixed && d.IsReady); }
                catch (Exception) { return 0; }
            }
        }

        /// <summary>
        /// Whether the disk-optimize toggles are offered: with no readable fixed disk there is nothing
        /// for them to act on. The choice is kept for the pages that show such toggles.
        /// </summary>
        internal static class OptimizeDiskToggleController
        {
            internal static bool DiskOptimizeTogglesHidden { get; private set; }

            internal static bool ShouldHideForSystemDiskCount(int count) => count < 1;

            internal static void ApplyVisibility(bool HideDiskOptimizeToggles) => DiskOptimizeTogglesHidden = HideDiskOptimizeToggles;
        }

        /// <summary>The display cards' adapter inventory.</summary>
        private static class HardwareConfigOperator
        {
            /// <summary>Reads the adapter inventory off the UI thread once, so the display cards and steps find it read.</summary>
            internal static Task BuildDisplayGpuCardsAsync() => Task.Run(() => { _ = DisplayGpuTweaks.IsHybridGpu(); });
        }
    }
}
