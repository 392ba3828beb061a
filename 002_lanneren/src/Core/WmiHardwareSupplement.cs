/*
 * Adds hardware found through WMI to a hardware snapshot list when the list lacks that category.
 * MergeInto first walks the incoming list to note which categories (CPU, memory, DIMMs under
 * memory, storage, network, GPU) are already there. It then rebuilds a static WMI result cache if
 * the cache is older than five seconds, and appends deep copies of the cached entries for missing
 * categories only. Each WMI query method keeps its own failure flag: after one exception it
 * reports through CrashProbe.Fail and returns empty or null on every later call. The flags are
 * never reset, even when the cache is rebuilt.
 */
using LibreHardwareMonitor.Hardware;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using lanneren.Core;

namespace lanneren.Core;

/// <summary>
/// Supplemental Windows WMI hardware enumeration used when the bundled
/// LibreHardwareMonitor stack exposes chipset-specific reads but misses generic
/// devices such as DIMMs, disks, NICs, GPUs, CPU/OS memory totals.
/// Results are injected only for hardware classes LHM did not already provide.
/// </summary>
internal static class WmiHardwareSupplement
{
    /// <summary>
    /// Shared across all MergeInto calls and rebuilt at most once per five seconds. Callers only
    /// ever receive clones (CloneOne), so merging never mutates these entries.
    /// </summary>
    private static List<LhmHardwareSnap> _cached;
    /// <summary>
    /// MinValue only matters together with a null _cached; the first call builds the cache either
    /// way.
    /// </summary>
    private static DateTime _cachedUtc = DateTime.MinValue;

    // Each WMI sub-query has its own broken flag so a Win32_NetworkAdapter
    // failure doesn't take down DIMM enumeration & vice-versa.
    private static bool _dimmsWmiBroken;
    private static bool _gpusWmiBroken;
    private static bool _ramWmiBroken;
    private static bool _disksWmiBroken;
    private static bool _logicalDisksWmiBroken;
    private static bool _networksWmiBroken;
    private static bool _cpuStubWmiBroken;

    /// <summary>
    /// Mutates the given list in place; a null list is ignored.
    /// </summary>
    public static void MergeInto(List<LhmHardwareSnap> snap) {
        if (snap == null) return;

        bool hasCpu = false;
        bool hasMemory = false;
        bool hasDimmChild = false;
        bool hasStorage = false;
        bool hasNetwork = false;
        bool hasGpu = false;

        // The flags are set from every node that Walk visits. hasDimmChild also becomes true when
        // a memory node's Id carries the "wmi/dimm/" prefix, which is how a loose DIMM root added
        // by a previous merge is recognised.
        HardwareSnapshot.Walk(snap, hw => {
            if (hw.Type == HardwareType.Cpu) hasCpu = true;
            else if (hw.Type == HardwareType.Memory) {
                hasMemory = true;
                if (hw.Id.StartsWith("wmi/dimm/", StringComparison.OrdinalIgnoreCase)
                    || hw.Children.Exists(c => c.Type == HardwareType.Memory))
                    hasDimmChild = true;
            }
            else if (hw.Type == HardwareType.Storage) hasStorage = true;
            else if (hw.Type == HardwareType.Network) hasNetwork = true;
            else if (hw.Type is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel) hasGpu = true;
        });

        // Example: a call at t=0 builds the cache, a call at t=3 reuses it, and a call at t=6
        // rebuilds it. A query whose failure flag is set contributes nothing to a rebuild.
        if (_cached == null || (DateTime.UtcNow - _cachedUtc).TotalSeconds > 5) {
            _cached = new List<LhmHardwareSnap>();

            // When OS memory totals are available, DIMMs are nested under the "Generic Memory"
            // node. Otherwise each DIMM becomes its own Memory-typed root.
            var ram = TryRam();
            if (ram != null) {
                ram.Children.AddRange(TryDimms());
                _cached.Add(ram);
            } else {
                foreach (var dimm in TryDimms()) _cached.Add(dimm);
            }
            _cached.AddRange(TryGpus());
            _cached.AddRange(TryDisks());
            _cached.AddRange(TryLogicalDisksAsRoots());
            _cached.AddRange(TryNetworks());
            var cpu = TryCpuStub();
            if (cpu != null) _cached.Add(cpu);
            _cachedUtc = DateTime.UtcNow;
        }

        // Find searches only the top level, so this is the first top-level memory node. A memory
        // node seen only as a nested child by Walk leaves this null.
        var lhmMemory = snap.Find(h => h.Type == HardwareType.Memory);
        foreach (var hw in _cached) {
            // With no memory present, the cached memory entry is cloned in and its children define
            // whether DIMMs now exist. With memory present but no DIMMs, only the children of a
            // cached entry are copied under lhmMemory. A childless cached entry adds nothing in
            // that case.
            if (hw.Type == HardwareType.Memory) {
                if (!hasMemory) {
                    snap.Add(CloneOne(hw));
                    hasMemory = true;
                    // Points at the clone just added, so later cached memory entries attach their
                    // DIMMs to it rather than to nothing.
                    lhmMemory = snap[^1];
                    hasDimmChild = hw.Children.Count > 0;
                } else if (!hasDimmChild && hw.Children.Count > 0 && lhmMemory is not null) {
                    foreach (var child in hw.Children) lhmMemory.Children.Add(CloneOne(child));
                    hasDimmChild = true;
                }
            } else if (hw.Type == HardwareType.Storage && hasStorage) {
                continue;
            } else if (hw.Type == HardwareType.Cpu && hasCpu) {
                continue;
            } else if (hw.Type == HardwareType.Network && hasNetwork) {
                continue;
            } else if (hw.Type is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel && hasGpu) {
                continue;
            } else {
                snap.Add(CloneOne(hw));
            }
        }
    }

    private static LhmHardwareSnap CloneOne(LhmHardwareSnap hw) => new() {
        Name = hw.Name,
        Id = hw.Id,
        Type = hw.Type,
        Sensors = hw.Sensors.Select(s => new LhmSensorSnap {
            Name = s.Name,
            SensorType = s.SensorType,
            Value = s.Value,
            Min = s.Min,
            Max = s.Max,
        }).ToList(),
        Children = hw.Children.Select(CloneOne).ToList(),
    };

    /// <summary>
    /// Each physical module yields one Memory node. Example label: DeviceLocator blank and
    /// BankLabel "BANK 0" gives "BANK 0"; both blank at index 2 gives "DIMM 3". The index in the Id
    /// keeps modules with equal labels distinct.
    /// </summary>
    private static List<LhmHardwareSnap> TryDimms() {
        var result = new List<LhmHardwareSnap>();
        if (_dimmsWmiBroken) return result;
        try {
            using var searcher = new ManagementObjectSearcher(
                "SELECT BankLabel, DeviceLocator, Capacity, Speed, ConfiguredClockSpeed, " +
                "ConfiguredVoltage, Manufacturer, PartNumber FROM Win32_PhysicalMemory");
            var index = 0;
            foreach (ManagementBaseObject mo in searcher.Get()) {
                var device = (mo["DeviceLocator"] as string ?? "").Trim();
                var bank = (mo["BankLabel"] as string ?? "").Trim();
                var mfg = (mo["Manufacturer"] as string ?? "").Trim();
                var part = (mo["PartNumber"] as string ?? "").Trim();
                var label = !string.IsNullOrWhiteSpace(device) ? device
                    : !string.IsNullOrWhiteSpace(bank) ? bank
                    : $"DIMM {index + 1}";
                var name = label;
                if (!string.IsNullOrWhiteSpace(mfg)) name += $" {mfg}";
                if (!string.IsNullOrWhiteSpace(part)) name += $" {part}";

                var sensors = new List<LhmSensorSnap>();
                var capacity = ToUlong(mo["Capacity"]);
                if (capacity > 0)
                    sensors.Add(Sensor("Capacity", SensorType.Data, (float)(capacity / 1024.0 / 1024.0 / 1024.0)));
                var clock = ToUint(mo["ConfiguredClockSpeed"]);
                var speed = ToUint(mo["Speed"]);
                if (clock > 0) sensors.Add(Sensor("Configured Clock", SensorType.Clock, clock));
                // Example: clock 4800 and speed 5600 give "Configured Clock" 4800 and "SPD Speed"
                // 5600. Both 4800 give "Configured Clock" and "Memory" at 4800. Clock 0 with speed
                // 5600 gives only "SPD Speed".
                if (speed > 0 && speed != clock) sensors.Add(Sensor("SPD Speed", SensorType.Clock, speed));
                else if (speed > 0) sensors.Add(Sensor("Memory", SensorType.Clock, speed));
                var voltage = ToVoltage(mo["ConfiguredVoltage"]);
                if (voltage > 0) sensors.Add(Sensor("SPD Voltage", SensorType.Voltage, voltage));

                result.Add(new LhmHardwareSnap {
                    Name = name.Trim(),
                    Id = $"wmi/dimm/{label}/{index.ToString(CultureInfo.InvariantCulture)}",
                    Type = HardwareType.Memory,
                    Sensors = sensors,
                });
                index++;
            }
        } catch (Exception ex) {
            // Suppress future attempts so we don't keep failing the LHM tick.
            // This path is purely a supplement.
            _dimmsWmiBroken = true;
            // The flag is set before reporting, so this module query is not retried on later cache
            // rebuilds.
            CrashProbe.Fail("WmiHardwareSupplement.TryDimms (Win32_PhysicalMemory)", ex);
        }
        return result;
    }

    /// <summary>
    /// Skips rows with a blank name or a name containing "basic render", "microsoft basic" or
    /// "remote desktop".
    /// </summary>
    private static List<LhmHardwareSnap> TryGpus() {
        var result = new List<LhmHardwareSnap>();
        if (_gpusWmiBroken) return result;
        try {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, AdapterCompatibility, AdapterRAM, CurrentRefreshRate, DriverVersion, PNPDeviceID FROM Win32_VideoController");
            var index = 0;
            foreach (ManagementBaseObject mo in searcher.Get()) {
                var name = (mo["Name"] as string ?? "").Trim();
                if (string.IsNullOrWhiteSpace(name)
                    || name.IndexOf("basic render", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("microsoft basic", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("remote desktop", StringComparison.OrdinalIgnoreCase) >= 0) {
                    continue;
                }

                var sensors = new List<LhmSensorSnap>();
                var ramBytes = ToUlong(mo["AdapterRAM"]);
                if (ramBytes > 0)
                    sensors.Add(Sensor("Dedicated Memory", SensorType.SmallData, (float)(ramBytes / 1024.0 / 1024.0)));
                var refresh = ToUint(mo["CurrentRefreshRate"]);
                if (refresh > 0)
                    sensors.Add(Sensor("Refresh Rate", SensorType.Frequency, refresh));

                // Anything not matched as NVIDIA or AMD/Radeon is typed GpuIntel. Note that "amd"
                // is a plain substring test on name plus AdapterCompatibility.
                var hwType = HardwareType.GpuIntel;
                // A null AdapterCompatibility interpolates as an empty string, so only the name is
                // tested.
                var sid = $"{name} {(mo["AdapterCompatibility"] as string)}";
                if (sid.IndexOf("nvidia", StringComparison.OrdinalIgnoreCase) >= 0) hwType = HardwareType.GpuNvidia;
                else if (sid.IndexOf("amd", StringComparison.OrdinalIgnoreCase) >= 0
                         || sid.IndexOf("radeon", StringComparison.OrdinalIgnoreCase) >= 0) hwType = HardwareType.GpuAmd;

                result.Add(new LhmHardwareSnap {
                    Name = name,
                    Id = $"wmi/gpu/{(mo["PNPDeviceID"] as string ?? index.ToString(CultureInfo.InvariantCulture))}",
                    Type = hwType,
                    Sensors = sensors,
                });
                index++;
            }
        } catch (Exception ex) {
            _gpusWmiBroken = true;
            CrashProbe.Fail("WmiHardwareSupplement.TryGpus (Win32_VideoController)", ex);
        }
        return result;
    }

    /// <summary>
    /// Builds one node from the first Win32_OperatingSystem row, whose memory sizes are in
    /// kilobytes. Two divisions by 1024 therefore yield GiB, e.g. 33554432 becomes 32.
    /// </summary>
    private static LhmHardwareSnap TryRam() {
        if (_ramWmiBroken) return null;
        try {
            ulong totalBytes = 0;
            ulong freeBytes = 0;

            using (var searcher = new ManagementObjectSearcher(
                       "SELECT TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem")) {
                foreach (ManagementBaseObject mo in searcher.Get()) {
                    totalBytes = ToUlong(mo["TotalVisibleMemorySize"]);
                    freeBytes = ToUlong(mo["FreePhysicalMemory"]);
                    break;
                }
            }

            // Returning null here makes MergeInto add DIMMs as loose roots instead.
            if (totalBytes == 0) return null;

            var totalGiB = totalBytes / 1024.0 / 1024.0;
            var freeGiB = freeBytes / 1024.0 / 1024.0;
            // Clamped at zero so a free value above the total cannot give negative use. Example:
            // 32 GiB total and 8 GiB free give 24 GiB used and 75%.
            var usedGiB = Math.Max(0.0, totalGiB - freeGiB);
            var usedPct = totalGiB > 0
                ? (float)Math.Clamp(usedGiB / totalGiB * 100.0, 0, 100)
                : 0f;

            // Keeps the highest Speed over all modules, e.g. 4800 and 5600 report 5600.
            uint speed = 0;
            using (var searcher = new ManagementObjectSearcher(
                       "SELECT Speed FROM Win32_PhysicalMemory")) {
                foreach (ManagementBaseObject mo in searcher.Get()) {
                    var candidate = ToUint(mo["Speed"]);
                    if (candidate > speed) speed = candidate;
                }
            }

            var sensors = new List<LhmSensorSnap> {
                Sensor("Memory", SensorType.Load, usedPct),
                Sensor("Memory Used", SensorType.Data, (float)usedGiB),
                Sensor("Memory Available", SensorType.Data, (float)freeGiB),
            };
            if (speed > 0) sensors.Add(Sensor("Memory", SensorType.Clock, speed));

            return new LhmHardwareSnap {
                Name = "Generic Memory",
                Id = "wmi/memory",
                Type = HardwareType.Memory,
                Sensors = sensors,
            };
        } catch (Exception ex) {
            _ramWmiBroken = true;
            CrashProbe.Fail("WmiHardwareSupplement.TryRam (Win32_OperatingSystem/Win32_PhysicalMemory)", ex);
            return null;
        }
    }

    /// <summary>
    /// One Storage node per physical drive, with Size converted from bytes to GiB. A drive with no
    /// size gets no sensors.
    /// </summary>
    private static List<LhmHardwareSnap> TryDisks() {
        var result = new List<LhmHardwareSnap>();
        if (_disksWmiBroken) return result;
        try {
            using var searcher = new ManagementObjectSearcher(
                "SELECT DeviceID, Model, Size, MediaType FROM Win32_DiskDrive");
            var index = 0;
            foreach (ManagementBaseObject mo in searcher.Get()) {
                // A null model becomes "Disk"; a whitespace-only model falls through to "Disk n"
                // below.
                var model = (mo["Model"] as string ?? "Disk").Trim();
                var size = ToUlong(mo["Size"]);
                var sizeGiB = size > 0 ? (float)(size / 1024.0 / 1024.0 / 1024.0) : 0f;
                var sensors = new List<LhmSensorSnap>();
                if (sizeGiB > 0) sensors.Add(Sensor("Size", SensorType.Data, sizeGiB));

                result.Add(new LhmHardwareSnap {
                    Name = string.IsNullOrWhiteSpace(model) ? $"Disk {index + 1}" : model,
                    Id = $"wmi/disk/{(mo["DeviceID"] as string ?? index.ToString(CultureInfo.InvariantCulture))}",
                    Type = HardwareType.Storage,
                    Sensors = sensors,
                });
                index++;
            }
        } catch (Exception ex) {
            _disksWmiBroken = true;
            CrashProbe.Fail("WmiHardwareSupplement.TryDisks (Win32_DiskDrive)", ex);
        }
        return result;
    }

    /// <summary>
    /// DriveType=3 limits the query to local fixed volumes, which are added as Storage roots next
    /// to the physical disks.
    /// </summary>
    private static List<LhmHardwareSnap> TryLogicalDisksAsRoots() {
        var result = new List<LhmHardwareSnap>();
        if (_logicalDisksWmiBroken) return result;
        try {
            using var searcher = new ManagementObjectSearcher(
                "SELECT DeviceID, Size, FreeSpace, VolumeName FROM Win32_LogicalDisk WHERE DriveType=3");
            foreach (ManagementBaseObject mo in searcher.Get()) {
                var device = mo["DeviceID"] as string ?? "Disk";
                var size = ToUlong(mo["Size"]);
                var free = ToUlong(mo["FreeSpace"]);
                // Skipping zero size keeps the percentage below from dividing by zero.
                if (size == 0) continue;
                var totalGiB = (float)(size / 1024.0 / 1024.0 / 1024.0);
                var freeGiB = (float)(free / 1024.0 / 1024.0 / 1024.0);
                // Example: 500 GiB size and 125 GiB free give 75% used.
                var used = (float)Math.Clamp((size - free) * 100.0 / size, 0, 100);
                var volume = mo["VolumeName"] as string;
                var name = string.IsNullOrWhiteSpace(volume) ? device : $"{device} {volume}";
                result.Add(new LhmHardwareSnap {
                    Name = name,
                    Id = $"wmi/volume/{device}",
                    Type = HardwareType.Storage,
                    Sensors = new List<LhmSensorSnap> {
                        Sensor("Used Space", SensorType.Load, used),
                        Sensor("Total", SensorType.Data, totalGiB),
                        Sensor("Free", SensorType.Data, freeGiB),
                    },
                });
            }
        } catch (Exception ex) {
            _logicalDisksWmiBroken = true;
            CrashProbe.Fail("WmiHardwareSupplement.TryLogicalDisksAsRoots (Win32_LogicalDisk)", ex);
        }
        return result;
    }

    /// <summary>
    /// Keeps adapters that have a MAC address and report either NetEnabled or PhysicalAdapter as
    /// true; a missing flag counts as false.
    /// </summary>
    private static List<LhmHardwareSnap> TryNetworks() {
        var result = new List<LhmHardwareSnap>();
        if (_networksWmiBroken) return result;
        try {
            // Some Win32_NetworkAdapter rows omit NetEnabled / PhysicalAdapter,
            // so read the two bool flags tolerantly.
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, MACAddress, Speed, NetEnabled, PhysicalAdapter FROM Win32_NetworkAdapter");
            foreach (ManagementBaseObject mo in searcher.Get()) {
                var mac = mo["MACAddress"] as string ?? "";
                if (string.IsNullOrWhiteSpace(mac)) continue;

                bool netEnabled = mo["NetEnabled"] is bool neA && neA;
                bool phys = mo["PhysicalAdapter"] is bool phA && phA;
                if (!netEnabled && !phys) continue;

                var name = (mo["Name"] as string ?? "NIC").Trim();
                var speed = ToUlong(mo["Speed"]);

                var sensors = new List<LhmSensorSnap>();
                // Speed arrives in bits per second, e.g. 1000000000 becomes 1000 Mbps. Values at
                // or above long.MaxValue are dropped.
                if (speed > 0 && speed < long.MaxValue)
                    sensors.Add(Sensor("Link Speed Mbps", SensorType.Factor, (float)(speed / 1_000_000.0)));

                result.Add(new LhmHardwareSnap {
                    Name = name,
                    Id = $"wmi/nic/{mac}",
                    Type = HardwareType.Network,
                    Sensors = sensors,
                });
            }
        } catch (Exception ex) {
            _networksWmiBroken = true;
            CrashProbe.Fail("WmiHardwareSupplement.TryNetworks (Win32_NetworkAdapter)", ex);
        }
        return result;
    }

    /// <summary>
    /// Reads only the first processor row. With no rows, name stays empty and clock zero, so null
    /// is returned.
    /// </summary>
    private static LhmHardwareSnap TryCpuStub() {
        if (_cpuStubWmiBroken) return null;
        try {
            var name = "";
            uint clock = 0;
            ushort load = 0;

            using (var searcher = new ManagementObjectSearcher(
                       "SELECT Name, CurrentClockSpeed, LoadPercentage FROM Win32_Processor")) {
                foreach (ManagementBaseObject mo in searcher.Get()) {
                    name = (mo["Name"] as string ?? "CPU").Trim();
                    clock = ToUint(mo["CurrentClockSpeed"]);
                    // Clamped to 0..100. A missing LoadPercentage converts to 0, and the "CPU
                    // Total" sensor is still added with that value.
                    load = (ushort)Math.Clamp(ToUint(mo["LoadPercentage"]), 0, 100);
                    break;
                }
            }

            if (string.IsNullOrWhiteSpace(name) && clock == 0)
                return null;

            var sensors = new List<LhmSensorSnap>();
            if (clock > 0) sensors.Add(Sensor("Core Average", SensorType.Clock, clock));
            sensors.Add(Sensor("CPU Total", SensorType.Load, load));

            return new LhmHardwareSnap {
                Name = string.IsNullOrWhiteSpace(name) ? "CPU" : name,
                Id = "wmi/cpu",
                Type = HardwareType.Cpu,
                Sensors = sensors,
            };
        } catch (Exception ex) {
            _cpuStubWmiBroken = true;
            CrashProbe.Fail("WmiHardwareSupplement.TryCpuStub (Win32_Processor)", ex);
            return null;
        }
    }

    /// <summary>
    /// One WMI reading has no history, so Min and Max both equal the value.
    /// </summary>
    private static LhmSensorSnap Sensor(string name, SensorType type, float value) => new() {
        Name = name,
        SensorType = type,
        Value = value,
        Min = value,
        Max = value,
    };

    /// <summary>
    /// Null or unconvertible values become 0, which every caller treats as "absent".
    /// </summary>
    private static ulong ToUlong(object value) {
        if (value == null) return 0;
        try { return Convert.ToUInt64(value, CultureInfo.InvariantCulture); } catch { return 0; }
    }

    private static uint ToUint(object value) {
        if (value == null) return 0;
        try { return Convert.ToUInt32(value, CultureInfo.InvariantCulture); } catch { return 0; }
    }

    /// <summary>
    /// ConfiguredVoltage is taken as millivolts, e.g. 1100 becomes 1.1 V. Values from 1 to 20 are
    /// returned unchanged as if already in volts.
    /// </summary>
    private static float ToVoltage(object value) {
        var mv = ToUint(value);
        if (mv == 0) return 0;
        return mv <= 20 ? mv : mv / 1000.0f;
    }
}
