using System.Text.Json.Nodes;

namespace ApiServer;

// What the app only reads (Functions, Minecraft, ProApiLists, OverlayCatalogExcludes, SuspendListEdity):
// the release and its changelog, alerts, catalogues, the games' optimization dates and the PRO process lists.
public sealed partial class ApiServer
{
    /// <summary>The PRO catalogue's lists, posted only with a PRO licence (ProApiLists.CanFetch).</summary>
    private static readonly string[] ProcessListActions =
    {
        "get_process_to_kill_for_pro", "get_excludes_process_to_kill_for_pro", "get_excludes_process_to_kill_for_pro_levels",
        "get_excludes_process_to_suspend_levels", "get_overlay_excludes", "FetchListPro", "FetchList", "FetchListReenable",
        "FetchListToDelayedKill", "FetchExPKill", "FetchExPSuspend", "FetchMemClnExclusion",
    };

    private void AddCatalogueActions()
    {
        _actions["app_version_check"] = _ => State.AppVersion;
        _actions["get_changelog"] = _ => State.Changelog;
        _actions["get_alerts"] = _ => new JsonArray(State.Alerts.Select(a => (JsonNode)a.DeepClone()).ToArray()).ToJsonString();
        _actions["retrieve_distinctGame"] = _ => string.Concat(State.DistinctGames.Select(name => name + ".ext"));
        // The date of the game's "id|name|date" line in the last-updated list.
        _actions["check_optimize_update_date"] = r => State.LastUpdatedOptimizations.Select(line => line.Split('|'))
            .FirstOrDefault(parts => parts.Length == 3 && parts[0] == r["id"])?[2] ?? "";
        foreach (string action in ProcessListActions)
            _actions[action] = _ => State.ProcessLists.TryGetValue(action, out var names) ? string.Join("\n", names) : "";

        _actions["get_app_instructions"] = r => State.AppInstructions.TryGetValue((r["id"], r["lang"]), out var lines) ? string.Join("\n", lines) : "";

        _actions["minecraft_versions"] = _ => string.Join("|", State.MinecraftVersions);
        _actions["minecraft_loaders"] = r => State.MinecraftLoaders.TryGetValue(r["version"], out var ids) ? ids : "notfound";
        _actions["minecraft_loaders_all"] = _ => string.Join("\n", State.MinecraftLoaders.Select(l => l.Key + ";" + l.Value));
        _actions["minecraft_mods_url"] = r => State.MinecraftPacks.TryGetValue(r["modsid"], out var pack) ? pack.Url : "notfound";
        _actions["minecraft_mods_baseid"] = r => State.MinecraftPacks.TryGetValue(r["modsid"], out var pack) ? pack.BaseId : "notfound";
        _actions["minecraft_mods_base_url"] = r => State.MinecraftBases.TryGetValue(r["baseid"], out var url) ? url : "notfound";
    }
}
