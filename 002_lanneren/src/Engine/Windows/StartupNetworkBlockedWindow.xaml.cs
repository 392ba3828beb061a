/*
 * A startup error dialog for a missing network or a login API timeout that offers retry, sending a
 * report, or exiting. The constructor stores the reason kind, sizes the window and keeps it above
 * other windows. It then fills every title, prompt, hint and button text in Polish or English.
 * Each button sets Choice and closes the window. No event is raised, so the caller reads Choice
 * once the window has closed. Closing the window any other way leaves Choice at its default value.
 */
using System;
using lanneren.Core.Compat;
using Microsoft.UI.Xaml;
using Microsoft.UI.Windowing;

namespace lanneren.Engine.Windows;

/// <summary>Błąd przy starcie: brak sieci / timeout API i brak ważnego offline — pytanie o wysłanie raportu (szyfrowanego).</summary>
public sealed partial class StartupNetworkBlockedWindow : AppWindowBase
{
    private readonly string _reasonKind;

    public StartupNetworkBlockedChoice Choice { get; private set; }

    public StartupNetworkBlockedWindow(string reasonKind = "no_network")
    {
        // An explicit null becomes "no_network". Any unrecognised string also gets the no-network
        // wording, since only "api_timeout" is tested.
        _reasonKind = reasonKind ?? "no_network";
        InitializeComponent();
        SetTitleBar(TitleBar);
        SetSize(460, 300);
        CenterOnScreen();
        if (AppWindow.Presenter is OverlappedPresenter p)
        {
            p.IsResizable = false;
            p.IsMaximizable = false;
            // Kept above other windows so the prompt stays in view; minimizing is not disabled
            // here.
            p.IsAlwaysOnTop = true;
        }

        ApplyLocalizedText();
    }

    private void ApplyLocalizedText()
    {
        // Polish is chosen only when App.language equals "pl-PL", ignoring case. A missing App
        // instance, or values such as "pl" or "en-US", give English.
        var app = Application.Current as App;
        bool pl = string.Equals(app?.language, "pl-PL", StringComparison.OrdinalIgnoreCase);
        // A case-insensitive match on "api_timeout" selects the server-timeout prompt; every other
        // value selects the no-internet prompt.
        var isApiFail = string.Equals(_reasonKind, "api_timeout", StringComparison.OrdinalIgnoreCase);

        if (pl)
        {
            TitleText.Text = "LanneRen - Brak połączenia";
            PromptText.Text = isApiFail
                ? "Serwer logowania nie odpowiedział na czas.\nBez ważnego trybu offline nie można dokończyć startu z zapisanym kontem."
                : "Brak internetu przy starcie (autostart zaraz po logowaniu Windows bywa zbyt wczesny).\nBez wcześniej pobranego offline bundle nie można kontynuować logowania.";
            HintText.Text = "Spróbuj ponownie gdy sieć będzie gotowa.\nMożesz też wysłać zaszyfrowany raport startu do deweloperów (tylko przy tym błędzie).";
            BtnRetry.Content = "Spróbuj ponownie";
            BtnSend.Content = "Wyślij raport";
            BtnExit.Content = "Zamknij";
        }
        else
        {
            TitleText.Text = "LanneRen - No connection";
            PromptText.Text = isApiFail
                ? "The login server did not respond in time.\nWithout a valid offline mode we cannot finish startup with a saved account."
                : "No internet at startup (autostart right after Windows logon is often too early).\nWithout a previously saved offline bundle we cannot continue signing in.";
            HintText.Text = "Retry when the network is ready.\nYou can also send an encrypted startup report to the developers (only for this error).";
            BtnRetry.Content = "Try again";
            BtnSend.Content = "Send report";
            BtnExit.Content = "Close";
        }
    }

    /// <summary>
    /// Choice is set before Close so that Closed handlers already see the result.
    /// </summary>
    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        Choice = StartupNetworkBlockedChoice.Retry;
        Close();
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        Choice = StartupNetworkBlockedChoice.SendReport;
        Close();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        Choice = StartupNetworkBlockedChoice.Exit;
        Close();
    }
}
