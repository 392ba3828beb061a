namespace lanneren.Services;

/// <summary>The seek runner's shared state and the members other parts of the app call.</summary>
internal static partial class ProSeekRunner
{
    private static readonly object Gate = new();
    private static CancellationTokenSource? _cts;
    private static SeekView _view = new();

    /// <summary>Seconds one measure step samples the game's frames.</summary>
    public static int SampleSeconds { get; set; } = 10;

    /// <summary>True while a run holds its token.</summary>
    public static bool IsRunning { get { lock (Gate) return _cts != null; } }

    /// <summary>Cancels the current run; its cancel handler rolls the settings back.</summary>
    public static void Stop()
    {
        lock (Gate) _cts?.Cancel();
    }
}
