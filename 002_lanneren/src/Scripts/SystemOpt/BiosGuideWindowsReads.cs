/*
 * Gathers read-only hardware facts for the BIOS guide from WMI, the registry, ACPI firmware tables
 * and LibreHardwareMonitor sensor snapshots, and turns them into small structs or display strings.
 * Errors from WMI, registry, native and sensor access are caught inside the readers, which then
 * return an empty list, an empty string or a default struct. Most sensor readers first call
 * CollectNowForRead on HardwareDataCollector, then walk its snapshot and filter sensors by type,
 * name fragments and plausible value ranges. The GPU readers merge that sensor walk with the WMI
 * adapter list sorted by ClassifyGpu, and lay NvmlGpu rows over it by metric key. The DIMM readers
 * pair WMI memory modules with RamIdentityReader data by slot index or part number.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Engine;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>
    /// Windows reads for <see cref="BiosGuideWindow"/> — kept out of the giant window partial.
    /// </summary>
    internal static class BiosGuideWindowsReads
    {
        /// <summary>CPU vendor (Win32_Processor) — AMD vs Intel BIOS wording.</summary>
        public static bool IsAmdCpu()
        {
            // Any processor row whose Manufacturer contains AMD, ignoring case, gives true; a WMI
            // failure, no rows or only other makers fall through to false, so a failed query reads
            // as a non-AMD CPU.
            try
            {
                using var s = new ManagementObjectSearcher(
                    "SELECT Manufacturer FROM Win32_Processor");
                foreach (ManagementObject o in s.Get())
                {
                    // A missing or non-string Manufacturer becomes an empty string, which never
                    // matches.
                    var maker = (o["Manufacturer"] as string ?? "").Trim();
                    if (maker.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        maker.IndexOf("AuthenticAMD", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Win32_SystemEnclosure.ChassisTypes → true when the first decisive code is a desktop / tower / AIO
        /// (2=Unknown intentionally skipped so a broken BIOS doesn't auto-flip the UI).
        /// </summary>
        public static bool IsDesktopChassis()
        {
            // Walks each enclosure's ChassisTypes array in order and returns at the first code the
            // switch lists; unlisted codes are passed over so a later code can decide. Example:
            // {2, 3} skips 2 and returns true at 3, while {10, 3} returns false at 10.
            try
            {
                using var s = new ManagementObjectSearcher(
                    "SELECT ChassisTypes FROM Win32_SystemEnclosure");
                foreach (ManagementObject o in s.Get())
                {
                    // WMI reports ChassisTypes as a ushort array; an enclosure whose value is null
                    // or has another shape is skipped instead of failing the whole read.
                    if (o["ChassisTypes"] is not ushort[] types) continue;
                    foreach (var t in types)
                    {
                        switch (t)
                        {
                            case 8: case 9: case 10: case 11: case 14: return false; // portable, laptop, notebook, hand held, sub notebook
                            case 30: case 31: case 32: return false; // tablet, convertible, detachable
                            case 3: case 4: case 6: case 7: case 13: case 15: case 16: case 17: return true; // desktop, low-profile, mini tower, tower, AIO, …
                            case 35: case 36: return true; // mini PC, stick PC
                        }
                    }
                }
            }
            catch { }
            // No decisive code, no enclosure row or a WMI error all end here, so unknown hardware
            // counts as not a desktop.
            return false;
        }

        /// <summary>Web search URL for the board's BIOS download page.</summary>
        public static string VendorBoardSearchUrl(string manufacturer, string product)
        {
            // Null inputs become empty and both are trimmed; with neither present there is nothing
            // to search for, so an empty string comes back.
            var m = (manufacturer ?? "").Trim();
            var p = (product ?? "").Trim();
            if (m.Length == 0 && p.Length == 0) return "";
            // Without a product the query is the maker plus 'motherboard BIOS', e.g. 'ASUS
            // motherboard BIOS'. With only a product, the leading space left by the empty maker is
            // removed by the Trim before escaping.
            var q = string.IsNullOrWhiteSpace(p)
                ? m + " motherboard BIOS"
                : m + " " + p + " BIOS";
            // EscapeDataString percent-encodes spaces and symbols so the whole query stays inside
            // the single q parameter.
            return "https://www.google.com/search?q=" + Uri.EscapeDataString(q.Trim());
        }

        public static string VendorSupportUrl(string manufacturer)
        {
            // The upper-cased maker is tested for substrings against a fixed vendor table. The
            // first matching branch wins, so the order of the checks decides the page for a name
            // that holds several markers. A null or unmatched maker gives an empty string, meaning
            // no known support page.
            var m = (manufacturer ?? "").ToUpperInvariant();
            if (m.Contains("ASUS") || m.Contains("ASUSTEK"))
                return "https://www.asus.com/support/download-center/";
            if (m.Contains("MSI") || m.Contains("MICRO-STAR"))
                return "https://www.msi.com/support/download";
            if (m.Contains("GIGABYTE") || m.Contains("AORUS"))
                return "https://www.gigabyte.com/Support";
            if (m.Contains("ASROCK"))
                return "https://www.asrock.com/support/";
            if (m.Contains("DELL") || m.Contains("ALIENWARE"))
                return "https://www.dell.com/support";
            if (m.Contains("HP") || m.Contains("HEWLETT"))
                return "https://support.hp.com";
            if (m.Contains("LENOVO") || m.Contains("THINKPAD"))
                return "https://pcsupport.lenovo.com";
            if (m.Contains("ACER"))
                return "https://www.acer.com/support";
            return "";
        }

        /// <summary>
        /// Read-only IOMMU hint from ACPI table signatures (IVRS=AMD / DMAR=Intel VT-d).
        /// Does NOT change firmware.
        /// </summary>
        public static BiosIommuHint ReadIommu()
        {
            // TryReadIommuAcpiTables reports whether the ACPI table list could be read at all.
            // Only then is AcpiReadable set, and Table holds IVRS, DMAR, or empty when neither
            // signature was seen.
            try
            {
                if (TryReadIommuAcpiTables(out var table))
                    return new BiosIommuHint { AcpiReadable = true, Table = table };
            }
            catch { /* OS version / P-Invoke may fail */ }

            // A failed enumeration or an exception from the native call gives the default hint
            // with AcpiReadable false, so callers can tell an unreadable list apart from one that
            // was read but had neither table.
            return default;
        }

        /// <summary>
        /// Read-only ReBAR (Resizable BAR) hint from the display adapter driver keys.
        /// Virtual adapters are skipped and only 0/1 style values count; an enabled value wins,
        /// otherwise the first disabled one is reported.
        /// </summary>
        public static BiosRebarHint ReadRebar()
        {
            // Holds the first disabled value seen so far; it stays default, with Known false, when
            // no adapter has a recognised ReBAR value.
            BiosRebarHint off = new();
            try
            {
                // The 64-bit registry view is opened explicitly, so the display class key is read
                // from the same view whatever the process bitness.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var displayKey = baseKey.OpenSubKey(
                    "SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}", false);

                // Without the display adapter class key there is nothing to inspect, so the
                // unknown hint is returned.
                if (displayKey == null) return new BiosRebarHint();

                foreach (var sub in displayKey.GetSubKeyNames())
                {
                    // Adapter instances sit under four-digit numeric subkeys such as 0000 and
                    // 0001; any other subkey name under the class key is skipped.
                    if (sub.Length != 4 || !int.TryParse(sub, out _))
                        continue;

                    using var dev = displayKey.OpenSubKey(sub, false);
                    if (dev == null) continue;
                    // Adapters that IsVirtualDisplayAdapter flags, including keys with neither a
                    // description nor a device id, are left out so their values cannot decide the
                    // hint.
                    if (IsVirtualDisplayAdapter(dev)) continue;

                    foreach (var name in dev.GetValueNames())
                    {
                        // A value counts only if its name is on the IsExactRebarValue list and
                        // TryToBool reads its data as a clear 0/1 or true/false; data such as 2 or
                        // an empty string is ignored.
                        if (!IsExactRebarValue(name)) continue;
                        if (!TryToBool(dev.GetValue(name), out var enabled)) continue;

                        var hint = new BiosRebarHint { Known = true, Enabled = enabled, Source = name };
                        // An enabled value returns at once, so one adapter with ReBAR on decides
                        // the result even after an earlier adapter reported it off. A disabled
                        // value is kept only if no disabled value is stored yet.
                        if (enabled) return hint; // YES = good news (enabled)
                        if (!off.Known) off = hint;
                    }
                }
            }
            catch { }

            // Reached when no enabled value was found, or after an exception: returns the first
            // disabled hint, or the unknown default.
            return off;
        }

        /// <summary>
        /// Live SMU limit sensors flattened to one line, e.g.
        /// "PPT 88/142 · TDC 70/95 · EDC 140" (current/max when both exist).
        /// </summary>
        public static string ReadSmuLimits()
        {
            try
            {
                // Each Limits sample with both a label and a text adds 'label text', and the
                // pieces are joined with a middle dot. No usable sample gives an empty string, and
                // so does any exception while reading the samples.
                var parts = new List<string>();
                foreach (var sample in AmdSmuPowerReader.Limits)
                    if (!string.IsNullOrWhiteSpace(sample.Label) && !string.IsNullOrWhiteSpace(sample.Text))
                        parts.Add(sample.Label + " " + sample.Text);
                return string.Join(" · ", parts);
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>Live / peak / base CPU clock in MHz.</summary>
        public static BiosCpuClocks ReadCpuClocks()
        {
            // live comes from an Average clock sensor, fallback from the highest per-core clock,
            // peak from the highest recorded sensor maximum, and baseMhz from WMI; each stays 0
            // when its source is missing.
            var live = 0;
            var peak = 0;
            var fallback = 0;
            var baseMhz = 0;

            try
            {
                // The base clock is WMI MaxClockSpeed read through ReadCpuPackage; it is set
                // before the sensor walk, so it survives even if the walk below throws.
                baseMhz = (int)ReadCpuPackage().BaseMhz;
                // A collection pass is requested before the snapshot is taken and walked, and only
                // CPU hardware is looked at.
                HardwareDataCollector.Instance.CollectNowForRead();
                HardwareSnapshot.Walk(HardwareDataCollector.Instance.GetHardwareSnapshot(),
                hw =>
                {
                    if (hw.Type != HardwareType.Cpu) return;

                    foreach (var s in hw.Sensors)
                    {
                        if (s.SensorType != SensorType.Clock) continue;
                        if (!s.Value.HasValue) continue;
                        var name = s.Name ?? "";
                        // Bus clock sensors are dropped, so they can never become the live or
                        // fallback value.
                        if (name.Contains("Bus", StringComparison.OrdinalIgnoreCase)) continue;

                        var now = (int)Math.Round(s.Value.Value);
                        // Rounded values outside 800–7000 MHz are treated as implausible for a CPU
                        // clock and dropped before any use.
                        if (now < 800 || now > 7000) continue;

                        // An Average sensor that is not an Effective one sets live; every other
                        // kept sensor must name a Core. Example: cores at 4200 and 4550 with no
                        // average sensor leave live at 0 and fallback at 4550, so 4550 is
                        // reported.
                        var isAvg = name.Contains("Average", StringComparison.OrdinalIgnoreCase) &&
                                    !name.Contains("Effective", StringComparison.OrdinalIgnoreCase);
                        var isCore = name.Contains("Core", StringComparison.OrdinalIgnoreCase);
                        if (!isAvg && !isCore) continue;

                        // With several average sensors, the last one walked wins; core clocks only
                        // ever raise fallback.
                        if (isAvg) live = now;
                        else if (now > fallback) fallback = now;

                        // Peak uses each kept sensor's recorded Max within the same 800–7000
                        // window and takes the largest over both average and core sensors.
                        if (s.Max is > 0)
                        {
                            var max = (int)Math.Round(s.Max.Value);
                            if (max >= 800 && max <= 7000 && max > peak)
                                peak = max;
                        }
                    }
                });
            }
            catch (Exception) { /* LHM not ready yet. */ }

            // The per-core fallback fills in only when no average sensor gave a value.
            if (live == 0) live = fallback;
            return new BiosCpuClocks { LiveMhz = live, PeakMhz = peak, BaseMhz = baseMhz };
        }

        public static List<(string Name, string Value)> ReadVoltageRails()
        {
            // Collects (label, '1.234 V') pairs from CPU voltage sensors in walk order; the list
            // stays empty when the collector is unavailable or throws.
            var list = new List<(string, string)>();
            try
            {
                HardwareDataCollector.Instance.CollectNowForRead();
                HardwareSnapshot.Walk(HardwareDataCollector.Instance.GetHardwareSnapshot(),
                hw =>
                {
                    if (hw.Type != HardwareType.Cpu) return;

                    foreach (var s in hw.Sensors)
                    {
                        if (s.SensorType != SensorType.Voltage) continue;
                        if (!s.Value.HasValue) continue;
                        var v = s.Value.Value;
                        // Only readings from 0.4 to 2.2 V are kept, so a 0 V reading from an idle
                        // or absent rail never reaches labelling.
                        if (v is < 0.4f or > 2.2f) continue;

                        // PrettyRail may return an empty label, which drops the sensor. Formatting
                        // uses the invariant culture, so the decimal separator is always a dot.
                        var label = PrettyRail(s.Name ?? "");
                        if (label.Length > 0)
                            list.Add((label, v.ToString("0.000", CultureInfo.InvariantCulture) + " V"));
                    }
                });
            }
            catch (Exception) { }

            return list;
        }

        private static string PrettyRail(string name)
        {
            // Checks run in order and the first hit names the rail: SVI2 core and SoC first, then
            // VDDG with CCD before plain VDDG, so a name holding both VDDG and CCD is never
            // labelled IOD. A name with Core and VID returns empty and the caller drops it; any
            // other name is kept unchanged.
            if (name.Contains("SVI2", StringComparison.OrdinalIgnoreCase) &&
                name.Contains("Core", StringComparison.OrdinalIgnoreCase)) return "Vcore";
            if (name.Contains("SVI2", StringComparison.OrdinalIgnoreCase) &&
                name.Contains("SoC", StringComparison.OrdinalIgnoreCase)) return "VSOC";
            if (name.Contains("VDDG", StringComparison.OrdinalIgnoreCase) &&
                name.Contains("CCD", StringComparison.OrdinalIgnoreCase)) return "VDDG CCD";
            if (name.Contains("VDDG", StringComparison.OrdinalIgnoreCase)) return "VDDG IOD";
            if (name.Contains("VDDP", StringComparison.OrdinalIgnoreCase)) return "CLDO VDDP";
            if (name.Contains("Core", StringComparison.OrdinalIgnoreCase) &&
                name.Contains("VID", StringComparison.OrdinalIgnoreCase)) return ""; // skip raw VID duplicate
            return name;
        }

        public static List<BiosGpuAdapter> ReadGpus()
        {
            // One entry per WMI video controller with a non-blank name, classified by ClassifyGpu;
            // Skip kinds are left out, and a WMI failure keeps whatever was added before it.
            var list = new List<BiosGpuAdapter>();
            try
            {
                using var s = new ManagementObjectSearcher(
                    "SELECT Name, PNPDeviceID FROM Win32_VideoController");
                foreach (ManagementObject o in s.Get())
                {
                    var name = (o["Name"] as string ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    var pnp = (o["PNPDeviceID"] as string ?? "").ToUpperInvariant();
                    var kind = ClassifyGpu(name, pnp);
                    if (kind == BiosGpuKind.Skip) continue;
                    list.Add(new BiosGpuAdapter { Name = name, Kind = kind });
                }
            }
            catch { }

            return list;
        }

        /// <summary>CPU name plus a short detail line (CCD/IOD guess, cores/threads, stepping) and base clock.</summary>
        public static BiosCpuPackage ReadCpuPackage()
        {
            // Returns on the first Win32_Processor row with a non-blank name, so only that package
            // is described; no usable row or a WMI error gives the default struct.
            try
            {
                using var s = new ManagementObjectSearcher(
                    "SELECT Name, Stepping, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, Manufacturer FROM Win32_Processor");
                foreach (ManagementObject o in s.Get())
                {
                    var name = (o["Name"] as string ?? "").Trim();
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    // ToUint turns null or unconvertible WMI values into 0, and each 0 simply
                    // leaves its part out of the detail line.
                    var cores = ToUint(o["NumberOfCores"]);
                    var threads = ToUint(o["NumberOfLogicalProcessors"]);
                    var stepping = ToUint(o["Stepping"]);
                    var maxMhz = ToUint(o["MaxClockSpeed"]);

                    var parts = new List<string>();
                    var layout = CpuCcdGuess(name, cores);
                    if (!string.IsNullOrWhiteSpace(layout)) parts.Add(layout);
                    // Example: a Ryzen name without X3D with 8 cores, 16 threads and stepping 2
                    // builds '1 CCD · IOD · 8C/16T · step 2'; with the thread count unknown the
                    // count reads just '8C'.
                    if (cores > 0)
                        parts.Add(cores.ToString(CultureInfo.InvariantCulture) + "C" +
                                  (threads > 0 ? "/" + threads.ToString(CultureInfo.InvariantCulture) + "T" : ""));
                    if (stepping > 0)
                        parts.Add("step " + stepping.ToString(CultureInfo.InvariantCulture));

                    // BaseMhz is WMI MaxClockSpeed exactly as reported, with no sensor adjustment.
                    return new BiosCpuPackage { Name = name, Detail = string.Join(" · ", parts), BaseMhz = maxMhz };
                }
            }
            catch (Exception) { }

            return default;
        }

        /// <summary>Board / cooler fans with RPM and, where a control sensor matches, PWM percent (max 8).</summary>
        public static List<BiosFanLive> ReadFans()
        {
            // Returns at most eight fans from motherboard, Super I/O, cooler and
            // embedded-controller hardware, each paired with a PWM duty where one can be matched.
            var list = new List<BiosFanLive>();
            try
            {
                var rpm = new List<(string, float)>();
                var pwm = new List<(string, float)>();
                // RPM and Control sensors go into separate lists in walk order; a sensor with no
                // name gets 'Fan' or 'PWM' so later pairing and display still have text.
                HardwareSnapshot.Walk(HardwareDataCollector.Instance.GetHardwareSnapshot(),
                hw =>
                {
                    if (hw.Type is not (HardwareType.Motherboard or HardwareType.SuperIO or
                        HardwareType.Cooler or HardwareType.EmbeddedController))
                        return;

                    foreach (var s in hw.Sensors)
                    {
                        if (!s.Value.HasValue) continue;
                        if (s.SensorType == SensorType.Fan)
                            rpm.Add((s.Name ?? "Fan", s.Value.Value));
                        else if (s.SensorType == SensorType.Control)
                            pwm.Add((s.Name ?? "PWM", s.Value.Value));
                    }
                });

                // The loop ends once eight fans are listed. The index i goes to MatchPwm, so a fan
                // with no usable trailing digit can pair with the control sensor in the same
                // position.
                for (var i = 0; i < rpm.Count && list.Count < 8; i++)
                {
                    var fan = rpm[i];
                    var duty = MatchPwm(fan.Item1, i, pwm);
                    list.Add(new BiosFanLive
                    {
                        Name = CleanFanName(fan.Item1),
                        Rpm = (int)Math.Round(fan.Item2),
                        Pwm = duty
                    });
                }
            }
            catch (Exception) { }

            return list;
        }

        /// <summary>CCD/IOD layout guess from CPU name cores (no vendor board).</summary>
        private static string CpuCcdGuess(string name, uint cores)
        {
            // X3D and AMD are detected from the name text only. Non-AMD names get no layout below
            // 8 cores and 'monolithic / tile' from 8 up. For AMD, X3D names get a V-Cache layout
            // at up to 8 or at 12 and more cores; other AMD names with 9–16 cores get '2 CCD ·
            // IOD', and more than 16 'CCD + IOD'.
            var x3d = name.Contains("X3D", StringComparison.OrdinalIgnoreCase);
            var amd = name.Contains("Ryzen", StringComparison.OrdinalIgnoreCase) ||
                      name.Contains("AMD", StringComparison.OrdinalIgnoreCase);
            if (!amd)
                return cores < 8 ? "" : "monolithic / tile";

            if (x3d && cores <= 8) return "1 CCD · 3D V-Cache · IOD";
            if (x3d && cores >= 12) return "2 CCD · 3D V-Cache · IOD";
            if (cores <= 8) return "1 CCD · IOD";
            if (cores <= 16) return "2 CCD · IOD";
            return "CCD + IOD";
        }

        private static int? MatchPwm(string fanName, int index, List<(string, float)> pwm)
        {
            // With no control sensors there is nothing to pair, so the fan shows no duty.
            if (pwm.Count == 0) return null;

            // First, a control sensor whose trailing digit equals the fan's, e.g. 'Fan #2' with
            // 'Fan Control #2'; the first such control in walk order wins.
            var digit = TrailingDigit(fanName);
            if (digit.Length > 0)
            {
                foreach (var p in pwm)
                    if (TrailingDigit(p.Item1) == digit)
                        return ClampPwm(p.Item2);
            }

            // Otherwise pairing falls back to position in walk order; a fan past the end of the
            // control list gets null.
            if (index < pwm.Count) return ClampPwm(pwm[index].Item2);
            return null;
        }

        /// <summary>
        /// Scans from the end, passing over spaces and punctuation, and returns the first digit met
        /// before any letter. Example: 'Fan #12' gives '2' (only one digit), and 'CPU Fan' gives
        /// empty because the letter n comes first.
        /// </summary>
        private static string TrailingDigit(string name)
        {
            for (var i = name.Length - 1; i >= 0; i--)
            {
                if (char.IsDigit(name[i])) return name[i].ToString();
                if (char.IsLetter(name[i])) break;
            }

            return "";
        }

        /// <summary>
        /// Rounds to the nearest integer and clamps it to 0–100, so a 104.6 reading becomes 100.
        /// </summary>
        private static int ClampPwm(float value) => (int)Math.Clamp(Math.Round((double)value), 0d, 100d);

        /// <summary>
        /// Trimmed name, or 'Fan' when nothing is left.
        /// </summary>
        private static string CleanFanName(string name)
        {
            var n = (name ?? "").Trim();
            return string.IsNullOrWhiteSpace(n) ? "Fan" : n;
        }

        /// <summary>One dGPU / iGPU readout card.</summary>
        public readonly struct BiosGpuLive
        {
            /// <summary>
            /// Adapter name as chosen by the reader; a default-initialised card has null Name and
            /// Metrics.
            /// </summary>
            public string Name { get; init; }
            /// <summary>
            /// Ordered (key, value) rows whose keys come from CollectGpu, such as core, mem, load,
            /// temp and vram, plus any rows NvmlGpu supplies; an NVML row replaces the row with the
            /// same key.
            /// </summary>
            public List<(string Key, string Value)>? Metrics { get; init; }

            /// <summary>Limit badges (NVML) — filled by <see cref="ReadGpuLive"/>.</summary>
            public NvmlGpu.Tune Tune { get; init; }
        }

        /// <summary>
        /// Live numbers for the best-scoring GPU from LibreHardwareMonitor,
        /// with NVML values replacing matching rows where available.
        /// </summary>
        public static BiosGpuLive ReadGpuLive()
        {
            // bestScore starts at int.MinValue, so the first adapter with a non-negative score
            // always wins the first comparison.
            var bestName = "";
            var bestScore = int.MinValue;
            var best = new List<(string, string)>();

            try
            {
                // Without a collector instance the sensor part is skipped, and the name comes from
                // WMI and NVML below.
                if (HardwareDataCollector.HasInstance)
                {
                    HardwareDataCollector.Instance.CollectNowForRead();
                    HardwareSnapshot.Walk(HardwareDataCollector.Instance.GetHardwareSnapshot(),
                hw =>
                    {
                        if (hw.Type is not (HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel))
                            return;

                        // Adapters with a negative GpuDisplayPicker score are ignored. A higher
                        // score replaces the current pick; on a tie the adapter with more metrics
                        // wins, and equal counts keep the earlier one. Metrics are collected
                        // before the comparison, so every candidate is read even when it loses.
                        var score = GpuDisplayPicker.Score(hw.Name);
                        if (score < 0) return;
                        var metrics = CollectGpu(hw);
                        if (score < bestScore) return;
                        if (score == bestScore && metrics.Count <= best.Count) return;

                        bestScore = score;
                        bestName = hw.Name ?? "";
                        best = metrics;
                    });
                }
            }
            catch (Exception) { /* LHM not ready; NVML may still fill in below. */ }

            // With no sensor pick, the WMI list names the GPU. The first adapter that is neither
            // Skip nor Other is taken, but the loop goes past integrated kinds and stops at the
            // first NVIDIA, Intel Arc or AMD discrete adapter; e.g. UHD then GeForce ends on the
            // GeForce name, with no metrics.
            if (string.IsNullOrWhiteSpace(bestName))
            {
                foreach (var g in ReadGpus())
                {
                    if (g.Kind is BiosGpuKind.Skip or BiosGpuKind.Other) continue;
                    bestName = g.Name;
                    if (g.Kind is BiosGpuKind.Nvidia or BiosGpuKind.IntelArc or BiosGpuKind.AmdDgpu) break;
                }
            }

            // The NVML read is not tied to the chosen adapter: when it succeeds, its non-blank
            // name replaces bestName and its Tune fills the badges.
            NvmlGpu.Tune tune = default;
            try
            {
                var nv = NvmlGpu.TryRead();
                if (nv.Ok)
                {
                    tune = nv.Tune;
                    if (!string.IsNullOrWhiteSpace(nv.Name))
                        bestName = nv.Name;
                    if (nv.Metrics != null)
                        foreach (var m in nv.Metrics)
                        {
                            // RemoveAll then Add moves each NVML metric to the end of the list, so
                            // sensor rows NVML lacks keep their order ahead of it and no key
                            // appears twice.
                            best.RemoveAll(item => item.Item1 == m.Item1);
                            best.Add(m);
                        }
                }
            }
            catch (Exception) { /* LHM may already be filling GPU numbers. */ }

            return new BiosGpuLive
            {
                Name = bestName ?? "",
                Metrics = best,
                Tune = tune
            };
        }

        /// <summary>
        /// Multi-GPU laptop (UHD + dGPU): one stacked panel per adapter, strongest dGPU first.
        /// </summary>
        public static List<BiosGpuLive> ReadGpuCards()
        {
            // Each found row carries the adapter name, its collected metrics and the
            // GpuDisplayPicker score used for ordering.
            var found = new List<(string Name, List<(string, string)> Metrics, int Score)>();

            try
            {
                if (HardwareDataCollector.HasInstance)
                {
                    HardwareDataCollector.Instance.CollectNowForRead();
                    HardwareSnapshot.Walk(HardwareDataCollector.Instance.GetHardwareSnapshot(),
                hw =>
                    {
                        if (hw.Type is not (HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel))
                            return;

                        // Sensor-side adapters with a negative score are dropped here.
                        var score = GpuDisplayPicker.Score(hw.Name);
                        if (score < 0) return;
                        found.Add((hw.Name ?? "", CollectGpu(hw), score));
                    });
                }
            }
            catch (Exception) { /* LHM GPU walk can fail while gear is still waking up. */ }

            // WMI adapters add cards for GPUs the sensor walk missed: Skip kinds and blank names
            // are left out, and a name SameName matches against an existing row is not added
            // twice. These rows have no metrics, and their score is taken as is, without the
            // negative-score check the sensor rows get.
            foreach (var c in ReadGpus())
            {
                if (c.Kind == BiosGpuKind.Skip) continue;
                if (string.IsNullOrWhiteSpace(c.Name)) continue;
                if (found.Any(f => GpuDisplayPicker.SameName(f.Name, c.Name))) continue;
                found.Add((c.Name, new List<(string, string)>(), GpuDisplayPicker.Score(c.Name)));
            }

            var cards = new List<BiosGpuLive>();
            // Cards are ordered by score, highest first. LINQ ordering is stable, so equal scores
            // keep discovery order, with sensor rows ahead of WMI rows.
            foreach (var f in found.OrderByDescending(row => row.Score))
            {
                // The metrics are copied, so NVML merging edits only the card's own list and not
                // the row in found.
                var metrics = new List<(string, string)>(f.Metrics);
                NvmlGpu.Tune tune = default;
                // NVML is asked only for names GpuDisplayPicker calls NVIDIA, by name, and its
                // rows replace same-key rows as in ReadGpuLive; a failure keeps the sensor metrics
                // and the default Tune.
                if (GpuDisplayPicker.IsNvidia(f.Name))
                {
                    try
                    {
                        var nv = NvmlGpu.TryReadNamed(f.Name);
                        if (nv.Ok)
                        {
                            tune = nv.Tune;
                            if (nv.Metrics != null)
                                foreach (var m in nv.Metrics)
                                {
                                    metrics.RemoveAll(item => item.Item1 == m.Item1);
                                    metrics.Add(m);
                                }
                        }
                    }
                    catch (Exception) { }
                }

                cards.Add(new BiosGpuLive
                {
                    Name = string.IsNullOrWhiteSpace(f.Name) ? "" : f.Name,
                    Metrics = metrics,
                    Tune = tune
                });
            }

            return cards;
        }

        /// <summary>
        /// Rebuilds the whole card list on each call and returns the first card SameName matches;
        /// with no match the default struct comes back, with null Name and Metrics.
        /// </summary>
        public static BiosGpuLive ReadGpuCard(string name)
        {
            foreach (var c in ReadGpuCards())
                if (GpuDisplayPicker.SameName(c.Name, name))
                    return c;
            return default;
        }

        /// <summary>
        /// Builds the per-GPU rows in a fixed key order. Each picker returns null when no sensor
        /// qualifies, and AddGpu then leaves that key out, so a card holds from zero to nine rows.
        /// </summary>
        private static List<(string, string)> CollectGpu(LhmHardwareSnap hw)
        {
            var m = new List<(string, string)>();

            AddGpu(m, "core", Mhz(PickGpuClock(hw, memory: false)));
            AddGpu(m, "mem", Mhz(PickGpuClock(hw, memory: true)));
            // Load prefers a sensor named with GPU Core and falls back to a D3D 3D load sensor.
            AddGpu(m, "load", Pct(PickNamed(hw, SensorType.Load, "GPU Core") ?? PickNamed(hw, SensorType.Load, "D3D 3D")));
            AddGpu(m, "temp", Celsius(PickNamed(hw, SensorType.Temperature, "GPU Core")));
            AddGpu(m, "hot", Celsius(PickHot(hw)));
            AddGpu(m, "power", Watts(PickGpuPower(hw)));
            AddGpu(m, "fan", FanText(hw));
            AddGpu(m, "volt", Volts(PickGpuVolt(hw)));
            AddGpu(m, "vram", VramText(hw));

            return m;
        }

        private static void AddGpu(List<(string, string)> list, string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                list.Add((key, value));
        }

        private static float? PickGpuClock(LhmHardwareSnap hw, bool memory)
        {
            // best starts at -1, below every accepted reading, and so stands for 'nothing found'.
            float best = -1;
            foreach (var s in hw.Sensors)
            {
                // Core clocks must name Core and not Memory, and memory clocks must name Memory.
                // Each kind has its own range and the highest in-range value wins, e.g. core
                // sensors at 210 and 1980 give 1980.
                if (s.SensorType != SensorType.Clock || s.Value is not { } raw || float.IsNaN(raw))
                    continue;
                var name = s.Name ?? "";
                var isMem = name.Contains("Memory", StringComparison.OrdinalIgnoreCase);
                if (memory != isMem) continue;
                if (!memory && name.IndexOf("Core", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                // Memory clock may be reported as the effective data rate, hence the higher cap.
                if (memory)
                {
                    if (raw < 200 || raw > 24000) continue;
                }
                else if (raw < 200 || raw > 4500) continue;

                if (raw > best) best = raw;
            }

            return best < 0 ? (float?)null : best;
        }

        private static float? PickNamed(LhmHardwareSnap hw, SensorType type, string part)
        {
            foreach (var s in hw.Sensors)
            {
                // Returns the first sensor of the given type whose name contains part, ignoring
                // case; NaN and negative values are passed over, so a later sensor can still
                // match.
                if (s.SensorType != type || s.Value is not { } raw || float.IsNaN(raw) || raw < 0)
                    continue;
                var name = s.Name ?? "";
                if (name.IndexOf(part, StringComparison.OrdinalIgnoreCase) < 0) continue;
                return raw;
            }

            return null;
        }

        /// <summary>
        /// First temperature sensor named with Hot whose value lies in 1–120 °C; hot readings
        /// outside that range are passed over.
        /// </summary>
        private static float? PickHot(LhmHardwareSnap hw)
        {
            foreach (var s in hw.Sensors)
            {
                if (s.SensorType != SensorType.Temperature) continue;
                if (s.Value is not { } raw || float.IsNaN(raw))
                    continue;
                var name = s.Name ?? "";
                if (name.IndexOf("Hot", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (raw >= 1 && raw <= 120) return raw;
            }

            return null;
        }

        private static float? PickGpuPower(LhmHardwareSnap hw)
        {
            // Sensors named with Limit are skipped and only 1–800 W values count. Package or Board
            // names score 3, Core 2 and others 1, and only a strictly higher score replaces the
            // pick, so the first sensor of the best tier wins. Example: Core at 150 W then Package
            // at 210 W gives 210.
            var bestW = -1f;
            var bestScore = -1;
            foreach (var s in hw.Sensors)
            {
                if (s.SensorType != SensorType.Power) continue;
                if (s.Value is not { } raw || float.IsNaN(raw) || raw < 1 || raw > 800)
                    continue;
                var name = s.Name ?? "";
                if (name.IndexOf("Limit", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                var score = name.Contains("Package", StringComparison.OrdinalIgnoreCase) ||
                            name.Contains("Board", StringComparison.OrdinalIgnoreCase)
                    ? 3
                    : name.Contains("Core", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestW = raw;
                }
            }

            return bestW < 0 ? (float?)null : bestW;
        }

        private static float? PickGpuVolt(LhmHardwareSnap hw)
        {
            // Among readings from 0.4 to 2 V, the last one named Core wins; failing that, the
            // first other voltage is used.
            float? core = null;
            float? any = null;
            foreach (var s in hw.Sensors)
            {
                if (s.SensorType != SensorType.Voltage || s.Value is not { } raw || float.IsNaN(raw) || raw is < 0.4f or > 2f)
                    continue;
                var name = s.Name ?? "";
                if (name.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0)
                    core = raw;
                else
                    any ??= raw;
            }

            return core ?? any;
        }

        private static string? FanText(LhmHardwareSnap hw)
        {
            // pct takes the last Control sensor named with Fan up to 100, and rpm the last Fan
            // sensor up to 10000. Both give '45% · 1200 rpm', one gives just its part, and none
            // gives null, so no fan row is added.
            float? pct = null;
            float? rpm = null;
            foreach (var s in hw.Sensors)
            {
                if (s.Value is not { } raw || float.IsNaN(raw) || raw < 0)
                    continue;
                var name = s.Name ?? "";
                if (s.SensorType == SensorType.Control && raw <= 100 &&
                    name.IndexOf("Fan", StringComparison.OrdinalIgnoreCase) >= 0)
                    pct = raw;
                else if (s.SensorType == SensorType.Fan && raw <= 10000)
                    rpm = raw;
            }

            if (pct is { } p && rpm is { } r)
                return Math.Round(p).ToString("0", CultureInfo.InvariantCulture) + "% · " +
                       Math.Round(r).ToString("0", CultureInfo.InvariantCulture) + " rpm";
            if (pct is { } p2)
                return Math.Round(p2).ToString("0", CultureInfo.InvariantCulture) + "%";
            if (rpm is { } r2)
                return Math.Round(r2).ToString("0", CultureInfo.InvariantCulture) + " rpm";
            return null;
        }

        private static string? VramText(LhmHardwareSnap hw)
        {
            // Both start at -1 for 'not seen'. Data sensors of 64 or less are read as GB and
            // scaled to MB, while SmallData values are taken as MB. A name exactly 'Dedicated
            // Memory' with a value of 1–64 is also read as a total in GB. The last matching sensor
            // of each kind wins.
            float usedMb = -1, totalMb = -1;
            foreach (var s in hw.Sensors)
            {
                if (s.SensorType != SensorType.SmallData && s.SensorType != SensorType.Data)
                    continue;
                if (s.Value is not { } raw || float.IsNaN(raw) || raw < 0)
                    continue;

                var mb = s.SensorType == SensorType.Data && raw <= 64
                    ? raw * 1024f
                    : raw;
                var name = s.Name ?? "";
                if (name.IndexOf("Memory Total", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("Dedicated Memory Total", StringComparison.OrdinalIgnoreCase) >= 0)
                    totalMb = mb;
                else if (name.Equals("Dedicated Memory", StringComparison.OrdinalIgnoreCase) && raw > 0 && raw <= 64)
                    totalMb = raw * 1024f;
                else if (name.IndexOf("Memory Used", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         name.IndexOf("Dedicated Memory Used", StringComparison.OrdinalIgnoreCase) >= 0)
                    usedMb = mb;
            }

            // A total under 512 MB, or none at all, gives no VRAM row. Example: total 8192 MB and
            // used 3100 MB give '3.0 / 8 GB'; with no used sensor the row is '8 GB'.
            if (totalMb < 512)
                return null;
            var capGb = (totalMb / 1024f).ToString("0.#", CultureInfo.InvariantCulture);
            if (usedMb < 0)
                return capGb + " GB";
            var usedGb = (usedMb / 1024f).ToString("0.0", CultureInfo.InvariantCulture);
            return usedGb + " / " + capGb + " GB";
        }

        private static string? Mhz(float? value)
        {
            // Rounds to whole MHz; a null value stays null, so the row is left out.
            if (value is not { } f) return null;
            return Math.Round(f).ToString("0", CultureInfo.InvariantCulture) + " MHz";
        }

        private static string? Pct(float? value)
        {
            if (value is not { } f) return null;
            // Capped at 100 before rounding, so a 100.4 reading shows 100%.
            return Math.Round(Math.Min(100, f)).ToString("0", CultureInfo.InvariantCulture) + "%";
        }

        private static string? Celsius(float? value)
        {
            // Values below 1 or above 120 °C count as missing and give null.
            if (value is not { } f || f is < 1 or > 120) return null;
            return Math.Round(f).ToString("0", CultureInfo.InvariantCulture) + " °C";
        }

        private static string? Watts(float? value)
        {
            if (value is not { } f) return null;
            // Whole watts through the '0' format, e.g. 212.6 shows as 213 W.
            return f.ToString("0", CultureInfo.InvariantCulture) + " W";
        }

        private static string? Volts(float? value)
        {
            if (value is not { } f) return null;
            // Three decimals, so 0.9 shows as 0.900 V.
            return f.ToString("0.000", CultureInfo.InvariantCulture) + " V";
        }

        public static List<string> ReadDimmSummaries()
        {
            List<string> list;
            try
            {
                // One string per DIMM card: the title, a newline, then the body lines; empty if
                // building the cards throws.
                var cards = ReadDimmCards();
                list = cards.ConvertAll(c => c.Title + "\n" + c.Body);
            }
            catch (Exception)
            {
                list = [];
            }

            return list;
        }

        public static List<BiosDimmCard> ReadDimmCards()
        {
            var list = new List<BiosDimmCard>();
            RamIdentityReport identity;
            // Identity data is read before the WMI query; if RamIdentityReader throws, an empty
            // report is used so the WMI fields still show.
            try { identity = RamIdentityReader.GetCachedOrWmi(); }
            catch (Exception) { identity = RamIdentityReader.Empty(); }
            // The localised not-found text is looked up once and used both as the body of an empty
            // card and to filter out values equal to it.
            var miss = MissLabel();

            try
            {
                using var s = new ManagementObjectSearcher(
                    "SELECT DeviceLocator, BankLabel, Manufacturer, PartNumber, Capacity, Speed, ConfiguredClockSpeed, ConfiguredVoltage " +
                    "FROM Win32_PhysicalMemory");
                // i counts the cards added so far; it numbers fallback titles from 1 and is the
                // slot index given to MatchIdentity, so it advances only after a card is added.
                var i = 0;
                foreach (ManagementObject o in s.Get())
                {
                    var loc = (o["DeviceLocator"] as string ?? "").Trim();
                    var bank = (o["BankLabel"] as string ?? "").Trim();
                    // The title is the bank label, else the locator, else 'DIMM n'; when both
                    // exist and differ they are joined, e.g. 'BANK 0 · DIMM_A1'.
                    var title = FirstNonEmpty(bank, loc, "DIMM " + (i + 1));
                    if (!string.IsNullOrWhiteSpace(bank) && !string.IsNullOrWhiteSpace(loc) &&
                        !bank.Equals(loc, StringComparison.OrdinalIgnoreCase))
                        title = bank + " · " + loc;

                    var maker = CleanOem(o["Manufacturer"] as string);
                    var part = CleanOem(o["PartNumber"] as string);
                    var cap = ToUlong(o["Capacity"]);
                    var jedec = ToUint(o["Speed"]);       // MT/s JEDEC rating (3600/6000)
                    var configured = ToUint(o["ConfiguredClockSpeed"]);
                    // The configured speed is preferred over the JEDEC rating; both at 0 means no
                    // clock line.
                    var speed = configured > 0 ? configured : jedec;

                    var identityMod = MatchIdentity(identity, part, i);

                    var lines = new List<string>();
                    // WMI maker and part number win, and identity data fills them only when
                    // CleanOem leaves WMI with nothing. The other fields come from identity data
                    // only and are each left out when blank.
                    AddField(lines, "bios_ram_maker", FirstNonEmpty(maker, identityMod?.ModuleMaker), miss);
                    AddField(lines, "bios_ram_pn", FirstNonEmpty(part, identityMod?.PartNumber), miss);
                    AddField(lines, "ram_id_dram", identityMod?.DramMaker, miss);
                    AddField(lines, "ram_id_die", identityMod?.Die, miss);
                    AddField(lines, "ram_id_ic", identityMod?.IcPart, miss);
                    AddField(lines, "ram_id_density", identityMod?.DensityText, miss);
                    AddField(lines, "ram_id_rev", identityMod?.Revision, miss);
                    AddField(lines, "ram_id_profiles", identityMod?.Profiles, miss);

                    // Capacity is in bytes and is divided by 1 GiB with integer division, e.g.
                    // 17179869184 gives 16 GB.
                    if (cap > 0)
                        AddField(lines, "bios_ram_size", (cap / (1024UL * 1024 * 1024)).ToString(CultureInfo.InvariantCulture) + " GB", miss);
                    if (speed > 0)
                    {
                        var label = speed.ToString(CultureInfo.InvariantCulture) + " MHz";
                        // The JEDEC rating is appended only when the configured speed is higher,
                        // e.g. '3600 MHz  (JEDEC 2133)'.
                        if (jedec > 0 && configured > jedec)
                            label += "  (JEDEC " + jedec.ToString(CultureInfo.InvariantCulture) + ")";
                        AddField(lines, "bios_ram_clock", label, miss);
                    }

                    // A module with no usable field still gets a card, whose body is the not-found
                    // text.
                    if (lines.Count == 0)
                        lines.Add(miss);

                    list.Add(new BiosDimmCard { Title = title, Body = string.Join("\n", lines) });
                    i++;
                }
            }
            catch (Exception) { }

            return list;
        }

        /// <summary>
        /// The identity module at the same slot position wins first. Otherwise the first module
        /// whose part number contains the WMI part number is used, and a single-module report
        /// matches anything. If nothing fits or an exception occurs, null is returned and the
        /// identity fields are left out.
        /// </summary>
        private static RamModuleIdentity? MatchIdentity(RamIdentityReport? identity, string part, int index)
        {
            try
            {
                var mods = identity?.Modules;
                if (mods == null || mods.Count == 0) return null;
                if (index >= 0 && index < mods.Count && mods[index] != null)
                    return mods[index];
                foreach (var m in mods)
                {
                    if (m == null) continue;
                    var p = m.PartNumber ?? "";
                    if (part.Length > 0 && p.Length > 0 && p.Contains(part, StringComparison.OrdinalIgnoreCase))
                        return m;
                }

                return mods.Count == 1 ? mods[0] : null;
            }
            catch (Exception) { return null; }
        }

        private static void AddField(List<string> lines, string key, string? value, string miss)
        {
            // Blank values and the not-found text are not added; the label is the localised text
            // of the key, or the key itself when there is none, e.g. 'bios_ram_size: 16 GB'.
            if (string.IsNullOrWhiteSpace(value) || value == miss) return;
            var label = LangOr(key, key);
            lines.Add(label + ": " + value.Trim());
        }

        private static string MissLabel()
        {
            try
            {
                var t = LangExtension.Get("ram_id_not_found", null);
                // A blank result, or the key echoed back, counts as untranslated and gives 'Not
                // found'; an exception gives the same text.
                return string.IsNullOrWhiteSpace(t) || t == "ram_id_not_found" ? "Not found" : t;
            }
            catch { return "Not found"; }
        }

        private static string LangOr(string key, string fallback)
        {
            // Same lookup rule as MissLabel, but falls back to the supplied value.
            try
            {
                var t = LangExtension.Get(key, null);
                return string.IsNullOrWhiteSpace(t) || t == key ? fallback : t;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, untrimmed, or empty when
        /// every argument is blank.
        /// </summary>
        private static string FirstNonEmpty(params string?[] values)
        {
            foreach (var v in values)
                if (!string.IsNullOrWhiteSpace(v)) return v;
            return "";
        }

        private static bool IsExactRebarValue(string? name)
        {
            // The trimmed name is compared, ignoring case, with a fixed list of value names; a
            // partial match does not count.
            var n = (name ?? "").Trim();
            if (n.Equals("RMEnableResizableBAR", StringComparison.OrdinalIgnoreCase)) return true;
            return n.Equals("EnableResizableBAR", StringComparison.OrdinalIgnoreCase) ||
                   n.Equals("ResizableBarEnable", StringComparison.OrdinalIgnoreCase) ||
                   n.Equals("ResizeableBarEnable", StringComparison.OrdinalIgnoreCase) ||
                   n.Equals("ReBarEnable", StringComparison.OrdinalIgnoreCase) ||
                   n.Equals("EnableReBar", StringComparison.OrdinalIgnoreCase) ||
                   n.Equals("KMD_EnableReBar", StringComparison.OrdinalIgnoreCase) ||
                   n.Equals("KMD_ReBar", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Sorts a display adapter by name / PnP id into vendor and dGPU / iGPU kind.
        /// </summary>
        internal static BiosGpuKind ClassifyGpu(string name, string pnp)
        {
            // Both inputs are upper-cased once, so every later check is a plain Contains. Order
            // matters: skip markers first, then NVIDIA, then Intel, then AMD, so an NVIDIA name or
            // vendor id wins over any other marker.
            var n = (name ?? "").ToUpperInvariant();
            var pid = (pnp ?? "").ToUpperInvariant();

            // Virtual / remote-desktop adapters — never show as a stacked card.
            if (n.Contains("BASIC DISPLAY") || n.Contains("REMOTE DESKTOP") ||
                n.Contains("MICROSOFT BASIC") || n.Contains("VIRTUAL DISPLAY") ||
                n.Contains("VIRTUAL ADAPTER") || n.Contains("PARSEC") ||
                n.Contains("IDD ") || n.Contains("SUDOMAKER") || n.Contains("USB DISPLAY") ||
                n.Contains("MIRROR DRIVER"))
                return BiosGpuKind.Skip;

            // A vendor is detected from either a name marker or the PnP vendor id; VEN_10DE,
            // VEN_8086 and VEN_1002/VEN_1022 are the PCI vendor ids of NVIDIA, Intel and AMD.
            var isNv = n.Contains("NVIDIA") || n.Contains("GEFORCE") || n.Contains("RTX") ||
                       n.Contains("GTX") || pid.Contains("VEN_10DE");
            var isIntel = n.Contains("INTEL") || pid.Contains("VEN_8086");
            var isAmd = n.Contains("AMD") || n.Contains("RADEON") ||
                        pid.Contains("VEN_1002") || pid.Contains("VEN_1022");

            if (isNv) return BiosGpuKind.Nvidia;

            if (isIntel)
            {
                // An Intel adapter is Arc, else integrated by the UHD, Iris or HD/Intel Graphics
                // markers, else Other.
                if (n.Contains("ARC")) return BiosGpuKind.IntelArc;
                if (n.Contains("UHD") || n.Contains("IRIS") || n.Contains("HD GRAPHICS") ||
                    n.Contains("INTEL GRAPHICS") || n.Contains("INTEL(R) GRAPHICS"))
                    return BiosGpuKind.IntelIgpu;
                return BiosGpuKind.Other;
            }

            if (isAmd)
            {
                // dGPU name markers — before graphics so "Radeon RX … Graphics" wins dGPU.
                if (n.Contains("RX") || n.Contains("XT") || n.Contains("PRO WX") ||
                    n.Contains("PRO W") || n.Contains("RADEON VII") || n.Contains("RADEON 7") ||
                    (n.Contains("RADEON") && !n.Contains("NVIDIA") &&
                     (n.Contains("6600") || n.Contains("6700") || n.Contains("6800") ||
                      n.Contains("6900") || n.Contains("7600") || n.Contains("7700") ||
                      n.Contains("7800") || n.Contains("7900") || n.Contains("9060") ||
                      n.Contains("9070"))))
                    return BiosGpuKind.AmdDgpu;

                // Radeon Graphics / 780M / Vega / APU Radeon(TM) Graphics
                if (n.Contains("GRAPHICS") || n.Contains("VEGA") || n.Contains("780M") ||
                    n.Contains("760M") || n.Contains("890M") || n.Contains("880M") ||
                    n.Contains("740M") || n.Contains("RADEON GRAPHICS"))
                    return BiosGpuKind.AmdIgpu;

                // An AMD adapter without either set of markers is Other, which ReadGpuLive's WMI
                // fallback passes over.
                return BiosGpuKind.Other;
            }

            return BiosGpuKind.Other;
        }

        private static bool TryReadIommuAcpiTables(out string table)
        {
            // EnumSystemFirmwareTables is called twice: first with no buffer to get the byte
            // count, then into a buffer of that size. A count of 0 or more than 1 MiB ends the
            // read as unreadable.
            table = "";
            const uint provider = 0x41435049; // 'ACPI'
            var need = Native.EnumSystemFirmwareTables(provider, IntPtr.Zero, 0);
            if (need == 0 || need > 1024 * 1024) return false;

            var buf = new byte[need];
            // The buffer is pinned so the native call writes to a fixed address; the handle is
            // freed in finally even if the call throws.
            var h = GCHandle.Alloc(buf, GCHandleType.Pinned);
            uint got;
            try
            {
                got = Native.EnumSystemFirmwareTables(provider, h.AddrOfPinnedObject(), need);
            }
            finally
            {
                h.Free();
            }

            // A second call that returns 0 also counts as unreadable.
            if (got == 0) return false;

            const uint ivrs = 0x53525649; // AMD IVRS
            const uint dmar = 0x52414D44; // Intel DMAR
            const uint srvi = 0x49565253; // IVRS, reversed byte order
            const uint ramd = 0x444D4152; // DMAR, reversed byte order

            // The buffer holds back-to-back 4-byte table signatures, read here as little-endian
            // uints, and max keeps the scan inside both the returned count and the array. IVRS in
            // either byte order returns at once; DMAR is only recorded, so an IVRS later in the
            // list still wins.
            var max = (int)Math.Min(got, (uint)buf.Length);
            for (var i = 0; i + 4 <= max; i += 4)
            {
                var sig = BitConverter.ToUInt32(buf, i);
                if (sig == ivrs || sig == srvi)
                {
                    table = "IVRS";
                    return true;
                }
                if (sig == dmar || sig == ramd)
                    if (table.Length == 0) table = "DMAR";
            }

            return true; // tables readable; table stays empty when neither IVRS nor DMAR is present
        }

        private static uint FourCcLe(string s) => (uint)(s[0] | (s[1] << 8) | (s[2] << 16) | (s[3] << 24));

        private static bool IsVirtualDisplayAdapter(RegistryKey sub)
        {
            // The description comes from DriverDesc, else UserModeDriverName, and the hardware id
            // from MatchingDeviceId. A key with neither counts as virtual; otherwise the Skip
            // decision of ClassifyGpu, which looks only at the name, decides.
            var desc = (sub.GetValue("DriverDesc") as string ??
                        sub.GetValue("UserModeDriverName") as string ?? "").Trim();
            var hw = (sub.GetValue("MatchingDeviceId") as string ?? "").Trim();
            if (desc.Length == 0 && hw.Length == 0) return true;
            // Reuse the strict vendor gate — virtual / remote-desktop driver families never qualify.
            return ClassifyGpu(desc, hw) == BiosGpuKind.Skip;
        }

        private static bool IsSmuLimitSensor(LhmHardwareSnap hw, LhmSensorSnap s)
        {
            var name = (s.Name ?? "").ToUpperInvariant();
            if (name.Length == 0) return false;

            var fromSmu = hw.Type == HardwareType.Cpu ||
                          (hw.Name ?? "").IndexOf("SMU", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!fromSmu) return false;

            if (name.Contains("PPT") || name.Contains("STAPM") || name.Contains("PBO"))
                return true;

            if (s.SensorType is not (SensorType.Power or SensorType.Current or SensorType.Factor))
                return false;

            return name.Contains("TDC") || name.Contains("EDC") ||
                   name.Equals("CORE POWER", StringComparison.Ordinal) ||
                   name.Equals("SOC POWER", StringComparison.Ordinal) ||
                   name.Equals("TOTAL POWER", StringComparison.Ordinal);
        }

        private static string FormatSmuLimit(string name, float value, SensorType type)
        {
            var unit = type switch
            {
                SensorType.Power => " W",
                SensorType.Current => " A",
                SensorType.Factor => "x",
                _ => ""
            };

            var num = Math.Abs(value - MathF.Round(value)) < 0.05f
                ? value.ToString("0", CultureInfo.InvariantCulture)
                : value.ToString("0.0", CultureInfo.InvariantCulture);
            return name + " " + num + unit;
        }

        private static bool TryToBool(object? raw, out bool value)
        {
            // Integral data must be exactly 0 or 1. Anything else is turned into a string that
            // must be '0', '1', 'true' or 'false' in any case. Example: a DWORD of 2 fails both
            // checks and returns false with value false. Conversion errors also give false.
            value = false;
            if (raw == null) return false;
            try
            {
                if (raw is int or uint or short or ushort or byte or long)
                {
                    var i = Convert.ToInt32(raw, CultureInfo.InvariantCulture);
                    if (i == 0 || i == 1)
                    {
                        value = i == 1;
                        return true;
                    }
                }

                var s = Convert.ToString(raw, CultureInfo.InvariantCulture) ?? "";
                if (s == "0" || s.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    value = false;
                    return true;
                }

                if (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    value = true;
                    return true;
                }
            }
            catch { }

            return false;
        }

        private static string CleanOem(string? raw)
        {
            // Blank input and common firmware placeholder strings become empty, so FirstNonEmpty
            // can fall back to identity data.
            var s = (raw ?? "").Trim();
            if (string.IsNullOrWhiteSpace(s) || s.Equals("None", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("Default string", StringComparison.OrdinalIgnoreCase) ||
                s.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
                return "";
            return s;
        }

        private static uint ToUint(object? raw)
        {
            // Null, or a value Convert cannot turn into a uint, gives 0, which callers read as
            // unknown.
            try { return raw == null ? 0 : Convert.ToUInt32(raw, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        private static ulong ToUlong(object? raw)
        {
            // Same rule as ToUint for ulong values such as the DIMM capacity in bytes.
            try { return raw == null ? 0 : Convert.ToUInt64(raw, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        private static double ToDouble(object? raw)
        {
            try { return raw == null ? 0 : Convert.ToDouble(raw, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        /// <summary>
        /// P/Invoke for the Win32 firmware table enumeration used by TryReadIommuAcpiTables; with a
        /// zero-size buffer it returns the size needed.
        /// </summary>
        private static class Native
        {
            [DllImport("kernel32.dll", SetLastError = true)]
            internal static extern uint EnumSystemFirmwareTables(uint firmwareTableProviderSignature,
                IntPtr firmwareTableBuffer, uint bufferSize);
        }
    }
}
