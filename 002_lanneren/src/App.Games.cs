using lanneren.Engine;
using lanneren.Engine.Management;

namespace lanneren;

/// <summary>Fills the lite catalogue caches the paywall matches installed games and apps against.</summary>
public partial class App
{
    public async Task WarmGameCatalogLiteForPaywallAsync()
    {
        var games = await new SwApiClient().GetGameCatalogLiteAsync().ConfigureAwait(false);
        if (games.Count > 0)
            GameCatalogLiteCache.Save(games.ToArray());
    }

    public async Task WarmAppCatalogLiteForPaywallAsync()
    {
        var apps = await new SwApiClient().GetAppCatalogLiteAsync().ConfigureAwait(false);
        if (apps.Count > 0)
            AppCatalogLiteCache.Save(apps.ToArray());
    }
}
