/*
 * Captures loopback audio from the default render endpoints (the multimedia one, plus the
 * communications one if it is a different device) and converts each capture buffer to 48 kHz
 * stereo float. Each source's audio is appended to its own slot, and a background thread mixes
 * them into 480-frame (10 ms) 16-bit little-endian PCM packets on a wall-clock schedule. Start
 * registers the captures and bumps the generation before launching the mix thread. Stop clears all
 * state, bumps the generation and wakes every waiter. Consumers poll WaitPcm. All static state is
 * guarded by Gate, which is also the monitor used for every wait and pulse.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace lanneren.Core;

/// <summary>
/// Mobile home audio mix: default render endpoints (multimedia + communications) loopback, 48 kHz stereo PCM.
/// Each source slot keeps at most <see cref="SlotCap"/> frames of audio; underruns are zero-filled
/// on a real-time pull schedule (no stretching of stale backlog as “speed-up”).
/// </summary>
internal static class MobileDeskAudio
{
    public const int Rate = 48000;
    public const int Ch = 2;
    /// <summary>
    /// Guards every static field below; OnData, MixLoop and Stop pulse it to wake MixLoop and
    /// WaitPcm callers.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly List<WasapiLoopbackCapture> Caps = new();
    private static readonly List<MMDevice> Devices = new();
    /// <summary>
    /// Holds finished 1920-byte packets, capped at QueueCap by dropping the oldest packet.
    /// </summary>
    private static readonly Queue<byte[]> Out = new();
    private static bool _live;
    private const int FrameSamples = 480;
    /// <summary>
    /// 480 frames × 2 channels × 2 bytes = 1920 bytes per 10 ms packet.
    /// </summary>
    private const int FrameBytes = FrameSamples * Ch * 2;
    private static readonly float[] Mix = new float[FrameSamples * Ch];
    // ~240 ms of stereo frames buffered per source.
    private const int SlotCap = 11520;
    /// <summary>
    /// Slot sizes are SlotCap × Ch floats, and Append uses the array length as its cap, so the
    /// limit is 23040 interleaved samples.
    /// </summary>
    private static readonly float[] SlotA = new float[SlotCap * Ch];
    private static readonly float[] SlotB = new float[SlotCap * Ch];
    /// <summary>
    /// These count interleaved floats, not frames.
    /// </summary>
    private static int _aLen;
    private static int _bLen;
    private const int QueueCap = 24;
    private static Thread? _mix;
    /// <summary>
    /// Start and Stop both increment this, so a mix thread from an earlier Start sees a mismatch
    /// and exits even after a later Start sets _live again.
    /// </summary>
    private static int _gen;

    /// <summary>True while render loopback WASAPI capture is active.</summary>
    public static bool IsLive
    {
        get { lock (Gate) return _live; }
    }

    public static void Start()
    {
        lock (Gate)
        {
            if (_live)
                return;
        }

        // Tears down any leftover captures or mix thread before opening new ones.
        Stop();

        var caps = new List<WasapiLoopbackCapture>();
        var devs = new List<MMDevice>();
        try
        {
            var en = new MMDeviceEnumerator();
            var render = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var renderComm = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Communications);
            // When both roles resolve to the same device ID, only one capture is opened, so the
            // same audio is not mixed twice.
            var sameRender = render is not null && renderComm is not null
                && string.Equals(render.ID, renderComm.ID, StringComparison.OrdinalIgnoreCase);

            if (render is not null)
            {
                devs.Add(render);
                caps.Add(OpenCap(render, 0));
            }

            if (renderComm is not null && !sameRender)
            {
                devs.Add(renderComm);
                caps.Add(OpenCap(renderComm, 1));
            }
        }
        catch (Exception ex)
        {
            // On failure, whatever was opened is disposed and nothing is registered, so IsLive
            // stays false.
            CrashProbe.Fail("MobileDeskAudio open", ex);
            foreach (var c in caps)
            {
                try { c.Dispose(); } catch { }
            }
            foreach (var d in devs)
            {
                try { d.Dispose(); } catch { }
            }
            return;
        }

        if (caps.Count == 0)
            return;

        int gen;
        lock (Gate)
        {
            foreach (var c in caps)
                Caps.Add(c);
            foreach (var d in devs)
                Devices.Add(d);
            // Slots and queue are emptied so no audio from a previous session leaks into the new
            // one.
            _aLen = 0;
            _bLen = 0;
            Out.Clear();
            _live = true;
            _gen++;
            gen = _gen;
        }

        foreach (var c in caps)
        {
            // If one capture fails to start, it is reported, and the other capture and the mixer
            // still run.
            try { c.StartRecording(); }
            catch (Exception ex) { CrashProbe.Fail("MobileDeskAudio rec", ex); }
        }
        _mix = new Thread(() => MixLoop(gen)) { IsBackground = true, Name = "sw-desk-pcm" };
        _mix.Start();
    }

    public static void Stop()
    {
        List<WasapiLoopbackCapture> caps;
        List<MMDevice> devs;
        Thread? mix;
        lock (Gate)
        {
            // Clearing _live and bumping _gen makes MixLoop exit on its next pass; PulseAll wakes
            // it and any WaitPcm caller, which then returns null.
            _live = false;
            _gen++;
            caps = new List<WasapiLoopbackCapture>(Caps);
            devs = new List<MMDevice>(Devices);
            Caps.Clear();
            Devices.Clear();
            Out.Clear();
            _aLen = 0;
            _bLen = 0;
            mix = _mix;
            _mix = null;
            Monitor.PulseAll(Gate);
        }

        // Captures are stopped and disposed outside the lock, so OnData, which takes Gate, can
        // still finish while they shut down.
        foreach (var c in caps)
        {
            try { c.StopRecording(); } catch { }
            try { c.Dispose(); } catch { }
        }
        foreach (var d in devs)
        {
            try { d.Dispose(); } catch { }
        }

        if (mix is not null && !ReferenceEquals(mix, Thread.CurrentThread))
        {
            // The join is bounded at 400 ms, so Stop does not hang on a stalled mix thread.
            try { mix.Join(400); } catch { }
        }
    }

    /// <summary>
    /// Wait for the next mixed 10 ms packet. Returns null when mix stops; empty array on idle timeout.
    /// </summary>
    public static byte[]? WaitPcm(int timeoutMs)
    {
        lock (Gate)
        {
            if (!_live)
                return null;
            if (Out.Count == 0)
                Monitor.Wait(Gate, timeoutMs);
            if (Out.Count == 0)
                return _live ? Array.Empty<byte>() : null;
            return Out.Dequeue();
        }
    }

    private static WasapiLoopbackCapture OpenCap(MMDevice device, int slot)
    {
        var cap = new WasapiLoopbackCapture(device);
        // The slot index is captured per capture: 0 feeds SlotA and 1 feeds SlotB.
        cap.DataAvailable += (_, e) => OnData(slot, e.Buffer, e.BytesRecorded, cap.WaveFormat);
        cap.RecordingStopped += (_, e) =>
        {
            if (e.Exception is not null)
                CrashProbe.Fail("MobileDeskAudio stop", e.Exception);
        };
        return cap;
    }

    private static void OnData(int slot, byte[]? data, int count, WaveFormat? fmt)
    {
        if (data is null || count <= 0 || fmt is null)
            return;
        // Conversion runs before taking the lock, keeping the lock hold short.
        var n48 = ConvertTo48kStereo(data, count, fmt, out var stereo);
        if (n48 <= 0 || stereo is null)
            return;
        lock (Gate)
        {
            // Buffers arriving after Stop are discarded.
            if (!_live)
                return;
            if (slot == 0)
                _aLen = Append(SlotA, _aLen, stereo, n48 * Ch);
            else
                _bLen = Append(SlotB, _bLen, stereo, n48 * Ch);
            Monitor.PulseAll(Gate);
        }
    }

    private static void MixLoop(int gen)
    {
        var bytes = new byte[FrameBytes];
        // Counts packets emitted since startTick.
        long framePos = 0;
        long startTick = 0;
        while (true)
        {
            lock (Gate)
            {
                if (!_live || _gen != gen)
                    break;
                var tick = Environment.TickCount64;
                // A startTick of zero means warm-up is still pending; the threshold is 3 × 960 =
                // 2880 floats in either slot.
                if (startTick == 0)
                {
                    // Warm-up: need ~3 frames before pinning the emit clock so we do not
                    // tick through idle silence and then dump backlog at once.
                    if (_aLen < FrameSamples * Ch * 3 && _bLen < FrameSamples * Ch * 3)
                    {
                        Monitor.Wait(Gate, 12);
                        continue;
                    }
                    startTick = tick;
                }
                // 10 ms grid measured from the end of warm-up.
                var emits = (tick - startTick) * Rate / 1000L / FrameSamples + 1;
                if (framePos >= emits)
                {
                    Monitor.Wait(Gate, 4);
                    continue;
                }
                // If far behind, skip ahead instead of bursting old packets.
                if (emits - framePos > 5)
                    framePos = emits - 1;
                framePos++;
                // The accumulator is zeroed each packet, so any part a slot cannot fill stays
                // silent.
                Array.Clear(Mix, 0, Mix.Length);
                PullSlot(SlotA, ref _aLen, Mix);
                PullSlot(SlotB, ref _bLen, Mix);
                FloatToS16(Mix, bytes);
                if (Out.Count >= QueueCap)
                    Out.Dequeue();
                // A fresh array is needed per packet because the queue keeps the reference while
                // bytes is reused.
                var frame = new byte[FrameBytes];
                Buffer.BlockCopy(bytes, 0, frame, 0, FrameBytes);
                Out.Enqueue(frame);
                Monitor.PulseAll(Gate);
            }
        }
    }

    private static void PullSlot(float[] slot, ref int slotLen, float[] mix)
    {
        // Takes up to 960 floats from the front of the slot and shifts the rest down; example:
        // slotLen 1500 adds 960, moves 540 to index 0 and leaves 540.
        var need = FrameSamples * Ch;
        var take = Math.Min(slotLen, need);
        for (var i = 0; i < take; i++)
            mix[i] += slot[i];
        if (take < slotLen)
            Array.Copy(slot, take, slot, 0, slotLen - take);
        slotLen -= take;
    }

    /// <summary>Append src; if the slot would exceed <see cref="SlotCap"/>, drop oldest backlog.</summary>
    private static int Append(float[] slot, int slotLen, float[] src, int n)
    {
        // Example: slotLen 23000 and n 960 give drop 920, so 22080 floats shift down and the
        // append ends at 23040. If n alone fills the slot, only the newest min(n, cap) floats of
        // src are kept.
        var cap = slot.Length;
        if (slotLen + n > cap)
        {
            var drop = slotLen + n - cap;
            if (drop >= slotLen)
            {
                var copyN = Math.Min(n, cap);
                Array.Copy(src, n - copyN, slot, 0, copyN);
                return copyN;
            }

            Array.Copy(slot, drop, slot, 0, slotLen - drop);
            slotLen -= drop;
        }

        Array.Copy(src, 0, slot, slotLen, n);
        return slotLen + n;
    }

    private static int ConvertTo48kStereo(byte[] src, int count, WaveFormat fmt, out float[] stereo)
    {
        stereo = Array.Empty<float>();
        var inCh = Math.Max(1, fmt.Channels);
        var inRate = Math.Max(1, fmt.SampleRate);
        var isFloat = fmt.Encoding == WaveFormatEncoding.IeeeFloat
            || (fmt as WaveFormatExtensible)?.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT;
        var bits = fmt.BitsPerSample > 0 ? fmt.BitsPerSample : isFloat ? 32 : 16;
        var bytesPer = Math.Max(1, bits / 8);
        // A trailing partial frame in the buffer is ignored.
        var inFrames = count / (bytesPer * inCh);
        if (inFrames <= 0)
            return 0;

        // Resampling is linear interpolation within each buffer; example: 441 frames at 44100 Hz
        // give ratio ≈ 1.0884 and 480 output frames.
        var ratio = (double)Rate / inRate;
        var outFrames = Math.Max(1, (int)Math.Round(inFrames * ratio));
        stereo = new float[outFrames * Ch];
        for (var o = 0; o < outFrames; o++)
        {
            var srcPos = o / ratio;
            var i0 = (int)srcPos;
            var i1 = i0 + 1;
            if (i0 >= inFrames) i0 = inFrames - 1;
            // Indices clamp to the last input frame, so the end of a buffer repeats its final
            // sample rather than blending with the next buffer.
            if (i1 >= inFrames) i1 = inFrames - 1;
            var frac = (float)(srcPos - i0);

            SampleAt(src, i0, inCh, bytesPer, isFloat, out var l0, out var r0);
            SampleAt(src, i1, inCh, bytesPer, isFloat, out var l1, out var r1);
            var l = l0 + (l1 - l0) * frac;
            var r = r0 + (r1 - r0) * frac;
            stereo[o * 2] = l;
            stereo[o * 2 + 1] = r;
        }

        return outFrames;
    }

    private static void SampleAt(
        byte[] src,
        int frame,
        int inCh,
        int bytesPer,
        bool isFloat,
        out float l,
        out float r)
    {
        static float Read(int ch, ref (int frame, int inCh, int bytesPer, byte[] src, bool ieee) a)
        {
            // The byte offset of channel ch in the frame; a read past count's backing array
            // returns 0.
            var off = (a.frame * a.inCh + ch) * a.bytesPer;
            if (off + a.bytesPer > a.src.Length)
                return 0;
            if (a.ieee && a.bytesPer >= 4)
                return BitConverter.ToSingle(a.src, off);
            if (a.bytesPer >= 2)
            {
                // Non-float samples are read as signed little-endian 16-bit values and scaled by
                // 1/32768.
                var v = (short)(a.src[off] | (a.src[off + 1] << 8));
                return v / 32768f;
            }
            return 0;
        }

        // The tuple is passed by ref to the static local function, so the call captures no locals.
        var key = (frame, inCh, bytesPer, src, isFloat);
        l = Read(0, ref key);
        // Mono input is duplicated to both sides; channels beyond the second are ignored.
        r = inCh >= 2 ? Read(1, ref key) : l;
    }

    private static void FloatToS16(float[] mix, byte[] dest)
    {
        var n = Math.Min(mix.Length, dest.Length / 2);
        for (var i = 0; i < n; i++)
        {
            var f = mix[i];
            // Clamping is needed because summing two slots can exceed ±1.
            if (f > 1f) f = 1f;
            if (f < -1f) f = -1f;
            // Example: 0.5 × 32767 = 16383.5 rounds to even as 16384 (0x4000), written low byte
            // first as 0x00, 0x40.
            var s = (int)Math.Round(f * 32767f);
            if (s > 32767) s = 32767;
            if (s < -32768) s = -32768;
            dest[i * 2] = unchecked((byte)(s & 0xFF));
            dest[i * 2 + 1] = unchecked((byte)((s >> 8) & 0xFF));
        }
    }
}
