using System.Collections.ObjectModel;

namespace lanneren.Models;

/// <summary>
/// A node of the tray tree: a shortcut, a delay or a group of further nodes.
/// </summary>
public interface ITrayItem
{
    string Id { get; }
    string Name { get; set; }
    string IconPath { get; set; }
    bool IsGroup { get; }
    ObservableCollection<ITrayItem> Children { get; }
    ObservableCollection<ITrayItem>? ParentCollection { get; set; }
}
