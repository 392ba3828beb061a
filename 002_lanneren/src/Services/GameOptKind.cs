namespace lanneren.Services;

/// <summary>Optimize state of a game as GameOptResolver reads it.</summary>
public enum GameOptKind
{
    None,
    Never,
    DoneUnknown,
    Stale,
    Current,
}
