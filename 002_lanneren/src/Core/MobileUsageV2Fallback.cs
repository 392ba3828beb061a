/*
 * Samples CPU load from Windows performance counters, and CPU clock speeds and thermal-zone
 * temperatures from WMI, writing each reading into a caller-supplied metrics dictionary under
 * dotted keys. TryAddCpu first creates and primes every counter, then sleeps once so they all
 * measure the same interval, then reads and disposes them before calling the clock and temperature
 * queries. Static flags are shared across calls: once a WMI query throws, its flag is set and
 * later calls skip that query. Any reading that fails or is rejected is simply left out, so a
 * missing key means no data.
 */
using System.Diagnostics;
using System.Linq;
using System.Management;

namespace lanneren.Core;

/// <summary>
/// Service bridge: builds metrics v2 JSON from Windows performance counters.
/// </summary>
public static partial class MobileUsageV2Fallback
{
    private sealed class GpuAdapterInfo
    {
        public string? Name { get; set; }
        public int Order { get; set; }
    }

    /// <summary>
    /// Set when the matching WMI query throws, so later calls return early instead of repeating a
    /// failing query and reporting it through CrashProbe again.
    /// </summary>
    private static bool _cpuClocksWmiBroken;
    private static bool _cpuTemperatureWmiBroken;
    private static bool _memoryWmiBroken;
    private static bool _gpuAdaptersWmiBroken;

    private static void TryAddCpu(Dictionary<string, object?> metrics)
    {
        PerformanceCounter? utility = null;
        PerformanceCounter? processorTime = null;
        var cpuCoreCounters = new List<(string instance, PerformanceCounter counter)>();
        try
        {
            processorTime = new PerformanceCounter("Processor", "% Processor Time", "_Total", readOnly: true);
            // The first NextValue on a rate counter has no earlier sample to compare against, so
            // this call only records a baseline; the read after the sleep gives the average over
            // that gap.
            processorTime.NextValue();
        }
        catch
        {
            // If construction succeeded but priming threw, the counter is released and nulled so
            // that the read step skips it.
            processorTime?.Dispose();
            processorTime = null;
        }

        try
        {
            utility = new PerformanceCounter("Processor Information", "% Processor Utility", "_Total", readOnly: true);
            utility.NextValue();
        }
        catch
        {
            utility?.Dispose();
            utility = null;
        }

        try
        {
            var category = new PerformanceCounterCategory("Processor");
            // Numeric sort keeps the core order stable between runs; with string ordering an
            // instance "10" would come before "2".
            foreach (var instance in category.GetInstanceNames()
                         .OrderBy(static name => int.TryParse(name, out var number) ? number : int.MaxValue)
                         .ThenBy(static name => name, StringComparer.Ordinal))
            {
                // The aggregate instance is already covered by processorTime, so it is skipped
                // here along with Idle.
                if (instance == "_Total" ||
                    instance.Equals("Idle", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A core whose counter cannot be created or primed is dropped on its own, without
                // affecting the other cores.
                try
                {
                    var counter = new PerformanceCounter("Processor", "% Processor Time", instance, readOnly: true);
                    counter.NextValue();
                    cpuCoreCounters.Add((instance, counter));
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        // One shared wait covers the total, utility and per-core counters, instead of one wait per
        // counter.
        Thread.Sleep(150);

        try
        {
            if (processorTime != null)
            {
                var value = processorTime.NextValue();
                if (IsValidPercent(value))
                {
                    // Readings above 100 are clamped before storing, and the same value fills both
                    // the total and effective keys.
                    metrics["Cpu.Load.CPU Total"] = Round(Math.Min(100, value));
                    metrics["Cpu.Load.Effective"] = Round(Math.Min(100, value));
                }
            }
        }
        catch
        {
        }
        finally
        {
            processorTime?.Dispose();
        }

        try
        {
            if (utility != null)
            {
                var value = utility.NextValue();
                if (IsValidPercent(value)) metrics["Cpu.Load.CPU Utility"] = Round(Math.Min(100, value));
            }
        }
        catch
        {
        }
        finally
        {
            utility?.Dispose();
        }

        // Numbering advances only when a value is stored, so core keys stay contiguous; if the
        // second core's read fails, the third core is written as "Core #2".
        var coreIndex = 1;
        foreach (var (_, counter) in cpuCoreCounters)
        {
            try
            {
                var value = counter.NextValue();
                if (IsValidPercent(value))
                {
                    metrics[$"Cpu.Load.CPU Core #{coreIndex}"] = Round(Math.Min(100, value));
                    coreIndex++;
                }
            }
            catch
            {
            }
            finally
            {
                // The counter is disposed in finally, so it is released whether its read
                // succeeded, was rejected or threw.
                counter.Dispose();
            }
        }

        TryAddCpuClocks(metrics);
        TryAddCpuTemperatures(metrics);
    }

    private static void TryAddCpuClocks(Dictionary<string, object?> metrics)
    {
        if (_cpuClocksWmiBroken) return;
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT CurrentClockSpeed, MaxClockSpeed FROM Win32_Processor");
            // Numbering follows the Win32_Processor objects returned, and the effective clock
            // comes from the first of them. Each object overwrites Cpu.Clock.Max, so the last
            // non-zero maximum remains.
            var idx = 1;
            foreach (ManagementObject obj in searcher.Get())
            {
                if (obj["CurrentClockSpeed"] != null)
                {
                    var current = Convert.ToUInt32(obj["CurrentClockSpeed"]);
                    if (current > 0)
                    {
                        metrics[$"Cpu.Clock.Core #{idx}"] = Math.Round((double)current, 2);
                        if (idx == 1) metrics["Cpu.Clock.Effective"] = Math.Round((double)current, 2);
                    }
                }

                if (obj["MaxClockSpeed"] != null)
                {
                    var max = Convert.ToUInt32(obj["MaxClockSpeed"]);
                    if (max > 0) metrics["Cpu.Clock.Max"] = Math.Round((double)max, 2);
                }

                idx++;
            }
        }
        catch (Exception ex)
        {
            // Conversion errors land here as well, so one bad value also disables this query for
            // later calls.
            _cpuClocksWmiBroken = true;
            CrashProbe.Fail("MobileUsageV2Fallback.TryAddCpuClocks (Win32_Processor)", ex);
        }
    }

    private static void TryAddCpuTemperatures(Dictionary<string, object?> metrics)
    {
        if (_cpuTemperatureWmiBroken) return;
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            var idx = 0;
            foreach (ManagementObject obj in searcher.Get())
            {
                if (obj["CurrentTemperature"] == null) continue;
                var tenths = Convert.ToDouble(obj["CurrentTemperature"]);
                // The value is in tenths of a kelvin. For example, 3032 gives (3032 - 2732) / 10 =
                // 30.0 °C.
                var celsius = (tenths - 2732.0) / 10.0;
                // Readings outside the open range of -40 to 150 are skipped without advancing idx,
                // so zone keys from #0 stay contiguous.
                if (celsius <= -40 || celsius >= 150) continue;
                metrics[$"Cpu.Temperature.Thermal Zone #{idx}"] = Round(celsius);
                idx++;
            }
        }
        catch (Exception ex)
        {
            _cpuTemperatureWmiBroken = true;
            CrashProbe.Fail("MobileUsageV2Fallback.TryAddCpuTemperatures (MSAcpi_ThermalZoneTemperature)", ex);
        }
    }

    /// <summary>
    /// Opens a counter, primes it, waits 40 ms and reads it again. It returns true only if
    /// IsValidPercent accepts the reading, but value keeps the rejected reading. If an exception is
    /// thrown, it returns false and value stays 0.
    /// </summary>
    private static bool TryReadCounter(string category, string counter, string instance, out float value)
    {
        value = 0f;
        try
        {
            using var pc = new PerformanceCounter(category, counter, instance, readOnly: true);
            pc.NextValue();
            Thread.Sleep(40);
            value = pc.NextValue();
            return IsValidPercent(value);
        }
        catch
        {
            return false;
        }
    }

    private static string FormatValue(object? value)
    {
        // Numbers use the invariant culture so the decimal separator is always a dot. Backslashes
        // are escaped before quotes, because doing it the other way round would double the
        // backslash just added for each quote. Other types are quoted through their ToString
        // without escaping.
        return value switch
        {
            null => "null",
            double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
            float f => f.ToString(System.Globalization.CultureInfo.InvariantCulture),
            int i => i.ToString(System.Globalization.CultureInfo.InvariantCulture),
            long l => l.ToString(System.Globalization.CultureInfo.InvariantCulture),
            decimal m => m.ToString(System.Globalization.CultureInfo.InvariantCulture),
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
            _ => $"\"{value}\""
        };
    }
}
