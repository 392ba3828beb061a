/*
 * Animates a row's chrome between a detail-open and a detail-closed layout, and cross-fades the
 * content that leaves and enters. PlayAsync starts three width animations together, fades out the
 * leaving element while they run, swaps visibility, waits for the widths to finish and only then
 * fades in the entering element. Snap applies the same end widths immediately, with no animation.
 * AnimateDoubleAsync wraps a one-child Storyboard in a Task that completes when the storyboard
 * does.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;

namespace lanneren.Core.Compat;

internal static class DashboardSearchRowAnimator
{
    private static readonly TimeSpan ChromeDuration = TimeSpan.FromMilliseconds(220);
    private static readonly TimeSpan FadeDuration = TimeSpan.FromMilliseconds(160);

    public static async Task PlayAsync(
        FrameworkElement dashSlot,
        FrameworkElement searchBorder,
        FrameworkElement searchBox,
        FrameworkElement? leaving,
        FrameworkElement? entering,
        bool detailOpen)
    {
        if (dashSlot != null) dashSlot.Visibility = Visibility.Visible;

        // The width animations start together and run alongside the fade-out below. With
        // detailOpen true the targets are 20, 145 and 139; with it false they are 0, 180 and 172.
        var chrome = Task.WhenAll(
            AnimateWidthAsync(dashSlot!, detailOpen ? 20 : 0),
            AnimateWidthAsync(searchBorder, detailOpen ? 145 : 180),
            AnimateWidthAsync(searchBox, detailOpen ? 139 : 172));

        if (leaving != null && leaving.Visibility == Visibility.Visible)
            await AnimateOpacityAsync(leaving, 0);

        if (leaving != null) leaving.Visibility = Visibility.Collapsed;
        if (entering != null)
        {
            // Opacity is zeroed before the element is made visible, so it does not appear at full
            // opacity before its fade-in.
            entering.Opacity = 0;
            entering.Visibility = Visibility.Visible;
        }

        // The entering fade starts only after all three width animations have finished.
        await chrome;

        if (entering != null)
            await AnimateOpacityAsync(entering, 1);
    }

    public static void Snap(FrameworkElement dashSlot, FrameworkElement searchBorder, FrameworkElement searchBox, bool detailOpen)
    {
        if (dashSlot != null) { dashSlot.Width = detailOpen ? 20 : 0; dashSlot.Visibility = Visibility.Visible; }
        if (searchBorder != null) searchBorder.Width = detailOpen ? 145 : 180;
        if (searchBox != null) searchBox.Width = detailOpen ? 139 : 172;
    }

    private static Task AnimateWidthAsync(FrameworkElement? el, double to) => AnimateDoubleAsync(el, "Width", to, ChromeDuration);
    private static Task AnimateOpacityAsync(FrameworkElement? el, double to) => AnimateDoubleAsync(el, "Opacity", to, FadeDuration);

    private static Task AnimateDoubleAsync(FrameworkElement? el, string property, double to, TimeSpan duration)
    {
        if (el == null) return Task.CompletedTask;
        var from = property == "Width" ? el.Width : el.Opacity;
        // A NaN width, such as an auto width, gives no start value to animate from, so the target
        // is written directly. Gaps under half a unit also skip the animation, e.g. going from
        // 179.7 to 180.
        if (double.IsNaN(from) || Math.Abs(from - to) < 0.5)
        {
            if (property == "Width") el.Width = to;
            else el.Opacity = to;
            return Task.CompletedTask;
        }

        var tcs = new TaskCompletionSource();
        var layout = new DoubleAnimation
        {
            From = from,
            To = to,
            Duration = duration,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            EnableDependentAnimation = true
        };
        Storyboard.SetTarget(layout, el);
        Storyboard.SetTargetProperty(layout, property);
        var sb = new Storyboard();
        sb.Children.Add(layout);
        // On completion the target is stored as the property's own value, not only held by the
        // animation, and then the awaiting caller resumes.
        sb.Completed += (_, _) =>
        {
            if (property == "Width") el.Width = to;
            else el.Opacity = to;
            tcs.TrySetResult();
        };
        sb.Begin();
        // The task completes only through Completed, so a storyboard that never completes leaves
        // the caller waiting.
        return tcs.Task;
    }
}
