using System;
using System.Globalization;
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>The HUD boxes' look, kept in the settings vault: corner radius and the spacing
/// between boxes, in px at 100% scale (the menu sliders run 0..100).</summary>
internal static class OverlayLookPrefs
{
    public static int Radius
    {
        get => Read("OverlayHudRadius", 6);
        set => Write("OverlayHudRadius", value);
    }

    public static int Gap
    {
        get => Read("OverlayHudGap", 6);
        set => Write("OverlayHudGap", value);
    }

    private static int Read(string key, int fallback)
    {
        try
        {
            var raw = UserDataVault.IsInitialized ? UserDataVault.GetSettingValue(key) : null;
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? Math.Clamp(v, 0, 100) : fallback;
        }
        catch { return fallback; }
    }

    private static void Write(string key, int value) =>
        UserDataVault.UpsertSettingValue(key, Math.Clamp(value, 0, 100).ToString(CultureInfo.InvariantCulture));
}
