using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace lanneren.Services.Bench;

/// <summary>Install state for a simple progress line: what happens, a detail (MB done of total) and
/// the fraction done (null while it is not known).</summary>
public sealed record BenchDownloadStatus(string Text, string Detail, double? Fraction);

public static partial class BenchInstaller
{
    /// <summary>
    /// Makes sure a runnable Bench is installed: keeps the installed one when it is current and
    /// verifies, otherwise fetches the manifest and installs it. True when a runnable copy is there.
    /// </summary>
    public static async Task<bool> EnsureAsync(IProgress<BenchDownloadStatus>? report = null, CancellationToken ct = default)
    {
        var have = Installed;
        var m = await FetchManifestAsync(ct).ConfigureAwait(false);
        if (have != null && (m == null || !IsNewer(m, have)) && await VerifyForRunAsync(ct).ConfigureAwait(false) == null) return true;
        if (m == null) return false;
        var progress = new Progress<BenchDownloadProgress>(p => report?.Report(new BenchDownloadStatus(
            // The download line as the Bench page words it: done / total, speed, time left (m:ss).
            p.Stage is "download" or "retry" && p.Total > 0 ? string.Format(CultureInfo.CurrentCulture, L("bench_progress_download"),
                (p.Done / 1048576.0).ToString("0", CultureInfo.CurrentCulture) + " MB", (p.Total / 1048576.0).ToString("0", CultureInfo.CurrentCulture) + " MB",
                (p.BytesPerSecond / 1048576.0).ToString("0.0", CultureInfo.CurrentCulture) + " MB/s", Eta(p)) : "",
            "",
            p.Total > 0 ? (double)p.Done / p.Total : null)));
        await InstallAsync(m, progress, ct).ConfigureAwait(false);
        return Installed != null && await VerifyForRunAsync(ct).ConfigureAwait(false) == null;
    }

    /// <summary>Time left of a download as the Bench page shows it (m:ss).</summary>
    private static string Eta(BenchDownloadProgress p)
    {
        double s = p.BytesPerSecond > 0 ? (p.Total - p.Done) / p.BytesPerSecond : 0;
        return $"{(int)(s / 60)}:{(int)(s % 60):00}";
    }

    private static string L(string key) => lanneren.Core.LangExtension.Get(key, null);
}
