using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.X86;

namespace lanneren.Core;

/// <summary>
/// Reads the memory-controller timings of Intel chips from the host bridge MCHBAR
/// block through the PawnIO IntelMCHBAR module.
///
/// Three register maps are covered: Skylake through Comet Lake, Alder/Raptor Lake
/// and Meteor/Arrow Lake. On the newer two, channel B's block sits at channel A's
/// + 0x10000, so reads try channel A (0x0000/0x0800) first and fall back to B
/// (0x10000/0x10800). Skylake-class chips are tried at 0x0000 and 0x0400.
///
/// A result is cached for 30 seconds; after a failure, reads back off for 5 minutes.
/// </summary>
internal static class IntelImcTimingsReader
{
    /// <summary>
    /// Order matters: TryRead maps each value to one register layout, and None means the reader
    /// does nothing.
    /// </summary>
    private enum Gen { None, SkylakeComet, AlderRaptor, MeteorArrow }

    private static string Module = new string(new char[]
    {
        unchecked((char)(368025005u ^ 368025054u)),
        unchecked((char)(350623839u ^ 350623794u)),
        unchecked((char)(139895665u ^ 139895582u)),
        unchecked((char)(1712788542u ^ 1712788561u)),
        unchecked((char)(625882297u ^ 625882317u)),
        unchecked((char)(1343284622u ^ 1343284710u)),
        unchecked((char)(1424472165u ^ 1424472082u)),
        unchecked((char)(1251550594u ^ 1251550699u)),
        unchecked((char)(1535792360u ^ 1535792274u)),
        unchecked((char)(2023181638u ^ 2023181607u)),
        unchecked((char)(1805117823u ^ 1805117709u)),
        unchecked((char)(398129323u ^ 398129359u)),
        unchecked((char)(1046494100u ^ 1046494138u)),
        unchecked((char)(857556313u ^ 857556233u)),
        unchecked((char)(1203221251u ^ 1203221346u)),
        unchecked((char)(761426223u ^ 761426264u)),
        unchecked((char)(1250217254u ^ 1250217288u)),
        unchecked((char)(2141168312u ^ 2141168369u)),
        unchecked((char)(559642948u ^ 559642923u)),
        unchecked((char)(1751130578u ^ 1751130620u)),
        unchecked((char)(1265068663u ^ 1265068606u)),
        unchecked((char)(752317214u ^ 752317296u)),
        unchecked((char)(304058219u ^ 304058143u)),
        unchecked((char)(839882038u ^ 839882067u)),
        unchecked((char)(1710077590u ^ 1710077690u)),
        unchecked((char)(1282614514u ^ 1282614463u)),
        unchecked((char)(2111382405u ^ 2111382470u)),
        unchecked((char)(1477844903u ^ 1477844975u)),
        unchecked((char)(1562953564u ^ 1562953502u)),
        unchecked((char)(1529297135u ^ 1529297070u)),
        unchecked((char)(1910274648u ^ 1910274570u)),
        unchecked((char)(1347283463u ^ 1347283497u)),
        unchecked((char)(2135164288u ^ 2135164386u)),
        unchecked((char)(724449186u ^ 724449227u)),
        unchecked((char)(1450282544u ^ 1450282590u)),
    });

    private static readonly object Gate = new object();
    private static PawnIoBlob? _mchbar;
    private static bool _failed;
    private static DateTime _failedUtc = DateTime.MinValue;
    private static AmdUmcTimings? _cached;
    private static DateTime _cachedUtc = DateTime.MinValue;

    public static AmdUmcTimings? TryRead()
    {
        lock (Gate)
        {
            // A result younger than 30 seconds is returned before CPUID or any module call, so
            // repeated polling costs nothing.
            if (_cached is not null && (DateTime.UtcNow - _cachedUtc).TotalSeconds < 30) return _cached;
            Gen gen = Generation();
            if (gen == Gen.None) return null;
            // During the 5-minute back-off the last good result is returned, which is null if no
            // read has ever worked.
            if (_failed && (DateTime.UtcNow - _failedUtc).TotalMinutes < 5) return _cached;
            try
            {
                if (_mchbar is null)
                {
                    // The error detail is discarded; any open failure just starts the back-off.
                    _mchbar = PawnIoBlob.TryOpen("lanneren.PawnIo.IntelMCHBAR.bin", out _);
                    if (_mchbar is null) { _failed = true; _failedUtc = DateTime.UtcNow; return null; }
                }

                AmdUmcTimings? r = gen switch
                {
                    Gen.SkylakeComet => ReadSkylakeComet(_mchbar),
                    Gen.AlderRaptor => ReadAlderRaptor(_mchbar),
                    _ => ReadMeteorArrow(_mchbar),
                };
                // A failed read does not clear the cache, so callers keep seeing the last good
                // timings.
                if (r is not null) { _cached = r; _cachedUtc = DateTime.UtcNow; }
                return r ?? _cached;
            }
            catch (Exception) { _failed = true; _failedUtc = DateTime.UtcNow; return _cached; }
        }
    }

    /// <summary>
    /// Raw 64-bit MCHBAR read. Shares the open module with the timings reader;
    /// null if the module cannot be opened or the read fails.
    /// </summary>
    internal static ulong? ReadQword(uint offset)
    {
        lock (Gate)
        {
            // This path ignores the back-off and retries opening the module on every call while it
            // is still null.
            _mchbar ??= PawnIoBlob.TryOpen("lanneren.PawnIo.IntelMCHBAR.bin", out _);
            return _mchbar is not null ? Q(_mchbar, offset) : null;
        }
    }

    private static Gen Generation()
    {
        if (!X86Base.IsSupported) return Gen.None;
        var (_, b, c, d) = X86Base.CpuId(0, 0);
        // The three registers must spell the vendor string in EBX, EDX, ECX order, not EBX, ECX,
        // EDX.
        if (b != 0x756E6547 || d != 0x49656E69 || c != 0x6C65746E) return Gen.None; // "GenuineIntel"
        int sig = X86Base.CpuId(1, 0).Eax;
        int family = (sig >> 8) & 0xF;
        // The extended model nibble (bits 19:16) becomes the high nibble. A signature of 0x906A3
        // gives 0x0A | 0x90 = 0x9A.
        int model = ((sig >> 4) & 0xF) | ((sig >> 12) & 0xF0);
        if (family != 6) return Gen.None;
        return model switch
        {
            // Skylake, Kaby Lake, Coffee Lake, Comet Lake.
            0x4E or 0x5E or 0x8E or 0x9E or 0xA5 or 0xA6 => Gen.SkylakeComet,
            // Alder Lake, Raptor Lake.
            0x97 or 0x9A or 0xB7 or 0xBA or 0xBF => Gen.AlderRaptor,
            // Meteor Lake / Arrow Lake.
            0xAA or 0xAC or 0xB5 or 0xC5 or 0xC6 => Gen.MeteorArrow,
            _ => Gen.None,
        };
    }

    /// <summary>Alder/Raptor Lake: channel A at 0x0000/0x0800, channel B at +0x10000.
    /// The first block whose CL, RCD and RP lie in 8-80 is taken.</summary>
    private static AmdUmcTimings? ReadAlderRaptor(PawnIoBlob m)
    {
        // 2048 is 0x0800 and 67584 is 0x10800, which are channel A's two blocks and then channel
        // B's.
        foreach (uint chan in new uint[] { 0x0000, 2048, 0x10000, 67584 })
        {
            ulong? t1 = Q(m, chan + 0xE000);
            ulong? t2 = Q(m, chan + 0xE070);
            if (t1 is null || t2 is null) continue;
            uint cl = Bits(t2.Value, 22, 16), rcd = Bits(t1.Value, 58, 51), rp = Bits(t1.Value, 7, 0);
            // An absent or unpopulated block reads as zeros or junk, so values outside 8-80 skip
            // to the next block.
            if (cl is < 8 or > 80 || rcd is < 8 or > 80 || rp is < 8 or > 80) continue;
            // Missing secondary registers read as 0, so the timings drawn from them become 0
            // instead of failing the whole result.
            uint f1 = D(m, chan + 0xE008) ?? 0, f2 = D(m, chan + 0xE43C) ?? 0;
            ulong cmd2t = Q(m, chan + 0xE088) ?? 0;
            uint wl = Bits(t2.Value, 31, 24), wr = Bits(t1.Value, 41, 32);
            bool ddr5 = IsDdr5(m);
            uint twrExtra = ddr5 ? 8u : 4u;
            // This guards the unsigned subtraction against wrapping. With DDR5, wr 70 and wl 40
            // give 70 - 40 - 8 = 22.
            uint twr = wr > wl + twrExtra ? wr - wl - twrExtra : 0;
            // Values outside 10-120 are reported as 0, meaning unknown.
            if (twr is < 10 or > 120) twr = 0;
            return new AmdUmcTimings
            {
                Source = "Intel", IsDdr5 = ddr5, FrequencyMt = FrequencyMt(m, out uint gear), Gear = gear,
                CL = cl, RCDRD = rcd, RCDWR = rcd, RP = rp,
                RAS = Bits(t1.Value, 50, 42), RC = Bits(t1.Value, 50, 42) + rp, RTP = Bits(t1.Value, 19, 13),
                WR = twr, CWL = wl,
                FAW = Bits(f1, 8, 0), RRDL = Bits(f1, 14, 9), RRDS = Bits(f1, 21, 15),
                REFI = Bits(f2, 17, 0), RFC = Bits(f2, 30, 18),
                Cmd2T = Bits(cmd2t, 4, 3),
            };
        }
        return null;
    }

    /// <summary>Skylake/Kaby/Comet: one channel at 0x0000, second DIMM slot at 0x0400.</summary>
    private static AmdUmcTimings? ReadSkylakeComet(PawnIoBlob m)
    {
        foreach (uint ch in new uint[] { 0x0000, 0x0400 })
        {
            uint? t1 = D(m, ch + 0x4000), t2 = D(m, ch + 0x4070);
            if (t1 is null || t2 is null) continue;
            uint cl = Bits(t2.Value, 20, 16), rcd = Bits(t1.Value, 5, 0), rp = Bits(t1.Value, 14, 8);
            // The limits match the field widths: a 5-bit CL, a 6-bit RCD and a 7-bit field in bits
            // 14:8.
            if (cl is < 8 or > 31 || rcd is < 8 or > 63 || rp is < 16 or > 127) continue;
            return new AmdUmcTimings
            {
                Source = "Intel", IsDdr5 = false, FrequencyMt = FrequencySkl(m), CL = cl,
                RCDRD = rcd, RCDWR = rcd, RP = rcd, RAS = rp, RC = rp + rcd,
            };
        }
        return null;
    }

    /// <summary>Skylake-class DRAM rate: the ratio in bits 6:0 times 100 MHz (bit 7 set)
    /// or 133.33 MHz. Ratios below 3 or rates outside 1600-6000 MT/s give 0.</summary>
    private static float FrequencySkl(PawnIoBlob m)
    {
        uint freq = D(m, 0x5918) ?? 0;
        uint sel = freq & 0x7F;
        if (sel < 3) return 0;
        // A ratio of 32 with bit 7 set gives 32 × 100 = 3200 MT/s.
        float mt = sel * ((freq & 0x80) != 0 ? 100f : 133.33333f);
        return mt is >= 1600 and <= 6000 ? mt : 0;
    }

    /// <summary>Meteor/Arrow Lake: channel A at 0x0000/0x0800, channel B at +0x10000; DDR5 only.</summary>
    private static AmdUmcTimings? ReadMeteorArrow(PawnIoBlob m)
    {
        foreach (uint chan in new uint[] { 0x0000, 2048, 0x10000, 67584 })
        {
            uint? t1 = D(m, chan + 0xE000), t2 = D(m, chan + 0xE004);
            uint? f = D(m, chan + 0xE070), a0 = D(m, chan + 0xE138);
            if (t1 is null || t2 is null || f is null || a0 is null) continue;
            uint cl = Bits(f.Value, 22, 16), rcd = Bits(a0.Value, 29, 22), rp = Bits(t1.Value, 7, 0);
            if (cl is < 8 or > 80 || rcd is < 8 or > 80 || rp is < 8 or > 80) continue;
            // One controller-wide PLL register gives the rate for every channel.
            float mt = 0;
            if (D(m, 0x13D98) is uint pllReg)
            {
                // Reference codes outside the four listed ones all fall back to 200 MHz.
                float basis = ((pllReg >> 20) & 15) switch { 2 => 100f, 10 => 133.33f, 11 => 66.67f, 12 => 33.33f, _ => 200f };
                // Rate is basis × ratio × (bit 24 + 1) × 2. For example, 100 × 16 × 1 × 2 = 3200
                // MT/s.
                mt = basis * ((pllReg >> 12) & 0xFF) * (((pllReg >> 24) & 1) + 1) * 2;
                if (mt is < 3200 or > 12000) mt = 0;
            }
            return new AmdUmcTimings
            {
                Source = "Intel", IsDdr5 = true, FrequencyMt = mt, CL = cl,
                RCDRD = rcd, RCDWR = rcd, RP = rp, RAS = Bits(t2.Value, 21, 13), RC = Bits(t2.Value, 21, 13) + rp,
            };
        }
        return null;
    }

    /// <summary>
    /// Only type codes 1 and 2 in bits 2:0 count as DDR5, and an unreadable register counts as not
    /// DDR5.
    /// </summary>
    private static bool IsDdr5(PawnIoBlob m) => ((D(m, 0xD800) ?? 0) & 7) is 1 or 2;

    /// <summary>DRAM rate from the MC PLL ratio and reference clock, times the gear multiplier
    /// and the measured BCLK. Returns MT/s, 0 if unreadable.</summary>
    private static float FrequencyMt(PawnIoBlob m, out uint gear)
    {
        gear = 0;
        ulong? pll = Q(m, 0x5918);
        uint? gs = D(m, 0x5E04);
        if (pll is null) return 0;
        uint ratio = Bits(pll.Value, 9, 2);
        float bclk = Bits(pll.Value, 10, 10) == 1 ? 100f : 133.33333f;
        // A field value of 1 gives gear 2 and 2 gives gear 4. Any other value, or an unreadable
        // register, gives gear 1.
        gear = ((gs is null ? 0 : (int)Bits(gs.Value, 13, 12)) == 1) ? 2u : ((gs is not null && Bits(gs.Value, 13, 12) == 2) ? 4u : 1u);
        float bclkActual = 100f; // effective BCLK in MHz
        if (D(m, 0x5F60) is uint bclkReg)
        {
            // The register is read in kHz and used only within 90-120 MHz, so 100250 becomes
            // 100.25 MHz.
            if (bclkReg > 90000 && bclkReg < 120000) bclkActual = bclkReg / 1000f;
        }
        // For example, ratio 32 × 100 MHz × gear 1 × (100.25 / 100) gives about 3208 MT/s.
        float mt = ratio * bclk * gear * (bclkActual / 100f);
        return mt is >= 1600 and <= 12000 ? mt : 0;
    }

    private static ulong? Q(PawnIoBlob m, uint offset)
    {
        ulong[] o = new ulong[1];
        return m.Execute("ioctl_read_qword", new ulong[] { offset }, o) ? o[0] : null;
    }

    private static uint? D(PawnIoBlob m, uint offset)
    {
        ulong[] o = new ulong[1];
        return m.Execute("ioctl_read_dword", new ulong[] { offset }, o) ? (uint)o[0] : null;
    }

    private static uint Bits(ulong value, int hi, int lo)
    {
        int w = hi - lo + 1;
        // A width of 64 needs the explicit mask because C# takes 64-bit shift counts mod 64, so
        // 1UL << 64 would be 1.
        return (uint)((value >> lo) & ((w >= 64 ? ulong.MaxValue : (1UL << w) - 1UL)));
    }
}
