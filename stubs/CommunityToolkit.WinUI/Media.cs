// Stands in for CommunityToolkit.WinUI.Media (the Windows Community Toolkit's composition brushes
// and effects, not served by NuGet here): the AcrylicBrush the app's XAML type table names. The
// toolkit builds its blur with Win2D, which is not served either, so this brush paints the tint
// colour at its tint opacity, without the blur.
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace CommunityToolkit.WinUI.Media;

/// <summary>A XAML brush whose composition brush is built when it is first used.</summary>
public abstract partial class XamlCompositionEffectBrushBase : XamlCompositionBrushBase
{
    protected abstract CompositionBrush CreateBrush(Compositor compositor);

    protected override void OnConnected()
    {
        CompositionBrush ??= CreateBrush(CompositionTarget.GetCompositorForCurrentThread());
    }

    protected override void OnDisconnected()
    {
        CompositionBrush?.Dispose();
        CompositionBrush = null;
    }

    /// <summary>Builds the brush again after a property change, while it is in use.</summary>
    protected void Rebuild()
    {
        if (CompositionBrush == null) return;
        OnDisconnected();
        OnConnected();
    }
}

public partial class AcrylicBrush : XamlCompositionEffectBrushBase
{
    public static readonly DependencyProperty TintColorProperty = DependencyProperty.Register(
        nameof(TintColor), typeof(Color), typeof(AcrylicBrush),
        new PropertyMetadata(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF), (d, _) => ((AcrylicBrush)d).Rebuild()));

    public static readonly DependencyProperty TintOpacityProperty = DependencyProperty.Register(
        nameof(TintOpacity), typeof(double), typeof(AcrylicBrush),
        new PropertyMetadata(0.5, (d, _) => ((AcrylicBrush)d).Rebuild()));

    public Color TintColor
    {
        get => (Color)GetValue(TintColorProperty);
        set => SetValue(TintColorProperty, value);
    }

    public double TintOpacity
    {
        get => (double)GetValue(TintOpacityProperty);
        set => SetValue(TintOpacityProperty, value);
    }

    protected override CompositionBrush CreateBrush(Compositor compositor)
    {
        Color tint = TintColor;
        byte alpha = (byte)Math.Round(tint.A * Math.Clamp(TintOpacity, 0, 1));
        return compositor.CreateColorBrush(Color.FromArgb(alpha, tint.R, tint.G, tint.B));
    }
}
