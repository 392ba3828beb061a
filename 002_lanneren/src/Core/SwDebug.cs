using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace lanneren.Core
{
    /// <summary>
    /// Trace helpers for the debug surface only. Every method is marked
    /// [Conditional("DEBUG")], so calls to them are compiled out of Release
    /// builds.
    /// </summary>
    public static class SwDebug
    {
        #region Trace — DEBUG builds only

        /// <summary>
        /// Because of [Conditional], Release builds also skip evaluating the argument expressions
        /// at every call site, not just the call itself.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Log(string category, string message) { }

        [Conditional("DEBUG")]
        public static void Fn(string category, string fn, string message = null) { }

        /// <summary>
        /// Call at every tweak's real apply/revert boundary, e.g.
        /// SwDebug.Opt("HAGS", true).
        /// </summary>
        [Conditional("DEBUG")]
        public static void Opt(string name, bool on, string extra = null)
        {
            var msg = (name ?? "?") + "=" + (on ? "on" : "off");
            if (!string.IsNullOrEmpty(extra)) msg += "  " + extra;
        }

        [Conditional("DEBUG")]
        public static void Items(string category, string title, IEnumerable<string> items)
        {
            if (items == null) return;
            // Reuses the caller's list when it already is one; otherwise enumerates once into a
            // copy, so a lazy sequence is never walked twice.
            var list = items as IList<string> ?? new List<string>(items);
            Log(category, title + " (" + list.Count + ")");
        }

        [Conditional("DEBUG")]
        public static void Fail(string category, string message, Exception ex = null) { }

        #endregion

        /// <summary>
        /// Two columns, <c>  action / mode  body…</c>. Body summarisation
        /// shows SHAPE (which keys present) but never VALUES.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Api(string action, bool usedFallback, string body)
        {
            var text = body ?? string.Empty;
            // Shorter actions are padded to 26 characters; longer ones are left whole and push the
            // next column right.
            var label = Pad(action ?? "?", 26);
            // Both host labels are exactly ten characters, so the summary column lines up either
            // way.
            Log("API", $"{label}{(usedFallback ? "cloudflare" : "hostinger ")}  {SummarizeBody(action, text)}");
        }

        private static string SummarizeBody(string action, string body)
        {
            var trimmed = (body ?? string.Empty).Trim();
            // Whitespace-only replies count as empty too.
            if (trimmed.Length == 0) return "  (empty)";

            // Non-JSON (e.g. a version-check plain string) — show a clipped
            // single line, no summary table needed.
            if (trimmed[0] != '{')
                return "  " + Clip(trimmed, 72);

            // Bundle-specific summary: token names, license type, valid_until,
            // and whether mac/enc exist (sealed bundle vs legacy).
            if (string.Equals(action, "offline_optimize_bundle", StringComparison.OrdinalIgnoreCase))
            {
                // Only whether the keys are present is checked here; their values are never read.
                var sealed_ = HasJsonKey(trimmed, "mac") && HasJsonKey(trimmed, "enc");
                return "  basic=" + JsonToken(trimmed, "basic")
                    + "  pro=" + JsonToken(trimmed, "pro")
                    + "  license=" + JsonToken(trimmed, "license_type")
                    + "  until=" + JsonToken(trimmed, "valid_until")
                    + "  sealed=" + (sealed_ ? "yes" : "no");
            }

            // Any other JSON reply adds nothing after the label.
            return "";
        }

        /// <summary>Minimal scalar reader for the flat bundle JSON — enough
        /// for a diagnostic summary, not a validator.</summary>
        private static string JsonToken(string json, string key)
        {
            // Matches only when the colon follows the closing quote directly, and the first
            // occurrence anywhere in the text wins.
            var needle = "\"" + key + "\":";
            var idx = json.IndexOf(needle, StringComparison.Ordinal);
            if (idx < 0) return "?";
            var i = idx + needle.Length;
            while (i < json.Length && (json[i] == ' ' || json[i] == '\t')) i++;
            // A key at the very end of the text has no value to read.
            if (i >= json.Length) return "?";
            if (json[i] == '"')
            {
                var end = json.IndexOf('"', i + 1);
                // Returns the string without its quotes; an unterminated string gives "?".
                return end < 0 ? "?" : json.Substring(i + 1, end - i - 1);
            }
            if (StartsAt(json, i, "true"))  return "true";
            if (StartsAt(json, i, "false")) return "false";
            if (StartsAt(json, i, "null"))  return "null";
            // A bare value runs to the next comma, brace or space, e.g. "n":42} gives 42.
            var end2 = i;
            while (end2 < json.Length && json[end2] != ',' && json[end2] != '}' && json[end2] != ' ') end2++;
            return json.Substring(i, end2 - i);
        }

        private static bool HasJsonKey(string json, string key)
            => json.IndexOf("\"" + key + "\":", StringComparison.Ordinal) >= 0;

        /// <summary>
        /// The length check comes first, so the comparison never reads past the end.
        /// </summary>
        private static bool StartsAt(string s, int i, string token)
            => i + token.Length <= s.Length &&
               string.CompareOrdinal(s, i, token, 0, token.Length) == 0;

        private static string Pad(string value, int width)
        {
            var s = value ?? "";
            return s.Length >= width ? s : s.PadRight(width);
        }

        private static string Clip(string value, int max)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= max) return value;
            // Cuts hard at max characters with no ellipsis.
            return value.Substring(0, max);
        }
    }
}
