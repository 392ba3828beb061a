using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace lanneren.Core;

// The NVIDIA rows of the About sensor tree that LibreHardwareMonitor has no sensor for:
// performance state, what limits the clock, power limit against the default, the card's PCIe
// link and its highest core clock.
public static partial class NvmlGpu
{
    // nvmlClocksThrottleReasons bits
    private const ulong ReasonIdle = 0x1, ReasonAppClocks = 0x2, ReasonSwPower = 0x4, ReasonHwSlowdown = 0x8,
        ReasonSyncBoost = 0x10, ReasonSwThermal = 0x20, ReasonHwThermal = 0x40, ReasonHwPowerBrake = 0x80, ReasonDisplay = 0x100;

    /// <summary>(key, value) rows for the named card: pstate, limit, powerlimit, pcie, boost; empty without NVML.</summary>
    public static List<(string Key, string Value)> Extras(string name)
    {
        var rows = new List<(string, string)>();
        var s = TryReadNamed(name);
        if (!s.Ok || !Handle(s.Index, out var dev)) return rows;
        var inv = CultureInfo.InvariantCulture;
        lock (Gate)
        {
            if (nvmlDeviceGetPerformanceState(dev, out int p) == 0 && p is >= 0 and <= 15)
                rows.Add(("pstate", "P" + p.ToString(inv)));
            if (nvmlDeviceGetCurrentClocksThrottleReasons(dev, out ulong r) == 0)
                rows.Add(("limit", LimitKey(r)));
            if (nvmlDeviceGetPowerManagementLimit(dev, out uint limit) == 0 && nvmlDeviceGetPowerManagementDefaultLimit(dev, out uint def) == 0)
                rows.Add(("powerlimit", (limit / 1000).ToString(inv) + " / " + (def / 1000).ToString(inv) + " W"));
            if (nvmlDeviceGetMaxPcieLinkGeneration(dev, out uint gen) == 0 && nvmlDeviceGetMaxPcieLinkWidth(dev, out uint width) == 0)
                rows.Add(("pcie", "Gen" + gen.ToString(inv) + " x" + width.ToString(inv)));
            if (nvmlDeviceGetMaxClockInfo(dev, 0, out uint boost) == 0)
                rows.Add(("boost", boost.ToString(inv) + " MHz"));
        }
        return rows;
    }

    /// <summary>The first reason that holds the clock back, in the order a user can act on it.</summary>
    private static string LimitKey(ulong r) =>
        (r & (ReasonSwPower | ReasonHwPowerBrake)) != 0 ? "power"
        : (r & (ReasonSwThermal | ReasonHwThermal)) != 0 ? "thermal"
        : (r & ReasonHwSlowdown) != 0 ? "hw"
        : (r & ReasonSyncBoost) != 0 ? "sync"
        : (r & ReasonAppClocks) != 0 ? "app"
        : (r & ReasonDisplay) != 0 ? "display"
        : (r & ReasonIdle) != 0 ? "idle"
        : "none";

    [DllImport(Dll)] private static extern int nvmlDeviceGetPerformanceState(System.IntPtr device, out int pState);
    [DllImport(Dll)] private static extern int nvmlDeviceGetCurrentClocksThrottleReasons(System.IntPtr device, out ulong reasons);
    [DllImport(Dll)] private static extern int nvmlDeviceGetMaxPcieLinkGeneration(System.IntPtr device, out uint generation);
    [DllImport(Dll)] private static extern int nvmlDeviceGetMaxPcieLinkWidth(System.IntPtr device, out uint width);
}
