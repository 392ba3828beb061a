/*
 * Lets the user maintain the process exclude list. One list holds candidates from the detection
 * engine's last scan and the other holds the saved exclusions. Each list keeps a master `List`
 * that holds every entry, plus an `ObservableCollection` bound to its grid. `ApplyFilter` rebuilds
 * the bound collection from the master whenever the master or the search text changes. Each move
 * between lists first persists the change through a new `optimizePRO` instance, then updates both
 * masters so that a name never sits in both lists.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Windows.System;

namespace lanneren.Engine.Windows
{
    public sealed partial class ExcludesListPRO : AppWindowBase
    {
        // 배경 앱 탐지 후보 — 탐지 엔진이 스캔한 전체 리스트 원본
        private readonly List<ProcessListEntryItem> _candidatesMaster = new();
        // 제외 목록 (마스터)
        private readonly List<ProcessListEntryItem> _savedMaster = new();

        /// <summary>
        /// These are the filtered views shown by the grids. Handlers change the master first, then
        /// either rebuild the view or remove only the clicked item from it.
        /// </summary>
        private readonly ObservableCollection<ProcessListEntryItem> _candidates = new();
        private readonly ObservableCollection<ProcessListEntryItem> _saved = new();

        public ExcludesListPRO()
        {
            InitializeComponent();
            UsePopupDialogChrome(true);
            SetTitleBar(TitleBar);
            SetSize(1000, 820);
            CenterOnScreen();

            if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
            {
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
            }

            // The grids bind to the views, not the masters, so search text can hide entries
            // without dropping them from the master lists.
            CandidatesDataGrid.ItemsSource = _candidates;
            SavedDataGrid.ItemsSource = _saved;

            LoadSavedList();
            LoadCandidatesList();
        }

        private void btnRefreshCandidates_Click(object sender, RoutedEventArgs e)
        {
            LoadCandidatesList();
        }

        private void LoadCandidatesList()
        {
            // Refresh is disabled during the reload. The `finally` re-enables it even if detection
            // throws, and the exception still propagates.
            btnRefreshCandidates.IsEnabled = false;
            try
            {
                var pro = new optimizePRO();
                var detected = pro.GetLastDetectedProcessList();

                // The master is refilled from the detected names. The current search text is then
                // reapplied, so a refresh keeps the user's filter.
                Services.ProProcessListUi.Fill(_candidatesMaster, detected, true, true);

                ApplyFilter(SearchCandidatesBox?.Text, _candidatesMaster, _candidates);
            }
            finally
            {
                btnRefreshCandidates.IsEnabled = true;
            }
        }

        private void LoadSavedList()
        {
            var pro = new optimizePRO();
            var savedNames = pro.GetExcludesList();

            Services.ProProcessListUi.Fill(_savedMaster, savedNames, true, false);
            ApplyFilter(SearchSavedBox?.Text, _savedMaster, _saved);
        }

        // =============================================================
        // 목록 이동
        // =============================================================
        private void AddCandidate_Click(object sender, RoutedEventArgs e)
        {
            // This handler is shared by the row buttons. The entry comes from the button's
            // `DataContext`, so clicks that come from anything else are ignored.
            if (sender is not Button btn || btn.DataContext is not ProcessListEntryItem item) return;

            var name = item.ProcessName;
            if (string.IsNullOrWhiteSpace(name)) return;

            // 옮기기 전에 실행 중인 프로세스의 아이콘을 캐시에 보관.
            ProcessListIconHelper.CacheIconFromRunningProcess(name);

            var pro = new optimizePRO();
            pro.AddProcessToExcludeList(name);

            // Name matching is case-insensitive here. The view only drops the clicked instance,
            // which avoids a full refilter.
            _candidatesMaster.RemoveAll(p => string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase));
            _candidates.Remove(item);

            // The name is added to the saved master only if no case-insensitive match exists. For
            // example, adding "Chrome" when "chrome" is saved persists the call but adds no second
            // row.
            if (!_savedMaster.Any(p => string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase)))
            {
                _savedMaster.Add(ProcessListIconHelper.CreateEntry(name, item.IconSource));
                ApplyFilter(SearchSavedBox?.Text, _savedMaster, _saved);
            }
        }

        private void RemoveSaved_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || btn.DataContext is not ProcessListEntryItem item) return;

            var name = item.ProcessName;
            if (string.IsNullOrWhiteSpace(name)) return;

            var pro = new optimizePRO();
            // The removal is persisted before the local lists change.
            pro.RemoveProcessToExcludeList(name);

            _savedMaster.RemoveAll(p => string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase));
            _saved.Remove(item);

            // A removed name returns to the candidates even if the last scan did not detect it.
            // The duplicate check keeps it from appearing twice.
            if (!_candidatesMaster.Any(p => string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase)))
            {
                _candidatesMaster.Add(ProcessListIconHelper.CreateEntry(name, item.IconSource, true));
                ApplyFilter(SearchCandidatesBox?.Text, _candidatesMaster, _candidates);
            }
        }

        private void ManualProcessInput_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Only the Enter key commits the typed name. All other keys pass through untouched.
            if (e.Key != VirtualKey.Enter) return;

            // The name is trimmed, and a blank entry does nothing.
            var processName = ManualProcessInput.Text.Trim();
            if (string.IsNullOrWhiteSpace(processName)) return;

            ProcessListIconHelper.CacheIconFromRunningProcess(processName);

            var pro = new optimizePRO();
            pro.AddProcessToExcludeList(processName);

            // The box is cleared right after persisting, so the next name can be typed at once.
            ManualProcessInput.Text = string.Empty;

            if (!_savedMaster.Any(p => string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase)))
            {
                _savedMaster.Add(ProcessListIconHelper.CreateEntry(processName));
                ApplyFilter(SearchSavedBox?.Text, _savedMaster, _saved);
            }

            // If the typed name was a candidate, it is taken out of the candidates so it is not
            // shown in both lists.
            var found = _candidatesMaster.FirstOrDefault(p => string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase));
            if (found != null)
            {
                _candidatesMaster.Remove(found);
                ApplyFilter(SearchCandidatesBox?.Text, _candidatesMaster, _candidates);
            }
        }

        private void SearchCandidatesBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SwSearchHint.Sync(SearchCandidatesBox, SearchCandidatesHint);
            ApplyFilter(SearchCandidatesBox.Text, _candidatesMaster, _candidates);
        }

        private void SearchSavedBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SwSearchHint.Sync(SearchSavedBox, SearchSavedHint);
            ApplyFilter(SearchSavedBox.Text, _savedMaster, _saved);
        }

        /// <summary>
        /// The target is cleared and refilled from the master in master order. Matching is a
        /// case-insensitive substring test done by lowercasing both sides, so "CHR" matches
        /// "chrome.exe". A null or whitespace-only filter shows everything. A null `ProcessName` is
        /// treated as empty, so it only appears when there is no filter.
        /// </summary>
        private static void ApplyFilter(
            string filterText,
            List<ProcessListEntryItem> master,
            ObservableCollection<ProcessListEntryItem> target)
        {
            target.Clear();

            IEnumerable<ProcessListEntryItem> source = master;
            if (!string.IsNullOrWhiteSpace(filterText))
            {
                var q = filterText.Trim().ToLowerInvariant();
                source = master.Where(p => (p.ProcessName ?? string.Empty).ToLowerInvariant().Contains(q));
            }

            foreach (var p in source)
                target.Add(p);
        }

        private void Minimize_func(object sender, RoutedEventArgs e)
        {
            // Minimizing only happens when the window uses an `OverlappedPresenter`. Otherwise the
            // click does nothing.
            if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
            {
                presenter.Minimize();
            }
        }

        private void Exit_func(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
