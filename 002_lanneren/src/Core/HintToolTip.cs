/*
 * Attached properties that give elements a text tooltip with a chosen hover delay, tap-to-pin and
 * a single shared open tooltip. Setting LangKey or calling SetTextTip builds the ToolTip and turns
 * on OpenOnClick, which hooks pointer enter and exit and Tapped. Pointer entry starts a
 * per-element one-shot timer that calls ShowNow after that element's delay; exit stops it and
 * starts a shared hide timer with a grace period. A tap pins the tip for twelve seconds instead.
 * Static fields track the open tip and its anchor so a new tip closes the old one. An opened tip's
 * popup stops taking hits, and Win32 calls locate a tooltip-sized window under the cursor to let
 * clicks through.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Content;
using lanneren.Core.Compat;
using System;
using System.Runtime.InteropServices;

namespace lanneren.Core;

public static class HintToolTip
{
    /// <summary>
    /// Only a change to true hooks hover, with the 350 ms default delay; setting it back to false
    /// detaches nothing.
    /// </summary>
    public static readonly DependencyProperty FastHoverProperty = DependencyProperty.RegisterAttached(
        "FastHover", typeof(bool), typeof(HintToolTip),
        new PropertyMetadata(false, OnFastHoverChanged));

    public static readonly DependencyProperty OpenOnClickProperty = DependencyProperty.RegisterAttached(
        "OpenOnClick", typeof(bool), typeof(HintToolTip),
        new PropertyMetadata(false, OnOpenOnClickChanged));

    /// <summary>
    /// Dynamic tooltips: set LangKey="KeyName" once and the hint text is looked up
    /// from the language strings instead of a literal text.
    /// </summary>
    public static readonly DependencyProperty LangKeyProperty = DependencyProperty.RegisterAttached(
        "LangKey", typeof(string), typeof(HintToolTip),
        new PropertyMetadata(null, OnLangKeyChanged));

    /// <summary>
    /// A blank key does nothing and leaves any earlier tip in place; otherwise the looked-up string
    /// goes through SetTextTip, which clears the tip if that string is blank.
    /// </summary>
    private static void OnLangKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement el) return;
        var key = e.NewValue as string;
        if (string.IsNullOrWhiteSpace(key)) return;
        SetTextTip(el, LangExtension.Get(key, null));
    }

    public static string? GetLangKey(DependencyObject obj)
        => obj?.GetValue(LangKeyProperty) as string;

    public static void SetLangKey(DependencyObject obj, string? value)
    {
        obj?.SetValue(LangKeyProperty, value);
    }

    public static bool GetFastHover(DependencyObject obj)
    {
        if (obj != null) return (bool)obj.GetValue(FastHoverProperty);
        return false;
    }

    public static void SetFastHover(DependencyObject obj, bool value)
    {
        obj?.SetValue(FastHoverProperty, value);
    }

    public static bool GetOpenOnClick(DependencyObject obj)
    {
        if (obj != null) return (bool)obj.GetValue(OpenOnClickProperty);
        return false;
    }

    public static void SetOpenOnClick(DependencyObject obj, bool value)
    {
        obj?.SetValue(OpenOnClickProperty, value);
    }

    /// <summary>
    /// 180 ms is used by OpenOnClick and 350 ms by FastHover; whichever hooks last sets the delay.
    /// </summary>
    public const int FastShowDelayMs = 180;
    public const int DefaultShowDelayMs = 350;

    /// <summary>
    /// Per-element show delay, read again on each pointer entry.
    /// </summary>
    private static readonly DependencyProperty DelayMsProperty = DependencyProperty.RegisterAttached(
        "DelayMs", typeof(int), typeof(HintToolTip), new PropertyMetadata(DefaultShowDelayMs));

    /// <summary>
    /// Guard so the pointer and Unloaded handlers are attached at most once per element.
    /// </summary>
    private static readonly DependencyProperty HoverHookedProperty = DependencyProperty.RegisterAttached(
        "HoverHooked", typeof(bool), typeof(HintToolTip), new PropertyMetadata(false));

    /// <summary>
    /// Per-element one-shot show timer, created lazily on first pointer entry and reused after
    /// that.
    /// </summary>
    private static readonly DependencyProperty HoverTimerProperty = DependencyProperty.RegisterAttached(
        "HoverTimer", typeof(DispatcherQueueTimer), typeof(HintToolTip), new PropertyMetadata(null));

    private static readonly DependencyProperty ToolTipBehaviorHookedProperty = DependencyProperty.RegisterAttached(
        "ToolTipBehaviorHooked", typeof(bool), typeof(HintToolTip), new PropertyMetadata(false));

    /// <summary>
    /// When true, ShowNow places the tip above the anchor instead of below.
    /// </summary>
    private static readonly DependencyProperty AboveProperty = DependencyProperty.RegisterAttached(
        "Above", typeof(bool), typeof(HintToolTip), new PropertyMetadata(false));

    /// <summary>
    /// Shared state for the one tip that is open at a time, whatever its anchor.
    /// </summary>
    private static ToolTip? _openTip;
    private static FrameworkElement? _openAnchor;
    private static DispatcherQueueTimer? _hideTimer;
    private static DispatcherQueueTimer? _holdTimer;
    private static bool _pinnedByClick;
    private const int HideGraceMs = 360;
    private const int ClickHoldMs = 12_000;
    /// <summary>
    /// GA_ROOT flag for GetAncestor, which asks for the top-level window.
    /// </summary>
    private const uint GaRoot = 2u;

    /// <summary>
    /// Layouts match the Win32 POINT and RECT structures used by the imports below.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TipPoint { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct TipRect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out TipPoint point);

    [DllImport("user32.dll")]
    private static extern nint WindowFromPoint(TipPoint point);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out TipRect rect);

    public static void SetTextTip(FrameworkElement el, string text, int maxWidth = 360)
    {
        if (el == null) return;
        // Blank text removes the tip and click behaviour and closes the tip if it is open on this
        // element.
        if (string.IsNullOrWhiteSpace(text))
        {
            SetOpenOnClick(el, false);
            if (ReferenceEquals(_openAnchor, el)) CloseAll();
            ToolTipService.SetToolTip(el, null);
            return;
        }
        // Identical content already on this anchor? keep it (no rebuild).
        if (ToolTipService.GetToolTip(el) is ToolTip existing &&
            existing.Content is TextBlock tb && tb.Text == text)
        {
            // If OpenOnClick is already true, no change callback fires and nothing else happens.
            SetOpenOnClick(el, true);
            return;
        }
        // Text wraps at maxWidth; the tooltip gets 24 extra pixels for its own padding.
        var tip = new ToolTip
        {
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = maxWidth },
            MaxWidth = maxWidth + 24,
            Placement = PlacementMode.Bottom
        };
        // Applies the app-wide DarkHintToolTip style when that resource exists and is a Style.
        if (Application.Current?.Resources.TryGetValue("DarkHintToolTip", out var dark) == true &&
            dark is Style darkStyle)
            tip.Style = darkStyle;
        ToolTipService.SetToolTip(el, tip);
        SetOpenOnClick(el, true);
    }

    private static void OnFastHoverChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement el) return;
        if (e.NewValue is true)
            HookHover(el, DefaultShowDelayMs);
    }

    private static void OnOpenOnClickChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement el) return;
        // Removing first means Tapped is never attached twice. Turning the flag off removes the
        // tap handler but leaves the hover hooks.
        el.Tapped -= OnTapped;
        if (e.NewValue is not true) return;

        HookHover(el, FastShowDelayMs);
        // Sets the Help cursor only when no cursor kind was set before.
        if (string.IsNullOrEmpty(UiCursor.GetKind(el)))
            UiCursor.SetKind(el, "Help");
        el.Tapped += OnTapped;
    }

    public static void ApplyHoverDelay(FrameworkElement el, int initialMs, bool above = false)
    {
        // HookHover overwrites the delay, so the last call among this, FastHover and OpenOnClick
        // decides it.
        el.SetValue(AboveProperty, above);
        HookHover(el, initialMs);
    }

    public static void CloseAll()
    {
        _hideTimer?.Stop();
        _holdTimer?.Stop();
        _pinnedByClick = false;
        if (_openTip != null)
        {
            // Closing is wrapped because the tip may already be detached; the shared fields are
            // cleared either way.
            try { _openTip.IsOpen = false; } catch { }
        }
        _openTip = null;
        _openAnchor = null;
    }

    public static void NotifyOutsidePress(DependencyObject? source)
    {
        // A press inside the open tip's anchor subtree keeps the tip; any other source, null
        // included, closes it.
        if (_openAnchor != null && IsInTree(source, _openAnchor))
            return;
        CloseAll();
    }

    private static void HookHover(FrameworkElement el, int delayMs)
    {
        // The delay is updated on every call even when the handlers are already attached.
        el.SetValue(DelayMsProperty, delayMs);
        if (el.GetValue(HoverHookedProperty) is bool hooked && hooked)
            return;

        el.SetValue(HoverHookedProperty, true);
        el.PointerEntered += OnPointerEntered;
        el.PointerExited += OnPointerExited;
        el.Unloaded += OnAnchorUnloaded;
    }

    private static void OnAnchorUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && ReferenceEquals(_openAnchor, fe))
            CloseAll();
    }

    private static void OnPointerEntered(object sender, PointerRoutedEventArgs e)
    {
        // Elements without a tooltip are ignored. Entering cancels a pending hide, so moving
        // between anchors does not flicker.
        if (sender is not FrameworkElement el || ToolTipService.GetToolTip(el) == null) return;
        CancelHide();
        var ms = (int)el.GetValue(DelayMsProperty);
        var timer = el.GetValue(HoverTimerProperty) as DispatcherQueueTimer;
        if (timer == null)
        {
            timer = el.DispatcherQueue.CreateTimer();
            timer.IsRepeating = false;
            timer.Tick += (_, _) => ShowNow(el);
            el.SetValue(HoverTimerProperty, timer);
        }
        // Restarting with the current delay means only the most recent entry ends in ShowNow.
        timer.Stop();
        timer.Interval = TimeSpan.FromMilliseconds(ms);
        timer.Start();
    }

    private static void OnPointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is not FrameworkElement el) return;
        (el.GetValue(HoverTimerProperty) as DispatcherQueueTimer)?.Stop();
        // A tip pinned by a tap on this anchor stays open until the hold timer fires.
        if (_pinnedByClick && ReferenceEquals(_openAnchor, el)) return;
        ScheduleHide();
    }

    private static void OnTapped(object sender, TappedRoutedEventArgs e)
    {
        if (sender is not FrameworkElement el) return;
        // With no tooltip, the tap is left unhandled and keeps routing.
        if (!ShowNow(el)) return;
        _pinnedByClick = true;
        EnsureHoldTimer(el);
        _holdTimer!.Stop();
        // Every tap restarts the 12 s hold.
        _holdTimer.Interval = TimeSpan.FromMilliseconds(ClickHoldMs);
        _holdTimer.Start();
        e.Handled = true;
    }

    public static bool ShowNow(FrameworkElement el)
    {
        if (el.GetValue(HoverTimerProperty) is DispatcherQueueTimer t) t.Stop();
        CancelHide();
        var raw = ToolTipService.GetToolTip(el);
        if (raw == null) return false;
        var tip = raw as ToolTip;
        // Tooltip content that is not a ToolTip is wrapped in one, and the wrapper replaces it on
        // the element.
        if (tip == null)
        {
            tip = new ToolTip { Content = raw, Placement = PlacementMode.Bottom };
            ToolTipService.SetToolTip(el, tip);
        }
        // Only one tip is open: a different tip that is still showing is closed first.
        if (!ReferenceEquals(_openTip, tip) && _openTip != null)
        {
            try { _openTip.IsOpen = false; } catch { }
        }
        tip.Placement = el.GetValue(AboveProperty) is true ? PlacementMode.Top : PlacementMode.Bottom;
        tip.PlacementTarget = el;
        EnsureToolTipBehavior(tip);
        _openTip = tip;
        _openAnchor = el;
        tip.IsOpen = true;
        return true;
    }

    private static void EnsureToolTipBehavior(ToolTip tip)
    {
        // Guard so the Opened and Closed handlers are attached once per tooltip.
        if (tip.GetValue(ToolTipBehaviorHookedProperty) is true) return;
        tip.SetValue(ToolTipBehaviorHookedProperty, true);
        tip.IsHitTestVisible = false;
        tip.Opened += (_, _) =>
        {
            tip.IsHitTestVisible = false;
            ReleasePopupHits(tip);
            _openTip = tip;
        };
        tip.Closed += (_, _) =>
        {
            // Clears the shared state only if this tip is still the current one, so an old tip
            // closing after a switch leaves the new one alone.
            if (ReferenceEquals(_openTip, tip)) { _openTip = null; _openAnchor = null; _pinnedByClick = false; }
        };
    }

    private static void ReleasePopupHits(ToolTip tip)
    {
        if (tip.XamlRoot != null)
        {
            // Turns off hit testing on this tip's popups so the pointer falls through to the
            // anchor.
            foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(tip.XamlRoot))
            {
                if (!IsTipPopup(popup, tip)) continue;
                popup.IsHitTestVisible = false;
                if (popup.Child is UIElement child) child.IsHitTestVisible = false;
            }
        }
        // If the cursor is over the tooltip's own window, let clicks pass through it.
        nint host = 0;
        try
        {
            // The host window comes from the XamlRoot's island environment; any failure leaves it
            // at 0.
            if (tip.XamlRoot?.ContentIslandEnvironment is ContentIslandEnvironment env)
                host = Win32Interop.GetWindowFromWindowId(env.AppWindowId);
        }
        catch { }
        // Queued so it runs after the popup window has appeared.
        tip.DispatcherQueue.TryEnqueue(() => PunchTip(host, tip));
    }

    private static bool IsTipPopup(Popup popup, ToolTip tip)
    {
        // Any popup holding a ToolTip counts, as does one whose child is an ancestor of this tip.
        if (popup.Child is ToolTip) return true;
        return popup.Child is DependencyObject child && IsInTree(tip, child);
    }

    private static void PunchTip(nint host, ToolTip tip)
    {
        if (!GetCursorPos(out var pt)) return;
        var under = WindowFromPoint(pt);
        // Stops when there is no window under the cursor, it is the host window itself, or its
        // root is the host.
        if (under == 0 || under == host) return;
        if (host != 0 && GetAncestor(under, GaRoot) == host) return;
        if (!GetWindowRect(under, out var wr)) return;
        var w = wr.Right - wr.Left;
        var h = wr.Bottom - wr.Top;
        // The tooltip island window is tooltip-sized. Never punch the app.
        if (w < 4 || h < 4 || w > 640 || h > 240) return;
        var scale = tip.XamlRoot?.RasterizationScale ?? 1.0;
        var pw = tip.ActualWidth * scale;
        var ph = tip.ActualHeight * scale;
        // The window must be within 24 px of the tip's size in physical pixels. Example: a 200×40
        // tip at scale 1.5 is 300×60, so a 310×64 window passes.
        if (pw < 4 || ph < 4 || Math.Abs(w - pw) > 24 || Math.Abs(h - ph) > 24) return;
        WindowDwmHelper.LetClicksThrough(under);
    }

    private static void ScheduleHide()
    {
        // Uses the anchor's queue, else the current thread's; with neither, the tip closes at
        // once.
        var queue = _openAnchor?.DispatcherQueue ?? DispatcherQueue.GetForCurrentThread();
        if (queue == null)
        {
            CloseAll();
            return;
        }

        _hideTimer ??= queue.CreateTimer();
        _hideTimer.IsRepeating = false;
        // Removing before adding keeps exactly one Tick handler on the shared timer.
        _hideTimer.Tick -= OnHideTick;
        _hideTimer.Tick += OnHideTick;
        _hideTimer.Stop();
        _hideTimer.Interval = TimeSpan.FromMilliseconds(HideGraceMs);
        _hideTimer.Start();
    }

    private static void OnHideTick(DispatcherQueueTimer sender, object args)
    {
        sender.Stop();
        // A tip pinned by a tap survives the hide grace period.
        if (_pinnedByClick) return;
        CloseAll();
    }

    private static void CancelHide()
    {
        _hideTimer?.Stop();
    }

    private static void EnsureHoldTimer(FrameworkElement el)
    {
        // Created once on the first tapped element's queue and reused for every later tap.
        if (_holdTimer != null) return;
        _holdTimer = el.DispatcherQueue.CreateTimer();
        _holdTimer.IsRepeating = false;
        _holdTimer.Tick += (_, _) =>
        {
            _holdTimer?.Stop();
            _pinnedByClick = false;
            CloseAll();
        };
    }

    private static bool IsInTree(DependencyObject? node, DependencyObject root)
    {
        // Walks visual parents up to the root; true when root is the node or one of its ancestors.
        while (node != null)
        {
            if (ReferenceEquals(node, root)) return true;
            node = VisualTreeHelper.GetParent(node);
        }
        return false;
    }
}
