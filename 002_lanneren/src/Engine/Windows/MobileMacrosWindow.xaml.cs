/*
 * Shows an editable list of mobile macros and their groups in a fixed-size popup window, built
 * from MobileMacroVault data and written back to it. The two DTO lists _groups and _items hold the
 * data: each edit, duplicate, delete, move or drop changes them, then Persist saves them and
 * Reload rebuilds the flat Rows collection the list binds to. Rows lays out each group as a
 * header, its items, an add-to-group placeholder and a below-group placeholder, followed by the
 * ungrouped items. Selection is kept as an Id string so it survives each rebuild, and it decides
 * which group new macros go into. Drag and drop runs through pointer handlers that capture the
 * pointer, show a ghost, mark a drop hint on the row under the pointer and commit on release.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Management;
using lanneren.Models;
using lanneren.Properties.Langs;
using lanneren.Services;
using Windows.Foundation;
using Windows.UI;

namespace lanneren.Engine.Windows
{
    public sealed partial class MobileMacrosWindow : lanneren.Core.Compat.AppWindowBase
    {
        /// <summary>
        /// Row under the pointer at press time; it becomes _dragRow only once the pointer moves far
        /// enough to start a drag.
        /// </summary>
        private MobileMacroRow _pressRow;
        private MobileMacroRow _dragRow;
        private Point _pressPoint;
        private bool _dragStarted;
        /// <summary>
        /// Id of the pointer that started the press; move, release and capture-lost events from
        /// other pointers are ignored. EndDrag resets it to 0.
        /// </summary>
        private uint _pressPointerId;
        /// <summary>
        /// Element holding pointer capture for the current press (MainView), so moves and the
        /// release still arrive when the pointer leaves the list.
        /// </summary>
        private UIElement _captureHost;
        private Border _dragGhost;
        /// <summary>
        /// Drop target and position computed by UpdateDropFromPointer; CommitDrop reads them and
        /// ClearDrop resets them.
        /// </summary>
        private MobileMacroRow _dropTargetRow;
        private DropPosition _dropPosition;

        public ObservableCollection<MobileMacroRow> Rows { get; } = new();
        private List<MobileMacroDto> _items = new();
        private List<MobileMacroGroupDto> _groups = new();
        private List<InstalledAppInfo> _apps = new();
        /// <summary>
        /// The selection is tracked by Id rather than by row object because Reload replaces every
        /// row instance; empty means no selection.
        /// </summary>
        private string _selectedId = "";

        public MobileMacrosWindow()
        {
            InitializeComponent();
            UsePopupDialogChrome(true);
            SetTitleBar(TitleBar);
            SetSize(760, 740);
            CenterOnScreen();
            // When the presenter is overlapped, the window stays at 760 by 740 and cannot be
            // resized, maximized or minimized; it is also hidden from window switchers.
            if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter p)
            {
                p.IsResizable = false;
                p.IsMaximizable = false;
                p.IsMinimizable = false;
            }
            WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
            MacroList.ItemsSource = Rows;
            // Rows are built synchronously, but the installed-app scan is started without
            // awaiting, so app search returns nothing until the scan finishes.
            Reload();
            _ = LoadAppsAsync();
        }

        /// <summary>
        /// Looks up a localized string for the current culture and falls back to the key itself
        /// when the resource is missing.
        /// </summary>
        private static string L(string key) =>
            lang.ResourceManager.GetString(key, lang.Culture) ?? key;

        private async Task LoadAppsAsync()
        {
            try
            {
                // The scan runs on the thread pool so the UI stays responsive; any failure leaves
                // an empty app list, which turns off search suggestions.
                _apps = await Task.Run(() => InstalledAppScanner.GetInstalledApplications());
            }
            catch
            {
                _apps = new List<InstalledAppInfo>();
            }
        }

        private void Reload()
        {
            // When the vault is not initialized, both lists become empty, so the window shows
            // nothing and Persist does not write later edits.
            if (MobileMacroVault.IsInitialized)
            {
                _items = MobileMacroVault.GetItems();
                _groups = MobileMacroVault.GetGroups();
            }
            else
            {
                _items = new List<MobileMacroDto>();
                _groups = new List<MobileMacroGroupDto>();
            }

            // Rebuilds the flat list from scratch. For groups A and B, with item a1 in A and u1
            // ungrouped, the order is: A header, a1, add-to-A, after-A, B header, add-to-B,
            // after-B, u1.
            Rows.Clear();
            var groupIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in _groups)
            {
                // A group without an Id gets no rows, and its Id is not added to groupIds, so
                // items pointing at it fall into the ungrouped tail below.
                if (string.IsNullOrWhiteSpace(g.Id)) continue;
                groupIds.Add(g.Id);
                Rows.Add(new MobileMacroRow
                {
                    Id = g.Id,
                    Name = string.IsNullOrWhiteSpace(g.Name) ? g.Id : g.Name,
                    KindLabel = L("mobile_macros_group_tag"),
                    IconPath = "",
                    IsGroup = true,
                    GroupId = g.Id,
                    Slot = MacroFlatSlot.Item,
                });
                // Group membership is compared ignoring case, here and in the tail filter, so an
                // item whose GroupId differs only in case still shows under its group.
                foreach (var it in _items.Where(i => string.Equals(i.GroupId, g.Id, StringComparison.OrdinalIgnoreCase)))
                    Rows.Add(MacroRow(it, depth: 1));
                // Placeholder rows get prefixed Ids so they stay distinct from the group header
                // and can be selected and used as drop targets; both carry the group's Id in
                // GroupId.
                Rows.Add(new MobileMacroRow
                {
                    Id = "add:" + g.Id,
                    GroupId = g.Id,
                    IsGroup = true,
                    Slot = MacroFlatSlot.AddToGroup,
                    Depth = 1,
                    PlaceholderLabel = string.Format(L("tray_settings_add_to_group"), string.IsNullOrWhiteSpace(g.Name) ? g.Id : g.Name),
                });
                Rows.Add(new MobileMacroRow
                {
                    Id = "after:" + g.Id,
                    GroupId = g.Id,
                    IsGroup = true,
                    Slot = MacroFlatSlot.AfterGroup,
                    PlaceholderLabel = L("tray_settings_drop_below_group"),
                });
            }

            // Ungrouped items, and items whose GroupId matches no shown group, appear at depth 0
            // after all groups, in _items order.
            foreach (var it in _items.Where(i => string.IsNullOrWhiteSpace(i.GroupId) || !groupIds.Contains(i.GroupId)))
                Rows.Add(MacroRow(it, depth: 0));

            MacroList.ItemsSource = Rows;
        }

        /// <summary>
        /// Converts a DTO into a display row, using the Id when the name is blank and a bundled
        /// default icon when no icon path is set.
        /// </summary>
        private static MobileMacroRow MacroRow(MobileMacroDto dto, int depth)
        {
            var name = string.IsNullOrWhiteSpace(dto.Name) ? dto.Id : dto.Name;
            return new MobileMacroRow
            {
                Id = dto.Id,
                Name = name,
                KindLabel = KindLabel(dto.Command),
                ExtraInfo = InstalledAppScanner.FormatStartCommandForUi(dto.Command),
                IconPath = string.IsNullOrWhiteSpace(dto.IconPath) ? "ms-appx:///Assets/Images/menu-icons/tray_shortcut_default.png" : dto.IconPath,
                IsGroup = false,
                GroupId = dto.GroupId ?? "",
                Depth = depth,
                Slot = MacroFlatSlot.Item,
                RunAsAdmin = dto.RunAsAdmin
            };
        }

        /// <summary>
        /// Mutations end here: both lists are saved when the vault is ready, then Rows is rebuilt
        /// so the view matches the lists.
        /// </summary>
        private void Persist()
        {
            if (MobileMacroVault.IsInitialized)
                MobileMacroVault.SetAll(_groups, _items);
            Reload();
        }

        /// <summary>
        /// Resolves the current selection against the rebuilt rows and returns null when that Id no
        /// longer exists.
        /// </summary>
        private MobileMacroRow SelectedRow() => Rows.FirstOrDefault(r => r.Id == _selectedId);

        private void Row_Tapped(object sender, TappedRoutedEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is MobileMacroRow row)
                _selectedId = row.Id ?? "";
        }

        /// <summary>
        /// Action buttons may carry their row in Tag or in DataContext; when neither holds a row,
        /// the selected row is used.
        /// </summary>
        private MobileMacroRow RowFromSender(object sender)
        {
            if (sender is FrameworkElement fe)
            {
                if (fe.Tag is MobileMacroRow rt) return rt;
                if (fe.DataContext is MobileMacroRow rd) return rd;
            }
            return SelectedRow();
        }

        /// <summary>
        /// Item lookups use exact, case-sensitive Id equality, unlike the case-insensitive group
        /// membership checks.
        /// </summary>
        private MobileMacroDto DtoById(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            foreach (var x in _items)
                if (x.Id == id) return x;
            return null;
        }

        private int GroupIndexById(string id)
        {
            for (int g = 0; g < _groups.Count; g++)
                if (_groups[g].Id == id) return g;
            return -1;
        }

        private int ItemIndexById(string id)
        {
            for (int i = 0; i < _items.Count; i++)
                if (_items[i].Id == id) return i;
            return -1;
        }

        /// <summary>
        /// Picks the group for a newly added macro from the selection. An add-to-group placeholder
        /// or a group header gives that group, a below-group placeholder or no selection gives
        /// ungrouped, and an item gives its own group.
        /// </summary>
        private string TargetGroupId()
        {
            var row = SelectedRow();
            if (row == null) return "";
            if (row.IsAddToGroup) return row.GroupId ?? "";
            if (row.IsAfterGroup) return "";
            if (row.IsGroup) return row.Id;
            return row.GroupId ?? "";
        }

        private async void AddGroup_Click(object sender, RoutedEventArgs e)
        {
            var name = await AskName(L("mobile_macros_group_add"), L("mobile_macros_group_name"), "");
            if (string.IsNullOrWhiteSpace(name)) return;
            // No Id is set here, so the group only gets rows in Reload if its DTO ends up with a
            // non-blank Id.
            _groups.Add(new MobileMacroGroupDto { Name = name.Trim() });
            Persist();
        }

        private async void Add_Click(object sender, RoutedEventArgs e)
        {
            var cfg = new TrayShortcut { Name = lang.mobile_macros_new };
            var dlg = new Tray_EditShortcutWindow(cfg);
            // cfg is converted only after the dialog confirms, so the result reflects whatever the
            // dialog left on that object.
            await dlg.ShowOwnedAsync(this);
            if (dlg.DialogResult != true) return;
            var dto = MobileMacroApi.FromShortcut(cfg);
            dto.GroupId = TargetGroupId();
            _items.Add(dto);
            Persist();
        }

        private async void AllPrograms_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Tray_SelectAppWindow();
            await dlg.ShowOwnedAsync(this);
            if (dlg.DialogResult == true && dlg.SelectedApp != null)
                await HandlePickedApp(dlg.SelectedApp);
        }

        private void AppSearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            // Only user typing refreshes suggestions; programmatic changes, such as clearing the
            // text after a pick, are ignored.
            if (args.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
            var q = (sender.Text ?? "").Trim();
            if (q.Length < 1 || _apps.Count == 0)
            {
                sender.ItemsSource = Array.Empty<InstalledAppInfo>();
                return;
            }

            // Matches a case-insensitive substring of the display name and shows at most 12
            // suggestions; apps with blank names are skipped.
            sender.ItemsSource = _apps
                .Where(a => !string.IsNullOrWhiteSpace(a.DisplayName)
                    && a.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Take(12)
                .ToList();
        }

        private async void AppSearchBox_SuggestionChosen(AutoSuggestBox sender,
            AutoSuggestBoxSuggestionChosenEventArgs args)
        {
            if (args.SelectedItem is InstalledAppInfo app)
                await HandlePickedApp(app);
            // The box is cleared after the pick is handled, whether or not the chosen item was an
            // app.
            sender.Text = "";
            sender.ItemsSource = Array.Empty<InstalledAppInfo>();
        }

        private async Task HandlePickedApp(InstalledAppInfo app)
        {
            if (app == null) return;
            var cfg = ToShortcut(app);
            // An app with no resolvable launch command can neither be run nor stored, so only an
            // informational dialog is shown.
            if (string.IsNullOrWhiteSpace(cfg.Command))
            {
                var dlg = new ContentDialog
                {
                    Title = string.IsNullOrWhiteSpace(app.DisplayName) ? L("mobile_macros_title") : app.DisplayName,
                    Content = L("mobile_macros_no_start"),
                    CloseButtonText = L("mobile_macros_cancel"),
                    XamlRoot = Content.XamlRoot,
                    RequestedTheme = ElementTheme.Dark
                };
                _ = await dlg.ShowAsync();
                return;
            }

            var choice = await AskRunOrAdd(string.IsNullOrWhiteSpace(app.DisplayName) ? cfg.Command : app.DisplayName);
            // The launch task is not awaited, so the handler returns while the app starts; a
            // cancelled choice (null) does nothing.
            if (choice == "run")
                TrayLaunchService.LaunchShortcutAsync(cfg);
            else if (choice == "add")
            {
                var dto = MobileMacroApi.FromShortcut(cfg);
                dto.GroupId = TargetGroupId();
                _items.Add(dto);
                Persist();
            }
        }

        /// <summary>
        /// Builds a shortcut from the scanned app, with empty strings for a missing name, arguments
        /// and source type, and null instead of a blank icon path.
        /// </summary>
        private static TrayShortcut ToShortcut(InstalledAppInfo app)
        {
            var cmd = InstalledAppScanner.ResolveLaunchCommand(app);
            var icon = app.IconPath;
            return new TrayShortcut
            {
                Name = app.DisplayName ?? string.Empty,
                Command = cmd,
                Arguments = app.Arguments ?? string.Empty,
                SourceType = app.SourceType ?? string.Empty,
                IconPath = string.IsNullOrWhiteSpace(icon) ? null : icon
            };
        }

        /// <summary>
        /// Maps the dialog result to "run" for the primary button, "add" for the secondary button,
        /// and null when the dialog is closed.
        /// </summary>
        private async Task<string> AskRunOrAdd(string title)
        {
            var dlg = new ContentDialog
            {
                Title = title,
                PrimaryButtonText = L("mobile_macros_run"),
                SecondaryButtonText = L("mobile_macros_add_list"),
                CloseButtonText = L("mobile_macros_cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot,
                RequestedTheme = ElementTheme.Dark
            };
            var r = await dlg.ShowAsync();
            if (r == ContentDialogResult.Primary) return "run";
            if (r == ContentDialogResult.Secondary) return "add";
            return null;
        }

        private async Task<string> AskName(string title, string placeholder, string current)
        {
            var box = new TextBox
            {
                Text = current ?? "",
                PlaceholderText = placeholder,
                MinWidth = 280
            };
            var dlg = new ContentDialog
            {
                Title = title,
                Content = box,
                PrimaryButtonText = "OK",
                CloseButtonText = L("mobile_macros_cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot,
                RequestedTheme = ElementTheme.Dark
            };
            var r = await dlg.ShowAsync();
            // Returns null on cancel; callers treat null and whitespace-only text alike as no
            // change.
            if (r != ContentDialogResult.Primary) return null;
            return box.Text;
        }

        private async void RowEdit_Click(object sender, RoutedEventArgs e)
        {
            var row = RowFromSender(sender);
            // Placeholder rows have nothing to edit. Selecting the row first keeps later toolbar
            // actions aimed at it.
            if (row == null || row.IsPlaceholder) return;
            _selectedId = row.Id;
            // Groups can only be renamed; the trimmed name replaces the old one in place.
            if (row.IsGroup)
            {
                var gi = GroupIndexById(row.Id);
                if (gi < 0) return;
                var name = await AskName(L("mobile_macros_group_add"), L("mobile_macros_group_name"), _groups[gi].Name);
                if (string.IsNullOrWhiteSpace(name)) return;
                _groups[gi].Name = name.Trim();
                Persist();
                return;
            }
            var dto = DtoById(row.Id);
            if (dto == null) return;
            var cfg = MobileMacroApi.ToShortcut(dto);
            var dlg = new Tray_EditShortcutWindow(cfg);
            await dlg.ShowOwnedAsync(this);
            if (dlg.DialogResult != true) return;
            // The converted DTO takes back the original Id and GroupId so the macro keeps its
            // identity and group. It replaces the old DTO at the same index, so its position is
            // kept.
            var updated = MobileMacroApi.FromShortcut(cfg);
            updated.Id = dto.Id;
            updated.GroupId = dto.GroupId;
            var itemIndex = ItemIndexById(row.Id);
            if (itemIndex >= 0) _items[itemIndex] = updated;
            Persist();
        }

        private void RowDelete_Click(object sender, RoutedEventArgs e)
        {
            var row = RowFromSender(sender);
            if (row == null || row.IsPlaceholder) return;
            _selectedId = row.Id;
            // Deleting a group keeps its items: each one whose GroupId matches is made ungrouped
            // and so shows in the tail after all groups.
            if (row.IsGroup)
            {
                var gi = GroupIndexById(row.Id);
                if (gi < 0) return;
                var gid = _groups[gi].Id;
                _groups.RemoveAt(gi);
                foreach (var it in _items)
                    if (string.Equals(it.GroupId, gid, StringComparison.OrdinalIgnoreCase))
                        it.GroupId = "";
                _selectedId = "";
                Persist();
                return;
            }
            var i = ItemIndexById(row.Id);
            if (i < 0) return;
            _items.RemoveAt(i);
            _selectedId = "";
            Persist();
        }

        private void RowDuplicate_Click(object sender, RoutedEventArgs e)
        {
            var row = RowFromSender(sender);
            if (row == null || row.IsPlaceholder) return;
            if (row.IsGroup)
            {
                var gi = GroupIndexById(row.Id);
                if (gi < 0) return;
                var src = _groups[gi];
                // The copy is placed right after the source group. Its items are cloned with new
                // 32-hex-digit Ids, pointed at the copy's Id and appended to the end of _items,
                // keeping their relative order.
                var copy = new MobileMacroGroupDto { Name = src.Name };
                _groups.Insert(gi + 1, copy);
                var items = new List<MobileMacroDto>();
                foreach (var it in _items)
                    if (string.Equals(it.GroupId, src.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        var c = it.Clone();
                        c.Id = Guid.NewGuid().ToString("N");
                        c.GroupId = copy.Id;
                        items.Add(c);
                    }
                _items.AddRange(items);
                Persist();
                return;
            }
            var dto = DtoById(row.Id);
            if (dto == null) return;
            // A single item clone gets a new Id and is inserted right after the source, so it
            // shows just below it in the same group.
            var clone = dto.Clone();
            clone.Id = Guid.NewGuid().ToString("N");
            var idx = ItemIndexById(row.Id);
            if (idx >= 0) _items.Insert(idx + 1, clone);
            else _items.Add(clone);
            Persist();
        }

        private void MoveUp_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedRow();
            if (row == null) return;
            if (row.IsGroup)
            {
                var gi = GroupIndexById(row.Id);
                // gi of 0 (first group) or -1 (not found) leaves the order unchanged.
                if (gi <= 0) return;
                (_groups[gi - 1], _groups[gi]) = (_groups[gi], _groups[gi - 1]);
                Persist(); return;
            }
            var idx = ItemIndexById(row.Id);
            // Items move among siblings of the same group in the flat _items list. For [a(G),
            // b(none), c(G)], moving c up swaps it with a and gives [c, b, a], so c is now first
            // in G while b stays ungrouped.
            var prev = PrevSibling(idx);
            if (idx < 0 || prev < 0) return;
            (_items[prev], _items[idx]) = (_items[idx], _items[prev]);
            Persist();
        }

        private void MoveDown_Click(object sender, RoutedEventArgs e)
        {
            var row = SelectedRow();
            if (row == null) return;
            if (row.IsGroup)
            {
                var gi = GroupIndexById(row.Id);
                // The last group, or a group that is not found, cannot move down.
                if (gi < 0 || gi >= _groups.Count - 1) return;
                (_groups[gi + 1], _groups[gi]) = (_groups[gi], _groups[gi + 1]);
                Persist(); return;
            }
            var idx = ItemIndexById(row.Id);
            var next = NextSibling(idx);
            if (idx < 0 || next < 0) return;
            (_items[next], _items[idx]) = (_items[idx], _items[next]);
            Persist();
        }

        /// <summary>
        /// Scans backwards for the nearest item in the same group, comparing GroupIds
        /// case-insensitively with null treated as empty; returns -1 when there is none.
        /// </summary>
        private int PrevSibling(int index)
        {
            if (index <= 0) return -1;
            var grp = _items[index].GroupId ?? "";
            for (int k = index - 1; k >= 0; k--)
                if (string.Equals(_items[k].GroupId ?? "", grp, StringComparison.OrdinalIgnoreCase))
                    return k;
            return -1;
        }

        private int NextSibling(int index)
        {
            // A negative index or the last item has no next sibling.
            if (index < 0 || index >= _items.Count - 1) return -1;
            var grp = _items[index].GroupId ?? "";
            for (int k = index + 1; k < _items.Count; k++)
                if (string.Equals(_items[k].GroupId ?? "", grp, StringComparison.OrdinalIgnoreCase))
                    return k;
            return -1;
        }

        private void Exit_func(object sender, RoutedEventArgs e) => SafeDismiss();

        private void MacroList_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // With a mouse, only the left button can start a drag; touch and pen presses go on to
            // the next check.
            if (e.Pointer.PointerDeviceType == PointerDeviceType.Mouse
                && !e.GetCurrentPoint(null).Properties.IsLeftButtonPressed)
                return;

            // A press inside any Button, such as a row action button, is left to that button so
            // its click still works and no drag begins.
            if (IsChrome(e.OriginalSource as DependencyObject))
            {
                _pressRow = null;
                return;
            }
            _pressRow = FindRowFromSource(e.OriginalSource as DependencyObject);
            if (_pressRow == null || _pressRow.IsPlaceholder) return;
            // Capturing on MainView rather than on the list keeps move and release events coming
            // for this pointer while it passes over other elements.
            _captureHost = MainView;
            _pressPoint = e.GetCurrentPoint(_captureHost).Position;
            _pressPointerId = e.Pointer.PointerId;
            _dragStarted = false;
            _captureHost.CapturePointer(e.Pointer);
        }

        private void MacroList_PointerMoved(object sender, PointerRoutedEventArgs e)
        {
            if (e.Pointer.PointerId != _pressPointerId) return;
            if (!e.GetCurrentPoint(null).Properties.IsLeftButtonPressed) return;

            var captureHost = _captureHost ?? MainView;
            var posInMain = e.GetCurrentPoint(captureHost).Position;
            if (!_dragStarted)
            {
                if (_pressRow == null) return;
                // A drag begins once the pointer has moved 5 or more units along either axis from
                // the press point. A move from (100,100) to (103,104) is ignored, while one to
                // (100,106) starts the drag.
                if (Math.Abs(posInMain.X - _pressPoint.X) < 5 && Math.Abs(posInMain.Y - _pressPoint.Y) < 5)
                    return;
                _dragStarted = true;
                _dragRow = _pressRow;
                ShowGhost(_pressRow.Name);
            }

            MoveGhost(e);
            UpdateDropFromPointer(e);
        }

        private void MacroList_PointerReleased(object sender, PointerRoutedEventArgs e)
        {
            if (e.Pointer.PointerId != _pressPointerId) return;
            // Whether to commit is read before capture is released, because releasing may raise
            // capture-lost, which resets the drag state through EndDrag.
            var commit = _dragStarted;
            // Errors from releasing capture are swallowed so the drag state is still cleaned up.
            try { _captureHost?.ReleasePointerCapture(e.Pointer); }
            catch { }
            EndDrag(commit);
        }

        private void MacroList_PointerCaptureLost(object sender, PointerRoutedEventArgs e)
        {
            if (e.Pointer.PointerId != _pressPointerId) return;
            // Losing capture ends the drag, and a drop that had already started is still
            // committed.
            EndDrag(_dragStarted);
        }

        private void EndDrag(bool commit)
        {
            // Only a drag that actually started is committed; the _dragStarted check makes a
            // second EndDrag, after state was reset, change no data.
            if (commit && _dragStarted && _dragRow != null)
                CommitDrop();
            ClearDrop();
            DragGhostLayer?.Children.Clear();
            _dragGhost = null;
            _dragRow = null;
            _pressRow = null;
            _dragStarted = false;
            _captureHost = null;
            _pressPointerId = 0;
        }

        private void ShowGhost(string name)
        {
            if (DragGhostLayer == null) return;
            DragGhostLayer.Children.Clear();
            // The ghost ignores hit testing so it does not take pointer input over the rows.
            _dragGhost = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(200, 40, 48, 60)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(255, 76, 125, 255)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 6, 10, 6),
                CornerRadius = new CornerRadius(5),
                IsHitTestVisible = false,
                Child = new TextBlock
                {
                    Text = name ?? "",
                    Foreground = new SolidColorBrush(Color.FromArgb(255, 228, 228, 228))
                }
            };
            DragGhostLayer.Children.Add(_dragGhost);
        }

        private void MoveGhost(PointerRoutedEventArgs e)
        {
            if (_dragGhost == null || DragGhostLayer == null) return;
            var p = e.GetCurrentPoint(DragGhostLayer).Position;
            // The 12 and 8 offsets place the ghost below and to the right of the pointer instead
            // of under it.
            Canvas.SetLeft(_dragGhost, p.X + 12);
            Canvas.SetTop(_dragGhost, p.Y + 8);
        }

        private void UpdateDropFromPointer(PointerRoutedEventArgs e)
        {
            var (target, targetFrame) = FindRowAtPointer(e);
            // Hovering over no row, or over the dragged row itself, shows no hint and leaves
            // nothing to commit.
            if (target == null || _dragRow == null || target.Id == _dragRow.Id)
            {
                ClearDrop();
                return;
            }

            // yRatio is the pointer's height within the target row, 0 at the top and 1 at the
            // bottom; it falls back to 0.5 when the row has no height or the point cannot be read.
            double yRatio = 0.5;
            if (targetFrame != null && targetFrame.ActualHeight > 0)
            {
                try
                {
                    var pt = e.GetCurrentPoint(targetFrame).Position;
                    yRatio = pt.Y / targetFrame.ActualHeight;
                }
                catch { yRatio = 0.5; }
            }
            yRatio = Math.Clamp(yRatio, 0, 1);

            // Cases not handled below split the row in half: above the middle means Above, and
            // from the middle down means Below.
            DropPosition pos;
            // Placeholders fix the position: add-to-group means In, and below-group means Below.
            if (target.IsAddToGroup)
                pos = DropPosition.In;
            else if (target.IsAfterGroup)
                pos = DropPosition.Below;
            else if (target.IsGroup && !_dragRow.IsGroup)
            {
                // An item over a group header uses three bands. For a header 40 high, y 8 gives
                // 0.2 and Above, y 20 gives 0.5 and In, and y 36 gives 0.9 and Below; the
                // boundaries 0.28 and 0.72 go to Above and Below.
                const double band = 0.28;
                if (yRatio > band && yRatio < 1 - band)
                    pos = DropPosition.In;
                else
                    pos = yRatio <= band ? DropPosition.Above : DropPosition.Below;
            }
            else
                pos = yRatio < 0.5 ? DropPosition.Above : DropPosition.Below;

            // Groups cannot be nested, so a group dropped into a group shows no hint.
            if (pos == DropPosition.In && _dragRow.IsGroup)
            {
                ClearDrop();
                return;
            }

            // Old hints are cleared before the new one is set, so only one row shows a hint.
            ClearDrop();
            _dropTargetRow = target;
            _dropPosition = pos;
            target.DropHint = pos;
        }

        private void ClearDrop()
        {
            if (_dropTargetRow != null)
                _dropTargetRow.DropHint = DropPosition.None;
            _dropPosition = DropPosition.None;
            // Hints are reset on all rows, so no stale hint remains even if it was set on a row
            // other than the tracked target.
            foreach (var r in Rows)
                r.DropHint = DropPosition.None;
            _dropTargetRow = null;
        }

        private void CommitDrop()
        {
            var dragRow = _dragRow;
            var target = _dropTargetRow;
            var pos = _dropPosition;
            // A drop needs a drag row, a target and a position; placeholder rows are never
            // dragged.
            if (dragRow == null || target == null || pos == DropPosition.None) return;
            if (dragRow.IsPlaceholder) return;

            if (dragRow.IsGroup)
            {
                var from = GroupIndexById(dragRow.Id);
                // A group is dropped relative to a group id: a placeholder gives its GroupId, a
                // header gives its own Id, and an item row gives an empty id for the lookup.
                var tid = target.IsPlaceholder ? target.GroupId : (target.IsGroup ? target.Id : "");
                var to = GroupIndexById(tid);
                if (from < 0 || to < 0 || from == to) return;
                var dtoG = _groups[from];
                _groups.RemoveAt(from);
                // Removing the source shifts later indexes down by one. For groups [A,B,C,D],
                // dragging B below D: from is 1 and to is 3; after removal [A,C,D], to becomes 2,
                // Below makes it 3, giving [A,C,D,B]; Above would give [A,C,B,D].
                if (from < to) to--;
                if (pos == DropPosition.Below) to++;
                // Clamping keeps the index within the valid insert range of 0 to Count.
                if (to < 0) to = 0;
                if (to > _groups.Count) to = _groups.Count;
                _groups.Insert(to, dtoG);
                Persist();
                return;
            }

            var dto = DtoById(dragRow.Id);
            if (dto == null) return;
            _items.Remove(dto);
            // Dropping into a group moves the item to that group and places it after the group's
            // last item in _items, or at the end when the group has none.
            if (pos == DropPosition.In || target.IsAddToGroup)
            {
                // A header gives its own Id; a placeholder gives the GroupId it carries.
                var tgid = (target.IsGroup && !target.IsPlaceholder) ? target.Id : target.GroupId;
                dto.GroupId = tgid ?? "";
                var li = _items.FindLastIndex(x => string.Equals(x.GroupId, dto.GroupId, StringComparison.OrdinalIgnoreCase));
                if (li >= 0) _items.Insert(li + 1, dto);
                else _items.Add(dto);
            }
            else if (target.IsAfterGroup)
            {
                // Dropping on a below-group placeholder makes the item ungrouped and appends it,
                // which shows it last in the ungrouped tail.
                dto.GroupId = "";
                _items.Add(dto);
            }
            else if (!target.IsPlaceholder && !target.IsGroup)
            {
                // Dropping on another item takes that item's group and lands directly above or
                // below it in _items. The index is read after the dragged item was removed, so it
                // already matches the shortened list.
                var tgt = DtoById(target.Id);
                dto.GroupId = tgt?.GroupId ?? "";
                var ti = tgt == null ? -1 : _items.IndexOf(tgt);
                if (ti < 0) _items.Add(dto);
                else _items.Insert(pos == DropPosition.Above ? ti : ti + 1, dto);
            }
            else
            {
                // The remaining case is an item dropped above or below a group header, which makes
                // it ungrouped and appends it to the end.
                dto.GroupId = "";
                _items.Add(dto);
            }
            Persist();
        }

        /// <summary>
        /// Walks up the visual tree from the pressed element and reports whether that element or
        /// any ancestor is a Button.
        /// </summary>
        private static bool IsChrome(DependencyObject src)
        {
            while (src != null)
            {
                if (src is Button) return true;
                src = VisualTreeHelper.GetParent(src);
            }
            return false;
        }

        /// <summary>
        /// Walks up from the element to the first one whose Tag or DataContext is a row; Tag is
        /// checked first.
        /// </summary>
        private static MobileMacroRow FindRowFromSource(DependencyObject src)
        {
            while (src != null)
            {
                if (src is FrameworkElement fe)
                {
                    if (fe.Tag is MobileMacroRow rt) return rt;
                    if (fe.DataContext is MobileMacroRow rd) return rd;
                }
                src = VisualTreeHelper.GetParent(src);
            }
            return null;
        }

        private (MobileMacroRow, FrameworkElement) FindRowAtPointer(PointerRoutedEventArgs e)
        {
            // The position is taken relative to the window content so it matches the host
            // coordinates the hit test expects; without that content it uses the point relative to
            // the window.
            var root = (this.MacroList)?.XamlRoot?.Content;
            var pos = root != null ? e.GetCurrentPoint(root).Position : e.GetCurrentPoint(null).Position;
            var hits = VisualTreeHelper.FindElementsInHostCoordinates(pos, this.MacroList);
            foreach (var o in hits)
            {
                var row = FindRowFromSource(o);
                if (row == null) continue;
                FrameworkElement frame = o as FrameworkElement;
                // Climbs to the element that owns the row, so the drop ratio is measured against
                // the whole row container rather than the inner hit element; uses the hit element
                // when no owner is found.
                while (frame != null && frame.Tag as MobileMacroRow != row && frame.DataContext as MobileMacroRow != row)
                    frame = VisualTreeHelper.GetParent(frame) as FrameworkElement;
                return (row, frame ?? (o as FrameworkElement));
            }
            return (null, null);
        }

        /// <summary>
        /// Maps the detected command kind to a short tag; any kind not listed shows as EXE.
        /// </summary>
        private static string KindLabel(string command)
        {
            return TrayShortcutCommandHelper.DetectKind(command) switch
            {
                TrayShortcutCommandKind.Url => "URL",
                TrayShortcutCommandKind.Folder => "DIR",
                TrayShortcutCommandKind.Shell => "SHELL",
                TrayShortcutCommandKind.Steam => "STEAM",
                TrayShortcutCommandKind.Epic => "EPIC",
                _ => "EXE"
            };
        }
    }
}
