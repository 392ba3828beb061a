using static lanneren.Services.PrefsStore;

namespace lanneren.Services;

/// Settings of the overlay's manual PRO switch (hold PRO on a game by hotkey or click). The
/// switch itself is PRO-only; the overlay checks the licence before acting on these.
internal static class OverlayManualProPrefs
{
    public static event Action? Changed;

    public static bool Enabled { get => ReadBool("OverlayManualProEnabled", false); set => PutBool("OverlayManualProEnabled", value); }

    /// Stored hotkey text (OverlayHotkeyCombo); "-" is none, empty takes the caller's fallback.
    public static string Hotkey { get => Read("OverlayManualProHotkey"); set => Put("OverlayManualProHotkey", value ?? ""); }

    /// The badge that shows the manual state in game.
    public static bool Badge { get => ReadBool("OverlayManualProBadge", true); set => PutBool("OverlayManualProBadge", value); }

    /// "flash", "held" or "always".
    public static string BadgeWhen { get => Pick("OverlayManualProBadgeWhen", "flash", "flash", "held", "always"); set => Put("OverlayManualProBadgeWhen", value); }

    /// The switch on the desktop, outside games.
    public static bool Desk { get => ReadBool("OverlayManualProDesk", false); set => PutBool("OverlayManualProDesk", value); }

    /// A click on the desktop switch toggles it.
    public static bool DeskClick { get => ReadBool("OverlayManualProDeskClick", false); set => PutBool("OverlayManualProDeskClick", value); }

    /// "left" or "right".
    public static string DeskCorner { get => Pick("OverlayManualProDeskCorner", "right", "left", "right"); set => Put("OverlayManualProDeskCorner", value); }

    /// With the manual switch, PRO stops picking games by itself.
    public static bool NoAutoDetect { get => ReadBool("OverlayManualProNoAuto", false); set => PutBool("OverlayManualProNoAuto", value); }

    /// Set while the PRO seek holds PRO on; not stored.
    public static bool SeekForce { get; set; }

    public static int Scale { get => Math.Clamp(ReadInt("OverlayManualProScale", 100), 70, 150); set => Put("OverlayManualProScale", Math.Clamp(value, 70, 150).ToString()); }

    public static int Opacity { get => Math.Clamp(ReadInt("OverlayManualProOpacity", 100), 20, 100); set => Put("OverlayManualProOpacity", Math.Clamp(value, 20, 100).ToString()); }

    public static int HoverOpacity { get => Math.Clamp(ReadInt("OverlayManualProHoverOpacity", 30), 0, 100); set => Put("OverlayManualProHoverOpacity", Math.Clamp(value, 0, 100).ToString()); }

    public static readonly OverlayChipDrag Drag = new("OverlayManualProPosX", "OverlayManualProPosY");

    private static void Put(string key, string value) => PrefsStore.Put(key, value, Changed);

    private static void PutBool(string key, bool value) => PrefsStore.PutBool(key, value, Changed);
}
