using Microsoft.Win32;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Scripts.SystemOpt;
using lanneren.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.UI;
using RefreshRateFlow = lanneren.Services.RefreshRateFlow;

namespace lanneren.Views
{
    // One page per attached display: position tabs -> hero card -> picture sections ->
    // information. A layout gallery shows the display arrangement.
    public sealed partial class MonitorsView : UserControl
    {
        // ================== layout gallery ==================

        // A click without movement selects that display's page; a drag settles the tile.
        private void FinishDrag(Border box)
        {
            // Only settle the tile that actually owns this drag.
            if (_dragGdi == null || (box.Tag as string) is not string gdi || gdi != _dragGdi)
            {
                return;
            }

            // Clear the drag owner before any work so that a throw below cannot leave a drag stuck
            // open.
            _dragGdi = null;
            try
            {
                // No movement means a click: switch pages instead of snapping.
                if (!_dragMoved)
                {
                    var hit = _monitors.FirstOrDefault(m => m.GdiName == gdi);
                    if (hit != null && hit.Key != _selected) { _selected = hit.Key; ClearMessages(); Render(); }
                    return;
                }

                var snapped = Snap(gdi, _layoutPos[gdi]);
                // A null from Snap (no valid spot) puts the tile back where the drag began.
                var applied = snapped ?? _dragFrom;   // no settle -> back where it started
                _layoutPos[gdi] = applied;

                // The layout is dirty if any tile moved from its reported position or the chosen
                // primary differs from the current one.
                _layoutDirty = _screens.Any(s => _layoutPos[s.Gdi] != (s.X, s.Y))
                    || !string.Equals(_layoutPrimary,
                        _screens.FirstOrDefault(s => s.Primary)?.Gdi, StringComparison.OrdinalIgnoreCase);

                RenderLayout();
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("Monitors layout drag", ex);
                // On failure the tile returns to its drag start so the gallery never shows a
                // half-applied position.
                _layoutPos[gdi] = _dragFrom;
                RenderLayout();
            }
        }
        private (int x, int y)? Snap(string gdi, (int x, int y) want)
        {
            var d = _screens.First(s => s.Gdi == gdi);
            var anchors = _screens.Where(s => s.Gdi != gdi).ToList();
            // With no other display the dragged one becomes the only screen and is placed at the
            // desktop origin.
            if (anchors.Count == 0) return (0, 0);                     // lone display → origin

            int w = d.Width, h = d.Height;
            // Snap tolerance is the same size whatever the zoom (~12 canvas px).
            int tol = (int)Math.Round(12 / Math.Max(_layoutScale, 1e-4));

            // The old spot is added first so it is always tested, but it wins only if no closer
            // valid candidate exists.
            var cands = new List<(int x, int y)> { _dragFrom };        // the OLD spot always qualifies
            foreach (var a in anchors)
            {
                var (ax, ay) = _layoutPos[a.Gdi];
                int right = ax + a.Width, bottom = ay + a.Height;
                // Keep at least an eighth of the shorter side in contact so the edge
                // stays shared while sliding along it.
                int over = Math.Max(1, Math.Min(h, a.Height) / 8);
                // Same rule on the horizontal axis for the top and bottom edges, using the shorter
                // width.
                int sliv = Math.Max(1, Math.Min(w, a.Width) / 8);
                // Vertical slide range for the left and right edges: the tile may slide until only
                // "over" pixels of its height still face the anchor. Example: a 1080-high tile
                // beside a 1440-high anchor at y=0 gives over=135, so y runs from -945 to 1305.
                int lo = ay - h + over, hi = bottom - over;
                // Slide along the four edges, snapping to start, end and centre alignment.
                int yLeft   = AlignSnap(Math.Clamp(want.y, lo, hi), new[] { ay, bottom - h, ay + (a.Height - h) / 2 }, tol);
                int xOnBash = AlignSnap(Math.Clamp(want.x, ax - w + sliv, right - sliv),
                              new[] { ax, right - w, ax + (a.Width - w) / 2 }, tol);
                cands.Add((right, yLeft));                 // on its right edge
                cands.Add((ax - w, yLeft));                // on its left edge
                cands.Add((xOnBash, bottom));              // beneath it
                cands.Add((xOnBash, ay - h));              // above it
            }
            // Nearest candidate that overlaps nothing and keeps every display connected
            // wins (the old spot wins ties, so a failed drop reverts).
            foreach (var c in cands.OrderBy(c =>
            {
                // Squared distance in long so that large desktop coordinates cannot overflow int.
                long dx = c.x - want.x, dy = c.y - want.y;
                return dx * dx + dy * dy;
            }))
            {
                {
                    // A candidate is rejected if it overlaps any other tile or leaves a display
                    // with no shared edge; the dictionary copy tests connectivity without touching
                    // the live positions.
                    if (!_screens.Any(s => s.Gdi != gdi && Overlaps(c.x, c.y, w, h,
                            _layoutPos[s.Gdi].X, _layoutPos[s.Gdi].Y, s.Width, s.Height))
                        && Connected(new Dictionary<string, (int, int)>(_layoutPos, StringComparer.OrdinalIgnoreCase) { [gdi] = c }))
                        return c;
                }
            }
            // Only reached when even the old spot fails the tests; the caller then restores the
            // drag start position.
            return null;
        }
        /// <summary> First alignment line within tolerance; else the raw value (free placement). </summary>
        private static int AlignSnap(int value, int[] lines, int threshold)
        {
            foreach (var l in lines) if (Math.Abs(value - l) <= threshold) return l;
            return value;
        }
        private static bool Overlaps(int ax, int ay, int aw, int ah, int bx, int by, int bw, int bh) =>
            ax < bx + bw && bx < ax + aw && ay < by + bh && by < ay + ah;
        // Flush contact needs a shared edge of real length. (A single point where two
        // corners touch is not a connection.)
        private static bool Touches(int ax, int ay, int aw, int ah, int bx, int by, int bw, int bh)
        {
            // A side contact needs equal x edges and a positive vertical overlap; a zero overlap
            // (corners only) does not count.
            bool side = (ax + aw == bx || bx + bw == ax) && Math.Min(ay + ah, by + bh) - Math.Max(ay, by) > 0;
            bool flat = (ay + ah == by || by + bh == ay) && Math.Min(ax + aw, bx + bw) - Math.Max(ax, bx) > 0;
            return side || flat;
        }

        private bool Connected(Dictionary<string, (int x, int y)> pos)
        {
            // Zero or one display is trivially connected.
            if (_screens.Count <= 1) return true;
            // Breadth-first search from the first screen over shared edges; connected only when
            // every screen is reached.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { _screens[0].Gdi };
            var q = new Queue<DisplayTopology.Screen>();
            q.Enqueue(_screens[0]);
            while (q.Count > 0)
            {
                var s = q.Dequeue();
                var (x, y) = pos[s.Gdi];
                foreach (var o in _screens)
                {
                    if (seen.Contains(o.Gdi)) continue;
                    var (ox, oy) = pos[o.Gdi];
                    if (Touches(x, y, s.Width, s.Height, ox, oy, o.Width, o.Height))
                    {
                        seen.Add(o.Gdi);
                        q.Enqueue(o);
                    }
                }
            }
            // Counts names case-insensitively, matching the keys used in _layoutPos.
            return seen.Count == _screens.Count;
        }

        // Rebuild the gallery when the width changed by 24px or more and no drag is running.
        private void LayoutSizeChanged(double width)
        {
            // Skip the rebuild during a drag, since rebuilding would drop the tile being moved.
            // Changes under 24px are ignored to avoid rebuilding on every small resize.
            if (_screens.Count == 0 || _dragGdi != null || Math.Abs(width - _layoutWidth) < 24) return;
            RenderLayout();
        }

        private List<DisplayTopology.Screen> _screens = new List<DisplayTopology.Screen>();
        // gdi → top-left in desktop pixels
        private readonly Dictionary<string, (int X, int Y)> _layoutPos = new(StringComparer.OrdinalIgnoreCase);
        private double _layoutScale = 1;                 // desktop pixels → canvas pixels
        private List<DisplayMonitors.MonitorInfo> _monitors = new List<DisplayMonitors.MonitorInfo>();   // one per attached display
        private readonly List<AutoHeightUniformGrid> _tileGrids = new List<AutoHeightUniformGrid>();

        public MonitorsView()
        {
            this.InitializeComponent();
            Loaded += (_, _) =>
            {
                // ??= keeps a single watcher when Loaded fires again; a watcher failure is logged
                // but the page still loads.
                try { _displayWatch ??= RefreshRateFlow.WatchDisplayChanges(DispatcherQueue, () => _ = RefreshAsync()); }
                catch (Exception watchEx) { CrashProbe.Fail("Monitors watch", watchEx); }
                _ = RefreshAsync();
            };
            // Dispose the watcher on unload so display changes stop calling into a page that is no
            // longer shown.
            Unloaded += (_, _) => { _displayWatch?.Dispose(); _displayWatch = null; };
            RegisterPropertyChangedCallback(VisibilityProperty, (_, _) =>
            {   // a cached Monitors tab is re-read when shown again
                // IsLoaded is checked so a visibility change before load does not start a refresh;
                // Loaded runs the first refresh.
                if (Visibility == Visibility.Visible && IsLoaded) _ = RefreshAsync();
            });
        }

#if MONITORSVIEW_PROBE_GENERATION // stays out: another generation of the refresh (RefreshRateFlow.Timed/Probe, DisplayTopology.ProbeLayout, _displayTopology, _topoChoices, PatchModeFromTopology); MonitorsView.ReadAndRun ReadAsync reads the built DisplayMonitors/DisplayTopology (see MonitorsView.Members)
        /// <summary>
        /// Re-reads the attached displays and their layout, keeps the selected page by
        /// device name, then redraws.
        /// </summary>
        private async Task RefreshAsync()
        {
            try
            {
                // Read monitors and layout in parallel, each with its own time limit.
                var bounds = RefreshRateFlow.Timed("monitors.refresh", "refresh-monitors",
                    () => RefreshRateFlow.Probe.Read(), TimeSpan.FromSeconds(8));
                var layout = Task.Run(() => RefreshRateFlow.Timed("monitors.refresh", "layout-only",
                    () => DisplayTopology.ProbeLayout(), TimeSpan.FromSeconds(6)));
                await Task.WhenAll(bounds, layout);
                // If either read did not finish successfully, the current data stays as it is.
                if (!bounds.IsCompletedSuccessfully || !layout.IsCompletedSuccessfully) return;
                var monitors = bounds.Result;
                _displayTopology = layout.Result.ByGdi;
                // An empty result is replaced with one default entry so the tabs and page always
                // have something to show.
                if (monitors.Count == 0) monitors = new List<DisplayMonitors.MonitorInfo> { new DisplayMonitors.MonitorInfo() };
                // The selection is remembered by device name before the list is replaced, because
                // keys may change between reads.
                var selectedDevice = _monitors.FirstOrDefault(m => m.Key == _selected)?.Name;
                _monitors = monitors;
                foreach (var m in _monitors.Where(m => m.IsReal)) PatchModeFromTopology(m);
                if (selectedDevice != null)
                    _selected = _monitors.FirstOrDefault(m => m.Name == selectedDevice)?.Key;
                // Drop topology choices for displays that are no longer attached. ToList is needed
                // because the dictionary is changed inside the loop.
                foreach (var g in _topoChoices.Keys.Where(k => _monitors.All(m => m.GdiName != k)).ToList())
                    _topoChoices.Remove(g);
                Render();
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("Monitors refresh", ex);
                ShowError(LangExtension.Get("mon_err_read", "Could not read monitors"),
                          RefreshRateFlow.ExceptionText(ex));
            }
        }
#endif

        /// <summary> Shows the error bar with a title and details and hides the info bar. </summary>
        private void ShowError(string title, string details)
        {
            ErrorTitle.Text = title;
            ErrorText.Text = details;
            ErrorBar.Visibility = Visibility.Visible;
            InfoBar.Visibility = Visibility.Collapsed;
        }

        /// <summary> Shows the info bar for non-alarming output. </summary>
        private void ShowInfo(string text)
        {
            InfoText.Text = text;
            InfoBar.Visibility = Visibility.Visible;
        }

        // ================== page ==================

        /// <summary> Hides both message bars. </summary>
        private void ClearMessages()
        {
            ErrorBar.Visibility = Visibility.Collapsed;
            InfoBar.Visibility = Visibility.Collapsed;
        }

        private void ErrorClose_Click(object sender, RoutedEventArgs e) => ErrorBar.Visibility = Visibility.Collapsed;

#if MONITORSVIEW_OLDER_COPY // stays out: MonitorsView.ReadAndRun holds the fuller copy
        private async Task RunAsync(string what, Func<Task<RefreshRateFlow.Result>> action)
        {
            try { await action(); }
            catch (Exception ex) { ShowError(what, RefreshRateFlow.ExceptionText(ex)); }
            // Refresh whether the action worked or failed, so the page always shows the current
            // state.
            await RefreshAsync();     // the page must reflect the new state
        }
#endif

        /// <summary> Rebuilds the tabs, the selected page and the layout gallery. </summary>
        private void Render()
        {
            try
            {
                // If the selected display is gone, select the first one, or none if the list is
                // empty.
                if (_selected == null || _monitors.All(m => m.Key != _selected))
                    _selected = _monitors.FirstOrDefault()?.Key;
                RenderTabs();
                RenderPage();
                RenderLayout();
            }
            catch (Exception ex)
            {
                CrashProbe.Fail("Monitors render", ex);
                ShowError(LangExtension.Get("mon_err_read", "Could not read monitors"),
                          RefreshRateFlow.ExceptionText(ex));
            }
        }

        // ================== tabs ==================

        private void RenderTabs()
        {
            // _syncing stops the Checked handlers from acting while IsChecked is set during the
            // rebuild.
            _syncing = true;
            try
            {
                MonitorTabs.Children.Clear();
                foreach (var m in _monitors)
                {
                    var body = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                    body.Children.Add(new TextBlock { Text = m.Name, VerticalAlignment = VerticalAlignment.Center });
                    if (m.BelowMax || m.BelowNative)
                        body.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
                        {
                            Width = 7, Height = 7, Fill = SwUi.Brush("SwWarnBrush"),
                            VerticalAlignment = VerticalAlignment.Center,
                        });
                    if (m.IsClone)
                        body.Children.Add(new FontIcon
                        {
                            Glyph = "\uE8C8", FontSize = 11, Foreground = SwUi.Brush("SwMutedBrush"),
                            VerticalAlignment = VerticalAlignment.Center,
                        });
                    var tab = new RadioButton
                    {
                        GroupName = "MonitorTabs",
                        Style = Application.Current.Resources["SwSeg"] as Style,
                        Margin = new Thickness(0, 0, 2, 2),
                        Content = body,
                        Tag = m.Key,
                        IsChecked = m.Key == _selected,
                    };
                    AutomationProperties.SetAutomationId(tab, "MonTab_" + DeviceId(m));
                    AutomationProperties.SetName(tab, m.Name);
                    tab.Checked += (s, _) =>
                    {
                        // Ignore programmatic checks made during a rebuild, and any sender without
                        // a string key.
                        if (_syncing || (s as RadioButton)?.Tag is not string key) return;
                        _selected = key;
                        ClearMessages();
                        RenderPage();
                        RenderLayout();
                    };
                    MonitorTabs.Children.Add(tab);
                }
                // With a single display the tab bar is hidden.
                TabsBar.Visibility = _monitors.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            }
            finally { _syncing = false; }
        }

        private void RenderPage()
        {
            // Controls built for the page can raise change events while being set up; _syncing
            // marks these so they are ignored.
            _syncing = true;
            try
            {
                MonitorPage.Children.Clear();
                // Tile grids belong to the current page, so they are cleared along with its
                // children.
                _tileGrids.Clear();
                var m = _monitors.FirstOrDefault(x => x.Key == _selected);
                if (m == null)
                {
                    MonitorPage.Children.Add(SwUi.Section(LangExtension.Get("mon_none", "No monitors")));
                    return;
                }

                // ---- Hero ----
                MonitorPage.Children.Add(Hero(m));

                MonitorPage.Children.Add(SwUi.Section(LangExtension.Get("mon_section_picture", "Picture")));
                // The rows of the built generation (MonitorsView.Rows/.ModeRows), in the order its
                // MonitorRows closure (MonitorsView.Closures) lists them.
                var rows = new MonitorRows { m = m, view = this };
                if (m.IsClone)
                {
                    AddSafe(rows.BuildCloneRow);
                    AddSafe(rows.BuildDisplayModeRow);
                    AddSafe(rows.BuildHdrRow);
                }
                else
                {
                    AddSafe(rows.BuildRefreshRow);
                    AddSafe(rows.BuildOcRow);
                    AddSafe(rows.BuildEdidRow);
                    AddSafe(rows.BuildResolutionRow);
                    AddSafe(rows.BuildScaleRow);
                    AddSafe(rows.BuildOrientationRow);
                    AddSafe(rows.BuildDisplayModeRowAlt);
                    AddSafe(rows.BuildHdrRowAlt);
                }
                MonitorPage.Children.Add(SwUi.Section(LangExtension.Get("mon_section_info", "Information")));
                AddSafe(rows.BuildInfoTiles);
                if (m.HasVrr)
                    MonitorPage.Children.Add(new TextBlock
                    {
                        Text = LangExtension.Get("disp_mon_vrr_note",
                            ""),
                        Style = Application.Current.Resources["SwSetRowHint"] as Style,
                        Margin = new Thickness(2, 0, 0, 6),
                    });
                // Lay out columns for the current width right away instead of waiting for the next
                // size change.
                ApplyColumns(ActualWidth);
            }
            finally { _syncing = false; }
        }

        /// <summary>
        /// The page rebuild has to survive any single row that throws: win32 calls fail,
        /// modes differ per adapter, hardware lies. A row that can't render becomes an
        /// error row, and the rest of the page still works.
        /// </summary>
        private void AddSafe(Func<FrameworkElement> build)
        {
            try { MonitorPage.Children.Add(build()); }
            catch (Exception ex)
            {
                CrashProbe.Fail("Monitors row", ex);
                MonitorPage.Children.Add(SwUi.Row("M3,3 H10 V5 H5 V10 H3 Z M14,3 H21 V10 H19 V5 H14 Z M3,14 H5 V19 H10 V21 H3 Z M19,14 H21 V21 H14 V19 H19 Z",
                    LangExtension.Get("mon_err_row", "Error"),
                    RefreshRateFlow.ExceptionText(ex), null, true));
            }
        }
    }
}
