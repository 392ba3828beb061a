using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Dispatching;
using Windows.System;
using Windows.Foundation;
using System.ServiceProcess;
using System.IO;
using lanneren.Engine.Management;
using lanneren.Services;
using lanneren.Core;
using System.Linq;
using System.Threading.Tasks;

namespace lanneren.Views
{
    public sealed partial class HomeView : UserControl
    {
        private static T? FindDescendantByName<T>(DependencyObject root, string name) where T : FrameworkElement
        {
            // Depth-first search that returns the first element with this name and type, or null.
            if (root is FrameworkElement fe && fe.Name == name && fe is T hit)
                return hit;
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var found = FindDescendantByName<T>(VisualTreeHelper.GetChild(root, i), name);
                if (found != null)
                    return found;
            }

            return null;
        }
        /// <summary>
        /// Events may arrive off the UI thread, so the UI work is queued on this control's
        /// dispatcher.
        /// </summary>
        private void OnOptimizeStepUiChanged(object? sender, EventArgs e) =>
            DispatcherQueue.TryEnqueue(() =>
            {
                UpdateCockpitStatusUi();
                ApplyHealthFromApp();
                _ = RefreshHealthAsync();
            });

        private void OnAutostartUiChanged(object? sender, EventArgs e) =>
            DispatcherQueue.TryEnqueue(UpdateCockpitStatusUi);

        private void EnsureHomeCheckTimer()
        {
            // Only one check timer is created, and only while the view is visible and the shell is
            // not idle.
            if (_homeCheckTimer != null)
                return;
            if (Visibility != Visibility.Visible)
                return;
            if (TrayIdleService.IsShellIdle())
                return;

            _homeCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            _homeCheckTimer.Tick += (_, _) =>
            {
                UpdateCockpitStatusUi();
                RefreshHealthIfFlagsChanged();
                EnsureFpsTileTimer();
            };
            _homeCheckTimer.Start();
            // Starts the FPS timer right away instead of waiting up to 8 s for the first tick.
            EnsureFpsTileTimer();
        }

        private void EnsureFpsTileTimer()
        {
            // The 1 s tile timer exists only while a recording is running. When recording stops,
            // one last refresh switches the tile to the finished session.
            if (!FpsSessionService.Live.Recording)
            {
                RefreshFpsTile();
                if (_fpsTileTimer != null)
                {
                    _fpsTileTimer.Stop();
                    _fpsTileTimer = null;
                }

                return;
            }

            if (_fpsTileTimer != null)
                return;

            _fpsTileTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _fpsTileTimer.Tick += (_, _) =>
            {
                // The timer stops itself once recording ends, so no idle 1 s tick remains.
                if (!FpsSessionService.Live.Recording)
                {
                    RefreshFpsTile();
                    _fpsTileTimer?.Stop();
                    _fpsTileTimer = null;
                    return;
                }

                RefreshFpsTile();
            };
            _fpsTileTimer.Start();
        }

        private void StopHomeCheckTimer()
        {
            if (_homeCheckTimer != null)
            {
                _homeCheckTimer.Stop();
                _homeCheckTimer = null;
            }

            if (_fpsTileTimer != null)
            {
                _fpsTileTimer.Stop();
                _fpsTileTimer = null;
            }
        }

        private void UpdateCockpitStatusUi()
        {
            if (Application.Current is not App app)
                return;
            // Control references are cached lazily on first use.
            if (_optimizeBasicStatus == null || _optimizeProStatus == null)
                CacheCockpitUiRefs();

            ApplyCockpitSessionBusyUi(app);

            PaintCockpitDot(_optimizeBasicStatus, app.optimize);

            // The pro dot is lit only when the licence allows a Pro session (paid, trial or partner)
            // and the pro flag is set.
            bool proOn = OptimizeRunner.CanRunProSession() && app.optimizePro;
            PaintCockpitDot(_optimizeProStatus, proOn);

            UpdateAutostartBadge(_optimizeBasicAutostartBadge, app.AutostartOptimize);

            UpdateAutostartBadge(_optimizeProAutostartBadge, app.autostartoptimizepro);

            UpdateAutostartBadge(_mobileAutostartBadge, app.AutostartMobileAppBool);

            PaintCockpitDot(_mobileServerStatus, app._mobileServer?.CheckServerStatus() == true);

            bool overlayOn = app.HasProCatalogAccess() && app.OverlayHudEnabled;
            PaintCockpitDot(_overlayStatus, overlayOn);

            PaintCockpitDot(_appAutostartStatus, app.autostart);

            OptimizePro_btn.Opacity = app.HasProCatalogAccess() ? 1.0 : 0.5;
            if (HomeFoundProBadge != null)
                HomeFoundProBadge.Visibility = app.HasProCatalogAccess() ? Visibility.Collapsed : Visibility.Visible;
            // The Pro upsell is for users without Pro access; while the brief clear-RAM upsell
            // shows, it stands in for it.
            if (HomeProUpsellPanel != null && HomeClearRamUpsellPanel?.Visibility != Visibility.Visible)
                HomeProUpsellPanel.Visibility = app.HasProCatalogAccess() ? Visibility.Collapsed : Visibility.Visible;
            ApplyRamCleanLicenseUi(app);

            if (HomeProUpsellTrialBtn != null)
                HomeProUpsellTrialBtn.Visibility = lanneren.Services.TrialUiHelper.CanOfferTrial(app)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        }

        private void ApplyRamCleanLicenseUi(App app)
        {
            bool canUse = app.HasProCatalogAccess();

            if (ClearRamBTN != null)
                ClearRamBTN.Opacity = canUse ? 1.0 : 0.5;
            if (RamCleanSkipList_EditBtn != null)
                RamCleanSkipList_EditBtn.Visibility = canUse ? Visibility.Visible : Visibility.Collapsed;
            if (RamCleanCatalogLinkBtn != null)
                RamCleanCatalogLinkBtn.Visibility = canUse ? Visibility.Visible : Visibility.Collapsed;
            SyncRamCleanScheduleUi(canUse);

            if (ProRequired != null)
                ProRequired.Visibility = canUse ? Visibility.Collapsed : Visibility.Visible;

            if (canUse && HomeClearRamUpsellPanel != null)
                HomeClearRamUpsellPanel.Visibility = Visibility.Collapsed;
        }

        private void OnLicenseUiChanged(object? sender, EventArgs e) =>
            DispatcherQueue.TryEnqueue(() =>
            {
                UpdateCockpitStatusUi();
                // Health is only reloaded when the license stamp actually changed, not on every
                // license event.
                if (_licenseStamp.Changed(Application.Current as App))
                    _ = RefreshHealthAsync();
            });

        private void OnMobileServerRunningStateChanged(object? sender, EventArgs e) =>
            DispatcherQueue.TryEnqueue(UpdateCockpitStatusUi);

        private void OnCockpitThemeChanged(string _) =>
            DispatcherQueue.TryEnqueue(UpdateCockpitStatusUi);

        private static void PaintCockpitDot(Border? dot, bool isOn)
        {
            if (dot == null)
                return;
            try
            {
                dot.Background = new SolidColorBrush(isOn ? StatusOn : StatusOff);
            }
            catch
            {
            }
        }

        private static void UpdateAutostartBadge(TextBlock? badge, bool isOn)
        {
            if (badge == null)
                return;
            badge.Visibility = Visibility.Visible;
            badge.Foreground = new SolidColorBrush(isOn ? StatusOn : StatusOff);
            // Makes the surrounding pill transparent so only the badge text colour shows state.
            if (VisualTreeHelper.GetParent(badge) is Border pill)
                pill.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        }

        private void SyncCockpitFlyout(MenuFlyout flyout, bool isRunning, bool autostart, bool toggleEnabled = true)
        {
            // Expects item 0 to be the run toggle and item 1 the autostart toggle. Menus with
            // fewer items are left unchanged.
            if (flyout.Items.Count >= 2)
            {
                if (flyout.Items[0] is ToggleMenuFlyoutItem toggle)
                {
                    toggle.IsChecked = isRunning;
                    toggle.IsEnabled = toggleEnabled;
                    ApplyCockpitMenuCheckVisual(toggle, isRunning);
                }

                if (flyout.Items[1] is ToggleMenuFlyoutItem auto)
                {
                    auto.IsChecked = autostart;
                    ApplyCockpitMenuCheckVisual(auto, autostart);
                }
            }
        }

        private static void ApplyCockpitMenuCheckVisual(ToggleMenuFlyoutItem item, bool isOn)
        {
            // The template is applied first so that template parts such as StatusDot exist before
            // the lookup.
            item.ApplyTemplate();
            VisualStateManager.GoToState(item, isOn ? "Checked" : "Unchecked", useTransitions: false);
            var dot = FindDescendantByName<Border>(item, "StatusDot");
            if (dot != null)
                dot.Background = new SolidColorBrush(isOn ? StatusOn : StatusOff);
        }

        private void taskbar_name_load(object sender, RoutedEventArgs e)
        {
            _ = CheckPowershellAsync();
        }

        private void OpenTools_Click(object sender, RoutedEventArgs e)
        {
            App.ResolveMainWindow()?.AppShell.NavigateToTools();
        }

        private void OpenConfigurator_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                App.ResolveMainWindow()?.AppShell.NavigateToConfigurator();
            }
            catch (Exception)
            {
            }
        }

        private async Task UpdateCfgStripAsync()
        {
            return;
        }

        private void OpenFps_Click(object sender, RoutedEventArgs e)
        {
            App.ResolveMainWindow()?.AppShell.NavigateToFps();
        }

        private void CockpitFpsTile_PointerPressed(object sender, PointerRoutedEventArgs e)
        {
            // Presses that originate inside a button on the tile are left to that button and do
            // not navigate.
            if (e.OriginalSource is DependencyObject src && FindParent<Button>(src) != null)
                return;
            App.ResolveMainWindow()?.AppShell.NavigateToFps();
        }

        private void RefreshFpsTile()
        {
            if (CockpitFpsAvg == null)
                return;

            // Source priority is the live recording, then the last completed session, then the
            // stored vault entry, and finally an empty placeholder.
            if (FpsSessionService.TryGetLiveSpark(out var samples, out var lows, out var started, out var avg, out var low, out var proc)
                && samples.Length > 0)
            {
                var title = string.IsNullOrWhiteSpace(proc) ? LangExtension.Get("fps_status_rec") : proc;
                PaintFpsTile(title, avg, low, samples, lows, started, DateTime.UtcNow);
                return;
            }

            var last = FpsSessionService.LastCompleted;
            if (last == null && FpsSessionVault.IsInitialized)
            {
                var v = FpsSessionVault.GetLast();
                if (v != null)
                    last = new FpsSessionStats
                    {
                        ProcessName = v.ProcessName,
                        AvgFps = v.AvgFps,
                        OnePercentLowFps = v.OnePercentLowFps,
                        SamplesFps1Hz = v.SamplesFps1Hz,
                        SamplesLow1Hz = v.SamplesLow1Hz,
                        StartedUtc = v.StartedUtc,
                        EndedUtc = v.EndedUtc,
                        FrameCount = v.FrameCount,
                        DurationSec = v.DurationSec,
                    };
            }

            // A stored session is only drawn when it has samples and both timestamps, since the
            // time axis needs both ends.
            if (last != null && last.SamplesFps1Hz is { Count: > 0 } && last.StartedUtc != default && last.EndedUtc != default)
            {
                PaintFpsTile(last.ProcessName, last.AvgFps, last.OnePercentLowFps, last.SamplesFps1Hz,
                    last.SamplesLow1Hz, last.StartedUtc, last.EndedUtc);
                return;
            }

            CockpitFpsBannerTitle.Text = LangExtension.Get("cockpit_fps_session_label");
            CockpitFpsAvg.Text = "-";
            CockpitFpsLow.Text = "";
            _sparkFps = Array.Empty<float>();
            _sparkLow = Array.Empty<float>();
            ApplySpark(Array.Empty<float>(), null, 0);
            PaintFpsTimes(default, default);
        }

        private void PaintFpsTile(string title, double avg, double low, IReadOnlyList<float> samples,
            IReadOnlyList<float>? lows, DateTime startedUtc, DateTime endedUtc)
        {
            CockpitFpsBannerTitle.Text = string.IsNullOrWhiteSpace(title)
                ? LangExtension.Get("cockpit_fps_session_label")
                : title;
            // Values of 0.5 or below round to 0 and count as no data, so "-" is shown instead.
            CockpitFpsAvg.Text = avg > 0.5 ? avg.ToString("0") : "-";
            CockpitFpsLow.Text = low > 0.5 ? LangExtension.Get("fps_1low") + "  " + low.ToString("0") : "";

            _sparkStart = startedUtc;
            // An incoming array is kept as is; other lists are copied once so hover lookups can
            // index a plain array.
            _sparkFps = samples as float[] ?? (samples?.ToArray() ?? Array.Empty<float>());
            _sparkLow = FpsSparkPath.LowSeries(samples, lows);
            ApplySpark(_sparkFps, _sparkLow, low);
            PaintFpsTimes(startedUtc, endedUtc);
        }

        private void PaintFpsTimes(DateTime startedUtc, DateTime endedUtc)
        {
            if (CockpitFpsT0 == null)
                return;

            // Missing or reversed times blank all axis labels rather than showing meaningless
            // ones.
            if (startedUtc == default || endedUtc == default || endedUtc < startedUtc)
            {
                CockpitFpsT0.Text = "";
                CockpitFpsT1.Text = "";
                CockpitFpsT2.Text = "";
                if (CockpitFpsT3 != null)
                    CockpitFpsT3.Text = "";
                return;
            }

            var t0 = startedUtc.ToLocalTime();
            var t1 = endedUtc.ToLocalTime();
            var span = t1 - t0;
            // Spans under 3 minutes show seconds, because minute-only labels would repeat.
            var fmt = span.TotalMinutes < 3 ? "HH:mm:ss" : "HH:mm";
            CockpitFpsT0.Text = t0.ToString(fmt);
            // The axis labels split the span into thirds using ticks. For example, 12:00 to 12:09
            // gives 12:00, 12:03, 12:06 and 12:09.
            CockpitFpsT1.Text = t0.Add(TimeSpan.FromTicks(span.Ticks / 3)).ToString(fmt);
            CockpitFpsT2.Text = t0.Add(TimeSpan.FromTicks(span.Ticks * 2 / 3)).ToString(fmt);
            if (CockpitFpsT3 != null)
                CockpitFpsT3.Text = t1.ToString(fmt);
        }

        private void ApplySpark(IReadOnlyList<float>? samples, IReadOnlyList<float>? lows, double low)
        {
            if (CockpitFpsLine == null)
                return;
            try
            {
                if (samples == null || samples.Count == 0)
                {
                    CockpitFpsLine.Data = null;
                    if (CockpitFpsFill != null)
                        CockpitFpsFill.Data = null;
                    if (CockpitFpsLowLine != null)
                        CockpitFpsLowLine.Data = null;
                    if (CockpitFpsLowMark != null)
                        CockpitFpsLowMark.Visibility = Visibility.Collapsed;
                    return;
                }

                // The average and low lines share one min/max range, and Expand widens it to cover
                // the lows, so both curves use the same vertical scale.
                FpsSparkPath.Range(samples, low, out var min, out var max);
                FpsSparkPath.Expand(ref min, ref max, lows);

                var avgData = FpsSparkPath.Line(samples, min, max, 300d, 70d);
                CockpitFpsLine.Data = string.IsNullOrEmpty(avgData) ? null : (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), avgData);

                if (CockpitFpsFill != null)
                    CockpitFpsFill.Data = string.IsNullOrEmpty(avgData)
                        ? null
                        : (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), FpsSparkPath.Fill(avgData, 300d, 70d));

                // A line needs at least two points, so a single low value draws nothing.
                bool hasLows = lows != null && lows.Count > 1 && CockpitFpsLowLine != null;
                if (CockpitFpsLowLine != null)
                    CockpitFpsLowLine.Data = hasLows
                        ? (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), FpsSparkPath.Line(lows!, min, max, 300d, 70d))
                        : null;

                if (CockpitFpsLowMark != null)
                    CockpitFpsLowMark.Visibility = Visibility.Collapsed;
            }
            catch
            {
            }
        }

        private void CockpitFpsBox_Move(object sender, PointerRoutedEventArgs e)
        {
            // At least two samples are needed because the cursor position divides by Length - 1.
            // With fewer samples the hover state is cleared instead.
            if (CockpitFpsPlot == null || _sparkFps.Length < 2)
            {
                CockpitFpsBox_Leave(sender, e);
                return;
            }

            var cp = e.GetCurrentPoint(CockpitFpsChart).Position;
            var pp = e.GetCurrentPoint(CockpitFpsPlot).Position;
            // Uses the same 300-unit width that the paths were drawn with, so the picked index
            // matches the point under the pointer.
            int idx = FpsSparkPath.IndexAt(pp.X, 300d, _sparkFps.Length);

            // The low series can be shorter than the FPS series. A missing entry becomes 0, which
            // the tooltip shows as "-".
            float lowVal = idx < _sparkLow.Length ? _sparkLow[idx] : 0f;
            // Samples are taken at 1 Hz, so the index counts seconds. With a known start the tip
            // shows wall-clock time; otherwise it shows elapsed m:ss, e.g. index 75 becomes
            // "1:15".
            string timeText = _sparkStart != default
                ? _sparkStart.ToLocalTime().AddSeconds(idx).ToString("HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture)
                : TimeSpan.FromSeconds(idx).ToString(@"m\:ss", System.Globalization.CultureInfo.CurrentCulture);

            CockpitFpsTipText.Text = timeText + "\n" +
                                     _sparkFps[idx].ToString("0", System.Globalization.CultureInfo.CurrentCulture) +
                                     " FPS    " + LangExtension.Get("fps_1low") + "  " +
                                     (lowVal > 0.5f ? lowVal.ToString("0", System.Globalization.CultureInfo.CurrentCulture) : "-");

            // Maps the sample index onto the 300-unit plot width so the first sample sits at 0 and
            // the last at 300. For example, with 61 samples, index 30 lands at 300 * 30 / 60 =
            // 150.
            double cursorX = 300d * idx / (_sparkFps.Length - 1);
            CockpitFpsCursor.Margin = new Thickness(cursorX, 0, 0, 0);
            CockpitFpsCursor.Visibility = Visibility.Visible;

            PlaceChartTip(CockpitFpsChart, CockpitFpsTip, cp.X, cp.Y);
        }

        private void CockpitFpsBox_Leave(object sender, PointerRoutedEventArgs e)
        {
            CockpitFpsTip.Visibility = Visibility.Collapsed;
            CockpitFpsCursor.Visibility = Visibility.Collapsed;
        }

        private static void PlaceChartTip(FrameworkElement host, FrameworkElement tip, double x, double y)
        {
            tip.Visibility = Visibility.Visible;
            // Forces a measure right after the tip becomes visible, so ActualWidth and
            // ActualHeight reflect its current text.
            tip.UpdateLayout();
            // Falls back to 120x40 when the tip has not been measured yet, so the first placement
            // is still roughly correct.
            double tw = tip.ActualWidth > 1 ? tip.ActualWidth : 120;
            double th = tip.ActualHeight > 1 ? tip.ActualHeight : 40;
            double hw = host.ActualWidth;
            double hh = host.ActualHeight;

            // The tip sits 12 px right of and 8 px above the pointer. It flips left if it would
            // pass the right edge minus 4 px, and moves below the pointer if it would rise above
            // the top. For example, with host width 300, tip width 120 and x = 250, the tip goes
            // to 250 - 120 - 12 = 118.
            double left = x + 12;
            double top = y - th - 8;
            if (left + tw > hw - 4) left = x - tw - 12;
            if (left < 4) left = 4;
            if (top < 4) top = y + 12;
            // The bottom clamp only applies once the host has a real height above 8 px. Without
            // that check, an unmeasured host would pin the tip to the top.
            if (hh > 8 && top + th > hh - 4) top = Math.Max(4, hh - th - 4);

            Canvas.SetLeft(tip, left);
            Canvas.SetTop(tip, top);
        }

        private void OpenGames_Click(object sender, RoutedEventArgs e)
        {
            App.ResolveMainWindow()?.AppShell.NavigateToOptimizeGames();
        }

#if HOME_RECOMMENDATION_GENERATION // stays out: the recommended-actions run whose other half exists nowhere (RecommendationLauncher incl. a silent support send, AppStateStore, ActiveService, OptimizeRunner.RunOptimizeAsync/RunOptimizeProAsync/RunReversalAsync/ResolveRun, HostCfg/FailGameCfg, App._deviceConfig, BuildRankedRecommendations/PaintRecommendedChips); no live path of the page calls it
        private async void RunRecommended_Click(object sender, RoutedEventArgs e)
        {
            // Reuses the chips already shown; rebuilds and repaints the ranking only when none
            // were computed.
            var picked = _recommendedActions;
            if (picked == null || picked.Count == 0)
            {
                picked = BuildRankedRecommendations();
                PaintRecommendedChips(picked);
                if (picked.Count == 0)
                {
                    _toast.Warn(LangExtension.Get("home_perf_none"));
                    return;
                }
            }

            await ExecuteRecommendedAsync(picked);
        }
#endif

#if HOME_RECOMMENDATION_GENERATION // stays out: the recommended-actions run whose other half exists nowhere (RecommendationLauncher incl. a silent support send, AppStateStore, ActiveService, OptimizeRunner.RunOptimizeAsync/RunOptimizeProAsync/RunReversalAsync/ResolveRun, HostCfg/FailGameCfg, App._deviceConfig, BuildRankedRecommendations/PaintRecommendedChips); no live path of the page calls it
        private async Task ExecuteRecommendedAsync(IReadOnlyList<CockpitHealthAction> picked)
        {
            bool ok = false;
            try
            {
                var games = _detectedGames ?? Array.Empty<SteamGame>();
                bool proNow = HasProCatalogNow();
                // User game states are only snapshotted when the app owns the game configuration.
                var gameStates = App.GameConfigOwned
                    ? RecommendationLauncher.SnapUserGameStates(games)
                    : null;
                var ctx = RecommendationLauncher.CaptureContext(games);

                // Pro and basic picks are split and run in separate passes.
                var proActions = picked.Where(a => a.NeedsPro).ToList();
                var basicPicks = picked.Where(a => !a.NeedsPro).ToList();

                bool basicOk = true;
                if (basicPicks.Count > 0)
                {
                    var items = basicPicks.Select(Adapt).ToList();
                    basicOk = await OptimizeRunner.RunReversalAsync(items, OptimizeRunner.ResolveRun(basicPicks));
                }

                bool proOk = true;
                if (proActions.Count > 0)
                {
                    var gameActions = proActions.Where(a => a.IsGameOptimize).ToList();
                    var rest = proActions.Where(a => !a.IsGameOptimize).ToList();

                    // The host pro run happens once, before any per-game runs. Each game still
                    // runs even if an earlier step failed, and its result is ANDed into proOk.
                    proOk = await RunRecommendedProAsync();

                    foreach (var ga in gameActions)
                        proOk &= await RunRecommendedGameOptimizeAsync(ga);
                }

                ok = basicOk && proOk;
                if (ok)
                {
                    bool wantsPro = picked.Any(a => a.NeedsPro);
                    // Autostart is enabled only after every step succeeded. The pro variant is
                    // chosen when any pick needs pro.
                    EnableRecommendedAutostart(wantsPro);

                    // Uses the pro access captured before the runs, not the state afterwards.
                    if (proNow)
                    {
                        bool anyGame = picked.Any(a =>
                            a.IsGameOptimize || a.Id.StartsWith(RecommendationLauncher.OptPrefixId, StringComparison.Ordinal));
                        var sup = new List<string> { RecommendationLauncher.CaptureSupport("support_sum_optimize", ctx) };
                        if (anyGame)
                            sup.Add(RecommendationLauncher.CaptureSupport("support_sum_game", ctx));
                        RecommendationLauncher.SetAppliedFlags(applied: true);
                        _ = RecommendationLauncher.SendSilentSupportAsync("support_sum_optimize", string.Join("\n\n", sup));
                    }

                    // Neue Side-Engine-Werte sofort ziehen — sonst bleibt die Health-Card
                    // bis zum naechsten 8s-Timer/Tray-Aufwachen auf den alten Werten.
                    ApplyHealthFromApp();
                    _ = RefreshHealthAsync();
                }
            }
            catch
            {
            }
            finally
            {
                // The button is always debounced for 10 s, whether the run succeeded or failed.
                DebounceBtn(RecommendedRunBtn, 10000);
                if (!ok && RecommendedSub != null)
                    RecommendedSub.Text = LangExtension.Get("home_perf_failed");
                else
                {
                    // After success, waits 2.5 s before re-ranking so the new state is reflected,
                    // then repaints on the UI thread.
                    _ = Task.Delay(2500).ContinueWith(_ => DispatcherQueue.TryEnqueue(() =>
                    {
                        PaintRecommendedChips(BuildRankedRecommendations());
                    }));
                }
            }
        }
#endif

#if HOME_RECOMMENDATION_GENERATION // stays out: the recommended-actions run whose other half exists nowhere (RecommendationLauncher incl. a silent support send, AppStateStore, ActiveService, OptimizeRunner.RunOptimizeAsync/RunOptimizeProAsync/RunReversalAsync/ResolveRun, HostCfg/FailGameCfg, App._deviceConfig, BuildRankedRecommendations/PaintRecommendedChips); no live path of the page calls it
        private async Task<bool> RunRecommendedGameOptimizeAsync(CockpitHealthAction action)
        {
            var match = ResolveRecommendedGame(action);
            // A game without an existing folder on disk counts as a failed step.
            if (match == null || !Directory.Exists(match.FolderPath))
            {
                _toast.Warn(LangExtension.Get("home_perf_none"));
                return false;
            }

            var result = await OptimizeRunner.RunOptimizeAsync(FailGameCfg(), preferHyperV: OptimizeRunner.ResolveRun());
            ActiveService.ApplySuccessResult(match.Id, result.IsSuccess);
            AppStateStore.ApplyActive(result.ActiveState);
            return result.IsSuccess;
        }
#endif

        private static bool HasProCatalogNow()
        {
            if (Application.Current is App app)
                return app.HasProCatalogAccess();
            return false;
        }

#if HOME_RECOMMENDATION_GENERATION // stays out: the recommended-actions run whose other half exists nowhere (RecommendationLauncher incl. a silent support send, AppStateStore, ActiveService, OptimizeRunner.RunOptimizeAsync/RunOptimizeProAsync/RunReversalAsync/ResolveRun, HostCfg/FailGameCfg, App._deviceConfig, BuildRankedRecommendations/PaintRecommendedChips); no live path of the page calls it
        private static async Task<bool> RunRecommendedBasicAsync()
        {
            // Returns false when no device config is loaded.
            if (Application.Current is not App app || app._deviceConfig == null)
                return false;
            return (await OptimizeRunner.RunOptimizeAsync(HostCfg(), preferHyperV: OptimizeRunner.ResolveRun())).IsSuccess;
        }
#endif

#if HOME_RECOMMENDATION_GENERATION // stays out: the recommended-actions run whose other half exists nowhere (RecommendationLauncher incl. a silent support send, AppStateStore, ActiveService, OptimizeRunner.RunOptimizeAsync/RunOptimizeProAsync/RunReversalAsync/ResolveRun, HostCfg/FailGameCfg, App._deviceConfig, BuildRankedRecommendations/PaintRecommendedChips); no live path of the page calls it
        private static async Task<bool> RunRecommendedProAsync()
        {
            if (Application.Current is not App app || app._deviceConfig == null)
                return false;
            return await OptimizeRunner.RunOptimizeProAsync(HostCfg(), preferHyperV: OptimizeRunner.ResolveRun());
        }
#endif

        private static void EnableRecommendedAutostart(bool pro)
        {
            if (Application.Current is not App app)
                return;
            if (pro)
            {
                // An autostart setting that is already on is not rewritten.
                if (app.autostartoptimizepro)
                    return;
                app.SettingUse("optimizeproautostart", true);
                app.NotifyAutostartUiChanged();
                return;
            }

            if (app.AutostartOptimize)
                return;
            app.SettingUse("optimizeautostart", true);
            app.NotifyAutostartUiChanged();
        }

        private GameCardItem? ResolveRecommendedGame(CockpitHealthAction action)
        {
            // Matches cards by id, ignoring case. If no card matches, a minimal card is built from
            // the action's id and name.
            var match = _foundCovers.Select(p => p.DataContext).OfType<GameCardItem>()
                .FirstOrDefault(g => string.Equals(g.Id, action.GameId, StringComparison.OrdinalIgnoreCase));
            if (match == null && !string.IsNullOrWhiteSpace(action.GameId))
                match = new GameCardItem { Id = action.GameId, Name = action.GameName };
            if (match != null)
                EnrichGameCardFromCatalog(match);

            return match;
        }

        private static void EnrichGameCardFromCatalog(GameCardItem item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.Id))
                return;
            // Nothing is looked up when functions, path and exe are already filled.
            if (!string.IsNullOrWhiteSpace(item.Functions) &&
                !string.IsNullOrWhiteSpace(item.PathNeed) &&
                !string.IsNullOrWhiteSpace(item.Exe))
                return;

            IEnumerable<string> lines = Array.Empty<string>();
            try
            {
                // The disk cache is tried first; the in-memory game list is used only when the
                // cache yields nothing.
                var disk = GameListCache.TryLoad();
                if (disk.HasGames)
                    lines = disk.Games;
            }
            catch
            {
            }

            if (!lines.Any() && Application.Current is App app && app.gamelist is { Length: > 0 })
                lines = app.gamelist;

            // The first line with a matching id wins, and only empty fields are filled from it.
            foreach (var raw in lines)
            {
                var parsed = ParseHomeGameLine(raw);
                if (parsed == null || !string.Equals(parsed.Id, item.Id, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (string.IsNullOrWhiteSpace(item.Name))
                    item.Name = parsed.Name;
                if (string.IsNullOrWhiteSpace(item.Exe))
                    item.Exe = parsed.Exe;
                if (string.IsNullOrWhiteSpace(item.Functions))
                    item.Functions = parsed.Functions;
                if (string.IsNullOrWhiteSpace(item.PathNeed))
                    item.PathNeed = parsed.PathNeed;
                // An existing PathNeedSteam value is kept as is.
                if (!string.IsNullOrWhiteSpace(item.PathNeedSteam))
                    break;

                item.PathNeedSteam = parsed.PathNeedSteam;
                break;
            }
        }
    }
}
