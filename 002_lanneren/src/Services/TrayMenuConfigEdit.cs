using System;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Models;

namespace lanneren.Services;

/// <summary>
/// The tray menu's own edits of the tray configuration (TrayConfigManager): remove an entry, add a
/// shortcut, keep the order the user dragged the rows into. Each edit loads the tree, changes it
/// and saves it.
/// </summary>
internal static class TrayMenuConfigEdit
{
    /// <summary>Removes the entry with this id, wherever it sits in the tree.</summary>
    public static void Remove(string id)
    {
        if (string.IsNullOrEmpty(id)) return;
        var tree = TrayConfigManager.Load();
        if (RemoveFrom(tree, id)) TrayConfigManager.Save(tree);
    }

    /// <summary>Adds an empty shortcut at the end, for the tray configurator to fill in.</summary>
    public static void AddBlankShortcut()
    {
        var tree = TrayConfigManager.Load();
        tree.Add(new TrayShortcut { Name = LangExtension.Get("tray_new_shortcut", "New shortcut") });
        TrayConfigManager.Save(tree);
    }

    /// <summary>Keeps a recently launched game or app as a tray shortcut.</summary>
    public static void AddFromRecent(string name, string command, string? iconPath)
    {
        var tree = TrayConfigManager.Load();
        tree.Add(new TrayShortcut { Name = name ?? "", Command = command ?? "", IconPath = iconPath ?? "" });
        TrayConfigManager.Save(tree);
    }

    /// <summary>
    /// Stores the order of the dragged rows: the panel's rows carry their entry id in Tag; those
    /// entries are put in that order among themselves, every other entry keeps its place.
    /// </summary>
    public static void CommitVisibleOrder(Panel panel)
    {
        var ids = panel.Children.OfType<FrameworkElement>()
            .Select(c => c.Tag as string)
            .Where(t => !string.IsNullOrEmpty(t))
            .ToList();
        if (ids.Count < 2) return;
        var tree = TrayConfigManager.Load();
        var list = FindListHolding(tree, ids[0]!);
        if (list is null) return;
        var slots = list.Select((item, index) => (item, index)).Where(x => ids.Contains(x.item.Id)).ToList();
        var ordered = ids.Select(id => list.FirstOrDefault(i => i.Id == id)).Where(i => i is not null).ToList();
        if (slots.Count != ordered.Count) return;
        for (int k = 0; k < slots.Count; k++)
            list[slots[k].index] = ordered[k]!;
        TrayConfigManager.Save(tree);
    }

    private static bool RemoveFrom(ObservableCollection<ITrayItem> list, string id)
    {
        var hit = list.FirstOrDefault(i => i.Id == id);
        if (hit is not null) return list.Remove(hit);
        foreach (var item in list)
            if (item.IsGroup && RemoveFrom(item.Children, id)) return true;
        return false;
    }

    private static ObservableCollection<ITrayItem>? FindListHolding(ObservableCollection<ITrayItem> list, string id)
    {
        if (list.Any(i => i.Id == id)) return list;
        foreach (var item in list)
            if (item.IsGroup && FindListHolding(item.Children, id) is { } inner) return inner;
        return null;
    }
}
