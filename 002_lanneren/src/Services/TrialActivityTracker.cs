/*
 * Builds Polish or English summary lines from per-PC usage counters and remaining trial time. It
 * also decides whether a win-back prompt is due from the days since the stored expiry timestamp
 * and the stored tier. Trial offers are blocked by app state flags.
 */
using System;
using System.Globalization;
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>
/// Local trial usage for Day 3 / expiry / win-back.
/// </summary>
public static partial class TrialActivityTracker
{
    private static string KeyExpiredUtc => "trial_expired_utc";
    private static string KeyWinbackTier => "trial_winback_tier";

    public static string BuildDay3SummaryLine(bool polish)
    {
        var pro = GetProSessions();
        var games = GetGameOptimizes();
        var ram = GetRamCleans();
        // The flag only picks the language; both texts use the same three counters.
        if (polish)
            return $"Użyłeś: PRO {pro}×, gry {games}×, RAM {ram}×";
        return $"Used: PRO {pro}×, games {games}×, RAM {ram}×";
    }

    public static string BuildExpirySummaryLine(bool polish, TimeSpan remaining)
    {
        var pro = GetProSessions();
        var games = GetGameOptimizes();
        var ram = GetRamCleans();
        var left = FormatRemaining(remaining);
        if (polish)
            return $"Zostało {left}. Na tym PC: PRO {pro}×, gry {games}×, RAM {ram}×.";
        return $"{left} left. On this PC: PRO {pro}×, games {games}×, RAM {ram}×.";
    }

    /// <summary>Win-back tier: 0 after +2d, 1 after +10d with coupon.</summary>
    public static bool TryGetPendingWinback(out bool withCoupon)
    {
        withCoupon = false;
        if (!IsTrialFinishedLocally()) return false;
        // This runs before the stored expiry timestamp is read; a missing or unparseable timestamp
        // yields no win-back.
        MarkTrialExpiredIfNeeded();
        if (!TryGetExpiredUtc(out var expiredUtc)) return false;
        var tier = GetInt(KeyWinbackTier);
        var days = (DateTime.UtcNow - expiredUtc).TotalDays;
        // Example: tier 0 and expiry 3 days ago returns true without a coupon; tier 1 at 5 days
        // returns false; any other tier value returns false.
        if (tier == 0 && days >= 2.0)
        {
            withCoupon = false;
            return true;
        }
        if (tier == 1 && days >= 10.0)
        {
            withCoupon = true;
            return true;
        }
        return false;
    }

    private static string FormatRemaining(TimeSpan remaining)
    {
        // Negative time is clamped so the text reads "0d 0h 0m" rather than showing negative
        // parts.
        if (remaining.Ticks < 0) remaining = TimeSpan.Zero;
        // Example: 1 day 12 hours 30 minutes gives "1d 12h 30m", since TotalDays is truncated to a
        // whole number.
        return $"{(int)remaining.TotalDays}d {remaining.Hours}h {remaining.Minutes}m";
    }

    private static bool TryGetExpiredUtc(out DateTime utc)
    {
        utc = default;
        var raw = GetSetting(KeyExpiredUtc);
        // RoundtripKind keeps the kind recorded in the stored text, so a trailing "Z" parses as
        // UTC.
        return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out utc);
    }
}

/// <summary>
/// Trial gating for the PRO trial offer.
/// </summary>
public static partial class TrialUiHelper
{
    /// <summary>
    /// Whether the PRO trial may be offered.
    /// </summary>
    public static bool CanOfferTrial(App app)
    {
        if (app is null) return false;
        // Any one of these checks blocks the offer; an offer is only allowed if all of them pass.
        if (app.trialPartner || app.trialbool) return false;
        if (app.IsLoggedIn && App.IsProLicenseType(app.license_type)) return false;
        if (app.TrialOfferLocked) return false;
        return true;
    }
}
