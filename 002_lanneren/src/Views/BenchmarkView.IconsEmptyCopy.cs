using CommunityToolkit.WinUI.Media;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.Interactions;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.Storage;

namespace lanneren.Views;

/// <summary>
/// Displays benchmark tests that users can run to measure system performance
/// </summary>
public sealed partial class BenchmarkView : UserControl
{
    /// <summary>
    /// Icon strings for the benchmark categories.
    /// CPU, RAM, GPU, Web, Pulse, Shield, Clock, Crosshair, FlyCam, Tree.
    /// </summary>
    private static class Icons
    {
        /// <summary>
        /// Each glyph is a compile-time constant private to this view, so changing one affects only
        /// this screen. Keep exactly one constant per category, in the same order as the list in
        /// the summary above.
        /// </summary>
        public const string Cpu = "";
        public const string Ram = "";
        public const string Gpu = "";
        public const string Web = "";
        public const string Pulse = "";
        public const string Shield = "";
        public const string Clock = "";
        public const string Crosshair = "";
        public const string FlyCam = "";
        public const string Tree = "";
    }
}
