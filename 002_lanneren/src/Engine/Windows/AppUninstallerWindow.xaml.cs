/*
 * Drives a window that lists installed programs and games, uninstalls them, and scans for and
 * deletes leftover files, folders, shortcuts and registry entries. LoadAsync builds the program
 * list from AppUninstallCatalog on the thread pool, and ApplyFilter then filters and sorts it for
 * display. Uninstall_Click and Scan_Click hand a target to ShowAppLeftoversAsync, which switches
 * to the per-app cleanup view and runs RunScanAsync. The shared _busy flag blocks overlapping
 * work, and _closed stops late callbacks once the window is gone. Background progress reaches the
 * UI through Pulse. Epoch counters let a newer load or scan discard icon and size results from an
 * older one.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using Windows.ApplicationModel.DataTransfer;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Domain.Tools;

namespace lanneren.Engine.Windows
{
    /// <summary>应用卸载与残留清理的独立窗口。</summary>
    public sealed partial class AppUninstallerWindow : AppWindowBase
    {
        /// <summary>
        /// Mode keys. Tab_Click passes a clicked element's Tag straight to SwitchMode, so these
        /// strings must match those tags; they also key cached scan results in _results.
        /// </summary>
        private const string ModePrograms = "programs";
        private const string ModeOrphans = "orphans";
        private const string ModeShortcuts = "shortcuts";
        private const string ModeEntries = "entries";
        /// <summary>
        /// The per-app leftover view. It is reached only through ShowAppLeftoversAsync, never from
        /// a tab, and it hides the tab row.
        /// </summary>
        private const string ModeApp = "app";

        /// <summary>
        /// Every catalog entry from the last load, unfiltered. ApplyFilter derives the visible list
        /// from it on each call.
        /// </summary>
        private readonly List<UninstallRow> _rows = [];
        /// <summary>
        /// Bound to LeftoverList. It holds only the rows of the mode currently shown, in display
        /// order.
        /// </summary>
        private readonly ObservableCollection<LeftoverRow> _leftovers = [];
        /// <summary>
        /// Cached leftover rows per mode. A missing key and a null value both make ShowLeftoverRows
        /// show the not-yet-scanned state. An empty list means the scan ran and found nothing.
        /// </summary>
        private readonly Dictionary<string, List<LeftoverRow>> _results = [];
        private string _mode = ModePrograms;
        /// <summary>
        /// One of "all", "apps" or "games". Any other value shows every row.
        /// </summary>
        private string _filter = "all";
        private string _sort = "name";
        private string _cleanSort = "item";
        private string _logBase = "";
        /// <summary>
        /// The program whose leftovers the app mode shows. RunScanAsync copies it before starting
        /// its worker.
        /// </summary>
        private UninstallTarget? _appTarget;
        private bool _sortDesc;
        private bool _cleanSortDesc;
        private bool _busy;
        private bool _closed;
        private bool _proDenied;
        /// <summary>
        /// Bumped for each catalog load. Icon work started for an older value stops and drops its
        /// results.
        /// </summary>
        private int _iconEpoch;
        /// <summary>
        /// Bumped for each leftover scan, so late size results from an earlier scan are ignored.
        /// </summary>
        private int _sizeEpoch;
        private Style? _tipStyle;
        /// <summary>
        /// One timer, created on first use and reused by every BeginLog. It animates trailing dots
        /// on the progress text.
        /// </summary>
        private DispatcherTimer? _logTimer;
        private int _logDots;
        private TextBlock? _logText;
        private ProgressBar? _logBar;

        public AppUninstallerWindow()
        {
            InitializeComponent();
            // Window setup comes first. SwitchMode is not called here, so the program view stays
            // as laid out and only the headers and the empty details pane are prepared. The
            // catalog load is started without awaiting.
            UsePopupChromeBelowOthers(true);
            SetTitleBar(TitleBar);
            SetSize(1060, 800);
            SetMinSize(720, 520);
            CenterOnScreen();
            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsResizable = true;
                presenter.IsMaximizable = true;
            }
            // Every background callback checks this flag, so work that finishes after closing does
            // not touch disposed controls.
            Closed += (_, _) => _closed = true;
            LeftoverList.ItemsSource = _leftovers;
            UpdateSortHeaders();
            UpdateCleanSortHeaders();
            ShowDetails(null);
            // Fire-and-forget. LoadAsync reports its own failures in DetailMeta.
            LoadAsync();
        }

        private void Minimize_func(object sender, RoutedEventArgs e)
        {
            if (AppWindow.Presenter is OverlappedPresenter presenter) presenter.Minimize();
        }

        private void Exit_func(object sender, RoutedEventArgs e) => Close();

        private void Tab_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is string mode) SwitchMode(mode);
        }

        /// <summary>
        /// Toggles panels between the program list and the cleanup view. For cleanup modes it also
        /// sets the header, then shows that mode's cached rows, or the pre-scan empty state when
        /// none are cached.
        /// </summary>
        private void SwitchMode(string mode)
        {
            _mode = mode;
            var cleanup = mode != ModePrograms;
            TabsRow.Visibility = mode == ModeApp ? Visibility.Collapsed : Visibility.Visible;
            ProgramsTools.Visibility = cleanup ? Visibility.Collapsed : Visibility.Visible;
            ProgramsPanel.Visibility = cleanup ? Visibility.Collapsed : Visibility.Visible;
            CleanupPanel.Visibility = cleanup ? Visibility.Visible : Visibility.Collapsed;
            BackButton.Visibility = mode == ModeApp ? Visibility.Visible : Visibility.Collapsed;
            // Program mode needs no header, so it skips the glyph, title and cache work below.
            if (!cleanup) return;
            (string glyph, string title, string desc) = mode switch
            {
                ModeOrphans => ("\uE721", L("UninstallTool_OrphansTitle"), L("UninstallTool_OrphansDesc")),
                ModeShortcuts => ("\uE71B", L("UninstallTool_ShortcutsTitle"), L("UninstallTool_ShortcutsDesc")),
                ModeEntries => ("\uE7BA", L("UninstallTool_EntriesTitle"), L("UninstallTool_EntriesDesc")),
                _ => ("\uE74D", _appTarget?.DisplayName ?? "", L("UninstallTool_LeftoverHint")),
            };
            CleanupGlyph.Glyph = glyph;
            CleanupEmptyGlyph.Glyph = glyph;
            CleanupTitle.Text = title;
            CleanupDesc.Text = desc;
            // Only the orphan scan gets the warning colours.
            bool orphan = mode == ModeOrphans;
            CleanupIconWell.Background = Brush(orphan ? "SwWarnSoftBrush" : "SwCardHiBrush");
            CleanupGlyph.Foreground = Brush(orphan ? "SwWarnBrush" : "SwAccHiBrush");
            // TryGetValue leaves cached null when the mode has never been scanned, and
            // ShowLeftoverRows treats that as not scanned.
            _results.TryGetValue(mode, out var cached);
            ShowLeftoverRows(cached);
        }

        private void Filter_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is string filter)
            {
                _filter = filter;
                ApplyFilter();
            }
        }

        private void Sort_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.Tag is not string sort) return;
            // Clicking the active column flips the direction. A new column starts ascending only
            // for name and descending for kind, source, date and size. For example, clicking size
            // from name sorts the largest first.
            if (_sort == sort) _sortDesc = !_sortDesc;
            else { _sort = sort; _sortDesc = sort != "name"; }
            UpdateSortHeaders();
            ApplyFilter();
        }

        private void CleanSort_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.Tag is not string sort) return;
            if (_cleanSort == sort) _cleanSortDesc = !_cleanSortDesc;
            else { _cleanSort = sort; _cleanSortDesc = sort != "item"; }
            UpdateCleanSortHeaders();
            // Re-sorts the cached rows in place without rescanning. Nothing happens if this mode
            // has no results yet.
            if (_results.TryGetValue(_mode, out var rows)) ShowLeftoverRows(rows);
        }

        private void UpdateSortHeaders()
        {
            SortName.Content = SortHeader(L("UninstallTool_ColName"), _sort == "name", _sortDesc);
            SortKind.Content = SortHeader(L("UninstallTool_ColKind"), _sort == "kind", _sortDesc);
            SortSource.Content = SortHeader(L("UninstallTool_ColSource"), _sort == "source", _sortDesc);
            SortDate.Content = SortHeader(L("UninstallTool_ColDate"), _sort == "date", _sortDesc);
            SortSize.Content = SortHeader(L("UninstallTool_ColSize"), _sort == "size", _sortDesc);
            foreach (Button header in new[] { SortName, SortKind, SortSource, SortDate, SortSize })
                SetTip(header, L("UninstallTool_TipSort"));
        }

        private void UpdateCleanSortHeaders()
        {
            SortItem.Content = SortHeader(L("UninstallTool_ColItem"), _cleanSort == "item", _cleanSortDesc);
            SortCleanSize.Content = SortHeader(L("UninstallTool_ColSize"), _cleanSort == "size", _cleanSortDesc);
            SortCleanDate.Content = SortHeader(L("UninstallTool_ColModified"), _cleanSort == "modified", _cleanSortDesc);
            foreach (Button header in new[] { SortItem, SortCleanSize, SortCleanDate })
                SetTip(header, L("UninstallTool_TipSort"));
        }

        /// <summary>
        /// Builds header content from the label plus a direction arrow shown only on the active
        /// column. The label turns brighter when active.
        /// </summary>
        private static object SortHeader(string text, bool active, bool descending)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            panel.Children.Add(new TextBlock { Text = text, FontSize = 11.5, Foreground = Brush(active ? "SwFgBrush" : "SwDimBrush") });
            if (active) panel.Children.Add(new FontIcon { Glyph = descending ? "\uE70D" : "\uE70E", FontSize = 9, Foreground = Brush("SwAccHiBrush") });
            return panel;
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();
        private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

        /// <summary>
        /// Reloads the catalog. It refuses while another operation is busy or when DenyWithoutPro
        /// reports no access.
        /// </summary>
        private async Task LoadAsync()
        {
            if (DenyWithoutPro() || _busy) return;
            SetBusy(true);
            BeginLog(ProgramsScanHud, ProgramsScanLog, ProgramsScanBar);
            EmptyPrograms.Visibility = Visibility.Collapsed;
            try
            {
                // The catalog load runs on the thread pool and reports stages through Pulse. Pulse
                // marshals each update back to the UI.
                var targets = await Task.Run(() => AppUninstallCatalog.Load(Pulse));
                // The window may have closed while loading. The finally block also skips its UI
                // work in that case.
                if (_closed) return;
                _rows.Clear();
                foreach (var target in targets) _rows.Add(new UninstallRow(target));
                UpdateStats();
                EndLog(); // the HUD goes first, so ApplyFilter can show the empty state for an empty list
                ApplyFilter();
                // A copy of _rows is passed, so a later reload that clears _rows cannot disturb
                // this enumeration. The bumped epoch cancels icon work from any earlier load.
                LoadIconsAsync([.. _rows], ++_iconEpoch);
            }
            catch (Exception ex) { DetailMeta.Text = string.Format(L("UninstallTool_Failed"), ex.Message); }
            finally { if (!_closed) { EndLog(); SetBusy(false); } }
        }

        // 图标解析放到线程池里逐个进行，主线程只负责落位；
        // 每次落位前核对轮号，被新扫描打断就整批作废。
        private Task LoadIconsAsync(List<UninstallRow> rows, int epoch) => Task.Run(() =>
        {
            foreach (var row in rows)
            {
                // Checked before each icon is resolved, because resolving can involve file work
                // for every row.
                if (_closed || epoch != _iconEpoch) return;
                var file = ResolveIconFile(row.Target.IconSource);
                if (file == null) continue;
                UiDispatcher.BeginInvoke(() =>
                {
                    // Checked again on the UI thread, since a new load may have started between
                    // queuing and running.
                    if (_closed || epoch != _iconEpoch) return;
                    row.Icon = BitmapDecodeHelper.LoadFromFile(file, 44);
                    // The details pane shows a copy of the icon, so it is refreshed when the
                    // selected row's icon arrives.
                    if (AppsList.SelectedItem == row) ShowDetails(row);
                });
            }
        });

        /// <summary>
        /// Returns a loadable image path. Common image formats are used as they are. An .exe or
        /// .dll goes through TrayShortcutIconHelper to get a cached icon file. Missing paths and
        /// other types give null and no icon.
        /// </summary>
        private static string? ResolveIconFile(string source)
        {
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source)) return null;
            var ext = Path.GetExtension(source).ToLowerInvariant();
            if (ext is ".png" or ".jpg" or ".jpeg" or ".ico" or ".bmp" or ".gif") return source;
            return ext is ".exe" or ".dll" ? TrayShortcutIconHelper.TryCacheIconFromPath(source) : null;
        }

        private void UpdateStats()
        {
            // Sizes are stored in kilobytes. For example, 2048 KB becomes 2,097,152 bytes and
            // shows as "2 MB".
            StatApps.Text = _rows.Count(r => !r.Target.IsGame).ToString();
            StatGames.Text = _rows.Count(r => r.Target.IsGame).ToString();
            long kb = _rows.Sum(r => r.Target.SizeKb);
            StatSize.Text = kb > 0 ? FormatBytes(kb * 1024) : "-";
        }

        private void ApplyFilter()
        {
            // Filtering, search and sort are all reapplied from _rows on every call, so this can
            // run after any change to them.
            var query = (SearchTextBox.Text ?? "").Trim();
            IEnumerable<UninstallRow> rows = _rows;
            if (_filter == "apps") rows = rows.Where(r => !r.Target.IsGame);
            else if (_filter == "games") rows = rows.Where(r => r.Target.IsGame);
            // Search matches the display name, the publisher or the localized source label,
            // ignoring case.
            if (query.Length > 0)
                rows = rows.Where(r => r.Target.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || r.Target.Publisher.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    || r.Source.Contains(query, StringComparison.CurrentCultureIgnoreCase));
            var ordered = _sort switch
            {
                "size" => _sortDesc ? rows.OrderByDescending(r => r.Target.SizeKb).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                    : rows.OrderBy(r => r.Target.SizeKb <= 0 ? long.MaxValue : r.Target.SizeKb).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase),
                "date" => _sortDesc ? rows.OrderByDescending(r => r.Target.InstallDate ?? DateTime.MinValue)
                    : rows.OrderBy(r => r.Target.InstallDate ?? DateTime.MaxValue),
                "kind" => _sortDesc ? rows.OrderByDescending(r => r.Kind, StringComparer.CurrentCultureIgnoreCase).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                    : rows.OrderBy(r => r.Kind, StringComparer.CurrentCultureIgnoreCase).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase),
                "source" => _sortDesc ? rows.OrderByDescending(r => r.Source, StringComparer.CurrentCultureIgnoreCase).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                    : rows.OrderBy(r => r.Source, StringComparer.CurrentCultureIgnoreCase).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase),
                _ => _sortDesc ? rows.OrderByDescending(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                    : rows.OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase),
            };
            // Replacing ItemsSource clears the selection, so it is captured first and restored
            // only if the same row survived the filter.
            var selected = AppsList.SelectedItem;
            var list = ordered.ToList();
            AppsList.ItemsSource = list;
            if (selected is UninstallRow keep && list.Contains(keep)) AppsList.SelectedItem = keep;
            // The empty message waits until the scan HUD is hidden, so an in-progress load does
            // not look like an empty catalog.
            EmptyPrograms.Visibility = list.Count == 0 && ProgramsScanHud.Visibility != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AppsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
            => ShowDetails(AppsList.SelectedItem as UninstallRow);

        /// <summary>
        /// Fills the right-hand pane for a row, or resets it to a prompt for null. The action
        /// buttons follow the selection and the busy flag.
        /// </summary>
        private void ShowDetails(UninstallRow? row)
        {
            bool has = row != null;
            // The null-forgiving operator is reached only when has is true, because && stops on a
            // null row.
            OpenFolderButton.IsEnabled = has && !_busy && Directory.Exists(row!.Target.InstallFolder);
            ScanButton.IsEnabled = has && !_busy;
            UninstallButton.IsEnabled = has && !_busy;
            if (row == null)
            {
                DetailName.Text = L("UninstallTool_SelectOne");
                DetailMeta.Text = L("UninstallTool_TipRowHint");
                DetailPath.Text = "";
                DetailIcon.Source = null;
                DetailGlyph.Glyph = "\uE71D";
                DetailGlyph.Opacity = 1;
                return;
            }
            DetailName.Text = row.Name;
            // Joins kind, publisher, "v"+version, source and size with wide spaces and drops blank
            // parts. The "-" placeholder for an unknown size is dropped too.
            DetailMeta.Text = string.Join("   ", new[] { row.Kind, row.Target.Publisher,
                string.IsNullOrWhiteSpace(row.Target.Version) ? "" : "v" + row.Target.Version, row.Source,
                row.Size == "-" ? "" : row.Size }.Where(s => !string.IsNullOrWhiteSpace(s)));
            DetailPath.Text = string.IsNullOrWhiteSpace(row.Target.InstallFolder) ? L("UninstallTool_NoFolder") : row.Target.InstallFolder;
            SetTip(DetailPath, row.Tip);
            DetailIcon.Source = row.Icon;
            DetailGlyph.Glyph = row.Glyph;
            // The fallback glyph is hidden once a real icon is available.
            DetailGlyph.Opacity = row.Icon == null ? 1 : 0;
        }

        private void AppRow_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is UninstallRow row)
            {
                // Uninstall_Click reads AppsList.SelectedItem, so the tapped row must be selected
                // first.
                AppsList.SelectedItem = row;
                Uninstall_Click(sender, e);
            }
        }

        private void AppRow_RightTapped(object sender, RightTappedRoutedEventArgs e)
        {
            if (sender is not FrameworkElement element || element.DataContext is not UninstallRow row) return;
            // Selecting first makes the menu actions, which read SelectedItem, act on the row
            // under the pointer.
            AppsList.SelectedItem = row;
            var menu = new MenuFlyout();
            if (Application.Current.Resources.TryGetValue("SwFlyoutPresenter", out var flyoutStyle) && flyoutStyle is Style flyoutStyleTyped) menu.MenuFlyoutPresenterStyle = flyoutStyleTyped;
            menu.Items.Add(MenuItem(L("UninstallTool_Uninstall"), "\uE74D", () => Uninstall_Click(element, e), !_busy));
            menu.Items.Add(MenuItem(L("UninstallTool_Scan"), "\uE721", () => Scan_Click(element, e), !_busy));
            menu.Items.Add(new MenuFlyoutSeparator { Style = StyleRes("SwFlyoutSeparator") });
            // Open-folder is enabled only when the install folder exists at the moment the menu
            // opens.
            menu.Items.Add(MenuItem(L("UninstallTool_MenuOpenFolder"), "\uE838", () => OpenFolder(row.Target.InstallFolder), Directory.Exists(row.Target.InstallFolder)));
            menu.Items.Add(MenuItem(L("UninstallTool_MenuCopyName"), "\uE8C8", () => CopyText(row.Name), true));
            menu.ShowAt(element, new FlyoutShowOptions { Position = e.GetPosition(element) });
            // Marks the event handled so the tap does not go on to other right-tap handling.
            e.Handled = true;
        }

        /// <summary>
        /// Builds one flyout item. The shared item style is applied when the resource exists, and
        /// the click runs the given action.
        /// </summary>
        private MenuFlyoutItem MenuItem(string text, string glyph, Action action, bool enabled)
        {
            var item = new MenuFlyoutItem
            {
                Text = text,
                Icon = new FontIcon { Glyph = glyph },
                IsEnabled = enabled,
            };
            var style = StyleRes("SwFlyoutItem");
            if (style != null) item.Style = style;
            item.Click += (_, _) => action();
            return item;
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if (AppsList.SelectedItem is UninstallRow row) OpenFolder(row.Target.InstallFolder);
        }

        private static void OpenFolder(string folder)
        {
            if (!Directory.Exists(folder)) return;
            // The path is quoted so folders with spaces reach Explorer as one argument. Start
            // failures are ignored.
            try { Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true }); }
            catch { }
        }

        private static void CopyText(string text)
        {
            try
            {
                // Clipboard errors, for example when the clipboard is in use, are swallowed.
                var data = new DataPackage();
                data.SetText(text);
                Clipboard.SetContent(data);
            }
            catch { }
        }

        /// <summary>
        /// Uninstalls the selected program after confirmation. On success the cleanup view opens on
        /// its leftovers.
        /// </summary>
        private async void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            if (DenyWithoutPro() || _busy || AppsList.SelectedItem is not UninstallRow row) return;
            var target = row.Target;
            // Without an uninstall command, only Store packages can still be removed. For others
            // the user is offered a leftover scan instead.
            if (string.IsNullOrWhiteSpace(target.UninstallCommand) && !target.IsStore)
            {
                var scan = await OptimizeConfirmWindow.ShowYesNoAsync(L("UninstallTool_NoCommandTitle"),
                    string.Format(L("UninstallTool_NoCommandBody"), target.DisplayName));
                if (scan == OptimizePromptChoice.Yes && !_closed) await ShowAppLeftoversAsync(target);
                return;
            }
            var ok = await OptimizeConfirmWindow.ShowYesNoAsync(L("UninstallTool_ConfirmTitle"),
                string.Format(L("UninstallTool_ConfirmBody"), target.DisplayName));
            if (ok != OptimizePromptChoice.Yes || _closed) return;
            SetBusy(true);
            DetailMeta.Text = target.IsStore ? L("UninstallTool_RemovingStore") : L("UninstallTool_Waiting");
            bool removed = false;
            try
            {
                if (target.IsStore)
                {
                    // Store packages are removed by full package name, not through a command line.
                    var (success, error) = await AppUninstallCatalog.RemoveStoreAsync(target.PackageFullName);
                    if (!success)
                    {
                        DetailMeta.Text = string.Format(L("UninstallTool_Failed"), error);
                        return;
                    }
                }
                else
                {
                    // started is false when the uninstaller could not be launched. finished is
                    // false when it was launched but did not complete in a way this code waits
                    // for. In that case the launcher message is shown and no leftover scan
                    // follows.
                    var (started, finished, error) = await AppUninstallCatalog.RunUninstallerAsync(target, CancellationToken.None);
                    if (!started)
                    {
                        DetailMeta.Text = string.Format(L("UninstallTool_Failed"), error);
                        return;
                    }
                    if (!finished)
                    {
                        DetailMeta.Text = L("UninstallTool_Launcher");
                        return;
                    }
                }
                // Later catalog loads should not reuse the list from before the removal.
                InstalledAppScanner.ClearCache();
                removed = true;
            }
            finally { if (!_closed) SetBusy(false); }
            if (!removed || _closed) return;
            await ShowAppLeftoversAsync(target);
        }

        /// <summary>
        /// Scans leftovers for a program that stays installed. The access check happens inside
        /// RunScanAsync.
        /// </summary>
        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || AppsList.SelectedItem is not UninstallRow row) return;
            var ok = await OptimizeConfirmWindow.ShowYesNoAsync(L("UninstallTool_ScanConfirmTitle"),
                string.Format(L("UninstallTool_ScanConfirmBody"), row.Target.DisplayName));
            if (ok != OptimizePromptChoice.Yes || _closed) return;
            await ShowAppLeftoversAsync(row.Target);
        }

        private async Task ShowAppLeftoversAsync(UninstallTarget target)
        {
            _appTarget = target;
            // Clears any earlier app result so SwitchMode shows the pre-scan state instead of
            // another program's leftovers.
            _results["app"] = null;
            SwitchMode(ModeApp);
            await RunScanAsync(ModeApp);
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            _appTarget = null;
            // Drops the app results and reloads the catalog, since an uninstall may have changed
            // it.
            _results.Remove(ModeApp);
            // The programs tab is checked by code so the tab row matches the restored mode when it
            // reappears.
            TabPrograms.IsChecked = true;
            SwitchMode(ModePrograms);
            _ = LoadAsync();
        }

        private async void RunScan_Click(object sender, RoutedEventArgs e)
            => await RunScanAsync(_mode);

        // 扫描连同尺寸统计整批放到线程池里，算完再一次上屏。
        private async Task RunScanAsync(string mode)
        {
            // Program mode has no leftover scan. A busy window or a denied DenyWithoutPro check
            // makes this a no-op.
            if (DenyWithoutPro() || _busy || mode == ModePrograms) return;
            SetBusy(true);
            _leftovers.Clear();
            CleanupEmpty.Visibility = Visibility.Collapsed;
            BeginLog(CleanupScanHud, CleanupScanLog, CleanupScanBar);
            List<LeftoverHit> hits = [];
            try
            {
                // Both values are captured on the UI thread before the worker starts, so the scan
                // uses the list and target as they were at that moment.
                var installed = _rows.Select(r => r.Target).ToList();
                var app = _appTarget;
                hits = await Task.Run(() =>
                {
                    List<LeftoverHit> result;
                    result = mode switch
                    {
                        ModeOrphans => OrphanScanner.ScanOrphans(installed.Count > 0 ? installed : AppUninstallCatalog.Load(Pulse), Pulse),
                        ModeShortcuts => OrphanScanner.ScanBrokenShortcuts(Pulse),
                        ModeEntries => OrphanScanner.ScanBrokenEntries(Pulse),
                        _ => app == null ? [] : LeftoverScanner.Scan(app, Pulse),
                    };
                    // Sizes are filled on the same worker. FillSizes reports them as the last part
                    // of the progress bar.
                    FillSizes(result, Pulse);
                    return result;
                });
            }
            catch (Exception) { }
            finally { if (!_closed) { EndLog(); SetBusy(false); } }
            // Results are cached under the mode that was scanned, then shown only if the user is
            // still on that mode.
            if (_closed) return;
            var rows = hits.Select(h => new LeftoverRow(h, this)).ToList();
            _results[mode] = rows;
            if (_mode == mode) ShowLeftoverRows(rows);
            // The bumped epoch makes size updates from any older scan drop out in ApplyRowSize.
            LoadSizesAsync(rows, ++_sizeEpoch);
        }

        // 文件大小先就地落位；文件夹合计慢，在线程池里逐个结算，每算出一个就落位；
        // 轮号变了就整批作废。
        private Task LoadSizesAsync(List<LeftoverRow> rows, int epoch)
        {
            // Only folders FillSizes could not measure are retried here. File and shortcut sizes
            // are read again for all of them.
            var folders = rows.Where(r => r.Hit.Kind == LeftoverKind.Folder && r.Hit.SizeBytes < 0).ToList();
            var files = rows.Where(r => r.Hit.Kind is LeftoverKind.File or LeftoverKind.Shortcut).ToList();
            return Task.Run(() =>
            {
                foreach (var row in files)
                {
                    long size;
                    // An unreadable file gets -1, which FormatBytes shows as "-".
                    try { size = new FileInfo(row.Hit.Path).Length; } catch { size = -1; }
                    ApplyRowSize(row, size, epoch);
                }
                foreach (var row in folders)
                {
                    // Folder sums are slow, so the epoch and closed flag are checked before each
                    // one. The file loop relies on the check inside ApplyRowSize.
                    if (_closed || epoch != _sizeEpoch) return;
                    ApplyRowSize(row, OrphanScanner.FolderSize(row.Hit.Path, 40000), epoch);
                }
            });
        }

        /// <summary>
        /// Applies a size on the UI thread unless a newer scan or closing has made it stale.
        /// </summary>
        private void ApplyRowSize(LeftoverRow row, long size, int epoch)
            => UiDispatcher.BeginInvoke(() =>
            {
                if (_closed || epoch != _sizeEpoch) return;
                row.SetSize(size);
                // When sorting by size and the row belongs to the visible mode, the whole list is
                // rebuilt so the row moves to its new place. Otherwise only the totals change.
                if (_cleanSort == "size" && _results.TryGetValue(_mode, out var current) && current != null && current.Contains(row))
                    ShowLeftoverRows(current);
                else
                    UpdateCleanupSummary();
            });

        /// <summary>
        /// Orders leftover rows by the active column, with the title as a tie-break for size.
        /// </summary>
        private IEnumerable<LeftoverRow> OrderLeftovers(IEnumerable<LeftoverRow> rows) => _cleanSort switch
        {
            "size" => _cleanSortDesc ? rows.OrderByDescending(r => r.Hit.SizeBytes < 0 ? long.MinValue : r.Hit.SizeBytes).ThenBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase)
                : rows.OrderBy(r => r.Hit.SizeBytes < 0 ? long.MaxValue : r.Hit.SizeBytes).ThenBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase),
            "modified" => _cleanSortDesc ? rows.OrderByDescending(r => r.Hit.Modified ?? DateTime.MinValue)
                : rows.OrderBy(r => r.Hit.Modified ?? DateTime.MaxValue),
            _ => _cleanSortDesc ? rows.OrderByDescending(r => r.Title, StringComparer.CurrentCultureIgnoreCase)
                : rows.OrderBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase),
        };

        /// <summary>
        /// Refills the bound collection from a cached list. Null means not scanned, which changes
        /// the button label and the empty text.
        /// </summary>
        private void ShowLeftoverRows(List<LeftoverRow>? rows)
        {
            _leftovers.Clear();
            if (rows is { Count: > 0 })
                foreach (var row in OrderLeftovers(rows)) _leftovers.Add(row);
            bool scanned = rows != null;
            RunScanText.Text = scanned ? L("UninstallTool_Rescan") : L("UninstallTool_RunScan");
            // The empty state stays hidden while the scan HUD is visible.
            CleanupEmpty.Visibility = _leftovers.Count == 0 && CleanupScanHud.Visibility != Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
            CleanupEmptyText.Text = scanned ? L("UninstallTool_EmptyClean") : L("UninstallTool_EmptyBeforeScan");
            UpdateCleanupSummary();
        }

        /// <summary>
        /// Shows "selected of total" plus the selected bytes, and enables delete when something is
        /// selected.
        /// </summary>
        private void UpdateCleanupSummary()
        {
            // During a scan the summary is left alone. LeftoverRow.IsSelected calls this method on
            // every toggle.
            if (_busy && CleanupScanHud.Visibility == Visibility.Visible) return;
            int n = _leftovers.Count(r => r.IsSelected);
            // Only positive sizes are added, so unknown (-1) and registry rows do not reduce the
            // total.
            long bytes = _leftovers.Where(r => r.IsSelected && r.Hit.SizeBytes > 0).Sum(r => r.Hit.SizeBytes);
            string text = string.Format(L("UninstallTool_Summary"), n, _leftovers.Count);
            if (bytes > 0) text += "   " + FormatBytes(bytes);
            CleanupSummary.Text = text;
            DeleteButton.IsEnabled = !_busy && n > 0;
        }

        private void LeftoverRow_Tapped(object sender, TappedRoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is LeftoverRow row)
                row.IsSelected = !row.IsSelected;
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Each assignment goes through IsSelected, which updates the summary per row.
            foreach (var row in _leftovers) row.IsSelected = true;
        }

        private void SelectNone_Click(object sender, RoutedEventArgs e)
        {
            foreach (var row in _leftovers) row.IsSelected = false;
        }

        /// <summary>
        /// Deletes the selected leftovers, marks the failures, and removes from the list only rows
        /// whose targets are really gone.
        /// </summary>
        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (DenyWithoutPro() || _busy) return;
            var picked = _leftovers.Where(r => r.IsSelected).ToList();
            if (picked.Count == 0) return;
            // Orphan deletions use their own confirmation text. The count is filled into either
            // message.
            string body = string.Format(L(_mode == ModeOrphans ? "UninstallTool_DeleteConfirmOrphan" : "UninstallTool_DeleteConfirmBody"), picked.Count);
            var ok = await OptimizeConfirmWindow.ShowYesNoAsync(L("UninstallTool_DeleteConfirmTitle"), body);
            if (ok != OptimizePromptChoice.Yes || _closed) return;
            SetBusy(true);
            var hits = picked.Select(r => r.Hit).ToList();
            var result = await Task.Run(() => LeftoverScanner.Delete(hits));
            if (_closed) return;
            InstalledAppScanner.ClearCache();
            // Errors from an earlier attempt are cleared first. Then each failure is matched back
            // to its row by the LeftoverHit reference.
            foreach (var row in picked) row.SetError("");
            foreach (var failure in result.Failures)
                picked.FirstOrDefault(r => ReferenceEquals(r.Hit, failure.Hit))?.SetError(DeleteReason(failure.Code));
            // 删除在线程池里进行，复查是否还存在也放到线程池里。
            var removed = await Task.Run(() => picked.Where(r => !LeftoverScanner.StillExists(r.Hit)).ToList());
            // Removed from both the visible collection and the mode's cache, so ShowLeftoverRows
            // below does not bring them back. _mode cannot change meanwhile because the tabs are
            // disabled while busy.
            foreach (var row in removed)
            {
                _leftovers.Remove(row);
                if (_results.TryGetValue(_mode, out var cached)) cached?.Remove(row);
            }
            // Busy is cleared before rebuilding, so the summary and the delete button reflect the
            // new state.
            SetBusy(false);
            ShowLeftoverRows(_results.TryGetValue(_mode, out var current) ? current : null);
            string summary = string.Format(L("UninstallTool_Deleted"), result.Deleted, result.Failed);
            if (result.NeedsAdmin) summary += " " + L("UninstallTool_NeedAdmin");
            // Replaces the selection summary that ShowLeftoverRows just wrote with the delete
            // outcome.
            CleanupSummary.Text = summary;
        }

        /// <summary>
        /// Maps a deletion failure code to a message. Unrecognised codes count as a general I/O
        /// error.
        /// </summary>
        private static string DeleteReason(string code) => code switch
        {
            "access" => L("UninstallTool_ErrAccess"),
            "busy" => L("UninstallTool_ErrBusy"),
            "protected" => L("UninstallTool_ErrProtected"),
            _ => L("UninstallTool_ErrIo"),
        };

        /// <summary>
        /// Points progress output at one HUD's text and bar, resets it to the start message, and
        /// starts the dot animation.
        /// </summary>
        private void BeginLog(StackPanel hud, TextBlock text, ProgressBar bar)
        {
            _logText = text;
            _logBar = bar;
            _logDots = 0;
            _logBase = L("UninstallTool_LogStart");
            bar.Value = 0;
            hud.Visibility = Visibility.Visible;
            PaintLog();
            _logTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(420) };
            // Removing before adding keeps a single Tick handler on the reused timer.
            _logTimer.Tick -= LogTick;
            _logTimer.Tick += LogTick;
            _logTimer.Start();
        }

        /// <summary>
        /// Hides both HUDs whichever one was started. Clearing _logText makes later Pulse updates
        /// no-ops.
        /// </summary>
        private void EndLog()
        {
            _logTimer?.Stop();
            ProgramsScanHud.Visibility = Visibility.Collapsed;
            CleanupScanHud.Visibility = Visibility.Collapsed;
            _logText = null;
            _logBar = null;
        }

        /// <summary>
        /// Progress callback for background work. It can be called from any thread and posts the
        /// update to the UI dispatcher.
        /// </summary>
        private void Pulse(string stage, string detail, double unit)
        {
            if (_closed) return;
            UiDispatcher.BeginInvoke(() =>
            {
                if (_closed || _logText == null) return;
                _logBase = stage switch
                {
                    "prefetch" => L("UninstallTool_LogPrefetch"),
                    "registry" => L("UninstallTool_LogRegistry"),
                    "steam" => L("UninstallTool_LogSteam"),
                    "epic" => L("UninstallTool_LogEpic"),
                    "gog" => L("UninstallTool_LogGog"),
                    "store" => L("UninstallTool_LogStore"),
                    "known" => L("UninstallTool_LogKnown"),
                    "folder" => string.Format(L("UninstallTool_LogSearch"), detail),
                    "docs" => string.Format(L("UninstallTool_LogDocs"), detail),
                    "size" => string.Format(L("UninstallTool_LogSize"), detail),
                    "shortcuts" => string.Format(L("UninstallTool_LogShortcuts"), detail),
                    "regleft" => L("UninstallTool_LogReg"),
                    "entries" => string.Format(L("UninstallTool_LogEntries"), detail),
                    _ => L("UninstallTool_LogStart"),
                };
                // unit is a 0..1 fraction scaled to percent and clamped. For example, 0.94 shows
                // as 94.
                if (_logBar != null) _logBar.Value = Math.Clamp(unit * 100, 0, 100);
                PaintLog();
            });
        }

        private void LogTick(object? sender, object e)
        {
            // Cycles 0,1,2,3 dots, one step per 420 ms tick.
            _logDots = (_logDots + 1) % 4;
            PaintLog();
        }

        private void PaintLog()
        {
            if (_logText == null) return;
            _logText.Text = _logBase + new string('.', _logDots);
        }

        /// <summary>
        /// Runs on the worker thread and measures every non-registry hit whose size is still
        /// negative.
        /// </summary>
        private static void FillSizes(List<LeftoverHit> hits, Action<string, string, double> log)
        {
            var pending = hits.Where(h => h.SizeBytes < 0 && h.Kind != LeftoverKind.Registry).ToList();
            for (int index = 0; index < pending.Count; index++)
            {
                var hit = pending[index];
                // Hits without a title are labelled by the last path segment of their display
                // text. The trailing backslash is trimmed first so folder paths do not give an
                // empty name.
                var title = string.IsNullOrWhiteSpace(hit.Title) ? Path.GetFileName(hit.Display.TrimEnd('\\')) : hit.Title;
                // Progress spans 82% to 100% over the pending items. With 3 items it reports 0.88,
                // 0.94 and 1.0.
                log("size", title, 0.82 + 0.18 * (index + 1) / pending.Count);
                try { hit.SizeBytes = hit.Kind == LeftoverKind.Folder ? OrphanScanner.FolderSize(hit.Path, 40000) : new FileInfo(hit.Path).Length; }
                catch { hit.SizeBytes = -1; }
            }
        }

        /// <summary>
        /// Enables or disables every control that could start overlapping work. The delete button
        /// also needs a selected row.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            RefreshButton.IsEnabled = !busy;
            RunScanButton.IsEnabled = !busy;
            BackButton.IsEnabled = !busy;
            DeleteButton.IsEnabled = !busy && _leftovers.Any(r => r.IsSelected);
            TabPrograms.IsEnabled = !busy;
            TabOrphans.IsEnabled = !busy;
            TabShortcuts.IsEnabled = !busy;
            TabEntries.IsEnabled = !busy;
            ShowDetailsButtonsOnly();
        }

        private void ShowDetailsButtonsOnly()
        {
            bool has = AppsList.SelectedItem is UninstallRow;
            ScanButton.IsEnabled = has && !_busy;
            UninstallButton.IsEnabled = has && !_busy;
            // The cast runs only when has is true, because && stops evaluation first.
            OpenFolderButton.IsEnabled = has && !_busy && Directory.Exists(((UninstallRow)AppsList.SelectedItem).Target.InstallFolder);
        }

        /// <summary>
        /// Items are reused as the list scrolls, so the tooltip is reset whenever a container gets
        /// a new row.
        /// </summary>
        private void Row_DataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
        {
            if (args.NewValue is IHasTip row) SetTip(sender, row.Tip);
        }

        private void SetTip(DependencyObject target, string text)
        {
            // Blank text removes the tooltip instead of showing an empty one.
            if (string.IsNullOrWhiteSpace(text)) { ToolTipService.SetToolTip(target, null); return; }
            // The style is looked up once. If the resource is missing, it stays null and is looked
            // up again on the next call.
            _tipStyle ??= StyleRes("DarkHintToolTip");
            var tip = new ToolTip { Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap } };
            if (_tipStyle != null) tip.Style = _tipStyle;
            ToolTipService.SetToolTip(target, tip);
        }

        private static Style? StyleRes(string key)
            => Application.Current.Resources.TryGetValue(key, out var value) ? value as Style : null;

        private static Brush Brush(string key)
        {
            // Missing or non-brush resources fall back to gray, so a missing key never leaves a
            // null brush.
            if (Application.Current.Resources.TryGetValue(key, out var value) && value is Brush brush) return brush;
            return new SolidColorBrush(Microsoft.UI.Colors.Gray);
        }

        private static string L(string key) => LangExtension.Get(key);

        /// <summary>
        /// Binary units with rounding per tier. 1536 bytes gives "2 KB", 5,000,000 bytes gives "4.8
        /// MB", and negative values give "-".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 0) return "-";
            if (bytes < 1024) return bytes + " B";
            double kb = bytes / 1024.0;
            if (kb < 1024) return kb.ToString("0") + " KB";
            double mb = kb / 1024.0;
            if (mb < 1024) return mb.ToString("0.#") + " MB";
            return (mb / 1024.0).ToString("0.##") + " GB";
        }

        /// <summary>
        /// Dates in 1990 or earlier, and null, show as "-".
        /// </summary>
        private static string FormatDate(DateTime? date) => date is { Year: > 1990 } d ? d.ToString("yyyy-MM-dd") : "-";

        /// <summary>
        /// Immutable view model for one catalog entry. Only Icon changes after construction, and it
        /// notifies the list when it does.
        /// </summary>
        private sealed class UninstallRow(UninstallTarget target) : INotifyPropertyChanged, IHasTip
        {
            private ImageSource? _icon;

            public event PropertyChangedEventHandler? PropertyChanged;

            public UninstallTarget Target { get; } = target;
            public string Name { get; } = target.DisplayName;
            public string Kind { get; } = target.IsGame ? L("UninstallTool_KindGame") : L("UninstallTool_KindApp");
            public string Source { get; } = target.Source switch
            {
                "Registry" => L("UninstallTool_SrcRegistry"),
                "Store" => L("UninstallTool_SrcStore"),
                _ => target.Source,
            };
            public string Size { get; } = target.SizeKb > 0 ? FormatBytes(target.SizeKb * 1024) : "-";
            public string Date { get; } = FormatDate(target.InstallDate);
            public string Glyph { get; } = target.IsGame ? "\uE7FC" : target.IsStore ? "\uE719" : "\uE71D";
            public Brush KindBrush { get; } = Brush(target.IsGame ? "SwAccSoftBrush" : "SwCardHiBrush");
            public Brush KindFg { get; } = Brush(target.IsGame ? "SwAccHiBrush" : "SwMutedBrush");
            public string Tip { get; } = BuildTip(target);
            /// <summary>
            /// Publisher and version joined. When both are blank it falls back to the localized
            /// source label.
            /// </summary>
            public string Sub { get; } = string.Join("   ", new[] { target.Publisher,
                    string.IsNullOrWhiteSpace(target.Version) ? "" : "v" + target.Version }
                    .Where(s => !string.IsNullOrWhiteSpace(s))) is { Length: > 0 } sub ? sub : target.Source switch
                    {
                        "Registry" => L("UninstallTool_SrcRegistry"),
                        "Store" => L("UninstallTool_SrcStore"),
                        _ => target.Source,
                    };

            public ImageSource? Icon
            {
                get => _icon;
                set
                {
                    _icon = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Icon)));
                    // GlyphOpacity depends on the icon, so the bound glyph is told to hide when an
                    // icon arrives.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(GlyphOpacity)));
                }
            }

            public double GlyphOpacity => _icon == null ? 1 : 0;

            /// <summary>
            /// Multi-line tooltip: name, then optional publisher and version, the folder or a
            /// no-folder note, and the uninstaller, then the row hint after a blank line.
            /// </summary>
            private static string BuildTip(UninstallTarget t)
            {
                var lines = new List<string> { t.DisplayName };
                if (!string.IsNullOrWhiteSpace(t.Publisher)) lines.Add($"{L("UninstallTool_LblPublisher")}: {t.Publisher}");
                if (!string.IsNullOrWhiteSpace(t.Version)) lines.Add($"{L("UninstallTool_LblVersion")}: {t.Version}");
                lines.Add($"{L("UninstallTool_LblFolder")}: {(string.IsNullOrWhiteSpace(t.InstallFolder) ? L("UninstallTool_NoFolder") : t.InstallFolder)}");
                if (t.IsStore) lines.Add($"{L("UninstallTool_LblUninstaller")}: {L("UninstallTool_SrcStore")}");
                else if (!string.IsNullOrWhiteSpace(t.UninstallCommand)) lines.Add($"{L("UninstallTool_LblUninstaller")}: {t.UninstallCommand}");
                lines.Add("");
                lines.Add(L("UninstallTool_TipRowHint"));
                return string.Join(Environment.NewLine, lines);
            }
        }

        private interface IHasTip
        {
            string Tip { get; }
        }

        /// <summary>
        /// View model for one scan hit. It tells its owner window on selection changes so the
        /// summary stays current.
        /// </summary>
        private sealed class LeftoverRow(LeftoverHit hit, AppUninstallerWindow owner) : INotifyPropertyChanged, IHasTip
        {
            private readonly AppUninstallerWindow _owner = owner;
            private bool _selected = hit.DefaultSelected;
            /// <summary>
            /// The initial size text is the known size, blank for registry entries, or "..." while
            /// a size is still pending.
            /// </summary>
            private string _size = hit.SizeBytes >= 0 ? FormatBytes(hit.SizeBytes) : hit.Kind == LeftoverKind.Registry ? "" : "...";
            private string _error = "";

            public event PropertyChangedEventHandler? PropertyChanged;

            public LeftoverHit Hit { get; } = hit;
            public string Title { get; } = string.IsNullOrWhiteSpace(hit.Title) ? hit.Display : hit.Title;
            public string Sub { get; } = string.IsNullOrWhiteSpace(hit.Title) ? NoteText(hit) : hit.Display;
            public string Date { get; } = FormatDate(hit.Modified);
            public string Size => _size;
            public string Glyph { get; } = hit.Kind switch
            {
                LeftoverKind.Folder => "\uE8B7",
                LeftoverKind.Shortcut => "\uE71B",
                LeftoverKind.Registry => "\uE943",
                _ => "\uE8A5",
            };
            public Brush KindBrush { get; } = Brush(hit.Kind == LeftoverKind.Registry ? "SwWarnSoftBrush" : "SwCardHiBrush");
            public Brush KindFg { get; } = Brush(hit.Kind == LeftoverKind.Registry ? "SwWarnBrush" : hit.Kind == LeftoverKind.Folder ? "SwAccHiBrush" : "SwMutedBrush");
            public string Error => _error;
            public Visibility ErrorVisibility => string.IsNullOrEmpty(_error) ? Visibility.Collapsed : Visibility.Visible;
            /// <summary>
            /// Tooltip of kind and display text, the note, and the modified time, with blank lines
            /// dropped.
            /// </summary>
            public string Tip { get; } = string.Join(Environment.NewLine, new[]
            {
                $"{KindText(hit.Kind)}: {hit.Display}",
                NoteText(hit),
                hit.Modified is { } when0 ? $"{L("UninstallTool_ColModified")}: {when0:yyyy-MM-dd HH:mm}" : "",
            }.Where(s => !string.IsNullOrWhiteSpace(s)));

            public void SetError(string error)
            {
                // An empty error hides the error line through ErrorVisibility.
                _error = error ?? "";
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Error)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ErrorVisibility)));
            }

            public bool IsSelected
            {
                get => _selected;
                set
                {
                    // Setting the same value does nothing, so bulk select-all does not raise
                    // events or recount for rows that were already selected.
                    if (_selected == value) return;
                    _selected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                    _owner.UpdateCleanupSummary();
                }
            }

            public void SetSize(long bytes)
            {
                // Also written back to the hit, so sorting and totals that read Hit.SizeBytes see
                // the new value.
                Hit.SizeBytes = bytes;
                _size = FormatBytes(bytes);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Size)));
            }

            private static string KindText(LeftoverKind kind) => kind switch
            {
                LeftoverKind.Folder => L("UninstallTool_KindFolder"),
                LeftoverKind.Shortcut => L("UninstallTool_KindShortcut"),
                LeftoverKind.Registry => L("UninstallTool_KindRegistry"),
                _ => L("UninstallTool_KindFile"),
            };

            /// <summary>
            /// Install-folder hits get their own note. Otherwise the note is "type|argument" split
            /// at the first bar; for example, "orphan|X" gives type "orphan" and argument "X". A
            /// note with no bar is all type, and unknown types read as a plain leftover.
            /// </summary>
            private static string NoteText(LeftoverHit hit)
            {
                if (hit.TrustedInstall) return L("UninstallTool_NoteInstallFolder");
                var split = (hit.Note ?? "").IndexOf('|');
                var type = split < 0 ? (hit.Note ?? "") : hit.Note![..split];
                var arg = split < 0 ? "" : hit.Note![(split + 1)..];
                return type switch
                {
                    "orphan" => string.Format(L("UninstallTool_NoteOrphan"), arg),
                    "missing" => string.Format(L("UninstallTool_NoteMissing"), arg),
                    "empty" => L("UninstallTool_NoteEmptyFolder"),
                    "brokenentry" => string.Format(L("UninstallTool_NoteBrokenEntry"), arg),
                    "emptykey" => L("UninstallTool_NoteEmptyKey"),
                    _ => L("UninstallTool_NoteLeftover"),
                };
            }
        }
    }
}
