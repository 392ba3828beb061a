namespace lanneren.Engine.Windows;

/// <summary>Which PRO process list <see cref="SuspendListEdity"/> edits: the freeze (suspend) list or the kill list.</summary>
public enum ProcessAddonListKind
{
    Freeze,
    Kill
}
