/*
 * Plays 16-bit, 48 kHz PCM pushed from a phone microphone on a Windows render endpoint: either the
 * device picked from the saved output setting or the default multimedia speakers. StartAsync reads
 * options through ApplyData, then builds a chain of buffer, optional pitch shifter and WasapiOut
 * and publishes it under Sync. PushPcm then feeds that buffer: it joins split bytes across calls,
 * widens mono to stereo and applies gain. ApplyLive, ApplyOutputAsync, RelinkOutput and
 * RelinkPitch change the chain while audio plays, and StopPlayback takes it down. All shared state
 * is read and written under Sync, and devices are stopped and disposed outside the lock.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Newtonsoft.Json.Linq;
using lanneren.Engine.Management;
using lanneren.Properties.Langs;

namespace lanneren.Core
{
    // Phone mic PCM (16-bit, 48 kHz) → a shared render endpoint (virtual cable) or the default speakers (route spk).
    // Optional pitch shift and gain are applied on the way to the output.
    internal static class MobileMicPump
    {
        public const int PhoneRate = 48000;
        /// <summary>
        /// The output format always has two channels, whatever _inCh says.
        /// </summary>
        public const int PlayCh = 2;
        public const int FrameMs = 10;
        /// <summary>
        /// When more than this many milliseconds are already buffered, PushPcm drops the whole
        /// incoming chunk, so latency stays bounded.
        /// </summary>
        const int MaxBufferMs = 200;
        /// <summary>
        /// Sets the buffer's capacity: 192000 * 320 / 1000 = 61440 bytes, which is 320 ms of 48 kHz
        /// 16-bit stereo.
        /// </summary>
        const int BufferCapMs = 320;

        static readonly object Sync = new();
        /// <summary>
        /// True only while an output chain is published; PushPcm and the relink methods check it
        /// before touching the chain.
        /// </summary>
        static bool _live;
        static string _deviceName = "";
        static MMDevice _device;
        static WasapiOut _out;
        static BufferedWaveProvider _buf;
        static SmbPitchShiftingSampleProvider _pitch;
        /// <summary>
        /// Time of the last accepted PCM chunk; MinValue means none has arrived since the last
        /// start or stop.
        /// </summary>
        static DateTime _lastPcmUtc = DateTime.MinValue;
        static string _deviceId = "";
        /// <summary>
        /// 1 when the previous PushPcm call ended on an unpaired byte, which is kept in _oddByte as
        /// the low byte of the next sample.
        /// </summary>
        static int _odd;
        static byte _oddByte;
        /// <summary>
        /// Pitch in semitones, clamped by ApplyData to -12..12; 0 means the shifter is left out of
        /// the chain.
        /// </summary>
        static int _semi;
        /// <summary>
        /// Input channel count: 1 for mono, which PushPcm doubles, and 2 for stereo, which it
        /// passes through.
        /// </summary>
        static int _inCh = 1;
        static string _quality = "voice";
        static float _gain = 1f;
        // `noise` is still read from the wire, but it does not change audio.
        static bool _noise;
        /// <summary>
        /// Per-thread scratch buffer for PushPcm, grown as needed and never shrunk.
        /// </summary>
        [ThreadStatic] static byte[] _stereo;
        /// <summary>
        /// True when the speakers route is selected; StartAsync branches on it and ApplyOutputAsync
        /// ignores it.
        /// </summary>
        static bool _spk;

        public static bool IsLive { get { lock (Sync) return _live; } }

        public static JObject Snapshot()
        {
            // lagMs is -1 before any PCM arrives; otherwise it is the age of the last chunk, for
            // example 35 when the last one came 35 ms ago. noise is always reported as false.
            lock (Sync) return new JObject
            {
                ["live"] = _live, ["codec"] = "pcm16", ["rate"] = PhoneRate, ["ch"] = _inCh,
                ["frameMs"] = FrameMs, ["device"] = _deviceName ?? "",
                ["quality"] = _quality ?? "voice", ["stereo"] = _inCh >= 2,
                ["noise"] = false, ["pitch"] = _semi, ["gain"] = _gain,
                ["route"] = _spk ? "spk" : "cable",
                ["lagMs"] = _lastPcmUtc == DateTime.MinValue ? -1 : (int)(DateTime.UtcNow - _lastPcmUtc).TotalMilliseconds
            };
        }

        // Starts playback on the speakers or on the saved cable output.
        public static Task<string> StartAsync(JObject data)
        {
            // Returns an error code string on failure and null on success; "feat_off" comes before
            // any device work.
            if (!MobileFeatSettings.On("mic")) return Task.FromResult<string>("feat_off");
            // chFromQuality lets quality set the channel count when no explicit stereo flag is
            // given.
            ApplyData(data, chFromQuality: true);
            bool spk;
            lock (Sync) spk = _spk;
            // The speakers route needs its own feature switch in addition to "mic".
            if (spk && !MobileFeatSettings.On("micSpk"))
                return Task.FromResult<string>("feat_off");
            if (spk) return StartSpkAsync();
            string saved = "";
            // An unreadable setting falls back to an empty id, and PickId chooses the device.
            try { saved = UserDataVault.GetSettingValue("MobileMicOutId") ?? ""; } catch { saved = ""; }
            return StartCoreAsync(saved);
        }

        // Live knobs while playing. Pitch factor changes in place; only switching the pitch
        // shifter on or off rebuilds the output chain.
        public static void ApplyLive(JObject data)
        {
            int prevPitch;
            lock (Sync) prevPitch = _semi;
            ApplyData(data, chFromQuality: false);
            int semi;
            bool live;
            bool hasPitch;
            lock (Sync)
            {
                semi = _semi;
                live = _live;
                hasPitch = _pitch != null;
                // When a shifter is already in the chain, a new non-zero pitch only changes its
                // factor. A new pitch of 0 sets factor 1 here and then falls through, so
                // RelinkPitch removes the shifter.
                if (_pitch != null)
                {
                    _pitch.PitchFactor = PitchFactor(_semi);
                    if (_semi != 0) return;
                }
            }
            // Stopped playback, or pitch 0 with no shifter, needs no rebuild. A non-zero pitch
            // with no shifter reaches RelinkPitch, which adds one.
            if (!live || (semi == 0 && !hasPitch)) return;
            if (semi != 0 && hasPitch && prevPitch != 0) return;
            RelinkPitch();
        }

        /// <summary>
        /// Each option is applied only when present and valid, so a partial message leaves the
        /// other settings unchanged.
        /// </summary>
        static void ApplyData(JObject data, bool chFromQuality)
        {
            if (data == null) return;
            var nf = ReadFlag(data["noise"]);
            if (nf.HasValue) lock (Sync) _noise = nf.Value;
            // Quality accepts only "music" or "voice" in any case; other text is ignored.
            var q = data["quality"]?.ToString() ?? "";
            if (q.Equals("music", StringComparison.OrdinalIgnoreCase) || q.Equals("voice", StringComparison.OrdinalIgnoreCase))
                lock (Sync) _quality = q.Equals("music", StringComparison.OrdinalIgnoreCase) ? "music" : "voice";
            var sf = ReadFlag(data["stereo"]);
            // An explicit stereo flag wins. Otherwise, when starting, "music" gives 2 channels and
            // "voice" gives 1.
            if (sf.HasValue) lock (Sync) _inCh = sf.Value ? 2 : 1;
            else if (chFromQuality && (q.Equals("music", StringComparison.OrdinalIgnoreCase) || q.Equals("voice", StringComparison.OrdinalIgnoreCase)))
                lock (Sync) _inCh = q.Equals("music", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
            if (data["pitch"] != null && data["pitch"].Type != JTokenType.Null)
            {
                int s = 0;
                // A value that cannot convert to int becomes 0; the range is then clamped, so 20
                // becomes 12.
                try { s = data["pitch"].Value<int>(); } catch { s = 0; }
                if (s < -12) s = -12;
                if (s > 12) s = 12;
                lock (Sync) _semi = s;
            }
            // gain: 0..5 (default 1); otherwise vol in percent, 0..500.
            if (data["gain"] != null && data["gain"].Type != JTokenType.Null)
            {
                float g = 1f;
                try { g = data["gain"].Value<float>(); } catch { g = 1f; }
                if (g < 0) g = 0;
                if (g > 5) g = 5;
                lock (Sync) _gain = g;
            }
            else if (data["vol"] != null && data["vol"].Type != JTokenType.Null)
            {
                int v = 100;
                try { v = data["vol"].Value<int>(); } catch { v = 100; }
                if (v < 0) v = 0;
                if (v > 500) v = 500;
                lock (Sync) _gain = v / 100f;
            }
            // Route spk/speakers = default output device; any other text = cable.
            var rt = data["route"]?.ToString() ?? "";
            if (rt.Equals("spk", StringComparison.OrdinalIgnoreCase) || rt.Equals("speaker", StringComparison.OrdinalIgnoreCase) || rt.Equals("speakers", StringComparison.OrdinalIgnoreCase))
                lock (Sync) _spk = true;
            else if (rt.Equals("cable", StringComparison.OrdinalIgnoreCase) || rt.Equals("vb", StringComparison.OrdinalIgnoreCase) || rt.Length > 0)
                lock (Sync) _spk = false;
        }

        // Speakers route: plays on the default multimedia render endpoint.
        static Task<string> StartSpkAsync()
        {
            try
            {
                // Any earlier chain is taken down first, so only one output plays at a time.
                StopPlayback();
                var en = new MMDeviceEnumerator();
                var dev = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
                if (dev == null) return Task.FromResult<string>("no_device");
                string name = dev.FriendlyName ?? "";
                string id = dev.ID ?? "";
                // Bytes per second of 48 kHz 16-bit stereo (48000 * 2 * 2); this sets the buffer
                // to 61440 bytes.
                const int bufMs = 192000;
                var buf = new BufferedWaveProvider(new WaveFormat(PhoneRate, 16, PlayCh))
                {
                    DiscardOnBufferOverflow = true,
                    BufferLength = Math.Max(bufMs * BufferCapMs / 1000, 4096)
                };
                int semi;
                lock (Sync) semi = _semi;
                // Shared mode with event sync and 50 ms latency; every chain this class builds
                // uses the same settings.
                var o = new WasapiOut(dev, AudioClientShareMode.Shared, useEventSync: true, latency: 50);
                SmbPitchShiftingSampleProvider pitch = null;
                IWaveProvider sink = buf;
                if (semi != 0)
                {
                    // The shifter works on float samples, FFT size 1024 and oversampling 4, and is
                    // turned back into 16-bit PCM for WasapiOut.
                    pitch = new SmbPitchShiftingSampleProvider(buf.ToSampleProvider(), 1024, 4, PitchFactor(semi));
                    sink = pitch.ToWaveProvider16();
                }
                o.Init(sink);
                o.Play();
                // State is published only after Play succeeds, so PushPcm never writes into a
                // chain that failed to start.
                lock (Sync)
                {
                    _device = dev; _deviceId = id; _buf = buf; _out = o; _pitch = pitch; _deviceName = name;
                    _lastPcmUtc = DateTime.MinValue; _odd = 0; _spk = true; _live = true;
                }
                try { MobileLiveLog.NoteInfo(lang.ResourceManager.GetString("mobile_log_mic_on", lang.Culture) ?? "Mic", name); } catch { }
                return Task.FromResult<string>(null);
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("MobileMicPump spk", ex);
                // Stop clears any state and logs mic-off only if playback was live.
                Stop();
                return Task.FromResult<string>("device_fail");
            }
        }

        static async Task<string> StartCoreAsync(string saved)
        {
            var list = await MobileAudioOut.ListRenderAsync().ConfigureAwait(false);
            // PickId resolves the saved id against the current device list; an empty result means
            // no usable output.
            var pick = MobileAudioOut.PickId(list, saved);
            if (string.IsNullOrWhiteSpace(pick)) return "no_device";
            string name = "";
            // The friendly name is matched case-insensitively and is used by OpenRender as a
            // fallback match.
            foreach (var x in list) if (string.Equals(x.Id, pick, StringComparison.OrdinalIgnoreCase)) { name = x.Name; break; }
            try
            {
                StopPlayback();
                // The chosen id comes from the device list and is turned into an MMDevice by
                // OpenRender; null means it could not be opened.
                var dev = OpenRender(pick, name);
                if (dev == null) return "device_fail";
                // 16-bit PCM, 48 kHz stereo render (phone mic `gain` applied in PushPcm).
                const int bufMs = 192000;
                var buf = new BufferedWaveProvider(new WaveFormat(PhoneRate, 16, PlayCh))
                {
                    DiscardOnBufferOverflow = true,
                    BufferLength = Math.Max(bufMs * BufferCapMs / 1000, 4096)
                };
                int semi; lock (Sync) semi = _semi;
                var o = new WasapiOut(dev, AudioClientShareMode.Shared, useEventSync: true, latency: 50);
                SmbPitchShiftingSampleProvider pitch = null;
                IWaveProvider sink = buf;
                if (semi != 0)
                {
                    pitch = new SmbPitchShiftingSampleProvider(buf.ToSampleProvider(), 1024, 4, PitchFactor(semi));
                    sink = pitch.ToWaveProvider16();
                }
                o.Init(sink);
                o.Play();
                lock (Sync)
                {
                    _device = dev; _deviceId = pick ?? ""; _buf = buf; _out = o; _pitch = pitch; _deviceName = name ?? "";
                    _lastPcmUtc = DateTime.MinValue; _odd = 0; _spk = false; _live = true;
                }
                try { MobileLiveLog.NoteInfo(lang.ResourceManager.GetString("mobile_log_mic_on", lang.Culture) ?? "Mic", name ?? ""); } catch { }
                return null;
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("MobileMicPump start", ex);
                Stop();
                return "device_fail";
            }
        }

        // Stops playback when it runs on the speakers route.
        public static void StopIfSpk()
        {
            bool spk;
            lock (Sync) spk = _spk && _live;
            if (spk) Stop();
        }

        public static async Task EnsureDeviceNameAsync()
        {
            // Fills in the name only when none is set, and checks again after the await in case a
            // start set it meanwhile.
            lock (Sync) if (!string.IsNullOrWhiteSpace(_deviceName)) return;
            string saved = "";
            try { saved = UserDataVault.GetSettingValue("MobileMicOutId") ?? ""; } catch { saved = ""; }
            var list = await MobileAudioOut.ListRenderAsync().ConfigureAwait(false);
            string pick = MobileAudioOut.PickId(list, saved);
            string p = "";
            foreach (var x in list) if (string.Equals(x.Id, pick, StringComparison.OrdinalIgnoreCase)) { p = x.Name; break; }
            lock (Sync) if (string.IsNullOrWhiteSpace(_deviceName)) _deviceName = p ?? "";
        }

        // Moves live cable playback to the output saved in settings.
        public static async Task ApplyOutputAsync()
        {
            string id; bool live;
            // Only live cable playback is moved; the speakers route always follows the default
            // device.
            lock (Sync) { live = _live; id = _deviceId ?? ""; if (_spk) return; }
            if (!live) return;
            string saved = "";
            try { saved = UserDataVault.GetSettingValue("MobileMicOutId") ?? ""; } catch { saved = ""; }
            var list = await MobileAudioOut.ListRenderAsync().ConfigureAwait(false);
            string pick = MobileAudioOut.PickId(list, saved);
            if (string.IsNullOrWhiteSpace(pick)) return;
            // Nothing happens when the saved output is already the current one.
            if (string.Equals(id, pick, StringComparison.OrdinalIgnoreCase)) return;
            string name = "";
            foreach (var x in list) if (string.Equals(x.Id, pick, StringComparison.OrdinalIgnoreCase)) { name = x.Name; break; }
            RelinkOutput(pick, name);
        }

        public static void Stop()
        {
            if (StopPlayback())
            {
                try { MobileLiveLog.NoteInfo(lang.ResourceManager.GetString("mobile_log_mic_off", lang.Culture) ?? "Mic", ""); } catch { }
            }
        }

        // Tears down playback. Returns true iff audio was playing.
        static bool StopPlayback()
        {
            WasapiOut o; BufferedWaveProvider b; MMDevice d; bool was;
            // State is swapped out under the lock so PushPcm sees _live false at once; the slow
            // Stop and Dispose calls run outside it.
            lock (Sync)
            {
                was = _live;
                _live = false;
                o = _out; b = _buf; d = _device;
                _out = null; _buf = null; _device = null; _deviceId = ""; _pitch = null; _lastPcmUtc = DateTime.MinValue; _odd = 0;
            }
            try { o?.Stop(); } catch { }
            try { o?.Dispose(); } catch { }
            try { d?.Dispose(); } catch { }
            // The caller uses this result to decide whether to log mic-off.
            return was;
        }

        // Moves playback to another output, reusing the (cleared) buffer.
        static void RelinkOutput(string id, string name)
        {
            // The buffer stays published while the output is rebuilt, so PushPcm can keep filling
            // it during the switch.
            WasapiOut wo; MMDevice wd; BufferedWaveProvider wb; int wSemi;
            lock (Sync)
            {
                if (!_live || _buf == null) return;
                wo = _out; wd = _device; wb = _buf; wSemi = _semi;
                _out = null; _device = null; _pitch = null;
            }
            try { wo?.Stop(); } catch { }
            try { wo?.Dispose(); } catch { }
            try { wd?.Dispose(); } catch { }
            try
            {
                // Clearing the buffer drops audio queued for the old device, so it does not play
                // late on the new one.
                try { wb.ClearBuffer(); } catch { }
                MMDevice d = OpenRender(id, name); if (d == null) return;
                var o = new WasapiOut(d, AudioClientShareMode.Shared, useEventSync: true, latency: 50);
                SmbPitchShiftingSampleProvider pitch = null;
                IWaveProvider sink = wb;
                if (wSemi != 0)
                {
                    pitch = new SmbPitchShiftingSampleProvider(wb.ToSampleProvider(), 1024, 4, PitchFactor(wSemi));
                    sink = pitch.ToWaveProvider16();
                }
                o.Init(sink);
                o.Play();
                lock (Sync)
                {
                    // A Stop during the rebuild wins: the new output and device are released and
                    // the cleared state is kept.
                    if (!_live) { try { o.Stop(); } catch { } try { o.Dispose(); } catch { } try { d.Dispose(); } catch { } return; }
                    _device = d; _deviceId = id ?? ""; _deviceName = name ?? "";
                    _out = o; _pitch = pitch;
                }
            }
            catch (Exception ex) { CrashProbe.Fail("MobileMicPump output", ex); }
        }

        // Rebuilds the output chain on the same device and buffer, with or without the pitch shifter.
        static void RelinkPitch()
        {
            // Only the WasapiOut is replaced; the device and buffer are reused and the device is
            // not disposed.
            WasapiOut wo; MMDevice wd; BufferedWaveProvider wb; int wSemi;
            lock (Sync)
            {
                if (!_live || _buf == null || _device == null) return;
                wo = _out; wd = _device; wb = _buf; wSemi = _semi;
                _out = null; _pitch = null;
            }
            try { wo?.Stop(); } catch { }
            try { wo?.Dispose(); } catch { }
            try
            {
                var o = new WasapiOut(wd, AudioClientShareMode.Shared, useEventSync: true, latency: 50);
                SmbPitchShiftingSampleProvider pitch = null;
                IWaveProvider sink = wb;
                if (wSemi != 0)
                {
                    pitch = new SmbPitchShiftingSampleProvider(wb.ToSampleProvider(), 1024, 4, PitchFactor(wSemi));
                    sink = pitch.ToWaveProvider16();
                }
                o.Init(sink);
                o.Play();
                lock (Sync)
                {
                    // If Stop ran meanwhile, the new output is discarded; the device belongs to
                    // the stopped chain.
                    if (!_live) { try { o.Stop(); } catch { } try { o.Dispose(); } catch { } return; }
                    _out = o; _pitch = pitch;
                }
            }
            catch (Exception ex) { CrashProbe.Fail("MobileMicPump pitch", ex); }
        }

        // 16-bit mono/stereo input; mono is doubled to stereo (gain in ScalePcm16).
        public static void PushPcm(byte[] data, int offset, int count)
        {
            // Bad ranges or empty input are ignored without error.
            if (data == null || count <= 0 || offset < 0 || offset + count > data.Length) return;
            BufferedWaveProvider buf; int inCh; float gain;
            lock (Sync)
            {
                if (!_live) return;
                buf = _buf; inCh = _inCh; gain = _gain;
                // Every accepted chunk refreshes the lag shown by Snapshot, even if it is later
                // dropped for being over MaxBufferMs.
                _lastPcmUtc = DateTime.UtcNow;
            }
            if (buf == null) return;
            int ws = offset, we = offset + count;
            byte es = 0;
            int leftOk;
            lock (Sync) { leftOk = _odd; es = _oddByte; }
            int total = 0;
            // Example: with one byte carried and a 5-byte chunk, the first byte completes that
            // sample, the other 4 make 2 samples, and nothing is carried: 3 samples in total.
            if (leftOk == 1 && ws < we) { total++; ws++; }
            int paired = (we - ws) & ~1;
            total += paired / 2;
            int newTail = (we - ws) - paired;
            bool widen = inCh < 2;
            // Mono doubles every sample into left and right, so 3 samples become 12 output bytes,
            // and stereo input gives 6.
            int dstBytes = widen ? total * 2 * 2 : total * 2;
            var dest = _stereo;
            if (dest == null || dest.Length < dstBytes) { dest = new byte[Math.Max(dstBytes, 4096)]; _stereo = dest; }
            int di = 0; int idx = offset;
            if (leftOk == 1 && idx < we)
            {
                // The carried byte is the low byte and the chunk's first byte is the high byte,
                // which keeps little-endian order across calls.
                byte lo = es; byte hi = data[idx++];
                dest[di++] = lo; dest[di++] = hi;
                if (widen) { dest[di++] = lo; dest[di++] = hi; }
            }
            int end = idx + paired;
            while (idx < end)
            {
                byte lo = data[idx++], hi = data[idx++];
                dest[di++] = lo; dest[di++] = hi;
                if (widen) { dest[di++] = lo; dest[di++] = hi; }
            }
            lock (Sync)
            {
                _odd = newTail;
                // The last byte of an odd-length remainder is kept for the next call.
                if (newTail == 1) _oddByte = data[we - 1];
            }
            if (di <= 0) return;
            if (gain != 1f) ScalePcm16(dest, di, gain);
            // A full buffer drops this chunk instead of growing latency; errors from AddSamples
            // are ignored.
            try { if (buf.BufferedDuration.TotalMilliseconds > MaxBufferMs) return; buf.AddSamples(dest, 0, di); } catch { }
        }

        // Phone mic loudness on the 16-bit PCM we are about to buffer. Clamps so a loud mic
        // saturates instead of wrapping.
        static void ScalePcm16(byte[] dest, int bytes, float gain)
        {
            // Each pair is read as a little-endian signed sample. Example: 0x00,0xC0 gives 49152,
            // which becomes -16384; with gain 3 that is -49152, clamped to -32768.
            for (int i = 0; i + 1 < bytes; i += 2)
            {
                int s = dest[i] | (dest[i + 1] << 8);
                if (s > 32767) s -= 65536;
                int v = (int)(s * gain);
                if (v > 32767) v = 32767;
                if (v < -32768) v = -32768;
                dest[i] = (byte)(v & 0xFF);
                dest[i + 1] = (byte)((v >> 8) & 0xFF);
            }
        }

        /// <summary>
        /// Returns null for missing or unknown values, so callers leave the flag as it is. Integers
        /// are true when non-zero; the strings true, false, 1 and 0 are matched after trimming,
        /// ignoring case.
        /// </summary>
        static bool? ReadFlag(JToken tok)
        {
            if (tok == null || tok.Type == JTokenType.Null) return null;
            if (tok.Type == JTokenType.Boolean) return tok.Value<bool>();
            if (tok.Type == JTokenType.Integer) return tok.Value<int>() != 0;
            var s = (tok.ToString() ?? "").Trim();
            if (s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1") return true;
            if (s.Equals("false", StringComparison.OrdinalIgnoreCase) || s == "0") return false;
            return null;
        }

        /// <summary>
        /// Equal temperament: 12 gives 2.0 (one octave up), -12 gives 0.5 and 0 gives 1.
        /// </summary>
        static float PitchFactor(int semi) => MathF.Pow(2f, semi / 12f);

        // WinRT render id ("{0.0.0...}.{}") → MMDevice: direct ID, else endpoint scan.
        static MMDevice OpenRender(string winrtId, string name)
        {
            // Tries the converted id first. If that fails, it scans active render endpoints for
            // the same friendly name or an ID that contains the converted id.
            try
            {
                var en = new MMDeviceEnumerator();
                var mmId = ToMmDeviceId(winrtId);
                if (!string.IsNullOrEmpty(mmId))
                {
                    try { return en.GetDevice(mmId); } catch { }
                }
                foreach (var d in en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                {
                    try
                    {
                        if (string.IsNullOrEmpty(name) == false && string.Equals(d.FriendlyName, name, StringComparison.OrdinalIgnoreCase))
                            return d;
                        if (string.IsNullOrEmpty(mmId) == false && d.ID.IndexOf(mmId, StringComparison.OrdinalIgnoreCase) >= 0)
                            return d;
                    }
                    catch { try { d.Dispose(); } catch { } }
                }
            }
            catch (Exception ex) { CrashProbe.Fail("MobileMicPump device", ex); }
            // Null when nothing matched or enumeration threw; callers treat this as a failed
            // device.
            return null;
        }

        /// <summary>
        /// Example: "x{0.0.0.00000000}.{abc}y" yields "{0.0.0.00000000}.{abc}". Without a second
        /// '}', everything from the marker is kept; with no marker, a string starting with '{' is
        /// returned whole and anything else gives "".
        /// </summary>
        static string ToMmDeviceId(string winrtId)
        {
            var s = winrtId ?? "";
            int i = s.IndexOf("{0.0.0.", StringComparison.OrdinalIgnoreCase);
            if (i < 0) i = s.IndexOf("{0.0.1.", StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                if (!s.StartsWith("{", StringComparison.Ordinal)) return "";
                return s;
            }
            int e = s.IndexOf('}', i);
            if (e < 0) return "";
            int e2 = s.IndexOf('}', e + 1);
            return e2 <= e ? s.Substring(i) : s.Substring(i, e2 - i + 1);
        }
    }
}
