namespace lanneren.Engine.Windows;

/// <summary>The answer of the config-file removal confirm window.</summary>
public sealed class GConfigRemoveConfirmResult
{
    public bool Cancelled { get; set; }
    public bool Confirmed { get; set; }
    public bool BackupBeforeRemove { get; set; }
}
