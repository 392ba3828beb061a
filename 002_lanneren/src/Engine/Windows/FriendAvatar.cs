using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Services;

namespace lanneren.Engine.Windows;

// <summary>
// okrag ze zdjeciem profilowym - albo pierwsza litera nicka na
// jednolitym kole, gdy zdjecia nie ma. wokol kolka ramka w podanym kolorze.
// </summary>
internal static partial class FriendAvatar
{
    /// <summary>
    /// hash zaczynajacy sie od tego to nie plik na serwerze, tylko wbudowany
    /// awatar - plik daje lanneren.Services.OfficialAvatars.
    /// </summary>
    public static string PresetPrefix = "preset:";

    private static Microsoft.UI.Xaml.Media.Brush Res(string key) => (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];

    /// <param name="ring">kolor ramki wokol kolka</param>
    /// <param name="size">srednica w px; powyzej 48 proszony o plik duzy</param>
    /// <param name="pid">id profilu, do pobrania pliku awatara</param>
    /// <param name="hash">hash pliku awatara albo id wbudowanego awatara z prefiksem</param>
    public static Grid Build(string nick, Brush ring, double size, string pid = null, string hash = null)
    {
        var large = size > 48;
        var root = new Grid
        {
            Width = size,
            Height = size,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The face ellipse starts with a soft fill and the initial on top; Apply swaps in the
        // picture and hides the letter.
        var face = new Ellipse { Fill = Res("SwAccSoftBrush") };
        root.Children.Add(face);

        var initial = new TextBlock
        {
            Text = Initial(nick),
            FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SwFontBold"],
            FontSize = Math.Round(size * 0.4),
            Foreground = Res("SwAccHiBrush"),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        root.Children.Add(initial);

        void Apply(string path)
        {
            try
            {
                face.Fill = new ImageBrush
                {
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                    ImageSource = new BitmapImage(new Uri(path)) { DecodePixelWidth = (int)Math.Ceiling(size * 2) },
                };
                initial.Visibility = Visibility.Collapsed;
            }
            catch { }             // plik usuniety z cache albo nie-obraz
        }

        // The ring is added last so it draws above the face and the letter.
        root.Children.Add(new Ellipse
        {
            Stroke = ring,
            StrokeThickness = size >= 48 ? 2.5 : 2,
        });

        if (hash != null && hash.StartsWith(PresetPrefix, StringComparison.Ordinal))
        {
            var id = hash[PresetPrefix.Length..];
            var big = OfficialAvatars.NeedsLarge(size);
            var local = OfficialAvatars.CachedFile(id, big);
            if (local != null) Apply(local);

            if (local == null || !local.Contains(big ? "_512_" : "_128_", StringComparison.Ordinal))
            {
                // The dispatcher queue is captured on the UI thread because Apply touches XAML
                // objects and must run there once the background download ends.
                var q = root.DispatcherQueue;
                _ = Task.Run(async () =>
                {
                    var path = await OfficialAvatars.FileAsync(id, big).ConfigureAwait(false);
                    // A failed download leaves whatever is already shown, the cached image or the
                    // initial.
                    if (path != null) q?.TryEnqueue(() => Apply(path));
                });
            }
        }
        else if (!string.IsNullOrEmpty(hash))
        {
            var local = FriendsProfiles.CachedAvatar(hash, large);
            if (local != null) Apply(local);
            else
            {
                var q = root.DispatcherQueue;
                _ = Task.Run(async () =>
                {
                    var path = await FriendsProfiles.AvatarFileAsync(pid, hash, large).ConfigureAwait(false);
                    if (path != null) q?.TryEnqueue(() => Apply(path));
                });
            }
        }

        return root;
    }

    /// <summary>
    /// pierwsza litera nicka, albo "?" gdy nick pusty.
    /// </summary>
    public static string Initial(string nick)
    {
        var s = (nick ?? "").Trim();
        // Only the first UTF-16 unit is taken, so a nick starting with a surrogate pair shows half
        // a character.
        return s.Length == 0 ? "?" : char.ToUpper(s[0]).ToString();
    }
}
