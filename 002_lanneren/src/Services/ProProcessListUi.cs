using System;
using System.Collections.Generic;
using System.Linq;
using lanneren.Core;

namespace lanneren.Services;

/// <summary>
/// The PRO process lists as the list windows show them: stored text ("a.exe;b.exe" or one per
/// line) to names, and names to rows. A name may carry a profile suffix after '|' (e.g.
/// "game.exe|1": matched by its folder); rows and lists keep it, duplicate checks strip it.
/// </summary>
public static class ProProcessListUi
{
    /// <summary>The names of a stored list: split on ';' and line breaks, trimmed, blanks and repeats (case ignored) dropped.</summary>
    public static List<string> ParseNames(string raw) =>
        (raw ?? string.Empty)
            .Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>"game.exe|1" gives "game.exe"; a name without a suffix comes back trimmed.</summary>
    public static string StripProfileSuffix(string value)
    {
        string v = (value ?? string.Empty).Trim();
        int bar = v.IndexOf('|');
        return bar >= 0 ? v.Substring(0, bar).Trim() : v;
    }

    /// <summary>Replaces <paramref name="target"/>'s rows with one row per name of the stored list text.</summary>
    public static void Fill(IList<ProcessListEntryItem> target, string raw, bool userAdded = false, bool iconFromRunningProcess = false,
        bool preserveMonitorState = false, bool skipCatalogUiFields = false) =>
        FillFromNames(target, ParseNames(raw), preserveMonitorState, skipCatalogUiFields, userAdded, iconFromRunningProcess);

    /// <summary>
    /// Replaces <paramref name="target"/>'s rows with one row per name (repeats dropped). With
    /// <paramref name="preserveMonitorState"/> a name that already had a row keeps its monitor-only
    /// state and icon; without <paramref name="skipCatalogUiFields"/> rows are plain user rows (removable).
    /// </summary>
    public static void FillFromNames(IList<ProcessListEntryItem> target, IEnumerable<string> names, bool preserveMonitorState = false,
        bool skipCatalogUiFields = false, bool userAdded = false, bool iconFromRunningProcess = false)
    {
        if (target == null) return;
        var old = preserveMonitorState
            ? target.Where(r => r?.ProcessName != null).GroupBy(r => r.ProcessName, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, ProcessListEntryItem>(StringComparer.OrdinalIgnoreCase);
        target.Clear();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in names ?? Enumerable.Empty<string>())
        {
            string name = (raw ?? string.Empty).Trim();
            if (name.Length == 0 || !seen.Add(name)) continue;
            old.TryGetValue(name, out var before);
            var icon = before?.IconSource ?? ProcessListIconHelper.ResolveIcon(StripProfileSuffix(name), userAdded || iconFromRunningProcess);
            var row = ProcessListIconHelper.CreateEntry(name, icon);
            if (before != null) row.IsMonitorOnly = before.IsMonitorOnly;
            if (!skipCatalogUiFields) row.IsCatalogOwned = false;
            target.Add(row);
        }
    }
}
