/*
 * Keeps this view's local copy of the optimization settings and runs a collapsible CPU core
 * details panel. PullFromApp reads the running App and copies its license check and each option
 * into private fields, using defaults when a delay is not positive or a level is null. The details
 * button flips the panel's visibility, then SyncCoreDetailsLabel rebuilds the localized label and
 * the chevron glyph from that visibility. Loaded runs the same sync, so the label matches the
 * panel's starting state.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;

namespace lanneren.Views
{
    public sealed partial class OptimizeProV : UserControl
    {
        /// <summary>
        /// Holds the result of HasProCatalogAccess and is refreshed on every PullFromApp call.
        /// </summary>
        private bool _isProLicense;

        private bool _optimizePro;
        private bool _explorerExe;
        private bool _delay10Sec;
        private bool _suspendListOnOff;
        private bool _killListOnOff;
        private bool _customDetectListPro;
        private bool _excludesListOnOff;
        private bool _autostartOptimizePro;
        private bool _syncingProToggles;
        private bool _proSettingsReady;
        private bool _criticalButtonOnOff;
        private bool _affinityProOnOff;
        private bool _explorerMaskOnOff;
        private bool _testOptimizeProBtnShow;
        private bool _proSessionStatsToast;
        private bool _ramUsageBackground;
        private bool _kernelTimerHighFreqOnOff;
        private bool _focusAssistProOnOff;
        private bool _gamePriorityProOnOff;
        private bool _mmcssGamesProOnOff;
        private bool _cpuMinProOnOff;
        private bool _standbyProOnOff;
        private bool _kernelTimerSkipListOnOff;

        private bool _cpuCoresUiReady;

        private bool _coreLockRevert;

        private bool _entered;
        private Microsoft.UI.Xaml.Media.Animation.Storyboard _enterStoryboard;

        private Microsoft.UI.Xaml.DispatcherTimer _cpuSaveDebounceTimer;

        private bool _isTestRunning;

        private bool _proProfileComboSuppress;

        private bool _overlaysReady;

        private bool _proRunBusy;

        private void ProCoreDetails_Loaded(object sender, RoutedEventArgs e) => SyncCoreDetailsLabel();

        private void ProCoreDetails_Click(object sender, RoutedEventArgs e)
        {
            // The panel may not exist yet, so the click does nothing rather than throwing.
            if (CpuCorePanelHost == null) return;
            // Anything other than Visible is treated as closed and becomes Visible.
            CpuCorePanelHost.Visibility = CpuCorePanelHost.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;
            // Runs after the toggle so the label describes the new state, not the old one.
            SyncCoreDetailsLabel();
        }

        private void SyncCoreDetailsLabel()
        {
            // All three elements are needed; if any is null the label and glyph keep their current
            // values.
            if (ProCoreDetailsText == null || ProCoreDetailsChevron == null || CpuCorePanelHost == null) return;
            bool open = CpuCorePanelHost.Visibility == Visibility.Visible;
            // An open panel shows the "pro_cores_hide" text and a closed one shows
            // "pro_cores_show", so the label names the action the next click will take.
            ProCoreDetailsText.Text = LangExtension.Get(open ? "pro_cores_hide" : "pro_cores_show", null);
            ProCoreDetailsChevron.Glyph = open ? "\uE70E" : "\uE70D";
        }

        /// <summary>
        /// This is null when Application.Current is not an App, which PullFromApp treats as nothing
        /// to read.
        /// </summary>
        private static App AppCurrent => Application.Current as App;

        private void PullFromApp()
        {
            var app = AppCurrent;
            // With no App, every field keeps the value it already had.
            if (app == null) return;
            _isProLicense = app.HasProCatalogAccess();

            _optimizePro = app.optimizePro;
            _explorerExe = app.explorer_exe;
            _delay10Sec = app.delay_10_sec;
            // Stored delays that are zero or negative fall back to a default. For example, a
            // delay_time_ms of 0 or -5 gives 2000, while 1500 stays 1500. The idle delay falls
            // back to 5000 in the same way.
            _delayTimeMs = app.delay_time_ms > 0 ? app.delay_time_ms : 2000;
            _delayIdleMs = app.delay_idle_time_ms > 0 ? app.delay_idle_time_ms : 5000;
            _suspendListOnOff = app.suspend_list_onoff;
            _killListOnOff = app.kill_list_onoff;
            _killRelaunchAskToast = app.KillRelaunchAskToast;
            _apiSuspendListOnOff = app.ApiSuspendListOnOff;
            _apiKillListOnOff = app.ApiKillListOnOff;
            _apiExcludeListOnOff = app.ApiExcludeListOnOff;
            _customDetectListPro = app.CustomDetectListPro;
            _excludesListOnOff = app.excludes_list_onoff;
            _autostartOptimizePro = app.autostartoptimizepro;
            _criticalButtonOnOff = app.CriticalButtonOnOff;
            _affinityProOnOff = app.AfinityProOnOff;
            _explorerMaskOnOff = app.optimize_pro_explorer_mask;
            _testOptimizeProBtnShow = app.Test_Optimize_Probtn_show;
            _proSessionStatsToast = app.ProSessionStatsToast;
            _ramUsageBackground = app.Ram_ussage_background_pro;
            _kernelTimerHighFreqOnOff = app.KernelTimer_High_Freq_onoff;
            _focusAssistProOnOff = app.FocusAssist_pro_onoff;
            _gamePriorityProOnOff = app.GamePriority_pro_onoff;
            // A null level falls back to "AboveNormal" here and to "Balanced" for MMCSS, and any
            // non-null value is kept as stored.
            _gamePriorityLevel = app.GamePriority_pro_level ?? "AboveNormal";
            _mmcssGamesProOnOff = app.MmcssGames_pro_onoff;
            _mmcssLevel = app.MmcssGames_pro_level ?? "Balanced";
            _cpuMinProOnOff = app.CpuMinState_pro_onoff;
            _standbyProOnOff = app.StandbyPurge_pro_onoff;
            _kernelTimerSkipListOnOff = app.KernelTimer_SkipList_onoff;
        }

    }
}
