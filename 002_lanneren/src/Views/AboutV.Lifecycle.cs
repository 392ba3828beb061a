/*
 * Runs the lifecycle of the About hardware page. The constructor and the Loaded and Unloaded
 * handlers attach and detach the visibility, tray-idle and tree-layout events. Those events either
 * start the live monitor loop through OnAboutBecameVisible or stop it through PauseLiveForLeave. A
 * shared leave epoch counter lets a deferred hide be cancelled if the page is shown again before
 * the hide finishes. The sensor tree in SensorTreeRoots is filtered by search text and hardware
 * type, then flattened into FlatSensorRows for display. The remaining handlers save the CPU
 * temperature source and refresh interval settings to the App, filter the hardware info groups,
 * and export the visible sensors to CSV.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Windows.Graphics;
using WinRT.Interop;

namespace lanneren.Views
{
    public sealed partial class AboutV : UserControl, INotifyPropertyChanged, ITrayRestorable
    {
        public ObservableCollection<RamSlotDisplay> RamSlots { get; } = new();
        public ObservableCollection<HardwareMonitorNode> SensorTreeRoots { get; } = new();
        /// <summary>
        /// Depth-first list of the tree nodes that are currently visible, built by
        /// AppendVisibleFlat. It is cleared and refilled on every layout change, but it holds the
        /// same node objects as SensorTreeRoots, so no row objects are recreated.
        /// </summary>
        public ObservableCollection<HardwareMonitorNode> FlatSensorRows { get; } = new();
        /// <summary>
        /// Filtered view shown in the UI. ApplyHardwareInfoFilter refills it from
        /// _hardwareInfoAllGroups, which always keeps the full set.
        /// </summary>
        public ObservableCollection<HardwareInfoGroup> HardwareInfoGroups { get; } = new();

        private string _sensorSearchText = string.Empty;
        private string _deviceFilter = "";
        private string _driverFilter = "";
        private string _hardwareInfoSearchText = string.Empty;
        /// <summary>
        /// Per-metric sample queues. Each one is paired with a snapshot array field of the same
        /// metric further down.
        /// </summary>
        private readonly Queue<double> _cpuUsageHistory = new();
        private readonly Queue<double> _gpuCoreUsageHistory = new();
        private readonly Queue<double> _gpuMemoryUsageHistory = new();
        private readonly Queue<double> _ramUsageHistory = new();
        private readonly Queue<double> _cpuTempHistory = new();
        private readonly Queue<double> _gpuTempHistory = new();
        private readonly List<HardwareInfoGroup> _hardwareInfoAllGroups = new();

        // One entry per Tag (SensorId / hardware section); dictionary holds stable pointer so values update but TreeView node identities survive refreshes.
        private readonly Dictionary<string, HardwareMonitorNode> _sensorNodes = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An empty string means all hardware. Any other value is compared case-insensitively with
        /// a root node's IconKey. SensorHwFilter_Checked maps the radio tag "all" to empty.
        /// </summary>
        private string _sensorHwFilter = "";

        /// <summary>
        /// Placeholder texts that stay on display until a reading replaces them.
        /// </summary>
        private string _cpuCoresThreads = "N/A / N/A";
        private string _systemUptimeText = "N/A";
        private string _systemProcessCountText = "N/A";
        private string _ramUsageUsedText = "-";
        private string _ramUsageRestText = "";
        private string _declaredMemoryText = "N/A";
        private string _ramCurrentMhz = "-";
        private string _ramPrimaryTimings = "";
        private string _ramSubtitle = "";
        private string _ramDieText = "";
        private string _cpuTempSourceHint = string.Empty;
        /// <summary>
        /// Overwritten by InitRefreshIntervalUi with the saved interval in whole seconds.
        /// Math.Round uses banker's rounding, so 4500 ms gives round(4.5) = 4, 1500 ms gives 2, and
        /// 2500 ms also gives 2.
        /// </summary>
        private int _sparkSampleSeconds = 4;

        /// <summary>
        /// Start as empty arrays rather than null, so code that reads them can enumerate them
        /// before the first sample arrives.
        /// </summary>
        private double[] _cpuTempHistoryValues = Array.Empty<double>();
        private double[] _gpuTempHistoryValues = Array.Empty<double>();
        private double[] _cpuUsageHistoryValues = Array.Empty<double>();
        private double[] _gpuCoreUsageHistoryValues = Array.Empty<double>();
        private double[] _gpuMemoryUsageHistoryValues = Array.Empty<double>();
        private double[] _ramUsageHistoryValues = Array.Empty<double>();

        public AboutV()
        {
            this.InitializeComponent();
            this.DataContext = this;
            // Sets the initial label dimming before either search-mode switch has been toggled.
            UpdateSearchModeLabelOpacity();
            SyncPcNewDots();

            this.Loaded += AboutV_Loaded;
            this.RegisterPropertyChangedCallback(UIElement.VisibilityProperty, OnAboutVisibilityChanged);
            // Expand and collapse on any node raise this static event, so the flat list is rebuilt
            // on the UI thread to match the new tree shape. Unloaded detaches it, Loaded attaches it
            // again, so a page that left the tree is not kept alive by it.
            HardwareMonitorNode.TreeLayoutChanged += OnTreeLayoutChanged;
            // Removing before adding keeps exactly one subscription per instance, even if this
            // code runs again.
            TrayIdleService.IdleEntered -= OnTrayIdleEntered;
            TrayIdleService.IdleEntered += OnTrayIdleEntered;
            TrayIdleService.IdleLeft -= OnTrayIdleLeft;
            TrayIdleService.IdleLeft += OnTrayIdleLeft;
            // Unloaded detaches the static tray and tree events. Loaded attaches the tree event
            // again.
            this.Unloaded += AboutV_Unloaded;
        }

        /// <summary>Rebuild visible flat list; preserve scroll so the view does not jump when expanding/collapsing.</summary>
        private void RebuildFlatSensorRows()
        {
            // The ScrollViewer is found lazily inside the TreeView's template. A null result is
            // stored too, so the next rebuild searches again, and every use below is guarded with
            // a null check.
            var scrollViewer = _sensorTreeScrollViewer ?? (_sensorTreeScrollViewer = FindDescendantScrollViewer(SensorTreeItems));
            // VerticalOffset is in logical (DIP) space; ChangeView with disableAnimation:true snaps to the exact same position.
            var savedOffset = scrollViewer?.VerticalOffset ?? 0;

            // Clearing and re-adding resets the list's scroll position, which is why the offset is
            // captured first.
            FlatSensorRows.Clear();
            foreach (var root in SensorTreeRoots)
                AppendVisibleFlat(root, depth: 0);

            // The restore is queued at Low priority so the new rows get laid out before ChangeView
            // runs. A saved offset of 0 needs no restore.
            if (scrollViewer != null && savedOffset > 0)
            {
                DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
                {
                    scrollViewer.ChangeView(scrollViewer.HorizontalOffset, savedOffset, null, true);
                });
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first ScrollViewer it meets, in
        /// child order. A null root, or a tree with no ScrollViewer, returns null.
        /// </summary>
        private static ScrollViewer FindDescendantScrollViewer(Microsoft.UI.Xaml.DependencyObject root)
        {
            if (root == null) return null;
            int n = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer sv) return sv;
                var nested = FindDescendantScrollViewer(child);
                if (nested != null) return nested;
            }
            return null;
        }

        /// <summary>
        /// A node that is hidden skips its whole subtree. A node that is collapsed is added itself,
        /// but its children are not. Depth is written here each time, so indentation follows the
        /// node's current position in the tree.
        /// </summary>
        private void AppendVisibleFlat(HardwareMonitorNode node, int depth)
        {
            if (!node.IsVisibleInTree) return;
            node.Depth = depth;
            FlatSensorRows.Add(node);
            if (!node.IsExpanded) return;
            foreach (var child in node.Children)
                AppendVisibleFlat(child, depth + 1);
        }

        /// <summary>
        /// The value gets one decimal in invariant culture, so the separator is always a dot. For
        /// example, 12.345 becomes "12.3 %".
        /// </summary>
        public string FormatPercent(double value)
            => value.ToString("F1", CultureInfo.InvariantCulture) + " %";

        private void AboutV_Unloaded(object sender, RoutedEventArgs e)
        {
            TrayIdleService.IdleEntered -= OnTrayIdleEntered;
            TrayIdleService.IdleLeft -= OnTrayIdleLeft;
            HardwareMonitorNode.TreeLayoutChanged -= OnTreeLayoutChanged;
        }

        /// <summary>
        /// The rebuild is queued on this control's dispatcher rather than run inline, so it runs on
        /// the UI thread after the code that raised the event has returned.
        /// </summary>
        private void OnTreeLayoutChanged() => DispatcherQueue.TryEnqueue(RebuildFlatSensorRows);

        /// <summary>
        /// Entering shell idle stops polling whether or not the page is shown.
        /// </summary>
        private void OnTrayIdleEntered() => DispatcherQueue.TryEnqueue(PauseLiveForLeave);

        /// <summary>
        /// Leaving idle resumes polling only when the page is the one actually on screen. Otherwise
        /// the loop stays paused until the page becomes visible.
        /// </summary>
        private void OnTrayIdleLeft() => DispatcherQueue.TryEnqueue(() =>
        {
            if (IsAboutActivelyShown()) OnAboutBecameVisible();
        });

        /// <summary>
        /// Removing first and then adding avoids a second subscription: the constructor already
        /// attached this handler, and Unloaded only detaches it.
        /// </summary>
        private void AboutV_Loaded(object sender, RoutedEventArgs e)
        {
            HardwareMonitorNode.TreeLayoutChanged -= OnTreeLayoutChanged;
            HardwareMonitorNode.TreeLayoutChanged += OnTreeLayoutChanged;
            InitCpuTempSourceUi();
            InitRefreshIntervalUi();
            BlurAcrylicRefreshHelper.ScheduleStartupRefresh(this);
            PlayEnter();
            // On the very first load _aboutWrapLoaded is still false, and LoadWrap_Main →
            // LoadLateAsync starts the loop instead. This branch covers a Loaded that happens
            // again after the wrap has already loaded.
            if (_aboutWrapLoaded && Visibility == Visibility.Visible)
                OnAboutBecameVisible();
        }

        private void OnAboutVisibilityChanged(DependencyObject sender, DependencyProperty dp)
        {
            if (Visibility == Visibility.Visible)
            {
                OnAboutBecameVisible();
                return;
            }

            OnAboutHidden();
        }

        /// <summary>
        /// Does nothing until the content wrap has loaded or while the shell is idle.
        /// CancelPendingLeave bumps the epoch, so a FinishDeferredHide that is still queued sees an
        /// old epoch and does not collapse the page.
        /// </summary>
        private void OnAboutBecameVisible()
        {
            if (!_aboutWrapLoaded) return;
            if (Services.TrayIdleService.IsShellIdle()) return;
            CancelPendingLeave();
            _aboutLivePaused = false;
            Opacity = 1;
            IsHitTestVisible = true;
            if (about_pc_root != null)
            {
                about_pc_root.Opacity = 1;
                about_pc_root.IsHitTestVisible = true;
            }
            // An empty flat list with a populated tree means the rows were never built or were
            // cleared, so the filter pass runs again to rebuild them from the nodes that already
            // exist.
            if (FlatSensorRows.Count == 0)
                RematerializeSensorTree();
            StartMonitorLoop();
        }

        /// <summary>
        /// Collapsing the page while it is still the selected nav item does not stop polling.
        /// </summary>
        private void OnAboutHidden()
        {
            // Fallback only: ignore panel toggle while About is still the active nav page.
            if (IsAboutNavSelected()) return;
            PauseLiveForLeave();
        }

        /// <summary>
        /// Sets the paused flag before stopping the loop. Any failure from MarkIdle is swallowed,
        /// so pausing never throws to callers such as the tray and unload handlers.
        /// </summary>
        public void PauseLiveForLeave()
        {
            _aboutLivePaused = true;
            StopMonitorLoop();
            try { lanneren.Core.HardwareDataCollector.Instance.MarkIdle(); } catch { }
        }

        /// <summary>Pause polling and soft-hide chrome so Back can finish on a lighter frame; keeps <see cref="Visibility"/> = Visible.</summary>
        public int BeginDeferredLeave()
        {
            int epoch = System.Threading.Interlocked.Increment(ref _leaveEpoch);
            PauseLiveForLeave();
            SoftHideChrome();
            return epoch;
        }

        /// <summary>
        /// Increments the counter without using the value. Any epoch handed out earlier becomes
        /// stale.
        /// </summary>
        public void CancelPendingLeave() => System.Threading.Interlocked.Increment(ref _leaveEpoch);

        /// <summary>
        /// Volatile read, so a caller on another thread sees the latest increment.
        /// </summary>
        public int CurrentLeaveEpoch => System.Threading.Volatile.Read(ref _leaveEpoch);

        /// <summary>
        /// Cancels any pending deferred hide first, then restarts live updates only if the page is
        /// still visible.
        /// </summary>
        public void ResumeLiveIfStillVisible()
        {
            CancelPendingLeave();
            if (Visibility == Visibility.Visible) OnAboutBecameVisible();
        }

        /// <summary>
        /// Visibility and layout are left as they are. Only opacity and hit-testing change, so the
        /// page can be restored without a layout pass.
        /// </summary>
        public void SoftHideChrome()
        {
            Opacity = 0;
            IsHitTestVisible = false;
            if (about_pc_root != null)
            {
                about_pc_root.Opacity = 0;
                about_pc_root.IsHitTestVisible = false;
            }
        }

        /// <summary>
        /// Example: BeginDeferredLeave returns 5. If the page is shown again, CancelPendingLeave
        /// raises the counter to 6, and FinishDeferredHide(5) returns without doing anything. After
        /// collapsing, opacity and hit-testing are restored so the next show is not invisible.
        /// </summary>
        public void FinishDeferredHide(int epoch)
        {
            if (epoch != _leaveEpoch) return;
            PauseLiveForLeave();
            if (Visibility != Visibility.Collapsed) Visibility = Visibility.Collapsed;
            Opacity = 1;
            IsHitTestVisible = true;
            if (about_pc_root != null)
            {
                about_pc_root.Opacity = 1;
                about_pc_root.IsHitTestVisible = true;
            }
        }

        /// <summary>
        /// Runs once per instance because of _entered. It also returns early while about_pc_root is
        /// not yet available.
        /// </summary>
        private void PlayEnter()
        {
            if (_entered || about_pc_root == null) return;
            _entered = true;

            // Solid content surface — acrylic sits behind nav/titlebar; brush loads async.
            about_pc_root.Opacity = 1;
            about_pc_root.IsHitTestVisible = true;

            if (ContentShift != null)
                ContentShift.Y = 0;
        }

        /// <summary>
        /// Does nothing if no tree has been built yet. Otherwise the filter pass sets visibility on
        /// the existing nodes, and the tree-layout event that follows rebuilds the flat rows.
        /// </summary>
        private void RematerializeSensorTree()
        {
            // Keep existing materialized nodes and just refresh their state — stable node identity is what keeps TreeView fast on re-nav.
            if (SensorTreeRoots.Count == 0) return;
            ApplySensorTreeFilter();
        }

        /// <summary>
        /// Throttled by Environment.TickCount64. Within 800 ms of the last acrylic refresh the call
        /// is skipped, so a drag-resize triggers at most about one refresh per 800 ms.
        /// </summary>
        private void AboutPage_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (_aboutLivePaused || Visibility != Visibility.Visible || e.NewSize.Width <= 0) return;
            var now = Environment.TickCount64;
            if (now - _lastAboutAcrylicMs < 800) return;
            _lastAboutAcrylicMs = now;
            BlurAcrylicRefreshHelper.ScheduleRefresh(this);
        }

        /// <summary>
        /// One-time guard. The task is started without being awaited, so the Loaded handler returns
        /// at once.
        /// </summary>
        private void LoadWrap_Main(object sender, RoutedEventArgs e)
        {
            if (_aboutWrapLoaded) return;
            _aboutWrapLoaded = true;
            _ = LoadLateAsync();
        }

        /// <summary>
        /// ConfigureAwait(true) resumes on the UI thread after the delay, which the monitor loop
        /// and the hardware load need because they touch UI state.
        /// </summary>
        private async Task LoadLateAsync()
        {
            const int DelayInitialCollectionMs = 300;
            await Task.Delay(DelayInitialCollectionMs).ConfigureAwait(true);

            StartMonitorLoop();
            ScheduleBackgroundHardwareLoad();
        }

        /// <summary>
        /// Pauses only when the page is neither the selected nav item nor visible, so an unload
        /// during a template swap keeps polling alive.
        /// </summary>
        private void Timer_Unload(object sender, RoutedEventArgs e)
        {
            if (IsAboutNavSelected() || Visibility == Visibility.Visible) return;
            PauseLiveForLeave();
        }

        public void PauseForTray() => PauseLiveForLeave();

        /// <summary>
        /// Three cases. If nothing has loaded yet, the flag is reset and the lazy load runs again.
        /// If the page is visible, polling resumes directly. If it is hidden, only a snapshot is
        /// applied.
        /// </summary>
        public void PrepareVisibleAfterTray()
        {
            if (!_aboutWrapLoaded || SensorTreeRoots.Count == 0)
            {
                _aboutWrapLoaded = false;
                LoadWrap_Main(this, new RoutedEventArgs());
                return;
            }

            if (Visibility == Visibility.Visible)
            {
                _aboutLivePaused = false;
                Opacity = 1;
                IsHitTestVisible = true;
                if (about_pc_root != null)
                {
                    about_pc_root.Opacity = 1;
                    about_pc_root.IsHitTestVisible = true;
                }
                if (FlatSensorRows.Count == 0)
                    RematerializeSensorTree();
                StartMonitorLoop();
                return;
            }

            ApplySnapshotFromHardware();
        }

        /// <summary>
        /// Runs once. _suppressCpuTempSourceUi stays true while SelectedIndex is set from code, so
        /// the SelectionChanged handlers do not save the value they are just displaying. A blank
        /// saved mode counts as "Auto". A mode that matches no item's Tag falls back to the first
        /// item.
        /// </summary>
        private void InitCpuTempSourceUi()
        {
            if (_cpuTempSourceUiReady || Application.Current is not App app || CpuTempSourceModeCombo == null)
            {
                return;
            }

            var mode = string.IsNullOrWhiteSpace(app.CpuTempSourceMode) ? "Auto" : app.CpuTempSourceMode;
            _suppressCpuTempSourceUi = true;
            try
            {
                for (var i = 0; i < CpuTempSourceModeCombo.Items.Count; i++)
                {
                    if (CpuTempSourceModeCombo.Items[i] is ComboBoxItem cbi && string.Equals(cbi.Tag as string, mode, StringComparison.OrdinalIgnoreCase))
                    {
                        CpuTempSourceModeCombo.SelectedIndex = i;
                        break;
                    }
                }

                if (CpuTempSourceModeCombo.SelectedIndex < 0 && CpuTempSourceModeCombo.Items.Count > 0)
                    CpuTempSourceModeCombo.SelectedIndex = 0;

                var sensorMode = string.Equals(mode, "Sensor", StringComparison.OrdinalIgnoreCase);
                if (CpuTempSourceSensorCombo != null)
                    CpuTempSourceSensorCombo.Visibility = sensorMode ? Visibility.Visible : Visibility.Collapsed;
            }
            finally
            {
                _suppressCpuTempSourceUi = false;
                _cpuTempSourceUiReady = true;
            }
        }

        /// <summary>
        /// Ignores changes made from code or before initialization. A missing item or tag saves
        /// "Auto".
        /// </summary>
        private void CpuTempSourceModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressCpuTempSourceUi || !_cpuTempSourceUiReady) return;

            var tag = (CpuTempSourceModeCombo?.SelectedItem as ComboBoxItem)?.Tag as string ?? "Auto";
            var sensorMode = string.Equals(tag, "Sensor", StringComparison.OrdinalIgnoreCase);
            if (CpuTempSourceSensorCombo != null)
                CpuTempSourceSensorCombo.Visibility = sensorMode ? Visibility.Visible : Visibility.Collapsed;

            if (Application.Current is App app)
            {
                app.CpuTempSourceMode = tag;
                // The in-memory value and the saved setting are written together, so the app and
                // the stored settings do not drift apart.
                app.SettingStringSave("CpuTempSourceMode", tag);
            }
        }

        /// <summary>
        /// The sensor id is taken from Tag, then from the text Content, then falls back to an empty
        /// string.
        /// </summary>
        private void CpuTempSourceSensorCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressCpuTempSourceUi || !_cpuTempSourceUiReady) return;
            if (Application.Current is not App app) return;
            if (CpuTempSourceSensorCombo?.SelectedItem is not ComboBoxItem cbi) return;

            var sensorId = cbi.Tag as string ?? (cbi.Content as string) ?? "";
            app.CpuTempSourceSensor = sensorId;
            app.SettingStringSave("CpuTempSourceSensor", sensorId);
        }

        /// <summary>
        /// Runs once. A saved interval of 0 or less is treated as 4500 ms. If no item's Tag parses
        /// to exactly the saved number of milliseconds, the third item is selected without being
        /// saved.
        /// </summary>
        private void InitRefreshIntervalUi()
        {
            if (_refreshIntervalUiReady || Application.Current is not App app || RefreshIntervalCombo == null)
            {
                return;
            }

            var savedMs = app.HardwareRefreshIntervalMs > 0 ? app.HardwareRefreshIntervalMs : 4500;
            SparkSampleSeconds = Math.Max(1, (int)Math.Round(savedMs / 1000.0));

            _suppressRefreshIntervalUi = true;
            try
            {
                var selected = false;
                for (var i = 0; i < RefreshIntervalCombo.Items.Count; i++)
                {
                    if (RefreshIntervalCombo.Items[i] is not ComboBoxItem cbi) continue;
                    if (cbi.Tag is string tag && int.TryParse(tag, out var ms) && ms == savedMs)
                    {
                        RefreshIntervalCombo.SelectedIndex = i;
                        selected = true;
                        break;
                    }
                }
                if (!selected)
                    RefreshIntervalCombo.SelectedIndex = 2;
            }
            finally
            {
                _suppressRefreshIntervalUi = false;
                _refreshIntervalUiReady = true;
            }
        }

        /// <summary>
        /// Tags that are not numbers or are not positive are ignored. The order of steps matters:
        /// the setting is saved first, the sparkline seconds are recomputed, the page is unpaused,
        /// and the new interval is applied. Then the loop is started if it is stopped, or collected
        /// immediately if it is running, so the new rate shows without waiting a full old interval.
        /// </summary>
        private void RefreshIntervalCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressRefreshIntervalUi || !_refreshIntervalUiReady) return;
            if (Application.Current is not App app) return;
            if (RefreshIntervalCombo?.SelectedItem is not ComboBoxItem cbi) return;
            if (!int.TryParse(cbi.Tag as string, out var ms) || ms <= 0) return;

            app.HardwareRefreshIntervalMs = ms;
            app.SettingStringSave("HardwareRefreshIntervalMs", ms.ToString(CultureInfo.InvariantCulture));
            SparkSampleSeconds = Math.Max(1, (int)Math.Round(ms / 1000.0));
            _aboutLivePaused = false;
            ApplyMonitorInterval();
            if (_monitorTimer == null || !_monitorTimer.IsRunning)
                StartMonitorLoop();
            else
                KickMonitorCollect();
        }

        /// <summary>
        /// A null Text becomes an empty string, which the filters treat as "show everything".
        /// </summary>
        private void SensorSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox tb)
                SensorSearchText = tb.Text ?? "";
        }

        private void HardwareInfoSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is TextBox tb)
                HardwareInfoSearchText = tb.Text ?? "";
        }

        /// <summary>
        /// The property setter is left to handle the re-filtering. Both pages share the single
        /// _searchByCategories flag.
        /// </summary>
        private void SearchByCategories_Toggled(object sender, RoutedEventArgs e)
        {
            if (sender is ToggleSwitch ts)
                SearchByCategories = ts.IsOn;
        }

        /// <summary>
        /// Each switch is compared before being set, so a switch already in the right state does
        /// not raise Toggled again.
        /// </summary>
        private void SyncSearchModeSwitches()
        {
            if (SensorSearchModeSwitch != null && SensorSearchModeSwitch.IsOn != _searchByCategories)
                SensorSearchModeSwitch.IsOn = _searchByCategories;
            if (HardwareInfoSearchModeSwitch != null && HardwareInfoSearchModeSwitch.IsOn != _searchByCategories)
                HardwareInfoSearchModeSwitch.IsOn = _searchByCategories;
            UpdateSearchModeLabelOpacity();
        }

        /// <summary>
        /// The label for the inactive search mode is dimmed to 0.45 opacity, and the active one
        /// stays fully opaque.
        /// </summary>
        private void UpdateSearchModeLabelOpacity()
        {
            var everythingOpacity = _searchByCategories ? 0.45 : 1.0;
            var categoriesOpacity = _searchByCategories ? 1.0 : 0.45;

            if (SensorSearchEverythingLabel != null)
                SensorSearchEverythingLabel.Opacity = everythingOpacity;
            if (SensorSearchCategoriesLabel != null)
                SensorSearchCategoriesLabel.Opacity = categoriesOpacity;
            if (HardwareInfoSearchEverythingLabel != null)
                HardwareInfoSearchEverythingLabel.Opacity = everythingOpacity;
            if (HardwareInfoSearchCategoriesLabel != null)
                HardwareInfoSearchCategoriesLabel.Opacity = categoriesOpacity;
        }

        /// <summary>
        /// The query is trimmed once for the whole pass. A root that fails the hardware filter is
        /// hidden together with all of its descendants, and the search does not look at it.
        /// </summary>
        private void ApplySensorTreeFilter()
        {
            // Visibility + expansion updates across every node: batch so the TreeView does one layout pass instead of one per row.
            HardwareMonitorNode.SuspendTreeLayout();
            try
            {
                var query = SensorSearchText?.Trim();
                foreach (var root in SensorTreeRoots)
                {
                    if (!RootMatchesHwFilter(root))
                    {
                        HideSensorSubtree(root);
                        continue;
                    }
                    ApplySensorTreeFilterRecursive(root, query);
                }
            }
            finally
            {
                HardwareMonitorNode.ResumeTreeLayout();
            }
        }

        /// <summary>
        /// Returns whether this node ends up visible, so each parent can decide on its own
        /// visibility. An empty query shows every node and leaves expansion alone. Example in
        /// everything mode: the query "fan" hides a "Temperatures" category with no match but shows
        /// and expands the parent of a matching "Fan #1" sensor.
        /// </summary>
        private bool ApplySensorTreeFilterRecursive(HardwareMonitorNode node, string query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                node.IsVisibleInTree = true;
                foreach (var child in node.Children)
                    ApplySensorTreeFilterRecursive(child, query);
                return true;
            }

            if (_searchByCategories)
            {
                // Category mode: match category title only; show full subtree (do not require leaf-level matches).
                if (node.IsCategory && MatchesQuery(query, node.Name))
                {
                    ShowSensorSubtree(node);
                    node.IsExpanded = true;
                    return true;
                }

                // In category mode, a node that is not a matching category stays visible only if
                // some descendant matched. A non-category node never matches on its own name.
                var childVisible = false;
                foreach (var child in node.Children)
                {
                    if (ApplySensorTreeFilterRecursive(child, query))
                        childVisible = true;
                }

                node.IsVisibleInTree = childVisible;
                if (childVisible)
                    node.IsExpanded = true;

                return childVisible;
            }

            var anyChildVisible = false;
            foreach (var child in node.Children)
            {
                if (ApplySensorTreeFilterRecursive(child, query))
                    anyChildVisible = true;
            }

            // Name, value text and stats text are all searched. A node that matches only by itself
            // is shown but not expanded. Expansion is forced only when a child needs to be
            // revealed.
            bool thisMatches = MatchesQuery(query, node.Name, node.ValueText, node.StatsText);
            var isVisible = thisMatches || anyChildVisible;
            node.IsVisibleInTree = isVisible;
            if (isVisible && anyChildVisible)
                node.IsExpanded = true;

            return isVisible;
        }

        private static void ShowSensorSubtree(HardwareMonitorNode node)
        {
            node.IsVisibleInTree = true;
            foreach (var ch in node.Children)
                ShowSensorSubtree(ch);
        }

        private static void HideSensorSubtree(HardwareMonitorNode node)
        {
            node.IsVisibleInTree = false;
            foreach (var ch in node.Children)
                HideSensorSubtree(ch);
        }

        /// <summary>
        /// Only root nodes are tested against the hardware filter. Descendants inherit the result
        /// through HideSensorSubtree or the recursive pass.
        /// </summary>
        private bool RootMatchesHwFilter(HardwareMonitorNode root)
        {
            if (string.IsNullOrEmpty(_sensorHwFilter)) return true;   // All
            return string.Equals(root.IconKey, _sensorHwFilter, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Re-checking the selected button does nothing, so the whole tree is not filtered again
        /// for no change.
        /// </summary>
        private void SensorHwFilter_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is not RadioButton rb) return;
            var tag = rb.Tag as string ?? "";
            if (string.Equals(tag, "all", StringComparison.OrdinalIgnoreCase)) tag = "";
            if (_sensorHwFilter == tag) return;
            _sensorHwFilter = tag;
            ApplySensorTreeFilter();
        }

        // Writes the currently-visible sensor readings (filter + search respected) to a user-chosen CSV path, so the reading can be logged or shared.
        private void SensorExportCsv_Click(object sender, RoutedEventArgs e)
        {
            // With no main window the dialog owner handle is zero. The filter string follows the
            // Win32 format: pairs ending in NUL, with a double NUL at the end.
            var window = App.ResolveMainWindow();
            var dialogOwner = window == null ? IntPtr.Zero : WindowNative.GetWindowHandle(window);
            var path = NativeFileDialog.Save(
                dialogOwner,
                Core.LangExtension.Get("pc_export_csv_title", "Export CSV"),
                "CSV (*.csv)\0*.csv\0\0",
                "csv",
                "lanneren-sensors.csv");
            if (string.IsNullOrWhiteSpace(path)) return;

            // Column order in the header must match the order of Append calls in AppendCsvRows.
            var sb = new StringBuilder();
            sb.AppendLine("Hardware,Category,Sensor,Value,Min,Max");
            foreach (var root in SensorTreeRoots)
                AppendCsvRows(sb, root, root.Name ?? string.Empty, string.Empty);
            // UTF-8 is written without a BOM, which some spreadsheet tools need in order to read
            // non-ASCII names correctly. A failed write (e.g. the file open elsewhere) is shown.
            try { File.WriteAllText(path, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)); }
            catch (Exception ex) { UiNotify.Error(Core.LangExtension.Get("pc_export_csv_title", "Export CSV"), ex.Message); }
        }

        /// <summary>
        /// The Hardware column carries the name of the nearest ancestor that is neither a sensor
        /// nor a category, and the Category column carries the nearest category name. Only sensors
        /// visible in the tree are written, but the walk still goes down into every child.
        /// </summary>
        private static void AppendCsvRows(StringBuilder sb, HardwareMonitorNode node, string hardware, string category)
        {
            var currentHw = node.IsSensor || node.IsCategory ? hardware : (node.Name ?? hardware);
            var currentCategory = node.IsCategory ? (node.Name ?? category) : category;
            if (node.IsSensor && node.IsVisibleInTree)
            {
                sb.Append(CsvEscape(hardware)).Append(',')
                    .Append(CsvEscape(category)).Append(',')
                    .Append(CsvEscape(node.Name)).Append(',')
                    .Append(CsvEscape(node.ValueText)).Append(',')
                    .Append(CsvEscape(node.MinText)).Append(',')
                    .Append(CsvEscape(node.MaxText)).AppendLine();
            }
            foreach (var child in node.Children)
                AppendCsvRows(sb, child, currentHw, currentCategory);
        }

        /// <summary>
        /// A value is quoted only if it contains a comma, a quote or a line break, and inner quotes
        /// are doubled. For example, a"b,c becomes "a""b,c". A null value becomes an empty field.
        /// </summary>
        private static string CsvEscape(string value)
        {
            var v = value ?? string.Empty;
            if (v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0) return v;
            return "\"" + v.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Rebuilds the shown groups from the full list each time, so changing the query back
        /// restores every group.
        /// </summary>
        private void ApplyHardwareInfoFilter()
        {
            HardwareInfoGroups.Clear();
            foreach (var g in _hardwareInfoAllGroups)
            {
                if (HardwareInfoGroupMatches(g))
                    HardwareInfoGroups.Add(g);
            }
        }

        /// <summary>
        /// In category mode only the group's title and kind are searched. Otherwise any row whose
        /// label or value matches also keeps the group, so for example a "Memory" group stays when
        /// a row value contains the query "DDR5".
        /// </summary>
        private bool HardwareInfoGroupMatches(HardwareInfoGroup group)
        {
            var query = HardwareInfoSearchText?.Trim();
            if (string.IsNullOrWhiteSpace(query)) return true;

            if (MatchesQuery(query, group.Title, group.Kind)) return true;
            if (_searchByCategories)
                return false; // category mode matches group titles only
            foreach (var row in group.Rows)
            {
                if (MatchesQuery(query, row.Label, row.Value))
                    return true;
            }
            return false;
        }
    }
}
