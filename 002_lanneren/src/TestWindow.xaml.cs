/*
 * A test window that shows a progress bar and two status texts, can be dragged, minimized or
 * closed, and accepts progress updates from any thread.
 */
using lanneren.Engine.Windows;
using System;
using System.Windows;
using System.Windows.Input;

namespace lanneren
{
    public partial class TestWindow : BlurryControls.Controls.BlurryWindow
    {
        public TestWindow() => InitializeComponent();

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }

        private void Minimize_func(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        public void UpdateProgress(int percentage, string status, string statusopt = "")
        {
            // Invoke runs the update on the UI thread and blocks the caller until it finishes,
            // because controls may only be changed from that thread.
            Dispatcher.Invoke(new Action(() =>
            {
                ProgressBar.Value = percentage;
                StatusText.Text = status;
                StatusOptymalizacji.Text = statusopt;
            }));
        }

        private void EndTest_Click(object sender, RoutedEventArgs e) => Close();
    }
}
