/*
 * Reads temperatures through LibreHardwareMonitor: the constructor opens a Computer with every
 * hardware category enabled, and CollectFromHardwareRecursive walks the hardware tree, refreshing
 * each node and filling one caller-owned dictionary with CPU package, Nvidia GPU and motherboard
 * mainboard/case temperatures.
 */
using System;
using System.Collections.Generic;
using LibreHardwareMonitor.Hardware;
using System.Linq;

namespace lanneren.Core
{
    public partial class HardwareReader
    {
        private readonly Computer _computer;

        public HardwareReader()
        {
            _computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMemoryEnabled = true,
                IsMotherboardEnabled = true,
                IsControllerEnabled = true,
                IsNetworkEnabled = true,
                IsStorageEnabled = true,
            };
            _computer.Open();
        }

        private static Dictionary<string, float?> CollectFromHardwareRecursive(IEnumerable<IHardware> hardwareList, Dictionary<string, float?> result)
        {
            foreach (var shw in hardwareList)
            {
                shw.Update();
                // Keys use the hardware type name, so a later device of an already recorded type,
                // such as a second Nvidia GPU, is updated but skipped.
                if (result.TryGetValue(shw.HardwareType + "", out float? v)) continue;
                foreach (var shwSensor in shw.Sensors)
                {
                    // Within one device a later matching sensor overwrites an earlier one, so for
                    // Nvidia GPUs the last non-null temperature wins.
                    if (shwSensor.SensorType == SensorType.Temperature && shwSensor.Name.Contains("CPU Package"))
                        result[shw.HardwareType + ""] = shwSensor.Value;
                    else if (shwSensor.SensorType == SensorType.Temperature && shw.HardwareType == HardwareType.GpuNvidia && shwSensor.Value != null)
                        result[shw.HardwareType + ""] = shwSensor.Value;
                    else if (shwSensor.SensorType == SensorType.Temperature && shw.HardwareType == HardwareType.Motherboard)
                    {
                        // The match ignores case, and keys join type and sensor name so several
                        // boards' sensors coexist.
                        if (shwSensor.Name.ToLower().Contains("mainboard") || shwSensor.Name.ToLower().Contains("case"))
                            result[$"{shw.HardwareType}_{shwSensor.Name}"] = shwSensor.Value;
                    }
                }
                // Sub-hardware fills the same dictionary, which is also what is returned.
                if (shw.SubHardware != null)
                    CollectFromHardwareRecursive(shw.SubHardware, result);
            }
            return result;
        }
    }
}
