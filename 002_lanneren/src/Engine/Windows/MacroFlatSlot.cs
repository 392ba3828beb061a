namespace lanneren.Engine.Windows;

/// <summary>
/// What a row of the flattened Actions list stands for: a macro or group, or one of the two
/// placeholder rows after a group's children (add into the group, drop below the group).
/// </summary>
public enum MacroFlatSlot
{
    Item,
    AddToGroup,
    AfterGroup
}
