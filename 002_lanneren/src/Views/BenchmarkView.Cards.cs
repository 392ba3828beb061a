using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Views;

// The test cards the constructor builds, and the run choices StartModeAsync / OnModeClick read.
public sealed partial class BenchmarkView
{
    /// <summary>The modes offered as cards, in page order (ModeName/ModeIcon give title and icon).</summary>
    static readonly string[] CardModes = ["quick", "cpu", "ram", "gpu", "arena", "arena2", "arena-gpu", "stress-cpu", "stress-gpu", "stress-ram"];

    /// <summary>One button per mode in ModesPanel; its Tag is the mode OnModeClick starts.</summary>
    void BuildCards()
    {
        ModesPanel.Children.Clear();
        foreach (var mode in CardModes)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            row.Children.Add(IconTile(ModeIcon(mode), 36, "SwAccSoftBrush", "SwAccBrush"));
            row.Children.Add(new TextBlock { Text = ModeName(mode), VerticalAlignment = VerticalAlignment.Center });
            var card = new Button { Tag = mode, Content = row, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
            card.Click += OnModeClick;
            ModesPanel.Children.Add(card);
        }
    }

    // The page has no duration or RAM-profile picker, so no choice is made here: a stress run
    // then takes its 5 minutes (StartModeAsync), an arena its own length, RAM stress no profile.
    int? SelectedMinutes() => null;
    int? SelectedArenaMinutes() => null;
    string SelectedRamProfile() => null;
}
