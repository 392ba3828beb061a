using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Services;

namespace lanneren.Engine.Windows;

internal static partial class FriendAvatar
{
    /// <summary>
    /// Puts a published avatar on a face Build made (the initial stays until then): an http(s) address
    /// (through ApiAddress) or an avatar hash of the profile "me" (FriendsProfiles' cache/download). Runs
    /// off the UI thread; the fill is set through <paramref name="queue"/>. Anything else leaves the face.
    /// </summary>
    public static async Task TryUpgradeAsync(string av, Ellipse face, DispatcherQueue queue)
    {
        if (string.IsNullOrWhiteSpace(av) || face == null || queue == null) return;
        string source = null;
        if (Uri.TryCreate(av, UriKind.Absolute, out Uri url) && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps))
            source = ApiAddress.Resolve(av);
        else
            source = await FriendsProfiles.AvatarFileAsync("me", av, false).ConfigureAwait(false);
        if (source == null) return;
        queue.TryEnqueue(() =>
        {
            try
            {
                face.Fill = new ImageBrush { Stretch = Stretch.UniformToFill, ImageSource = new BitmapImage(new Uri(source)) };
                // The initial Build put over the face is hidden once the picture is there.
                if (face.Parent is Microsoft.UI.Xaml.Controls.Grid g)
                    foreach (var child in g.Children)
                        if (child is Microsoft.UI.Xaml.Controls.TextBlock t) t.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            }
            catch { }   // a file gone from the cache or not an image
        });
    }
}
