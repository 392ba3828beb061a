namespace lanneren.Core;

/// <summary>
/// One-shot hint for opening Settings focused on a section.
/// </summary>
public static class SettingsNavigationRequest
{
    public const string CockpitTrayPinsSection = "cockpit_tray_pins";

    /// <summary>
    /// A later request replaces an earlier one that was never consumed.
    /// </summary>
    public static void RequestCockpitTrayPinsSection()
        => _pendingFocusSection = CockpitTrayPinsSection;

    /// <summary>Clears the request; returns true when a <paramref name="section"/> was armed.</summary>
    public static bool TryConsumePendingFocusSection(out string section)
    {
        // Read then clear, so one request focuses at most once. The section is null when nothing
        // was armed.
        section = _pendingFocusSection!;
        _pendingFocusSection = null;
        return !string.IsNullOrEmpty(section);
    }

    private static string? _pendingFocusSection;
}
