using System.Runtime.InteropServices;

namespace lanneren.Services;

/// <summary>
/// While a seek run measures, the mouse is kept inside the game window, so a stray move to a
/// second screen cannot take the focus from the game mid-sample. Release frees it.
/// </summary>
internal static class SeekMouseHold
{
    private static bool _held;

    public static void Install()
    {
        try
        {
            nint fg = GetForegroundWindow();
            if (fg == nint.Zero || !GetWindowRect(fg, out var r)) return;
            _held = ClipCursor(ref r);
        }
        catch { }
    }

    public static void Release()
    {
        if (!_held) return;
        _held = false;
        try { ClipCursor(nint.Zero); } catch { }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hWnd, out RECT rect);
    [DllImport("user32.dll")] private static extern bool ClipCursor(ref RECT rect);
    [DllImport("user32.dll", EntryPoint = "ClipCursor")] private static extern bool ClipCursor(nint rect);
}
