using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Control;
using Windows.Storage.Streams;
using lanneren.Core;

namespace lanneren.Services;

/// <summary>
/// Zeigt, was Windows gerade abspielt: Titel und Künstler, Cover, Position und
/// Laufzeit. Die Schaltflächen des Blocks « Media » (Play/Pause, Zurück,
/// Weiter) sitzen dort, auf der Hauptseite — sie lenken genau diese Sitzung.
///
/// Die Daten kommen über die Windows-Runtime-API
/// <see cref="GlobalSystemMediaTransportControlsSessionManager"/>:
/// jede Wiedergabe, die sich dort anmeldet, wird erfasst. Was die Sitzung nicht
/// liefert (Künstler, Cover, Position), bleibt leer.
///
/// Aktualisiert wird bei jedem Sitzungswechsel und bei jeder gemeldeten
/// Änderung der Sitzung; Leser rufen nur die Momentaufnahme ab.
/// </summary>
internal static class OverlayMusic
{
    private static readonly object Gate = new();
    private static GlobalSystemMediaTransportControlsSessionManager? _manager;
    private static GlobalSystemMediaTransportControlsSession? _session;
    private static OverlayMusicTrack? _track;
    private static string _trackKey = "";
    private static DateTime _changedUtc = DateTime.MinValue;
    private static bool _starting;
    private static int _refreshRev;

    /// <summary>App-Kennung der Quelle der aktiven Abspielsitzung.</summary>
    public static string AppId { get; private set; } = "";

    /// <summary>Wird nach jeder neuen Momentaufnahme und jedem Transportbefehl ausgelöst.</summary>
    public static event Action? Changed;

    /// <summary>Aktuelle Momentaufnahme. null bei Stopp oder ohne Sitzung —
    /// der Block sagt dann « Nichts wird abgespielt ».</summary>
    public static OverlayMusicTrack? Track { get { lock (Gate) return _track; } }

    /// <summary>
    /// Zeitpunkt der letzten Änderung (UTC) — neuer Titel, anderer
    /// Abspielzustand oder ein ausgelöster Transportbefehl.
    /// </summary>
    public static DateTime ChangedUtc { get { lock (Gate) return _changedUtc; } }

    /// <summary>Ob die Windows-Medienverwaltung dieses Prozesses verbunden ist.</summary>
    public static bool Running => _manager != null;

    /// <summary>Start: Medienverwaltung verbinden und Sitzungswechsel anbinden. Idempotent.</summary>
    public static async void Start()
    {
        // The flag blocks a second call while RequestAsync is pending; it is reset in finally, so
        // a failed start can be retried.
        if (_manager != null || _starting) return; // schon unterwegs oder verbunden
        _starting = true;
        try
        {
            var m = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            // The handler is added before _manager is set, but Attach reads _manager, so a session
            // change before that point only finds no manager.
            m.CurrentSessionChanged += (_, _) => Attach();
            // Set before Attach, which reads the current session through _manager.
            _manager = m;
            Attach();
        }
        catch (Exception ex) { CrashProbe.Fail("OverlayMusic.Start", ex); }
        finally { _starting = false; }
    }

    /// <summary>Stopp: Verbindung lösen und Stand leeren.</summary>
    public static void Stop()
    {
        Detach();
        _manager = null;
        // Cleared directly without Publish, so Changed is not raised and ChangedUtc stays as it
        // was.
        lock (Gate) { _track = null; _trackKey = ""; }
    }

    /// <summary>Play/Pause der Wiedergabe — ausgelöst vom Block « Media »
    /// auf der Hauptseite, nie aus dem Overlay.</summary>
    public static async void TogglePlayPause() => await RunAsync(
        static s => s.TryTogglePlayPauseAsync().AsTask());

    /// <summary>Nächster Titel.</summary>
    public static async void Next() => await RunAsync(
        static s => s.TrySkipNextAsync().AsTask());

    /// <summary>Vorheriger Titel.</summary>
    public static async void Previous() => await RunAsync(
        static s => s.TrySkipPreviousAsync().AsTask());

    /// <summary>
    /// Wechselt auf eine Position innerhalb des angezeigten Titels. Die
    /// Momentaufnahme springt direkt nach, damit die ganze Leiste sofort sichtbar
    /// reagiert. Titel ohne Sprungmöglichkeit lehnen den Aufruf ab.
    /// </summary>
    public static async void Seek(TimeSpan position)
    {
        OverlayMusicTrack? before = Track;
        GlobalSystemMediaTransportControlsSession? s = _session ?? _manager?.GetCurrentSession();
        if (before == null || !before.CanSeek || s == null) return;

        if (position < TimeSpan.Zero) position = TimeSpan.Zero;
        if (position > before.Duration) position = before.Duration;
        string key;
        lock (Gate) key = _trackKey;
        // The snapshot is published before the source answers, so the bar jumps at once; if the
        // source refuses, the next timeline event from the session overwrites this guess.
        Publish(before with { Position = position, PositionAt = DateTimeOffset.UtcNow }, key);

        // The source expects an absolute timeline position, so the track's StartTime is added
        // back; the snapshot stores positions relative to the start (e.g. Start 10 s, seek to 30 s
        // sends 40 s).
        try { await s.TryChangePlaybackPositionAsync((before.Start + position).Ticks); }
        catch { /* Diese Quelle ist gerade nicht im Zustand, um zu springen. */ }
    }

    /// <summary>Führt einen Transportbefehl gegen die aktive Sitzung aus.</summary>
    private static async Task RunAsync(Func<GlobalSystemMediaTransportControlsSession, Task<bool>> command)
    {
        GlobalSystemMediaTransportControlsSession? s = _session ?? _manager?.GetCurrentSession();
        // Every transport command stamps ChangedUtc and raises Changed, even without a session or
        // when the command fails.
        lock (Gate) _changedUtc = DateTime.UtcNow;
        Changed?.Invoke();
        if (s == null) return;
        try
        {
            await command(s); // Erfolg ablesen wir nicht: geht es nicht, bleibt der Block stehen
        }
        catch { }
    }

    /// <summary>Hört auf die Änderungen der aktiven Abspielsitzung.</summary>
    private static void Attach()
    {
        // Handlers of the previous session are removed first so that only one session feeds
        // events.
        Detach();
        GlobalSystemMediaTransportControlsSession? s = null;
        try { s = _manager?.GetCurrentSession(); } catch { }
        _session = s;
        try { AppId = s?.SourceAppUserModelId ?? ""; } catch { AppId = ""; }
        if (s != null)
        {
            s.MediaPropertiesChanged += OnMedia;
            s.PlaybackInfoChanged += OnPlayback;
            s.TimelinePropertiesChanged += OnPlayback;
        }
        // Always refreshes with cover, also when no session is left, which publishes null.
        _ = RefreshAsync(true);
    }

    /// <summary>Löst die Anbindung von der Sitzung.</summary>
    private static void Detach()
    {
        var s = _session;
        _session = null;
        if (s == null) return;
        try
        {
            s.MediaPropertiesChanged -= OnMedia;
            s.PlaybackInfoChanged -= OnPlayback;
            s.TimelinePropertiesChanged -= OnPlayback;
        }
        catch { }
    }

    // Liest die Momentaufnahme neu, sobald eine Eigenschaft wechselt; nur ein
    // Wechsel der Medieneigenschaften lädt auch das Cover neu.
    private static void OnMedia(GlobalSystemMediaTransportControlsSession sender, MediaPropertiesChangedEventArgs args) =>
        _ = RefreshAsync(true);

    private static void OnPlayback(GlobalSystemMediaTransportControlsSession sender, object args) =>
        _ = RefreshAsync(false);

    /// <summary>Baut die Momentaufnahme neu auf. Eine veraltete Antwort verliert ihr Rennen am Token.</summary>
    private static async Task RefreshAsync(bool withCover)
    {
        try
        {
            // Each refresh takes a new number; only the newest one may publish.
            int rev = Interlocked.Increment(ref _refreshRev);
            GlobalSystemMediaTransportControlsSession? s = _session;
            if (s == null) { Publish(null, ""); return; }

            GlobalSystemMediaTransportControlsSessionMediaProperties? props =
                await s.TryGetMediaPropertiesAsync();
            // The counter is re-read after every await: any refresh started later (session change,
            // property event) bumps it, so this older result is dropped instead of overwriting
            // newer data.
            if (rev != Volatile.Read(ref _refreshRev) || props == null) return;

            string title = (props.Title ?? "").Trim();
            string artist = (props.Artist ?? "").Trim();
            // AlbumArtist only fills in when Artist is empty after trimming.
            if (artist.Length == 0) artist = (props.AlbumArtist ?? "").Trim();
            // An entry with no title is published as no track, not as an empty snapshot.
            if (title.Length == 0) { Publish(null, ""); return; } // Ladeeintrag ohne Inhalt

            var info = s.GetPlaybackInfo();
            var timeline = s.GetTimelineProperties();
            bool playing = info?.PlaybackStatus ==
                GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
            TimeSpan duration = timeline != null
                ? timeline.EndTime - timeline.StartTime
                : TimeSpan.Zero;
            // Tracks of one second or less are treated as not seekable, even if the source allows
            // it.
            bool canSeek = info?.Controls?.IsPlaybackPositionEnabled == true &&
                duration > TimeSpan.FromSeconds(1);
            // Position relativ zum Anfang der Zeitachse.
            TimeSpan position = timeline != null
                ? timeline.Position - timeline.StartTime
                : TimeSpan.Zero;
            // Fehlt der Zeitpunkt der letzten Aktualisierung oder liegt er in der Zukunft, gilt jetzt.
            DateTimeOffset updated = timeline?.LastUpdatedTime ?? DateTimeOffset.UtcNow;
            // A default or future timestamp would make extrapolated position run wrong, so both
            // fall back to now.
            if (updated == default || updated > DateTimeOffset.UtcNow)
                updated = DateTimeOffset.UtcNow;

            // Title and artist joined by a line break form the track identity; a change of either
            // counts as a new track for the cover and for ChangedUtc.
            string key = title + "\n" + artist;
            bool sameTrack;
            lock (Gate) sameTrack = key == _trackKey;

            System.Drawing.Bitmap? cover = null;
            // Playback and timeline events skip the cover, but a changed key forces a read, since
            // the previous bitmap belongs to another track.
            if (withCover || !sameTrack)
                cover = await ReadCoverAsync(props.Thumbnail);
            // The cover read awaits, so the counter is checked again before publishing.
            if (rev != Volatile.Read(ref _refreshRev)) return;

            // Liefert derselbe Titel kein Bild, behält die Anzeige das letzte Cover.
            if (cover == null && sameTrack)
                lock (Gate) cover = _track?.Cover;

            Publish(new OverlayMusicTrack(title, artist, playing, Clamp(position), Clamp(duration), updated,
                cover, canSeek, timeline?.StartTime ?? TimeSpan.Zero), key);
        }
        catch (Exception ex) { CrashProbe.Fail("OverlayMusic.Refresh", ex); }
    }

    private static TimeSpan Clamp(TimeSpan span) => span < TimeSpan.Zero ? TimeSpan.Zero : span;

    /// <summary>Veröffentlicht die Momentaufnahme und meldet Änderungen.</summary>
    private static void Publish(OverlayMusicTrack? track, string key)
    {
        lock (Gate)
        {
            // Compared with the previous key before it is overwritten.
            bool retitled = key != _trackKey;
            // Nur ein neuer Titel oder ein anderer Abspielzustand zählt als Änderung.
            bool statusChanged = track != null && _track != null &&
                track.Playing != _track.Playing;
            _track = track;
            _trackKey = key;
            // An empty key means no track, so clearing the snapshot does not touch ChangedUtc;
            // position-only updates never do.
            if ((retitled && key.Length > 0) || statusChanged) _changedUtc = DateTime.UtcNow;
        }
        Changed?.Invoke();
    }

    /// <summary>Das Cover eingelesen und auf 96 Pixel gebracht. Die UI
    /// braucht es nicht größer — und so teilen sich alle Ansichten
    /// ein- und dasselbe kleine Bild.</summary>
    private static async Task<System.Drawing.Bitmap?> ReadCoverAsync(IRandomAccessStreamReference? thumb)
    {
        if (thumb == null) return null;
        try
        {
            using IRandomAccessStreamWithContentType stream = await thumb.OpenReadAsync();
            using Stream s = stream.AsStreamForRead();
            // The bitmap is built from a stream copy, which is disposed only after drawing.
            var ms = new MemoryStream();
            await s.CopyToAsync(ms);
            ms.Position = 0;
            using var src = new System.Drawing.Bitmap(ms);
            var dst = new System.Drawing.Bitmap(96, 96,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(dst))
            {
                // Randausgleich auf ein Quadrat: das Bild wird mittig
                // zugeschnitten (Albumcover sind sonst quadratisch)
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                // Centre crop to the shorter side: a 300×200 image uses the 200×200 square from x
                // = 50 before scaling to 96×96.
                int side = Math.Min(src.Width, src.Height);
                var from = new System.Drawing.Rectangle(
                    (src.Width - side) / 2, (src.Height - side) / 2, side, side);
                g.DrawImage(src, new System.Drawing.Rectangle(0, 0, 96, 96), from,
                    System.Drawing.GraphicsUnit.Pixel);
            }
            // Only reached on success; if drawing throws, the catch returns without disposing this
            // copy.
            ms.Dispose();
            return dst;
        }
        catch { return null; } // unlesbares Bild — der Block zeichnet ohne Cover
    }
}
