using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using lanneren.Services;
using lanneren.Views;
using Xunit;

namespace Lanneren.Tests.Views;

// The games page's search box (SearchGame_TextChanged) lists the catalog games whose name holds the typed text,
// ignoring case and outer spaces, in catalog order; an empty box lists them all.
public class GamesSearchTests
{
    [Fact]
    public void Search_keeps_the_games_whose_name_holds_the_text()
    {
        var page = (OptimizeGamesV)RuntimeHelpers.GetUninitializedObject(typeof(OptimizeGamesV));
        var all = new List<GameCardItem> { new() { Name = "Counter-Strike 2" }, new() { Name = "Minecraft" }, new() { Name = "Strike Force" } };
        var shown = new ObservableCollection<GameCardItem>();
        typeof(OptimizeGamesV).GetField("_allGames", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(page, all);
        typeof(OptimizeGamesV).GetField("_sidebarGames", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(page, shown);
        var filter = typeof(OptimizeGamesV).GetMethod("ApplySidebarFilter", BindingFlags.NonPublic | BindingFlags.Instance)!;

        filter.Invoke(page, new object[] { " sTRIKE " });
        Assert.Equal(new[] { "Counter-Strike 2", "Strike Force" }, shown.Select(g => g.Name));

        filter.Invoke(page, new object[] { "" });
        Assert.Equal(3, shown.Count);
    }
}
