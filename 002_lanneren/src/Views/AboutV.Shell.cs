using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LibreHardwareMonitor.Hardware;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Services.Hardware;

namespace lanneren.Views;

// The page's members its parts call that none of them holds: the hardware open/bind steps, the
// background loads, the "new" dots, and the sensor-name rules of BuildLiveFrame (About.xaml.cs).
public sealed partial class AboutV
{
    private long _lastSensorRefreshTick;

    private List<HardwareMonitorNode>? _openedRoots;
    private Dictionary<string, HardwareMonitorNode>? _openedNodes;
    private List<CpuTempSample>? _openedTempSamples;

    /// <summary>
    /// The user came back to About while its leave was deferred: a leave that is still current
    /// is cancelled and the live page resumes; a stale epoch (another leave since) is left alone.
    /// </summary>
    public void EndDeferredLeave(int epoch)
    {
        if (epoch != CurrentLeaveEpoch) return;
        ResumeLiveIfStillVisible();
    }

    private static Visibility NewDotVisibility(string key) => fab(key);

    /// <summary>The page is on screen (loaded, visible, in a window).</summary>
    private bool LooksKeyboardVisuallyActive() =>
        IsLoaded && Visibility == Visibility.Visible && XamlRoot != null;

    /// <summary>
    /// Starts the sensor feed, takes the first hardware snapshot and, when asked, builds the sensor
    /// tree from it off the UI thread; false while the collector has no hardware yet.
    /// </summary>
    private async Task<bool> PerformOpenHardware(bool PrebuildSensorTree)
    {
        var collector = HardwareDataCollector.Instance;
        collector.SetSensorFeedActive(true);
        collector.RequestImmediateHardwareCollect();
        var hardware = await Task.Run(collector.GetHardwareSnapshot).ConfigureAwait(true);
        if (hardware.Count == 0) return false;
        _openedTempSamples = await Task.Run(() => CpuTemperatureResolver.CollectFromSnapshot(hardware)).ConfigureAwait(true);
        if (PrebuildSensorTree)
        {
            _openedRoots = PrepareSensorTree(hardware, out var nodes);
            _openedNodes = nodes;
        }
        return true;
    }

    /// <summary>Binds what PerformOpenHardware prepared (tree, CPU temperature sources) and starts the live loop.</summary>
    private void InitComputer(bool prepared)
    {
        if (!prepared) return;
        PublishComputerLoad(_openedRoots!, _openedNodes!, null!, _openedTempSamples ?? new List<CpuTempSample>());
    }

    /// <summary>The page's full load (specs, overview, sensor tree, inventory list) runs after the live cards, at low priority.</summary>
    private void ScheduleBackgroundHardwareLoad() =>
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => _ = OpenAboutAsync());

    /// <summary>The hero's OS / board / BIOS line, then its devices, monitors and drivers (chips and quick tiles), read once in the background when the hero first draws.</summary>
    private async Task LoadBackgroundAsync()
    {
        try
        {
            var lines = await Task.Run(ReadExtraSpecLines).ConfigureAwait(true);
            if (string.IsNullOrWhiteSpace(_heroLines.Os) && string.IsNullOrWhiteSpace(_heroLines.Board))
            {
                _heroLines = lines;
                UpdatePcHero();
            }
            await LoadMonitorsAsync().ConfigureAwait(true);
        }
        catch (Exception ex) { PcInfoLog.Add("ui", "Hero: " + ex.Message, true); }
    }

    /// <summary>The spec sheet's OS / board / BIOS lines (the info strings are not needed for them).</summary>
    private static ExtraSpecLines CollectExtraSpecLines(string cpuInfo, string ramInfo, string gpuInfo) => ReadExtraSpecLines();

    /// <summary>One live frame from the collector's current snapshot; null before the first snapshot.</summary>
    private AboutLiveFrame? CollectFrameFromMonitor()
    {
        var hardware = HardwareDataCollector.Instance.GetHardwareSnapshot();
        return hardware.Count == 0 ? null : BuildLiveFrame(hardware, GetWindowsCpuLoad());
    }

    /// <summary>Title of a logical drive: its letter with the volume label and the drive kind.</summary>
    private static string DeviceLogicalKindLabel(bool pl, ulong driveType, string deviceId, string volumeName)
    {
        string kind = driveType switch
        {
            2 => pl ? "Dysk wymienny" : "Removable drive",
            3 => pl ? "Dysk lokalny" : "Local disk",
            4 => pl ? "Dysk sieciowy" : "Network drive",
            5 => pl ? "Napęd optyczny" : "Optical drive",
            6 => pl ? "Dysk RAM" : "RAM disk",
            _ => pl ? "Dysk" : "Drive",
        };
        return string.IsNullOrWhiteSpace(volumeName) ? kind + " (" + deviceId + ")" : volumeName.Trim() + " (" + deviceId + ") · " + kind;
    }

    // ---- drivers pane ----

    /// <summary>The drivers pane's "Check for updates": a Windows Update driver search (AboutV.SpecsAndSensors).</summary>
    private Task CheckUpdatesAsync() => SearchWindowsUpdateDriversAsync();

    /// <summary>Searches Windows Update once when no result is there yet; true when a result list exists.</summary>
    private async Task<bool> EnsureWuSearchedAsync()
    {
        if (_wu == null) await SearchWindowsUpdateDriversAsync().ConfigureAwait(true);
        return _wu != null;
    }

    /// <summary>The drivers pane's "Refresh": reads the installed drivers again.</summary>
    private Task RefreshAsync() => LoadDriversAsync();

    /// <summary>The device class name Windows gives the class key (from the device list), else the key.</summary>
    private string DriverClassName(string classKey) =>
        _devices?.Items.FirstOrDefault(d => string.Equals(d.ClassKey, classKey, StringComparison.OrdinalIgnoreCase))?.ClassName
        ?? classKey ?? "";

    // ---- sensor-name rules of the live frame ----

    /// <summary>A CPU clock (core, average or bus clock), not a memory or uncore clock.</summary>
    private static bool IsCpuClockSensor(string name) =>
        (name.Contains("core", StringComparison.OrdinalIgnoreCase)
         || name.Contains("average", StringComparison.OrdinalIgnoreCase)
         || name.Contains("bus speed", StringComparison.OrdinalIgnoreCase)
         || name.Contains("cpu", StringComparison.OrdinalIgnoreCase))
        && !name.Contains("memory", StringComparison.OrdinalIgnoreCase)
        && !name.Contains("uncore", StringComparison.OrdinalIgnoreCase)
        && !name.Contains("ring", StringComparison.OrdinalIgnoreCase);

    /// <summary>The memory clock LHM reports as the data rate (MT/s) rather than the bus clock.</summary>
    private static bool IsRamDataRateSensor(string name) =>
        name.Contains("memory", StringComparison.OrdinalIgnoreCase)
        || name.Contains("dram", StringComparison.OrdinalIgnoreCase)
        || name.Contains("data rate", StringComparison.OrdinalIgnoreCase);

    /// <summary>The GPU node is the preferred (dedicated) card; with none preferred, every GPU counts.</summary>
    private static bool BelongsToDedicatedGpu(LhmHardwareSnap? preferredGpu, LhmHardwareSnap hw) =>
        preferredGpu == null || ReferenceEquals(preferredGpu, hw)
        || string.Equals(preferredGpu.Id, hw.Id, StringComparison.OrdinalIgnoreCase);

    /// <summary>The GPU's own engine load: "GPU Core" or the 3D engine, not video, copy or memory.</summary>
    private static bool IsGpu3DCoreCandidate(string name) =>
        name.Equals("GPU Core", StringComparison.OrdinalIgnoreCase)
        || name.Contains("3D", StringComparison.OrdinalIgnoreCase)
        || (name.Contains("core", StringComparison.OrdinalIgnoreCase) && !name.Contains("memory", StringComparison.OrdinalIgnoreCase));

    /// <summary>The memory-controller (bus) load of the card, not the VRAM used share.</summary>
    private static bool IsGpuMemoryControllerLoadSensor(string name, string hardwareName, LhmSensorSnap sensor) =>
        sensor.SensorType == SensorType.Load
        && (name.Contains("memory controller", StringComparison.OrdinalIgnoreCase)
            || name.Equals("GPU Memory", StringComparison.OrdinalIgnoreCase)
            || name.Contains("frame buffer", StringComparison.OrdinalIgnoreCase));

    /// <summary>The core (edge) temperature, not hot spot, memory junction or VRM.</summary>
    private static bool IsGpuCoreTemperature(string name) =>
        !name.Contains("hot spot", StringComparison.OrdinalIgnoreCase)
        && !name.Contains("hotspot", StringComparison.OrdinalIgnoreCase)
        && !name.Contains("memory", StringComparison.OrdinalIgnoreCase)
        && !name.Contains("junction", StringComparison.OrdinalIgnoreCase)
        && !name.Contains("vr", StringComparison.OrdinalIgnoreCase);

    private static bool IsGpuMemoryClock(string name) =>
        name.Contains("memory", StringComparison.OrdinalIgnoreCase) || name.Contains("mem", StringComparison.OrdinalIgnoreCase);

    /// <summary>Primary RAM timings from the board's timing sensors: the largest reading of each (CL, tRCD, tRP, tRAS).</summary>
    private static class RamTimingsTelemetryHelper
    {
        public static void Accumulate(LhmHardwareSnap hw, ref float cl, ref float rcd, ref float rp, ref float ras)
        {
            foreach (var s in hw.Sensors)
            {
                if (s.SensorType != SensorType.Timing || s.Value is not { } v || v <= 0) continue;
                var n = (s.Name ?? "").Replace(" ", "").ToLowerInvariant();
                if (n is "cl" or "tcl" or "caslatency") cl = Math.Max(cl, v);
                else if (n.Contains("rcd")) rcd = Math.Max(rcd, v);
                else if (n is "rp" or "trp") rp = Math.Max(rp, v);
                else if (n is "ras" or "tras") ras = Math.Max(ras, v);
            }
            foreach (var child in hw.Children)
                Accumulate(child, ref cl, ref rcd, ref rp, ref ras);
        }
    }

    /// <summary>An error the user has to see (e.g. a driver install that failed), as a message window.</summary>
    private static class UiNotify
    {
        public static void Error(string title, string message) =>
            _ = lanneren.Engine.Windows.OptimizeMessageWindow.ShowOnUi(message ?? "", null, title);
    }

    /// <summary>Asks the collector for a fresh batch now instead of at its next interval.</summary>
    private static class HardwareBatchDispatcher
    {
        public static void ForceMonitorBatchCollect() => HardwareDataCollector.Instance.RequestImmediateHardwareCollect();
    }
}

/// <summary>Which sub-tab of the shell is shown (the nav radio "Menu_" + name is checked).</summary>
internal static class TabActivity
{
    public static bool IsSubTab(string name) =>
        App.ResolveMainWindow()?.AppShell?.McpCurrentPage() == "Menu_" + name;
}
