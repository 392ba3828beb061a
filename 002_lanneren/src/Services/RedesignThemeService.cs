using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;

namespace lanneren.Services
{
    /// <summary>
    /// The theme picker: five dark themes (Onyx, Aurora, Ember, Glacier, Nebula), one light theme
    /// (White) and a user-built custom theme. Each theme maps a named colour palette (= the token set)
    /// onto the application resources, and the floating layers (popups, overlay) follow the active
    /// theme's own surface.
    /// </summary>
    public static class RedesignThemeService
    {
        public const string Onyx = "onyx";
        public const string Aurora = "aurora";
        public const string Ember = "ember";
        public const string Glacier = "glacier";
        public const string Nebula = "nebula";
        public const string White = "white";
        public const string Custom = "custom";
        /// <summary>Themes the user may pick, in display order (the light theme is a regular pick).</summary>
        public static readonly string[] All = { Onyx, Aurora, Ember, Glacier, Nebula, White };
        /// <summary>The resolved theme currently in effect.</summary>
        public static string Current { get; private set; } = Onyx;
        /// <summary>Fires after a theme has been applied, with the resulting theme name.</summary>
        public static event Action<string> Changed;

        private static readonly Dictionary<string, Color> OnyxTokens = new()
        {
            ["SwBg"] = Hex("#101214"), ["SwPanel"] = Hex("#191B1F"), ["SwCard"] = Hex("#1B1D21"),
            ["SwCardHi"] = Hex("#23262A"), ["SwRow"] = Hex("#1D1F23"), ["SwFg"] = Hex("#F2F4F2"),
            ["SwIcon"] = Hex("#9CA39E"), ["SwMuted"] = Hex("#A0A5A3"), ["SwDim"] = Hex("#5D615F"),
            ["SwAcc"] = Hex("#57C93A"), ["SwAccHi"] = Hex("#9BE16F"), ["SwAccInk"] = Hex("#FFFFFF"),
            ["SwAccSoft"] = Hex("#1F57C93A"), ["SwWarn"] = Hex("#F0B243"), ["SwWarnSoft"] = Hex("#24F0B243"),
            ["SwChart"] = Hex("#A3DE89"), ["SwLine"] = Hex("#252729"), ["SwTileBorder"] = Hex("#12FFFFFF"),
            ["SwCtlLine"] = Hex("#3A3D40"), ["SwSwitchOff"] = Hex("#3A3D40"),
            ["SwSwitchThumbOff"] = Hex("#C4C8C4"), ["SwGlow1"] = Hex("#57C93A"),
            ["SwGlow2"] = Hex("#9BE16F"),
        };

        private static readonly Dictionary<string, Color> AuroraTokens = new()
        {
            ["SwBg"] = Hex("#07090F"), ["SwPanel"] = Hex("#0E1119"), ["SwCard"] = Hex("#131721"),
            ["SwCardHi"] = Hex("#1A1F2E"), ["SwRow"] = Hex("#151A27"), ["SwFg"] = Hex("#E8F6F1"),
            ["SwIcon"] = Hex("#9FB8B3"), ["SwMuted"] = Hex("#A6C0BA"), ["SwDim"] = Hex("#55635E"),
            ["SwAcc"] = Hex("#34D399"), ["SwAccHi"] = Hex("#67E8C8"), ["SwAccInk"] = Hex("#FFFFFF"),
            ["SwAccSoft"] = Hex("#1F34D399"), ["SwWarn"] = Hex("#F0B243"), ["SwWarnSoft"] = Hex("#24F0B243"),
            ["SwChart"] = Hex("#7EE3C2"), ["SwLine"] = Hex("#252B3A"), ["SwTileBorder"] = Hex("#14FFFFFF"),
            ["SwCtlLine"] = Hex("#3B4358"), ["SwSwitchOff"] = Hex("#3B4358"),
            ["SwSwitchThumbOff"] = Hex("#CFD7DE"), ["SwGlow1"] = Hex("#34D399"), ["SwGlow2"] = Hex("#60A5FA"),
        };

        private static readonly Dictionary<string, Color> EmberTokens = new()
        {
            ["SwBg"] = Hex("#0E0A09"), ["SwPanel"] = Hex("#16110E"), ["SwCard"] = Hex("#1B130F"),
            ["SwCardHi"] = Hex("#251914"), ["SwRow"] = Hex("#1F1612"), ["SwFg"] = Hex("#F7EFE8"),
            ["SwIcon"] = Hex("#C4A088"), ["SwMuted"] = Hex("#B49A84"), ["SwDim"] = Hex("#604C3C"),
            ["SwAcc"] = Hex("#E07A2F"), ["SwAccHi"] = Hex("#F2A453"), ["SwAccInk"] = Hex("#FFFFFF"),
            ["SwAccSoft"] = Hex("#20E07A2F"), ["SwWarn"] = Hex("#F0B243"), ["SwWarnSoft"] = Hex("#24F0B243"),
            ["SwChart"] = Hex("#F5B07A"), ["SwLine"] = Hex("#33261D"), ["SwTileBorder"] = Hex("#14FFF0E6"),
            ["SwCtlLine"] = Hex("#4A382C"), ["SwSwitchOff"] = Hex("#4A382C"),
            ["SwSwitchThumbOff"] = Hex("#D2C1B4"), ["SwGlow1"] = Hex("#E07A2F"), ["SwGlow2"] = Hex("#F2A453"),
        };

        private static readonly Dictionary<string, Color> GlacierTokens = new()
        {
            ["SwBg"] = Hex("#070B13"), ["SwPanel"] = Hex("#0E1118"), ["SwCard"] = Hex("#131820"),
            ["SwCardHi"] = Hex("#1A2030"), ["SwRow"] = Hex("#151B27"), ["SwFg"] = Hex("#E6F2FB"),
            ["SwIcon"] = Hex("#9FB7C8"), ["SwMuted"] = Hex("#A2BEC9"), ["SwDim"] = Hex("#55616C"),
            ["SwAcc"] = Hex("#38BDF8"), ["SwAccHi"] = Hex("#7FD6FB"), ["SwAccInk"] = Hex("#06121A"),
            ["SwAccSoft"] = Hex("#1F38BDF8"), ["SwWarn"] = Hex("#F0B243"), ["SwWarnSoft"] = Hex("#24F0B243"),
            ["SwChart"] = Hex("#BDE3FA"), ["SwLine"] = Hex("#252E3C"), ["SwTileBorder"] = Hex("#14FFFFFF"),
            ["SwCtlLine"] = Hex("#39435A"), ["SwSwitchOff"] = Hex("#39435A"),
            ["SwSwitchThumbOff"] = Hex("#CED6DE"), ["SwGlow1"] = Hex("#38BDF8"), ["SwGlow2"] = Hex("#60A5FA"),
        };

        private static readonly Dictionary<string, Color> NebulaTokens = new()
        {
            ["SwBg"] = Hex("#0A0710"), ["SwPanel"] = Hex("#130E1B"), ["SwCard"] = Hex("#18121F"),
            ["SwCardHi"] = Hex("#221A2A"), ["SwRow"] = Hex("#1C1523"), ["SwFg"] = Hex("#F3EAFA"),
            ["SwIcon"] = Hex("#B5A2C4"), ["SwMuted"] = Hex("#B4A5C0"), ["SwDim"] = Hex("#62536A"),
            ["SwAcc"] = Hex("#A78BFA"), ["SwAccHi"] = Hex("#C4B5FD"), ["SwAccInk"] = Hex("#120A1C"),
            ["SwAccSoft"] = Hex("#20A78BFA"), ["SwWarn"] = Hex("#F0B243"), ["SwWarnSoft"] = Hex("#24F0B243"),
            ["SwChart"] = Hex("#D5C0F8"), ["SwLine"] = Hex("#2A2030"), ["SwTileBorder"] = Hex("#14FFFFFF"),
            ["SwCtlLine"] = Hex("#403244"), ["SwSwitchOff"] = Hex("#403244"),
            ["SwSwitchThumbOff"] = Hex("#D5C8DE"), ["SwGlow1"] = Hex("#A78BFA"), ["SwGlow2"] = Hex("#F472B6"),
        };

        private static readonly Dictionary<string, Color> WhiteTokens = new()
        {
            ["SwBg"] = Hex("#F5F6FA"), ["SwPanel"] = Hex("#FFFFFF"), ["SwCard"] = Hex("#FCFCFE"),
            ["SwCardHi"] = Hex("#F1F2F7"), ["SwRow"] = Hex("#FFFFFF"), ["SwFg"] = Hex("#141820"),
            ["SwIcon"] = Hex("#5B6472"), ["SwMuted"] = Hex("#475569"), ["SwDim"] = Hex("#94A3B8"),
            ["SwAcc"] = Hex("#2563EB"), ["SwAccHi"] = Hex("#2563EB"), ["SwAccInk"] = Hex("#FFFFFF"),
            ["SwAccSoft"] = Hex("#112563EB"), ["SwWarn"] = Hex("#B45309"), ["SwWarnSoft"] = Hex("#12B45309"),
            ["SwChart"] = Hex("#2563EB"), ["SwLine"] = Hex("#E2EDF3"), ["SwTileBorder"] = Hex("#14000000"),
            ["SwCtlLine"] = Hex("#CBD5E1"), ["SwSwitchOff"] = Hex("#CBD5E1"),
            ["SwSwitchThumbOff"] = Hex("#FFFFFF"), ["SwGlow1"] = Hex("#2563EB"),
            ["SwGlow2"] = Hex("#2563EB"),
        };

        /// <summary>
        /// These are shared, precomputed border sets reused by every theme except the custom one.
        /// </summary>
        private static readonly Dictionary<string, Color> OnyxExtra = Extra("#3A3D40");
        private static readonly Dictionary<string, Color> AuroraExtra = Extra("#3B4358");

        /// <summary>True for the themes that keep the animated wash + breathing cards.</summary>
        public static bool IsGlass(string id)
        {
            var n = Normalize(id);
            // Only these three themes count as glass. Onyx, Ember, White and the custom theme do
            // not.
            return n == Aurora || n == Glacier || n == Nebula;
        }

        /// <summary>
        /// The scene / cut-out colour to pair with the active theme: the theme's own background
        /// token, forced opaque.
        /// </summary>
        public static Color ThemeBgColor
        {
            get
            {
                var b = TokensFor(Current)["SwBg"];
                // Alpha is forced to 255, so a translucent background token can never let content
                // behind the scene show through.
                return Color.FromArgb(255, b.R, b.G, b.B);
            }
        }

        /// <summary>Theme tokens of the three shell depths: the window background, the side rail and the raised bars.</summary>
        public const string BgVoidKey = "SwBg", BgSurfaceKey = "SwPanel", BgRaisedKey = "SwCard";

        /// <summary>
        /// Opaque flavour of a token of the active theme, for surfaces that must block what is behind them.
        /// </summary>
        public static Color OpaqueFill(string token)
        {
            // The lookup throws KeyNotFoundException for a token name that is not in the active
            // theme's set.
            var c = TokensFor(Current)[token];
            return Color.FromArgb(255, c.R, c.G, c.B);
        }

        /// <summary>
        /// The colours a theme preview swatch draws: background, panel, card, accent, text and muted text.
        /// </summary>
        public static (Color bg, Color panel, Color card, Color accent, Color fg, Color muted) PreviewColors(string id)
        {
            var tokens = TokensFor(Normalize(id));
            // Made opaque so the preview swatch is drawn on a solid base.
            var bg = Opaque(tokens["SwBg"]);
            // Translucent surfaces are shown as they read on the page — the fill at its own
            // alpha over the theme background.
            Color GlassOver(string key)
            {
                var t = tokens[key];
                // A translucent token is flattened over the background by its own alpha. For
                // example, alpha 0x1F gives t = 31/255 ≈ 0.12, so about 12% of the token colour
                // over 88% of the background.
                return Mix(bg, Opaque(t), t.A / 255.0);
            }
            return (bg, GlassOver("SwPanel"), GlassOver("SwCard"), Opaque(tokens["SwAcc"]),
                Opaque(tokens["SwFg"]), Opaque(tokens["SwMuted"]));
        }

        public static string Normalize(string id)
        {
            // Matching is case-insensitive and returns the canonical constant. Null, blank and
            // unrecognised names all resolve to Onyx.
            if (!string.IsNullOrWhiteSpace(id))
            {
                foreach (var candidate in All)
                    if (string.Equals(id, candidate, StringComparison.OrdinalIgnoreCase)) return candidate;
                // Custom is not a tile in All, but a stored/picked "custom" stays custom.
                if (string.Equals(id, Custom, StringComparison.OrdinalIgnoreCase)) return Custom;
            }
            return Onyx;
        }

        /// <summary>Apply a theme. Pass <paramref name="preview"/> to test a theme without saving it.</summary>
        public static void Apply(string id, bool preview = false)
        {
            var res = global::Microsoft.UI.Xaml.Application.Current?.Resources;
            // With no running application there are no resources to write. Nothing changes,
            // including Current, and Changed does not fire.
            if (res is null) return;
            var key = Normalize(id);
            // Custom needs the customisation permission; without it the stock theme is used.
            // Preview stays allowed, as it is never a save.
            if (key == Custom && !preview && !AppearanceAccess.CanCustomize(global::Microsoft.UI.Xaml.Application.Current as App))
                key = Onyx;
            var tokens = TokensFor(key);
            var extra = IsGlass(key) ? AuroraExtra
                : key == Custom ? Extra(FormatHex(tokens["SwCtlLine"])) : OnyxExtra;
            Copy(res, tokens, extra);
            ApplyFloatingFills(res, tokens);
            ApplyCtaAndGlow(res, key);
            // Current is updated only after every resource has been written, so Changed handlers
            // that read Current or ThemeBgColor see the new theme.
            Current = key;
            Changed?.Invoke(key);
        }

        /// <summary>Apply with the callers' named options; this version saves nothing and has no stored contrast, so only
        /// <paramref name="previewCustom"/> (a preview of the custom look) changes what happens.</summary>
        public static void Apply(string id, bool saveSelection = true, bool applyStoredContrast = true, bool previewCustom = false) => Apply(id, previewCustom);

        /// <summary>The raw token map for a theme name.</summary>
        private static Dictionary<string, Color> TokensFor(string theme) => theme switch
        {
            Aurora => AuroraTokens,
            Ember => EmberTokens,
            Glacier => GlacierTokens,
            Nebula => NebulaTokens,
            White => WhiteTokens,
            Custom => BuildCustom(),
            _ => OnyxTokens,
        };

        /// <summary>Normalise user input to #RRGGBB (uppercased), or the fallback when it will not parse.</summary>
        public static string NormalizeHex(string raw, string fallback)
            => TryHex(raw, out var c) ? FormatHex(c) : (TryHex(fallback, out var f) ? FormatHex(f) : "#101214");

        /// <summary>Parse a hex string, falling back when missing or invalid.</summary>
        public static Color ParseHex(string raw, string fallback)
            => TryHex(raw, out var c) ? c : (TryHex(fallback, out var f) ? f : Hex("#101214"));

        /// <summary>
        /// Build the user's custom token set from the picked colours (background, card, accent,
        /// text, icon): every other step — panel, hover, rows, divider, control lines, muted/dim
        /// text — is derived as a fixed mix of those colours. An empty or invalid pick keeps the
        /// built-in default for its slot.
        /// </summary>
        private static Dictionary<string, Color> BuildCustom()
        {
            var app = global::Microsoft.UI.Xaml.Application.Current as App;
            var bg = ParseHex(app?.UiThemeCustomBg, "#101214");
            var card = ParseHex(app?.UiThemeCustomCard, "#1B1D21");
            var acc = ParseHex(app?.UiThemeCustomAcc, "#57C93A");
            // The picks are made opaque, so every mix derived from them starts from solid colours.
            bg = Opaque(bg); card = Opaque(card); acc = Opaque(acc);
            // The custom theme counts as light above 0.62 luma. For example, the default
            // background #101214 gives (0.2126·16 + 0.7152·18 + 0.0722·20) / 255 ≈ 0.069, so it is
            // dark. The derived shades and borders then lighten the background rather than darken
            // it.
            var lightBg = Luma(bg) > 0.62;
            // With no valid text pick, a dark text colour is used on light backgrounds and a light
            // one on dark backgrounds. An explicit pick is used as is, made opaque.
            var fg = Picked(app?.UiThemeCustomFg, lightBg ? Hex("#141618") : Hex("#F2F4F2"));
            var icon = Picked(app?.UiThemeCustomIcon, Mix(fg, bg, 0.42));
            var white = Hex("#FFFFFF");
            // The hover face moves away from the background's lightness: 6% toward black on light
            // backgrounds, 8% toward white on dark ones.
            var cardHi = lightBg ? Darken(card, 0.06) : Lighten(card, 0.08);
            var accHi = Lighten(acc, 0.16);
            // A bright accent gets a near-black ink of its own hue, and a dark accent gets white.
            // For the default #57C93A, luma ≈ 0.65 > 0.55, and darkening by 0.82 keeps 18% of each
            // channel, giving #10240A.
            var accInk = Luma(acc) > 0.55 ? Darken(acc, 0.82) : white;
            return new Dictionary<string, Color>
            {
                ["SwBg"] = bg,
                ["SwPanel"] = Mix(bg, card, 0.45),
                ["SwCard"] = card,
                ["SwCardHi"] = cardHi,
                ["SwRow"] = Mix(card, cardHi, 0.5),
                ["SwFg"] = fg,
                ["SwIcon"] = icon,
                ["SwMuted"] = Mix(fg, bg, 0.42),
                ["SwDim"] = Mix(fg, bg, 0.62),
                ["SwAcc"] = acc,
                ["SwAccHi"] = accHi,
                ["SwAccInk"] = accInk,
                ["SwAccSoft"] = WithAlpha(acc, 36),
                ["SwWarn"] = Hex("#F0B243"),
                ["SwWarnSoft"] = Hex("#24F0B243"),
                ["SwChart"] = accHi,
                ["SwLine"] = lightBg ? Darken(bg, 0.08) : Lighten(bg, 0.1),
                ["SwTileBorder"] = Hex(lightBg ? "#14000000" : "#12FFFFFF"),
                ["SwCtlLine"] = lightBg ? Darken(bg, 0.16) : Lighten(bg, 0.22),
                ["SwSwitchOff"] = lightBg ? Darken(bg, 0.08) : Lighten(bg, 0.14),
                ["SwSwitchThumbOff"] = Hex(lightBg ? "#3A3F3A" : "#C4C8C4"),
                ["SwGlow1"] = acc,
                ["SwGlow2"] = accHi,
            };
        }

        private static Color Opaque(Color c) => Color.FromArgb(255, c.R, c.G, c.B);

        /// <summary>Parsed colour made opaque, or the fallback when the pick is missing or invalid.</summary>
        private static Color Picked(string raw, Color fallback) => TryHex(raw, out var c) ? Opaque(c) : fallback;

        /// <summary>Current resolved custom colour for a preset slot, for populating the editor pickers.</summary>
        public static string CustomSlotHex(string slot)
        {
            // The custom set is rebuilt from the app's current picks on every call, so the editor
            // shows the resolved value, including defaults for empty or invalid picks.
            var t = BuildCustom();
            // Any slot name other than bg, card, text or icon returns the accent.
            var key = slot switch { "bg" => "SwBg", "card" => "SwCard", "text" => "SwFg", "icon" => "SwIcon", _ => "SwAcc" };
            return FormatHex(t[key]);
        }

        /// <summary>
        /// This is Rec. 709 relative luminance on the raw 0–255 channels, scaled to 0..1. No gamma
        /// correction is applied.
        /// </summary>
        private static double Luma(Color c) => (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;

        private static Color Mix(Color a, Color b, double t)
        {
            // The blend runs per channel from a to b by t, where 0 gives a and 1 gives b.
            // Math.Round rounds to even, so Mix(#000000, #FFFFFF, 0.5) gives 128 (0x80). The
            // result is always opaque, whatever the inputs' alpha.
            byte B(byte x, byte y) => (byte)Math.Clamp(Math.Round(x + (y - x) * t), 0, 255);
            return Color.FromArgb(255, B(a.R, b.R), B(a.G, b.G), B(a.B, b.B));
        }

        private static Color Lighten(Color c, double t) => Mix(c, Hex("#FFFFFF"), t);

        private static Color Darken(Color c, double t) => Mix(c, Hex("#000000"), t);

        private static string FormatHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        private static bool TryHex(string raw, out Color color)
        {
            color = default;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            var s = raw.Trim().TrimStart('#');
            // Exactly six hex digits are accepted after trimming spaces and any leading '#'
            // characters. Eight-digit values with alpha, and short forms, are rejected, so user
            // colours are always opaque.
            if (s.Length != 6) return false;
            try
            {
                color = Color.FromArgb(255, Convert.ToByte(s.Substring(0, 2), 16),
                    Convert.ToByte(s.Substring(2, 2), 16), Convert.ToByte(s.Substring(4, 2), 16));
                return true;
            }
            catch { return false; }
        }

        private static void Copy(ResourceDictionary res, Dictionary<string, Color> tokens,
            Dictionary<string, Color> extraBrushes)
        {
            foreach (var kv in tokens)
            {
                var colorKey = kv.Key + "Color";
                // The "...Color" resource is written only when the app already defines it. The
                // matching "...Brush" is always written, and created if absent.
                if (res.ContainsKey(colorKey)) res[colorKey] = kv.Value;
                SetBrush(res, kv.Key + "Brush", kv.Value);
            }
            foreach (var kv in extraBrushes) SetBrush(res, kv.Key, kv.Value);
        }

        /// <summary>
        /// Keep the floating layers opaque for the active theme: popups use the panel surface and
        /// their rows the card hover face. On the glass themes the token is translucent, so the
        /// fill is that token mixed over the theme background.
        /// </summary>
        private static void ApplyFloatingFills(ResourceDictionary res,
            Dictionary<string, Color> tokens)
        {
            var bg = Opaque(tokens["SwBg"]);
            // This uses the same flattening as the preview, so popups never show what lies beneath
            // them even when the panel token is translucent. Opaque tokens (alpha 255) come out
            // unchanged.
            Color Glass(string key) { var t = tokens[key]; return Mix(bg, Opaque(t), t.A / 255.0); }
            SetBrush(res, "SwPopupBrush", Glass("SwPanel"));
            SetBrush(res, "SwPopupRowBrush", Glass("SwCardHi"));
            SetBrush(res, "SwOverlayBgBrush", bg);
        }

        private static void SetBrush(ResourceDictionary res, string key, Color color)
        {
            // An existing SolidColorBrush is recoloured in place, so every element already holding
            // that brush updates at once. Replacing the resource would only reach elements that
            // look it up again. A missing key, or one holding a different brush type, gets a new
            // brush.
            if (res.TryGetValue(key, out var existing) && existing is SolidColorBrush brush) brush.Color = color;
            else res[key] = new SolidColorBrush(color);
        }

        /// <summary>
        /// Theme the fills that have no direct token: the primary CTA gradient, the selected-nav
        /// glow and the CTA halo. Each theme has its own accent, so these follow it.
        /// </summary>
        private static void ApplyCtaAndGlow(ResourceDictionary res, string theme)
        {
            var accent = TokensFor(theme)["SwAcc"];
            var glow1 = TokensFor(theme)["SwGlow1"];
            var glow2 = TokensFor(theme)["SwGlow2"];

            // The primary CTA keeps each glass theme's own gradient; the others use their flat accent.
            // Mutated in place so templates still bound to these resources follow the swap.
            if (theme == Aurora)
                MutateGradient(res, "SwCtaBrush", (Hex("#34D399"), 0), (Hex("#22D3EE"), 0.6), (Hex("#60A5FA"), 1));
            else if (theme == Glacier)
                MutateGradient(res, "SwCtaBrush", (Hex("#38BDF8"), 0), (Hex("#60A5FA"), 0.55), (Hex("#818CF8"), 1));
            else if (theme == Nebula)
                MutateGradient(res, "SwCtaBrush", (Hex("#A78BFA"), 0), (Hex("#E879F9"), 0.55), (Hex("#F472B6"), 1));
            else
                MutateGradient(res, "SwCtaBrush", (accent, 0), (accent, 0.6), (accent, 1));

            // Nav selection glow (vertical).
            MutateGradient(res, "SwNavSelGlowBrush",
                (WithAlpha(accent, 16), 0), (WithAlpha(accent, 8), 0.28), (WithAlpha(accent, 0), 1));

            // Button state halo radial in the theme's glow colours.
            MutateRadial(res, "SwCtaHaloBrush",
                (WithAlpha(glow1, 102), 0), (WithAlpha(glow2, 34), 0.45), (WithAlpha(accent, 0), 1));
        }

        private static Color WithAlpha(Color color, byte alpha) =>
            Windows.UI.Color.FromArgb(alpha, color.R, color.G, color.B);

        /// <summary>
        /// The three colours of each theme's background wash; the custom theme's are derived from
        /// its own colours.
        /// </summary>
        public static (Color c1, Color c2, Color c3) WashColors(string id) => Normalize(id) switch
        {
            Glacier => (Hex("#554BA3E3"), Hex("#4038BDF8"), Hex("#000A1016")),
            Nebula => (Hex("#55A78BFA"), Hex("#40F472B6"), Hex("#00100C16")),
            Ember => (Hex("#55E07A2F"), Hex("#40C45A20"), Hex("#00140E0C")),
            White => (Hex("#22FFFFFF"), Hex("#14C8C8C8"), Hex("#00101214")),
            Custom => CustomWash(),
            _ => (Hex("#5535D38B"), Hex("#4022D3EE"), Hex("#000C0F17")),
        };

        private static (Color, Color, Color) CustomWash()
        {
            var t = BuildCustom();
            var acc = t["SwAcc"];
            // Alphas 85 and 64 are 0x55 and 0x40, the same strengths the built-in washes use. The
            // third colour is the background at zero alpha, so the wash fades out into the page.
            return (WithAlpha(acc, 85), WithAlpha(t["SwAccHi"], 64), WithAlpha(t["SwBg"], 0));
        }

        /// <summary>
        /// Overwrite gradient stops in place where the position already exists, appending new ones
        /// when the brush has fewer stops.
        /// </summary>
        private static void ApplyStops(IList<GradientStop> collection, params (Color, double)[] stops)
        {
            for (int i = 0; i < stops.Length; i++)
            {
                // Only the first stops.Length entries are overwritten. If the brush has more
                // stops, the extra ones stay as they are.
                if (i < collection.Count)
                {
                    collection[i].Color = stops[i].Item1;
                    collection[i].Offset = stops[i].Item2;
                }
                else collection.Add(new GradientStop { Color = stops[i].Item1, Offset = stops[i].Item2 });
            }
        }

        /// <summary>Mutate a LinearGradientBrush's stops (in place when possible) or replace it.</summary>
        private static void MutateGradient(ResourceDictionary res, string key, params (Color, double)[] stops)
        {
            if (res.TryGetValue(key, out var existing) && existing is LinearGradientBrush lg)
            {
                ApplyStops(lg.GradientStops, stops);
                return;
            }
            var fresh = new LinearGradientBrush
            {
                StartPoint = key == "SwCtaBrush" ? new Point(0.0f, 0.0f) : new Point(0.0, 0.5),
                EndPoint = key == "SwCtaBrush" ? new Point(1.0, 0.27) : new Point(1.0, 0.5),
            };
            ApplyStops(fresh.GradientStops, stops);
            res[key] = fresh;
        }

        /// <summary>Mutate a RadialGradientBrush's stops (in place when possible) or replace it.</summary>
        private static void MutateRadial(ResourceDictionary res, string key, params (Color, double)[] stops)
        {
            if (res.TryGetValue(key, out var existing) && existing is RadialGradientBrush rg)
            {
                ApplyStops(rg.GradientStops, stops);
                return;
            }
            // These radii apply only when the brush has to be created. An existing radial brush
            // keeps its own geometry and only has its stops rewritten.
            var fresh = new RadialGradientBrush { RadiusX = 0.42, RadiusY = 0.36 };
            ApplyStops(fresh.GradientStops, stops);
            res[key] = fresh;
        }

        /// <summary>
        /// Hex string to <see cref="Color"/>. Accepts "#RRGGBB" or "#AARRGGBB".
        /// </summary>
        private static Color Hex(string hex)
        {
            hex = hex.TrimStart('#');
            // Eight digits are read as alpha first (#AARRGGBB). Any other length is read as
            // #RRGGBB with full alpha. This parser is meant only for the literal colours in this
            // class, and malformed input throws.
            if (hex.Length == 8)
            {
                // #AARRGGBB
                return Color.FromArgb(
                    Convert.ToByte(hex.Substring(0, 2), 16),
                    Convert.ToByte(hex.Substring(2, 2), 16),
                    Convert.ToByte(hex.Substring(4, 2), 16),
                    Convert.ToByte(hex.Substring(6, 2), 16));
            }
            return Color.FromArgb(255,
                Convert.ToByte(hex.Substring(0, 2), 16),
                Convert.ToByte(hex.Substring(2, 2), 16),
                Convert.ToByte(hex.Substring(4, 2), 16));
        }

        private static Dictionary<string, Color> Extra(string hex) => new()
        {
            ["TextControlElevationBorderBrush"] = Hex(hex),
            ["TextControlElevationBorderFocusedBrush"] = Hex(hex),
            ["TextControlBorderBrush"] = Hex(hex),
            ["TextControlBorderBrushPointerOver"] = Hex(hex),
            ["TextControlBorderBrushFocused"] = Hex(hex),
            ["ComboBoxBorderBrush"] = Hex(hex),
            ["ComboBoxBackgroundBorderBrushFocused"] = Hex(hex),
        };
    }
}
