using lanneren.Engine;
using lanneren.Engine.Management;

namespace lanneren;

public partial class App
{
    /// <summary>
    /// Startup step "Loading catalogs": with Pro catalogue access (licence, running trial or
    /// partner) the Pro app list is read from the server before the pages that use it open. No
    /// access: nothing is read, and the pages show the free catalogue.
    /// </summary>
    public async Task WarmProCatalogCachesIfEligibleAsync()
    {
        if (!HasProCatalogAccess()) return;
        var apps = await new SwApiClient().GetAppsAsync().ConfigureAwait(false);
        if (apps.Length == 0) return;
        AppListCache.Save(apps);
        appslist = apps;
    }
}
