using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace lanneren.Services;

/// <summary>
/// The apps page's paywall panel: the catalogue apps found on this PC (PaywallAppCatalogMatchService),
/// scanned once per run and kept for later visits of the page.
/// </summary>
public static class PaywallAppsScanService
{
    private static Task<IReadOnlyList<PaywallMatchedApp>>? _cached;
    private static readonly object Gate = new();

    /// <summary>The paywall applies to users without a Pro licence.</summary>
    public static Task<bool> IsWorldwidePaywallAsync() =>
        Task.FromResult(Microsoft.UI.Xaml.Application.Current is App app && !app.HasProLicense());

    /// <summary>The matched apps of the first scan; a failed scan is dropped so the next visit scans again.</summary>
    public static Task<IReadOnlyList<PaywallMatchedApp>> GetCachedResultsAsync()
    {
        lock (Gate)
        {
            if (_cached is null || _cached.IsFaulted || _cached.IsCanceled)
                _cached = ScanAsync();
            return _cached;
        }
    }

    private static async Task<IReadOnlyList<PaywallMatchedApp>> ScanAsync()
    {
        var app = Microsoft.UI.Xaml.Application.Current as App;
        var match = await PaywallAppCatalogMatchService.ScanAsync(app, CancellationToken.None).ConfigureAwait(true);
        var apps = match?.MatchedApps ?? Array.Empty<PaywallMatchedApp>();
        try { await PaywallAppCatalogMatchService.LoadImagePathsAsync(apps, app?.mainfolderofapp ?? "").ConfigureAwait(true); } catch { }
        return apps;
    }

    public static string FormatMatchedCount(int count) =>
        TrialUpsellService.IsPolish("")
            ? $"Znaleziono na tym PC: {count}"
            : $"Found on this PC: {count}";
}
