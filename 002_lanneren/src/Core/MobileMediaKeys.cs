using System.Runtime.InteropServices;

namespace lanneren.Core;

/// <summary>
/// Sends global media-transport and volume virtual keys to the desktop as if a hardware
/// media keyboard pressed them, using `SendInput` with a down+up pair. The OS routes them
/// to whatever app currently owns media transport.
/// </summary>
internal static class MobileMediaKeys
{
    // Virtual-key codes.
    private const byte VkVolumeMute = 0xAD;
    private const byte VkVolumeDown = 0xAE;
    private const byte VkVolumeUp = 0xAF;
    private const byte VkMediaNext = 0xB0;
    private const byte VkMediaPrev = 0xB1;
    private const byte VkMediaStop = 0xB2;
    private const byte VkMediaPlayPause = 0xB3;

    // SendInput structs — the MOUSEINPUT member pads INPUT to the size Windows expects.
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint Type; public INPUTUNION Data; }

    [StructLayout(LayoutKind.Explicit)]
    private struct INPUTUNION
    {
        [FieldOffset(0)] public MOUSEINPUT Mouse;
        [FieldOffset(0)] public KEYBDINPUT Keyboard;
    }

    private struct KEYBDINPUT
    {
        public ushort Vk;
        public ushort Scan;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    private struct MOUSEINPUT
    {
        public int X; public int Y; public uint MouseData; public uint Flags;
        public uint Time; public nint ExtraInfo;
    }

    private const uint InputKeyboard = 1;
    private const uint KeyeventfExtendedkey = 0x0001;
    private const uint KeyeventfKeyup = 0x0002;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint uCode, uint uMapType);

    private const uint MapvkVkToVsc = 0;

    /// <summary>"up" | "down" | "mute" → true on success; error code on failure.</summary>
    public static bool Vol(string? dir, out string? error)
    {
        error = null;
        byte vk = (dir ?? "").Trim().ToLowerInvariant() switch
        {
            "up" => VkVolumeUp,
            "down" => VkVolumeDown,
            "mute" => VkVolumeMute,
            _ => 0,
        };
        // Zero is never a valid key here, so it marks an unmatched direction; null, empty and
        // whitespace input all end up here.
        if (vk == 0) { error = "bad_dir"; return false; }
        Tap(vk);
        return true;
    }

    /// <summary>"play" | "pause" | "playpause" | "next" | "prev" | "stop" → true; error code on failure.</summary>
    public static bool Key(string? key, out string? error)
    {
        error = null;
        // Matching ignores case and surrounding spaces. Play and pause share one toggle key, so
        // "pause" resumes playback that is already paused.
        byte vk = (key ?? "").Trim().ToLowerInvariant() switch
        {
            "play" or "pause" or "playpause" => VkMediaPlayPause,
            "next" => VkMediaNext,
            "prev" or "previous" => VkMediaPrev,
            "stop" => VkMediaStop,
            _ => 0,
        };
        // Nothing is sent when the command is unknown.
        if (vk == 0) { error = "bad_key"; return false; }
        Tap(vk);
        return true;
    }

    // KEYBDINPUT carries both a virtual-key code and a scan code; both are set, together with
    // KEYEVENTF_EXTENDEDKEY, so the key is identified the same way by either path.
    private static void Tap(byte vk)
    {
        // A result of 0 means no scan code mapping exists; the virtual-key code alone then
        // identifies the key.
        ushort scan = (ushort)MapVirtualKey(vk, MapvkVkToVsc);
        var down = new INPUT { Type = InputKeyboard, Data = new INPUTUNION { Keyboard = new KEYBDINPUT { Vk = vk, Scan = scan, Flags = KeyeventfExtendedkey } } };
        // The copy shares Vk, Scan and ExtraInfo with the down event; only the flags differ,
        // adding KEYEVENTF_KEYUP so the key is released.
        var up = down; up.Data.Keyboard.Flags = KeyeventfExtendedkey | KeyeventfKeyup;
        // Both events go in one call so nothing else is injected between press and release. cbSize
        // must be the full INPUT size, which includes the larger MOUSEINPUT member of the union.
        // The return count is not checked, so a blocked injection fails silently.
        SendInput(2, new[] { down, up }, Marshal.SizeOf<INPUT>());
    }
}
