using System.Runtime.InteropServices;
using Microsoft.UI.Xaml.Input;

namespace lanneren.Engine.Windows;

/// <summary>Screen pixels of the pointer behind a XAML pointer event, read from the system cursor.</summary>
internal static class PointerScreen
{
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);

    /// <summary>False when the cursor position cannot be read; the caller then works it out from the
    /// event's position in the window.</summary>
    public static bool Get(PointerRoutedEventArgs e, out int x, out int y)
    {
        x = y = 0;
        try
        {
            if (!GetCursorPos(out var p)) return false;
            x = p.X; y = p.Y;
            return true;
        }
        catch { return false; }
    }
}
