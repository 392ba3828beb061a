/*
 * Builds static tables of raw method addresses: each Initialize method allocates a fixed-size nint
 * array and stores, at chosen indices, the address of a static wrapper, cast through a delegate*
 * type that matches that wrapper's exact signature. The wrappers each forward to one step of
 * handling process list text, such as ReadProList, WriteProList and AppendProList, splitting, LINQ
 * projection, filtering, sorting and joining. Others forward to string, settings, process-list
 * task, skip-list, command and file-system calls. Before reading a table, a caller must run the
 * matching Initialize method. Each entry must be cast back to the same delegate* signature it was
 * stored with, because calling through any other signature is undefined; slots that no line
 * assigns keep the default zero.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using lanneren.Common;
using lanneren.Engine.Management;
using lanneren.Internals.Native;
using lanneren.Scripts.Pro;
using static lanneren.Common.MainFunctions;
namespace lanneren.Engine
{
    public partial class optimizePRO
    {
        /// <summary>
        /// Assigns all twelve slots, 0 through 11, with the addresses of the named static methods;
        /// the cast on each line is the only record of how the entry must be invoked, for example
        /// slot 9 takes a string, a char array and StringSplitOptions and returns a string array.
        /// </summary>
        private static unsafe void InitializeProcessLookupTable()
        {
// A fresh array replaces whatever the field held, so running this again rebuilds the table with
// the same addresses.
CMSSECTIONIDENTRYPOINTSECTIONTrustedCredentialManagerAccess = new nint[12];
CMSSECTIONIDENTRYPOINTSECTIONTrustedCredentialManagerAccess[0] = (nint)(delegate*<doa>)(&FirstPermissionThatFailedManualResetEvent);
CMSSECTIONIDENTRYPOINTSECTIONTrustedCredentialManagerAccess[1] = (nint)(delegate*<doa, string>)(&RemoveAtIsAttached);
CMSSECTIONIDENTRYPOINTSECTIONTrustedCredentialManagerAccess[2] = (nint)(delegate*<string, string>)(&StartingAlt);
CMSSECTIONIDENTRYPOINTSECTIONTrustedCredentialManagerAccess[3] = (nint)(delegate*<string, Process>)(&setSelfAffectingThreadingCurrencyNativeName);
CMSSECTIONIDENTRYPOINTSECTIONTrustedCredentialManagerAccess[4] = (nint)(delegate*<Process, string>)(&PercentDecimalSeparatorFileAssociationEntry);
CMSSECTIONIDENTRYPOINTSECTIONTrustedCredentialManagerAccess[5] = (nint)(delegate*<string, bool>)(&EvidenceLockHolderConcurrentScheduler);
CMSSECTIONIDENTRYPOINTSECTIONTrustedCredentialManagerAccess[6] = (nint)(delegate*<Process, string>)(&MLangEncoderFileIOPermission);
CMSSECTIONIDENTRYPOINTSECTIONTrustedCredentialManagerAccess[7] = (nint)(delegate*<IDisposable, void>)(&ThreadPoolGlobalsEnclosingMark);
CMSSECTIONIDENTRYPOINTSECTIONTrustedCredentialManagerAccess[8] = (nint)(delegate*<optimizePRO, string>)(&GetTypeInfoTypeGetMonthName);
CMSSECTIONIDENTRYPOINTSECTIONTrustedCredentialManagerAccess[9] = (nint)(delegate*<string, char[], StringSplitOptions, string[]>)(&GetRuntimeMethodHandleFromMetadataTokenCanon);
CMSSECTIONIDENTRYPOINTSECTIONTrustedCredentialManagerAccess[10] = (nint)(delegate*<object, nint, Func<string, bool>>)(&DateTimeRawInfoPOLICYVIEWAUDITINFORMATION);
CMSSECTIONIDENTRYPOINTSECTIONTrustedCredentialManagerAccess[11] = (nint)(delegate*<IEnumerable<string>, Func<string, bool>, bool>)(&UndogetReferenceIdentity);
        }
private static dob NewDob() => new();
/// <summary>
/// Passes the argument unchanged to ReadProList and returns its result; it is stored at slot 1 of
/// the merge table.
/// </summary>
static string ReadProListForMerge(string a) => ReadProList(a);
/// <summary>
/// With RemoveEmptyEntries, "a\n\nb" split on '\n' yields ["a","b"]; with None it yields
/// ["a","","b"], so the option decides whether blank lines survive.
/// </summary>
static string[] SplitForMerge(string a, char[] b, StringSplitOptions c) => a.Split(b, c);
/// <summary>
/// Hands out the selector held in dnk.znv; its type matches the second argument of SelectPairs at
/// merge slot 6.
/// </summary>
static Func<string, j<string, string>> GetPairSelector() => dnk.znv;
static dnk GetDnkInstanceForMerge() => dnk.zmi;
/// <summary>
/// Select is deferred, so the selector runs only when the result is enumerated, for example by
/// ToListForMerge or JoinForMerge, and any exception it throws surfaces there rather than here.
/// </summary>
static IEnumerable<j<string, string>> SelectPairs(IEnumerable<string> a, Func<string, j<string, string>> b) => System.Linq.Enumerable.Select(a, b);
/// <summary>
/// Where is also deferred; each pair is tested only as the sequence is walked, and nothing is
/// filtered until then.
/// </summary>
static IEnumerable<j<string, string>> WherePairs(IEnumerable<j<string, string>> a, Func<j<string, string>, bool> b) => System.Linq.Enumerable.Where(a, b);
static Func<j<string, string>, string> GetPairKeySelector() => dnk.znw;
static IEnumerable<string> SelectPairValues(IEnumerable<j<string, string>> a, Func<j<string, string>, string> b) => System.Linq.Enumerable.Select(a, b);
/// <summary>
/// Enumerates the chain once and keeps the results, so the later Count and Join calls see the same
/// items without rerunning the dnk selectors.
/// </summary>
static List<string> ToListForMerge(IEnumerable<string> a) => System.Linq.Enumerable.ToList(a);
/// <summary>
/// On an empty sequence this returns "", and a null element becomes an empty segment: Join("\n",
/// ["a", null, "b"]) gives "a\n\nb".
/// </summary>
static string JoinForMerge(string a, IEnumerable<string> b) => string.Join(a, b);
static int CountForMerge(List<string> a) => a.Count;
/// <summary>
/// A null operand counts as empty, so null + "x" is "x" and null + null is "".
/// </summary>
static string ConcatForMerge(string a, string b) => a + b;
static void WriteProListForMerge(string a, string b) => WriteProList(a, b);
        /// <summary>
        /// Seventeen slots are allocated, but 5, 7 and 10 are never assigned and stay zero, so they
        /// must not be invoked. The assigned indices run from dob creation (0) and reading (1)
        /// through split (2), pair projection (6), filtering (8), value projection (11), ToList
        /// (12), Join (13), Count (14) and concatenation (15) to writing (16).
        /// </summary>
        private static unsafe void InitializeProListMergeTable()
        {
JaggedOffsetPinningHelper = new nint[17];
JaggedOffsetPinningHelper[0] = (nint)(delegate*<dob>)(&NewDob);
JaggedOffsetPinningHelper[1] = (nint)(delegate*<string, string>)(&ReadProListForMerge);
JaggedOffsetPinningHelper[2] = (nint)(delegate*<string, char[], StringSplitOptions, string[]>)(&SplitForMerge);
JaggedOffsetPinningHelper[3] = (nint)(delegate*<Func<string, j<string, string>>>)(&GetPairSelector);
JaggedOffsetPinningHelper[4] = (nint)(delegate*<dnk>)(&GetDnkInstanceForMerge);
JaggedOffsetPinningHelper[6] = (nint)(delegate*<IEnumerable<string>, Func<string, j<string, string>>, IEnumerable<j<string, string>>>)(&SelectPairs);
JaggedOffsetPinningHelper[8] = (nint)(delegate*<IEnumerable<j<string, string>>, Func<j<string, string>, bool>, IEnumerable<j<string, string>>>)(&WherePairs);
JaggedOffsetPinningHelper[9] = (nint)(delegate*<Func<j<string, string>, string>>)(&GetPairKeySelector);
JaggedOffsetPinningHelper[11] = (nint)(delegate*<IEnumerable<j<string, string>>, Func<j<string, string>, string>, IEnumerable<string>>)(&SelectPairValues);
JaggedOffsetPinningHelper[12] = (nint)(delegate*<IEnumerable<string>, List<string>>)(&ToListForMerge);
JaggedOffsetPinningHelper[13] = (nint)(delegate*<string, IEnumerable<string>, string>)(&JoinForMerge);
JaggedOffsetPinningHelper[14] = (nint)(delegate*<List<string>, int>)(&CountForMerge);
JaggedOffsetPinningHelper[15] = (nint)(delegate*<string, string, string>)(&ConcatForMerge);
JaggedOffsetPinningHelper[16] = (nint)(delegate*<string, string, void>)(&WriteProListForMerge);
        }
static string EmptyForCleanup() => string.Empty;
static string[] SplitForCleanup(string a, char[] b, StringSplitOptions c) => a.Split(b, c);
static Func<string, string> GetTrimSelectorForCleanup() => dnk.znx;
static dnk GetDnkInstanceForCleanup() => dnk.zmi;
static IEnumerable<string> SelectForCleanup(IEnumerable<string> a, Func<string, string> b) => System.Linq.Enumerable.Select(a, b);
static Func<string, bool> GetFilterForCleanup() => dnk.zny;
static IEnumerable<string> WhereForCleanup(IEnumerable<string> a, Func<string, bool> b) => System.Linq.Enumerable.Where(a, b);
static string JoinForCleanup(string a, IEnumerable<string> b) => string.Join(a, b);
/// <summary>
/// Returns true only for null or "", so "  " counts as non-empty here, unlike IsBlank, which also
/// accepts whitespace-only text.
/// </summary>
static bool IsNullOrEmptyForCleanup(string a) => string.IsNullOrEmpty(a);
static string ConcatForCleanup(string a, string b) => a + b;
        /// <summary>
        /// Twelve slots, of which 4 and 7 are left at zero; the rest pair the selector getters (2,
        /// 6) with the Select (5) and Where (8) they fit.
        /// </summary>
        private static unsafe void InitializeProListCleanupTable()
        {
SymbolTokenTaskNode = new nint[12];
SymbolTokenTaskNode[0] = (nint)(delegate*<string>)(&EmptyForCleanup);
SymbolTokenTaskNode[1] = (nint)(delegate*<string, char[], StringSplitOptions, string[]>)(&SplitForCleanup);
SymbolTokenTaskNode[2] = (nint)(delegate*<Func<string, string>>)(&GetTrimSelectorForCleanup);
SymbolTokenTaskNode[3] = (nint)(delegate*<dnk>)(&GetDnkInstanceForCleanup);
SymbolTokenTaskNode[5] = (nint)(delegate*<IEnumerable<string>, Func<string, string>, IEnumerable<string>>)(&SelectForCleanup);
SymbolTokenTaskNode[6] = (nint)(delegate*<Func<string, bool>>)(&GetFilterForCleanup);
SymbolTokenTaskNode[8] = (nint)(delegate*<IEnumerable<string>, Func<string, bool>, IEnumerable<string>>)(&WhereForCleanup);
SymbolTokenTaskNode[9] = (nint)(delegate*<string, IEnumerable<string>, string>)(&JoinForCleanup);
SymbolTokenTaskNode[10] = (nint)(delegate*<string, bool>)(&IsNullOrEmptyForCleanup);
SymbolTokenTaskNode[11] = (nint)(delegate*<string, string, string>)(&ConcatForCleanup);
        }
/// <summary>
/// True for null, "" and whitespace-only text such as " \t\r\n".
/// </summary>
private static bool IsBlank(string a) => string.IsNullOrWhiteSpace(a);
static string EmptyString() => string.Empty;
/// <summary>
/// Removes leading and trailing whitespace only: "  a b \r" becomes "a b".
/// </summary>
static string TrimText(string a) => a.Trim();
/// <summary>
/// Ordinal search that returns the first index or -1 when the char is absent, so the result needs
/// checking before it is used with SubstringOf.
/// </summary>
static int IndexOfChar(string a, char b) => a.IndexOf(b);
/// <summary>
/// Takes c chars from index b; with "key=val" and IndexOf('=') = 3, Substring(0, 3) is "key". It
/// throws ArgumentOutOfRangeException if b or c is negative or b + c exceeds the length, including
/// when -1 from IndexOfChar is passed through.
/// </summary>
static string SubstringOf(string a, int b, int c) => a.Substring(b, c);
/// <summary>
/// The comparison decides case: "App.EXE" ends with ".exe" under OrdinalIgnoreCase but not under
/// Ordinal.
/// </summary>
static bool EndsWithText(string a, string b, StringComparison c) => a.EndsWith(b, c);
static int LengthOf(string a) => a.Length;
        /// <summary>
        /// All seven slots are assigned, in the order the wrappers above are declared.
        /// </summary>
        private static unsafe void InitializeStringHelperTable()
        {
IsMailNewsDisplayCancellationTokenSource = new nint[7];
IsMailNewsDisplayCancellationTokenSource[0] = (nint)(delegate*<string, bool>)(&IsBlank);
IsMailNewsDisplayCancellationTokenSource[1] = (nint)(delegate*<string>)(&EmptyString);
IsMailNewsDisplayCancellationTokenSource[2] = (nint)(delegate*<string, string>)(&TrimText);
IsMailNewsDisplayCancellationTokenSource[3] = (nint)(delegate*<string, char, int>)(&IndexOfChar);
IsMailNewsDisplayCancellationTokenSource[4] = (nint)(delegate*<string, int, int, string>)(&SubstringOf);
IsMailNewsDisplayCancellationTokenSource[5] = (nint)(delegate*<string, string, StringComparison, bool>)(&EndsWithText);
IsMailNewsDisplayCancellationTokenSource[6] = (nint)(delegate*<string, int>)(&LengthOf);
        }
private static ProSettingsSnapshot GetCurrentProSettings() => ProSessionRuntime.CurrentOrApp();
static bool IsKernelTimerEnabled(ProSettingsSnapshot a) => a.KernelTimer;
/// <summary>
/// As a member of the same class, the static wrapper can read the private instance field
/// _testForceSession directly.
/// </summary>
static bool IsTestSessionForced(optimizePRO a) => a._testForceSession;
static bool IsKernelTimerSkipListEnabled(ProSettingsSnapshot a) => a.KernelTimerSkipList;
static bool IsInKernelTimerSkipList(optimizePRO a, string b) => a.IsProcessInKernelTimerSkipList(b);
static Task<string> GetAllProcessListTask(optimizePRO a) => a.GetAllProcessListAsync();
/// <summary>
/// Passing false lets the continuation run without returning to the captured synchronization
/// context.
/// </summary>
static ConfiguredTaskAwaitable<string> ConfigureProcessListTask(Task<string> a, bool b) => a.ConfigureAwait(b);
static ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter GetProcessListAwaiter(ref ConfiguredTaskAwaitable<string> a) => a.GetAwaiter();
/// <summary>
/// For a completed task this returns the string. For an unfinished one it blocks the calling thread
/// until completion, and a faulted task rethrows its exception directly rather than wrapped in an
/// AggregateException.
/// </summary>
static string GetProcessListResult(ref ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter a) => a.GetResult();
static Task<string> GetAllProcessListOldTask(optimizePRO a) => a.GetAllProcessListOLDAsync();
static ConfiguredTaskAwaitable<string> ConfigureOldProcessListTask(Task<string> a, bool b) => a.ConfigureAwait(b);
static ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter GetOldProcessListAwaiter(ref ConfiguredTaskAwaitable<string> a) => a.GetAwaiter();
static string GetOldProcessListResult(ref ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter a) => a.GetResult();
static string ReadProListForSort(string a) => ReadProList(a);
static string[] SplitForSort(string a, char[] b, StringSplitOptions c) => a.Split(b, c);
static Func<string, string> GetNormalizeSelectorForSort() => dnk.zod;
static dnk GetDnkInstanceForSort() => dnk.zmi;
static IEnumerable<string> SelectForSort(IEnumerable<string> a, Func<string, string> b) => System.Linq.Enumerable.Select(a, b);
/// <summary>
/// Uses default string equality, which is ordinal and case-sensitive, so "A" and "a" both remain;
/// the first occurrence of each value is the one kept.
/// </summary>
static IEnumerable<string> DistinctForSort(IEnumerable<string> a) => System.Linq.Enumerable.Distinct(a);
static Func<string, string> GetOrderKeySelector() => dnk.zoe;
/// <summary>
/// Sorting is stable, so entries with equal keys keep their incoming order; keys are compared with
/// the default string comparer, which is culture-sensitive.
/// </summary>
static IOrderedEnumerable<string> OrderByForSort(IEnumerable<string> a, Func<string, string> b) => System.Linq.Enumerable.OrderBy(a, b);
static List<string> ToListForSort(IEnumerable<string> a) => System.Linq.Enumerable.ToList(a);
static string JoinForSort(string a, IEnumerable<string> b) => string.Join(a, b);
/// <summary>
/// Stops at the first element and returns false for an empty sequence, which lets a caller tell an
/// empty result apart from a joined "".
/// </summary>
static bool AnyForSort(IEnumerable<string> a) => System.Linq.Enumerable.Any(a);
static string ConcatForSort(string a, string b) => a + b;
        /// <summary>
        /// Fourteen slots, with 4 and 8 left at zero; the assigned ones run from read (0) and split
        /// (1) through Select (5), Distinct (6), OrderBy (9), ToList (10) and Join (11) to Any (12)
        /// and concatenation (13).
        /// </summary>
        private static unsafe void InitializeProListSortTable()
        {
MessageDictionaryLunarCalendar = new nint[14];
MessageDictionaryLunarCalendar[0] = (nint)(delegate*<string, string>)(&ReadProListForSort);
MessageDictionaryLunarCalendar[1] = (nint)(delegate*<string, char[], StringSplitOptions, string[]>)(&SplitForSort);
MessageDictionaryLunarCalendar[2] = (nint)(delegate*<Func<string, string>>)(&GetNormalizeSelectorForSort);
MessageDictionaryLunarCalendar[3] = (nint)(delegate*<dnk>)(&GetDnkInstanceForSort);
MessageDictionaryLunarCalendar[5] = (nint)(delegate*<IEnumerable<string>, Func<string, string>, IEnumerable<string>>)(&SelectForSort);
MessageDictionaryLunarCalendar[6] = (nint)(delegate*<IEnumerable<string>, IEnumerable<string>>)(&DistinctForSort);
MessageDictionaryLunarCalendar[7] = (nint)(delegate*<Func<string, string>>)(&GetOrderKeySelector);
MessageDictionaryLunarCalendar[9] = (nint)(delegate*<IEnumerable<string>, Func<string, string>, IOrderedEnumerable<string>>)(&OrderByForSort);
MessageDictionaryLunarCalendar[10] = (nint)(delegate*<IEnumerable<string>, List<string>>)(&ToListForSort);
MessageDictionaryLunarCalendar[11] = (nint)(delegate*<string, IEnumerable<string>, string>)(&JoinForSort);
MessageDictionaryLunarCalendar[12] = (nint)(delegate*<IEnumerable<string>, bool>)(&AnyForSort);
MessageDictionaryLunarCalendar[13] = (nint)(delegate*<string, string, string>)(&ConcatForSort);
        }
static string TrimProcessName(string a) => a.Trim();
/// <summary>
/// Case-sensitive ordinal replacement: ("app.exe", ".exe", "") gives "app". An empty or null b
/// throws, and a null c removes each match.
/// </summary>
static string ReplaceInProcessName(string a, string b, string c) => a.Replace(b, c);
static bool IsNeverSuspendProcess(string a) => ProcessSkipLists.IsNeverSuspend(a);
/// <summary>
/// Forwards both the name and the flag unchanged to the instance method, so the caller must supply
/// the optimizePRO instance.
/// </summary>
static bool IsOnActiveApiCatalogProxy(optimizePRO a, string b, bool c) => a.IsOnActiveApiCatalog(b, c);
static bool IsProtectedProcessName(string a) => ProcessSkipLists.IsProtectedProcess(a);
static void AppendProListEntry(string a, string b) => AppendProList(a, b);
/// <summary>
/// All six slots are assigned: name cleanup (0, 1), the three membership checks (2 to 4) and the
/// append (5).
/// </summary>
private static unsafe void InitializeSkipCheckTable()
{
getFileSectionPadLeft = new nint[6];
getFileSectionPadLeft[0] = (nint)(delegate*<string, string>)(&TrimProcessName);
getFileSectionPadLeft[1] = (nint)(delegate*<string, string, string, string>)(&ReplaceInProcessName);
getFileSectionPadLeft[2] = (nint)(delegate*<string, bool>)(&IsNeverSuspendProcess);
getFileSectionPadLeft[3] = (nint)(delegate*<optimizePRO, string, bool, bool>)(&IsOnActiveApiCatalogProxy);
getFileSectionPadLeft[4] = (nint)(delegate*<string, bool>)(&IsProtectedProcessName);
getFileSectionPadLeft[5] = (nint)(delegate*<string, string, void>)(&AppendProListEntry);
}
private static dod NewDod() => new();
/// <summary>
/// Returns the procesname field as stored, with no trimming; TrimForList and ReplaceForList exist
/// for that.
/// </summary>
static string GetProcessNameOf(dod a) => a.procesname;
static string TrimForList(string a) => a.Trim();
static string ReplaceForList(string a, string b, string c) => a.Replace(b, c);
static string ReadProListForList(string a) => ReadProList(a);
static string[] SplitForList(string a, char[] b, StringSplitOptions c) => a.Split(b, c);
static Func<string, string> GetSelectorForList() => dnk.zof;
static dnk GetDnkInstanceForList() => dnk.zmi;
static IEnumerable<string> SelectForList(IEnumerable<string> a, Func<string, string> b) => System.Linq.Enumerable.Select(a, b);
static IEnumerable<string> WhereForList(IEnumerable<string> a, Func<string, bool> b) => System.Linq.Enumerable.Where(a, b);
static List<string> ToListForList(IEnumerable<string> a) => System.Linq.Enumerable.ToList(a);
static string JoinForList(string a, IEnumerable<string> b) => string.Join(a, b);
static bool AnyForList(IEnumerable<string> a) => System.Linq.Enumerable.Any(a);
static string ConcatForList(string a, string b) => a + b;
static void WriteProListForList(string a, string b) => WriteProList(a, b);
/// <summary>
/// Seventeen slots, with 8 and 10 left at zero; the rest run from dod creation and name reading (0,
/// 1) through list read, split and projection (4 to 9), filtering (11), ToList, Join and Any (12 to
/// 14) to concatenation and writing (15, 16).
/// </summary>
private static unsafe void InitializeProcessNameListTable()
{
ICustomDebuggerNotificationCreateDirectories = new nint[17];
ICustomDebuggerNotificationCreateDirectories[0] = (nint)(delegate*<dod>)(&NewDod);
ICustomDebuggerNotificationCreateDirectories[1] = (nint)(delegate*<dod, string>)(&GetProcessNameOf);
ICustomDebuggerNotificationCreateDirectories[2] = (nint)(delegate*<string, string>)(&TrimForList);
ICustomDebuggerNotificationCreateDirectories[3] = (nint)(delegate*<string, string, string, string>)(&ReplaceForList);
ICustomDebuggerNotificationCreateDirectories[4] = (nint)(delegate*<string, string>)(&ReadProListForList);
ICustomDebuggerNotificationCreateDirectories[5] = (nint)(delegate*<string, char[], StringSplitOptions, string[]>)(&SplitForList);
ICustomDebuggerNotificationCreateDirectories[6] = (nint)(delegate*<Func<string, string>>)(&GetSelectorForList);
ICustomDebuggerNotificationCreateDirectories[7] = (nint)(delegate*<dnk>)(&GetDnkInstanceForList);
ICustomDebuggerNotificationCreateDirectories[9] = (nint)(delegate*<IEnumerable<string>, Func<string, string>, IEnumerable<string>>)(&SelectForList);
ICustomDebuggerNotificationCreateDirectories[11] = (nint)(delegate*<IEnumerable<string>, Func<string, bool>, IEnumerable<string>>)(&WhereForList);
ICustomDebuggerNotificationCreateDirectories[12] = (nint)(delegate*<IEnumerable<string>, List<string>>)(&ToListForList);
ICustomDebuggerNotificationCreateDirectories[13] = (nint)(delegate*<string, IEnumerable<string>, string>)(&JoinForList);
ICustomDebuggerNotificationCreateDirectories[14] = (nint)(delegate*<IEnumerable<string>, bool>)(&AnyForList);
ICustomDebuggerNotificationCreateDirectories[15] = (nint)(delegate*<string, string, string>)(&ConcatForList);
ICustomDebuggerNotificationCreateDirectories[16] = (nint)(delegate*<string, string, void>)(&WriteProListForList);
}
        private static OptimizePC NewOptimizePC() => new OptimizePC();
        /// <summary>
        /// String == compares values ordinally and case-sensitively; two nulls are equal, and null
        /// never equals "".
        /// </summary>
        static bool AreEqual(string a, string b) => a == b;
        /// <summary>
        /// Forwards the command text and flag unchanged to CMD_exe and returns its string result.
        /// </summary>
        static string RunCmd(OptimizePC a, string b, bool c) => a.CMD_exe(b, c);
/// <summary>
/// Three slots, all assigned: construct OptimizePC (0), compare (1) and run (2).
/// </summary>
private static unsafe void InitializeCommandTable()
{
GetHostEvidenceAllCultures = new nint[3];
GetHostEvidenceAllCultures[0] = (nint)(delegate*<OptimizePC>)(&NewOptimizePC);
GetHostEvidenceAllCultures[1] = (nint)(delegate*<string, string, bool>)(&AreEqual);
GetHostEvidenceAllCultures[2] = (nint)(delegate*<OptimizePC, string, bool, string>)(&RunCmd);
}
static string GetMainFolder(optimizePRO a) => a.mainfolderofapp;
/// <summary>
/// Joins with the platform separator, so on Windows ("base", "sub", "f.txt") gives
/// "base\sub\f.txt". Any rooted later argument discards the parts before it.
/// </summary>
static string CombinePath3(string a, string b, string c) => Path.Combine(a, b, c);
static string CombinePath(string a, string b) => Path.Combine(a, b);
static bool AreEqualText(string a, string b) => a == b;
/// <summary>
/// Returns false instead of throwing for null, empty or malformed paths, and also when the caller
/// lacks permission.
/// </summary>
static bool DirectoryExists(string a) => Directory.Exists(a);
/// <summary>
/// Creates every missing parent and does not fail if the directory already exists.
/// </summary>
static DirectoryInfo CreateDirectory(string a) => Directory.CreateDirectory(a);
/// <summary>
/// Returns false for null, a missing file or a path that names a directory.
/// </summary>
static bool FileExists(string a) => File.Exists(a);
static void RevertPrivacy() => Scripts.Pro.PrivacyTweaks.RevertPrivacyRestrictions();
/// <summary>
/// Creates the file or overwrites it completely; the containing directory must already exist.
/// </summary>
static void WriteAllText(string a, string b) => File.WriteAllText(a, b);
static void ApplyPrivacy() => Scripts.Pro.PrivacyTweaks.ApplyPrivacyRestrictions();
/// <summary>
/// Does not throw when the file is absent, so no FileExists check is needed before it.
/// </summary>
static void DeleteFile(string a) => File.Delete(a);
static string GetExceptionMessage(Exception a) => a.Message;
/// <summary>
/// Null operands count as empty, so a null message still yields the other text.
/// </summary>
static string ConcatText(string a, string b) => a + b;
    }
}
