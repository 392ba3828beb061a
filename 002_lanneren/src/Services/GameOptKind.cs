namespace lanneren.Services;

/// <summary>Optimize state of a game as GameOptResolver reads it.</summary>
public enum GameOptKind
{
    Never,
    /// <summary>Never optimized, the name some callers read the resolver's Never under.</summary>
    None = Never,
    DoneUnknown,
    Stale,
    Current,
}
