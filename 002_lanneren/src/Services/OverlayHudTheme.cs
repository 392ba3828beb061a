/*
 * Defines the fixed overlay HUD palettes as byte RGB triples and turns a palette into
 * System.Drawing colours for the HUD. Callers resolve a stored id with Known or Find, which both
 * trim and compare case-insensitively, then pass the theme to the colour helpers.
 */
using System.Drawing;

namespace lanneren.Services
{
    /// <summary>One overlay HUD palette: background, card and accent colours plus its label key.</summary>
    internal readonly record struct OverlayHudTheme(
        string Id,
        string LabelKey,
        byte BgR, byte BgG, byte BgB,
        byte CardR, byte CardG, byte CardB,
        byte AccentR, byte AccentG, byte AccentB)
    {
        /// <summary>
        /// Order matters: index 0 is the fallback Find returns for an unknown id, so moving an
        /// entry changes the default palette.
        /// </summary>
        public static readonly OverlayHudTheme[] All =
        {
            new("onyx", "settings_theme_onyx", 16, 18, 20, 27, 29, 33, 106, 218, 76),
            new("aurora", "settings_theme_aurora", 12, 15, 23, 24, 29, 44, 53, 211, 139),
            new("ember", "settings_theme_ember", 20, 14, 12, 33, 26, 23, 224, 122, 47),
            new("glacier", "settings_theme_glacier", 10, 16, 22, 18, 34, 52, 75, 163, 227),
            new("nebula", "settings_theme_nebula", 16, 12, 22, 28, 22, 48, 167, 139, 250),
            new("white", "settings_theme_white", 16, 18, 20, 27, 29, 33, 242, 242, 242),
            new("magenta", "overlay_skin_magenta", 20, 12, 22, 42, 18, 44, 232, 77, 255),
            new("lime", "overlay_skin_lime", 12, 20, 16, 16, 36, 20, 47, 234, 21),
            new("ice", "overlay_skin_ice", 12, 18, 24, 16, 24, 32, 126, 203, 255),
        };

        public static bool Known(string id)
        {
            // A null id becomes empty and matches no entry, so Known returns false, while " Ember
            // " matches "ember".
            string norm = (id ?? "").Trim();
            foreach (var t in All)
                if (string.Equals(t.Id, norm, System.StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Looks a palette up by id; unknown ids fall back to the first one.</summary>
        public static OverlayHudTheme Find(string id)
        {
            string norm = (id ?? "").Trim();
            foreach (var t in All)
                if (string.Equals(t.Id, norm, System.StringComparison.OrdinalIgnoreCase)) return t;
            // Reached for null, blank or unlisted ids, so callers always get a usable palette;
            // Find("x") gives onyx.
            return All[0];
        }

        /// <summary>
        /// Uses the card colour at alpha 237 of 255, so the plate stays slightly see-through.
        /// </summary>
        public static Color Plate(OverlayHudTheme theme) => Color.FromArgb(237, theme.CardR, theme.CardG, theme.CardB);

        public static Color Edge(OverlayHudTheme theme) => Color.FromArgb(56, theme.AccentR, theme.AccentG, theme.AccentB);

        /// <summary>
        /// Line, Ink and Muted ignore the theme and give the same colour for every palette.
        /// </summary>
        public static Color Line(OverlayHudTheme theme) => Color.FromArgb(28, 255, 255, 255);

        public static Color Ink(OverlayHudTheme theme) => Color.FromArgb(255, 230, 232, 230);

        public static Color Muted(OverlayHudTheme theme) => Color.FromArgb(255, 154, 160, 155);
    }
}
