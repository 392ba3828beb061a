/*
 * Keeps a separate updater executable present, current and running beside the application.
 * EnsureLatestUpdaterDownloadedAsync asks a remote API for the updater version and, when the file
 * is missing or the versions differ, calls DownloadUpdaterAsync. That method asks the same API for
 * a package URL, downloads and extracts the zip, kills processes named Updater_LanneRen and copies
 * the files into the application directory. EnsureUpdaterRunningAsync downloads only when the
 * executable is absent, then starts it elevated and polls until a process appears. The version
 * stored in UserDataVault changes only after a successful download, or when an already matching
 * installed file shows the stored value is out of date.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using lanneren.Engine.Management;

namespace lanneren.Core
{
    internal static partial class UpdaterLaunchHelper
    {
        /// <summary>
        /// Any exception or rejected URL yields false instead of throwing; true means the updater
        /// executable exists after the copy, not that every step succeeded.
        /// </summary>
        public static async Task<bool> DownloadUpdaterAsync()
        {
            try
            {
                var fn = new lanneren.Engine.Functions();
                string sqlApiUrl = fn.mysqlapiurl();
                string apiUser = fn.mysqlapilogin();
                string apiPass = fn.mysqlapipass();
                string secret = fn.mysqlapihash();

                var reqData1 = new Dictionary<string, string>
                {
                    { "action", "get_update_updater_url" },
                    { "api_user", apiUser },
                    { "api_password", apiPass },
                    { "secret_code", secret }
                };

                string url = (await fn.PostRequestAsync(sqlApiUrl, reqData1).ConfigureAwait(false) ?? string.Empty).Trim().Trim('"');
                // A blank reply, "0" or any address not starting with https stops the method
                // before anything on disk is touched.
                if (string.IsNullOrWhiteSpace(url) || url == "0" || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return false;

                string appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (string.IsNullOrEmpty(appDir)) return false;

                string zipPath = Path.Combine(appDir, "update_updater.zip");
                string tempDir = Path.Combine(appDir, "update_updater");
                string exePath = GetUpdaterPath();

                if (File.Exists(zipPath)) File.Delete(zipPath);

                using (var http = new HttpClient())
                {
                    // The three-minute limit covers the whole download; a timeout throws into the
                    // catch below and the method returns false.
                    http.Timeout = TimeSpan.FromMinutes(3);
                    byte[] data = await http.GetByteArrayAsync(url).ConfigureAwait(false);
                    File.WriteAllBytes(zipPath, data);
                }

                // The previous extraction folder is removed first so ExtractToDirectory does not
                // hit files left over from an earlier run.
                if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true);
                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, tempDir);
                File.Delete(zipPath);

                // Also stop any manual GUI so CopyFilesRecursively can overwrite files cleanly.
                foreach (var p in Process.GetProcessesByName("Updater_LanneRen"))
                {
                    try { p.Kill(); } catch { }
                }
                // The short pause gives killed processes time to release their file handles before
                // the copy starts.
                await Task.Delay(200).ConfigureAwait(false);

                // Extracted contents go into the application directory itself, then the temporary
                // folder is removed so the next run starts empty.
                CopyFilesRecursively(new DirectoryInfo(tempDir), new DirectoryInfo(appDir));
                Directory.Delete(tempDir, recursive: true);

                // Sidecar / leftovers cleanup
                ScrubCrackLeftovers(appDir);

                return File.Exists(exePath);
            }
            catch (Exception)
            {
                return false;
            }
        }
        public static async Task EnsureLatestUpdaterDownloadedAsync()
        {
            try
            {
                UserDataVault.EnsureUpdaterVersionDefault();

                string localVer = UserDataVault.GetUpdaterVersion();
                if (string.IsNullOrWhiteSpace(localVer))
                    localVer = "0.0.0.1";

                string updaterPath = GetUpdaterPath();

                // prefer the installed EXE version over the stored one
                string installedVer = GetInstalledFileVersion(updaterPath) ?? localVer;

                var fn = new lanneren.Engine.Functions();
                var reqData = new Dictionary<string, string>
                {
                    { "action", "updater_version_check" },
                    { "api_user", fn.mysqlapilogin() },
                    { "api_password", fn.mysqlapipass() },
                    { "secret_code", fn.mysqlapihash() }
                };

                string verResp = await fn.PostRequestAsync(fn.mysqlapiurl(), reqData).ConfigureAwait(false);
                string remoteVer = (verResp ?? string.Empty).Trim().Trim('"');

                // Blank, "0" or "Error" mean the check failed, so nothing is downloaded and the
                // stored version stays unchanged.
                if (string.IsNullOrWhiteSpace(remoteVer) || remoteVer == "0" || remoteVer == "Error")
                    return;

                if (!System.IO.File.Exists(updaterPath) ||
                    !string.Equals(installedVer, remoteVer, StringComparison.OrdinalIgnoreCase))
                {
                    if (await DownloadUpdaterAsync().ConfigureAwait(false))
                        UserDataVault.SetUpdaterVersion(remoteVer);
                }
                else
                {
                    // The installed file already matches the remote version, so only the stored
                    // record is brought in line.
                    if (!string.Equals(localVer, remoteVer, StringComparison.OrdinalIgnoreCase))
                        UserDataVault.SetUpdaterVersion(remoteVer);
                }
            }
            catch
            {
                // runner will still try to download if check fails
            }
        }

        /// <summary>
        /// Ensures a single Updater_LanneRen.exe process is running.
        /// If missing, downloads the latest updater and starts it. Waits until the process is live.
        /// </summary>
        public static async Task<(bool ok, string reason)> EnsureUpdaterRunningAsync(string? arguments = null)
        {
            string exePath = GetUpdaterPath();

            if (!System.IO.File.Exists(exePath))
            {
                // Only a missing executable triggers a download here; an outdated file that exists
                // is started as it is.
                bool dl = await DownloadUpdaterAsync().ConfigureAwait(true);
                if (!dl || !System.IO.File.Exists(exePath))
                    return (false, "Updater_LanneRen.exe not found and download failed");
            }

            // An updater process that is already running counts as success, so a second instance
            // is never started.
            if (IsUpdaterRunning())
                return (true, string.Empty);

            try
            {
                // With UseShellExecute, the runas verb asks Windows for elevation; if the prompt
                // is declined, Start throws and the exception message becomes the returned reason.
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty,
                    UseShellExecute = true,
                    Verb = "runas",
                    Arguments = arguments ?? string.Empty
                };

                Process.Start(psi);

                // wait up to ~45s for the process to appear
                for (int i = 0; i < 90; i++)
                {
                    await Task.Delay(500).ConfigureAwait(true);
                    if (IsUpdaterRunning())
                        return (true, string.Empty);
                }

                // This is reached only if no process was seen in any poll, which includes a
                // process that started and exited between checks.
                return (false, "Updater did not stay running");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }
}
