/*
 * Paints RadioButtons by a string set in the attached Kind property, so a button's background,
 * border, foreground and sometimes opacity follow its checked and pointer-over state. Setting a
 * non-empty Kind goes through OnKindChanged to Hook, which subscribes the button's pointer, check
 * and Loaded events once and then paints; each of those events calls Apply again. A private Hooked
 * attached flag on the button is the only state kept per control, while all buttons share the same
 * static brush instances. Apply reads the current Kind each time, so changing Kind on a hooked
 * button repaints it with the new scheme.
 */
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace lanneren.Core
{
    public static class MenuRadioChrome
    {
        /// <summary>
        /// Default is null; any change on any DependencyObject runs OnKindChanged, which ignores
        /// objects that are not RadioButtons.
        /// </summary>
        public static readonly DependencyProperty KindProperty = DependencyProperty.RegisterAttached(
            "Kind", typeof(string), typeof(MenuRadioChrome),
            new PropertyMetadata(null, OnKindChanged));

        /// <summary>
        /// Hook sets this to true before it subscribes, so a button that gets Kind assigned again
        /// is repainted without a second set of event handlers.
        /// </summary>
        private static readonly DependencyProperty HookedProperty = DependencyProperty.RegisterAttached(
            "Hooked", typeof(bool), typeof(MenuRadioChrome), new PropertyMetadata(false));

        public static void SetKind(DependencyObject element, string value) => element.SetValue(KindProperty, value);
        public static string GetKind(DependencyObject element) => (string)element.GetValue(KindProperty);

        // Palette constants.
        private static readonly SolidColorBrush Transparent = Brush(0, 0, 0, 0);
        private static readonly SolidColorBrush TopHoverBg = Brush(255, 37, 37, 37);
        private static readonly SolidColorBrush TopHoverBorder = Brush(255, 51, 51, 51);
        private static readonly SolidColorBrush TopCheckedBg = Brush(255, 34, 34, 34);
        private static readonly SolidColorBrush TopCheckedBorder = Brush(255, 58, 58, 58);
        private static readonly SolidColorBrush TopMutedFg = Brush(255, 161, 161, 161);
        private static readonly SolidColorBrush WhiteFg = Brush(255, 255, 255, 255);

        private static readonly SolidColorBrush OptIdle = Brush(255, 27, 27, 27);
        private static readonly SolidColorBrush OptHoverBg = Brush(255, 42, 42, 42);
        private static readonly SolidColorBrush OptHoverBorder = Brush(255, 68, 68, 68);
        private static readonly SolidColorBrush OptCheckedBg = Brush(255, 38, 49, 36);
        private static readonly SolidColorBrush OptCheckedBorder = Brush(255, 108, 190, 69);
        private static readonly SolidColorBrush OptCheckedHoverBg = Brush(255, 45, 56, 41);
        private static readonly SolidColorBrush OptCheckedHoverBorder = Brush(255, 121, 201, 80);
        private static readonly SolidColorBrush OptFg = Brush(255, 217, 217, 217);

        private static readonly SolidColorBrush SideIdle = Brush(255, 17, 17, 17);
        private static readonly SolidColorBrush SideHover = Brush(255, 28, 28, 28);
        private static readonly SolidColorBrush SideAccentIdle = Brush(255, 18, 18, 18);
        private static readonly SolidColorBrush SideAccent = Brush(255, 247, 39, 39);

        private static readonly SolidColorBrush CatHover = Brush(255, 28, 28, 34);
        private static readonly SolidColorBrush CatChecked = Brush(255, 24, 34, 22);
        private static readonly SolidColorBrush CatBorder = Brush(255, 47, 234, 21);
        private static readonly SolidColorBrush CatFg = Brush(255, 154, 154, 168);

        /// <summary>
        /// Arguments are in alpha, red, green, blue order; an alpha of 0, as in Transparent, makes
        /// the brush fully see-through.
        /// </summary>
        private static SolidColorBrush Brush(byte a, byte r, byte g, byte b)
            => new SolidColorBrush(Color.FromArgb(a, r, g, b));

        private static void OnKindChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not RadioButton rb) return;
            // A null or empty Kind skips Hook. Apply then returns at once, so the last painted
            // brushes stay, and any handlers already attached remain but exit early.
            if (e.NewValue is string kind && kind.Length > 0)
                Hook(rb);
            else
                Apply(rb);
        }

        private static void Hook(RadioButton rb)
        {
            // Attach the state listeners once; just re-paint on later Kind
            // assignments (e.g., page rebuild re-using the same control).
            var hooked = rb.GetValue(HookedProperty);
            if (hooked is bool b && b)
            {
                Apply(rb);
                return;
            }
            rb.SetValue(HookedProperty, true);

            rb.PointerEntered += (_, __) => Apply(rb);
            rb.PointerExited += (_, __) => Apply(rb);
            rb.Checked += (_, __) => Apply(rb);
            rb.Unchecked += (_, __) => Apply(rb);
            // Loaded repaints each time the button is loaded, not only when pointer or check state
            // changes.
            rb.Loaded += (_, __) => Apply(rb);

            Apply(rb);
        }

        private static void Apply(RadioButton rb)
        {
            var kind = GetKind(rb);
            if (string.IsNullOrEmpty(kind)) return;

            var hover = rb.IsPointerOver;
            // IsChecked is nullable, and null counts as unchecked here.
            var checked_ = rb.IsChecked == true;

            // A Kind value that matches no case leaves the button's brushes untouched.
            switch (kind)
            {
                case "Top":
                    // Checked wins over hover. A checked Top button is fully opaque with the
                    // checked pair whether or not the pointer is over it. An unchecked, hovered
                    // one gets opacity 0.7, the muted foreground and the hover pair.
                    rb.Opacity = checked_ ? 1.0 : 0.7;
                    rb.Foreground = checked_ ? WhiteFg : TopMutedFg;
                    if (checked_)
                    {
                        rb.Background = TopCheckedBg;
                        rb.BorderBrush = TopCheckedBorder;
                    }
                    else if (hover)
                    {
                        rb.Background = TopHoverBg;
                        rb.BorderBrush = TopHoverBorder;
                    }
                    else
                    {
                        rb.Background = Transparent;
                        rb.BorderBrush = Transparent;
                    }
                    break;

                case "Optimize":
                    rb.Foreground = checked_ ? WhiteFg : OptFg;
                    // Only Optimize has a separate checked-and-hovered pair, so that combination
                    // is tested first. For example, checked with the pointer over gives
                    // OptCheckedHoverBg and OptCheckedHoverBorder, and PointerExited then repaints
                    // to OptCheckedBg. When idle, background and border use the same brush.
                    if (checked_ && hover)
                    {
                        rb.Background = OptCheckedHoverBg;
                        rb.BorderBrush = OptCheckedHoverBorder;
                    }
                    else if (checked_)
                    {
                        rb.Background = OptCheckedBg;
                        rb.BorderBrush = OptCheckedBorder;
                    }
                    else if (hover)
                    {
                        rb.Background = OptHoverBg;
                        rb.BorderBrush = OptHoverBorder;
                    }
                    else
                    {
                        rb.Background = OptIdle;
                        rb.BorderBrush = OptIdle;
                    }
                    break;

                case "Sidebar":
                    // Sidebar sets only Background; border and foreground keep whatever they had.
                    rb.Background = (hover || checked_) ? SideHover : SideIdle;
                    break;

                case "SidebarAccent":
                    rb.Background = (hover || checked_) ? SideHover : SideAccentIdle;
                    // The border shows SideAccent only when checked. Hover gives a border matching
                    // the hover background, and idle clears it.
                    if (checked_)
                        rb.BorderBrush = SideAccent;
                    else if (hover)
                        rb.BorderBrush = SideHover;
                    else
                        rb.BorderBrush = Transparent;
                    break;

                case "Category":
                    // Unlike Top, a hovered unchecked Category button keeps a transparent border
                    // and only fills the background.
                    rb.Foreground = checked_ ? WhiteFg : CatFg;
                    if (checked_)
                    {
                        rb.Background = CatChecked;
                        rb.BorderBrush = CatBorder;
                    }
                    else if (hover)
                    {
                        rb.Background = CatHover;
                        rb.BorderBrush = Transparent;
                    }
                    else
                    {
                        rb.Background = Transparent;
                        rb.BorderBrush = Transparent;
                    }
                    break;
            }
        }
    }
}
