using System.Drawing;

namespace lanneren.Services;

// The overlay's layered (per-pixel alpha) windows. This part holds the skin colours the
// chips and previews share; the window itself comes with the HUD parts.
internal sealed partial class OverlayLayeredSurface
{
    /// <summary>The accent colour of an overlay skin (OverlayPrefs.NormalizeSkin); unknown skins take the default.</summary>
    public static Color SkinAccent(string skin) => skin switch
    {
        "magenta" => Color.FromArgb(255, 0xE8, 0x4D, 0xFF),
        "lime" => Color.FromArgb(255, 0x2F, 0xEA, 0x15),
        "ice" => Color.FromArgb(255, 0x7E, 0xCB, 0xFF),
        _ => Color.FromArgb(255, 0xC9, 0xA0, 0xFF),
    };
}
