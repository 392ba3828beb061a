using System;
using System.Runtime.InteropServices;

namespace lanneren.Core
{
    /// <summary>
    /// The load loop: a full-screen triangle whose pixel shader spins a constant-buffer loop count,
    /// drawn on the chosen NVIDIA adapter. The levels are stepped up (StepMs each, after a short
    /// warm-up) until the 3D engine or NVML reports the card busy, then that level is held for
    /// HoldSeconds, all within the budget counted from started (UTC).
    /// </summary>
    internal static partial class GpuLoadProbe
    {
        // Vertex id 0..2 spans a triangle that covers the whole target; no vertex buffer.
        private const string VsSource =
            "float4 VsMain(uint id : SV_VertexID) : SV_Position {" +
            " float2 uv = float2((id << 1) & 2, id & 2);" +
            " return float4(uv * float2(2, -2) + float2(-1, 1), 0, 1); }";

        // The cbuffer mirrors WorkCb; the loop result feeds the colour so it is not optimised away.
        private const string PsSource =
            "cbuffer Work : register(b0) { uint Loops; float Salt; float Pad0; float Pad1; };" +
            "float4 PsMain(float4 pos : SV_Position) : SV_Target {" +
            " float v = frac(pos.x * 0.00137 + pos.y * 0.00071 + Salt);" +
            " [loop] for (uint i = 0; i < Loops; i++) { v = frac(sin(v * 12.9898 + 78.233) * 43758.5453); }" +
            " return float4(v, v * 0.5, 1 - v, 1); }";

        /// <summary>
        /// Runs the load. wanted picks the adapter by name (null = the first NVIDIA one); onStep, when
        /// given, hears each level with the 3D-engine percentage and the NVML load read after it.
        /// Returns "ok", "fail" (device removed or a setup step failed), "cancel" (keep said stop)
        /// or "no-gpu".
        /// </summary>
        public static string Run(TimeSpan budget, DateTime started, Func<bool> keep, string wanted, Action<int, float, int> onStep)
        {
            if (!OperatingSystem.IsWindows()) return "no-gpu";
            DateTime deadline = started + budget;
            var gpu = new Gpu();
            Api api = null;
            EngineMeter meter = null;
            IntPtr device = IntPtr.Zero, context = IntPtr.Zero, vs = IntPtr.Zero, ps = IntPtr.Zero, rast = IntPtr.Zero,
                buffer = IntPtr.Zero, cbSlot = IntPtr.Zero, texture = IntPtr.Zero, view = IntPtr.Zero, rtSlot = IntPtr.Zero, vpMem = IntPtr.Zero;
            try
            {
                if (!gpu.Open(wanted)) return "no-gpu";
                if (!CreateDevice(gpu.Adapter, out device, out context)) return "fail";
                api = new Api(device, context);
                if (!api.Bind(VsSource, PsSource, out vs, out ps, out rast, out buffer, ref cbSlot)) return "fail";
                rtSlot = Marshal.AllocHGlobal(IntPtr.Size);
                vpMem = Marshal.AllocHGlobal(Marshal.SizeOf<Viewport>());
                meter = new EngineMeter(gpu.LuidLow, gpu.LuidHigh);
                meter.Prime();

                int level = 0;
                float salt = 0f;
                for (int step = 0; step < MaxSteps && level < Levels.Length; step++)
                {
                    if (Stopped(keep)) return "cancel";
                    if (Past(deadline)) return "ok";
                    salt += 0.37f;
                    if (!api.Use(Levels[level], salt, ref texture, ref view, rtSlot, vpMem)) return "fail";
                    string warm = api.Pump(Earlier(deadline, DateTime.UtcNow.AddMilliseconds(WarmMs)), keep);
                    if (warm != "ok") return warm;
                    // New processes' engine instances appear once drawing starts.
                    meter.Prime();
                    string pumped = api.Pump(Earlier(deadline, DateTime.UtcNow.AddMilliseconds(StepMs)), keep);
                    if (pumped != "ok") return pumped;
                    float engine = meter.Read();
                    int load = ReadLoad(gpu.Name);
                    onStep?.Invoke(level, engine, load);
                    if (engine >= Full3D || load >= FullLoad || level == Levels.Length - 1) break;
                    level++;
                }

                if (Stopped(keep)) return "cancel";
                return api.Pump(Earlier(deadline, DateTime.UtcNow.AddSeconds(HoldSeconds)), keep);
            }
            catch (Exception)
            {
                return "fail";
            }
            finally
            {
                api?.Close();
                meter?.Dispose();
                Release(view);
                Release(texture);
                Release(buffer);
                Release(rast);
                Release(ps);
                Release(vs);
                Release(context);
                Release(device);
                Free(cbSlot);
                Free(rtSlot);
                Free(vpMem);
                gpu.Close();
            }
        }

        private static DateTime Earlier(DateTime a, DateTime b) => a < b ? a : b;
    }
}
