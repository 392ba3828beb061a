using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI;

namespace lanneren.Views;

// One line of the FPS history list, with its figures as ready-made text.
public sealed class FpsHistoryItem
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Meta { get; init; } = "";
    public string AvgText { get; init; } = "";
    public string LowText { get; init; } = "";
    public string Note { get; init; } = "";
    public string KeepText { get; init; } = "";
    public bool Viewing { get; init; }
    public bool HasNote { get; init; }
    /// <summary>
    /// Unlike the string properties, which default to "", this has no initializer and is null
    /// unless set.
    /// </summary>
    public Brush CardBrush { get; init; }
}
