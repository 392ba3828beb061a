namespace lanneren.Services;

/// <summary>The window the user pinned the overlay onto by hand (when detection did not take it).</summary>
internal static class OverlayManualTarget
{
    private static nint _hwnd;

    public static bool Is(nint hwnd) => hwnd != 0 && hwnd == Volatile.Read(ref _hwnd);

    public static void Pin(nint hwnd) => Volatile.Write(ref _hwnd, hwnd);

    public static void Clear() => Volatile.Write(ref _hwnd, 0);
}

/// <summary>What the manual PRO chip draws: held or not, its status line, and whether it is revealed.</summary>
internal readonly record struct OverlayManualProView(bool Held, string Line, bool Reveal);
