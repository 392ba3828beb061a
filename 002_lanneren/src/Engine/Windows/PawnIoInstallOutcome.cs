namespace lanneren.Engine.Windows;

/// <summary>How the PawnIO install window ended.</summary>
public enum PawnIoInstallOutcome
{
    Cancelled,
    Failed,
    Restarting
}
