/*
 * Draws each monitor as a scaled button on a canvas, arranged like the desktop layout, and records
 * which one the user clicks. The constructor sets up a fixed-size popup and stores the current
 * monitor's 1-based index. The Loaded handler then builds the layout. Clicking a monitor stores
 * its index in SelectedMonitor and closes the window, while the exit handler closes it with
 * SelectedMonitor still null, so a caller can tell a choice from a cancel.
 */
namespace lanneren.Engine.Windows
{
    using global::System;
    using global::Microsoft.UI.Xaml;
    using global::Microsoft.UI.Xaml.Controls;
    using global::Microsoft.UI.Xaml.Controls.Primitives;
    using global::Microsoft.UI.Xaml.Data;
    using global::Microsoft.UI.Xaml.Input;
    using global::Microsoft.UI.Xaml.Media;
    using global::Microsoft.UI.Xaml.Navigation;
    using lanneren.Core;
    using lanneren.Core.Compat;
    using global::System.Collections.Generic;
    using global::System.Linq;

    public sealed partial class ChooseWindowForGame : AppWindowBase
    {
        /// <summary>
        /// Compared as a string with each monitor's 1-based index to pick the highlight colour.
        /// </summary>
        private readonly string _currentMonitor;

        /// <summary>
        /// Stays null unless a monitor button is clicked.
        /// </summary>
        public string SelectedMonitor { get; private set; } = null;

        public ChooseWindowForGame(string currentMonitor)
        {
            this.InitializeComponent();

            // Popup-style title bar + SetTitleBar on drag strip
            UsePopupDialogChrome(true);
            SetTitleBar(TitleBar);
            SetSize(800, 500);
            CenterOnScreen();

            // Disable resizing and maximizing on the base window presenter
            if (AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter presenter)
            {
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                presenter.IsMinimizable = false;
            }

            WindowDwmHelper.TrySetShownInSwitchers(AppWindow, false);
            Activated += (_, e) =>
            {
                if (e.WindowActivationState != WindowActivationState.Deactivated)
                    ForceClientPaint();
            };

            // Only read in DrawMonitorLayout, which runs on Loaded, after the constructor.
            _currentMonitor = currentMonitor;
        }

        private void ChooseWindowForGame_Loaded(object sender, RoutedEventArgs e)
        {
            DrawMonitorLayout();
        }

        private void DrawMonitorLayout()
        {
            var monitors = TrayDisplayHelper.GetMonitors();
            // With no monitors the canvas is left untouched, not cleared.
            if (monitors.Count == 0) return;

            // Calculate bounding box
            int minX = monitors.Min(m => m.Bounds.X);
            int minY = monitors.Min(m => m.Bounds.Y);
            int maxX = monitors.Max(m => m.Bounds.X + m.Bounds.Width);
            int maxY = monitors.Max(m => m.Bounds.Y + m.Bounds.Height);
            
            // For monitors at (0,0,1920x1080) and (1920,0,2560x1440), minX 0, maxX 4480 and maxY
            // 1440, giving a 4480x1440 box.
            int totalWidth = maxX - minX;
            int totalHeight = maxY - minY;

            // Available area in Canvas
            double availableWidth = MonitorCanvas.ActualWidth > 0 ? MonitorCanvas.ActualWidth : 800;
            // The 800x400 fallbacks apply while the canvas has no measured size.
            double availableHeight = MonitorCanvas.ActualHeight > 0 ? MonitorCanvas.ActualHeight : 400;

            // Calculate scaling factor
            double scaleX = availableWidth / totalWidth;
            double scaleY = availableHeight / totalHeight;
            // The smaller ratio keeps the aspect ratio. In the example, with an 800x400 canvas
            // this is min(0.1786, 0.2778) * 0.9 ≈ 0.1607.
            double scale = Math.Min(scaleX, scaleY) * 0.9; // 90% padding factor

            // Clear previous drawings
            MonitorCanvas.Children.Clear();

            // Offset to center inside canvas
            double offsetX = (availableWidth - (totalWidth * scale)) / 2;
            // Centres the scaled box: (800 - 720) / 2 = 40 horizontally and (400 - 231.4) / 2 ≈
            // 84.3 vertically.
            double offsetY = (availableHeight - (totalHeight * scale)) / 2;

            for (int i = 0; i < monitors.Count; i++)
            {
                var monitor = monitors[i];
                // One string serves as the label, the Tag returned on click and the highlight key.
                string index1Based = monitor.Index1Based.ToString();

                var btn = new Button
                {
                    Content = index1Based,
                    Width = monitor.Bounds.Width * scale,
                    Height = monitor.Bounds.Height * scale,
                    Background = index1Based == _currentMonitor ? new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 1, 120, 212)) : new SolidColorBrush(global::Windows.UI.Color.FromArgb(255, 42, 42, 42)),
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
                    FontSize = 12,
                    Tag = index1Based,
                    VerticalContentAlignment = VerticalAlignment.Center
                };

                btn.Click += MonitorButton_Click;

                // Coordinates are taken relative to the box origin, so monitors at negative
                // desktop positions still land inside the canvas. The second monitor's left edge
                // is 40 + 1920 * 0.1607 ≈ 348.6.
                Canvas.SetLeft(btn, offsetX + (monitor.Bounds.X - minX) * scale);
                Canvas.SetTop(btn, offsetY + (monitor.Bounds.Y - minY) * scale);

                MonitorCanvas.Children.Add(btn);
            }
        }

        private void MonitorButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string index)
            {
                SelectedMonitor = index;
                Close();
            }
        }

        /// <summary>
        /// Closes without setting SelectedMonitor.
        /// </summary>
        private void Exit_func(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
