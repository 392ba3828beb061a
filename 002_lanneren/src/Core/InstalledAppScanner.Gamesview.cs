using System;
using System.Linq;

namespace lanneren.Core
{
    public static partial class InstalledAppScanner
    {
        /// <summary>
        /// The start command (SHELL|/URL|... entry) the inventory holds for the app of this display
        /// name; "" when the app is not in the inventory or is a plain install folder.
        /// </summary>
        public static string GetStartCommand(string displayName)
        {
            var name = (displayName ?? "").Trim();
            if (name.Length == 0) return "";
            var app = GetInstalledApplications().FirstOrDefault(a =>
                string.Equals((a?.DisplayName ?? "").Trim(), name, StringComparison.OrdinalIgnoreCase));
            var loc = (app?.InstallLocation ?? "").Trim();
            return IsStartCommand(loc) ? loc : "";
        }
    }
}
