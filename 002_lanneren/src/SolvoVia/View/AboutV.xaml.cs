/*
 * Static one-line helpers for the AboutV view, each a single expression that forwards to a field,
 * a collection operation, a WPF call or a LibreHardwareMonitor call. Helpers that take an AboutV
 * parameter reach that view's private members, such as its disposed flag, performance counters and
 * cancellation sources. Parameterless ones read the class's static sensor maps, tree collections
 * and cached info lines, which every AboutV instance shares. The rest step struct enumerators
 * passed by ref, or enumerate, group and key hardware and sensors. No helper keeps state of its
 * own.
 */
using LibreHardwareMonitor.Hardware;
using Newtonsoft.Json;
using lanneren.Core;
using lanneren.SolvoVia.Model;
using System;
using System.IO.Compression;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Application = System.Windows.Application;

namespace lanneren.SolvoVia.View
{
    public partial class AboutV : UserControl, INotifyPropertyChanged, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        /// <summary>
        /// Copies the sequence into a new list, so later changes to the source do not change the
        /// result.
        /// </summary>
        private static List<string> ToStringList(IEnumerable<string> items) => items.ToList();

        private static Application GetCurrentApplication() => Application.Current;

        /// <summary>
        /// Takes the concrete App rather than Application, so a caller must already have cast
        /// Application.Current.
        /// </summary>
        private static string GetCpuTempSourceSensor(App app) => app.CpuTempSourceSensor;

        /// <summary>
        /// Yields string.Empty rather than null, so string members on the result do not throw.
        /// </summary>
        private static string GetEmptyString() => string.Empty;

        private static ItemCollection GetItems(ItemsControl control) => control.Items;

        private static void ClearItems(ItemCollection items) => items.Clear();

        /// <summary>
        /// List&lt;string&gt;.Enumerator is a struct, so the helpers below that step or read it
        /// take it by ref. Passed by value, MoveNext would advance a copy and Current would never
        /// move on the caller's enumerator.
        /// </summary>
        private static List<string>.Enumerator GetStringEnumerator(List<string> list) => list.GetEnumerator();

        /// <summary>
        /// Current is only meaningful after MoveNext has returned true.
        /// </summary>
        private static string GetCurrentString(ref List<string>.Enumerator enumerator) => enumerator.Current;

        /// <summary>
        /// Returns the index of the new item. ItemCollection.Add throws InvalidOperationException
        /// while ItemsSource is set, so this cannot be mixed with SetItemsSource on the same
        /// control.
        /// </summary>
        private static int AddItem(ItemCollection items, object item) => items.Add(item);

        private static bool MoveNextString(ref List<string>.Enumerator enumerator) => enumerator.MoveNext();

        private static void DisposeStringEnumerator(ref List<string>.Enumerator enumerator) => enumerator.Dispose();

        /// <summary>
        /// Null, empty and whitespace-only strings all count as blank. For example, "  " is blank
        /// here but not empty for IsEmpty further down.
        /// </summary>
        private static bool IsBlank(string value) => string.IsNullOrWhiteSpace(value);

        /// <summary>
        /// Returns -1 when nothing matches. Passing that to SetSelectedIndex clears the selection
        /// instead of throwing.
        /// </summary>
        private static int FindStringIndex(List<string> list, Predicate<string> match) => list.FindIndex(match);

        private static void SetSelectedIndex(Selector selector, int index) => selector.SelectedIndex = index;

        private static int GetStringCount(List<string> list) => list.Count;

        /// <summary>
        /// Reads the per-instance _disposed flag. IsDisposedForLoop and IsDisposedOnLoad read the
        /// same field.
        /// </summary>
        private static bool IsDisposed(AboutV view) => view._disposed;

        private static void InvokeTimerUnload(AboutV view, object sender, RoutedEventArgs e) => view.Timer_Unload(sender, e);

        private static TreeView GetSensorTree(AboutV view) => view.SensorTree;

        private static void SetItemsSource(ItemsControl control, IEnumerable source) => control.ItemsSource = source;

        private static ObservableCollection<RamSlotDisplay> GetRamSlots(AboutV view) => view.RamSlots;

        private static void ClearRamSlots(Collection<RamSlotDisplay> slots) => slots.Clear();

        /// <summary>
        /// The four counter getters return the view's own PerformanceCounter fields, which
        /// DisposeComponent can release because PerformanceCounter derives from Component.
        /// </summary>
        private static PerformanceCounter GetCpuUtilityCounter(AboutV view) => view._cpuUtilityCounter;

        private static void DisposeComponent(Component component) => component.Dispose();

        private static PerformanceCounter GetCpuTimeCounter(AboutV view) => view._cpuTimeCounter;

        private static PerformanceCounter GetCommittedBytesCounter(AboutV view) => view._committedBytesCounter;

        private static PerformanceCounter GetCommitLimitCounter(AboutV view) => view._commitLimitCounter;

        private static Dictionary<string, PerformanceCounter> GetGpu3DEngineCounters(AboutV view) => view._gpu3DEngineCounters;

        /// <summary>
        /// ValueCollection is a live view of the dictionary, not a copy. The dictionary must not be
        /// changed while its enumerator is in use, or MoveNext throws InvalidOperationException.
        /// Disposing every counter first and calling ClearCounters afterwards keeps to that rule.
        /// </summary>
        private static Dictionary<string, PerformanceCounter>.ValueCollection GetCounterValues(Dictionary<string, PerformanceCounter> counters) => counters.Values;

        /// <summary>
        /// This enumerator is a struct as well, which is why the three counter helpers below take
        /// it by ref.
        /// </summary>
        private static Dictionary<string, PerformanceCounter>.ValueCollection.Enumerator GetCounterEnumerator(Dictionary<string, PerformanceCounter>.ValueCollection values) => values.GetEnumerator();

        private static PerformanceCounter GetCurrentCounter(ref Dictionary<string, PerformanceCounter>.ValueCollection.Enumerator enumerator) => enumerator.Current;

        private static bool MoveNextCounter(ref Dictionary<string, PerformanceCounter>.ValueCollection.Enumerator enumerator) => enumerator.MoveNext();

        private static void DisposeCounterEnumerator(ref Dictionary<string, PerformanceCounter>.ValueCollection.Enumerator enumerator) => enumerator.Dispose();

        private static void ClearCounters(Dictionary<string, PerformanceCounter> counters) => counters.Clear();

        private static void FlushImageUnload(DependencyObject target) => lanneren.Core.Dispose.ImageUnloadDebouncer.FlushNow(target);

        /// <summary>
        /// Removes every data binding set on the target itself. Bindings on its children are left
        /// as they are.
        /// </summary>
        private static void ClearAllBindings(DependencyObject target) => BindingOperations.ClearAllBindings(target);

        /// <summary>
        /// Detaches the handler from a static event. Removing a delegate that was never attached is
        /// a no-op. A static event keeps its subscribers reachable until they are removed.
        /// </summary>
        private static void UnsubscribeTreeLayoutChanged(Action handler) => HardwareMonitorNode.TreeLayoutChanged -= handler;

        /// <summary>
        /// The flag is forwarded unchanged to ReleaseSharedMonitoringState.
        /// </summary>
        private static void ReleaseSharedState(bool full) => ReleaseSharedMonitoringState(full);

        /// <summary>
        /// From here down to GetSharedSensorTreeLeaves, the getters return static collections.
        /// Clearing any of them empties it for every AboutV instance, not only the one being torn
        /// down.
        /// </summary>
        private static List<SensorDisplay> GetSensorDisplays() => sensorDisplays;

        private static void ClearSensorDisplays(List<SensorDisplay> displays) => displays.Clear();

        private static HashSet<string> GetKnownSensorKeys() => knownSensorKeys;

        private static void ClearKeySet(HashSet<string> keys) => keys.Clear();

        private static Dictionary<string, ISensor> GetSensorInstanceMap() => SensorInstanceByKey;

        private static void ClearSensorInstanceMap(Dictionary<string, ISensor> map) => map.Clear();

        private static Dictionary<string, HardwareMonitorNode> GetSensorLeafMap() => SensorLeafByKey;

        private static void ClearNodeMap(Dictionary<string, HardwareMonitorNode> map) => map.Clear();

        private static Dictionary<string, HardwareMonitorNode> GetTreeNodeMap() => TreeNodeByKey;

        /// <summary>
        /// Returns the same value as GetEmptyString.
        /// </summary>
        private static string GetResetString() => string.Empty;

        private static Dictionary<string, bool> GetTreeExpansionState() => TreeExpansionState;

        private static void ClearExpansionState(Dictionary<string, bool> state) => state.Clear();

        private static ObservableCollection<HardwareMonitorNode> GetSharedSensorTreeRoots() => SharedSensorTreeRoots;

        private static void ClearNodeCollection(Collection<HardwareMonitorNode> nodes) => nodes.Clear();

        private static List<HardwareMonitorNode> GetSharedSensorTreeLeaves() => SharedSensorTreeLeaves;

        private static void ClearNodeList(List<HardwareMonitorNode> nodes) => nodes.Clear();

        /// <summary>
        /// DateTime.MinValue is earlier than any real timestamp.
        /// </summary>
        private static DateTime GetMinDate() => DateTime.MinValue;

        private static Application GetApplication() => Application.Current;

        /// <summary>
        /// Application.Current is cast straight to App. If it is some other Application the cast
        /// throws InvalidCastException. If it is null, reading _mobileServer throws
        /// NullReferenceException.
        /// </summary>
        private static Mobile_server GetMobileServer(Application application) => ((App)application)._mobileServer;

        private static bool ServerNeedsHardwareMonitoring(Mobile_server server) => server.NeedsHardwareMonitoring();

        /// <summary>
        /// Boxes a one-element bool? array as object. The element always holds a value, because it
        /// is built from a non-nullable bool.
        /// </summary>
        private static object WrapNullableFlag(bool flag) => new bool?[] { flag };

        /// <summary>
        /// A null flag reads as false. The ref only avoids copying the Nullable; nothing is written
        /// back.
        /// </summary>
        private static bool GetFlagOrDefault(ref bool? flag) => flag.GetValueOrDefault();

        private static HardwareDataCollector GetHardwareDataCollector() => HardwareDataCollector.Instance;

        private static void MarkCollectorIdle(HardwareDataCollector collector) => collector.MarkIdle();

        private static CancellationTokenSource GetMonitorLoopCts(AboutV view) => view._monitorLoopCts;

        /// <summary>
        /// Cancel has to run before DisposeSource, because cancelling an already disposed
        /// CancellationTokenSource throws ObjectDisposedException.
        /// </summary>
        private static void CancelSource(CancellationTokenSource source) => source.Cancel();

        private static void DisposeSource(CancellationTokenSource source) => source.Dispose();

        private static void InvokeStopMonitorLoop(AboutV view) => view.StopMonitorLoop();

        private static bool IsDisposedForLoop(AboutV view) => view._disposed;

        /// <summary>
        /// Each call creates a new source. A cancelled source cannot be reset, so restarting a loop
        /// needs a new one.
        /// </summary>
        private static CancellationTokenSource CreateCancellationSource() => new CancellationTokenSource();

        private static CancellationTokenSource GetMonitorLoopSource(AboutV view) => view._monitorLoopCts;

        private static CancellationToken GetToken(CancellationTokenSource source) => source.Token;

        /// <summary>
        /// If the token is already cancelled when the task is queued, the task ends as Canceled and
        /// the work never runs. A cancellation that comes later reaches the work only if the work
        /// checks the token itself.
        /// </summary>
        private static Task RunTask(Func<Task> work, CancellationToken token) => Task.Run(work, token);

        private static bool IsSpuriousTabUnload(FrameworkElement element) => MainWindow.IsSpuriousTabUnload(element);

        private static void InvokeCancelUiLoads(AboutV view) => view.CancelUiLoads();

        private static void InvokeStopMonitorLoopOnUnload(AboutV view) => view.StopMonitorLoop();

        private static CancellationTokenSource GetHardwareInfoCts(AboutV view) => view._hardwareInfoCts;

        /// <summary>
        /// CancelHardwareInfoSource and DisposeHardwareInfoSource must be called in the same order
        /// as CancelSource and DisposeSource above.
        /// </summary>
        private static void CancelHardwareInfoSource(CancellationTokenSource source) => source.Cancel();

        private static void DisposeHardwareInfoSource(CancellationTokenSource source) => source.Dispose();

        private static void ScheduleImageUnload(DependencyObject target, int delay) => lanneren.Core.Dispose.ImageUnloadDebouncer.Schedule(target, delay);

        private static void CancelImageUnload(DependencyObject target) => lanneren.Core.Dispose.ImageUnloadDebouncer.Cancel(target);

        private static bool IsDisposedOnLoad(AboutV view) => view._disposed;

        /// <summary>
        /// Reads a static flag, so it reports sensor set-up shared by all instances, not by this
        /// view alone.
        /// </summary>
        private static bool AreSensorsInitialized() => sensorsInitialized;

        private static ObservableCollection<HardwareMonitorNode> GetSensorTreeRoots(AboutV view) => view.SensorTreeRoots;

        private static int GetNodeCount(Collection<HardwareMonitorNode> nodes) => nodes.Count;

        private static Task InvokeLoadAllDataAsync(AboutV view) => view.LoadAllDataAsync();

        private static void InvokeRestoreCachedHardwareInfoLines(AboutV view) => view.RestoreCachedHardwareInfoLines();

        private static void InvokeStartMonitorLoop(AboutV view) => view.StartMonitorLoop();

        private static void CancelImageUnloadOnLoad(DependencyObject target) => lanneren.Core.Dispose.ImageUnloadDebouncer.Cancel(target);

        private static bool IsAboutWrapLoaded(AboutV view) => view._aboutWrapLoaded;

        private static Task InvokeLoadLate(AboutV view) => view.LOAD_LATE();

        private static List<string> GetCachedHardwareInfoLines() => cachedHardwareInfoLines;

        private static int GetLineCount(List<string> lines) => lines.Count;

        private static ObservableCollection<string> GetHardwareInfoItems(AboutV view) => view.HardwareInfoItems;

        private static void ClearLines(Collection<string> lines) => lines.Clear();

        private static List<string>.Enumerator GetLineEnumerator(List<string> lines) => lines.GetEnumerator();

        private static string GetCurrentLine(ref List<string>.Enumerator enumerator) => enumerator.Current;

        private static void AddLine(Collection<string> lines, string line) => lines.Add(line);

        private static bool MoveNextLine(ref List<string>.Enumerator enumerator) => enumerator.MoveNext();

        private static void DisposeLineEnumerator(ref List<string>.Enumerator enumerator) => enumerator.Dispose();

        private static ICollectionView GetHardwareInfoListView(AboutV view) => view._hardwareInfoListView;

        private static void RefreshView(ICollectionView view) => view.Refresh();

        /// <summary>
        /// This and the next three helpers chain from a type handle to the version of the assembly
        /// that defines the type.
        /// </summary>
        private static Type GetTypeFromHandle(RuntimeTypeHandle handle) => Type.GetTypeFromHandle(handle);

        private static Assembly GetAssemblyOf(Type type) => Assembly.GetAssembly(type);

        private static AssemblyName GetAssemblyName(Assembly assembly) => assembly.GetName();

        private static Version GetAssemblyVersion(AssemblyName name) => name.Version;

        private static TextBlock GetLibVersionText(AboutV view) => view.CurrentHardwareMonitorLibVer;

        private static int GetMajor(Version version) => version.Major;

        private static int GetMinor(Version version) => version.Minor;

        /// <summary>
        /// Version.Build is -1 when the version has only major and minor parts, so a three-part
        /// format would then show -1 as the last number.
        /// </summary>
        private static int GetBuild(Version version) => version.Build;

        /// <summary>
        /// The three numbers are boxed and placed into the format. For example, format
        /// "{0}.{1}.{2}" with 0, 11 and 2 gives "0.11.2".
        /// </summary>
        private static string FormatVersion(string format, object major, object minor, object build) => string.Format(format, major, minor, build);

        private static void SetText(TextBlock textBlock, string text) => textBlock.Text = text;

        /// <summary>
        /// Accepts IHardware[], such as SubHardware, because arrays implement
        /// IEnumerable&lt;IHardware&gt;.
        /// </summary>
        private static IEnumerator<IHardware> GetHardwareEnumerator(IEnumerable<IHardware> hardware) => hardware.GetEnumerator();

        private static IHardware GetCurrentHardware(IEnumerator<IHardware> enumerator) => enumerator.Current;

        private static void UpdateHardware(IHardware hardware) => hardware.Update();

        private static IHardware[] GetSubHardware(IHardware hardware) => hardware.SubHardware;

        /// <summary>
        /// Recursion through SubHardware stops at hardware whose SubHardware array is empty,
        /// because the loop body then never runs.
        /// </summary>
        private static void InvokeUpdateAllHardwareRecursive(IEnumerable<IHardware> hardware) => UpdateAllHardwareRecursive(hardware);

        /// <summary>
        /// Taking IEnumerator and IDisposable lets one helper pair serve the
        /// IEnumerator&lt;IHardware&gt; from GetHardwareEnumerator, which implements both.
        /// </summary>
        private static bool MoveNextHardware(IEnumerator enumerator) => enumerator.MoveNext();

        private static void DisposeHardwareEnumerator(IDisposable enumerator) => enumerator.Dispose();

        private static Identifier GetHardwareIdentifier(IHardware hardware) => hardware.Identifier;

        /// <summary>
        /// Uses the == operator that Identifier defines, not reference equality. The three
        /// identifier comparers below use the same operator.
        /// </summary>
        private static bool IdentifiersEqual(Identifier left, Identifier right) => left == right;

        private static bool HardwareIdentifiersEqual(Identifier left, Identifier right) => left == right;

        private static string ObjectToString(object value) => value.ToString();

        private static Identifier GetSensorIdentifier(ISensor sensor) => sensor.Identifier;

        private static bool SensorIdentifiersEqual(Identifier left, Identifier right) => left == right;

        private static bool SensorIdentifiersMatch(Identifier left, Identifier right) => left == right;

        private static string SensorIdentifierToString(object value) => value.ToString();

        private static string InvokeFormatSensorIdentifier(ISensor sensor) => FormatSensorIdentifier(sensor);

        /// <summary>
        /// Unlike IsBlank, this treats a whitespace-only string as not empty.
        /// </summary>
        private static bool IsEmpty(string value) => string.IsNullOrEmpty(value);

        private static IHardware GetSensorHardware(ISensor sensor) => sensor.Hardware;

        private static string InvokeFormatHardwareIdentifier(IHardware hardware) => FormatHardwareIdentifier(hardware);

        private static SensorType GetSensorType(ISensor sensor) => sensor.SensorType;

        private static string GetSensorName(ISensor sensor) => sensor.Name;

        /// <summary>
        /// Builds a key from three parts. The format decides the separators, so two sensors get the
        /// same key only when all three parts format the same.
        /// </summary>
        private static string FormatSensorKey(string format, object first, object second, object third) => string.Format(format, first, second, third);

        /// <summary>
        /// Array.Empty returns one cached instance, so no new array is allocated on each call.
        /// </summary>
        private static IHardware[] GetEmptyHardware() => Array.Empty<IHardware>();

        private static IEnumerable<IHardware> FilterHardware(IEnumerable<IHardware> hardware, Func<IHardware, bool> predicate) => hardware.Where(predicate);

        private static StringComparer GetOrdinalComparer() => StringComparer.Ordinal;

        /// <summary>
        /// Ordinal comparison is case-sensitive, so keys "cpu/0" and "CPU/0" land in separate
        /// groups.
        /// </summary>
        private static IEnumerable<IGrouping<string, IHardware>> GroupHardware(IEnumerable<IHardware> hardware, Func<IHardware, string> keySelector, IEqualityComparer<string> comparer) => hardware.GroupBy(keySelector, comparer);

        /// <summary>
        /// The selector reduces each group to one item, so the result has one entry per distinct
        /// key.
        /// </summary>
        private static IEnumerable<IHardware> SelectHardware(IEnumerable<IGrouping<string, IHardware>> groups, Func<IGrouping<string, IHardware>, IHardware> selector) => groups.Select(selector);

        private static List<IHardware> ToHardwareList(IEnumerable<IHardware> hardware) => hardware.ToList();

        private static List<ISensor> CreateSensorList() => new List<ISensor>();

        private static IEnumerable<ISensor> FilterSensors(IEnumerable<ISensor> sensors, Func<ISensor, bool> predicate) => sensors.Where(predicate);

        private static StringComparer GetSensorComparer() => StringComparer.Ordinal;

        /// <summary>
        /// Groups sensors with the same ordinal rule as hardware, and SelectSensors then keeps one
        /// sensor per key.
        /// </summary>
        private static IEnumerable<IGrouping<string, ISensor>> GroupSensors(IEnumerable<ISensor> sensors, Func<ISensor, string> keySelector, IEqualityComparer<string> comparer) => sensors.GroupBy(keySelector, comparer);

        private static IEnumerable<ISensor> SelectSensors(IEnumerable<IGrouping<string, ISensor>> groups, Func<IGrouping<string, ISensor>, ISensor> selector) => groups.Select(selector);

        private static List<ISensor> ToSensorList(IEnumerable<ISensor> sensors) => sensors.ToList();

        private static IList<IHardware> InvokeGetDistinctHardware(IEnumerable<IHardware> hardware) => GetDistinctHardware(hardware);

        private static IEnumerator<IHardware> GetDistinctHardwareEnumerator(IEnumerable<IHardware> hardware) => hardware.GetEnumerator();

        private static IHardware GetCurrentDistinctHardware(IEnumerator<IHardware> enumerator) => enumerator.Current;

        private static ISensor[] GetSensors(IHardware hardware) => hardware.Sensors;

        private static List<ISensor> InvokeGetDistinctSensors(ISensor[] sensors) => GetDistinctSensors(sensors);

        private static List<ISensor>.Enumerator GetSensorEnumerator(List<ISensor> sensors) => sensors.GetEnumerator();

        private static ISensor GetCurrentSensor(ref List<ISensor>.Enumerator enumerator) => enumerator.Current;

        private static string InvokeGetSensorStableKey(ISensor sensor) => GetSensorStableKey(sensor);

        private static Dictionary<string, ISensor> GetSensorInstanceLookup() => SensorInstanceByKey;

        /// <summary>
        /// The indexer adds the key or overwrites it, so a second sensor with the same key replaces
        /// the first instead of throwing as Add would.
        /// </summary>
        private static void StoreSensorInstance(Dictionary<string, ISensor> map, string key, ISensor sensor) => map[key] = sensor;

        private static bool MoveNextSensor(ref List<ISensor>.Enumerator enumerator) => enumerator.MoveNext();

        private static void DisposeSensorEnumerator(ref List<ISensor>.Enumerator enumerator) => enumerator.Dispose();

        private static IHardware[] GetChildHardware(IHardware hardware) => hardware.SubHardware;

        /// <summary>
        /// Recursion reaches nested sub-hardware at any depth, so every sensor in the tree gets an
        /// entry in the shared instance map.
        /// </summary>
        private static void InvokeCollectSensorInstanceMapRecursive(IEnumerable<IHardware> hardware) => CollectSensorInstanceMapRecursive(hardware);

        private static bool MoveNextDistinctHardware(IEnumerator enumerator) => enumerator.MoveNext();

        private static void DisposeDistinctHardwareEnumerator(IDisposable enumerator) => enumerator.Dispose();
    }
}
