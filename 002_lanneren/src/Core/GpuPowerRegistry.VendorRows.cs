using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace lanneren.Core;

/// <summary>
/// The rows per vendor, the display-class key of a named adapter, and writing a row.
/// On means every candidate value holds its target; Off removes the values, which gives the
/// driver back its own default.
/// </summary>
internal static partial class GpuPowerRegistry
{
    private const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    private static readonly Row[] Nvidia =
    {
        new() { TitleKey = "gpu_reg_nv_pstate_t", BodyKey = "gpu_reg_nv_pstate_b", Values = new[] { ("DisableDynamicPstate", 1) } },
        new() { TitleKey = "gpu_reg_nv_async_t", BodyKey = "gpu_reg_nv_async_b", Values = new[] { ("EnableAsyncMidBufferPreemption", 0) } },
    };

    private static readonly Row[] Amd =
    {
        new() { TitleKey = "gpu_reg_amd_ulps_t", BodyKey = "gpu_reg_amd_ulps_b", Values = new[] { ("EnableUlps", 0) } },
        new() { TitleKey = "gpu_reg_amd_aspm_t", BodyKey = "gpu_reg_amd_aspm_b", Values = new[] { ("AspmL0sEnable", 0), ("AspmL1Enable", 0) } },
    };

    private static readonly Row[] Intel =
    {
        new() { TitleKey = "gpu_reg_intel_flip_t", BodyKey = "gpu_reg_intel_flip_b", Values = new[] { ("AsyncFlipsEnabled", 1) } },
    };

    /// <summary>"nvidia", "amd", "intel", or "" for an adapter name of another maker.</summary>
    public static string Vendor(string gpuName)
    {
        var n = gpuName ?? "";
        if (n.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) || n.Contains("GeForce", StringComparison.OrdinalIgnoreCase)) return "nvidia";
        if (n.Contains("AMD", StringComparison.OrdinalIgnoreCase) || n.Contains("Radeon", StringComparison.OrdinalIgnoreCase)) return "amd";
        if (n.Contains("Intel", StringComparison.OrdinalIgnoreCase) || n.Contains("Arc", StringComparison.Ordinal)) return "intel";
        return "";
    }

    public static IReadOnlyList<Row> Rows(string vendor) => vendor switch
    {
        "nvidia" => Nvidia,
        "amd" => Amd,
        "intel" => Intel,
        _ => Array.Empty<Row>(),
    };

    /// <summary>"ok", "miss" (no display-class key names this adapter) or "fail".</summary>
    public static string Set(string gpuName, Row row, bool on)
    {
        try
        {
            using var key = Open(gpuName, write: true);
            if (key is null) return "miss";
            foreach (var (name, target) in row.Values ?? Array.Empty<(string, int)>())
            {
                if (on) key.SetValue(name, target, RegistryValueKind.DWord);
                else key.DeleteValue(name, throwOnMissingValue: false);
            }
            return "ok";
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException)
        {
            return "fail";
        }
    }

    /// <summary>The 000N subkey of the display class whose DriverDesc is the adapter name, or null.</summary>
    private static RegistryKey? Open(string gpuName, bool write)
    {
        if (string.IsNullOrWhiteSpace(gpuName)) return null;
        using var cls = Registry.LocalMachine.OpenSubKey(DisplayClass, writable: false);
        if (cls is null) return null;
        foreach (var sub in cls.GetSubKeyNames())
        {
            if (sub.Length != 4 || !int.TryParse(sub, out _)) continue;
            try
            {
                using var probe = cls.OpenSubKey(sub, writable: false);
                if (probe?.GetValue("DriverDesc") is string desc && string.Equals(desc.Trim(), gpuName.Trim(), StringComparison.OrdinalIgnoreCase))
                    return cls.OpenSubKey(sub, writable: write);
            }
            catch (System.Security.SecurityException)
            {
            }
        }
        return null;
    }

    private static bool EqualsOn(RegistryKey key, string name, int target)
        => key.GetValue(name) is int value && value == target;
}
