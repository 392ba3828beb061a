using System.Text.Json.Nodes;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;

namespace lanneren.Views;

// The state that helpers of the pages take by ref (AddField, AddExtra, Push, AddPath, AddAnimation,
// PickText, GamesOptimizeCapsFlatten): the fields those helpers read and write.

public sealed partial class BenchmarkView
{
    private struct DetailsData
    {
        public List<(string, string)> list;
        public JsonObject hw;
        public List<string> fw;
    }

    private struct HistChips
    {
        public Panel sp;
        public int extra;
    }
}

public sealed partial class ConfiguratorView
{
    private struct Acc
    {
        public List<Change> list;
    }

    private struct DrawCtx
    {
        public Canvas c;
    }
}

public sealed partial class ToolsView
{
    private struct xg
    {
        public EasingFunctionBase ease;
        public Storyboard story;
    }

    private struct wo
    {
        public bool pl;
    }
}

public sealed partial class OptimizeAppsV
{
    private struct OptimizableAppsCaps
    {
        public HashSet<string> set;
    }
}
