using lanneren.Engine.Management;

namespace lanneren.Services;

public static class FreeUserDiscountService
{
    public static string CouponCode = "SMOOTH10050";
    /// <summary>
    /// 24 * 60 * 60 = 86400 seconds, one day of counted usage before the first offer.
    /// </summary>
    public const int ThresholdStep1Seconds = 24 * 60 * 60;
    public const int ThresholdStep2Seconds = 48 * 60 * 60;
    /// <summary>
    /// Usage time grows in steps of this many seconds.
    /// </summary>
    public const int TickSeconds = 60;

    private const string UsageKey = "FreeUserUsageSeconds";
    private const string Step1ShownKey = "FreeUserAlert24HShown";
    private const string Step2ShownKey = "FreeUserAlert48HShown";

    /// <summary>The shop page for a plan with the free-user coupon, in the app's language (pl or en).</summary>
    public static string GetPurchaseUrl(string langCode, string plan)
        => "https://lanneren.example/" + ((langCode ?? "").StartsWith("pl", StringComparison.OrdinalIgnoreCase) ? "pl/" : "")
           + "pricing/?plan=" + Uri.EscapeDataString(plan ?? "") + "&coupon=" + Uri.EscapeDataString(CouponCode);

    /// <summary>A free user: no Pro licence, no trial and no partner licence.</summary>
    public static bool IsEligible(App app)
        => app != null && !App.IsProLicenseType(app.license_type) && !app.trialbool && !app.trialPartner;

    private static int GetUsageSeconds()
        => int.TryParse(UserDataVault.GetSettingValue(UsageKey), out int s) ? Math.Max(s, 0) : 0;

    public static void AddUsageTick(int seconds)
        => UserDataVault.UpsertSettingValue(UsageKey, (GetUsageSeconds() + Math.Max(seconds, 0)).ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>The 24 h recap comes first; the coupon waits for 48 h of use (and skips the recap when both are due).</summary>
    public static FreeDiscountAlertStep GetPendingAlertStep()
    {
        int used = GetUsageSeconds();
        if (used >= ThresholdStep2Seconds && !UserDataVault.GetSettingBool(Step2ShownKey, false)) return FreeDiscountAlertStep.CouponOffer;
        if (used >= ThresholdStep1Seconds && !UserDataVault.GetSettingBool(Step1ShownKey, false)) return FreeDiscountAlertStep.RecapNoCoupon;
        return FreeDiscountAlertStep.None;
    }

    public static bool ShouldShowAutoAlert() => GetPendingAlertStep() != FreeDiscountAlertStep.None;
    public static void MarkStep1Shown() => UserDataVault.UpsertSettingBool(Step1ShownKey, true);
    public static void MarkStep2Shown() => UserDataVault.UpsertSettingBool(Step2ShownKey, true);
}

public enum FreeDiscountAlertStep
{
    None,
    RecapNoCoupon,
    CouponOffer,
}
