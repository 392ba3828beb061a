/*
 * Shows the manual-hold status light on the game HUD, mirrors it onto every monitor's desktop, and
 * runs a media command dock with transport buttons, seek and volume. Each chip is an
 * OverlayLayeredSurface that is repainted only when a composite stamp string changes, so clearing
 * a stamp forces the next Show call to re-place and repaint. The HUD chips catch clicks only while
 * the HUD menu is open and no seek run is going; there the mouse handlers drag, resize, seek or
 * press buttons, and save the result to prefs on release. Work is moved onto the UI dispatcher
 * queue. A repeating timer refreshes the desktop mirror, and a one-shot timer wakes the dock when
 * its flash window ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Windows.Graphics;
using lanneren.Core;
using lanneren.Core.Compat;

namespace lanneren.Services
{
    public static partial class OverlayHudService
    {
        // system cursor ids (IDC_ARROW, IDC_SIZENWSE, IDC_SIZEALL, IDC_HAND)
        private const int ChipCursorArrow = 32512;
        private const int ChipCursorSizeNwse = 32642;
        private const int ChipCursorSizeAll = 32646;
        private const int ChipCursorHand = 32649;

        /// <summary>The toggle fired — repaint the HUD rows and the light.</summary>
        public static void RefreshManualPro()
        {
            // Callers may be on any thread, so the call re-queues itself onto the UI thread and
            // returns. Everything below touches surfaces that belong to that thread.
            if (!UiDispatcher.TryCheckAccess()) { UiDispatcher.Enqueue(RefreshManualPro); return; }
            // An empty stamp never matches a built one, so the next ShowManualPro repaints even
            // when the content is unchanged.
            _manualProStamp = "";
            // Snapping the fade jumps it to its target, so a toggle does not animate from a stale
            // alpha.
            _manualProFade.Snap();
            if (_manualPro is { IsShown: true }) _manualPro.SetOpacity(_manualProFade.Current);
            ManualHoldChanged?.Invoke();
            if (_started && WantsWatch()) PlaceAndPaint();
            else HideManualPro();
        }

        private static void BindManualProHotkey()
        {
            // No hotkey is registered unless the user is Pro and the module is live. The global
            // shortcut then does nothing while the light is disabled.
            if (!IsPro() || !OverlayModuleIgnore.Live("mpro", OverlayManualProPrefs.Enabled)) return;
            if (OverlayHotkeyCombo.IsOff(OverlayManualProPrefs.Hotkey)) return;
            // Start is given the stored combo plus the "Ctrl+Shift+P" default. The handle is kept
            // only so DisposeManualProHotkey can release it.
            _manualProKey = OverlayHotkeyCombo.Start("LanneRen.ManualProHotkey",
                ManualProHotkeyId, OverlayManualProPrefs.Hotkey, "Ctrl+Shift+P", ToggleManualHold);
        }

        private static void DisposeManualProHotkey()
        {
            // Disposal errors are swallowed so shutdown continues, and the field is nulled either
            // way.
            try { _manualProKey?.Dispose(); } catch { }
            _manualProKey = null;
        }

        private static void ShowManualPro(int gx, int gy, int gw, int gh, bool showHud)
        {
            App? app = Application.Current as App;
            bool held = app?.optimizeProApp?.ManualHold == true;
            // _manualProSince marks the first time a paint sees the hold and resets to MinValue
            // once it is released. The elapsed time in ManualProLine counts from that moment.
            // PaintManualProDesk keeps the same field, so the timer runs even when the HUD is
            // hidden.
            if (held && _manualProSince == DateTime.MinValue) _manualProSince = DateTime.UtcNow;
            else if (!held) _manualProSince = DateTime.MinValue;
            // rows opened in the HUD menu show the light along with the rest
            bool reveal = _menuOpen && !ProSeekRunner.IsRunning;
            string m = OverlayManualProPrefs.BadgeWhen;
            // "flash" shows the badge only until _badgeFlashUntil. "always" shows it regardless
            // and "held" only during a hold. Any other value shows it only when the menu reveals
            // it.
            bool flash = m == "flash" && DateTime.UtcNow < _badgeFlashUntil;
            bool wantBadge = OverlayManualProPrefs.Badge &&
                (reveal || (m == "always") || (m == "held" && held) || flash);
            // Every failing condition hides the chip. This clears its stamp and cancels any
            // pending drag, so a later show starts from a clean state.
            if (!showHud || !wantBadge || !IsPro() ||
                !OverlayModuleIgnore.Live("mpro", OverlayManualProPrefs.Enabled))
            { HideManualPro(); return; }

            int scale = OverlayManualProPrefs.Scale;
            // The chip is 250×44 at scale 100 and keeps its aspect until the floors apply. For
            // example, at 50 it is 125×28 with the height floor reached; at 10 it is 48×28 instead
            // of 25×4.
            int mw = Math.Max(48, 250 * scale / 100);
            int mh = Math.Max(28, 44 * scale / 100);
            // The surface is created lazily and reused for the life of the service. Its mouse hook
            // and default move cursor are set only once, at creation.
            if (_manualPro == null) { _manualPro = new OverlayLayeredSurface("mpro"); _manualPro.MouseInput = OnManualProMouse; _manualPro.CursorId = ChipCursorSizeAll; }
            // While the menu is open and a drag or resize is running, the mouse handler owns the
            // position. A repaint here would snap the chip back to the saved spot.
            if (reveal && (OverlayManualProPrefs.Drag.Active || _manualProResize.Active)) return;
            int x, y;
            // A saved placement is stored relative to the target and is mapped back into it.
            // Otherwise the chip sits 18 px in from the right edge and 16 px down. With gx=0,
            // gw=1920 and mw=250 that gives x=1652. On a target narrower than mw+16, the upper
            // bound collapses and x pins to gx+8.
            if (OverlayManualProPrefs.Drag.TryGetSaved(out double fx, out double fy))
                OverlayChipDrag.Place(fx, fy, gx, gy, gw, gh, mw, mh, out x, out y);
            else { x = Math.Clamp(gx + gw - mw - 18, gx + 8, Math.Max(gx + 8, gx + gw - mw - 8)); y = gy + 16; }
            // editing needs the clicks, so the menu is the only time the mouse
            // is caught — same rule the other chips use
            if (_manualProEdit != reveal || _manualPro.PassesClicks == reveal)
            { _manualProEdit = reveal; OverlayManualProPrefs.Drag.Cancel(); _manualPro.SetClickThrough(!reveal); }
            var view = new OverlayManualProView(held, ManualProLine(app, held), reveal);
            // The stamp covers scale, position, skin and the view's text form. An identical stamp
            // on a visible chip means nothing to redraw, and the early return below relies on
            // this.
            string stamp = $"{scale}:{x}:{y}:{app?.OverlaySkin}|{view}";
            bool fresh = !_manualPro.IsShown;
            if (fresh) _manualProFade.Snap();
            // This runs before the stamp check, so the fade keeps animating even when no repaint
            // is needed.
            EnsureChipFade();
            if (_manualPro.IsShown && stamp == _manualProStamp) return;
            _manualProStamp = stamp;
            // A newly shown surface starts at the snapped fade alpha rather than whatever it held
            // when last hidden.
            if (fresh) _manualPro.ResetOpacity(_manualProFade.Current);
            _manualPro.Place(x, y, mw, mh);
            _manualPro.PaintCustom((g, _) => Draw(g, view, mw, mh));
        }

        /// <summary>Idle and hover alpha; the hover value never exceeds the idle one.</summary>
        private static byte ManualProAlpha(bool hover)
        {
            int idle = OverlayManualProPrefs.Opacity;
            // Both prefs are percentages, and hover is capped at the idle value so hovering never
            // makes the chip more opaque. For example, idle 80 and hover 90 both give 80×2.55 =
            // 204; hover 40 gives 102.
            int shown = Math.Min(OverlayManualProPrefs.HoverOpacity, idle);
            return (byte)Math.Clamp((int)Math.Round((hover ? shown : idle) * 2.55), 0, 255);
        }

        private static string ManualProLine(App? app, bool held)
        {
            // When not held, the line names the hotkey, so the default off text already contains
            // it.
            if (!held)
                return string.Format(LangExtension.Get("overlay_mpro_off", "Off · {0}"),
                    OverlayHotkeyCombo.Shown(OverlayManualProPrefs.Hotkey, "Ctrl+Shift+P"));
            TimeSpan on = DateTime.UtcNow - _manualProSince;
            // Hours appear only once the hold reaches an hour. So 75 s reads "1:15", and 3725 s
            // reads "1:02:05".
            string t = on.TotalHours >= 1 ? on.ToString(@"h\:mm\:ss") : on.ToString(@"m\:ss");
            var parts = new List<string> { string.Format(LangExtension.Get("overlay_mpro_on", "Active · {0}"), t) };
            // Metrics are optional extras. If fetching them throws, the line falls back to just
            // the active time.
            try
            {
                var m = app?.optimizeProApp?.GetTestSessionMetrics();
                if ((m?.SuspendedCount ?? 0) > 0)
                    parts.Add(string.Format(LangExtension.Get("overlay_mpro_suspended", "{0} paused"), m!.SuspendedCount));
                // Freed RAM is added only when a sample exists and shows a positive amount.
                if (m?.HasRamSample == true && m.RamFreedBytes > 0) parts.Add(CompactDelta(m.RamFreedBytes));
            }
            catch { }
            return string.Join(" · ", parts);
        }

        private static void OnManualProMouse(OverlayMouse kind, int sx, int sy, int delta)
        {
            // Mouse input is acted on only in edit mode and with a known target rect. Drag and
            // resize both clamp against that rect.
            if (_manualPro == null || !_manualProEdit || !TryTargetRect(out int gx, out int gy, out int gw, out int gh)) return;
            var drag = OverlayManualProPrefs.Drag;
            int scale = OverlayManualProPrefs.Scale;
            // Same size formula as ShowManualPro, so hit tests match the chip as painted.
            int mw = Math.Max(48, 250 * scale / 100), mh = Math.Max(28, 44 * scale / 100);
            // Converts screen coordinates to chip-local ones for the resize-handle hit test.
            int lx = sx - _manualPro.X, ly = sy - _manualPro.Y;
            switch (kind)
            {
                case OverlayMouse.Right:
                    ShowChipMenu(sx, sy, "mpro");
                    break;
                case OverlayMouse.Down:
                    // A press on the resize handle pins the chip's current top-left corner and
                    // scales from it. A press anywhere else starts a move.
                    if (OverlayChipResize.Hit(mw, mh, lx, ly))
                    { _manualProResize.Begin(sx, scale, mw, _manualPro.X, _manualPro.Y); _manualPro.CursorId = ChipCursorSizeNwse; }
                    else { drag.Begin(sx, sy, _manualPro.X, _manualPro.Y); _manualPro.CursorId = ChipCursorSizeAll; }
                    break;
                case OverlayMouse.Move:
                    if (_manualProResize.Active) ApplyManualProScale(sx, gx, gy, gw, gh);
                    else if (drag.Active) { drag.Track(sx, sy, gx, gy, gw, gh, mw, mh, out int nx, out int ny); _manualPro.MoveTo(nx, ny); }
                    else _manualPro.CursorId = OverlayChipResize.Hit(mw, mh, lx, ly) ? ChipCursorSizeNwse : ChipCursorSizeAll;
                    break;
                case OverlayMouse.Up:
                case OverlayMouse.Lost:
                    // Up and Lost both finish the gesture, so a lost capture still saves the size
                    // reached. After a resize, the position is re-committed with the new size so
                    // the saved relative spot matches it. The stamp is cleared so the next show
                    // re-lays the chip at its saved place.
                    if (_manualProResize.Active)
                    { OverlayManualProPrefs.Scale = _manualProResize.Track(sx); _manualProResize.End(); drag.Commit(_manualPro.X, _manualPro.Y, gx, gy, gw, gh, _manualPro.Width, _manualPro.Height); _manualProStamp = ""; }
                    if (drag.Active) { drag.End(_manualPro.X, _manualPro.Y, gx, gy, gw, gh, mw, mh); _manualProStamp = ""; }
                    break;
            }
        }

        private static void ApplyManualProScale(int sx, int gx, int gy, int gw, int gh)
        {
            if (_manualPro == null) return;
            // Track converts horizontal travel since Begin into a new scale percentage, and the
            // chip is recomputed from that.
            int s = _manualProResize.Track(sx);
            int mw = Math.Max(48, 250 * s / 100), mh = Math.Max(28, 44 * s / 100);
            // The pinned corner is clamped so the resized chip stays inside the target. When the
            // chip is wider than the target, Math.Max keeps the range valid and pins it to gx.
            int nx = Math.Clamp(_manualProResize.PinX, gx, Math.Max(gx, gx + gw - mw));
            int ny = Math.Clamp(_manualProResize.PinY, gy, Math.Max(gy, gy + gh - mh));
            _manualPro.CursorId = ChipCursorSizeNwse;
            _manualPro.Place(nx, ny, mw, mh);
            _manualProStamp = "";
            App? app = Application.Current as App;
            bool held = app?.optimizeProApp?.ManualHold == true;
            // Resizing only happens in edit mode, so the view is always painted in its reveal form
            // here.
            var view = new OverlayManualProView(held, ManualProLine(app, held), true);
            _manualPro.PaintCustom((g, _) => Draw(g, view, mw, mh));
        }

        private static void StageManualProNudge(int dx, int dy)
        {
            // Nudges are ignored mid-gesture so keyboard moves cannot fight the mouse.
            if (_manualPro == null || !_manualPro.IsShown || OverlayManualProPrefs.Drag.Active || _manualProResize.Active) return;
            // StageNudge only stages the new spot. AddMove queues it with the other pending window
            // moves.
            if (_manualPro.StageNudge(dx, dy, out nint hwnd, out int px, out int py)) AddMove(hwnd, px, py);
        }

        /// <summary>Drop the remembered placement so the mode light returns to its default spot.</summary>
        public static void ResetManualProPosition()
        {
            OverlayManualProPrefs.Drag.Reset(); RefreshManualPro();
        }

        private static void HideManualPro()
        {
            _manualProStamp = "";
            // Ending a resize and cancelling a drag here means a hide in the middle of a gesture
            // leaves no stale gesture behind.
            _manualProResize.End();
            OverlayManualProPrefs.Drag.Cancel();
            _manualPro?.Hide();
        }

        // MARK: - Virtual desktop mirror

        private static void EnsureManualProDesk()
        {
            // Falls back to the current thread's queue. If that thread is not the queue's thread,
            // the call re-queues itself there.
            DispatcherQueue? q = UiDispatcher.Queue ?? DispatcherQueue.GetForCurrentThread();
            if (q is { HasThreadAccess: false })
            { q.TryEnqueue(EnsureManualProDesk); return; }
            // Turning off Pro, the module or the desk option stops the timer and hides every
            // mirror.
            if (!(IsPro() && OverlayManualProPrefs.Enabled && OverlayManualProPrefs.Desk)) { StopManualProDesk(); return; }
            // Only one timer is created. Its ticks repaint every 500 ms so the elapsed time
            // advances, and the per-monitor stamps keep most ticks from redrawing. Without a
            // queue, the mirror is painted once with no refresh.
            if (_deskTimer == null && q != null)
            {
                _deskTimer = q.CreateTimer();
                _deskTimer.Interval = TimeSpan.FromMilliseconds(500);
                _deskTimer.Tick += (_, _) => PaintManualProDesk();
                _deskTimer.Start();
            }
            PaintManualProDesk();
        }

        private static void StopManualProDesk()
        {
            try { _deskTimer?.Stop(); } catch { }
            _deskTimer = null;
            // Clearing the stamps makes every mirror repaint the next time it is shown.
            _deskStamp.Clear();
            foreach (OverlayLayeredSurface s in _desk.Values) s.Hide();
        }

        private static void PaintManualProDesk()
        {
            App? app = Application.Current as App;
            bool held = app?.optimizeProApp?.ManualHold == true;
            if (held && _manualProSince == DateTime.MinValue) _manualProSince = DateTime.UtcNow;
            else if (!held) _manualProSince = DateTime.MinValue;
            // The mirror appears only while manual hold is active. Otherwise every mirror is
            // hidden and its stamp dropped.
            if (app is null || !IsPro() || !OverlayManualProPrefs.Enabled ||
                !OverlayManualProPrefs.Desk || !held)
            {
                _deskStamp.Clear();
                foreach (OverlayLayeredSurface s in _desk.Values) s.Hide();
                return;
            }
            IReadOnlyList<TrayDisplayHelper.MonitorInfo> mons;
            try { mons = TrayDisplayHelper.GetMonitors(); }
            catch { mons = Array.Empty<TrayDisplayHelper.MonitorInfo>(); }
            // With no monitor list, the existing mirrors are left as they are.
            if (mons.Count == 0) return;

            string corner = OverlayManualProPrefs.DeskCorner;
            bool click = OverlayManualProPrefs.DeskClick;
            // the same line the HUD chip shows, with the hotkey added
            string line = DeskLine(app, held);
            int w = 250, h = 44;
            // Holds the parts shared by all monitors. A change to the corner, click mode, text or
            // skin alters every per-monitor stamp.
            string skin = corner + "|" + (click ? "1" : "0") + "|" + line + "|" + app.OverlaySkin;
            var live = new HashSet<string>(StringComparer.Ordinal);
            foreach (var m in mons)
            {
                // A work area of zero width falls back to the full monitor bounds. Monitors too
                // small for the 250×44 chip plus an 8 px margin are skipped.
                RectInt32 wa = m.WorkArea.Width > 0 ? m.WorkArea : m.Bounds;
                if (wa.Width < w + 8 || wa.Height < h + 8) continue;
                // Surfaces are keyed by the work-area rect, so a resized or moved work area gets a
                // new surface and the old one is hidden below.
                string key = $"{wa.X},{wa.Y},{wa.Width},{wa.Height}";
                live.Add(key);
                if (!_desk.TryGetValue(key, out OverlayLayeredSurface? s))
                {
                    s = new OverlayLayeredSurface("mpro-desk-" + key.Replace(',', '-'));
                    s.MouseInput = OnDeskMouse;
                    _desk[key] = s;
                }
                s.KeepOnDesktop();
                // "left" puts the chip 16 px in from the left edge; any other value puts it 16 px
                // in from the right.
                int x = corner == "left" ? wa.X + 16 : wa.X + wa.Width - w - 16;
                int y = wa.Y + 16;
                string stamp = $"{skin}|{x}:{y}";
                // This is true when the click-through state is wrong for the current DeskClick
                // setting. It is corrected and also forces the repaint below.
                bool hit = s.PassesClicks == click;
                if (hit) { s.SetClickThrough(!click); s.CursorId = click ? ChipCursorHand : ChipCursorArrow; }
                if (!s.IsShown || !_deskStamp.TryGetValue(key, out string? st) || st != stamp || hit)
                {
                    s.Place(x, y, w, h);
                    s.PaintCustom((g, _) => Draw(g,
                        new OverlayManualProView(held, line, true), w, h));
                    // KeepOnDesktop is called again after placing, and on every tick above, to
                    // keep the surface on the desktop layer.
                    s.KeepOnDesktop();
                    _deskStamp[key] = stamp;
                }
            }
            // Surfaces for monitors no longer present are hidden but stay in the dictionary for
            // reuse if the same rect returns.
            foreach (KeyValuePair<string, OverlayLayeredSurface> p in _desk)
                if (!live.Contains(p.Key)) p.Value.Hide();
        }

        /// <summary>The chip's line with the hotkey appended, unless it already shows it.</summary>
        private static string DeskLine(App? app, bool held)
        {
            string key = OverlayHotkeyCombo.Shown(OverlayManualProPrefs.Hotkey, "Ctrl+Shift+P");
            string state = ManualProLine(app, held);
            // Ordinal matching avoids appending the key twice. With the default off text, which
            // already names the key, the line is returned unchanged.
            return state.Contains(key, StringComparison.Ordinal) ? state : state + "  ·  " + key;
        }

        private static void OnDeskMouse(OverlayMouse kind, int sx, int sy, int delta)
        {
            // Only a release toggles the hold, and only when desk clicks are enabled; presses and
            // moves are ignored.
            if (kind != OverlayMouse.Up || !OverlayManualProPrefs.DeskClick) return;
            ToggleManualHold();
        }

        // MARK: - Command dock

        private static void SyncMusic()
        {
            // The prefs are copied into fields here, and the later paint code reads those fields.
            _musicOn = IsPro() && OverlayModuleIgnore.Live("music", OverlayMusicPrefs.Enabled);
            _musicMode = OverlayMusicPrefs.Mode;
            _musicScale = OverlayMusicPrefs.Scale;
            _musicStamp = "";
            // The guard subscribes to Changed only once, however often settings are re-synced.
            if (!_musicHooked) { _musicHooked = true; OverlayMusic.Changed += OnMusicChanged; }
            if (_musicOn) OverlayMusic.Start();
            else { OverlayMusic.Stop(); HideMusic(); }
        }

        /// <summary>Reread the chip settings and repaint on the UI thread.</summary>
        public static void RefreshChips()
        {
            if (!UiDispatcher.TryCheckAccess()) { UiDispatcher.Enqueue(RefreshChips); return; }
            _musicScale = OverlayMusicPrefs.Scale;
            _musicMode = OverlayMusicPrefs.Mode;
            // An empty stamp forces the dock to be re-laid on the next paint.
            _musicStamp = "";  // re-lay itself, whether or not the content changed
            _musicFade.Snap();
            SnapInputFades();
            _thermalFade.Snap();
            _thermalStamp = "";
            // Only repaints when the overlay has started and something wants watching; otherwise
            // the new values wait for the next paint.
            if (_started && WantsWatch())
                PlaceAndPaint();
        }

        /// <summary>Drop the remembered spot and repaint the dock.</summary>
        public static void ResetMusicPosition()
        {
            OverlayMusicPrefs.Drag.Reset();
            OnMusicChanged();
        }

        private static void OnMusicChanged()
        {
            // Changed can fire from outside the UI thread, so Tick is queued there when needed.
            if (UiDispatcher.TryCheckAccess()) Tick();
            else UiDispatcher.Enqueue(Tick);
        }

        private static void BindMusicHotkeys()
        {
            if (!IsPro() || !OverlayModuleIgnore.Live("music", OverlayMusicPrefs.Enabled)) return;
            AddMusicKey("LanneRen.MusicPlay", MusicPlayHotkeyId, OverlayMusicPrefs.PlayPauseKey, "Alt+P", OverlayMusic.TogglePlayPause);
            AddMusicKey("LanneRen.MusicNext", MusicNextHotkeyId, OverlayMusicPrefs.NextKey, "Alt+N", OverlayMusic.Next);
            AddMusicKey("LanneRen.MusicPrev", MusicPrevHotkeyId, OverlayMusicPrefs.PreviousKey, "Alt+B", OverlayMusic.Previous);
        }

        private static void AddMusicKey(string className, int id, string stored, string fallback, Action pressed)
        {
            OverlayHotkey? k = OverlayHotkeyCombo.Start(className, id, stored, fallback, pressed);
            // Start can return null, for example for a combo switched off. Only real handles are
            // kept, so disposal never sees null.
            if (k != null) _musicKeys.Add(k);
        }

        private static void DisposeMusicHotkeys()
        {
            foreach (OverlayHotkey k in _musicKeys) { try { k.Dispose(); } catch { } }
            _musicKeys.Clear();
        }

        private static bool MusicForObs() =>
            OverlayBrowserPrefs.Serves("music") && OverlayBrowserServer.IsRunning;

        private static bool MusicWanted(bool showHud) =>
            MusicInGame(showHud) || (showHud && _musicOn && MusicForObs());
        private static bool MusicInGame(bool showHud)
        {
            if (!showHud || !_musicOn) return false;
            // An open menu always shows the dock for editing.
            if (_menuOpen) return true;
            if (_musicMode == 2) return false;
            // Mode 2 hides the dock in game and mode 1 always shows it. Any other mode shows it
            // for FlashFor after the last track change; with a 5 s flash, a change 3 s ago is
            // still shown.
            return _musicMode == 1
                || DateTime.UtcNow - OverlayMusic.ChangedUtc < OverlayMusicPrefs.FlashFor;
        }

        private static void ShowMusic(int gx, int gy, int gw, int gh, App? app, bool showHud, int scale, int pad)
        {
            bool preview = _menuOpen && !ProSeekRunner.IsRunning;
            OverlayMusicTrack? track = OverlayMusic.Track;
            // Outside the menu preview, a dock with no track is hidden; the preview still shows
            // its "Nothing is playing" state.
            if (!MusicWanted(showHud) || (track == null && !preview))
            { HideMusic(); return; }
            int chipScale = _musicScale;
            Size st = OverlayMusicChip.Measure(chipScale, preview);
            int mw = st.Width, mh = st.Height;
            // A dock that does not fit the target with this margin is hidden rather than drawn
            // clipped.
            if (mw > gw - FadeFrameMs || mh > gh - FadeFrameMs) { HideMusic(); return; }
            if (_music == null) _music = new OverlayLayeredSurface("music");
            // dragging while the menu is open — a repaint here would snap the
            // panel back to where the menu opened it
            if (preview && (OverlayMusicPrefs.Drag.Active || _musicResize.Active)) return;
            PlaceMusic(gx, gy, gw, gh, mw, mh, app, chipScale, pad, out int x, out int y);
            SetMusicEdit(preview);
            var view = MusicView(track, preview);
            if (!_music.IsShown) _musicFade.Snap();
            byte op = _musicFade.Current;
            // When the dock is wanted only for the browser feed, the surface is told so through
            // BrowserOnlyNow. The flag is part of the stamp, so switching it forces a repaint.
            bool webOnly = !MusicInGame(showHud);
            string stamp = $"{OverlayMusicChip.Stamp(view, chipScale)}|{x}:{y}:{mw}:{mh}|{webOnly}";
            if (stamp != _musicStamp || !_music.IsShown)
            {
                // The laid size is recorded for the mouse handler and RepaintMusic, which work
                // from these values.
                _musicStamp = stamp; _laidMusicW = mw; _laidMusicH = mh;
                _music.BrowserOnlyNow = webOnly;
                _music.ResetOpacity(op); _music.Place(x, y, mw, mh);
                _music.PaintCustom((g, _) => OverlayMusicChip.Paint(g, view, mw, chipScale));
            }
            // Re-arms the one-shot wake so a flash-mode dock hides on time even when nothing else
            // repaints.
            ArmMusicFlash();
            EnsureChipFade();
        }

        /// <summary>
        /// Volume, hover part and live seek position are filled in only in edit mode, so the
        /// in-game dock shows none of them.
        /// </summary>
        private static OverlayMusicView MusicView(OverlayMusicTrack? track, bool edit) => new(
            track, edit, edit ? OverlayMusicVolume.Get(OverlayMusic.AppId) : null,
            edit ? _musicHot : "", LangExtension.Get("overlay_music_none", "Nothing is playing"),
            edit && _musicSeekDrag ? _musicSeekFrac : null);

        private static void PlaceMusic(int gx, int gy, int gw, int gh, int mw, int mh,
                                       App? app, int scale, int pad, out int x, out int y)
        {
            var drag = OverlayMusicPrefs.Drag;
            // A saved drag position always wins over anchor-based placement.
            if (drag.TryGetSaved(out double fx, out double fy)) { OverlayChipDrag.Place(fx, fy, gx, gy, gw, gh, mw, mh, out x, out y); return; }
            // Anchors 4 and 5 centre the dock, and 1 and 3 right-align it. Anchors 2, 3 and 5
            // count as bottom anchors, so the dock goes above the HUD row instead of below it.
            int anchor = Math.Clamp(app?.OverlayHudAnchor ?? 0, 0, 5);
            bool centred = anchor is 4 or 5;
            bool right = anchor is 1 or 3;
            bool below = anchor is 2 or 3 or 5;
            // At scale 100 the gap is 8 px. At 25 the formula gives 2, so the gap stays at the 4
            // px floor.
            int gap = Math.Max(4, 8 * scale / 100);
            // sit by the row the HUD is drawing, whether that is where the
            // anchor put it or a spot dragging removed it from the stack
            if (_hud is { IsShown: true } && _laidHudW > 0 && _laidHudH > 0 && _laidHudX != int.MinValue)
            {
                // Aligns to the HUD as last laid out. For example, a HUD at x=100, 300 wide, with
                // a centred 200-wide dock gives x=150.
                x = centred ? _laidHudX + (_laidHudW - mw) / 2
                  : right   ? _laidHudX + _laidHudW - mw
                  :           _laidHudX;
                y = below ? _laidHudY - mh - gap : _laidHudY + _laidHudH + gap;
            }
            else PlaceHud(gx, gy, gw, gh, mw, mh, app, out x, out y);
            // The final clamp keeps the dock inside the target whichever branch chose the spot. On
            // an undersized target it pins to the top-left corner.
            x = Math.Clamp(x, gx, Math.Max(gx, gx + gw - mw));
            y = Math.Clamp(y, gy, Math.Max(gy, gy + gh - mh));
        }

        private static void SetMusicEdit(bool edit)
        {
            if (_music == null) return;
            // The handler is attached on first use only.
            _music.MouseInput ??= OnMusicMouse;
            // Returns early when both the edit flag and click-through already match. Otherwise all
            // hover, press, drag and resize state is dropped so nothing from the previous mode
            // leaks into the new one.
            if (_musicEdit == edit && _music.PassesClicks == !edit) return;
            _musicEdit = edit; _musicHot = ""; _musicPress = "";
            _musicVolumeDrag = false; _musicSeekDrag = false; _musicResize.End();
            OverlayMusicPrefs.Drag.Cancel();
            _music.SetClickThrough(!edit);
        }

        private static void OnMusicMouse(OverlayMouse kind, int sx, int sy, int delta)
        {
            if (_music == null || !_musicEdit || !TryTargetRect(out int gx, out int gy, out int gw, out int gh)) return;
            // Uses the laid size rather than re-measuring, so hit tests match what was actually
            // painted, including during a live resize.
            int mw = _laidMusicW, mh = _laidMusicH;
            int lx = sx - _music.X, ly = sy - _music.Y;
            var drag = OverlayMusicPrefs.Drag;
            switch (kind)
            {
                case OverlayMouse.Right:
                    ShowChipMenu(sx, sy, "music");
                    break;
                case OverlayMouse.Down:
                    if (OverlayChipResize.Hit(mw, mh, lx, ly))
                    { _musicResize.Begin(sx, _musicScale, mw, _music.X, _music.Y); _music.CursorId = ChipCursorSizeNwse; }
                    else
                    {
                        string part = OverlayMusicChip.HitTest(mw, mh, _musicScale, lx, ly);
                        // Seeking is turned off for tracks that cannot seek, and a press on the
                        // seek bar then falls through to a drag.
                        if (part == "seek" && OverlayMusic.Track?.CanSeek != true) part = "";
                        // A seek press only previews the position, which is committed on release.
                        // A volume press applies the change at once. Other named parts are
                        // remembered as the pressed button, and empty space starts a move.
                        if (part == "seek") { _musicSeekDrag = true; _musicSeekFrac = OverlayMusicChip.SeekAt(mw, _musicScale, lx); RepaintMusic(); }
                        else if (part == "vol") { _musicVolumeDrag = true; SetMusicVolume(OverlayMusicChip.VolumeAt(mw, _musicScale, lx)); }
                        else if (part.Length > 0) _musicPress = part;
                        else { drag.Begin(sx, sy, _music.X, _music.Y); _music.CursorId = ChipCursorSizeAll; }
                    }
                    break;
                case OverlayMouse.Move:
                    if (_musicResize.Active) ApplyMusicScale(sx, gx, gy, gw, gh);
                    else if (drag.Active) { drag.Track(sx, sy, gx, gy, gw, gh, mw, mh, out int nx, out int ny); _music.MoveTo(nx, ny); }
                    else if (_musicVolumeDrag) SetMusicVolume(OverlayMusicChip.VolumeAt(mw, _musicScale, lx));
                    else if (_musicSeekDrag) { _musicSeekFrac = OverlayMusicChip.SeekAt(mw, _musicScale, lx); RepaintMusic(); }
                    else
                    {
                        string hot = OverlayMusicChip.HitTest(mw, mh, _musicScale, lx, ly);
                        if (hot == "seek" && OverlayMusic.Track?.CanSeek != true) hot = "";
                        _music.CursorId = OverlayChipResize.Hit(mw, mh, lx, ly) ? ChipCursorSizeNwse
                            : hot.Length > 0 ? ChipCursorHand : ChipCursorSizeAll;
                        // Repaints only when the hovered part changes, not on every move.
                        if (hot != _musicHot) { _musicHot = hot; RepaintMusic(); }
                    }
                    break;
                case OverlayMouse.Up:
                case OverlayMouse.Lost:
                    if (_musicResize.Active)
                    {
                        // ApplyMusicScale has already updated _musicScale during the drag, so that
                        // value is saved. The position is then committed with the laid size, as in
                        // the manual-hold chip.
                        OverlayMusicPrefs.Scale = _musicScale;
                        _musicResize.End(); drag.Commit(_music.X, _music.Y, gx, gy, gw, gh, _laidMusicW, _laidMusicH); _musicStamp = "";
                    }
                    if (drag.Active) { drag.End(_music.X, _music.Y, gx, gy, gw, gh, mw, mh); _musicStamp = ""; }
                    // A button fires only if released over the same part it was pressed on, so
                    // sliding off cancels it. Lost never fires one.
                    if (kind == OverlayMouse.Up && _musicPress.Length > 0 &&
                        OverlayMusicChip.HitTest(mw, mh, _musicScale, lx, ly) == _musicPress)
                        RunMusicButton(_musicPress);
                    _musicPress = "";
                    _musicVolumeDrag = false;
                    if (_musicSeekDrag)
                    {
                        _musicSeekDrag = false;
                        // The seek is applied only on a real release, as the fraction of the
                        // duration. For example, 0.25 of a 240,000 ms track seeks to 60,000 ms. A
                        // lost capture just drops the preview.
                        if (kind == OverlayMouse.Up && OverlayMusic.Track is { CanSeek: true } t)
                            OverlayMusic.Seek(TimeSpan.FromMilliseconds(t.Duration.TotalMilliseconds * _musicSeekFrac));
                        RepaintMusic();
                    }
                    break;
                case OverlayMouse.Wheel:
                    // One wheel notch (delta 120) nudges volume by 0.05, and delta -240 lowers it
                    // by 0.10.
                    OverlayMusicVolume.Nudge(OverlayMusic.AppId, delta / 120f * 0.05f);
                    RepaintMusic();
                    break;
            }
        }

        private static void RunMusicButton(string id)
        {
            // Ids other than prev, play and next do nothing.
            switch (id)
            {
                case "prev": OverlayMusic.Previous(); break;
                case "play": OverlayMusic.TogglePlayPause(); break;
                case "next": OverlayMusic.Next(); break;
            }
        }

        private static void ApplyMusicScale(int sx, int gx, int gy, int gw, int gh)
        {
            if (_music == null) return;
            int s = _musicResize.Track(sx);
            // The assignment inside the call updates _musicScale live, so hit tests and repaints
            // during the drag use the new scale.
            Size size = OverlayMusicChip.Measure(_musicScale = s, true);
            int mw = size.Width, mh = size.Height;
            // The pinned corner is clamped into the target, as in ApplyManualProScale.
            int nx = Math.Clamp(_musicResize.PinX, gx, Math.Max(gx, gx + gw - mw));
            int ny = Math.Clamp(_musicResize.PinY, gy, Math.Max(gy, gy + gh - mh));
            _laidMusicW = mw; _laidMusicH = mh;
            _music.CursorId = ChipCursorSizeNwse;
            _music.Place(nx, ny, mw, mh);
            RepaintMusic();
        }

        private static void SetMusicVolume(float value)
        {
            OverlayMusicVolume.Set(OverlayMusic.AppId, value);
            RepaintMusic();
        }

        private static void RepaintMusic()
        {
            // Returns when the dock is hidden or has never been laid out, because there is no size
            // to paint at.
            if (_music == null || !_music.IsShown || _laidMusicW <= 0) return;
            int mw = _laidMusicW, mh = _laidMusicH, scale = _musicScale;
            var view = MusicView(OverlayMusic.Track, _musicEdit);
            // Clearing the stamp makes the next ShowMusic repaint over this partial paint.
            _musicStamp = "";
            _music.PaintCustom((g, _) => OverlayMusicChip.Paint(g, view, mw, scale));
        }

        /// <summary>Idle/hover alpha — clamped below the idle value the way
        /// the manual-game dot does.</summary>
        private static byte MusicAlpha(bool hover)
        {
            int a = OverlayMusicPrefs.Opacity, h = Math.Min(OverlayMusicPrefs.HoverOpacity, a);
            // Opacity is a percentage, with hover capped at idle. For example, idle 60 and hover
            // 100 both give 153.
            return (byte)Math.Clamp((int)Math.Round((hover ? h : a) * 2.55), 0, 255);
        }

        /// <summary>Wake the loop once shortly after a change, so the dock's
        /// flash window elapses even when nothing else is being polled.</summary>
        private static void ArmMusicFlash()
        {
            // Only the flash mode (0) with the menu closed needs the wake; other cases never time
            // out.
            if (_musicMode != 0 || _menuOpen) return;
            TimeSpan left = OverlayMusic.ChangedUtc + OverlayMusicPrefs.FlashFor - DateTime.UtcNow;
            if (left <= TimeSpan.Zero) return;
            DispatcherQueue? q = UiDispatcher.Queue ?? DispatcherQueue.GetForCurrentThread();
            if (q == null) return;
            _musicFlash ??= q.CreateTimer();
            _musicFlash.IsRepeating = false;
            // The extra 60 ms makes the tick land after the window ends, so MusicInGame is already
            // false when it repaints. For example, a 4 s flash changed 1.5 s ago fires in 2.56 s.
            _musicFlash.Interval = left + TimeSpan.FromMilliseconds(60);
            // Removing the handler before adding it keeps a single subscription on the reused
            // timer.
            _musicFlash.Tick -= OnMusicFlash;
            _musicFlash.Tick += OnMusicFlash;
            _musicFlash.Start();
        }

        private static void OnMusicFlash(DispatcherQueueTimer sender, object args)
        {
            // Stopping makes the wake one-shot. The repaint then re-checks MusicInGame and hides
            // the dock if the window has ended.
            sender.Stop();
            if (_started) PlaceAndPaint();
        }

        private static void StageMusicNudge(int dx, int dy)
        {
            // Skips nudges while the dock is hidden, has never been laid out, or is being dragged.
            if (_music == null || !_music.IsShown || _laidMusicW <= 0 || OverlayMusicPrefs.Drag.Active) return;
            if (_music.StageNudge(dx, dy, out nint hwnd, out int px, out int py)) AddMove(hwnd, px, py);
        }

        private static void HideMusic()
        {
            _musicStamp = "";
            // Hiding cancels any drag so its end never commits to a surface that is gone. The
            // surface is kept for reuse.
            OverlayMusicPrefs.Drag.Cancel();
            try { _music?.Hide(); }
            catch { }
        }

        private static void TearDownMusic()
        {
            // Unlike HideMusic, this disposes the surface and stops OverlayMusic. A later
            // ShowMusic builds a new surface and SetMusicEdit reattaches its mouse handler.
            _musicFlash?.Stop();
            try { _music?.Dispose(); }
            catch { }
            _music = null; _musicStamp = "";
            OverlayMusic.Stop();
        }
    }
}
