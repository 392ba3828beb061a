/*
 * Builds a hardware inventory for the mobile client as a JSON object holding a "groups" array,
 * each group made of a kind, a title and key/value rows. Snapshot serves a cached result for up to
 * 90 seconds unless a fresh one is asked for. Otherwise Collect adds an environment group and then
 * runs one WMI query per hardware class, and each returned object usually becomes one group. Every
 * value passes through IsJunk, so blank, NULL and firmware filler strings yield no row and fall
 * back to generic titles. Failing queries or objects are swallowed, so the rest of the inventory
 * still arrives.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.Linq;
using System.Management;

// MOBILE-HW-SPEC: WMI chassis/motherboard/BIOS/CPU/(C)GPU/RAM/disks; drops NULL/placeholder identity.
namespace lanneren.Core
{
    internal static class MobileHwSpecApi
    {
        /// <summary>
        /// Guards the cached result and its timestamp.
        /// </summary>
        private static readonly object Gate = new();
        private static DateTime _cachedUtc = DateTime.MinValue;
        private static readonly TimeSpan Ttl = TimeSpan.FromSeconds(90);
        private static JObject? _cached;

        /// <summary>
        /// The lock covers only the cache check and the store, not the slow WMI work. Two callers
        /// arriving together may both collect, and the later store wins.
        /// </summary>
        public static JObject Snapshot(bool fresh)
        {
            lock (Gate)
            {
                if (!fresh && _cached is not null && DateTime.UtcNow - _cachedUtc < Ttl)
                    return _cached;
            }
            var groups = new JArray();
            try { Collect(groups); }
            catch (Exception ex)
            {
                CrashProbe.Fail("Mobile hw.spec", ex);
                // If the exception message is blank, Row returns null and Group drops it, leaving
                // a system group with no rows.
                groups.Add(Group("system", "System", Row("error", ex.Message)!));
            }
            var data = new JObject { ["groups"] = groups };
            lock (Gate)
            {
                _cached = data;
                _cachedUtc = DateTime.UtcNow;
            }
            return data;
        }
        /// <summary>
        /// Groups come in a fixed order: environment, product, chassis, enclosure, board and BIOS,
        /// then the per-device classes. Each returned object adds a group unless it is filtered out
        /// or its callback throws.
        /// </summary>
        private static void Collect(JArray groups)
        {
            // Built from process environment values rather than WMI, so this group is present even
            // when every query below fails.
            groups.Add(Group("system", Environment.MachineName,
                Row("machine", Environment.MachineName),
                Row("user", Environment.UserName),
                Row("os", Environment.OSVersion.ToString()),
                Row("arch", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"),
                Row("threads", Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture))));
            // Title example: Vendor "NULL" with a real Name gives just the Name; if both are junk,
            // the title is "PC".
            Each("Win32_ComputerSystemProduct", "Name,Vendor,Version,IdentifyingNumber,UUID", obj =>
                groups.Add(Group("product", Display(Join(Str(obj, "Vendor"), Str(obj, "Name")), "PC"),
                    Row("vendor", Str(obj, "Vendor")), Row("model", Str(obj, "Name")), Row("version", Str(obj, "Version")),
                    Row("serial", Str(obj, "IdentifyingNumber")), Row("uuid", Str(obj, "UUID")))));
            Each("Win32_ComputerSystem", "Manufacturer,Model,SystemFamily,TotalPhysicalMemory", obj =>
                groups.Add(Group("chassis", Display(Join(Str(obj, "Manufacturer"), Str(obj, "Model")), "PC"),
                    Row("manufacturer", Str(obj, "Manufacturer")), Row("model", Str(obj, "Model")),
                    Row("family", Str(obj, "SystemFamily")), Row("ram_total", FormatGb(Ulong(obj, "TotalPhysicalMemory"))))));
            Each("Win32_SystemEnclosure", "Manufacturer,SerialNumber,SMBIOSAssetTag,ChassisTypes", obj =>
                groups.Add(Group("enclosure", Display(Str(obj, "Manufacturer"), "Chassis"),
                    Row("manufacturer", Str(obj, "Manufacturer")), Row("serial", Str(obj, "SerialNumber")), Row("asset", Str(obj, "SMBIOSAssetTag")))));
            Each("Win32_BaseBoard", "Manufacturer,Product,SerialNumber,Version", obj =>
                groups.Add(Group("board", Display(Join(Str(obj, "Manufacturer"), Str(obj, "Product")), "Motherboard"),
                    Row("manufacturer", Str(obj, "Manufacturer")), Row("model", Str(obj, "Product")),
                    Row("version", Str(obj, "Version")), Row("serial", Str(obj, "SerialNumber")))));
            Each("Win32_BIOS", "Manufacturer,SMBIOSBIOSVersion,ReleaseDate,SerialNumber,Version", obj =>
                groups.Add(Group("bios", Display(Join(Str(obj, "Manufacturer"), Str(obj, "SMBIOSBIOSVersion")), "BIOS"),
                    Row("manufacturer", Str(obj, "Manufacturer")), Row("version", Str(obj, "SMBIOSBIOSVersion")),
                    Row("release", FormatBiosDate(Str(obj, "ReleaseDate"))), Row("serial", Str(obj, "SerialNumber")))));
            Each("Win32_Processor", "Name,Manufacturer,NumberOfCores,NumberOfLogicalProcessors,MaxClockSpeed,CurrentClockSpeed,L2CacheSize,L3CacheSize,SocketDesignation,ProcessorId,SerialNumber", obj =>
                groups.Add(Group("cpu", Display(Str(obj, "Name"), "CPU"),
                    Row("manufacturer", Str(obj, "Manufacturer")), Row("socket", Str(obj, "SocketDesignation")),
                    Row("cores", Str(obj, "NumberOfCores")), Row("threads", Str(obj, "NumberOfLogicalProcessors")),
                    Row("base_clock", Suffix(Str(obj, "MaxClockSpeed"), " MHz")), Row("clock", Suffix(Str(obj, "CurrentClockSpeed"), " MHz")),
                    Row("l2", Suffix(Str(obj, "L2CacheSize"), " KB")), Row("l3", Suffix(Str(obj, "L3CacheSize"), " KB")),
                    Row("id", Str(obj, "ProcessorId")), Row("serial", Str(obj, "SerialNumber")))));
            Each("Win32_VideoController", "Name,AdapterCompatibility,AdapterRAM,DriverVersion,VideoProcessor,PNPDeviceID", obj =>
                groups.Add(Group("gpu", Display(Str(obj, "Name"), "GPU"),
                    Row("manufacturer", Str(obj, "AdapterCompatibility")), Row("memory", FormatMb(Ulong(obj, "AdapterRAM"))),
                    Row("driver", Str(obj, "DriverVersion")), Row("video", Str(obj, "VideoProcessor")),
                    Row("pnp", Str(obj, "PNPDeviceID")))));
            Each("Win32_PhysicalMemory", "BankLabel,DeviceLocator,Capacity,Speed,ConfiguredClockSpeed,Manufacturer,PartNumber,SerialNumber,SMBIOSMemoryType", obj =>
                {
                    // Titles prefer DeviceLocator, then BankLabel, then "RAM".
                    var title = Display(First(Str(obj, "DeviceLocator"), Str(obj, "BankLabel")), "RAM");
                    groups.Add(Group("ram", title,
                        Row("locator", Str(obj, "DeviceLocator")), Row("bank", Str(obj, "BankLabel")),
                        Row("capacity", FormatGb(Ulong(obj, "Capacity"))), Row("speed", Suffix(Str(obj, "Speed"), " MHz")),
                        Row("configured", Suffix(Str(obj, "ConfiguredClockSpeed"), " MHz")),
                        Row("manufacturer", Str(obj, "Manufacturer")), Row("part", Str(obj, "PartNumber")),
                        Row("serial", Str(obj, "SerialNumber"))));
                });
            Each("Win32_DiskDrive", "Model,Size,SerialNumber,InterfaceType,FirmwareRevision,MediaType", obj =>
                groups.Add(Group("disk", Display(Str(obj, "Model"), "Drive"),
                    Row("size", FormatGb(Ulong(obj, "Size"))), Row("interface", Str(obj, "InterfaceType")),
                    Row("firmware", Str(obj, "FirmwareRevision")), Row("media", Str(obj, "MediaType")),
                    Row("serial", Str(obj, "SerialNumber")))));
            Each("Win32_LogicalDisk", "DeviceID,Size,FreeSpace,VolumeName,DriveType,VolumeSerialNumber,FileSystem", obj =>
                {
                    // DriveType 3 is WMI's local disk type, so removable, network and optical
                    // volumes are skipped.
                    if (Ulong(obj, "DriveType") != 3)
                        return;
                    var title = Join(Str(obj, "DeviceID"), Str(obj, "VolumeName"));
                    groups.Add(Group("volume", Display(title, "Volume"),
                        Row("fs", Str(obj, "FileSystem")), Row("size", FormatGb(Ulong(obj, "Size"))),
                        Row("free", FormatGb(Ulong(obj, "FreeSpace"))),
                        Row("serial", Str(obj, "VolumeSerialNumber"))));
                });
            Each("Win32_NetworkAdapter", "Name,MACAddress,Speed,NetEnabled,PhysicalAdapter,Manufacturer,PNPDeviceID", obj =>
                {
                    // An adapter is kept if it is either enabled or physical, and only when it
                    // reports a MAC address.
                    var enabled = Bool(obj, "NetEnabled") || Bool(obj, "PhysicalAdapter");
                    if (!enabled || string.IsNullOrWhiteSpace(Str(obj, "MACAddress")))
                        return;
                    var speed = Ulong(obj, "Speed");
                    // Speed is in bits per second: 1000000000 becomes "1000 Mbps"; zero or missing
                    // gives an empty string, which Row then drops.
                    var speedText = speed > 0 ? (speed / 1_000_000m).ToString("0", CultureInfo.InvariantCulture) + " Mbps" : "";
                    groups.Add(Group("net", Display(Str(obj, "Name"), "LAN"),
                        Row("manufacturer", Str(obj, "Manufacturer")), Row("mac", Str(obj, "MACAddress")),
                        Row("speed", speedText), Row("pnp", Str(obj, "PNPDeviceID"))));
                });
        }
        /// <summary>
        /// Selects only the named columns from root\CIMV2. A throwing callback skips just that
        /// object, and a failing query skips the whole class, so neither error reaches Collect.
        /// </summary>
        private static void Each(string wmiClass, string columns, Action<ManagementObject> append)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT " + columns + " FROM " + wmiClass);
                foreach (ManagementObject obj in searcher.Get())
                {
                    try { append(obj); }
                    catch { }
                }
            }
            catch { }
        }
        /// <summary>
        /// Null rows from Row are skipped, so a group may end up with an empty rows array.
        /// </summary>
        private static JObject Group(string kind, string title, params JObject?[] rows)
        {
            var arr = new JArray();
            foreach (var row in rows)
                if (row is not null) arr.Add(row);
            return new JObject { ["kind"] = kind, ["title"] = title ?? kind, ["rows"] = arr };
        }
        /// <summary>
        /// Returns null for junk, so callers can pass every candidate row and let Group drop the
        /// empty ones; kept values are trimmed.
        /// </summary>
        private static JObject? Row(string key, string value)
        {
            if (IsJunk(value)) return null;
            return new JObject { ["key"] = key, ["value"] = value.Trim() };
        }
        /// <summary>
        /// Case-insensitive match against blank text and a fixed set of firmware filler strings.
        /// </summary>
        private static bool IsJunk(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;
            var v = value!.Trim();
            if (v.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return true;
            if (v.Equals("None", StringComparison.OrdinalIgnoreCase)) return true;
            if (v.Equals("Default string", StringComparison.OrdinalIgnoreCase)) return true;
            if (v.Equals("To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase)) return true;
            if (v.Equals("To Be Filled By O.E.M.", StringComparison.OrdinalIgnoreCase)) return true;
            if (v.Equals("System Serial Number", StringComparison.OrdinalIgnoreCase)) return true;
            if (v.Equals("System Product Name", StringComparison.OrdinalIgnoreCase)) return true;
            if (v.Equals("00000000-0000-0000-0000-000000000000", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        private static string Str(ManagementObject obj, string key)
        {
            // Null properties and read errors both become an empty string, so callers never see
            // null.
            try { return Convert.ToString(obj[key])?.Trim() ?? ""; }
            catch { return ""; }
        }
        private static ulong Ulong(ManagementObject obj, string key)
        {
            // Null reads as 0 and conversion failures return 0; the format helpers treat 0 as
            // having no value.
            try { return Convert.ToUInt64(obj[key] ?? 0); }
            catch { return 0; }
        }
        private static bool Bool(ManagementObject obj, string key)
        {
            try { return Convert.ToBoolean(obj[key] ?? false); }
            catch { return false; }
        }
        private static string Display(string value, string fallback)
        {
            // Returns the trimmed value, or the given fallback when the value is junk.
            return IsJunk(value) ? fallback : value.Trim();
        }
        private static string Join(params string[] parts)
        {
            // Joins the non-junk parts with single spaces; if all parts are junk the result is "",
            // which Display turns into its fallback.
            return string.Join(" ", parts.Where(p => !IsJunk(p))).Trim();
        }
        private static string First(params string[] parts)
        {
            // Returns the first non-junk part untrimmed, or "" when every part is junk.
            foreach (var p in parts)
                if (!IsJunk(p)) return p;
            return "";
        }
        private static string Suffix(string raw, string suffix)
        {
            // "3200" with " MHz" gives "3200 MHz"; junk gives "", so Row drops it.
            return IsJunk(raw) ? "" : raw.Trim() + suffix;
        }
        private static string FormatBiosDate(string raw)
        {
            // Reformats only when the first eight characters are digits; otherwise the raw text
            // passes through unchanged.
            if (raw.Length >= 8 && raw.Take(8).All(char.IsDigit))
                return raw.Substring(0, 4) + "-" + raw.Substring(4, 2) + "-" + raw.Substring(6, 2);
            return raw;
        }
        private static string FormatMb(ulong bytes)
        {
            // Binary megabytes with no decimals: 4293918720 becomes "4095 MB"; 0 gives "", so the
            // row is dropped.
            if (bytes <= 0) return "";
            return (bytes / 1048576.0).ToString("0", CultureInfo.InvariantCulture) + " MB";
        }
        private static string FormatGb(ulong bytes)
        {
            // Binary gigabytes with at most one decimal: 500107862016 becomes "465.8 GB".
            if (bytes <= 0) return "";
            return (bytes / 1073741824.0).ToString("0.#", CultureInfo.InvariantCulture) + " GB";
        }
    }
}
