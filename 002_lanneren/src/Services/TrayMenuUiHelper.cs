using System;
using System.IO;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace lanneren.Services;

/// <summary>Icons of the tray menu rows: the app's own artwork (Assets) or an icon file of a shortcut.</summary>
internal static class TrayMenuUiHelper
{
    private const int DefaultSize = 15;

    /// <summary>An icon from the app's Assets folder (path relative to it, e.g. "menu-icons/exit32x32.png").</summary>
    public static IconElement CreateAppxIcon(string assetPath, int size) =>
        Icon(new Uri("ms-appx:///Assets/" + assetPath.TrimStart('/')), size);

    /// <summary>An icon from a file, ms-appx or http address; null when there is none to show.</summary>
    public static IconElement? TryCreateIcon(string? path, int size)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var p = path.Trim().Trim('"');
        if (p.Contains("://", StringComparison.Ordinal))
            return Uri.TryCreate(p, UriKind.Absolute, out var uri) ? Icon(uri, size) : null;
        if (!File.Exists(p)) return null;
        try { return Icon(new Uri(Path.GetFullPath(p)), size); }
        catch (UriFormatException) { return null; }
    }

    /// <summary>The row's own icon, or the app artwork named by fallbackAsset when it has none.</summary>
    public static IconElement IconForMenu(string? path, string fallbackAsset) =>
        TryCreateIcon(path, DefaultSize) ?? CreateAppxIcon(fallbackAsset, DefaultSize);

    private static IconElement Icon(Uri uri, int size) =>
        new ImageIcon { Source = new BitmapImage(uri) { DecodePixelWidth = size * 2 }, Width = size, Height = size };
}
