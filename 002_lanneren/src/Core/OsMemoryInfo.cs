using System.Runtime.InteropServices;

namespace lanneren.Core
{
    /// <summary>Physical memory as Windows reports it (GlobalMemoryStatusEx), in GB.</summary>
    internal static class OsMemoryInfo
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);

        /// <summary>Total, available and used physical memory in GB; false off Windows or when the call fails.</summary>
        public static bool TryRead(out double totalGb, out double availableGb, out double usedGb)
        {
            totalGb = availableGb = usedGb = 0;
            if (!OperatingSystem.IsWindows()) return false;
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            try
            {
                if (!GlobalMemoryStatusEx(ref status) || status.ullTotalPhys == 0) return false;
            }
            catch (Exception)
            {
                return false;
            }
            const double gb = 1024.0 * 1024.0 * 1024.0;
            totalGb = status.ullTotalPhys / gb;
            availableGb = status.ullAvailPhys / gb;
            usedGb = totalGb - availableGb;
            return true;
        }
    }
}
