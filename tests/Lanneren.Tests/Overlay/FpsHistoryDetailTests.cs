using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Overlay;

// The FPS page's session details (FpsSessionReport over FpsSessionVault.Find) describe each busy background
// process by the figures FpsBackgroundWatch.Take measured: CPU peak against its average, RAM and GPU use.
public class FpsHistoryDetailTests
{
    [Fact]
    public void A_saved_session_keeps_the_background_process_figures_its_report_describes()
    {
        string folder = Directory.CreateTempSubdirectory("lanneren-fpsd-").FullName;
        FpsSessionVault.Initialize(folder);
        var stats = new FpsSessionStats
        {
            ProcessName = "game", Pid = 5, FrameCount = 600, DurationSec = 10, AvgFps = 60, OnePercentLowFps = 40,
            StartedUtc = DateTime.UtcNow.AddSeconds(-10), EndedUtc = DateTime.UtcNow,
        };
        FpsSessionVault.Add(stats, new[] { new FpsSessionVault.FpsBgUse { Name = "obs64", CpuPercent = 14, CpuAvg = 6, RamMb = 900, GpuPercent = 20 } });

        FpsSessionVault.Initialize(folder);
        var hit = FpsSessionVault.Find(FpsSessionVault.GetListed()[0].Id)!.Background.Single();

        Assert.Equal((14f, 6f, 900f, 20f), (hit.CpuPercent, hit.CpuAvg, hit.RamMb, hit.GpuPercent));
    }
}
