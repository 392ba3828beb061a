using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Services;
using Langs = lanneren.Properties.Langs;

namespace lanneren.Views;

public sealed partial class OptimizeAppsV
{
    // The config backup button opens the snapshot/restore choice (GConfigBackupAsync).
    private void BackupConfigBtn_Click(object sender, RoutedEventArgs e) => GConfigBackupAsync();

    // A catalogue tile opens the app's page.
    private void ShowApplicationConfirm(AppsListDataSimple item)
    {
        if (item is null) return;
        ShowAppsOptimize(item.Id ?? "", item.Name ?? "", item.Exe ?? "", item.LaunchImageUrl ?? "", item.Function ?? "", item.PathNeed ?? "");
    }

    private static bool SameApp(string? a, string? b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    // The catalogue apps the scan found installed on this PC.
    private IEnumerable<(string? Name, bool IsInstalled)> _installedApps =>
        _foundOnPc.ToArray().Select(f => (f.Name, true));

    // The user gave LanneRen the app's folder (kept custom install folder).
    private bool IsInAppsMode(string name)
    {
        var id = _allApps.ToArray().FirstOrDefault(a => SameApp(a.Name, name))?.Id;
        if (string.IsNullOrWhiteSpace(id)) return false;
        var kept = _games.GetInstallFolder(id, "getcustom", "app", name);
        return !string.IsNullOrWhiteSpace(kept) && !string.Equals(kept, "no", StringComparison.OrdinalIgnoreCase);
    }

    private void RunOnMainOrNow(Action action)
    {
        if (DispatcherQueue is null || DispatcherQueue.HasThreadAccess) action();
        else DispatcherQueue.TryEnqueue(() => action());
    }

    private static void FireAndForget(Action action) =>
        _ = Task.Run(() => { try { action(); } catch { } });

    // Page trace lines: "apps: <part> | <part> ...".
    private static void Log(params string?[] parts) =>
        Logger.Log("apps: " + string.Join(" | ", parts.Select(p => p ?? "")));

    // A Steam pick no longer matches the saved status line.
    private void SteamChoice_Changed(object? sender, EventArgs e)
    {
        if (SteamStatus is not null) SteamStatus.Text = "";
    }

    private Task SetDashboardVisibleAsync(bool dashboardVisible, bool animate) =>
        PlayOptimizationsBorderAnimationAsync(animate, dashboardVisible);

    private void LocalizePaywallAppsToggleHints()
    {
        if (PaywallNoFoundAppsText is not null)
            PaywallNoFoundAppsText.Text = Langs.lang.paywall_apps_detected_none;
    }

    private void UpdatePaywallAppsDockChrome()
    {
        if (PaywallMatchedAppsDock is not null)
            PaywallMatchedAppsDock.Visibility = _paywallMatchedApps.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // The page the hero icon belongs to: the apps catalogue while the view is loaded.
    private AppsPageView _vm => new(IsLoaded ? AppCurrentPage.AppsCatalog : AppCurrentPage.None);

    private readonly record struct AppsPageView(AppCurrentPage CurrentPage);

    private enum AppCurrentPage { None, AppsCatalog }
}

public sealed partial class OptimizeAppsV
{
    private StatusToolTip? _mainToolTip;

    // Catalogue refresh messages show on the refresh button.
    private StatusToolTip? MainToolTip =>
        _mainToolTip ??= RefreshAppsCatalogBtn is null ? null : new StatusToolTip(RefreshAppsCatalogBtn);
}

public sealed partial class OptimizeAppsV
{
    // After a catalogue refresh and rescan, the sidebar icons are filled in again on the UI thread.
    private void StartConvert() =>
        DispatcherQueue?.TryEnqueue(() => _ = FillAppSidebarIconsAsync());
}
