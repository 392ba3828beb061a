using System;
using System.Globalization;
using lanneren.Engine.Management;

namespace lanneren.Services;

// The shell's and the tools page's calls into the trial tracker: the Day 3 check-in, the
// win-back tier stamp and the RAM-clean counter.
public static partial class TrialActivityTracker
{
    /// <summary>The third day of the trial (48 to 72 hours in), judged from the time left.</summary>
    public static bool ShouldShowDay3CheckIn(TimeSpan remaining)
    {
        var elapsed = TrialUpsellService.TotalTrialDuration - remaining;
        return elapsed >= TimeSpan.FromDays(2) && elapsed < TimeSpan.FromDays(3);
    }

    /// <summary>Moves the win-back on: the first prompt to tier 1, the final (coupon) prompt past the last tier.</summary>
    public static void MarkWinbackShown(bool isFinal) =>
        UserDataVault.UpsertSettingValue(KeyWinbackTier, (isFinal ? 2 : 1).ToString(CultureInfo.InvariantCulture));

    /// <summary>Counts one RAM clean during the trial (shown in the Day 3 and expiry lines).</summary>
    public static void RecordRamClean() =>
        UserDataVault.UpsertSettingValue(KeyRamCleans, (GetRamCleans() + 1).ToString(CultureInfo.InvariantCulture));
}
