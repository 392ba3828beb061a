/*
 * Finds a crash dump file and decodes it into a CrashDumpReport, using small static wrappers whose
 * addresses are stored in per-task tables (Read, Dump, Report, System, Thread, Module, Entry,
 * Locate, Prefix, Name, Comment, Trim, Word). The static constructor fills every table before any
 * member of the class is used. Each table holds untyped nint addresses, so a slot must be cast
 * back to the exact delegate* signature it was stored under. Two helpers hold real logic: FindPage
 * scans a buffer for a kernel dump signature, and ConsiderCandidate keeps the newest file whose
 * timestamp lies near a crash time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace lanneren.Domain.Tools;

internal static partial class CrashDumpReportReader
{
    /// <summary>
    /// 48 * 1024 * 1024 = 50,331,648 bytes.
    /// </summary>
    private const int MaxBytes = 48 * 1024 * 1024;
    /// <summary>
    /// Each *Proxies array stores function pointers as nint. The position of an entry is its only
    /// identity, and its signature is lost. Inserting, removing or reordering entries, or changing
    /// a wrapper's parameters, changes which method a given index reaches without any compile
    /// error.
    /// </summary>
    private static nint[] ReadProxies;
    private static nint[] DumpProxies;
    private static nint[] ReportProxies;
    private static nint[] SystemProxies;
    private static nint[] ThreadProxies;
    private static nint[] ModuleProxies;
    private static nint[] EntryProxies;
    /// <summary>
    /// This is a struct enumerator kept in a static field, so every use of it shares one cursor
    /// over one list.
    /// </summary>
    private static List<DumpModuleLine>.Enumerator ModuleAtEnumerator;
    private static nint[] ModuleAtProxies;
    /// <summary>
    /// Holds the crash being matched and the best candidate found so far, in the shape
    /// ConsiderCandidate updates by ref.
    /// </summary>
    private static SearchState LocateState;
    private static nint[] LocateProxies;
    private static nint[] PrefixProxies;
    private static nint[] NameProxies;
    private static nint[] CommentProxies;
    private static nint[] TrimProxies;
    private static nint[] WordProxies;

    /// <summary>
    /// Returns the offset of the first "PAGEDU64" signature (the 64-bit Windows kernel dump header)
    /// or -1. It only searches the first 2 MiB, or the whole buffer if that is shorter. Example:
    /// for a 10-byte buffer, i runs from 0 to 2. A buffer shorter than 8 bytes never enters the
    /// loop and returns -1.
    /// </summary>
    private static int FindPage(byte[] data) { var needle = Encoding.ASCII.GetBytes("PAGEDU64"); int max = Math.Min(data.Length, 2 * 1024 * 1024); for (int i = 0; i + needle.Length <= max; i++) if (data.AsSpan(i, needle.Length).SequenceEqual(needle)) return i; return -1; }
    /// <summary>
    /// Skips files that do not exist. When the hit carries a time, it also rejects files written
    /// more than 30 minutes before or after it. Example: for a hit at 10:00, a file at 10:25 is
    /// kept and one at 10:31 is dropped. With no time (MinValue), every existing file qualifies.
    /// Because the test is &gt;=, a later file with an equal timestamp replaces the current best.
    /// </summary>
    private static void ConsiderCandidate(string file, ref SearchState a) { if (!File.Exists(file)) return; DateTime t = File.GetLastWriteTime(file); if (a.hit.When != DateTime.MinValue && Math.Abs((t - a.hit.When).TotalMinutes) > 30) return; if (a.best == null || t >= a.bestTime) { a.best = file; a.bestTime = t; } }

    /// <summary>
    /// The Read* wrappers forward one call each, in the order the ReadProxies table lists them.
    /// </summary>
    private static bool ReadIsAllowed() => CrashLogAccess.Allowed();
    private static CrashDumpReport ReadNewReport() => new CrashDumpReport();
    private static string ReadLocate(CrashHit a) => Locate(a);
    private static int ReadLength(string a) => a.Length;
    /// <summary>
    /// FileInfo takes a snapshot of the file's state when it is first queried, so Exists and Length
    /// reflect that moment and not later changes.
    /// </summary>
    private static FileInfo ReadNewFileInfo(string a) => new FileInfo(a);
    private static bool ReadExists(FileSystemInfo a) => a.Exists;
    /// <summary>
    /// FileInfo.Length throws FileNotFoundException for a missing file, so an Exists check has to
    /// come before any of the three length readers.
    /// </summary>
    private static long ReadFileLength(FileInfo a) => a.Length;
    private static void ReadSetHasFile(CrashDumpReport a, bool b) => a.HasFile = b;
    private static void ReadSetFile(CrashDumpReport a, string b) => a.File = b;
    private static bool ReadExistsSecond(FileSystemInfo a) => a.Exists;
    private static long ReadFileLengthSecond(FileInfo a) => a.Length;
    private static void ReadSetBytes(CrashDumpReport a, long b) => a.Bytes = b;
    /// <summary>
    /// Returns at most b bytes from the start of the file at path a.
    /// </summary>
    private static byte[] ReadLoadPrefix(string a, int b) => ReadPrefix(a, b);
    private static uint ReadU32(byte[] a, int b) => U32(a, b);
    private static long ReadFileLengthThird(FileInfo a) => a.Length;
    /// <summary>
    /// The two parsers share one signature (buffer, path, file length, flag), so either can sit in
    /// a slot of the same delegate type.
    /// </summary>
    private static CrashDumpReport ReadFromMdmp(byte[] a, string b, long c, bool d) => FromMdmp(a, b, c, d);
    private static CrashDumpReport ReadFromPage(byte[] a, string b, long c, bool d) => FromPage(a, b, c, d);

    /// <summary>
    /// The C# runtime runs this once, before the first access to any static member. Every table is
    /// therefore populated before anything can index into it.
    /// </summary>
    static CrashDumpReportReader()
    {
        InitWordProxies();
        InitTrimProxies();
        InitCommentProxies();
        InitNameProxies();
        InitPrefixProxies();
        InitLocateProxies();
        InitModuleAtProxies();
        InitEntryProxies();
        InitModuleProxies();
        InitThreadProxies();
        InitSystemProxies();
        InitReportProxies();
        InitDumpProxies();
        InitReadProxies();
    }

    /// <summary>
    /// Index map: 0 access check, 1 new report, 2 locate, 3 string length, 4 FileInfo, 5 Exists, 6
    /// Length, 7 HasFile, 8 File, 9 Exists, 10 Length, 11 Bytes, 12 read prefix, 13 U32, 14 Length,
    /// 15 MDMP parse, 16 PAGE parse.
    /// </summary>
    private static unsafe void InitReadProxies()
    {
        ReadProxies = new nint[]
        {
            (nint)(delegate*<bool>)&ReadIsAllowed,
            (nint)(delegate*<CrashDumpReport>)&ReadNewReport,
            (nint)(delegate*<CrashHit, string>)&ReadLocate,
            (nint)(delegate*<string, int>)&ReadLength,
            (nint)(delegate*<string, FileInfo>)&ReadNewFileInfo,
            (nint)(delegate*<FileSystemInfo, bool>)&ReadExists,
            (nint)(delegate*<FileInfo, long>)&ReadFileLength,
            (nint)(delegate*<CrashDumpReport, bool, void>)&ReadSetHasFile,
            (nint)(delegate*<CrashDumpReport, string, void>)&ReadSetFile,
            (nint)(delegate*<FileSystemInfo, bool>)&ReadExistsSecond,
            (nint)(delegate*<FileInfo, long>)&ReadFileLengthSecond,
            (nint)(delegate*<CrashDumpReport, long, void>)&ReadSetBytes,
            (nint)(delegate*<string, int, byte[]>)&ReadLoadPrefix,
            (nint)(delegate*<byte[], int, uint>)&ReadU32,
            (nint)(delegate*<FileInfo, long>)&ReadFileLengthThird,
            (nint)(delegate*<byte[], string, long, bool, CrashDumpReport>)&ReadFromMdmp,
            (nint)(delegate*<byte[], string, long, bool, CrashDumpReport>)&ReadFromPage,
        };
    }
    /// <summary>
    /// The Dump* wrappers set report fields and read header words. They build hex-style strings for
    /// codes and parameters and gather module and thread lists.
    /// </summary>
    private static CrashDumpReport DumpNewReport() => new CrashDumpReport();
    
    private static void DumpSetHasFile(CrashDumpReport a, bool b) => a.HasFile = b;
    
    private static void DumpSetFile(CrashDumpReport a, string b) => a.File = b;
    
    private static void DumpSetBytes(CrashDumpReport a, long b) => a.Bytes = b;
    
    private static void DumpSetKernel(CrashDumpReport a, bool b) => a.Kernel = b;
    
    private static uint DumpU32(byte[] a, int b) => U32(a, b);
    private static List<string> DumpNewStringList(int a) => new List<string>(a);
    private static ulong DumpU64(byte[] a, int b) => U64(a, b);
    
    /// <summary>
    /// The value is passed by ref and formatted with the caller's format string. For example, "X8"
    /// turns 26 into "0000001A".
    /// </summary>
    private static string DumpFormatU64(ref ulong a, string b) => a.ToString(b);
    private static string DumpConcat(string a, string b) => a + b;
    private static void DumpAddString(List<string> a, string b) => a.Add(b);
    private static void DumpSetReadable(CrashDumpReport a, bool b) => a.Readable = b;
    
    private static void DumpSetTruncated(CrashDumpReport a, bool b) => a.Truncated = b;
    private static string DumpFormatU32(ref uint a, string b) => a.ToString(b);
    
    private static string DumpConcatSecond(string a, string b) => a + b;
    
    private static void DumpSetCode(CrashDumpReport a, string b) => a.Code = b;
    /// <summary>
    /// Turns a numeric stop code into its display name through BluescreenReader.
    /// </summary>
    private static string DumpStopName(uint a) => BluescreenReader.StopName(a);
    
    private static void DumpSetStop(CrashDumpReport a, string b) => a.Stop = b;
    
    private static string DumpJoin(string a, IEnumerable<string> b) => string.Join(a, b);
    
    private static void DumpSetParameters(CrashDumpReport a, string b) => a.Parameters = b;
    private static uint DumpU32Second(byte[] a, int b) => U32(a, b);
    private static List<DumpModuleLine> DumpNewModuleList() => new List<DumpModuleLine>();
    private static List<DumpThreadLine> DumpNewThreadList() => new List<DumpThreadLine>();
    /// <summary>
    /// The unloaded reader takes an extra count or offset argument beyond the module reader's
    /// offset. Both return lists that the caller appends to its own list with AddRange.
    /// </summary>
    private static List<DumpModuleLine> DumpReadModules(byte[] a, uint b) => ReadModules(a, b);
    private static void DumpAddModules(List<DumpModuleLine> a, IEnumerable<DumpModuleLine> b) => a.AddRange(b);
    private static List<DumpModuleLine> DumpReadUnloaded(byte[] a, uint b, uint c) => ReadUnloaded(a, b, c);
    private static List<DumpThreadLine> DumpReadThreads(byte[] a, uint b) => ReadThreads(a, b);
    private static void DumpAddThreads(List<DumpThreadLine> a, IEnumerable<DumpThreadLine> b) => a.AddRange(b);
    /// <summary>
    /// Results come back through the three ref parameters, so the caller must pass variables that
    /// are already assigned. Their values after the call are whatever ReadException left.
    /// </summary>
    private static void DumpReadException(byte[] a, uint b, ref uint c, ref ulong d, ref string e) => ReadException(a, b, ref c, ref d, ref e);
    private static string DumpReadSystem(byte[] a, uint b) => ReadSystem(a, b);
    private static string DumpReadComment(byte[] a, uint b, uint c, bool d) => ReadComment(a, b, c, d);
    /// <summary>
    /// Exposes FindPage so the dump path can test for a kernel-style header inside the loaded
    /// prefix.
    /// </summary>
    private static int DumpFindPage(byte[] a) => FindPage(a);
    private static List<string> DumpNewStringListSecond(int a) => new List<string>(a);
    private static ulong DumpU64Second(byte[] a, int b) => U64(a, b);
    private static string DumpFormatU64Second(ref ulong a, string b) => a.ToString(b);
    private static string DumpConcatThird(string a, string b) => a + b;
    private static void DumpAddStringSecond(List<string> a, string b) => a.Add(b);
    private static int DumpLength(string a) => a.Length;
    private static string DumpJoinSecond(string a, IEnumerable<string> b) => string.Join(a, b);
    private static ulong DumpU64Third(byte[] a, int b) => U64(a, b);
    /// <summary>
    /// Maps an address to the name of the module that contains it, searching the given module list.
    /// </summary>
    private static string DumpModuleAt(List<DumpModuleLine> a, ulong b) => ModuleAt(a, b);
    /// <summary>
    /// The Report* wrappers fill every field of a finished CrashDumpReport, including the counts,
    /// flags, stop data, address, system text, trimmed comment and lists.
    /// </summary>
    private static CrashDumpReport ReportNew() => new CrashDumpReport();
    
    private static void ReportSetHasFile(CrashDumpReport a, bool b) => a.HasFile = b;
    private static int ReportModuleCount(List<DumpModuleLine> a) => a.Count;
    
    private static int ReportThreadCount(List<DumpThreadLine> a) => a.Count;
    private static void ReportSetReadable(CrashDumpReport a, bool b) => a.Readable = b;
    private static void ReportSetTruncated(CrashDumpReport a, bool b) => a.Truncated = b;
    /// <summary>
    /// The comparison mode is supplied by the caller, so matching can ignore case without lowering
    /// either string.
    /// </summary>
    private static bool ReportContains(string a, string b, StringComparison c) => a.Contains(b, c);
    private static void ReportSetKernel(CrashDumpReport a, bool b) => a.Kernel = b;
    private static void ReportSetFile(CrashDumpReport a, string b) => a.File = b;
    private static void ReportSetBytes(CrashDumpReport a, long b) => a.Bytes = b;
    private static string ReportFormatU32(ref uint a, string b) => a.ToString(b);
    
    private static string ReportConcat(string a, string b) => a + b;
    
    private static void ReportSetCode(CrashDumpReport a, string b) => a.Code = b;
    
    private static string ReportStopName(uint a) => BluescreenReader.StopName(a);
    
    private static void ReportSetStop(CrashDumpReport a, string b) => a.Stop = b;
    
    private static string ReportFormatU64(ref ulong a, string b) => a.ToString(b);
    private static void ReportSetAddress(CrashDumpReport a, string b) => a.Address = b;
    private static void ReportSetAddressModule(CrashDumpReport a, string b) => a.AddressModule = b;
    
    private static void ReportSetParameters(CrashDumpReport a, string b) => a.Parameters = b;
    
    private static void ReportSetSystem(CrashDumpReport a, string b) => a.System = b;
    
    private static string ReportTrimComment(string a) => TrimComment(a);
    
    private static void ReportSetComment(CrashDumpReport a, string b) => a.Comment = b;
    
    /// <summary>
    /// List&lt;T&gt; implements IReadOnlyList&lt;T&gt;, so the list is stored by reference rather
    /// than copied. Adding to the list afterwards changes what the report shows.
    /// </summary>
    private static void ReportSetModules(CrashDumpReport a, IReadOnlyList<DumpModuleLine> b) => a.Modules = b;
    
    private static void ReportSetUnloaded(CrashDumpReport a, IReadOnlyList<DumpModuleLine> b) => a.Unloaded = b;
    
    private static void ReportSetThreads(CrashDumpReport a, IReadOnlyList<DumpThreadLine> b) => a.Threads = b;
    /// <summary>
    /// The System* wrappers read 16- and 32-bit fields and render them as decimal text. The pieces
    /// are joined by concatenation into one line.
    /// </summary>
    private static ushort SystemU16(byte[] a, int b) => U16(a, b);
    private static uint SystemU32(byte[] a, int b) => U32(a, b);
    private static string SystemFormatU16(ref ushort a) => a.ToString();
    private static string SystemConcat(string a, string b) => a + b;
    private static string SystemFormatByte(ref byte a) => a.ToString();
    private static string SystemFormatU32(ref uint a) => a.ToString();
    /// <summary>
    /// string.Concat treats null elements as empty strings, so a missing piece leaves no gap marker
    /// in the result.
    /// </summary>
    private static string SystemConcatAll(string[] a) => string.Concat(a);
    /// <summary>
    /// The Threads* wrappers create one DumpThreadLine per record, set its id, priority and stack
    /// size, then append it.
    /// </summary>
    private static List<DumpThreadLine> ThreadsNewList() => new List<DumpThreadLine>();
    private static uint ThreadsU32(byte[] a, int b) => U32(a, b);
    private static DumpThreadLine ThreadsNewLine() => new DumpThreadLine();
    private static void ThreadsSetId(DumpThreadLine a, uint b) => a.Id = b;
    private static void ThreadsSetPriority(DumpThreadLine a, uint b) => a.Priority = b;
    private static void ThreadsSetStackBytes(DumpThreadLine a, ulong b) => a.StackBytes = b;
    private static void ThreadsAdd(List<DumpThreadLine> a, DumpThreadLine b) => a.Add(b);

    /// <summary>
    /// Index map: 0 new list, 1 U32 read, 2 new line, 3 Id, 4 Priority, 5 StackBytes, 6 Add.
    /// </summary>
    private static unsafe void InitThreadProxies()
    {
        ThreadProxies = new nint[]
        {
            (nint)(delegate*<List<DumpThreadLine>>)&ThreadsNewList,
            (nint)(delegate*<byte[], int, uint>)&ThreadsU32,
            (nint)(delegate*<DumpThreadLine>)&ThreadsNewLine,
            (nint)(delegate*<DumpThreadLine, uint, void>)&ThreadsSetId,
            (nint)(delegate*<DumpThreadLine, uint, void>)&ThreadsSetPriority,
            (nint)(delegate*<DumpThreadLine, ulong, void>)&ThreadsSetStackBytes,
            (nint)(delegate*<List<DumpThreadLine>, DumpThreadLine, void>)&ThreadsAdd,
        };
    }
    /// <summary>
    /// The Modules* wrappers read a module record's base (64-bit), size (32-bit) and name offset.
    /// They resolve the name and append a DumpModuleLine.
    /// </summary>
    private static List<DumpModuleLine> ModulesNewList() => new List<DumpModuleLine>();
    private static uint ModulesU32(byte[] a, int b) => U32(a, b);
    private static ulong ModulesU64(byte[] a, int b) => U64(a, b);
    private static uint ModulesU32Second(byte[] a, int b) => U32(a, b);
    private static string ModulesReadName(byte[] a, uint b) => ReadName(a, b);
    private static int ModulesLength(string a) => a.Length;
    private static DumpModuleLine ModulesNewLine() => new DumpModuleLine();
    private static void ModulesSetName(DumpModuleLine a, string b) => a.Name = b;
    private static void ModulesSetSize(DumpModuleLine a, uint b) => a.Size = b;
    private static void ModulesSetBase(DumpModuleLine a, ulong b) => a.Base = b;
    private static void ModulesAdd(List<DumpModuleLine> a, DumpModuleLine b) => a.Add(b);

    /// <summary>
    /// Index map: 0 new list, 1 U32, 2 U64, 3 U32, 4 read name, 5 name length, 6 new line, 7 Name,
    /// 8 Size, 9 Base, 10 Add. EntryProxies uses the same layout.
    /// </summary>
    private static unsafe void InitModuleProxies()
    {
        ModuleProxies = new nint[]
        {
            (nint)(delegate*<List<DumpModuleLine>>)&ModulesNewList,
            (nint)(delegate*<byte[], int, uint>)&ModulesU32,
            (nint)(delegate*<byte[], int, ulong>)&ModulesU64,
            (nint)(delegate*<byte[], int, uint>)&ModulesU32Second,
            (nint)(delegate*<byte[], uint, string>)&ModulesReadName,
            (nint)(delegate*<string, int>)&ModulesLength,
            (nint)(delegate*<DumpModuleLine>)&ModulesNewLine,
            (nint)(delegate*<DumpModuleLine, string, void>)&ModulesSetName,
            (nint)(delegate*<DumpModuleLine, uint, void>)&ModulesSetSize,
            (nint)(delegate*<DumpModuleLine, ulong, void>)&ModulesSetBase,
            (nint)(delegate*<List<DumpModuleLine>, DumpModuleLine, void>)&ModulesAdd,
        };
    }
    /// <summary>
    /// The Entries* wrappers are the same as the Modules* set, one for one, and also produce
    /// DumpModuleLine values.
    /// </summary>
    private static List<DumpModuleLine> EntriesNewList() => new List<DumpModuleLine>();
    private static uint EntriesU32(byte[] a, int b) => U32(a, b);
    private static ulong EntriesU64(byte[] a, int b) => U64(a, b);
    private static uint EntriesU32Second(byte[] a, int b) => U32(a, b);
    private static string EntriesReadName(byte[] a, uint b) => ReadName(a, b);
    private static int EntriesLength(string a) => a.Length;
    private static DumpModuleLine EntriesNewLine() => new DumpModuleLine();
    private static void EntriesSetName(DumpModuleLine a, string b) => a.Name = b;
    private static void EntriesSetSize(DumpModuleLine a, uint b) => a.Size = b;
    private static void EntriesSetBase(DumpModuleLine a, ulong b) => a.Base = b;
    private static void EntriesAdd(List<DumpModuleLine> a, DumpModuleLine b) => a.Add(b);

    /// <summary>
    /// This layout matches ModuleProxies slot for slot, so code written for one table's indexes
    /// fits the other.
    /// </summary>
    private static unsafe void InitEntryProxies()
    {
        EntryProxies = new nint[]
        {
            (nint)(delegate*<List<DumpModuleLine>>)&EntriesNewList,
            (nint)(delegate*<byte[], int, uint>)&EntriesU32,
            (nint)(delegate*<byte[], int, ulong>)&EntriesU64,
            (nint)(delegate*<byte[], int, uint>)&EntriesU32Second,
            (nint)(delegate*<byte[], uint, string>)&EntriesReadName,
            (nint)(delegate*<string, int>)&EntriesLength,
            (nint)(delegate*<DumpModuleLine>)&EntriesNewLine,
            (nint)(delegate*<DumpModuleLine, string, void>)&EntriesSetName,
            (nint)(delegate*<DumpModuleLine, uint, void>)&EntriesSetSize,
            (nint)(delegate*<DumpModuleLine, ulong, void>)&EntriesSetBase,
            (nint)(delegate*<List<DumpModuleLine>, DumpModuleLine, void>)&EntriesAdd,
        };
    }
    /// <summary>
    /// List&lt;T&gt;.Enumerator is a struct, so it is returned by value here and must be kept in a
    /// variable or field that later calls reach by ref.
    /// </summary>
    private static List<DumpModuleLine>.Enumerator ModuleAtGetEnumerator(List<DumpModuleLine> a) => a.GetEnumerator();
    /// <summary>
    /// The enumerator is taken by ref so that MoveNext advances the caller's own copy. Passed by
    /// value, only a temporary copy would move, and the loop would never progress.
    /// </summary>
    private static DumpModuleLine ModuleAtCurrent(ref List<DumpModuleLine>.Enumerator a) => a.Current;
    private static ulong ModuleAtBase(DumpModuleLine a) => a.Base;
    private static uint ModuleAtSize(DumpModuleLine a) => a.Size;
    private static string ModuleAtName(DumpModuleLine a) => a.Name;
    private static bool ModuleAtMoveNext(ref List<DumpModuleLine>.Enumerator a) => a.MoveNext();
    /// <summary>
    /// Dispose is also called by ref, so it acts on the same enumerator the loop advanced.
    /// </summary>
    private static void ModuleAtDispose(ref List<DumpModuleLine>.Enumerator a) => a.Dispose();
    /// <summary>
    /// SearchState is passed by value here, so these readers see a snapshot, and changes made
    /// through them do not reach the caller.
    /// </summary>
    private static CrashHit LocateHit(SearchState a) => a.hit;
    private static string LocateExePath(CrashHit a) => a.ExePath;
    private static bool LocateEndsWith(string a, string b, StringComparison c) => a.EndsWith(b, c);
    private static bool LocateFileExists(string a) => File.Exists(a);
    private static string LocateExeName(CrashHit a) => a.ExeName;
    private static string LocateFileNameWithoutExtension(string a) => Path.GetFileNameWithoutExtension(a);
    private static DateTime LocateMinDate() => DateTime.MinValue;
    /// <summary>
    /// Resolves a well-known per-user or system folder as a starting point for the search.
    /// </summary>
    private static string LocateFolderPath(Environment.SpecialFolder a) => Environment.GetFolderPath(a);
    private static int LocateLength(string a) => a.Length;
    /// <summary>
    /// If the second path is rooted, Path.Combine returns it unchanged and ignores the first.
    /// </summary>
    private static string LocateCombine(string a, string b) => Path.Combine(a, b);
    private static bool LocateDirectoryExists(string a) => Directory.Exists(a);
    private static string LocateConcat(string a, string b) => a + b;
    /// <summary>
    /// Directory.EnumerateFiles streams matches lazily and throws if the directory is missing,
    /// which is why an existence check sits beside it.
    /// </summary>
    private static IEnumerable<string> LocateEnumerateFiles(string a, string b) => Directory.EnumerateFiles(a, b);
    private static IEnumerator<string> LocateGetEnumerator(IEnumerable<string> a) => a.GetEnumerator();
    private static string LocateCurrent(IEnumerator<string> a) => a.Current;
    /// <summary>
    /// This wrapper passes the state by ref, so ConsiderCandidate's choice of best file and time
    /// stays in the caller's SearchState.
    /// </summary>
    private static void LocateConsider(string a, ref SearchState b) => ConsiderCandidate(a, ref b);
    /// <summary>
    /// It takes the non-generic interface, which IEnumerator&lt;string&gt; inherits, so a generic
    /// enumerator can be passed without a cast.
    /// </summary>
    private static bool LocateMoveNext(System.Collections.IEnumerator a) => a.MoveNext();
    /// <summary>
    /// IEnumerator&lt;T&gt; implements IDisposable, so the same wrapper closes a file enumeration
    /// as well as a FileStream.
    /// </summary>
    private static void LocateDispose(IDisposable a) => a.Dispose();
    /// <summary>
    /// Path.GetDirectoryName returns null for a root or null path, so its result needs the blank
    /// check that follows.
    /// </summary>
    private static string LocateDirectoryName(string a) => Path.GetDirectoryName(a);
    private static bool LocateIsBlank(string a) => string.IsNullOrWhiteSpace(a);
    private static string LocateBest(SearchState a) => a.best;
    /// <summary>
    /// The caller chooses the mode, access and sharing. A FileShare that admits writers lets the
    /// dump be read while another process still holds it open.
    /// </summary>
    private static FileStream PrefixOpen(string a, FileMode b, FileAccess c, FileShare d) => new FileStream(a, b, c, d);
    /// <summary>
    /// Stream.Read can return fewer bytes than requested, and returns 0 at end of stream. The count
    /// it returns, not the buffer size, marks how much data is valid.
    /// </summary>
    private static int PrefixRead(Stream a, byte[] b, int c, int d) => a.Read(b, c, d);
    private static Index PrefixIndex(int a) => a;
    /// <summary>
    /// Builds the range ..n from the count actually read, so the slice keeps only filled bytes.
    /// </summary>
    private static Range PrefixRangeTo(Index a) => ..a;
    /// <summary>
    /// Slicing an array with a Range creates a new array of that length, so a short read yields a
    /// shorter result instead of trailing zeros.
    /// </summary>
    private static byte[] PrefixSlice(byte[] a, Range b) => a[b];
    private static void PrefixDispose(IDisposable a) => a.Dispose();

    /// <summary>
    /// Index map: 0 open, 1 read, 2 index, 3 range, 4 slice, 5 dispose.
    /// </summary>
    private static unsafe void InitPrefixProxies()
    {
        PrefixProxies = new nint[]
        {
            (nint)(delegate*<string, FileMode, FileAccess, FileShare, FileStream>)&PrefixOpen,
            (nint)(delegate*<Stream, byte[], int, int, int>)&PrefixRead,
            (nint)(delegate*<int, Index>)&PrefixIndex,
            (nint)(delegate*<Index, Range>)&PrefixRangeTo,
            (nint)(delegate*<byte[], Range, byte[]>)&PrefixSlice,
            (nint)(delegate*<IDisposable, void>)&PrefixDispose,
        };
    }
    /// <summary>
    /// The Name* wrappers read a 32-bit length at an offset, decode the UTF-16 text after it and
    /// trim a terminator. They then cut the string back to its final path segment.
    /// </summary>
    private static uint NameU32(byte[] a, int b) => U32(a, b);
    
    /// <summary>
    /// Encoding.Unicode is UTF-16 little-endian, two bytes per basic character, so a byte length
    /// must be even to decode without a leftover byte.
    /// </summary>
    private static Encoding NameUnicode() => Encoding.Unicode;
    private static string NameGetString(Encoding a, byte[] b, int c, int d) => a.GetString(b, c, d);
    private static string NameTrimEnd(string a, char b) => a.TrimEnd(b);
    private static int NameLastIndexOf(string a, char b) => a.LastIndexOf(b);
    private static int NameLastIndexOfSecond(string a, char b) => a.LastIndexOf(b);
    
    /// <summary>
    /// Each LastIndexOf gives -1 when its character is absent. Taking the larger of two results
    /// picks whichever separator occurs later; for example, -1 and 7 give 7.
    /// </summary>
    private static int NameMax(int a, int b) => Math.Max(a, b);
    private static int NameLength(string a) => a.Length;
    private static int NameLengthSecond(string a) => a.Length;
    /// <summary>
    /// Substring throws when start plus length runs past the end, so both values have to be derived
    /// from the same string's length.
    /// </summary>
    private static string NameSubstring(string a, int b, int c) => a.Substring(b, c);

    private static unsafe void InitNameProxies()
    {
        NameProxies = new nint[]
        {
            (nint)(delegate*<byte[], int, uint>)&NameU32,
            (nint)(delegate*<Encoding>)&NameUnicode,
            (nint)(delegate*<Encoding, byte[], int, int, string>)&NameGetString,
            (nint)(delegate*<string, char, string>)&NameTrimEnd,
            (nint)(delegate*<string, char, int>)&NameLastIndexOf,
            (nint)(delegate*<string, char, int>)&NameLastIndexOfSecond,
            (nint)(delegate*<int, int, int>)&NameMax,
            (nint)(delegate*<string, int>)&NameLength,
            (nint)(delegate*<string, int>)&NameLengthSecond,
            (nint)(delegate*<string, int, int, string>)&NameSubstring,
        };
    }
    /// <summary>
    /// The Comment* wrappers decode a comment as ASCII or UTF-16, replace one character with
    /// another and trim the ends.
    /// </summary>
    private static Encoding CommentAscii() => Encoding.ASCII;
    /// <summary>
    /// ASCII decoding turns any byte above 0x7F into '?', so non-ASCII text in an ASCII comment
    /// becomes question marks instead of failing.
    /// </summary>
    private static string CommentGetString(Encoding a, byte[] b, int c, int d) => a.GetString(b, c, d);
    
    private static Encoding CommentUnicode() => Encoding.Unicode;
    private static string CommentReplace(string a, char b, char c) => a.Replace(b, c);
    private static string CommentTrim(string a) => a.Trim();

    private static unsafe void InitCommentProxies()
    {
        CommentProxies = new nint[]
        {
            (nint)(delegate*<Encoding>)&CommentAscii,
            (nint)(delegate*<Encoding, byte[], int, int, string>)&CommentGetString,
            (nint)(delegate*<Encoding>)&CommentUnicode,
            (nint)(delegate*<string, char, char, string>)&CommentReplace,
            (nint)(delegate*<string, string>)&CommentTrim,
        };
    }
    /// <summary>
    /// The Trim* wrappers strip whitespace and cut a string to a chosen length.
    /// </summary>
    private static int TrimLength(string a) => a.Length;
    private static string TrimWhitespace(string a) => a.Trim();
    private static string TrimSubstring(string a, int b, int c) => a.Substring(b, c);

    private static unsafe void InitTrimProxies()
    {
        TrimProxies = new nint[]
        {
            (nint)(delegate*<string, int>)&TrimLength,
            (nint)(delegate*<string, string>)&TrimWhitespace,
            (nint)(delegate*<string, int, int, string>)&TrimSubstring,
        };
    }
    /// <summary>
    /// Two 32-bit readers with identical bodies fill the two slots of WordProxies.
    /// </summary>
    private static uint WordU32(byte[] a, int b) => U32(a, b);
    private static uint WordU32Second(byte[] a, int b) => U32(a, b);

    private static unsafe void InitWordProxies()
    {
        WordProxies = new nint[]
        {
            (nint)(delegate*<byte[], int, uint>)&WordU32,
            (nint)(delegate*<byte[], int, uint>)&WordU32Second,
        };
    }

    /// <summary>
    /// Search state for locating a dump. hit is the crash being matched, best is the chosen path,
    /// and bestTime is that path's write time. best starts null, so the first qualifying file is
    /// always taken, whatever bestTime's default value is.
    /// </summary>
    private struct SearchState { public CrashHit hit; public string? best; public DateTime bestTime; }
}
