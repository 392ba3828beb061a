using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using lanneren.Core;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Windows.UI.Core;

namespace lanneren.Services;

/// <summary>One global hotkey (RegisterHotKey) on its own message thread, like DisplayPanicKey.
/// Dispose unregisters it.</summary>
internal sealed class OverlayHotkey : IDisposable
{
    private const uint ModNoRepeat = 0x4000, WmHotkey = 0x0312, WmQuit = 0x0012, WmUser = 0x0400;

    private readonly int _id;
    private readonly uint _mods, _vk;
    private readonly Action _pressed;
    private readonly Thread _thread;
    private readonly ManualResetEventSlim _ready = new();
    private uint _threadId;
    private bool _registered;
    private int _disposed;

    private OverlayHotkey(string name, int id, uint mods, uint vk, Action pressed)
    {
        _id = id; _mods = mods; _vk = vk; _pressed = pressed;
        _thread = new Thread(Loop) { IsBackground = true, Name = name };
    }

    public bool Registered => _registered;

    internal static OverlayHotkey Start(string name, int id, uint mods, uint vk, Action pressed)
    {
        var k = new OverlayHotkey(name, id, mods, vk, pressed);
        k._thread.Start();
        k._ready.Wait(TimeSpan.FromSeconds(3));
        return k;
    }

    private void Loop()
    {
        try
        {
            _threadId = GetCurrentThreadId();
            PeekMessage(out _, IntPtr.Zero, WmUser, WmUser, 0);
            _registered = RegisterHotKey(IntPtr.Zero, _id, _mods | ModNoRepeat, _vk);
            if (!_registered)
                CrashProbe.Line("HOTKEY " + _thread.Name + " not registered err=" + Marshal.GetLastWin32Error());
        }
        finally { _ready.Set(); }
        try
        {
            while (GetMessage(out MSG m, IntPtr.Zero, 0, 0) > 0)
            {
                if (m.message == WmHotkey && m.wParam.ToInt32() == _id)
                {
                    try { _pressed(); }
                    catch (Exception ex) { CrashProbe.Fail("HOTKEY " + _thread.Name, ex); }
                }
            }
        }
        finally
        {
            if (_registered) UnregisterHotKey(IntPtr.Zero, _id);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (_threadId != 0)
            PostThreadMessage(_threadId, WmQuit, IntPtr.Zero, IntPtr.Zero);
        _thread.Join(TimeSpan.FromSeconds(2));
        _ready.Dispose();
    }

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

/// <summary>Hotkey text as stored in the settings: "-" is no hotkey, otherwise modifiers and a key
/// joined by '+' ("Alt+G", "Ctrl+Shift+F5"; an older "CUST:" prefix is accepted).</summary>
internal static class OverlayHotkeyCombo
{
    internal const uint ModAlt = 0x1, ModCtrl = 0x2, ModShift = 0x4, ModWin = 0x8;

    private static readonly Dictionary<uint, string> Named = new()
    {
        [0x08] = "Backspace", [0x09] = "Tab", [0x0D] = "Enter", [0x13] = "Pause", [0x20] = "Space",
        [0x21] = "PageUp", [0x22] = "PageDown", [0x23] = "End", [0x24] = "Home",
        [0x25] = "Left", [0x26] = "Up", [0x27] = "Right", [0x28] = "Down",
        [0x2C] = "PrintScreen", [0x2D] = "Insert", [0x2E] = "Delete",
        [0x6A] = "Multiply", [0x6B] = "Add", [0x6D] = "Subtract", [0x6E] = "Decimal", [0x6F] = "Divide",
        [0xBA] = ";", [0xBB] = "=", [0xBC] = ",", [0xBD] = "-", [0xBE] = ".", [0xBF] = "/",
        [0xC0] = "`", [0xDB] = "[", [0xDC] = "\\", [0xDD] = "]", [0xDE] = "'",
    };

    public static bool IsOff(string stored) => (stored ?? "").Trim() == "-";

    /// <summary>A stored value that parses (or "-") is kept in its canonical form; anything else
    /// gives the fallback.</summary>
    public static string Keep(string stored, string fallback)
    {
        if (IsOff(stored)) return "-";
        return TryParse(stored, out uint mods, out uint vk) ? Format(mods, vk) : fallback;
    }

    /// <summary>Canonical text of the stored combo, else of the fallback, else the fallback as given.</summary>
    public static string Display(string stored, string fallback)
    {
        if (TryParse(stored, out uint mods, out uint vk)) return Format(mods, vk);
        return TryParse(fallback, out mods, out vk) ? Format(mods, vk) : fallback ?? "";
    }

    /// <summary>Text for the UI: "-" for no hotkey, else the combo in effect.</summary>
    public static string Shown(string stored, string fallback) => IsOff(stored) ? "-" : Display(stored, fallback);

    public static string ClearTip() => LangExtension.Get("overlay_hotkey_clear", "Usuń skrót");

    public static bool TryParse(string text, out uint mods, out uint vk)
    {
        mods = 0; vk = 0;
        string s = (text ?? "").Trim();
        if (s.StartsWith("CUST:", StringComparison.OrdinalIgnoreCase)) s = s[5..];
        if (s.Length == 0 || s == "-") return false;
        // A trailing "+" is the plus key only when written as "Add"; split keeps empty parts out.
        string[] parts = s.Split('+', StringSplitOptions.TrimEntries);
        for (int i = 0; i < parts.Length; i++)
        {
            string p = parts[i];
            if (p.Length == 0) return false;
            if (i < parts.Length - 1)
            {
                uint m = p.ToUpperInvariant() switch
                {
                    "CTRL" or "CONTROL" => ModCtrl,
                    "ALT" => ModAlt,
                    "SHIFT" => ModShift,
                    "WIN" => ModWin,
                    _ => 0
                };
                if (m == 0) return false;
                mods |= m;
            }
            else if (!TryKey(p, out vk)) return false;
        }
        return vk != 0;
    }

    public static string Format(uint mods, uint vk)
    {
        var bits = new List<string>(5);
        if ((mods & ModCtrl) != 0) bits.Add("Ctrl");
        if ((mods & ModAlt) != 0) bits.Add("Alt");
        if ((mods & ModShift) != 0) bits.Add("Shift");
        if ((mods & ModWin) != 0) bits.Add("Win");
        bits.Add(KeyName(vk));
        return string.Join("+", bits);
    }

    /// <summary>The combo of a key press in a capture box. A lone modifier is no combo, and a key
    /// without a modifier counts only for F1–F24.</summary>
    public static bool TryFromRouted(KeyRoutedEventArgs e, out uint mods, out uint vk)
    {
        mods = 0; vk = (uint)e.Key;
        if (vk is 0x10 or 0x11 or 0x12 or 0x5B or 0x5C or (>= 0xA0 and <= 0xA5)) { vk = 0; return false; }
        if (Down(VirtualKey.Control)) mods |= ModCtrl;
        if (Down(VirtualKey.Menu)) mods |= ModAlt;
        if (Down(VirtualKey.Shift)) mods |= ModShift;
        if (Down(VirtualKey.LeftWindows) || Down(VirtualKey.RightWindows)) mods |= ModWin;
        bool fKey = vk is >= 0x70 and <= 0x87;
        if (mods == 0 && !fKey) { vk = 0; return false; }
        return KeyName(vk).Length > 0;
    }

    /// <summary>Registers the stored combo (or the fallback when the stored one does not parse);
    /// null when the hotkey is switched off or neither parses.</summary>
    public static OverlayHotkey Start(string name, int id, string stored, string fallback, Action pressed)
    {
        if (IsOff(stored)) return null;
        if (!TryParse(stored, out uint mods, out uint vk) && !TryParse(fallback, out mods, out vk)) return null;
        return OverlayHotkey.Start(name, id, mods, vk, pressed);
    }

    private static bool Down(VirtualKey k) =>
        (InputKeyboardSource.GetKeyStateForCurrentThread(k) & CoreVirtualKeyStates.Down) != 0;

    private static string KeyName(uint vk)
    {
        if (vk is >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39) return ((char)vk).ToString();
        if (vk is >= 0x70 and <= 0x87) return "F" + (vk - 0x6F).ToString(CultureInfo.InvariantCulture);
        if (vk is >= 0x60 and <= 0x69) return "Num" + (vk - 0x60).ToString(CultureInfo.InvariantCulture);
        return Named.TryGetValue(vk, out var n) ? n : "";
    }

    private static bool TryKey(string p, out uint vk)
    {
        vk = 0;
        if (p.Length == 1)
        {
            char c = char.ToUpperInvariant(p[0]);
            if (c is >= 'A' and <= 'Z' or >= '0' and <= '9') { vk = c; return true; }
        }
        if (p.Length is 2 or 3 && (p[0] == 'F' || p[0] == 'f') && int.TryParse(p[1..], NumberStyles.None, CultureInfo.InvariantCulture, out int f) && f is >= 1 and <= 24)
        { vk = (uint)(0x6F + f); return true; }
        if (p.StartsWith("Num", StringComparison.OrdinalIgnoreCase) && p.Length == 4 && char.IsAsciiDigit(p[3]))
        { vk = (uint)(0x60 + (p[3] - '0')); return true; }
        foreach (var kv in Named)
            if (kv.Value.Equals(p, StringComparison.OrdinalIgnoreCase)) { vk = kv.Key; return true; }
        return false;
    }
}
