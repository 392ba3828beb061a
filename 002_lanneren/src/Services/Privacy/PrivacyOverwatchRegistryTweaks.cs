using Microsoft.Win32;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services.Privacy;

/// <summary>
/// The registry half of the privacy pass (PRO "PrivacyTelemetryApp"): activity history is neither
/// kept, published nor uploaded, and the application telemetry (AIT) of the compatibility layer
/// is off, all as machine policies.
/// </summary>
public static class PrivacyOverwatchRegistryTweaks
{
    private const string System = @"SOFTWARE\Policies\Microsoft\Windows\System";
    private const string AppCompat = @"SOFTWARE\Policies\Microsoft\Windows\AppCompat";

    public static void ApplyGroupOne()
    {
        string before = Snapshot();
        SysOptReg.WriteDword(Registry.LocalMachine, System, "EnableActivityFeed", 0);
        SysOptReg.WriteDword(Registry.LocalMachine, System, "PublishUserActivities", 0);
        SysOptReg.WriteDword(Registry.LocalMachine, System, "UploadUserActivities", 0);
        SysOptReg.WriteDword(Registry.LocalMachine, AppCompat, "AITEnable", 0);
        TweakSnapshot.Record("PrivacyOverwatchRegistryTweaks", before, Snapshot());
    }

    private static string Snapshot() =>
        "feed=" + SysOptReg.ReadDword(Registry.LocalMachine, System, "EnableActivityFeed")
        + ";publish=" + SysOptReg.ReadDword(Registry.LocalMachine, System, "PublishUserActivities")
        + ";upload=" + SysOptReg.ReadDword(Registry.LocalMachine, System, "UploadUserActivities")
        + ";ait=" + SysOptReg.ReadDword(Registry.LocalMachine, AppCompat, "AITEnable");
}
