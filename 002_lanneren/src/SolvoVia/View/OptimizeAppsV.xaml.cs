/*
 * Holds the static one-line helpers of a WPF user control's partial class. Most of them forward to
 * a single framework call, view-model member, App property or instance method of the view. Callers
 * pass the view, view model or App in explicitly, so static code can reach named XAML elements,
 * private fields such as the disposed flag and the last license gate, and the async loaders.
 * Ref-returning accessors expose the icon-download counters (total, done, depth, last tick) so
 * that Interlocked and Volatile operations work on the fields in place. The rest build icon,
 * banner and image paths, deduplicate installed-program names and fill AppData records from split
 * text lines.
 */
using lanneren.SolvoVia.ViewModel;
using lanneren.Core;
using lanneren.Core.Dispose;
using lanneren.Engine;
using lanneren.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace lanneren.SolvoVia.View
{
    public partial class OptimizeAppsV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        /// <summary>
        /// Forwarders like this take the view as an explicit argument and return the callee's Task
        /// unchanged, so the caller decides whether and when to await it.
        /// </summary>
        private static Task CallLoadAppListButtons(OptimizeAppsV view, string licenseType, bool isInit, bool openThirdApp) => view.LoadAppListButtons(licenseType, isInit, openThirdApp);
        private static void RetriggerImageBindings(OptimizeAppsVM viewModel) => viewModel.RetriggerImageBindings();
        private static Task CallReloadMissingAppIcons(OptimizeAppsV view, OptimizeAppsVM viewModel) => view.ReloadMissingAppIconsAsync(viewModel);
        private static bool IsFoundAppsPopulated(OptimizeAppsVM viewModel) => viewModel.IsFoundAppsPopulated;
        private static DockPanel GetGamesFoundOnPC(OptimizeAppsV view) => view.GamesFoundOnPC;
        /// <summary>
        /// The visibility setters accept any UIElement, so nothing ties them to the element in
        /// their name. Collapsed removes an element from layout, while Hidden keeps its space.
        /// </summary>
        private static void SetGamesFoundOnPCVisibility(UIElement element, Visibility visibility) => element.Visibility = visibility;
        private static ListBox GetFoundOnPCList(OptimizeAppsV view) => view.FoundOnPCList;
        private static void SetFoundOnPCListVisibility(UIElement element, Visibility visibility) => element.Visibility = visibility;
        private static TextBlock GetNoFoundAppsText(OptimizeAppsV view) => view.NoFoundAppsText;
        private static void SetNoFoundAppsTextVisibility(UIElement element, Visibility visibility) => element.Visibility = visibility;
        private static bool IsNewlyAddedPopulated(OptimizeAppsVM viewModel) => viewModel.IsNewlyAddedPopulated;
        private static Task CallFillNewlyAddedAppBanners(OptimizeAppsV view, OptimizeAppsVM viewModel) => view.FillNewlyAddedAppBannersAsync(viewModel);
        /// <summary>
        /// Pairs with CancelImageUnload below. Both key on the same DependencyObject, and the delay
        /// is handed to ImageUnloadDebouncer unchanged.
        /// </summary>
        private static void ScheduleImageUnload(DependencyObject element, int delay) => ImageUnloadDebouncer.Schedule(element, delay);
        private static StackPanel GetInstructionList(OptimizeAppsV view) => view.Instruction_List;
        private static UIElementCollection GetChildren(Panel panel) => panel.Children;
        private static void ClearChildren(UIElementCollection children) => children.Clear();
        private static ObservableCollection<AppFoundData> GetFoundOnPCApps(OptimizeAppsV view) => view.FoundOnPCApps;
        /// <summary>
        /// Typed as Collection&lt;AppFoundData&gt;, so the ObservableCollection returned by
        /// GetFoundOnPCApps can be passed in. Clearing it raises one Reset notification to any
        /// bound list.
        /// </summary>
        private static void ClearFoundApps(Collection<AppFoundData> apps) => apps.Clear();
        private static object GetDataContext(FrameworkElement element) => element.DataContext;
        private static void ReleaseTabMemory(OptimizeAppsVM viewModel) => viewModel.ReleaseTabMemory();
        private static void OpenPurchase(string source, bool fromTrial) => TrialUpsellService.OpenPurchase(source, fromTrial);
        private static void CancelImageUnload(DependencyObject element) => ImageUnloadDebouncer.Cancel(element);
        /// <summary>
        /// Application.Current is null when no WPF Application exists in the AppDomain, so
        /// GetMainWindow needs a non-null argument. MainWindow itself can also be null before a
        /// window is assigned.
        /// </summary>
        private static Application GetApplicationForMainWindow() => Application.Current;
        private static Window GetMainWindow(Application application) => application.MainWindow;
        private static TextBlock GetMainName(OptimizeAppsV view) => view.MAINNAME;
        private static string GetText(TextBlock textBlock) => textBlock.Text;
        /// <summary>
        /// Title is a dependency property, so this must run on the window's dispatcher thread or
        /// WPF throws InvalidOperationException.
        /// </summary>
        private static void SetWindowTitle(Window window, string title) => window.Title = title;
        private static void CallApplyLicenseGateUi(OptimizeAppsV view) => view.ApplyLicenseGateUi();
        private static void CallUpdateTrialButtonView(OptimizeAppsV view) => view.UpdateTrialBTNView();
        /// <summary>
        /// Gives static code access to the private _disposed field through an ordinary field read.
        /// </summary>
        private static bool IsDisposed(OptimizeAppsV view) => view._disposed;
        private static Dispatcher GetViewDispatcher(DispatcherObject dispatcherObject) => dispatcherObject.Dispatcher;
        /// <summary>
        /// CheckAccess is true only on the thread that owns the dispatcher. It lets a caller choose
        /// between calling directly and queuing the delegate through BeginInvokeOnDispatcher.
        /// </summary>
        private static bool HasViewDispatcherAccess(Dispatcher dispatcher) => dispatcher.CheckAccess();
        /// <summary>
        /// Array.Empty returns a shared zero-length array, so no new array is allocated for each
        /// argument-less BeginInvoke.
        /// </summary>
        private static object[] NoArguments() => Array.Empty<object>();
        /// <summary>
        /// This overload queues the delegate at Normal priority and returns at once. The returned
        /// DispatcherOperation can be used to wait on or abort the queued call.
        /// </summary>
        private static DispatcherOperation BeginInvokeOnDispatcher(Dispatcher dispatcher, Delegate method, object[] args) => dispatcher.BeginInvoke(method, args);
        private static Application GetApplicationForLicense() => Application.Current;
        /// <summary>
        /// Takes the App subclass, not Application, so the result of GetApplicationForLicense must
        /// be cast to App before it is passed here.
        /// </summary>
        private static string GetLicenseType(App application) => application.license_type;
        private static string GetLastLicenseGateApplied(OptimizeAppsV view) => view._lastLicenseGateApplied;
        /// <summary>
        /// Compares with the given StringComparison, for example OrdinalIgnoreCase, under which
        /// "Pro" equals "PRO". Two nulls compare equal, and null never equals a non-null string.
        /// </summary>
        private static bool StringsEqual(string first, string second, StringComparison comparison) => string.Equals(first, second, comparison);
        /// <summary>
        /// The == operator is ordinal and case-sensitive, so "Pro" and "PRO" differ here, unlike
        /// StringsEqual with an ignore-case comparison.
        /// </summary>
        private static bool StringsMatch(string first, string second) => first == second;
        private static DockPanel GetLicensePro(OptimizeAppsV view) => view.LicensePro;
        private static void SetLicenseProVisibility(UIElement element, Visibility visibility) => element.Visibility = visibility;
        private static StackPanel GetNotInLicenseBasic(OptimizeAppsV view) => view.NotInLicenseBasic;
        private static void SetNotInLicenseBasicVisibility(UIElement element, Visibility visibility) => element.Visibility = visibility;
        private static Task CallRefreshPaywallDetectedApps(OptimizeAppsV view) => view.RefreshPaywallDetectedAppsAsync();
        private static void CallRefreshTrialButtonView(OptimizeAppsV view) => view.UpdateTrialBTNView();
        private static Button GetTestPro(OptimizeAppsV view) => view.test_pro;
        private static Application GetApplicationForTrial() => Application.Current;
        /// <summary>
        /// The decision whether a trial can be offered is delegated entirely to TrialUiHelper,
        /// given the App instance.
        /// </summary>
        private static bool CanOfferTrial(App application) => TrialUiHelper.CanOfferTrial(application);
        private static void SetTestProVisibility(UIElement element, Visibility visibility) => element.Visibility = visibility;
        private static Application GetApplicationForInstalledList() => Application.Current;
        private static List<string> GetInstalledProgramsDataList(App application) => application.InstalledProgramsDataList;
        private static List<string> CreateStringList() => new List<string>();
        private static StringComparer GetIgnoreCaseComparer() => StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// The set copies the items and applies the comparer. With OrdinalIgnoreCase, "Steam" and
        /// "STEAM" collapse into one entry, and the first one added keeps its spelling.
        /// </summary>
        private static HashSet<string> CreateStringSet(IEnumerable<string> items, IEqualityComparer<string> comparer) => new HashSet<string>(items, comparer);
        private static IReadOnlyList<string> GetCachedDisplayNames() => InstalledAppScanner.GetCachedDisplayNames();
        /// <summary>
        /// The manual enumerator helpers (GetCurrentString, MoveNextString,
        /// DisposeStringEnumerator) spell out a foreach loop. MoveNext takes the non-generic
        /// IEnumerator, which IEnumerator&lt;string&gt; inherits, and Dispose should run even when
        /// the loop exits early.
        /// </summary>
        private static IEnumerator<string> GetStringEnumerator(IEnumerable<string> items) => items.GetEnumerator();
        private static string GetCurrentString(IEnumerator<string> enumerator) => enumerator.Current;
        /// <summary>
        /// HashSet.Add returns false and leaves the set unchanged when an equal name is already
        /// present under the set's comparer.
        /// </summary>
        private static bool AddToSet(HashSet<string> set, string item) => set.Add(item);
        private static bool MoveNextString(IEnumerator enumerator) => enumerator.MoveNext();
        private static void DisposeStringEnumerator(IDisposable disposable) => disposable.Dispose();
        /// <summary>
        /// ToList copies into a new List. When the source is a HashSet, the resulting order is
        /// whatever the set enumerates, which HashSet does not specify.
        /// </summary>
        private static List<string> ToStringList(IEnumerable<string> items) => items.ToList();
        /// <summary>
        /// Replaces the App's list reference outright, so code still holding the old List keeps
        /// reading the old contents.
        /// </summary>
        private static void SetInstalledProgramsDataList(App application, List<string> list) => application.InstalledProgramsDataList = list;
        /// <summary>
        /// IsNullOrWhiteSpace is true for null, "" and strings made only of spaces or tabs, such as
        /// "   ".
        /// </summary>
        private static bool IsBlank(string text) => string.IsNullOrWhiteSpace(text);
        private static Application GetApplicationForIconFolder() => Application.Current;
        private static string GetMainFolder(App application) => application.mainfolderofapp;
        /// <summary>
        /// Path.Combine drops every earlier part when a later part is rooted. For example,
        /// ("C:\\a", "b", "\\c", "d") yields "\\c\\d".
        /// </summary>
        private static string CombineFourPaths(string first, string second, string third, string fourth) => Path.Combine(first, second, third, fourth);
        /// <summary>
        /// String concatenation treats a null operand as empty, so null + ".png" gives ".png"
        /// rather than throwing.
        /// </summary>
        private static string ConcatIconFolderName(string first, string second) => first + second;
        private static string CombineIconFolderPath(string first, string second) => Path.Combine(first, second);
        private static string ConcatIconFileName(string first, string second) => first + second;
        private static string CombineIconFilePath(string first, string second) => Path.Combine(first, second);
        private static bool IconFileExists(string path) => File.Exists(path);
        private static bool IsBlankPath(string path) => string.IsNullOrWhiteSpace(path);
        private static Application GetApplicationForIconPath() => Application.Current;
        private static string GetMainFolderForIcon(App application) => application.mainfolderofapp;
        /// <summary>
        /// The params overload throws ArgumentNullException if the array or any element of it is
        /// null.
        /// </summary>
        private static string CombinePaths(string[] parts) => Path.Combine(parts);
        private static string ConcatAppFolderName(string first, string second) => first + second;
        private static string CombineAppFolderPath(string first, string second) => Path.Combine(first, second);
        private static string ConcatAppFileName(string first, string second) => first + second;
        private static string CombineAppFilePath(string first, string second) => Path.Combine(first, second);
        private static bool AppFileExists(string path) => File.Exists(path);
        /// <summary>
        /// Returns a reference to the view's field, not a copy, so Interlocked and Volatile calls
        /// on the result update the shared counter. The owner must be an OptimizeAppsV, or the cast
        /// throws InvalidCastException.
        /// </summary>
        private static ref int GetIconTotalRef(object owner, IntPtr handle, object[] args, int[] ints, long[] longs)
        {
            return ref ((OptimizeAppsV)owner)._iconDownloadUiTotal;
        }
        /// <summary>
        /// Volatile.Read is an acquire read, so values written by other threads before their
        /// interlocked updates are visible after it.
        /// </summary>
        private static int ReadVolatileInt(ref int location) => Volatile.Read(ref location);
        /// <summary>
        /// Atomically stores the new value and returns the previous one, so a reset and a read of
        /// the old count happen as one step.
        /// </summary>
        private static int ExchangeInt(ref int location, int value) => Interlocked.Exchange(ref location, value);
        private static ref int GetIconDoneRef(object owner, IntPtr handle, object[] args, int[] ints, long[] longs)
        {
            return ref ((OptimizeAppsV)owner)._iconDownloadUiDone;
        }
        /// <summary>
        /// Environment.TickCount counts milliseconds since system start as an int. It wraps to
        /// negative after about 24.9 days, which affects any comparison made after widening it to
        /// long.
        /// </summary>
        private static int GetTickCount() => Environment.TickCount;
        private static ref long GetIconLastTickRef(object owner, IntPtr handle, object[] args, int[] ints, long[] longs)
        {
            return ref ((OptimizeAppsV)owner)._iconDownloadUiLastTick;
        }
        /// <summary>
        /// Interlocked.Read makes the 64-bit read atomic even in a 32-bit process, where a plain
        /// long read can tear.
        /// </summary>
        private static long ReadTick(ref long location) => Interlocked.Read(ref location);
        private static long ExchangeTick(ref long location, long value) => Interlocked.Exchange(ref location, value);
        private static Dispatcher GetBeginProgressDispatcher(DispatcherObject dispatcherObject) => dispatcherObject.Dispatcher;
        private static bool HasBeginProgressAccess(Dispatcher dispatcher) => dispatcher.CheckAccess();
        private static void CallBeginIconDownloadProgress(OptimizeAppsV view) => view.BeginIconDownloadProgress();
        /// <summary>
        /// Unlike the overload used by BeginInvokeOnDispatcher, this one takes an explicit
        /// priority, so lower-priority queued work runs after input and rendering.
        /// </summary>
        private static DispatcherOperation BeginInvokeBeginProgress(Dispatcher dispatcher, DispatcherPriority priority, Delegate method) => dispatcher.BeginInvoke(priority, method);
        private static TextBlock GetIconDownloadProgressText(OptimizeAppsV view) => view.IconDownloadProgressText;
        /// <summary>
        /// Placeholders {0} and {1} take done and total. For example, format "{0}/{1}" with 3 and
        /// 10 gives "3/10", and a {2} in the format throws FormatException.
        /// </summary>
        private static string FormatProgressText(string format, object done, object total) => string.Format(format, done, total);
        private static void SetText(TextBlock textBlock, string text) => textBlock.Text = text;
        private static ProgressBar GetIconDownloadProgressBar(OptimizeAppsV view) => view.IconDownloadProgressBar;
        /// <summary>
        /// While IsIndeterminate is true, the bar shows a looping animation and ignores Value and
        /// Maximum.
        /// </summary>
        private static void SetIndeterminate(ProgressBar progressBar, bool isIndeterminate) => progressBar.IsIndeterminate = isIndeterminate;
        private static int MaxOf(int first, int second) => Math.Max(first, second);
        /// <summary>
        /// RangeBase coerces Maximum to be at least Minimum and keeps Value within the range. A
        /// Value of 12 with a Maximum of 10 reads back as 10.
        /// </summary>
        private static void SetMaximum(RangeBase range, double maximum) => range.Maximum = maximum;
        /// <summary>
        /// Clamps a value from above. For example, MinOf(12, 10) gives 10, which keeps a progress
        /// value from passing the maximum.
        /// </summary>
        private static int MinOf(int first, int second) => Math.Min(first, second);
        private static void SetProgressValue(RangeBase range, double value) => range.Value = value;
        private static ref int GetIconDepthRef(object owner, IntPtr handle, object[] args)
        {
            return ref ((OptimizeAppsV)owner)._iconDownloadUiDepth;
        }
        /// <summary>
        /// Interlocked.Decrement returns the new value. A caller can therefore test the result
        /// against zero without a second read that another thread could race.
        /// </summary>
        private static int DecrementInt(ref int location) => Interlocked.Decrement(ref location);
        private static int ExchangeCounter(ref int location, int value) => Interlocked.Exchange(ref location, value);
        private static ref int GetFinishDoneRef(object owner, IntPtr handle, object[] args)
        {
            return ref ((OptimizeAppsV)owner)._iconDownloadUiDone;
        }
        private static ref int GetFinishTotalRef(object owner, IntPtr handle, object[] args)
        {
            return ref ((OptimizeAppsV)owner)._iconDownloadUiTotal;
        }
        private static Dispatcher GetFinishProgressDispatcher(DispatcherObject dispatcherObject) => dispatcherObject.Dispatcher;
        private static bool HasFinishProgressAccess(Dispatcher dispatcher) => dispatcher.CheckAccess();
        private static void CallFinishIconDownloadProgress(OptimizeAppsV view) => view.FinishIconDownloadProgress();
        private static DispatcherOperation BeginInvokeFinishProgress(Dispatcher dispatcher, DispatcherPriority priority, Delegate method) => dispatcher.BeginInvoke(priority, method);
        private static ref int GetAddTotalRef(object owner, IntPtr handle, object[] args)
        {
            return ref ((OptimizeAppsV)owner)._iconDownloadUiTotal;
        }
        /// <summary>
        /// Interlocked.Add returns the new sum and wraps silently on overflow, since it runs
        /// unchecked.
        /// </summary>
        private static int AddInt(ref int location, int value) => Interlocked.Add(ref location, value);
        private static ref int GetAddDepthRef(object owner, IntPtr handle, object[] args)
        {
            return ref ((OptimizeAppsV)owner)._iconDownloadUiDepth;
        }
        /// <summary>
        /// Returns the incremented value. For example, a depth of 0 becomes 1, and the 1 is what
        /// the caller sees.
        /// </summary>
        private static int IncrementInt(ref int location) => Interlocked.Increment(ref location);
        private static Dispatcher GetUpdateProgressDispatcher(DispatcherObject dispatcherObject) => dispatcherObject.Dispatcher;
        private static DispatcherOperation BeginInvokeUpdateProgress(Dispatcher dispatcher, DispatcherPriority priority, Delegate method) => dispatcher.BeginInvoke(priority, method);
        private static ref int GetReportDoneRef(object owner, IntPtr handle, object[] args)
        {
            return ref ((OptimizeAppsV)owner)._iconDownloadUiDone;
        }
        /// <summary>
        /// ReadDone and ReadTotal are two separate volatile reads. Each one is ordered, but
        /// together they are not one atomic snapshot of the pair.
        /// </summary>
        private static int ReadDone(ref int location) => Volatile.Read(ref location);
        private static int ReadTotal(ref int location) => Volatile.Read(ref location);
        private static void ReportIconDownloadProgress(OptimizeAppsV view, int done, int total) => view.UpdateIconDownloadProgress(done, total);
        private static ref int GetDownloadedDoneRef(object owner, IntPtr handle, object[] args, int[] ints)
        {
            return ref ((OptimizeAppsV)owner)._iconDownloadUiDone;
        }
        /// <summary>
        /// Returns the new done count. For example, 4 becomes 5, which ReportIconDownloaded then
        /// passes with the current total, giving 5 of 10.
        /// </summary>
        private static int IncrementDone(ref int location) => Interlocked.Increment(ref location);
        private static ref int GetDownloadedTotalRef(object owner, IntPtr handle, object[] args, int[] ints)
        {
            return ref ((OptimizeAppsV)owner)._iconDownloadUiTotal;
        }
        private static int ReadDownloadedTotal(ref int location) => Volatile.Read(ref location);
        private static void ReportIconDownloaded(OptimizeAppsV view, int done, int total) => view.UpdateIconDownloadProgress(done, total);
        private static void CallEndIconDownloadProgress(OptimizeAppsV view) => view.EndIconDownloadProgress();
        private static List<lanneren.Models.AppData> CreateAppDataList() => new List<lanneren.Models.AppData>();
        private static IEnumerator<string> GetAppNameEnumerator(IEnumerable<string> items) => items.GetEnumerator();
        private static string GetCurrentAppName(IEnumerator<string> enumerator) => enumerator.Current;
        /// <summary>
        /// String.Split with a char array keeps empty entries. Splitting "a||b" on '|' gives "a",
        /// "" and "b", so field positions stay fixed.
        /// </summary>
        private static string[] SplitLine(string line, char[] separators) => line.Split(separators);
        private static lanneren.Models.AppData CreateAppData() => new lanneren.Models.AppData();
        /// <summary>
        /// Trim removes the given characters only at the start and end of the text, never from the
        /// middle.
        /// </summary>
        private static string TrimChars(string text, char[] chars) => text.Trim(chars);
        private static void SetAppDataId(lanneren.Models.AppData appData, string id) => appData.Id = id;
        private static void SetAppDataName(lanneren.Models.AppData appData, string name) => appData.Name = name;
        /// <summary>
        /// Replaces every occurrence and throws ArgumentException when oldValue is empty.
        /// </summary>
        private static string ReplaceText(string text, string oldValue, string newValue) => text.Replace(oldValue, newValue);
        private static void SetAppDataImageUrl(lanneren.Models.AppData appData, string imageUrl) => appData.ImageUrl = imageUrl;
        private static void SetAppDataExe(lanneren.Models.AppData appData, string exe) => appData.Exe = exe;
        private static void SetAppDataFunction(lanneren.Models.AppData appData, string function) => appData.Function = function;
        private static void SetAppDataPathNeed(lanneren.Models.AppData appData, string pathNeed) => appData.PathNeed = pathNeed;
        private static void AddAppData(List<lanneren.Models.AppData> list, lanneren.Models.AppData appData) => list.Add(appData);
        private static bool MoveNextAppName(IEnumerator enumerator) => enumerator.MoveNext();
        private static void DisposeAppNameEnumerator(IDisposable disposable) => disposable.Dispose();
        /// <summary>
        /// List.Sort with a Comparison is unstable, so records that compare equal can change their
        /// relative order.
        /// </summary>
        private static void SortAppData(List<lanneren.Models.AppData> list, Comparison<lanneren.Models.AppData> comparison) => list.Sort(comparison);
        /// <summary>
        /// Each call builds a new instance, and no state is shared between calls.
        /// </summary>
        private static optimizeGames CreateGameOptimizer() => new optimizeGames();
        private static Application GetApplicationForBannerFolder() => Application.Current;
        private static string GetMainFolderForBanners(App application) => application.mainfolderofapp;
        private static string CombineBannerPaths(string[] parts) => Path.Combine(parts);
        private static bool DirectoryExists(string path) => Directory.Exists(path);
        /// <summary>
        /// Directory.CreateDirectory creates any missing parent folders and does nothing if the
        /// folder already exists. Either way it returns a DirectoryInfo for the path.
        /// </summary>
        private static DirectoryInfo CreateBannerDirectory(string path) => Directory.CreateDirectory(path);
        private static string ConcatBannerFileName(string first, string second) => first + second;
        private static string CombineBannerFilePath(string first, string second) => Path.Combine(first, second);
        private static Functions CreateFunctions() => new Functions();
        private static bool BannerFileExists(string path) => File.Exists(path);
        private static string GetBannerUrl(optimizeGames optimizer, string appName, string kind) => optimizer.GetBannerUrl(appName, kind);
        /// <summary>
        /// An ordinal, case-sensitive equality check, so two URLs that differ only in letter case
        /// count as different.
        /// </summary>
        private static bool UrlsMatch(string first, string second) => first == second;
        private static void DownloadImage(Functions functions, string url, string path) => functions.DownloadImage(url, path);
        /// <summary>
        /// Forwards to the view's own ResizeImage, passing source path, target path, size and the
        /// aspect flag unchanged.
        /// </summary>
        private static void CallResizeImage(OptimizeAppsV view, string source, string target, int size, bool keepAspect) => view.ResizeImage(source, target, size, keepAspect);
        private static string EmptyText() => string.Empty;
        private static Functions CreateDownloadFunctions() => new Functions();
        private static Application GetApplicationForImageFolder() => Application.Current;
        private static string GetMainFolderForImages(App application) => application.mainfolderofapp;
        private static string CombineImagePath(string first, string second, string third, string fourth) => Path.Combine(first, second, third, fourth);
        private static DirectoryInfo CreateImageDirectory(string path) => Directory.CreateDirectory(path);
        private static string ConcatImageFileName(string first, string second) => first + second;
        private static string CombineImageFilePath(string first, string second) => Path.Combine(first, second);
        /// <summary>
        /// Unlike IsBlank, this treats "   " as non-empty because only null and "" return true.
        /// </summary>
        private static bool IsNullOrEmptyText(string text) => string.IsNullOrEmpty(text);
        private static bool StartsWithText(string text, string prefix, StringComparison comparison) => text.StartsWith(prefix, comparison);
    }
}
