using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Models;

namespace lanneren.Engine.Windows;

/// <summary>
/// Dialog that offers to install the PawnIO driver and then runs the PawnIO setup
/// installer, reporting progress while it runs.
/// </summary>
public sealed partial class PawnIoInstallWindow : AppWindowBase
{
    /// <summary>
    /// Set once by Finish; later Finish calls (window Closed, repeated clicks) only dismiss the
    /// window, so Completed fires exactly once.
    /// </summary>
    private bool _finished;
    private bool _busy;
    private PawnIoInstallOutcome _outcome;
    private System.Threading.CancellationTokenSource? _cts;

    public event Action<PawnIoInstallOutcome>? Completed;

    public PawnIoInstallWindow(string why)
    {
        InitializeComponent();
        UsePopupChromeBelowOthers(false);
        SetTitleBar(TitleBar);
        SetSize(520, 430);
        CenterOnScreen();
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter op)
        {
            op.IsResizable = false;
            op.IsMaximizable = false;
        }
        WhyText.Text = why ?? "";
        // Closing the window any other way reports Cancelled; if Finish already ran, this does
        // nothing.
        Closed += (_, _) => Finish(PawnIoInstallOutcome.Cancelled);
        ActivatePainted();
    }

    /// <summary>
    /// Shows the dialog (marshalled to the UI thread when needed) and awaits the user's
    /// choice.
    /// </summary>
    public static Task<PawnIoInstallOutcome> ShowAsync(string why)
    {
        if (UiDispatcher.CheckAccess())
            return ShowCoreAsync(why);
        // RunContinuationsAsynchronously keeps the caller's continuation from running inline on
        // the UI thread when the result is set.
        var hop = new TaskCompletionSource<PawnIoInstallOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        UiDispatcher.BeginInvoke(() =>
        {
            _ = HopAsync(why, hop);
        });
        return hop.Task;

        static async Task HopAsync(string why, TaskCompletionSource<PawnIoInstallOutcome> hop)
        {
            try { hop.TrySetResult(await ShowCoreAsync(why).ConfigureAwait(true)); }
            catch (Exception ex) { hop.TrySetException(ex); }
        }
    }

    private static Task<PawnIoInstallOutcome> ShowCoreAsync(string why)
    {
        var closed = new TaskCompletionSource<PawnIoInstallOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        var win = new PawnIoInstallWindow(why);
        // The task only completes when Finish raises Completed, so every exit path must go through
        // Finish.
        win.Completed += result => closed.TrySetResult(result);
        return closed.Task;
    }

    /// <summary>Opens the PawnIO project page instead of running the installer.</summary>
    private void Manual_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            new Functions().OpenBrowserSafe("https://github.com/namazso/PawnIO", TrayUrlBrowserMode.ReuseTab, owner: null);
        }
        catch { }
    }

    private void Later_Click(object sender, RoutedEventArgs e)
    {
        // While setup runs, Later and the close button cancel the setup instead of closing; the
        // catch for OperationCanceledException then re-enables the dialog.
        if (_busy)
        {
            try { _cts?.Cancel(); } catch { }
            return;
        }
        Finish(PawnIoInstallOutcome.Cancelled);
    }

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        SetBusyUi(true, LangExtension.Get("PawnIO_Downloading"));
        _cts = new System.Threading.CancellationTokenSource();
        try
        {
            // Progress callbacks may arrive off the UI thread, so each status update is queued to
            // the dispatcher before touching controls.
            var outcome = await PawnIoInstaller.RunSetupAsync(_cts.Token, s =>
                DispatcherQueue.TryEnqueue(() => SetBusyUi(true, s))).ConfigureAwait(true);
            Finish(outcome);
        }
        catch (OperationCanceledException)
        {
            SetBusyUi(false, "");
            _busy = false;
        }
        catch (Exception ex)
        {
            SetBusyUi(false, "");
            _busy = false;
            new OptimizeMessageWindow(
                string.Format(LangExtension.Get("PawnIO_DownloadFailed_Error"), ex.Message, "https://github.com/namazso/PawnIO.Setup/releases/latest/download/PawnIO_setup.exe"),
                LangExtension.Get("PawnIO_Title")).ActivatePainted();
            // The error window is shown before Finish, which closes this one, so the message
            // outlives the dialog.
            Finish(PawnIoInstallOutcome.Failed);
        }
    }

    private void SetBusyUi(bool busy, string status)
    {
        LaterButton.IsEnabled = !busy;
        InstallButton.IsEnabled = !busy;
        CloseBtn.IsEnabled = !busy;
        // The status row stays visible after work ends if a status text remains.
        ProgressHost.Visibility = busy || !string.IsNullOrWhiteSpace(status) ? Visibility.Visible : Visibility.Collapsed;
        ProgressRing.IsActive = busy;
        StatusText.Text = status ?? "";
    }

    private void Finish(PawnIoInstallOutcome outcome)
    {
        // After a Restarting outcome, Later and the close button close the window.
        if (_finished) { SafeDismiss(); return; }
        _finished = true;
        _outcome = outcome;
        Completed?.Invoke(_outcome);
        // A Restarting outcome leaves the window open on its restart note, with the spinner
        // stopped and Later and the close button enabled again.
        if (outcome != PawnIoInstallOutcome.Restarting)
            SafeDismiss();
        else
        {
            _busy = false;
            SetBusyUi(false, StatusText.Text);
            InstallButton.IsEnabled = false;
        }
    }
}
