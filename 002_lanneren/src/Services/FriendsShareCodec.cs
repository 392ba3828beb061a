/*
 * Packs a crosshair code into an Outgoing share, either from a saved preset or from the app's
 * current crosshair. Both paths export through OverlayXhCode.TryExport, fail on a failed or blank
 * export, and clip the title to 64 characters.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lanneren.Engine.Management;

namespace lanneren.Services;

/// <summary>
/// Builds export strings for WIZ crosshair code and PRO settings snapshot.
/// </summary>
internal static partial class FriendsShareCodec
{
    public const string KindXh = "xh";
    public const string KindSettings = "settings";
    public const string KindPro = "pro";
    public const string KindRequest = "request";

    /// <summary>Outgoing friend blob — crosshair code or full profile.</summary>
    public readonly record struct Outgoing(string Kind, string Title, string Summary, string Payload);

    public static bool TryCrosshair(OverlayXhPreset preset, out Outgoing share)
    {
        // On failure the caller receives a default Outgoing alongside false.
        share = default;
        if (!OverlayXhCode.TryExport(preset, out var code) || string.IsNullOrWhiteSpace(code))
            return false;

        // The preset's shape serves as the summary line.
        share = new Outgoing(
            KindXh,
            Clip(preset.Name, 64),
            preset.Shape,
            code);
        return true;
    }

    public static bool TryCurrentCrosshair(App app, string title, out Outgoing share)
    {
        share = default;
        if (!OverlayXhCode.TryExport(app, out var code) || string.IsNullOrWhiteSpace(code))
            return false;

        // Built from live app state, so the summary is left empty.
        share = new Outgoing(
            KindXh,
            Clip(title, 64),
            "",
            code);
        return true;
    }

    private static string Clip(string text, int max)
    {
        // Trims before measuring, so a 70-character title with padding counts only its visible
        // text, then keeps the first max characters.
        text = text.Trim();
        return text.Length <= max ? text : text[..max];
    }
}
