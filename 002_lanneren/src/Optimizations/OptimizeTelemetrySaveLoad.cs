using lanneren.Engine.Management;

namespace lanneren.Optimizations;

/// <summary>
/// The optimizer's own record of its last action and the baseline counter the before/after
/// comparison counts from, kept in the user settings (UserDataVault).
/// </summary>
internal static class OptimizeTelemetrySaveLoad
{
    private const string LastActionKey = "OptimizeTelemetryLastAction";
    private const string BaselineKey = "OptimizeTelemetryBaseline";
    private const string OverclockOn = "overclock_on";

    /// <summary>True when the last recorded action was an overclock being turned on; false when nothing is recorded.</summary>
    public static bool LastActionWasOverclockOn()
    {
        try
        {
            if (!UserDataVault.IsInitialized) return false;
            return string.Equals(UserDataVault.GetSettingValue(LastActionKey)?.Trim(), OverclockOn, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>Starts the baseline count again from zero.</summary>
    public static void ResetBaselineCounter()
    {
        try
        {
            if (UserDataVault.IsInitialized)
                UserDataVault.UpsertSettingValue(BaselineKey, "0");
        }
        catch { }
    }
}
