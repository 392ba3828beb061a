/*
 * Runs a small always-on-top dock window that shows one square button per open app and reports
 * clicks back through the focus and close callbacks. SetItems rebuilds the buttons only when the
 * list's signature changes. PlaceIn or PlaceAfter record a placement area, and Relayout then sizes
 * and moves the window and shows it. The window stays hidden until an area has been given and the
 * list is not empty. Show and Hide track visibility in a flag, so repeated calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Scale;

namespace lanneren.Engine.Windows;

/// <summary>The overlay's own running-apps dock: a separate window floating beside the tray cluster,
/// showing every open top-level app as a flat squarish icon. Click = bring forward; middle-click = close.</summary>
public sealed class OverlayTaskStripWindow : AppWindowBase
{
    internal readonly record struct Item(string Id, string Title, string Icon, bool Front);

    /// <summary>
    /// Side of each square button in DIPs; Relayout also uses it to compute the window width.
    /// </summary>
    private const int Cell = 44;
    private const int Pad = 6;
    private readonly Action<string> _focus;
    private readonly Action<string> _close;
    private readonly StackPanel _row;
    /// <summary>
    /// Signature of the last list that was built; an identical list skips the rebuild.
    /// </summary>
    private string _sig = "";
    private int _count;
    private bool _shown;
    /// <summary>
    /// int.MinValue means no placement area yet, and both Relayout and Show return early while it
    /// holds.
    /// </summary>
    private int _areaX = int.MinValue;
    private int _areaY, _areaW, _areaH;
    /// <summary>
    /// int.MinValue here selects the standalone corner layout; PlaceAfter sets a real anchor, and
    /// PlaceIn clears it.
    /// </summary>
    private int _afterX = int.MinValue, _afterMidY;

    public OverlayTaskStripWindow(Action<string> focus, Action<string> close)
    {
        _focus = focus;
        _close = close;
        _row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        Content = new Border
        {
            Background = Application.Current.Resources["SwCardHiBrush"] as Microsoft.UI.Xaml.Media.Brush,
            BorderBrush = Application.Current.Resources["SwCtlLineBrush"] as Microsoft.UI.Xaml.Media.Brush,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(Pad - 1),
            Child = _row
        };
        UseOverlaySolidChrome();
        // Fixed size, no maximize or minimize, always on top and borderless; the window also stays
        // out of the app switchers.
        if (AppWindow.Presenter is OverlappedPresenter op)
        {
            op.IsResizable = false;
            op.IsMaximizable = false;
            op.IsMinimizable = false;
            op.IsAlwaysOnTop = true;
            op.SetBorderAndTitleBar(false, false);
        }
        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
    }

    internal nint Hwnd => WinRT.Interop.WindowNative.GetWindowHandle(this);

    /// <summary>Keep the strip above other windows while it is shown.</summary>
    internal void KeepTopmost()
    {
        // Re-asserting topmost is skipped while hidden, so this call never raises a hidden strip.
        if (_shown) WindowDwmHelper.SetTopmost(this, true);
    }

    internal void SetItems(IReadOnlyList<Item> items)
    {
        // The signature covers Id, Title and Front but not Icon, so a change of icon alone does
        // not rebuild the buttons.
        string sig = string.Join("|", items.Select(i => i.Id + ":" + i.Title + ":" + i.Front));
        if (sig == _sig) return;
        _sig = sig;
        _row.Children.Clear();
        foreach (Item it in items) _row.Children.Add(Button(it));
        _count = items.Count;
        // An empty list hides the strip and skips Relayout, because Relayout returns early when
        // the count is 0.
        if (_count == 0) { Hide(); return; }
        Relayout();
        Show();
    }

    public void PlaceIn(int gx, int gy, int gw, int gh)
    {
        _areaX = gx; _areaY = gy; _areaW = gw; _areaH = gh; _afterX = int.MinValue;
        Relayout();
    }

    public void PlaceAfter(int gx, int gy, int gw, int gh, int x, int midY)
    {
        _areaX = gx; _areaY = gy; _areaW = gw; _areaH = gh; _afterX = x; _afterMidY = midY;
        Relayout();
    }

    public override void SafeDismiss()
    {
        Hide();
        base.SafeDismiss();
    }

    private void Relayout()
    {
        if (_areaX == int.MinValue || _count == 0) return;
        double scale = WindowScalingHelper.GetWindowDpiScale(this);
        // Buttons, plus 4-DIP gaps between them, plus padding on both sides, scaled to pixels: 3
        // items give 3*44 + 2*4 + 12 = 152 DIPs, which is 228 px at scale 1.5.
        int w = (int)Math.Round((_count * Cell + Math.Max(0, _count - 1) * 4 + Pad * 2) * scale);
        int h = (int)Math.Round(56 * scale);
        // Beside the tray cluster when handed one, else a standalone corner at the area's end.
        int x = _afterX != int.MinValue ? Math.Min(_afterX + 10, _areaX + _areaW - w - 8) : _areaX + Math.Max(8, _areaW - w - 16);
        // In anchored mode the strip is centred on midY; otherwise its bottom sits 14 px above the
        // area's bottom edge.
        int y = _afterX != int.MinValue ? _afterMidY - h / 2 : _areaY + _areaH - h - 14;
        // With an anchor, x is 10 px after it but capped 8 px short of the area's right end.
        // Standalone, an area 1920 wide and a strip 228 wide give x = areaX + 1676.
        AppWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(x, y, w, h));
        Show();
    }

    private void Show()
    {
        // Showing waits for a placement area, so a first SetItems before PlaceIn leaves the strip
        // hidden until the later Relayout shows it.
        if (_shown || _areaX == int.MinValue) return;
        // The flag is set before the try, so a show that throws still counts as shown and is not
        // tried again.
        _shown = true;
        try
        {
            WindowDwmHelper.PinOverlayNoActivate(this);
            // The false argument shows the window without activating it, so the strip does not
            // take focus from the app the user is in.
            AppWindow.Show(false);
            WindowDwmHelper.SetWindowedCorners(this, true);
        }
        catch { }
    }

    private void Hide()
    {
        if (!_shown) return;
        _shown = false;
        try { WindowDwmHelper.HideWindow(this); } catch { }
    }

    private Button Button(Item item)
    {
        FrameworkElement face;
        // A one-character icon is drawn as a font glyph; any other length names an embedded PNG
        // under overlay/.
        if (item.Icon.Length != 1)
        {
            face = new Image { Source = EmbeddedAssets.GetBitmap("overlay/" + item.Icon + ".png", 48), Width = 24, Height = 24 };
        }
        else
        {
            face = new FontIcon { Glyph = item.Icon, FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 18 };
        }
        Border dot = new()
        {
            Height = 3, Width = item.Front ? 16 : 6, CornerRadius = new CornerRadius(1.5),
            Background = (item.Front ? Application.Current.Resources["SwAccBrush"] : Application.Current.Resources["SwMutedBrush"]) as Microsoft.UI.Xaml.Media.Brush,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 2)
        };
        Grid content = new() { Width = Cell, Height = Cell };
        // The 4-DIP bottom margin lifts the icon clear of the indicator bar below it.
        content.Children.Add(new Border { Child = face, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 0, 4) });
        content.Children.Add(dot);
        Button button = new()
        {
            Content = content, Padding = new Thickness(0), Width = Cell, Height = Cell, CornerRadius = new CornerRadius(8),
            Style = Application.Current.Resources["SwGhostButton"] as Style,
            Background = item.Front ? Application.Current.Resources["SwAccSoftBrush"] as Microsoft.UI.Xaml.Media.Brush : null
        };
        ToolTipService.SetToolTip(button, item.Title);
        AutomationProperties.SetName(button, item.Title);
        AutomationProperties.SetAutomationId(button, "TaskStrip_" + item.Id);
        button.Click += (a, b) => _focus.Invoke(item.Id);
        // Click reports the normal button press as focus; middle-button closing is caught here,
        // and only a middle-button release triggers _close.
        button.PointerReleased += (a, e) =>
        {
            if (e.GetCurrentPoint(button).Properties.PointerUpdateKind == PointerUpdateKind.MiddleButtonReleased)
                _close.Invoke(item.Id);
        };
        return button;
    }
}
