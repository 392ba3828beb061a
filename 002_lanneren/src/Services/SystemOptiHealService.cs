using System;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Engine;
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

        public static void ApplyPrivacy(bool on) => new optimizePRO().FixPrivacySettings(Todo(on), 1);

        public static void ApplyTelemetry(bool on) => new optimizePRO().BlockTelemetryHosts(Todo(on), 1);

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

        public static void ApplyUserInterface(bool on) => new optimizePRO().UserInterface(Todo(on), 1);

        public static void ApplyWindowsUpdate(bool on) => new optimizePRO().WindowsUpdateOpti(Todo(on));

        public static void ApplyLowerRam(bool on) => new optimizePRO().Regedit_LowerRamUsage(Todo(on));

        public static void ApplyDrivers(bool on) => new optimizePRO().Regedit_AutomaticDrivers(Todo(on));

        public static void ApplyFastStartup(bool on) => new optimizePRO().RedEdit_FastStartup(Todo(on));

        public static void ApplyGameMode(bool on) => new optimizePRO().RedEdit_GameMode(Todo(on));

        public static void ApplyGameDvr(bool on) => new optimizePRO().RedEdit_GameDVR(Todo(on));

        public static void ApplyTransfer(bool on) => new optimizePRO().RedEdit_TransferLimit(Todo(on));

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

        public static void ApplyMouse(bool on) => new optimizePRO().MouseOptimize(Todo(on));

        public static void ApplyKeyboard(bool on) => new optimizePRO().KeyboardOptimize(Todo(on));

        public static void ApplyExplorer(bool on) => new optimizePRO().ExplorerOptimize(Todo(on));

        public static void ApplyUsb(bool on) => new optimizePRO().UsbSelectiveSuspend(Todo(on));

        public static void ApplyHags(bool on)
        {
            Guard(on, SystemOptiApplyGuard.HagsBlockReason);
            new optimizePRO().HagsOptimize(Todo(on));
        }

        public static void ApplyVbs(bool on)
        {
            Guard(on, SystemOptiApplyGuard.VbsBlockReason);
            new optimizePRO().VbsMemoryIntegrity(Todo(on));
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
                var opt = new optimizePRO();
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

                Heal("privacy", want.Privacy, () => On(opt.FixPrivacySettings("check", 1)), () => ApplyPrivacy(true));
                Heal("telemetry", want.Telemetry, () => On(opt.BlockTelemetryHosts("check", 1)), () => ApplyTelemetryDesired(want));
                Heal("ui", want.UserInterface, () => On(opt.UserInterface("check", 1)), () => ApplyUserInterface(true));
                Heal("wu", want.WindowsUpdate, () => On(opt.WindowsUpdateOpti("check")), () => ApplyWindowsUpdate(true));
                Heal("ram", want.LowerRam, () => On(opt.Regedit_LowerRamUsage("check")), () => ApplyLowerRam(true));
                Heal("drivers", want.BlockAutoDrivers, () => On(opt.Regedit_AutomaticDrivers("check")), () => ApplyDrivers(true));
                Heal("faststartup", want.FastStartup, () => On(opt.RedEdit_FastStartup("check")), () => ApplyFastStartup(true));
                Heal("gamemode", want.GameMode, () => On(opt.RedEdit_GameMode("check")), () => ApplyGameMode(true));
                Heal("gamedvr", want.GameDvrOff, () => On(opt.RedEdit_GameDVR("check")), () => ApplyGameDvr(true));
                Heal("recall", want.RecallOff && RecallSnapshotsOptimization.IsPresent(), RecallSnapshotsOptimization.IsApplied, () => ApplyRecall(true));
                Heal("widgets", want.WidgetsOff, WidgetsNewsOptimization.IsApplied, () => ApplyWidgets(true));
                Heal("copilot", want.CopilotButtonOff && CopilotTaskbarOptimization.IsPresent(), CopilotTaskbarOptimization.IsApplied, () => ApplyCopilotButton(true));
                Heal("search", want.SearchHighlightsOff, SearchHighlightsOptimization.IsApplied, () => ApplySearchHighlights(true));
                Heal("delivery", want.DeliveryOptOff, DeliveryOptimizationP2P.IsApplied, () => ApplyDeliveryOpt(true));
                Heal("transfer", want.RemoveTransferLimit, () => On(opt.RedEdit_TransferLimit("check")), () => ApplyTransfer(true));
                Heal("mouse", want.MouseOptimize, () => On(opt.MouseOptimize("check")), () =>
                {
                    if (want.MouseExtrasSaved && Enum.TryParse<MouseCurveProfile>(want.MouseCurve, out var mp))
                        MouseOptimization.Apply(mp, want.MouseSpeed > 0 ? want.MouseSpeed : 10, want.MousePrecision);
                    else ApplyMouse(true);
                });
                Heal("keyboard", want.KeyboardOptimize, () => On(opt.KeyboardOptimize("check")), () => ApplyKeyboard(true));
                Heal("explorer", want.ExplorerOptimize, () => On(opt.ExplorerOptimize("check")), () => ApplyExplorer(true));
                Heal("usb", want.UsbSelectiveSuspend, () => On(opt.UsbSelectiveSuspend("check")), () => ApplyUsb(true));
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
