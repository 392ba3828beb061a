using System.Diagnostics;
using lanneren.Engine.Windows;
using lanneren.Models;

namespace lanneren.Core;

/// <summary>
/// While a tray group launches, places each window that appears (a process not running before the
/// launch) on the group's monitor or zone, after the group's placement delay. Live until disposed.
/// </summary>
internal sealed class TrayGroupPlacementContext : IDisposable
{
    public static TrayGroupPlacementContext? Current { get; set; }

    private readonly TrayGroupWindowPlacement _placement;
    private readonly HashSet<int> _seen;
    private readonly CancellationTokenSource _cts = new();

    public TrayGroupPlacementContext(TrayGroupWindowPlacement placement, HashSet<int>? preExistingPids)
    {
        _placement = placement;
        _seen = preExistingPids != null ? new HashSet<int>(preExistingPids) : placement.CapturePidStates().Keys.ToHashSet();
        if (placement.Enabled) _ = WatchAsync(_cts.Token);
    }

    private async Task WatchAsync(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                foreach (var p in Process.GetProcesses())
                {
                    if (p.MainWindowHandle == nint.Zero || !_seen.Add(p.Id)) continue;
                    var hwnd = p.MainWindowHandle;
                    _ = Task.Delay(Math.Max(0, _placement.PlacementDelayMs), token).ContinueWith(_ => Place(hwnd), TaskContinuationOptions.OnlyOnRanToCompletion);
                }
                await Task.Delay(300, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    private void Place(nint hwnd)
    {
        var screen = TrayMonitorPlacementHelper.GetScreen(_placement.MonitorIndex);
        var bounds = TrayMonitorPlacementHelper.GetPlacementBounds(screen, _placement.ExcludeTaskbar);
        if (_placement.UseCustomZone) // the zone is stored in screen pixels
            bounds = new System.Drawing.Rectangle(_placement.ZoneX, _placement.ZoneY, _placement.ZoneWidth, _placement.ZoneHeight);
        WindowPositioning.MoveWindow(hwnd, bounds, !_placement.UseAppDefaultSize || _placement.UseCustomZone);
    }

    public void Dispose() => _cts.Cancel();
}
