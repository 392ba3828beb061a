namespace lanneren.Services;

/// <summary>Hotkey text for the overlay's key hints.</summary>
internal static class Hotkey
{
    /// <summary>The stored combo as shown ("-" when cleared), else the default's.</summary>
    public static string Format(string? stored, string fallback) => OverlayHotkeyCombo.Shown(stored ?? "", fallback);
}
