using Microsoft.UI.Xaml.Controls;
using lanneren.Services;

namespace lanneren.Engine.Windows;

/// <summary>Column sorting of SuspendListEdity's process lists: order, header tag parsing, toggling and the header arrow.</summary>
internal static class ProcessListSort
{
    /// <summary>The rows in key order (Index = list order; Ram/Pid numeric; Name ignoring case).</summary>
    public static List<ProcessListEntryItem> Apply(IEnumerable<ProcessListEntryItem> items, ProcessListSortKey key, bool ascending)
    {
        var rows = (items ?? Enumerable.Empty<ProcessListEntryItem>()).Where(r => r != null);
        IOrderedEnumerable<ProcessListEntryItem> sorted = key switch
        {
            ProcessListSortKey.Name => rows.OrderBy(r => r.ProcessName ?? "", StringComparer.OrdinalIgnoreCase),
            ProcessListSortKey.Ram => rows.OrderBy(r => r.RamUsageMB),
            ProcessListSortKey.Pid => rows.OrderBy(r => r.PrimaryPid),
            _ => rows.OrderBy(r => r.ListIndex),
        };
        var list = sorted.ToList();
        if (!ascending) list.Reverse();
        return list;
    }

    /// <summary>A header's Tag ("Index", "Name", "Ram", "Pid") as its key.</summary>
    public static bool TryParse(string tag, out ProcessListSortKey key) =>
        Enum.TryParse(tag, ignoreCase: true, out key) && Enum.IsDefined(key);

    /// <summary>The same column again flips the direction; a new column starts ascending.</summary>
    public static void Toggle(ref ProcessListSortKey current, ref bool ascending, ProcessListSortKey clicked)
    {
        if (current == clicked) ascending = !ascending;
        else { current = clicked; ascending = true; }
    }

    /// <summary>The active column shows its arrow (▲ ascending, ▼ descending) and full opacity; the others none.</summary>
    public static void Paint(Border host, TextBlock text, TextBlock arrow, bool active, bool ascending)
    {
        if (arrow != null) arrow.Text = active ? (ascending ? "\u25B2" : "\u25BC") : "";
        if (text != null) text.Opacity = active ? 1.0 : 0.7;
    }
}
