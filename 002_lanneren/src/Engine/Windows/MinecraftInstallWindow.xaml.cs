/*
 * Small fixed-size popup that reports install progress, asks a yes/no question, and shows a final
 * result by switching between a progress panel and a confirm panel. ShowProgress updates and
 * activates it, UpdateProgress reports later steps, AskConfirmAsync returns a task to await for an
 * answer, and ShowResult ends the run. The pending question is held in _confirmTcs. Yes, No, the
 * close button or closing the window completes it. _allowClose is false only while a question is
 * open.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows;

public sealed partial class MinecraftInstallWindow : AppWindowBase
{
    /// <summary>
    /// TrySetResult ignores any later answers, so the first of Yes, No or a close decides the
    /// result.
    /// </summary>
    private TaskCompletionSource<bool>? _confirmTcs;
    private bool _allowClose = true;

    public MinecraftInstallWindow()
    {
        this.InitializeComponent();
        UsePopupChromeBelowOthers(true);

        SetTitleBar(TitleBar);
        SetSize(360, 200);
        CenterOnScreen();

        if (AppWindow.Presenter is OverlappedPresenter pres)
        {
            pres.IsResizable = false;
            pres.IsMaximizable = false;
            pres.IsMinimizable = false;
        }
        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);

        AppWindow.Closing += (_, args) =>
        {
            // Closing while a question is open answers it false, so an awaiting caller is not left
            // hanging. The close itself is not cancelled.
            if (!_allowClose && _confirmTcs is not null && !_confirmTcs.Task.IsCompleted)
                _confirmTcs.TrySetResult(false);
        };

        Activated += (_, e) =>
        {
            if (e.WindowActivationState != WindowActivationState.Deactivated)
                ForceClientPaint();
        };
    }

    public void SetTopmost(bool topmost) => WindowDwmHelper.SetTopmost(this, topmost);

    public void ShowProgress(int percentage, string status)
    {
        UpdateProgress(percentage, status);
        CenterOnScreen();
        ForceClientPaint();
        ActivatePainted();
        // Queues a second paint and centering to run later on the dispatcher, after this call
        // returns.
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
            ShowProgressMode();
            ProgressBar.Value = percentage;
            StatusText.Text = status;
            // Removes the success or failure colour ShowResult may have set, restoring the default
            // foreground.
            StatusText.ClearValue(TextBlock.ForegroundProperty);
            DoneCloseButton.Visibility = Visibility.Collapsed;
        });
    }

    public Task<bool> AskConfirmAsync(string title, string message)
    {
        var tcs = new TaskCompletionSource<bool>();
        UiDispatcher.Invoke(() =>
        {
            _confirmTcs = tcs;
            _allowClose = false;
            ConfirmTitle.Text = title ?? string.Empty;
            ConfirmMessage.Text = message ?? string.Empty;
            ProgressPanel.Visibility = Visibility.Collapsed;
            ConfirmPanel.Visibility = Visibility.Visible;
            DoneCloseButton.Visibility = Visibility.Collapsed;
            ForceClientPaint();
        });
        // The task is returned at once. The caller resumes only when a button or a window close
        // completes it.
        return tcs.Task;
    }

    public void ShowResult(string message, bool success)
    {
        UiDispatcher.Invoke(() =>
        {
            _allowClose = true;
            ShowProgressMode();
            // On failure the bar stays where the last update left it.
            ProgressBar.Value = success ? 100 : ProgressBar.Value;
            StatusText.Text = message ?? string.Empty;
            StatusText.Foreground = success
                ? new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 30, 179, 74))
                : new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 249, 242, 31));
            DoneCloseButton.Visibility = Visibility.Visible;
            ForceClientPaint();
        });
    }

    private void ShowProgressMode()
    {
        ConfirmPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        _allowClose = true;
        // Answers a still-pending question as no before closing, matching what the Closing handler
        // does.
        if (_confirmTcs is not null && !_confirmTcs.Task.IsCompleted)
            _confirmTcs.TrySetResult(false);
        Close();
    }

    private void Yes_Click(object sender, RoutedEventArgs e)
    {
        ShowProgressMode();
        _allowClose = true;
        _confirmTcs?.TrySetResult(true);
    }

    private void No_Click(object sender, RoutedEventArgs e)
    {
        ShowProgressMode();
        _allowClose = true;
        _confirmTcs?.TrySetResult(false);
    }
}
