using System;
using System.Linq;

namespace lanneren.Engine.Management
{
    public static partial class SystemWindowsFixer
    {
        /// <summary>Windows services the service fix sets back to automatic start and starts.</summary>
        private static readonly string[] CoreServices =
        {
            "wuauserv", "BITS", "CryptSvc", "Winmgmt", "Audiosrv", "AudioEndpointBuilder", "Dhcp", "Dnscache", "EventLog", "Schedule",
        };

        /// <summary>
        /// The Tools page's repair: system files (SFC/DISM), the built-in Store apps (registered again)
        /// and the core services, each as one step with progress (percent, status, detail) and log lines.
        /// </summary>
        public static void RunSelectedFixes(bool fixSystem, bool fixApps, bool fixServices,
            Action<int, string, string>? progress, Action<string, bool>? log)
        {
            var state = new FixProgressState
            {
                progress = progress,
                log = log,
                totalSteps = Math.Max(1, (fixSystem ? 1 : 0) + (fixApps ? 1 : 0) + (fixServices ? CoreServices.Length : 0)),
            };

            if (fixSystem)
                RunFixStep("SFC / DISM", () => SystemImageRepair.Run(progress, log), ref state);

            if (fixApps)
                RunFixStep("Store apps", () => RunCommandAsAdmin(
                    "title LanneRen - apps && powershell -NoProfile -ExecutionPolicy Bypass -Command \"Get-AppxPackage -AllUsers | " +
                    "Foreach { Add-AppxPackage -DisableDevelopmentMode -Register \\\"$($_.InstallLocation)\\AppXManifest.xml\\\" -ErrorAction SilentlyContinue }\" && " +
                    "echo. && echo LanneRen: apps step finished.", true), ref state);

            if (fixServices)
                foreach (var svc in CoreServices)
                    RunFixStep("Service " + svc, new ServiceFix { svc = svc }.RunServiceFix, ref state);
        }
    }
}
