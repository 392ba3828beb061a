namespace lanneren.Scripts.SystemOpt;

/// <summary>
/// Options for the Explorer optimize step.
/// </summary>
public sealed class ExplorerOptimizeOptions
{
    /// <summary>
    /// Each flag is independent, and an unset flag leaves that setting untouched by this step.
    /// </summary>
    public bool DisableSyncNotifications { get; set; }
    public bool DisableSystemTrayShadows { get; set; }
    public bool DisableSnapAssist { get; set; }
    public bool DisableNotificationsInFullscreenMedia { get; set; }
}
