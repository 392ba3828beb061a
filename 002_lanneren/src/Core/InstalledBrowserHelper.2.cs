using System;
using System.Diagnostics;
using System.IO;
using lanneren.Models;

namespace lanneren.Core
{
    /// <summary>
    /// Browser names, the command line that opens a URL in a new tab or a new window, and opening
    /// a URL with fallbacks.
    /// </summary>
    public static partial class InstalledBrowserHelper
    {
        /// <summary>Firefox takes -new-tab / -new-window; Chromium browsers open a bare URL in a tab
        /// and take --new-window.</summary>
        private static string BuildBrowserArguments(string url, string browserPath, TrayUrlBrowserMode mode)
        {
            string quoted = "\"" + (url ?? string.Empty).Replace("\"", "%22") + "\"";
            bool firefox = Path.GetFileNameWithoutExtension(browserPath ?? string.Empty)
                .Equals("firefox", StringComparison.OrdinalIgnoreCase);
            if (mode == TrayUrlBrowserMode.NewWindow)
                return (firefox ? "-new-window " : "--new-window ") + quoted;
            return firefox ? "-new-tab " + quoted : quoted;
        }

        private static string GetBrowserDisplayName(string executablePath)
        {
            string file = Path.GetFileNameWithoutExtension(executablePath ?? string.Empty).ToLowerInvariant();
            switch (file)
            {
                case "msedge": return "Microsoft Edge";
                case "chrome": return "Google Chrome";
                case "firefox": return "Mozilla Firefox";
                case "brave": return "Brave";
                case "opera": return "Opera";
            }
            try
            {
                string description = FileVersionInfo.GetVersionInfo(executablePath).FileDescription;
                if (!string.IsNullOrWhiteSpace(description)) return description.Trim();
            }
            catch
            {
            }
            return Path.GetFileNameWithoutExtension(executablePath ?? string.Empty);
        }

        /// <summary>
        /// Opens the URL in the chosen browser, else in the default browser, else through the
        /// shell. Returns the started browser's process id, 0 when the shell took the URL, null
        /// when nothing opened it.
        /// </summary>
        public static int? TryLaunchUrlWithFallbacks(string url, TrayUrlBrowserMode mode, string? customBrowserPath)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;

            int? pid = TryLaunchUrl(url, mode, customBrowserPath);
            if (pid != null) return pid;

            pid = TryLaunchUrl(url, mode, TryGetDefaultBrowserExecutable());
            if (pid != null) return pid;

            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return 0;
            }
            catch
            {
            }
            return TryRundllUrl(url) ? 0 : null;
        }
    }
}
