using lanneren.Services;

namespace lanneren.Engine
{
    // The live switches of the Optimize System page and its one-click run: "check" reads,
    // "enable" applies, "disable" gives Windows its default back; the answer is the state after
    // the call ("enabled"/"disabled"). The int part of the first three is the old group number;
    // the step is the same. The steps themselves are Services.SystemOptiSteps.
    public partial class optimizePRO
    {
        public string BlockTelemetryHosts(string todo, int part) => SystemOptiSteps.BlockTelemetryHosts(todo);
        public string FixPrivacySettings(string todo, int part) => SystemOptiSteps.FixPrivacySettings(todo);
        public string UserInterface(string todo, int part) => SystemOptiSteps.UserInterface(todo);
        public string WindowsUpdateOpti(string todo) => SystemOptiSteps.WindowsUpdateOpti(todo);
        public string Regedit_LowerRamUsage(string todo) => SystemOptiSteps.Regedit_LowerRamUsage(todo);
        public string Regedit_AutomaticDrivers(string todo) => SystemOptiSteps.Regedit_AutomaticDrivers(todo);
        public string RedEdit_FastStartup(string todo) => SystemOptiSteps.RedEdit_FastStartup(todo);
        public string RedEdit_GameMode(string todo) => SystemOptiSteps.RedEdit_GameMode(todo);
        public string RedEdit_GameDVR(string todo) => SystemOptiSteps.RedEdit_GameDVR(todo);
        public string RedEdit_TransferLimit(string todo) => SystemOptiSteps.RedEdit_TransferLimit(todo);
        public string MouseOptimize(string todo) => SystemOptiSteps.MouseOptimize(todo);
        public string KeyboardOptimize(string todo) => SystemOptiSteps.KeyboardOptimize(todo);
        public string ExplorerOptimize(string todo) => SystemOptiSteps.ExplorerOptimize(todo);
        public string HagsOptimize(string todo) => SystemOptiSteps.HagsOptimize(todo);
        public string UsbSelectiveSuspend(string todo) => SystemOptiSteps.UsbSelectiveSuspend(todo);
        public string VbsMemoryIntegrity(string todo) => SystemOptiSteps.VbsMemoryIntegrity(todo);
    }
}
