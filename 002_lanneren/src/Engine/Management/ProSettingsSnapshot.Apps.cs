using System.Collections.Generic;

namespace lanneren.Engine.Management;

public sealed partial class ProSettingsSnapshot
{
    /// <summary>A stored list text as names: ';' or line breaks, trimmed, blanks dropped.</summary>
    public static List<string> SplitList(string raw)
        => (raw ?? string.Empty)
            .Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();
}
