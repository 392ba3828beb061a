/*
 * Runs a phone-triggered locate alarm. Start checks the "find" feature setting and marks the
 * session live. It then lifts the default render endpoint out of mute or near-silence, shows the
 * takeover window and starts a background loop of sine beeps that grow louder, higher and faster.
 * Stop undoes this in reverse: it cancels the loop, puts back the saved mute and level, closes the
 * window and pushes the new state. Session fields are read and written under Gate, while device
 * calls run outside the lock.
 */
using Microsoft.UI.Xaml;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Newtonsoft.Json.Linq;
using lanneren.Engine.Windows;
using System;
using System.Threading;
using System.Threading.Tasks;

// MOBILE-FIND-PC: phone-triggered ascending beeps (ramping over ~26s) + raised endpoint volume and takeover window;
// the endpoint is unmuted / lifted only as needed, and Stop restores it.
namespace lanneren.Core
{
    internal static class MobileFindPc
    {
        /// <summary>
        /// Guards every static field below; callers copy what they need out of the lock before
        /// touching audio devices.
        /// </summary>
        private static readonly object Gate = new();
        private static bool _live;
        /// <summary>
        /// Token source of the current session; Stop takes it out under the lock, so only one
        /// caller cancels and disposes it.
        /// </summary>
        private static CancellationTokenSource? _cts;
        /// <summary>
        /// Endpoint captured by ArmVolume together with its original mute state and level;
        /// RampEndpoint and RestoreVolume use this instance, not the one BeepLoop plays through.
        /// </summary>
        private static MMDevice? _device;
        private static bool _hadMute, _hadVol;
        private static bool _oldMute;
        private static float _oldVol;
        /// <summary>
        /// True only when ArmVolume found the endpoint muted or at 0.02 or below; without it,
        /// neither ramping nor restoring touches the volume.
        /// </summary>
        private static bool _raised;

        public static bool IsLive
        {
            get { lock (Gate) return _live; }
        }
        public static JObject Snapshot()
        {
            // Returns {"live": true|false} for the mobile state push.
            lock (Gate) return new JObject { ["live"] = _live };
        }
        /// <summary>
        /// Returns null on success, "feat_off" when the feature is disabled, or "error" when setup
        /// throws.
        /// </summary>
        public static string? Start()
        {
            if (!MobileFeatSettings.On("find")) return "feat_off";
            bool already;
            // Test-and-set in one lock, so a second Start while live only refocuses the window and
            // rebroadcasts instead of starting a second beep loop.
            lock (Gate)
            {
                already = _live;
                _live = true;
            }
            if (already)
            {
                MobileFindPcWindow.ShowOrFocus();
                Broadcast();
                return null;
            }
            var cts = new CancellationTokenSource();
            lock (Gate) _cts = cts;
            try
            {
                ArmVolume();
                MobileFindPcWindow.ShowOrFocus();
                // The loop gets the token captured here rather than the field, so it still sees
                // cancellation after Stop clears _cts.
                _ = Task.Run(() => BeepLoop(cts.Token));
                Broadcast();
                return null;
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("MobileFindPc start", ex);
                // Stop rolls back whatever part succeeded: it clears the live flag, restores the
                // volume and closes the window.
                Stop();
                return "error";
            }
        }
        /// <summary>
        /// Can run when nothing is live: a null token source and an unraised endpoint make those
        /// steps do nothing, and the window close and broadcast still happen.
        /// </summary>
        public static void Stop()
        {
            CancellationTokenSource? cts;
            lock (Gate)
            {
                _live = false;
                cts = _cts;
                _cts = null;
            }
            // Cancel comes before Dispose so BeepLoop's wait wakes and exits; each call is wrapped
            // so a failure here still lets the volume be restored.
            try { cts?.Cancel(); } catch { }
            try { cts?.Dispose(); } catch { }
            RestoreVolume();
            MobileFindPcWindow.CloseIfOpen();
            Broadcast();
        }
        private static void Broadcast()
        {
            try
            {
                // Pushes only when the running application is App with a mobile server; errors are
                // swallowed so state changes never throw from here.
                if (Application.Current is App app) app._mobileServer?.PushFindState();
            }
            catch { }
        }
        private static void ArmVolume()
        {
            try
            {
                var dev = new MMDeviceEnumerator().GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
                var ep = dev.AudioEndpointVolume;
                var m = ep.Mute;
                var l = ep.MasterVolumeLevelScalar;
                lock (Gate)
                {
                    _device = dev;
                    _oldMute = m;
                    _oldVol = l;
                    _hadMute = m;
                    _hadVol = l <= 0.02f;
                    // Example: unmuted at 0.01 sets _raised and the level jumps to 0.15; unmuted
                    // at 0.40 leaves _raised false, and nothing is changed now or restored later.
                    _raised = m || l <= 0.02f;
                }
                // Device writes happen after the lock is released; on failure the error is
                // reported and Start carries on without volume handling.
                if (m) ep.Mute = false;
                if (l <= 0.02f) ep.MasterVolumeLevelScalar = 0.15f;
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("MobileFindPc vol", ex);
            }
        }
        private static void RestoreVolume()
        {
            MMDevice? dev;
            bool m;
            float l;
            bool raised;
            lock (Gate)
            {
                dev = _device;
                m = _oldMute;
                l = _oldVol;
                raised = _raised;
                _device = null;
                _raised = false;
            }
            // When nothing was lifted, the user's current settings are left alone and only the
            // device object is released.
            if (dev is null || !raised)
            {
                try { dev?.Dispose(); } catch { }
                return;
            }
            try
            {
                var ep = dev.AudioEndpointVolume;
                // Writes back the saved level, clamped to 0..1, and then the saved mute state.
                ep.MasterVolumeLevelScalar = Math.Clamp(l, 0f, 1f);
                ep.Mute = m;
            }
            catch { }
            try { dev.Dispose(); } catch { }
        }
        /// <summary>
        /// Runs on a worker thread until cancelled. Each pass takes t as elapsed time over 26 s,
        /// capped at 1, and derives loudness, pitch and pause: at t=0 amp 0.12, 880 Hz, 1100 ms
        /// gap; at 13 s amp 0.51, 990 Hz, 675 ms; from 26 s on amp 0.9, 1100 Hz, 250 ms.
        /// </summary>
        private static void BeepLoop(CancellationToken ct)
        {
            WasapiOut? player = null;
            MMDevice? dev = null;
            try
            {
                dev = new MMDeviceEnumerator().GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
                // 48 kHz 16-bit stereo; 48000*2*2*2 = 384000 bytes holds two seconds of audio, and
                // overflow drops samples instead of throwing.
                var buf = new BufferedWaveProvider(new WaveFormat(48000, 16, 2)) { DiscardOnBufferOverflow = true, BufferLength = 48000 * 2 * 2 * 2 };
                // Shared mode with event-driven sync and 60 ms latency, on a device instance
                // opened here and released in finally.
                player = new WasapiOut(dev, AudioClientShareMode.Shared, true, 60);
                player.Init(buf);
                player.Play();
                var start = DateTime.UtcNow;
                const double Total = 26.0;
                while (!ct.IsCancellationRequested)
                {
                    var t = (DateTime.UtcNow - start).TotalSeconds / Total;
                    if (t > 1.0) t = 1.0;
                    var amp = (float)(0.12 + 0.78 * t);
                    RampEndpoint(amp);
                    PushBeep(buf, amp, 880.0 + 220.0 * t);
                    var gap = (int)(1100 - 850 * t);
                    if (gap < 180) gap = 180;
                    // WaitOne returns true as soon as the token is cancelled, so Stop cuts the
                    // pause short instead of waiting out the gap.
                    if (ct.WaitHandle.WaitOne(gap)) break;
                }
            }
            catch (Exception ex)
            {
                // Errors raised while Stop is tearing down are not reported; finally releases the
                // player and device either way.
                if (!ct.IsCancellationRequested) CrashProbe.Fail("MobileFindPc beep", ex);
            }
            finally
            {
                try { player?.Stop(); } catch { }
                try { player?.Dispose(); } catch { }
                try { dev?.Dispose(); } catch { }
            }
        }
        /// <summary>
        /// Acts only on an endpoint that ArmVolume lifted. Target is max(old, 0.12) + amp*0.55,
        /// clamped to 0.12..0.85. With old 0.01, amp 0.12 gives 0.186 and amp 0.9 gives 0.615; a
        /// muted endpoint saved at 0.50 reaches the 0.85 cap.
        /// </summary>
        private static void RampEndpoint(float amp)
        {
            MMDevice? dev;
            bool raised;
            float old;
            lock (Gate)
            {
                dev = _device;
                raised = _raised;
                old = _oldVol;
            }
            if (!raised || dev is null) return;
            try
            {
                var target = Math.Clamp(Math.Max(old, 0.12f) + amp * 0.55f, 0.12f, 0.85f);
                dev.AudioEndpointVolume.MasterVolumeLevelScalar = target;
            }
            catch { }
        }
        /// <summary>
        /// Builds one 110 ms tone: 48000*110/1000 = 5280 frames, so 10560 interleaved float
        /// samples, which are converted to 16-bit PCM and queued.
        /// </summary>
        private static void PushBeep(BufferedWaveProvider buf, float amp, double hz)
        {
            const int sr = 48000;
            var samples = sr * 110 / 1000;
            var gen = new SignalGenerator(sr, 2) { Type = SignalGeneratorType.Sin, Frequency = hz, Gain = Math.Clamp(amp, 0.05f, 0.9f) };
            var tmp = new float[samples * 2];
            var n = gen.Read(tmp, 0, tmp.Length);
            var bytes = new byte[n * 2];
            for (int i = 0; i < n; i++)
            {
                var v = tmp[i];
                // Clamping to -1..1 before scaling by 32767 keeps the value inside the short
                // range.
                if (v > 1) v = 1;
                if (v < -1) v = -1;
                var s = (int)Math.Round(v * 32767f);
                if (s > 32767) s = 32767; if (s < -32768) s = -32768;
                // Low byte first, matching the little-endian 16-bit PCM format given to the
                // buffer.
                bytes[i * 2] = (byte)(s & 0xFF);
                bytes[i * 2 + 1] = (byte)((s >> 8) & 0xFF);
            }
            buf.AddSamples(bytes, 0, bytes.Length);
        }
        /// <summary>
        /// Looks up localized strings in the current UI culture and falls back to built-in text
        /// when a resource is missing.
        /// </summary>
        internal static string FoundLabel() => Properties.Langs.lang.ResourceManager.GetString("mobile_find_found", Properties.Langs.lang.Culture) ?? "Znalezione";
        internal static string TitleLabel() => Properties.Langs.lang.ResourceManager.GetString("mobile_find_title", Properties.Langs.lang.Culture) ?? "LanneRen";
        internal static string ToastLabel() => Properties.Langs.lang.ResourceManager.GetString("mobile_find_toast", Properties.Langs.lang.Culture) ?? "Szukam tego PC";
    }
}
