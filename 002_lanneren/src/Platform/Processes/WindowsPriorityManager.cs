using System.Runtime.InteropServices;
using lanneren.Engine;

namespace lanneren.Platform.Processes;

/// <summary>
/// Process priority once the Pro master switch is on: with the Pro "Game priority" option on, the
/// process in the foreground (the game being played) gets the saved priority level. Other
/// processes, this app itself and non-Windows systems are left alone.
/// </summary>
internal static class WindowsPriorityManager
{
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    public static void OverrideForMasterOn()
    {
        if (!OperatingSystem.IsWindows()) return;
        if (Microsoft.UI.Xaml.Application.Current is not App app || !app.GamePriority_pro_onoff) return;
        var level = ProSessionEnhancements.ParsePriorityLevel(app.GamePriority_pro_level);
        if (level == System.Diagnostics.ProcessPriorityClass.Normal) return;
        try
        {
            var hwnd = GetForegroundWindow();
            if (hwnd == 0 || GetWindowThreadProcessId(hwnd, out var pid) == 0 || pid == 0 || pid == Environment.ProcessId) return;
            using var p = System.Diagnostics.Process.GetProcessById((int)pid);
            var name = p.ProcessName;
            if (app.GamePriorityExcludeProcesses.Any(x => string.Equals(Path.GetFileNameWithoutExtension(x), name, StringComparison.OrdinalIgnoreCase))) return;
            ProSessionEnhancements.TrySetProcessPriority(name + ".exe", level);
        }
        catch { }
    }
}
