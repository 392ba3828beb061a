using System;
using System.Linq;
using System.ServiceProcess;

namespace lanneren.Scripts.Basic
{
    /// <summary>The checks ShouldSkipStop and the SysMain wait use.</summary>
    internal static partial class ServiceControlSafe
    {
        /// <summary>True when a service of that name is installed.</summary>
        private static bool Exists(string serviceName)
        {
            try
            {
                return ServiceController.GetServices().Any(s =>
                {
                    using (s) return string.Equals(s.ServiceName, serviceName, StringComparison.OrdinalIgnoreCase);
                });
            }
            catch (Exception e) when (e is InvalidOperationException or PlatformNotSupportedException or System.ComponentModel.Win32Exception)
            {
                return false;
            }
        }

        internal static bool IsForbiddenName(string serviceName)
            => !string.IsNullOrWhiteSpace(serviceName) && NeverTouch.Contains(serviceName.Trim());

        /// <summary>Kernel and file-system drivers are never stopped.</summary>
        private static bool IsKernelOrFileDriver(ServiceController sc)
        {
            try
            {
                return (sc.ServiceType & (ServiceType.KernelDriver | ServiceType.FileSystemDriver)) != 0;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
        }
    }
}
