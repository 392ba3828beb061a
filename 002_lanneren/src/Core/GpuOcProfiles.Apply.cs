namespace lanneren.Core;

internal static partial class GpuOcProfiles
{
    /// <summary>The saved profiles of this GPU (ForGpu).</summary>
    public static List<Profile> For(string gpu) => ForGpu(gpu);

    /// <summary>
    /// Sets a profile on the card through NVML: power (a negative Power = none saved), core and
    /// memory offsets, and its clock limit (0 = none, any cap is taken off). "ok", or the first write's failure.
    /// </summary>
    public static string Apply(Profile profile, string? card = null)
    {
        if (profile == null) return "fail";
        string gpu = card ?? profile.Gpu;
        if (profile.Power >= 0) { string p = NvmlGpu.TrySetPower(profile.Power, gpu); if (p != "ok") return p; }
        string c = NvmlGpu.TrySetCore(profile.Core, gpu); if (c != "ok") return c;
        string m = NvmlGpu.TrySetMem(profile.Mem, gpu); if (m != "ok") return m;
        string l = NvmlGpu.TrySetClockLimit(profile.Clock, gpu);
        // No cap saved: a card that cannot lock clocks has none to take off.
        return profile.Clock <= 0 && l == "unsupported" ? "ok" : l;
    }
}
