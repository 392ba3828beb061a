/*
 * Resolves and caches PNG icons for tray shortcuts in a per-user shellicons folder under local
 * application data. File and folder icons are keyed by a hash of their path. URLs take their icon
 * from a browser executable, and shell entries are handed to TrayIconHelper. Each lookup checks
 * for an existing PNG before extracting, and failures yield null.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text;

namespace lanneren.Core;

public static class TrayShortcutIconHelper
{
    /// <summary>
    /// Recomputed on every access. TrayIconHelper also writes into this folder, with readable
    /// app-ID names beside the hashed ones.
    /// </summary>
    public static string ShelliconsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LanneRen", "shellicons");

    /// <summary>
    /// The target only has to be non-blank; the icon comes from the default browser, or else the
    /// first installed browser whose icon caches successfully.
    /// </summary>
    public static string? TryGetDefaultUrlIconPath(string? target)
    {
        if (string.IsNullOrWhiteSpace(target))
            return null;

        var defaultBrowser = InstalledBrowserHelper.TryGetDefaultBrowserExecutable();
        if (!string.IsNullOrWhiteSpace(defaultBrowser))
        {
            var iconPath = TryCacheIconFromPath(defaultBrowser);
            if (!string.IsNullOrWhiteSpace(iconPath))
                return iconPath;
        }

        foreach (var candidate in InstalledBrowserHelper.EnumerateInstalledBrowserExecutables())
        {
            var iconPath = TryCacheIconFromPath(candidate);
            if (!string.IsNullOrWhiteSpace(iconPath))
                return iconPath;
        }

        return null;
    }

    public static string? TryCacheIconFromPath(string? path)
    {
        var cachedPath = TryGetCachedIconPath(path);
        if (!string.IsNullOrWhiteSpace(cachedPath))
            return cachedPath;

        if (string.IsNullOrWhiteSpace(path))
            return null;

        // Whitespace is trimmed before quotes, so " \"C:\\a.exe\" " becomes C:\a.exe.
        var normalizedPath = path.Trim().Trim('"');
        if (!File.Exists(normalizedPath) && !Directory.Exists(normalizedPath))
            return null;

        try
        {
            Directory.CreateDirectory(ShelliconsFolder);
            var iconPath = Path.Combine(ShelliconsFolder, BuildCacheKey(normalizedPath) + ".png");

            using var icon = Icon.ExtractAssociatedIcon(normalizedPath);
            if (icon == null)
                return null;

            using var bmp = icon.ToBitmap();
            bmp.Save(iconPath, ImageFormat.Png);
            return iconPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The icon for a shortcut of this kind: the chosen (or default) browser's for a URL, the shell
    /// app's for a shell entry, else the icon of the file or folder the command names; null if none.
    /// </summary>
    public static string? TryResolveIconFromCommand(lanneren.Models.TrayShortcutCommandKind kind, string? storedCommand, string? displayValue, string? browserExecutable)
    {
        // A non-blank display value wins; otherwise one is derived from the stored command for
        // this kind.
        var value = string.IsNullOrWhiteSpace(displayValue)
            ? lanneren.Models.TrayShortcutCommandHelper.GetDisplayValue(storedCommand ?? "", kind)
            : displayValue.Trim();
        switch (kind)
        {
            case lanneren.Models.TrayShortcutCommandKind.Url:
                // The null-coalescing falls through to the default browser only when the chosen
                // executable yields no icon.
                return TryCacheIconFromPath(browserExecutable) ?? TryGetDefaultUrlIconPath(value);
            case lanneren.Models.TrayShortcutCommandKind.Shell:
                return TrayIconHelper.GetAppIconPath(value);
            default:
                return TryCacheIconFromPath(value);
        }
    }

    /// <summary>
    /// Requires the source file or folder to still exist, so a PNG left behind for a deleted target
    /// is not returned.
    /// </summary>
    internal static string? TryGetCachedIconPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;

        var normalizedPath = path.Trim().Trim('"');
        if (!File.Exists(normalizedPath) && !Directory.Exists(normalizedPath))
            return null;

        var cachedPath = Path.Combine(ShelliconsFolder, BuildCacheKey(normalizedPath) + ".png");
        return File.Exists(cachedPath) ? cachedPath : null;
    }

    /// <summary>
    /// Lowercasing makes paths that differ only in case share one file. The 32 characters kept are
    /// the first 16 bytes of the 64-character hex digest.
    /// </summary>
    private static string BuildCacheKey(string input)
    {
        using var sha = SHA256.Create();
        var inputBytes = Encoding.UTF8.GetBytes(input.ToLowerInvariant());
        var hashBytes = sha.ComputeHash(inputBytes);
        return Convert.ToHexString(hashBytes)[..32];
    }
}
