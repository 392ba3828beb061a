using System.Runtime.InteropServices;

namespace lanneren.Core;

/// <summary>
/// Pointer of the desktop view: mouse buttons the phone holds down. Reset lets go of every held
/// button, so a dropped view never leaves a button pressed on the PC.
/// </summary>
internal static class MobileDeskPtr
{
    private const uint LeftUp = 0x0004, RightUp = 0x0010, MiddleUp = 0x0040;
    private static readonly object Sync = new();
    private static readonly HashSet<uint> Held = new();

    [DllImport("user32.dll")]
    private static extern void mouse_event(uint flags, int dx, int dy, uint data, nint extra);

    public static void Reset()
    {
        uint[] up;
        lock (Sync)
        {
            up = Held.ToArray();
            Held.Clear();
        }
        foreach (var flag in up)
            if (flag is LeftUp or RightUp or MiddleUp) mouse_event(flag, 0, 0, 0, 0);
    }
}
