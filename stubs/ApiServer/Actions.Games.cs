namespace ApiServer;

// The game optimizer's calls (optimizeGames, GConfigLib, gamesSugestions, GPUIndirectAccessOptimization,
// ServersoftwareImplementation, GConfigMultiPathsResolver).
public sealed partial class ApiServer
{
    private void AddGamesActions()
    {
        _actions["get_game_config"] = r => State.GameConfigs.TryGetValue(r["steamid"], out var json) ? json : "[]";
        _actions["get_mods_list"] = r => State.Mods.TryGetValue(r["gameid"], out var mods) ? string.Join("<br>", mods) : "";
        _actions["get_startup_commands"] = r => State.StartupCommands.TryGetValue(r["gameid"], out var cmd) ? cmd : "";
        _actions["last_updated_games_optimizations"] = _ => string.Join("<br>", State.LastUpdatedOptimizations);
        _actions["get_multi_paths"] = r => State.MultiPaths.TryGetValue(r["cid"], out var paths) ? string.Join(";", paths) : "";
        _actions["set_all_optimize_settings"] = r =>
        {
            State.ReceivedOptimizeSettings.AddRange(r["lines"].Split('\n', StringSplitOptions.RemoveEmptyEntries));
            return "OK";
        };

        _actions["games_suggestions_list"] = _ => string.Join("<br>", State.Suggestions.Select(s => s.Key + "|" + s.Value.Count));
        _actions["games_suggestions_my_votes"] = r => string.Join(";", State.Suggestions.Where(s => s.Value.Contains(r["username"])).Select(s => s.Key));
        _actions["games_suggestions_ban_check"] = r => State.SuggestionBans.Contains(r["username"]) ? "Banned" : "false";
        _actions["games_suggestions_add"] = r =>
        {
            if (State.SuggestionBans.Contains(r["username"]) || r["gamename"].Trim().Length == 0) return "error";
            if (!State.Suggestions.ContainsKey(r["gamename"])) State.Suggestions[r["gamename"].Trim()] = new HashSet<string>(StringComparer.Ordinal);
            return "Added";
        };
        _actions["games_suggestions_vote"] = r =>
        {
            if (!State.Suggestions.TryGetValue(r["gamename"], out var voters)) return "error";
            return voters.Add(r["username"]) ? "Voted" : "Before";
        };
        _actions["games_suggestions_remove"] = r => State.Suggestions.Remove(r["gamename"]) ? "Removed" : "error";
    }
}
