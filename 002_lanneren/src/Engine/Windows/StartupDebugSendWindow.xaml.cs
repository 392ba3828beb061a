/*
 * A fixed-size popup that asks what to do with a report and collects optional notes. Each button
 * maps to a StartupDebugSendChoice, which Finish stores in Choice, raises through Completed and
 * follows by dismissing the window. The fatalClose flag is set once in the constructor. It swaps
 * the prompt and the cancel label for fatal-mode texts and turns Cancel into CloseWithoutSend.
 */
using System;
using System.Globalization;
using lanneren.Core.Compat;
using Microsoft.UI.Xaml;
using Microsoft.UI.Windowing;

namespace lanneren.Engine.Windows;

public sealed partial class StartupDebugSendWindow : AppWindowBase
{
    private readonly bool _fatalClose;

    public StartupDebugSendChoice Choice { get; private set; }
    public event Action<StartupDebugSendChoice>? Completed;

    /// <summary>
    /// Falls back to an empty string when the box or its text is null, so callers never get null.
    /// </summary>
    public string UserNotes => NotesBox?.Text ?? string.Empty;

    public StartupDebugSendWindow(bool fatalClose = false, string? presetNotes = null)
    {
        _fatalClose = fatalClose;
        InitializeComponent();
        UsePopupDialogChrome(true);
        SetTitleBar(TitleBar);
        SetSize(500, 400);
        CenterOnScreen();
        if (AppWindow.Presenter is OverlappedPresenter p)
        {
            p.IsResizable = false;
            p.IsMaximizable = false;
            p.IsMinimizable = false;
        }

        if (_fatalClose)
        {
            PromptText.Text = T("debug_send_body_fatal");
            BtnCancel.Content = T("debug_send_close");
        }

        // Whitespace-only presets are ignored; others are trimmed, so "  slow start \n" becomes
        // "slow start".
        if (!string.IsNullOrWhiteSpace(presetNotes) && NotesBox != null)
            NotesBox.Text = presetNotes.Trim();
    }

    /// <summary>
    /// Cancel gives CloseWithoutSend in fatal mode and Cancelled otherwise.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) =>
        Finish(_fatalClose ? StartupDebugSendChoice.CloseWithoutSend : StartupDebugSendChoice.Cancelled);

    private void No_Click(object sender, RoutedEventArgs e) => Finish(StartupDebugSendChoice.DontSend);
    private void Send_Click(object sender, RoutedEventArgs e) => Finish(StartupDebugSendChoice.Send);

    private void Finish(StartupDebugSendChoice choice)
    {
        Choice = choice;
        Completed?.Invoke(choice);
        SafeDismiss();
    }

    /// <summary>
    /// Lookup runs in three steps: first the lang resource Culture, then a null culture (which
    /// ResourceManager treats as the current UI culture), and finally the key itself. A missing
    /// entry therefore shows "debug_send_close" rather than null.
    /// </summary>
    private static string T(string key) =>
        Properties.Langs.lang.ResourceManager.GetString(key, Properties.Langs.lang.Culture)
        ?? Properties.Langs.lang.ResourceManager.GetString(key, (CultureInfo?)null)
        ?? key;
}
