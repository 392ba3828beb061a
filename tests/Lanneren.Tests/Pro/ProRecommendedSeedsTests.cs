using System.Diagnostics;
using lanneren.Engine;
using Xunit;

namespace Lanneren.Tests.Pro;

// The PRO hardware wizard's game step: the recommended game seeds its boxes name.
public class ProRecommendedSeedsTests
{
    [Fact]
    public void A_running_game_ticks_its_seed_in_the_wizard_games_step()
    {
        if (OperatingSystem.IsWindows()) return;
        // A stand-in CS2: a process named cs2.
        var exe = Path.Combine(Directory.CreateTempSubdirectory("lanneren-seed-").FullName, "cs2");
        File.Copy("/bin/sleep", exe);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var game = Process.Start(exe, "30")!;
        try
        {
            Assert.Contains("rec_cs2", ProRecommendedProfilesBootstrap.DetectRunningSeedIds());
        }
        finally { game.Kill(); }
    }
}
