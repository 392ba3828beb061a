namespace lanneren.Services;

/// <summary>My own presence as friends see it: "ingame" (with the game) while a game runs, "tray" while
/// the app idles in the tray, else "online"; "offline" without a friends state (signed out).</summary>
internal static partial class FriendsPresence
{
    /// <summary>The page's read: the tray state does not apply while the page is shown.</summary>
    public static Value Detect(FriendsSnapshot? snap) => Read(false, snap);

    /// <summary>Runs off the UI thread: the game is looked up the way the FPS session finds one.</summary>
    public static Value Read(bool tray, FriendsSnapshot? snap)
    {
        if (snap == null) return new Value("offline", "");
        if (FpsGameProbe.TryFind(out _, out var exe, FpsFindMode.Auto))
            return new Value("ingame", exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe[..^4] : exe);
        return new Value(tray ? "tray" : "online", "");
    }
}
