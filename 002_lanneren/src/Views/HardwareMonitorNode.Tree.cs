using LibreHardwareMonitor.Hardware;
using lanneren.Core;

namespace lanneren.Views
{
    /// <summary>
    /// The node's place in the About sensor tree (its keys, category flag), its readings, and the
    /// layout pause the tree takes while it is rebuilt: between SuspendTreeLayout and the matching
    /// ResumeTreeLayout no layout change is raised; one is raised at the end if any happened.
    /// </summary>
    public partial class HardwareMonitorNode
    {
        private static int _layoutSuspended;

        private static bool _layoutPending;

        /// <summary>Hardware id, or hardware id + "/" + category for a category header.</summary>
        public string NodeKey { get; set; }

        /// <summary>A sensor-category header (temperatures, loads ...) under a hardware node.</summary>
        public bool IsCategory { get; set; }

        /// <summary>Hardware id / sensor type / sensor name: finds the leaf again when live readings come.</summary>
        public string StableSensorKey { get; set; }

        public static void SuspendTreeLayout() => _layoutSuspended++;

        public static void ResumeTreeLayout()
        {
            if (_layoutSuspended == 0 || --_layoutSuspended > 0 || !_layoutPending) return;
            _layoutPending = false;
            TreeLayoutChanged?.Invoke();
        }

        /// <summary>Expands or collapses without a layout change (the caller lays the tree out once).</summary>
        public void SetExpandedSilent(bool expanded)
        {
            if (_isExpanded == expanded) return;
            _isExpanded = expanded;
            OnPropertyChanged(nameof(IsExpanded));
        }

        public void ApplyReading(LhmSensorSnap sensor) =>
            ApplyReading(sensor.SensorType, sensor.Value, sensor.Min, sensor.Max, sensor.Name);

        /// <summary>The value, min and max columns, formatted for the sensor's type (no reading: "-").</summary>
        public void ApplyReading(SensorType type, float? value, float? min, float? max, string name)
        {
            ValueText = HardwareMonitorDisplay.Format(type, value, name);
            MinText = HardwareMonitorDisplay.Format(type, min, name);
            MaxText = HardwareMonitorDisplay.Format(type, max, name);
        }
    }
}
