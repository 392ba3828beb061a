/*
 * Builds per-slot RAM module identities (module maker, part number, DRAM maker, die, density,
 * speed profiles) from WMI's Win32_PhysicalMemory and, when the PawnIo driver and an SMBus are
 * available, from SPD EEPROMs at 0x50–0x57 read through RAMSPDToolkit. ReadNow runs WMI first and
 * takes the highest configured clock as a speed hint for SPD decoding. It then merges the two
 * lists by position: SPD wins for DRAM maker, revision and die, and WMI wins for slot, module
 * maker and part number. GetCached wraps ReadNow in a two-minute cache guarded by Sync, while
 * SpdGate serializes bus access and any SPD setup failure turns SPD off for the rest of the
 * process. RamKitCatalog turns kit names into die hints.
 */
using System.Globalization;
using System.Management;
using RAMSPDToolkit.I2CSMBus;
using RAMSPDToolkit.SPD;
using RAMSPDToolkit.SPD.Enums;
using RAMSPDToolkit.SPD.Interop.Shared;

namespace lanneren.Core;

/// <summary>
/// DIMM identity: WMI first, RAMSPDToolkit only as optional extra (never blocks UI).
/// </summary>
public static class RamIdentityReader
{
    /// <summary>
    /// Guards _cache and _cacheUtc together, so a report is never paired with another report's
    /// timestamp.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// Held for the whole SPD bus walk so only one thread reads the SMBus at a time.
    /// </summary>
    private static readonly object SpdGate = new();
    private static RamIdentityReport? _cache;
    /// <summary>
    /// UTC time the cache was filled; GetCached reuses the report for two minutes after this.
    /// </summary>
    private static DateTime _cacheUtc;
    /// <summary>
    /// One-way flag: once set by an SPD setup or bus failure it is never cleared here, so later
    /// reads return WMI data only.
    /// </summary>
    private static bool _spdDisabled;

    /// <summary>
    /// Last fallback when even WMI fails.
    /// </summary>
    public static RamIdentityReport Empty() => new()
    {
        Modules = Array.Empty<RamModuleIdentity>(),
        SpdRead = false
    };

    /// <summary>Non-blocking: return the cache (no SPD/WMI on caller thread).</summary>
    public static RamIdentityReport PeekCached()
    {
        // Returns null until GetCached has stored a report.
        lock (Sync) return _cache;
    }

    /// <summary>Cache or quick WMI once — never SPD (safe before DetectSMBuses).</summary>
    public static RamIdentityReport GetCachedOrWmi()
    {
        try
        {
            lock (Sync)
            {
                // Any cached report is returned whatever its age; this path never refreshes or
                // fills the cache.
                if (_cache != null)
                    return _cache;
            }

            // The WMI-only result is not cached, so every call made before GetCached has run
            // queries WMI again.
            var missing = Miss();
            var wmi = ReadWmi(missing);
            return new RamIdentityReport { Modules = wmi, SpdRead = false };
        }
        catch
        {
            return Empty();
        }
    }

    public static RamIdentityReport GetCached()
    {
        try
        {
            lock (Sync)
            {
                // Fresh means under two minutes old: a report filled 90 s ago is reused, one
                // filled 130 s ago triggers ReadNow.
                if (_cache != null && DateTime.UtcNow - _cacheUtc < TimeSpan.FromMinutes(2))
                    return _cache;
            }

            // ReadNow runs outside the lock so slow WMI or SPD work does not block PeekCached; two
            // threads with a stale cache may both read, and the last write wins.
            var fresh = ReadNow();
            lock (Sync)
            {
                _cache = fresh;
                _cacheUtc = DateTime.UtcNow;
            }
            return fresh;
        }
        catch
        {
            // ReadNow catches its own failures, so this fallback runs only when something else in
            // the try throws; its WMI-only result is not cached.
            try
            {
                var missing = Miss();
                var wmi = ReadWmi(missing);
                return new RamIdentityReport { Modules = wmi, SpdRead = false };
            }
            catch
            {
                return Empty();
            }
        }
    }

    public static RamIdentityReport ReadNow()
    {
        try
        {
            var missing = Miss();
            var wmi = ReadWmi(missing);
            // Highest configured clock among WMI rows, e.g. rows at 4800 and 6000 give 6000; SPD
            // decoding uses it when no overclock profile supplies a speed.
            uint hintMhz = 0;
            foreach (var m in wmi)
                if (m != null && m.ConfiguredMhz > hintMhz)
                    hintMhz = m.ConfiguredMhz;

            // Null when SPD is off, busy, has no driver or bus, or finds nothing; Merge then
            // returns the WMI list unchanged.
            var spd = TryReadSpd(missing, hintMhz);
            return Merge(wmi, spd, missing);
        }
        catch
        {
            try
            {
                var missing = Miss();
                var wmi = ReadWmi(missing);
                return new RamIdentityReport { Modules = wmi, SpdRead = false };
            }
            catch
            {
                return Empty();
            }
        }
    }

    private static string Miss()
    {
        try
        {
            // Uses English text when the lookup is blank or echoes the key back.
            var m = LangExtension.Get("ram_id_not_found", null);
            return string.IsNullOrWhiteSpace(m) || m == "ram_id_not_found" ? "Not found" : m;
        }
        catch
        {
            return "Not found";
        }
    }

    /// <summary>
    /// One identity per WMI row; a WMI failure ends the loop and returns the rows read so far,
    /// possibly none.
    /// </summary>
    private static List<RamModuleIdentity> ReadWmi(string missing)
    {
        var list = new List<RamModuleIdentity>();
        try
        {
            using var searcher = new ManagementObjectSearcher(WmiRamQuery());
            // Counts rows from 1 for a "DIMM n" slot name, used when both DeviceLocator and
            // BankLabel are blank.
            int slot = 0;
            foreach (ManagementObject obj in searcher.Get())
            {
                slot++;
                var locator = Clean(obj["DeviceLocator"]);
                var bank = Clean(obj["BankLabel"]);
                var manu = Clean(obj["Manufacturer"]);
                var part = PreferSku(Clean(obj["PartNumber"]), WmiProp(obj, "SKU"));
                var serial = WmiProp(obj, "SerialNumber");
                var speed = ToUint(obj["Speed"]);
                var cfg = ToUint(obj["ConfiguredClockSpeed"]);
                // Speed stands in when ConfiguredClockSpeed is 0.
                var cfgMhz = cfg > 0 ? cfg : speed;
                // Bytes to GiB, e.g. 17179869184 bytes gives 16.0.
                float capGb = (float)ToUlong(obj["Capacity"]) / 1_073_741_824f;
                float density = DensityFromModuleGb(capGb);

                string dram = missing;
                RamKitHint kit;
                // The serial is appended so kit tokens in either field match; CL is unknown from
                // WMI, so 0 is passed.
                if (RamKitCatalog.TryHint(manu, part + " " + serial, cfgMhz, 0, density, out kit))
                {
                    if (!string.IsNullOrWhiteSpace(kit.DramMaker)) dram = kit.DramMaker;
                }

                RamDieParts parts;
                try
                {
                    // With no kit hint, the module maker is passed as the DRAM maker. Stepping is
                    // unknown and the die count is 1, and the DDR5 flag is set when the clock is
                    // at least 4800.
                    parts = RamDieGuess.Build(dram == missing ? manu : dram, part, manu + " " + serial, null, density, 1, cfgMhz, 0, cfgMhz >= 4800, missing);
                }
                catch
                {
                    // Keeps one failing guess from dropping the row; the die then shows the
                    // missing marker.
                    parts = new RamDieParts(missing, "", "", "");
                }

                // Revision is always missing from WMI, and ConfiguredMhz keeps the raw
                // ConfiguredClockSpeed (0 when WMI gave none), not the Speed fallback.
                list.Add(new RamModuleIdentity
                {
                    Slot = First(locator, bank, "DIMM " + slot),
                    ModuleMaker = OrMiss(manu, missing),
                    PartNumber = OrMiss(part, missing),
                    Revision = missing,
                    DramMaker = dram,
                    Die = OrMiss(parts.DieName.Length > 0 ? parts.DieName : parts.Display, missing),
                    IcPart = parts.IcPart,
                    DensityText = string.IsNullOrWhiteSpace(parts.Density)
                        ? (density > 0 ? density.ToString("0", CultureInfo.InvariantCulture) + " Gb" : "")
                        : parts.Density,
                    Profiles = FormatProfiles(speed, cfg, false, false, missing),
                    Source = "WMI",
                    ConfiguredMhz = cfg
                });
            }
        }
        catch
        {
        }
        return list;
    }

    private static List<RamModuleIdentity>? TryReadSpd(string missing, uint hintMhz)
    {
        if (_spdDisabled) return null;
        // Gives up rather than wait longer than 1.5 s for another thread's SPD read; the finally
        // below runs only after the gate was taken.
        if (!Monitor.TryEnter(SpdGate, 1500)) return null;
        try
        {
            bool ok;
            // An exception from the driver check disables SPD for good, but a plain "not
            // installed" does not, so a later call retries.
            try { ok = LibreHardwareMonitor.PawnIo.PawnIo.IsInstalled; }
            catch { _spdDisabled = true; return null; }
            if (!ok) return null;

            if (!TryDetectSmBuses())
                return null;

            IEnumerable<SMBusInterface>? buses = null;
            try
            {
                buses = SMBusManager.RegisteredSMBuses;
            }
            catch
            {
                _spdDisabled = true;
                return null;
            }
            if (buses == null) return null;

            var results = new List<RamModuleIdentity>();
            foreach (var bus in buses)
            {
                if (bus == null) continue;
                // SPD EEPROM addresses 0x50 to 0x57, one per slot on each bus.
                for (byte addr = 0x50; addr <= 0x57; addr++)
                {
                    // A failure at one address is ignored so the remaining slots are still read.
                    try
                    {
                        var module = TryReadOneSpd(bus, addr, missing, hintMhz);
                        if (module != null) results.Add(module);
                    }
                    catch
                    {
                    }
                }
            }

            // Null instead of an empty list, so Merge keeps the WMI report as it is.
            return results.Count > 0 ? results : null;
        }
        catch
        {
            _spdDisabled = true;
            return null;
        }
        finally
        {
            try { Monitor.Exit(SpdGate); }
            catch { }
        }
    }

    [System.Diagnostics.DebuggerStepThrough]
    [System.Diagnostics.DebuggerNonUserCode]
    private static bool TryDetectSmBuses()
    {
        // Detection is skipped when buses are already registered; DetectSMBuses runs only when the
        // list is empty, null or unreadable.
        try
        {
            var list = SMBusManager.RegisteredSMBuses;
            if (list != null)
            {
                // Returns on the first element; the loop only tests whether the list is empty.
                foreach (var _ in list)
                    return true;
            }
        }
        catch
        {
        }

        try
        {
            // Returns true even when detection registers no bus; TryReadSpd then iterates an empty
            // list and returns null.
            SMBusManager.DetectSMBuses();
            return true;
        }
        catch
        {
            _spdDisabled = true;
            return false;
        }
    }

    private static RamModuleIdentity? TryReadOneSpd(SMBusInterface bus, byte addr, string missing, uint hintMhz)
    {
        SPDAccessor? acc;
        try
        {
            // default(SPDMemoryType) is passed as the memory type; IsValid false means no usable
            // SPD at this address.
            var det = new SPDDetector(bus, addr, default(SPDMemoryType));
            if (!det.IsValid) return null;
            acc = det.Accessor;
        }
        catch
        {
            return null;
        }

        if (acc == null) return null;

        // A failed update is ignored; the reads below go through Safe and come back empty or null.
        try { acc.Update(UpdateParts.All); }
        catch { }

        // Tries pages 0, 1 and 2 in order and ignores failures; TryStepping repeats the page 1 and
        // 2 switches before its own read.
        TryChangePage(acc, PageData.Page0);
        TryChangePage(acc, PageData.Page1);
        TryChangePage(acc, PageData.Page2);

        var pn = Clean(Safe(acc.ModulePartNumber));
        var mod = Clean(Safe(acc.GetModuleManufacturerString));
        var drm = Clean(Safe(acc.GetDRAMManufacturerString));
        // The cast selects the object overload of Safe, so FormatRev can tell a byte from other
        // types.
        var rev = FormatRev(Safe(() => (object?)acc.ModuleRevisionCode()));
        var extra = ReadExtraAscii(acc);
        byte? spdStep = TryStepping(acc, extra);
        bool isDdr5 = IsDdr5(acc);
        float densityRaw = TryDensity(acc, isDdr5);
        int dieCountPkg = TryDieCount(acc);
        var oc = SpdOcProfileReader.Read(acc, isDdr5);
        // A profile speed wins over the WMI hint: profile 6000 with hint 4800 gives 6000, and no
        // profile gives 4800.
        var cfgForModel = oc.Present && oc.Mt > 0 ? oc.Mt : hintMhz;
        var cl = oc.Cl;
        // Because && binds tighter than ||, EXPO comes from the parsed profile only when its Kind
        // is EXPO; both flags also fire when the token appears in manufacturer data or the 0x180
        // region.
        bool xmp = oc.Present || extra.Contains("XMP", StringComparison.OrdinalIgnoreCase) || HasAscii(acc, "XMP");
        bool expo = oc.Present && oc.Kind == "EXPO" || extra.Contains("EXPO", StringComparison.OrdinalIgnoreCase) || HasAscii(acc, "EXPO");

        RamDieParts parts;
        try
        {
            parts = RamDieGuess.Build(drm, pn, mod + " " + extra, spdStep, densityRaw, dieCountPkg, cfgForModel, cl, isDdr5, missing);
        }
        catch
        {
            parts = new RamDieParts(missing, "", "", "");
        }

        return new RamModuleIdentity
        {
            Slot = "SPD " + (addr - 0x50 + 1).ToString(CultureInfo.InvariantCulture),
            ModuleMaker = OrMiss(mod, missing),
            PartNumber = OrMiss(pn, missing),
            Revision = OrMiss(rev, missing),
            DramMaker = OrMiss(drm, missing),
            Die = parts.DieName.Length > 0 ? parts.DieName : parts.Display,
            IcPart = parts.IcPart,
            DensityText = parts.Density,
            Profiles = oc.Present && !string.IsNullOrWhiteSpace(oc.Text)
                ? oc.Text
                : FormatProfiles(0, cfgForModel, xmp, expo, missing),
            Source = "SPD",
            Pmic = acc.GetType().Name.Contains("DDR5", StringComparison.OrdinalIgnoreCase)
                ? DimmPmicReader.TryRead(bus, addr)
                : null
        };
    }

    /// <summary>
    /// Swallows failures, so callers read whatever page is current.
    /// </summary>
    private static void TryChangePage(SPDAccessor acc, PageData page)
    {
        try { acc.ChangePage(page); }
        catch { }
    }

    /// <summary>
    /// Pairs modules by list position, not slot name: WMI row i joins SPD module i, and extra
    /// entries on either side pass through alone.
    /// </summary>
    private static RamIdentityReport Merge(List<RamModuleIdentity> wmi, List<RamModuleIdentity>? spd, string missing)
    {
        wmi ??= new List<RamModuleIdentity>();
        if (spd == null || spd.Count == 0)
            return new RamIdentityReport { Modules = wmi, SpdRead = false };

        var merged = new List<RamModuleIdentity>();
        int n = Math.Max(wmi.Count, spd.Count);
        for (int i = 0; i < n; i++)
        {
            var w = i < wmi.Count ? wmi[i] : null;
            var s = i < spd.Count ? spd[i] : null;
            if (w == null && s == null) continue;

            merged.Add(new RamModuleIdentity
            {
                Slot = First(w?.Slot, s?.Slot),
                ModuleMaker = Prefer(w?.ModuleMaker, s?.ModuleMaker, missing),
                PartNumber = Prefer(w?.PartNumber, s?.PartNumber, missing),
                Revision = Prefer(s?.Revision, w?.Revision, missing),
                DramMaker = Prefer(s?.DramMaker, w?.DramMaker, missing),
                Die = RefineDie(Prefer(s?.Die, w?.Die, missing), w?.ConfiguredMhz ?? 0),
                IcPart = First(s?.IcPart, w?.IcPart),
                DensityText = First(s?.DensityText, w?.DensityText),
                Profiles = MergeProfiles(w?.Profiles, s?.Profiles, missing),
                Source = s != null ? "SPD" : "WMI",
                ConfiguredMhz = w?.ConfiguredMhz ?? 0,
                Pmic = s?.Pmic
            });
        }

        return new RamIdentityReport { Modules = merged, SpdRead = true };
    }

    /// <summary>
    /// Splits the ambiguous label by clock: 6800 or more becomes A-die, 1 to 5599 becomes M-die,
    /// and 5600–6799 or 0 stays unchanged.
    /// </summary>
    private static string RefineDie(string die, uint mhz)
    {
        if (string.IsNullOrWhiteSpace(die) || !die.Contains("A/M-die", StringComparison.Ordinal))
            return die;
        if (mhz >= 6800)
            return die.Replace("A/M-die", "A-die", StringComparison.Ordinal);
        if (mhz > 0 && mhz < 5600)
            return die.Replace("A/M-die", "M-die", StringComparison.Ordinal);
        return die;
    }

    /// <summary>
    /// For jedec 4800 and cfg 6000 (above 4944, the 3% margin) this gives "JEDEC 4800 · XMP / EXPO
    /// 6000 · active 6000".
    /// </summary>
    private static string FormatProfiles(uint jedecMhz, uint cfgMhz, bool xmp, bool expo, string missing)
    {
        var parts = new List<string>();
        if (jedecMhz > 0) parts.Add("JEDEC " + jedecMhz.ToString(CultureInfo.InvariantCulture));
        if (xmp && expo) parts.Add("XMP / EXPO");
        else if (xmp) parts.Add("XMP");
        else if (expo) parts.Add("EXPO");
        else if (cfgMhz > jedecMhz * 1.03 && jedecMhz > 0)
            parts.Add("XMP / EXPO " + cfgMhz.ToString(CultureInfo.InvariantCulture));
        else if (!xmp && !expo && jedecMhz == 0 && cfgMhz == 0)
            parts.Add(missing);

        if (cfgMhz > 0 && jedecMhz > 0 && cfgMhz > jedecMhz * 1.03)
            parts.Add(LangOr("ram_id_active", "active") + " " + cfgMhz.ToString(CultureInfo.InvariantCulture));

        return parts.Count == 0 ? missing : string.Join(" · ", parts);
    }

    /// <summary>
    /// An SPD overclock label is appended to a JEDEC WMI label, e.g. "JEDEC 4800" and "EXPO 6000
    /// CL30" give "JEDEC 4800 · EXPO 6000 CL30"; otherwise the WMI text wins when present.
    /// </summary>
    private static string MergeProfiles(string? wmi, string? spd, string missing)
    {
        if (!IsMiss(spd, missing))
        {
            if (spd!.Contains("XMP", StringComparison.OrdinalIgnoreCase)
                || spd.Contains("EXPO", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsMiss(wmi, missing) && wmi!.Contains("JEDEC", StringComparison.Ordinal))
                    return wmi + " · " + spd;
                return spd;
            }
        }

        return Prefer(wmi, spd, missing);
    }

    /// <summary>
    /// Keeps printable ASCII from the first 0x28 manufacturer-specific bytes and drops other bytes,
    /// so separate text runs join; the result feeds token searches and the IC regex.
    /// </summary>
    private static string ReadExtraAscii(SPDAccessor acc)
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            for (ushort i = 0x000; i < 0x28; i++)
            {
                byte b = acc.ManufacturerSpecificData(i);
                if (b is >= 0x20 and < 0x7F) sb.Append((char)b);
            }
        }
        catch { }
        return sb.ToString();
    }

    /// <summary>
    /// Scans 0x180–0x1BF in 16-byte windows stepped by 8, so a token that crosses one window's end
    /// is whole in the next; the last window reads up to 0x1C7.
    /// </summary>
    private static bool HasAscii(SPDAccessor acc, string token)
    {
        try
        {
            var sb = new System.Text.StringBuilder(64);
            for (ushort off = 0x180; off < 0x1C0; off += 0x08)
            {
                sb.Clear();
                for (ushort j = 0; j < 16; j++)
                {
                    byte b = acc.At((ushort)(off + j));
                    // Non-printable bytes become spaces so tokens are not joined across them.
                    sb.Append(b >= 0x20 && b < 0x7F ? (char)b : ' ');
                }
                if (sb.ToString().Contains(token, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch { }
        return false;
    }

    private static float TryDensity(SPDAccessor acc, bool isDdr5)
    {
        try
        {
            // Byte 4 indexes a fixed table, e.g. DDR5 low five bits 4 give 16 and other types' low
            // nibble 6 gives 16; unlisted codes give 0, meaning unknown.
            byte e3 = acc.At(0x004);
            if (isDdr5)
            {
                int d = e3 & 0x1F;
                return d switch { 1 => 4, 2 => 8, 3 => 12, 4 => 16, 5 => 24, 6 => 32, 7 => 48, 8 => 64, _ => 0 };
            }

            switch (e3 & 0x0F)
            {
                case 4: return 4;
                case 5: return 8;
                case 6: return 16;
                case 7: return 32;
                default: return 0;
            }
        }
        catch { return 0; }
    }

    private static int TryDieCount(SPDAccessor acc)
    {
        try
        {
            // Bits 5–7 of byte 4, e.g. 0x64 gives 3, which maps to 4 dies; codes 6 and 7 fall to
            // 1.
            int pg = (acc.At(0x004) >> 5) & 0x07;
            int die = pg switch { 0 => 1, 1 => 2, 2 => 2, 3 => 4, 4 => 8, 5 => 16, _ => 1 };
            if (die <= 0)
                die = ((acc.At(0x006) >> 4) & 0x07) + 1;
            return die;
        }
        catch { return 1; }
    }

    /// <summary>
    /// Reads byte 0x22A on DDR5 or 0x160 otherwise and accepts an ASCII letter. Otherwise it takes
    /// the letter from an IC part in the manufacturer text, and the result is the letter's code,
    /// e.g. 'M' gives 77.
    /// </summary>
    private static byte? TryStepping(SPDAccessor acc, string extra)
    {
        try
        {
            TryChangePage(acc, PageData.Page1);
            TryChangePage(acc, PageData.Page2);

            byte raw = IsDdr5(acc) ? acc.At(0x22A) : acc.At(0x160);
            if (IsSteppingByte(raw))
                return raw;

            var fromText = LetterFromIcText(extra);
            if (fromText != null)
                return (byte)fromText.Value;
        }
        catch { }
        return null;
    }

    private static bool IsDdr5(SPDAccessor acc)
    {
        try
        {
            // Type test, then type name, then the reported memory type; if MemoryType throws, only
            // the name test decides.
            if (acc is DDR5Accessor) return true;
            if (acc.GetType().Name.Contains("DDR5", StringComparison.OrdinalIgnoreCase))
                return true;
            var mt = acc.MemoryType().ToString();
            return mt.Contains("DDR5", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return acc.GetType().Name.Contains("DDR5", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Accepts ASCII letters of either case only.
    /// </summary>
    private static bool IsSteppingByte(byte raw)
    {
        if ((raw >= (byte)'A' && raw <= (byte)'Z') || (raw >= (byte)'a' && raw <= (byte)'z'))
            return true;
        return false;
    }

    private static char? LetterFromIcText(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Spaces are removed so a spaced part still matches; "HMCG88M" captures M, and the letter
        // is returned upper-cased.
        var m = System.Text.RegularExpressions.Regex.Match(
            text.Replace(" ", ""),
            @"H5CG[346D56][468]([MABCDEJ])|HMCG\d{2}([MABCDEJ])",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!m.Success) return null;
        var g = !string.IsNullOrEmpty(m.Groups[1].Value) ? m.Groups[1].Value : m.Groups[2].Value;
        return char.ToUpperInvariant(g[0]);
    }

    /// <summary>
    /// A byte prints as two hex digits, e.g. 11 gives "0x0B"; 0, "0" and null give empty so OrMiss
    /// shows the missing marker.
    /// </summary>
    private static string FormatRev(object? raw)
    {
        if (raw == null) return "";
        if (raw is byte b)
            return b == 0 ? "" : "0x" + b.ToString("X2", CultureInfo.InvariantCulture);
        var s = raw.ToString()?.Trim() ?? "";
        return s is "" or "0" ? "" : s;
    }

    /// <summary>
    /// Any exception or null read becomes empty, so one unreadable SPD field never aborts the
    /// module.
    /// </summary>
    private static string Safe(Func<string> read)
    {
        try { return read() ?? ""; }
        catch { return ""; }
    }

    private static object? Safe(Func<object?> read)
    {
        try { return read(); }
        catch { return null; }
    }

    /// <summary>
    /// Null, blank and "NULL" in any case become empty; other values lose whitespace and then NUL
    /// and space characters at both ends.
    /// </summary>
    private static string Clean(object? value)
    {
        var s = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "";
        if (s.Length == 0 || s.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return "";
        return s.Trim('\0', ' ');
    }

    private static uint ToUint(object? value)
    {
        // Non-numeric or out-of-range values give 0, which callers treat as unknown.
        try { return Convert.ToUInt32(value ?? 0, CultureInfo.InvariantCulture); }
        catch { return 0; }
    }

    private static ulong ToUlong(object? value)
    {
        try { return Convert.ToUInt64(value ?? 0, CultureInfo.InvariantCulture); }
        catch { return 0; }
    }

    /// <summary>
    /// Tolerant size ranges, e.g. 31.9 GiB gives 16 and 12 GiB gives 0; 32 GiB modules are mapped
    /// to 16, not 32.
    /// </summary>
    private static float DensityFromModuleGb(float moduleGb)
    {
        if (moduleGb >= 14 && moduleGb < 20) return 16;
        if (moduleGb >= 30 && moduleGb < 40) return 16;
        if (moduleGb >= 7 && moduleGb < 10) return 8;
        if (moduleGb >= 22 && moduleGb < 28) return 24;
        return 0;
    }

    private static string WmiRamQuery() =>
        "SELECT DeviceLocator, BankLabel, Manufacturer, PartNumber, SKU, SerialNumber, Speed, ConfiguredClockSpeed, Capacity FROM Win32_PhysicalMemory";

    private static string WmiProp(ManagementObject obj, string name)
    {
        try { return Clean(obj[name]); }
        catch { return ""; }
    }

    /// <summary>
    /// A kit-like SKU replaces PartNumber unless PartNumber also looks like one; otherwise the
    /// first non-blank of the two wins.
    /// </summary>
    private static string PreferSku(string pn, string sku)
    {
        if (LooksLikeRamSku(sku))
            return LooksLikeRamSku(pn) ? pn : sku;
        return First(pn, sku);
    }

    private static bool LooksLikeRamSku(string s) =>
        !string.IsNullOrWhiteSpace(s)
        && (s.Contains("PVV", StringComparison.OrdinalIgnoreCase)
            || s.Contains("C30", StringComparison.OrdinalIgnoreCase)
            || s.Contains("C32", StringComparison.OrdinalIgnoreCase)
            || s.Contains("C36", StringComparison.OrdinalIgnoreCase)
            || s.Contains("F5-", StringComparison.OrdinalIgnoreCase)
            || s.Contains("CMK", StringComparison.OrdinalIgnoreCase)
            || s.Contains("KF5", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Empty when every value is blank.
    /// </summary>
    private static string First(params string[] values)
    {
        foreach (var v in values)
            if (!string.IsNullOrWhiteSpace(v)) return v;
        return "";
    }

    private static string OrMiss(string value, string missing) =>
        string.IsNullOrWhiteSpace(value) ? missing : value;

    private static bool IsMiss(string? value, string missing) =>
        string.IsNullOrWhiteSpace(value) || value == missing;

    /// <summary>
    /// Falls back to the missing marker when neither value has content.
    /// </summary>
    private static string Prefer(string? a, string? b, string missing)
    {
        if (!IsMiss(a, missing)) return a!;
        if (!IsMiss(b, missing)) return b!;
        return missing;
    }

    /// <summary>
    /// Same echo-the-key rule as Miss, but not wrapped in a try.
    /// </summary>
    private static string LangOr(string key, string fallback)
    {
        var v = LangExtension.Get(key, null);
        return string.IsNullOrWhiteSpace(v) || v == key ? fallback : v;
    }
}

/// <summary>Kit lookup by honest label (WMI + SPD).</summary>
internal static class RamKitCatalog
{
    /// <summary>
    /// Rules run in a fixed order and the first match wins, so a blob matching IsPatriot at 6000
    /// never reaches the F5 checks; any exception yields false with a default hint.
    /// </summary>
    public static bool TryHint(string maker, string partNumber, uint mhz, uint cl, float densityGb, out RamKitHint hint)
    {
        hint = default;
        try
        {
            var m = (maker ?? "").Trim();
            var pn = (partNumber ?? "").Trim();
            // Maker and part are joined and upper-cased so a token in either field matches.
            var blob = (m + " " + pn).ToUpperInvariant();

            // IsAround also matches when the part number carries the speed text, even when mhz is
            // 0.
            if (IsPatriot(blob) && IsAround(mhz, 6000, pn, "6000"))
            {
                hint = Hynix16(PatriotDie(blob, cl, mhz));
                return true;
            }

            if (IsPatriot(blob) && (IsAround(mhz, 6400, pn, "6400") || IsAround(mhz, 6800, pn, "6800")))
            {
                hint = Hynix16("A-die");
                return true;
            }

            if (Has(blob, "F5-6000J30") || Has(blob, "F5-6400") || Has(blob, "F5-6800"))
            {
                hint = Hynix16("A-die");
                return true;
            }

            if (Has(blob, "F5-6000J36") || Has(blob, "F5-5600") || Has(blob, "F5-5200"))
            {
                hint = Hynix16("A/M-die");
                return true;
            }

            if (Has(blob, "CMK") || Has(blob, "CMH") || Has(blob, "CMP") || Has(blob, "CMT"))
            {
                // Inside this prefix group a series token picks the helper; blobs with none of V5,
                // HX5, V3 or V4 fall through to later rules.
                if (Has(blob, "V5") || Has(blob, "HX5"))
                {
                    hint = Hynix16(mhz >= 6400 ? "A-die" : "A/M-die");
                    return true;
                }
                if (Has(blob, "V3"))
                {
                    hint = Micron(densityGb > 0 ? densityGb : 16);
                    return true;
                }
                if (Has(blob, "V4"))
                {
                    hint = Samsung(densityGb > 0 ? densityGb : 16);
                    return true;
                }
            }

            if (Has(blob, "KF5") || Has(blob, "KF556") || Has(blob, "KF560"))
            {
                // Single letters are tested anywhere in the blob in the order H, M, S; the H test
                // is skipped for blobs with KINGSTON, whose own letters include S, so those blobs
                // without M reach Samsung.
                if (blob.Contains('H') && !Has(blob, "KINGSTON"))
                    hint = Hynix16(mhz >= 6400 ? "A-die" : "A/M-die");
                else if (blob.Contains('M'))
                    hint = Micron(16);
                else if (blob.Contains('S'))
                    hint = Samsung(16);
                else
                    hint = Hynix16("A/M-die");
                return true;
            }

            if (Has(blob, "CRUCIAL") || Has(blob, "CT16G60") || Has(blob, "CT32G60") || Has(blob, "CP2K") || Has(blob, "BL2K"))
            {
                hint = Micron(densityGb > 0 ? densityGb : 16);
                return true;
            }

            if (Has(blob, "ADATA") || Has(blob, "LANCER") || Has(blob, "AX5U"))
            {
                hint = Hynix16(mhz >= 6400 ? "A-die" : "A/M-die");
                return true;
            }

            if (Has(blob, "T-CREATE") || Has(blob, "T-FORCE") || Has(blob, "FF3D") || Has(blob, "FF5D"))
            {
                hint = Hynix16(mhz >= 6400 ? "A-die" : "A/M-die");
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Always reports 16 Gb, whatever density was measured.
    /// </summary>
    private static RamKitHint Hynix16(string die) => new("SK Hynix", die, "H5CG48?EBDX014", "16 Gb");

    private static RamKitHint Micron(float gb) => new("Micron", "", "", gb > 0 ? gb.ToString("0", CultureInfo.InvariantCulture) + " Gb" : "");

    /// <summary>
    /// A die name is given only for densities between 7 and 9, that is 8.
    /// </summary>
    private static RamKitHint Samsung(float gb) => new("Samsung", gb is > 7 and < 9 ? "B-die" : "", "", gb > 0 ? gb.ToString("0", CultureInfo.InvariantCulture) + " Gb" : "");

    /// <summary>
    /// With cl 0, as ReadWmi passes, only part tokens and mhz decide, e.g. a C36 blob at 6000 gives
    /// A/M-die.
    /// </summary>
    private static string PatriotDie(string blob, uint cl, uint mhz)
    {
        if (cl > 0 && cl <= 32) return "A-die";
        if (Has(blob, "C30") || Has(blob, "C32")) return "A-die";
        if (Has(blob, "C36") || (cl >= 36 && mhz >= 5600 && mhz <= 6200)) return "A/M-die";
        if (mhz >= 6400) return "A-die";
        return "A/M-die";
    }

    private static bool IsPatriot(string blob) =>
        Has(blob, "PATRIOT") || Has(blob, "VIPER") || Has(blob, "PVV") || Has(blob, "PVVR")
        || Has(blob, "PVE") || Has(blob, "PDP SYSTEMS") || Has(blob, "6000 SERIES") || Has(blob, "6400 SERIES")
        || Has(blob, "5600 SERIES") || Has(blob, "6000SERIES");

    /// <summary>
    /// A ±200 window, e.g. 5800 to 6200 matches target 6000.
    /// </summary>
    private static bool IsAround(uint mhz, uint target, string pn, string token)
    {
        if (Has(pn.ToUpperInvariant(), token)) return true;
        return mhz >= target - 200 && mhz <= target + 200;
    }

    private static bool Has(string blob, string token) =>
        blob.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
}

/// <summary>
/// Empty strings replace nulls so readers can test fields without null checks.
/// </summary>
internal readonly struct RamKitHint
{
    public RamKitHint(string dramMaker, string dieName, string icPart, string density)
    {
        DramMaker = dramMaker ?? "";
        DieName = dieName ?? "";
        IcPart = icPart ?? "";
        Density = density ?? "";
    }

    public string DramMaker { get; }
    public string DieName { get; }
    public string IcPart { get; }
    public string Density { get; }
}
