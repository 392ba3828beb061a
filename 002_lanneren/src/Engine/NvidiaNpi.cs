using System.Diagnostics;
using lanneren.Core;

namespace lanneren.Engine
{
    /// <summary>
    /// The games page's global LOD bias switch: imports the "on" or "off" profile through NVIDIA
    /// Profile Inspector in the app's NPI folder (where the profile update keeps the inspector and
    /// its .nip profiles). Without the inspector or the profile nothing is changed.
    /// </summary>
    public static class NvidiaNpi
    {
        private static string Folder => Path.Combine(AppPaths.Root, "NPI");

        public static string GetLodBiasOnPath => Path.Combine(Folder, "LodBias_On.nip");

        public static string GetLodBiasOffPath => Path.Combine(Folder, "LodBias_Off.nip");

        /// <summary>True when the inspector imported the profile (exit code 0 within 30 s).</summary>
        public static Task<bool> ApplyLodBiasAsync(string profilePath, bool on) =>
            Task.Run(() => File.Exists(profilePath) && RunSilent($"-silentImport \"{profilePath}\"", 30000));

        /// <summary>Runs the profile inspector without its window; true when it ends with exit code 0 in time.</summary>
        internal static bool RunSilent(string arguments, int timeoutMs)
        {
            string exe = Path.Combine(Folder, "nvidiaProfileInspector.exe");
            if (!OperatingSystem.IsWindows() || !File.Exists(exe)) return false;
            try
            {
                using var p = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true });
                if (p == null) return false;
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch (InvalidOperationException) { } return false; }
                return p.ExitCode == 0;
            }
            catch (System.ComponentModel.Win32Exception) { return false; }
        }
    }
}
