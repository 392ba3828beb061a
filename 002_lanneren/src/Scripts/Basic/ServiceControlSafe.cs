using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace lanneren.Scripts.Basic
{
    /// <summary>
    /// Guarded Windows-service stop helper.
    ///   - <see cref="NeverTouch"/> — services that are never stopped.
    ///   - <see cref="ShouldSkipStop"/> — anything that's a kernel driver, an FS
    ///     driver, can't be stopped, or has a forbidden or driver dependent stays untouched.
    /// </summary>
    internal static partial class ServiceControlSafe
    {
        // Names that should never be stopped.
        private static readonly HashSet<string> NeverTouch = new(StringComparer.OrdinalIgnoreCase)
        {
            // Security / kernel control plane
            "WinDefend",        // Microsoft Defender AV
            "SecurityHealthService",
            "Sense",            // Defender Advanced Threat Protection
            "WdNisSvc",         // Defender Network Inspection
            "VaultSvc",         // Credential / certificate vault
            "CertPropSvc",      // Certificate propagation
            "KeyIso",           // CNG key isolation
            "SCardSvr",         // Smart-card
            "SCPolicySvc",      // Smart card removal policy
            "CryptSvc",         // Cryptographic services
            "WebClient",

            // Hyper-V integration services
            "HvHost", "vmickvpexchange", "vmickheartbeat", "vmicvss",
            "vmicshutdown", "vmicguestinterface", "vmictimesync",
        };

        /// <summary>
        /// Inspect a controller plus its dependent services; return true if anything
        /// about its impact (driver type, dependency chain) makes a stop unsafe.
        /// </summary>
        public static bool ShouldSkipStop(ServiceController sc, string serviceName, out string reason)
        {
            // The reason stays empty only when the method returns false.
            reason = "";
            if (IsForbiddenName(serviceName))
            {
                reason = "deny-list";
                return true;
            }

            try
            {
                // Refresh so the type, status and dependents read below reflect the service now,
                // not when the controller was created.
                sc.Refresh();

                // Kernel / file-system drivers are never stopped.
                if (IsKernelOrFileDriver(sc))
                {
                    reason = $"driver {sc.ServiceType}";
                    return true;
                }

                // A stopped service that reports CanStop=false is not skipped here; the check only
                // blocks a running service that refuses stop requests.
                if (sc.Status == ServiceControllerStatus.Running && !sc.CanStop)
                {
                    reason = "canstop=false";
                    return true;
                }

                // A forbidden or driver dependent makes the stop unsafe.
                ServiceController[] dependents = sc.DependentServices;
                // Checks direct dependents only; dependents of dependents are not inspected.
                if (dependents != null)
                {
                    foreach (var d in dependents)
                    {
                        if (IsForbiddenName(d.ServiceName) || IsKernelOrFileDriver(d))
                        {
                            reason = $"dependent {d.ServiceName}";
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                reason = $"inspect {ex.GetType().Name}";
                return true;
            }
            return false;
        }

        internal static async Task WaitForSysMainStopAsync()
        {
            // Tries "SysMain" first, then "Superfetch"; if neither exists there is nothing to wait
            // for.
            string name = Exists("SysMain") ? "SysMain" : Exists("Superfetch") ? "Superfetch" : "";
            if (name.Length == 0) return;
            try
            {
                using var sc = new ServiceController(name);
                // Polls every 200 ms for at most 10 seconds, about 50 checks, then returns without
                // error even if the service is still running.
                DateTime until = DateTime.UtcNow.AddSeconds(10d);
                while (DateTime.UtcNow < until)
                {
                    sc.Refresh();
                    if (sc.Status == ServiceControllerStatus.Stopped) return;
                    await Task.Delay(200).ConfigureAwait(false);
                }
            }
            catch { /* best-effort */ }
        }
    }
}
