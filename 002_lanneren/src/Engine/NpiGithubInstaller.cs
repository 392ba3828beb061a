/*
 * Lists installable releases from a JSON catalog and installs a chosen one into a per-version
 * folder under the app's main folder. GetCatalogAsync supplies Release entries, and EnsureAsync
 * passes one entry's Url to DownloadAsync. EnsureAsync checks the bytes against that entry's
 * SHA-256, extracts a fixed set of zip entries and writes a marker file. The marker is checked
 * both before and after taking a one-slot gate, so concurrent callers end up with one install per
 * version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;

namespace lanneren.Engine;

internal static partial class NpiGithubInstaller
{
    /// <summary>
    /// One catalog entry, filled from the catalog JSON by matching property names.
    /// </summary>
    internal sealed class Release
    {
        public string Version { get; init; } = "";
        public string Url { get; init; } = "";
        public string Sha256 { get; init; } = "";
        public bool Prerelease { get; init; }
        public double MinDriver { get; init; }
        public double MaxDriver { get; init; }
    }

    // Explicit allowlist of files to extract from the zip.
    private static readonly string[] ZipFiles = { @"IO\WinRing0x64.dll", @"binsysSPDWr.exe", @"binsysSPDWr64.exe" };

    // Ceiling against oversized downloads, checked before any hash-and-extract.
    private const long MaxZipBytes = 20L * 1024 * 1024;
    private static readonly HttpClient Http = HttpUtil.NewClient(user: "LanneRen");

    /// <summary>
    /// Holds one slot, so only one download and extract runs at a time across all versions.
    /// </summary>
    private static readonly SemaphoreSlim InstallGate = new(1, 1);
    private static List<Release>? _cache;
    private static DateTime _cacheAtUtc = DateTime.MinValue;

    public static async Task<List<Release>> GetCatalogAsync()
    {
        var json = await HttpUtil.GetStringAsync(App.Catalog + "/npi-gh.json").ConfigureAwait(false);
        try
        {
            // A JSON literal null gives an empty list rather than null; malformed JSON is rethrown
            // as InvalidOperationException.
            return JsonSerializer.Deserialize<List<Release>>(json) ?? new List<Release>();
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("Catalog invalide (JSON malforme reçu).");
        }
    }

    public static async Task<bool> EnsureAsync(Release rel)
    {
        var dir = Path.Combine(((App)Application.Current).mainfolderofapp, "apps", "npi-lanneren", rel.Version);
        // If the marker exists, an earlier install finished, so this returns without taking the
        // gate.
        if (File.Exists(Path.Combine(dir, App.SmokenPathMarkerFile))) return true;

        await InstallGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Checked again after waiting, because another caller may have finished the same
            // version meanwhile.
            if (File.Exists(Path.Combine(dir, App.SmokenPathMarkerFile))) return true;
            // When InstallStateMarker.CanContinue rejects the folder, this returns false without
            // downloading anything.
            if (!InstallStateMarker.CanContinue(dir)) return false;
            InstallStateMarker.MarkInProgress(dir);
            Directory.CreateDirectory(dir);
            var bytes = await DownloadAsync(rel.Url).ConfigureAwait(false);
            // The computed hash is uppercase hex, so the case-insensitive compare accepts the
            // catalog value in either case. On a mismatch it throws before any file is extracted.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), rel.Sha256, StringComparison.OrdinalIgnoreCase)) throw new Exception("Empreinte SHA256 invalide");

            // Extract the exact files we need into the per-version dir.
            using (var ms = new MemoryStream(bytes))
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                // Matches the whole entry path, folder included, ignoring case.
                Func<string, ZipArchiveEntry?> find = n => archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, n, StringComparison.OrdinalIgnoreCase));
                foreach (var n in ZipFiles)
                {
                    var entry = find(n)
                        ?? throw new FileNotFoundException("Fichier manquant dans le zip: " + n);
                    string target;
                    // Path.GetFileName keeps only the last segment, so IO\WinRing0x64.dll is
                    // written directly into dir.
                    try { target = Path.Combine(dir, Path.GetFileName(n)); }
                    catch (ArgumentException ex) { throw new InvalidOperationException("Zip path unsafe " + n, ex); }
                    entry.ExtractToFile(target, true);
                }
            }
            // Written only after every listed entry was extracted. On any exception before this,
            // the marker is absent and ClearInProgress is not reached.
            File.WriteAllText(Path.Combine(dir, App.SmokenPathMarkerFile), Win32.Date(DateTime.Now));
            InstallStateMarker.ClearInProgress(dir);
            return true;
        }
        finally { InstallGate.Release(); }
    }

    private static async Task<byte[]> DownloadAsync(string url)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Reading headers first lets Content-Length be checked before the body is buffered.
        using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        // A missing length becomes -1 and passes the first check; the second check applies after
        // reading. For example, 25 MiB exceeds the 20,971,520-byte cap.
        var total = resp.Content.Headers.ContentLength ?? -1L;
        if (total > MaxZipBytes) throw new InvalidOperationException("Refused: payload GitHub > plafond de l'app.");
        var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        if (bytes.LongLength > MaxZipBytes) throw new InvalidOperationException("Refused: payload GitHub reçu dépasse le plafond pendant le téléchargement.");
        return bytes;
    }
}
