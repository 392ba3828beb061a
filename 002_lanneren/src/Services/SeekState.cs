namespace lanneren.Services;

/// <summary>The states a seek row goes through (<see cref="SeekRow.State"/>).</summary>
internal static class SeekState
{
    public const int Pending = 0;
    public const int Waiting = Pending;
    public const int Running = 1;
    public const int Done = 2;
    public const int Skipped = 3;
    /// <summary>A measured row whose numbers stand (the readers compare it); the same value as Done.</summary>
    public const int Kept = Done;
}

/// <summary>The readback of a step's change (<see cref="SeekRow.Check"/>): 0 not checked, 1 applied, 2 not applied.</summary>
internal static class CheckResult
{
    public const int None = 0;
    public const int Working = 1;
    public const int NotWorking = 2;
}
