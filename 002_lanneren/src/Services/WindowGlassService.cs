using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;

namespace lanneren.Services;

// See-through main window: a glass backdrop behind the window content. Toggling it off
// releases the backdrop and restores the opaque window.
public static class WindowGlassService
{
	// Theme fills get softened while the window is see-through, or the backdrop would not
	// show through the solid cards. Each fill keeps its own colour; only its alpha is capped.
	private const byte BgAlpha = 110;      // window base
	private const byte PanelAlpha = 132;   // column/group shells
	private const byte CardAlpha = 166;    // card faces
	private const byte CardHiAlpha = 178;  // card headers
	private const byte RowAlpha = 174;     // rows and sliders inside cards

	/// <summary>
	/// Only one window is tracked at a time; Attach replaces it, and Release ignores any window
	/// that is not the tracked one.
	/// </summary>
	private static Window _window;
	private static DialogGlassBackdrop _glass;
	/// <summary>
	/// Guards RestoreThemeFills, which re-applies the whole theme, so turning off a window that was
	/// never softened leaves the theme untouched.
	/// </summary>
	private static bool _fillsSoftened;      // did we cap the theme fills (so toggle-off can restore)
	/// <summary>
	/// Set once and never cleared, so the theme handler is subscribed at most once however often
	/// Attach or SetEnabled run.
	/// </summary>
	private static bool _listening;

	public static bool Enabled { get; private set; }

	public static void Attach(Window window)
	{
		EnsureListening();
		_window = window;
		Sync();
	}

	public static void Release(Window window)
	{
		if (!ReferenceEquals(_window, window))
			return;
		_glass?.Dispose();
		_glass = null;
		_window = null;
		_fillsSoftened = false;
	}

	public static void SetEnabled(bool on)
	{
		EnsureListening();
		// An unchanged value still syncs, so a caller can re-assert the state after the window or
		// theme changed underneath.
		if (Enabled == on) { Sync(); return; }
		Enabled = on;
		Sync();
	}

	// Until all data has loaded the window counts as inactive, so the backdrop stays idle.
	// While see-through is on, the root is transparent only while sampling is active.
	public static void SetSamplingActive(bool active)
	{
		// Without an App instance the data counts as loaded, so sampling is governed by Enabled
		// and active alone.
		bool ready = (Application.Current as App)?.all_data_loaded ?? true;
		bool live = Enabled && active && ready;

		// When see-through is off the root is left opaque; only the backdrop is told to idle.
		if (Enabled)
			SetRootTransparent(live);

		_glass?.SetSamplingActive(live);
	}

	private static void EnsureListening()
	{
		if (_listening)
			return;
		_listening = true;
		RedesignThemeService.Changed += OnThemeChanged;
	}

	// A theme change while see-through is on re-caps the new fills; the fresh tint is
	// pushed to the live backdrop either way.
	private static void OnThemeChanged(string _)
	{
		if (Enabled)
			SoftenThemeFills();

		_glass?.SyncTint(RedesignThemeService.ThemeBgColor);
	}

	private static void Sync()
	{
		if (_window == null)
			return;
		if (Enabled) EnsureOn(); else EnsureOff();
	}

	private static void EnsureOn()
	{
		// The root goes transparent and the fills are capped before the backdrop exists, so a
		// failed build below has both to undo.
		SetRootTransparent(true);
		SoftenThemeFills();

		// An existing backdrop is reused and only retinted, so repeated syncs never stack
		// backdrops.
		if (_glass != null)
		{
			_glass.SyncTint(RedesignThemeService.ThemeBgColor);
			return;
		}

		try
		{
			_glass = DialogGlassBackdrop.ForMainWindow(_window, RedesignThemeService.ThemeBgColor);
		}
		catch
		{
			// A backdrop that fails to build restores the root AND the theme fills,
			// so the window goes back to opaque.
			_glass?.Dispose();
			_glass = null;
			SetRootTransparent(false);
			RestoreThemeFills();
		}
	}

	private static void EnsureOff()
	{
		_glass?.Dispose();
		_glass = null;
		SetRootTransparent(false);
		RestoreThemeFills();
	}

	// The root panel behind everything is transparent while see-through, opaque dark otherwise.
	private static void SetRootTransparent(bool on)
	{
		if (_window?.Content is not Panel root)
			return;
		// Alpha 0 lets the backdrop show through; 27,27,27 at full alpha is the opaque fallback.
		root.Background = new SolidColorBrush(on ? Color.FromArgb(0, 0, 0, 0) : Color.FromArgb(255, 27, 27, 27));
	}

	// Caps the alpha of the theme's fill brushes (and their colour keys) while see-through.
	// Fills already at or below the cap are left alone.
	private static void SoftenThemeFills()
	{
		var res = Application.Current?.Resources;
		if (res == null)
			return;

		CapBrushAlpha(res, "SwBgBrush", "SwBgColor", BgAlpha);
		CapBrushAlpha(res, "SwPanelBrush", "SwPanelColor", PanelAlpha);
		CapBrushAlpha(res, "SwCardBrush", "SwCardColor", CardAlpha);
		CapBrushAlpha(res, "SwCardHiBrush", "SwCardHiColor", CardHiAlpha);
		CapBrushAlpha(res, "SwRowBrush", "SwRowColor", RowAlpha);
		_fillsSoftened = true;
	}

	// Re-applying the current theme puts the capped fills back; a no-op unless the fills
	// were softened.
	private static void RestoreThemeFills()
	{
		if (!_fillsSoftened)
			return;
		_fillsSoftened = false;
		// Passing true re-applies even the current theme, which rewrites the capped brushes with
		// their full colours.
		RedesignThemeService.Apply(RedesignThemeService.Current, true);
	}

	private static void CapBrushAlpha(ResourceDictionary res, string brushKey, string colorKey, byte maxA)
	{
		if (!res.TryGetValue(brushKey, out var brushObj) || brushObj is not SolidColorBrush brush)
			return;

		var c = brush.Color;
		// A cap only lowers alpha: a fill at 80 under a cap of 110 stays at 80.
		if (c.A <= maxA)
			return;

		var softened = Color.FromArgb(maxA, c.R, c.G, c.B);
		brush.Color = softened;
		// The colour key is only overwritten when it already exists; no new key is added.
		if (res.ContainsKey(colorKey))
			res[colorKey] = softened;
	}
}
