/*
 * A fixed-size dialog that takes a primary and a secondary DNS address and hands them, trimmed, to
 * OptimizePC.TryApplyManualDns. The caller can fill the boxes with SetInitialValues before showing
 * it, then read DialogResult and AppliedDns after it closes. If applying fails, the window stays
 * open and shows the returned error message.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core.Compat;
using lanneren.Properties.Langs;
using System;
using Windows.System;
using Windows.UI;

namespace lanneren.Engine.Windows;

public sealed partial class DnsManualWindow : AppWindowBase
{
    public string? AppliedDns { get; private set; }
    /// <summary>
    /// Null when the window is closed other than by Cancel or a successful Apply, for example from
    /// the title bar.
    /// </summary>
    public bool? DialogResult { get; private set; }

    public DnsManualWindow()
    {
        InitializeComponent();
        SetTitleBar(TitleBar);
        SetSize(420, 320);
        CenterOnScreen();

        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            presenter.IsResizable = false;
            presenter.IsMaximizable = false;
        }

        Activated += (_, _) => PrimaryDnsTextBox.Focus(FocusState.Programmatic);
    }

    public void SetInitialValues(string primary, string secondary)
    {
        PrimaryDnsTextBox.Text = primary ?? string.Empty;
        SecondaryDnsTextBox.Text = secondary ?? string.Empty;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        var optimizer = new OptimizePC();
        var primary = PrimaryDnsTextBox.Text?.Trim() ?? string.Empty;
        var secondary = SecondaryDnsTextBox.Text?.Trim() ?? string.Empty;

        if (optimizer.TryApplyManualDns(primary, secondary, out var appliedDns, out var errorMessage))
        {
            AppliedDns = appliedDns;
            ErrorText.Text = string.Empty;
            DialogResult = true;
            Close();
            return;
        }

        // Failure leaves DialogResult untouched and the dialog open, so the user can correct the
        // input and retry.
        ErrorText.Text = errorMessage;
    }
}
