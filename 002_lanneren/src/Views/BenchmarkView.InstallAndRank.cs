/*
 * Handles the benchmark view's install, version-switch, ranking and mode-launch interactions, plus
 * two informational dialogs. Install and version selection share the `_manifest` field: the
 * version picker swaps which manifest `OnInstallClick` will install, and `_latest` is the
 * fallback. The install runs on a background task, reports progress through the UI thread, and
 * ends every outcome by clearing `_installCts` and calling `Refresh`. Ranking loads use the
 * `_rankReq` counter so that only the most recent request redraws the lists. The async void
 * handlers catch all exceptions so that none escapes onto the UI context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Services.Bench;

namespace lanneren.Views;

public sealed partial class BenchmarkView : UserControl
{
    /// <summary>
    /// Resolves to true only when the primary button is chosen; cancel or any other close gives
    /// false. No button is marked as default, so the user has to pick one.
    /// </summary>
    private async Task<bool> ConfirmStressAsync()
    {
        ContentDialogResult result = await new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = T("stress_confirm_title"),
            Content = new TextBlock
            {
                Text = T("stress_confirm_text"),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 460.0
            },
            PrimaryButtonText = T("stress_confirm_ok"),
            CloseButtonText = T("cancel"),
            DefaultButton = ContentDialogButton.None
        }.ShowAsync();
        return result == ContentDialogResult.Primary;
    }

    private async void OnHowClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The `Pct` values and the trailing string fill the "how_text" template's placeholders
            // in order, so reordering them changes which placeholder each one fills.
            string content = Tf("how_text", Pct(0.55), Pct(0.25), Pct(0.1), Pct(0.1), Pct(0.4), Pct(0.25), Pct(0.15), Pct(0.2), "2.1");
            await new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = T("how"),
                Content = new ScrollViewer
                {
                    MaxHeight = 420.0,
                    Content = new TextBlock
                    {
                        Text = content,
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 480.0,
                        FontSize = 13.0
                    }
                },
                CloseButtonText = T("close_result"),
                DefaultButton = ContentDialogButton.None
            }.ShowAsync();
        }
        catch (Exception)
        {
        }
    }

    private async void OnInstallClick(object sender, RoutedEventArgs e)
    {
        try
        {
            InstallError.Visibility = Visibility.Collapsed;
            // With no manifest yet, one fetch is attempted; if it still yields nothing, the click
            // does nothing further.
            if (_manifest == null)
            {
                await CheckManifestAsync(false);
                if (_manifest == null)
                {
                    return;
                }
            }

            // The local copy keeps the lambda and the background install tied to this manifest,
            // even if a version change replaces `_manifest` during the await.
            BenchManifest m = _manifest;
            // A version that is already on disk is only made active, with no download and no
            // progress UI.
            if (BenchInstaller.AllInstalled().Any((BenchInstalled i) => i.Version == m.Version))
            {
                BenchInstaller.SetActive(m.Version);
                _chooseVersion = false;
                _showUpdate = false;
                Refresh();
                return;
            }

            _installCts = new CancellationTokenSource();
            InstallButton.IsEnabled = false;
            InstallCancelButton.Visibility = Visibility.Visible;
            InstallCancelButton.Content = T("cancel");
            InstallVersion.IsEnabled = false;
            InstallProgressPanel.Visibility = Visibility.Visible;
            InstallBar.Value = 0.0;
            InstallProgressText.Text = T("progress_start");
            // The `Progress<T>` is created on the UI thread, so its callback runs there and can
            // touch controls even though `InstallAsync` runs inside `Task.Run`.
            Progress<BenchDownloadProgress> progress = new Progress<BenchDownloadProgress>(delegate(BenchDownloadProgress p)
            {
                if (p.Stage == "download")
                {
                    InstallBar.IsIndeterminate = false;
                    // The bar shows the fraction done, e.g. 50 MB of 200 MB gives 0.25; an unknown
                    // total of 0 gives 0 instead of dividing by zero.
                    InstallBar.Value = ((p.Total > 0) ? ((double)p.Done / p.Total) : 0.0);
                    // The remaining time is the bytes left over the current rate, e.g. 150 MB left
                    // at 10 MB/s is 15 seconds; a zero rate shows 0.
                    double totalSeconds = ((p.BytesPerSecond > 0.0) ? ((p.Total - p.Done) / p.BytesPerSecond) : 0.0);
                    // The streams note is appended only when more than one stream is in use.
                    InstallProgressText.Text = Tf("progress_download", Mb(p.Done), Mb(p.Total), Mb(p.BytesPerSecond) + "/s", Clock(totalSeconds)) + ((p.Streams > 1) ? ("  ·  " + Tf("progress_streams", p.Streams)) : "");
                }
                else
                {
                    // Stages other than download carry no byte counts, so the bar goes
                    // indeterminate and the text comes from the "progress_" key for that stage.
                    InstallBar.IsIndeterminate = true;
                    InstallProgressText.Text = T("progress_" + p.Stage);
                }
            });

            try
            {
                await Task.Run(() => BenchInstaller.InstallAsync(m, progress, _installCts.Token));
                _installCts = null;
                _chooseVersion = false;
                _showUpdate = false;
                Refresh();
            }
            catch (OperationCanceledException)
            {
                // Each outcome nulls the token source and refreshes before showing its message;
                // cancellation is reported without the danger flag.
                _installCts = null;
                Refresh();
                ShowInstallError(T("install_cancelled"), false);
            }
            catch (BenchInstallException ex)
            {
                _installCts = null;
                Refresh();
                // The message key is derived from the exception's `Code`, and `Detail` is added in
                // parentheses only when present.
                ShowInstallError(T("err_" + ex.Code) + ((ex.Detail != null) ? (" (" + ex.Detail + ")") : ""), true);
            }
            catch (Exception ex)
            {
                _installCts = null;
                Refresh();
                // Any other failure is reported with the network error text plus the exception
                // message.
                ShowInstallError(T("err_network") + " (" + ex.Message + ")", true);
            }
        }
        catch (Exception)
        {
        }
    }

    private async void OnInstallVersionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Selection changes are ignored while `_verSync` is set, or when the selected entry is
            // not a `ComboBoxItem` holding a `BenchVersionRef` in its `Tag`.
            if (_verSync || !(InstallVersion.SelectedItem is ComboBoxItem comboBoxItem))
            {
                return;
            }

            BenchVersionRef tag = comboBoxItem.Tag as BenchVersionRef;
            if (tag == null || _latest == null)
            {
                return;
            }

            // The manifest comes from one of three sources: the latest one fetched, a manifest
            // rebuilt from the local install record (no network needed), or a remote fetch for
            // that version.
            if (tag.Version == _latest.Version)
            {
                _manifest = _latest;
            }
            else
            {
                BenchInstalled benchInstalled = BenchInstaller.AllInstalled().FirstOrDefault((BenchInstalled i) => i.Version == tag.Version);
                if (benchInstalled != null)
                {
                    // Only `Version`, `Suite`, `Size` and `Exe` are filled from the installed
                    // record.
                    _manifest = new BenchManifest
                    {
                        Version = benchInstalled.Version,
                        Suite = benchInstalled.Suite,
                        Size = benchInstalled.Bytes,
                        Exe = benchInstalled.Exe
                    };
                    InstallError.Visibility = Visibility.Collapsed;
                }
                else
                {
                    _checking = true;
                    InstallMeta.Text = T("checking");
                    InstallButton.IsEnabled = false;
                    BenchManifest result = await BenchInstaller.FetchVersionAsync(tag, CancellationToken.None);
                    _checking = false;
                    // If the fetch returns null, an error is shown and the selection falls back to
                    // the latest manifest.
                    if (result == null)
                    {
                        ShowInstallError(T("ver_err"), danger: true);
                        _manifest = _latest;
                    }
                    else
                    {
                        InstallError.Visibility = Visibility.Collapsed;
                        _manifest = result;
                    }
                }
            }

            Refresh();
        }
        catch (Exception)
        {
            // On an exception only the checking flag is cleared; `Refresh` is not called on this
            // path.
            _checking = false;
        }
    }

    private async Task LoadRankAsync()
    {
        try
        {
            if (!(RankBoard.SelectedItem is ComboBoxItem comboBoxItem) || !(comboBoxItem.Tag is string tag))
            {
                return;
            }

            // The board tag holds two '|'-separated fields: the first goes to the query and the
            // history match, the second to the query and each card.
            string[] mb = tag.Split('|');
            // Each load takes a new request number, and a response is drawn only if no newer load
            // started. For example, load A gets 3 and load B gets 4; when A returns, `_rankReq` is
            // 4, so A exits without touching the lists.
            int req = ++_rankReq;
            RankSummary.Text = T("rank_loading");
            // Hardware strings are sent only when the "mine" toggle is on; otherwise both are
            // null.
            var (environment, cpu) = RankMine.IsChecked.GetValueOrDefault() ? MyHardware() : default((string, string));
            BenchRankPage page = await BenchRanking.TopAsync(mb[0], mb[1], _suitePicked ? SelectedSuite() : "", RankSearch.Text.Trim(), environment, cpu, _rankPage);
            if (req != _rankReq)
            {
                return;
            }

            RankList.Children.Clear();
            RankPager.Children.Clear();
            if (!page.Ok)
            {
                RankSummary.Text = "";
                RankEmpty.Text = ErrText(page.Error);
                RankEmpty.Visibility = Visibility.Visible;
                return;
            }

            // The suite choices are replaced only when the server returns some, keeping the
            // server's suite if it named one, or else the current selection.
            if (page.Suites.Count > 0)
            {
                SetSuites(page.Suites, (page.Suite.Length > 0) ? page.Suite : SelectedSuite());
            }

            if (page.MyRank.HasValue)
            {
                int myRank = page.MyRank.GetValueOrDefault();
                RankSummary.Text = Tf("rank_summary_me", page.Total.ToString("N0", Cul), myRank.ToString("N0", Cul), Pts(page.MyScore.GetValueOrDefault()));
            }
            else
            {
                RankSummary.Text = Tf("rank_summary", page.Total.ToString("N0", Cul));
            }

            RankEmpty.Text = (string.IsNullOrWhiteSpace(RankSearch.Text) && !RankMine.IsChecked.GetValueOrDefault()) ? T("rank_empty") : T("rank_empty_search");
            RankEmpty.Visibility = (page.Rows.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
            // Part scores come from the server's own row. Otherwise they come from the first local
            // history entry with the same mode, keeping only the `RankParts` ids found in it: with
            // `RankParts` a, b, c and history holding a and c, the dictionary gets a and c.
            IReadOnlyDictionary<string, int> parts = page.MeRow?.Parts;
            if (parts == null)
            {
                BenchHistoryRow last = BenchVault.All().FirstOrDefault((BenchHistoryRow h) => h.Mode == mb[0]);
                if (last != null)
                {
                    parts = RankParts.Where(p => last.Parts.Any(x => x.Id == p.Item1)).ToDictionary(p => p.Item1, p => last.Parts.First(x => x.Id == p.Item1).Score);
                }
            }

            if (page.MeRow != null && page.MyPage.HasValue)
            {
                int myPage = page.MyPage.GetValueOrDefault();
                // When the user's row is on another page, it is pinned above this page's rows,
                // followed by a gap marker showing that page.
                if (myPage != page.Page)
                {
                    RankList.Children.Add(RankCard(page.MeRow, page.Suite, mb[1], parts));
                    RankList.Children.Add(RankGap(myPage));
                }
            }

            foreach (BenchRankRow row in page.Rows)
            {
                RankList.Children.Add(RankCard(row, page.Suite, mb[1], parts));
            }

            BuildPager(page);
        }
        catch (Exception)
        {
            // Any failure while loading or drawing clears the summary and shows the ranking error
            // text.
            RankSummary.Text = "";
            RankEmpty.Text = T("rank_error");
            RankEmpty.Visibility = Visibility.Visible;
        }
    }

    private async void OnModeClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!(sender is Button button) || !(button.Tag is string text))
            {
                return;
            }

            // Modes starting with "stress-" take the stress minutes, arena modes take the arena
            // minutes, and every other mode runs with no duration.
            int? minutes = text.StartsWith("stress-", StringComparison.Ordinal)
                ? SelectedMinutes()
                : (BenchController.IsArena(text) ? SelectedArenaMinutes() : null);
            await StartModeAsync(text, minutes);
        }
        catch (Exception)
        {
        }
    }
}
