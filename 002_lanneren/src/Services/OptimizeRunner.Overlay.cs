using Microsoft.UI.Xaml;

namespace lanneren.Services;

public static partial class OptimizeRunner
{
    /// <summary>A PRO session is keyed by its target's pid: true while PRO is on and holds that process.</summary>
    public static bool HasActiveSessionId(string sessionId)
        => Application.Current is App app
           && app.proOptimizeStepIsDone
           && string.Equals(app.optimizeProApp?.FullScreenApp, sessionId, StringComparison.Ordinal);

    /// <summary>Stops (stop = true) the PRO session held on sessionId; a session that is no longer
    /// the active one is left alone.</summary>
    public static Task OptimizePro_Run(bool force, bool stop, string? sessionId)
    {
        if (sessionId != null && !HasActiveSessionId(sessionId)) return Task.CompletedTask;
        return OptimizePro_Run(force, !stop);
    }
}
