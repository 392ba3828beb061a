/*
 * Exposes the optional FiveM steps as async methods that forward to the class's own worker methods
 * and pass their string or bool results through unchanged. The constructor creates the helper
 * objects and sets the text fields to empty strings, so later calls on the instance never see null
 * for them. ParseLinesIntoDictionary turns pipe-separated lines into key/value pairs. Most of the
 * rest is one-line static helpers, each wrapping a single file, path, string, LINQ, await or
 * folder-choice call. Three init methods store the addresses of some of these helpers in static
 * nint arrays, one array per group, where each slot's position fixes the signature a caller must
 * cast it back to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI;
using System.ServiceProcess;
using System.Security.Principal;
using System.Management;
using Microsoft.Win32;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using lanneren.Core;
using lanneren.Services;
using lanneren.Engine.Windows;
namespace lanneren.Engine
{
    public partial class optimizeGames
    {
        /// <summary>
        /// Awaits InstallFivemModIfExists and returns its string as is, so an empty or null result
        /// from that method reaches the caller unchanged.
        /// </summary>
        public async Task<string> InstallFivemModGetPath()
        {
            string hotSwapBackup = await InstallFivemModIfExists();
            return hotSwapBackup;
        }
        /// <summary>
        /// Same pass-through as the mod version, but for the FiveM data install.
        /// </summary>
        public async Task<string> InstallFivemDataGetPath()
        {
            string hotSwapBackup = await InstallFivemDataIfExists();
            return hotSwapBackup;

        }

        /// <summary>
        /// Returns the bool from RemoveFivemModIfExists unchanged, so false is the only failure
        /// signal the caller gets here.
        /// </summary>
        public async Task<bool> RemoveFivemMod(string fileName)
        {
            bool success = await RemoveFivemModIfExists(fileName);
            return success;
        }

        /// <summary>
        /// Runs the FiveM folder check for its side effects and discards the bool; callers that
        /// need the answer use CheckFolderFivemBool instead.
        /// </summary>
        public async Task CheckFolderFivem()
        {
            await CheckFolderFivemBool();


        }
        /// <summary>
        /// Forwards to CheckFiveMAsync, so it reports only what that check finds.
        /// </summary>
        public async Task<bool> CheckFolderFivemBool()
        {
            bool folderexists = await CheckFiveMAsync();
            return folderexists;

        }


        /// <summary>
        /// Every field is given a value here, so instance methods can dereference these objects and
        /// strings right after construction without null checks.
        /// </summary>
        public optimizeGames()
        {
            this._gconfigUi = new OptimizeMessageGconfigUi();
            this.mainfolderofapp = AppPaths.Root;
            this.optimizepc = new OptimizePC();
            this.functions = new Functions();
            this.gameOpti = new GameOptimizer();
            this.jsondatagamenames = string.Empty;
            this.fivemFolder = string.Empty;
        }

        /// <summary>
        /// Adds or overwrites entries in the caller's dictionary rather than clearing it, so keys
        /// already present and not found in the list are kept; a repeated key keeps the value from
        /// its last line.
        /// </summary>
        internal static void ParseLinesIntoDictionary(string[] list, Dictionary<string, string> target)
        {
            // A null list is allowed and leaves the target untouched.
            if (list == null) return;
            foreach (var entry in list)
            {
                if (string.IsNullOrWhiteSpace(entry)) continue;
                // Only the first two pipe-separated parts are used, so " a | b | c" stores key "a"
                // with value "b" and drops "c".
                var parts = entry.Split(new[] { '|' });
                // A line without a pipe, or with a blank key such as " |x", is skipped; "a|"
                // passes with an empty value because Split keeps the empty second part.
                if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[0])) continue;
                target[parts[0].Trim()] = parts[1].Trim();
            }
        }

        /// <summary>
        /// The callback is optional: with no reportProgress set, this is a no-op, but ctx itself
        /// must not be null.
        /// </summary>
        private static void ReportProgress(int pct, string msg, OptimizeOperationContext ctx)
        {
            ctx.reportProgress?.Invoke(pct, msg);
        }

        /// <summary>
        /// Static form of the instance GConfigAsync: the instance comes first and every other
        /// argument is passed on in the same order.
        /// </summary>
        private static Task<string> GConfigAsync(optimizeGames _oG, string l, string a, string? s, string v, bool q, bool ql, OptimizeWindowProgress mw, string id, IReadOnlyList<string> h) => _oG.GConfigAsync(l, a, s, v, q, ql, mw, id, h);
        /// <summary>
        /// Passing false as ctx lets the continuation run without returning to the captured
        /// context, such as the UI thread.
        /// </summary>
        private static System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string> ConfigureAwait(Task<string> t, bool ctx) => t.ConfigureAwait(ctx);
        /// <summary>
        /// Taking the awaitable by ref means the awaiter is read from the caller's own struct, not
        /// from a copy of it.
        /// </summary>
        private static System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter GetAwaiter(ref System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string> a) => a.GetAwaiter();
        /// <summary>
        /// Returns the task's string once it has completed, or rethrows the exception the task
        /// ended with.
        /// </summary>
        private static string GetResult(ref System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter a) => a.GetResult();
        private static bool EqualsWithComparison(string s, string v, StringComparison c) => string.Equals(s, v, c);

        /// <summary>
        /// The helper must be static for its address to be taken with &amp;; the single slot is a
        /// pointer to a (string, string, StringComparison) to bool function. Each call replaces the
        /// array with a new one.
        /// </summary>
        private static unsafe void InitEqualsCallTable()
        {
            WriteEventErrorCodeEntryPointEntry = new nint[1];
            WriteEventErrorCodeEntryPointEntry[0] = (nint)(delegate*<string, string, StringComparison, bool>)(&EqualsWithComparison);
        }

        private static string GetBackupName(string s1, string s2) => BackupName(s1, s2);
        private static bool FileExists(string p) => File.Exists(p);
        private static bool IsJsonMerge(string p) => GConfigJsonMerge.IsMerge(p);
        private static string ReadAllText(string p) => File.ReadAllText(p);
        /// <summary>
        /// The out value from GConfigJsonMerge.Apply is written straight through the ref, so the
        /// caller's variable gets whatever int the merge reports.
        /// </summary>
        private static string ApplyJsonMerge(string b, string s, ref int c) => GConfigJsonMerge.Apply(b, s, out c);
        private static void SetAttributes(string p, FileAttributes a) => File.SetAttributes(p, a);
        private static bool BackupFile(optimizeGames a, string p, string s2, string s3, string s4, string s5) => a.DoBackupOfFile(p, s2, s3, s4, s5);
        private static void WriteAllText(string p, string d) => File.WriteAllText(p, d);
        private static bool IsIniMerge(string p) => GConfigIniMerge.IsMerge(p);
        private static byte[] ReadAllBytes(string p) => File.ReadAllBytes(p);
        /// <summary>
        /// The bool decides whether the encoding has a byte order mark: false gives UTF-8 with no
        /// preamble when used for writing.
        /// </summary>
        private static System.Text.UTF8Encoding NewUtf8Encoding(bool b) => new System.Text.UTF8Encoding(b);
        private static System.Text.Encoding GetUnicodeEncoding() => System.Text.Encoding.Unicode;
        /// <summary>
        /// The two ints are the start index and byte count, so a caller can decode only part of the
        /// array, for example index 3 and length minus 3 to leave out the first three bytes.
        /// </summary>
        private static string DecodeBytes(System.Text.Encoding e, byte[] b, int i1, int i2) => e.GetString(b, i1, i2);
        private static string ApplyIniMerge(string b, string m, ref int i) => GConfigIniMerge.Apply(b, m, out i);
        /// <summary>
        /// Writes with the given encoding, including its preamble if it has one, and replaces any
        /// file already at the path.
        /// </summary>
        private static void WriteAllTextEncoded(string p, string d, System.Text.Encoding e) => File.WriteAllText(p, d, e);
        /// <summary>
        /// Returns null for a root path such as "C:\", so results need a null check before use.
        /// </summary>
        private static string GetDirectoryName(string p) => Path.GetDirectoryName(p);
        private static bool IsNullOrEmpty(string p) => string.IsNullOrEmpty(p);
        /// <summary>
        /// Creates any missing parent folders too, and does nothing if the folder already exists.
        /// </summary>
        private static DirectoryInfo CreateDirectory(string p) => Directory.CreateDirectory(p);
        private static string CopyLinesOf(optimizeGames a, string p1, string p2) => a.CopyLines(p1, p2);
        private static string EmptyString() => string.Empty;
        /// <summary>
        /// string.Replace throws when s1 is empty, so the search text must not be empty.
        /// </summary>
        private static string ReplaceText(string p, string s1, string s2) => p.Replace(s1, s2);

        private static List<GConfigFolderChoice> NewFolderChoiceList() => new List<GConfigFolderChoice>();
        private static GameOptimizer GetGameOptimizer(optimizeGames _oG) => _oG.gameOpti;
        /// <summary>
        /// Returns the candidate config paths from GameOptimizer; each one later becomes a
        /// GConfigFolderChoice.
        /// </summary>
        private static List<string> GetSteamCfgTargets(GameOptimizer g, string p1, string p2, string s) => g.ListSteamCfgTargets(p1, p2, s);
        /// <summary>
        /// List&lt;string&gt;.Enumerator is a struct, so the helpers that move and read it take it
        /// by ref; passing a copy would advance the copy and leave the caller's loop stuck.
        /// </summary>
        private static List<string>.Enumerator GetTargetEnumerator(List<string> l) => l.GetEnumerator();
        private static string GetCurrentTarget(ref List<string>.Enumerator e) => e.Current;
        private static GConfigFolderChoice NewFolderChoice() => new GConfigFolderChoice();
        private static string GuessSteamUser(string p) => GuessSteamUserId(p);
        private static string ConcatLabel(string s1, string s2) => s1 + s2;
        private static void SetIdLabel(GConfigFolderChoice c, string r) => c.IdLabel = r;
        private static string GetTargetFolder(string p) => Path.GetDirectoryName(p);
        private static void SetFolderPath(GConfigFolderChoice c, string r) => c.FolderPath = r;
        private static void SetFilePath(GConfigFolderChoice c, string r) => c.FilePath = r;
        private static bool TargetFileExists(string p) => File.Exists(p);
        private static void SetFileExists(GConfigFolderChoice c, bool b) => c.FileExists = b;
        private static void SetIsSelected(GConfigFolderChoice c, bool b) => c.IsSelected = b;
        private static void AddChoice(List<GConfigFolderChoice> l, GConfigFolderChoice c) => l.Add(c);
        private static bool MoveNextTarget(ref List<string>.Enumerator e) => e.MoveNext();
        private static void DisposeTargetEnumerator(ref List<string>.Enumerator e) => e.Dispose();
        /// <summary>
        /// Ranking is left to RankFolderChoices; this only adapts the type to
        /// List&lt;GConfigFolderChoice&gt;.
        /// </summary>
        private static List<GConfigFolderChoice> RankChoices(IEnumerable<GConfigFolderChoice> c) => RankFolderChoices(c);

        private static bool StringEquals(string p1, string p2) => p1 == p2;
        private static string GetFilePath(GConfigFolderChoice c) => c.FilePath;
        private static string GuessUserIdForKey(string p) => GuessSteamUserId(p);
        private static string GetIdLabel(GConfigFolderChoice c) => c.IdLabel;
        private static bool IsNullOrWhiteSpace(string p) => string.IsNullOrWhiteSpace(p);
        private static string Trim(string s) => s.Trim();
        private static string GetFolderPath(GConfigFolderChoice c) => c.FolderPath;
        private static string GetFileName(string p) => Path.GetFileName(p);
        private static string EmptyLabel() => string.Empty;

        /// <summary>
        /// Nine slots, each pointer cast to its exact signature: slot 0 compares strings, 1, 3 and
        /// 6 read FilePath, IdLabel and FolderPath, 2, 5 and 7 map a string to a string, 4 tests
        /// for blank text, and 8 returns the empty label. Reordering the slots would break any
        /// caller that indexes them.
        /// </summary>
        private static unsafe void InitChoiceKeyCallTable()
        {
            GetAssemblyManifestIsolatedStorageFileEnumerator = new nint[9];
            GetAssemblyManifestIsolatedStorageFileEnumerator[0] = (nint)(delegate*<string, string, bool>)(&StringEquals);
            GetAssemblyManifestIsolatedStorageFileEnumerator[1] = (nint)(delegate*<GConfigFolderChoice, string>)(&GetFilePath);
            GetAssemblyManifestIsolatedStorageFileEnumerator[2] = (nint)(delegate*<string, string>)(&GuessUserIdForKey);
            GetAssemblyManifestIsolatedStorageFileEnumerator[3] = (nint)(delegate*<GConfigFolderChoice, string>)(&GetIdLabel);
            GetAssemblyManifestIsolatedStorageFileEnumerator[4] = (nint)(delegate*<string, bool>)(&IsNullOrWhiteSpace);
            GetAssemblyManifestIsolatedStorageFileEnumerator[5] = (nint)(delegate*<string, string>)(&Trim);
            GetAssemblyManifestIsolatedStorageFileEnumerator[6] = (nint)(delegate*<GConfigFolderChoice, string>)(&GetFolderPath);
            GetAssemblyManifestIsolatedStorageFileEnumerator[7] = (nint)(delegate*<string, string>)(&GetFileName);
            GetAssemblyManifestIsolatedStorageFileEnumerator[8] = (nint)(delegate*<string>)(&EmptyLabel);
        }

        private static IEnumerable<GConfigFolderChoice> FilterChoices(IEnumerable<GConfigFolderChoice> e, Func<GConfigFolderChoice, bool> p) => Enumerable.Where(e, p);
        /// <summary>
        /// Ordinal ignore-case, so "C:\Games" and "c:\games" count as the same key when grouping.
        /// </summary>
        private static StringComparer GroupComparer() => StringComparer.OrdinalIgnoreCase;
        private static IEnumerable<IGrouping<string, GConfigFolderChoice>> GroupChoicesByKey(IEnumerable<GConfigFolderChoice> e, Func<GConfigFolderChoice, string> k, IEqualityComparer<string> k1) => Enumerable.GroupBy(e, k, k1);
        private static StringComparer DictionaryComparer() => StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// ToDictionary throws on duplicate keys, but the groups are keyed with the same
        /// ignore-case comparer, so each key appears only once.
        /// </summary>
        private static Dictionary<string, GConfigFolderChoice> ToChoiceDictionary(IEnumerable<IGrouping<string, GConfigFolderChoice>> grp, Func<IGrouping<string, GConfigFolderChoice>, string> k, Func<IGrouping<string, GConfigFolderChoice>, GConfigFolderChoice> e, IEqualityComparer<string> k1) => Enumerable.ToDictionary(grp, k, e, k1);
        private static StringComparer SetComparer() => StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// The set uses the comparer it is given; with SetComparer, keys that differ only in case
        /// are treated as one.
        /// </summary>
        private static HashSet<string> NewStringSet(IEqualityComparer<string> c) => new HashSet<string>(c);
        private static IEnumerator<string> GetKeyEnumerator(IEnumerable<string> e) => e.GetEnumerator();
        private static string GetCurrentKey(IEnumerator<string> e) => e.Current;
        /// <summary>
        /// On a miss, v is set to null (the default for the class), so callers must check the bool
        /// before using v.
        /// </summary>
        private static bool TryGetChoice(Dictionary<string, GConfigFolderChoice> d, string k, ref GConfigFolderChoice v) => d.TryGetValue(k, out v);
        private static string ProfileKeyOf(GConfigFolderChoice c, string s) => GetFolderProfileKey(c, s);
        private static bool IsKeyBlank(string s) => string.IsNullOrWhiteSpace(s);
        private static bool StringDiffers(string p1, string p2) => p1 != p2;
        /// <summary>
        /// Returns false for a key already in the set, which is how the first occurrence of a
        /// profile key can be told apart from a repeat.
        /// </summary>
        private static bool AddToSet(HashSet<string> h, string s) => h.Add(s);
        /// <summary>
        /// Takes the non-generic interface so the same helper can advance the enumerator from
        /// GetKeyEnumerator.
        /// </summary>
        private static bool MoveNextKey(System.Collections.IEnumerator e) => e.MoveNext();
        private static void DisposeEnumerator(IDisposable d) => d.Dispose();

        private static bool IsPathEmpty(string p) => string.IsNullOrEmpty(p);
        /// <summary>
        /// Returns -1 when v is not found; passing that on to Substring would throw.
        /// </summary>
        private static int IndexOf(string s, string v, StringComparison c) => s.IndexOf(v, c);
        private static int Length(string s) => s.Length;
        /// <summary>
        /// Throws if start is greater than the length; a start equal to the length gives an empty
        /// string.
        /// </summary>
        private static string Substring(string s, int start) => s.Substring(start);
        private static string TrimStart(string s, char[] c) => s.TrimStart(c);
        private static string[] SplitChars(string s, char[] c, StringSplitOptions o) => s.Split(c, o);
        private static string GetParentPath(string p) => Path.GetDirectoryName(p);
        private static string GetLeafName(string p) => Path.GetFileName(p);

        /// <summary>
        /// Eight slots in a fixed order: empty test, IndexOf, Length, Substring, TrimStart, Split,
        /// parent folder and leaf name. Each must be cast back to the same signature it was stored
        /// with.
        /// </summary>
        private static unsafe void InitPathCallTable()
        {
            HashElementssetMethodName = new nint[8];
            HashElementssetMethodName[0] = (nint)(delegate*<string, bool>)(&IsPathEmpty);
            HashElementssetMethodName[1] = (nint)(delegate*<string, string, StringComparison, int>)(&IndexOf);
            HashElementssetMethodName[2] = (nint)(delegate*<string, int>)(&Length);
            HashElementssetMethodName[3] = (nint)(delegate*<string, int, string>)(&Substring);
            HashElementssetMethodName[4] = (nint)(delegate*<string, char[], string>)(&TrimStart);
            HashElementssetMethodName[5] = (nint)(delegate*<string, char[], StringSplitOptions, string[]>)(&SplitChars);
            HashElementssetMethodName[6] = (nint)(delegate*<string, string>)(&GetParentPath);
            HashElementssetMethodName[7] = (nint)(delegate*<string, string>)(&GetLeafName);
        }

        private static List<GConfigFolderChoice> NewChoiceList() => new List<GConfigFolderChoice>();
        private static string[] SplitLines(string s, string[] sep, StringSplitOptions o) => s.Split(sep, o);
        private static string EmptyText() => string.Empty;
        /// <summary>
        /// Returns a read-only reference to the platform's main directory separator, '\' on
        /// Windows.
        /// </summary>
        private static ref readonly char DirectorySeparator(object self, nint method, object[] args, sbyte[] flags, int[] tokens) => ref Path.DirectorySeparatorChar;
        /// <summary>
        /// Takes the char by in, so the ref readonly result of the separator helpers can be passed
        /// without a copy.
        /// </summary>
        private static string CharToString(in char ch) => ch.ToString();
        /// <summary>
        /// With no StringComparison given, this check uses the current culture.
        /// </summary>
        private static bool StartsWith(string s, string v) => s.StartsWith(v);
        /// <summary>
        /// Refers to the alternate separator, '/' on Windows, so paths written with either slash
        /// can be matched.
        /// </summary>
        private static ref readonly char AltDirectorySeparator(object self, nint method, object[] args, sbyte[] flags, int[] tokens) => ref Path.AltDirectorySeparatorChar;
        private static string SubstringFrom(string s, int start) => s.Substring(start);
        private static bool DirectoryExists(string p) => Directory.Exists(p);
        private static string FindAlternative(string p, bool b) => KnownFolderPaths.FindExistingAlternative(p, b);
        private static bool IsAlternativeEmpty(string p) => string.IsNullOrEmpty(p);
        private static bool PathEquals(string p1, string p2) => p1 == p2;
        private static string Concat3(string s1, string s2, string s3) => s1 + s2 + s3;
        private static string Concat2(string s1, string s2) => s1 + s2;
        private static bool WindowDiffers(Window w1, Window w2) => w1 != w2;
        private static void UpdateProgress(OptimizeWindowProgress m, int i, string s) => m.UpdateProgress(i, s);
        /// <summary>
        /// Returns full paths of the immediate subfolders only, and throws if p does not exist.
        /// </summary>
        private static string[] GetDirectories(string p) => Directory.GetDirectories(p);
        /// <summary>
        /// If a later part is rooted, Path.Combine drops the parts before it; for example,
        /// combining "C:\a" with "\b" gives "\b".
        /// </summary>
        private static string Combine3(string p1, string p2, string p3) => Path.Combine(p1, p2, p3);
        private static bool ConfigFileExists(string f) => File.Exists(f);
        private static GConfigFolderChoice CreateChoice() => new GConfigFolderChoice();
        private static string GetProfileFolderName(string p) => Path.GetFileName(p);
        /// <summary>
        /// The label comes from the profile folder's leaf name read by GetProfileFolderName.
        /// </summary>
        private static void AssignIdLabel(GConfigFolderChoice c, string s) => c.IdLabel = s;
        private static string GetConfigFolder(string p) => Path.GetDirectoryName(p);
        private static void AssignFolderPath(GConfigFolderChoice c, string s) => c.FolderPath = s;
        private static void AssignFilePath(GConfigFolderChoice c, string s) => c.FilePath = s;
        private static void AssignFileExists(GConfigFolderChoice c, bool b) => c.FileExists = b;
        private static void AssignIsSelected(GConfigFolderChoice c, bool b) => c.IsSelected = b;
        private static void AddToChoices(List<GConfigFolderChoice> l, GConfigFolderChoice c) => l.Add(c);
        private static List<GConfigFolderChoice> RankGuessedChoices(IEnumerable<GConfigFolderChoice> c) => RankFolderChoices(c);
        /// <summary>
        /// Gives an empty sequence, not null, so ranking and ToList run unchanged when nothing was
        /// found.
        /// </summary>
        private static IEnumerable<GConfigFolderChoice> NoChoices() => Enumerable.Empty<GConfigFolderChoice>();
        private static List<GConfigFolderChoice> ToChoiceList(IEnumerable<GConfigFolderChoice> c) => Enumerable.ToList(c);
        private static List<GConfigFolderChoice>.Enumerator GetChoiceEnumerator(List<GConfigFolderChoice> l) => l.GetEnumerator();
        private static GConfigFolderChoice GetCurrentChoice(ref List<GConfigFolderChoice>.Enumerator e) => e.Current;
        /// <summary>
        /// A choice is selected by its FileExists value through SelectChoice, so only folders that
        /// already have the config file start out selected.
        /// </summary>
        private static bool ChoiceFileExists(GConfigFolderChoice c) => c.FileExists;
        private static void SelectChoice(GConfigFolderChoice c, bool b) => c.IsSelected = b;
        private static bool MoveNextChoice(ref List<GConfigFolderChoice>.Enumerator e) => e.MoveNext();
        private static void DisposeChoiceEnumerator(ref List<GConfigFolderChoice>.Enumerator e) => e.Dispose();
        /// <summary>
        /// OrderByDescending on a bool puts true before false; with ThenByKey, choices whose key is
        /// true come first, and within each group they are sorted by the string key ignoring case,
        /// for example "Alpha" before "beta".
        /// </summary>
        private static IOrderedEnumerable<GConfigFolderChoice> OrderChoicesDescending(IEnumerable<GConfigFolderChoice> e, Func<GConfigFolderChoice, bool> k) => Enumerable.OrderByDescending(e, k);
        private static StringComparer SortComparer() => StringComparer.OrdinalIgnoreCase;
        private static IOrderedEnumerable<GConfigFolderChoice> ThenByKey(IOrderedEnumerable<GConfigFolderChoice> e, Func<GConfigFolderChoice, string> k, IComparer<string> c) => Enumerable.ThenBy(e, k, c);
        /// <summary>
        /// Materializes the ordered query once, so the key functions are not run again each time
        /// the list is read.
        /// </summary>
        private static List<GConfigFolderChoice> ToSortedList(IEnumerable<GConfigFolderChoice> c) => Enumerable.ToList(c);
        private static List<string> NewStringList() => new List<string>();
        private static string[] SplitText(string s, string[] sep, StringSplitOptions o) => s.Split(sep, o);
        private static string EmptyValue() => string.Empty;
        /// <summary>
        /// Same reference as DirectorySeparator, for callers that pass no flags array.
        /// </summary>
        private static ref readonly char DirectorySeparatorRef(object self, nint method, object[] args, int[] tokens) => ref Path.DirectorySeparatorChar;
        private static string CharToText(in char ch) => ch.ToString();
        private static bool BeginsWith(string s, string v) => s.StartsWith(v);
        private static ref readonly char AltDirectorySeparatorRef(object self, nint method, object[] args, int[] tokens) => ref Path.AltDirectorySeparatorChar;
        private static string SubstringAfter(string s, int start) => s.Substring(start);
        private static bool FolderExists(string p) => Directory.Exists(p);
        private static string FindExistingAlternative(string p, bool b) => KnownFolderPaths.FindExistingAlternative(p, b);
        private static bool IsTextEmpty(string p) => string.IsNullOrEmpty(p);
        private static bool TextEquals(string p1, string p2) => p1 == p2;
        private static string Join3(string s1, string s2, string s3) => s1 + s2 + s3;
        private static string Join2(string s1, string s2) => s1 + s2;
        private static bool IsOtherWindow(Window w1, Window w2) => w1 != w2;
        private static void ReportWindowProgress(OptimizeWindowProgress m, int i, string s) => m.UpdateProgress(i, s);
        private static string[] ListSubfolders(string p) => Directory.GetDirectories(p);
        private static string CombinePath3(string p1, string p2, string p3) => Path.Combine(p1, p2, p3);
        private static bool PathFileExists(string f) => File.Exists(f);
        private static void AddString(List<string> l, string s) => l.Add(s);
        /// <summary>
        /// Reads the app root folder stored by the constructor from AppPaths.Root.
        /// </summary>
        private static string GetMainFolder(optimizeGames _oG) => _oG.mainfolderofapp;
        private static bool SameText(string p1, string p2) => p1 == p2;
        private static string NoText() => string.Empty;
        /// <summary>
        /// Same root rule as the three-part Combine: a rooted later part drops everything before
        /// it.
        /// </summary>
        private static string CombinePath4(string p, string s, string d, string v) => Path.Combine(p, s, d, v);
    }
    
}
