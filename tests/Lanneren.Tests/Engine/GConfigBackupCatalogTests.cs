using lanneren.Services.GConfig;
using Xunit;

namespace Lanneren.Tests.Engine;

// The game-config backup catalog: one JSON file per game with its backup sessions.
public class GConfigBackupCatalogTests
{
    [Fact]
    public void A_saved_catalog_loads_back_and_keeps_its_stored_name()
    {
        string dir = Path.Combine(Directory.CreateTempSubdirectory("lanneren-gcfg-").FullName, "cs2");
        var doc = GConfigBackupCatalog.LoadOrCreate(dir, "game", "730", "Counter-Strike 2");
        using (var ctx = new GConfigBackupContext("optimize", "Before optimize"))
        {
            ctx.Session.Files.Add(new GConfigBackupFileEntry { ConfigName = "cs2_video.txt", BackupFileName = "cs2_video.txt_" + ctx.Session.Id });
            doc.Sessions.Add(ctx.Session);
        }
        GConfigBackupCatalog.Save(dir, doc);

        var again = GConfigBackupCatalog.LoadOrCreate(dir, "game", "730", "other name");
        Assert.Equal("Counter-Strike 2", again.DisplayName);
        var session = Assert.Single(again.Sessions);
        Assert.Equal("optimize", session.Source);
        Assert.Equal("cs2_video.txt", Assert.Single(session.Files).ConfigName);
    }

    [Fact]
    public void A_broken_catalog_or_backup_name_is_not_read()
    {
        string dir = Directory.CreateTempSubdirectory("lanneren-gcfg-").FullName;
        File.WriteAllText(GConfigBackupCatalog.GetCatalogPath(dir, "game", "1"), "{ not json");
        Assert.Null(GConfigBackupCatalog.TryLoad(dir, "game", "1"));

        Assert.True(GConfigBackupCatalog.TryParseBackupTimestamp(@"C:\b\Engine.ini_2024-01-02_03-04-05", out var t));
        Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), t);
        Assert.False(GConfigBackupCatalog.TryParseBackupTimestamp("Engine.ini_2024-13-02_03-04-05", out _));
        Assert.False(GConfigBackupCatalog.TryParseBackupTimestamp("short", out _));
    }

    [Fact]
    public void A_session_id_made_under_a_thai_calendar_reads_back_as_this_year()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
        try
        {
            using var ctx = new GConfigBackupContext("optimize", "Before optimize");
            Assert.StartsWith(DateTime.UtcNow.Year + "-", GConfigBackupCatalog.FormatSessionTitle(ctx.Session.Id, false));
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }
}
