// Stays out of the build: older generations of BenchmarkView's members, cut whole from the page's
// parts. The built page uses the BenchRanking/BenchController/BenchInstaller generation (OnRankSend,
// OnInstallClick, OnInstallVersionChanged, OnModeClick, OnPrefDelete, OnRemoveInstall, OnHowClick);
// these use types that exist nowhere (FileAuth, FileWebClient, Preferences, TopBar, ToastHost, BenchTask,
// Symbols, FileLog, BenchDialogs, BenchCostService, BenchPartsFlyout, BenchModes, BenchReports, AppLogger,
// GateMode, BenchInstaller.InstallProgress/ScanInstalled/IsActive/SuiteMajor, SettingsViews.PopupOverlay, ...).
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Services;
using lanneren.Services.Bench;

namespace lanneren.Views;

public sealed partial class BenchmarkView : UserControl
{
    // from BenchmarkView.cs
    async void ResultRankSend_Click(object sender, RoutedEventArgs e)
    {
        // Sending needs a stored row, a signed-in session and "rank.enabled" set to exactly
        // "true"; any other value, including a missing one that falls back to "false", leaves the
        // click doing nothing.
        if (_lastRow is not BenchHistoryRow row || FileAuth.Current is null || BenchRanking.Get("rank.enabled", "false") != "true") return;
        // The button stays disabled until the finally block re-enables it, so a second click
        // cannot post the same run twice while the first request is in flight.
        ResultRankSend.IsEnabled = false;
        // Settings ride along only when enabled AND recorded in the host's Independent mode.
        var show = Preferences.OptionEnabled(BenchRanking.Get("rank.settings", "off")) && row.Mode != "collector" && !TopBar.IndependentMode;
        try
        {
            // The stored run JSON is parsed again and nested whole under "run"; malformed JSON
            // throws here and ends up in the catch as a plain failure. The version falls back to
            // an empty string when the assembly has none.
            var body = new JsonObject { ["v"] = BenchRanking.Get("rank.suite", "1.0"), ["app"] = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "", ["admin"] = Elevation.RunningAsAdmin, ["run"] = JsonNode.Parse(row.Json) };
            body["show_settings"] = show;
            var r = await FileWebClient.SendAsync(HttpMethod.Post, "https://lanneren.example/api/ranking", body.ToJsonString(), FileAuth.Current, 25);
            var ok = r.Ok;
            var json = r.Json;
            var url = json?["url"]?.GetValue<string>() ?? "https://lanneren.example/rankings";
            // A claim or school step wins over the success path only when the reply also carries a
            // non-empty claim link; without one, a flagged but successful reply is reported as
            // recorded.
            if (ok && json is not null && (json["needs_claim"]?.GetValue<bool>() == true || json["needs_school"]?.GetValue<bool>() == true) && !string.IsNullOrEmpty(claimUrl(json)))
                window.Navigate("account", T("rank_needs_claim"), T("rank_needs_claim_text"), claimUrl(json));
            else if (ok)
            {
                FillResult(); ResultRankNote.Visibility = Visibility.Visible;
                err(ResultRankNote, T("rank_recorded"), false, url: url);
                // Carry the network picture along — the ranking stores the PC number either way.
                if (TopBar.IndependentMode) _ = WebRankingSubJson<object>("/perf", FileAuth.Current);
                window.AddClosable(ToastHost.Show(this, T("rank_sent_title"), T("rank_sent_hint"), tone: Tone.Ok, actionLabel: "rank_view", url: url));
            } else err(ResultRankNote, msg(json, T("rank_fail")));
        }
        catch (Exception) { err(ResultRankNote, T("rank_fail")); }
        finally { ResultRankSend.IsEnabled = true; }
    }

    // from BenchmarkView.xaml.cs
    /// <summary>
    /// Single-component test cards, shown in this order.
    /// </summary>
    static readonly CardSpec[] Singles =
    [
        new(BenchTask.Cpu, "CPU", "Сложные операции с простыми числами.", Symbols.General),
        new(BenchTask.Memory, "RAM", "Быстрое выделение памяти, запись и чтение.", Symbols.Memory),
        new(BenchTask.Gpu, "GPU", "Трафарет, фигуры, размытие и полупрозрачный слой.", Symbols.Graphics),
    ];
    /// <summary>
    /// Stress cards for disk, network and driver latency.
    /// </summary>
    static readonly CardSpec[] Stresses =
    [
        new(BenchTask.Disk, "Диск", "Быстро записывает, перечитывает и проверяет временный файл. В файлы реальных данных не пишется.", Symbols.Storage),
        new(BenchTask.Network, "Сеть", "Выгружает и скачивает данные по встроенным адресам lanneren, без лишнего.", Symbols.Connected),
        new(BenchTask.Dpc, "DPC", "Короткие события драйверов в ядре. Резкие скачки показывают лаги мыши и игр.", Symbols.History),
    ];
    /// <summary>
    /// Longer arena tests; each one picks its own durations from ArenaDurations.
    /// </summary>
    static readonly CardSpec[] Arenas =
    [
        new(BenchTask.RamArena, "RAM арена", "Каждый этап сам выбирает нужный объём, чтение, запись, копирование, latency, случайные и последовательные шаблоны.", Symbols.Memory),
        new(BenchTask.WindowsStability, "Стабильность Windows", "Короткая пачка входов, чистка памяти через NtSetSystemInformation, SetWorkingSetSize, обычные аллокации, стабильность и GC.", Symbols.Diagnostic),
    ];

    // from BenchmarkView.Versions.cs
    private async void PrefTick(DispatcherQueueTimer t, object o)
    {
        try
        {
            // A false result means the server save failed and the choice will sync later; the
            // local copy is already stored.
            PrefStatus.Text = await BenchRanking.SaveLocalAsync() ? T("pref_saved") : T("pref_sync_later");
        }
        catch (Exception ex) { FileLog.Write("Bench.PrefTick: " + ex.Message); }
    }

    // from BenchmarkView.Versions.cs
    private async void PrefDelete_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The button stays disabled after a confirm or a cancel; only the status text is
            // reset.
            PrefDelete.IsEnabled = false;
            PrefStatus.Text = T("pref_deleting");
            var dlg = await BenchDialogs.ConfirmAsync(this, T("pref_delete"), T("pref_delete_msg"), T("confirm"));
            if (dlg != ContentDialogResult.Primary)
            {
                PrefStatus.Text = "";
                return;
            }
            bool done = await BenchRanking.ForgetAsync();
            PrefStatus.Text = done ? Tf("pref_deleted", BenchRanking.Local.Anon) : T("rank_unavailable");
            // The ranking is rebuilt only if it has been shown before and is in bench mode, or has
            // no status yet, so it drops the deleted identity and avatar.
            if (done && RankingStack.Children.Count > 0 && BenchRanking.Status?.Mode is "bench" or null)
            {
                _myAvatar = "";
                _rankReady = false;
                ResetRankPager();
                BuildRankingControls();
                ShowRanking();
            }
        }
        catch (Exception ex) { FileLog.Write("Bench.PrefDelete: " + ex.Message); }
    }

    // from BenchmarkView.StatusCards.cs
    // Downloading an older version sets it active — the deliberate full-suite choice; the next run is
    // always marked as deviating, and it no longer compares with runs of the newer version
    async void InstallVersion_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Events raised during the refill are ignored, as are items without a version tag.
        if (_verSync || InstallVersion.SelectedItem is not ComboBoxItem { Tag: BenchVersionRef v }) return;
        _manifest = _latest is not null ? BenchInstaller.ResolveSelection(v.Version, _latest) : v;
        Refresh();
        // A download only starts when none is running and the chosen version differs from the
        // active one, so picking the active version just updates the card.
        if (_installCts is null && _manifest is not null && _manifest.Version != BenchInstaller.Installed?.Version)
            await InstallAsync(_manifest);
    }

    // from BenchmarkView.StatusCards.cs
    // Download + verify + extract the full benchmark suite. Also the update path: the install
    // card is shown in update mode when an installed version is no longer the newest.
    async void InstallButton_Click(object sender, RoutedEventArgs e)
    {
        if (_manifest is null) return;
        _chooseVersion = false;
        // _manifest is copied first because the selector and Refresh can change it during the
        // await.
        var m = _manifest;          // the version selection picks what gets installed
        _installCts = new CancellationTokenSource();
        var ct = _installCts.Token;
        InstallButton.IsEnabled = false;
        InstallActions.Visibility = Visibility.Collapsed;
        InstallProgressPanel.Visibility = Visibility.Visible;
        var prog = new Progress<BenchInstaller.InstallProgress>(p => { InstallPhase.Text = p.Text; InstallBar.Value = p.Fraction * 100; });
        try
        {
            await BenchInstaller.InstallAsync(m, prog, ct);
            // Arena build where this update unlocks more modes? Say so — otherwise the newly exposed
            // Arena / Arena 2 cards look identical to before and the update seems pointless.
            bool arenaUnlocked = BenchInstaller.UpdateUnlocks(m);
            _showUpdate = false;
            // After the install the card returns to the newest version, so the selector and
            // the size match the online state again.
            _manifest = _latest;        // show the chosen suite as installed
            Refresh();
            if (arenaUnlocked) ShowInstallError(T("upd_done_arena"), danger: false);
            else await TryNotifyAsync();
        }
        catch (OperationCanceledException) { ShowInstallError(T("aborted")); }
        catch (Exception ex) { AppLogger.Warn("Bench.Install", ex); ShowInstallError(T("install_failed")); }
        finally
        {
            // Clearing the token in finally unlocks the version selector and makes the Cancel
            // button close the card, whether the install succeeded, was cancelled or failed.
            _installCts = null;
            InstallCancelButton.Visibility = Visibility.Collapsed;
            InstallActions.Visibility = Visibility.Visible;
            Refresh();
        }
    }

    // from BenchmarkView.StatusCards.cs
    // Manual re-check ("Check for updates") — bypasses the once-per-session guard. The local
    // scan is cheap and shows immediately; if the suite folder then turns out to be stale the
    // second pass (network) switches on.
    async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The version known before the re-check is kept so that, if it is held locally, it
            // can be made active after the scan.
            var latest = _latest;
            _checked = false;
            _checking = true;
            CheckUpdateButton.IsEnabled = false;
            Refresh();
            await CheckManifestAsync(false);
            bool rescan = !_scanned;    // local-only copy had to be replaced by the precise one
            // The precise scan only runs on the first manual check; later clicks reuse the
            // result.
            if (rescan) { _scanned = true; await Task.Run(() => BenchInstaller.ScanInstalled()); }
            if (latest is not null && BenchInstaller.AllInstalled().Any(x => x.Version == latest.Version))
                BenchInstaller.SetActive(latest.Version);
            Refresh();
        }
        catch (Exception ex) { AppLogger.Warn("Bench.Check", ex); }
    }

    // from BenchmarkView.StatusCards.cs
    // Confirm the Remove flyout — the checkbox decides about the runs
    async void Remove_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var inst = BenchInstaller.Installed;
            if (inst is null) return;
            RemoveFlyout.Hide();
            bool keepRuns = RemoveKeepRuns.IsChecked != true;
            var runsDir = BenchReports.RunsDir;
            bool hasRuns = System.IO.Directory.Exists(runsDir) && System.IO.Directory.GetFiles(runsDir, "run-*.json").Length > 0;
            int removed = keepRuns && hasRuns ? 0 : 0;
            if (!keepRuns && hasRuns)
            {
                // Deleting run files only happens when the box is ticked; with no runs present
                // nothing is deleted and removed stays 0.
                ShowInstallError(T("run_detail_working"), danger: false);
                // Each file is deleted on its own and a failing delete is skipped, so one
                // locked run does not stop the rest; removed counts only the files actually
                // deleted.
                await Task.Run(() => { foreach (var f in System.IO.Directory.GetFiles(runsDir, "run-*.json")) { try { System.IO.File.Delete(f); removed++; } catch { } } });
            }
            // Whether the removed version was active has to be read before Remove, because
            // afterwards the installed list no longer holds it.
            var active = BenchInstaller.IsActive(inst);
            BenchInstaller.Remove(inst);       // a kept version survives as the new active; otherwise the old suite is moved aside
            var rest = BenchInstaller.AllInstalled().FirstOrDefault();
            // Another held version that is newer than the removed one, while the removed one
            // was not active, brings back the install card aimed at that version; otherwise
            // the page returns to its normal layout.
            if (rest is not null && !active && BenchInstaller.IsNewer(rest, inst))
            { _manifest = rest; _firstRun = true; _checked = false; ShowInstallCard(rest.Major >= BenchInstaller.SuiteMajor); }
            else { _manifest = _latest; _firstRun = false; _showUpdate = false; _miniPageDone = false; ShowPage(); }  // installed → mini page if unviewed, download checked in background
            if (!keepRuns) AppLogger.Info(Tf("bench_removed_runs", removed));
        }
        catch (Exception ex) { AppLogger.Warn("Bench.Remove", ex); }
    }

    // from BenchmarkView.StatusCards.cs
    // Start a benchmark. Without a confirmed cost the flyout asks the configurator right away.
    async void Mode_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (GateMode(sender) is not { } mode) return;
            // Stress tests are optional — with seconds left on the button they can't be dismissed.
            // Once threshold is reached (minutes) it's a change of mind, not a misclick.
            if (mode.StartsWith("stress") && BenchController.Minutes == null
                && BenchController.LastStatus is { Total: > 0, Elapsed: > 12 } s
                && s.Frac >= (BenchController.StressCancelMinFrac() ?? 1))
            { await ConfirmStressAsync(); return; }
            if (BenchCostService.CachedMachine is not null)     // already shown — replay the known costs
                AppLogger.Info(Tf("bench_scan_cached", BenchReports.SystemInfo.ResolveGpu()));
            await BenchCostService.EnsureAsync();
            if (sender is Button b && b.Tag is string tag) BenchPartsFlyout.SetTime(mode, tag, BenchCostService.For(mode));
            else
            {
                foreach (var child in ToolPanel.Children.OfType<Button>())
                {
                    // Without a tagged sender, the tool button whose mode matches supplies the
                    // tag; the first match wins.
                    if (child.Tag is not string t || !BenchModes.TryGetValue(t, out var ms) || ms.mode != mode) continue;
                    BenchPartsFlyout.SetTime(mode, t, BenchCostService.For(mode));
                    break;
                }
            }
            ModeError.Visibility = Visibility.Collapsed;
            await BenchPartsFlyout.ShowAsync(sender as FrameworkElement);
            // A start from the flyout that fails leaves the controller idle, so only then is
            // the page repainted.
            if (BenchPartsFlyout.LastStarted && !BenchController.Running) Refresh();   // flyout start idles on failure — keep the page in sync
        }
        catch (Exception ex) { AppLogger.Warn("Bench.Mode", ex); }
    }

    // from BenchmarkView.History.cs
    private async void Repeat_Click(object sender, RoutedEventArgs e)
    {
        // Capture the mode before stopping, because stopping the running test may reset _mode. It
        // is restored afterwards so the repeat runs in the same mode as the shown result.
        string mode = _mode;
        if (am.IsRunning) { await am.StopAndJoinAsync(); }
        _mode = mode;
        var s = CurrentRunSettings();
        Start((int)s.Minutes, (int)s.Temp, s.CoresOn);
    }

    // from BenchmarkView.History.cs
    private async void How_Click(object sender, RoutedEventArgs e)
    {
        var panel = new StackPanel { Spacing = 8 };
        string[] steps = [T("how_1"), T("how_2_v2"), T("how_2b"), T("how_3"), T("how_4"), T("how_4b"), T("how_5"), T("how_6")];
        for (int i = 0; i < steps.Length; i++)
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // A fixed 18×18 badge with radius 9 makes a circle. The step number is 1-based.
            var num = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Background = Res<Brush>("SwAcc"), VerticalAlignment = VerticalAlignment.Top };
            num.Child = new TextBlock { Text = (i + 1).ToString(), FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.Bold, Foreground = Res<Brush>("SwAccText"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(num);
            var tb = new TextBlock { Text = steps[i], FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Foreground = Res<Brush>("SwMutedBrush") };
            Grid.SetColumn(tb, 1);
            row.Children.Add(tb);
            panel.Children.Add(row);
        }
        var head = Res<Brush>("SwHeadBrush");
        var dlg = new Views.SettingsViews.PopupOverlay { Title = T("how_title"), TitleBrush = head, Content = panel, ExpectedDialogHeight = 580 };
        await dlg.ShowAsync();
    }
}
