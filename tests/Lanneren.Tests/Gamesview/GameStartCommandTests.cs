using System.Reflection;
using System.Runtime.CompilerServices;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Models;
using lanneren.Views;
using Xunit;

namespace Lanneren.Tests.Gamesview;

// The games page's Start button runs the command its own resolver gives for the selected game.
public class GameStartCommandTests
{
    private const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance;

    [Fact]
    public void An_Epic_title_from_the_scan_starts_through_the_launcher_link()
    {
        // The scan keeps an Epic title with its launcher link where other entries have their folder.
        var scanned = new List<InstalledAppInfo> { new() { DisplayName = "Rocket League", InstallLocation = "com.epicgames.launcher://apps/Sugar?action=launch&silent=true", SourceType = "Epic Games" } };
        typeof(InstalledAppScanner).GetField("_cachedApplications", Any)!.SetValue(null, scanned);
        typeof(InstalledAppScanner).GetField("_cacheTimestamp", Any)!.SetValue(null, DateTime.Now);
        typeof(optimizeGames).GetField("_gameNameAliasesCache", Any)!.SetValue(null, new Dictionary<string, List<string>>());
        var page = (OptimizeGamesV)RuntimeHelpers.GetUninitializedObject(typeof(OptimizeGamesV));
        typeof(OptimizeGamesV).GetField("_games", Any)!.SetValue(page, new optimizeGames());
        try
        {
            var command = typeof(OptimizeGamesV).GetMethod("ResolveGameStartCommand", Any)!
                .Invoke(page, new object[] { "Rocket League", "RocketLeague.exe", CancellationToken.None });

            Assert.Equal("com.epicgames.launcher://apps/Sugar?action=launch", command);
        }
        finally
        {
            InstalledAppScanner.ClearCache();
            typeof(optimizeGames).GetField("_gameNameAliasesCache", Any)!.SetValue(null, null);
        }
    }
}
