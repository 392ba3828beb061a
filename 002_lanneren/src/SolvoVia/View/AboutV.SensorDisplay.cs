/*
 * Shared helpers pick a unit suffix for each sensor type, turn a 0–100 reading into a
 * green→amber→red colour, and decide whether a sensor belongs in the fan/pump panel. The AboutV
 * part keeps rolling usage histories of at most 100 points per metric. It copies each history into
 * a bound array and raises PropertyChanged only when a value moved. It builds the hardware tree
 * (sub-hardware, then one category node per sensor type, then sensor leaves), registering each
 * leaf in SharedSensorTreeLeaves and each sensor in SensorInstanceByKey under one stable key. A
 * text filter then sets IsVisibleInTree from the leaves upward and queues a remeasure of the
 * panel.
 */
using LibreHardwareMonitor.Hardware;
using lanneren.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace lanneren.SolvoVia.View
{
    // SENSOR DISPLAY HELPERS (formatting & colour logic)
    internal static class SensorDisplay
    {
        // ── Edit this set to change which sensors appear in the panel ──
        internal static readonly HashSet<string> FanSensorKeywords =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "PUMP", "FAN", "FANLABEL" };

        // ── Unit lookup by sensor type ──
        // Returns the SI unit suffix to display/log alongside a sensor value.
        // Returns null for types where no unit makes sense (Level, Throughput, ...).
        internal static string GetUnitForSensor(ISensor sensor)
        {
            // Callers treat a null return as "show no unit", so a type that falls to default gets
            // no suffix rather than a wrong one.
            switch (sensor.SensorType)
            {
                case SensorType.Temperature: return "°C";
                case SensorType.Fan: return "RPM";
                case SensorType.Control: return "%";
                case SensorType.Load: return "%";
                case SensorType.Clock: return "MHz";
                case SensorType.Power: return "W";
                case SensorType.Voltage: return "V";
                case SensorType.Frequency: return "Hz";
                case SensorType.Data: return "GB";        // RAM stored in GB
                case SensorType.SmallData: return "MB";   // GPU memory / D3D shared
                case SensorType.Current: return "A";
                case SensorType.Flow: return "L/h";
                case SensorType.Humidity: return "%";
                case SensorType.TimeSpan: return "s";
                case SensorType.Noise: return "dB";
                case SensorType.Conductivity: return "µS/cm";
                case SensorType.Factor: return null;   // dimensionless ratio
                case SensorType.Energy: return "mWh";
                // No meaningful unit for these types:
                case SensorType.Level: return null;
                case SensorType.Throughput: return null;
                default: return null;
            }
        }

        // ── Colour: maps Min→Value→Max onto green→amber→red ──
        internal static System.Windows.Media.Color GetTempColor(float? value)
        {
            // ClampPercent gives −1 for a null reading and otherwise a 0–1 fraction of 100, so a
            // negative norm means "no data" and the gradient is skipped.
            double norm = ClampPercent(value);
            if (norm < 0) return System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A);      // emerald: no data

            System.Windows.Media.Color green = System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A);
            System.Windows.Media.Color amber = System.Windows.Media.Color.FromRgb(0xD9, 0x77, 0x06);
            System.Windows.Media.Color red = System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26);

            // The amber midpoint sits at 55 %, so the lower band is stretched over 0–0.55 and the
            // upper over 0.55–1. For example, 82.5 gives norm 0.825, which lands in the upper band
            // with t = (0.825 − 0.55) / 0.45 ≈ 0.611. Red then becomes 217 + 3 × 0.611 ≈ 218.8,
            // truncated to 218.
            if (norm <= 0.55)
                return Lerp(green, amber, norm / 0.55);
            else
                return Lerp(amber, red, (norm - 0.55) / 0.45);
        }

        /// <summary>
        /// Same scheme as GetTempColor but with the amber point at 50 %. For example, 25 gives norm
        /// 0.25 and t = 0.5 toward amber, so red is 22 + 195 × 0.5 = 119.5, truncated to 119.
        /// </summary>
        internal static System.Windows.Media.Color GetUsageColor(double? value)
        {
            double norm = ClampPercent(value);
            if (norm < 0) return System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A);

            if (norm <= 0.50)
                return Lerp(
                    System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A),
                    System.Windows.Media.Color.FromRgb(0xD9, 0x77, 0x06),
                    norm / 0.50);
            return Lerp(
                System.Windows.Media.Color.FromRgb(0xD9, 0x77, 0x06),
                System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26),
                (norm - 0.50) / 0.50);
        }

        /// <summary>
        /// Uses the same 55 % split and the same colours as the temperature gradient.
        /// </summary>
        internal static System.Windows.Media.Color GetFanColor(float? value)
        {
            double norm = ClampPercent(value);
            if (norm < 0) return System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A);

            if (norm <= 0.55)
                return Lerp(
                    System.Windows.Media.Color.FromRgb(0x16, 0xA3, 0x4A),
                    System.Windows.Media.Color.FromRgb(0xD9, 0x77, 0x06),
                    norm / 0.55);
            return Lerp(
                System.Windows.Media.Color.FromRgb(0xD9, 0x77, 0x06),
                System.Windows.Media.Color.FromRgb(0xDC, 0x26, 0x26),
                (norm - 0.55) / 0.45);
        }

        /// <summary>
        /// Readings are clamped to 0–100 before scaling, so 130 maps to 1.0 and −5 maps to 0.0. The
        /// −1 result is reserved for null.
        /// </summary>
        private static double ClampPercent(double? value)
        {
            if (value == null) return -1;
            return Math.Max(0, Math.Min(100, value.Value)) / 100.0;
        }

        /// <summary>
        /// Widens the float to double so that both nullable overloads share one clamp rule.
        /// </summary>
        private static double ClampPercent(float? value)
            => ClampPercent(value == null ? (double?)null : value.Value);

        internal static System.Windows.Media.Color Lerp(System.Windows.Media.Color a, System.Windows.Media.Color b, double t)
        {
            // Clamping t keeps every channel between the two endpoint bytes, so the byte casts
            // cannot wrap. The casts truncate rather than round.
            t = Math.Max(0.0, Math.Min(1.0, t));
            return System.Windows.Media.Color.FromRgb(
                (byte)(a.R + (b.R - a.R) * t),
                (byte)(a.G + (b.G - a.G) * t),
                (byte)(a.B + (b.B - a.B) * t));
        }

        // Returns true if a sensor should appear in the "fan / pump" panel.
        // Matches on sensor name OR on the name of any parent hardware,
        // so LibreHardwareMonitor-style names (e.g. "Fan #1", "Pump PWM") are
        // caught regardless of which category the library assigns them to.
        internal static bool IsFanRelatedSensor(ISensor s)
        {
            // A null sensor is simply not fan-related, so callers may pass lookups that found
            // nothing.
            if (s == null)
                return false;

            string sensorName = s.Name ?? string.Empty;
            // Walks from the sensor's own hardware up through every ancestor. A keyword anywhere
            // in that chain, or in the sensor's name, is enough.
            for (IHardware parentCheck = s.Hardware; parentCheck != null; parentCheck = parentCheck.Parent)
            {
                string hardwareName = parentCheck.Name ?? string.Empty;
                foreach (string kw in FanSensorKeywords)
                {
                    // Matching is by case-insensitive substring, so "CPU Fan #2" or "Water Pump"
                    // match through "FAN" or "PUMP".
                    if (hardwareName.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true; // hardware name contains the keyword
                    if (sensorName.IndexOf(kw, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true; // sensor name contains the keyword
                }
            }

            return false;
        }
    }

    public partial class AboutV
        : UserControl, INotifyPropertyChanged, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        /// <summary>
        /// Non-finite readings are dropped, so the history simply gets no point for that tick
        /// instead of a gap value.
        /// </summary>
        private static void PushUsagePoint(Queue<double> sampleQueue, double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value)) return;

            // A value whose ClampPercent result is negative is also dropped.
            double clampedValue = ClampPercent(value);
            if (clampedValue < 0) return;

            sampleQueue.Enqueue(clampedValue);
            // Keeps only the newest 100 samples, oldest first, so the chart width stays fixed once
            // the queue is full.
            while (sampleQueue.Count > 100)
                sampleQueue.Dequeue();
        }

        /// <summary>
        /// The bound array is reused while the queue length is unchanged and overwritten in place.
        /// PropertyChanged fires only if at least one element differed, which avoids redrawing the
        /// chart on identical ticks.
        /// </summary>
        private void SetHistoryArrayIfChanged(
            ref double[] historyField,
            string propertyName,
            Queue<double> sampleQueue)
        {
            int pointCount = sampleQueue.Count;
            if (historyField.Length != pointCount)
            {
                historyField = new double[pointCount];
            }

            int index = 0;
            bool hasDiff = false;
            foreach (double sample in sampleQueue)
            {
                // Once a difference is found, comparing stops, but copying continues so the array
                // still ends up holding every sample.
                if (!hasDiff && historyField[index] != sample)
                {
                    hasDiff = true;
                }
                historyField[index] = sample;
                index++;
            }

            if (hasDiff)
            {
                OnPropertyChanged(propertyName);
            }
        }

        /// <summary>
        /// A sensor that FindSensor does not locate yields NaN, which PushUsagePoint discards, so
        /// that history keeps its earlier points.
        /// </summary>
        private void RefreshHistorySnapshot()
        {
            ISensor cpuLoadSensor = FindSensor(SensorType.Load, "Total");
            ISensor gpuLoadSensor = FindSensor(SensorType.Load, "GPU Core");
            ISensor gpuMemLoadSensor = FindSensor(SensorType.Load, "GPU Memory");
            ISensor ramLoadSensor = FindSensor(SensorType.Load, "Memory");

            // Every queue is pushed before any array is refreshed, so all charts for one tick
            // reflect the same sensor reads.
            PushUsagePoint(_cpuUsageHistory, cpuLoadSensor?.Value ?? double.NaN);
            PushUsagePoint(_gpuUsageHistory, gpuLoadSensor?.Value ?? double.NaN);
            PushUsagePoint(_gpuCoreUsageHistory, gpuLoadSensor?.Value ?? double.NaN);
            PushUsagePoint(_gpuMemoryUsageHistory, gpuMemLoadSensor?.Value ?? double.NaN);
            PushUsagePoint(_ramUsageHistory, ramLoadSensor?.Value ?? double.NaN);

            SetHistoryArrayIfChanged(ref _cpuUsageHistoryValues, nameof(CpuUsageHistoryValues), _cpuUsageHistory);
            SetHistoryArrayIfChanged(ref _gpuCoreUsageHistoryValues, nameof(GpuCoreUsageHistoryValues), _gpuUsageHistory);
            SetHistoryArrayIfChanged(ref _gpuMemoryUsageHistoryValues, nameof(GpuMemoryUsageHistoryValues), _gpuMemoryUsageHistory);
            SetHistoryArrayIfChanged(ref _ramUsageHistoryValues, nameof(RamUsageHistoryValues), _ramUsageHistory);
        }

        /// <summary>
        /// The composite fallback joins hardware name, type, index and sensor name with '|'. Two
        /// sensors therefore collide only if all four parts match.
        /// </summary>
        private static string GetSensorStableKey(ISensor sensor)
        {
            if (sensor.Identifier != null)
                return sensor.Identifier.ToString();

            return $"{sensor.Hardware?.Name}|{sensor.SensorType}|{sensor.Index}|{sensor.Name}";
        }

        /// <summary>
        /// Builds one hardware subtree recursively. Sub-hardware nodes are added before the
        /// category nodes, so nested devices list above the parent's own sensors.
        /// </summary>
        private static HardwareMonitorNode BuildHardwareNode(IHardware hardware)
        {
            var node = new HardwareMonitorNode
            {
                Name = hardware.Name,
                Children = new ObservableCollection<HardwareMonitorNode>()
            };

            // Child hardware first (e.g. nested SMART devices)
            var subHardware = hardware.SubHardware;
            if (subHardware != null)
            {
                // Duplicate child hardware is collapsed before recursing, so the same device is
                // not shown twice under one parent.
                foreach (IHardware child in GetDistinctHardware(subHardware))
                {
                    node.Children.Add(BuildHardwareNode(child));
                }
            }

            var visibleSensors = hardware.Sensors?.Where(IsSensorVisibleInTree) ?? Enumerable.Empty<ISensor>();
            // Groups are ordered by the type's name as text, so for example "Clock" comes before
            // "Load" and "Load" before "Temperature".
            var grouped = visibleSensors.GroupBy(s => s.SensorType.ToString()).OrderBy(g => g.Key);
            foreach (var sensorGroup in grouped)
            {
                // The label carries the group size, for example "Load (3)". The icon is taken from
                // the group's first sensor, since every member shares that type.
                var categoryNode = new HardwareMonitorNode
                {
                    Name = $"{sensorGroup.Key} ({sensorGroup.Count()})",
                    IsCategory = true,
                    IconKey = GetSensorIconKey(sensorGroup.First()),
                    Children = new ObservableCollection<HardwareMonitorNode>()
                };

                foreach (ISensor sensor in sensorGroup.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
                {
                    var sensorNode = CreateSensorNode(sensor, hardware.Name);
                    categoryNode.Children.Add(sensorNode);
                    // This linear scan keeps one leaf per stable key in the shared list even when
                    // the same sensor appears under several hardware nodes. Only the first node
                    // created for a key is kept there.
                    if (!SharedSensorTreeLeaves.Any(leaf => leaf.StableSensorKey == sensorNode.StableSensorKey))
                    {
                        SharedSensorTreeLeaves.Add(sensorNode);
                    }
                }

                node.Children.Add(categoryNode);
            }

            return node;
        }

        /// <summary>
        /// Adds sensor nodes without recursing below them. Unlike BuildHardwareNode, it adds every
        /// sensor node it meets without checking the key first.
        /// </summary>
        private void CollectSensorLeaves(
            IEnumerable<HardwareMonitorNode> nodes)
        {
            foreach (var node in nodes)
            {
                if (node.IsSensor)
                {
                    SharedSensorTreeLeaves.Add(node);
                    continue;
                }

                if (node.Children.Count > 0)
                    CollectSensorLeaves(node.Children);
            }
        }

        private void ApplySensorTreeFilter()
        {
            // The query is trimmed, so a query made only of spaces is treated as empty and resets
            // the whole tree to visible.
            string query = (SensorSearchText ?? string.Empty).Trim();
            foreach (HardwareMonitorNode root in SensorTreeRoots)
            {
                ApplySensorTreeFilterRecursive(root, query);
            }

            ScheduleSensorTreeFitHeightRemeasure();
        }

        private static bool ApplySensorTreeFilterRecursive(
            HardwareMonitorNode node,
            string query)
        {
            // With an empty query, the whole subtree is made visible and every call reports true.
            if (string.IsNullOrWhiteSpace(query))
            {
                node.IsVisibleInTree = true;
                foreach (HardwareMonitorNode child in node.Children)
                {
                    ApplySensorTreeFilterRecursive(child, query);
                }
                return true;
            }

            if (node.IsSensor)
            {
                // The query is split on single spaces; the empty terms that doubled spaces produce
                // are ignored by MatchesQuery. Every term must occur within one field: for "cpu
                // 45", a node whose name has "cpu" and whose value has "45" is hidden unless one
                // of the three texts contains both.
                node.IsVisibleInTree = MatchesQuery(node.Name, query.Split(' '))
                    || MatchesQuery(node.ValueText, query.Split(' '))
                    || MatchesQuery(node.StatsText, query.Split(' '));
                return node.IsVisibleInTree;
            }

            bool anyVisibleChild = false;
            foreach (HardwareMonitorNode child in node.Children)
            {
                // `|=` runs the recursion for every child, unlike a short-circuit `||`, so each
                // child's IsVisibleInTree gets updated. A branch is visible only if some
                // descendant leaf matched; a category with no children becomes hidden.
                anyVisibleChild |= ApplySensorTreeFilterRecursive(child, query);
            }

            node.IsVisibleInTree = anyVisibleChild;
            return anyVisibleChild;
        }

        private void ScheduleSensorTreeFitHeightRemeasure()
        {
            // Posted at Loaded priority so the measure runs after the visibility changes have
            // reached the layout. The infinite height lets the panel report the height its
            // now-visible rows need. Nothing happens if the panel is missing or hidden.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() =>
            {
                if (AllSensorsPanel == null || !AllSensorsPanel.IsVisible) return;
                AllSensorsPanel.Measure(new Size(
                    AllSensorsPanel.ActualWidth,
                    double.PositiveInfinity));
            }));
        }

        /// <summary>
        /// Post-order: children are refreshed before their parent, and only category nodes get a
        /// stats line built from the current values beneath them.
        /// </summary>
        private void UpdateCategoryStatsRecursive(HardwareMonitorNode node)
        {
            foreach (HardwareMonitorNode child in node.Children)
            {
                UpdateCategoryStatsRecursive(child);
            }

            if (node.IsCategory)
            {
                var currentValues = new List<float>();
                ISensor representativeSensor = null;
                CollectCurrentSensorValues(node, currentValues, ref representativeSensor);
                string statsText = FormatCategoryStats(currentValues, representativeSensor);
                // The text is assigned only when it actually differs, so an unchanged summary
                // leaves the node untouched.
                if (!string.Equals(node.StatsText, statsText, StringComparison.Ordinal))
                    node.StatsText = statsText;
            }
        }

        private static HardwareMonitorNode CreateSensorNode(ISensor sensor, string hardwareName)
        {
            string mapKey = GetSensorStableKey(sensor);
            // The first sensor seen for a key stays in the map; later sensors with the same key do
            // not replace it.
            if (!SensorInstanceByKey.ContainsKey(mapKey))
                SensorInstanceByKey.Add(mapKey, sensor);

            return new HardwareMonitorNode
            {
                Name = sensor.Name,
                StableSensorKey = mapKey,
                ValueText = FormatSensorValue(sensor),
                IconKey = GetSensorIconKey(sensor),
                IsSensor = true,
                IsCategory = false,
                SensorRef = sensor
            };
        }

        private static IList<IHardware> GetDistinctHardware(IEnumerable<IHardware> hardware)
        {
            var result = new List<IHardware>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (IHardware h in hardware)
            {
                // Identity is the identifier text, then the name, then the empty string, compared
                // case-insensitively. The first item with each key is kept, in input order.
                string key = h.Identifier?.ToString() ?? h.Name ?? "";
                if (seen.Add(key))
                    result.Add(h);
            }
            return result;
        }

        private static bool MatchesQuery(string text, string[] terms)
        {
            // A null text counts as empty. Blank terms always pass, so an empty query term never
            // hides a node.
            if (terms.Length == 0) return true;
            string source = text ?? string.Empty;
            return terms.All(t => string.IsNullOrWhiteSpace(t) || source.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static bool IsSensorVisibleInTree(ISensor sensor)
        {
            // In hardware-info mode, visibility comes only from the per-type table, and types
            // missing from it are shown. The fan-only filter is consulted only outside that mode.
            if (UseHardwareInfoSensorAccess)
            {
                bool included;
                if (HardwareInfoVisibleSensorTypes.TryGetValue(sensor.SensorType.ToString(), out included))
                    return included;
                return true;
            }

            if (FanOnlyFilterApplied)
                return SensorDisplay.IsFanRelatedSensor(sensor);

            return true;
        }
    }
}
