using System.Runtime.InteropServices;

namespace lanneren.Views;

// Win32 calls the card makes: pointer hold and blank cursors, picture-in-picture click-through,
// process memory and efficiency mode, and window walks.
public sealed partial class OverlayWebCard
{
    private const int GwlStyle = -16, GwlExStyle = -20;
    private const long WsChild = 0x40000000L, WsExLayered = 0x80000L, WsExTransparent = 0x20L;
    // The 32-bit forms the picture-in-picture pass uses.
    private const int GwlExstyle = -20, Transparent = 0x20;
    private const uint LwaAlpha = 2;

    /// <summary>Subclass on the page's child windows while the pointer is hidden: WM_SETCURSOR gets no
    /// shape, everything else goes on unchanged.</summary>
    private static readonly SubclassProc BlankCursorProc = (hwnd, msg, wParam, lParam, id, data) =>
    {
        if (msg == 0x20) { SetCursor(nint.Zero); return 1; }
        return DefSubclassProc(hwnd, msg, wParam, lParam);
    };

    [DllImport("user32.dll")] private static extern bool ClipCursor(ref RectInt rect);
    [DllImport("user32.dll")] private static extern bool ClipCursor(nint rect);
    [DllImport("user32.dll")] private static extern nint SetCursor(nint cursor);
    [DllImport("user32.dll")] private static extern int ShowCursor(bool show);
    [DllImport("user32.dll", SetLastError = true)] private static extern nint CreateCursor(nint instance, int hotX, int hotY, int width, int height, byte[] andPlane, byte[] xorPlane);
    [DllImport("user32.dll")] private static extern bool DestroyCursor(nint cursor);
    [DllImport("user32.dll")] private static extern bool SetSystemCursor(nint cursor, int id);
    [DllImport("user32.dll")] private static extern bool SystemParametersInfo(uint action, uint param, nint data, uint winIni);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] private static extern nint GetWindowLongPtr(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);
    [DllImport("user32.dll")] private static extern int GetWindowLongW(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLongW(nint hwnd, int index, int value);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextW(nint hwnd, System.Text.StringBuilder text, int max);
    [DllImport("user32.dll")] private static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out RectInt rect);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(nint hwnd, ref PointInt point);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc proc, nint data);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(nint parent, EnumChildProc proc, nint data);
    [DllImport("user32.dll")] private static extern nint SetWinEventHook(uint min, uint max, nint module, WinEventProc proc, uint pid, uint thread, uint flags);
    [DllImport("comctl32.dll")] private static extern bool SetWindowSubclass(nint hwnd, SubclassProc proc, nuint id, nint data);
    [DllImport("comctl32.dll")] private static extern bool RemoveWindowSubclass(nint hwnd, SubclassProc proc, nuint id);
    [DllImport("comctl32.dll")] private static extern nint DefSubclassProc(nint hwnd, uint msg, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll")] private static extern bool SetProcessInformation(nint process, int infoClass, ref PowerThrottling info, int size);
    [DllImport("psapi.dll")] private static extern bool GetProcessMemoryInfo(nint process, out MemoryCounters counters, uint size);

    private static uint GetWindowPid(nint hwnd) { GetWindowThreadProcessId(hwnd, out uint pid); return pid; }

    private static string GetWindowTitle(nint hwnd)
    {
        var text = new System.Text.StringBuilder(256);
        return GetWindowTextW(hwnd, text, text.Capacity) > 0 ? text.ToString() : "";
    }
}
