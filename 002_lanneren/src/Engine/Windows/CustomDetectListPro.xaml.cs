/*
 * A WinUI window that manages two lists of process names: candidates from optimizePRO's
 * last-detected list, and the saved add-on list. Each list has a master List that holds every
 * entry and an ObservableCollection bound to a data grid. The grid shows only the entries that
 * match its search box, and ApplyFilter rebuilds that view after each change to a master. Adding,
 * typing or removing a name first updates optimizePRO, then moves the entry between the masters in
 * memory rather than rereading the stored lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Services;

namespace lanneren.Engine.Windows;
public sealed partial class CustomDetectListPro : lanneren.Core.Compat.AppWindowBase
{
    #region Fields

    /// <summary>
    /// Masters hold the full unfiltered sets; searches never remove anything from them.
    /// </summary>
    private readonly List<ProcessListEntryItem> _candidatesMaster = new();
    private readonly List<ProcessListEntryItem> _savedMaster = new();
    /// <summary>
    /// Bound to the grids in the constructor; their contents are always a filtered copy of the
    /// matching master.
    /// </summary>
    private readonly ObservableCollection<ProcessListEntryItem> _candidates = new();
    private readonly ObservableCollection<ProcessListEntryItem> _saved = new();
    #endregion

    public CustomDetectListPro()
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

        CandidatesDataGrid.ItemsSource = _candidates;
        SavedDataGrid.ItemsSource = _saved;
        LoadSavedList();
        LoadCandidatesList();
    }
    #region Events
    private void btnRefreshCandidates_Click(object sender, RoutedEventArgs e)
        => LoadCandidatesList();

    /// <summary>
    /// Clears only the last-detected store and reloads candidates; the saved list and its grid are
    /// left as they are.
    /// </summary>
    private void ClearSavedProcessesBtn_Click(object sender, RoutedEventArgs e)
    {
        optimizePRO optimizePRO = new();
        optimizePRO.Clear_LastDetectedProcessListNoFullscreenJustActive();
        LoadCandidatesList();
    }
    private void LoadCandidatesList()
    {
        // The finally block re-enables the button even if reading the stored list or filling the
        // master throws.
        btnRefreshCandidates.IsEnabled = false;
        try
        {
            optimizePRO optimizePRO = new();
            ProProcessListUi.Fill(
                _candidatesMaster,
                optimizePRO.GetLastDetectedProcessListNoFullscreenJustActive(),
                userAdded: true,
                iconFromRunningProcess: true);
            // Reapplies the current search text so a refresh keeps the user's filter; null or
            // blank text shows every entry.
            ApplyFilter(SearchCandidatesBox?.Text, _candidatesMaster, _candidates);
        }
        finally
        {
            btnRefreshCandidates.IsEnabled = true;
        }
    }

    private void LoadSavedList()
    {
        optimizePRO optimizePRO = new();
        // Unlike candidates, saved entries do not take icons from running processes.
        ProProcessListUi.Fill(
            _savedMaster,
            optimizePRO.GetAddonProcessListNoFullscreenJustActive(),
            userAdded: true,
            iconFromRunningProcess: false);
ApplyFilter(SearchSavedBox?.Text, _savedMaster, _saved);
        }

    /// <summary>
    /// "+" — przeniesienie pozycji z „Lista do uruchamiana" (Candidates) do zapamiętanych (saved).
    /// </summary>
    private void AddCandidate_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ProcessListEntryItem entry })
            return;
        string name = entry.ProcessName;
        if (string.IsNullOrWhiteSpace(name)) return;

        // Caches the icon while the process may still be running, so the entry added below can
        // show it later.
        ProcessListIconHelper.CacheIconFromRunningProcess(name);

        optimizePRO optimizePRO = new();
        optimizePRO.User_AddProcessToListNoFullscreenJustActive(name);

        // The master drops every case-insensitive match, while the visible collection drops only
        // the clicked instance; that instance was visible, so no refilter is needed.
        _candidatesMaster.RemoveAll(p => string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase));
        _candidates.Remove(entry);

        // Prevents duplicates: if "Game.exe" is already saved, adding candidate "game.exe" removes
        // it from candidates but adds nothing to saved.
        if (!_savedMaster.Any(p => string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase)))
        {
            _savedMaster.Add(ProcessListIconHelper.CreateEntry(name, entry.IconSource, userAdded: false));
            ApplyFilter(SearchSavedBox?.Text, _savedMaster, _saved);
        }
    }

    /// <summary>
    /// "−" — usunięcie pozycji z zapamiętanych (saved) i powrót do „Lista do uruchamiana" (Candidates).
    /// </summary>
    private void RemoveSaved_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ProcessListEntryItem entry })
            return;
        string name = entry.ProcessName;
        if (string.IsNullOrWhiteSpace(name)) return;

        optimizePRO optimizePRO = new();
        optimizePRO.User_RemoveProcessFromListNoFullscrennJustActive(name);

        _savedMaster.RemoveAll(p => string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase));
        _saved.Remove(entry);

        // Mirrors AddCandidate_Click: a name already among the candidates is not added twice.
        if (!_candidatesMaster.Any(p => string.Equals(p.ProcessName, name, StringComparison.OrdinalIgnoreCase)))
        {
            _candidatesMaster.Add(ProcessListIconHelper.CreateEntry(name, entry.IconSource, userAdded: true));
            ApplyFilter(SearchCandidatesBox?.Text, _candidatesMaster, _candidates);
        }
    }

    private void ManualProcessInput_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only Enter submits; every other key leaves the text box alone.
        if (e.Key != VirtualKey.Enter) return;
        // Trimming stores "  app.exe " as "app.exe", so the comparisons below match existing
        // entries.
        string processName = ManualProcessInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(processName)) return;

        ProcessListIconHelper.CacheIconFromRunningProcess(processName);

        optimizePRO optimizePRO = new();
        optimizePRO.User_AddProcessToListNoFullscreenJustActive(processName);

        ManualProcessInput.Text = string.Empty;

        // Poza dodaniem do zapamiętanych — czyszczenie ewentualnego duplikatu w „Lista do uruchamiana"
        // (pozycja raz dodana do listy nie powinna już wpisywać się w kolejkę do uruchomienia).
        if (!_savedMaster.Any(p => string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase)))
        {
            // No icon is passed because there is no existing entry to copy one from.
            _savedMaster.Add(ProcessListIconHelper.CreateEntry(processName, null, userAdded: false));
            ApplyFilter(SearchSavedBox?.Text, _savedMaster, _saved);
        }

        // Only the first case-insensitive match is removed from the candidates master.
        ProcessListEntryItem? candidate = _candidatesMaster.FirstOrDefault(p =>
            string.Equals(p.ProcessName, processName, StringComparison.OrdinalIgnoreCase));
        if (candidate != null)
        {
            _candidatesMaster.Remove(candidate);
            ApplyFilter(SearchCandidatesBox?.Text, _candidatesMaster, _candidates);
        }
    }

    private void SearchCandidatesBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Updates the search hint from the box's current state before filtering.
        SwSearchHint.Sync(SearchCandidatesBox, SearchCandidatesHint);
        ApplyFilter(SearchCandidatesBox.Text, _candidatesMaster, _candidates);
    }

    private void SearchSavedBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SwSearchHint.Sync(SearchSavedBox, SearchSavedHint);
        ApplyFilter(SearchSavedBox.Text, _savedMaster, _saved);
    }
    #endregion
    #region Filter
    /// <summary>
    /// Clears the target and re-adds the master's items in master order. The filter is a trimmed,
    /// lowercased substring test on ProcessName, with null names treated as empty. For example, "
    /// Chr " becomes "chr" and matches "Chrome.exe".
    /// </summary>
    private static void ApplyFilter(string? filterText, List<ProcessListEntryItem> master, ObservableCollection<ProcessListEntryItem> target)
    {
        target.Clear();
        IEnumerable<ProcessListEntryItem> query = master;
        if (!string.IsNullOrWhiteSpace(filterText))
        {
            string q = filterText.Trim().ToLowerInvariant();
            query = master.Where(p => (p.ProcessName ?? string.Empty).ToLowerInvariant().Contains(q));
        }
        foreach (ProcessListEntryItem item in query)
            target.Add(item);
    }
    #endregion
    #region Helper
    private void Minimize_func(object sender, RoutedEventArgs e)
    {
        // Minimizes only when the presenter is an OverlappedPresenter; otherwise the click does
        // nothing.
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter p)
            p.Minimize();
    }
    private void Exit_func(object sender, RoutedEventArgs e)
    {
        this.Close();
    }
    #endregion
}
