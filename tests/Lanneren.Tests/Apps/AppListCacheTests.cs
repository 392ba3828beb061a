using System.Reflection;
using lanneren.Engine;
using lanneren.Engine.Management;
using Xunit;

namespace Lanneren.Tests.Apps;

// The apps page's catalogue load (OptimizeAppsV.LoadAppListAndCheckAsync): past the cache's age it asks the
// server (Functions.GetApps), saves the answer in AppListCache and shows the cache when the answer is empty.
public class AppListCacheTests
{
    [Fact]
    public void An_empty_catalogue_answer_keeps_the_cached_apps()
    {
        typeof(lanneren.App).GetMethod("OpenStores", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        AppListCache.Save(new[] { "Discord" });
        using var server = new ApiServer.ApiServer();
        server.Start();
        ApiAddress.Value = server.BaseAddress.ToString();
        try
        {
            var apps = new Functions().GetApps();
            AppListCache.Save(apps);

            Assert.Empty(apps);
            Assert.Equal(new[] { "Discord" }, AppListCache.TryLoad().Apps);
        }
        finally { ApiAddress.Value = ""; }
    }
}
