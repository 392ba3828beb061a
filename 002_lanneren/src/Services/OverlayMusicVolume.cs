using System.Collections.Generic;
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace lanneren.Services;

/// <summary>The streaming app's OWN volume, via WASAPI's per-app sessions on the default render endpoint. A session
/// belongs to the app when its process name (lower-cased) is contained in the app id.
///
/// Cost control: the session volume interfaces are cached for a few seconds and re-resolved only when the app id
/// changes or the cache runs out, so repeated hotkey presses don't enumerate sessions each time.</summary>
internal static class OverlayMusicVolume
{
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(3);
    private static readonly List<SimpleAudioVolume> _volumes = new();
    private static MMDeviceEnumerator _enumerator;
    private static string _cacheApp = "";
    private static DateTime _cacheAt = DateTime.MinValue;

    /// <summary>The app's volume as a 0–1 fraction, or null when it has no live session.</summary>
    public static float? Get(string appId)
    {
        Refresh(appId);
        foreach (var v in _volumes)
        {
            // Only the first readable session is reported, even when the app has several.
            try { return v.Volume; }
            catch { /* session ended between resolve and read—try the next one */ }
        }
        return null;
    }

    /// <summary>Sets every live session of this app to a 0–1 fraction (an app can have more than one session).
    /// A raise above zero un-mutes.</summary>
    public static void Set(string appId, float value)
    {
        Refresh(appId);
        value = Math.Clamp(value, 0f, 1f);
        foreach (var v in _volumes)
        {
            try
            {
                v.Volume = value;
                if (value > 0f && v.Mute) v.Mute = false;
            }
            catch { /* session ended—skip it */ }
        }
    }

    public static void Nudge(string appId, float delta)
    {
        // When the app has no live session, Get returns null and nothing is changed.
        var now = Get(appId);
        if (now is { } v) Set(appId, v + delta);
    }

    private static void Refresh(string appId)
    {
        // The cache is reused only for the same app id, ignoring case, and for under 3 seconds;
        // otherwise sessions are enumerated again.
        if (string.Equals(appId, _cacheApp, StringComparison.OrdinalIgnoreCase) && DateTime.UtcNow - _cacheAt < CacheFor) return;
        _cacheApp = appId;
        _cacheAt = DateTime.UtcNow;
        _volumes.Clear();
        var want = (appId ?? "").ToLowerInvariant();
        // The timestamp is updated before this early return, so an empty id also caches an empty
        // list for 3 seconds.
        if (want.Length == 0) return;   // no app—no session to find
        try
        {
            _enumerator ??= new MMDeviceEnumerator();
            using var endpoint = _enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var mgr = endpoint.AudioSessionManager;
            mgr.RefreshSessions();
            var list = mgr.Sessions;
            for (var i = 0; i < list.Count; i++)
            {
                var session = list[i];
                if (session.IsSystemSoundsSession) continue;
                var name = ProcessName((int)session.GetProcessID);
                // Names of one character or fewer are skipped because almost any app id would
                // contain them; ProcessName returns "" for pid 0 and for exited processes.
                if (name.Length > 1 && want.Contains(name, StringComparison.Ordinal)) _volumes.Add(session.SimpleAudioVolume);
            }
        }
        catch { _volumes.Clear(); }
    }

    private static string ProcessName(int pid)
    {
        if (pid <= 0) return "";
        try { using var p = Process.GetProcessById(pid); return p.ProcessName.ToLowerInvariant(); }
        catch { return ""; }
    }
}
