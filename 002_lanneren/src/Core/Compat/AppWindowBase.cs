/*
 * A base class for WinUI windows that puts each window into one chrome mode (plain dialog, toast,
 * popup or overlay variants, resizable viewer, or desktop mask) and keeps re-applying that mode's
 * native styling through WindowDwmHelper. Derived classes pick a mode with one of the protected
 * Use…Chrome methods. The base constructor applies solid dialog chrome and queues the rest of its
 * setup on the dispatcher, so that setup sees the derived class's content and mode. ReapplyChrome
 * is re-entered from activation, AppWindow.Changed and delayed dispatcher callbacks, which a
 * re-entrancy counter and a paint epoch keep in check. The class also handles owner attachment,
 * modal showing, centring, DIP-to-pixel sizing, translucent fills under glass backdrops and a
 * per-window alpha while the window is moved.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using WinRT.Interop;
using Microsoft.UI;
using lanneren.Engine.Scale;

namespace lanneren.Core.Compat;

public class AppWindowBase : Window
{
    private bool _iconApplied;
    private bool _centerOnOwner;
    private bool _toastChrome;
    private bool _toastClickThrough;
    private bool _popupChrome;
    private bool _popupStayBelow;
    private bool _viewerChrome;
    private bool _maskChrome;
    private bool _overlayChrome;
    private bool _maskShowInAltTab;
    /// <summary>
    /// Set by DetachChrome. Every queued callback and event handler checks it, so nothing touches
    /// the window after close or dismissal.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Lets popups and overlays get their chrome only at their first activation.
    /// </summary>
    private bool _shellAppliedOnce;
    private bool _chromeFrozen;
    private DispatcherQueueTimer? _revealTimer;
    /// <summary>
    /// Above zero while ReapplyChrome is running. Nested ReapplyChrome calls and AppWindow.Changed
    /// events raised by the chrome calls themselves are ignored.
    /// </summary>
    private int _chromeDepth;
    /// <summary>
    /// Each delayed repaint captures this value. CancelPendingToastPaint increments it, so
    /// callbacks queued earlier find a mismatch and do nothing.
    /// </summary>
    private int _paintEpoch;
    private AppWindow? _trackedAppWindow;
    private Window? _ownerWindow;
    private DialogGlassBackdrop? _glass;
    /// <summary>
    /// Tracks whether SetMoveOpacity has applied a window alpha that must later be cleared.
    /// </summary>
    private bool _moveLayered;
    /// <summary>
    /// Tracks whether SetMoveOpacity has switched the backdrop off and must switch it back on.
    /// </summary>
    private bool _moveFlat;

    /// <summary>
    /// The culture is applied first, before any content is built. Solid chrome and the dialog
    /// styling give the window a dark frame from the start. The final setup is queued because the
    /// derived constructor runs after this one and sets Content and the chrome mode.
    /// </summary>
    protected AppWindowBase()
    {
        lanneren.Services.StartupPipeline.ApplyCulture();

        UseSolidDialogChrome();
        WindowDwmHelper.ApplyDialogChrome(this, 19, 19, 19);
        Activated += OnActivatedApplyTaskbarChrome;
        Closed += OnClosedDetachChrome;

        DispatcherQueue.TryEnqueue(FinishDialogChromeAfterDerivedCtor);
    }

    private void FinishDialogChromeAfterDerivedCtor()
    {
        // The window can be closed or dismissed before the queued callback runs.
        if (_closed) return;

        EnsureDarkClientFill();
        AttachPresenterWatch();
        ReapplyChrome();

        // Cursor defaults and the glass-fill walk go through the element's visual children, so
        // they wait for Loaded if the content is not loaded yet.
        if (Content is FrameworkElement content)
        {
            if (content.IsLoaded)
            {
                UiCursor.ApplyClickableDefaults(content);
                ApplyGlassFills(content);
                if (StartupDebugLog.IsUiEnabled)
                {
                    StartupDebugHooks.AttachToWindow(this);
                }
            }
            else
            {
                content.Loaded += (_, _) =>
                {
                    UiCursor.ApplyClickableDefaults(content);
                    ApplyGlassFills(content);
                    if (StartupDebugLog.IsUiEnabled)
                    {
                        StartupDebugHooks.AttachToWindow(this);
                    }
                };
            }
        }
    }

    /// <summary>
    /// Safe to call more than once. If the AppWindow cannot be obtained, the window simply has no
    /// change watch and only activation re-applies chrome.
    /// </summary>
    private void AttachPresenterWatch()
    {
        if (_trackedAppWindow is not null)
        {
            return;
        }

        try
        {
            _trackedAppWindow = WindowAppWindow.TryGet(this);
            if (_trackedAppWindow is not null)
            {
                _trackedAppWindow.Changed += OnAppWindowChanged;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The checks run in a fixed order: ignore self-caused events, then clamp to the work area,
    /// then skip popup, mask and overlay modes. After that, visibility-only changes of a toast are
    /// skipped, and chrome is re-applied only for presenter, size or visibility changes.
    /// </summary>
    private void OnAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        // Ignore events caused by our own chrome application.
        if (_closed || _chromeDepth > 0)
        {
            return;
        }

        // Keep OS-driven resizes / moves inside the work area (skip masks and overlays).
        if (!_maskChrome && !_overlayChrome && (args.DidSizeChange || args.DidPositionChange || args.DidVisibilityChange || args.DidPresenterChange))
        {
            WindowBounds.ClampToWorkArea(sender);
        }

        // Popups, masks and overlays are never reapplied from here.
        if (_popupChrome || _maskChrome || _overlayChrome)
        {
            return;
        }

        if (_toastChrome && args.DidVisibilityChange && !args.DidPresenterChange && !args.DidSizeChange)
        {
            return;
        }

        // A change that only moves the window is clamped above but does not re-apply chrome.
        if (args.DidPresenterChange || args.DidSizeChange || args.DidVisibilityChange)
        {
            ReapplyChrome();
        }
    }

    private void OnClosedDetachChrome(object sender, WindowEventArgs e)
        => DetachChrome();

    /// <summary>
    /// Marks the window closed before unhooking anything, so any callback still queued bails out.
    /// The tracked AppWindow is also removed from WindowBounds and the glass backdrop is disposed.
    /// </summary>
    private void DetachChrome()
    {
        _closed = true;
        if (_trackedAppWindow is not null)
        {
            _trackedAppWindow.Changed -= OnAppWindowChanged;
            WindowBounds.Forget(_trackedAppWindow);
            _trackedAppWindow = null;
        }
        Activated -= OnActivatedApplyTaskbarChrome;
        Closed -= OnClosedDetachChrome;
        _glass?.Dispose();
        _glass = null;
    }

    /// <summary>Detach chrome and hide the window without closing it.</summary>
    public virtual void SafeDismiss()
    {
        // A second call, or a call after Closed, does nothing because DetachChrome has already
        // run.
        if (_closed)
        {
            return;
        }

        DetachChrome();
        try
        {
            // Hiding rather than closing leaves the window object alive, but with no chrome
            // handlers attached.
            WindowAppWindow.TryGet(this)?.Hide();
        }
        catch
        {
        }
    }

    private void OnActivatedApplyTaskbarChrome(object sender, WindowActivatedEventArgs e)
    {
        // Only activations are handled. Losing focus never re-applies chrome.
        if (e.WindowActivationState == WindowActivationState.Deactivated)
        {
            return;
        }

        try
        {
            // Masks leave all activation handling to the overridable hook and get no chrome here.
            if (_maskChrome)
            {
                OnMaskChromeActivated();
                return;
            }

            if (_toastChrome || _popupChrome || _overlayChrome)
            {
                if (_popupChrome || _overlayChrome)
                {
                    // Popups and overlays get their chrome once, at the first activation.
                    if (_shellAppliedOnce)
                    {
                        return;
                    }

                    _shellAppliedOnce = true;
                    ReapplyChrome();
                    return;
                }

                // A toast activated while hidden is not repainted, which would otherwise paint a
                // cancelled or hidden toast.
                if (_toastChrome && !IsToastHwndVisible())
                {
                    return;
                }

                ReapplyChromeAfterShow();
                return;
            }

            // The default icon is set once, at the first activation of a plain dialog or viewer.
            if (!_iconApplied)
            {
                _iconApplied = true;
                WindowIconHelper.EnsureWindowIcon(this, null, null);
            }

            ReapplyChromeAfterShow();

            // Re-centring on each activation only happens after AttachOwner or CenterOnScreen has
            // set the flag.
            if (_centerOnOwner)
            {
                MoveCenteredOnOwner();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each Use… method clears the other mode flags, because ReapplyChrome reads them in a fixed
    /// order: toast, popup, overlay, mask, viewer, then plain dialog. Toasts never centre on an
    /// owner.
    /// </summary>
    protected void UseToastChrome(bool clickThrough = true)
    {
        _toastChrome = true;
        _toastClickThrough = clickThrough;
        _popupChrome = false;
        _viewerChrome = false;
        _overlayChrome = false;
        _maskChrome = false;
        _centerOnOwner = false;
        try
        {
            ExtendsContentIntoTitleBar = false;
        }
        catch
        {
        }

        UseSolidDialogChrome();
        ReapplyChrome();
    }

    /// <summary>
    /// With glass, an existing DialogGlassBackdrop is kept. Without glass, any backdrop is removed.
    /// </summary>
    protected void UsePopupDialogChrome(bool glass = true)
    {
        _popupChrome = true;
        _viewerChrome = false;
        _toastChrome = false;
        _toastClickThrough = false;
        _overlayChrome = false;
        _maskChrome = false;

        if (glass)
        {
            AttachDialogGlass();
        }
        else
        {
            UseSolidDialogChrome();
        }

        try
        {
            ExtendsContentIntoTitleBar = false;
        }
        catch
        {
        }

        ReapplyChrome();
    }

    /// <summary>Popup chrome that stays below other windows instead of topmost.</summary>
    protected void UsePopupChromeBelowOthers(bool glass = true)
    {
        // The flag is set before the popup mode is chosen, because UsePopupDialogChrome does not
        // touch it. Only UseOverlayBlurTop sets it back to false.
        _popupStayBelow = true;
        UsePopupDialogChrome(glass);
    }

    /// <summary>Move preview: per-window alpha with the backdrop switched off while moving.</summary>
    internal void SetMoveOpacity(double opacity)
    {
        // Values outside 0 to 1 are clamped first, so the byte conversion below cannot overflow.
        opacity = Math.Clamp(opacity, 0.0, 1.0);
        var hwnd = WindowNative.GetWindowHandle(this);
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        // Values this close to 1 count as fully opaque, so rounding never leaves a nearly
        // invisible layered alpha behind.
        if (opacity >= 0.999)
        {
            if (Content is FrameworkElement full)
            {
                full.Opacity = 1.0;
            }

            if (_moveLayered)
            {
                WindowDwmHelper.ClearMoveAlpha(hwnd);
                _moveLayered = false;
            }

            if (_moveFlat)
            {
                SetBackdropLive(true);
                _moveFlat = false;
            }

            return;
        }

        if (!_moveFlat)
        {
            SetBackdropLive(false);
            _moveFlat = true;
        }

        if (Content is FrameworkElement moving)
        {
            moving.Opacity = 1.0;
        }

        WindowDwmHelper.SetMoveAlpha(hwnd, (byte)Math.Round(opacity * 255.0));
        _moveLayered = true;
    }

    /// <summary>Turn the glass blur on or off and swap the root fill accordingly.</summary>
    internal void SetBackdropLive(bool live)
    {
        try
        {
            _glass?.SetBlurEnabled(live);
        }
        catch
        {
        }

        if (Content is Panel root)
        {
            root.Background = live
                ? new SolidColorBrush(Microsoft.UI.Colors.Transparent)
                : new SolidColorBrush(Color.FromArgb(230, 16, 18, 20));
        }
    }

    /// <summary>Blurred overlay-menu backdrop with popup chrome.</summary>
    protected void UseOverlayBlurChrome()
    {
        _popupChrome = true;
        _popupStayBelow = true;
        _viewerChrome = false;
        _toastChrome = false;
        _toastClickThrough = false;
        _overlayChrome = false;
        _maskChrome = false;
        _glass?.Dispose();
        _glass = null;

        try
        {
            _glass = DialogGlassBackdrop.ForOverlayMenu(this);
        }
        catch
        {
            _glass?.Dispose();
            _glass = null;
            UseSolidDialogChrome();
        }

        try
        {
            ExtendsContentIntoTitleBar = false;
        }
        catch
        {
        }

        ReapplyChrome();
    }

    /// <summary>Flat overlay with popup chrome and no backdrop.</summary>
    protected void UseOverlaySolidChrome()
    {
        _popupChrome = true;
        _popupStayBelow = true;
        _viewerChrome = false;
        _toastChrome = false;
        _toastClickThrough = false;
        _overlayChrome = false;
        _maskChrome = false;
        _glass?.Dispose();
        _glass = null;
        try
        {
            SystemBackdrop = null;
        }
        catch
        {
        }

        try
        {
            ExtendsContentIntoTitleBar = false;
        }
        catch
        {
        }

        ReapplyChrome();
    }

    /// <summary>Popup chrome over a transparent backdrop so the desktop shows around the content.</summary>
    protected void UseOverlayIslandChrome()
    {
        _popupChrome = true;
        _popupStayBelow = true;
        _viewerChrome = false;
        _toastChrome = false;
        _toastClickThrough = false;
        _overlayChrome = false;
        _maskChrome = false;
        _glass?.Dispose();
        _glass = null;
        try
        {
            SystemBackdrop = new TransparentBackdrop();
        }
        catch
        {
            try
            {
                SystemBackdrop = null;
            }
            catch
            {
            }
        }
        try
        {
            ExtendsContentIntoTitleBar = false;
        }
        catch
        {
        }

        ReapplyChrome();
    }

    /// <summary>Blurred overlay-menu backdrop kept above other windows.</summary>
    protected void UseOverlayBlurTop()
    {
        // UseOverlayBlurChrome has already applied chrome with the stay-below flag. The flag is
        // then cleared and chrome applied again, now passing true as the last argument to
        // ApplyPopupChrome.
        UseOverlayBlurChrome();
        _popupStayBelow = false;
        ReapplyChrome();
    }

    /// <summary>User-resizable viewer dialog.</summary>
    protected void UseResizableViewerChrome()
    {
        _viewerChrome = true;
        _popupChrome = false;
        _toastChrome = false;
        _toastClickThrough = false;
        _overlayChrome = false;
        _maskChrome = false;
        UseSolidDialogChrome();
        try
        {
            ExtendsContentIntoTitleBar = false;
        }
        catch
        {
        }

        ReapplyChrome();
    }

    /// <summary>Fullscreen dimmer behind dialogs.</summary>
    protected void UseDesktopMaskChrome(bool showInAltTab = false)
    {
        _maskChrome = true;
        _maskShowInAltTab = showInAltTab;
        _popupChrome = false;
        _viewerChrome = false;
        _overlayChrome = false;
        _toastChrome = false;
        _toastClickThrough = false;
        _centerOnOwner = false;
        UseSolidDialogChrome();
        try
        {
            ExtendsContentIntoTitleBar = false;
        }
        catch
        {
        }

        ReapplyChrome();
    }

    /// <summary>See-through overlay modal with its own glass backdrop.</summary>
    protected void UseSeeThroughOverlayChrome()
    {
        _overlayChrome = true;
        _popupChrome = false;
        _viewerChrome = false;
        _toastChrome = false;
        _toastClickThrough = false;
        _maskChrome = false;
        _centerOnOwner = false;
        _glass?.Dispose();
        try
        {
            // If the overlay glass cannot be created, no solid fallback is installed. WantsGlass
            // then stays false and fills are not softened.
            _glass = DialogGlassBackdrop.ForSeeThroughOverlay(this);
        }
        catch
        {
            _glass?.Dispose();
            _glass = null;
        }

        try
        {
            ExtendsContentIntoTitleBar = false;
        }
        catch
        {
        }

        ReapplyChrome();
    }

    /// <summary>
    /// Called on each non-deactivating activation while in mask mode. The base version does
    /// nothing.
    /// </summary>
    protected virtual void OnMaskChromeActivated()
    {
    }

    /// <summary>
    /// Applies chrome now, then again at normal and at low dispatcher priority. This covers styling
    /// that is lost while the window is first shown. Both queued passes are dropped if the epoch
    /// changes before they run.
    /// </summary>
    private void ReapplyChromeAfterShow()
    {
        int epoch = _paintEpoch;
        ReapplyChrome();
        DispatcherQueue.TryEnqueue(() => ReapplyChromeIfCurrent(epoch));
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => ReapplyChromeIfCurrent(epoch));
    }

    private void ReapplyChromeIfCurrent(int epoch)
    {
        // A cancelled or superseded toast must not be repainted.
        if (epoch != _paintEpoch || _closed)
        {
            return;
        }

        if (_toastChrome && !IsToastHwndVisible())
        {
            return;
        }

        ReapplyChrome();
    }

    /// <summary>Stop re-applying chrome from now on.</summary>
    protected void FreezeChrome() => _chromeFrozen = true;

    /// <summary>Un-cloak the window after a few rendered frames, or after a timeout at the latest.</summary>
    protected void RevealWhenPainted()
    {
        long start = Environment.TickCount64;
        int frames = 0;
        bool done = false;
        void Reveal()
        {
            // The Rendering handler and the timer can both reach Reveal. The flag makes the first
            // one win and the second a no-op.
            if (done)
            {
                return;
            }

            done = true;
            CompositionTarget.Rendering -= OnRendering;
            try
            {
                _revealTimer?.Stop();
            }
            catch
            {
            }

            _revealTimer = null;
            // The Rendering handler and the timer are still cleaned up when the window has closed.
            // Only un-cloaking is skipped.
            if (_closed)
            {
                return;
            }

            try
            {
                WindowDwmHelper.SetCloak(this, false);
            }
            catch
            {
            }
        }

        void OnRendering(object? sender, object e)
        {
            frames++;
            if (frames >= 3 && Environment.TickCount64 - start >= 60)
            {
                Reveal();
            }
        }

        CompositionTarget.Rendering += OnRendering;
        _revealTimer = DispatcherQueue.CreateTimer();
        _revealTimer.Interval = TimeSpan.FromMilliseconds(400);
        _revealTimer.IsRepeating = false;
        _revealTimer.Tick += (_, _) => Reveal();
        _revealTimer.Start();
    }

    /// <summary>
    /// Does nothing when closed, frozen or already inside a re-apply. The chrome call is chosen by
    /// mode precedence. The owner link is set again afterwards in case the chrome call changed
    /// window relations. Exceptions are swallowed, and the depth counter is restored in finally.
    /// </summary>
    public void ReapplyChrome()
    {
        if (_closed || _chromeDepth > 0 || _chromeFrozen)
        {
            return;
        }

        _chromeDepth++;
        try
        {
            if (_toastChrome && _toastClickThrough)
            {
                WindowDwmHelper.ApplyClickThroughToast(this);
            }
            else if (_toastChrome)
            {
                WindowDwmHelper.ApplyNoActivateTopMost(this);
            }
            else if (_popupChrome)
            {
                WindowDwmHelper.ApplyPopupChrome(
                    this,
                    20,
                    20,
                    20,
                    !_popupStayBelow);
            }
            else if (_overlayChrome)
            {
                WindowDwmHelper.ApplyOverlayChrome(this);
            }
            else if (_maskChrome)
            {
                WindowDwmHelper.ApplyDesktopMaskChrome(
                    this,
                    _maskShowInAltTab,
                    18,
                    18,
                    18);
            }
            else if (_viewerChrome)
            {
                WindowDwmHelper.ApplyAppChrome(
                    this,
                    27,
                    27,
                    27);
            }
            else
            {
                WindowDwmHelper.ApplyDialogChrome(
                    this,
                    19,
                    19,
                    19);
            }

            ApplyHwndOwner();
        }
        catch
        {
        }
        finally
        {
            _chromeDepth--;
        }
    }

    /// <summary>
    /// Same behaviour as ForceClientPaint, under another name.
    /// </summary>
    protected void ForceContentPaint() => ForceClientPaint();

    /// <summary>Reapply chrome and invalidate the XAML tree so the window repaints without waiting for focus.</summary>
    protected void ForceClientPaint()
    {
        try
        {
            try
            {
                ExtendsContentIntoTitleBar = false;
            }
            catch
            {
            }

            if (_popupChrome || _overlayChrome)
            {
                ReapplyChrome();
                if (Content is FrameworkElement overlay)
                {
                    overlay.RequestedTheme = ElementTheme.Dark;
                    overlay.UpdateLayout();
                }

                return;
            }

            ReapplyChromeAfterShow();

            if (Content is not FrameworkElement root)
            {
                return;
            }

            root.RequestedTheme = ElementTheme.Dark;
            root.Opacity = 0.99;
            root.InvalidateMeasure();
            root.InvalidateArrange();
            root.UpdateLayout();
            root.Opacity = 1.0;
            int epoch = _paintEpoch;
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                try
                {
                    if (epoch != _paintEpoch || _closed)
                    {
                        return;
                    }

                    if (_toastChrome && !IsToastHwndVisible())
                    {
                        return;
                    }

                    if (Content is FrameworkElement el)
                    {
                        el.UpdateLayout();
                    }

                    ReapplyChrome();
                }
                catch
                {
                }
            });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Invalidates every delayed repaint queued so far. Only callbacks queued after this call can
    /// still repaint.
    /// </summary>
    protected void CancelPendingToastPaint() => _paintEpoch++;

    /// <summary>
    /// A window without an AppWindow counts as visible. A failure while querying counts as hidden,
    /// so repaint passes are skipped.
    /// </summary>
    private bool IsToastHwndVisible()
    {
        try
        {
            var appWindow = WindowAppWindow.TryGet(this);
            return appWindow is null || appWindow.IsVisible;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Activate the window with its chrome and content painted around the activation.</summary>
    public void ActivatePainted()
    {
        if (_popupChrome || _overlayChrome)
        {
            ReapplyChrome();
            Activate();
            return;
        }

        ForceClientPaint();
        Activate();
        ForceClientPaint();
        DispatcherQueue.TryEnqueue(() =>
        {
            try
            {
                ForceClientPaint();
            }
            catch
            {
            }
        });
    }

    /// <summary>Show as a modal dialog: the owner is disabled until this window closes.</summary>
    public async Task ShowOwnedAsync(Window owner)
    {
        AttachOwner(owner);
        MoveCenteredOnOwner();
        var closed = new TaskCompletionSource();
        Closed += (_, _) => closed.TrySetResult();
        ActivatePainted();
        WindowDwmHelper.SetWindowEnabled(owner, false);
        try
        {
            await closed.Task.ConfigureAwait(true);
        }
        finally
        {
            WindowDwmHelper.SetWindowEnabled(owner, true);
            try
            {
                owner.Activate();
            }
            catch
            {
            }
        }
    }

    /// <summary>Dialog owned by another window — centered on owner, no taskbar entry.</summary>
    public void AttachOwner(Window owner)
    {
        _ownerWindow = owner;
        _centerOnOwner = true;
        var appWindow = WindowAppWindow.TryGet(this);
        if (appWindow is not null)
        {
            WindowDwmHelper.TrySetShownInSwitchers(appWindow, false);
        }

        ApplyHwndOwner();
    }

    private void ApplyHwndOwner()
    {
        if (_ownerWindow is null)
        {
            return;
        }

        WindowDwmHelper.SetOwnerWindow(this, _ownerWindow);
    }

    /// <summary>
    /// Only a Border root is restyled. Without glass, a non-solid fill or one with alpha below 192
    /// becomes opaque (19, 19, 19). Rounded corners are flattened, and a border brush with every
    /// channel at 200 or more is replaced by a dark one.
    /// </summary>
    private void EnsureDarkClientFill()
    {
        // Overlay windows keep their root without a solid fill.
        if (_overlayChrome)
        {
            return;
        }

        if (Content is not FrameworkElement root)
        {
            return;
        }

        root.RequestedTheme = ElementTheme.Dark;
        if (root is Border border)
        {
            if (WantsGlass)
            {
                ApplyGlassFills(border);
            }
            else if (border.Background is not SolidColorBrush fill || fill.Color.A < 192)
            {
                border.Background = new SolidColorBrush(Color.FromArgb(255, 19, 19, 19));
            }

            if (border.CornerRadius.TopLeft > 0 || border.CornerRadius.TopRight > 0
                || border.CornerRadius.BottomLeft > 0 || border.CornerRadius.BottomRight > 0)
            {
                border.CornerRadius = new CornerRadius(0);
            }

            if (border.BorderBrush is SolidColorBrush light
                && light.Color.R >= 200 && light.Color.G >= 200 && light.Color.B >= 200)
            {
                border.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 31, 31, 31));
            }
        }
    }

    /// <summary>
    /// Glass fills apply only in toast, popup or overlay mode and only while a glass object exists.
    /// </summary>
    private bool WantsGlass =>
        (_popupChrome || _toastChrome || _overlayChrome) && _glass != null;

    /// <summary>
    /// Walks the visual tree from the given node, softening Border and Panel fills. It stops below
    /// depth 10 (11 levels counting the root). A ListView or ItemsRepeater is softened itself, but
    /// its item children are not walked.
    /// </summary>
    private void ApplyGlassFills(DependencyObject node, int depth = 0)
    {
        if (!WantsGlass || node is null || depth > 10)
        {
            return;
        }

        if (node is Border border)
        {
            SoftenChromeBrush(border, isCard: HasCornerRadius(border.CornerRadius));
        }
        else if (node is Panel panel)
        {
            SoftenChromeBrush(panel);
        }

        if (node is ListView or ItemsRepeater)
        {
            return;
        }

        int count = VisualTreeHelper.GetChildrenCount(node);
        for (int i = 0; i < count; i++)
        {
            ApplyGlassFills(VisualTreeHelper.GetChild(node, i), depth + 1);
        }
    }

    private static bool HasCornerRadius(CornerRadius radius)
        => radius.TopLeft > 0 || radius.TopRight > 0 || radius.BottomLeft > 0 || radius.BottomRight > 0;

    // Neutral dark fills above the cap are made translucent so the glass shows through
    // (cards keep more opacity than plain backgrounds).
    private static void SoftenChromeBrush(Border border, bool isCard)
    {
        if (border.Background is not SolidColorBrush brush || !IsNeutralDarkFill(brush.Color))
        {
            return;
        }

        // A card keeps alpha 152 and a plain border keeps 58. A card at (255, 30, 30, 30) becomes
        // (152, 30, 30, 30). Fills already at or below the cap stay as they are, so running this
        // again changes nothing.
        byte floor = isCard ? (byte)152 : (byte)58;
        if (brush.Color.A <= floor)
        {
            return;
        }

        border.Background = new SolidColorBrush(
            Color.FromArgb(floor, brush.Color.R, brush.Color.G, brush.Color.B));
    }

    private static void SoftenChromeBrush(Panel panel)
    {
        if (panel.Background is not SolidColorBrush brush || !IsNeutralDarkFill(brush.Color))
        {
            return;
        }

        // Panels always use the lower cap of 58, the same as plain borders.
        byte floor = 58;
        if (brush.Color.A <= floor)
        {
            return;
        }

        panel.Background = new SolidColorBrush(
            Color.FromArgb(floor, brush.Color.R, brush.Color.G, brush.Color.B));
    }

    /// <summary>
    /// Accepts only fills that are fairly opaque, dark and nearly grey. (200, 40, 35, 32) passes
    /// with maximum 40 and spread 8. (255, 60, 60, 60) fails because 60 is above 44. Alpha below
    /// 160 fails at once.
    /// </summary>
    private static bool IsNeutralDarkFill(Color color)
    {
        if (color.A < 160)
        {
            return false;
        }

        int max = Math.Max(color.R, Math.Max(color.G, color.B));
        int min = Math.Min(color.R, Math.Min(color.G, color.B));
        return max <= 44 && max - min <= 10;
    }

    /// <summary>
    /// Desktop acrylic is preferred, then Mica with the BaseAlt kind. If neither is supported, the
    /// current backdrop is left unchanged.
    /// </summary>
    private void TrySetTranslucentBackdrop()
    {
        if (Microsoft.UI.Composition.SystemBackdrops.DesktopAcrylicController.IsSupported())
        {
            SystemBackdrop = new DesktopAcrylicBackdrop();
            return;
        }

        if (Microsoft.UI.Composition.SystemBackdrops.MicaController.IsSupported())
        {
            SystemBackdrop = new MicaBackdrop
            {
                Kind = Microsoft.UI.Composition.SystemBackdrops.MicaKind.BaseAlt,
            };
        }
    }

    /// <summary>
    /// Keeps any existing glass object. If creating one throws, the window falls back to no
    /// backdrop.
    /// </summary>
    private void AttachDialogGlass()
    {
        if (_glass != null)
        {
            return;
        }

        try
        {
            _glass = new DialogGlassBackdrop(this);
        }
        catch
        {
            _glass?.Dispose();
            _glass = null;
            UseSolidDialogChrome();
        }
    }

    /// <summary>
    /// Disposes the glass before clearing SystemBackdrop. Several mode switches and the constructor
    /// rely on this to start from a window with no backdrop.
    /// </summary>
    protected void UseSolidDialogChrome()
    {
        _glass?.Dispose();
        _glass = null;
        SystemBackdrop = null;
    }

    protected void UseAcrylicDialogChrome() => TrySetTranslucentBackdrop();

    /// <summary>
    /// ThemeShadow draws from the element's Z translation, so depth sets how far the shadow
    /// spreads.
    /// </summary>
    protected void ApplySubtleThemeShadow(UIElement element, float depth = 6f)
    {
        element.Shadow = new ThemeShadow();
        element.Translation = new System.Numerics.Vector3(0f, 0f, depth);
    }

    protected void ApplyTaskbarChrome(
        string title,
        string iconRelativePath = "Assets/Images/LanneRen-Logo-bubble.ico")
        => WindowIconHelper.EnsureWindowIcon(this, title, iconRelativePath);

    /// <summary>
    /// Sizes are in DIPs. At a scale of 1.5, 400 × 300 becomes a 600 × 450 pixel resize. Chrome is
    /// re-applied even when no AppWindow is found.
    /// </summary>
    protected void SetSize(int width, int height)
    {
        var appWindow = WindowAppWindow.TryGet(this);
        if (appWindow is not null)
        {
            double scale = WindowScalingHelper.GetWindowDpiScale(this);
            int pixelW = (int)Math.Round(width * scale);
            int pixelH = (int)Math.Round(height * scale);
            appWindow.Resize(new SizeInt32(pixelW, pixelH));
        }

        ReapplyChrome();
    }

    /// <summary>
    /// Only an OverlappedPresenter has minimum sizes. With any other presenter, or no AppWindow,
    /// nothing happens.
    /// </summary>
    protected void SetMinSize(int width, int height)
    {
        var appWindow = WindowAppWindow.TryGet(this);
        if (appWindow?.Presenter is not OverlappedPresenter presenter)
        {
            return;
        }

        double scale = WindowScalingHelper.GetWindowDpiScale(this);
        presenter.PreferredMinimumWidth = (int)Math.Round(width * scale);
        presenter.PreferredMinimumHeight = (int)Math.Round(height * scale);
    }

    /// <summary>Cap the window width (in DIPs, scaled to the window's DPI).</summary>
    protected void SetMaxWidth(int width)
    {
        int pixelWidth = (int)Math.Round(width * WindowScalingHelper.GetWindowDpiScale(this));
        WindowBounds.SetWidthCap(WindowAppWindow.TryGet(this), pixelWidth);
    }

    protected void SetTitleBar(UIElement titleBar) => TitleBarDrag.Attach(this, titleBar, false);

    /// <summary>Remove the system caption while keeping the window resizable.</summary>
    public static void HideSystemCaption(Window window)
    {
        if (WindowAppWindow.TryGet(window)?.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsResizable = true;
            presenter.SetBorderAndTitleBar(false, false);
        }

        WindowDwmHelper.AbsorbSystemCaption(window);
    }

    /// <summary>
    /// Sets the centring flag, so later activations re-centre too. Without an owner,
    /// MoveCenteredOnOwner centres over the main window when one resolves, and on the work area
    /// otherwise.
    /// </summary>
    protected void CenterOnScreen()
    {
        _centerOnOwner = true;
        MoveCenteredOnOwner();
    }

    protected void PlaceOnOwner() => MoveCenteredOnOwner();

    /// <summary>
    /// Nothing happens before the window has a real size (under 8 pixels). An owner that is this
    /// same window, or 8 or fewer pixels wide, is ignored in favour of the work area. An owner at
    /// (100, 100) sized 1000 × 800 centres a 400 × 300 window at (400, 350).
    /// </summary>
    private void MoveCenteredOnOwner()
    {
        var appWindow = WindowAppWindow.TryGet(this);
        if (appWindow is null)
        {
            return;
        }

        var size = appWindow.Size;
        if (size.Width < 8 || size.Height < 8)
        {
            return;
        }

        AppWindow? ownerAppWindow = _ownerWindow != null
            ? WindowAppWindow.TryGet(_ownerWindow)
            : App.ResolveMainWindow()?.AppWindow;

        PointInt32 position;
        DisplayArea display;
        if (ownerAppWindow is not null && ownerAppWindow != appWindow && ownerAppWindow.Size.Width > 8)
        {
            position = new PointInt32(
                ownerAppWindow.Position.X + ((ownerAppWindow.Size.Width - size.Width) / 2),
                ownerAppWindow.Position.Y + ((ownerAppWindow.Size.Height - size.Height) / 2));
            display = DisplayArea.GetFromWindowId(ownerAppWindow.Id, DisplayAreaFallback.Nearest);
        }
        else
        {
            nint hwnd = WindowNative.GetWindowHandle(this);
            display = DisplayArea.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(hwnd), DisplayAreaFallback.Nearest);
            position = new PointInt32(
                display.WorkArea.X + ((display.WorkArea.Width - size.Width) / 2),
                display.WorkArea.Y + ((display.WorkArea.Height - size.Height) / 2));
        }

        // Keep the centred target inside the work area.
        var work = display.WorkArea;
        // On a work area at x 0 with width 1920, a 400-wide window gives maxX 1520, and a target
        // of -50 becomes 0. A window larger than the work area is pinned to the work-area origin
        // because of Math.Max(0, …).
        int maxX = work.X + Math.Max(0, work.Width - size.Width);
        int maxY = work.Y + Math.Max(0, work.Height - size.Height);
        int x = position.X < work.X ? work.X : (position.X > maxX ? maxX : position.X);
        int y = position.Y < work.Y ? work.Y : (position.Y > maxY ? maxY : position.Y);
        appWindow.Move(new PointInt32(x, y));
    }
}
