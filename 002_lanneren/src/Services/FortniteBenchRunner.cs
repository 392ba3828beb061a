namespace lanneren.Services;

/// <summary>The bench runner's arena PRO session.</summary>
internal static class FortniteBenchRunner
{
    /// <summary>Id of the PRO session held on the arena process (its pid as text); null when none.</summary>
    public static string? ArenaSessionId { get; set; }
}
