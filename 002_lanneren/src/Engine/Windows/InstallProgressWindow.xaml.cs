/*
 * Shows a small fixed-size popup holding a progress bar and a status line. ShowProgress sets the
 * values, centers the window, paints it and activates it. It then queues a second paint and
 * recentering on the window's DispatcherQueue, which run after the current dispatcher work.
 * UpdateProgress only changes the two values, and it sends the assignments through
 * UiDispatcher.Invoke.
 */
using lanneren.Core.Compat;

using Microsoft.UI.Windowing;

namespace lanneren.Engine.Windows
{
    public sealed partial class InstallProgressWindow : AppWindowBase
    {
        public InstallProgressWindow()
        {
            InitializeComponent();

            UsePopupChromeBelowOthers(true);

            SetTitleBar(TitleBar);
            SetSize(300, 160);
            CenterOnScreen();

            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
            }

            WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
            // Repaints the client area on each activation except deactivation.
            Activated += (_, e) =>
            {
                if (e.WindowActivationState != Microsoft.UI.Xaml.WindowActivationState.Deactivated)
                    ForceClientPaint();
            };

        }

        public void ShowProgress(int percentage, string status)
        {
            UpdateProgress(percentage, status);

            CenterOnScreen();
            ForceClientPaint();
            ActivatePainted();

            // The queued pass repeats the paint and centering after activation, once the
            // dispatcher gets to it.
            DispatcherQueue.TryEnqueue(() =>
            {
                ForceClientPaint();
                CenterOnScreen();
            });
        }

        public void UpdateProgress(int percentage, string status)
        {
            UiDispatcher.Invoke(() =>
            {
                // The percentage is assigned to the bar as given, with no clamping done here.
                ProgressBar.Value = percentage;
                StatusText.Text = status;
            });
        }
    }
}
