/*
 * Manages a web card's tabs. Each tab has a chip in `_strip`, an optional view in `_host`, and a
 * place in `_tabs`. The `_strip` children stay in the same order as `_tabs`, and `_active` indexes
 * into `_tabs`. Tabs are created by `OpenTab`, `Restore` and `AcceptTab`, moved between cards by
 * `GiveTab` and `AdoptTab` (which carry the view, permission requests and launches with them), and
 * removed by `CloseTab` and `DropEmptyTabs`. Dragging a chip reorders it until the pointer leaves
 * the strip, then `Detach` hands the tab to the card under the cursor or to a newly opened window.
 * Shared tabs move between the web overlay and the first desktop card on `Sleep` and `Wake`.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.Foundation;

namespace lanneren.Views {
    public sealed partial class OverlayWebCard : UserControl {
        // Karta z drugiego okna / nakladki (wyciagniecie z paska, zapasowy most).
        internal void AcceptTab(string url, string mode) {
            // Once the card is gone, the incoming tab is dropped rather than queued.
            if (_gone) return;
            // When the card holds only one blank tab, that tab is reused instead of a second one
            // being added, so no empty placeholder is left behind.
            if (_tabs.Count == 1 && _tabs[0].Url.Length == 0) {
                // `Url` and `Mode` are set before `Show` and `EnsureView` run, so both calls see
                // the incoming page rather than the blank one.
                _tabs[0].Url = url;
                _tabs[0].Mode = mode;
                Show(0);
                EnsureView(_tabs[0]);
                SaveSession();
                return;
            }
            OpenTab(url, true, mode);
        }

        public void SetPinnedLook(bool on) {
            // The flag is stored first so `PaintChrome` reads the new value and the look changes
            // at once.
            _pinnedLook = on;
            PaintChrome();
        }

        public void Sleep() {
            if (_asleep) return;
            // `_asleep` is already true while `PushShared` runs, so if giving tabs back empties
            // this card, `GiveTab` opens a blank replacement without showing it.
            _asleep = true;
            PushShared();
            _asleep = false;
            _asleep = true;
            // Locks are released on every tab still held after the push, then the active one is
            // sent away.
            foreach (Tab tab in _tabs) ReleaseLock(tab);
            Tab saved = Active();
            if (saved != null) Away(saved, true);
            Rebalance();
        }

        public void Wake() {
            if (!_asleep) return;
            _asleep = false;
            // Falls back to the last tab when `_active` is out of range. `PullShared` runs
            // afterwards and picks its own tab to show.
            Show(_active >= 0 && _active < _tabs.Count ? _active : _tabs.Count - 1);
            PullShared();
            Rebalance();
        }

        private void Restore(lanneren.Services.OverlayWebPrefs.Win saved) {
            // Modes is a parallel list; a tab past its end gets "live". For example, with 3 URLs
            // and 2 modes, the third tab opens live.
            for (var i = 0; i < saved.Tabs.Count; i++)
                OpenTab(saved.Tabs[i], false, i < saved.Modes.Count ? saved.Modes[i] : "live");
            // A card is never restored empty.
            if (_tabs.Count == 0) OpenTab("", false, "live");
            // The first `PinnedTabs` tabs are the pinned ones, capped at the number actually
            // opened.
            for (var i = 0; i < saved.PinnedTabs && i < _tabs.Count; i++) {
                _tabs[i].Pinned = true;
                PaintLabel(_tabs[i]);
            }
            // `Local` marks tabs kept out of sharing, so `Shared` is its negation. When `Local` is
            // null, each tab keeps the default `OpenTab` gave it.
            for (var i = 0; saved.Local != null && i < saved.Local.Count && i < _tabs.Count; i++)
                _tabs[i].Shared = !saved.Local[i];
            // Clamping keeps a stale saved index valid; for example, Active 7 with 3 tabs shows
            // index 2, and -1 shows 0.
            Show(System.Math.Clamp(saved.Active, 0, _tabs.Count - 1));
        }

        private int OpenTab(string url, bool activate, string mode = "live") {
            // The title starts as the URL, and `Shared` comes from the global preference at
            // creation time.
            var tab = new Tab { Url = url, Title = url, Mode = mode, Owner = this,
                Shared = lanneren.Services.OverlayWebPrefs.SharedTabs };
            BuildChip(tab);
            // The tab goes to the end of both `_tabs` and `_strip`, keeping their orders equal.
            _tabs.Add(tab);
            _strip.Children.Add(tab.Chip);
            PaintLabel(tab);
            FitTabs();
            if (activate) {
                Show(_tabs.Count - 1);
                // A new blank tab puts focus in the address box so the user can type at once.
                if (url.Length == 0) _address.Focus(FocusState.Programmatic);
            }
            SaveSession();
            return _tabs.IndexOf(tab);
        }

        // ── karty ─────────────────────────────────────────────────────────────────────

        private void BuildChip(Tab tab) {
            // The label is capped at 170 wide with an ellipsis, and the star column below lets it
            // take the chip's spare width.
            tab.Label = new TextBlock { FontSize = 12.5, MaxWidth = 170, TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center };
            tab.ModeIcon = new FontIcon {
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0)
            };
            // The index is looked up when the button is clicked, not captured here, because
            // reordering and closing change the tab's position.
            var close = Icon("\uE711", "overlay_web_close_tab", (_, _) => CloseTab(_tabs.IndexOf(tab)), 22, 9);
            close.Margin = new Thickness(6, 0, 0, 0);
            tab.Close = close;
            // The favicon stays collapsed until a source is set.
            tab.Favicon = new Image { Width = 16, Height = 16, Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center, Visibility = Visibility.Collapsed };
            tab.Audio = new FontIcon {
                FontFamily = tab.ModeIcon.FontFamily, FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0),
                Visibility = Visibility.Collapsed
            };
            ToolTipService.SetToolTip(tab.Audio, Core.LangExtension.Get("overlay_web_mute"));
            // Marking the press handled keeps it from reaching the chip's `PointerPressed` drag
            // handler.
            tab.Audio.PointerPressed += (_, e) => { ToggleMute(tab); e.Handled = true; };
            var content = new Grid { ColumnSpacing = 2 };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Array order gives the columns: favicon 0, mode 1, label 2 (star), audio 3, close 4.
            UIElement[] kids = [tab.Favicon, tab.ModeIcon, tab.Label, tab.Audio, close];
            for (var i = 0; i < kids.Length; i++) {
                Grid.SetColumn((FrameworkElement)kids[i], i);
                content.Children.Add(kids[i]);
            }
            var radius = lanneren.Services.OverlayWebTheme.Current.Radius;
            tab.Chip = new Border {
                Child = content, Padding = new Thickness(10, 3, 4, 3),
                CornerRadius = new CornerRadius(radius, radius, System.Math.Min(4, radius), System.Math.Min(4, radius)),
                MinHeight = 32, BorderThickness = new Thickness(0, 0, 0, 2)
            };
            // Hover changes the chip's paint and may change overflow, so both are refreshed.
            tab.Chip.PointerEntered += (_, _) => {
                tab.Hover = true;
                PaintChip(tab);
                CheckOverflow();
            };
            tab.Chip.PointerExited += (_, _) => {
                tab.Hover = false;
                PaintChip(tab);
                CheckOverflow();
            };
            // Menu and drag hooks are tied to this card. Because `AdoptTab` calls `BuildChip`
            // again, an adopted tab is rewired to its new owner.
            tab.Chip.ContextFlyout = TabMenu(tab);
            HookDrag(tab);
        }

        private void GiveTab(Tab tab, OverlayWebCard target, bool activate) {
            var i = _tabs.IndexOf(tab);
            // Nothing happens if the tab isn't here, the target is this card, or the target is
            // gone.
            if (i < 0 || ReferenceEquals(target, this) || target._gone) return;
            // Find and fullscreen belong to the page shown on this card, so both are ended before
            // the tab leaves.
            if (IsActive(tab)) {
                CloseFind();
                if (_fullscreen) { _fullscreen = false; PaintChrome(); RaiseFull(); }
            }
            ReleaseLock(tab);
            // The page's view moves with the tab (not retired), so the target hosts and wires it.
            var view = tab.View;
            // The view is only unhooked from this host. It is passed to `AdoptTab`, not dropped.
            if (view != null) _host.Children.Remove(view);
            _tabs.RemoveAt(i);
            _strip.Children.Remove(tab.Chip);
            // Prosby o uprawnienia: tu odpowiada kontrolka, wiec leca do okna-celu
            // (inaczej zostaja u zamknietego okna i strona czaka na nie bez konca).
            foreach (var p in _perms.Where(p => p.Tab == tab).ToList()) {
                _perms.Remove(p);
                target._perms.Add(p);
            }
            foreach (var l in _launches.Where(l => l.Tab == tab).ToList()) {
                _launches.Remove(l);
                target._launches.Add(l);
            }
            // A card is never left without tabs: a blank one is opened, and shown only while
            // awake.
            if (_tabs.Count == 0) {
                _active = -1;
                OpenTab("", false);
                if (!_asleep) Show(0);
            }
            else if (_active == i) {
                _active = -1;
                Show(System.Math.Min(i, _tabs.Count - 1));
            }
            else if (_active > i) _active--;
            PaintPerm();
            FitTabs();
            SaveSession();
            // The target adopts only after this card's lists, indexes and session are consistent.
            target.AdoptTab(tab, view, activate);
        }

        // Przyjmuje karte z innego okna lub nakladki.
        private void AdoptTab(Tab tab, WebView2 view, bool activate) {
            // The old favicon source is read before `BuildChip` replaces the Image, then copied
            // onto the new one.
            var favicon = tab.Favicon?.Source;
            tab.Owner = this;
            BuildChip(tab);
            tab.Favicon.Source = favicon;
            // Pinned tabs go right after the existing pinned block, others at the end. For
            // example, with 2 pinned of 5, a pinned arrival lands at 2 and an unpinned one at 5.
            var at = tab.Pinned ? _tabs.Count(t => t.Pinned) : _tabs.Count;
            _tabs.Insert(at, tab);
            _strip.Children.Insert(at, tab.Chip);
            // An insert at or before the active index pushes the active tab right by one.
            if (_active >= at) _active++;
            if (view != null) {
                // Index 0 places the view first in the host's children, beneath later ones.
                _host.Children.Insert(0, view);
                var core = view.CoreWebView2;
                // `WiredBy.Add` returns false if this card already wired this view, so a tab
                // coming back doesn't get its events attached twice.
                if (core != null && tab.WiredBy.Add(this)) WireEvents(tab, view, core);
            }
            PaintLabel(tab);
            FitTabs();
            if (activate) Show(_tabs.IndexOf(tab));
            else if (view != null) Away(tab, false);
            PaintPerm();
            SaveSession();
        }

        // Puste-nowe karty do smietnika: zostaje co najmniej jedna.
        private void DropEmptyTabs() {
            // Removes tabs with no URL and no view but stops at one tab. For example, 3 blank tabs
            // become 1. It leaves `FitTabs` and `SaveSession` to the caller.
            if (_tabs.Count < 2) return;
            foreach (var t in _tabs.Where(t => t.Url.Length == 0 && t.View == null).ToList()) {
                if (_tabs.Count < 2) return;
                var idx = _tabs.IndexOf(t);
                _tabs.RemoveAt(idx);
                _strip.Children.Remove(t.Chip);
                // Removing the active tab leaves `_active` at -1, so the caller must `Show`
                // something.
                if (_active == idx) _active = -1;
                else if (_active > idx) _active--;
            }
        }

        // ── wspoldzielone karty: okno desktopowe i nakladka web ──────────────────────
        private bool IsShareOverlay => _overlay && _id == "web"
            && lanneren.Services.OverlayWebPrefs.SharedTabs;

        private static OverlayWebCard DeskCard() // pierwsze okno desktopowe (nie prywatne)
            => Open.FirstOrDefault(c => !c._gone && !c._overlay && !c._private);

        private void PullShared() {
            // This runs only on the "web" overlay with sharing on, and only when a desktop card
            // exists.
            if (!IsShareOverlay || DeskCard() is not { } desk) return;
            var deskActive = desk.Active();
            // Only shared tabs with a URL and not in picture-in-picture move.
            var take = desk._tabs.Where(t => t.Shared && t.Url.Length > 0 && !t.Pip)
                        .ToList();
            if (take.Count == 0) return;
            // `OrderBy(!Pinned)` puts pinned tabs first, since false sorts before true, so they
            // arrive in order ahead of the rest.
            foreach (var mine in take.OrderBy(t => !t.Pinned)) desk.GiveTab(mine, this, false);
            // The overlay's blank placeholder is dropped now that real tabs have arrived.
            DropEmptyTabs();
            // The desktop's active tab stays in front if it moved, otherwise the first moved tab
            // does.
            var show = deskActive is not null && take.Contains(deskActive) ? deskActive : take[0];
            // `_active` is cleared because `DropEmptyTabs` may have shifted or cleared it.
            _active = -1;
            Show(_tabs.IndexOf(show));
            lanneren.Core.CrashProbe.Line("OverlayWeb: wspolne karty -> nakladka: " + take.Count);
        }

        private void PushShared() {
            if (!IsShareOverlay || DeskCard() is not { } desk) return;
            var mine = Active();
            var back = _tabs.Where(t => t.Shared && t.Url.Length > 0 && !t.Pip)
                        .ToList();
            if (back.Count == 0) return;
            // This mirrors `PullShared`: shared tabs go back to the desktop card, pinned ones
            // first.
            foreach (var tab in back.OrderBy(t => !t.Pinned)) GiveTab(tab, desk, false);
            desk.DropEmptyTabs();
            // If the overlay's active tab went back, the desktop shows it. Otherwise the desktop's
            // index is only repaired when it is out of range, by showing its last tab.
            if (mine is not null && back.Contains(mine)) {
                desk._active = -1;
                desk.Show(desk._tabs.IndexOf(mine));
            }
            else if (desk._active < 0 || desk._active >= desk._tabs.Count) {
                desk._active = -1;
                desk.Show(desk._tabs.Count - 1);
            }
            lanneren.Core.CrashProbe.Line("OverlayWeb: wspolne karty -> okno: " + back.Count);
        }

        private void HookDrag(Tab tab) {
            var chip = tab.Chip;
            chip.ManipulationMode = ManipulationModes.TranslateX | ManipulationModes.TranslateY;
            chip.PointerPressed += (_, e) => {
                var pos = e.GetCurrentPoint(chip).Position;
                // Presses in the rightmost 34 px (the audio and close icons) or while
                // `PaintedShadow()` is true don't start a drag.
                if (pos.X > chip.ActualWidth - 34 || PaintedShadow())
                    return;
                _drag = tab;
                _dragging = false;
                tab.Owner = this;
                tab.Chip.CapturePointer(e.Pointer); // NIE Manipulation - chip je wtedy zrywal, PointerCaptureLost
            };
            chip.PointerMoved += (_, e) => {
                if (_drag != tab) return;
                var point = e.GetCurrentPoint(_strip).Position;
                // Until the pointer passes 14 px beyond the strip's sides or 30 px above or below
                // it, moves only reorder. Once outside, `_dragging` stays set and moves go to
                // `Detach` with screen coordinates.
                if (!_dragging) {
                    var outside = point.X < -14 || point.X > _strip.ActualWidth + 14 ||
                                  point.Y < -30 || point.Y > _strip.ActualHeight + 30;
                    if (outside) _dragging = true;
                    else {
                        Reorder(tab, point.X);
                        return;
                    }
                }
                if (ScreenPoint(e.GetCurrentPoint(null).Position, out var cx, out var cy))
                    Detach(tab, cx, cy);
            };
            chip.PointerReleased += (_, e) => {
                // A release without this tab's drag only resets state.
                if (_drag != tab) {
                    EndDrag(tab);
                    return;
                }
                var rails = chip.CapturePointer(null);
                var point = e.GetCurrentPoint(null).Position;
                // On release, the tab is detached if it was already dragging or if the pointer
                // ended more than 40 px outside the tabs row.
                if ((_dragging || Outside(point)) && ScreenPoint(point, out var sx, out var sy)) Detach(tab, sx, sy);
                _ = rails;
                EndDrag(tab);
            };
            // Lost capture ends the drag without detaching.
            chip.PointerCaptureLost += (_, _) => EndDrag(tab);
        }

        private void EndDrag(Tab tab) {
            _drag = null;
            _dragging = false;
            tab.Chip.Opacity = 1;
        }

        /// <summary>
        /// The tabs row is treated as 40 px larger on every side before a point counts as outside.
        /// </summary>
        private bool Outside(Point p) =>
            p.Y < -40 || p.Y > _tabsRow.ActualHeight + 40 || p.X < -40 || p.X > _tabsRow.ActualWidth + 40;

        /// <summary>
        /// The target is the number of other chips whose midpoint lies left of x.
        /// </summary>
        private void Reorder(Tab tab, double x) {
            var at = _tabs.IndexOf(tab);
            var target = 0;
            var pinned = _tabs.Count(t => t.Pinned);
            foreach (var other in _tabs) {
                if (ReferenceEquals(other, tab)) continue;
                var transform = other.Chip.TransformToVisual(_strip);
                var origin = transform.TransformPoint(default);
                if (x > origin.X + other.Chip.ActualWidth / 2) target++;
            }
            // Pinned tabs stay within the pinned block and others after it. For example, with 2
            // pinned, an unpinned tab aimed at 1 goes to 2, and a pinned tab aimed at 4 goes to 1.
            target = tab.Pinned ? System.Math.Min(target, pinned - 1) : System.Math.Max(target, pinned);
            var shown = Active();
            // Each step swaps the tab with its neighbour in both `_tabs` and `_strip`, so the two
            // orders stay identical.
            while (target != at) {
                var step = target > at ? 1 : -1;
                var swap = _tabs[at + step];
                _strip.Children.Remove(swap.Chip);
                _strip.Children.Insert(at, swap.Chip);
                _tabs[at] = swap;
                _tabs[at + step] = tab;
                at += step;
            }
            // The shown tab (the dragged one or another that the bubbling moved) keeps _active.
            _active = _tabs.IndexOf(shown);
        }

        private void Detach(Tab tab, int screenX, int screenY, bool intoOther = true, OverlayWebCard forced = null) {
            if (_tabs.IndexOf(tab) < 0) return;
            var cursor = new PointInt { X = screenX, Y = screenY };
            // The target is the forced card if given. Otherwise, when `intoOther` is set, it is
            // another live card whose window contains the cursor.
            var target = forced ?? (intoOther
                ? Open.FirstOrDefault(c => c != this && !c._gone && c.ContainsScreenPoint(cursor.X, cursor.Y))
                : null);
            // The only tab is not pulled out into a new window of its own.
            if (target == null && _tabs.Count == 1) return;
            var mode = tab.Mode;
            if (target != null) {
                GiveTab(tab, target, true);
            } else {
                var id = lanneren.Services.OverlayWebPrefs.NewWindowId(_overlay, Open.Select(c => c.WindowId));
                // The new window's session is seeded with one blank tab in the dragged tab's mode
                // and active index 0, before the window opens at the cursor.
                lanneren.Services.OverlayWebPrefs.SaveSession(id, [("", mode)], 0, 0, null);
                if (_overlay)
                    lanneren.Services.OverlayHudService.OpenWebPane(id, cursor.X, cursor.Y);
                else
                    lanneren.Engine.Windows.WebBrowserWindow.Open(id, cursor.X, cursor.Y);
                // The hand-over runs in the background while the new window loads.
                _ = GiveToNewWindow(tab, id);
            }
        }

        // Wyciagniecie do nowego okna: karta przychodzi, gdy ono wczyta swoja sesje
        // (czeka do 30 × 200 ms, czyli 6 s).
        private async Task GiveToNewWindow(Tab tab, string id) {
            for (var i = 0; i < 30 && lanneren.Services.OverlayWebPrefs.IsIdOpen(id); i++)
                await Task.Delay(200);
            // If the id is still reported open after the wait, the tab stays on this card.
            if (lanneren.Services.OverlayWebPrefs.IsIdOpen(id)) return;
            var cursor = new PointInt();
            // A matching card containing the point is preferred, then any live card with that id.
            var target = Open.FirstOrDefault(c =>
                c != this && c.WindowId == id && !c._gone &&
                c.ContainsScreenPoint(cursor.X, cursor.Y));
            GiveTab(tab, target ?? Open.FirstOrDefault(c => c != this && c.WindowId == id &&
                !c._gone), true);
        }

        private nint OwnHwnd() {
            try {
                // The handle comes from the `XamlRoot` content island's `AppWindowId`. It is zero
                // outside a tree or on any exception.
                return XamlRoot?.ContentIslandEnvironment is null
                    ? System.IntPtr.Zero
                    : Microsoft.UI.Win32Interop.GetWindowFromWindowId(XamlRoot.ContentIslandEnvironment.AppWindowId);
            } catch {
                return System.IntPtr.Zero;
            }
        }

        private bool ContainsScreenPoint(int x, int y) {
            var hwnd = OwnHwnd();
            // Only a visible window counts, and the right and bottom edges are exclusive.
            return hwnd != System.IntPtr.Zero && IsWindowVisible(hwnd) && GetWindowRect(hwnd, out var rect)
                && x >= rect.L && x < rect.R && y >= rect.T && y < rect.B;
        }

        // Punkt w jednostkach DIP (pointer.Position) na wspolrzedne ekranu: ClientToScreen liczy w pikselach fizycznych
        private bool ScreenPoint(Point inWindow, out int x, out int y) {
            x = y = 0;
            var hwnd = OwnHwnd();
            if (hwnd == System.IntPtr.Zero || XamlRoot == null) return false;
            var point = new PointInt();
            // `ClientToScreen` of (0,0) gives the client origin in physical pixels. For example,
            // origin 200,300 with scale 1.5 and DIP point 100,20 yields 350,330.
            if (!ClientToScreen(hwnd, ref point)) return false;
            var scale = XamlRoot.RasterizationScale;
            x = point.X + (int)System.Math.Round(inWindow.X * scale);
            y = point.Y + (int)System.Math.Round(inWindow.Y * scale);
            return true;
        }

        // ── nawigacja ─────────────────────────────────────────────────────────────────

        private void CloseTab(int index) {
            // An out-of-range index, such as `_active` being -1, is ignored.
            if (index < 0 || index >= _tabs.Count) return;
            // `PaintMedia` is queued so it runs after this close has finished.
            _ = base.DispatcherQueue.TryEnqueue(new Microsoft.UI.Dispatching.DispatcherQueueHandler(PaintMedia));
            var tab = _tabs[index];
            // Only tabs with a URL go to the reopen list, which keeps the newest 20 and drops the
            // oldest.
            if (tab.Url.Length > 0) {
                _closed.Add((tab.Url, tab.Mode));
                if (_closed.Count > 20) _closed.RemoveAt(0);
            }
            DropView(tab);
            _tabs.RemoveAt(index);
            _strip.Children.Remove(tab.Chip);
            if (_tabs.Count == 0) {
                _active = -1;
                // Closing the last tab opens a blank active one; `OpenTab` saves the session
                // itself.
                OpenTab("", true);
                return;
            }
            // For example, active 4 closing 2 shows 3; active 2 closing 2 with 3 left shows 2; and
            // active 1 closing 3 stays 1.
            var next = _active > index ? _active - 1
                       : _active == index ? System.Math.Min(index, _tabs.Count - 1) : _active;
            _active = -1;
            Show(next);
            SaveSession();
        }

        private void ReopenTab() {
            if (_closed.Count == 0) return;
            // The newest closed tab is popped, and `AcceptTab` reuses a lone blank tab for it.
            var last = _closed[^1];
            _closed.RemoveAt(_closed.Count - 1);
            AcceptTab(last.Url, last.Mode);
        }

        // ── skroty klawiszowe ────────────────────────────────────────────────────────

        private void Key(string what) {
            // Ten sam skrot dwa razy w ciagu 150 ms liczy sie raz
            var now = System.Environment.TickCount64;
            // Only a repeat of the same shortcut is swallowed. A different key within 150 ms still
            // runs and becomes the new last key.
            if (what == _lastKey && now - _lastKeyAt < 150) return;
            _lastKey = what;
            _lastKeyAt = now;
            switch (what) {
                case "new": NewTab(); break;
                case "reopen": ReopenTab(); break;
                case "private": lanneren.Engine.Windows.WebBrowserWindow.OpenPrivate(); break;
                case "f11": ToggleUserFull(); break;
                case "tabsearch": _tabSearch.Flyout?.ShowAt(_tabSearch); break;
                case "bar": lanneren.Services.OverlayWebPrefs.SetBar(_overlay, !lanneren.Services.OverlayWebPrefs.ShowBar(_overlay)); RefreshAll(); break;
                case "w": CloseTab(_active); break;
                case "l": _address.Focus(FocusState.Programmatic); break;
                case "f": OpenFind(); break;
                case "d": ToggleMark(); break;
                case "h": _list.Flyout?.ShowAt(_list.Visibility == Visibility.Visible ? _list : _more); break;
                case "j": ToggleDownloads(); break;
                case "s": SavePage(); break;
                case "clear": OpenSettingsAt("privacy", () => _privacySection); break;
                // Both wrap around; for example, with 4 tabs, prev from 0 shows 3.
                case "prev": Show((_active - 1 + _tabs.Count) % _tabs.Count); break;
                case "next": Show((_active + 1) % _tabs.Count); break;
                default:
                    if (what.Length == 4 && what.StartsWith("tab", System.StringComparison.Ordinal)
                        && char.IsDigit(what[3])) {
                        // tab1 to tab8 select indexes 0 to 7, and tab9 always selects the last
                        // tab. tab0 gives -1 and is ignored, as is an index past the end.
                        var n = what[3] == '9' ? _tabs.Count - 1 : what[3] - '1';
                        if (n >= 0 && n < _tabs.Count) Show(n);
                    }
                    break;
            }
        }

        // Najwyzej 5 zdarzen na karte w oknie 10 s.
        private static bool AllowBurst(Tab tab) {
            var now = System.DateTime.UtcNow;
            // The window starts at the first call made more than 10 s after `BurstAt`. It does not
            // slide, and rejected calls still count.
            if (now - tab.BurstAt > System.TimeSpan.FromSeconds(10)) { tab.BurstAt = now; tab.Burst = 0; }
            return ++tab.Burst <= 5;
        }

        private void SavePage() {
            try {
                // The null chain skips the call when there is no active tab, view or core. The
                // returned task isn't awaited, so only exceptions thrown synchronously are logged.
                Active()?.View?.CoreWebView2?.ShowSaveAsUIAsync();
            } catch (System.Exception error) { lanneren.Core.CrashProbe.Line("OverlayWeb zapisz strone: " + error.Message); }
        }

        private void Print() {
            try {
                // Opens the browser-style print dialog for the active page, with the same null
                // skipping and logging as `SavePage`.
                Active()?.View?.CoreWebView2?.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
            } catch (System.Exception error) { lanneren.Core.CrashProbe.Line("OverlayWeb print: " + error.Message); }
        }
    }
}
