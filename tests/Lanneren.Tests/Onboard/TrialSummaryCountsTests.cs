using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Onboard;

// The trial banner's Day 3 / expiry line counts the games optimized in the trial: the games page records each
// successful trial optimize through TrialUpsellService (the every-5th upsell count).
public class TrialSummaryCountsTests
{
    [Fact]
    public void Games_optimized_in_the_trial_show_in_the_day3_line()
    {
        UserDataVault.Initialize(Path.Combine(Path.GetTempPath(), "lanneren-onboard-" + Guid.NewGuid().ToString("N")));
        TrialUpsellService.RegisterOptimizeSuccessAndShouldShowUpsell();
        TrialUpsellService.RegisterOptimizeSuccessAndShouldShowUpsell();
        Assert.Contains("games 2×", TrialActivityTracker.BuildDay3SummaryLine(false));
    }
}
