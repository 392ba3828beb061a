using System.Globalization;
using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Views;

// The win-back offer after a trial ended on this PC (TrialActivityTracker.TryGetPendingWinback, which
// the paywall and shell prompts ask).
public class TrialWinbackTests
{
    private static bool PendingAfter(double daysSinceExpiry, int tier, out bool withCoupon)
    {
        string folder = Path.Combine(Path.GetTempPath(), "lanneren-optviews-" + Guid.NewGuid().ToString("N"));
        UserDataVault.Initialize(folder);
        UserDataVault.UpsertSettingValue("trial_expired_utc",
            DateTime.UtcNow.AddDays(-daysSinceExpiry).ToString("O", CultureInfo.InvariantCulture));
        UserDataVault.UpsertSettingValue("trial_winback_tier", tier.ToString(CultureInfo.InvariantCulture));
        return TrialActivityTracker.TryGetPendingWinback(out withCoupon);
    }

    [Fact]
    public void First_winback_comes_two_days_after_the_trial_ended_without_a_coupon()
    {
        Assert.True(PendingAfter(3, 0, out bool coupon));
        Assert.False(coupon);
    }

    [Fact]
    public void Coupon_winback_waits_until_day_ten()
    {
        Assert.False(PendingAfter(3, 1, out _));
        Assert.True(PendingAfter(11, 1, out bool coupon));
        Assert.True(coupon);
    }
}
