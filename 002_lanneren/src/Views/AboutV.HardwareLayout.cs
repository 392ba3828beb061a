using CommunityToolkit.WinUI.Media;
using LibreHardwareMonitor.Hardware;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Properties;
using lanneren.Properties.Langs;
using lanneren.Services;
using lanneren.Views.Controls;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using Windows.Graphics;
using Windows.System;

namespace lanneren.Views
{
    public sealed partial class AboutV : UserControl, INotifyPropertyChanged, ITrayRestorable
    {
        /// <summary>One row in a desktop-style table (fixed label + value).</summary>
        /// <remarks>Exposed as an explicit <c>class</c> type: anonymous types are <c>private</c> by default, which
        /// caused CsWinRT source-gen CS0059 (malformed .g.cs) when referencing individual list entries from
        /// <c>HardwareInfoGroup</c> in AboutV.xaml.</remarks>
        public sealed class HardwareInfoRow
        {
            public string Label { get; init; }
            public string Value { get; init; }

            public HardwareInfoRow() : this("", "") { }

            public HardwareInfoRow(string label, string value)
            {
                Label = label;
                Value = value;
            }
        }

        public sealed class HardwareInfoGroup
        {
            public string Heading { get; }
            public string Title { get; init; } = "";
            public string Kind { get; init; } = "";
            public ObservableCollection<HardwareInfoRow> Rows { get; } = new();

            public HardwareInfoGroup() : this("") { }

            public HardwareInfoGroup(string heading)
            {
                Heading = heading;
            }
        }

        private readonly record struct AboutSensorSnapshotRow(
            string Id,
            string Category,
            string Tag,
            string Display,
            string SensorName,
            float Value,
            string ValueText,
            string ContextText);

        private readonly record struct AboutSensorSearchRow(
            string Display,
            string Category,
            string Tag,
            int ControlIndex,
            int SensorIndex,
            string? Id);

        private readonly record struct AboutHardwareSnapshot(
            IReadOnlyList<AboutSensorSnapshotRow> SensorRows,
            IReadOnlyList<HardwareMonitorNode> SensorTree,
            string CpuTempSourceLabel,
            IReadOnlyList<AboutSensorSearchRow> SearchRows,
            long Revision);

#if ABOUT_LHM_COMPUTER_GENERATION // stays out: older generation of the About card readers that nothing calls (LHM Computer walk, SensorDataService, LibreHardwareMonitorUpdateVisitor, AboutEnabledStateCache, the live RAM SPD provider, Core.SystemStats); the built page reads HardwareDataCollector snapshots (About.xaml.cs, AboutV.SensorTree)
        /// <summary>Uptime and process count are computed from system counters only (no LibreHardwareMonitor).</summary>
        private void ComputeSystemStatsQuickValues()
        {
            // Uptime text is the shared uptime in milliseconds and the raw tick count,
            // slash-separated; the int casts wrap once uptime passes about 24.8 days.
            SystemUptimeText =
                $"{(int)_sharedSystemUptime.TotalMilliseconds}/{Environment.TickCount}";
            // Any failure while counting processes shows "Unknown" instead of letting the
            // exception reach the UI thread.
            try {
                var sw = Stopwatch.StartNew();
                // Forces the lazy helper to be created before timing starts, so its one-time setup
                // stays out of the measured microseconds on later calls.
                if (!_processCountHelper.IsValueCreated)
                    _ = _processCountHelper.Value;
                // Shows the fresh count, the shared count and the elapsed microseconds, e.g.
                // "212/210/35μs".
                SystemProcessCountText =
                    $"{Core.SystemStats.GetProcessCount()}/{_sharedProcessCount}/{(int)sw.Elapsed.TotalMicroseconds}μs";
            } catch {
                SystemProcessCountText = "Unknown";
            }
        }

        /// <summary>How <c>CPU_Temperature</c> is computed on this machine (SMU hints + optional Settings override).</summary>
        public string CpuTempSourceLabel => _cpuTempLabel ?? CpuTempDiagnosticsHelper.GetDefaultSensorsLogSource();

        /// <summary>
        /// Tab refresh interval snapshot: this time we copy LibreHardwareMonitor readings onto the card and temp history
        /// (with telemetry refresh args). Otherwise any telemetry update only nudges <see cref="RamSubtitle"/> for the title color.
        /// </summary>
        private bool _isUserSnapshotInterval;

        /// <summary>GPU lists LibreHardwareMonitor sensors as children of the motherboard, not directly under the PC.</summary>
        private static bool SensorBranchBelongsToGpuHardware(IHardware hw)
        {
            // A null branch is never treated as GPU hardware.
            if (hw == null) return false;
            var hn = (hw.Name ?? "").Trim();
            var hi = (hw.Identifier?.ToString() ?? "").Trim();
            // PC Health branches are excluded first, by name or identifier, so the broad name
            // matches below cannot claim them.
            if (hn.IndexOf("PC Health", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (hi.IndexOf("/pc_health", StringComparison.OrdinalIgnoreCase) >= 0) return false;

            // The typed check on HardwareType comes first because it does not depend on how the
            // vendor names the device.
            var id = hw.HardwareType;
            if (id == HardwareType.GpuNvidia || id == HardwareType.GpuAmd || id == HardwareType.GpuIntel)
                return true;

            // Catches any other HardwareType member whose name starts with "Gpu".
            var idStr = id.ToString();
            if (idStr.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase)) return true;

            // Plain substring matches: short tokens such as "Arc", "Xe", "RTX" and "AMD" also hit
            // unrelated names, so any branch whose name contains them is counted as GPU.
            bool gpuName =
                hn.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0
                || hn.IndexOf("GeForce", StringComparison.OrdinalIgnoreCase) >= 0
                || hn.IndexOf("RTX", StringComparison.OrdinalIgnoreCase) >= 0
                || hn.IndexOf("GTX", StringComparison.OrdinalIgnoreCase) >= 0
                || hn.IndexOf("Quadro", StringComparison.OrdinalIgnoreCase) >= 0
                || hn.IndexOf("Tesla", StringComparison.OrdinalIgnoreCase) >= 0
                || hn.IndexOf("Arc", StringComparison.OrdinalIgnoreCase) >= 0
                || hn.IndexOf("Xe", StringComparison.OrdinalIgnoreCase) >= 0
                || hn.IndexOf("Iris", StringComparison.OrdinalIgnoreCase) >= 0
                || hn.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0
                || hn.IndexOf("AMD", StringComparison.OrdinalIgnoreCase) >= 0;
            // Identifier matches are case-insensitive substrings; the regex accepts "/nvidiagpu/"
            // followed by digits and then a slash or the end of the string.
            bool gpuId =
                hi.IndexOf("nvidiagpu", StringComparison.OrdinalIgnoreCase) >= 0
                || hi.IndexOf("nvidiagpu*", StringComparison.OrdinalIgnoreCase) >= 0
                || hi.IndexOf("amdgpu*", StringComparison.OrdinalIgnoreCase) >= 0
                || System.Text.RegularExpressions.Regex.IsMatch(
                    hi,
                    @"/nvidiagpu/\d+(/|$)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase)
                || hi.IndexOf("gpu-nvidia", StringComparison.OrdinalIgnoreCase) >= 0
                || hi.IndexOf("gpu-amd", StringComparison.OrdinalIgnoreCase) >= 0
                || hi.IndexOf("gpu-intel", StringComparison.OrdinalIgnoreCase) >= 0;
            // Every name or identifier hit returns true here, before the CPU name checks below are
            // reached.
            if (gpuName || gpuId) return true;

            // These CPU name checks and the Intel check after them only decide cases that already
            // fell through; every path below returns false.
            if (hn.IndexOf("AMD Ryzen", StringComparison.OrdinalIgnoreCase) >= 0
                || hn.IndexOf("AMD Athlon", StringComparison.OrdinalIgnoreCase) >= 0
                || hn.IndexOf("AMD A-Series", StringComparison.OrdinalIgnoreCase) >= 0
                || hn.IndexOf("Ryzen", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            if (hn.IndexOf("Intel", StringComparison.OrdinalIgnoreCase) >= 0
                && (hn.IndexOf("Core", StringComparison.OrdinalIgnoreCase) >= 0
                    || hn.IndexOf("Xeon", StringComparison.OrdinalIgnoreCase) >= 0
                    || hn.IndexOf(" i7", StringComparison.OrdinalIgnoreCase) >= 0
                    || hn.IndexOf(" i5", StringComparison.OrdinalIgnoreCase) >= 0
                    || hn.IndexOf(" i3", StringComparison.OrdinalIgnoreCase) >= 0))
                return false;

            return false;
        }

        private static IEnumerable<double> GetAllGpuHardwareSensorValues(
            IComputer computer,
            SensorType t,
            Func<string, bool> nameMatch)
        {
            // Yields nothing when there is no computer or no hardware list.
            if (computer?.Hardware == null) yield break;
            foreach (var rootHw in computer.Hardware)
            {
                // Only sub-hardware is searched, never the root hardware's own sensors; a null
                // SubHardware counts as empty.
                foreach (var sub in rootHw.SubHardware ?? Array.Empty<IHardware>())
                {
                    if (!SensorBranchBelongsToGpuHardware(sub))
                        continue;

                    foreach (var s in sub.Sensors)
                    {
                        // A sensor must pass all filters in order: type, name predicate,
                        // plausibility for the card, then a successful conversion to double.
                        if (s.SensorType != t) continue;
                        var n = s.Name ?? "";
                        if (!nameMatch(n)) continue;
                        // A missing reading is checked as 0 for plausibility, but the later
                        // conversion still gets the original nullable value.
                        if (!IsPlausibleAsAboutCardGpuSensor(t, n, s.Value ?? 0)) continue;
                        if (TryGetAboutSensorValueAsDouble(s.Value, out var dv)) yield return dv;
                    }
                }
            }
        }

        /// <summary>Reuses the same LHM instance as the rest of Settings (PawnIO / IO mode).</summary>
        private lanneren.Services.LibreHardwareMonitorUpdateVisitor? GetRamHardwareMonitorVisitor()
            => SensorDataService.Instance.GetAboutHardwareMonitorVisitor();

        /// <summary>LHM updates are paused, so the About card reads counters from sensors refreshed by the main telemetry tick.</summary>
        private void CopySnapshotSensorsIntoSystemStatCounters()
        {
            // Card-based settings: PC Health stats are read from aboutPageSensorCache, not from a single MainWindow LHM graph.
        }

        private Services.AboutEnabledStateCache? _aboutCacheLocal;
        private bool _aboutHardwareRefreshRunning;
        private Stopwatch? _aboutHardwareFetchStopwatch;

        private void ComputeGpuUtilizationFromHistories()
        {
            // An empty history leaves the current load unchanged.
            if (GpuCoreUsageHistoryValues.Length > 0)
            {
                // Only the newest sample is used; NaN or infinity is skipped, and finite values
                // are clamped to 0–100 to fit the load bars.
                double lastCone = GpuCoreUsageHistoryValues[^1];
                if (double.IsFinite(lastCone)) GpuCoreLoad = Math.Clamp(lastCone, 0, 100);
            }
            if (GpuMemoryUsageHistoryValues.Length > 0)
            {
                double lastCtwo = GpuMemoryUsageHistoryValues[^1];
                if (double.IsFinite(lastCtwo)) GpuMemoryLoad = Math.Clamp(lastCtwo, 0, 100);
            }
            // Raised for all histories and the summary line even when neither load changed, so
            // bound charts redraw every time.
            OnPropertyChanged(nameof(GpuCoreUsageHistoryValues));
            OnPropertyChanged(nameof(GpuTempHistoryValues));
            OnPropertyChanged(nameof(GpuMemoryUsageHistoryValues));
            OnPropertyChanged(nameof(GpuPowerHistoryValues));
            OnPropertyChanged(nameof(GpuCoreLoad));
            OnPropertyChanged(nameof(GpuMemoryLoad));
            OnPropertyChanged(nameof(GpuSummaryLine));
        }

        // --- RAM: virtual die (LibreHardwareMonitor/PawnIO) -> SPD/SmBus live fallback ---

        private void TryStartLiveRamSpdFallback()
        {
            // Does nothing while data already exists, when RAM reads are unavailable even as local
            // admin, while waiting on an accepted driver, or while a start is already running, so
            // the subscription is never started twice.
            if (_liveRamProvider.HasData
                || _liveRamProvider.UnavailableWithLocalAdmin
                || _liveRamProvider.WaitingForAcceptedDriver
                || _liveRamProvider.IsStarting)
                return;

            // The subscription is started before the section refresh so that the refresh can read
            // the provider's new state.
            _liveRamProvider.StartSubscription();
            RefreshAndSubscribeRamSection();
        }
#endif

        // --- Layout: hardware monitor, spec sheet and live RAM / GPU / CPU cards ---

        private Binding OneWayBinding(string path) =>
            new Binding { Source = this, Path = new PropertyPath(path), Mode = BindingMode.OneWay };

        private static TextBlock LangText(string text) =>
            new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };

        private static Button LangButton(string text) => new Button { Content = text };

        private TextBlock BoundText(string path)
        {
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
            text.SetBinding(TextBlock.TextProperty, OneWayBinding(path));
            return text;
        }

        /// <summary>
        /// Die text also binds its visibility, so it hides together with its data.
        /// </summary>
        private TextBlock BoundRamDieText()
        {
            var text = BoundText(nameof(RamDieText));
            text.SetBinding(UIElement.VisibilityProperty, OneWayBinding(nameof(RamDieVisibility)));
            return text;
        }

        /// <summary>
        /// Each item shows through the given template body; without a template the list would show
        /// the item's type name.
        /// </summary>
        private ItemsControl BoundItems(string path, string itemXaml)
        {
            var items = new ItemsControl();
            items.SetBinding(ItemsControl.ItemsSourceProperty, OneWayBinding(path));
            items.ItemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
                "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" + itemXaml + "</DataTemplate>");
            return items;
        }

        private ProgressBar BoundLoadBar(string path)
        {
            var bar = new ProgressBar();
            bar.SetBinding(RangeBase.ValueProperty, OneWayBinding(path));
            return bar;
        }

        /// <summary>
        /// A null path leaves the chart without values and binds only the sample interval.
        /// </summary>
        private SparklineChartControl BoundSparkline(string? valuesPath)
        {
            var chart = new SparklineChartControl();
            if (valuesPath != null)
                chart.SetBinding(SparklineChartControl.ValuesProperty, OneWayBinding(valuesPath));
            chart.SetBinding(SparklineChartControl.SampleIntervalSecondsProperty, OneWayBinding(nameof(SparkSampleSeconds)));
            return chart;
        }

        /// <summary>
        /// Returns the same element, so it can be used inline as a constructor argument.
        /// </summary>
        private static UIElement WithToolTip(UIElement element, string tip)
        {
            ToolTipService.SetToolTip(element, tip);
            return element;
        }

        /// <summary>
        /// Children are added in argument order, which is the order they are shown.
        /// </summary>
        private static StackPanel Section(params UIElement[] children)
        {
            var panel = new StackPanel { Spacing = 6 };
            foreach (var child in children)
                panel.Children.Add(child);
            return panel;
        }

        /// <summary>
        /// The Specs pane's spec sheet (the groups its search filters), then the RAM, GPU and CPU
        /// cards, as nested stacks. Some bound values appear more than once, and every copy
        /// follows the same property. The sensor list with its search, filters and temperature
        /// source, and the spec search row, are the Sensors and Specs panes' own named controls.
        /// </summary>
        private StackPanel BuildAboutHardwareLayout()
        {
            var specs = Section(
                LangText(lang.Addon_specs),
                BoundItems(nameof(HardwareInfoGroups),
                    "<StackPanel Spacing='2'><TextBlock Text='{Binding Title}' FontWeight='SemiBold'/><ItemsControl ItemsSource='{Binding Rows}'><ItemsControl.ItemTemplate><DataTemplate>"
                    + "<StackPanel Orientation='Horizontal' Spacing='8'><TextBlock Text='{Binding Label}' Opacity='0.7'/><TextBlock Text='{Binding Value}' TextWrapping='Wrap'/></StackPanel>"
                    + "</DataTemplate></ItemsControl.ItemTemplate></ItemsControl></StackPanel>"),
                LangText(lang.SpecHeader),
                LangText(lang.About),
                LangText(lang.GetInfoFromSystem));

            var ram = Section(
                BoundText(nameof(RamSubtitle)),
                BoundRamDieText(),
                BoundSparkline(nameof(RamUsageHistoryValues)),
                BoundText(nameof(RamPrimaryTimings)),
                BoundText(nameof(RamCurrentMhz)),
                LangText(lang.AboutCardDetailsHeader),
                LangText(lang.RamClockLabel),
                BoundText(nameof(RamCurrentMhz)),
                BoundText(nameof(RamPrimaryTimings)),
                BoundRamDieText(),
                LangText(lang.RamUsageLabel),
                BoundLoadBar(nameof(RamUsagePercent)),
                BoundText(nameof(RamUsageText)),
                BoundItems(nameof(RamSlots),
                    "<StackPanel Orientation='Horizontal' Spacing='8' ToolTipService.ToolTip='{Binding TooltipText}'><TextBlock Text='{Binding SlotNumberText}'/>"
                    + "<TextBlock Text='{Binding DisplayGb}'/><TextBlock Text='{Binding DisplayMhz}'/><TextBlock Text='{Binding TemperatureText}'/></StackPanel>"),
                LangText(lang.DeclaredMemoryLabel),
                BoundText(nameof(DeclaredMemoryText)),
                LangText(lang.DeclaredMemoryTooltip),
                LangText(lang.RamTotalLabel),
                BoundText(nameof(RamTotal)),
                BoundText(nameof(RamCurrentMhz)),
                BoundText(nameof(RamUsageUsedText)),
                BoundText(nameof(RamUsageRestText)));

            var gpu = Section(
                BoundText(nameof(GpuName)),
                BoundSparkline(nameof(GpuCoreUsageHistoryValues)),
                BoundSparkline(nameof(GpuTempHistoryValues)),
                BoundSparkline(nameof(GpuMemoryUsageHistoryValues)),
                BoundText(nameof(GpuCoreClock)),
                LangText(lang.AboutCardDetailsHeader),
                LangText(lang.TempLabel),
                BoundText(nameof(GpuTemp)),
                BoundSparkline(nameof(GpuTempHistoryValues)),
                LangText(lang.GpuCoreUsageLabel),
                BoundLoadBar(nameof(GpuCoreLoad)),
                LangText(lang.GpuMemoryUsageLabel),
                BoundLoadBar(nameof(GpuMemoryLoad)),
                BoundSparkline(nameof(GpuMemoryUsageHistoryValues)),
                LangText(lang.GpuCoreClockLabel),
                BoundText(nameof(GpuCoreClock)),
                LangText(lang.GpuMemoryClockLabel),
                BoundText(nameof(GpuMemClock)),
                BoundText(nameof(GpuMemClock)),
                BoundText(nameof(GpuTemp)));

            var cpu = Section(
                BoundText(nameof(CpuName)),
                BoundSparkline(nameof(CpuUsageHistoryValues)),
                BoundSparkline(nameof(CpuTempHistoryValues)),
                LangText(lang.AboutCardDetailsHeader),
                LangText(lang.TempLabel),
                BoundText(nameof(CpuTemp)),
                BoundText(nameof(CpuTempSourceHint)),
                BoundSparkline(nameof(CpuTempHistoryValues)),
                LangText(lang.CpuUsageLabel),
                BoundLoadBar(nameof(CpuLoad)),
                LangText(lang.SystemProcessesLabel),
                BoundText(nameof(SystemProcessCountText)));

            return Section(specs, ram, gpu, cpu);
        }
    }
}
