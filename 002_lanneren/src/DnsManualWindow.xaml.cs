/*
 * Collects a primary and a secondary DNS entry and passes both to OptimizePC.TryApplyManualDns. On
 * success it stores the returned display text in AppliedDns and closes with DialogResult true. On
 * failure it shows the error and stays open. Cancelling closes with DialogResult false. AppliedDns
 * is set only on the success path, so after a false result it keeps whatever value it had before.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using lanneren.Engine;
using lanneren.Engine.Scale;
using BlurryControls.Controls;

namespace lanneren
{
    public partial class DnsManualWindow : BlurryWindow
    {
        private string appliedDns;
        public DnsManualWindow()
        {
            // The thread culture is switched before InitializeComponent so that localized text
            // loaded with the window follows the app's chosen language; an empty setting keeps the
            // current culture.
            string language = ((App)Application.Current).language;
            if (!string.IsNullOrEmpty(language))
            {
                CultureInfo culture = new CultureInfo(language);
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
            }

            InitializeComponent();
            PrimaryDnsTextBox.Text = string.Empty;
            SecondaryDnsTextBox.Text = string.Empty;
        }

        public string AppliedDns { get => appliedDns; set => appliedDns = value; }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // On failure the error is shown and the handler returns, leaving both boxes as typed
            // so the entry can be corrected and applied again.
            if (!new OptimizePC().TryApplyManualDns(PrimaryDnsTextBox.Text, SecondaryDnsTextBox.Text, out string display, out string error))
            {
                ErrorText.Text = error;
                ErrorText.Visibility = Visibility.Visible;
                return;
            }

            AppliedDns = display; // store to be read when called

            // DialogResult is set after AppliedDns, so the value is already in place when a
            // ShowDialog caller resumes with true.
            DialogResult = true;
            Close();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        protected override void OnStateChanged(EventArgs e)
        {
            // A maximize request is turned back into Normal before the base handler runs.
            if (WindowState == WindowState.Maximized)
                WindowState = WindowState.Normal;
            base.OnStateChanged(e);
        }

        private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                DragMove();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowScalingHelper.ApplyScaling(this, RootContainer, 500, base.Width, base.Height);
            PrimaryDnsTextBox.Focus();
        }
    }
}
