namespace lanneren.Domain.Tools;

/// <summary>
/// One application fault.
/// </summary>
internal sealed record CrashHit
{
    public long Id { get; init; }

    /// <summary>
    /// When it broke.
    /// </summary>
    public DateTime When { get; init; }

    /// <summary>
    /// Text fields default to empty rather than null, so display and grouping code need no null
    /// checks.
    /// </summary>
    public string AppName { get; init; } = "";

    public string ExeName { get; init; } = "";

    public string ExePath { get; init; } = "";

    public string Version { get; init; } = "";

    /// <summary>
    /// The default "fault", like any unknown kind, lands in the crash group and counts as a program
    /// crash.
    /// </summary>
    public string Kind { get; init; } = "fault";

    public string Code { get; init; } = "";

    public string Module { get; init; } = "";

    public string Offset { get; init; } = "";

    public string Pid { get; init; } = "";

    public string Parameters { get; init; } = "";

    public bool IsGame { get; init; }

    public string Source { get; init; } = "";

    public int EventId { get; init; }

    public string Message { get; init; } = "";

    /// <summary>
    /// Starts at 1 so a hit that was never merged with others still counts once.
    /// </summary>
    public int Repeat { get; init; } = 1;

    public bool IsCritical { get; init; }

    /// <summary>
    /// Whether this hit is a Blue Screen.
    /// </summary>
    public bool IsBluescreen =>
        Kind == "bsod";

    /// <summary>
    /// The detail tab a hit lands on, one of Crash, BSOD, Hang or System.
    /// </summary>
    public string Group =>
        Kind switch
        {
            "bsod" or "power" => "bsod",
            "hang"            => "hang",
            "system"          => "system",
            _                 => "crash",
        };

    /// <summary>
    /// Whether the hit counts as a program crash rather than one of the OS.
    /// </summary>
    public bool IsProgram =>
        Group is "crash" or "hang";
}
