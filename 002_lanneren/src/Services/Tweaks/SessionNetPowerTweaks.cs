using Microsoft.Win32;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

/// <summary>
/// PRO session DNS: on entry the resolver cache is flushed and failed look-ups are not cached
/// (MaxNegativeCacheTtl 0), so a game's servers are looked up fresh; Restore removes the value
/// and flushes again.
/// </summary>
public static class DNSControlChanger
{
    private const string Key = @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters";

    public static void Activate()
    {
        if (!OperatingSystem.IsWindows()) return;
        string before = "negTtl=" + SysOptReg.ReadDword(Registry.LocalMachine, Key, "MaxNegativeCacheTtl");
        SysOptReg.WriteDword(Registry.LocalMachine, Key, "MaxNegativeCacheTtl", 0);
        SysCmd.Run("ipconfig", "/flushdns", out _, 15000);
        TweakSnapshot.Record("DNSControlChanger", before, "negTtl=0 flushed");
    }

    public static void Restore()
    {
        if (!OperatingSystem.IsWindows()) return;
        SysOptReg.DeleteValue(Registry.LocalMachine, Key, "MaxNegativeCacheTtl");
        SysCmd.Run("ipconfig", "/flushdns", out _, 15000);
        TweakSnapshot.Record("DNSControlChanger.restore", "negTtl=0", "negTtl=default flushed");
    }
}

/// <summary>PRO session power: the built-in High performance plan (SCHEME_MIN) is made active.</summary>
public static class PowerPlanManager
{
    public static void ActivateHighPerformance()
    {
        if (!OperatingSystem.IsWindows()) return;
        SysCmd.Run("powercfg", "/getactivescheme", out string before, 15000);
        SysCmd.Run("powercfg", "/setactive SCHEME_MIN", out _, 15000);
        TweakSnapshot.Record("PowerPlanManager", (before ?? string.Empty).Trim(), "SCHEME_MIN");
    }
}
