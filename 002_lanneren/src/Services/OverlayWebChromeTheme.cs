using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace lanneren.Services;

/// Derives an overlay theme from a Chrome-style theme manifest: its `theme.colors`
/// ([R,G,B] - frame, toolbar, ntp_background, text and link colours) and `theme.images`
/// (theme_frame, theme_toolbar, theme_ntp_background, relative to the unzipped theme folder).
///
/// The manifest is untrusted input: every member is type-checked before use, image paths
/// are joined onto the unzipped folder and containment-checked, and the background image is
/// copied into the theme-images folder rather than referenced in place. A missing value
/// falls back one notch: colour -> averaged image -> a derived or default colour.
internal static class OverlayWebChromeTheme
{
    // Prefix of the ids this source gives its themes.
    public static string IdPrefix = new string(new[] { 'c', 'w', 's', '-' });

    public static OverlayWebTheme.Data From(string folder, JObject manifest, string storeId, string name)
    {
        // A manifest without a theme object yields null, not a default theme.
        if (manifest["theme"] is not JObject theme) return null;
        var colors = theme["colors"] as JObject;
        var images = theme["images"] as JObject;

        // Each colour falls back from the manifest value to the image average to a fixed or
        // derived colour. Toolbar depends on frame, and page and text depend on toolbar, so this
        // order must hold.
        Windows.UI.Color frame = Rgb(colors, "frame")
            ?? Average(Image(images, folder, "theme_frame"))
            ?? OverlayWebTheme.Parse("#202124");
        Windows.UI.Color toolbar = Rgb(colors, "toolbar")
            ?? Average(Image(images, folder, "theme_toolbar"))
            ?? OverlayWebTheme.Mix(frame, Microsoft.UI.Colors.White, 0.08);
        Windows.UI.Color page = Rgb(colors, "ntp_background") ?? toolbar;
        Windows.UI.Color text = Rgb(colors, "tab_text")
            ?? Rgb(colors, "bookmark_text")
            ?? (OverlayWebTheme.Luma(toolbar) > 0.5
                ? OverlayWebTheme.Parse("#202124") : OverlayWebTheme.Parse("#F2F2F5"));
        Windows.UI.Color accent = Rgb(colors, "ntp_link")
            ?? Rgb(colors, "button_background")
            ?? OverlayWebTheme.Parse("#3DDC84");

        // Keep the text readable against the theme's surfaces.
        (text, frame) = OverlayWebTheme.Readable(text, frame, toolbar, page);

        string image = null;
        string imagePath = Image(images, folder, "theme_ntp_background");
        if (imagePath != null)
        {
            Directory.CreateDirectory(OverlayWebTheme.ImageFolder);
            // The copy is named by store id, so re-importing the same theme overwrites its earlier
            // image. The extension is lower-cased.
            image = Path.Combine(OverlayWebTheme.ImageFolder, "cws-" + storeId + Path.GetExtension(imagePath).ToLowerInvariant());
            // The copy is not caught here, so an IO failure propagates to the caller.
            File.Copy(imagePath, image, overwrite: true);
        }

        return new OverlayWebTheme.Data
        {
            Id = "cws-" + storeId,
            Name = name,
            Accent = OverlayWebTheme.Hex(accent),
            Bg = OverlayWebTheme.Hex(OverlayWebTheme.Mix(toolbar, frame, 0.5)),
            Panel = OverlayWebTheme.Hex(frame),
            Card = OverlayWebTheme.Hex(toolbar),
            Fg = OverlayWebTheme.Hex(text),
            Page = OverlayWebTheme.Hex(page),
            Image = image,
            ImageDim = 0
        };
    }

    // --- average colour of an image (fallback for theme_frame / theme_toolbar) ---

    private static Windows.UI.Color? Average(string file)
    {
        if (file == null) return null;
        try
        {
            using var stream = File.OpenRead(file).AsRandomAccessStream();
            // The decode blocks synchronously on the async WinRT call.
            var decoder = Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream).AsTask().GetAwaiter().GetResult();
            var data = decoder.GetPixelDataAsync(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Straight,
                new Windows.Graphics.Imaging.BitmapTransform { ScaledWidth = 8, ScaledHeight = 8 },
                Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
                Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage).AsTask().GetAwaiter().GetResult();
            var pixels = data.DetachPixelData();
            long r = 0, g = 0, b = 0, n = 0;
            for (int i = 0; i + 3 < pixels.Length; i += 4)
            {
                // Pixels with alpha below 32 are skipped. A fully transparent image gives null, so
                // the next fallback is used.
                if (pixels[i + 3] < 32) continue; // skip transparent pixels
                // Bgra8 stores blue first, so byte 0 is B and byte 2 is R.
                b += pixels[i]; g += pixels[i + 1]; r += pixels[i + 2]; n++;
            }
            return n == 0 ? null : Windows.UI.Color.FromArgb(255, (byte)(r / n), (byte)(g / n), (byte)(b / n));
        }
        catch
        {
            return null;
        }
    }

    // --- manifest readers (every member type-checked) ---

    private static Windows.UI.Color? Rgb(JObject colors, string key)
    {
        // A missing key, a non-array or fewer than three entries gives null. Extra entries, such
        // as alpha, are ignored.
        if (colors?[key] is not JArray arr || arr.Count < 3) return null;
        return Windows.UI.Color.FromArgb(255,
            (byte)Math.Clamp((int)arr[0], 0, 255),
            (byte)Math.Clamp((int)arr[1], 0, 255),
            (byte)Math.Clamp((int)arr[2], 0, 255));
    }

    /// An images[key] path, relative to the unzipped folder, only if it resolves INSIDE
    /// it and exists.
    private static string Image(JObject images, string folder, string key)
    {
        if (images?[key]?.Type != JTokenType.String) return null;
        string full = Path.GetFullPath(Path.Combine(folder, (string)images[key]));
        // The separator is appended so a sibling folder that shares the prefix does not pass, and
        // a path resolving to the folder itself is rejected.
        if (!full.StartsWith(Path.GetFullPath(folder) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return null;
        return File.Exists(full) ? full : null;
    }
}
