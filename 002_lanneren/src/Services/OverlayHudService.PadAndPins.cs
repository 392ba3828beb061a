/*
 * Shows three kinds of overlay surface over the target window's rectangle, in screen coordinates
 * taken from TryTargetRect: a timed notification box, a controller input card, and image pins. The
 * card and the pins repaint only when a stamp string built from everything they draw changes, so
 * the code clears stamps wherever it needs a forced repaint. Edit mode (the menu is open and
 * ProSeekRunner is not running) makes these surfaces take clicks. The mouse handlers then drag or
 * resize them live and save the result only on release. Controller events arrive off the UI thread
 * and are folded into one queued repaint, and pin bitmaps are cached per pin id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using Microsoft.UI.Dispatching;
using lanneren.Core;
using lanneren.Core.Compat;

namespace lanneren.Services;

public static partial class OverlayHudService
{
    /// <summary>
    /// Shows a styled notification box over the target window.
    /// Returns false when it cannot show, so the caller
    /// can fall back to the system toast.
    /// </summary>
    public static bool ShowNotification(string title, string text, string tone)
    {
        if (!UiDispatcher.TryCheckAccess())
        {
            // Off the UI thread the call runs on the UI thread and waits for its outcome, so a
            // failure there still triggers the caller's toast fallback.
            return UiDispatcher.Invoke(() => ShowNotification(title, text, tone));
        }
        try
        {
            // A false return here, as in the catch below, lets the caller show the system toast
            // instead.
            if (!IsPro() || !TryTargetRect(out int x, out int y, out int w, out int h)) return false;
            int scale = NotifyPrefs.OverlayScale;
            Size size = OverlayNotifyChip.Measure(scale);
            int boxW = size.Width, boxH = size.Height;
            // FadeFrameMs is used here as a pixel margin: the box must be smaller than the target
            // by that much on each axis, or the method declines.
            if (boxW > w - FadeFrameMs || boxH > h - FadeFrameMs) return false;
            // The margin grows with the target height: 1080 px gives 27, and anything under 480 px
            // stays at 12.
            int pad = Math.Max(12, h / 40);
            // Position codes: 1 and 4 hug the left, 3 and 4 the bottom, and 2 centres horizontally
            // at the top. Any other code sits top right.
            int position = NotifyPrefs.OverlayPos;
            bool left = position is 1 or 4;
            bool bottom = position is 3 or 4;
            int boxX = position == 2 ? x + (w - boxW) / 2 : left ? x + pad : x + w - boxW - pad;
            // Top positions other than 2 drop a further h/12; on a 1080 px target with pad 27 the
            // box starts 27 + 90 px below the top.
            int boxY = bottom ? y + h - boxH - pad : y + pad + (position == 2 ? 0 : h / 12);

            _notify ??= new OverlayLayeredSurface("notify");
            _notify.SetClickThrough(true);
            // The preference is a 0–100 percent mapped to a byte; 50 gives 127.5, which Math.Round
            // takes to 128.
            _notify.ResetOpacity((byte)Math.Clamp((int)Math.Round(NotifyPrefs.OverlayOpacity * 2.55), 0, 255));
            _notify.Place(boxX, boxY, boxW, boxH);
            _notify.PaintCustom((callback, accent) =>
                OverlayNotifyChip.DrawNotify(callback, boxW, boxH, title, text, tone, accent, scale));

            // One timer is created lazily and reused. Stopping it first makes a new notification
            // restart the countdown instead of inheriting the old one.
            _notifyTimer ??= UiDispatcher.Queue.CreateTimer();
            _notifyTimer.Stop();
            _notifyTimer.IsRepeating = false;
            _notifyTimer.Interval = TimeSpan.FromSeconds(NotifyPrefs.ToastSeconds);
            // Removing before adding keeps exactly one handler attached however many times this
            // runs.
            _notifyTimer.Tick -= NotifyTimer_Tick;
            _notifyTimer.Tick += NotifyTimer_Tick;
            _notifyTimer.Start();
            return true;
        }
        catch (Exception ex)
        {
            CrashProbe.Line("Overlay notify: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Only hides the surface; it stays allocated for the next notification.
    /// </summary>
    private static void NotifyTimer_Tick(DispatcherQueueTimer sender, object args)
    {
        sender.Stop();
        try { _notify?.Hide(); }
        catch { }
    }

    /// <summary>
    /// Disposes and nulls the surface so the next ShowNotification builds a fresh one; the timer
    /// object is only stopped and is kept.
    /// </summary>
    private static void TearDownNotify()
    {
        try { _notifyTimer?.Stop(); }
        catch { }
        try { _notify?.Dispose(); }
        catch { }
        _notify = null;
    }

    private static bool PadModuleOn => IsPro() && OverlayModuleIgnore.Live("pad", OverlayPadPrefs.Enabled);
    /// <summary>
    /// The card is also withheld while OverlayInputGuard is enforced, even with the module on.
    /// </summary>
    private static bool PadWanted => PadModuleOn && !OverlayInputGuard.Enforced;

    private static void SyncPad()
    {
        // The listener subscription is made once for the life of the process, whatever the number
        // of syncs.
        if (!_padHooked)
        {
            _padHooked = true;
            OverlayPadListener.Changed += OnPadChanged;
        }

        // Clearing the stamp forces the next ShowPad to repaint even if nothing visible changed.
        _padStamp = "";
        bool wanted = PadWanted;
        // The slot is copied before SetHud so the listener starts on the chosen controller.
        if (wanted) OverlayPadListener.Slot = OverlayPadPrefs.Slot;
        OverlayPadListener.SetHud(wanted);
        if (!wanted) HidePad();
    }

    /// <summary>Puts the input window back in its default corner.</summary>
    public static void ResetPadPosition()
    {
        OverlayPadPrefs.Drag.Reset();
        _padStamp = "";
        // Runs in place on the UI thread; from any other thread the relayout is queued instead.
        if (UiDispatcher.TryCheckAccess())
        {
            PlaceAndPaint();
            return;
        }
        UiDispatcher.Enqueue(PlaceAndPaint);
    }

    /// <summary>XInput raises this on its own thread; the card only repaints on UI.</summary>
    private static void OnPadChanged()
    {
        // Coalesces bursts: only the event that flips the flag from 0 to 1 queues a repaint, and
        // later events are dropped until it runs.
        if (Interlocked.Exchange(ref _padPending, 1) == 1) return;
        UiDispatcher.Enqueue(() =>
        {
            // The flag is cleared before repainting, so an event that arrives during the repaint
            // queues another pass rather than being lost.
            Interlocked.Exchange(ref _padPending, 0);
            RepaintPad();
        });
    }

    /// <summary>
    /// gx..gh is the target rectangle and pad the corner inset; the card hides when the HUD is off,
    /// the module is unwanted, or the card doesn't fit.
    /// </summary>
    private static void ShowPad(int gx, int gy, int gw, int gh, bool showHud, int pad)
    {
        if (!showHud || !PadWanted)
        {
            HidePad();
            return;
        }

        _inputEdit = _menuOpen && !ProSeekRunner.IsRunning;
        int scale = OverlayPadPrefs.Scale;
        Size size = OverlayInputChip.MeasurePad(scale);
        if (size.Width > gw - FadeFrameMs || size.Height > gh - FadeFrameMs)
        {
            HidePad();
            return;
        }

        // Built once and kept; the mouse callback only acts in edit mode, see OnPadMouse.
        _pad ??= new OverlayLayeredSurface("inputpad")
        {
            MouseInput = (kind, sx, sy, _) => OnPadMouse(kind, sx, sy),
            CursorId = ChipMoveCursor
        };

        var surface = _pad;
        if (_inputEdit)
        {
            // While a drag or resize is in progress the mouse handlers own the position and size,
            // and relaying out here would snap the card back.
            if (OverlayPadPrefs.Drag.Active || _padResize.Active) return;
        }

        _padW = size.Width;
        _padH = size.Height;
        int x, y;
        // A saved spot is stored as fractions and placed by OverlayChipDrag. Without one, the card
        // sits in the bottom right, and Math.Max keeps it at the left or top edge when card plus
        // inset exceed the target.
        if (OverlayPadPrefs.Drag.TryGetSaved(out double fx, out double fy))
            OverlayChipDrag.Place(fx, fy, gx, gy, gw, gh, size.Width, size.Height, out x, out y);
        else
        {
            x = gx + Math.Max(0, gw - size.Width - pad);
            y = gy + Math.Max(0, gh - size.Height - pad);
        }

        // PassesClicks equal to edit means the state is wrong for the mode; any pending drag is
        // dropped before switching.
        if (surface.PassesClicks == _inputEdit)
        {
            OverlayPadPrefs.Drag.Cancel();
            surface.SetClickThrough(!_inputEdit);
        }

        OverlayPadView view = PadView();
        // The stamp joins the view's own stamp with position and size, so a move alone also
        // triggers a repaint.
        string stamp = OverlayInputChip.StampPad(view, scale) + "|" + x + ":" + y + ":" + size.Width + ":" + size.Height;
        if (stamp == _padStamp && surface.IsShown) return;
        // When the card is not shown, _padFade.Snap() runs before its opacity is read below.
        if (!surface.IsShown) _padFade.Snap();
        _padStamp = stamp;

        int w = size.Width;
        int h = size.Height;
        surface.ResetOpacity(_padFade.Current);
        surface.Place(x, y, w, h);
        surface.PaintCustom((callback, accent) =>
            OverlayInputChip.DrawPad(callback, w, h, accent, view, scale));
        EnsureChipFade();
    }

    /// <summary>
    /// The edit flag is part of the view, so entering or leaving edit mode changes the stamp and
    /// redraws the card.
    /// </summary>
    private static OverlayPadView PadView()
    {
        int slot = OverlayPadPrefs.Slot;
        return new OverlayPadView(OverlayPadListener.State, OverlayInputPrefs.Style,
            OverlayInputPrefs.Plate, _inputEdit, OverlayInputPrefs.KeyFill,
            OverlayInputPrefs.KeyFillOpacity, PadNoneText(), PadSlotText(slot));
    }

    internal static string PadNoneText() => LangExtension.Get("overlay_pad_none", "No controller");

    /// <summary>
    /// A slot of 0 or more is shown 1-based, so slot 0 reads as controller 1; a negative slot shows
    /// the automatic hint.
    /// </summary>
    internal static string PadSlotText(int slot)
    {
        if (slot >= 0) return string.Format(LangExtension.Get("overlay_pad_slot_n", "Controller {0}"), slot + 1);
        return LangExtension.Get("overlay_pad_slot_auto_hint", "Auto: first connected controller");
    }

    /// <summary>
    /// Repaints contents in place at the surface's current X and Y without placing it. It stops
    /// when the card is unwanted, hidden, not yet sized, or being dragged or resized.
    /// </summary>
    private static void RepaintPad()
    {
        OverlayLayeredSurface? surface = _pad;
        if (!PadWanted || surface == null || !surface.IsShown || _padW <= 0
            || OverlayPadPrefs.Drag.Active || _padResize.Active) return;
        int w = _padW, h = _padH, scale = OverlayPadPrefs.Scale;
        var view = PadView();
        string stamp = OverlayInputChip.StampPad(view, scale) + "|" + surface.X + ":" + surface.Y + ":" + w + ":" + h;
        if (stamp == _padStamp) return;
        _padStamp = stamp;
        surface.PaintCustom((callback, accent) =>
            OverlayInputChip.DrawPad(callback, w, h, accent, view, scale));
    }

    private static void OnPadMouse(OverlayMouse kind, int sx, int sy)
    {
        OverlayLayeredSurface? surface = _pad;
        // Ignored outside edit mode or when the target rectangle can't be read; px and py are the
        // point in card-local pixels.
        if (surface == null || !_inputEdit || !TryTargetRect(out int gx, out int gy, out int gw, out int gh)) return;
        OverlayChipDrag drag = OverlayPadPrefs.Drag;
        int px = sx - surface.X, py = sy - surface.Y;
        switch (kind)
        {
            case OverlayMouse.Right: ShowChipMenu(sx, sy, "pad"); return;
            case OverlayMouse.Down:
                // A press on the resize grip starts a resize anchored at the card's current top
                // left and returns, so no drag begins.
                if (OverlayChipResize.Hit(_padW, _padH, px, py))
                {
                    _padResize.Begin(sx, OverlayPadPrefs.Scale, _padW, surface.X, surface.Y);
                    surface.CursorId = ChipResizeCursor;
                    return;
                }

                drag.Begin(sx, sy, surface.X, surface.Y);
                surface.CursorId = ChipMoveCursor;
                break;
            case OverlayMouse.Move:
                if (_padResize.Active)
                {
                    ApplyPadScale(sx, gx, gy, gw, gh);
                    return;
                }

                if (drag.Active)
                {
                    // Track works out the new top left from the target rectangle and card size,
                    // and the surface only moves without repainting.
                    drag.Track(sx, sy, gx, gy, gw, gh, _padW, _padH, out int nx, out int ny);
                    surface.MoveTo(nx, ny);
                    break;
                }

                // Hovering only switches the cursor between move and resize depending on whether
                // the point is over the grip.
                surface.CursorId = OverlayChipResize.Hit(_padW, _padH, px, py) ? ChipResizeCursor : ChipMoveCursor;
                break;
            case OverlayMouse.Up:
            case OverlayMouse.Lost:
                // On release or capture loss a resize saves the final scale, records the card's
                // position, clears the stamp and lays everything out again.
                if (_padResize.Active)
                {
                    OverlayPadPrefs.Scale = _padResize.Track(sx);
                    _padResize.End();
                    drag.Commit(surface.X, surface.Y, gx, gy, gw, gh, _padW, _padH);
                    _padStamp = "";
                    PlaceAndPaint();
                }

                // Ends a move by saving the current position; clearing the stamp makes the next
                // layout repaint.
                if (drag.Active)
                {
                    drag.End(surface.X, surface.Y, gx, gy, gw, gh, _padW, _padH);
                    _padStamp = "";
                }
                break;
        }
    }

    /// <summary>
    /// Live resize: the scale follows the pointer, and the card is remeasured and repainted on each
    /// move without saving anything.
    /// </summary>
    private static void ApplyPadScale(int sx, int gx, int gy, int gw, int gh)
    {
        OverlayLayeredSurface? surface = _pad;
        if (surface == null) return;
        int scale = _padResize.Track(sx);
        Size size = OverlayInputChip.MeasurePad(scale);
        int w = size.Width, h = size.Height;
        // The pinned top left is kept inside the target. Math.Max keeps the clamp range valid when
        // the card is wider than the target, and then it sits at gx.
        int x = Math.Clamp(_padResize.PinX, gx, Math.Max(gx, gx + gw - w));
        int y = Math.Clamp(_padResize.PinY, gy, Math.Max(gy, gy + gh - h));
        _padW = w;
        _padH = h;
        surface.CursorId = ChipResizeCursor;
        surface.Place(x, y, w, h);
        OverlayPadView view = PadView();
        // Cleared so the next ShowPad, once the resize ends, repaints rather than trusting a stamp
        // from before the resize.
        _padStamp = "";
        surface.PaintCustom((callback, accent) =>
            OverlayInputChip.DrawPad(callback, w, h, accent, view, scale));
    }

    /// <summary>Wakes the input card for the next slide out.</summary>
    private static void SnapPadFade()
    {
        _padFade.Snap();
        _padStamp = "";
    }

    /// <summary>Edit-mode arrow keys move the input card off the shared queue.</summary>
    private static void StagePadNudge(int dx, int dy)
    {
        OverlayLayeredSurface? surface = _pad;
        if (surface == null || !surface.IsShown || _padW <= 0 || OverlayPadPrefs.Drag.Active) return;
        // StageNudge reports the window handle and new spot, which AddMove queues; nothing moves
        // if it returns false.
        if (surface.StageNudge(dx, dy, out IntPtr handle, out int x, out int y)) AddMove(handle, x, y);
    }

    /// <summary>
    /// Cancels any drag so a hidden card can't finish a move later.
    /// </summary>
    private static void HidePad()
    {
        _padStamp = "";
        OverlayPadPrefs.Drag.Cancel();
        try { _pad?.Hide(); }
        catch { }
    }

    private static void TearDownPad()
    {
        try { _pad?.Dispose(); }
        catch { }
        _pad = null;
        _padStamp = "";
        // Turns off HUD listening in the controller listener as well as dropping the surface.
        OverlayPadListener.SetHud(false);
    }

    private static void SyncPins()
    {
        // Recomputed on every sync; all stamps are cleared so each visible pin repaints on the
        // next layout.
        _pinsOn = IsPro() && OverlayModuleIgnore.Live("pins", OverlayPinPrefs.Enabled);
        _pinStamps.Clear();
        if (!_pinsHooked)
        {
            _pinsHooked = true;
            // Subscribed once. The handler queues onto the UI thread and relays out only when the
            // overlay is started and wants watching.
            OverlayPinPrefs.Changed += () => UiDispatcher.Enqueue(() =>
            {
                _pinStamps.Clear();
                if (_started && WantsWatch()) PlaceAndPaint();
            });
        }

        if (!_pinsOn) TearDownPins();
    }

    /// <summary>Keyboard pin hotkeys register only with a live pins module (Pro).</summary>
    private static void BindPinHotkeys()
    {
        // Same gate as SyncPins, so no hotkey is registered while the pins module is off.
        if (!IsPro() || !OverlayModuleIgnore.Live("pins", OverlayPinPrefs.Enabled)) return;
        AddPinKey("LanneRen.PinsToggle", PinToggleHotkeyId, OverlayPinPrefs.ToggleKey, "Alt+O",
            () => OverlayPinPrefs.Hidden = !OverlayPinPrefs.Hidden);
        AddPinKey("LanneRen.PinsPreset", PinPresetHotkeyId, OverlayPinPrefs.PresetKey, "Alt+Shift+O",
            () => OverlayPinPrefs.NextPreset());
    }

    private static void AddPinKey(string className, int id, string stored, string fallback, Action pressed)
    {
        // Start may return null, and such keys are not kept; the fallback string is passed
        // alongside the stored combination.
        var key = OverlayHotkeyCombo.Start(className, id, stored, fallback, pressed);
        if (key != null) _pinKeys.Add(key);
    }

    private static void DisposePinHotkeys()
    {
        // Each key is disposed on its own so that one failure doesn't leave the rest registered.
        foreach (var key in _pinKeys)
        {
            try { key.Dispose(); }
            catch { }
        }
        _pinKeys.Clear();
    }

    /// <summary>
    /// Places, repaints or hides one surface per pin, then hides surfaces whose pins produced
    /// nothing this pass.
    /// </summary>
    private static void ShowPins(int gx, int gy, int gw, int gh, bool showHud)
    {
        if (!showHud || !_pinsOn)
        {
            HidePins();
            return;
        }

        bool edit = _menuOpen && !ProSeekRunner.IsRunning;
        // On a mode switch any drag or resize is abandoned and all stamps cleared, so every pin
        // redraws with or without its edit chrome.
        if (_pinEdit != edit)
        {
            _pinEdit = edit;
            _pinDragId = "";
            _pinResizeId = "";
            _pinResizeKind = PinResizeKind.None;
            _pinStamps.Clear();
        }
        HashSet<string> alive = [];
        foreach (OverlayPin pin in OverlayPinPrefs.Pins)
        {
            // The global Hidden flag hides pins only outside edit mode, so they stay reachable
            // while editing.
            if (!pin.Visible || (OverlayPinPrefs.Hidden && !edit)) continue;
            Bitmap? image = PinImage(pin);
            // Pins whose image can't load, or is empty, are skipped and so never enter alive,
            // which hides their surface below.
            if (image == null || image.Width < 1 || image.Height < 1) continue;
            PinBox(pin, image, gx, gy, gw, gh, out int x, out int y, out int w, out int h);
            if (w < FadeFrameMs || h < FadeFrameMs) continue;
            alive.Add(pin.Id);
            if (!_pins.TryGetValue(pin.Id, out OverlayLayeredSurface? surface))
            {
                // Copied into a local so the mouse callback keeps this pin's id.
                string id = pin.Id;
                surface = new OverlayLayeredSurface("pin." + id);
                surface.MouseInput = (kind, sx, sy, delta) => OnPinMouse(id, kind, sx, sy, delta);
                surface.CursorId = ChipMoveCursor;
                _pins[pin.Id] = surface;
                _pinStamps.Remove(pin.Id);
            }
            // The pin under a drag or resize is left to the mouse handler for this pass.
            if (_pinDragId == pin.Id || _pinResizeId == pin.Id) continue;
            if (surface.PassesClicks == edit) surface.SetClickThrough(!edit);
            string file = OverlayPinPrefs.ShownFile(pin);
            bool png = file.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
            // The stamp covers file, box, opacity, edit state, PNG handling and aspect mode, which
            // are all the inputs DrawPin uses apart from the accent.
            string stamp = file + "|" + x + ":" + y + ":" + w + ":" + h + "|" + pin.Opacity + "|" + edit + "|" + png + "|" + (pin.KeepAspect ? "1" : "0");
            if (_pinStamps.TryGetValue(pin.Id, out string? drawn) && drawn == stamp && surface.IsShown) continue;
            _pinStamps[pin.Id] = stamp;
            surface.ResetOpacity((byte)Math.Clamp((int)Math.Round(pin.Opacity * 2.55), 0, 255));
            surface.Place(x, y, w, h);
            string showName = pin.Name;
            bool free = !pin.KeepAspect;
            surface.PaintCustom((callback, accent) =>
                DrawPin(callback, image, w, h, edit, showName, accent, png, free));
        }

        // Surfaces are hidden, not disposed, and their stamps are removed so they repaint if they
        // return.
        foreach ((string id, OverlayLayeredSurface surface) in _pins)
            if (!alive.Contains(id))
            {
                try { surface.Hide(); }
                catch { }
                _pinStamps.Remove(id);
            }
        DropStalePins();
    }

    /// <summary>
    /// Negative X or Y means the pin has no saved spot, and it then starts FadeFrameMs pixels in
    /// from the target's top left.
    /// </summary>
    private static void PinBox(OverlayPin pin, Bitmap image, int gx, int gy, int gw, int gh, out int x, out int y, out int w, out int h)
    {
        MeasurePin(pin, image, gw, gh, pin.Size, pin.SizeY, out w, out h);
        if (pin.X >= 0 && pin.Y >= 0)
            OverlayChipDrag.Place(pin.X, pin.Y, gx, gy, gw, gh, w, h, out x, out y);
        else
        {
            x = gx + FadeFrameMs;
            y = gy + FadeFrameMs;
        }
    }

    /// <summary>Target-height scale for the width, height for the aspect ratio.</summary>
    private static void MeasurePin(OverlayPin pin, Bitmap image, int gw, int gh, int size, int sizeY, out int w, out int h)
    {
        // Size is a percent of target height used as the width: size 20 on a 1000 px target gives
        // 200 px.
        w = Math.Max(1, (int)Math.Round(gh * (double)size / 100));
        if (pin.KeepAspect)
        {
            // Height follows the image ratio, then both sides shrink by one factor to fit within
            // the target less 8 px and never grow.
            double ratio = (double)image.Height / Math.Max(1, image.Width);
            h = Math.Max(1, (int)Math.Round(w * ratio));
            // For example size 60 on a 1920x1000 target with a 100x200 image gives 600x1200, and
            // fit scales it by 992/1200 to about 496x992.
            double fit = Math.Min(1, Math.Min((double)(gw - 8) / Math.Max(1, w), (double)(gh - 8) / Math.Max(1, h)));
            w = Math.Max(1, (int)(w * fit));
            h = Math.Max(1, (int)(h * fit));
            return;
        }
        // A free box uses SizeY as its height percent once it is 8 or more; otherwise it takes it
        // from the image ratio, so size 20 with a 400x300 image gives 15.
        int snap = sizeY >= 8 ? sizeY : (int)Math.Round(size * (double)image.Height / Math.Max(1, image.Width));
        h = Math.Max(1, (int)Math.Round(gh * (double)snap / 100));
        // Each axis is clamped on its own, so a free box can lose its proportions at the target
        // edge.
        w = Math.Clamp(w, 1, Math.Max(1, gw - 8));
        h = Math.Clamp(h, 1, Math.Max(1, gh - 8));
    }

    /// <summary>
    /// PNGs are drawn across the whole box unclipped; other images are clipped to a rounded
    /// rectangle. Edit mode adds the grip, edge ticks for free boxes and, on other images, a dashed
    /// rim and name tag.
    /// </summary>
    private static void DrawPin(Graphics g, Bitmap image, int w, int h, bool edit, string name, Color accent, bool png, bool free = false)
    {
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        if (png)
        {
            g.DrawImage(image, new Rectangle(0, 0, w, h));
            if (!edit) return;
            OverlayChipResize.DrawGrip(g, w, h, accent);
            if (free) DrawPinEdges(g, w, h, accent);
            return;
        }
        // Corner radius is a sixth of the shorter side, capped at 10 px.
        using var rim = PinShape(0.5f, 0.5f, w - 1.5f, h - 1.5f, MathF.Min(10f, MathF.Min(w, h) / 6f));
        g.SetClip(rim);
        g.DrawImage(image, new Rectangle(0, 0, w, h));
        g.ResetClip();
        if (!edit)
        {
            using var faintPen = new Pen(Color.FromArgb(40, 255, 255, 255), 1f);
            g.DrawPath(faintPen, rim);
            return;
        }
        using var pen = new Pen(Color.FromArgb(230, accent.R, accent.G, accent.B), 2f) { DashPattern = [4f, 3f] };
        g.DrawPath(pen, rim);
        OverlayChipResize.DrawGrip(g, w, h, accent);
        if (free) DrawPinEdges(g, w, h, accent);
        // The name tag is drawn only when a name exists and the box is at least 90 px wide.
        if (string.IsNullOrWhiteSpace(name) || w < 90) return;
        using var font = new Font("Segoe UI Semibold", 11f, FontStyle.Regular, GraphicsUnit.Pixel);
        SizeF label = g.MeasureString(name, font);
        // The capsule fits the measured text plus padding but never runs wider than the box less
        // FadeFrameMs.
        float tag = Math.Min(w - FadeFrameMs, label.Width + 14f);
        using (var capsule = PinShape(8f, 8f, tag, 20f, 6f))
        using (var cap = new SolidBrush(Color.FromArgb(220, 16, 18, 20)))
            g.FillPath(cap, capsule);
        using var ink = new SolidBrush(Color.FromArgb(255, 236, 238, 236));
        g.DrawString(name, font, ink, new RectangleF(15f, 10f, tag - 12f, 16f),
            new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter });
    }

    /// <summary>Ticks on the right and bottom edge, where a tall free box scales.</summary>
    private static void DrawPinEdges(Graphics g, int w, int h, Color accent)
    {
        // Each tick is 0.56 grip long, centred on the right and bottom edges and set 5 px inside
        // them.
        int grip = OverlayChipResize.Grip(w, h);
        using var pen = new Pen(Color.FromArgb(230, accent.R, accent.G, accent.B), 1.7f)
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round
        };

        float rightY = h * 0.5f, rightX = w - 5f;
        g.DrawLine(pen, rightX, rightY - grip * 0.28f, rightX, rightY + grip * 0.28f);
        float bottomX = w * 0.5f, bottomY = h - 5f;
        g.DrawLine(pen, bottomX - grip * 0.28f, bottomY, bottomX + grip * 0.28f, bottomY);
    }

    /// <summary>
    /// Builds a rounded rectangle clockwise from the top left corner arc.
    /// </summary>
    private static System.Drawing.Drawing2D.GraphicsPath PinShape(float x, float y, float w, float h, float r)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        // The radius is held between 0.5 and half the shorter side, so the arcs never overlap even
        // on thin boxes.
        r = Math.Max(0.5f, Math.Min(r, Math.Min(w, h) / 2f));
        float d = r * 2f;
        path.AddArc(x, y, d, d, 180f, 90f);
        path.AddArc(x + w - d, y, d, d, 270f, 90f);
        path.AddArc(x + w - d, y + h - d, d, d, 0f, 90f);
        path.AddArc(x, y + h - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    /// <summary>Distance dragged by the corner handle (the aspect ratio holds with it).</summary>
    private static int PinScaleAt(int sx, int gh)
        => Math.Clamp((int)Math.Round(Math.Max(32, _pinResizeW + (sx - _pinResizeX)) * 100.0 / Math.Max(1, gh)), 8, 90);

    /// <summary>The picture refits while the grip is held; nothing is saved yet.</summary>
    private static void ApplyPinScale(string id, OverlayLayeredSurface surface, int sx, int sy, int gx, int gy, int gw, int gh)
    {
        OverlayPin? pin = null;
        // Looks up the pin by id; a missing pin or unloadable image ends the live resize step
        // without drawing.
        foreach (OverlayPin p in OverlayPinPrefs.Pins) if (p.Id == id) { pin = p; break; }
        Bitmap? image = pin == null ? null : PinImage(pin);
        if (image == null || image.Width < 1 || pin == null) return;
        int size, sizeY;
        // Aspect-locked pins take only the corner's horizontal drag, and their SizeY stays
        // unchanged.
        if (pin.KeepAspect)
        {
            size = PinScaleAt(sx, gh);
            sizeY = pin.SizeY;
        }
        else PinFreeSize(sx, sy, gh, out size, out sizeY);
        MeasurePin(pin, image, gw, gh, size, sizeY, out int w, out int h);
        // The live box never shrinks below FadeFrameMs on either side.
        w = Math.Max(FadeFrameMs, w);
        h = Math.Max(FadeFrameMs, h);
        // The top left stays where the resize began, clamped inside the target, so the box grows
        // right and down.
        int x = Math.Clamp(_pinPinX, gx, Math.Max(gx, gx + gw - w));
        int y = Math.Clamp(_pinPinY, gy, Math.Max(gy, gy + gh - h));
        surface.CursorId = PinCursor(_pinResizeKind);
        surface.Place(x, y, w, h);
        string name = pin.Name;
        bool png = OverlayPinPrefs.ShownFile(pin).EndsWith(".png", StringComparison.OrdinalIgnoreCase);
        surface.PaintCustom((callback, accent) =>
            DrawPin(callback, image, w, h, true, name, accent, png));
    }

    /// <summary>Which resize handle a point sits on; aspect-locked boxes only have the corner.</summary>
    private static PinResizeKind PinResizeHit(bool keepAspect, int w, int h, int x, int y)
    {
        // The corner grip is tested first and applies to every pin. Edge handles exist only on
        // free boxes at least 28 px each way, with the width edge winning where the two overlap.
        if (OverlayChipResize.Hit(w, h, x, y)) return PinResizeKind.Corner;
        if (keepAspect || w < 28 || h < 28 || x < 0 || y < 0 || x >= w || y >= h) return PinResizeKind.None;
        int grip = OverlayChipResize.Grip(w, h);
        if (x >= w - grip) return PinResizeKind.Width;
        if (y >= h - grip) return PinResizeKind.Height;
        return PinResizeKind.None;
    }

    private static int PinCursor(PinResizeKind kind) => kind switch
    {
        PinResizeKind.Width => PinCursorWe,
        PinResizeKind.Height => PinCursorNs,
        _ => ChipResizeCursor
    };

    /// <summary>Free pins move a chosen axis; frozen pins only read the corner drag.</summary>
    private static void PinFreeSize(int sx, int sy, int gh, out int size, out int sizeY)
    {
        // A Height drag keeps the starting width and a Width drag keeps the starting height, while
        // a corner drag changes both, each at least 32 px.
        int w = _pinResizeKind == PinResizeKind.Height ? _pinResizeW : Math.Max(32, _pinResizeW + (sx - _pinResizeX));
        int h = _pinResizeKind == PinResizeKind.Width ? _pinResizeH : Math.Max(32, _pinResizeH + (sy - _pinResizeY));
        // Both results are percents of target height clamped to 8–90: 1000 px high, 200 px wide
        // plus a 50 px drag gives 25.
        size = Math.Clamp((int)Math.Round(w * 100.0 / Math.Max(1, gh)), 8, 90);
        sizeY = Math.Clamp((int)Math.Round(h * 100.0 / Math.Max(1, gh)), 8, 90);
    }

    private static void OnPinMouse(string id, OverlayMouse kind, int sx, int sy, int delta)
    {
        // Pins react only in edit mode and only while their surface and preference entry both
        // exist.
        if (!_pinEdit || !_pins.TryGetValue(id, out OverlayLayeredSurface? surface)) return;
        if (!TryTargetRect(out int gx, out int gy, out int gw, out int gh)) return;
        OverlayPin? pin = OverlayPinPrefs.Find(id);
        if (pin == null) return;
        int px = sx - surface.X, py = sy - surface.Y;
        switch (kind)
        {
            case OverlayMouse.Right: ShowChipMenu(sx, sy, "pins", id); return;
            case OverlayMouse.Down:
                // A press on a handle records the start point, box size and top left for the
                // resize helpers; anywhere else starts a move.
                PinResizeKind hit = PinResizeHit(pin.KeepAspect, surface.Width, surface.Height, px, py);
                if (hit != PinResizeKind.None)
                {
                    _pinResizeId = id;
                    _pinResizeKind = hit;
                    _pinResizeX = sx;
                    _pinResizeY = sy;
                    _pinResizeW = surface.Width;
                    _pinResizeH = surface.Height;
                    _pinPinX = surface.X;
                    _pinPinY = surface.Y;
                    surface.CursorId = PinCursor(hit);
                    return;
                }
                _pinDragId = id;
                // The grab offset keeps the point under the pointer fixed while dragging.
                _pinGrabX = sx - surface.X;
                _pinGrabY = sy - surface.Y;
                surface.CursorId = ChipMoveCursor;
                break;
            case OverlayMouse.Move:
                if (_pinResizeId == id)
                {
                    ApplyPinScale(id, surface, sx, sy, gx, gy, gw, gh);
                    break;
                }

                if (_pinDragId == id)
                {
                    // The pin is clamped inside the target, and Math.Max keeps the range valid for
                    // a pin larger than the target.
                    int nx = Math.Clamp(sx - _pinGrabX, gx, Math.Max(gx, gx + gw - surface.Width));
                    int ny = Math.Clamp(sy - _pinGrabY, gy, Math.Max(gy, gy + gh - surface.Height));
                    surface.MoveTo(nx, ny);
                    break;
                }

                PinResizeKind over = PinResizeHit(pin.KeepAspect, surface.Width, surface.Height, px, py);
                surface.CursorId = over == PinResizeKind.None ? ChipMoveCursor : PinCursor(over);
                break;
            case OverlayMouse.Up:
            case OverlayMouse.Lost:
                if (_pinResizeId == id)
                {
                    int fs, fy;
                    bool aspect = pin.KeepAspect;
                    // Aspect pins save SizeY as 0, which MeasurePin ignores for them; free pins
                    // save both percents.
                    fs = aspect ? PinScaleAt(sx, gh) : 0;
                    fy = 0;
                    if (!aspect) PinFreeSize(sx, sy, gh, out fs, out fy);
                    _pinResizeId = "";
                    _pinResizeKind = PinResizeKind.None;
                    int rw = surface.Width, rh = surface.Height;
                    // Position is saved as a fraction of the free space: 1000 px target, 200 px
                    // pin, 400 px in gives 0.5, and 0 when the pin fills that axis.
                    double rx = gw > rw ? (surface.X - gx) / (double)(gw - rw) : 0;
                    double ry = gh > rh ? (surface.Y - gy) / (double)(gh - rh) : 0;
                    OverlayPinPrefs.Update(id, p =>
                    {
                        p.Size = fs;
                        p.SizeY = fy;
                        p.X = rx;
                        p.Y = ry;
                    }, true);
                    // Dropping the stamp makes the next ShowPins repaint this pin at its saved
                    // size.
                    _pinStamps.Remove(id);
                    break;
                }

                // A release on a pin that isn't being dragged changes nothing.
                if (_pinDragId != id) break;
                _pinDragId = "";
                int dragW = surface.Width, dragH = surface.Height;
                double dx = gw > dragW ? (surface.X - gx) / (double)(gw - dragW) : 0;
                double dy = gh > dragH ? (surface.Y - gy) / (double)(gh - dragH) : 0;
                OverlayPinPrefs.Update(id, p => { p.X = dx; p.Y = dy; }, true);
                break;
            case OverlayMouse.Wheel:
                // Each wheel notch moves the size by 2 percent within 8–90 and leaves SizeY as it
                // is.
                int step = delta > 0 ? 2 : -2;
                OverlayPinPrefs.Update(id, p => p.Size = Math.Clamp(p.Size + step, 8, 90), true);
                break;
        }
    }

    private static Bitmap? PinImage(OverlayPin pin)
    {
        string file = OverlayPinPrefs.ShownFile(pin);
        // The cached bitmap is reused while the pin shows the same file, and a different file
        // reloads it.
        if (_pinImages.TryGetValue(pin.Id, out var cached) && cached.File == file) return cached.Bitmap;
        try
        {
            // Image.FromStream needs its stream kept open for the image's lifetime. Reading the
            // bytes into memory and copying to a new Bitmap lets both stream and source be
            // disposed here.
            using var stream = new MemoryStream(File.ReadAllBytes(file));
            using Image source = Image.FromStream(stream);
            var copy = new Bitmap(source);
            // The old bitmap is disposed only after the new one loaded.
            if (_pinImages.TryGetValue(pin.Id, out var old)) old.Bitmap.Dispose();
            _pinImages[pin.Id] = (file, copy);
            return copy;
        }
        catch
        {
            // A failed load returns null and leaves any earlier cache entry untouched, so the pin
            // is skipped for this pass.
            return null;
        }
    }
}
