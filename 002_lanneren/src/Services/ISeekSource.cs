namespace lanneren.Services;

/// <summary>Where the seek runner gets its frames from when it does not watch a game itself
/// (the Configurator's arena).</summary>
internal interface ISeekSource
{
    /// <summary>Process id of what is measured; 0 when it is gone.</summary>
    int Pid { get; }

    bool TryFind(out int pid, out string game);

    /// <summary>Takes one measurement; <paramref name="progress"/> gets live fps, 1% low and the
    /// completed fraction. False when no valid sample came.</summary>
    bool Sample(CancellationToken ct, Action<double, double, double> progress, out double avg, out double low);
}
