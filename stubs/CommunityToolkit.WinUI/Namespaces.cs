// Stands in for the rest of CommunityToolkit.WinUI (not served by NuGet here). The app's views
// import the namespaces CommunityToolkit.WinUI.Animations and CommunityToolkit.WinUI.Helpers but
// call nothing in them, so each holds only one internal, empty type of the toolkit's to exist.
namespace CommunityToolkit.WinUI.Animations
{
    internal static class AnimationExtensions
    {
    }
}

namespace CommunityToolkit.WinUI.Helpers
{
    internal static class ColorHelper
    {
    }
}
