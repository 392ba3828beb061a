using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using lanneren.Engine.Windows;

namespace lanneren.Core;

/// <summary>
/// Whether the PawnIO driver is there, the install prompt (PawnIoInstallWindow), and the run of the
/// PawnIO setup program. Nothing is downloaded: the setup is taken from beside the app
/// (PawnIO_setup.exe); where it is absent, the install fails with the reason.
/// </summary>
internal static class PawnIoInstaller
{
    internal const string SetupFileName = "PawnIO_setup.exe";

    /// <summary>True when PawnIOLib.dll can be loaded (Windows with PawnIO installed).</summary>
    public static bool IsInstalled()
    {
        if (!OperatingSystem.IsWindows()) return false;
        string lib = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PawnIO", "PawnIOLib.dll");
        if (NativeLibrary.TryLoad(File.Exists(lib) ? lib : "PawnIOLib.dll", out IntPtr h))
        {
            NativeLibrary.Free(h);
            return true;
        }
        return false;
    }

    /// <summary>Shows the install prompt unless PawnIO is installed already.</summary>
    public static Task PromptIfMissingAsync(string why)
        => IsInstalled() ? Task.CompletedTask : PromptNowAsync(why);

    /// <summary>Shows the install prompt and waits until it closes.</summary>
    public static Task<PawnIoInstallOutcome> PromptNowAsync(string why) => PawnIoInstallWindow.ShowAsync(why);

    /// <summary>Runs the setup without the prompt; throws with the reason when it cannot.</summary>
    public static async Task DownloadAndInstallAsync()
    {
        if (IsInstalled()) return;
        if (await RunSetupAsync(CancellationToken.None, _ => { }).ConfigureAwait(false) != PawnIoInstallOutcome.Restarting)
            throw new InvalidOperationException(LangExtension.Get("PawnIO_DownloadFailed_Empty"));
    }

    /// <summary>
    /// Runs the PawnIO setup (elevated, silent) and reports its steps through status. Restarting
    /// once installed, Failed when the setup ends with an error; throws when there is no setup.
    /// </summary>
    public static async Task<PawnIoInstallOutcome> RunSetupAsync(CancellationToken ct, Action<string> status)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("PawnIO runs on Windows only.");
        string setup = Path.Combine(AppContext.BaseDirectory, SetupFileName);
        if (!File.Exists(setup))
            throw new FileNotFoundException(LangExtension.Get("PawnIO_DownloadFailed_Empty"), setup);
        ct.ThrowIfCancellationRequested();
        status(LangExtension.Get("PawnIO_Title"));
        using Process? p = Process.Start(new ProcessStartInfo(setup, "-install -silent") { UseShellExecute = true, Verb = "runas" });
        if (p == null) return PawnIoInstallOutcome.Failed;
        await p.WaitForExitAsync(ct).ConfigureAwait(false);
        if (p.ExitCode != 0 || !IsInstalled()) return PawnIoInstallOutcome.Failed;
        status(LangExtension.Get("PawnIO_Installed_Restart"));
        return PawnIoInstallOutcome.Restarting;
    }
}
