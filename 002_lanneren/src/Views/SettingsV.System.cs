using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace lanneren.Views;

// Settings page members its parts call under other names or that only their callers name.
public sealed partial class SettingsV
{
    /// <summary>One bar of a theme tile's miniature: full width, or widthFactor of a 60 px line.</summary>
    private static Border MiniLine(Brush brush, double height = 3, double widthFactor = 1)
        => new Border
        {
            Background = brush,
            Height = height,
            CornerRadius = new CornerRadius(height / 2),
            Margin = new Thickness(4, 0, 4, 0),
            HorizontalAlignment = widthFactor >= 1 ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            Width = widthFactor >= 1 ? double.NaN : 60 * widthFactor,
        };

    private Task PaintBadgePreviewAsync(int mode) => RefreshBadgePreviewAsync(mode);

    private sealed record PickerRow(CheckBox Check, string Content);

    /// <summary>
    /// The profile-switch form of the section picker: rows carry their box and section id. With
    /// enableMissing every section stays selectable; without it, PRO sections lock without PRO.
    /// </summary>
    private static (StackPanel Panel, List<PickerRow> Rows) SectionPicker(
        IReadOnlyList<string> sections, IEnumerable<string> ticked, bool enableMissing)
    {
        var (panel, boxes) = SectionPicker((IEnumerable<string>)sections, ticked, lockProWithoutPro: !enableMissing);
        return (panel, boxes.Select(b => new PickerRow(b.box, b.id)).ToList());
    }
}
