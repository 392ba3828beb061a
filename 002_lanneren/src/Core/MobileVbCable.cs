/*
 * Checks whether the virtual audio cable driver looks installed and, if not, downloads its driver
 * pack zip, unpacks it into a temp folder, checks the setup program's Authenticode signature and
 * signer name, then starts it elevated and waits for it to exit. InstallAsync drives each step:
 * DownloadZipAsync streams the zip and checks its size and header, FindSetup picks the installer,
 * and EnsureSigned must pass before launch. IsBusy is shared static state that makes a call during
 * a running install return at once, and it is cleared on every exit path. Progress runs from 0 to
 * 0.85 during the download, then steps to 0.86, 0.90 and 1.0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace lanneren.Core;

/// <summary>
/// VB-CABLE 官网 Driver Pack 下载 + 签名校验 + UAC 提权安装。
/// </summary>
internal static class MobileVbCable
{
    public static string SiteUrl = "https://vb-audio.com/Cable/index.htm";
    public static string DonateUrl = "https://vb-audio.com/Donate/donate_to_VBAudio.htm?lang=en";
    public static string ZipUrl = "https://download.vb-audio.com/Download_CABLE/VBCABLE_Driver_Pack45.zip";

    /// <summary>
    /// The 8 MiB cap is checked against both the declared Content-Length and the bytes actually
    /// read, so a missing or understated header cannot let a larger body through.
    /// </summary>
    private const long MaxZipBytes = 8388608L;

    /// <summary>
    /// One client is reused for every download; its two-minute timeout bounds each send.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

    public static bool IsBusy { get; private set; }

    public static bool IsInstalled()
    {
        try
        {
            // Any one of three signals counts: the install folder, either driver file, or an
            // uninstall entry. Any exception, such as a denied registry read, lands in the catch
            // and gives false.
            if (Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VB", "CABLE"))) return true;
            var sys32 = Environment.SystemDirectory;
            if (File.Exists(Path.Combine(sys32, "drivers", "vbaudio_cable64_win7.sys"))
                || File.Exists(Path.Combine(sys32, "drivers", "vbaudio_cable64.sys"))) return true;
            if (UninstallMentionsCable()) return true;
        }
        catch { }
        return false;
    }

    public static async Task InstallAsync(IProgress<double>? progress, CancellationToken ct)
    {
        // Returns silently if busy or already detected, so the caller cannot tell that no install
        // took place.
        if (IsBusy || IsInstalled()) return;
        IsBusy = true;
        try
        {
            var work = Path.Combine(Path.GetTempPath(), "LanneRen", "vbcable");
            Directory.CreateDirectory(work);
            var zip = Path.Combine(work, "VBCABLE_Driver_Pack45.zip");
            var extract = Path.Combine(work, "pack");
            // Removes an earlier extraction so that FindSetup cannot pick up a stale installer
            // from a previous run.
            if (Directory.Exists(extract)) Directory.Delete(extract, true);
            Directory.CreateDirectory(extract);

            await DownloadZipAsync(zip, progress, ct).ConfigureAwait(false);
            progress?.Report(0.86);
            // Cancellation is checked here because ExtractToDirectory takes no token.
            ct.ThrowIfCancellationRequested();
            ZipFile.ExtractToDirectory(zip, extract, overwriteFiles: true);
            progress?.Report(0.90);

            var exe = FindSetup(extract) ?? throw new InvalidOperationException("VBCABLE_Setup_x64.exe");
            // Must run before Process.Start, since it throws when the check fails.
            EnsureSigned(exe);
            // The "runas" verb with shell execute asks for elevation through UAC; if the prompt is
            // declined, Process.Start throws.
            var psi = new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? extract,
                UseShellExecute = true,
                Verb = "runas",
            };
            using var proc = Process.Start(psi) ?? throw new InvalidOperationException("setup");
            // Cancelling only ends the wait; the setup process keeps running.
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
            progress?.Report(1.0);
        }
        finally { IsBusy = false; }
    }

    private static bool UninstallMentionsCable()
    {
        // Both the native and the 32-bit registry views are searched.
        foreach (var root in new[] { "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall", "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall" })
        {
            using var uninstallKey = Registry.LocalMachine.OpenSubKey(root);
            if (uninstallKey == null) continue;
            foreach (var name in uninstallKey.GetSubKeyNames())
            {
                using var key = uninstallKey.OpenSubKey(name);
                var dn = key?.GetValue("DisplayName") as string ?? "";
                // An entry matches only if its DisplayName contains the vendor text and also the
                // product word.
                if (dn.IndexOf("VB-Audio", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (dn.IndexOf("Cable", StringComparison.OrdinalIgnoreCase) >= 0
                    || dn.IndexOf("CABLE", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
        }
        return false;
    }

    private static async Task DownloadZipAsync(string dest, IProgress<double>? progress, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://download.vb-audio.com/Download_CABLE/VBCABLE_Driver_Pack45.zip");
        request.Headers.TryAddWithoutValidation("User-Agent", "LanneRen/2.0 (VB-CABLE install)");
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        long? total = response.Content.Headers.ContentLength;
        // A null length skips this check, and the byte count in the loop still applies the cap.
        if (total is > MaxZipBytes) throw new InvalidOperationException("zip");
        await using var net = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using (var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var buffer = new byte[65536];
            long copied = 0;
            var headerChecked = false;
            int read;
            while ((read = await net.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
            {
                if (!headerChecked)
                {
                    // Only the first chunk is checked for the two-byte zip signature; if that
                    // chunk is shorter than two bytes, the download is rejected even when more
                    // data would follow.
                    if (read < 2 || buffer[0] != (byte)'P' || buffer[1] != (byte)'K') throw new InvalidOperationException("zip");
                    headerChecked = true;
                }
                copied += read;
                if (copied > MaxZipBytes) throw new InvalidOperationException("zip");
                await fs.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                // Example: total 4,000,000 and copied 2,000,000 gives 0.85 × 0.5 = 0.425. Without
                // a length, no progress is reported until 0.86.
                if (total is > 0) progress?.Report(Math.Min(0.85, 0.85 * copied / (double)total.Value));
            }
            // An empty body never reaches the header check, so this minimum also rejects it.
            if (copied < 1024) throw new InvalidOperationException("zip");
        }
    }

    private static string? FindSetup(string extract)
    {
        // The 64-bit installer is preferred; between duplicates, enumeration order decides, and
        // null means none was found.
        var inner = Directory.EnumerateFiles(extract, "VBCABLE_Setup_x64.exe", SearchOption.AllDirectories).FirstOrDefault();
        if (!string.IsNullOrEmpty(inner)) return inner;
        return Directory.EnumerateFiles(extract, "VBCABLE_Setup.exe", SearchOption.AllDirectories).FirstOrDefault();
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);

    private static bool VerifyAuthenticode(string path)
    {
        // Builds the WINTRUST_DATA layout by hand for the pointer size. With p = 8, fileOffset =
        // 40, stateOffset = 48, hStateOffset = 56, provOffset = 72 and dataSize = 88. With p = 4,
        // they are 24, 28, 32, 40 and 52.
        int p = IntPtr.Size;
        int Align(int o) => (o + p - 1) / p * p;
        int fileOffset = Align(3 * p + 12), stateOffset = fileOffset + p, hStateOffset = Align(stateOffset + 4);
        int provOffset = hStateOffset + 2 * p, dataSize = Align(provOffset + 8) + p, fileInfoSize = 4 * p;
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
        IntPtr pathPtr = Marshal.StringToHGlobalUni(path);
        IntPtr fileInfo = Marshal.AllocHGlobal(fileInfoSize);
        IntPtr data = Marshal.AllocHGlobal(dataSize);
        try
        {
            // Zeroing both blocks leaves every field not written below null or zero, including the
            // file handle and the known subject.
            Marshal.Copy(new byte[fileInfoSize], 0, fileInfo, fileInfoSize);
            Marshal.Copy(new byte[dataSize], 0, data, dataSize);
            Marshal.WriteInt32(fileInfo, 0, fileInfoSize);
            Marshal.WriteIntPtr(fileInfo, p, pathPtr);
            Marshal.WriteInt32(data, 0, dataSize);
            Marshal.WriteInt32(data, 3 * p, 2);       // WTD_UI_NONE
            Marshal.WriteInt32(data, 3 * p + 4, 0);   // WTD_REVOKE_NONE
            Marshal.WriteInt32(data, 3 * p + 8, 1);   // WTD_CHOICE_FILE
            Marshal.WriteIntPtr(data, fileOffset, fileInfo);
            Marshal.WriteInt32(data, stateOffset, 0); // WTD_STATEACTION_IGNORE
            // A handle of -1 means no window. Only a zero result counts as verified; every other
            // code becomes false.
            return WinVerifyTrust(new IntPtr(-1), ref action, data) == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(data);
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeHGlobal(pathPtr);
        }
    }

    private static void EnsureSigned(string exe)
    {
        // Signature validity is checked first; the name check alone would accept any
        // certificate made out to that name.
        if (!VerifyAuthenticode(exe)) throw new InvalidOperationException("sign");
        // The signer name is read from the certificate embedded in the same file that was just
        // verified.
        using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(exe));
        var sub = cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
        // Passes only when the signer's common name is VB-Audio's publisher name, case-insensitive.
        if (!sub.Equals("Vincent Burel", StringComparison.OrdinalIgnoreCase)
            && !sub.Equals("VB-Audio Software", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("sign");
    }
}
