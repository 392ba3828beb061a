/*
 * Loads the app catalogue for a user with pro catalogue access, marks which apps are installed on
 * this PC, and then fills in sidebar icons and tile banners from disk or by download.
 * LoadAppListAndCheckAsync drives the flow. It takes a fresh cached list or fetches one, rebuilds
 * the shared collections _allApps, _apps, _newlyAdded and _foundOnPc, and scans for installed
 * executables on a worker thread. It then starts icon filling without awaiting it and awaits
 * banner filling. A generation counter lets a newer load supersede an older one, and each await
 * resumes on the captured context so items are updated there.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
#pragma warning disable CS8632
namespace lanneren.Views;

public sealed partial class OptimizeAppsV : UserControl, IDisposable, ITrayRestorable
{
    /// <summary>
    /// Downloads icons one app at a time and points both the catalogue item and any matching
    /// found-on-PC entries at the local file. Progress counts only icons missing at the start: with
    /// 10 apps and 3 missing it shows 0/3, advances after each of those 3, and finally hides the
    /// bar at 3/3.
    /// </summary>
    private async Task FillAppSidebarIconsAsync()
    {
        var mainFolder = AppCurrent?.mainfolderofapp ?? "";
        // Without a folder there is nowhere to store icons, so it returns before any progress is
        // shown.
        if (string.IsNullOrWhiteSpace(mainFolder) || _allApps.Count == 0) return;

        var missing = _allApps.Where(app => !string.IsNullOrWhiteSpace(app.Id)
                                            && RemoteImageHelper.IsAppIconMissingOnDisk(mainFolder, app.Id!)).ToList();
        int total = missing.Count;
        int n = 0;
        SetIconDownloadProgress(total > 0, 0, total);

        foreach (var item in _allApps)
        {
            var id = item.Id ?? "";
            if (string.IsNullOrWhiteSpace(id)) continue;

            // Checked per item right before the download, so the counter advances only for icons
            // that were absent at that moment.
            bool wasMissing = RemoteImageHelper.IsAppIconMissingOnDisk(mainFolder, id);
            // Task.Run over an async delegate unwraps the inner task, so the await yields the path
            // string itself.
            var localPath = await Task.Run(() =>
                RemoteImageHelper.EnsureAppIconOnDiskAsync(mainFolder, id)).ConfigureAwait(true);

            if (!string.IsNullOrWhiteSpace(localPath))
            {
                item.IconPath = localPath;
                foreach (var found in _foundOnPc)
                    if (string.Equals(found.Id, id, StringComparison.OrdinalIgnoreCase))
                    {
                        found.IconPath = localPath;
                        // A found entry keeps its own image unless that path is empty or its file
                        // is gone; in that case the icon is used instead.
                        if (string.IsNullOrWhiteSpace(found.ImagePath) || !File.Exists(found.ImagePath))
                            found.ImagePath = localPath;
                    }
            }

            if (wasMissing)
            {
                n++;
                SetIconDownloadProgress(true, n, total);
            }
        }

        SetIconDownloadProgress(false, total, total);
    }

    /// <summary>
    /// Reloads the lite catalogue cache when forced or empty and applies its banners, then fetches
    /// launch images for newly added and found apps. A failure in the cache stage is swallowed so
    /// that the image downloads still run.
    /// </summary>
    private async Task FillAppTileBannersAsync(bool forceRefresh)
    {
        try
        {
            var cached = AppCatalogLiteCache.TryLoad();
            if (forceRefresh || !cached.HasApps)
            {
                var liteEntries = await new Functions().GetAppCatalogLiteAsync().ConfigureAwait(true);
                if (liteEntries.Count > 0)
                    AppCatalogLiteCache.Save(liteEntries.ToArray());
            }
            ApplyAppCatalogLiteBanners();
        }
        catch { }

        foreach (var app in _newlyAdded)
        {
            var id = app.Id ?? "";
            // Apps that already have a banner file on disk are skipped.
            if (string.IsNullOrWhiteSpace(id)
                || (!string.IsNullOrWhiteSpace(app.BannerPath) && File.Exists(app.BannerPath)))
                continue;
            var path = await Task.Run(() => RemoteImageHelper.EnsureAppLaunchImageOnDiskAsync(id)).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                // A banner that is a remote URL is kept rather than replaced by the local file.
                if (!RemoteImageHelper.IsRemoteHttpUrl(app.BannerPath))
                    app.BannerPath = path;
            }
        }

        foreach (var found in _foundOnPc)
        {
            var id = found.Id ?? "";
            if (string.IsNullOrWhiteSpace(id))
                continue;
            // The catalogue item's icon is preferred when its file exists, otherwise the found
            // entry's own icon is used. found.IconPath changes only when the chosen file exists.
            var catalog = _allApps.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));
            var icon = catalog?.IconPath;
            if (string.IsNullOrWhiteSpace(icon) || !File.Exists(icon))
                icon = found.IconPath;
            if (!string.IsNullOrWhiteSpace(icon) && File.Exists(icon))
                found.IconPath = icon;
            var path = await Task.Run(() => RemoteImageHelper.EnsureAppLaunchImageOnDiskAsync(id)).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                found.ImagePath = path;
        }
    }

    #region Load App List
    /// <summary>
    /// Returns early when disposed or without pro access. A non-forced call made while a load is
    /// busy is ignored, whereas a forced call starts a new generation that makes the older load
    /// abandon its work.
    /// </summary>
    private async Task LoadAppListAndCheckAsync(bool forceRefresh)
    {
        if (_disposed) return;
        if (AppCurrent?.HasProCatalogAccess() != true)
            return;
        _isProLicense = true;
        if (_appsCatalogBusy && !forceRefresh)
            return;

        // After any await, a generation that no longer matches means a newer load has begun, so
        // this one exits without touching the shared lists.
        var catalogGen = ++_appsCatalogGen;
        _appsCatalogBusy = true;
        LoadBoxFunc(true);
        SetFoundOnPcScanUi(true);
        try
        {
            var apps = Array.Empty<string>();
            try
            {
                var cached = AppListCache.TryLoad();
                // The cache is used only when the load is not forced, the list is non-empty and it
                // is younger than DefaultMaxAge.
                if (!forceRefresh && cached.HasApps && !cached.IsStale(AppListCache.DefaultMaxAge))
                    apps = cached.Apps;
            }
            catch { }

            if (apps.Length == 0)
            {
                apps = await Task.Run(() => new Functions().GetApps()).ConfigureAwait(true);
                if (catalogGen != _appsCatalogGen) return;
                // A failed cache write does not stop the list from loading; an empty answer (offline,
                // timeout) is not saved and the cached list is shown, whatever its age.
                try { AppListCache.Save(apps); } catch { }
                if (apps.Length == 0) apps = AppListCache.TryLoad().Apps;
            }

            if (catalogGen != _appsCatalogGen) return;

            // The lists are cleared only after the generation check, so a superseded load never
            // empties lists that a newer load has filled.
            _allApps.Clear();
            _apps.Clear();
            _newlyAdded.Clear();
            _foundOnPc.Clear();

            foreach (string appDataLine in apps)
            {
                var item = ParseAppLine(appDataLine);
                // A line that ParseAppLine cannot turn into an item is dropped.
                if (item is null)
                    continue;

                item.OnClick = () => ShowApplicationConfirm(item);
                _allApps.Add(item);
                _apps.Add(item);
                if (item.IsNew)
                    _newlyAdded.Add(item);
            }
            EnsureLocalSteamApp();
            ApplyCatalogFilter(SearchGame?.Text);
            // The installed scan below (FindGame.FindGameExeByAppId) and the icon lookups read the
            // catalogue from App.appslist, so it holds this list before they run.
            if (AppCurrent is not null)
                AppCurrent.appslist = apps;

            // The worker thread iterates a fixed array copy. foundIds is written only there and is
            // read back after the await.
            var snapshot = _allApps.ToArray();
            var foundIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await Task.Run(() =>
            {
                foreach (var app in snapshot)
                {
                    if (string.IsNullOrWhiteSpace(app.Id))
                        continue;
                    try
                    {
                        string appInstalledExe = FindGame.FindGameExeByAppId(app.Id);
                        if (!string.IsNullOrWhiteSpace(appInstalledExe) && File.Exists(appInstalledExe))
                            foundIds.Add(app.Id!);
                    }
                    catch { }
                }
            }).ConfigureAwait(true);

            if (catalogGen != _appsCatalogGen) return;

            foreach (var app in _allApps)
            {
                if (string.IsNullOrWhiteSpace(app.Id) || !foundIds.Contains(app.Id)) continue;
                _foundOnPc.Add(new AppFoundData
                {
                    Id = app.Id,
                    Name = app.Name,
                    ImageUrl = app.LaunchImageUrl,
                    IconPath = app.IconPath,
                    ImagePath = app.IconPath,
                    IsComingSoon = app.IsComingSoon,
                    IsNew = app.IsNew,
                    OnClick = app.OnClick
                });
            }
            ApplyFoundOnPcUi();

            NewlyAddedAppsDock.Visibility = _newlyAdded.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            ApplyAppCatalogLiteBanners();
            // Not awaited, so icons fill in the background while banners load.
            _ = FillAppSidebarIconsAsync();
            await FillAppTileBannersAsync(forceRefresh).ConfigureAwait(true);
        }
        catch (Exception)
        {
            // On failure the found-on-PC panel still shows whatever was collected, but only for
            // the current load.
            if (catalogGen == _appsCatalogGen)
                ApplyFoundOnPcUi();
        }
        finally
        {
            // Only the current generation clears the busy flag and hides the loading box; a
            // superseded load leaves both to the newer one.
            if (catalogGen == _appsCatalogGen)
            {
                _appsCatalogBusy = false;
                LoadBoxFunc(false);
            }
        }
    }
    #endregion
}
