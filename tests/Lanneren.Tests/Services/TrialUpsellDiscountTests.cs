using lanneren.Engine.Management;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Services;

// The free-user discount alerts AppSessionTimers shows: the recap after 24 h of use, the coupon after 48 h.
public class TrialUpsellDiscountTests
{
    [Fact]
    public void Recap_comes_at_24h_and_the_coupon_at_48h_each_once()
    {
        string folder = Path.Combine(Path.GetTempPath(), "lanneren-upsell-" + Guid.NewGuid().ToString("N"));
        UserDataVault.Initialize(folder);
        FreeUserDiscountService.AddUsageTick(FreeUserDiscountService.ThresholdStep1Seconds - 60);
        Assert.Equal(FreeDiscountAlertStep.None, FreeUserDiscountService.GetPendingAlertStep());
        FreeUserDiscountService.AddUsageTick(60);
        Assert.Equal(FreeDiscountAlertStep.RecapNoCoupon, FreeUserDiscountService.GetPendingAlertStep());
        FreeUserDiscountService.MarkStep1Shown();
        Assert.False(FreeUserDiscountService.ShouldShowAutoAlert());
        FreeUserDiscountService.AddUsageTick(FreeUserDiscountService.ThresholdStep1Seconds);
        Assert.Equal(FreeDiscountAlertStep.CouponOffer, FreeUserDiscountService.GetPendingAlertStep());
    }
}
