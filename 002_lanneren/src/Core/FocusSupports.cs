using System.Runtime.InteropServices;

namespace lanneren.Core;

/// <summary>Extended-style bits that keep a window from being activated.</summary>
public static class ExplorerFocusSupports
{
    /// <summary>WS_EX_NOACTIVATE: the bit cleared before the PRO session hands focus to the shell.</summary>
    public const long BlockActivationOnLongpath = 0x08000000L;
}

/// <summary>Window-style helpers for giving the Explorer shell focus back.</summary>
public static class FocusSupports
{
    private const int GWL_EXSTYLE = -20;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

    /// <summary>
    /// Clears the given blocking bits from the window's extended style so it can take focus.
    /// When the previous attempt already did so, nothing is written again.
    /// </summary>
    public static void RestoreWindowLongPtr(IntPtr hwnd, long blockingBits, bool previousAttemptAlreadyFocusingExplorer)
    {
        if (hwnd == IntPtr.Zero || previousAttemptAlreadyFocusingExplorer || !OperatingSystem.IsWindows()) return;
        long ex = GetWindowLongPtr(hwnd, GWL_EXSTYLE);
        if ((ex & blockingBits) != 0) SetWindowLongPtr(hwnd, GWL_EXSTYLE, (nint)(ex & ~blockingBits));
    }
}
