using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;

namespace lanneren.Services;

/// <summary>
/// Closes the tray menu on a mouse click outside it: a low-level mouse hook on the UI thread,
/// armed while the menu is open, that queues TrayContextMenuService.CloseAll for a button press
/// outside every open menu window.
/// </summary>
internal static class TrayMenuOutsideClickHook
{
    private const int WhMouseLl = 14;
    private const int WmLButtonDown = 0x0201, WmRButtonDown = 0x0204, WmMButtonDown = 0x0207;

    private static IntPtr _hook;
    private static LowLevelMouseProc? _proc;
    private static DispatcherQueue? _queue;

    /// <summary>Starts watching (once; a second Arm while armed does nothing).</summary>
    public static void Arm(DispatcherQueue queue)
    {
        if (_hook != IntPtr.Zero || queue == null) return;
        _queue = queue;
        _proc = OnMouse;
        _hook = SetWindowsHookEx(WhMouseLl, _proc, GetModuleHandle(null), 0);
    }

    /// <summary>Stops watching; safe to call when not armed.</summary>
    public static void Disarm()
    {
        var hook = _hook;
        _hook = IntPtr.Zero;
        if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
        _proc = null;
    }

    private static IntPtr OnMouse(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0)
        {
            int msg = wParam.ToInt32();
            if (msg is WmLButtonDown or WmRButtonDown or WmMButtonDown)
            {
                var info = Marshal.PtrToStructure<MsLlHookStruct>(lParam);
                if (!TrayContextMenuService.ContainsScreenPoint(info.X, info.Y))
                    _queue?.TryEnqueue(TrayContextMenuService.CloseAll);
            }
        }
        return CallNextHookEx(_hook, code, wParam, lParam);
    }

    private delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct MsLlHookStruct
    {
        public int X;
        public int Y;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelMouseProc lpfn, IntPtr hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);

    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? lpModuleName);
}
