using System;
using System.Collections.Generic;
using System.Linq;
using lanneren.Core;
using lanneren.Core.Compat;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Engine;
using lanneren.Engine.Windows;

namespace lanneren.Services
{

    public static partial class OverlayHudService
    {
        const int ChipMoveCursor = 32646;
        const int ChipResizeCursor = 32642;

        static void DropStalePins()
        {
            // Pins whose id is no longer in the prefs are disposed along with their stamps and
            // cached images. ToList copies the keys first so removal does not break the
            // enumeration.
            var alive = new HashSet<string>(OverlayPinPrefs.Pins.Select(p => p.Id));
            foreach (var id in _pins.Keys.Where(id => !alive.Contains(id)).ToList())
            {
                // A failing dispose must not stop the cleanup of the remaining pins.
                try { _pins[id].Dispose(); } catch { }
                _pins.Remove(id);
                _pinStamps.Remove(id);
            }
            foreach (var id in _pinImages.Keys.Where(id => !alive.Contains(id)).ToList())
            {
                _pinImages[id].Bitmap.Dispose();
                _pinImages.Remove(id);
            }
        }

        static bool IsPinHwnd(nint hwnd)
        {
            foreach (var p in _pins.Values) if (p.Hwnd == hwnd) return true;
            return false;
        }

        static void SeatPins(nint above)
        {
            foreach (var p in _pins.Values) SeatIfMissing(p, above);
        }

        static void StagePinsNudge(int dx, int dy)
        {
            foreach (var (id, p) in _pins)
            {
                // Hidden pins, and the pin currently being dragged or resized, are skipped so the
                // nudge does not fight the user's gesture.
                if (!p.IsShown || _pinDragId == id || _pinResizeId == id) continue;
                if (p.StageNudge(dx, dy, out var wnd, out var l, out var t)) AddMove(wnd, l, t);
            }
        }

        static void HidePins()
        {
            // Any in-progress pin gesture is dropped when pins hide, and stamps are cleared so the
            // next show repaints fully.
            _pinDragId = "";
            _pinResizeId = "";
            _pinResizeKind = PinResizeKind.None;
            _pinStamps.Clear();
            foreach (var p in _pins.Values) { try { p.Hide(); } catch { } }
        }

        static void TearDownPins()
        {
            foreach (var p in _pins.Values) { try { p.Dispose(); } catch { } }
            _pins.Clear();
            _pinStamps.Clear();
            foreach (var img in _pinImages.Values) img.Bitmap.Dispose();
            _pinImages.Clear();
        }

        public static void RefreshPins()
        {
            // Marshals to the UI thread when called from elsewhere.
            if (!UiDispatcher.TryCheckAccess()) { UiDispatcher.Enqueue(RefreshPins); return; }
            // Clearing the stamps forces every pin to repaint on the next layout.
            _pinStamps.Clear();
            if (_started && WantsWatch()) PlaceAndPaint();
        }

        static void SyncThermal()
        {
            _thermalOn = IsPro() && OverlayModuleIgnore.Live("thermal", OverlayThermalPrefs.Enabled);
            _thermalStamp = "";
            // The Changed handler is attached once only. Later syncs just start or stop sampling.
            if (!_thermalHooked)
            {
                _thermalHooked = true;
                // Thermal events can arrive off the UI thread, so they are queued to the
                // dispatcher before touching the overlay.
                OverlayThermal.Changed += () => UiDispatcher.Enqueue(() =>
                {
                    _thermalStamp = "";
                    if (_started && _thermalOn && WantsWatch()) PlaceAndPaint();
                });
            }
            if (_thermalOn) OverlayThermal.Start();
            else { OverlayThermal.Stop(); HideThermal(); }
        }

        public static void ResetThermalPosition()
        {
            OverlayThermalPrefs.Drag.Reset();
            _thermalStamp = "";
            if (UiDispatcher.TryCheckAccess()) PlaceAndPaint();
            else UiDispatcher.Enqueue(PlaceAndPaint);
        }

        static void ShowThermal(int gx, int gy, int gw, int gh, bool showHud, int pad)
        {
            if (!_thermalOn) { HideThermal(); return; }
            bool manage = _menuOpen && !ProSeekRunner.IsRunning;
            var th = OverlayThermal.State;
            bool linger = DateTime.UtcNow - OverlayThermal.AlertUtc < ThermalLinger;
            // In manage mode the chip always shows. Otherwise any non-zero mode limits it to the
            // linger window after the last alert.
            if (!manage && OverlayThermalPrefs.Mode != 0 && !linger) { HideThermal(); return; }

            int scale = OverlayThermalPrefs.Scale;
            var sz = OverlayThermalChip.Measure(th.Alert, LimitNote.Length > 0, scale);
            int chipW = sz.Width, chipH = sz.Height;
            // A chip that cannot fit inside the target rectangle, less the margin, is hidden
            // rather than clipped.
            if (chipW > gw - FadeFrameMs || chipH > gh - FadeFrameMs) { HideThermal(); return; }

            if (_thermal == null)
            {
                _thermal = new OverlayLayeredSurface("thermal");
                _thermal.MouseInput = OnThermalMouse;
                _thermal.CursorId = ChipMoveCursor;
            }

            // While the user drags or resizes in edit mode, the mouse handler owns the position,
            // so the regular layout pass must not move or repaint the chip under the cursor.
            if (manage && (OverlayThermalPrefs.Drag.Active || _thermalResize.Active)) return;
            int x, y;
            if (OverlayThermalPrefs.Drag.TryGetSaved(out double fx, out double fy))
                OverlayChipDrag.Place(fx, fy, gx, gy, gw, gh, chipW, chipH, out x, out y);
            else
            {
                int hudX = showHud ? _laidHudX : 0, hudY = showHud ? _laidHudY : 0;
                int hudW = showHud ? _laidHudW : 0, hudH = showHud ? _laidHudH : 0;
                StackThermalOnHud(gx, gy, gw, gh, pad, chipW, chipH, hudW, hudH, ref hudX, ref hudY, out x, out y);
                // Stacking may push the HUD below a top-anchored chip. The laid-out HUD position
                // is updated and the HUD moved right away so both stay consistent until the next
                // full layout.
                if (showHud && hudY != _laidHudY && _hud != null && _hud.IsShown)
                {
                    _laidHudY = hudY;
                    _hud.Place(_laidHudX, hudY, _laidHudW, _laidHudH);
                }
            }

            // Re-arm only when edit mode flips or the window's click-through state disagrees with
            // it. Leaving edit mode here ends any resize and cancels any drag, so a chip never
            // stays stuck mid-gesture when the menu closes.
            if (_thermalEdit != manage || _thermal.PassesClicks == manage)
            {
                _thermalEdit = manage;
                _thermalResize.End();
                OverlayThermalPrefs.Drag.Cancel();
                _thermal.SetClickThrough(!manage);
            }

            var view = new OverlayThermalView(th, OverlayThermalPrefs.CpuLimit, OverlayThermalPrefs.GpuLimit,
                                              ThermalAlertText(th), LimitNote, manage);
            string stamp = OverlayThermalChip.Stamp(view, scale) + "|"
                         + x + ":" + y + ":" + chipW + ":" + chipH;
            // The stamp folds in both the rendered content and the geometry. An unchanged stamp on
            // a visible chip means nothing to do, so the per-tick cost stays low.
            if (stamp == _thermalStamp && _thermal.IsShown) return;

            // A chip that is becoming visible starts its fade from a snapped value instead of
            // animating from whatever opacity it had when it was hidden.
            if (!_thermal.IsShown) _thermalFade.Snap();
            _thermalStamp = stamp;
            _laidThermalW = chipW; _laidThermalH = chipH;
            _thermal.ResetOpacity(_thermalFade.Current);
            _thermal.Place(x, y, chipW, chipH);
            _thermal.PaintCustom((gfx, _) => OverlayThermalChip.Paint(gfx, view, scale));
            EnsureChipFade();
        }

        static void StackThermalOnHud(int gx, int gy, int gw, int gh, int pad, int w, int h,
                                      int hudW, int hudH, ref int hudX, ref int hudY, out int x, out int y)
        {
            // The anchor is clamped to 0..5. 4 and 5 centre horizontally, 1 and 3 hug the right
            // edge, and 0, 1 and 4 put the HUD at the top.
            int anchor = Math.Clamp((Application.Current as App)?.OverlayHudAnchor ?? 0, 0, 5);
            bool centered = anchor is 4 or 5, right = anchor is 1 or 3;
            bool topHud = anchor is 0 or 1 or 4;
            // With no HUD laid out, the chip is anchored to the target rectangle itself, inset by
            // pad.
            if (hudW <= 0 || hudH <= 0)
            {
                // For a centred anchor with gw=800 and w=200, x = gx + 300. The Math.Max keeps the
                // offset from going negative when the chip is wider than the area.
                x = centered ? gx + Math.Max(0, (gw - w) / 2) : right ? gx + Math.Max(0, gw - w - pad) : gx + pad;
                y = topHud ? gy + pad : Math.Max(gy + pad, gy + gh - h - pad);
                x = Math.Clamp(x, gx, Math.Max(gx, gx + gw - w)); y = Math.Clamp(y, gy, Math.Max(gy, gy + gh - h));
                return;
            }
            // A centred chip is centred on the HUD, and a right-anchored chip lines up with the
            // HUD's right edge.
            x = centered ? hudX + Math.Max(0, (hudW - w) / 2) : right ? hudX + hudW - w : hudX;
            if (topHud)
            {
                y = gy + pad;
                // At the top, the chip takes the top slot and the HUD moves 6 px below it. The HUD
                // is clamped so its bottom stays pad above the target bottom. The inner Max keeps
                // the clamp range valid when the HUD is taller than the space.
                hudY = Math.Clamp(y + h + 6, gy + pad, Math.Max(gy + pad, gy + gh - hudH - pad));
            }
            else y = Math.Max(gy + pad, hudY - h - 6);
            // Final clamps keep the chip fully inside the target area. The Max guards the case
            // where the chip is larger than the area, where Math.Clamp would throw if min exceeded
            // max.
            x = Math.Clamp(x, gx, Math.Max(gx, gx + gw - w));
            y = Math.Clamp(y, gy, Math.Max(gy, gy + gh - h));
        }

        static string ThermalAlertText(ThermalState state)
        {
            // A part counts as alerting when it runs hot or throttles, or when it is maxed on load
            // even while cool.
            bool cpuHot = state.Cpu.Level is ThermalLevel.Hot or ThermalLevel.Throttle || state.Cpu.Maxed;
            bool gpuHot = state.Gpu.Level is ThermalLevel.Hot or ThermalLevel.Throttle || state.Gpu.Maxed;
            if (cpuHot && gpuHot) return ThermalPartText("CPU", state.Cpu) + "  ·  " + ThermalPartText("GPU", state.Gpu);
            if (cpuHot) return ThermalPartText("CPU", state.Cpu);
            if (gpuHot) return ThermalPartText("GPU", state.Gpu);
            // Empty when neither part is alerting.
            return "";
        }

        static void OnThermalMouse(OverlayMouse kind, int sx, int sy, int delta)
        {
            // Mouse input is handled only in edit mode and only when the target rectangle is
            // known. All positions are clamped against that rectangle.
            if (_thermal == null || !_thermalEdit || !TryTargetRect(out int gx, out int gy, out int gw, out int gh)) return;
            var drag = OverlayThermalPrefs.Drag;
            int cx = sx - _thermal.X, cy = sy - _thermal.Y;
            switch (kind)
            {
                case OverlayMouse.Right: ShowChipMenu(sx, sy, "thermal"); break;
                case OverlayMouse.Down:
                    // A press on the resize grip starts a scale gesture anchored at the chip's
                    // current top-left. Anywhere else starts a move.
                    if (OverlayChipResize.Hit(_laidThermalW, _laidThermalH, cx, cy))
                    {
                        _thermalResize.Begin(sx, OverlayThermalPrefs.Scale, _laidThermalW, _thermal.X, _thermal.Y);
                        _thermal.CursorId = ChipResizeCursor;
                    }
                    else
                    {
                        drag.Begin(sx, sy, _thermal.X, _thermal.Y);
                        _thermal.CursorId = ChipMoveCursor;
                    }
                    break;
                case OverlayMouse.Move:
                    if (_thermalResize.Active) ApplyThermalScale(sx, gx, gy, gw, gh);
                    else if (drag.Active)
                    {
                        drag.Track(sx, sy, gx, gy, gw, gh, _laidThermalW, _laidThermalH, out int nx, out int ny);
                        _thermal.MoveTo(nx, ny);
                    }
                    else _thermal.CursorId = OverlayChipResize.Hit(_laidThermalW, _laidThermalH, cx, cy)
                                                ? ChipResizeCursor : ChipMoveCursor;
                    break;
                // A lost capture is treated like a release so the gesture is always committed and
                // never left active.
                case OverlayMouse.Up: case OverlayMouse.Lost:
                    if (_thermalResize.Active)
                    {
                        OverlayThermalPrefs.Scale = _thermalResize.Track(sx);
                        _thermalResize.End();
                        // After a resize the current position is committed too, because the new
                        // size may have shifted the chip by clamping.
                        drag.Commit(_thermal.X, _thermal.Y, gx, gy, gw, gh, _laidThermalW, _laidThermalH);
                        // Clearing the stamp forces the next layout pass to repaint with the
                        // committed scale and position.
                        _thermalStamp = "";
                    }
                    if (drag.Active)
                    {
                        drag.End(_thermal.X, _thermal.Y, gx, gy, gw, gh, _laidThermalW, _laidThermalH);
                        _thermalStamp = "";
                    }
                    break;
            }
        }

        static void ApplyThermalScale(int sx, int gx, int gy, int gw, int gh)
        {
            if (_thermal == null) return;
            int scale = _thermalResize.Track(sx);
            var th = OverlayThermal.State;
            var sz = OverlayThermalChip.Measure(th.Alert, LimitNote.Length > 0, scale);
            int w = sz.Width, h = sz.Height;
            // During a resize the chip keeps its pinned top-left and is only clamped back inside
            // when the new size would overflow.
            int x = Math.Clamp(_thermalResize.PinX, gx, Math.Max(gx, gx + gw - w));
            int y = Math.Clamp(_thermalResize.PinY, gy, Math.Max(gy, gy + gh - h));
            _laidThermalW = w; _laidThermalH = h;
            _thermal.CursorId = ChipResizeCursor;
            _thermal.Place(x, y, w, h);
            var view = new OverlayThermalView(th, OverlayThermalPrefs.CpuLimit, OverlayThermalPrefs.GpuLimit,
                                              ThermalAlertText(th), LimitNote, true);
            // The stamp is cleared because this paint skips the stamp path. The next layout pass
            // must not treat the chip as up to date.
            _thermalStamp = "";
            _thermal.PaintCustom((gfx, _) => OverlayThermalChip.Paint(gfx, view, scale));
        }

        static byte ThermalAlpha(bool hover)
        {
            int baseOp = OverlayThermalPrefs.Opacity;
            // Hover opacity can only lower visibility, never raise it above the base opacity.
            int hov = Math.Min(OverlayThermalPrefs.HoverOpacity, baseOp);
            // Percent to alpha: 100 gives 255 and 50 gives 127.5, which rounds to 128 with
            // banker's rounding.
            return (byte)Math.Clamp(Math.Round((hover ? hov : baseOp) * 2.55), 0, 255);
        }

        static void StageThermalNudge(int dx, int dy)
        {
            if (_thermal == null || !_thermal.IsShown || _laidThermalW <= 0) return;
            // A chip being dragged follows the cursor, so nudges would fight the drag.
            if (OverlayThermalPrefs.Drag.Active) return;
            if (_thermal.StageNudge(dx, dy, out var wnd, out var l, out var t)) AddMove(wnd, l, t);
        }

        static void HideThermal()
        {
            _thermalStamp = "";
            _thermalResize.End();
            OverlayThermalPrefs.Drag.Cancel();
            try { _thermal?.Hide(); } catch { }
        }

        static void TearDownThermal()
        {
            try { _thermal?.Dispose(); } catch { }
            _thermal = null;
            _thermalStamp = "";
            OverlayThermal.Stop();
        }

        static bool WantsProStatus() => OverlayModuleIgnore.Live("prostatus", OverlayProStatusPrefs.Enabled);

        static void ShowProStatus(int gx, int gy, int gw, int gh)
        {
            var app = Application.Current as App;
            var pro = app?.optimizeProApp;
            bool engine = app?.optimizePro == true;
            bool session = engine && (pro?.SessionActive ?? false);
            bool edit = _menuOpen && !ProSeekRunner.IsRunning;
            string when = OverlayProStatusPrefs.When;
            bool flash = session && pro != null && DateTime.UtcNow - pro.SessionSinceUtc < ProStatusFlash;
            // Outside edit mode the chip shows only when the chosen trigger holds: session,
            // engine, or a recent session start for "flash". The HUD, notice-only mode, the
            // entitlement and the module toggle can each veto it.
            if (!edit && !(when == "session" && session) && !(when == "engine" && engine)
                && !(when == "flash" && flash) || !_hudOn || _noticeOnly || !IsPro() || !WantsProStatus())
            {
                HideProStatus();
                return;
            }

            var style = OverlayProStatusStyle.Current;
            int scale = OverlayProStatusPrefs.Scale;
            var (w, h) = OverlayProStatusChip.Size(style, scale);
            if (w > gw - FadeFrameMs || h > gh - FadeFrameMs) { HideProStatus(); return; }

            if (_proStatus == null)
            {
                _proStatus = new OverlayLayeredSurface("prostatus");
                _proStatus.MouseInput = OnProStatusMouse;
                _proStatus.CursorId = ChipMoveCursor;
            }

            if (edit && (OverlayProStatusPrefs.Drag.Active || _proStatusResize.Active)) return;
            int x, y;
            if (OverlayProStatusPrefs.Drag.TryGetSaved(out double px, out double py))
                OverlayChipDrag.Place(px, py, gx, gy, gw, gh, w, h, out x, out y);
            else
            {
                // The default spot is 18 px in from the right edge, clamped to keep at least 8 px
                // margin on both sides.
                x = Math.Clamp(gx + gw - w - 18, gx + 8, Math.Max(gx + 8, gx + gw - w - 8));
                // The chip drops below the manual panel when that panel is showing at its default
                // position. A dragged panel no longer shares the spot.
                y = gy + FadeFrameMs + (_manualPro is { IsShown: true } && !OverlayManualProPrefs.Drag.TryGetSaved(out _, out _)
                    ? _manualPro.Height + 8 : 0);
            }

            if (_proStatusEdit != edit || _proStatus.PassesClicks == edit)
            {
                _proStatusEdit = edit;
                OverlayProStatusPrefs.Drag.Cancel();
                _proStatus.SetClickThrough(!edit);
            }

            var view = new OverlayProStatusView(session, style.ShowLine ? ProStatusLine(app, session, engine) : "", edit, style);
            string stamp = scale + ":" + x + ":" + y + ":" + (app?.OverlaySkin) + "|" + view;
            bool snapNew = !_proStatus.IsShown;
            // The fade check runs before the stamp check so a newly shown chip still gets its fade
            // started even when the content is unchanged.
            if (snapNew) _proStatusFade.Snap();
            EnsureChipFade();
            if (_proStatus.IsShown && stamp == _proStatusStamp) return;
            _proStatusStamp = stamp;
            // Opacity is reset only for a newly shown chip. Resetting it on a visible chip would
            // restart its fade on every content change.
            if (snapNew) _proStatus.ResetOpacity(_proStatusFade.Current);
            _proStatus.Place(x, y, w, h);
            _proStatus.PaintCustom((gfx, _) => OverlayProStatusChip.Paint(gfx, view, scale));
        }

        static OverlayProStatusView ProStatusViewNow(bool edit)
        {
            var app = Application.Current as App;
            bool engine = app?.optimizePro == true;
            bool session = engine && (app?.optimizeProApp?.SessionActive ?? false);
            var style = OverlayProStatusStyle.Current;
            return new OverlayProStatusView(session, style.ShowLine ? ProStatusLine(app, session, engine) : "", edit, style);
        }

        static byte ProStatusAlpha(bool hover)
        {
            int baseOp = OverlayProStatusPrefs.Opacity;
            int hov = Math.Min(OverlayProStatusPrefs.HoverOpacity, baseOp);
            return (byte)Math.Clamp(Math.Round((hover ? hov : baseOp) * 2.55), 0, 255);
        }

        public static void RefreshProStatus()
        {
            if (!UiDispatcher.TryCheckAccess()) { UiDispatcher.Enqueue(RefreshProStatus); return; }
            _proStatusStamp = "";
            // A refresh snaps the fade and applies it at once so a changed opacity setting shows
            // without waiting for the animation.
            _proStatusFade.Snap();
            if (_proStatus is { IsShown: true }) _proStatus.SetOpacity(_proStatusFade.Current);
            if (_started && WantsWatch()) PlaceAndPaint();
            else HideProStatus();
        }

        public static void ResetProStatusPosition()
        {
            OverlayProStatusPrefs.Drag.Reset();
            RefreshProStatus();
        }

        static void HideProStatus()
        {
            _proStatusStamp = "";
            _proStatusResize.End();
            OverlayProStatusPrefs.Drag.Cancel();
            _proStatus?.Hide();
        }

        static void OnProStatusMouse(OverlayMouse kind, int sx, int sy, int delta)
        {
            if (_proStatus == null || !_proStatusEdit || !TryTargetRect(out int gx, out int gy, out int gw, out int gh)) return;
            var drag = OverlayProStatusPrefs.Drag;
            int scale = OverlayProStatusPrefs.Scale;
            var (w, h) = OverlayProStatusChip.Size(OverlayProStatusStyle.Current, scale);
            int cx = sx - _proStatus.X, cy = sy - _proStatus.Y;
            switch (kind)
            {
                case OverlayMouse.Right:
                    ShowChipMenu(sx, sy, "prostatus");
                    break;

                case OverlayMouse.Down:
                    if (OverlayChipResize.Hit(w, h, cx, cy))
                    {
                        _proStatusResize.Begin(sx, scale, w, _proStatus.X, _proStatus.Y);
                        _proStatus.CursorId = ChipResizeCursor;
                    }
                    else
                    {
                        drag.Begin(sx, sy, _proStatus.X, _proStatus.Y);
                        _proStatus.CursorId = ChipMoveCursor;
                    }
                    break;

                case OverlayMouse.Move:
                    if (_proStatusResize.Active) ApplyProStatusScale(sx, gx, gy, gw, gh);
                    else if (drag.Active)
                    {
                        drag.Track(sx, sy, gx, gy, gw, gh, w, h, out int nx, out int ny);
                        _proStatus.MoveTo(nx, ny);
                    }
                    else _proStatus.CursorId = OverlayChipResize.Hit(w, h, cx, cy) ? ChipResizeCursor : ChipMoveCursor;
                    break;

                case OverlayMouse.Up: case OverlayMouse.Lost:
                    if (_proStatusResize.Active)
                    {
                        OverlayProStatusPrefs.Scale = _proStatusResize.Track(sx);
                        _proStatusResize.End();
                        // The committed size uses the surface's actual size, which already
                        // reflects the new scale. w and h were measured with the old scale.
                        drag.Commit(_proStatus.X, _proStatus.Y, gx, gy, gw, gh, _proStatus.Width, _proStatus.Height);
                        _proStatusStamp = "";
                    }
                    if (drag.Active)
                    {
                        drag.End(_proStatus.X, _proStatus.Y, gx, gy, gw, gh, w, h);
                        _proStatusStamp = "";
                    }
                    break;
            }
        }

        static void ApplyProStatusScale(int sx, int gx, int gy, int gw, int gh)
        {
            if (_proStatus == null) return;
            int scale = _proStatusResize.Track(sx);
            var (w, h) = OverlayProStatusChip.Size(OverlayProStatusStyle.Current, scale);
            int x = Math.Clamp(_proStatusResize.PinX, gx, Math.Max(gx, gx + gw - w));
            int y = Math.Clamp(_proStatusResize.PinY, gy, Math.Max(gy, gy + gh - h));
            _proStatus.CursorId = ChipResizeCursor;
            _proStatus.Place(x, y, w, h);
            _proStatusStamp = "";
            var view = ProStatusViewNow(true);
            _proStatus.PaintCustom((gfx, _) => OverlayProStatusChip.Paint(gfx, view, scale));
        }

        static void StageProStatusNudge(int dx, int dy)
        {
            if (_proStatus == null || !_proStatus.IsShown) return;
            if (OverlayProStatusPrefs.Drag.Active || _proStatusResize.Active) return;
            if (_proStatus.StageNudge(dx, dy, out var wnd, out var l, out var t)) AddMove(wnd, l, t);
        }

        static string ProStatusLine(App? app, bool session, bool engine)
        {
            // With no session, the line names the engine state instead.
            if (!session) return engine ? LangExtension.Get("overlay_prostatus_wait", "Waiting for a game") : LangExtension.Get("overlay_prostatus_off", "PRO is off");
            var svc = app?.optimizeProApp;
            var parts = new List<string>();
            string g = svc?.SessionGameName ?? "";
            if (g.Length > 0) parts.Add(g);
            if (svc != null && svc.SessionSinceUtc != DateTime.MinValue)
            {
                var span = DateTime.UtcNow - svc.SessionSinceUtc;
                // Durations under an hour read as m:ss and longer ones as h:mm:ss, for example
                // 1:05:09.
                parts.Add(span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss"));
            }
            // Metrics are optional decoration. A failure there still leaves the name and time.
            try
            {
                var m = svc?.GetTestSessionMetrics();
                if (m?.SuspendedCount > 0) parts.Add(string.Format(LangExtension.Get("overlay_mpro_suspended", "{0} paused"), m.SuspendedCount));
                if (m?.HasRamSample == true && m.RamFreedBytes > 0) parts.Add(CompactDelta(m.RamFreedBytes));
            }
            catch { }
            // With no name, time or metrics, a generic active label is used.
            return parts.Count > 0 ? string.Join(" · ", parts) : LangExtension.Get("overlay_prostatus_on", "Session active");
        }

        static void AddMenuHeader(string key, string fallback, MenuFlyout flyout)
        {
            // Separators go only between groups, never before the first header.
            if (flyout.Items.Count > 0) flyout.Items.Add(new MenuFlyoutSeparator());
            flyout.Items.Add(new MenuFlyoutItem { Text = LangExtension.Get(key, fallback).ToUpperInvariant(), IsEnabled = false, FontSize = 11 });
        }

        static void AddPaneItem(string pane, string key, string fallback, string icon, MenuFlyout flyout, Action<string> openPane)
        {
            var it = new MenuFlyoutItem { Text = LangExtension.Get(key, fallback), Icon = new ImageIcon { Source = EmbeddedAssets.GetBitmap("overlay/" + icon + ".png", 32) } };
            it.Click += (_, _) => openPane(pane);
            UiCursor.Hand(it);
            flyout.Items.Add(it);
        }

        static void AddModuleToggle(string id, string key, string fallback, string icon, MenuFlyout flyout, string game,
                                    Action<string, ToggleMenuFlyoutItem> onToggle)
        {
            // A module excluded for this game shows unchecked and disabled, with a note in its
            // label.
            bool off = OverlayModuleIgnore.Overrides(game, id);
            string label = key.Length == 0 ? fallback : LangExtension.Get(key, fallback);
            if (off) label += "  ·  " + LangExtension.Get("overlay_mod_excluded_short", "excluded here");
            var item = new ToggleMenuFlyoutItem { Text = label };
            item.IsChecked = !off && OverlayModuleIgnore.Live(id, ModuleOn(id));
            item.IsEnabled = !off;
            // A one-character icon is taken as a font glyph. Longer names load an embedded image.
            item.Icon = icon.Length == 1
                ? new FontIcon { Glyph = icon, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets") }
                : new ImageIcon { Source = EmbeddedAssets.GetBitmap("overlay/" + icon + ".png", 32) };
            item.Click += (_, _) => onToggle(id, item);
            UiCursor.Hand(item);
            flyout.Items.Add(item);
        }

        internal static void ShutdownCore()
        {
            // The started flag is cleared first so any callback still queued sees the overlay as
            // stopped and skips layout.
            _started = false;
            StopTick();
            StopMoveHook();
            StopNoticeHide();
            DismissMenu();
            DropWebPin();
            try { _strip?.SafeDismiss(); } catch { }
            _strip = null;
            try { _hud?.Dispose(); } catch { }
            try { _xh?.Dispose(); } catch { }
            _hud = null; _xh = null;
            _hudOn = false; _xhArmed = false;
            _menuOpen = false; _noticeOnly = false;
            OverlayOsSampler.Dispose();
            DisposeHotkeys();
            TearDownMusic();
            TearDownInput();
            TearDownThermal();
            TearDownFriends();
            TearDownNotify();
            TearDownPins();
            OverlayBrowserServer.Stop();
        }

        internal static void RaiseManualHold()
        {
            ManualHoldChanged?.Invoke();
        }

        internal static void OnManualProToggled()
        {
            ManualHoldChanged?.Invoke();
            EnsureManualProDesk();
            if (_started && WantsWatch()) PlaceAndPaint();
            else HideManualPro();
        }

#if false // older copy of RepaintMusic; OverlayHudService.ManualProMusic.cs holds the newer one
        internal static void RepaintMusic()
        {
            if (!_musicOn || !_started || !WantsWatch()) return;
            _musicStamp = "";
            PlaceAndPaint();
        }
#endif

        internal static string ThermalPartText(string name, ThermalPart p)
        {
            bool hot = p.Level is ThermalLevel.Hot or ThermalLevel.Throttle;
            if (!hot && p.Maxed)
                return string.Format(LangExtension.Get("overlay_thermal_maxed", "{0} {1}%"), name, (int)Math.Max(0, p.Load));
            return string.Format(LangExtension.Get(p.Level == ThermalLevel.Throttle ? "overlay_thermal_throttle" : "overlay_thermal_hot", "{0} {1}°"), name, (int)p.Temp);
        }

        static void AddHotkeyHint(string stored, string fallback, string label, List<string> bits)
        {
            if (OverlayHotkeyCombo.IsOff(stored)) return;
            bits.Add(OverlayHotkeyCombo.Display(stored, fallback) + "    " + label);
        }

        static void ConsiderSpot(int cx, int cy, int gx, int gy, int gw, int gh, int w, int h, int ox, int oy,
                                 ref int best, ref int bestX, ref int bestY)
        {
            // Spots that do not fit fully inside the target are rejected.
            if (cx < gx || cy < gy || cx + w > gx + gw || cy + h > gy + gh) return;
            // Candidates are ranked by Manhattan distance from the origin (ox, oy). A strict
            // less-than keeps the earliest of two equally close spots.
            int d = Math.Abs(cx - ox) + Math.Abs(cy - oy);
            if (d >= best) return;
            best = d; bestX = cx; bestY = cy;
        }

        private static Application CurrentApplication() => Application.Current;

        private static bool AppHasProCatalogAccess(App app) => app.HasProCatalogAccess();
    }
}
