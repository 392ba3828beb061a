using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace lanneren.Views
{
    public sealed partial class HomeView : UserControl
    {
        async System.Threading.Tasks.Task<bool> TryRunRecommendedGameAsync(global::lanneren.Services.CockpitHealthAction action)
        {
            // Returns false without running anything when no Pro catalog is available, so callers
            // treat it like any other unrun step.
            if (!HasProCatalogNow())
                return false;

            var pick = ResolveRecommendedGame(action);
            if (pick == null || string.IsNullOrWhiteSpace(pick.Id))
                return false;

            var result = await global::lanneren.Services.GameOptimizeSession.RunAsync(pick)
                .ConfigureAwait(true);

            // A cancelled pick counts as not run, whatever Ok holds.
            if (result.PickCancelled)
                return false;

            return result.Ok;
        }

#if HOME_UNCALLED_GENERATION // stays out: nothing calls it (older actions window, CockpitHealthActionsWindow exists nowhere)
        async void OpenRecommendedActionsAsync()
        {
            var mainWin = App.ResolveMainWindow();
            var shell = mainWin?.AppShell;
            // Bails out while a health run is active so two runs never overlap.
            if (shell == null || shell.HealthRunActive)
                return;

            var actions = _health?.Actions;
            if (actions == null || actions.Count == 0)
                return;

            // The run button stays disabled for the whole dialog and run, and the finally block
            // re-enables it even when nothing was picked or the run throws.
            if (PcHealthRunBtn != null)
                PcHealthRunBtn.IsEnabled = false;
            try
            {
                var picked = await global::lanneren.Engine.Windows.CockpitHealthActionsWindow
                    .ShowAsync(actions, App.ResolveMainWindow())
                    .ConfigureAwait(true);
                if (picked == null || picked.Count == 0)
                    return;

                await ExecuteRecommendedAsync(picked).ConfigureAwait(true);
            }
            finally
            {
                if (PcHealthRunBtn != null)
                    PcHealthRunBtn.IsEnabled = true;
            }
        }
#endif

        async Task<bool> TryRunRecommendedProAsync()
        {
            if (!HasProCatalogNow() || global::Microsoft.UI.Xaml.Application.Current is not App app)
                return false;

            // Runs the Pro optimization only when it is not already on, then checks the flag
            // again, since the run may leave it off.
            if (!app.optimizePro)
            {
                await global::lanneren.Services.OptimizeRunner.OptimizePro_Run(true)
                    .ConfigureAwait(true);
            }

            if (!app.optimizePro)
                return false;

            // Autostart is switched on only once the Pro flag is confirmed set.
            EnableRecommendedAutostart(true);
            return true;
        }

        enum MenuTarget { OptimizeBasic, OptimizePro, Mobile, Overlay }

        async Task RunClearShaderCacheAsync()
        {
            var target = ReadShaderCacheTargets();
            // With no cache target checked, nothing runs and the button and progress bar are left
            // as they are.
            if (target == global::lanneren.Engine.Management.ShaderCacheCleaner.ShaderCacheTarget.None)
                return;

            if (ClearShaderCacheBTN != null) ClearShaderCacheBTN.IsEnabled = false;
            if (Clear_shader_progressbar != null)
                Clear_shader_progressbar.Visibility = Visibility.Visible;
            try
            {
                var mainWin = App.ResolveMainWindow();
                await global::lanneren.Services.ShaderCacheSession.RunAsync(mainWin, target)
                    .ConfigureAwait(true);

                // The done marker and health refresh run only on success; an exception skips them,
                // but the finally block still hides the progress bar and re-enables the button.
                if (Status_shader_done != null) Status_shader_done.Visibility = Visibility.Visible;
                // Fire-and-forget: the done marker hides later without blocking this method.
                HideShaderDoneStatusLaterAsync();
                RefreshHealthAsync();
            }
            finally
            {
                if (Clear_shader_progressbar != null)
                    Clear_shader_progressbar.Visibility = Visibility.Collapsed;
                if (ClearShaderCacheBTN != null) ClearShaderCacheBTN.IsEnabled = true;
            }
        }

        async Task RunClearTempAsync()
        {
            bool appData = CleanTemp_AppData?.IsChecked == true;
            bool windowsTemp = CleanTemp_Windows?.IsChecked == true;
            bool prefetch = CleanTemp_Prefetch?.IsChecked == true;
            // Nothing runs when no temp location is checked.
            if (!appData && !windowsTemp && !prefetch)
                return;

            if (ClearTempBTN != null) ClearTempBTN.IsEnabled = false;
            if (Clear_temp_progressbar != null)
                Clear_temp_progressbar.Visibility = Visibility.Visible;
            try
            {
                await global::lanneren.Services.TempCleanSession.RunAsync(
                        appData,
                        windowsTemp,
                        prefetch,
                        App.ResolveMainWindow())
                    .ConfigureAwait(true);

                if (Status_temp_done != null) Status_temp_done.Visibility = Visibility.Visible;
                HideTempDoneStatusLaterAsync();
                RefreshHealthAsync();
            }
            finally
            {
                if (Clear_temp_progressbar != null)
                    Clear_temp_progressbar.Visibility = Visibility.Collapsed;
                if (ClearTempBTN != null) ClearTempBTN.IsEnabled = true;
            }
        }

        async Task ToggleMobileServerAsync()
        {
            if (Microsoft.UI.Xaml.Application.Current is not App app) return;

            // Without a server instance the button does nothing.
            if (app._mobileServer != null)
            {
                MobileServer_btn.IsEnabled = false;
                if (_mobileServerLoading != null) _mobileServerLoading.Visibility = Visibility.Visible;
                try
                {
                    // Stops the server when it reports running, otherwise starts it. The stop call
                    // goes through Task.Run to keep it off the UI thread.
                    if (app._mobileServer.CheckServerStatus())
                        await Task.Run(() => app._mobileServer.StopServer()).ConfigureAwait(true);
                    else
                        await app._mobileServer.StartServerAsync().ConfigureAwait(true);
                }
                finally
                {
                    if (_mobileServerLoading != null) _mobileServerLoading.Visibility = Visibility.Collapsed;
                    MobileServer_btn.IsEnabled = true;
                    UpdateCockpitStatusUi();
                }
            }
        }

        async Task RefreshConfigStripAsync()
        {
            try
            {
                // Loads the last result off the UI thread; ConfigureAwait(true) brings the rest
                // back to it to update the controls.
                var lastDone = await Task.Run(() => lanneren.Services.Config.Configurator.LastDone())
                    .ConfigureAwait(true);
                if (CfgStripText == null || CfgStripBtn == null) return;
                var view = lastDone?.View();
                // A missing run or a non-positive average shows the never-run text, which also
                // keeps the division below from using a zero BeforeAvg.
                if (lastDone == null || view == null || view.BeforeAvg <= 0 || view.AfterAvg <= 0)
                {
                    CfgStripText.Text = lanneren.Core.LangExtension.Get("cfg_home_never");
                    CfgStripBtn.Content = lanneren.Core.LangExtension.Get("cfg_home_run");
                    return;
                }
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                // Gain is a percentage: BeforeAvg 60 and AfterAvg 72 gives (72 - 60) / 60 * 100 =
                // 20.
                double gain = (view.AfterAvg - view.BeforeAvg) / view.BeforeAvg * 100.0;
                var labDate = lastDone.AtUtc.ToLocalTime().ToString("d", culture);
                // Only show a Low-FPS line when the run actually recorded a real one.
                bool haveLow = view.BeforeLow > 0 && view.AfterLow > 0;
                // Below 1.5 percent the run shows as already fine, with no numbers. Above it, the
                // Low-FPS figures appear only when both Low values are positive, which also keeps
                // BeforeLow from being zero in that division.
                CfgStripText.Text = gain < 1.5
                    ? string.Format(culture, lanneren.Core.LangExtension.Get("cfg_home_last_ok"), labDate)
                    : haveLow
                      ? string.Format(culture, lanneren.Core.LangExtension.Get("cfg_home_last_gain_low"),
                            labDate, view.BeforeAvg.ToString("0", culture),
                            view.AfterAvg.ToString("0", culture), Pct(gain, culture),
                            view.BeforeLow.ToString("0", culture), view.AfterLow.ToString("0", culture),
                            Pct((view.AfterLow - view.BeforeLow) / view.BeforeLow * 100.0, culture))
                      : string.Format(culture, lanneren.Core.LangExtension.Get("cfg_home_last_gain"),
                            labDate, view.BeforeAvg.ToString("0", culture),
                            view.AfterAvg.ToString("0", culture), Pct(gain, culture));
                CfgStripBtn.Content = lanneren.Core.LangExtension.Get("cfg_home_open");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>A percentage with its sign and one decimal, e.g. 20 gives "+20.0%".</summary>
        static string Pct(double value, System.Globalization.CultureInfo culture) =>
            value.ToString("+0.0;-0.0;0.0", culture) + "%";
    }
}
