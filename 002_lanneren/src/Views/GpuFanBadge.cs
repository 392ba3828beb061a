/*
 * Builds and updates a small rounded badge that shows a GPU fan mode as AUTO or MANUAL. Create
 * returns a collapsed Border around a styled TextBlock, and Set later fills its text and theme
 * brushes or hides it. Fonts and brushes come from application resources through Res.
 */
#nullable disable
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;

namespace lanneren.Views;

internal static class GpuFanBadge
{
    public static Border Create()
    {
        return new Border
        {
            CornerRadius = new CornerRadius(4.0),
            Padding = new Thickness(6.0, 1.0, 6.0, 2.0),
            BorderThickness = new Thickness(1.0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Child = new TextBlock
            {
                FontSize = 10.0,
                FontFamily = Res("SwFontBold") as FontFamily,
                CharacterSpacing = 40
            }
        };
    }

    public static void Set(Border badge, int mode)
    {
        // Silently ignores a null badge or one whose child is not a TextBlock, such as a Border
        // not built by Create.
        if (badge?.Child is not TextBlock textBlock)
        {
            return;
        }
        switch (mode)
        {
        case 0:
        case 1:
        {
            bool manual = mode == 1;
            textBlock.Text = manual ? "gpu_fan_mode_manual".Get("MANUAL") : "gpu_fan_mode_auto".Get("AUTO");
            textBlock.Foreground = Res(manual ? "SwWarnBrush" : "SwAccHiBrush") as Brush;
            badge.Background = Res(manual ? "SwWarnSoftBrush" : "SwAccSoftBrush") as Brush;
            // The outline reuses the text brush so border and label match.
            badge.BorderBrush = textBlock.Foreground;
            badge.Visibility = Visibility.Visible;
            break;
        }
        // Any other mode, such as 2 or -1, hides the badge.
        default:
            badge.Visibility = Visibility.Collapsed;
            break;
        }
    }

    private static object Res(string key)
    {
        // A failed lookup yields null, so the as-casts leave the font or brush unset instead of
        // throwing.
        try
        {
            return Application.Current.Resources[key];
        }
        catch
        {
            return null;
        }
    }
}
