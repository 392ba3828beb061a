/*
 * Gives WinUI code a set of window helpers. It resolves the AppWindow behind a XAML Window through
 * its native handle, and hides that window or checks whether it is visible. It drags a window by a
 * custom title bar, moving it by hand under pointer capture and restoring a maximized window under
 * the cursor. It routes work onto a DispatcherQueue, which Initialize must supply before Queue,
 * CheckAccess, Invoke or BeginInvoke can be used. It also provides a UniformGrid panel whose row
 * and column counts are computed during measure and reused during arrange.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;
using WinRT.Interop;

namespace lanneren.Core.Compat;

internal static class WindowAppWindow
{
    /// <summary>
    /// Returns null instead of throwing when the window is null, has no handle, its handle no
    /// longer names a live window, or any interop call fails, so callers can treat null as "nothing
    /// to act on".
    /// </summary>
    public static AppWindow? TryGet(Window? window)
    {
        if (window == null) { return null; }
        try
        {
            var h = WindowNative.GetWindowHandle(window);
            if (h == IntPtr.Zero || !IsWindow(h)) { return null; }
            return AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(h));
        }
        catch { return null; }
    }

    public static void TryHide(Window? window)
    {
        var appWindow = TryGet(window);
        if (appWindow == null) { return; }
        try
        {
            // The window is taken out of the task switchers before it is hidden; any failure in
            // either step is ignored.
            WindowDwmHelper.TrySetShownInSwitchers(appWindow, false);
            appWindow.Hide();
        }
        catch { }
    }

    /// <summary>
    /// Needs both a live, Win32-visible handle and a visible AppWindow; when the AppWindow cannot
    /// be resolved after the handle checks pass, the Win32 answer (visible) stands.
    /// </summary>
    public static bool IsReallyVisible(Window? window)
    {
        try
        {
            if (window == null) { return false; }
            var h = WindowNative.GetWindowHandle(window);
            if (h == IntPtr.Zero || !IsWindow(h) || !IsWindowVisible(h)) { return false; }
            return TryGet(window)?.IsVisible ?? true;
        }
        catch
        {
            return false;
        }
    }

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hWnd);
    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);
}

internal static class TitleBarDrag
{
    /// <summary>
    /// Keyed weakly by the bar element, so holding a detach action does not keep the bar alive; the
    /// next Attach on the same bar runs it to unhook the previous call's closures.
    /// </summary>
    private static readonly ConditionalWeakTable<UIElement, Action> Detachers = new();

    /// <summary>
    /// Drives a two-step state: a left press on a non-interactive part of the bar arms it, and a
    /// move past DragSlop starts the drag; release, cancel, lost capture or a lifted button ends it
    /// through Release.
    /// </summary>
    public static void Attach(Window window, UIElement bar, bool doubleClickMaximize = false)
    {
        if (bar == null) { return; }

        // Clears the window's caption and passthrough regions so pointer input over the bar
        // reaches these handlers rather than the system's non-client handling.
        ClearCaptionRegions(window);

        var armed = false;
        var dragging = false;
        // Only MainWindow drags are reported to ZoneEngine, as OwnDragStart and OwnDragEnd calls.
        var zones = window is MainWindow;
        var pressCursor = new PointInt32();
        var pressWindow = new PointInt32();
        Pointer? captured = null;

        nint WindowHandle() => WindowNative.GetWindowHandle(window);

        // OwnDragEnd is sent only when a drag actually started, pairing it with the OwnDragStart
        // in OnPointerMoved.
        void Release()
        {
            if (dragging && zones) { lanneren.Services.Zones.ZoneEngine.OwnDragEnd(WindowHandle()); }
            armed = false;
            dragging = false;
            if (captured != null)
            {
                try { bar.ReleasePointerCapture(captured); }
                catch { }
                captured = null;
            }
        }

        // Runs the detacher stored by an earlier Attach on this bar, because each call's handlers
        // are new closures that only that detacher can unsubscribe.
        if (Detachers.TryGetValue(bar, out var detachPrevious)) { detachPrevious(); }
        bar.PointerPressed -= OnPointerPressed;
        bar.PointerMoved -= OnPointerMoved;
        bar.PointerReleased -= OnPointerReleased;
        bar.PointerCanceled -= OnPointerCanceled;
        bar.PointerCaptureLost -= OnPointerCanceled;
        bar.PointerPressed += OnPointerPressed;
        bar.PointerMoved += OnPointerMoved;
        bar.PointerReleased += OnPointerReleased;
        bar.PointerCanceled += OnPointerCanceled;
        bar.PointerCaptureLost += OnPointerCanceled;
        // DoubleTapped is subscribed only on request; the detacher removes it either way.
        if (doubleClickMaximize)
        {
            bar.DoubleTapped -= OnDoubleTapped;
            bar.DoubleTapped += OnDoubleTapped;
        }
        Detachers.AddOrUpdate(bar, () =>
        {
            bar.PointerPressed -= OnPointerPressed;
            bar.PointerMoved -= OnPointerMoved;
            bar.PointerReleased -= OnPointerReleased;
            bar.PointerCanceled -= OnPointerCanceled;
            bar.PointerCaptureLost -= OnPointerCanceled;
            bar.DoubleTapped -= OnDoubleTapped;
        });
        // Ends Attach here; the handlers below are local functions sharing the state captured
        // above.
        return;

        void OnPointerPressed(object sender, PointerRoutedEventArgs e)
        {
            if (!e.GetCurrentPoint(bar).Properties.IsLeftButtonPressed) { return; }
            // Presses on buttons, text boxes and the other controls listed in IsInteractive are
            // left to those controls.
            if (IsInteractive(e.OriginalSource as DependencyObject)) { return; }
            var appWindow = WindowAppWindow.TryGet(window);
            if (appWindow == null) { return; }
            armed = true;
            dragging = false;
            // Screen-space press points let each move place the window at start position plus
            // total cursor delta, not by adding small per-event steps.
            pressCursor = CursorScreen();
            pressWindow = appWindow.Position;
            try
            {
                // Capture keeps move events coming when a fast drag carries the cursor off the
                // bar; if capture fails, the drag still runs but nothing is released later.
                bar.CapturePointer(e.Pointer);
                captured = e.Pointer;
            }
            catch { captured = null; }
        }

        void OnPointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (!armed) { return; }
            // Reads the physical button state, so a release that never raised PointerReleased
            // still ends the drag on the next move.
            if (!IsLeftButtonDown())
            {
                Release();
                return;
            }
            var cursor = CursorScreen();
            var dx = cursor.X - pressCursor.X;
            var dy = cursor.Y - pressCursor.Y;
            if (!dragging)
            {
                // Squared distance against a 6 px radius: dx=3, dy=4 gives 25 < 36 and the bar
                // stays armed; dx=5, dy=4 gives 41 and the drag begins.
                if ((dx * dx) + (dy * dy) < DragSlop * DragSlop) { return; }
                // May restore a maximized window and replace both press points; returns false only
                // when the AppWindow is gone.
                if (!TryBeginDrag(window, bar, ref pressCursor, ref pressWindow))
                {
                    Release();
                    return;
                }
                dragging = true;
                if (zones) { lanneren.Services.Zones.ZoneEngine.OwnDragStart(WindowHandle()); }
            }
            var appWindow = WindowAppWindow.TryGet(window);
            if (appWindow == null)
            {
                Release();
                return;
            }
            // Window origin at press plus cursor movement since press, e.g. press window (100,50)
            // and delta (30,-10) moves it to (130,40).
            appWindow.Move(new PointInt32(pressWindow.X + dx, pressWindow.Y + dy));
        }

        void OnPointerReleased(object sender, PointerRoutedEventArgs e) => Release();

        void OnPointerCanceled(object sender, PointerRoutedEventArgs e) => Release();

        void OnDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
        {
            if (IsInteractive(e.OriginalSource as DependencyObject)) { return; }
            // Releases first so the arm set by the second press does not outlive the maximize
            // toggle.
            Release();
            ToggleMaximize(window);
        }
    }

    /// <summary>
    /// For a maximized overlapped window, restores it so the cursor keeps its horizontal share of
    /// the width and its height within the bar. For example, a 1920-wide window grabbed 960 px from
    /// its left gives shareX 0.5, so a 1200-wide restored window is placed with its left edge 600
    /// px left of the cursor.
    /// </summary>
    private static bool TryBeginDrag(Window window, UIElement bar, ref PointInt32 pressCursor, ref PointInt32 pressWindow)
    {
        var appWindow = WindowAppWindow.TryGet(window);
        if (appWindow == null) { return false; }
        if (appWindow.Presenter is OverlappedPresenter presenter && presenter.State == OverlappedPresenterState.Maximized)
        {
            var cursor = CursorScreen();
            var origin = appWindow.Position;
            var size = appWindow.Size;
            var placement = new WindowPlacement { Length = Marshal.SizeOf<WindowPlacement>() };
            // The restored size comes from the window's normal rectangle; if GetWindowPlacement
            // fails, two thirds of the maximized size is used.
            var restoredSize = GetWindowPlacement(WindowNative.GetWindowHandle(window), ref placement);
            var restoreWidth = restoredSize ? placement.NormalR - placement.NormalL : size.Width * 2 / 3;
            var restoreHeight = restoredSize ? placement.NormalB - placement.NormalT : size.Height * 2 / 3;
            // Bar height is in DIPs and screen points are in pixels; missing XamlRoot or a
            // non-positive scale falls back to 1.
            var scale = bar.XamlRoot?.RasterizationScale is > 0 and var value ? value : 1;
            var shareX = size.Width > 0 ? Math.Clamp((double)(cursor.X - origin.X) / size.Width, 0, 1) : 0.5;
            // Keeps the cursor at least 4 px inside the bar: a 32 DIP bar at scale 1.5 is 48 px,
            // so barY lies in 4..44; the upper bound never drops below 5.
            var barY = Math.Clamp(cursor.Y - origin.Y, 4, Math.Max(5, (int)(bar.RenderSize.Height * scale) - 4));
            presenter.Restore();
            var origin2 = new PointInt32(cursor.X - (int)(restoreWidth * shareX), cursor.Y - barY);
            appWindow.MoveAndResize(new RectInt32(origin2.X, origin2.Y, restoreWidth, restoreHeight));
            pressCursor = cursor;
            pressWindow = origin2;
        }
        return true;
    }

    private static PointInt32 CursorScreen()
    {
        GetCursorPos(out var point);
        return new PointInt32(point.X, point.Y);
    }

    public static void ClearCaptionRegions(Window? window)
    {
        try
        {
            var appWindow = WindowAppWindow.TryGet(window);
            if (appWindow == null) { return; }
            var pointerSource = InputNonClientPointerSource.GetForWindowId(appWindow.Id);
            pointerSource.ClearRegionRects(NonClientRegionKind.Caption);
            pointerSource.ClearRegionRects(NonClientRegionKind.Passthrough);
        }
        catch { }
    }

    private static void ToggleMaximize(Window window)
    {
        // Only overlapped presenters are toggled; other presenters and a missing AppWindow are
        // ignored.
        if (WindowAppWindow.TryGet(window)?.Presenter is not OverlappedPresenter presenter) { return; }
        if (presenter.State == OverlappedPresenterState.Maximized) { presenter.Restore(); }
        else { presenter.Maximize(); }
    }

    private static bool IsInteractive(DependencyObject? source)
    {
        // Walks up the visual tree from the hit element, so a press on text inside a button still
        // counts as interactive.
        for (var cursor = source; cursor != null; cursor = VisualTreeHelper.GetParent(cursor))
        {
            if (cursor is ButtonBase or TextBox or ComboBox or Slider or ToggleSwitch) { return true; }
        }
        return false;
    }

    private const int VkLButton = 0x01;
    private const double DragSlop = 6;
    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out PointNative lpPoint);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
    /// <summary>
    /// The high-order bit of GetAsyncKeyState is set while the key is down at the time of the call.
    /// </summary>
    internal static bool IsLeftButtonDown() => (GetAsyncKeyState(VkLButton) & 0x8000) != 0;
    [DllImport("user32.dll")]
    private static extern bool GetWindowPlacement(nint hwnd, ref WindowPlacement placement);
    private struct PointNative
    {
        public int X;
        public int Y;
    }
    /// <summary>
    /// Field order follows the Win32 WINDOWPLACEMENT layout (length, flags, showCmd, min point, max
    /// point, normal rectangle); Length must be filled in before the call.
    /// </summary>
    private struct WindowPlacement
    {
        public int Length, Flags, ShowCmd, MinX, MinY, MaxX, MaxY;
        public int NormalL, NormalT, NormalR, NormalB;
    }
}

/// <summary>
/// Single point for marshalling work onto the WinUI dispatcher queue.
/// <c>Invoke</c> blocks until the work has run on the dispatcher thread;
/// <see cref="Enqueue"/> and <see cref="BeginInvoke"/> do not wait.
/// </summary>
public static class UiDispatcher
{
    /// <summary>
    /// Null until Initialize is called; Queue throws while it is null, and Enqueue runs actions
    /// inline instead.
    /// </summary>
    private static DispatcherQueue? _queue;

    public static void Initialize(DispatcherQueue queue) => _queue = queue;

    public static DispatcherQueue Queue =>
        _queue ?? throw new InvalidOperationException("UiDispatcher.Initialize was not called yet.");

    public static bool CheckAccess() => Queue.HasThreadAccess;

    /// <summary>True when the dispatcher is reachable and we are already on its thread.</summary>
    public static bool TryCheckAccess()
    {
        try { return _queue != null && _queue.HasThreadAccess; }
        catch { return false; }
    }

    /// <summary>
    /// Runs <paramref name="work"/> on the thread pool when called from the dispatcher
    /// thread; otherwise runs it directly.
    /// </summary>
    public static Task OffUi(Func<Task> work)
    {
        if (work == null) { return Task.CompletedTask; }
        // On the dispatcher thread the work is moved to the thread pool; elsewhere it starts on
        // the calling thread. A null delegate yields a completed task.
        return TryCheckAccess() ? Task.Run(work) : work();
    }

    /// <summary>
    /// Queues the action without waiting. <paramref name="done"/> completes when the action
    /// has run, faults with its exception, or completes when the queue refuses the action.
    /// Runs inline when no dispatcher has been set.
    /// </summary>
    public static void Enqueue(Action action, TaskCompletionSource? done = null)
    {
        // With no dispatcher set, the action runs synchronously on the caller's thread and done is
        // settled before returning.
        if (_queue == null)
        {
            try { action(); done?.TrySetResult(); }
            catch (Exception ex) { done?.TrySetException(ex); }
            return;
        }

        var accepted = _queue.TryEnqueue(() =>
        {
            try
            {
                action();
                done?.TrySetResult();
            }
            catch (Exception ex)
            {
                done?.TrySetException(ex);
            }
        });
        // A refused action never runs, yet done completes successfully so awaiting callers are not
        // left hanging.
        if (!accepted) { done?.TrySetResult(); }
    }

    public static void Invoke(System.Action action)
    {
        // Runs inline on the dispatcher thread, since queueing and then blocking that same thread
        // on the event would never return.
        if (Queue.HasThreadAccess) { action(); return; }

        using var done = new System.Threading.ManualResetEventSlim();
        Exception? error = null;
        var accepted = Queue.TryEnqueue(() =>
        {
            try { action(); }
            catch (Exception ex) { error = ex; }
            finally { done.Set(); }
        });
        // A refused action is dropped, as in Enqueue, so the caller does not wait for it.
        if (!accepted) { return; }
        // Blocks the calling thread until the queued action has finished, whether it succeeded or
        // threw.
        done.Wait();
        if (error != null) { throw error; }
    }

    public static T Invoke<T>(Func<T> func)
    {
        if (Queue.HasThreadAccess) { return func(); }

        using var done = new System.Threading.ManualResetEventSlim();
        var result = default(T);
        Exception? error = null;
        var accepted = Queue.TryEnqueue(() =>
        {
            try { result = func(); }
            catch (Exception ex) { error = ex; }
            finally { done.Set(); }
        });
        // Unlike the void overload, a refusal throws, because there is no result to return.
        if (!accepted) { throw new InvalidOperationException("The dispatcher queue did not accept the work."); }
        done.Wait();
        if (error != null) { throw error; }
        return result!;
    }

    /// <summary>
    /// Runs the action on the UI thread (inline when already there) and completes when it has run;
    /// the task faults with the action's exception.
    /// </summary>
    public static Task RunOnUiAsync(System.Action action)
    {
        if (action == null) { return Task.CompletedTask; }
        if (TryCheckAccess())
        {
            try { action(); return Task.CompletedTask; }
            catch (Exception ex) { return Task.FromException(ex); }
        }
        // RunContinuationsAsynchronously keeps awaiting code from running inside TrySetResult on
        // the UI thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(action, done);
        return done.Task;
    }

    /// <summary>
    /// Fire-and-forget: the return value of TryEnqueue is discarded, and an exception from the
    /// action goes to CrashProbe.Fail instead of escaping into the dispatcher loop.
    /// </summary>
    public static void BeginInvoke(System.Action action) =>
        Queue.TryEnqueue(() =>
        {
            try { action(); } catch (Exception ex) { CrashProbe.Fail("UiDispatcher.BeginInvoke", ex); }
        });
}

/// <summary>
/// Panel equivalent of <c>System.Windows.Controls.Primitives.UniformGrid</c>.
/// </summary>
public sealed class UniformGrid : Panel
{
    /// <summary>
    /// Changing any of the three properties invalidates measure, which recomputes the grid shape.
    /// </summary>
    public static readonly DependencyProperty RowsProperty =
        DependencyProperty.Register(nameof(Rows), typeof(int), typeof(UniformGrid),
            new PropertyMetadata(0, static (d, _) => ((UIElement)d).InvalidateMeasure()));

    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.Register(nameof(Columns), typeof(int), typeof(UniformGrid),
            new PropertyMetadata(0, static (d, _) => ((UIElement)d).InvalidateMeasure()));

    public static readonly DependencyProperty FirstColumnProperty =
        DependencyProperty.Register(nameof(FirstColumn), typeof(int), typeof(UniformGrid),
            new PropertyMetadata(0, static (d, _) => ((UIElement)d).InvalidateMeasure()));

    public int Rows { get => (int)GetValue(RowsProperty); set => SetValue(RowsProperty, value); }
    public int Columns { get => (int)GetValue(ColumnsProperty); set => SetValue(ColumnsProperty, value); }
    public int FirstColumn { get => (int)GetValue(FirstColumnProperty); set => SetValue(FirstColumnProperty, value); }

    /// <summary>
    /// Set during measure and read during arrange, so arrange uses the shape from the latest
    /// measure pass.
    /// </summary>
    private int _rowsComputed;
    private int _columnsComputed;

    /// <summary>
    /// Every child is offered one equal cell; the desired size is the largest child times the grid.
    /// For example, 3 columns by 2 rows in 300x100 offers 100x50 cells, and a largest child of
    /// 80x40 asks for 240x80.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        UpdateComputedRowsAndColumns();
        var childSize = new Size(
            availableSize.Width / Math.Max(1, _columnsComputed),
            availableSize.Height / Math.Max(1, _rowsComputed));
        double maxW = 0, maxH = 0;
        foreach (var child in Children)
        {
            child.Measure(childSize);
            maxW = Math.Max(maxW, child.DesiredSize.Width);
            maxH = Math.Max(maxH, child.DesiredSize.Height);
        }
        return new Size(maxW * _columnsComputed, maxH * _rowsComputed);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var cellWidth = finalSize.Width / Math.Max(1, _columnsComputed);
        var cellHeight = finalSize.Height / Math.Max(1, _rowsComputed);
        // The start index skips FirstColumn cells in the first row, clamped to 0..columns-1.
        var index = FirstColumn.Clamp(0, _columnsComputed - 1 >= 0 ? _columnsComputed - 1 : 0);
        foreach (var child in Children)
        {
            var row = index / _columnsComputed;
            var col = index % _columnsComputed;
            child.Arrange(new Rect(col * cellWidth, row * cellHeight, cellWidth, cellHeight));
            // Children that are not visible are still arranged in the current cell but do not
            // advance the index, so the next visible child shares it.
            if (child.Visibility == Visibility.Visible) { index++; }
        }
        return finalSize;
    }

    private void UpdateComputedRowsAndColumns()
    {
        var visible = 0;
        foreach (var child in Children)
        {
            if (child != null && child.Visibility == Visibility.Visible) { visible++; }
        }
        // No visible children is treated as one, so the grid keeps at least one cell.
        if (visible == 0) { visible = 1; }

        var rows = Rows;
        var columns = Columns;

        if (rows == 0 && columns == 0)
        {
            // Neither given: pick the smallest square that fits `visible` items, counting
            // the FirstColumn spare cells at the front.
            var squareCount = Math.Min(FirstColumn, Math.Max(0, visible - 1));
            // Five visible children with FirstColumn 2 need 7 cells; sqrt(7) truncates to 2, 4 < 7
            // bumps it to 3, giving a 3x3 grid.
            rows = (int)Math.Sqrt(visible + squareCount);
            if (rows * rows < visible + squareCount) { rows++; }
            columns = rows;
        }
        else if (rows == 0)
        {
            // With only Columns given, rows cover the visible children plus leading cells: 7
            // children, FirstColumn 1 and 3 columns give ceil(8/3) = 3 rows.
            rows = (int)Math.Ceiling(((double)visible + FirstColumn) / columns);
        }
        else if (columns == 0)
        {
            columns = (int)Math.Ceiling(((double)visible + FirstColumn) / rows);
        }

        // Zero or negative results become 1, which the division and modulo in arrange rely on.
        _rowsComputed = Math.Max(1, rows);
        _columnsComputed = Math.Max(1, columns);
    }
}

internal static class IntExtensions
{
    /// <summary>
    /// Returns min when value is below min, otherwise max when it is above max, otherwise value
    /// unchanged.
    /// </summary>
    public static int Clamp(this int value, int min, int max) =>
        value < min ? min : value > max ? max : value;
}
