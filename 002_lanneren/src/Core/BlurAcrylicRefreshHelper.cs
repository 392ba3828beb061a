using System.Runtime.CompilerServices;
using CommunityToolkit.WinUI.Media;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace lanneren.Core;

/// <summary>
/// The acrylic (composition effect) backgrounds under an element: a refresh re-attaches each one
/// so it samples the current layout again; disabling takes them off while the window is hidden and
/// enabling puts them back.
/// </summary>
public static class BlurAcrylicRefreshHelper
{
    // Brushes taken off by SetEnabledInTree(false), per element, until they are put back.
    private static readonly ConditionalWeakTable<DependencyObject, Brush> Parked = new();

    /// <summary>Refreshes the acrylic under <paramref name="root"/> once the current layout pass is done.</summary>
    public static void ScheduleRefresh(FrameworkElement root)
    {
        if (root == null) return;
        DispatcherQueue.GetForCurrentThread()?.TryEnqueue(DispatcherQueuePriority.Low, () => Refresh(root));
    }

    /// <summary>Refreshes after the element's first layout (at once when it is already laid out).</summary>
    public static void ScheduleStartupRefresh(FrameworkElement root)
    {
        if (root == null) return;
        if (root.IsLoaded && root.ActualWidth > 0) { ScheduleRefresh(root); return; }
        EventHandler<object> once = null;
        once = (_, _) =>
        {
            if (root.ActualWidth <= 0) return;
            root.LayoutUpdated -= once;
            ScheduleRefresh(root);
        };
        root.LayoutUpdated += once;
    }

    public static void SetEnabledInTree(DependencyObject root, bool enabled)
    {
        foreach (var e in Walk(root))
        {
            if (enabled)
            {
                if (Parked.TryGetValue(e, out var brush)) { SetBackground(e, brush); Parked.Remove(e); }
            }
            else if (GetBackground(e) is XamlCompositionEffectBrushBase acrylic)
            {
                Parked.AddOrUpdate(e, acrylic);
                SetBackground(e, null);
            }
        }
    }

    private static void Refresh(DependencyObject root)
    {
        foreach (var e in Walk(root))
        {
            if (GetBackground(e) is not XamlCompositionEffectBrushBase acrylic) continue;
            SetBackground(e, null);
            SetBackground(e, acrylic);
        }
    }

    private static IEnumerable<DependencyObject> Walk(DependencyObject root)
    {
        if (root is not UIElement) yield break;
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var d = stack.Pop();
            yield return d;
            int n = VisualTreeHelper.GetChildrenCount(d);
            for (int i = 0; i < n; i++) stack.Push(VisualTreeHelper.GetChild(d, i));
        }
    }

    private static Brush GetBackground(DependencyObject d) => d switch
    {
        Border b => b.Background,
        Panel p => p.Background,
        Control c => c.Background,
        _ => null,
    };

    private static void SetBackground(DependencyObject d, Brush brush)
    {
        switch (d)
        {
            case Border b: b.Background = brush; break;
            case Panel p: p.Background = brush; break;
            case Control c: c.Background = brush; break;
        }
    }
}
