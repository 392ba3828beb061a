using Microsoft.Win32;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

/// <summary>
/// System timer (PRO "SYSTIMER"): on Windows 10 2004 (build 19041) and later a timer resolution
/// one process asks for applies system-wide again (GlobalTimerResolutionRequests 1); older
/// builds have no such switch and are left alone.
/// </summary>
public static class SystemTimerTweaks
{
    private const string Key = @"SYSTEM\CurrentControlSet\Control\Session Manager\kernel";
    private const string Value = "GlobalTimerResolutionRequests";

    public static void Normal()
    {
        if (SysOptReg.NtBuild() < 19041) return;
        string before = "global=" + SysOptReg.ReadDword(Registry.LocalMachine, Key, Value);
        SysOptReg.WriteDword(Registry.LocalMachine, Key, Value, 1);
        TweakSnapshot.Record("SystemTimerTweaks", before, "global=" + SysOptReg.ReadDword(Registry.LocalMachine, Key, Value));
    }
}
