using Microsoft.UI.Xaml.Media;

namespace lanneren.Engine.Windows;

/// <summary>Brushes for glyphs drawn on coloured tiles.</summary>
internal static class IconFactory
{
    /// <summary>Opaque dark ink of the given grey level (0 black .. 255 white).</summary>
    public static SolidColorBrush Ink(byte level) => new(global::Windows.UI.Color.FromArgb(255, level, level, level));
}
