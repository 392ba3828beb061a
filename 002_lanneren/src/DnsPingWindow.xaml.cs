/*
 * Hosts a DNS speed test and reports it in a bound list. StartDnsTest passes this window and the
 * current DNS display to OptimizePC.RunDnsSpeedTestAsync. BeginScan, AddResult, UpdateProgress,
 * ShowScanResult and EndScan are public members for reporting a scan into PingResults, which is
 * exposed through the DataContext. Two other buttons change the DNS directly, either through
 * DNSOptimize or through the manual dialog. Each then updates the current DNS label and clears
 * every best mark. The _isScanning flag blocks all three actions while a scan runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using lanneren.Engine;
using lanneren.Engine.Scale;
using lanneren.Models;
using BlurryControls.Controls;
using System.Windows.Input;
using System.Threading;
using System.Globalization;

namespace lanneren
{
    public partial class DnsPingWindow : BlurryWindow
    {
        private readonly OptimizePC _optimizePc;
        /// <summary>
        /// Only BeginScan and EndScan change this flag. If EndScan is never reached after
        /// BeginScan, the three action handlers keep returning early and both action buttons stay
        /// disabled.
        /// </summary>
        private bool _isScanning;

        public ObservableCollection<DnsPingResult> PingResults { get; }

        public DnsPingWindow()
        {
            _optimizePc = new OptimizePC();

            string language = ((App)Application.Current).language;
            if (!string.IsNullOrEmpty(language))
            {
                CultureInfo culture = new CultureInfo(language);
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
            }

            // The collection exists before InitializeComponent, and DataContext is set afterwards,
            // so bindings to PingResults resolve to this instance.
            PingResults = new ObservableCollection<DnsPingResult>();
            InitializeComponent();
            DataContext = this;
        }

        public void AddResult(DnsPingResult result)
        {
            PingResults.Add(result);
        }

        private async void StartDnsTest_Click(object sender, RoutedEventArgs e)
        {
            if (_isScanning) return;
            
            // The label text is converted by GetDNSDisplay before being passed, so the placeholder
            // "Auto" never reaches the test.
            await _optimizePc.RunDnsSpeedTestAsync(this, GetDNSDisplay());
        }

        private string GetDNSDisplay()
        {
            string current = CurrentDnsText.Text;
            if (string.IsNullOrWhiteSpace(current) || current == "Auto") return string.Empty;
            return current;
        }

        private void SearchAndChange_Click(object sender, RoutedEventArgs e)
        {
            if (_isScanning) return;

            // DNSOptimize is called with "Auto". A blank result or the literal "Error" ends the
            // handler with no label change and no status message.
            string databaseDns = _optimizePc.DNSOptimize("Auto");
            
            if (string.IsNullOrWhiteSpace(databaseDns) || databaseDns == "Error") return;

            SetCurrentDns(databaseDns);
            // Earlier best marks are cleared because they no longer describe the DNS now in use.
            foreach (DnsPingResult result in PingResults)
                result.IsBest = false;

            SetCompletionStatus(Properties.Langs.lang.DnsPing_ResetDone, true);
        }

        private void ManualDns_Click(object sender, RoutedEventArgs e)
        {
            if (_isScanning) return;

            string manualDns = _optimizePc.ShowManualDnsDialog(this);
            
            // A blank return from the dialog leaves the label, the marks and the status untouched.
            if (string.IsNullOrWhiteSpace(manualDns)) return;

            SetCurrentDns(manualDns);
            foreach (DnsPingResult result in PingResults)
                result.IsBest = false;

            SetCompletionStatus(string.Format(Properties.Langs.lang.DnsManual_Applied, manualDns), true);
        }

        private void SetCurrentDns(string display)
        {
            CurrentDnsText.Text = string.IsNullOrWhiteSpace(display) ? "Auto" : display;
        }

        private void SetActionButtonsEnabled(bool enabled)
        {
            SearchAndChangeButton.IsEnabled = enabled;
            ManualDnsButton.IsEnabled = enabled;
        }

        // =========================================================================
        //  UI CONTROLS
        // =========================================================================
        public void UpdateProgress(int current, int total)
        {
            // The ratio is rounded to a whole percent with Math.Round's default banker's rounding.
            // For example, 1 of 3 gives 33, and 1 of 8 gives 12.5, which rounds to 12. A total of
            // zero or less shows 0 instead of dividing. The maximum is reset to 100 on each call
            // to match this scale.
            double percent = total > 0 ? Math.Round(current * 100.0 / total) : 0;
            ScanProgressBar.Maximum = 100;
            ScanProgressBar.Value = percent;
            ProgressCountText.Text = $"{percent}%";
        }

        public void BeginScan()
        {
            _isScanning = true;
            // Rows from a previous run are removed so the grid holds only the new scan, and the
            // earlier status message is blanked.
            PingResults.Clear();
            CompletionStatusText.Text = string.Empty;
            ProgressStatusText.Text = Properties.Langs.lang.DnsPing_Scanning;
            ScanProgressBar.Value = 0;
            ProgressCountText.Text = "0%";
            SetActionButtonsEnabled(false);
        }

        public void EndScan(string bestDns)
        {
            _isScanning = false;
            SetActionButtonsEnabled(true);

            // Every row is compared with bestDns ignoring letter case, so more than one row can be
            // marked. The grid scrolls to the first marked row, and it does not scroll if no row
            // matches.
            foreach (DnsPingResult result in PingResults)
                result.IsBest = string.Equals(result.DnsServer, bestDns, StringComparison.OrdinalIgnoreCase);

            DnsPingResult best = PingResults.FirstOrDefault(r => r.IsBest);
            if (best != null)
                DnsDataGrid.ScrollIntoView(best);
        }

        private void SetCompletionStatus(string message, bool success)
        {
            CompletionStatusText.Text = message ?? string.Empty;
            // Success passes null instead of a brush, while failure uses a fixed warm RGB brush.
            CompletionStatusText.Foreground = success ? null : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 160, 80));
        }

        public void ShowScanResult(bool success)
        {
            ProgressStatusText.Text = success ? Properties.Langs.lang.DnsPing_Complete : Properties.Langs.lang.DnsPing_ScanFailed;
            // The bar and the count are set to 100% whether or not the scan succeeded; only the
            // status text differs.
            ScanProgressBar.Value = 100;
            ProgressCountText.Text = "100%";
        }

        protected override void OnStateChanged(EventArgs e)
        {
            // A maximize request is turned back into Normal before the base handler runs.
            if (WindowState == WindowState.Maximized)
                WindowState = WindowState.Normal;
            base.OnStateChanged(e);
        }

        private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void Exit_Click(object sender, RoutedEventArgs e) => Close();

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowScalingHelper.ApplyScaling(this, RootContainer, 860, base.Width, base.Height);
        }
    }
}
