using System;
using System.Diagnostics;
using System.Text;

namespace lanneren.Core
{
    /// <summary>Runs a console tool and gives back what it printed.</summary>
    internal static class NativeShell
    {
        /// <summary>
        /// Standard output and error of the tool, or null when it could not start or ran past the
        /// timeout (it is then killed). hidden runs it without a console window.
        /// </summary>
        public static string? RunProcess(string file, string arguments, bool hidden, int timeoutMs)
        {
            try
            {
                var psi = new ProcessStartInfo(file, arguments ?? "")
                {
                    UseShellExecute = false,
                    CreateNoWindow = hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                };
                using var p = Process.Start(psi);
                if (p is null) return null;
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(entireProcessTree: true); } catch { }
                    return null;
                }
                p.WaitForExit();
                return output.Result + err.Result;
            }
            catch
            {
                return null;
            }
        }
    }
}
