using System;
using System.Diagnostics;

namespace lanneren.Engine.Management
{
    /// <summary>Processor power settings of the active power plan.</summary>
    public static class CpuStateManager
    {
        /// <summary>Sets processor boost mode to aggressive on AC and DC and re-activates the plan.</summary>
        public static void EnablePerformanceBoost()
        {
            RunPowerCfg("/setacvalueindex scheme_current sub_processor PERFBOOSTMODE 2");
            RunPowerCfg("/setdcvalueindex scheme_current sub_processor PERFBOOSTMODE 2");
            RunPowerCfg("/setactive scheme_current");
        }

        private static void RunPowerCfg(string args)
        {
            try
            {
                using var p = Process.Start(new ProcessStartInfo("powercfg", args)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false
                });
                p?.WaitForExit(10000);
            }
            catch (Exception) { /* best effort */ }
        }
    }
}
