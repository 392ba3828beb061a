using System;
using System.Diagnostics;
using System.IO;
using lanneren.Models;

namespace lanneren.Core
{
    /// <summary>
    /// Browser names and the command line that opens a URL in a new tab or a new window.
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
    }
}
