/*
 * Resolves the icon shown next to a process name in a list. The lookup order is a PNG in an icons
 * folder under AppPaths.Pro named after the normalized process name. Failing that, and only when
 * asked, the associated icon of a running process's executable is scaled to 32x32 and saved as
 * that PNG. Otherwise an embedded placeholder is used. FillEntryIconsAsync resolves paths once per
 * distinct name on a background thread, then builds the images on the UI thread. Saved PNGs stay
 * on disk, so a name that was resolved once keeps its icon in later sessions.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Services;

namespace lanneren.Core;

/// <summary>
/// 进程列表图标：优先使用缓存目录中的 PNG 小图；否则（可选）从运行中进程的 EXE 抽取图标并保存为 PNG；都不行则使用内置占位图标。
/// </summary>
public static partial class ProcessListIconHelper
{
    /// <summary>
    /// Pixel size for saved PNGs, for decoding cached files and for the placeholder.
    /// </summary>
    public const int CacheIconPixels = 32;

    /// <summary>
    /// Built on the first GetFallbackIcon call and reused after that.
    /// </summary>
    private static ImageSource? _fallbackIcon;

    /// <summary>图标缓存目录（不存在时创建）。</summary>
    private static string GetIconsFolder()
    {
        // CreateDirectory does nothing when the folder exists, so this runs safely on every
        // cache-path lookup.
        var dir = Path.Combine(AppPaths.Pro, "icons");
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string NormalizeProcessKey(string raw)
    {
        var key = raw.Trim();
        // Example: " Notepad.EXE " becomes "Notepad". Only one suffix is removed, so "a.exe.exe"
        // becomes "a.exe".
        return key.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? key.Substring(0, key.Length - 4) : key;
    }

    private static string SanitizeFileName(string processName)
    {
        // Each invalid character becomes '_', so "a:b" and "a?b" map to the same cache file.
        foreach (var c in Path.GetInvalidFileNameChars())
            processName = processName.Replace(c, '_');
        return processName;
    }

    private static string GetCachePath(string processName)
    {
        var safe = SanitizeFileName(processName);
        return Path.Combine(GetIconsFolder(), $"{safe}.png");
    }

    /// <summary>Caches the icon of a running process with this name (from its exe) while it still runs.</summary>
    public static bool CacheIconFromRunningProcess(string processName)
    {
        // Drops any directory and extension, so "C:\x\foo.exe" gives "foo", but "my.app" also
        // gives "my". A null or blank input returns false.
        var name = Path.GetFileNameWithoutExtension(processName?.Trim() ?? string.Empty);
        if (name.Length == 0) return false;
        try
        {
            // The first matching process whose icon saves wins. The outer catch turns enumeration
            // failures into false.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(name))
            {
                using (p)
                {
                    string path;
                    // Reading MainModule can throw for processes this one may not inspect; such a
                    // process is skipped.
                    try { path = p.MainModule?.FileName; } catch { continue; }
                    if (TrySaveIconToCache(path, processName)) return true;
                }
            }
        }
        catch
        {
        }
        return false;
    }

    /// <summary>从 EXE 路径保存 PNG 到缓存。</summary>
    public static bool TrySaveIconToCache(string exePath, string processName)
    {
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath)) return false;
        // Normalizing here makes the file name match what ResolveIconPath looks up.
        var key = NormalizeProcessKey(processName);
        try
        {
            using var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
            if (icon == null) return false;
            using var bmp = icon.ToBitmap();
            // Any exception from extraction or saving ends in false rather than propagating.
            return TrySaveMiniPng(bmp, GetCachePath(key));
        }
        catch
        {
            return false;
        }
    }

    private static bool TrySaveMiniPng(System.Drawing.Bitmap bmp, string path)
    {
        try
        {
            var dir = Path.GetDirectoryName(path);
            if (dir != null)
                Directory.CreateDirectory(dir);
            
            // 创建满幅32x32图标
            using var iconBitmap = new System.Drawing.Bitmap(CacheIconPixels, CacheIconPixels);
            using (var graphics = System.Drawing.Graphics.FromImage(iconBitmap))
            {
                // 满幅绘制：缩放到32x32
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                // Stretches the source to fill all 32x32 pixels, ignoring its aspect ratio.
                graphics.DrawImage(bmp, 0, 0, CacheIconPixels, CacheIconPixels);
            }
            
            // Overwrites any existing file; the existence check confirms the write.
            iconBitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            return File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    private static bool TryExtractPngFromRunningProcess(string processKey, string cachePath)
    {
        try
        {
            // processKey is already normalized. The path comes from TryGetProcessPath, which needs
            // only limited query rights.
            var processes = Process.GetProcessesByName(processKey);
            foreach (var p in processes)
            {
                try
                {
                    var path = TryGetProcessPath(p.Id);
                    if (string.IsNullOrEmpty(path) || !File.Exists(path)) continue;
                    using var icon = System.Drawing.Icon.ExtractAssociatedIcon(path);
                    if (icon == null) continue;
                    using var bmp = icon.ToBitmap();
                    if (TrySaveMiniPng(bmp, cachePath)) return true;
                }
                catch { }
                finally
                {
                    // Runs even when the return above fires, so the handled process is always
                    // released.
                    p.Dispose();
                }
            }
        }
        catch { }
        return false;
    }

    // 通过 QueryFullProcessImageNameW 读取进程的可执行文件完整路径。
    internal static string? TryGetProcessPath(int pid)
    {
        try
        {
            // A zero handle means the process could not be opened, for example because it exited
            // or access was refused.
            var hProcess = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (hProcess == IntPtr.Zero) return null;

            try
            {
                var buf = new StringBuilder(1024);
                int size = buf.Capacity;
                // size goes in as the buffer capacity (1024 chars) and comes back as the written
                // length. A failed query yields null.
                return QueryFullProcessImageNameW(hProcess, 0, buf, ref size) ? buf.ToString() : null;
            }
            finally
            {
                // The handle is closed whether or not the query succeeded.
                CloseHandle(hProcess);
            }
        }
        catch { return null; }
    }

    private const uint ProcessQueryLimitedInformation = 0x1000;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageNameW(IntPtr handle, int flags, StringBuilder buf, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>内置占位图标。</summary>
    public static ImageSource GetFallbackIcon()
        => _fallbackIcon ??= EmbeddedAssets.GetBitmap("metadata/background", CacheIconPixels);

    /// <summary>
    /// Synchronous: with tryRunningProcess it may extract and write a PNG on the calling thread.
    /// </summary>
    public static ImageSource ResolveIcon(string? displayName, bool tryRunningProcess)
    {
        var path = ResolveIconPath(displayName, tryRunningProcess);
        return path == null ? GetFallbackIcon() : LoadImageFromFile(path);
    }

    /// <summary>
    /// A list row for a process: the given icon, else the cached one, also taken from the running
    /// process when <paramref name="userAdded"/> (a name the user picked from running processes).
    /// </summary>
    public static ProcessListEntryItem CreateEntry(string name, ImageSource? icon = null, bool userAdded = true)
        => new ProcessListEntryItem { ProcessName = name, IconSource = icon ?? ResolveIcon(name, userAdded), IconOpacity = 1.0 };

    /// <summary>
    /// Gives rows without an icon (every row with <paramref name="forceRefresh"/>) their icon: paths are
    /// looked up once per name off the UI thread, the images made on it; stops when
    /// <paramref name="isClosed"/> says the list's window closed. Rows grouped by name share one lookup.
    /// </summary>
    public static async Task FillEntryIconsAsync(IEnumerable<ProcessListEntryItem> items, bool groupByName = false,
        Func<bool>? isClosed = null, bool forceRefresh = false)
    {
        // Null rows and rows with blank names are dropped. Rows that already have an icon are kept
        // only when forceRefresh is set.
        var rows = (items ?? Enumerable.Empty<ProcessListEntryItem>())
            .Where(r => r != null && !string.IsNullOrWhiteSpace(r.ProcessName) && (forceRefresh || r.IconSource == null))
            .ToList();
        if (rows.Count == 0) return;
        // Names are compared case-insensitively, so "Foo" and "foo" share one lookup. After
        // ConfigureAwait(false) the code may resume off the UI thread, which is why Apply is
        // dispatched below.
        var paths = await Task.Run(() => rows.Select(r => r.ProcessName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToDictionary(n => n, n => ResolveIconPath(n, tryRunningProcess: true), StringComparer.OrdinalIgnoreCase)).ConfigureAwait(false);
        // Skips building images if the window closed during the background lookup.
        if (isClosed?.Invoke() == true) return;

        void Apply()
        {
            foreach (var row in rows)
            {
                // Checked per row so a close during the loop stops further work.
                if (isClosed?.Invoke() == true) return;
                // Every filtered row's name is a key, so the null branch only guards against a
                // miss.
                var path = paths.TryGetValue(row.ProcessName, out var p) ? p : null;
                // A name with no resolved path still gets the placeholder, so the row never stays
                // empty.
                row.IconSource = path == null ? GetFallbackIcon() : LoadImageFromFile(path);
                row.IconOpacity = 1.0;
            }
        }

        // Runs inline when already on the UI thread, otherwise hands Apply to the dispatcher.
        if (lanneren.Core.Compat.UiDispatcher.CheckAccess()) Apply();
        else lanneren.Core.Compat.UiDispatcher.Invoke(Apply);
    }

    private static ImageSource LoadImageFromFile(string path)
    {
        // Decodes at the cache size, so larger files are not loaded at full resolution.
        return BitmapDecodeHelper.LoadFromFile(path, CacheIconPixels);
    }

    public static string? ResolveIconPath(string? displayName, bool tryRunningProcess)
    {
        if (string.IsNullOrWhiteSpace(displayName)) return null;

        var key = NormalizeProcessKey(displayName);
        var path = GetCachePath(key);
        // A cached PNG wins without touching any process.
        if (File.Exists(path)) return path;

        // Extraction writes into the same path, so a success returns the cache file and never the
        // executable's path.
        if (tryRunningProcess && TryExtractPngFromRunningProcess(key, path))
            return path;

        return null;
    }

}
