using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace lanneren.Core;

/// <summary>NVIDIA cards through NVML (nvml.dll, shipped with the driver). Every call reports
/// "not available" (Ok false, nothing filled) when the library or a card is missing, so a PC
/// without an NVIDIA driver reads the same as one where NVML fails.</summary>
public static partial class NvmlGpu
{
    /// <summary>Tuning state of one card: power limit (W), clock offsets (MHz), fan, clock limit.</summary>
    public struct Tune
    {
        public bool Available;
        public bool Power;
        public int PowerW, PowerDefaultW, PowerMinW, PowerMaxW;
        public bool Offsets;
        public int CoreOffset, MemOffset, CoreMin, CoreMax, MemMin, MemMax;
        public bool Fan;
        public int FanPercent, FanMode, FanRpm;
        public bool ClockLock;
        public int ClockLimitMhz, ClockMaxMhz;
    }

    /// <summary>One read of a card: name, index, display rows (key, value) and the tuning state.</summary>
    public struct Snapshot
    {
        public bool Ok;
        public int Index;
        public string Name;
        public List<(string, string)> Metrics;
        public Tune Tune;
    }

    private static readonly object Gate = new();
    private static bool _init, _failed;

    /// <summary>The first NVIDIA card.</summary>
    public static Snapshot TryRead() => ReadIndex(0);

    /// <summary>The card whose NVML name matches (either name containing the other); the first card when none does.</summary>
    public static Snapshot TryReadNamed(string name)
    {
        if (!Init(out uint count)) return default;
        string want = (name ?? "").Trim();
        for (uint i = 0; i < count; i++)
        {
            if (nvmlDeviceGetHandleByIndex_v2(i, out IntPtr dev) != 0) continue;
            string n = Name(dev);
            if (want.Length == 0 || n.Contains(want, StringComparison.OrdinalIgnoreCase) || want.Contains(n, StringComparison.OrdinalIgnoreCase))
                return ReadIndex((int)i);
        }
        return ReadIndex(0);
    }

    /// <summary>Power draw of the named card as a percentage of its power limit.</summary>
    public static bool TryPowerPercent(string name, out float percent)
    {
        percent = 0f;
        var s = TryReadNamed(name);
        if (!s.Ok || !Handle(s.Index, out IntPtr dev)) return false;
        if (nvmlDeviceGetPowerUsage(dev, out uint mw) != 0 || nvmlDeviceGetEnforcedPowerLimit(dev, out uint limit) != 0 || limit == 0) return false;
        percent = mw * 100f / limit;
        return true;
    }

    /// <summary>GPU use (percent of the last second) of each process using a card, keyed by pid.</summary>
    public static void FillProcessGpu(Dictionary<int, int> byPid)
    {
        if (byPid == null || !Init(out uint count)) return;
        ulong since = (ulong)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1000) * 1000UL;
        for (uint i = 0; i < count; i++)
        {
            if (nvmlDeviceGetHandleByIndex_v2(i, out IntPtr dev) != 0) continue;
            uint n = 0;
            // The first call with no buffer only reports how many samples there are.
            if (nvmlDeviceGetProcessUtilization(dev, null, ref n, since) is not (NvmlInsufficientSize or 0) || n == 0) continue;
            var buf = new ProcessUtilizationSample[n];
            if (nvmlDeviceGetProcessUtilization(dev, buf, ref n, since) != 0) continue;
            for (int k = 0; k < n && k < buf.Length; k++)
            {
                int pid = (int)buf[k].pid, sm = (int)buf[k].smUtil;
                if (!byPid.TryGetValue(pid, out int had) || sm > had) byPid[pid] = sm;
            }
        }
    }

    private static Snapshot ReadIndex(int index)
    {
        if (!Init(out uint count) || index < 0 || index >= count || !Handle(index, out IntPtr dev)) return default;
        var inv = CultureInfo.InvariantCulture;
        var rows = new List<(string, string)>();
        if (nvmlDeviceGetTemperature(dev, 0, out uint temp) == 0) rows.Add(("temp", temp.ToString(inv) + " °C"));
        if (nvmlDeviceGetUtilizationRates(dev, out Utilization u) == 0) rows.Add(("load", u.gpu.ToString(inv) + " %"));
        if (nvmlDeviceGetClockInfo(dev, 0, out uint core) == 0) rows.Add(("core", core.ToString(inv) + " MHz"));
        if (nvmlDeviceGetClockInfo(dev, 2, out uint mem) == 0) rows.Add(("mem", mem.ToString(inv) + " MHz"));
        if (nvmlDeviceGetPowerUsage(dev, out uint mw) == 0) rows.Add(("power", (mw / 1000).ToString(inv) + " W"));
        if (nvmlDeviceGetMemoryInfo(dev, out MemoryInfo mi) == 0)
            rows.Add(("vram", (mi.used / (1024 * 1024)).ToString(inv) + " / " + (mi.total / (1024 * 1024)).ToString(inv) + " MB"));

        var t = new Tune();
        if (nvmlDeviceGetPowerManagementLimit(dev, out uint lim) == 0)
        {
            t.Power = true;
            t.PowerW = (int)(lim / 1000);
            if (nvmlDeviceGetPowerManagementDefaultLimit(dev, out uint def) == 0) t.PowerDefaultW = (int)(def / 1000);
            if (nvmlDeviceGetPowerManagementLimitConstraints(dev, out uint min, out uint max) == 0) { t.PowerMinW = (int)(min / 1000); t.PowerMaxW = (int)(max / 1000); }
        }
        if (nvmlDeviceGetFanSpeed(dev, out uint fan) == 0)
        {
            t.Fan = true; t.FanPercent = (int)fan;
            try
            {
                // First fan's control policy (0 auto, 1 manual: what TrySetFanAuto/TrySetFan leave) and speed in RPM (newer drivers only).
                if (nvmlDeviceGetFanControlPolicy_v2(dev, 0, out uint policy) == 0) t.FanMode = (int)policy;
                var rpm = new FanSpeedInfo { version = FanSpeedInfoV1, fan = 0 };
                if (nvmlDeviceGetFanSpeedRPM(dev, ref rpm) == 0) t.FanRpm = (int)rpm.speed;
            }
            catch (EntryPointNotFoundException) { }
        }
        if (nvmlDeviceGetMaxClockInfo(dev, 0, out uint maxCore) == 0) { t.ClockLock = true; t.ClockMaxMhz = (int)maxCore; }
        try
        {
            // Clock offsets and their range (R510+ drivers; an older one lacks the entry points).
            if (nvmlDeviceGetGpcClkVfOffset(dev, out int co) == 0 && nvmlDeviceGetMemClkVfOffset(dev, out int mo) == 0
                && nvmlDeviceGetGpcClkMinMaxVfOffset(dev, out int cMin, out int cMax) == 0 && nvmlDeviceGetMemClkMinMaxVfOffset(dev, out int mMin, out int mMax) == 0)
            {
                t.Offsets = true;
                t.CoreOffset = co; t.MemOffset = mo; t.CoreMin = cMin; t.CoreMax = cMax; t.MemMin = mMin; t.MemMax = mMax;
            }
        }
        catch (EntryPointNotFoundException) { }
        t.Available = t.Power || t.Fan;
        return new Snapshot { Ok = true, Index = index, Name = Name(dev), Metrics = rows, Tune = t };
    }

    private static bool Handle(int index, out IntPtr dev)
    {
        dev = IntPtr.Zero;
        return index >= 0 && nvmlDeviceGetHandleByIndex_v2((uint)index, out dev) == 0;
    }

    private static string Name(IntPtr dev)
    {
        var sb = new StringBuilder(96);
        return nvmlDeviceGetName(dev, sb, (uint)sb.Capacity) == 0 ? sb.ToString() : "";
    }

    /// <summary>Loads NVML once; a missing library or driver is remembered as "not available".</summary>
    private static bool Init(out uint count)
    {
        count = 0;
        lock (Gate)
        {
            if (_failed) return false;
            try
            {
                if (!_init)
                {
                    if (nvmlInit_v2() != 0) { _failed = true; return false; }
                    _init = true;
                }
                return nvmlDeviceGetCount_v2(out count) == 0 && count > 0;
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
            {
                _failed = true;
                return false;
            }
        }
    }

    private const int NvmlInsufficientSize = 7;

    [StructLayout(LayoutKind.Sequential)] private struct Utilization { public uint gpu, memory; }
    [StructLayout(LayoutKind.Sequential)] private struct MemoryInfo { public ulong total, free, used; }
    [StructLayout(LayoutKind.Sequential)] private struct FanSpeedInfo { public uint version, fan, speed; }
    private const uint FanSpeedInfoV1 = 12u | (1u << 24); // NVML_STRUCT_VERSION(FanSpeedInfo, 1): struct size | version << 24
    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessUtilizationSample { public uint pid; public ulong timeStamp; public uint smUtil, memUtil, encUtil, decUtil; }

    private const string Dll = "nvml.dll";
    [DllImport(Dll)] private static extern int nvmlInit_v2();
    [DllImport(Dll)] private static extern int nvmlDeviceGetCount_v2(out uint count);
    [DllImport(Dll)] private static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out IntPtr device);
    [DllImport(Dll, CharSet = CharSet.Ansi)] private static extern int nvmlDeviceGetName(IntPtr device, StringBuilder name, uint length);
    [DllImport(Dll)] private static extern int nvmlDeviceGetTemperature(IntPtr device, int sensor, out uint temp);
    [DllImport(Dll)] private static extern int nvmlDeviceGetUtilizationRates(IntPtr device, out Utilization util);
    [DllImport(Dll)] private static extern int nvmlDeviceGetClockInfo(IntPtr device, int type, out uint mhz);
    [DllImport(Dll)] private static extern int nvmlDeviceGetMaxClockInfo(IntPtr device, int type, out uint mhz);
    [DllImport(Dll)] private static extern int nvmlDeviceGetPowerUsage(IntPtr device, out uint milliwatts);
    [DllImport(Dll)] private static extern int nvmlDeviceGetEnforcedPowerLimit(IntPtr device, out uint milliwatts);
    [DllImport(Dll)] private static extern int nvmlDeviceGetPowerManagementLimit(IntPtr device, out uint milliwatts);
    [DllImport(Dll)] private static extern int nvmlDeviceGetPowerManagementDefaultLimit(IntPtr device, out uint milliwatts);
    [DllImport(Dll)] private static extern int nvmlDeviceGetPowerManagementLimitConstraints(IntPtr device, out uint min, out uint max);
    [DllImport(Dll)] private static extern int nvmlDeviceGetFanSpeed(IntPtr device, out uint percent);
    [DllImport(Dll)] private static extern int nvmlDeviceGetFanControlPolicy_v2(IntPtr device, uint fan, out uint policy);
    [DllImport(Dll)] private static extern int nvmlDeviceGetFanSpeedRPM(IntPtr device, ref FanSpeedInfo fanSpeed);
    [DllImport(Dll)] private static extern int nvmlDeviceGetGpcClkVfOffset(IntPtr device, out int offset);
    [DllImport(Dll)] private static extern int nvmlDeviceGetMemClkVfOffset(IntPtr device, out int offset);
    [DllImport(Dll)] private static extern int nvmlDeviceGetGpcClkMinMaxVfOffset(IntPtr device, out int min, out int max);
    [DllImport(Dll)] private static extern int nvmlDeviceGetMemClkMinMaxVfOffset(IntPtr device, out int min, out int max);
    [DllImport(Dll)] private static extern int nvmlDeviceGetMemoryInfo(IntPtr device, out MemoryInfo info);
    [DllImport(Dll)] private static extern int nvmlDeviceGetProcessUtilization(IntPtr device, [Out] ProcessUtilizationSample[] samples, ref uint count, ulong lastSeenTimeStamp);
}
