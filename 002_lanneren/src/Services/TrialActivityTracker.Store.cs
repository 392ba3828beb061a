using System;
using System.Globalization;
using lanneren.Engine.Management;

namespace lanneren.Services;

// The store half of TrialActivityTracker: its counters and stamps are lines of the user data
// vault's settings (UserDataVault), read and written by key. The games count is the trial's
// optimize-success count, which the games page records (TrialUpsellService, only during a trial).
public static partial class TrialActivityTracker
{
    private static string KeyProSessions => "trial_pro_sessions";
    private static string KeyRamCleans => "trial_ram_cleans";

    private static int GetProSessions() => GetInt(KeyProSessions);

    private static int GetGameOptimizes() => TrialUpsellService.GetOptimizeSuccessCount();

    private static int GetRamCleans() => GetInt(KeyRamCleans);

    /// <summary>
    /// The trial has ended on this PC: its end was stamped, or the app no longer runs it, may not offer
    /// it again and holds no paid Pro licence.
    /// </summary>
    private static bool IsTrialFinishedLocally()
    {
        if (TryGetExpiredUtc(out _)) return true;
        return App.Current is App app && app.TrialOfferLocked && !app.trialbool && !app.HasProLicense();
    }

    /// <summary>Stamps the end of the trial once; a later call keeps the first stamp.</summary>
    public static void MarkTrialExpiredIfNeeded()
    {
        if (TryGetExpiredUtc(out _)) return;
        UserDataVault.UpsertSettingValue(KeyExpiredUtc, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
    }

    private static int GetInt(string key) =>
        int.TryParse(GetSetting(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;

    private static string GetSetting(string key) => UserDataVault.GetSettingValue(key) ?? "";
}
