/*
 * Holds one tray group's window placement settings, raises PropertyChanged through
 * OnPropertyChanged, and condenses the settings into a short summary line.
 */
using System.ComponentModel;

namespace lanneren.Models;

public sealed partial class TrayGroupWindowPlacement : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _enabled;
    private int _monitorIndex;
    private bool _useAppDefaultSize;
    private bool _useCustomZone;
    private int _zoneWidth;
    private int _zoneHeight;
    private int _placementDelayMs;
    private bool _excludeTaskbar;
    private int _zoneX;
    private int _zoneY;

    public string SummaryText
    {
        get
        {
            // A disabled placement or a monitor index of zero or below yields an empty summary.
            if (!Enabled || MonitorIndex <= 0) return string.Empty;
            // App size wins over a custom zone; e.g. monitor 2, custom 800x600, taskbar excluded,
            // 250 ms gives "M2 · 800x600 · -taskbar · 250ms".
            string zone = UseAppDefaultSize ? "app size" : UseCustomZone ? $"{ZoneWidth}x{ZoneHeight}" : "full screen";
            string ex = ExcludeTaskbar ? " · -taskbar" : string.Empty;
            return $"M{MonitorIndex} · {zone}{ex} · {PlacementDelayMs}ms";
        }
    }

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
