namespace lanneren.Domain.Tools;

/// <summary>
/// One application fault.
/// </summary>
internal sealed record CrashHit
{
    public long Id { get; set; }

    /// <summary>
    /// When it broke.
    /// </summary>
    public DateTime When { get; set; }

    /// <summary>
    /// Text fields default to empty rather than null, so display and grouping code need no null
    /// checks.
    /// </summary>
    public string AppName { get; set; } = "";

    public string ExeName { get; set; } = "";

    public string ExePath { get; set; } = "";

    public string Version { get; set; } = "";

    /// <summary>
    /// The default "fault", like any unknown kind, lands in the crash group and counts as a program
    /// crash.
    /// </summary>
    public string Kind { get; set; } = "fault";

    public string Code { get; set; } = "";

    public string Module { get; set; } = "";

    public string Offset { get; set; } = "";

    public string Pid { get; set; } = "";

    public string Parameters { get; init; } = "";

    public bool IsGame { get; set; }

    public string Source { get; set; } = "";

    public int EventId { get; set; }

    public string Message { get; set; } = "";

    /// <summary>
    /// Starts at 1 so a hit that was never merged with others still counts once.
    /// </summary>
    public int Repeat { get; set; } = 1;

    public bool IsCritical { get; set; }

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
