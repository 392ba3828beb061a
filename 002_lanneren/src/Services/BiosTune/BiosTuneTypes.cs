namespace lanneren.Services.BiosTune;

/// <summary>The platform a diagnosis is for; each has its own stage plan.</summary>
internal enum BiosTunePlatform { Am5Ddr5, Am4Ddr4, Intel, Laptop }

/// <summary>How far a DDR4 die goes: the full path (primaries and tRFC too), a mild one, or the
/// profile alone.</summary>
internal enum Ddr4Path { Full, Mild, ProfileOnly }

/// <summary>State of one stage on the before/after strip.</summary>
internal enum BiosTuneStepState { Todo, Done, Check, Verify }

/// <summary>How a dashboard row stands.</summary>
internal enum BiosTuneLevel { Tuned, Ok, Check, Fix, Limit, Later, Unread }

/// <summary>Where a dashboard row's value comes from.</summary>
internal enum BiosTuneSource { Read, Module, SpdNoAi, Declared, YouSaid, Guessed, Assumed }

/// <summary>Outcome of sending a tune log.</summary>
internal enum BiosTuneLogUploadResult { Ok, NotSent, Failed, ConsentOutdated }

/// <summary>One stage on the before/after strip.</summary>
internal sealed class BiosTuneStep
{
    public int Number { get; init; }
    public string Title { get; init; } = "";
    public int TestMinutes { get; init; }
    public BiosTuneStepState State { get; init; }
    public string Note { get; init; } = "";
}

/// <summary>One dashboard row: what was read or said, and how it stands.</summary>
internal sealed class BiosTuneItem
{
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Value { get; init; } = "";
    public BiosTuneSource Source { get; init; }
    public BiosTuneLevel Level { get; init; }
}
