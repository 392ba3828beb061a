using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace lanneren.Services.Bench;

/// <summary>
/// The bench's test module: the DLL beside the bench executable, shipped in the same package.
/// BiosTuneGuideView ensures it before the executable, so a module that landed can be reported
/// as a partial install when the executable fails.
/// </summary>
public static class DllInstaller
{
    /// <summary>True when the installed bench has its test module, signed by us; otherwise installs
    /// the current package and checks again.</summary>
    public static async Task<bool> EnsureAsync(IProgress<BenchDownloadStatus>? report = null, CancellationToken ct = default)
    {
        if (Present()) return true;
        var m = await BenchInstaller.FetchManifestAsync(ct).ConfigureAwait(false);
        if (m == null) return false;
        var progress = new Progress<BenchDownloadProgress>(p => report?.Report(new BenchDownloadStatus("", "", p.Total > 0 ? (double)p.Done / p.Total : null)));
        await BenchInstaller.InstallAsync(m, progress, ct).ConfigureAwait(false);
        return Present();
    }

    private static bool Present()
    {
        if (BenchInstaller.Installed is not { } inst) return false;
        var dll = Path.Combine(inst.Folder, Path.ChangeExtension(inst.Exe, ".dll"));
        return File.Exists(dll) && lanneren.Engine.SignatureChecker.IsOurSignedFile(dll);
    }
}
