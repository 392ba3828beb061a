namespace lanneren.Core;

/// <summary>Checks the Tools page makes before it starts a tool that needs administrator rights.</summary>
internal static class ToolRunner
{
    /// <summary>True when the app runs elevated (read off the UI thread).</summary>
    public static Task<bool> IsAdminAsync() => Task.Run(AdminElevationHelper.IsRunningAsAdmin);
}
