/*
 * Lets the user maintain a process exclusion list for affinity: the upper grid shows saved names
 * and the lower grid shows running processes that could be added. Each grid is bound to an
 * observable view that ApplyFilter rebuilds from a private master list whenever the master list or
 * its search text changes. The saved list has to load before the candidate scan, because the scan
 * leaves out names already in _savedMaster. Add, remove and manual-entry actions store the change
 * through optimizePRO and then move the entry between the two master lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;
using Windows.Foundation;

namespace lanneren.Engine.Windows
{
    /// <summary>
    /// Process exclusion list for affinity: top = apps to exclude,
    /// bottom = local candidates, narrowed by the list returned from the API.
    /// </summary>
    public sealed partial class AffinityExcludesWindow : AppWindowBase
    {
        /// <summary>
        /// Full, unfiltered candidate entries; _candidates shows only the ones that match the
        /// search box.
        /// </summary>
        private readonly List<ProcessListEntryItem> _candidatesMaster = new List<ProcessListEntryItem>();
        /// <summary>
        /// Full, unfiltered saved entries; _saved is the filtered view of this list.
        /// </summary>
        private readonly List<ProcessListEntryItem> _savedMaster = new List<ProcessListEntryItem>();

        /// <summary>
        /// These are the grids' ItemsSource collections, so they are only changed through
        /// ApplyFilter or by direct Remove calls that keep them matching their master lists.
        /// </summary>
        private readonly ObservableCollection<ProcessListEntryItem> _candidates = new();
        private readonly ObservableCollection<ProcessListEntryItem> _saved = new();

        public AffinityExcludesWindow()
        {
            InitializeComponent();

            UsePopupDialogChrome(true);
            SetTitleBar(TitleBar);
            SetSize(1000, 820);
            CenterOnScreen();

            // When the presenter is an OverlappedPresenter, resizing and maximizing are turned off
            // so the window keeps the fixed 1000x820 size set above.
            if (AppWindow.Presenter is OverlappedPresenter op)
            {
                op.IsResizable = false;
                op.IsMaximizable = false;
            }

            CandidatesDataGrid.ItemsSource = _candidates;
            SavedDataGrid.ItemsSource = _saved;

            // This must stay first: GetLocalAffinityCandidateNames reads _savedMaster to keep
            // already saved names out of the candidates.
            LoadSavedList();
            LoadCandidatesList();
        }

        private void btnRefreshCandidates_Click(object sender, RoutedEventArgs e) => LoadCandidatesList();

        private async void LoadCandidatesList()
        {
            try
            {
                // The button stays disabled during the background scan so that two refreshes
                // cannot clear and refill _candidatesMaster at the same time; finally turns it
                // back on even if the scan throws.
                btnRefreshCandidates.IsEnabled = false;

                // The process scan runs on the thread pool, and the await resumes on the UI
                // context, so the collections below are changed on the UI thread.
                var localNames = await Task.Run(GetLocalAffinityCandidateNames);
                _candidatesMaster.Clear();
                foreach (string processName in localNames)
                    _candidatesMaster.Add(new ProcessListEntryItem { ProcessName = processName });

                // Icons are filled in without being awaited, so the list appears right away and
                // icons show up as they load.
                _ = ProcessListIconHelper.FillEntryIconsAsync(_candidatesMaster);

                ApplyFilter(SearchCandidatesBox?.Text, _candidatesMaster, _candidates);

                // Also not awaited: the local list is shown first, and the API allow-list may
                // narrow it shortly after. This task outlives the finally block that re-enables
                // the button.
                _ = RefineAffinityCandidatesFromApiAsync();
            }
            finally
            {
                btnRefreshCandidates.IsEnabled = true;
            }
        }

        private async Task RefineAffinityCandidatesFromApiAsync()
        {
            try
            {
                // Parses a semicolon-separated name list into a case-insensitive set; for example
                // "chrome; steam;;" gives {chrome, steam}.
                string names = await new optimizePRO().GetAllProcessListForAffinityAsync();
                var allowed = new HashSet<string>(
                    (names ?? string.Empty)
                        .Split(';', StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Trim())
                        .Where(p => !string.IsNullOrWhiteSpace(p)),
                    StringComparer.OrdinalIgnoreCase);

                // An empty or missing response leaves the local list as it is instead of removing
                // every candidate.
                if (allowed.Count == 0)
                    return;

                // Only entries with a non-blank name that is not in the set are removed; for
                // example "Chrome" survives when the set holds "chrome", while "notepad" is
                // dropped.
                _candidatesMaster.RemoveAll(c =>
                    c != null &&
                    !string.IsNullOrWhiteSpace(c.ProcessName) &&
                    !allowed.Contains(c.ProcessName));

                // Any failure from the API call or the parsing is swallowed, which leaves the
                // unrefined list showing.
                ApplyFilter(SearchCandidatesBox?.Text, _candidatesMaster, _candidates);
            }
            catch
            {
            }
        }

        private List<string> GetLocalAffinityCandidateNames()
        {
            // Names are compared without ".exe" and without regard to case; for example "Game.EXE"
            // from a list becomes "Game" and matches a running process named "game".
            var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "lanneren" };

            // Names come from four sources: app.skipthisSystem, the addon suspend list, the stored
            // affinity excludes, and the entries currently saved in this window.
            if (Application.Current is App app && app.skipthisSystem != null)
            {
                foreach (var s in app.skipthisSystem)
                    if (!string.IsNullOrWhiteSpace(s))
                        excluded.Add(s.Replace(".exe", "", StringComparison.OrdinalIgnoreCase).Trim());
            }

            var pro = new optimizePRO();
            foreach (var s in ProProcessListUi.ParseNames(pro.GetAddonProcessListToSuspend()))
                excluded.Add(s.Replace(".exe", "", StringComparison.OrdinalIgnoreCase).Trim());

            foreach (var s in ProProcessListUi.ParseNames(pro.GetExcludesListAffinity()))
                excluded.Add(s.Replace(".exe", "", StringComparison.OrdinalIgnoreCase).Trim());

            foreach (var s in _savedMaster)
                if (!string.IsNullOrWhiteSpace(s.ProcessName))
                    excluded.Add(s.ProcessName.Replace(".exe", "").Trim());

            Process[] procs;
            try
            {
                procs = Process.GetProcesses();
            }
            catch
            {
                // If the process list cannot be read, an empty candidate list is shown instead of
                // an error.
                return new List<string>();
            }

            try
            {
                var set = new List<string>();
                foreach (var p in procs)
                {
                    // Reading the name of a process that has already exited can throw; that
                    // process is skipped and the rest are kept.
                    try
                    {
                        string name = p.ProcessName.Replace(".exe", "").Trim();
                        if (excluded.Contains(name)) continue;
                        // The raw ProcessName is added, not the stripped name used for the
                        // exclusion check.
                        set.Add(p.ProcessName);
                    }
                    catch { }
                }

                // Several instances of the same program collapse into one entry, sorted
                // alphabetically without regard to case.
                return set
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            finally
            {
                // Every Process object from GetProcesses is disposed, including those skipped or
                // excluded above.
                foreach (var p in procs)
                {
                    try { p.Dispose(); } catch { }
                }
            }
        }

        private void LoadSavedList()
        {
            string all = new optimizePRO().GetExcludesListAffinity();
            // Replaces the contents of _savedMaster with the parsed stored list before the view is
            // refiltered.
            ProProcessListUi.Fill(_savedMaster, all, true, false);
            ApplyFilter(SearchSavedBox?.Text, _savedMaster, _saved);
        }

        private void AddCandidate_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.DataContext is not ProcessListEntryItem item)
                return;

            var name = item.ProcessName;
            if (string.IsNullOrWhiteSpace(name)) return;

            // The icon is cached while the process is still running, before the name goes into the
            // stored list.
            ProcessListIconHelper.CacheIconFromRunningProcess(name);

            var pro = new optimizePRO();
            pro.AddProcessToExcludeListAffinity(name);

            // Removes every case-insensitive match from the master list, but only the clicked item
            // from the view; because the view is a subset of the master list, the two stay
            // consistent.
            _candidatesMaster.RemoveAll(p => string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase));
            _candidates.Remove(item);

            // A duplicate check stops the same name from showing twice in the saved grid; the
            // entry keeps the candidate's icon.
            if (!_savedMaster.Any(p => string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase)))
            {
                _savedMaster.Add(ProcessListIconHelper.CreateEntry(name, item.IconSource));
                ApplyFilter(SearchSavedBox?.Text, _savedMaster, _saved);
            }
        }

        private void RemoveSaved_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.DataContext is not ProcessListEntryItem item)
                return;

            var name = item.ProcessName;
            if (string.IsNullOrWhiteSpace(name)) return;

            var pro = new optimizePRO();
            pro.RemoveProcessToExcludeListAffinity(name);

            _savedMaster.RemoveAll(p => string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase));
            _saved.Remove(item);

            // The removed name goes back into the candidates even if no such process is running
            // now.
            if (!_candidatesMaster.Any(p => string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase)))
            {
                _candidatesMaster.Add(ProcessListIconHelper.CreateEntry(name, item.IconSource));
                ApplyFilter(SearchCandidatesBox?.Text, _candidatesMaster, _candidates);
            }
        }

        private void ManualProcessInput_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // The entry is committed only on Enter; other keys are ignored.
            if (e.Key != global::Windows.System.VirtualKey.Enter) return;

            string processName = ManualProcessInput.Text.Trim();
            if (string.IsNullOrWhiteSpace(processName)) return;

            ProcessListIconHelper.CacheIconFromRunningProcess(processName);

            var pro = new optimizePRO();
            pro.AddProcessToExcludeListAffinity(processName);

            ManualProcessInput.Text = string.Empty;

            if (!_savedMaster.Any(p => string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase)))
            {
                // A name typed by hand has no candidate entry to take an icon from, so the new
                // saved entry is created with a null icon.
                _savedMaster.Add(ProcessListIconHelper.CreateEntry(processName, null));
                ApplyFilter(SearchSavedBox?.Text, _savedMaster, _saved);
            }

            // If the typed name is already listed as a candidate, it is taken out so that it does
            // not appear in both grids.
            var candidate = _candidatesMaster.FirstOrDefault(p =>
                string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase));
            if (candidate != null)
            {
                _candidatesMaster.Remove(candidate);
                ApplyFilter(SearchCandidatesBox?.Text, _candidatesMaster, _candidates);
            }
        }

        private void SearchCandidatesBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Updates the search hint for the current text, then refilters the candidates.
            SwSearchHint.Sync(SearchCandidatesBox, SearchCandidatesHint);
            ApplyFilter(SearchCandidatesBox.Text, _candidatesMaster, _candidates);
        }

        private void SearchSavedBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SwSearchHint.Sync(SearchSavedBox, SearchSavedHint);
            ApplyFilter(SearchSavedBox.Text, _savedMaster, _saved);
        }

        private static void ApplyFilter(
            string filterText,
            List<ProcessListEntryItem> master,
            ObservableCollection<ProcessListEntryItem> target)
        {
            // The view is rebuilt from scratch each time, so entries removed from the master list
            // also disappear from the grid.
            target.Clear();
            IEnumerable<ProcessListEntryItem> source = master;
            // A blank filter shows everything. Otherwise the match is a case-insensitive substring
            // test on the trimmed text; for example " Chr " becomes "chr" and matches "chrome". A
            // null name counts as empty text.
            if (!string.IsNullOrWhiteSpace(filterText))
            {
                string q = filterText.Trim().ToLowerInvariant();
                source = master.Where(p => (p.ProcessName ?? string.Empty).ToLowerInvariant().Contains(q));
            }
            foreach (var item in source)
                target.Add(item);
        }

        #region Top bar

        private void Minimize_func(object sender, RoutedEventArgs e)
        {
            // Minimizing only happens when the presenter is an OverlappedPresenter; otherwise the
            // click does nothing.
            if (AppWindow.Presenter is OverlappedPresenter op)
                op.Minimize();
        }

        private void Exit_func(object sender, RoutedEventArgs e) => Close();

        #endregion
    }
}
