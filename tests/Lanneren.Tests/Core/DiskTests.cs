using lanneren.Domain.Tools;
using Xunit;

namespace Lanneren.Tests.Core;

public class DiskTests
{
    private static DiskScanResult Sample()
    {
        var exts = new DiskExtTable();
        var root = new DiskDir { Name = "X:\\" };
        var games = new DiskDir { Name = "Games", Parent = root };
        games.Items.Add(new DiskNode { Name = "data.pak", Size = 600, Parent = games, Ext = exts.IdOfFileName("data.pak") });
        games.Items.Add(new DiskNode { Name = "movie.mp4", Size = 200, Parent = games, Ext = exts.IdOfFileName("movie.mp4") });
        games.Size = 800; games.FileCount = 2;
        root.Items.Add(games);
        root.Items.Add(new DiskNode { Name = "notes.txt", Size = 200, Parent = root, Ext = exts.IdOfFileName("NOTES.TXT") });
        root.Size = 1000; root.FileCount = 3; root.DirCount = 1;
        return new DiskScanResult(root, exts);
    }

    [Fact]
    public void Treemap_fills_the_area_in_proportion_and_hit_tests_the_files()
    {
        var scan = Sample();
        var tiles = DiskTreemap.Layout(scan.Root, new MapRect(0, 0, 100, 50));

        Assert.Equal(2, tiles.Count);
        Assert.Equal(5000, tiles.Sum(t => t.Rect.W * t.Rect.H), 6);
        Assert.Equal(4000, tiles[0].Rect.W * tiles[0].Rect.H, 6);
        Assert.Equal("notes.txt", DiskTreemap.HitTest(scan.Root, 100, 50, 99, 49)?.Name);
    }

    [Fact]
    public void Categories_go_by_lower_case_extension_and_unknown_is_other()
    {
        var exts = new DiskExtTable();
        Assert.Equal(1, exts.List[exts.IdOfFileName("Data.PAK")].Category);
        Assert.Equal(8, DiskCategories.Of(".ts"));
        Assert.Equal(10, DiskCategories.Of(".PAK"));
        Assert.Equal(10, DiskCategories.Of(""));
    }

    [Fact]
    public void Scan_cache_round_trips_the_tree_and_rejects_a_damaged_file()
    {
        var dir = Path.Combine(Path.GetTempPath(), "lanneren-disk-" + Guid.NewGuid().ToString("N"));
        try
        {
            DiskScanCache.Save(dir, Sample(), CancellationToken.None);
            var back = DiskScanCache.Load(dir, "X:\\", CancellationToken.None);

            Assert.NotNull(back);
            Assert.Equal(1000, back!.Root.Size);
            var games = Assert.IsType<DiskDir>(back.Root.Items.Single(n => n.Name == "Games"));
            Assert.Equal(new long[] { 600, 200 }, games.Items.Select(n => n.Size).ToArray());
            Assert.Equal(".pak", back.Exts[games.Items[0].Ext].Name);
            Assert.Equal("X:\\", DiskScanCache.LastTarget(dir));

            foreach (var f in Directory.GetFiles(dir, "scan-*.bin")) File.WriteAllBytes(f, new byte[] { 1, 2, 3 });
            Assert.Null(DiskScanCache.Load(dir, "X:\\", CancellationToken.None));
        }
        finally
        {
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    // Refreshing one folder (RescanFolder, then Replace) leaves the extension totals as a fresh scan gives them.
    [Fact]
    public void Refreshing_a_folder_keeps_the_extension_totals_of_its_files()
    {
        var dir = Directory.CreateTempSubdirectory("lanneren-rescan-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllBytes(Path.Combine(dir, "sub", "a.log"), new byte[100]);
            var scan = DiskUsageScanner.Scan(dir, new DiskScanProgress(), CancellationToken.None, allowMft: false);
            var sub = (DiskDir)scan.Root.Items.Single(n => n.Name == "sub");

            var fresh = DiskUsageScanner.RescanFolder(sub, scan.ExtTable, CancellationToken.None);
            DiskUsageScanner.Replace(scan, sub, fresh!);

            var log = scan.Exts.Single(e => e.Name == ".log");
            Assert.Equal((100L, 1L), (log.Bytes, log.Count));
        }
        finally { Directory.Delete(dir, true); }
    }
}
