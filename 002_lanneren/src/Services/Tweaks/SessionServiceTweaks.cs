using Microsoft.Win32;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

/// <summary>
/// PRO "OfflineMediaOn": the media sharing and offline-maps services (Windows Media Player network
/// sharing, Downloaded Maps Manager) stopped through ServiceSwitch's guard.
/// </summary>
public static class OfflineMediaService
{
    private static readonly string[] Names = { "WMPNetworkSvc", "MapsBroker" };
    private static readonly HashSet<string> Stopped = new(StringComparer.OrdinalIgnoreCase);

    public static Task Normal() => ServiceSwitch.StopAsync("OfflineMediaService", Names, Stopped);
}

/// <summary>
/// PRO "offlineservices": the running services that only serve online extras (telemetry, push
/// routing, geolocation, retail demo, Insider) are stopped. Silent writes no summary line.
/// </summary>
public static class OfflineServicesInformation
{
    private static readonly string[] Names = { "DiagTrack", "dmwappushservice", "lfsvc", "RetailDemo", "wisvc" };
    private static readonly HashSet<string> Stopped = new(StringComparer.OrdinalIgnoreCase);

    public static async Task StopRunningServices(bool silent)
    {
        await ServiceSwitch.StopAsync("OfflineServices", Names, Stopped).ConfigureAwait(false);
        if (!silent)
        {
            string stopped;
            lock (Stopped) stopped = string.Join(",", Stopped);
            TweakSnapshot.Record("OfflineServices", "checked=" + Names.Length, "stopped=" + stopped);
        }
    }
}

/// <summary>
/// PRO "XboxOptimize": Game DVR background capture off and the Xbox services stopped.
/// "OptimizerDisabled" calls EnableForTests, which puts capture and the stopped services back.
/// </summary>
public static class XboxOptimizationService
{
    private const string GameConfig = @"System\GameConfigStore";
    private const string Capture = @"Software\Microsoft\Windows\CurrentVersion\GameDVR";

    public static Task Normal()
    {
        SetCapture(0);
        return XboxServiceTweaks.StopSelectedAsync(new[] { "XblAuthManager", "XblGameSave", "XboxGipSvc", "XboxNetApiSvc" });
    }

    public static Task EnableForTests()
    {
        SetCapture(1);
        return XboxServiceTweaks.StartSelectedAsync(Array.Empty<string>());
    }

    private static void SetCapture(int on)
    {
        if (!OperatingSystem.IsWindows()) return;
        string before = "dvr=" + SysOptReg.ReadDword(Registry.CurrentUser, GameConfig, "GameDVR_Enabled")
            + " capture=" + SysOptReg.ReadDword(Registry.CurrentUser, Capture, "AppCaptureEnabled");
        SysOptReg.WriteDword(Registry.CurrentUser, GameConfig, "GameDVR_Enabled", on);
        SysOptReg.WriteDword(Registry.CurrentUser, Capture, "AppCaptureEnabled", on);
        TweakSnapshot.Record("XboxOptimization", before, "dvr=" + on + " capture=" + on);
    }
}

/// <summary>
/// PRO "SecurityListCheckerSelect": Defender stays on, but its scheduled scans are held to idle
/// time and a 20% average CPU share so a scan does not cut into a game.
/// </summary>
public static class SecurityServices
{
    public static void Normal()
    {
        if (!OperatingSystem.IsWindows()) return;
        int code = SysCmd.Run("powershell", "-NoProfile -ExecutionPolicy Bypass -Command \"Set-MpPreference -ScanAvgCPULoadFactor 20 -ScanOnlyIfIdleEnabled $true\"", out _, 60000);
        TweakSnapshot.Record("SecurityServices", "defender scans", "cpu=20% idleOnly exit=" + code);
    }
}
