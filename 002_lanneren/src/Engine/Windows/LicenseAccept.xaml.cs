/*
 * Shows the embedded license text in a fixed-size popup window and waits for the user to accept or
 * decline. Accept records the acceptance, raises Finished once and dismisses the window. Decline
 * either ends the process or, when ExitOnDecline is false, only dismisses the window without
 * recording acceptance or raising Finished.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using lanneren.Core.Compat;
using lanneren.Engine.Legal;

namespace lanneren.Engine.Windows;

/// <summary>
/// Post-update reminder: shows the EULA in the app locale and requires
/// an explicit Accept before normal operation resumes after an agreement update.
/// </summary>
public sealed partial class LicenseAccept : AppWindowBase
{
    /// <summary>
    /// Set on the first accept so that Finished is raised at most once, even if the accept path
    /// runs again before the window goes away.
    /// </summary>
    bool _finished;

    /// <summary>When true (post-update gate), Decline exits the process.</summary>
    public bool ExitOnDecline { get; set; } = true;

    public LicenseAccept()
    {
        InitializeComponent();
        UsePopupDialogChrome(true);
        SetTitleBar(TitleBar);
        SetSize(800, 600);
        CenterOnScreen();
        if (AppWindow.Presenter is OverlappedPresenter op)
        {
            op.IsResizable = false;
            op.IsMaximizable = false;
            op.IsMinimizable = false;
        }

        ApplyTaskbarChrome(Properties.Langs.lang.LicenseAgreement_top,
            "Assets/Images/LanneRen-Logo-bubble.ico");
        WindowDwmHelper.TrySetShownInSwitchers(AppWindow, true);

        LoadEmbeddedEula();
        ActivatePainted();
    }

    void LoadEmbeddedEula()
    {
        if (txtLicense is null) return;
        // Falls back to en-GB when the current application is not App, and to en when App reports
        // a null language.
        var lang = Application.Current is App app ? app.language : "en-GB";
        txtLicense.Text = EulaEmbedded.ForLanguage(lang ?? "en");
    }

    void Close_func(object? sender, RoutedEventArgs e)
    {
        if (ExitOnDecline)
        {
            // Ends the whole process with exit code 0.
            Environment.Exit(0);
            return;
        }
        SafeDismiss();
    }

    void Minimize_func(object? sender, RoutedEventArgs e)
    {
        if (AppWindow.Presenter is OverlappedPresenter op) op.Minimize();
    }

    void btnAccept_Click(object sender, RoutedEventArgs e)
    {
        EulaUpdateAccept.Record();
        FinishAccepted();
    }

    void FinishAccepted()
    {
        if (_finished) return;
        _finished = true;
        Finished?.Invoke();
        SafeDismiss();
    }

    /// <summary>Raised after the user accepts.</summary>
    public event Action? Finished;
}
