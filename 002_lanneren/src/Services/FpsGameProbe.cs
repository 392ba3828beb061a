using System.Diagnostics;
using System.Runtime.InteropServices;

namespace lanneren.Services;

/// <summary>How FpsGameProbe.TryFind picks its target: Auto takes a game (a name on the detect
/// list, or a window covering its monitor); ForceForeground takes whatever is in front.</summary>
internal enum FpsFindMode { Auto, ForceForeground }

/// <summary>Finds the game to measure or draw over: window and process look-ups for the FPS
/// session, the overlay and the RAM cleaner.</summary>
internal static partial class FpsGameProbe
{
    private static readonly object Sync = new();
    // pid -> exe name, for processes already seen; ForgetKnown drops it when the detect list changes.
    private static readonly Dictionary<int, string> Known = new();

    public static nint ForegroundHwnd() => GetForegroundWindow();

    public static uint WindowPid(nint hwnd) =>
        hwnd != 0 && GetWindowThreadProcessId(hwnd, out uint pid) != 0 ? pid : 0;

    public static bool IsMinimized(nint hwnd) => hwnd != 0 && IsIconic(hwnd);

    public static void ForgetKnown()
    {
        lock (Sync) Known.Clear();
    }

    /// <summary>"game.exe" of a live process, or "" when it cannot be opened.</summary>
    public static string TrySnapshotExeName(int pid)
    {
        if (pid <= 4) return "";
        lock (Sync) if (Known.TryGetValue(pid, out var known)) return known;
        try
        {
            using var p = Process.GetProcessById(pid);
            string name = p.ProcessName + ".exe";
            lock (Sync) Known[pid] = name;
            return name;
        }
        catch { return ""; }
    }

    public static bool IsStillAlive(int pid)
    {
        if (pid <= 4) return false;
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch { return false; }
    }

    /// <summary>Every live process with the same exe name as <paramref name="name"/>, <paramref name="pid"/> first.</summary>
    public static int[] PidsNamed(string name, int pid)
    {
        var list = new List<int>();
        if (pid > 0) list.Add(pid);
        string bare = Path.GetFileNameWithoutExtension(name ?? "");
        if (bare.Length == 0) return list.ToArray();
        foreach (var p in Process.GetProcessesByName(bare))
        {
            using (p) if (p.Id != pid) list.Add(p.Id);
        }
        return list.ToArray();
    }

    /// <summary>Live processes whose name is on the detect list.</summary>
    public static int[] PidsKnownGames()
    {
        var list = new List<int>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                if (p.Id > 4 && FpsDetectList.Has(p.ProcessName + ".exe")) list.Add(p.Id);
            }
        }
        return list.ToArray();
    }

    public static bool TryFind(out int pid, out string name, FpsFindMode mode)
    {
        pid = 0; name = "";
        nint fg = GetForegroundWindow();
        int fgPid = (int)WindowPid(fg);
        string fgName = TrySnapshotExeName(fgPid);
        if (fgName.Length > 0 && fgPid != Environment.ProcessId && !IsShell(fgName)
            && (mode == FpsFindMode.ForceForeground || FpsDetectList.Has(fgName) || IsCoveringMonitor(fg)))
        {
            pid = fgPid; name = fgName;
            return true;
        }
        if (mode == FpsFindMode.ForceForeground) return false;
        // Auto also takes a listed game that runs behind another window.
        var known = PidsKnownGames();
        if (known.Length == 0) return false;
        pid = known[0]; name = TrySnapshotExeName(pid);
        return name.Length > 0;
    }

    /// <summary>The game window in front: a listed game or a window covering its monitor.</summary>
    public static nint TryGetGameHwnd()
    {
        nint fg = GetForegroundWindow();
        if (fg == 0 || IsIconic(fg)) return 0;
        int pid = (int)WindowPid(fg);
        if (pid == Environment.ProcessId) return 0;
        string name = TrySnapshotExeName(pid);
        if (name.Length == 0 || IsShell(name)) return 0;
        return FpsDetectList.Has(name) || IsCoveringMonitor(fg) ? fg : 0;
    }

    /// <summary>The window to draw over: the game in front, else the current one while it still stands.</summary>
    public static nint TryGetOverlayTargetHwnd(nint current)
    {
        nint game = TryGetGameHwnd();
        if (game != 0) return game;
        return current != 0 && IsWindow(current) && IsWindowVisible(current) && !IsIconic(current) ? current : 0;
    }

    /// <summary>The biggest visible window of a process.</summary>
    public static nint TryFindVisibleHwnd(int pid)
    {
        nint best = 0; long bestArea = 0;
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h) || IsIconic(h) || WindowPid(h) != pid || !GetWindowRect(h, out var r)) return true;
            long area = (long)(r.Right - r.Left) * (r.Bottom - r.Top);
            if (area > bestArea) { bestArea = area; best = h; }
            return true;
        }, 0);
        return best;
    }

    /// <summary>The client area in screen pixels.</summary>
    public static bool TryGetClientBounds(nint hwnd, out int x, out int y, out int w, out int h)
    {
        x = y = w = h = 0;
        if (hwnd == 0 || !GetClientRect(hwnd, out var r)) return false;
        var p = new Point();
        if (!ClientToScreen(hwnd, ref p)) return false;
        x = p.X; y = p.Y; w = r.Right - r.Left; h = r.Bottom - r.Top;
        return w > 0 && h > 0;
    }

    /// <summary>The client area of a game window that is up (not minimised).</summary>
    public static bool TryGetGameClient(nint hwnd, out int x, out int y, out int w, out int h)
    {
        x = y = w = h = 0;
        return hwnd != 0 && IsWindow(hwnd) && !IsIconic(hwnd) && TryGetClientBounds(hwnd, out x, out y, out w, out h);
    }

    /// <summary>True when the window covers the whole monitor it sits on (fullscreen or borderless).</summary>
    public static bool IsCoveringMonitor(nint hwnd)
    {
        if (hwnd == 0 || !GetWindowRect(hwnd, out var r)) return false;
        nint mon = MonitorFromWindow(hwnd, 2);
        var mi = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        if (mon == 0 || !GetMonitorInfo(mon, ref mi)) return false;
        return r.Left <= mi.Monitor.Left && r.Top <= mi.Monitor.Top
            && r.Right >= mi.Monitor.Right && r.Bottom >= mi.Monitor.Bottom;
    }

    private static bool IsShell(string exe) =>
        exe.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase)
        || exe.Equals("ShellExperienceHost.exe", StringComparison.OrdinalIgnoreCase)
        || exe.Equals("SearchHost.exe", StringComparison.OrdinalIgnoreCase)
        || exe.Equals("StartMenuExperienceHost.exe", StringComparison.OrdinalIgnoreCase);

    [StructLayout(LayoutKind.Sequential)] private struct Rect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct Point { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct MonitorInfo { public int Size; public Rect Monitor, Work; public uint Flags; }
    private delegate bool EnumProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc proc, nint lParam);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hwnd, out Rect r);
    [DllImport("user32.dll")] private static extern bool GetClientRect(nint hwnd, out Rect r);
    [DllImport("user32.dll")] private static extern bool ClientToScreen(nint hwnd, ref Point p);
    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint mon, ref MonitorInfo mi);
}
