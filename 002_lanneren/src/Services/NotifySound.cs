using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace lanneren.Services
{
    /// <summary>
    /// The notification sounds (NotifyPrefs.Sound): 0 none, 4 the Windows notification sound, the
    /// others short tones made here as 16-bit mono PCM and played asynchronously at the chosen
    /// volume (0-100).
    /// </summary>
    public static class NotifySound
    {
        private const int Rate = 22050;

        // Each tone: frequency in Hz and length in ms, played one after another.
        private static (double Hz, int Ms)[] Notes(int sound) => sound switch
        {
            1 => new[] { (880.0, 140) },
            2 => new[] { (1318.5, 120), (1760.0, 220) },
            3 => new[] { (600.0, 60) },
            5 => new[] { (784.0, 110), (1046.5, 110), (1318.5, 180) },
            6 => new[] { (1568.0, 70), (1046.5, 150) },
            7 => new[] { (2093.0, 260) },
            8 => new[] { (523.3, 260), (659.3, 260), (784.0, 300) },
            9 => new[] { (523.3, 90), (659.3, 90), (784.0, 90), (1046.5, 220) },
            10 => new[] { (440.0, 180), (659.3, 180), (880.0, 320) },
            11 => new[] { (988.0, 80), (988.0, 80) },
            _ => Array.Empty<(double, int)>(),
        };

        public static void Preview(int sound, int volume)
        {
            if (sound <= 0 || volume <= 0 || !OperatingSystem.IsWindows()) return;
            try
            {
                if (sound == 4) { PlaySound("SystemNotification", IntPtr.Zero, SndAlias | SndAsync | SndNoDefault); return; }
                var notes = Notes(sound);
                if (notes.Length == 0) return;
                _last = Wave(notes, Math.Clamp(volume, 0, 100) / 100.0);
                PlaySound(_last, IntPtr.Zero, SndMemory | SndAsync | SndNoDefault);
            }
            catch (Exception)
            {
                // A machine without sound output plays nothing.
            }
        }

        // Asynchronous playback reads the buffer after the call returns, so the last one is kept.
        private static byte[] _last;

        internal static byte[] Wave((double Hz, int Ms)[] notes, double gain)
        {
            using var pcm = new MemoryStream();
            using (var w = new BinaryWriter(pcm, Encoding.ASCII, leaveOpen: true))
                foreach (var (hz, ms) in notes)
                {
                    int n = Rate * ms / 1000;
                    for (int i = 0; i < n; i++)
                    {
                        double t = (double)i / Rate;
                        double envelope = Math.Min(1.0, i / (Rate * 0.005)) * Math.Exp(-4.0 * i / n);
                        w.Write((short)(Math.Sin(2 * Math.PI * hz * t) * envelope * gain * 0.6 * short.MaxValue));
                    }
                }
            var data = pcm.ToArray();
            using var wav = new MemoryStream();
            using (var w = new BinaryWriter(wav, Encoding.ASCII, leaveOpen: true))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data.Length); w.Write(Encoding.ASCII.GetBytes("WAVE"));
                w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
                w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data.Length); w.Write(data);
            }
            return wav.ToArray();
        }

        private const uint SndAsync = 0x0001, SndNoDefault = 0x0002, SndMemory = 0x0004, SndAlias = 0x00010000;

        [DllImport("winmm.dll", CharSet = CharSet.Unicode, EntryPoint = "PlaySoundW")]
        private static extern bool PlaySound(string sound, IntPtr module, uint flags);

        [DllImport("winmm.dll", EntryPoint = "PlaySoundW")]
        private static extern bool PlaySound(byte[] sound, IntPtr module, uint flags);
    }
}
