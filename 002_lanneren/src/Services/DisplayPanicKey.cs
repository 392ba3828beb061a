/*
 * Registers a global Ctrl+Alt+Shift+Backspace hotkey on a dedicated background thread and invokes
 * a callback each time it is pressed. Start launches the thread and waits up to three seconds for
 * registration, so Registered is normally settled when Start returns. The thread runs its own
 * message loop because a hotkey registered with no window is delivered to the registering thread's
 * queue. Dispose posts WM_QUIT to that thread, which ends the loop, unregisters the hotkey on the
 * same thread and lets Join return.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using lanneren.Core;

namespace lanneren.Services;

internal sealed class DisplayPanicKey : IDisposable
{
    /// <summary>
    /// Decoded once at type initialization by Unmask from the paired arrays; the hotkey
    /// registration does not use this text.
    /// </summary>
    public static readonly string ComboText = Unmask(
        new uint[]{ 350305342, 196973053, 1090775621, 1507936031, 720921332, 1466969326, 314418634, 341186559, 1229358406, 1895521186, 1743330572, 464269786, 807800228, 635062386, 1633937676, 381541567, 1148763534, 2115221917, 1818398460, 1065116109, 262551440, 113248980, 1169469508, 424362312 },
        new uint[]{ 350305405, 196972937, 1090775607, 1507936115, 720921311, 1466969263, 314418598, 341186443, 1229358445, 1895521265, 1743330660, 464269747, 807800258, 635062278, 1633937703, 381541629, 1148763631, 2115222014, 1818398359, 1065116094, 262551520, 113248949, 1169469479, 424362285 }
    );
    /// <summary>
    /// Win32 modifier flags and the Backspace key code; MOD_NOREPEAT stops a held combination from
    /// firing repeatedly.
    /// </summary>
    private const uint ModAlt = 0x1, ModControl = 0x2, ModShift = 0x4, ModNoRepeat = 0x4000, VkBack = 0x08;
    private const int HotkeyId = 0x5E71; // app-local id, well under MAXINTATOM
    private const uint WmHotkey = 0x0312, WmQuit = 0x0012, WmUser = 0x0400;

    private readonly Action _pressed;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _ready = new();
    /// <summary>
    /// Set by the loop thread. While it is zero, Dispose cannot post a quit message and only waits
    /// on Join.
    /// </summary>
    private uint _threadId;
    /// <summary>
    /// Written on the loop thread before _ready is set, so callers after Start see the final value
    /// unless the three-second wait timed out.
    /// </summary>
    private bool _registered;
    /// <summary>
    /// 0 or 1, swapped atomically so Dispose runs only once.
    /// </summary>
    private int _disposed;

    private DisplayPanicKey(Action pressed)
    {
        _pressed = pressed;
        _thread = new Thread(Loop) { IsBackground = true, Name = "SW display panic key" };
    }

    public bool Registered => _registered;

    public static DisplayPanicKey Start(Action pressed)
    {
        var k = new DisplayPanicKey(pressed);
        k._thread.Start();
        // A timed-out wait is not reported; the instance is returned even if registration is still
        // pending.
        k._ready.Wait(TimeSpan.FromSeconds(3));
        return k;
    }

    private void Loop()
    {
        try
        {
            _threadId = GetCurrentThreadId();
            // Create the queue before advertising readiness: PostThreadMessage from
            // the UI thread before a thread has a message queue fails silently.
            PeekMessage(out _, IntPtr.Zero, WmUser, WmUser, 0);
            // With a null window, WM_HOTKEY is posted to this thread's queue, which is why the
            // loop below must run on this same thread.
            _registered = RegisterHotKey(IntPtr.Zero, HotkeyId,
                ModAlt | ModControl | ModShift | ModNoRepeat, VkBack);
            // A failure is only logged with the Win32 error. _ready is still set in the finally
            // block, so Start is released even if registration throws.
            if (!_registered)
                CrashProbe.Line("DISP OC panic key not registered err=" + Marshal.GetLastWin32Error());
        }
        finally { _ready.Set(); }

        try
        {
            // GetMessage returns 0 on WM_QUIT and -1 on error, and either one ends the loop.
            while (GetMessage(out MSG m, IntPtr.Zero, 0, 0) > 0)
            {
                if (m.message == WmHotkey && m.wParam.ToInt32() == HotkeyId)
                {
                    CrashProbe.Line("DISP OC panic key");
                    // The callback runs on this loop thread, not the UI thread. Its exceptions are
                    // logged so that one failure does not end the loop.
                    try { _pressed(); }
                    catch (Exception ex) { CrashProbe.Fail("DISP OC panic", ex); }
                }
            }
        }
        finally
        {
            // UnregisterHotKey must run on the thread that registered the hotkey, which is why it
            // is called here rather than in Dispose.
            if (_registered) UnregisterHotKey(IntPtr.Zero, HotkeyId);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (_threadId != 0)
            PostThreadMessage(_threadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
        // Join waits at most two seconds; _ready is disposed afterward even if the thread has not
        // exited.
        _thread.Join(TimeSpan.FromSeconds(2));
        _ready.Dispose();
    }

    /// <summary>
    /// Uses the same XOR decoding as AppearanceSetup.Unmask.
    /// </summary>
    private static string Unmask(uint[] data, uint[] key)
    {
        var chars = new char[data.Length];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = unchecked((char)(data[i] ^ key[i]));
        return new string(chars);
    }

    /// <summary>
    /// Must match the Win32 MSG layout field for field so GetMessage can fill it; the field order
    /// must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int ptX, ptY;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")] private static extern int GetMessage(out MSG msg, IntPtr hWnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool PeekMessage(out MSG msg, IntPtr hWnd, uint min, uint max, uint remove);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint threadId, uint msg, IntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
}
