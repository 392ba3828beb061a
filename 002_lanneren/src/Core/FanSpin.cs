/*
 * Builds a seven-spoke fan rotor out of XAML grids and turns it by stepping its composition
 * visual's rotation angle on a repeating dispatcher timer. PeriodFromRpm and PeriodFromPercent
 * turn a speed into milliseconds per full revolution. Start waits until the rotor is loaded and
 * then queues the timer setup on the rotor's dispatcher. A per-rotor generation counter lets each
 * Start or Stop cancel earlier work: queued setups and running ticks compare their captured
 * generation with the current one and give up if it has moved on. Stop also puts the angle back to
 * zero.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using lanneren.Services;
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Windows.UI;

namespace lanneren.Core;

internal static class FanSpin
{
    /// <summary>
    /// Tick interval in milliseconds, about 15 rotation steps per second whatever the period.
    /// </summary>
    private const int StepMs = 66;

    /// <summary>
    /// N is the rotor's generation number; Timer is the most recently started timer, so a new setup
    /// or Stop can halt it.
    /// </summary>
    private sealed class SpinGen { public int N; public DispatcherQueueTimer? Timer; }
    /// <summary>
    /// Weak table keyed by the rotor grid, so a rotor's generation lives only as long as the grid
    /// itself.
    /// </summary>
    private static readonly ConditionalWeakTable<Grid, SpinGen> _gen = new();

    public static Grid CreateRotor(Brush? blade)
    {
        var brush = blade ?? new SolidColorBrush(Color.FromArgb(255, 120, 120, 120));
        var rotor = new Grid
        {
            Width = 84,
            Height = 84,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Seven full-size spoke grids, each rotated about its own centre by i × 360/7 (about
        // 51.43°), so the blades, pinned to the top with a 6 px margin, fan out evenly.
        for (var i = 0; i < 7; i++)
        {
            var spoke = new Grid
            {
                RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
                RenderTransform = new RotateTransform { Angle = i * (360.0 / 7) },
            };
            spoke.Children.Add(new Border
            {
                Width = 16,
                Height = 30,
                CornerRadius = new CornerRadius(8, 8, 3, 3),
                Background = brush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 6, 0, 0),
                Opacity = 0.92,
            });
            rotor.Children.Add(spoke);
        }
        return rotor;
    }

    public static int PeriodFromRpm(int rpm)
    {
        // Zero or negative rpm gives 0, which Start ignores because it is below 200.
        if (rpm <= 0)
            return 0;
        // Example: 1000 rpm gives 1600 ms per revolution; 100 rpm (16000) clamps to 2800 and 5000
        // rpm (320) clamps to 700.
        return (int)Math.Clamp(1_600_000.0 / rpm, 700, 2800);
    }

    public static int PeriodFromPercent(int percent)
    {
        if (percent <= 0)
            return 0;
        // Values above 100 clamp to 100, so the result stays between 700 and 2581 ms.
        var p = Math.Clamp(percent, 1, 100) / 100.0;
        // Linear map: 100% gives 2600 − 1900 = 700 ms, 50% gives 1650 ms and 1% gives 2581 ms.
        return (int)Math.Round(2600 - p * 1900);
    }

    /// <summary>Spins the rotor in fixed steps on a dispatcher timer.
    /// <paramref name="periodMs"/> = one full revolution.</summary>
    public static void Start(Grid rotor, int periodMs)
    {
        // Periods under 200 ms, including the 0 from the helpers, return without cancelling a spin
        // that is already running.
        if (rotor == null || periodMs < 200) return;
        var gen = _gen.GetOrCreateValue(rotor);
        var mine = ++gen.N;                     // this call cancels every other
        if (rotor.IsLoaded) Begin(rotor, gen, periodMs, mine);
        else
        {
            // The handler removes itself so it runs once. It captures this call's generation, so a
            // later Start before loading makes it bail in DoBegin.
            RoutedEventHandler? onLoaded = null;
            onLoaded = (_, _) =>
            {
                rotor.Loaded -= onLoaded;
                Begin(rotor, gen, periodMs, mine);
            };
            rotor.Loaded += onLoaded;
        }
    }

    private static void Begin(Grid rotor, SpinGen gen, int periodMs, int mine)
    {
        if (rotor.DispatcherQueue == null)
        {
            DoBegin(rotor, gen, periodMs, mine);
            return;
        }
        // Setup runs later on the rotor's UI thread, so DoBegin's generation check sees any Start
        // or Stop made in the meantime.
        rotor.DispatcherQueue.TryEnqueue(() => DoBegin(rotor, gen, periodMs, mine));
    }

    private static void DoBegin(Grid rotor, SpinGen gen, int periodMs, int mine)
    {
        // Publish on the XAML thread: a superseded Start bails before touching the tree.
        if (gen.N != mine) return;
        try
        {
            var visual = ElementCompositionPreview.GetElementVisual(rotor);
            // Falls back to the declared size before layout, then to 84, matching CreateRotor, so
            // the centre point and the rotation pivot sit in the middle.
            float w = (float)(rotor.ActualWidth > 1 ? rotor.ActualWidth : rotor.Width);
            float h = (float)(rotor.ActualHeight > 1 ? rotor.ActualHeight : rotor.Height);
            if (w < 1) w = 84;
            if (h < 1) h = 84;
            visual.CenterPoint = new Vector3(w / 2, h / 2, 0);
            visual.StopAnimation("RotationAngleInDegrees");
            // Degrees per tick. Example: a 1600 ms period gives 360 × 66 / 1600 ≈ 14.85°.
            float step = (float)(360.0 * (StepMs / (double)periodMs));
            gen.Timer?.Stop();
            var timer = rotor.DispatcherQueue.CreateTimer();
            timer.Interval = TimeSpan.FromMilliseconds(StepMs);
            timer.IsRepeating = true;
            timer.Tick += (t, _) =>
            {
                // Only mutates compositor properties; skipped while the shell is idle.
                if (gen.N != mine) { t.Stop(); return; }
                // While unloaded or while the shell is idle the timer keeps running but the angle
                // does not change.
                if (!rotor.IsLoaded || TrayIdleService.IsShellIdle()) return;
                // The modulo keeps the angle within [0, 360).
                visual.RotationAngleInDegrees = (visual.RotationAngleInDegrees + step) % 360f;
            };
            gen.Timer = timer;
            timer.Start();
        }
        catch
        {
            // disposing / unloaded
        }
    }

    public static void Stop(Grid rotor)
    {
        if (rotor == null) return;
        if (_gen.TryGetValue(rotor, out var gen))
        {
            gen.N++; // kill any pending timer first
            gen.Timer?.Stop();
            gen.Timer = null;
        }
        try
        {
            // Runs even when the rotor never had a generation entry, so any rotor is reset to zero
            // degrees.
            var visual = ElementCompositionPreview.GetElementVisual(rotor);
            visual.StopAnimation("RotationAngleInDegrees");
            visual.RotationAngleInDegrees = 0;
        }
        catch
        {
        }
    }
}
