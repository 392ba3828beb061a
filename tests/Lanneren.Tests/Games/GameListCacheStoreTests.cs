using System.Reflection;
using lanneren.Engine.Management;
using lanneren.Services;
using lanneren.Views;
using Xunit;

namespace Lanneren.Tests.Games;

// The games page's catalog load keeps the fetched list in GameListCache (SaveGameTitles), which the page's
// catalog lookups read back; the app opens the cache with its other stores.
public class GameListCacheStoreTests
{
    [Fact]
    public void Saved_catalog_lines_are_read_back_by_the_page_lookup()
    {
        // The app's start opens its stores (App.OpenStores) before any page loads the catalog.
        typeof(lanneren.App).GetMethod("OpenStores", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        GameListCache.SaveGameTitles(new[] { "7|Counter-Strike 2|img.png|cs2.exe|priority;cs2|0|1" });
        var lookup = typeof(OptimizeGamesV).GetMethod("TryParseCatalogGame", BindingFlags.NonPublic | BindingFlags.Static)!;

        var card = (GameCardItem)lookup.Invoke(null, new object[] { "", "counter-strike 2" })!;

        Assert.Equal(("7", "cs2.exe", "priority;cs2"), (card.Id, card.Exe, card.Functions));
    }
}
