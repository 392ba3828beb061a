/*
 * Shows an install's progress, can pause it for a yes/no question, and ends with a coloured result
 * message. Background code calls UpdateProgress, AskConfirmAsync and ShowResult; each marshals
 * onto the UI thread with Dispatcher.Invoke. AskConfirmAsync swaps the progress panel for the
 * question panel and returns a task that Yes, No, the close button or closing the window
 * completes. ShowResult reveals the done button.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BlurryControls.Controls;

namespace lanneren;

public partial class MinecraftInstallWindow : BlurryWindow
{
    public MinecraftInstallWindow()
    {
        InitializeComponent();
        Closing += MinecraftInstallWindow_Closing;
    }

    /// <summary>
    /// Replaced by each AskConfirmAsync call; completed with TrySetResult, so a second answer after
    /// the first is ignored.
    /// </summary>
    private TaskCompletionSource<bool>? _confirmTcs;
    /// <summary>
    /// False only while a question is on screen, which lets the Closing handler tell a close during
    /// a question apart.
    /// </summary>
    private bool _allowClose = true;

    private void MinecraftInstallWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing the window while a confirmation is pending counts as clicking 'No'.
        if (!_allowClose && _confirmTcs != null && !_confirmTcs.Task.IsCompleted)
        {
            _confirmTcs.TrySetResult(false);
        }
    }

    private void Border_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if(e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void Minimize_func(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        _allowClose = true;
        // Answers a pending question with No first, so the awaiting caller is not left waiting
        // after the window closes.
        if (_confirmTcs != null && !_confirmTcs.Task.IsCompleted)
            _confirmTcs.TrySetResult(false);
        Close();
    }

    public void UpdateProgress(int percentage, string status)
    {
        Dispatcher.Invoke(() =>
        {
            ShowProgressMode();
            ProgressBar.Value = percentage;
            StatusText.Text = status;
            // Drops the green or yellow colour that ShowResult may have set, so the status text
            // returns to its default colour.
            StatusText.ClearValue(TextBlock.ForegroundProperty);
            DoneCloseButton.Visibility = Visibility.Collapsed;
        });
    }

    public Task<bool> AskConfirmAsync(string title, string message)
    {
        // Created outside the UI callback and returned at once; the caller's await ends only when
        // a button or a close sets its result.
        var tcs = new TaskCompletionSource<bool>();
        Dispatcher.Invoke(() =>
        {
            _confirmTcs = tcs;
            _allowClose = false;
            ConfirmTitle.Text = title ?? string.Empty;
            ConfirmMessage.Text = message ?? string.Empty;
            ProgressPanel.Visibility = Visibility.Collapsed;
            ConfirmPanel.Visibility = Visibility.Visible;
            DoneCloseButton.Visibility = Visibility.Collapsed;
        });
        return tcs.Task;
    }

    public void ShowResult(string message, bool success)
    {
        Dispatcher.Invoke(() =>
        {
            _allowClose = true;
            ShowProgressMode();
            // On failure the bar keeps its last value, showing how far the install got.
            ProgressBar.Value = success ? 100 : ProgressBar.Value;
            StatusText.Text = message ?? string.Empty;
            // Green for success, yellow for failure.
            StatusText.Foreground = success
                ? new SolidColorBrush(Color.FromRgb(0x1E, 0xB3, 0x4A))
                : new SolidColorBrush(Color.FromRgb(0xF9, 0xF2, 0x1F));
            DoneCloseButton.Visibility = Visibility.Visible;
        });
    }

    private void ShowProgressMode()
    {
        ConfirmPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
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
