using System.IO;
using System.Text.Json;
using lanneren.Core;

namespace lanneren.Services;

/// <summary>
/// The Seek FPS test history: one report file per run (the run's <see cref="SeekView"/> as JSON)
/// under <see cref="Folder"/>, newest first.
/// </summary>
internal static class SeekHistory
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, IncludeFields = true };

    public static string Folder() => Path.Combine(AppPaths.Data, "seek-history");

    /// <summary>Writes a new report for <paramref name="view"/> and returns its path.</summary>
    public static string Save(SeekView view)
    {
        Directory.CreateDirectory(Folder());
        var path = Path.Combine(Folder(), $"seek-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json");
        Rewrite(path, view);
        return path;
    }

    /// <summary>Replaces the report at <paramref name="path"/> with the current state of the run.</summary>
    public static void Rewrite(string path, SeekView view) =>
        File.WriteAllText(path, JsonSerializer.Serialize(view, Json));

    /// <summary>The report paths, newest first.</summary>
    public static List<string> List()
    {
        var dir = Folder();
        if (!Directory.Exists(dir)) return new List<string>();
        return Directory.GetFiles(dir, "seek-*.json").OrderByDescending(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>One row per readable report, in <see cref="List"/> order.</summary>
    public static List<SeekEntry> Entries()
    {
        var list = new List<SeekEntry>();
        foreach (var path in List())
        {
            try
            {
                var v = JsonSerializer.Deserialize<SeekView>(File.ReadAllText(path), Json);
                if (v == null) continue;
                list.Add(new SeekEntry(path, string.IsNullOrWhiteSpace(v.Game) ? "-" : v.Game, File.GetLastWriteTime(path),
                    Gain(v.BeforeAvg, v.AfterAvg), Gain(v.BeforeLow, v.AfterLow), v.Phase == "done"));
            }
            catch { }
        }
        return list;
    }

    public static void Delete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    // Percent change from before to after; unknown while either side has no measurement.
    private static double? Gain(double before, double after) =>
        before > 0 && after > 0 ? (after - before) / before * 100.0 : null;
}
