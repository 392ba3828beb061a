using Microsoft.UI.Xaml.Media.Imaging;

namespace lanneren.Core;

/// <summary>The apps page's hero images: the catalogue image as banner and the app's icon file, decoded for the UI.</summary>
public static class AppHeroImageLoader
{
    public static async Task<BitmapImage?> LoadBannerAsync(string? id, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        var path = await Task.Run(() => RemoteImageHelper.EnsureAppLaunchImageOnDiskAsync(id), token).ConfigureAwait(true);
        if (token.IsCancellationRequested || string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        return await BitmapDecodeHelper.LoadFromFileCopiedAsync(path, 480).ConfigureAwait(true);
    }

    /// <summary>The icon file under the app folder (made from <paramref name="url"/>'s cached image when missing).</summary>
    public static async Task<BitmapImage?> LoadIconAsync(string? id, string url, string? name, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        var main = (Microsoft.UI.Xaml.Application.Current as App)?.mainfolderofapp ?? AppPaths.Root;
        var path = await Task.Run(async () =>
        {
            var file = await RemoteImageHelper.EnsureAppIconOnDiskAsync(main, id).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(file) && !string.IsNullOrWhiteSpace(url)
                ? RemoteImageHelper.EnsureLocalAppIcon(main, id, url)
                : file;
        }, token).ConfigureAwait(true);
        if (token.IsCancellationRequested || string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        return await BitmapDecodeHelper.LoadFromFileCopiedAsync(path, 48).ConfigureAwait(true);
    }
}
