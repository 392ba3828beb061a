/*
 * Defines a snapshot type that holds one round of CPU, GPU, RAM and system readings, plus a long
 * set of one-line static helpers that each wrap a single operation. The helpers cover queue and
 * enumerator steps for the temperature histories, sparkline point building, entering and leaving
 * the lock on the shared sensor data object, and reads of LibreHardwareMonitor sensor and hardware
 * properties. They also pair read and write accessors for the view's bound properties with getters
 * for the matching snapshot fields. Shared state lives in static collections (sensor displays,
 * known sensor keys, key-to-sensor and key-to-node maps) and in per-view fields such as the
 * temperature histories and the disposal flag. The helpers keep no state of their own, so ordering
 * rules such as taking the lock before a resync and releasing it afterwards belong to the caller.
 */
using LibreHardwareMonitor.Hardware;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using lanneren.Core;
using WpfApplication = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfPoint = System.Windows.Point;
using WpfPointCollection = System.Windows.Media.PointCollection;

namespace lanneren.SolvoVia.View
{
    public partial class AboutV : UserControl, INotifyPropertyChanged, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        /// <summary>
        /// Plain data carrier with public fields and no constructor, so CreateMonitorSnapshot
        /// yields an instance whose lists, dictionaries and strings are null until assigned.
        /// Nullable floats tell "no reading" apart from a real zero, while GpuCoreLoad,
        /// GpuMemoryLoad and GpuLoad are non-nullable and read as 0 when never set.
        /// </summary>
        public class MonitorSnapshot
        {
            /// <summary>
            /// Nullable, and handed out by reference through SnapshotCpuLoadRef. CpuLoadOrDefault
            /// turns a missing value into 0.
            /// </summary>
            public float? CpuLoad;
            public float GpuCoreLoad;
            public float GpuMemoryLoad;
            /// <summary>
            /// Used and available RAM are each nullable and reached through their own ref
            /// accessors, so a caller can tell which of the two is missing before computing a
            /// percentage from them.
            /// </summary>
            public float? RamUsed;
            public float? RamAvailable;
            public string? CpuClock;
            public string? CpuTemp;
            public string? GpuCore;
            public string? GpuMem;
            /// <summary>
            /// Read back through NeedsPawnIoPrompt, which decides whether the PawnIO message box is
            /// shown.
            /// </summary>
            public bool NeedPawnIoPrompt;
            public string? CpuTempSourceHint;
            /// <summary>
            /// The fallback list and the slot-number map travel together into
            /// UpdateRamSlotTemperatures. Readings with a parsable slot number go into the map, and
            /// the list receives readings added without a key.
            /// </summary>
            public List<float> RamSlotTemperatureFallback;
            public Dictionary<int, float> RamSlotTemperaturesByNumber;
            /// <summary>
            /// Nullable. When set, the list can be passed straight to RefreshCpuTempSensorCombo
            /// because List&lt;T&gt; implements IReadOnlyList&lt;T&gt;.
            /// </summary>
            public List<CpuTempSample>? CpuTempSamples;
            public string? DeclaredMemoryText;
            public string? SystemUptimeText;
            public string? SystemProcessCountText;
            public bool DidDiscoverSensors;
            public string? GpuName;
            public string? GpuTemp;
            public string? CpuName;
            public float GpuLoad;
        }

        /// <summary>
        /// NaN is not counted as infinity, so rejecting every non-finite value needs both this
        /// check and IsInfinityValue.
        /// </summary>
        private static bool IsNaNValue(double value) => double.IsNaN(value);

        /// <summary>
        /// True for both positive and negative infinity.
        /// </summary>
        private static bool IsInfinityValue(double value) => double.IsInfinity(value);

        /// <summary>
        /// Forwards to ClampTempC, the same routine ClampHistoryTemperature uses, so both clamps
        /// give identical results for the same input.
        /// </summary>
        private static double ClampTemperature(double value) => ClampTempC(value);

        private static void EnqueueTemp(Queue<double> queue, double value) => queue.Enqueue(value);

        /// <summary>
        /// Queue.Dequeue throws InvalidOperationException on an empty queue, so the count should be
        /// checked first.
        /// </summary>
        private static double DequeueTemp(Queue<double> queue) => queue.Dequeue();

        /// <summary>
        /// Returns the same count as GetSparklinePointCount and GetHistoryCount.
        /// </summary>
        private static int GetTempQueueCount(Queue<double> queue) => queue.Count;

        private static WpfPointCollection CreatePointCollection() => new WpfPointCollection();

        private static int GetSparklinePointCount(Queue<double> queue) => queue.Count;

        /// <summary>
        /// WpfPoint is a struct, so the result is a boxed copy typed as object and must be cast
        /// back to WpfPoint before it can be passed to AddPoint.
        /// </summary>
        private static object CreatePoint(double x, double y) => new WpfPoint(x, y);

        private static void AddPoint(WpfPointCollection points, WpfPoint point) => points.Add(point);

        private static int GetHistoryCount(Queue<double> queue) => queue.Count;

        /// <summary>
        /// Queue&lt;double&gt;.Enumerator is a struct, which is why the helpers below take it by
        /// ref. Passing it by value would advance a copy, leaving the caller's enumerator where it
        /// was. The enumerator also throws InvalidOperationException if the queue is changed while
        /// it is in use.
        /// </summary>
        private static Queue<double>.Enumerator TempQueueEnumerator(Queue<double> queue)
        {
            return queue.GetEnumerator();
        }

        /// <summary>
        /// Queue's enumerator throws InvalidOperationException when Current is read before the
        /// first successful MoveNext or after it returns false.
        /// </summary>
        private static double CurrentValue(ref Queue<double>.Enumerator enumerator)
        {
            return enumerator.Current;
        }

        private static double ClampHistoryTemperature(double value) => ClampTempC(value);

        private static bool MoveNext(ref Queue<double>.Enumerator enumerator)
        {
            return enumerator.MoveNext();
        }

        /// <summary>
        /// Disposing a Queue enumerator releases nothing external, but it ends the enumeration, so
        /// Current throws afterwards.
        /// </summary>
        private static void DisposeEnumerator(ref Queue<double>.Enumerator enumerator)
        {
            enumerator.Dispose();
        }

        /// <summary>
        /// The ref argument is forwarded as an out argument, so the caller's value is overwritten
        /// on every path, including when the parse fails.
        /// </summary>
        private static bool TryParseTemperature(string text, ref double celsius) => TryParseTemperatureC(text, out celsius);

        /// <summary>
        /// Queue&lt;double&gt; is a reference type, so this returns the view's own history queue,
        /// and anything pushed into it changes the view's state.
        /// </summary>
        private static Queue<double> GetCpuTempHistory(AboutV view) => view._cpuTempHistory;

        private static void PushTempValue(Queue<double> queue, double value) => PushTempPoint(queue, value);

        /// <summary>
        /// Returns a reference to the view's CPU history array field itself, so assigning through
        /// it replaces the field. The cast throws InvalidCastException if the target is not an
        /// AboutV.
        /// </summary>
        private static ref double[] CpuTempHistoryValuesRef(object target, IntPtr method, object[] arguments, double[] values)
        {
            return ref ((AboutV)target)._cpuTempHistoryValues;
        }

        /// <summary>
        /// The stored array is passed by ref, so SetHistoryArrayIfChanged can swap in a new array.
        /// Combined with CpuTempHistoryValuesRef, that write lands directly on the view's field.
        /// </summary>
        private static void SetHistoryArray(AboutV view, ref double[] stored, string prefix, Queue<double> queue) => view.SetHistoryArrayIfChanged(ref stored, prefix, queue);

        private static Queue<double> GetGpuTempHistory(AboutV view) => view._gpuTempHistory;

        /// <summary>
        /// GPU counterpart of CpuTempHistoryValuesRef, with the same cast rule.
        /// </summary>
        private static ref double[] GpuTempHistoryValuesRef(object target, IntPtr method, object[] arguments, double[] values)
        {
            return ref ((AboutV)target)._gpuTempHistoryValues;
        }

        /// <summary>
        /// Reads the same _disposed flag as IsViewDisposed and IsDisposedForRefresh.
        /// </summary>
        private static bool GetIsDisposed(AboutV view) => view._disposed;

        /// <summary>
        /// Every path in this file reaches the collector through this one static Instance, so all
        /// views share a single hardware collector.
        /// </summary>
        private static HardwareDataCollector GetDataCollector() => HardwareDataCollector.Instance;

        private static void ReopenCollector(HardwareDataCollector monitor) => monitor.Reopen();

        /// <summary>
        /// Returns the shared static list as it stands; nothing is created or copied here. Changes
        /// made through the result are seen by every AboutV instance.
        /// </summary>
        private static List<SensorDisplay> EnsureSensorDisplays()
        {
            return sensorDisplays;
        }

        /// <summary>
        /// Clears in place, so every holder of this static list sees it empty at once.
        /// </summary>
        private static void ClearSensorDisplays(List<SensorDisplay> sensorDisplays)
        {
            sensorDisplays.Clear();
        }

        private static HashSet<string> GetKnownSensorKeys()
        {
            return knownSensorKeys;
        }

        /// <summary>
        /// Empties the shared key set. Afterwards a resync finds no keys it has seen before.
        /// </summary>
        private static void ClearKnownSensorKeys(HashSet<string> knownSensorKeys)
        {
            knownSensorKeys.Clear();
        }

        private static Dictionary<string, ISensor> GetSensorInstanceByKey()
        {
            return SensorInstanceByKey;
        }

        /// <summary>
        /// Clears the static key-to-sensor map in place, dropping the references it held to ISensor
        /// objects.
        /// </summary>
        private static void ClearSensorInstanceByKey(Dictionary<string, ISensor> sensorInstanceByKey)
        {
            sensorInstanceByKey.Clear();
        }

        private static Dictionary<string, HardwareMonitorNode> GetSensorLeafByKey()
        {
            return SensorLeafByKey;
        }

        /// <summary>
        /// Clears the static key-to-leaf-node map in place.
        /// </summary>
        private static void ClearSensorLeafByKey(Dictionary<string, HardwareMonitorNode> sensorLeafByKey)
        {
            sensorLeafByKey.Clear();
        }

        private static Dictionary<string, HardwareMonitorNode> GetTreeNodeByKey()
        {
            return TreeNodeByKey;
        }

        private static string EmptyString()
        {
            return string.Empty;
        }

        /// <summary>
        /// The Computer comes from the shared collector, so all views enumerate the same hardware
        /// list.
        /// </summary>
        private static Computer GetComputer(HardwareDataCollector monitor)
        {
            return monitor.Computer;
        }

        private static IList<IHardware> GetHardwareItems(Computer computer)
        {
            return computer.Hardware;
        }

        /// <summary>
        /// Forwards to UpdateAllHardwareRecursive, which takes the top-level hardware items as its
        /// input.
        /// </summary>
        private static void UpdateHardware(IEnumerable<IHardware> hardwareItems) => UpdateAllHardwareRecursive(hardwareItems);

        /// <summary>
        /// Same call with the same arguments as ResyncSensors; the two differ only in name.
        /// </summary>
        private static void RefreshSensorsIfHardwareChanged(IEnumerable<IHardware> hardwareItems, List<SensorDisplay> sensorDisplays, HashSet<string> knownSensorKeys)
        {
            ResyncSensorsFromHardware(hardwareItems, sensorDisplays, knownSensorKeys);
        }

        private static void RebuildSensorTreeOf(AboutV view)
        {
            view.RebuildSensorTree();
        }

        /// <summary>
        /// Pair this with GetLastSensorDiscoveryUtc in GetTimeBetween(now, last). Swapping the
        /// arguments gives a negative span, for which IsAtLeast returns false.
        /// </summary>
        private static DateTime GetUtcNow() => DateTime.UtcNow;

        private static DateTime GetLastSensorDiscoveryUtc(AboutV view) => view._lastSensorDiscoveryUtc;

        private static TimeSpan GetTimeBetween(DateTime later, DateTime earlier) => later - earlier;

        private static TimeSpan GetSensorDiscoveryInterval() => SensorDiscoveryInterval;

        /// <summary>
        /// Uses &gt;=, so a span exactly equal to the limit already counts. For example, with a 5 s
        /// interval, both 5 s and 6 s elapsed return true, and 4.9 s returns false.
        /// </summary>
        private static bool IsAtLeast(TimeSpan value, TimeSpan limit) => value >= limit;

        /// <summary>
        /// One lock object per view guards its sensor data; EnterLock and ExitLock must be used on
        /// this same object.
        /// </summary>
        private static object GetSensorDataSync(AboutV view) => view._sensorDataSync;

        /// <summary>
        /// Monitor.Enter requires lockTaken to be false on entry and sets it to true only once the
        /// lock is held. Callers should call ExitLock only when it came back true.
        /// </summary>
        private static void EnterLock(object lockObject, ref bool lockTaken) => Monitor.Enter(lockObject, ref lockTaken);

        /// <summary>
        /// Returns the same singleton as GetDataCollector and GetCollectorForSignature.
        /// </summary>
        private static HardwareDataCollector GetCollectorForRefresh() => HardwareDataCollector.Instance;

        private static Computer GetRefreshComputer(HardwareDataCollector monitor) => monitor.Computer;

        private static IList<IHardware> GetRefreshHardware(Computer computer) => computer.Hardware;

        private static List<SensorDisplay> GetSensorDisplaysForRefresh() => sensorDisplays;

        private static HashSet<string> GetKnownSensorKeysForRefresh() => knownSensorKeys;

        private static void ResyncSensors(IEnumerable<IHardware> hardwareItems, List<SensorDisplay> displays, HashSet<string> keys) => ResyncSensorsFromHardware(hardwareItems, displays, keys);

        /// <summary>
        /// Monitor.Exit throws SynchronizationLockException if the current thread does not hold the
        /// lock, so it belongs only after a successful EnterLock.
        /// </summary>
        private static void ExitLock(object lockObject) => Monitor.Exit(lockObject);

        /// <summary>
        /// Builds a new list of the same SensorDisplay references. It can be walked while the
        /// source list changes, whereas a List enumerator throws once its list is modified.
        /// </summary>
        private static List<SensorDisplay> ToSensorDisplayList(IEnumerable<SensorDisplay> displays) => displays.ToList();

        private static Dictionary<int, float> CreateSlotTemperatureMap() => new Dictionary<int, float>();

        private static List<float> CreateFloatList() => new List<float>();

        /// <summary>
        /// List&lt;T&gt;.Enumerator is also a struct and is passed by ref through
        /// MoveNextSensorDisplay and DisposeSensorDisplayEnumerator for the same reason as the
        /// queue enumerator.
        /// </summary>
        private static List<SensorDisplay>.Enumerator GetSensorDisplayEnumerator(List<SensorDisplay> displays) => displays.GetEnumerator();

        private static SensorDisplay CurrentSensorDisplay(ref List<SensorDisplay>.Enumerator enumerator) => enumerator.Current;

        private static ISensor GetSensor(SensorDisplay display) => display.Sensor;

        private static IHardware GetSensorHardware(ISensor sensor) => sensor.Hardware;

        private static HardwareType GetHardwareType(IHardware hardware) => hardware.HardwareType;

        private static string GetHardwareName(IHardware hardware) => hardware.Name;

        private static SensorType GetSensorType(ISensor sensor) => sensor.SensorType;

        /// <summary>
        /// Sensor.Value is a float?, so a sensor with no current reading yields null rather than 0.
        /// </summary>
        private static float? GetSensorValue(ISensor sensor) => sensor.Value;

        /// <summary>
        /// Each ReadingValue-style helper below reads .Value, which throws
        /// InvalidOperationException when HasValue is false. Check with this first.
        /// </summary>
        private static bool HasReading(ref float? reading) => reading.HasValue;

        private static string GetSensorName(ISensor sensor) => sensor.Name;

        private static int CpuLoadPriority(string name) => GetCpuLoadPriority(name);

        /// <summary>
        /// Returns -1 when the text is absent and 0 when the searched value is empty, so a result
        /// of 0 does not by itself mean a real match.
        /// </summary>
        private static int IndexOfText(string text, string value, StringComparison comparison) => text.IndexOf(value, comparison);

        private static float? GetLoadValue(ISensor sensor) => sensor.Value;

        private static float ReadingValue(ref float? reading) => reading.Value;

        private static int CpuClockPriority(string name) => GetCpuClockPriority(name);

        private static bool IsGpu(HardwareType hardwareType) => IsGpuHardware(hardwareType);

        /// <summary>
        /// The == operator compares ordinally and case-sensitively and treats two nulls as equal.
        /// EqualsText instead lets the caller choose the comparison.
        /// </summary>
        private static bool TextEquals(string left, string right) => left == right;

        private static float? GetClockValue(ISensor sensor) => sensor.Value;

        /// <summary>
        /// string.Format applies the current culture. For example, "{0:0.0}" with 3.456f gives
        /// "3.5" under a period-decimal culture and "3,5" under a comma-decimal one.
        /// </summary>
        private static string FormatValue(string format, object value) => string.Format(format, value);

        private static string EmptyText() => string.Empty;

        private static float ClockReadingValue(ref float? reading) => reading.Value;

        private static bool EqualsText(string left, string right, StringComparison comparison) => string.Equals(left, right, comparison);

        /// <summary>
        /// Wraps the float in a one-element float?[] typed as object. WrapGpuReading does the same.
        /// </summary>
        private static object WrapReading(float value) => new float?[] { value };

        private static int GpuMemoryLoadPriority(string name) => GetGpuMemoryLoadPriority(name);

        private static int GpuCoreLoadPriority(string name) => GetGpuCoreLoadPriority(name);

        private static object WrapGpuReading(float value) => new float?[] { value };

        private static float? GetTemperatureValue(ISensor sensor) => sensor.Value;

        private static bool IsValidRamTemperature(string name, float value) => IsValidRamTemperatureReading(name, value);

        private static bool TryGetSlotNumber(string name, ref int slotNumber) => TryExtractSlotNumber(name, out slotNumber);

        /// <summary>
        /// TryGetValue is bridged from out to ref, so on a miss the caller's temperature is
        /// overwritten with 0.
        /// </summary>
        private static bool TryGetSlotTemperature(Dictionary<int, float> temperatures, int slotNumber, ref float temperature) => temperatures.TryGetValue(slotNumber, out temperature);

        private static float TemperatureReadingValue(ref float? reading) => reading.Value;

        private static float? GetSlotSensorValue(ISensor sensor) => sensor.Value;

        private static float SlotReadingValue(ref float? reading) => reading.Value;

        /// <summary>
        /// Indexer assignment overwrites an existing key rather than throwing as Add would. If two
        /// sensors report the same slot number, the last one written wins.
        /// </summary>
        private static void SetSlotTemperature(Dictionary<int, float> temperatures, int slotNumber, float temperature) => temperatures[slotNumber] = temperature;

        private static float? GetFallbackSensorValue(ISensor sensor) => sensor.Value;

        private static float FallbackReadingValue(ref float? reading) => reading.Value;

        private static void AddReading(List<float> readings, float value) => readings.Add(value);

        private static bool MoveNextSensorDisplay(ref List<SensorDisplay>.Enumerator enumerator) => enumerator.MoveNext();

        private static void DisposeSensorDisplayEnumerator(ref List<SensorDisplay>.Enumerator enumerator) => enumerator.Dispose();

        private static float LoadReadingValue(ref float? reading) => reading.Value;

        /// <summary>
        /// Math.Abs on a float cannot overflow; NaN stays NaN.
        /// </summary>
        private static float AbsoluteValue(float value) => Math.Abs(value);

        private static float RamReadingValue(ref float? reading) => reading.Value;

        private static double ClampPercentValue(double value) => ClampPercent(value);

        private static float? QueryWindowsGpuCoreLoad(AboutV view) => view.GetWindowsGpuCoreLoad();

        private static string QueryDeclaredMemoryText(AboutV view) => view.GetDeclaredMemoryText();

        private static string QuerySystemUptimeText() => GetSystemUptimeText();

        private static string QuerySystemProcessCountText(AboutV view) => view.GetSystemProcessCountText();

        private static float? QueryWindowsCpuLoad(AboutV view) => view.GetWindowsCpuLoad();

        /// <summary>
        /// Despite taking a single value, this only returns its absolute value, so the caller must
        /// subtract the two readings first. For example, passing 42.0f - 45.5f gives 3.5f.
        /// </summary>
        private static float AbsoluteDifference(float value) => Math.Abs(value);

        /// <summary>
        /// Where and Select are deferred. The predicate and selector run only when
        /// ToCpuTempSampleList enumerates the chain, and then once per element.
        /// </summary>
        private static IEnumerable<SensorDisplay> WhereSensorDisplays(IEnumerable<SensorDisplay> displays, Func<SensorDisplay, bool> predicate) => displays.Where(predicate);

        private static IEnumerable<CpuTempSample> SelectCpuTempSamples(IEnumerable<SensorDisplay> displays, Func<SensorDisplay, CpuTempSample> selector) => displays.Select(selector);

        private static List<CpuTempSample> ToCpuTempSampleList(IEnumerable<CpuTempSample> samples) => samples.ToList();

        /// <summary>
        /// Both values are forwarded as out arguments, so the caller's mode and path are always
        /// overwritten.
        /// </summary>
        private static void ReadCpuTempMode(ref CpuTempSourceMode mode, ref string path) => CpuTemperatureResolver.ReadModeFromApp(out mode, out path);

        /// <summary>
        /// The result argument is forwarded as out, so it is always overwritten. Read Celsius and
        /// SensorName only after a true return.
        /// </summary>
        private static bool TryResolveCpuTemp(IReadOnlyList<CpuTempSample> samples, CpuTempSourceMode mode, string path, ref CpuTempResolveResult result) => CpuTemperatureResolver.TryResolve(samples, mode, path, out result);

        private static float GetResolvedCelsius(CpuTempResolveResult result) => result.Celsius;

        private static string GetResolvedSensorName(CpuTempResolveResult result) => result.SensorName;

        private static string FormatSourceHint(CpuTempSourceMode mode, string path) => FormatCpuTempSourceHint(mode, path);

        /// <summary>
        /// True for both null and "".
        /// </summary>
        private static bool IsEmptyText(string text) => string.IsNullOrEmpty(text);

        /// <summary>
        /// The single-argument StartsWith compares with the current culture. It throws for a null
        /// prefix, and a null text fails before the call.
        /// </summary>
        private static bool StartsWithText(string text, string prefix) => text.StartsWith(prefix);

        private static DateTime GetLastCpuFallbackProbeUtc(AboutV view) => view._lastCpuFallbackProbeUtc;

        /// <summary>
        /// TimeSpan.FromSeconds accepts fractions, so 2.5 becomes two and a half seconds.
        /// </summary>
        private static TimeSpan SecondsToTimeSpan(double seconds) => TimeSpan.FromSeconds(seconds);

        private static string QueryFallbackCpuClock(AboutV view) => view.GetFallbackCpuClock();

        private static string QueryFallbackCpuTemp(AboutV view) => view.GetFallbackCpuTemp();

        private static float? QueryFallbackCpuLoad(AboutV view) => view.GetFallbackCpuLoad();

        private static bool HasFallbackLoad(ref float? load) => load.HasValue;

        private static float GetCachedFallbackCpuLoad(AboutV view) => view._cachedFallbackCpuLoad;

        /// <summary>
        /// Yields 0 when no fallback load was obtained.
        /// </summary>
        private static float FallbackLoadOrDefault(ref float? load) => load.GetValueOrDefault();

        private static string GetCachedFallbackCpuClock(AboutV view) => view._cachedFallbackCpuClock;

        private static string GetCachedFallbackCpuTemp(AboutV view) => view._cachedFallbackCpuTemp;

        private static MonitorSnapshot CreateMonitorSnapshot() => new MonitorSnapshot();

        /// <summary>
        /// Reads LibreHardwareMonitor's own PawnIO installation check.
        /// </summary>
        private static bool IsPawnIoInstalled() => LibreHardwareMonitor.PawnIo.PawnIo.IsInstalled;

        private static bool GetPawnIoInstallAsked(AboutV view) => view._pawnIoInstallAsked;

        private static float? GetRamUsed(AboutV view) => view.ramUsed;

        private static float? GetRamAvailable(AboutV view) => view.ramAvailable;

        private static bool IsViewDisposed(AboutV view) => view._disposed;

        private static bool NeedsPawnIoPrompt(MonitorSnapshot snapshot) => snapshot.NeedPawnIoPrompt;

        /// <summary>
        /// Title and message come from localized resources, so the prompt follows the UI language.
        /// </summary>
        private static string GetPawnIoMessage() => lanneren.Properties.Langs.lang.PawnIO_NotInstalled_Message;

        private static string GetPawnIoTitle() => lanneren.Properties.Langs.lang.PawnIO_NotInstalled_Title;

        /// <summary>
        /// MessageBox.Show is modal and blocks the calling thread until the user closes it, so it
        /// has to run on the WPF UI thread.
        /// </summary>
        private static WpfMessageBoxResult ShowMessage(string message, string title, WpfMessageBoxButton button, WpfMessageBoxImage image) => WpfMessageBox.Show(message, title, button, image);

        private static void InstallPawnIoFor(AboutV view) => view.InstallPawnIO();

        private static double ReadCpuLoad(AboutV view) => view.CpuLoad;

        /// <summary>
        /// Returns a reference into the snapshot's CpuLoad field, so callers can test or read the
        /// nullable without copying it. The cast throws if the target is not a MonitorSnapshot.
        /// </summary>
        private static ref float? SnapshotCpuLoadRef(object target, IntPtr method, object[] arguments, sbyte[] flags, float[] values)
        {
            return ref ((MonitorSnapshot)target).CpuLoad;
        }

        private static float ValueOrDefault(ref float? value) => value.GetValueOrDefault();

        /// <summary>
        /// Forwards to ShouldUpdateDouble, with the threshold passed straight through.
        /// </summary>
        private static bool ShouldUpdate(double current, double next, double threshold) => ShouldUpdateDouble(current, next, threshold);

        private static float CpuLoadOrDefault(ref float? value) => value.GetValueOrDefault();

        /// <summary>
        /// Read, Snapshot and Write accessors come in sets for each displayed value, so a caller
        /// can compare the view's current value with the new one before assigning to the bound
        /// property.
        /// </summary>
        private static void WriteCpuLoad(AboutV view, double value) => view.CpuLoad = value;

        private static string ReadCpuTemp(AboutV view) => view.CpuTemp;

        private static string SnapshotCpuTemp(MonitorSnapshot snapshot) => snapshot.CpuTemp;

        /// <summary>
        /// With an ordinal comparison, "45 °C" equals "45 °C", null equals null, and null does not
        /// equal "".
        /// </summary>
        private static bool AreEqual(string left, string right, StringComparison comparison) => string.Equals(left, right, comparison);

        private static void WriteCpuTemp(AboutV view, string value) => view.CpuTemp = value;

        private static string ReadCpuTempSourceHint(AboutV view) => view.CpuTempSourceHint;

        private static string SnapshotCpuTempSourceHint(MonitorSnapshot snapshot) => snapshot.CpuTempSourceHint;

        private static string NoSourceHint() => string.Empty;

        private static void WriteCpuTempSourceHint(AboutV view, string value) => view.CpuTempSourceHint = value;

        private static List<CpuTempSample> SnapshotCpuTempSamples(MonitorSnapshot snapshot) => snapshot.CpuTempSamples;

        /// <summary>
        /// The force flag is passed straight to RefreshCpuTempSensorCombo with the sample list.
        /// </summary>
        private static void RefreshCpuTempCombo(AboutV view, IReadOnlyList<CpuTempSample> samples, bool force) => view.RefreshCpuTempSensorCombo(samples, force);

        private static string ReadCpuClock(AboutV view) => view.CpuClock;

        private static string SnapshotCpuClock(MonitorSnapshot snapshot) => snapshot.CpuClock;

        private static void WriteCpuClock(AboutV view, string value) => view.CpuClock = value;

        private static string ReadCpuName(AboutV view) => view.CpuName;

        private static string SnapshotCpuName(MonitorSnapshot snapshot) => snapshot.CpuName;

        private static void WriteCpuName(AboutV view, string value) => view.CpuName = value;

        private static string ReadGpuName(AboutV view) => view.GpuName;

        private static string SnapshotGpuName(MonitorSnapshot snapshot) => snapshot.GpuName;

        private static void WriteGpuName(AboutV view, string value) => view.GpuName = value;

        private static string ReadGpuTemp(AboutV view) => view.GpuTemp;

        private static string SnapshotGpuTemp(MonitorSnapshot snapshot) => snapshot.GpuTemp;

        private static void WriteGpuTemp(AboutV view, string value) => view.GpuTemp = value;

        private static double ReadGpuLoad(AboutV view) => view.GpuLoad;

        /// <summary>
        /// The snapshot's GPU loads are float and the view's are double. The widening conversion on
        /// write is exact.
        /// </summary>
        private static float SnapshotGpuLoad(MonitorSnapshot snapshot) => snapshot.GpuLoad;

        private static void WriteGpuLoad(AboutV view, double value) => view.GpuLoad = value;

        private static double ReadGpuCoreLoad(AboutV view) => view.GpuCoreLoad;

        private static float SnapshotGpuCoreLoad(MonitorSnapshot snapshot) => snapshot.GpuCoreLoad;

        private static void WriteGpuCoreLoad(AboutV view, double value) => view.GpuCoreLoad = value;

        private static double ReadGpuMemoryLoad(AboutV view) => view.GpuMemoryLoad;

        private static float SnapshotGpuMemoryLoad(MonitorSnapshot snapshot) => snapshot.GpuMemoryLoad;

        private static void WriteGpuMemoryLoad(AboutV view, double value) => view.GpuMemoryLoad = value;

        private static string ReadGpuCoreClock(AboutV view) => view.GpuCoreClock;

        private static string SnapshotGpuCore(MonitorSnapshot snapshot) => snapshot.GpuCore;

        private static void WriteGpuCoreClock(AboutV view, string value) => view.GpuCoreClock = value;

        private static string ReadGpuMemClock(AboutV view) => view.GpuMemClock;

        private static string SnapshotGpuMem(MonitorSnapshot snapshot) => snapshot.GpuMem;

        private static void WriteGpuMemClock(AboutV view, string value) => view.GpuMemClock = value;

        private static string ReadDeclaredMemoryText(AboutV view) => view.DeclaredMemoryText;

        private static string SnapshotDeclaredMemoryText(MonitorSnapshot snapshot) => snapshot.DeclaredMemoryText;

        private static void WriteDeclaredMemoryText(AboutV view, string value) => view.DeclaredMemoryText = value;

        private static string ReadSystemUptimeText(AboutV view) => view.SystemUptimeText;

        private static string SnapshotSystemUptimeText(MonitorSnapshot snapshot) => snapshot.SystemUptimeText;

        private static void WriteSystemUptimeText(AboutV view, string value) => view.SystemUptimeText = value;

        private static string ReadSystemProcessCountText(AboutV view) => view.SystemProcessCountText;

        private static string SnapshotSystemProcessCountText(MonitorSnapshot snapshot) => snapshot.SystemProcessCountText;

        private static void WriteSystemProcessCountText(AboutV view, string value) => view.SystemProcessCountText = value;

        private static Dictionary<int, float> SnapshotRamSlotTemperatures(MonitorSnapshot snapshot) => snapshot.RamSlotTemperaturesByNumber;

        private static List<float> SnapshotRamSlotFallback(MonitorSnapshot snapshot) => snapshot.RamSlotTemperatureFallback;

        /// <summary>
        /// The snapshot's own map and list are handed over as read-only interfaces, not copies.
        /// </summary>
        private static void UpdateRamSlots(AboutV view, IReadOnlyDictionary<int, float> temperaturesByNumber, IReadOnlyList<float> fallback) => view.UpdateRamSlotTemperatures(temperaturesByNumber, fallback);

        /// <summary>
        /// Ref accessor for RamUsed with the same cast rule as SnapshotCpuLoadRef.
        /// SnapshotRamAvailableRef mirrors it for RamAvailable.
        /// </summary>
        private static ref float? SnapshotRamUsedRef(object target, IntPtr method, object[] arguments, sbyte[] flags, float[] values)
        {
            return ref ((MonitorSnapshot)target).RamUsed;
        }

        private static bool HasRamReading(ref float? reading) => reading.HasValue;

        private static ref float? SnapshotRamAvailableRef(object target, IntPtr method, object[] arguments, sbyte[] flags, float[] values)
        {
            return ref ((MonitorSnapshot)target).RamAvailable;
        }

        private static float RamUsedValue(ref float? reading) => reading.Value;

        private static float RamAvailableValue(ref float? reading) => reading.Value;

        private static double ReadRamUsagePercent(AboutV view) => view.RamUsagePercent;

        private static void WriteRamUsagePercent(AboutV view, double value) => view.RamUsagePercent = value;

        private static float RamPercentValue(ref float? reading) => reading.Value;

        /// <summary>
        /// Formats two values with the current culture. For example, "{0:F1} / {1:F1}" with 7.5f
        /// and 16f gives "7.5 / 16.0" under a period-decimal culture.
        /// </summary>
        private static string FormatPair(string format, object first, object second) => string.Format(format, first, second);

        private static string ReadRamUsageText(AboutV view) => view.RamUsageText;

        private static void WriteRamUsageText(AboutV view, string value) => view.RamUsageText = value;

        private static string FormatTotal(string format, object value) => string.Format(format, value);

        private static string ReadRamTotal(AboutV view) => view.RamTotal;

        private static void WriteRamTotal(AboutV view, string value) => view.RamTotal = value;

        private static void WriteRamScaleMinText(AboutV view, string value) => view.RamScaleMinText = value;

        private static string FormatScale(string format, object value) => string.Format(format, value);

        private static void WriteRamScaleMidText(AboutV view, string value) => view.RamScaleMidText = value;

        private static void WriteRamScaleMaxText(AboutV view, string value) => view.RamScaleMaxText = value;

        /// <summary>
        /// These chart helpers read the view's properties, not the snapshot, so the sparklines get
        /// whatever values the view currently holds, including ones that were left unchanged.
        /// </summary>
        private static double ReadCpuLoadForSparkline(AboutV view) => view.CpuLoad;

        private static double ReadGpuCoreLoadForSparkline(AboutV view) => view.GpuCoreLoad;

        private static double ReadGpuMemoryLoadForSparkline(AboutV view) => view.GpuMemoryLoad;

        private static double ReadRamUsageForSparkline(AboutV view) => view.RamUsagePercent;

        private static void UpdateUsageCharts(AboutV view, double cpuLoad, double gpuCoreLoad, double gpuMemoryLoad, double ramUsage) => view.UpdateUsageSparklines(cpuLoad, gpuCoreLoad, gpuMemoryLoad, ramUsage);

        private static string ReadCpuTempForSparkline(AboutV view) => view.CpuTemp;

        private static string ReadGpuTempForSparkline(AboutV view) => view.GpuTemp;

        /// <summary>
        /// Temperatures reach the charts as display text, not numbers.
        /// </summary>
        private static void UpdateTempCharts(AboutV view, string cpuText, string gpuText) => view.UpdateTempSparklines(cpuText, gpuText);

        private static bool IsDisposedForRefresh(AboutV view) => view._disposed;

        /// <summary>
        /// UIElement.IsVisible is false when the element or any ancestor is hidden or collapsed, or
        /// when it is not in a displayed visual tree.
        /// </summary>
        private static bool IsElementVisible(UIElement element) => element.IsVisible;

        /// <summary>
        /// Returns the static flag shared by all AboutV instances.
        /// </summary>
        private static bool IsSensorsInitialized()
        {
            return sensorsInitialized;
        }

        private static bool SnapshotDidDiscoverSensors(MonitorSnapshot snapshot) => snapshot.DidDiscoverSensors;

        private static HardwareDataCollector GetCollectorForSignature() => HardwareDataCollector.Instance;

        private static Computer GetSignatureComputer(HardwareDataCollector monitor) => monitor.Computer;

        private static IList<IHardware> GetSignatureHardware(Computer computer) => computer.Hardware;

        private static string EmptySignature() => string.Empty;

        /// <summary>
        /// Signatures are plain strings, so a change in hardware structure or sensor tree can be
        /// detected with an ordinary string comparison. EmptySignature supplies the "" used when
        /// nothing has been built.
        /// </summary>
        private static string GetHardwareStructureSignature(IEnumerable<IHardware> hardwareItems) => BuildHardwareStructureSignature(hardwareItems);

        private static string GetSensorTreeSignature(IEnumerable<IHardware> hardwareItems)
        {
            return BuildSensorTreeSignature(hardwareItems);
        }

        /// <summary>
        /// Returns the view's observable root collection itself.
        /// </summary>
        private static ObservableCollection<HardwareMonitorNode> GetSensorTreeRoots(AboutV view) => view.SensorTreeRoots;
    }
}
