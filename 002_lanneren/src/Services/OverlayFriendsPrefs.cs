/*
 * Friends-chip settings kept in UserDataVault: integers are clamped to fixed ranges on both read
 * and write, and booleans go through the vault's bool accessors. Only the Enabled and Invites
 * setters raise Changed; the integer setters write without notifying, and the chip position is
 * handled by an OverlayChipDrag with its own keys.
 */
using lanneren.Engine.Management;

namespace lanneren.Services;

// Persisted look + visibility + where for the HUD's friends chip.
internal static class OverlayFriendsPrefs
{
    public const int ShowOnline = 0;   // every tracked friend, in game or not
    public const int ShowInGame = 1;   // only friends currently detected in a match

    public static event Action? Changed;

    public static bool Enabled
    {
        get => ReadBool("OverlayFriendsEnabled", true);
        set
        {
            // Skips the write and the event when the stored value already matches; the
            // stored-string check makes a first explicit set persist even when it equals the
            // default true.
            if (ReadBool("OverlayFriendsEnabled", true) == value && Read("OverlayFriendsEnabled").Length > 0) return;
            UserDataVault.UpsertSettingBool("OverlayFriendsEnabled", value);
            Changed?.Invoke();
        }
    }

    public static int Show
    {
        // A stored "5" reads back as ShowInGame (1); unparsable text falls back to ShowOnline.
        get => Math.Clamp(ReadInt("OverlayFriendsShow", ShowOnline), ShowOnline, ShowInGame);
        set => Write("OverlayFriendsShow", Math.Clamp(value, ShowOnline, ShowInGame));
    }

    public static int MaxRows
    {
        get => Math.Clamp(ReadInt("OverlayFriendsRows", 5), 1, 8);
        set => Write("OverlayFriendsRows", Math.Clamp(value, 1, 8));
    }

    public static bool Invites
    {
        get => ReadBool("OverlayFriendsInvites", true);
        set { UserDataVault.UpsertSettingBool("OverlayFriendsInvites", value); Changed?.Invoke(); }
    }

    public static int Scale
    {
        get => Math.Clamp(ReadInt("OverlayFriendsScale", 100), 70, 150);
        set => Write("OverlayFriendsScale", Math.Clamp(value, 70, 150));
    }

    public static int Opacity
    {
        get => Math.Clamp(ReadInt("OverlayFriendsOpacity", 90), 20, 100);
        set => Write("OverlayFriendsOpacity", Math.Clamp(value, 20, 100));
    }

    public static int HoverOpacity
    {
        get => Math.Clamp(ReadInt("OverlayFriendsHoverOpacity", 30), 0, 100);
        set => Write("OverlayFriendsHoverOpacity", Math.Clamp(value, 0, 100));
    }

    public static readonly OverlayChipDrag Drag = new("OverlayFriendsPosX", "OverlayFriendsPosY");

    private static void Write(string key, int value) => UserDataVault.UpsertSettingValue(key, value.ToString());

    private static string Read(string key)
    {
        try { return UserDataVault.IsInitialized ? UserDataVault.GetSettingValue(key) ?? "" : ""; }
        catch { return ""; }
    }
    private static bool ReadBool(string key, bool fallback)
    {
        // A blank or missing value returns the fallback before the vault is asked to parse it.
        if (string.IsNullOrWhiteSpace(Read(key))) return fallback;
        try { return UserDataVault.GetSettingBool(key, fallback); } catch { return fallback; }
    }

    /// <summary>
    /// Read gives "" when the vault isn't ready, so TryParse fails and the fallback is used.
    /// </summary>
    private static int ReadInt(string key, int fallback) => int.TryParse(Read(key), out int v) ? v : fallback;
}
