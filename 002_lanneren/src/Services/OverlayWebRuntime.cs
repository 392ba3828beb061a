/*
 * Checks whether a WebView2 runtime is available and, if it is not, installs one. Microsoft's
 * bootstrapper is downloaded into a temp folder, its signature is checked, and it is run silently.
 * Ready is the same test used before and after the install. InstallAsync reports progress through
 * the status callback and throws if the signature check fails, the installer cannot start, the
 * wait is cancelled, or no runtime is found afterwards. The downloaded file is deleted on every
 * path.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using lanneren.Core;
using lanneren.Engine;

namespace lanneren.Services;

/// <summary>WebView2 is preinstalled on almost everything, but not always up to date (Windows 10 LTSC is a common gap).
/// Install it on-demand and only from Microsoft - the Evergreen Bootstrapper URL is Microsoft's documented
/// permanent link, which downloads the evergreen runtime.</summary>
internal static class OverlayWebRuntime
{
    private const string BootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    public static bool Ready()
    {
        // An empty version string and any exception both count as not ready.
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch { return false; }
    }

    public static async Task InstallAsync(Action<string> status, CancellationToken ct)
    {
        var dir = Path.Combine(AppPaths.Temp, "webview2");
        var exe = Path.Combine(dir, "MicrosoftEdgeWebview2Setup.exe");
        Directory.CreateDirectory(dir);
        try
        {
            status(LangExtension.Get("overlay_web_install_downloading", "Downloading the installer..."));
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("LanneRen/2.0");
            await File.WriteAllBytesAsync(exe, await http.GetByteArrayAsync(BootstrapperUrl, ct), ct);

            // An empty reason means the signature was accepted; any other text stops the install
            // before the file is ever run.
            var why = SignatureChecker.WhyNotMicrosoft(exe);
            if (why.Length > 0)
            {
                CrashProbe.Line("OverlayWeb: installer signature " + why + ", " + new FileInfo(exe).Length + " B");
                throw new InvalidOperationException(LangExtension.Get("overlay_web_install_badsign",
                    "The downloaded installer is not signed by Microsoft. Nothing was installed."));
            }

            status(LangExtension.Get("overlay_web_install_running", "Installing the browser engine, this can take a minute..."));
            using var p = Process.Start(new ProcessStartInfo(exe, "/silent /install") { UseShellExecute = false, CreateNoWindow = true })
                ?? throw new InvalidOperationException("start");
            // The wait ends on the caller's token or after ten minutes, whichever comes first.
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(TimeSpan.FromMinutes(10));
            await p.WaitForExitAsync(limit.Token);
            CrashProbe.Line("OverlayWeb: installer exit " + p.ExitCode);

            // The exit code is only logged. Success is judged by Ready alone, so a nonzero exit
            // with a working runtime still passes.
            if (!Ready())
                throw new InvalidOperationException(string.Format(LangExtension.Get("overlay_web_install_failed",
                    "Installation did not finish (code {0})."), p.ExitCode));
            CrashProbe.Line("OverlayWeb: runtime installed " + CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        finally
        {
            // A failed delete is swallowed so it cannot replace the method's own result or
            // exception.
            try { File.Delete(exe); } catch { }
        }
    }
}
