/*
 * Collects every read-only fact the DDR details popup shows and returns them as titled sections, a
 * footnote and a plain-text copy of both. Build fills sections in a fixed order: first live
 * readings from the caller's strings, the OS memory totals and the AMD UMC timing reader; then a
 * kit section from RamIdentityReader and the PawnIo install flag; then one section per
 * Win32_PhysicalMemory instance, merged by position with the identity report's modules. Each stage
 * is wrapped so a source that throws drops only its own rows. Values pass through AddRow, which
 * leaves out blank or "not found" values, and T, which resolves localized labels with a fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text;

namespace lanneren.Core
{
    /// <summary>
    /// 一次性读齐 DDR 详情弹窗需要的所有只读字段。
    /// </summary>
    internal static class RamDetailsBuilder
    {
        /// <summary>
        /// timings, mhz and usage arrive already formatted and are shown as given; any that are
        /// blank or equal to the localized not-found text produce no row.
        /// </summary>
        public static RamDetailsDump Build(string timings, string mhz, string usage)
        {
            var sections = new List<RamDetailSection>();
            // The not-found text is resolved once so AddRow compares every value against the same
            // localized string.
            string miss = Miss();

            // * Run-time, now
            try
            {
                var live = new List<RamDetailRow>();
                AddRow(live, "ram_more_timings", timings, miss);
                AddRow(live, "bios_ram_clock", mhz, miss);
                AddRow(live, "RamUsageLabel", usage, miss);
                if (OsMemoryInfo.TryRead(out double tot, out double free, out double used))
                {
                    AddRow(live, "RamTotalLabel", tot.ToString("0.0", CultureInfo.InvariantCulture) + " GB", miss);
                    AddRow(live, "ram_more_used", used.ToString("0.0", CultureInfo.InvariantCulture) + " GB", miss);
                    AddRow(live, "ram_more_free", free.ToString("0.0", CultureInfo.InvariantCulture) + " GB", miss);
                }

                // Inner guard: if the UMC reader throws, the OS memory rows already added still
                // reach the live section.
                try
                {
                    var umc = AmdUmcTimingsReader.TryRead();
                    if (umc != null)
                    {
                        AddRow(live, "ram_more_umc", umc.Primary, miss);
                        // Example: FrequencyMt 6000 with Gear 1 gives "6000 MT/s · Gear 1"; Gear 0
                        // omits the gear part, and a zero frequency drops the row.
                        if (umc.FrequencyMt > 0f)
                            AddRow(live, "ram_more_umc_clock",
                                umc.FrequencyMt.ToString("0", CultureInfo.InvariantCulture) + " MT/s" +
                                (umc.Gear > 0 ? " · Gear " + umc.Gear : ""), miss);
                        // The refresh row needs a non-empty RefreshMode; tRFC2 and tRFCsb are
                        // appended only when positive.
                        if (umc.RefreshMode.Length > 0)
                            AddRow(live, "ram_more_refresh",
                                umc.RefreshMode +
                                " · tRFC " + umc.RFC +
                                (umc.RFC2 > 0 ? " · tRFC2 " + umc.RFC2 : "") +
                                (umc.RFCsb > 0 ? " · tRFCsb " + umc.RFCsb : ""), miss);
                        // The turnaround row appears when RDWR or RDRDSCL is positive; the
                        // per-rank RD/WR breakdown is appended only if RDRDSC or WRWRSC is
                        // positive.
                        if (umc.RDWR > 0 || umc.RDRDSCL > 0)
                            AddRow(live, "ram_more_turn",
                                "SCL " + umc.RDRDSCL + "/" + umc.WRWRSCL +
                                " · tRDWR " + umc.RDWR + " · tWRRD " + umc.WRRD +
                                ((umc.RDRDSC > 0 || umc.WRWRSC > 0)
                                    ? " · RD SC/SD/DD " + umc.RDRDSC + "/" + umc.RDRDSD + "/" + umc.RDRDDD +
                                      " · WR SC/SD/DD " + umc.WRWRSC + "/" + umc.WRWRSD + "/" + umc.WRWRDD
                                    : ""), miss);
                    }
                }
                catch (Exception) { }

                // A live section with no rows is not added, so no empty "Now" heading appears.
                if (live.Count > 0)
                    sections.Add(new RamDetailSection { Title = T("ram_more_live", "Now"), Rows = live });
            }
            catch (Exception) { }

            // * 套条信息（含 PMIC）
            RamIdentityReport id;
            // Identity falls back in three steps, cached report, then cached-or-WMI, then an empty
            // report, so later code has a report object to read.
            try { id = RamIdentityReader.GetCached(); }
            catch (Exception) { try { id = RamIdentityReader.GetCachedOrWmi(); } catch { id = RamIdentityReader.Empty(); } }

            var kit = new List<RamDetailRow>();
            bool pawn = false;
            try { pawn = LibreHardwareMonitor.PawnIo.PawnIo.IsInstalled; } catch (Exception) { }
            AddRow(kit, "ram_more_pawnio", pawn ? T("ram_more_yes", "yes") : T("ram_more_no", "no"), miss);
            // Source shows SPD when the identity report says SPD was read, otherwise WMI.
            AddRow(kit, "ram_id_source", id.SpdRead ? T("ram_more_spd", "SPD") : T("ram_more_wmi", "WMI"), miss);
            // PMIC voltages come from the first module that carries them; readings on other
            // modules are not shown.
            var pmic = id.Modules.FirstOrDefault(m => m?.Pmic != null)?.Pmic;
            if (pmic != null)
                AddRow(kit, "ram_more_pmic",
                    FormattableString.Invariant($"VDD {pmic.Vdd:0.000} · VDDQ {pmic.Vddq:0.000} · VPP {pmic.Vpp:0.000} V"),
                    miss);
            if (kit.Count > 0)
                sections.Add(new RamDetailSection { Title = T("ram_more_kit", "Kit"), Rows = kit });

            // * Per module (BIOS WMI facts + identity) *
            try
            {
                using var q = new ManagementObjectSearcher(
                    "SELECT DeviceLocator, BankLabel, Manufacturer, PartNumber, SerialNumber, " +
                    "Capacity, Speed, ConfiguredClockSpeed, ConfiguredVoltage, SMBIOSMemoryType " +
                    "FROM Win32_PhysicalMemory");
                int i = 0;
                foreach (ManagementObject o in q.Get())
                {
                    // WMI instances are paired with identity modules by enumeration index, so
                    // identity rows line up only when both lists order slots the same way; extra
                    // WMI instances get no identity data.
                    var mod = (id.Modules != null && i < id.Modules.Count) ? id.Modules[i] : null;
                    string loc = Clean(o["DeviceLocator"]);
                    string title = JoinSlot(Clean(o["BankLabel"]), loc, i);
                    var rows = new List<RamDetailRow>();

                    // First keeps WMI's value and uses the SPD identity value only when WMI's is
                    // blank.
                    AddRow(rows, "bios_ram_maker", First(Clean(o["Manufacturer"]), mod?.ModuleMaker), miss);
                    AddRow(rows, "bios_ram_pn", First(Clean(o["PartNumber"]), mod?.PartNumber), miss);
                    AddRow(rows, "ram_id_dram", mod?.DramMaker, miss);
                    AddRow(rows, "ram_id_die", mod?.Die, miss);
                    AddRow(rows, "ram_id_ic", mod?.IcPart, miss);
                    AddRow(rows, "ram_id_density", mod?.DensityText, miss);
                    AddRow(rows, "ram_id_rev", mod?.Revision, miss);
                    AddRow(rows, "ram_id_profiles", mod?.Profiles, miss);
                    AddRow(rows, "ram_more_serial", Clean(o["SerialNumber"]), miss);
                    AddRow(rows, "ram_more_type", MemoryTypeName(ToUint(o["SMBIOSMemoryType"])), miss);

                    // Capacity is in bytes and is divided by 1 GiB with integer division, e.g.
                    // 17179869184 gives "16 GB".
                    ulong cap = ToUlong(o["Capacity"]);
                    if (cap > 0)
                        AddRow(rows, "bios_ram_size",
                            (cap / (1024UL * 1024 * 1024)).ToString(CultureInfo.InvariantCulture) + " GB", miss);

                    uint jed = ToUint(o["Speed"]);
                    uint cfg = ToUint(o["ConfiguredClockSpeed"]);
                    // Configured speed wins over rated Speed: cfg 3600 with jed 2133 shows "3600
                    // MHz  (JEDEC 2133)", while cfg 0 with jed 4800 shows "4800 MHz".
                    uint effMhz = cfg > 0 ? cfg : jed;
                    if (effMhz > 0)
                    {
                        string spd = effMhz.ToString(CultureInfo.InvariantCulture) + " MHz";
                        if (jed > 0 && cfg > jed)
                            spd += "  (JEDEC " + jed.ToString(CultureInfo.InvariantCulture) + ")";
                        AddRow(rows, "bios_ram_clock", spd, miss);
                    }
                    double cv = ToDouble(o["ConfiguredVoltage"]);
                    // Readings above 50 are taken as millivolts, so 1350 becomes 1.35; anything
                    // outside 0.8–2.5 V afterwards, including 0 for an unreadable value, is
                    // dropped.
                    if (cv > 50) cv /= 1000.0;
                    if (cv >= 0.8 && cv <= 2.5)
                        AddRow(rows, "ram_more_volt", cv.ToString("0.00", CultureInfo.InvariantCulture) + " V", miss);

                    AddRow(rows, "ram_id_source", mod?.Source, miss);
                    sections.Add(new RamDetailSection { Title = title, Rows = rows });
                    // The index advances per WMI instance even when it yields few rows, keeping
                    // the identity pairing and the "Module N" numbering aligned.
                    i++;
                }
            }
            catch (Exception) { }

            string note = T("ram_more_note",
                "A/M/B-die is not a JEDEC field. The letter comes from SPD byte 554, or is guessed when that byte is empty.");
            // CopyText is built from the same section list, so the copied text matches what the
            // popup lists.
            return new RamDetailsDump { Sections = sections, Note = note, CopyText = FormatCopy(sections, note) };
        }

        // 空值或“未找到”都视为无数据，一律跳过
        private static void AddRow(List<RamDetailRow> rows, string labelKey, string value, string miss)
        {
            // The label key doubles as its own fallback, so an untranslated key shows as the raw
            // key; the value is trimmed only after the blank and not-found checks.
            if (string.IsNullOrWhiteSpace(value) || value == miss) return;
            rows.Add(new RamDetailRow { Label = T(labelKey, labelKey), Value = value.Trim() });
        }

        private static string FormatCopy(IReadOnlyList<RamDetailSection> sections, string note)
        {
            // Output is each section title followed by "Label: Value" lines, sections separated by
            // a blank line and the note last after another blank line; null sections are skipped.
            var sb = new StringBuilder();
            foreach (var s in sections)
            {
                if (s == null) continue;
                if (sb.Length > 0) sb.AppendLine();
                sb.AppendLine(s.Title);
                foreach (var r in s.Rows)
                    sb.AppendLine(r.Label + ": " + r.Value);
            }
            if (!string.IsNullOrWhiteSpace(note))
            {
                sb.AppendLine();
                sb.AppendLine(note);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Example: bank "BANK 0" and locator "DIMM_A1" give "BANK 0 · DIMM_A1"; equal names
        /// ignoring case give just the bank; both blank at index 0 give "Module 1".
        /// </summary>
        private static string JoinSlot(string bank, string loc, int i)
        {
            if (!string.IsNullOrWhiteSpace(bank) && !string.IsNullOrWhiteSpace(loc) &&
                !bank.Equals(loc, StringComparison.OrdinalIgnoreCase))
                return bank + " · " + loc;
            if (!string.IsNullOrWhiteSpace(bank)) return bank;
            if (!string.IsNullOrWhiteSpace(loc)) return loc;
            return T("ram_more_module", "Module") + " " + (i + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Codes missing from the table become "SMBIOS n"; code 0 maps to "", which AddRow then
        /// drops.
        /// </summary>
        private static string MemoryTypeName(uint code) => code switch
        {
            20 => "DDR",
            21 => "DDR2",
            24 => "DDR3",
            26 => "DDR4",
            34 => "DDR5",
            _ => code > 0 ? "SMBIOS " + code.ToString(CultureInfo.InvariantCulture) : ""
        };

        private static string Miss() => T("ram_id_not_found", "Not found");
        /// <summary>
        /// Falls back when the lookup is blank, echoes the key or throws; trailing colons are
        /// trimmed so a label never shows as "Label:: value" in the copy text.
        /// </summary>
        private static string T(string key, string fallback)
        {
            try
            {
                string r = LangExtension.Get(key);
                if (string.IsNullOrWhiteSpace(r) || r == key) return fallback;
                return r.TrimEnd(':');
            }
            catch { return fallback; }
        }

        private static string First(params string[] values)
        {
            foreach (var v in values)
                if (!string.IsNullOrWhiteSpace(v)) return v;
            return "";
        }
        /// <summary>
        /// WMI values that are null, empty or the literal text "NULL" become "", and NUL characters
        /// and spaces are trimmed from both ends of the rest.
        /// </summary>
        private static string Clean(object value)
        {
            string s = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "";
            if (s.Length == 0 || s.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return "";
            return s.Trim('\0', ' ');
        }
        private static uint ToUint(object value)
        {
            try { return Convert.ToUInt32(value ?? 0, CultureInfo.InvariantCulture); } catch { return 0; }
        }
        private static ulong ToUlong(object value)
        {
            try { return Convert.ToUInt64(value ?? 0, CultureInfo.InvariantCulture); } catch { return 0; }
        }
        private static double ToDouble(object value)
        {
            try { return Convert.ToDouble(value ?? 0, CultureInfo.InvariantCulture); } catch { return 0; }
        }
    }
}
