/*
 * Reads CPU, GPU and memory sensors through LibreHardwareMonitor and packs them into a plain
 * snapshot object. The constructor opens one Computer with only the CPU, GPU and memory groups
 * enabled and keeps it for the reader's lifetime. Each GetData call refreshes every listed
 * hardware item, then picks values by sensor type and name substring for each hardware kind. CPU
 * and memory replace the default objects in a fresh HardwareStats, while each GPU is appended, so
 * two GPUs give two entries.
 */
using System.Linq;
using LibreHardwareMonitor.Hardware;

namespace lanneren.Core
{
    public class HardwareStatsReader
    {
        private readonly Computer _computer;

        public HardwareStatsReader()
        {
            _computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsMemoryEnabled = true,
                IsMotherboardEnabled = false,
                IsControllerEnabled = false,
                IsNetworkEnabled = false,
                IsStorageEnabled = false
            };
            // Opened once here; every GetData call enumerates _computer.Hardware from this opened
            // instance.
            _computer.Open();
        }

        public HardwareStats GetData()
        {
            var stats = new HardwareStats();

            foreach (var hardware in _computer.Hardware)
            {
                // Refreshes sensor values before they are read, so each snapshot reflects the
                // current state rather than an earlier reading.
                hardware.Update();
                var sensors = hardware.Sensors;

                switch (hardware.HardwareType)
                {
                    case HardwareType.Cpu:
                        // Temperature prefers a sensor named with "Package" and falls back to the
                        // first temperature sensor; AverageClock averages clock sensors containing
                        // "Core", skipping null values (clocks 3600 and 4000 give 3800) and giving
                        // null if none match.
                        stats.Cpu = new CpuData
                        {
                            Name = hardware.Name,
                            Temperature = sensors.FirstOrDefault(x => x.SensorType == SensorType.Temperature && x.Name.Contains("Package"))?.Value ??
                                          sensors.FirstOrDefault(x => x.SensorType == SensorType.Temperature)?.Value,
                            AverageClock = sensors.Where(x => x.SensorType == SensorType.Clock && x.Name.Contains("Core")).Average(x => x.Value),
                            TotalLoad = sensors.FirstOrDefault(x => x.SensorType == SensorType.Load && (x.Name == "CPU Total" || x.Name == "Total"))?.Value
                        };

                        // "Core #" is a narrower filter than the "Core" used for AverageClock;
                        // each match becomes one entry, in sensor order.
                        var cores = sensors.Where(x => x.SensorType == SensorType.Clock && x.Name.Contains("Core #")).ToList();
                        foreach (var core in cores)
                        {
                            stats.Cpu.Cores.Add(new CpuCoreData
                            {
                                Name = core.Name,
                                Clock = core.Value
                            });
                        }
                        break;

                    // All three vendor types share one path; clocks match case-insensitively
                    // through ToLower, loads case-sensitively, and any unmatched value stays null.
                    case HardwareType.GpuNvidia:
                    case HardwareType.GpuAmd:
                    case HardwareType.GpuIntel:
                        var gpu = new GpuData
                        {
                            Name = hardware.Name,
                            CoreClock = sensors.FirstOrDefault(x => x.SensorType == SensorType.Clock && x.Name.ToLower().Contains("core"))?.Value,
                            MemoryClock = sensors.FirstOrDefault(x => x.SensorType == SensorType.Clock && x.Name.ToLower().Contains("memory"))?.Value,
                            CoreLoad = sensors.FirstOrDefault(x => x.SensorType == SensorType.Load && (x.Name.Contains("Core") || x.Name.Contains("GPU Core")))?.Value,
                            MemoryLoad = sensors.FirstOrDefault(x => x.SensorType == SensorType.Load && (x.Name.Contains("Memory") || x.Name.Contains("Memory Controller")))?.Value
                        };
                        stats.Gpus.Add(gpu);
                        break;

                    case HardwareType.Memory:
                        // TotalMemory is Available plus Used; if either sensor is missing, the
                        // nullable addition yields null (Used 6.2 plus Available 9.8 gives 16.0).
                        stats.Ram = new RamData
                        {
                            UsedMemory = sensors.FirstOrDefault(x => x.SensorType == SensorType.Data && x.Name.Contains("Used"))?.Value,
                            TotalMemory = sensors.FirstOrDefault(x => x.SensorType == SensorType.Data && x.Name.Contains("Available"))?.Value +
                                          sensors.FirstOrDefault(x => x.SensorType == SensorType.Data && x.Name.Contains("Used"))?.Value
                        };
                        break;
                }
            }
            return stats;
        }
    }

    public class HardwareStats
    {
        public CpuData Cpu { get; set; }
        public System.Collections.Generic.List<GpuData> Gpus { get; set; }
        public RamData Ram { get; set; }

        /// <summary>
        /// Defaults keep Cpu, Gpus and Ram non-null even when no matching hardware is found; Gpus
        /// stays empty without a GPU.
        /// </summary>
        public HardwareStats()
        {
            Cpu = new CpuData();
            Gpus = new System.Collections.Generic.List<GpuData>();
            Ram = new RamData();
        }
    }

    public class CpuData
    {
        public string Name { get; set; }
        public float? Temperature { get; set; }
        public float? AverageClock { get; set; }
        public float? TotalLoad { get; set; }
        public System.Collections.Generic.List<CpuCoreData> Cores { get; set; }
        /// <summary>
        /// Initialised here so GetData can add cores without a null check.
        /// </summary>
        public CpuData()
        {
            Cores = new System.Collections.Generic.List<CpuCoreData>();
        }
    }

    public class CpuCoreData
    {
        public string Name { get; set; }
        public float? Clock { get; set; }
    }

    public class GpuData
    {
        public string Name { get; set; }
        public float? CoreClock { get; set; }
        public float? MemoryClock { get; set; }
        public float? CoreLoad { get; set; }
        public float? MemoryLoad { get; set; }
    }

    /// <summary>
    /// Both values are null when GetData finds no memory hardware, since the default object is then
    /// kept.
    /// </summary>
    public class RamData
    {
        public float? UsedMemory { get; set; }
        public float? TotalMemory { get; set; }
    }
}
