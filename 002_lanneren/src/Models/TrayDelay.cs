/*
 * A non-group tray item that holds a delay in milliseconds and uses an empty default icon path.
 */
namespace lanneren.Models;

public sealed partial class TrayDelay : TrayItemBase
{
    private int _delayMs;

    public string DelaySummary => $"{DelayMs} ms";

    public override bool IsGroup => false;

    protected override string DefaultIconPath => string.Empty;

    public int DelayMs
    {
        get => _delayMs;
        set
        {
            if (_delayMs != value)
            {
                _delayMs = value;
                OnPropertyChanged(nameof(DelayMs));
                // DelaySummary is built from DelayMs, so it is re-notified too; for example, 500
                // shows as "500 ms".
                OnPropertyChanged(nameof(DelaySummary));
            }
        }
    }
}
