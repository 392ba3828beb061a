using System.Net;
using System.Net.Sockets;
using lanneren.Engine;
using Xunit;

namespace Lanneren.Tests.Engine;

// The PRO process lists: the server's level list read through ProApiLists (served on 127.0.0.1)
// and the hard excludes no PRO list may take.
public class ProListsTests
{
    [Fact]
    public async Task Server_levels_map_normalised_names_and_skip_bad_lines()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        _ = Task.Run(async () =>
        {
            var ctx = await http.GetContextAsync();
            var bytes = System.Text.Encoding.UTF8.GetBytes("C:\\x\\Discord.exe|never\n:system\nnoseparator\ncs2:anticheat\nDISCORD|input\nvgc|a:b");
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        });

        var levels = await ProApiLists.FetchLevelsAsync($"http://127.0.0.1:{port}/", "get_levels", "u", "p", "h");

        Assert.Equal(3, levels.Count);
        // The last line for a name wins, names differing by case are one.
        Assert.Equal(ProcessSkipKind.Input, levels["discord"]);
        Assert.Equal(ProcessSkipKind.AntiCheat, levels["cs2"]);
        // "|" wins over ":", so "a:b" is the (unknown) level.
        Assert.Equal(ProcessSkipKind.None, levels["vgc"]);
    }

    [Fact]
    public void Hard_excludes_lock_never_suspend_and_anti_cheat_and_keep_windows_essential()
    {
        Assert.True(ProHardExcludes.IsLocked("Discord.exe"));
        Assert.True(ProHardExcludes.IsLocked("EasyAntiCheat"));
        Assert.False(ProHardExcludes.IsLocked("notepad"));
        Assert.False(ProHardExcludes.IsLocked("  "));
        Assert.True(ProHardExcludes.IsEssential("C:\\Windows\\System32\\CSRSS.EXE"));
        Assert.False(ProHardExcludes.IsEssential("cs2"));
    }

    [Fact]
    public void A_launcher_is_not_a_known_game_and_resolves_to_nothing_without_its_game()
    {
        Assert.True(ProGameProcessResolver.IsKnownGame("cs2.exe"));
        Assert.True(ProGameProcessResolver.IsLauncher("EpicGamesLauncher"));
        Assert.False(ProGameProcessResolver.IsKnownGame("EpicGamesLauncher"));
        using var self = System.Diagnostics.Process.GetCurrentProcess();
        Assert.Null(ProGameProcessResolver.ResolveSessionTarget(self));
    }

    [Fact]
    public void Stored_lists_keep_the_profile_suffix_that_duplicate_checks_strip()
    {
        var names = lanneren.Services.ProProcessListUi.ParseNames("Game.exe|1; game.exe|1\r\nspotify.exe;;  ");
        Assert.Equal(new[] { "Game.exe|1", "spotify.exe" }, names);
        Assert.Equal("Game.exe", lanneren.Services.ProProcessListUi.StripProfileSuffix(" Game.exe|1 "));
    }
}
