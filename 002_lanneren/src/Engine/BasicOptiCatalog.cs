/*
 * Removes names that ServiceControlSafe forbids from service name lists, and collects the first
 * tuple element of each Tasks() entry into a list.
 */
using lanneren.Scripts.Basic;

namespace lanneren.Engine;

/// <summary>
/// Optymalizer BASIC: wykaz grup + listy usług per grupa.
/// </summary>
internal static partial class BasicOptiCatalog
{
    private static IReadOnlyList<string> FilterSafeWin32(IReadOnlyList<string> names)
    {
        // Null yields an empty array; an empty list comes back as the same instance.
        if (names == null || names.Count == 0) return names ?? Array.Empty<string>();
        var list = new List<string>(names.Count);
        foreach (var n in names)
            if (!ServiceControlSafe.IsForbiddenName(n)) list.Add(n);
        return list;
    }

    internal static void LogDebugGroups()
    {
        var tasks = Tasks();
        var names = new List<string>(tasks.Count);
        foreach (var t in tasks) names.Add(t.Item1);
    }
}
