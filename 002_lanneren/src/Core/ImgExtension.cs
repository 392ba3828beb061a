using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;

namespace lanneren.Core;

/// <summary>Loads PNG/SVG from embedded resources (same paths as ms-appx under Assets/Images/).</summary>
public sealed class ImgExtension : MarkupExtension
{
    /// <summary>Relative like Icons/dashboardicon.png, or ms-appx:///Assets/Images/Icons/x.png</summary>
    public string Path { get; set; } = "";

    /// <summary>
    /// Decode width hint in logical/DIP units. 0 = auto.
    /// </summary>
    public int DecodeWidth { get; set; }

    public ImgExtension()
    {
    }

    /// <summary>
    /// Lets markup pass the path positionally, as {local:Img Icons/x.png}.
    /// </summary>
    public ImgExtension(string path) => Path = path;

    protected override object? ProvideValue()
    {
        // Returns null when the asset is missing or fails to decode, so the bound property gets no
        // image.
        return EmbeddedAssets.GetBitmap(Path, DecodeWidth);
    }
}
