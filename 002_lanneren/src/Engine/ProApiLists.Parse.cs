using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.UI.Xaml;

namespace lanneren.Engine
{
    internal static partial class ProApiLists
    {
        /// <summary>Only a PRO catalog licence fetches the server's process lists.</summary>
        internal static bool CanFetch() =>
            Application.Current is App app && ApiCrypto.LicenseAccessGate.HasProCatalog(app);

        /// <summary>
        /// The entries of a list reply: split on new lines and ';', trimmed, blanks and repeats
        /// (case ignored) dropped; an error or markup reply gives no entries.
        /// </summary>
        internal static string[] Parse(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload)) return Array.Empty<string>();
            if (payload.IndexOf('<') >= 0
                || payload.IndexOf("missing_login", StringComparison.OrdinalIgnoreCase) >= 0
                || payload.TrimStart().StartsWith("error", StringComparison.OrdinalIgnoreCase))
                return Array.Empty<string>();
            return payload.Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>"name|level" or "name:level" lines (as FetchLevelsAsync reads them) to normalised name -> level.</summary>
        internal static Dictionary<string, ProcessSkipKind> ParseLevels(string raw)
        {
            var levels = new Dictionary<string, ProcessSkipKind>(StringComparer.OrdinalIgnoreCase);
            // An empty or blank reply yields an empty map, never null.
            if (string.IsNullOrWhiteSpace(raw))
                return levels;

            foreach (var line in Parse(raw))
            {
                int sep = line.IndexOf('|');
                if (sep < 0)
                    sep = line.IndexOf(':');
                // A separator at index 0 leaves no name, and a line with neither separator is
                // skipped rather than treated as a bare name.
                if (sep <= 0)
                    continue;
                // Only text before the first separator is the name; "|" wins over ":" when both
                // appear, so a level may itself contain ":".
                string name = ProcessSkipLists.NormalizeName(line.Substring(0, sep).Trim());
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                // A repeated name overwrites the earlier entry, so the last line for a process
                // sets its level; names differ by case only count as one.
                levels[name] = ProcessSkipLists.ParseSkipLevel(line.Substring(sep + 1).Trim());
            }

            return levels;
        }

        private static string BuiltInRamLevels()
        {
            var sb = new StringBuilder();
            foreach (var n in ProcessSkipLists.AntyCheat) sb.Append(n).Append("|anticheat\n");
            foreach (var n in ProcessSkipLists.System) sb.Append(n).Append("|system\n");
            return sb.ToString();
        }
    }
}
