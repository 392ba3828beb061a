/*
 * Builds static tables of function-pointer addresses (nint). Each slot points to a small static
 * wrapper that forwards to an instance method, a static helper or a standard library call such as
 * Split, Select, Where, Any, Join, Except or a HashSet constructor. The tables are grouped by job:
 * session teardown (resume suspended processes, restore affinities and killed processes, request
 * an Explorer restore), process lookup, command running, and reading, filtering, appending and
 * rewriting the pro-list files. Each Initialize method allocates a fresh array and replaces
 * whatever the field held before, so it must run before any slot is read. The slot index and the
 * delegate* signature used in each cast are the contract for whoever reads the table.
 */
using Microsoft.UI.Xaml;
using Microsoft.Win32;
using lanneren.Engine.Management;
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using System.Management;

namespace lanneren.Engine {
    public partial class optimizePRO {
        /// <summary>
        /// Fills four slots with pointers of different shapes: a method returning an Action, one
        /// returning a dnk, one taking an object and an nint and returning an Action, and one
        /// taking an Action. Whatever reads a slot must cast it back to exactly the delegate* type
        /// used here, because calling through a mismatched signature is undefined behaviour.
        /// </summary>
        private static unsafe void InitializeActionCallTable() {
            // A new array is created on every call, so running this twice rebuilds the table
            // rather than adding to it.
            GetByteCountThreadPoolCallBack = new nint[4];
            GetByteCountThreadPoolCallBack[0] = (nint)(delegate*<System.Action>)(&MdaCustomErrorsModes);
            GetByteCountThreadPoolCallBack[1] = (nint)(delegate*<optimizePRO.dnk>)(&WindowLeftGCHandle);
            GetByteCountThreadPoolCallBack[2] = (nint)(delegate*<object, nint, System.Action>)(&IsSystemMonikerIConstructionReturnMessage);
            GetByteCountThreadPoolCallBack[3] = (nint)(delegate*<System.Action, void>)(&FNonBrowsableAddDiscretionaryAcl);
        }

        /// <summary>
        /// C# function pointers can only target static methods, so this static wrapper exists to
        /// reach the instance method RestoreKilledProcessesAfterSession on the optimizePRO passed
        /// in.
        /// </summary>
        private static void CallRestoreKilledProcesses(optimizePRO pro) => pro.RestoreKilledProcessesAfterSession();

        /// <summary>
        /// Builds a one-slot table whose only entry takes the optimizePRO instance whose killed
        /// processes should be restored.
        /// </summary>
        private static unsafe void InitializeKilledProcessCallTable() {
            AtNmTokensCleanupUnusedObjectsInCurrentContext = new nint[1];
            AtNmTokensCleanupUnusedObjectsInCurrentContext[0] = (nint)(delegate*<optimizePRO, void>)(&CallRestoreKilledProcesses);
        }

        /// <summary>
        /// Forwards to the static ProcessSuspender.ResumeAllTracked, which needs no instance.
        /// </summary>
        private static void CallResumeAllTracked() => ProcessSuspender.ResumeAllTracked();

        /// <summary>
        /// Returns the instance's own _suspendedThisSession set, not a copy, because HashSet is a
        /// reference type.
        /// </summary>
        private static HashSet<string> GetSuspendedSet(optimizePRO pro) => pro._suspendedThisSession;

        /// <summary>
        /// Empties the set passed in, in place.
        /// </summary>
        private static void ClearSet(HashSet<string> set) => set.Clear();

        /// <summary>
        /// Because slot 1 hands back the live session set, passing its result to slot 2 empties
        /// _suspendedThisSession on that instance. Slot 0 resumes tracked processes independently
        /// of that set.
        /// </summary>
        private static unsafe void InitializeResumeCallTable() {
            setChannelDatasetHelpLink = new nint[3];
            setChannelDatasetHelpLink[0] = (nint)(delegate*<void>)(&CallResumeAllTracked);
            setChannelDatasetHelpLink[1] = (nint)(delegate*<optimizePRO, HashSet<string>>)(&GetSuspendedSet);
            setChannelDatasetHelpLink[2] = (nint)(delegate*<HashSet<string>, void>)(&ClearSet);
        }

        /// <summary>
        /// Creates a new OptimizePC on each call, so no state carries over between calls.
        /// </summary>
        private static OptimizePC CreateOptimizePC() => new OptimizePC();

        /// <summary>
        /// Returns Application.Current typed as Application, while slot 2 expects App, so a caller
        /// has to cast the result to App before passing it on.
        /// </summary>
        private static Application GetCurrentApplication() => Application.Current;

        /// <summary>
        /// Reads the AfinityProOnOff property (spelled as it stands) from the App instance.
        /// </summary>
        private static bool GetAffinityProOnOff(App app) => app.AfinityProOnOff;

        /// <summary>
        /// Reads the _proSessionActive field directly, with no side effects.
        /// </summary>
        private static bool GetProSessionActive(optimizePRO pro) => pro._proSessionActive;

        /// <summary>
        /// Returns the same live set as GetSuspendedSet, for use in the session table.
        /// </summary>
        private static HashSet<string> GetSessionSuspendedSet(optimizePRO pro) => pro._suspendedThisSession;

        /// <summary>
        /// Returns Count, which is zero for an empty set, so a zero here means nothing was
        /// suspended.
        /// </summary>
        private static int GetSetCount(HashSet<string> set) => set.Count;

        /// <summary>
        /// Reads _explorerKilledThisSession as stored on the instance.
        /// </summary>
        private static bool GetExplorerKilled(optimizePRO pro) => pro._explorerKilledThisSession;

        /// <summary>
        /// Reads _affinityTouchedThisSession as stored on the instance.
        /// </summary>
        private static bool GetAffinityTouched(optimizePRO pro) => pro._affinityTouchedThisSession;

        /// <summary>
        /// Static wrapper so RestoreOriginalAffinities can be reached through a function pointer.
        /// </summary>
        private static void CallRestoreOriginalAffinities(optimizePRO pro) => pro.RestoreOriginalAffinities();

        /// <summary>
        /// Forwards to the same instance method as CallRestoreKilledProcesses, for a different
        /// table.
        /// </summary>
        private static void CallRestoreKilledProcessesAfterSession(optimizePRO pro) => pro.RestoreKilledProcessesAfterSession();

        /// <summary>
        /// Forwards to the same static call as CallResumeAllTracked.
        /// </summary>
        private static void CallResumeAllTrackedForSession() => ProcessSuspender.ResumeAllTracked();

        /// <summary>
        /// Clears in place, so clearing the set returned by slot 4 empties the session field
        /// itself.
        /// </summary>
        private static void ClearSessionSet(HashSet<string> set) => set.Clear();

        /// <summary>
        /// Static wrapper for the instance method ClearProSessionState.
        /// </summary>
        private static void CallClearProSessionState(optimizePRO pro) => pro.ClearProSessionState();

        /// <summary>
        /// Passes processName through unchanged and returns the instance check's result.
        /// </summary>
        private static bool CallCheckIfProcessIsRunning(optimizePRO pro, string processName) => pro.CheckIfProcessIsRunning(processName);

        /// <summary>
        /// Passes the restore flag and the reason text through to RequestExplorerRestore unchanged.
        /// </summary>
        private static void CallRequestExplorerRestore(optimizePRO pro, bool restore, string reason) => pro.RequestExplorerRestore(restore, reason);

        /// <summary>
        /// Builds the fifteen-slot session table with every index from 0 to 14 filled. Slots 0 to 7
        /// read state, slots 8 to 12 act on it, and slots 13 and 14 handle a process check and an
        /// Explorer restore request.
        /// </summary>
        private static unsafe void InitializeSessionCallTable() {
            getIsVerifiedRemUn = new nint[15];
            getIsVerifiedRemUn[0] = (nint)(delegate*<OptimizePC>)(&CreateOptimizePC);
            getIsVerifiedRemUn[1] = (nint)(delegate*<Application>)(&GetCurrentApplication);
            // Slot 2 takes App while slot 1 yields Application, so these two cannot be chained
            // without a cast.
            getIsVerifiedRemUn[2] = (nint)(delegate*<App, bool>)(&GetAffinityProOnOff);
            getIsVerifiedRemUn[3] = (nint)(delegate*<optimizePRO, bool>)(&GetProSessionActive);
            getIsVerifiedRemUn[4] = (nint)(delegate*<optimizePRO, HashSet<string>>)(&GetSessionSuspendedSet);
            // Slot 5 counts the set returned by slot 4; for example, three suspended names give 3.
            getIsVerifiedRemUn[5] = (nint)(delegate*<HashSet<string>, int>)(&GetSetCount);
            getIsVerifiedRemUn[6] = (nint)(delegate*<optimizePRO, bool>)(&GetExplorerKilled);
            getIsVerifiedRemUn[7] = (nint)(delegate*<optimizePRO, bool>)(&GetAffinityTouched);
            getIsVerifiedRemUn[8] = (nint)(delegate*<optimizePRO, void>)(&CallRestoreOriginalAffinities);
            getIsVerifiedRemUn[9] = (nint)(delegate*<optimizePRO, void>)(&CallRestoreKilledProcessesAfterSession);
            getIsVerifiedRemUn[10] = (nint)(delegate*<void>)(&CallResumeAllTrackedForSession);
            getIsVerifiedRemUn[11] = (nint)(delegate*<HashSet<string>, void>)(&ClearSessionSet);
            getIsVerifiedRemUn[12] = (nint)(delegate*<optimizePRO, void>)(&CallClearProSessionState);
            getIsVerifiedRemUn[13] = (nint)(delegate*<optimizePRO, string, bool>)(&CallCheckIfProcessIsRunning);
            getIsVerifiedRemUn[14] = (nint)(delegate*<optimizePRO, bool, string, void>)(&CallRequestExplorerRestore);
        }

        /// <summary>
        /// Process.GetProcessesByName returns an empty array, not null, when no process has that
        /// name.
        /// </summary>
        private static Process[] GetProcessesByName(string processName) => Process.GetProcessesByName(processName);

        /// <summary>
        /// A one-slot table holding the process-name lookup.
        /// </summary>
        private static unsafe void InitializeProcessLookupCallTable() {
            getResolvedAssemblyFilesUpdateKwdTriggers = new nint[1];
            getResolvedAssemblyFilesUpdateKwdTriggers[0] = (nint)(delegate*<string, Process[]>)(&GetProcessesByName);
        }

        /// <summary>
        /// Forwards the command text and the flag to CMD_exe on the given OptimizePC and returns
        /// its string result unchanged.
        /// </summary>
        private static string RunCommand(OptimizePC optimizer, string command, bool flag) => optimizer.CMD_exe(command, flag);

        /// <summary>
        /// A one-slot table; callers must supply an OptimizePC, which slot 0 of the session table
        /// can create.
        /// </summary>
        private static unsafe void InitializeCommandCallTable() {
            StartingMigratedFoundDatePattern = new nint[1];
            StartingMigratedFoundDatePattern[0] = (nint)(delegate*<OptimizePC, string, bool, string>)(&RunCommand);
        }

        /// <summary>
        /// Forwards to the static IsProcessRunning helper, unlike slot 13 of the session table,
        /// which goes through an instance.
        /// </summary>
        private static bool CallIsProcessRunning(string processName) => IsProcessRunning(processName);

        /// <summary>
        /// Identical forwarding to CallRequestExplorerRestore, registered in this separate table.
        /// </summary>
        private static void CallRequestExplorerRestoreForShell(optimizePRO pro, bool restore, string reason) => pro.RequestExplorerRestore(restore, reason);

        /// <summary>
        /// Slot 0 checks a process by name; slot 1 requests the Explorer restore with the given
        /// flag and reason.
        /// </summary>
        private static unsafe void InitializeExplorerCallTable() {
            ThisCallAsyncState = new nint[2];
            ThisCallAsyncState[0] = (nint)(delegate*<string, bool>)(&CallIsProcessRunning);
            ThisCallAsyncState[1] = (nint)(delegate*<optimizePRO, bool, string, void>)(&CallRequestExplorerRestoreForShell);
        }

        /// <summary>
        /// Creates a new dnu on each call.
        /// </summary>
        private static optimizePRO.dnu CreateExcludeClosure() => new optimizePRO.dnu();

        /// <summary>
        /// Forwards the file name to ReadProList and returns its text.
        /// </summary>
        private static string ReadExcludeProList(string fileName) => ReadProList(fileName);

        /// <summary>
        /// Returns the instance's GetExcludesList text for splitting in slot 3.
        /// </summary>
        private static string CallGetExcludesList(optimizePRO pro) => pro.GetExcludesList();

        /// <summary>
        /// Splits on any of the given characters; only when options include RemoveEmptyEntries are
        /// blank pieces dropped.
        /// </summary>
        private static string[] SplitExcludeList(string text, char[] separators, StringSplitOptions options) => text.Split(separators, options);

        /// <summary>
        /// Returns the Func stored in the static field zni of dnk, without creating a new one.
        /// </summary>
        private static Func<string, string> GetCachedExcludeSelector() => optimizePRO.dnk.zni;

        /// <summary>
        /// Returns the static field zmi of dnk.
        /// </summary>
        private static optimizePRO.dnk GetLambdaInstanceForExcludes() => optimizePRO.dnk.zmi;

        /// <summary>
        /// Select is deferred, so the selector only runs when the result is enumerated.
        /// </summary>
        private static IEnumerable<string> SelectExcludes(IEnumerable<string> items, Func<string, string> selector) => items.Select(selector);

        /// <summary>
        /// With this comparer, "Game.exe" and "game.EXE" count as the same entry.
        /// </summary>
        private static StringComparer GetOrdinalIgnoreCase() => StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// Duplicate items under the given comparer are stored once; for example, "a", "A", "b"
        /// with OrdinalIgnoreCase give a set of two.
        /// </summary>
        private static HashSet<string> CreateExcludeSet(IEnumerable<string> items, IEqualityComparer<string> comparer) => new HashSet<string>(items, comparer);

        private static string[] SplitProList(string text, char[] separators, StringSplitOptions options) => text.Split(separators, options);

        /// <summary>
        /// Returns the static field znj of dnk.
        /// </summary>
        private static Func<string, string> GetCachedProListSelector() => optimizePRO.dnk.znj;

        private static IEnumerable<string> SelectProList(IEnumerable<string> items, Func<string, string> selector) => items.Select(selector);

        /// <summary>
        /// Where is deferred like Select, so nothing is filtered until the sequence is enumerated.
        /// </summary>
        private static IEnumerable<string> WhereProList(IEnumerable<string> items, Func<string, bool> predicate) => items.Where(predicate);

        /// <summary>
        /// string.Join over an empty sequence returns an empty string.
        /// </summary>
        private static string JoinProList(string separator, IEnumerable<string> items) => string.Join(separator, items);

        /// <summary>
        /// Returns true as soon as one item exists and false for an empty sequence, enumerating at
        /// most one element.
        /// </summary>
        private static bool AnyProList(IEnumerable<string> items) => items.Any();

        /// <summary>
        /// String concatenation with + treats a null operand as empty, so it never throws on null.
        /// </summary>
        private static string ConcatProList(string first, string second) => first + second;

        /// <summary>
        /// Nineteen slots; indices 6, 12 and 14 are not assigned here and keep the default value
        /// zero, so only the assigned indices hold callable addresses.
        /// </summary>
        private static unsafe void InitializeExcludeFilterCallTable() {
            getThreeLetterISOLanguageNameGetReturnValue = new nint[19];
            getThreeLetterISOLanguageNameGetReturnValue[0] = (nint)(delegate*<optimizePRO.dnu>)(&CreateExcludeClosure);
            getThreeLetterISOLanguageNameGetReturnValue[1] = (nint)(delegate*<string, string>)(&ReadExcludeProList);
            getThreeLetterISOLanguageNameGetReturnValue[2] = (nint)(delegate*<optimizePRO, string>)(&CallGetExcludesList);
            getThreeLetterISOLanguageNameGetReturnValue[3] = (nint)(delegate*<string, char[], StringSplitOptions, string[]>)(&SplitExcludeList);
            getThreeLetterISOLanguageNameGetReturnValue[4] = (nint)(delegate*<Func<string, string>>)(&GetCachedExcludeSelector);
            getThreeLetterISOLanguageNameGetReturnValue[5] = (nint)(delegate*<optimizePRO.dnk>)(&GetLambdaInstanceForExcludes);
            getThreeLetterISOLanguageNameGetReturnValue[7] = (nint)(delegate*<IEnumerable<string>, Func<string, string>, IEnumerable<string>>)(&SelectExcludes);
            getThreeLetterISOLanguageNameGetReturnValue[8] = (nint)(delegate*<StringComparer>)(&GetOrdinalIgnoreCase);
            getThreeLetterISOLanguageNameGetReturnValue[9] = (nint)(delegate*<IEnumerable<string>, IEqualityComparer<string>, HashSet<string>>)(&CreateExcludeSet);
            // Slot 10 mirrors slot 3 so the pro-list text can be split separately from the
            // excludes text.
            getThreeLetterISOLanguageNameGetReturnValue[10] = (nint)(delegate*<string, char[], StringSplitOptions, string[]>)(&SplitProList);
            getThreeLetterISOLanguageNameGetReturnValue[11] = (nint)(delegate*<Func<string, string>>)(&GetCachedProListSelector);
            getThreeLetterISOLanguageNameGetReturnValue[13] = (nint)(delegate*<IEnumerable<string>, Func<string, string>, IEnumerable<string>>)(&SelectProList);
            getThreeLetterISOLanguageNameGetReturnValue[15] = (nint)(delegate*<IEnumerable<string>, Func<string, bool>, IEnumerable<string>>)(&WhereProList);
            getThreeLetterISOLanguageNameGetReturnValue[16] = (nint)(delegate*<string, IEnumerable<string>, string>)(&JoinProList);
            getThreeLetterISOLanguageNameGetReturnValue[17] = (nint)(delegate*<IEnumerable<string>, bool>)(&AnyProList);
            getThreeLetterISOLanguageNameGetReturnValue[18] = (nint)(delegate*<string, string, string>)(&ConcatProList);
        }

        /// <summary>
        /// Same forwarding to ReadProList, registered for the cleanup table.
        /// </summary>
        private static string ReadCleanupProList(string fileName) => ReadProList(fileName);

        private static string[] SplitCleanupProList(string text, char[] separators, StringSplitOptions options) => text.Split(separators, options);

        /// <summary>
        /// Returns the static field znk of dnk.
        /// </summary>
        private static Func<string, string> GetCachedCleanupSelector() => optimizePRO.dnk.znk;

        /// <summary>
        /// Returns the same dnk.zmi as the other GetLambdaInstance wrappers.
        /// </summary>
        private static optimizePRO.dnk GetLambdaInstanceForCleanup() => optimizePRO.dnk.zmi;

        private static IEnumerable<string> SelectCleanupProList(IEnumerable<string> items, Func<string, string> selector) => items.Select(selector);

        /// <summary>
        /// Joins with the separator the caller passes; an empty sequence yields an empty string.
        /// </summary>
        private static string JoinCleanupProList(string separator, IEnumerable<string> items) => string.Join(separator, items);

        private static bool AnyCleanupProList(IEnumerable<string> items) => items.Any();

        private static string ConcatCleanupProList(string first, string second) => first + second;

        /// <summary>
        /// Nine slots; index 4 is not assigned and stays zero.
        /// </summary>
        private static unsafe void InitializeCleanupCallTable() {
            HIJRIpValue = new nint[9];
            HIJRIpValue[0] = (nint)(delegate*<string, string>)(&ReadCleanupProList);
            HIJRIpValue[1] = (nint)(delegate*<string, char[], StringSplitOptions, string[]>)(&SplitCleanupProList);
            HIJRIpValue[2] = (nint)(delegate*<Func<string, string>>)(&GetCachedCleanupSelector);
            HIJRIpValue[3] = (nint)(delegate*<optimizePRO.dnk>)(&GetLambdaInstanceForCleanup);
            HIJRIpValue[5] = (nint)(delegate*<IEnumerable<string>, Func<string, string>, IEnumerable<string>>)(&SelectCleanupProList);
            HIJRIpValue[6] = (nint)(delegate*<string, IEnumerable<string>, string>)(&JoinCleanupProList);
            HIJRIpValue[7] = (nint)(delegate*<IEnumerable<string>, bool>)(&AnyCleanupProList);
            HIJRIpValue[8] = (nint)(delegate*<string, string, string>)(&ConcatCleanupProList);
        }

        /// <summary>
        /// Creates a new dnv on each call.
        /// </summary>
        private static optimizePRO.dnv CreateExcludeCheckClosure() => new optimizePRO.dnv();

        /// <summary>
        /// Trim removes leading and trailing white space only; inner spaces stay, so "  my game.exe
        /// " becomes "my game.exe".
        /// </summary>
        private static string TrimExcludeName(string text) => text.Trim();

        /// <summary>
        /// Same excludes text as slot 2 of the exclude-filter table, for the membership check.
        /// </summary>
        private static string CallGetExcludesListForCheck(optimizePRO pro) => pro.GetExcludesList();

        private static string[] SplitExcludesForCheck(string text, char[] separators, StringSplitOptions options) => text.Split(separators, options);

        /// <summary>
        /// Stops at the first item the predicate accepts and returns false for an empty sequence.
        /// </summary>
        private static bool AnyExcludeMatch(IEnumerable<string> items, Func<string, bool> predicate) => items.Any(predicate);

        /// <summary>
        /// Six slots; index 4 is not assigned and stays zero.
        /// </summary>
        private static unsafe void InitializeExcludeCheckCallTable() {
            IsTypeVisibleFromComgetUsedSize = new nint[6];
            IsTypeVisibleFromComgetUsedSize[0] = (nint)(delegate*<optimizePRO.dnv>)(&CreateExcludeCheckClosure);
            IsTypeVisibleFromComgetUsedSize[1] = (nint)(delegate*<string, string>)(&TrimExcludeName);
            IsTypeVisibleFromComgetUsedSize[2] = (nint)(delegate*<optimizePRO, string>)(&CallGetExcludesListForCheck);
            IsTypeVisibleFromComgetUsedSize[3] = (nint)(delegate*<string, char[], StringSplitOptions, string[]>)(&SplitExcludesForCheck);
            IsTypeVisibleFromComgetUsedSize[5] = (nint)(delegate*<IEnumerable<string>, Func<string, bool>, bool>)(&AnyExcludeMatch);
        }

        /// <summary>
        /// Trims the name before it is appended, so surrounding white space is not written to the
        /// list.
        /// </summary>
        private static string TrimAppendName(string text) => text.Trim();

        /// <summary>
        /// Forwards the file name and the entry to AppendProList in that order.
        /// </summary>
        private static void CallAppendProList(string fileName, string entry) => AppendProList(fileName, entry);

        /// <summary>
        /// Slot 0 trims the name and slot 1 appends it to the named list.
        /// </summary>
        private static unsafe void InitializeAppendCallTable() {
            PublisherTrimStart = new nint[2];
            PublisherTrimStart[0] = (nint)(delegate*<string, string>)(&TrimAppendName);
            PublisherTrimStart[1] = (nint)(delegate*<string, string, void>)(&CallAppendProList);
        }

        /// <summary>
        /// Creates a new dnw on each call.
        /// </summary>
        private static optimizePRO.dnw CreateRemoveClosure() => new optimizePRO.dnw();

        /// <summary>
        /// Reads the closure's procesname field (spelled as it stands).
        /// </summary>
        private static string GetClosureProcessName(optimizePRO.dnw closure) => closure.procesname;

        private static string TrimRemoveName(string text) => text.Trim();

        private static string ReadRemoveProList(string fileName) => ReadProList(fileName);

        private static string[] SplitRemoveProList(string text, char[] separators, StringSplitOptions options) => text.Split(separators, options);

        /// <summary>
        /// Returns the static field znl of dnk.
        /// </summary>
        private static Func<string, string> GetCachedRemoveSelector() => optimizePRO.dnk.znl;

        private static optimizePRO.dnk GetLambdaInstanceForRemove() => optimizePRO.dnk.zmi;

        private static IEnumerable<string> SelectRemoveProList(IEnumerable<string> items, Func<string, string> selector) => items.Select(selector);

        private static IEnumerable<string> WhereRemoveProList(IEnumerable<string> items, Func<string, bool> predicate) => items.Where(predicate);

        /// <summary>
        /// ToList runs the deferred Select and Where chain once and keeps the result; without it,
        /// each later enumeration would rerun the selector and predicate.
        /// </summary>
        private static List<string> ToRemoveList(IEnumerable<string> items) => items.ToList();

        private static string JoinRemoveProList(string separator, IEnumerable<string> items) => string.Join(separator, items);

        private static bool AnyRemoveProList(IEnumerable<string> items) => items.Any();

        private static string ConcatRemoveProList(string first, string second) => first + second;

        /// <summary>
        /// Forwards to WriteProList, which receives the whole new content for the named file.
        /// </summary>
        private static void CallWriteProListForRemove(string fileName, string content) => WriteProList(fileName, content);

        /// <summary>
        /// Sixteen slots; indices 7 and 9 are not assigned and stay zero. Slots run from creating
        /// the closure, through reading, trimming, splitting, selecting and filtering the list, to
        /// joining it and writing it back in slot 15.
        /// </summary>
        private static unsafe void InitializeRemoveCallTable() {
            RemotingProfilerEventGetArrayMethod = new nint[16];
            RemotingProfilerEventGetArrayMethod[0] = (nint)(delegate*<optimizePRO.dnw>)(&CreateRemoveClosure);
            RemotingProfilerEventGetArrayMethod[1] = (nint)(delegate*<optimizePRO.dnw, string>)(&GetClosureProcessName);
            RemotingProfilerEventGetArrayMethod[2] = (nint)(delegate*<string, string>)(&TrimRemoveName);
            RemotingProfilerEventGetArrayMethod[3] = (nint)(delegate*<string, string>)(&ReadRemoveProList);
            RemotingProfilerEventGetArrayMethod[4] = (nint)(delegate*<string, char[], StringSplitOptions, string[]>)(&SplitRemoveProList);
            RemotingProfilerEventGetArrayMethod[5] = (nint)(delegate*<Func<string, string>>)(&GetCachedRemoveSelector);
            RemotingProfilerEventGetArrayMethod[6] = (nint)(delegate*<optimizePRO.dnk>)(&GetLambdaInstanceForRemove);
            RemotingProfilerEventGetArrayMethod[8] = (nint)(delegate*<IEnumerable<string>, Func<string, string>, IEnumerable<string>>)(&SelectRemoveProList);
            RemotingProfilerEventGetArrayMethod[10] = (nint)(delegate*<IEnumerable<string>, Func<string, bool>, IEnumerable<string>>)(&WhereRemoveProList);
            RemotingProfilerEventGetArrayMethod[11] = (nint)(delegate*<IEnumerable<string>, List<string>>)(&ToRemoveList);
            RemotingProfilerEventGetArrayMethod[12] = (nint)(delegate*<string, IEnumerable<string>, string>)(&JoinRemoveProList);
            RemotingProfilerEventGetArrayMethod[13] = (nint)(delegate*<IEnumerable<string>, bool>)(&AnyRemoveProList);
            RemotingProfilerEventGetArrayMethod[14] = (nint)(delegate*<string, string, string>)(&ConcatRemoveProList);
            RemotingProfilerEventGetArrayMethod[15] = (nint)(delegate*<string, string, void>)(&CallWriteProListForRemove);
        }

        /// <summary>
        /// Trims the game name before it is stored.
        /// </summary>
        private static string TrimGameName(string text) => text.Trim();

        private static void CallAppendProListForGame(string fileName, string entry) => AppendProList(fileName, entry);

        /// <summary>
        /// Passes the four strings to TempDataVault.RememberLastRunGame in the same order they
        /// arrive.
        /// </summary>
        private static void CallRememberLastRunGame(string first, string second, string third, string fourth) => TempDataVault.RememberLastRunGame(first, second, third, fourth);

        /// <summary>
        /// Slot 0 trims, slot 1 appends to a list file, and slot 2 records the last-run game.
        /// </summary>
        private static unsafe void InitializeLastRunGameCallTable() {
            getMajorRevisionBleUn = new nint[3];
            getMajorRevisionBleUn[0] = (nint)(delegate*<string, string>)(&TrimGameName);
            getMajorRevisionBleUn[1] = (nint)(delegate*<string, string, void>)(&CallAppendProListForGame);
            getMajorRevisionBleUn[2] = (nint)(delegate*<string, string, string, string, void>)(&CallRememberLastRunGame);
        }

        /// <summary>
        /// Returns GetAddonProcessListNoFullscreenJustActive as text to be split by slot 1.
        /// </summary>
        private static string CallGetAddonProcessList(optimizePRO pro) => pro.GetAddonProcessListNoFullscreenJustActive();

        /// <summary>
        /// Uses the single-character Split overload, unlike the char[] splitters elsewhere in this
        /// file.
        /// </summary>
        private static string[] SplitAddonList(string text, char separator, StringSplitOptions options) => text.Split(separator, options);

        /// <summary>
        /// string.EndsWith(string) compares using the current culture; EndsWith("game.exe", ".exe")
        /// is true.
        /// </summary>
        private static bool EndsWithText(string text, string suffix) => text.EndsWith(suffix);

        /// <summary>
        /// Replaces every occurrence; Replace("game.exe", ".exe", "") gives "game". An empty
        /// oldValue makes string.Replace throw ArgumentException.
        /// </summary>
        private static string ReplaceText(string text, string oldValue, string newValue) => text.Replace(oldValue, newValue);

        /// <summary>
        /// String == is an ordinal, case-sensitive comparison, so "Game" and "game" differ; two
        /// nulls compare equal.
        /// </summary>
        private static bool TextEquals(string first, string second) => first == second;

        /// <summary>
        /// Five slots, all assigned, covering how the addon list is fetched, split and compared by
        /// name.
        /// </summary>
        private static unsafe void InitializeAddonCallTable() {
            setSiteCompleteOnInvokePromise = new nint[5];
            setSiteCompleteOnInvokePromise[0] = (nint)(delegate*<optimizePRO, string>)(&CallGetAddonProcessList);
            setSiteCompleteOnInvokePromise[1] = (nint)(delegate*<string, char, StringSplitOptions, string[]>)(&SplitAddonList);
            setSiteCompleteOnInvokePromise[2] = (nint)(delegate*<string, string, bool>)(&EndsWithText);
            setSiteCompleteOnInvokePromise[3] = (nint)(delegate*<string, string, string, string>)(&ReplaceText);
            setSiteCompleteOnInvokePromise[4] = (nint)(delegate*<string, string, bool>)(&TextEquals);
        }

        private static string ReadAddonProList(string fileName) => ReadProList(fileName);

        private static string[] SplitAddonProList(string text, char[] separators, StringSplitOptions options) => text.Split(separators, options);

        /// <summary>
        /// Returns the static field znm of dnk.
        /// </summary>
        private static Func<string, string> GetCachedAddonSelector() => optimizePRO.dnk.znm;

        private static optimizePRO.dnk GetLambdaInstanceForAddons() => optimizePRO.dnk.zmi;

        private static IEnumerable<string> SelectAddonProList(IEnumerable<string> items, Func<string, string> selector) => items.Select(selector);

        /// <summary>
        /// Materializes the selected list so it can be enumerated more than once.
        /// </summary>
        private static List<string> ToAddonList(IEnumerable<string> items) => items.ToList();

        /// <summary>
        /// Fetches the current addon process list again, for comparison with the stored list.
        /// </summary>
        private static string CallGetAddonProcessListForDiff(optimizePRO pro) => pro.GetAddonProcessListNoFullscreenJustActive();

        /// <summary>
        /// Returns the static field znn of dnk.
        /// </summary>
        private static Func<string, string> GetCachedActiveAddonSelector() => optimizePRO.dnk.znn;

        /// <summary>
        /// Except returns distinct items from the first sequence that are absent from the second,
        /// using default case-sensitive string equality; {"a","b","a"} except {"b"} yields just
        /// "a".
        /// </summary>
        private static IEnumerable<string> ExceptAddons(IEnumerable<string> items, IEnumerable<string> excluded) => items.Except(excluded);

        private static string JoinAddonProList(string separator, IEnumerable<string> items) => string.Join(separator, items);

        private static bool AnyAddonProList(IEnumerable<string> items) => items.Any();

        private static string ConcatAddonProList(string first, string second) => first + second;

        /// <summary>
        /// Thirteen slots; index 4 is not assigned and stays zero.
        /// </summary>
        private static unsafe void InitializeAddonDiffCallTable() {
            GetCommandLineArgsTimeSpanArray = new nint[13];
            GetCommandLineArgsTimeSpanArray[0] = (nint)(delegate*<string, string>)(&ReadAddonProList);
            GetCommandLineArgsTimeSpanArray[1] = (nint)(delegate*<string, char[], StringSplitOptions, string[]>)(&SplitAddonProList);
            GetCommandLineArgsTimeSpanArray[2] = (nint)(delegate*<Func<string, string>>)(&GetCachedAddonSelector);
            GetCommandLineArgsTimeSpanArray[3] = (nint)(delegate*<optimizePRO.dnk>)(&GetLambdaInstanceForAddons);
            GetCommandLineArgsTimeSpanArray[5] = (nint)(delegate*<IEnumerable<string>, Func<string, string>, IEnumerable<string>>)(&SelectAddonProList);
            GetCommandLineArgsTimeSpanArray[6] = (nint)(delegate*<IEnumerable<string>, List<string>>)(&ToAddonList);
            GetCommandLineArgsTimeSpanArray[7] = (nint)(delegate*<optimizePRO, string>)(&CallGetAddonProcessListForDiff);
            GetCommandLineArgsTimeSpanArray[8] = (nint)(delegate*<Func<string, string>>)(&GetCachedActiveAddonSelector);
            GetCommandLineArgsTimeSpanArray[9] = (nint)(delegate*<IEnumerable<string>, IEnumerable<string>, IEnumerable<string>>)(&ExceptAddons);
            GetCommandLineArgsTimeSpanArray[10] = (nint)(delegate*<string, IEnumerable<string>, string>)(&JoinAddonProList);
            GetCommandLineArgsTimeSpanArray[11] = (nint)(delegate*<IEnumerable<string>, bool>)(&AnyAddonProList);
            GetCommandLineArgsTimeSpanArray[12] = (nint)(delegate*<string, string, string>)(&ConcatAddonProList);
        }

        /// <summary>
        /// Returns string.Empty, which can be passed as the content argument to slot 1.
        /// </summary>
        private static string GetEmptyText() => string.Empty;

        /// <summary>
        /// Forwards the file name and content to WriteProList unchanged.
        /// </summary>
        private static void CallWriteProList(string fileName, string content) => WriteProList(fileName, content);

        /// <summary>
        /// Two slots: an empty text provider and a writer.
        /// </summary>
        private static unsafe void InitializeWriteCallTable() {
            GetHourInterfaceMarshaler = new nint[2];
            GetHourInterfaceMarshaler[0] = (nint)(delegate*<string>)(&GetEmptyText);
            GetHourInterfaceMarshaler[1] = (nint)(delegate*<string, string, void>)(&CallWriteProList);
        }

        /// <summary>
        /// Forwards to ReadProList but is not placed in any table here, so it is called directly.
        /// </summary>
        private static string ReadProListText(string fileName) => ReadProList(fileName);
    }
}
