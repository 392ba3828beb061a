using lanneren.Scripts.SystemOpt;

namespace lanneren.Scripts.Pro.PerfMode;

/// <summary>
/// Runs before a Basic pass changes power plans and services: records the power plan Windows has
/// active right now in the tweak log (TweakSnapshot), so the state before the optimizer is on file.
/// Off Windows it does nothing.
/// </summary>
internal static class WindowsPerformanceGuard
{
    public static Task BeforeOptimizeAsync()
    {
        if (!OperatingSystem.IsWindows())
            return Task.CompletedTask;
        return Task.Run(() =>
        {
            try
            {
                if (SysCmd.Run("powercfg", "/getactivescheme", out var output, 5000) == 0)
                    TweakSnapshot.Record("PowerPlan (before optimize)", output.Trim(), "");
            }
            catch { }
        });
    }
}
