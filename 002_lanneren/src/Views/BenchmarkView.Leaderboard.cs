/*
 * Adds to BenchmarkView a private record that describes one benchmark card and a nested static
 * class of shared icon strings.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Text;

namespace lanneren.Views;

public sealed partial class BenchmarkView
{
    /// <summary>
    /// Record equality compares ChipKeys by array reference, so two specs with equal chip contents
    /// in separate arrays are not equal.
    /// </summary>
    private sealed record CardSpec(string Mode, string Icon, string TitleKey, string TextKey, string[] ChipKeys, string TimeKey, bool Stress);

    private static partial class RankIcons
    {
        /// <summary>
        /// These fields start as null and are mutable, so every reader sees whatever value was last
        /// assigned.
        /// </summary>
        public static string Trophy, Upload, Eye, Trash, User, Chart;
    }

}
