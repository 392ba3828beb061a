/*
 * Reads AMD power-management data through a PawnIO driver handle that is pulled by reflection from
 * hardware-library objects, and fills an AmdPboSnapshot step by step. Read identifies the CPU with
 * CPUID and takes a named global mutex. ReadTable then resolves, refreshes and fetches the power
 * table, and MapTable turns it into limits, rails and clocks. Read next sends the profile's SMU
 * getter commands for scalar and boost. Last, it reads SMN fuses to find the enabled cores and
 * asks for one curve margin per core. Each stage sets an issue code before it can fail, and a
 * shared 500 ms stopwatch stops later stages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Intrinsics.X86;
using System.Threading;
using LibreHardwareMonitor.PawnIo;

namespace lanneren.Core;

/// <summary>
/// AMD SMU and SMN reads through the PawnIO driver held by the hardware
/// library: power table limits and rails, PBO scalar, boost clock, and
/// per-core curve margins.
/// </summary>
internal static partial class AmdPboReader
{
    /// <summary>
    /// Looked up once per process. If the field is absent the value is null, and Read returns an
    /// empty snapshot instead of throwing.
    /// </summary>
    private static readonly FieldInfo? SmuPawnField =
        typeof(RyzenSmu).GetField("_pawnIO", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Same reflection approach as SmuPawnField, but on AmdFamily17, whose own driver handle is
    /// used for SMN register reads.
    /// </summary>
    private static readonly FieldInfo? SmnPawnField =
        typeof(AmdFamily17).GetField("_pawnIo", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Per-CPU command numbers and fuse addresses. A zero command or fuse disables the stage that
    /// needs it, and CoreShift moves the core-fuse bits before they are tested.
    /// </summary>
    internal sealed record Profile(
        uint CurveCommand, uint ScalarCommand, uint BoostCommand,
        uint CcdFuse, uint CoreFuse, int CoreShift = 0);

    /// <summary>
    /// Returns null for any family and model pair not listed, which Read reports as UnsupportedCpu
    /// for the curve. Some entries carry only scalar and boost commands.
    /// </summary>
    internal static Profile? GetProfile(int family, int model) =>
        family switch
        {
            0x17 when model == 0x71 => new Profile(
                0u, 0x6C, 0x6E, 0u, 0u),
            0x19 when model is 0x20 or 0x21 => new Profile(
                0u, 0x6C, 0x6E, 0u, 0u),
            0x19 when model is 0x50 => new Profile(
                0xC3, 0x0F, 0x42, 0u, 0x5D448u, 11),
            0x19 when model is 0x61 => new Profile(
                0xD5, 0x6D, 0x6E, 0x5D3BCu, 0x30081CD0u),
            0x1A when model is 0x44 => new Profile(
                0xD5, 0x6D, 0x6E, 0x5D3BCu, 0x304A03DCu),
            0x19 when model is 0x74 or 0x75 or 0x7C => new Profile(
                0xE1, 0x0F, 0x42, 0u, 0x5D528u, 7),
            0x19 when model == 0x44 => new Profile(
                0x2F, 0x0F, 0x42, 0u, 0u),
            0x1A when model is 0x20 or 0x24 or 0x60 or 0x68 or 0x70 => new Profile(
                0xAF, 0x0F, 0x42, 0u, 0u),
            _ => null
        };

    internal static AmdPboSnapshot Read(RyzenSmu smu)
    {
        // This instance is filled in place by every later stage; the unsupported-CPU path returns
        // a separate snapshot instead.
        var result = new AmdPboSnapshot();
        // The physical core count found here is the count the fused core map must match exactly.
        if (!TryCpuIdentity(out int family, out int model, out int physicalCores))
            return Unavailable(AmdPboReadIssue.UnsupportedCpu);

        // The library keeps its driver handle in a non-public field.
        if (SmuPawnField?.GetValue(smu) is not PawnIo pawn || !pawn.IsLoaded)
            return result;

        // A named mutex in the global namespace, so any process opening the same name is
        // serialised with these driver calls.
        const string ioMutexName = @"Global\Access_PCI";
        using var ioMutex = new Mutex(false, ioMutexName);
        bool locked = false;
        try
        {
            // A wait that reports an abandoned mutex still grants ownership to this thread.
            // Setting locked makes the outer finally release it, even though the read is reported
            // as Busy.
            try { locked = ioMutex.WaitOne(150); }
            catch (AbandonedMutexException) { locked = true; return Unavailable(AmdPboReadIssue.Busy); }
            if (!locked) return Unavailable(AmdPboReadIssue.Busy);
            // Shared time budget: every later SMU or SMN stage checks it and stops once 500 ms
            // have passed.
            var sw = Stopwatch.StartNew();

            // The table summary is read before any profile check, so every AMD CPU with a loaded
            // driver gets limits when its table version is known.
            ReadTable(pawn, result);

            // Unverified CPUs keep the table summary, but do not receive
            // RSMU commands copied from a nearby model.
            var profile = GetProfile(family, model);
            if (profile is null)
            {
                result.CurveIssue = AmdPboReadIssue.UnsupportedCpu;
                return result;
            }
            // Set first so that a timeout return below reports ReadFailed rather than a stale
            // issue.
            result.CurveIssue = AmdPboReadIssue.ReadFailed;
            if (sw.ElapsedMilliseconds > 500) return result;
            // The reply bits are reinterpreted as a 32-bit float and kept only when finite and
            // between 0 and 10, so a garbage reply leaves Scalar unset.
            if (TryRsmuGetter(pawn, profile, profile.ScalarCommand, 0u, out uint scalarRaw) &&
                float.IsFinite(BitConverter.Int32BitsToSingle((int)scalarRaw)) &&
                BitConverter.Int32BitsToSingle((int)scalarRaw) is >= 0f and <= 10f)
                result.Scalar = BitConverter.Int32BitsToSingle((int)scalarRaw);
            // Boost is taken as a plain integer in MHz, accepted from 1000 to 10000.
            if (sw.ElapsedMilliseconds <= 500 &&
                TryRsmuGetter(pawn, profile, profile.BoostCommand, 0u, out uint boostRaw) &&
                boostRaw is >= 1000 and <= 10000)
                result.BoostMhz = boostRaw;

            // Profiles with a zero curve command stop here, after scalar and boost.
            if (profile.CurveCommand == 0)
            {
                result.CurveIssue = AmdPboReadIssue.UnsupportedCpu;
                return result;
            }

            // Any return before the margins are built reports TopologyUnknown.
            result.CurveIssue = AmdPboReadIssue.TopologyUnknown;
            if (profile.CoreFuse == 0 || sw.ElapsedMilliseconds > 500) return result;

            AmdFamily17? family17 = null;
            try
            {
                // A second hardware-library object is created only to borrow its SMN-capable
                // driver handle, and it is closed in the finally.
                family17 = new AmdFamily17();
                if (SmnPawnField?.GetValue(family17) is not PawnIo smn ||
                    !smn.IsLoaded) return result;
                uint ccdMask = 1; // One CCD unless a CCD fuse says otherwise.
                if (profile.CcdFuse != 0)
                {
                    if (!TrySmn(smn, profile.CcdFuse, out uint fuseA) ||
                        !TrySmn(smn, profile.CcdFuse + 4u, out uint fuseB))
                        return result;
                    // Builds an 8-bit mask of missing CCDs from the top two bits of the first fuse
                    // word and the low six bits of the second. Bits 22–23 of the first word give
                    // the CCDs present, minus the missing ones. Example: bits 22 and 23 set plus
                    // missing bit 1 gives ccdMask 1.
                    uint missing = (fuseA >> 30) | ((fuseB & 0x3F) << 2);
                    ccdMask = ((fuseA >> 22) & 3) & ~missing;
                }
                // Only masks naming CCD 0, CCD 1 or both are handled, matching the two-entry fuse
                // array.
                if (ccdMask == 0 || (ccdMask & ~3u) != 0)
                    return result;
                var fuses = new uint[2];
                // Each CCD's core fuse sits at the profile address plus ccd shifted left by 25.
                // Fuses for disabled CCDs stay zero and are skipped by CoreAddresses.
                for (int ccd = 0; ccd < 2; ccd++)
                    if ((ccdMask & (1u << ccd)) != 0 &&
                        !TrySmn(smn, profile.CoreFuse + (uint)(ccd << 25), out fuses[ccd]))
                        return result;
                // An empty result means the fuse map and the CPUID core count disagree, so no
                // margins are guessed.
                var cores = CoreAddresses(ccdMask, fuses, profile.CoreShift, physicalCores);
                if (cores.Length == 0)
                    return result;

                var margins = new List<AmdCurveMargin>(cores.Length);
                bool curveDead = false;
                foreach (var (ccdIdx, coreIdx) in cores)
                {
                    int? steps = null;
                    // Packs the CCD index from bit 28 up and the core index from bit 20 up.
                    // Example: CCD 1, core 3 gives 0x10300000.
                    uint scalarArg = (uint)(ccdIdx << 28) | (uint)(coreIdx << 20);
                    // After the first failed or out-of-range reply, curveDead skips the SMU for
                    // all remaining cores; they are still listed, with null steps.
                    if (!curveDead && sw.ElapsedMilliseconds <= 500 &&
                        TryRsmuGetter(
                            pawn, profile, profile.CurveCommand, scalarArg, out uint stepsRaw) &&
                        TryCurveValue(stepsRaw, out int value))
                        steps = value;
                    else curveDead = true;
                    margins.Add(new AmdCurveMargin(ccdIdx, coreIdx, steps));
                }
                result.Curve = margins.ToArray();
                // None only when every core has a value; a partial curve is kept but flagged
                // ReadFailed.
                result.CurveIssue = margins.All(m => m.Steps is not null)
                    ? AmdPboReadIssue.None : AmdPboReadIssue.ReadFailed;
            }
            catch (Exception)
            {
                // Any exception during SMN or SMU work discards the topology result as a read
                // failure; table, scalar and boost values already set are kept.
                result.CurveIssue = AmdPboReadIssue.ReadFailed;
            }
            finally
            {
                family17?.Close();
            }
            return result;
        }
        finally
        {
            // Released only when owned, because releasing an unowned mutex throws.
            if (locked) ioMutex.ReleaseMutex();
        }
    }

    private static void ReadTable(PawnIo pawn, AmdPboSnapshot result)
    {
        // Issue codes are moved forward as each step succeeds, so an early return leaves the code
        // for the step that failed.
        result.LimitsIssue = AmdPboReadIssue.ReadFailed;
        long[] version;
        if (!TryExecute(pawn, "ioctl_resolve_pm_table", [], 2, out version)) return;
        result.TableVersion = (uint)version[0];
        result.LimitsIssue = AmdPboReadIssue.UnsupportedTable;
        var layout = Am4Clocks(result.TableVersion);
        // Proceeds when the version is known for limits or has a clock layout; either one alone is
        // enough.
        if (!KnownTable(result.TableVersion) && layout is null) return;
        result.LimitsIssue = AmdPboReadIssue.ReadFailed;
        // Granite Ridge tables read 64 qwords, others 32, extended when a
        // clock layout reaches further.
        int dwords = GraniteHeader(result.TableVersion) ? 64 : 32;
        // Rounds the last field's end up to whole 8-byte words. Example: LastByte 0x8D4 (2260)
        // gives (2260 + 11) / 8 = 283 words, covering bytes up to 2263.
        if (layout is not null) dwords = Math.Max(dwords, (layout.LastByte + 4 + 7) / 8);
        long[] update, packed;
        if (!TryExecute(pawn, "ioctl_update_pm_table", [], 0, out update)) return;
        if (!TryExecute(pawn, "ioctl_read_pm_table", [], dwords, out packed)) return;
        // The update call must succeed before the read, and the read asks for exactly the computed
        // number of 8-byte words.
        MapTable(result, DecodeTable(packed, dwords * 8));
    }

    private static AmdPboSnapshot Unavailable(AmdPboReadIssue reason) =>
        new() { LimitsIssue = reason, CurveIssue = reason };

    private static bool TryExecute(
        PawnIo pawn, string operation, long[] input, int count, out long[] output)
    {
        // The output is allocated before any check, so callers always get an array of the
        // requested length, zeros on failure.
        output = new long[count];
        if (!pawn.IsLoaded) return false;
        try
        {
            int hr = pawn.ExecuteHr(operation, input, (uint)input.Length, output, (uint)count, out uint returned);
            // Rejects replies whose returned count differs from the request, and any reply after
            // the driver has unloaded during the call.
            return ValidReply(pawn.IsLoaded, hr, returned, count);
        }
        catch (Exception) { return false; }
    }

    internal static bool ValidReply(bool loaded, int hr, uint returned, int expected) =>
        loaded && hr == 0 && returned == expected;

    private static bool TryRsmuGetter(
        PawnIo pawn, Profile profile, uint command, uint argument,
        out uint value)
    {
        value = 0;
        // Do not expose the generic mailbox. Only this profile's getter
        // command may cross the helper boundary.
        if (command == 0 ||
            (command != profile.ScalarCommand &&
             command != profile.BoostCommand &&
             command != profile.CurveCommand)) return false;
        // Seven inputs carry the command and its argument; the first of six outputs is the
        // getter's value.
        if (!TryExecute(pawn, "ioctl_send_smu_command",
                new long[] { command, argument, 0, 0, 0, 0, 0 },
                6, out long[] reply)) return false;
        value = (uint)reply[0];
        return true;
    }

    private static bool TrySmn(PawnIo pawn, uint address, out uint value)
    {
        // An all-ones value is treated as a failed SMN read, both when the driver fails and when
        // it returns that value.
        value = uint.MaxValue;
        if (!TryExecute(pawn, "ioctl_read_smn", [address], 1, out long[] reply)) return false;
        value = (uint)reply[0];
        return value != uint.MaxValue;
    }

    private static bool TryCpuIdentity(out int family, out int model, out int cores)
    {
        family = model = cores = 0;
        if (!X86Base.IsSupported) return false;
        var leaf0 = X86Base.CpuId(0, 0);
        // Compares the three vendor registers from leaf 0 against fixed values; any other vendor
        // returns false.
        if (leaf0.Ebx != 0x68747541 || leaf0.Edx != 0x69746E65 || leaf0.Ecx != 0x444D4163)
            return false;
        var feature = X86Base.CpuId(1, 0);
        // Family and model follow the CPUID extension rules. Example: EAX 0x00A20F10 gives base
        // family 0xF plus extended 0x0A = 0x19, and model 0x1 with extended 0x20 = 0x21.
        family = (feature.Eax >> 8) & 0xF;
        model = (feature.Eax >> 4) & 0xF;
        if (family == 0xF) family += (feature.Eax >> 20) & 0xFF;
        if (family >= 0xF) model |= (feature.Eax >> 12) & 0xF0;
        // Without the extended topology leaf, identity succeeds with zero cores, which later makes
        // CoreAddresses return an empty array.
        if ((uint)X86Base.CpuId(unchecked((int)0x80000000), 0).Eax < 0x8000001E) return true;
        int threads = ((X86Base.CpuId(unchecked((int)0x8000001E), 0).Ebx >> 8) & 0xFF) + 1;
        int logical = (feature.Ebx >> 16) & 0xFF;
        // Logical processors from leaf 1 are divided by threads per core. Example: 16 logical and
        // 2 threads gives 8; a count that does not divide evenly gives 0.
        cores = logical % threads == 0 ? logical / threads : 0;
        return true;
    }

    // Each set bit of enabled selects a CCD; a clear fuse bit marks one of
    // its eight cores as present. The total must match the expected count.
    internal static (int ccdIdx, int coreIdx)[] CoreAddresses(
        uint enabled, uint[] fuses, int shift, int expected)
    {
        // Rejects any CCD bits beyond the first two, and expected counts outside 1 to 16.
        if (enabled == 0 || (enabled & ~3u) != 0 || expected < 1 || expected > 16 ||
            fuses.Length != 2) return [];
        var cores = new List<(int ccdIdx, int coreIdx)>();
        for (int ccd = 0; ccd < 2; ccd++)
        {
            if ((enabled & (1u << ccd)) == 0) continue;
            if (fuses[ccd] == uint.MaxValue) return [];
            for (int core = 0; core < 8; core++)
                if (((fuses[ccd] >> shift) & (1u << core)) == 0) cores.Add((ccd, core));
        }
        // Example: one CCD with fuse 0x06 and shift 0 gives cores 0, 3, 4, 5, 6 and 7; that is
        // returned only when expected is 6.
        return cores.Count == expected ? cores.ToArray() : [];
    }

    internal static bool TryCurveValue(uint raw, out int value)
    {
        // Reinterprets the raw bits as signed, so 0xFFFFFFF6 becomes -10. Only values from -100 to
        // 100 count as valid.
        value = unchecked((int)raw);
        return value is >= -100 and <= 100;
    }

    internal sealed record ClockLayout(
        int Fclk, int Uclk, int Mclk, int Soc,
        int Vddp = -1, int VddgIod = -1, int VddgCcd = -1)
    {
        /// <summary>
        /// Unused fields are -1, so only real offsets decide how far the table read must reach.
        /// </summary>
        public int LastByte => new[] { Fclk, Uclk, Mclk, Soc, Vddp, VddgIod, VddgCcd }.Max();
    }

    /// <summary>
    /// Groups APU table versions by which indexes hold TDC and EDC in MapTable; 0 means not an APU
    /// layout.
    /// </summary>
    private static int ApuLayout(uint version) => version switch
    {
        0x1E0001 or 0x1E0002 or 0x1E0003 or
        0x1E0004 or 0x1E0005 or 0x1E000A or 0x1E0101 => 1,
        0x370000 or 0x370001 or 0x370002 or
        0x370003 or 0x370004 or 0x370005 or
        0x400001 or 0x400002 or 0x400003 or 0x400004 or 0x400005 or
        0x450004 or 0x450005 or 0x4C0006 or
        0x4C0007 or 0x4C0008 or 0x4C0009 => 2,
        0x5D0008 or 0x5D0009 or 0x5D000B or 0x650005 => 3,
        0x3F0000 or 0x4C0003 or 0x4C0004 or
        0x4C0005 or 0x64020C => 4,
        _ => 0
    };

    private static bool GraniteHeader(uint version) => version is
        0x620105 or 0x620205 or 0x621102 or 0x621202;

    internal static bool KnownTable(uint version) =>
        ApuLayout(version) != 0 || GraniteHeader(version) ||
        version is 0x240803 or 0x240903 or 0x380804 or 0x380805 or 0x380904 or
            0x540004 or 0x540104;

    // Byte offsets of the clock and voltage fields per table version.
    internal static ClockLayout? Am4Clocks(uint version) => version switch
    {
        0x240003 => new(0xB0, 0xB8, 0xBC, 0xA4, 0x1E4, 0x1E8, -1),
        0x240802 or 0x240902 => new(0xBC, 0xC4, 0xC8, 0xB0, 0x1F0, 0x1F4, -1),
        0x240503 or 0x240603 or 0x240703 or 0x240803 or 0x240903 => new(
            0xC0, 0xC8, 0xCC, 0xB4, 0x1F4, 0x1F8, -1),
        0x2D0008 or 0x2D0803 or 0x2D0903 => new(0xBC, 0xC4, 0xC8, 0xB0, 0x220, 0x224, -1),
        0x380005 or 0x380505 or 0x380605 or 0x380705 or 0x380804 or 0x380805 or
            0x380904 or 0x380905 => new(0xC0, 0xC8, 0xCC, 0xB4, 0x224, 0x228, 0x22C),
        0x370000 => new(0x4B4, 0x4B8, 0x4BC, 0x190, 0x72C, -1, -1),
        0x370001 => new(0x5A4, 0x5A8, 0x5AC, 0x190, 0x81C, -1, -1),
        0x370002 => new(0x5AC, 0x5B0, 0x5B4, 0x198, 0x824, -1, -1),
        0x370003 or 0x370004 => new(0x5CC, 0x5D0, 0x5D4, 0x198, 0x844, -1, -1),
        0x370005 => new(0x5E8, 0x5EC, 0x5F0, 0x198, 0x86C, -1, -1),
        0x400001 => new(0x624, 0x628, 0x62C, 0x19C, 0x89C, -1, -1),
        0x400002 => new(0x63C, 0x640, 0x644, 0x19C, 0x8B4, -1, -1),
        0x400003 => new(0x660, 0x664, 0x668, 0x19C, 0x8D0, -1, -1),
        0x400004 or 0x400005 => new(0x664, 0x668, 0x66C, 0x19C, 0x8D4, -1, -1),
        _ => null
    };

    internal static void MapAm4Clocks(AmdPboSnapshot result, float[] table, ClockLayout layout)
    {
        static float? At(int offset, float[] table, float min, float max)
        {
            // Rejects unused (-1), unaligned or out-of-range offsets, so a short table yields
            // nulls rather than an index error.
            if (offset < 0 || offset % 4 != 0 || offset / 4 >= table.Length) return null;
            float value = table[offset / 4];
            return float.IsFinite(value) && value >= min && value <= max ? value : null;
        }
        result.FclkMhz = At(layout.Fclk, table, 400, 2600);
        result.UclkMhz = At(layout.Uclk, table, 400, 2600);
        result.MclkMhz = At(layout.Mclk, table, 400, 2600);
        result.VsocSetV = At(layout.Soc, table, 0.6f, 1.5f);
        result.VddpV = At(layout.Vddp, table, 0.5f, 1.3f);
        result.VddgIodV = At(layout.VddgIod, table, 0.5f, 1.4f);
        result.VddgCcdV = At(layout.VddgCcd, table, 0.5f, 1.4f);
    }

    internal static float[] DecodeTable(long[] packed, int byteCount)
    {
        // Needs a positive multiple of 4 bytes that fits in the packed words; otherwise it returns
        // an empty table, which MapTable then treats as too short.
        if (byteCount <= 0 || byteCount % 4 != 0 || packed.Length * 8L < byteCount) return [];
        var table = new float[byteCount / 4];
        // Copies raw bytes, so each 4-byte slot is reinterpreted as a float with no conversion.
        Buffer.BlockCopy(packed, 0, table, 0, byteCount);
        return table;
    }

    internal static void MapTable(AmdPboSnapshot result, float[] table)
    {
        var limits = new List<AmdSmuPowerReader.Sample>();
        var rails = new List<AmdSmuPowerReader.Sample>();
        var amClocks = Am4Clocks(result.TableVersion);
        // Clocks are mapped before the limits check, so a version with a clock layout but no known
        // limits still reports clocks.
        if (amClocks is not null) MapAm4Clocks(result, table, amClocks);
        // Index 63 is the highest fixed limit index read below, hence the 64-entry minimum.
        if (!KnownTable(result.TableVersion) || table.Length < 64)
        {
            result.LimitsIssue = KnownTable(result.TableVersion)
                ? AmdPboReadIssue.ReadFailed : AmdPboReadIssue.UnsupportedTable;
            return;
        }
        void Add(string name, int index, string unit)
        {
            float value = table[index];
            // Limits outside 1 to 1000 are dropped silently rather than shown as zero or garbage.
            if (float.IsFinite(value) && value is >= 1 and <= 1000)
                limits.Add(new AmdSmuPowerReader.Sample
                {
                    Label = name,
                    Text = value.ToString("0.#", CultureInfo.InvariantCulture) + " " + unit
                });
        }
        void Rail(string name, int index)
        {
            float value = table[index];
            if (float.IsFinite(value) && value is >= .4f and <= 2.2f)
                rails.Add(new AmdSmuPowerReader.Sample
                {
                    Label = name,
                    Text = value.ToString("0.000", CultureInfo.InvariantCulture) + " V"
                });
        }
        int apu = ApuLayout(result.TableVersion);
        if (apu != 0)
        {
            Add("PPT", 4, "W"); Add("PPT-fast", 2, "W"); Add("STAPM", 0, "W");
            if (apu == 1) { Add("TDC", 6, "A"); Add("EDC", 10, "A"); }
            if (apu == 2) { Add("TDC", 8, "A"); Add("EDC", 12, "A"); }
            if (apu == 3) Add("TDC", 12, "A");
        }
        else switch (result.TableVersion)
        {
            case 0x620105 or 0x620205 or 0x621102 or 0x621202:
                Add("PPT", 2, "W"); Add("TDC", 8, "A"); Add("EDC", 63, "A");
                Rail("VDDCR", 49); Rail("VDDCR SoC", 54);
                // Clock fields at 71–83 are read only when the table reaches them.
                if (table.Length > 83)
                {
                    result.FclkMhz = Am4FrequencySetting(table[71], 1000, 3000);
                    result.UclkMhz = Am4FrequencySetting(table[75], 800, 5000);
                    result.MclkMhz = Am4FrequencySetting(table[79], 800, 5000);
                    result.VsocSetV = Am4FrequencySetting(table[83], .8f, 1.5f);
                }
                break;
            case 0x540004 or 0x540104:
                Add("PPT", 2, "W"); Rail("VDDCR", 47); Rail("VDDCR SoC", 52);
                break;
            case 0x240803 or 0x240903 or 0x380804 or 0x380805 or 0x380904:
                Add("PPT", 0, "W"); Add("TDC", 2, "A"); Add("EDC", 8, "A"); break;
            default:
                result.LimitsIssue = AmdPboReadIssue.UnsupportedTable;
                return;
        }
        result.Limits = [.. limits];
        result.Rails = [.. rails];
        // Rails do not count: a table with rails but no accepted limit is still reported as
        // ReadFailed.
        result.LimitsIssue = limits.Count > 0 ? AmdPboReadIssue.None : AmdPboReadIssue.ReadFailed;
    }

    /// <summary>
    /// Returns the value only when it is finite and within the given bounds.
    /// </summary>
    internal static float? Am4FrequencySetting(float value, float minimum, float maximum) =>
        float.IsFinite(value) && value >= minimum && value <= maximum ? value : null;
}
