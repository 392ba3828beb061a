using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace lanneren.Services.Config;

/// <summary>Reads the memory slots (WMI): which are filled, with what, and how the modules go together.</summary>
internal static class ConfigRamSlots
{
    /// <summary>The memory slots (filled and empty) and how the modules go together.</summary>
    public static RamLayout? Read()
    {
        try
        {
            var slots = new List<RamSlot>();
            using (var s = new ManagementObjectSearcher("SELECT BankLabel, DeviceLocator, Capacity, Manufacturer, PartNumber, ConfiguredClockSpeed, Speed, ConfiguredVoltage, SMBIOSMemoryType FROM Win32_PhysicalMemory"))
                foreach (ManagementObject o in s.Get())
                    using (o)
                    {
                        string bank = Convert.ToString(o["BankLabel"])?.Trim() ?? "";
                        string loc = Convert.ToString(o["DeviceLocator"])?.Trim() ?? "";
                        long gb = (long)(Convert.ToUInt64(o["Capacity"] ?? 0UL) / (1024UL * 1024 * 1024));
                        int mhz = Convert.ToInt32(o["ConfiguredClockSpeed"] ?? 0);
                        int rated = Convert.ToInt32(o["Speed"] ?? 0);
                        int mv = Convert.ToInt32(o["ConfiguredVoltage"] ?? 0);
                        string kind = Convert.ToInt32(o["SMBIOSMemoryType"] ?? 0) switch { 26 => "DDR4", 34 => "DDR5", 24 => "DDR3", _ => "" };
                        slots.Add(new RamSlot(Channel(bank, loc), slots.Count, loc.Length > 0 ? loc : bank, true, gb,
                            Convert.ToString(o["Manufacturer"])?.Trim() ?? "", Convert.ToString(o["PartNumber"])?.Trim() ?? "",
                            mhz > 0 ? mhz : rated, new RamInfo(rated, mv, kind, loc)));
                    }
            int total = 0;
            using (var s = new ManagementObjectSearcher("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray"))
                foreach (ManagementObject o in s.Get())
                    using (o) total += Convert.ToInt32(o["MemoryDevices"] ?? 0);
            for (int i = slots.Count; i < total; i++)
                slots.Add(new RamSlot("", i, "DIMM " + (i + 1), false, 0, "", "", 0));
            if (slots.Count == 0) return null;

            var filled = slots.Where(x => x.Filled).ToList();
            bool cap = filled.Select(x => x.Gb).Distinct().Count() > 1;
            bool maker = filled.Select(x => x.Maker).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
            bool part = filled.Select(x => x.Part).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
            bool speed = filled.Select(x => x.Mhz).Distinct().Count() > 1;
            int channels = filled.Select(x => x.Channel).Where(c => c.Length > 0).Distinct().Count();
            // One module (or all in one channel) halves the memory bandwidth; mixed modules run at the slowest one's settings.
            (TipLevel level, string key, string args) = filled.Count == 1 || (channels == 1 && total > 1)
                ? (TipLevel.Change, "cfg_hw_ram_single", filled.Count.ToString(System.Globalization.CultureInfo.InvariantCulture))
                : cap || maker || part || speed ? (TipLevel.Consider, "cfg_hw_mixed", MixedWhat(cap, maker, part, speed))
                : (TipLevel.Ok, "cfg_hw_ram_ok", filled.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return new RamLayout(slots, level, key, args, cap, maker, part, speed);
        }
        catch (Exception ex) { Debug.WriteLine($"[Config] ram: {ex.Message}"); return null; }
    }

    /// <summary>What differs between mixed modules, as the RAM tip and the slots board name it (the model only when the maker is the same).</summary>
    internal static string MixedWhat(bool cap, bool maker, bool part, bool speed) =>
        string.Join(", ", new[] { cap ? "cfg_hw_mixed_cap" : "", maker ? "cfg_hw_mixed_make" : "", part && !maker ? "cfg_hw_mixed_model" : "",
            speed ? "cfg_hw_mixed_speed" : "" }.Where(k => k.Length > 0).Select(k => lanneren.Core.LangExtension.Get(k, null)));

    /// <summary>The channel letter from "P0 CHANNEL A" / "ChannelA-DIMM0" / "BANK 0"; empty when none is named.</summary>
    private static string Channel(string bank, string loc)
    {
        foreach (var text in new[] { bank, loc })
        {
            int i = text.IndexOf("CHANNEL", StringComparison.OrdinalIgnoreCase);
            if (i < 0) continue;
            string rest = text[(i + 7)..].TrimStart(' ', '_', '-');
            if (rest.Length > 0 && char.IsLetter(rest[0])) return rest[0].ToString().ToUpperInvariant();
        }
        return "";
    }

}
