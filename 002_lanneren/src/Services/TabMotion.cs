using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace lanneren.Services;

// Tab transition: the new panel fades in and rises into place, animating the
// panel's Opacity and TranslateTransform.Y with a storyboard.
public static class TabMotion
{
    private static Storyboard? _running;
    private static FrameworkElement? _runningPanel;

    // Stopping mid-flight has to land the panel back at the resting state
    // (Opacity 1, translate 0) - otherwise a rapid tab switch could leave a
    // panel stuck 14px low and faded.
    public static void Stop() => FinishRunning(restore: true);

    public static void PlayEnter(FrameworkElement panel)
    {
        if (panel == null) return;
        // A previous animation is finished and its panel restored first. Otherwise a rapid switch
        // would leave the old panel part-faded or offset.
        FinishRunning(restore: true);
        // An existing TranslateTransform is reused. Any other RenderTransform is replaced.
        var translate = panel.RenderTransform as TranslateTransform;
        if (translate == null)
        {
            translate = new TranslateTransform();
            panel.RenderTransform = translate;
        }
        _runningPanel = panel;

        // Start values are set before Begin so the panel doesn't flash at rest for one frame.
        panel.Opacity = 0;
        translate.Y = 14;

        var fade = new DoubleAnimation
        {
            From = 0, To = 1,
            Duration = new Duration(System.TimeSpan.FromMilliseconds(320)),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(fade, panel);
        Storyboard.SetTargetProperty(fade, "Opacity");

        // The rise runs 60 ms longer than the fade, so the storyboard ends at 380 ms.
        var rise = new DoubleAnimation
        {
            From = 14, To = 0,
            Duration = new Duration(System.TimeSpan.FromMilliseconds(380)),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(rise, translate);
        Storyboard.SetTargetProperty(rise, "Y");

        _running = new Storyboard();
        _running.Children.Add(fade);
        _running.Children.Add(rise);
        _running.Completed += (_, _) => FinishRunning(restore: true);
        _running.Begin();
    }

    private static void FinishRunning(bool restore)
    {
        var panel = _runningPanel;
        var sb = _running;
        // Fields are cleared before Stop, so nothing reached from Stop sees this storyboard as
        // still running.
        _running = null;
        _runningPanel = null;
        sb?.Stop();
        if (restore && panel != null)
        {
            // The resting state is set explicitly because stopping a storyboard doesn't leave the
            // animated values behind.
            panel.Opacity = 1;
            if (panel.RenderTransform is TranslateTransform translate) translate.Y = 0;
        }
    }
}
