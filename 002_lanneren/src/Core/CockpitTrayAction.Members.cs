using System;

namespace lanneren.Core;

/// <summary>The ids of the Cockpit tray actions (CockpitTrayActions.RunAsync dispatches on them; the vault stores them).</summary>
internal static class ActionIds
{
    public const string ClearRam = "clear_ram";
    public const string TrayConfigurator = "tray_configurator";
    public const string CockpitPinsSettings = "cockpit_pins_settings";
    public const string ClearShaderCache = "clear_shader_cache";
    public const string ClearTemp = "clear_temp";
    public const string TaskManager = "task_manager";
    public const string ProcessKiller = "process_killer";
    public const string FixSystem = "fix_system";
    public const string DnsSearch = "dns_search";
    public const string DnsChange = "dns_change";
    public const string DnsOptimize = "dns_optimize";
}

// The other half of CockpitTrayAction: identity, title, group and the two flags the pin manager reads.
public sealed partial class CockpitTrayAction
{
    public CockpitTrayAction(string id, Func<string> titleProvider, string group, bool requiresPro, bool pinnedByDefault)
    {
        Id = id;
        _titleProvider = titleProvider;
        _label = group;
        RequiresPro = requiresPro;
        PinnedByDefault = pinnedByDefault;
    }

    public string Id { get; }

    /// <summary>Hidden from free users in the tray; the pin itself stays stored.</summary>
    public bool RequiresPro { get; }

    public bool PinnedByDefault { get; }

    /// <summary>No icon ships for these actions, so rows show their title only (callers skip a blank path).</summary>
    public string IconPath => null;

    public string GetTitle() => _titleProvider?.Invoke() ?? Id;

    private static void LogValue(object value) => LiveTraceLog.Log("cockpit", value?.ToString() ?? "");
}
