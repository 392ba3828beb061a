using System;
using System.Diagnostics;
using System.Text;

namespace lanneren.Scripts.SystemOpt
{
    /// <summary>Runs a system tool hidden and returns its exit code and output.</summary>
    public static class SysCmd
    {
        /// <summary>Exit code, or -1 when it could not start or ran past the timeout (then killed).</summary>
        public static int Run(string file, string arguments, out string output, int timeoutMs)
        {
            output = "";
            try
            {
                var psi = new ProcessStartInfo(file, arguments ?? "")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                };
                using var p = Process.Start(psi);
                if (p is null) return -1;
                var err = p.StandardError.ReadToEndAsync();
                var outText = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(entireProcessTree: true); } catch { }
                    output = outText.IsCompleted ? outText.Result : "";
                    return -1;
                }
                p.WaitForExit();
                output = outText.Result + err.Result;
                return p.ExitCode;
            }
            catch (Exception e)
            {
                output = e.Message;
                return -1;
            }
        }
    }
}
