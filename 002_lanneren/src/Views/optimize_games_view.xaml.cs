/*
 * Code-behind for the games page: it binds observable game collections to the page's lists, shows
 * or hides the Pro catalog as the license state changes, and filters the catalog by search text.
 * It also switches between the dashboard and a game's detail pane, and probes which catalog games
 * are installed. _allGames is the master list, and _sidebarGames is rebuilt from it on each filter
 * change. The constructor hooks the lists and the license event. The Loaded handlers then apply
 * the license gate, which starts or clears the catalog load as the Pro state flips.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Properties.Langs;
using lanneren.Services;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Windows.Graphics;

namespace lanneren.Views;

public sealed partial class OptimizeGamesV : UserControl
{
    /// <summary>
    /// Remembers the last license state seen; Changed(app) reports whether it differs, so the
    /// license event only rebuilds the gate UI on a real change.
    /// </summary>
    readonly LicenseUiStamp _licenseStamp = new();
    /// <summary>
    /// Filtered view of _allGames shown in both the tile and row catalog lists; ApplySidebarFilter
    /// clears and refills it.
    /// </summary>
    readonly ObservableCollection<GameCardItem> _sidebarGames = new();
    readonly ObservableCollection<GameCardItem> _lastDoneGames = new();
    readonly ObservableCollection<GameCardItem> _newlyAddedGames = new();
    readonly ObservableCollection<GameCardItem> _foundOnPcGames = new();
    readonly ObservableCollection<GameCardItem> _lastUpdatedGames = new();
    /// <summary>
    /// Master catalog list; it is not bound to any control, and search never removes items from it.
    /// </summary>
    readonly List<GameCardItem> _allGames = new();
    private readonly optimizeGames _games = new();
    private readonly AppStartTruSmooth _startMonitor = new();
    private string _lastCfgPath = "";

    readonly List<string> _fivemCitizenList = new();
    readonly List<string> _fivemCitizenFilenames = new();
    private string _currentCitizenUrl = "";
    private string _currentCitizenName = "";
    private string _minecraftVersion = "";
    private string _modsid = "";
    private string _forgeId = "";
    private string _fabricId = "";
    private string _neoForgeId = "";
    /// <summary>
    /// Starts at 1 to match ChooseLODBIAS, which InitGameDrops preselects at index 1.
    /// </summary>
    private int _lodBiasModeIndex = 1;
    private int _lodBiasAppliedMode = -1;
    string _selectedMcCategory = "";
    List<string> _mcVersions = new();
    readonly List<string> _mcCategoryOrder = new();
    /// <summary>
    /// Keys compare case-insensitively, so "Release" and "release" hit the same entry.
    /// </summary>
    readonly Dictionary<string, List<string>> _mcVersionsByCategory = new(StringComparer.OrdinalIgnoreCase);
    // Cached loader ids per concrete MC version.
    readonly Dictionary<string, McLoaderIds> _mcLoaderCache = new(StringComparer.OrdinalIgnoreCase);
    readonly object _mcLoaderCacheLock = new();

    private string _startCommand = "";

    /// <summary>
    /// Controls must exist before ItemsSource binding, so InitializeComponent runs first; the
    /// dashboard is then shown without animation and the dropdowns are filled.
    /// </summary>
    public OptimizeGamesV()
    {
        try { InitializeComponent(); }
        catch (Exception ex)
        {
            // The failure is recorded and then rethrown, so a page that failed to build is never
            // handed out half-initialized.
            CrashProbe.Fail("OptimizeGamesV.InitializeComponent", ex);
            throw;
        }
        ListOfGames.ItemsSource = _sidebarGames;
        // Both catalog lists share one collection, so switching between tiles and rows needs no
        // copy of the data.
        if (ListOfGamesRows != null)
            ListOfGamesRows.ItemsSource = _sidebarGames;
        LastDoneList.ItemsSource = _lastDoneGames;
        NewlyAddedGamesList.ItemsSource = _newlyAddedGames;
        FoundOnPCList.ItemsSource = _foundOnPcGames;
        LastUpdatedConfigsList.ItemsSource = _lastUpdatedGames;
        HookGameWrapLists();
        ShowGamesPane(true, false);
        InitGameDrops();
        PaywallFoundGames.ConfigureHandlers(
            () => upgradeLicensce_click(null, null),
            () => test_pro_click(null, null));
        if (Application.Current is App appStamp)
            appStamp.LicenseUiChanged += (_, _) => DispatcherQueue.TryEnqueue(() =>
            {
                if (_licenseStamp.Changed(AppCurrent))
                    ApplyLicenseGateUi();
            });
        HintToolTip.ApplyHoverDelay(RemoveConfigFiles, 180, false);
        HintToolTip.ApplyHoverDelay(BackupFolder_new, 180, false);
        HintToolTip.ApplyHoverDelay(BackupConfig_new, 180, false);

        // Starts the installed-programs inventory only if the app has not loaded it yet; the
        // returned task is not awaited.
        if (AppCurrent?.InstalledProgramsData_loaded != true)
            StartupPipeline.EnsureInstalledInventoryAsync();
    }

    private void PaywallHero_SizeChanged(object sender, SizeChangedEventArgs e)
        => PaywallHeroLayout.Apply(PaywallHeroGrid, PaywallHeroActions, e.NewSize.Width);

    private void ShowCatalogLoadOverlay(bool show)
    {
        if (LoadBox == null) return;
        // Example: if a game's detail panel is visible, ShowCatalogLoadOverlay(true) still leaves
        // LoadBox collapsed.
        if (show && DetailScroll?.Visibility == Visibility.Visible)
            show = false; // never stack a global spinner on top of the selected game panel
        LoadBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private static App AppCurrent => Application.Current as App;


    /// <summary>
    /// Item order matters: selection indexes map to these positions, e.g. index 0 is Normal
    /// priority and LODBIAS_1 is index 1.
    /// </summary>
    private void InitGameDrops()
    {
        if (ChoosePriority != null)
        {
            ChoosePriority.ClearItems();
            ChoosePriority.AddItem(lang.Normal);
            ChoosePriority.AddItem(lang.AboveNormal);
            ChoosePriority.AddItem(lang.High);
            ChoosePriority.SetSelectedIndex(0, false);
        }

        if (ChooseLODBIAS != null)
        {
            ChooseLODBIAS.ClearItems();
            ChooseLODBIAS.AddItem(lang.LODBIAS_0);
            ChooseLODBIAS.AddItem(lang.LODBIAS_1);
            ChooseLODBIAS.AddItem(lang.LODBIAS_2);
            ChooseLODBIAS.AddItem(lang.LODBIAS_3);
            ChooseLODBIAS.AddItem(lang.LODBIAS_4);
            ChooseLODBIAS.AddItem(lang.LODBIAS_5);
            ChooseLODBIAS.AddItem(lang.LODBIAS_6);
            ChooseLODBIAS.SetSelectedIndex(1, false);
        }
    }


    /// <summary>
    /// Page load handler; it evaluates the license gate, sets the offline banner and plays the
    /// entrance animation, in that order.
    /// </summary>
    private void CheckLicenseType_load(object sender, RoutedEventArgs e)
    {
        ApplyLicenseGateUi();
        UpdateOfflineGamesBanner();
        PlayEnter();
    }

    private void UpdateOfflineGamesBanner()
    {
        try
        {
            if (OfflineGamesBanner == null) return;
            // The banner shows when the app is in offline-limited mode or the connectivity check
            // returns "Error" in any letter case; any exception leaves the banner unchanged.
            bool show = AppCurrent?.IsOfflineLimitedUi == true
                        || string.Equals(new Functions().CheckForInternetConnection(), "Error", StringComparison.OrdinalIgnoreCase);
            OfflineGamesBanner.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }
        catch
        {
            // never block page load on connectivity probe
        }
    }

    /// <summary>Fades and slides the main panel into place once per page instance.</summary>
    private void PlayEnter()
    {
        // _entered makes the animation run at most once per instance; if either target is missing,
        // nothing plays and the flag stays unset.
        if (_entered || Dock_main_panel == null || ContentShift == null) return;
        _entered = true;
        var fade = new DoubleAnimation { From = 0, To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(420)), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        Storyboard.SetTarget(fade, Dock_main_panel); Storyboard.SetTargetProperty(fade, "Opacity");
        // Content rises 18 units into place while fading in; the slide lasts 40 ms longer than the
        // fade.
        var rise = new DoubleAnimation { From = 18, To = 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(460)), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        Storyboard.SetTarget(rise, ContentShift); Storyboard.SetTargetProperty(rise, "Y");
        _enterStoryboard = new Storyboard();
        _enterStoryboard.Children.Add(fade);
        _enterStoryboard.Children.Add(rise);
        _enterStoryboard.Begin();
    }

    private void ApplyLicenseGateUi()
    {
        var app = AppCurrent;
        // Called here as well as in the event handler so the stamp is updated even when the gate
        // is applied from page load.
        _licenseStamp.Changed(app);

        // The previous Pro state is kept so only transitions act: false to true loads the catalog,
        // true to false clears it, and staying non-Pro only refreshes the paywall.
        bool isPro = _isProLicense;
        _isProLicense = app?.HasProCatalogAccess() ?? false;
        LicensePro.Visibility = _isProLicense ? Visibility.Visible : Visibility.Collapsed;
        NotInLicenseBasic.Visibility = _isProLicense ? Visibility.Collapsed : Visibility.Visible;

        // Trial UI shows for either trial flag; during a trial the regular Pro suggestion list is
        // hidden even with Pro access.
        bool trialUi = app?.trialbool == true || app?.trialPartner == true;
        if (ShowSuggestionList_trial != null)
            ShowSuggestionList_trial.Visibility = trialUi ? Visibility.Visible : Visibility.Collapsed;
        if (ShowSuggestionList != null)
            ShowSuggestionList.Visibility = _isProLicense && !trialUi ? Visibility.Visible : Visibility.Collapsed;

        if (test_pro != null)
            test_pro.Visibility = lanneren.Services.TrialUiHelper.CanOfferTrial(app)
                ? Visibility.Visible
                : Visibility.Collapsed;

        if (_isProLicense)
        {
            if (!isPro)
                LoadGamesCatalogAsync();
        }
        else
        {
            if (isPro)
                ClearProGamesCatalog();
            PaywallFoundGames.RefreshAsync();
        }
    }

    private void ClearProGamesCatalog()
    {
        _gamesCatalogGen++; // abort any in-flight catalog build from the Pro-tier we're leaving
        _allGames.Clear();
        _sidebarGames.Clear();
        _foundOnPcGames.Clear();
        _newlyAddedGames.Clear();
        _lastDoneGames.Clear();
        _lastUpdatedGames.Clear();
        _selected = null;
        // A failing pane switch is ignored, so the reset still reaches the app-wide game list
        // below.
        try { ShowGamesPane(true, animate: false); } catch { }
        if (Application.Current is App clrApp)
            clrApp.gamelist = Array.Empty<string>();
    }

    private void upgradeLicensce_click(object sender, RoutedEventArgs e)
    {
        lanneren.Services.TrialUpsellService.OpenPurchase("games_view", true);
    }


    private void Loaded_gamelist(object sender, RoutedEventArgs e)
    {
        _ = LoadGamesCatalogAsync();
    }

    /// <summary>
    /// Both the list and the empty-state text are hidden whatever the flag; ApplyFoundOnPcUi picks
    /// which one to show when the scan ends.
    /// </summary>
    private void SetFoundOnPcScanUi(bool scanning)
    {
        if (loadingInstalled != null)
            loadingInstalled.Visibility = scanning ? Visibility.Visible : Visibility.Collapsed;

        if (FoundOnPCList != null)
            FoundOnPCList.Visibility = Visibility.Collapsed;
        if (NoFoundGamesText != null)
            NoFoundGamesText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Writes results straight into each item's Date; each item is touched by exactly one worker,
    /// so no lock is taken per item.
    /// </summary>
    private void ScanInstalledGames(GameCardItem[] games)
    {
        // Warm up the installed-app inventory before the parallel probes.
        try { InstalledAppScanner.GetInstalledApplications(); }
        catch { }
        // The probe result is discarded; the call with a placeholder name and empty exe only runs
        // the lookup once before the parallel pass.
        try { _games.FindIfGameIsInstalled("__sw_warm__", ""); }
        catch { }

        // Worker count follows the CPU count within 2 to 8: 16 cores gives 8, and 1 core gives 2.
        int workers = Math.Clamp(Environment.ProcessorCount, 2, 8);
        Parallel.ForEach(games, new ParallelOptions { MaxDegreeOfParallelism = workers }, item =>
        {
            try
            {
                string? result = _games.FindIfGameIsInstalled(item.Name ?? "", item.Exe ?? "");
                // Empty, whitespace or "no" means not installed, and Date keeps its previous
                // value.
                if (!string.IsNullOrWhiteSpace(result) && result != "no")
                    item.Date = result;
            }
            catch
            {
                // per-game failure must not break the rest of the scan
            }
        });
    }

    /// <summary>
    /// Hides the scan spinner and shows either the found list or the empty-state text by count; the
    /// section container is made visible in both cases.
    /// </summary>
    private void ApplyFoundOnPcUi()
    {
        bool found = _foundOnPcGames.Count > 0;
        if (loadingInstalled != null)
            loadingInstalled.Visibility = Visibility.Collapsed;

        if (FoundOnPCList != null)
            FoundOnPCList.Visibility = found ? Visibility.Visible : Visibility.Collapsed;
        if (NoFoundGamesText != null)
            NoFoundGamesText.Visibility = found ? Visibility.Collapsed : Visibility.Visible;
        if (GamesFoundOnPC != null)
            GamesFoundOnPC.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// _sidebarGames is not passed because it holds the same item objects as _allGames.
    /// </summary>
    private void ApplyGameOptStatus()
    {
        GameOptResolver.ApplyAll(_allGames);
        GameOptResolver.ApplyAll(_foundOnPcGames);
        GameOptResolver.ApplyAll(_lastDoneGames);
        GameOptResolver.ApplyAll(_lastUpdatedGames);
        GameOptResolver.ApplyAll(_newlyAddedGames);
    }

    /// <summary>
    /// Fields are pipe-separated: id, name, image, exe, functions, required path, Steam path.
    /// Example: "7|Game|img.png" gives Id "7", Name "Game", and "img.png" as both image and icon,
    /// with the other fields empty. A line with no pipe returns null.
    /// </summary>
    private static GameCardItem? ParseGameLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;

        var parts = line.Split('|');
        if (parts.Length < 2) return null;

        return new GameCardItem
        {
            Id = parts[0],
            Name = parts.Length > 1 ? parts[1] : "",
            ImagePath = parts.Length > 2 ? parts[2] : "",
            BannerPath = "",
            IconPath = parts.Length > 2 ? parts[2] : "",
            Exe = parts.Length > 3 ? parts[3] : "",
            Functions = parts.Length > 4 ? parts[4] : "",
            PathNeed = parts.Length > 5 ? parts[5] : "",
            PathNeedSteam = parts.Length > 6 ? parts[6] : "",
            IsNew = CatalogNewFlag.Has(parts.Length > 4 ? parts[4] : ""),
            IsComingSoon = CatalogSoonFlag.Has(parts.Length > 4 ? parts[4] : "")
        };
    }

    private void SearchGame_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The hint checks the raw text, so whitespace hides it, while the filter trims; "  "
        // therefore hides the hint but still lists every game.
        SearchGameHint.Visibility = string.IsNullOrEmpty(SearchGame.Text)
            ? Visibility.Visible : Visibility.Collapsed;
        ApplySidebarFilter(SearchGame.Text);
        UpdateCatalogSearchUi();
    }

    private void ShowCatalogBtn_Click(object sender, RoutedEventArgs e)
    {
        // Entering browse mode clears any search so the full catalog is shown, not just the last
        // results.
        _catalogBrowse = !_catalogBrowse;
        if (_catalogBrowse && SearchGame != null && !string.IsNullOrWhiteSpace(SearchGame.Text))
            SearchGame.Text = "";
        ApplySidebarFilter(SearchGame?.Text);
        UpdateCatalogSearchUi();
    }

    private void UpdateCatalogSearchUi()
    {
        // The catalog replaces the dashboard when there is search text or browse mode is on;
        // otherwise the dashboard returns.
        bool searchMode = (SearchGame?.Text ?? "").Trim().Length > 0;
        bool showCatalog = searchMode || _catalogBrowse;

        if (ListOfGamesBorder != null)
            ListOfGamesBorder.Visibility = showCatalog ? Visibility.Visible : Visibility.Collapsed;
        if (DashboardHomeHost != null)
            DashboardHomeHost.Visibility = showCatalog ? Visibility.Collapsed : Visibility.Visible;

        if (CatalogSearchEmpty != null)
            CatalogSearchEmpty.Visibility = showCatalog && _sidebarGames.Count == 0
                ? Visibility.Visible : Visibility.Collapsed;

        if (CatalogSearchTitle != null)
            CatalogSearchTitle.Text = searchMode
                ? (IsPl() ? "Wyniki" : "Results")
                : (IsPl() ? "Wszystkie gry" : "All games");

        if (ShowCatalogBtn != null)
        {
            // The button is full opacity and reads as "back to cockpit" only while browsing
            // without a search.
            ShowCatalogBtn.Opacity = _catalogBrowse && !searchMode ? 1.0 : 0.92;
            ShowCatalogBtn.Content = _catalogBrowse && !searchMode
                ? LangExtension.Get("games_show_cockpit")
                : LangExtension.Get("nav_all_games");
        }

        // Relayout is queued rather than called directly, so it runs after the current handler
        // finishes.
        DispatcherQueue.TryEnqueue(RelayoutAllGameWraps);
        ApplyGamesCatalogView();
    }

    private void GamesCatalogView_Checked(object sender, RoutedEventArgs e)
    {
        // Unchecking fires for the other radio too, so only the checked sender counts; picking the
        // mode already active does nothing.
        if (sender is not RadioButton seg || seg.IsChecked != true) return;
        bool tiles = seg == GamesViewTilesSeg;
        if (_gamesCatalogTiles == tiles) return;
        _gamesCatalogTiles = tiles;
        ApplyGamesCatalogView();
    }

    private void ApplyGamesCatalogView()
    {
        bool tiles = _gamesCatalogTiles;
        SetVis(ListOfGames, tiles);
        SetVis(ListOfGamesRows, !tiles);
        if (tiles) DispatcherQueue.TryEnqueue(RelayoutAllGameWraps);
    }

    private void ApplySidebarFilter(string? query)
    {
        // Substring match ignoring case: "cra" keeps "Minecraft". Items with a null name never
        // match a non-empty query.
        var q = (query ?? "").Trim();
        _sidebarGames.Clear();
        foreach (var g in _allGames)
        {
            if (q.Length > 0 && !(g.Name ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
                continue;
            _sidebarGames.Add(g);
        }
    }

    /// <summary>Clears the search and shows the dashboard home.</summary>
    public void GoToDashboard()
    {
        // State is reset before UpdateCatalogSearchUi, so it sees an empty search with browse off
        // and brings the dashboard back.
        _catalogBrowse = false;
        if (SearchGame != null) SearchGame.Text = "";
        ApplySidebarFilter("");
        UpdateCatalogSearchUi();
        ShowGamesPane(dashboard: true, animate: true);
    }

    private void ShowGamesDashboard_click(object sender, RoutedEventArgs e)
    {
        GoToDashboard();
    }

    private void ShowGamesPane(bool dashboard, bool animate = true)
    {
        // Without animation the pane switches at once; otherwise the animation task is started and
        // not awaited.
        if (!animate) { SnapGamesPane(dashboard); return; }
        _ = AnimateDetailPaneAsync(dashboard);
    }

    /// <summary>Switches between dashboard and game detail immediately, without animation.</summary>
    private void SnapGamesPane(bool dashboard)
    {
        // Opacity is reset to 1 on both panes, so the snap never leaves one partly faded.
        if (DashboardScroll != null) { DashboardScroll.Opacity = 1; DashboardScroll.Visibility = dashboard ? Visibility.Visible : Visibility.Collapsed; }
        if (Dashboard_games != null) Dashboard_games.Visibility = Visibility.Visible;
        if (DetailScroll != null) { DetailScroll.Opacity = 1; DetailScroll.Visibility = dashboard ? Visibility.Collapsed : Visibility.Visible; }
        if (OptionsOfGame != null) OptionsOfGame.Visibility = Visibility.Visible;
        // The search bar belongs to the dashboard and is hidden while a game's detail is shown.
        if (GamesSearchChrome != null) GamesSearchChrome.Visibility = dashboard ? Visibility.Visible : Visibility.Collapsed;
    }

    private void HookGameWrapLists()
    {
        // The wrap layout is recomputed on resize and first load for each dashboard and tile list;
        // the row list is not hooked, and missing lists are skipped.
        foreach (var list in new[] { ListOfGames, LastDoneList, NewlyAddedGamesList, FoundOnPCList, LastUpdatedConfigsList })
        {
            if (list == null) continue;
            list.SizeChanged += GameWrapList_SizeChanged;
            list.Loaded += GameWrapList_Loaded;
        }
        if (DashboardScroll != null)
            DashboardScroll.SizeChanged += (_, _) => RelayoutAllGameWraps();
    }

    private void GameWrapList_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is ListView lv) RelayoutGameWrap(lv);
    }

    private void GameWrapList_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is ListView lv) RelayoutGameWrap(lv);
    }
}
