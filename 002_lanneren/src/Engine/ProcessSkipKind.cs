namespace lanneren.Engine;

/// <summary>Why a process must not be frozen or killed (None: it may be).</summary>
public enum ProcessSkipKind
{
    None = 0,
    System = 1,
    ProtectedSystem = System,
    Input = 2,
    AntyCheat = 3,
    AntiCheat = AntyCheat,
    Never = 4,
    NotRecommended = 5,
    Catalog = 6
}
