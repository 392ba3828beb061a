using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using LibreHardwareMonitor.Hardware;

namespace lanneren.Core;

/// <summary>
/// Makes LibreHardwareMonitor's NVIDIA GPU report the NVML power percentage instead of
/// its own power readings. Before the first update the library's power sensors are taken
/// out of the GPU (replaced by an empty array) so the library stops updating them; after
/// each update the NVML value is written into those same sensor objects.
/// </summary>
internal static class NvidiaPowerFeed
{
    // Consumers keep references to the sensor objects, so the same objects are reused
    // rather than replaced.
    private static readonly ConditionalWeakTable<IHardware, ISensor[]> Taken = new();
    private static readonly FieldInfo? PowersField =
        Type.GetType("LibreHardwareMonitor.Hardware.Gpu.NvidiaGpu, LibreHardwareMonitorLib")
            ?.GetField("_powers", BindingFlags.NonPublic | BindingFlags.Instance);

    public static void BeforeUpdate(IHardware hw)
    {
        // Any entry in Taken, including an empty one, means this GPU has already been handled and
        // is never re-examined.
        if (hw.HardwareType != HardwareType.GpuNvidia || PowersField is null || Taken.TryGetValue(hw, out _)) return;
        ISensor[] members = Array.Empty<ISensor>();
        try
        {
            // Sensors are taken only when NVML reports a value for this GPU, so the library keeps
            // its own readings otherwise.
            if (PowersField.GetValue(hw) is Array sensors && sensors.Length > 0 &&
                NvmlGpu.TryPowerPercent(hw.Name, out _))
            {
                members = sensors.OfType<ISensor>().ToArray();
                // The empty array must have the field's exact element type, or SetValue throws.
                PowersField.SetValue(hw, Array.CreateInstance(PowersField.FieldType.GetElementType()!, 0));
            }
        }
        catch { members = Array.Empty<ISensor>(); }
        // An empty entry records that this GPU was checked and left alone.
        Taken.AddOrUpdate(hw, members);
    }

    public static void AfterUpdate(IHardware hw)
    {
        if (hw.HardwareType != HardwareType.GpuNvidia || !Taken.TryGetValue(hw, out var members) || members.Length == 0) return;
        if (!NvmlGpu.TryPowerPercent(hw.Name, out float pct)) return;
        foreach (ISensor member in members)
        {
            // Value may have a non-public setter, so it is found through reflection. Per-sensor
            // failures are ignored so one bad sensor does not block the others.
            try { member.GetType().GetProperty("Value")?.GetSetMethod(true)?.Invoke(member, new object?[] { pct }); }
            catch { }
        }
    }
}
