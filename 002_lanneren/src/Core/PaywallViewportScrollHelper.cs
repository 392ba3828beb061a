/*
 * Sizes a paywall ScrollViewer so it fills the space from its own top edge down to the bottom of
 * an enclosing named host ScrollViewer's viewport. Attach hooks the anchor's Loaded, SizeChanged
 * and Visibility changes, plus the host's SizeChanged once the host is found, so that each of them
 * recomputes the height. It also recomputes once right away. When no host exists, the room is too
 * small or the transform throws, both heights are cleared and the viewer sizes to its content
 * again.
 */
using System;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace lanneren.Core;

public static class PaywallViewportScrollHelper
{
    private const string DefaultHostScrollName = "AppContentScroll";
    /// <summary>
    /// Gap kept between the paywall's bottom edge and the host viewport's bottom edge.
    /// </summary>
    private const double BottomPadding = 18;

    public static void Attach(FrameworkElement anchor, ScrollViewer paywallScroll, string hostScrollName = DefaultHostScrollName)
    {
        if (anchor == null || paywallScroll == null)
            return;

        ScrollViewer? hostScroll = null;

        void UpdatePaywallHeight()
        {
            if (anchor.Visibility != Visibility.Visible)
                return;

            ScrollViewer? host = hostScroll ?? FindAncestor<ScrollViewer>(anchor, hostScrollName);
            if (host == null)
            {
                paywallScroll.ClearValue(FrameworkElement.MaxHeightProperty);
                paywallScroll.ClearValue(FrameworkElement.MinHeightProperty);
                return;
            }

            try
            {
                var transform = paywallScroll.TransformToVisual(host);
                var origin = transform.TransformPoint(new Windows.Foundation.Point(0, 0));
                // Before layout, ViewportHeight can be 0, so any value of 1 or less falls back to
                // the host's ActualHeight.
                double viewportH = host.ViewportHeight > 1 ? host.ViewportHeight : host.ActualHeight;
                // For example, a viewport of 800 with the paywall's top at 200 leaves 800 - 200 -
                // 18 = 582.
                double available = viewportH - origin.Y - BottomPadding;
                if (double.IsNaN(available) || double.IsInfinity(available) || available < 8)
                {
                    paywallScroll.ClearValue(FrameworkElement.MaxHeightProperty);
                    paywallScroll.ClearValue(FrameworkElement.MinHeightProperty);
                    return;
                }

                // Because available is at least 8 here, any value from 8 to 96 is raised to 96, so
                // the viewer keeps a usable minimum height.
                double max = Math.Max(96, available);
                // MaxHeight alone only caps measure — the wrapping Grid still sizes to
                // content, so the scroller stays card-long (and the column's own
                // ScrollViewer steals the wheel). Fix MinHeight == MaxHeight so the
                // viewer is occupied at the viewport height and scrolls its card inside.
                paywallScroll.MaxHeight = max;
                paywallScroll.MinHeight = max;
            }
            catch
            {
                paywallScroll.ClearValue(FrameworkElement.MaxHeightProperty);
                paywallScroll.ClearValue(FrameworkElement.MinHeightProperty);
            }
        }

        void EnsureHostScroll()
        {
            if (hostScroll != null) return;
            // The host is cached after the first successful lookup, so the early return above
            // means its SizeChanged handler is subscribed only once.
            hostScroll = FindAncestor<ScrollViewer>(anchor, hostScrollName);
            if (hostScroll != null)
                hostScroll.SizeChanged += (_, _) => UpdatePaywallHeight();
        }

        anchor.Loaded += (_, _) => { EnsureHostScroll(); UpdatePaywallHeight(); };
        anchor.SizeChanged += (_, _) => { EnsureHostScroll(); UpdatePaywallHeight(); };
        anchor.RegisterPropertyChangedCallback(UIElement.VisibilityProperty, (_, _) => { EnsureHostScroll(); UpdatePaywallHeight(); });
        EnsureHostScroll();
        UpdatePaywallHeight();
    }

    /// <summary>
    /// The walk starts at the parent, so the child itself never matches; an empty name returns the
    /// nearest ancestor of type T.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject child, string name) where T : FrameworkElement
    {
        var dep = VisualTreeHelper.GetParent(child);
        while (dep != null)
        {
            if (dep is T fe && (string.IsNullOrEmpty(name) || fe.Name == name))
                return fe;
            dep = VisualTreeHelper.GetParent(dep);
        }
        return null;
    }
}
