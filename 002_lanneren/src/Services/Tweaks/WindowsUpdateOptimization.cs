using Microsoft.Win32;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

/// <summary>
/// Windows Update (the "Updates" switch, group "updates"): no automatic restart while someone is
/// signed in, and driver updates are not pulled in with the quality updates, so a working GPU
/// driver is not replaced behind the user's back. Other group names change nothing.
/// </summary>
public static class WindowsUpdateOptimization
{
    private const string Policy = @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate";
    private const string Au = Policy + @"\AU";

    public static void RunTaskGroup(string group)
    {
        if (!string.Equals(group?.Trim(), "updates", StringComparison.OrdinalIgnoreCase)) return;
        string before = Snapshot();
        SysOptReg.WriteDword(Registry.LocalMachine, Au, "NoAutoRebootWithLoggedOnUsers", 1);
        SysOptReg.WriteDword(Registry.LocalMachine, Policy, "ExcludeWUDriversInQualityUpdate", 1);
        TweakSnapshot.Record("WindowsUpdateOptimization", before, Snapshot());
    }

    private static string Snapshot() =>
        "noreboot=" + SysOptReg.ReadDword(Registry.LocalMachine, Au, "NoAutoRebootWithLoggedOnUsers")
        + " nodrivers=" + SysOptReg.ReadDword(Registry.LocalMachine, Policy, "ExcludeWUDriversInQualityUpdate");
}
