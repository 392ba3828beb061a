using System;
using System.Threading.Tasks;
using lanneren.Scripts.SystemOpt;

namespace lanneren.Scripts.Basic
{
    /// <summary>
    /// The working half: switches the memory manager agent's compression with the MMAgent
    /// cmdlets (one switch at a time), waits until the agent reports the new state, and records
    /// the change. Turning it off takes full effect after a restart.
    /// </summary>
    internal static partial class MemoryCompressionGuard
    {
        public static async Task<string> ApplyAsync(bool disable)
        {
            await Gate.WaitAsync().ConfigureAwait(false);
            try
            {
                bool? before = Probe();
                if (before.HasValue && before.Value == !disable) return disable ? "already off" : "already on";
                int rc = SysCmd.Run("powershell.exe",
                    "-NoProfile -NonInteractive -Command \"" + (disable ? "Disable" : "Enable") + "-MMAgent -MemoryCompression\"",
                    out string output, 60000);
                if (rc != 0) return "failed: " + (output ?? "").Trim();
                await WaitProbeAsync(!disable).ConfigureAwait(false);
                bool? after = Probe();
                TweakSnapshot.Record(disable ? "MemoryCompression" : "MemoryCompression.restore", "enabled=" + Text(before), "enabled=" + Text(after));
                return disable ? "off (restart to finish)" : "on";
            }
            finally
            {
                Gate.Release();
            }
        }

        /// <summary>Whether compression is on as the memory manager agent reports it; null when it cannot be read.</summary>
        private static bool? ProbeRegistry()
        {
            if (!OperatingSystem.IsWindows()) return null;
            if (SysCmd.Run("powershell.exe", "-NoProfile -NonInteractive -Command \"(Get-MMAgent).MemoryCompression\"", out string output, 20000) != 0)
                return null;
            string text = (output ?? "").Trim();
            if (text.StartsWith("True", StringComparison.OrdinalIgnoreCase)) return true;
            if (text.StartsWith("False", StringComparison.OrdinalIgnoreCase)) return false;
            return null;
        }

        private static string Text(bool? state) => state.HasValue ? (state.Value ? "1" : "0") : "?";
    }
}
