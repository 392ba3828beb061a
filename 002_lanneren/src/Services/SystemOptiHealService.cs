using System;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Engine.Management;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services
{
    /// <summary>
    /// The system-optimization steps of the Optimize System page and of settings profiles, one
    /// Apply per switch (on = the step, off = Windows' default), and the heal at start: when the
    /// user asked for the saved state to be kept (SystemOptiVault intent, AutoHeal on, no manual
    /// restore running), every saved step that Windows has reverted is applied again.
    /// A step Windows cannot take here throws with the reason the page shows (SystemOptiApplyGuard).
    /// </summary>
    public static class SystemOptiHealService
    {
        private static string Todo(bool on) => on ? "enable" : "disable";

        private static void Guard(bool on, Func<string> blockReason)
        {
            var reason = on ? blockReason() : null;
            if (reason != null) throw new InvalidOperationException(reason);
        }

        public static void ApplyPrivacy(bool on) => SystemOptiSteps.FixPrivacySettings(Todo(on));

        public static void ApplyTelemetry(bool on) => SystemOptiSteps.BlockTelemetryHosts(Todo(on));

        /// <summary>Telemetry with its saved parts: policy, HOSTS block and scheduled tasks, each as chosen.</summary>
        public static void ApplyTelemetryDesired(SystemOptiVault.SystemOptiDesired desired)
        {
            if (desired == null || !desired.Telemetry) { ApplyTelemetry(false); return; }
            if (!desired.TelemetryExtrasSaved) { ApplyTelemetry(true); return; }
            const string dataCollection = @"SOFTWARE\Policies\Microsoft\Windows\DataCollection";
            if (desired.TelemetryPolicy) SysOptReg.WriteDword(Registry.LocalMachine, dataCollection, "AllowTelemetry", 0);
            else SysOptReg.DeleteValue(Registry.LocalMachine, dataCollection, "AllowTelemetry");
            if (desired.TelemetryHosts) TelemetryHostsBlocker.BlockAll();
            else TelemetryHostsBlocker.UnblockAll();
            if (desired.TelemetryTasks) Privacy.PrivacySchedulerAndTelemetryTasks.DisableTaskGroupOne();
        }

        public static void ApplyUserInterface(bool on) => SystemOptiSteps.UserInterface(Todo(on));

        public static void ApplyWindowsUpdate(bool on) => SystemOptiSteps.WindowsUpdateOpti(Todo(on));

        public static void ApplyLowerRam(bool on) => SystemOptiSteps.Regedit_LowerRamUsage(Todo(on));

        public static void ApplyDrivers(bool on) => SystemOptiSteps.Regedit_AutomaticDrivers(Todo(on));

        public static void ApplyFastStartup(bool on) => SystemOptiSteps.RedEdit_FastStartup(Todo(on));

        public static void ApplyGameMode(bool on) => SystemOptiSteps.RedEdit_GameMode(Todo(on));

        public static void ApplyGameDvr(bool on) => SystemOptiSteps.RedEdit_GameDVR(Todo(on));

        public static void ApplyTransfer(bool on) => SystemOptiSteps.RedEdit_TransferLimit(Todo(on));

        public static void ApplyRecall(bool on)
        {
            Guard(on, SystemOptiApplyGuard.RecallBlockReason);
            if (on) RecallSnapshotsOptimization.Apply(); else RecallSnapshotsOptimization.RestoreWindows();
        }

        public static void ApplyWidgets(bool on)
        {
            if (on) WidgetsNewsOptimization.Apply(); else WidgetsNewsOptimization.RestoreWindows();
        }

        public static void ApplyCopilotButton(bool on)
        {
            Guard(on, SystemOptiApplyGuard.CopilotButtonBlockReason);
            if (on) CopilotTaskbarOptimization.Apply(); else CopilotTaskbarOptimization.RestoreWindows();
        }

        public static void ApplySearchHighlights(bool on)
        {
            if (on) SearchHighlightsOptimization.Apply(); else SearchHighlightsOptimization.RestoreWindows();
        }

        public static void ApplyDeliveryOpt(bool on)
        {
            if (on) DeliveryOptimizationP2P.Apply(); else DeliveryOptimizationP2P.RestoreWindows();
        }

        public static void ApplyMouse(bool on) => SystemOptiSteps.MouseOptimize(Todo(on));

        public static void ApplyKeyboard(bool on) => SystemOptiSteps.KeyboardOptimize(Todo(on));

        public static void ApplyExplorer(bool on) => SystemOptiSteps.ExplorerOptimize(Todo(on));

        public static void ApplyUsb(bool on) => SystemOptiSteps.UsbSelectiveSuspend(Todo(on));

        public static void ApplyHags(bool on)
        {
            Guard(on, SystemOptiApplyGuard.HagsBlockReason);
            SystemOptiSteps.HagsOptimize(Todo(on));
        }

        public static void ApplyVbs(bool on)
        {
            Guard(on, SystemOptiApplyGuard.VbsBlockReason);
            SystemOptiSteps.VbsMemoryIntegrity(Todo(on));
        }

        /// <summary>"build.UBR" of the running Windows (e.g. "26100.2605"); "" when it cannot be read.</summary>
        public static string ReadWindowsBuildId()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                var build = key?.GetValue("CurrentBuildNumber") as string;
                if (string.IsNullOrWhiteSpace(build)) return "";
                return key.GetValue("UBR") is int ubr ? build + "." + ubr : build;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Start-up heal (runs on a pool thread). Only steps the user saved as on are looked at; a
        /// saved off step is never forced. Returns how many steps were applied again.
        /// </summary>
        public static int TryHealOnStartup()
        {
            try
            {
                if (!SystemOptiVault.IsInitialized || !SystemOptiVault.HasIntent || !SystemOptiVault.AutoHeal
                    || SystemOptiVault.IsWatchdogPaused)
                    return 0;
                var want = SystemOptiVault.GetDesired();
                int healed = 0;
                void Heal(string name, bool wanted, Func<bool> isOn, Action apply)
                {
                    if (!wanted) return;
                    try
                    {
                        if (isOn()) return;
                        apply();
                        healed++;
                        CrashProbe.Line("SYSOPTI-HEAL " + name);
                    }
                    catch (Exception ex)
                    {
                        CrashProbe.Line("SYSOPTI-HEAL " + name + " fail: " + ex.Message);
                    }
                }
                static bool On(string state) => state == "enabled";

                Heal("privacy", want.Privacy, () => On(SystemOptiSteps.FixPrivacySettings("check")), () => ApplyPrivacy(true));
                Heal("telemetry", want.Telemetry, () => On(SystemOptiSteps.BlockTelemetryHosts("check")), () => ApplyTelemetryDesired(want));
                Heal("ui", want.UserInterface, () => On(SystemOptiSteps.UserInterface("check")), () => ApplyUserInterface(true));
                Heal("wu", want.WindowsUpdate, () => On(SystemOptiSteps.WindowsUpdateOpti("check")), () => ApplyWindowsUpdate(true));
                Heal("ram", want.LowerRam, () => On(SystemOptiSteps.Regedit_LowerRamUsage("check")), () => ApplyLowerRam(true));
                Heal("drivers", want.BlockAutoDrivers, () => On(SystemOptiSteps.Regedit_AutomaticDrivers("check")), () => ApplyDrivers(true));
                Heal("faststartup", want.FastStartup, () => On(SystemOptiSteps.RedEdit_FastStartup("check")), () => ApplyFastStartup(true));
                Heal("gamemode", want.GameMode, () => On(SystemOptiSteps.RedEdit_GameMode("check")), () => ApplyGameMode(true));
                Heal("gamedvr", want.GameDvrOff, () => On(SystemOptiSteps.RedEdit_GameDVR("check")), () => ApplyGameDvr(true));
                Heal("recall", want.RecallOff && RecallSnapshotsOptimization.IsPresent(), RecallSnapshotsOptimization.IsApplied, () => ApplyRecall(true));
                Heal("widgets", want.WidgetsOff, WidgetsNewsOptimization.IsApplied, () => ApplyWidgets(true));
                Heal("copilot", want.CopilotButtonOff && CopilotTaskbarOptimization.IsPresent(), CopilotTaskbarOptimization.IsApplied, () => ApplyCopilotButton(true));
                Heal("search", want.SearchHighlightsOff, SearchHighlightsOptimization.IsApplied, () => ApplySearchHighlights(true));
                Heal("delivery", want.DeliveryOptOff, DeliveryOptimizationP2P.IsApplied, () => ApplyDeliveryOpt(true));
                Heal("transfer", want.RemoveTransferLimit, () => On(SystemOptiSteps.RedEdit_TransferLimit("check")), () => ApplyTransfer(true));
                Heal("mouse", want.MouseOptimize, () => On(SystemOptiSteps.MouseOptimize("check")), () =>
                {
                    if (want.MouseExtrasSaved && Enum.TryParse<MouseCurveProfile>(want.MouseCurve, out var mp))
                        MouseOptimization.Apply(mp, want.MouseSpeed > 0 ? want.MouseSpeed : 10, want.MousePrecision);
                    else ApplyMouse(true);
                });
                Heal("keyboard", want.KeyboardOptimize, () => On(SystemOptiSteps.KeyboardOptimize("check")), () => ApplyKeyboard(true));
                Heal("explorer", want.ExplorerOptimize, () => On(SystemOptiSteps.ExplorerOptimize("check")), () =>
                {
                    if (want.ExplorerExtrasSaved)
                        ExplorerOptimization.Apply(new ExplorerOptimizeOptions
                        {
                            CompactView = want.ExplorerCompact, FullPath = want.ExplorerFullPath,
                            HideQuickAccessRecent = want.ExplorerQuickAccess, AltTabWindowsOnly = want.ExplorerAltTab,
                        });
                    else ApplyExplorer(true);
                });
                Heal("usb", want.UsbSelectiveSuspend, () => On(SystemOptiSteps.UsbSelectiveSuspend("check")), () => ApplyUsb(true));
                // HAGS and VBS need a restart and are left to the page, where the user sees that.

                var build = ReadWindowsBuildId();
                if (build != SystemOptiVault.WindowsBuild) SystemOptiVault.SaveDesired(want, true, build);
                return healed;
            }
            catch (Exception ex)
            {
                CrashProbe.Line("SYSOPTI-HEAL fail: " + ex.Message);
                return 0;
            }
        }
    }
}
