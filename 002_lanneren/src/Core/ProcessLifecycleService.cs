using System.Diagnostics;

namespace lanneren.Core;

/// <summary>Waits for launched processes to reach a state.</summary>
internal static class ProcessLifecycleService
{
    private static readonly string[] SteamVrProcesses = { "vrmonitor", "vrcompositor", "vrserver" };

    /// <summary>Waits until SteamVR has taken over (one of its runtime processes runs) or the timeout passes; true when it did.</summary>
    public static async Task<bool> WaitForAnySteamVrHandoffAsync(TimeSpan timeout)
    {
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < timeout)
        {
            foreach (var name in SteamVrProcesses)
                if (Process.GetProcessesByName(name).Length > 0) return true;
            await Task.Delay(500).ConfigureAwait(false);
        }
        return false;
    }
}
