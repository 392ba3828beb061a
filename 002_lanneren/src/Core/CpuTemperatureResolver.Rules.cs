using System;
using System.Collections.Generic;
using LibreHardwareMonitor.Hardware;

namespace lanneren.Core;

/// <summary>
/// The naming rules of the resolver: which sensors are CPU temperatures at all, which are per
/// core, and how well a name stands for "the CPU temperature" in Auto.
/// </summary>
public static partial class CpuTemperatureResolver
{
    /// <summary>The temperature sensors of every CPU node in the snapshot, first of each name.</summary>
    public static List<CpuTempSample> CollectFromSnapshot(IEnumerable<LhmHardwareSnap> hardware)
    {
        var list = new List<CpuTempSample>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HardwareSnapshot.Walk(hardware, hw =>
        {
            if (hw.Type != HardwareType.Cpu) return;
            foreach (var s in hw.Sensors)
            {
                if (s.SensorType != SensorType.Temperature || s.Value is not float v) continue;
                if (string.IsNullOrWhiteSpace(s.Name) || !seen.Add(s.Name)) continue;
                list.Add(new CpuTempSample { Name = s.Name, Value = v });
            }
        });
        return list;
    }

    /// <summary>The stored mode text as a mode; unknown text is Auto.</summary>
    private static CpuTempSourceMode ParseMode(string? text) =>
        Enum.TryParse(text?.Trim(), true, out CpuTempSourceMode mode) && Enum.IsDefined(mode) ? mode : CpuTempSourceMode.Auto;

    /// <summary>A plausible die temperature: above 0 and below 125 °C.</summary>
    private static bool IsValidCelsius(float value) => float.IsFinite(value) && value > 0f && value < 125f;

    /// <summary>Readings that are distances or margins, not temperatures.</summary>
    private static bool IsExcludedName(string name) =>
        name.Contains("Distance", StringComparison.OrdinalIgnoreCase)
        || name.Contains("TjMax", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Margin", StringComparison.OrdinalIgnoreCase);

    /// <summary>One core's or one CCD's sensor ("Core #3", "P-Core #1", "CCD1 (Tdie)").</summary>
    private static bool IsCoreLikeName(string name) =>
        name.Contains("Core #", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("CCD", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// How well the name stands for the whole CPU: package and Tctl/Tdie 10, Core Max 8, a CCD 6,
    /// Core Average 5, a single core 3, anything else 1.
    /// </summary>
    private static int ScoreAuto(string name)
    {
        if (name.Contains("Package", StringComparison.OrdinalIgnoreCase)
            || name.Contains("Tctl", StringComparison.OrdinalIgnoreCase)
            || (name.Contains("Tdie", StringComparison.OrdinalIgnoreCase) && !name.StartsWith("CCD", StringComparison.OrdinalIgnoreCase)))
            return 10;
        if (name.Contains("Core Max", StringComparison.OrdinalIgnoreCase)) return 8;
        if (name.StartsWith("CCD", StringComparison.OrdinalIgnoreCase)) return 6;
        if (name.Contains("Core Average", StringComparison.OrdinalIgnoreCase)) return 5;
        if (IsCoreLikeName(name)) return 3;
        return 1;
    }
}
