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

    /// <summary>Compact spacing in File Explorer lists.</summary>
    public bool CompactView { get; set; }
    /// <summary>The full path in the Explorer title bar.</summary>
    public bool FullPath { get; set; }
    /// <summary>No recent files in Quick Access.</summary>
    public bool HideQuickAccessRecent { get; set; }
    /// <summary>Alt+Tab shows open windows only, no Edge tabs.</summary>
    public bool AltTabWindowsOnly { get; set; }
}
