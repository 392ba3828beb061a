using Microsoft.Win32;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

/// <summary>
/// Processor scheduling (PRO "KernelSchedulerPRO"): Win32PrioritySeparation 0x26 (short,
/// variable quanta with the foreground boost), the setting that favours the game in front.
/// </summary>
public static class KernelSchedulerHelper
{
    private const string Key = @"SYSTEM\CurrentControlSet\Control\PriorityControl";
    private const string Value = "Win32PrioritySeparation";

    public static void Normal()
    {
        string before = "separation=" + SysOptReg.ReadDword(Registry.LocalMachine, Key, Value);
        SysOptReg.WriteDword(Registry.LocalMachine, Key, Value, 0x26);
        TweakSnapshot.Record("KernelScheduler", before, "separation=" + SysOptReg.ReadDword(Registry.LocalMachine, Key, Value));
    }
}
