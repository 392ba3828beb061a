/*
 * Wraps process-control operations, and the instance members of optimizePRO that drive them, in
 * small static methods. These cover setting and restoring CPU affinity, looking up processes by
 * name or id, killing, suspending, resuming and re-enabling processes by name, and restarting
 * explorer through OptimizePC.CMD_exe. Each Initialize method allocates a fresh nint array and
 * stores the addresses of one group of these methods in fixed slots, cast from function-pointer
 * types. Code that reads a slot must cast it back to exactly the same signature before calling it.
 * A table is only filled once its Initialize method has run, and running it again replaces the
 * array with a new, identically filled one.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Threading;
using Application = System.Windows.Application;


namespace lanneren
{
    public partial class optimizePRO
    {
        /// <summary>
        /// Instance members are reached through static methods that take the optimizePRO as an
        /// explicit first argument, so each has a plain static signature whose address can be taken
        /// with &amp;.
        /// </summary>
        private static string GetFullScreenApp(optimizePRO optimizer) => optimizer.FullScreenApp;
        /// <summary>
        /// Passes the OptimizePC and the name of the process to leave out straight through to
        /// SetAffinityForAllProcessesExceptActive, and returns nothing.
        /// </summary>
        private static void CallSetAffinityForAllProcessesExceptActive(optimizePRO optimizer, OptimizePC optimizePC, string activeProcessName) => optimizer.SetAffinityForAllProcessesExceptActive(optimizePC, activeProcessName);
        private static string GetExceptionMessage(Exception exception) => exception.Message;
        /// <summary>
        /// String + treats a null operand as empty, so ConcatFour("a", null, "b", "c") yields "abc"
        /// rather than throwing.
        /// </summary>
        private static string ConcatFour(string first, string second, string third, string fourth) => first + second + third + fourth;
        /// <summary>
        /// Reads the explorer_exe switch as currently stored on the given optimizer, so a later
        /// change to that field is seen on the next call.
        /// </summary>
        private static bool GetExplorerExeSwitch(optimizePRO optimizer) => optimizer.FullScreenAppONOFFexplorer_exe;
        private static bool CallIsProcessRunning(optimizePRO optimizer, string processName) => optimizer.IsProcessRunning(processName);
        private static void CallKillProcess(optimizePRO optimizer, string processName, OptimizePC optimizePC) => optimizer.KillProcess(processName, optimizePC);
        private static string GetErrorMessage(Exception exception) => exception.Message;
        private static bool GetExplorerMaskSwitch(optimizePRO optimizer) => optimizer.FullScreenAppONOFFexplorer_mask;
        /// <summary>
        /// Application.Current is null when no WPF Application object exists in the process, so
        /// callers must check before using it.
        /// </summary>
        private static Application GetCurrentApplication() => Application.Current;
        private static Dispatcher GetDispatcher(DispatcherObject dispatcherObject) => dispatcherObject.Dispatcher;
        /// <summary>
        /// Dispatcher.Invoke is synchronous: the caller blocks until the action has run on the
        /// dispatcher's thread, and an exception thrown by the action comes back to the caller.
        /// </summary>
        private static void InvokeOnDispatcher(Dispatcher dispatcher, Action action) => dispatcher.Invoke(action);
        private static void CallKillProcesses(optimizePRO optimizer, OptimizePC optimizePC) => optimizer.KillProcesses(optimizePC);
        private static void CallSuspendProcesses(optimizePRO optimizer, OptimizePC optimizePC) => optimizer.SuspendProcesses(optimizePC);
        private static void CallRestoreOriginalAffinities(optimizePRO optimizer) => optimizer.RestoreOriginalAffinities();
        private static void CallRestartExplorer(optimizePRO optimizer, OptimizePC optimizePC) => optimizer.RestartExplorer(optimizePC);
        private static void CallReenableKilledProcesses(optimizePRO optimizer, OptimizePC optimizePC) => optimizer.ReenableKilledProcesses(optimizePC);
        private static void CallResumeSuspendedProcesses(optimizePRO optimizer, OptimizePC optimizePC) => optimizer.ResumeSuspendedProcesses(optimizePC);
        /// <summary>
        /// int.Parse throws on null, on non-numeric text and on values outside int range. For
        /// example "1234" gives 1234, while "12a" throws a FormatException.
        /// </summary>
        private static int ParseProcessId(string text) => int.Parse(text);
        /// <summary>
        /// Process.GetProcessById throws ArgumentException when no process with that id is running,
        /// which includes a process that exited after its id was read.
        /// </summary>
        private static Process GetProcessById(int processId) => Process.GetProcessById(processId);
        /// <summary>
        /// Returns a snapshot. Processes that start or exit afterwards are not reflected in the
        /// returned array.
        /// </summary>
        private static Process[] GetAllProcesses() => Process.GetProcesses();
        private static string GetProcessName(Process process) => process.ProcessName;
        /// <summary>
        /// The caller picks the comparison. With StringComparison.OrdinalIgnoreCase, "Explorer"
        /// equals "explorer", while Ordinal treats them as different.
        /// </summary>
        private static bool NamesEqual(string first, string second, StringComparison comparison) => first.Equals(second, comparison);
        private static int GetProcessId(Process process) => process.Id;
        /// <summary>
        /// Process.Handle opens the process on first access. It can throw for processes that have
        /// exited or that the current user is not allowed to open.
        /// </summary>
        private static nint GetProcessHandle(Process process) => process.Handle;
        /// <summary>
        /// The mask is limited to 32 bits because it arrives as an int. Each set bit selects one
        /// logical processor: 6 (binary 110) selects processors 1 and 2. new IntPtr(int)
        /// sign-extends, so -1 becomes a mask with every bit set.
        /// </summary>
        private static nint ToAffinityMask(int mask) => new IntPtr(mask);
        /// <summary>
        /// SetProcessAffinityMask returns false when the call fails, for example when the mask
        /// names processors outside the system mask. No exception is raised, so the caller has to
        /// check the result.
        /// </summary>
        private static bool CallSetProcessAffinityMask(nint processHandle, nint affinityMask) => SetProcessAffinityMask(processHandle, affinityMask);
        /// <summary>
        /// Nine slots, 0 to 8, all assigned. The slot order matches the order of use when setting
        /// affinity: parse id, get process, list processes, read name, compare names, read id, get
        /// handle, build mask, apply mask.
        /// </summary>
        private static unsafe void InitializeAffinityTable() {
            DaylightTransitionStartBuild = new nint[9];
            DaylightTransitionStartBuild[0] = (nint)(delegate*<string, int>)(&ParseProcessId);
            DaylightTransitionStartBuild[1] = (nint)(delegate*<int, Process>)(&GetProcessById);
            DaylightTransitionStartBuild[2] = (nint)(delegate*<Process[]>)(&GetAllProcesses);
            DaylightTransitionStartBuild[3] = (nint)(delegate*<Process, string>)(&GetProcessName);
            DaylightTransitionStartBuild[4] = (nint)(delegate*<string, string, StringComparison, bool>)(&NamesEqual);
            DaylightTransitionStartBuild[5] = (nint)(delegate*<Process, int>)(&GetProcessId);
            DaylightTransitionStartBuild[6] = (nint)(delegate*<Process, nint>)(&GetProcessHandle);
            DaylightTransitionStartBuild[7] = (nint)(delegate*<int, nint>)(&ToAffinityMask);
            DaylightTransitionStartBuild[8] = (nint)(delegate*<nint, nint, bool>)(&CallSetProcessAffinityMask);
        }
        /// <summary>
        /// GetProcessAffinityMask overwrites both masks whatever their incoming values. When the
        /// call returns false, their contents should not be relied on.
        /// </summary>
        private static bool CallGetProcessAffinityMask(nint processHandle, ref nint processAffinityMask, ref nint systemAffinityMask) => GetProcessAffinityMask(processHandle, out processAffinityMask, out systemAffinityMask);
        /// <summary>
        /// Environment.ProcessorCount counts the logical processors available to this process, so
        /// on an eight-thread machine it returns 8.
        /// </summary>
        private static int GetProcessorCount() => Environment.ProcessorCount;
        /// <summary>
        /// Same conversion as ToAffinityMask, kept as a separate method for the restore table. For
        /// example 255 selects processors 0 to 7.
        /// </summary>
        private static nint ToRestoreMask(int mask) => new IntPtr(mask);
        private static Process[] GetAllProcessesForRestore() => Process.GetProcesses();
        private static nint GetRestoreProcessHandle(Process process) => process.Handle;
        private static bool CallSetProcessAffinityMaskForRestore(nint processHandle, nint affinityMask) => SetProcessAffinityMask(processHandle, affinityMask);
        /// <summary>
        /// Five slots, all assigned, covering the restore path: processor count, mask building,
        /// process list, handle, and applying the mask.
        /// </summary>
        private static unsafe void InitializeRestoreAffinityTable() {
            ReplaceReadExtendedAttributes = new nint[5];
            ReplaceReadExtendedAttributes[0] = (nint)(delegate*<int>)(&GetProcessorCount);
            ReplaceReadExtendedAttributes[1] = (nint)(delegate*<int, nint>)(&ToRestoreMask);
            ReplaceReadExtendedAttributes[2] = (nint)(delegate*<Process[]>)(&GetAllProcessesForRestore);
            ReplaceReadExtendedAttributes[3] = (nint)(delegate*<Process, nint>)(&GetRestoreProcessHandle);
            ReplaceReadExtendedAttributes[4] = (nint)(delegate*<nint, nint, bool>)(&CallSetProcessAffinityMaskForRestore);
        }
        /// <summary>
        /// GetProcessesByName expects the name without the ".exe" extension, and it returns an
        /// empty array rather than null when nothing matches.
        /// </summary>
        private static Process[] GetProcessesNamed(string processName) => Process.GetProcessesByName(processName);
        /// <summary>
        /// Single-slot table holding only the lookup by name, stored at index 0.
        /// </summary>
        private static unsafe void InitializeProcessLookupTable() {
            GetFilenameDelegate = new nint[1];
            GetFilenameDelegate[0] = (nint)(delegate*<string, Process[]>)(&GetProcessesNamed);
        }
        private static string ConcatThree(string first, string second, string third) => first + second + third;
        /// <summary>
        /// Passes the command text and the runAsAdmin flag to optimizePC.CMD_exe and hands its
        /// string result back unchanged.
        /// </summary>
        private static string RunCommand(OptimizePC optimizePC, string command, bool runAsAdmin) => optimizePC.CMD_exe(command, runAsAdmin);
        /// <summary>
        /// Two slots: 0 builds a command string from three parts and 1 runs it through CMD_exe.
        /// </summary>
        private static unsafe void InitializeKillCommandTable() {
            MajorRevisionSetThreadPrincipal = new nint[2];
            MajorRevisionSetThreadPrincipal[0] = (nint)(delegate*<string, string, string, string>)(&ConcatThree);
            MajorRevisionSetThreadPrincipal[1] = (nint)(delegate*<OptimizePC, string, bool, string>)(&RunCommand);
        }
        /// <summary>
        /// Returns the field's own array, not a copy, so changes made through the result change
        /// optimizer.processtokill itself.
        /// </summary>
        private static string[] GetProcessesToKill(optimizePRO optimizer) => optimizer.processtokill;
        /// <summary>
        /// Enumerable.Where is lazy. The predicate runs only as the enumerator advances, so it sees
        /// the array's contents at iteration time, not at the moment Where was called.
        /// </summary>
        private static IEnumerable<string> FilterNames(IEnumerable<string> names, Func<string, bool> predicate) => Enumerable.Where<string>(names, predicate);
        /// <summary>
        /// A new enumerator starts before the first element, so MoveNext must return true before
        /// Current is read.
        /// </summary>
        private static IEnumerator<string> GetNameEnumerator(IEnumerable<string> names) => names.GetEnumerator();
        private static string GetCurrentName(IEnumerator<string> enumerator) => enumerator.Current;
        private static bool CallIsProcessRunningForKill(optimizePRO optimizer, string processName) => optimizer.IsProcessRunning(processName);
        private static void CallKillProcessForKillList(optimizePRO optimizer, string processName, OptimizePC optimizePC) => optimizer.KillProcess(processName, optimizePC);
        /// <summary>
        /// Takes the non-generic IEnumerator. IEnumerator&lt;string&gt; derives from it, so the
        /// same method advances the enumerators returned above.
        /// </summary>
        private static bool MoveNextName(IEnumerator enumerator) => enumerator.MoveNext();
        /// <summary>
        /// Disposing ends the enumeration. Code that reads from the enumerator afterwards gets no
        /// further elements.
        /// </summary>
        private static void DisposeNameEnumerator(IDisposable disposable) => disposable.Dispose();
        /// <summary>
        /// Eleven slots. Slots 1 to 3 are not assigned here and hold 0. Slots 4 to 10 cover
        /// filtering, enumerating, checking that a process is running, killing it, and disposing
        /// the enumerator.
        /// </summary>
        private static unsafe void InitializeKillListTable() {
            IsSubclassOfManualResetEvent = new nint[11];
            IsSubclassOfManualResetEvent[0] = (nint)(delegate*<optimizePRO, string[]>)(&GetProcessesToKill);
            IsSubclassOfManualResetEvent[4] = (nint)(delegate*<IEnumerable<string>, Func<string, bool>, IEnumerable<string>>)(&FilterNames);
            IsSubclassOfManualResetEvent[5] = (nint)(delegate*<IEnumerable<string>, IEnumerator<string>>)(&GetNameEnumerator);
            IsSubclassOfManualResetEvent[6] = (nint)(delegate*<IEnumerator<string>, string>)(&GetCurrentName);
            IsSubclassOfManualResetEvent[7] = (nint)(delegate*<optimizePRO, string, bool>)(&CallIsProcessRunningForKill);
            IsSubclassOfManualResetEvent[8] = (nint)(delegate*<optimizePRO, string, OptimizePC, void>)(&CallKillProcessForKillList);
            IsSubclassOfManualResetEvent[9] = (nint)(delegate*<IEnumerator, bool>)(&MoveNextName);
            IsSubclassOfManualResetEvent[10] = (nint)(delegate*<IDisposable, void>)(&DisposeNameEnumerator);
        }
        /// <summary>
        /// Returns optimizer.processtosuspend by reference. The resume table at slot 0 reads this
        /// same field, so resume walks the same names that suspend used.
        /// </summary>
        private static string[] GetProcessesToSuspend(optimizePRO optimizer) => optimizer.processtosuspend;
        private static IEnumerable<string> FilterSuspendNames(IEnumerable<string> names, Func<string, bool> predicate) => Enumerable.Where<string>(names, predicate);
        private static IEnumerator<string> GetSuspendNameEnumerator(IEnumerable<string> names) => names.GetEnumerator();
        private static string GetCurrentSuspendName(IEnumerator<string> enumerator) => enumerator.Current;
        private static void CallSuspendProcessByName(optimizePRO optimizer, string processName) => optimizer.SuspendProcessByName(processName);
        /// <summary>
        /// Thread.Sleep blocks the calling thread. An argument of 0 only gives up the rest of the
        /// current time slice, and a negative value other than -1 throws.
        /// </summary>
        private static void Sleep(int milliseconds) => Thread.Sleep(milliseconds);
        private static bool MoveNextSuspendName(IEnumerator enumerator) => enumerator.MoveNext();
        private static void DisposeSuspendEnumerator(IDisposable disposable) => disposable.Dispose();
        /// <summary>
        /// Reads the suspend_list_onoff switch, which decides whether the add-on list is consulted
        /// in addition to processtosuspend.
        /// </summary>
        private static bool GetSuspendListSwitch(optimizePRO optimizer) => optimizer.FullScreenAppONOFFsuspend_list_onoff;
        private static string CallGetAddonProcessListToSuspend(optimizePRO optimizer) => optimizer.GetAddonProcessListToSuspend();
        /// <summary>
        /// string.Split keeps empty entries: "a,,b" split on ',' gives "a", "" and "b", and an
        /// empty string gives a single "" element. Empty names therefore reach later steps unless
        /// they are filtered out.
        /// </summary>
        private static string[] SplitNames(string text, char[] separators) => text.Split(separators);
        /// <summary>
        /// Fifteen slots. Slots 1 to 3 and 14 are not assigned here and hold 0. Slots 11 to 13
        /// handle the add-on list: switch, list text and split.
        /// </summary>
        private static unsafe void InitializeSuspendListTable() {
            TryGetValuesetConfigurationFile = new nint[15];
            TryGetValuesetConfigurationFile[0] = (nint)(delegate*<optimizePRO, string[]>)(&GetProcessesToSuspend);
            TryGetValuesetConfigurationFile[4] = (nint)(delegate*<IEnumerable<string>, Func<string, bool>, IEnumerable<string>>)(&FilterSuspendNames);
            TryGetValuesetConfigurationFile[5] = (nint)(delegate*<IEnumerable<string>, IEnumerator<string>>)(&GetSuspendNameEnumerator);
            TryGetValuesetConfigurationFile[6] = (nint)(delegate*<IEnumerator<string>, string>)(&GetCurrentSuspendName);
            TryGetValuesetConfigurationFile[7] = (nint)(delegate*<optimizePRO, string, void>)(&CallSuspendProcessByName);
            TryGetValuesetConfigurationFile[8] = (nint)(delegate*<int, void>)(&Sleep);
            TryGetValuesetConfigurationFile[9] = (nint)(delegate*<IEnumerator, bool>)(&MoveNextSuspendName);
            TryGetValuesetConfigurationFile[10] = (nint)(delegate*<IDisposable, void>)(&DisposeSuspendEnumerator);
            TryGetValuesetConfigurationFile[11] = (nint)(delegate*<optimizePRO, bool>)(&GetSuspendListSwitch);
            TryGetValuesetConfigurationFile[12] = (nint)(delegate*<optimizePRO, string>)(&CallGetAddonProcessListToSuspend);
            TryGetValuesetConfigurationFile[13] = (nint)(delegate*<string, char[], string[]>)(&SplitNames);
        }
        /// <summary>
        /// A name can match several processes, such as several instances of one program, so the
        /// result is walked and each process is handled by its own id.
        /// </summary>
        private static Process[] GetProcessesToSuspendByName(string processName) => Process.GetProcessesByName(processName);
        private static int GetSuspendProcessId(Process process) => process.Id;
        /// <summary>
        /// SuspendProcess receives only the numeric id. If the process exits between lookup and
        /// this call, the id may no longer refer to it.
        /// </summary>
        private static void CallSuspendProcess(int processId) => SuspendProcess(processId);
        /// <summary>
        /// Three slots, used in the order lookup by name, read id, suspend by id.
        /// </summary>
        private static unsafe void InitializeSuspendByNameTable() {
            URINonBlocking = new nint[3];
            URINonBlocking[0] = (nint)(delegate*<string, Process[]>)(&GetProcessesToSuspendByName);
            URINonBlocking[1] = (nint)(delegate*<Process, int>)(&GetSuspendProcessId);
            URINonBlocking[2] = (nint)(delegate*<int, void>)(&CallSuspendProcess);
        }
        private static string RunExplorerCommand(OptimizePC optimizePC, string command, bool runAsAdmin) => optimizePC.CMD_exe(command, runAsAdmin);
        private static string ConcatExplorerCommand(string first, string second, string third) => first + second + third;
        /// <summary>
        /// Writes to the console. In a windowed WPF process with no console attached, the text is
        /// not displayed anywhere.
        /// </summary>
        private static void WriteLine(string text) => Console.WriteLine(text);
        private static bool GetExplorerMaskSwitchForRestart(optimizePRO optimizer) => optimizer.FullScreenAppONOFFexplorer_mask;
        /// <summary>
        /// Task.Run with a Func&lt;Task&gt; unwraps the inner task. The returned task completes
        /// when the asynchronous work inside the function finishes, not when the function first
        /// returns.
        /// </summary>
        private static Task RunTask(Func<Task> function) => Task.Run(function);
        /// <summary>
        /// Six slots. Slot 4 is not assigned here and holds 0. The others cover running the
        /// command, building it, logging, the explorer_mask switch, and starting background work.
        /// </summary>
        private static unsafe void InitializeRestartExplorerTable() {
            LdelemUcFuncs = new nint[6];
            LdelemUcFuncs[0] = (nint)(delegate*<OptimizePC, string, bool, string>)(&RunExplorerCommand);
            LdelemUcFuncs[1] = (nint)(delegate*<string, string, string, string>)(&ConcatExplorerCommand);
            LdelemUcFuncs[2] = (nint)(delegate*<string, void>)(&WriteLine);
            LdelemUcFuncs[3] = (nint)(delegate*<optimizePRO, bool>)(&GetExplorerMaskSwitchForRestart);
            LdelemUcFuncs[5] = (nint)(delegate*<Func<Task>, Task>)(&RunTask);
        }
        /// <summary>
        /// Reads processtokillreenable. The restart path at GetProcessesToRestart reads this same
        /// array, so re-enable and restart act on one shared list.
        /// </summary>
        private static string[] GetProcessesToReenable(optimizePRO optimizer) => optimizer.processtokillreenable;
        private static IEnumerable<string> FilterReenableNames(IEnumerable<string> names, Func<string, bool> predicate) => Enumerable.Where<string>(names, predicate);
        private static IEnumerator<string> GetReenableNameEnumerator(IEnumerable<string> names) => names.GetEnumerator();
        private static string GetCurrentReenableName(IEnumerator<string> enumerator) => enumerator.Current;
        private static bool CallIsProcessRunningForReenable(optimizePRO optimizer, string processName) => optimizer.IsProcessRunning(processName);
        /// <summary>
        /// Same forwarding to CMD_exe as RunCommand, kept separate so the re-enable table owns its
        /// own entry.
        /// </summary>
        private static string RunReenableCommand(OptimizePC optimizePC, string command, bool runAsAdmin) => optimizePC.CMD_exe(command, runAsAdmin);
        private static string ConcatReenableCommand(string first, string second, string third) => first + second + third;
        private static void WriteReenableLine(string text) => Console.WriteLine(text);
        private static bool MoveNextReenableName(IEnumerator enumerator) => enumerator.MoveNext();
        private static void DisposeReenableEnumerator(IDisposable disposable) => disposable.Dispose();
        /// <summary>
        /// Thirteen slots. Slots 1 to 3 are not assigned here and hold 0. The rest filter names,
        /// check whether each is running, build and run a command, log, and dispose the enumerator.
        /// </summary>
        private static unsafe void InitializeReenableTable() {
            VarargTryParse = new nint[13];
            VarargTryParse[0] = (nint)(delegate*<optimizePRO, string[]>)(&GetProcessesToReenable);
            VarargTryParse[4] = (nint)(delegate*<IEnumerable<string>, Func<string, bool>, IEnumerable<string>>)(&FilterReenableNames);
            VarargTryParse[5] = (nint)(delegate*<IEnumerable<string>, IEnumerator<string>>)(&GetReenableNameEnumerator);
            VarargTryParse[6] = (nint)(delegate*<IEnumerator<string>, string>)(&GetCurrentReenableName);
            VarargTryParse[7] = (nint)(delegate*<optimizePRO, string, bool>)(&CallIsProcessRunningForReenable);
            VarargTryParse[8] = (nint)(delegate*<OptimizePC, string, bool, string>)(&RunReenableCommand);
            VarargTryParse[9] = (nint)(delegate*<string, string, string, string>)(&ConcatReenableCommand);
            VarargTryParse[10] = (nint)(delegate*<string, void>)(&WriteReenableLine);
            VarargTryParse[11] = (nint)(delegate*<IEnumerator, bool>)(&MoveNextReenableName);
            VarargTryParse[12] = (nint)(delegate*<IDisposable, void>)(&DisposeReenableEnumerator);
        }
        /// <summary>
        /// Same field as GetProcessesToSuspend, so a resume after a suspend covers the same base
        /// list of names.
        /// </summary>
        private static string[] GetProcessesToResume(optimizePRO optimizer) => optimizer.processtosuspend;
        private static IEnumerable<string> FilterResumeNames(IEnumerable<string> names, Func<string, bool> predicate) => Enumerable.Where<string>(names, predicate);
        private static IEnumerator<string> GetResumeNameEnumerator(IEnumerable<string> names) => names.GetEnumerator();
        private static string GetCurrentResumeName(IEnumerator<string> enumerator) => enumerator.Current;
        private static void CallResumeProcessByName(optimizePRO optimizer, string processName) => optimizer.ResumeProcessByName(processName);
        private static bool MoveNextResumeName(IEnumerator enumerator) => enumerator.MoveNext();
        private static void DisposeResumeEnumerator(IDisposable disposable) => disposable.Dispose();
        /// <summary>
        /// The same suspend_list_onoff switch gates the add-on list on resume as on suspend. This
        /// keeps the set of resumed names in line with the set that was suspended.
        /// </summary>
        private static bool GetSuspendListSwitchForResume(optimizePRO optimizer) => optimizer.FullScreenAppONOFFsuspend_list_onoff;
        private static string CallGetAddonProcessListToResume(optimizePRO optimizer) => optimizer.GetAddonProcessListToSuspend();
        private static string[] SplitResumeNames(string text, char[] separators) => text.Split(separators);
        /// <summary>
        /// Fourteen slots. Slots 1 to 3 and 13 are not assigned here and hold 0. Slots 10 to 12
        /// repeat the add-on switch, list and split steps of the suspend table.
        /// </summary>
        private static unsafe void InitializeResumeTable() {
            SetPermissionStrongNameSignatureVerificationFromImage = new nint[14];
            SetPermissionStrongNameSignatureVerificationFromImage[0] = (nint)(delegate*<optimizePRO, string[]>)(&GetProcessesToResume);
            SetPermissionStrongNameSignatureVerificationFromImage[4] = (nint)(delegate*<IEnumerable<string>, Func<string, bool>, IEnumerable<string>>)(&FilterResumeNames);
            SetPermissionStrongNameSignatureVerificationFromImage[5] = (nint)(delegate*<IEnumerable<string>, IEnumerator<string>>)(&GetResumeNameEnumerator);
            SetPermissionStrongNameSignatureVerificationFromImage[6] = (nint)(delegate*<IEnumerator<string>, string>)(&GetCurrentResumeName);
            SetPermissionStrongNameSignatureVerificationFromImage[7] = (nint)(delegate*<optimizePRO, string, void>)(&CallResumeProcessByName);
            SetPermissionStrongNameSignatureVerificationFromImage[8] = (nint)(delegate*<IEnumerator, bool>)(&MoveNextResumeName);
            SetPermissionStrongNameSignatureVerificationFromImage[9] = (nint)(delegate*<IDisposable, void>)(&DisposeResumeEnumerator);
            SetPermissionStrongNameSignatureVerificationFromImage[10] = (nint)(delegate*<optimizePRO, bool>)(&GetSuspendListSwitchForResume);
            SetPermissionStrongNameSignatureVerificationFromImage[11] = (nint)(delegate*<optimizePRO, string>)(&CallGetAddonProcessListToResume);
            SetPermissionStrongNameSignatureVerificationFromImage[12] = (nint)(delegate*<string, char[], string[]>)(&SplitResumeNames);
        }
        private static Process[] GetProcessesToResumeByName(string processName) => Process.GetProcessesByName(processName);
        private static int GetResumeProcessId(Process process) => process.Id;
        /// <summary>
        /// Mirrors CallSuspendProcess. Only an id is passed, so a process that restarted under a
        /// new id is not affected.
        /// </summary>
        private static void CallResumeProcess(int processId) => ResumeProcess(processId);
        /// <summary>
        /// Three slots mirroring the suspend-by-name table: lookup by name, read id, resume by id.
        /// </summary>
        private static unsafe void InitializeResumeByNameTable() {
            CharUnicodeInfoStoreAssemblyEnumeration = new nint[3];
            CharUnicodeInfoStoreAssemblyEnumeration[0] = (nint)(delegate*<string, Process[]>)(&GetProcessesToResumeByName);
            CharUnicodeInfoStoreAssemblyEnumeration[1] = (nint)(delegate*<Process, int>)(&GetResumeProcessId);
            CharUnicodeInfoStoreAssemblyEnumeration[2] = (nint)(delegate*<int, void>)(&CallResumeProcess);
        }
        /// <summary>
        /// Creates a new OptimizePC on every call. Any state held by an earlier instance is not
        /// carried over.
        /// </summary>
        private static OptimizePC CreateOptimizePC() => new OptimizePC();
        private static Application GetApplication() => Application.Current;
        /// <summary>
        /// Takes App rather than Application, so the caller must convert Application.Current to App
        /// first. That conversion fails if the current application is a different type.
        /// </summary>
        private static bool GetExplorerExeSetting(App app) => app.explorer_exe;
        private static Application GetApplicationForSettings() => Application.Current;
        private static bool GetSuspendListSetting(App app) => app.suspend_list_onoff;
        /// <summary>
        /// Reads the AfinityProOnOff setting, under that exact spelling, from the App instance.
        /// </summary>
        private static bool GetAffinityProSetting(App app) => app.AfinityProOnOff;
        /// <summary>
        /// Same restore call as CallRestoreOriginalAffinities, provided as a separate entry for the
        /// stop path.
        /// </summary>
        private static void CallRestoreOriginalAffinitiesOnStop(optimizePRO optimizer) => optimizer.RestoreOriginalAffinities();
        private static bool CallCheckIfProcessIsRunning(optimizePRO optimizer, string processName) => optimizer.CheckIfProcessIsRunning(processName);
        /// <summary>
        /// Forwards the process name and OptimizePC to RestartProcess, so a restart command can be
        /// issued through the same OptimizePC used elsewhere.
        /// </summary>
        private static void CallRestartProcess(optimizePRO optimizer, string processName, OptimizePC optimizePC) => optimizer.RestartProcess(processName, optimizePC);
        /// <summary>
        /// Reads processtokillreenable, the same list used for re-enabling killed processes, so
        /// restarting on stop targets those names.
        /// </summary>
        private static string[] GetProcessesToRestart(optimizePRO optimizer) => optimizer.processtokillreenable;
        private static IEnumerable<string> FilterRestartNames(IEnumerable<string> names, Func<string, bool> predicate) => Enumerable.Where<string>(names, predicate);
        private static IEnumerator<string> GetRestartNameEnumerator(IEnumerable<string> names) => names.GetEnumerator();
        private static string GetCurrentRestartName(IEnumerator<string> enumerator) => enumerator.Current;
        private static bool MoveNextRestartName(IEnumerator enumerator) => enumerator.MoveNext();
        private static void DisposeRestartEnumerator(IDisposable disposable) => disposable.Dispose();
        /// <summary>
        /// The stop path resumes using processtosuspend, together with the add-on list read by the
        /// two methods below.
        /// </summary>
        private static string[] GetProcessesToResumeOnStop(optimizePRO optimizer) => optimizer.processtosuspend;
        private static void CallResumeProcessesByName(optimizePRO optimizer, string processName) => optimizer.ResumeProcessesByName(processName);
        private static string CallGetAddonProcessListOnStop(optimizePRO optimizer) => optimizer.GetAddonProcessListToSuspend();
        /// <summary>
        /// Split behaves as in SplitNames: empty segments are kept, so a trailing separator
        /// produces one empty name at the end.
        /// </summary>
        private static string[] SplitNamesOnStop(string text, char[] separators) => text.Split(separators);
    }
}
