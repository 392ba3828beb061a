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
}
