/*
 * Runs a borderless, always-on-top dock window: a strip of module buttons, four category buttons
 * that each open a "fan" row of their members above the bar, and an optional card showing the
 * current game and its status. Placement flows from PlaceIn to Relayout to Fit, which chooses a
 * button size and whether the card fits, then to Place and QueueClip. PunchIslands turns each
 * visible control into a region of the window and caches its rectangle, and ProjectIslands
 * converts those to the screen rectangles read by the chrome queries. _x equal to int.MinValue
 * means "not placed"; most methods do nothing until Place has run, and SafeDismiss restores that
 * state. A 1.5-second timer polls for the game off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.UI;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Scale;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace lanneren.Engine.Windows
{
    public sealed partial class OverlayMenuBarWindow : AppWindowBase
    {
        public const int BarHeight = 84;
        const int Chrome = 0;
        /// <summary>
        /// CardWidth and CardGap are the extra width Fit reserves for the game card. CardGap is
        /// also the lift above the area bottom in Relayout and the step size in TryFreeSpot.
        /// </summary>
        const int CardWidth = 250;
        const int CardGap = 14;
        const int BarRow = 80;
        const int FrameChrome = 0;
        /// <summary>
        /// FanTop and FanGap, together with TipRow and BarRow, add up to the window height in
        /// WindowHeight.
        /// </summary>
        const int FanTop = 8;
        const int FanGap = 4;
        const int TipRow = 30;
        /// <summary>
        /// Pixels each clip island grows on every side; it is also added to the island's corner
        /// radius.
        /// </summary>
        const int Feather = 2;
        /// <summary>
        /// Fit tries these largest first. The last entry is the fallback when none fits.
        /// </summary>
        static readonly int[] ButtonSizes = { 52, 46, 40 };

        /// <summary>
        /// ApplyModules makes a dock button visible when this returns true for its id and
        /// preference value.
        /// </summary>
        static bool Off(string id, bool on) => Services.OverlayModuleIgnore.Live(id, on);

        /// <summary>
        /// Called with the clicked dock button's Tag.
        /// </summary>
        readonly Action<string> _pick;
        /// <summary>
        /// Called by the close button.
        /// </summary>
        readonly Action _close;
        /// <summary>
        /// Called by the lift arrow.
        /// </summary>
        readonly Action _lift;
        /// <summary>
        /// int.MinValue marks the window as not yet placed. Place sets it and SafeDismiss resets
        /// it.
        /// </summary>
        int _x = int.MinValue, _y;
        /// <summary>
        /// Last size passed to Place. _h is also used to find how much taller the window is than
        /// its content.
        /// </summary>
        int _w, _h;
        /// <summary>
        /// Set by Present and cleared by SafeDismiss. It blocks a second Present and stops
        /// RefreshGame while hidden.
        /// </summary>
        bool _shown;
        /// <summary>
        /// Started in Present and stopped in SafeDismiss. Each tick calls RefreshGame.
        /// </summary>
        readonly DispatcherTimer _gameTick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
        string _gameExe = "";
        /// <summary>
        /// Zero when no game. Fit only tries to fit the game card when this is above 4.
        /// </summary>
        int _gamePid;
        /// <summary>
        /// True while a background probe runs, so ticks never overlap.
        /// </summary>
        bool _gameBusy;
        bool _cardFits;
        /// <summary>
        /// Filled by HookTips: the text drawn in TipBubble for each hooked button.
        /// </summary>
        readonly Dictionary<Button, string> _tips = new();
        /// <summary>
        /// The button whose tip is showing. HideTip ignores any other button.
        /// </summary>
        Button _tipFor;
        /// <summary>
        /// Current button size in pixels, chosen by Fit through SizeButtons.
        /// </summary>
        int _buttonSize = 52;
        /// <summary>
        /// Category whose fan is open, or "" when none.
        /// </summary>
        string _fan = "";
        /// <summary>
        /// Pane highlighted by Reveal even when it is not in _open. Cleared by a dock click, or by
        /// Mark when that pane closes.
        /// </summary>
        string _lit = "";
        /// <summary>
        /// Ids last reported open through Mark. PaintMarks highlights their buttons.
        /// </summary>
        readonly HashSet<string> _open = new(StringComparer.Ordinal);
        /// <summary>
        /// Area passed to PlaceIn. int.MinValue until then, which makes Relayout a no-op.
        /// </summary>
        int _areaX = int.MinValue, _areaY, _areaW, _areaH;

        public OverlayMenuBarWindow(Action<string> pick, Action close, Action lift)
        {
            _pick = pick;
            _close = close;
            _lift = lift;
            InitializeComponent();

            // Icon sizes set here are later overwritten by SizeIn when Fit resizes the buttons.
            DockFps.Content = Icon("overlay/dock-fps.png");
            DockHud.Content = Icon("overlay/dock-hud.png");
            DockLook.Content = Icon("overlay/dock-look.png");
            DockXh.Content = Icon("overlay/dock-xh.png");
            DockSeek.Content = Icon("overlay/dock-seek.png");
            DockThermal.Content = Icon("overlay/dock-limit.png");
            DockManualPro.Content = Icon("overlay/dock-pro.png");
            DockMixer.Content = Icon("overlay/dock-mixer.png");
            DockMusic.Content = Icon("overlay/dock-music.png");
            DockInput.Content = Icon("overlay/dock-input.png");
            DockPins.Content = Icon("overlay/dock-pins.png");
            DockSens.Content = Icon("overlay/dock-sens.png");
            DockOc.Content = Icon("overlay/dock-oc.png");
            DockSet.Content = Icon("overlay/dock-set.png");
            DockClose.Content = Icon("overlay/dock-close.png");
            CatOverlay.Content = Icon("overlay/dock-cat-overlay.png");
            CatAddons.Content = Icon("overlay/dock-cat-addons.png");
            CatOpt.Content = Icon("overlay/dock-cat-opt.png");
            CatSettings.Content = Icon("overlay/dock-set.png");
            // _areaX is still unset, so the Relayout reached from here returns at once. Only
            // visibility and the category buttons change now.
            ApplyModules();

            const string oc = "GPU OC";
            // Set before HookTips, so HookTips picks this text up for DockOc and then clears the
            // system tooltip.
            ToolTipService.SetToolTip(DockOc, oc);
            AutomationProperties.SetName(DockOc, oc);
            HookTips();

            // Re-centres an open fan when the shell changes size.
            Shell.SizeChanged += (_, _) => { if (_fan.Length > 0) AnchorFan(); };
            // Notifies listeners of Laid and keeps a visible lift arrow beside the bar as the bar
            // resizes.
            BarGrid.SizeChanged += (_, _) =>
            {
                Laid?.Invoke();
                if (LiftArrow.Visibility == Visibility.Visible) { PlaceLift(); QueueClip(); }
            };
            PaintMarks();
            UseOverlayIslandChrome();

            if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
            {
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
                presenter.IsAlwaysOnTop = true;
            }
            // Keeps the overlay out of the system's window switchers.
            WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
            // Hidden until Fit finds room for it.
            GameCard.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            _gameTick.Tick += (_, _) => RefreshGame();
        }

        /// <summary>
        /// Pids of 4 or below count as "no game": the card state is cleared and the layout
        /// recomputed once. A new pid triggers a full probe of exe name, title and icon. The same
        /// pid reuses the known exe and only recomputes status. Example: pid 9000 after 0 sets
        /// fresh to true, so the exe and title are read and Relayout runs afterwards.
        /// </summary>
        void RefreshGame()
        {
            if (_gameBusy || !_shown) return;
            int pid = Services.OverlayHudService.GamePid();
            if (pid <= 4)
            {
                if (_gamePid != 0) { _gamePid = 0; Relayout(); }
                return;
            }
            bool fresh = pid != _gamePid;
            string known = _gameExe;
            _gameBusy = true;
            // The probe runs on the thread pool. Its results are copied into locals and applied on
            // the UI thread.
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                string exe = known, title = "";
                bool proOn = false, knownGame = false;
                Services.GameOptKind gameOpt = Services.GameOptKind.Never;
                try
                {
                    if (fresh)
                    {
                        exe = Services.FpsGameProbe.TrySnapshotExeName(pid);
                        string path = ProcessListIconHelper.TryGetProcessPath(pid);
                        title = ReadTitle(path, exe);
                        ProcessListIconHelper.CacheIconFromExeFile(exe, path);
                    }
                    // PRO counts as on when the live target matches either by pid or by exe name,
                    // ignoring case.
                    proOn = Services.FpsGameProbe.TryProTarget(out int livePid, out string liveExe)
                            && (livePid == pid || string.Equals(liveExe, exe, StringComparison.OrdinalIgnoreCase));
                    knownGame = Services.GameOptResolver.TryForExe(exe, out gameOpt);
                }
                catch { }
                // _gameBusy is cleared before the empty-exe check, so the next tick can retry.
                // With an empty exe, _gamePid stays old, and the next tick treats the pid as fresh
                // again.
                UiDispatcher.BeginInvoke(() =>
                {
                    _gameBusy = false;
                    if (exe.Length == 0) return;
                    if (fresh)
                    {
                        _gamePid = pid;
                        _gameExe = exe;
                        GameName.Text = title.Length > 0 ? title : exe;
                        GameIcon.Source = ProcessListIconHelper.ResolveIcon(exe, false);
                        ToolTipService.SetToolTip(GameName, exe + ".exe");
                    }
                    PaintStatus(proOn, knownGame, gameOpt);
                    // Only a new game relayouts, since Fit's card decision depends on _gamePid.
                    if (fresh) Relayout();
                });
            });
        }

        /// <summary>
        /// Tries FileDescription, then ProductName. Returns the first trimmed value of 2 to 40
        /// characters that differs from the exe name, ignoring case. Returns "" for a missing path
        /// or any read error, and the caller then shows the exe name.
        /// </summary>
        static string ReadTitle(string path, string exe)
        {
            try
            {
                if (path.Length == 0 || !System.IO.File.Exists(path)) return "";
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                foreach (string raw in new[] { info.FileDescription, info.ProductName })
                {
                    string t = (raw ?? "").Trim();
                    if (t.Length is > 1 and <= 40 && !t.Equals(exe, StringComparison.OrdinalIgnoreCase))
                        return t;
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Without PRO catalog access the status row is hidden entirely.
        /// </summary>
        void PaintStatus(bool proOn, bool knownGame, Services.GameOptKind gameOpt)
        {
            var app = Application.Current as App;
            if (app == null || !app.HasProCatalogAccess())
            {
                GameStatusRow.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                return;
            }
            GameStatusRow.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            string opt = "";
            // An unknown game keeps the green dot and shows only the PRO text.
            bool ok = true;
            if (knownGame)
            {
                // Example: Stale gives an amber dot and the text "Game optimization is out of
                // date. Exit the game and run it again. PRO is off."
                ok = gameOpt == Services.GameOptKind.Current || gameOpt == Services.GameOptKind.DoneUnknown;
                opt = gameOpt switch
                {
                    Services.GameOptKind.Never => LangExtension.Get("overlay_game_opt_never", "Exit the game and run game optimization."),
                    Services.GameOptKind.Stale => LangExtension.Get("overlay_game_opt_stale", "Game optimization is out of date. Exit the game and run it again."),
                    _ => LangExtension.Get("overlay_game_opt_ok", "Game optimization is done."),
                };
            }
            string pro = proOn ? LangExtension.Get("overlay_game_pro_on", "PRO is on.")
                               : LangExtension.Get("overlay_game_pro_off", "PRO is off.");
            GameStatus.Text = opt.Length == 0 ? pro : opt + " " + pro;
            GameStatusDot.Fill = new SolidColorBrush(ok
                ? Microsoft.UI.ColorHelper.FromArgb(255, 74, 222, 128)
                : Microsoft.UI.ColorHelper.FromArgb(255, 226, 177, 90));
            ToolTipService.SetToolTip(GameCard, GameStatus.Text);
        }

        public void ApplyModules()
        {
            // Look, Hud and Stream are always visible. DockFps and DockSet are not touched here.
            // Every other button follows its module preference filtered through Off.
            DockMusic.Visibility = Off("music", Services.OverlayMusicPrefs.Enabled) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            DockInput.Visibility = Off("input", Services.OverlayInputPrefs.Enabled) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            DockPad.Visibility = Off("pad", Services.OverlayPadPrefs.Enabled) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            DockThermal.Visibility = Off("thermal", Services.OverlayThermalPrefs.Enabled) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            DockPins.Visibility = Off("pins", Services.OverlayPinPrefs.Enabled) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            DockSens.Visibility = Off("sens", Services.OverlayModulePrefs.Sens) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            DockOc.Visibility = Off("oc", Services.OverlayModulePrefs.Oc) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            DockMixer.Visibility = Off("mixer", Services.OverlayModulePrefs.Mixer) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            DockWeb.Visibility = Off("web", Services.OverlayModulePrefs.Web) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            DockManualPro.Visibility = Off("mpro", Services.OverlayManualProPrefs.Enabled) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            DockLook.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            DockHud.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            DockStream.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            DockSeek.Visibility = Off("seek", Services.OverlayModulePrefs.Seek) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            DockXh.Visibility = Off("xh", (Application.Current as App)?.OverlayCrosshair == true) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            // Category buttons are updated first, because an open fan is rebuilt from current
            // visibility. OpenFan then relayouts, so Relayout only runs directly when no fan is
            // open.
            SyncCats();
            if (_fan.Length > 0) OpenFan(_fan); else Relayout();
        }

        void SyncCats()
        {
            // A category shows only if at least one member shows. The groupings must match
            // Members, PaintMarks and Reveal.
            CatAddons.Visibility = Shown(DockSens, DockMixer, DockWeb);
            CatOverlay.Visibility = Shown(DockXh, DockHud, DockMusic, DockInput, DockPad, DockPins);
            CatOpt.Visibility = Shown(DockSeek, DockThermal, DockManualPro, DockOc);
            CatSettings.Visibility = Shown(DockFps, DockLook, DockSet, DockStream);
        }

        static Visibility Shown(params Button[] buttons) =>
            Array.Exists(buttons, button => button.Visibility == Microsoft.UI.Xaml.Visibility.Visible) ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

        /// <summary>
        /// The area is in the same screen pixel coordinates Place uses. The bar sits near its
        /// bottom edge.
        /// </summary>
        public void PlaceIn(int gx, int gy, int gw, int gh)
        {
            _areaX = gx;
            _areaY = gy;
            _areaW = gw;
            _areaH = gh;
            Relayout();
        }

        void Relayout()
        {
            if (_areaX == int.MinValue) return;
            // Example: an area 1920 wide gives cap 1904. With a 600-pixel bar and 52-pixel
            // buttons, width is min(1904, 600 + max(widest fan, 136)).
            int cap = Math.Max(200, _areaW - 16);
            int fitBar = Fit(cap);
            int width = Math.Min(cap, fitBar + Math.Max(WidestFan(), 2 * (_buttonSize + 16)));

            int height = WindowHeight();
            bool center = Services.OverlayWindowPrefs.DockCenter;
            BarGrid.HorizontalAlignment = center ? Microsoft.UI.Xaml.HorizontalAlignment.Center : Microsoft.UI.Xaml.HorizontalAlignment.Left;
            // Only the left margin changes with alignment. The top and bottom margins from the
            // markup are kept.
            BarGrid.Margin = new Microsoft.UI.Xaml.Thickness(center ? 0 : 8, BarGrid.Margin.Top, 0, BarGrid.Margin.Bottom);

            // When centred, the window is centred in the area but kept at least 8 pixels from its
            // left edge.
            int barX = center ? _areaX + Math.Max(8, (_areaW - width) / 2) : _areaX + 8;
            // The window bottom sits CardGap pixels above the area bottom.
            Place(barX, _areaY + _areaH - height - CardGap, width, height);
            QueueClip();
        }

        int WindowHeight()
        {
            // Example: with 52-pixel buttons the height is 30 + (52 + 8 + 4) + 80 = 174.
            int dock = _buttonSize + FanTop + FanGap;
            return OverlayMenuBarWindow.TipRow + dock + BarRow;
        }

        /// <summary>
        /// Counts visible members of each category, wherever they are parented, and returns the
        /// pixel width of the largest fan. Example: six buttons at 52 with gap 8 give 6*52 + 5*8 =
        /// 352.
        /// </summary>
        int WidestFan()
        {
            int most = 0;
            foreach (string cat in new[] { "addons", "overlay", "opt", "settings" })
            {
                int shown = 0;
                foreach (Button b in Members(cat))
                    if (b.Visibility == Microsoft.UI.Xaml.Visibility.Visible) shown++;
                if (shown > most) most = shown;
            }
            if (most == 0) return 0;
            int gap = _buttonSize >= 52 ? 8 : 6;
            return most * _buttonSize + Math.Max(0, most - 1) * gap;
        }

        int Fit(int available)
        {
            // The card is only tried when a game is present. In that case, every size is tried
            // with the card before any size without it.
            bool roomyCard = _gamePid > 4;
            int[] sizes = ButtonSizes;
            int pick = sizes[sizes.Length - 1];
            bool card = false;
            foreach (bool withCard in roomyCard ? new[] { true, false } : new[] { false })
            {
                // Array.Find yields 0 when no size fits, hence the check for a positive result.
                int found = Array.Find(sizes, size => StripWidth(size) + (withCard ? CardWidth + CardGap : 0) <= available);
                if (found > 0)
                {
                    pick = found;
                    card = withCard;
                    break;
                }
            }
            // When nothing fits, the smallest size is used without the card. The returned width is
            // then clamped to available.
            SizeButtons(pick);
            _cardFits = card;
            GameCard.Visibility = card ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            BarGrid.ColumnSpacing = card ? CardGap : 0;
            return Math.Min(available, StripWidth(pick) + (card ? CardWidth + CardGap : 0));
        }

        int StripWidth(int size)
        {
            int width = 0, shown = 0;
            foreach (UIElement child in DockStrip.Children)
                if (child.Visibility == Microsoft.UI.Xaml.Visibility.Visible) { width += child is Button ? size : 5; shown++; }
            return width + Math.Max(0, shown - 1) * (int)DockStrip.Spacing;
        }

        /// <summary>
        /// Glyph and image sizes fall into three tiers keyed on the button size. Buttons in
        /// DockPool are not touched, which is why OpenFan calls this again after moving buttons
        /// into FanStrip.
        /// </summary>
        void SizeButtons(int size)
        {
            _buttonSize = size;
            double glyph = size >= 52 ? 20 : size >= 46 ? 18 : 16;
            double image = size >= 52 ? 32 : size >= 46 ? 28 : 24;
            double gap = size >= 52 ? 8 : 6;
            DockStrip.Spacing = gap;
            FanStrip.Spacing = gap;
            SizeIn(DockStrip, size, glyph, image);
            SizeIn(FanStrip, size, glyph, image);
        }

        static void SizeIn(Panel panel, int size, double glyph, double image)
        {
            foreach (UIElement child in panel.Children)
            {
                if (child is not Button button) continue;
                button.Width = size;
                button.Height = size;
                switch (button.Content)
                {
                    // DockClose's font glyph keeps its own size.
                    case FontIcon icon when button.Name != "DockClose":
                        icon.FontSize = glyph;
                        break;
                    case Image img:
                        img.Width = image;
                        img.Height = image;
                        break;
                }
            }
        }

        public void Mark(ICollection<string> open)
        {
            // A lit pane that was open and is now closed stops being lit. The new set is copied,
            // so the caller's collection is not retained.
            if (_lit.Length > 0 && _open.Contains(_lit) && !open.Contains(_lit)) _lit = "";
            _open.Clear();
            foreach (string id in open) _open.Add(id);
            PaintMarks();
        }

        /// <summary>
        /// A category is highlighted while its fan is open, or while any of its members is open or
        /// lit.
        /// </summary>
        void PaintMarks()
        {
            MarkOne(DockFps, haveId("fps"));
            MarkOne(DockHud, haveId("hud"));
            MarkOne(DockLook, haveId("look"));
            MarkOne(DockXh, haveId("xh"));
            MarkOne(DockSeek, haveId("seek"));
            MarkOne(DockOc, haveId("oc"));
            MarkOne(DockMusic, haveId("music"));
            MarkOne(DockInput, haveId("input"));
            MarkOne(DockPad, haveId("pad"));
            MarkOne(DockThermal, haveId("thermal"));
            MarkOne(DockPins, haveId("pins"));
            MarkOne(DockSens, haveId("sens"));
            MarkOne(DockMixer, haveId("mixer"));
            MarkOne(DockWeb, haveId("web"));
            MarkOne(DockManualPro, haveId("mpro"));
            MarkOne(DockSet, haveId("set"));
            MarkOne(DockStream, haveId("stream"));
            MarkOne(CatAddons, _fan == "addons" || OpenAny("sens", "mixer", "web"));
            MarkOne(CatOverlay, _fan == "overlay" || OpenAny("xh", "hud", "music", "input", "pad", "pins"));
            MarkOne(CatOpt, _fan == "opt" || OpenAny("seek", "thermal", "mpro", "oc"));
            MarkOne(CatSettings, _fan == "settings" || OpenAny("fps", "look", "set", "stream"));
        }

        bool haveId(string id) => _open.Contains(id) || _lit == id;

        bool OpenAny(params string[] ids)
        {
            foreach (string id in ids) if (_open.Contains(id) || _lit == id) return true;
            return false;
        }

        void Close_Click(object sender, RoutedEventArgs e) => _close();

        internal IntPtr Hwnd => WinRT.Interop.WindowNative.GetWindowHandle(this);

        /// <summary>
        /// Does nothing before the first Place, or while already shown. The window is cloaked
        /// before being shown without activation, and RevealWhenPainted is the last window step.
        /// _shown is set first, so the RefreshGame call at the end can run. Failures are swallowed,
        /// and _shown stays true.
        /// </summary>
        public void Present()
        {
            if (_x == int.MinValue) return;
            if (_shown) return;
            _shown = true;
            try
            {
                WindowDwmHelper.SetCloak(this, true);
                ForceClientPaint();
                WindowDwmHelper.PinOverlayNoActivate(this);
                AppWindow.Show(false);
                FreezeChrome();
                WindowDwmHelper.SetNoFrame(this);
                WindowDwmHelper.ExtendFrame(this);
                RevealWhenPainted();
                _gameTick.Start();
                RefreshGame();
            }
            catch { }
        }

        public void Raise()
        {
        }

        internal void KeepTopmost()
        {
            if (_x == int.MinValue) return;
            WindowDwmHelper.SetTopmost(this, true);
        }

        /// <summary>
        /// Shifts the stored position by the delta and reprojects the islands. It does not move the
        /// window; it returns the handle and the new position. Returns false with nothing changed
        /// for a zero delta, an unplaced window or a missing handle.
        /// </summary>
        internal bool TryChase(int dx, int dy, out IntPtr hwnd, out int x, out int y)
        {
            hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            x = 0;
            y = 0;
            if (hwnd == IntPtr.Zero || _x == int.MinValue || (dx == 0 && dy == 0)) return false;
            _x += dx;
            _y += dy;
            x = _x;
            y = _y;
            ProjectIslands();
            return true;
        }

        /// <summary>
        /// Records a position the window reached some other way, so island rectangles stay in
        /// screen coordinates.
        /// </summary>
        internal void NoteMoved(int x, int y)
        {
            if (_x == int.MinValue) return;
            _x = x;
            _y = y;
            ProjectIslands();
        }

        /// <summary>
        /// Like TryChase, but the handle is read after the stored position has been shifted.
        /// </summary>
        internal bool PlanFollow(int dx, int dy, out IntPtr hwnd, out int x, out int y)
        {
            hwnd = IntPtr.Zero;
            x = 0;
            y = 0;
            if ((dx == 0 && dy == 0) || _x == int.MinValue) return false;
            _x += dx;
            _y += dy;
            ProjectIslands();
            hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
            x = _x;
            y = _y;
            return hwnd != IntPtr.Zero;
        }

        public void Place(int x, int y, int w, int h)
        {
            // Skips identical rectangles, so repeated relayouts do not cause a move or raise Laid.
            if (x == _x && y == _y && w == _w && h == _h) return;
            _x = x;
            _y = y;
            _w = w;
            _h = h;
            AppWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(x, y, w, h));
            ProjectIslands();
            Laid?.Invoke();
        }

        public override void SafeDismiss()
        {
            // Resetting both _x and _areaX makes Present, Relayout and the island queries inert
            // until PlaceIn or Place runs again.
            _gameTick.Stop();
            _shown = false;
            _x = int.MinValue;
            _areaX = int.MinValue;
            try { WindowDwmHelper.HideWindow(this); } catch { }
            base.SafeDismiss();
        }

        void Cat_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b) return;
            string cat = b.Tag as string ?? "";
            // Clicking the open category closes its fan. Any other category switches to it.
            if (_fan == cat) CloseFan(); else OpenFan(cat);
        }

        void Dock_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b) return;
            // The tip is hidden first, since the button may move out of view when the fan closes.
            HideTip(b);
            // A button with no string Tag picks "fps".
            string id = b.Tag as string ?? "fps";
            if (_lit.Length > 0) _lit = "";
            // CloseFan only hides the fan. Its buttons stay in FanStrip until the next OpenFan
            // parks them.
            CloseFan();
            _pick(id);
        }

        /// <summary>
        /// Returns fresh arrays of the same groupings used by SyncCats, PaintMarks and Reveal.
        /// Unknown names give an empty array.
        /// </summary>
        Button[] Members(string cat)
        {
            switch (cat)
            {
                case "addons": return new[] { DockSens, DockMixer, DockWeb };
                case "overlay": return new[] { DockXh, DockHud, DockMusic, DockInput, DockPad, DockPins };
                case "opt": return new[] { DockSeek, DockThermal, DockManualPro, DockOc };
                case "settings": return new[] { DockFps, DockLook, DockSet, DockStream };
                default: return Array.Empty<Button>();
            }
        }

        void OpenFan(string cat)
        {
            // Park returns the previous fan's buttons to DockPool before the new members move in.
            Park();
            _fan = cat;
            foreach (Button b in Members(cat))
                if (b.Visibility == Microsoft.UI.Xaml.Visibility.Visible) Move(b, FanStrip);

            // A category with no visible members leaves no fan open and clears its highlight.
            if (FanStrip.Children.Count == 0) { _fan = ""; FanStrip.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed; PaintMarks(); Relayout(); return; }
            // Resizes the buttons just moved into FanStrip to the current size.
            SizeButtons(_buttonSize);
            PaintMarks();
            Relayout();
            // Relayout runs before the strip becomes visible, and AnchorFan last, so the anchor
            // position reflects the new layout.
            FanStrip.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            AnchorFan();
        }

        // centre the fan over its category button
        void AnchorFan()
        {
            Button anchor = _fan switch
            {
                "overlay" => CatOverlay,
                "addons" => CatAddons,
                "opt" => CatOpt,
                "settings" => CatSettings,
                _ => null,
            };
            if (anchor == null) return;

            // Forces a layout so the anchor's position is current. The method returns early if the
            // shell or anchor has not been measured.
            Shell.UpdateLayout();
            double shellW = Shell.ActualWidth;
            if (shellW < 2 || anchor.ActualWidth < 2) return;

            double centerX = anchor.TransformToVisual(Shell).TransformPoint(new global::Windows.Foundation.Point(0, 0)).X + anchor.ActualWidth / 2;
            FanStrip.Measure(new global::Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            // DesiredSize includes the margin, so the margin is removed to get the strip's own
            // width.
            double fanW = FanStrip.DesiredSize.Width - FanStrip.Margin.Left - FanStrip.Margin.Right;
            // Example: anchor centre 300, fan 352, shell 900 gives left = clamp(124, 0, 548) =
            // 124.
            double left = Math.Clamp(centerX - fanW / 2, 0, Math.Max(0, shellW - fanW));

            FanStrip.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;
            FanStrip.Margin = new Microsoft.UI.Xaml.Thickness(left, FanStrip.Margin.Top, 0, FanStrip.Margin.Bottom);
            QueueClip();
        }

        void CloseFan()
        {
            // Nothing to do when no fan is open and the strip is empty.
            if (_fan.Length == 0 && FanStrip.Children.Count == 0) return;
            _fan = "";
            FanStrip.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            PaintMarks();
            // Re-clips at once without a layout pass. PunchIslands skips FanStrip children while
            // the strip is collapsed.
            PunchIslands(false);
        }

        void Park()
        {
            // Works on a copy, because Move changes FanStrip.Children during the loop.
            var held = new List<UIElement>(FanStrip.Children.Count);
            foreach (UIElement c in FanStrip.Children) held.Add(c);
            foreach (UIElement c in held) if (c is Button b) Move(b, DockPool);
        }

        /// <summary>
        /// A XAML element can have only one parent, so the button is removed from its current panel
        /// first. A button already in dest is left alone.
        /// </summary>
        static void Move(Button button, Panel dest)
        {
            if (button.Parent is Panel panel)
            {
                if (panel == dest) return;
                panel.Children.Remove(button);
            }
            dest.Children.Add(button);
        }

        /// <summary>
        /// Hit testing is off, so clicks on the image go to the button.
        /// </summary>
        static Image Icon(string file) => new()
        {
            Width = 32,
            Height = 32,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            IsHitTestVisible = false,
            Source = EmbeddedAssets.GetBitmap(file, 64),
        };

        /// <summary>
        /// Maps a pane id to its category, lights that pane, and opens the category's fan if it is
        /// not already open. Unknown ids are ignored.
        /// </summary>
        public void Reveal(string pane)
        {
            string cat = pane switch
            {
                "sens" or "mixer" or "web" => "addons",
                "xh" or "hud" or "music" or "input" or "pad" or "pins" => "overlay",
                "seek" or "thermal" or "mpro" or "oc" => "opt",
                "fps" or "look" or "set" or "stream" => "settings",
                _ => "",
            };
            if (cat.Length == 0) return;
            _lit = pane;
            if (_fan != cat) OpenFan(cat);
            else PaintMarks();
        }

        static void MarkOne(Button button, bool selected)
        {
            ResourceDictionary resources = Application.Current.Resources;
            // Selected buttons get the accent brushes and a 2-pixel border. Others get the card
            // and line brushes with no border.
            button.Background = (Brush)resources[selected ? "SwAccSoftBrush" : "SwCardHiBrush"];
            button.BorderBrush = (Brush)resources[selected ? "SwAccBrush" : "SwLineBrush"];
            button.BorderThickness = new Microsoft.UI.Xaml.Thickness(selected ? 2 : 0);
        }

        // Park every button's tooltip and draw our own copy of its text
        // while the pointer is over it.
        void HookTips()
        {
            foreach (Button b in new[]
                     {
                         CatAddons, CatOverlay, CatOpt, CatSettings, DockClose, LiftArrow,
                         DockFps, DockHud, DockLook, DockSet, DockStream, DockXh, DockSeek,
                         DockMusic, DockInput, DockPad, DockThermal, DockPins, DockSens,
                         DockManualPro, DockMixer, DockWeb, DockOc,
                     })
            {
                // Text comes from a string tooltip, or else from the automation name. The system
                // tooltip is cleared even when there is no text, and such buttons get no handlers.
                string text = ToolTipService.GetToolTip(b) as string
                              ?? AutomationProperties.GetName(b) ?? "";
                ToolTipService.SetToolTip(b, null);
                if (text.Length == 0) continue;
                _tips[b] = text;
                b.PointerEntered += (_, _) => ShowTip(b);
                b.PointerExited += (_, _) => HideTip(b);
                b.PointerCanceled += (_, _) => HideTip(b);
            }
        }

        void ShowTip(Button button)
        {
            // Skips buttons without text or not yet laid out.
            if (!_tips.TryGetValue(button, out string text) || button.ActualWidth < 2) return;
            _tipFor = button;
            TipText.Text = text;
            TipBubble.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            TipBubble.Measure(new global::Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            double bw = TipBubble.DesiredSize.Width, bh = TipBubble.DesiredSize.Height;
            global::Windows.Foundation.Point at = button.TransformToVisual(Shell).TransformPoint(new global::Windows.Foundation.Point(0, 0));
            // The bubble is centred over the button and clamped inside the shell. It sits 6 pixels
            // above the button, or 4 pixels above an open fan when the button is in the bar, so it
            // never covers the fan.
            double left = Math.Clamp(at.X + (button.ActualWidth - bw) / 2, 0, Math.Max(0, Shell.ActualWidth - bw));
            double top = at.Y - bh - 6;
            if (FanStrip.Visibility == Microsoft.UI.Xaml.Visibility.Visible && button.Parent != FanStrip && FanStrip.ActualHeight > 1)
                top = FanStrip.TransformToVisual(Shell).TransformPoint(new global::Windows.Foundation.Point(0, 0)).Y - bh - 4;
            top = Math.Max(0, top);
            Canvas.SetLeft(TipBubble, left);
            Canvas.SetTop(TipBubble, top);
            // The tip lies outside the normal islands, so the region is rebuilt to include it.
            QueueClip();
        }

        void HideTip(Button button)
        {
            if (_tipFor != button) return;
            _tipFor = null;
            TipBubble.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            QueueClip();
        }

        void Lift_Click(object sender, RoutedEventArgs e) => _lift();

        public void ShowLift(bool on)
        {
            Microsoft.UI.Xaml.Visibility v = on ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
            // No-op when the visibility is unchanged.
            if (LiftArrow.Visibility == v) return;
            LiftArrow.Visibility = v;
            if (on)
            {
                MarkOne(LiftArrow, false);
                PlaceLift();
            }
            QueueClip();
        }

        /// <summary>
        /// LiftShift.X is an offset from the shell's horizontal centre. It puts the arrow's centre
        /// one strip spacing plus half a button to the right of the bar's right edge.
        /// </summary>
        void PlaceLift()
        {
            LiftArrow.Width = _buttonSize;
            LiftArrow.Height = _buttonSize;
            double barLeft = BarGrid.TransformToVisual(Shell).TransformPoint(new global::Windows.Foundation.Point(0, 0)).X;
            LiftShift.X = barLeft + BarGrid.ActualWidth + DockStrip.Spacing + _buttonSize / 2.0 - Shell.ActualWidth / 2.0;
        }

        /// <summary>
        /// Raised after Place moves the window and whenever BarGrid changes size.
        /// </summary>
        internal event Action Laid;

        // Bounds of the bar card only (buttons, no tip/fan/lift).
        internal bool TryBarRect(out int x, out int y, out int w, out int h)
        {
            x = y = w = h = 0;
            if (_x == int.MinValue || BarGrid.ActualWidth < 2 || BarGrid.XamlRoot == null)
                return false;
            // Converts the bar's position from view units to pixels and adds the window origin.
            // Example: scale 1.5 with the bar at 10,20 gives _x+15 and _y+30.
            double scale = BarGrid.XamlRoot.RasterizationScale;
            global::Windows.Foundation.Point p = BarGrid.TransformToVisual(null).TransformPoint(default);
            x = _x + (int)Math.Round(p.X * scale);
            y = _y + (int)Math.Round(p.Y * scale);
            w = (int)Math.Round(BarGrid.ActualWidth * scale);
            h = (int)Math.Round(BarGrid.ActualHeight * scale);
            return true;
        }

        /// <summary>
        /// Bounding box of all projected islands, in screen pixels. The tip bubble is never among
        /// them.
        /// </summary>
        public bool TryChromeBounds(out int x, out int y, out int w, out int h)
        {
            x = y = w = h = 0;
            if (_islands.Count == 0) return false;
            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            foreach ((int ix, int iy, int iw, int ih) in _islands)
            {
                minX = Math.Min(minX, ix);
                minY = Math.Min(minY, iy);
                maxX = Math.Max(maxX, ix + iw);
                maxY = Math.Max(maxY, iy + ih);
            }
            x = minX;
            y = minY;
            w = maxX - minX;
            h = maxY - minY;
            return w > 0 && h > 0;
        }

        /// <summary>
        /// An overlap counts only when it is at least 8 pixels in both directions, so touching
        /// edges and thin slivers are ignored. Example: boxes sharing a 5-pixel strip do not
        /// overlap.
        /// </summary>
        public bool OverlapsChrome(int x, int y, int w, int h)
        {
            foreach ((int ix, int iy, int iw, int ih) in _islands)
            {
                int ar = Math.Max(x, ix), at = Math.Max(y, iy);
                int ox = Math.Min(x + w, ix + iw) - ar;
                int oy = Math.Min(y + h, iy + ih) - at;
                if (ox >= 8 && oy >= 8) return true;
            }
            return false;
        }

        // Pick a box clear of the bar beside where it sits; false = stay put.
        public bool TryFreeSpot(int w, int h, int gx, int gy, int gw, int gh, int curX, int curY, int step, out int x, out int y)
        {
            x = curX;
            y = curY;
            if (_islands.Count == 0 || w <= 0 || h <= 0) return false;
            int topY = int.MaxValue, leftX = int.MaxValue, rightEdge = int.MinValue;
            foreach ((int ix, int iy, int iw, _) in _islands)
            {
                topY = Math.Min(topY, iy);
                leftX = Math.Min(leftX, ix);
                rightEdge = Math.Max(rightEdge, ix + iw);
            }
            // Example: step 0 gives a gap of 8 and step 2 gives 8 + 28 = 36, so successive boxes
            // spread further out.
            int gap = 8 + step * CardGap;
            // Tries in order: above the topmost island, right of the rightmost island, left of the
            // leftmost island, then at the top of the area. Each candidate must stay inside the
            // area and clear the chrome.
            x = Math.Clamp(curX, gx, Math.Max(gx, gx + gw - w));
            y = topY - h - gap;
            if (y >= gy && !OverlapsChrome(x, y, w, h)) return true;
            y = Math.Clamp(curY, gy, Math.Max(gy, gy + gh - h));
            x = rightEdge + gap;
            if (x + w <= gx + gw && !OverlapsChrome(x, y, w, h)) return true;
            x = leftX - w - gap;
            if (x >= gx && !OverlapsChrome(x, y, w, h)) return true;
            x = Math.Clamp(curX, gx, Math.Max(gx, gx + gw - w));
            y = gy + gap;
            return y + h <= gy + gh && !OverlapsChrome(x, y, w, h);
        }

        /// <summary>
        /// Bounds the menu by the area from PlaceIn.
        /// </summary>
        public void ShowFlyout(Microsoft.UI.Xaml.Controls.MenuFlyout flyout, int screenX, int screenY)
            => ShowFlyout(flyout, screenX, screenY, _areaX, _areaY, _areaW, _areaH);

        public void ShowFlyout(Microsoft.UI.Xaml.Controls.MenuFlyout flyout, int screenX, int screenY,
                               int boundX, int boundY, int boundW, int boundH)
        {
            if (_x == int.MinValue || flyout == null) return;
            double scale = 1;
            try { scale = WindowScalingHelper.GetWindowDpiScale(this); }
            catch { }

            double menuH = EstimateMenuHeight(flyout) * scale;
            double menuW = EstimateMenuWidth(flyout) * scale;

            // Without usable bounds the limits are half of int's range, so the later additions and
            // subtractions cannot overflow.
            bool boundable = boundX != int.MinValue && boundW > 0 && boundH > 0;
            int top = boundable ? boundY : int.MinValue / 2;
            int bottom = boundable ? boundY + boundH : int.MaxValue / 2;
            int left = boundable ? boundX : int.MinValue / 2;
            int right = boundable ? boundX + boundW : int.MaxValue / 2;

            int menuWpx = (int)Math.Ceiling(menuW);
            int menuHpx = (int)Math.Ceiling(menuH);
            // The menu opens right of and below the point when it fits, and is flipped otherwise.
            // It is then clamped inside the bounds.
            int x = right - screenX >= menuWpx ? screenX : screenX - menuWpx;
            int y = bottom - screenY >= menuHpx ? screenY : screenY - menuHpx;
            x = Math.Clamp(x, left, Math.Max(left, right - menuWpx));
            y = Math.Clamp(y, top, Math.Max(top, bottom - menuHpx));

            // Converts to view units relative to the window. The window's extra height over Shell
            // is subtracted, the same offset PunchIslands applies. Example: _h 300 at scale 1.5 is
            // 200, and with Shell 174 the point moves up 26.
            double barY = (y - _y) / scale;
            if (Shell.ActualHeight > 1 && _h > 0)
                barY -= Math.Max(0, _h / scale - Shell.ActualHeight);

            flyout.ShouldConstrainToRootBounds = false;
            flyout.ShowAt(Shell, new Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowOptions
            {
                Position = new global::Windows.Foundation.Point((x - _x) / scale, barY),
                Placement = Microsoft.UI.Xaml.Controls.Primitives.FlyoutPlacementMode.BottomEdgeAlignedLeft,
                ShowMode = Microsoft.UI.Xaml.Controls.Primitives.FlyoutShowMode.Standard,
            });
        }

        static double EstimateMenuWidth(Microsoft.UI.Xaml.Controls.MenuFlyout flyout)
        {
            int longest = 0;
            foreach (Microsoft.UI.Xaml.Controls.MenuFlyoutItemBase item in flyout.Items)
                if (item is Microsoft.UI.Xaml.Controls.MenuFlyoutItem mi && mi.Text != null)
                    longest = Math.Max(longest, mi.Text.Length);
            // Fixed chrome of 96 plus 6.8 per character of the longest item, clamped to 200..440.
            // Example: 30 characters give 300.
            return Math.Clamp(28 + 32 + 24 + longest * 6.8 + 12, 200, 440);
        }

        static double EstimateMenuHeight(Microsoft.UI.Xaml.Controls.MenuFlyout flyout)
        {
            // 12 of padding, plus 32 per item and 9 per separator. Example: four items and one
            // separator give 149.
            double h = 12;
            foreach (var item in flyout.Items)
                h += item is Microsoft.UI.Xaml.Controls.MenuFlyoutSeparator ? (double)9 : 32;
            return h;
        }

        /// <summary>
        /// Low priority lets pending layout settle first, and PunchIslands(true) forces one anyway.
        /// </summary>
        void QueueClip() => DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => PunchIslands(true));

        // Every visible, laid-out control becomes its own island of the window region.
        void PunchIslands(bool layout)
        {
            if (Content is not FrameworkElement root || _x == int.MinValue) return;
            if (layout) root.UpdateLayout();
            double scale = 1;
            try { scale = WindowScalingHelper.GetWindowDpiScale(this); } catch { }
            // When the window is taller than its content, the content is shifted down by the
            // difference so island rectangles line up in pixels.
            double offsetY = scale > 0 && root.ActualHeight > 1 && _h > 0
                ? Math.Max(0, _h / scale - root.ActualHeight)
                : 0;
            var islands = new List<WindowDwmHelper.Island>();
            _clientIslands.Clear();

            void Add(FrameworkElement el)
            {
                if (el.Visibility != Microsoft.UI.Xaml.Visibility.Visible || el.ActualWidth < 2 || el.ActualHeight < 2) return;
                global::Windows.Foundation.Rect r = el.TransformToVisual(root).TransformBounds(
                    new global::Windows.Foundation.Rect(0, 0, el.ActualWidth, el.ActualHeight));
                int px = (int)Math.Round(r.X * scale), py = (int)Math.Round((offsetY + r.Y) * scale);
                int pw = (int)Math.Round(r.Width * scale), ph = (int)Math.Round(r.Height * scale);
                // Corner radius comes from a Control or Border's top-left corner, or 8 otherwise.
                // It is scaled, at least Feather, and then grown by Feather.
                double radius = el is Control c ? c.CornerRadius.TopLeft
                    : el is Border b ? b.CornerRadius.TopLeft : 8;
                islands.Add(new WindowDwmHelper.Island(px - Feather, py - Feather, pw + 2 * Feather, ph + 2 * Feather, Math.Max(Feather, (int)Math.Round(radius * scale)) + Feather));
                // The cached rectangle is the unfeathered one.
                _clientIslands.Add((px, py, pw, ph));
            }

            Add(GameCard);
            Add(LiftArrow);
            foreach (UIElement child in DockStrip.Children)
                if (child is FrameworkElement button) Add(button);
            foreach (UIElement child in FanStrip.Children)
            {
                // A collapsed fan contributes nothing, even though its buttons may still be
                // parented there.
                if (FanStrip.Visibility != Microsoft.UI.Xaml.Visibility.Visible) break;
                if (child is FrameworkElement button) Add(button);
            }
            int mainCount = _clientIslands.Count;
            Add(TipBubble);
            // The tip bubble is part of the clip, but its rectangle is dropped from the cache so
            // chrome queries ignore it.
            if (_clientIslands.Count > mainCount) _clientIslands.RemoveRange(mainCount, _clientIslands.Count - mainCount);
            ProjectIslands();
            // An empty list leaves the current clip in place.
            if (islands.Count > 0) WindowDwmHelper.ClipIslands(this, islands);
        }

        // client offset -> live screen rects, tracks the window through a move
        readonly List<(int, int, int, int)> _clientIslands = new();
        /// <summary>
        /// Screen-space copies of _clientIslands, rebuilt by ProjectIslands and read by the chrome
        /// queries.
        /// </summary>
        readonly List<(int, int, int, int)> _islands = new();

        void ProjectIslands()
        {
            _islands.Clear();
            // An unplaced window has no islands, so TryChromeBounds and TryFreeSpot return false.
            if (_x == int.MinValue) return;
            foreach ((int cx, int cy, int cw, int ch) in _clientIslands)
                _islands.Add((_x + cx, _y + cy, cw, ch));
        }
    }
}
