/*
 * Handles the benchmark view's ranking preferences, benchmark run starts and install removal.
 * Preference checkboxes feed a debounced save through BenchRanking, and BuildPrefBox loads the
 * stored preferences, using _prefTouched to decide whether the loaded values may overwrite the
 * checkboxes. Runs go through StartModeAsync, which gates stress and arena modes, clears the
 * previous result and then calls BenchController. RerunLast replays the last arena or result
 * through the same path. Handlers that disable a button re-enable it on both the success and the
 * exception path.
 */
using System;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Services.Bench;


namespace lanneren.Views;

public sealed partial class BenchmarkView : UserControl
{
    /// <summary>
    /// Any dialog result other than Primary leaves everything unchanged, and DefaultButton None
    /// keeps Enter from confirming the delete. The deleted count n is formatted with N0 in Cul, so
    /// it gets group separators and no decimals.
    /// </summary>
    private async void OnPrefDelete(object sender, RoutedEventArgs e)
    {
        try {
            var dlg = new ContentDialog
            {
                XamlRoot = this.XamlRoot,
                Title = T("pref_delete_title"),
                Content = new TextBlock { Text = T("pref_delete_confirm"), TextWrapping = TextWrapping.Wrap, MaxWidth = 460 },
                PrimaryButtonText = T("pref_delete"),
                CloseButtonText = T("cancel"),
                DefaultButton = ContentDialogButton.None,
            };
            if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
            PrefDeleteButton.IsEnabled = false;
            var (ok, n, err) = await BenchRanking.DeleteAllAsync();
            PrefDeleteButton.IsEnabled = true;
            PrefDeleteStatus.Text = ok ? Tf("pref_deleted", n.ToString("N0", Cul)) : ErrText(err);
        } catch { PrefDeleteButton.IsEnabled = true; }
    }
    // Pref: Burst einer Aenderung zu einem Save zusammenfassen (Text-Tabs feuern je Tastendruck).
    /// <summary>
    /// Debounces preference saves: each call stops and replaces the pending timer, so a burst of
    /// toggles within 250 ms ends in a single save that reads the checkbox states at tick time.
    /// </summary>
    private void QueuePref()
    {
        try {
            _prefTimer?.Stop();
            _prefTimer = DispatcherQueue.CreateTimer();
            _prefTimer.Interval = TimeSpan.FromMilliseconds(250);
            _prefTimer.Tick += async (t, _) =>
            {
                try {
                    // Stopping t makes the timer one-shot; without it the save would repeat every
                    // 250 ms.
                    t.Stop();
                    var fresh = new BenchRankPref {
                        Submit = PrefSubmit.IsChecked == true, ShowNick = PrefNick.IsChecked == true,
                        ShowBios = PrefBios.IsChecked == true, ShowSpec = PrefSpec.IsChecked == true,
                        ShowAvatar = PrefAvatar.IsChecked == true, ShowBoard = PrefBoard.IsChecked == true,
                        ShowRaw = PrefRaw.IsChecked == true };
                    string err = await BenchRanking.SavePrefAsync(fresh);
                    // The checkboxes are re-synced from BenchRanking.Pref rather than from fresh,
                    // so they show whatever Pref holds after the save call.
                    ApplyPref(BenchRanking.Pref);
                    PrefStatus.Text = err == null ? T("pref_saved") : ErrText(err);
                    if (err == null && fresh.Submit) _ = BenchRanking.FlushAsync();   // Vorher-Eintraege nachreichen
                } catch { PrefStatus.Text = T("rank_error"); }
            };
            _prefTimer.Start();
        } catch { }
    }

    /// <summary>
    /// With more than one version installed and a known active one, only that version is removed;
    /// otherwise everything is uninstalled. Both run through Task.Run, and Refresh only follows a
    /// confirmed removal.
    /// </summary>
    private async void OnRemoveInstall(object sender, RoutedEventArgs e)
    {
        try {
            var dlg = new ContentDialog
            {
                XamlRoot = this.XamlRoot,
                Title = T("remove_title"),
                Content = lanneren.Services.Bench.BenchInstaller.AllInstalled().Count > 1
                    && lanneren.Services.Bench.BenchInstaller.Installed is { } oi
                    ? Tf("vers_remove_text", oi.Version) : T("remove_text"),
                PrimaryButtonText = T("remove"),
                CloseButtonText = T("cancel"),
                DefaultButton = ContentDialogButton.None,
            };
            if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
            // The version is read again after the dialog, so the choice uses the install state at
            // confirmation time.
            var rmVer = lanneren.Services.Bench.BenchInstaller.Installed?.Version;
            if (rmVer != null && lanneren.Services.Bench.BenchInstaller.AllInstalled().Count > 1)
                await Task.Run(() => lanneren.Services.Bench.BenchInstaller.RemoveVersion(rmVer));
            else await Task.Run(lanneren.Services.Bench.BenchInstaller.Uninstall);
            Refresh();
        } catch { }
    }

    /// <summary>
    /// Checks run in a fixed order: stress gating, the arena version gate, clearing the old result,
    /// then the start. For a stress mode a null minutes becomes 5, while 0 means unlimited and
    /// needs Pro. Other modes pass minutes through unchanged.
    /// </summary>
    private async Task StartModeAsync(string mode, int? minutes)
    {
        ModeError.Visibility = Visibility.Collapsed;
        if (mode.StartsWith("stress-", StringComparison.Ordinal))
        {
            minutes ??= 5;
            if (minutes == 0 && !IsPro())
            {
                ShowInstallError(T("pro_required_unlimited"), true);
                return;
            }
            if (!await ConfirmStressAsync()) return;
        }
        // Arena braucht mindestens v0.1.2 (Dev-Builds ausgenommen).
        if (lanneren.Services.Bench.BenchController.IsArena(mode) &&
            lanneren.Services.Bench.BenchInstaller.Installed is { } inst && !inst.Dev &&
            lanneren.Services.Bench.BenchInstaller.CompareVersions(inst.Version, "0.1.2") < 0)
        {
            ShowInstallError(Tf("arena_need_update", "0.1.2", inst.Version), true);
            return;
        }
        // v0.1.2: letztes Ergebnis verwerfen, sonst wird waehrend des Laufs das
        // alte Ergebnis (inkl. Raenge-Formular) gezeigt statt "Laeuft...".
        lanneren.Services.Bench.BenchController.ClearResult();
        // A RAM profile is sent only for stress-ram, and usePro needs both IsPro and the local
        // UsePro flag.
        string err = await lanneren.Services.Bench.BenchController.StartAsync(mode, minutes,
            mode == "stress-ram" ? SelectedRamProfile() : null,
            usePro: IsPro() && lanneren.Services.Bench.BenchRanking.Local.UsePro,
            arenaSummary: lanneren.Services.Bench.BenchController.IsArena(mode),
            monitor: lanneren.Services.Config.ConfigMonitor.AppMonitorId());
        if (err != null) ShowInstallError(ErrorText(err), true);
        // Refresh also runs after a start error, so the buttons match the controller state either
        // way.
        Refresh();   // Buttons auf aktiven Zustand aktualisieren
    }

    private void RepeatButton_Click(object sender, RoutedEventArgs e) => RerunLast();

    private async void RerunLast()
    {
        try {
            // The arena run is replayed only when there is no LastResult. Otherwise the result's
            // mode is used, and Minutes of 0 or less becomes null, which StartModeAsync turns into
            // 5 for a stress mode.
            if (lanneren.Services.Bench.BenchController.LastArena is { } la && lanneren.Services.Bench.BenchController.LastResult == null)
                await StartModeAsync(la.Mode, la.Minutes);
            else if (lanneren.Services.Bench.BenchController.LastResult is { } lr)
                await StartModeAsync(lr.Mode, lr.Minutes > 0 ? (int)lr.Minutes : null);   // gleicher Typ
        } catch { }
    }

    private async void OnRankSend(object sender, RoutedEventArgs e)
    {
        try {
            // The slot comes from the button's Tag, and a missing or non-string Tag sends nothing.
            string slot = ResultRankSend.Tag as string;
            if (slot == null) return;
            ResultRankSend.IsEnabled = false;
            await BenchRanking.SendNowAsync(slot);
            ResultRankSend.IsEnabled = true;
        } catch { ResultRankSend.IsEnabled = true; }
    }

    async void BuildPrefBox()
    {
        try {
            BuildVersionsCard();
            // When logged out, the panel is dimmed to 0.5 opacity and ignores input. The cached
            // Pref is still applied so the boxes show values, and the load step is skipped.
            PrefLoginNote.Visibility = BenchRanking.LoggedIn ? Visibility.Collapsed : Visibility.Visible;
            PrefPanel.IsHitTestVisible = BenchRanking.LoggedIn;
            PrefPanel.Opacity = BenchRanking.LoggedIn ? 1 : 0.5;
            PrefDeleteButton.IsEnabled = BenchRanking.LoggedIn;
            ApplyPref(BenchRanking.Pref);
            if (!BenchRanking.LoggedIn) return;
            PrefStatus.Text = T("pref_loading");
            // The flag is cleared before the load. If it is true after the await, the loaded Pref
            // is not applied, so checkbox changes made meanwhile are kept.
            _prefTouched = false;
            string err = await BenchRanking.LoadPrefAsync();
            if (!_prefTouched) ApplyPref(BenchRanking.Pref);
            PrefStatus.Text = err == null ? "" : ErrText(err);
        } catch { PrefStatus.Text = T("rank_error"); }
    }
}
