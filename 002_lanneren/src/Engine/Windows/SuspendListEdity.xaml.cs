/*
 * Edits a user list of extra processes, either the pause list or the close list, chosen once by
 * Kind. The left picker shows running processes grouped by name with RAM and PID. The right side
 * shows the saved list read from the optimizePRO store. ClassifyPickerSkip merges server levels,
 * local skip rules and catalog targets into one kind per name, and that kind drives the badges,
 * the hiding and the confirm dialog shown before an add. The constructor applies the vault catalog
 * first, then starts the server fetch and a process scan at the same time. The flag _closed and
 * the counter _pickerLoadGen stop async work from touching the UI after close or after a newer
 * load; kill mode adds per-row relaunch settings and an ask-toast checkbox kept in step with App.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Windows.Graphics;
using lanneren.Models;
using lanneren.Services;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Management;
using LangTexts = lanneren.Core.LangExtension;

namespace lanneren.Engine.Windows
{
    public sealed partial class SuspendListEdity : AppWindowBase
    {
        /// <summary>
        /// Set first thing in OnClosed; every await continuation and icon fill checks it so nothing
        /// writes to the UI after the window is gone.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// True while BindHideDefaultsSwitch writes the stored value into the switch;
        /// HideDefaultsSwitch_Toggled returns early while it is set, so loading the value neither
        /// saves it back nor starts a reload.
        /// </summary>
        private bool _hideDefaultsSync;
        /// <summary>
        /// True while SyncAskToastBoxFromApp sets the checkbox, so the click handler and
        /// OnProSettingsUiChanged do not echo that value back to App.
        /// </summary>
        private bool _askToastSync;
        private bool _pickerSortAsc;
        /// <summary>
        /// Incremented at the start of each LoadProcessesAsync. A load whose number is no longer
        /// current throws its result away, so when a refresh, a switch toggle and the post-fetch
        /// reload overlap, only the newest one fills the picker.
        /// </summary>
        private int _pickerLoadGen;
        /// <summary>
        /// Running total of saved entries removed as catalog overlaps across every reload while
        /// this window is open. For example, 2 dropped at the vault load plus 1 after the server
        /// fetch makes the hint show 3.
        /// </summary>
        private int _catalogDroppedThisOpen;

        /// <summary>
        /// Kill and freeze windows keep the switch under separate setting keys, so each mode
        /// remembers its own state.
        /// </summary>
        private string HideDefaultsSettingKey =>
            IsKillMode ? "KillHideDefaultProcesses" : "FreezeHideDefaultProcesses";

        /// <summary>
        /// Fixed at construction; every mode-dependent branch reads it through IsKillMode.
        /// </summary>
        public ProcessAddonListKind Kind { get; }

        /// <summary>
        /// With no argument the window opens on the freeze (pause) list.
        /// </summary>
        public SuspendListEdity()
            : this(ProcessAddonListKind.Freeze)
        {
        }
        /// <summary>
        /// Backing rows for the left picker. Each finished LoadProcessesAsync replaces the whole
        /// collection. The ListView is given a new filtered and sorted copy, so changes here show
        /// only after ApplyFilter runs.
        /// </summary>
        private ObservableCollection<ProcessListEntryItem> _allProcesses = new ObservableCollection<ProcessListEntryItem>();
        /// <summary>
        /// Rows of the saved list for either mode. LoadSuspendListFromStore rebuilds it, and add
        /// and remove edit it in place; like the picker, the view gets a filtered copy.
        /// </summary>
        private ObservableCollection<ProcessListEntryItem> _processesToSuspend = new ObservableCollection<ProcessListEntryItem>();
        /// <summary>
        /// Names the server flags as excluded: every name from the levels call plus the plain
        /// exclude call. These names are hidden while the switch is on; with the switch off, a name
        /// that has no other class gets the NotRecommended badge.
        /// </summary>
        private readonly HashSet<string> _apiPickerExcludes = ProcessSkipLists.NewNameSet();
        /// <summary>
        /// Names on the active catalog, first from the vault and then from the server, minus the
        /// local catalog skip names. A name here classifies as Catalog, cannot be added, and is
        /// dropped from the saved list.
        /// </summary>
        private readonly HashSet<string> _apiCatalogTargets = ProcessSkipLists.NewNameSet();
        /// <summary>
        /// Server-assigned skip level per process name, looked up case-insensitively by
        /// ClassifyPickerSkip.
        /// </summary>
        private readonly Dictionary<string, ProcessSkipKind> _apiSkipLevels =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The picker starts sorted by RAM with _pickerSortAsc false, so the largest users come
        /// first.
        /// </summary>
        private ProcessListSortKey _pickerSortKey = ProcessListSortKey.Ram;
        /// <summary>
        /// The saved list starts in Index order ascending, which is the order the entries were
        /// added.
        /// </summary>
        private ProcessListSortKey _savedSortKey = ProcessListSortKey.Index;
        private bool _savedSortAsc = true;

        /// <summary>
        /// Sets up fixed-size chrome, wires the mode-specific events, then loads the data. The
        /// order below matters because each load reads state set by the step before it.
        /// </summary>
        public SuspendListEdity(ProcessAddonListKind kind)
        {
            Kind = kind;
            this.InitializeComponent();
            this.UsePopupDialogChrome();
            this.SetTitleBar(TitleBar);
            // The kill window is 60 wider; only kill mode shows the relaunch header and row
            // controls.
            SetSize(IsKillMode ? 1140 : 1080, 860);
            CenterOnScreen();
            // The window stays at its set size: resizing and maximizing are turned off on the
            // overlapped presenter.
            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
            }

            ApplyKindCopy();
            Closed += OnClosed;
            // Only kill mode shows the ask-toast checkbox, so only it listens for activation and
            // App setting changes. OnClosed detaches both in every mode, and removing a handler
            // that was never added has no effect.
            if (IsKillMode)
            {
                Activated += OnActivated;
                if (global::Microsoft.UI.Xaml.Application.Current is App app)
                    app.ProSettingsUiChanged += OnProSettingsUiChanged;
            }

            // The switch must hold its stored value before any load, because LoadProcessesAsync
            // and ApplyFilter read HideDefaultProcesses.
            BindHideDefaultsSwitch();
            PaintPickerHeaders();
            // The cached vault catalog is applied before the saved list loads, so overlaps are
            // dropped and Catalog badges appear before the server answers.
            LoadApiCatalogTargetsFromVault();
            ReloadSavedListAfterCatalogChange();
            // Both tasks start without being awaited and run at the same time. The server fetch
            // ends by starting another process load, and _pickerLoadGen makes sure that newer load
            // is the one that wins.
            _ = LoadApiPickerExcludesAsync();
            _ = LoadProcessesAsync();
        }

        private bool IsKillMode => Kind == ProcessAddonListKind.Kill;

        /// <summary>
        /// Fills all mode-dependent texts; each named element is checked for null before use.
        /// </summary>
        private void ApplyKindCopy()
        {
            if (AppName_TopBar != null)
                AppName_TopBar.Text = IsKillMode
                    ? LangTexts.Get("WindowsListKillTOP", "LanneRen - extra processes to close")
                    : LangTexts.Get("WindowsListSuspendTOP", "LanneRen - extra processes to pause");

            if (SavedListHeaderText != null)
                SavedListHeaderText.Text = IsKillMode
                    ? LangTexts.Get("ListOfProcessToKill", "Processes to close")
                    : LangTexts.Get("ListOfProcessToSuspend", "Processes to pause");

            if (SavedRelaunchHeader != null)
                SavedRelaunchHeader.Visibility = IsKillMode ? Visibility.Visible : Visibility.Collapsed;

            if (HideDefaultsLabel != null)
                HideDefaultsLabel.Text =
                    LangTexts.Get("pro_freeze_hide_defaults", "Hide default processes");
            if (HideDefaultsHint != null)
                HideDefaultsHint.Text = IsKillMode
                    ? LangTexts.Get(
                        "pro_kill_hide_defaults_hint",
                        "On: hide keyboard, overlay, system, anticheat and kernel from the left list. Off: show them with a level badge. Click + to confirm before adding.")
                    : LangTexts.Get(
                        "pro_freeze_hide_defaults_hint",
                        "On: hide keyboard, overlay, system, anticheat and kernel from the left list. Off: show them with a level badge. Click + to confirm before adding.");

            if (KillRelaunchAskToastBox != null)
            {
                KillRelaunchAskToastBox.Visibility = IsKillMode
                    ? Visibility.Visible : Visibility.Collapsed;
                // The checkbox is filled from App right away so it shows the current value on
                // first paint.
                if (IsKillMode)
                    SyncAskToastBoxFromApp();
            }
            if (ListIntroText != null)
                ListIntroText.Text = IsKillMode
                    ? LangTexts.Get("pro_list_intro_kill", "Your close list. When a game goes fullscreen, LanneRen closes these processes.")
                    : LangTexts.Get("pro_list_intro_freeze", "Your pause list. When a game goes fullscreen, LanneRen pauses these apps.");
            if (ListIntroHint != null)
                ListIntroHint.Text = LangTexts.Get(
                    "pro_list_columns_hint",
                    "Left: running processes. Right: your list. Plus adds, minus removes.");
            if (LeftSubText != null)
                LeftSubText.Text = LangTexts.Get(
                    "pro_list_left_sub",
                    "Running now. Plus adds the process to your list.");
            if (RightSubText != null)
                RightSubText.Text = IsKillMode
                    ? LangTexts.Get("pro_list_right_sub_kill", "Closed during a fullscreen game. After = start again when you leave the game.")
                    : LangTexts.Get("pro_list_right_sub_freeze", "Paused during a fullscreen game. They resume after.");
        }

        /// <summary>
        /// Fetches the levels, the excludes and the catalog targets one after another, then
        /// rebuilds both lists. ConfigureAwait(true) keeps each continuation on the UI thread,
        /// which the collections and controls below need.
        /// </summary>
        private async Task LoadApiPickerExcludesAsync()
        {
            // With fetching unavailable the window keeps the vault catalog and the local skip
            // lists only.
            if (!ProApiLists.CanFetch()) return;

            try
            {
                var functions = new Functions();
                var url = functions.mysqlapiurl();
                var login = functions.mysqlapilogin();
                var pass = functions.mysqlapipass();
                var hash = functions.mysqlapihash();

                var killKind = IsKillMode;
                var getTaskName = killKind
                    ? "get_excludes_process_to_kill_for_pro"
                    : "get_excludes_process_to_suspend";
                var getLevelsTaskName = killKind
                    ? "get_excludes_process_to_kill_for_pro_levels"
                    : "get_excludes_process_to_suspend_levels";

                var levels = await ProApiLists.FetchLevelsAsync(url,
                    getLevelsTaskName, login, pass, hash).ConfigureAwait(true);
                // Every name that has a level is also added to the exclude set, so
                // ShouldHideFromPicker hides it while the switch is on.
                foreach (var kv in levels)
                {
                    _apiSkipLevels[kv.Key] = kv.Value;
                    _apiPickerExcludes.Add(kv.Key);
                }

                var excludes = await ProApiLists.FetchAsync(url, getTaskName, login, pass, hash).ConfigureAwait(true);
                ProcessSkipLists.AddNames(_apiPickerExcludes, excludes);

                var targetsTask = killKind ? "get_process_to_kill_for_pro" : "get_process_to_suspend";
                var targets = await ProApiLists.FetchAsync(url, targetsTask, login, pass, hash).ConfigureAwait(true);
                // An empty server answer keeps the vault catalog rather than clearing it.
                if (targets.Length > 0)
                    ApplyCatalogTargets(targets);

                // The window may have closed during the awaits; stop before touching any control.
                if (_closed) return;
                // The catalog may have grown, so overlaps are dropped from the store and the saved
                // list is rebuilt; its rows are stamped again with the server levels now known.
                ReloadSavedListAfterCatalogChange();
                foreach (var row in _processesToSuspend)
                    StampSkipHint(row);
                // Reapplies the current search so the rebuilt saved view keeps the user's filter.
                ApplyFilterSuspend(SearchTextBoxSuspend?.Text);
                // Rescans so the picker picks up the new excludes and levels as filters and
                // badges.
                _ = LoadProcessesAsync();
            }
            catch
            {
                // Offline: keep vault cache and local skip lists.
            }
        }

        /// <summary>
        /// Reads the last catalog string stored for this mode and applies it as the starting
        /// catalog.
        /// </summary>
        private void LoadApiCatalogTargetsFromVault()
        {
            var optimize = new optimizePRO();
            var raw = IsKillMode
                ? optimize.GetApiCatalogKillLast()
                : optimize.GetApiCatalogSuspendLast();
            ApplyCatalogTargets(ProProcessListUi.ParseNames(raw));
        }
        /// <summary>
        /// Replaces the catalog set with names, then removes any name that
        /// ProcessSkipLists.IsSkipped matches against the local catalog skip list. For example,
        /// targets {a, b} with skip {b} leave {a}.
        /// </summary>
        private void ApplyCatalogTargets(IEnumerable<string> names)
        {
            _apiCatalogTargets.Clear();
            ProcessSkipLists.AddNames(_apiCatalogTargets, names);
            var skip = ProcessSkipLists.NewNameSet();
            var optimize = new optimizePRO();
            var rawSkip = IsKillMode
                ? optimize.GetApiCatalogKillSkip()
                : optimize.GetApiCatalogSuspendSkip();
            ProcessSkipLists.AddNames(skip, ProProcessListUi.ParseNames(rawSkip));
            // With no skip names nothing needs filtering, and the set stays as given.
            if (skip.Count == 0) return;
            _apiCatalogTargets.RemoveWhere((string n) => ProcessSkipLists.IsSkipped(skip, n));
        }
        /// <summary>
        /// Removes saved entries that the catalog already covers, adds the count to the running
        /// total, and rebuilds the saved list.
        /// </summary>
        private void ReloadSavedListAfterCatalogChange()
        {
            var optimize = new optimizePRO();
            var dropped = optimize.DropUserListCatalogOverlaps(IsKillMode, _apiCatalogTargets);
            _catalogDroppedThisOpen += dropped;
            LoadSuspendListFromStore();
            // This must run after LoadSuspendListFromStore, which hides the hint as its last step;
            // shown earlier it would be hidden again at once.
            if (_catalogDroppedThisOpen > 0) ShowCatalogRemovedHint(_catalogDroppedThisOpen);
        }
        /// <summary>
        /// Shows how many saved entries were dropped as catalog overlaps; a count of zero or less
        /// leaves the hint as it is.
        /// </summary>
        private void ShowCatalogRemovedHint(int count)
        {
            if (ProtectedHint == null || count <= 0) return;
            var template = IsKillMode
                ? LangTexts.Get("pro_catalog_removed_hint_kill", "Removed {0} processes already on the LanneRen close catalog.")
                : LangTexts.Get("pro_catalog_removed_hint_pause", "Removed {0} processes already on the LanneRen pause catalog.");
            ProtectedHint.Text = string.Format(template, count);
            ProtectedHint.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Shown when an add is refused because the name is on the catalog, either the set in this
        /// window or the store's own check.
        /// </summary>
        private void ShowCatalogHint()
        {
            if (ProtectedHint == null) return;
            ProtectedHint.Text = IsKillMode
                ? LangTexts.Get("pro_catalog_already_hint_kill", "This process is already on the LanneRen close catalog. Your close list does not need it.")
                : LangTexts.Get("pro_catalog_already_hint_pause", "This process is already on the LanneRen pause catalog. Your freeze list does not need it.");
            ProtectedHint.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Sets the switch from storage (off when unset) under the sync flag, and only then
        /// subscribes Toggled, so loading the value triggers no save or rescan.
        /// </summary>
        private void BindHideDefaultsSwitch()
        {
            if (HideDefaultsSwitch == null) return;
            _hideDefaultsSync = true;
            try
            {
                HideDefaultsSwitch.IsOn = UserDataVault.GetSettingBool(HideDefaultsSettingKey, false);
            }
            finally
            {
                _hideDefaultsSync = false;
            }

            HideDefaultsSwitch.Toggled += HideDefaultsSwitch_Toggled;
        }

        /// <summary>
        /// A tap on the label toggles the switch, which then fires Toggled as if the switch itself
        /// were clicked. A tap whose original source is an Image does nothing.
        /// </summary>
        private void HideDefaultsLabel_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            if (HideDefaultsSwitch == null)
                return;

            if (e.OriginalSource is Microsoft.UI.Xaml.Controls.Image)
                return;

            HideDefaultsSwitch.IsOn = !HideDefaultsSwitch.IsOn;
        }

        /// <summary>
        /// Saves the new state and rescans, because the exclusion set built in LoadProcessesAsync
        /// depends on the switch.
        /// </summary>
        private void HideDefaultsSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (_hideDefaultsSync)
                return;

            UserDataVault.UpsertSettingBool(HideDefaultsSettingKey, HideDefaultsSwitch.IsOn);
            _ = LoadProcessesAsync();
        }

        /// <summary>
        /// A missing switch counts as off.
        /// </summary>
        private bool HideDefaultProcesses => HideDefaultsSwitch?.IsOn == true;

        /// <summary>
        /// Order of precedence: Never from either the server or the local rules wins; then Catalog;
        /// then any server level; then the local class; then a plain server exclude gives
        /// NotRecommended. For example, a catalog name with server level Input yields Catalog, and
        /// a name that is Never locally but Input on the server yields Never.
        /// </summary>
        private ProcessSkipKind ClassifyPickerSkip(string processName)
        {
            var key = ProcessSkipLists.NormalizeName(processName);
            _apiSkipLevels.TryGetValue(key, out var api);
            var fallback = ProcessSkipLists.ClassifyFreezeSkip(processName);

            if (api == ProcessSkipKind.Never || fallback == ProcessSkipKind.Never)
                return ProcessSkipKind.Never;

            if (ProcessSkipLists.IsSkipped(_apiCatalogTargets, processName))
                return ProcessSkipKind.Catalog;

            if (api != ProcessSkipKind.None)
                return api;

            if (fallback != ProcessSkipKind.None)
                return fallback;

            if (ProcessSkipLists.IsSkipped(_apiPickerExcludes, processName))
                return ProcessSkipKind.NotRecommended;

            return ProcessSkipKind.None;
        }

        /// <summary>
        /// Sets the row's badge fields from its class. For None every field is reset, so a row
        /// stamped again after a catalog or level change drops any badge it showed before.
        /// </summary>
        private void StampSkipHint(ProcessListEntryItem item)
        {
            var kind = ClassifyPickerSkip(item.ProcessName ?? string.Empty);
            if (kind == ProcessSkipKind.None)
            {
                item.SkipBadgeVisibility = Visibility.Collapsed;
                item.SkipBadgeText = string.Empty;
                item.SkipReasonTooltip = string.Empty;
                item.SkipBadgeBackground = null;
                item.SkipBadgeBorder = null;
                item.SkipBadgeForeground = null;
                return;
            }

            item.SkipBadgeVisibility = Visibility.Visible;
            var kill = IsKillMode;
            switch (kind)
            {
                // Each case passes a localized label, an RGB colour and a tooltip worded for
                // closing or pausing.
                case ProcessSkipKind.Never:
                    StampBadge(item, "pro_skip_badge_kernel", "Kernel",
                        232, 92, 92,
                        kill ? "pro_skip_why_never_kill" : "pro_skip_why_never_pause",
                        kill
                            ? "Windows kernel or LanneRen. Closing it can freeze the PC. LanneRen will not add this."
                            : "Windows kernel or LanneRen. Pause can freeze the PC. LanneRen will not add this.");
                    break;
                case ProcessSkipKind.Input:
                    StampBadge(item, "pro_skip_badge_input", "Input",
                        224, 177, 95,
                        kill ? "pro_skip_why_input_kill" : "pro_skip_why_input_pause",
                        kill
                            ? "Keyboard, mouse or overlay. Closing it can lock input."
                            : "Keyboard, mouse or overlay. Pause can lock input.");
                    break;
                case ProcessSkipKind.AntyCheat:
                    StampBadge(item, "pro_skip_badge_anticheat", "Anticheat",
                        196, 122, 200,
                        kill ? "pro_skip_why_anticheat_kill" : "pro_skip_why_anticheat_pause",
                        kill
                            ? "Anticheat or a game launcher service. Closing it can get you kicked."
                            : "Anticheat or a game launcher service. Pause can get you kicked.");
                    break;
                case ProcessSkipKind.NotRecommended:
                    StampBadge(item, "pro_skip_badge_warn", "Not recommended",
                        200, 200, 110,
                        kill ? "pro_skip_why_warn_kill" : "pro_skip_why_warn_pause",
                        kill
                            ? "This process is on the LanneRen close-skip list. Closing it is not recommended."
                            : "This process is on the LanneRen pause-skip list. Pause is not recommended.");
                    break;
                case ProcessSkipKind.Catalog:
                    StampBadge(item, "pro_skip_badge_catalog", "SW list",
                        47, 234, 21,
                        kill ? "pro_skip_why_catalog_kill" : "pro_skip_why_catalog_pause",
                        kill
                            ? "Already on the LanneRen close catalog. Your close list does not need it."
                            : "Already on the LanneRen pause catalog. Your freeze list does not need it.");
                    break;
                // Any remaining kind gets the System badge and wording.
                default:
                    StampBadge(item, "pro_skip_badge_system", "System",
                        224, 122, 95,
                        kill ? "pro_skip_why_system_kill" : "pro_skip_why_system_pause",
                        kill
                            ? "Windows system process. Closing it can break the desktop."
                            : "Windows system process. Pause can break the desktop.");
                    break;
            }
        }

        /// <summary>
        /// Text and border use the colour at full alpha. The background uses the same colour at
        /// alpha 51, which is 20% of 255, giving a tinted fill.
        /// </summary>
        private static void StampBadge(
            ProcessListEntryItem item,
            string textKey,
            string textFallback,
            byte r,
            byte g,
            byte b,
            string whyKey,
            string whyFallback)
        {
            item.SkipBadgeText = LangExtension.Get(textKey, textFallback);
            item.SkipReasonTooltip = LangExtension.Get(whyKey, whyFallback);
            item.SkipBadgeForeground = new SolidColorBrush(ColorHelper.FromArgb(255, r, g, b));
            item.SkipBadgeBorder = new SolidColorBrush(ColorHelper.FromArgb(255, r, g, b));
            item.SkipBadgeBackground = new SolidColorBrush(ColorHelper.FromArgb(51, r, g, b));
        }

        /// <summary>
        /// Decides whether a name is hidden and refused for adding. This is only ever true while
        /// the switch is on: then kernel-level names, server excludes, and any name with a local
        /// skip class are hidden.
        /// </summary>
        private bool ShouldHideFromPicker(string processName)
        {
            if (!HideDefaultProcesses)
                return false;
            if (ProcessSkipLists.IsNeverSuspend(processName))
                return true;
            if (ProcessSkipLists.IsSkipped(_apiPickerExcludes, processName))
                return true;

            return ProcessSkipLists.ClassifyFreezeSkip(processName) != ProcessSkipKind.None;
        }

        private void Minimize_func(object sender, RoutedEventArgs e)
        {
            if (AppWindow.Presenter is OverlappedPresenter presenter)
                presenter.Minimize();
        }

        private void Exit_func(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Setting _closed first lets pending awaits bail out. The handlers are then detached, and
        /// both collections are cleared and unbound from their views so the window holds no process
        /// rows.
        /// </summary>
        private void OnClosed(object sender, WindowEventArgs args)
        {
            _closed = true;
            Activated -= OnActivated;
            if (global::Microsoft.UI.Xaml.Application.Current is App app)
                app.ProSettingsUiChanged -= OnProSettingsUiChanged;

            if (HideDefaultsSwitch != null)
                HideDefaultsSwitch.Toggled -= HideDefaultsSwitch_Toggled;

            _allProcesses.Clear();
            _processesToSuspend.Clear();
            ProcessesListView.ItemsSource = null;
            SuspendListView.ItemsSource = null;
        }

        private async void btnRefreshList_Click(object sender, RoutedEventArgs e)
        {
            await LoadProcessesAsync();
        }
        /// <summary>
        /// Scans running processes on a worker thread and fills the picker. Names already on the
        /// saved list are always left out, and more are left out while the switch is on.
        /// </summary>
        private async Task LoadProcessesAsync()
        {
            var gen = Interlocked.Increment(ref _pickerLoadGen);
            btnRefreshList.IsEnabled = false;
            try
            {
                // Every saved name is excluded, so the picker only offers names that can still be
                // added.
                var exclusionList = ProcessSkipLists.NewNameSet();
                ProcessSkipLists.AddNames(exclusionList,
                    _processesToSuspend.Select(p => p.ProcessName ?? string.Empty));

                var localExclusions = exclusionList;
                var hideDefaults = HideDefaultProcesses;
                // The local "lanneren" name and the server exclude names are added only when
                // defaults are hidden. With the switch off they stay visible, with a badge.
                if (hideDefaults)
                {
                    localExclusions.Add("lanneren");
                    ProcessSkipLists.AddNames(localExclusions, _apiPickerExcludes);
                }

                // Skips the scan entirely when the window closed before it started.
                if (_closed) return;
                // Enumerating processes and reading their memory is slow, so it runs on the thread
                // pool. ConfigureAwait(true) returns to the UI thread for the stamping below.
                var loaded = await Task.Run(() => GetProcessesDataFast(localExclusions, hideDefaults)).ConfigureAwait(true);
                // Drops the result if the window closed or a newer load started during the scan.
                if (_closed || gen != _pickerLoadGen) return;

                _allProcesses = loaded;
                // Badges are stamped on the UI thread once the scan is back.
                foreach (var row in _allProcesses)
                    StampSkipHint(row);
                ApplyFilter(SearchTextBox?.Text);
                // Icons fill in the background, refreshed for live processes; the isClosed
                // callback lets the fill stop after close.
                _ = ProcessListIconHelper.FillEntryIconsAsync(
                    _allProcesses, forceRefresh: true, isClosed: () => _closed);
            }
            finally
            {
                // Only the current load re-enables the button, so an older load that finishes late
                // cannot enable it while a newer scan is still running.
                if (!_closed && gen == _pickerLoadGen)
                    btnRefreshList.IsEnabled = true;
            }
        }

        /// <summary>
        /// Rebuilds the saved list from the store in stored order with a 1-based ListIndex, so
        /// names [x, y] get indices 1 and 2 and the Index sort restores the stored order.
        /// </summary>
        private void LoadSuspendListFromStore()
        {
            // Every row starts with the fallback icon until the async fill replaces it.
            var fallback = ProcessListIconHelper.GetFallbackIcon();
            var names = ProProcessListUi.ParseNames(IsKillMode
                ? new optimizePRO().GetAddonProcessListToKill()
                : new optimizePRO().GetAddonProcessListToSuspend());
            _processesToSuspend = new ObservableCollection<ProcessListEntryItem>(names.Select((n, i) =>
            {
                var item = new ProcessListEntryItem
                {
                    ProcessName = n,
                    IconSource = fallback,
                    ListIndex = i + 1,
                };
                StampSkipHint(item);
                StampKillRelaunch(item);
                return item;
            }));
            ApplyFilterSuspend(SearchTextBoxSuspend?.Text);
            // Uses cached icons (forceRefresh false), since saved names need not be running.
            _ = ProcessListIconHelper.FillEntryIconsAsync(
                _processesToSuspend, forceRefresh: false, isClosed: () => _closed);
            // Clears any earlier hint; a caller that wants a hint shown must set it after this
            // call.
            HideProtectedHint();
        }

        /// <summary>
        /// Picks the refusal text: true for names that can never be added, false for names only
        /// hidden by the switch.
        /// </summary>
        private void ShowProtectedHint(bool neverSuspend)
        {
            if (ProtectedHint == null)
                return;

            ProtectedHint.Text = neverSuspend
                ? LangTexts.Get(
                    IsKillMode ? "pro_kill_never_hint" : "pro_freeze_never_hint",
                    IsKillMode
                        ? "This process cannot be closed (Windows kernel / LanneRen)."
                        : "This process cannot be frozen (Windows kernel / LanneRen).")
                : LangTexts.Get(
                    IsKillMode ? "pro_kill_protected_hint" : "pro_freeze_protected_hint",
                    IsKillMode
                        ? "This process is hidden while Hide default processes is on. Turn the switch off to see the level badge and confirm before adding."
                        : "This process is hidden while Hide default processes is on. Turn the switch off to see the level badge and confirm before adding.");
            ProtectedHint.Visibility = Visibility.Visible;
        }

        private void HideProtectedHint()
        {
            if (ProtectedHint != null)
                ProtectedHint.Visibility = Visibility.Collapsed;
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SwSearchHint.Sync(SearchTextBox, SearchTextBoxHint);
            ApplyFilter(SearchTextBox.Text);
        }

        private void SearchTextBox_TextChanged_suspend(object sender, TextChangedEventArgs e)
        {
            SwSearchHint.Sync(SearchTextBoxSuspend, SearchTextBoxSuspendHint);
            ApplyFilterSuspend(SearchTextBoxSuspend.Text);
        }

        /// <summary>
        /// Builds the picker view. With the switch on it also drops any row that has a non-None
        /// class, which covers catalog names and server levels that the scan itself does not
        /// filter. Then it applies a case-insensitive substring search and the current sort.
        /// </summary>
        private void ApplyFilter(string filterText)
        {
            if (_allProcesses == null) return;
            IEnumerable<ProcessListEntryItem> filtered = _allProcesses;
            if (HideDefaultProcesses)
                filtered = filtered.Where(p => ClassifyPickerSkip(p.ProcessName ?? "") == ProcessSkipKind.None);
            if (!string.IsNullOrWhiteSpace(filterText))
            {
                // The query is trimmed and lower-cased, so " Svc " matches "svchost".
                var q = filterText.Trim().ToLowerInvariant();
                filtered = filtered.Where(p =>
                    (p.ProcessName ?? string.Empty).ToLowerInvariant().Contains(q));
            }

            var sorted = ProcessListSort.Apply(filtered, _pickerSortKey, _pickerSortAsc);
            ProcessesListView.ItemsSource = new ObservableCollection<ProcessListEntryItem>(sorted);
            PaintPickerHeaders();
        }

        /// <summary>
        /// Builds the saved list view with search and sort only; saved entries are never hidden by
        /// the switch.
        /// </summary>
        private void ApplyFilterSuspend(string filterText)
        {
            if (_processesToSuspend == null) return;
            IEnumerable<ProcessListEntryItem> filtered = _processesToSuspend;
            if (!string.IsNullOrWhiteSpace(filterText))
            {
                var q = filterText.Trim().ToLowerInvariant();
                filtered = _processesToSuspend.Where(p =>
                    (p.ProcessName ?? string.Empty).ToLowerInvariant().Contains(q));
            }

            var sorted = ProcessListSort.Apply(filtered, _savedSortKey, _savedSortAsc);
            SuspendListView.ItemsSource = new ObservableCollection<ProcessListEntryItem>(sorted);
            PaintSavedHeaders();
        }

        /// <summary>
        /// The header's string Tag names the sort key. Toggle either flips the direction for the
        /// active key or switches to the new key, and a missing or unknown tag is ignored.
        /// </summary>
        private void PickerHeader_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            if (!(sender is FrameworkElement header)) return;
            if (!(header.Tag is string tag) || !ProcessListSort.TryParse(tag, out var key)) return;
            ProcessListSort.Toggle(ref _pickerSortKey, ref _pickerSortAsc, key);
            ApplyFilter(SearchTextBox?.Text);
        }

        private void SavedHeader_Tapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
        {
            if (!(sender is FrameworkElement header)) return;
            if (!(header.Tag is string tag) || !ProcessListSort.TryParse(tag, out var key)) return;
            ProcessListSort.Toggle(ref _savedSortKey, ref _savedSortAsc, key);
            ApplyFilterSuspend(SearchTextBoxSuspend?.Text);
        }

        /// <summary>
        /// Each header is drawn active only when its key is the current one, with the arrow showing
        /// the direction.
        /// </summary>
        private void PaintPickerHeaders()
        {
            ProcessListSort.Paint(PickerSortNameHost, PickerSortNameText, PickerSortNameArrow,
                _pickerSortKey == ProcessListSortKey.Name, _pickerSortAsc);
            ProcessListSort.Paint(PickerSortRamHost, PickerSortRamText, PickerSortRamArrow,
                _pickerSortKey == ProcessListSortKey.Ram, _pickerSortAsc);
            ProcessListSort.Paint(PickerSortPidHost, PickerSortPidText, PickerSortPidArrow,
                _pickerSortKey == ProcessListSortKey.Pid, _pickerSortAsc);
        }

        private void PaintSavedHeaders()
        {
            ProcessListSort.Paint(SavedSortIndexHost, SavedSortIndexText, SavedSortIndexArrow,
                _savedSortKey == ProcessListSortKey.Index, _savedSortAsc);
            ProcessListSort.Paint(SavedSortNameHost, SavedSortNameText, SavedSortNameArrow,
                _savedSortKey == ProcessListSortKey.Name, _savedSortAsc);
        }

        /// <summary>
        /// Static and touches no window state, so it can run on a worker thread. It returns one row
        /// per process name, with the RAM of all its instances summed, and an empty list if
        /// enumeration fails.
        /// </summary>
        private static ObservableCollection<ProcessListEntryItem> GetProcessesDataFast(
            HashSet<string> exclusionList,
            bool hideDefaults)
        {
            System.Diagnostics.Process[] processes;
            try
            {
                processes = System.Diagnostics.Process.GetProcesses();
            }
            catch
            {
                return new ObservableCollection<ProcessListEntryItem>();
            }

            try
            {
                var groups = processes
                    .Where(p =>
                    {
                        if (p == null)
                            return false;
                        // The normalized name is used for the skip checks, while grouping below
                        // uses the raw ProcessName without regard to case.
                        var name = ProcessSkipLists.NormalizeName(p.ProcessName);
                        if (name.Length == 0)
                            return false;
                        if (ProcessSkipLists.IsSkipped(exclusionList, name))
                            return false;
                        // With the switch on, names that have a local skip class are also dropped
                        // here, on top of the names in the exclusion set.
                        if (hideDefaults && ProcessSkipLists.ClassifyFreezeSkip(name) != ProcessSkipKind.None)
                            return false;

                        return true;
                    })
                    .GroupBy(p => p.ProcessName, StringComparer.OrdinalIgnoreCase);

                var display = new List<ProcessListEntryItem>();
                foreach (var group in groups)
                {
                    var name = group.Key;
                    double totalMemoryMB = 0;
                    int count = 0;
                    int firstPid = 0;

                    // Reading Id or WorkingSet64 can throw for processes that exited or deny
                    // access. Such instances are skipped and not counted.
                    foreach (var p in group)
                    {
                        try
                        {
                            if (count == 0)
                                firstPid = p.Id;
                            // Bytes to megabytes: 157286400 / 1024 / 1024 = 150.0.
                            totalMemoryMB += (p.WorkingSet64 / 1024.0) / 1024.0;
                            count++;
                        }
                        catch
                        {
                        }
                    }

                    // A group whose instances all failed to read gets no row.
                    if (count == 0)
                        continue;

                    display.Add(new ProcessListEntryItem
                    {
                        ProcessName = name,
                        ProcessId = firstPid,
                        PIDInfoText = count > 1 ? $"(x{count})" : firstPid.ToString(),
                        RamUsageMB = Math.Round(totalMemoryMB, 1),
                        IsSelected = false,
                    });
                }

                // Initial order is RAM descending; ApplyFilter sorts again by the chosen key.
                return new ObservableCollection<ProcessListEntryItem>(
                    display.OrderByDescending(p => p.RamUsageMB));
            }
            finally
            {
                // Every enumerated Process is disposed, including the ones filtered out, and a
                // failing dispose is ignored.
                foreach (var process in processes)
                {
                    try
                    {
                        process.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }
        /// <summary>
        /// Adds the row's process with its icon; the button's DataContext is the picker row.
        /// </summary>
        private async void AddToSuspendList_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button &&
                button.DataContext is ProcessListEntryItem selectedProcess)
            {
                await TryAddToSuspendListAsync(selectedProcess.ProcessName, selectedProcess.IconSource);
            }
        }

        /// <summary>
        /// Enter adds the typed name, and the box is cleared only when the add succeeded.
        /// </summary>
        private async void ManualProcessInput_KeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
        {
            if (e.Key == global::Windows.System.VirtualKey.Enter)
            {
                var raw = ManualProcessInput?.Text?.Trim() ?? "";
                if (await TryAddToSuspendListAsync(raw))
                    ManualProcessInput.Text = string.Empty;
            }
        }

        /// <summary>
        /// Normalizes the name and runs the checks in order: hidden by the switch, catalog, confirm
        /// for a risky class, then the store's catalog. Only after all of them does it write the
        /// store and move the row from the picker to the saved list. Returns true once the store
        /// write happens, even if the row was already listed.
        /// </summary>
        private async Task<bool> TryAddToSuspendListAsync(string processName, ImageSource icon = null)
        {
            if (string.IsNullOrWhiteSpace(processName))
                return false;

            var name = ProcessSkipLists.NormalizeName(processName);
            if (name.Length == 0)
                return false;

            // This is taken before the hide check. The hint can then say whether the name is
            // blocked outright (kernel or LanneRen) or only hidden by the switch.
            var protectedName = ProcessSkipLists.IsNeverSuspend(name);
            // Names hidden by the switch are refused with a hint and no dialog.
            if (ShouldHideFromPicker(name))
            {
                ShowProtectedHint(protectedName);
                return false;
            }

            // Catalog names are refused with a hint and no dialog, since the catalog already
            // handles them.
            var skipKind = ClassifyPickerSkip(name);
            if (skipKind == ProcessSkipKind.Catalog)
            {
                ShowCatalogHint();
                return false;
            }

            // Other classes ask first. For Never the dialog is only informative: even a Yes ends
            // with the protected hint and no add.
            if (skipKind != ProcessSkipKind.None)
            {
                if (!await ConfirmSkipAddAsync(skipKind))
                    return false;
                if (skipKind == ProcessSkipKind.Never)
                {
                    ShowProtectedHint(true);
                    return false;
                }
            }

            HideProtectedHint();
            // Caches the icon from the running process before it leaves the picker.
            ProcessListIconHelper.CacheIconFromRunningProcess(name);
            var optimizePRO = new optimizePRO();
            // A second catalog check against optimizePRO's own data, separate from
            // _apiCatalogTargets.
            if (optimizePRO.IsOnActiveApiCatalog(name, IsKillMode))
            {
                ShowCatalogHint();
                return false;
            }
            if (IsKillMode)
                optimizePRO.AddProcessToKillList(name, syncAddonsFile: true);
            else
                optimizePRO.AddProcessToSuspendList(name, syncAddonsFile: true);

            // Removes the picker row by name, ignoring case, so the same process cannot be offered
            // again.
            var selected = _allProcesses.FirstOrDefault(
                p => string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase));
            if (selected != null)
                _allProcesses.Remove(selected);

            // Guards against duplicate rows. A new row takes the next index after the current
            // highest: with indices 1, 2 and 5 it gets 6.
            if (!_processesToSuspend.Any(p => string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase)))
            {
                // Prefers the icon passed in, then the picker row's icon.
                var newItem = ProcessListIconHelper.CreateEntry(name, icon ?? selected?.IconSource);
                StampSkipHint(newItem);
                StampKillRelaunch(newItem);
                newItem.ListIndex = _processesToSuspend.Count == 0
                    ? 1 : _processesToSuspend.Max(p => p.ListIndex) + 1;
                _processesToSuspend.Add(newItem);
            }

            // Both views are rebuilt so the moved row disappears on the left and appears on the
            // right.
            ApplyFilter(SearchTextBox?.Text);
            ApplyFilterSuspend(SearchTextBoxSuspend?.Text);
            return true;
        }

        /// <summary>
        /// Shows a Yes/No dialog whose text matches the class and mode. It returns true only for
        /// Yes.
        /// </summary>
        private async Task<bool> ConfirmSkipAddAsync(ProcessSkipKind kind)
        {
            var title = LangExtension.Get("pro_skip_confirm_title", "LanneRen");
            string body;
            switch (kind)
            {
                case ProcessSkipKind.Never:
                    body = IsKillMode
                        ? LangExtension.Get("pro_skip_confirm_kernel_kill", "This is a kernel or LanneRen process. Closing it can freeze Windows. LanneRen will not add it.")
                        : LangExtension.Get("pro_skip_confirm_kernel_pause", "This is a kernel or LanneRen process. Pause can freeze Windows. LanneRen will not add it.");
                    break;
                case ProcessSkipKind.Input:
                    body = IsKillMode
                        ? LangExtension.Get("pro_skip_confirm_input_kill", "This handles keyboard, mouse or an overlay. Closing it can lock input. Add it anyway?")
                        : LangExtension.Get("pro_skip_confirm_input_pause", "This handles keyboard, mouse or an overlay. Pause can lock input until the session ends. Add it anyway?");
                    break;
                case ProcessSkipKind.AntyCheat:
                    body = IsKillMode
                        ? LangExtension.Get("pro_skip_confirm_anticheat_kill", "This is anticheat or a game launcher service. Closing it can get you banned or crash the game. Add it anyway?")
                        : LangExtension.Get("pro_skip_confirm_anticheat_pause", "This is anticheat or a game launcher service. Pause can get you kicked or crash the game. Add it anyway?");
                    break;
                case ProcessSkipKind.NotRecommended:
                    body = IsKillMode
                        ? LangExtension.Get("pro_skip_confirm_warn_kill", "LanneRen does not recommend closing this process. Add it anyway?")
                        : LangExtension.Get("pro_skip_confirm_warn_pause", "LanneRen does not recommend pausing this process. Add it anyway?");
                    break;
                default:
                    body = IsKillMode
                        ? LangExtension.Get("pro_skip_confirm_system_kill", "This is a Windows system process. Closing it can break the desktop. Add it anyway?")
                        : LangExtension.Get("pro_skip_confirm_system_pause", "This is a Windows system process. Pause can break the desktop. Add it anyway?");
                    break;
            }

            return await OptimizeConfirmWindow.ShowYesNoAsync(title, body) == OptimizePromptChoice.Yes;
        }

        /// <summary>
        /// Removes the entry from the store, and in kill mode also its relaunch entry. The name
        /// goes back to the picker only if the switch would not hide it and it is not already
        /// there.
        /// </summary>
        private void RemoveToSuspendList_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.DataContext is ProcessListEntryItem selectedProcess))
                return;

            var processName = selectedProcess.ProcessName ?? string.Empty;
            if (IsKillMode)
            {
                new optimizePRO().RemoveProcessToKillList(processName);
                KillRelaunchStore.Remove(processName);
            }
            else
            {
                new optimizePRO().RemoveProcessToSuspendList(processName);
            }

            _processesToSuspend.Remove(selectedProcess);
            if (!string.IsNullOrWhiteSpace(processName) && !ShouldHideFromPicker(processName) && !_allProcesses.Any(
                    p => string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase)))
            {
                double totalMemoryMB = 0;
                int count = 0;
                int firstPid = 0;
                Process[] byName = null;
                try
                {
                    // Reads live instances by name. If none are running the row gets PID 0, an
                    // empty PID text and 0 MB.
                    byName = Process.GetProcessesByName(processName);
                    foreach (var p in byName)
                    {
                        try
                        {
                            if (count == 0)
                                firstPid = p.Id;
                            totalMemoryMB += (p.WorkingSet64 / 1024.0) / 1024.0;
                            count++;
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    if (byName != null)
                    {
                        foreach (var process in byName)
                        {
                            try
                            {
                                process.Dispose();
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                // Uses the same summing as the scan: two instances give "(x2)", one gives its PID,
                // none gives an empty text.
                var rebuilt = new ProcessListEntryItem
                {
                    ProcessName = processName,
                    ProcessId = firstPid,
                    PIDInfoText = count > 1 ? $"(x{count})" : firstPid > 0 ? firstPid.ToString() : string.Empty,
                    RamUsageMB = Math.Round(totalMemoryMB, 1),
                    IsSelected = false,
                };
                // The row is stamped and appended; ApplyFilter below puts it in sorted position.
                StampSkipHint(rebuilt);
                _allProcesses.Add(rebuilt);
            }

            ApplyFilter(SearchTextBox?.Text);
            ApplyFilterSuspend(SearchTextBoxSuspend?.Text);
        }
        /// <summary>
        /// In freeze mode the relaunch controls are hidden. In kill mode the checkbox, command hint
        /// and status text are filled from the stored entry, or from an empty entry when none
        /// exists.
        /// </summary>
        private void StampKillRelaunch(ProcessListEntryItem item)
        {
            if (!IsKillMode)
            {
                item.KillRelaunchUiVisibility = Visibility.Collapsed;
                item.RelaunchStatusText = "";
                return;
            }

            item.KillRelaunchUiVisibility = Visibility.Visible;
            var entry = KillRelaunchStore.GetOrEmpty(item.ProcessName ?? "");
            item.RelaunchOnReturn = entry.Enabled;
            item.RelaunchCommandHint = RelaunchHint(entry);
            item.RelaunchStatusText = entry.Enabled
                ? LangTexts.Get("pro_kill_relaunch_row_on", "After session: start again")
                : LangTexts.Get("pro_kill_relaunch_row_off", "After session: off");
        }

        /// <summary>
        /// Returns one of three texts: off, on with no command, or a display form of the command
        /// for its detected kind.
        /// </summary>
        private static string RelaunchHint(KillRelaunchEntry entry)
        {
            if (entry == null || !entry.Enabled)
                return LangTexts.Get("pro_kill_relaunch_off_hint", "Off - will not start after the session.");
            if (string.IsNullOrWhiteSpace(entry.Command))
                return LangTexts.Get("pro_kill_relaunch_need_command", "On - set a launch command.");
            return TrayShortcutCommandHelper.GetDisplayValue(
                entry.Command,
                TrayShortcutCommandHelper.DetectKind(entry.Command));
        }

        /// <summary>
        /// Ticking the box opens the editor, and a cancelled editor unticks it again. Unticking
        /// keeps the stored command but sets Enabled false, so ticking again opens the editor with
        /// the old command.
        /// </summary>
        private async void KillRelaunchCheck_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is CheckBox check) || !(check.DataContext is ProcessListEntryItem item))
                return;
            if (!IsKillMode) return;

            var on = check.IsChecked == true;
            item.RelaunchOnReturn = on;
            if (on)
            {
                if (!await EditKillRelaunchAsync(item).ConfigureAwait(true))
                {
                    item.RelaunchOnReturn = false;
                    check.IsChecked = false;
                    StampKillRelaunch(item);
                }
                return;
            }

            var entry = KillRelaunchStore.GetOrEmpty(item.ProcessName ?? "");
            entry.Enabled = false;
            KillRelaunchStore.Upsert(item.ProcessName ?? "", entry);
            StampKillRelaunch(item);
        }

        private async void EditKillRelaunch_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button) || !(button.DataContext is ProcessListEntryItem item))
                return;
            await EditKillRelaunchAsync(item);
        }

        /// <summary>
        /// Opens the relaunch editor owned by this window with the current entry. The entry is
        /// saved, forced to Enabled, only when the dialog returns true with a result.
        /// </summary>
        private async Task<bool> EditKillRelaunchAsync(ProcessListEntryItem item)
        {
            var current = KillRelaunchStore.GetOrEmpty(item.ProcessName ?? "");
            var win = new KillRelaunchWindow(item.ProcessName ?? "", current);
            await win.ShowOwnedAsync(this);
            if (win.DialogResult != true || win.Result == null)
                return false;

            win.Result.Enabled = true;
            KillRelaunchStore.Upsert(item.ProcessName ?? "", win.Result);
            StampKillRelaunch(item);
            // Rebuilds the saved view so the row shows its new status text.
            ApplyFilterSuspend(SearchTextBoxSuspend?.Text);
            return true;
        }

        /// <summary>
        /// Ignored after close or during a sync. Otherwise the refresh is queued on the window's
        /// dispatcher queue.
        /// </summary>
        private void OnProSettingsUiChanged(object sender, EventArgs e)
        {
            if (_closed || _askToastSync)
                return;

            DispatcherQueue.TryEnqueue(SyncAskToastBoxFromApp);
        }

        /// <summary>
        /// Refreshes the checkbox on any activation other than deactivation, so a change made
        /// elsewhere shows when the user comes back to this window.
        /// </summary>
        private void OnActivated(object sender, WindowActivatedEventArgs e)
        {
            if (e.WindowActivationState == WindowActivationState.Deactivated)
                return;

            SyncAskToastBoxFromApp();
        }

        /// <summary>
        /// Without an App instance the checkbox defaults to checked.
        /// </summary>
        private void SyncAskToastBoxFromApp()
        {
            if (KillRelaunchAskToastBox == null || !IsKillMode)
                return;

            _askToastSync = true;
            try
            {
                KillRelaunchAskToastBox.IsChecked =
                    (global::Microsoft.UI.Xaml.Application.Current as App)?.KillRelaunchAskToast ?? true;
            }
            finally
            {
                _askToastSync = false;
            }
        }

        /// <summary>
        /// Saves the checkbox through App.SettingUse; clicks made while syncing are ignored.
        /// </summary>
        private void KillRelaunchAskToastBox_Click(object sender, RoutedEventArgs e)
        {
            if (_askToastSync)
                return;
            if (global::Microsoft.UI.Xaml.Application.Current is not App app)
                return;

            app.SettingUse(
                "KillRelaunchAskToast",
                KillRelaunchAskToastBox.IsChecked == true);
        }
    }
}
