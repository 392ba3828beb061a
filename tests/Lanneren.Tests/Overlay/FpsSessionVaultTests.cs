using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Overlay;

public class FpsSessionVaultTests
{
    private static FpsSessionStats Session(string game, int minute) => new()
    {
        ProcessName = game, Pid = 7, FrameCount = 600, DurationSec = 10, AvgFps = 60, OnePercentLowFps = 40,
        StartedUtc = new DateTime(2026, 1, 1, 12, minute, 0, DateTimeKind.Utc),
        EndedUtc = new DateTime(2026, 1, 1, 12, minute, 10, DateTimeKind.Utc),
    };

    [Fact]
    public void A_recorded_session_is_saved_and_read_back_after_a_reopen()
    {
        string folder = Directory.CreateTempSubdirectory("lanneren-fpsv-").FullName;
        FpsSessionVault.Initialize(folder);
        var agg = new FpsFrameAggregator();
        for (int i = 0; i < 200; i++) agg.TryAddFrameMs(i % 100 == 0 ? 40 : 8);
        FpsSessionVault.Add(agg.TryBuild("arena", 9)!, new[] { new FpsSessionVault.FpsBgUse { Name = "idle", CpuPercent = 1 } });

        FpsSessionVault.Initialize(folder);
        var last = FpsSessionVault.GetLast("arena");

        Assert.NotNull(last);
        Assert.Equal(200, last!.FrameCount);
        Assert.Equal(1000.0 * 200 / (198 * 8 + 80), last.AvgFps, 6);
        Assert.Empty(last.Background);
    }

    [Fact]
    public void Only_25_unpinned_sessions_are_kept_and_a_pinned_one_outlives_newer_ones()
    {
        FpsSessionVault.Initialize(Directory.CreateTempSubdirectory("lanneren-fpsv-").FullName);
        FpsSessionVault.Add(Session("old", 0));
        var pinned = FpsSessionVault.GetLast("old")!;
        Assert.True(FpsSessionVault.TrySetKept(pinned.Id, true));
        FpsSessionVault.Add(Session("older", 1));
        for (int m = 2; m < 28; m++) FpsSessionVault.Add(Session("new", m));

        var listed = FpsSessionVault.GetListed();

        Assert.Equal(26, listed.Count);
        Assert.Equal(pinned.Id, listed[0].Id);
        Assert.Empty(FpsSessionVault.GetHistory("older"));
        Assert.Equal(25, FpsSessionVault.GetHistory("new").Count);
    }
}
