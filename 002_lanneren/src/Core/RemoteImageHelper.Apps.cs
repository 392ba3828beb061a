namespace lanneren.Core;

/// <summary>The apps page's icon and launch image files, kept under the app folder per catalogue id.</summary>
public static partial class RemoteImageHelper
{
    private static string AppIconFile(string mainFolder, string id) =>
        Path.Combine(string.IsNullOrWhiteSpace(mainFolder) ? AppPaths.Root : mainFolder, "Images", "apps", SafeId(id) + ".png");

    private static string SafeId(string id)
    {
        var s = (id ?? "").Trim();
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s;
    }

    /// <summary>True when the app's icon file is not in the app folder yet.</summary>
    public static bool IsAppIconMissingOnDisk(string mainFolder, string id) => !File.Exists(AppIconFile(mainFolder, id));

    /// <summary>The app's icon file, copied from the catalogue image (downloaded once) when missing; "" when there is none.</summary>
    public static async Task<string> EnsureAppIconOnDiskAsync(string mainFolder, string id)
    {
        var file = AppIconFile(mainFolder, id);
        if (File.Exists(file)) return file;
        var cached = await EnsureAppLaunchImageOnDiskAsync(id).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(cached) || !File.Exists(cached)) return "";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.Copy(cached, file, true);
            return file;
        }
        catch { return cached; }
    }

    /// <summary>The cached file of the app's catalogue image (the app list line's image address); "" when there is none.</summary>
    public static async Task<string> EnsureAppLaunchImageOnDiskAsync(string id)
    {
        var url = CatalogImageUrlOf(id);
        if (url.Length == 0) return "";
        return TryGetCachedPath(url) ?? await DownloadToCacheAsync(url).ConfigureAwait(false) ?? "";
    }

    // App list lines: id|name|image|exe|functions|pathneed.
    private static string CatalogImageUrlOf(string id)
    {
        var lines = (Microsoft.UI.Xaml.Application.Current as App)?.appslist;
        if (lines is null || string.IsNullOrWhiteSpace(id)) return "";
        foreach (var line in lines)
        {
            var p = (line ?? "").Split('|');
            if (p.Length > 2 && string.Equals(p[0].Trim().Trim('"'), id.Trim(), StringComparison.OrdinalIgnoreCase))
                return NormalizeCatalogImageUrl(p[2]);
        }
        return "";
    }
}
