using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace lanneren.Core
{
    /// <summary>
    /// Fade/spin helpers for a primary button and its spinner. Shows and
    /// hides elements with a short opacity cross-fade, and gives the spinner
    /// glyph a smooth rotation. Storyboards are stored as attached properties
    /// so a rapid re-toggle can stop the previous animation before starting
    /// a new one.
    /// </summary>
    internal static class OptimizeToggleAnim
    {
        private static readonly DependencyProperty FadeProperty =
            DependencyProperty.RegisterAttached("Fade", typeof(Storyboard), typeof(OptimizeToggleAnim),
                new PropertyMetadata(null));

        private static readonly DependencyProperty SpinProperty =
            DependencyProperty.RegisterAttached("Spin", typeof(Storyboard), typeof(OptimizeToggleAnim),
                new PropertyMetadata(null));

        /// <summary>
        /// Fade the element's opacity in (to 1 + Visible) or out (to 0 +
        /// Collapsed when the fade completes). Interrupts any in-flight fade.
        /// </summary>
        public static void SetVisible(UIElement element, bool visible, bool animate = true)
        {
            if (element == null) return;
            // Stopping first means a fade still running from an earlier call cannot keep driving
            // Opacity against the new request.
            StopFade(element);

            if (!animate)
            {
                // Without animation, the final state is applied at once, and no completion
                // callback is involved.
                element.Opacity = visible ? 1 : 0;
                element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                return;
            }

            if (visible)
            {
                // Already fully shown, so no restart and no flicker back to zero.
                if (element.Visibility == Visibility.Visible && element.Opacity >= 0.99) return;
                element.Visibility = Visibility.Visible;
                // The fade-in always starts from 0. A partly faded-out element therefore jumps to
                // transparent before it fades back in.
                element.Opacity = 0;
                StartFade(element, 0, 1, 220, null);
            }
            else
            {
                // Already hidden: no fade runs, and Opacity is reset so the next fade-in starts
                // from 0.
                if (element.Visibility != Visibility.Visible)
                {
                    element.Opacity = 0;
                    return;
                }
                // A visible element at opacity 0 would give a 0-to-0 fade with nothing to see, so
                // it fades from 1 instead. At 0.4, it fades 0.4 to 0 over 160 ms.
                var from = element.Opacity > 0 ? element.Opacity : 1.0;
                StartFade(element, from, 0, 160, () =>
                {
                    // Collapses only after the fade finishes, so the element stays visible while
                    // it fades out.
                    element.Visibility = Visibility.Collapsed;
                    element.Opacity = 0;
                });
            }
        }

        /// <summary>
        /// Rotate the spinner glyph indefinitely while on. Off resets the
        /// angle so the glyph stays upright.
        /// </summary>
        public static void SetSpinning(FrameworkElement image, bool on)
        {
            if (image == null) return;

            // Reuse the existing transform so toggling doesn't stack new ones.
            var rotate = image.RenderTransform as Microsoft.UI.Xaml.Media.RotateTransform;
            // An existing RotateTransform keeps its own RenderTransformOrigin. The centre origin
            // is set only when the transform is created here.
            if (rotate == null)
            {
                rotate = new Microsoft.UI.Xaml.Media.RotateTransform();
                image.RenderTransform = rotate;
                image.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
            }

            // Stops any earlier spin, so repeated calls with on never run two storyboards on the
            // same transform.
            StopSpin(image);

            if (!on)
            {
                rotate.Angle = 0;
                return;
            }

            // One full turn every 1.2 s. Each start begins again from angle 0.
            var anim = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = new Duration(TimeSpan.FromSeconds(1.2)),
                RepeatBehavior = RepeatBehavior.Forever,
            };
            Storyboard.SetTarget(anim, rotate);
            Storyboard.SetTargetProperty(anim, "Angle");

            var sb = new Storyboard();
            sb.Children.Add(anim);
            // The storyboard is kept on the element so a later call can stop it.
            image.SetValue(SpinProperty, sb);
            sb.Begin();
        }

        private static void StartFade(UIElement element, double from, double to, int ms, System.Action done)
        {
            var anim = new DoubleAnimation
            {
                From = from,
                To = to,
                Duration = new Duration(TimeSpan.FromMilliseconds(ms)),
            };
            Storyboard.SetTarget(anim, element);
            Storyboard.SetTargetProperty(anim, "Opacity");

            var sb = new Storyboard();
            sb.Children.Add(anim);
            // Only the fade-out supplies a callback. The fade-in needs no work when it finishes.
            if (done != null)
                sb.Completed += (_, __) => done();

            // Replaces the stored storyboard, so StopFade always targets the most recent fade.
            element.SetValue(FadeProperty, sb);
            sb.Begin();
        }

        private static void StopFade(UIElement element)
        {
            if (element.GetValue(FadeProperty) is Storyboard sb)
            {
                var opacity = element.Opacity;
                sb.Stop();
                element.Opacity = opacity;
                element.SetValue(FadeProperty, null);
            }
        }

        private static void StopSpin(FrameworkElement image)
        {
            if (image.GetValue(SpinProperty) is Storyboard sb)
            {
                sb.Stop();
                image.SetValue(SpinProperty, null);
            }
        }
    }
}
