/*
 * Event handlers for a floating overlay settings window. Each slider, switch or button writes one
 * preference through OverlayPrefs or OverlayLookPrefs and then asks OverlayHudService to redraw.
 * The _syncing flag makes these handlers return early while code itself sets control values.
 * Dragging and edge or corner resizing work in screen pixels: a press records the start state and
 * captures the pointer, moves apply the total offset from that start, and the release frees the
 * capture and saves the box. The box is kept inside the game rectangle in _gameX, _gameY, _gameW
 * and _gameH and is stored relative to it, one entry per pane.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Core.Compat;
using Application = Microsoft.UI.Xaml.Application;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using Thickness = Microsoft.UI.Xaml.Thickness;
using TextAlignment = Microsoft.UI.Xaml.TextAlignment;
using Slider = Microsoft.UI.Xaml.Controls.Slider;
using ComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;
using Border = Microsoft.UI.Xaml.Controls.Border;
using StackPanel = Microsoft.UI.Xaml.Controls.StackPanel;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;

namespace lanneren.Engine.Windows;

public sealed partial class OverlayMenuWindow
{
    private void HudSize_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // The label reads app.OverlayHudScale back after the save instead of using the slider
        // value, so it shows whatever value the app ends up holding.
        if (_syncing || App.Current is not { } app) return;
        // The cast truncates, so a slider value of 87.6 is saved as 87.
        int value = (int)HudSizeSlider.Value;
        lanneren.Services.OverlayPrefs.SaveInt(app, "OverlayHudScale", value);
        HudSizeLabel.Text = LangExtension.Get("overlay_hud_size", "Size") + "  " + app.OverlayHudScale + "%";
        lanneren.Services.OverlayHudService.RefreshLook();
    }
    private void HudOpacity_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || App.Current is not { } app) return;
        lanneren.Services.OverlayPrefs.SaveInt(app, "OverlayHudOpacity", (int)HudOpacitySlider.Value);
        HudOpacityLabel.Text = LangExtension.Get("overlay_hud_opacity", "Opacity") + "  " + app.OverlayHudOpacity + "%";
        lanneren.Services.OverlayHudService.RefreshLook();
    }
    private void HudHoverOpacity_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || App.Current is not { } app) return;
        lanneren.Services.OverlayPrefs.SaveInt(app, "OverlayHudHoverOpacity", (int)HudHoverOpacitySlider.Value);
        HudHoverOpacityLabel.Text = LangExtension.Get("overlay_hud_hover_opacity", "Opacity on hover") + "  " + app.OverlayHudHoverOpacity + "%";
        lanneren.Services.OverlayHudService.RefreshLook();
    }
    private void HudRadius_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // Radius and Gap are set through static OverlayLookPrefs properties and need no App
        // instance, so only _syncing is checked, and the label shows the slider integer directly.
        if (_syncing) return;
        int v = (int)HudRadiusSlider.Value;
        lanneren.Services.OverlayLookPrefs.Radius = v;
        HudRadiusLabel.Text = LangExtension.Get("overlay_hud_radius", "Corner") + "  " + v;
        lanneren.Services.OverlayHudService.RefreshLook();
    }
    private void HudGap_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_syncing) return;
        int v = (int)HudGapSlider.Value;
        lanneren.Services.OverlayLookPrefs.Gap = v;
        HudGapLabel.Text = LangExtension.Get("overlay_hud_gap", "Spacing") + "  " + v;
        lanneren.Services.OverlayHudService.RefreshLook();
    }

    // Position grid: 0 = TL top-left, 4 = TC top-center, 1 = TR, 2 = BL, 5 = BC, 3 = BR.
    private void MarkPos(int anchor)
    {
        // The anchor codes do not follow the visual order: the top row is 0, 4, 1 and the bottom
        // row is 2, 5, 3. Any other value passes false for all six buttons.
        MarkChoice(PosTl, anchor == 0);
        MarkChoice(PosTc, anchor == 4);
        MarkChoice(PosTr, anchor == 1);
        MarkChoice(PosBl, anchor == 2);
        MarkChoice(PosBc, anchor == 5);
        MarkChoice(PosBr, anchor == 3);
    }

    private void CustomColor_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is not FrameworkElement f) return;
        // The button Tag names which color is being picked, and a missing Tag falls back to
        // "fill".
        lanneren.Services.OverlayColorPick.Show(f, f.Tag as string ?? "fill", null);
    }

    // Window drag: read resting pos, fall back to the AppWindow position.
    private void Drag_PointerPressed(object sender, global::Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // A press on a Button, or on anything inside one, does not start a drag, so header buttons
        // still get their clicks.
        if (IsFromButton(e.OriginalSource as DependencyObject)) return;
        if (!ScreenPos(e, out _dragCursor.X, out _dragCursor.Y)) return;
        // The window origin comes from the DWM helper first and from AppWindow.Position only if
        // that read fails.
        if (!lanneren.Core.Compat.WindowDwmHelper.ReadOrigin(this, out int ox, out int oy))
        {
            var pos = AppWindow.Position;
            ox = pos.X;
            oy = pos.Y;
        }
        _dragWin = new global::Windows.Graphics.PointInt32(ox, oy);
        // The slide target starts at the origin, so a release with no move sends the window back
        // to where it already was.
        _slideX = ox;
        _slideY = oy;
        // The element that takes the capture is stored so the release frees the same one. It falls
        // back to DragChrome when the sender is not a UIElement.
        _dragCapture = sender as UIElement ?? DragChrome;
        _drag = true;
        _dragCapture.CapturePointer(e.Pointer);
    }

    private bool ScreenPos(global::Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e, out int x, out int y)
    {
        // If PointerScreen cannot give screen coordinates, they are built from the client origin
        // plus the pointer position. ClientToScreen on a zero POINT returns that origin in screen
        // pixels.
        if (PointerScreen.Get(e, out x, out y)) return true;
        var pt = new POINT();
        if (!ClientToScreen(Hwnd, ref pt)) return false;
        var pos = e.GetCurrentPoint(null).Position;
        // Pointer positions are in scaled units, so they are multiplied by the rasterization
        // scale. A missing or non-positive scale counts as 1.0. Example: client origin (100,200),
        // pointer (50,10), scale 1.5 gives (175,215).
        double dpi = Root.XamlRoot?.RasterizationScale is > 0 and var d ? d : 1.0;
        x = pt.X + (int)Math.Round(pos.X * dpi);
        y = pt.Y + (int)Math.Round(pos.Y * dpi);
        return true;
    }

    private void Drag_PointerMoved(object sender, global::Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!_drag || !ScreenPos(e, out int x, out int y)) return;
        // The target is the start origin plus the total cursor offset since the press. Example:
        // origin (400,300), cursor moved from (500,320) to (530,310), target (430,290).
        MoveInside(_dragWin.X + (x - _dragCursor.X), _dragWin.Y + (y - _dragCursor.Y));
    }

    // Resize: min 280x240.
    private void Grip_Entered(object sender, global::Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        => ApplyEdgeCursor(ResizeGrip, ResizeEdge.Right | ResizeEdge.Bottom);

    // Press: anchor the opposite edge / corner.
    private void Resize_Pressed(object sender, global::Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
        => BeginResize(e, ResizeEdge.Right | ResizeEdge.Bottom, ResizeGrip);

    // Drag: stretch away from the anchor (corner grip).
    private void Resize_Moved(object sender, global::Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // The cursor is read in screen coordinates with GetCursorPos. A position relative to an
        // element would shift as the window moves when a left or top edge is dragged.
        if (!_resize || !GetCursorPos(out POINT now)) return;
        ApplyResize(now);
    }

    private void Edge_Pressed(object sender, global::Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Presses on buttons or on the drag header are left alone. A resize starts only when the
        // pointer sits in the 10 px border band found by HitEdge.
        if (IsFromButton(e.OriginalSource as DependencyObject)) return;
        if (IsInsideDrag(e.OriginalSource as DependencyObject)) return; // drag chrome owns live pointer
        var hit = HitEdge(e);
        if (hit == ResizeEdge.None) return;
        BeginResize(e, hit, SheetFrame);
    }

    private void Edge_Moved(object sender, global::Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Once a resize is under way, every move is forwarded to it, whichever edge the pointer is
        // over now.
        if (_resize)
        {
            Resize_Moved(sender, e);
            return;
        }

        if (IsInsideDrag(e.OriginalSource as DependencyObject))
        {
            UiCursor.Clear(SheetFrame);
            return;
        }

        // When not resizing, the cursor follows the edge under the pointer, and no edge clears it.
        ApplyEdgeCursor(SheetFrame, HitEdge(e));
    }

    private void Edge_Exited(object sender, global::Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // During a resize the sizing cursor stays set even after the pointer leaves the frame.
        if (!_resize) UiCursor.Clear(SheetFrame);
    }

    private void BeginResize(global::Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e, ResizeEdge edge, UIElement capture)
    {
        // If the cursor position cannot be read, no resize starts and the event is not marked
        // handled.
        if (!GetCursorPos(out _resizeCursor)) return;
        _edge = edge;
        _resize = true;
        var pos = AppWindow.Position;
        // The window rectangle at the press is kept. ApplyResize always works from this snapshot
        // plus the total cursor offset, never step by step.
        _resizeX = pos.X; _resizeY = pos.Y;
        _resizeW = AppWindow.Size.Width; _resizeH = AppWindow.Size.Height;
        ApplyEdgeCursor(capture, edge);
        capture.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void ApplyResize(POINT now)
    {
        // Right and bottom edges grow by the offset. Left and top edges move the origin by the
        // offset and shrink the size by the same amount, so the opposite edge stays put. Example:
        // left edge, x=500, w=400, dx=-50 gives x=450, w=450, and the right edge stays at 900.
        int dx = now.X - _resizeCursor.X, dy = now.Y - _resizeCursor.Y;
        int x = _resizeX, y = _resizeY, w = _resizeW, h = _resizeH;

        if ((_edge & ResizeEdge.Right) != 0) w = _resizeW + dx;
        if ((_edge & ResizeEdge.Bottom) != 0) h = _resizeH + dy;
        if ((_edge & ResizeEdge.Left) != 0) { w = _resizeW - dx; x = _resizeX + dx; }
        if ((_edge & ResizeEdge.Top) != 0) { h = _resizeH - dy; y = _resizeY + dy; }

        const int minW = 280, minH = 240; // floor; content is scrollable
        // The largest size is the game size less 28 px in width and 88 px in height. If the game
        // size is unknown or very small it is 900, and it never falls below the minimum.
        int maxW = _gameW > 80 ? _gameW - 28 : 900;
        int maxH = _gameH > 120 ? _gameH - 88 : 900;
        maxW = Math.Max(minW, maxW);
        maxH = Math.Max(minH, maxH);

        // Horizontal clamp - keep the anchored side still.
        if (w < minW)
        {
            // Example: left edge, start x=500, w=400, dx=+200 gives w=200, which is below 280. So
            // w becomes 280 and x becomes 500+400-280=620, keeping the right edge at 900.
            if ((_edge & ResizeEdge.Left) != 0) x = _resizeX + _resizeW - minW;
            w = minW;
        }
        else if (w > maxW)
        {
            if ((_edge & ResizeEdge.Left) != 0) x = _resizeX + _resizeW - maxW;
            w = maxW;
        }

        // Vertical clamp - same anchor rule.
        if (h < minH)
        {
            if ((_edge & ResizeEdge.Top) != 0) y = _resizeY + _resizeH - minH;
            h = minH;
        }
        else if (h > maxH)
        {
            if ((_edge & ResizeEdge.Top) != 0) y = _resizeY + _resizeH - maxH;
            h = maxH;
        }

        // Then the box is fitted inside the game rectangle with an 8 px side margin. Overflow on
        // the left trims the width and pins x. Overflow on the right trims the width but not below
        // 280, so the window can still pass the margin when there is no room. Example: game x=0,
        // w=1920, box x=1700, w=400 gives w=max(280,212)=280.
        if (_gameW > 0)
        {
            int right = _gameX + _gameW - 8;
            int left = _gameX + 8;
            if (x < left)
            {
                w -= left - x;
                x = left;
            }
            if (x + w > right)
                w = Math.Max(minW, right - x);
        }

        if (_gameH > 0)
        {
            // Vertically the box keeps 8 px from the top of the game and 76 px from its bottom.
            // The same rule applies: trim, and never go below 240.
            int bottom = _gameY + _gameH - 76;
            int top = _gameY + 8;
            if (y < top)
            {
                h -= top - y;
                y = top;
            }
            if (y + h > bottom)
                h = Math.Max(minH, bottom - y);
        }

        // The window is moved and sized in one call, and the corners are reapplied after every
        // step.
        AppWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(x, y, w, h));
        ApplyFrameClip();
    }

    // Which edges the pointer sits on (10px inside the card border).
    private ResizeEdge HitEdge(global::Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // The position is relative to SheetFrame, tested against a 10 px band. Left is checked
        // before Right and Top before Bottom, so on a very narrow frame the left or top edge wins.
        // A frame under 20 px in either size reports no edge.
        var p = e.GetCurrentPoint(SheetFrame).Position;
        double w = SheetFrame.ActualWidth, h = SheetFrame.ActualHeight;
        if (w < 20 || h < 20) return ResizeEdge.None;

        var edge = ResizeEdge.None;
        if (p.X <= 10) edge |= ResizeEdge.Left;
        else if (p.X >= w - 10) edge |= ResizeEdge.Right;
        if (p.Y <= 10) edge |= ResizeEdge.Top;
        else if (p.Y >= h - 10) edge |= ResizeEdge.Bottom;
        return edge;
    }

    // Diagonals: top-left / bottom-right are NWSE; top-right / bottom-left are NESW.
    private static void ApplyEdgeCursor(UIElement element, ResizeEdge edge)
    {
        // Only the eight edge and corner values from HitEdge get a sizing cursor. ResizeEdge.None
        // and any other mix clear it.
        switch (edge)
        {
            case ResizeEdge.Left | ResizeEdge.Top:
            case ResizeEdge.Right | ResizeEdge.Bottom:
                UiCursor.SizeNWSE(element);
                break;
            case ResizeEdge.Right | ResizeEdge.Top:
            case ResizeEdge.Left | ResizeEdge.Bottom:
                UiCursor.SizeNESW(element);
                break;
            case ResizeEdge.Left:
            case ResizeEdge.Right:
                UiCursor.SizeWE(element);
                break;
            case ResizeEdge.Top:
            case ResizeEdge.Bottom:
                UiCursor.SizeNS(element);
                break;
            default:
                UiCursor.Clear(element);
                break;
        }
    }

    // Keep the card corners rounded and the window corners in step.
    private void ApplyFrameClip()
    {
        // The card radius is set to 7 again on every resize step, next to the DWM window corners.
        SheetFrame.CornerRadius = new CornerRadius(7);
        WindowDwmHelper.SetWindowedCorners(this, enabled: true);
    }

    private void Resize_Released(object sender, global::Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Either the corner grip or the frame may hold the capture, so both are released. Failures
        // are ignored.
        if (!_resize) return;
        _resize = false;
        try { ResizeGrip.ReleasePointerCapture(e.Pointer); } catch { }
        try { SheetFrame.ReleasePointerCapture(e.Pointer); } catch { }
        SaveBox(AppWindow.Position.X, AppWindow.Position.Y);
    }

    /// <summary>
    /// The key includes Pane, so each pane remembers its own box.
    /// </summary>
    private string BoxKey => "OverlayPaneBox." + Pane;

    private void SaveBox(int x, int y)
    {
        // Nothing is saved while the game size is unknown, because offsets would have no origin.
        if (_gameW <= 0 || _gameH <= 0) return;
        try
        {
            var sz = AppWindow.Size;
            // The box is stored as offsets from the game origin plus the window size. Example:
            // game at (100,50), window at (400,300), size 500x600 gives "300,250,500,600".
            string s = (x - _gameX) + "," + (y - _gameY) + "," + sz.Width + "," + sz.Height;
            Engine.Management.UserDataVault.UpsertSettingValue(BoxKey, s);
        }
        catch { }
    }

    private bool TryLoadBox(out int x, out int y, out int w, out int h)
    {
        x = y = w = h = 0;
        try
        {
            // If the vault is not initialized, the empty string splits into one part and the load
            // fails.
            string s = Engine.Management.UserDataVault.IsInitialized
                ? (Engine.Management.UserDataVault.GetSettingValue(BoxKey) ?? "") : "";
            var p = s.Split(','); // offsets into game
            // Success needs exactly four integer fields with positive width and height. x and y
            // are offsets from the game origin, as SaveBox wrote them.
            return p.Length == 4
                && int.TryParse(p[0], out x) && int.TryParse(p[1], out y)
                && int.TryParse(p[2], out w) && int.TryParse(p[3], out h)
                && w > 0 && h > 0;
        }
        catch
        {
            return false;
        }
    }

    private void Drag_PointerReleased(object sender, global::Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!_drag) return;
        _drag = false;
        // The window is moved to the last slide target, the capture is freed on the element that
        // took it, and the same coordinates are saved.
        try { AppWindow.Move(new global::Windows.Graphics.PointInt32(_slideX, _slideY)); } catch { }
        UIElement cap = _dragCapture ?? DragChrome;
        try { cap.ReleasePointerCapture(e.Pointer); } catch { }
        SaveBox(_slideX, _slideY);
    }

    // True if the pointer started on the drag title/header (not on body controls).
    private static bool IsInsideDrag(DependencyObject? src)
    {
        // Walks from the source up through every visual parent and matches the element by its name
        // "DragChrome".
        for (; src != null; src = global::Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(src))
        {
            if (src is FrameworkElement fe && fe.Name == "DragChrome")
                return true;
        }

        return false;
    }

    private static bool IsFromButton(DependencyObject? src)
    {
        // The source itself counts too, so a press directly on a Button matches.
        for (; src != null; src = global::Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(src))
            if (src is Button) return true;
        return false;
    }
    // ---------- Crosshair picker (Crosshair menu - Style / Paint) ----------
    private void Xh_Toggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_syncing || Application.Current as App is not { } app) return;
        // Without HasProCatalogAccess the switch change is not saved and the HUD is not touched.
        if (!app.HasProCatalogAccess()) return;
        app.SettingUse("OverlayCrosshair", XhSwitch.IsOn);
        // The enabled state is applied before the look is refreshed.
        lanneren.Services.OverlayHudService.ApplyEnabled();
        lanneren.Services.OverlayHudService.RefreshLook();
    }

    private void Shape_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Shape_Click is not guarded by _syncing. The marks and shape panels are set from
        // app.OverlayXhShape as read back after the save.
        if (Application.Current as App is not { } app || sender is not Button b) return;
        string shape = b.Tag as string ?? "cross";
        // Choosing "custom" makes sure the paint pad exists and is loaded before the shape is
        // saved.
        if (shape == "custom") EnsurePaint();
        lanneren.Services.OverlayPrefs.SaveString(app, "OverlayXhShape", shape);
        MarkShape(app.OverlayXhShape);
        ApplyShapeUi(app.OverlayXhShape);
        lanneren.Services.OverlayHudService.RefreshLook();
        lanneren.Views.OverlayXhExtraCard.RaiseShapeChanged();
    }

    // ----- Paint - squares in dropdown -----
    private void PaintRes_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_syncing || Application.Current as App is not { } app || sender is not FrameworkElement f) return;
        // Any Tag other than "64" selects a 32 grid.
        int size = f.Tag as string == "64" ? 64 : 32;
        EnsurePaint();
        // The current drawing is committed before the grid changes, then reloaded at the new size.
        _paint?.Commit();
        XhPaintWindow.UseGrid(app, size);
        _paint?.Load(app.OverlayXhCustom, size);
        MarkPaintRes();
        RefreshXhCode(true);
        lanneren.Services.OverlayHudService.RefreshLook();
    }

    private void EnsurePaint()
    {
        // The pad is created and hosted only once. Loading it is a second step that runs only when
        // an App is available; if none is, it is retried on the next call.
        if (_paint == null)
        {
            _paint = new lanneren.Views.XhPaintPad();
            _paint.Saved += OnPaintSaved;
            PaintHost.Child = _paint;
        }
        if (_paintReady) return;
        if (Application.Current as App is not { } app) return;
        _paintReady = true;
        // The first load uses the stored custom image and the grid size taken from that image.
        _paint.Load(app.OverlayXhCustom, XhPaintWindow.GridFor(app.OverlayXhCustom));
    }

    private void OnPaintSaved(string path)
    {
        if (Application.Current as App is not { } app) return;
        lanneren.Services.OverlayPrefs.SaveString(app, "OverlayXhCustom", path);
        lanneren.Services.OverlayPrefs.SaveString(app, "OverlayXhShape", "custom");
        // Saving a painting switches the shape to custom and raises a stored size under 8 to 32.
        if (app.OverlayXhSize < 8) lanneren.Services.OverlayPrefs.SaveDouble(app, "OverlayXhSize", 32.0);
        lanneren.Services.OverlayHudService.ForgetCrosshairImage();
        AfterPaint();
    }

    // Refresh size slider + pic preview after a save.
    private void AfterPaint()
    {
        if (Application.Current as App is not { } app) return;
        // _syncing is held while measures are pushed into the controls, so their change handlers
        // do not write the same values back through CommitSize.
        _syncing = true;
        PushMeasures(app);
        PaintMeasureLabels(app);
        _syncing = false;
        MarkShape(app.OverlayXhShape);
        ApplyShapeUi(app.OverlayXhShape);
        RefreshXhCode(true);
        lanneren.Services.OverlayHudService.RefreshLook();
    }

    // ----- Shadow -----
    private void Shadow_Toggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_syncing || Application.Current as App is not { } app) return;
        lanneren.Services.OverlayPrefs.SaveBool(app, "OverlayXhShadow", ShadowSwitch.IsOn);
        lanneren.Services.OverlayHudService.RefreshLook();
    }

    private void BindShadowUi(App app)
    {
        ShadowSwitch.IsOn = app.OverlayXhShadow;
        // A stored position outside 0–4 is clamped, so the combo box always gets a valid index.
        ShadowPosBox.SelectedIndex = Math.Clamp(app.OverlayXhShadowPos, 0, 4);
        ShadowDistSlider.Value = app.OverlayXhShadowDist;
        ShadowBlurSlider.Value = app.OverlayXhShadowBlur;
        ShadowOpacSlider.Value = app.OverlayXhShadowOpac;
        ShadowDistLabel.Text = LangExtension.Get("overlay_xh_shadow_dist", "Distance") + "  " + app.OverlayXhShadowDist;
        ShadowBlurLabel.Text = LangExtension.Get("overlay_xh_shadow_blur", "Blur") + "  " + app.OverlayXhShadowBlur;
        ShadowOpacLabel.Text = LangExtension.Get("overlay_xh_shadow_opac", "Strength") + "  " + app.OverlayXhShadowOpac + "%";
    }

    private void ShadowPos_Changed(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        // SelectedIndex -1 (no selection) is ignored, so no invalid position is saved.
        if (_syncing || Application.Current as App is not { } app || ShadowPosBox.SelectedIndex < 0) return;
        lanneren.Services.OverlayPrefs.SaveInt(app, "OverlayXhShadowPos", ShadowPosBox.SelectedIndex);
        lanneren.Services.OverlayHudService.RefreshLook();
    }

    private void ShadowDist_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || Application.Current as App is not { } app) return;
        lanneren.Services.OverlayPrefs.SaveInt(app, "OverlayXhShadowDist", (int)ShadowDistSlider.Value);
        ShadowDistLabel.Text = LangExtension.Get("overlay_xh_shadow_dist", "Distance") + "  " + app.OverlayXhShadowDist;
        lanneren.Services.OverlayHudService.RefreshLook();
    }

    private void ShadowBlur_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || Application.Current as App is not { } app) return;
        lanneren.Services.OverlayPrefs.SaveInt(app, "OverlayXhShadowBlur", (int)ShadowBlurSlider.Value);
        ShadowBlurLabel.Text = LangExtension.Get("overlay_xh_shadow_blur", "Blur") + "  " + app.OverlayXhShadowBlur;
        lanneren.Services.OverlayHudService.RefreshLook();
    }

    private void ShadowOpac_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || Application.Current as App is not { } app) return;
        lanneren.Services.OverlayPrefs.SaveInt(app, "OverlayXhShadowOpac", (int)ShadowOpacSlider.Value);
        ShadowOpacLabel.Text = LangExtension.Get("overlay_xh_shadow_opac", "Strength") + "  " + app.OverlayXhShadowOpac + "%";
        lanneren.Services.OverlayHudService.RefreshLook();
    }

    // Roundness: pick round per part - line ends or center dot.
    private void RoundLines_Toggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_syncing || Application.Current as App is not { } app) return;
        lanneren.Services.OverlayPrefs.SaveBool(app, "OverlayXhRoundLines", RoundLinesSwitch.IsOn);
        lanneren.Services.OverlayHudService.RefreshLook();
    }

    private void RoundDot_Toggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_syncing || Application.Current as App is not { } app) return;
        lanneren.Services.OverlayPrefs.SaveBool(app, "OverlayXhRoundDot", RoundDotSwitch.IsOn);
        lanneren.Services.OverlayHudService.RefreshLook();
    }

    private void RoundPct_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || Application.Current as App is not { } app) return;
        lanneren.Services.OverlayPrefs.SaveInt(app, "OverlayXhRoundPct", (int)RoundPctSlider.Value);
        RoundPctLabel.Text = LangExtension.Get("overlay_xh_round_pct", "Roundness") + "  " + app.OverlayXhRoundPct + "%";
        lanneren.Services.OverlayHudService.RefreshLook();
    }

    // Color Tag: feature|hex - fill, outline, dot
    private void Color_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (Application.Current as App is not { } app || sender is not Button b) return;
        // The Tag reads "feature|hex". For example "outline|#FF0000" saves #FF0000 under
        // OverlayXhOutlineColor. With no bar, or a bar at index 0, the whole Tag is taken as the
        // color for fill. Any feature other than outline or dot also maps to OverlayXhColor.
        string tag = b.Tag as string ?? "fill|#2FEA15";
        string feature = "fill";
        string color = tag;
        int bar = tag.IndexOf('|');
        if (bar > 0) { feature = tag[..bar]; color = tag[(bar + 1)..]; }
        string key = feature == "outline" ? "OverlayXhOutlineColor"
            : feature == "dot" ? "OverlayXhDotColor"
            : "OverlayXhColor";
        lanneren.Services.OverlayPrefs.SaveString(app, key, color);
        lanneren.Services.OverlayHudService.RefreshLook();
    }

    // Skin: named theme shortcut
    private void Skin_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (Application.Current as App is not { } app || sender is not Button b) return;
        // A button with no Tag saves the "onyx" skin. The marks are then set from the value read
        // back from the app.
        lanneren.Services.OverlayPrefs.SaveString(app, "OverlaySkin", b.Tag as string ?? "onyx");
        MarkSkin(app.OverlaySkin);
        lanneren.Services.OverlayHudService.RefreshLook();
    }

    // Size: slider + number box
    private void Size_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (_syncing || Application.Current as App is not { } app) return;
        // The slider and the number box both go through CommitSize, so either control sets the
        // same size.
        CommitSize(app, SizeSlider.Value);
    }

    private void SizeBox_Changed(Microsoft.UI.Xaml.Controls.NumberBox sender, Microsoft.UI.Xaml.Controls.NumberBoxValueChangedEventArgs e)
    {
        if (_syncing || Application.Current as App is not { } app) return;
        if (double.IsNaN(e.NewValue)) return; // swallow invalid text (e.g. a stray "-")
        CommitSize(app, e.NewValue);
    }
}
