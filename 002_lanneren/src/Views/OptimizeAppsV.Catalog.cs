/*
 * Shows the app catalogue and opens one app's detail view. The full list in _allApps is filtered
 * into _apps, and the search text together with _catalogBrowse decides whether the grid or the
 * dashboard is visible. The catalogue loads once, unless a refresh forces a reload. Rows are
 * parsed from pipe-separated lines, and banner URLs come from the lite cache only when they differ
 * from the app's icons. ShowAppsOptimize resets the shared detail controls, splits the app's ';'
 * function string to choose panels, and starts async loaders that share one cancellation token, so
 * results for a previously opened app are dropped.
 */
#nullable enable
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Services;
using lanneren.Services.Optimize;
using System;
using System.IO;
using System.Linq;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.System;
using Windows.UI.Input.Inking.Analysis;
using WinRT.Interop;
using static lanneren.Core.LangExtension;

namespace lanneren.Views;
public sealed partial class OptimizeAppsV : UserControl, IDisposable, ITrayRestorable
{
    /// <summary>
    /// Rebuilds _apps from _allApps in place, keeping the order. A blank query keeps every app.
    /// Otherwise the match is a case-insensitive substring of Name, so "fort" keeps "Fortnite".
    /// </summary>
    private void ApplyCatalogFilter(string? query)
    {
        // A null query becomes empty, so null, "" and whitespace-only queries all show the whole
        // catalogue.
        var q = (query ?? "").Trim();
        _apps.Clear();
        foreach (var a in _allApps)
        {
            // A null Name is compared as empty, so an unnamed app drops out of any non-empty
            // search.
            if (q.Length > 0 && !(a.Name ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
                continue;
            _apps.Add(a);
        }
    }

    /// <summary>
    /// The grid shows while there is search text or while browsing is on; otherwise the dashboard
    /// shows. The empty note appears only when the grid is up and _apps holds nothing.
    /// </summary>
    private void UpdateCatalogSearchUi()
    {
        var searching = (SearchGame?.Text ?? "").Trim().Length > 0;
        var showGrid = searching || _catalogBrowse;
        if (ListOfAppsBorder != null)
            ListOfAppsBorder.Visibility = showGrid ? Visibility.Visible : Visibility.Collapsed;
        if (DashboardHomeHost != null)
            DashboardHomeHost.Visibility = showGrid ? Visibility.Collapsed : Visibility.Visible;
        if (CatalogSearchEmpty != null)
        {
            CatalogSearchEmpty.Visibility =
                showGrid && _apps.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (CatalogSearchEmpty.Visibility == Visibility.Visible)
                CatalogSearchEmpty.Text = IsPl()
                    ? "Brak aplikacji w katalogu."
                    : "No apps in catalog.";
        }
        if (CatalogSearchTitle != null)
            CatalogSearchTitle.Text = searching
                ? (IsPl() ? "Wyniki" : "Results")
                : (IsPl() ? "Wszystkie aplikacje" : "All apps");
        if (ShowCatalogBtn != null)
        {
            // The full-opacity "cockpit" label appears only when browsing with no search text.
            // While searching, the button is dimmed to 0.92 and offers "all apps" instead.
            ShowCatalogBtn.Opacity = showGrid && !searching ? 1.0 : 0.92;
            ShowCatalogBtn.Content = showGrid && !searching
                ? LangExtension.Get("apps_show_cockpit", null)
                : LangExtension.Get("nav_all_apps", null);
        }
    }

    /// <summary>
    /// Runs on every Loaded event, but LoadAppsCatalogAsync returns at once after the first
    /// successful load, so a reloaded view does not fetch again.
    /// </summary>
    private async void Loaded_appslist(object sender, RoutedEventArgs e)
    {
        await LoadAppsCatalogAsync();
    }

    private async void RefreshAppsCatalog_Click(object sender, RoutedEventArgs e)
    {
        MainToolTip?.ShowMessage(
            IsPl() ? "Aktualizuję katalog..." : "Updating catalog...",
            IsPl() ? "Pobieranie listy z GitHub" : "Downloading list from GitHub",
            ToolTipStatus.Loading, 3);
        // The remote loader's cache is cleared before the forced load, so the reload cannot reuse
        // the list it already holds.
        AppCatalogRemoteLoader.InvalidateCache();
        await LoadAppsCatalogAsync(forceRefresh: true);
        // App rechecks and conversion start only after the new list and icons have loaded, and
        // they run without being awaited.
        FireAndForget(() =>
        {
            SensitiveExtension.RecheckApps();
            StartConvert();
        });
    }

    private async Task LoadAppsCatalogAsync(bool forceRefresh = false)
    {
        // An empty _allApps, for example after a failed first load, lets the next call try again
        // even without forceRefresh.
        if (_allApps.Count > 0 && !forceRefresh)
            return;

        // The list must be in place before the sidebar icons are filled, so the two awaits stay in
        // this order.
        await LoadAppListAndCheckAsync(forceRefresh);
        await FillAppSidebarIconsAsync();
    }

    /// <summary>
    /// Both the list and the empty note are hidden in either state. Only ApplyFoundOnPcUi shows one
    /// of them again after the scan.
    /// </summary>
    private void SetFoundOnPcScanUi(bool scanning)
    {
        if (loadingInstalled != null)
            loadingInstalled.Visibility = scanning ? Visibility.Visible : Visibility.Collapsed;
        if (FoundOnPCList != null)
            FoundOnPCList.Visibility = Visibility.Collapsed;
        if (NoFoundAppsText != null)
            NoFoundAppsText.Visibility = Visibility.Collapsed;
    }

    private void ApplyFoundOnPcUi()
    {
        var hasFound = _foundOnPc.Count > 0;
        if (loadingInstalled != null)
            loadingInstalled.Visibility = Visibility.Collapsed;
        if (FoundOnPCList != null)
            FoundOnPCList.Visibility = hasFound ? Visibility.Visible : Visibility.Collapsed;
        if (NoFoundAppsText != null)
            NoFoundAppsText.Visibility = hasFound ? Visibility.Collapsed : Visibility.Visible;
        // Nigdy nie chowaj sekcji — pusta lista zostaje widoczna pod nagłówkiem.
        if (GamesFoundOnPC != null)
            GamesFoundOnPC.Visibility = Visibility.Visible;
        if (AppsMasterCountChip != null)
        {
            AppsMasterCountChip.Visibility = hasFound ? Visibility.Visible : Visibility.Collapsed;
            if (AppsMasterCountText != null)
            {
                var found = _foundOnPc.Count;
                // The chip's total is never below the found count. With 5 apps found and _allApps
                // still empty, the chip gets 5 and 5 rather than 5 and 0.
                var catalog = Math.Max(_allApps.Count, found);
                AppsMasterCountText.Text = string.Format(
                    LangExtension.Get("apps_count_chip", null),
                    found,
                    catalog);
            }
        }
    }

    private void SetIconDownloadProgress(bool visible, int done, int total)
    {
        if (IconDownloadProgressPanel == null)
            return;
        IconDownloadProgressPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (IconDownloadProgressBar != null)
        {
            // Maximum is at least 1 and the value is clamped into range. Total 0 gives maximum 1
            // and value 0; done 12 of total 10 draws a full bar while the text still reads
            // "12/10".
            IconDownloadProgressBar.Maximum = Math.Max(1, total);
            IconDownloadProgressBar.Value = Math.Clamp(done, 0, Math.Max(1, total));
        }
        if (IconDownloadProgressText != null)
            IconDownloadProgressText.Text = $"{done}/{total}";
    }

    private void ApplyAppCatalogLiteBanners()
    {
        try
        {
            // Merges banner and image URLs from the lite cache into the loaded apps. Any exception
            // is swallowed, and updates already applied to earlier apps stay.
            var load = AppCatalogLiteCache.TryLoad();
            if (!load.HasApps)
                return;

            // Ids are grouped case-insensitively and the first entry of each id wins. This keeps
            // ToDictionary from throwing on duplicate ids.
            var byId = load.Apps
                .Where(a => !string.IsNullOrWhiteSpace(a.Id))
                .GroupBy(a => a.Id!, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var app in _allApps)
            {
                if (string.IsNullOrWhiteSpace(app.Id)
                    || !byId.TryGetValue(app.Id, out var lite))
                    continue;

                // The lite banner is taken only when it differs from the lite image, the app's
                // launch image and its icon path, so an icon is never stretched into a banner.
                if (IsDistinctAppBannerUrl(lite.BannerUrl, lite.ImageUrl, app.LaunchImageUrl, app.IconPath))
                    app.BannerPath = lite.BannerUrl;

                // The lite image fills LaunchImageUrl only when the app has none; an existing URL
                // is kept.
                if (!string.IsNullOrWhiteSpace(lite.ImageUrl) && string.IsNullOrWhiteSpace(app.LaunchImageUrl))
                    app.LaunchImageUrl = lite.ImageUrl;
            }
        }
        catch
        {
        }
    }

    private static string? DistinctAppBannerUrl(AppsListDataSimple app)
    {
        if (app == null)
            return null;

        // The app's own banner counts only when it is a remote http URL distinct from its launch
        // image and icon. A row straight from ParseAppLine sets BannerPath and LaunchImageUrl to
        // the same URL, so it always falls through to the cache lookup.
        if (RemoteImageHelper.IsRemoteHttpUrl(app.BannerPath)
            && IsDistinctAppBannerUrl(app.BannerPath, app.LaunchImageUrl, app.IconPath))
            return app.BannerPath;

        if (string.IsNullOrWhiteSpace(app.Id))
            return null;

        try
        {
            var load = AppCatalogLiteCache.TryLoad();
            if (!load.HasApps)
                return null;

            // The first cache entry whose id matches case-insensitively is used. A missing entry,
            // an indistinct banner or any exception yields null.
            var lite = load.Apps.FirstOrDefault(a =>
                string.Equals(a.Id, app.Id, StringComparison.OrdinalIgnoreCase));
            if (lite == null)
                return null;

            return IsDistinctAppBannerUrl(lite.BannerUrl, lite.ImageUrl, app.LaunchImageUrl, app.IconPath)
                ? lite.BannerUrl
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns false for a blank banner, or when any candidate equals it as the same http URL or as
    /// trimmed, case-insensitive text. " A.png" against "a.png" gives false; with no candidates the
    /// result is true.
    /// </summary>
    private static bool IsDistinctAppBannerUrl(string? banner, params string?[] icons)
    {
        if (string.IsNullOrWhiteSpace(banner))
            return false;
        foreach (var icon in icons)
        {
            if (RemoteImageHelper.IsSameHttpUrl(banner, icon))
                return false;
            if (!string.IsNullOrWhiteSpace(icon)
                && string.Equals(banner.Trim(), icon.Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }

    private static AppsListDataSimple? ParseAppLine(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
            return null;
        // Fields are id|name|image|exe|functions|pathneed, and at least id and name are required.
        // For example, 42|"Foo"|img|foo.exe|priority;config gives Id 42, Name Foo, Exe foo.exe and
        // an empty PathNeed.
        var p = line.Split('|');
        if (p.Length < 2)
            return null;

        var fn = p.Length > 4 ? p[4] : "";
        var imgUrl = RemoteImageHelper.NormalizeCatalogImageUrl(p.Length > 2 ? p[2] : "");
        // Only id and name are trimmed and stripped of quotes. Exe, function and path-need text is
        // kept exactly as written.
        var id = p[0].Trim().Trim('"');
        var mainFolder = AppCurrent?.mainfolderofapp ?? "";
        var iconStr = "";
        // The local icon is resolved only when a main folder is known and the icon check reports
        // it as not missing. Otherwise IconPath stays empty and the remote image is used.
        if (!string.IsNullOrWhiteSpace(mainFolder)
            && !RemoteImageHelper.IsAppIconMissingOnDisk(mainFolder, id))
            iconStr = RemoteImageHelper.EnsureLocalAppIcon(mainFolder, id, imgUrl, socialImageFirst: true);

        return new AppsListDataSimple
        {
            Id = id,
            Name = p.Length > 1 ? p[1].Trim().Trim('"') : "",
            LaunchImageUrl = imgUrl,
            IconPath = iconStr,
            BannerPath = imgUrl,
            Exe = p.Length > 3 ? p[3] : "",
            Function = fn,
            PathNeed = p.Length > 5 ? p[5] : "",
            IsNew = CatalogNewFlag.Has(fn),
            IsComingSoon = CatalogSoonFlag.Has(fn)
        };
    }

    private void AppWrapList_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is ListView list)
            RelayoutAppWrap(list);
    }

    private void AppWrapList_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Only width changes larger than half a pixel relayout the grid, so height-only resizes
        // and rounding jitter do nothing.
        if (sender is ListView list && Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 0.5)
            RelayoutAppWrap(list);
    }

    private static void RelayoutAppWrap(ListView list)
    {
        var width = list.ActualWidth;
        // Below 80 px the list is not laid out yet or is too narrow, and the previous item size is
        // kept.
        if (width < 80)
            return;
        var wrap = FindAppWrapGrid(list);
        if (wrap == null)
            return;
        // Each slot is 240 px wide: a 220 px card plus 12 and 8 px of spacing.
        const double itemW = 220 + 12 + 8;
        // Columns are floor(width / 240), clamped to 1 to 6. At 1000 px there are 4 columns of 250
        // px, each 250 × 124 / 220 ≈ 140.9 px high. At 2000 px the 8 columns are capped to 6 of
        // about 333 px.
        var columns = Math.Clamp((int)Math.Floor(width / itemW), 1, 6);
        var itemWidth = width / columns;
        wrap.ItemWidth = itemWidth;
        wrap.ItemHeight = itemWidth * (124.0 / 220.0);
    }

    /// <summary>
    /// Depth-first search of the visual tree that returns the first ItemsWrapGrid, including the
    /// root itself. Before the list's template is applied it finds nothing and returns null.
    /// </summary>
    private static ItemsWrapGrid? FindAppWrapGrid(DependencyObject root)
    {
        if (root is ItemsWrapGrid found)
            return found;
        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            var match = FindAppWrapGrid(child);
            if (match != null)
                return match;
        }

        return null;
    }

    private void AppButton_Click(object sender, RoutedEventArgs e)
    {
        // Each card's DataContext is its catalogue row, and the row's OnClick may be unset, in
        // which case the click does nothing.
        if (sender is FrameworkElement fe && fe.DataContext is AppsListDataSimple app)
            app.OnClick?.Invoke();
    }

    private void AppFoundButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is AppFoundData app)
            app.OnClick?.Invoke();
    }

    private void FoundOnPCList_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        if (Right_main_scroll == null)
            return;
        // Wheel-up gives a positive delta, which lowers the offset and scrolls up. A delta of 120
        // moves the outer view 120 px.
        var delta = e.GetCurrentPoint(sender as UIElement).Properties.MouseWheelDelta;
        Right_main_scroll.ChangeView(null, Right_main_scroll.VerticalOffset - delta, null);
        // Marking the event handled stops the inner list from taking the wheel, so the whole page
        // scrolls instead.
        e.Handled = true;
    }

    public void GoToDashboard()
    {
        // Turns browsing off and clears the search, then rebuilds the full list so the grid is
        // ready for the next browse. The dashboard animates in only when current_page is false.
        _catalogBrowse = false;
        if (SearchGame != null)
            SearchGame.Text = "";
        ApplyCatalogFilter("");
        UpdateCatalogSearchUi();
        if (!current_page)
            _ = SetDashboardVisibleAsync(dashboardVisible: true, animate: true);
    }

    private void ShowGamesDashboard_click(object sender, RoutedEventArgs e) => GoToDashboard();

    /// <summary>
    /// The returned task is discarded, so exceptions from the animation are not observed here.
    /// </summary>
    private void SetDashboardVisible(bool dashboardVisible) => _ = SetDashboardVisibleAsync(dashboardVisible, true);

    private void LoadBoxFunc(bool loading = false) =>
        LoadBox.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>The app list cache wins, then the app's list, as the games page's catalogue lookup.</summary>
    private static AppsListDataSimple? TryParseCatalogApp(string id)
    {
        try
        {
            // The first line whose first field, trimmed and stripped of quotes, equals id exactly
            // and case-sensitively is used. Any exception while reading or parsing gives null.
            var line = HeaderSearchCatalog.AppLines().FirstOrDefault(l => (l ?? "").Split('|')[0].Trim().Trim('"') == id);
            return line == null ? null : ParseAppLine(line);
        }
        catch { }

        return null;
    }

    public void ShowAppsOptimize(string id, string name, string exe, string imgurl, string func, string pathneed)
    {
        // An id not yet in the page's catalogue (the page built by the header search) is taken from
        // the catalogue cache; one found nowhere still opens a page, built from the passed values alone.
        var selected = _allApps.FirstOrDefault(a => a.Id == id) ?? TryParseCatalogApp(id);
        if (selected == null)
        {
            selected = new AppsListDataSimple();
            selected.Id = id;
            selected.Name = name;
            selected.Exe = exe;
            selected.LaunchImageUrl = imgurl;
            selected.Function = func;
            selected.PathNeed = pathneed;
            selected.IsComingSoon = CatalogSoonFlag.Has(func);
        }
        else
        {
            // A caller that names only the app (the header search) gets the catalogue entry's functions and exe.
            if (string.IsNullOrWhiteSpace(func)) func = selected.Function ?? "";
            if (string.IsNullOrWhiteSpace(exe)) exe = selected.Exe ?? "";
        }
        _selected = selected;
        // Cancelling the previous token makes the loaders of the previously opened app drop their
        // results, because each one checks the token before touching the shared controls.
        _detailLoadCts?.Cancel();
        _detailLoadCts = new CancellationTokenSource();
        var ct = _detailLoadCts.Token;

        SetDashboardVisible(dashboardVisible: false);

        Right_name.Text = name ?? "";
        if (Right_name2 != null)
            Right_name2.Text = name ?? "";
        InstalledName.Text = name ?? "";
        if (AppPathLabel != null)
            AppPathLabel.Text = IsPl() ? "Folder instalacji" : "Install folder";
        if (FolderOpenLabel != null)
            FolderOpenLabel.Text = IsPl() ? "Otwórz" : "Open";
        if (FolderSetLabel != null)
            FolderSetLabel.Text = IsPl() ? "Ustaw" : "Set";
        if (FolderResetLabel != null)
            FolderResetLabel.Text = IsPl() ? "Reset" : "Reset";
        if (ActionBackupLabel != null)
            ActionBackupLabel.Text = "Backup";
        if (ActionRestoreLabel != null)
            ActionRestoreLabel.Text = IsPl() ? "Przywróć" : "Restore";
        if (APPID != null)
            APPID.Text = string.IsNullOrWhiteSpace(id)
                ? ""
                : ((IsPl() ? "Aplikacja #" : "App #") + id);
        if (APPEXE != null)
            APPEXE.Text = string.IsNullOrWhiteSpace(exe) ? "-" : exe;
        // The coming-soon flag comes from the selected row, which for a catalogue app may differ
        // from the passed func.
        ComingSoonBanner.Visibility = _selected.IsComingSoon ? Visibility.Visible : Visibility.Collapsed;

        var betaApp = BetaFeedback.Has(func);
        BetaBanner.Visibility = betaApp ? Visibility.Visible : Visibility.Collapsed;
        if (betaApp)
            BetaBannerText.Text = BetaFeedback.BannerText(true);

        // The same detail controls serve every app, so every optional panel and the start command
        // are reset before this app's tokens show them again.
        PathNeededItems.Visibility = Visibility.Collapsed;
        func_config.Visibility = Visibility.Collapsed;
        func_priority.Visibility = Visibility.Collapsed;
        if (ChoosePriority_con != null)
            ChoosePriority_con.Visibility = Visibility.Collapsed;
        _appStartCommand = "";
        if (MainStartButton != null)
            MainStartButton.Visibility = Visibility.Collapsed;
        ApplyStartCommandUi("");
        if (AppStartToolTipText != null)
            AppStartToolTipText.Text = "";
        // The previous app's installed note, banner and icon go too: an NVIDIA app skips the install
        // check, and the image loaders below leave the artwork as it is when this app has none.
        AppInstalledOrAdded.Visibility = Visibility.Collapsed;
        AppHeroIconLoaded.Visibility = Visibility.Collapsed;
        if (Right_image != null)
            Right_image.Source = null;
        HeroAppIcon?.ClearValue(Border.BackgroundProperty);
        func_instruction.Visibility = Visibility.Collapsed;
        if (Instruction_List != null)
        {
            Instruction_List.Children.Clear();
            Instruction_List.Visibility = Visibility.Collapsed;
        }
        if (loadinginstruction != null)
            loadinginstruction.Visibility = Visibility.Visible;

        // Steam controls show when the function list has the Steam token or the exe is steam.exe,
        // in any casing.
        var showSteam = SteamClientSettings.HasToken(func)
            || string.Equals(exe, "steam.exe", StringComparison.OrdinalIgnoreCase);
        if (showSteam)
            BindSteamUi();
        func_steam.Visibility = showSteam ? Visibility.Visible : Visibility.Collapsed;
        if (showSteam)
            ScheduleSteamChoiceRestore();

        // The NVIDIA panel needs both the token and a detected NVIDIA GPU. With both present, the
        // folder line shows a GPU note instead of an install path.
        var showNvidiaCp = NvidiaControlPanel.HasNvidiaCpToken(func) && NvidiaControlPanel.IsNvidiaGpu();
        func_nvidiacp.Visibility = showNvidiaCp ? Visibility.Visible : Visibility.Collapsed;
        if (showNvidiaCp)
        {
            _nvidiaCpFunctionsCache = func ?? "";
            _ = InitializeNvidiaCpOptionsAsync(_nvidiaCpFunctionsCache);
            _ = RefreshNvidiaCpUiAsync(_nvidiaCpFunctionsCache);
            _ = NvidiaNpiCatalog.PopulateComboAsync(
                ChooseNvidiaCpNpiVersion,
                NvidiaNpiCatalog.ReadSavedVersionString(),
                AppCurrent?.LodBias_NPI_Version ?? 0);
            InstalledName.Visibility = Visibility.Visible;
            if (InstallFolder != null)
            {
                InstallFolder.Text = IsPl() ? "GPU NVIDIA wykryte" : "NVIDIA GPU detected";
                InstallFolder.Visibility = Visibility.Visible;
            }
            // The folder line holds no folder here, so the previous app's 'Open folder' goes.
            if (OpenFolder != null)
                OpenFolder.Visibility = Visibility.Collapsed;
            BackupConfig_new.Visibility = Visibility.Collapsed;
            BackupFolder_new.Visibility = Visibility.Collapsed;
        }

        var showAmd = AmdSoftwarePanel.HasToken(func);
        if (func_amdcp != null)
            func_amdcp.Visibility = Visibility.Collapsed;
        if (showAmd)
            ShowAmdCpPanel(func ?? "");

        var needsOptButton = showSteam || showNvidiaCp || showAmd;
        // Tokens are split on ';', trimmed and compared case-insensitively, and any other token is
        // ignored here. "priority;config" shows the optimize button and the priority chooser and
        // starts the priority load.
        foreach (var raw in (func ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (raw.Equals("priority", StringComparison.OrdinalIgnoreCase))
            {
                needsOptButton = true;
                if (ChoosePriority_con != null)
                    ChoosePriority_con.Visibility = Visibility.Visible;
                _ = LoadAppPriorityAsync(ct);
            }
            else if (raw.Equals("config", StringComparison.OrdinalIgnoreCase))
            {
                needsOptButton = true;
            }
            else if (raw.Equals("instructions", StringComparison.OrdinalIgnoreCase))
            {
                func_instruction.Visibility = Visibility.Visible;
                _ = RunTweakerFixByIdAsync(id, ct);
            }
        }

        if (MainOptimizeButton != null)
            MainOptimizeButton.Visibility = needsOptButton ? Visibility.Visible : Visibility.Collapsed;

        // The install-folder refresh and the installed check are skipped for the NVIDIA panel,
        // which has taken over the folder line above.
        if (!showNvidiaCp)
        {
            _ = RefreshInstallFolderAndBackupUiAsync();
            _ = CheckIfAppInstalledAsync(name, ct);
        }
        _ = DefaultExe2PathAsync(exe, name, func, ct);

        // A local icon file is shown at once. The async loaders below may then replace it with the
        // icon and banner fetched for this app.
        ApplyAppHeroIcon(_selected);
        _ = LoadAppHeroIconAsync(_selected, ct);
        _ = SetAppHeroBannerAsync(id, ct);
    }

    private async Task SetAppHeroBannerAsync(string? id, CancellationToken token)
    {
        var bmp = await AppHeroImageLoader.LoadBannerAsync(id, token);
        // The token is checked here and again on the UI thread, since another app can be opened
        // while the banner loads or waits in the queue.
        if (token.IsCancellationRequested || bmp == null)
            return;
        DispatcherQueue.TryEnqueue(() =>
        {
            if (token.IsCancellationRequested)
                return;
            AppHeroIconLoaded.Source = bmp;
            AppHeroIconLoaded.Visibility = Visibility.Visible;
            // A loaded banner takes the place of the installed-status line.
            if (InstalledStatus != null)
                InstalledStatus.Visibility = Visibility.Collapsed;
        });
    }

    private void ApplyAppHeroIcon(AppsListDataSimple app)
    {
        if (app == null)
            return;
        // Only an existing local file is used here. When there is none, the icon stays cleared
        // until LoadAppHeroIconAsync supplies one.
        var local = !string.IsNullOrWhiteSpace(app.IconPath) && File.Exists(app.IconPath)
            ? app.IconPath
            : null;
        if (string.IsNullOrWhiteSpace(local))
            return;
        ApplyAppHeroIconSource(BitmapDecodeHelper.LoadFromFile(local, 48));
    }

    private async Task LoadAppHeroIconAsync(AppsListDataSimple app, CancellationToken token)
    {
        var bmp = await AppHeroImageLoader.LoadIconAsync(
            app.Id,
            RemoteImageHelper.NormalizeCatalogImageUrl(app.LaunchImageUrl),
            app.Name,
            token);
        if (token.IsCancellationRequested || bmp == null)
            return;

        DispatcherQueue.TryEnqueue(() =>
        {
            // The fetched icon is dropped if a newer app was opened or the view model has left the
            // AppsCatalog page.
            if (token.IsCancellationRequested || _vm.CurrentPage != AppCurrentPage.AppsCatalog)
                return;
            ApplyAppHeroIconSource(bmp);
        });
    }
}
