using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace lanneren.Core;

/// <summary>
/// Tracks opened feature ids and the match ids for each group. Both are stored in seen-new.txt, and
/// all state is guarded by Gate.
/// </summary>
public static class SeenNew
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, string[]> Groups = new(StringComparer.Ordinal);
    /// <summary>
    /// Mirrors the file's group lines; Save writes groups only from here.
    /// </summary>
    private static readonly Dictionary<string, string[]> GroupsOnDisk = new(StringComparer.Ordinal);
    /// <summary>Fallback ids for the known pulses; announced groups override them.</summary>
    private static readonly Dictionary<string, string[]> Catalog = new(StringComparer.Ordinal)
    {
        ["bios"] = ["bios-pbo", "bios-ram", "bios-cpu", "bios-fan"],
        ["system"] = ["sys-menu", "sys-start"],
        ["tools"] = ["tool-uninstall", "tool-crash", "tool-endtask", "tool-config", "tool-zones"],
        ["basic"] = ["basic-net"],
        ["pc"] = ["pc-devices", "pc-drivers", "pc-log", "pc-info"]
    };
    /// <summary>
    /// Stays null until the first Load; the file is read again until one read succeeds.
    /// </summary>
    private static HashSet<string>? _seen;
    private static bool _loaded;

    public static event Action? Changed;

    public static bool Has(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return false;
        lock (Gate)
        {
            return Load().Contains(id);
        }
    }

    public static void Mark(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
            return;
        bool added;
        lock (Gate)
        {
            var set = Load();
            added = set.Add(id);
            if (added)
                Save(set);
        }
        // Raised outside the lock, and only when the id is new, so a repeat Mark neither writes
        // nor notifies.
        if (added)
            Changed?.Invoke();
    }

    /// <summary>Announce the match ids a pulse covers; they are kept in memory and
    /// persisted as a "@group a,b,c" line.</summary>
    public static void SetGroup(string group, params string[] ids)
    {
        if (string.IsNullOrWhiteSpace(group))
            return;
        // Drops blank ids and duplicates while keeping their first order. An empty result still
        // replaces the group.
        string[] fresh = ids.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToArray();
        bool changed;
        lock (Gate)
        {
            // Fills GroupsOnDisk before the comparison and ensures _seen is non-null for Save.
            Load();
            Groups[group] = fresh;
            // Comparison is order-sensitive, so the same ids in a new order count as a change and
            // rewrite the file.
            changed = !GroupsOnDisk.TryGetValue(group, out var old) || !old.SequenceEqual(fresh);
            if (changed)
            {
                GroupsOnDisk[group] = fresh;
                Save(_seen!);
            }
        }
        if (changed)
            Changed?.Invoke();
    }

    /// <summary>True while the group still has match ids that were never seen.</summary>
    public static bool Pending(string group)
    {
        lock (Gate)
        {
            var set = Load();
            return TryIds(group, out var ids) && ids.Any(id => !set.Contains(id));
        }
    }

    // Announced ids win, then a group from disk, then the hardcoded fallback.
    private static bool TryIds(string group, out string[] ids)
    {
        // Empty lists are skipped so the next source applies.
        if (Groups.TryGetValue(group, out ids!) && ids.Length > 0)
            return true;
        if (GroupsOnDisk.TryGetValue(group, out ids!) && ids.Length > 0)
            return true;
        if (Catalog.TryGetValue(group, out ids!))
            return true;
        ids = Array.Empty<string>();
        return false;
    }

    /// <summary>Caller must hold <see cref="Gate"/>.</summary>
    private static HashSet<string> Load()
    {
        // Ordinal on purpose: the ids are constant identifiers, and
        // "BIOS-PBO" must not count as ticking "bios-pbo".
        if (_seen != null && _loaded)
            return _seen;
        _seen ??= new HashSet<string>(StringComparer.Ordinal);
        // A read failure keeps what was parsed so far, and the file is read again on the next
        // call.
        try
        {
            var path = Path.Combine(AppPaths.Data, "seen-new.txt");
            if (!File.Exists(path))
            {
                _loaded = true;
                return _seen;
            }
            foreach (var line in File.ReadAllLines(path))
            {
                var id = line.Trim();
                if (id.Length == 0)
                    continue;
                if (id[0] == '@')
                {
                    int space = id.IndexOf(' ');
                    // Skips lines with no space or an empty name. Example: "@bios a,b" has its
                    // space at 5, giving group "bios" with ids a and b.
                    if (space < 2)
                        continue;
                    var group = id.Substring(1, space - 1);
                    string[] ids = id[(space + 1)..]
                        .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    if (ids.Length > 0)
                        GroupsOnDisk[group] = ids;
                    continue;
                }
                _seen.Add(id);
            }
            _loaded = true;
        }
        catch
        {
        }
        return _seen;
    }

    /// <summary>Caller must hold <see cref="Gate"/>. Writes the seen ids, then one
    /// "@group" line per group with its match ids.</summary>
    private static void Save(HashSet<string> set)
    {
        if (!_loaded)
            return;
        try
        {
            Directory.CreateDirectory(AppPaths.Data);
            var lines = new List<string>();
            lines.AddRange(set.OrderBy(id => id, StringComparer.Ordinal));
            // An empty group gets no line, so it is absent after the next load.
            foreach (var pair in GroupsOnDisk.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                if (pair.Value.Length > 0)
                    lines.Add("@" + pair.Key + " " + string.Join(",", pair.Value));
            // The whole file is rewritten. Write errors are swallowed, so memory can run ahead of
            // disk.
            File.WriteAllLines(Path.Combine(AppPaths.Data, "seen-new.txt"), lines, Encoding.UTF8);
        }
        catch
        {
        }
    }
}
