/*
 * Drives the overlay card's chrome: waking tabs, the media bar and its flyout, the scale flyout,
 * session saving, and the shared button and brush helpers. Pages post media JSON, MediaMessage
 * turns it into each tab's Media, and PaintMedia picks one source tab and redraws the bar and
 * flyout. The media state lives in _mediaTab, _mediaKey, _mediaAll and _mediaAllKey, which
 * PaintMedia compares against so it rebuilds controls only when something changed. Buttons come
 * from Icon with the cached NavStyle, and Brush tries the card theme, then application resources,
 * then a grey fallback.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using lanneren.Core;
using lanneren.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.System;
using WinRT;

namespace lanneren.Views {
public sealed partial class OverlayWebCard: UserControl {
	#region Tabs
	/// <summary>
	/// Goes through every open card that is neither gone nor private. Clearing _active to -1 before
	/// calling Show means Show gets an index that differs from the current one. Cards whose active
	/// index is out of range, such as those with no tabs, are skipped.
	/// </summary>
	private static void WakeAll() {
		foreach (var c in Open.Where(c => !c._gone && !c._private)) {
			var i = c._active;
			if (i < 0 || i >= c._tabs.Count) continue;
			c._active = -1;
			c.Show(i);
		}
	}

	/// <summary>
	/// The tip is added to the card's root panel and removed again when it closes, so repeated
	/// notes do not pile up. If Content is not a Panel, nothing is shown.
	/// </summary>
	private void ShowPipNote(string key) {
		var tip = new TeachingTip {
			Subtitle = LangExtension.Get(key),
			IsLightDismissEnabled = true,
			PreferredPlacement = TeachingTipPlacementMode.Bottom
		};
		Panel? root = Content as Panel;
		if (root is null) return;
		root.Children.Add(tip);
		tip.Closed += (_, _) => root.Children.Remove(tip);
		tip.IsOpen = true;
	}
	#endregion

	#region Media
	/// <summary>
	/// Returns null whenever _active is out of range, for example -1 or an index past the end after
	/// tabs were closed.
	/// </summary>
	private Tab Active() => _active >= 0 && _active < _tabs.Count ? _tabs[_active] : null;
	private bool IsActive(Tab tab) => _active >= 0 && _active < _tabs.Count && _tabs[_active] == tab;

	/// <summary>
	/// Registers a shortcut on this control, with Ctrl as the default modifier.
	/// </summary>
	private void Accel(VirtualKey key, Action act, VirtualKeyModifiers mods = VirtualKeyModifiers.Control) {
		KeyboardAccelerator ka = new() {
			Key = key,
			Modifiers = mods
		};
		ka.Invoked += (_, _) => act();
		KeyboardAccelerators.Add(ka);
	}

	/// <summary>
	/// A non-object root clears the tab's media. A missing or wrongly typed required field ("t",
	/// "a", "p", "n", "v") throws inside the constructor arguments before tab.Media is assigned, so
	/// the catch leaves the previous Media in place and skips the repaint.
	/// </summary>
	private void MediaMessage(Tab tab, string json) {
		try {
			using System.Text.Json.JsonDocument doc =
				System.Text.Json.JsonDocument.Parse(json);
			System.Text.Json.JsonElement root = doc.RootElement;
			if (root.ValueKind != System.Text.Json.JsonValueKind.Object) {
				tab.Media = null;
				PaintMedia();
				return;
			}
			string art =
				root.TryGetProperty("art", out System.Text.Json.JsonElement artEl)
					? artEl.GetString() ?? "" : "";
			// Only an absolute https address is kept as cover art; a relative path or an http
			// address becomes "".
			if (!Uri.TryCreate(art, UriKind.Absolute, out Uri? artUri) ||
				artUri.Scheme != Uri.UriSchemeHttps)
				art = "";
			tab.Media = new MediaInfo(
				Title: root.GetProperty("t").GetString() ?? "",
				Artist: root.GetProperty("a").GetString() ?? "",
				Art: art,
				Playing: root.GetProperty("p").GetBoolean(),
				HasNext: root.GetProperty("n").GetBoolean(),
				HasPrev: root.GetProperty("v").GetBoolean(),
				At: DateTime.UtcNow,
				Ad: root.TryGetProperty("ad", out System.Text.Json.JsonElement adEl) &&
					adEl.ValueKind == System.Text.Json.JsonValueKind.True,
				CanSkip: root.TryGetProperty("sk", out System.Text.Json.JsonElement skEl) &&
					skEl.ValueKind == System.Text.Json.JsonValueKind.True);
			// A skippable ad is moved past without waiting for a click.
			if (tab.Media.CanSkip && OverlayWebPrefs.AutoSkipAds)
				_ = SkipAdAsync(tab);
		} catch {
			return;     // a malformed message is not worth a stack trace
		}
		PaintMedia();
	}

	/// <summary>
	/// A change fingerprint that leaves out At, so a repeated message with identical content does
	/// not count as a change. The booleans concatenate as text, e.g. "TrueFalseTrueFalseFalse".
	/// </summary>
	private static string MediaKey(MediaInfo m) =>
		m.Title + "|" + m.Artist + "|" + m.Art + "|" +
		m.Playing + m.HasNext + m.HasPrev + m.Ad + m.CanSkip;

	private void PaintMedia() {
		Tab active = Active();
		bool settings = _settings.Visibility == Visibility.Visible;
		DateTime now = DateTime.UtcNow;
		List<Tab> playing = _tabs.Where(t => t.Media is not null).ToList();
		bool anyPlaying = playing.Any(t => t.Media.Playing);

		// The source must have reported within 45 seconds. Among those, the active tab wins, then
		// a playing tab, then the newest. For example, a paused active tab updated 10 s ago beats
		// a playing background tab. Stale tabs still count toward anyPlaying and _mediaAll.
		Tab src = playing.Where(t => now - t.Media.At <= TimeSpan.FromSeconds(45))
			.OrderByDescending(t => t == active)
			.ThenByDescending(t => t.Media.Playing)
			.ThenByDescending(t => t.Media.At)
			.FirstOrDefault();

		// The media button may not exist, so it is null-checked before use.
		if (_mediaBtn is not null) {
			_mediaBtn.Visibility = src is null ? Visibility.Collapsed : Visibility.Visible;
			SetOn(_mediaBtn, anyPlaying);
			SetGlyph(_mediaBtn, "\uE8D6", anyPlaying ? Brush("SwAccBrush") : null);
		}

		MediaInfo m = src?.Media;
		// With no fresh source, all cached media state is reset and the flyout is closed, so the
		// next source is drawn from scratch.
		if (m is null) {
			_mediaBar.Visibility = Visibility.Collapsed;
			_mediaBar.Child = null;
			_mediaTab = null;
			_mediaKey = "";
			_mediaAll = new List<Tab>();
			_mediaAllKey = "";
			_mediaFlyout.Hide();
			return;
		}

		// Newest few players, playing ones first.
		_mediaAll = playing
			.OrderByDescending(t => t.Media.Playing)
			.ThenByDescending(t => t == src)
			.ThenByDescending(t => t.Media.At)
			.Take(6).ToList();
		// Pairs each tab's identity with its fingerprint. The open flyout is rebuilt only when
		// this combined key differs.
		string built = string.Join("||",
			_mediaAll.Select(t => t.GetHashCode() + MediaKey(t.Media)));
		if (_mediaFlyout.IsOpen && built != _mediaAllKey)
			_mediaFlyout.Content = AllPlayers();
		_mediaAllKey = built;

		// Counts playing tabs among the at most six kept in _mediaAll, not among all tabs.
		int n = _mediaAll.Count(t => t.Media.Playing);
		string key = MediaKey(m) + "|" + n;
		// Shows the bar only when the preference is on and the source is a background tab, the
		// settings pane is visible, or bars on the source tab are allowed.
		bool show = OverlayWebPrefs.MediaBar
			&& (src != active || settings || OverlayWebPrefs.MediaBarOnSource);
		bool unchanged = src == _mediaTab && key == _mediaKey;
		_mediaTab = src;
		_mediaKey = key;
		if (!show) {
			_mediaBar.Visibility = Visibility.Collapsed;
			_mediaBar.Child = null;
			return;
		}
		// The cached key is updated even while the bar is hidden. A bar that was collapsed is
		// therefore redrawn on its next show, even when the key matches.
		if (unchanged && _mediaBar.Visibility == Visibility.Visible) return;
		_mediaBar.Child = Player(src, m, n);
		_mediaBar.Visibility = Visibility.Visible;
	}

	/// <summary>
	/// One player when there is one, a small stack when several tabs are
	/// playing at once.
	/// </summary>
	private FrameworkElement AllPlayers() {
		// With zero or one entries, this falls back to _mediaTab and returns an empty Grid when
		// there is no media.
		if (_mediaAll.Count <= 1) {
			MediaInfo only = _mediaTab?.Media;
			return only is null ? new Grid() : Player(_mediaTab, only, 0);
		}
		StackPanel panel = new() { Spacing = 6 };
		panel.Children.Add(new TextBlock {
			Text = string.Format(LangExtension.Get("overlay_web_media_many", "Playing in {0} tabs"),
				_mediaAll.Count(t => t.Media.Playing)),
			FontSize = 12,
			Foreground = Brush("SwMutedBrush"),
			Margin = new Thickness(2, 0, 0, 2)
		});
		// A one-pixel divider goes between entries, never before the first.
		for (int i = 0; i < _mediaAll.Count; i++) {
			if (i > 0) panel.Children.Add(new Microsoft.UI.Xaml.Controls.Border {
				Height = 1,
				Background = Brush("SwLineBrush")
			});
			panel.Children.Add(Player(_mediaAll[i], _mediaAll[i].Media, 0));
		}
		return panel;
	}

	/// <summary>
	/// Posts {app:"media", act, v} to the page. A tab without a view or core is skipped.
	/// </summary>
	private static void SendMedia(Tab tab, string act, double v = 0) {
		try {
			tab.View?.CoreWebView2?.PostWebMessageAsJson(
				System.Text.Json.JsonSerializer.Serialize(
					new { app = "media", act, v }));
		} catch {
			// A page that navigated away since the bar was drawn stays swallowed.
		}
	}

	/// <summary>
	/// Jumps the UI to a tab and closes the media flyout.
	/// </summary>
	private void GoToTab(Tab tab) {
		// A tab closed since the flyout was drawn has index -1, so only the flyout closes.
		_mediaFlyout.Hide();
		int i = _tabs.IndexOf(tab);
		if (i >= 0) Show(i);
	}
	#endregion

	#region Scale button
	// Scales the page by a percentage; the flyout also picks where the
	// scaled page stays anchored.
	private Button ScaleButton(int percent) {
		// The click handler does nothing; the flyout opens through Button.Flyout.
		Button button = Icon("\uE740",
			"overlay_web_scale_tip",
			(_, _) => {}, 30, 13);
		AutomationProperties.SetAutomationId(button, "WebScale");
		Slider slider = new() {
			Minimum = 25,
			Maximum = 200,
			StepFrequency = 5,
			Value = Math.Clamp(percent, 25, 200),
			Width = 220
		};
		AutomationProperties.SetAutomationId(slider, "WebScaleSlider");
		AutomationProperties.SetName(slider, LangExtension.Get("overlay_web_scale"));
		TextBlock label = new() {
			FontSize = 12,
			MinWidth = 40,
			VerticalAlignment = VerticalAlignment.Center,
			Foreground = Brush("SwFgBrush")
		};
		Border frame = new() {
			Width = 24,
			Height = 24,
			BorderThickness = new Thickness(1),
			BorderBrush = Brush("SwDimBrush"),
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		};
		Border fill = new() {
			Background = Brush("SwAccSoftBrush"),
			BorderThickness = new Thickness(1.5),
			BorderBrush = Brush("SwAccBrush"),
			CornerRadius = new CornerRadius(2)
		};
		Grid mini = new() {
			Width = 50,
			Height = 50
		};
		mini.Children.Add(fill);
		mini.Children.Add(frame);
		// Index 0, "auto", is saved as null. A saved value not in the list gives IndexOf -1, which
		// Math.Max maps back to auto.
		string[] anchors = { "auto", "tl", "tr", "bl", "br", "c" };
		ComboBox anchorBox = new() {
			Header = LangExtension.Get("overlay_web_scale_anchor", "Stays in place"),
			MinWidth = 220
		};
		AutomationProperties.SetAutomationId(anchorBox, "WebScaleAnchor");
		foreach (string a in anchors)
			anchorBox.Items.Add(LangExtension.Get("overlay_web_scale_anchor_" + a));
		string saved = OverlayWebPrefs.Window(_id).ScaleAnchor ?? "auto";
		anchorBox.SelectedIndex = Math.Max(0, Array.IndexOf(anchors, saved));

		// Sizes the preview fill to value/200 of the 50-pixel box. At 100% it is 25 square, close
		// to the 24-pixel frame, which marks the unscaled size; at 200% it fills the whole box.
		void paint() {
			label.Text = ((int)slider.Value) + "%";
			Canvas.SetLeft(fill, slider.Value / 200 * 24);
			Canvas.SetTop(fill, slider.Value / 200 * 24);
			fill.Width = 50 * slider.Value / 200;
			fill.Height = 50 * slider.Value / 200;
		}
		anchorBox.SelectionChanged += (_, _) => {
			int i = anchorBox.SelectedIndex;
			OverlayWebPrefs.SetScaleAnchor(_id,
				i <= 0 ? null : anchors[i]);
		};
		// Every slider step redraws the preview and applies the scale immediately.
		slider.ValueChanged += (_, _) => {
			paint();
			ApplyScale((int)slider.Value);
		};
		paint();

		StackPanel column = new() {
			Orientation = Orientation.Horizontal,
			Spacing = 10
		};
		column.Children.Add(slider);
		column.Children.Add(label);
		column.Children.Add(mini);
		StackPanel body = new() {
			Spacing = 6,
			MaxWidth = 340
		};
		body.Children.Add(new TextBlock {
			Text = LangExtension.Get("overlay_web_scale"),
			FontSize = 13,
			FontFamily = Res("SwFontSemiBold") as FontFamily,
			Foreground = Brush("SwFgBrush")
		});
		body.Children.Add(new TextBlock {
			Text = LangExtension.Get("overlay_web_scale_hint"),
			FontSize = 12,
			TextWrapping = TextWrapping.Wrap,
			Foreground = Brush("SwMutedBrush")
		});
		body.Children.Add(column);
		body.Children.Add(anchorBox);
		Flyout flyout = new() {
			Content = body,
			FlyoutPresenterStyle = new Style(typeof(FlyoutPresenter))
		};
		// The presenter style is built per flyout so it can carry the popup background.
		flyout.FlyoutPresenterStyle.Setters.Add(
			new Setter(Control.BackgroundProperty, Brush("SwPopupBrush")));
		button.Flyout = flyout;
		return button;
	}
	#endregion

	#region Layout
	private void PaintOpacity() => _opacityLabel.Text = ((int)_opacity.Value) + "%";

	/// <summary>
	/// Only tabs with a URL are written, and the active index is remapped among them. For example,
	/// tabs [A, blank, B] with _active 2 give three tabs up to the active one, two with URLs, so
	/// index 1. The pinned count covers only leading pinned tabs that have a URL.
	/// </summary>
	private void SaveSession() {
		// A window that no longer exists must not overwrite what was saved.
		if (_gone && _tabs.Count == 0) return;
		if (_private) return;
		OverlayWebPrefs.SaveSession(_id,
			_tabs.Where(t => t.Url.Length > 0).Select(t => (t.Url, t.Mode)),
			Math.Max(0, _tabs.Take(_active + 1).Count(t => t.Url.Length > 0) - 1),
			_tabs.TakeWhile(t => t.Pinned).Count(t => t.Url.Length > 0),
			_tabs.Where(t => t.Url.Length > 0).Select(t => !t.Shared));
	}
	#endregion

	#region Chrome styling
	// Flat icon buttons that blend into the strip: transparent at rest.
	private static Button Icon(string glyph, string tipKey, RoutedEventHandler click,
			double size = 34, double font = 16) {
		Button b = new() {
			Width = size,
			Height = size,
			Padding = new Thickness(0)
		};
		// Uses Segoe Fluent Icons and falls back to MDL2 Assets.
		b.Content = new FontIcon {
			Glyph = glyph,
			FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
			FontSize = font
		};
		b.Style = NavStyle();
		// A circle, like the media card's buttons, so the panel reads as one family.
		b.CornerRadius = new CornerRadius(size / 2);
		b.VerticalAlignment = VerticalAlignment.Center;
		// The same localized text serves as both the tooltip and the accessible name.
		string tip = LangExtension.Get(tipKey);
		ToolTipService.SetToolTip(b, tip);
		AutomationProperties.SetName(b, tip);
		b.Click += click;
		return b;
	}

	/// <summary>
	/// Built once and shared by every icon button. It is based on the ghost style, with a
	/// transparent background and border.
	/// </summary>
	private static Style NavStyle() {
		if (_navStyle is not null) return _navStyle;
		Style s = new(typeof(Button)) {
			BasedOn = Res("SwGhostButton") as Style
		};
		s.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.Transparent)));
		s.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Colors.Transparent)));
		s.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
		s.Setters.Add(new Setter(Control.ForegroundProperty, Brush("SwFgBrush")));
		_navStyle = s;
		return s;
	}

	/// Fills the button when on and sets it back to transparent when off.
	private static void SetOn(Button button, bool on) {
		button.Background = on
			? Brush("SwAccSoftBrush")
			: new SolidColorBrush(Colors.Transparent);
	}

	/// Swaps the glyph on a button made by Icon. A null ink goes through
	/// ClearValue so hover and pressed foregrounds keep winning afterwards.
	private static void SetGlyph(Button button, string glyph, Brush ink = null) {
		// Buttons whose content is not a FontIcon are left untouched.
		if (button.Content is not FontIcon icon) return;
		icon.Glyph = glyph;
		if (ink is not null) icon.Foreground = ink;
		else icon.ClearValue(IconElement.ForegroundProperty);
	}
	#endregion

	#region Styling helpers
	private static TextBlock Head(string key) => new() {
		Text = LangExtension.Get(key),
		FontSize = 12,
		FontFamily = Res("SwFontSemiBold") as FontFamily,
		Foreground = Brush("SwMutedBrush"),
		Margin = new Thickness(2, 8, 0, 2)
	};

	/// Looks a resource up in the application's dictionary; the ghost button
	/// style comes from the card's own theme.
	private static object Res(string key) {
		if (key is "SwGhostButton") return OverlayWebTheme.GhostStyle();
		// Returns null when the key is absent from the application dictionary.
		return Application.Current.Resources.TryGetValue(key, out object value) ? value : null;
	}

	/// <summary>
	/// Looks the brush up in the card theme, then in application resources, and falls back to an
	/// opaque light grey so callers never receive null.
	/// </summary>
	private static Brush Brush(string key) {
		Brush b = OverlayWebTheme.Get(key);
		if (b is not null) return b;
		return Res(key) as Brush ?? new SolidColorBrush(ColorHelper.FromArgb(255, 200, 200, 200));
	}
	#endregion
}
}
