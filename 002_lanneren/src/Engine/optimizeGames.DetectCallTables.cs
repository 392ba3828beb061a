/*
 * Stores the addresses of small static wrapper methods in static arrays of native-sized integers.
 * Each wrapper forwards to exactly one call: directory and file lookups, backup catalog queries,
 * command execution through OptimizePC, string searching and trimming, the shared game-alias
 * dictionary, JSON alias loading and installed-application scanning. Each Init method allocates a
 * new fixed-length array, which replaces any earlier one, and writes each pointer at a fixed index
 * after casting it to a specific unmanaged signature. Code that reads an entry back must use that
 * same index and cast it to that same signature. Each array field stays unset until its Init
 * method has run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using lanneren;
using lanneren.Services.GConfig;
using lanneren.Core;
using lanneren.Models;

namespace lanneren.Engine
{
    /// <summary>
    ///    [sum:: Manages Per-Game Optimization via Backup/Restore]
    ///    Depends on: [Services/GConfig/GConfigBackupCatalog.cs]
    ///    Depends on: [Core/InstalledAppScanner.cs]
    /// </summary>
    public partial class optimizeGames
    {
        /// <summary>
        /// Fills a four-slot table whose slots take, in order: an optimizeGames instance returning
        /// a string; two strings returning a bool; no arguments returning a string; four strings
        /// returning a string.
        /// </summary>
        private static unsafe void InitGameQueryTable()
        {
            // The length is exactly the number of slots written below, so reading index 4 or
            // higher throws IndexOutOfRangeException.
            DeclareLocalOaepSHA = new nint[4];
            // The explicit delegate* cast fixes the signature the stored address stands for;
            // invoking the entry through any other signature is undefined behaviour, so slot order
            // and casts must change together with every reader.
            DeclareLocalOaepSHA[0] = (nint)(delegate*<optimizeGames, string>)(&SorterGenericArrayReadLineAsync);
            DeclareLocalOaepSHA[1] = (nint)(delegate*<string, string, bool>)(&ActivityOptionsGetCustomProperty);
            DeclareLocalOaepSHA[2] = (nint)(delegate*<string>)(&getDaylightTransitionEndCMSSECTIONIDEVENTTAGSECTION);
            DeclareLocalOaepSHA[3] = (nint)(delegate*<string, string, string, string, string>)(&ObjectNullMultipleaddProcessExit);
        }

        /// <summary>
        /// True for null, "" and all-whitespace input such as "   ", so callers can reject a
        /// missing application name with one check.
        /// </summary>
        private static bool IsBlankAppName(string appName) => string.IsNullOrWhiteSpace(appName);

        /// <summary>
        /// Reads the owner's field directly; a null owner throws NullReferenceException.
        /// </summary>
        private static string GetMainFolder(optimizeGames owner) => owner.mainfolderofapp;

        /// <summary>
        /// Passes all five strings to the catalog unchanged, in the same order, so the parameter
        /// order here must match ResolveBackupPathFromCatalog.
        /// </summary>
        private static string ResolveCatalogBackupPath(string appName, string hardware, string serial, string partnumber, string suffix)
            => GConfigBackupCatalog.ResolveBackupPathFromCatalog(appName, hardware, serial, partnumber, suffix);

        private static string CallFindLatestBackupFile(optimizeGames owner, string appName, string hardware, string suffix)
            => owner.FindLatestBackupFile(appName, hardware, suffix);

        /// <summary>
        /// Backup-path table: slot 0 checks the name for blankness, slot 1 gives the owner's main
        /// folder, slot 2 asks the catalog, and slot 3 falls back to the owner's own latest-backup
        /// search.
        /// </summary>
        private static unsafe void InitBackupPathTable()
        {
            ocePublisherIdentityPermissionAttribute = new nint[4];
            ocePublisherIdentityPermissionAttribute[0] = (nint)(delegate*<string, bool>)(&IsBlankAppName);
            ocePublisherIdentityPermissionAttribute[1] = (nint)(delegate*<optimizeGames, string>)(&GetMainFolder);
            ocePublisherIdentityPermissionAttribute[2] = (nint)(delegate*<string, string, string, string, string, string>)(&ResolveCatalogBackupPath);
            ocePublisherIdentityPermissionAttribute[3] = (nint)(delegate*<optimizeGames, string, string, string, string>)(&CallFindLatestBackupFile);
        }

        private static string CallGetBackupFolder(optimizeGames owner, string appName, string pcManufacturer) => owner.GetBackupFolder(appName, pcManufacturer);

        /// <summary>
        /// Directory.Exists returns false instead of throwing for null, empty or invalid paths and
        /// for paths the process cannot read.
        /// </summary>
        private static bool BackupDirectoryExists(string path) => Directory.Exists(path);

        /// <summary>
        /// Plain concatenation with no separator; a null basePath counts as empty, so
        /// AppendSuffix(null, "_x") yields "_x".
        /// </summary>
        private static string AppendSuffix(string basePath, string suffix) => basePath + suffix;

        /// <summary>
        /// DateTime.MinValue is not later than any other DateTime, so any parsed timestamp passes
        /// IsNewerOrEqual against it.
        /// </summary>
        private static DateTime GetMinDateTime() => DateTime.MinValue;

        /// <summary>
        /// Unlike Path.Combine, no directory separator is added: "C:\\B\\game" + "_bak" gives
        /// "C:\\B\\game_bak".
        /// </summary>
        private static string CombineBackupPrefix(string path1, string path2) => path1 + path2;

        /// <summary>
        /// Throws DirectoryNotFoundException for a missing folder, so check with
        /// BackupDirectoryExists first; SearchOption.AllDirectories also searches subfolders.
        /// </summary>
        private static string[] GetBackupFiles(string directoryPath, string searchPattern, SearchOption searchOption)
            => Directory.GetFiles(directoryPath, searchPattern, searchOption);

        /// <summary>
        /// The ref parameter is handed on as out, so the catalog parser always overwrites the
        /// caller's value, even when it returns false.
        /// </summary>
        private static bool TryParseCatalogTimestamp(string filePath, ref DateTime timestamp)
            => GConfigBackupCatalog.TryParseBackupTimestamp(filePath, out timestamp);

        /// <summary>
        /// Equal timestamps count as newer, so of two backups with the same time the one compared
        /// later wins.
        /// </summary>
        private static bool IsNewerOrEqual(DateTime a, DateTime b) => a >= b;

        /// <summary>
        /// Calls this class's own TryParseBackupTimestamp, not the catalog's version in
        /// TryParseCatalogTimestamp; the two may accept different file names.
        /// </summary>
        private static bool CallTryParseBackupTimestamp(string filePath, ref DateTime timestamp) => TryParseBackupTimestamp(filePath, out timestamp);

        private static CultureInfo GetInvariantCulture() => CultureInfo.InvariantCulture;

        /// <summary>
        /// Taking the DateTime by ref avoids copying it; with the invariant culture from
        /// GetInvariantCulture the formatted digits and separators do not depend on the user's
        /// regional settings.
        /// </summary>
        private static string FormatTimestamp(ref DateTime timestamp, string format, IFormatProvider provider) => timestamp.ToString(format, provider);

        private static string GetEmptyBackupString() => string.Empty;

        private static OptimizePC GetOptimizePc(optimizeGames owner) => owner.optimizepc;

        /// <summary>
        /// Returns whatever output ExecuteCommand produces; the bool is passed through unchanged.
        /// </summary>
        private static string RunCommand(OptimizePC pc, string command, bool flag) => pc.ExecuteCommand(command, flag);

        /// <summary>
        /// WinUI 3 runs on modern .NET, where Encoding.Default is UTF-8.
        /// </summary>
        private static Encoding GetDefaultEncoding() => Encoding.Default;

        /// <summary>
        /// Encoding.GetBytes throws ArgumentNullException when text is null.
        /// </summary>
        private static byte[] EncodeWith(Encoding encoding, string text) => encoding.GetBytes(text);

        private static Encoding GetUtf8Encoding() => Encoding.UTF8;

        /// <summary>
        /// Pairing EncodeWith(GetDefaultEncoding()) with DecodeWith(GetUtf8Encoding()) gives back
        /// the same text when both are UTF-8.
        /// </summary>
        private static string DecodeWith(Encoding encoding, byte[] bytes) => encoding.GetString(bytes);

        private static string GetEmptyOutput() => string.Empty;

        /// <summary>
        /// Command-output table: fetch the owner's OptimizePC, run a command, then re-encode the
        /// output between two encodings, with slot 6 as the empty result.
        /// </summary>
        private static unsafe void InitCommandOutputTable()
        {
            EncryptedsetCurrencySymbol = new nint[7];
            EncryptedsetCurrencySymbol[0] = (nint)(delegate*<optimizeGames, OptimizePC>)(&GetOptimizePc);
            EncryptedsetCurrencySymbol[1] = (nint)(delegate*<OptimizePC, string, bool, string>)(&RunCommand);
            EncryptedsetCurrencySymbol[2] = (nint)(delegate*<Encoding>)(&GetDefaultEncoding);
            EncryptedsetCurrencySymbol[3] = (nint)(delegate*<Encoding, string, byte[]>)(&EncodeWith);
            EncryptedsetCurrencySymbol[4] = (nint)(delegate*<Encoding>)(&GetUtf8Encoding);
            EncryptedsetCurrencySymbol[5] = (nint)(delegate*<Encoding, byte[], string>)(&DecodeWith);
            EncryptedsetCurrencySymbol[6] = (nint)(delegate*<string>)(&GetEmptyOutput);
        }

        /// <summary>
        /// Builds a new OptimizePC on each call, separate from the owner's optimizepc field used by
        /// GetOptimizePc.
        /// </summary>
        private static OptimizePC CreateOptimizePc() => new OptimizePC();

        private static string RunNewCommand(OptimizePC pc, string command, bool flag) => pc.ExecuteCommand(command, flag);

        /// <summary>
        /// Two-slot table: slot 0 creates a fresh OptimizePC and slot 1 runs a command on it.
        /// </summary>
        private static unsafe void InitNewCommandTable()
        {
            CountedUtfStringTraceSynchronousWorkEnd = new nint[2];
            CountedUtfStringTraceSynchronousWorkEnd[0] = (nint)(delegate*<OptimizePC>)(&CreateOptimizePc);
            CountedUtfStringTraceSynchronousWorkEnd[1] = (nint)(delegate*<OptimizePC, string, bool, string>)(&RunNewCommand);
        }

        private static StringBuilder CreateStringBuilder() => new StringBuilder();

        private static bool FolderExists(string path) => Directory.Exists(path);

        /// <summary>
        /// With no SearchOption only the top folder is searched, unlike GetBackupFiles.
        /// </summary>
        private static string[] GetFilesMatching(string directoryPath, string searchPattern) => Directory.GetFiles(directoryPath, searchPattern);

        /// <summary>
        /// Detects a byte-order mark and otherwise reads the file as UTF-8; a missing file throws
        /// FileNotFoundException.
        /// </summary>
        private static string ReadFileText(string path) => File.ReadAllText(path);

        private static string CallExtractJsonValue(optimizeGames owner, string json, string key) => owner.ExtractJsonValue(json, key);

        private static bool IsNullOrEmptyValue(string value) => string.IsNullOrEmpty(value);

        /// <summary>
        /// The handler is a mutable struct, so it must be passed by ref; a copy would receive the
        /// appended text and the caller's handler would not.
        /// </summary>
        private static void AppendLiteralPart(ref StringBuilder.AppendInterpolatedStringHandler handler, string text) => handler.AppendLiteral(text);

        private static void AppendFormattedPart(ref StringBuilder.AppendInterpolatedStringHandler handler, string value) => handler.AppendFormatted(value);

        /// <summary>
        /// Writes the handler's accumulated text followed by a newline, and returns the same
        /// builder so further appends can chain.
        /// </summary>
        private static StringBuilder AppendHandlerLine(StringBuilder builder, ref StringBuilder.AppendInterpolatedStringHandler handler) => builder.AppendLine(ref handler);

        /// <summary>
        /// Throws NullReferenceException when value is null.
        /// </summary>
        private static string ObjectToString(object value) => value.ToString();

        private static string ConcatThree(string a, string b, string c) => a + b + c;

        /// <summary>
        /// string.IndexOf(string) compares with the current culture and returns -1 when the value
        /// is absent and 0 for an empty value.
        /// </summary>
        private static int IndexOfText(string text, string value) => text.IndexOf(value);

        private static int TextLength(string text) => text.Length;

        /// <summary>
        /// Throws ArgumentOutOfRangeException when startIndex is greater than the text length.
        /// </summary>
        private static int IndexOfTextFrom(string text, string value, int startIndex) => text.IndexOf(value, startIndex);

        /// <summary>
        /// For "abcXYdef": IndexOfText("XY") is 3, plus TextLength("XY") gives 5,
        /// IndexOfTextFrom("e", 5) is 6, and SubstringOf(5, 6 - 5) gives "d".
        /// </summary>
        private static string SubstringOf(string text, int startIndex, int length) => text.Substring(startIndex, length);

        /// <summary>
        /// Text-search table whose slots chain as concat, locate a start marker, add its length,
        /// locate the end marker from there, and cut the text between them.
        /// </summary>
        private static unsafe void InitTextSearchTable()
        {
            WindowsAccountTypeFirstDay = new nint[5];
            WindowsAccountTypeFirstDay[0] = (nint)(delegate*<string, string, string, string>)(&ConcatThree);
            WindowsAccountTypeFirstDay[1] = (nint)(delegate*<string, string, int>)(&IndexOfText);
            WindowsAccountTypeFirstDay[2] = (nint)(delegate*<string, int>)(&TextLength);
            WindowsAccountTypeFirstDay[3] = (nint)(delegate*<string, string, int, int>)(&IndexOfTextFrom);
            WindowsAccountTypeFirstDay[4] = (nint)(delegate*<string, int, int, string>)(&SubstringOf);
        }

        private static OptimizePC CreateOptimizePcForQuery() => new OptimizePC();

        private static string ConcatQuery(string a, string b, string c) => a + b + c;

        private static string RunQuery(OptimizePC pc, string command, bool flag) => pc.ExecuteCommand(command, flag);

        /// <summary>
        /// string.Contains(string) is ordinal and case-sensitive and throws when output is null.
        /// </summary>
        private static bool OutputContains(string output, string value) => output.Contains(value);

        /// <summary>
        /// Query table: create an OptimizePC, build a command from three parts, run it, and test
        /// the output for a marker.
        /// </summary>
        private static unsafe void InitQueryTable()
        {
            FRequestEditglobalQueueTail = new nint[4];
            FRequestEditglobalQueueTail[0] = (nint)(delegate*<OptimizePC>)(&CreateOptimizePcForQuery);
            FRequestEditglobalQueueTail[1] = (nint)(delegate*<string, string, string, string>)(&ConcatQuery);
            FRequestEditglobalQueueTail[2] = (nint)(delegate*<OptimizePC, string, bool, string>)(&RunQuery);
            FRequestEditglobalQueueTail[3] = (nint)(delegate*<string, string, bool>)(&OutputContains);
        }

        /// <summary>
        /// Returns the shared static dictionary itself, so anything done to it through this table
        /// is seen by every other reader of _gameNameAliasesCache.
        /// </summary>
        private static Dictionary<string, List<string>> GetAliasCache() => _gameNameAliasesCache;

        /// <summary>
        /// Empties the shared cache for every reader; entries reappear only after the cache is
        /// filled again.
        /// </summary>
        private static void ClearAliasCache(Dictionary<string, List<string>> cache) => cache.Clear();

        private static unsafe void InitAliasCacheTable()
        {
            RemoveTargetFrameworkId = new nint[2];
            RemoveTargetFrameworkId[0] = (nint)(delegate*<Dictionary<string, List<string>>>)(&GetAliasCache);
            RemoveTargetFrameworkId[1] = (nint)(delegate*<Dictionary<string, List<string>>, void>)(&ClearAliasCache);
        }

        private static bool IsBlankGameName(string name) => string.IsNullOrWhiteSpace(name);

        /// <summary>
        /// A null result means the probe gave no answer; HasProbeResult must be checked before
        /// GetProbeResult.
        /// </summary>
        private static bool? TryCodHqInstalled(string name) => CodHqInstallProbe.TryIsInstalled(name);

        private static bool HasProbeResult(ref bool? result) => result.HasValue;

        /// <summary>
        /// Reading Value of an empty nullable throws InvalidOperationException.
        /// </summary>
        private static bool GetProbeResult(ref bool? result) => result.Value;

        private static bool? TryCs2Installed(string name) => Cs2CsgoInstallProbe.TryIsInstalled(name);

        private static bool IsAppInstalled(string name) => InstalledAppScanner.IsInstalled(name);

        private static void EnsureAliasesLoaded(optimizeGames owner) => owner.LoadAliasesIfNeeded();

        private static Dictionary<string, List<string>> GetAliasCacheForLookup() => _gameNameAliasesCache;

        /// <summary>
        /// On a miss, TryGetValue sets aliases to null, overwriting whatever the caller held.
        /// </summary>
        private static bool TryGetAliases(Dictionary<string, List<string>> cache, string key, ref List<string> aliases) => cache.TryGetValue(key, out aliases);

        /// <summary>
        /// List&lt;T&gt;.Enumerator is a struct, so the following helpers take it by ref; a copy
        /// would not advance the caller's position.
        /// </summary>
        private static List<string>.Enumerator GetAliasEnumerator(List<string> aliases) => aliases.GetEnumerator();

        private static string GetCurrentAlias(ref List<string>.Enumerator enumerator) => enumerator.Current;

        private static string ConcatAlias(string a, string b) => a + b;

        /// <summary>
        /// Returns false after the last element; changing the list while enumerating makes MoveNext
        /// throw InvalidOperationException.
        /// </summary>
        private static bool MoveNextAlias(ref List<string>.Enumerator enumerator) => enumerator.MoveNext();

        private static void DisposeAliasEnumerator(ref List<string>.Enumerator enumerator) => enumerator.Dispose();

        private static List<string> CreateNameList() => new List<string>();

        /// <summary>
        /// Application.Current is typed as the base Application, so it must be cast to App before
        /// GetInstalledProgramsList can take it.
        /// </summary>
        private static Microsoft.UI.Xaml.Application GetCurrentApplication() => Microsoft.UI.Xaml.Application.Current;

        private static List<string> GetInstalledProgramsList(App app) => app.InstalledProgramsDataList;

        private static int CountNames(List<string> names) => names.Count;

        /// <summary>
        /// The scanner's list is read-only; ToNameList copies it into a new List&lt;string&gt;.
        /// </summary>
        private static IReadOnlyList<string> GetCachedDisplayNames() => InstalledAppScanner.GetCachedDisplayNames();

        private static List<string> ToNameList(IEnumerable<string> names) => names.ToList();

        private static List<InstalledAppInfo> GetInstalledApplications() => InstalledAppScanner.GetInstalledApplications();

        /// <summary>
        /// Select and Where are deferred, so the selector and predicate run only when the result is
        /// enumerated, for example by ToFilteredList.
        /// </summary>
        private static IEnumerable<string> SelectNames(IEnumerable<InstalledAppInfo> apps, Func<InstalledAppInfo, string> selector) => apps.Select(selector);

        private static IEnumerable<string> WhereNames(IEnumerable<string> names, Func<string, bool> predicate) => names.Where(predicate);

        private static List<string> ToFilteredList(IEnumerable<string> names) => names.ToList();

        /// <summary>
        /// Lowers without culture rules, so "CS2" becomes "cs2" on every system locale.
        /// </summary>
        private static string ToLowerName(string name) => name.ToLowerInvariant();

        /// <summary>
        /// Ordinal and case-sensitive, so "Steam" does not contain "steam"; lowering both sides
        /// with ToLowerName first makes the test case-insensitive.
        /// </summary>
        private static bool NameContains(string name, string value) => name.Contains(value);

        private static bool AnyName(IEnumerable<string> names, Func<string, bool> predicate) => names.Any(predicate);

        private static string GetCurrentCandidate(ref List<string>.Enumerator enumerator) => enumerator.Current;

        private static bool CallIsSharedLauncherExe(string path) => IsSharedLauncherExe(path);

        /// <summary>
        /// For "C:\\Games\\game.exe" this yields "game.exe", and GetFileNameWithoutExtensionOf
        /// yields "game".
        /// </summary>
        private static string GetFileNameOf(string path) => Path.GetFileName(path);

        private static string GetFileNameWithoutExtensionOf(string path) => Path.GetFileNameWithoutExtension(path);

        private static int NameLength(string name) => name.Length;

        /// <summary>
        /// Same by-ref struct-enumerator pattern as the alias helpers, here over installed
        /// applications.
        /// </summary>
        private static List<InstalledAppInfo>.Enumerator GetAppEnumerator(List<InstalledAppInfo> apps) => apps.GetEnumerator();

        private static InstalledAppInfo GetCurrentApp(ref List<InstalledAppInfo>.Enumerator enumerator) => enumerator.Current;

        private static string GetInstallLocation(InstalledAppInfo app) => app.InstallLocation;

        /// <summary>
        /// Passes the three strings in the order given to LocationLooksLikeGameExe.
        /// </summary>
        private static bool CallLocationLooksLikeGameExe(string a, string b, string c) => LocationLooksLikeGameExe(a, b, c);

        private static bool MoveNextApp(ref List<InstalledAppInfo>.Enumerator enumerator) => enumerator.MoveNext();

        private static void DisposeAppEnumerator(ref List<InstalledAppInfo>.Enumerator enumerator) => enumerator.Dispose();

        /// <summary>
        /// The search helpers repeat the detection helpers one for one, so the two groups can be
        /// changed without affecting each other.
        /// </summary>
        private static bool IsBlankSearchName(string name) => string.IsNullOrWhiteSpace(name);

        private static void EnsureAliasesLoadedForSearch(optimizeGames owner) => owner.LoadAliasesIfNeeded();

        private static List<string> CreateResultList() => new List<string>();

        private static Microsoft.UI.Xaml.Application GetCurrentApplicationForSearch() => Microsoft.UI.Xaml.Application.Current;

        private static List<string> GetInstalledProgramsForSearch(App app) => app.InstalledProgramsDataList;

        private static int CountInstalledPrograms(List<string> programs) => programs.Count;

        private static string ToLowerSearchName(string name) => name.ToLowerInvariant();

        private static bool ProgramContains(string program, string value) => program.Contains(value);

        private static bool AnyProgram(IEnumerable<string> programs, Func<string, bool> predicate) => programs.Any(predicate);

        private static Dictionary<string, List<string>> GetAliasCacheForSearch() => _gameNameAliasesCache;

        private static bool TryGetSearchAliases(Dictionary<string, List<string>> cache, string key, ref List<string> aliases) => cache.TryGetValue(key, out aliases);

        private static List<string>.Enumerator GetSearchAliasEnumerator(List<string> aliases) => aliases.GetEnumerator();

        private static string GetCurrentSearchAlias(ref List<string>.Enumerator enumerator) => enumerator.Current;

        private static string ConcatSearchAlias(string a, string b) => a + b;

        private static bool MoveNextSearchAlias(ref List<string>.Enumerator enumerator) => enumerator.MoveNext();

        private static void DisposeSearchAliasEnumerator(ref List<string>.Enumerator enumerator) => enumerator.Dispose();

        /// <summary>
        /// Reads the shared flag that marks whether the alias cache has been filled.
        /// </summary>
        private static bool AreAliasesLoaded() => _aliasesLoaded;

        private static Microsoft.UI.Xaml.Application GetCurrentApplicationForAliases() => Microsoft.UI.Xaml.Application.Current;

        /// <summary>
        /// Returns the raw JSON text held by the running App; IsBlankAddonList then rejects null,
        /// empty or whitespace text before parsing.
        /// </summary>
        private static string GetAddonGameNames(App app) => app.addon_gamenames_list;

        private static bool IsBlankAddonList(string json) => string.IsNullOrWhiteSpace(json);

        private static JsonSerializerOptions CreateJsonOptions() => new JsonSerializerOptions();

        /// <summary>
        /// With case-insensitive property names, "name" and "NAME" in the JSON both bind to
        /// GameAliasEntry.Name.
        /// </summary>
        private static void SetCaseInsensitive(JsonSerializerOptions options, bool value) => options.PropertyNameCaseInsensitive = value;

        /// <summary>
        /// Returns null for the JSON literal null and throws JsonException for malformed text.
        /// </summary>
        private static List<GameAliasEntry> DeserializeAliasEntries(string json, JsonSerializerOptions options) => JsonSerializer.Deserialize<List<GameAliasEntry>>(json, options);

        private static List<GameAliasEntry>.Enumerator GetEntryEnumerator(List<GameAliasEntry> entries) => entries.GetEnumerator();

        private static GameAliasEntry GetCurrentEntry(ref List<GameAliasEntry>.Enumerator enumerator) => enumerator.Current;

        /// <summary>
        /// GetEntryName and GetEntryKey both read Name, and GetEntryAddonName and GetEntryAlias
        /// both read AddonName.
        /// </summary>
        private static string GetEntryName(GameAliasEntry entry) => entry.Name;

        private static string GetEntryAddonName(GameAliasEntry entry) => entry.AddonName;

        private static Dictionary<string, List<string>> GetAliasCacheForLoad() => _gameNameAliasesCache;

        private static string GetEntryKey(GameAliasEntry entry) => entry.Name;

        /// <summary>
        /// Combined as contains-check, create, store, fetch and add, entries {A, x} and {A, y}
        /// produce key "A" with the list [x, y].
        /// </summary>
        private static bool AliasCacheContains(Dictionary<string, List<string>> cache, string key) => cache.ContainsKey(key);

        private static List<string> CreateAliasList() => new List<string>();

        /// <summary>
        /// The indexer setter replaces any list already stored under the key.
        /// </summary>
        private static void SetAliasList(Dictionary<string, List<string>> cache, string key, List<string> aliases) => cache[key] = aliases;

        /// <summary>
        /// The indexer getter throws KeyNotFoundException when the key is absent.
        /// </summary>
        private static List<string> GetAliasList(Dictionary<string, List<string>> cache, string key) => cache[key];

        private static string GetEntryAlias(GameAliasEntry entry) => entry.AddonName;

        private static void AddAlias(List<string> aliases, string alias) => aliases.Add(alias);

        private static bool MoveNextEntry(ref List<GameAliasEntry>.Enumerator enumerator) => enumerator.MoveNext();

        private static void DisposeEntryEnumerator(ref List<GameAliasEntry>.Enumerator enumerator) => enumerator.Dispose();

        /// <summary>
        /// The four single-slot path tables each hold a different wrapper, but all four forward to
        /// the same FirstPathFromShellTable.
        /// </summary>
        private static string FirstShellPath1(string command) => FirstPathFromShellTable(command);

        private static unsafe void InitShellPathTable1()
        {
            getCurrentCultureIgnoreCasegetBigEndianUnicode = new nint[1];
            getCurrentCultureIgnoreCasegetBigEndianUnicode[0] = (nint)(delegate*<string, string>)(&FirstShellPath1);
        }

        private static string FirstShellPath2(string command) => FirstPathFromShellTable(command);

        private static unsafe void InitShellPathTable2()
        {
            MatchServicingFalse = new nint[1];
            MatchServicingFalse[0] = (nint)(delegate*<string, string>)(&FirstShellPath2);
        }

        /// <summary>
        /// Forwards both the command and the column name to FirstScalarFromShellTable.
        /// </summary>
        private static string FirstShellScalar(string command, string column) => FirstScalarFromShellTable(command, column);

        private static unsafe void InitShellScalarTable()
        {
            TypedValueFromBaseCharArray = new nint[1];
            TypedValueFromBaseCharArray[0] = (nint)(delegate*<string, string, string>)(&FirstShellScalar);
        }

        private static string FirstShellPath3(string command) => FirstPathFromShellTable(command);

        private static unsafe void InitShellPathTable3()
        {
            RemotingCachedDataFusion = new nint[1];
            RemotingCachedDataFusion[0] = (nint)(delegate*<string, string>)(&FirstShellPath3);
        }

        private static string FirstShellPath4(string command) => FirstPathFromShellTable(command);

        private static unsafe void InitShellPathTable4()
        {
            DatagetSignature = new nint[1];
            DatagetSignature[0] = (nint)(delegate*<string, string>)(&FirstShellPath4);
        }

        private static bool IsBadOutput(string output) => IsBadShellOutput(output);

        private static string[] SplitOutputLines(string output) => SplitShellLines(output);

        private static string TrimLine(string line) => line.Trim();

        /// <summary>
        /// Trim(char) strips from both ends, so "\"C:\\x\"" trimmed of '"' becomes C:\x, while
        /// TrimLineStart strips only the leading side.
        /// </summary>
        private static string TrimLineChar(string line, char trimChar) => line.Trim(trimChar);

        private static string TrimLineStart(string line, char trimChar) => line.TrimStart(trimChar);

        private static int LineLength(string line) => line.Length;

        /// <summary>
        /// The string indexer throws IndexOutOfRangeException for index &gt;= length, so LineLength
        /// must be checked first.
        /// </summary>
        private static char CharAt(string line, int index) => line[index];

        /// <summary>
        /// The caller supplies the StringComparison, for example OrdinalIgnoreCase to match
        /// prefixes in any case.
        /// </summary>
        private static bool LineStartsWith(string line, string value, StringComparison comparison) => line.StartsWith(value, comparison);

        /// <summary>
        /// Line-parsing table: reject bad output, split into lines, trim them, check length and a
        /// single character, and test a prefix.
        /// </summary>
        private static unsafe void InitShellLineTable()
        {
            QUOTALIMITSFDefaultBind = new nint[8];
            QUOTALIMITSFDefaultBind[0] = (nint)(delegate*<string, bool>)(&IsBadOutput);
            QUOTALIMITSFDefaultBind[1] = (nint)(delegate*<string, string[]>)(&SplitOutputLines);
            QUOTALIMITSFDefaultBind[2] = (nint)(delegate*<string, string>)(&TrimLine);
            QUOTALIMITSFDefaultBind[3] = (nint)(delegate*<string, char, string>)(&TrimLineChar);
            QUOTALIMITSFDefaultBind[4] = (nint)(delegate*<string, char, string>)(&TrimLineStart);
            QUOTALIMITSFDefaultBind[5] = (nint)(delegate*<string, int>)(&LineLength);
            QUOTALIMITSFDefaultBind[6] = (nint)(delegate*<string, int, char>)(&CharAt);
            QUOTALIMITSFDefaultBind[7] = (nint)(delegate*<string, string, StringComparison, bool>)(&LineStartsWith);
        }

        private static bool IsBadValueOutput(string output) => IsBadShellOutput(output);

        private static string[] SplitValueLines(string output) => SplitShellLines(output);

        private static string TrimValue(string value) => value.Trim();

        private static string TrimValueChar(string value, char trimChar) => value.Trim(trimChar);

        private static int ValueLength(string value) => value.Length;

        private static bool ValueStartsWith(string value, string prefix, StringComparison comparison) => value.StartsWith(prefix, comparison);

        /// <summary>
        /// Throws NullReferenceException when value is null; other may be null and then gives
        /// false.
        /// </summary>
        private static bool ValueEquals(string value, string other, StringComparison comparison) => value.Equals(other, comparison);

        /// <summary>
        /// Value-parsing table, matching the line table but with an equality test in slot 6 and no
        /// TrimStart.
        /// </summary>
        private static unsafe void InitShellValueTable()
        {
            ReadLinesRegistryValueOptions = new nint[7];
            ReadLinesRegistryValueOptions[0] = (nint)(delegate*<string, bool>)(&IsBadValueOutput);
            ReadLinesRegistryValueOptions[1] = (nint)(delegate*<string, string[]>)(&SplitValueLines);
            ReadLinesRegistryValueOptions[2] = (nint)(delegate*<string, string>)(&TrimValue);
            ReadLinesRegistryValueOptions[3] = (nint)(delegate*<string, char, string>)(&TrimValueChar);
            ReadLinesRegistryValueOptions[4] = (nint)(delegate*<string, int>)(&ValueLength);
            ReadLinesRegistryValueOptions[5] = (nint)(delegate*<string, string, StringComparison, bool>)(&ValueStartsWith);
            ReadLinesRegistryValueOptions[6] = (nint)(delegate*<string, string, StringComparison, bool>)(&ValueEquals);
        }

        private static bool IsBlankText(string text) => string.IsNullOrWhiteSpace(text);

        /// <summary>
        /// The StringComparison overload allows case-insensitive substring tests without lowering
        /// either string.
        /// </summary>
        private static bool TextContains(string text, string value, StringComparison comparison) => text.Contains(value, comparison);

        private static unsafe void InitTextMatchTable()
        {
            VARDISPATCHIsValidText = new nint[2];
            VARDISPATCHIsValidText[0] = (nint)(delegate*<string, bool>)(&IsBlankText);
            VARDISPATCHIsValidText[1] = (nint)(delegate*<string, string, StringComparison, bool>)(&TextContains);
        }

        /// <summary>
        /// With RemoveEmptyEntries, "a,,b" split on ',' gives ["a", "b"] rather than ["a", "",
        /// "b"].
        /// </summary>
        private static string[] SplitText(string text, char[] separators, StringSplitOptions options) => text.Split(separators, options);

        private static unsafe void InitSplitTable()
        {
            BgeUnSgetDomainPolicy = new nint[1];
            BgeUnSgetDomainPolicy[0] = (nint)(delegate*<string, char[], StringSplitOptions, string[]>)(&SplitText);
        }

        /// <summary>
        /// The ref parameters are handed on as out, so FindPathIfGameIsInstalled overwrites all
        /// three before returning.
        /// </summary>
        private static string CallFindPathIfGameIsInstalled(optimizeGames owner, string appName, ref bool isInstalled, ref string foundPath, ref string type, bool installed)
            => owner.FindPathIfGameIsInstalled(appName, out isInstalled, out foundPath, out type, installed);

        private static OptimizePC CreateOptimizePcForLaunch() => new OptimizePC();

        /// <summary>
        /// Throws ArgumentException when oldValue is empty; a null newValue removes each
        /// occurrence.
        /// </summary>
        private static string ReplaceText(string text, string oldValue, string newValue) => text.Replace(oldValue, newValue);

        private static string ConcatLaunch(string a, string b, string c) => a + b + c;

        private static string RunLaunchCommand(OptimizePC pc, string command, bool flag) => pc.ExecuteCommand(command, flag);

        private static bool LaunchOutputContains(string output, string value) => output.Contains(value);

        private static string CallReplaceLaunchCommandLocation(optimizeGames owner, string command) => owner.ReplacelaunchCommandLocation(command);

        /// <summary>
        /// String != compares values ordinally, not references, so two equal strings built
        /// separately give false.
        /// </summary>
        private static bool DiffersFrom(string a, string b) => a != b;
    }
}
