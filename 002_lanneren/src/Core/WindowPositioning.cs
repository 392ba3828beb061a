using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using lanneren.Engine.Windows;

namespace lanneren.Core;

/// <summary>Moves an app's windows onto a monitor (1-based number, as the tray settings store it).</summary>
internal static class WindowPositioning
{
    private const uint SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010, SWP_NOSIZE = 0x0001;
    private const int SW_RESTORE = 9;

    [DllImport("user32.dll")] private static extern bool SetWindowPos(nint hWnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int cmd);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);

    /// <summary>Moves the process's main window to the top-left of the monitor's work area.</summary>
    public static void MoveProcessByMonitor(Process process, string monitorNumber)
    {
        if (!int.TryParse(monitorNumber, out var index)) return;
        var area = TrayMonitorPlacementHelper.GetPlacementBounds(TrayMonitorPlacementHelper.GetScreen(index), true);
        process.Refresh();
        MoveWindow(process.MainWindowHandle, area, false);
    }

    /// <summary>Places a window in an area: moved to its corner, or also sized to it.</summary>
    public static void MoveWindow(nint hwnd, Rectangle area, bool resize)
    {
        if (hwnd == nint.Zero || area.IsEmpty) return;
        if (IsIconic(hwnd)) ShowWindow(hwnd, SW_RESTORE);
        SetWindowPos(hwnd, nint.Zero, area.X, area.Y, area.Width, area.Height, SWP_NOZORDER | SWP_NOACTIVATE | (resize ? 0 : SWP_NOSIZE));
    }

    /// <summary>For 10 seconds, moves each new window of the process (a pid not in preExistingPids) to the monitor.</summary>
    public static async Task MoveNewWindowsAsync(string processName, string monitorNumber, HashSet<int> preExistingPids)
    {
        var moved = new HashSet<int>(preExistingPids);
        for (int i = 0; i < 20; i++)
        {
            foreach (var p in Process.GetProcessesByName(processName))
                if (p.MainWindowHandle != nint.Zero && moved.Add(p.Id))
                    MoveProcessByMonitor(p, monitorNumber);
            await Task.Delay(500).ConfigureAwait(false);
        }
    }
}
