using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;
using lanneren.Services;
using MonitorInfo = lanneren.Scripts.SystemOpt.DisplayMonitors.MonitorInfo;

namespace lanneren.Views;

// The page's members its parts call that none of them holds (the built generation: ReadAsync,
// RunAsync, RunLayoutAsync and the rows of MonitorsView.Rows/.ModeRows).
public sealed partial class MonitorsView
{
    /// <summary>The scale shown when the scale row was built; cleared while a new scale is applied.</summary>
    private int? _scaleOld;

    /// <summary>Re-reads monitors and layout and redraws (MonitorsView.ReadAndRun ReadAsync).</summary>
    private Task RefreshAsync() => ReadAsync();

    /// <summary>Sets the refresh rate (current resolution), with the shared confirm-or-revert and a page refresh.</summary>
    private Task ApplyHzAsync(MonitorInfo m, int hz, ComboBox? combo = null)
    {
        if (combo != null) combo.IsEnabled = false;
        return RunAsync(LangExtension.Get("mon_tile_refresh", "Refresh rate"),
            () => RefreshRateFlow.ApplyModeAsync(m, 0, 0, hz, XamlRoot, DispatcherQueue));
    }

    /// <summary>The queue the confirm prompt of a row's change runs on: the page's.</summary>
    private DispatcherQueue ResolveFlyout() => DispatcherQueue;

    /// <summary>Shows the page of the monitor at this index of the list (its tab is checked on redraw).</summary>
    private void SelectMonitor(int index)
    {
        if (index < 0 || index >= _monitors.Count) return;
        _selected = _monitors[index].Key;
        ClearMessages();
        Render();
    }

    /// <summary>
    /// Applies the edited layout: positions are taken relative to the chosen primary screen (which
    /// lands at 0,0), then set through RunLayoutAsync, which asks to keep or restores the old layout.
    /// </summary>
    private Task ApplyLayoutAsync()
    {
        if (_screens.Count == 0) return Task.CompletedTask;
        var primary = _layoutPrimary ?? _screens.FirstOrDefault(s => s.Primary)?.Gdi;
        if (primary == null || !_layoutPos.TryGetValue(primary, out var origin)) return Task.CompletedTask;
        var apply = new LayoutApply
        {
            view = this,
            origin = origin,
        };
        apply.positions = _layoutPos.ToDictionary(p => p.Key, p => apply.Relative(p), StringComparer.OrdinalIgnoreCase);
        var primaryName = _monitors.FirstOrDefault(apply.IsPrimary)?.Name ?? primary.Replace(@"\\.\", "");
        return RunLayoutAsync(LangExtension.Get("mon_layout_title", "Monitor layout"),
            string.Format(LangExtension.Get("mon_layout_desc", "the monitor layout (primary: {0})"), primaryName),
            apply.Apply);
    }
}
