using LibreHardwareMonitor.Hardware;
using lanneren.Core;

namespace lanneren.Services.Bench;

/// <summary>
/// One read of the CPU's temperature, average core clock and package power from the hardware
/// snapshot (HardwareDataCollector). A value that was not read is 0.
/// </summary>
internal static partial class BenchHostSensors
{
    internal readonly partial record struct Sample(float CpuTemp, float CpuMhz, float CpuW);

    public static Sample Read()
    {
        float temp = 0, watts = 0, mhzSum = 0;
        int tempPri = 0, mhzN = 0;
        HardwareSnapshot.Walk(HardwareDataCollector.Instance.GetHardwareSnapshot(), hw =>
        {
            if (hw.Type != HardwareType.Cpu) return;
            foreach (LhmSensorSnap s in hw.Sensors)
            {
                if (s.Value is not float v || !float.IsFinite(v) || v <= 0) continue;
                string n = s.Name ?? "";
                switch (s.SensorType)
                {
                    case SensorType.Temperature when v <= 125:
                        // Package first, then Tctl, then CCD, then any other CPU temperature.
                        int pri = n.Contains("Package", StringComparison.OrdinalIgnoreCase) ? 4
                            : n.Contains("Tctl", StringComparison.OrdinalIgnoreCase) ? 3
                            : n.Contains("CCD", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
                        if (pri > tempPri) { tempPri = pri; temp = v; }
                        break;
                    case SensorType.Power when n.Contains("Package", StringComparison.OrdinalIgnoreCase):
                        if (watts == 0) watts = v;
                        break;
                    case SensorType.Clock when n.StartsWith("Core #", StringComparison.OrdinalIgnoreCase):
                        mhzSum += v; mhzN++;
                        break;
                }
            }
        });
        return new Sample(temp, mhzN > 0 ? mhzSum / mhzN : 0, watts);
    }
}
