using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Windows;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace lanneren.Services;

public static partial class OverlayHudService
{
	static void PlaceAndPaint()
	{
		try
		{
			// The arrow only matters off the focused game.
			OverlayLayeredSurface.ShowArrow =
				!(!_menuOpen && _gameHwnd != IntPtr.Zero) || GetForegroundWindow() != _gameHwnd;
			EnsureGlide();
			if (_menuOpen)
			{
				if (!TryMenuArea(out int gx, out int gy, out int gw, out int gh))
				{
					// With no menu area, the menu closes. Without always-on, the whole layer hides
					// too.
					DismissMenu();
					if (!IsAlwaysOn())
					{
						HideHudAndXh();
						return;
					}
				}
				else
				{
					// The frozen-scene dim stays off while a probe runs.
					if (!ProSeekRunner.IsRunning) ShowDim();
					else if (_dim?.IsShown == true) { try { _dim.Hide(); } catch { } _dimX = int.MinValue; }
					// Each open panel follows the game.
					var open = System.Linq.Enumerable.ToArray(_panes.Values);
					// The loop walks a copy of the panel list, not the live dictionary.
					for (int i = 0; i < open.Length; i++) open[i].SyncToGame(false);
					PlaceBar();
				}
			}

			if (!TryTargetRect(out var x, out var y, out var w, out var h))
			{
				HideHudAndXh();
				// The watch tick keeps running at 500 ms, so the layer comes back once a target
				// reappears.
				if (WantsWatch() || _menuOpen) EnsureTick(500);
				return;
			}

			OverlayBrowserServer.SetStage(x, y, w, h);

			// Live pins show and follow the game whenever the stage is up.
			foreach (var pin in _webPins.Values)
			{
				pin.ShowPinnedWeb();
				pin.SyncToGame(false);
			}

			var showHud = _hudOn && !_noticeOnly && IsHudSettingOn() && IsPro();
			var showXh = WantsCrosshair() && !_noticeOnly;

			var app = Application.Current as App;
			if (_noticeOnly)
			{
				// Pro is off: no scene, no keys, no crosshair, only the notice card.
				if (_hud == null) _hud = new OverlayLayeredSurface("hud");
				// The notice card is centred. Example on a 1920x1080 game: x + 780, y + 492,
				// unless FadeFrameMs is larger.
				_hud.Place(x + Math.Max(FadeFrameMs, (w - 360) / 2), y + Math.Max(FadeFrameMs, (h - 96) / 2), 360, 96);
				_hud.Paint(BuildSnapshot(app), true, _noticeBody, false, false);
				_keys?.Hide();
				_xh?.Hide();
				HideMusic();
				HideManualPro();
				HideProStatus();
				HideInput();
				HideThermal();
				HideFriends();
				HidePins();
				return;
			}

			// Scale is held to 70 to 150 and padding to 4 to 80, whatever the settings hold.
			var scale = Math.Clamp(app?.OverlayHudScale ?? 100, 70, 150);
			var pad = Math.Clamp(app?.OverlayHudPad ?? 14, 4, 80);

			NoteKeysIntro(showHud);
			if (KeysCardWanted(showHud))
			{
				if (!_menuOpen && showHud && !_keysIntroPlayed) BeginKeysClock();
				ShowKeys(x, y, w, h, app, scale, pad);
			}
			else _keys?.Hide();
			if (_keysClockLive && !_introHeavyQueued && !_menuOpen)
			{
				_introHeavyQueued = true;
				// A deferred Normal-priority redraw for the keys' ms tick.
				var idleDq = UiDispatcher.Queue ?? DispatcherQueue.GetForCurrentThread();
				// Once the redraw is queued, this pass stops here and the queued PlaceAndPaint
				// does the rest. _introHeavyQueued stays set, so later passes do not queue again.
				if (idleDq != null && idleDq.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal, PlaceAndPaint))
					return;
			}

			if (showHud)
			{
				var snap = BuildSnapshot(app);
				var stamp = HudStamp(snap);
				// The cached path needs the surface to be shown and to have a laid size. Otherwise
				// there is nothing seated to re-use, and the full measure and paint runs.
				if (stamp == _hudStamp && _hud != null && _hud.IsShown && _laidHudW > 0 && _laidHudH > 0)
				{
					// Unchanged frame: the window is already seated. No paint, only a re-seat when it moved.
					PlaceHud(x, y, w, h, _laidHudW, _laidHudH, app, out var stackX, out var stackY);
					if (KeysVisible() && _laidKeysW > 0)
						NudgeAboveKeys(ref stackY, stackX, _laidHudW, _laidHudH, _laidKeysX, _laidKeysY, _laidKeysW, y, pad);
					// A saved thermal drag beats keys/HUD stacking (cached-seat path too).
					if (_thermalOn && _laidThermalW > 0 && !OverlayThermalPrefs.Drag.TryGetSaved(out _, out _))
						StackThermalOnHud(x, y, w, h, pad, _laidThermalW, _laidThermalH,
							_laidHudW, _laidHudH, ref stackX, ref stackY, out _, out _);
					if (stackX != _laidHudX || stackY != _laidHudY)
					{
						_laidHudX = stackX; _laidHudY = stackY;
						_hud.Place(stackX, stackY, _laidHudW, _laidHudH);
					}
					// Click-through follows the menu every frame even unchanged.
					var want = _menuOpen && !ProSeekRunner.IsRunning;
					// PassesClicks equal to want means the surface is in the wrong state. While
					// the menu is open it must take clicks; otherwise it lets them through. The
					// call only happens on a mismatch.
					if (_hud.PassesClicks == want) _hud.SetClickThrough(!want);
				}
				else
				{
					var measure = OverlayLayeredSurface.MeasureHudSize(snap, app, Math.Max(0, w - 28), advanced: !_menuOpen);
					// A HUD that measures empty, or taller than the game less 24 px, is hidden.
					// Its stamp is cleared, so the next frame measures again instead of hitting
					// the cache.
					if (measure.Width <= 0 || measure.Height > h - 24)
					{
						_hudStamp = "";
						_hud?.Hide();
					}
					else
					{
						PlaceHud(x, y, w, h, measure.Width, measure.Height, app, out var stackX, out var stackY);
						if (KeysVisible() && _laidKeysW > 0)
							NudgeAboveKeys(ref stackY, stackX, measure.Width, measure.Height, _laidKeysX, _laidKeysY, _laidKeysW, y, pad);
						if (_thermalOn && _laidThermalW > 0 && !OverlayThermalPrefs.Drag.TryGetSaved(out _, out _))
							StackThermalOnHud(x, y, w, h, pad, _laidThermalW, _laidThermalH,
								measure.Width, measure.Height, ref stackX, ref stackY, out _, out _);
						_hud ??= new("hud");
						_hud.MouseInput ??= OnHudMouse;
						{
							var want = _menuOpen && !ProSeekRunner.IsRunning;
							if (_hud.PassesClicks == want) _hud.SetClickThrough(!want);
						}
						_laidHudW = measure.Width;
						_laidHudH = measure.Height;
						_laidHudX = stackX;
						_laidHudY = stackY;
						_hudStamp = stamp;
						// Snapping first makes the opacity below start from the settled value
						// instead of fading in from zero.
						if (!_hud.IsShown) HudFade.Snap();   // a fresh take does not swell up from empty
						_hud.ResetOpacity(HudFade.Current);
						EnsureChipFade();
						_hud.Place(stackX, stackY, measure.Width, measure.Height);
						_hud.Paint(snap, false, null, prepaintOnly: true);
					}
				}
			}
			else
			{
				// Unticked or opted out: the HUD surface goes too, so it no longer eats clicks.
				_hudStamp = "";
				_hud?.ResetOpacity(255);
				_hud?.Hide();
			}

			ShowMusic(x, y, w, h, app, showHud, scale, pad);
			ShowManualPro(x, y, w, h, showHud);
			ShowProStatus(x, y, w, h);
			ShowInput(x, y, w, h, showHud, pad);
			ShowThermal(x, y, w, h, showHud, pad);
			ShowFriends(x, y, w, h, pad);
			ShowPins(x, y, w, h, showHud);

			if (showXh)
			{
				OverlayLayeredSurface.XhGameHeight = h;   // the extras' scale and the box's anchor follow the game's height
				var xhBox = XhBox(app);
				_laidXh = xhBox;
				var cx = x + w / 2;
				var cy = y + h / 2;
				// The stamp covers the box, the centre, the game height (which drives the extras'
				// scale) and _lookRev. Any change to these forces a Place and repaint.
				var xhStamp = xhBox + ":" + cx + ":" + cy + ":" + h + ":" + _lookRev;
				_xh ??= new("xh");
				if (xhStamp != _xhStamp || !_xh.IsShown)
				{
					_xhStamp = xhStamp;
					_xh.Place(cx - xhBox / 2, cy - xhBox / 2, xhBox, xhBox);
					_xh.Paint(null, false, null, strokesOnly: true);
				}
				// Unchanged size and place: no repaint, no Place.
			}
			else
			{
				_xhStamp = "";
				_xh?.Hide();
			}

			// Follow the game rect while anything is up.
			if (WantsWatch() || showHud || showXh || _menuOpen)
			{
				_followGw = w; _followGh = h; _followGx = x; _followGy = y;
				EnsureMoveHook();
				// A faster tick while the menu is open or the frame graph shows.
				EnsureTick(_menuOpen ? 400 : (showHud && app != null && app.OverlayShowFrameGraph ? 250 : 1000));
			}

			if (_menuOpen) PlaceCrosshairStudio(x, y, w, h, app);
			else _xhPreview?.Hide();
			SyncLift(x, y, w, h);
			StackAboveGame();
		}
		catch (Exception ex)
		{
			CrashProbe.Fail("OverlayHud.Place", ex);
		}
	}

	static void HideHudAndXh()
	{
		_hudStamp = "";
		_xhStamp = "";
		// int.MinValue never equals a real position, so the next seat always calls Place.
		_laidHudX = int.MinValue;
		try { _hud?.Hide(); } catch { }
		try { _keys?.Hide(); } catch { }
		try { _xh?.Hide(); } catch { }
		HideMusic();
		HideManualPro();
		HideProStatus();
		HideInput();
		HideThermal();
		HideFriends();
		HidePins();
		foreach (var pin in _webPins.Values) pin.HidePinnedWeb();
	}

	/// <summary>Tracks which process owns the layer right now: the live game, or none.</summary>
	static void TrackModuleGame(IntPtr hwnd)
	{
		var key = "";
		// Process ids 0 and 4 belong to the system, so they never name a game. An empty key means
		// no game.
		if (hwnd != IntPtr.Zero && GetWindowThreadProcessId(hwnd, out var pid) != 0 && pid > 4)
			key = FpsDetectList.Normalize(FpsGameProbe.TrySnapshotExeName((int)pid));
		// The dispatcher work is queued only when the owning game changes, not on every frame.
		if (key == _moduleGame) return;
		_moduleGame = key;
		// The surfaces settle on the dispatcher.
		lanneren.Core.Compat.UiDispatcher.Enqueue(() =>
				{
					ApplyEnabled();
					SyncModuleDocks();
				});
	}

	/// <summary>What the layer seats on. When the toggle follows the game, the game's rect
	/// is the seat; otherwise the configured screen is the seat, with
	/// <see cref="_seatOnGame"/> cleared. Without always-on, only a live game window that is
	/// on screen counts.</summary>
	static bool TryTargetRect(out int x, out int y, out int w, out int h)
	{
		// The out values are zeroed and _seatOnGame is cleared first, so every false return leaves
		// them in a known state.
		x = y = w = h = 0;
		_seatOnGame = false;
		if (IsAlwaysOn())
		{
			if (FollowsGame() && TryActiveGameRect(out x, out y, out w, out h))
			{
				_seatOnGame = true;
				TrackModuleGame(_gameHwnd);
				return true;
			}
			TrackModuleGame(IntPtr.Zero);
			if (!TryMonitorRect(out x, out y, out w, out h)) return false;
			// A live bench owns the surface there: never draw over it.
			return !BenchOnArea(x, y, w, h);
		}
		var hwnd = FpsGameProbe.TryGetOverlayTargetHwnd(_gameHwnd);
		// When the probe finds nothing, the window already pinned stays the target.
		if (hwnd == IntPtr.Zero && _gameHwnd != IntPtr.Zero) hwnd = _gameHwnd;
		if (hwnd == IntPtr.Zero)
		{
			TrackModuleGame(IntPtr.Zero);
			return false;
		}
		// An ignored window must never become an overlay target: drop the pin.
		if (IgnoredGame(hwnd))
		{
			// Clearing the pin stops the fallback above from bringing an ignored window back on
			// the next pass.
			_gameHwnd = IntPtr.Zero;
			TrackModuleGame(IntPtr.Zero);
			return false;
		}
		_gameHwnd = hwnd;
		TrackModuleGame(hwnd);
		if (!GameIsOnScreen()) return false;
		if (!FpsGameProbe.TryGetClientBounds(hwnd, out x, out y, out w, out h)) return false;
		// Windowed titles that do not cover a monitor still count, unless tiny while the menu is closed.
		if (!FpsGameProbe.IsCoveringMonitor(hwnd) && !_menuOpen)
		{
			// Example: an 800x600 window qualifies, while a 600x400 one does not, because 600 <
			// 640. While the menu is open, any size counts.
			if (w < 640 || h < 400) return false;
		}
		_seatOnGame = true;
		return true;
	}

	/// <summary>The game's client rect, independent of the screen. Minimized game windows
	/// have no rect here. A tiny rect only qualifies while the browse menu is open.</summary>
	static bool TryActiveGameRect(out int x, out int y, out int w, out int h)
	{
		x = y = w = h = 0;
		var hwnd = FpsGameProbe.TryGetGameHwnd();
		if (hwnd == IntPtr.Zero || FpsGameProbe.IsMinimized(hwnd) || IgnoredGame(hwnd)) return false;
		if (!FpsGameProbe.TryGetClientBounds(hwnd, out x, out y, out w, out h)) return false;
		if (!FpsGameProbe.IsCoveringMonitor(hwnd) && !_menuOpen)
			if (w < 640 || h < 400) return false;
		// The pin is updated only after the rect passes every check.
		_gameHwnd = hwnd;
		return true;
	}

	/// <summary>Keeps the overlay surfaces in one band next to the game in the z-order.
	/// A surface already in the band is left alone; one outside it is seated again.</summary>
	static void StackAboveGame()
	{
		// Always-on seated on a monitor has no game to stack against. Surfaces float, and menu
		// windows hold topmost instead.
		if (IsAlwaysOn() && !_seatOnGame)
		{
			// No game on the screen: the surfaces float plain and the menu windows stay topmost.
			_hud?.Float();
			_keys?.Float();
			_music?.Float();
			_input?.Float();
			_inputMouse?.Float();
			_xh?.Float();
			_xhPreview?.Float();
			foreach (var pane in _panes.Values)
				try { pane.KeepTopmost(); } catch { }
			try { _bar?.KeepTopmost(); } catch { }
			try { _strip?.KeepTopmost(); } catch { }
			foreach (var pin in _webPins.Values)
				try { pin.KeepTopmost(); } catch { }
			return;
		}
		// Below this point every seat is relative to the game window. Without one, the z-order is
		// left as it is.
		if (_gameHwnd == IntPtr.Zero) return;
		var above = NextForeignAbove(_gameHwnd);
		// The menu and its panels ride the same band as the overlay surfaces.
		var menu = _menuOpen && (_panes.Count > 0 || _bar != null);
		SeatPins(above);
		SeatIfMissing(_hud, above);
		SeatIfMissing(_keys, above);
		SeatIfMissing(_music, above);
		SeatIfMissing(_input, above);
		SeatIfMissing(_inputMouse, above);
		SeatIfMissing(_thermal, above);
		SeatIfMissing(_manualPro, above);
		SeatIfMissing(_proStatus, above);
		SeatIfMissing(_xh, above);
		SeatIfMissing(_xhPreview, above);
		foreach (var pin in _webPins.Values) if (!SitsInOverlayBand(pin.Hwnd, above))
				try { lanneren.Core.Compat.WindowDwmHelper.SeatUnder(pin.Hwnd, _gameHwnd, above); } catch { }
		if (menu)
			foreach (var h in MenuHwnds()) if (!SitsInOverlayBand(h, above))
				{
					try { lanneren.Core.Compat.WindowDwmHelper.SeatUnder(h, _gameHwnd, above); } catch { }
				}
		KeepDimBehindOverlay();
	}

	/// <summary>Keeps the frozen-scene dim behind the overlay surfaces: when an overlay
	/// window sits between the game and the dim, the dim is seated under it.</summary>
	static void KeepDimBehindOverlay()
	{
		if (_dim == null || !_dim.IsShown || _gameHwnd == IntPtr.Zero) return;
		var h = _dim.Hwnd;
		if (h == IntPtr.Zero) return;
		var under = GetWindow(_gameHwnd, 3);   // GW_HWNDNEXT
		if (under == IntPtr.Zero || under == h) return;
		// The guard caps the walk at 24 steps. The walk stops at the dim itself, since that means
		// nothing overlay-owned sits between it and the game.
		for (int guard = 0; under != IntPtr.Zero && under != h && guard++ < 24;
			 under = GetWindow(under, 3))
			if (IsOverlayHwnd(under))
			{
				try { _dim.Own(_gameHwnd); _dim.InsertUnder(under); } catch { }
				return;
			}
	}

	static void SeatIfMissing(OverlayLayeredSurface? surface, IntPtr above)
	{
		if (surface == null || !surface.IsShown || SitsInOverlayBand(surface.Hwnd, above)) return;
		Seat(surface, above);
	}

	/// <summary>True when this window is reached from the game while passing over nothing
	/// but overlay windows, before the first foreign window.</summary>
	static bool SitsInOverlayBand(IntPtr hwnd, IntPtr above)
	{
		if (hwnd == IntPtr.Zero || _gameHwnd == IntPtr.Zero) return false;
		var w = GetWindow(_gameHwnd, 3);   // GW_HWNDNEXT
		for (int guard = 0; w != IntPtr.Zero && w != above && guard++ < 24;
			 w = GetWindow(w, 3))
		{
			if (w == hwnd) return true;
			// The band only counts overlay windows touching the game. A foreign window in between
			// means this window has to be seated again.
			if (!IsOverlayHwnd(w)) return false;     // the walk may not cross a stranger
		}
		return false;
	}

	static List<IntPtr> MenuHwnds()
	{
		var list = new List<IntPtr>(4);
		foreach (var p in _panes.Values)
		{
			var h = p.Hwnd;
			if (h != IntPtr.Zero) list.Add(h);
		}
		if (_bar != null && _bar.Hwnd != IntPtr.Zero) list.Add(_bar.Hwnd);
		if (_strip != null && _strip.Hwnd != IntPtr.Zero) list.Add(_strip.Hwnd);
		return list;
	}

	static void Seat(OverlayLayeredSurface surface, IntPtr above)
	{
		if (surface == null || !surface.IsShown) return;
		surface.Own(_gameHwnd);
		surface.InsertUnder(above);
	}

	/// <summary>The nearest foreign window next to the game, skipping overlay windows.</summary>
	static IntPtr NextForeignAbove(IntPtr game)
	{
		var above = GetWindow(game, 3);
		// The walk skips at most 16 overlay windows. When the guard runs out, it returns whatever
		// window it has reached.
		for (int guard = 0; above != IntPtr.Zero && IsOverlayHwnd(above) && guard++ < 16;
			 above = GetWindow(above, 3))
		{
		}
		return above;
	}

	/// <summary>A minimized game has no target.</summary>
	static bool GameIsOnScreen()
	{
		var hwnd = _gameHwnd;
		if (hwnd == IntPtr.Zero) return false;
		if (FpsGameProbe.IsMinimized(hwnd)) return false;
		return true;
	}

	/// <summary>The screen the layer lives on when it follows nothing. The chosen monitor, or
	/// every screen spanned as one surface; by default the first monitor.</summary>
	static bool TryMonitorRect(out int x, out int y, out int w, out int h)
	{
		x = y = w = h = 0;
		var monitors = TrayDisplayHelper.GetMonitors();
		if (monitors.Count == 0) return false;
		// Without an App instance, the mode falls back to "main", which takes index 1 below.
		var mode = (Application.Current as App) is { } a ? OverlayPrefs.NormalizeScreen(a.OverlayAlwaysScreen) : "main";
		if (mode == "auto") return TryActiveMonitorRect(out x, out y, out w, out h);
		if (mode == "all")
		{
			var left = int.MaxValue;
			var top = int.MaxValue;
			var right = int.MinValue;
			var bottom = int.MinValue;
			foreach (var m in monitors)
			{
				left = Math.Min(left, m.Bounds.X);
				top = Math.Min(top, m.Bounds.Y);
				right = Math.Max(right, m.Bounds.X + m.Bounds.Width);
				bottom = Math.Max(bottom, m.Bounds.Y + m.Bounds.Height);
			}
			x = left;
			y = top;
			// The spanned rect is the bounding box of all monitors, including any gaps between
			// them. The width and height are at least 1.
			w = Math.Max(1, right - left);
			h = Math.Max(1, bottom - top);
			return true;
		}
		var index = 1;
		if (mode == "pick" && Application.Current is App app)
			index = Math.Clamp(app.OverlayAlwaysScreenIndex, 1, monitors.Count);
		if (TrayDisplayHelper.GetMonitor(index) is not { } mon) return false;
		x = mon.Bounds.X;
		y = mon.Bounds.Y;
		w = Math.Max(1, mon.Bounds.Width);
		h = Math.Max(1, mon.Bounds.Height);
		return true;
	}

	/// <summary>True when the layer is set to stay on without a game.</summary>
	static bool IsAlwaysOn()
		=> Application.Current is App a && a.OverlayAlwaysOn;

	/// <summary>The toggle under "the game": the layer follows whichever game is up,
	/// instead of seating on one configured monitor.</summary>
	static bool FollowsGame()
		=> Application.Current is App a && a.OverlayAlwaysFollow;

	/// <summary>Turns the crosshair studio on or off; only while the menu is open.</summary>
	internal static void SetCrosshairStudio(bool on)
	{
		// Calls from other threads are re-posted to the UI dispatcher, because the surfaces are
		// touched only there.
		if (!UiDispatcher.TryCheckAccess()) { UiDispatcher.Enqueue(() => SetCrosshairStudio(on)); return; }
		// The studio cannot switch on while the menu is closed.
		_xhStudio = on && _menuOpen;
		if (_xhStudio)
		{
			PlaceAndPaint();
		}
		else
		{
			try { _dim?.SetCenterHole(0); } catch { }
			try { _xhPreview?.Hide(); } catch { }
		}
	}

	/// <summary>Punches a hole in the dim around the center and places the crosshair
	/// preview card beside it, clear of the menu panels.</summary>
	static void PlaceCrosshairStudio(int gx, int gy, int gw, int gh, App? app)
	{
		if (!_xhStudio)
		{
			_dim?.SetCenterHole(0);
			_xhPreview?.Hide();
			return;
		}
		// Example on a 1920x1080 game: stage is 360. The hole is then XhBox + 36 held between 140
		// and 320.
		var stage = Math.Max(140, Math.Min(gw, gh) / 3);
		var hole = Math.Clamp(XhBox(app) + 36, 140, Math.Min(320, stage));
		_dim?.SetCenterHole(hole);

		// Beside the center: right, then left, then above; never under a menu panel.
		var cx = gx + gw / 2;
		var cy = gy + gh / 2;
		const int box = 148;   // wider than the tallest card: the glow blurs past it
		var px = cx + hole / 2 + FadeFrameMs;
		var py = cy - 74;   // vertical center of the card
		// The right side is tried first. If a panel covers it, the left side is tried. If that is
		// also blocked, the card moves above the hole, centred on it.
		if (BlocksStudio(px, py, box)) px = cx - hole / 2 - FadeFrameMs - box;
		if (BlocksStudio(px, py, box)) { px = cx - 74; py = cy - hole / 2 - FadeFrameMs - box; }
		var left = gx + 12;
		var topMin = gy + 12;
		const int panelStudioClear = 86;   // composer pill + Reset above the panel chrome
		// The Max keeps the clamp range valid, with right >= left and bottom >= top, on games too
		// small to hold the card.
		var right = Math.Max(left, gx + gw - box - 12);
		var bottom = Math.Max(topMin, gy + gh - box - panelStudioClear);
		px = Math.Clamp(px, left, right);
		py = Math.Clamp(py, topMin, bottom);

		// With the default 22 px visual, 112 / 22 gives about 5.1, well inside the 0.35 to 8
		// range. The Max(8, ...) keeps the divisor from reaching zero.
		var scale = Math.Clamp(112f / Math.Max(8, XhVisual(app)), 0.35f, 8f);
		_xhPreview ??= new OverlayLayeredSurface("xhprev");
		_xhPreview.Place(px, py, box, box);
		_xhPreview.PaintCrosshairCard(scale);
	}

	static bool BlocksStudio(int x, int y, int size)
	{
		foreach (var p in _panes.Values)
			if (p.TryFrame(out var px, out var py, out var pw, out var ph)
				&& x < px + pw && x + size > px && y < py + ph && y + size > py)
				return true;
		return false;
	}

	/// <summary>The crosshair surface box: the art plus padding, kept odd so the center
	/// falls on a pixel.</summary>
	static int XhBox(App? app)
	{
		var worldPx = Math.Max(0.0, app?.OverlayXhSize ?? 10.0);
		var xhGap = Math.Abs(app?.OverlayXhGap ?? 0);
		var xhThickA = Math.Max(1, app?.OverlayXhThick ?? 2);
		var xhOlA = Math.Max(0, app?.OverlayXhOutlineThick ?? 1);
		var xhOffXA = Math.Abs(app?.OverlayXhOffX ?? 0.0);
		var xhOffYA = Math.Abs(app?.OverlayXhOffY ?? 0.0);
		var shape = OverlayPrefs.NormalizeShape(app?.OverlayXhShape);
		double pngFactor = 1;
		if (shape == "png")
		{
			var pngScaleX = app?.OverlayXhPngScaleX ?? 100.0;
			var pngScaleY = app?.OverlayXhPngScaleY ?? 100.0;
			pngFactor = Math.Max(pngScaleX, pngScaleY) / 100.0;
		}
		var sizeCore = Math.Max((int)Math.Ceiling((shape == "png" ? Math.Max(8.0, worldPx) : worldPx + xhGap) * pngFactor), OverlayXhExtra.Extent(shape, worldPx, xhGap, xhThickA));
		var resScale = OverlayXhExtra.ResScale && OverlayLayeredSurface.XhGameHeight > 0
			? OverlayLayeredSurface.XhGameHeight / 1080.0 : 1.0;
		// Math.Max(1, resScale) means the art only grows on games taller than 1080 px and never
		// shrinks below that size.
		var art = (int)Math.Ceiling(sizeCore * Math.Max(1, resScale) * OverlayXhExtra.StretchFactor);
		// Worked example: sizeCore 10, resScale 1, stretch 1, thick 2, outline 1, no offsets. art
		// = 10, so the box is 10*2 + 2 + 2 + 0 + 0 + 24 = 48. The clamp lifts it to 72 and the odd
		// rule makes it 73.
		var xhBox = art * 2 + xhThickA + xhOlA * 2 + (int)Math.Ceiling(xhOffXA * 2) + (int)Math.Ceiling(xhOffYA * 2) + 24;
		xhBox = Math.Clamp(xhBox, 72, 720);
		// Example: 100 becomes 101. With an odd box, box/2 leaves a single centre pixel on each
		// axis.
		if ((xhBox & 1) == 0) xhBox++;
		return xhBox;
	}

	/// <summary>Outer crosshair extent in HUD-scaled px - Studio scale readout.</summary>
	static int XhVisual(App? app)
	{
		var worldPx = Math.Max(1.0, app?.OverlayXhSize ?? 10.0);
		var shape = OverlayPrefs.NormalizeShape(app?.OverlayXhShape);
		if (shape == "png")
		{
			var pngScaleX = app?.OverlayXhPngScaleX ?? 100.0;
			var pngScaleY = app?.OverlayXhPngScaleY ?? 100.0;
			var pngFactor = Math.Max(pngScaleX, pngScaleY) / 100.0;
			return Math.Max(8, (int)Math.Ceiling(worldPx * pngFactor));
		}
		// Custom art uses the configured world width; gap/thick are art padding, not Studio scale.
		if (shape == "custom") return Math.Max(8, (int)Math.Round(worldPx));
		var xhGap = Math.Abs(app?.OverlayXhGap ?? 0);
		var xhThickA = Math.Max(1, app?.OverlayXhThick ?? 2);
		// Default values: (10 + 0) * 2 + 2 = 22 px. The floor is 8.
		return Math.Max(8, (int)Math.Ceiling((worldPx + xhGap) * 2.0 + xhThickA));
	}

	/// <summary>
	/// The unit-separator character keeps neighbouring fields from running together. Two different
	/// snapshots cannot join into the same string.
	/// </summary>
	static string HudStamp(OverlayHudSnapshot snap) => string.Join('\u001f',
		_lookRev,
		snap.Fps, snap.OneLow, snap.PointOneLow, snap.FrameMs,
		snap.Avg, snap.Limit, snap.Cpu, snap.CpuClock, snap.Gpu, snap.GpuClock,
		snap.CpuTemp, snap.GpuTemp, snap.RamLoad, snap.RamDelta, snap.Suspend,
		snap.SessionOn ? "1" : "0", snap.Hz, FrameGraphStamp(snap.FrameTimes), snap.FpsIdle ? "1" : "0");

	/// <summary>A hash of the tail of the frame list, not only its length: a stamp built
	/// from the count alone would freeze the sparkline once the list is full.</summary>
	static string FrameGraphStamp(float[] ms)
	{
		// An empty list gives an empty stamp, so an empty graph still compares equal from frame to
		// frame.
		if (ms.Length == 0) return "";
		var h = ms.Length;
		for (int i = Math.Max(0, ms.Length - 8); i < ms.Length; i++)
			h = unchecked(h * 31 ^ BitConverter.SingleToInt32Bits(ms[i]));
		return h.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}
}
