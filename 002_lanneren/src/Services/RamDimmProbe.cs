/*
 * Lists installed memory modules from WMI's Win32_PhysicalMemory, keeping up to eight with a
 * nonzero capacity. Each module is labelled by its device locator, then its bank label, then "DIMM
 * n", and its size is formatted. If WMI yields nothing, the total physical memory is split evenly
 * into two or four guessed modules. If the total is also unknown, two unsized placeholder entries
 * are returned.
 */
using System;
using System.Collections.Generic;
using System.Management;
using lanneren.Engine;

namespace lanneren.Services;

/// <summary>
/// A CapacityBytes of 0 goes with an empty SizeText and means the size is unknown.
/// </summary>
internal sealed class RamDimmInfo
{
    public string Label { get; init; } = "";
    public string SizeText { get; init; } = "";
    public long CapacityBytes { get; init; }
}

internal static class RamDimmProbe
{
    public static IReadOnlyList<RamDimmInfo> ReadInstalled()
    {
        var list = new List<RamDimmInfo>();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT BankLabel, Capacity, DeviceLocator FROM Win32_PhysicalMemory");
            // Counts only modules that are kept, so generated "DIMM n" labels have no gaps.
            var index = 1;
            foreach (ManagementObject mo in searcher.Get())
            {
                ulong capacity = 0;
                // A capacity that cannot be converted stays 0, and the module is skipped.
                try { capacity = Convert.ToUInt64(mo["Capacity"] ?? 0); } catch { }
                if (capacity == 0) continue;

                var locator = (Convert.ToString(mo["DeviceLocator"]) ?? "").Trim();
                var bank = (Convert.ToString(mo["BankLabel"]) ?? "").Trim();
                var label = !string.IsNullOrWhiteSpace(locator)
                    ? locator
                    : !string.IsNullOrWhiteSpace(bank)
                        ? bank
                        : "DIMM " + index;
                // Labels are cut to 12 characters.
                if (label.Length > 12) label = label.Substring(0, 12);

                list.Add(new RamDimmInfo
                {
                    Label = label,
                    SizeText = FormatModuleSize((long)capacity),
                    CapacityBytes = (long)capacity
                });
                index++;
                if (list.Count >= 8) break;
            }
        }
        catch
        {
        }

        if (list.Count > 0)
            return list;

        var phys = ProSessionTestMetrics.ReadPhysical();
        var total = phys.TotalBytes;
        if (total <= 0)
            return new[]
            {
                new RamDimmInfo { Label = "DIMM 1", SizeText = "", CapacityBytes = 0 },
                new RamDimmInfo { Label = "DIMM 2", SizeText = "", CapacityBytes = 0 }
            };

        // 64 GiB is at least 48 GiB, so it gives four entries of 16 GiB; 16 GiB gives two entries
        // of 8 GiB. Integer division drops any remainder.
        var sticks = total >= 48L * 1024 * 1024 * 1024 ? 4 : 2;
        var each = total / sticks;
        var fallback = new List<RamDimmInfo>(sticks);
        for (var i = 0; i < sticks; i++)
            fallback.Add(new RamDimmInfo
            {
                Label = "DIMM " + (i + 1),
                SizeText = FormatModuleSize(each),
                CapacityBytes = each
            });

        return fallback;
    }

    private static string FormatModuleSize(long bytes)
    {
        if (bytes <= 0) return "";
        // Uses binary units: 16 GiB shows as "16 GB" and 4.5 GiB as "4.5 GB". Sizes of 10 GB or
        // more are shown with no decimal.
        var gb = bytes / 1024.0 / 1024.0 / 1024.0;
        return gb >= 10 ? gb.ToString("0") + " GB" : gb.ToString("0.#") + " GB";
    }
}
