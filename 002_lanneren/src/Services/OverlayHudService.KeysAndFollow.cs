/*
 * Drives the overlay's lifetime, layout and movement around a tracked game window, keeping all
 * state in static fields shared across the partial class. OpenMenu and the UI-thread tick timer
 * repaint through PlaceAndPaint, and HideSurface tears down every timer, hook and surface in one
 * pass. A 10-second key-hint card runs on a thread-pool timer, which posts UI work back through
 * UiDispatcher. While the game window moves, the glide timer sets every surface's alpha to zero,
 * waits for a second of stillness, then re-follows and restores alpha. FollowGame stages absolute
 * positions and relative nudges into _moves and then commits them, so StageFollow must always be
 * followed by FlushMoves under _shiftLock.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Windows;
using UiApp = Microsoft.UI.Xaml.Application;

namespace lanneren.Services {
	public static partial class OverlayHudService {
		/// <summary>
		/// Exits unless IsPro() holds. In exclusive fullscreen only a notice is shown, and
		/// StartNoticeHide clears it after 2.8 s. Otherwise the full menu opens and a 400 ms
		/// repaint tick starts.
		/// </summary>
		static void OpenMenu() {
			if (!IsPro()) return;
			bool exclusive = OverlayExclusiveGuard.IsExclusiveFullscreen();
			if (_hud == null) _hud = new("hud");
			if (exclusive) {
				_noticeOnly = true;
				_noticeBody = LangExtension.Get("overlay_hud_exclusive", "Exclusive fullscreen. Switch the game to windowed or borderless.");
				_hudOn = true;
				PlaceAndPaint();
				StartNoticeHide();
				return;
			}
			_noticeOnly = false;
			_noticeBody = "";
			StopNoticeHide();
			_hudOn = true;
			_xhArmed = true;
			_menuOpen = true;
			PlaceAndPaint();
			EnsureTick(400);
			try {
				ShowDim();
				// Pinned web panes and panes sent away are taken back into _panes, so the open
				// menu owns them again; the loops run over array snapshots while entries are
				// removed.
				foreach (var w in _webPins.ToArray()) {
					_webPins.Remove(w.Key);
					_panes[w.Key] = w.Value;
					w.Value.SetWebPinned(false);
				}
				foreach (var a in _webAway.ToArray()) {
					_webAway.Remove(a.Key);
					_panes[a.Key] = a.Value;
					a.Value.PlaceOnGameMonitor();
					a.Value.ShowBack();
				}
				// The bar is built once, and Laid is subscribed only at creation, so reopening the
				// menu never attaches PlaceStrip twice.
				if (_bar == null) {
					_bar = new OverlayMenuBarWindow(TogglePane, DismissMenu, LiftBuried);
					_bar.Laid += PlaceStrip;
				}
				PlaceBar();
				_bar.Present();
				MarkBar();
				RestoreLayout();
				PlaceAndPaint();
			} catch (Exception ex) {
				CrashProbe.Fail("OverlayHud.Menu", ex);
				// DismissMenu's own failure is swallowed so it cannot escape the catch; _menuOpen
				// is then forced false either way.
				try { DismissMenu(); } catch { }
				_menuOpen = false;
			}
		}

		/// <summary>
		/// Timers and the move hook stop first, so no tick or glide callback repaints a surface
		/// after it is hidden. Resetting the four key-intro fields lets the next session arm and
		/// play the key card again.
		/// </summary>
		static void HideSurface() {
			StopTick();
			StopMoveHook();
			StopNoticeHide();
			try { _hud?.Hide(); } catch { }
			try { _keys?.Hide(); } catch { }
			_keysUntilUtc = default;
			_keysIntroArmed = false;
			_keysClockLive = false;
			_keysIntroPlayed = false;
			_introHeavyQueued = false;
			StopKeysAnim();
			try { _xh?.Hide(); } catch { }
			HideMusic();
			HideManualPro();
			HideProStatus();
			HideInput();
			HideThermal();
			HideFriends();
			HidePins();
			// Web pins are hidden but stay in _webPins, so OpenMenu can still pull them back into
			// _panes.
			foreach (var pin in _webPins.Values) pin.HidePinnedWeb();
			_hudOn = false;
			_noticeOnly = false;
		}

		/// <summary>
		/// Creates the hud, keys and, when wanted, crosshair surfaces lazily and warms each one. An
		/// existing surface is reused, not recreated.
		/// </summary>
		static void WarmSurfaces() {
			OverlayLayeredSurface.WarmChrome();
			if (_hud == null) _hud = new("hud");
			_hud.Warm();
			if (_keys == null) _keys = new("keys");
			_keys.Warm();
			if (!WantsCrosshair()) return;
			if (_xh == null) _xh = new("xh");
			_xh.Warm();
		}

		/// <summary>
		/// Anchor 0..5 means top-left, top-right, bottom-left, bottom-right, top-center and
		/// bottom-center. For example, with gx=0, gw=1920, hw=300, pad=14 and anchor 1, x =
		/// 1920-300-14 = 1606. Centered anchors ignore pad horizontally, and Math.Max keeps an
		/// oversized HUD from starting left of or above the game's client origin.
		/// </summary>
		static void PlaceHud(int gx, int gy, int gw, int gh, int hw, int hh, App app, out int x, out int y) {
			int pad = Math.Clamp(app?.OverlayHudPad ?? 14, 4, 80);
			int anchor = Math.Clamp(app?.OverlayHudAnchor ?? 0, 0, 5);
			bool centerX = anchor is 4 or 5;
			bool right = anchor is 1 or 3;
			bool bottom = anchor is 2 or 3 or 5;
			x = centerX ? gx + Math.Max(0, (gw - hw) / 2) : right ? gx + Math.Max(0, gw - hw - pad) : gx + pad;
			y = bottom ? gy + Math.Max(0, gh - hh - pad) : gy + pad;
		}

		/// <summary>
		/// The key card always sits at the bottom-right, pad pixels in from both edges, clamped to
		/// the game's origin.
		/// </summary>
		static void PlaceKeys(int gx, int gy, int gw, int gh, int kw, int kh, int pad, out int x, out int y) {
			x = gx + Math.Max(0, gw - kw - pad);
			y = gy + Math.Max(0, gh - kh - pad);
		}

		/// <summary>
		/// Applies only when the HUD and key card overlap horizontally and the HUD's bottom reaches
		/// past 8 px above the card. For example, keysY=1000 and hh=200 give limit 992, so hy
		/// becomes 792. If that would rise above gy+pad, the HUD is pinned there even if it still
		/// overlaps.
		/// </summary>
		static void NudgeAboveKeys(ref int hy, int hx, int hw, int hh, int keysX, int keysY, int keysW, int gy, int pad) {
			bool overlapX = hx < keysX + keysW && hx + hw > keysX;
			if (!overlapX) return;
			int limit = keysY - 8;
			if (hy + hh <= limit) return;
			int up = limit - hh;
			int min = gy + pad;
			hy = up >= min ? up : min;
		}

		static bool BaseHintsOn() => (UiApp.Current as App)?.OverlayShowBaseHints ?? true;

		/// <summary>
		/// Used while following: a live countdown keeps the card, and an expired or unset clock
		/// drops it. The seek pane, a running seek or disabled base hints always hide it.
		/// </summary>
		static bool KeysVisible() {
			if (_panes.ContainsKey("seek") || ProSeekRunner.IsRunning || !BaseHintsOn()) return false;
			if (_menuOpen) return true;
			return _keysClockLive && _keysUntilUtc != default && DateTime.UtcNow < _keysUntilUtc;
		}

		/// <summary>
		/// Differs from KeysVisible by also wanting the card once the intro is armed but not yet
		/// played. This lets the first paint happen before BeginKeysClock starts the countdown.
		/// </summary>
		static bool KeysCardWanted(bool showHud) {
			if (_panes.ContainsKey("seek") || ProSeekRunner.IsRunning || !BaseHintsOn()) return false;
			if (_menuOpen) return true;
			if (!showHud || !_keysIntroArmed) return false;
			if (_keysClockLive) return _keysUntilUtc != default && DateTime.UtcNow < _keysUntilUtc;
			return !_keysIntroPlayed;
		}

		static void NoteKeysIntro(bool showHud) {
			// Arms the intro at most once per session; HideSurface is the only place here that
			// disarms it.
			if (!showHud || _menuOpen || _keysIntroArmed) return;
			_keysIntroArmed = true;
		}

		static void BeginKeysClock() {
			// The guards make the 10-second countdown run once per session and never while the
			// menu is open.
			if (_keysClockLive || _keysIntroPlayed || _menuOpen) return;
			EnsureGlide();
			_keysIntroPlayed = true;
			_keysClockLive = true;
			_keysUntilUtc = DateTime.UtcNow.AddSeconds(10);
			EnsureKeysAnim();
		}

		static void EndKeysIntro() {
			// Puts the intro into the finished state, the same state the timer reaches on expiry,
			// so KeysCardWanted stays false until HideSurface resets it.
			_keysUntilUtc = default;
			_keysIntroArmed = true;
			_keysIntroPlayed = true;
			_keysClockLive = false;
			StopKeysAnim();
			try { _keys?.Hide(); } catch { }
		}

		static float KeysSecondsLeft() {
			// -1 tells the painter there is no countdown. Otherwise the remaining seconds are
			// returned, which can be slightly negative just before the timer notices expiry.
			if (_menuOpen || _keysUntilUtc == default) return -1f;
			return (float)(_keysUntilUtc - DateTime.UtcNow).TotalSeconds;
		}

		static void EnsureKeysAnim() {
			// The exchange lets only the first caller start the animation. The timer is created
			// once and re-armed with Change, because StopKeysAnim only suspends it.
			if (Interlocked.Exchange(ref _keysTimerOn, 1) == 1) return;
			_keysTimer ??= new Timer(TickKeysOffUi, null, 80, 80);
			try { _keysTimer.Change(80, 80); } catch { }
		}

		static void StopKeysAnim() {
			// Change(-1,-1) disables the timer without disposing it, so EnsureKeysAnim can restart
			// the same instance.
			Interlocked.Exchange(ref _keysTimerOn, 0);
			try { _keysTimer?.Change(-1, -1); } catch { }
		}

		/// <summary>
		/// Runs on a thread-pool thread every 80 ms. Callbacks still queued after a stop are
		/// dropped by the flag check.
		/// </summary>
		static void TickKeysOffUi(object _) {
			if (Volatile.Read(ref _keysTimerOn) == 0) return;
			if (_menuOpen) { StopKeysAnim(); return; }
			// On expiry the intro is marked finished and the hide is posted to the UI dispatcher
			// rather than called from this thread.
			if (_keysUntilUtc == default || DateTime.UtcNow >= _keysUntilUtc) {
				_keysUntilUtc = default;
				_keysIntroArmed = true;
				_keysIntroPlayed = true;
				_keysClockLive = false;
				StopKeysAnim();
				try {
					UiDispatcher.Enqueue(() => { _keys?.Hide(); });
				} catch { }
				return;
			}
			// While the clock is live the card is repainted each tick, so its seconds-left display
			// counts down.
			try { RepaintKeys(); } catch { }
		}

		static void RepaintKeys() {
			// Skips the repaint when the card is not shown; the scale is clamped to 70..150
			// percent.
			if (_keys == null || !_keys.IsShown) return;
			var app = UiApp.Current as App;
			int scale = Math.Clamp(app?.OverlayHudScale ?? 100, 70, 150);
			_keys.PaintKeyList(KeyLines(app), scale, KeysSecondsLeft());
		}

		/// <summary>
		/// The position and click state are updated every call. The repaint is skipped only when a
		/// live countdown is showing at an unchanged size and position, since the 80 ms timer
		/// already repaints it.
		/// </summary>
		static void ShowKeys(int gx, int gy, int gw, int gh, App app, int scale, int pad) {
			string[] lines = KeyLines(app);
			Size ks = OverlayLayeredSurface.MeasureKeyList(lines, scale);
			PlaceKeys(gx, gy, gw, gh, ks.Width, ks.Height, pad, out int kx, out int ky);
			bool sameGeom = _keysClockLive && _keys is { IsShown: true } && kx == _laidKeysX && ky == _laidKeysY && ks.Width == _laidKeysW && ks.Height == _laidKeysH;
			_laidKeysW = ks.Width;
			_laidKeysH = ks.Height;
			_laidKeysX = kx;
			_laidKeysY = ky;
			if (_keys != null) {
				_keys.MouseInput ??= OnKeysMouse;
				// The card accepts clicks only while the menu is open and no seek runs.
				// SetClickThrough is called only when PassesClicks shows the current state is the
				// opposite of that.
				bool want = _menuOpen && !ProSeekRunner.IsRunning;
				if (_keys.PassesClicks == want) _keys.SetClickThrough(!want, null);
			}
			if (sameGeom) return;
			_keys ??= new("keys");
			_keys.MouseInput ??= OnKeysMouse;
			_keys.Place(kx, ky, ks.Width, ks.Height);
			_keys.PaintKeyList(lines, scale, KeysSecondsLeft());
		}

		static string[] KeyLines(App app) {
			var bits = new List<string>(4);
			// Every caller here passes a non-null default, so each add call produces a line,
			// formatted as hotkey, four spaces, then label.
			void add(string hotkey, string dflt, string label) { if (!string.IsNullOrEmpty(hotkey) || dflt != null) bits.Add(Hotkey.Format(hotkey, dflt) + "    " + label); }
			add(app?.OverlayHudHotkey, "Alt+I", LangExtension.Get("overlay_hint_hud", "nakładka"));
			add(app?.OverlayXhHotkey, "Alt+C", LangExtension.Get("overlay_hint_xh", "celownik"));
			// The manual PRO line appears only when that feature is enabled. The right-click hint
			// below appears only while the menu is open.
			if (OverlayManualProPrefs.Enabled) add(OverlayManualProPrefs.Hotkey, "Ctrl+Shift+P", LangExtension.Get("overlay_key_manual_pro", "ręczna PRO"));
			add(app?.FpsLiveHotkey, "Alt+G", LangExtension.Get("overlay_key_fps", "licznik FPS"));
			add(app?.FpsMeasureHotkey, "Alt+F", LangExtension.Get("overlay_key_log", "licznik z pomiarem"));
			if (_menuOpen) bits.Add(LangExtension.Get("overlay_key_rmb", "RMB") + "    " + LangExtension.Get("overlay_key_rmb_label", "menu on widgets and empty space"));
			return bits.ToArray();
		}

		static void EnsureTick(int ms) {
			// The interval is clamped to 200..2000 ms, and an existing timer with the same
			// interval is kept. The timer comes from a dispatcher queue, so Tick runs on that
			// queue's thread.
			ms = Math.Clamp(ms, 200, 2000);
			if (_tick != null && _tickMs == ms) return;
			StopTick();
			var queue = UiDispatcher.Queue ?? DispatcherQueue.GetForCurrentThread();
			if (queue == null) return;
			_tick = queue.CreateTimer();
			_tick.Interval = TimeSpan.FromMilliseconds(ms);
			_tickMs = ms;
			_tick.Tick += (_, _) => {
				if (_noticeOnly) return;
				// Once nothing wants watching and the menu is closed, the tick tears the whole
				// overlay down, including itself, through HideSurface.
				if (!WantsWatch() && !_menuOpen && !_noticeOnly) {
					HideSurface();
					return;
				}
				if (OverlayExclusiveGuard.IsExclusiveFullscreen()) {
					HideHudAndXh();
					return;
				}
				_hud?.EatClicksOverOurApp();
				PlaceAndPaint();
			};
			_tick.Start();
			EnsureChipFade();
		}

		static byte HudAlpha(bool hover) {
			var app = UiApp.Current as App;
			// Percentages map to bytes by ×2.55, so 80 becomes 204. The hover value is capped at
			// the normal value, so hovering never makes the HUD more opaque.
			int strong = Math.Clamp(app?.OverlayHudOpacity ?? 100, 20, 100);
			int soft = Math.Clamp(app?.OverlayHudHoverOpacity ?? 30, 0, 100);
			if (soft > strong) soft = strong;
			int percent = hover ? soft : strong;
			return (byte)Math.Clamp((int)Math.Round(percent * 2.55), 0, 255);
		}

		#region Move hook + deferred multi-surface reposition

		static void EnsureMoveHook() {
			// Not installed in always-on mode. The foreground hook is installed only if its handle
			// is still zero.
			if (IsAlwaysOn()) return;
			EnsureGlide();
			// EVENT_SYSTEM_FOREGROUND, skipping our own process
			if (_fgHook == IntPtr.Zero) _fgHook = SetWinEventHook(3, 3, IntPtr.Zero, MoveProc, 0, 0, 2);
		}

		static void StopMoveHook() {
			StopGlide();
			// Each handle is zeroed after unhooking, so EnsureMoveHook can install a fresh hook
			// later.
			if (_moveHook != IntPtr.Zero) { try { UnhookWinEvent(_moveHook); } catch { } _moveHook = IntPtr.Zero; }
			if (_fgHook == IntPtr.Zero) return;
			try { UnhookWinEvent(_fgHook); } catch { }
			_fgHook = IntPtr.Zero;
		}

		static void OnGameMove(IntPtr hook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint eventThread, uint eventTime) {
			// A foreground change only requests a restack. Other events are filtered to
			// whole-window events (idObject and idChild both 0) on a non-zero handle.
			if (eventType == 3) { PostStack(); return; }
			if (idObject != 0 || idChild != 0) return;
			var game = _gameHwnd;
			if (hwnd == IntPtr.Zero || game == IntPtr.Zero) return;
			if (hwnd != game) {
				var root = GetAncestor(hwnd, 2);
				return;
			}
		}

		static void PostStack() {
			// The flag coalesces bursts into one pending dispatch. RunStack clears it when done,
			// and a failed enqueue clears it right away so later posts are not blocked.
			if (Interlocked.CompareExchange(ref _stackPosted, 1, 0) != 0) return;
			try { UiDispatcher.Enqueue(RunStack); } catch { Interlocked.Exchange(ref _stackPosted, 0); }
		}

		static void PostFollow() {
			if (Interlocked.CompareExchange(ref _followPosted, 1, 0) != 0) return;
			try { UiDispatcher.Enqueue(RunFollowPosted); } catch { Interlocked.Exchange(ref _followPosted, 0); }
		}

		static void RunStack() { try { StackAboveGame(); } catch { } finally { Interlocked.Exchange(ref _stackPosted, 0); } }

		static void RunFollowPosted() { try { RunFollow(); } catch { } finally { Interlocked.Exchange(ref _followPosted, 0); } }

		/// <summary>
		/// Guards against re-entry: a nested call only sets _followDirty, and the running call then
		/// does one extra FollowGame pass.
		/// </summary>
		static void RunFollow() {
			if (_inFollow) {
				_followDirty = true;
				return;
			}
			_inFollow = true;
			try {
				FollowGame();
				if (_followDirty) {
					_followDirty = false;
					FollowGame();
				}
			} finally { _inFollow = false; }
		}

		#endregion
		static void FollowGame() {
			// Windows under 64 px on either side are ignored. A size change over 12 px, such as
			// 1920 to 1936, needs a full PlaceAndPaint, because layout depends on size; smaller
			// changes take the batched move path.
			if (IsAlwaysOn() || _noticeOnly || _gameHwnd == IntPtr.Zero) return;
			if (!GameIsOnScreen()) { HideHudAndXh(); return; }
			if (!FpsGameProbe.TryGetClientBounds(_gameHwnd, out var gx, out var gy, out var gw, out var gh)) return;
			if (gw < 64 || gh < 64) return;
			if (_followGw > 0 && (Math.Abs(gw - _followGw) > 12 || Math.Abs(gh - _followGh) > 12)) { _followGw = gw; _followGh = gh; PlaceAndPaint(); return; }
			_followGw = gw; _followGh = gh;
			// Serialize only the stage+flush. Two concurrent stage+flush pairs would
			// clobber _moveCount and move a surface to a position it never wanted.
			lock (_shiftLock) { StageFollow(gx, gy, gw, gh); FlushMoves(); }
		}

		/// <summary>0..1 fade for surfaces that are painted once per settle (still frames).</summary>
		internal static double GlideNow => Volatile.Read(ref _glideMilli) / 1000.0;

		static void EnsureGlide() {
			// 1000 milli stands for alpha 1.0. int.MinValue marks the position as unseeded, and
			// the timer starts at the idle 250 ms period.
			if (_glideTimer != null || IsAlwaysOn()) return;
			_glideMilli = 1000;
			_glideTargetMilli = 1000;
			_glideGx = int.MinValue;
			_glideParked = true;
			_glidePeriod = 250;
			_glideTimer = new Timer(_ => GlideTick(), null, 250, 250);
		}

		static void StopGlide() {
			// The exchange lets only one caller stop the timer. Alpha is reset to 1.0 and applied,
			// so no surface stays faded.
			var t = Interlocked.Exchange(ref _glideTimer, null);
			if (t == null) return;
			try { t.Change(-1, -1); } catch { }
			_glideMilli = 1000;
			_glideTargetMilli = 1000;
			_glideGx = int.MinValue;
			_glideParked = true;
			_glidePeriod = 250;
			ApplyGlide();
		}

		/// <summary>The fade timer runs at 16 ms only while the game window moves; idle it drops to 4 Hz.</summary>
		static void WantGlidePeriod(int ms) {
			if (_glideTimer == null || _glidePeriod == ms) return;
			_glidePeriod = ms;
			try { _glideTimer.Change(ms, ms); } catch { }
		}

		/// <summary>
		/// Any move of 2 px or more sets the target alpha to 0 and speeds up the timer. Once alpha
		/// is at most 0.04 and the window is still, the first still tick records the time. After
		/// 1000 ms of stillness the glide parks and posts a reveal tagged with a new token.
		/// </summary>
		static void GlideTick() {
			try {
				if (!IsAlwaysOn() && !_noticeOnly && _gameHwnd != IntPtr.Zero
					&& FpsGameProbe.TryGetClientBounds(_gameHwnd, out var gx, out var gy, out var gw, out var gh) && gw >= 64 && gh >= 64) {
					if (_glideGx == int.MinValue) { _glideGx = gx; _glideGy = gy; }
					else if (Math.Abs(gx - _glideGx) >= 2 || Math.Abs(gy - _glideGy) >= 2) {
						_glideGx = gx;
						_glideGy = gy;
						Volatile.Write(ref _glideTargetMilli, 0);   // start fade to 0 now
						_glideParked = false;
						_glideStillAt = 0;
						_glideReveal++;                             // a later still frame is a new move: hide again
						WantGlidePeriod(FadeFrameMs);
					} else if (Volatile.Read(ref _glideTargetMilli) == 0 && Volatile.Read(ref _glideMilli) <= 40) {
						long now = Environment.TickCount64;
						if (_glideStillAt == 0) { _glideStillAt = now; WantGlidePeriod(250); }
						else if (!_glideParked && now - _glideStillAt >= 1000) {
							_glideParked = true;
							int token = ++_glideReveal;
							WantGlidePeriod(250);
							try { UiDispatcher.Enqueue(() => RevealAfterMove(token)); } catch { RevealAfterMove(token); }
						}
					}
				} else if (_glideParked) WantGlidePeriod(250);
				// Alpha jumps straight to the target, with no steps in between. Surfaces are
				// touched only when the value actually changes.
				int now2 = Volatile.Read(ref _glideMilli);
				int tgt = Volatile.Read(ref _glideTargetMilli);
				if (tgt == now2) return;
				Volatile.Write(ref _glideMilli, tgt);
				ApplyGlide();
			} catch { }
		}

		/// <summary>Never flash the menu/HUD at the pre-move spot: after a still window, re-stack
		/// from the NEW rect while alpha is still 0, then raise alpha back to 1.</summary>
		static void RevealAfterMove(int token) {
			// The token is checked again after FollowGame, because a move seen during the follow
			// bumps _glideReveal and makes this reveal stale.
			if (token != _glideReveal || !_glideParked) return;
			try { FollowGame(); } catch { }
			if (token != _glideReveal || !_glideParked) return;
			Volatile.Write(ref _glideTargetMilli, 1000);
			Volatile.Write(ref _glideMilli, 1000);
			ApplyGlide();
		}

		/// <summary>
		/// Layered surfaces are faded on the calling thread; the HUD keeps its own HudFade.Current
		/// ceiling. XAML panes and the bar are updated through one coalesced dispatch, which reads
		/// GlideNow when it runs, so the latest alpha wins.
		/// </summary>
		static void ApplyGlide() {
			double a = GlideNow;
			_hud?.FadeAlpha(a, HudFade.Current);
			_keys?.FadeAlpha(a, 255);
			_xh?.FadeAlpha(a, 255);
			_dim?.FadeAlpha(a, 255);
			_xhPreview?.FadeAlpha(a, 255);
			_music?.FadeAlpha(a, 255);
			_input?.FadeAlpha(a, 255);
			_inputMouse?.FadeAlpha(a, 255);
			_thermal?.FadeAlpha(a, 255);
			_manualPro?.FadeAlpha(a, 255);
			_proStatus?.FadeAlpha(a, 255);
			try { foreach (var s in _pins.Values) s.FadeAlpha(a, 255); } catch { }
			if (Interlocked.CompareExchange(ref _glideUiPosted, 1, 0) != 0) return;
			try {
				UiDispatcher.Enqueue(() => {
					Interlocked.Exchange(ref _glideUiPosted, 0);
					double now = GlideNow;
					try { foreach (var w in _panes.Values) { w.SetMoveOpacity(now); } _bar?.SetMoveOpacity(now); } catch { }
				});
			} catch { Interlocked.Exchange(ref _glideUiPosted, 0); }
		}

		static void StageFollow(int gx, int gy, int gw, int gh) {
			// Resets the batch first. Keys, HUD and crosshair get absolute positions from the game
			// rect on every call, while every other surface is nudged only when the game actually
			// moved.
			_moveCount = 0;
			int dx = 0, dy = 0;
			bool moved = GameDelta(gx, gy, out dx, out dy);
			var app = UiApp.Current as App;
			int pad = Math.Clamp(app?.OverlayHudPad ?? 14, 4, 80);
			if (_keys != null && _keys.IsShown && _laidKeysW > 0 && _laidKeysH > 0) {
				if (!KeysVisible()) { _keys.Hide(); }
				else {
					// Recompute the anchor spot every frame.
					PlaceKeys(gx, gy, gw, gh, _laidKeysW, _laidKeysH, pad, out int kx, out int ky);
					_laidKeysX = kx;
					_laidKeysY = ky;
					AddMove(_keys.StageMove(kx, ky), kx, ky);
				}
			}
			if (_hudOn && IsHudSettingOn() && IsPro()) {
				if (_hud != null && _laidHudW > 0 && _laidHudH > 0) {
					PlaceHud(gx, gy, gw, gh, _laidHudW, _laidHudH, app, out int hx, out int hy);
					if (_keys is { IsShown: true } && _laidKeysW > 0) NudgeAboveKeys(ref hy, hx, _laidHudW, _laidHudH, _laidKeysX, _laidKeysY, _laidKeysW, gy, pad);
					// Thermal stacking changes the HUD spot only when the thermal widget has no
					// saved dragged position.
					if (_thermalOn && _laidThermalW > 0 && !OverlayThermalPrefs.Drag.TryGetSaved(out _, out _)) StackThermalOnHud(gx, gy, gw, gh, pad, _laidThermalW, _laidThermalH, _laidHudW, _laidHudH, ref hx, ref hy, out _, out _);
					AddMove(_hud.StageMove(hx, hy), hx, hy);
				}
			}
			if (WantsCrosshair() && _xh != null && _laidXh > 0) {
				// For example, gw=1920 and _laidXh=32 give CX = gx+944, which centers the
				// crosshair.
				int CX = gx + gw / 2 - _laidXh / 2, CY = gy + gh / 2 - _laidXh / 2;
				AddMove(_xh.StageMove(CX, CY), CX, CY);
			}
			if (!moved) return;

			// Everything that rides the game's own position — inner nudges and menu panes alike —
			// is staged into the ONE deferred move, so a move is one atomic set instead of a
			// family of separate moves.
			StageMusicNudge(dx, dy);
			StageInputNudge(dx, dy);
			StageThermalNudge(dx, dy);
			StageFriendsNudge(dx, dy);
			StageManualProNudge(dx, dy);
			StageProStatusNudge(dx, dy);
			StagePinsNudge(dx, dy);
			if (_dim is { IsShown: true } && _dim.StageNudge(dx, dy, out var dimMove, out int DX, out int DY)) AddMove(dimMove, DX, DY);
			// With the menu closed, panes, the bar and the crosshair preview are not moved at all.
			if (!_menuOpen) return;
			foreach (var w in _panes.Values) {
				try { if (w.PlanFollow(gx, gy, out var hwnd, out int panX, out int panY)) AddMove(hwnd, panX, panY); } catch { }
			}
			// The bar rides the game too.
			try { if (_bar != null && _bar.PlanFollow(dx, dy, out var barMove, out int barX, out int barY)) AddMove(barMove, barX, barY); } catch { }

			if (_xhPreview is { IsShown: true } && _xhPreview.StageNudge(dx, dy, out var preview, out int PX, out int PY)) AddMove(preview, PX, PY);
		}

		/// <summary>Frame-to-frame game delta since the last tick. On first sight of the
		/// window it just seeds and reports 0.</summary>
		static bool GameDelta(int gx, int gy, out int dx, out int dy) {
			dx = 0; dy = 0;
			// For example, a previous x of 100 and a current x of 130 give dx=30, and the stored
			// position becomes 130.
			if (_followGx == int.MinValue) { _followGx = gx; _followGy = gy; return false; }
			dx = gx - _followGx; dy = gy - _followGy;
			_followGx = gx; _followGy = gy;
			return dx != 0 || dy != 0;
		}

		static void AddMove(IntPtr hwnd, int x, int y) {
			// Zero handles are skipped, and moves beyond the _moves capacity are dropped without
			// notice.
			if (hwnd == IntPtr.Zero || _moveCount >= _moves.Length) return;
			_moves[_moveCount++] = new StagedMove { Hwnd = hwnd, X = x, Y = y };
		}

		static void FlushMoves() => FlushMoves(SwpMoveOnly);

		static void FlushMoves(uint flags) {
			// The count is read and cleared before anything else, so the next StageFollow starts
			// from an empty batch.
			int count = _moveCount;
			_moveCount = 0;
			if (count == 0) return;
			IntPtr pack = BeginDeferWindowPos(count);
			// If no batch can be started, each window is moved on its own with SetWindowPos.
			if (pack == IntPtr.Zero) {
				for (int i = 0; i < count; i++) SetWindowPos(_moves[i].Hwnd, IntPtr.Zero, _moves[i].X, _moves[i].Y, 0, 0, flags);
				return;
			}
			for (int i = 0; i < count; i++) {
				pack = DeferWindowPos(pack, _moves[i].Hwnd, IntPtr.Zero, _moves[i].X, _moves[i].Y, 0, 0, flags);
				// If DeferWindowPos returns zero, the method returns without EndDeferWindowPos,
				// and the remaining staged moves are not applied this round.
				if (pack == IntPtr.Zero) return;
			}
			EndDeferWindowPos(pack);
		}

		#region Exclusive-fullscreen guard

		static void StopTick() {
			// Clearing _tickMs makes the next EnsureTick build a fresh timer whatever interval it
			// asks for.
			if (_tick == null) return;
			try { _tick.Stop(); } catch { }
			_tick = null;
			_tickMs = 0;
		}

		static void StartNoticeHide() {
			// A one-shot 2.8 s timer that clears the notice and HUD flags. It then hides
			// everything unless some other surface is still wanted, and otherwise repaints without
			// the notice.
			StopNoticeHide();
			var queue = UiDispatcher.Queue ?? DispatcherQueue.GetForCurrentThread();
			if (queue == null) return;
			_noticeHide = queue.CreateTimer();
			_noticeHide.Interval = TimeSpan.FromMilliseconds(2800);
			_noticeHide.IsRepeating = false;
			_noticeHide.Tick += (_, _) => {
				_noticeOnly = false;
				_hudOn = false;
				if (!WantsSurface()) {
					HideSurface();
					return;
				}
				PlaceAndPaint();
			};
			_noticeHide.Start();
		}

		static void StopNoticeHide() {
			// Nulling the field lets StartNoticeHide begin again from a clean state.
			if (_noticeHide == null) return;
			try { _noticeHide.Stop(); } catch { }
			_noticeHide = null;
		}

		#endregion
	}
}
