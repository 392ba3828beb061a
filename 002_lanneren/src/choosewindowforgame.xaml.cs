/*
 * Shows a dialog that draws every screen as a button on a canvas, scaled and placed to match the
 * desktop layout, with the passed-in monitor highlighted. Drawing waits for Loaded, and a click
 * stores that button's monitor number in SelectedMonitor and closes the dialog with a true result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace lanneren
{
    public partial class ChooseWindowForGame : Window
    {
        private readonly string currentMonitor;

        public string SelectedMonitor { get; private set; }

        public ChooseWindowForGame(string currentMonitor)
        {
			InitializeComponent();
            this.currentMonitor = currentMonitor;
            Loaded += ChooseWindowForGame_Loaded;
        }

        private void ChooseWindowForGame_Loaded(object sender, RoutedEventArgs e)
        {
            DrawMonitorLayout();
        }

        private void DrawMonitorLayout()
        {
            var monitors = System.Windows.Forms.Screen.AllScreens;
            var descriptions = MonitorInfo.GetMonitorDescriptions();

			// These values give the bounding box of the whole desktop. Subtracting minX and minY
			// later shifts screens with negative coordinates, left of or above the primary, so the
			// layout starts at zero.
			int minX = monitors.Min(s => s.Bounds.X);
			int minY = monitors.Min(s => s.Bounds.Y);
			int totalWidth = monitors.Max(s => s.Bounds.Right) - minX;
			int totalHeight = monitors.Max(s => s.Bounds.Bottom) - minY;

            // An unmeasured canvas reports an ActualWidth of 0, so 800x400 is assumed instead.
            var canvasWidth = MonitorCanvas.ActualWidth > 0 ? MonitorCanvas.ActualWidth : 800;
            var canvasHeight = MonitorCanvas.ActualHeight > 0 ? MonitorCanvas.ActualHeight : 400;

			// For example, two 1920x1080 screens side by side on an 800x400 canvas give
			// min(800/3840, 400/1080) = 0.2083, and times 0.9 that is 0.1875, which leaves a
			// margin.
			var scale = Math.Min(canvasWidth / totalWidth, canvasHeight / totalHeight) * 0.9;
            MonitorCanvas.Children.Clear();

			// This centres the drawing: 800 - 3840*0.1875 = 80, so offsetX is 40.
			double offsetX = (canvasWidth - totalWidth * scale) / 2;
			double offsetY = (canvasHeight - totalHeight * scale) / 2;

			for (int i = 0; i < monitors.Length; i++)
            {
				var screen = monitors[i];
				// This relies on descriptions listing Screen.AllScreens in the same order, so
				// index i matches.
				string fullDesc = descriptions[i];
				// The text before the colon is the 1-based screen number; it becomes the button
				// Tag and is compared with currentMonitor as a string.
				string monitorId = fullDesc.Split(':')[0];  // "3"
				string displayDesc = monitorId;

				bool isCurrent = (monitorId == currentMonitor);

				var baseBrush = isCurrent
				    ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x01, 0x78, 0xD4))  // jasny niebieski
				    : new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x2A, 0x2A, 0x2A)); // ciemne szare

				double left = offsetX + (screen.Bounds.X - minX) * scale;
				double top = offsetY + (screen.Bounds.Y - minY) * scale;
				double width = screen.Bounds.Width * scale;
				double height = screen.Bounds.Height * scale;

                var btn = new Button
                {
					Content = displayDesc ?? string.Empty,
                    Width = width,
                    Height = height,
                    Background = baseBrush,
                    Foreground = Brushes.White,
                    FontSize = 12,
                    Tag = monitorId,
                    VerticalContentAlignment = VerticalAlignment.Center
                };

                btn.Click += MonitorButton_Click;

                Canvas.SetLeft(btn, left);
                Canvas.SetTop(btn, top);
                MonitorCanvas.Children.Add(btn);
            }
        }
		private void MonitorButton_Click(object sender, RoutedEventArgs e)
		{
			if (sender is Button b && b.Tag is string monitorId)
			{
				SelectedMonitor = monitorId;
				Console.WriteLine($"Wybrano monitor: {SelectedMonitor}");
				// Setting DialogResult works only when the window was opened with ShowDialog;
				// closing through Exit_func leaves SelectedMonitor null.
				DialogResult = true;
				Close();
			}
		}

        private void Exit_func(object sender, RoutedEventArgs e) => Close();

        private void Border_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) 
        { 
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)  
                DragMove();
        }
    }
}
