/*
 * Runs the live hardware panel of the About view and builds its RAM slot list. A repeating
 * DispatcherQueue timer ticks at a short UI rate. Each tick redraws a countdown arc, and once
 * CurrentMonitorIntervalMs has passed since the last start, KickMonitorCollect launches one
 * collect guarded by the _monitorTickBusy flag. CollectAndApplyAsync builds an AboutLiveFrame on
 * the thread pool from the hardware snapshot and a Windows CPU counter, then ApplyLiveFrame pushes
 * it to the bound properties, RAM slot temperatures, sensor tree and sparklines on the UI thread.
 * StartMonitorLoop creates the shared _monitorLoopCts, and StopMonitorLoop cancels and clears it
 * for the next start. RAM slots come separately from a WMI query and are later matched to DIMM
 * temperature readings by number.
 */
using Fleck;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Management;
using Windows.ApplicationModel;
using Windows.Graphics;
using LibreHardwareMonitor.Hardware;
using System.Linq;
using Windows.Storage;
using Windows.System;
using Microsoft.UI.Dispatching;
using lanneren.Core;
using lanneren.Services;
using Windows.UI.Core;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using NAudio.CoreAudioApi;
using Microsoft.Win32.TaskScheduler;
using Task = System.Threading.Tasks.Task;
using Microsoft.Win32;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml.Media;
using WinRT;
using Microsoft.Diagnostics.Tracing.Session;
using System.IO.Pipes;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace lanneren.Views;

public sealed partial class AboutV : UserControl, INotifyPropertyChanged, ITrayRestorable
{
    /// <summary>
    /// Converts a byte count to whole gigabytes using 1024-based units and the invariant culture,
    /// so the text never picks up a local separator. Zero yields an empty string rather than "0
    /// GB". Example: 17179869184 bytes is 16 binary gigabytes and prints as "16 GB".
    /// </summary>
    private static string FormatGb(ulong bytes)
    {
        if (bytes == 0)
            return "";

        return (bytes / 1024d / 1024d / 1024d).ToString("0", CultureInfo.InvariantCulture) + " GB";
    }

    /// <summary>
    /// Runs the WMI slot query on the thread pool, then rebuilds RamSlots from the returned rows
    /// after the await. Every slot starts with the placeholder "—" until UpdateRamSlotTemperatures
    /// fills in a reading or "N/A". Any exception is swallowed, so a failure leaves RamSlots as far
    /// as it had got.
    /// </summary>
    private async Task LoadRamSlotsAsync()
    {
        try
        {
            List<RamSlotRow> rows = await Task.Run(CollectRamSlotRows);

            // Clearing before the refill keeps repeated loads from stacking duplicate rows.
            RamSlots.Clear();
            foreach (RamSlotRow row in rows)
            {
                RamSlots.Add(new RamSlotDisplay
                {
                    SlotNumber = row.SlotNumber,
                    SlotNumberText = row.SlotNumberText,
                    SlotName = row.SlotName,
                    DisplayGb = row.DisplayGb,
                    DisplayMhz = row.DisplayMhz,
                    Model = row.Model,
                    IsInstalled = row.IsInstalled,
                    TooltipText = row.TooltipText,
                    TemperatureText = "—"
                });
            }
        }
        catch
        {
            // WMI unavailable
        }
    }

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, trimmed, and an empty string
    /// when none qualifies. Example: ("", "  BANK 0 ", "DIMM 1") returns "BANK 0", so the generated
    /// "DIMM n" label appears only when both WMI texts are blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (string value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        return "";
    }

    /// <summary>
    /// Builds one row per Win32_PhysicalMemory instance. Each numeric property is converted in its
    /// own try block, so a missing or malformed field becomes 0 instead of dropping the module. If
    /// the query itself fails, the method returns whatever rows it had built up to that point,
    /// possibly none.
    /// </summary>
    private static List<RamSlotRow> CollectRamSlotRows()
    {
        List<RamSlotRow> rows = new();

        try
        {
            using ManagementObjectSearcher searcher = new(
                "SELECT BankLabel, Capacity, Speed, ConfiguredClockSpeed, Manufacturer, PartNumber, DeviceLocator FROM Win32_PhysicalMemory");
            // One-based ordinal of the current WMI row. It is advanced after every row, so it
            // equals the row's position and serves as the slot number when no DIMM number can be
            // parsed.
            int fallbackSlot = 1;

            foreach (ManagementObject obj in searcher.Get())
            {
                ulong capacity = 0;
                // A null property maps to 0, which later marks the row as not installed.
                try { capacity = Convert.ToUInt64(obj["Capacity"] ?? 0); } catch { }

                uint configured = 0;
                try { configured = Convert.ToUInt32(obj["ConfiguredClockSpeed"] ?? 0); } catch { }

                uint speed = 0;
                try { speed = Convert.ToUInt32(obj["Speed"] ?? 0); } catch { }

                // Prefers the configured speed and falls back to the rated speed. For example,
                // configured 0 and Speed 3200 gives 3200, while configured 2933 and Speed 3200
                // gives 2933.
                uint mhz = configured > 0 ? configured : speed;

                string deviceLocator = Convert.ToString(obj["DeviceLocator"]) ?? "";
                string bankLabel = Convert.ToString(obj["BankLabel"]) ?? "";
                int slotNumber;
                // The locator is tried before the bank label, and each parses only when it
                // contains a DIMM-like word followed by a positive number. Example:
                // "ChannelA-DIMM0" parses 0, which TryExtractDimmNumber rejects, and a bank label
                // such as "BANK 0" has no DIMM word, so the row falls back to its ordinal.
                if (TryExtractSlotNumber(deviceLocator, out int parsedLocator)
                    || TryExtractSlotNumber(bankLabel, out parsedLocator))
                    slotNumber = parsedLocator > 0 ? parsedLocator : fallbackSlot;
                else
                    slotNumber = fallbackSlot;

                // DisplayGb rounds to one decimal and the "0.#" format drops a trailing zero, so
                // 8589934592 bytes shows "8 GB" and 1610612736 bytes shows "1.5 GB". A zero
                // capacity marks the row uninstalled with empty size text. Model joins
                // manufacturer and part number and trims, so a missing manufacturer leaves no
                // leading space.
                rows.Add(new RamSlotRow
                {
                    SlotNumber = slotNumber,
                    SlotNumberText = $"#{slotNumber.ToString(CultureInfo.InvariantCulture)}",
                    SlotName = FirstNonEmpty(deviceLocator, bankLabel, $"DIMM {slotNumber}"),
                    DisplayGb = capacity > 0
                        ? Math.Round(capacity / 1024d / 1024d / 1024d, 1).ToString("0.#", CultureInfo.InvariantCulture) + " GB"
                        : "",
                    DisplayMhz = mhz > 0 ? mhz + " MHz" : "",
                    Model = (Convert.ToString(obj["Manufacturer"]) + " " + Convert.ToString(obj["PartNumber"])).Trim(),
                    IsInstalled = capacity != 0,
                    TooltipText = Convert.ToString(obj["PartNumber"])
                });
                fallbackSlot++;
            }
        }
        catch
        {
            // WMI unavailable
        }

        return rows;
    }

    /// <summary>Refresh when About is visible and not on a minimized tray window or another main nav tab.</summary>
    private bool IsAboutActivelyShown()
    {
        // An explicit pause overrides every other condition. While TrayIdleService reports the
        // shell idle, refreshes also stop even if the page is on screen.
        if (_aboutLivePaused)
            return false;
        if (TrayIdleService.IsShellIdle())
            return false;
        // When this control is not visible, the answer falls back to whether the main window's
        // About tab is selected. When it is visible, the method returns true without consulting
        // the tab.
        if (Visibility != Visibility.Visible)
            return IsAboutNavSelected();
        return true;
    }

    /// <summary>
    /// Any failure while resolving the main window or its shell counts as not selected, which keeps
    /// the monitor idle rather than throwing from a timer tick.
    /// </summary>
    private static bool IsAboutNavSelected()
    {
        try
        {
            MainWindow? window = App.ResolveMainWindow();
            return window?.AppShell.IsAboutTabActive ?? false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Uses the app's refresh interval when it is positive, otherwise 4500 ms, and never goes below
    /// 400 ms. Examples: a setting of 250 yields 400, 0 yields 4500, and 2000 yields 2000.
    /// </summary>
    private int CurrentMonitorIntervalMs
    {
        get
        {
            int ms = Application.Current is App app && app.HardwareRefreshIntervalMs > 0
                ? app.HardwareRefreshIntervalMs
                : 4500;
            return Math.Max(400, ms);
        }
    }

    /// <summary>
    /// When the loop has been stopped the token is CancellationToken.None, so a collect started
    /// then cannot be cancelled.
    /// </summary>
    private CancellationToken MonitorCollectToken => _monitorLoopCts?.Token ?? CancellationToken.None;

    /// <summary>
    /// Does nothing unless the page is actively shown. It clears the pause flag, keeps any existing
    /// cancellation source, and creates and starts the timer. It then kicks a collect at once so
    /// values appear without waiting a full interval. A failure to start the timer is swallowed,
    /// and the immediate collect still runs.
    /// </summary>
    private void StartMonitorLoop()
    {
        if (!IsAboutActivelyShown())
            return;

        _aboutLivePaused = false;
        _monitorLoopCts ??= new CancellationTokenSource();

        EnsureMonitorTimer();
        ApplyMonitorInterval();
        try
        {
            _monitorTimer!.Start();
        }
        catch
        {
        }

        KickMonitorCollect();
    }

    /// <summary>
    /// Creates the timer only once, on this control's DispatcherQueue, so Tick runs on the UI
    /// thread. The Tick handler is attached only at creation, so repeated starts never add
    /// duplicate handlers.
    /// </summary>
    private void EnsureMonitorTimer()
    {
        if (_monitorTimer != null)
            return;

        _monitorTimer = DispatcherQueue.CreateTimer();
        _monitorTimer.IsRepeating = true;
        _monitorTimer.Tick += (_, _) => OnMonitorTick();
    }

    /// <summary>Short UI poll; heavy LHM collect still uses <see cref="CurrentMonitorIntervalMs"/>.</summary>
    private void ApplyMonitorInterval()
    {
        if (_monitorTimer == null)
            return;

        // The timer fires at the short UI rate and OnMonitorTick decides when a real collect is
        // due. The countdown is redrawn at once so the arc matches the interval.
        _monitorTimer.Interval = TimeSpan.FromMilliseconds(MonitorUiTickMs);
        UpdateRefreshCountdown();
    }

    /// <summary>
    /// Each tick redraws the countdown arc. It starts a collect when none has been recorded yet or
    /// when the elapsed time reaches the interval. Example: with a 4500 ms interval, a tick 4600 ms
    /// after the last start kicks a collect, while a tick at 3000 ms only shrinks the arc.
    /// </summary>
    private void OnMonitorTick()
    {
        if (_aboutLivePaused || !IsAboutActivelyShown())
            return;

        UpdateRefreshCountdown();

        double sinceCollectMs = (DateTime.UtcNow - _lastCollectUtc).TotalMilliseconds;
        if (_lastCollectUtc == default || sinceCollectMs >= CurrentMonitorIntervalMs)
            KickMonitorCollect();
    }

    private void KickMonitorCollect()
    {
        if (_aboutLivePaused || !IsAboutActivelyShown())
            return;
        // Interlocked.Exchange sets the busy flag and returns its previous value, so only a caller
        // that saw 0 proceeds. This keeps at most one collect in flight, and RunMonitorTickAsync
        // resets the flag when it ends.
        if (Interlocked.Exchange(ref _monitorTickBusy, 1) == 1)
            return;
        // The timestamp is taken when a collect starts, not when it ends, so the interval is
        // measured between starts and a slow collect does not stretch the cadence.
        _lastCollectUtc = DateTime.UtcNow;
        UpdateRefreshCountdown();
        // The task is not awaited; its busy-flag reset and cancellation handling live in
        // RunMonitorTickAsync.
        _ = RunMonitorTickAsync();
    }

    /// <summary>Circular arc from top, shrinking toward the next collect.</summary>
    private void UpdateRefreshCountdown()
    {
        if (RefreshCountdownArc == null)
            return;

        // The ratio is the remaining share of the interval, clamped to 0..1, and before the first
        // collect it is 1, a full arc. Example: a 4500 ms interval with 1500 ms elapsed leaves
        // 3000 ms, ratio 0.667.
        double intervalMs = CurrentMonitorIntervalMs;
        double remainingMs = intervalMs;
        if (_lastCollectUtc != default)
            remainingMs = intervalMs - (DateTime.UtcNow - _lastCollectUtc).TotalMilliseconds;

        double ratio = intervalMs <= 0
            ? 0
            : Math.Clamp(remainingMs / intervalMs, 0, 1);

        SetCountdownArc(RefreshCountdownArc, 22, ratio);
    }

    /// <summary>
    /// Draws an open clockwise arc starting at twelve o'clock whose sweep is the ratio of a full
    /// turn. Ratios below 0.02 clear the path. The cap at 0.999 keeps the end point from landing
    /// exactly on the start point, because an arc segment with identical end points draws nothing.
    /// </summary>
    private static void SetCountdownArc(Path path, double size, double ratio)
    {
        ratio = Math.Clamp(ratio, 0, 0.999);
        if (ratio < 0.02)
        {
            path.Data = null;
            return;
        }

        const double strokeWidth = 2.2;
        double cx = size / 2;
        double cy = size / 2;
        // The radius is inset by half the stroke width so the stroke stays inside the square. For
        // size 22 it is (22 - 2.2) / 2 = 9.9 around the centre (11, 11).
        double radius = (size - strokeWidth) / 2;
        // Screen y grows downward, so -π/2 is the top of the circle and increasing angles move
        // clockwise.
        double startAngle = -Math.PI / 2;
        double sweep = ratio * Math.PI * 2;
        double endAngle = startAngle + sweep;

        Windows.Foundation.Point start = new(
            cx + radius * Math.Cos(startAngle),
            cy + radius * Math.Sin(startAngle));
        // Example: ratio 0.25 gives a sweep of π/2 and an end point of (11 + 9.9, 11) = (20.9,
        // 11), the three o'clock position.
        Windows.Foundation.Point end = new(
            cx + radius * Math.Cos(endAngle),
            cy + radius * Math.Sin(endAngle));

        var figure = new Microsoft.UI.Xaml.Media.PathFigure
        {
            StartPoint = start,
            IsClosed = false,
            IsFilled = false
        };
        // Two arcs of the same radius join any two points, so IsLargeArc must be set once the
        // sweep reaches half a turn. Otherwise a 0.75 ratio would draw the short quarter arc
        // instead.
        figure.Segments.Add(new Microsoft.UI.Xaml.Media.ArcSegment
        {
            Point = end,
            Size = new Windows.Foundation.Size(radius, radius),
            SweepDirection = Microsoft.UI.Xaml.Media.SweepDirection.Clockwise,
            IsLargeArc = sweep >= Math.PI,
            RotationAngle = 0
        });

        var geometry = new Microsoft.UI.Xaml.Media.PathGeometry();
        geometry.Figures.Add(figure);
        path.Data = geometry;
    }

    /// <summary>
    /// Cancellation is expected when the loop stops and is swallowed. Any other exception is left
    /// on the task that KickMonitorCollect discards.
    /// </summary>
    private async Task RunMonitorTickAsync()
    {
        try
        {
            await CollectAndApplyAsync(MonitorCollectToken, false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // Clearing the flag in finally lets later kicks run even after a failed or cancelled
            // collect; without it the monitor would never collect again.
            Interlocked.Exchange(ref _monitorTickBusy, 0);
        }
    }

    /// <summary>
    /// Collects one frame and hands it to the UI thread. While the shell is idle it first waits 220
    /// ms, returning quietly if cancelled. The snapshot read and frame build run on the thread
    /// pool. Because ConfigureAwait(false) may resume off the UI thread, ApplyLiveFrame is queued
    /// through DispatcherQueue rather than called directly.
    /// </summary>
    private async Task CollectAndApplyAsync(CancellationToken token, bool force)
    {
        if (TrayIdleService.IsShellIdle())
        {
            try
            {
                await Task.Delay(220, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }

        // Checked again after the optional delay, so a stop during the wait skips the collect.
        if (token.IsCancellationRequested)
            return;

        HardwareDataCollector collector = HardwareDataCollector.Instance;
        // The sensor feed is switched on and an immediate collect is requested before the snapshot
        // is read.
        collector.SetSensorFeedActive(true);
        collector.RequestImmediateHardwareCollect();

        HardwareBatchDispatcher.ForceMonitorBatchCollect();
        AboutLiveFrame frame = await Task.Run(
            () => BuildLiveFrame(collector.GetHardwareSnapshot(), GetWindowsCpuLoad()),
            token).ConfigureAwait(false);
        // A stop that happened while the frame was being built drops the frame instead of applying
        // stale values.
        if (token.IsCancellationRequested)
            return;

        DispatcherQueue.TryEnqueue(() => ApplyLiveFrame(frame));
    }

    /// <summary>
    /// Stops the timer, cancels and disposes the cancellation source, then nulls it so the next
    /// StartMonitorLoop creates a fresh one. Each step has its own try block, so a failure in one
    /// still lets the rest run. A collect already running sees the cancellation through the token
    /// it captured.
    /// </summary>
    private void StopMonitorLoop()
    {
        try
        {
            _monitorTimer?.Stop();
        }
        catch
        {
        }

        try
        {
            _monitorLoopCts?.Cancel();
        }
        catch
        {
        }

        try
        {
            _monitorLoopCts?.Dispose();
        }
        catch
        {
        }

        _monitorLoopCts = null;
    }

    /// <summary>
    /// Synchronous path that reuses the collector's current snapshot on the calling thread without
    /// requesting a new collect. An empty snapshot leaves the display untouched. After applying the
    /// frame, it passes the resulting CpuTemp text to MaybeAskPawnIo.
    /// </summary>
    private void ApplySnapshotFromHardware()
    {
        IReadOnlyList<LhmHardwareSnap> hardware = HardwareDataCollector.Instance.GetHardwareSnapshot();
        if (hardware.Count == 0)
            return;

        ApplyLiveFrame(BuildLiveFrame(hardware, GetWindowsCpuLoad()));
        MaybeAskPawnIo(CpuTemp);
    }

    /// <summary>
    /// Walks the snapshot once and fills an AboutLiveFrame, choosing among competing sensors by
    /// priority or by first match for each hardware type. It then resolves CPU temperature, blends
    /// CPU load with the Windows counter and formats RAM timings. Nothing here touches UI objects,
    /// so it can run on the thread pool.
    /// </summary>
    private AboutLiveFrame BuildLiveFrame(IReadOnlyList<LhmHardwareSnap> hardware, float? windowsCpu)
    {
        AboutLiveFrame frame = new AboutLiveFrame { Snapshot = hardware };

        // Priorities are held in floats starting at int.MinValue. GetCpuLoadPriority returns that
        // same value for blank names, so a blank-named sensor can never win. The timing values
        // start at 0 and are filled by reference from motherboard nodes.
        float
            cpuLoad = 0,
            gpuCore = 0,
            gpuMem = 0,
            cpuLoadPriority = int.MinValue,
            cpuClockPriority = int.MinValue,
            cl = 0,
            rcdrd = 0,
            rp = 0,
            ras = 0;

        // The preferred GPU is picked once. Only GPU sensors on hardware that
        // BelongsToDedicatedGpu accepts for this pick feed the load, temperature and clock fields.
        var preferredGpu = HardwareMonitorDisplay.PickPreferredGpu(hardware);
        HardwareSnapshot.Walk(hardware, hw =>
        {
            // The first CPU node supplies the name. A load sensor whose name contains "cpu"
            // replaces the current choice only with a strictly higher priority, so "CPU Core #1"
            // (10) followed by "CPU Total" (100) ends on the total. Clock sensors follow the same
            // rule through IsCpuClockSensor and GetCpuClockPriority.
            if (hw.Type == HardwareType.Cpu)
            {
                if (string.IsNullOrEmpty(frame.CpuName))
                    frame.CpuName = hw.Name ?? "";
                foreach (LhmSensorSnap sensor in hw.Sensors)
                {
                    if (!sensor.Value.HasValue)
                        continue;
                    string n = sensor.Name ?? "";
                    if (sensor.SensorType == SensorType.Load
                        && n.IndexOf("cpu", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        int pri = GetCpuLoadPriority(n);
                        if (pri > cpuLoadPriority)
                        {
                            cpuLoad = sensor.Value.Value;
                            cpuLoadPriority = pri;
                        }
                        continue;
                    }

                    if (sensor.SensorType != SensorType.Clock)
                        continue;
                    if (!IsCpuClockSensor(n))
                        continue;

                    int clockPriority = GetCpuClockPriority(n);
                    if (clockPriority <= cpuClockPriority)
                        continue;

                    cpuClockPriority = clockPriority;
                    frame.CpuClock = sensor.Value.Value.ToString("0", CultureInfo.InvariantCulture) + " MHz";
                }
                // Returning here keeps CPU nodes out of the RAM temperature and GPU branches
                // below.
                return;
            }

            // Memory nodes use their own filters and return before CollectRamTemperatureSensor.
            // Their DIMM temperatures are therefore accepted over a wider range (above 0 up to 150
            // °C) and without the ignored-name checks used for board sensors.
            if (hw.Type == HardwareType.Memory)
            {
                foreach (LhmSensorSnap sensor in hw.Sensors)
                {
                    if (!sensor.Value.HasValue)
                        continue;

                    string sensorName = sensor.Name ?? "";
                    if (sensor.SensorType == SensorType.Clock)
                    {
                        if (IsRamDataRateSensor(sensorName))
                        {
                            // Data rates outside 800..20000 are discarded, and a later accepted
                            // sensor overwrites an earlier one.
                            int rate = (int)Math.Round(sensor.Value.Value);
                            if (rate >= 800 && rate <= 20000)
                                frame.RamLiveMhz = rate;
                        }
                        continue;
                    }

                    if (sensor.SensorType == SensorType.Load)
                    {
                        // Either an exact "Memory" name or any name containing "used" sets
                        // RamLoad, and a later match overwrites an earlier one.
                        if (string.Equals(sensorName, "Memory", StringComparison.OrdinalIgnoreCase))
                            frame.RamLoad = (float)ClampPercent(sensor.Value.Value);
                        else if (sensorName.IndexOf("used", StringComparison.OrdinalIgnoreCase) >= 0)
                            frame.RamLoad = (float)ClampPercent(sensor.Value.Value);
                        continue;
                    }

                    if (sensor.SensorType == SensorType.Data)
                    {
                        if (sensorName.Equals("Memory Used", StringComparison.OrdinalIgnoreCase) && sensor.Value.Value > 1024f)
                            frame.RamUsed = sensor.Value.Value;
                        else if (sensorName.Equals("Memory Available", StringComparison.OrdinalIgnoreCase) && sensor.Value.Value > 1024f)
                            frame.RamAvail = sensor.Value.Value;
                        continue;
                    }

                    if (sensor.SensorType != SensorType.Temperature)
                        continue;

                    float v = sensor.Value.Value;
                    if (float.IsNaN(v) || v <= 0f || v > 150f)
                        continue;

                    // The DIMM number comes from the sensor name first and the hardware name
                    // second. A reading for a number already in the list is dropped, so the first
                    // one walked wins.
                    if (TryExtractDimmNumber(sensor.Name, out int dimmNumber)
                        || TryExtractDimmNumber(hw.Name, out dimmNumber))
                    {
                        if (!frame.RamTemps.Any(r => r.Number == dimmNumber))
                        {
                            frame.RamTemps.Add(new DimmTempReading
                            {
                                Number = dimmNumber,
                                Celsius = v,
                                Source = !string.IsNullOrWhiteSpace(sensor.Name) ? sensor.Name : (hw.Name ?? "")
                            });
                        }
                    }
                }
                return;
            }

            // Every remaining hardware type passes through here. CollectRamTemperatureSensor
            // itself ignores all but motherboard, Super I/O, memory and embedded-controller nodes,
            // so GPUs add nothing.
            CollectRamTemperatureSensor(hw, frame.RamTemps);

            // The first GPU node walked supplies GpuName, whether or not it is the preferred GPU.
            // Loads keep the maximum seen, while temperature and each clock keep the first
            // matching sensor because of the null checks. A core clock name must contain "core"
            // and not "mem".
            if (hw.Type is HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel)
            {
                if (string.IsNullOrEmpty(frame.GpuName))
                    frame.GpuName = hw.Name ?? "";

                string hardwareNameForSpark = hw.Name ?? "";
                foreach (LhmSensorSnap sensor in hw.Sensors)
                {
                    if (!sensor.Value.HasValue)
                        continue;

                    string sensorName = sensor.Name ?? "";

                    if (sensor.SensorType == SensorType.Load)
                    {
                        if (!BelongsToDedicatedGpu(preferredGpu, hw))
                            continue;
                        if (IsGpu3DCoreCandidate(sensorName) && sensor.Value.Value > gpuCore)
                            gpuCore = sensor.Value.Value;
                        else if (IsGpuMemoryControllerLoadSensor(sensorName, hardwareNameForSpark, sensor) && sensor.Value.Value > gpuMem)
                            gpuMem = sensor.Value.Value;
                        continue;
                    }

                    if (sensor.SensorType == SensorType.Temperature
                        && BelongsToDedicatedGpu(preferredGpu, hw)
                        && frame.GpuTemp == null
                        && IsGpuCoreTemperature(sensorName))
                    {
                        frame.GpuTemp = sensor.Value.Value.ToString("0.0", CultureInfo.InvariantCulture) + " °C";
                    }
                    else if (sensor.SensorType == SensorType.Clock
                             && BelongsToDedicatedGpu(preferredGpu, hw)
                             && frame.GpuCoreClock == null
                             && sensorName.IndexOf("core", StringComparison.OrdinalIgnoreCase) >= 0
                             && sensorName.IndexOf("mem", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        frame.GpuCoreClock = sensor.Value.Value.ToString("0", CultureInfo.InvariantCulture) + " MHz";
                    }
                    else if (sensor.SensorType == SensorType.Clock
                             && BelongsToDedicatedGpu(preferredGpu, hw)
                             && frame.GpuMemClock == null
                             && IsGpuMemoryClock(sensorName))
                    {
                        frame.GpuMemClock = sensor.Value.Value.ToString("0", CultureInfo.InvariantCulture) + " MHz";
                    }
                }
                return;
            }

            // Motherboard nodes reach this only after the RAM temperature pass above. The helper
            // updates the four timing values by reference across all motherboard nodes.
            if (hw.Type == HardwareType.Motherboard)
            {
                RamTimingsTelemetryHelper.Accumulate(hw, ref cl, ref rcdrd, ref rp, ref ras);
            }
        });

        CpuTempSourceMode mode;
        string cpuPick;
        // CPU temperature is resolved after the walk, from the whole snapshot, using the source
        // mode and sensor choice read from app settings. When resolution fails CpuTemp stays null,
        // and ApplyLiveFrame then clears the displayed value.
        CpuTemperatureResolver.ReadModeFromApp(out mode, out cpuPick);
        List<CpuTempSample> tailRows = CpuTemperatureResolver.CollectFromSnapshot(hardware);
        if (CpuTemperatureResolver.TryResolve(tailRows, mode, cpuPick, out CpuTempResolveResult cpuAtail))
        {
            frame.CpuTemp = cpuAtail.Celsius.ToString("0.0", CultureInfo.InvariantCulture) + " °C";
            frame.CpuTempHint = cpuAtail.SensorName ?? "";
        }

        // When the Windows counter is available, it replaces a zero sensor load or one that
        // differs by 6 points or more; otherwise the two are blended 35/65. Example: sensor 40 and
        // Windows 43 gives 40 × 0.35 + 43 × 0.65 = 41.95, while sensor 20 and Windows 50 gives 50.
        if (windowsCpu != null)
        {
            if (cpuLoad <= 0 || Math.Abs(windowsCpu.Value - cpuLoad) >= 6)
                cpuLoad = windowsCpu.Value;
            else
                cpuLoad = cpuLoad * 0.35f + windowsCpu.Value * 0.65f;
        }

        frame.CpuLoad = ClampPercent(cpuLoad);
        frame.GpuCoreLoad = ClampPercent(gpuCore);
        frame.GpuMemoryLoad = ClampPercent(gpuMem);
        frame.RamVoltage = DramVoltageResolver.TryPick(hardware);

        // Timings are shown only when CL is at least 8, and in the full four-number form only when
        // the other three are positive. Example: 16, 18, 18, 38 gives "CL 16  16-18-18-38", while
        // CL 16 with tRAS 0 gives just "CL 16".
        if (cl >= 8)
        {
            frame.RamTimings = $"CL {cl.ToString("0", CultureInfo.InvariantCulture)}";
            if (rcdrd > 0 && rp > 0 && ras > 0)
                frame.RamTimings += $"  {cl.ToString("0", CultureInfo.InvariantCulture)}-{rcdrd.ToString("0", CultureInfo.InvariantCulture)}-{rp.ToString("0", CultureInfo.InvariantCulture)}-{ras.ToString("0", CultureInfo.InvariantCulture)}";
        }

        return frame;
    }

    /// <summary>
    /// Applies a frame on the UI thread in stages. The pause and visibility check is repeated
    /// before each later stage and reads current state each time. A change that takes effect
    /// partway therefore skips the remaining pulses, tree update and sparklines.
    /// </summary>
    private void ApplyLiveFrame(AboutLiveFrame frame)
    {
        if (_aboutLivePaused || !IsAboutActivelyShown())
            return;

        // Names and clock texts overwrite the previous value only when the frame has one, so a
        // frame without that hardware keeps the old text. Loads are always assigned and fall to 0
        // when no sensor matched.
        if (!string.IsNullOrWhiteSpace(frame.CpuName))
            CpuName = frame.CpuName;
        CpuLoad = frame.CpuLoad;
        if (frame.CpuClock != null)
            CpuClock = frame.CpuClock;

        ApplyLiveRamMhz(frame.RamLiveMhz);
        ApplyRamTimingsText(frame.RamTimings);
        ApplyRamVoltageValue(frame.RamVoltage);

        UpdateRamSlotTemperatures(frame.RamTemps);

        // CPU temperature and its hint are assigned unconditionally, so a failed resolution clears
        // them rather than keeping an old reading.
        CpuTemp = frame.CpuTemp;
        CpuTempSourceHint = frame.CpuTempHint;

        if (!string.IsNullOrWhiteSpace(frame.GpuName))
            GpuName = frame.GpuName;
        GpuCoreLoad = frame.GpuCoreLoad;
        GpuMemoryLoad = frame.GpuMemoryLoad;
        if (frame.GpuTemp != null)
            GpuTemp = frame.GpuTemp;
        if (frame.GpuCoreClock != null)
            GpuCoreClock = frame.GpuCoreClock;
        if (frame.GpuMemClock != null)
            GpuMemClock = frame.GpuMemClock;

        if (_aboutLivePaused || !IsAboutActivelyShown())
            return;

        // Runs after the new texts are assigned, so each pulse sees the current value.
        PulseIfChanged(CpuClockLiveText, CpuClock);
        PulseIfChanged(GpuClockLiveText, GpuCoreClock);
        PulseIfChanged(RamClockLiveText, RamCurrentMhz);

        ApplyLiveRamUsage(frame.RamUsed, frame.RamAvail, frame.RamLoad);

        try
        {
            // Uptime comes from the system tick count formatted as days.hours:minutes:seconds; for
            // example, 93784000 ms shows "1.02:03:04".
            SystemUptimeText = TimeSpan.FromMilliseconds(Environment.TickCount64).ToString(@"d\.hh\:mm\:ss");
        }
        catch
        {
            // ignore
        }

        if (_aboutLivePaused || !IsAboutActivelyShown())
            return;

        // An empty snapshot leaves the existing sensor tree as it is.
        if (frame.Snapshot.Count == 0)
            return;

        // The whole tree is rebuilt only when the set of hardware ids changes. Otherwise only
        // the sensor values are refreshed in place.
        if (SensorTreeRoots.Count == 0 || SensorRootsChanged(frame.Snapshot))
            RebuildSensorTree(frame.Snapshot);
        else
        {
            // NVML extras are refreshed only on this in-place path.
            RefreshSensorTreeValues(frame.Sensors);
            RefreshNvmlExtras();
        }

        if (_aboutLivePaused || !IsAboutActivelyShown())
            return;

        // The sparklines take the bound properties just set, not raw frame values, so RAM usage
        // comes from whatever ApplyLiveRamUsage stored.
        UpdateUsageSparklines(CpuLoad, GpuCoreLoad, GpuMemoryLoad, RamUsagePercent);
        UpdateTempSparklines(CpuTemp, GpuTemp);
    }

    /// <summary>
    /// Ranks a CPU load sensor name: exactly "CPU Total" scores 100, any other name with "total"
    /// 90, "package" 70, anything else 10, and a blank name int.MinValue. BuildLiveFrame keeps the
    /// highest-ranked sensor.
    /// </summary>
    private static int GetCpuLoadPriority(string sensorName)
    {
        if (string.IsNullOrWhiteSpace(sensorName))
            return int.MinValue;
        if (sensorName.Equals("CPU Total", StringComparison.OrdinalIgnoreCase))
            return 100;
        if (sensorName.IndexOf("total", StringComparison.OrdinalIgnoreCase) >= 0)
            return 90;
        if (sensorName.IndexOf("package", StringComparison.OrdinalIgnoreCase) >= 0)
            return 70;
        return 10;
    }

    /// <summary>
    /// Ranks a CPU clock sensor name, with checks run in order. A name with "average" but not
    /// "effective" scores 100, "average effective" 85, "bus speed" 70, "core #1" 40, other "core"
    /// names 30 and anything else 10. Because matching is by substring, "Core #10" also scores 40,
    /// and a bus clock outranks per-core clocks when no average sensor exists.
    /// </summary>
    private static int GetCpuClockPriority(string sensorName)
    {
        if (string.IsNullOrWhiteSpace(sensorName))
            return int.MinValue;
        if (sensorName.IndexOf("average", StringComparison.OrdinalIgnoreCase) >= 0
            && sensorName.IndexOf("effective", StringComparison.OrdinalIgnoreCase) < 0)
            return 100;
        if (sensorName.IndexOf("average effective", StringComparison.OrdinalIgnoreCase) >= 0)
            return 85;
        if (sensorName.IndexOf("bus speed", StringComparison.OrdinalIgnoreCase) >= 0)
            return 70;
        if (sensorName.IndexOf("core #1", StringComparison.OrdinalIgnoreCase) >= 0)
            return 40;
        if (sensorName.IndexOf("core", StringComparison.OrdinalIgnoreCase) >= 0)
            return 30;
        return 10;
    }

    /// <summary>
    /// Returns the current clock of the first Win32_Processor instance that reports a positive
    /// value, or "N/A" when none does or the query fails.
    /// </summary>
    private static string GetFallbackCpuClock()
    {
        try
        {
            using ManagementObjectSearcher searcher = new("SELECT CurrentClockSpeed FROM Win32_Processor");
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                uint speed = 0;
                try { speed = Convert.ToUInt32(obj["CurrentClockSpeed"], CultureInfo.InvariantCulture); } catch { }
                if (speed > 0)
                    return speed.ToString("0", CultureInfo.InvariantCulture) + " MHz";
            }
        }
        catch
        {
        }
        return "N/A";
    }

    /// <summary>
    /// Averages LoadPercentage over every processor instance whose value parses, so two instances
    /// at 30 and 50 give 40. Returns null when none parse or the query fails.
    /// </summary>
    private static float? GetFallbackCpuLoad()
    {
        try
        {
            using ManagementObjectSearcher searcher = new("SELECT LoadPercentage FROM Win32_Processor");
            float total = 0;
            int count = 0;
            foreach (ManagementBaseObject obj in searcher.Get())
            {
                if (obj["LoadPercentage"] != null
                    && float.TryParse(Convert.ToString(obj["LoadPercentage"], CultureInfo.InvariantCulture),
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out float load))
                {
                    total += load;
                    count++;
                }
            }

            if (count > 0)
                return total / count;
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Counters are created lazily and cached in fields. The first NextValue after creation only
    /// primes the counter, since a rate counter's first sample reads 0. "% Processor Utility" is
    /// tried first and "% Processor Time" second; NaN, infinite or negative values fall through,
    /// and results are capped at 100. A counter that fails to be created stays null and is retried
    /// on the next call.
    /// </summary>
    private float? GetWindowsCpuLoad()
    {
        try
        {
            if (_cpuUtilityCounter == null)
            {
                _cpuUtilityCounter = new PerformanceCounter("Processor Information", "% Processor Utility", "_Total", true);
                _cpuUtilityCounter.NextValue();
            }
            float value = _cpuUtilityCounter.NextValue();
            if (!float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f)
                return Math.Min(100f, value);
        }
        catch
        {
        }

        try
        {
            if (_cpuTimeCounter == null)
            {
                _cpuTimeCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
                _cpuTimeCounter.NextValue();
            }
            float value = _cpuTimeCounter.NextValue();
            if (!float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f)
                return Math.Min(100f, value);
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Takes the highest utilisation across all "GPU Engine" instances of the 3D engine type. Each
    /// counter is created, sampled twice back to back and disposed, and a failing instance is
    /// skipped. A maximum of 0 returns null, so an idle GPU reads the same as an unavailable
    /// counter.
    /// </summary>
    private float? GetWindowsGpuCoreLoad()
    {
        try
        {
            PerformanceCounterCategory category = new("GPU Engine");
            float max = 0f;

            foreach (string instance in category.GetInstanceNames())
            {
                if (instance.IndexOf("engtype_3D", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;

                try
                {
                    using PerformanceCounter counter = new("GPU Engine", "Utilization Percentage", instance, true);
                    counter.NextValue();
                    float value = counter.NextValue();
                    if (!float.IsNaN(value) && value > max)
                        max = value;
                }
                catch
                {
                }
            }

            if (max > 0f)
                return Math.Min(100f, max);
        }
        catch
        {
        }

        return null;
    }

    /// <summary>
    /// Adds at most one reading per DIMM number. Readings come from temperature sensors on
    /// motherboard, Super I/O, memory and embedded-controller nodes that IsExplicitDimmTemperature
    /// accepts. A number already present is never overwritten, so earlier readings take precedence.
    /// </summary>
    private static void CollectRamTemperatureSensor(
        LhmHardwareSnap hw,
        List<DimmTempReading> ramTemps)
    {
        if (hw.Type is not (HardwareType.Motherboard or HardwareType.SuperIO or HardwareType.Memory
            or HardwareType.EmbeddedController))
            return;

        foreach (LhmSensorSnap sensor in hw.Sensors)
        {
            if (sensor.SensorType != SensorType.Temperature || !sensor.Value.HasValue)
                continue;

            if (!IsExplicitDimmTemperature(sensor.Name, sensor.Value.Value, hw.Name))
                continue;
            if (!TryExtractDimmNumber(sensor.Name, out int dimmNumber)
                && !TryExtractDimmNumber(hw.Name, out dimmNumber))
                continue;

            if (ramTemps.Any(r => r.Number == dimmNumber))
                continue;

            ramTemps.Add(new DimmTempReading
            {
                Number = dimmNumber,
                Celsius = sensor.Value.Value,
                Source = !string.IsNullOrWhiteSpace(sensor.Name) ? sensor.Name : (hw.Name ?? "")
            });
        }
    }

    /// <summary>
    /// Accepts only finite readings from 10 to 125 °C and rejects any sensor or hardware name
    /// containing an ignored word. Under a generic memory root, the sensor name itself must look
    /// like a DIMM. Example: "DIMM #2" under "Generic Memory" passes, "Temperature" under "Generic
    /// Memory" fails, and "Temperature" under a DIMM-named node passes through the hardware name.
    /// </summary>
    private static bool IsExplicitDimmTemperature(string? sensorName, float value, string? hardwareName)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
            return false;
        if (value is < 10f or > 125f)
            return false;
        if (LooksLikeIgnoredTempName(sensorName) || LooksLikeIgnoredTempName(hardwareName))
            return false;
        if (IsGenericMemoryRoot(hardwareName) && !NameLooksLikeDimm(sensorName))
            return false;
        if (NameLooksLikeDimm(sensorName))
            return true;
        return NameLooksLikeDimm(hardwareName);
    }

    /// <summary>
    /// Matches "Memory" exactly or any name containing "generic memory", ignoring case.
    /// </summary>
    private static bool IsGenericMemoryRoot(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        return name.Equals("Memory", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Generic Memory", StringComparison.OrdinalIgnoreCase)
            || name.IndexOf("generic memory", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Uses a case-insensitive substring test, so a word inside a longer name, such as "max" in
    /// "Maximum", also rejects the sensor.
    /// </summary>
    private static bool LooksLikeIgnoredTempName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        return name.IndexOf("resolution", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("offset", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("hysteresis", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("cpu", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("gpu", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("pch", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("vrm", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("mos", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("max", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("average", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("package", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// True for names containing "dimm" or "tsod", ignoring case, except generic memory roots.
    /// </summary>
    private static bool NameLooksLikeDimm(string? name)
    {
        if (string.IsNullOrWhiteSpace(name) || IsGenericMemoryRoot(name))
            return false;
        return name.IndexOf("dimm", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("tsod", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("sodimm", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool TryExtractSlotNumber(string? text, out int slotNumber)
        => TryExtractDimmNumber(text, out slotNumber);

    /// <summary>
    /// Returns a positive DIMM number. "DIMM #3", with optional spaces around "#", is tried first.
    /// Then up to six non-digits may sit between "dimm" and the digits, so "DIMM Slot 4" gives 4
    /// and "DIMM_A1" gives 1. Zero is rejected. A name such as "TSOD 1" passes the DIMM-word check
    /// but has no "dimm" for the patterns, so it returns false.
    /// </summary>
    private static bool TryExtractDimmNumber(string? text, out int slotNumber)
    {
        slotNumber = 0;
        if (string.IsNullOrWhiteSpace(text) || !NameLooksLikeDimm(text))
            return false;

        Match match = Regex.Match(text, @"dimm\s*#\s*(\d+)", RegexOptions.IgnoreCase);
        if (match.Success && int.TryParse(match.Groups[1].Value, out slotNumber) && slotNumber > 0)
            return true;

        match = Regex.Match(text, @"dimm[^0-9]{0,6}(\d+)", RegexOptions.IgnoreCase);
        return match.Success && int.TryParse(match.Groups[1].Value, out slotNumber) && slotNumber > 0;
    }

    /// <summary>
    /// Matches readings to slots in two passes over a copy sorted by DIMM number, using each
    /// reading once. Uninstalled slots always show "N/A". The first pass gives each installed slot
    /// the lowest-numbered reading that SlotMatchesDimm accepts. Example: with slots #1 and #2
    /// installed and readings 2 and 4, #2 takes 2, then #1 takes 4 and is relabelled #4.
    /// </summary>
    private void UpdateRamSlotTemperatures(IReadOnlyList<DimmTempReading> readings)
    {
        if (RamSlots.Count == 0)
            return;

        List<DimmTempReading> pool = readings.OrderBy(r => r.Number).ToList();

        foreach (RamSlotDisplay slot in RamSlots)
        {
            if (!slot.IsInstalled)
            {
                slot.TemperatureText = "N/A";
                continue;
            }

            int idx = pool.FindIndex(r => SlotMatchesDimm(slot, r.Number));
            if (idx < 0)
            {
                slot.TemperatureText = "N/A";
                continue;
            }

            DimmTempReading match = pool[idx];
            ApplyDimmReading(slot, match);
            pool.RemoveAt(idx);
        }

        if (pool.Count == 0)
            return;

        // SPD/WMI 顺序与 DIMM# 标签不一致时，仍把传感器温度挂到已安装槽位上
        foreach (RamSlotDisplay slot in RamSlots)
        {
            if (!slot.IsInstalled || !string.Equals(slot.TemperatureText, "N/A", StringComparison.Ordinal))
                continue;
            if (pool.Count == 0)
                break;

            ApplyDimmReading(slot, pool[0]);
            pool.RemoveAt(0);
        }
    }

    /// <summary>
    /// Relabels the slot with the reading's DIMM number as well as setting its temperature, so a
    /// slot filled in the second pass takes the sensor's numbering.
    /// </summary>
    private static void ApplyDimmReading(RamSlotDisplay slot, DimmTempReading reading)
    {
        slot.SlotNumber = reading.Number;
        slot.SlotNumberText = $"#{reading.Number.ToString(CultureInfo.InvariantCulture)}";
        slot.TemperatureText = reading.Celsius.ToString("0.0", CultureInfo.InvariantCulture) + " °C";
    }

    /// <summary>
    /// A slot matches when its current number equals the DIMM number, or when a DIMM number parsed
    /// from its name does.
    /// </summary>
    private static bool SlotMatchesDimm(RamSlotDisplay slot, int dimmNumber)
    {
        if (slot.SlotNumber == dimmNumber)
            return true;

        if (TryExtractDimmNumber(slot.SlotName, out int fromName) && fromName == dimmNumber)
            return true;

        if (TryExtractDimmNumber(slot.SlotNumberText, out int fromLabel))
            return fromLabel == dimmNumber;

        return false;
    }

    /// <summary>
    /// Compares the snapshot's hardware ids with the tree's hardware node keys as sorted lists,
    /// ignoring case. Order does not matter but counts do, so a duplicated, added or removed id
    /// reports a change. Null ids compare as empty strings.
    /// </summary>
    private bool SensorRootsChanged(IEnumerable<LhmHardwareSnap> hardware)
    {
        List<string> incoming = new();
        HardwareSnapshot.Walk(hardware, hw => incoming.Add(hw.Id ?? ""));
        incoming.Sort(StringComparer.OrdinalIgnoreCase);

        List<string> current = new();
        CollectHardwareNodeKeys(SensorTreeRoots, current);
        current.Sort(StringComparer.OrdinalIgnoreCase);

        if (incoming.Count != current.Count)
            return true;

        for (int i = 0; i < incoming.Count; i++)
        {
            if (!string.Equals(incoming[i], current[i], StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Walks depth-first through every node, including the children of hardware nodes.
    /// </summary>
    private static void CollectHardwareNodeKeys(IEnumerable<HardwareMonitorNode> nodes, List<string> into)
    {
        foreach (HardwareMonitorNode node in nodes)
        {
            // Only hardware nodes add a key; category and sensor nodes do not. The result is then
            // compared with hw.Id from the snapshot walk (the NodeKey the tree was built with),
            // with the display name as fallback.
            if (!node.IsCategory && !node.IsSensor)
                into.Add(node.NodeKey ?? node.Name ?? "");

            CollectHardwareNodeKeys(node.Children, into);
        }
    }

    /// <summary>
    /// Builds a new tree off to the side, then binds it through BindPrebuiltSensorTree.
    /// </summary>
    private void BindSensorTree(IEnumerable<LhmHardwareSnap> hardware)
    {
        List<HardwareMonitorNode> newRoots = PrepareSensorTree(hardware, out Dictionary<string, HardwareMonitorNode> nodes);
        BindPrebuiltSensorTree(newRoots, nodes);
    }

    /// <summary>
    /// Builds root nodes and a case-insensitive lookup filled by BuildSensorTreeRoots, then expands
    /// every node, all while tree layout is suspended. The finally block resumes layout even when
    /// building throws.
    /// </summary>
    private List<HardwareMonitorNode> PrepareSensorTree(
        IEnumerable<LhmHardwareSnap> hardware,
        out Dictionary<string, HardwareMonitorNode> nodes)
    {
        HardwareMonitorNode.SuspendTreeLayout();
        try
        {
            nodes = new Dictionary<string, HardwareMonitorNode>(StringComparer.OrdinalIgnoreCase);
            List<HardwareMonitorNode> newRoots = BuildSensorTreeRoots(hardware, nodes);
            foreach (HardwareMonitorNode root in newRoots)
                ExpandAllSilent(root);
            return newRoots;
        }
        finally
        {
            HardwareMonitorNode.ResumeTreeLayout();
        }
    }

    /// <summary>
    /// Expands the node and, recursively, every descendant through SetExpandedSilent.
    /// </summary>
    private static void ExpandAllSilent(HardwareMonitorNode node)
    {
        node.SetExpandedSilent(true);
        foreach (HardwareMonitorNode child in node.Children)
            ExpandAllSilent(child);
    }
}
