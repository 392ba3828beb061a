using Microsoft.Win32;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

/// <summary>
/// RAM (PRO "RAMPRO"): SvcHostSplitThresholdInKB set to the installed memory, so Windows groups
/// services into fewer svchost processes instead of one process per service.
/// </summary>
public static class RamPerformanceHelper
{
    private const string Key = @"SYSTEM\CurrentControlSet\Control";
    private const string Value = "SvcHostSplitThresholdInKB";

    public static void Normal()
    {
        if (!OsMemoryInfo.TryRead(out double totalGb, out _, out _) || totalGb <= 0) return;
        int kb = (int)Math.Min(int.MaxValue, totalGb * 1024 * 1024);
        string before = "split=" + SysOptReg.ReadDword(Registry.LocalMachine, Key, Value);
        SysOptReg.WriteDword(Registry.LocalMachine, Key, Value, kb);
        TweakSnapshot.Record("RamPerformance", before, "split=" + SysOptReg.ReadDword(Registry.LocalMachine, Key, Value));
    }
}
