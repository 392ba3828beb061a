using Microsoft.Win32;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Scripts.Pro
{
    /// <summary>
    /// Telemetry block of the Pro mode: the AllowTelemetry policy at 0 and the Connected User
    /// Experiences and Telemetry (DiagTrack) and WAP push (dmwappushservice) services disabled.
    /// Undo removes the policy and gives both services their Windows start types back.
    /// </summary>
    public static class PrivacyTweaksPro
    {
        private const string Policy = @"SOFTWARE\Policies\Microsoft\Windows\DataCollection";
        private const string DiagTrack = @"SYSTEM\CurrentControlSet\Services\DiagTrack";
        private const string WapPush = @"SYSTEM\CurrentControlSet\Services\dmwappushservice";

        public static bool IsActive()
            => SysOptReg.ReadDword(Registry.LocalMachine, Policy, "AllowTelemetry") == 0
               && SysOptReg.ReadDword(Registry.LocalMachine, DiagTrack, "Start") == 4;

        public static void BlockTelemetry()
        {
            string before = Snapshot();
            SysOptReg.WriteDword(Registry.LocalMachine, Policy, "AllowTelemetry", 0);
            SetStart(DiagTrack, 4);
            SetStart(WapPush, 4);
            SysCmd.Run("sc.exe", "stop DiagTrack", out _, 15000);
            TweakSnapshot.Record("TelemetryBlock", before, Snapshot());
        }

        public static void UndoTelemetryBlock()
        {
            string before = Snapshot();
            SysOptReg.DeleteValue(Registry.LocalMachine, Policy, "AllowTelemetry");
            SetStart(DiagTrack, 2);
            SetStart(WapPush, 3);
            TweakSnapshot.Record("TelemetryBlock.restore", before, Snapshot());
        }

        /// <summary>Only services that exist get a start type.</summary>
        private static void SetStart(string serviceKey, int start)
        {
            if (SysOptReg.Dword(Registry.LocalMachine, serviceKey, "Start") is null) return;
            SysOptReg.WriteDword(Registry.LocalMachine, serviceKey, "Start", start);
        }

        private static string Snapshot()
            => "allow=" + SysOptReg.ReadDword(Registry.LocalMachine, Policy, "AllowTelemetry")
               + ";diagtrack=" + SysOptReg.ReadDword(Registry.LocalMachine, DiagTrack, "Start")
               + ";wappush=" + SysOptReg.ReadDword(Registry.LocalMachine, WapPush, "Start");
    }
}
