/*
 * Converts tray shortcut commands between their stored form and the value a user edits. Stored
 * commands either carry a "URL|", "PATH|" or "SHELL|" prefix or are raw text recognised by
 * content. DetectKind classifies a command, GetDisplayValue strips the prefix, and
 * BuildStoredCommand re-adds the prefix for a chosen kind. NormalizeStoredCommand chains those
 * three to rewrite a command in canonical form, and the remaining methods supply placeholders and
 * localised option lists for an editor.
 */
using System;
using System.Collections.Generic;
using lanneren.Core;

namespace lanneren.Models
{
    public static class TrayShortcutCommandHelper
    {
        public static TrayShortcutCommandKind DetectKind(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return TrayShortcutCommandKind.Executable;

            var trimmed = command.Trim();
            string url;
            string legacyUrl;
            string path;

            // Only whether a prefix matches is used here, not the extracted value. Matching
            // ignores case, so "url|x" is also a Url.
            if (TryExtractPrefixedValue(trimmed, "URL|", out url))
                return TrayShortcutCommandKind.Url;

            // A PATH| value that looks like a URL is classed as Url, so NormalizeStoredCommand
            // later rewrites it under URL|.
            if (TryExtractPrefixedValue(trimmed, "PATH|", out legacyUrl) && LooksLikeUrl(legacyUrl))
                return TrayShortcutCommandKind.Url;

            if (TryExtractPrefixedValue(trimmed, "PATH|", out path))
                return TrayShortcutCommandKind.Folder;

            string shellValue;
            if (TryExtractPrefixedValue(trimmed, "SHELL|", out shellValue))
                return TrayShortcutCommandKind.Shell;

            if (trimmed.IndexOf("steam://", StringComparison.OrdinalIgnoreCase) >= 0)
                return TrayShortcutCommandKind.Steam;

            if (trimmed.IndexOf("com" + '.' + "epicgames.launcher", StringComparison.OrdinalIgnoreCase) >= 0)
                return TrayShortcutCommandKind.Epic;

            if (LooksLikeUrl(trimmed))
                return TrayShortcutCommandKind.Url;

            return TrayShortcutCommandKind.Executable;
        }

        /// <summary>
        /// A PATH| payload is returned whichever kind is passed. Unprefixed commands come back
        /// trimmed.
        /// </summary>
        public static string GetDisplayValue(string command, TrayShortcutCommandKind kind)
        {
            if (string.IsNullOrWhiteSpace(command))
                return string.Empty;

            var trimmed = command.Trim();

            string url;
            if (TryExtractPrefixedValue(trimmed, "URL|", out url))
                return url;

            string legacyUrl;
            if (kind == TrayShortcutCommandKind.Url && TryExtractPrefixedValue(trimmed, "PATH|", out legacyUrl))
                return legacyUrl;

            string path;
            if (TryExtractPrefixedValue(trimmed, "PATH|", out path))
                return path;

            string shellValue;
            if (TryExtractPrefixedValue(trimmed, "SHELL|", out shellValue))
                return shellValue;

            // The slug is shown only when TryParseAppSlug succeeds; otherwise the whole trimmed
            // command is shown.
            if (kind == TrayShortcutCommandKind.Epic)
            {
                string slug;
                return EpicGamesHelper.TryParseAppSlug(trimmed, out slug) ? slug : trimmed;
            }

            return trimmed;
        }

        public static string BuildStoredCommand(TrayShortcutCommandKind kind, string displayValue)
        {
            var value = displayValue?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            switch (kind)
            {
                case TrayShortcutCommandKind.Url:
                    return "URL|" + NormalizeUrl(value);

                case TrayShortcutCommandKind.Folder:
                    return "PATH|" + value;

                case TrayShortcutCommandKind.Shell:
                    return "SHELL|" + value;

                // A bare value such as an app name is first wrapped into a launcher URI ending in
                // "?action=launch". A value already accepted by IsEpicLaunchCommand goes to
                // NormalizeLaunchCommand as it is.
                case TrayShortcutCommandKind.Epic:
                    return !EpicGamesHelper.IsEpicLaunchCommand(value)
                        ? EpicGamesHelper.NormalizeLaunchCommand("com" + '.' + "epicgames.launcher://apps/" + value + "?action=launch")
                        : EpicGamesHelper.NormalizeLaunchCommand(value);

                case TrayShortcutCommandKind.Executable:
                default:
                    return value;
            }
        }

        public static string GetDefaultPlaceholder(TrayShortcutCommandKind kind)
        {
            switch (kind)
            {
                case TrayShortcutCommandKind.Url:
                    return "https://example.com";
                case TrayShortcutCommandKind.Folder:
                    return "C:\\Program Files";
                case TrayShortcutCommandKind.Shell:
                    return "<AppName or AUMID>";
                case TrayShortcutCommandKind.Steam:
                    return "steam://run/<GAME_ID>";
                case TrayShortcutCommandKind.Epic:
                    return "<AppName>";
                case TrayShortcutCommandKind.Executable:
                default:
                    return "C:\\Path\\To\\app.exe";
            }
        }

        public static bool IsPlaceholderValue(TrayShortcutCommandKind kind, string displayValue)
        {
            if (string.IsNullOrWhiteSpace(displayValue))
                return true;

            if (kind == TrayShortcutCommandKind.Epic || kind == TrayShortcutCommandKind.Steam)
                return false;

            return string.Equals(displayValue.Trim(), GetDefaultPlaceholder(kind), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the exact string "pl-PL" selects Polish labels; null, "pl" or any other value gets
        /// English. The array order is the order the options are listed in.
        /// </summary>
        public static IReadOnlyList<TrayShortcutCommandTypeOption> GetTypeOptions(string lang)
        {
            var isPolish = lang == "pl-PL";
            return new[]
            {
                new TrayShortcutCommandTypeOption { Kind = TrayShortcutCommandKind.Executable, Label = isPolish ? ("Program (." + "exe)") : ("Application (." + "exe)") },
                new TrayShortcutCommandTypeOption { Kind = TrayShortcutCommandKind.Folder, Label = "Folder" },
                new TrayShortcutCommandTypeOption { Kind = TrayShortcutCommandKind.Url, Label = isPolish ? "Strona WWW" : "Website (URL)" },
                new TrayShortcutCommandTypeOption { Kind = TrayShortcutCommandKind.Shell, Label = "Shell (UWP / Start)" },
                new TrayShortcutCommandTypeOption { Kind = TrayShortcutCommandKind.Steam, Label = "Steam" },
                new TrayShortcutCommandTypeOption { Kind = TrayShortcutCommandKind.Epic, Label = "Epic Games" }
            };
        }

        /// <summary>
        /// Uses the same exact "pl-PL" test as GetTypeOptions.
        /// </summary>
        public static IReadOnlyList<TrayUrlBrowserModeOption> GetUrlBrowserModeOptions(string lang)
        {
            var isPolish = lang == "pl-PL";
            return new[]
            {
                new TrayUrlBrowserModeOption { Mode = TrayUrlBrowserMode.ReuseTab, Label = isPolish ? "Istniejąca przeglądarka (nowa karta)" : "Existing browser (new tab)" },
                new TrayUrlBrowserModeOption { Mode = TrayUrlBrowserMode.NewWindow, Label = isPolish ? "Nowe okno przeglądarki" : "New browser window" }
            };
        }

        public static string NormalizeStoredCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
                return command ?? string.Empty;

            var kind = DetectKind(command);
            var displayValue = GetDisplayValue(command, kind);
            return string.IsNullOrWhiteSpace(displayValue)
                ? command
                : BuildStoredCommand(kind, displayValue);
        }

        private static string NormalizeUrl(string value)
        {
            return value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                   value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                   value.IndexOf("://", StringComparison.Ordinal) > 0
                ? value
                : "https://" + value;
        }

        private static bool LooksLikeUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            var trimmed = value.Trim();
            if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return true;

            if (trimmed.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                return true;

            return trimmed.IndexOf("://", StringComparison.Ordinal) > 0 &&
                   !trimmed.EndsWith("." + "exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true whenever the prefix matches, even if the trimmed remainder is empty: "PATH|
        /// " yields "". On failure, value is null.
        /// </summary>
        private static bool TryExtractPrefixedValue(string command, string prefix, out string value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(command) || string.IsNullOrWhiteSpace(prefix))
                return false;

            if (!command.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return false;

            value = command.Substring(prefix.Length).Trim();
            return true;
        }
    }
}
