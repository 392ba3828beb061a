using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace lanneren.Core;

/// <summary>
/// Phone audio on the PC speakers: 16-bit PCM, 48 kHz stereo (the rate of the phone mic),
/// pushed by the media gate's /spk route into a buffer that WasapiOut plays on the default device.
/// </summary>
internal static class MobilePhoneSpk
{
    private static readonly object Sync = new();
    private static WasapiOut? _out;
    private static BufferedWaveProvider? _buf;

    /// <summary>Opens playback once; false when no output device can be opened.</summary>
    public static bool Ensure()
    {
        lock (Sync)
        {
            if (_out != null) return true;
            try
            {
                var dev = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                var buf = new BufferedWaveProvider(new WaveFormat(48000, 16, 2)) { DiscardOnBufferOverflow = true };
                var o = new WasapiOut(dev, AudioClientShareMode.Shared, useEventSync: true, latency: 50);
                o.Init(buf);
                o.Play();
                _buf = buf;
                _out = o;
                return true;
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("MobilePhoneSpk", ex);
                return false;
            }
        }
    }

    public static void PushPcm(byte[] data, int offset, int count)
    {
        lock (Sync) _buf?.AddSamples(data, offset, count);
    }

    public static void Stop()
    {
        lock (Sync)
        {
            try { _out?.Stop(); } catch { }
            try { _out?.Dispose(); } catch { }
            _out = null;
            _buf = null;
        }
    }
}
