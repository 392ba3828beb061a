/*
 * Supplies one-step static helpers for the AboutV sensor tree, each doing exactly one thing:
 * advancing, reading or disposing an enumerator, reading or writing a HardwareMonitorNode
 * property, or reading, storing into, or removing from a lookup table. The tables reached here
 * (SensorLeafByKey, TreeNodeByKey, SensorInstanceByKey, TreeExpansionState, SharedSensorTreeLeaves
 * and SharedSensorTreeRoots) are read from static methods with no instance, so they are static,
 * and every AboutV instance shares the same sensor tree state. Helpers that need instance members
 * take the AboutV as their first argument and forward to it. The prefixes group the helpers by the
 * tree operation they serve: indexing leaves by stable key, syncing against the collector's
 * hardware, building and removing nodes, and saving or restoring expansion state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using lanneren.Core;

namespace lanneren.SolvoVia.View
{
    public partial class AboutV : UserControl, INotifyPropertyChanged, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        private static void CallIndexTreeNodes(IEnumerable<HardwareMonitorNode> a)
        {
            IndexTreeNodes(a);
        }

        /// <summary>
        /// Takes the non-generic IEnumerator so one helper can advance any enumerator. A false
        /// return means the sequence is exhausted, and Current must not be read after that.
        /// </summary>
        private static bool IndexMoveNext(System.Collections.IEnumerator a)
        {
            return a.MoveNext();
        }

        private static void IndexDisposeEnumerator(IDisposable a)
        {
            a.Dispose();
        }

        /// <summary>
        /// The returned map is the single static instance, so filling or clearing it changes what
        /// every AboutV sees.
        /// </summary>
        private static Dictionary<string, HardwareMonitorNode> IndexGetSensorLeafByKey()
        {
            return SensorLeafByKey;
        }

        /// <summary>
        /// Clear empties the existing map rather than replacing it, so every holder of this
        /// reference sees it empty afterwards.
        /// </summary>
        private static void IndexClearLeafMap(Dictionary<string, HardwareMonitorNode> a)
        {
            a.Clear();
        }

        private static List<HardwareMonitorNode> IndexGetSharedLeaves()
        {
            return SharedSensorTreeLeaves;
        }

        /// <summary>
        /// List&lt;T&gt;.Enumerator is a struct. The caller must keep the returned value in one
        /// variable and pass it by ref to IndexCurrentLeaf, IndexLeafMoveNext and
        /// IndexLeafDisposeEnumerator; passing a copy would advance the copy while Current stayed
        /// put.
        /// </summary>
        private static List<HardwareMonitorNode>.Enumerator IndexGetLeafEnumerator(List<HardwareMonitorNode> a)
        {
            return a.GetEnumerator();
        }

        /// <summary>
        /// Valid only after IndexLeafMoveNext has returned true. Before the first move or past the
        /// end, a List enumerator yields default, which is null for this reference type.
        /// </summary>
        private static HardwareMonitorNode IndexCurrentLeaf(ref List<HardwareMonitorNode>.Enumerator a)
        {
            return a.Current;
        }

        /// <summary>
        /// May be null or empty until IndexSetStableKey has stored a derived key on the node.
        /// </summary>
        private static string IndexGetStableKey(HardwareMonitorNode a)
        {
            return a.StableSensorKey;
        }

        /// <summary>
        /// Treats null and "" alike, so either one sends the caller on to derive a key. A key made
        /// only of spaces counts as present.
        /// </summary>
        private static bool IndexIsKeyEmpty(string a)
        {
            return string.IsNullOrEmpty(a);
        }

        private static LibreHardwareMonitor.Hardware.ISensor IndexGetSensorRef(HardwareMonitorNode a)
        {
            return a.SensorRef;
        }

        /// <summary>
        /// Derives the key from the live sensor, for use when the node does not yet carry one.
        /// </summary>
        private static string IndexCallGetSensorStableKey(LibreHardwareMonitor.Hardware.ISensor a)
        {
            return GetSensorStableKey(a);
        }

        /// <summary>
        /// Stores the derived key on the node so later reads of StableSensorKey can use it instead
        /// of deriving it again.
        /// </summary>
        private static void IndexSetStableKey(HardwareMonitorNode a, string b)
        {
            a.StableSensorKey = b;
        }

        /// <summary>
        /// Reads the same property as IndexGetStableKey, typically after IndexSetStableKey has run.
        /// </summary>
        private static string IndexReadStableKey(HardwareMonitorNode a)
        {
            return a.StableSensorKey;
        }

        /// <summary>
        /// Indexer assignment adds a missing key and replaces an existing one. If two leaves share
        /// a key, the one stored last wins; a null key throws ArgumentNullException.
        /// </summary>
        private static void IndexStoreLeaf(Dictionary<string, HardwareMonitorNode> a, string b, HardwareMonitorNode c)
        {
            a[b] = c;
        }

        /// <summary>
        /// Passed by ref so the caller's enumerator advances. It throws InvalidOperationException
        /// if the list was changed after the enumerator was created.
        /// </summary>
        private static bool IndexLeafMoveNext(ref List<HardwareMonitorNode>.Enumerator a)
        {
            return a.MoveNext();
        }

        private static void IndexLeafDisposeEnumerator(ref List<HardwareMonitorNode>.Enumerator a)
        {
            a.Dispose();
        }

        /// <summary>
        /// Static code can read the private field of any AboutV passed in. This lets the sync path
        /// check whether that instance has been disposed.
        /// </summary>
        private static bool SyncIsDisposed(AboutV a)
        {
            return a._disposed;
        }

        /// <summary>
        /// Reads the static Instance property afresh on each call; nothing is cached here.
        /// </summary>
        private static HardwareDataCollector SyncGetCollector()
        {
            return HardwareDataCollector.Instance;
        }

        private static LibreHardwareMonitor.Hardware.Computer SyncGetComputer(HardwareDataCollector a)
        {
            return a.Computer;
        }

        /// <summary>
        /// Returns the Computer's Hardware list as it is, before any duplicate filtering.
        /// </summary>
        private static IList<LibreHardwareMonitor.Hardware.IHardware> SyncGetHardwareList(LibreHardwareMonitor.Hardware.Computer a)
        {
            return a.Hardware;
        }

        /// <summary>
        /// Ordinal comparison is case-sensitive and culture-independent, so "Cpu" and "cpu" are
        /// different keys.
        /// </summary>
        private static StringComparer SyncGetOrdinalComparer()
        {
            return StringComparer.Ordinal;
        }

        /// <summary>
        /// The set compares by the comparer it is given; built with SyncGetOrdinalComparer,
        /// Contains and Add treat keys case-sensitively.
        /// </summary>
        private static HashSet<string> SyncCreateKeySet(IEqualityComparer<string> a)
        {
            return new HashSet<string>(a);
        }

        private static IList<LibreHardwareMonitor.Hardware.IHardware> SyncCallGetDistinctHardware(IEnumerable<LibreHardwareMonitor.Hardware.IHardware> a)
        {
            return GetDistinctHardware(a);
        }

        private static IEnumerator<LibreHardwareMonitor.Hardware.IHardware> SyncGetHardwareEnumerator(IEnumerable<LibreHardwareMonitor.Hardware.IHardware> a)
        {
            return a.GetEnumerator();
        }

        private static LibreHardwareMonitor.Hardware.IHardware SyncCurrentHardware(IEnumerator<LibreHardwareMonitor.Hardware.IHardware> a)
        {
            return a.Current;
        }

        /// <summary>
        /// Bridges static code to the instance method. HashSet is a reference type, so any keys the
        /// callee adds to c are visible to the caller afterwards.
        /// </summary>
        private static void SyncCallSyncSensorLeavesForHardware(AboutV a, LibreHardwareMonitor.Hardware.IHardware b, HashSet<string> c)
        {
            a.SyncSensorLeavesForHardware(b, c);
        }

        private static bool SyncHardwareMoveNext(System.Collections.IEnumerator a)
        {
            return a.MoveNext();
        }

        private static void SyncHardwareDisposeEnumerator(IDisposable a)
        {
            a.Dispose();
        }

        private static Dictionary<string, HardwareMonitorNode> SyncGetSensorLeafByKey()
        {
            return SensorLeafByKey;
        }

        /// <summary>
        /// KeyCollection is a live view over the dictionary, not a copy; it reflects later adds and
        /// removes.
        /// </summary>
        private static Dictionary<string, HardwareMonitorNode>.KeyCollection SyncGetLeafKeys(Dictionary<string, HardwareMonitorNode> a)
        {
            return a.Keys;
        }

        /// <summary>
        /// ToList takes a snapshot of the keys. With keys A, B, C the list is [A, B, C]; removing B
        /// from the map later leaves the list unchanged, so walking it while calling
        /// RemoveSensorLeaf never enumerates the dictionary itself.
        /// </summary>
        private static List<string> SyncToKeyList(IEnumerable<string> a)
        {
            return a.ToList<string>();
        }

        private static List<string>.Enumerator SyncGetKeyEnumerator(List<string> a)
        {
            return a.GetEnumerator();
        }

        /// <summary>
        /// Passed by ref for the same reason as IndexCurrentLeaf: a copied struct enumerator would
        /// not see the caller's position.
        /// </summary>
        private static string SyncCurrentKey(ref List<string>.Enumerator a)
        {
            return a.Current;
        }

        /// <summary>
        /// Lookup uses the set's own comparer, ordinal when the set comes from SyncCreateKeySet
        /// with the ordinal comparer.
        /// </summary>
        private static bool SyncKeySetContains(HashSet<string> a, string b)
        {
            return a.Contains(b);
        }

        /// <summary>
        /// Forwards a single key to the instance's RemoveSensorLeaf.
        /// </summary>
        private static void SyncCallRemoveSensorLeaf(AboutV a, string b)
        {
            a.RemoveSensorLeaf(b);
        }

        private static bool SyncKeyMoveNext(ref List<string>.Enumerator a)
        {
            return a.MoveNext();
        }

        private static void SyncKeyDisposeEnumerator(ref List<string>.Enumerator a)
        {
            a.Dispose();
        }

        private static List<HardwareMonitorNode> SyncGetSharedLeaves()
        {
            return SharedSensorTreeLeaves;
        }

        /// <summary>
        /// Clears the shared static list in place, emptying it for every AboutV instance.
        /// </summary>
        private static void SyncClearLeaves(List<HardwareMonitorNode> a)
        {
            a.Clear();
        }

        /// <summary>
        /// SensorTreeRoots belongs to this instance, unlike the static shared roots collection.
        /// </summary>
        private static ObservableCollection<HardwareMonitorNode> SyncGetSensorTreeRoots(AboutV a)
        {
            return a.SensorTreeRoots;
        }

        /// <summary>
        /// Forwards the given root nodes to the instance's CollectSensorLeaves.
        /// </summary>
        private static void SyncCallCollectSensorLeaves(AboutV a, IEnumerable<HardwareMonitorNode> b)
        {
            a.CollectSensorLeaves(b);
        }

        private static void SyncCallApplySensorTreeFilter(AboutV a)
        {
            a.ApplySensorTreeFilter();
        }

        /// <summary>
        /// Returns this instance's height mode, so the caller can decide whether a fit-height
        /// remeasure is needed.
        /// </summary>
        private static SensorPanelHeightMode SyncGetPanelHeightMode(AboutV a)
        {
            return a._sensorPanelHeightMode;
        }

        /// <summary>
        /// Only schedules the remeasure on the instance; the measuring itself happens elsewhere.
        /// </summary>
        private static void SyncCallScheduleRemeasure(AboutV a)
        {
            a.ScheduleSensorTreeFitHeightRemeasure();
        }

        private static string HardwareCallGetNodeKey(LibreHardwareMonitor.Hardware.IHardware a)
        {
            return GetHardwareNodeKey(a);
        }

        private static Dictionary<string, HardwareMonitorNode> HardwareGetTreeNodeByKey()
        {
            return TreeNodeByKey;
        }

        /// <summary>
        /// On a miss, TryGetValue writes null into c, discarding whatever the caller had there, so
        /// the return value must be checked before c is used.
        /// </summary>
        private static bool HardwareTryGetNode(Dictionary<string, HardwareMonitorNode> a, string b, ref HardwareMonitorNode c)
        {
            return a.TryGetValue(b, out c);
        }

        private static LibreHardwareMonitor.Hardware.ISensor[] HardwareGetSensors(LibreHardwareMonitor.Hardware.IHardware a)
        {
            return a.Sensors;
        }

        /// <summary>
        /// Turns the raw sensor array into a List whose Count HardwareSensorCount can read.
        /// </summary>
        private static List<LibreHardwareMonitor.Hardware.ISensor> HardwareCallGetDistinctSensors(LibreHardwareMonitor.Hardware.ISensor[] a)
        {
            return GetDistinctSensors(a);
        }

        private static int HardwareSensorCount(List<LibreHardwareMonitor.Hardware.ISensor> a)
        {
            return a.Count;
        }

        /// <summary>
        /// GroupBy is deferred and runs only when the result is enumerated. Groups come out in the
        /// order their keys first appear, and a null key forms a group of its own.
        /// </summary>
        private static IEnumerable<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>> HardwareGroupSensors(IEnumerable<LibreHardwareMonitor.Hardware.ISensor> a, Func<LibreHardwareMonitor.Hardware.ISensor, string> b)
        {
            return a.GroupBy<LibreHardwareMonitor.Hardware.ISensor, string>(b);
        }

        /// <summary>
        /// OrderBy is stable. If groups X and Y have rank 0 and Z has rank 1, the result is X, Y,
        /// Z, with X before Y in first-appearance order.
        /// </summary>
        private static IOrderedEnumerable<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>> HardwareOrderGroupsByRank(IEnumerable<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>> a, Func<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>, int> b)
        {
            return a.OrderBy<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>, int>(b);
        }

        private static IEnumerator<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>> HardwareGetGroupEnumerator(IEnumerable<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>> a)
        {
            return a.GetEnumerator();
        }

        private static IGrouping<string, LibreHardwareMonitor.Hardware.ISensor> HardwareCurrentGroup(IEnumerator<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>> a)
        {
            return a.Current;
        }

        /// <summary>
        /// Reads the same Key as HardwareReadGroupKey; the two are interchangeable.
        /// </summary>
        private static string HardwareGroupKey(IGrouping<string, LibreHardwareMonitor.Hardware.ISensor> a)
        {
            return a.Key;
        }

        /// <summary>
        /// C# concatenation treats a null part as empty, so ("a", null, "b") gives "ab" rather than
        /// throwing.
        /// </summary>
        private static string HardwareConcat3(string a, string b, string c)
        {
            return a + b + c;
        }

        private static string HardwareReadGroupKey(IGrouping<string, LibreHardwareMonitor.Hardware.ISensor> a)
        {
            return a.Key;
        }

        /// <summary>
        /// String == is ordinal and case-sensitive. Two nulls are equal, but null and "" are not.
        /// </summary>
        private static bool HardwareKeysEqual(string a, string b)
        {
            return a == b;
        }

        /// <summary>
        /// Runs a fresh grouping pass over the sequence; nothing from an earlier GroupBy call is
        /// reused.
        /// </summary>
        private static IEnumerable<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>> HardwareRegroupSensors(IEnumerable<LibreHardwareMonitor.Hardware.ISensor> a, Func<LibreHardwareMonitor.Hardware.ISensor, string> b)
        {
            return a.GroupBy<LibreHardwareMonitor.Hardware.ISensor, string>(b);
        }

        private static IOrderedEnumerable<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>> HardwareOrderGroupsByKey(IEnumerable<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>> a, Func<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>, string> b)
        {
            return a.OrderBy<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>, string>(b);
        }

        /// <summary>
        /// Compares by character code while ignoring case, independent of culture.
        /// </summary>
        private static StringComparer HardwareGetIgnoreCaseComparer()
        {
            return StringComparer.OrdinalIgnoreCase;
        }

        /// <summary>
        /// With OrdinalIgnoreCase, "Fan 1" sorts before "fan 2", and names that differ only in case
        /// keep their input order because OrderBy is stable.
        /// </summary>
        private static IOrderedEnumerable<LibreHardwareMonitor.Hardware.ISensor> HardwareOrderSensors(IEnumerable<LibreHardwareMonitor.Hardware.ISensor> a, Func<LibreHardwareMonitor.Hardware.ISensor, string> b, IComparer<string> c)
        {
            return a.OrderBy<LibreHardwareMonitor.Hardware.ISensor, string>(b, c);
        }

        private static IEnumerator<LibreHardwareMonitor.Hardware.ISensor> HardwareGetSensorEnumerator(IEnumerable<LibreHardwareMonitor.Hardware.ISensor> a)
        {
            return a.GetEnumerator();
        }

        private static LibreHardwareMonitor.Hardware.ISensor HardwareCurrentSensor(IEnumerator<LibreHardwareMonitor.Hardware.ISensor> a)
        {
            return a.Current;
        }

        /// <summary>
        /// Forwards to the instance's EnsureSensorLeaf. The key set d is the same object the caller
        /// holds, so additions made there remain visible.
        /// </summary>
        private static void HardwareCallEnsureSensorLeaf(AboutV a, HardwareMonitorNode b, LibreHardwareMonitor.Hardware.ISensor c, HashSet<string> d)
        {
            a.EnsureSensorLeaf(b, c, d);
        }

        private static bool HardwareSensorMoveNext(System.Collections.IEnumerator a)
        {
            return a.MoveNext();
        }

        /// <summary>
        /// Disposing a LINQ iterator releases its state; the caller should dispose even when it
        /// stops early.
        /// </summary>
        private static void HardwareSensorDisposeEnumerator(IDisposable a)
        {
            a.Dispose();
        }

        private static bool HardwareGroupMoveNext(System.Collections.IEnumerator a)
        {
            return a.MoveNext();
        }

        private static void HardwareGroupDisposeEnumerator(IDisposable a)
        {
            a.Dispose();
        }

        /// <summary>
        /// Returns the child hardware array as it is; HardwareCallGetDistinctHardware then filters
        /// it.
        /// </summary>
        private static LibreHardwareMonitor.Hardware.IHardware[] HardwareGetSubHardware(LibreHardwareMonitor.Hardware.IHardware a)
        {
            return a.SubHardware;
        }

        private static IList<LibreHardwareMonitor.Hardware.IHardware> HardwareCallGetDistinctHardware(IEnumerable<LibreHardwareMonitor.Hardware.IHardware> a)
        {
            return GetDistinctHardware(a);
        }

        private static IEnumerator<LibreHardwareMonitor.Hardware.IHardware> HardwareGetSubHardwareEnumerator(IEnumerable<LibreHardwareMonitor.Hardware.IHardware> a)
        {
            return a.GetEnumerator();
        }

        private static LibreHardwareMonitor.Hardware.IHardware HardwareCurrentSubHardware(IEnumerator<LibreHardwareMonitor.Hardware.IHardware> a)
        {
            return a.Current;
        }

        /// <summary>
        /// Calls SyncSensorLeavesForHardware again for a sub-hardware item with the same key set,
        /// so leaves of nested hardware are recorded alongside their parent's.
        /// </summary>
        private static void HardwareCallSyncSubHardware(AboutV a, LibreHardwareMonitor.Hardware.IHardware b, HashSet<string> c)
        {
            a.SyncSensorLeavesForHardware(b, c);
        }

        private static bool HardwareSubHardwareMoveNext(System.Collections.IEnumerator a)
        {
            return a.MoveNext();
        }

        private static void HardwareSubHardwareDisposeEnumerator(IDisposable a)
        {
            a.Dispose();
        }

        private static string LeafCallGetSensorStableKey(LibreHardwareMonitor.Hardware.ISensor a)
        {
            return GetSensorStableKey(a);
        }

        /// <summary>
        /// HashSet.Add returns false when the key is already present under the set's comparer,
        /// which lets a caller spot a sensor whose stable key repeats.
        /// </summary>
        private static bool LeafAddKey(HashSet<string> a, string b)
        {
            return a.Add(b);
        }

        private static Dictionary<string, LibreHardwareMonitor.Hardware.ISensor> LeafGetSensorInstanceByKey()
        {
            return SensorInstanceByKey;
        }

        /// <summary>
        /// Indexer assignment replaces an existing entry, so a later sensor with the same key
        /// overwrites the earlier instance.
        /// </summary>
        private static void LeafStoreSensor(Dictionary<string, LibreHardwareMonitor.Hardware.ISensor> a, string b, LibreHardwareMonitor.Hardware.ISensor c)
        {
            a[b] = c;
        }

        private static Dictionary<string, HardwareMonitorNode> LeafGetSensorLeafByKey()
        {
            return SensorLeafByKey;
        }

        /// <summary>
        /// On a miss c becomes null, as in HardwareTryGetNode.
        /// </summary>
        private static bool LeafTryGetNode(Dictionary<string, HardwareMonitorNode> a, string b, ref HardwareMonitorNode c)
        {
            return a.TryGetValue(b, out c);
        }

        /// <summary>
        /// Points an existing leaf at the current sensor object instead of building a new node.
        /// </summary>
        private static void LeafSetSensorRef(HardwareMonitorNode a, LibreHardwareMonitor.Hardware.ISensor b)
        {
            a.SensorRef = b;
        }

        /// <summary>
        /// Reads NodeKey from the node passed in, the same property LeafGetNodeKey reads.
        /// </summary>
        private static string LeafGetParentKey(HardwareMonitorNode a)
        {
            return a.NodeKey;
        }

        /// <summary>
        /// Builds a leaf from the sensor plus a key string passed as the second argument.
        /// </summary>
        private static HardwareMonitorNode LeafCallCreateSensorNode(LibreHardwareMonitor.Hardware.ISensor a, string b)
        {
            return CreateSensorNode(a, b);
        }

        private static ObservableCollection<HardwareMonitorNode> LeafGetChildren(HardwareMonitorNode a)
        {
            return a.Children;
        }

        /// <summary>
        /// Collection&lt;T&gt;.Add calls the virtual InsertItem. When given an ObservableCollection
        /// through this base type, its override still runs and raises CollectionChanged.
        /// </summary>
        private static void LeafAddChild(Collection<HardwareMonitorNode> a, HardwareMonitorNode b)
        {
            a.Add(b);
        }

        /// <summary>
        /// Adds the key or replaces its entry; a null key throws ArgumentNullException.
        /// </summary>
        private static void LeafStoreNode(Dictionary<string, HardwareMonitorNode> a, string b, HardwareMonitorNode c)
        {
            a[b] = c;
        }

        private static string LeafGetNodeKey(HardwareMonitorNode a)
        {
            return a.NodeKey;
        }

        /// <summary>
        /// Null and "" both count as no key, letting the caller skip the removal.
        /// </summary>
        private static bool RemoveIsKeyEmpty(string a)
        {
            return string.IsNullOrEmpty(a);
        }

        private static Dictionary<string, HardwareMonitorNode> RemoveGetTreeNodeByKey()
        {
            return TreeNodeByKey;
        }

        private static string RemoveGetNodeKey(HardwareMonitorNode a)
        {
            return a.NodeKey;
        }

        private static Dictionary<string, HardwareMonitorNode> RemoveGetSensorLeafByKey()
        {
            return SensorLeafByKey;
        }

        /// <summary>
        /// A miss returns false and sets c to null.
        /// </summary>
        private static bool RemoveTryGetLeaf(Dictionary<string, HardwareMonitorNode> a, string b, ref HardwareMonitorNode c)
        {
            return a.TryGetValue(b, out c);
        }

        /// <summary>
        /// Detaches the node from whichever parent collection holds it, before the map entry is
        /// dropped.
        /// </summary>
        private static void RemoveCallRemoveNodeFromParent(HardwareMonitorNode a)
        {
            RemoveNodeFromParent(a);
        }

        /// <summary>
        /// Returns false when the key is absent instead of throwing, so removing a key twice does
        /// no harm.
        /// </summary>
        private static bool RemoveLeafEntry(Dictionary<string, HardwareMonitorNode> a, string b)
        {
            return a.Remove(b);
        }

        private static string ParentGetNodeKey(HardwareMonitorNode a)
        {
            return a.NodeKey;
        }

        private static bool ParentIsKeyEmpty(string a)
        {
            return string.IsNullOrEmpty(a);
        }

        private static Dictionary<string, HardwareMonitorNode> ParentGetTreeNodeByKey()
        {
            return TreeNodeByKey;
        }

        private static string ParentReadNodeKey(HardwareMonitorNode a)
        {
            return a.NodeKey;
        }

        /// <summary>
        /// Static root collection shared by all instances, used as the starting point when
        /// searching for a node's parent.
        /// </summary>
        private static ObservableCollection<HardwareMonitorNode> ParentGetSharedRoots()
        {
            return SharedSensorTreeRoots;
        }

        /// <summary>
        /// Returns the result of RemoveNodeFromChildren, which reports whether the node was found
        /// and removed.
        /// </summary>
        private static bool ParentCallRemoveNodeFromChildren(IEnumerable<HardwareMonitorNode> a, HardwareMonitorNode b)
        {
            return RemoveNodeFromChildren(a, b);
        }

        /// <summary>
        /// Removing from a collection while this enumerator walks it makes the next MoveNext throw
        /// InvalidOperationException, so a caller must stop enumerating once it has removed a node.
        /// </summary>
        private static IEnumerator<HardwareMonitorNode> ChildrenGetEnumerator(IEnumerable<HardwareMonitorNode> a)
        {
            return a.GetEnumerator();
        }

        private static HardwareMonitorNode ChildrenCurrent(IEnumerator<HardwareMonitorNode> a)
        {
            return a.Current;
        }

        private static ObservableCollection<HardwareMonitorNode> ChildrenGetChildren(HardwareMonitorNode a)
        {
            return a.Children;
        }

        /// <summary>
        /// Removes the first element equal to b and returns false if none is found. Through an
        /// ObservableCollection, the removal raises CollectionChanged.
        /// </summary>
        private static bool ChildrenRemove(Collection<HardwareMonitorNode> a, HardwareMonitorNode b)
        {
            return a.Remove(b);
        }

        /// <summary>
        /// Recurses into a child's children, so a node at any depth below the roots can be found.
        /// </summary>
        private static bool ChildrenCallRemoveNodeFromChildren(IEnumerable<HardwareMonitorNode> a, HardwareMonitorNode b)
        {
            return RemoveNodeFromChildren(a, b);
        }

        private static bool ChildrenMoveNext(System.Collections.IEnumerator a)
        {
            return a.MoveNext();
        }

        private static void ChildrenDisposeEnumerator(IDisposable a)
        {
            a.Dispose();
        }

        private static IEnumerator<HardwareMonitorNode> SaveGetEnumerator(IEnumerable<HardwareMonitorNode> a)
        {
            return a.GetEnumerator();
        }

        private static HardwareMonitorNode SaveCurrent(IEnumerator<HardwareMonitorNode> a)
        {
            return a.Current;
        }

        private static string SaveGetNodeKey(HardwareMonitorNode a)
        {
            return a.NodeKey;
        }

        private static bool SaveIsKeyEmpty(string a)
        {
            return string.IsNullOrEmpty(a);
        }

        /// <summary>
        /// Static map from NodeKey to expanded flag, shared by every instance and read back by the
        /// Restore and Node helpers.
        /// </summary>
        private static Dictionary<string, bool> SaveGetExpansionState()
        {
            return TreeExpansionState;
        }

        private static string SaveReadNodeKey(HardwareMonitorNode a)
        {
            return a.NodeKey;
        }

        private static bool SaveIsExpanded(HardwareMonitorNode a)
        {
            return a.IsExpanded;
        }

        /// <summary>
        /// Indexer assignment overwrites an earlier flag, so saving again records the latest state.
        /// </summary>
        private static void SaveStoreExpanded(Dictionary<string, bool> a, string b, bool c)
        {
            a[b] = c;
        }

        private static ObservableCollection<HardwareMonitorNode> SaveGetChildren(HardwareMonitorNode a)
        {
            return a.Children;
        }

        /// <summary>
        /// A zero count lets the caller skip recursing into leaf nodes.
        /// </summary>
        private static int SaveChildCount(Collection<HardwareMonitorNode> a)
        {
            return a.Count;
        }

        /// <summary>
        /// Recurses so expansion flags are saved for every level of the tree, not only the roots.
        /// </summary>
        private static void SaveCallSaveTreeExpansionState(IEnumerable<HardwareMonitorNode> a)
        {
            SaveTreeExpansionState(a);
        }

        private static bool SaveMoveNext(System.Collections.IEnumerator a)
        {
            return a.MoveNext();
        }

        private static void SaveDisposeEnumerator(IDisposable a)
        {
            a.Dispose();
        }

        private static IEnumerator<HardwareMonitorNode> RestoreGetEnumerator(IEnumerable<HardwareMonitorNode> a)
        {
            return a.GetEnumerator();
        }

        private static HardwareMonitorNode RestoreCurrent(IEnumerator<HardwareMonitorNode> a)
        {
            return a.Current;
        }

        private static string RestoreGetNodeKey(HardwareMonitorNode a)
        {
            return a.NodeKey;
        }

        private static bool RestoreIsKeyEmpty(string a)
        {
            return string.IsNullOrEmpty(a);
        }

        private static Dictionary<string, bool> RestoreGetExpansionState()
        {
            return TreeExpansionState;
        }

        private static string RestoreReadNodeKey(HardwareMonitorNode a)
        {
            return a.NodeKey;
        }

        /// <summary>
        /// On a miss c is set to false. Applying c without checking the return would collapse every
        /// node missing from the table.
        /// </summary>
        private static bool RestoreTryGetExpanded(Dictionary<string, bool> a, string b, ref bool c)
        {
            return a.TryGetValue(b, out c);
        }

        /// <summary>
        /// Applies a stored flag to the node; the node's own code handles any change notification.
        /// </summary>
        private static void RestoreSetExpanded(HardwareMonitorNode a, bool b)
        {
            a.IsExpanded = b;
        }
        private static ObservableCollection<HardwareMonitorNode> RestoreGetChildren(HardwareMonitorNode a)
        {
            return a.Children;
        }

        private static int RestoreChildCount(Collection<HardwareMonitorNode> a)
        {
            return a.Count;
        }

        /// <summary>
        /// Recurses so stored flags reach nested nodes as well as roots.
        /// </summary>
        private static void RestoreCallRestoreTreeExpansionState(IEnumerable<HardwareMonitorNode> a)
        {
            RestoreTreeExpansionState(a);
        }

        private static bool RestoreMoveNext(System.Collections.IEnumerator a)
        {
            return a.MoveNext();
        }

        private static void RestoreDisposeEnumerator(IDisposable a)
        {
            a.Dispose();
        }

        /// <summary>
        /// Derives the identifier string that KeyConcat2 joins with a prefix.
        /// </summary>
        private static string KeyCallFormatHardwareIdentifier(LibreHardwareMonitor.Hardware.IHardware a)
        {
            return FormatHardwareIdentifier(a);
        }

        /// <summary>
        /// Null and "" both count as empty, which lets the caller fall back to another part of the
        /// key.
        /// </summary>
        private static bool KeyIsIdentifierEmpty(string a)
        {
            return string.IsNullOrEmpty(a);
        }

        /// <summary>
        /// Plain concatenation; a null part contributes nothing.
        /// </summary>
        private static string KeyConcat2(string a, string b)
        {
            return a + b;
        }

        private static string NodeCallGetHardwareNodeKey(LibreHardwareMonitor.Hardware.IHardware a)
        {
            return GetHardwareNodeKey(a);
        }

        /// <summary>
        /// Returns a new, unconfigured node; the Node setters below fill in name, key, icon and
        /// flags.
        /// </summary>
        private static HardwareMonitorNode NodeCreate()
        {
            return new HardwareMonitorNode();
        }

        private static string NodeGetHardwareName(LibreHardwareMonitor.Hardware.IHardware a)
        {
            return a.Name;
        }

        private static void NodeSetName(HardwareMonitorNode a, string b)
        {
            a.Name = b;
        }

        private static void NodeSetKey(HardwareMonitorNode a, string b)
        {
            a.NodeKey = b;
        }

        private static LibreHardwareMonitor.Hardware.HardwareType NodeGetHardwareType(LibreHardwareMonitor.Hardware.IHardware a)
        {
            return a.HardwareType;
        }

        /// <summary>
        /// Maps the hardware type to an icon key string that NodeSetIconKey stores.
        /// </summary>
        private static string NodeCallGetHardwareIconKey(LibreHardwareMonitor.Hardware.HardwareType a)
        {
            return GetHardwareIconKey(a);
        }

        private static void NodeSetIconKey(HardwareMonitorNode a, string b)
        {
            a.IconKey = b;
        }

        /// <summary>
        /// Set false for hardware and category nodes; sensor leaves come from CreateSensorNode
        /// instead.
        /// </summary>
        private static void NodeSetIsSensor(HardwareMonitorNode a, bool b)
        {
            a.IsSensor = b;
        }

        private static Dictionary<string, bool> NodeGetExpansionState()
        {
            return TreeExpansionState;
        }

        /// <summary>
        /// A miss sets c to false, so the caller should apply c only when this returns true.
        /// </summary>
        private static bool NodeTryGetExpanded(Dictionary<string, bool> a, string b, ref bool c)
        {
            return a.TryGetValue(b, out c);
        }

        private static void NodeSetExpanded(HardwareMonitorNode a, bool b)
        {
            a.IsExpanded = b;
        }

        /// <summary>
        /// Sets the node's visibility flag directly; filtering code may later change it again.
        /// </summary>
        private static void NodeSetVisibleInTree(HardwareMonitorNode a, bool b)
        {
            a.IsVisibleInTree = b;
        }

        private static LibreHardwareMonitor.Hardware.ISensor[] NodeGetSensors(LibreHardwareMonitor.Hardware.IHardware a)
        {
            return a.Sensors;
        }

        private static List<LibreHardwareMonitor.Hardware.ISensor> NodeCallGetDistinctSensors(LibreHardwareMonitor.Hardware.ISensor[] a)
        {
            return GetDistinctSensors(a);
        }

        private static IEnumerable<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>> NodeGroupSensors(IEnumerable<LibreHardwareMonitor.Hardware.ISensor> a, Func<LibreHardwareMonitor.Hardware.ISensor, string> b)
        {
            return a.GroupBy<LibreHardwareMonitor.Hardware.ISensor, string>(b);
        }

        private static IOrderedEnumerable<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>> NodeOrderGroupsByRank(IEnumerable<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>> a, Func<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>, int> b)
        {
            return a.OrderBy<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>, int>(b);
        }

        private static IEnumerator<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>> NodeGetGroupEnumerator(IEnumerable<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>> a)
        {
            return a.GetEnumerator();
        }

        private static IGrouping<string, LibreHardwareMonitor.Hardware.ISensor> NodeCurrentGroup(IEnumerator<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>> a)
        {
            return a.Current;
        }

        private static string NodeGroupKey(IGrouping<string, LibreHardwareMonitor.Hardware.ISensor> a)
        {
            return a.Key;
        }

        private static string NodeConcat3(string a, string b, string c)
        {
            return a + b + c;
        }

        /// <summary>
        /// Turns a group key into the text shown for a category node.
        /// </summary>
        private static string NodeCallGetCategoryDisplayName(string a)
        {
            return GetCategoryDisplayName(a);
        }

        private static void NodeSetIsCategory(HardwareMonitorNode a, bool b)
        {
            a.IsCategory = b;
        }

        /// <summary>
        /// Ordinal, case-sensitive equality, the same rule as HardwareKeysEqual.
        /// </summary>
        private static bool NodeKeysEqual(string a, string b)
        {
            return a == b;
        }

        /// <summary>
        /// A fresh GroupBy pass that yields groups in the order their keys first appear.
        /// </summary>
        private static IEnumerable<IGrouping<string, LibreHardwareMonitor.Hardware.ISensor>> NodeRegroupSensors(IEnumerable<LibreHardwareMonitor.Hardware.ISensor> a, Func<LibreHardwareMonitor.Hardware.ISensor, string> b)
        {
            return a.GroupBy<LibreHardwareMonitor.Hardware.ISensor, string>(b);
        }
    }
}
