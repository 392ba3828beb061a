using System;
using System.Threading.Tasks;
using H.NotifyIcon;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using lanneren.Services;
using lanneren.Shell;


namespace lanneren.Views;

public sealed partial class HomeView : UserControl
{
    /// <summary>
    /// Rebuilds the health report only when the effective basic or pro flag differs from what was
    /// last shown. This keeps toggle handlers from restarting the score animation when nothing
    /// changed.
    /// </summary>
    private void RefreshHealthIfFlagsChanged()
    {
        var app = Application.Current as App;
        if (app == null) { return; }
        bool o = app.optimize;
        // Pro only counts as on when a licence is present, so a stale optimizePro flag without a
        // licence compares as off.
        bool op = OptimizeRunner.CanRunProSession() && app.optimizePro;
        if (o == _lastHealthBasic && op == _lastHealthPro) { return; }
        // Applies the cached cockpit result right away. The async refresh then re-queries the
        // cockpit and applies the report a second time.
        ApplyHealthFromApp();
        _ = RefreshHealthAsync();
    }

    private void ApplyHealthFromApp()
    {
        var app = Application.Current as App;
        if (app == null) { return; }
        bool hasPro = app.HasProCatalogAccess();
        bool basic = app.optimize;
        bool pro = OptimizeRunner.CanRunProSession() && app.optimizePro;
        bool hasIntent = false;
        try
        {
            if (SystemOptiVault.IsInitialized)
            {
                hasIntent = SystemOptiVault.HasIntent;
            }
        }
        catch { /* best-effort */ }

        // Records the flags before applying, so the next RefreshHealthIfFlagsChanged compares
        // against what is now on screen.
        _lastHealthBasic = basic;
        _lastHealthPro = pro;
        ApplyHealth(CockpitHealthService.Build(_cockpitFound, hasPro, basic, pro, hasIntent));
    }

    private void ApplyHealth(CockpitHealthReport report)
    {
        _health = report;
        if (PcHealthTitle != null)
        {
            PcHealthTitle.Text = report.Title;
        }

        if (PcHealthDetail != null)
        {
            PcHealthDetail.Text = report.Detail;
        }

        StartHealthAnim(report.Score);
        StartHealthGlow();
    }

    /// <summary>
    /// Counts the displayed score from its current text toward the target over about 23 ticks (1 /
    /// 0.045) of 16 ms, so roughly 370 ms. An unparsable or empty text starts the count from 0.
    /// </summary>
    private void StartHealthAnim(int to)
    {
        int from = 0;
        if (PcHealthScore?.Text is string t
            && int.TryParse(t, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int cur))
        {
            from = cur;
        }
        _healthAnimFrom = from;
        // The target is clamped to 0..100, so a report score outside that range still draws a full
        // or empty ring and never overshoots the text.
        _healthAnimTo = Math.Clamp(to, 0, 100);
        _healthAnimT = 0;

        // Stops any running count first so two timers never write the score at once. The new count
        // starts from whatever value the old one had reached.
        _healthAnimTimer?.Stop();
        _healthAnimTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _healthAnimTimer.Tick += (_, _) =>
        {
            // Capped at 1.0 so the last tick lands exactly on the target and the stop check below
            // fires.
            _healthAnimT = Math.Min(1.0, _healthAnimT + 0.045);
            // Cubic ease-out: at t = 0.5 the eased value is 1 - 0.5^3 = 0.875, so the number moves
            // fast at first and settles slowly. For example, from 40 to 80 at t = 0.5 it shows 40
            // + 40 * 0.875 = 75.
            double eased = 1.0 - Math.Pow(1.0 - _healthAnimT, 3);
            int v = (int)Math.Round(_healthAnimFrom + (_healthAnimTo - _healthAnimFrom) * eased);
            if (PcHealthScore != null)
            {
                PcHealthScore.Text = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            ApplyHealthRing(v);
            if (_healthAnimT >= 1.0)
            {
                _healthAnimTimer?.Stop();
            }
        };
        _healthAnimTimer.Start();
    }

    private void StartHealthGlow()
    {
        if (PcHealthGlow == null)
        {
            return;
        }

        // No glow while the shell is idle in the tray or this view is hidden. Any running glow is
        // stopped so it does not animate off screen.
        if (TrayIdleService.IsShellIdle() || Visibility != Visibility.Visible)
        {
            _healthGlowSb?.Stop();
            return;
        }

        _healthGlowSb?.Stop();
        _healthGlowSb = null;
        // Opacity is reset before the transform check, so the glow stays at 0.34 even when the
        // ring has no CompositeTransform to animate.
        PcHealthGlow.Opacity = 0.34;

        if (PcHealthRing?.RenderTransform is not CompositeTransform ct)
        {
            return;
        }

        // A single 520 ms pulse of the ring from 88% to full scale on both axes. It does not
        // repeat.
        var breathX = new DoubleAnimation
        {
            From = 0.88,
            To = 1.0,
            Duration = new Duration(TimeSpan.FromMilliseconds(520)),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(breathX, ct);
        Storyboard.SetTargetProperty(breathX, "ScaleX");
        var breathY = new DoubleAnimation
        {
            From = 0.88,
            To = 1.0,
            Duration = new Duration(TimeSpan.FromMilliseconds(520)),
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        Storyboard.SetTarget(breathY, ct);
        Storyboard.SetTargetProperty(breathY, "ScaleY");

        var sb = new Storyboard();
        sb.Children.Add(breathX);
        sb.Children.Add(breathY);

        sb.Begin();
    }

    private void ApplyHealthRing(int score)
    {
        if (PcHealthRing == null)
        {
            return;
        }

        double ratio = Math.Clamp(score, 0, 100) / 100.0;
        // 50.27 is the full dash length of the ring, so a score of 75 draws a dash of 0.75 * 50.27
        // ≈ 37.7 followed by a gap of 50.27. That gap hides the rest of the circle.
        PcHealthRing.StrokeDashArray =
        [
            ratio * 50.27,
            50.27
        ];
    }

    private void OptimizeBasicAutostartMenu_Opened(object sender, object e)
    {
        var app = Application.Current as App;
        if (app == null)
        {
            return;
        }

        if (sender is MenuFlyout flyout)
        {
            SyncCockpitFlyout(flyout, app.optimize, app.AutostartOptimize, true);
        }
    }

#if HOME_RUNTASK_GENERATION // stays out: another generation of the cockpit buttons (OptimizeRunner.RuntTask/RunMode/EnableBasicToggleFromMainAsync, MobileServerRunner, _iconProService exist nowhere); HomeView.Loading QuickOptimize_Click/ProOptimize_Click/ToggleMobileServer*_Click run the built OptimizeRunner and phone server
    private async void OptimizeBasicToggleMenu_Click(object sender, RoutedEventArgs e)
    {
        await OptimizeRunner.EnableBasicToggleFromMainAsync(OptimizeBasicAutostartToggle, refreshHealth: false);
        RefreshHealthIfFlagsChanged();
        UpdateCockpitStatusUi();
    }
#endif

    private void OptimizeBasicAutostartMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleMenuFlyoutItem toggle || Application.Current is not App app)
        {
            return;
        }

        // The setting is persisted before the in-memory flag is set. The autostart event then
        // repaints the cockpit and the pages' autostart switches from the new value.
        bool on = toggle.IsChecked;
        app.SettingUse("optimizeautostart", on);
        app.AutostartOptimize = on;
        app.NotifyAutostartUiChanged();
    }

    private void OptimizeBasicAutostartShowMore_Click(object sender, RoutedEventArgs e)
    {
        NavigateFromCockpit(MenuTarget.OptimizeBasic);
    }

#if HOME_RUNTASK_GENERATION // stays out: another generation of the cockpit buttons (OptimizeRunner.RuntTask/RunMode/EnableBasicToggleFromMainAsync, MobileServerRunner, _iconProService exist nowhere); HomeView.Loading QuickOptimize_Click/ProOptimize_Click/ToggleMobileServer*_Click run the built OptimizeRunner and phone server
    private async void OptimizeBasic_click(object sender, RoutedEventArgs e)
    {
        var tsk = new OptimizeRunner.RuntTask(this);
        _ = await tsk.runAsync();
        RunCompanionIfNeeded(OptimizeRunner.IsOptimizeActive());
        RefreshHealthIfFlagsChanged();
    }
#endif

    private void OptimizeProAutostartMenu_Opened(object sender, object e)
    {
        var app = Application.Current as App;
        if (app == null)
        {
            return;
        }

        if (sender is MenuFlyout flyout)
        {
            bool access = app.HasProCatalogAccess();
            SyncCockpitFlyout(flyout, app.optimizePro, app.autostartoptimizepro, access);
        }
    }

#if HOME_RUNTASK_GENERATION // stays out: another generation of the cockpit buttons (OptimizeRunner.RuntTask/RunMode/EnableBasicToggleFromMainAsync, MobileServerRunner, _iconProService exist nowhere); HomeView.Loading QuickOptimize_Click/ProOptimize_Click/ToggleMobileServer*_Click run the built OptimizeRunner and phone server
    private async void OptimizeProToggleMenu_Click(object sender, RoutedEventArgs e)
    {
        await OptimizeRunner.EnableProToggleFromMainAsync(OptimizeProAutostartToggle, refreshHealth: false);
        RefreshHealthIfFlagsChanged();
        UpdateCockpitStatusUi();
    }
#endif

    private void OptimizeProAutostartMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleMenuFlyoutItem toggle || Application.Current is not App app)
        {
            return;
        }

        bool on = toggle.IsChecked;
        app.SettingUse("optimizeproautostart", on);
        app.autostartoptimizepro = on;
        app.NotifyAutostartUiChanged();
    }

    private void OptimizeProAutostartShowMore_Click(object sender, RoutedEventArgs e)
    {
        NavigateFromCockpit(MenuTarget.OptimizePro);
    }

#if HOME_RUNTASK_GENERATION // stays out: another generation of the cockpit buttons (OptimizeRunner.RuntTask/RunMode/EnableBasicToggleFromMainAsync, MobileServerRunner, _iconProService exist nowhere); HomeView.Loading QuickOptimize_Click/ProOptimize_Click/ToggleMobileServer*_Click run the built OptimizeRunner and phone server
    private async void OptimizePro_click(object sender, RoutedEventArgs e)
    {
        if (Application.Current is not App app || !app.HasProLicense())
        {
            ShowHomeProRequired(Title, LangExtension.Get("pro_license_required"));
            return;
        }

        // When pro mode is already active, the same task run acts as the cancel. The flag is
        // cleared only when that run reports success.
        if (OptimizeRunner.IsOptimizeProActive())
        {
            var cancel = new OptimizeRunner.RuntTask(this, OptimizeRunner.RunMode.OptimizeProTask);
            var resCancel = await cancel.runAsync();
            if (resCancel.success)
            {
                app.optimizePro = false;
                UpdateCockpitStatusUi();
            }

            RefreshHealthIfFlagsChanged();
            return;
        }

        var tsk = new OptimizeRunner.RuntTask(this, OptimizeRunner.RunMode.OptimizeProTask);
        _ = await tsk.runAsync();
        // The flag is set from the actual active state after the run, not from the run's result.
        if (OptimizeRunner.IsOptimizeProActive())
        {
            app.optimizePro = true;
            RunCompanionIfNeeded(app.optimize);
        }

        UpdateCockpitStatusUi();
        RefreshHealthIfFlagsChanged();
    }
#endif

    private void HomeProUpsellBuy_Click(object sender, RoutedEventArgs e)
    {
        TrialUpsellService.OpenPurchase("home_buy", false);
    }

    private async void HomeProUpsellTrial_Click(object sender, RoutedEventArgs e)
    {
        await TrialUpsellService.StartTrialFromHomeAsync(XamlRoot);
    }

    private void OverlayBubbleMenu_Opened(object sender, object e)
    {
        var app = Application.Current as App;
        if (app == null)
        {
            return;
        }

        if (sender is MenuFlyout flyout)
        {
            SyncCockpitFlyout(flyout, app.HasProCatalogAccess() && app.OverlayHudEnabled,
                false, app.HasProCatalogAccess());
        }
    }

    private void OverlayBubbleToggle_Click(object sender, RoutedEventArgs e)
    {
        OverlayBubble_click(sender, e);
    }

    private void OverlayBubbleShowMore_Click(object sender, RoutedEventArgs e)
    {
        NavigateFromCockpit(MenuTarget.Overlay);
    }

    private void OverlayBubble_click(object sender, RoutedEventArgs e)
    {
        if (Application.Current is not App app)
        {
            return;
        }

        // Without catalog access the click opens the overlay page instead of toggling the setting.
        if (!app.HasProCatalogAccess())
        {
            NavigateFromCockpit(MenuTarget.Overlay);
            return;
        }

        // Writes the inverted setting first. ApplyEnabled then acts on the stored value.
        app.SettingUse("OverlayHudEnabled", !app.OverlayHudEnabled);
        OverlayHudService.ApplyEnabled();
        UpdateCockpitStatusUi();
    }

    private void MobileServerAutostartMenu_Opened(object sender, object e)
    {
        var app = Application.Current as App;
        if (app == null)
        {
            return;
        }

        if (sender is MenuFlyout flyout)
        {
            bool running = app._mobileServer?.CheckServerStatus() ?? false;
            SyncCockpitFlyout(flyout, running, app.AutostartMobileAppBool, true);
        }
    }

#if HOME_RUNTASK_GENERATION // stays out: another generation of the cockpit buttons (OptimizeRunner.RuntTask/RunMode/EnableBasicToggleFromMainAsync, MobileServerRunner, _iconProService exist nowhere); HomeView.Loading QuickOptimize_Click/ProOptimize_Click/ToggleMobileServer*_Click run the built OptimizeRunner and phone server
    private async void MobileServerToggleMenu_Click(object sender, RoutedEventArgs e)
    {
        await MobileServerRunner.EnableMobileToggleFromMainAsync(this, MobileServerAutostartToggle, refreshHealth: false);
        RefreshHealthIfFlagsChanged();
        UpdateCockpitStatusUi();
    }
#endif

    private void MobileServerAutostartMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleMenuFlyoutItem toggle || Application.Current is not App app)
        {
            return;
        }

        bool on = toggle.IsChecked;
        app.SettingUse("AutostartMobileServer", on);
        app.AutostartMobileAppBool = on;
        app.NotifyAutostartUiChanged();
    }

    private void MobileServerAutostartShowMore_Click(object sender, RoutedEventArgs e)
    {
        NavigateFromCockpit(MenuTarget.Mobile);
    }

#if HOME_RUNTASK_GENERATION // stays out: another generation of the cockpit buttons (OptimizeRunner.RuntTask/RunMode/EnableBasicToggleFromMainAsync, MobileServerRunner, _iconProService exist nowhere); HomeView.Loading QuickOptimize_Click/ProOptimize_Click/ToggleMobileServer*_Click run the built OptimizeRunner and phone server
    private async void MobileServer_click(object sender, RoutedEventArgs e)
    {
        var result = await _iconProService.OpenMobileServer();
        RefreshHealthIfFlagsChanged();
    }
#endif

    private void CockpitAppAutostart_click(object sender, RoutedEventArgs e)
    {
        if (Application.Current is not App app)
        {
            return;
        }

        // The button is disabled during the change, and the finally block re-enables it and
        // refreshes the status even if AutoStartChange throws.
        CockpitAppAutostart_btn.IsEnabled = false;
        try
        {
            // Turns autostart on only when neither the stored flag nor the system check reports it
            // as on; otherwise the click turns it off. The flag is updated only if the change
            // succeeds.
            bool checkcool = !app.autostart && !app.CheckAutoStart();
            var result = app.AutoStartChange(checkcool);
            if (result)
                app.autostart = checkcool;

        }
        finally
        {
            CockpitAppAutostart_btn.IsEnabled = true;
            UpdateCockpitStatusUi();

        }
    }

    private void Install_powershell_click(object sender, RoutedEventArgs e)
    {
        new OptimizePC().InstallPowershell();
    }

    private async void CleanTemp_Click(object sender, RoutedEventArgs e)
    {
        await RunClearTempAsync();
    }

    private async Task HideTempDoneAfterDelayAsync()
    {
        // The notice disappears after 3 s. Another clean within that time starts another timer,
        // and the first timer's hide still runs.
        await Task.Delay(3000);
        if (HomeCleanTempDone != null)
        {
            HomeCleanTempDone.Visibility = Visibility.Collapsed;
        }
    }

    private async void CleanShaderCache_Click(object sender, RoutedEventArgs e)
    {
        await RunClearShaderCacheAsync();
    }

    private void ApplyShaderCachePrefs()
    {
        var t = ShaderCachePrefs.Load();
        // Suppresses CleanShaderOpt_Changed while the boxes are filled from saved prefs, so
        // loading does not save a partial selection back one box at a time.
        _shaderOptSync = true;
        try
        {
            if (CleanShader_DirectX != null)
            {
                CleanShader_DirectX.IsChecked = t.HasFlag(ShaderCacheCleaner.ShaderCacheTarget.DirectX);
            }

            if (CleanShader_Nvidia != null)
            {
                CleanShader_Nvidia.IsChecked = t.HasFlag(ShaderCacheCleaner.ShaderCacheTarget.Nvidia);
            }

            if (CleanShader_Amd != null)
            {
                CleanShader_Amd.IsChecked = t.HasFlag(ShaderCacheCleaner.ShaderCacheTarget.Amd);
            }

            if (CleanShader_Intel != null)
            {
                CleanShader_Intel.IsChecked = t.HasFlag(ShaderCacheCleaner.ShaderCacheTarget.Intel);
            }

            if (CleanShader_Vulkan != null)
            {
                CleanShader_Vulkan.IsChecked = t.HasFlag(ShaderCacheCleaner.ShaderCacheTarget.Vulkan);
            }
        }
        finally
        {
            _shaderOptSync = false;
        }
    }

    private ShaderCacheCleaner.ShaderCacheTarget ReadShaderCacheTargets()
    {
        var t = ShaderCacheCleaner.ShaderCacheTarget.None;
        if (CleanShader_DirectX?.IsChecked == true)
        {
            t |= ShaderCacheCleaner.ShaderCacheTarget.DirectX;
        }

        if (CleanShader_Nvidia?.IsChecked == true)
        {
            t |= ShaderCacheCleaner.ShaderCacheTarget.Nvidia;
        }

        if (CleanShader_Amd?.IsChecked == true)
        {
            t |= ShaderCacheCleaner.ShaderCacheTarget.Amd;
        }

        if (CleanShader_Intel?.IsChecked == true)
        {
            t |= ShaderCacheCleaner.ShaderCacheTarget.Intel;
        }

        if (CleanShader_Vulkan?.IsChecked == true)
        {
            t |= ShaderCacheCleaner.ShaderCacheTarget.Vulkan;
        }

        return t;
    }

    private void CleanShaderOpt_Changed(object sender, RoutedEventArgs e)
    {
        if (_shaderOptSync)
        {
            return;
        }

        ShaderCachePrefs.Save(ReadShaderCacheTargets());
    }

    /// <summary>
    /// Both the 'done' and 'none' notices are hidden together, because either one may have been
    /// shown by the calling path.
    /// </summary>
    private async Task HideShaderDoneAfterDelayAsync()
    {
        await Task.Delay(3000);
        if (HomeCleanShaderDone != null)
        {
            HomeCleanShaderDone.Visibility = Visibility.Collapsed;
        }

        if (HomeCleanShaderNone != null)
        {
            HomeCleanShaderNone.Visibility = Visibility.Collapsed;
        }
    }

    private void RamCleanSkipList_Edit_Click(object sender, RoutedEventArgs e)
    {
        var app = Application.Current as App;
        if (app == null || !app.HasProCatalogAccess())
        {
            ShowHomeClearRamUpsellBriefly();
            return;
        }

        app.optimizeProApp ??= new optimizePRO();
        app.optimizeProApp.EnsureRamCleanSkipDefaults();
        new ProProcessListWindow(ProProcessListMode.RamCleanSkip).ActivatePainted();
    }

    private void RamCleanCatalogLink_Click(object sender, RoutedEventArgs e)
    {
        var app = Application.Current as App;
        if (app == null || !app.HasProCatalogAccess())
        {
            ShowHomeClearRamUpsellBriefly();
            return;
        }

        app.optimizeProApp ??= new optimizePRO();
        new ProProcessListWindow(ProProcessListMode.CatalogRamSkip).ActivatePainted();
    }

    private void SyncRamCleanScheduleUi(bool canPro)
    {
        if (RamCleanSchedulePanel != null)
        {
            RamCleanSchedulePanel.Visibility = canPro ? Visibility.Visible : Visibility.Collapsed;
        }

        if (RamCleanScheduleBox == null)
        {
            return;
        }

        // The schedule choices are added only once. They are added even without pro, so the box is
        // filled whenever pro access is gained later.
        if (RamCleanScheduleBox.Items.Count == 0)
        {
            foreach (int m in RamCleanSchedule.Choices)
            {
                RamCleanScheduleBox.Items.Add(new ComboBoxItem
                {
                    Content = LangExtension.Get(RamCleanSchedule.LabelKey(m)),
                    Tag = m
                });
            }
        }

        // Without pro the panel is collapsed and the selection and schedule are left untouched.
        if (!canPro)
        {
            return;
        }

        int idx = RamCleanSchedule.IndexOf(RamCleanSchedule.CurrentMinutes);
        if (RamCleanScheduleBox.SelectedIndex != idx)
        {
            // The guard keeps the programmatic selection from reaching
            // RamCleanSchedule_SelectionChanged and saving the same value back.
            _ramScheduleSync = true;
            RamCleanScheduleBox.SelectedIndex = idx;
            _ramScheduleSync = false;
        }

        // Runs on every sync with pro access, so the schedule is armed from the stored minutes
        // even if the selection did not change.
        RamCleanSchedule.ArmFromSettings();
    }

    private void RamCleanSchedule_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_ramScheduleSync)
        {
            return;
        }

        if (RamCleanScheduleBox?.SelectedItem is not ComboBoxItem item || item.Tag is not int minutes)
        {
            return;
        }

        if (Application.Current is not App app || !app.HasProCatalogAccess())
        {
            return;
        }

        RamCleanSchedule.SetMinutes(minutes);
    }

    private void RamCleanProGameLink_Click(object sender, RoutedEventArgs e)
    {
        var app = Application.Current as App;
        if (app == null || !app.HasProCatalogAccess())
        {
            ShowHomeClearRamUpsellBriefly();
            return;
        }

        // Walks up the visual tree first. If this view is not hosted in an AppShell, it falls back
        // to the main window's shell.
        var shell = FindParent<AppShell>(this);
        if (shell == null)
        {
            shell = App.ResolveMainWindow()?.AppShell;
        }

        if (shell == null)
        {
            return;
        }

        shell.NavigateToProRamBackground();
    }

    private void SyncRamStandboxBox()
    {
        if (RamCleanStandbyBox is null || Application.Current is not App app)
        {
            return;
        }

        // Guards RamCleanStandby_Changed so setting the box from app state does not write the
        // setting back.
        _ramStandbySync = true;
        RamCleanStandbyBox.IsChecked = app.RamCleanStandby;
        _ramStandbySync = false;
    }

    private void RamCleanStandby_Changed(object sender, RoutedEventArgs e)
    {
        if (_ramStandbySync || Application.Current is not App app
            || RamCleanStandbyBox is null)
        {
            return;
        }

        app.RamCleanStandby = RamCleanStandbyBox.IsChecked == true;
        // Any failure to persist is ignored. The in-memory value still changes for this session.
        try
        {
            app.SettingUse("RamCleanStandby", app.RamCleanStandby);
        }
        catch
        {
        }
    }

#if HOME_RAMSERVICE_GENERATION // stays out: another generation of the cockpit RAM clean (RamCleaner.CleanRamNow/RamCleanResult, _ramMemoryService, FakeStatus, ShowHomeRamDone exist nowhere); HomeView.Cleaning BoostRamButton_Click runs RamCleanSession
    private async void CleanRam_Click(object sender, RoutedEventArgs e)
    {
        StopRamAnimation();
        FakeStatus(CleanRam_info, CleanRam_border, 1,null);
        RamCleaner.RamCleanResult? result = null;
        // A null result (cleaner returned nothing) leaves the working status in place, because the
        // enqueued block returns before resetting it.
        await Task.Run(() => result = RamCleaner.CleanRamNow());
        // The UI updates are queued to the dispatcher after the await.
        DispatcherQueue.TryEnqueue(() =>
        {
            if (result is null)
            {
                return;
            }

            _ramMemoryService.ApplyHomePrograss();
            FakeStatus(CleanRam_info, CleanRam_border, 0, null);
            ShowHomeRamDone(result);
        });
    }
#endif

    private void ProRequired_Click(object sender, PointerRoutedEventArgs e)
    {
        if (Application.Current is App app && !app.HasProCatalogAccess())
        {
            ShowHomeClearRamUpsellBriefly();
        }
    }
}
