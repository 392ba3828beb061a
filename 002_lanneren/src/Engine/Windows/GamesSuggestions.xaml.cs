/*
 * Shows a window where the user browses game suggestions fetched from a remote service, filters
 * them, votes for them, proposes new ones and matches typed names against the app's local game
 * catalog. On load it works out the language and the user's voting rights, parses the app's
 * catalog strings into entries, then fetches the suggestion list and the user's own votes in the
 * background. The full list lives in _allRows, and ApplyFilter copies the rows that pass the
 * search box into _filteredRows, which is what the list shows, so every change to _allRows must be
 * followed by ApplyFilter. Two debounce timers hold off filtering and catalog matching until
 * typing pauses. Clicking a catalog match closes the window and opens that game in the main
 * shell's optimize-games view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core.Compat;
using lanneren.Properties.Langs;

namespace lanneren.Engine.Windows
{
    public sealed partial class GamesSuggestions : AppWindowBase
    {
        /// <summary>
        /// Every parsed suggestion, sorted by votes and then by name; it is the source ApplyFilter
        /// reads from and is never bound directly.
        /// </summary>
        private readonly ObservableCollection<GameSuggestionRow> _allRows = new ObservableCollection<GameSuggestionRow>();
        /// <summary>
        /// The subset bound to SuggestionsList; it is rebuilt from scratch on each filter pass.
        /// </summary>
        private readonly ObservableCollection<GameSuggestionRow> _filteredRows = new ObservableCollection<GameSuggestionRow>();
        /// <summary>
        /// At most 12 catalog entries that match the add box, bound to CatalogMatchesList.
        /// </summary>
        private readonly ObservableCollection<CatalogGameEntry> _catalogMatches = new ObservableCollection<CatalogGameEntry>();
        private readonly List<CatalogGameEntry> _catalogEntries = new List<CatalogGameEntry>();
        /// <summary>
        /// Names the user has voted for, compared case-insensitively; LoadListAsync fills it from
        /// the server before ParseRows reads it to set HasVoted.
        /// </summary>
        private readonly HashSet<string> _myVotes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private DispatcherTimer _searchDebounce;
        private DispatcherTimer _addDebounce;
        private bool _langPl;
        private bool _isAdmin;
        /// <summary>
        /// True only with pro catalog access and no trial flag; the click handlers check it again
        /// because the vote buttons stay clickable.
        /// </summary>
        private bool _canVote;
        /// <summary>
        /// Stops a second vote from starting while one request is still in flight.
        /// </summary>
        private bool _voteBusy;
        /// <summary>
        /// Each LoadListAsync cancels the previous source, so only the newest load applies its
        /// results.
        /// </summary>
        private CancellationTokenSource _loadCts;

        /// <summary>
        /// Builds a fixed-size popup that cannot be resized, maximized or minimized and is hidden
        /// from window switchers, then binds both lists, creates the debounce timers and defers the
        /// data work until the root element has loaded.
        /// </summary>
        public GamesSuggestions()
        {
            InitializeComponent();
            UsePopupDialogChrome(true);
            SetTitleBar(TitleBar);
            SetSize(780, 720);
            CenterOnScreen();
            if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
            {
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
            }
            WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
            Activated += (_, e) =>
            {
                if (e.WindowActivationState != WindowActivationState.Deactivated)
                    ForceClientPaint();
            };
            SuggestionsList.ItemsSource = _filteredRows;
            CatalogMatchesList.ItemsSource = _catalogMatches;
            // Each keystroke restarts the timer, so ApplyFilter runs once, 120 ms after the last
            // change; the tick stops the timer so it does not repeat.
            _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); ApplyFilter(); };
            _addDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
            _addDebounce.Tick += (_, _) => { _addDebounce.Stop(); RefreshCatalogMatches(); };
            // On close the timers are stopped so no tick touches the window afterwards, and any
            // running load is cancelled so its results are not applied.
            Closed += (_, _) =>
            {
                _searchDebounce?.Stop();
                _addDebounce?.Stop();
                try { _loadCts?.Cancel(); } catch { }
                _allRows.Clear();
                _filteredRows.Clear();
                _catalogMatches.Clear();
            };
            RootBorder.Loaded += Window_load;
        }

        /// <summary>
        /// Order matters: ParseRows reads _langPl, _isAdmin and _canVote and calls IsInCatalog, so
        /// the flags and catalog must be ready before LoadListAsync starts. The task is discarded
        /// because LoadListAsync handles its own errors.
        /// </summary>
        private void Window_load(object sender, RoutedEventArgs e)
        {
            if (Application.Current is App app)
            {
                _langPl = string.Equals(app.language, "pl-PL", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(app.language, "pl", StringComparison.OrdinalIgnoreCase);
                // Admin rights come only from this username comparison, and they gate Remove_Click
                // and the rows' CanRemove flag.
                _isAdmin = string.Equals(app.username, "moderator01", StringComparison.OrdinalIgnoreCase);
            }

            ApplyVoteAccessUi();
            RebuildCatalogEntries();
            _ = LoadListAsync();
        }

        /// <summary>
        /// Computes _canVote and reflects it in the UI: the purchase banner shows and the add panel
        /// is disabled and dimmed when voting is not allowed.
        /// </summary>
        private void ApplyVoteAccessUi()
        {
            var app = Application.Current as App;
            var hasPro = app?.HasProCatalogAccess() ?? false;
            // Either trial flag blocks voting, even when pro access is reported.
            var isTrial = app != null && (app.trialbool || app.trialPartner);
            _canVote = hasPro && !isTrial;

            ProGateBanner.Visibility = _canVote ? Visibility.Collapsed : Visibility.Visible;
            AddSuggestionBtn.IsEnabled = _canVote;
            txtAddNewSuggestion.IsEnabled = _canVote;
            AddPanel.Opacity = _canVote ? 1.0 : 0.55;
        }

        private void BuyToVote_Click(object sender, RoutedEventArgs e)
            => lanneren.Services.TrialUpsellService.OpenPurchase("game_vote", true);

        private void Minimize_func(object sender, RoutedEventArgs e)
        {
            if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter p) p.Minimize();
        }

        private void Exit_func(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Parses each app.gamelist string as pipe-separated fields in the order id, name, image,
        /// exe, function, path required, path steam, config counter, with double quotes removed.
        /// For example, "7"|"Foo" gives Id 7 and Name Foo, and all other fields are empty. A string
        /// with one field supplies both id and name. Entries without a name are skipped, and any
        /// exception leaves the list as far as it got.
        /// </summary>
        private void RebuildCatalogEntries()
        {
            _catalogEntries.Clear();
            try
            {
                if (Application.Current is not App app) return;
                var gamelist = app.gamelist;
                if (gamelist == null || gamelist.Length == 0) return;

                foreach (var entry in gamelist)
                {
                    if (string.IsNullOrWhiteSpace(entry)) continue;
                    var parts = entry.Split('|');
                    var id = parts.Length > 0
                        ? parts[0].Replace("\"", "").Trim()
                        : string.Empty;
                    var name = parts.Length > 1
                        ? parts[1].Replace("\"", "").Trim()
                        : parts[0].Replace("\"", "").Trim();
                    if (string.IsNullOrWhiteSpace(name)) continue;

                    _catalogEntries.Add(new CatalogGameEntry
                    {
                        Id = id,
                        Name = name,
                        ImageUrl = parts.Length > 2
                            ? parts[2].Replace("\"", "").Replace("\\", "").Trim()
                            : string.Empty,
                        Exe = parts.Length > 3
                            ? parts[3].Replace("\"", "").Trim()
                            : string.Empty,
                        Function = parts.Length > 4
                            ? parts[4].Replace("\"", "").Trim()
                            : string.Empty,
                        PathRequired = parts.Length > 5
                            ? parts[5].Replace("\"", "").Trim()
                            : string.Empty,
                        PathSteam = parts.Length > 6
                            ? parts[6].Replace("\"", "").Trim()
                            : string.Empty,
                        ConfigCounter = parts.Length > 7
                            ? parts[7].Replace("\"", "").Trim()
                            : string.Empty
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Exact, case-insensitive name comparison with a linear scan; ParseRows calls it once per
        /// suggestion to set the "in app" badge.
        /// </summary>
        private bool IsInCatalog(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            return _catalogEntries.Any(c =>
                c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        private void txtSearchSuggestion_TextChanged(object sender, TextChangedEventArgs e)
        {
            _searchDebounce?.Stop();
            _searchDebounce?.Start();
        }

        private void txtAddNewSuggestion_TextChanged(object sender, TextChangedEventArgs e)
        {
            _addDebounce?.Stop();
            _addDebounce?.Start();
        }

        /// <summary>
        /// Keeps rows whose name contains the trimmed search text, ignoring case; an empty search
        /// keeps every row, and a row with a null name is dropped whenever a search is set.
        /// </summary>
        private void ApplyFilter()
        {
            var filter = txtSearchSuggestion?.Text?.Trim() ?? string.Empty;
            _filteredRows.Clear();

            foreach (var row in _allRows)
            {
                if (!string.IsNullOrEmpty(filter) &&
                    !(row.Name?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false))
                {
                    continue;
                }

                _filteredRows.Add(row);
            }

            UpdateEmptyState();
        }

        /// <summary>
        /// Fills the add-box dropdown with catalog matches; queries under two characters hide the
        /// panel, and the panel also hides when nothing matches.
        /// </summary>
        private void RefreshCatalogMatches()
        {
            _catalogMatches.Clear();

            var q = (txtAddNewSuggestion?.Text ?? string.Empty).Trim();
            if (q.Length < 2)
            {
                CatalogMatchesPanel.Visibility = Visibility.Collapsed;
                return;
            }

            // Strips a trailing ".exe" so that "game.exe" can match exe stems; for example,
            // "game.exe" becomes "game".
            var qExe = q.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? q[..^4]
                : q;

            // Sorted alphabetically before the cut, so the 12 shown are the first 12 by name, not
            // the first 12 found.
            var hits = _catalogEntries
                .Where(c => CatalogEntryMatchesQuery(c, q, qExe))
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .Take(12);

            foreach (var hit in hits)
                _catalogMatches.Add(hit);

            CatalogMatchesPanel.Visibility = _catalogMatches.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Matches when the name contains the query, else when the exe contains the full query,
        /// else when the exe stem contains the query stem. For example, the query "foo.exe" with
        /// Exe "Foo.exe" matches on the exe, and "fo" matches either way. An entry with no exe can
        /// only match by name.
        /// </summary>
        private static bool CatalogEntryMatchesQuery(CatalogGameEntry c, string q, string qWithoutExe)
        {
            if (!string.IsNullOrEmpty(c.Name) &&
                c.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.IsNullOrWhiteSpace(c.Exe)) return false;
            var exe = c.Exe.Trim();
            var exeStem = exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                ? exe[..^4]
                : exe;
            return exe.Contains(q, StringComparison.OrdinalIgnoreCase)
                || exeStem.Contains(qWithoutExe, StringComparison.OrdinalIgnoreCase);
        }

        private void CatalogMatchesList_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is not CatalogGameEntry entry)
                return;

            OpenCatalogGameAndClose(entry);
        }

        /// <summary>
        /// Closes this window first, then switches the main shell to the optimize-games view and
        /// passes every catalog field along; navigation failures are swallowed.
        /// </summary>
        private void OpenCatalogGameAndClose(CatalogGameEntry entry)
        {
            if (string.IsNullOrWhiteSpace(entry.Name))
                return;

            Close();

            try
            {
                var shell = App.ResolveMainWindow()?.AppShell;
                if (shell is null) return;
                shell.NavigateToOptimizeGames();
                var view = shell.TryGetOptimizeGamesView();
                view?.OpenGameFromSuggestion(
                    entry.Id,
                    entry.Name,
                    entry.Exe,
                    entry.ImageUrl,
                    entry.Function,
                    entry.PathRequired,
                    entry.PathSteam,
                    entry.ConfigCounter);
            }
            catch { }
        }

        private void UpdateEmptyState()
        {
            EmptyStateText.Visibility = _filteredRows.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Reloads the suggestions and the user's votes. The two service calls run one after the
        /// other on the thread pool, and ConfigureAwait(true) returns to the UI thread, so the
        /// collections are only touched there.
        /// </summary>
        private async Task LoadListAsync()
        {
            try { _loadCts?.Cancel(); } catch { }
            _loadCts = new CancellationTokenSource();
            var ct = _loadCts.Token;
            LoadingOverlay.Visibility = Visibility.Visible;
            EmptyStateText.Visibility = Visibility.Collapsed;

            try
            {
                var api = new gamesSugestions();
                // The token only stops a call that has not started yet; the check after both
                // awaits is what keeps a superseded or closed load from applying stale data.
                var raw = await Task.Run(() => api.GameListGet(), ct).ConfigureAwait(true);
                var votes = await Task.Run(() => api.GetMyVotes(), ct).ConfigureAwait(true);
                ct.ThrowIfCancellationRequested();

                _myVotes.Clear();
                // Votes arrive as semicolon-separated names, and "error" means none. For example,
                // "A; B;;" yields A and B.
                if (!string.IsNullOrWhiteSpace(votes) && votes != "error")
                {
                    foreach (var v in votes.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var trimmed = v.Trim();
                        if (trimmed.Length > 0) _myVotes.Add(trimmed);
                    }
                }

                // _myVotes must be refilled before ParseRows so each row's HasVoted reflects the
                // fresh vote set.
                _allRows.Clear();
                // Najpierw sortyfikuj po głosach, potem po nazwie
                var sortedRows = ParseRows(raw)
                    .OrderByDescending(r => r.Votes)
                    .ThenBy(r => r.Name);
                foreach (var row in sortedRows)
                    _allRows.Add(row);

                ApplyFilter();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Cancellation is silent; other failures are shown to the user.
                await ShowMessageAsync(_langPl
                    ? $"Wystąpił błąd: {ex.Message}"
                    : $"An error occurred: {ex.Message}");
            }
            finally
            {
                // The overlay is hidden on every path, including cancellation.
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Switches a row to the voted state locally, using the localized label or a built-in
        /// fallback, so the server does not need to be queried again.
        /// </summary>
        private void MarkVoted(GameSuggestionRow row)
        {
            row.HasVoted = true;
            var label = lang.AlreadyVotedButton;
            if (string.IsNullOrEmpty(label))
                label = _langPl
                    ? "Już głosowałeś"
                    : "Already voted";
            row.VoteLabel = label;
            _myVotes.Add(row.Name);
        }

        /// <summary>
        /// Finds the row behind a clicked control, preferring its Tag and falling back to its
        /// DataContext; it returns null for anything else.
        /// </summary>
        private static GameSuggestionRow ResolveRow(object sender)
        {
            if (sender is not FrameworkElement element)
                return null;

            if (element.Tag is GameSuggestionRow tagRow)
                return tagRow;

            if (element.DataContext is GameSuggestionRow dataRow)
                return dataRow;

            return null;
        }

        /// <summary>
        /// Trims whitespace and then surrounding double quotes, so a reply of  "OK"  becomes OK; a
        /// null reply becomes an empty string.
        /// </summary>
        private static string NormalizeApi(string response)
            => (response ?? string.Empty).Trim().Trim('"');

        /// <summary>
        /// Adds a suggestion. Users without voting rights are sent to purchase, an empty name is
        /// ignored, and the ban check must pass before AddGame is called. A ban is detected from
        /// "Banned" or "true" in any case, or from "1".
        /// </summary>
        private async void AddGameToList_CLICK(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!_canVote)
                {
                    lanneren.Services.TrialUpsellService.OpenPurchase("game_vote", true);
                    return;
                }

                var gamename = (txtAddNewSuggestion.Text ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(gamename)) return;

                var api = new gamesSugestions();
                var banned = NormalizeApi(
                    await Task.Run(() => api.BanCheck()).ConfigureAwait(true));

                if (string.Equals(banned, "Banned", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(banned, "true", StringComparison.OrdinalIgnoreCase) ||
                    banned == "1")
                {
                    await ShowMessageAsync(
                        YouCannotAddSuggestionCuz?.Text
                        ?? (_langPl ? "Nie możesz dodać sugestii." : "You cannot add suggestions."));
                    return;
                }

                var response = NormalizeApi(
                    await Task.Run(() => api.AddGame(gamename)).ConfigureAwait(true));

                // Success codes are compared with exact case here, unlike in Vote_Click.
                if (response == "Added" || response == "OK" || response == "ok")
                {
                    // Clears the box and refreshes the matches right away, then reloads so the new
                    // suggestion appears with its server-side vote count.
                    txtAddNewSuggestion.Text = string.Empty;
                    RefreshCatalogMatches();
                    await LoadListAsync();
                    return;
                }

                if (response == "Before" || response == "Exists")
                {
                    await ShowMessageAsync(
                        AllreadyVoted?.Text
                        ?? (_langPl ? "Już jest na liście." : "Already on the list."));
                    return;
                }

                // Any other reply is shown to the user as it came from the server.
                await ShowMessageAsync(
                    (_langPl ? "Wystąpił błąd: " : "An error occurred: ")
                    + response);
            }
            catch (Exception ex)
            {
                await ShowMessageAsync(
                    (_langPl ? "Wystąpił błąd: " : "An error occurred: ")
                    + ex.Message);
            }
        }

        /// <summary>
        /// Sends one vote. "Before" means the server already had this vote, so the row is marked
        /// without a count change; a success reply adds 1 locally instead of reloading. Any other
        /// non-empty reply that is not "error" triggers a full reload, while an empty reply or
        /// "error" is ignored.
        /// </summary>
        private async void Vote_Click(object sender, RoutedEventArgs e)
        {
            if (!_canVote)
            {
                lanneren.Services.TrialUpsellService.OpenPurchase("game_vote", true);
                return;
            }

            var row = ResolveRow(sender);
            if (row == null || row.HasVoted || _voteBusy) return;

            _voteBusy = true;
            try
            {
                var api = new gamesSugestions();
                var response = NormalizeApi(
                    await Task.Run(() => api.VoteForGame(row.Name)).ConfigureAwait(true));

                if (string.Equals(response, "Before", StringComparison.OrdinalIgnoreCase))
                {
                    MarkVoted(row);
                }
                else if (string.Equals(response, "Added", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(response, "OK", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(response, "Voted", StringComparison.OrdinalIgnoreCase))
                {
                    row.Votes += 1;
                    MarkVoted(row);
                }
                else if (!string.IsNullOrWhiteSpace(response) &&
                         !string.Equals(response, "error", StringComparison.OrdinalIgnoreCase))
                {
                    await LoadListAsync();
                }
            }
            catch (Exception ex)
            {
                await ShowMessageAsync(
                    (_langPl ? "Wystąpił błąd: " : "An error occurred: ")
                    + ex.Message);
            }
            finally
            {
                // Reset in finally so a failed request does not block later votes.
                _voteBusy = false;
            }
        }

        /// <summary>
        /// Admin-only delete; server errors are ignored, and the row is removed from _allRows in
        /// either case, then the filter is re-run so the bound list follows.
        /// </summary>
        private async void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (!_isAdmin) return;
            var row = ResolveRow(sender);
            if (row == null) return;

            try
            {
                var api = new gamesSugestions();
                await Task.Run(() => api.RemoveGame(row.Name)).ConfigureAwait(true);
            }
            catch { }

            _allRows.Remove(row);
            ApplyFilter();
        }

        /// <summary>
        /// Splits the raw reply into records on "&lt;br&gt;", each read as name|votes. For example,
        /// "Foo|5&lt;br&gt;Bar|x" gives Foo with 5 votes and Bar with 0, since unparsable counts
        /// become 0. Records with fewer than two fields or a blank name are skipped.
        /// </summary>
        private List<GameSuggestionRow> ParseRows(string raw)
        {
            var list = new List<GameSuggestionRow>();
            if (string.IsNullOrWhiteSpace(raw) || raw == "error")
                return list;

            var voted = lang.AlreadyVotedButton;
            if (string.IsNullOrEmpty(voted))
                voted = _langPl ? "Juz glosowales" : "Already voted";

            // The vote label depends on state: a vote already cast shows the voted text, users who
            // may vote see the vote prompt, and everyone else sees the buy text from
            // lang.gamelist_5 or its fallback.
            var voteLabel = _langPl ? "Glosuj" : "Vote";

            var blocks = raw.Split(new[] { "<br>" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var block in blocks)
            {
                if (string.IsNullOrWhiteSpace(block)) continue;
                var parts = block.Split('|');
                if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[0])) continue;

                var name = parts[0].Trim();
                var votes = int.TryParse(parts[1].Trim(), out var v) ? v : 0;
                var myVote = _myVotes.Contains(name);

                list.Add(new GameSuggestionRow
                {
                    Name = name,
                    Votes = votes,
                    IsInCatalog = IsInCatalog(name),
                    InCatalogLabel = _langPl ? "W bazie" : "In app",
                    CanRemove = _isAdmin,
                    HasVoted = myVote,
                    VotingEnabled = _canVote,
                    VoteLabel = myVote ? voted : (_canVote ? voteLabel : (lang.gamelist_5 ?? (_langPl ? "Kup, aby głosować" : "Buy to vote")))
                });
            }

            return list;
        }

        /// <summary>
        /// Shows a modal message on this window; it relies on RootBorder.XamlRoot, so it can only
        /// be used after the root has loaded.
        /// </summary>
        private async Task ShowMessageAsync(string message)
        {
            var dialog = new ContentDialog
            {
                Title = "LanneRen",
                Content = message,
                CloseButtonText = "OK",
                XamlRoot = RootBorder.XamlRoot
            };

            await dialog.ShowAsync();
        }
    }
}
