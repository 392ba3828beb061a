using Microsoft.Win32;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Services;

/// <summary>
/// PRO "MouseAndPerformancePRO": mouse and keyboard input queues sized for games (mouclass and
/// kbdclass data queue 20 instead of 100) and Win32PrioritySeparation 0x26 (short, variable
/// quanta with the foreground boost), the input-latency pair of the system tweaks.
/// </summary>
public static class MouseAndPerformanceHelper
{
    private const string Mouse = @"SYSTEM\CurrentControlSet\Services\mouclass\Parameters";
    private const string Keyboard = @"SYSTEM\CurrentControlSet\Services\kbdclass\Parameters";
    private const string Priority = @"SYSTEM\CurrentControlSet\Control\PriorityControl";

    public static void Normal()
    {
        if (!OperatingSystem.IsWindows()) return;
        string before = Snapshot();
        SysOptReg.WriteDword(Registry.LocalMachine, Mouse, "MouseDataQueueSize", 20);
        SysOptReg.WriteDword(Registry.LocalMachine, Keyboard, "KeyboardDataQueueSize", 20);
        SysOptReg.WriteDword(Registry.LocalMachine, Priority, "Win32PrioritySeparation", 0x26);
        TweakSnapshot.Record("MouseAndPerformance", before, Snapshot());
    }

    private static string Snapshot() =>
        "mouseQ=" + SysOptReg.ReadDword(Registry.LocalMachine, Mouse, "MouseDataQueueSize")
        + " kbdQ=" + SysOptReg.ReadDword(Registry.LocalMachine, Keyboard, "KeyboardDataQueueSize")
        + " sep=" + SysOptReg.ReadDword(Registry.LocalMachine, Priority, "Win32PrioritySeparation");
}
