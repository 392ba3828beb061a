using System.Diagnostics;
using System.Reflection;

namespace lanneren.Core
{
    /// <summary>Values the whole app reads: the running version (lanneren.exe's file version).</summary>
    public static class GlobalVariables
    {
        public static string CurrentAppVersion { get; } = ReadVersion();

        private static string ReadVersion()
        {
            try
            {
                var path = System.Environment.ProcessPath;
                var v = string.IsNullOrEmpty(path) ? null : FileVersionInfo.GetVersionInfo(path).FileVersion;
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            }
            catch
            {
            }
            return typeof(GlobalVariables).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
        }
    }
}
