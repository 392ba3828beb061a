using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Overlay;

public class OverlayWebShelfTests
{
    private static OverlayWebPrefs.Entry Mark(string url) => new() { Url = url, Title = url };

    // A folder row counts the bookmarks inside nested folders, not the folders themselves.
    [Fact]
    public void Flatten_opens_nested_folders_and_leaves_folders_out()
    {
        var inner = new OverlayWebPrefs.Entry { Id = "f2", Title = "inner", Items = [Mark("https://b"), Mark("https://c")] };
        var outer = new List<OverlayWebPrefs.Entry> { Mark("https://a"), inner, new() { Id = "f3", Title = "empty", Items = [] } };

        var flat = OverlayWebPrefs.Flatten(outer);

        Assert.Equal(["https://a", "https://b", "https://c"], flat.Select(e => e.Url));
    }

    // The shelf finds a folder by id and a bookmark by address in any case; a folder is never
    // matched by its (empty) address.
    [Fact]
    public void IndexOf_matches_folder_ids_and_addresses_but_not_folder_urls()
    {
        var list = new List<OverlayWebPrefs.Entry> { new() { Id = "f1", Items = [] }, Mark("https://Site.example/") };

        Assert.Equal(0, OverlayWebPrefs.IndexOf(list, "f1"));
        Assert.Equal(1, OverlayWebPrefs.IndexOf(list, "https://site.example/"));
        Assert.Equal(-1, OverlayWebPrefs.IndexOf(list, ""));
    }

    // The star flyout's 'Bookmarks bar' choice and the bookmark menu's 'Move to the bar' hand
    // MoveToFolder an empty folder id: the bookmark leaves its folder for the bar's top level.
    [Fact]
    public void Moving_a_bookmark_to_the_bar_takes_it_out_of_its_folder()
    {
        const string url = "https://move-to-bar.example/";
        var folder = OverlayWebPrefs.AddFolder("move-to-bar test");
        OverlayWebPrefs.ToggleMark(url, "move-to-bar");
        OverlayWebPrefs.MoveToFolder(url, folder);
        Assert.Equal(folder, OverlayWebPrefs.MarkEntry(url)!.ParentId);

        OverlayWebPrefs.MoveToFolder(url, "");

        Assert.Null(OverlayWebPrefs.MarkEntry(url)!.ParentId);
        Assert.Contains(OverlayWebPrefs.Marks(), e => e.Url == url);
        OverlayWebPrefs.RemoveMark(url);
        OverlayWebPrefs.RemoveFolder(folder);
    }

    // A chip dragged along the bar hands the bar's new order as its chips' keys: bookmarks by
    // address (they have no id), folders by id.
    [Fact]
    public void A_dragged_bookmark_chip_stores_the_bars_new_order()
    {
        const string a = "https://drag-a.example/", b = "https://drag-b.example/";
        OverlayWebPrefs.ToggleMark(a, "drag-a");
        OverlayWebPrefs.ToggleMark(b, "drag-b");
        var folder = OverlayWebPrefs.AddFolder("drag test");

        OverlayWebPrefs.Restwithout([b, folder, a]);

        var bar = OverlayWebPrefs.Marks();
        Assert.Equal([0, 1, 2], new[] { b, folder, a }.Select(k => OverlayWebPrefs.IndexOf(bar, k)));
        OverlayWebPrefs.RemoveMark(a);
        OverlayWebPrefs.RemoveMark(b);
        OverlayWebPrefs.RemoveFolder(folder);
    }
}
