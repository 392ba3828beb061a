/*
 * Provides one-line static forwarders inside the view's partial class. Each wraps a single
 * property read, assignment, method call or operator, so other code in the class can reach WPF
 * controls, game data, app settings, timers, strings and the file system through plain static
 * calls. Forwarders that take the view as their first argument reach its named controls, fields or
 * instance methods. None keeps state of its own, and none catches exceptions, so failures from the
 * wrapped members reach the caller unchanged.
 */
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Properties.Langs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32.TaskScheduler;
using System.IO.Compression;
using System.Windows.Controls.Primitives;
using System.Linq;


namespace lanneren.SolvoVia.View
{
    /// <summary>
    /// Interaction logic for OptimizeGamesV.xaml
    /// </summary>
    public partial class OptimizeGamesV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        /// <summary>
        /// Each getter reads one IGameLaunchInfo property with no null check, so passing a null
        /// game throws NullReferenceException at the member access.
        /// </summary>
        private static string GetGameId(IGameLaunchInfo game) => game.Id;
        private static string GetGameName(IGameLaunchInfo game) => game.Name;
        private static string GetGameExe(IGameLaunchInfo game) => game.Exe;
        private static string GetGameLaunchImageUrl(IGameLaunchInfo game) => game.LaunchImageUrl;
        private static string GetGameFunction(IGameLaunchInfo game) => game.Function;
        private static string GetGamePathRequired(IGameLaunchInfo game) => game.PathRequired;
        private static string GetGamePathSteam(IGameLaunchInfo game) => game.PathSteam;
        private static string GetGameConfigCounter(IGameLaunchInfo game) => game.ConfigCounter;

        /// <summary>
        /// All eight parameters are strings passed to ShowGameOptimize in declared order, so
        /// swapping two arguments still compiles; keep the order matched to the callee's signature.
        /// </summary>
        private static void ShowGameOptimizeOn(OptimizeGamesV view, string id, string name, string exe, string launchImageUrl, string function, string pathRequired, string pathSteam, string configCounter) => view.ShowGameOptimize(id, name, exe, launchImageUrl, function, pathRequired, pathSteam, configCounter);

        /// <summary>
        /// DataContext comes back as object; the caller must cast or test it as IGameLaunchInfo
        /// before passing it to an OpenGameOn forwarder. The four numbered pairs behave
        /// identically.
        /// </summary>
        private static object GetButtonDataContext1(FrameworkElement element) => element.DataContext;
        private static void OpenGameOn1(OptimizeGamesV view, IGameLaunchInfo game) => view.OpenGame(game);
        private static object GetButtonDataContext2(FrameworkElement element) => element.DataContext;
        private static void OpenGameOn2(OptimizeGamesV view, IGameLaunchInfo game) => view.OpenGame(game);
        private static object GetButtonDataContext3(FrameworkElement element) => element.DataContext;
        private static void OpenGameOn3(OptimizeGamesV view, IGameLaunchInfo game) => view.OpenGame(game);
        private static object GetButtonDataContext4(FrameworkElement element) => element.DataContext;
        private static void OpenGameOn4(OptimizeGamesV view, IGameLaunchInfo game) => view.OpenGame(game);

        /// <summary>
        /// Setting Handled to true on routed event args stops handlers further along the route from
        /// seeing the event.
        /// </summary>
        private static void SetEventHandled(RoutedEventArgs args, bool handled) => args.Handled = handled;
        /// <summary>
        /// Searches up the tree from child for a ScrollViewer ancestor; the name argument is passed
        /// through to FindParent unchanged.
        /// </summary>
        private static ScrollViewer FindParentScrollViewer(OptimizeGamesV view, DependencyObject child, string name) => view.FindParent<ScrollViewer>(child, name);
        private static double GetVerticalOffset(ScrollViewer scrollViewer) => scrollViewer.VerticalOffset;
        /// <summary>
        /// Delta is signed: positive when the wheel turns away from the user, negative toward them.
        /// Subtracting it from GetVerticalOffset and passing the result to ScrollToOffset scrolls
        /// in the wheel's direction.
        /// </summary>
        private static int GetWheelDelta(MouseWheelEventArgs args) => args.Delta;
        private static void ScrollToOffset(ScrollViewer scrollViewer, double offset) => scrollViewer.ScrollToVerticalOffset(offset);
        private static ScrollViewer GetMainScroll(OptimizeGamesV view) => view.Right_main_scroll;

        /// <summary>
        /// A fresh BlurEffect that SetBlurRadius adjusts and SetElementEffect attaches; LoadBox is
        /// the overlay toggled by SetElementVisibility.
        /// </summary>
        private static BlurEffect CreateBlurEffect() => new BlurEffect();
        private static void SetBlurRadius(BlurEffect effect, double radius) => effect.Radius = radius;
        private static void SetElementEffect(UIElement element, Effect effect) => element.Effect = effect;
        private static Border GetLoadBox(OptimizeGamesV view) => view.LoadBox;
        private static void SetElementVisibility(UIElement element, Visibility visibility) => element.Visibility = visibility;
        /// <summary>
        /// Same assignment as SetElementEffect; passing null clears any effect on the element.
        /// </summary>
        private static void AssignElementEffect(UIElement element, Effect effect) => element.Effect = effect;

        private static void ShowGameOptimizeOnAgain(OptimizeGamesV view, string id, string name, string exe, string launchImageUrl, string function, string pathRequired, string pathSteam, string configCounter) => view.ShowGameOptimize(id, name, exe, launchImageUrl, function, pathRequired, pathSteam, configCounter);
        /// <summary>
        /// The image check is left entirely to RemoteImageHelper.IsValidImageFile.
        /// </summary>
        private static bool IsValidImage(string path) => RemoteImageHelper.IsValidImageFile(path);

        private static string GetEmptyText() => string.Empty;
        /// <summary>
        /// Throws NullReferenceException on a null string, unlike IsBlank, which accepts null.
        /// </summary>
        private static string TrimText(string text) => text.Trim();
        /// <summary>
        /// String concatenation treats a null operand as empty, so JoinTwo(null, "x") yields "x".
        /// </summary>
        private static string JoinTwo(string first, string second) => first + second;
        /// <summary>
        /// True for null, empty, or whitespace-only text, e.g. "  \t".
        /// </summary>
        private static bool IsBlank(string text) => string.IsNullOrWhiteSpace(text);
        /// <summary>
        /// The ref parameter is only read. ToString uses the current culture.
        /// </summary>
        private static string IntToText(ref int value) => value.ToString();
        /// <summary>
        /// Null elements in the array become empty text, but a null array throws
        /// ArgumentNullException.
        /// </summary>
        private static string JoinAll(string[] parts) => string.Concat(parts);
        /// <summary>
        /// Application.Current is typed as Application; SaveAppSetting needs App, so the caller
        /// casts between the two calls.
        /// </summary>
        private static Application GetCurrentApplication() => Application.Current;
        /// <summary>
        /// The settings key is derived from the config path, so each game's LOD bias choice is
        /// stored under its own key.
        /// </summary>
        private static string GetLodBiasSettingKey(string cfgPath) => LodBiasGameSettingKey(cfgPath);
        private static void SaveAppSetting(App app, string key, string value) => app.SettingStringSave(key, value);

        private static ComboBox GetLodBiasCombo(OptimizeGamesV view) => view.ChooseLODBIAS;
        private static ItemCollection GetComboItems(ItemsControl control) => control.Items;
        /// <summary>
        /// ItemCollection derives from CollectionView, so results from GetComboItems can be counted
        /// here.
        /// </summary>
        private static int GetItemCount(System.Windows.Data.CollectionView view) => view.Count;
        private static ItemCollection GetComboItemsForRead(ItemsControl control) => control.Items;
        /// <summary>
        /// Callers keep index below GetItemCount; an index past the end throws.
        /// </summary>
        private static object GetItemAt(ItemCollection items, int index) => items[index];
        private static object GetControlContent(ContentControl control) => control.Content;
        /// <summary>
        /// Throws on null content, e.g. a ComboBoxItem whose Content was never set.
        /// </summary>
        private static string ObjectToText(object value) => value.ToString();
        /// <summary>
        /// Localized LOD bias labels from the lang resources; their declaration order does not
        /// affect which label a caller picks.
        /// </summary>
        private static string GetLodBias0Text() => lanneren.Properties.Langs.lang.LODBIAS_0;
        private static string GetLodBias2Text() => lanneren.Properties.Langs.lang.LODBIAS_2;
        private static string GetLodBias3Text() => lanneren.Properties.Langs.lang.LODBIAS_3;
        private static string GetLodBias4Text() => lanneren.Properties.Langs.lang.LODBIAS_4;
        private static string GetLodBias5Text() => lanneren.Properties.Langs.lang.LODBIAS_5;
        private static string GetLodBias6Text() => lanneren.Properties.Langs.lang.LODBIAS_6;
        private static string GetLodBias1Text() => lanneren.Properties.Langs.lang.LODBIAS_1;

        private static ComboBox GetLodBiasComboForStyles(OptimizeGamesV view) => view.ChooseLODBIAS;
        private static ItemCollection GetComboItemsForStyles(ItemsControl control) => control.Items;
        /// <summary>
        /// The enumerator steps below follow the standard pattern: call MoveToNextItem and check
        /// its result before each GetCurrentItem. DisposeEnumerator needs the enumerator cast to
        /// IDisposable.
        /// </summary>
        private static IEnumerator GetEnumeratorOf(IEnumerable items) => items.GetEnumerator();
        private static object GetCurrentItem(IEnumerator enumerator) => enumerator.Current;
        /// <summary>
        /// Normal weight and the black brush form the unhighlighted style applied to each combo
        /// item during a reset.
        /// </summary>
        private static FontWeight GetNormalFontWeight() => FontWeights.Normal;
        private static void SetControlFontWeight(Control control, FontWeight weight) => control.FontWeight = weight;
        private static SolidColorBrush GetBlackBrush() => Brushes.Black;
        private static void SetControlForeground(Control control, Brush brush) => control.Foreground = brush;
        private static bool MoveToNextItem(IEnumerator enumerator) => enumerator.MoveNext();
        private static void DisposeEnumerator(IDisposable disposable) => disposable.Dispose();
        private static void ResetLodBiasStylesOn(OptimizeGamesV view) => view.ResetLodBiasComboItemStyles();

        private static TextBlock GetLodBiasSavedHint(OptimizeGamesV view) => view.LodBiasSavedHint;
        private static void SetHintVisibility(UIElement element, Visibility visibility) => element.Visibility = visibility;
        /// <summary>
        /// Declared with ref but forwarded to out parameters, so TryReadLodBiasGameState overwrites
        /// all three values whatever they held before the call. The bool result says whether a
        /// state was read.
        /// </summary>
        private static bool TryReadLodBiasStateOn(OptimizeGamesV view, string cfgPath, ref bool enabled, ref int mode, ref int manualQuantity) => view.TryReadLodBiasGameState(cfgPath, out enabled, out mode, out manualQuantity);

        private static ComboBox GetNpiVersionCombo(OptimizeGamesV view) => view.ChooseNPIversion;
        private static ItemCollection GetNpiItems(ItemsControl control) => control.Items;
        private static int GetNpiItemCount(System.Windows.Data.CollectionView view) => view.Count;
        /// <summary>
        /// Removing the handler before SetComboSelectedIndex and adding it back afterwards keeps a
        /// programmatic selection change from running the user-selection handler.
        /// </summary>
        private static void RemoveSelectionChangedHandler(Selector selector, SelectionChangedEventHandler handler) => selector.SelectionChanged -= handler;
        private static void SetComboSelectedIndex(Selector selector, int index) => selector.SelectedIndex = index;
        private static void AddSelectionChangedHandler(Selector selector, SelectionChangedEventHandler handler) => selector.SelectionChanged += handler;

        private static ComboBox GetLodBiasComboForDisplay(OptimizeGamesV view) => view.ChooseLODBIAS;
        /// <summary>
        /// Maps a numeric mode to its display label via the view's GetLodBiasModeDisplayName.
        /// </summary>
        private static string GetLodBiasModeDisplayNameOn(OptimizeGamesV view, int mode) => view.GetLodBiasModeDisplayName(mode);
        private static ItemCollection GetDisplayItems(ItemsControl control) => control.Items;
        private static object GetDisplayItemAt(ItemCollection items, int index) => items[index];
        /// <summary>
        /// Bold weight and the RGB brush below highlight the combo item that matches the stored
        /// mode.
        /// </summary>
        private static FontWeight GetBoldFontWeight() => FontWeights.Bold;
        private static void SetDisplayFontWeight(Control control, FontWeight weight) => control.FontWeight = weight;
        /// <summary>
        /// Color.FromRgb sets alpha to 255, so these brushes are fully opaque.
        /// </summary>
        private static Color MakeRgbColor(byte red, byte green, byte blue) => Color.FromRgb(red, green, blue);
        private static SolidColorBrush MakeSolidBrush(Color color) => new SolidColorBrush(color);
        private static void SetDisplayForeground(Control control, Brush brush) => control.Foreground = brush;
        private static Color MakeHintRgbColor(byte red, byte green, byte blue) => Color.FromRgb(red, green, blue);
        private static SolidColorBrush MakeHintSolidBrush(Color color) => new SolidColorBrush(color);
        private static void SetHintForeground(TextBlock textBlock, Brush brush) => textBlock.Foreground = brush;
        private static string GetLodBiasProbablyOnText() => lanneren.Properties.Langs.lang.LodBias_ProbablyOn;
        /// <summary>
        /// Replaces {0} with value; a format that uses {1} or higher throws FormatException, since
        /// only one argument is supplied.
        /// </summary>
        private static string FormatText(string format, object value) => string.Format(format, value);
        private static void SetHintText(TextBlock textBlock, string text) => textBlock.Text = text;
        private static string GetLodBiasSavedOffText() => lanneren.Properties.Langs.lang.LodBias_SavedOff;

        private static ToggleButton GetSteamVrCloseToggle(OptimizeGamesV view) => view.SteamVR_close;
        /// <summary>
        /// IsChecked is nullable because a three-state toggle can be indeterminate;
        /// GetCheckedOrFalse turns null into false.
        /// </summary>
        private static bool? GetToggleChecked(ToggleButton toggle) => toggle.IsChecked;
        private static void SetElementEnabled(UIElement element, bool enabled) => element.IsEnabled = enabled;
        private static TextBlock GetRightName(OptimizeGamesV view) => view.Right_name;
        private static string GetTextOf(TextBlock textBlock) => textBlock.Text;
        private static lanneren.Engine.AppStartTruSmooth CreateAppStart() => new lanneren.Engine.AppStartTruSmooth();
        private static bool GetCheckedOrFalse(ref bool? value) => value.GetValueOrDefault();
        /// <summary>
        /// Forwards the SteamVR start value and save flag to AppStartTruSmooth and returns its bool
        /// result.
        /// </summary>
        private static bool SetSteamVrStartOn(lanneren.Engine.AppStartTruSmooth starts, string value, bool save) => starts.SetSteamVRStart(value, save);

        private static string GetLastCfgPath(OptimizeGamesV view) => view.lastCfgPath;
        private static bool IsNullOrEmptyPath(string path) => string.IsNullOrEmpty(path);
        private static System.Timers.Timer GetSaveDelayTimer(OptimizeGamesV view) => view.saveDelayTimer;
        private static void StopTimer(System.Timers.Timer timer) => timer.Stop();
        /// <summary>
        /// System.Timers.Timer derives from Component, which supplies Dispose. Stopping the old
        /// timer before disposing it and creating a new one restarts the save delay.
        /// </summary>
        private static void DisposeTimer(System.ComponentModel.Component component) => component.Dispose();
        /// <summary>
        /// Interval is in milliseconds and must be positive, or the constructor throws
        /// ArgumentException. Elapsed fires on a thread-pool thread and, with the default
        /// AutoReset, repeats until stopped.
        /// </summary>
        private static System.Timers.Timer CreateTimer(double interval) => new System.Timers.Timer(interval);
        private static void AddElapsedHandler(System.Timers.Timer timer, System.Timers.ElapsedEventHandler handler) => timer.Elapsed += handler;
        private static void StartTimer(System.Timers.Timer timer) => timer.Start();

        private static lanneren.Engine.optimizeGames CreateOptimizeGames() => new lanneren.Engine.optimizeGames();
        /// <summary>
        /// Asks optimizeGames for the install path matching the config path.
        /// </summary>
        private static string FindInstalledGamePath(lanneren.Engine.optimizeGames games, string cfgPath) => games.FindPathIfGameIsInstalled(cfgPath);
        /// <summary>
        /// The == operator compares strings ordinally, and two nulls count as equal.
        /// </summary>
        private static bool TextEquals(string first, string second) => first == second;
        private static string GetEmptyPath() => string.Empty;
        /// <summary>
        /// StartsWith(string) and ToLower() both use the current culture, so results can differ
        /// between system locales.
        /// </summary>
        private static bool StartsWithText(string text, string prefix) => text.StartsWith(prefix);
        private static string ToLowerText(string text) => text.ToLower();
        private static string JoinPathText(string first, string second) => first + second;
        private static void WriteLog(string message) => Console.WriteLine(message);

        private static bool ContainsText(string text, string value) => text.Contains(value);
        /// <summary>
        /// Returns -1 when value is absent; passing -1 into SubstringOfText as a start throws
        /// ArgumentOutOfRangeException, so check ContainsText first.
        /// </summary>
        private static int IndexOfText(string text, string value) => text.IndexOf(value);
        private static int GetTextLength(string text) => text.Length;
        private static string SubstringOfText(string text, int start, int length) => text.Substring(start, length);
        private static bool DirectoryExists(string path) => Directory.Exists(path);
        /// <summary>
        /// Directory.GetFiles throws DirectoryNotFoundException for a missing folder, hence the
        /// DirectoryExists check. It matches only top-level files.
        /// </summary>
        private static string[] GetFilesMatching(string path, string pattern) => Directory.GetFiles(path, pattern);
        private static string ReadAllText(string path) => System.IO.File.ReadAllText(path);
        private static string ExtractAcfValueOn(OptimizeGamesV view, string content, string key) => view.ExtractAcfValue(content, key);
        private static bool IsEmptyValue(string value) => string.IsNullOrEmpty(value);
        /// <summary>
        /// Unlike TextEquals, the comparison mode is explicit, e.g. OrdinalIgnoreCase, so "Steam"
        /// matches "steam".
        /// </summary>
        private static bool TextEqualsWith(string first, string second, StringComparison comparison) => first.Equals(second, comparison);
        private static string JoinThree(string first, string second, string third) => first + second + third;
        /// <summary>
        /// Token extraction example: for text key "value" x and token ", IndexOfToken gives 4 and
        /// the start becomes 4 + GetTokenLength = 5. IndexOfTokenFrom from 5 gives 10, and
        /// SubstringOfToken(text, 5, 10 - 5) returns value.
        /// </summary>
        private static int IndexOfToken(string text, string token) => text.IndexOf(token);
        private static int GetTokenLength(string token) => token.Length;
        private static int IndexOfTokenFrom(string text, string token, int start) => text.IndexOf(token, start);
        private static string SubstringOfToken(string text, int start, int length) => text.Substring(start, length);
        /// <summary>
        /// Throws OperationCanceledException once cancellation is requested; calling it between
        /// folders stops a long search early.
        /// </summary>
        private static void ThrowIfCancelled(ref CancellationToken token) => token.ThrowIfCancellationRequested();
        private static string[] GetFilesInFolder(string path, string pattern) => Directory.GetFiles(path, pattern);
        /// <summary>
        /// Lists only immediate subfolders, so a deep search must recurse through FindFileOn,
        /// passing the same token down.
        /// </summary>
        private static string[] GetSubdirectories(string path) => Directory.GetDirectories(path);
        private static string FindFileOn(OptimizeGamesV view, string folder, string fileName, CancellationToken token) => view.FindFile(folder, fileName, token);
        /// <summary>
        /// An empty or null FindFile result means the file was not found in that branch.
        /// </summary>
        private static bool IsEmptyResult(string value) => string.IsNullOrEmpty(value);
        /// <summary>
        /// Only the message text is logged; the stack trace is dropped.
        /// </summary>
        private static string GetExceptionMessage(Exception exception) => exception.Message;
        private static string JoinMessage(string first, string second) => first + second;
        private static void WriteError(string message) => Console.WriteLine(message);

        /// <summary>
        /// Reads the view's currentURL field as it stands at call time.
        /// </summary>
        private static string GetCurrentUrl(OptimizeGamesV view) => view.currentURL;
        /// <summary>
        /// Passes the config path, two buttons and the SteamVR flag unchanged to Install_Fivem_MOD.
        /// </summary>
        private static void InstallFivemModOn(OptimizeGamesV view, string cfgPath, Button btnClose, Button btnCloseExtra, bool isSteamVR) => view.Install_Fivem_MOD(cfgPath, btnClose, btnCloseExtra, isSteamVR);
        private static void ClearFivemCacheOn(OptimizeGamesV view) => view.ClearFivem_cache();
    }
}
