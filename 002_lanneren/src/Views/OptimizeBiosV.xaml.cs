/*
 * Shows a BIOS and firmware report, but only when the app reports pro catalog access. The snapshot
 * is captured on a worker thread and its rows become generated cards in an optimize pane and an
 * info area, which has info, PBO/power, RAM, CPU and fan tabs. License changes, the Loaded
 * handler, the trial button and both reread paths all lead to ReadSnapshotAsync. That method is
 * guarded by _readStarted, so at most one capture runs at a time, and it hands the report to
 * BindRows. BindRows rebuilds every generated pane from scratch and records the text blocks and
 * fan rotors that a one-second DispatcherTimer later refreshes with live clock and fan readings.
 * QuietLeave and ResumeAfterShow let the host pause and resume the animations and that timer
 * around navigation, and the restart button walks through confirm prompts before asking for a
 * firmware or normal restart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using lanneren.Scripts.SystemOpt;
using lanneren.Services.BiosTune;
using lanneren.Views.Controls;
using AmdPboReadIssue = lanneren.Core.AmdPboReadIssue;

namespace lanneren.Views
{
    public sealed partial class OptimizeBiosV : UserControl
    {
        /// <summary>
        /// Upper bound of 40 000 ms (40 s) for capture plus diagnosis. When it elapses, the page
        /// binds the unread fallback report and ignores whatever the worker returns later.
        /// </summary>
        private const int ReadTimeoutMs = 40000;

        /// <summary>
        /// Cached result of the last license check. Only ApplyLicenseGateUi writes it; the reread
        /// and license-change handlers read it to decide whether to start a capture.
        /// </summary>
        private bool _isProLicense;
        /// <summary>
        /// Makes the entrance animation play at most once per control instance, even if Loaded
        /// fires again.
        /// </summary>
        private bool _entered;
        /// <summary>
        /// Re-entrancy guard for ReadSnapshotAsync. It is set before the capture starts and cleared
        /// in its finally block, and ApplyLicenseGateUi also clears it when the gate drops to
        /// non-pro.
        /// </summary>
        private bool _readStarted;
        /// <summary>
        /// Blocks a second restart flow while the confirm prompts or restart calls of
        /// BiosRestart_Click are still pending.
        /// </summary>
        private bool _restartBusy;
        /// <summary>
        /// Keeps repeated clicks on the PawnIO button from opening a second install prompt while
        /// one is awaited.
        /// </summary>
        private bool _pawnIoBusy;
        /// <summary>
        /// Pulse for the loading skeleton, built on first use and reused by every later load.
        /// </summary>
        private Storyboard? _skeletonPulse;
        private Storyboard? _enterMotion;
        /// <summary>
        /// Value blocks of the CPU clock board whose labels matched the localized now and peak
        /// labels. BindRows resets them to null before rebuilding, and the live tick writes to them
        /// only when they are non-null.
        /// </summary>
        private TextBlock? _cpuNow;
        private TextBlock? _cpuPeak;
        /// <summary>
        /// Live-update timer with a one-second interval. It is created on the first StartBiosLive
        /// that has something to refresh; after that it is only stopped and started again, never
        /// replaced.
        /// </summary>
        private Microsoft.UI.Xaml.DispatcherTimer? _biosLive;
        /// <summary>
        /// Set while a tick's background read is awaited, so overlapping ticks return at once
        /// instead of stacking reads.
        /// </summary>
        private bool _biosLiveBusy;
        /// <summary>
        /// Vendor URL from the last committed report. The update card's link reads it at click
        /// time, so a reread changes where an existing link opens.
        /// </summary>
        private string _vendorUrl = "";
        /// <summary>
        /// Rotor grids with their spin period in ms, used to start or stop all fan animations
        /// together. Only cards whose period is positive are added.
        /// </summary>
        private readonly List<(Grid Rotor, int Ms)> _fans = new List<(Grid Rotor, int Ms)>();
        /// <summary>
        /// Selected main area, "opt" or "info". ShowMain turns any other tag into "opt", and the
        /// value survives leave and resume so the matching motion restarts.
        /// </summary>
        private string _main = "opt";
        /// <summary>
        /// Limits the active-tuning-session check to the first commit, so later rereads do not jump
        /// back to the guide.
        /// </summary>
        private bool _tuneResumeChecked;

        /// <summary>
        /// True once a report has been fully committed. It decides whether a reread shows the
        /// skeleton or only disables the reread button, and it limits the automatic PawnIO prompt
        /// to the first commit.
        /// </summary>
        private bool _hasData;
        /// <summary>
        /// Per-fan handles created by FanCard. BiosLive_Tick matches them by fan name to refresh
        /// the numbers, bar and spin.
        /// </summary>
        private readonly List<LiveFan> _liveFans = new List<LiveFan>();

        /// <summary>
        /// Controls of one generated fan card, plus the spin period last applied to its rotor so
        /// live ticks can compare against it.
        /// </summary>
        private sealed class LiveFan
        {
            public string Name = "";
            public TextBlock? Rpm;
            public TextBlock? Meta;
            public Border? Fill;
            public Grid? Rotor;
            public int Ms;
        }

        /// <summary>
        /// Hooks the optimize pane's restart and reread requests and the app-wide license event.
        /// The license handler is queued on this control's DispatcherQueue, so its UI changes run
        /// on the control's thread.
        /// </summary>
        public OptimizeBiosV()
        {
            InitializeComponent();
            if (BiosPaneOpt != null)
            {
                BiosPaneOpt.RestartToUefiRequested += (_, __) => BiosRestart_Click(this, new RoutedEventArgs());
                // Reread requests from the optimize pane do nothing unless the cached license is
                // pro.
                BiosPaneOpt.RereadRequested += async (_, __) => { if (_isProLicense) await ReadSnapshotAsync(); };
            }
            if (App.Current is App liveApp)
                liveApp.LicenseUiChanged += (_, __) => DispatcherQueue.TryEnqueue(() =>
                {
                    // A capture starts when pro access now holds and either it did not hold before
                    // or no report has been bound yet. A pro-to-pro event with data already shown
                    // only refreshes the gate.
                    var had = _isProLicense;
                    ApplyLicenseGateUi();
                    if (_isProLicense && (!had || !_hasData))
                        _ = ReadSnapshotAsync();
                });
        }

        private static App? AppCurrent => App.Current;

        private void PaywallHero_SizeChanged(object sender, SizeChangedEventArgs e)
            => lanneren.Core.PaywallHeroLayout.Apply(PaywallHeroGrid, PaywallHeroActions, e.NewSize.Width);

        private void upgradeLicensce_click(object sender, RoutedEventArgs e)
            => lanneren.Services.TrialUpsellService.OpenPurchase("bios_view", true);

        private async void test_pro_click(object sender, RoutedEventArgs e)
        {
            // Any failure while starting the trial is swallowed. The gate is then checked again,
            // so a trial that did activate unlocks the page and starts a read.
            try
            {
                await new lanneren.Engine.Functions().BTNTrial();
            }
            catch { }

            ApplyLicenseGateUi();
            if (_isProLicense)
                await ReadSnapshotAsync();
        }

        private void CheckLicenseType_load(object sender, RoutedEventArgs e)
        {
            // Loaded handler order: gate first so the right panels show, then the entrance
            // animation, then the remembered main area, then a capture that is started without
            // being awaited when pro.
            ApplyLicenseGateUi();
            PlayEnter();
            ShowMain(_main);
            if (_isProLicense)
                _ = ReadSnapshotAsync();
        }

        private void BiosMain_Click(object sender, RoutedEventArgs e)
        {
            // A sender that is not a radio button, or has no string tag, falls back to "opt".
            var tag = (sender as RadioButton)?.Tag as string ?? "opt";
            ShowMain(tag);
        }

        private void ShowMain(string tag)
        {
            // Any tag other than "info" becomes "opt", so the two radio buttons and the panes
            // always agree.
            _main = tag == "info" ? "info" : "opt";
            var inInfo = _main == "info";

            // The check states are written only when they differ from the target value.
            if (BiosMainOpt != null && BiosMainOpt.IsChecked != !inInfo)
                BiosMainOpt.IsChecked = !inInfo;
            if (BiosMainInfo != null && BiosMainInfo.IsChecked != inInfo)
                BiosMainInfo.IsChecked = inInfo;

            if (BiosTabBar != null)
                BiosTabBar.Visibility = inInfo ? Visibility.Visible : Visibility.Collapsed;
            if (BiosInfoHost != null)
                BiosInfoHost.Visibility = inInfo ? Visibility.Visible : Visibility.Collapsed;
            if (BiosPaneOpt != null)
                BiosPaneOpt.Visibility = inInfo ? Visibility.Collapsed : Visibility.Visible;
            // Showing the optimize pane marks its "new" badge as seen and resumes its motion;
            // switching to info stops that motion.
            if (!inInfo) { lanneren.Core.SeenNew.Mark("bios-opt"); BiosPaneOpt?.ResumeMotion(); }
            else BiosPaneOpt?.StopMotion();

            // Fan rotors spin only while the info area is shown with the fan tab selected.
            if (inInfo && BiosTabFan?.IsChecked == true)
                StartFanMotion();
            else
                StopFanMotion();

            SyncBiosDots();
        }

        private void ApplyLicenseGateUi()
        {
            // A missing App counts as non-pro. The gate swaps the pro body for the basic upsell
            // and shows the trial button only when TrialUiHelper allows an offer.
            var app = AppCurrent;
            _isProLicense = app?.HasProCatalogAccess() == true;
            LicensePro.Visibility = _isProLicense ? Visibility.Visible : Visibility.Collapsed;
            NotInLicenseBasic.Visibility = _isProLicense ? Visibility.Collapsed : Visibility.Visible;
            // Clearing the guard while not pro lets the next grant start a fresh capture.
            if (!_isProLicense)
                _readStarted = false;
            if (test_pro != null)
                test_pro.Visibility = lanneren.Services.TrialUiHelper.CanOfferTrial(app)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        private void PlayEnter()
        {
            // Both animation targets must exist; if either is missing nothing is marked, so a
            // later call can still play the entrance.
            if (_entered || bios_content_root == null || ContentShift == null)
                return;
            _entered = true;

            // The content root fades from 0 to 1 over 420 ms while ContentShift moves from 18 px
            // down to 0 over 460 ms, both easing out.
            var fade = new DoubleAnimation { From = 0, To = 1, Duration = new Duration(TimeSpan.FromMilliseconds(420)), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            Storyboard.SetTarget(fade, bios_content_root);
            Storyboard.SetTargetProperty(fade, "Opacity");

            var rise = new DoubleAnimation { From = 18, To = 0, Duration = new Duration(TimeSpan.FromMilliseconds(460)), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            Storyboard.SetTarget(rise, ContentShift);
            Storyboard.SetTargetProperty(rise, "Y");

            _enterMotion = new Storyboard();
            _enterMotion.Children.Add(fade);
            _enterMotion.Children.Add(rise);
            _enterMotion.Begin();
        }

        public void QuietLeave()
        {
            // Stopping the entrance midway would leave partial values, so opacity and offset are
            // snapped to their end values before the skeleton, fan spins, live timer and
            // optimize-pane motion are halted.
            try { _enterMotion?.Stop(); } catch { }
            _enterMotion = null;
            if (bios_content_root != null)
                bios_content_root.Opacity = 1;
            if (ContentShift != null)
                ContentShift.Y = 0;
            StopSkeleton();
            StopFanMotion();
            StopBiosLive();
            BiosPaneOpt?.StopMotion();
        }

        public void ResumeAfterShow()
        {
            try
            {
                // Restarts what QuietLeave stopped, chosen by the remembered main area.
                // StartBiosLive does nothing until a bind has registered a target. Failures are
                // only logged.
                if (_main == "info" && BiosTabFan?.IsChecked == true) StartFanMotion();
                if (_main == "opt") BiosPaneOpt?.ResumeMotion();
                StartBiosLive();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"OptimizeBiosV.ResumeAfterShow: {ex.Message}");
            }
        }

        private async Task ReadSnapshotAsync()
        {
            // Returns at once while another capture runs or without pro access, so every caller
            // may invoke it freely.
            if (_readStarted || AppCurrent?.HasProCatalogAccess() != true)
                return;
            // The AMD SMU power reader is invalidated before each capture, ahead of setting the
            // guard.
            lanneren.Core.AmdSmuPowerReader.Invalidate();
            _readStarted = true;
            // Copy of _hasData taken before this read. It picks the loading style and whether the
            // PawnIO prompt may appear.
            var hadData = _hasData;
            if (BiosProBody != null)
                BiosProBody.Visibility = Visibility.Visible;

            // A reread keeps the current content on screen and only disables the reread button. A
            // first load hides the ready host behind the pulsing skeleton and loading panel.
            if (hadData)
            {
                if (BiosRereadBtn != null) BiosRereadBtn.IsEnabled = false;
            }
            else
            {
                if (BiosSkeleton != null) BiosSkeleton.Visibility = Visibility.Visible;
                if (BiosLoadingPanel != null) BiosLoadingPanel.Visibility = Visibility.Visible;
                if (BiosReadyHost != null) BiosReadyHost.Visibility = Visibility.Collapsed;
                StartSkeleton();
            }

            BiosGuideReport report;
            BiosTuneDiagnosis? diagnosis = null;
            try
            {
                // Capture and diagnosis run on the thread pool. Each step catches its own failure,
                // so a capture error still yields the unread fallback report and a diagnosis error
                // leaves the diagnosis null.
                var read = Task.Run(() =>
                {
                    BiosGuideReport r;
                    try { r = BiosGuideSnapshot.Capture(); }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"OptimizeBiosV.CaptureSnapshot: {ex.Message}");
                        r = BiosGuideSnapshot.UnreadFallback();
                    }
                    BiosTuneDiagnosis? d = null;
                    try { d = BiosTuneDiagnosis.From(r); }
                    catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"OptimizeBiosV.Diagnosis: {ex.Message}"); }
                    return (r, d);
                });
                // Races the worker against the 40 s delay. On timeout the fallback report is bound
                // and the diagnosis stays null, while the worker keeps running and its result is
                // never read.
                if (await Task.WhenAny(read, Task.Delay(ReadTimeoutMs)) != read)
                    report = BiosGuideSnapshot.UnreadFallback();
                else
                {
                    var pair = await read;
                    report = pair.Item1;
                    diagnosis = pair.Item2;
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"OptimizeBiosV.ReadSnapshot: {ex.Message}");
                // If anything else throws, the fallback is tried again; if that also throws, an
                // empty report is bound.
                try { report = BiosGuideSnapshot.UnreadFallback(); }
                catch { report = new BiosGuideReport(); }
            }

            try
            {
                try
                {
                    // Each commit stage is wrapped in its own try, so a failing binder cannot skip
                    // the finally block that restores the loading UI.
                    _vendorUrl = report.VendorUrl ?? "";
                    BindRows(report);
                    try
                    {
                        // A null diagnosis is replaced by BiosTuneDiagnosis.From(null), so the
                        // optimize pane is bound on every read.
                        BiosPaneOpt?.Bind(diagnosis ?? BiosTuneDiagnosis.From(null));
                        // Only on the first commit: if the tune store has an active session, the
                        // page switches to the optimize area and opens its guide sub-pane.
                        if (!_tuneResumeChecked)
                        {
                            _tuneResumeChecked = true;
                            if (BiosTuneStore.ActiveSession() != null)
                            {
                                ShowMain("opt");
                                BiosPaneOpt?.ShowSub("guide");
                            }
                        }
                    }
                    catch { }

                    // The PawnIO banner follows every report, but the install prompt fires only on
                    // the first commit. It is not awaited, so the commit goes on while the prompt
                    // is open.
                    var pawn = report.NeedsPawnIo;
                    if (BiosPawnIoBanner != null)
                        BiosPawnIoBanner.Visibility = pawn ? Visibility.Visible : Visibility.Collapsed;
                    if (pawn && !hadData)
                        lanneren.Core.PawnIoInstaller.PromptIfMissingAsync(L("bios_pawnio_message"));

                    // Set only when the whole commit succeeds; a failed commit keeps the next read
                    // in first-load mode.
                    _hasData = true;
                }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"OptimizeBiosV.Commit: {ex.Message}"); }
            }
            finally
            {
                try
                {
                    // Restores the ready state for both loading styles, even after a failed
                    // commit.
                    StopSkeleton();
                    if (BiosRereadBtn != null) BiosRereadBtn.IsEnabled = true;
                    if (BiosLoadingPanel != null) BiosLoadingPanel.Visibility = Visibility.Collapsed;
                    if (BiosSkeleton != null) BiosSkeleton.Visibility = Visibility.Collapsed;
                    if (BiosProBody != null) BiosProBody.Visibility = Visibility.Visible;
                    if (BiosReadyHost != null) BiosReadyHost.Visibility = Visibility.Visible;
                }
                catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"OptimizeBiosV.CommitUi: {ex.Message}"); }
                // The guard is cleared last, so no new read can start while the UI is still being
                // reset.
                _readStarted = false;
            }
        }

        private async void BiosReread_Click(object sender, RoutedEventArgs e)
        {
            // This check is repeated inside ReadSnapshotAsync, together with the license check.
            if (_readStarted)
                return;
            await ReadSnapshotAsync();
        }

        public void Guide(string focus)
        {
            // Routing by focus string. "uefi" only scrolls to the restart button. The biostune
            // values open an optimize sub-pane. "opt", "optimize" and "tune" open the optimize
            // area. The last branch selects a detail tab, and any other value lands on the info
            // tab.
            var target = focus is "pbo" or "ram" or "cpu" or "fan" or "info" ? focus : "info";
            if (focus == "uefi")
            {
                BiosRestartBtn?.StartBringIntoView(new Microsoft.UI.Xaml.BringIntoViewOptions
                {
                    AnimationDesired = true,
                    VerticalAlignmentRatio = 0.3
                });
                return;
            }
            if (focus is "biostune" or "biostune_state" or "biostune_history" or "biostune_settings" or "biostune_boards")
            {
                ShowMain("opt");
                // Plain "biostune" maps to the guide sub-pane.
                BiosPaneOpt?.ShowSub(focus switch
                {
                    "biostune_state" => "state",
                    "biostune_history" => "history",
                    "biostune_settings" => "settings",
                    "biostune_boards" => "boards",
                    _ => "guide"
                });
                BiosPaneOpt?.StartBringIntoView(new Microsoft.UI.Xaml.BringIntoViewOptions
                {
                    AnimationDesired = true,
                    VerticalAlignmentRatio = 0.2
                });
                return;
            }
            if (focus is "opt" or "optimize" or "tune")
            {
                ShowMain("opt");
                BiosPaneOpt?.StartBringIntoView(new Microsoft.UI.Xaml.BringIntoViewOptions
                {
                    AnimationDesired = true,
                    VerticalAlignmentRatio = 0.2
                });
                return;
            }

            ShowMain("info");

            // When the requested tab control is missing, the info tab is checked, but ShowPane
            // still receives the requested target.
            if (target == "pbo" && BiosTabPbo != null) BiosTabPbo.IsChecked = true;
            else if (target == "ram" && BiosTabRam != null) BiosTabRam.IsChecked = true;
            else if (target == "cpu" && BiosTabCpu != null) BiosTabCpu.IsChecked = true;
            else if (target == "fan" && BiosTabFan != null) BiosTabFan.IsChecked = true;
            else if (BiosTabInfo != null) BiosTabInfo.IsChecked = true;

            // Selecting a detail tab marks its "new" badge as seen before the dots are synced.
            if (target is "pbo" or "ram" or "cpu" or "fan") lanneren.Core.SeenNew.Mark("bios-" + target);
            ShowPane(target);
            SyncBiosDots();
            var pane = target switch
            {
                "pbo" => BiosPanePbo,
                "ram" => BiosPaneRam,
                "cpu" => BiosPaneCpu,
                "fan" => BiosPaneFan,
                _ => BiosPaneInfo
            };
            // Scrolls the shown pane, animated, so it sits about 20 % from the top of the
            // viewport.
            pane?.StartBringIntoView(new Microsoft.UI.Xaml.BringIntoViewOptions
            {
                AnimationDesired = true,
                VerticalAlignmentRatio = 0.2
            });
        }

        private void BiosTab_Click(object sender, RoutedEventArgs e)
        {
            // A null or non-string tag becomes "info". Only the four detail tabs are marked as
            // seen.
            var tag = (sender as RadioButton)?.Tag as string ?? "info";
            if (tag is "pbo" or "ram" or "cpu" or "fan") lanneren.Core.SeenNew.Mark("bios-" + tag);
            ShowPane(tag);
            SyncBiosDots();
        }

        private void ShowPane(string tag)
        {
            // At most one pane matches the tag, and an unknown tag collapses all five. Fan motion
            // follows the fan pane.
            if (BiosPaneInfo != null) BiosPaneInfo.Visibility = tag == "info" ? Visibility.Visible : Visibility.Collapsed;
            if (BiosPanePbo != null) BiosPanePbo.Visibility = tag == "pbo" ? Visibility.Visible : Visibility.Collapsed;
            if (BiosPaneRam != null) BiosPaneRam.Visibility = tag == "ram" ? Visibility.Visible : Visibility.Collapsed;
            if (BiosPaneCpu != null) BiosPaneCpu.Visibility = tag == "cpu" ? Visibility.Visible : Visibility.Collapsed;
            if (BiosPaneFan != null) BiosPaneFan.Visibility = tag == "fan" ? Visibility.Visible : Visibility.Collapsed;
            if (tag == "fan") StartFanMotion();
            else StopFanMotion();
        }

        private void SyncBiosDots()
        {
            var ids = new List<string>();
            // Each dot shows only when its tab is visible and its id is not yet marked seen. Only
            // ids of visible tabs are registered in the "bios" group, so a tab hidden for lack of
            // data never counts toward it.
            void dot(Ellipse? dot, RadioButton? tab, string id)
            {
                var on = tab != null && tab.Visibility == Visibility.Visible;
                if (on) ids.Add(id);
                if (dot != null) dot.Visibility = on && !lanneren.Core.SeenNew.Has(id) ? Visibility.Visible : Visibility.Collapsed;
            }
            dot(BiosNewOpt, BiosMainOpt, "bios-opt");
            dot(BiosNewPbo, BiosTabPbo, "bios-pbo");
            dot(BiosNewRam, BiosTabRam, "bios-ram");
            dot(BiosNewCpu, BiosTabCpu, "bios-cpu");
            dot(BiosNewFan, BiosTabFan, "bios-fan");
            lanneren.Core.SeenNew.SetGroup("bios", ids.ToArray());
        }

        private void StartBiosLive()
        {
            // There is nothing to refresh until BindRows has found a now or peak clock cell or
            // built a fan card.
            if (_cpuNow == null && _cpuPeak == null && _liveFans.Count == 0) return;
            _biosLive ??= new Microsoft.UI.Xaml.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // Removing before adding keeps exactly one Tick subscription across repeated starts.
            _biosLive.Tick -= BiosLive_Tick;
            _biosLive.Tick += BiosLive_Tick;
            _biosLive.Start();
        }

        private void StopBiosLive()
        {
            if (_biosLive == null) return;
            _biosLive.Stop();
            _biosLive.Tick -= BiosLive_Tick;
        }

        private async void BiosLive_Tick(object? sender, object e)
        {
            // Skips this tick if the previous read has not finished.
            if (_biosLiveBusy) return;
            _biosLiveBusy = true;
            try
            {
                // Both reads run on the thread pool so the one-second tick does not block the
                // dispatcher thread.
                var (clocks, fans) = await Task.Run(() =>
                {
                    var c = BiosGuideWindowsReads.ReadCpuClocks();
                    var f = BiosGuideWindowsReads.ReadFans();
                    return (c, f);
                });
                // A reading of zero or less leaves the previous text in place.
                if (_cpuNow != null && clocks.LiveMhz > 0) _cpuNow.Text = clocks.LiveMhz.ToString(CultureInfo.InvariantCulture) + " MHz";
                if (_cpuPeak != null && clocks.PeakMhz > 0) _cpuPeak.Text = clocks.PeakMhz.ToString(CultureInfo.InvariantCulture) + " MHz";
                foreach (var fan in fans)
                {
                    // Fans are matched to cards by name, ignoring case. Readings with no matching
                    // card, or without an RPM, are skipped.
                    var row = _liveFans.FirstOrDefault(x => string.Equals(x.Name, fan.Name, StringComparison.OrdinalIgnoreCase));
                    if (row == null) continue;
                    if (fan.Rpm is { } r)
                    {
                        if (row.Rpm != null) row.Rpm.Text = r.ToString(CultureInfo.InvariantCulture);
                        // A missing PWM becomes -1, which drops the percent text and leaves the
                        // bar alone. For example, 50 % gives a bar of 120 × 50 / 100 = 60 px, and
                        // 2 % gives 2.4 px, which is raised to the 4 px minimum.
                        var pwm = fan.Pwm ?? -1;
                        if (row.Meta != null) row.Meta.Text = "RPM" + (pwm >= 0 ? "   " + pwm.ToString(CultureInfo.InvariantCulture) + "%" : "");
                        if (row.Fill != null && pwm >= 0) row.Fill.Width = Math.Max(4.0, 120 * Math.Clamp(pwm, 0, 100) / 100.0);
                        // The rotor is restarted only while the fan tab is selected, and only when
                        // the new period differs from the last applied one by at least 120 ms, so
                        // small RPM changes do not restart the spin every second.
                        if (row.Rotor != null && BiosTabFan?.IsChecked == true)
                        {
                            var ms = lanneren.Core.FanSpin.PeriodFromRpm(r);
                            if (ms > 0 && Math.Abs(ms - row.Ms) >= 120) { row.Ms = ms; lanneren.Core.FanSpin.Start(row.Rotor, ms); }
                        }
                    }
                }
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"OptimizeBiosV.BiosLive: {ex.Message}"); }
            finally { _biosLiveBusy = false; }
        }

        private void BindRows(BiosGuideReport report)
        {
            // A null report binds as an empty one. Every registered live target and pane is
            // cleared before anything is built. With null Rows, the method returns with the panes
            // empty and the tab visibility left unchanged.
            if (report == null) report = new BiosGuideReport();
            _cpuNow = null;
            _cpuPeak = null;
            _liveFans.Clear();
            BiosPaneInfo?.Children.Clear();
            BiosPanePbo?.Children.Clear();
            BiosPaneRam?.Children.Clear();
            BiosPaneCpu?.Children.Clear();
            StopFanMotion();
            _fans.Clear();
            BiosPaneFan?.Children.Clear();
            if (report.Rows == null) return;

            var amd = report.IsAmd;
            var missed = new List<BiosGuideRow>();
            BiosGuideRow? board = null, firm = null, cpu = null, timings = null, pbo = null;
            var firmware = new List<BiosGuideRow>();
            var modules = new List<BiosGuideRow>();
            var fanRows = new List<BiosGuideRow>();
            var railRows = new List<BiosGuideRow>();
            var clockRows = new List<BiosGuideRow>();
            foreach (var row in report.Rows)
            {
                if (row == null) continue;
                // Unread rows are set aside for the missed list before the id switch. An unread
                // board, bios, cpu, timings or pbo row therefore leaves its slot null.
                if (row.Status == BiosGuideStatus.Unread) { missed.Add(row); continue; }
                switch (row.Id)
                {
                    case "board": board = row; continue;
                    case "bios": firm = row; continue;
                    case "cpu": cpu = row; continue;
                    case "timings": timings = row; continue;
                    case "pbo": pbo = row; continue;
                }
                // The prefix rules are checked in this order. Ids that match no rule and are not
                // in the firmware set are not shown anywhere.
                if (row.Id.StartsWith("modules", StringComparison.Ordinal)) { modules.Add(row); continue; }
                if (row.Id.StartsWith("fan", StringComparison.Ordinal)) fanRows.Add(row);
                else if (row.Id.StartsWith("rail", StringComparison.Ordinal)) railRows.Add(row);
                else if (row.Id.StartsWith("clock", StringComparison.Ordinal)) clockRows.Add(row);
                else if (row.Id is "secure" or "virt" or "igpu" or "xmp" or "iommu" or "rebar" or "update") firmware.Add(row);
            }

            if (BiosPaneInfo != null)
            {
                // Identity card: the board text is the title, and the firmware and CPU texts are
                // joined on separate lines below it.
                BiosPaneInfo.Children.Add(IdentityCard(L("bios_grp_firmware"), board?.Current ?? "", JoinMeta(firm?.Current, cpu?.Current)));
                foreach (var row in firmware)
                {
                    // The update row shows no value and is the only card built with the vendor
                    // link.
                    if (row.Id == "update")
                        BiosPaneInfo.Children.Add(FactCard(row.Name, "", L("bios_why_update"), true));
                    else
                        BiosPaneInfo.Children.Add(FactCard(row.Name, row.Current, Why(row), false));
                }
                BiosPaneInfo.Children.Add(NoteBlock("", L("bios_vbs_note"), false));
                BiosPaneInfo.Children.Add(MissBlock(missed));
            }

            // The pbo row's text becomes label/value cells. The PBO tab shows for every AMD
            // report, but for other vendors only when limits were parsed, and it is then labelled
            // as power.
            var limits = MetricParts(pbo?.Current);
            var pboVisible = amd || limits.Count > 0;
            if (BiosTabPboLabel != null) BiosTabPboLabel.Text = L(amd ? "bios_tab_pbo" : "bios_tab_power");
            ShowTab(BiosTabPbo, pboVisible);
            if (BiosPanePbo != null && pboVisible)
            {
                BiosPanePbo.Children.Add(NoteBlock(L("bios_pbo_limits_title"), L("bios_pbo_readonly"), false));
                if (limits.Count > 0) BiosPanePbo.Children.Add(MetricBoard(limits, 3));
                // With no limits parsed, the limits issue explains why; a report without Pbo data
                // is treated as device unavailable.
                if (limits.Count == 0) BiosPanePbo.Children.Add(NoteBlock("", PboReadWhy(report.Pbo?.LimitsIssue ?? AmdPboReadIssue.DeviceUnavailable)));
                // For AMD, each of PPT, TDC and EDC missing from the parsed labels is listed as a
                // missed row.
                var pboMiss = PboMisses(amd, limits);
                if (pboMiss.Count > 0) BiosPanePbo.Children.Add(MissBlock(pboMiss));
                var extras = new List<(string l, string v)>();
                // The scalar keeps at most one decimal: 2.0 shows "2×" and 1.5 shows "1.5×".
                if (report.Pbo?.Scalar is { } sc) extras.Add((L("bios_pbo_scalar"), sc.ToString("0.#", CultureInfo.CurrentCulture) + "×"));
                if (report.Pbo?.BoostMhz is { } bm) extras.Add((L("bios_pbo_boost"), bm.ToString(CultureInfo.CurrentCulture) + " MHz"));
                if (extras.Count > 0) BiosPanePbo.Children.Add(MetricBoard(extras, 2));
                var curve = report.Pbo?.Curve;
                BiosPanePbo.Children.Add(NoteBlock(L("bios_co_title"), curve is { Count: > 0 } ? L("bios_co_steps") : PboReadWhy(report.Pbo?.CurveIssue ?? AmdPboReadIssue.DeviceUnavailable)));
                if (curve is { Count: > 0 })
                {
                    // Each core cell label is the localized core text formatted with the CCD and
                    // core numbers. Steps use "+0;-0;0", so 5 shows "+5", -12 shows "-12" and 0
                    // shows "0"; missing steps show the unread text.
                    var coreCells = curve.Select(c => (string.Format(CultureInfo.CurrentCulture, L("bios_co_core"), c.Ccd, c.Core), c.Steps.HasValue ? c.Steps.Value.ToString("+0;-0;0", CultureInfo.CurrentCulture) : L("bios_unread"))).ToList();
                    BiosPanePbo.Children.Add(MetricBoard(coreCells, 4));
                    // A curve that was only partly read still carries an issue, and its
                    // explanation is added below the board.
                    if (report.Pbo!.CurveIssue != AmdPboReadIssue.None)
                        BiosPanePbo.Children.Add(NoteBlock("", PboReadWhy(report.Pbo.CurveIssue)));
                }
            }

            var speed = "";
            var cells = new List<(string L, string V)>();
            // Timing parsing is guarded so a malformed row only loses the RAM cells instead of
            // aborting the whole bind.
            try
            {
                speed = SpeedFrom(timings);
                cells = TimingCells(timings);
            }
            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"OptimizeBiosV.TimingCells: {ex.Message}"); }
            // The RAM tab shows for any timing cell, module row or speed. The board's title is the
            // speed text, or the timings label when there is no speed.
            var ramVisible = cells.Count > 0 || modules.Count > 0 || !string.IsNullOrWhiteSpace(speed);
            ShowTab(BiosTabRam, ramVisible);
            if (BiosPaneRam != null && ramVisible)
            {
                if (cells.Count > 0 || !string.IsNullOrWhiteSpace(speed)) BiosPaneRam.Children.Add(MetricBoard(cells, 4, string.IsNullOrWhiteSpace(speed) ? L("bios_row_timings") : speed));
                if (modules.Count > 0) BiosPaneRam.Children.Add(ModuleCard(modules));
                BiosPaneRam.Children.Add(NoteBlock(L("bios_ram_note_title"), L("bios_ram_note_body")));
            }

            var cpuVisible = cpu != null || clockRows.Count > 0 || railRows.Count > 0;
            ShowTab(BiosTabCpu, cpuVisible);
            if (BiosPaneCpu != null && cpuVisible)
            {
                // The CPU text is split on '·' into a title and meta; the recommended text is
                // appended to the meta.
                SplitCpu(cpu?.Current, out var cpuName, out var cpuMeta);
                BiosPaneCpu.Children.Add(IdentityCard(L("bios_row_cpu"), cpuName, JoinMeta(cpuMeta, cpu?.Recommended)));
                if (clockRows.Count > 0)
                {
                    var cells2 = new List<(string L, string V)>();
                    foreach (var row in clockRows) cells2.Add((row.Name, row.Current));
                    string now = L("bios_clock_now"), peak = L("bios_clock_peak");
                    // The keep callback stores the value blocks whose label equals the localized
                    // now or peak label. These blocks become the live tick's clock targets.
                    BiosPaneCpu.Children.Add(MetricBoard(cells2, 3, "", "", keep: (label, block) =>
                    {
                        if (label == now) _cpuNow = block;
                        else if (label == peak) _cpuPeak = block;
                    }));
                }
                if (railRows.Count > 0)
                {
                    var cells2 = new List<(string L, string V)>();
                    foreach (var row in railRows) cells2.Add((row.Name, row.Current));
                    BiosPaneCpu.Children.Add(MetricBoard(cells2, 3));
                }
                BiosPaneCpu.Children.Add(NoteBlock("", L(amd ? "bios_cpu_amd_body" : "bios_cpu_intel_body")));
            }

            var fanVisible = fanRows.Count > 0;
            ShowTab(BiosTabFan, fanVisible);
            if (BiosPaneFan != null && fanVisible)
            {
                BiosPaneFan.Children.Add(FanBoard(fanRows));
                BiosPaneFan.Children.Add(NoteBlock("", L("bios_fan_note_body")));
                // StopFanMotion ran at the top, so if the fan tab is already selected the new
                // rotors are started here.
                if (BiosTabFan?.IsChecked == true) StartFanMotion();
            }
            // The dots follow the new tab visibility, and the live timer starts if the bind
            // registered anything.
            SyncBiosDots();
            StartBiosLive();
        }

        private void ShowTab(RadioButton? tab, bool show)
        {
            if (tab == null) return;
            tab.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            // Hiding the selected tab moves the selection to info and shows its pane, so a
            // collapsed tab's pane is never left on screen.
            if (!show && tab.IsChecked == true && BiosTabInfo != null)
            {
                BiosTabInfo.IsChecked = true;
                ShowPane("info");
            }
        }

        /// <summary>
        /// Splits at the first '·': "CPU X · 8C/16T" gives name "CPU X" and meta "8C/16T". With no
        /// '·', or one at index 0, the whole text is the name and the meta is empty.
        /// </summary>
        private static void SplitCpu(string? current, out string name, out string meta)
        {
            name = current ?? "";
            meta = "";
            if (string.IsNullOrWhiteSpace(current)) return;
            var i = current.IndexOf('·');
            if (i <= 0) return;
            name = current[..i].Trim();
            meta = current[(i + 1)..].Trim();
        }

        private void StartSkeleton()
        {
            if (BiosSkeleton == null) return;
            try
            {
                // The pulse storyboard is built once and restarted on later loads.
                _skeletonPulse ??= BuildSkeletonPulse();
                _skeletonPulse.Begin();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"OptimizeBiosV.SkeletonPulse: {ex.Message}");
            }
        }

        private void StopSkeleton()
        {
            try { _skeletonPulse?.Stop(); }
            catch { }
        }

        private void StartFanMotion()
        {
            foreach (var (g, ms) in _fans)
                lanneren.Core.FanSpin.Start(g, ms);
        }

        private void StopFanMotion()
        {
            foreach (var (g, _) in _fans)
                lanneren.Core.FanSpin.Stop(g);
        }

        private Storyboard BuildSkeletonPulse()
        {
            // Opacity goes from 0.45 to 1.0 in 900 ms and back again, repeating until stopped, so
            // one full cycle takes 1.8 s.
            var anim = new DoubleAnimation
            {
                From = 0.45,
                To = 1.0,
                Duration = new Duration(TimeSpan.FromMilliseconds(900)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
            Storyboard.SetTarget(anim, BiosSkeleton);
            Storyboard.SetTargetProperty(anim, "Opacity");
            var board = new Storyboard();
            board.Children.Add(anim);
            return board;
        }

        private void ShowMiss(StackPanel? list, Button? button, int count)
        {
            // Toggles the list. The button text uses the show or hide key with "{0}" replaced by
            // the count; for example, 3 missed rows put "3" in the label.
            if (list == null || button == null) return;
            var hide = list.Visibility == Visibility.Visible;
            list.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
            button.Content = L(hide ? "bios_miss_show" : "bios_miss_hide").Replace("{0}", count.ToString(CultureInfo.InvariantCulture));
        }

        private FrameworkElement MissBlock(List<BiosGuideRow> missed)
        {
            // With nothing missed, an empty padded panel is returned, so callers can add the
            // result unconditionally. Otherwise the list starts collapsed, with one "Name.
            // Current" line per row.
            var box = new StackPanel { Margin = new Thickness(2, 8, 2, 0) };
            if (missed.Count == 0) return box;
            var list = new StackPanel { Spacing = 4, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
            foreach (var row in missed)
                list.Children.Add(new TextBlock { Text = row.Name + ". " + row.Current, Foreground = BrushOf("SwDimBrush"), FontFamily = FontFrom("SwFont"), FontSize = 12, TextWrapping = TextWrapping.Wrap });
            var button = new Button
            {
                Content = L("bios_miss_show").Replace("{0}", missed.Count.ToString(CultureInfo.InvariantCulture)),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                BorderThickness = new Thickness(0),
                Foreground = BrushOf("SwDimBrush"),
                FontFamily = FontFrom("SwFont"),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(0, 6, 0, 6)
            };
            button.Click += (_, __) => ShowMiss(list, button, missed.Count);
            box.Children.Add(button);
            box.Children.Add(list);
            return box;
        }

        private FrameworkElement IdentityCard(string kicker, string title, string meta)
        {
            // The title and meta lines are left out when blank; the kicker always shows.
            var s = new StackPanel();
            s.Children.Add(new TextBlock { Text = kicker, Foreground = BrushOf("SwAccHiBrush"), FontFamily = FontFrom("SwFontSemiBold"), FontSize = 12 });
            if (!string.IsNullOrWhiteSpace(title))
                s.Children.Add(new TextBlock { Text = title, Foreground = BrushOf("SwFgBrush"), FontFamily = FontFrom("SwFontBold"), FontSize = 22, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            if (!string.IsNullOrWhiteSpace(meta))
                s.Children.Add(new TextBlock { Text = meta, Style = Resources["SystemRowDesc"] as Microsoft.UI.Xaml.Style, Margin = new Thickness(0, 6, 0, 0) });
            return new Border { Style = Resources["SystemCard"] as Microsoft.UI.Xaml.Style, Child = s };
        }

        private FrameworkElement FactCard(string name, string value, string why, bool link)
        {
            // The name and reason stack on the left, and the value, when non-blank, sits
            // right-aligned in an auto column up to 280 px wide. The link is added only when
            // requested and a URL is known at build time.
            var col = new StackPanel { Spacing = 4 };
            col.Children.Add(new TextBlock { Text = name, Foreground = BrushOf("SwFgBrush"), FontFamily = FontFrom("SwFontSemiBold"), FontSize = 14, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrWhiteSpace(why))
                col.Children.Add(new TextBlock { Text = why, Style = Resources["SystemRowDesc"] as Microsoft.UI.Xaml.Style, Margin = new Thickness(0) });
            if (link && !string.IsNullOrWhiteSpace(_vendorUrl))
            {
                var btn = new HyperlinkButton { Content = L("bios_vendor_open"), Padding = new Thickness(0), FontSize = 12 };
                btn.Click += (_, __) =>
                {
                    // Errors while opening the browser are swallowed.
                    try { new lanneren.Engine.Functions().OpenBrowserSafe(_vendorUrl, lanneren.Models.TrayUrlBrowserMode.ReuseTab, null); } catch { }
                };
                col.Children.Add(btn);
            }
            var grid = new Grid { ColumnSpacing = 16 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(col);
            if (!string.IsNullOrWhiteSpace(value))
            {
                var v = new TextBlock
                {
                    Text = value,
                    Foreground = BrushOf("SwFgBrush"),
                    FontFamily = FontFrom("SwFontSemiBold"),
                    FontSize = 15,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    MaxWidth = 280
                };
                Grid.SetColumn(v, 1);
                grid.Children.Add(v);
            }
            return new Border { Style = Resources["SystemSetRow"] as Microsoft.UI.Xaml.Style, Child = grid };
        }

        private FrameworkElement ValueCard(string title, string why)
        {
            // Title with an optional reason line, in the setting-row style.
            var col = new StackPanel();
            col.Children.Add(new TextBlock { Text = title, Foreground = BrushOf("SwFgBrush"), FontFamily = FontFrom("SwFontSemiBold"), FontSize = 15, TextWrapping = TextWrapping.Wrap });
            if (!string.IsNullOrWhiteSpace(why))
                col.Children.Add(new TextBlock { Text = why, Style = Resources["SystemRowDesc"] as Microsoft.UI.Xaml.Style, Margin = new Thickness(0, 4, 0, 0) });
            return new Border { Style = Resources["SystemSetRow"] as Microsoft.UI.Xaml.Style, Child = col };
        }

        private FrameworkElement NoteBlock(string title, string body, bool warn = false)
        {
            // The warn flag swaps the muted colours for warning brushes and adds a 1 px border. A
            // blank title is left out, but the body always renders.
            var col = new StackPanel();
            if (!string.IsNullOrWhiteSpace(title))
                col.Children.Add(new TextBlock { Text = title, Foreground = BrushOf(warn ? "SwWarnBrush" : "SwMutedBrush"), FontFamily = FontFrom("SwFontSemiBold"), FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
            col.Children.Add(new TextBlock { Text = body, Foreground = BrushOf(warn ? "SwFgBrush" : "SwMutedBrush"), FontFamily = FontFrom("SwFont"), FontSize = 13, TextWrapping = TextWrapping.Wrap });
            return new Border
            {
                Background = BrushOf(warn ? "SwWarnSoftBrush" : "SwCardBrush"),
                BorderBrush = BrushOf(warn ? "SwWarnBrush" : "SwLineBrush"),
                BorderThickness = new Thickness(warn ? 1 : 0),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 10),
                Child = col
            };
        }

        private FrameworkElement MetricBoard(IReadOnlyList<(string L, string V)> cells, int columns, string title = "", string sub = "", Action<string, TextBlock>? keep = null)
        {
            var outer = new StackPanel();
            if (!string.IsNullOrWhiteSpace(title))
                outer.Children.Add(new TextBlock { Text = title, Foreground = BrushOf("SwFgBrush"), FontFamily = FontFrom("SwFontBold"), FontSize = 22 });
            if (!string.IsNullOrWhiteSpace(sub))
                outer.Children.Add(new TextBlock { Text = sub, Foreground = BrushOf("SwMutedBrush"), FontFamily = FontFrom("SwFont"), FontSize = 12, Margin = new Thickness(0, 2, 0, 8) });
            if (cells.Count > 0)
            {
                // Column count is at least 1. Cells fill row by row; with no cells only the title
                // and sub lines remain.
                var cols = Math.Max(1, columns);
                var grid = new Grid();
                for (var c = 0; c < cols; c++)
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                // Ceiling division: 7 cells in 3 columns give (7 + 2) / 3 = 3 rows, and cell 5
                // lands at column 5 % 3 = 2, row 5 / 3 = 1.
                var rows = (cells.Count + cols - 1) / cols;
                for (var r = 0; r < rows; r++)
                    grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                for (var i = 0; i < cells.Count; i++)
                {
                    // The wrapper reads cells[i] through the loop variable. This works because
                    // MetricCell invokes keep synchronously, before i advances.
                    var cell = MetricCell(cells[i].L, cells[i].V, keep == null ? null : block => keep(cells[i].L, block));
                    Grid.SetColumn(cell, i % cols);
                    Grid.SetRow(cell, i / cols);
                    grid.Children.Add(cell);
                }
                outer.Children.Add(grid);
            }
            return new Border { Style = Resources["SystemCard"] as Microsoft.UI.Xaml.Style, Child = outer };
        }

        private FrameworkElement MetricCell(string label, string value, Action<TextBlock>? keep = null)
        {
            var col = new StackPanel { Margin = new Thickness(0, 8, 16, 8) };
            col.Children.Add(new TextBlock { Text = label, Foreground = BrushOf("SwDimBrush"), FontFamily = FontFrom("SwFontSemiBold"), FontSize = 11 });
            var tb = new TextBlock { Text = value, Foreground = BrushOf("SwFgBrush"), FontFamily = FontFrom("SwFontBold"), FontSize = 20, Margin = new Thickness(0, 2, 0, 0) };
            // The value block is handed to keep before it joins the panel, so the caller holds the
            // same instance that is displayed.
            keep?.Invoke(tb);
            col.Children.Add(tb);
            return col;
        }

        private FrameworkElement ModuleCard(List<BiosGuideRow> modules)
        {
            // Lists each module name, with its current text below it when present.
            var s = new StackPanel();
            s.Children.Add(new TextBlock { Text = L("bios_row_modules"), Foreground = BrushOf("SwMutedBrush"), FontFamily = FontFrom("SwFontSemiBold"), FontSize = 12, Margin = new Thickness(0, 0, 0, 8) });
            foreach (var m in modules)
            {
                s.Children.Add(new TextBlock { Text = m.Name, Foreground = BrushOf("SwFgBrush"), FontFamily = FontFrom("SwFontSemiBold"), FontSize = 14, Margin = new Thickness(0, 6, 0, 0) });
                if (!string.IsNullOrWhiteSpace(m.Current))
                    s.Children.Add(new TextBlock { Text = m.Current, Style = Resources["SystemRowDesc"] as Microsoft.UI.Xaml.Style, Margin = new Thickness(0, 2, 0, 0) });
            }
            return new Border { Style = Resources["SystemCard"] as Microsoft.UI.Xaml.Style, Child = s };
        }

        private FrameworkElement FanBoard(List<BiosGuideRow> fans)
        {
            // Two equal columns; (n + 1) / 2 rows, so 5 fans give 3 rows, with the last card in
            // column 0.
            var grid = new Grid { ColumnSpacing = 10, RowSpacing = 10 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var rows = (fans.Count + 1) / 2;
            for (var r = 0; r < rows; r++)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (var i = 0; i < fans.Count; i++)
            {
                var card = FanCard(fans[i]);
                Grid.SetColumn(card, i % 2);
                Grid.SetRow(card, i / 2);
                grid.Children.Add(card);
            }
            return grid;
        }

        private FrameworkElement FanCard(BiosGuideRow row)
        {
            // The RPM and PWM are parsed from the row text; an unparsable RPM shows as 0 and a
            // missing PWM as -1.
            var rpm = ParseRpm(row.Current);
            var pwm = ParsePwm(row.Current);
            var rotor = lanneren.Core.FanSpin.CreateRotor(BrushOf("SwAccBrush"));
            var ms = lanneren.Core.FanSpin.PeriodFromRpm(rpm);
            // Only a positive period puts the rotor in _fans, so StartFanMotion never spins a card
            // without one.
            if (ms > 0) _fans.Add((rotor, ms));
            var disk = new Grid { Width = 96, Height = 96, HorizontalAlignment = HorizontalAlignment.Left };
            disk.Children.Add(new Border
            {
                Width = 96,
                Height = 96,
                CornerRadius = new CornerRadius(48),
                Background = BrushOf("SwCardHiBrush"),
                BorderBrush = BrushOf("SwLineBrush"),
                BorderThickness = new Thickness(1)
            });
            disk.Children.Add(rotor);
            disk.Children.Add(new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(9),
                Background = BrushOf("SwBgBrush"),
                BorderBrush = BrushOf("SwAccHiBrush"),
                BorderThickness = new Thickness(2),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });

            var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
            right.Children.Add(new TextBlock { Text = row.Name, Foreground = BrushOf("SwMutedBrush"), FontFamily = FontFrom("SwFontSemiBold"), FontSize = 12 });
            var rpmText = new TextBlock { Text = rpm.ToString(CultureInfo.InvariantCulture), Foreground = BrushOf("SwFgBrush"), FontFamily = FontFrom("SwFontBold"), FontSize = 28, Margin = new Thickness(0, 2, 0, 0) };
            var unit = new TextBlock { Text = "RPM" + (pwm >= 0 ? "   " + pwm.ToString(CultureInfo.InvariantCulture) + "%" : ""), Foreground = BrushOf("SwDimBrush"), FontFamily = FontFrom("SwFont"), FontSize = 12 };
            right.Children.Add(rpmText);
            right.Children.Add(unit);

            Border? fill = null;
            // The percentage bar is built only when a PWM was parsed, and it uses the same 120 px
            // scale and 4 px minimum as the live tick.
            if (pwm >= 0)
            {
                var bar = new Grid { Width = 120, Height = 4, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
                bar.Children.Add(new Border { Background = BrushOf("SwLineBrush"), CornerRadius = new CornerRadius(2) });
                fill = new Border
                {
                    Background = BrushOf("SwAccBrush"),
                    CornerRadius = new CornerRadius(2),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Width = Math.Max(4.0, 120 * Math.Clamp(pwm, 0, 100) / 100.0)
                };
                bar.Children.Add(fill);
                right.Children.Add(bar);
            }

            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(right, 1);
            body.Children.Add(disk);
            body.Children.Add(right);

            // Registers the card for live updates under the row name that BiosLive_Tick matches
            // against.
            _liveFans.Add(new LiveFan { Name = row.Name, Rpm = rpmText, Meta = unit, Fill = fill, Rotor = rotor, Ms = lanneren.Core.FanSpin.PeriodFromRpm(rpm) });

            return new Border { Style = Resources["SystemCard"] as Microsoft.UI.Xaml.Style, Margin = new Thickness(0), Child = body };
        }

        private FrameworkElement FanApply()
        {
            // The button is enabled only while the acknowledgement box is checked. Clicking it
            // opens a message window with the blocked text rather than changing any fan setting.
            var apply = new Button { Content = L("bios_fan_apply"), Style = Application.Current.Resources["SwAccentButton"] as Microsoft.UI.Xaml.Style, IsEnabled = false, HorizontalAlignment = HorizontalAlignment.Left, MinHeight = 39 };
            var ack = new CheckBox { Content = L("bios_fan_ack"), Foreground = BrushOf("SwMutedBrush"), FontFamily = FontFrom("SwFont"), Margin = new Thickness(0, 0, 0, 8) };
            ack.Checked += (_, __) => apply.IsEnabled = true;
            ack.Unchecked += (_, __) => apply.IsEnabled = false;
            apply.Click += (_, __) => new lanneren.Engine.Windows.OptimizeMessageWindow(L("bios_fan_apply_blocked"), L("bios_fan_note_title")).ActivatePainted();
            var s = new StackPanel();
            s.Children.Add(ack);
            s.Children.Add(apply);
            return s;
        }

        private static string Why(BiosGuideRow row)
        {
            // The reason key depends on the id and, for most ids, on whether the status is Green.
            // For xmp, text containing "JEDEC" picks the off reason.
            var key = row.Id switch
            {
                "secure" or "virt" => row.Status == BiosGuideStatus.Green ? $"bios_why_{row.Id}_on" : $"bios_why_{row.Id}_off",
                "igpu" => "bios_why_igpu",
                "xmp" => row.Current.Contains("JEDEC", StringComparison.OrdinalIgnoreCase) ? "bios_why_xmp_off" : "bios_why_xmp_on",
                "iommu" => row.Status == BiosGuideStatus.Green ? "bios_why_iommu_on" : "bios_why_iommu_off",
                "rebar" => row.Status == BiosGuideStatus.Green ? "bios_why_rebar_on" : "bios_why_rebar_off",
                "update" => "bios_why_update",
                _ => ""
            };
            // Ids with no key fall back to the row's hint, or to its recommended text when the
            // hint is blank.
            if (key.Length == 0)
                return string.IsNullOrWhiteSpace(row.Hint) ? row.Recommended : row.Hint;
            return L(key);
        }

        private static string JoinMeta(string? a, string? b)
        {
            // Joins two optional texts with a newline, returning whichever one is non-blank, or ""
            // when both are blank.
            if (string.IsNullOrWhiteSpace(a)) return b ?? "";
            if (string.IsNullOrWhiteSpace(b)) return a ?? "";
            return a + "\n" + b;
        }

        private static IEnumerable<string> SplitBits(string? raw)
        {
            // Splits on '·', trims the parts and drops empty ones; null or blank input yields
            // nothing.
            if (string.IsNullOrWhiteSpace(raw)) yield break;
            foreach (var part in raw.Split('·', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (!string.IsNullOrWhiteSpace(part)) yield return part;
        }

        private static string SpeedFrom(BiosGuideRow? timings)
        {
            if (timings == null) return "";
            // The speed is the first hint part containing "MT/s", or "" if there is none.
            foreach (var bit in SplitBits(timings.Hint))
                if (bit.Contains("MT/s", StringComparison.OrdinalIgnoreCase)) return bit;
            return "";
        }

        private static string PboReadWhy(AmdPboReadIssue issue)
            => L(issue switch
            {
                AmdPboReadIssue.DeviceUnavailable => "bios_pbo_device_unavailable",
                AmdPboReadIssue.UnsupportedCpu => "bios_pbo_cpu_unsupported",
                AmdPboReadIssue.UnsupportedTable => "bios_pbo_table_unknown",
                AmdPboReadIssue.TopologyUnknown => "bios_pbo_topology_unknown",
                AmdPboReadIssue.Busy => "bios_pbo_busy",
                _ => "bios_pbo_read_failed"
            });

        private static List<BiosGuideRow> PboMisses(bool amd, List<(string L, string V)> limits)
        {
            var miss = new List<BiosGuideRow>();
            // Only AMD reports list missing limits; the labels compare without regard to case.
            if (!amd) return miss;
            var have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (lbl, _) in limits)
                if (!string.IsNullOrWhiteSpace(lbl)) have.Add(lbl);
            var why = L("bios_pbo_miss_why");
            foreach (var name in new[] { "PPT", "TDC", "EDC" })
                if (!have.Contains(name))
                    miss.Add(new BiosGuideRow { Id = "pbo-" + name.ToLowerInvariant(), Name = name, Current = why, Status = BiosGuideStatus.Unread });
            return miss;
        }

        private static List<(string L, string V)> MetricParts(string? raw)
        {
            var cells = new List<(string, string)>();
            // Each part splits at its first space: "PPT 142 W · TDC 95 A" gives ("PPT", "142 W")
            // and ("TDC", "95 A"). A part with no space, or one starting with a space, becomes a
            // label with an empty value.
            foreach (var bit in SplitBits(raw))
            {
                var at = bit.IndexOf(' ');
                if (at <= 0) cells.Add((bit, ""));
                else cells.Add((bit[..at], bit[(at + 1)..].Trim()));
            }
            return cells;
        }

        private static List<(string L, string V)> TimingCells(BiosGuideRow? timings)
        {
            var byKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (timings != null)
            {
                var head = (timings.Current ?? "").Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // A dashed head such as "16-18-18-38" fills tCL=16, tRCDRD=18, tRP=18 and tRAS=38.
                // This happens only with at least four parts and an all-digit first part.
                if (head.Length >= 4 && head[0].All(char.IsDigit))
                { byKey["tCL"] = head[0]; byKey["tRCDRD"] = head[1]; byKey["tRP"] = head[2]; byKey["tRAS"] = head[3]; }
                foreach (var bit in SplitBits(timings.Hint))
                {
                    if (bit.Contains("MT/s", StringComparison.OrdinalIgnoreCase)) continue;
                    var at = bit.IndexOf(' ');
                    // Hint parts of the form "key value" are added afterwards and override
                    // same-named head values; speed parts are skipped.
                    if (at > 0) byKey[bit[..at]] = bit[(at + 1)..].Trim();
                }
            }
            var order = new[] { "tCL", "tRCDWR", "tRCDRD", "tRP", "tRAS", "tRC", "tRRD_S", "tRRD_L", "tFAW", "tWTR_S", "tWTR_L", "tWR", "tCWL", "tRTP", "tRFC", "tREFI", "CR", "GDM", "PDM" };
            var cells = new List<(string, string)>();
            // The output follows this fixed order. Keys outside the list, and blank values, are
            // not shown.
            foreach (var key in order)
                if (byKey.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value))
                {
                    if (key == "GDM" || key == "PDM") value = FlagWord(value);
                    cells.Add((key, value));
                }
            return cells;
        }

        private static string FlagWord(string value)
        {
            var v = value.Trim();
            // "1", "on" and "enabled" (case-insensitive) count as on, and anything else as off.
            // English On/Off is the fallback when no localized text exists.
            var on = v == "1" || v.Equals("on", StringComparison.OrdinalIgnoreCase) || v.Equals("enabled", StringComparison.OrdinalIgnoreCase);
            return lanneren.Core.LangExtension.Get(on ? "bios_flag_on" : "bios_flag_off", on ? "On" : "Off");
        }

        private static int ParsePwm(string? current)
        {
            if (string.IsNullOrWhiteSpace(current)) return -1;
            // Scans back from the first '%' over digits and spaces: "1200 RPM · 45%" stops at '·'
            // and parses " 45" to 45. A '%' at index 0, no '%', or a span that does not parse as
            // one integer gives -1.
            var i = current.IndexOf('%');
            if (i <= 0) return -1;
            var start = i - 1;
            while (start >= 0 && (char.IsDigit(current[start]) || current[start] == ' ')) start--;
            return int.TryParse(current[(start + 1)..i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : -1;
        }

        private static int ParseRpm(string? current)
        {
            // Parses the leading run of digits and spaces, so "1200 RPM" gives 1200. Text without
            // a leading number, or a span that does not parse, gives 0.
            if (string.IsNullOrWhiteSpace(current)) return 0;
            var i = 0;
            while (i < current.Length && (char.IsDigit(current[i]) || current[i] == ' ')) i++;
            return int.TryParse(current[..i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        }

        /// <summary>
        /// Localized lookup with a null fallback.
        /// </summary>
        private static string L(string key) => lanneren.Core.LangExtension.Get(key, null);

        private static FontFamily? FontFrom(string key)
        {
            // Returns null when the key is absent or the lookup throws, so callers can assign it
            // without extra checks.
            try { return Application.Current.Resources[key] as FontFamily; }
            catch { return null; }
        }

        private static Microsoft.UI.Xaml.Media.Brush BrushOf(string key)
        {
            // If the lookup or cast throws, an opaque mid-gray brush is returned instead.
            try { return (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[key]!; }
            catch { return new SolidColorBrush(Color.FromArgb(255, 160, 160, 160)); }
        }

        private async void BiosRestart_Click(object sender, RoutedEventArgs e)
        {
            // Requires no restart flow already running, pro access, and a Yes on the first
            // confirm.
            if (_restartBusy) return;
            if (AppCurrent?.HasProCatalogAccess() != true) return;
            var first = await lanneren.Engine.Windows.OptimizeConfirmWindow.ShowYesNoAsync(
                L("bios_confirm_title"), L("bios_confirm_body"));
            if (first != lanneren.Engine.Windows.OptimizePromptChoice.Yes) return;
            _restartBusy = true;
            if (BiosRestartBtn != null) BiosRestartBtn.IsEnabled = false;
            try
            {
                // The firmware restart is attempted off the UI thread. Any result other than
                // Unavailable or Advanced ends the flow here, and the finally block re-enables the
                // button.
                var first2 = await Task.Run(() => lanneren.Scripts.SystemOpt.BiosGuideSnapshot.TryBeginFirmwareRestart());
                if (first2 != BiosUefiRestartResult.Unavailable && first2 != BiosUefiRestartResult.Advanced) return;

                // The hard-coded Polish lines are used when the localized About_3 text starts with
                // "Aktualna"; otherwise English lines are used.
                var zh = lanneren.Core.LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal);
                ValueTuple<string, bool>[] lines = zh
                    ? new[] { ("Windows nie wpuszcza prosto do UEFI na tym PC. Po restarcie ", false), ("spamuj Del, F2 albo inny klawisz BIOS", true), (" od razu, jak zgaśnie ekran.", false) }
                    : new[] { ("Windows will not reboot straight into UEFI on this PC. Right after it restarts, ", false), ("mash Del, F2, or your board's other BIOS key", true), (" as soon as the screen goes dark.", false) };
                // Each tuple is a text segment and a flag marking the segment the marked prompt
                // sets apart. Only Yes goes on to a normal restart.
                var second = await lanneren.Engine.Windows.OptimizeConfirmWindow.ShowYesNoMarkedAsync(
                    L("bios_confirm_title"), lines, zh ? "Uruchom ponownie" : "Restart PC", zh ? "Pomiń" : "Skip");
                if (second != lanneren.Engine.Windows.OptimizePromptChoice.Yes) return;
                await Task.Run(() => lanneren.Scripts.SystemOpt.BiosGuideSnapshot.TryBeginNormalRestart());
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the button always comes
                // back.
                _restartBusy = false;
                if (BiosRestartBtn != null) BiosRestartBtn.IsEnabled = true;
            }
        }

        private async void BiosPawnIo_Click(object sender, RoutedEventArgs e)
        {
            // Drops clicks while a prompt is open; the flag is cleared even if the prompt throws.
            if (_pawnIoBusy) return;
            _pawnIoBusy = true;
            try { await lanneren.Core.PawnIoInstaller.PromptNowAsync(L("bios_pawnio_message")); }
            finally { _pawnIoBusy = false; }
        }

    }
}
