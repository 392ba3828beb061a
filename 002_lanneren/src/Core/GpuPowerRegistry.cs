namespace lanneren.Core;

/// <summary>
/// Read-only reader for the display-adapter registry keys we surface as "GPU extra" rows on
/// the GPU tab. A row reads On as soon as one of its candidate values matches its target.
/// </summary>
internal static partial class GpuPowerRegistry
{
    /// <summary>One row: the Strings keys behind its title and hint, and its candidate
    /// value names with the value each must hold to count as On.</summary>
    internal readonly struct Row
    {
        public string TitleKey { get; init; }
        public string BodyKey { get; init; }
        public (string Name, int Target)[] Values { get; init; }
    }

    /// <summary>Does the GPU display-class key show a row's feature switched on?</summary>
    public static bool IsOn(string gpuName, Row row)
    {
        // A missing key counts as Off rather than throwing; it is opened read-only and disposed on
        // return.
        using var key = Open(gpuName, write: false);
        // A row with no candidate values reads Off.
        if (key is null || row.Values is null) return false;
        foreach (var (name, target) in row.Values)
        {
            // The first matching candidate decides; later names are not read.
            if (EqualsOn(key, name, target)) return true;
        }
        return false;
    }
}
