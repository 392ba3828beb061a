/*
 * Loads an image as a WinUI BitmapImage from a path. App asset paths go straight to
 * EmbeddedAssets.GetBitmap. Other paths are first extracted to disk through
 * EmbeddedAssets.GetTempFile and then loaded the same way, with a console message when nothing
 * loads. The other members are one-line wrappers over framework calls, and the static constructor
 * runs InitializeStaticState.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace lanneren.Core;

/// <summary>Image helpers for icon files and embedded assets.</summary>
public static partial class IconHelper
{
    private static string GetTempDirectory() => Path.GetTempPath();

    /// <summary>Legacy path argument; UI uses <see cref="EmbeddedAssets.GetBitmap"/>.</summary>
    public static Microsoft.UI.Xaml.Media.Imaging.BitmapImage? OpenMSUIBitmapImageFromPath(string path)
    {
        if (EmbeddedAssets.IsAppAssetPath(path))
            return EmbeddedAssets.GetBitmap(path);

        EmbeddedAssets.GetTempFile(path);
        // GetBitmap resolves the path as an embedded resource too, so a path without the
        // Assets/Images/ prefix, such as 'Icons/x.png', still loads here.
        if (EmbeddedAssets.GetBitmap(path) is { } b)
            return b;

        // Reached when the path names no embedded resource or decoding throws, since GetBitmap
        // returns null in both cases.
        Log(Concat("Image file not found: ", path));
        return null;
    }

    private static Guid _instanceId;
    private static System.IntPtr[] _handles;

    private static Guid NewId() => Guid.NewGuid();
    private static string FormatGuid(ref Guid a, string b) => a.ToString(b);

    private static string Concat(string a, string b, string c) => a + b + c;
    private static string CombinePath(string a, string b) => Path.Combine(a, b);
    private static Bitmap ToBitmap(Icon a) => a.ToBitmap();
    private static ImageFormat PngFormat() => ImageFormat.Png;
    private static void SaveImage(Image a, string b, ImageFormat c) => a.Save(b, c);
    private static void DisposeObject(IDisposable a) => a.Dispose();
    private static Uri CreateUri(string a, UriKind b) => new Uri(a, b);
    private static Microsoft.UI.Xaml.Media.Imaging.BitmapImage CreateBitmapImage(Uri a) => new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(a);
    private static string GetMessage(Exception a) => a.Message;
    private static string Concat(string a, string b) => a + b;
    private static void Log(string a) => Console.WriteLine(a);
    static IconHelper() => InitializeStaticState();
}
