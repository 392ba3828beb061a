namespace lanneren.Models;

/// <summary>
/// Where a dragged row lands relative to the row under the pointer.
/// </summary>
public enum DropPosition
{
    None,
    Above,
    Below,
    In
}
