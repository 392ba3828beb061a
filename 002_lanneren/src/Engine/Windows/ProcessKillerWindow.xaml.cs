/*
 * Shows a fixed-size popup window that lists running processes and force-kills the rows the user
 * ticks. The list has one row per process or one row per name with summed memory.
 * GetProcessesDataFast takes a snapshot on a worker thread and stores it in _allProcesses, and
 * ApplyFilter binds a filtered copy of that list to the list view. Killing reads selection from
 * _allProcesses, asks for confirmation, kills by name or PID off the UI thread, reports a count,
 * then reloads. Names in KillerSkip are left out of the list and refused again at kill time, and
 * _closed stops late work from touching the UI.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Properties.Langs;
using lanneren.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace lanneren.Engine.Windows
{
    public sealed partial class ProcessKillerWindow : AppWindowBase
    {
        /// <summary>
        /// Set once in the Closed handler and checked after each await, so results that arrive late
        /// are dropped instead of being written to controls that have been released.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Stays false until the constructor has attached its handlers, so any load or toggle call
        /// that arrives before then returns at once.
        /// </summary>
        private bool _uiReady;
        /// <summary>
        /// Mirrors the switch and starts true; it picks both the PID column header text and the
        /// shape of the snapshot.
        /// </summary>
        private bool _groupByName = true;
        /// <summary>
        /// Holds the full unfiltered snapshot. The list view only gets filtered copies holding
        /// these same item objects, so selection made on visible rows is seen here as well.
        /// </summary>
        private ObservableCollection<ProcessListEntryItem> _allProcesses = new();

        /// <summary>
        /// Built once and shared by the listing and both kill paths.
        /// </summary>
        private static readonly HashSet<string> KillerSkip = ProcessSkipLists.KillerSkip();

        public ProcessKillerWindow()
        {
            this.InitializeComponent();

            UsePopupDialogChrome(true);
            SetTitleBar(TitleBar);
            SetSize(720, 820);
            CenterOnScreen();
            WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);

            // Resize and maximize are turned off so the fixed 720x820 layout holds.
            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
            }

            this.Closed += ProcessKillerWindow_Closed;
            GroupByNameSwitch.Toggled += GroupByNameSwitch_Toggled;
            _uiReady = true;
            UpdatePidColumnHeader();

            // Not awaited, so the constructor returns before the list is filled and exceptions
            // from this task are not observed here.
            _ = LoadProcessesAsync();
        }

        private void Minimize_func(object sender, RoutedEventArgs e)
        {
            if (AppWindow.Presenter is OverlappedPresenter p)
                p.Minimize();
        }

        private void Exit_func(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void ProcessKillerWindow_Closed(object sender, WindowEventArgs args)
        {
            // Set before clearing, so a load or icon fill still in flight sees the flag and stops.
            _closed = true;
            _allProcesses.Clear();
            ProcessesListView.ItemsSource = null;
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadProcessesAsync();
        }

        private async void GroupByNameSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (!_uiReady || _closed) return;
            _groupByName = GroupByNameSwitch.IsOn;
            UpdatePidColumnHeader();
            await LoadProcessesAsync();
        }

        private void UpdatePidColumnHeader()
        {
            if (PidColumnHeader == null) return;
            // Grouped rows put an instance count in this column, while ungrouped rows put a PID.
            PidColumnHeader.Text = _groupByName
                ? lang.ProcessKiller_Col_Count
                : lang.ProcessKiller_3_col_4;
        }

        private async Task LoadProcessesAsync()
        {
            // Named controls may still be null early on, and no reload happens once the window has
            // closed.
            if (!_uiReady || _closed || KillProcessButton == null || RefreshButton == null || GroupByNameSwitch == null)
                return;
            try
            {
                // Disabling these controls prevents a second load or a kill from starting
                // mid-load; the finally block turns them back on unless the window closed.
                KillProcessButton.IsEnabled = false;
                RefreshButton.IsEnabled = false;
                GroupByNameSwitch.IsEnabled = false;

                // The flag is copied so the worker lambda captures a fixed value instead of
                // reading the field from another thread.
                var group = _groupByName;
                var items = await Task.Run(() => GetProcessesDataFast(group));

                if (_closed) return;

                _allProcesses = items;
                // Reapplies the current search text, so a refresh keeps the user's filter.
                ApplyFilter(SearchTextBox?.Text);
                // Icons are filled without awaiting, and the callback lets that work stop once
                // _closed is true.
                ProcessListIconHelper.FillEntryIconsAsync(_allProcesses, groupByName: true, () => _closed);
            }
            finally
            {
                if (!_closed)
                {
                    KillProcessButton.IsEnabled = true;
                    RefreshButton.IsEnabled = true;
                    GroupByNameSwitch.IsEnabled = true;
                }
            }
        }

        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter(SearchTextBox.Text);
        }

        // Click anywhere on a row to toggle checkbox.
        private void ProcessRow_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Marking the tap handled keeps it from bubbling up to parent elements.
            if (sender is FrameworkElement fe && fe.DataContext is ProcessListEntryItem item)
            {
                item.IsSelected = !item.IsSelected;
                e.Handled = true;
            }
        }

        private void ApplyFilter(string? filterText)
        {
            if (_allProcesses == null) return;

            IEnumerable<ProcessListEntryItem> filtered = _allProcesses;

            if (!string.IsNullOrWhiteSpace(filterText))
            {
                // The match is a case-insensitive substring test. For example, " CHR " becomes
                // "chr", which matches "chrome". Null names compare as empty, so they are kept
                // only when there is no filter.
                var q = filterText.Trim().ToLowerInvariant();
                filtered = _allProcesses
                    .Where(p => (p.ProcessName ?? string.Empty).ToLowerInvariant().Contains(q));
            }

            // A new collection is bound on every call; its items are the same objects as those in
            // _allProcesses.
            ProcessesListView.ItemsSource = new ObservableCollection<ProcessListEntryItem>(filtered);
        }

        /// <summary>
        /// Runs on a worker thread and touches no UI. If the snapshot call itself throws, it
        /// returns an empty list; an exception while reading one process only drops that process or
        /// that process's share of its group.
        /// </summary>
        private static ObservableCollection<ProcessListEntryItem> GetProcessesDataFast(bool groupByName)
        {
            Process[] processes;
            try { processes = Process.GetProcesses(); }
            catch { return new ObservableCollection<ProcessListEntryItem>(); }

            try
            {
                if (!groupByName)
                {
                    var list = new List<ProcessListEntryItem>();
                    foreach (var p in processes)
                    {
                        if (p == null) continue;
                        if (ProcessSkipLists.IsSkipped(KillerSkip, p.ProcessName)) continue;
                        try
                        {
                            // Memory is the working set in MiB, rounded to one decimal: 157286400
                            // bytes / 1024 / 1024 = 150.0.
                            list.Add(new ProcessListEntryItem
                            {
                                ProcessId = p.Id,
                                ProcessName = p.ProcessName,
                                InstanceCount = 1,
                                KillByName = false,
                                PIDInfoText = p.Id.ToString(),
                                RamUsageMB = Math.Round(p.WorkingSet64 / 1024.0 / 1024.0, 1),
                                IsSelected = false
                            });
                        }
                        catch { }
                    }
                    return new ObservableCollection<ProcessListEntryItem>(
                        list.OrderByDescending(x => x.RamUsageMB));
                }

                // Names are grouped ignoring case, so "Foo" and "foo" share one row.
                var groups = processes
                    .Where(p => p != null && !ProcessSkipLists.IsSkipped(KillerSkip, p.ProcessName))
                    .GroupBy(p => p.ProcessName, StringComparer.OrdinalIgnoreCase);

                var result = new List<ProcessListEntryItem>();
                foreach (var g in groups)
                {
                    var key = g.Key;
                    double totalRam = 0;
                    int instances = 0;
                    // firstPid is the PID of the first readable instance; its text is shown only
                    // when the group has a single instance.
                    int firstPid = 0;

                    foreach (var p in g)
                    {
                        try
                        {
                            if (instances == 0) firstPid = p.Id;
                            totalRam += p.WorkingSet64 / 1024.0 / 1024.0;
                            instances++;
                        }
                        catch { }
                    }

                    // A group where every read threw is dropped rather than shown as zero.
                    if (instances == 0) continue;

                    // For example, three instances using 100, 50.3 and 20 MiB give PID text "(x3)"
                    // and 170.3 MiB.
                    result.Add(new ProcessListEntryItem
                    {
                        ProcessName = key,
                        ProcessId = firstPid,
                        InstanceCount = instances,
                        KillByName = true,
                        PIDInfoText = instances > 1 ? $"(x{instances})" : firstPid.ToString(),
                        RamUsageMB = Math.Round(totalRam, 1),
                        IsSelected = false
                    });
                }

                return new ObservableCollection<ProcessListEntryItem>(
                    result.OrderByDescending(x => x.RamUsageMB));
            }
            finally
            {
                // Every snapshot entry is disposed on each return path.
                foreach (var p in processes)
                {
                    try { p.Dispose(); } catch { }
                }
            }
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Selects only the rows currently shown, meaning those that match the filter.
            if (ProcessesListView.ItemsSource is IEnumerable<ProcessListEntryItem> items)
            {
                foreach (var item in items)
                    item.IsSelected = true;
            }
        }

        private void UnselectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Clears selection on every loaded item, including rows hidden by the filter.
            foreach (var item in _allProcesses)
                item.IsSelected = false;
        }

        private async void KillProcessButton_Click(object sender, RoutedEventArgs e)
        {
            // Selection is read from the full list, so ticked rows hidden by the current filter
            // are killed too.
            var selected = _allProcesses.Where(p => p.IsSelected).ToList();
            if (selected.Count == 0)
            {
                await ShowMessageAsync(lang.ProcessKiller_1,
                    lang.ProcessKiller_NoSelection);
                return;
            }

            // The confirmation total adds up instance counts: a grouped row with 3 instances plus
            // one single row gives 4. Max counts any row below 1 as 1.
            int totalInstances = selected.Sum(s => Math.Max(1, s.InstanceCount));
            string message = string.Format(lang.ProcessKiller_Confirm, totalInstances);

            // The default button is No, so pressing Enter does not confirm the kill.
            var result = await new ContentDialog
            {
                Title = lang.ProcessKiller_ConfirmTitle,
                Content = message,
                PrimaryButtonText = lang.Btn_Yes,
                CloseButtonText = lang.Btn_No,
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = this.Content.XamlRoot
            }.ShowAsync();

            if (result != ContentDialogResult.Primary)
                return;

            // These controls are not re-enabled here; the LoadProcessesAsync call at the end turns
            // them back on in its finally block.
            KillProcessButton.IsEnabled = false;
            RefreshButton.IsEnabled = false;
            GroupByNameSwitch.IsEnabled = false;

            int killedCount = 0;
            await Task.Run(() =>
            {
                foreach (var item in selected)
                {
                    // In grouped mode every row kills by name, which also reaches instances
                    // started after the snapshot. Otherwise only the exact PID is killed.
                    if (item.KillByName || _groupByName)
                        killedCount += ForceKillByName(item.ProcessName ?? string.Empty);
                    else
                        killedCount += ForceKillByPid(item.ProcessId);
                }
            });

            // The killed count can differ from the total, because exited, skipped or refused
            // processes add 0, and name kills count the instances alive now.
            await ShowMessageAsync(lang.done,
                string.Format(lang.ProcessKiller_Done, killedCount, totalInstances));

            await LoadProcessesAsync();
        }

        /// <summary>
        /// Returns 1 after a kill and 0 if the process has exited, is skipped, or any call throws,
        /// for example when the PID no longer exists. The name is checked again because a PID can
        /// be reused by another process.
        /// </summary>
        private static int ForceKillByPid(int pid)
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                if (p.HasExited) return 0;
                if (ProcessSkipLists.IsSkipped(KillerSkip, p.ProcessName)) return 0;
                // Kill(true) also ends the process's child tree, but the call still adds only 1.
                p.Kill(true);
                return 1;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Counts the instances for which Kill returned without throwing; instances that have
        /// already exited or that throw are not counted.
        /// </summary>
        private static int ForceKillByName(string processName)
        {
            if (string.IsNullOrWhiteSpace(processName)) return 0;
            if (ProcessSkipLists.IsSkipped(KillerSkip, processName)) return 0;

            Process[]? instances = null;
            int killed = 0;
            try
            {
                // Looks up processes by the row's stored name at kill time, not from the earlier
                // snapshot.
                instances = Process.GetProcessesByName(processName);
                foreach (var p in instances)
                {
                    try
                    {
                        if (!p.HasExited)
                        {
                            p.Kill(true);
                            killed++;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            finally
            {
                // Instances can be null here when GetProcessesByName threw; otherwise every
                // instance is disposed.
                if (instances != null)
                {
                    foreach (var p in instances)
                    {
                        try { p.Dispose(); } catch { }
                    }
                }
            }
            return killed;
        }

        /// <summary>
        /// Shows a single-button dialog and returns when the user closes it.
        /// </summary>
        private async Task ShowMessageAsync(string title, string message)
        {
            var dialog = new ContentDialog()
            {
                Title = title,
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = this.Content.XamlRoot
            };
            await dialog.ShowAsync();
        }
    }
}
