/*
 * Wraps single framework calls and single member reads as private static methods of the
 * optimizeGames partial class. Other code in the class uses them to reach file-system, JSON,
 * string, dictionary, LINQ, task-awaiting and UI helpers through plain static calls. None of these
 * methods keeps state of its own. Instance data is read only through the optimizeGames owner, the
 * dha state or the App argument passed in. Many numbered variants, such as GetMainFolder2 or
 * TrimText4, have the same body as the unnumbered method. Exceptions thrown by a wrapped call pass
 * straight through to the caller.
 */
namespace lanneren.Engine;

public partial class optimizeGames
{
    private static string GetMainFolder(optimizeGames owner) => owner.mainfolderofapp;
    /// <summary>
    /// Path.Combine joins with the platform separator, so ("root", "a", "b") gives root\a\b on
    /// Windows. If a later argument is rooted, the earlier ones are dropped.
    /// </summary>
    private static string CombinePath3(string first, string second, string third) => System.IO.Path.Combine(first, second, third);
    private static string CombinePath(string first, string second) => System.IO.Path.Combine(first, second);
    /// <summary>
    /// The string == operator compares ordinally and case-sensitively and accepts nulls. Two nulls
    /// are equal, and null never equals "".
    /// </summary>
    private static bool AreEqual(string left, string right) => left == right;
    private static string FindInstalledGamePath(optimizeGames owner, string gameName) => owner.FindPathIfGameIsInstalled(gameName);
    /// <summary>
    /// Null and "" both count as empty, but a string holding only spaces does not. IsBlank is the
    /// check that also treats whitespace as blank.
    /// </summary>
    private static bool IsEmpty(string text) => string.IsNullOrEmpty(text);
    private static bool AreDifferent(string left, string right) => left != right;
    /// <summary>
    /// Directory.Exists returns false rather than throwing for null, malformed or inaccessible
    /// paths. A false result therefore does not prove the folder is absent.
    /// </summary>
    private static bool DirectoryExists(string path) => System.IO.Directory.Exists(path);
    private static bool FileExists(string path) => System.IO.File.Exists(path);
    /// <summary>
    /// Unlike the Exists checks, this throws when the file is missing or locked, so callers test
    /// FileExists first.
    /// </summary>
    private static string ReadText(string path) => System.IO.File.ReadAllText(path);
    /// <summary>
    /// With default options, a JSON object whose values are not all strings makes Deserialize throw
    /// JsonException. The JSON literal null yields a null map. The map it returns uses the default,
    /// case-sensitive key comparison.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string> DeserializeMap(string json, System.Text.Json.JsonSerializerOptions options) => System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(json, options);
    /// <summary>
    /// The ref argument is handed on as the out parameter of TryGetValue. On a miss it is therefore
    /// overwritten with null, not left at its prior value. For example, a value of "x" with an
    /// absent key returns false and leaves null.
    /// </summary>
    private static bool TryGetMapValue(System.Collections.Generic.Dictionary<string, string> map, string key, ref string value) => map.TryGetValue(key, out value);
    /// <summary>
    /// Returns false and changes nothing when the key is absent, so removing twice is harmless.
    /// </summary>
    private static bool RemoveMapKey(System.Collections.Generic.Dictionary<string, string> map, string key) => map.Remove(key);
    private static System.Text.Json.JsonSerializerOptions CreateJsonOptions() => new System.Text.Json.JsonSerializerOptions();
    /// <summary>
    /// Setting indented to true makes SerializeMap emit one key per line instead of a single
    /// compact line.
    /// </summary>
    private static void SetWriteIndented(System.Text.Json.JsonSerializerOptions options, bool indented) => options.WriteIndented = indented;
    private static string SerializeMap(System.Collections.Generic.Dictionary<string, string> map, System.Text.Json.JsonSerializerOptions options) => System.Text.Json.JsonSerializer.Serialize<System.Collections.Generic.Dictionary<string, string>>(map, options);
    /// <summary>
    /// Creates the file or overwrites it completely. The containing folder must already exist,
    /// which is why CreateDirectory is available alongside it.
    /// </summary>
    private static void WriteText(string path, string contents) => System.IO.File.WriteAllText(path, contents);
    /// <summary>
    /// The result is typed as the base Application. GetAppLanguage and the other App readers need
    /// it cast to App first.
    /// </summary>
    private static Microsoft.UI.Xaml.Application GetCurrentApplication() => Microsoft.UI.Xaml.Application.Current;
    private static string GetAppLanguage(App app) => app.language;
    private static bool IsBlank(string text) => string.IsNullOrWhiteSpace(text);
    /// <summary>
    /// Trim is an instance call, so a null text throws. Callers check IsBlank or IsEmpty before
    /// trimming.
    /// </summary>
    private static string TrimText(string text) => text.Trim();
    /// <summary>
    /// The + operator treats null as "", so Concat(null, "a") gives "a" rather than throwing.
    /// </summary>
    private static string Concat(string first, string second) => first + second;
    /// <summary>
    /// The out parameter of the dialog helper is written straight into the caller's ref variable.
    /// The boolean result, not the folder value, says whether a folder was picked.
    /// </summary>
    private static bool TryPickFolder(string title, string initialFolder, ref string folder) => lanneren.Core.FolderBrowserDialogHelper.TryPickFolder(title, initialFolder, out folder);
    /// <summary>
    /// Creates every missing parent folder and does nothing if the folder already exists. It
    /// returns a DirectoryInfo for the path in either case.
    /// </summary>
    private static System.IO.DirectoryInfo CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);
    private static System.Collections.Generic.Dictionary<string, string> CreateMap() => new System.Collections.Generic.Dictionary<string, string>();
    /// <summary>
    /// The indexer adds or overwrites, so a duplicate key replaces the earlier value instead of
    /// throwing as Add would.
    /// </summary>
    private static void SetMapValue(System.Collections.Generic.Dictionary<string, string> map, string key, string value) => map[key] = value;
    private static string GetMainFolder2(optimizeGames owner) => owner.mainfolderofapp;
    private static bool DirectoryExists2(string path) => System.IO.Directory.Exists(path);
    private static System.IO.DirectoryInfo CreateDirectory2(string path) => System.IO.Directory.CreateDirectory(path);
    private static string Concat2(string first, string second) => first + second;
    private static bool AreEqual2(string left, string right) => left == right;
    /// <summary>
    /// Joins four parts with no separator: ("a", "/", "b", ".txt") gives "a/b.txt".
    /// </summary>
    private static string Concat4(string first, string second, string third, string fourth) => first + second + third + fourth;
    /// <summary>
    /// Returns full paths of files directly in the folder only; subfolders are not searched. The
    /// order of the results is not sorted.
    /// </summary>
    private static string[] GetFiles(string path) => System.IO.Directory.GetFiles(path);
    /// <summary>
    /// Forwards to the instance method ResolveBackupDisplayName, so a static caller can still reach
    /// owner state.
    /// </summary>
    private static string ResolveBackupName(optimizeGames owner, string gameName, string folderName) => owner.ResolveBackupDisplayName(gameName, folderName);
    /// <summary>
    /// Forwards to SyncBackupGameNamesIndex with the backup root and both names unchanged.
    /// </summary>
    private static void SyncBackupIndex(optimizeGames owner, string backupRoot, string gameName, string folderName) => owner.SyncBackupGameNamesIndex(backupRoot, gameName, folderName);

    private static bool AreEqual3(string left, string right) => left == right;
    private static Microsoft.UI.Xaml.Application GetCurrentApplication2() => Microsoft.UI.Xaml.Application.Current;
    private static string GetAppLanguage2(App app) => app.language;
    private static bool TryPickFolder2(string title, string initialFolder, ref string folder) => lanneren.Core.FolderBrowserDialogHelper.TryPickFolder(title, initialFolder, out folder);
    /// <summary>
    /// The three Steam path helpers here and below forward to UserDataVault, which holds the stored
    /// path between calls.
    /// </summary>
    private static void SetSteamPath(string path) => lanneren.Engine.Management.UserDataVault.SetSteamPath(path);
    private static string GetSteamPath() => lanneren.Engine.Management.UserDataVault.GetSteamPath();
    private static bool IsBlank2(string text) => string.IsNullOrWhiteSpace(text);
    private static string FindInstalledGamePath2(optimizeGames owner, string gameName) => owner.FindPathIfGameIsInstalled(gameName);
    private static bool AreDifferent2(string left, string right) => left != right;
    private static void ClearSteamPath() => lanneren.Engine.Management.UserDataVault.ClearSteamPath();
    private static string GetMainFolder3(optimizeGames owner) => owner.mainfolderofapp;
    private static string CombinePath2(string first, string second) => System.IO.Path.Combine(first, second);
    private static bool AreEqual4(string left, string right) => left == right;
    private static string CombinePath3Second(string first, string second, string third) => System.IO.Path.Combine(first, second, third);
    private static System.IO.DirectoryInfo CreateDirectory3(string path) => System.IO.Directory.CreateDirectory(path);
    private static string ResolveBackupName2(optimizeGames owner, string gameName, string folderName) => owner.ResolveBackupDisplayName(gameName, folderName);
    private static void SyncBackupIndex2(optimizeGames owner, string backupRoot, string gameName, string folderName) => owner.SyncBackupGameNamesIndex(backupRoot, gameName, folderName);
    private static bool DirectoryExists3(string path) => System.IO.Directory.Exists(path);
    /// <summary>
    /// Returns the boolean from ExplorerFolder.TryOpen unchanged. A failed open is reported here
    /// rather than thrown.
    /// </summary>
    private static bool TryOpenInExplorer(string path) => lanneren.Core.ExplorerFolder.TryOpen(path);
    /// <summary>
    /// Returns string.Empty, never null, so the result passes IsEmpty and IsBlank checks as empty.
    /// </summary>
    private static string GetEmpty() => string.Empty;

    /// <summary>
    /// String.Contains(string) compares ordinally and case-sensitively, so "Game" does not contain
    /// "game".
    /// </summary>
    private static bool ContainsText(string text, string value) => text.Contains(value);
    /// <summary>
    /// Splits on \r\n, \n or \r. A trailing newline does not add an empty last element.
    /// </summary>
    private static string[] ReadLines(string path) => System.IO.File.ReadAllLines(path);
    /// <summary>
    /// With RemoveEmptyEntries and separators { ";" }, "a;;b" gives { "a", "b" }. With None it
    /// gives { "a", "", "b" }.
    /// </summary>
    private static string[] SplitBySeparators(string text, string[] separators, System.StringSplitOptions options) => text.Split(separators, options);
    private static string FindBestMatchFor(optimizeGames owner, string name, string[] candidates) => owner.FindBestMatch(name, candidates);
    private static bool IsEmpty2(string text) => string.IsNullOrEmpty(text);
    private static string GetEmpty2() => string.Empty;
    /// <summary>
    /// Replaces every occurrence, not just the first: ("a-b-c", "-", "+") gives "a+b+c".
    /// </summary>
    private static string ReplaceText(string text, string oldValue, string newValue) => text.Replace(oldValue, newValue);
    /// <summary>
    /// Null elements in values are joined as empty strings.
    /// </summary>
    private static string JoinText(string separator, string[] values) => string.Join(separator, values);

    private static System.Threading.Tasks.Task<string> BackupGameConfigAsync(optimizeGames owner, string scriptFile, string baseName, string playerName, int configIndex, string backupFolder, bool loadOnPlay, bool configFound, lanneren.Engine.Windows.OptimizeWindowProgress progress) => owner.GConfig_BACKUP_Async(scriptFile, baseName, playerName, configIndex, backupFolder, loadOnPlay, configFound, progress);
    /// <summary>
    /// Passing false lets the code after the await resume on a thread-pool thread instead of the
    /// captured UI context. Anything after it that touches UI elements must get back to the UI
    /// thread first.
    /// </summary>
    private static System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string> ConfigureTask(System.Threading.Tasks.Task<string> task, bool continueOnCapturedContext) => task.ConfigureAwait(continueOnCapturedContext);
    /// <summary>
    /// The awaitable is a struct taken by ref, so the awaiter comes from the caller's own variable.
    /// </summary>
    private static System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter GetTaskAwaiter(ref System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string> awaitable) => awaitable.GetAwaiter();
    /// <summary>
    /// Returns the task's string or rethrows the task's exception directly, not wrapped in
    /// AggregateException.
    /// </summary>
    private static string GetTaskResult(ref System.Runtime.CompilerServices.ConfiguredTaskAwaitable<string>.ConfiguredTaskAwaiter awaiter) => awaiter.GetResult();
    private static bool IsBlank3(string text) => string.IsNullOrWhiteSpace(text);
    private static bool AreEqual5(string left, string right) => left == right;

    private static string GetEmpty3() => string.Empty;
    private static GameOptimizer GetOptimizer(optimizeGames owner) => owner.gameOpti;
    /// <summary>
    /// Forwards all five values to GameOptimizer.WindowHelper, so the progress window shows
    /// whatever title, value and status text the caller supplies.
    /// </summary>
    private static void ShowOptimizerWindow(GameOptimizer optimizer, string title, lanneren.Engine.Windows.OptimizeWindowProgress progress, double value, string status, string subStatus) => optimizer.WindowHelper(title, progress, value, status, subStatus);
    /// <summary>
    /// Forwards to GetInstallFolder with the game name, executable name, default folder and dialog
    /// title unchanged.
    /// </summary>
    private static string GetInstallFolderFor(optimizeGames owner, string gameName, string exeName, string defaultFolder, string title) => owner.GetInstallFolder(gameName, exeName, defaultFolder, title);
    /// <summary>
    /// Both IsInstallPathMissing variants only forward to IsMissingInstallPath.
    /// </summary>
    private static bool IsInstallPathMissing(string path) => IsMissingInstallPath(path);
    private static bool DirectoryExists4(string path) => System.IO.Directory.Exists(path);
    /// <summary>
    /// Unlike GetInstallFolderFor, this also passes the progress window into
    /// PickConfirmedInstallFolder.
    /// </summary>
    private static string PickConfirmedInstallFolderFor(optimizeGames owner, lanneren.Engine.Windows.OptimizeWindowProgress progress, string gameName, string exeName, string defaultFolder, string title) => owner.PickConfirmedInstallFolder(progress, gameName, exeName, defaultFolder, title);

    private static bool AreEqual6(string left, string right) => left == right;
    private static string GetInstallFolderFor2(optimizeGames owner, string gameName, string exeName, string defaultFolder, string title) => owner.GetInstallFolder(gameName, exeName, defaultFolder, title);
    private static bool IsInstallPathMissing2(string path) => IsMissingInstallPath(path);
    private static bool DirectoryExists5(string path) => System.IO.Directory.Exists(path);
    private static string Concat3(string first, string second) => first + second;
    /// <summary>
    /// Returns the choice made in the three-button OptimizeConfirmWindow, with owner passed through
    /// as the owning object.
    /// </summary>
    private static lanneren.Engine.Windows.OptimizePromptChoice ShowThreeChoicePrompt(string title, string message, string first, string second, string third, object owner) => lanneren.Engine.Windows.OptimizeConfirmWindow.ShowThreeOnUi(title, message, first, second, third, owner);

    private static string GetEmpty4() => string.Empty;
    private static GameOptimizer GetOptimizer2(optimizeGames owner) => owner.gameOpti;
    private static void ShowOptimizerWindow2(GameOptimizer optimizer, string title, lanneren.Engine.Windows.OptimizeWindowProgress progress, double value, string status, string subStatus) => optimizer.WindowHelper(title, progress, value, status, subStatus);
    /// <summary>
    /// Forwards the path to the instance method SteamConfig and returns its string unchanged.
    /// </summary>
    private static string GetSteamConfig(optimizeGames owner, string path) => owner.SteamConfig(path);
    private static bool DirectoryExists6(string path) => System.IO.Directory.Exists(path);
    private static bool AreEqual7(string left, string right) => left == right;
    private static bool IsBlank4(string text) => string.IsNullOrWhiteSpace(text);

    private static bool IsBlank5(string text) => string.IsNullOrWhiteSpace(text);
    private static Microsoft.UI.Xaml.Application GetCurrentApplication3() => Microsoft.UI.Xaml.Application.Current;
    private static bool AreEqual8(string left, string right) => left == right;
    /// <summary>
    /// Returns the App's array itself, so changes made through the result also change the App's
    /// list.
    /// </summary>
    private static string[] GetAppGameList(App app) => app.gamelist;
    private static string[] GetAppAppsList(App app) => app.appslist;
    /// <summary>
    /// The char overload splits on one character only: ("a,,b", ',', RemoveEmptyEntries) gives {
    /// "a", "b" }.
    /// </summary>
    private static string[] SplitByChar(string text, char separator, System.StringSplitOptions options) => text.Split(separator, options);
    private static string TrimText2(string text) => text.Trim();
    private static string TrimText3(string text) => text.Trim();

    private static dha CreateState() => new dha();
    private static Microsoft.UI.Xaml.Application GetCurrentApplication4() => Microsoft.UI.Xaml.Application.Current;
    private static System.StringComparer GetOrdinalComparer() => System.StringComparer.Ordinal;
    /// <summary>
    /// With the ordinal comparer, keys are matched case-sensitively and by exact code points, so
    /// "Game" and "game" are separate entries.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string> CreateMapWithComparer(System.Collections.Generic.IEqualityComparer<string> comparer) => new System.Collections.Generic.Dictionary<string, string>(comparer);
    private static string[] GetAppGameList2(App app) => app.gamelist;
    /// <summary>
    /// Both FillMap variants hand the entries and the target map to ybv unchanged.
    /// </summary>
    private static void FillMap(string[] entries, System.Collections.Generic.Dictionary<string, string> map) => ybv(entries, map);
    private static string[] GetAppAppsList2(App app) => app.appslist;
    private static void FillMap2(string[] entries, System.Collections.Generic.Dictionary<string, string> map) => ybv(entries, map);
    private static bool IsBlank6(string text) => string.IsNullOrWhiteSpace(text);
    private static bool AreEqual9(string left, string right) => left == right;
    private static string TrimText4(string text) => text.Trim();
    private static string TrimText5(string text) => text.Trim();
    private static void SetMapValue2(System.Collections.Generic.Dictionary<string, string> map, string key, string value) => map[key] = value;
    private static string GetMainFolder4(optimizeGames owner) => owner.mainfolderofapp;
    private static string CombinePath4(string first, string second) => System.IO.Path.Combine(first, second);
    /// <summary>
    /// Reads the backupRoot field from the dha instance passed in; dha holds per-call state.
    /// </summary>
    private static string GetBackupRoot(dha state) => state.backupRoot;
    private static System.IO.DirectoryInfo CreateDirectory4(string path) => System.IO.Directory.CreateDirectory(path);
    private static string CombinePath5(string first, string second) => System.IO.Path.Combine(first, second);
    private static bool FileExists2(string path) => System.IO.File.Exists(path);
    private static string[] ReadLines2(string path) => System.IO.File.ReadAllLines(path);
    private static string TrimText6(string text) => text.Trim();
    private static bool IsEmpty3(string text) => string.IsNullOrEmpty(text);
    /// <summary>
    /// StartsWith(string) and EndsWith(string) compare with the current culture, unlike Contains,
    /// which is ordinal.
    /// </summary>
    private static bool StartsWithText(string text, string value) => text.StartsWith(value);
    private static bool EndsWithText(string text, string value) => text.EndsWith(value);
    private static bool ContainsText2(string text, string value) => text.Contains(value);
    private static string[] SplitByChar2(string text, char separator, System.StringSplitOptions options) => text.Split(separator, options);
    /// <summary>
    /// Invariant lowering gives the same result on every machine, unaffected by the user's culture.
    /// </summary>
    private static string ToLower(string text) => text.ToLowerInvariant();
    /// <summary>
    /// Skipping more items than exist yields an empty sequence rather than throwing: skipping 1
    /// from { "x", "y", "z" } gives y, z, and skipping 5 gives nothing.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<string> SkipItems(System.Collections.Generic.IEnumerable<string> items, int count) => System.Linq.Enumerable.Skip<string>(items, count);
    private static string JoinText2(string separator, System.Collections.Generic.IEnumerable<string> values) => string.Join(separator, values);
    private static bool ContainsMapKey(System.Collections.Generic.Dictionary<string, string> map, string key) => map.ContainsKey(key);
    /// <summary>
    /// Hands the path, the map and the key to ybw unchanged.
    /// </summary>
    private static void UpdateMap(string path, System.Collections.Generic.Dictionary<string, string> map, string key) => ybw(path, map, key);
    private static System.Text.StringBuilder CreateBuilder() => new System.Text.StringBuilder();
    private static System.Text.StringBuilder AppendLine(System.Text.StringBuilder builder, string line) => builder.AppendLine(line);
    private static System.Text.StringBuilder AppendEmptyLine(System.Text.StringBuilder builder) => builder.AppendLine();
    /// <summary>
    /// Returns the yfl delegate stored on the dha state, for use as a FilterPairs predicate.
    /// </summary>
    private static System.Func<System.Collections.Generic.KeyValuePair<string, string>, bool> GetFilter(dha state) => state.yfl;
    /// <summary>
    /// Where is lazy: the predicate runs only while the result is enumerated.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> FilterPairs(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> pairs, System.Func<System.Collections.Generic.KeyValuePair<string, string>, bool> predicate) => System.Linq.Enumerable.Where<System.Collections.Generic.KeyValuePair<string, string>>(pairs, predicate);
    /// <summary>
    /// The key selector is the static dgi.ydd delegate. OrderPairs sorts by the int it returns.
    /// </summary>
    private static System.Func<System.Collections.Generic.KeyValuePair<string, string>, int> GetLengthSelector() => optimizeGames.dgi.ydd;
    private static optimizeGames.dgi GetSelectorHolder() => optimizeGames.dgi.ycc;
    /// <summary>
    /// OrderBy is a stable sort, so pairs with equal keys keep their input order until
    /// ThenOrderPairs breaks the tie.
    /// </summary>
    private static System.Linq.IOrderedEnumerable<System.Collections.Generic.KeyValuePair<string, string>> OrderPairs(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> pairs, System.Func<System.Collections.Generic.KeyValuePair<string, string>, int> keySelector) => System.Linq.Enumerable.OrderBy<System.Collections.Generic.KeyValuePair<string, string>, int>(pairs, keySelector);
    private static System.Func<System.Collections.Generic.KeyValuePair<string, string>, string> GetNormalizedValueSelector() => optimizeGames.dgi.yde;
    private static System.StringComparer GetOrdinalComparer2() => System.StringComparer.Ordinal;
    /// <summary>
    /// Breaks ties with the given comparer. With the ordinal comparer, "B" sorts before "a" because
    /// uppercase letters have lower code points.
    /// </summary>
    private static System.Linq.IOrderedEnumerable<System.Collections.Generic.KeyValuePair<string, string>> ThenOrderPairs(System.Linq.IOrderedEnumerable<System.Collections.Generic.KeyValuePair<string, string>> pairs, System.Func<System.Collections.Generic.KeyValuePair<string, string>, string> keySelector, System.Collections.Generic.IComparer<string> comparer) => System.Linq.Enumerable.ThenBy<System.Collections.Generic.KeyValuePair<string, string>, string>(pairs, keySelector, comparer);
    private static System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, string>> GetPairEnumerator(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> pairs) => pairs.GetEnumerator();
    private static System.Collections.Generic.KeyValuePair<string, string> GetCurrentPair(System.Collections.Generic.IEnumerator<System.Collections.Generic.KeyValuePair<string, string>> enumerator) => enumerator.Current;
    /// <summary>
    /// The two counts only size the handler, which writes directly into builder as each
    /// AppendLiteral or AppendFormatted call runs.
    /// </summary>
    private static System.Text.StringBuilder.AppendInterpolatedStringHandler CreateLineHandler(int literalLength, int formattedCount, System.Text.StringBuilder builder) => new System.Text.StringBuilder.AppendInterpolatedStringHandler(literalLength, formattedCount, builder);
    private static void AppendLiteralText(ref System.Text.StringBuilder.AppendInterpolatedStringHandler handler, string text) => handler.AppendLiteral(text);
    private static string GetPairKey(ref System.Collections.Generic.KeyValuePair<string, string> pair) => pair.Key;
    /// <summary>
    /// For example, AppendFormatted(key), AppendLiteral("="), AppendFormatted(value) on the pair
    /// ("a", "b") writes "a=b". AppendHandlerLine then ends the line.
    /// </summary>
    private static void AppendFormattedText(ref System.Text.StringBuilder.AppendInterpolatedStringHandler handler, string text) => handler.AppendFormatted(text);
    private static string GetPairValue(ref System.Collections.Generic.KeyValuePair<string, string> pair) => pair.Value;
    /// <summary>
    /// The handler has already written its text into builder, so this call adds only the line
    /// terminator.
    /// </summary>
    private static System.Text.StringBuilder AppendHandlerLine(System.Text.StringBuilder builder, ref System.Text.StringBuilder.AppendInterpolatedStringHandler handler) => builder.AppendLine(ref handler);
    /// <summary>
    /// Takes the non-generic IEnumerator, which the pair enumerator also implements, so it can be
    /// passed here directly.
    /// </summary>
    private static bool MoveNextItem(System.Collections.IEnumerator enumerator) => enumerator.MoveNext();
    /// <summary>
    /// Disposes the enumerator once iteration ends; IEnumerator&lt;T&gt; implements IDisposable.
    /// </summary>
    private static void DisposeItem(System.IDisposable disposable) => disposable.Dispose();
    /// <summary>
    /// Returns the yfm delegate from the dha state, as an alternative to yfl.
    /// </summary>
    private static System.Func<System.Collections.Generic.KeyValuePair<string, string>, bool> GetFilter2(dha state) => state.yfm;
    /// <summary>
    /// Returns the static dgi.ydf delegate, an alternative to ydd for OrderPairs.
    /// </summary>
    private static System.Func<System.Collections.Generic.KeyValuePair<string, string>, int> GetLengthSelector2() => optimizeGames.dgi.ydf;
}
