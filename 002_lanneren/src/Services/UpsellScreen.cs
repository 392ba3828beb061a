using System;
using System.Globalization;
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>Records when a PRO offer was last shown (a line of the user data vault), so offers are not stacked.</summary>
internal static class UpsellScreen
{
    private const string ShownKey = "upsell_last_shown_utc";

    /// <summary>shown: the offer was on screen (true) or closed unseen (false; nothing is recorded).</summary>
    public static void MarkUpsellShownRecord(bool shown)
    {
        if (!shown) return;
        UserDataVault.UpsertSettingValue(ShownKey, DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
    }
}
