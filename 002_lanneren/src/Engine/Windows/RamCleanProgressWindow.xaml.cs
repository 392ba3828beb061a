/*
 * Shows a live RAM-cleaning dialog. ShowReady reads a physical memory snapshot, builds the DIMM
 * bank view from it and starts a 32 ms UI timer that drives the bank's animation. SetStatus,
 * SetLiveRam and MarkFinished can be called from other threads because each goes through
 * UiDispatcher. Callers await WaitUntilDismissedAsync, which completes when the window closes or
 * the close button is clicked, whichever comes first.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core.Compat;
using lanneren.Services;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace lanneren.Engine.Windows
{
    /// <summary>RAM clean progress dialog: live RAM lines, freed amount (-N) shown only when freed &gt; 512 KB.</summary>
    public sealed partial class RamCleanProgressWindow : AppWindowBase
    {
        /// <summary>
        /// 512 * 1024 = 524288 bytes; freed amounts at or below this are treated as nothing freed,
        /// both live and in the final result.
        /// </summary>
        private const long MinReportedFreedBytes = 512 * 1024;

        /// <summary>
        /// Completed with TrySetResult from both the close button and the Closed handler, so the
        /// second completion is a harmless no-op.
        /// </summary>
        private readonly TaskCompletionSource _dismissed = new();
        private RamDimmBank _bank;
        private DispatcherQueueTimer _animTimer;

        public RamCleanProgressWindow()
        {
            InitializeComponent();
            UsePopupDialogChrome(true);
            SetTitleBar(TitleBar);
            SetSize(520, 470);
            CenterOnScreen();
            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
            }
            WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);

            CloseButton.Content = Properties.Langs.lang.RamClean_Close;
            SessionTitle.Text = Properties.Langs.lang.RamClean_WindowTitle;
            StatusText.Text = Properties.Langs.lang.RamClean_Working;

            Activated += (_, e) =>
            {
                if (e.WindowActivationState != WindowActivationState.Deactivated)
                    ForceClientPaint();
            };
            // Closing the window by any route stops the timer and releases awaiters, not just the
            // close button.
            Closed += (_, _) =>
            {
                StopAnim();
                _dismissed.TrySetResult();
            };
        }

        public Task WaitUntilDismissedAsync() => _dismissed.Task;

        public void ShowReady()
        {
            // The bank exists only after ShowReady; until then SetLiveRam updates labels only,
            // since it calls the bank through ?. and Tick is never reached.
            _bank = new RamDimmBank(DimmHost, 44, 152, false);
            var snap = ProSessionTestMetrics.ReadPhysical();
            // Freed is passed as 0 so no "-N" label appears before cleaning reports anything.
            ApplyLabels(snap.UsedBytes, snap.TotalBytes, 0);
            _bank.SnapTo(snap.UsedBytes, snap.TotalBytes);
            StartAnim();
            CenterOnScreen();
            ForceClientPaint();
            ActivatePainted();
            // Repaint once after layout/size settle.
            DispatcherQueue.TryEnqueue(() =>
            {
                ForceClientPaint();
                CenterOnScreen();
            });
        }

        public void SetStatus(string text)
            => UiDispatcher.Invoke(() => StatusText.Text = text ?? "");

        public void SetLiveRam(RamCleanProgress update)
            => UiDispatcher.Invoke(() =>
            {
                ApplyLabels(update.UsedBytes, update.TotalBytes, update.FreedBytes);
                _bank?.SetTarget(update.UsedBytes, update.TotalBytes);
            });

        public void MarkFinished(long freedBytes)
            => UiDispatcher.Invoke(() =>
            {
                SessionTitle.Text = Properties.Langs.lang.RamClean_DoneTitle;
                StatusText.Text = "";
                ResultPanel.Visibility = Visibility.Visible;
                // The comparison is strict: exactly 524288 bytes freed still shows "0 MB" and the
                // "none freed" text.
                if (freedBytes > MinReportedFreedBytes)
                {
                    HeroText.Text = RamCleaner.FormatBytes(freedBytes);
                    CtaText.Text = Properties.Langs.lang.RamClean_Cta;
                    FreedLiveText.Text = "-" + RamCleaner.FormatBytes(freedBytes);
                }
                else
                {
                    HeroText.Text = "0 MB";
                    CtaText.Text = Properties.Langs.lang.RamClean_FreedNone;
                    FreedLiveText.Text = "";
                }
                CloseButton.Visibility = Visibility.Visible;
                CloseButton.IsEnabled = true;
            });

        private void ApplyLabels(long used, long total, long freed)
        {
            if (total > 0)
            {
                // Example: 6 GB used of 16 GB gives 37.5, which Math.Round's default to-even
                // rounding turns into 38; the clamp keeps odd readings within 0..100. When total
                // is 0 or less this block is skipped, so the previous percentage text stays and no
                // division by zero happens.
                int pct = (int)Math.Clamp(Math.Round(used * 100.0 / total), 0, 100);
                OccupiedText.Text = string.Format(Properties.Langs.lang.RamClean_OccupiedPct, pct);
                UsedText.Text = string.Format(Properties.Langs.lang.RamClean_UsedOf,
                    RamCleaner.FormatGb(used), RamCleaner.FormatGb(total));
            }
            // Recomputed on every update, so a smaller later freed value can clear the label
            // again.
            FreedLiveText.Text = freed > MinReportedFreedBytes
                ? "-" + RamCleaner.FormatBytes(freed)
                : "";
        }

        private void StartAnim()
        {
            // Stopping first keeps a repeated ShowReady from leaving an earlier timer still
            // ticking.
            StopAnim();
            _animTimer = DispatcherQueue.CreateTimer();
            _animTimer.Interval = TimeSpan.FromMilliseconds(32);
            _animTimer.Tick += (_, _) => _bank?.Tick();
            _animTimer.Start();
        }

        private void StopAnim()
        {
            if (_animTimer is null) return;
            _animTimer.Stop();
            _animTimer = null;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Completes the task before dismissing, so the Closed handler that follows finds it
            // already set.
            StopAnim();
            _dismissed.TrySetResult();
            SafeDismiss();
        }
    }
}
