/*
 * Builds lookup tables of raw function-pointer addresses, stored as IntPtr in static array fields
 * of the partial optimizePRO class, plus the one-line static wrappers those tables point at. The
 * wrappers reach Win32 window and process queries, Process members, Path helpers, settings
 * snapshots and App flags, the session queue lock, and the test metrics object. Each Init*Table
 * method allocates one fixed-length array and fills every index with a wrapper's address cast
 * through an exact delegate* signature. A caller must cast an entry back to that same signature
 * before invoking it, so index order and signatures form the contract between these tables and
 * their users. An entry is only usable after its Init method has run.
 */
using System;
using System.Text;
using System.IO;
using LanneRen.Core;
using System.Diagnostics;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using lanneren.Scripts.SystemOpt;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Management;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;

namespace lanneren.Engine
{
    public partial class optimizePRO
    {
        /// <summary>
        /// Fills a 15-slot table whose signatures mix static getters, App and
        /// CancellationTokenSource helpers, and optimizePRO instance calls. Each slot must be
        /// invoked through the same delegate* shape it was cast from here, for example slot 8 as
        /// (optimizePRO, IntPtr) returning bool. Calling through a different shape is undefined
        /// behaviour rather than a catchable error.
        /// </summary>
        private static unsafe void InitSessionLoopTable()
        {
            // A new array replaces the field, so running this again swaps the whole table at once.
            // Code that copied the old array reference keeps using the old pointers.
            IEnumSTOREASSEMBLYINSTALLATIONREFERENCEIAssemblyReferenceDependentAssemblyEntry = new IntPtr[15];
            IEnumSTOREASSEMBLYINSTALLATIONREFERENCEIAssemblyReferenceDependentAssemblyEntry[0] = (IntPtr)(delegate*<Microsoft.UI.Xaml.Application>)&SerializedArgUInt;
            IEnumSTOREASSEMBLYINSTALLATIONREFERENCEIAssemblyReferenceDependentAssemblyEntry[1] = (IntPtr)(delegate*<App, CancellationTokenSource>)&PrivateUsegetInitialLeaseTime;
            IEnumSTOREASSEMBLYINSTALLATIONREFERENCEIAssemblyReferenceDependentAssemblyEntry[2] = (IntPtr)(delegate*<CancellationTokenSource, bool>)&EnsureStategetMonthGenitiveNames;
            IEnumSTOREASSEMBLYINSTALLATIONREFERENCEIAssemblyReferenceDependentAssemblyEntry[3] = (IntPtr)(delegate*<IntPtr>)&getFileNameGlobalResourceContextBestFitCultureInfo;
            IEnumSTOREASSEMBLYINSTALLATIONREFERENCEIAssemblyReferenceDependentAssemblyEntry[4] = (IntPtr)(delegate*<optimizePRO, IntPtr>)&CurrentLeaseTimeCanSkipCSEvaluation;
            IEnumSTOREASSEMBLYINSTALLATIONREFERENCEIAssemblyReferenceDependentAssemblyEntry[5] = (IntPtr)(delegate*<bool>)&dwLowDateTimeAssemblyCultureAttribute;
            IEnumSTOREASSEMBLYINSTALLATIONREFERENCEIAssemblyReferenceDependentAssemblyEntry[6] = (IntPtr)(delegate*<bool>)&getInvariantCultureCompletedSynchronously;
            IEnumSTOREASSEMBLYINSTALLATIONREFERENCEIAssemblyReferenceDependentAssemblyEntry[7] = (IntPtr)(delegate*<bool>)&DomainPolicygetAsUnknown;
            IEnumSTOREASSEMBLYINSTALLATIONREFERENCEIAssemblyReferenceDependentAssemblyEntry[8] = (IntPtr)(delegate*<optimizePRO, IntPtr, bool>)&getCultureTypesStringToHString;
            IEnumSTOREASSEMBLYINSTALLATIONREFERENCEIAssemblyReferenceDependentAssemblyEntry[9] = (IntPtr)(delegate*<void>)&getWasUsedPrefix;
            IEnumSTOREASSEMBLYINSTALLATIONREFERENCEIAssemblyReferenceDependentAssemblyEntry[10] = (IntPtr)(delegate*<void>)&LogRemotingStageSerializable;
            IEnumSTOREASSEMBLYINSTALLATIONREFERENCEIAssemblyReferenceDependentAssemblyEntry[11] = (IntPtr)(delegate*<void>)&getMergeLogicFileFlags;
            IEnumSTOREASSEMBLYINSTALLATIONREFERENCEIAssemblyReferenceDependentAssemblyEntry[12] = (IntPtr)(delegate*<App, CancellationTokenSource>)&ReadBlockAsyncASSEMBLYFLAGS;
            IEnumSTOREASSEMBLYINSTALLATIONREFERENCEIAssemblyReferenceDependentAssemblyEntry[13] = (IntPtr)(delegate*<CancellationTokenSource, CancellationToken>)&NotationExp;
            IEnumSTOREASSEMBLYINSTALLATIONREFERENCEIAssemblyReferenceDependentAssemblyEntry[14] = (IntPtr)(delegate*<optimizePRO, CancellationToken, void>)&getIsNestedgetUseLegacyPathHandling;
        }

        /// <summary>
        /// GetForegroundWindow can return a null handle, for example while the foreground is
        /// switching, so callers compare its result against ForegroundNullHandle.
        /// </summary>
        private static IntPtr QueryForegroundWindow() => GetForegroundWindow();

        private static IntPtr ForegroundNullHandle() => default(IntPtr);

        /// <summary>
        /// The out parameter is exposed as ref so it fits a function-pointer signature. Whatever b
        /// held before is overwritten with the window's process id, and the return value is the
        /// thread id, which is 0 when the window is invalid.
        /// </summary>
        private static uint QueryWindowProcessId(IntPtr a, ref int b) => GetWindowThreadProcessId(a, out b);

        /// <summary>
        /// Process.GetProcessById throws ArgumentException when no process with that id is running,
        /// so a pid read from a window can already be stale by the time it gets here.
        /// </summary>
        private static Process ProcessById(int a) => Process.GetProcessById(a);

        private static string ProcessNameOf(Process a) => a.ProcessName;

        /// <summary>
        /// Reading MainModule can throw, for example when access to the target process is denied or
        /// its bitness differs from the caller's.
        /// </summary>
        private static ProcessModule MainModuleOf(Process a) => a.MainModule;

        private static string ModuleFileNameOf(ProcessModule a) => a.FileName;

        private static int ProcessIdOf(Process a) => a.Id;

        /// <summary>
        /// OpenProcess returns a zero handle on failure, which is why EmptyQueryHandle exists to
        /// compare against. Any non-zero handle must be released with CloseQueryHandle.
        /// </summary>
        private static IntPtr OpenProcessForQuery(uint a, bool b, int c) => OpenProcess(a, b, c);

        private static IntPtr EmptyQueryHandle() => default(IntPtr);

        /// <summary>
        /// The builder's capacity becomes the buffer size that QueryImageName is told about. A
        /// capacity of 260, for example, lets at most 259 characters plus the terminator through.
        /// </summary>
        private static StringBuilder NewPathBuffer(int a) => new StringBuilder(a);

        private static int PathBufferCapacity(StringBuilder a) => a.Capacity;

        /// <summary>
        /// Follows the Win32 contract: on entry d is the buffer size in characters, and on success
        /// it becomes the number of characters written, without the terminator. Flag b set to 0
        /// asks for a Win32 path, while 1 asks for the native device form. The method returns false
        /// on failure and leaves c unreliable.
        /// </summary>
        private static bool QueryImageName(IntPtr a, int b, StringBuilder c, ref int d) => QueryFullProcessImageNameW(a, b, c, ref d);

        /// <summary>
        /// Takes object so it can be invoked with the same builder type through a pointer whose
        /// parameter is typed loosely. The call resolves to the virtual ToString of whatever is
        /// passed.
        /// </summary>
        private static string PathBufferToString(object a) => a.ToString();

        /// <summary>
        /// Every non-zero handle from OpenProcessForQuery needs exactly one call here. Skipping it
        /// leaks a kernel handle, and calling it twice closes a handle value that may already have
        /// been reused.
        /// </summary>
        private static bool CloseQueryHandle(IntPtr a) => CloseHandle(a);

        /// <summary>
        /// Makes the same OpenProcess, buffer, query and close calls as the group above, under
        /// separate names for the image-path call site. The same handle and buffer-size rules
        /// apply.
        /// </summary>
        private static IntPtr OpenProcessForImagePath(uint a, bool b, int c) => OpenProcess(a, b, c);

        private static IntPtr EmptyImagePathHandle() => default(IntPtr);

        private static StringBuilder NewImagePathBuffer(int a) => new StringBuilder(a);

        private static int ImagePathBufferCapacity(StringBuilder a) => a.Capacity;

        private static bool QueryImagePath(IntPtr a, int b, StringBuilder c, ref int d) => QueryFullProcessImageNameW(a, b, c, ref d);

        private static string ImagePathToString(object a) => a.ToString();

        private static bool CloseImagePathHandle(IntPtr a) => CloseHandle(a);

        /// <summary>
        /// Only null and "" count as empty here. A whitespace-only path such as " " passes as
        /// non-empty, unlike IsBlank further down.
        /// </summary>
        private static bool IsPathEmpty(string a) => string.IsNullOrEmpty(a);

        /// <summary>
        /// Path.GetFullPath throws on an empty string and on invalid characters, so a check such as
        /// slot 0 of the path table has to come before it.
        /// </summary>
        private static string FullPathOf(string a) => Path.GetFullPath(a);

        /// <summary>
        /// Path.GetDirectoryName returns null for a root such as "C:\" and for a null argument, so
        /// its result needs a null check before use.
        /// </summary>
        private static string DirectoryOf(string a) => Path.GetDirectoryName(a);

        /// <summary>
        /// Three slots in the order emptiness check, full-path resolution, directory extraction,
        /// each typed on string.
        /// </summary>
        private static unsafe void InitPathTable()
        {
            DynamicPartitionerForIListGetComponentPayloadPath = new IntPtr[3];
            DynamicPartitionerForIListGetComponentPayloadPath[0] = (IntPtr)(delegate*<string, bool>)&IsPathEmpty;
            DynamicPartitionerForIListGetComponentPayloadPath[1] = (IntPtr)(delegate*<string, string>)&FullPathOf;
            DynamicPartitionerForIListGetComponentPayloadPath[2] = (IntPtr)(delegate*<string, string>)&DirectoryOf;
        }

        private static bool IsShellProcess(Process a) => IsWindowsShellImage(a);

        /// <summary>
        /// MainWindowHandle is zero when the process has no visible main window. Process caches the
        /// value until Refresh is called.
        /// </summary>
        private static IntPtr MainWindowOf(Process a) => a.MainWindowHandle;

        private static IntPtr CurrentForegroundWindow() => GetForegroundWindow();

        private static IntPtr EmptyWindowHandle() => default(IntPtr);

        private static bool IsOverlayWindow(IntPtr a) => lanneren.Services.OverlayHudService.IsOverlayHwnd(a);

        private static bool CoversMonitorWithoutCaption(IntPtr a) => WindowCoversMonitorWithoutCaption(a);

        /// <summary>
        /// Six slots: shell test on a Process, its main window, the current foreground window, a
        /// zero handle for comparison, the overlay test and the caption-less monitor-cover test.
        /// </summary>
        private static unsafe void InitFullscreenTable()
        {
            NodeEnumeratorIsCaseInsensitive = new IntPtr[6];
            NodeEnumeratorIsCaseInsensitive[0] = (IntPtr)(delegate*<Process, bool>)&IsShellProcess;
            NodeEnumeratorIsCaseInsensitive[1] = (IntPtr)(delegate*<Process, IntPtr>)&MainWindowOf;
            NodeEnumeratorIsCaseInsensitive[2] = (IntPtr)(delegate*<IntPtr>)&CurrentForegroundWindow;
            NodeEnumeratorIsCaseInsensitive[3] = (IntPtr)(delegate*<IntPtr>)&EmptyWindowHandle;
            NodeEnumeratorIsCaseInsensitive[4] = (IntPtr)(delegate*<IntPtr, bool>)&IsOverlayWindow;
            NodeEnumeratorIsCaseInsensitive[5] = (IntPtr)(delegate*<IntPtr, bool>)&CoversMonitorWithoutCaption;
        }

        /// <summary>
        /// Returns the instance's own array reference, not a copy, so changes to its elements
        /// change the instance's exclude list.
        /// </summary>
        private static string[] ProExcludesOf(optimizePRO a) => a.excludespro;

        private static bool IsHardExcluded(string a, System.Collections.Generic.IEnumerable<string> b) => ProHardExcludes.IsExcluded(a, b);

        /// <summary>
        /// Two slots: slot 0 yields the instance's string array, which can be passed as the
        /// IEnumerable&lt;string&gt; argument of slot 1.
        /// </summary>
        private static unsafe void InitExcludeTable()
        {
            SoapBaseBinaryHasSameLocalValues = new IntPtr[2];
            SoapBaseBinaryHasSameLocalValues[0] = (IntPtr)(delegate*<optimizePRO, string[]>)&ProExcludesOf;
            SoapBaseBinaryHasSameLocalValues[1] = (IntPtr)(delegate*<string, System.Collections.Generic.IEnumerable<string>, bool>)&IsHardExcluded;
        }

        /// <summary>
        /// int.TryParse sets b to 0 and returns false on failure. It accepts a leading sign, so
        /// "-4" parses to -4 and is not rejected here.
        /// </summary>
        private static bool TryParsePid(string a, ref int b) => int.TryParse(a, out b);

        private static Process ProcessForPid(int a) => Process.GetProcessById(a);

        private static void RunProcessCleaner(optimizePRO a, bool b) => a.AgresiveProcessCleanerFC(b);

        /// <summary>
        /// Holds a single slot that runs the instance's aggressive process cleaner with the given
        /// bool.
        /// </summary>
        private static unsafe void InitCleanerTable()
        {
            ITypeCompActualValue = new IntPtr[1];
            ITypeCompActualValue[0] = (IntPtr)(delegate*<optimizePRO, bool, void>)&RunProcessCleaner;
        }

        /// <summary>
        /// Read together with _testSessionEpoch and _testMetrics, these wrappers expose the
        /// instance's session test state.
        /// </summary>
        private static bool IsSessionForced(optimizePRO a) => a._testForceSession;

        private static Process ProcessForTest(int a) => Process.GetProcessById(a);

        private static bool HasProcessExited(Process a) => a.HasExited;

        private static void DisposeObject(IDisposable a) => a.Dispose();

        private static string IntToString(ref int a) => a.ToString();

        private static string FullScreenAppOf(optimizePRO a) => a.FullScreenApp;

        /// <summary>
        /// String == is ordinal and case-sensitive, so "Game.exe" and "game.exe" differ, and two
        /// nulls compare equal.
        /// </summary>
        private static bool StringsEqual(string a, string b) => a == b;

        /// <summary>
        /// Returns a reference to the instance field itself, so the caller can read or update it in
        /// place, for example through Interlocked or ReadVolatile. Only a is used, and the cast
        /// throws InvalidCastException if it is not an optimizePRO.
        /// </summary>
        private static ref int SessionEpochRef(object a, IntPtr b, object[] c, sbyte[] d, int[] e)
        {
            return ref ((optimizePRO)a)._testSessionEpoch;
        }

        /// <summary>
        /// Volatile.Read stops the read from being cached or reordered, so a thread sees an epoch
        /// that another thread updated.
        /// </summary>
        private static int ReadVolatile(ref int a) => Volatile.Read(ref a);

        private static void EnqueueTransition(optimizePRO a, bool b, string c, int d, bool e) => a.EnqueueProSessionTransition(b, c, d, e);

        private static bool IsFullScreenAppOn(optimizePRO a) => a.FullScreenAppONOFF;

        private static string CurrentFullScreenApp(optimizePRO a) => a.FullScreenApp;

        /// <summary>
        /// Has the same body as EnqueueTransition above. Slot 2 of the transition table points at
        /// this one.
        /// </summary>
        private static void EnqueueSessionTransition(optimizePRO a, bool b, string c, int d, bool e) => a.EnqueueProSessionTransition(b, c, d, e);

        /// <summary>
        /// Three slots: the full-screen on/off flag, the current full-screen app name, and the
        /// enqueue call that takes the flag, name, an int and a bool.
        /// </summary>
        private static unsafe void InitTransitionTable()
        {
            getAbbreviatedDayNamesPrepareDelegate = new IntPtr[3];
            getAbbreviatedDayNamesPrepareDelegate[0] = (IntPtr)(delegate*<optimizePRO, bool>)&IsFullScreenAppOn;
            getAbbreviatedDayNamesPrepareDelegate[1] = (IntPtr)(delegate*<optimizePRO, string>)&CurrentFullScreenApp;
            getAbbreviatedDayNamesPrepareDelegate[2] = (IntPtr)(delegate*<optimizePRO, bool, string, int, bool, void>)&EnqueueSessionTransition;
        }

        private static dnm NewDnm() => new dnm();

        /// <summary>
        /// The same lock object guards _proSessionQueueTail, so reading the tail and storing a new
        /// one belong between EnterLock and ExitLock.
        /// </summary>
        private static object QueueSyncOf(optimizePRO a) => a._proSessionQueueSync;

        /// <summary>
        /// Monitor.Enter sets b to true only once the lock is actually taken. The caller must pass
        /// b as false and call ExitLock only when b came back true.
        /// </summary>
        private static void EnterLock(object a, ref bool b) => Monitor.Enter(a, ref b);

        private static Task QueueTailOf(optimizePRO a) => a._proSessionQueueTail;

        /// <summary>
        /// Turns a raw pointer into a Func so it can be passed to ContinueWith. The closure
        /// captures a and b, and each run calls b with a and the antecedent task, so b must point
        /// to a static method shaped (object, Task) returning Task.
        /// </summary>
        private static unsafe Func<Task, Task> CreateContinuation(object a, IntPtr b) => task => ((delegate*<object, Task, Task>)b)(a, task);

        private static CancellationToken NoCancellation() => CancellationToken.None;

        private static TaskScheduler DefaultScheduler() => TaskScheduler.Default;

        /// <summary>
        /// Because the continuation returns a Task, ContinueWith yields Task&lt;Task&gt;. The outer
        /// task finishes as soon as the inner task is returned, not when the inner work ends.
        /// </summary>
        private static Task<Task> ContinueWithTask(Task a, Func<Task, Task> b, CancellationToken c, TaskContinuationOptions d, TaskScheduler e) => a.ContinueWith(b, c, d, e);

        /// <summary>
        /// Unwrap gives a task that completes only when the inner task completes. Storing that as
        /// the new tail lets the next continuation wait for the full previous step.
        /// </summary>
        private static Task UnwrapTask(Task<Task> a) => TaskExtensions.Unwrap(a);

        private static void ExitLock(object a) => Monitor.Exit(a);

        /// <summary>
        /// The metrics getters and setters below copy the current ProSessionEnhancements, suspender
        /// and per-session set state onto the ProSessionTestMetrics object, one field per pair.
        /// </summary>
        private static ProSessionTestMetrics TestMetricsOf(optimizePRO a) => a._testMetrics;

        private static bool IsMetricsSessionActive(ProSessionTestMetrics a) => a.SessionActive;

        private static bool OptimizeStatusOf(optimizePRO a) => a.optimizeSTATUS;

        private static bool FocusAssistAppliedNow() => ProSessionEnhancements.FocusAssistApplied;

        private static void SetMetricsFocusAssist(ProSessionTestMetrics a, bool b) => a.FocusAssist = b;

        private static bool GamePriorityAppliedNow() => ProSessionEnhancements.GamePriorityApplied;

        private static void SetMetricsGamePriority(ProSessionTestMetrics a, bool b) => a.GamePriority = b;

        private static ProcessPriorityClass GamePrioritySetToNow() => ProSessionEnhancements.GamePrioritySetTo;

        /// <summary>
        /// An enum's ToString gives its name, so ProcessPriorityClass.High becomes "High".
        /// </summary>
        private static string PriorityToString(ref ProcessPriorityClass a) => a.ToString();

        private static void SetMetricsGamePriorityLevel(ProSessionTestMetrics a, string b) => a.GamePriorityLevel = b;

        private static int GamePriorityPidNow() => ProSessionEnhancements.GamePriorityPid;

        private static void SetMetricsGamePriorityPid(ProSessionTestMetrics a, int b) => a.GamePriorityPid = b;

        private static bool MmcssAppliedNow() => ProSessionEnhancements.MmcssApplied;

        private static void SetMetricsMmcss(ProSessionTestMetrics a, bool b) => a.Mmcss = b;

        private static string MmcssProfileIdNow() => ProSessionEnhancements.MmcssProfileId;

        private static void SetMetricsMmcssLevel(ProSessionTestMetrics a, string b) => a.MmcssLevel = b;

        private static int SuspendedSessionCountNow() => lanneren.Engine.Management.ProcessSuspender.SuspendedSessionCount;

        private static HashSet<string> SuspendedThisSessionOf(optimizePRO a) => a._suspendedThisSession;

        private static int SuspendedSetCount(HashSet<string> a) => a.Count;

        /// <summary>
        /// Picks the larger of two counts. A suspender count of 3 and a set count of 5, for
        /// example, yield 5.
        /// </summary>
        private static int MaxOf(int a, int b) => Math.Max(a, b);

        private static void SetMetricsSuspendedCount(ProSessionTestMetrics a, int b) => a.SuspendedCount = b;

        private static HashSet<string> KilledThisSessionOf(optimizePRO a) => a._killedThisSession;

        private static int KilledSetCount(HashSet<string> a) => a.Count;

        private static void SetMetricsKilledCount(ProSessionTestMetrics a, int b) => a.KilledCount = b;

        private static bool ExplorerKilledOf(optimizePRO a) => a._explorerKilledThisSession;

        private static void SetMetricsExplorerKilled(ProSessionTestMetrics a, bool b) => a.ExplorerKilled = b;

        private static Microsoft.UI.Xaml.Application CurrentApplication() => Microsoft.UI.Xaml.Application.Current;

        private static LanneRen.Core.Engine.KernelTimer.TimerService TimerServiceOf(App a) => a._timerService;

        private static bool IsTimerActive(LanneRen.Core.Engine.KernelTimer.TimerService a) => a.IsActive;

        /// <summary>
        /// Returns a one-element bool? array holding a, not a boxed bool, so a reader has to take
        /// element 0.
        /// </summary>
        private static object? BoxNullableBool(bool a) => new bool?[1] { a };

        /// <summary>
        /// A null value maps to false, so an unknown state reads as off.
        /// </summary>
        private static bool NullableBoolOrFalse(ref bool? a) => a ?? false;

        private static void SetMetricsKernelTimer(ProSessionTestMetrics a, bool b) => a.KernelTimer = b;

        private static Management.ProSettingsProfile ResolveProfile(string a) => Management.ProSettingsProfileStore.ResolveForProcess(a);

        /// <summary>
        /// Begin and EndRuntime bracket a session. ProfileSettings and ApplySnapshot copy the
        /// resolved profile's snapshot onto the instance's runtime flags, and ReloadFlags reads
        /// them back from the App.
        /// </summary>
        private static void BeginRuntime(Management.ProSettingsProfile a) => Management.ProSessionRuntime.Begin(a);

        private static Management.ProSettingsSnapshot ProfileSettings(Management.ProSettingsProfile a) => a.Settings;

        private static void ApplySnapshot(optimizePRO a, Management.ProSettingsSnapshot b) => a.ApplySnapshotToRuntimeFlags(b);

        private static void EndRuntime() => Management.ProSessionRuntime.End();

        private static void ReloadFlags(optimizePRO a) => a.ReloadRuntimeFlagsFromApp();

        /// <summary>
        /// Six slots in session order: resolve the profile for a process name, begin runtime, read
        /// settings, apply the snapshot, end runtime, then reload flags from the App.
        /// </summary>
        private static unsafe void InitProfileTable()
        {
            AssemblyMetadataAttributeLocal = new IntPtr[6];
            AssemblyMetadataAttributeLocal[0] = (IntPtr)(delegate*<string, Management.ProSettingsProfile>)&ResolveProfile;
            AssemblyMetadataAttributeLocal[1] = (IntPtr)(delegate*<Management.ProSettingsProfile, void>)&BeginRuntime;
            AssemblyMetadataAttributeLocal[2] = (IntPtr)(delegate*<Management.ProSettingsProfile, Management.ProSettingsSnapshot>)&ProfileSettings;
            AssemblyMetadataAttributeLocal[3] = (IntPtr)(delegate*<optimizePRO, Management.ProSettingsSnapshot, void>)&ApplySnapshot;
            AssemblyMetadataAttributeLocal[4] = (IntPtr)(delegate*<void>)&EndRuntime;
            AssemblyMetadataAttributeLocal[5] = (IntPtr)(delegate*<optimizePRO, void>)&ReloadFlags;
        }

        private static bool SnapshotExplorerExe(Management.ProSettingsSnapshot a) => a.ExplorerExe;

        private static bool SnapshotExplorerMask(Management.ProSettingsSnapshot a) => a.ExplorerMask;

        private static bool SnapshotDelayEnabled(Management.ProSettingsSnapshot a) => a.DelayEnabled;

        private static bool SnapshotSuspendList(Management.ProSettingsSnapshot a) => a.SuspendList;

        private static bool SnapshotKillList(Management.ProSettingsSnapshot a) => a.KillList;

        private static bool? SnapshotKillRelaunchAskToast(Management.ProSettingsSnapshot a) => a.KillRelaunchAskToast;

        /// <summary>
        /// Falls back to b only when a is null. For example, null with b = true gives true, and
        /// false with b = true stays false.
        /// </summary>
        private static bool NullableBoolOr(ref bool? a, bool b) => a ?? b;

        private static bool SnapshotApiSuspendList(Management.ProSettingsSnapshot a) => a.ApiSuspendList;

        private static bool SnapshotApiKillList(Management.ProSettingsSnapshot a) => a.ApiKillList;

        private static bool SnapshotApiExcludeList(Management.ProSettingsSnapshot a) => a.ApiExcludeList;

        private static bool SnapshotCustomDetect(Management.ProSettingsSnapshot a) => a.CustomDetect;

        private static bool SnapshotExcludesList(Management.ProSettingsSnapshot a) => a.ExcludesList;

        private static bool SnapshotAffinity(Management.ProSettingsSnapshot a) => a.Affinity;

        private static bool SnapshotRamBackground(Management.ProSettingsSnapshot a) => a.RamBackground;

        private static bool SnapshotKernelTimer(Management.ProSettingsSnapshot a) => a.KernelTimer;

        private static int SnapshotDelayMs(Management.ProSettingsSnapshot a) => a.DelayMs;

        /// <summary>
        /// Reads the same DelayMs property as SnapshotDelayMs. The same holds for
        /// SnapshotDelayIdleMsAlt below.
        /// </summary>
        private static int SnapshotDelayMsAlt(Management.ProSettingsSnapshot a) => a.DelayMs;

        private static int SnapshotDelayIdleMs(Management.ProSettingsSnapshot a) => a.DelayIdleMs;

        private static int SnapshotDelayIdleMsAlt(Management.ProSettingsSnapshot a) => a.DelayIdleMs;

        private static Microsoft.UI.Xaml.Application CurrentApplicationForFlags() => Microsoft.UI.Xaml.Application.Current;

        private static bool AppExplorerExe(App a) => a.explorer_exe;

        private static bool AppExplorerMask(App a) => a.optimize_pro_explorer_mask;

        private static bool AppDelay10Sec(App a) => a.delay_10_sec;

        private static bool AppSuspendListOn(App a) => a.suspend_list_onoff;

        private static bool AppKillListOn(App a) => a.kill_list_onoff;

        private static bool AppKillRelaunchAskToast(App a) => a.KillRelaunchAskToast;

        private static bool AppApiSuspendListOn(App a) => a.ApiSuspendListOnOff;

        private static bool AppApiKillListOn(App a) => a.ApiKillListOnOff;

        private static bool AppApiExcludeListOn(App a) => a.ApiExcludeListOnOff;

        private static bool AppCustomDetectListPro(App a) => a.CustomDetectListPro;

        private static bool AppExcludesListOn(App a) => a.excludes_list_onoff;

        private static bool AppAffinityProOn(App a) => a.AfinityProOnOff;

        private static bool AppRamUsageBackgroundPro(App a) => a.Ram_ussage_background_pro;

        private static bool AppKernelTimerHighFreqOn(App a) => a.KernelTimer_High_Freq_onoff;

        private static int AppDelayTimeMs(App a) => a.delay_time_ms;

        private static int AppDelayIdleTimeMs(App a) => a.delay_idle_time_ms;

        /// <summary>
        /// Seventeen slots: slot 0 returns the current Application as the base type, slots 1 to 14
        /// read bool flags and slots 15 and 16 read the two int delays. The result of slot 0 must
        /// be cast to App before it is passed to the others.
        /// </summary>
        private static unsafe void InitAppFlagsTable()
        {
            SecurityElementTypesetAttributes = new IntPtr[17];
            SecurityElementTypesetAttributes[0] = (IntPtr)(delegate*<Microsoft.UI.Xaml.Application>)&CurrentApplicationForFlags;
            SecurityElementTypesetAttributes[1] = (IntPtr)(delegate*<App, bool>)&AppExplorerExe;
            SecurityElementTypesetAttributes[2] = (IntPtr)(delegate*<App, bool>)&AppExplorerMask;
            SecurityElementTypesetAttributes[3] = (IntPtr)(delegate*<App, bool>)&AppDelay10Sec;
            SecurityElementTypesetAttributes[4] = (IntPtr)(delegate*<App, bool>)&AppSuspendListOn;
            SecurityElementTypesetAttributes[5] = (IntPtr)(delegate*<App, bool>)&AppKillListOn;
            SecurityElementTypesetAttributes[6] = (IntPtr)(delegate*<App, bool>)&AppKillRelaunchAskToast;
            SecurityElementTypesetAttributes[7] = (IntPtr)(delegate*<App, bool>)&AppApiSuspendListOn;
            SecurityElementTypesetAttributes[8] = (IntPtr)(delegate*<App, bool>)&AppApiKillListOn;
            SecurityElementTypesetAttributes[9] = (IntPtr)(delegate*<App, bool>)&AppApiExcludeListOn;
            SecurityElementTypesetAttributes[10] = (IntPtr)(delegate*<App, bool>)&AppCustomDetectListPro;
            SecurityElementTypesetAttributes[11] = (IntPtr)(delegate*<App, bool>)&AppExcludesListOn;
            SecurityElementTypesetAttributes[12] = (IntPtr)(delegate*<App, bool>)&AppAffinityProOn;
            SecurityElementTypesetAttributes[13] = (IntPtr)(delegate*<App, bool>)&AppRamUsageBackgroundPro;
            SecurityElementTypesetAttributes[14] = (IntPtr)(delegate*<App, bool>)&AppKernelTimerHighFreqOn;
            SecurityElementTypesetAttributes[15] = (IntPtr)(delegate*<App, int>)&AppDelayTimeMs;
            SecurityElementTypesetAttributes[16] = (IntPtr)(delegate*<App, int>)&AppDelayIdleTimeMs;
        }

        private static Management.ProSettingsSnapshot CurrentSnapshot() => Management.ProSessionRuntime.CurrentOrApp();

        private static string FullScreenAppForEnter(optimizePRO a) => a.FullScreenApp;

        private static void ApplyFocusAssist() => ApplyFocusAssistIfEnabled();

        private static bool SnapshotFocusAssist(Management.ProSettingsSnapshot a) => a.FocusAssist;

        private static void SetFocusAssist(bool a) => ProSessionEnhancements.SetFocus(a);

        private static bool SnapshotGamePriority(Management.ProSettingsSnapshot a) => a.GamePriority;

        /// <summary>
        /// Unlike IsPathEmpty, whitespace counts as blank, so " " returns true here.
        /// </summary>
        private static bool IsBlank(string a) => string.IsNullOrWhiteSpace(a);

        private static bool IsPriorityExcluded(optimizePRO a, string b) => a.IsProcessInGamePriorityExcludeList(b);

        private static string SnapshotGamePriorityLevel(Management.ProSettingsSnapshot a) => a.GamePriorityLevel;

        private static ProcessPriorityClass ParsePriority(string a) => ProSessionEnhancements.ParsePriorityLevel(a);

        /// <summary>
        /// Takes a process name or id string and the priority parsed by ParsePriority.
        /// RestorePriority is the matching undo call.
        /// </summary>
        private static void ApplyPriorityOnEnter(string a, ProcessPriorityClass b) => ProSessionEnhancements.ApplySessionEnter_PriorityOnly(a, b);

        private static void RestorePriority() => ProSessionEnhancements.RestoreGamePriority();

        private static bool SnapshotMmcssGames(Management.ProSettingsSnapshot a) => a.MmcssGames;

        private static void ApplyMmcssOnEnter() => ProSessionEnhancements.ApplySessionEnter_MmcssOnly();

        /// <summary>
        /// SetFocusAssist and SetMmcssFlag set the flags that FocusAssistAppliedNow and
        /// MmcssAppliedNow later read into the metrics.
        /// </summary>
        private static void SetMmcssFlag(bool a) => ProSessionEnhancements.SetMmcss(a);

        private static bool SnapshotCpuMinState(Management.ProSettingsSnapshot a) => a.CpuMinState;

        private static bool SnapshotStandbyPurge(Management.ProSettingsSnapshot a) => a.StandbyPurge;

        /// <summary>
        /// EnterTweaks takes the CpuMinState and StandbyPurge snapshot values, and ExitTweaks
        /// undoes them without arguments.
        /// </summary>
        private static void EnterTweaks(bool a, bool b) => ProSessionTweaks.Enter(a, b);

        private static bool TryParseGpuPid(string a, ref int b) => int.TryParse(a, out b);

        private static Microsoft.UI.Xaml.Application CurrentApplicationForGpu() => Microsoft.UI.Xaml.Application.Current;

        /// <summary>
        /// The cast throws InvalidCastException if Application.Current is not an App.
        /// </summary>
        private static bool GamesOnDgpuOf(Microsoft.UI.Xaml.Application a) => ((App)a).GamesOnDgpu;

        private static bool IsHybridGpuSystem() => DisplayGpuTweaks.IsHybridGpu();

        private static string ExePathOfPid(int a) => DisplayGpuTweaks.ExePathOf(a);

        private static bool PreferHighPerformanceGpu(string a) => DisplayGpuTweaks.PreferHighPerformance(a);

        /// <summary>
        /// Path.GetFileName keeps what follows the last separator, so "C:\Games\run.exe" gives
        /// "run.exe".
        /// </summary>
        private static string FileNameOf(string a) => Path.GetFileName(a);

        /// <summary>
        /// String concatenation treats null as empty, so a null on either side does not throw.
        /// </summary>
        private static string ConcatStrings(string a, string b) => a + b;

        private static void ProbeLine(string a) => lanneren.Core.CrashProbe.Line(a);

        private static void ApplyEnhancementsExit() => ProSessionEnhancements.ApplySessionExit();

        private static void ExitTweaks() => ProSessionTweaks.Exit();

        /// <summary>
        /// Two slots run in order: enhancement exit, then tweak exit. Both take no arguments.
        /// </summary>
        private static unsafe void InitExitTable()
        {
            GetStubDatasetSave = new IntPtr[2];
            GetStubDatasetSave[0] = (IntPtr)(delegate*<void>)&ApplyEnhancementsExit;
            GetStubDatasetSave[1] = (IntPtr)(delegate*<void>)&ExitTweaks;
        }

        /// <summary>
        /// Forwards the OptimizePC instance and a string to the instance's ApplyAffinityMasks.
        /// </summary>
        private static void ApplyAffinity(optimizePRO a, OptimizePC b, string c) => a.ApplyAffinityMasks(b, c);
    }
}
