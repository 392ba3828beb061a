/*
 * Supports reading Windows crash evidence from event logs, Windows Error Reporting folders and
 * dump files by keeping, for each stage of the work, a table of raw function pointers to one-line
 * static wrappers around library calls. The stages cover reading everything and building a batch,
 * inspecting one hit, parsing application-log events of several providers into CrashHit values,
 * merging and counting repeats, and helpers for text, paths, event XML and report folders. Shared
 * state lives in static fields: the pointer tables, scratch slots for record ids, times and
 * enumerators, and delegate slots in Lambdas and Readers. A table is null until its Init method
 * runs, either directly or through a Setup forwarder. MatchState, ReadState and ProgressRange fill
 * their own tables in static constructors.
 */
using System.Collections;
using System.Diagnostics.Eventing.Reader;
using System.Xml.Linq;

namespace lanneren.Domain.Tools;

internal static partial class CrashLogReader
{
    /// <summary>
    /// Internal and const, so code elsewhere in the assembly gets this value compiled in at each
    /// use.
    /// </summary>
    internal const int Days = 45;
    private const int MaxProgramHits = 150;
    private const int MaxProgramScan = 900;
    private const int MaxSystemHits = 150;
    private const int MaxSystemScan = 900;
    private const int MaxMessage = 4000;
    /// <summary>
    /// Neither XPath string is readonly; ApplicationXPathRef and SystemXPathRef hand out refs to
    /// these fields, so assigning through such a ref changes them. Both are null until that
    /// happens.
    /// </summary>
    private static string ApplicationXPath;
    private static string SystemXPath;
    /// <summary>
    /// Readonly fixes only the reference after type initialization; the set's contents can still
    /// change. Lookups through IsWerCrash use whatever comparer the set was built with.
    /// </summary>
    private static readonly HashSet<string> WerCrash;
    /// <summary>
    /// Every *Calls array stores method addresses cast to nint, so the signature is gone once
    /// stored. An entry is known only by its index, and calling it needs a cast back to the exact
    /// delegate* type used when it was stored.
    /// </summary>
    private static nint[] ReadAllCalls;
    private static CrashInspect LastInspect;
    private static nint[] InspectCalls;
    private static nint[] DescribeCalls;
    private static nint[] ReadProgramCalls;
    private static nint[] ParseProgramCalls;
    /// <summary>
    /// These nullable record-id slots are static, so one value is shared by every caller in the
    /// process. The *HasRecordId and *RecordValue wrappers take long? by ref, which lets a field
    /// like this be passed in place.
    /// </summary>
    private static System.Nullable<long> FaultRecordId;
    private static nint[] ParseFaultCalls;
    private static System.Nullable<long> DotnetRecordId;
    private static nint[] ParseDotnetCalls;
    /// <summary>
    /// EventData is a struct whose default has a null list. DataAt takes it by ref, so it reads
    /// this field's own storage rather than a copy.
    /// </summary>
    private static EventData WerData;
    private static System.Nullable<long> WerRecordId;
    private static nint[] ParseWerCalls;
    /// <summary>
    /// List&lt;CrashHit&gt;.Enumerator is a mutable struct. It must be advanced through a ref, as
    /// MergeMoveNext does, because advancing a copy leaves this field where it was.
    /// </summary>
    private static List<CrashHit>.Enumerator MergeCursor;
    private static nint[] MergeCalls;
    /// <summary>
    /// A default TimeSpan is zero until something assigns this field.
    /// </summary>
    private static System.TimeSpan MergeGap;
    private static nint[] SortCalls;
    private static System.Nullable<long> SystemRecordId;
    /// <summary>
    /// Matches the byte? type of EventRecord.Level, which is null when a record carries no level.
    /// </summary>
    private static System.Nullable<byte> SystemLevel;
    private static System.Nullable<int> SystemQualifiers;
    private static nint[] ReadSystemCalls;
    private static nint[] PropertyKeyCalls;
    private static nint[] LineValueCalls;
    private static nint[] SafeDescriptionCalls;
    private static nint[] SplitLinesCalls;
    private static nint[] LastExePathCalls;
    private static nint[] NormalizeCodeCalls;
    private static nint[] ClipCalls;
    /// <summary>
    /// CreatedTime keeps the nullable TimeCreated as read from a record, and CreatedLocal keeps a
    /// converted non-null value. See the When helpers near ToLocal for how a null time and a local
    /// time are produced.
    /// </summary>
    private static System.Nullable<System.DateTime> CreatedTime;
    private static System.DateTime CreatedLocal;
    private static nint[] WhenCalls;
    private static System.DateTime KeyTime;
    private static nint[] HitKeyCalls;
    private static nint[] ReadDataCalls;
    private static nint[] CleanPathCalls;
    private static nint[] FileNameCalls;
    private static nint[] DisplayCalls;
    private static nint[] CodeCalls;
    private static nint[] FolderCalls;
    private static nint[] FindFolderCalls;
    private static nint[] NewestWerCalls;
    /// <summary>
    /// Compared through IsNewer, which uses &gt;=, so a later folder with an equal write time also
    /// counts as newer.
    /// </summary>
    private static System.DateTime NewestTime;
    private static nint[] ReportFolderCalls;
    /// <summary>
    /// WerLineCursor walks the values of a Dictionary. That order is not guaranteed to match
    /// insertion order, and the struct enumerator must be advanced by ref like MergeCursor.
    /// </summary>
    private static (string, string) WerLine;
    private static Dictionary<string, (string, string)>.ValueCollection.Enumerator WerLineCursor;
    private static nint[] LocalFolderCalls;
    private static nint[] ProgramDataCalls;
    private static nint[] ReadWerCalls;
    private static nint[] SameCrashCalls;

    /// <summary>
    /// Skips the first four entries of the data list, so n counts from the fifth entry. With five
    /// entries, n = 0 returns entry 4 trimmed. With four entries, any n returns an empty string
    /// instead of throwing.
    /// </summary>
    private static string DataAt(int n, ref EventData a)
    {
        if (a.data.Count <= 4 + n) { return string.Empty; }
        return a.data[4 + n].Trim();
    }

    /// <summary>
    /// Each wrapper from here to NewFinalBatch wraps exactly one call so that its address can go
    /// into ReadAllCalls. None of them adds checks, so a null argument fails exactly as the wrapped
    /// call would.
    /// </summary>
    private static ReadState NewReadState() => new();
    private static bool IsAllowed() => CrashLogAccess.Allowed();
    private static CrashHit[] NoHits() => Array.Empty<CrashHit>();
    /// <summary>
    /// NewBatch and NewFinalBatch run the same constructor with the same arguments. They differ
    /// only in their slots in ReadAllCalls, index 3 and index 20.
    /// </summary>
    private static object NewBatch(IReadOnlyList<CrashHit> a, bool b, string c) => new CrashLogBatch(a, b, c);
    private static List<CrashHit> NewHitList() => [];
    private static List<string> NewErrorList() => [];
    /// <summary>
    /// Reads Readers.ProgramLog each time it is called, so a later assignment to that field is seen
    /// by the next call, and an unassigned field yields null. The bluescreen and system readers
    /// below behave the same way with their own fields.
    /// </summary>
    private static Func<Action<double>, IReadOnlyList<CrashHit>> CachedProgramReader() => Readers.ProgramLog;
    private static void RunStep(ReadState a, string b, double c, double d, Func<Action<double>, IReadOnlyList<CrashHit>> e) => a.Run(b, c, d, e);
    private static Func<Action<double>, IReadOnlyList<CrashHit>> CachedBluescreenReader() => Lambdas.BluescreenRead;
    private static Lambdas LambdaInstance() => Lambdas.Instance;
    private static Func<Action<double>, IReadOnlyList<CrashHit>> CachedSystemReader() => Readers.SystemLog;
    private static Action<double> ProgressOf(ReadState a) => a.progress;
    /// <summary>
    /// Invoking a null callback throws NullReferenceException, so the progress action held by
    /// ReadState has to be set before anything reports through it.
    /// </summary>
    private static void Report(Action<double> a, double b) => a(b);
    private static List<CrashHit> AllOf(ReadState a) => a.all;
    private static Comparison<CrashHit> CachedByWhen() => Lambdas.ByWhen;
    /// <summary>
    /// List.Sort is not stable, so two hits that compare equal, such as two with the same When, may
    /// come out in either order.
    /// </summary>
    private static void SortHits(List<CrashHit> a, Comparison<CrashHit> b) => a.Sort(b);
    private static int FailedOf(ReadState a) => a.failed;
    private static List<string> ErrorsOf(ReadState a) => a.errors;
    /// <summary>
    /// Distinct uses default, case-sensitive string equality, keeps the first occurrence of each
    /// line and is lazy. For example, lines "a", "b", "a" yield "a", "b" only once the join
    /// enumerates them.
    /// </summary>
    private static IEnumerable<string> DistinctLines(IEnumerable<string> a) => a.Distinct();
    /// <summary>
    /// An empty sequence joins to an empty string. For example, joining "x" and "y" with a newline
    /// separator gives "x", newline, "y".
    /// </summary>
    private static string JoinLines(string a, IEnumerable<string> b) => string.Join(a, b);
    private static object NewFinalBatch(IReadOnlyList<CrashHit> a, bool b, string c) => new CrashLogBatch(a, b, c);

    /// <summary>
    /// Taking &amp;Method needs an unsafe context, and the delegate* cast must match the method's
    /// signature exactly or the code does not compile. Entries land at indexes 0 to 20 in the order
    /// listed, so inserting or moving one shifts every later index.
    /// </summary>
    private static unsafe void InitReadAllCalls()
    {
        ReadAllCalls = new nint[]
        {
            (nint)(delegate*<ReadState>)(&NewReadState),
            (nint)(delegate*<bool>)(&IsAllowed),
            (nint)(delegate*<CrashHit[]>)(&NoHits),
            (nint)(delegate*<IReadOnlyList<CrashHit>, bool, string, object>)(&NewBatch),
            (nint)(delegate*<List<CrashHit>>)(&NewHitList),
            (nint)(delegate*<List<string>>)(&NewErrorList),
            (nint)(delegate*<Func<Action<double>, IReadOnlyList<CrashHit>>>)(&CachedProgramReader),
            (nint)(delegate*<ReadState, string, double, double, Func<Action<double>, IReadOnlyList<CrashHit>>, void>)(&RunStep),
            (nint)(delegate*<Func<Action<double>, IReadOnlyList<CrashHit>>>)(&CachedBluescreenReader),
            (nint)(delegate*<Lambdas>)(&LambdaInstance),
            (nint)(delegate*<Func<Action<double>, IReadOnlyList<CrashHit>>>)(&CachedSystemReader),
            (nint)(delegate*<ReadState, Action<double>>)(&ProgressOf),
            (nint)(delegate*<Action<double>, double, void>)(&Report),
            (nint)(delegate*<ReadState, List<CrashHit>>)(&AllOf),
            (nint)(delegate*<Comparison<CrashHit>>)(&CachedByWhen),
            (nint)(delegate*<List<CrashHit>, Comparison<CrashHit>, void>)(&SortHits),
            (nint)(delegate*<ReadState, int>)(&FailedOf),
            (nint)(delegate*<ReadState, List<string>>)(&ErrorsOf),
            (nint)(delegate*<IEnumerable<string>, IEnumerable<string>>)(&DistinctLines),
            (nint)(delegate*<string, IEnumerable<string>, string>)(&JoinLines),
            (nint)(delegate*<IReadOnlyList<CrashHit>, bool, string, object>)(&NewFinalBatch),
        };
    }

    /// <summary>
    /// Wrappers for inspecting a single hit: access check, empty result, the IsProgram and
    /// IsBluescreen tests, and the dump and Windows Error Reporting readers that supply the pieces
    /// of a CrashInspect.
    /// </summary>
    private static bool InspectAllowed() => CrashLogAccess.Allowed();
    private static CrashInspect EmptyInspectResult() => CrashInspect.Empty;
    private static bool IsProgramHit(CrashHit a) => a.IsProgram;
    private static bool IsBluescreenHit(CrashHit a) => a.IsBluescreen;
    private static string ExePathOf(CrashHit a) => a.ExePath;
    private static BluescreenFacts ReadDump(string a) => BluescreenDumpReader.Read(a);
    private static string DumpFolderOf(string a) => DumpFolder(a);
    /// <summary>
    /// Gives an empty array. NewDumpInspect pairs it with dump facts, so a dump-based result can
    /// carry no WER lines.
    /// </summary>
    private static (string, string)[] NoWerLines() => [];
    private static object NewDumpInspect(string a, IReadOnlyList<(string, string)> b, BluescreenFacts c) => new CrashInspect(a, b, c);

    private static string FolderOf(CrashHit a) => FindFolder(a);
    private static IReadOnlyList<(string, string)> WerLinesOf(string a) => ReadWer(a);
    /// <summary>
    /// The same constructor as NewDumpInspect, stored at index 11 rather than index 8.
    /// </summary>
    private static object NewWerInspect(string a, IReadOnlyList<(string, string)> b, BluescreenFacts c) => new CrashInspect(a, b, c);

    /// <summary>
    /// Indexes 0 to 11 follow the listed order. Index 8 builds the dump-based result and index 11
    /// the folder-based one, from the same three argument types.
    /// </summary>
    private static unsafe void InitInspectCalls()
    {
        InspectCalls = new nint[]
        {
            (nint)(delegate*<bool>)(&InspectAllowed),
            (nint)(delegate*<CrashInspect>)(&EmptyInspectResult),
            (nint)(delegate*<CrashHit, bool>)(&IsProgramHit),
            (nint)(delegate*<CrashHit, bool>)(&IsBluescreenHit),
            (nint)(delegate*<CrashHit, string>)(&ExePathOf),
            (nint)(delegate*<string, BluescreenFacts>)(&ReadDump),
            (nint)(delegate*<string, string>)(&DumpFolderOf),
            (nint)(delegate*<(string, string)[]>)(&NoWerLines),
            (nint)(delegate*<string, IReadOnlyList<(string, string)>, BluescreenFacts, object>)(&NewDumpInspect),
            (nint)(delegate*<CrashHit, string>)(&FolderOf),
            (nint)(delegate*<string, IReadOnlyList<(string, string)>>)(&WerLinesOf),
            (nint)(delegate*<string, IReadOnlyList<(string, string)>, BluescreenFacts, object>)(&NewWerInspect),
        };
    }

    /// <summary>
    /// Wrappers for turning an exception into text. Type derives from MemberInfo, so the result of
    /// ExceptionType can be passed to MemberName to get the short type name, for example
    /// "IOException" without its namespace.
    /// </summary>
    private static string MessageOf(Exception a) => a.Message;
    private static bool IsBlank(string a) => string.IsNullOrWhiteSpace(a);
    private static string TrimMessage(string a) => a.Trim();
    private static Type ExceptionType(Exception a) => a.GetType();
    private static string MemberName(System.Reflection.MemberInfo a) => a.Name;

    /// <summary>
    /// Five entries, indexes 0 to 4, in the order listed: message, blank test, trim, runtime type,
    /// member name.
    /// </summary>
    private static unsafe void InitDescribeCalls()
    {
        DescribeCalls = new nint[]
        {
            (nint)(delegate*<Exception, string>)(&MessageOf),
            (nint)(delegate*<string, bool>)(&IsBlank),
            (nint)(delegate*<string, string>)(&TrimMessage),
            (nint)(delegate*<Exception, Type>)(&ExceptionType),
            (nint)(delegate*<System.Reflection.MemberInfo, string>)(&MemberName),
        };
    }

    private static void ReportProgram(Action<double> a, double b) => a(b);
    /// <summary>
    /// Builds an EventLogQuery from a path, a PathType that says whether the path is a log name or
    /// a file, and a query string.
    /// </summary>
    private static EventLogQuery NewProgramQuery(string a, PathType b, string c) => new(a, b, c);
    /// <summary>
    /// ReverseDirection true makes the reader return the newest events first; false keeps the
    /// default oldest-first order.
    /// </summary>
    private static void SetProgramReverse(EventLogQuery a, bool b) => a.ReverseDirection = b;
    private static List<CrashHit> NewProgramHits() => new();
    /// <summary>
    /// The EventLogReader holds an open handle and is IDisposable; DisposeProgramReader at index 14
    /// is the slot meant for releasing it.
    /// </summary>
    private static EventLogReader OpenProgramLog(EventLogQuery a) => new(a);
    /// <summary>
    /// ReadEvent returns null once no events are left. Each returned EventRecord is itself
    /// IDisposable and is released separately through DisposeProgramEvent.
    /// </summary>
    private static EventRecord NextProgramEvent(EventLogReader a) => a.ReadEvent();
    private static CrashHit ParseProgramEvent(EventRecord a) => ParseProgram(a);
    /// <summary>
    /// Uses CrashHit's != operator, so the result depends on how that type defines equality, not
    /// necessarily on reference identity.
    /// </summary>
    private static bool Differs(CrashHit a, CrashHit b) => a != b;
    private static void AddProgramHit(List<CrashHit> a, CrashHit b) => a.Add(b);
    private static void DisposeProgramEvent(IDisposable a) => a.Dispose();
    private static int ProgramHitCount(List<CrashHit> a) => a.Count;
    private static List<CrashHit> MergeHits(List<CrashHit> a) => Merge(a);
    private static int MergedCount(List<CrashHit> a) => a.Count;
    /// <summary>
    /// RemoveRange throws if index plus count runs past the end. For example, a list of 12 with
    /// RemoveRange(10, 2) keeps the first 10.
    /// </summary>
    private static void RemoveHits(List<CrashHit> a, int b, int c) => a.RemoveRange(b, c);
    private static void DisposeProgramReader(IDisposable a) => a.Dispose();

    /// <summary>
    /// DisposeProgramEvent at index 9 and DisposeProgramReader at index 14 share a signature and
    /// differ only in their slots.
    /// </summary>
    private static unsafe void InitReadProgramCalls()
    {
        ReadProgramCalls = new nint[]
        {
            (nint)(delegate*<Action<double>, double, void>)(&ReportProgram),
            (nint)(delegate*<string, PathType, string, EventLogQuery>)(&NewProgramQuery),
            (nint)(delegate*<EventLogQuery, bool, void>)(&SetProgramReverse),
            (nint)(delegate*<List<CrashHit>>)(&NewProgramHits),
            (nint)(delegate*<EventLogQuery, EventLogReader>)(&OpenProgramLog),
            (nint)(delegate*<EventLogReader, EventRecord>)(&NextProgramEvent),
            (nint)(delegate*<EventRecord, CrashHit>)(&ParseProgramEvent),
            (nint)(delegate*<CrashHit, CrashHit, bool>)(&Differs),
            (nint)(delegate*<List<CrashHit>, CrashHit, void>)(&AddProgramHit),
            (nint)(delegate*<IDisposable, void>)(&DisposeProgramEvent),
            (nint)(delegate*<List<CrashHit>, int>)(&ProgramHitCount),
            (nint)(delegate*<List<CrashHit>, List<CrashHit>>)(&MergeHits),
            (nint)(delegate*<List<CrashHit>, int>)(&MergedCount),
            (nint)(delegate*<List<CrashHit>, int, int, void>)(&RemoveHits),
            (nint)(delegate*<IDisposable, void>)(&DisposeProgramReader),
        };
    }

    /// <summary>
    /// Wrappers that pick a parser for an application-log event from its provider name, event id
    /// and data values. ParseFault, ParseDotnet and ParseWer each build a CrashHit from the record.
    /// </summary>
    private static string ProviderOf(EventRecord a) => a.ProviderName;
    private static int EventIdOf(EventRecord a) => a.Id;
    private static List<string> DataOf(EventRecord a) => ReadData(a);
    private static int DataCount(List<string> a) => a.Count;
    /// <summary>
    /// The caller chooses the comparison. With OrdinalIgnoreCase, "ABC" equals "abc"; with Ordinal,
    /// it does not.
    /// </summary>
    private static bool ProviderIs(string a, string b, StringComparison c) => a.Equals(b, c);
    private static CrashHit ParseFaultEvent(EventRecord a, List<string> b, bool c) => ParseFault(a, b, c);
    private static string DataItem(List<string> a, int b) => a[b];
    private static CrashHit ParseDotnetEvent(EventRecord a, string b) => ParseDotnet(a, b);
    private static CrashHit ParseWerEvent(EventRecord a, List<string> b) => ParseWer(a, b);

    /// <summary>
    /// Nine entries, indexes 0 to 8, in the order listed. The three parser slots sit at 5, 7 and 8.
    /// </summary>
    private static unsafe void InitParseProgramCalls()
    {
        ParseProgramCalls = new nint[]
        {
            (nint)(delegate*<EventRecord, string>)(&ProviderOf),
            (nint)(delegate*<EventRecord, int>)(&EventIdOf),
            (nint)(delegate*<EventRecord, List<string>>)(&DataOf),
            (nint)(delegate*<List<string>, int>)(&DataCount),
            (nint)(delegate*<string, string, StringComparison, bool>)(&ProviderIs),
            (nint)(delegate*<EventRecord, List<string>, bool, CrashHit>)(&ParseFaultEvent),
            (nint)(delegate*<List<string>, int, string>)(&DataItem),
            (nint)(delegate*<EventRecord, string, CrashHit>)(&ParseDotnetEvent),
            (nint)(delegate*<EventRecord, List<string>, CrashHit>)(&ParseWerEvent),
        };
    }

    /// <summary>
    /// The Fault, Dotnet, Wer and System wrapper groups repeat the same setters under separate
    /// names. Each wrapper is its own method with its own address, so each table holds entries of
    /// its own.
    /// </summary>
    private static string FaultItem(List<string> a, int b) => a[b];
    private static string FaultFileName(string a) => FileName(a);
    private static int FaultLength(string a) => a.Length;
    private static int FaultDataCount(List<string> a) => a.Count;
    private static string FaultTrim(string a) => a.Trim();
    private static string FaultCode(string a) => NormalizeCode(a);
    private static string FaultCleanPath(string a) => CleanPath(a);
    private static string FaultLastExePath(List<string> a) => LastExePath(a);
    private static CrashHit NewFaultHit() => new();
    /// <summary>
    /// RecordId is nullable. HasRecordId tells whether it is present, and GetValueOrDefault turns a
    /// null into 0. For example, a null id reads as 0, which cannot be told apart from a real 0.
    /// </summary>
    private static long? FaultRecordIdOf(EventRecord a) => a.RecordId;
    private static bool FaultHasRecordId(ref long? a) => a.HasValue;
    /// <summary>
    /// TimeCreated can also be null; FaultKey passes it on still nullable to HitKey.
    /// </summary>
    private static DateTime? FaultCreated(EventRecord a) => a.TimeCreated;
    private static long FaultKey(string a, DateTime? b) => HitKey(a, b);
    private static long FaultRecordValue(ref long? a) => a.GetValueOrDefault();
    private static void SetFaultId(CrashHit a, long b) => a.Id = b;
    private static DateTime FaultWhen(EventRecord a) => When(a);
    private static void SetFaultWhen(CrashHit a, DateTime b) => a.When = b;
    private static string FaultDisplay(string a) => Display(a);
    private static void SetFaultAppName(CrashHit a, string b) => a.AppName = b;
    private static void SetFaultExeName(CrashHit a, string b) => a.ExeName = b;
    private static void SetFaultExePath(CrashHit a, string b) => a.ExePath = b;
    private static void SetFaultVersion(CrashHit a, string b) => a.Version = b;
    private static void SetFaultKind(CrashHit a, string b) => a.Kind = b;
    private static void SetFaultCode(CrashHit a, string b) => a.Code = b;
    private static void SetFaultModule(CrashHit a, string b) => a.Module = b;
    private static void SetFaultOffset(CrashHit a, string b) => a.Offset = b;
    private static void SetFaultPid(CrashHit a, string b) => a.Pid = b;
    private static string FaultProvider(EventRecord a) => a.ProviderName;
    private static void SetFaultSource(CrashHit a, string b) => a.Source = b;
    private static int FaultEventId(EventRecord a) => a.Id;
    private static void SetFaultEventId(CrashHit a, int b) => a.EventId = b;
    private static bool FaultLooksLikeGame(string a) => LooksLikeGame(a);
    private static void SetFaultIsGame(CrashHit a, bool b) => a.IsGame = b;
    private static string DotnetLineValue(string a, string b) => LineValue(a, b);
    private static string DotnetFileName(string a) => FileName(a);
    private static int DotnetLength(string a) => a.Length;
    private static string DotnetCleanPath(string a) => CleanPath(a);
    /// <summary>
    /// IndexOf returns -1 when the character is absent, and Substring throws on a negative length.
    /// For example, "app.exe:1" gives IndexOf(':') = 7, and Substring(0, 7) = "app.exe".
    /// </summary>
    private static int DotnetIndexOf(string a, char b) => a.IndexOf(b);
    private static string DotnetSubstring(string a, int b, int c) => a.Substring(b, c);
    /// <summary>
    /// Contains(char) is an ordinal, case-sensitive check.
    /// </summary>
    private static bool DotnetContains(string a, char b) => a.Contains(b);
    private static string DotnetTrim(string a) => a.Trim();
    private static CrashHit NewDotnetHit() => new();
    private static long? DotnetRecordIdOf(EventRecord a) => a.RecordId;
    private static bool DotnetHasRecordId(ref long? a) => a.HasValue;
    private static DateTime? DotnetCreated(EventRecord a) => a.TimeCreated;
    private static long DotnetKey(string a, DateTime? b) => HitKey(a, b);
    private static long DotnetRecordValue(ref long? a) => a.GetValueOrDefault();
    private static void SetDotnetId(CrashHit a, long b) => a.Id = b;
    private static DateTime DotnetWhen(EventRecord a) => When(a);
    private static void SetDotnetWhen(CrashHit a, DateTime b) => a.When = b;
    private static string DotnetDisplay(string a) => Display(a);
    private static void SetDotnetAppName(CrashHit a, string b) => a.AppName = b;
    private static void SetDotnetExeName(CrashHit a, string b) => a.ExeName = b;
    private static void SetDotnetExePath(CrashHit a, string b) => a.ExePath = b;
    private static void SetDotnetKind(CrashHit a, string b) => a.Kind = b;
    private static void SetDotnetCode(CrashHit a, string b) => a.Code = b;
    private static string DotnetProvider(EventRecord a) => a.ProviderName;
    private static void SetDotnetSource(CrashHit a, string b) => a.Source = b;
    private static int DotnetEventId(EventRecord a) => a.Id;
    private static void SetDotnetEventId(CrashHit a, int b) => a.EventId = b;
    private static string DotnetClip(string a) => Clip(a);
    private static void SetDotnetMessage(CrashHit a, string b) => a.Message = b;
    private static bool DotnetLooksLikeGame(string a) => LooksLikeGame(a);
    private static void SetDotnetIsGame(CrashHit a, bool b) => a.IsGame = b;
    /// <summary>
    /// Returns the struct's list reference itself, so changes made through it show up in the
    /// EventData it came from.
    /// </summary>
    private static List<string> WerDataOf(EventData a) => a.data;
    private static int WerDataCount(List<string> a) => a.Count;
    private static string WerItem(List<string> a, int b) => a[b];
    private static string WerTrim(string a) => a.Trim();
    private static int WerLength(string a) => a.Length;
    private static bool WerEquals(string a, string b, StringComparison c) => a.Equals(b, c);
    /// <summary>
    /// WerDataAt and WerVersionAt both forward to DataAt, so both apply the same four-entry offset.
    /// The struct is passed by ref, never copied.
    /// </summary>
    private static string WerDataAt(int a, ref EventData b) => DataAt(a, ref b);
    private static CrashHit NewWerHit() => new();
    private static long? WerRecordIdOf(EventRecord a) => a.RecordId;
    private static bool WerHasRecordId(ref long? a) => a.HasValue;
    private static DateTime? WerCreated(EventRecord a) => a.TimeCreated;
    private static long WerKey(string a, DateTime? b) => HitKey(a, b);
    private static long WerRecordValue(ref long? a) => a.GetValueOrDefault();
    private static void SetWerId(CrashHit a, long b) => a.Id = b;
    private static DateTime WerWhen(EventRecord a) => When(a);
    private static void SetWerWhen(CrashHit a, DateTime b) => a.When = b;
    private static void SetWerAppName(CrashHit a, string b) => a.AppName = b;
    private static void SetWerKind(CrashHit a, string b) => a.Kind = b;
    private static int WerCodeLength(string a) => a.Length;
    private static string WerCode(string a) => NormalizeCode(a);
    private static void SetWerCode(CrashHit a, string b) => a.Code = b;
    private static string WerProvider(EventRecord a) => a.ProviderName;
    private static void SetWerSource(CrashHit a, string b) => a.Source = b;
    private static int WerEventId(EventRecord a) => a.Id;
    private static void SetWerEventId(CrashHit a, int b) => a.EventId = b;
    private static string WerDescription(EventRecord a) => SafeDescription(a);
    private static string WerClip(string a) => Clip(a);
    private static void SetWerMessage(CrashHit a, string b) => a.Message = b;
    /// <summary>
    /// Returns the shared static set itself, not a copy.
    /// </summary>
    private static HashSet<string> WerCrashSet() => WerCrash;
    private static bool IsWerCrash(HashSet<string> a, string b) => a.Contains(b);
    private static string WerFileName(string a) => FileName(a);
    /// <summary>
    /// The Contains and StartsWith wrappers take the comparison from the caller, unlike WerEquals'
    /// char-free sibling DotnetContains, which is always ordinal.
    /// </summary>
    private static bool WerContains(string a, string b, StringComparison c) => a.Contains(b, c);
    private static bool WerStartsWith(string a, string b, StringComparison c) => a.StartsWith(b, c);
    private static string WerDisplay(string a) => Display(a);
    private static void SetWerExeName(CrashHit a, string b) => a.ExeName = b;
    private static string WerVersionAt(int a, ref EventData b) => DataAt(a, ref b);
    private static void SetWerVersion(CrashHit a, string b) => a.Version = b;
    private static string WerModuleName(string a) => FileName(a);
    private static void SetWerModule(CrashHit a, string b) => a.Module = b;
    /// <summary>
    /// Merge wrappers: copy hits into a pre-sized list, find a matching earlier hit, combine the
    /// two through a copy, then sort and compare neighbouring names and times.
    /// </summary>
    private static int MergeInputCount(List<CrashHit> a) => a.Count;
    /// <summary>
    /// The argument is only a starting capacity. The list still grows past it and starts empty.
    /// </summary>
    private static List<CrashHit> NewMergeList(int a) => new(a);
    /// <summary>
    /// Returns the struct enumerator by value. Keep it in a field such as MergeCursor and always
    /// pass it by ref to the wrappers below.
    /// </summary>
    private static List<CrashHit>.Enumerator MergeEnumerator(List<CrashHit> a) => a.GetEnumerator();
    private static CrashHit MergeCurrent(ref List<CrashHit>.Enumerator a) => a.Current;
    private static bool KeepInMerge(CrashHit a) => IsOwnEventHit(a);
    private static void AddMerged(List<CrashHit> a, CrashHit b) => a.Add(b);
    /// <summary>
    /// MoveNext throws InvalidOperationException if the list changed after the enumerator was
    /// created, so hits must not be added to the list being walked.
    /// </summary>
    private static bool MergeMoveNext(ref List<CrashHit>.Enumerator a) => a.MoveNext();
    private static void MergeDispose(ref List<CrashHit>.Enumerator a) => a.Dispose();
    /// <summary>
    /// A fresh MatchState starts with extra unset. A caller fills it before a predicate built on it
    /// reads the field through ExtraOf.
    /// </summary>
    private static MatchState NewMatchState() => new();
    private static CrashHit MergeCurrentHit(ref List<CrashHit>.Enumerator a) => a.Current;
    private static CrashHit ExtraOf(MatchState a) => a.extra;
    private static string MergeKindOf(CrashHit a) => a.Kind;
    private static bool KindIs(string a, string b) => a == b;
    /// <summary>
    /// FindIndex returns the lowest matching index, or -1 when nothing matches; MergedAt with -1
    /// would throw.
    /// </summary>
    private static int FindMatch(List<CrashHit> a, Predicate<CrashHit> b) => a.FindIndex(b);
    private static CrashHit MergedAt(List<CrashHit> a, int b) => a[b];
    /// <summary>
    /// `with {}` gives a member-wise copy. Reference-typed members stay shared, and the list still
    /// holds the original until ReplaceMerged writes the copy back.
    /// </summary>
    private static CrashHit CopyHit(CrashHit a) => a with {};
    private static void SetMergedKind(CrashHit a, string b) => a.Kind = b;
    private static string MergedMessage(CrashHit a) => a.Message;
    private static void SetMergedMessage(CrashHit a, string b) => a.Message = b;
    private static string MergedExePath(CrashHit a) => a.ExePath;
    private static int MergedPathLength(string a) => a.Length;
    private static void SetMergedExePath(CrashHit a, string b) => a.ExePath = b;
    private static void ReplaceMerged(List<CrashHit> a, int b, CrashHit c) => a[b] = c;
    /// <summary>
    /// Reads Lambdas.ByWhenDescending when called; it is null until that field is assigned.
    /// </summary>
    private static Comparison<CrashHit> CachedByWhenDescending() => Lambdas.ByWhenDescending;
    private static Lambdas MergeLambdaInstance() => Lambdas.Instance;
    private static void SortMerged(List<CrashHit> a, Comparison<CrashHit> b) => a.Sort(b);
    private static string MergedExeName(CrashHit a) => a.ExeName;
    private static string PreviousExeName(CrashHit a) => a.ExeName;
    private static bool SameName(string a, string b, StringComparison c) => a.Equals(b, c);
    private static DateTime MergedWhen(CrashHit a) => a.When;
    /// <summary>
    /// DateTime.MinValue serves as the no-time value. TimeDiffers against it tells whether a hit
    /// has a real time.
    /// </summary>
    private static DateTime NoTime() => DateTime.MinValue;
    private static bool TimeDiffers(DateTime a, DateTime b) => a != b;
    private static DateTime PreviousWhen(CrashHit a) => a.When;
    /// <summary>
    /// The difference can be negative. AbsMinutes removes the sign, so 10:05 against 10:02 and
    /// 10:02 against 10:05 both give 3, and a 90-second gap gives 1.5.
    /// </summary>
    private static TimeSpan TimeBetween(DateTime a, DateTime b) => a - b;
    private static double MinutesOf(ref TimeSpan a) => a.TotalMinutes;
    private static double AbsMinutes(double a) => Math.Abs(a);
    private static void ReportSystem(Action<double> a, double b) => a(b);
    private static EventLogQuery NewSystemQuery(string a, PathType b, string c) => new(a, b, c);
    private static void SetSystemReverse(EventLogQuery a, bool b) => a.ReverseDirection = b;
    /// <summary>
    /// An ordinal comparer makes the seen-count keys case-sensitive, so "Disk" and "disk" count
    /// separately.
    /// </summary>
    private static StringComparer OrdinalComparer() => StringComparer.Ordinal;
    private static Dictionary<string, int> NewSeenCounts(IEqualityComparer<string> a) => new(a);
    private static List<CrashHit> NewSystemHits() => new();
    private static EventLogReader OpenSystemLog(EventLogQuery a) => new(a);
    private static EventRecord NextSystemEvent(EventLogReader a) => a.ReadEvent();
    private static string SystemProvider(EventRecord a) => a.ProviderName;
    private static int SystemEventId(EventRecord a) => a.Id;
    /// <summary>
    /// Whether a system-log event belongs to the bluescreen reader is decided by
    /// BluescreenReader.IsOwnEvent from its provider and id.
    /// </summary>
    private static bool IsBluescreenEvent(string a, int b) => BluescreenReader.IsOwnEvent(a, b);
    private static int SystemEventIdForKey(EventRecord a) => a.Id;
    private static string IdText(ref int a) => a.ToString();
    private static string SystemPropertyKey(EventRecord a) => PropertyKey(a);
    /// <summary>
    /// String.Concat treats null array elements as empty. For example, "41", null, "abc" gives
    /// "41abc".
    /// </summary>
    private static string ConcatKey(string[] a) => string.Concat(a);
    /// <summary>
    /// The out parameter is written into the ref slot. On a miss, TryGetValue sets it to 0 and
    /// returns false.
    /// </summary>
    private static bool TryGetSeen(Dictionary<string, int> a, string b, ref int c) => a.TryGetValue(b, out c);
    private static CrashHit SystemHitAt(List<CrashHit> a, int b) => a[b];
    /// <summary>
    /// As in the merge step, the copy is changed and then stored back with ReplaceSystemHit; the
    /// original element is not altered in place.
    /// </summary>
    private static CrashHit CopySystemHit(CrashHit a) => a with {};
    private static CrashHit RepeatedHitAt(List<CrashHit> a, int b) => a[b];
    private static int RepeatOf(CrashHit a) => a.Repeat;
    private static void SetRepeat(CrashHit a, int b) => a.Repeat = b;
    private static void ReplaceSystemHit(List<CrashHit> a, int b, CrashHit c) => a[b] = c;
    private static int SystemHitCount(List<CrashHit> a) => a.Count;
    private static string SystemDescription(EventRecord a) => SafeDescription(a);
    private static int SystemDescriptionLength(string a) => a.Length;
    private static List<string> SystemDataOf(EventRecord a) => ReadData(a);
    /// <summary>
    /// NotBlank is read from Lambdas when called; WhereLines applies it lazily, so it runs only
    /// while the join enumerates.
    /// </summary>
    private static Func<string, bool> CachedNotBlank() => Lambdas.NotBlank;
    private static Lambdas SystemLambdaInstance() => Lambdas.Instance;
    private static IEnumerable<string> WhereLines(IEnumerable<string> a, Func<string, bool> b) => a.Where(b);
    private static string JoinSystemLines(string a, IEnumerable<string> b) => string.Join(a, b);
    private static int SystemHitTotal(List<CrashHit> a) => a.Count;
    /// <summary>
    /// Assigning through the indexer adds a new key or overwrites an existing one, unlike
    /// Dictionary.Add, which throws on a duplicate.
    /// </summary>
    private static void SetSeen(Dictionary<string, int> a, string b, int c) => a[b] = c;
    private static CrashHit NewSystemHit() => new();
    private static long? SystemRecordIdOf(EventRecord a) => a.RecordId;
    private static bool SystemHasRecordId(ref long? a) => a.HasValue;
    private static DateTime? SystemCreated(EventRecord a) => a.TimeCreated;
    private static long SystemKey(string a, DateTime? b) => HitKey(a, b);
    private static long SystemRecordValue(ref long? a) => a.GetValueOrDefault();
    private static void SetSystemId(CrashHit a, long b) => a.Id = b;
    private static DateTime SystemWhen(EventRecord a) => When(a);
    private static void SetSystemWhen(CrashHit a, DateTime b) => a.When = b;
    private static string SystemFriendlySource(string a) => FriendlySource(a);
    private static void SetSystemAppName(CrashHit a, string b) => a.AppName = b;
    private static void SetSystemKind(CrashHit a, string b) => a.Kind = b;
    private static void SetSystemSource(CrashHit a, string b) => a.Source = b;
    private static int SystemHitEventId(EventRecord a) => a.Id;
    private static void SetSystemEventId(CrashHit a, int b) => a.EventId = b;
    private static string SystemClip(string a) => Clip(a);
    private static void SetSystemMessage(CrashHit a, string b) => a.Message = b;
    /// <summary>
    /// Level stays nullable here; HasLevel and LevelValue split it into a presence test and a
    /// value, which reads 0 when absent.
    /// </summary>
    private static byte? LevelOf(EventRecord a) => a.Level;
    private static bool HasLevel(ref byte? a) => a.HasValue;
    private static byte LevelValue(ref byte? a) => a.GetValueOrDefault();
    /// <summary>
    /// Returns a new one-element int? array holding the value, typed as object.
    /// </summary>
    private static object WrapLevel(int a) => new int?[] { a };
    private static int LevelNumber(ref int? a) => a.GetValueOrDefault();
    private static void SetSystemCritical(CrashHit a, bool b) => a.IsCritical = b;
    private static void AddSystemHit(List<CrashHit> a, CrashHit b) => a.Add(b);
    private static void DisposeSystemEvent(IDisposable a) => a.Dispose();
    private static void DisposeSystemReader(IDisposable a) => a.Dispose();
    /// <summary>
    /// Wrappers for a key built from all of a record's property values. Select is lazy and
    /// JoinProperties forces it.
    /// </summary>
    private static IList<EventProperty> PropertiesOf(EventRecord a) => a.Properties;
    private static int PropertyCount(ICollection<EventProperty> a) => a.Count;
    private static Func<EventProperty, string> CachedPropertyText() => Lambdas.PropertyText;
    private static Lambdas PropertyLambdaInstance() => Lambdas.Instance;
    private static IEnumerable<string> SelectProperties(IEnumerable<EventProperty> a, Func<EventProperty, string> b) => a.Select(b);
    private static string JoinProperties(string a, IEnumerable<string> b) => string.Join(a, b);

    /// <summary>
    /// Six entries, indexes 0 to 5, in the order listed.
    /// </summary>
    private static unsafe void InitPropertyKeyCalls()
    {
        PropertyKeyCalls = new nint[]
        {
            (nint)(delegate*<EventRecord, IList<EventProperty>>)(&PropertiesOf),
            (nint)(delegate*<ICollection<EventProperty>, int>)(&PropertyCount),
            (nint)(delegate*<Func<EventProperty, string>>)(&CachedPropertyText),
            (nint)(delegate*<Lambdas>)(&PropertyLambdaInstance),
            (nint)(delegate*<IEnumerable<EventProperty>, Func<EventProperty, string>, IEnumerable<string>>)(&SelectProperties),
            (nint)(delegate*<string, IEnumerable<string>, string>)(&JoinProperties),
        };
    }

    /// <summary>
    /// Pieces for reading the text after a key at the start of a line. For example, the line "Exe:
    /// a.exe" is 10 characters and the key "Exe:" is 4, so Substring(4, 10 - 4) gives " a.exe",
    /// still with its leading space.
    /// </summary>
    private static bool LineStartsWith(string a, string b, StringComparison c) => a.StartsWith(b, c);
    private static int LineLength(string a) => a.Length;
    private static int KeyLength(string a) => a.Length;
    private static int RestLength(string a) => a.Length;
    private static int ValueLength(string a) => a.Length;
    private static string LineSubstring(string a, int b, int c) => a.Substring(b, c);

    /// <summary>
    /// Entries 1 to 4 share one signature (string to int), so only their index says which length
    /// each stands for.
    /// </summary>
    private static unsafe void InitLineValueCalls()
    {
        LineValueCalls = new nint[]
        {
            (nint)(delegate*<string, string, StringComparison, bool>)(&LineStartsWith),
            (nint)(delegate*<string, int>)(&LineLength),
            (nint)(delegate*<string, int>)(&KeyLength),
            (nint)(delegate*<string, int>)(&RestLength),
            (nint)(delegate*<string, int>)(&ValueLength),
            (nint)(delegate*<string, int, int, string>)(&LineSubstring),
        };
    }
    /// <summary>
    /// FormatDescription builds the record's message text. DescriptionBlank copes with a null
    /// result as well as an empty or whitespace-only one.
    /// </summary>
    private static string FormatDescriptionOf(EventRecord a) => a.FormatDescription();
    private static bool DescriptionBlank(string a) => string.IsNullOrWhiteSpace(a);
    private static string TrimDescription(string a) => a.Trim();

    private static unsafe void InitSafeDescriptionCalls()
    {
        SafeDescriptionCalls = new nint[]
        {
            (nint)(delegate*<EventRecord, string>)(&FormatDescriptionOf),
            (nint)(delegate*<string, bool>)(&DescriptionBlank),
            (nint)(delegate*<string, string>)(&TrimDescription),
        };
    }

    /// <summary>
    /// Splitting "a\r\n\r\nb" on '\n' with RemoveEmptyEntries still leaves "\r" pieces and trailing
    /// '\r' characters, which TrimLine removes.
    /// </summary>
    private static string[] SplitText(string a, char b, StringSplitOptions c) => a.Split(b, c);
    private static string TrimLine(string a) => a.Trim();
    private static bool StartsWithKey(string a, string b, StringComparison c) => a.StartsWith(b, c);
    private static int TrimmedLength(string a) => a.Length;
    private static int PrefixLength(string a) => a.Length;
    private static string AfterPrefix(string a, int b, int c) => a.Substring(b, c);

    private static unsafe void InitSplitLinesCalls()
    {
        SplitLinesCalls = new nint[]
        {
            (nint)(delegate*<string, char, StringSplitOptions, string[]>)(&SplitText),
            (nint)(delegate*<string, string>)(&TrimLine),
            (nint)(delegate*<string, string, StringComparison, bool>)(&StartsWithKey),
            (nint)(delegate*<string, int>)(&TrimmedLength),
            (nint)(delegate*<string, int>)(&PrefixLength),
            (nint)(delegate*<string, int, int, string>)(&AfterPrefix),
        };
    }

    /// <summary>
    /// Wrappers for picking an executable path out of a list of data values by index, with each
    /// candidate cleaned before the EndsWith test.
    /// </summary>
    private static int PathCount(List<string> a) => a.Count;
    private static string PathAt(List<string> a, int b) => a[b];
    private static string CleanCandidate(string a) => CleanPath(a);
    /// <summary>
    /// The comparison comes from the caller. With OrdinalIgnoreCase, "GAME.EXE" ends with ".exe".
    /// </summary>
    private static bool EndsWithExe(string a, string b, StringComparison c) => a.EndsWith(b, c);

    private static unsafe void InitLastExePathCalls()
    {
        LastExePathCalls = new nint[]
        {
            (nint)(delegate*<List<string>, int>)(&PathCount),
            (nint)(delegate*<List<string>, int, string>)(&PathAt),
            (nint)(delegate*<string, string>)(&CleanCandidate),
            (nint)(delegate*<string, string, StringComparison, bool>)(&EndsWithExe),
        };
    }
    /// <summary>
    /// string.Replace throws ArgumentException if the text to replace is empty.
    /// </summary>
    private static string ReplaceText(string a, string b, string c) => a.Replace(b, c);
    private static string TrimCode(string a) => a.Trim();
    private static int CodeLength(string a) => a.Length;
    private static string CodeSubstring(string a, int b, int c) => a.Substring(b, c);
    /// <summary>
    /// Plain concatenation; a null on either side counts as empty.
    /// </summary>
    private static string PrefixCode(string a, string b) => a + b;

    private static unsafe void InitNormalizeCodeCalls()
    {
        NormalizeCodeCalls = new nint[]
        {
            (nint)(delegate*<string, string, string, string>)(&ReplaceText),
            (nint)(delegate*<string, string>)(&TrimCode),
            (nint)(delegate*<string, int>)(&CodeLength),
            (nint)(delegate*<string, int, int, string>)(&CodeSubstring),
            (nint)(delegate*<string, string, string>)(&PrefixCode),
        };
    }

    /// <summary>
    /// Wrappers for cutting a string down. EndsWithText, the suffix length and Substring give what
    /// is needed to shorten text without duplicating a suffix.
    /// </summary>
    private static bool EndsWithText(string a, string b, StringComparison c) => a.EndsWith(b, c);
    private static int SuffixTextLength(string a) => a.Length;
    private static string CutText(string a, int b, int c) => a.Substring(b, c);

    private static unsafe void InitClipCalls()
    {
        ClipCalls = new nint[]
        {
            (nint)(delegate*<string, string, StringComparison, bool>)(&EndsWithText),
            (nint)(delegate*<string, int>)(&SuffixTextLength),
            (nint)(delegate*<string, int, int, string>)(&CutText),
        };
    }

    /// <summary>
    /// Wrappers for a hit's time. The nullable TimeCreated, MinValue as the null case, and
    /// ToLocalTime, which treats a value of unspecified kind as UTC and leaves a local one
    /// unchanged.
    /// </summary>
    private static DateTime? CreatedOf(EventRecord a) => a.TimeCreated;
    private static bool HasCreated(ref DateTime? a) => a.HasValue;
    private static DateTime MinTime() => DateTime.MinValue;
    private static DateTime CreatedValue(ref DateTime? a) => a.GetValueOrDefault();
    private static DateTime ToLocal(ref DateTime a) => a.ToLocalTime();
    /// <summary>
    /// ToLowerInvariant ignores the current culture, so a key lowered here is the same on every
    /// machine.
    /// </summary>
    private static string LowerKey(string a) => a.ToLowerInvariant();

    /// <summary>
    /// On .NET, string hash codes are randomized per process, so any number derived from this must
    /// not be stored or compared across runs.
    /// </summary>
    private static int HashOf(object a) => a.GetHashCode();
    private static bool KeyHasTime(ref DateTime? a) => a.HasValue;
    private static DateTime KeyTimeValue(ref DateTime? a) => a.GetValueOrDefault();
    /// <summary>
    /// Ticks count 100-nanosecond units; one second is 10,000,000 ticks.
    /// </summary>
    private static long TicksOf(ref DateTime a) => a.Ticks;
    private static List<string> NewDataList() => new();

    /// <summary>
    /// Wrappers for collecting an event's data values from its XML rendering. The XML is parsed,
    /// every descendant element is walked, and those with a matching name have their values added
    /// to a new list.
    /// </summary>
    private static string XmlOf(EventRecord a) => a.ToXml();
    private static bool XmlBlank(string a) => string.IsNullOrWhiteSpace(a);
    private static XDocument ParseXml(string a) => XDocument.Parse(a);
    /// <summary>
    /// Descendants yields every nested element in document order, not just direct children.
    /// </summary>
    private static IEnumerable<XElement> ElementsOf(XContainer a) => a.Descendants();
    private static IEnumerator<XElement> ElementEnumerator(IEnumerable<XElement> a) => a.GetEnumerator();
    private static XElement CurrentElement(IEnumerator<XElement> a) => a.Current;
    private static XName ElementName(XElement a) => a.Name;
    /// <summary>
    /// LocalName drops the XML namespace, so a plain name such as "Data" matches even though event
    /// XML elements carry a namespace.
    /// </summary>
    private static string LocalNameOf(XName a) => a.LocalName;
    private static bool NameIs(string a, string b) => a == b;
    /// <summary>
    /// XElement.Value joins the text of all nested nodes; an element with no text gives an empty
    /// string.
    /// </summary>
    private static string ElementValue(XElement a) => a.Value;
    private static void AddData(List<string> a, string b) => a.Add(b);
    /// <summary>
    /// Takes the non-generic IEnumerator, which IEnumerator&lt;XElement&gt; also implements, so the
    /// element enumerator can be passed here.
    /// </summary>
    private static bool NextElement(IEnumerator a) => a.MoveNext();
    private static void DisposeElements(IDisposable a) => a.Dispose();

    /// <summary>
    /// Fourteen entries, indexes 0 to 13, in the order listed, running from list creation to
    /// disposal of the element enumerator.
    /// </summary>
    private static unsafe void InitReadDataCalls()
    {
        ReadDataCalls = new nint[]
        {
            (nint)(delegate*<List<string>>)(&NewDataList),
            (nint)(delegate*<EventRecord, string>)(&XmlOf),
            (nint)(delegate*<string, bool>)(&XmlBlank),
            (nint)(delegate*<string, XDocument>)(&ParseXml),
            (nint)(delegate*<XContainer, IEnumerable<XElement>>)(&ElementsOf),
            (nint)(delegate*<IEnumerable<XElement>, IEnumerator<XElement>>)(&ElementEnumerator),
            (nint)(delegate*<IEnumerator<XElement>, XElement>)(&CurrentElement),
            (nint)(delegate*<XElement, XName>)(&ElementName),
            (nint)(delegate*<XName, string>)(&LocalNameOf),
            (nint)(delegate*<string, string, bool>)(&NameIs),
            (nint)(delegate*<XElement, string>)(&ElementValue),
            (nint)(delegate*<List<string>, string, void>)(&AddData),
            (nint)(delegate*<IEnumerator, bool>)(&NextElement),
            (nint)(delegate*<IDisposable, void>)(&DisposeElements),
        };
    }

    private static int PathLength(string a) => a.Length;
    /// <summary>
    /// Replaces every occurrence of the character, for example each '/' with '\\' throughout a
    /// path.
    /// </summary>
    private static string ReplaceChar(string a, char b, char c) => a.Replace(b, c);
    private static bool PathContains(string a, string b, StringComparison c) => a.Contains(b, c);

    private static unsafe void InitCleanPathCalls()
    {
        CleanPathCalls = new nint[]
        {
            (nint)(delegate*<string, int>)(&PathLength),
            (nint)(delegate*<string, char, char, string>)(&ReplaceChar),
            (nint)(delegate*<string, string, StringComparison, bool>)(&PathContains),
        };
    }

    /// <summary>
    /// The second trim removes the given character from both ends, such as surrounding quotes.
    /// Path.GetFileName then keeps what follows the last separator, so "C:\\a\\b.exe" gives
    /// "b.exe", and a path ending in a separator gives "".
    /// </summary>
    private static string TrimPath(string a) => a.Trim();
    private static string TrimQuotes(string a, char b) => a.Trim(b);
    private static int FilePathLength(string a) => a.Length;
    private static string FileNameOf(string a) => Path.GetFileName(a);

    private static unsafe void InitFileNameCalls()
    {
        FileNameCalls = new nint[]
        {
            (nint)(delegate*<string, string>)(&TrimPath),
            (nint)(delegate*<string, char, string>)(&TrimQuotes),
            (nint)(delegate*<string, int>)(&FilePathLength),
            (nint)(delegate*<string, string>)(&FileNameOf),
        };
    }
    private static string TrimDisplay(string a) => a.Trim();
    private static string TrimDisplayChar(string a, char b) => a.Trim(b);
    private static int DisplayLength(string a) => a.Length;
    /// <summary>
    /// The indexer throws for an index outside the string, so an empty string has no character 0.
    /// </summary>
    private static char DisplayCharAt(string a, int b) => a[b];

    private static unsafe void InitDisplayCalls()
    {
        DisplayCalls = new nint[]
        {
            (nint)(delegate*<string, string>)(&TrimDisplay),
            (nint)(delegate*<string, char, string>)(&TrimDisplayChar),
            (nint)(delegate*<string, int>)(&DisplayLength),
            (nint)(delegate*<string, int, char>)(&DisplayCharAt),
        };
    }
    /// <summary>
    /// uint.TryParse in hex style rejects a leading "0x". HexStartsWith and HexSubstring give a
    /// caller the way to strip such a prefix before TryParseHex.
    /// </summary>
    private static string TrimHex(string a) => a.Trim();
    private static int HexLength(string a) => a.Length;
    private static bool HexStartsWith(string a, string b, StringComparison c) => a.StartsWith(b, c);
    private static int HexPrefixLength(string a) => a.Length;
    private static string HexSubstring(string a, int b, int c) => a.Substring(b, c);
    /// <summary>
    /// On failure, TryParse returns false and leaves 0 in the ref slot.
    /// </summary>
    private static bool TryParseHex(string a, System.Globalization.NumberStyles b, IFormatProvider c, ref uint d) => uint.TryParse(a, b, c, out d);
    /// <summary>
    /// The format string decides the text; for example, 5 formatted with "X8" gives "00000005".
    /// </summary>
    private static string FormatHex(ref uint a, string b) => a.ToString(b);
    private static string JoinHex(string a, string b) => a + b;
    private static int DumpPathLength(string a) => a.Length;
    /// <summary>
    /// File.Exists returns false for a null or invalid path, or when access is denied, instead of
    /// throwing.
    /// </summary>
    private static bool FileExists(string a) => File.Exists(a);
    /// <summary>
    /// Path.GetDirectoryName returns null for a root path or a null input, so its result needs a
    /// check before Directory.Exists.
    /// </summary>
    private static string DirectoryOf(string a) => Path.GetDirectoryName(a);
    private static bool DirectoryExists(string a) => Directory.Exists(a);

    private static unsafe void InitFolderCalls()
    {
        FolderCalls = new nint[]
        {
            (nint)(delegate*<string, int>)(&DumpPathLength),
            (nint)(delegate*<string, bool>)(&FileExists),
            (nint)(delegate*<string, string>)(&DirectoryOf),
            (nint)(delegate*<string, bool>)(&DirectoryExists),
        };
    }

    /// <summary>
    /// Wrappers for locating a crash's report folder, from the executable name or the directory of
    /// the executable path, through Local, HasDump, Path.Combine and NewestWer.
    /// </summary>
    private static string FindExeName(CrashHit a) => a.ExeName;
    private static int FindNameLength(string a) => a.Length;
    private static string FindLocal(string a) => Local(a);
    private static bool FindHasDump(string a, string b) => HasDump(a, b);
    private static string FindExePath(CrashHit a) => a.ExePath;
    private static string FindDirectory(string a) => Path.GetDirectoryName(a);
    private static bool FindBlank(string a) => string.IsNullOrWhiteSpace(a);
    /// <summary>
    /// If the second part is a rooted path, Path.Combine returns it alone and drops the first.
    /// </summary>
    private static string FindCombine(string a, string b) => Path.Combine(a, b);
    private static bool FindDirectoryExists(string a) => Directory.Exists(a);
    private static string FindNewestWer(string a) => NewestWer(a);

    private static unsafe void InitFindFolderCalls()
    {
        FindFolderCalls = new nint[]
        {
            (nint)(delegate*<CrashHit, string>)(&FindExeName),
            (nint)(delegate*<string, int>)(&FindNameLength),
            (nint)(delegate*<string, string>)(&FindLocal),
            (nint)(delegate*<string, string, bool>)(&FindHasDump),
            (nint)(delegate*<CrashHit, string>)(&FindExePath),
            (nint)(delegate*<string, string>)(&FindDirectory),
            (nint)(delegate*<string, bool>)(&FindBlank),
            (nint)(delegate*<string, string, string>)(&FindCombine),
            (nint)(delegate*<string, bool>)(&FindDirectoryExists),
            (nint)(delegate*<string, string>)(&FindNewestWer),
        };
    }

    /// <summary>
    /// For example, "C:\\x\\game.exe" gives the base name "game"; WerPattern then appends the
    /// second string to form the file search pattern.
    /// </summary>
    private static string BaseNameOf(string a) => Path.GetFileNameWithoutExtension(a);
    private static string WerPattern(string a, string b) => a + b;
    /// <summary>
    /// EnumerateFiles is lazy and throws DirectoryNotFoundException for a missing directory, so
    /// callers check that the directory exists first.
    /// </summary>
    private static IEnumerable<string> EnumerateMatches(string a, string b) => Directory.EnumerateFiles(a, b);
    private static IEnumerator<string> MatchEnumerator(IEnumerable<string> a) => a.GetEnumerator();
    private static string CurrentMatch(IEnumerator<string> a) => a.Current;
    private static bool NextMatch(IEnumerator a) => a.MoveNext();
    private static void DisposeMatches(IDisposable a) => a.Dispose();

    private static string ReportBaseName(string a) => Path.GetFileNameWithoutExtension(a);
    private static DateTime ReportMinTime() => DateTime.MinValue;
    private static string ReportLocal(string a) => Local(a);
    private static string ReportProgramData(string a) => ProgramData(a);
    private static bool ReportRootExists(string a) => Directory.Exists(a);
    /// <summary>
    /// EnumerateDirectories yields full paths; ReportFolderName reduces each to its last segment
    /// before the name test.
    /// </summary>
    private static IEnumerable<string> ReportFolders(string a) => Directory.EnumerateDirectories(a);
    private static IEnumerator<string> ReportFolderEnumerator(IEnumerable<string> a) => a.GetEnumerator();
    private static string CurrentReportFolder(IEnumerator<string> a) => a.Current;
    private static string ReportFolderName(string a) => Path.GetFileName(a);
    private static bool ReportNameContains(string a, string b, StringComparison c) => a.Contains(b, c);
    /// <summary>
    /// Directory.GetLastWriteTime returns local time, in line with CreatedLocal.
    /// </summary>
    private static DateTime ReportWriteTime(string a) => Directory.GetLastWriteTime(a);
    /// <summary>
    /// With &gt;=, a tie goes to the later-checked folder when the caller replaces its best folder
    /// on true. For example, two folders both written at 12:00 leave the second one chosen.
    /// </summary>
    private static bool IsNewer(DateTime a, DateTime b) => a >= b;
    private static bool NextReportFolder(IEnumerator a) => a.MoveNext();
    private static void DisposeReportFolders(IDisposable a) => a.Dispose();

    /// <summary>
    /// Fourteen entries, indexes 0 to 13, in the order listed. Local at 2 and ProgramData at 3
    /// supply the two roots.
    /// </summary>
    private static unsafe void InitReportFolderCalls()
    {
        ReportFolderCalls = new nint[]
        {
            (nint)(delegate*<string, string>)(&ReportBaseName),
            (nint)(delegate*<DateTime>)(&ReportMinTime),
            (nint)(delegate*<string, string>)(&ReportLocal),
            (nint)(delegate*<string, string>)(&ReportProgramData),
            (nint)(delegate*<string, bool>)(&ReportRootExists),
            (nint)(delegate*<string, IEnumerable<string>>)(&ReportFolders),
            (nint)(delegate*<IEnumerable<string>, IEnumerator<string>>)(&ReportFolderEnumerator),
            (nint)(delegate*<IEnumerator<string>, string>)(&CurrentReportFolder),
            (nint)(delegate*<string, string>)(&ReportFolderName),
            (nint)(delegate*<string, string, StringComparison, bool>)(&ReportNameContains),
            (nint)(delegate*<string, DateTime>)(&ReportWriteTime),
            (nint)(delegate*<DateTime, DateTime, bool>)(&IsNewer),
            (nint)(delegate*<IEnumerator, bool>)(&NextReportFolder),
            (nint)(delegate*<IDisposable, void>)(&DisposeReportFolders),
        };
    }

    /// <summary>
    /// Seven entries, indexes 0 to 6, in the order listed.
    /// </summary>
    private static unsafe void InitNewestWerCalls()
    {
        NewestWerCalls = new nint[]
        {
            (nint)(delegate*<string, string>)(&BaseNameOf),
            (nint)(delegate*<string, string, string>)(&WerPattern),
            (nint)(delegate*<string, string, IEnumerable<string>>)(&EnumerateMatches),
            (nint)(delegate*<IEnumerable<string>, IEnumerator<string>>)(&MatchEnumerator),
            (nint)(delegate*<IEnumerator<string>, string>)(&CurrentMatch),
            (nint)(delegate*<IEnumerator, bool>)(&NextMatch),
            (nint)(delegate*<IDisposable, void>)(&DisposeMatches),
        };
    }
    /// <summary>
    /// Environment.GetFolderPath resolves a special folder for the current user or machine;
    /// LocalCombine then appends a relative part with Path.Combine.
    /// </summary>
    private static string LocalRoot(Environment.SpecialFolder a) => Environment.GetFolderPath(a);
    private static int LocalPartLength(string a) => a.Length;
    private static string LocalCombine(string a, string b) => Path.Combine(a, b);

    private static unsafe void InitLocalFolderCalls()
    {
        LocalFolderCalls = new nint[]
        {
            (nint)(delegate*<Environment.SpecialFolder, string>)(&LocalRoot),
            (nint)(delegate*<string, int>)(&LocalPartLength),
            (nint)(delegate*<string, string, string>)(&LocalCombine),
        };
    }
    /// <summary>
    /// The same three steps as the Local table, kept as separate methods so each table has its own
    /// entries.
    /// </summary>
    private static string ProgramDataRoot(Environment.SpecialFolder a) => Environment.GetFolderPath(a);
    private static int ProgramDataPartLength(string a) => a.Length;
    private static string ProgramDataCombine(string a, string b) => Path.Combine(a, b);

    private static unsafe void InitProgramDataCalls()
    {
        ProgramDataCalls = new nint[]
        {
            (nint)(delegate*<Environment.SpecialFolder, string>)(&ProgramDataRoot),
            (nint)(delegate*<string, int>)(&ProgramDataPartLength),
            (nint)(delegate*<string, string, string>)(&ProgramDataCombine),
        };
    }
    /// <summary>
    /// Each Setup method only forwards to one Init method, and each Init fills a separate field, so
    /// they can run in any order. A table read before its Init has run is still null.
    /// </summary>
    private static void SetupProgramDataCalls() => InitProgramDataCalls();
    private static void SetupLocalFolderCalls() => InitLocalFolderCalls();
    private static void SetupReportFolderCalls() => InitReportFolderCalls();
    private static void SetupNewestWerCalls() => InitNewestWerCalls();
    private static void SetupFindFolderCalls() => InitFindFolderCalls();
    private static void SetupFolderCalls() => InitFolderCalls();
    private static void SetupCodeCalls() => InitCodeCalls();
    private static void SetupDisplayCalls() => InitDisplayCalls();
    private static void SetupFileNameCalls() => InitFileNameCalls();
    private static void SetupCleanPathCalls() => InitCleanPathCalls();
    private static void SetupReadDataCalls() => InitReadDataCalls();
    private static void SetupHitKeyCalls() => InitHitKeyCalls();
    private static void SetupWhenCalls() => InitWhenCalls();
    private static void SetupClipCalls() => InitClipCalls();
    private static void SetupNormalizeCodeCalls() => InitNormalizeCodeCalls();
    private static void SetupLastExePathCalls() => InitLastExePathCalls();
    private static void SetupSplitLinesCalls() => InitSplitLinesCalls();
    private static void SetupSafeDescriptionCalls() => InitSafeDescriptionCalls();
    private static void SetupLineValueCalls() => InitLineValueCalls();
    private static void SetupPropertyKeyCalls() => InitPropertyKeyCalls();
    private static void SetupReadSystemCalls() => InitReadSystemCalls();
    private static void SetupSortCalls() => InitSortCalls();
    private static void SetupMergeCalls() => InitMergeCalls();
    private static void SetupParseWerCalls() => InitParseWerCalls();
    private static void SetupParseDotnetCalls() => InitParseDotnetCalls();
    private static void SetupParseFaultCalls() => InitParseFaultCalls();
    private static void SetupParseProgramCalls() => InitParseProgramCalls();
    private static void SetupReadProgramCalls() => InitReadProgramCalls();
    private static void SetupDescribeCalls() => InitDescribeCalls();
    private static void SetupInspectCalls() => InitInspectCalls();
    private static void SetupReadAllCalls() => InitReadAllCalls();
    /// <summary>
    /// Ignores all three arguments and returns a ref to the static field, so writing through the
    /// result sets ApplicationXPath. SystemXPathRef does the same for SystemXPath.
    /// </summary>
    private static ref string ApplicationXPathRef(object a, nint b, object[] c) => ref ApplicationXPath;
    /// <summary>
    /// The new string holds its own copy of the characters, so later changes to the array do not
    /// affect it.
    /// </summary>
    private static string TextOf(char[] a) => new(a);
    private static ref string SystemXPathRef(object a, nint b, object[] c) => ref SystemXPath;
    /// <summary>
    /// OrdinalIgnoreCase with a HashSet makes "App.exe" and "APP.EXE" one entry; AddName returns
    /// false for the second.
    /// </summary>
    private static StringComparer IgnoreCaseComparer() => StringComparer.OrdinalIgnoreCase;
    private static HashSet<string> NewNameSet(IEqualityComparer<string> a) => new(a);
    private static bool AddName(HashSet<string> a, string b) => a.Add(b);
    /// <summary>
    /// Wrappers for the same-crash test: equal Kind text compared with ==, and Source compared with
    /// != through TextDiffers.
    /// </summary>
    private static string SameKindOf(CrashHit a) => a.Kind;
    private static bool SameText(string a, string b) => a == b;
    private static string SameSourceOf(CrashHit a) => a.Source;
    private static bool TextDiffers(string a, string b) => a != b;

    /// <summary>
    /// Four entries, indexes 0 to 3, in the order listed.
    /// </summary>
    private static unsafe void InitSameCrashCalls()
    {
        SameCrashCalls = new nint[]
        {
            (nint)(delegate*<CrashHit, string>)(&SameKindOf),
            (nint)(delegate*<string, string, bool>)(&SameText),
            (nint)(delegate*<CrashHit, string>)(&SameSourceOf),
            (nint)(delegate*<string, string, bool>)(&TextDiffers),
        };
    }

    [Serializable]
    private sealed partial class Lambdas
    {
        /// <summary>
        /// Created once during type initialization and shared by every caller through
        /// LambdaInstance and the similar wrappers.
        /// </summary>
        public static readonly Lambdas Instance = new();
        /// <summary>
        /// These delegate slots are public and null until assigned. The Cached* wrappers read them
        /// at each call, so reassigning one changes what later calls receive.
        /// </summary>
        public static Func<Action<double>, IReadOnlyList<CrashHit>> BluescreenRead;
        public static Comparison<CrashHit> ByWhen;
        public static Comparison<CrashHit> ByWhenDescending;
        public static Func<string, bool> NotBlank;
        public static Func<EventProperty, string> PropertyText;

        /// <summary>
        /// Lambdas has no static constructor, so each of its tables stays null until its Init
        /// method is called.
        /// </summary>
        private static nint[] InstanceCalls;
        private static nint[] CleanupCalls;
        private static nint[] BluescreenCalls;
        private static DateTime LeftWhen;
        private static nint[] ByWhenCalls;
        private static DateTime RightWhen;
        private static nint[] ByWhenDescendingCalls;
        private static nint[] NotBlankCalls;
        private static nint[] PropertyTextCalls;

        private static Lambdas NewInstance() => new();

        private static unsafe void InitInstanceCalls()
        {
            InstanceCalls = new nint[]
            {
                (nint)(delegate*<Lambdas>)(&NewInstance),
            };
        }

        /// <summary>
        /// The single entry points at NoOp, taking any object and returning nothing.
        /// </summary>
        private static unsafe void InitCleanupCalls()
        {
            CleanupCalls = new nint[]
            {
                (nint)(delegate*<object, void>)(&NoOp),
            };
        }

        /// <summary>
        /// Forwards the progress callback to BluescreenReader.Read unchanged and returns its hits.
        /// </summary>
        private static IReadOnlyList<CrashHit> ReadBluescreens(Action<double> a) => BluescreenReader.Read(a);

        private static unsafe void InitBluescreenCalls()
        {
            BluescreenCalls = new nint[]
            {
                (nint)(delegate*<Action<double>, IReadOnlyList<CrashHit>>)(&ReadBluescreens),
            };
        }
        /// <summary>
        /// CompareWhen and CompareWhenDescending have identical bodies; the direction comes from
        /// which hit's time is passed first. For example, 10:00 against 11:00 gives a negative
        /// result, which sorts the 10:00 hit first, and swapping the arguments reverses the order.
        /// </summary>
        private static DateTime LeftWhenOf(CrashHit a) => a.When;
        private static DateTime RightWhenOf(CrashHit a) => a.When;
        private static int CompareWhen(ref DateTime a, DateTime b) => a.CompareTo(b);
        private static DateTime DescLeftWhen(CrashHit a) => a.When;
        private static DateTime DescRightWhen(CrashHit a) => a.When;
        private static int CompareWhenDescending(ref DateTime a, DateTime b) => a.CompareTo(b);
        private static string TrimCandidate(string a) => a.Trim();
        private static int CandidateLength(string a) => a.Length;

        /// <summary>
        /// A candidate is tested through its trimmed length, so "  " counts as blank in the same
        /// way "" does.
        /// </summary>
        private static unsafe void InitNotBlankCalls()
        {
            NotBlankCalls = new nint[]
            {
                (nint)(delegate*<string, string>)(&TrimCandidate),
                (nint)(delegate*<string, int>)(&CandidateLength),
            };
        }
        /// <summary>
        /// EventProperty.Value is an object; ValueText calls ToString on it, so a null value throws
        /// there.
        /// </summary>
        private static object PropertyValue(EventProperty a) => a.Value;
        private static string ValueText(object a) => a.ToString();

        private static unsafe void InitPropertyTextCalls()
        {
            PropertyTextCalls = new nint[]
            {
                (nint)(delegate*<EventProperty, object>)(&PropertyValue),
                (nint)(delegate*<object, string>)(&ValueText),
            };
        }
    }

    private sealed partial class MatchState
    {
        /// <summary>
        /// Public so that a predicate can read the hit being matched through ExtraOfState.
        /// </summary>
        public CrashHit extra;
        private static nint[] CleanupCalls;
        private static nint[] MatchCalls;

        /// <summary>
        /// Runs once, before the first instance is created or any static member is used, filling
        /// the match table before the cleanup table.
        /// </summary>
        static MatchState()
        {
            InitMatchCalls();
            InitCleanupCalls();
        }

        private static unsafe void InitCleanupCalls()
        {
            CleanupCalls = new nint[]
            {
                (nint)(delegate*<object, void>)(&NoOp),
            };
        }
        private static string KindOfHit(CrashHit a) => a.Kind;
        private static bool KindMatches(string a, string b) => a == b;
        private static CrashHit ExtraOfState(MatchState a) => a.extra;
        /// <summary>
        /// Forwards to the outer class's SameCrash, which nested code can reach because it is
        /// private to CrashLogReader.
        /// </summary>
        private static bool IsSameCrash(CrashHit a, CrashHit b) => CrashLogReader.SameCrash(a, b);

        private static unsafe void InitMatchCalls()
        {
            MatchCalls = new nint[]
            {
                (nint)(delegate*<CrashHit, string>)(&KindOfHit),
                (nint)(delegate*<string, string, bool>)(&KindMatches),
                (nint)(delegate*<MatchState, CrashHit>)(&ExtraOfState),
                (nint)(delegate*<CrashHit, CrashHit, bool>)(&IsSameCrash),
            };
        }
    }

    private sealed partial class ReadState
    {
        /// <summary>
        /// Per-run state: the collected hits, the progress callback, a failure count and error
        /// lines. Every field is public and starts null or 0 until the creator sets it.
        /// </summary>
        public List<CrashHit> all;
        public Action<double> progress;
        public int failed;
        public List<string> errors;

        private static nint[] CleanupCalls;
        private static nint[] StepCalls;

        /// <summary>
        /// Runs once per process, before the first use of ReadState, filling the step table and
        /// then the cleanup table.
        /// </summary>
        static ReadState()
        {
            InitStepCalls();
            InitCleanupCalls();
        }

        private static unsafe void InitCleanupCalls()
        {
            CleanupCalls = new nint[]
            {
                (nint)(delegate*<object, void>)(&NoOp),
            };
        }

        private static ProgressRange NewRange() => new();
        private static List<CrashHit> StateAll(ReadState a) => a.all;
        /// <summary>
        /// Any exception thrown by the reader escapes Invoke unchanged; DescribeError and AddError
        /// are the slots for turning it into an error line.
        /// </summary>
        private static IReadOnlyList<CrashHit> RunReader(Func<Action<double>, IReadOnlyList<CrashHit>> a, Action<double> b) => a.Invoke(b);
        private static void AddHits(List<CrashHit> a, IEnumerable<CrashHit> b) => a.AddRange(b);
        private static int StateFailed(ReadState a) => a.failed;
        private static List<string> StateErrors(ReadState a) => a.errors;
        private static string DescribeError(Exception a) => Describe(a);
        /// <summary>
        /// The + operator treats a null part as empty, so "A" + ": " + null gives "A: ".
        /// </summary>
        private static string ErrorLine(string a, string b, string c) => a + b + c;
        private static void AddError(List<string> a, string b) => a.Add(b);

        /// <summary>
        /// Nine entries, indexes 0 to 8, in the order listed, from creating a ProgressRange to
        /// recording an error.
        /// </summary>
        private static unsafe void InitStepCalls()
        {
            StepCalls = new nint[]
            {
                (nint)(delegate*<ProgressRange>)(&NewRange),
                (nint)(delegate*<ReadState, List<CrashHit>>)(&StateAll),
                (nint)(delegate*<Func<Action<double>, IReadOnlyList<CrashHit>>, Action<double>, IReadOnlyList<CrashHit>>)(&RunReader),
                (nint)(delegate*<List<CrashHit>, IEnumerable<CrashHit>, void>)(&AddHits),
                (nint)(delegate*<ReadState, int>)(&StateFailed),
                (nint)(delegate*<ReadState, List<string>>)(&StateErrors),
                (nint)(delegate*<Exception, string>)(&DescribeError),
                (nint)(delegate*<string, string, string, string>)(&ErrorLine),
                (nint)(delegate*<List<string>, string, void>)(&AddError),
            };
        }
    }

    private sealed partial class ProgressRange
    {
        /// <summary>
        /// Each ProgressRange points at one ReadState; the report table reaches that state's
        /// progress callback and this range's from and to values.
        /// </summary>
        public double from;
        public double to;
        public ReadState state;
        private static nint[] CleanupCalls;
        private static nint[] ReportCalls;

        /// <summary>
        /// Runs once, before the first use of ProgressRange, filling the report table before the
        /// cleanup table.
        /// </summary>
        static ProgressRange()
        {
            InitReportCalls();
            InitCleanupCalls();
        }

        private static unsafe void InitCleanupCalls()
        {
            CleanupCalls = new nint[]
            {
                (nint)(delegate*<object, void>)(&NoOp),
            };
        }
        private static ReadState StateOf(ProgressRange a) => a.state;
        private static Action<double> ProgressOfState(ReadState a) => a.progress;
        private static double FromOf(ProgressRange a) => a.from;
        private static double ToOf(ProgressRange a) => a.to;
        private static void ReportProgress(Action<double> a, double b) => a(b);

        /// <summary>
        /// Five entries, indexes 0 to 4, in the order listed. ReportProgress throws if the state's
        /// callback is null.
        /// </summary>
        private static unsafe void InitReportCalls()
        {
            ReportCalls = new nint[]
            {
                (nint)(delegate*<ProgressRange, ReadState>)(&StateOf),
                (nint)(delegate*<ReadState, Action<double>>)(&ProgressOfState),
                (nint)(delegate*<ProgressRange, double>)(&FromOf),
                (nint)(delegate*<ProgressRange, double>)(&ToOf),
                (nint)(delegate*<Action<double>, double, void>)(&ReportProgress),
            };
        }
    }

    /// <summary>
    /// LayoutKind.Auto lets the runtime choose the field layout, so this struct cannot be passed to
    /// native code by marshaling.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct EventData
    {
        /// <summary>
        /// Null in a default EventData, and DataAt reads its Count with no null check, so the list
        /// must be set before DataAt is used.
        /// </summary>
        public List<string> data;
    }

    /// <summary>
    /// Holds the program-log and system-log reader delegates. Both are null until assigned and are
    /// read at call time by CachedProgramReader and CachedSystemReader.
    /// </summary>
    private static class Readers
    {
        public static Func<Action<double>, IReadOnlyList<CrashHit>> ProgramLog;
        public static Func<Action<double>, IReadOnlyList<CrashHit>> SystemLog;
    }
}
