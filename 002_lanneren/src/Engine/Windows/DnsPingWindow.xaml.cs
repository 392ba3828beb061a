/*
 * Window that lists DNS ping results and holds the scan, manual-entry and reset controls.
 * Search-and-change passes the window itself and the displayed current DNS to
 * OptimizePC.RunDnsSpeedTestAsync. The public methods let a caller open a scan, add rows, report
 * progress, mark the best server, show a final status and close the scan. The _isScanning flag is
 * raised by BeginScan and lowered by EndScan, and while it is up the three action handlers return
 * at once. Cancellation goes through _scanCts, whose token is exposed as ScanToken and is
 * cancelled by the cancel button or by closing the window.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Models;
using lanneren.Properties.Langs;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;
using Windows.UI;

namespace lanneren.Engine.Windows;

public sealed partial class DnsPingWindow : lanneren.Core.Compat.AppWindowBase
{
    private bool _isScanning;
    private CancellationTokenSource? _scanCts;

    /// <summary>
    /// None until the first BeginScan. Each BeginScan swaps in a new source, so a token read before
    /// a rescan belongs to the old, cancelled source.
    /// </summary>
    public CancellationToken ScanToken => _scanCts?.Token ?? CancellationToken.None;

    public ObservableCollection<DnsPingResult> PingResults { get; } = new();

    public DnsPingWindow()
    {
        InitializeComponent();
        UsePopupDialogChrome(true);
        SetTitleBar(TitleBar);
        SetSize(600, 580);
        CenterOnScreen();

        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            presenter.IsMaximizable = false;
        }

        DnsListView.ItemsSource = PingResults;

        // Closing the window cancels any scan that is watching ScanToken, and the empty catch
        // discards any exception from Cancel.
        Closed += (_, _) =>
        {
            try { _scanCts?.Cancel(); } catch { }
        };
    }

    public void AddPingResult(DnsPingResult result)
    {
        PingResults.Add(result);
    }

    public void SetCurrentDns(string dns)
    {
        CurrentDnsText.Text = string.IsNullOrWhiteSpace(dns) ? "-" : dns;
    }

    public void SetProgress(int current, int total)
    {
        // A zero or negative total is ignored, which also avoids dividing by zero. For example,
        // current 3 and total 7 give 42.857, shown as 43%.
        if (total <= 0) return;
        var value = (int)Math.Round(100.0 * current / total);
        ScanProgressBar.Maximum = 100.0;
        ScanProgressBar.Value = value;
        ProgressCountText.Text = $"{value}%";
    }

    public void BeginScan()
    {
        _isScanning = true;
        // The previous source is cancelled before it is replaced, so a scan still holding its
        // token sees the cancellation.
        try { _scanCts?.Cancel(); } catch { }
        _scanCts = new CancellationTokenSource();
        PingResults.Clear();
        CompletionStatusText.Text = string.Empty;
        ProgressStatusText.Text = lang.DnsPing_Scanning;
        ScanProgressBar.Value = 0;
        ProgressCountText.Text = "0%";
        SetActionButtonsEnabled(false);
        if (CancelScanButton != null) CancelScanButton.Visibility = Visibility.Visible;
    }

    public void EndScan()
    {
        _isScanning = false;
        SetActionButtonsEnabled(true);
        if (CancelScanButton != null) CancelScanButton.Visibility = Visibility.Collapsed;
    }

    public void RequestCancelScan()
    {
        try { _scanCts?.Cancel(); } catch { }
    }

    /// <summary>
    /// Names are compared case-insensitively, and every non-matching row is cleared. If no row
    /// matches, all flags end false and nothing is scrolled.
    /// </summary>
    public void MarkBestResult(string dnsServer)
    {
        foreach (var result in PingResults)
            result.IsBest = string.Equals(result.DnsServer, dnsServer, StringComparison.OrdinalIgnoreCase);

        var best = PingResults.FirstOrDefault(r => r.IsBest);
        if (best != null)
        {
            DnsListView.ScrollIntoView(best);
        }
    }

    public void SetCompletionStatus(string message, bool success)
    {
        CompletionStatusText.Text = message ?? string.Empty;
        CompletionStatusText.Foreground = success
            ? new Microsoft.UI.Xaml.Media.SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 0x7D, 0xCE, 0xA0))
            : new Microsoft.UI.Xaml.Media.SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 0xE0, 0x7A, 0x7A));

        // A cancellation is recognised only when the message equals lang.DnsPing_Cancelled
        // exactly. Any other unsuccessful message shows the scan-failed status. The bar is set to
        // 100% in every case.
        var cancelled = string.Equals(message, lang.DnsPing_Cancelled, StringComparison.Ordinal);
        ProgressStatusText.Text = success
            ? lang.DnsPing_Complete
            : (cancelled ? lang.DnsPing_Cancel : lang.DnsPing_ScanFailed);
        ScanProgressBar.Value = 100;
        ProgressCountText.Text = "100%";
    }

    private void SetActionButtonsEnabled(bool enabled)
    {
        SearchAndChangeButton.IsEnabled = enabled;
        ManualDnsButton.IsEnabled = enabled;
    }

    private void Minimize_func(object sender, RoutedEventArgs e)
    {
        if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
        {
            presenter.Minimize();
        }
    }

    private void Exit_func(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void CancelScan_Click(object sender, RoutedEventArgs e)
    {
        RequestCancelScan();
    }

    private void SearchAndChange_Click(object sender, RoutedEventArgs e)
    {
        if (_isScanning) return;

        var optimizePc = new OptimizePC();
        // The returned task is discarded, so the click handler returns immediately while the test
        // runs.
        _ = optimizePc.RunDnsSpeedTestAsync(this, GetDNSDisplay());
    }

    private async void ManualDns_Click(object sender, RoutedEventArgs e)
    {
        if (_isScanning)
        {
            return;
        }

        var optimizePc = new OptimizePC();
        optimizePc.GetCurrentDnsServers(out var primary, out var secondary);

        var manualWindow = new DnsManualWindow();
        manualWindow.SetInitialValues(primary, secondary);
        // The TaskCompletionSource turns the dialog's Closed event into something awaitable. It
        // yields true only when DialogResult is true, and ConfigureAwait(true) resumes on the UI
        // context before SetCurrentDns updates the text.
        var tcs = new TaskCompletionSource<bool>();
        manualWindow.Closed += (_, _) => tcs.TrySetResult(manualWindow.DialogResult == true);
        manualWindow.ActivatePainted();

        var result = await tcs.Task.ConfigureAwait(true);

        if (result && !string.IsNullOrWhiteSpace(manualWindow.AppliedDns))
        {
            SetCurrentDns(manualWindow.AppliedDns);
        }
    }

    private void ResetDns_Click(object sender, RoutedEventArgs e)
    {
        if (_isScanning)
        {
            return;
        }

        var optimizePc = new OptimizePC();
        // The line shows what the adapters use after the reset (the DHCP servers), as the Tools
        // page's reset does.
        SetCurrentDns(optimizePc.DNSOptimize("reset"));
        // After a reset, no earlier result is marked as best any more.
        foreach (var item in PingResults)
            item.IsBest = false;

        SetCompletionStatus(lang.DnsPing_ResetDone, true);
    }

    private string GetDNSDisplay()
    {
        // The "-" placeholder set by SetCurrentDns is turned back into an empty string before
        // being passed on.
        var text = CurrentDnsText.Text;
        if (!string.IsNullOrWhiteSpace(text) && text != "-")
        {
            return text;
        }

        return string.Empty;
    }
}
