/*
 * Edits a tree of tray entries (shortcuts, delays and nested groups) that TrayConfigManager loads
 * and saves, inside a fixed-size popup window. Loading runs off the UI thread behind a pulsing
 * skeleton. The tree is then flattened into FlatRows for the list: one row per item, and after
 * each group's children an add-to-group row and a drop-below row. Pointer handlers on MainView run
 * a hand-built drag and drop that marks drop hints on rows; on release the item is moved within
 * the tree and the rows are rebuilt. Edits restart a six-second save timer, while closing,
 * Save_Now and confirmed edit dialogs save at once, and no save happens before loading has
 * finished.
 */
using H.NotifyIcon;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows.Input;
using lanneren.Core;
using lanneren.Core.Compat;

using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Markup;

using Windows.Foundation;
using Windows.Graphics;
using Color = Windows.UI.Color;
using Point = Windows.Foundation.Point;

using lanneren.Models;
using lanneren.Properties.Langs; // Muszę to mieć bo muszę znać język
using System.Threading.Tasks;

namespace lanneren.Engine.Windows
{
    public sealed partial class TraySettingsWindow : AppWindowBase
    {
        /// <summary>
        /// UI-thread queue captured in the constructor; it creates the save timer and receives the
        /// deferred status and scroll updates.
        /// </summary>
        private readonly DispatcherQueue _dispatcher;
        /// <summary>
        /// Debounce timer: every OnDataChanged restarts it, so the save comes six seconds after the
        /// last edit, not after the first one.
        /// </summary>
        private readonly DispatcherQueueTimer _saveStatusTimer;
        /// <summary>
        /// Culture string from App, or "en-GB" when it cannot be read; it is only compared with
        /// "pl-PL" to choose fallback labels.
        /// </summary>
        private readonly string _lang;
        /// <summary>
        /// While true, TrayCollection_Changed ignores collection events.
        /// </summary>
        private bool _suppressTreeChanged;
        /// <summary>
        /// Guard that makes a nested RebuildFlatRows call return at once while a rebuild is in
        /// progress.
        /// </summary>
        private bool _rebuildingFlat;
        /// <summary>
        /// Set by LoadDataAsync once the loaded items are in TrayItems; SaveData refuses to write
        /// until then.
        /// </summary>
        private bool _dataLoaded;

        /// <summary>
        /// Row under the pointer at press time, the drag candidate until movement passes the
        /// threshold; it is cleared when the drag begins or ends.
        /// </summary>
        private TrayFlatRow? _pressRow;
        /// <summary>
        /// Row being dragged; set only once _dragStarted is true.
        /// </summary>
        private TrayFlatRow? _dragRow;
        /// <summary>
        /// Press position relative to _captureHost, used for the 5-pixel start threshold.
        /// </summary>
        private Point _pressPoint;
        private bool _dragStarted;
        /// <summary>
        /// Id of the pointer that pressed; move, release and capture-lost events from other
        /// pointers are ignored. Reset to 0 when a drag ends.
        /// </summary>
        private uint _pressPointerId;
        /// <summary>
        /// Element holding pointer capture (MainView), so moves keep arriving after the pointer
        /// leaves the pressed row.
        /// </summary>
        private UIElement? _captureHost;
        private Border? _dragGhost;
        /// <summary>
        /// Current drop target and position, mirrored into the row's DropHint; CommitDrop reads
        /// both, so they must still be valid at release.
        /// </summary>
        private TrayFlatRow? _dropTargetRow;
        private DropPosition _dropPosition = DropPosition.None;
        /// <summary>
        /// Running pulse animation, or null when none is active.
        /// </summary>
        private Storyboard? _skeletonPulse;
        /// <summary>
        /// Only Exit_func sets this, and only to false.
        /// </summary>
        public bool? DialogResult { get; private set; }

        /// <summary>
        /// Root collection of the edited tree and the collection that is saved; IsAncestorOf treats
        /// it as the top of the tree.
        /// </summary>
        public ObservableCollection<ITrayItem> TrayItems { get; } = new();
        /// <summary>
        /// Depth-first view derived from TrayItems; only RebuildFlatRows fills it, after each
        /// structural change.
        /// </summary>
        public ObservableCollection<TrayFlatRow> FlatRows { get; } = new();

        public TraySettingsWindow()
        {
            InitializeComponent();

            UsePopupDialogChrome(true);

            _dispatcher = DispatcherQueue.GetForCurrentThread();
            _lang = (Microsoft.UI.Xaml.Application.Current as App)?.language ?? "en-GB";
            // Makes this window the binding source for everything under RootBorder.
            RootBorder.DataContext = this;

            SetTitleBar(TitleBar);
            SetSize(750, 800);
            CenterOnScreen();

            // Turning off resizing and maximizing keeps the 750×800 size set above.
            if (this.AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
            }

            // The timer must be created from _dispatcher, which has to be assigned first; the tick
            // stops the timer before saving, so it fires once per burst of edits.
            _saveStatusTimer = _dispatcher.CreateTimer();
            _saveStatusTimer.Interval = TimeSpan.FromSeconds(6);
            _saveStatusTimer.Tick += (_, _) =>
            {
                _saveStatusTimer.Stop();
                SaveData();
            };

            // Hooked while TrayItems is still empty, so the Add calls during loading raise
            // CollectionChanged and set each root item's ParentCollection.
            HookCollection(TrayItems);
            HookPointerDrag();
            // LoadDataAsync calls this again, which restarts the pulse.
            SetListBusy(true, animate: true);
            // The task is discarded; a failure in TrayConfigManager.Load is caught inside
            // LoadDataAsync.
            _ = LoadDataAsync();

            // Closing runs the final save, so closing by any route persists the loaded list.
            this.AppWindow.Closing += AppWindow_Closing;
        }

        /// <summary>
        /// handledEventsToo makes events that child controls in the list have already marked
        /// handled still reach the drag handlers.
        /// </summary>
        private void HookPointerDrag()
        {
            MainView.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler(TrayList_PointerPressed), handledEventsToo: true);
            MainView.AddHandler(UIElement.PointerMovedEvent, new PointerEventHandler(TrayList_PointerMoved), handledEventsToo: true);
            MainView.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler(TrayList_PointerReleased), handledEventsToo: true);
            MainView.AddHandler(UIElement.PointerCaptureLostEvent, new PointerEventHandler(TrayList_PointerCaptureLost), handledEventsToo: true);
        }

        /// <summary>
        /// SaveData must run before the Clear calls. Stopping the timer keeps a pending tick from
        /// later saving the emptied TrayItems.
        /// </summary>
        private void AppWindow_Closing(AppWindow sender, AppWindowClosingEventArgs args)
        {
            StopSkeletonPulse();
            SaveData();
            _saveStatusTimer?.Stop();
            TrayItems.Clear();
            FlatRows.Clear();
        }

        private void Minimize_func(object sender, RoutedEventArgs e)
        {
            if (AppWindow.Presenter is OverlappedPresenter presenter)
                presenter.Minimize();
        }

        /// <summary>
        /// The Closing handler still runs after this and saves, so Exit does not discard edits.
        /// </summary>
        private void Exit_func(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }
        /// <summary>
        /// Returns quietly when the named skeleton or scroller elements are missing. A busy list is
        /// dimmed to 15% and ignores hit testing, so rows cannot be clicked or dragged during
        /// loading; busy without animate shows a still skeleton.
        /// </summary>
        private void SetListBusy(bool busy, bool animate = false)
        {
            if (ListSkeleton == null || TrayItemsScroller == null)
                return;

            ListSkeleton.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            TrayItemsScroller.Opacity = busy ? 0.15 : 1;
            TrayItemsScroller.IsHitTestVisible = !busy;

            if (busy && animate)
                StartSkeletonPulse();
            else
                StopSkeletonPulse();
        }

        /// <summary>
        /// Any previous storyboard is stopped first, so only one pulse runs. Opacity moves from
        /// 0.55 to 1.0 over 700 ms and auto-reverses, so one full cycle takes 1.4 s and repeats
        /// until stopped.
        /// </summary>
        private void StartSkeletonPulse()
        {
            StopSkeletonPulse();
            if (ListSkeletonRows == null)
                return;

            var animation = new DoubleAnimation
            {
                From = 0.55,
                To = 1.0,
                Duration = TimeSpan.FromMilliseconds(700),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };

            Storyboard.SetTarget(animation, ListSkeletonRows);
            Storyboard.SetTargetProperty(animation, "Opacity");

            _skeletonPulse = new Storyboard();
            _skeletonPulse.Children.Add(animation);
            _skeletonPulse.Begin();
        }

        /// <summary>
        /// Exceptions from Stop are swallowed, so this can run during closing without throwing.
        /// Opacity is set back to 1 so the skeleton starts unfaded the next time it is shown.
        /// </summary>
        private void StopSkeletonPulse()
        {
            try
            {
                _skeletonPulse?.Stop();
            }
            catch
            {
            }

            _skeletonPulse = null;
            if (ListSkeletonRows != null)
                ListSkeletonRows.Opacity = 1;
        }

        /// <summary>
        /// ConfigureAwait(true) resumes on the UI thread after each background step, which is
        /// needed because TrayItems and FlatRows are changed and shown by UI controls.
        /// </summary>
        private async Task LoadDataAsync()
        {
            SetListBusy(true, animate: true);

            ObservableCollection<ITrayItem> loaded;
            try
            {
                // Any exception from loading yields an empty list, which then triggers the sample
                // data below.
                loaded = await Task.Run(TrayConfigManager.Load).ConfigureAwait(true);
            }
            catch
            {
                loaded = new ObservableCollection<ITrayItem>();
            }

            TrayItems.Clear();
            foreach (var item in loaded)
            {
                TrayItems.Add(item);
            }

            // An empty result, from a failed load or from an empty saved list, is replaced by
            // sample entries.
            if (TrayItems.Count == 0)
                LoadSampleData();

            // Set before icon warming, so a save requested from here on writes the loaded tree
            // rather than being skipped.
            _dataLoaded = true;

            // Root collection adds already hooked the groups through TrayCollection_Changed;
            // HookCollection's unsubscribe-then-subscribe keeps this second pass from adding
            // duplicate handlers.
            foreach (var group in TrayItems.OfType<TrayGroup>())
                HookCollection(group.Children);

            // Icon resolution may touch the file system, so it runs on the thread pool before the
            // rows are built; the rows then pick up the updated IconPath values.
            await Task.Run(() => WarmShortcutIconFiles(TrayItems)).ConfigureAwait(true);

            RebuildFlatRows();
            SetListBusy(false);
        }

        /// <summary>
        /// Walks the whole tree depth-first, starting from each root item.
        /// </summary>
        private static void WarmShortcutIconFiles(IEnumerable<ITrayItem> roots)
        {
            foreach (var item in roots)
                WarmShortcutIconFilesItem(item);
        }

        /// <summary>
        /// A shortcut takes one of three branches. With no IconPath and a command starting with
        /// "SHELL|", the icon comes from TrayIconHelper. With an IconPath ending in .exe, .lnk,
        /// .dll or .ico, a cached copy is tried, keeping the trimmed path if caching returns null.
        /// With no IconPath and a command naming an existing file (quotes and spaces trimmed), the
        /// icon is cached from the command. Example: IconPath " C:\a\app.exe " with failed caching
        /// becomes "C:\a\app.exe" and is written back because it differs.
        /// </summary>
        private static void WarmShortcutIconFilesItem(ITrayItem item)
        {
            if (item is TrayShortcut shortcut)
            {
                try
                {
                    var iconSource = shortcut.IconPath?.Trim();

                    if (string.IsNullOrWhiteSpace(iconSource) &&
                        (shortcut.Command?.StartsWith("SHELL|", StringComparison.OrdinalIgnoreCase) ?? false))
                    {
                        iconSource = TrayIconHelper.GetAppIconPath(shortcut.Command);
                    }
                    else if (!string.IsNullOrWhiteSpace(iconSource) &&
                             (iconSource.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                              iconSource.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ||
                              iconSource.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
                              iconSource.EndsWith(".ico", StringComparison.OrdinalIgnoreCase)))
                    {
                        iconSource = TrayShortcutIconHelper.TryCacheIconFromPath(iconSource) ?? iconSource;
                    }
                    else if (string.IsNullOrWhiteSpace(iconSource) &&
                             !string.IsNullOrWhiteSpace(shortcut.Command) &&
                             File.Exists(shortcut.Command.Trim().Trim('"')))
                    {
                        iconSource = TrayShortcutIconHelper.TryCacheIconFromPath(shortcut.Command);
                    }

                    if (!string.IsNullOrWhiteSpace(iconSource) && iconSource != shortcut.IconPath)
                        shortcut.IconPath = iconSource;
                }
                catch
                {
                }
            }
            else if (item is TrayGroup group)
            {
                // ToList iterates a snapshot of the children.
                foreach (var child in group.Children.ToList())
                    WarmShortcutIconFilesItem(child);
            }
        }

        /// <summary>
        /// Fire-and-forget wrapper around LoadDataAsync.
        /// </summary>
        private void LoadData()
        {
            _ = LoadDataAsync();
        }

        /// <summary>
        /// Builds one group with two shortcuts plus one root shortcut. Their empty IconPath and
        /// "SHELL|" commands send them through the first branch of icon warming.
        /// </summary>
        private void LoadSampleData()
        {
            var group = new TrayGroup
            {
                Name = "Sample Group",
                IconPath = ""
            };

            group.Children.Add(new TrayShortcut
            {
                Name = "Netflix",
                Command = "SHELL|NETFLIX",
                IconPath = ""
            });

            group.Children.Add(new TrayShortcut
            {
                Name = "Spotify",
                Command = "SHELL|Spotify",
                IconPath = ""
            });

            // Just an example...
            TrayItems.Add(group);

            TrayItems.Add(new TrayShortcut
            {
                Name = "Spotify",
                Command = "SHELL|Spotify",
                IconPath = ""
            });
        }

        /// <summary>
        /// Writes synchronously on the calling thread, then queues the checkmark update on the
        /// dispatcher instead of touching the indicators directly.
        /// </summary>
        private void SaveData()
        {
            // Before the load ends, the still-empty list must not overwrite the stored one.
            if (!_dataLoaded)
                return;
            TrayConfigManager.Save(TrayItems);
            _dispatcher.TryEnqueue(UpdateSaveStatusUi);
        }

        /// <summary>
        /// Swaps the saving indicator for the saved checkmark.
        /// </summary>
        private void UpdateSaveStatusUi()
        {
            Saving.Visibility = Visibility.Collapsed;
            Checkmark.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows the saving indicator and restarts the debounce. Example: edits at 0 s and 4 s lead
        /// to one save at 10 s.
        /// </summary>
        private void OnDataChanged()
        {
            Checkmark.Visibility = Visibility.Collapsed;
            Saving.Visibility = Visibility.Visible;

            if (_saveStatusTimer is null)
                return;

            _saveStatusTimer.Stop();
            _saveStatusTimer.Start();
        }

        /// <summary>
        /// The pending timer is stopped so the same state is not saved again six seconds later.
        /// </summary>
        private void Save_Now(object sender, RoutedEventArgs e)
        {
            _saveStatusTimer?.Stop();
            SaveData();
        }

        /// <summary>
        /// Capacity is at least 16, or the old row count plus 8: 3 rows gives 16, 40 rows gives 48.
        /// The list control is detached while FlatRows is cleared and refilled, then reattached.
        /// The finally block lowers the guard even if building throws.
        /// </summary>
        private void RebuildFlatRows()
        {
            if (_rebuildingFlat)
                return;

            _rebuildingFlat = true;
            try
            {
                var rows = new List<TrayFlatRow>(Math.Max(16, FlatRows.Count + 8));
                foreach (var root in TrayItems)
                    AppendFlatRows(rows, root, 0, parentGroupId: null);

                if (TrayItemsHost != null)
                    TrayItemsHost.ItemsSource = null;

                FlatRows.Clear();
                foreach (var row in rows)
                    FlatRows.Add(row);

                if (TrayItemsHost != null)
                    TrayItemsHost.ItemsSource = FlatRows;
            }
            finally
            {
                _rebuildingFlat = false;
            }
        }

        /// <summary>
        /// Pre-order walk: the item's row, then each child at depth + 1 tagged with the group Id,
        /// then the group's two placeholder rows at the group's own depth. Example: root group G
        /// holding A and B gives G(0), A(1, G), B(1, G), add-to-G(0), after-G(0, no parent). An
        /// empty group still gets both placeholder rows, so items can be dropped into it.
        /// </summary>
        private void AppendFlatRows(List<TrayFlatRow> target, ITrayItem item, int depth, string? parentGroupId)
        {
            target.Add(TrayFlatRow.ForItem(item, depth, parentGroupId));

            if (item is not TrayGroup group)
                return;

            foreach (var child in group.Children)
                AppendFlatRows(target, child, depth + 1, group.Id);

            target.Add(TrayFlatRow.ForAddToGroup(group, depth, FormatAddToGroupLabel(group)));
            target.Add(TrayFlatRow.ForAfterGroup(group, depth, parentGroupId, FormatAfterGroupLabel()));
        }

        /// <summary>
        /// Uses the resource pattern first and falls back by language; {0} receives the group name,
        /// or "Group" when the name is blank.
        /// </summary>
        private string FormatAddToGroupLabel(TrayGroup group)
        {
            var pattern = SafeLang("tray_settings_add_to_group",
                _lang == "pl-PL" ? "[ {0} - dodaj tu elementy aby były w grupie ]" : "[ {0} - add items here to put them in the group ]");
            var name = string.IsNullOrWhiteSpace(group.Name) ? "Group" : group.Name!;
            return string.Format(pattern, name);
        }

        private string FormatAfterGroupLabel() =>
            SafeLang("tray_settings_drop_below_group",
                _lang == "pl-PL" ? "Upuść tu aby dodać pod grupą na listę" : "Drop here to place below the group on the list");

        /// <summary>
        /// Returns the fallback when the resource is missing or empty, or when the lookup throws.
        /// </summary>
        private static string SafeLang(string key, string fallback)
        {
            try
            {
                var value = lang.ResourceManager.GetString(key, lang.Culture);
                return string.IsNullOrEmpty(value) ? fallback : value;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// A mouse press with any button but the left is ignored, while touch and pen pass. Presses
        /// inside buttons, check boxes, text boxes, combo boxes or hyperlinks clear _pressRow, so
        /// those controls work without starting a drag. Placeholder rows cannot be dragged. Capture
        /// goes to MainView.
        /// </summary>
        private void TrayList_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            if (e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse
                && !e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
                return;

            if (IsInteractiveChrome(e.OriginalSource as DependencyObject))
            {
                _pressRow = null;
                return;
            }

            _pressRow = FindFlatRowFromSource(e.OriginalSource as DependencyObject);
            if (_pressRow == null || _pressRow.IsPlaceholder)
                return;

            _captureHost = MainView;
            _pressPoint = e.GetCurrentPoint(_captureHost).Position;
            _pressPointerId = e.Pointer.PointerId;
            _dragStarted = false;
            _captureHost.CapturePointer(e.Pointer);
        }

        /// <summary>
        /// A drag starts only when the pointer has moved at least 5 px on either axis. Example: an
        /// offset of (3, 4) does nothing, while (6, 0) starts the drag. On that same move event the
        /// ghost and the drop target are updated.
        /// </summary>
        private void TrayList_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (e.Pointer.PointerId != _pressPointerId)
                return;
            if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
                return;

            var host = _captureHost ?? (UIElement)MainView;
            var point = e.GetCurrentPoint(host).Position;

            if (!_dragStarted)
            {
                if (_pressRow == null)
                    return;
                if (Math.Abs(point.X - _pressPoint.X) < 5 && Math.Abs(point.Y - _pressPoint.Y) < 5)
                    return;
                BeginPointerDrag(_pressRow, e);
            }

            if (!_dragStarted || _dragRow == null)
                return;

            UpdateGhostPosition(e);
            UpdateDropTargetFromPointer(e);
        }

        /// <summary>
        /// Capture release errors are ignored. A drop is committed only if the drag passed the
        /// threshold, so a plain click moves nothing.
        /// </summary>
        private void TrayList_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            if (e.Pointer.PointerId != _pressPointerId)
                return;

            try
            {
                _captureHost?.ReleasePointerCapture(e.Pointer);
            }
            catch
            {
            }

            EndPointerDrag(commit: _dragStarted);
        }

        /// <summary>
        /// If capture is lost mid-drag, the drop is committed at the last shown target rather than
        /// cancelled.
        /// </summary>
        private void TrayList_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
        {
            if (e.Pointer.PointerId != _pressPointerId)
                return;

            EndPointerDrag(commit: _dragStarted);
        }

        /// <summary>
        /// Marks the item as dragged and builds a ghost showing its name in DragGhostLayer. Without
        /// that layer the drag continues with no ghost.
        /// </summary>
        private void BeginPointerDrag(TrayFlatRow row, PointerRoutedEventArgs e)
        {
            _dragStarted = true;
            _dragRow = row;
            _pressRow = null;

            if (row.Item is TrayItemBase baseItem)
                baseItem.IsBeingDragged = true;

            if (DragGhostLayer == null)
                return;

            DragGhostLayer.Children.Clear();
            _dragGhost = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(235, 36, 52, 84)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 76, 125, 255)),
                BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
                CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
                Padding = new Microsoft.UI.Xaml.Thickness(12, 8, 12, 8),
                MinWidth = 180,
                Child = new TextBlock
                {
                    Text = row.Item?.Name ?? string.Empty,
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 240, 240, 240)),
                    FontSize = 13,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                },
                Opacity = 0.92
            };
            DragGhostLayer.Children.Add(_dragGhost);
            UpdateGhostPosition(e);
        }

        /// <summary>
        /// Before the ghost is measured its width is taken as 180. The ghost is shifted left by 15%
        /// of its width, capped at 24, and up by 18. Example: width 180 gives 27, capped to 24, so
        /// left = x - 24; width 120 gives left = x - 18.
        /// </summary>
        private void UpdateGhostPosition(PointerRoutedEventArgs e)
        {
            if (_dragGhost == null || DragGhostLayer == null)
                return;

            var position = e.GetCurrentPoint(DragGhostLayer).Position;
            var width = _dragGhost.ActualWidth > 0 ? _dragGhost.ActualWidth : 180;
            Canvas.SetLeft(_dragGhost, position.X - Math.Min(24, width * 0.15));
            Canvas.SetTop(_dragGhost, position.Y - 18);
        }

        /// <summary>
        /// No target, the dragged row itself, or a row inside the dragged group clears the hints,
        /// so a group cannot be dropped into its own subtree. position is the pointer's height
        /// within the row, from 0 to 1, and defaults to 0.5.
        /// </summary>
        private void UpdateDropTargetFromPointer(PointerRoutedEventArgs e)
        {
            if (_dragRow?.Item == null)
                return;

            var (target, targetElement) = FindFlatRowAtPointer(e);
            if (target == null || ReferenceEquals(target, _dragRow) ||
                target?.Item != null && IsAncestorOf(_dragRow.Item, target.Item))
            {
                ClearDropIndicators();
                return;
            }

            // Example on a 40 px group row while dragging a shortcut: y = 10 gives 0.25, Above; y
            // = 20 gives 0.5, In; y = 30 gives 0.75, Below. Non-group rows split at 0.5.
            var position = 0.5;
            if (targetElement != null && targetElement.ActualHeight > 0)
            {
                try
                {
                    position = e.GetCurrentPoint(targetElement).Position.Y / targetElement.ActualHeight;
                }
                catch
                {
                    position = 0.5;
                }
            }

            DropPosition drop;
            if (target.IsAddToGroup)
                drop = DropPosition.In;
            else if (target.IsAfterGroup)
                drop = DropPosition.Below;
            else if (target.Item is TrayGroup && !_dragRow.Item.IsGroup)
            {
                // Only the middle of a group row merges into it.
                if (position > 0.28 && position < 0.72)
                    drop = DropPosition.In;
                else
                    drop = position <= 0.28 ? DropPosition.Above : DropPosition.Below;
            }
            else
                drop = position < 0.5 ? DropPosition.Above : DropPosition.Below;

            // A group dragged onto an add-to-group row resolves to In and is rejected here, so
            // groups cannot be nested by dragging.
            if (drop == DropPosition.In && _dragRow.Item.IsGroup)
            {
                ClearDropIndicators();
                return;
            }

            SetDropIndicator(target, drop);
        }

        /// <summary>
        /// Returns early when nothing changed, so repeated move events do not clear and reset the
        /// same hint.
        /// </summary>
        private void SetDropIndicator(TrayFlatRow target, DropPosition position)
        {
            if (ReferenceEquals(_dropTargetRow, target) && _dropPosition == position)
                return;

            ClearDropIndicators();
            _dropTargetRow = target;
            _dropPosition = position;
            target.DropHint = position;
        }

        /// <summary>
        /// Resets every row in FlatRows as well as the tracked one.
        /// </summary>
        private void ClearDropIndicators()
        {
            if (_dropTargetRow != null)
                _dropTargetRow.DropHint = DropPosition.None;

            _dropTargetRow = null;
            _dropPosition = DropPosition.None;

            foreach (var row in FlatRows)
                row.DropHint = DropPosition.None;
        }

        /// <summary>
        /// The commit must come before ClearDropIndicators, because CommitDrop reads _dropTargetRow
        /// and _dropPosition, which the clear wipes. The rest returns all drag state to idle.
        /// </summary>
        private void EndPointerDrag(bool commit)
        {
            if (commit && _dragStarted)
            {
                if (_dragRow?.Item != null)
                    CommitDrop(_dragRow.Item);
            }

            if (_dragRow?.Item is TrayItemBase baseItem)
                baseItem.IsBeingDragged = false;

            if (DragGhostLayer != null)
                DragGhostLayer.Children.Clear();

            _dragGhost = null;
            ClearDropIndicators();
            _dragRow = null;
            _pressRow = null;
            _dragStarted = false;
            _captureHost = null;
            _pressPointerId = 0;
        }

        /// <summary>
        /// In appends to the group taken from an add-to-group row or from the target group row; a
        /// group is never dropped In. A drop-below row inserts directly after its group in the
        /// group's parent collection, defaulting to TrayItems. Otherwise the item goes just before
        /// or after the target in the target's collection. Every successful move rebuilds the rows
        /// and schedules a save.
        /// </summary>
        private void CommitDrop(ITrayItem dragged)
        {
            var target = _dropTargetRow;
            var position = _dropPosition;
            if (target == null || position == DropPosition.None)
                return;

            if (position == DropPosition.In)
            {
                var group = target.PlaceholderGroup ?? target.Item as TrayGroup;
                if (group == null || dragged.IsGroup || IsAncestorOf(dragged, group))
                    return;
                MoveItemToCollection(dragged, group.Children, -1);
            }
            else if (target.IsAfterGroup && target.PlaceholderGroup != null)
            {
                var group = target.PlaceholderGroup;
                if (dragged.Id == group.Id || IsAncestorOf(dragged, group))
                    return;
                var parent = FindParentCollection(group) ?? TrayItems;
                var groupIndex = parent.IndexOf(group);
                if (groupIndex < 0)
                    return;
                MoveItemToCollection(dragged, parent, groupIndex + 1);
            }
            else
            {
                var targetItem = target.Item;
                if (targetItem == null)
                    return;
                if (targetItem.Id == dragged.Id || IsAncestorOf(dragged, targetItem))
                    return;
                var parent = FindParentCollection(targetItem) ?? TrayItems;
                var index = parent.IndexOf(targetItem);
                if (index < 0)
                    return;

                if (position == DropPosition.Above)
                    MoveItemToCollection(dragged, parent, index);
                else
                    MoveItemToCollection(dragged, parent, index + 1);
            }

            RebuildFlatRows();
            OnDataChanged();
        }

        /// <summary>
        /// Within one collection, removing the item shifts later indices down by one. Example: [A,
        /// B, C, D] with A dropped below C gives index 3, adjusted to 2; removing A leaves [B, C,
        /// D], and inserting gives [B, C, A, D]. Dropping A above B gives adjusted 0, equal to the
        /// current index, so nothing moves. An index of -1 or past the end appends.
        /// </summary>
        private void MoveItemToCollection(ITrayItem item, ObservableCollection<ITrayItem> target, int index)
        {
            var sourceCollection = FindParentCollection(item);
            if (ReferenceEquals(sourceCollection, target))
            {
                var currentIndex = target.IndexOf(item);
                if (index >= 0)
                {
                    var adjusted = currentIndex >= 0 && currentIndex < index ? index - 1 : index;
                    if (adjusted == currentIndex)
                        return;
                    index = adjusted;
                }
            }

            sourceCollection?.Remove(item);

            item.ParentCollection = null;

            if (index < 0 || index >= target.Count)
                target.Add(item);
            else
                target.Insert(index, item);

            item.ParentCollection = target;

            // After a group moves, its children's ParentCollection is pointed at group.Children
            // again.
            if (item is TrayGroup group)
            {
                foreach (var child in group.Children)
                    child.ParentCollection = group.Children;
            }
        }

        /// <summary>
        /// Only groups can be ancestors. The walk climbs from descendant through ParentCollection
        /// to the owning group until it reaches TrayItems or a collection no group owns, comparing
        /// by Id. It depends on ParentCollection being set along the path.
        /// </summary>
        private bool IsAncestorOf(ITrayItem ancestor, ITrayItem descendant)
        {
            if (ancestor is not TrayGroup)
                return false;

            for (var current = descendant; current.ParentCollection != null && !ReferenceEquals(current.ParentCollection, TrayItems);)
            {
                var parentGroup = FindGroupOwning(current.ParentCollection);
                if (parentGroup == null)
                    break;
                if (parentGroup.Id == ancestor.Id)
                    return true;
                current = parentGroup;
            }

            return false;
        }

        /// <summary>
        /// Searches the whole tree for the group whose Children is this exact collection instance,
        /// so each step of IsAncestorOf scans the tree again.
        /// </summary>
        private TrayGroup? FindGroupOwning(ObservableCollection<ITrayItem> children)
        {
            foreach (var root in TrayItems)
            {
                var group = FindGroupOwning(root, children);
                if (group != null)
                    return group;
            }

            return null;
        }

        private static TrayGroup? FindGroupOwning(ITrayItem node, ObservableCollection<ITrayItem> children)
        {
            if (node is not TrayGroup group)
                return null;
            if (ReferenceEquals(group.Children, children))
                return group;
            foreach (var child in group.Children)
            {
                var owning = FindGroupOwning(child, children);
                if (owning != null)
                    return owning;
            }
            return null;
        }

        /// <summary>
        /// Hit-tests the window point inside TrayItemsHost and takes the first hit that resolves to
        /// a row. It then climbs to the element whose Tag or DataContext is that row, so the row's
        /// container supplies the height. If none is found, the element is null and the caller uses
        /// 0.5.
        /// </summary>
        private (TrayFlatRow? Row, FrameworkElement? Element) FindFlatRowAtPointer(PointerRoutedEventArgs e)
        {
            var point = e.GetCurrentPoint(null).Position;
            var hits = VisualTreeHelper.FindElementsInHostCoordinates(point, TrayItemsHost);
            foreach (var hit in hits)
            {
                var row = FindFlatRowFromSource(hit);
                if (row != null)
                {
                    FrameworkElement? fe = hit as FrameworkElement;
                    while (fe != null && !ReferenceEquals(fe.Tag as TrayFlatRow, row)
                        && !ReferenceEquals(fe.DataContext as TrayFlatRow, row))
                    {
                        fe = VisualTreeHelper.GetParent(fe) as FrameworkElement;
                    }
                    return (row, fe);
                }
            }

            return (null, null);
        }

        /// <summary>
        /// True when the source or any visual ancestor is one of the listed input controls.
        /// </summary>
        private static bool IsInteractiveChrome(DependencyObject? source)
        {
            for (var current = source; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is Button or CheckBox or TextBox or ComboBox or HyperlinkButton)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The nearest ancestor carrying a row wins; at each level DataContext is checked before
        /// Tag.
        /// </summary>
        private static TrayFlatRow? FindFlatRowFromSource(DependencyObject? source)
        {
            for (var current = source; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is FrameworkElement fe)
                {
                    if (fe.DataContext is TrayFlatRow row)
                        return row;
                    if (fe.Tag is TrayFlatRow taggedRow)
                        return taggedRow;
                }
            }

            return null;
        }

        /// <summary>
        /// Resolution order: Tag as an item, then DataContext as an item, then DataContext as a
        /// row's Item.
        /// </summary>
        private static ITrayItem? GetItemFromSender(object sender)
        {
            if (sender is not FrameworkElement fe)
                return null;

            if (fe.Tag is ITrayItem tagItem)
                return tagItem;
            if (fe.DataContext is ITrayItem item)
                return item;
            if (fe.DataContext is TrayFlatRow row)
                return row.Item;

            return null;
        }

        /// <summary>
        /// Checks the root first, then searches the groups depth-first; returns null when the item
        /// is not in the tree.
        /// </summary>
        private ObservableCollection<ITrayItem>? FindParentCollection(ITrayItem item)
        {
            if (TrayItems.Contains(item))
                return TrayItems;

            foreach (var root in TrayItems)
            {
                if (root is TrayGroup group)
                {
                    var found = FindParentCollectionInGroup(group, item);
                    if (found != null)
                        return found;
                }
            }

            return null;
        }

        private static ObservableCollection<ITrayItem>? FindParentCollectionInGroup(TrayGroup group, ITrayItem item)
        {
            if (group.Children.Contains(item))
                return group.Children;

            foreach (var child in group.Children)
            {
                if (child is TrayGroup subGroup)
                {
                    var found = FindParentCollectionInGroup(subGroup, item);
                    if (found != null)
                        return found;
                }
            }

            return null;
        }

        /// <summary>
        /// The copy is inserted directly after the source in the same collection; kinds CloneItem
        /// does not handle are ignored.
        /// </summary>
        private void DuplicateItem_Click(object sender, RoutedEventArgs e)
        {
            var source = GetItemFromSender(sender);
            if (source == null)
                return;

            var parent = FindParentCollection(source);
            if (parent == null)
                return;

            var clone = CloneItem(source);
            if (clone == null)
                return;

            var index = parent.IndexOf(source);
            if (index >= 0)
                parent.Insert(index + 1, clone);
            else
                parent.Add(clone);

            RebuildFlatRows();
            OnDataChanged();
        }

        /// <summary>
        /// Copies the listed settings into new objects; Id and ParentCollection are not copied, and
        /// insertion into a hooked collection sets ParentCollection.
        /// </summary>
        private static ITrayItem? CloneItem(ITrayItem item)
        {
            if (item is TrayShortcut shortcut)
            {
                return new TrayShortcut
                {
                    Name = shortcut.Name,
                    Command = shortcut.Command,
                    IconPath = shortcut.IconPath,
                    Arguments = shortcut.Arguments,
                    SourceType = shortcut.SourceType,
                    RunAsAdmin = shortcut.RunAsAdmin,
                    UrlBrowserMode = shortcut.UrlBrowserMode,
                    UrlBrowserExecutable = shortcut.UrlBrowserExecutable
                };
            }

            if (item is TrayDelay delay)
                return new TrayDelay { Name = delay.Name, DelayMs = delay.DelayMs };

            if (item is TrayGroup group)
                return CloneGroup(group);

            return null;
        }

        /// <summary>
        /// Deep copy: children are cloned recursively, and children of unsupported kinds are left
        /// out.
        /// </summary>
        private static TrayGroup CloneGroup(TrayGroup source)
        {
            var cloned = new TrayGroup
            {
                Name = source.Name,
                IconPath = source.IconPath,
                MenuBehavior = source.MenuBehavior,
                LaunchDelayMs = source.LaunchDelayMs
            };

            foreach (var child in source.Children)
            {
                var clonedChild = CloneItem(child);
                if (clonedChild != null)
                    cloned.Children.Add(clonedChild);
            }

            return cloned;
        }

        /// <summary>
        /// Chooses the edit window by the item's runtime type.
        /// </summary>
        private void EditItem_Click(object sender, RoutedEventArgs e)
        {
            var item = GetItemFromSender(sender);
            if (item == null)
                return;

            if (item is TrayGroup group)
                OpenEditGroupWindow(group);
            else if (item is TrayShortcut shortcut)
                OpenEditShortcutWindow(shortcut);
            else if (item is TrayDelay delayItem)
                OpenEditDelayWindow(delayItem);
        }

        /// <summary>
        /// Only a confirmed dialog saves at once; a cancel leaves the timer and the indicators as
        /// they were.
        /// </summary>
        private async void OpenEditShortcutWindow(TrayShortcut shortcut)
        {
            var editWindow = new Tray_EditShortcutWindow(shortcut);
            await editWindow.ShowOwnedAsync(this);
            if (editWindow.DialogResult == true)
                PersistTrayChangesNow();
        }

        private async void OpenEditDelayWindow(TrayDelay delay)
        {
            var editWindow = new Tray_EditDelayWindow(delay);
            await editWindow.ShowOwnedAsync(this);
            if (editWindow.DialogResult == true)
                PersistTrayChangesNow();
        }

        private async void OpenEditGroupWindow(TrayGroup group)
        {
            var editWindow = new Tray_EditGroupWindow(group);
            await editWindow.ShowOwnedAsync(this);
            if (editWindow.DialogResult == true)
                PersistTrayChangesNow();
        }

        /// <summary>
        /// Stops any pending debounce, shows saving, rebuilds the rows so edits appear, then saves
        /// immediately; SaveData queues the checkmark.
        /// </summary>
        private void PersistTrayChangesNow()
        {
            _saveStatusTimer?.Stop();
            Checkmark.Visibility = Visibility.Collapsed;
            Saving.Visibility = Visibility.Visible;
            RebuildFlatRows();
            SaveData();
        }

        /// <summary>
        /// When no parent is found, nothing is removed, but the rows are still rebuilt and a save
        /// is still scheduled.
        /// </summary>
        private void RemoveItem_Click(object sender, RoutedEventArgs e)
        {
            var item = GetItemFromSender(sender);
            if (item == null)
                return;

            var parent = FindParentCollection(item);
            parent?.Remove(item);
            RebuildFlatRows();
            OnDataChanged();
        }

        /// <summary>
        /// New shortcuts go at the end of the root with an empty command; the scroll is queued
        /// after the rebuild.
        /// </summary>
        private void AddShortcut_Click(object sender, RoutedEventArgs e)
        {
            var name = _lang == "pl-PL" ? "Nowy Skrót (Edytuj)" : "New shortcut (Edit)";
            TrayItems.Add(new TrayShortcut
            {
                Name = name,
                Command = "",
                IconPath = ""
            });
            RebuildFlatRows();
            ScrollTrayListToEnd();
            OnDataChanged();
        }

        private void AddDelay_Click(object sender, RoutedEventArgs e)
        {
            // The name comes straight from the resources, with no fallback, and the default delay
            // is 3000 ms.
            TrayItems.Add(new TrayDelay
            {
                Name = lang.tray_delay_default_name,
                DelayMs = 3000
            });
            RebuildFlatRows();
            ScrollTrayListToEnd();
            OnDataChanged();
        }

        /// <summary>
        /// Only schedules a save; it does not rebuild the rows.
        /// </summary>
        private void GroupSubMenuOption_Changed(object sender, RoutedEventArgs e)
        {
            OnDataChanged();
        }

        /// <summary>
        /// Toggles the group's submenu flag, reading the group from Tag before DataContext; taps on
        /// anything other than a group are ignored.
        /// </summary>
        private void GroupSubMenuLabel_Click(object sender, TappedRoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe)
                return;

            var target = fe.Tag as TrayGroup ?? fe.DataContext as TrayGroup;
            if (target != null)
            {
                target.IsSubMenuGroup = !target.IsSubMenuGroup;
                OnDataChanged();
            }
        }

        private void AddGroup_Click(object sender, RoutedEventArgs e)
        {
            var name = _lang == "pl-PL" ? "Nowa Grupa (Edytuj)" : "New group (Edit)";
            TrayItems.Add(new TrayGroup
            {
                Name = name,
                IconPath = ""
            });
            RebuildFlatRows();
            ScrollTrayListToEnd();
            OnDataChanged();
        }

        /// <summary>
        /// Same as AddGroup_Click but creates a group with submenu menu behavior.
        /// </summary>
        private void AddSubMenu_Click(object sender, RoutedEventArgs e)
        {
            var name = _lang == "pl-PL" ? "Nowe podmenu (Edytuj)" : "New submenu (Edit)";
            TrayItems.Add(new TrayGroup
            {
                Name = name,
                IconPath = "",
                MenuBehavior = TrayGroupMenuBehavior.SubMenu
            });
            RebuildFlatRows();
            ScrollTrayListToEnd();
            OnDataChanged();
        }

        /// <summary>
        /// Queued so it runs after the current handler, once the new rows exist; UpdateLayout makes
        /// ScrollableHeight include them before the jump to the bottom.
        /// </summary>
        private void ScrollTrayListToEnd()
        {
            _dispatcher.TryEnqueue(() =>
            {
                TrayItemsScroller?.UpdateLayout();
                TrayItemsScroller?.ChangeView(null, TrayItemsScroller.ScrollableHeight, null, disableAnimation: true);
            });
        }

        /// <summary>
        /// Unsubscribing first keeps one handler per collection even when the same collection is
        /// hooked several times. The recursion reaches nested groups.
        /// </summary>
        private void HookCollection(ObservableCollection<ITrayItem> items)
        {
            items.CollectionChanged -= TrayCollection_Changed;
            items.CollectionChanged += TrayCollection_Changed;

            foreach (var group in items.OfType<TrayGroup>())
                HookCollection(group.Children);
        }

        /// <summary>
        /// For added or replaced items, points ParentCollection at the collection that raised the
        /// event and hooks new groups' children. Removals are not handled here;
        /// MoveItemToCollection sets ParentCollection itself.
        /// </summary>
        private void TrayCollection_Changed(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (_suppressTreeChanged)
                return;

            if (e.NewItems != null && sender is ObservableCollection<ITrayItem> collection)
            {
                foreach (var item in e.NewItems.OfType<ITrayItem>())
                    item.ParentCollection = collection;

                foreach (var group in e.NewItems.OfType<TrayGroup>())
                    HookCollection(group.Children);
            }
        }
    }
}
