/*
 * Puts a translucent system backdrop behind a Window. It uses desktop acrylic when supported,
 * otherwise Mica, otherwise the built-in DesktopAcrylicBackdrop. The factory methods only choose
 * tint and luminosity presets. One SystemBackdropConfiguration is shared with whichever controller
 * is in use, and its IsInputActive decides whether the backdrop shows its active look. OnActivated
 * keeps that flag in step with window activation unless blur has been forced idle or the instance
 * keeps input active. SetBlurEnabled detaches and reattaches the backdrop targets, and Dispose
 * unhooks the event and releases the controllers.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using WinRT;

namespace lanneren.Core.Compat;

internal sealed class DialogGlassBackdrop : IDisposable
{
    private readonly Window _window;
    private readonly bool _keepInputActive;
    private DesktopAcrylicController? _acrylic;
    private MicaController? _mica;
    private SystemBackdropConfiguration? _config;
    private bool _disposed;
    private bool _forceIdle;
    private bool _blurParked;

    /// <summary>
    /// This is true for the controller paths and also for the fallback path, where only the
    /// window's SystemBackdrop is set.
    /// </summary>
    public bool IsActive => _acrylic != null || _mica != null || _window.SystemBackdrop != null;

    public DialogGlassBackdrop(Window window)
        : this(window, tintOpacity: 0.40f, luminosityOpacity: 0.64f, tintColor: Gray(18)) { }

    public static DialogGlassBackdrop ForSeeThroughOverlay(Window window)
        => new(window, tintOpacity: 0.10f, luminosityOpacity: 0.18f, tintColor: Gray(10), keepInputActive: false);

    public static DialogGlassBackdrop ForOverlayMenu(Window window)
        => new(window, tintOpacity: 0.18f, luminosityOpacity: 0.22f, tintColor: Gray(12), keepInputActive: true);

    public static DialogGlassBackdrop ForMainWindow(Window window, global::Windows.UI.Color themeBg)
        => new(window, tintOpacity: 0.28f, luminosityOpacity: 0.38f, tintColor: themeBg);

    /// <summary>
    /// Only the controller paths are retinted; the fallback DesktopAcrylicBackdrop is left
    /// unchanged.
    /// </summary>
    public void SyncTint(global::Windows.UI.Color themeBg)
    {
        if (_acrylic != null)
        {
            _acrylic.TintColor = themeBg;
            _acrylic.FallbackColor = themeBg;
        }
        if (_mica != null)
        {
            _mica.TintColor = themeBg;
            _mica.FallbackColor = themeBg;
        }
    }

    public void SetSamplingActive(bool active)
    {
        // The choice is recorded before the null check so that later activation events still
        // honour it.
        _forceIdle = !active;
        if (_config == null) return;
        _config.IsInputActive = active;
    }

    public void SetBlurEnabled(bool enabled)
    {
        // The call does nothing after Dispose, or when blur is already in the requested state,
        // since _blurParked already equals !enabled.
        if (_disposed || _blurParked == !enabled) return;
        _blurParked = !enabled;
        _forceIdle = !enabled;
        if (_config != null) _config.IsInputActive = enabled;

        var comp = _window.As<Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop>();
        if (!enabled)
        {
            // Parking is best-effort and swallows errors. The window's SystemBackdrop is cleared
            // only on the fallback path, which has no controller.
            try { _acrylic?.RemoveAllSystemBackdropTargets(); } catch { }
            try { _mica?.RemoveAllSystemBackdropTargets(); } catch { }
            try { if (_acrylic == null && _mica == null) _window.SystemBackdrop = null; } catch { }
            return;
        }

        // Re-enabling reattaches the existing controller to the same window, or creates a fresh
        // fallback backdrop.
        try
        {
            if (_acrylic != null) _acrylic.AddSystemBackdropTarget(comp);
            else if (_mica != null) _mica.AddSystemBackdropTarget(comp);
            else _window.SystemBackdrop = new DesktopAcrylicBackdrop();
        }
        catch { }
    }

    private DialogGlassBackdrop(Window window, float tintOpacity, float luminosityOpacity,
        global::Windows.UI.Color tintColor, bool keepInputActive = false)
    {
        _window = window;
        _keepInputActive = keepInputActive;

        // The backdrop starts in the active state with the dark theme. OnActivated adjusts the
        // active state from then on.
        _config = new SystemBackdropConfiguration
        {
            IsInputActive = true,
            Theme = SystemBackdropTheme.Dark
        };
        _window.Activated += OnActivated;

        if (DesktopAcrylicController.IsSupported())
        {
            _acrylic = new DesktopAcrylicController
            {
                Kind = DesktopAcrylicKind.Thin,
                TintColor = tintColor,
                FallbackColor = tintColor,
                TintOpacity = tintOpacity,
                LuminosityOpacity = luminosityOpacity,
            };
            _acrylic.SetSystemBackdropConfiguration(_config);
            _acrylic.AddSystemBackdropTarget(window.As<Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop>());
        }
        else if (MicaController.IsSupported())
        {
            _mica = new MicaController
            {
                Kind = MicaKind.BaseAlt,
                TintColor = tintColor,
                FallbackColor = tintColor,
                TintOpacity = tintOpacity,
                LuminosityOpacity = luminosityOpacity,
            };
            _mica.SetSystemBackdropConfiguration(_config);
            _mica.AddSystemBackdropTarget(window.As<Microsoft.UI.Composition.ICompositionSupportsSystemBackdrop>());
        }
        else
        {
            window.SystemBackdrop = new DesktopAcrylicBackdrop();
        }
    }

    /// <summary>
    /// Returns an opaque gray with equal channels; for example, Gray(18) gives ARGB (255, 18, 18,
    /// 18).
    /// </summary>
    private static global::Windows.UI.Color Gray(byte v)
        => global::Windows.UI.Color.FromArgb(255, v, v, v);

    private void OnActivated(object sender, WindowActivatedEventArgs e)
    {
        if (_config == null) return;
        // A forced idle state overrides both the keep-active preset and the activation state.
        if (_forceIdle) { _config.IsInputActive = false; return; }
        // Instances built with keepInputActive, such as the overlay-menu preset, stay active even
        // when the window is deactivated.
        if (_keepInputActive)
        {
            if (!_config.IsInputActive) _config.IsInputActive = true;
            return;
        }
        // The backdrop is active only when the window is not deactivated and
        // WindowAppWindow.IsReallyVisible also passes. The flag is written only when it changes.
        bool active = e.WindowActivationState != WindowActivationState.Deactivated
                      && WindowAppWindow.IsReallyVisible(_window);
        if (_config.IsInputActive != active) _config.IsInputActive = active;
    }

    public void Dispose()
    {
        // Dispose may be called more than once. Targets are removed before the controllers are
        // disposed, and the fields are cleared so that IsActive afterwards depends only on the
        // window's SystemBackdrop, which is then set to null.
        if (_disposed) return;
        _disposed = true;
        _window.Activated -= OnActivated;
        try { _acrylic?.RemoveAllSystemBackdropTargets(); } catch { }
        try { _mica?.RemoveAllSystemBackdropTargets(); } catch { }
        _acrylic?.Dispose();
        _mica?.Dispose();
        _acrylic = null;
        _mica = null;
        _config = null;
        try { _window.SystemBackdrop = null; } catch { }
    }
}
