/*
 * This part of the AboutV view adds an "NVIDIA" category of extra GPU rows to the hardware monitor
 * tree and later repaints their values. AddNvmlExtras builds one sensor node per entry from
 * NvmlGpu.Extras and registers each in the caller's node dictionary under a composite stable key.
 * RefreshNvmlExtras finds those keys again in _sensorNodes, re-reads the extras and rewrites only
 * the value text. NvmlTitle and NvmlValue turn extra keys and values into Polish or English text.
 * Unless WarmNvmlBrush has run first, the rows fall back to the generic "gpu" accent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using lanneren.Core;
using lanneren.Services.Hardware;
using static lanneren.Services.Hardware.DriverUpdates;
using lanneren.Scripts.SystemOpt;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace lanneren.Views;

public sealed partial class AboutV : UserControl, INotifyPropertyChanged, ITrayRestorable
{
    static SolidColorBrush _nvidiaGreen; // NVIDIA brand accent (set in WarmNvmlBrush)
    ExtraSpecLines _heroLines;
    bool _pawnLogged;
    int _pcTab;
    DeviceInventory.Result<DeviceInventory.DeviceEntry> _devices;
    DeviceInventory.Result<DeviceInventory.DriverEntry> _drivers;
    List<DisplayMonitors.MonitorInfo> _pcMonitors;
    bool _devicesLoading;
    bool _driversLoading;
    bool _backgroundQueued;
    List<WuDriver> _wu;
    bool _wuSearching;
    string _wuInstalling;
    string _wuStatus;
    bool _wuStatusError;
    DateTime? _wuSearchedAt;
    const int UsageHistoryMaxPoints = 36;
    const double TempSparklineMaxC = 100d;
    DispatcherQueueTimer _monitorTimer;
    DateTime _lastCollectUtc;
    const int MonitorUiTickMs = 500;
    int _monitorTickBusy;
    CancellationTokenSource _monitorLoopCts;
    bool _aboutLivePaused;
    int _leaveEpoch;
    bool _aboutWrapLoaded;
    bool _aboutDataLoadInProgress;
    bool _sensorPublishQueued;
    bool _sensorsInitialized;
    bool _entered;
    bool _suppressCpuTempSourceUi;
    bool _cpuTempSourceUiReady;
    bool _suppressRefreshIntervalUi;
    bool _refreshIntervalUiReady;
    string _cpuName;
    string _cpuTemp;
    double _cpuLoad;
    string _cpuClock;
    string _gpuName;
    string _gpuTemp;
    double _gpuCoreLoad;
    double _gpuMemoryLoad;
    string _gpuCoreClock;
    string _gpuMemClock;
    string _ramUsageText;
    double _ramUsagePercent;
    string _ramTotal;
    bool _searchByCategories;
    ScrollViewer _sensorTreeScrollViewer;
    long _lastAboutAcrylicMs;
    PerformanceCounter _cpuUtilityCounter;
    PerformanceCounter _cpuTimeCounter;
    string _pulsedCpuClock;
    string _pulsedGpuClock;
    string _pulsedRamClock;

    // Warm the extras' NVIDIA brand accent.
    static void WarmNvmlBrush()
    {
        // The brush is created once, fully opaque, and later calls keep the same instance.
        _nvidiaGreen ??= new(Windows.UI.Color.FromArgb(255, 118, 185, 0));
    }

    // The "NVIDIA" extras block: ASIC-only rows the LHM changes-vocabulary (fan · power · clocks · temps · loads ·
    // PCIe · voltage) can't express; stable keys off the hardware name so they survive a monitor re-query.
    static void AddNvmlExtras(LhmHardwareSnap hw, HardwareMonitorNode root, Dictionary<string, HardwareMonitorNode> nodes, bool polish)
    {
        // Only NVIDIA GPUs get the block; any other hardware type leaves the tree unchanged.
        if (hw.Type != LibreHardwareMonitor.Hardware.HardwareType.GpuNvidia) return;
        SolidColorBrush accent = _nvidiaGreen ?? HardwareMonitorDisplay.AccentFor("gpu");
        var extras = NvmlGpu.Extras(hw.Name);
        // With no extras, no empty category is appended.
        if (extras.Count == 0) return;
        var cat = new HardwareMonitorNode { Name = "NVIDIA", IsCategory = true, NodeKey = root.NodeKey + "/nvml", IconKey = "gpu", AccentBrush = accent, IsExpanded = true };
        foreach (var (key, value) in extras)
        {
            // The key has the form "nvml|<hardware name>|<extra key>", e.g. "nvml|GPU A|pstate".
            // RefreshNvmlExtras rebuilds this exact string and also recovers the hardware name as
            // the second '|' segment.
            var sk = "nvml|" + hw.Name + "|" + key;
            // "boost" gets the clock icon, "powerlimit" the power icon, and every other key the
            // gpu icon.
            var n = new HardwareMonitorNode { Name = NvmlTitle(key, polish), IsSensor = true, StableSensorKey = sk,
                IconKey = key == "boost" ? "clock" : key == "powerlimit" ? "power" : "gpu", Badge = "NVIDIA", ValueForeground = accent, ValueText = NvmlValue(key, value, polish) };
            cat.Children.Add(n);
            // The indexer overwrites an existing node with the same key instead of throwing, so a
            // rebuild replaces old entries.
            nodes[sk] = n;
        }
        root.Children.Add(cat); // after the LHM categories the builder adds — i.e. at the end of the tree
    }

    // Refresh-tick paint (no monitor re-query): repaints the values of the NVIDIA extras rows in place.
    // Writes pl/en-direct so a language switch repaints on the next tick.
    void RefreshNvmlExtras()
    {
        // Polish is used when the app language starts with "pl" in any case; a null language
        // counts as empty and gives English.
        bool polish = Application.Current is App a && (a.language ?? "").StartsWith("pl", StringComparison.OrdinalIgnoreCase);
        // Collects each distinct hardware name from the registered NVIDIA keys; ToList
        // materializes the names before any node is touched. Extras that were not registered when
        // the tree was built are skipped by the TryGetValue lookup.
        foreach (string name in _sensorNodes.Keys.Where(k => k.StartsWith("nvml|", StringComparison.Ordinal))
                                                .Select(k => k.Split('|')[1]).Distinct().ToList())
            foreach (var (key, value) in NvmlGpu.Extras(name))
                if (_sensorNodes.TryGetValue("nvml|" + name + "|" + key, out var n)) n.ValueText = NvmlValue(key, value, polish);
    }

    /// <summary>
    /// Unknown keys fall back to showing the raw key as the title.
    /// </summary>
    static string NvmlTitle(string key, bool polish) => key switch
    {
        "pstate" => polish ? "Stan wydajności" : "Performance state",
        "limit" => polish ? "Co ogranicza zegar" : "Clock limited by",
        "powerlimit" => polish ? "Limit mocy / fabryczny" : "Power limit / default",
        "pcie" => polish ? "Łącze PCIe (maks.)" : "PCIe link (max)",
        "boost" => polish ? "Maks. zegar rdzenia" : "Max core clock",
        _ => key,
    };

    /// <summary>
    /// Only "limit" values are translated, and an unrecognized limit reason shows as "nothing".
    /// Values for every other key pass through unchanged.
    /// </summary>
    static string NvmlValue(string key, string value, bool polish) => key switch
    {
        "limit" => value switch
        {
            "none" => polish ? "nic" : "nothing",
            "power" => polish ? "limit mocy" : "power limit",
            "thermal" => polish ? "temperatura" : "thermal",
            "hw" => polish ? "spowolnienie sprzętowe" : "hardware slowdown",
            "sync" => polish ? "sync boost" : "sync boost",
            "app" => polish ? "zegary aplikacji" : "app clocks",
            "display" => polish ? "zegar ekranu" : "display clock",
            "idle" => polish ? "bezczynność" : "idle",
            _ => polish ? "nic" : "nothing",
        },
        _ => value,
    };
}
