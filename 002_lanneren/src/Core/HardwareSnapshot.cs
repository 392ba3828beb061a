/*
 * Copies the LibreHardwareMonitor device tree into plain snapshot objects, so the values can be
 * read without going back to the live hardware objects. Capture hands each top-level device to
 * CaptureOne. CaptureOne recurses through sub-devices and copies each device's name, identifier,
 * type and sensors, dropping repeated sensors. Clone builds new device nodes from an existing
 * snapshot but shares its sensor objects. Walk visits a device before its children.
 */
using System;
using System.Collections.Generic;

namespace lanneren.Core
{
    /// <summary>
    /// One device in the snapshot; Children holds its sub-devices, so a list of these forms a tree,
    /// and the initializers keep every string and list non-null by default.
    /// </summary>
    public sealed class LhmHardwareSnap
    {
        public LibreHardwareMonitor.Hardware.HardwareType Type { get; init; }
        public string Name { get; init; } = "";
        public string Id { get; init; } = "";
        public List<LhmSensorSnap> Sensors { get; init; } = new();
        public List<LhmHardwareSnap> Children { get; init; } = new();
    }

    /// <summary>
    /// Value, Min and Max keep the sensor's nullable readings as they were at capture time.
    /// </summary>
    public sealed class LhmSensorSnap
    {
        public string Name { get; init; } = "";
        public LibreHardwareMonitor.Hardware.SensorType SensorType { get; init; }
        public float? Value { get; init; }
        public float? Min { get; init; }
        public float? Max { get; init; }
    }

    internal static class HardwareSnapshot
    {
        // Each top-level device is captured on its own, so one that cannot be
        // read drops only its own subtree rather than the whole tree.
        public static List<LhmHardwareSnap> Capture(System.Collections.Generic.IList<LibreHardwareMonitor.Hardware.IHardware> hardware)
        {
            var list = new List<LhmHardwareSnap>();
            // A null device list yields an empty snapshot instead of an exception.
            if (hardware == null) return list;
            foreach (var h in hardware)
            {
                // The try covers the whole recursive CaptureOne, so a failure anywhere in a
                // sub-device discards its entire top-level device.
                try { list.Add(CaptureOne(h)); }
                catch { /* one unreadable device never drops the rest */ }
            }
            return list;
        }

        /// <summary>
        /// New node and list objects are made at every level, but each LhmSensorSnap is shared with
        /// the source; its properties are init-only, so neither tree can change it, while list
        /// edits stay in one tree.
        /// </summary>
        public static List<LhmHardwareSnap> Clone(IReadOnlyList<LhmHardwareSnap> source)
        {
            var list = new List<LhmHardwareSnap>();
            if (source == null) return list;
            foreach (var hw in source) list.Add(CloneOne(hw));
            return list;
        }

        // Visits every device in the tree, each before its sub-devices.
        public static void Walk(IEnumerable<LhmHardwareSnap> hardware,
            Action<LhmHardwareSnap> visit)
        {
            if (hardware == null) return;
            foreach (var hw in hardware)
            {
                visit(hw);
                // Recursion depth equals the depth of the device tree.
                Walk(hw.Children, visit);
            }
        }

        private static LhmHardwareSnap CaptureOne(LibreHardwareMonitor.Hardware.IHardware hw)
        {
            var node = new LhmHardwareSnap
            {
                Name = hw.Name ?? "",
            // Identifier is LibreHardwareMonitor's unique path key for a
            // device; the name stands in when it is missing.
                Id = hw.Identifier?.ToString() ?? hw.Name ?? "",
                Type = hw.HardwareType,
            };

            if (hw.Sensors != null)
            {
                var seen = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                foreach (var s in hw.Sensors)
                {
                    if (s == null) continue;
                    // When a sensor has no identifier, the key is built from the device
                    // identifier, type and name; with a null device identifier, type Temperature
                    // and name "Core" it becomes "/Temperature/Core".
                    var id = s.Identifier?.ToString()
                        ?? $"{hw.Identifier}/{s.SensorType.ToString()}/{s.Name}";
                    // The first sensor with a given key is kept and later ones are skipped; the
                    // comparison is ordinal, so keys differing only in case count as different.
                    if (!seen.Add(id)) continue;   // a device must not repeat a sensor
                    node.Sensors.Add(new LhmSensorSnap
                    {
                        Name = s.Name ?? "",
                        SensorType = s.SensorType,
                        Value = s.Value,
                        Min = s.Min,
                        Max = s.Max,
                    });
                }
            }

            if (hw.SubHardware != null)
            {
                // Sub-devices are captured without their own try, so an exception here propagates
                // up to Capture.
                foreach (var sub in hw.SubHardware)
                    node.Children.Add(CaptureOne(sub));
            }
            return node;
        }

        private static LhmHardwareSnap CloneOne(LhmHardwareSnap hw)
        {
            var node = new LhmHardwareSnap { Name = hw.Name, Id = hw.Id, Type = hw.Type };
            node.Sensors.AddRange(hw.Sensors);
            foreach (var child in hw.Children) node.Children.Add(CloneOne(child));
            return node;
        }
    }
}
