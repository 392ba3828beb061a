namespace lanneren.Services;

/// <summary>The catalogue entry an installed app matched (PaywallAppCatalogMatchService).</summary>
public sealed partial class PaywallMatchedApp
{
    public string Id { get; set; }
    public string Name { get => DisplayName; set => DisplayName = value; }
    public string ImageUrl { get; set; }
    public string BannerUrl { get; set; }
}

public sealed partial class PaywallCatalogMatch
{
    /// <summary>The games found installed; the same list as <see cref="Games"/>.</summary>
    public IReadOnlyList<PaywallMatchedGame> MatchedGames { get => Games; init => Games = value ?? System.Array.Empty<PaywallMatchedGame>(); }
}

public static partial class PaywallCatalogMatchService
{
    /// <summary>By name, ignoring case (the order the app paywall shows too).</summary>
    private static void ResultSort(List<PaywallMatchedGame> games) =>
        games.Sort((a, b) => string.Compare(a?.Name, b?.Name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The install lookup answers "no" (or nothing) for a game that is not on this PC.</summary>
    private static bool IsInstalledOnPc(string path) =>
        !string.IsNullOrWhiteSpace(path) && !string.Equals(path.Trim(), "no", StringComparison.OrdinalIgnoreCase);
}

/// <summary>The names the apps page calls the match and the icon warm-up by.</summary>
public static partial class PaywallAppCatalogMatchService
{
    public static Task<PaywallAppCatalogMatch> ScanAsync(App? app, CancellationToken cancellationToken) =>
        BuildMatchResultAsync(app, cancellationToken);

    public static Task LoadImagePathsAsync(IEnumerable<PaywallMatchedApp> apps, string mainFolder) =>
        WarmIconsForMatchedAppsAsync(apps, mainFolder);
}
