using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace lanneren.Engine
{
    /// <summary>The Win32 calls the PRO session's CPU pass and shell focus use.</summary>
    internal static class NativeMethods
    {
        public const uint PROCESS_SET_INFORMATION = 0x0200;
        public const uint PROCESS_QUERY_INFORMATION = 0x0400;
        private const uint THREAD_SET_INFORMATION = 0x0020;
        private const uint THREAD_QUERY_INFORMATION = 0x0040;

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern SafeProcessHandle OpenProcess(uint access, bool inheritHandle, int processId);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hwnd);

        [DllImport("kernel32.dll")]
        private static extern int GetProcessId(SafeProcessHandle process);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeAccessTokenHandle OpenThread(uint access, bool inheritHandle, int threadId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint SetThreadIdealProcessor(SafeAccessTokenHandle thread, uint idealProcessor);

        /// <summary>
        /// Windows has ideal processors per thread only: every thread of the process gets this
        /// one. False when the process cannot be read or no thread took it.
        /// </summary>
        public static bool SetProcessIdealProcessor(SafeProcessHandle process, uint processor)
        {
            if (process == null || process.IsInvalid || !OperatingSystem.IsWindows()) return false;
            bool any = false;
            try
            {
                using var p = Process.GetProcessById(GetProcessId(process));
                foreach (ProcessThread t in p.Threads)
                {
                    using var h = OpenThread(THREAD_SET_INFORMATION | THREAD_QUERY_INFORMATION, false, t.Id);
                    if (!h.IsInvalid && SetThreadIdealProcessor(h, processor) != uint.MaxValue) any = true;
                }
            }
            catch (Exception)
            {
            }
            return any;
        }
    }
}
