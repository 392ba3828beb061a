using lanneren.Core;
using Xunit;

namespace Lanneren.Tests.Core;

public class GpuOcProfilesTests
{
    [Fact]
    public void Append_replaces_by_name_and_keeps_the_newest_eight_per_gpu()
    {
        var saved = GpuOcProfiles.All();
        try
        {
            GpuOcProfiles.Write(new());
            var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            for (int i = 0; i < 10; i++)
                GpuOcProfiles.AppendForGpu(new GpuOcProfiles.Profile("p" + i, "RTX 4070", 100, i, 0, 70, 2800, t0.AddDays(i), 0));
            GpuOcProfiles.AppendForGpu(new GpuOcProfiles.Profile(" P9 ", " rtx 4070 ", 90, 99, 0, 70, 2800, t0.AddDays(20), 0));
            GpuOcProfiles.AppendForGpu(new GpuOcProfiles.Profile("other", "RX 7800", 100, 0, 0, 70, 2400, t0, 0));

            var mine = GpuOcProfiles.ForGpu("RTX 4070");
            Assert.Equal(GpuOcProfiles.MaxPerGpu, mine.Count);
            Assert.DoesNotContain(mine, p => p.Name is "p0" or "p1");
            Assert.Equal(99, Assert.Single(mine, p => GpuOcProfiles.SameName(p.Name, "p9")).Core);
            Assert.Single(GpuOcProfiles.ForGpu("RX 7800"));
        }
        finally
        {
            GpuOcProfiles.Write(saved);
        }
    }
}
