namespace lanneren.Engine.Windows;

/// <summary>Column a process list in <see cref="SuspendListEdity"/> is sorted by.</summary>
internal enum ProcessListSortKey
{
    Index,
    Name,
    Ram,
    Pid
}
