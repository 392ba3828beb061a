/*
 * Pairs each shortcut command kind or URL browser mode with a display label, which starts empty
 * rather than null.
 */
namespace lanneren.Models;

public sealed class TrayShortcutCommandTypeOption
{
    public TrayShortcutCommandKind Kind { get; set; }
    public string Label { get; set; } = string.Empty;
}

public sealed class TrayUrlBrowserModeOption
{
    public TrayUrlBrowserMode Mode { get; set; }
    public string Label { get; set; } = string.Empty;
}
