/*
 * Gathers a one-shot hardware report for memory tuning and returns it as one JSON document plus a
 * list of section summaries. The report holds CPU identity, firmware SMBIOS memory records, PCI
 * IDs, vendor register blocks read through the PawnIO driver, decoded timings, optional SPD
 * identity and sensor readings. Collect serializes callers and hands off to CollectCore, which
 * reads metadata first because the RAM type and laptop flag feed the platform key. Section readers
 * return a JSON object and a summary together, and Add appends both. Register reads take the
 * system-wide Global\Access_PCI mutex, and the umc and mchbar reads are capped at 3000 ms each.
 * Read failures end up as a section status or an empty result rather than an exception.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using LibreHardwareMonitor.PawnIo;
using Microsoft.Win32;
using lanneren.Core;

namespace lanneren.Services.BiosTune.HwDump;

internal static class HwDumpCollector
{
    public static string Schema = new(new[] {
        (char)(1279053401 ^ 1279053361), (char)(651671714 ^ 651671765),
        (char)(1272377286 ^ 1272377250), (char)(1338634914 ^ 1338634967),
        (char)(760634423 ^ 760634458), (char)(663806022 ^ 663806006),
        (char)(1312878421 ^ 1312878458), (char)(1025624926 ^ 1025624943) });
    /// <summary>
    /// Checked only by ReadUmc and ReadMchbar. CollectCore gives each of them a freshly started
    /// stopwatch, so each section is capped separately rather than the dump as a whole.
    /// </summary>
    private const int BudgetMs = 3000;
    // Exactly one dump at a time. A user hammering the export button must not
    // stack several 3-second budgets on each other or hold the PCI mutex twice.
    private static readonly object Gate = new();

    /// <summary>
    /// ReadSmbiosMemory calls this twice: first with a null buffer and size 0 to learn the needed
    /// size, then with a buffer of exactly that size.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint id, byte[]? buffer, uint size);

    /// <summary>
    /// includeModules controls both the per-module WMI list in meta and the SPD identity in
    /// decoded. Concurrent callers wait on the lock and run one after another, and each gets its
    /// own result.
    /// </summary>
    public static HwDumpResult Collect(bool includeModules)
    {
        lock (Gate) return CollectCore(includeModules);
    }

    private static string T(string key, string fallback)
        => LangExtension.Get(key, fallback);

    private static HwDumpResult CollectCore(bool includeModules)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var cpu = HwDumpWhitelist.CpuId();
        var sections = new List<HwDumpSection>();
        var json = new JsonArray();
        // SafeBool turns an exception from the install check into false, so a failing check just
        // turns every driver section into no_driver.
        bool pawnOk = SafeBool(PawnIoInstaller.IsInstalled);

        // Runs first so that the WMI memory type it reports can serve as the fallback when SMBIOS
        // yields no populated type-17 record.
        var meta = ReadMeta(cpu, includeModules, out string ramTypeWmi, out bool laptop);
        var slots = ReadSmbiosMemory(out int memType);
        // The SMBIOS type wins when nonzero. Otherwise the first nonzero WMI SMBIOSMemoryType
        // string is parsed, e.g. memType 0 with ramTypeWmi "26" gives RamType(26), and an empty
        // string parses to 0.
        string ramType = HwDumpWhitelist.RamType(memType != 0 ? memType : TypeOf(ramTypeWmi));
        meta["ram_type"] = ramType;
        meta["pawnio"] = pawnOk;

        // Unlike QuickPlatform, the RAM type here may come from the WMI fallback, so the two keys
        // can differ when SMBIOS reports no type.
        string key = HwDumpWhitelist.PlatformKey(cpu, ramType, laptop);

        // Status is only ok or skipped, because ReadSmbiosMemory swallows its own exceptions and
        // returns an empty list on failure.
        Add(json, sections, Items("smbios", slots.Count > 0 ? "ok" : "skipped",
            slots.Count > 0 ? "" : "SMBIOS bez tabel pamięci", slots));

        // The PnP IDs need no driver and name the host bridge and the memory-related devices.
        Add(json, sections, Items("pci", "ok", "", ReadPciIds()));

        // Filled by AddDecodedTimings and AddModuleIdentity. Both swallow failures, so this object
        // may stay empty.
        var decoded = new JsonObject();

        // AMD gets pm_table, umc and msr, and Intel gets mchbar and msr. Any other vendor gets no
        // register sections. Without PawnIO, each planned section is still listed as no_driver so
        // the report shows what was missing.
        if (cpu.Vendor == HwVendor.Amd)
        {
            Add(json, sections, pawnOk ? ReadPmTable() : NoDriver("pm_table"));
            // A new stopwatch per section makes the budget count from the start of this read.
            Add(json, sections, pawnOk ? ReadUmc(System.Diagnostics.Stopwatch.StartNew()) : NoDriver("umc"));
            // The module string is handed unchanged to PawnIoBlob.TryOpen, which picks the PawnIO
            // module to load.
            Add(json, sections, pawnOk ? ReadMsr("lhm:LibreHardwareMonitor.Resources.PawnIo.AMDFamily17.bin", HwDumpWhitelist.AmdMsr) : NoDriver("msr"));
        }
        else if (cpu.Vendor == HwVendor.Intel)
        {
            Add(json, sections, pawnOk ? ReadMchbar(cpu, System.Diagnostics.Stopwatch.StartNew()) : NoDriver("mchbar"));
            Add(json, sections, pawnOk ? ReadMsr("lhm:LibreHardwareMonitor.Resources.PawnIo.IntelMSR.bin", HwDumpWhitelist.IntelMsr) : NoDriver("msr"));
        }

        // Decoded values next to the raw blocks, so a report also answers
        // “what did you actually set?”.
        if (pawnOk) AddDecodedTimings(decoded);
        // When modules are excluded, the spd entry goes into the summaries only, not into the JSON
        // sections array.
        if (includeModules) AddModuleIdentity(decoded);
        else sections.Add(new HwDumpSection("spd", "skipped", T("bt_hd_spd_off", "wyłączone przez Ciebie"), 0));

        Add(json, sections, ReadSensors());

        // The UTC timestamp is formatted with the invariant culture and a literal Z, and the
        // reference block starts with source "none" and no fields.
        var doc = new JsonObject
        {
            ["schema"] = "hwdump/1",
            ["id"] = Guid.NewGuid().ToString("D"),
            ["created"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
            ["app"] = AppVersion(),
            ["platform"] = key,
            ["meta"] = meta,
            ["sections"] = json,
            ["decoded"] = decoded,
            ["reference"] = new JsonObject { ["source"] = "none", ["fields"] = new JsonObject() },
        };

        // CpuName and Board are read back from meta. If WMI returned nothing, the keys are absent:
        // null plus " " plus null gives " ", which Trim turns into "".
        return new HwDumpResult
        {
            Json = doc,
            PlatformKey = key,
            Laptop = laptop,
            PawnIo = pawnOk,
            Cpu = cpu,
            CpuName = meta["cpu_name"]?.GetValue<string>() ?? "",
            Board = (meta["board_vendor"]?.GetValue<string>() + " " + meta["board_model"]?.GetValue<string>()).Trim(),
            RamType = ramType,
            Sections = sections,
        };
    }

    /// <summary>
    /// Read before a dump is taken, so the confirmation can name the platform.
    /// </summary>
    public static (string Key, bool Laptop, HwCpuId Cpu) QuickPlatform()
    {
        // Needs no driver and builds no meta, so it stays cheap enough to run before the
        // confirmation.
        var cpu = HwDumpWhitelist.CpuId();
        // Only memType is used, and the record list is discarded.
        ReadSmbiosMemory(out int memType);

        bool laptop = false;
        bool battery = false;
        Wmi("SELECT ChassisTypes FROM Win32_SystemEnclosure", o =>
        {
            // Chassis codes 8–12, 14 and 30–32 count as portable, the same set ReadMeta uses.
            if (o["ChassisTypes"] is ushort[] types &&
                types.Any(t => t is >= 8 and <= 12 or 14 or >= 30 and <= 32)) laptop = true;
            // Returning false stops the query after the first enclosure.
            return false;
        });
        // Any Win32_Battery instance at all marks the machine as a laptop, and the query stops
        // after the first one.
        Wmi("SELECT Name FROM Win32_Battery", _ => { battery = true; return false; });

        bool l = laptop || battery;
        // No WMI fallback here, so memType 0 is passed to RamType as is.
        return (HwDumpWhitelist.PlatformKey(cpu, HwDumpWhitelist.RamType(memType), l), l, cpu);
    }

    /// <summary>
    /// Appends the JSON object and the summary in the same call, so both lists keep the same order
    /// for sections added this way.
    /// </summary>
    private static void Add(JsonArray json, List<HwDumpSection> list, (JsonObject o, HwDumpSection s) t)
    {
        json.Add(t.o);
        list.Add(t.s);
    }

    /// <summary>
    /// The note is written only when non-empty and the body only when non-null, so skipped or
    /// denied sections carry just name, status and perhaps a note. count goes into the summary
    /// only.
    /// </summary>
    private static (JsonObject, HwDumpSection) Section(string name, string status, string note, JsonNode? body, string bodyKey, int count)
    {
        var o = new JsonObject { ["name"] = name, ["status"] = status };
        if (!string.IsNullOrEmpty(note)) o["note"] = note;
        if (body != null) o[bodyKey] = body;
        return (o, new HwDumpSection(name, status, note, count));
    }

    private static (JsonObject, HwDumpSection) NoDriver(string name)
        => Section(name, "no_driver", T("bt_hd_no_pawn", "wymaga sterownika PawnIO"), null, "values", 0);

    /// <summary>
    /// Copies the strings into a JsonArray stored under "items", and the count is the list length.
    /// </summary>
    private static (JsonObject, HwDumpSection) Items(string name, string status, string note, List<string> items)
    {
        var arr = new JsonArray();
        foreach (var it in items) arr.Add(it);
        return Section(name, status, note, arr, "items", items.Count);
    }

    /// <summary>
    /// Uppercase hex without padding, e.g. 255 gives "0xFF" and 0 gives "0x0".
    /// </summary>
    private static string Hex(ulong v) => "0x" + v.ToString("X", System.Globalization.CultureInfo.InvariantCulture);

    private static bool SafeBool(Func<bool> f)
    {
        try
        {
            return f();
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Waits at most 150 ms. AbandonedMutexException means the wait acquired the mutex after its
    /// previous owner exited without releasing it, so the caller now owns it and true is returned.
    /// </summary>
    private static bool TryHoldPci(System.Threading.Mutex m)
    {
        try
        {
            return m.WaitOne(150);
        }
        catch (System.Threading.AbandonedMutexException)
        {
            return true;
        }
    }

    private static (JsonObject, HwDumpSection) ReadPmTable()
    {
        try
        {
            if (!HardwareDataCollector.HasInstance)
                return Section("pm_table", "skipped", T("bt_hd_no_lhm", "czujniki jeszcze się nie uruchomiły"), null, "values", 0);

            // A false return means the table could not be read. The summary then gets status
            // denied with no values.
            if (!HardwareDataCollector.Instance.TryReadRawPmTable(512, out uint version, out long[] longs))
                return Section("pm_table", "denied", T("bt_hd_pm_denied", "brak dostępu do tablicy SMU"), null, "values", 0);

            // Zero halves are skipped, the table is mostly padding.
            var obj = new JsonObject();
            int count = 0;
            // Each 64-bit entry is split into two 32-bit halves keyed by byte offset: entry i
            // covers offsets i*8 and i*8+4. For example, longs[3] = 0x0000000500000000 adds only
            // "0x1C" = "0x5", because the low half is zero.
            for (int i = 0; i < longs.Length; i++)
            {
                ulong v = (ulong)longs[i];
                uint lo = (uint)v, hi = (uint)(v >> 32);
                if (lo != 0) { obj[Hex((uint)(i * 8))] = Hex(lo); count++; }
                if (hi != 0) { obj[Hex((uint)(i * 8 + 4))] = Hex(hi); count++; }
            }

            // The version is added after Section has taken the count, so count covers only the
            // table values. The summary note is then replaced with the version in hex through a
            // with-copy of the record.
            var s = Section("pm_table", "ok", "", obj, "values", count);
            obj["version"] = Hex(version);
            return (obj, s.Item2 with { Note = "0x" + version.ToString("X", System.Globalization.CultureInfo.InvariantCulture) });
        }
        catch (Exception e)
        {
            // Only the exception type name is kept, not its message.
            return Section("pm_table", "error", e.GetType().Name, null, "values", 0);
        }
    }

    private static (JsonObject, HwDumpSection) ReadUmc(System.Diagnostics.Stopwatch sw)
    {
        // A named, machine-wide mutex that other programs touching PCI configuration space can
        // also hold.
        using var mtx = new System.Threading.Mutex(false, "Global\\Access_PCI");
        // If the mutex is not held, the method returns before the try block, so the finally block
        // never releases a mutex it does not own.
        if (!TryHoldPci(mtx))
            return Section("umc", "skipped", T("bt_hd_busy", "inny program monitorujący trzyma dostęp, spróbuj za chwilę"),
                null, "values", 0);

        // Declared outside the try so the finally block can close it. It stays null if the
        // constructor throws.
        AmdFamily17? drv = null;
        try
        {
            drv = new AmdFamily17();
            var obj = new JsonObject();
            int count = 0;
            int chip = 0;
            // One range of offsets read relative to the base of each populated instance.
            HwRange r = HwDumpWhitelist.UmcPerChannel;

            // Up to eight controller instances, 1 MiB apart in SMN space. One whose probe
            // register reads neither zero nor all ones is populated.
            for (uint i = 0; i < 8 && sw.ElapsedMilliseconds < BudgetMs; i++)
            {
                // Instance bases are 0x100000 apart and the probe sits at base|0x50200, e.g. i = 2
                // probes 0x250200.
                uint addr = i * 0x100000u;
                uint probe = drv.ReadSmn(addr | 0x50200u);
                if (probe == 0 || probe == uint.MaxValue) continue;
                chip++;

                // The budget is checked only between instances, so once an instance is found its
                // whole range is read. To is inclusive. Zero values are left out of the object and
                // out of count.
                for (uint off = r.From; off <= r.To; off += r.Step)
                {
                    uint v = drv.ReadSmn(addr | off);
                    if (v != 0) { obj[Hex(addr | off)] = Hex(v); count++; }
                }
            }

            // No instance answered, so the section is denied rather than ok with an empty body.
            if (chip == 0) return Section("umc", "denied", T("bt_hd_umc_none", "brak odpowiedzi kontrolera pamięci"), null, "values", 0);
            // The note carries the number of populated instances, e.g. "2 ch".
            return Section("umc", "ok", chip + " ch", obj, "values", count);
        }
        catch (Exception e)
        {
            return Section("umc", "error", e.GetType().Name, null, "values", 0);
        }
        finally
        {
            // Closing the driver and releasing the mutex are guarded separately, so a failure in
            // the first does not skip the second.
            try { drv?.Close(); } catch { }
            try { mtx.ReleaseMutex(); } catch { }
        }
    }

    private static (JsonObject, HwDumpSection) ReadMchbar(HwCpuId cpu, System.Diagnostics.Stopwatch sw)
    {
        IReadOnlyList<HwRange> ranges = HwDumpWhitelist.Mchbar(cpu);

        // Checked before the mutex is requested, so an unsupported generation never touches the
        // lock.
        if (ranges.Count == 0)
            return Section("mchbar", "skipped", T("bt_hd_mchbar_gen", "ta generacja nie ma jeszcze potwierdzonych zakresów"),
                null, "values", 0);

        // The PCI mutex is held for the whole read.
        using var mtx = new System.Threading.Mutex(false, "Global\\Access_PCI");
        if (!TryHoldPci(mtx))
            return Section("mchbar", "skipped", T("bt_hd_busy", "inny program monitorujący trzyma dostęp, spróbuj za chwilę"),
                null, "values", 0);

        try
        {
            var obj = new JsonObject();
            int count = 0;
            int miss = 0;

            foreach (var r in ranges)
                for (uint off = r.From; off <= r.To; off += r.Step)
                {
                    // break leaves only the current range. Each later range breaks on its first
                    // offset, so reading effectively stops once the budget is spent.
                    if (sw.ElapsedMilliseconds >= BudgetMs) break;
                    // A null result is a failed read, counted below as a miss.
                    var v = IntelImcTimingsReader.ReadQword(off);
                    // The 17th failed read abandons the whole section as denied and discards any
                    // values already gathered.
                    if (v == null) { if (++miss > 16) return Section("mchbar", "denied", T("bt_hd_mchbar_denied", "moduł MCHBAR odmówił odczytu"), null, "values", 0); continue; }
                    if (v.Value != 0) { obj[Hex(off)] = Hex(v.Value); count++; }
                }

            // Denied when no nonzero value was read at all.
            return Section("mchbar", count > 0 ? "ok" : "denied", "", obj, "values", count);
        }
        catch (Exception e)
        {
            return Section("mchbar", "error", e.GetType().Name, null, "values", 0);
        }
        finally
        {
            try { mtx.ReleaseMutex(); } catch { /* abandoned is fine here too */ }
        }
    }

    private static (JsonObject, HwDumpSection) ReadMsr(string module, uint[] list)
    {
        PawnIoBlob? blob = null;
        try
        {
            // On failure TryOpen returns null, and its reason text becomes the note of the denied
            // section.
            blob = PawnIoBlob.TryOpen(module, out string why);
            if (blob == null) return Section("msr", "denied", why, null, "values", 0);

            var obj = new JsonObject();
            int count = 0;
            foreach (uint reg in list)
            {
                // Registers in NeverMsr are skipped even when the vendor list names them.
                if (HwDumpWhitelist.NeverMsr.Contains(reg)) continue;
                var o = new ulong[1];
                // One register number in, one value out. Failed reads are silently left out, but
                // unlike MCHBAR a value of zero is recorded.
                if (blob.Execute("ioctl_read_msr", new ulong[] { reg }, o))
                {
                    obj[Hex(reg)] = Hex(o[0]);
                    count++;
                }
            }

            // Denied when no register could be read.
            return Section("msr", count > 0 ? "ok" : "denied", "", obj, "values", count);
        }
        catch (Exception e)
        {
            return Section("msr", "error", e.GetType().Name, null, "values", 0);
        }
        finally
        {
            // Runs on every path, including early returns and exceptions.
            blob?.Dispose();
        }
    }

    /// <summary>
    /// The decoded timings as the timings reader sees them, so a report answers
    /// "what did you actually set?" and not just "what are the straps stuck on".
    /// </summary>
    private static void AddDecodedTimings(JsonObject decoded)
    {
        try
        {
            var t = AmdUmcTimingsReader.TryRead();
            // A null result leaves decoded untouched.
            if (t == null) return;

            decoded["src"] = t.Source;
            // The frequency is rounded to a whole number.
            decoded["mt"] = Math.Round(t.FrequencyMt);

            // Every declared uint field; enumerating here means a new field needs no second edit.
            foreach (var f in typeof(AmdUmcTimings).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                // Only public instance uint fields are copied, under their lowercased names, e.g.
                // a field X holding 36 becomes "x": 36. Zero values are dropped.
                if (f.FieldType != typeof(uint)) continue;
                uint v = f.GetValue(t) is uint u ? u : 0;
                if (v != 0) decoded[f.Name.ToLowerInvariant()] = v;
            }

            // Written as 1 or 0 rather than a JSON boolean.
            decoded["ddr5"] = t.IsDdr5 ? 1 : 0;
            if (!string.IsNullOrEmpty(t.RefreshMode)) decoded["refresh"] = t.RefreshMode;
        }
        catch
        {
            // Advisory. The raw block is already in the report.
        }
    }

    /// <summary>
    /// What the sticks identify as, from the cached SPD decode. Decoded fields only,
    /// no raw bytes.
    /// </summary>
    private static void AddModuleIdentity(JsonObject decoded)
    {
        try
        {
            var rep = RamIdentityReader.PeekCached();
            // With no cached report, or one without SPD data, decoded is left unchanged.
            if (rep == null || !rep.SpdRead) return;

            int slot = 0;
            // At most eight modules. The prefix runs spd0., spd1. and so on in enumeration order.
            foreach (var m in rep.Modules.Take(8))
            {
                // One key per stick, so sticks that differ stay distinguishable.

                string p = "spd" + (slot++).ToString(System.Globalization.CultureInfo.InvariantCulture) + ".";

                // SetIfShort drops empty values and any longer than 48 characters.
                SetIfShort(decoded, p + "dram", m.DramMaker);
                SetIfShort(decoded, p + "die", m.Die);
                SetIfShort(decoded, p + "ic", m.IcPart);
                SetIfShort(decoded, p + "density", m.DensityText);
                SetIfShort(decoded, p + "profiles", m.Profiles);
                // Voltages are written only when PMIC data is present for the stick.
                if (m.Pmic is { } v)
                {
                    decoded[p + "vdd"] = v.Vdd;
                    decoded[p + "vddq"] = v.Vddq;
                    decoded[p + "vpp"] = v.Vpp;
                }
            }
        }
        catch
        {
            // Advisory.
        }
    }

    private static (JsonObject, HwDumpSection) ReadSensors()
    {
        try
        {
            if (!HardwareDataCollector.HasInstance)
                return Section("sensors", "skipped", T("bt_hd_no_lhm", "czujniki jeszcze się nie uruchomiły"), null, "items", 0);

            var all = new JsonArray();
            // Walk appends into this array in place, across all levels of the hardware tree.
            Walk(HardwareDataCollector.Instance.GetHardwareSnapshot(), ref all);
            // Skipped when no readings had a value.
            return Section("sensors", all.Count > 0 ? "ok" : "skipped", "", all, "items", all.Count);
        }
        catch (Exception e)
        {
            return Section("sensors", "error", e.GetType().Name, null, "items", 0);
        }
    }

    // Storage and network devices are skipped together with everything below them,
    // and the list is capped at 400 readings.
    private static void Walk(IEnumerable<LhmHardwareSnap> list, ref JsonArray a)
    {
        foreach (var h in list)
        {
            if (h.Type is LibreHardwareMonitor.Hardware.HardwareType.Storage
                       or LibreHardwareMonitor.Hardware.HardwareType.Network) continue;

            foreach (var s in h.Sensors)
            {
                // The cap is checked before each reading. return ends only this level, but each
                // outer level hits the same check on its next sensor, so the array never exceeds
                // 400.
                if (a.Count >= 400) return;
                // Readings without a value and NaN readings are skipped.
                if (s.Value is not { } f || float.IsNaN(f)) continue;
                a.Add(new JsonObject
                {
                    ["hw"] = Short(h.Name, 64),
                    ["name"] = Short(s.Name, 64),
                    ["type"] = s.SensorType.ToString(),
                    ["value"] = Math.Round((double)f, 4),
                });
            }

            // Children are visited depth-first after the parent's own sensors. Storage and network
            // children are skipped by the same check.
            Walk(h.Children, ref a);
        }
    }

    /// <summary>
    /// Truncates to at most max characters.
    /// </summary>
    private static string Short(string s, int max) => s.Length > max ? s[..max] : s;

    private static JsonObject ReadMeta(HwCpuId cpu, bool includeModules, out string ramTypeWmi, out bool laptop)
    {
        var m = new JsonObject
        {
            ["cpu_vendor"] = cpu.Vendor switch
            {
                HwVendor.Amd => "amd",
                HwVendor.Intel => "intel",
                _ => "other",
            },
            ["cpu_fms"] = "0x" + cpu.Eax.ToString("X8", System.Globalization.CultureInfo.InvariantCulture),
            ["win_build"] = Environment.OSVersion.Version.Build,
        };

        // Assigned before any query so the out parameter is set even when every WMI query fails.
        ramTypeWmi = "";

        // These callbacks return false, so only the first processor, board, BIOS and system
        // instance is read.
        Wmi("SELECT Name, NumberOfCores, NumberOfLogicalProcessors FROM Win32_Processor", o =>
        {
            m["cpu_name"] = Str(o["Name"], 96);
            m["cores"] = Num(o["NumberOfCores"]);
            m["threads"] = Num(o["NumberOfLogicalProcessors"]);
            return false;
        });

        Wmi("SELECT Manufacturer, Product, Version FROM Win32_BaseBoard", o =>
        {
            m["board_vendor"] = Str(o["Manufacturer"], 64);
            m["board_model"] = Str(o["Product"], 96);
            m["board_version"] = Str(o["Version"], 32);
            return false;
        });

        Wmi("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS", o =>
        {
            m["bios_vendor"] = Str(o["Manufacturer"], 64);
            m["bios_version"] = Str(o["SMBIOSBIOSVersion"], 64);
            // Keeps only the first 8 characters, the date part of a WMI datetime string.
            m["bios_date"] = Str(o["ReleaseDate"], 8);
            return false;
        });

        Wmi("SELECT Manufacturer, Model FROM Win32_ComputerSystem", o =>
        {
            m["sys_vendor"] = Str(o["Manufacturer"], 64);
            m["sys_model"] = Str(o["Model"], 96);
            return false;
        });

        // A portable chassis or a battery is the closest WMI gets to a laptop.
        var chassis = new JsonArray();
        bool mobileChassis = false;
        Wmi("SELECT ChassisTypes FROM Win32_SystemEnclosure", o =>
        {
            if (o["ChassisTypes"] is ushort[] types)
                foreach (ushort t in types.Take(4))
                {
                    chassis.Add((int)t);
                    if (t is >= 8 and <= 12 or 14 or >= 30 and <= 32) mobileChassis = true;
                }
            return false;
        });

        bool battery = false;
        Wmi("SELECT Name FROM Win32_Battery", _ => { battery = true; return false; });

        m["chassis"] = chassis;
        laptop = mobileChassis || battery;
        m["laptop"] = laptop;

        var modules = new JsonArray();
        string type = "";
        // This callback returns true, so every module is visited. type keeps the first nonzero
        // SMBIOSMemoryType seen.
        Wmi("SELECT DeviceLocator, Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, FormFactor, Manufacturer, PartNumber FROM Win32_PhysicalMemory", o =>
        {
            int t = (int)Num(o["SMBIOSMemoryType"]);
            if (type.Length == 0 && t != 0) type = t.ToString(System.Globalization.CultureInfo.InvariantCulture);

            if (includeModules)
            {
                modules.Add(new JsonObject
                {
                    ["slot"] = Str(o["DeviceLocator"], 32),
                    ["size_gb"] = Math.Round(Num(o["Capacity"]) / (1024.0 * 1024 * 1024), 1),
                    ["speed"] = Num(o["Speed"]),
                    ["cfg_speed"] = Num(o["ConfiguredClockSpeed"]),
                    ["type"] = t,
                    ["form"] = Num(o["FormFactor"]),
                    ["maker"] = Str(o["Manufacturer"], 48),
                    ["part"] = Str(o["PartNumber"], 48),
                });
            }
            return true;
        });
        ramTypeWmi = type;
        m["modules"] = modules;

        m["microcode"] = Microcode();

        // Stays null when the DeviceGuard namespace or class is missing, and then no vbs key is
        // written. Only status 2 counts as true.
        var vbs = new Nullable<bool>();
        Wmi("SELECT VirtualizationBasedSecurityStatus FROM Win32_DeviceGuard",
            o => { vbs = Num(o["VirtualizationBasedSecurityStatus"]) == 2; return false; },
            @"root\Microsoft\Windows\DeviceGuard");
        if (vbs.HasValue) m["vbs"] = vbs.Value;

        return m;
    }

    /// <summary>
    /// An empty or non-numeric string gives 0.
    /// </summary>
    private static int TypeOf(string s) => int.TryParse(s, System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.InvariantCulture, out int v) ? v : 0;

    private static string Microcode()
    {
        try
        {
            // Reads the revision of the first processor only.
            using var k = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
            if (k?.GetValue("Update Revision") is byte[] b && b.Length >= 4)
            {
                // Eight or more bytes are read as a UInt64, and four to seven bytes as a UInt32.
                // BitConverter uses the platform byte order.
                ulong v = b.Length >= 8 ? BitConverter.ToUInt64(b, 0) : BitConverter.ToUInt32(b, 0);
                return "0x" + v.ToString("X", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        catch
        {
        }
        // Empty when the key, the value or a byte array of at least four bytes is missing.
        return "";
    }

    // One query, skipping missing classes, so a machine without a battery or a DeviceGuard
    // namespace simply contributes nothing instead of throwing through the export.
    private static void Wmi(string query, Func<System.Management.ManagementBaseObject, bool> each,
                            string scope = @"root\cimv2")
    {
        try
        {
            // The query runs in scope, which defaults to root\cimv2.
            using var s = new System.Management.ManagementObjectSearcher(scope, query);
            using var r = s.Get();
            foreach (var o in r)
                using (o)
                {
                    // The callback decides whether to continue: false stops after the current
                    // object. Each object is disposed as it is visited.
                    if (!each(o)) break;
                }
        }
        catch (Exception)
        {
        }
    }

    private static string Str(object? v, int max)
    {
        // A null value becomes "". Trimming happens before control characters are stripped, and
        // truncation to max comes last.
        var s = (v?.ToString() ?? "").Trim();
        // maker strings occasionally carry trailing control bytes
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char c in s)
            if (!char.IsControl(c)) sb.Append(c);
        s = sb.ToString();
        return s.Length > max ? s[..max] : s;
    }

    // WMI numeric properties surface as boxed ushorts or ints rather than anything
    // castable straight to double, so this converts whatever came back.
    private static double Num(object? v)
    {
        try
        {
            // Null, or a value that Convert cannot handle, gives 0.
            return v == null ? 0 : Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
        }
        catch
        {
            return 0;
        }
    }

    private static List<string> ReadPciIds()
    {
        var list = new List<string>();
        // Bridge, SMBus and memory controller classes only. Everything else on the bus
        // is the GPU, storage and network, which is most of the volume and of no use.
        string[] classes = { @"PCI\CC_0600", @"PCI\CC_0601", @"PCI\CC_0C05", @"PCI\CC_0500", @"PCI\CC_0580" };

        // The doubled backslashes reach WQL as an escaped backslash, since LIKE treats a single
        // backslash as an escape.
        Wmi("SELECT DeviceID, CompatibleID FROM Win32_PnPEntity WHERE DeviceID LIKE 'PCI\\\\VEN_%'", o =>
        {
            // At most 24 entries are kept. Returning false ends the query once the cap is hit.
            if (list.Count >= 24) return false;
            if (o["CompatibleID"] is not string[] compat) return true;

            // The first class in the array that prefixes any compatible ID wins. Devices with no
            // matching class are skipped.
            var cls = classes.FirstOrDefault(c => compat.Any(x => x.StartsWith(c, StringComparison.OrdinalIgnoreCase)));
            if (cls == null) return true;

            // Keep the hardware part of DeviceID and drop the instance path behind it.
            string id = o["DeviceID"]?.ToString() ?? "";
            // The search starts past "PCI\", so "PCI\VEN_xxxx&DEV_yyyy\instance" is cut to
            // "PCI\VEN_xxxx&DEV_yyyy".
            int tail = id.IndexOf('\\', 4);
            if (tail > 0) id = id[..tail];
            // cls[4..] drops the "PCI\" prefix, giving entries like "CC_0600 PCI\VEN_…". Duplicate
            // entries are added once.
            string e = cls[4..] + " " + id;
            if (!list.Contains(e)) list.Add(e);
            return true;
        });

        return list;
    }

    /// <summary>
    /// Memory records from the firmware's own SMBIOS table, which needs no driver.
    /// Only type 16 (array) and type 17 (device) records are kept.
    /// </summary>
    private static List<string> ReadSmbiosMemory(out int memoryType)
    {
        memoryType = 0;
        var list = new List<string>();
        try
        {
            // 'RSMB' as a number
            const uint provider = 0x52534D42;
            // A first call with no buffer returns the size the table needs.
            uint need = GetSystemFirmwareTable(provider, 0, null, 0);
            // Sizes of 0 or above 4 MiB (4 << 20) are rejected before allocating.
            if (need == 0 || need > 4u << 20) return list;

            var b = new byte[need];
            // Any size other than the one first reported is treated as failure.
            if (GetSystemFirmwareTable(provider, 0, b, need) != need) return list;

            // RawSMBIOSData header: four version bytes, the table length, then the
            // structure table itself.
            int tableLen = BitConverter.ToInt32(b, 4);
            int p = 8;
            // The table length from the header is clamped to the bytes actually returned.
            int end = Math.Min(b.Length, 8 + tableLen);

            // At most 32 memory records are collected, and parsing stops early once the cap is
            // reached.
            while (p + 4 <= end && list.Count < 32)
            {
                byte t = b[p];
                byte len = b[p + 1];
                // A formatted length under 4, or one running past the end, stops parsing rather
                // than risking a misaligned read.
                if (len < 4 || p + len > end) break;

                // Strings are read for every record type, because next has to move past the string
                // set to reach the following record.
                var strings = ReadStrings(b, p + len, end, out int next);

                if (t == 127) break; // end of table
                if (t == 16) list.Add(Type16(b, p, len));
                else if (t == 17)
                {
                    list.Add(Type17(b, p, len, strings, out int mt, out bool pop));
                    // The memory type comes from the first populated type-17 record only.
                    if (pop && memoryType == 0) memoryType = mt;
                }

                p = next;
            }
        }
        catch (Exception)
        {
        }

        return list;
    }

    private static System.Collections.Generic.List<string> ReadStrings(byte[] b, int start, int end, out int next)
    {
        var list = new System.Collections.Generic.List<string>();
        int p = start;
        // A record without strings ends in two zero bytes right after its formatted area.
        if (p + 1 < end && b[p] == 0 && b[p + 1] == 0) { next = p + 2; return list; }

        while (p < end)
        {
            int q = p;
            while (p < end && b[p] != 0) p++;
            list.Add(System.Text.Encoding.ASCII.GetString(b, q, p - q));
            p++; // past the terminating zero
            if (p < end && b[p] == 0) { p++; break; } // doubled zero closes the set
        }

        next = p;
        return list;
    }

    /// <summary>
    /// Fields past the record's formatted length read as 0, e.g. with flen 28, offset 32 gives 0
    /// because 34 &gt; 28.
    /// </summary>
    private static int W(byte[] b, int p, int off, int flen) => off + 2 <= flen ? BitConverter.ToUInt16(b, p + off) : 0;
    private static int B(byte[] b, int p, int off, int flen) => off + 1 <= flen ? b[p + off] : 0;

    /// <summary>
    /// String references are 1-based. 0 or an index past the list gives "", and the rest go through
    /// Str with a 32-character cap.
    /// </summary>
    private static string S(System.Collections.Generic.List<string> strings, int index)
        => index <= 0 || index > strings.Count ? "" : Str(strings[index - 1], 32);

    private static string Type16(byte[] b, int p, int flen)
    {
        // Type 16 carries no form factor field, the DIMM FormFactor is read from the modules
        // below, which is where it actually lives.
        long max = flen >= 11 ? BitConverter.ToUInt32(b, p + 7) : 0;
        return FormattableString.Invariant($"t16 loc={B(b, p, 4, flen)} use={B(b, p, 5, flen)} ecc={B(b, p, 6, flen)} max={max / 1024}MB dev={W(b, p, 13, flen)}");
    }

    private static string Type17(byte[] b, int p, int flen, System.Collections.Generic.List<string> strings,
                                 out int memoryType, out bool populated)
    {
        // 0x7FFF with a long enough record reads the extended dword at offset 28. With bit 15 set
        // the value is in KB, so 0x8800 gives 2048/1024 = 2. Otherwise it is MB, e.g. 0x4000 gives
        // 16384.
        int size = W(b, p, 12, flen);
        long mb = size == 0x7FFF && flen >= 32 ? BitConverter.ToUInt32(b, p + 28)
                : (size & 0x8000) != 0 ? (size & 0x7FFF) / 1024 : size;
        // A size of 0 or 0xFFFF counts as an empty slot.
        populated = size != 0 && size != 0xFFFF;
        memoryType = B(b, p, 18, flen);
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"t17 loc={S(strings, B(b, p, 16, flen))} bank={S(strings, B(b, p, 17, flen))} size={mb}MB type={memoryType} " +
            $"detail=0x{W(b, p, 19, flen):X} form={B(b, p, 14, flen)} width={W(b, p, 10, flen)}/{W(b, p, 8, flen)} " +
            $"speed={W(b, p, 21, flen)} cfg={W(b, p, 32, flen)} rank={B(b, p, 27, flen) & 0x0F} " +
            $"mv={W(b, p, 34, flen)}/{W(b, p, 36, flen)}/{W(b, p, 38, flen)} " +
            $"maker={S(strings, B(b, p, 23, flen))} part={S(strings, B(b, p, 26, flen))}");
    }

    /// <summary>
    /// Skips null, whitespace-only and values longer than 48 characters, so the key is simply
    /// absent rather than empty or cut.
    /// </summary>
    internal static void SetIfShort(JsonObject o, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value) && value.Length <= 48) o[key] = value;
    }

    private static string AppVersion()
    {
        try
        {
            // Gives "" when the assembly has no version or the lookup throws.
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
        }
        catch
        {
            return "";
        }
    }
}
