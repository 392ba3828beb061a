using System.Reflection;
using LibreHardwareMonitor.Hardware;
using LibreHardwareMonitor.PawnIo;

namespace lanneren.Core;

internal static partial class AmdPboReader
{
    /// <summary>
    /// Reads the snapshot through the Ryzen SMU the library keeps on an AMD CPU node. A node
    /// without one gives false and a snapshot nobody has read (DeviceUnavailable).
    /// </summary>
    internal static bool TryRead(IHardware hw, out AmdPboSnapshot result)
    {
        result = new AmdPboSnapshot();
        if (hw is null || hw.HardwareType != HardwareType.Cpu) return false;
        for (var t = hw.GetType(); t is not null; t = t.BaseType)
        {
            if (t.GetField("_smu", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(hw) is RyzenSmu smu)
            {
                result = Read(smu);
                return true;
            }
        }
        return false;
    }
}
