/*
 * Reads the active playback endpoints and the per-process audio sessions on each, and applies
 * volume and mute changes to them, with every piece of work queued as a job for one background MTA
 * thread that runs jobs in order. Request queues a read that refreshes a device and session cache
 * under Gate, builds sorted bus and application lists, and hands them to a callback on that same
 * thread. The write methods queue jobs that look up the cached device or session volumes, so they
 * only reach what the latest read cached. The cache persists between reads and is dropped by
 * Release, by a failed read, or by the first read after Invalidate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace lanneren.Services
{
    /// <summary>
    /// Live audio mixer for the stats overlay.
    /// Two layers only: PLAYBACK DEVICES and the APPLICATIONS inside each — no virtual "groups".
    /// All audio work runs in order on one background MTA thread.
    /// </summary>
    static class OverlayMixer
    {
        /// <summary>
        /// Guards every cache dictionary and the enumerator; each job that touches them takes it.
        /// </summary>
        static readonly object Gate = new object();
        static readonly Dictionary<string, MMDevice> _devices = new Dictionary<string, MMDevice>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Device id, then process id, then the volume controls of that process's sessions on the
        /// device; one process can own several sessions there.
        /// </summary>
        static readonly Dictionary<string, Dictionary<int, List<SimpleAudioVolume>>> _sessions = new Dictionary<string, Dictionary<int, List<SimpleAudioVolume>>>(StringComparer.OrdinalIgnoreCase);

        // Session display names, per device and process.
        static readonly Dictionary<string, Dictionary<int, string>> _titles = new Dictionary<string, Dictionary<int, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Created on the first refresh and kept afterwards; ReleaseUnlocked does not dispose it.
        /// </summary>
        static MMDeviceEnumerator _enumerator;

        // Per device and process: whether one of its sessions is active right now.
        static readonly Dictionary<string, Dictionary<int, bool>> _playing = new Dictionary<string, Dictionary<int, bool>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Work queued for the pump thread, which runs every job in order.</summary>
        static readonly BlockingCollection<Action> Jobs = new BlockingCollection<Action>();
        /// <summary>
        /// 1 while a read is queued or running, so that non-forced requests are dropped instead of
        /// piling up reads behind each other.
        /// </summary>
        static int _busy;
        /// <summary>
        /// Set to 1 by Invalidate and swapped back to 0 by the next read job, so one Invalidate
        /// clears the cache only once.
        /// </summary>
        static int _reset;

        /// <summary>id → "game" | "talk" | "bus": the default multimedia endpoint, the default
        /// communications endpoint, or any other render endpoint.</summary>
        static Dictionary<string, string> _kind = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs on first use of the class; the background thread does not keep the process alive.
        /// </summary>
        static OverlayMixer()
        {
            var pump = new Thread(Pump) { IsBackground = true, Name = "sw-mixer" };
            pump.SetApartmentState(ApartmentState.MTA);
            pump.Start();
        }

        static void Pump()
        {
            // Blocks until a job arrives; Jobs is never completed here, so the loop lasts as long
            // as the process.
            foreach (var job in Jobs.GetConsumingEnumerable())
            {
                // A throwing job is swallowed so that every later job still runs.
                try { job(); }
                catch { /* keep the pump alive */ }
            }
        }

        /// <summary>
        /// A non-forced call returns at once while another read is pending; two calls in the same
        /// instant queue one read and drop the second. A forced call always queues and marks busy.
        /// </summary>
        public static void Request(int gamePid, Action<List<MixerBus>, List<MixerApp>> done, bool force = false)
        {
            if (!force && Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
            if (force) Interlocked.Exchange(ref _busy, 1);
            Jobs.Add(() =>
            {
                var busList = new List<MixerBus>();
                var appList = new List<MixerApp>();
                // If the read throws, the cache is dropped and the callback gets empty lists;
                // _busy clears in finally before the callback, so the callback may itself issue
                // the next Request.
                try
                {
                    // A pending Invalidate drops the cache before this read.
                    if (Interlocked.Exchange(ref _reset, 0) == 1) lock (Gate) ReleaseUnlocked();

                    (busList, appList) = Read(gamePid);
                }
                catch { try { lock (Gate) ReleaseUnlocked(); } catch { } }
                finally { Volatile.Write(ref _busy, 0); }

                // The callback runs on the pump thread; its exceptions are swallowed.
                try { done(busList, appList); } catch { }
            });
        }

        /// <summary>The next request drops the cache and re-reads everything.</summary>
        public static void Invalidate() => Interlocked.Exchange(ref _reset, 1);

        /// <summary>
        /// Refreshes the cache and builds the lists while holding Gate; only the sorting happens
        /// outside it.
        /// </summary>
        static (List<MixerBus>, List<MixerApp>) Read(int gamePid)
        {
            var bus = new List<MixerBus>();
            var apps = new List<MixerApp>();

            lock (Gate)
            {
                try
                {
                    RefreshDevices();

                    // RefreshDevices ends by pulling sessions for every cached id, so the
                    // _sessions indexer below always finds an entry.
                    foreach (var (id, device) in _devices)
                    {
                        var fullName = device.FriendlyName;
                        var name = Short(fullName);
                        var kind = KindOf(id);
                        float level = 0f; bool bMuted = false;
                        // If the endpoint volume can't be read, the bus shows level 0 and unmuted.
                        try { var epv = device.AudioEndpointVolume; level = epv.MasterVolumeLevelScalar; bMuted = epv.Mute; } catch { }
                        bus.Add(new MixerBus(id, name, kind, level, bMuted, Virtual(device)));

                        foreach (var (pid, sessions) in _sessions[id])
                        {
                            _titles.TryGetValue(id, out var titles);
                            var sessionName = titles != null && titles.TryGetValue(pid, out var t) ? t : "";
                            var (process, description) = Describe(pid, sessionName);
                            // Describe returns an empty process name when the process can't be
                            // opened (for example, it has exited), so such sessions are left out.
                            if (process.Length == 0) continue;

                            // The app level is the loudest of its sessions, and it counts as muted
                            // only if every session is muted. For example, sessions at 0.4 muted
                            // and 0.8 unmuted give 0.8 and not muted.
                            float l = 0f; bool m = true;
                            foreach (var s in sessions)
                            {
                                try { l = Math.Max(l, s.Volume); m &= s.Mute; } catch { }
                            }

                            var streaming = _playing.TryGetValue(id, out var ps) && ps.TryGetValue(pid, out var on) && on;
                            apps.Add(new MixerApp(id, pid, process, description, name, l, m, pid == gamePid, streaming));
                        }
                    }
                }
                catch
                {
                    // The cache is never left half-built: a throw mid-enumeration must not read
                    // as "no applications" to the caller.
                    ReleaseUnlocked();
                }
            }

            // Busses by kind; applications with the game first, then by name.
            bus.Sort((a, b) => KindRank(a.Kind).CompareTo(KindRank(b.Kind)));
            apps.Sort((a, b) =>
            {
                // The comparison is reversed so that the game (true) sorts before everything else;
                // ties fall back to a case-insensitive name order.
                int cmp = b.IsGame.CompareTo(a.IsGame);
                return cmp == 0 ? string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase) : cmp;
            });
            return (bus, apps);
        }

        /// <summary>
        /// Values are clamped to 0..1, so 1.3 becomes 1.0. Any level above zero also unmutes, while
        /// 0 leaves the mute state as it was.
        /// </summary>
        public static void SetApp(string busId, int pid, float value)
        {
            var level = Math.Clamp(value, 0f, 1f);
            Jobs.Add(() => Each(busId, pid, v =>
            {
                v.Volume = level;
                if (level > 0f && v.Mute) v.Mute = false;
            }));
        }

        public static void MuteApp(string busId, int pid, bool mute) =>
            Jobs.Add(() => Each(busId, pid, v => v.Mute = mute));

        public static void SetMaster(string busId, float value) => Jobs.Add(() => SetMasterNow(busId, value));

        /// <summary>
        /// The clamp applies to the level, but the unmute test uses the raw value, so a negative
        /// value sets 0 and keeps the mute as it is.
        /// </summary>
        static void SetMasterNow(string busId, float value)
        {
            lock (Gate)
            {
                if (!_devices.TryGetValue(busId, out var device)) return;
                try
                {
                    var epv = device.AudioEndpointVolume;
                    epv.MasterVolumeLevelScalar = Math.Clamp(value, 0f, 1f);
                    if (value > 0f && epv.Mute) epv.Mute = false;
                }
                catch { }
            }
        }

        // Master mute of a whole device, queued on the pump like every other write.
        public static void MuteMaster(string busId, bool mute) => Jobs.Add(() => MuteMasterNow(busId, mute));

        static void MuteMasterNow(string busId, bool mute)
        {
            lock (Gate)
            {
                if (!_devices.TryGetValue(busId, out var device)) return;
                try { device.AudioEndpointVolume.Mute = mute; }
                catch { }
            }
        }

        /// <summary>
        /// Queued, so it runs only after every job already waiting.
        /// </summary>
        public static void Release() => Jobs.Add(() => { lock (Gate) ReleaseUnlocked(); });

        /// <summary>
        /// Builds the set of devices to keep, with their kinds, then disposes and forgets devices
        /// no longer kept, adds new ones, replaces _kind, and re-reads sessions for every cached
        /// device.
        /// </summary>
        static void RefreshDevices()
        {
            _enumerator ??= new MMDeviceEnumerator();
            var keep = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var fresh = new List<MMDevice>();

            // Devices already open are reused; duplicates of them are disposed.
            void Keep(MMDevice device, string kind, bool force)
            {
                if (device == null) return;
                var id = device.ID ?? "";
                if (id.Length == 0) { device.Dispose(); return; }
                // When both default roles point at one device, the second Keep finds it already
                // marked "game" and leaves it so. Enumerated copies of a default are disposed and
                // keep the default's kind.
                if (keep.ContainsKey(id)) { device.Dispose(); if (kind == "talk" && keep[id] != "game") keep[id] = "talk"; return; }

                // A virtual cable and the two default endpoints are the mixer's sections and show
                // whether or not anything is playing through them. Physical endpoints still need a
                // live session.
                if (!force && !Virtual(device) && !Live(device)) { device.Dispose(); return; }

                keep[id] = kind;
                fresh.Add(device);
            }

            // The defaults go first so they claim "game" and "talk" before enumeration would mark
            // the same ids as "bus".
            Keep(TryDefault(Role.Multimedia), "game", true);
            Keep(TryDefault(Role.Communications), "talk", true);
            try { foreach (var d in _enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)) Keep(d, "bus", false); } catch { }

            // The keys are copied with ToList because the loop removes entries from _devices.
            foreach (var gone in _devices.Keys.Where(id => !keep.ContainsKey(id)).ToList())
            {
                try { _devices[gone].Dispose(); } catch { }
                _devices.Remove(gone); _sessions.Remove(gone); _titles.Remove(gone); _playing.Remove(gone);
            }
            foreach (var device in fresh)
            {
                var id = device.ID;
                // A new object for an id that is already cached is disposed, so the cached
                // instance stays in use.
                if (_devices.ContainsKey(id)) device.Dispose(); else _devices[id] = device;
            }
            _kind = keep;

            foreach (var id in _devices.Keys) PullSessions(id);
        }

        static string KindOf(string id) => _kind.TryGetValue(id, out var k) ? k : "bus";

        /// <summary>
        /// Fresh maps are installed before reading, so a failing device ends up with empty maps
        /// rather than stale ones.
        /// </summary>
        static void PullSessions(string id)
        {
            var map = new Dictionary<int, List<SimpleAudioVolume>>();
            var titles = new Dictionary<int, string>();
            var play = new Dictionary<int, bool>();
            _sessions[id] = map;
            _titles[id] = titles;
            _playing[id] = play;
            if (!_devices.TryGetValue(id, out var device)) return;

            try
            {
                var manager = device.AudioSessionManager;
                manager.RefreshSessions();
                var all = manager.Sessions;
                for (int i = 0; i < all.Count; i++)
                {
                    var s = all[i];
                    if (s.IsSystemSoundsSession || s.State == AudioSessionState.AudioSessionStateExpired) continue;
                    var pid = (int)s.GetProcessID;
                    // Sessions without a process id (pid 0) are skipped.
                    if (pid <= 0) continue;

                    if (!map.TryGetValue(pid, out var list))
                    {
                        list = new List<SimpleAudioVolume>();
                        map[pid] = list;
                        // The title comes from the first session seen for that process.
                        titles[pid] = s.DisplayName ?? "";
                    }
                    // A process counts as playing if any of its sessions is active.
                    if (s.State == AudioSessionState.AudioSessionStateActive) play[pid] = true;
                    else if (!play.ContainsKey(pid)) play[pid] = false;
                    list.Add(s.SimpleAudioVolume);
                }
            }
            catch { /* one unreadable device must not hide every other */ }
        }

        /// <summary>True when at least one application is routed to this device — a non-system,
        /// unexpired session that belongs to a process.</summary>
        static bool Live(MMDevice device)
        {
            // Same filter as PullSessions, but it stops at the first qualifying session.
            try
            {
                var manager = device.AudioSessionManager;
                manager.RefreshSessions();
                var all = manager.Sessions;
                for (int i = 0; i < all.Count; i++)
                {
                    var s = all[i];
                    if (s.IsSystemSoundsSession || s.State == AudioSessionState.AudioSessionStateExpired) continue;
                    if ((int)s.GetProcessID > 0) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Decided only by substrings in the friendly name; a name that can't be read counts as not
        /// virtual.
        /// </summary>
        static bool Virtual(MMDevice device)
        {
            try
            {
                var name = device.FriendlyName ?? "";
                return name.Contains("voicemeeter", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("vb-audio", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        static MMDevice TryDefault(Role role)
        {
            try { return _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, role); }
            catch { return null; }
        }

        /// <summary>
        /// Applies the action to every session of the process on that device; each failure is
        /// swallowed on its own, so the remaining sessions are still set.
        /// </summary>
        static void Each(string busId, int pid, Action<SimpleAudioVolume> act)
        {
            lock (Gate)
            {
                if (!_sessions.TryGetValue(busId, out var map) || !map.TryGetValue(pid, out var list)) return;
                foreach (var v in list) { try { act(v); } catch { } }
            }
        }

        /// <summary>
        /// The caller must hold Gate; the enumerator survives this.
        /// </summary>
        static void ReleaseUnlocked()
        {
            _sessions.Clear(); _titles.Clear(); _playing.Clear();
            foreach (var d in _devices.Values) { try { d.Dispose(); } catch { } }
            _devices.Clear();
            _kind.Clear();
        }

        /// <summary>
        /// Picks the name in this order: the session display name, then the file description, then
        /// the process name. For example, an empty session name and no description yields the
        /// process name for both values.
        /// </summary>
        static (string Process, string Description) Describe(int pid, string sessionName)
        {
            try
            {
                using var proc = Process.GetProcessById(pid);
                var process = proc.ProcessName;
                var name = "";

                // The session's own display name wins, unless it is an unresolved '@' resource reference.
                if (!string.IsNullOrWhiteSpace(sessionName) && !sessionName.StartsWith('@'))
                    name = sessionName;

                // Otherwise the executable's file description.
                if (string.IsNullOrWhiteSpace(name))
                {
                    // Reading another process's main module can throw, in which case the name
                    // falls back to the process name.
                    try { name = proc.MainModule?.FileVersionInfo.FileDescription ?? ""; }
                    catch { }
                }

                if (string.IsNullOrWhiteSpace(name)) name = process;
                return (process, name.Trim());
            }
            catch { return ("", ""); }
        }

        static string Short(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            // "Speakers (Realtek High Definition Audio)" → "Speakers"
            int at = name.IndexOf(" (", StringComparison.Ordinal);
            // at > 0 means a name that starts with " (" is kept whole.
            return (at > 0 ? name.Substring(0, at) : name).Trim();
        }

        /// <summary>
        /// List.Sort is not stable, so busses of the same kind have no guaranteed order among
        /// themselves.
        /// </summary>
        static int KindRank(string kind)
        {
            switch (kind)
            {
                case "game": return 0;
                case "talk": return 1;
                default: return 2;
            }
        }
    }
}
