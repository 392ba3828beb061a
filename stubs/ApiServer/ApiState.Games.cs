namespace ApiServer;

/// <summary>The games part of the state: config items, mods, start commands, suggestions board.</summary>
public sealed partial class ApiState
{
    /// <summary>The config items of a game by its Steam app id (get_game_config), a JSON array as text.</summary>
    public Dictionary<string, string> GameConfigs { get; } = new(StringComparer.Ordinal);

    /// <summary>The mod lines ("modid|name|download address") of a game id (get_mods_list).</summary>
    public Dictionary<string, List<string>> Mods { get; } = new(StringComparer.Ordinal);

    /// <summary>The launch options of a game id (get_startup_commands).</summary>
    public Dictionary<string, string> StartupCommands { get; } = new(StringComparer.Ordinal);

    /// <summary>"id|name|date" lines (last_updated_games_optimizations).</summary>
    public List<string> LastUpdatedOptimizations { get; } = new();

    /// <summary>Extra paths of a config id (get_multi_paths).</summary>
    public Dictionary<string, List<string>> MultiPaths { get; } = new(StringComparer.Ordinal);

    /// <summary>The settings lines the app sent (set_all_optimize_settings).</summary>
    public List<string> ReceivedOptimizeSettings { get; } = new();

    /// <summary>Suggested game → the users who voted for it (games_suggestions_*).</summary>
    public Dictionary<string, HashSet<string>> Suggestions { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Users barred from adding suggestions.</summary>
    public HashSet<string> SuggestionBans { get; } = new(StringComparer.Ordinal);
}
