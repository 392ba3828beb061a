using System;
using System.Diagnostics;

namespace lanneren.Engine.Management
{
    public static partial class SystemWindowsFixer
    {
        /// <summary>
        /// Runs <paramref name="command"/> in an elevated cmd window. With <paramref name="wait"/>
        /// true the result is the command's exit code being 0; false when the UAC prompt was
        /// declined or cmd did not start.
        /// </summary>
        public static bool RunCommandAsAdmin(string command, bool wait)
        {
            try
            {
                using var p = Process.Start(new ProcessStartInfo("cmd.exe", "/c " + command)
                {
                    UseShellExecute = true,
                    Verb = "runas"
                });
                if (p == null) return false;
                if (!wait) return true;
                p.WaitForExit();
                return p.ExitCode == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
