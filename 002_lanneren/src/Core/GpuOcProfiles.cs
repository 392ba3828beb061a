using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace lanneren.Core;

/// <summary>
/// Per-GPU OC profiles. Holds up to 8 entries per card; saving a profile with the same
/// name for the same GPU replaces it, and the oldest entries are dropped beyond the limit.
/// </summary>
internal static partial class GpuOcProfiles
{
    public const int MaxPerGpu = 8;

    private static string FilePath => Path.Combine(AppPaths.Data, "gpu-oc-profiles.json");

    // ---------- per-GPU list ----------

    /// <summary>Profiles for a specific GPU sorted by name.</summary>
    public static List<Profile> ForGpu(string gpu)
    {
        return All().Where(p => SameGpu(p.Gpu, gpu))
                    .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
    }

    /// <summary>Append a profile for its GPU. Trims to MaxPerGpu by tested date (oldest out).</summary>
    public static void AppendForGpu(Profile profile)
    {
        List<Profile> all;
        // A malformed file is replaced; one that cannot be read now is left untouched.
        try { all = Read(); }
        catch (JsonException) { all = new List<Profile>(); }
        catch { return; }

        // Remove existing entries with the same gpu + name so a re-tune replaces, not duplicates.
        all.RemoveAll(x =>
            SameGpu(x.Gpu, profile.Gpu) &&
            SameName(x.Name, profile.Name));

        all.Add(profile);

        // Trim this GPU's entries to MaxPerGpu by oldest TestedUtc.
        var mine = all.Where(x => SameGpu(x.Gpu, profile.Gpu))
                      .OrderBy(x => x.TestedUtc)
                      .ToList();
        // Ascending TestedUtc puts the oldest first, so removing the first Count - MaxPerGpu drops
        // them; e.g. 10 entries removes indices 0 and 1. A new profile with an older TestedUtc
        // than the rest can itself be dropped.
        for (int i = 0; i < mine.Count - MaxPerGpu; i++)
            all.Remove(mine[i]);

        Write(all);
    }

    /// <summary>
    /// Removes every entry matching gpu and name under the trimmed, case-insensitive rules; no
    /// match still rewrites the file.
    /// </summary>
    public static void Remove(string gpu, string name)
    {
        List<Profile> list;
        try { list = Read(); }
        catch { return; }
        list.RemoveAll(p => SameGpu(p.Gpu, gpu) && SameName(p.Name, name));
        Write(list);
    }

    /// <summary>
    /// A missing, unreadable or malformed file yields an empty list.
    /// </summary>
    public static List<Profile> All()
    {
        try
        {
            return Read();
        }
        catch { return new List<Profile>(); }
    }

    private static List<Profile> Read()
    {
        var p = FilePath;
        if (!File.Exists(p)) return new List<Profile>();
        var json = File.ReadAllText(p);
        var list = JsonSerializer.Deserialize<List<Profile>>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
               ?? new List<Profile>();
        // Entries with a blank name are filtered out on every read, so they disappear from the
        // file at the next Write.
        return list.Where(x => !string.IsNullOrWhiteSpace(x.Name)).ToList();
    }

    /// <summary>
    /// Failures are swallowed, so callers get no signal that a save did not happen.
    /// </summary>
    public static void Write(List<Profile> list)
    {
        try
        {
            AppPaths.EnsureDirectories();
            var opts = new JsonSerializerOptions { WriteIndented = true };
            File.WriteAllText(FilePath, JsonSerializer.Serialize(list, opts));
        }
        catch { }
    }

    /// <summary>
    /// Matching trims and ignores case under the current culture, so " RTX " and "rtx" count as the
    /// same GPU; null compares equal to empty.
    /// </summary>
    public static bool SameGpu(string? a, string? b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.CurrentCultureIgnoreCase);

    public static bool SameName(string? a, string? b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.CurrentCultureIgnoreCase);

    public sealed record Profile(
        string Name,
        string Gpu,
        int Power,
        int Core,
        int Mem,
        int PeakTempC,
        int PeakCoreMhz,
        DateTime TestedUtc,
        int Clock);
}
