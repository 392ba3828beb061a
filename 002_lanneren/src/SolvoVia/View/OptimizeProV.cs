/*
 * Gives the Pro optimization view named, static one-line access to its controls, its host fields
 * (such as _disposed, CPUlic, delay_time and the *_onoff flags), the App settings API, the profile
 * store and WPF primitives. Helpers are grouped by feature: the game-priority level combo,
 * checkbox toggles that write through App.SettingUse and then resync the active edit profile,
 * process-list editor windows, license gating with blur and lock overlays, fade animations, the
 * delay combo, and the CPU core panels with their debounced save timer. Every helper is private
 * static and takes the host or an element as an argument. The helpers keep no state of their own,
 * so anything that must persist lives on the host instance or in App.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using lanneren.Core;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using Path = System.IO.Path;
using lanneren.Engine;
using lanneren.Engine.Elements;
// ReSharper disable SpecifyStringComparison

namespace lanneren.SolvoVia.View
{
    public partial class OptimizeProV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        /// <summary>
        /// Builds a snapshot from whatever settings the given App holds at the moment of the call,
        /// through ProSettingsSnapshot.CaptureFromApp.
        /// </summary>
        private static lanneren.Engine.Management.ProSettingsSnapshot ProSnapshot(App app)
            => lanneren.Engine.Management.ProSettingsSnapshot.CaptureFromApp(app);

        /// <summary>
        /// Only assigns profile.Settings. Handing the profile to ProSettingsProfileStore is left to
        /// UpsertProProfile.
        /// </summary>
        private static void SetProSettings(lanneren.Engine.Management.ProSettingsProfile profile,
            lanneren.Engine.Management.ProSettingsSnapshot settings) => profile.Settings = settings;

        private static void UpsertProProfile(lanneren.Engine.Management.ProSettingsProfile profile)
            => lanneren.Engine.Management.ProSettingsProfileStore.Upsert(profile);

        private static bool IsProProfileDefault(lanneren.Engine.Management.ProSettingsProfile profile)
            => profile.IsDefault;

        /// <summary>
        /// Forwards the live App to ProSettingsProfileStore.SyncDefaultFromApp. IsProProfileDefault
        /// above reads profile.IsDefault, which lets callers tell the default profile apart.
        /// </summary>
        private static void SyncProDefaultFromApp(App app)
            => lanneren.Engine.Management.ProSettingsProfileStore.SyncDefaultFromApp(app);

        /// <summary>
        /// Application.Current is null when no WPF Application exists in the AppDomain.
        /// AppCurrentReal, CurrentAppInstance, CachedAppInstance and the other App* helpers read
        /// the same property again on each call; none of them keeps a copy.
        /// </summary>
        private static Application GetCurrentAppInstance()
            => Application.Current;

        /// <summary>
        /// Returns App.GamePriority_pro_level as stored. The helpers after it provide the pieces
        /// for matching a stored string against combo item Tags and selecting the matching index.
        /// </summary>
        private static string ProGamePriorityCanonical(App app)
            => app.GamePriority_pro_level;

        private static ComboBox ComboGamePriorityLevelFromHost(OptimizeProV host)
            => host.ComboGamePriorityLevel;

        private static ItemCollection ComboItemsColl(ItemsControl combo)
            => combo.Items;

        /// <summary>
        /// The ItemCollection indexer throws ArgumentOutOfRangeException outside 0..Count-1. With 3
        /// items, only indexes 0, 1 and 2 are valid, so bound loops with CollectionViewCount.
        /// </summary>
        private static object ComboItemAtIndex(ItemCollection items, int index)
            => items[index];

        /// <summary>
        /// Tag is typed object and may be null, so comparing it as text needs a cast or conversion
        /// at the call site.
        /// </summary>
        private static object FrameworkTag(FrameworkElement el)
            => el.Tag;

        /// <summary>
        /// Calls Equals on a, so a null a throws NullReferenceException, while a null b just yields
        /// false. The caller picks the mode; with OrdinalIgnoreCase, "High" equals "high".
        /// </summary>
        private static bool StringEqualsCi(string a, string b, StringComparison cmp)
            => a.Equals(b, cmp);

        /// <summary>
        /// Setting -1 clears the selection. A changed index raises SelectionChanged even when the
        /// change comes from code, so the combo's own handlers run too.
        /// </summary>
        private static void SelectorSetIndex(Selector selector, int index)
            => selector.SelectedIndex = index;

        private static ItemCollection ItemsCollectionFor(ItemsControl itemsControl)
            => itemsControl.Items;

        /// <summary>
        /// Accepts an ItemCollection because it derives from CollectionView. Count counts the items
        /// in the view, after any filter.
        /// </summary>
        private static int CollectionViewCount(CollectionView view)
            => view.Count;

        /// <summary>
        /// Each toggle feature gets a set of helpers: fetch its checkbox, read IsChecked, unbox it,
        /// read the host's matching *_onoff field, write the value through App.SettingUse, and call
        /// SyncActiveEditProfileFromApp so the edited profile mirrors App.
        /// </summary>
        private static CheckBox FocusAssistProCheckbox(OptimizeProV host)
            => host.FocusAssist_pro_new;

        /// <summary>
        /// Returns bool? because a three-state toggle can be indeterminate.
        /// </summary>
        private static bool? ToggleChecked(System.Windows.Controls.Primitives.ToggleButton toggle)
            => toggle.IsChecked;

        /// <summary>
        /// GetValueOrDefault maps true to true, false to false and null to false, so an
        /// indeterminate box counts as unchecked. The caller's variable is passed by ref but is not
        /// changed.
        /// </summary>
        private static bool Unbox(ref bool? boxed) => boxed.GetValueOrDefault();

        private static Application AppCurrentReal() => System.Windows.Application.Current;

        private static bool FocusAssistProOnOff(OptimizeProV host)
            => host.FocusAssist_pro_onoff;

        /// <summary>
        /// Passes key and value straight to App.SettingUse. The key string comes entirely from the
        /// caller.
        /// </summary>
        private static void SyncProSettingUse(App app, string key, bool value)
            => app.SettingUse(key, value);

        /// <summary>
        /// SyncActiveEditFromApp, SyncActiveEditProfileFromApp, SyncSuspendSubDefaults,
        /// SyncMainActiveEdit, SyncActiveEditProfileFromAppZoom and DelayFrameSubSyncFromMain all
        /// call the same host method, whatever their names say.
        /// </summary>
        private static void SyncActiveEditFromApp(OptimizeProV host)
            => host.SyncActiveEditProfileFromApp();

        private static CheckBox GamePriorityProCheckbox(OptimizeProV host)
            => host.GamePriority_pro_new;

        private static bool? ToggleCheckedNullable(System.Windows.Controls.Primitives.ToggleButton toggle)
            => toggle.IsChecked;

        private static bool UnboxNullable(ref bool? boxed) => boxed.GetValueOrDefault();

        private static Application CurrentAppInstance() => System.Windows.Application.Current;

        private static bool GamePriorityProOnOff(OptimizeProV host)
            => host.GamePriority_pro_onoff;

        private static void SyncGamePriorityProSettingUse(App app, string key, bool value)
            => app.SettingUse(key, value);

        /// <summary>
        /// The panel returned here is shown or hidden through SetGamePriorityOptionsVisible.
        /// </summary>
        private static StackPanel GamePriorityProOptionsPanel(OptimizeProV host)
            => host.GamePriority_OptionsPanel;

        /// <summary>
        /// Forwards both bools to SetOptionSubPanelVisible in the order (visible, collapse). Both
        /// are bool, so swapping them at a call site still compiles but changes the effect.
        /// </summary>
        private static void SetGamePriorityOptionsVisible(UIElement element, bool visible, bool collapse)
            => SetOptionSubPanelVisible(element, visible, collapse);

        private static void SyncActiveEditProfileFromApp(OptimizeProV host)
            => host.SyncActiveEditProfileFromApp();

        private static ComboBox GamePriorityLevelCombo(OptimizeProV host)
            => host.ComboGamePriorityLevel;

        /// <summary>
        /// SelectedItem is null when nothing is selected. FrameworkTagOf needs the item cast to a
        /// FrameworkElement, such as a ComboBoxItem, first.
        /// </summary>
        private static object SelectorSelectedItem(Selector selector)
            => selector.SelectedItem;

        private static object FrameworkTagOf(FrameworkElement el)
            => el.Tag;

        private static Application AppCurrentForLevel() => System.Windows.Application.Current;

        /// <summary>
        /// Hands key and value to App.SettingStringSave, so values such as a selected level tag are
        /// stored as strings.
        /// </summary>
        private static void SaveProSettingString(App app, string key, string value)
            => app.SettingStringSave(key, value);

        private static void SyncSuspendSubDefaults(OptimizeProV host)
            => host.SyncActiveEditProfileFromApp();

        /// <summary>
        /// Returns a new window on every call. SetProcessListMode sets its Mode before it is shown.
        /// </summary>
        private static lanneren.Engine.Windows.ProProcessListWindow NewProcessListWindow()
            => new lanneren.Engine.Windows.ProProcessListWindow();

        private static void SetProcessListMode(lanneren.Engine.Windows.ProProcessListWindow window,
            lanneren.Engine.Windows.ProProcessListMode mode) => window.Mode = mode;

        /// <summary>
        /// Subscribe before ShowWindow: Show is modeless and returns at once, so the Closed handler
        /// is where follow-up work runs. A fresh window per call means handlers never pile up on
        /// one instance.
        /// </summary>
        private static void AttachWindowClosed(Window window, EventHandler handler) => window.Closed += handler;

        private static void ShowWindow(Window window) => window.Show();

        /// <summary>
        /// Goes by the member returned: this set reads MmcssGames_pro_new and MmcssGames_pro_onoff
        /// and writes through App.SettingUse.
        /// </summary>
        private static CheckBox ServicesProCheckbox(OptimizeProV host)
            => host.MmcssGames_pro_new;

        private static bool? ToggleCheckedGlobal(System.Windows.Controls.Primitives.ToggleButton toggle)
            => toggle.IsChecked;

        private static bool UnboxGlobal(ref bool? boxed) => boxed.GetValueOrDefault();

        private static Application CachedAppInstance() => System.Windows.Application.Current;

        private static bool ServicesProOnOff(OptimizeProV host)
            => host.MmcssGames_pro_onoff;

        private static void SyncGlobalProSettingUse(App app, string key, bool value)
            => app.SettingUse(key, value);

        private static void SyncMainActiveEdit(OptimizeProV host)
            => host.SyncActiveEditProfileFromApp();

        /// <summary>
        /// This set returns the KernelTimer_SkipList_new checkbox, the KernelTimer_SkipList_onoff
        /// flag and the KernelTimerSkipList_EditBtn button. The button's visibility goes through
        /// SetKernelTimerOptionVisible.
        /// </summary>
        private static CheckBox GpuPreferenceProCheckbox(OptimizeProV host)
            => host.KernelTimer_SkipList_new;

        private static bool? ToggleCheckedZoom(System.Windows.Controls.Primitives.ToggleButton toggle)
            => toggle.IsChecked;

        private static bool UnboxZoom(ref bool? boxed) => boxed.GetValueOrDefault();

        private static Application CurrentAppInstanceZoom() => System.Windows.Application.Current;

        private static bool GpuPreferenceProOnOff(OptimizeProV host)
            => host.KernelTimer_SkipList_onoff;

        private static void SyncGpuSubDefaults(App app, string key, bool value)
            => app.SettingUse(key, value);

        private static Button GpuPreferenceProEditButton(OptimizeProV host)
            => host.KernelTimerSkipList_EditBtn;

        private static void SetKernelTimerOptionVisible(UIElement element, bool visible, bool collapse)
            => SetOptionSubPanelVisible(element, visible, collapse);

        private static void SyncActiveEditProfileFromAppZoom(OptimizeProV host)
            => host.SyncActiveEditProfileFromApp();

        /// <summary>
        /// Several helpers here return members already reachable above. GamePriorityOptionsPanelOf
        /// returns GamePriority_OptionsPanel, and SuspendListProOnOffField returns
        /// GamePriority_pro_onoff. SuspendListProEditButton and SuspendListProOnOff return the
        /// kernel-timer skip-list button and flag.
        /// </summary>
        private static StackPanel GamePriorityOptionsPanelOf(OptimizeProV host)
            => host.GamePriority_OptionsPanel;

        private static bool SuspendListProOnOffField(OptimizeProV host)
            => host.GamePriority_pro_onoff;

        private static void SetGamePriorityPanelVisible(UIElement element, bool visible, bool collapse)
            => SetOptionSubPanelVisible(element, visible, collapse);

        private static Button SuspendListProEditButton(OptimizeProV host)
            => host.KernelTimerSkipList_EditBtn;

        private static bool SuspendListProOnOff(OptimizeProV host)
            => host.KernelTimer_SkipList_onoff;

        private static void SetSuspendOptionVisible(UIElement element, bool visible, bool collapse)
            => SetOptionSubPanelVisible(element, visible, collapse);

        /// <summary>
        /// The suspend, custom-detect and excludes lists each pair an edit button with the host
        /// flag that can drive its visibility. These are suspend_list_onoff, CustomDetectListPro
        /// and excludes_list_onoff.
        /// </summary>
        private static Button SuspendListEditButton(OptimizeProV host)
            => host.SuspendList_EditBtn;

        private static bool SuspendListOnOff(OptimizeProV host)
            => host.suspend_list_onoff;

        private static Button CustomDetectListEditButton(OptimizeProV host)
            => host.CustomDetectList_EditBtn;

        private static bool CustomDetectListProOnOff(OptimizeProV host)
            => host.CustomDetectListPro;

        private static Button ExcludesListEditButton(OptimizeProV host)
            => host.ExcludesList_EditBtn;

        private static bool ExcludesListOnOff(OptimizeProV host)
            => host.excludes_list_onoff;

        /// <summary>
        /// Reads host._disposed, so work queued through the dispatcher can test it before touching
        /// controls.
        /// </summary>
        private static bool DisposedFlag(OptimizeProV host)
            => host._disposed;

        private static Dispatcher DispatcherOf(DispatcherObject obj)
            => obj.Dispatcher;

        /// <summary>
        /// CheckAccess is true only on the thread that owns the dispatcher. When it is false,
        /// controls must not be touched directly and the work goes through DispatcherBeginInvoke.
        /// </summary>
        private static bool DispatcherCheckAccess(Dispatcher dispatcher)
            => dispatcher.CheckAccess();

        /// <summary>
        /// Returns the shared zero-length array. Passed as args, it invokes the delegate with no
        /// parameters, so the delegate must take none.
        /// </summary>
        private static object[] EmptyArgs() => Array.Empty<object>();

        /// <summary>
        /// BeginInvoke queues the delegate at Normal priority and returns at once. The delegate
        /// runs later on the dispatcher thread, by which point the host may already be disposed.
        /// </summary>
        private static DispatcherOperation DispatcherBeginInvoke(Dispatcher dispatcher, Delegate method, object[] args)
            => dispatcher.BeginInvoke(method, args);

        private static Application AppCurrentForLicense() => System.Windows.Application.Current;

        /// <summary>
        /// license_type is compared with StringEquals, which uses ==. That comparison is ordinal,
        /// case-sensitive and null-safe: null == null is true, and "Pro" does not equal "pro".
        /// </summary>
        private static string AppLicenseType(App app)
            => app.license_type;

        private static bool StringEquals(string a, string b)
            => a == b;

        private static StackPanel LicenseProPanel(OptimizeProV host)
            => host.LicensePro;

        /// <summary>
        /// Collapsed removes the panel from layout, while Hidden keeps its space reserved.
        /// </summary>
        private static void SetLicensePanelVisibility(UIElement element, Visibility visibility)
            => element.Visibility = visibility;

        private static StackPanel NotInLicenseBasicPanel(OptimizeProV host)
            => host.NotInLicenseBasic;

        private static void UpdateTrialButtonView(OptimizeProV host)
            => host.UpdateTrialBTNView();

        /// <summary>
        /// The borders, checkboxes and panels returned below are enabled or disabled together
        /// through the SetElementEnabled-style helpers. IsEnabled false also disables every
        /// descendant, because WPF propagates it down the tree.
        /// </summary>
        private static Border DelayOptiBorder(OptimizeProV host)
            => host.DelayOpti_Border_1;

        private static void SetElementEnabled(UIElement element, bool enabled)
            => element.IsEnabled = enabled;

        private static CheckBox CriticalButtonCheckbox(OptimizeProV host)
            => host.CriticalButton_new;

        private static void SetCheckboxEnabled(UIElement element, bool enabled)
            => element.IsEnabled = enabled;

        private static CheckBox ExplorerExeCheckbox(OptimizeProV host)
            => host.BtnExplorer_exe_new;

        private static CheckBox ExplorerExeMaskCheckbox(OptimizeProV host)
            => host.BtnExplorer_exe_mask_new;

        private static CheckBox AffinityProCheckbox(OptimizeProV host)
            => host.Afinity_pro_new;

        private static CheckBox KernelTimerHighFreqCheckbox(OptimizeProV host)
            => host.KernelTimer_High_Freq;

        private static ItemsControl BackgroundCpuPanelOf(OptimizeProV host)
            => host.BackgroundCpuPanel;

        private static void SetPanelEnabled(UIElement element, bool enabled)
            => element.IsEnabled = enabled;

        private static ItemsControl GameCpuPanelOf(OptimizeProV host)
            => host.GameCpuPanel;

        /// <summary>
        /// The lock content, overlay buttons and running hint are three parallel groups (Basic,
        /// System, Cores). Content is blurred through SetProLockContentBlur, and overlays and the
        /// hint are switched through Visibility.
        /// </summary>
        private static StackPanel ProLockContentBasic(OptimizeProV host)
            => host.ProLockContent_Basic;

        private static void ApplyProLockBlur(UIElement element, bool blurred)
            => SetProLockContentBlur(element, blurred);

        private static StackPanel ProLockContentSystem(OptimizeProV host)
            => host.ProLockContent_System;

        private static Border ProLockContentCores(OptimizeProV host)
            => host.ProLockContent_Cores;

        private static void ApplyProLockCoresBlur(UIElement element, bool blurred)
            => SetProLockContentBlur(element, blurred);

        private static Button ProLockOverlayBasic(OptimizeProV host)
            => host.ProLockOverlay_Basic;

        private static void SetProLockOverlayVisibilityResult(UIElement element, Visibility visibility)
            => element.Visibility = visibility;

        private static Button ProLockOverlaySystem(OptimizeProV host)
            => host.ProLockOverlay_System;

        private static Button ProLockOverlayCores(OptimizeProV host)
            => host.ProLockOverlay_Cores;

        private static TextBlock ProRunningLockHintText(OptimizeProV host)
            => host.ProRunningLockHint;

        private static void SetLockHintVisibility(UIElement element, Visibility visibility)
            => element.Visibility = visibility;

        /// <summary>
        /// A new BlurEffect starts at Radius 5 with RenderingBias Performance. SetBlurRadius and
        /// SetBlurRenderingBias override these, and Quality renders smoother at higher cost.
        /// </summary>
        private static BlurEffect NewBlurEffect() => new BlurEffect();

        private static void SetBlurRadius(BlurEffect effect, double radius)
            => effect.Radius = radius;

        private static void SetBlurRenderingBias(BlurEffect effect, RenderingBias bias)
            => effect.RenderingBias = bias;

        /// <summary>
        /// Assigning null removes the effect, which is how an element is unblurred.
        /// AssignElementEffect does exactly the same thing.
        /// </summary>
        private static void SetElementEffect(UIElement element, Effect effect)
            => element.Effect = effect;

        private static void AssignElementEffect(UIElement element, Effect effect)
            => element.Effect = effect;

        private static System.Windows.Controls.Primitives.ToggleButton OptimizeProToggle(OptimizeProV host)
            => host.BtnOptimizePro_New;

        private static bool? ToggleCheckedOptimize(System.Windows.Controls.Primitives.ToggleButton toggle)
            => toggle.IsChecked;

        private static bool UnboxOptimize(ref bool? boxed) => boxed.GetValueOrDefault();

        /// <summary>
        /// Boxing a bool? that has a value yields a boxed bool, not a boxed Nullable, so the result
        /// unboxes as (bool). NewNullableInt behaves the same way for int.
        /// </summary>
        private static object NewNullableBool(bool value) => new bool?(value);

        /// <summary>
        /// Assigning IsChecked raises Checked, Unchecked or Indeterminate, so code that sets it
        /// also runs the toggle's handlers.
        /// </summary>
        private static void SetToggleChecked(System.Windows.Controls.Primitives.ToggleButton toggle, bool? value)
            => toggle.IsChecked = value;

        /// <summary>
        /// Calls the host's click handler directly with an existing sender and event args, so the
        /// same logic can run from code.
        /// </summary>
        private static void InvokeOptimizeProFsYesNot(OptimizeProV host, object sender, RoutedEventArgs e)
            => host.BtnOptimizeProFS_Yes_Not(sender, e);

        private static DependencyProperty OpacityPropertyOf() => UIElement.OpacityProperty;

        /// <summary>
        /// With the default FillBehavior HoldEnd, the final animated value keeps overriding the
        /// property, so SetElementOpacity has no visible effect until the animation is removed.
        /// Passing null as the animation removes it.
        /// </summary>
        private static void BeginElementAnimation(UIElement element, DependencyProperty property, AnimationTimeline animation)
            => element.BeginAnimation(property, animation);

        private static void SetElementVisibility(UIElement element, Visibility visibility)
            => element.Visibility = visibility;

        private static void SetElementOpacity(UIElement element, double opacity)
            => element.Opacity = opacity;

        private static Visibility ElementVisibility(UIElement element)
            => element.Visibility;

        /// <summary>
        /// While an animation is active or held, Opacity returns the animated value, not the last
        /// value set locally.
        /// </summary>
        private static double ElementOpacity(UIElement element)
            => element.Opacity;

        private static TimeSpan Milliseconds(double value) => TimeSpan.FromMilliseconds(value);

        /// <summary>
        /// The explicit conversion wraps a finite span; for example, Milliseconds(250) becomes a
        /// 0.25-second Duration.
        /// </summary>
        private static Duration ToDuration(TimeSpan span) => (Duration)span;

        /// <summary>
        /// Animates from the first value to the second over the duration; for example, (0, 1, 250
        /// ms) fades an element in over a quarter second.
        /// </summary>
        private static DoubleAnimation NewDoubleAnimation(double from, double to, Duration duration)
            => new DoubleAnimation(from, to, duration);

        /// <summary>
        /// A new QuadraticEase defaults to EaseOut. SetEasingMode switches it to EaseIn or
        /// EaseInOut when needed.
        /// </summary>
        private static QuadraticEase NewQuadraticEase() => new QuadraticEase();

        private static void SetEasingMode(EasingFunctionBase easing, EasingMode mode)
            => easing.EasingMode = mode;

        private static void SetEasingFunction(DoubleAnimation animation, IEasingFunction easing)
            => animation.EasingFunction = easing;

        private static void BeginFadeAnimation(UIElement element, DependencyProperty property, AnimationTimeline animation)
            => element.BeginAnimation(property, animation);

        /// <summary>
        /// Completed fires when the timeline finishes. Visibility changes that must wait for a
        /// fade-out go in this handler rather than right after BeginAnimation.
        /// </summary>
        private static void AttachCompleted(Timeline timeline, EventHandler handler) => timeline.Completed += handler;

        /// <summary>
        /// Each call creates a new optimizePRO. EnsureKernelTimerSkipDefaults then runs on that
        /// instance only.
        /// </summary>
        private static optimizePRO NewOptimizePro() => new optimizePRO();

        private static void EnsureKernelTimerSkipDefaults(optimizePRO optimizer)
            => optimizer.EnsureKernelTimerSkipDefaults();

        /// <summary>
        /// Kernel-timer list editor: the same create, set Mode, attach Closed, Show pattern as
        /// NewProcessListWindow, with a new window each time.
        /// </summary>
        private static lanneren.Engine.Windows.ProProcessListWindow NewKernelTimerListWindow()
            => new lanneren.Engine.Windows.ProProcessListWindow();

        private static void SetKernelTimerListMode(lanneren.Engine.Windows.ProProcessListWindow window,
            lanneren.Engine.Windows.ProProcessListMode mode) => window.Mode = mode;

        private static void AttachKernelTimerListClosed(Window window, EventHandler handler) => window.Closed += handler;

        private static void ShowKernelTimerList(Window window) => window.Show();

        private static int DelayTime(OptimizeProV host)
            => host.delay_time;

        private static ComboBox ComboDelayTimeProOf(OptimizeProV host)
            => host.ComboDelayTimePro;

        /// <summary>
        /// Setting -1 clears the delay combo's selection. Any change raises SelectionChanged.
        /// </summary>
        private static void SetDelaySelectedIndex(Selector selector, int index)
            => selector.SelectedIndex = index;

        private static bool OptimizeProEnabled(OptimizeProV host)
            => host.optimizePro;

        private static ComboBox DelayTimeCombo(OptimizeProV host)
            => host.ComboDelayTimePro;

        /// <summary>
        /// IsLoaded is false until the first Loaded event. SelectionChanged can fire during XAML
        /// initialization, before that, so testing it lets a handler skip saving.
        /// </summary>
        private static bool IsElementLoaded(FrameworkElement element)
            => element.IsLoaded;

        private static object DelaySelectedItem(Selector selector)
            => selector.SelectedItem;

        /// <summary>
        /// Returns -1 when nothing is selected.
        /// </summary>
        private static int DelaySelectedIndex(Selector selector)
            => selector.SelectedIndex;

        private static Application AppCurrentForDelay() => System.Windows.Application.Current;

        /// <summary>
        /// Formats the int for SaveDelaySetting, which stores strings; for example, 3 becomes "3".
        /// The ref leaves the caller's value unchanged.
        /// </summary>
        private static string IntToString(ref int value) => value.ToString();

        private static void SaveDelaySetting(App app, string key, string value)
            => app.SettingStringSave(key, value);

        private static void DelayFrameSubSyncFromMain(OptimizeProV host)
            => host.SyncActiveEditProfileFromApp();

        private static bool CpuLicensed(OptimizeProV host)
            => host.CPUlic;

        private static bool CpuCoresUiReady(OptimizeProV host)
            => host._cpuCoresUiReady;

        /// <summary>
        /// Counts logical processors, so a 4-core CPU with two threads per core reports 8.
        /// RangeOf(0, 8) then yields indexes 0 to 7, and CoreIndexToString plus ConcatStrings can
        /// build one label per index.
        /// </summary>
        private static int ProcessorCount() => Environment.ProcessorCount;

        private static List<string> NewStringList() => new List<string>();

        private static string CoreIndexToString(ref int value) => value.ToString();

        private static string ConcatStrings(string a, string b) => a + b;

        private static void AddString(List<string> list, string value) => list.Add(value);

        private static ItemsControl BackgroundCpuPanelForLabels(OptimizeProV host)
            => host.BackgroundCpuPanel;

        /// <summary>
        /// Replacing ItemsSource regenerates every container, so toggles found earlier belong to
        /// the old items. While ItemsSource is set, Items cannot be modified directly.
        /// </summary>
        private static void SetItemsSource(ItemsControl itemsControl, System.Collections.IEnumerable source)
            => itemsControl.ItemsSource = source;

        private static ItemsControl GameCpuPanelForLabels(OptimizeProV host)
            => host.GameCpuPanel;

        /// <summary>
        /// The JSON comes from UserDataVault and may be blank. IsBlank returns true for null, empty
        /// or whitespace-only text.
        /// </summary>
        private static string ReadCpuCoresJson()
            => lanneren.Engine.Management.UserDataVault.ReadCpuCoresJson();

        private static IEnumerable<int> RangeOf(int start, int count) => Enumerable.Range(start, count);

        private static List<int> ToIntList(IEnumerable<int> values) => values.ToList();

        private static int MaxOf(int a, int b) => Math.Max(a, b);

        private static bool IsBlank(string value) => string.IsNullOrWhiteSpace(value);

        /// <summary>
        /// System.Text.Json throws ArgumentNullException for null input and JsonException for
        /// malformed text, and it returns null for the literal "null". Test IsBlank before calling
        /// and null-check the result.
        /// </summary>
        private static CpuCoreSettings DeserializeCpuCoreSettings(string json, System.Text.Json.JsonSerializerOptions options)
            => System.Text.Json.JsonSerializer.Deserialize<CpuCoreSettings>(json, options);

        /// <summary>
        /// BackgroundCoresOf and SavedBackgroundCores read the same property, as do GameCoresOf and
        /// SavedGameCores.
        /// </summary>
        private static List<int> BackgroundCoresOf(CpuCoreSettings settings)
            => settings.BackgroundCores;

        private static int IntListCount(List<int> list) => list.Count;

        private static object NewNullableInt(int value) => new int?(value);

        /// <summary>
        /// GetValueOrDefault turns a missing value into 0. Check NullableIntHasValue first when 0
        /// is a real core index.
        /// </summary>
        private static int NullableIntValue(ref int? value) => value.GetValueOrDefault();

        private static bool NullableIntHasValue(ref int? value) => value.HasValue;

        private static List<int> SavedBackgroundCores(CpuCoreSettings settings)
            => settings.BackgroundCores;

        private static List<int> GameCoresOf(CpuCoreSettings settings)
            => settings.GameCores;

        private static List<int> SavedGameCores(CpuCoreSettings settings)
            => settings.GameCores;

        private static void ApplySelectedCores(OptimizeProV host, ItemsControl panel, List<int> cores)
            => host.SetSelectedCores(panel, cores);

        /// <summary>
        /// The field may still be null before a timer is made. NewDispatcherTimer binds to the
        /// current thread's dispatcher, so it must be created on the UI thread, and Tick then runs
        /// there.
        /// </summary>
        private static DispatcherTimer CpuSaveDebounceTimer(OptimizeProV host)
            => host._cpuSaveDebounceTimer;

        private static DispatcherTimer NewDispatcherTimer() => new DispatcherTimer();

        private static TimeSpan DebounceInterval(double value) => TimeSpan.FromMilliseconds(value);

        private static void SetTimerInterval(DispatcherTimer timer, TimeSpan interval)
            => timer.Interval = interval;

        private static EventHandler CpuSaveDebounceTickHandler(OptimizeProV host)
            => host._cpuSaveDebounceTickHandler;

        /// <summary>
        /// Each call adds one more subscription, so attaching twice makes every tick run the
        /// handler twice. Attach once, when the timer is created.
        /// </summary>
        private static void AttachTimerTick(DispatcherTimer timer, EventHandler handler) => timer.Tick += handler;

        private static bool CpuLicensedForReset(OptimizeProV host)
            => host.CPUlic;

        private static int ProcessorCountForReset() => Environment.ProcessorCount;

        private static ItemsControl BackgroundCpuPanelForReset(OptimizeProV host)
            => host.BackgroundCpuPanel;

        private static System.Collections.IEnumerable ItemsSourceOf(ItemsControl itemsControl)
            => itemsControl.ItemsSource;

        private static IEnumerable<int> RangeForReset(int start, int count) => Enumerable.Range(start, count);

        /// <summary>
        /// Select is lazy. ToStringList materializes the labels so ItemsSource gets a fixed list;
        /// for example, Range(0, 4) gives four labels.
        /// </summary>
        private static IEnumerable<string> SelectLabels(IEnumerable<int> values, Func<int, string> selector)
            => values.Select(selector);

        private static List<string> ToStringList(IEnumerable<string> values) => values.ToList();

        private static void SetItemsSourceForReset(ItemsControl itemsControl, System.Collections.IEnumerable source)
            => itemsControl.ItemsSource = source;

        private static ItemsControl GameCpuPanelForReset(OptimizeProV host)
            => host.GameCpuPanel;

        private static List<int> ToIntListForReset(IEnumerable<int> values) => values.ToList();

        private static int MaxForReset(int a, int b) => Math.Max(a, b);

        private static void ApplySelectedCoresForReset(OptimizeProV host, ItemsControl panel, List<int> cores)
            => host.SetSelectedCores(panel, cores);

        private static DispatcherTimer CpuSaveDebounceTimerForReset(OptimizeProV host)
            => host._cpuSaveDebounceTimer;

        /// <summary>
        /// Stop followed by Start restarts the full interval. With a 500 ms interval, changes at 0
        /// ms and 300 ms produce a single Tick at 800 ms.
        /// </summary>
        private static void StopTimer(DispatcherTimer timer) => timer.Stop();

        private static void StartTimer(DispatcherTimer timer) => timer.Start();

        /// <summary>
        /// Checking and unchecking a core both refresh game-core interactivity and then restart the
        /// save timer, so several quick clicks end in one save.
        /// </summary>
        private static void UpdateGameCoresInteractivityFor(OptimizeProV host, object sender)
            => host.UpdateGameCoresInteractivity(sender);

        private static void RestartCpuSaveTimer(OptimizeProV host)
            => host.RestartSaveTimer();

        private static void UpdateGameCoresInteractivityOnUncheck(OptimizeProV host, object sender)
            => host.UpdateGameCoresInteractivity(sender);

        private static void RestartCpuSaveTimerOnUncheck(OptimizeProV host)
            => host.RestartSaveTimer();

        private static DispatcherTimer CpuSaveDebounceTimerForRestart(OptimizeProV host)
            => host._cpuSaveDebounceTimer;

        private static void StopTimerForRestart(DispatcherTimer timer) => timer.Stop();

        private static void StartTimerForRestart(DispatcherTimer timer) => timer.Start();

        private static ItemsControl FindParentItemsControl(DependencyObject child)
            => FindParent<ItemsControl>(child);

        /// <summary>
        /// Name compared with NameEquals, which is ordinal and null-safe, lets a handler tell which
        /// x:Name'd panel owns the clicked toggle.
        /// </summary>
        private static string ElementName(FrameworkElement element)
            => element.Name;

        private static bool NameEquals(string a, string b) => a == b;

        private static List<System.Windows.Controls.Primitives.ToggleButton> NewToggleList()
            => new List<System.Windows.Controls.Primitives.ToggleButton>();

        private static ItemContainerGenerator ContainerGeneratorOf(ItemsControl itemsControl)
            => itemsControl.ItemContainerGenerator;

        /// <summary>
        /// ContainerFromIndex returns null when no container exists yet for that index, such as
        /// before layout or under virtualization, so FindToggleChild can receive null.
        /// </summary>
        private static DependencyObject ContainerAt(ItemContainerGenerator generator, int index)
            => generator.ContainerFromIndex(index);

        private static System.Windows.Controls.Primitives.ToggleButton FindToggleChild(DependencyObject parent)
            => FindVisualChild<System.Windows.Controls.Primitives.ToggleButton>(parent);

        private static void AddToggle(List<System.Windows.Controls.Primitives.ToggleButton> list,
            System.Windows.Controls.Primitives.ToggleButton toggle) => list.Add(toggle);

        private static bool? ToggleCheckedCore(System.Windows.Controls.Primitives.ToggleButton toggle)
            => toggle.IsChecked;

        private static bool UnboxCore(ref bool? boxed) => boxed.GetValueOrDefault();

        private static ItemCollection ItemsOf(ItemsControl itemsControl)
            => itemsControl.Items;

        private static int ItemsCount(CollectionView view)
            => view.Count;

        private static int ToggleCount(List<System.Windows.Controls.Primitives.ToggleButton> list)
            => list.Count;

        /// <summary>
        /// Indexes the list directly, so index must stay below ToggleCount. That count can be
        /// smaller than ItemsCount when some containers were missing.
        /// </summary>
        private static System.Windows.Controls.Primitives.ToggleButton ToggleAt(
            List<System.Windows.Controls.Primitives.ToggleButton> list, int index) => list[index];

        private static void SetToggleEnabled(UIElement element, bool enabled)
            => element.IsEnabled = enabled;

        /// <summary>
        /// Returns the struct enumerator. Adding or removing toggles while it is in use throws
        /// InvalidOperationException on the next MoveNext.
        /// </summary>
        private static List<System.Windows.Controls.Primitives.ToggleButton>.Enumerator ToggleEnumerator(
            List<System.Windows.Controls.Primitives.ToggleButton> list) => list.GetEnumerator();
    }
}
