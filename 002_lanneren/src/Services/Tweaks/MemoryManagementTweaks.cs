using Microsoft.Win32;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

/// <summary>
/// Memory management (PRO "MMAGENT"): kernel and drivers stay in RAM (DisablePagingExecutive 1)
/// and the file cache is sized for programs, not a server (LargeSystemCache 0). Returns the
/// before/after line it recorded.
/// </summary>
public static class MemoryManagementTweaks
{
    private const string Key = @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management";

    public static string Normal()
    {
        string before = Snapshot();
        SysOptReg.WriteDword(Registry.LocalMachine, Key, "DisablePagingExecutive", 1);
        SysOptReg.WriteDword(Registry.LocalMachine, Key, "LargeSystemCache", 0);
        string after = Snapshot();
        TweakSnapshot.Record("MemoryManagementTweaks", before, after);
        return "MemoryManagementTweaks " + before + " -> " + after;
    }

    private static string Snapshot() =>
        "pagingexec=" + SysOptReg.ReadDword(Registry.LocalMachine, Key, "DisablePagingExecutive")
        + " largecache=" + SysOptReg.ReadDword(Registry.LocalMachine, Key, "LargeSystemCache");
}
