using lanneren.Engine.Management;
using static lanneren.Services.PrefsStore;

namespace lanneren.Services;

/// Notification settings (Settings > Notifications and the overlay page). The list settings are
/// stored as the position in their combo, so the order of the choices is part of the format.
internal static class NotifyPrefs
{
    public enum Source { Friends, Shares, Account, Requests }

    /// Toast lengths offered, in seconds.
    public static readonly int[] DurationChoices = { 3, 5, 8, 12 };

    public static bool DoNotDisturb
    {
        get => ReadBool("NotifyDoNotDisturb", false);
        set => UserDataVault.UpsertSettingBool("NotifyDoNotDisturb", value);
    }

    /// 0 mini toast, 1 Windows banner, 2 bell and counter only.
    public static int Style { get => Pick("NotifyStyle", 0, 2); set => Put("NotifyStyle", value, 0, 2); }

    /// In game: 0 counter only, 1 in the overlay (PRO), 2 mini toast.
    public static int InGame { get => Pick("NotifyInGame", 0, 2); set => Put("NotifyInGame", value, 0, 2); }

    public static bool SourceOn(Source source) => ReadBool("NotifySource" + source, true);

    public static void SetSource(Source source, bool on) => UserDataVault.UpsertSettingBool("NotifySource" + source, on);

    /// Sound id, 0 = none (0-11).
    public static int Sound { get => Pick("NotifySound", 1, 11); set => Put("NotifySound", value, 0, 11); }

    public static int Volume { get => Pick("NotifyVolume", 60, 100); set => Put("NotifyVolume", value, 0, 100); }

    public static bool MuteInGame
    {
        get => ReadBool("NotifyMuteInGame", true);
        set => UserDataVault.UpsertSettingBool("NotifyMuteInGame", value);
    }

    /// 0 by the tray, 1 top right, 2 bottom left, 3 top left.
    public static int ToastPos { get => Pick("NotifyToastPos", 0, 3); set => Put("NotifyToastPos", value, 0, 3); }

    /// One of DurationChoices.
    public static int ToastSeconds
    {
        get { int s = ReadInt("NotifyToastSeconds", 5); return Array.IndexOf(DurationChoices, s) >= 0 ? s : 5; }
        set => UserDataVault.UpsertSettingValue("NotifyToastSeconds", (Array.IndexOf(DurationChoices, value) >= 0 ? value : 5).ToString());
    }

    public static bool ToastWithButton
    {
        get => ReadBool("NotifyToastButton", true);
        set => UserDataVault.UpsertSettingBool("NotifyToastButton", value);
    }

    /// 0 top right, 1 top left, 2 top centre, 3 bottom right, 4 bottom left.
    public static int OverlayPos { get => Pick("NotifyOverlayPos", 0, 4); set => Put("NotifyOverlayPos", value, 0, 4); }

    public static int OverlayScale
    {
        get => Math.Clamp(ReadInt("NotifyOverlayScale", 100), 70, 150);
        set => UserDataVault.UpsertSettingValue("NotifyOverlayScale", Math.Clamp(value, 70, 150).ToString());
    }

    public static int OverlayOpacity
    {
        get => Math.Clamp(ReadInt("NotifyOverlayOpacity", 100), 30, 100);
        set => UserDataVault.UpsertSettingValue("NotifyOverlayOpacity", Math.Clamp(value, 30, 100).ToString());
    }

    /// Tray icon badge: 0 off, 1 number, 2 dot.
    public static int TrayBadge { get => Pick("NotifyTrayBadge", 1, 2); set => Put("NotifyTrayBadge", value, 0, 2); }

    // A stored value out of range reads as the default.
    private static int Pick(string key, int fallback, int max)
    {
        int v = ReadInt(key, fallback);
        return v < 0 || v > max ? fallback : v;
    }

    private static void Put(string key, int value, int min, int max) =>
        UserDataVault.UpsertSettingValue(key, Math.Clamp(value, min, max).ToString());
}
