/*
 * Lets the user choose which keyboard keys, and whether the mouse, appear in the overlay's input
 * chip, and where each chosen key sits. On Save it writes those choices to OverlayInputPrefs. The
 * working state is _selected (chosen key ids), _shift (per-key offsets in key units) and _mouse;
 * the constructor loads all three from the prefs. Every edit path changes that state, then
 * repaints board caps through PaintCap and rebuilds the preview through PlacePreview: painting
 * strokes on the full board, presets, the right-click menu, and dragging in the preview. The
 * preview is laid out by OverlayInputChip.Arrange from that same state, so a drag only writes
 * _shift and moves one card until release rebuilds everything. A static field keeps a single
 * window open at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;

namespace lanneren.Engine.Windows;

/// <summary>
/// Builder for the on-screen input panel: a full keyboard you paint keys onto,
/// presets and a mouse pad. Nothing is saved until you click Save.
/// </summary>
public sealed partial class InputLayoutWindow : AppWindowBase
{
    /// <summary>
    /// Board cap size in DIPs. With Gap, one key step on the board is 32 + 4 = 36, the same as
    /// PreviewStep and the Pitch used when dragging.
    /// </summary>
    private const double Unit = 32;
    private const double Gap = 4;
    
    /// <summary>
    /// Board caps keyed by key id, filled once by BuildBoard and used by PaintCap to restyle a
    /// single key without rebuilding the board.
    /// </summary>
    private readonly Dictionary<string, Border> _caps = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of the keys currently chosen. Set in the constructor, and only written to prefs by
    /// SavePrefs.
    /// </summary>
    private readonly HashSet<string> _selected;

    /// <summary>Mouse pad included.</summary>
    private bool _mouse;

    /// <summary>Button held while dragging. True adds, false removes; set from
    /// the key the press landed on so a stroke keeps one meaning.</summary>
    private bool _painting;
    /// <summary>
    /// Whether the current stroke adds (true) or removes (false) keys; fixed at press time by
    /// Board_Pressed.
    /// </summary>
    private bool _paintValue;

    /// <summary>Where each key SITS, in key units from its keyboard position.
    /// Absence means it sits there. Feeds OverlayInputChip.Arrange.</summary>
    private readonly Dictionary<string, (float dx, float dy)> _shift = new(StringComparer.Ordinal);

    /// <summary>What is under the pointer, lit as a preview of the click.</summary>
    private string _hover = "";

    /// <summary>
    /// Drag state for the preview. _dragId is empty when no drag is running, and Preview_Moved
    /// checks it before doing anything.
    /// </summary>
    private string _dragId = "";
    /// <summary>
    /// The preview card being moved; cleared on release or in Recover.
    /// </summary>
    private FrameworkElement _dragEl;
    /// <summary>
    /// Canvas position of the dragged card at press time. DragTo adjusts it when the whole canvas
    /// is translated, so later offsets stay relative to the same origin.
    /// </summary>
    private double _dragLeft;
    private double _dragTop;
    /// <summary>
    /// Pointer position in window coordinates at press time; window space is used because DragTo
    /// can move every child of the preview canvas.
    /// </summary>
    private Point _dragAtWin;
    /// <summary>
    /// Screen pixels per preview unit at press time, from PreviewScale; divides pointer deltas back
    /// into preview units.
    /// </summary>
    private double _dragScale = 1;
    /// <summary>
    /// The key's shift at press time, in key units; the drag result is this plus the pointer delta.
    /// </summary>
    private (float dx, float dy) _dragFrom;

    /// <summary>
    /// Loads state from prefs, builds the UI, and starts the async mouse tile render.
    /// </summary>
    public InputLayoutWindow()
    {
        // Starts from the saved custom key set.
        _selected = new HashSet<string>(OverlayInputPrefs.CustomKeySet, StringComparer.Ordinal);
        // When Keys holds any value other than 0 or 4, that preset's ids replace the custom set.
        // SavePrefs only ever writes 0 or 4.
        if (OverlayInputPrefs.Keys is not 0 and not 4)
            _selected = OverlayInputChip.PresetIds(OverlayInputPrefs.Keys);
        // Only shifts for keys that are chosen are carried over, so stale offsets for unchosen
        // keys are dropped.
        foreach (var kv in OverlayInputPrefs.CustomShifts)
            if (_selected.Contains(kv.Key)) _shift[kv.Key] = kv.Value;
        _mouse = OverlayInputPrefs.Mouse != 0;

        // XAML elements exist only after this, so FitWindow and the text setup must follow it.
        InitializeComponent();
        UsePopupDialogChrome(true);
        SetTitleBar(TitleBar);
        FitWindow();
        // Picks Polish text when the localized About_3 string starts with "Aktualna", and English
        // otherwise; IsPl does the same test.
        var pl = Core.LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal);
        if (BuilderHint != null) BuilderHint.Text = Core.LangExtension.Get("overlay_input_builder_hint", null) + (pl
            ? " W podglądzie przeciągnij klawisz, żeby ułożyć go ręcznie."
            : " In the preview, drag a key to place it yourself.");
        if (PreviewLead != null) PreviewLead.Text = (pl ? "Podgląd w nakładce" : "Overlay preview")
                                                    + (pl ? "  ·  przeciągnij klawisz" : "  ·  drag a key");
        // A failure here is reported rather than thrown, so the window still opens, though
        // possibly with an empty board.
        try { BuildBoard(); PaintAll(); }
        catch (Exception ex) { CrashProbe.Fail("InputLayout.Init", ex); }
        // Not awaited; once the image arrives, PaintMouseTileAsync calls PlacePreview itself.
        _ = PaintMouseTileAsync();
    }

    /// <summary>
    /// Preview grid step in DIPs per key unit; equal to Unit + Gap, so preview cards keep board
    /// spacing.
    /// </summary>
    private const double PreviewStep = 36;

    /// <summary>
    /// Sizes the window to the display's work area with a 64-pixel margin and clamps it. For
    /// example, a 1920×1040 work area gives 1856 → 1080 wide and 976 → 860 tall. If the display
    /// lookup throws, 980×740 is used.
    /// </summary>
    private void FitWindow()
    {
        int w = 980, h = 740;
        try
        {
            var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest);
            w = Math.Clamp(area.WorkArea.Width - 64, 640, 1080);
            h = Math.Clamp(area.WorkArea.Height - 64, 520, 860);
        }
        catch { }
        SetSize(w, h);
        SetMinSize(560, 440); // smaller tiled windows hide the action row at the bottom
        CenterOnScreen();
    }

    /// <summary>
    /// Stretches the body host to the scroll viewer's visible width each time the body resizes.
    /// </summary>
    private void Body_Sized(object sender, SizeChangedEventArgs e)
    {
        if (BodyHost == null || BodyScroll == null) return;
        // The ScrollViewer's inner canvas otherwise sizes to its content, so it
        // never fills the viewport and the dialog keeps reading as cramped.
        double vw = BodyScroll.ViewportWidth;
        if (vw > 80) BodyHost.Width = vw;
    }

    /// <summary>
    /// The single open instance; Open reuses it and Closed/SafeDismiss clear it.
    /// </summary>
    private static InputLayoutWindow _open;
    /// <summary>
    /// Holds the one-shot visibility timer so it is referenced for the window's lifetime.
    /// </summary>
    private DispatcherQueueTimer _showCheck;
    /// <summary>
    /// Set by PreviewAt to the card it found, or null; Preview_Pressed reads it right after the
    /// call.
    /// </summary>
    private FrameworkElement Hit; // element under the pointer, set by PreviewAt

    /// <summary>Raised once settings are written.</summary>
    public event Action Saved;

    /// <summary>
    /// Win32 check used by EnsureShownSoon to detect that Activate left the window hidden.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hwnd);

    /// <summary>
    /// Activates the open window if there is one. If Activate throws, the stale reference is
    /// dropped and a new window is created. The optional callback runs after Saved, following the
    /// chip refresh, each step wrapped so one failing does not stop the other.
    /// </summary>
    public static void Open(Action saved = null)
    {
        if (_open is { } again)
        {
            try { again.Activate(); return; }
            catch { _open = null; }
        }
        try
        {
            var win = new InputLayoutWindow();
            _open = win;
            // Clears the static only if it still points at this window, so a newer instance is
            // never unregistered by an older one closing.
            win.Closed += (_, _) => { if (_open == win) _open = null; };
            win.Saved += () =>
            {
                try { OverlayHudService.RefreshChips(); }
                catch (Exception ex) { CrashProbe.Fail("InputLayout.Refresh", ex); }
                try { saved?.Invoke(); }
                catch (Exception ex) { CrashProbe.Fail("InputLayout.Saved", ex); }
            };
            win.Activate();
            win.EnsureShownSoon();
        }
        catch (Exception ex) { _open = null; CrashProbe.Fail("InputLayout.Open", ex); }
    }

    /// <summary>
    /// Unregisters the instance before closing, so a following Open creates a new window instead of
    /// activating a closing one.
    /// </summary>
    public override void SafeDismiss()
    {
        if (_open == this) _open = null;
        base.SafeDismiss();
    }

    /// <summary>Activate can be dropped while another window is closing, leaving
    /// this one hidden. Checks once after a short delay and shows it again.</summary>
    private void EnsureShownSoon()
    {
        // One-shot 300 ms timer. The tick does nothing if this is no longer the open instance, has
        // no handle, or is already visible.
        var timer = DispatcherQueue.CreateTimer();
        _showCheck = timer;
        timer.Interval = TimeSpan.FromMilliseconds(300);
        timer.IsRepeating = false;
        timer.Tick += (_, _) =>
        {
            try
            {
                if (_open != this) return;
                var hwnd = WindowNative.GetWindowHandle(this);
                if (hwnd == IntPtr.Zero || IsWindowVisible(hwnd)) return;
                CrashProbe.Line("InputLayout: window hidden after Activate, showing again");
                AppWindow.Show(true);
            }
            catch (Exception ex) { CrashProbe.Fail("InputLayout.EnsureShown", ex); }
        };
        timer.Start();
    }

    /// <summary>
    /// Shared recovery for pointer and menu handlers: logs the error, ends any paint stroke or
    /// drag, releases both pointer captures and rebuilds the preview. Errors during cleanup are
    /// swallowed so recovery cannot itself throw.
    /// </summary>
    private void Recover(string where, Exception ex)
    {
        CrashProbe.Fail("InputLayout." + where, ex);
        _painting = false;
        _dragId = "";
        _dragEl = null;
        try { Board.ReleasePointerCaptures(); PreviewBoard.ReleasePointerCaptures(); PlacePreview(); }
        catch { }
    }

    /// <summary>
    /// Places one Border per key of Keyboard100 at Col/Row times the 36-DIP step; spans and heights
    /// include the gaps they cover. For example, Col 2 with Span 2 sits at x = 72 with width 2·32 +
    /// 4 = 68. The board is sized to the far right and bottom edges.
    /// </summary>
    private void BuildBoard()
    {
        double w = 0, h = 0;
        foreach (var c in OverlayInputChip.Keyboard100)
        {
            double x = c.Col * (Unit + Gap), y = c.Row * (Unit + Gap);
            double cw = c.Span * Unit + (c.Span - 1) * Gap;
            double ch = c.Tall * Unit + (c.Tall - 1) * Gap;
            var label = new TextBlock
            {
                Text = c.Label, FontSize = c.Label.Length > 1 ? 10.5 : 13,
                FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["SwFontSemiBold"],
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
            };
            // Caps ignore hit testing so every pointer event reaches Board, and CapAt resolves the
            // key from the position.
            var cap = new Border
            {
                Width = cw, Height = ch,
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Child = label,
                Tag = c.Id,
                IsHitTestVisible = false,
            };
            Canvas.SetLeft(cap, x);
            Canvas.SetTop(cap, y);
            Board.Children.Add(cap);
            _caps[c.Id] = cap;
            w = Math.Max(w, x + cw);
            h = Math.Max(h, y + ch);
        }
        Board.Width = w;
        Board.Height = h;
    }

    /// <summary>Pointer events land on the board, so the board asks which cap
    /// is under the pointer instead of trusting the event sender.</summary>
    private string CapAt(Point p)
    {
        foreach (var c in OverlayInputChip.Keyboard100)
        {
            double x = c.Col * (Unit + Gap), y = c.Row * (Unit + Gap);
            double cw = c.Span * Unit + (c.Span - 1) * Gap;
            double ch = c.Tall * Unit + (c.Tall - 1) * Gap;
            if (p.X >= x && p.X < x + cw && p.Y >= y && p.Y < y + ch) return c.Id;
        }
        return "";
    }

    /// <summary>
    /// A right press opens the key menu. A left press starts a paint stroke: pressing an unchosen
    /// key makes the stroke add keys, pressing a chosen one makes it remove. The pointer is
    /// captured so the stroke continues past the board edge.
    /// </summary>
    private void Board_Pressed(object sender, PointerRoutedEventArgs e)
    {
        try
        {
            var pt = e.GetCurrentPoint(Board);
            var id = CapAt(pt.Position);
            if (id.Length == 0) return;
            if (pt.Properties.IsRightButtonPressed)
            {
                ShowKeyMenu(id, Board, pt.Position);
                e.Handled = true;
                return;
            }
            _painting = true;
            _paintValue = !_selected.Contains(id);
            Board.CapturePointer(e.Pointer);
            Apply(id);
            e.Handled = true;
        }
        catch (Exception ex) { Recover("BoardPress", ex); }
    }

    /// <summary>
    /// While painting, applies the stroke to each key passed over, then updates hover, repainting
    /// only the old and new hovered caps.
    /// </summary>
    private void Board_Moved(object sender, PointerRoutedEventArgs e)
    {
        try
        {
            var pt = e.GetCurrentPoint(Board);
            // The button may come up outside the window, in which case no
            // release reaches us and the stroke would otherwise bleed on.
            if (_painting && !pt.Properties.IsLeftButtonPressed && !pt.Properties.IsRightButtonPressed)
            {
                Board_Released(sender, e);
                return;
            }
            var id = CapAt(pt.Position);
            if (_painting && id.Length > 0) Apply(id);
            if (id == _hover) return;
            var was = _hover;
            _hover = id;
            PaintCap(was);
            PaintCap(id);
        }
        catch (Exception ex) { Recover("BoardMove", ex); }
    }

    /// <summary>
    /// Ends a stroke and does the single preview rebuild that Apply skipped while painting.
    /// </summary>
    private void Board_Released(object sender, PointerRoutedEventArgs e)
    {
        if (!_painting) return;
        _painting = false;
        try { Board.ReleasePointerCaptures(); PlacePreview(); }
        catch (Exception ex) { Recover("BoardRelease", ex); }
    }

    /// <summary>
    /// Clears the hover highlight when the pointer leaves the board; an empty id makes PaintCap a
    /// no-op.
    /// </summary>
    private void Board_Exited(object sender, PointerRoutedEventArgs e)
    {
        var was = _hover;
        _hover = "";
        PaintCap(was);
    }

    /// <summary>
    /// Add or Remove returns false when the key is already in the stroke's target state, so
    /// revisiting a key during a stroke repaints nothing.
    /// </summary>
    private void Apply(string id)
    {
        if (!(_paintValue ? _selected.Add(id) : _selected.Remove(id))) return;
        PaintCap(id);
        PaintCount();
        if (!_painting) PlacePreview(); // while dragging, one refresh at the end
    }

    private void Preset_Click(object sender, RoutedEventArgs e)
    {
        try { ApplyPreset(sender); }
        catch (Exception ex) { Recover("Preset", ex); }
    }

    /// <summary>
    /// Replaces the selection and drops every shift. WASD, FPS and 60% come from PresetIds 1–3;
    /// "arrows" picks keys with Vk 37–40; "all" picks the whole keyboard; an unknown tag leaves
    /// nothing chosen.
    /// </summary>
    private void ApplyPreset(object sender)
    {
        if (sender is not FrameworkElement element) return;
        _selected.Clear();
        _shift.Clear();
        IEnumerable<string> ids = element.Tag as string switch
        {
            "wasd" => OverlayInputChip.PresetIds(1),
            "fps" => OverlayInputChip.PresetIds(2),
            "60" => OverlayInputChip.PresetIds(3),
            "arrows" => OverlayInputChip.Keyboard100.Where(c => c.Vk is >= 37 and <= 40).Select(c => c.Id),
            "all" => OverlayInputChip.Keyboard100.Select(c => c.Id),
            _ => Array.Empty<string>(),
        };
        foreach (var id in ids) _selected.Add(id);
        PaintAll();
    }

    /// <summary>
    /// Toggles the mouse tile; the preview shows it only once the rendered image exists.
    /// </summary>
    private void Mouse_Click(object sender, RoutedEventArgs e)
    {
        _mouse = !_mouse;
        try { PaintMouse(); PlacePreview(); }
        catch (Exception ex) { Recover("Mouse", ex); }
    }

    /// <summary>
    /// Closes without writing anything, so all edits made in this window are discarded.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => SafeDismiss();

    /// <summary>
    /// Each step has its own try, so the window still closes after a failure in saving or in a
    /// Saved handler.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try { SavePrefs(); }
        catch (Exception ex) { CrashProbe.Fail("InputLayout.Save", ex); }
        try { Saved?.Invoke(); }
        catch (Exception ex) { CrashProbe.Fail("InputLayout.AfterSave", ex); }
        SafeDismiss();
    }

    /// <summary>
    /// Writes the chosen set, and Keys 4 when the set is non-empty or 0 when empty. Shifts are
    /// written only for chosen keys with at least 0.05 of offset on some axis, keeping absence
    /// equal to the default position.
    /// </summary>
    private void SavePrefs()
    {
        OverlayInputPrefs.CustomKeySet = _selected;
        OverlayInputPrefs.Keys = _selected.Count > 0 ? 4 : 0;
        var shifts = new Dictionary<string, (float, float)>(StringComparer.Ordinal);
        foreach (var kv in _shift)
            if (_selected.Contains(kv.Key) && (System.Math.Abs(kv.Value.dx) >= .05f || System.Math.Abs(kv.Value.dy) >= .05f))
                shifts[kv.Key] = kv.Value;
        OverlayInputPrefs.CustomShifts = shifts;

        // When the mouse is on and prefs already hold a non-zero mouse value, that value is kept
        // rather than reset to 1.
        if (!_mouse)
        {
            OverlayInputPrefs.Mouse = 0;
        }
        else if (OverlayInputPrefs.Mouse == 0)
        {
            OverlayInputPrefs.Mouse = 1;
        }
    }

    /// <summary>
    /// Full refresh after bulk changes (constructor, presets, KeepOnly): every cap, the mouse tile,
    /// the count and the preview.
    /// </summary>
    private void PaintAll()
    {
        foreach (string id in _caps.Keys)
            PaintCap(id);
        PaintMouse();
        PaintCount();
        PlacePreview();
    }

    /// <summary>
    /// A chosen key gets accent fill and accent ink. Its border is lit when it is chosen or
    /// hovered, and an unchosen key under the pointer gets brighter text as a preview of the click.
    /// </summary>
    private void PaintCap(string id)
    {
        if (id.Length == 0 || !_caps.TryGetValue(id, out var cap)) return;
        bool on = _selected.Contains(id);
        bool hot = id == _hover;
        // Resources, not literals, or the theme cannot move these.
        var res = Application.Current.Resources;
        cap.Background = on
            ? (Microsoft.UI.Xaml.Media.Brush)res["SwAccBrush"]
            : new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 30, 32, 38));
        cap.BorderBrush = hot ? (Microsoft.UI.Xaml.Media.Brush)res["SwAccHiBrush"]
            : on ? (Microsoft.UI.Xaml.Media.Brush)res["SwAccHiBrush"]
            : new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 48, 52, 60));
        if (cap.Child is TextBlock t)
            t.Foreground = on ? (Microsoft.UI.Xaml.Media.Brush)res["SwAccInkBrush"]
                : (Microsoft.UI.Xaml.Media.Brush)res[hot ? "SwFgBrush" : "SwMutedBrush"];
    }

    private void PaintMouse()
    {
        var res = Application.Current.Resources;
        // Contrast is carried by the border AND the icon. Background stays
        // constant so the layout does not jump while you toggle.
        MouseTile.BorderBrush = _mouse ? (Microsoft.UI.Xaml.Media.Brush)res["SwAccBrush"]
            : (Microsoft.UI.Xaml.Media.Brush)res["SwTileBorderBrush"];
        MouseImg.Opacity = _mouse ? 1.0 : 0.35;
        MouseLabel.Text = Core.LangExtension.Get(
            _mouse ? "overlay_input_builder_mouse_on" : "overlay_input_builder_mouse_off", null);
    }

    /// <summary>
    /// The result is cached in MouseImg.Source, which PlacePreview copies into the preview; until
    /// it arrives, the preview shows no mouse even when _mouse is on.
    /// </summary>
    private async System.Threading.Tasks.Task PaintMouseTileAsync()
    {
        try
        {
            // Render once at a fixed scale so the tile keeps its size on screen
            // regardless of the multiplier the overlay itself is using.
            var src = await RenderAsync(new OverlayInputView(OverlayInputPart.Mouse, 4, OverlayInputPrefs.Style, false, false, false, vk => vk == 0x01, 0, false, false, _selected, OverlayInputPrefs.KeyFill, 100), 110);
            // A null result means rendering failed; the tile then keeps its previous image.
            if (src != null) { MouseImg.Source = src; PlacePreview(); }
        }
        catch (Exception ex) { CrashProbe.Fail("InputLayout.MouseTile", ex); }
    }

    /// <summary>
    /// The localized string is used as a format string, with the chosen key count as its single
    /// argument.
    /// </summary>
    private void PaintCount() => CountText.Text = string.Format(
        Core.LangExtension.Get("overlay_input_builder_count", null), _selected.Count);

    /// <summary>Live preview of the picked keys, placed by OverlayInputChip.Arrange,
    /// and the mouse tile beside them.</summary>
    private void PlacePreview()
    {
        PreviewBoard.Children.Clear();
        var picked = new List<OverlayInputChip.Cap>();
        foreach (var c in OverlayInputChip.Keyboard100)
            if (_selected.Contains(c.Id)) picked.Add(c);
        if (picked.Count == 0 && !_mouse)
        {
            PreviewEmpty.Visibility = Visibility.Visible;
            PreviewBoard.Width = 0; PreviewBoard.Height = 0; return;
        }
        PreviewEmpty.Visibility = Visibility.Collapsed;
        // Same engine as the live overlay, so the preview cannot drift.
        var layout = OverlayInputChip.Arrange(picked, _shift);
        {
            double w = 0, h = 0;
            var res = Application.Current.Resources;
            foreach (var c in layout)
            {
                // Sizes use the board's Unit and Gap, so a preview card matches its board cap.
                double cw = c.Span * Unit + (c.Span - 1) * Gap;
                double ch = c.Tall * Unit + (c.Tall - 1) * Gap;
                // Board-space pick, so canvases and the drag can never disagree.
                double x = c.Col * PreviewStep, y = c.Row * PreviewStep;
                bool shifted = c.Vk is 0x01 or 0x57 or 0xA0; // left mouse button, W or left Shift
                var card = new Border
                {
                    Width = cw, Height = ch,
                    CornerRadius = new CornerRadius(6),
                    Background = shifted ? (Microsoft.UI.Xaml.Media.Brush)res["SwAccBrush"]
                        : new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 30, 32, 38)),
                    BorderBrush = (Microsoft.UI.Xaml.Media.Brush)res[shifted ? "SwAccHiBrush" : "SwLineBrush"],
                    BorderThickness = new Thickness(1),
                    Tag = c.Id,
                    Child = new TextBlock
                    {
                        Text = c.Label,
                        FontSize = c.Label.Length > 1 ? 11 : 13,
                        FontFamily = (FontFamily)res["SwFontSemiBold"],
                        Foreground = shifted ? (Microsoft.UI.Xaml.Media.Brush)res["SwAccInkBrush"]
                            : (Microsoft.UI.Xaml.Media.Brush)res["SwFgBrush"],
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        IsHitTestVisible = false,
                    },
                };
                Canvas.SetLeft(card, x); Canvas.SetTop(card, y);
                PreviewBoard.Children.Add(card);
                w = Math.Max(w, x + cw); h = Math.Max(h, y + ch);
            }
            if (_mouse && MouseImg.Source != null)
            {
                // Beside the keys, with a gap so the two never touch.
                var mp = new Image
                {
                    Source = MouseImg.Source,
                    Width = 72, Height = 116,
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
                    IsHitTestVisible = false,
                };
                // The mouse image goes 14 DIPs right of the keys, or at the left edge when no keys
                // are chosen; it has no Tag, so PreviewAt never picks it for dragging.
                double mx = w > 0 ? w + 14 : 0;
                Canvas.SetLeft(mp, mx); Canvas.SetTop(mp, 0);
                PreviewBoard.Children.Add(mp);
                w = mx + 72; h = Math.Max(h, 116);
            }
            // At least 40×40, so a mouse-only or tiny layout still has a visible area.
            PreviewBoard.Width = Math.Max(40, w);
            PreviewBoard.Height = Math.Max(40, h);
        }
    }

    /// <summary>
    /// A right press opens the key menu for the card under the pointer. A left press records the
    /// card, its canvas position, the window-space pointer, the display scale and the key's current
    /// shift, then captures the pointer so DragTo can follow.
    /// </summary>
    private void Preview_Pressed(object sender, PointerRoutedEventArgs e)
    {
        try
        {
            var pt = e.GetCurrentPoint(PreviewBoard);
            var id = PreviewAt(pt.Position);
            if (id.Length == 0 || Hit == null) return;
            if (pt.Properties.IsRightButtonPressed)
            {
                ShowKeyMenu(id, PreviewBoard, pt.Position);
                e.Handled = true;
                return;
            }
            _dragId = id;
            _dragEl = Hit;
            _dragLeft = Canvas.GetLeft(Hit);
            _dragTop = Canvas.GetTop(Hit);
            _dragAtWin = e.GetCurrentPoint(null).Position;
            _dragScale = PreviewScale();
            _dragFrom = _shift.TryGetValue(id, out var s) ? s : (0f, 0f);
            PreviewBoard.CapturePointer(e.Pointer);
            e.Handled = true;
        }
        catch (Exception ex) { Recover("PreviewPress", ex); }
    }

    private static bool IsPl() => Core.LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal);

    /// <summary>
    /// Falls back to the raw id when the key is not in Keyboard100.
    /// </summary>
    private static string CapLabel(string id)
    {
        foreach (var c in OverlayInputChip.Keyboard100)
            if (c.Id == id) return c.Label;
        return id;
    }

    /// <summary>Right-click on any key, in either panel: add or remove it,
    /// nudge it by half a key or reset its position.</summary>
    private void ShowKeyMenu(string id, FrameworkElement anchor, Point at)
    {
        var pl = IsPl();
        var menu = new MenuFlyout();
        menu.Items.Add(new MenuFlyoutItem { Text = CapLabel(id), IsEnabled = false });
        menu.Items.Add(new MenuFlyoutSeparator());
        if (_selected.Contains(id))
        {
            AddItem(menu.Items, pl ? "Usuń z nakładki" : "Remove from overlay", () => SetKey(id, false));
            if (_shift.ContainsKey(id))
                AddItem(menu.Items, pl ? "Przywróć miejsce z klawiatury" : "Reset to keyboard position", () => ResetShift(id));
            var nudge = new MenuFlyoutSubItem { Text = pl ? "Przesuń o pół klawisza" : "Nudge half a key" };
            AddItem(nudge.Items, pl ? "W lewo  ←" : "Left  ←", () => Nudge(id, -0.5f, 0));
            AddItem(nudge.Items, pl ? "W prawo  →" : "Right  →", () => Nudge(id, 0.5f, 0));
            AddItem(nudge.Items, pl ? "W górę  ↑" : "Up  ↑", () => Nudge(id, 0, -0.5f));
            AddItem(nudge.Items, pl ? "W dół  ↓" : "Down  ↓", () => Nudge(id, 0, 0.5f));
            menu.Items.Add(nudge);
            if (_selected.Count > 1)
                AddItem(menu.Items, pl ? "Zostaw tylko ten klawisz" : "Keep only this key", () => KeepOnly(id));
        }
        else AddItem(menu.Items, pl ? "Dodaj do nakładki" : "Add to overlay", () => SetKey(id, true));
        if (_shift.Count > 0)
        {
            menu.Items.Add(new MenuFlyoutSeparator());
            AddItem(menu.Items, pl ? "Przywróć położenie wszystkich klawiszy" : "Reset all key positions", ResetAllShifts);
        }
        try { menu.ShowAt(anchor, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions { Position = at }); }
        catch (Exception ex) { CrashProbe.Fail("InputLayout.KeyMenu", ex); }
    }

    /// <summary>
    /// Wraps each menu action so an exception goes through Recover instead of escaping the click
    /// handler.
    /// </summary>
    private void AddItem(IList<MenuFlyoutItemBase> items, string text, Action action)
    {
        var item = new MenuFlyoutItem { Text = text };
        item.Click += (_, _) =>
        {
            try { action(); }
            catch (Exception ex) { Recover("KeyMenuAction", ex); }
        };
        items.Add(item);
    }

    /// <summary>On/off shared by both panels. Turning a key off drops its
    /// placement, matching what a preset switch does.</summary>
    private void SetKey(string id, bool on)
    {
        // Adding does not restore an old position, because removing a key already dropped its
        // shift.
        if (on) _selected.Add(id);
        else { _selected.Remove(id); _shift.Remove(id); }
        PaintCap(id);
        PaintCount();
        PlacePreview();
    }

    private void ResetShift(string id)
    {
        _shift.Remove(id);
        PlacePreview();
    }

    private void ResetAllShifts()
    {
        _shift.Clear();
        PlacePreview();
    }

    /// <summary>
    /// Adds the offset to the current shift and applies ClampShift; a result under 0.05 on both
    /// axes removes the entry. For example, a key at (0.5, 0) nudged left lands on (0, 0) and
    /// returns to its keyboard position.
    /// </summary>
    private void Nudge(string id, float dx, float dy)
    {
        (float dx, float dy) cur = _shift.TryGetValue(id, out var s) ? s : (0f, 0f);
        var (cx, cy) = OverlayInputPrefs.ClampShift(cur.dx + dx, cur.dy + dy);
        if (System.Math.Abs(cx) < .05f && System.Math.Abs(cy) < .05f) _shift.Remove(id);
        else _shift[id] = (cx, cy);
        PlacePreview();
    }

    /// <summary>
    /// Keeps this key's own shift and drops all others, then does a full repaint.
    /// </summary>
    private void KeepOnly(string id)
    {
        _selected.Clear();
        _selected.Add(id);
        foreach (var k in _shift.Keys.Where(k => k != id).ToList()) _shift.Remove(k);
        PaintAll();
    }

    /// <summary>Screen pixels per preview unit, read off the canvas itself so
    /// every display scale works and a resize cannot skew the drag.</summary>
    private double PreviewScale()
    {
        try
        {
            var t = PreviewBoard.TransformToVisual(null);
            var a = t.TransformPoint(new Point(0, 0));
            var b = t.TransformPoint(new Point(100, 0));
            double s = (b.X - a.X) / 100.0;
            return double.IsFinite(s) && s > 0.05 && s < 20 ? s : 1;
        }
        catch { return 1; }
    }

    private void Preview_Moved(object sender, PointerRoutedEventArgs e)
    {
        if (_dragId.Length == 0 || _dragEl == null) return;
        try { DragTo(e); }
        catch (Exception ex) { Recover("PreviewMove", ex); }
    }

    /// <summary>
    /// Ends the drag if no button is held, since the release may have happened outside the window.
    /// Otherwise it converts the pointer delta to key units and snaps to quarter keys. For example,
    /// 90 pixels right at scale 1.5 is 60 units, or 1.667 keys from a start of 0; ×4 rounds to 7,
    /// giving 1.75 keys, subject to ClampShift. The card then moves by 1.75 × 36 = 63 DIPs from its
    /// start.
    /// </summary>
    private void DragTo(PointerRoutedEventArgs e)
    {
        var pt = e.GetCurrentPoint(null);
        if (!pt.Properties.IsLeftButtonPressed && !pt.Properties.IsRightButtonPressed)
        {
            Preview_Released(PreviewBoard, e);
            return;
        }
        if (_dragEl == null) return;
        var pos = pt.Position;
        // Snap to quarter keys.
        double ddx = (pos.X - _dragAtWin.X) / _dragScale;
        double ddy = (pos.Y - _dragAtWin.Y) / _dragScale;
        const double Pitch = 36.0;
        float sdx = (float)Math.Round((_dragFrom.dx + ddx / Pitch) * 4, MidpointRounding.AwayFromZero) / 4f;
        float sdy = (float)Math.Round((_dragFrom.dy + ddy / Pitch) * 4, MidpointRounding.AwayFromZero) / 4f;
        // Same limits the saved shift gets.
        (sdx, sdy) = OverlayInputPrefs.ClampShift(sdx, sdy);
        // Offsets that snap back near zero remove the entry, so the key counts as unplaced again.
        if (Math.Abs(sdx) < 0.05f && Math.Abs(sdy) < 0.05f) _shift.Remove(_dragId);
        else _shift[_dragId] = (sdx, sdy);
        double left = _dragLeft + (sdx - _dragFrom.dx) * Pitch;
        double top = _dragTop + (sdy - _dragFrom.dy) * Pitch;
        Canvas.SetLeft(_dragEl, left);
        Canvas.SetTop(_dragEl, top);
        // A key dragged past the left or top edge moves everything else instead.
        if (left < 0 || top < 0)
        {
            // Shifts every child right or down by the overshoot so nothing sits at a negative
            // position, and moves the saved start with them so the next move is computed from the
            // same origin.
            double sx = Math.Min(0, left), sy = Math.Min(0, top);
            foreach (UIElement child in PreviewBoard.Children)
            {
                Canvas.SetLeft(child, Canvas.GetLeft(child) - sx);
                Canvas.SetTop(child, Canvas.GetTop(child) - sy);
            }
            _dragLeft -= sx; _dragTop -= sy;
        }
        // Size the canvas to what it now holds.
        double w = 0, h = 0;
        foreach (UIElement child in PreviewBoard.Children)
            if (child is FrameworkElement fe)
            {
                w = Math.Max(w, Canvas.GetLeft(child) + fe.Width);
                h = Math.Max(h, Canvas.GetTop(child) + fe.Height);
            }
        // Grows the canvas to cover all children plus 8 DIPs, at least 40×40.
        PreviewBoard.Width = Math.Max(40, w + 8);
        PreviewBoard.Height = Math.Max(40, h + 8);
    }

    /// <summary>
    /// Ends a drag, then rebuilds the preview through Arrange from _shift, which replaces the
    /// temporary card positions and any translation applied during the drag.
    /// </summary>
    private void Preview_Released(object sender, PointerRoutedEventArgs e)
    {
        if (_dragId.Length == 0) return;
        _dragId = "";
        _dragEl = null;
        try { PreviewBoard.ReleasePointerCaptures(); PlacePreview(); }
        catch (Exception ex) { Recover("PreviewRelease", ex); }
    }

    /// <summary>
    /// Resolves the point against current child positions rather than the Arrange result, so it
    /// matches cards moved during a drag. Only children with a string Tag count; Hit is set to the
    /// matched card, or null.
    /// </summary>
    private string PreviewAt(Point p)
    {
        Hit = null;
        // Topmost wins, as it was added last.
        for (int i = PreviewBoard.Children.Count - 1; i >= 0; i--)
        {
            if (PreviewBoard.Children[i] is not FrameworkElement fe || fe.Tag is not string id) continue;
            double l = Canvas.GetLeft(fe), t = Canvas.GetTop(fe);
            if (p.X >= l && p.X < l + fe.Width && p.Y >= t && p.Y < t + fe.Height) { Hit = fe; return id; }
        }
        return "";
    }

    // Draws the chip the way the overlay does, onto a transparent bitmap, and
    // hands it to XAML as a PNG.
    private static async System.Threading.Tasks.Task<ImageSource> RenderAsync(OverlayInputView view, int scale)
    {
        try
        {
            var size = OverlayInputChip.Measure(view.Part, view.Keys, view.ShowCps, scale, view.Custom);
            var accent = OverlayLayeredSurface.SkinAccent(OverlayPrefs.NormalizeSkin((Application.Current as App)?.OverlaySkin));
            using var bmp = new System.Drawing.Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            {
                g.Clear(System.Drawing.Color.Transparent);
                OverlayInputChip.Draw(g, size.Width, size.Height, view, accent, scale);
            }
            using var ms = new MemoryStream();
            bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
            // The stream is rewound so SetSourceAsync reads the PNG from its start.
            ms.Position = 0;
            var img = new BitmapImage();
            await img.SetSourceAsync(ms.AsRandomAccessStream());
            return img;
        }
        catch { return null; }
    }
}
