namespace lanneren.Core;

/// <summary>Whether this process runs elevated (the same check the task scheduler helper makes).</summary>
internal static class AdminElevationHelper
{
    public static bool IsRunningAsAdmin()
    {
        try { return TaskSchedulerHelper.IsRunningAsAdmin(); }
        catch (Exception) { return false; }
    }
}
