using System;
using System.Collections.Generic;
using System.Management;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using lanneren.SolvoVia;
using lanneren.Core;
using lanneren.Engine.Elements;
using lanneren.Engine.Tweaks;
using lanneren.Engine.Windows;
using lanneren.hwmonitor;
using lanneren.Services;
using MessageBox = System.Windows.MessageBox;
using settings = lanneren.Core.settings;

namespace lanneren.SolvoVia.View
{
    public partial class OptimizeProV : UserControl, IDisposable, ITabUiCancellable, ITrayRestorable
    {
        private List<ToggleButton> _affinityProgramToggleButtons = new List<ToggleButton>(); // ✅ Store toggle buttons
        private bool skipUIchanges = false;

        /// <summary>
        /// Each click opens a new, separate window.
        /// </summary>
        private void BtnAffinityExcluded_Click(object sender, RoutedEventArgs e)
        {
            // ✅ Create and open the new Affinity Exclusion Window
            AffinityExcludesWindow excludeWindow = new AffinityExcludesWindow();
            excludeWindow.Show();
        }

        public void OptimizeProV_Loaded(object sender, RoutedEventArgs e)
        {
            // -----------------------------
            // ✅ Apply Session Progress UI + restore session percentage + subscribe once
            // -----------------------------
            ApplySessionProgressUi();

            App appp = (App)System.Windows.Application.Current;

            // Restore session percentage immediately (source of truth)
            CleanProcessOverlayController.Instance.PercentSession = appp._mobileServer.GetSessionProgressPercent();

            // Ensure single subscription (avoids double events on tab reload)
            appp._mobileServer.SessionProgressChanged -= OnSessionProgressChanged;
            appp._mobileServer.SessionProgressChanged += OnSessionProgressChanged;

            // -----------------------------

            skipUIchanges = true;

            // The flag is cleared in finally so a failure while setting visibility cannot leave
            // later UI change handling suppressed.
            try
            {
                // ✅ Apply Test button visibility
                test_pro.Visibility = Test_Optimize_Pro_btn_show ? Visibility.Visible : Visibility.Collapsed;
            }
            finally
            {
                skipUIchanges = false;
            }

            // -----------------------------
            StatusOptimizeCheckAndUpdateStyle();

            // ✅ Always ensure blocking overlay exists after tab swap,
            // and re-sync PercentSession so it doesn't restart at 0.
            try
            {
                // Attach is repeated on every load because a tab swap can leave the controller
                // pointing at overlay elements from an earlier instance.
                CleanProcessOverlayController.Instance.AttachOverlay(
                    _sessionOverlay,
                    _sessionOverlayText,
                    _sessionOverlayProgress,
                    RootGridBindTarget()
                );

                App appOv = (App)System.Windows.Application.Current;
                // Percent is re-read after attaching, so the overlay shows the server's current
                // session progress instead of starting over at 0.
                CleanProcessOverlayController.Instance.PercentSession = appOv._mobileServer.GetSessionProgressPercent();
            }
            catch
            {
                // non-critical safety net
            }

            // -----------------------------

            // ✅ App.pro_optimize_cur_exe is the single source of truth (set by App on select/launch).
            App.ClearStaleProAppliedHintIfNotSelected();
            SyncActiveEditProfileFromApp();
        }

        /// <summary>
        /// Returns the named RootGrid when the Border/Page content chain holds one, otherwise the
        /// control itself; the casts throw if Content is not that chain.
        /// </summary>
        public FrameworkElement RootGridBindTarget()
        {
            // Resolve the real content panel inside <Page> and <Border>
            if (((Page)((Border)this.Content).Child).FindName("RootGrid") is FrameworkElement fe)
                _winBindTarget = fe;

            // Keeps an earlier target or falls back to this control, so callers never get null.
            _winBindTarget ??= this; // hard fallback

            return _winBindTarget;
        }
    }
}
