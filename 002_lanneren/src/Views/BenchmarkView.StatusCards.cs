/*
 * Fills the benchmark page's status cards from shared page state: the install and update card, the
 * update banner, the active-version selector, the Pro switch and the live run card with its
 * progress bar and pulse. The fill methods read fields such as _manifest, _latest, _checking,
 * _chooseVersion and _showUpdate together with BenchInstaller's list of installed suites. The
 * click handlers change those fields and then call Refresh to repaint. The _activeSync,
 * _proUseSync and _verSync flags are raised around changes made by code to the selectors and the
 * switch. The run card re-reads BenchController.LastStatus on every fill and keeps its bar
 * fraction in _runFrac so the bar can be redrawn when the track resizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Services;
using lanneren.Services.Bench;
using WinRT.Interop;

namespace lanneren.Views
{
    public sealed partial class BenchmarkView : UserControl
    {
        // ---- Installation card ----

        void FillInstallCard(BenchInstalled? inst, bool update)
        {
            // One card serves both a first install and an update; the update flag only swaps the
            // texts here and hides the pitch elements further down.
            InstallTitle.Text = update ? T("update_title") : T("install_title");
            InstallText.Text  = update ? T("update_text")  : T("install_text");
            FillVersions(inst);
            // the button names the chosen version: what will happen, how big it is, or "did already"
            bool upgrade = inst is not null && _manifest is { } pri && BenchInstaller.IsNewer(pri, inst);
            bool current = inst is not null && _manifest is { } sel && sel.Version == inst.Version;
            bool held = _manifest is { } cur && BenchInstaller.AllInstalled().Any(x => x.Version == cur.Version);
            // Label precedence: no manifest yet gives the generic label, the active version reads
            // as already active, a held version offers activation without a download, an empty
            // install gets the pitch with size, a newer version gets the update label, and
            // anything else is a plain install. Example: 2.0 installed and 2.1 chosen but not on
            // disk gives the update label with "2.1" and its size.
            InstallButton.Content = _manifest is null ? T("install_button")
                : current ? T("ver_active_now")
                : held ? Tf("ver_activate", _manifest.Version)
                : inst is null ? Tf("pitch_button", Mb(_manifest.Size))
                : upgrade ? Tf("upd_button", _manifest.Version, Mb(_manifest.Size))
                : Tf("ver_install_button", _manifest.Version, Mb(_manifest.Size));
            // Disabled during a check, before any manifest exists, and when the chosen version is
            // already active, because pressing it would change nothing.
            InstallButton.IsEnabled = !_checking && _manifest is not null && !current;
            InstallCancelButton.Content = T(_chooseVersion || _showUpdate ? "ver_close" : "cancel");
            // A chained assignment, so the kicker, features and trust rows are shown or hidden
            // together.
            InstallKicker.Visibility = InstallFeatures.Visibility = InstallTrust.Visibility
                = update ? Visibility.Collapsed : Visibility.Visible;
            InstallIcon.Visibility = update ? Visibility.Collapsed : Visibility.Visible;
            // Without a manifest the line says "checking" only while a check runs and is otherwise
            // empty. The suite falls back to "1.0" when blank, and the disk size is added only
            // when Unpacked is positive.
            InstallMeta.Text = _manifest is null ? (_checking ? T("checking") : "")
                : Tf("install_meta_suite", Mb(_manifest.Size), _manifest.Suite.Length > 0 ? _manifest.Suite : "1.0")
                  + (_manifest.Unpacked > 0 ? "  ·  " + Tf("install_disk", Mb(_manifest.Unpacked)) : "");
            InstallProgressPanel.Visibility = Visibility.Collapsed;
            // Cancel appears only when the card was opened from choosing a version or from the
            // update path.
            InstallCancelButton.Visibility = _chooseVersion || _showUpdate ? Visibility.Visible : Visibility.Collapsed;
        }

        // "Benchmark vX.Y is now available" — only when the online suite is newer than what is installed
        void FillUpdateBar()
        {
            // Without a fetched online entry there is nothing to announce.
            if (_latest is null) return;
            UpdateIcon.Content = IconTile("M12,4 V15 M7.5,10.5 L12,15 L16.5,10.5 M5,19 H19", 40, "SwAccSoftBrush", "SwAccBrush");
            // When the latest version is already on disk, the banner offers activation instead of
            // a download.
            bool held = BenchInstaller.AllInstalled().Any(x => x.Version == _latest.Version);
            UpdateTitle.Text = Tf("upd_title", _latest.Version);
            string notes = (Pl ? _latest.NotesPl : _latest.NotesEn).Trim();
            // Text precedence: already held, then the non-empty release notes picked by Pl, then a
            // suite-change text when both suites are non-empty and differ, then the generic text.
            UpdateText.Text = held ? T("upd_text_have")
                : notes.Length > 0 ? notes
                : _latest.Suite.Length > 0 && BenchInstaller.Installed?.Suite is { Length: > 0 } had && had != _latest.Suite
                    ? Tf("upd_text_suite", _latest.Suite) : T("upd_text");
            UpdateNow.Content = held ? Tf("ver_activate", _latest.Version)
                                     : Tf("upd_button", _latest.Version, Mb(_latest.Size));
            UpdateNow.IsEnabled = !_checking;
        }

        // The version selector: which suite is active right now, switchable when more than one is held
        void FillActiveVersion(BenchInstalled? inst, bool busy)
        {
            var held = BenchInstaller.AllInstalled();
            // Raised while rebuilding so that ActiveVersion_Changed returns early for the clearing
            // and reselecting done here; without it, a fill could call SetActive and Refresh from
            // inside itself.
            _activeSync = true;
            ActiveVersion.Items.Clear();
            foreach (var h in held)
            {
                ActiveVersion.Items.Add(new ComboBoxItem { Content = Tf("vers_short", h.Version, h.Suite.Length > 0 ? h.Suite : "1.0"), Tag = h.Version });
                // Only the row matching the installed version is selected; if none matches, no row
                // is selected.
                if (inst is not null && h.Version == inst.Version) ActiveVersion.SelectedIndex = ActiveVersion.Items.Count - 1;
            }
            _activeSync = false;
            // Shown only when more than one suite is held and the installed one is not Dev; a null
            // inst counts as not Dev.
            ActiveVersion.Visibility = held.Count > 1 && inst?.Dev != true ? Visibility.Visible : Visibility.Collapsed;
            ActiveVersion.IsEnabled = !busy;
        }

        // Switching the active version is instant — no download, nobody leaves the page
        void ActiveVersion_Changed(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Skips selection changes made by FillActiveVersion and items without a string
                // Tag.
                if (_activeSync || ActiveVersion.SelectedItem is not ComboBoxItem { Tag: string ver }) return;
                // The active suite is never switched during a run.
                if (BenchController.Running) return;
                // SetActive runs only on a real change, but the page is repainted either way.
                if (BenchInstaller.Installed?.Version != ver) BenchInstaller.SetActive(ver);
                Refresh();
            }
            catch (Exception) { }
        }

        // Pro only: honour the user's Configurator setup. Stored locally.
        void ProUse_Toggled(object sender, RoutedEventArgs e)
        {
            // FillProUse setting the switch would otherwise save that value back through this
            // handler.
            if (_proUseSync) return;
            BenchRanking.Local.UsePro = ProUseSwitch.IsOn;
            BenchRanking.Local.Save();
            // Repainting re-applies the rule that the switch can be on only for Pro users.
            FillProUse();
        }

        void FillProUse()
        {
            bool pro = IsPro();
            // A stored UsePro of true is ignored when the user is not Pro.
            bool on = pro && BenchRanking.Local.UsePro;
            ProUseRow.Visibility = pro ? Visibility.Visible : Visibility.Collapsed;
            // The switch is written only when it differs, under _proUseSync, so ProUse_Toggled
            // does not fire a save.
            if (ProUseSwitch.IsOn != on) { _proUseSync = true; ProUseSwitch.IsOn = on; _proUseSync = false; }
            NoChangeText.Text = T(on ? "no_change_pro" : "no_change");
        }

        // Leads to the Configurator
        void ConfigCta_Click(object sender, RoutedEventArgs e)
        {
            // A null main window means nothing happens; any navigation exception is swallowed.
            try { App.ResolveMainWindow()?.AppShell.NavigateToConfigurator(); }
            catch (Exception) { }
        }

        // "Update benchmark" banner: remember the refused version for the session, bar goes away
        void UpdateLater_Click(object sender, RoutedEventArgs e)
        {
            // Stores an empty string when no online version is known.
            _updateLater = _latest?.Version ?? "";
            Refresh();
        }

        // Action button of the banner: switch to the held version, or open the install card
        void UpdateNow_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_latest is null) return;
                // The version is already on disk, so it is made active and repainted without a
                // download.
                if (BenchInstaller.AllInstalled().Any(x => x.Version == _latest.Version))
                { BenchInstaller.SetActive(_latest.Version); Refresh(); return; }
                // Otherwise the latest version becomes the target, the card is put into update
                // mode and repainted, and the install starts as if its button had been pressed.
                _manifest = _latest;
                _showUpdate = true;
                Refresh();
                OnInstallClick(InstallButton, new RoutedEventArgs());
            }
            catch (Exception) { }
        }

        // Fill the version selector to match _manifest.Version; changing the selection moves
        // the install target (and with it the displayed size). `_latest.Versions` is newest-first
        void FillVersions(BenchInstalled? inst)
        {
            // Uses the online Versions list with blank versions dropped. If that list is missing
            // or empty, a single row is built from _latest; with no _latest the list is empty.
            var versions = _latest?.Versions is { Count: > 0 } vs ? vs.Where(x => x.Version.Length > 0).ToList()
                         : _latest is not null ? new() { new BenchVersionRef { Version = _latest.Version, Suite = _latest.Suite } } : new();
            // The target is _manifest, then _latest, and otherwise an empty string that matches no
            // row.
            string target = _manifest?.Version ?? _latest?.Version ?? "";
            _verSync = true;
            InstallVersion.Items.Clear();
            for (int i = 0; i < versions.Count; i++)
            {
                var v = versions[i];
                // "2.1 · 26.7-2  ·  newest · downloaded" — all the per-version information in one row
                string s = Tf("ver_item", v.Version, v.Suite.Length > 0 ? v.Suite : "1.0")
                         + (i == 0 ? "  ·  " + T("ver_latest") : "")
                         + (inst is not null && inst.Version == v.Version ? "  ·  " + T("ver_active")
                            : BenchInstaller.AllInstalled().Any(x => x.Version == v.Version) ? "  ·  " + T("ver_installed") : "");
                InstallVersion.Items.Add(new ComboBoxItem { Content = s, Tag = v });
                // If two rows share a version, the later one stays selected.
                if (v.Version == target) InstallVersion.SelectedIndex = i;
            }
            // With no match, the newest row is selected.
            if (InstallVersion.SelectedIndex < 0 && InstallVersion.Items.Count > 0) InstallVersion.SelectedIndex = 0;
            // Choosing only makes sense with more than one version, and not during a check or
            // while an install holds _installCts.
            InstallVersion.IsEnabled = versions.Count > 1 && !_checking && _installCts is null;
            InstallVersion.Visibility = versions.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            _verSync = false;
        }

        // Back to the install card's install path, showing the newest version again
        void ChangeVersion_Click(object sender, RoutedEventArgs e)
        {
            try { _chooseVersion = true; _manifest = _latest; Refresh(); }
            catch (Exception) { }
        }

        // ---- Run card ----

        void SetPulse(bool on)
        {
            // The storyboard is built once, so FillRunCard can call this on every status update
            // without restarting the animation.
            if (on && _pulse is null)
            {
                _pulse = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
                // RunPulse fades 0.7→0.1 and RunDot 1.0→0.25; each runs 900 ms and reverses,
                // giving a 1.8 s cycle that repeats forever.
                foreach (var (el, from, to) in new[] { (RunPulse, 0.7, 0.1), (RunDot, 1.0, 0.25) })
                {
                    var a = new DoubleAnimation { From = from, To = to, Duration = new Duration(TimeSpan.FromMilliseconds(900)),
                                                  AutoReverse = true, EnableDependentAnimation = false };
                    Storyboard.SetTarget(a, el); Storyboard.SetTargetProperty(a, "Opacity");
                    _pulse.Children.Add(a);
                }
                _pulse.Begin();
            }
            else if (!on && _pulse is not null) { _pulse.Stop(); _pulse = null; }
        }

        // frac < 0 → indeterminate (a full, dimmed bar)
        void SetRunBar(double frac, string? brush)
        {
            // Kept so ApplyRunBar can redraw at the new width when the track is resized.
            _runFrac = frac;
            // A null brush keeps the current fill colour.
            if (brush is not null) RunFill.Background = (Brush)Application.Current.Resources[brush];
            ApplyRunBar();
        }

        void ApplyRunBar()
        {
            // ActualWidth is 0 before layout; RunTrack_SizeChanged redraws once the real width is
            // known.
            double track = RunTrack.ActualWidth;
            if (_runFrac < 0)
            {
                RunFill.Width = track;        // full width, dimmed
                RunFill.Opacity = 0.35;
            }
            else
            {
                // A positive fraction gets at least 10 px so early progress stays visible.
                // Example: track 300, frac 0.02 → 6 → 10; frac 0.5 → 150; frac 1.4 is clamped to
                // 300.
                RunFill.Width = Math.Max(_runFrac > 0 ? 10 : 0, track * Math.Clamp(_runFrac, 0, 1));
                RunFill.Opacity = 1;
            }
        }

        void RunTrack_SizeChanged(object sender, SizeChangedEventArgs e) => ApplyRunBar();

        void FillRunCard()
        {
            // The RAM profile is appended only for stress-ram with a non-empty profile.
            RunTitle.Text = ModeName(BenchController.Mode)
                + (BenchController.RamProfile.Length > 0 && BenchController.Mode == "stress-ram" ? "  ·  " + T("prof_" + BenchController.RamProfile) : "");
            RunIcon.Data = Geo(ModeIcon(BenchController.Mode));
            SetPulse(true);
            // Until the first status arrives: starting text, a dimmed full bar in the accent
            // brush, and cleared counters.
            if (BenchController.LastStatus is not { } s)
            {
                RunPhase.Text = T("run_starting");
                SetRunBar(-1, "SwAccBrush");
                RunPercent.Text = ""; RunTime.Text = ""; RunErrors.Text = "";
                return;
            }
            RunPhase.Text = s.Text;
            // Minutes of zero marks a run without a time limit.
            bool unlimited = BenchController.Minutes == 0;
            if (s.Total > 0)
            {
                SetRunBar(s.Frac, null);
                // Example: Elapsed 90, Total 300, Frac 0.3 → "30 %" with a non-breaking space, and
                // time left Clock(210).
                RunPercent.Text = ((int)Math.Round(s.Frac * 100)).ToString(Cul) + "\u00A0%";
                RunTime.Text = Tf("run_time", Clock(s.Elapsed), Clock(s.Total))
                             + "  ·  " + Tf("run_left", Clock(Math.Max(0, s.Total - s.Elapsed)));
            }
            else if (unlimited)
            {
                // Example: Elapsed 75 → 15/60 = 0.25; the bar wraps to empty every 60 seconds.
                SetRunBar(s.Elapsed % 60 / 60.0, null);   // bar swings while a phase has no known length
                RunPercent.Text = Clock(s.Elapsed);
                RunTime.Text = Tf("run_unlimited", Clock(s.Elapsed));
            }
            else
            {
                // No known length and a time limit set: the dimmed full bar.
                SetRunBar(-1, null);
                RunPercent.Text = Clock(s.Elapsed);
                RunTime.Text = Clock(s.Elapsed);
            }
            // Mid-run integrity signal; blank until a check has been reported
            if (s.Errors is { } errs)
            {
                // Errors are formatted with thousands separators in Cul.
                RunErrors.Text = errs == 0 ? T("run_no_errors") : Tf("run_errors", errs.ToString("N0", Cul));
                var brush = (Brush)Application.Current.Resources[errs == 0 ? "SwAccBrush" : "SwBannerDangerBrush"];
                RunErrors.Foreground = brush;
                // The bar also turns to the danger colour on any error, overriding the brush set
                // by SetRunBar.
                RunFill.Background = (Brush)Application.Current.Resources[errs == 0 ? "SwAccBrush" : "SwBannerDangerBrush"];
            }
            else RunErrors.Text = "";
        }

        /// <summary>
        /// An unknown mode is shown as its raw string.
        /// </summary>
        static string ModeName(string mode) => mode switch
        {
            "quick"    => T("quick_title"),
            "arena"    => T("card_arena_title"),
            "arena2"   => T("card_arena2_title"),
            "cpu"      => T("mode_cpu"),
            "ram"      => T("mode_ram"),
            "gpu"      => T("mode_gpu"),
            "arena-gpu" => T("card_forest_title"),
            "stress-cpu" => T("stress_title") + ": " + T("stress_cpu"),
            "stress-gpu" => T("stress_title") + ": " + T("stress_gpu"),
            "stress-ram" => T("stress_title") + ": " + T("stress_ram"),
            _ => mode,
        };

        // ---- flow ----

        // Version check, fetched on its own: runs once unless _checked was reset by leaving (a log
        // line like "Checking for benchmark updates …" per page visit would just be noise). Updates
        // the page when the check comes back empty once data were already shown. silent = the
        // background scan on entering the page (decides whether the update bar appears).

        void ShowInstallError(string text, bool danger = true)
        {
            // The message goes to the install card's text when that card is visible, and otherwise
            // to the mode error text; danger false uses the muted brush.
            var tb = InstallCard.Visibility == Visibility.Visible ? InstallError : ModeError;
            tb.Text = text; tb.Foreground = (Brush)Application.Current.Resources[danger ? "SwBannerDangerBrush" : "SwMutedBrush"];
            tb.Visibility = Visibility.Visible;
        }

        void InstallCancel_Click(object sender, RoutedEventArgs e)
        {
            // During an install this only cancels the token; otherwise the card is closed and the
            // target goes back to the latest version.
            if (_installCts is not null) _installCts.Cancel();
            else
            {   // closing an update the user never installed: the old suite stays active, the card goes away
                _chooseVersion = false;
                _showUpdate = false;
                _manifest = _latest;
                Refresh();
            }
        }

        // The actual launch: clears status, starts, and repaints the page into its running layout.

        // Error code "kind" or "kind:detail" → readable text, the detail in brackets
        static string ErrorText(string code)
        {
            // Splits only at the first colon. Example: "exit:3:x" → head "exit", detail "3:x" →
            // the exit text followed by " (3:x)".
            int colon = code.IndexOf(':');
            string head = colon >= 0 ? code.Substring(0, colon) : code;
            string detail = colon >= 0 ? code.Substring(colon + 1) : "";
            string text = head switch
            {
                "files"        => T("err_files"),
                "start"        => T("err_start"),
                "busy"         => T("err_busy"),
                "exit"         => T("err_exit"),
                "missing"      => T("err_missing"),
                "signature"    => T("err_signature"),
                "result"       => T("err_result"),
                "arena_noloop" => T("arena_noloop"),
                _ => code,
            };
            return detail.Length > 0 ? text + " (" + detail + ")" : text;
        }

        void Stop_Click(object sender, RoutedEventArgs e)
        {
            // Disabled first so the button cannot be pressed again while the stop takes effect.
            StopButton.IsEnabled = false;
            BenchController.Stop();
        }
    }
}
