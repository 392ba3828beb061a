/*
 * Wraps the asynchronous apply in a blocking call, and polls a registry-based probe until it
 * reports the expected enabled state or eight seconds pass. One gate allows a single holder at a
 * time.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace lanneren.Scripts.Basic
{
    internal static partial class MemoryCompressionGuard
    {
        private const int MemoryCompressionBit = 0x200;

        public static string ApplyBlocking(bool disable)
            => ApplyAsync(disable).GetAwaiter().GetResult();

        private static readonly SemaphoreSlim Gate = new(1, 1);

        private static async Task WaitProbeAsync(bool expectEnabled)
        {
            // The probe is checked every 250 ms for up to 8000 ms. On timeout the method returns
            // the same way as on a match, so callers cannot tell the two apart.
            var until = Environment.TickCount64 + 8000;
            while (Environment.TickCount64 < until)
            {
                var st = Probe();
                if (st.HasValue && st.Value == expectEnabled) return;
                await Task.Delay(250).ConfigureAwait(false);
            }
        }

        private static bool? Probe()
        {
            var reg = ProbeRegistry();
            if (reg.HasValue) return reg;
            return null;
        }
    }
}
