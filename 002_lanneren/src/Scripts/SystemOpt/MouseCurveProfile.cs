namespace lanneren.Scripts.SystemOpt
{
    /// <summary>The pointer curve the mouse step writes: Windows' default (Enhanced pointer
    /// precision on), a raw 1:1 curve, Windows' linear curve, or curves tuned for high or low DPI.</summary>
    public enum MouseCurveProfile
    {
        Enhanced,
        Raw,
        WindowsLinear,
        HighDpi,
        LowDpi
    }
}
