using LibreHardwareMonitor.Hardware;
using lanneren.Core;

namespace lanneren.Services.Bench;

/// <summary>
/// The rest of a sensor read that the MCP tool get_pc_details shows: CPU load and the GPU's
/// temperature, hot spot, core clock, power and load, from the same hardware snapshot. A value
/// that was not read is 0 (as in Read).
/// </summary>
internal static partial class BenchHostSensors
{
    internal readonly partial record struct Sample
    {
        public float CpuLoad => Pick(cpu: true, SensorType.Load, "Total");
        public float GpuTemp => Pick(cpu: false, SensorType.Temperature, "Core");
        public float GpuHot => Pick(cpu: false, SensorType.Temperature, "Hot Spot");
        public float GpuMhz => Pick(cpu: false, SensorType.Clock, "Core");
        public float GpuW => Pick(cpu: false, SensorType.Power, "");
        public float GpuLoad => Pick(cpu: false, SensorType.Load, "Core");
    }

    /// <summary>First finite positive value of the given type whose name contains the hint
    /// (an empty hint takes the first of the type), on the CPU or on a GPU.</summary>
    private static float Pick(bool cpu, SensorType type, string hint)
    {
        float found = 0;
        HardwareSnapshot.Walk(HardwareDataCollector.Instance.GetHardwareSnapshot(), hw =>
        {
            bool gpu = hw.Type is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel;
            if (found > 0 || (cpu ? hw.Type != HardwareType.Cpu : !gpu)) return;
            foreach (LhmSensorSnap s in hw.Sensors)
            {
                if (s.SensorType != type || s.Value is not float v || !float.IsFinite(v) || v <= 0) continue;
                if (hint.Length > 0 && !(s.Name ?? "").Contains(hint, StringComparison.OrdinalIgnoreCase)) continue;
                found = v;
                return;
            }
        });
        return found;
    }
}
