using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;
using static lanneren.Scripts.SystemOpt.DisplayTopology;
using lanneren.Services;

namespace lanneren.Views;

/// <summary>Monitors.</summary>
public sealed partial class MonitorsView : UserControl
{
    private static string? IcoResolution, IcoScale, IcoRotate, IcoOc, IcoMode, IcoHdr;
    private static string? EdidNewId;
    private IDisposable? _displayWatch;
    private string? _selected;
    private bool _reading, _readAgain, _syncing;

  #region Bildschirmanordnung

    private const double LayoutCanvasHeight = 190, LayoutPad = 14;
    private string? _layoutPrimary;
    private bool _layoutDirty;
    private double _layoutOffsetX, _layoutOffsetY, _layoutWidth;
    private string? _dragGdi;
    private Windows.Foundation.Point _dragStart;
    private (int X, int Y) _dragFrom;
    private bool _dragMoved;

    /// <summary>
    /// Two screens are the same only if the device name (ignoring case) and the full rectangle
    /// match.
    /// </summary>
    private static bool SameScreen(Screen a, Screen b)
        => a.Gdi.Equals(b.Gdi, StringComparison.OrdinalIgnoreCase) && a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;

    /// <summary>
    /// Screens are numbered by the integer after the DISPLAY prefix, so DISPLAY10 sorts after
    /// DISPLAY2. Names that don't parse go last, ordered by name.
    /// </summary>
    private List<string> ScreenNumbers() => _screens!.OrderBy(s =>
    {
        var rest = s.Gdi.Replace(@"\\.\DISPLAY", "", StringComparison.OrdinalIgnoreCase);
        return int.TryParse(rest, out var n) ? n : int.MaxValue;
    }).ThenBy(s => s.Gdi, StringComparer.OrdinalIgnoreCase).Select(s => s.Gdi).ToList();

    /// <summary>
    /// The edits restart from the screens as last read: positions and primary come from _screens,
    /// and the layout is marked clean. This requires _screens to be non-null.
    /// </summary>
    private void ResetLayoutEdits()
    {
        _layoutPos.Clear();
        foreach (var s in _screens!) _layoutPos[s.Gdi] = (s.X, s.Y);
        _layoutPrimary = _screens!.FirstOrDefault(s => s.Primary)?.Gdi;
        _layoutDirty = false;
    }

    private void RenderLayout()
    {
        // While a drag is in progress, a rebuild would replace the captured Border and break the
        // drag, so rendering is skipped until FinishDrag.
        if (_dragGdi != null) return;
        try
        {
        LayoutHost.Children.Clear();
        if (_screens!.Count == 0) return;
        var card = new StackPanel { Spacing = 10 };
        card.Children.Add(new TextBlock { Text = "mon_layout_title".Get("Monitor layout"), FontFamily = SwUi.Font("SwFontBold"), FontSize = 14.5, Foreground = SwUi.Brush("SwFgBrush") });
        card.Children.Add(new TextBlock { Text = "mon_layout_hint".Get("Drag the monitors like in Windows settings."), Style = SwUi.StyleOf("SwSetRowHint"), TextWrapping = TextWrapping.Wrap });
        var canvas = new Canvas { Height = LayoutCanvasHeight, Background = SwUi.Brush("SwPanelBrush"), HorizontalAlignment = HorizontalAlignment.Stretch };
        var viewport = new Border { CornerRadius = (CornerRadius)Application.Current.Resources["SwRadiusS"],
            BorderBrush = SwUi.Brush("SwLineBrush"), BorderThickness = new Thickness(1), Child = canvas };
        AutomationProperties.SetAutomationId(canvas, "MonLayoutCanvas");
        card.Children.Add(viewport);
        // Before the first layout pass, ActualWidth is 0, so a fixed width of 760 is used. The 2
        // pixels taken off allow for the 1-pixel viewport border on each side.
        var width = LayoutHost.ActualWidth > 100 ? LayoutHost.ActualWidth - 2 : 760;
        _layoutWidth = width;
        canvas.Width = width;
        DrawScreens(canvas, width);
        card.Children.Add(LayoutButtons());
        LayoutHost.Children.Add(new Border { Background = SwUi.Brush("SwCardBrush"), BorderBrush = SwUi.Brush("SwTileBorderBrush"),
            BorderThickness = new Thickness(1), CornerRadius = (CornerRadius)Application.Current.Resources["SwRadius"], Padding = new Thickness(18, 16, 18, 16), Child = card });
        }
        catch (Exception ex) { CrashProbe.Fail("Monitors layout render", ex); LayoutHost.Children.Clear();
            LayoutHost.Children.Add(SwUi.Row("M2,4 H11 V11 H2 Z M4,6 V9 H9 V6 Z M13,4 H22 V11 H13 Z M15,6 V9 H20 V6 Z M7,14 H17 V21 H7 Z M9,16 V19 H15 V16 Z",
                "mon_layout_title".Get("Monitor layout"),
                RefreshRateFlow.ExceptionText(ex), null, true)); }
    }

    private void DrawScreens(Canvas canvas, double width)
    {
        var minX = _screens!.Min(s => _layoutPos[s.Gdi].X);
        var minY = _screens!.Min(s => _layoutPos[s.Gdi].Y);
        var maxX = _screens!.Max(s => _layoutPos[s.Gdi].X + s.Width);
        var maxY = _screens!.Max(s => _layoutPos[s.Gdi].Y + s.Height);
        // Clamped to at least 1 so the scale division below never divides by zero.
        var wSpan = Math.Max(1, maxX - minX);
        var hSpan = Math.Max(1, maxY - minY);
        // One scale for both axes keeps the screens' aspect ratio. The factor is whichever of
        // width or height fits tighter inside the padded canvas. Example: a 3840x1080 desktop on a
        // 760-wide canvas gives min(732/3840, 162/1080) = min(0.19, 0.15) = 0.15.
        _layoutScale = Math.Min((width - LayoutPad * 2) / wSpan, (LayoutCanvasHeight - LayoutPad * 2) / hSpan);
        // These offsets centre the scaled desktop in the canvas and shift the smallest X/Y to that
        // centred origin, so negative desktop coordinates (screens left of or above the primary)
        // still land inside the canvas.
        _layoutOffsetX = (width - wSpan * _layoutScale) / 2 - minX * _layoutScale;
        _layoutOffsetY = (LayoutCanvasHeight - hSpan * _layoutScale) / 2 - minY * _layoutScale;
        var selected = _monitors!.FirstOrDefault(m => m.Key == _selected);
        var numbers = ScreenNumbers();
        foreach (var s in _screens!)
        {
            var number = numbers.IndexOf(s.Gdi) + 1;
            var names = _monitors!.Where(m => m.Device.Equals(s.Gdi, StringComparison.OrdinalIgnoreCase)).Select(m => m.Name).ToList();
            var isSelected = selected != null && selected.Device.Equals(s.Gdi, StringComparison.OrdinalIgnoreCase);
            var isPrimary = s.Gdi.Equals(_layoutPrimary, StringComparison.OrdinalIgnoreCase);
            // A box shorter than 72 canvas pixels uses smaller text and no spacing so the number
            // and name still fit.
            var compact = s.Height * _layoutScale < 72;
            var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Spacing = compact ? 0 : 2 };
            inner.Children.Add(new TextBlock { Text = number.ToString(), FontFamily = SwUi.Font("SwFontBold"), FontSize = compact ? 14 : 20,
                Foreground = SwUi.Brush(isSelected ? "SwAccHiBrush" : "SwFgBrush"), HorizontalAlignment = HorizontalAlignment.Center });
            inner.Children.Add(new TextBlock {
                Text = names.Count > 0 ? string.Join(" | ", names) : s.Gdi.Replace(@"\\.\", ""),
                FontSize = 11, Foreground = SwUi.Brush("SwMutedBrush"), TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center });
            var hz = _monitors!.FirstOrDefault(m => m.Device.Equals(s.Gdi, StringComparison.OrdinalIgnoreCase))?.CurrentHzText;
            if (hz != null || isPrimary)
            {
                var t = new TextBlock { FontSize = 10, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                if (hz != null) t.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = hz + " Hz", Foreground = SwUi.Brush("SwFgBrush") });
                if (isPrimary) t.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = (hz != null ? " · " : "") + "disp_mon_primary".Get("Primary"), Foreground = SwUi.Brush("SwAccHiBrush") });
                inner.Children.Add(t);
            }
            // The 3 pixels taken off leave a visible gap between screens that touch. The 24x18
            // minimum keeps tiny screens large enough to grab.
            var box = new Border { Width = Math.Max(24, s.Width * _layoutScale - 3), Height = Math.Max(18, s.Height * _layoutScale - 3),
                Background = SwUi.Brush(isSelected ? "SwAccSoftBrush" : "SwCardBrush"), BorderBrush = SwUi.Brush(isSelected ? "SwAccBrush" : "SwTileBorderBrush"),
                BorderThickness = new Thickness(isSelected ? 2 : 1), CornerRadius = new CornerRadius(6), Padding = new Thickness(4),
                Child = inner, Tag = s.Gdi, ManipulationMode = ManipulationModes.None };
            AutomationProperties.SetAutomationId(box, "MonLayout_" + s.Gdi.Replace(@"\\.\", ""));
            AutomationProperties.SetName(box, number + " " + string.Join(" | ", names));
            var (sx, sy) = _layoutPos[s.Gdi];
            Canvas.SetLeft(box, sx * _layoutScale + _layoutOffsetX);
            Canvas.SetTop(box, sy * _layoutScale + _layoutOffsetY);
            box.PointerPressed += Screen_PointerPressed;
            box.PointerMoved += Screen_PointerMoved;
            box.PointerReleased += Screen_PointerReleased;
            // Losing capture (for example, to another window) ends the drag the same way a release
            // does, so _dragGdi cannot stay set and block rendering.
            box.PointerCaptureLost += (s2, e2) => FinishDrag(s2 as Border);
            canvas.Children.Add(box);
        }
    }

    private FrameworkElement LayoutButtons()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var selected = _monitors!.FirstOrDefault(m => m.Key == _selected);
        var busy = RefreshRateFlow.IsApplying;
        var setPrimary = new Button { Content = "mon_layout_make_primary".Get("Make primary"), Style = SwUi.StyleOf("SwBtn2"),
            IsEnabled = !busy && selected != null && _screens!.Count > 1 && !selected.Device.Equals(_layoutPrimary, StringComparison.OrdinalIgnoreCase) };
        AutomationProperties.SetAutomationId(setPrimary, "MonLayoutPrimary");
        // Making a screen primary applies right away instead of waiting for Apply. The button is
        // only enabled when a monitor is selected, so selected is non-null here.
        setPrimary.Click += async (_, _) => { _layoutPrimary = selected!.Device; _layoutDirty = true; await ApplyLayoutAsync(); };
        row.Children.Add(setPrimary);
        var apply = new Button { Content = "mon_layout_apply".Get("Apply"), Style = SwUi.StyleOf("SwAccentButton"), IsEnabled = !busy && _layoutDirty };
        AutomationProperties.SetAutomationId(apply, "MonLayoutApply");
        apply.Click += async (_, _) => await ApplyLayoutAsync();
        row.Children.Add(apply);
        var reset = new Button { Content = "mon_layout_reset".Get("Undo changes"), Style = SwUi.StyleOf("SwBtn2"), IsEnabled = !busy && _layoutDirty };
        AutomationProperties.SetAutomationId(reset, "MonLayoutReset");
        reset.Click += async (_, _) => { ResetLayoutEdits(); Render(); await Task.Yield(); };
        row.Children.Add(reset);
        if (_layoutDirty) row.Children.Add(new TextBlock { Text = "mon_layout_pending".Get("Not applied yet"), Style = SwUi.StyleOf("SwSetRowHint"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) });
        return row;
    }

#if MONITORSVIEW_PLANNER_GENERATION // stays out: another generation of the layout apply (DisplayTopologyInspector/Planner/ApplyFlow, StatusHint, LanguageManager, RefreshRateFlow.BeginCancel/FinishAsync); the built one goes through MonitorsView.LayoutRun RunLayoutAsync (see MonitorsView.Members)
    private async Task ApplyLayoutAsync()
    {
        var lang = LanguageManager.Instance;
        string rlAppliedFmt = "mon_layout_applied_fmt".Get("Monitor layout applied ({0}).");
        // The checkpoint is captured before applying so that ConfirmOrRevertAsync can restore the
        // old topology if the user does not confirm.
        var checkpoint = DisplayTopologyInspector.CaptureCheckpoint();
        var plan = DisplayTopologyPlanner.BuildPlan(_screens!, _layoutPrimary!, _layoutPos);
        var result = await DisplayTopologyApplyFlow.ApplyAsync(plan, lang);
        // A null result means the apply step itself failed, so no confirmation is shown.
        if (result == null)
        {
            StatusHint.Show(StatusHintLevel.Error, "mon_layout_title", "Monitor layout", "mon_layout_failed_help", "Nothing was changed.");
            return;
        }
        // This waits for the user to confirm. A cancel or revert leaves the edits dirty, so the
        // user can try again or undo.
        var move = await DisplayTopologyApplyFlow.ConfirmOrRevertAsync(XamlRoot, checkpoint, result, lang, token: RefreshRateFlow.BeginCancel());
        if (move == DisplayTopologyMoveResult.CancelledByUser)
        {
            StatusHint.Show(StatusHintLevel.Info, "mon_layout_title", "Monitor layout", "mon_layout_failed_help", "Cancelled.");
            _ = RefreshRateFlow.FinishAsync(null);
            return;
        }
        if (move == DisplayTopologyMoveResult.Reverted)
        {
            StatusHint.Show(StatusHintLevel.Error, "mon_layout_title", "Monitor layout", "mon_layout_failed_help", "Reverted — nothing was changed.");
            _ = RefreshRateFlow.FinishAsync(null);
            return;
        }
        // The layout is read back from the system after success, so the drawing reflects the
        // positions Windows actually accepted rather than the ones that were requested.
        _layoutDirty = false;
        await ReadLayoutAsync();
        StatusHint.ClearArea("mon_layout_title");
        StatusHint.Show(StatusHintLevel.Success, "mon_layout_title", "Monitor layout", rlAppliedFmt, string.Format(result.PositionText));
        _ = RefreshRateFlow.FinishAsync(null);
    }
#endif

  #endregion

  #region Monitor-Anordnung per Drag

    private void Screen_PointerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // No drag can start while a display change is being applied.
        if (sender is not Border b || b.Tag is not string gdi || b.Parent is not Canvas canvas || RefreshRateFlow.IsApplying) return;
        _dragGdi = gdi;
        _dragStart = e.GetCurrentPoint(canvas).Position;
        _dragFrom = _layoutPos[gdi];
        _dragMoved = false;
        // If capture fails, the drag state is cleared at once. Otherwise RenderLayout would stay
        // blocked by _dragGdi.
        if (!b.CapturePointer(e.Pointer)) { _dragGdi = null; return; }
        e.Handled = true;
    }

    private void Screen_PointerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (_dragGdi == null || sender is not Border b || b.Tag is not string gdi || gdi != _dragGdi
            || b.Parent is not Canvas canvas) return;
        var p = e.GetCurrentPoint(canvas).Position;
        var dx = p.X - _dragStart.X;
        var dy = p.Y - _dragStart.Y;
        // A drag only starts once the pointer has travelled 10 canvas pixels (sum of |dx| and
        // |dy|), so a plain click selects a screen without nudging its position.
        if (!_dragMoved && Math.Abs(dx) + Math.Abs(dy) < 10) return;
        _dragMoved = true;
        // Canvas deltas are divided by the layout scale to get desktop pixels, rounded to whole
        // pixels. At scale 0.05, a 25-pixel move becomes 500 desktop pixels. Only _layoutPos
        // changes here; _screens keeps the layout that is actually applied.
        _layoutPos[gdi] = (_dragFrom.X + (int)Math.Round(dx / _layoutScale), _dragFrom.Y + (int)Math.Round(dy / _layoutScale));
        Canvas.SetLeft(b, _layoutPos[gdi].X * _layoutScale + _layoutOffsetX);
        Canvas.SetTop(b, _layoutPos[gdi].Y * _layoutScale + _layoutOffsetY);
        e.Handled = true; // kein Parent-Click / Seitennavigation durch Drag
    }

    private void Screen_PointerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (sender is Border b)
        {
            // Releasing capture here also raises PointerCaptureLost, so FinishDrag can run twice
            // and has to tolerate that.
            b.ReleasePointerCapture(e.Pointer);
            FinishDrag(b);
        }
        e.Handled = true;
    }
  #endregion
}
