namespace lanneren.Engine.Windows;

/// <summary>How a cleaning/fix log line reads: plain info, done, skipped or a warning.</summary>
public enum TempCleanLogKind
{
    Info,
    Ok,
    Success,
    Skip,
    Warn
}

/// <summary>One line of a cleaning/fix progress log; the list shows its text.</summary>
public sealed class TempCleanLogItem
{
    public TempCleanLogItem(string text, TempCleanLogKind kind)
    {
        Text = text ?? "";
        Kind = kind;
    }

    public string Text { get; }
    public TempCleanLogKind Kind { get; }

    public override string ToString() => Text;
}
