namespace lanneren.Scripts.Pro.FpsBoost;

/// <summary>
/// FPS boost work that is running now, each with the step that puts its changes back. Basic stops
/// all of it (restoring) before it applies its own service and power changes; a Pro "off" waits
/// until it is gone.
/// </summary>
internal static class FpsBoostRuntime
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, Func<CancellationToken, Task>> Active = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Marks work as running; its restore step runs when all work is stopped.</summary>
    internal static void Register(string name, Func<CancellationToken, Task> restore)
    {
        lock (Gate) Active[name] = restore;
    }

    public static bool HasActiveWork()
    {
        lock (Gate) return Active.Count > 0;
    }

    /// <summary>
    /// Runs every restore step, then forgets the work. A failing restore does not keep the others
    /// from running; its work is forgotten all the same.
    /// </summary>
    public static async Task StopAllWithRestoreAsync(CancellationToken ct)
    {
        KeyValuePair<string, Func<CancellationToken, Task>>[] work;
        lock (Gate)
        {
            work = Active.ToArray();
            Active.Clear();
        }
        foreach (var w in work)
        {
            ct.ThrowIfCancellationRequested();
            try { await w.Value(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { lanneren.Core.LiveTraceLog.Log("fpsboost", "restore " + w.Key + ": " + ex.Message); }
        }
    }
}
