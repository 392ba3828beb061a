/*
 * Finds or fetches a helper executable once per process. Callers await EnsureExeAsync, which
 * stores a single EnsureCoreAsync task under a lock, so concurrent callers share one lookup or
 * download. The core first copies a bundled license text into the cache folder and checks several
 * local paths. If none passes the size and header check, it downloads into a ".part" file,
 * validates it and moves it into the cache. An exception clears the stored task so a later call
 * retries, and ResetEnsure clears it explicitly.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace lanneren.Services
{
    /// <summary>Ensures PresentMon 1.9.2 exists on disk (bundled or cached download from GitHub releases).</summary>
    internal static class FpsPresentMonBootstrap
    {
        public const string Version = "1.9.2";
        private const string FileName = "PresentMon-1.9.2-x64.exe";
        private const string Url =
            "https://github.com/GameTechDev/PresentMon/releases/download/v1.9.2/PresentMon-1.9.2-x64.exe";

        private static readonly object Gate = new();
        private static Task<string?>? _ensure;

        public static string CacheDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LanneRen", "tools", "PresentMon");

        public static string CacheExe => Path.Combine(CacheDir, "PresentMon.exe");

        public static string? TryGetLocalExe()
        {
            // The order of this array sets priority: copies next to the application win over the
            // per-user cache.
            var candidates = new[]
            {
                Path.Combine(AppContext.BaseDirectory, "PresentMon.exe"),
                Path.Combine(AppContext.BaseDirectory, "tools", "PresentMon", "PresentMon.exe"),
                Path.Combine(AppContext.BaseDirectory, FileName),
                CacheExe,
            };
            foreach (var p in candidates)
            {
                if (LooksLikeExe(p)) return p;
            }

            return null;
        }

        public static Task<string?> EnsureExeAsync()
        {
            lock (Gate)
            {
                // Starts the work at most once, and later callers receive the same task, including
                // its completed result.
                _ensure ??= EnsureCoreAsync();
                return _ensure;
            }
        }

        public static void ResetEnsure()
        {
            lock (Gate)
            {
                _ensure = null;
            }
        }

        private static async Task<string?> EnsureCoreAsync()
        {
            PlaceMitNotice();
            var local = TryGetLocalExe();
            if (local != null) return local;

            try
            {
                Directory.CreateDirectory(CacheDir);
                // Writing under a temporary name keeps a half-finished download from being picked
                // up as CacheExe by TryGetLocalExe.
                var tmp = CacheExe + ".part";
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("LanneRen/2.0");
                // ResponseHeadersRead lets the body stream straight to disk instead of being
                // buffered whole in memory first.
                using var resp = await http.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                await using (var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                await using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await stream.CopyToAsync(fs).ConfigureAwait(false);
                }

                if (!LooksLikeExe(tmp))
                {
                    try { File.Delete(tmp); } catch { }
                    // This path returns null without clearing _ensure, so unlike the catch below
                    // it is not retried until ResetEnsure is called.
                    return null;
                }

                if (File.Exists(CacheExe))
                {
                    try { File.Delete(CacheExe); } catch { }
                }

                File.Move(tmp, CacheExe, overwrite: true);
                PlaceMitNotice();
                return LooksLikeExe(CacheExe) ? CacheExe : null;
            }
            catch
            {
                // Takes the lock again because this runs after awaits, possibly on another thread
                // than the caller.
                lock (Gate) _ensure = null;
                return null;
            }
        }

        private static void PlaceMitNotice()
        {
            try
            {
                Directory.CreateDirectory(CacheDir);
                var dest = Path.Combine(CacheDir, "LICENSE.txt");
                var src = Path.Combine(AppContext.BaseDirectory, "Assets", "Legal", "PresentMon-LICENSE.txt");
                if (File.Exists(src)) File.Copy(src, dest, overwrite: true);
            }
            catch { }
        }

        private static bool LooksLikeExe(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;
                var fi = new FileInfo(path);
                // Rejects files outside 80,000 to 40,000,000 bytes, such as an empty file or a
                // small HTML error page.
                if (fi.Length < 80_000 || fi.Length > 40_000_000) return false;
                Span<byte> head = stackalloc byte[2];
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (fs.Read(head) < 2) return false;
                // "MZ" is the two-byte signature that begins a Windows executable image.
                return head[0] == (byte)'M' && head[1] == (byte)'Z';
            }
            catch
            {
                return false;
            }
        }
    }
}
