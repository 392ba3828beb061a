namespace lanneren.Models;

public sealed partial class TrayDelay : TrayItemBase
{
    private int _delayMs;

    /// <summary>
    /// Display text with no unit conversion, so 1500 shows as "1500 ms".
    /// </summary>
    public string DelaySummary => $"{DelayMs} ms";
}
