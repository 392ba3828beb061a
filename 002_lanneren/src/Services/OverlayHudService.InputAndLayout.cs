using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;

namespace lanneren.Services;

public static partial class OverlayHudService
{
	private static bool BenchOnArea(int x, int y, int w, int h)
	{
		var now = Environment.TickCount64;
		// Throttles the window scan to at most once per 500 ms; the "now < _benchAt" test re-scans
		// if the stored stamp is ahead of the clock, so a stale cache can never stick.
		if (now - _benchAt >= 500 || now < _benchAt)
		{
			_benchAt = now;
			// The pid-to-bench cache is dropped every 60 s or once it tops 512 entries, so reused
			// pids get re-checked and the map stays bounded.
			if (now - _benchPidsAt >= 60000 || _benchPids.Count > 512)
			{
				_benchPidsAt = now;
				_benchPids.Clear();
			}
			_benchRects.Clear();
			// Enumeration failures are swallowed; the rect list then stays empty and no area
			// counts as covered until the next scan.
			try { EnumWindows(_benchEnum, nint.Zero); }
			catch { }
		}
		foreach (var r in _benchRects)
		{
			// Overlap width and height of the two rectangles; a negative value means they don't
			// touch on that axis.
			int ox = Math.Min(r.Right, x + w) - Math.Max(r.Left, x);
			int oy = Math.Min(r.Bottom, y + h) - Math.Max(r.Top, y);
			// Only a real overlap counts: at least 64 px on both axes, so a sliver at an edge
			// doesn't trip it.
			if (ox >= 64 && oy >= 64)
				return true;
		}
		return false;
	}

	/// <summary>
	/// EnumWindows callback: it always returns true so the walk visits every window, whether or not
	/// this one is collected.
	/// </summary>
	private static bool CollectBenchWindow(nint hwnd, nint _)
	{
		if (FpsGameProbe.IsMinimized(hwnd) || !GetWindowRect(hwnd, out var r))
			return true;
		if (r.Right - r.Left < 64 || r.Bottom - r.Top < 64)
			return true;
		// Pids 0 to 4 are skipped, as is a window whose owning thread can't be read.
		if (GetWindowThreadProcessId(hwnd, out uint pid) == 0 || pid <= 4)
			return true;
		// The exe-name lookup is the costly step, so each pid's answer is cached until the
		// periodic clear.
		if (!_benchPids.TryGetValue(pid, out bool bench))
		{
			bench = IsBenchExe(FpsGameProbe.TrySnapshotExeName((int)pid));
			_benchPids[pid] = bench;
		}
		if (bench)
			_benchRects.Add(r);
		return true;
	}

	/// <summary>Pro live-input boxes.  They turn on when Pro and the input module say so;
	/// the input guard stands them down while it is enforced.  The pad overlay is synced
	/// on every path.</summary>
	private static void SyncInput()
	{
		// Both stamps are cleared so the next show or repaint always redraws, even if nothing else
		// changed.
		_inputOn = IsPro() && OverlayModuleIgnore.Live("input", OverlayInputPrefs.Enabled);
		_keysPanel.Stamp = "";
		_mousePanel.Stamp = "";
		// Handlers are subscribed once for the process lifetime; SyncInput runs many times and
		// must not stack subscriptions.
		if (!_inputHooked)
		{
			_inputHooked = true;
			OverlayInputListener.Changed += OnInputChanged;
			OverlayInputGuard.Changed += OnInputGuardChanged;
		}
		if (!_inputOn && !PadModuleOn)
		{
			// Nothing wants the input at all - stop the listener and the guard, drop the boxes.
			OverlayInputListener.Stop();
			OverlayInputGuard.Stop();
			HideInput();
			SyncPad();
			return;
		}
		// The guard keeps running whenever either the boxes or the pad module want input, since
		// its Enforced state gates both paths below.
		OverlayInputGuard.Start();
		if (OverlayInputGuard.Enforced)
		{
			// The boxes and the listener stand down while the guard is enforced.
			OverlayInputListener.Stop();
			HideInput();
			SyncPad();
			return;
		}
		if (!_inputOn)
		{
			// Gamepad only - no listener, no boxes, just the pad overlay.
			OverlayInputListener.Stop();
			HideKeysOnly();
			SyncPad();
			return;
		}
		WatchInputKeys();
		OverlayInputListener.Start();
		SyncPad();
	}

	/// <summary>Tells the listener which keys the boxes read; only when the key set changes.</summary>
	private static void WatchInputKeys()
	{
		int keys = OverlayInputPrefs.Keys;
		// Key mode 4 is the custom set: its identity folds in the sorted key names, so the same
		// set in any order yields the same value and no re-watch. Other modes use the mode number
		// alone.
		int want = keys == 4
			? HashCode.Combine(keys, string.Join(",", OverlayInputPrefs.CustomKeySet.OrderBy(k => k, StringComparer.Ordinal)))
			: keys;
		// A hash match skips the re-watch; a collision would leave the old key set watched.
		// Teardown sets this to -1 to force the next watch.
		if (want == _inputWatched)
			return;
		_inputWatched = want;
		OverlayInputListener.Watch(OverlayInputChip.WatchedFor(keys, null));
	}

	/// <summary>Puts every input box back at its default corner.  Marshals to the UI
	/// thread when called from elsewhere.</summary>
	public static void ResetInputPosition()
	{
		OverlayInputPrefs.Drag.Reset();
		OverlayInputPrefs.MouseDrag.Reset();
		_keysPanel.Stamp = "";
		_mousePanel.Stamp = "";
		if (UiDispatcher.TryCheckAccess())
			PlaceAndPaint();
		else
			UiDispatcher.Enqueue(PlaceAndPaint);
	}

	/// <summary>
	/// Guard changes may arrive off the UI thread; the sync and repaint always run on the
	/// dispatcher.
	/// </summary>
	private static void OnInputGuardChanged() => UiDispatcher.Enqueue(() =>
	{
		SyncInput();
		if (_started)
			PlaceAndPaint();
	});

	private static void OnInputChanged()
	{
		// The repaint crosses to the UI thread - only ever one queued.
		if (Interlocked.Exchange(ref _inputPending, 1) == 1)
			return;
		UiDispatcher.Enqueue(() =>
		{
			Interlocked.Exchange(ref _inputPending, 0);
			RepaintInput();
		});
	}

	/// <summary>Stands each input box up in the tracked game area.  Keys and mouse each
	/// draw in their own box when the mouse is set apart; otherwise one box holds what is
	/// wanted.</summary>
	private static void ShowInput(int gx, int gy, int gw, int gh, bool showHud, int pad)
	{
		ShowPad(gx, gy, gw, gh, showHud, pad);
		if (!showHud || !_inputOn || OverlayInputGuard.Enforced)
		{
			HideKeysOnly();
			return;
		}
		// Edit mode (drag, resize, menu) is on only while the menu is open and no seek run is in
		// progress.
		_inputEdit = _menuOpen && !ProSeekRunner.IsRunning;
		WatchInputKeys();
		int k = OverlayInputPrefs.Keys, m = OverlayInputPrefs.Mouse;
		// Custom key mode with an empty set counts as no keys.
		bool keysWanted = k != 0 && (k != 4 || OverlayInputPrefs.CustomKeySet.Count > 0);
		bool mouseWanted = m != 0;
		// Mouse mode 1 folds the mouse into the keys box, mode 2 gives it its own box, and 0 drops
		// it. With no keys wanted, the keys box shows the mouse alone or nothing.
		OverlayInputPart? parts =
			!keysWanted ? (mouseWanted ? OverlayInputPart.Mouse : (OverlayInputPart?)null) :
			m == 1 ? OverlayInputPart.Altogether :
			OverlayInputPart.Keyboard;
		// With the mouse set apart from the keys, it gets a box of its own.
		bool separate = keysWanted && m == 2;
		if (parts is OverlayInputPart part)
			ShowInputPanel(_keysPanel, part, gx, gy, gw, gh, pad);
		else
			_keysPanel.Hide();
		if (separate)
			ShowInputPanel(_mousePanel, OverlayInputPart.Mouse, gx, gy, gw, gh, pad);
		else
			_mousePanel.Hide();
		EnsureChipFade();
	}

	/// <summary>Stands one input box up: measure it at its own scale, settle it at its own
	/// saved (or default) spot, paint it.  A box being dragged or resized is left alone.</summary>
	private static void ShowInputPanel(InputPanel panel, OverlayInputPart part, int gx, int gy, int gw, int gh, int pad)
	{
		int scale = ScaleFor(part);
		var size = OverlayInputChip.Measure(part, OverlayInputPrefs.Keys, OverlayInputPrefs.ShowCps, scale);
		// A box that doesn't fit the area with FadeFrameMs of slack on each axis is hidden rather
		// than clipped.
		if (size.Width > gw - FadeFrameMs || size.Height > gh - FadeFrameMs)
		{
			panel.Hide();
			return;
		}
		var s = panel.Ensure();
		// A box mid-drag or mid-resize keeps the position and size the gesture gave it.
		if (_inputEdit && (panel.Drag.Active || panel.Resize.Active))
			return;
		panel.Part = part;
		panel.W = size.Width;
		panel.H = size.Height;
		int x, y;
		if (panel.Drag.TryGetSaved(out double unx, out double uny))
			OverlayChipDrag.Place(unx, uny, gx, gy, gw, gh, size.Width, size.Height, out x, out y);
		else
			panel.DefaultSpot(gx, gy, gw, gh, pad, out x, out y);
		// Click-through is flipped only when it disagrees with edit mode, so it is off while
		// editing; any half-done drag is cancelled at the switch.
		if (s.PassesClicks == _inputEdit) { panel.Drag.Cancel(); s.SetClickThrough(!_inputEdit); }
		var view = InputView(part);
		// The stamp covers both content and geometry, so a move or resize repaints even when the
		// drawn state is the same.
		string st = OverlayInputChip.Stamp(view, scale) + "|" + x + ":" + y + ":" + size.Width + ":" + size.Height;
		if (st == panel.Stamp && s.IsShown) return;
		if (!s.IsShown)
			panel.Fade.Snap();
		panel.Stamp = st;
		int w = size.Width, h = size.Height;
		s.ResetOpacity(panel.Fade.Current);
		s.Place(x, y, w, h);
		s.PaintCustom((g, _) => OverlayInputChip.Paint(g, view, w, h, scale, OverlayChipStyle.ForPane("input")));
	}

	/// <summary>One box's view of the shared listener state.</summary>
	private static OverlayInputView InputView(OverlayInputPart part)
	{
		bool cps = OverlayInputPrefs.ShowCps;
		return new OverlayInputView(
			part, OverlayInputPrefs.Keys, OverlayInputPrefs.Style, OverlayInputPrefs.Plate,
			cps, _inputEdit,
			OverlayInputListener.IsDown,
			cps ? OverlayInputListener.ClicksPerSecond() : 0,
			OverlayInputListener.WheelFlash(true),
			OverlayInputListener.WheelFlash(false),
			null, OverlayInputPrefs.KeyFill, OverlayInputPrefs.KeyFillOpacity);
	}

	/// <summary>Live input repaint.  Both boxes repaint off the same shared state, each at
	/// its own scale, and only when their stamp changed; a box being dragged is skipped.
	/// A lit wheel flash arms the clear timer.</summary>
	private static void RepaintInput()
	{
		if (!_inputOn) return;
		bool anyWheel = false;
		// Both panels share the listener state but each keeps its own stamp, so one can skip while
		// the other repaints.
		foreach (var panel in new[] { _keysPanel, _mousePanel })
		{
			var s = panel.Surface;
			if (s == null || !s.IsShown || panel.W <= 0 || panel.Drag.Active) continue;
			int w = panel.W, h = panel.H;
			int scale = ScaleFor(panel.Part);
			var view = InputView(panel.Part);
			anyWheel |= view.WheelUp || view.WheelDown;
			// This uses the surface's live X/Y, so a nudge or move between paints also changes the
			// stamp.
			string st = OverlayInputChip.Stamp(view, scale) + "|" + s.X + ":" + s.Y + ":" + w + ":" + h;
			if (st == panel.Stamp)
				continue;
			panel.Stamp = st;
			s.PaintCustom((g, _) => OverlayInputChip.Paint(g, view, w, h, scale, OverlayChipStyle.ForPane("input")));
		}
		if (anyWheel)
			ArmWheelClear();
	}

	/// <summary>Repaints once the wheel flash is over - a one-shot UI timer, restarted on
	/// every wheel repaint.</summary>
	private static void ArmWheelClear()
	{
		// Falls back to the calling thread's queue; with neither, the flash simply isn't cleared
		// by timer.
		var queue = UiDispatcher.Queue ?? DispatcherQueue.GetForCurrentThread();
		if (queue == null)
			return;
		if (_inputWheelClear == null)
		{
			_inputWheelClear = queue.CreateTimer();
			_inputWheelClear.IsRepeating = false;
			_inputWheelClear.Interval = TimeSpan.FromMilliseconds(180);
			_inputWheelClear.Tick += (_, _) => RepaintInput();
		}
		// Stop then Start restarts the 180 ms countdown, so the clear repaint comes 180 ms after
		// the last wheel flash.
		_inputWheelClear.Stop();
		_inputWheelClear.Start();
	}

	/// <summary>The edit-mode mouse surface for one box: right-click opens the box's menu,
	/// the resize handle scales it, anywhere else drags it.</summary>
	private static void OnInputMouse(InputPanel panel, OverlayMouse kind, int sx, int sy)
	{
		var s = panel.Surface;
		// Mouse events do nothing outside edit mode or when no target area is known, because
		// positions are clamped to that area.
		if (s == null || !_inputEdit || !TryTargetRect(out int gx, out int gy, out int gw, out int gh))
			return;
		var drag = panel.Drag;
		int lx = sx - s.X;
		int ly = sy - s.Y;
		switch (kind)
		{
			case OverlayMouse.Right:
				ShowChipMenu(sx, sy, "input");
				break;
			case OverlayMouse.Down:
				// The resize handle outranks the drag.
				if (OverlayChipResize.Hit(panel.W, panel.H, lx, ly))
				{
					panel.Resize.Begin(sx, ScaleFor(panel.Part), panel.W, s.X, s.Y);
					s.CursorId = ChipResizeCursor;
				}
				else
				{
					drag.Begin(sx, sy, s.X, s.Y);
					s.CursorId = ChipMoveCursor;
				}
				break;
			case OverlayMouse.Move:
				if (panel.Resize.Active)
					ApplyInputScale(panel, sx, gx, gy, gw, gh);
				else if (drag.Active)
				{
					drag.Track(sx, sy, gx, gy, gw, gh, panel.W, panel.H, out int mx, out int my);
					s.MoveTo(mx, my);
				}
				else
					s.CursorId = OverlayChipResize.Hit(panel.W, panel.H, lx, ly) ? ChipResizeCursor : ChipMoveCursor;
				break;
			case OverlayMouse.Up:
			case OverlayMouse.Lost:
				// A resize release saves the scale to the setting matching the box and re-commits
				// the drag position, so the saved spot fits the new size.
				if (panel.Resize.Active)
				{
					int committed = panel.Resize.Track(sx);
					if (panel.Part == OverlayInputPart.Mouse)
						OverlayInputPrefs.MouseScale = committed;
					else
						OverlayInputPrefs.Scale = committed;
					panel.Resize.End();
					drag.Commit(s.X, s.Y, gx, gy, gw, gh, panel.W, panel.H);
					panel.Stamp = "";
					PlaceAndPaint();
				}
				// A plain drag release saves the new spot relative to the area.
				if (drag.Active)
				{
					drag.End(s.X, s.Y, gx, gy, gw, gh, panel.W, panel.H);
					panel.Stamp = "";
				}
				break;
		}
	}

	/// <summary>Which scale governs a box's size - the mouse box has its own.</summary>
	private static int ScaleFor(OverlayInputPart part) =>
		part == OverlayInputPart.Mouse ? OverlayInputPrefs.MouseScale : OverlayInputPrefs.Scale;

	/// <summary>Live-resizes one input box while its handle is dragged: the pointer picks
	/// the new scale, the box is re-placed at its pinned spot inside the area and repainted.
	/// The scale is saved on release, not here.</summary>
	private static void ApplyInputScale(InputPanel panel, int sx, int gx, int gy, int gw, int gh)
	{
		var s = panel.Surface;
		if (s == null)
			return;
		int scale = panel.Resize.Track(sx);
		var size = OverlayInputChip.Measure(panel.Part, OverlayInputPrefs.Keys, OverlayInputPrefs.ShowCps, scale);
		int w = size.Width, h = size.Height;
		// The resize pin is clamped so the grown box stays inside the area; Math.Max keeps the
		// range valid when the box is wider or taller than the area.
		int x = Math.Clamp(panel.Resize.PinX, gx, Math.Max(gx, gx + gw - w));
		int y = Math.Clamp(panel.Resize.PinY, gy, Math.Max(gy, gy + gh - h));
		panel.W = w;
		panel.H = h;
		s.CursorId = ChipResizeCursor;
		s.Place(x, y, w, h);
		var view = InputView(panel.Part);
		panel.Stamp = "";
		s.PaintCustom((g, _) => OverlayInputChip.Paint(g, view, w, h, scale, OverlayChipStyle.ForPane("input")));
	}

	/// <summary>The input chips' alpha - one value for both chips, the hover opacity
	/// never above the idle one.</summary>
	private static byte InputAlpha(bool hover)
	{
		int target = OverlayInputPrefs.Opacity;
		// Hover can only dim: its opacity is capped at the idle value.
		int base_ = Math.Min(OverlayInputPrefs.HoverOpacity, target);
		// Percent to alpha: for example, 80 × 2.55 = 204.
		return (byte)Math.Clamp((int)Math.Round((hover ? base_ : target) * 2.55), 0, 255);
	}

	/// <summary>The CPS counter's poll - repaints while the counter is shown.</summary>
	private static void TickInputCps()
	{
		if (!_inputOn || !OverlayInputPrefs.ShowCps)
			return;
		RepaintInput();
	}

	/// <summary>Lands the input chips at full opacity at once.</summary>
	private static void SnapInputFades()
	{
		_keysPanel.Fade.Snap();
		_mousePanel.Fade.Snap();
		_keysPanel.Stamp = "";
		_mousePanel.Stamp = "";
		SnapPadFade();
	}

	/// <summary>One arrow-key stroke, nudging every shown input box that isn't being
	/// dragged, then the pad.</summary>
	private static void StageInputNudge(int dx, int dy)
	{
		foreach (var panel in new[] { _keysPanel, _mousePanel })
		{
			var s = panel.Surface;
			if (s == null || !s.IsShown || panel.W <= 0 || panel.Drag.Active)
				continue;
			// Nudges are collected through AddMove rather than applied here.
			if (s.StageNudge(dx, dy, out var area, out int nx, out int ny))
				AddMove(area, nx, ny);
		}
		StagePadNudge(dx, dy);
	}

	/// <summary>Drops both input boxes and the pad.</summary>
	private static void HideInput()
	{
		HideKeysOnly();
		HidePad();
	}

	/// <summary>The keys + mouse boxes only - the pad has its own say in <see cref="ShowPad"/>.</summary>
	private static void HideKeysOnly()
	{
		_keysPanel.Hide();
		_mousePanel.Hide();
	}

	/// <summary>Drops the input boxes, their surfaces and the listener outright - app
	/// teardown only.</summary>
	private static void TearDownInput()
	{
		_inputWheelClear?.Stop();
		foreach (var s in new[] { _input, _inputMouse })
			try { s?.Dispose(); } catch { }
		_input = _inputMouse = null;
		_keysPanel.Stamp = "";
		_mousePanel.Stamp = "";
		// -1 forces the next WatchInputKeys to re-send the key set.
		_inputWatched = -1;
		OverlayInputListener.Stop();
		OverlayInputGuard.Stop();
		TearDownPad();
	}

	/// <summary>The open pane set, persisted as one comma-separated setting - written only
	/// when it changed, and never while a restore is running.</summary>
	private static void RememberLayout()
	{
		if (_layoutHold)
			return;
		// Loads first so the comparison below runs against the saved list, not an empty one.
		LoadLayout();
		var ids = new List<string>(_panes.Count);
		foreach (var kv in _panes)
		{
			// Setup records the sub-tab it is showing, so a restore brings the same one back.
			string tab = kv.Key == "set" ? kv.Value.SetTab : "";
			ids.Add(tab.Length > 0 ? "set:" + tab : kv.Key);
		}
		// Unchanged lists skip the write. Storage errors are swallowed, and nothing is written
		// before the vault is initialised.
		if (ids.SequenceEqual(_lastPanes, StringComparer.Ordinal))
			return;
		_lastPanes.Clear();
		_lastPanes.AddRange(ids);
		try { if (UserDataVault.IsInitialized) UserDataVault.UpsertSettingValue("OverlayOpenPanes", string.Join(",", _lastPanes)); } catch { }
	}

	/// <summary>Reads the saved layout once a run.</summary>
	private static void LoadLayout()
	{
		if (_layoutLoaded)
			return;
		try
		{
			if (!UserDataVault.IsInitialized)
				return;
			string raw = UserDataVault.GetSettingValue("OverlayOpenPanes") ?? "";
			_lastPanes.Clear();
			// Entries are trimmed, empties dropped and duplicates kept only once, in their first
			// order.
			foreach (string id in raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
				if (!_lastPanes.Contains(id))
					_lastPanes.Add(id);
			// Set only after a successful read, so an uninitialised vault is retried on the next
			// call.
			_layoutLoaded = true;
		}
		catch { }
	}

	/// <summary>Brings back the panes that were open last time.  <c>_layoutHold</c> mutes
	/// the remember step while this runs.</summary>
	private static void RestoreLayout()
	{
		// Cleared first so a hold left on by an earlier run can't mute remembering when there's
		// nothing to restore.
		_layoutHold = false;
		LoadLayout();
		if (_lastPanes.Count == 0)
			return;
		_layoutHold = true;
		try
		{
			RestorePanes();
		}
		finally
		{
			_layoutHold = false;
		}
	}

	private static void RestorePanes()
	{
		foreach (string entry in _lastPanes.ToArray())   // toggles inside - iterate a snapshot
		{
			if (!_menuOpen)
				break;   // the user closed the overlay meanwhile - don't pop it back
			string id = entry;
			string set = "";
			// Entries look like "set:tab"; only a colon past the first character splits off the
			// sub-tab.
			int at = entry.IndexOf(':');
			if (at > 0)
			{
				id = entry[..at];
				set = entry[(at + 1)..];
			}
			// Panes already open, or whose module is off or ignored, are skipped. One pane failing
			// to open doesn't stop the rest.
			if (!_panes.ContainsKey(id) && PaneLive(id))
			{
				if (id == "set" && set.Length > 0)
					OverlayMenuWindow.NextSetTab = set;   // OpenPane turns this into the tab
				try { OpenPane(id); }
				catch (Exception ex) { CrashProbe.Fail("OverlayHud.Restore." + id, ex); }
			}
		}
	}

	/// <summary>
	/// Unknown ids map to false, so stale saved entries are never reopened.
	/// </summary>
	private static bool PaneLive(string pane) => pane switch
	{
		"xh" => OverlayModuleIgnore.Live("xh", (Application.Current as App)?.OverlayCrosshair == true),
		"sens" => OverlayModuleIgnore.Live("sens", OverlayModulePrefs.Sens),
		"seek" => OverlayModuleIgnore.Live("seek", OverlayModulePrefs.Seek),
		"mixer" => OverlayModuleIgnore.Live("mixer", OverlayModulePrefs.Mixer),
		"music" => OverlayModuleIgnore.Live("music", OverlayMusicPrefs.Enabled),
		"input" => OverlayModuleIgnore.Live("input", OverlayInputPrefs.Enabled),
		"pad" => OverlayModuleIgnore.Live("pad", OverlayPadPrefs.Enabled),
		"thermal" => OverlayModuleIgnore.Live("thermal", OverlayThermalPrefs.Enabled),
		"pins" => OverlayModuleIgnore.Live("pins", OverlayPinPrefs.Enabled),
		"mpro" => OverlayModuleIgnore.Live("mpro", OverlayManualProPrefs.Enabled),
		"oc" => OverlayModuleIgnore.Live("oc", OverlayModulePrefs.Oc),
		_ when OverlayWebPrefs.IsOverlay(pane) => OverlayModuleIgnore.Live("web", OverlayModulePrefs.Web) && (pane == "web" || OverlayWebPrefs.WindowIds(true).Contains(pane)),
		"fps" or "set" or "look" or "stream" => true,
		_ => false
	};

	/// <summary>Remembers the tracked area for the lift and shows the bar's lift control
	/// while the menu is open and a chip sits under the bar.</summary>
	private static void SyncLift(int gx, int gy, int gw, int gh)
	{
		_liftGx = gx;
		_liftGy = gy;
		_liftGw = gw;
		_liftGh = gh;
		_bar?.ShowLift(_menuOpen && AnyBuried());
	}

	/// <summary>Moves a chip out from under the bar to the nearest clear spot in the area.
	/// <c>(w, h)</c> is the chip's own size.</summary>
	private static void AvoidBar(ref int x, ref int y, int w, int h, int gx, int gy, int gw, int gh)
	{
		if (_bar == null || w <= 0 || h <= 0)
			return;
		if (!_bar.OverlapsChrome(x, y, w, h) || !_bar.TryChromeBounds(out int ex, out int ey, out int ew, out int eh))
			return;
		// The nearest side - above the bar, below it, either end of it - whichever keeps
		// the chip closest to where it was.  (Locals, not ref params - ref params cannot be
		// captured by a local function.)
		int ox = x, oy = y, bestX = x, bestY = y, best = int.MaxValue;
		// Each candidate is clamped into the area and rejected if it still overlaps the bar; the
		// smallest Manhattan distance from the start wins.
		void place(int cx, int cy)
		{
			int px = Math.Clamp(cx, gx, Math.Max(gx, gx + gw - w));
			int py = Math.Clamp(cy, gy, Math.Max(gy, gy + gh - h));
			if (_bar!.OverlapsChrome(px, py, w, h))
				return;
			int dist = Math.Abs(px - ox) + Math.Abs(py - oy);
			if (dist < best) { best = dist; bestX = px; bestY = py; }
		}
		// Candidates are 10 px clear of the bar: above, left, right and below.
		place(x, ey - h - 10);
		place(ex - w - 10, y);
		place(ex + ew + 10, y);
		place(x, ey + eh + 10);
		if (best == int.MaxValue)
			return;   // no clear spot found - leave it where it is
		x = bestX;
		y = bestY;
	}

	/// <summary>True while any shown chip overlaps the bar.</summary>
	private static bool AnyBuried()
	{
		if (_bar == null)
			return false;
		bool any = false;
		VisitChips((_, s, _) => any = any || _bar.OverlapsChrome(s.X, s.Y, s.W, s.H));
		return any;
	}

	/// <summary>Re-places every buried chip that isn't being dragged inside the tracked
	/// area, then refreshes the lift control.</summary>
	private static void LiftBuried()
	{
		if (_bar == null || _liftGw <= 0 || _liftGh <= 0)
			return;
		int gx = _liftGx, gy = _liftGy, gw = _liftGw, gh = _liftGh;
		// The step stays 0, so each buried chip is only clamped into the area at its current spot.
		int step = 0;
		VisitChips((dragging, s, place) =>
		{
			if (dragging || !_bar.OverlapsChrome(s.X, s.Y, s.W, s.H))
				return;
			place(Math.Clamp(s.X, gx, Math.Max(gx, gx + gw - s.W)),
				Math.Clamp(s.Y + step, gy, Math.Max(gy, gy + gh - s.H)));
		});
		SyncLift(gx, gy, gw, gh);
	}

	/// <summary>Every shown chip with its drag state and a place-at-coordinate action -
	/// the one list <see cref="AnyBuried"/> and <see cref="LiftBuried"/> walk.</summary>
	private static void VisitChips(Action<bool, OverlayLayeredSurface, Action<int, int>> visit)
	{
		int gx = _liftGx, gy = _liftGy, gw = _liftGw, gh = _liftGh;
		void at(OverlayLayeredSurface? s, bool dragging, Action<int, int> place)
		{
			if (s == null || !s.IsShown)
				return;
			// Callers pass absolute coordinates, and each Place gets them as they are.
			visit(dragging, s, place);
		}
		at(_thermal, OverlayThermalPrefs.Drag.Active, (x, y) => OverlayThermalPrefs.Drag.Place(x, y, gx, gy, gw, gh, _thermal!.W, _thermal.H));
		at(_music, OverlayMusicPrefs.Drag.Active, (x, y) => OverlayMusicPrefs.Drag.Place(x, y, gx, gy, gw, gh, _music!.W, _music.H));
		at(_manualPro, OverlayManualProPrefs.Drag.Active, (x, y) => OverlayManualProPrefs.Drag.Place(x, y, gx, gy, gw, gh, _manualPro!.W, _manualPro.H));
		at(_keysPanel.Surface, _keysPanel.Drag.Active, (x, y) => _keysPanel.Drag.Place(x, y, gx, gy, gw, gh, _keysPanel.W, _keysPanel.H));
		at(_mousePanel.Surface, _mousePanel.Drag.Active, (x, y) => _mousePanel.Drag.Place(x, y, gx, gy, gw, gh, _mousePanel.W, _mousePanel.H));
		// A copy is iterated because placing a pin can change the pin map during the walk.
		foreach (var (pinId, pin) in new List<KeyValuePair<string, OverlayLayeredSurface>>(_pins))
			at(pin, _pinDragId == pinId || _pinResizeId == pinId,
				(x, y) => OverlayPinPrefs.Get(pinId).Drag.Place(x, y, gx, gy, gw, gh, pin.W, pin.H));
	}

	/// <summary>Pins the foreground app's top-level window as the overlay target when it
	/// isn't the detected game - never our own windows, benchmarks, shells, system
	/// processes, excluded apps (unless bypassed) or windows that are too small.</summary>
	private static bool TryPinForeground()
	{
		EnsureIgnoreHooks();
		// Turned off in Settings.
		if (!OverlayDetectPrefs.ManualPin)
			return false;
		nint fg = GetForegroundWindow();
		if (fg == nint.Zero || IsOverlayHwnd(fg))
			return false;
		// Pin the top-level window rather than a child that holds the focus.
		nint fgRoot = GetAncestor(fg, 2);   // GA_ROOT
		if (fgRoot != nint.Zero)
			fg = fgRoot;
		if (OverlayManualTarget.Is(fg))
			return false;
		uint pid = FpsGameProbe.WindowPid(fg);
		// The overlay's own process and low system pids are never pinned.
		if (pid <= 4 || pid == Environment.ProcessId)
			return false;
		string fgExe = FpsGameProbe.TrySnapshotExeName((int)pid);
		if (fgExe.Length == 0 || IsBenchExe(fgExe) || PinShell.Contains(fgExe) || IsSystemProcess(fgExe))
			return false;
		// An exclusion-list entry wins unless the user opted to bypass the list.
		bool onList = OverlayIgnoreList.IsExcluded(fgExe);
		if (onList && !OverlayDetectPrefs.ManualBypass)
			return false;
		// The detected game needs no pin.
		if (!onList && FpsGameProbe.TryGetGameHwnd() == fg)
			return false;
		// A window this small is never the game.
		if (FpsGameProbe.IsMinimized(fg) || !FpsGameProbe.TryGetClientBounds(fg, out _, out _, out int cw, out int ch)
			|| cw < 320 || ch < 240)
			return false;
		OverlayManualTarget.Pin(fg);
		_gameHwnd = fg;
		_ignoreRev = -1;   // the next game probe accepts the pinned window
		CrashProbe.Line("Overlay manual pin " + fgExe + (onList ? " (bypass)" : ""));
		return true;
	}

	/// <summary>True for a process on the system skip list - never pinned.</summary>
	private static bool IsSystemProcess(string name)
		=> ProcessSkipLists.System.Any(system => system.Equals(name, StringComparison.OrdinalIgnoreCase));

	/// <summary>Raised whenever <see cref="ManualHoldPending"/> changes.</summary>
	public static event Action? ManualHoldChanged;

	/// <summary><c>true</c> while a hold request is queued and not yet concluded.</summary>
	public static bool ManualHoldPending { get; private set; }

	/// <summary>What the queued request wants once it runs.</summary>
	public static bool ManualHoldWanted => _holdWant;

	public static void ToggleManualHold()
	{
		if (Application.Current is not App app || !IsPro()
			|| !OverlayModuleIgnore.Live("mpro", OverlayManualProPrefs.Enabled))
		{
			return;
		}
		bool confirmed = app.optimizeProApp?.ManualHold == true;
		// While a request is pending, toggling flips the queued answer instead of the confirmed
		// state, so fast double clicks cancel out.
		RequestManualHold(!(ManualHoldPending ? _holdWant : confirmed));
	}

	/// <summary>One user request for the hold.  Consecutive clicks coalesce - the last
	/// click's answer wins, and the request runs once the clicks have been quiet for a
	/// short spell.  Called off the UI thread, it re-enters there.</summary>
	public static void RequestManualHold(bool want)
	{
		if (Application.Current is not App app || !IsPro()
			|| !OverlayModuleIgnore.Live("mpro", OverlayManualProPrefs.Enabled))
		{
			return;
		}
		_holdWant = want;                       // the last click's answer wins
		ManualHoldPending = true;
		// The serial is bumped on every click.
		_holdSerial++;
		ArmBadgeFlash();
		var queue = UiDispatcher.Queue ?? DispatcherQueue.GetForCurrentThread();
		if (queue == null)
		{
			// With no dispatcher at all, the request runs at once, with no debounce.
			FinishHoldRequest();
			return;
		}
		if (queue.HasThreadAccess)
		{
			_holdWait ??= queue.CreateTimer();
			_holdWait.IsRepeating = false;
			_holdWait.Interval = TimeSpan.FromMilliseconds(450);
			_holdWait.Tick -= HoldWait_Tick;    // re-arming must not double-subscribe
			_holdWait.Tick += HoldWait_Tick;
			_holdWait.Stop();
			_holdWait.Start();                  // restarted per click
			EnsureManualProDesk();
			return;
		}
		// Off-thread calls re-enter on the UI queue, where the timer can be created and started.
		queue.TryEnqueue(() => RequestManualHold(want));
	}

	// The quiet click runs the request through FinishManualHoldAsync: a click landing while an apply runs is
	// applied after it (the last answer wins), and the card and light are told once the pending flag clears.
	private static void HoldWait_Tick(DispatcherQueueTimer sender, object args) => _ = FinishManualHoldAsync();

	/// <summary>Task shell for the hold request - fire-and-forget from the callers; clears
	/// the pending flag when the request concludes.</summary>
	private static async Task FinishHoldRequest()
	{
		// The flag is cleared in finally, so a failed apply never leaves the request stuck as
		// pending.
		try { await ApplyManualHoldAsync(_holdWant).ConfigureAwait(false); }
		finally { ManualHoldPending = false; }
	}

	/// <summary>Runs the hold request again on the UI queue, or straight away when there
	/// is no queue.</summary>
	private static void ArmHoldAgain()
	{
		var queue = UiDispatcher.Queue;
		if (queue == null)
		{
			_ = FinishHoldRequest();
			return;
		}
		queue.TryEnqueue(() => _ = FinishHoldRequest());
	}

	/// <summary>Keeps the card up for a short while after a request.  Flash mode only -
	/// the other badge modes own the card's visibility outright.</summary>
	private static void ArmBadgeFlash()
	{
		if (OverlayManualProPrefs.BadgeWhen != "flash")
			return;
		// The flash keeps the card up for 2.2 s after each request.
		_badgeFlashUntil = DateTime.UtcNow.AddMilliseconds(2200);
		RefreshManualPro();
	}
}
