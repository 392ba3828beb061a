namespace lanneren.Services.GConfig;

/// <summary>One config file a removal would delete; the list shows its path.</summary>
public sealed class GConfigRemoveTargetRow
{
    public string FullPath { get; set; } = "";
    public bool Exists { get; set; }

    public override string ToString() => FullPath;
}

/// <summary>The files a config removal would touch, read from the "inspect" run's output.</summary>
public static class GConfigRemovePreview
{
    /// <summary>Rows for files that are there now, once per path (case ignored).</summary>
    public static IEnumerable<GConfigRemoveTargetRow> ExistingOnly(IEnumerable<GConfigRemoveTargetRow> targets) =>
        (targets ?? Enumerable.Empty<GConfigRemoveTargetRow>())
            .Where(t => t != null && t.Exists && !string.IsNullOrWhiteSpace(t.FullPath))
            .GroupBy(t => t.FullPath, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First());

    /// <summary>
    /// "InspectDone" output: one line per target file, "path" or "path|1" / "path|0" (exists);
    /// a line without a flag is checked on disk. Status lines and blanks are skipped.
    /// </summary>
    public static List<GConfigRemoveTargetRow> ParseInspectResult(string inspect)
    {
        var rows = new List<GConfigRemoveTargetRow>();
        foreach (var raw in (inspect ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("Inspect", StringComparison.OrdinalIgnoreCase)) continue;
            var parts = line.Split('|');
            var path = parts[0].Trim();
            if (path.Length == 0) continue;
            bool exists = parts.Length > 1 ? parts[1].Trim() == "1" : File.Exists(path);
            rows.Add(new GConfigRemoveTargetRow { FullPath = path, Exists = exists });
        }
        return rows;
    }
}
