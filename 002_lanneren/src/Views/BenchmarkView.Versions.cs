/*
 * Builds the benchmark view's versions card, its ranking preference controls and the Refresh pass
 * that decides which cards are visible. Refresh reads installer, controller and manifest state
 * together with the shared fields _latest, _installCts, _chooseVersion and _showUpdate on every
 * call, so it can be run again whenever any of them changes. BuildVersionsCard rebuilds one row
 * per locally installed version, with buttons that are disabled while a run or an install is in
 * progress. ApplyPref sets _prefLoading so that Pref_Click ignores the clicks caused by filling
 * the checkboxes from stored values. The constructor builds the static controls, Loaded subscribes
 * to controller and ranking change events, and Unloaded removes those subscriptions.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Core;
using lanneren.Services.Bench;

namespace lanneren.Views;

public sealed partial class BenchmarkView : UserControl
{
    /// <summary>
    /// Karta wersji: aktywna, te zainstalowane lokalnie z
    /// ich wagą i datą, szybkie podmiany, dyskretne usuwanie innych wersji.
    /// Wersji programisty nie usuwamy.
    /// </summary>
    private void BuildVersionsCard()
    {
        try
        {
            // Clearing first lets the card be rebuilt from scratch on each call without leaving
            // duplicate rows.
            VersionsList.Children.Clear();
            var all = BenchInstaller.AllInstalled();
            var act = BenchInstaller.Installed;
            // The row buttons and the get button are disabled while a benchmark runs or while an
            // install holds a cancellation source.
            bool block = BenchController.Running || _installCts != null;
            foreach (var v in all)
            {
                var g = new Grid { ColumnSpacing = 12 };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var left = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                head.Children.Add(new TextBlock
                {
                    Text = Tf("vers_short", v.Version, v.Suite.Length > 0 ? v.Suite : "1.0"),
                    FontFamily = Res<FontFamily>("SwFontSemiBold"),
                    FontSize = 13,
                    Foreground = Res<Brush>("SwFgBrush"),
                    VerticalAlignment = VerticalAlignment.Center
                });
                // The active row is matched by version string only. When nothing is active, act is
                // null and no row is marked.
                bool active = act?.Version == v.Version;
                if (active) head.Children.Add(Chip(T("ver_active"), "SwAccSoftBrush", "SwAccBrush"));
                if (v.Dev) head.Children.Add(Chip("dev", "SwRowBrush", "SwMutedBrush"));
                left.Children.Add(head);

                // Size and local install date are joined with a middle dot and empty parts are
                // dropped. With no byte count but a date, only the date appears; with neither, the
                // check below skips the subtitle line.
                var sub = string.Join("  ·  ", new[]
                {
                    v.Bytes > 0 ? Mb(v.Bytes) : "",
                    v.InstalledUtc > DateTime.MinValue
                        ? Tf("vers_installed_at", v.InstalledUtc.ToLocalTime().ToString("d", Cul)) : ""
                }.Where(s => s.Length > 0));
                if (sub.Length > 0)
                    left.Children.Add(new TextBlock
                    {
                        Text = sub, FontSize = 11.5, Foreground = Res<Brush>("SwDimBrush")
                    });
                g.Children.Add(left);

                var btns = new StackPanel
                {
                    Orientation = Orientation.Horizontal, Spacing = 6,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The active version gets no "use" button, since switching to it would do nothing.
                if (!active)
                {
                    var us = new Button
                    {
                        Content = T("vers_use"), Style = (Style)Resources["BenchSmallButton"],
                        IsEnabled = !block
                    };
                    // The task is discarded rather than awaited. Each iteration captures its own
                    // v, so each button switches to its own row's version.
                    us.Click += delegate { _ = UseVersionAsync(v.Version); };
                    btns.Children.Add(us);
                }
                if (!v.Dev)
                {
                    var rm = new Button
                    {
                        Content = T("vers_remove"), Style = (Style)Resources["BenchSmallButton"],
                        IsEnabled = !block
                    };
                    rm.Click += delegate { RemoveVersion(v); };
                    btns.Children.Add(rm);
                }
                Grid.SetColumn(btns, 1);
                g.Children.Add(btns);

                VersionsList.Children.Add(new Border
                {
                    Background = Res<Brush>("SwRowBrush"), CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12, 9, 10, 9), Child = g
                });
            }

            // With nothing installed the list shows a single note instead of rows.
            if (all.Count == 0)
                VersionsList.Children.Add(Note(T("vers_none")));

            VersionsPath.Text = BenchFolder();
            VersionsGet.Content = T(all.Count == 0 ? "vers_get_first" : "vers_get_other");
            // Getting a version also requires the platform to be supported, not just an idle
            // state.
            VersionsGet.IsEnabled = !block && BenchInstaller.Supported;

            // The update notice wins when the manifest is newer than a non-dev active version.
            // Otherwise the "all have" note appears when the manifest lists at least one version
            // and every listed version is installed. For example, with the manifest listing 1.2
            // and 1.3, both installed, and 1.3 active, the result is vers_all_have.
            VersionsNote.Text = _latest != null && act != null && !act.Dev
                && BenchInstaller.IsNewer(_latest, act)
                ? Tf("vers_update_note", _latest.Version)
                : _latest?.Versions is { Count: > 0 } lv
                  && lv.All(e => all.Any(x => x.Version == e.Version))
                  && all.Count > 0
                    ? T("vers_all_have")
                    : "";
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Folder, który otwiera „Otwórz folder": folder aktywnej wersji,
    /// jeśli istnieje, inaczej folder główny.
    /// </summary>
    private static string BenchFolder()
    {
        var act = BenchInstaller.Installed;
        // An active version with an empty or missing folder falls back to the installer root.
        return act is { Folder.Length: > 0 } && Directory.Exists(act.Folder)
            ? act.Folder : BenchInstaller.Root;
    }

    private void VersionsOpen_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string dir = BenchFolder();
            // If even that folder is gone, it falls back to the installer root and then to the
            // application root.
            if (!Directory.Exists(dir))
                dir = Directory.Exists(BenchInstaller.Root) ? BenchInstaller.Root : AppPaths.Root;
            // The path is quoted so a folder with spaces reaches explorer as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
        }
        catch (Exception) { }
    }

    private void VersionsGet_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Only with a version already installed does this enter choose mode and seed _manifest
            // from the latest manifest. With none installed, Refresh shows the install card anyway
            // because nothing is installed.
            if (BenchInstaller.Installed != null)
            {
                _chooseVersion = true;
                _manifest = _latest;
            }
            TabTests.IsChecked = true;
            Refresh();
        }
        catch (Exception) { }
    }

    // ------------------------------------------------------------- ranking

    /// <summary>
    /// Ustawienia rankingu: co się wysyła i jak się przedstawiasz.
    /// </summary>
    private void ShowSettings() => BuildPrefBox();

    private void ApplyPref(BenchRankPref p)
    {
        // Setting IsChecked below raises Pref_Click, which returns early while this flag is set.
        // This keeps loading from being treated as a user change and saved.
        _prefLoading = true;
        // The submit and visibility flags come from p, while auto-send and modes come from the
        // local ranking settings.
        var l = BenchRanking.Local;
        PrefSubmit.IsChecked = p.Submit;
        PrefAuto.IsChecked = l.Auto;
        PrefModeQuick.IsChecked = l.Modes.Contains("quick");
        PrefModeCpu.IsChecked = l.Modes.Contains("cpu");
        PrefModeRam.IsChecked = l.Modes.Contains("ram");
        PrefModeGpu.IsChecked = l.Modes.Contains("gpu");
        PrefNick.IsChecked = p.ShowNick;
        PrefAvatar.IsChecked = p.ShowAvatar;
        PrefBios.IsChecked = p.ShowBios;
        PrefSpec.IsChecked = p.ShowSpec;
        PrefBoard.IsChecked = p.ShowBoard;
        PrefRaw.IsChecked = p.ShowRaw;
        EnablePrefs(p.Submit, p.ShowNick);
        // With no anonymous name the default texts are used. If the nick is shown and set, the
        // hint names it. If the nick is shown but empty, the anonymous name is used instead;
        // otherwise the anonymous wording applies.
        PrefNickHint.Text = p.Anon.Length == 0
            ? T(p.ShowNick ? "pref_nick_default" : "pref_nick_anon_default")
            : p.ShowNick && p.Nick.Length > 0
                ? Tf("pref_nick_as", p.Nick)
                : p.ShowNick ? Tf("pref_nick_none", p.Anon)
                             : Tf("pref_nick_anon", p.Anon);
        _prefLoading = false;
    }

    private void EnablePrefs(bool submit, bool nick)
    {
        // PrefSubmit is not in this list, so it stays enabled and submission can always be
        // switched back on.
        Control[] on = { PrefAuto, PrefModeQuick, PrefModeCpu, PrefModeRam, PrefModeGpu,
                         PrefNick, PrefBios, PrefSpec, PrefBoard, PrefRaw };
        foreach (var c in on) c.IsEnabled = submit;
        PrefAvatar.IsEnabled = submit && nick;   // avatar idzie za nikiem
    }

    private void Pref_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_prefLoading) return;
            _prefTouched = true;
            // Enablement is recomputed from the boxes as they are now, not from the stored
            // preference.
            EnablePrefs(PrefSubmit.IsChecked == true, PrefNick.IsChecked == true);
            var l = BenchRanking.Local;
            l.Auto = PrefAuto.IsChecked == true;
            // Modes are rebuilt from the checked boxes in a fixed order: quick, cpu, ram, gpu.
            l.Modes = new[]
                {
                    (PrefModeQuick, "quick"),
                    (PrefModeCpu, "cpu"),
                    (PrefModeRam, "ram"),
                    (PrefModeGpu, "gpu"),
                }.Where(x => x.Item1.IsChecked == true)
                 .Select(x => x.Item2)
                 .ToList();
            // Local settings are saved at once. The ranking-side preference goes through
            // QueuePref, and the status shows the saving text meanwhile.
            l.Save();
            QueuePref();
            PrefStatus.Text = T("pref_saving");
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Known codes map to their own texts. Any other code gets the generic text with the raw code
    /// in parentheses, for example "timeout" becomes the rank_error text followed by " (timeout)".
    /// </summary>
    private static string ErrText(string err) => err switch
    {
        "not_deployed" => T("rank_not_deployed"),
        "unavailable" => T("rank_unavailable"),
        "limit" => T("rank_limit"),
        "auth" => T("rank_login_text"),
        _ => T("rank_error") + " (" + err + ")",
    };

    /// <summary>
    /// Krótki opis stanu wysyłki wyniku do rankingu dla wiersza historii.
    /// </summary>
    private static string RankLine(BenchHistoryRow row)
    {
        // Only benchmark rows carry an upload state; other kinds show nothing.
        if (row.Kind != "bench") return "";
        switch (row.Upload)
        {
            case "pending": return T("rank_line_pending");
            case "manual": return T("rank_line_manual");
            case "sent":
                // A rank of zero or below means no position came back, so the plain "sent" text is
                // used.
                return row.UploadRank <= 0
                    ? T("rank_line_sent_plain")
                    : Tf("rank_line_sent", row.UploadRank.ToString("N0", Cul), row.UploadTotal.ToString("N0", Cul));
            case "off": return T("rank_line_off");
            case "deleted": return T("rank_line_deleted");
            case "":
                // A row never sent shows a login prompt only if it qualifies and the user is
                // logged out.
                return BenchRanking.Eligible(row) && !BenchRanking.LoggedIn ? T("rank_line_login") : "";
            default:
                // A leading "error:" (six characters) is stripped, so "error:quota" shows as
                // "quota". Any other unknown state is shown whole.
                return Tf("rank_line_error",
                    row.Upload.StartsWith("error:", StringComparison.Ordinal) ? row.Upload.Substring(6) : row.Upload);
        }
    }

    private string _rankPage = "1";
    /// <summary>
    /// Holds a version the user postponed; Refresh hides the update bar while it equals the latest
    /// manifest version.
    /// </summary>
    private string _updateLater = "";
    private double _runFrac = -1;

    public BenchmarkView()
    {
        // The static parts of the cards are built once here, before any Refresh fills them.
        InitializeComponent();
        BuildCards();
        BuildHistoryControls();
        BuildRankingControls();
        BuildInstallPitch();
    }

    /// <summary>
    /// Every key is looked up with a "bench_" prefix.
    /// </summary>
    private static string T(string key) => LangExtension.Get("bench_" + key, null);

    /// <summary>
    /// The format uses the current culture, while numbers formatted through Cul use pl-PL or en-US.
    /// </summary>
    private static string Tf(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, T(key), args);

    private static bool Pl => BenchController.Polish;

    private static CultureInfo Cul =>
        Pl ? CultureInfo.GetCultureInfo("pl-PL") : CultureInfo.GetCultureInfo("en-US");

    private static string Mb(double bytes)
    {
        // 1048576 bytes make one MB. From 100 MB up no decimal is shown: 157286400 bytes give "150
        // MB", while 5242880 give "5.0 MB" in en-US. A non-breaking space keeps the unit on the
        // same line.
        double mb = bytes / 1048576.0;
        return mb.ToString(bytes >= 104857600.0 ? "N0" : "N1", Cul) + "\u00A0MB";
    }

    /// <summary>
    /// Minutes are not wrapped into hours: 125 gives "2:05" and 3725 gives "62:05".
    /// </summary>
    private static string Clock(double s) => $"{(int)(s / 60)}:{(int)(s % 60):00}";

    private void BenchmarkView_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            BenchController.Changed += Refresh;
            // The ranking handler is removed before being added, so a repeated Loaded leaves one
            // subscription.
            BenchRanking.Changed -= OnRankingChanged;
            BenchRanking.Changed += OnRankingChanged;
            Refresh();
            // The flush is started without waiting for it.
            BenchRanking.FlushAsync();
            // The manifest check runs only on supported systems and never during a run.
            if (BenchInstaller.Supported && !BenchController.Running) CheckManifestAsync(true);
        }
        catch (Exception) { }
    }

    private void BenchmarkView_Unloaded(object sender, RoutedEventArgs e)
    {
        BenchController.Changed -= Refresh;
        BenchRanking.Changed -= OnRankingChanged;
    }

    private void Tab_Checked(object sender, RoutedEventArgs e)
    {
        try
        {
            // Checked can fire while InitializeComponent is still running, before the named scroll
            // viewers exist. Until all four exist, nothing is switched.
            if (TestsScroll == null || HistoryScroll == null || RankingScroll == null || SettingsScroll == null) return;
            bool history = sender == (object)TabHistory;
            bool ranking = sender == (object)TabRanking;
            bool settings = sender == (object)TabSettings;
            // The tests page is the fallback: it shows whenever the sender is none of the other
            // three tabs.
            TestsScroll.Visibility = history || ranking || settings ? Visibility.Collapsed : Visibility.Visible;
            HistoryScroll.Visibility = history ? Visibility.Visible : Visibility.Collapsed;
            RankingScroll.Visibility = ranking ? Visibility.Visible : Visibility.Collapsed;
            SettingsScroll.Visibility = settings ? Visibility.Visible : Visibility.Collapsed;
            if (history) BuildHistory();
            else if (ranking) ShowRanking();
            else if (settings) ShowSettings();
        }
        catch (Exception) { }
    }

    private void Refresh()
    {
        bool supported = BenchInstaller.Supported;
        var inst = BenchInstaller.Installed;
        bool installing = _installCts != null;
        bool running = BenchController.Running;
        bool disabled = _latest?.Disabled ?? false;

        UnsupportedCard.Visibility = supported ? Visibility.Collapsed : Visibility.Visible;
        // Dev installs never count as outdated.
        bool newer = inst != null && !inst.Dev && _latest != null && BenchInstaller.IsNewer(_latest, inst);
        bool choosing = inst != null && !inst.Dev && _chooseVersion;

        // The install card shows when nothing is installed, when choosing, during an install, or
        // when an update was requested, but never during a run.
        InstallCard.Visibility = supported && !running && (inst == null || choosing || installing || _showUpdate)
            ? Visibility.Visible : Visibility.Collapsed;
        // The version comparison is reached only when newer is true, which already requires
        // _latest to be non-null.
        UpdateBar.Visibility = supported && newer && !running && !installing && !choosing && !_showUpdate
            && _updateLater != _latest.Version
            ? Visibility.Visible : Visibility.Collapsed;
        if (UpdateBar.Visibility == Visibility.Visible) FillUpdateBar();
        FillActiveVersion(inst, running || installing);

        InstalledCard.Visibility = supported && inst != null && !installing ? Visibility.Visible : Visibility.Collapsed;
        RunCard.Visibility = running ? Visibility.Visible : Visibility.Collapsed;
        ModesPanel.Visibility = supported && inst != null && !running && !installing && !disabled
            ? Visibility.Visible : Visibility.Collapsed;

        // With nothing installed, the modes are shown as a preview: dimmed to 0.42 opacity,
        // ignoring pointer input, and with every nested control disabled.
        bool preview = supported && inst == null && !running && !disabled;
        if (preview) ModesPanel.Visibility = Visibility.Visible;
        ModesPreviewNote.Visibility = preview ? Visibility.Visible : Visibility.Collapsed;
        ModesPanel.Opacity = preview ? 0.42 : 1;
        ModesPanel.IsHitTestVisible = !preview;
        FillProUse();
        SetEnabledDeep(ModesPanel, !preview);

        CheckUpdateButton.IsEnabled = RemoveButton.IsEnabled = !running && !_checking;
        CheckUpdateButton.Visibility = RemoveButton.Visibility =
            inst?.Dev == true ? Visibility.Collapsed : Visibility.Visible;
        // During an install the card is not refilled, so its progress display is left alone.
        if (InstallCard.Visibility == Visibility.Visible && !installing) FillInstallCard(inst, inst != null);

        // Changing versions is offered only for a non-dev install, when not already choosing, and
        // when more than one version exists in the manifest or locally.
        ChangeVersionButton.Visibility = inst != null && !inst.Dev && !_chooseVersion
            && (_latest?.Versions is { Count: > 1 } || BenchInstaller.AllInstalled().Count > 1)
            ? Visibility.Visible : Visibility.Collapsed;
        ChangeVersionButton.IsEnabled = !running && !_checking;

        if (inst != null)
        {
            string size = inst.Bytes > 0 ? ", " + Mb(inst.Bytes) : "";
            InstalledText.Text = Tf("installed", inst.Version, size);
        }
        if (disabled)
        {
            // disabled is true only when _latest is set, so reading its notes here is safe. A
            // blank note hides the error line.
            InstallError.Text = Pl ? _latest.NotesPl : _latest.NotesEn;
            InstallError.Visibility = string.IsNullOrWhiteSpace(InstallError.Text)
                ? Visibility.Collapsed : Visibility.Visible;
        }
        // Outside a run, the pulse is switched off instead of refilling the run card.
        if (running) FillRunCard(); else SetPulse(false);
        FillResult();
    }
}
