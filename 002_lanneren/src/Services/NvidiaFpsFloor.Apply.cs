using lanneren.Engine;

namespace lanneren.Services;

internal static partial class NvidiaFpsFloor
{
    /// <summary>
    /// Puts the FPS-floor settings into the NVIDIA profile once per run (ResetAttempt asks for
    /// another pass): maximum performance power, threaded optimisation, one pre-rendered frame, low
    /// latency on, and Vsync off when wanted. The settings before the first write are backed up, so
    /// FpsGainFloor can put them back. False off NVIDIA, while another pass runs, or when the write
    /// fails; a pass already made this run answers with its outcome.
    /// </summary>
    public static async Task<bool> EnsureAppliedAsync(string? npiVersion)
    {
        if (!NvidiaControlPanel.IsNvidiaGpu()) return false;
        if (Interlocked.Exchange(ref _attemptedThisRun, 1) == 1) return Interlocked.Read(ref _lastOkUtcTicks) != 0;
        if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0) return false;
        try
        {
            var cp = new NvidiaControlPanel();
            if (!cp.HasBackup() && !await cp.BackupCurrentAsync(npiVersion).ConfigureAwait(false)) return false;
            var preset = new NvidiaControlPanel.PresetOptions
            {
                Power = "1", Threaded = "1", PreRender = "1", LowLatency = "1",
                Vsync = WantVsyncOff() ? "0" : "off", TexFilter = "off", LodBias = "off",
            };
            bool ok = await cp.ApplyPresetAsync(preset, npiVersion).ConfigureAwait(false);
            if (ok) Interlocked.Exchange(ref _lastOkUtcTicks, DateTime.UtcNow.Ticks);
            return ok;
        }
        finally { Interlocked.Exchange(ref _inFlight, 0); }
    }
}
