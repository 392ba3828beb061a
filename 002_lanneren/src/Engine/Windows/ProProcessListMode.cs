namespace lanneren.Engine.Windows;

/// <summary>Which PRO process list the process list window edits.</summary>
public enum ProProcessListMode
{
    RamCleanSkip,
    CatalogRamSkip,
    KernelTimerSkip,
    CatalogSuspendSkip,
    CatalogKillSkip,
    CatalogExcludeSkip,
    GamePriorityExclude
}
