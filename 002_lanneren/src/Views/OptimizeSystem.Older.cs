using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Graphics;
using lanneren.Core.Compat;


// Stays out of the build: an older generation of the System page's advice/display-card code that no
// handler or member reaches (the built page refreshes advice through RefreshHardwareRecommendationsAsync
// and loads its display cards in WarmSystemViewAsync); SmoothAdvisorWindow, SmEngine, DisplaySettings
// and the other names it uses exist nowhere.
namespace lanneren.Views
{
    public sealed partial class OptimizeSystem : UserControl
    {
        // The per-app removal over Scripts/Pro/AppRemovalPro (out of the build with it): the page's
        // RemoveAppsBTN runs Remove_Unnecessary_apps_Click (WindowsDebloatService) instead.
        async void RemoveAppsBTN_Click(object sender, RoutedEventArgs e)
        {
            // Disabled for the whole removal so it cannot start twice; re-enabled after success or
            // failure.
            RemoveAppsBTN.IsEnabled = false;
            Stacklog.Visibility = Visibility.Visible;
            LogBox.Text = string.Empty;
            try
            {
                await Scripts.Pro.AppRemovalPro.RemoveUnnecessaryApps((line, _) =>
                {
                    UiDispatcher.BeginInvoke(() =>
                    {
                        // Progress lines may arrive off the UI thread, so each append is
                        // marshalled through the dispatcher.
                        LogBox.Text += line + Environment.NewLine;
                    });
                }, 0);
            }
            catch (Exception ex)
            {
                LogBox.Text += ex.Message + Environment.NewLine;
            }
            RemoveAppsBTN.IsEnabled = true;
        }

        async Task RefreshCachedHardwareAdviceAsync(CancellationToken cancellationToken)
        {
            // Checked before and after the await so a cancelled refresh neither waits on analysis
            // nor overwrites the cached advice.
            cancellationToken.ThrowIfCancellationRequested();
            var advice = await ResolveSystemOptimizeAdviceAsync(HardwareAdviceTimeoutMs).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Cached before the dispatcher call, so the advice is kept even if opening the window
            // fails below.
            _cachedHardwareAdvice = advice;
            UiDispatcher.Invoke(() =>
            {
                try
                {
                    // Only one Smooth Advisor window is allowed; a second search while it is open
                    // shows a message instead.
                    if (OpenWindows.Any(w => w is SmoothAdvisorWindow))
                    {
                        var ty = AppCurrent?.language == "pl-PL"
                            ? "Zamknij otwarty panel Smooth Advisor przed ponownym wyszukaniem."
                            : "Close Smooth Advisor before searching again.";
                        new OptimizeMessageWindow(ty).ActivatePainted();
                        return;
                    }

                    ActivationMotion.PlayMilestone(optGpuBadge);
                    var win = new SmoothAdvisorWindow();
                    win.ActivatePainted(760, 900);
                }
                catch (Exception ex)
                {
                    CrashProbe.Fail("Hardware refresh", ex);
                    // The error window itself may fail to open; that failure is only written to
                    // debug output so the dispatcher callback never throws.
                    try
                    {
                        var msg = string.Format(
                            AppCurrent?.language == "pl-PL" ? "Błąd: {0}" : "Error: {0}",
                            ex.Message);
                        new OptimizeMessageWindow(msg).ActivatePainted();
                    }
                    catch (Exception ox)
                    {
                        Debug.WriteLine(ox.Message);
                    }
                }
            });
        }

        /// <summary>Render System cards immediately, then refresh dynamic hardware state in the background.</summary>
        internal void ApplySystemDisplayCardVisibility()
        {
            try
            {
                // While this flag is set, switch changes come from code rather than the user; it
                // is cleared in finally so an exception cannot leave it stuck.
                _dispSyncing = true;
                DispIgpuDesc.Text = LangExtension.Get("disp_igpu_ready", "Ready");

                var dgpuForceVisible = OptimizeGamesOnDgpu();
                DispDgpuCard.Visibility = dgpuForceVisible ? Visibility.Visible : Visibility.Collapsed;
                var dgpuChk = (bool)ReadCurrentSmSetting(OptimizationCatalog.High_Performance_GPU_Preference.Id);
                // The switch is on whenever the card is forced visible, even if the stored setting
                // is off.
                DispDgpuSwitch.IsOn = dgpuForceVisible || dgpuChk;

                // The windowed card starts hidden and off until the deferred query below decides
                // whether it applies.
                DispWindowedCard.Visibility = Visibility.Collapsed;
                DispWindowedSwitch.IsOn = false;
            }
            finally { _dispSyncing = false; }
            SyncDispNew();
            RelayoutOptSysCards(); 
            _ = SyncGpuBadgeAsync();
            _ = RefreshCpuStateAsync();
            SyncDpiCurrent();

            // Defer heavier WMI/driver queries so the section renders right away.
            UiDispatcher.Invoke(async () =>
            {
                try
                {
                    // Shorter wait than HardwareAdviceTimeoutMs; on timeout the fallback analysis
                    // result is used.
                    var hardwareAdvice = await ResolveSystemOptimizeAdviceAsync(4000);

                    var isLaptop = hardwareAdvice.IsLaptop;
                    bool igpu = hardwareAdvice.HasIntegratedGraphics;
                    bool dgpu = hardwareAdvice.HasDiscreteGpu;
                    var laptop = isLaptop;

                    // The iGPU name and registry read run off the UI thread; only their results
                    // are applied to controls afterwards.
                    var (ggTitle, showDgpu, showWindowed, windowedOn) = await Task.Run<(string, bool, bool, bool)>(() =>
                    (
                        igpu ? SmEngine.GetIGPUName() : null,
                        dgpu,
                        laptop,
                        DisplaySettings.GetIntFromRegistry(@"Software\Microsoft\DirectX\GraphicsSettings", "SwapEffectUpgradeCache") == 0
                    ));

                    _dispSyncing = true;
                    try
                    {
                        // With no iGPU name the card keeps the "Ready" text and its current
                        // visibility.
                        if (ggTitle != null)
                        {
                            DispIgpuDesc.Text = string.Format(LangExtension.Get("disp_igpu_desc", "{0}"), ggTitle);
                            DispIgpuCard.Visibility = Visibility.Visible;
                        }
                        DispDgpuCard.Visibility = showDgpu ? Visibility.Visible : Visibility.Collapsed;

                        // Replaces the earlier switch state with the app setting, defaulting to on
                        // when the app instance is null.
                        DispDgpuSwitch.IsOn = AppCurrent?.GamesOnDgpu ?? true;
                        DispWindowedCard.Visibility = showWindowed ? Visibility.Visible : Visibility.Collapsed;
                        DispWindowedSwitch.IsOn = windowedOn;
                    }
                    finally { _dispSyncing = false; }
                    SyncDispNew();
                    RelayoutOptSysCards();
                }
                catch (Exception ex)
                {
                    CrashProbe.Fail("System display cards", ex);
                }
            });
        }
    }
}
