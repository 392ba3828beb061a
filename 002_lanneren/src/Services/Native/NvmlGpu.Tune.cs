using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace lanneren.Core;

/// <summary>
/// The tuning writes through NVML: power limit, core/memory clock offsets, fan, clock limit. Each
/// answers "ok", "unsupported" (no NVIDIA card or NVML, or the card/driver lacks the call),
/// "admin" (NVML refused: the program runs without administrator rights) or "fail". The card is
/// the one whose name matches (TryReadNamed); null or "" is the first card.
/// </summary>
public static partial class NvmlGpu
{
    private const int NvmlErrorNotSupported = 3;
    private const int NvmlErrorNoPermission = 4;
    private const int NvmlErrorFunctionNotFound = 13;

    private static string Outcome(int code) => code switch
    {
        0 => "ok",
        NvmlErrorNotSupported or NvmlErrorFunctionNotFound => "unsupported",
        NvmlErrorNoPermission => "admin",
        _ => "fail",
    };

    /// <summary>Runs one NVML write on the named card under the NVML lock; an older driver without the entry point counts as unsupported.</summary>
    private static string Write(string? card, Func<IntPtr, int> call)
    {
        var s = TryReadNamed(card ?? "");
        if (!s.Ok || !Handle(s.Index, out IntPtr dev)) return "unsupported";
        try
        {
            lock (Gate) return Outcome(call(dev));
        }
        catch (EntryPointNotFoundException) { return "unsupported"; }
    }

    public static string TrySetPower(int watts, string? card = null) =>
        watts <= 0 ? "fail" : Write(card, dev => nvmlDeviceSetPowerManagementLimit(dev, (uint)watts * 1000));

    public static string TrySetCore(int offsetMhz, string? card = null) => Write(card, dev => nvmlDeviceSetGpcClkVfOffset(dev, offsetMhz));

    public static string TrySetMem(int offsetMhz, string? card = null) => Write(card, dev => nvmlDeviceSetMemClkVfOffset(dev, offsetMhz));

    /// <summary>Every fan of the card to the percentage (manual fan control).</summary>
    public static string TrySetFan(int percent, string? card = null) => Write(card, dev =>
    {
        uint fans = nvmlDeviceGetNumFans(dev, out uint n) == 0 && n > 0 ? n : 1;
        for (uint i = 0; i < fans; i++)
        {
            int r = nvmlDeviceSetFanSpeed_v2(dev, i, (uint)Math.Clamp(percent, 0, 100));
            if (r != 0) return r;
        }
        return 0;
    });

    /// <summary>Every fan back to the driver's automatic curve.</summary>
    public static string TrySetFanAuto(string? card = null) => Write(card, dev =>
    {
        uint fans = nvmlDeviceGetNumFans(dev, out uint n) == 0 && n > 0 ? n : 1;
        for (uint i = 0; i < fans; i++)
        {
            int r = nvmlDeviceSetDefaultFanSpeed_v2(dev, i);
            if (r != 0) return r;
        }
        return 0;
    });

    /// <summary>Caps the core clock at the value (locked clocks 0..mhz); 0 or less removes the cap.</summary>
    public static string TrySetClockLimit(int mhz, string? card = null) =>
        Write(card, dev => mhz <= 0 ? nvmlDeviceResetGpuLockedClocks(dev) : nvmlDeviceSetGpuLockedClocks(dev, 0, (uint)mhz));

    /// <summary>Puts back what the tune state says the card has: default power, zero offsets, automatic fan, no clock cap. The first failure is the answer.</summary>
    public static string TryReset(Tune tune, string? card = null)
    {
        string worst = "ok";
        void Take(string r) { if (worst == "ok" && r != "ok") worst = r; }
        if (tune.Power && tune.PowerDefaultW > 0) Take(TrySetPower(tune.PowerDefaultW, card));
        if (tune.Offsets) { Take(TrySetCore(0, card)); Take(TrySetMem(0, card)); }
        if (tune.Fan) Take(TrySetFanAuto(card));
        // A card that cannot lock clocks has no cap to take off.
        if (tune.ClockLock) { string l = TrySetClockLimit(0, card); Take(l == "unsupported" ? "ok" : l); }
        return worst;
    }

    /// <summary>"220 W", with the share of the default limit when it differs ("242 W (110%)").</summary>
    public static string PowerText(int watts, int defaultWatts)
    {
        var inv = CultureInfo.InvariantCulture;
        string text = watts.ToString(inv) + " W";
        if (defaultWatts > 0 && watts != defaultWatts)
            text += " (" + ((int)Math.Round(watts * 100.0 / defaultWatts)).ToString(inv) + "%)";
        return text;
    }

    [DllImport(Dll)] private static extern int nvmlDeviceSetPowerManagementLimit(IntPtr device, uint milliwatts);
    [DllImport(Dll)] private static extern int nvmlDeviceSetGpcClkVfOffset(IntPtr device, int offset);
    [DllImport(Dll)] private static extern int nvmlDeviceSetMemClkVfOffset(IntPtr device, int offset);
    [DllImport(Dll)] private static extern int nvmlDeviceGetNumFans(IntPtr device, out uint numFans);
    [DllImport(Dll)] private static extern int nvmlDeviceSetFanSpeed_v2(IntPtr device, uint fan, uint speed);
    [DllImport(Dll)] private static extern int nvmlDeviceSetDefaultFanSpeed_v2(IntPtr device, uint fan);
    [DllImport(Dll)] private static extern int nvmlDeviceSetGpuLockedClocks(IntPtr device, uint minGpuClockMHz, uint maxGpuClockMHz);
    [DllImport(Dll)] private static extern int nvmlDeviceResetGpuLockedClocks(IntPtr device);
}
