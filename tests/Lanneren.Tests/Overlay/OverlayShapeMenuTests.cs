using System.Xml.Linq;
using lanneren.Services;
using Xunit;

namespace Lanneren.Tests.Overlay;

public class OverlayShapeMenuTests
{
    private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    // ApplyShapeUi of the in-game menu and of the Overlay page collapses SizeSlider.Parent when
    // UiForShape says the shape has no size; off Windows that parent is read from the XAML the window loads.
    [Theory]
    [InlineData("002_lanneren/src/Engine/Windows/OverlayMenuWindow.xaml")]
    [InlineData("002_lanneren/src/Views/OverlayView.xaml")]
    public void A_shape_without_a_size_collapses_only_the_size_slider_and_its_box(string xaml)
    {
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "lanneren.sln"))) root = Path.GetDirectoryName(root);
        var slider = XDocument.Load(Path.Combine(root, xaml)).Descendants()
            .Single(e => (string)e.Attribute(X + "Name") == "SizeSlider");

        var collapsed = OverlayPrefs.UiForShape("valo").Size ? [] : slider.Parent.DescendantsAndSelf();

        Assert.Equal(new[] { "SizeBox", "SizeSlider" },
            collapsed.Select(e => (string)e.Attribute(X + "Name")).OfType<string>().Order());
    }
}
