/*
 * Fixes the addresses and registers the hardware dump tool may read, and identifies the CPU so
 * that the right lists can be chosen. CpuId decodes vendor, family, model and stepping. Mchbar
 * picks Intel memory-controller ranges from that result, and PlatformKey combines Generation's
 * slug with a RAM type and a laptop flag.
 */
using System.Runtime.Intrinsics.X86;

namespace lanneren.Services.BiosTune.HwDump;

/// Static address lists for the hardware dump tool. These tables are the entire set of
/// addresses the tool will read, plus the CPUID decode used to pick between them.
internal readonly record struct HwRange(uint From, uint To, uint Step, string Label);
/// <summary>
/// Family and Model hold the combined values that CpuId decodes, and Eax keeps the raw leaf-1 EAX.
/// </summary>
internal readonly record struct HwCpuId(HwVendor Vendor, int Family, int Model, int Stepping, uint Eax);

/// <summary>
/// Mchbar returns an empty list for any CPU other than the listed Intel family-6 models. With From
/// and To read as inclusive, 0xE000 to 0xE7F8 at step 8 covers 256 slots, and a single register has
/// From equal to To.
/// </summary>
internal static class HwDumpWhitelist
{
    /// Intel MCHBAR ranges per memory controller and channel.
    public static IReadOnlyList<HwRange> Mchbar(HwCpuId cpu) => (cpu.Vendor, cpu.Family, cpu.Model) switch
    {
        (HwVendor.Intel, 6, 0x97 or 0x9A or 0xB7 or 0xBA or 0xBF) =>
        [
            new(0xE000, 0xE7F8, 8, "mc0 ch0"), new(0xE800, 0xEFF8, 8, "mc0 ch1"),
            new(0x1E000, 0x1E7F8, 8, "mc1 ch0"), new(0x1E800, 0x1EFF8, 8, "mc1 ch1"),
            new(0xD800, 0xD8F8, 8, "mc0 mad"), new(0x1D800, 0x1D8F8, 8, "mc1 mad"),
            new(0x5918, 0x5918, 8, "sa_perf_status"), new(0x5E00, 0x5E08, 8, "mc_bios_req/data"),
            new(0x5F60, 0x5F60, 8, "bclk"),
        ],
        (HwVendor.Intel, 6, 0x4E or 0x5E or 0x8E or 0x9E or 0xA5 or 0xA6) =>
        [
            new(0x4000, 0x43F8, 8, "ch0"), new(0x4400, 0x47F8, 8, "ch1"),
            new(0x5000, 0x50F8, 8, "mad"), new(0x5918, 0x5918, 8, "sa_perf_status"),
            new(0x5E00, 0x5E08, 8, "mc_bios_req/data"),
        ],
        _ => [],
    };

    /// AMD UMC per-channel block, 1MB per channel stride; every channel 0..7 is read.
    public static readonly HwRange UmcPerChannel = new(0x50000, 0x503FC, 4, "umc");
    public const int UmcMaxChannels = 8;
    /// <summary>
    /// Channel n's block is UmcPerChannel shifted by n times this 1 MiB stride, so channel 3 spans
    /// 0x350000 to 0x353FC.
    /// </summary>
    public const uint UmcChannelStride = 0x100000;
    public const int PmTableMaxLongs = 512;

    /// AMD model-specific registers read via RDMSR.
    public static readonly uint[] AmdMsr = [0xC001_0064, 0xC001_0065, 0xC001_0066, 0xC001_0067,
        0xC001_0068, 0xC001_0069, 0xC001_006A, 0xC001_006B, 0xC001_0293, 0xC001_0299];

    /// Intel MSRs: platform power limits and thermal.
    public static readonly uint[] IntelMsr = [0x8B, 0xCE, 0x1A2, 0x1AD, 0x194, 0x606, 0x610, 0x618, 0x601];

    /// Registers that are never read.
    public static readonly uint[] NeverMsr =
    [
        0x4F, 0x4E, 0xC00102F0, 0xC00102F1, 0x150,
    ];

    public static HwCpuId CpuId()
    {
        // Without x86 CPUID support the result is vendor Other with every field zero, which
        // Generation maps to "unknown".
        if (!X86Base.IsSupported) return new(HwVendor.Other, 0, 0, 0, 0);
        var v0 = X86Base.CpuId(0, 0);
        // Leaf 0 returns the vendor string in EBX, EDX and ECX. The three words are compared as
        // numbers, and any unmatched vendor becomes Other.
        HwVendor vendor = (v0.Ebx, v0.Ecx, v0.Edx) switch
        {
            (0x68747541, 0x444D4163, 0x69746E65) => HwVendor.Amd,
            (0x756E6547, 0x6C65746E, 0x49656E69) => HwVendor.Intel,
            _ => HwVendor.Other,
        };
        var v1 = X86Base.CpuId(1, 0).Eax;
        int f = v1 >> 8 & 0xF;
        // Extended family bits are added only when the base family is 0xF: for EAX 0x00A20F10, 0xF
        // plus 0xA gives 0x19.
        int family = f == 0xF ? f + (v1 >> 20 & 0xFF) : f;
        int m = v1 >> 4 & 0xF;
        // The extended model nibble is prepended only for families 6 and 0xF; for that EAX, 0x1
        // and 0x2 combine into 0x21, which Generation names zen3.
        int model = f is 6 or 0xF ? m | (v1 >> 16 & 0xF) << 4 : m;
        int stepping = v1 & 0xF;
        return new(vendor, family, model, stepping, (uint)v1);
    }

    /// Generation slug used in platform keys.
    public static string Generation(HwCpuId c)
    {
        // Families 0x0F to 0x12 and 0x14 to 0x16 get a "pre" slug, such as "f15pre". Unlisted
        // pairs fall back to hex, so family 0x19 with model 0x10 gives "f19m10".
        if (c.Vendor == HwVendor.Amd)
            return c switch
            {
                { Family: 0x17, Model: 0x01 } => "zen1",
                { Family: 0x17, Model: 0x08 } => "zenp",
                { Family: 0x17, Model: 0x11 or 0x18 or 0x20 } => "raven",
                { Family: 0x17, Model: 0x31 } => "zen2tr",
                { Family: 0x17, Model: 0x60 or 0x68 } => "renoir",
                { Family: 0x17, Model: 0x71 } => "zen2",
                { Family: 0x17, Model: 0x90 } => "vangogh",
                { Family: 0x19, Model: 0x21 } => "zen3",
                { Family: 0x19, Model: 0x08 } => "zen3tr",
                { Family: 0x19, Model: 0x50 } => "cezanne",
                { Family: 0x19, Model: 0x44 } => "rembrandt",
                { Family: 0x19, Model: 0x61 } => "zen4",
                { Family: 0x19, Model: 0x74 or 0x75 or 0x7C } => "phoenix",
                { Family: 0x1A, Model: 0x44 } => "zen5",
                { Family: 0x1A, Model: 0x20 or 0x24 } => "strix",
                { Family: 0x1A, Model: 0x60 or 0x68 or 0x70 } => "krackan",
                { Family: (>= 0x0F and <= 0x12) or (>= 0x14 and <= 0x16) } => "f" + c.Family.ToString("x2").TrimStart('0') + "pre",
                _ => "f" + c.Family.ToString("x") + "m" + c.Model.ToString("x2"),
            };
        // Only Intel family 6 is named. Unlisted models become "m" plus two hex digits, such as
        // "m3c" for 0x3C, and every other vendor or family gives "unknown".
        if (c is { Vendor: HwVendor.Intel, Family: 6 })
            return c.Model switch
            {
                0x4E or 0x5E => "skl", 0x8E => "kblm", 0x9E => "cfl", 0xA5 or 0xA6 => "cml", 0xA7 => "rkl",
                0x97 or 0x9A => "adl", 0xB7 or 0xBA or 0xBF => "rpl", 0xAA or 0xAC => "mtl", 0xB5 or 0xC5 or 0xC6 => "arl",
                _ => "m" + c.Model.ToString("x2"),
            };
        return "unknown";
    }

    /// SMBIOS Type 17 memory type (byte 0x12).
    public static string RamType(int smbiosType) => smbiosType switch
    {
        24 => "ddr3", 26 => "ddr4", 34 => "ddr5", 29 => "lpddr3", 30 => "lpddr4", 35 => "lpddr5",
        _ => "unknown",
    };

    /// Platform key = vendor + cpu generation + ram type (+ laptop marker).
    public static string PlatformKey(HwCpuId c, string ramType, bool laptop)
    {
        string vendor = c.Vendor switch { HwVendor.Amd => "amd", HwVendor.Intel => "intel", _ => "other" };
        // For an AMD 0x19/0x21 CPU with "ddr4" on a laptop this gives "amd-zen3-ddr4-laptop".
        string k = vendor + "-" + Generation(c) + "-" + ramType;
        return laptop ? k + "-laptop" : k;
    }
}
