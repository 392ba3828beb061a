/*
 * A live viewer for startup log lines. The constructor subscribes to StartupDebugLog.LineAdded and
 * unsubscribes on Closed. Each line is queued to the UI thread through UiDispatcher.BeginInvoke,
 * appended to a growing buffer, and the buffer's full text replaces the log box contents. A copy
 * button puts the box text on the clipboard and reports the outcome in a status line.
 */
using System.Text;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml;
using lanneren.Core;
using lanneren.Core.Compat;

namespace lanneren.Engine.Windows;

public sealed partial class StartupDebugWindow : lanneren.Core.Compat.AppWindowBase
{
    /// <summary>
    /// Starts with capacity for 16,384 characters; it grows as needed and is never cleared, so all
    /// received lines are kept.
    /// </summary>
    private readonly StringBuilder _buf = new(16 * 1024);

    public StartupDebugWindow()
    {
        InitializeComponent();
        SetTitleBar(TitleBar);
        SetSize(720, 520);
        CenterOnScreen();
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter p)
        {
            p.PreferredMinimumWidth = 480;
            p.PreferredMinimumHeight = 320;
        }
        Activated += OnActivated;
        StartupDebugLog.LineAdded += OnLogLine;
        // Unsubscribing on Closed stops the static event from keeping the closed window alive and
        // calling into its controls.
        Closed += (_, _) => StartupDebugLog.LineAdded -= OnLogLine;
    }

    private void OnActivated(object sender, WindowActivatedEventArgs e)
    {
    }

    private void OnLogLine(string line)
    {
        // Dispatched rather than run inline because AppendLine updates LogBox, which must happen
        // on the UI thread.
        UiDispatcher.BeginInvoke(() => AppendLine(line));
    }

    public static void EnsureShown()
    {
    }

    private void AppendLine(string line)
    {
        // Empty or null lines are dropped. A newline goes before every line except the first, so
        // "a" then "b" gives "a" + Environment.NewLine + "b", with no trailing newline.
        if (string.IsNullOrEmpty(line)) return;
        if (_buf.Length > 0) _buf.AppendLine();
        _buf.Append(line);
        // The whole buffer is reassigned on every line, so the box always mirrors the buffer.
        LogBox.Text = _buf.ToString();
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Any clipboard exception is caught and shown in the status line instead of propagating.
        try
        {
            var dp = new DataPackage();
            dp.SetText(LogBox.Text);
            Clipboard.SetContent(dp);
            StatusLine.Text = "skopiowano do schowka";
        }
        catch
        {
            StatusLine.Text = "clipboard fail";
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
