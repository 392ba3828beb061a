/*
 * Turns a Start-menu app ID into a PNG of its shell icon and caches that PNG in the shared
 * shellicons folder. IDs are trimmed and stripped of a leading shell:AppsFolder\ prefix, and then
 * made into file names. A PNG that already exists on disk is returned without touching the shell.
 * Otherwise the app's PIDL is looked up and passed to SHGetFileInfo. The resulting icon handle is
 * copied, destroyed, and written out as PNG. Every failure path returns null instead of throwing.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;

namespace lanneren.Core;

/// <summary>
/// Extracts installed app icons as PNG files using SHGetFileInfo (Windows Shell icon handler).
/// </summary>
public static class TrayIconHelper
{
    /// <summary>
    /// Matched case-insensitively and removed, so "shell:AppsFolder\X" and "X" map to the same
    /// cache file.
    /// </summary>
    private const string ShellAppsFolderPrefix = "shell:AppsFolder\\";

    /// <summary>
    /// Serializes the PIDL lookup, the shell icon call and the PNG write across threads.
    /// </summary>
    private static readonly object ShellIconLock = new();

    /// <summary>
    /// Sequential Unicode layout mirrors the native SHFILEINFO. Its fixed 260- and 80-character
    /// buffers keep Marshal.SizeOf equal to the size the shell expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
        public string szTypeName;
    }

    [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
    private static extern bool DestroyIcon(nint hIcon);

    /// <summary>
    /// The path parameter is declared as nint because, with SHGFI_PIDL set, the shell reads it as
    /// an item ID list rather than a string.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo", CharSet = CharSet.Unicode)]
    private static extern nint SHGetFileInfo(
        nint pszPath,
        uint dwFileAttributes,
        ref SHFILEINFO psfi,
        uint cbFileInfo,
        uint uFlags
    );

    public static string? GetAppIconPath(string? appId)
    {
        var cachedPath = TryGetCachedAppIconPath(appId);
        if (!string.IsNullOrWhiteSpace(cachedPath))
            return cachedPath;

        var normalizedAppId = NormalizeShellName(appId);
        if (string.IsNullOrEmpty(normalizedAppId))
            return null;

        Directory.CreateDirectory(TrayShortcutIconHelper.ShelliconsFolder);
        var iconPath = GetShellIconCachePath(normalizedAppId);
        if (string.IsNullOrEmpty(iconPath))
            return null;

        if (File.Exists(iconPath))
            return iconPath;

        lock (ShellIconLock)
        {
            // Kept outside the try so the finally can free whatever PIDL was obtained, even when a
            // later step throws.
            var pidl = IntPtr.Zero;
            try
            {
                pidl = ShellHelper.FindAppsFolderItemPidL(normalizedAppId);
                if (pidl == IntPtr.Zero)
                    return null;

                var shinfo = new SHFILEINFO();
                SHGetFileInfo(
                    pidl,
                    0,
                    ref shinfo,
                    (uint)Marshal.SizeOf(typeof(SHFILEINFO)),
                    0x000000100 | 0x000000008 /* SHGFI_ICON | SHGFI_PIDL */
                );

                if (shinfo.hIcon == IntPtr.Zero)
                    return null;

                // The clone gives the managed Icon its own copy, which stays valid after the
                // native handle is destroyed on the next line.
                using var icon = (Icon)Icon.FromHandle(shinfo.hIcon).Clone();

                // Clean up the shell icon handle (clone already made underlying pixel data)
                DestroyIcon(shinfo.hIcon);

                using var bmp = icon.ToBitmap();
                bmp.Save(iconPath, ImageFormat.Png);
                return iconPath;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Zero means the lookup never returned a PIDL, so there is no COM allocation to
                // release.
                if (pidl != IntPtr.Zero)
                    ShellNative.CoTaskMemFree(pidl);
            }
        }
    }

    public static string? TryGetCachedAppIconPath(string? appId)
    {
        var normalizedAppId = NormalizeShellName(appId);
        if (string.IsNullOrEmpty(normalizedAppId))
            return null;

        var iconPath = GetShellIconCachePath(normalizedAppId);
        return File.Exists(iconPath) ? iconPath : null;
    }

    /// <summary>
    /// Normalizes again so callers passing a raw prefixed ID get the same file name. Returns null
    /// for blank input.
    /// </summary>
    internal static string? GetShellIconCachePath(string appId)
    {
        var normalizedAppId = NormalizeShellName(appId);
        if (string.IsNullOrEmpty(normalizedAppId))
            return null;

        return Path.Combine(TrayShortcutIconHelper.ShelliconsFolder, SanitizeFileName(normalizedAppId) + ".png");
    }

    private static string NormalizeShellName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var normalized = value.Trim();
        if (normalized.StartsWith(ShellAppsFolderPrefix, StringComparison.OrdinalIgnoreCase))
            normalized = normalized.Substring(ShellAppsFolderPrefix.Length);

        return normalized;
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_', e.g. "a:b" becomes "a_b". A result that
    /// trims to empty becomes "_", so a file name always exists.
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        var builder = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            builder.Append(Array.IndexOf(invalidChars, c) >= 0 ? '_' : c);
        }

        var sanitized = builder.ToString().Trim();
        return string.IsNullOrEmpty(sanitized) ? "_" : sanitized;
    }
}
