namespace lanneren.Models;

/// <summary>
/// The properties over TrayGroupWindowPlacement's fields, its copy helpers and the zone flag rule.
/// </summary>
public sealed partial class TrayGroupWindowPlacement
{
    public bool Enabled
    {
        get => _enabled;
        set { if (_enabled != value) { _enabled = value; OnPropertyChanged(nameof(Enabled)); OnPropertyChanged(nameof(SummaryText)); } }
    }

    public int MonitorIndex
    {
        get => _monitorIndex;
        set { if (_monitorIndex != value) { _monitorIndex = value; OnPropertyChanged(nameof(MonitorIndex)); OnPropertyChanged(nameof(SummaryText)); } }
    }

    public bool UseAppDefaultSize
    {
        get => _useAppDefaultSize;
        set { if (_useAppDefaultSize != value) { _useAppDefaultSize = value; OnPropertyChanged(nameof(UseAppDefaultSize)); OnPropertyChanged(nameof(SummaryText)); } }
    }

    public bool UseCustomZone
    {
        get => _useCustomZone;
        set { if (_useCustomZone != value) { _useCustomZone = value; OnPropertyChanged(nameof(UseCustomZone)); OnPropertyChanged(nameof(SummaryText)); } }
    }

    public int ZoneX
    {
        get => _zoneX;
        set { if (_zoneX != value) { _zoneX = value; OnPropertyChanged(nameof(ZoneX)); OnPropertyChanged(nameof(SummaryText)); } }
    }

    public int ZoneY
    {
        get => _zoneY;
        set { if (_zoneY != value) { _zoneY = value; OnPropertyChanged(nameof(ZoneY)); OnPropertyChanged(nameof(SummaryText)); } }
    }

    public int ZoneWidth
    {
        get => _zoneWidth;
        set { if (_zoneWidth != value) { _zoneWidth = value; OnPropertyChanged(nameof(ZoneWidth)); OnPropertyChanged(nameof(SummaryText)); } }
    }

    public int ZoneHeight
    {
        get => _zoneHeight;
        set { if (_zoneHeight != value) { _zoneHeight = value; OnPropertyChanged(nameof(ZoneHeight)); OnPropertyChanged(nameof(SummaryText)); } }
    }

    public int PlacementDelayMs
    {
        get => _placementDelayMs;
        set { if (_placementDelayMs != value) { _placementDelayMs = value; OnPropertyChanged(nameof(PlacementDelayMs)); OnPropertyChanged(nameof(SummaryText)); } }
    }

    public bool ExcludeTaskbar
    {
        get => _excludeTaskbar;
        set { if (_excludeTaskbar != value) { _excludeTaskbar = value; OnPropertyChanged(nameof(ExcludeTaskbar)); OnPropertyChanged(nameof(SummaryText)); } }
    }

    public TrayGroupWindowPlacement Clone()
    {
        var copy = new TrayGroupWindowPlacement();
        copy.CopyFrom(this);
        return copy;
    }

    public void CopyFrom(TrayGroupWindowPlacement source)
    {
        if (source is null) return;
        Enabled = source.Enabled;
        MonitorIndex = source.MonitorIndex;
        UseAppDefaultSize = source.UseAppDefaultSize;
        UseCustomZone = source.UseCustomZone;
        ZoneX = source.ZoneX;
        ZoneY = source.ZoneY;
        ZoneWidth = source.ZoneWidth;
        ZoneHeight = source.ZoneHeight;
        PlacementDelayMs = source.PlacementDelayMs;
        ExcludeTaskbar = source.ExcludeTaskbar;
    }

    /// <summary>
    /// A zone that covers the whole monitor is stored as full screen (no custom zone); any other
    /// zone with a size is a custom zone.
    /// </summary>
    public void NormalizeZoneFlags(int monitorX, int monitorY, int monitorWidth, int monitorHeight)
    {
        if (ZoneWidth <= 0 || ZoneHeight <= 0)
        {
            UseCustomZone = false;
            return;
        }
        bool fullMonitor = ZoneX == monitorX && ZoneY == monitorY && ZoneWidth == monitorWidth && ZoneHeight == monitorHeight;
        UseCustomZone = !fullMonitor;
    }

    /// <summary>The running processes (id to main window handle), taken before a group launches.</summary>
    public Dictionary<int, nint> CapturePidStates()
    {
        var states = new Dictionary<int, nint>();
        foreach (var p in System.Diagnostics.Process.GetProcesses())
            try { states[p.Id] = p.MainWindowHandle; } catch (InvalidOperationException) { }
        return states;
    }
}
