using System.Runtime.InteropServices;
using H.NotifyIcon;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core.Compat;
using lanneren.Engine.Scale;
using global::Windows.Graphics;

namespace lanneren.Engine.Windows;

/// <summary>
/// The tray icon's menu: a borderless window whose rows the tray menu builder adds to
/// <see cref="TrayItemsPanel"/>. A row can open one child menu beside it; child menus close with
/// their parent.
/// </summary>
public sealed partial class TrayContextMenuWindow : AppWindowBase
{
    private const int Margin = 8;
    private TrayContextMenuWindow? _child;
    private Border? _childRow;
    private bool _closed;

    public TrayContextMenuWindow()
    {
        InitializeComponent();
        UseToastChrome(false);
        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
        if (AppWindow.Presenter is OverlappedPresenter p)
        {
            p.IsResizable = false;
            p.IsMaximizable = false;
            p.IsMinimizable = false;
            p.IsAlwaysOnTop = true;
        }
        Closed += (_, _) =>
        {
            _closed = true;
            CloseChildren();
        };
    }

    /// <summary>Shows the menu above the pointer, which is on the tray icon when the menu opens.</summary>
    public void ShowAt(TaskbarIcon? icon)
    {
        GetCursorPos(out var cursor);
        var size = MeasurePixels();
        // The menu opens above and left of the pointer, so it grows away from the taskbar.
        PlaceClamped(new PointInt32(cursor.X - size.Width, cursor.Y - size.Height), size);
        AppWindow.Show(true);
        Activate();
    }

    /// <summary>Screen point (pixels) of the row's right or left edge at its top.</summary>
    public PointInt32 GetRowScreenPoint(Border row, bool anchorRight)
    {
        var scale = WindowScalingHelper.GetWindowDpiScale(this);
        var origin = row.TransformToVisual(null).TransformPoint(new global::Windows.Foundation.Point(anchorRight ? row.ActualWidth : 0, 0));
        var pos = AppWindow.Position;
        return new PointInt32(pos.X + (int)Math.Round(origin.X * scale), pos.Y + (int)Math.Round(origin.Y * scale));
    }

    /// <summary>
    /// Opens a child menu beside <paramref name="row"/>, filled by <paramref name="populate"/>.
    /// Where there is no room on the right, it opens on the left of the row (itemWidth to the left
    /// of the anchor). Hovering the same row again keeps the open child.
    /// </summary>
    public void OpenChildMenu(Action<StackPanel, TrayContextMenuWindow> populate, PointInt32 anchor, int itemWidth, Border row)
    {
        if (_child != null && ReferenceEquals(_childRow, row))
            return;
        CloseChildren();

        var child = new TrayContextMenuWindow();
        populate(child.TrayItemsPanel, child);
        var size = child.MeasurePixels();
        var work = DisplayArea.GetFromPoint(anchor, DisplayAreaFallback.Nearest).WorkArea;
        var x = anchor.X;
        if (x + size.Width > work.X + work.Width)
            x = anchor.X - itemWidth - size.Width;
        child.PlaceClamped(new PointInt32(x, anchor.Y), size);
        _child = child;
        _childRow = row;
        child.AppWindow.Show(false);
    }

    /// <summary>Closes the open child menu (and its children), if any.</summary>
    public void CloseChildren()
    {
        var child = _child;
        _child = null;
        _childRow = null;
        child?.CloseWithChildren();
    }

    /// <summary>Closes this menu after its child menus.</summary>
    public void CloseWithChildren()
    {
        CloseChildren();
        if (_closed) return;
        _closed = true;
        try { Close(); } catch { }
    }

    /// <summary>True when the screen point (pixels) lies on this menu or one of its child menus.</summary>
    public bool ContainsScreenPoint(int x, int y)
    {
        if (!_closed && AppWindow.IsVisible)
        {
            var pos = AppWindow.Position;
            var size = AppWindow.Size;
            if (x >= pos.X && x < pos.X + size.Width && y >= pos.Y && y < pos.Y + size.Height)
                return true;
        }
        return _child?.ContainsScreenPoint(x, y) ?? false;
    }

    private SizeInt32 MeasurePixels()
    {
        var scale = WindowScalingHelper.GetWindowDpiScale(this);
        Root.Measure(new global::Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        var w = Math.Max(Root.DesiredSize.Width, TrayItemsPanel.MinWidth + Root.Padding.Left + Root.Padding.Right);
        return new SizeInt32((int)Math.Ceiling(w * scale), (int)Math.Ceiling(Root.DesiredSize.Height * scale));
    }

    private void PlaceClamped(PointInt32 topLeft, SizeInt32 size)
    {
        var work = DisplayArea.GetFromPoint(topLeft, DisplayAreaFallback.Nearest).WorkArea;
        var height = Math.Min(size.Height, work.Height - 2 * Margin);
        var x = Math.Max(work.X + Margin, Math.Min(topLeft.X, work.X + work.Width - size.Width - Margin));
        var y = Math.Max(work.Y + Margin, Math.Min(topLeft.Y, work.Y + work.Height - height - Margin));
        AppWindow.MoveAndResize(new RectInt32(x, y, size.Width, height));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT point);
}
