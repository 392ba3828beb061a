using System.Runtime.InteropServices;

namespace lanneren.Engine.Management
{
    public static partial class ProSessionRuntime
    {
        /// <summary>
        /// Fixes the session's settings at entry (the running session's, else the app's) together with
        /// the process that owns the foreground window, so later changes do not alter this run.
        /// </summary>
        public static ProSessionEnterSnapshot OnEnter()
        {
            var s = CurrentOrApp();
            return new ProSessionEnterSnapshot(
                ForegroundPid(),
                s.KillList,
                s.ExplorerMask,
                s.RamBackground,
                s.FocusAssist,
                s.ExplorerExe);
        }

        private static int ForegroundPid()
        {
            try
            {
                var hwnd = GetForegroundWindow();
                if (hwnd == System.IntPtr.Zero) return 0;
                GetWindowThreadProcessId(hwnd, out int pid);
                return pid;
            }
            catch { return 0; }
        }

        [DllImport("user32.dll")]
        private static extern System.IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(System.IntPtr hWnd, out int lpdwProcessId);
    }

    /// <summary>The settings a Pro session entered with (ProSessionRuntime.OnEnter).</summary>
    public sealed record ProSessionEnterSnapshot(
        int FullScreenAppPid,
        bool KillProcessONOFF,
        bool AutoTuneON,
        bool Kill_Processes_That_Use_Too_much_RAM_And_CPU,
        bool FocusAssist,
        bool Hide_Explorer);
}
