namespace lanneren.Engine.Windows;

/// <summary>Result of the G-Config backup / restore prompt.</summary>
public sealed class GConfigBackupRestoreResult
{
    /// <summary>
    /// Defaults to "cancel", so a result built without an action reads as a cancel.
    /// </summary>
    public string Action { get; init; } = "cancel";
    public string? SessionId { get; init; }
    public bool Cancelled { get; init; }
}
