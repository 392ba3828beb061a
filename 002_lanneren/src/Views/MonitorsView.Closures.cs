/*
 * Holds small state objects that carry a screen, a monitor or the view into event handlers, LINQ
 * predicates and async actions for the monitors page. Layout editing goes through the screen,
 * drag, layout and snap scopes, which read and write the view's _layoutPos, _layoutPrimary and
 * _layoutDirty fields. Per-monitor rows are built through MonitorRows, while combo boxes and menu
 * items hand a Func returning a RefreshRateFlow.Result task to view.RunAsync. The three selection
 * handlers first check view._syncing, so updating a combo box from code does not start a display
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Engine.Windows;
using lanneren.Scripts.SystemOpt;
using lanneren.Services;
using MonitorInfo = lanneren.Scripts.SystemOpt.DisplayMonitors.MonitorInfo;
using Screen = lanneren.Scripts.SystemOpt.DisplayTopology.Screen;
using Snapshot = lanneren.Scripts.SystemOpt.DisplayTopology.Snapshot;

namespace lanneren.Views;

public sealed partial class MonitorsView
{
    /// <summary>
    /// Single shared instance plus static delegate slots. The slots stay null until assigned, and
    /// the instance methods supply screen capture and position-key selection.
    /// </summary>
    private sealed class StaticLambdas
    {
        public static readonly StaticLambdas Instance = new StaticLambdas();
        public static Func<List<Screen>> ScreensProvider;

        public static Func<Screen, int> ScreenOrder;

        public static Func<Screen, string> ScreenGdi;

        public static Func<Screen, string> ScreenLabel;

        public static Func<Screen, bool> ScreenFilter;

        public static Func<MonitorInfo, string> MonitorKey;

        public static Func<KeyValuePair<string, (int X, int Y)>, string> PositionKeySelector;

        public static Func<Screen, bool> ScreenSelector;

        public static RoutedEventHandler ClickHandler;

        public static Func<Snapshot, int> ApplySnapshot;

        public static Func<Snapshot, int> ApplySnapshotAlt;

        /// <summary>
        /// Takes a fresh topology snapshot. When Capture returns null, this gives an empty list
        /// rather than null, so callers can enumerate the result without checking.
        /// </summary>
        internal List<Screen> CaptureScreens()
        {
            Snapshot snapshot = DisplayTopology.Capture();
            if (snapshot != null)
            {
                return DisplayTopology.Screens(snapshot);
            }

            return new List<Screen>();
        }

        /// <summary>
        /// Projects a position entry to its device-name key, which matches the PositionKeySelector
        /// signature.
        /// </summary>
        internal string PositionKey(KeyValuePair<string, (int X, int Y)> p)
        {
            return p.Key;
        }
    }

    /// <summary>
    /// Holds one screen f, so Matches can serve as a predicate that runs SameScreen against each
    /// candidate.
    /// </summary>
    private sealed class ScreenMatch
    {
        public Screen f;

        internal bool Matches(Screen s)
        {
            return SameScreen(s, f);
        }
    }

    /// <summary>
    /// Pairs one layout screen with the view so that monitor lookups can match on the screen's GDI
    /// device name.
    /// </summary>
    private sealed class ScreenBoxScope
    {
        public Screen s;

        public MonitorsView view;

        internal bool MatchesDevice(MonitorInfo m)
        {
            // The comparison is ordinal and ignores case, so a difference in letter case in device
            // names does not break the match.
            return m.Device.Equals(s.Gdi, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Same as MatchesDevice, but clone entries are rejected, so within a cloned group only
        /// non-clone monitors match this screen.
        /// </summary>
        internal bool MatchesActiveDevice(MonitorInfo m)
        {
            if (!m.IsClone)
            {
                return m.Device.Equals(s.Gdi, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }
    }

    /// <summary>
    /// Ties the dragged Border to its screen scope. When the pointer is released, the box is passed
    /// back to the owning view's FinishDrag.
    /// </summary>
    private sealed class DragScope
    {
        public Border box;

        public ScreenBoxScope scope;

        internal void OnPointerEnd(object a, PointerRoutedEventArgs b)
        {
            scope.view.FinishDrag(box);
        }
    }

    private sealed class LayoutActions
    {
        public MonitorsView view;

        public MonitorInfo selected;

        public Func<Screen, bool> screenMatch;

        /// <summary>
        /// Matches on the monitor Key against view._selected, not on the device name.
        /// </summary>
        internal bool IsSelected(MonitorInfo m)
        {
            return m.Key == view._selected;
        }

        internal void OnMakePrimary(object a, RoutedEventArgs b)
        {
            // Without a selected monitor nothing happens. IsSelectedScreen dereferences selected,
            // so this guard must stay ahead of it.
            if (selected != null)
            {
                // The predicate delegate is created on first use and cached in screenMatch. If no
                // screen's Gdi equals the selected Device, the previous _layoutPrimary is kept.
                // The change is only marked dirty and re-rendered here, not applied.
                view._layoutPrimary = view._screens.FirstOrDefault(screenMatch ?? (screenMatch = IsSelectedScreen))?.Gdi ?? view._layoutPrimary;
                view._layoutDirty = true;
                view.RenderLayout();
            }
        }

        internal bool IsSelectedScreen(Screen s)
        {
            return s.Gdi.Equals(selected.Device, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Declared async void so it can be attached directly as a Click handler while awaiting the
        /// view's apply.
        /// </summary>
        internal async void OnApply(object a, RoutedEventArgs b)
        {
            await view.ApplyLayoutAsync().ConfigureAwait(continueOnCapturedContext: true);
        }

        internal void OnReset(object a, RoutedEventArgs b)
        {
            // Edits are discarded before rendering, so the render shows the restored positions.
            view.ResetLayoutEdits();
            view.RenderLayout();
        }
    }

    private sealed class LayoutApply
    {
        public (int X, int Y) origin;

        public MonitorsView view;

        public Dictionary<string, (int X, int Y)> positions;

        /// <summary>
        /// Shifts a position by the origin. For example, (1920, 0) with origin (-1920, 0) gives
        /// (3840, 0).
        /// </summary>
        internal (int X, int Y) Relative(KeyValuePair<string, (int X, int Y)> p)
        {
            return (X: p.Value.X - origin.X, Y: p.Value.Y - origin.Y);
        }

        /// <summary>
        /// True only for the chosen primary device when the entry is not a clone.
        /// </summary>
        internal bool IsPrimary(MonitorInfo m)
        {
            if (m.Device.Equals(view._layoutPrimary, StringComparison.OrdinalIgnoreCase))
            {
                return !m.IsClone;
            }

            return false;
        }

        /// <summary>
        /// Passes positions as stored, not through Relative, and returns ApplyLayout's int result
        /// unchanged, which fits the Func&lt;Snapshot, int&gt; slots.
        /// </summary>
        internal int Apply(Snapshot s)
        {
            return DisplayTopology.ApplyLayout(s, positions, false);
        }
    }

    private sealed class LayoutChangeCheck
    {
        public string gdi;

        public MonitorsView view;

        internal bool IsDevice(MonitorInfo m)
        {
            // Like LayoutApply.IsPrimary, but for an arbitrary device name held in gdi.
            if (m.Device.Equals(gdi, StringComparison.OrdinalIgnoreCase))
            {
                return !m.IsClone;
            }

            return false;
        }

        /// <summary>
        /// True when either coordinate in the edited _layoutPos entry differs from the screen's
        /// live position. For example, stored (0, 0) against screen (0, 1080) gives true. The
        /// indexer throws if the screen's Gdi has no entry, so every checked screen needs one.
        /// </summary>
        internal bool HasMoved(Screen s)
        {
            (int X, int Y) position = view._layoutPos[s.Gdi];
            if (position.X == s.X)
            {
                return position.Y != s.Y;
            }

            return true;
        }
    }

    /// <summary>
    /// State for snapping the dragged screen gdi, of size w by h, toward the desired position want.
    /// </summary>
    private sealed class SnapScope
    {
        public string gdi;

        public (int X, int Y) want;

        public int w;

        public int h;

        public MonitorsView view;

        public Func<(int X, int Y), long> distance;

        internal bool IsSelf(Screen s)
        {
            // Uses ==, which is an ordinal, case-sensitive comparison, unlike the device matches
            // elsewhere in this file.
            return s.Gdi == gdi;
        }

        internal bool IsOther(Screen s)
        {
            return s.Gdi != gdi;
        }

        internal long DistanceTo((int X, int Y) c)
        {
            // Squared Euclidean distance, computed in long so that squaring int differences cannot
            // overflow. For example, want (0, 0) and c (3, 4) give 9 + 16 = 25. Ranking candidates
            // needs no square root.
            return (long)(c.X - want.X) * (long)(c.X - want.X) + (long)(c.Y - want.Y) * (long)(c.Y - want.Y);
        }
    }

    private sealed class OverlapCheck
    {
        public (int X, int Y) c;

        public SnapScope snap;

        /// <summary>
        /// Tests the candidate rectangle at c, using the dragged size, against the other screen's
        /// edited position from _layoutPos rather than its live X/Y, with that screen's own width
        /// and height. The lookup throws if o.Gdi is missing.
        /// </summary>
        internal bool OverlapsOther(Screen o)
        {
            (int X, int Y) tuple = snap.view._layoutPos[o.Gdi];
            int X = tuple.X;
            int Y = tuple.Y;
            return Overlaps(this.c.X, this.c.Y, snap.w, snap.h, X, Y, o.Width, o.Height);
        }
    }

    /// <summary>
    /// Binds one monitor so each row builder can be used as a parameterless factory. The Alt
    /// variants call the same view methods as their counterparts.
    /// </summary>
    private sealed class MonitorRows
    {
        public MonitorInfo m;

        public MonitorsView view;

        internal FrameworkElement BuildCloneRow()
        {
            return view.CloneRow(m);
        }

        internal FrameworkElement BuildDisplayModeRow()
        {
            return view.DisplayModeRow(m);
        }

        internal FrameworkElement BuildHdrRow()
        {
            return view.HdrRow(m);
        }

        internal FrameworkElement BuildRefreshRow()
        {
            return view.RefreshRow(m);
        }

        internal FrameworkElement BuildOcRow()
        {
            return view.OcRow(m);
        }

        internal FrameworkElement BuildEdidRow()
        {
            return view.EdidRow(m);
        }

        internal FrameworkElement BuildResolutionRow()
        {
            return view.ResolutionRow(m);
        }

        internal FrameworkElement BuildScaleRow()
        {
            return view.ScaleRow(m);
        }

        internal FrameworkElement BuildOrientationRow()
        {
            return view.OrientationRow(m);
        }

        internal FrameworkElement BuildDisplayModeRowAlt()
        {
            return view.DisplayModeRow(m);
        }

        internal FrameworkElement BuildHdrRowAlt()
        {
            return view.HdrRow(m);
        }

        internal FrameworkElement BuildInfoTiles()
        {
            return view.InfoTiles(m);
        }
    }

    private sealed class MaxRefreshAction
    {
        public MonitorsView view;
        public MonitorInfo m;
        public Func<Task<RefreshRateFlow.Result>> apply;

        internal async void OnClick(object a, RoutedEventArgs b)
        {
            // Runs under the localized refresh-rate title. The ApplyMax delegate is created on the
            // first click and reused afterwards.
            await view.RunAsync(LangExtension.Get("mon_tile_refresh", "Refresh rate"), apply ?? (apply = ApplyMax)).ConfigureAwait(continueOnCapturedContext: true);
        }

        internal Task<RefreshRateFlow.Result> ApplyMax()
        {
            return RefreshRateFlow.ApplyMaxAsync(m, view.XamlRoot, view.DispatcherQueue);
        }
    }

    private sealed class RefreshSelection
    {
        public MonitorsView view;

        public ComboBox combo;

        public MonitorInfo m;

        public string title;

        internal async void OnSelectionChanged(object a, SelectionChangedEventArgs b)
        {
            if (!view._syncing)
            {
                ComboBoxItem comboBoxItem = combo.SelectedItem as ComboBoxItem;
                // Only items whose Tag is a boxed int are handled; other selections are ignored.
                if (comboBoxItem == null || comboBoxItem.Tag is not int taggedHz)
                {
                    return;
                }

                // A tag of -1 stands for the monitor's maximum. For example, tag -1 with MaxHz 165
                // asks for 165. If the result equals CurrentHz, the page is re-rendered and no
                // mode change runs.
                int hz = ((taggedHz == -1) ? m.MaxHz : taggedHz);
                if (hz == m.CurrentHz)
                {
                    view.RenderPage();
                    return;
                }

                // A new RefreshModeChange per selection fixes hz for this request, so later
                // selections do not change it.
                RefreshModeChange change = new RefreshModeChange
                {
                    hz = hz,
                    selection = this
                };
                await view.RunAsync(title, change.Apply).ConfigureAwait(continueOnCapturedContext: true);
            }
        }
    }

    private sealed class RefreshModeChange
    {
        public int hz;

        public RefreshSelection selection;

        internal Task<RefreshRateFlow.Result> Apply()
        {
            // Passes 0 for width and height together with the chosen hz. ResolutionChange does the
            // reverse, giving a size and 0 for hz.
            return RefreshRateFlow.ApplyModeAsync(selection.m, 0, 0, hz, selection.view.XamlRoot, selection.view.DispatcherQueue);
        }
    }

    private sealed class EdidAction
    {
        public Border newBadge;

        public MonitorInfo m;

        public MonitorsView view;

        internal void OnClick(object a, RoutedEventArgs b)
        {
            try
            {
                // Without Pro, the purchase page opens and the method returns before the badge is
                // marked as seen.
                if (!MonitorOcFlow.HasPro())
                {
                    TrialUpsellService.OpenPurchase("monitor_edid", false);
                    return;
                }

                // The feature is marked as seen and the badge hidden before the editor window
                // opens.
                SeenNew.Mark("mon-edid");
                newBadge.Visibility = Visibility.Collapsed;
                new EdidEditorWindow(m).ActivatePainted();
            }
            catch (Exception ex)
            {
                // Any failure, including in the purchase or seen-marking calls, is reported
                // through CrashProbe and shown as an error; nothing is rethrown from the handler.
                CrashProbe.Fail("EDID editor open", ex);
                view.ShowError(LangExtension.Get("edid_title", "EDID editor"), RefreshRateFlow.ExceptionText(ex));
            }
        }
    }

    private sealed class OcMenu
    {
        public MonitorsView view;

        public string title;

        public MenuFlyout menu;

        public MonitorInfo m;

        /// <summary>
        /// Each item gets its own OcMenuItem holding run, so a click executes only that item's
        /// flow.
        /// </summary>
        internal void AddItem(string key, string fallback, Func<Task<RefreshRateFlow.Result>> run)
        {
            OcMenuItem handler = new OcMenuItem
            {
                menuScope = this,
                run = run
            };
            MenuFlyoutItem item = new MenuFlyoutItem
            {
                Text = LangExtension.Get(key, fallback)
            };
            item.Click += handler.OnClick;
            menu.Items.Add(item);
        }

        internal Task<RefreshRateFlow.Result> Auto()
        {
            return MonitorOcFlow.AutoAsync(m, view.XamlRoot, view.DispatcherQueue);
        }

        internal Task<RefreshRateFlow.Result> Manual()
        {
            return MonitorOcFlow.ManualAsync(m, view.XamlRoot, view.DispatcherQueue);
        }

        internal Task<RefreshRateFlow.Result> Remove()
        {
            // Unlike Auto and Manual, this passes only the monitor, without the XAML root or
            // dispatcher.
            return MonitorOcFlow.RemoveAsync(m);
        }
    }

    private sealed class OcMenuItem
    {
        public Func<Task<RefreshRateFlow.Result>> run;

        public OcMenu menuScope;

        internal async void OnClick(object a, RoutedEventArgs b)
        {
            // Every item in one menu runs under the menu's shared title.
            await menuScope.view.RunAsync(menuScope.title, run).ConfigureAwait(continueOnCapturedContext: true);
        }
    }

    private sealed class ResolutionSelection
    {
        public MonitorsView view;

        public ComboBox combo;

        public IReadOnlyList<(int W, int H)> options;

        public MonitorInfo m;

        public string title;

        internal async void OnSelectionChanged(object a, SelectionChangedEventArgs b)
        {
            if (view._syncing)
            {
                return;
            }

            ComboBoxItem comboBoxItem = combo.SelectedItem as ComboBoxItem;
            // The Tag is an index into options; indexes at or past Count are ignored.
            if (comboBoxItem == null || comboBoxItem.Tag is not int index || index >= options.Count)
            {
                return;
            }

            var (width, height) = options[index];
            // When the chosen size equals the current size, the handler returns without
            // re-rendering, unlike the refresh handler.
            if (width == m.Width && height == m.Height)
            {
                return;
            }

            ResolutionChange change = new ResolutionChange
            {
                w = width,
                h = height,
                selection = this
            };
            await view.RunAsync(title, change.Apply).ConfigureAwait(continueOnCapturedContext: true);
        }
    }

    private sealed class ResolutionChange
    {
        public int w;

        public int h;

        public ResolutionSelection selection;

        internal Task<RefreshRateFlow.Result> Apply()
        {
            return RefreshRateFlow.ApplyModeAsync(selection.m, w, h, 0, selection.view.XamlRoot, selection.view.DispatcherQueue);
        }
    }

    private sealed partial class ScaleSelection
    {
        public MonitorInfo m;

        public MonitorsView view;

        public ComboBox combo;

        public string title;

        /// <summary>
        /// True when the item's int tag equals the monitor's current scale percent; items with
        /// other tags never count as current.
        /// </summary>
        internal bool IsCurrent(ComboBoxItem i)
        {
            if (i.Tag is int scale)
            {
                return scale == m.ScalePercent;
            }

            return false;
        }

        internal async void OnSelectionChanged(object a, SelectionChangedEventArgs b)
        {
            if (view._syncing)
            {
                return;
            }

            ComboBoxItem comboBoxItem = combo.SelectedItem as ComboBoxItem;
            if (comboBoxItem == null || comboBoxItem.Tag is not int scale)
            {
                return;
            }

            // Applies only when _scaleOld holds a value different from the selected scale. For
            // example, with _scaleOld 100, choosing 125 clears it and applies 125, while choosing
            // 100 does nothing. Clearing it before the await blocks further applies until
            // _scaleOld is set again.
            int? old = view._scaleOld;
            if (old.HasValue && old.GetValueOrDefault() != scale)
            {
                view._scaleOld = null;
                await view.RunAsync(title, () => RefreshRateFlow.ApplyScaleAsync(m, scale, view.XamlRoot, view.DispatcherQueue)).ConfigureAwait(continueOnCapturedContext: true);
            }
        }
    }
}
