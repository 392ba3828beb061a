/*
 * Shows a two-column editor for process-name lists, and Mode picks which stored list it edits. The
 * left column holds candidates: detected processes, or the downloaded catalog in catalog modes.
 * The right column holds the names saved in the chosen list. Each column keeps a full master List
 * and a filtered ObservableCollection bound to its grid, and ApplyFilter rebuilds the collection
 * after each change or search keystroke. Plus, minus and Enter in the manual box persist the
 * change through the optimizePRO from LivePro, move the row to the other column and restamp
 * badges; catalog modes then ask the running app to reapply its catalog filters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;

namespace lanneren.Engine.Windows;

public sealed partial class ProProcessListWindow : AppWindowBase
{
    /// <summary>
    /// Fixed at construction; every switch below reads it to choose the texts, the getter that
    /// feeds each column and the add or remove method that persists a change.
    /// </summary>
    public ProProcessListMode Mode { get; }

    /// <summary>
    /// The parameterless form opens the kernel-timer skip list, which is also the default branch of
    /// every Mode switch in this class.
    /// </summary>
    public ProProcessListWindow()
        : this(ProProcessListMode.KernelTimerSkip)
    {
    }

    /// <summary>
    /// Full, unfiltered rows for the left column; _candidates holds only the subset that matches
    /// the left search box.
    /// </summary>
    private readonly List<ProcessListEntryItem> _candidatesMaster = new();
    /// <summary>
    /// Full rows for the right column; while the RamCleanSkip preview is on it also carries
    /// catalog-owned rows that cannot be removed.
    /// </summary>
    private readonly List<ProcessListEntryItem> _savedMaster = new();
    /// <summary>
    /// Bound to CandidatesDataGrid; rows are added only by ApplyFilter, and AddCandidate_Click
    /// removes single rows directly.
    /// </summary>
    private readonly ObservableCollection<ProcessListEntryItem> _candidates = new();
    private readonly ObservableCollection<ProcessListEntryItem> _saved = new();

    /// <summary>
    /// Mode is set first because IsCatalogMode reads it when sizing: catalog modes get an 1100x860
    /// window, the others 1020x800.
    /// </summary>
    public ProProcessListWindow(ProProcessListMode mode)
    {
        Mode = mode;
        InitializeComponent();
        UsePopupDialogChrome(true);
        SetTitleBar(TitleBar);
        SetSize(IsCatalogMode ? 1100 : 1020, IsCatalogMode ? 860 : 800);
        CenterOnScreen();

        // Turns off resizing and maximizing, but only when the presenter is an overlapped one.
        if (AppWindow.Presenter is OverlappedPresenter p)
        {
            p.IsResizable = false;
            p.IsMaximizable = false;
        }

        ApplyModeTitle();
        // The grids bind to the filtered collections, so later refills only need to rebuild those
        // collections.
        CandidatesDataGrid.ItemsSource = _candidates;
        SavedDataGrid.ItemsSource = _saved;

        // The saved list loads synchronously from stored settings, but the candidate load starts
        // without being awaited. The constructor returns while the catalog or detected list is
        // still being fetched, and the refresh button stays disabled until that load ends.
        LoadSavedList();
        LoadCandidatesListAsync();
    }

    private void ApplyModeTitle()
    {
        // Called from the constructor and again after a non-empty catalog load, where it restores
        // the left subtitle that the empty-catalog message may have replaced. Each named element
        // is null-checked, and catalog-only texts are blanked or collapsed outside catalog modes.
        if (CatalogIntroPanel != null)
            CatalogIntroPanel.Visibility = IsCatalogMode ? Visibility.Visible : Visibility.Collapsed;

        if (CatalogMoveHint != null)
            CatalogMoveHint.Text = IsCatalogMode
                ? LangExtension.Get("pro_catalog_move_hint",
                    "Left column runs. Right column is your exceptions. Plus moves right, minus moves back.")
                : string.Empty;

        if (ManualInputLabel != null)
            ManualInputLabel.Text = IsCatalogMode
                ? LangExtension.Get("pro_catalog_add_skip", "Add a name to your exceptions")
                : LangExtension.Get("input_enter", "Type a process name and press Enter");

        if (CatalogStampText != null)
            CatalogStampText.Text = IsCatalogMode
                ? LangExtension.Get("pro_skip_badge_catalog", "SW list")
                : string.Empty;

        // Only the four catalog modes set CatalogIntroText; in the other modes its panel is
        // collapsed above.
        switch (Mode)
        {
            case ProProcessListMode.GamePriorityExclude:
                AppName_TopBar.Text = LangExtension.Get("pro_priority_list_title", "LanneRen - Game priority: exclusions");
                SetColumnCopy(
                    LangExtension.Get("pro_priority_list_left", "Detected / recommended games"),
                    LangExtension.Get("pro_priority_list_left_sub", "Plus: do not change priority for this game."),
                    LangExtension.Get("pro_priority_list_right", "Exclusions (do not change priority)"),
                    LangExtension.Get("pro_priority_list_right_sub", "These games keep their current priority."));
                break;

            case ProProcessListMode.CatalogSuspendSkip:
                AppName_TopBar.Text = LangExtension.Get("pro_catalog_suspend_title", "LanneRen - pause exceptions");
                if (CatalogIntroText != null)
                    CatalogIntroText.Text = LangExtension.Get("pro_catalog_intro_suspend",
                        "When a game goes fullscreen, LanneRen pauses these apps. They stay in RAM and come back after the session.");
                SetColumnCopy(
                    LangExtension.Get("pro_catalog_suspend_on", "Active - will pause"),
                    LangExtension.Get("pro_catalog_col_active_sub", "LanneRen will pause these during a game."),
                    LangExtension.Get("pro_catalog_suspend_off", "Pause exceptions"),
                    LangExtension.Get("pro_catalog_col_skip_sub", "LanneRen will not touch these."));
                break;

            case ProProcessListMode.CatalogKillSkip:
                AppName_TopBar.Text = LangExtension.Get("pro_catalog_kill_title", "LanneRen - close exceptions");
                if (CatalogIntroText != null)
                    CatalogIntroText.Text = LangExtension.Get("pro_catalog_intro_kill",
                        "When a game goes fullscreen, LanneRen closes these processes. " +
                        "Restored means the catalog starts that app again after the session, only if it was closed during that session.");
                SetColumnCopy(
                    LangExtension.Get("pro_catalog_kill_on", "Active - will close"),
                    LangExtension.Get("pro_catalog_col_active_sub_kill", "LanneRen will close these during a game. Restored = start again after the session, only if it was closed."),
                    LangExtension.Get("pro_catalog_kill_off", "Close exceptions"),
                    LangExtension.Get("pro_catalog_col_skip_sub_kill", "LanneRen will not close these."));
                break;

            case ProProcessListMode.CatalogExcludeSkip:
                AppName_TopBar.Text = LangExtension.Get("pro_catalog_exclude_title", "LanneRen - fullscreen-skip exceptions");
                if (CatalogIntroText != null)
                    CatalogIntroText.Text = LangExtension.Get("pro_catalog_intro_exclude",
                        "LanneRen will not start PRO when these apps are fullscreen (browser, Discord).");
                SetColumnCopy(
                    LangExtension.Get("pro_catalog_exclude_on", "Active - skip fullscreen"),
                    LangExtension.Get("pro_catalog_col_active_sub_exclude", "Fullscreen here will not start PRO."),
                    LangExtension.Get("pro_catalog_exclude_off", "Fullscreen-skip exceptions"),
                    LangExtension.Get("pro_catalog_col_skip_sub_exclude", "Fullscreen here can start PRO."));
                break;

            case ProProcessListMode.RamCleanSkip:
                AppName_TopBar.Text = LangExtension.Get("ram_clean_skip_title", "LanneRen - RAM clean: skip list");
                SetColumnCopy(
                    LangExtension.Get("ram_clean_skip_left", "Running processes"),
                    LangExtension.Get("ram_clean_skip_left_sub", "Plus: do not trim RAM for this process."),
                    LangExtension.Get("ram_clean_skip_right", "Skipped processes (no RAM trim)"),
                    LangExtension.Get("ram_clean_skip_right_sub", "Your extras. Turn on preview to see the LanneRen catalog with badges."));

                // The preview checkbox is visible only with PRO catalog access, and it starts
                // checked only when that access exists and the app's stored RamCleanCatalogPreview
                // flag is on.
                if (RamCleanCatalogPreviewCheck != null)
                {
                    var showPreview = Application.Current is App dimmer && dimmer.HasProCatalogAccess();
                    RamCleanCatalogPreviewCheck.Visibility = showPreview ? Visibility.Visible : Visibility.Collapsed;
                    RamCleanCatalogPreviewCheck.IsChecked =
                        showPreview
                        && Application.Current is App hush
                        && hush.RamCleanCatalogPreview;
                }
                break;

            case ProProcessListMode.CatalogRamSkip:
                AppName_TopBar.Text = LangExtension.Get("pro_catalog_ram_title", "LanneRen - RAM skip catalog");
                if (CatalogIntroText != null)
                    CatalogIntroText.Text = LangExtension.Get("pro_catalog_intro_ram",
                        "LanneRen does not trim RAM for these processes. Input and kernel stay locked. " +
                        "Plus moves a name to exceptions (trim anyway) only for games and capture apps.");
                SetColumnCopy(
                    LangExtension.Get("pro_catalog_ram_on", "Active - will skip RAM trim"),
                    LangExtension.Get("pro_catalog_col_active_sub_ram", "RAM clean will not touch these. Input and kernel cannot be moved."),
                    LangExtension.Get("pro_catalog_ram_off", "RAM skip exceptions"),
                    LangExtension.Get("pro_catalog_col_skip_sub_ram", "These still get RAM trim, unless they are input or kernel."));
                break;

            default:
                AppName_TopBar.Text = LangExtension.Get("pro_kt_list_title", "LanneRen - Kernel Timer: skip list");
                SetColumnCopy(
                    LangExtension.Get("pro_kt_list_left", "Detected / recommended games"),
                    LangExtension.Get("pro_kt_list_left_sub", "Plus adds the game to the skip list (no high-freq timer)."),
                    LangExtension.Get("pro_kt_list_right", "Skipped games (no high-freq timer)"),
                    LangExtension.Get("pro_kt_list_right_sub", "These games will not get the high-freq timer."));
                break;
        }
    }

    private void SetColumnCopy(string leftTitle, string leftSub, string rightTitle, string rightSub)
    {
        // Writes the four column headings; any element that is missing is skipped.
        if (CandidatesHeaderText != null) CandidatesHeaderText.Text = leftTitle;
        if (CandidatesSubText != null) CandidatesSubText.Text = leftSub;
        if (SavedHeaderText != null) SavedHeaderText.Text = rightTitle;
        if (SavedSubText != null) SavedSubText.Text = rightSub;
    }

    private async void btnRefreshCandidates_Click(object sender, RoutedEventArgs e)
    {
        // A manual refresh reruns the full candidate load, which in RamCleanSkip mode also
        // rebuilds the saved column.
        await LoadCandidatesListAsync();
    }

    /// <summary>
    /// True only while the box is ticked in RamCleanSkip and the app still reports catalog access,
    /// so losing access hides the preview on the next saved-list load even if the box stays ticked.
    /// </summary>
    private bool ShowRamCatalogPreview =>
        Mode == ProProcessListMode.RamCleanSkip
        && RamCleanCatalogPreviewCheck?.IsChecked == true
        && Application.Current is App d
        && d.HasProCatalogAccess();

    /// <summary>
    /// Prefers the app's shared optimizePRO; outside an App, or when that is null, it returns a
    /// fresh instance, so reads and writes then go through a new object.
    /// </summary>
    private optimizePRO LivePro()
        => Application.Current is App app ? (app.optimizeProApp ?? new optimizePRO()) : new optimizePRO();

    private void RamCleanCatalogPreviewCheck_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing outside RamCleanSkip. Without catalog access the tick is undone and nothing
        // is stored; otherwise the state is saved as the RamCleanCatalogPreview setting and the
        // right column is rebuilt with or without catalog rows.
        if (Mode != ProProcessListMode.RamCleanSkip)
            return;
        if (!(Application.Current is App app) || !app.HasProCatalogAccess())
        {
            if (RamCleanCatalogPreviewCheck != null)
                RamCleanCatalogPreviewCheck.IsChecked = false;
            return;
        }

        app.SettingUse("RamCleanCatalogPreview", RamCleanCatalogPreviewCheck?.IsChecked == true);
        LoadSavedList();
    }

    /// <summary>
    /// The four modes that edit exceptions to a downloaded catalog rather than a purely local list.
    /// </summary>
    private bool IsCatalogMode =>
        Mode is ProProcessListMode.CatalogSuspendSkip
            or ProProcessListMode.CatalogKillSkip
            or ProProcessListMode.CatalogExcludeSkip
            or ProProcessListMode.CatalogRamSkip;

    private async Task LoadCandidatesListAsync()
    {
        // The refresh button is disabled for the whole load and re-enabled in finally, so a failed
        // load does not leave it dead, and the button cannot start a second load while one runs.
        btnRefreshCandidates.IsEnabled = false;
        try
        {
            if (IsCatalogMode)
            {
                // Catalog lists are fetched first; only then are the per-mode last catalog and the
                // user's exceptions for it read.
                var pro = Application.Current is App app ? (app.optimizeProApp ?? new optimizePRO()) : new optimizePRO();
                await pro.LoadProApiListsAsync();

                // Suspend is the fallback arm, so CatalogSuspendSkip is covered by it.
                var lastCsv = Mode switch
                {
                    ProProcessListMode.CatalogKillSkip => pro.GetApiCatalogKillLast(),
                    ProProcessListMode.CatalogExcludeSkip => pro.GetApiCatalogExcludeLast(),
                    ProProcessListMode.CatalogRamSkip => pro.GetApiCatalogRamLast(),
                    _ => pro.GetApiCatalogSuspendLast()
                };
                var names = ProProcessListUi.ParseNames(lastCsv);
                // Built with ProcessSkipLists so lookups follow its name-matching rules; it holds
                // the user's exceptions, which belong to the right column and are kept out of the
                // left one.
                var skip = ProcessSkipLists.NewNameSet();
                ProcessSkipLists.AddNames(skip, ProProcessListUi.ParseNames(
                    Mode switch
                    {
                        ProProcessListMode.CatalogKillSkip => pro.GetApiCatalogKillSkip(),
                        ProProcessListMode.CatalogExcludeSkip => pro.GetApiCatalogExcludeSkip(),
                        ProProcessListMode.CatalogRamSkip => pro.GetApiCatalogRamSkip(),
                        _ => pro.GetApiCatalogSuspendSkip()
                    }));
                // An empty catalog replaces the left subtitle with a sign-in hint; a later
                // non-empty load calls ApplyModeTitle to restore the normal subtitle.
                if (names.Count == 0)
                {
                    if (CandidatesSubText != null)
                        CandidatesSubText.Text = LangExtension.Get(
                            "pro_catalog_empty",
                            "This LanneRen list is empty. Sign in with PRO and refresh.");
                }
                else
                {
                    ApplyModeTitle();
                }

                // Candidates are catalog names that are not already exceptions. In suspend and
                // kill modes, names flagged by IsNeverSuspend are also dropped, while exclude and
                // RAM modes keep them. Example: with catalog names a.exe and b.exe and b.exe
                // excepted, only a.exe is listed, unless it is flagged never-suspend in suspend or
                // kill mode.
                ProProcessListUi.FillFromNames(
                    _candidatesMaster,
                    names.Where(n =>
                        !ProcessSkipLists.IsSkipped(skip, n)
                        && (Mode is ProProcessListMode.CatalogExcludeSkip or ProProcessListMode.CatalogRamSkip
                            || !ProcessSkipLists.IsNeverSuspend(n))),
                    preserveMonitorState: true,
                    skipCatalogUiFields: true);
                // Both stampers check Mode themselves, so here the first affects only kill mode
                // and the second only the RAM modes.
                StampCatalogKillReenable(_candidatesMaster);
                StampRamSkipKinds(_candidatesMaster);
            }
            else
            {
                // RamCleanSkip needs the catalog lists for its preview rows and badges. Any
                // exception from the fetch is ignored, so the detected list still loads.
                if (Mode == ProProcessListMode.RamCleanSkip)
                {
                    var pro = LivePro();
                    try
                    {
                        await pro.LoadProApiListsAsync();
                    }
                    catch { }
                }

                // Detected processes are read from a new optimizePRO, not from LivePro.
                ProProcessListUi.Fill(
                    _candidatesMaster,
                    new optimizePRO().GetLastDetectedProcessList(),
                    preserveMonitorState: true,
                    skipCatalogUiFields: true);

                // The saved column is rebuilt after the fetch so preview rows and badges use the
                // catalog just loaded.
                if (Mode == ProProcessListMode.RamCleanSkip)
                    LoadSavedList();
            }

            // Refilters with whatever search text is already typed.
            ApplyFilter(SearchCandidatesBox?.Text, _candidatesMaster, _candidates);
        }
        finally
        {
            btnRefreshCandidates.IsEnabled = true;
        }
    }

    private void LoadSavedList()
    {
        // Reads the stored list for the current Mode and rebuilds the right column from it, adding
        // catalog preview rows in RamCleanSkip.
        var pro = LivePro();
        var csv = Mode switch
        {
            ProProcessListMode.GamePriorityExclude => pro.GetGamePriorityExcludeList(),
            ProProcessListMode.CatalogSuspendSkip => pro.GetApiCatalogSuspendSkip(),
            ProProcessListMode.CatalogKillSkip => pro.GetApiCatalogKillSkip(),
            ProProcessListMode.CatalogExcludeSkip => pro.GetApiCatalogExcludeSkip(),
            ProProcessListMode.CatalogRamSkip => pro.GetApiCatalogRamSkip(),
            ProProcessListMode.RamCleanSkip => pro.GetRamCleanSkipList(),
            _ => pro.GetKernelTimerSkipList()
        };

        // Suspend, kill and RAM catalog modes show only exceptions whose names are still in the
        // current catalog; stored exceptions for names the catalog no longer lists are not shown.
        // CatalogExcludeSkip is not in this branch and uses the plain fill at the end.
        if (Mode is ProProcessListMode.CatalogSuspendSkip or ProProcessListMode.CatalogKillSkip
            || Mode == ProProcessListMode.CatalogRamSkip)
        {
            var catalog = ProcessSkipLists.NewNameSet();
            ProcessSkipLists.AddNames(
                catalog,
                ProProcessListUi.ParseNames(
                    Mode == ProProcessListMode.CatalogKillSkip
                        ? pro.GetApiCatalogKillLast()
                        : Mode == ProProcessListMode.CatalogRamSkip
                            ? pro.GetApiCatalogRamLast()
                            : pro.GetApiCatalogSuspendLast()));
            ProProcessListUi.FillFromNames(
                _savedMaster,
                ProProcessListUi.ParseNames(csv).Where(n => ProcessSkipLists.IsSkipped(catalog, n)),
                preserveMonitorState: true,
                skipCatalogUiFields: false);
            // Badges are restamped after every fill, because fresh rows arrive without them.
            StampCatalogKillReenable(_savedMaster);
            StampRamSkipKinds(_savedMaster);
        }
        else if (Mode == ProProcessListMode.RamCleanSkip)
        {
            // The user's own rows are forced non-catalog, so their minus button works and they get
            // no catalog badge by default.
            ProProcessListUi.Fill(_savedMaster, csv, preserveMonitorState: true, skipCatalogUiFields: false);
            foreach (var p in _savedMaster)
                p.IsCatalogOwned = false;
            if (ShowRamCatalogPreview)
            {
                // The set of names to leave out of the preview starts with the user's own list, so
                // no name appears twice in the column.
                var extraSet = ProcessSkipLists.NewNameSet();
                ProcessSkipLists.AddNames(extraSet, ProProcessListUi.ParseNames(csv));
                // The catalogue's exceptions are trimmed, so they are no part of the preview.
                ProcessSkipLists.AddNames(extraSet, ProProcessListUi.ParseNames(pro.GetApiCatalogRamSkip()));
                // Example: catalog x.exe, y.exe and z.exe, with y.exe in the user's list and z.exe
                // a catalog exception, leaves only x.exe as a preview row.
                var catalogNames = ProProcessListUi.ParseNames(pro.GetApiCatalogRamLast())
                    .Where(n => !ProcessSkipLists.IsSkipped(extraSet, n))
                    .ToList();
                var catalogFilled = new List<ProcessListEntryItem>();
                ProProcessListUi.FillFromNames(catalogFilled, catalogNames, preserveMonitorState: true, skipCatalogUiFields: false);
                // Marked catalog-owned so RemoveSaved_Click ignores them and the default badge
                // branch gives them the catalog badge.
                foreach (var p in catalogFilled)
                    p.IsCatalogOwned = true;
                StampRamSkipKinds(catalogFilled);
                _savedMaster.AddRange(catalogFilled);
            }
        }
        else
        {
            // Game priority, kernel timer and CatalogExcludeSkip show the stored list as it is.
            ProProcessListUi.Fill(_savedMaster, csv, preserveMonitorState: true, skipCatalogUiFields: false);
        }

        ApplyFilter(SearchSavedBox?.Text, _savedMaster, _saved);
    }

    /// <summary>Green badge for catalog apps that are started again after the session.</summary>
    private void StampCatalogKillReenable(IEnumerable<ProcessListEntryItem>? rows)
    {
        // Acts only in CatalogKillSkip; in every other mode row badges are left untouched.
        if (Mode != ProProcessListMode.CatalogKillSkip || rows == null)
            return;

        var re = ProcessSkipLists.NewNameSet();
        var pro = Application.Current is App app
            ? (app.optimizeProApp ?? new optimizePRO())
            : new optimizePRO();
        // Names the catalog starts again after a session. Rows not in this set have any old badge
        // cleared, so a rerun over a whole list also removes stale badges.
        ProcessSkipLists.AddNames(re, ProProcessListUi.ParseNames(pro.GetApiCatalogKillReenableLast()));

        foreach (var item in rows)
        {
            if (item == null)
                continue;
            if (ProcessSkipLists.IsSkipped(re, item.ProcessName ?? ""))
            {
                item.SkipBadgeVisibility = Visibility.Visible;
                item.SkipBadgeText = LangExtension.Get("pro_skip_badge_reenable", "Restored");
                item.SkipReasonTooltip = LangExtension.Get(
                    "pro_skip_why_reenable",
                    "LanneRen starts this catalog app again after the session, only if it was closed during that session.");
                // Opaque green text and border over a background of the same green at alpha 51 of
                // 255, about 20 percent.
                item.SkipBadgeForeground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 30, 179, 74));
                item.SkipBadgeBorder = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 30, 179, 74));
                item.SkipBadgeBackground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(51, 30, 179, 74));
            }
            else
            {
                item.SkipBadgeVisibility = Visibility.Collapsed;
                item.SkipBadgeText = "";
                item.SkipReasonTooltip = "";
                item.SkipBadgeForeground = null;
                item.SkipBadgeBorder = null;
                item.SkipBadgeBackground = null;
            }
        }
    }

    /// <summary>Why RAM clean will not touch this process (catalog RAM list).</summary>
    private void StampRamSkipKinds(IEnumerable<ProcessListEntryItem>? rows)
    {
        // Acts only in the two RAM modes; a null row list is ignored.
        if (rows == null)
            return;
        if (Mode is not (ProProcessListMode.CatalogRamSkip or ProProcessListMode.RamCleanSkip))
            return;

        var pro = Application.Current is App app
            ? (app.optimizeProApp ?? new optimizePRO())
            : new optimizePRO();
        // Per-name kinds from the catalog's RAM level data, keyed by normalized name.
        var kinds = ProApiLists.ParseLevels(pro.GetApiCatalogRamLastLevels());

        foreach (var item in rows)
        {
            if (item == null)
                continue;
            var name = item.ProcessName ?? "";
            // The key is normalized to match the dictionary keys; an empty name skips the lookup.
            var key = ProcessSkipLists.NormalizeName(name);
            var kind = ProcessSkipKind.None;
            if (key.Length > 0 && kinds.TryGetValue(key, out var k))
                kind = k;
            // Without a catalog level, the local classifier decides; if both give None, the
            // default branch handles the row.
            if (kind == ProcessSkipKind.None)
                kind = ProcessSkipLists.ClassifyFreezeSkip(name);

            switch (kind)
            {
                case ProcessSkipKind.Never:
                    StampRamBadge(item, "Kernel", 232, 92, 92,
                        "Windows kernel. RAM trim can freeze the PC. Locked.");
                    break;
                case ProcessSkipKind.Input:
                    StampRamBadge(item, "Input", 224, 177, 95,
                        "Keyboard, mouse or overlay. RAM trim can lock input. Locked.");
                    break;
                case ProcessSkipKind.AntyCheat:
                    StampRamBadge(item, "Anticheat", 196, 122, 200,
                        "Anticheat or launcher. RAM trim can hitch or kick.");
                    break;
                case ProcessSkipKind.System:
                    StampRamBadge(item, "System", 224, 122, 95,
                        "Windows system process. RAM trim can hitch the desktop.");
                    break;
                // Unclassified rows get the catalog badge only when they are catalog-owned; any
                // other row has its badge cleared.
                default:
                    if (item.IsCatalogOwned)
                        StampRamBadge(item,
                            LangExtension.Get("pro_skip_badge_catalog", "SW list"),
                            47, 234, 21,
                            LangExtension.Get("ram_clean_catalog_badge_tip", "LanneRen catalog. RAM clean will not trim this process."));
                    else
                    {
                        item.SkipBadgeVisibility = Visibility.Collapsed;
                        item.SkipBadgeText = "";
                        item.SkipReasonTooltip = "";
                        item.SkipBadgeForeground = null;
                        item.SkipBadgeBorder = null;
                        item.SkipBadgeBackground = null;
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Uses the same scheme as the restore badge: text and border at full alpha, and the background
    /// at alpha 51 of the same color.
    /// </summary>
    private static void StampRamBadge(
        ProcessListEntryItem item,
        string text,
        byte r,
        byte g,
        byte b,
        string tip)
    {
        item.SkipBadgeVisibility = Visibility.Visible;
        item.SkipBadgeText = text;
        item.SkipReasonTooltip = tip;
        item.SkipBadgeForeground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, r, g, b));
        item.SkipBadgeBorder = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, r, g, b));
        item.SkipBadgeBackground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(51, r, g, b));
    }

    private void PersistAdd(string name)
    {
        // Writes the name into the list Mode selects, then, in catalog modes, has the app reapply
        // catalog filters so they follow the new exception.
        var pro = LivePro();
        switch (Mode)
        {
            case ProProcessListMode.GamePriorityExclude:
                pro.AddProcessToGamePriorityExcludeList(name);
                break;
            case ProProcessListMode.CatalogSuspendSkip:
                pro.AddApiCatalogSuspendSkip(name);
                break;
            case ProProcessListMode.CatalogKillSkip:
                pro.AddApiCatalogKillSkip(name);
                break;
            case ProProcessListMode.CatalogExcludeSkip:
                pro.AddApiCatalogExcludeSkip(name);
                break;
            case ProProcessListMode.CatalogRamSkip:
                pro.AddApiCatalogRamSkip(name);
                break;
            case ProProcessListMode.RamCleanSkip:
                pro.AddProcessToRamCleanSkipList(name);
                break;
            default:
                pro.AddProcessToKernelTimerSkipList(name);
                break;
        }

        NotifyCatalogFiltersChanged();
    }

    private void PersistRemove(string name)
    {
        // Removes the name from the list Mode selects, then triggers the same catalog-filter
        // reapply as PersistAdd.
        var pro = LivePro();
        switch (Mode)
        {
            case ProProcessListMode.GamePriorityExclude:
                pro.RemoveProcessFromGamePriorityExcludeList(name);
                break;
            case ProProcessListMode.CatalogSuspendSkip:
                pro.RemoveApiCatalogSuspendSkip(name);
                break;
            case ProProcessListMode.CatalogKillSkip:
                pro.RemoveApiCatalogKillSkip(name);
                break;
            case ProProcessListMode.CatalogExcludeSkip:
                pro.RemoveApiCatalogExcludeSkip(name);
                break;
            case ProProcessListMode.CatalogRamSkip:
                pro.RemoveApiCatalogRamSkip(name);
                break;
            case ProProcessListMode.RamCleanSkip:
                pro.RemoveProcessFromRamCleanSkipList(name);
                break;
            default:
                pro.RemoveProcessFromKernelTimerSkipList(name);
                break;
        }

        NotifyCatalogFiltersChanged();
    }

    /// <summary>Reapplies the catalog filters after the exception list changes.</summary>
    private void NotifyCatalogFiltersChanged()
    {
        // Local lists need no reapply.
        if (!IsCatalogMode)
            return;
        // Only the app's shared instance is told; if it is null, nothing is reapplied.
        if (Application.Current is App app)
            app.optimizeProApp?.ReapplyCatalogFiltersFromVault();
    }

    /// <summary>
    /// Delegates to ProProcessListUi so the plus, minus and manual paths all work on the same bare
    /// name.
    /// </summary>
    private static string StripProfileSuffix(string value)
        => ProProcessListUi.StripProfileSuffix(value);

    private void AddCandidate_Click(object sender, RoutedEventArgs e)
    {
        // The row comes from the clicked button's DataContext; any other sender is ignored.
        if (sender is not Button btn || btn.DataContext is not ProcessListEntryItem item)
            return;

        var name = StripProfileSuffix(item.ProcessName);
        if (string.IsNullOrWhiteSpace(name))
            return;

        // Locked names are refused without a message: hard excludes in exclude mode, and
        // RAM-locked names in RAM catalog mode.
        if (Mode == ProProcessListMode.CatalogExcludeSkip && ProHardExcludes.IsLocked(name))
            return;
        if (Mode == ProProcessListMode.CatalogRamSkip
            && (Application.Current is App ramApp ? (ramApp.optimizeProApp ?? new optimizePRO()) : new optimizePRO())
               .IsRamCleanSkipLocked(name))
            return;

        // Caches the icon from the running process by name before the list is changed.
        ProcessListIconHelper.CacheIconFromRunningProcess(name);
        PersistAdd(name);

        // The master loses the name by case-insensitive match, while the visible collection drops
        // this exact row, so the left column updates without a full refilter.
        _candidatesMaster.RemoveAll(p => string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase));
        _candidates.Remove(item);

        // A saved row is created only when no row of that name exists, case-insensitively, and it
        // reuses the candidate's icon.
        if (!_savedMaster.Any(p => string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase)))
        {
            var row = ProcessListIconHelper.CreateEntry(name, item.IconSource);
            // Rows the user adds in RamCleanSkip are not catalog-owned, so they stay removable.
            if (Mode == ProProcessListMode.RamCleanSkip)
                row.IsCatalogOwned = false;
            StampRamSkipKinds(new[] { row });
            _savedMaster.Add(row);
            // The whole list is restamped so the kill-mode restore badge is correct for the new
            // row.
            StampCatalogKillReenable(_savedMaster);
            ApplyFilter(SearchSavedBox?.Text, _savedMaster, _saved);
        }
    }

    private void RemoveSaved_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.DataContext is not ProcessListEntryItem item)
            return;

        var name = StripProfileSuffix(item.ProcessName);
        if (string.IsNullOrWhiteSpace(name))
            return;

        // Catalog preview rows cannot be removed; minus does nothing for them.
        if (item.IsCatalogOwned)
            return;

        PersistRemove(name);

        _savedMaster.RemoveAll(p => string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase));
        _saved.Remove(item);

        // The name returns to the left column only if it is absent there; the new row is flagged
        // IsMonitorOnly and gets badges.
        if (!_candidatesMaster.Any(p => string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase)))
        {
            var entry = ProcessListIconHelper.CreateEntry(name, item.IconSource); entry.IsMonitorOnly = true;
            _candidatesMaster.Add(entry);
            StampCatalogKillReenable(_candidatesMaster);
            StampRamSkipKinds(new[] { entry });
            ApplyFilter(SearchCandidatesBox?.Text, _candidatesMaster, _candidates);
        }
    }

    private void ManualProcessInput_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only Enter submits; every other key is ignored.
        if (e.Key != VirtualKey.Enter)
            return;

        // Input is trimmed and any profile suffix stripped before any check, so surrounding spaces
        // never reach the stored list.
        var processName = StripProfileSuffix(ManualProcessInput.Text.Trim());
        if (string.IsNullOrWhiteSpace(processName))
            return;

        // Manual entry repeats the hard-exclude lock and the RAM lock check used in
        // AddCandidate_Click.
        if (Mode == ProProcessListMode.CatalogExcludeSkip && ProHardExcludes.IsLocked(processName))
            return;
        if (Mode == ProProcessListMode.CatalogRamSkip && LivePro().IsRamCleanSkipLocked(processName))
            return;

        ProcessListIconHelper.CacheIconFromRunningProcess(processName);
        PersistAdd(processName);
        // The box is cleared only after a successful add; an empty or refused name leaves the text
        // in place.
        ManualProcessInput.Text = string.Empty;

        // A row added by hand has no icon source, and it is added only when the name is not
        // already saved.
        if (!_savedMaster.Any(p => string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase)))
        {
            _savedMaster.Add(ProcessListIconHelper.CreateEntry(processName, null));
            StampCatalogKillReenable(_savedMaster);
            ApplyFilter(SearchSavedBox?.Text, _savedMaster, _saved);
        }

        // If the name was on the left, it is removed there and the left column refiltered,
        // mirroring the plus button.
        var cand = _candidatesMaster.FirstOrDefault(p => string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase));
        if (cand != null)
        {
            _candidatesMaster.Remove(cand);
            ApplyFilter(SearchCandidatesBox?.Text, _candidatesMaster, _candidates);
        }
    }

    private void SearchCandidatesBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Updates the placeholder hint for the box, then rebuilds the visible rows.
        SwSearchHint.Sync(SearchCandidatesBox, SearchCandidatesHint);
        ApplyFilter(SearchCandidatesBox.Text, _candidatesMaster, _candidates);
    }

    private void SearchSavedBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Same steps as the left search, for the right column.
        SwSearchHint.Sync(SearchSavedBox, SearchSavedHint);
        ApplyFilter(SearchSavedBox.Text, _savedMaster, _saved);
    }

    private static void ApplyFilter(string? filterText, List<ProcessListEntryItem> master, ObservableCollection<ProcessListEntryItem> target)
    {
        // Always clears and refills the target, so it also serves as a plain refresh, and rows
        // keep the master list's order. A blank or whitespace filter shows every row; otherwise
        // matching is a case-insensitive substring test on the trimmed query. Example: " CHR "
        // becomes "chr", which keeps chrome.exe but not firefox.exe.
        target.Clear();
        IEnumerable<ProcessListEntryItem> filtered = master;
        if (!string.IsNullOrWhiteSpace(filterText))
        {
            var q = filterText.Trim().ToLowerInvariant();
            // Null names count as empty, so they are shown only when there is no filter.
            filtered = master.Where(p => (p.ProcessName ?? string.Empty).ToLowerInvariant().Contains(q));
        }

        foreach (var row in filtered)
            target.Add(row);
    }

    private void Minimize_func(object sender, RoutedEventArgs e)
    {
        // Minimizes only through an overlapped presenter.
        if (AppWindow.Presenter is OverlappedPresenter p)
            p.Minimize();
    }

    /// <summary>
    /// Just closes the window; every list change was already persisted when it was made.
    /// </summary>
    private void Exit_func(object sender, RoutedEventArgs e) => Close();
}
