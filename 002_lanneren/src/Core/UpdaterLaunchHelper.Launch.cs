using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace lanneren.Core
{
    /// <summary>
    /// Finding, starting and watching Updater_LanneRen.exe, which sits beside the app, and the file
    /// helpers its download uses.
    /// </summary>
    internal static partial class UpdaterLaunchHelper
    {
        private const string UpdaterExe = "Updater_LanneRen.exe";
        private const string UpdaterProcess = "Updater_LanneRen";

        /// <summary>The updater beside the app's own program.</summary>
        public static string GetUpdaterPath()
            => Path.Combine(AppContext.BaseDirectory, UpdaterExe);

        public static bool IsUpdaterRunning()
        {
            var running = Process.GetProcessesByName(UpdaterProcess);
            try { return running.Length > 0; }
            finally { foreach (var p in running) p.Dispose(); }
        }

        /// <summary>
        /// Starts the updater with the given arguments ("--verify" checks the files) and waits for its
        /// process: EnsureUpdaterRunningAsync, which downloads the updater first when it is missing.
        /// </summary>
        public static async Task<(bool ok, string text)> StartAndConfirmAsync(string arguments = "")
            => await EnsureUpdaterRunningAsync(arguments).ConfigureAwait(false);

        /// <summary>FileVersion of a program file, or null when it is missing or has none.</summary>
        private static string? GetInstalledFileVersion(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                var v = FileVersionInfo.GetVersionInfo(path).FileVersion;
                return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
            }
            catch
            {
                return null;
            }
        }

        private static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            Directory.CreateDirectory(target.FullName);
            foreach (var dir in source.GetDirectories())
                CopyFilesRecursively(dir, target.CreateSubdirectory(dir.Name));
            foreach (var file in source.GetFiles())
                file.CopyTo(Path.Combine(target.FullName, file.Name), overwrite: true);
        }

        /// <summary>
        /// Removes, from the app folder, what a downloaded updater package leaves behind and
        /// proxy DLLs that do not belong to the app (they would load into it in place of the
        /// system ones).
        /// </summary>
        private static void ScrubCrackLeftovers(string appDir)
        {
            foreach (var name in new[] { "update_updater.zip", "version.dll", "winmm.dll", "winhttp.dll", "dinput8.dll" })
            {
                try
                {
                    var path = Path.Combine(appDir, name);
                    if (File.Exists(path)) File.Delete(path);
                }
                catch
                {
                }
            }
            try
            {
                var temp = Path.Combine(appDir, "update_updater");
                if (Directory.Exists(temp)) Directory.Delete(temp, recursive: true);
            }
            catch
            {
            }
        }
    }
}
