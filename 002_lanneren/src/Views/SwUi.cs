/*
 * Builds WinUI controls in code for the app's pages, and takes every brush, font family, style and
 * corner radius from Application.Current.Resources by key, so those keys must be present before
 * any builder runs. The three lookup helpers at the top are used by all the larger builders. Rows,
 * tiles, status chips and the hero share one pattern: text and caller-supplied elements are laid
 * out in a Grid or StackPanel and wrapped in a styled Border. A warn flag swaps selected brushes
 * to SwWarnBrush. The class holds no state, and each call returns newly created elements.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;

namespace lanneren.Views
{
    // Shared building blocks for LanneRen's pages (a hero panel, sections of setting rows, status chips).
    // The look is driven by the application resources these reference (brushes / fonts / styles), so each page only assembles controls.
    internal static class SwUi
    {
        /// <summary>
        /// Brush and Font use a hard cast, so a resource of another type throws
        /// InvalidCastException.
        /// </summary>
        public static Brush Brush(string key)    => (Brush)Application.Current.Resources[key];
        public static FontFamily Font(string key) => (FontFamily)Application.Current.Resources[key];
        /// <summary>
        /// StyleOf uses as instead, so a value that is not a Style yields null and the element
        /// keeps its default style.
        /// </summary>
        public static Style StyleOf(string key)   => Application.Current.Resources[key] as Style;

        /// <summary>
        /// The 12 px bottom margin separates the heading from the first row beneath it.
        /// </summary>
        public static TextBlock Section(string text) => new TextBlock
        {
            Text = text,
            Foreground = Brush("SwFgBrush"),
            FontFamily = Font("SwFontBold"),
            FontSize = 14.5,
            Margin = new Thickness(2, 6, 0, 12)
        };

        // A monochrome line icon from a path-data string, coloured with the given brush resource.
        public static PathIcon Icon(string data, string brush) => new PathIcon
        {
            Data = (Geometry)Microsoft.UI.Xaml.Markup.XamlBindingHelper.ConvertValue(typeof(Geometry), data),
            Foreground = Brush(brush)
        };

        // An icon-font glyph (teal by default).
        public static FontIcon Glyph(string glyph, string brush = "SwIconBrush", double size = 16) => new FontIcon
        {
            Glyph = glyph,
            FontSize = size,
            Foreground = Brush(brush)
        };

        // A setting row: icon box - title (+ optional hint) - right-aligned control, laid out in a three-column Grid.
        public static FrameworkElement Row(string iconPath, string title, string hint,
                                           FrameworkElement control, bool warn = false)
            => Row(new Viewbox { Width = 17, Height = 17, Child = Icon(iconPath, "SwIconBrush") }, title, hint, control, warn);

        // Same row, but with a caller-built icon element (e.g. a teal glyph FontIcon).
        public static FrameworkElement Row(FrameworkElement icon, string title, string hint,
                                           FrameworkElement control, bool warn = false)
        {
            // With ColumnSpacing 12, the two gaps between the three columns take 24 px of the
            // row's width before the columns share the rest.
            var grid = new Grid { ColumnSpacing = 12 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // This star column gets whatever width the two Auto columns leave, so a long title or
            // hint uses the middle and the control stays pinned to the right edge.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // No Grid.SetColumn call is needed here, because Grid.Column defaults to 0.
            grid.Children.Add(new Border { Style = StyleOf("SwSetRowIco"), Child = icon });

            var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            mid.Children.Add(new TextBlock
            {
                Text = title,
                Style = StyleOf("SwSetRowTitle"),
                IsTextSelectionEnabled = true
            });
            // hint must not be null. An empty string leaves out the hint line and shows only the
            // title.
            if (hint.Length > 0)
            {
                var h = new TextBlock { Text = hint, Style = StyleOf("SwSetRowHint"), IsTextSelectionEnabled = true };
                // warn recolours only the hint, not the title. If the hint is empty, the warning
                // shows only on the row's border.
                if (warn) h.Foreground = Brush("SwWarnBrush");
                mid.Children.Add(h);
            }
            Grid.SetColumn(mid, 1);
            grid.Children.Add(mid);

            // With a null control, nothing is placed in the third column, which is sized Auto.
            if (control != null)
            {
                // This overwrites any vertical alignment the caller set, so every control lines up
                // with the centred text block.
                control.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(control, 2);
                grid.Children.Add(control);
            }

            var row = new Border { Style = StyleOf("SwSetRow"), Child = grid };
            // A local BorderBrush outranks the SwSetRow style's setter, so this takes effect even
            // though the style is applied first.
            if (warn) row.BorderBrush = Brush("SwWarnBrush");
            return row;
        }

        // A small summary tile: label above a big value (+ optional sub-line).
        public static FrameworkElement Tile(string label, string value, string sub, bool warn = false)
        {
            var stack = new StackPanel { Spacing = 2 };
            // ToUpperInvariant makes the casing independent of the current culture.
            // CharacterSpacing is in thousandths of an em, so at 10 px, 80 adds 0.8 px between
            // letters.
            stack.Children.Add(new TextBlock
            {
                Text = label.ToUpperInvariant(),
                FontFamily = Font("SwFontBold"),
                FontSize = 10,
                CharacterSpacing = 80,
                Foreground = Brush("SwDimBrush")
            });
            // Ellipsis trimming without wrapping keeps the value on one line however long it is.
            stack.Children.Add(new TextBlock
            {
                Text = value,
                FontFamily = Font("SwFontSemiBold"),
                FontSize = 16,
                Foreground = Brush(warn ? "SwWarnBrush" : "SwFgBrush"),
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // sub must not be null. When it is empty, the tile has only the label and the value.
            if (sub.Length > 0)
                stack.Children.Add(new TextBlock
                {
                    Text = sub,
                    FontFamily = Font("SwFont"),
                    FontSize = 11.5,
                    Foreground = Brush("SwMutedBrush"),
                    TextWrapping = TextWrapping.Wrap
                });

            // The SwRadiusS lookup is unboxed with a cast, so a missing or non-CornerRadius
            // resource fails here. The 8 px right and bottom margins space neighbouring tiles
            // apart.
            return new Border
            {
                Background = Brush("SwCardBrush"),
                BorderBrush = Brush(warn ? "SwWarnBrush" : "SwTileBorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = (CornerRadius)Application.Current.Resources["SwRadiusS"],
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 8, 8),
                Child = stack
            };
        }

        // A small pill badge.
        public static Border Chip(string text) => new Border
        {
            Background = Brush("SwAccSoftBrush"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7, 1, 7, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 10,
                FontFamily = Font("SwFontSemiBold"),
                Foreground = Brush("SwAccHiBrush")
            }
        };

        // A rounded status pill: a small accent / warn dot + one line of coloured text, using the SwStatusChip* styles.
        public static Border StatusChip(string text, bool warn)
        {
            // Wrapping lets a long status make the chip taller instead of clipping the text.
            var t = new TextBlock { Text = text, Style = StyleOf("SwStatusChipText"), TextWrapping = TextWrapping.Wrap };
            // As in Row, this local Foreground overrides the colour from SwStatusChipText.
            if (warn) t.Foreground = Brush("SwWarnBrush");

            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            // The 8×8 dot takes the same warn choice as the text, giving SwWarnBrush or
            // SwAccBrush.
            row.Children.Add(new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = Brush(warn ? "SwWarnBrush" : "SwAccBrush"),
                VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(t);

            var chip = new Border { Style = StyleOf("SwStatusChip"), Child = row };
            // Without warn, the chip keeps the background from the SwStatusChip style.
            if (warn) chip.Background = Brush("SwWarnSoftBrush");
            return chip;
        }

        // The page hero: a titled panel with an icon, a title block and optional right-aligned controls.
        public static Border Hero(FrameworkElement icon, FrameworkElement title, string desc,
                                  params FrameworkElement[] right)
        {
            // The grid starts with two columns. The loop below adds one Auto column for each
            // right-hand element.
            var grid = new Grid { ColumnSpacing = 18 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The fixed 50×50 box with radius 14 keeps the icon area the same size whatever icon
            // the caller passes.
            grid.Children.Add(new Border
            {
                Width = 50, Height = 50,
                CornerRadius = new CornerRadius(14),
                Background = Brush("SwAccSoftBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Child = icon
            });

            var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // title can be any element, such as the TextBlock from HeroTitle or a composite built
            // by the caller.
            mid.Children.Add(title);
            // desc must not be null. An empty string omits the description line.
            if (desc.Length > 0)
                mid.Children.Add(new TextBlock
                {
                    Text = desc,
                    FontFamily = Font("SwFont"),
                    FontSize = 12,
                    Foreground = Brush("SwMutedBrush"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0),
                    IsTextSelectionEnabled = true
                });
            Grid.SetColumn(mid, 1);
            grid.Children.Add(mid);

            // With two right elements, columns 2 and 3 are added and the grid ends with four
            // columns: icon, stretching text, first control, second control. With no right
            // arguments, the array is empty and the grid keeps two columns.
            for (int i = 0; i < right.Length; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The vertical alignment of each right element is overwritten so it lines up with
                // the centred title block.
                right[i].VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(right[i], 2 + i);
                grid.Children.Add(right[i]);
            }

            // The hero uses SwRadius and larger padding, where tiles use SwRadiusS. The 10 px
            // bottom margin separates it from the content below.
            return new Border
            {
                Background = Brush("SwCardBrush"),
                BorderBrush = Brush("SwTileBorderBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = (CornerRadius)Application.Current.Resources["SwRadius"],
                Padding = new Thickness(22, 20, 22, 20),
                Margin = new Thickness(0, 0, 0, 10),
                Child = grid
            };
        }

        // Hero title text.
        public static TextBlock HeroTitle(string text) => new TextBlock
        {
            Text = text,
            FontFamily = Font("SwFontBold"),
            FontSize = 16,
            Foreground = Brush("SwFgBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
    }
}
