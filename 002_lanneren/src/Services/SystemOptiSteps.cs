using System;
using Microsoft.Win32;
using lanneren.Scripts.SystemOpt;
using lanneren.Services.Interface;
using lanneren.Services.Privacy;

namespace lanneren.Services
{
    // The system-optimization steps of the Optimize System page: todo "check" only reads, "enable"
    // applies the step, "disable" gives Windows its default back. Every call answers the state
    // after it, "enabled" or "disabled" (the answer form of the Scripts.SystemOpt steps' Check).
    // optimizePRO's live switches and SystemOptiHealService both run them.
    internal static class SystemOptiSteps
    {
        private const string DataCollection = @"SOFTWARE\Policies\Microsoft\Windows\DataCollection";
        private const string PolicySystem = @"SOFTWARE\Policies\Microsoft\Windows\System";
        private const string AppCompat = @"SOFTWARE\Policies\Microsoft\Windows\AppCompat";
        private const string Personalize = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private const string VisualEffects = @"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects";
        private const string WuPolicy = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
        private const string SvcHostControl = @"SYSTEM\CurrentControlSet\Control";
        private const int SvcHostSplitDefault = 0x380000;
        private const string DriverSearching = @"SOFTWARE\Microsoft\Windows\CurrentVersion\DriverSearching";
        private const string SessionPower = @"SYSTEM\CurrentControlSet\Control\Session Manager\Power";
        private const string GameBar = @"Software\Microsoft\GameBar";
        private const string GameConfigStore = @"System\GameConfigStore";
        private const string GameDvrPolicy = @"SOFTWARE\Policies\Microsoft\Windows\GameDVR";
        private const string Psched = @"SOFTWARE\Policies\Microsoft\Windows\Psched";

        internal static string LiveStep(string todo, Func<bool> check, Action enable, Action disable)
        {
            switch ((todo ?? "").Trim().ToLowerInvariant())
            {
                case "enable": enable(); break;
                case "disable": disable(); break;
            }
            return check() ? "enabled" : "disabled";
        }

        private static bool Enabled(string state) => state == "enabled";

        private static bool Is(RegistryKey hive, string path, string name, int value) => SysOptReg.ReadDword(hive, path, name) == value;

        public static string BlockTelemetryHosts(string todo) => LiveStep(todo,
            () => Is(Registry.LocalMachine, DataCollection, "AllowTelemetry", 0) || TelemetryHostsBlocker.IsFullyBlocked(),
            () => { SysOptReg.WriteDword(Registry.LocalMachine, DataCollection, "AllowTelemetry", 0); TelemetryHostsBlocker.BlockAll(); },
            () => { SysOptReg.DeleteValue(Registry.LocalMachine, DataCollection, "AllowTelemetry"); TelemetryHostsBlocker.UnblockAll(); });

        // Off takes back the registry policies; the scheduled tasks stay as the user or Windows left them.
        public static string FixPrivacySettings(string todo) => LiveStep(todo,
            () => Is(Registry.LocalMachine, PolicySystem, "EnableActivityFeed", 0) && Is(Registry.LocalMachine, AppCompat, "AITEnable", 0),
            () => { PrivacySchedulerAndTelemetryTasks.DisableTaskGroupOne(); PrivacyOverwatchRegistryTweaks.ApplyGroupOne(); },
            () =>
            {
                foreach (var name in new[] { "EnableActivityFeed", "PublishUserActivities", "UploadUserActivities" })
                    SysOptReg.DeleteValue(Registry.LocalMachine, PolicySystem, name);
                SysOptReg.DeleteValue(Registry.LocalMachine, AppCompat, "AITEnable");
            });

        public static string UserInterface(string todo) => LiveStep(todo,
            () => Is(Registry.CurrentUser, Personalize, "EnableTransparency", 0) && Is(Registry.CurrentUser, VisualEffects, "VisualFXSetting", 2),
            WindowsInterfaceTweaks.ApplyGroupOne,
            WindowsInterfaceTweaks.RestoreBaseline);

        public static string WindowsUpdateOpti(string todo) => LiveStep(todo,
            () => Is(Registry.LocalMachine, WuPolicy + @"\AU", "NoAutoRebootWithLoggedOnUsers", 1) && Is(Registry.LocalMachine, WuPolicy, "ExcludeWUDriversInQualityUpdate", 1),
            () => WindowsUpdateOptimization.RunTaskGroup("updates"),
            () =>
            {
                SysOptReg.DeleteValue(Registry.LocalMachine, WuPolicy + @"\AU", "NoAutoRebootWithLoggedOnUsers");
                SysOptReg.DeleteValue(Registry.LocalMachine, WuPolicy, "ExcludeWUDriversInQualityUpdate");
            });

        // On: the svchost split threshold follows the installed RAM (RamPerformanceHelper); Windows' own value is 0x380000 KB.
        public static string Regedit_LowerRamUsage(string todo) => LiveStep(todo,
            () => SysOptReg.ReadDword(Registry.LocalMachine, SvcHostControl, "SvcHostSplitThresholdInKB") > SvcHostSplitDefault,
            RamPerformanceHelper.Normal,
            () => SysOptReg.WriteDword(Registry.LocalMachine, SvcHostControl, "SvcHostSplitThresholdInKB", SvcHostSplitDefault));

        public static string Regedit_AutomaticDrivers(string todo) => LiveStep(todo,
            () => Is(Registry.LocalMachine, DriverSearching, "SearchOrderConfig", 0),
            () => SysOptReg.WriteDword(Registry.LocalMachine, DriverSearching, "SearchOrderConfig", 0),
            () => SysOptReg.WriteDword(Registry.LocalMachine, DriverSearching, "SearchOrderConfig", 1));

        public static string RedEdit_FastStartup(string todo) => LiveStep(todo,
            () => Is(Registry.LocalMachine, SessionPower, "HiberbootEnabled", 0),
            () => SysOptReg.WriteDword(Registry.LocalMachine, SessionPower, "HiberbootEnabled", 0),
            () => SysOptReg.WriteDword(Registry.LocalMachine, SessionPower, "HiberbootEnabled", 1));

        public static string RedEdit_GameMode(string todo) => LiveStep(todo,
            () => Is(Registry.CurrentUser, GameBar, "AutoGameModeEnabled", 1),
            () => SysOptReg.WriteDword(Registry.CurrentUser, GameBar, "AutoGameModeEnabled", 1),
            () => SysOptReg.DeleteValue(Registry.CurrentUser, GameBar, "AutoGameModeEnabled"));

        public static string RedEdit_GameDVR(string todo) => LiveStep(todo,
            () => Is(Registry.CurrentUser, GameConfigStore, "GameDVR_Enabled", 0),
            () =>
            {
                SysOptReg.WriteDword(Registry.CurrentUser, GameConfigStore, "GameDVR_Enabled", 0);
                SysOptReg.WriteDword(Registry.LocalMachine, GameDvrPolicy, "AllowGameDVR", 0);
            },
            () =>
            {
                SysOptReg.WriteDword(Registry.CurrentUser, GameConfigStore, "GameDVR_Enabled", 1);
                SysOptReg.DeleteValue(Registry.LocalMachine, GameDvrPolicy, "AllowGameDVR");
            });

        // The QoS reserve of the packet scheduler: 0 % reserved bandwidth while on.
        public static string RedEdit_TransferLimit(string todo) => LiveStep(todo,
            () => Is(Registry.LocalMachine, Psched, "NonBestEffortLimit", 0),
            () => SysOptReg.WriteDword(Registry.LocalMachine, Psched, "NonBestEffortLimit", 0),
            () => SysOptReg.DeleteValue(Registry.LocalMachine, Psched, "NonBestEffortLimit"));

        public static string MouseOptimize(string todo) => LiveStep(todo,
            () => Enabled(MouseOptimization.Check()), () => MouseOptimization.Optimize(true), MouseOptimization.RestoreWindows);

        public static string KeyboardOptimize(string todo) => LiveStep(todo,
            () => Enabled(KeyboardOptimization.Check()), KeyboardOptimization.Apply, KeyboardOptimization.RestoreWindows);

        public static string ExplorerOptimize(string todo) => LiveStep(todo,
            () => Enabled(ExplorerOptimization.Check()), ExplorerOptimization.TurnOn, ExplorerOptimization.RestoreWindows);

        public static string HagsOptimize(string todo) => LiveStep(todo,
            () => Enabled(HagsOptimization.Check()), HagsOptimization.Apply, HagsOptimization.RestoreWindows);

        public static string UsbSelectiveSuspend(string todo) => LiveStep(todo,
            () => Enabled(UsbSelectiveSuspendOptimization.Check()), UsbSelectiveSuspendOptimization.Apply, UsbSelectiveSuspendOptimization.RestoreWindows);

        public static string VbsMemoryIntegrity(string todo) => LiveStep(todo,
            () => Enabled(VbsMemoryIntegrityOptimization.Check()), VbsMemoryIntegrityOptimization.Apply, VbsMemoryIntegrityOptimization.RestoreWindows);
    }
}
