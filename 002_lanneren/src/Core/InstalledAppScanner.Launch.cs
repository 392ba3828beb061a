using System;
using System.IO;

namespace lanneren.Core
{
    public static partial class InstalledAppScanner
    {
        /// <summary>
        /// The command that starts a scanned app: a start command, URI or file is used as it is; for an
        /// install folder the main exe inside it (as the scan picks it), else the exe its icon points at.
        /// With nothing to start in the folder the folder itself comes back.
        /// </summary>
        public static string ResolveLaunchCommand(Models.InstalledAppInfo app)
        {
            var loc = (app?.InstallLocation ?? "").Trim();
            if (loc.Length == 0 || IsStartCommand(loc) || loc.Contains("://", StringComparison.Ordinal) || File.Exists(loc))
                return loc;
            if (!IsRealFolder(loc)) return loc;
            var exe = DetermineCommandPath("Registry", loc, null);
            if (!string.IsNullOrEmpty(exe)) return exe;
            var icon = app!.IconPath;
            if (!string.IsNullOrWhiteSpace(icon) && icon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && File.Exists(icon))
                return icon;
            return loc;
        }

        /// <summary>A stored start command as the app panels show it: without its URL|/PATH|/SHELL| prefix.</summary>
        public static string FormatStartCommandForUi(string command) =>
            Models.TrayShortcutCommandHelper.GetDisplayValue(command, Models.TrayShortcutCommandHelper.DetectKind(command));
    }
}
