namespace lanneren.Core;

// The value rules the counter readers above share.
public static partial class MobileUsageV2Fallback
{
    /// <summary>A finite reading from 0 up (values a bit over 100 are capped by the callers).</summary>
    private static bool IsValidPercent(double value) => double.IsFinite(value) && value >= 0;

    /// <summary>Metrics carry two decimals, as the clock readings do.</summary>
    private static double Round(double value) => Math.Round(value, 2);
}
