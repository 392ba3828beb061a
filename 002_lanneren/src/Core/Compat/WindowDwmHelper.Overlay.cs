namespace lanneren.Core.Compat;

public static partial class WindowDwmHelper
{
    /// <summary>Seats a window in the overlay band over the game: owned by the game, and just under
    /// the first foreign window above it (above = 0: only the owner is set).</summary>
    public static void SeatUnder(nint hwnd, nint gameHwnd, nint above)
    {
        if (hwnd == 0 || gameHwnd == 0) return;
        SetWindowLongPtr(hwnd, -8 /* GWLP_HWNDPARENT */, gameHwnd);
        if (above != 0)
            SetWindowPos(hwnd, above, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
    }
}
