/*
 * Static one-line helpers for the hardware information view, each wrapping a single field read,
 * comparison, property-change raise, collection or LINQ call, dispatcher call or WPF control
 * operation. They come in groups per bound property: double-valued and point-collection groups
 * read a field and raise a change, and string-valued groups add an ordinal equality test. The
 * view's instance fields, the static SharedSensorTreeRoots collection, the running App's settings
 * and HardwareDataCollector.Instance are the shared state these helpers reach. Order matters for
 * the enumerator helpers (MoveNext before Current) and for InitializeComponent, which must run
 * before named controls are read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using LibreHardwareMonitor.Hardware;
using lanneren.Core;
using lanneren.Core.Dispose;

namespace lanneren.SolvoVia.View
{
    public partial class AboutV : UserControl, INotifyPropertyChanged, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        /// <summary>
        /// Depth-first search of the visual tree that returns the first descendant of type T, or
        /// null when there is none. Each child is tested before its own subtree is searched, and a
        /// subtree is fully searched before the next sibling is tested.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // Guards only the top-level call, because children returned by VisualTreeHelper are
            // passed straight into the recursion.
            if (parent == null) return null;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // Testing the child before recursing gives pre-order results: with children A (a
                // Border holding a ScrollViewer) and B (a ScrollViewer), a search for ScrollViewer
                // returns the one inside A, because A's subtree is searched before B is tested.
                if (child is T typed)
                    return typed;
                // A null result only means this subtree had no match, so the loop moves on to the
                // next sibling rather than returning.
                var inner = FindVisualChild<T>(child);
                if (inner != null)
                    return inner;
            }
            return null;
        }

        /// <summary>
        /// Reads the event's delegate into the caller's hands, so later work uses a stable snapshot
        /// even if another thread changes the subscription meanwhile.
        /// </summary>
        private static PropertyChangedEventHandler GetPropertyChangedHandler(AboutV view) => view.PropertyChanged;
        /// <summary>
        /// Delegate.Combine returns the second delegate unchanged when the first is null, so adding
        /// to an empty event yields just the new handler; combining A then B invokes A before B.
        /// </summary>
        private static Delegate CombineDelegates(Delegate first, Delegate second) => Delegate.Combine(first, second);

        /// <summary>
        /// Returns a reference to the event's backing field, so a write through the result replaces
        /// the event's subscribers directly. The owner must be an AboutV; any other object makes
        /// the cast throw InvalidCastException.
        /// </summary>
        private static ref PropertyChangedEventHandler GetPropertyChangedFieldForAdd(object owner, IntPtr method, object[] arguments)
        {
            return ref ((AboutV)owner).PropertyChanged;
        }

        /// <summary>
        /// Writes value into location only if it still holds comparand, and returns what location
        /// held before the call. If the return equals comparand the swap happened; otherwise
        /// another thread changed the field first and the new delegate must be rebuilt from the
        /// returned value.
        /// </summary>
        private static PropertyChangedEventHandler CompareExchangeHandlerForAdd(ref PropertyChangedEventHandler location, PropertyChangedEventHandler value, PropertyChangedEventHandler comparand) => Interlocked.CompareExchange(ref location, value, comparand);
        private static PropertyChangedEventHandler GetPropertyChangedHandlerForRemove(AboutV view) => view.PropertyChanged;
        /// <summary>
        /// Delegate.Remove takes out the last occurrence of value's invocation list, returns the
        /// source unchanged when value is absent, and returns null when nothing is left.
        /// </summary>
        private static Delegate RemoveDelegate(Delegate source, Delegate value) => Delegate.Remove(source, value);

        /// <summary>
        /// Same field reference as the add path, used for the removal side of the compare-and-swap
        /// sequence; the owner cast carries the same requirement.
        /// </summary>
        private static ref PropertyChangedEventHandler GetPropertyChangedFieldForRemove(object owner, IntPtr method, object[] arguments)
        {
            return ref ((AboutV)owner).PropertyChanged;
        }

        private static PropertyChangedEventHandler CompareExchangeHandlerForRemove(ref PropertyChangedEventHandler location, PropertyChangedEventHandler value, PropertyChangedEventHandler comparand) => Interlocked.CompareExchange(ref location, value, comparand);
        /// <summary>
        /// Snapshot taken before raising, so a handler unsubscribing during the raise cannot change
        /// the delegate being invoked.
        /// </summary>
        private static PropertyChangedEventHandler GetPropertyChangedHandlerForRaise(AboutV view) => view.PropertyChanged;
        /// <summary>
        /// A new args object per raise carries the property name that bindings match against; by
        /// the INotifyPropertyChanged convention a null or empty name signals that all properties
        /// changed.
        /// </summary>
        private static PropertyChangedEventArgs CreatePropertyChangedEventArgs(string propertyName) => new PropertyChangedEventArgs(propertyName);
        /// <summary>
        /// The handler must be non-null, since Invoke on null throws; subscribers run synchronously
        /// on the calling thread in subscription order.
        /// </summary>
        private static void InvokePropertyChanged(PropertyChangedEventHandler handler, object sender, PropertyChangedEventArgs args) => handler.Invoke(sender, args);

        /// <summary>
        /// Both CPU name readers return the same field, one serving the property's getter side and
        /// one the setter's comparison side.
        /// </summary>
        private static string GetCpuNameField(AboutV view) => view._cpuName;
        private static string GetCpuNameFieldForSet(AboutV view) => view._cpuName;
        /// <summary>
        /// Ordinal value comparison, true only when the strings differ: null versus empty counts as
        /// a change, while two equal strings built separately do not.
        /// </summary>
        private static bool IsCpuNameChanged(string left, string right) => left != right;
        private static void RaiseCpuNameChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static string GetCpuTempField(AboutV view) => view._cpuTemp;
        private static string GetCpuTempFieldForSet(AboutV view) => view._cpuTemp;
        private static bool IsCpuTempChanged(string left, string right) => left != right;
        private static void RaiseCpuTempChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static string GetCpuTempSourceHintField(AboutV view) => view._cpuTempSourceHint;
        private static string GetCpuTempSourceHintFieldForSet(AboutV view) => view._cpuTempSourceHint;
        private static bool IsCpuTempSourceHintChanged(string left, string right) => left != right;
        /// <summary>
        /// Supplies an empty hint in place of null, so bound text shows nothing rather than relying
        /// on a null value.
        /// </summary>
        private static string EmptyCpuTempSourceHint() => string.Empty;
        private static void RaiseCpuTempSourceHintChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        /// <summary>
        /// The double-valued groups such as CPU load have only read and raise helpers here, with no
        /// equality test alongside them.
        /// </summary>
        private static double GetCpuLoadField(AboutV view) => view._cpuLoad;
        private static double GetCpuLoadFieldForSet(AboutV view) => view._cpuLoad;
        private static void RaiseCpuLoadChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static string GetCpuClockField(AboutV view) => view._cpuClock;
        private static string GetCpuClockFieldForSet(AboutV view) => view._cpuClock;
        private static bool IsCpuClockChanged(string left, string right) => left != right;
        private static void RaiseCpuClockChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static string GetCpuCoresThreadsField(AboutV view) => view._cpuCoresThreads;
        private static string GetCpuCoresThreadsFieldForSet(AboutV view) => view._cpuCoresThreads;
        private static bool IsCpuCoresThreadsChanged(string left, string right) => left != right;
        private static void RaiseCpuCoresThreadsChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static string GetSystemUptimeTextField(AboutV view) => view._systemUptimeText;
        private static string GetSystemUptimeTextFieldForSet(AboutV view) => view._systemUptimeText;
        private static bool IsSystemUptimeTextChanged(string left, string right) => left != right;
        private static void RaiseSystemUptimeTextChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static string GetSystemProcessCountTextField(AboutV view) => view._systemProcessCountText;
        private static string GetSystemProcessCountTextFieldForSet(AboutV view) => view._systemProcessCountText;
        private static bool IsSystemProcessCountTextChanged(string left, string right) => left != right;
        private static void RaiseSystemProcessCountTextChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static string GetGpuNameField(AboutV view) => view._gpuName;
        private static string GetGpuNameFieldForSet(AboutV view) => view._gpuName;
        private static bool IsGpuNameChanged(string left, string right) => left != right;
        private static void RaiseGpuNameChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static string GetGpuTempField(AboutV view) => view._gpuTemp;
        private static string GetGpuTempFieldForSet(AboutV view) => view._gpuTemp;
        private static bool IsGpuTempChanged(string left, string right) => left != right;
        private static void RaiseGpuTempChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        /// <summary>
        /// GPU load, core load and memory load are three separate doubles, each with its own field
        /// and change name.
        /// </summary>
        private static double GetGpuLoadField(AboutV view) => view._gpuLoad;
        private static double GetGpuLoadFieldForSet(AboutV view) => view._gpuLoad;
        private static void RaiseGpuLoadChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static double GetGpuCoreLoadField(AboutV view) => view._gpuCoreLoad;
        private static double GetGpuCoreLoadFieldForSet(AboutV view) => view._gpuCoreLoad;
        private static void RaiseGpuCoreLoadChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static double GetGpuMemoryLoadField(AboutV view) => view._gpuMemoryLoad;
        private static double GetGpuMemoryLoadFieldForSet(AboutV view) => view._gpuMemoryLoad;
        private static void RaiseGpuMemoryLoadChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static string GetGpuCoreClockField(AboutV view) => view._gpuCoreClock;
        private static string GetGpuCoreClockFieldForSet(AboutV view) => view._gpuCoreClock;
        private static bool IsGpuCoreClockChanged(string left, string right) => left != right;
        private static void RaiseGpuCoreClockChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static string GetGpuMemClockField(AboutV view) => view._gpuMemClock;
        private static string GetGpuMemClockFieldForSet(AboutV view) => view._gpuMemClock;
        private static bool IsGpuMemClockChanged(string left, string right) => left != right;
        private static void RaiseGpuMemClockChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        /// <summary>
        /// RAM usage is kept twice: as display text here and as a numeric percentage in the group
        /// after it.
        /// </summary>
        private static string GetRamUsageTextField(AboutV view) => view._ramUsageText;
        private static string GetRamUsageTextFieldForSet(AboutV view) => view._ramUsageText;
        private static bool IsRamUsageTextChanged(string left, string right) => left != right;
        private static void RaiseRamUsageTextChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static double GetRamUsagePercentField(AboutV view) => view._ramUsagePercent;
        private static double GetRamUsagePercentFieldForSet(AboutV view) => view._ramUsagePercent;
        private static void RaiseRamUsagePercentChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static string GetRamTotalField(AboutV view) => view._ramTotal;
        private static string GetRamTotalFieldForSet(AboutV view) => view._ramTotal;
        private static bool IsRamTotalChanged(string left, string right) => left != right;
        private static void RaiseRamTotalChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static string GetDeclaredMemoryTextField(AboutV view) => view._declaredMemoryText;
        private static string GetDeclaredMemoryTextFieldForSet(AboutV view) => view._declaredMemoryText;
        private static bool IsDeclaredMemoryTextChanged(string left, string right) => left != right;
        private static void RaiseDeclaredMemoryTextChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        /// <summary>
        /// Min, mid and max scale labels are independent strings, each compared and raised on its
        /// own.
        /// </summary>
        private static string GetRamScaleMinTextField(AboutV view) => view._ramScaleMinText;
        private static string GetRamScaleMinTextFieldForSet(AboutV view) => view._ramScaleMinText;
        private static bool IsRamScaleMinTextChanged(string left, string right) => left != right;
        private static void RaiseRamScaleMinTextChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static string GetRamScaleMidTextField(AboutV view) => view._ramScaleMidText;
        private static string GetRamScaleMidTextFieldForSet(AboutV view) => view._ramScaleMidText;
        private static bool IsRamScaleMidTextChanged(string left, string right) => left != right;
        private static void RaiseRamScaleMidTextChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static string GetRamScaleMaxTextField(AboutV view) => view._ramScaleMaxText;
        private static string GetRamScaleMaxTextFieldForSet(AboutV view) => view._ramScaleMaxText;
        private static bool IsRamScaleMaxTextChanged(string left, string right) => left != right;
        private static void RaiseRamScaleMaxTextChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        /// <summary>
        /// Point collection groups only read and raise; raising the property name makes bindings
        /// re-read the field and pick up a replaced collection object.
        /// </summary>
        private static PointCollection GetCpuUsagePointsField(AboutV view) => view._cpuUsagePoints;
        private static void RaiseCpuUsagePointsChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);
        private static PointCollection GetGpuUsagePointsField(AboutV view) => view._gpuUsagePoints;
        private static void RaiseGpuUsagePointsChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);
        private static PointCollection GetGpuCoreUsagePointsField(AboutV view) => view._gpuCoreUsagePoints;
        private static void RaiseGpuCoreUsagePointsChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);
        private static PointCollection GetGpuMemoryUsagePointsField(AboutV view) => view._gpuMemoryUsagePoints;
        private static void RaiseGpuMemoryUsagePointsChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);
        private static PointCollection GetRamUsagePointsField(AboutV view) => view._ramUsagePoints;
        private static void RaiseRamUsagePointsChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);
        private static PointCollection GetCpuTempPointsField(AboutV view) => view._cpuTempPoints;
        private static void RaiseCpuTempPointsChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);
        private static PointCollection GetGpuTempPointsField(AboutV view) => view._gpuTempPoints;
        private static void RaiseGpuTempPointsChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        /// <summary>
        /// Array.Empty returns a shared zero-length instance, so every empty history slot can point
        /// at the same array at no allocation cost.
        /// </summary>
        private static double[] GetCpuTempHistoryValuesField(AboutV view) => view._cpuTempHistoryValues;
        private static double[] EmptyCpuTempHistoryValues() => Array.Empty<double>();
        private static void RaiseCpuTempHistoryValuesChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);
        private static double[] GetGpuTempHistoryValuesField(AboutV view) => view._gpuTempHistoryValues;
        private static double[] EmptyGpuTempHistoryValues() => Array.Empty<double>();
        private static void RaiseGpuTempHistoryValuesChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);
        private static double[] GetCpuUsageHistoryValuesField(AboutV view) => view._cpuUsageHistoryValues;
        private static double[] EmptyCpuUsageHistoryValues() => Array.Empty<double>();
        private static void RaiseCpuUsageHistoryValuesChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);
        private static double[] GetGpuCoreUsageHistoryValuesField(AboutV view) => view._gpuCoreUsageHistoryValues;
        private static double[] EmptyGpuCoreUsageHistoryValues() => Array.Empty<double>();
        private static void RaiseGpuCoreUsageHistoryValuesChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);
        private static double[] GetGpuMemoryUsageHistoryValuesField(AboutV view) => view._gpuMemoryUsageHistoryValues;
        private static double[] EmptyGpuMemoryUsageHistoryValues() => Array.Empty<double>();
        private static void RaiseGpuMemoryUsageHistoryValuesChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);
        private static double[] GetRamUsageHistoryValuesField(AboutV view) => view._ramUsageHistoryValues;
        private static double[] EmptyRamUsageHistoryValues() => Array.Empty<double>();
        private static void RaiseRamUsageHistoryValuesChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        /// <summary>
        /// Per-view RAM slot list, unlike the sensor tree roots below, which come from a static
        /// collection shared by every AboutV instance.
        /// </summary>
        private static ObservableCollection<RamSlotDisplay> GetRamSlotsField(AboutV view) => view._ramSlots;
        private static ObservableCollection<HardwareMonitorNode> GetSharedSensorTreeRoots() => SharedSensorTreeRoots;
        private static ObservableCollection<string> GetHardwareInfoItemsField(AboutV view) => view._hardwareInfoItems;
        /// <summary>
        /// Every call returns a fresh empty collection, so callers never share one list by
        /// accident.
        /// </summary>
        private static ObservableCollection<string> CreateStringCollection() => new ObservableCollection<string>();
        private static void RaiseHardwareInfoItemsChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static string GetSensorSearchTextField(AboutV view) => view._sensorSearchText;
        private static string GetSensorSearchTextFieldForSet(AboutV view) => view._sensorSearchText;
        /// <summary>
        /// Inverted test compared with the Is...Changed helpers: this returns true when the old and
        /// new text are equal, so a true result means there is nothing to update.
        /// </summary>
        private static bool IsSensorSearchTextUnchanged(string left, string right) => left == right;
        private static string EmptySensorSearchText() => string.Empty;
        private static void RaiseSensorSearchTextChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);
        /// <summary>
        /// Reapplies the sensor tree filter after the search text changes; without it the tree
        /// would keep showing the previous matches.
        /// </summary>
        private static void CallApplySensorTreeFilter(AboutV view) => view.ApplySensorTreeFilter();

        private static string GetSelectedSensorCategoryField(AboutV view) => view._selectedSensorCategory;
        private static string GetSelectedSensorCategoryFieldForSet(AboutV view) => view._selectedSensorCategory;
        private static bool IsSelectedSensorCategoryUnchanged(string left, string right) => left == right;
        /// <summary>
        /// True for null, empty and whitespace-only text, so "   " is treated the same as no
        /// category at all.
        /// </summary>
        private static bool IsBlank(string value) => string.IsNullOrWhiteSpace(value);
        private static void RaiseSelectedSensorCategoryChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);

        private static string GetHardwareInfoSearchTextField(AboutV view) => view._hardwareInfoSearchText;
        private static string GetHardwareInfoSearchTextFieldForSet(AboutV view) => view._hardwareInfoSearchText;
        /// <summary>
        /// Same inverted equality test as the sensor search text, applied to the hardware info
        /// search box.
        /// </summary>
        private static bool IsHardwareInfoSearchTextUnchanged(string left, string right) => left == right;
        private static string EmptyHardwareInfoSearchText() => string.Empty;
        private static void RaiseHardwareInfoSearchTextChanged(AboutV view, string propertyName) => view.OnPropertyChanged(propertyName);
        private static ICollectionView GetHardwareInfoListViewField(AboutV view) => view._hardwareInfoListView;
        /// <summary>
        /// Refresh re-runs the view's filter and sort over the whole source, which a filter that
        /// reads changing search text needs because editing that text alone does not trigger it.
        /// </summary>
        private static void RefreshView(ICollectionView collectionView) => collectionView.Refresh();

        /// <summary>
        /// DateTime.MinValue as a time value: UtcNow minus MinValue is roughly two thousand years,
        /// so comparing that span with any short interval reports it as not shorter.
        /// </summary>
        private static DateTime GetMinDateTime() => DateTime.MinValue;
        private static string GetEmptyString() => string.Empty;
        private static Queue<double> CreateDoubleQueue() => new Queue<double>();
        /// <summary>
        /// Ordinal, case-insensitive comparer: "Processor" and "processor" compare equal, without
        /// culture rules.
        /// </summary>
        private static StringComparer GetOrdinalIgnoreCaseComparer() => StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// The comparer decides key equality, so with OrdinalIgnoreCase two names that differ only
        /// in case map to one counter entry.
        /// </summary>
        private static Dictionary<string, PerformanceCounter> CreatePerformanceCounterMap(IEqualityComparer<string> comparer) => new Dictionary<string, PerformanceCounter>(comparer);
        /// <summary>
        /// A plain object whose only use is its identity; each call produces a distinct lock
        /// target.
        /// </summary>
        private static object CreateLockObject() => new object();
        private static double[] GetEmptyDoubleArray() => Array.Empty<double>();
        private static ObservableCollection<RamSlotDisplay> CreateRamSlotCollection() => new ObservableCollection<RamSlotDisplay>();

        /// <summary>
        /// InitializeComponent loads the view's XAML and connects its named elements, so it has to
        /// run before any helper that reads a named control such as the CPU temperature combos.
        /// </summary>
        private static void CallInitializeComponent(AboutV view) => view.InitializeComponent();
        /// <summary>
        /// DataContext is inherited down the element tree, so setting it on the view lets child
        /// bindings resolve against this view's properties.
        /// </summary>
        private static void SetDataContext(FrameworkElement element, object dataContext) => element.DataContext = dataContext;
        private static PointCollection CreatePointCollection() => new PointCollection();
        /// <summary>
        /// These setters go through the public properties rather than the fields, so the property
        /// setters' own logic, including change notification if they raise it, runs on each
        /// assignment.
        /// </summary>
        private static void SetCpuUsagePoints(AboutV view, PointCollection points) => view.CpuUsagePoints = points;
        private static void SetGpuUsagePoints(AboutV view, PointCollection points) => view.GpuUsagePoints = points;
        private static void SetGpuCoreUsagePoints(AboutV view, PointCollection points) => view.GpuCoreUsagePoints = points;
        private static void SetGpuMemoryUsagePoints(AboutV view, PointCollection points) => view.GpuMemoryUsagePoints = points;
        private static void SetRamUsagePoints(AboutV view, PointCollection points) => view.RamUsagePoints = points;
        private static void SetCpuTempPoints(AboutV view, PointCollection points) => view.CpuTempPoints = points;
        private static void SetGpuTempPoints(AboutV view, PointCollection points) => view.GpuTempPoints = points;
        private static ObservableCollection<string> GetHardwareInfoItems(AboutV view) => view.HardwareInfoItems;
        /// <summary>
        /// CollectionViewSource returns the same default view for the same source object on every
        /// call, so a filter set on it affects every control bound to that collection's default
        /// view.
        /// </summary>
        private static ICollectionView GetDefaultView(object source) => CollectionViewSource.GetDefaultView(source);
        private static ICollectionView GetHardwareInfoListViewForFilter(AboutV view) => view._hardwareInfoListView;
        /// <summary>
        /// The predicate decides item by item whether an item is shown; it is evaluated again when
        /// the source changes or when Refresh is called.
        /// </summary>
        private static void SetViewFilter(ICollectionView collectionView, Predicate<object> filter) => collectionView.Filter = filter;
        private static void CallLoadSensorPanelHeightSettings(AboutV view) => view.LoadSensorPanelHeightSettings();
        /// <summary>
        /// Loaded can fire more than once when an element is removed from and re-added to the tree,
        /// so a handler attached here may run repeatedly.
        /// </summary>
        private static void AddLoadedHandler(FrameworkElement element, RoutedEventHandler handler) => element.Loaded += handler;
        /// <summary>
        /// A static event keeps a reference to the handler, and to whatever the handler captures,
        /// until it is removed.
        /// </summary>
        private static void SubscribeTreeLayoutChanged(Action handler) => HardwareMonitorNode.TreeLayoutChanged += handler;
        private static void CallScheduleSensorTreeFitHeightRemeasure(AboutV view) => view.ScheduleSensorTreeFitHeightRemeasure();
        /// <summary>
        /// Disposed flag read for the remeasure decision, together with the suppress counter and
        /// the current height mode in the two helpers after it.
        /// </summary>
        private static bool IsDisposed(AboutV view) => view._disposed;
        private static int GetFitHeightRemeasureSuppress(AboutV view) => view._fitHeightRemeasureSuppress;
        private static SensorPanelHeightMode GetSensorPanelHeightMode(AboutV view) => view._sensorPanelHeightMode;
        private static Dispatcher GetDispatcher(DispatcherObject dispatcherObject) => dispatcherObject.Dispatcher;
        /// <summary>
        /// Shared empty argument array for dispatcher calls to methods that take no parameters.
        /// </summary>
        private static object[] GetEmptyArguments() => Array.Empty<object>();
        /// <summary>
        /// BeginInvoke queues the delegate and returns immediately; the delegate runs later on the
        /// dispatcher's thread at the given priority, and the returned operation can be used to
        /// track or abort it.
        /// </summary>
        private static DispatcherOperation BeginInvokeOnDispatcher(Dispatcher dispatcher, Delegate method, DispatcherPriority priority, object[] arguments) => dispatcher.BeginInvoke(method, priority, arguments);
        private static void CancelImageUnload(DependencyObject element) => ImageUnloadDebouncer.Cancel(element);
        private static void CallApplySensorPanelHeightMode(AboutV view) => view.ApplySensorPanelHeightMode();
        private static void CallInitCpuTempSourceUi(AboutV view) => view.InitCpuTempSourceUi();

        /// <summary>
        /// Readiness flag for the CPU temperature source controls, read before the mode combo is
        /// touched.
        /// </summary>
        private static bool IsCpuTempSourceUiReady(AboutV view) => view._cpuTempSourceUiReady;
        private static ComboBox GetCpuTempSourceModeCombo(AboutV view) => view.CpuTempSourceModeCombo;
        private static Application GetCurrentApplication() => Application.Current;
        /// <summary>
        /// Casts the running application to App, so this throws InvalidCastException if
        /// Application.Current is any other Application type.
        /// </summary>
        private static string GetCpuTempSourceMode(Application application) => ((App)application).CpuTempSourceMode;
        private static ItemCollection GetItems(ItemsControl itemsControl) => itemsControl.Items;
        /// <summary>
        /// Standard enumeration protocol: MoveNext must return true before Current is read, and
        /// Current is undefined before the first MoveNext or after it returns false.
        /// </summary>
        private static IEnumerator GetItemsEnumerator(IEnumerable items) => items.GetEnumerator();
        private static object GetCurrentItem(IEnumerator enumerator) => enumerator.Current;
        private static object GetTag(FrameworkElement element) => element.Tag;
        /// <summary>
        /// Convert.ToString on a null object returns an empty string rather than null, so a missing
        /// Tag still compares cleanly.
        /// </summary>
        private static string ConvertTagToString(object value) => Convert.ToString(value);
        /// <summary>
        /// The caller picks the StringComparison, so the same helper can match tags by case or
        /// ignore it.
        /// </summary>
        private static bool TagEquals(string left, string right, StringComparison comparison) => string.Equals(left, right, comparison);
        private static void SetSelectedItem(Selector selector, object item) => selector.SelectedItem = item;
        private static bool MoveNextItem(IEnumerator enumerator) => enumerator.MoveNext();
        /// <summary>
        /// Releases an enumerator that implements IDisposable once the item walk ends.
        /// </summary>
        private static void DisposeObject(IDisposable disposable) => disposable.Dispose();
        private static object GetSelectedItem(Selector selector) => selector.SelectedItem;
        /// <summary>
        /// CollectionView.Count counts items after filtering, so a filtered-out item does not add
        /// to it.
        /// </summary>
        private static int GetViewCount(CollectionView collectionView) => collectionView.Count;
        /// <summary>
        /// An index of -1 clears the selection; any other index must lie within the items for a
        /// selection to be made.
        /// </summary>
        private static void SetSelectedIndex(Selector selector, int index) => selector.SelectedIndex = index;
        private static ComboBox GetCpuTempSourceSensorCombo(AboutV view) => view.CpuTempSourceSensorCombo;
        /// <summary>
        /// Collapsed removes an element from layout entirely, while Hidden keeps its space; the
        /// caller chooses which.
        /// </summary>
        private static void SetVisibility(UIElement element, Visibility visibility) => element.Visibility = visibility;

        /// <summary>
        /// Suppression flag checked before reacting to a mode selection, so selections made by code
        /// can be told apart from user changes.
        /// </summary>
        private static bool IsCpuTempSourceUiSuppressedForMode(AboutV view) => view._suppressCpuTempSourceUi;
        private static bool IsCpuTempSourceUiReadyForMode(AboutV view) => view._cpuTempSourceUiReady;
        private static ComboBox GetCpuTempSourceModeComboForChange(AboutV view) => view.CpuTempSourceModeCombo;
        private static object GetSelectedModeItem(Selector selector) => selector.SelectedItem;
        private static object GetModeTag(FrameworkElement element) => element.Tag;
        private static string ConvertModeTagToString(object value) => Convert.ToString(value);
        private static Application GetApplicationForModeSave() => Application.Current;
        private static void SaveModeSetting(App app, string key, string value) => app.SettingStringSave(key, value);
        /// <summary>
        /// Mode tag comparison with a caller-chosen comparison, used to decide whether the sensor
        /// combo should be visible for the chosen mode.
        /// </summary>
        private static bool ModeEquals(string left, string right, StringComparison comparison) => string.Equals(left, right, comparison);
        private static ComboBox GetSensorComboForModeChange(AboutV view) => view.CpuTempSourceSensorCombo;
        private static void SetSensorComboVisibility(UIElement element, Visibility visibility) => element.Visibility = visibility;
        /// <summary>
        /// Passes the latest samples and a force flag through to the sensor combo refresh.
        /// </summary>
        private static void CallRefreshCpuTempSensorCombo(AboutV view, IReadOnlyList<CpuTempSample> samples, bool force) => view.RefreshCpuTempSensorCombo(samples, force);

        /// <summary>
        /// The sensor combo handler checks the same suppression and readiness flags as the mode
        /// handler before acting.
        /// </summary>
        private static bool IsCpuTempSourceUiSuppressedForSensor(AboutV view) => view._suppressCpuTempSourceUi;
        private static bool IsCpuTempSourceUiReadyForSensor(AboutV view) => view._cpuTempSourceUiReady;
        private static ComboBox GetCpuTempSourceSensorComboForChange(AboutV view) => view.CpuTempSourceSensorCombo;
        private static object GetSelectedSensorItem(Selector selector) => selector.SelectedItem;
        /// <summary>
        /// Null, empty or whitespace sensor paths all count as blank, so "  " is handled as no
        /// sensor chosen.
        /// </summary>
        private static bool IsBlankSensorPath(string value) => string.IsNullOrWhiteSpace(value);
        private static Application GetApplicationForSensorSave() => Application.Current;
        private static void SaveSensorSetting(App app, string key, string value) => app.SettingStringSave(key, value);

        private static ComboBox GetSensorComboForRefresh(AboutV view) => view.CpuTempSourceSensorCombo;
        private static Visibility GetVisibility(UIElement element) => element.Visibility;
        /// <summary>
        /// UtcNow keeps timestamp differences free of daylight-saving jumps.
        /// </summary>
        private static DateTime GetUtcNow() => DateTime.UtcNow;
        private static DateTime GetLastCpuTempSensorComboUtc(AboutV view) => view._lastCpuTempSensorComboUtc;
        /// <summary>
        /// Subtracting two DateTimes yields the elapsed span: with the last refresh at 10:00:00 and
        /// now at 10:00:01.5 the result is 1.5 seconds.
        /// </summary>
        private static TimeSpan Subtract(DateTime left, DateTime right) => left - right;
        private static TimeSpan SecondsToTimeSpan(double seconds) => TimeSpan.FromSeconds(seconds);
        /// <summary>
        /// Continuing the example, IsShorter(1.5 s, SecondsToTimeSpan(2)) is true, while 2.5
        /// seconds against the same 2-second interval is false.
        /// </summary>
        private static bool IsShorter(TimeSpan left, TimeSpan right) => left < right;
        /// <summary>
        /// The shared collector reached through its static Instance property, whose
        /// LibreHardwareMonitor Computer supplies the hardware list.
        /// </summary>
        private static HardwareDataCollector GetHardwareDataCollector() => HardwareDataCollector.Instance;
        private static Computer GetComputer(HardwareDataCollector collector) => collector.Computer;
        /// <summary>
        /// Computer.Hardware lists the top-level hardware items the LibreHardwareMonitor computer
        /// has opened; sub-hardware hangs off each item.
        /// </summary>
        private static IList<IHardware> GetComputerHardware(Computer computer) => computer.Hardware;
        private static List<CpuTempSample> CreateCpuTempSampleList() => new List<CpuTempSample>();
        private static IList<IHardware> GetComputerHardwareForCollect(Computer computer) => computer.Hardware;
        /// <summary>
        /// Hands the whole hardware list to the resolver, which returns a fresh list of samples.
        /// </summary>
        private static List<CpuTempSample> CollectCpuTempSamples(IEnumerable<IHardware> hardware) => CpuTemperatureResolver.CollectFromHardware(hardware);
        /// <summary>
        /// LINQ Where is deferred, so the predicate runs only when the result is enumerated, and
        /// again on every enumeration.
        /// </summary>
        private static IEnumerable<CpuTempSample> WhereSamples(IEnumerable<CpuTempSample> samples, Func<CpuTempSample, bool> predicate) => Enumerable.Where(samples, predicate);
        private static IEnumerable<string> SelectSampleNames(IEnumerable<CpuTempSample> samples, Func<CpuTempSample, string> selector) => Enumerable.Select(samples, selector);
        private static StringComparer GetOrdinalIgnoreCaseForDistinct() => StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// With OrdinalIgnoreCase, Distinct keeps the first of names that differ only in case: from
        /// "CPU Package" then "cpu package" only "CPU Package" survives.
        /// </summary>
        private static IEnumerable<string> DistinctNames(IEnumerable<string> names, IEqualityComparer<string> comparer) => Enumerable.Distinct(names, comparer);
        private static StringComparer GetOrdinalIgnoreCaseForOrder() => StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// OrderBy is a stable sort, so names the comparer treats as equal keep their incoming
        /// order; with OrdinalIgnoreCase, "core #2" sorts after "Core #1".
        /// </summary>
        private static IOrderedEnumerable<string> OrderNames(IEnumerable<string> names, Func<string, string> keySelector, IComparer<string> comparer) => Enumerable.OrderBy(names, keySelector, comparer);
    }
}
