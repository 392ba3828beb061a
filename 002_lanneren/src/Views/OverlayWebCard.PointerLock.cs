/*
 * Turns messages posted by a tab's pages and frames into actions: forwarded keys, background tabs,
 * media and picture-in-picture state, store installs, pointer-lock negotiation and FPS reports.
 * Pointer lock is granted by preference or by the user, and "on" then hides the cursor and clips
 * it to the centre of the view. A 50 ms timer and the raw Escape event then watch for the panic
 * key, which hands the cursor back through ReleaseLock and StopPanic. The Esc state (_escWasDown,
 * _escDownAt, _escPresses) and the hold state (_holding, _holdRect, _cursorHidden) are shared by
 * these methods. The rest drives the FPS overlay settings, raises renderer priority for game tabs
 * and paints the pinned-extension buttons and menu.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using NExtPopup = lanneren.Services.OverlayWebExtensions.Popup;
using Windows.Foundation;
using Windows.System;

using lanneren.Core;
using lanneren.Services;

namespace lanneren.Views
{
    public sealed partial class OverlayWebCard : UserControl
    {
        /// <summary>
        /// Dodaje ramke do obslugi wiadomosci. Wolane dla kazdej kolejnej
        /// FrameCreated - bez tego Esc/PointerLock z ramek sie nie odpala.</summary>
        private void WireFrame(Tab tab, CoreWebView2Frame frame)
        {
            // Frames are kept on the tab so ReleaseLock and FpsSwitch can post to every frame, not
            // just the main one.
            tab.Frames.Add(frame);
            frame.Destroyed += (_, _) =>
            {
                // FPS reports are keyed by their sender, so a destroyed frame's entry is dropped;
                // the display is refreshed only if an entry was really removed and the tab is
                // active.
                if (tab.Fps.Remove(frame) && IsActive(tab)) ShowFps();
            };
            // The reply callback posts back to this frame alone, and the origin comes from the
            // frame's own source URL.
            frame.WebMessageReceived += (_, e) => PageMessage(tab, e.WebMessageAsJson, msg => frame.PostWebMessageAsJson(msg), Origin(e.Source));
            // Nested frames are wired the same way, so frames at any depth are covered.
            frame.FrameCreated += (_, e) => WireFrame(tab, e.Frame);
        }

        /// <summary>
        /// Dispatches on an ordinal prefix; reply is the channel back to the sender, and origin may
        /// be null when the caller has none.
        /// </summary>
        private void PageMessage(Tab tab, string msg, Action<string> reply, string origin)
        {
            if (msg == null) return;

            if (msg.StartsWith("swkey:", StringComparison.Ordinal))
            {
                // Strips the 6-character "swkey:" prefix; keys from inactive tabs are dropped.
                if (IsActive(tab)) Key(msg[6..]);
            }
            else if (msg.StartsWith("swbg:", StringComparison.Ordinal))
            {
                var link = msg[5..];
                // Only absolute http or https links open a tab, and AllowBurst limits how often a
                // page can do so.
                if (IsActive(tab) && Uri.TryCreate(link, UriKind.Absolute, out var bgUri))
                    if (bgUri.Scheme == Uri.UriSchemeHttp || bgUri.Scheme == Uri.UriSchemeHttps)
                        if (AllowBurst(tab)) OpenTab(link, false, "live");
            }
            else if (msg.StartsWith("swmedia:", StringComparison.Ordinal))
            {
                MediaMessage(tab, msg[8..]);
            }
            else if (msg == "swpip:1" || msg == "swpip:0")
            {
                // Only the exact strings "swpip:1" and "swpip:0" change the flag; any other swpip
                // value falls through unhandled.
                tab.Pip = msg == "swpip:1";
            }
            else if (msg.StartsWith("swstore:", StringComparison.Ordinal))
            {
                // Install requests count only from the exact Chrome Web Store origin and from the
                // active tab; in private mode they are ignored.
                if (IsActive(tab) && origin == "https://chromewebstore.google.com")
                {
                    var id = OverlayWebExtensions.ParseStoreId(msg[8..]);
                    if (id != null && !_private)
                    {
                        // The settings page is opened on the extension section before the
                        // installer callback runs.
                        OpenSettingsAt("ext", () => _extSection, -1);
                        _extInstall?.Invoke(id);
                    }
                }
            }
            // strona prosi o pointer lock. Odpowiadamy temu, kto prosil
            // (glowna strona albo ktoras z ramek).
            else if (msg.StartsWith("swlock:", StringComparison.Ordinal))
            {
                var p = msg.Split(':', 3);
                origin ??= p.Length > 2 ? p[2] : "";
                switch (p[1])
                {
                    // "hi" is a silent probe: a reply goes out only for block mode or an already
                    // allowed site; in ask mode with an unknown site nothing is sent.
                    case "hi":
                        var mode = OverlayWebPrefs.LockMode;
                        if (mode == "block") reply(LockReply("no", origin));
                        else if (mode == "allow" || OverlayWebPrefs.IsLockSite(origin))
                        {
                            tab.LockGranted = true;
                            reply(LockReply("ok", origin));
                        }
                        break;
                    case "ask":
                        var m = OverlayWebPrefs.LockMode;
                        // Example: mode "ask", site not saved, tab active gives "ask"; any
                        // inactive tab gives "no" even in allow mode.
                        var state = m == "block" || !IsActive(tab) ? "no"
                            : m == "allow" || OverlayWebPrefs.IsLockSite(origin) ? "ok" : "ask";
                        CrashProbe.Line($"OverlayWeb: pointer lock {origin} -> {state}");
                        if (state == "ok") tab.LockGranted = true;
                        // The pending origin is remembered only while the user is being asked, so
                        // a later "allow" has something to confirm.
                        tab.LockAskOrigin = state == "ask" ? origin : null;
                        reply(LockReply(state, origin));
                        break;
                    case "allow":
                        // "allow" works only after an "ask" left a pending origin; the site is
                        // saved for later only when the mode is still "ask".
                        if (tab.LockAskOrigin is { } ask && IsActive(tab))
                        {
                            tab.LockAskOrigin = null;
                            tab.LockGranted = true;
                            if (OverlayWebPrefs.LockMode == "ask") OverlayWebPrefs.AddLockSite(ask);
                        }
                        break;
                    case "on":
                        // Capture needs an earlier grant; LockSink keeps the sender's reply
                        // channel.
                        if (tab.LockGranted && IsActive(tab))
                        {
                            CrashProbe.Line($"OverlayWeb: kursor przejety {origin}");
                            tab.Locked = true;
                            tab.LockSink = reply;
                            StartPanic();
                            HoldCursor(tab);
                        }
                        else CrashProbe.Line($"OverlayWeb: odrzucone przejecie kursora bez zgody: {origin}");
                        break;
                    case "off":
                        CrashProbe.Line("OverlayWeb: kursor zwolniony przez strone");
                        tab.Locked = false;
                        // The cursor is freed only once no tab of this card is still locked.
                        if (!_tabs.Any(t => t.Locked)) FreeCursor();
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the lock reply with localized prompt texts; the prompt names only the host,
        /// falling back to the raw origin if it is not a valid URI.
        /// </summary>
        private static string LockReply(string state, string origin)
        {
            var host = Uri.TryCreate(origin, UriKind.Absolute, out var u) ? u.Host : origin;
            return JsonConvert.SerializeObject(new
            {
                sw = "lock", state,
                ask = string.Format(LangExtension.Get("overlay_web_lock_ask", "{0} wants to capture your cursor (e.g. for a game)."), host),
                note = LangExtension.Get("overlay_web_lock_note"),
                allow = LangExtension.Get("overlay_web_lock_allow", "Allow"),
                deny = LangExtension.Get("overlay_web_lock_deny", "Not now"),
                hint = LangExtension.Get("overlay_web_lock_hint", "Hold Esc to get your cursor back"),
            });
        }

        private static string Origin(string url)
            => Uri.TryCreate(url, UriKind.Absolute, out var u)
                ? u.GetLeftPart(UriPartial.Authority) : "";

        private void StartPanic()
        {
            // The timer is created once and reused on later locks.
            if (_panic == null)
            {
                _panic = DispatcherQueue.CreateTimer();
                _panic.Interval = TimeSpan.FromMilliseconds(50);
                _panic.Tick += (_, _) => PanicTick();
            }
            // _escHooked keeps the Escape handler from being attached twice.
            if (!_escHooked)
            {
                _escHooked = true;
                OverlayInputListener.Escape += OnRawEscape;
            }
            // If Esc is already down when the lock starts, the hold is timed from now, so keeping
            // it held still triggers the panic after 1.5 s.
            _escWasDown = (GetAsyncKeyState((int)VirtualKey.Escape) & 0x8000) != 0;
            _escDownAt = _escWasDown ? Environment.TickCount64 : 0;
            _escPresses.Clear();
            _panic.Start();
            KeepListener();
        }

        /// <summary>Listener bywa wylaczony zewnetrznie (LowLevelHooksTimeout Windowsa)
        /// albo padl - bez niego Esc i ruch sa martwe.</summary>
        private void KeepListener()
        {
            // Nothing is done when the guard is enforced or the listener already runs;
            // _ownsListener marks that this card started it, so StopPanic stops only its own.
            if (OverlayInputGuard.Enforced || OverlayInputListener.Running) return;
            OverlayInputListener.Start();
            _ownsListener = true;
        }

        /// <summary>Esc z globalnego haka - dziala tez, gdy okno nie ma fokusu.</summary>
        private void OnRawEscape(bool down)
            => _ = DispatcherQueue.TryEnqueue(() => EscEdge(down, "haka"));

        /// <summary>Esc przy przejetym kursorze niesie tez klawisz paniki:
        /// przytrzymany 1.5 s albo wcisniety 5 razy w 1.5 s.</summary>
        private void EscEdge(bool down, string source)
        {
            if (!_tabs.Any(t => t.Locked)) return;
            var now = Environment.TickCount64;
            // Only an up-to-down edge counts as a press; presses older than 1500 ms are dropped.
            // Example: presses at 0, 300, 600, 900 and 1200 ms leave 5 entries and trigger the
            // panic; a press at 1600 would drop the one at 0.
            if (down && !_escWasDown)
            {
                _escDownAt = now;
                _escPresses.Add(now);
                _escPresses.RemoveAll(t => t < now - 1500);
                // Logs only the first press of a window so rapid presses do not flood the log.
                if (_escPresses.Count == 1) CrashProbe.Line($"OverlayWeb: Esc przy przejetym kursorze ({source})");
            }
            _escWasDown = down;
            // Releasing Esc resets the hold timer, so only an unbroken hold counts.
            if (!down) _escDownAt = 0;
            PanicCheck(now);
        }

        private void PanicTick()
        {
            // The timer shuts itself down once the card is gone or no tab is locked, which also
            // frees the cursor.
            if (_gone || !_tabs.Any(t => t.Locked)) { StopPanic(); return; }
            KeepListener();

            // Clip i schowany kursor tylko wtedy, gdy na wierzchu jest nasze okno.
            if (_holding) if (GetForegroundWindow() == OwnHwnd())
                {
                    Rehold();
                    ClipCursor(ref _holdRect);
                    BlankSystemCursors(true);
                }
                else
                {
                    ClipCursor(IntPtr.Zero);
                    BlankSystemCursors(false);
                }

            var down = (GetAsyncKeyState((int)VirtualKey.Escape) & 0x8000) != 0;
            // Polling catches any press, but catches a release only when the listener is not
            // running, since a running hook reports releases itself; otherwise only the hold time
            // is checked.
            if (down != _escWasDown && (!OverlayInputListener.Running || down))
                EscEdge(down, "stan");
            else PanicCheck(Environment.TickCount64);
        }


        private void PanicCheck(long now)
        {
            // Fires on an Esc held for at least 1500 ms or on 5 presses in the window. Example:
            // down at 10000, check at 11520 gives 1520 ms and releases.
            if ((!_escWasDown || _escDownAt <= 0 || now - _escDownAt < 1500)
                && _escPresses.Count < 5) return;

            CrashProbe.Line("OverlayWeb: klawisz paniki - kursor zwolniony");
            _escPresses.Clear();
            _escDownAt = 0;
            // The panic releases every locked tab of this card, not just the active one.
            foreach (var tab in _tabs) ReleaseLock(tab);
        }

        private void StopPanic()
        {
            // The cursor is freed before the timer and hooks are torn down.
            FreeCursor();   // najpierw oddaj kursor
            _panic?.Stop();
            if (_escHooked) { _escHooked = false; OverlayInputListener.Escape -= OnRawEscape; }
            if (_ownsListener) OverlayInputListener.Stop();
            _ownsListener = false;
        }

        /// <summary>Oddaje kursor: sprzatanie lokalne (schowany zawsze sie pokazuje)
        /// i zwrot do strony.</summary>
        private void ReleaseLock(Tab tab)
        {
            // Returns early for an unlocked tab, so repeated calls (panic, page "off") do no harm.
            if (!tab.Locked) return;
            tab.Locked = false;
            if (!_tabs.Any(t => t.Locked)) FreeCursor();
            CrashProbe.Line($"OverlayWeb: oddaje kursor{(_asleep ? " (okno schowane)" : "")}");
            try { tab.View?.CoreWebView2?.PostWebMessageAsJson("{\"sw\":\"lock\",\"state\":\"exit\"}"); } catch { }
            // Do wszystkich Frames, nie tylko do mainFrame - zwolnienie kursora musi
            // dotrzec tez do ramek.
            foreach (var f in tab.Frames.ToList()) try { f.PostWebMessageAsJson("{\"sw\":\"lock\",\"state\":\"exit\"}"); } catch { }
            // Fokus wraca do paska adresu.
            if (IsActive(tab) && !_asleep) _address.Focus(FocusState.Programmatic);
        }

        private void HoldCursor(Tab tab)
        {
            // Holding needs a running listener, since hidden-cursor movement comes from it; an
            // existing hold, an enforced guard, a missing view or a too-small view skip it.
            var view = tab.View; if (_holding || OverlayInputGuard.Enforced || !OverlayInputListener.Running || view == null
                || !HoldPoint(view, out var hx, out var hy)) return;

            _holding = true;
            // A 1x1 rect pins the cursor to the view's centre pixel.
            _holdRect = new RectInt { L = hx, T = hy, R = hx + 1, B = hy + 1 };
            ClipCursor(ref _holdRect);
            // ShowCursor keeps a display counter, so _cursorHidden makes sure it is decremented
            // only once.
            if (!_cursorHidden)
            {
                _cursorHidden = true;
                ShowCursor(false);
                HideAll();
            }
            BlankSystemCursors(true);
            // Motion accumulated before this hold is cleared before the raw handlers start adding
            // to it.
            Interlocked.Exchange(ref _moveX, 0);
            Interlocked.Exchange(ref _moveY, 0);
            OverlayInputListener.Motion += OnRawMotion;
            OverlayInputListener.MouseButton += OnRawButton;
            CrashProbe.Line("OverlayWeb: kursor schowany, ruch z Raw Input");
        }

        /// <summary>Srodek widoku w ekranie - punkt, na ktorym zamykamy Clip.</summary>
        private bool HoldPoint(WebView2 view, out int x, out int y)
        {
            // The view must be at least 4x4 and in the visual tree; an 800x600 view gives the
            // point (400, 300) in view coordinates, then converted to screen pixels.
            x = y = 0;
            if (view.ActualWidth < 4 || view.ActualHeight < 4 || view.XamlRoot == null) return false;
            var p = view.TransformToVisual(null)
                .TransformPoint(new Windows.Foundation.Point(view.ActualWidth / 2, view.ActualHeight / 2));
            return ScreenPoint(p, out x, out y);
        }

        /// <summary>Re-zaciska Clip na aktualny punkt widoku.</summary>
        private void Rehold()
        {
            if (!_holding) return;
            // Re-centres on the first locked tab's view, so the clip follows a moved or resized
            // window.
            var view = _tabs.FirstOrDefault(t => t.Locked)?.View;
            if (view == null || !HoldPoint(view, out var x, out var y)) return;
            _holdRect = new RectInt { L = x, T = y, R = x + 1, B = y + 1 };
            ClipCursor(ref _holdRect);
        }

        private void FpsMessage(Tab tab, string msg, Action<string> reply, object source)
        {
            // The "swfps:hi" handshake is answered only when FPS display is on for this tab.
            if (msg == "swfps:hi")
            {
                if (FpsOn(tab)) reply("{\"sw\":\"fps\",\"on\":true}");
                return;
            }
            // The payload after "swfps:" is "v,low,ms": "swfps:58,41,17.24" gives v 58, low 41, ms
            // "17.2". A missing low falls back to v, a missing ms to "0".
            var p = msg[6..].Split(',');
            if (!int.TryParse(p[0], out var v) || tab.View?.CoreWebView2 is not CoreWebView2 core) return;
            var low = p.Length > 1 && int.TryParse(p[1], out var l) ? l : v;
            var ms = p.Length > 2 && double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var m)
                ? m.ToString("0.0", CultureInfo.InvariantCulture) : "0";
            var now = Environment.TickCount64;

            // Each sender keeps only its latest report, stamped with the time it arrived.
            tab.Fps[source] = (v, low, ms, now);
            // Shows the sender with the lowest FPS among reports from the last 5 s: main page at
            // 60 and a frame at 30 shows 30.
            var worst = tab.Fps.Values.Where(x => now - x.At < 5000).DefaultIfEmpty(tab.Fps[source]).MinBy(x => x.Var);
            var js = "{\"sw\":\"fps\",\"v\":" + worst.Var + ",\"low\":" + worst.Low + ",\"ms\":\"" + worst.Ms
                + "\",\"c\":\"" + OverlayWebPrefs.FpsCorner + "\",\"l\":" + (OverlayWebPrefs.FpsLow ? "true" : "false") + "}";
            // The combined figure goes to the main view only, not to frames.
            try { core .PostWebMessageAsJson(js); } catch { }
        }

        private FrameworkElement FpsSection()
        {
            var stack = new StackPanel { Spacing = 8 };
            stack.Children.Add(Hint("overlay_web_fps_hint"));

            stack.Children.Add(Switch("overlay_web_fps_all", OverlayWebPrefs.FpsAll, on =>
            {
                OverlayWebPrefs.FpsAll = on;
                // Switching "all sites" re-sends on or off to every tab of every open card.
                foreach (var w in Open)
                    foreach (var t in w._tabs)
                        FpsSwitch(t, FpsOn(t));
            }));

            var corners = new[] { "tl", "tr", "bl", "br" };
            var corner = new ComboBox { Header = LangExtension.Get("overlay_web_fps_corner", "Corner"), MinWidth = 220 };
            AutomationProperties.SetAutomationId(corner, "WebFpsCorner");
            foreach (var c in corners) corner.Items.Add(LangExtension.Get("overlay_web_fps_corner_" + c));
            // A stored corner not among the four codes leaves the box with no selection.
            corner.SelectedIndex = Array.IndexOf(corners, OverlayWebPrefs.FpsCorner);
            corner.SelectionChanged += (_, _) =>
            {
                // The stored value is the corner code, not the localized label.
                OverlayWebPrefs.FpsCorner = corners[corner.SelectedIndex];
            };
            stack.Children.Add(corner);

            stack.Children.Add(Switch("overlay_web_fps_low", OverlayWebPrefs.FpsLow,
                on => OverlayWebPrefs.FpsLow = on));
            return stack;
        }

        private static bool FpsOn(Tab tab)
            => OverlayWebPrefs.FpsAll || OverlayWebPrefs.IsGameSite("fps", Origin(tab.Url));

        private void SetFpsSite(string origin, bool on)
        {
            OverlayWebPrefs.SetGameSite("fps", origin, on);
            foreach (var w in Open)
                foreach (var t in w._tabs.Where(t => Origin(t.Url) == origin))
                    FpsSwitch(t, FpsOn(t));
            PaintNav();
        }

        /// <summary>Wylaczenie kasuje tez to, co juz strona wyslala.</summary>
        private static void FpsSwitch(Tab tab, bool on)
        {
            // Clearing stored reports keeps old figures from showing up again when FPS is turned
            // back on.
            tab.Fps.Clear();
            var js = on ? "{\"sw\":\"fps\",\"on\":true}" : "{\"sw\":\"fps\",\"on\":false}";
            try { tab.View?.CoreWebView2?.PostWebMessageAsJson(js); } catch { }
            foreach (var f in tab.Frames.ToList()) try { f.PostWebMessageAsJson(js); } catch { }
        }

        private MenuFlyout GameMenu()
        {
            var menu = new MenuFlyout { MenuFlyoutPresenterStyle = Res("SwFlyoutPresenter") as Style };
            // The menu is filled on each opening so it reflects the current tab and settings.
            menu.Opening += (_, _) => FillGameMenu(menu);
            return menu;
        }

        private bool IsGameTab(Tab tab)
        {
            // A null tab uses an empty origin.
            var o = tab != null ? Origin(tab.Url) : "";
            return OverlayWebPrefs.IsGameSite("fps", o) || OverlayWebPrefs.IsGameSite("boost", o);
        }

        internal static void Rebalance()
        {
            // Only one pass runs at a time; a call made while one is running is dropped, not
            // queued.
            if (Interlocked.Exchange(ref _rebalancing, 1) == 1) return;
            _ = RebalanceAsync();
        }

        private static async Task RebalanceAsync()
        {
            try
            {
                var tabs = Open.SelectMany(w => w._tabs.Select(t => (Card: w, Tab: t))).ToList();
                // The process list is read through the environment of the first tab that has a
                // CoreWebView2; with none, nothing happens.
                var core = tabs.Select(x => x.Tab.View?.CoreWebView2).FirstOrDefault(c => c != null);
                if (core == null) return;

                // Glowne ramki kart z gra - po nich rozpoznajemy procesy renderujace gre.
                var games = new HashSet<ulong>();
                foreach (var (card, tab) in tabs)
                    if (card.IsGameTab(tab) && tab.View?.CoreWebView2 is { } game) games.Add(game.FrameId);

                foreach (var info in await core.Environment.GetProcessExtendedInfosAsync())
                {
                    if (info.ProcessInfo.Kind != CoreWebView2ProcessKind.Renderer) continue;
                    // A renderer counts as a game if any frame it hosts belongs, through its top
                    // frame, to a game tab's main frame; all other renderers go back to Normal.
                    var isGame = info.AssociatedFrameInfos.Any(f => games.Contains(TopFrameId(f)));
                    SetPriority(info.ProcessInfo.ProcessId,
                        isGame ? ProcessPriorityClass.AboveNormal : ProcessPriorityClass.Normal);
                }
            }
            catch (Exception ex) { CrashProbe.Line("OverlayWeb: priorytety procesow - " + ex.Message); }
            finally { Interlocked.Exchange(ref _rebalancing, 0); }
        }

        private static ulong TopFrameId(CoreWebView2FrameInfo frame)
        {
            var f = frame;
            while (f.ParentFrameInfo is { } parent) f = parent;
            return f.FrameId;
        }

        /// <summary>
        /// Writes the priority only when it differs; a process that has exited or cannot be changed
        /// is skipped silently.
        /// </summary>
        private static void SetPriority(int pid, ProcessPriorityClass priority)
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                if (p.PriorityClass != priority) p.PriorityClass = priority;
            }
            catch { }
        }

        /// <summary>Zdejmuje z profilu rozszerzenia oznaczone do usuniecia.</summary>
        private static async Task FinishExtensionsAsync(CoreWebView2 core)
        {
            try
            {
                var loaded = await core.Profile.GetBrowserExtensionsAsync();
                foreach (var x in OverlayWebPrefs.Extensions().Where(x => x.Removing).ToList())
                {
                    // Every loaded copy with the same id is removed before the entry leaves the
                    // prefs; an exception ends the loop and leaves the rest marked.
                    foreach (var e in loaded.Where(e => e.Id == x.Id)) await e.RemoveAsync();
                    OverlayWebPrefs.RemoveExtension(x.Id);
                }
            }
            catch (Exception ex) { CrashProbe.Line("OverlayWeb: rozszerzenia profilu - " + ex.Message); }
            // Pinned buttons are repainted even when cleanup failed.
            RepaintPinnedAll();
        }

        private void PaintPinned()
        {
            // Rebuilt from scratch; extensions marked for removal are not shown.
            _pinned.Children.Clear();
            foreach (var x in OverlayWebPrefs.Extensions()
                .Where(x => x.Pinned && !x.Removing))
            {
                var button = new Button
                {
                    Width = 34, Height = 34, Padding = new Thickness(0), Style = NavStyle(),
                    CornerRadius = new CornerRadius(17), VerticalAlignment = VerticalAlignment.Center,
                    Content = ExtIcon(x),
                };
                // Falls back to the store id when the extension has no name.
                var tip = x.Name.Length > 0 ? x.Name : x.StoreId;
                ToolTipService.SetToolTip(button, tip);
                AutomationProperties.SetName(button, tip);
                AutomationProperties.SetAutomationId(button, "WebExtPin_" + x.StoreId);
                // The id is copied per loop pass so each button's handler opens its own extension.
                var id = x.Id;
                button.Click += (_, _) => ShowExtPopup(button, id);
                _pinned.Children.Add(button);
            }
        }

        private static FrameworkElement ExtIcon(OverlayWebExtensions.Entry e)
        {
            var path = OverlayWebExtensions.IconPath(e.Id);
            // Uses the stored icon when a path exists and the image can be created; otherwise a
            // generic glyph is shown.
            if (path != null) try
            {
                return new Image { Source = new BitmapImage(new Uri(path)) { DecodePixelWidth = 32 }, Width = 18, Height = 18 };
            }
            catch { }
            return new FontIcon { Glyph = "\uEA86", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 16 };
        }

        private async void ShowExtPopup(FrameworkElement anchor, string id)
        {
            var ext = OverlayWebExtensions.Instances().FirstOrDefault(e => e.Id == id);
            if (ext == null) return;

            NExtPopup popup;
            try { popup = await ext.OpenPopupAsync(); }
            catch (Exception ex) { CrashProbe.Line("OverlayWeb: pop-up " + id + " - " + ex.Message); return; }
            // The card may have closed while the popup was loading; then the popup is disposed
            // instead of shown.
            if (_gone) { popup.Dispose(); return; }

            var page = new Grid { Width = popup.Width, Height = popup.Height, Padding = new Thickness(4),
                Background = Res("SwPanelBrush") as Brush, CornerRadius = new CornerRadius(8) };
            page.Children.Add(popup.View);
            CrashProbe.Line("OverlayWeb: pop-up " + id + " " + popup.Width + "x" + popup.Height);

            var flyout = new Flyout
            {
                Content = page, Placement = FlyoutPlacementMode.RightEdgeAlignedTop,
                FlyoutPresenterStyle = Res("SwFlyoutPresenter") as Style,
            };
            // The popup lives only as long as the flyout and is disposed when it closes.
            flyout.Closed += (_, _) => popup.Dispose();
            flyout.ShowAt(anchor);
        }

        private static void RepaintPinnedAll()
        {
            // Every open card repaints, since pins and extension state are shared through the
            // prefs.
            foreach (var w in Open)
            {
                w.PaintPinned();
                w.PaintNav();
            }
        }

        private MenuFlyout ExtMenu()
        {
            var menu = new MenuFlyout { MenuFlyoutPresenterStyle = Res("SwFlyoutPresenter") as Style };
            // Items are rebuilt on each opening so pins and names are current.
            menu.Opening += (_, _) =>
            {
                menu.Items.Clear();
                foreach (var x in OverlayWebPrefs.Extensions().Where(x => !x.Removing))
                {
                    var item = new ToggleMenuFlyoutItem
                    {
                        Text = x.Name.Length > 0 ? x.Name : x.StoreId,
                        IsChecked = x.Pinned,
                    };
                    var id = x.Id;
                    item.Click += (_, _) =>
                    {
                        // The new check state is the pin state; all cards then repaint.
                        OverlayWebPrefs.PinExtension(id, item.IsChecked);
                        RepaintPinnedAll();
                    };
                    menu.Items.Add(item);
                }
                // The separator appears only when there are extensions above the manage item.
                if (menu.Items.Count > 0) menu.Items.Add(new MenuFlyoutSeparator());
                var manage = new MenuFlyoutItem { Text = LangExtension.Get("overlay_web_ext_manage", "Manage extensions") };
                manage.Click += (_, _) => OpenSettingsAt("ext", () => _extSection, -1);
                menu.Items.Add(manage);
            };
            return menu;
        }
    }
}
