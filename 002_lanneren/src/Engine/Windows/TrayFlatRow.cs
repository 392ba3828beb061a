namespace lanneren.Engine.Windows;

using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Models;

/// <summary>
/// What a row of the flattened tray list stands for: a tray item, or one of the two placeholder
/// rows after a group's children (add into the group, drop below the group).
/// </summary>
public enum TrayFlatSlot
{
    Item,
    AddToGroup,
    AfterGroup
}

/// <summary>
/// One row of the tray settings list, which shows the tray tree flattened. <see cref="Depth"/> is
/// the group nesting level; placeholder rows carry the group they belong to in
/// <see cref="PlaceholderGroup"/>; <see cref="DropHint"/> is the live drop indicator.
/// </summary>
public sealed class TrayFlatRow : INotifyPropertyChanged
{
    public ITrayItem? Item { get; private set; }
    public TrayFlatSlot Slot { get; private set; }
    public int Depth { get; private set; }
    public string? ParentGroupId { get; private set; }
    public TrayGroup? PlaceholderGroup { get; private set; }
    public string PlaceholderLabel { get; private set; } = string.Empty;

    public TrayGroup? Group => Item as TrayGroup;
    public TrayDelay? Delay => Item as TrayDelay;

    public bool IsPlaceholder => Slot != TrayFlatSlot.Item;
    public bool IsAddToGroup => Slot == TrayFlatSlot.AddToGroup;
    public bool IsAfterGroup => Slot == TrayFlatSlot.AfterGroup;

    public Thickness DepthMargin => new(Depth * 20, 0, 0, 0);
    public Visibility ChildRailVisibility => Depth > 0 ? Visibility.Visible : Visibility.Collapsed;

    private DropPosition _dropHint;
    public DropPosition DropHint
    {
        get => _dropHint;
        set
        {
            if (_dropHint == value) return;
            _dropHint = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DropHint)));
        }
    }

    public static TrayFlatRow ForItem(ITrayItem item, int depth, string? parentGroupId) => new()
    {
        Item = item,
        Slot = TrayFlatSlot.Item,
        Depth = depth,
        ParentGroupId = parentGroupId
    };

    public static TrayFlatRow ForAddToGroup(TrayGroup group, int depth, string label) => new()
    {
        Slot = TrayFlatSlot.AddToGroup,
        Depth = depth,
        ParentGroupId = group.Id,
        PlaceholderGroup = group,
        PlaceholderLabel = label
    };

    public static TrayFlatRow ForAfterGroup(TrayGroup group, int depth, string? parentGroupId, string label) => new()
    {
        Slot = TrayFlatSlot.AfterGroup,
        Depth = depth,
        ParentGroupId = parentGroupId,
        PlaceholderGroup = group,
        PlaceholderLabel = label
    };

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// Picks the row template of the tray settings list by the row's slot and item kind.
/// </summary>
public sealed partial class TrayFlatRowTemplateSelector : DataTemplateSelector
{
    public DataTemplate? AddToGroupTemplate { get; set; }
    public DataTemplate? AfterGroupTemplate { get; set; }
    public DataTemplate? GroupTemplate { get; set; }
    public DataTemplate? ShortcutTemplate { get; set; }
    public DataTemplate? DelayTemplate { get; set; }

    protected override DataTemplate? SelectTemplateCore(object item)
    {
        if (item is not TrayFlatRow row)
            return ShortcutTemplate;
        return row.Slot switch
        {
            TrayFlatSlot.AddToGroup => AddToGroupTemplate,
            TrayFlatSlot.AfterGroup => AfterGroupTemplate,
            _ => row.Item switch
            {
                TrayGroup => GroupTemplate,
                TrayDelay => DelayTemplate,
                _ => ShortcutTemplate
            }
        };
    }

    protected override DataTemplate? SelectTemplateCore(object item, DependencyObject container)
        => SelectTemplateCore(item);
}
