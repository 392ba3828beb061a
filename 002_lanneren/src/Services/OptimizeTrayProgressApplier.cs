using System.Runtime.InteropServices;

namespace lanneren.Services;

/// <summary>
/// Changes to the optimizer's tray progress toast (open, update, close). The toast must not take
/// the user's window away: the window in the foreground before the change is put back in front
/// when the change moved it. A failing change is dropped (the toast is only a display).
/// </summary>
internal static class OptimizeTrayProgressApplier
{
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(nint hWnd);

    public static void MutateSessionAndRestoreShell(Action mutate)
    {
        nint before = OperatingSystem.IsWindows() ? GetForegroundWindow() : 0;
        try
        {
            mutate();
        }
        catch (Exception ex)
        {
            lanneren.Core.LiveTraceLog.Log("tray", "progress toast: " + ex.Message);
        }
        if (before != 0 && GetForegroundWindow() != before)
            SetForegroundWindow(before);
    }
}
