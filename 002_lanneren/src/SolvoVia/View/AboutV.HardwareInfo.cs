/*
 * The code fills a CPU, RAM and GPU summary, runs live sensor refresh ticks, and defines the node
 * type for a sensor tree. RestoreHardwareInfoLinesAsync reuses cached lines when there are any.
 * Otherwise it cancels the earlier token source and starts WriteHardwareInfo, which reads
 * pipe-separated strings from App, pads missing ones and hands the split arrays to the dispatcher.
 * InitMonitorAsync runs one tick: it checks visibility, stops overlapping ticks with an
 * interlocked flag, builds a snapshot off the UI thread and posts UpdateUI back. Node changes that
 * affect layout raise one static event shared by every node.
 */
using Hardware.Info;
using LibreHardwareMonitor.Hardware;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace lanneren.SolvoVia.View
{
    public partial class AboutV : UserControl, INotifyPropertyChanged, IDisposable, Core.ITabUiCancellable, Core.ITrayRestorable
    {
        private enum SensorPanelHeightMode
        {
            Scroll,
            FitContent,
            Custom
        }

        #region Hardware.Info

        async Task RestoreHardwareInfoLinesAsync()
        {
            // A null list and an empty list both count as no cache, so in either case a fresh scan
            // runs.
            if (cachedHardwareInfoLines != null && cachedHardwareInfoLines.Count > 0)
            {
                RestoreCachedHardwareInfoLines();
                return;
            }
            // The previous source is cancelled before it is disposed, so a scan still holding its
            // token gets the signal. Each call then gets a new source.
            _hardwareInfoCts?.Cancel();
            _hardwareInfoCts?.Dispose();
            _hardwareInfoCts = new CancellationTokenSource();
            CancellationToken token = _hardwareInfoCts.Token;
            // The task from WriteHardwareInfo is discarded. This await ends once that method
            // reaches its first pending await, not when the rows are written. If the token is
            // already cancelled, Task.Run's task is cancelled and the await throws.
            await Task.Run(() => { _ = WriteHardwareInfo(token); }, token);
        }

        async Task WriteHardwareInfo(CancellationToken token = default)
        {
            // Get the CPU info from the App.
            var app = (App)Application.Current;
            string cpuinfo = app.CPUInfo;
            string raminfo = app.RAMInfo;
            string gpuinfo = app.GPUInfo;

            // If not yet available, fall back to HardwareInfo for a one-time scan.
            if (string.IsNullOrWhiteSpace(cpuinfo) || string.IsNullOrWhiteSpace(raminfo) || string.IsNullOrWhiteSpace(gpuinfo))
            {
                // HardwareInfo.RefreshAll runs on a thread-pool thread, so the blocking scan does
                // not hold up the caller.
                await Task.Run(() => HardwareInfo.RefreshAll()).ConfigureAwait(true);

                // After the fallback refresh, re-read from App.
                cpuinfo = string.IsNullOrWhiteSpace(app.CPUInfo) ? cpuinfo : app.CPUInfo;
                raminfo = string.IsNullOrWhiteSpace(app.RAMInfo) ? raminfo : app.RAMInfo;
                gpuinfo = string.IsNullOrWhiteSpace(app.GPUInfo) ? gpuinfo : app.GPUInfo;
            }

            // The placeholders fix the field counts when data is missing: splitting gives six CPU,
            // eight RAM and three GPU entries.
            if (string.IsNullOrWhiteSpace(cpuinfo)) cpuinfo = "NULL|NULL|NULL|NULL|NULL|NULL";
            if (string.IsNullOrWhiteSpace(raminfo)) raminfo = "NULL|NULL|NULL|NULL|NULL|NULL|NULL|NULL";
            if (string.IsNullOrWhiteSpace(gpuinfo)) gpuinfo = "NULL|NULL|NULL";

            // Real strings can split into any count, for example "A|B" gives two entries, so the
            // row writer gets whatever App supplied.
            var cArr = cpuinfo.Split('|');
            var rArr = raminfo.Split('|');
            var gArr = gpuinfo.Split('|');

            // The rows are written on the control's own dispatcher, because the split ran off the
            // UI thread.
            await Dispatcher.InvokeAsync(() =>
            {
                WriteHardwareInfoRows(cArr, rArr, gArr);
            });
        }
        #endregion

        /// <summary>
        /// When waitForUi is true, IsVisible is read directly, and WPF only allows that on the
        /// control's thread.
        /// </summary>
        async Task InitMonitorAsync(bool waitForUi = false)
        {
            if (_disposed)
                return;

            if (!waitForUi)
            {
                bool visible = false;
                // The visibility read is marshalled to the application dispatcher. Any exception
                // from that call ends the tick without a refresh.
                try
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        visible = IsVisible;
                    });
                }
                catch
                {
                    return;
                }

                if (!visible)
                    return;
            }
            else if (!IsVisible)
            {
                return;
            }

            // Exchange returns the old value. A 1 means another tick owns the flag, so this call
            // returns before the try, and its finally never clears the owner's flag.
            if (Interlocked.Exchange(ref _isMonitorTickRunning, 1) == 1)
                return;

            try
            {
                Core.HardwareDataCollector.Instance.NotifyRequest();

                // ConfigureAwait(false) lets the continuation run on the pool, which is why
                // UpdateUI is posted through the dispatcher.
                MonitorSnapshot data = await Task.Run(BuildMonitorSnapshot).ConfigureAwait(false);
                if (_disposed || data == null)
                    return;

                // Awaiting keeps the flag set until UpdateUI has run. BeginInvoke only queues the
                // update, so the flag can clear before the UI applies the data.
                if (waitForUi)
                    await Application.Current.Dispatcher.InvokeAsync(() => UpdateUI(data));
                else
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => UpdateUI(data)));
            }
            finally
            {
                // The flag is cleared even if the snapshot build throws, so later ticks are not
                // blocked.
                Interlocked.Exchange(ref _isMonitorTickRunning, 0);
            }
        }
    }

    public class HardwareMonitorNode : INotifyPropertyChanged
    {
        /// <summary>
        /// The event is static, so subscribers hear a layout change from any node without learning
        /// which node raised it.
        /// </summary>
        public static event Action TreeLayoutChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        private readonly ObservableCollection<HardwareMonitorNode> _children;

        private bool _isExpanded;

        private bool _isVisibleInTree;

        private string _statsText;

        private string _valueText;

        public ObservableCollection<HardwareMonitorNode> Children => _children;

        public string Name { get; set; } = string.Empty;

        public string IconKey { get; set; }

        public bool HasIcon => !string.IsNullOrEmpty(IconKey);

        public bool IsSensorNode { get; set; }

        public ISensor Sensor { get; set; }

        public string HardwareIdentifier { get; set; }

        public bool IsHardwareNode { get; set; }

        public string SensorIdentifier { get; set; }

        public bool HasChildren => Children.Count > 0;

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Setting the current value returns early, so no property or layout events fire.
                if (_isExpanded == value)
                    return;
                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
                NotifyTreeLayoutChanged();
            }
        }

        public bool IsVisibleInTree
        {
            get => _isVisibleInTree;
            set
            {
                if (_isVisibleInTree == value)
                    return;
                _isVisibleInTree = value;
                OnPropertyChanged(nameof(IsVisibleInTree));
                NotifyTreeLayoutChanged();
            }
        }

        public string StatsText
        {
            get => _statsText;
            set
            {
                if (_statsText == value)
                    return;
                // The getter returns null until the first set. After that, null is stored as
                // empty; setting null while the field is empty still raises PropertyChanged,
                // because the guard compares the raw value.
                _statsText = value ?? string.Empty;
                OnPropertyChanged(nameof(StatsText));
            }
        }

        public string ValueText
        {
            get => _valueText;
            set
            {
                if (_valueText == value)
                    return;
                _valueText = value ?? string.Empty;
                OnPropertyChanged(nameof(ValueText));
            }
        }

        public HardwareMonitorNode()
        {
            _children = new ObservableCollection<HardwareMonitorNode>();
        }

        public static void NotifyTreeLayoutChanged()
        {
            TreeLayoutChanged?.Invoke();
        }

        private void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
