using System;
using System.Collections.Generic;
using System.Linq;

namespace lanneren.Engine.Management;

public sealed partial class ProSettingsSnapshot
{
    /// <summary>The app's current Pro settings; defaults when there is no app.</summary>
    public static ProSettingsSnapshot CaptureFromApp(App app) => app == null ? new ProSettingsSnapshot() : FromApp4(app);

    private static List<string> CloneNames(List<string> names) => names == null ? new List<string>() : new List<string>(names);

    /// <summary>The snapshot's list names and the vault list each stands for: the ListKeys list the engine reads.</summary>
    internal static readonly Dictionary<string, string> VaultKeys = new(StringComparer.Ordinal)
    {
        ["suspend"] = ProDataVault.ListKeys.AddonSuspendProcessList,
        ["kill"] = ProDataVault.ListKeys.AddonKillProcessList,
        ["Windowed"] = ProDataVault.ListKeys.ProNotFullscreenProcessList,
        ["exclude_processes"] = ProDataVault.ListKeys.ExcludesFullscreenProcessList,
        ["kernel_timer_skip_processes"] = ProDataVault.ListKeys.KernelTimerSkipList,
        ["ram_clean_skip_processes"] = ProDataVault.ListKeys.RamCleanSkipList,
        ["game_priority_exclude_processes"] = ProDataVault.ListKeys.GamePriorityExcludeList,
        ["affinity_exclude_processes"] = ProDataVault.ListKeys.AffinityExcludes,
        ["catalog_suspend_skip_processes"] = ProDataVault.ListKeys.ApiCatalogSuspendSkip,
        ["catalog_kill_skip_processes"] = ProDataVault.ListKeys.ApiCatalogKillSkip,
        ["catalog_exclude_skip_processes"] = ProDataVault.ListKeys.ApiCatalogExcludeSkip,
        ["catalog_ram_skip_processes"] = ProDataVault.ListKeys.ApiCatalogRamSkip,
    };

    /// <summary>A Pro vault list: names separated by ';' or line breaks, trimmed, blanks dropped.</summary>
    private static List<string> ReadVaultList(string key)
        => (ProDataVault.GetList(VaultKeys[key]) ?? string.Empty)
            .Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .ToList();

    private static void WriteVaultList(string key, List<string> names)
        => ProDataVault.SetList(VaultKeys[key], string.Join(";", (names ?? new List<string>()).Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim())));
}
