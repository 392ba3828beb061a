/*
 * Publishes video frames into a shared NV12 memory-mapped file for a virtual camera to read, and
 * turns that same data back into BGRA previews. Camera or phone H.264 data is decoded by a native
 * library, then mirrored, rotated and letterboxed to 1280x720. Pushed JPEGs are decoded on a pool
 * thread instead. When nothing is producing, a cached custom wait image or a built-in placeholder
 * is written. Most shared state (the map view, live flags, the pacing queue, the buffer pool and
 * the phone preview frame) is read and written under Gate. OpenMap must run before WriteNv12 can
 * publish, because WriteNv12 returns without effect while no view exists.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Newtonsoft.Json.Linq;

namespace lanneren.Core
{
    /// <summary>
    /// Static, so the process holds at most one map, one view, one pacing queue and one pacing
    /// thread at a time.
    /// </summary>
    internal static class MobileCamPump
    {
        // friendly name of the virtual camera as shown in camera apps.
        public static string DeviceName = new string(new[]
        {
            (char)(416002558u ^ 416002477u),
            (char)(1789530853u ^ 1789530760u),
            (char)(1434198060u ^ 1434198083u),
            (char)(322405400u ^ 322405495u),
            (char)(910133384u ^ 910133500u),
            (char)(1652921107u ^ 1652921211u),
            (char)(1697607566u ^ 1697607641u),
            (char)(615909589u ^ 615909564u),
            (char)(481250510u ^ 481250484u),
            (char)(1027308686u ^ 1027308783u),
            (char)(788291789u ^ 788291775u),
            (char)(850510369u ^ 850510405u)
        });
        /// <summary>
        /// Every published frame has exactly this size, and OpenMap sizes the shared file from it,
        /// so changing it changes the layout every reader sees.
        /// </summary>
        public const int Width = 1280;
        public const int Height = 720;
        /// <summary>
        /// Readers reject the map unless the first four bytes hold this value.
        /// </summary>
        private const uint Magic = 0x4D435753; // "SWCM"
        /// <summary>
        /// Each field is a 4-byte uint at offsets 0, 4, 8, 12, 16, 20, 24 and 28, and the pixel
        /// data starts right after, at byte 32.
        /// </summary>
        private const int HeaderBytes = 32; // magic, seq, w, h, stride, fmt, len, flags

        /// <summary>
        /// Guards the map, the flags, the queue, the pool and the phone frame; note that
        /// EnqueueSmooth and WriteNv12 rely on the caller already holding it.
        /// </summary>
        private static readonly object Gate = new object();
        private static MemoryMappedFile _map;
        private static MemoryMappedViewAccessor _view;
        private static FileStream _file;
        /// <summary>
        /// Bumped by every WriteNv12 and wraps as a uint; preview readers compare it with their
        /// last value to skip unchanged frames.
        /// </summary>
        private static uint _seq;
        /// <summary>
        /// The camera and phone flags are independent; camera frames reach the map only while
        /// _camLive is set, and phone frames only while it is clear.
        /// </summary>
        private static bool _camLive;
        private static bool _phoneLive;
        /// <summary>
        /// True while a DrainJpeg worker runs, so PushJpeg queues at most one worker.
        /// </summary>
        private static bool _busy;
        /// <summary>
        /// Holds only the newest pending JPEG; a newer push replaces an undecoded older one.
        /// </summary>
        private static byte[] _pendingJpeg;
        private static string _error = "";

        /// <summary>
        /// These counters and the first-frame flag are shared by the camera and phone paths; they
        /// drive one-off and periodic log lines only.
        /// </summary>
        private static int _avcFeeds;
        private static int _avcFails;
        private static bool _avcGotFrame;
        /// <summary>
        /// Whether this process currently feeds the map; separate from the live flags because a
        /// phone session can feed it without the camera.
        /// </summary>
        private static bool _vcamOn;
        /// <summary>
        /// Last decoded phone frame after mirror and rotation, before letterboxing; each frame gets
        /// a fresh array, so a reader holding the old reference is never overwritten.
        /// </summary>
        private static byte[] _phoneNv;
        private static int _phoneW, _phoneH;
        private static long _phoneSeq;

        // paced publishing with adaptive queue depth.
        private const int SmoothDepth = 2;
        /// <summary>
        /// Upper bound for the adaptive priming depth; every stall raises the target by one up to
        /// this value.
        /// </summary>
        private const int SmoothDepthMax = 4;
        private const int SmoothCalmMs = 10000;   // 10 s without underrun: depth down
        /// <summary>
        /// Hard cap on queued frames; at this count EnqueueSmooth drops the oldest frame back to
        /// the pool before adding a new one.
        /// </summary>
        private const int SmoothMax = 8;
        /// <summary>
        /// Frames that must be queued before pacing starts; SmoothLoop moves it between SmoothDepth
        /// and SmoothDepthMax.
        /// </summary>
        private static int _smoothTarget = SmoothDepth;
        private static readonly Queue<byte[]> _smoothQ = new Queue<byte[]>();
        private static bool _smoothRun;
        /// <summary>
        /// Stopwatch timestamp of the last enqueue; 0 means no previous arrival, so the first frame
        /// does not update the interval average.
        /// </summary>
        private static long _smoothLastIn;
        /// <summary>
        /// Exponential average of the gaps between camera frames in milliseconds; SmoothLoop uses
        /// it as the publish interval, clamped to 16–200 ms.
        /// </summary>
        private static double _smoothIvMs = 33.3; // average inter-arrival

        /// <summary>
        /// Volatile because SetStreamRotate writes these without the lock while the decode path
        /// reads them.
        /// </summary>
        private static volatile int _rotateCam;
        private static volatile bool _mirrorCam;
        private static volatile int _rotatePhone;
        private static volatile bool _mirrorPhone;
        /// <summary>
        /// Grow-only decode targets, one per source, sized at least 6144000 bytes by
        /// EnsureAvcScratch.
        /// </summary>
        private static byte[] _avcScratch;
        private static byte[] _phoneScratch;
        /// <summary>
        /// Grow-only intermediates for mirror and rotation, kept per source so camera and phone
        /// decodes do not share a buffer.
        /// </summary>
        private static byte[] _camFlip, _camRot, _phoneFlip, _phoneRot;
        /// <summary>
        /// Read buffer that TryCopyPreview reuses across calls.
        /// </summary>
        private static byte[] _previewNv;
        /// <summary>
        /// Camera frame size after mirror and rotation; TryGetCamContent derives the letterbox
        /// rectangle from it.
        /// </summary>
        private static int _camSrcW, _camSrcH;
        /// <summary>
        /// Recycles Width x Height NV12 buffers that FitNv12 fills; ReturnFit keeps at most
        /// SmoothMax + 4 = 12 of them.
        /// </summary>
        private static readonly Stack<byte[]> _fitPool = new Stack<byte[]>();
        /// <summary>
        /// Cached wait frame and the key (path plus last-write ticks, or "builtin") it was built
        /// for.
        /// </summary>
        private static byte[] _placeholderNv12;
        private static string _placeholderKey = "";
        /// <summary>
        /// Wait images larger than 40 MiB are refused before any decoding.
        /// </summary>
        private const long MaxWaitImageBytes = 40 * 1024 * 1024;

        /// <summary>
        /// Waitable timer imports used by SmoothLoop and SleepTicks for sub-millisecond pacing.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern nint CreateWaitableTimerExW(nint attr, string name, uint flags, uint access);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetWaitableTimer(nint timer, ref long due, int period, nint completion, nint arg, bool resume);

        [DllImport("kernel32.dll")]
        private static extern uint WaitForSingleObject(nint h, uint ms);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(nint h);

        /// <summary>
        /// Used by GrantWorldRead to turn an SDDL string into a security descriptor and apply its
        /// DACL to a path; the descriptor must be released with LocalFree.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptorW(
            string sddl, uint rev, out nint sd, nint sz);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetFileSecurityW(string path, int info, nint sd);
        [DllImport("kernel32.dll")]
        private static extern nint LocalFree(nint h);

        /// <summary>
        /// True if either source is live; ReleaseIfIdle relies on this to avoid tearing down an
        /// active session.
        /// </summary>
        public static bool IsLive { get { lock (Gate) { return _camLive || _phoneLive; } } }
        public static bool IsCamLive { get { lock (Gate) { return _camLive; } } }
        public static bool IsPhoneLive { get { lock (Gate) { return _phoneLive; } } }

        /// <summary>
        /// Status for the UI. "live" reflects only the camera flag, so a phone-only session reports
        /// false here.
        /// </summary>
        public static JObject Snapshot()
        {
            lock (Gate)
            {
                return new JObject
                {
                    ["live"] = _camLive,
                    ["win11"] = MobileWin11.CamSupported,
                    ["build"] = MobileWin11.BuildNumber,
                    ["minBuild"] = 22000,
                    ["enabled"] = MobileVirtualCam.IsEnabled,
                    ["name"] = "LanneRen",
                    ["error"] = _error ?? ""
                };
            }
        }

        /// <summary>
        /// The parameterless overload always takes the camera path.
        /// </summary>
        public static string Start() => StartCam();
        /// <summary>
        /// false starts the phone path without the virtual camera, while true starts the camera
        /// path.
        /// </summary>
        public static string Start(bool vcam)
        {
            if (!vcam) return StartPhone(false);
            return StartCam();
        }
        /// <summary>
        /// Returns null on success, or a short code: "win10" when the OS lacks support, "feat_off"
        /// when the feature setting is off, "map" when opening or writing the map throws. Enabling,
        /// mapping and the first placeholder happen under Gate. The decoder reset and the possibly
        /// 12-second WaitEnable run after the lock is released, so other callers are not blocked
        /// meanwhile.
        /// </summary>
        public static string StartCam()
        {
            if (!MobileWin11.CamSupported) return "win10";
            if (!MobileFeatSettings.On("cam")) return "feat_off";
            lock (Gate)
            {
                try
                {
                    string ven = null;
                    // Enable is tried only when not already enabled; its result decides _error
                    // once the map is ready.
                    if (!MobileVirtualCam.IsEnabled) ven = MobileVirtualCam.Enable();
                    OpenMap();
                    // Publishes a valid header and wait frame right away, so readers have a frame
                    // before the decoder yields any.
                    WritePlaceholder(live: false); // publish first frame immediately
                    _camLive = true;
                    _vcamOn = true;
                    _error = "";
                    // Zeroing these makes the first-feed and first-frame log lines fire again for
                    // this session.
                    _avcFeeds = _avcFails = 0; _avcGotFrame = false;
                    // "busy" means another enable is in flight, and is not recorded as an error.
                    if (!string.IsNullOrEmpty(ven) && ven != "busy") _error = ven;
                }
                catch (Exception ex) { _error = ex.Message; _camLive = false; return "map"; }
            }
            // the virtual cam registration can lag behind: wait, bounded, then report.
            ResetDecoder(cam: true);
            // Only a real failure is stored, and only if nothing earlier set _error; a
            // still-pending enable is logged as "wait".
            string en = WaitEnable(12_000);
            if (!string.IsNullOrEmpty(en) && en != "busy") { lock (Gate) { if (string.IsNullOrEmpty(_error)) _error = en; } MobileLiveLog.NoteInfo("cam vcam", en); }
            else MobileLiveLog.NoteInfo("cam vcam", MobileVirtualCam.IsEnabled ? "on" : "wait");
            return null;
        }
        /// <summary>
        /// Returns null on success, or "map" when mapping fails. If the camera is live, the map is
        /// already open and fed, so the phone only sets its flag. Phone frames still stay off the
        /// map until the camera stops, as PushAvc checks.
        /// </summary>
        public static string StartPhone(bool vcam)
        {
            // On an OS without virtual-camera support, the request silently becomes a window-only
            // phone session.
            if (vcam && !MobileWin11.CamSupported) vcam = false;
            lock (Gate)
            {
                try
                {
                    _phoneLive = true;
                    if (vcam)
                    {
                        string ven = null;
                        if (!MobileVirtualCam.IsEnabled) ven = MobileVirtualCam.Enable();
                        if (!_camLive)
                        {
                            OpenMap(); WritePlaceholder(live: false);
                            _vcamOn = true; // share the vcam map
                        }
                        if (!string.IsNullOrEmpty(ven) && ven != "busy") _error = ven;
                    }
                }
                catch (Exception ex) { _error = ex.Message; _phoneLive = false; return "map"; }
            }
            // The decoder reset runs outside the lock; a missing native library shows up in _error
            // as "dll".
            ResetDecoder(cam: false);
            // WaitEnable is needed only when this call opened the map; with the camera live, the
            // camera session already waited.
            if (vcam && !_camLive)
            {
                string pen = WaitEnable(12_000);
                if (!string.IsNullOrEmpty(pen) && pen != "busy") MobileLiveLog.NoteInfo("phone vcam", pen);
                else MobileLiveLog.NoteInfo("phone vcam", MobileVirtualCam.IsEnabled ? "on" : "wait");
            }
            else MobileLiveLog.NoteInfo("phone decode", vcam ? "share" : "window");
            return null;
        }
        /// <summary>
        /// A missing library or entry point sets _error to "dll" and is logged, while other
        /// exceptions are only logged; none propagate to the Start methods.
        /// </summary>
        private static void ResetDecoder(bool cam)
        {
            try { if (cam) NativeAvc.SwAvcReset(); else NativePhoneAvc.SwPhoneAvcReset(); }
            catch (DllNotFoundException) { lock (Gate) _error = "dll"; MobileLiveLog.NoteInfo(cam ? "cam avc" : "phone avc", "dll"); }
            catch (EntryPointNotFoundException) { lock (Gate) _error = "dll"; MobileLiveLog.NoteInfo(cam ? "cam avc" : "phone avc", "old dll"); }
            catch (Exception ex) { MobileLiveLog.NoteInfo(cam ? "cam avc" : "phone avc", ex.GetType().Name); }
        }

        /// <summary>
        /// If the phone is still live and its view wants the virtual camera, _vcamOn stays set so
        /// phone frames can take over the map. Otherwise a non-live placeholder is written so
        /// readers see the wait frame. The native close runs after the lock is released.
        /// </summary>
        public static void StopCam()
        {
            lock (Gate)
            {
                _smoothQ.Clear(); _smoothLastIn = 0; // no stale depths across sessions
                _camLive = false;
                if (!_phoneLive)
                { if (_vcamOn) { try { WritePlaceholder(live: false); } catch { } } _vcamOn = false; }
                else if (!MobilePhoneView.WantVcam) _vcamOn = false; // phone-only: drop shared map
            }
            try { NativeAvc.SwAvcClose(); } catch { }
        }
        /// <summary>
        /// Clearing the phone frame makes TryCopyPhonePreview fall back to the map preview and
        /// makes TryGetPhoneFrameSize return false.
        /// </summary>
        public static void StopPhone()
        {
            lock (Gate)
            {
                _phoneLive = false; _phoneNv = null; _phoneW = _phoneH = 0;
                if (!_camLive)
                { if (_vcamOn) { try { WritePlaceholder(live: false); } catch { } } _vcamOn = false; }
            }
            try { NativePhoneAvc.SwPhoneAvcClose(); } catch { }
        }
        /// <summary>Stop, then disable the virtual camera in the background.</summary>
        public static void Unregister()
        {
            // Disable runs on a pool thread with any exception swallowed, so the caller neither
            // waits for it nor sees its failure.
            Stop();
            Task.Run(delegate { try { MobileVirtualCam.Disable(); } catch { } });
        }
        /// <summary>
        /// Tears down only when no source is live and the settings do not ask to keep the
        /// virtual-camera driver.
        /// </summary>
        public static void ReleaseIfIdle() { if (IsLive) return; if (MobileFeatSettings.WantVcamDriver()) return; Unregister(); }
        /// <summary>Reset the map to the wait frame while nothing is producing.</summary>
        public static void ClearStale()
        {
            // Runs only while idle, so it never overwrites a live frame; a failure to map or write
            // is ignored.
            lock (Gate)
            {
                if (_camLive || _phoneLive) return;
                try { OpenMap(); WritePlaceholder(live: false); }
                catch { }
            }
        }
        /// <summary>
        /// Camera first, then phone, so StopCam sees the phone still live and can hand the map over
        /// before StopPhone decides whether to write the placeholder.
        /// </summary>
        public static void Stop()
        {
            StopCam();
            StopPhone();
        }

        /// <summary>
        /// Returns null once enabled, Enable's error text, or "busy". Phase one polls every 80 ms
        /// while another enable is running. Phase two calls Enable once, and if that reports "busy"
        /// it keeps polling until enabled, no longer busy, or the deadline. Both phases share one
        /// deadline of at least 200 ms; with ms = 12000 the whole call blocks for at most about 12
        /// s.
        /// </summary>
        private static string WaitEnable(int ms)
        {
            if (MobileVirtualCam.IsEnabled) return null;
            DateTime until = DateTime.UtcNow.AddMilliseconds(Math.Max(200, ms));
            while (MobileVirtualCam.IsBusy && DateTime.UtcNow < until)
            {
                Thread.Sleep(80);
                if (MobileVirtualCam.IsEnabled) return null;
            }
            if (MobileVirtualCam.IsEnabled) return null;
            string res = MobileVirtualCam.Enable();
            if (res != "busy") return res;
            while (DateTime.UtcNow < until)
            {
                Thread.Sleep(80);
                if (MobileVirtualCam.IsEnabled) return null;
                if (!MobileVirtualCam.IsBusy) break;
            }
            return MobileVirtualCam.IsEnabled ? null : "busy";
        }

        public static void SetStreamRotate(int deg, bool mirror) => SetStreamRotate(deg, mirror, false);

        /// <summary>
        /// Normalises the angle to 0–359, so -90 becomes 270 and 450 becomes 90. PushAvc applies
        /// only 90, 180 and 270, so any other stored angle leaves frames unrotated. Mirroring is
        /// applied before rotation.
        /// </summary>
        public static void SetStreamRotate(int deg, bool mirror, bool phone)
        {
            int d = deg % 360; if (d < 0) d += 360;
            if (phone) { _rotatePhone = d; _mirrorPhone = mirror; }
            else { _rotateCam = d; _mirrorCam = mirror; }
        }

        /// <summary>Decode incoming H.264, apply mirror/rotation, letterbox the NV12
        /// frame (keep aspect) and publish it to the virtual-cam map.</summary>
        public static void PushAvc(byte[] nal) => PushAvc(nal, false);
        /// <summary>
        /// Same pipeline as the camera, but with the phone decoder, phone scratch buffers and phone
        /// orientation.
        /// </summary>
        public static void PushPhoneAvc(byte[] nal) => PushAvc(nal, true);
        /// <summary>
        /// Feeds one chunk to the native decoder, then pulls any decoded frame and mirrors, rotates
        /// and letterboxes it. The result is either written to the map, queued for pacing, or
        /// returned to the pool. The pull happens even when the feed failed, but the frame is used
        /// only when the feed result is non-negative.
        /// </summary>
        public static void PushAvc(byte[] nal, bool phone)
        {
            // Chunks under 4 bytes are dropped before they are counted.
            if (nal == null || nal.Length < 4) return;
            int feedN = Interlocked.Increment(ref _avcFeeds);
            string tag = phone ? "phone avc" : "cam avc";
            if (feedN == 1) MobileLiveLog.NoteInfo(tag, nal.Length + "b");
            try
            {
                int fr = phone ? NativePhoneAvc.SwPhoneAvcFeed(nal, (uint)nal.Length) : NativeAvc.SwAvcFeed(nal, (uint)nal.Length);
                // The 6144000-byte floor is exactly the NV12 size of 2560x1600, so smaller frames
                // never need the grow-and-retry step.
                EnsureAvcScratch(6144000, phone);
                var buf = phone ? _phoneScratch : _avcScratch;
                uint fw, fh;
                int pr = phone ? NativePhoneAvc.SwPhoneAvcPull(buf, (uint)buf.Length, out fw, out fh)
                               : NativeAvc.SwAvcPull(buf, (uint)buf.Length, out fw, out fh);
                // A non-zero pull result with a plausible size is treated as a too-small buffer; a
                // 4096x2160 frame, for example, needs 13271040 bytes, so the buffer grows and the
                // pull is retried once.
                if (pr != 0 && fw >= 16 && fh >= 16) // buffer too small: grow and pull again
                {
                    EnsureAvcScratch(Nv12Bytes((int)fw, (int)fh), phone);
                    buf = phone ? _phoneScratch : _avcScratch;
                    pr = phone ? NativePhoneAvc.SwPhoneAvcPull(buf, (uint)buf.Length, out fw, out fh)
                              : NativeAvc.SwAvcPull(buf, (uint)buf.Length, out fw, out fh);
                }
                byte[] src = buf;
                // Logged on the first failure and every 40th after it, with the native result
                // printed as eight hex digits.
                if (fr < 0)
                {
                    int n = Interlocked.Increment(ref _avcFails);
                    if (n == 1 || n % 40 == 0) MobileLiveLog.NoteInfo(phone ? "phone decode" : "cam decode", "feed " + fr.ToString("X8"));
                    return;
                }
                // No frame is ready yet (the decoder is still buffering); a note is logged only on
                // the 8th and 60th feed.
                if (pr != 0 || src == null || fw < 16 || fh < 16)
                {
                    if (feedN == 8 || feedN == 60) MobileLiveLog.NoteInfo(phone ? "phone decode" : "cam decode", "wait " + feedN);
                    return;
                }
                if (!_avcGotFrame) { _avcGotFrame = true; MobileLiveLog.NoteInfo(phone ? "phone frame" : "cam frame", fw + "x" + fh); }
                int rotPl = phone ? _rotatePhone : _rotateCam;
                bool mirPl = phone ? _mirrorPhone : _mirrorCam;
                // pl, plw and plh always describe the current stage's buffer and size, and
                // rotation by 90 or 270 swaps the width and height.
                var pl = src; int plw = (int)fw, plh = (int)fh;
                if (mirPl) pl = FlipNv12H(pl, plw, plh, phone ? Scratch(ref _phoneFlip, Nv12Bytes(plw, plh)) : Scratch(ref _camFlip, Nv12Bytes(plw, plh)));
                if (rotPl is 90 or 180 or 270) pl = RotateNv12(pl, plw, plh, rotPl, phone ? Scratch(ref _phoneRot, Nv12Bytes(plw, plh)) : Scratch(ref _camRot, Nv12Bytes(plw, plh)), out plw, out plh);
                var preClip = pl;
                // The phone frame is copied into a new array because the scratch buffers are
                // reused on the next decode, while preview readers use _phoneNv outside the lock.
                if (phone)
                {
                    int need = Nv12Bytes(plw, plh);
                    preClip = new byte[need];
                    Buffer.BlockCopy(pl, 0, preClip, 0, Math.Min(need, pl.Length));
                    lock (Gate) { _phoneNv = preClip; _phoneW = plw; _phoneH = plh; unchecked { _phoneSeq++; } }
                }
                // FitNv12 hands out a pooled buffer; every later path must either return it
                // through ReturnFit or give it to the pacing queue, which returns it after
                // publishing.
                var nv12 = FitNv12(preClip, plw, plh, Width, Height);
                lock (Gate)
                {
                    if (!phone) { _camSrcW = plw; _camSrcH = plh; }
                    // The phone publishes only when it shares the map, the camera is off and the
                    // phone view wants the virtual camera; the camera publishes only while live
                    // and mapped.
                    if (!(phone
                        ? (_vcamOn && !_camLive && MobilePhoneView.WantVcam)
                        : (_camLive && _vcamOn))) { ReturnFit(nv12); return; }
                    // Pacing is on by default when no App instance is available. The queue takes
                    // ownership of the buffer, so it must not be returned here.
                    if (!phone) if ((Application.Current as App)?.MobileCamSmooth ?? true) { EnqueueSmooth(nv12); return; }
                    OpenMap();
                    WriteNv12(nv12, live: true);
                    ReturnFit(nv12);
                }
            }
            catch (DllNotFoundException) { lock (Gate) _error = "dll"; if (feedN == 1) MobileLiveLog.NoteInfo(tag, "dll"); }
            catch (EntryPointNotFoundException) { lock (Gate) _error = "dll"; if (feedN == 1) MobileLiveLog.NoteInfo(tag, "old dll"); }
            catch (Exception ex) { if (feedN == 1) MobileLiveLog.NoteInfo(tag, ex.GetType().Name); }
        }
        /// <summary>
        /// Grow-only: a buffer that is already large enough is kept, so memory stays at the largest
        /// frame seen.
        /// </summary>
        private static void EnsureAvcScratch(int bytes, bool phone)
        {
            int cap = Math.Max(bytes, 6144000);
            if (phone) { if (_phoneScratch == null || _phoneScratch.Length < cap) _phoneScratch = new byte[cap]; return; }
            if (_avcScratch == null || _avcScratch.Length < cap) _avcScratch = new byte[cap];
        }
        /// <summary>Increments with every decoded phone frame (preview refresh).</summary>
        public static long PhoneFrameSeq { get { lock (Gate) return _phoneSeq; } }
        /// <summary>Size of the last decoded phone frame, if the phone is live.</summary>
        public static bool TryGetPhoneFrameSize(out int w, out int h)
        {
            // Width and height are copied out even when the result is false.
            lock (Gate) { w = _phoneW; h = _phoneH; return _phoneLive && _phoneNv != null && w >= 16 && h >= 16; }
        }
        /// <summary>Preview of the phone frame; falls back to the map preview when there is none.</summary>
        public static int TryCopyPhonePreview(byte[] bgra, int dw, int dh)
        {
            // Returns -1 for an invalid target and 1 when drawn from the phone frame; without a
            // phone frame it returns TryCopyPreview's codes, and that fallback runs while Gate is
            // held.
            if (bgra == null || dw < 2 || dh < 2 || bgra.Length < dw * dh * 4) return -1;
            byte[] nv; int sw, sh;
            lock (Gate)
            {
                if (!_phoneLive || _phoneNv == null || _phoneW < 16 || _phoneH < 16) return TryCopyPreview(bgra, dw, dh);
                nv = _phoneNv; sw = _phoneW; sh = _phoneH;
            }
            Nv12ToBgra(nv, sw, sh, bgra, dw, dh);
            return 1;
        }

        /// <summary>
        /// Scans for 4-byte (00 00 00 01) or 3-byte (00 00 01) start codes and compares the low
        /// five bits of the next byte with the requested type; 00 00 00 01 67, for example, gives
        /// 0x67 &amp; 0x1F = 7. The loop bound keeps that byte inside the array.
        /// </summary>
        private static bool HasNalType(byte[] d, int type)
        {
            int n = d.Length;
            for (int i = 0; i + 4 < n; i++)
            {
                int start, nh;
                if (d[i] == 0 && d[i + 1] == 0 && d[i + 2] == 0 && d[i + 3] == 1) { start = i + 4; nh = d[start] & 0x1F; }
                else if (d[i] == 0 && d[i + 1] == 0 && d[i + 2] == 1) { start = i + 3; nh = d[start] & 0x1F; }
                else continue;
                if (nh == type) return true;
            }
            return false;
        }

        // grow-only reusable buffer
        private static byte[] Scratch(ref byte[] slot, int n)
        {
            // The slot may be larger than n, so callers index by the frame size and not by the
            // array length.
            if (slot == null || slot.Length < n) slot = new byte[n];
            return slot;
        }
        private static byte[] RentFit()
        {
            // A new buffer is always Width x Height NV12 sized, whatever frame size the caller
            // works with.
            lock (Gate) return _fitPool.Count > 0 ? _fitPool.Pop() : new byte[Nv12Bytes(Width, Height)];
        }
        private static void ReturnFit(byte[] b)
        {
            // Buffers of any other size are not pooled, and the pool stops growing at SmoothMax +
            // 4 entries.
            lock (Gate) { if (_fitPool.Count < SmoothMax + 4 && b.Length == Nv12Bytes(Width, Height)) _fitPool.Push(b); }
        }
        // NV12 mirror/rotate into dst; for rotation (w,h) become the dst size.
        private static byte[] FlipNv12H(byte[] src, int w, int h, byte[] dst)
        {
            // Luma rows are reversed pixel by pixel. Chroma rows are reversed in U/V pairs so U
            // stays before V: with w = 4, destination pair 0 takes source pair 2. This assumes an
            // even width.
            int Y = w * h;
            for (int y = 0; y < h; y++)
            {
                int r = y * w;
                for (int x = 0; x < w; x++) dst[r + x] = src[r + (w - 1 - x)];
            }
            int hh = h / 2;
            for (int y = 0; y < hh; y++)
            {
                int r = Y + y * w;
                for (int x = 0; x < w - 1; x += 2)
                {
                    int sx = w - 2 - x;
                    dst[r + x] = src[r + sx];
                    dst[r + x + 1] = src[r + sx + 1];
                }
            }
            return dst;
        }
        /// <summary>
        /// Every luma pixel goes through MapRot. Chroma is taken once per 2x2 block at even source
        /// coordinates, and its mapped position is rounded down to even before the U/V pair is
        /// copied. Example at 90° with a 4x2 source: pixel (3,0) maps to (1,3) in a 2x4
        /// destination, index 3*2+1 = 7.
        /// </summary>
        private static byte[] RotateNv12(byte[] src, int sw, int sh, int rot, byte[] dst, out int dw, out int dh)
        {
            rot %= 360;
            if (rot == 180) { dw = sw; dh = sh; } else { dw = sh; dh = sw; }
            int srcY = sw * sh, dstY = dw * dh;
            for (int r = 0; r < sh; r++)
                for (int c = 0; c < sw; c++)
                {
                    MapRot(c, r, sw, sh, rot, out int nx, out int ny);
                    dst[ny * dw + nx] = src[r * sw + c];
                }
            for (int r = 0; r < sh; r += 2)
                for (int c = 0; c < sw; c += 2)
                {
                    MapRot(c, r, sw, sh, rot, out int nx, out int ny);
                    nx &= ~1; ny &= ~1;
                    int s = srcY + (r / 2) * sw + c, d = dstY + (ny / 2) * dw + nx;
                    dst[d] = src[s]; dst[d + 1] = src[s + 1];
                }
            return dst;
        }
        /// <summary>
        /// Clockwise rotation: at 90°, source top-left (0,0) lands at (sh-1, 0), the destination's
        /// top-right. Other angles map unchanged.
        /// </summary>
        private static void MapRot(int sx, int sy, int sw, int sh, int rot, out int dx, out int dy)
        {
            switch (rot)
            {
                case 90: dx = sh - 1 - sy; dy = sx; break;
                case 180: dx = sw - 1 - sx; dy = sh - 1 - sy; break;
                case 270: dx = sy; dy = sw - 1 - sx; break;
                default: dx = sx; dy = sy; break;
            }
        }
        // letterbox sizing in video-raster pixels (0,0 top-left).
        private static void FitRect(int sw, int sh, int dw, int dh, out int ox, out int oy, out int tw, out int th)
        {
            // Uniform scale that fits inside the target, with even size and offset so NV12 chroma
            // lines up. Example: a 720x1280 portrait frame in 1280x720 gives a = 0.5625, tw = 405
            // rounded down to 404, th = 720, ox = 438, oy = 0. A 1920x1080 frame fills the target
            // exactly.
            double a = Math.Min((double)dw / sw, (double)dh / sh);
            tw = Math.Max(2, ((int)(sw * a)) & ~1);
            th = Math.Max(2, ((int)(sh * a)) & ~1);
            ox = ((dw - tw) / 2) & ~1;
            oy = ((dh - th) / 2) & ~1;
        }
        /// <summary>Letterbox rect (px) of the last camera frame within the virtual-cam frame.
        /// False while the camera is off or no source size is known.</summary>
        public static bool TryGetCamContent(out int x, out int y, out int w, out int h)
        {
            // Uses the stored source size and the same FitRect as FitNv12, so the rectangle
            // matches the published frame.
            lock (Gate)
            {
                if (!_camLive || _camSrcW < 2 || _camSrcH < 2) { x = y = w = h = 0; return false; }
                FitRect(_camSrcW, _camSrcH, Width, Height, out x, out y, out w, out h);
                return true;
            }
        }
        // letterbox the source into a pooled dw x dh NV12 frame.
        private static byte[] FitNv12(byte[] src, int sw, int sh, int dw, int dh)
        {
            // Buffers come from the pool and are sized Width x Height, so dw and dh must equal
            // those. A same-size source is copied directly; anything else is first cleared to
            // limited-range black (luma 16, chroma 128), then nearest-neighbour sampled into the
            // letterbox rectangle.
            if (sw == dw && sh == dh)
            {
                var o = RentFit();
                Buffer.BlockCopy(src, 0, o, 0, o.Length);
                return o;
            }
            int n = dw * dh * 3 / 2;
            var d = RentFit(); // from pool: no GC churn
            for (int i = 0; i < dw * dh; i++) d[i] = 16;
            for (int i = dw * dh; i < n; i++) d[i] = 128;
            FitRect(sw, sh, dw, dh, out int ox, out int oy, out int tw, out int th);
            int sY = sw * sh, dY = dw * dh;
            for (int r = 0; r < th; r++)
            {
                // Source row by proportion, e.g. th = 720 and sh = 1280 give source row
                // r*1280/720.
                int sr = r * sh / th;
                for (int xx = 0; xx < tw; xx++)
                {
                    int sc = xx * sw / tw;
                    d[(oy + r) * dw + (ox + xx)] = src[sr * sw + sc];
                }
            }
            // Half-height chroma rows, each U/V pair sampled from an even source column; oy is
            // even, so oy/2 is an exact chroma row.
            for (int r = 0; r < th / 2; r++)
            {
                int sr = r * (sh / 2) / (th / 2);
                for (int c = 0; c < tw; c += 2)
                {
                    int sc = (c * sw / tw) & ~1;
                    int d0 = dY + (oy / 2 + r) * dw + (ox + c), s0 = sY + sr * sw + sc;
                    d[d0] = src[s0]; d[d0 + 1] = src[s0 + 1];
                }
            }
            return d;
        }
        /// <summary>Nearest-neighbour NV12 scale; 1:1 is a plain copy.</summary>
        private static byte[] ScaleNv12(byte[] src, int sw, int sh, int dw, int dh)
        {
            // Same sampling as FitNv12 but stretches to the full target and allocates a new array
            // each call instead of using the pool.
            int n = sw * sh * 3 / 2;
            if (sw == dw && sh == dh) { var o = new byte[n]; Buffer.BlockCopy(src, 0, o, 0, n); return o; }
            var d = new byte[dw * dh * 3 / 2];
            for (int r = 0; r < dh; r++)
            {
                int sr = r * sh / dh;
                for (int c = 0; c < dw; c++)
                {
                    int sc = c * sw / dw;
                    d[r * dw + c] = src[sr * sw + sc];
                }
            }
            int uv = dw * dh, suv = sw * sh;
            for (int r = 0; r < dh / 2; r++)
            {
                int sr = r * (sh / 2) / (dh / 2);
                for (int c = 0; c < dw; c += 2)
                {
                    int sc = (c * sw / dw) & ~1;
                    int d0 = uv + r * dw + c, s0 = suv + sr * sw + sc;
                    d[d0] = src[s0]; d[d0 + 1] = src[s0 + 1];
                }
            }
            return d;
        }

        /// <summary>Decode the pushed JPEG off-thread, write NV12 to the map, bump seq so the app repaints.</summary>
        public static void PushJpeg(byte[] jpeg)
        {
            // Input shorter than the header size is ignored, as is any push while neither the
            // camera nor the shared map is active. At most one worker is queued; later pushes only
            // replace the pending JPEG.
            if (jpeg == null || jpeg.Length < HeaderBytes) return;
            lock (Gate)
            {
                if (!_camLive && !_vcamOn) return; // virtual cam off = no producer work
                _pendingJpeg = jpeg;
                if (_busy) return;
                _busy = true;
            }
            ThreadPool.QueueUserWorkItem(_ => DrainJpeg());
        }

        /// <summary>
        /// Loops until nothing is pending. _busy is cleared in the same locked block that finds the
        /// slot empty, so a concurrent PushJpeg either sees busy and leaves its JPEG for this loop,
        /// or starts a new worker. Decoding runs outside the lock, and the write is skipped if both
        /// flags were cleared meanwhile.
        /// </summary>
        private static void DrainJpeg()
        {
            while (true)
            {
                byte[] jpeg;
                lock (Gate)
                {
                    jpeg = _pendingJpeg; _pendingJpeg = null;
                    if (jpeg == null) { _busy = false; break; }
                    // If the map cannot be opened, this JPEG is dropped and the loop moves on to
                    // whatever arrives next.
                    try { OpenMap(); } catch { jpeg = null; }
                }
                if (jpeg == null) continue;
                byte[] nv = null;
                try { nv = JpegToNv12(jpeg, Width, Height); } catch { }
                if (nv != null)
                {
                    lock (Gate) { if (_camLive || _vcamOn) { try { WriteNv12(nv, live: true); } catch { } } }
                }
            }
        }

        /// <summary>
        /// Does nothing once a view exists. The file is 32 + 1382400 + 16 = 1382448 bytes for
        /// 1280x720. Reusing an existing global mapping before creating one from the file lets this
        /// process attach to a mapping that is already open.
        /// </summary>
        private static void OpenMap()
        {
            if (_view != null) return;
            string path = MapPath();
            string dir = Path.GetDirectoryName(path);
            Directory.CreateDirectory(dir);
            long total = HeaderBytes + Nv12Bytes(Width, Height) + 16;
            // The share flags let preview readers and other processes open the file while this
            // stream holds it.
            _file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete);
            // Only ever enlarges the file, never shrinks it.
            if (_file.Length < total) _file.SetLength(total);
            // camera apps in other accounts/containers must read the file and Global\ map.
            GrantWorldRead(dir);
            GrantWorldRead(path);
            try { _map = MemoryMappedFile.OpenExisting("Global\\LanneRen.CamNV12", MemoryMappedFileRights.ReadWrite); }
            catch { _map = MemoryMappedFile.CreateFromFile(_file, "Global\\LanneRen.CamNV12", total, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, true); }
            _view = _map.CreateViewAccessor(0, total, MemoryMappedFileAccess.ReadWrite);
        }

        /// <summary>
        /// Under the machine-wide application data folder, so all accounts resolve the same path;
        /// TryCopyPreview reads this file directly.
        /// </summary>
        private static string MapPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LanneRen", "cam", "nv12.dat");

        /// <summary>
        /// Best effort: a failed conversion returns early and a failed SetFileSecurityW is ignored,
        /// so mapping proceeds with the existing permissions.
        /// </summary>
        private static void GrantWorldRead(string path)
        {
            try
            {
                // readers (other accounts, frame server, app containers) get read access;
                // full control stays with the owner, SYSTEM and administrators.
                string sddl = "D:(A;;GR;;;WD)(A;;GA;;;SY)(A;;GR;;;LS)(A;;GA;;;BA)(A;;GA;;;OW)(A;;GR;;;AC)(A;;GR;;;IU)(A;;GR;;;S-1-15-2-1)(A;;GR;;;S-1-15-2-2)";
                if (!ConvertStringSecurityDescriptorToSecurityDescriptorW(sddl, 1, out nint sd, IntPtr.Zero)) return;
                SetFileSecurityW(path, 0x4, sd); // DACL_SECURITY_INFORMATION
                // Frees the descriptor allocated by the conversion call.
                LocalFree(sd);
            }
            catch { }
        }

        // Frames are queued and published by one thread at the measured source
        // rate, so bursts do not reach the camera back-to-back.
        private static void EnqueueSmooth(byte[] nv)
        {
            // Called from PushAvc with Gate held. Gaps of 250 ms or more are treated as stalls and
            // not averaged. Otherwise the average moves 5% toward each gap; with an average of
            // 33.3 and a 50 ms gap it becomes about 34.1.
            long now = Stopwatch.GetTimestamp();
            if (_smoothLastIn != 0)
            {
                double gap = (now - _smoothLastIn) * 1000.0 / Stopwatch.Frequency;
                if (gap < 250) _smoothIvMs += (gap - _smoothIvMs) * 0.05;
            }
            _smoothLastIn = now;
            // Dropping the oldest frame keeps latency bounded when the pacing thread falls behind.
            if (_smoothQ.Count >= SmoothMax) ReturnFit(_smoothQ.Dequeue());
            _smoothQ.Enqueue(nv);
            if (_smoothRun) return;
            // Starts the pacing thread only if none is running; SmoothLoop clears the flag when it
            // exits.
            _smoothRun = true;
            new Thread(SmoothLoop) { IsBackground = true, Name = "cam smooth", Priority = ThreadPriority.AboveNormal }.Start();
        }

        /// <summary>
        /// Waits until the queue holds the target depth, then publishes one frame per averaged
        /// interval. An empty queue at publish time means a stall: it returns to priming and raises
        /// the target by one. Ten seconds with no stall or depth change lowers the target by one,
        /// down to SmoothDepth. The thread exits, clearing the queue, once the camera stops or
        /// pacing is turned off.
        /// </summary>
        private static void SmoothLoop()
        {
            // high-resolution timer, TIMER_ALL_ACCESS
            nint timer = CreateWaitableTimerExW(IntPtr.Zero, null, 0x2, 0x1F0003);
            try
            {
                // lastPub marks the last stall or depth change rather than the last publish; the
                // calm window is measured from it.
                bool primed = false;
                long nextDue = 0, lastPub = Stopwatch.GetTimestamp();
                long calm = Stopwatch.Frequency * SmoothCalmMs / 1000;
                lock (Gate) _smoothTarget = SmoothDepth;
                while (true)
                {
                    long now = Stopwatch.GetTimestamp();
                    long target;
                    lock (Gate)
                    {
                        if (!_camLive || !((Application.Current as App)?.MobileCamSmooth ?? true))
                        { _smoothQ.Clear(); _smoothRun = false; return; }
                        // Interval in Stopwatch ticks, e.g. 33.3 ms at a 10 MHz frequency is
                        // 333000 ticks.
                        target = (long)(Math.Clamp(_smoothIvMs, 16, 200) * Stopwatch.Frequency / 1000.0);
                        if (!primed && _smoothQ.Count >= _smoothTarget) { primed = true; nextDue = now; }
                        if (now - lastPub > calm && _smoothTarget > SmoothDepth)
                        {
                            _smoothTarget--;
                            lastPub = now;
                        }
                        if (primed && now >= nextDue)
                        {
                            // empty = source stalled; back to priming with a deeper queue
                            // so a fresh burst does not pulse back-to-back
                            if (_smoothQ.Count == 0) { primed = false; _smoothTarget = Math.Min(SmoothDepthMax, _smoothTarget + 1); lastPub = now; } else {
                            var nv = _smoothQ.Dequeue();
                            // If the shared map was dropped, the frame is still dequeued and
                            // recycled but not written.
                            if (_vcamOn) { OpenMap(); WriteNv12(nv, live: true); }
                            ReturnFit(nv);
                            // Above the target depth the interval shrinks by a tenth, e.g. 33.3 ms
                            // becomes about 30 ms.
                            if (_smoothQ.Count > _smoothTarget) target = target * 9 / 10; // drain faster when ahead of the target depth
                            // Keeps an even cadence but never falls more than one interval behind,
                            // so at most one catch-up frame follows another. Example with target
                            // 33: nextDue 100 at now 180 becomes 180, then 213.
                            nextDue = Math.Max(nextDue, now - target) + target;
                        } }
                    }
                    // sleep until the next slot instead of polling with the lock held.
                    SleepTicks(timer, primed ? nextDue - Stopwatch.GetTimestamp() : target / 4);
                }
            }
            finally { if (timer != IntPtr.Zero) CloseHandle(timer); }
        }

        /// <summary>
        /// Converts Stopwatch ticks to a negative (relative) due time in 100 ns units; zero or
        /// negative ticks return at once. If timer creation failed, Thread.Sleep with at least 1 ms
        /// is used instead. Each wait is capped at one second.
        /// </summary>
        private static void SleepTicks(nint timer, long ticks)
        {
            long due = -(ticks * 10_000_000 / Stopwatch.Frequency); // negative = relative, 100ns units
            if (due >= 0) return;
            if (timer != IntPtr.Zero && SetWaitableTimer(timer, ref due, 0, IntPtr.Zero, IntPtr.Zero, false))
            {
                WaitForSingleObject(timer, 1000);
                return;
            }
            Thread.Sleep((int)Math.Max(1, ticks * 1000 / Stopwatch.Frequency));
        }


        /// <summary>Drop the cached wait frame; rewrite it right away if nothing is live.</summary>
        public static void RefreshWaitFrame()
        {
            // Clearing the cache key forces a rebuild even when the same file is unchanged.
            lock (Gate)
            {
                _placeholderNv12 = null;
                _placeholderKey = "";
                if (_view != null && !_camLive && !_phoneLive)
                { try { WritePlaceholder(live: false); } catch { } }
            }
        }

        /// <summary>Can this wait image be decoded, sized and fitted (no map write)?</summary>
        public static bool TryAcceptWaitImage(string path) =>
            WaitImageLooksOk(path, out _) && TryBuildCustomNv12(path, out _) != null;

        /// <summary>
        /// Callers hold Gate, which also protects the placeholder cache fields.
        /// </summary>
        private static void WritePlaceholder(bool live) => WriteNv12(BuildPlaceholderNv12(), live);

        /// <summary>
        /// The key includes the file's last-write ticks, so editing the image triggers a rebuild.
        /// If a custom image fails, the built-in frame is cached under the custom key, so the
        /// failing file is not re-decoded until it changes or the path changes.
        /// </summary>
        private static byte[] BuildPlaceholderNv12()
        {
            string custom = CurrentWaitPath();
            long stamp = 0;
            try { if (!string.IsNullOrWhiteSpace(custom) && File.Exists(custom)) stamp = File.GetLastWriteTimeUtc(custom).Ticks; }
            catch { stamp = 0; }
            string key = string.IsNullOrWhiteSpace(custom) ? "builtin" : custom + "|" + stamp;
            if (_placeholderNv12 != null && string.Equals(_placeholderKey, key, StringComparison.Ordinal)) return _placeholderNv12;
            byte[] done = TryBuildCustomNv12(custom, out _);
            if (done == null) { done = BuildBuiltinPlaceholderNv12(); }
            _placeholderNv12 = done; _placeholderKey = key;
            return done;
        }

        private static string CurrentWaitPath()
        {
            // Any failure reading the setting means no custom image.
            try { if (Application.Current is App a) return a.MobileVcamWaitImg ?? ""; }
            catch { }
            return "";
        }

        /// <summary>
        /// Checks only existence, a size between 32 bytes and 40 MiB, and the extension; whether
        /// the file really decodes is left to TryBuildCustomNv12.
        /// </summary>
        private static bool WaitImageLooksOk(string path, out FileInfo info)
        {
            info = null;
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                if (!File.Exists(path)) return false;
                info = new FileInfo(path);
                if (!info.Exists || info.Length < 32 || info.Length > MaxWaitImageBytes) return false;
                string ext = info.Extension.ToLowerInvariant();
                if (ext != ".png" && ext != ".jpg" && ext != ".jpeg" && ext != ".bmp" && ext != ".gif") return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Sets err to "missing", "size" or "decode". Images of 16–8192 pixels per side are drawn
        /// centred on black, keeping their aspect. Example: 800x600 scales by 1.2 to 960x720 at x =
        /// 160.
        /// </summary>
        private static byte[] TryBuildCustomNv12(string path, out string err)
        {
            err = "";
            if (!WaitImageLooksOk(path, out var info)) { err = "missing"; return null; }
            try
            {
                using (var src = new Bitmap(path))
                {
                    if (src.Width < 16 || src.Height < 16 || src.Width > 8192 || src.Height > 8192) { err = "size"; return null; }
                    using (var bmp = new Bitmap(Width, Height, PixelFormat.Format32bppArgb))
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.Clear(Color.Black);
                            g.CompositingMode = CompositingMode.SourceOver;
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                            g.SmoothingMode = SmoothingMode.None;
                            // letterbox the wait image (keep aspect, centered).
                            double sr = Math.Min((double)Width / src.Width, (double)Height / src.Height);
                            int dw = Math.Max(2, (int)Math.Round(src.Width * sr));
                            int dh = Math.Max(2, (int)Math.Round(src.Height * sr));
                            var dst = new Rectangle((Width - dw) / 2, (Height - dh) / 2, dw, dh);
                            g.DrawImage(src, dst, 0, 0, src.Width, src.Height, GraphicsUnit.Pixel);
                        }
                        return BgraBitmapToNv12(bmp);
                    }
                }
            }
            catch { err = "decode"; return null; }
        }
        /// <summary>
        /// Falls back to plain black on any drawing failure. The logo is fitted into a 280-pixel
        /// box at 34% opacity, and the logo plus a text block 82 pixels tall are centred
        /// vertically. Without a logo the title starts at y = 336.
        /// </summary>
        private static byte[] BuildBuiltinPlaceholderNv12()
        {
            int n = Nv12Bytes(Width, Height);
            var nv = FillNv12Black(n);
            try
            {
                using var logo = LoadLogoBitmap();
                using var logoVcam = logo == null ? null : PunchDarkToAlpha(logo);
                using (Bitmap bmp = new Bitmap(Width, Height, PixelFormat.Format32bppArgb))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.Black);
                        g.CompositingMode = CompositingMode.SourceOver;
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        int art = 0, artY = 0;
                        if (logoVcam != null)
                        {
                            using (var ia = new ImageAttributes())
                            {
                                var cm = new ColorMatrix { Matrix33 = 0.34f };
                                ia.SetColorMatrix(cm, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                                double sr = Math.Min(280.0 / logoVcam.Width, 280.0 / logoVcam.Height);
                                int lw = Math.Max(2, (int)(logoVcam.Width * sr)), lh = Math.Max(2, (int)(logoVcam.Height * sr));
                                art = lh;
                                int textH = lh + 82;
                                artY = Math.Max(8, (Height - textH) / 2);
                                var dst = new Rectangle((Width - lw) / 2, artY, lw, lh);
                                g.DrawImage(logoVcam, dst, 0, 0, logoVcam.Width, logoVcam.Height, GraphicsUnit.Pixel, ia);
                            }
                        }
                        else artY = 320;
                        int textY = artY + art + 16;
                        using (var big = new Font("Segoe UI", 22, FontStyle.Bold, GraphicsUnit.Pixel))
                        using (var small = new Font("Segoe UI", 16, FontStyle.Regular, GraphicsUnit.Pixel))
                        using (var cream = new SolidBrush(Color.FromArgb(168, 228, 228, 228)))
                        using (var gray = new SolidBrush(Color.FromArgb(120, 196, 196, 196)))
                        using (var sf = new StringFormat
                        {
                            Alignment = StringAlignment.Center,
                            LineAlignment = StringAlignment.Near,
                            FormatFlags = StringFormatFlags.NoWrap
                        })
                        {
                            g.DrawString("LanneRen x Mobile", big, cream, new RectangleF(40, textY, Width - 80, 34), sf);
                            g.DrawString("Oczekuje na połączenie...", small, gray, new RectangleF(40, textY + 32, Width - 80, 28), sf);
                        }
                    }
                    nv = BgraBitmapToNv12(bmp);
                }
            }
            catch { nv = FillNv12Black(n); }
            return nv;
        }
        /// <summary>
        /// Limited-range black: luma 16, chroma 128; the split is clamped so a buffer smaller than
        /// one luma plane is all 16.
        /// </summary>
        private static byte[] FillNv12Black(int n)
        {
            var nv = new byte[n];
            int splice = Width * Height;
            if (splice > n) splice = n;
            Array.Fill<byte>(nv, 16, 0, splice);
            if (n > splice) Array.Fill<byte>(nv, 128, splice, n - splice);
            return nv;
        }
        /// <summary>Near-black pixels become transparent; elsewhere alpha follows brightness.</summary>
        private static unsafe Bitmap PunchDarkToAlpha(Bitmap src)
        {
            // Luma is approximated as (3R + 6G + B) / 10. Below 18 the pixel becomes transparent;
            // otherwise alpha is luma + 36 capped at 255, e.g. luma 50 gives alpha 86 and white
            // stays opaque.
            var o = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppArgb);
            var rect = new Rectangle(0, 0, src.Width, src.Height);
            var sd = src.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var od = o.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < src.Height; y++)
                {
                    byte* s = (byte*)sd.Scan0 + y * sd.Stride;
                    byte* d = (byte*)od.Scan0 + y * od.Stride;
                    for (int x = 0; x < src.Width; x++)
                    {
                        int i = x * 4;
                        byte b = s[i + 0], gg = s[i + 1], rr = s[i + 2];
                        int lum = (rr * 3 + gg * 6 + b) / 10;
                        d[i + 0] = b; d[i + 1] = gg; d[i + 2] = rr;
                        if (lum < 18) d[i + 3] = 0;
                        else d[i + 3] = (byte)Math.Clamp(lum + 36, 0, 255);
                    }
                }
            }
            finally { src.UnlockBits(sd); o.UnlockBits(od); }
            return o;
        }

        /// <summary>Embedded logo for the wait frame, or null if none is found.</summary>
        private static Bitmap LoadLogoBitmap()
        {
            // Tries three embedded names in order. new Bitmap(raw) copies the image, so the result
            // stays valid after the stream is disposed.
            Stream st = EmbeddedAssets.OpenStream("sw-vcam-mark.png")
                     ?? EmbeddedAssets.OpenStream("LanneRen-Logo.png")
                     ?? EmbeddedAssets.OpenStream("LanneRen-Logo-bubble.png");
            if (st != null) using (st) using (var raw = new Bitmap(st)) return new Bitmap(raw);
            return null;
        }
        /// <summary>32bpp bitmap -> NV12 (BT.601).</summary>
        private static unsafe byte[] BgraBitmapToNv12(Bitmap src)
        {
            // Integer limited-range conversion; + binds tighter than >> in C#, so it matches
            // JpegToNv12. White gives Y = 235. Chroma is taken from each 2x2 block's top-left
            // pixel without averaging.
            int w = src.Width, h = src.Height;
            var rect = new Rectangle(0, 0, w, h);
            var bd = src.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int total = Nv12Bytes(w, h);
                var nv = new byte[total];
                int uv = w * h;
                byte* scan0 = (byte*)bd.Scan0;
                int stride = bd.Stride;
                for (int yy = 0; yy < h; yy++)
                {
                    byte* row = scan0 + yy * stride;
                    for (int xx = 0; xx < w; xx++)
                    {
                        byte b = row[xx * 4 + 0], g = row[xx * 4 + 1], r = row[xx * 4 + 2];
                        int y = (66 * r + 129 * g + 25 * b + 128 >> 8) + 16;
                        nv[yy * w + xx] = (byte)Math.Clamp(y, 0, 255);
                        if ((yy & 1) == 0 && (xx & 1) == 0)
                        {
                            int cb = (-38 * r - 74 * g + 112 * b + 128 >> 8) + 128;
                            int cr = (112 * r - 94 * g - 18 * b + 128 >> 8) + 128;
                            int o = uv + (yy / 2) * w + (xx & ~1);
                            if (o + 1 < total)
                            {
                                nv[o] = (byte)Math.Clamp(cb, 0, 255);
                                nv[o + 1] = (byte)Math.Clamp(cr, 0, 255);
                            }
                        }
                    }
                }
                return nv;
            }
            finally { src.UnlockBits(bd); }
        }

        /// <summary>
        /// Writes every header field, then the pixels. Flag 1 marks a live frame and 2 a wait
        /// frame; readers treat a clear bit 0 as not live. The stride field equals Width because
        /// rows are packed.
        /// </summary>
        private static void WriteNv12(byte[] nv, bool live)
        {
            if (_view == null) return;
            _seq++;
            _view.Write(0, Magic);
            _view.Write(4, _seq);
            _view.Write(8, (uint)Width);
            _view.Write(12, (uint)Height);
            _view.Write(16, (uint)Width);
            _view.Write(20, 1u); // NV12
            _view.Write(24, (uint)nv.Length);
            _view.Write(28, live ? 1u : 2u);
            _view.WriteArray(HeaderBytes, nv, 0, nv.Length);
        }

        /// <summary>
        /// Luma plane plus a half-size interleaved chroma plane, e.g. 1280x720 gives 1382400 bytes.
        /// </summary>
        private static int Nv12Bytes(int w, int h) => w * h + (w * h) / 2;

        /// <summary>Preview: snapshot of the live NV12 map -> BGRA at (dw,dh).</summary>
        public static int TryCopyPreview(byte[] bgra, int dw, int dh)
        {
            // Passing always = true makes every call convert, even when the sequence number is
            // unchanged.
            uint last = 0;
            return TryCopyPreview(bgra, dw, dh, ref last, true);
        }
        /// <summary>Preview: snapshot of the live NV12 map -> BGRA at (dw,dh).
        /// <paramref name="lastSeq"/> skips the read + convert when the producer
        /// wrote nothing new; <paramref name="always"/> converts even when the
        /// sequence is unchanged.</summary>
        public static int TryCopyPreview(byte[] bgra, int dw, int dh, ref uint lastSeq, bool always = false,
            int cx = 0, int cy = 0, int cw = 0, int ch = 0)
        {
            // Returns -1 on bad input or an unreadable header or frame, 0 after painting opaque
            // black (not live), 1 when converted, and 2 when unchanged. It reads the file through
            // a stream, so it also works where this process never opened the map.
            if (bgra == null || dw < 2 || dh < 2 || bgra.Length < dw * dh * 4) return -1;
            string path = MapPath();
            // A missing file while a source is live counts as an error rather than a blank frame.
            if (!File.Exists(path)) { if (!IsLive) { for (int q = 0; q + 3 < bgra.Length; q += 4) { bgra[q] = 0; bgra[q + 1] = 0; bgra[q + 2] = 0; bgra[q + 3] = 255; } return 0; } return -1; }
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    Span<byte> hdr = stackalloc byte[HeaderBytes];
                    if (fs.Read(hdr) < HeaderBytes) return -1;
                    uint magic = BitConverter.ToUInt32(hdr), seq = BitConverter.ToUInt32(hdr[4..]), w = BitConverter.ToUInt32(hdr[8..]), h = BitConverter.ToUInt32(hdr[12..]), fmt = BitConverter.ToUInt32(hdr[20..]), len = BitConverter.ToUInt32(hdr[24..]), flags = BitConverter.ToUInt32(hdr[28..]);
                    if (magic != Magic || fmt != 1 || w < 2 || h < 2) return -1;
                    if ((flags & 1) == 0) { for (int q = 0; q + 3 < bgra.Length; q += 4) { bgra[q] = 0; bgra[q + 1] = 0; bgra[q + 2] = 0; bgra[q + 3] = 255; } return 0; }
                    if (!always && seq == lastSeq) return 2; // frame unchanged
                    int need = Nv12Bytes((int)w, (int)h);
                    if (len < (uint)need) return -1;
                    // lastSeq advances only after the header and length checks pass.
                    lastSeq = seq;
                    var nvBuf = Scratch(ref _previewNv, need);
                    if (fs.Read(nvBuf, 0, need) < need) return -1;
                    Nv12ToBgra(nvBuf, (int)w, (int)h, bgra, dw, dh, cx, cy, cw, ch);
                    return 1;
                }
            }
            catch { return -1; }
        }

        // nearest-neighbour NV12 -> BGRA. Without a valid crop the whole source is
        // sampled; otherwise only the source rect (cx,cy,cw,ch).
        private static void Nv12ToBgra(byte[] nv, int sw, int sh, byte[] bgra, int dw, int dh,
            int cx = 0, int cy = 0, int cw = 0, int ch = 0)
        {
            // An invalid crop falls back to the whole source. Example inverse: Y = 235 with U = V
            // = 128 gives C = 219 and R = (298*219 + 128) >> 8 = 255.
            if (cw < 2 || ch < 2 || cx < 0 || cy < 0 || cx + cw > sw || cy + ch > sh) { cx = cy = 0; cw = sw; ch = sh; }
            int yPlane = sw * sh;
            for (int r = 0; r < dh; r++)
            {
                int sr = Math.Clamp(cy + r * ch / dh, 0, sh - 1);
                for (int c = 0; c < dw; c++)
                {
                    int sc = Math.Clamp(cx + c * cw / dw, 0, sw - 1);
                    int Y = nv[sr * sw + sc];
                    int ui = yPlane + (sr / 2) * sw + (sc & ~1);
                    int U = nv[ui], V = nv[ui + 1];
                    int C = Y - 16, D = U - 128, E = V - 128;
                    int R = (298 * C + 409 * E + 128) >> 8;
                    int G = (298 * C - 100 * D - 208 * E + 128) >> 8;
                    int B = (298 * C + 516 * D + 128) >> 8;
                    int o = (r * dw + c) * 4;
                    bgra[o + 0] = (byte)Math.Clamp(B, 0, 255);
                    bgra[o + 1] = (byte)Math.Clamp(G, 0, 255);
                    bgra[o + 2] = (byte)Math.Clamp(R, 0, 255);
                    bgra[o + 3] = 255;
                }
            }
        }

        /// <summary>Decode JPEG -> NV12 sized (dw, dh) for the virtual cam.</summary>
        private static unsafe byte[] JpegToNv12(byte[] jpeg, int dw, int dh)
        {
            // The JPEG is stretched to the full dw x dh without keeping its aspect, unlike the
            // letterboxed paths, and then converted with the same BT.601 integer formulas as
            // BgraBitmapToNv12.
            using (var ms = new MemoryStream(jpeg, false))
            using (var src = new Bitmap(ms))
            using (var bmp = new Bitmap(dw, dh, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.InterpolationMode = InterpolationMode.Low;
                    g.DrawImage(src, 0, 0, dw, dh);
                }
                var rect = new Rectangle(0, 0, dw, dh);
                var bd = bmp.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    int total = Nv12Bytes(dw, dh);
                    var nv = new byte[total];
                    int uv = dw * dh;
                    byte* scan0 = (byte*)bd.Scan0;
                    int stride = bd.Stride;
                    for (int y = 0; y < dh; y++)
                    {
                        byte* row = scan0 + y * stride;
                        for (int x = 0; x < dw; x++)
                        {
                            byte b = row[x * 4 + 0], g = row[x * 4 + 1], r = row[x * 4 + 2];
                            // BT.601 RGB->YUV
                            int Y = ((66 * r + 129 * g + 25 * b + 128) >> 8) + 16;
                            nv[y * dw + x] = (byte)Math.Clamp(Y, 0, 255);
                            if ((y & 1) == 0 && (x & 1) == 0)
                            {
                                int U = ((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128;
                                int V = ((112 * r - 94 * g - 18 * b + 128) >> 8) + 128;
                                int o = uv + (y / 2) * dw + (x & ~1);
                                if (o + 1 < total)
                                {
                                    nv[o] = (byte)Math.Clamp(U, 0, 255);
                                    nv[o + 1] = (byte)Math.Clamp(V, 0, 255);
                                }
                            }
                        }
                    }
                    return nv;
                }
                finally { bmp.UnlockBits(bd); }
            }
        }

        /// <summary>
        /// Native decoder entry points for the camera stream; Reset, Feed, Pull and Close are
        /// called by ResetDecoder, PushAvc and StopCam.
        /// </summary>
        private static class NativeAvc
        {
            private static string Dll = new string(new[]
            {
                (char)(1441768040u ^ 1441767995u),
                (char)(36129240u ^ 36129199u),
                (char)(2098364205u ^ 2098364270u),
                (char)(44502745u ^ 44502712u),
                (char)(1901330503u ^ 1901330474u),
                (char)(841587243u ^ 841587320u),
                (char)(985400178u ^ 985400093u),
                (char)(1939998676u ^ 1939998625u),
                (char)(436743040u ^ 436743154u),
                (char)(1627864666u ^ 1627864633u),
                (char)(315198107u ^ 315198206u),
                (char)(1253599634u ^ 1253599676u),
                (char)(1448096928u ^ 1448096964u),
                (char)(1318636581u ^ 1318636617u),
                (char)(245369509u ^ 245369545u)
            });
            /// <summary>
            /// PushAvc reads a non-zero Pull result with a size of at least 16x16 as a too-small
            /// buffer, and a negative Feed result as a failure.
            /// </summary>
            [DllImport("SwCamSource.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int SwAvcReset();
            [DllImport("SwCamSource.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int SwAvcFeed(byte[] data, uint n);
            [DllImport("SwCamSource.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int SwAvcPull(byte[] dst, uint cap, out uint w, out uint h);
            [DllImport("SwCamSource.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern void SwAvcClose();
        }
        /// <summary>
        /// Separate entry points for the phone stream, called through the same paths with phone set
        /// to true.
        /// </summary>
        private static class NativePhoneAvc
        {
            private static string Dll = new string(new[]
            {
                (char)(1236282622u ^ 1236282541u),
                (char)(1333266025u ^ 1333265950u),
                (char)(1342085294u ^ 1342085357u),
                (char)(1424140405u ^ 1424140308u),
                (char)(115894293u ^ 115894392u),
                (char)(1040195682u ^ 1040195633u),
                (char)(2088946603u ^ 2088946628u),
                (char)(1039430533u ^ 1039430640u),
                (char)(588510932u ^ 588510886u),
                (char)(72108455u ^ 72108484u),
                (char)(9526016u ^ 9526117u),
                (char)(980199636u ^ 980199674u),
                (char)(1523577257u ^ 1523577293u),
                (char)(1204523278u ^ 1204523362u),
                (char)(313261009u ^ 313260989u)
            });
            [DllImport("SwCamSource.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int SwPhoneAvcReset();
            [DllImport("SwCamSource.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int SwPhoneAvcFeed(byte[] data, uint n);
            [DllImport("SwCamSource.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern int SwPhoneAvcPull(byte[] dst, uint cap, out uint w, out uint h);
            [DllImport("SwCamSource.dll", CallingConvention = CallingConvention.StdCall)]
            public static extern void SwPhoneAvcClose();
        }
    }
}
