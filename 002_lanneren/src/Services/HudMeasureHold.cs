using Microsoft.UI.Xaml;
using lanneren.Core.Compat;
using lanneren.Services;     // AppSettingsLoader

namespace lanneren.Services;

/// <summary>
/// A "measure forced on" hold for the overlay look. The first Arm takes a
/// snapshot of the overlay and measure settings and forces them all on; only
/// the Release of the most recent Arm puts the snapshot back.
/// </summary>
internal static class HudMeasureHold
{
    static readonly object Gate = new();
    static int _seq, _owner;
    static bool _on, _pending;
    static Snap _snap;

    /// <summary>Forces the look "on". Returns an id to hand back to Release; 0
    /// when no app is running.</summary>
    public static int Arm()
    {
        if (Application.Current is not App app) return 0;
        int id;
        // Only the first Arm of an overlapping run takes the snapshot, so a later Arm never
        // captures the already forced values as the user's choices. Each Arm still becomes the
        // owner, so an earlier id can no longer release.
        lock (Gate) { id = ++_seq; if (!_on && !_pending) _snap = Snap.Take(app); _on = true; _owner = id; }
        // Forcing happens outside the lock. Setting writes then run without holding Gate.
        Snap.Force(app);
        Ping();
        return id;
    }

    /// <summary>Puts the snapshot back. An id that is not the current owner
    /// (0, or already released) is a no-op.</summary>
    public static void Release(int id)
    {
        Snap snap;
        lock (Gate)
        {
            // A stale id, a repeated Release or 0 from a failed Arm leaves the settings forced.
            // Clearing _on under the lock means a second Release of the same id returns here.
            if (!_on || id == 0 || id != _owner) return;
            _on = false; _pending = true; snap = _snap;
        }
        // Settings are written back on the UI thread. The copy taken under the lock means a new
        // Arm arriving meanwhile cannot swap the snapshot being restored.
        if (UiDispatcher.TryCheckAccess()) Finish();
        else UiDispatcher.Enqueue(Finish);
        void Finish()
        {
            if (Application.Current is not App app) return;
            // A failed write is swallowed so the UI and overlay are still pinged and Release never
            // throws to its caller.
            lock (Gate)
            {
                if (!_on) try { snap.Write(app); } catch (Exception) { }
                _pending = false;
            }
            Ping();
        }
    }

    /// <summary>Tells the UI and the overlay that the measure state changed.</summary>
    static void Ping()
    {
        // Callers may run on any thread. UI notifications are run inline when already on the UI
        // thread, and queued otherwise.
        if (UiDispatcher.TryCheckAccess()) Ui();
        else UiDispatcher.Enqueue(Ui);
    }

    static void Ui()
    {
        if (Application.Current is App app) app.NotifyHudMeasureUiChanged();
        // An overlay refresh failure must not stop the measure state change from completing.
        try { OverlayHudService.RefreshLook(); } catch { }
    }

    struct Snap
    {
        public bool Measure, Fps, Cpu, Ram, Gpu, Temp, Clocks, Limit, Track;
        public bool Core, Clock, Vram, GpuTemp;

        public static Snap Take(App app) => new()
        {
            Measure = app.FpsSessionMeasure,
            Fps = app.OverlayShowFps, Cpu = app.OverlayShowCpu, Ram = app.OverlayShowRam,
            Gpu = app.OverlayShowGpu, Temp = app.OverlayShowTemp, Clocks = app.OverlayShowClocks,
            Limit = app.OverlayShowBottleneck, Track = app.FpsTrackBackground,
            Core = app.FpsWatchCore, Clock = app.FpsWatchClock, Vram = app.FpsWatchVram,
            GpuTemp = app.FpsWatchGpuTemp,
        };

        /// <summary>Turns every measure and overlay setting on.</summary>
        public static void Force(App app)
        {
            // Force goes through the settings loader while Write uses SettingUse. Each key here
            // must match a field that Take records.
            Set(app, "FpsSessionMeasure", true);
            Set(app, "OverlayShowFps", true);
            Set(app, "OverlayShowCpu", true);
            Set(app, "OverlayShowRam", true);
            Set(app, "OverlayShowGpu", true);
            Set(app, "OverlayShowTemp", true);
            Set(app, "OverlayShowClocks", true);
            Set(app, "OverlayShowBottleneck", true);
            Set(app, "FpsTrackBackground", true);
            Set(app, "FpsWatchCore", true);
            Set(app, "FpsWatchClock", true);
            Set(app, "FpsWatchVram", true);
            Set(app, "FpsWatchGpuTemp", true);
        }

        /// <summary>Puts every setting back to the value the snapshot found.</summary>
        public void Write(App app)
        {
            app.SettingUse("FpsSessionMeasure", Measure);
            app.SettingUse("OverlayShowFps", Fps);
            app.SettingUse("OverlayShowCpu", Cpu);
            app.SettingUse("OverlayShowRam", Ram);
            app.SettingUse("OverlayShowGpu", Gpu);
            app.SettingUse("OverlayShowTemp", Temp);
            app.SettingUse("OverlayShowClocks", Clocks);
            app.SettingUse("OverlayShowBottleneck", Limit);
            app.SettingUse("FpsTrackBackground", Track);
            app.SettingUse("FpsWatchCore", Core);
            app.SettingUse("FpsWatchClock", Clock);
            app.SettingUse("FpsWatchVram", Vram);
            app.SettingUse("FpsWatchGpuTemp", GpuTemp);
        }

        static void Set(App app, string key, bool on) => AppSettingsLoader.ApplyBoolSetting(app, key, on);
    }
}
