using static lanneren.Services.PrefsStore;

namespace lanneren.Services;

/// Settings of the overlay's PRO status chip. Every write raises Changed.
internal static class OverlayProStatusPrefs
{
    public static event Action? Changed;

    public static bool Enabled { get => ReadBool("OverlayProStatusEnabled", false); set => PutBool("OverlayProStatusEnabled", value); }

    /// The dark plate behind the badge; with it on, shadow and outline do not apply.
    public static bool Background { get => ReadBool("OverlayProStatusBackground", true); set => PutBool("OverlayProStatusBackground", value); }

    public static bool Outline { get => ReadBool("OverlayProStatusOutline", true); set => PutBool("OverlayProStatusOutline", value); }

    /// The status line under the badge (game, session time, ...).
    public static bool ShowLine { get => ReadBool("OverlayProStatusLine", true); set => PutBool("OverlayProStatusLine", value); }

    /// "none", "soft" or "strong".
    public static string Shadow { get => Pick("OverlayProStatusShadow", "strong", "none", "soft", "strong"); set => Put("OverlayProStatusShadow", value); }

    /// "accent", "white" or "gold".
    public static string ProColor { get => Pick("OverlayProStatusColor", "accent", "accent", "white", "gold"); set => Put("OverlayProStatusColor", value); }

    /// "white" or "pro" (same as the PRO text).
    public static string LogoColor { get => Pick("OverlayProStatusLogo", "white", "white", "pro"); set => Put("OverlayProStatusLogo", value); }

    /// "session", "engine" or "flash".
    public static string When { get => Pick("OverlayProStatusWhen", "session", "session", "engine", "flash"); set => Put("OverlayProStatusWhen", value); }

    public static int Scale { get => Math.Clamp(ReadInt("OverlayProStatusScale", 100), 70, 150); set => Put("OverlayProStatusScale", Math.Clamp(value, 70, 150).ToString()); }

    public static int Opacity { get => Math.Clamp(ReadInt("OverlayProStatusOpacity", 100), 20, 100); set => Put("OverlayProStatusOpacity", Math.Clamp(value, 20, 100).ToString()); }

    public static int HoverOpacity { get => Math.Clamp(ReadInt("OverlayProStatusHoverOpacity", 30), 0, 100); set => Put("OverlayProStatusHoverOpacity", Math.Clamp(value, 0, 100).ToString()); }

    public static readonly OverlayChipDrag Drag = new("OverlayProStatusPosX", "OverlayProStatusPosY");

    private static void Put(string key, string value) => PrefsStore.Put(key, value, Changed);

    private static void PutBool(string key, bool value) => PrefsStore.PutBool(key, value, Changed);
}

/// <summary>The PRO status chip's look, read from the settings at once.</summary>
internal readonly record struct OverlayProStatusStyle(bool Background, bool Outline, bool ShowLine, string Shadow, string ProColor, string LogoColor)
{
    public static OverlayProStatusStyle Current => new(
        OverlayProStatusPrefs.Background, OverlayProStatusPrefs.Outline, OverlayProStatusPrefs.ShowLine,
        OverlayProStatusPrefs.Shadow, OverlayProStatusPrefs.ProColor, OverlayProStatusPrefs.LogoColor);

    /// Shadow and outline apply only without the plate.
    public bool Shadowed => !Background && Shadow != "none";
    public bool Outlined => !Background && Outline;
}

/// <summary>The shadow passes under the PRO text: offsets in pixels and the black alpha of each.</summary>
internal static class OverlayProStatusEffects
{
    public readonly record struct Pass(int Alpha, float Dx, float Dy);

    private static readonly Pass[] Soft = { new(70, 1f, 1f), new(40, 2f, 2f) };
    private static readonly Pass[] Strong = { new(140, 1f, 1f), new(100, 2f, 2f), new(60, 3f, 3f) };

    public static IReadOnlyList<Pass> Shadow(string kind) => kind switch
    {
        "soft" => Soft,
        "strong" => Strong,
        _ => Array.Empty<Pass>(),
    };
}
