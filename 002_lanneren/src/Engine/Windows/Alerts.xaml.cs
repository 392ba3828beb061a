/*
 * Shows a fixed-size popup carousel of alerts that the user steps through one at a time. The
 * constructor copies the incoming alerts into an observable list, which feeds both the dot
 * indicators and the bound current-alert view. _currentIndex selects the alert shown. Navigation,
 * hiding and start-up each change the list or the index and then call UpdateCurrentAlertView,
 * which refreshes the binding, the dots and the buttons. When the list becomes empty, that call
 * closes the window.
 */
using H.NotifyIcon;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using lanneren.Models;
using lanneren.Properties.Langs;
using lanneren.Core.Compat;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using global::Windows.System;       // For Launcher
using global::Windows.UI;           // For Color/Colors

namespace lanneren.Engine.Windows
{
    public sealed partial class Alerts : AppWindowBase, INotifyPropertyChanged
    {
        /// <summary>
        /// Working copy of the alerts; hiding an alert removes it here, and the indicator dots
        /// follow through the observable collection.
        /// </summary>
        private readonly ObservableCollection<Alert> _alerty;
        /// <summary>
        /// Kept between 0 and Count - 1 while the list is non-empty, by the wrap-around navigation
        /// and the clamp in HandleHideAlert.
        /// </summary>
        private int _currentIndex;
        private readonly string _langlocal;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public ObservableCollection<Alert> Alerty_CurrentList
        {
            get => _alerty;
        }

        /// <summary>
        /// The getter is computed, so bindings only re-read it when UpdateCurrentAlertView raises
        /// PropertyChanged for it. It returns null once the list is empty.
        /// </summary>
        public Alert? CurrentAlertDisplay
        {
            get
            {
                if (_alerty.Count > 0)
                    return _alerty[_currentIndex];
                return null;
            }
        }

        public Alerts(List<Alert> initialAlerts, Window? ownerWindow = null)
        {
            string langcode = (Application.Current as App)?.language ?? "en-GB";
            
            _langlocal = langcode;
            this.InitializeComponent();
            UsePopupDialogChrome(true);

            // Makes the bindings inside MainBorder resolve against this window's properties, such
            // as CurrentAlertDisplay.
            MainBorder.DataContext = this;
            SetTitleBar(TitleBar);
            SetSize(760, 460);
            CenterOnScreen();
            if (this.AppWindow.Presenter is Microsoft.UI.Windowing.OverlappedPresenter p)
            {
                p.IsResizable = false;
                p.IsMaximizable = false;
            }

            // A null argument becomes an empty list, which InitializeCarousel then answers by
            // closing the window straight away.
            _alerty = new ObservableCollection<Alert>(initialAlerts ?? new List<Alert>());

            InitializeCarousel();

            // Item containers may not exist yet when InitializeCarousel first colours the dots, so
            // the pass is repeated once the control has loaded.
            IndicatorItemsControl.Loaded += IndicatorItemsControl_Loaded;
            AlertBackground.Loaded += (s, e) => PlayBackgroundAnimation();

            // On close, the Loaded handler is detached and the list is emptied. Focus then returns
            // to the owner window, if one was given.
            this.Closed += (s, e) =>
            {
                IndicatorItemsControl.Loaded -= IndicatorItemsControl_Loaded;
                _alerty.Clear();
                ownerWindow?.Activate();
            };
        }

        private void PlayBackgroundAnimation()
        {
            // The whole group repeats forever and auto-reverses, so each child drifts out and then
            // back. The breathing scales also reverse on their own, which makes them 20 s long
            // against the 15 s and 12 s drift.
            var sb = new Microsoft.UI.Xaml.Media.Animation.Storyboard();
            sb.RepeatBehavior = Microsoft.UI.Xaml.Media.Animation.RepeatBehavior.Forever;
            sb.AutoReverse = true;

            // 1. FLOAT X
            var floatAnimX = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                From = -20,
                To = 20,
                Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromSeconds(15))
            };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(floatAnimX, BackgroundTranslateTransform);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(floatAnimX, "X");
            sb.Children.Add(floatAnimX);

            // 2. FLOAT Y 
            var floatAnimY = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                From = -15,
                To = 15,
                Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromSeconds(12))
            };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(floatAnimY, BackgroundTranslateTransform);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(floatAnimY, "Y");
            sb.Children.Add(floatAnimY);

            // 3. BREATHE X
            var breatheAnimX = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                From = 1.1,
                To = 1.3,
                Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromSeconds(10)),
                AutoReverse = true
            };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(breatheAnimX, BackgroundScaleTransform);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(breatheAnimX, "ScaleX");
            sb.Children.Add(breatheAnimX);

            // 4. BREATHE Y
            var breatheAnimY = new Microsoft.UI.Xaml.Media.Animation.DoubleAnimation
            {
                From = 1.1,
                To = 1.3,
                Duration = new Microsoft.UI.Xaml.Duration(TimeSpan.FromSeconds(10)),
                AutoReverse = true
            };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(breatheAnimY, BackgroundScaleTransform);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(breatheAnimY, "ScaleY");
            sb.Children.Add(breatheAnimY);

            sb.Begin();
        }

        private void InitializeCarousel()
        {
            // Each alert is switched to the app language before the dots and the bound view read
            // it.
            foreach (var alert in _alerty) alert.SetLanguage(_langlocal);
            IndicatorItemsControl.ItemsSource = Alerty_CurrentList;

            if (_alerty.Count > 0)
            {
                _currentIndex = 0;
                UpdateCurrentAlertView();
            }
            else
            {
                Close();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (_alerty.Count == 0) return;
            // Wraps forward: with 3 alerts, index 2 goes to (2 + 1) % 3 = 0.
            _currentIndex = (_currentIndex + 1) % _alerty.Count;
            UpdateCurrentAlertView();
        }

        private void PrevButton_Click(object sender, RoutedEventArgs e)
        {
            if (_alerty.Count == 0) return;
            // Adding Count keeps the operand non-negative before the modulo: with 3 alerts, index
            // 0 goes to (0 - 1 + 3) % 3 = 2.
            _currentIndex = (_currentIndex - 1 + _alerty.Count) % _alerty.Count;
            UpdateCurrentAlertView();
        }

        private void UpdateCurrentAlertView()
        {
            if (_alerty.Count == 0) { Close(); return; }
            OnPropertyChanged(nameof(CurrentAlertDisplay));
            UpdateIndicatorHighlight();
            // With a single alert there is nowhere to move, so both arrows are disabled.
            PrevButton.IsEnabled = NextButton.IsEnabled = _alerty.Count > 1;
        }

        private void IndicatorItemsControl_Loaded(object sender, RoutedEventArgs e) => UpdateIndicatorHighlight();

        /// <summary>
        /// Colours each dot by walking the realized containers in step with the item index. The
        /// current dot gets the accent brush at 10 px and the others the dim brush at 8 px.
        /// </summary>
        private void UpdateIndicatorHighlight()
        {
            if (IndicatorItemsControl.ItemsSource == null) return;

            Microsoft.UI.Xaml.Media.Brush activeBrush    = ThemeBrush("SwAccBrush", Color.FromArgb(0xFF, 0x57, 0xc9, 0x3a));
            Microsoft.UI.Xaml.Media.Brush inactiveBrush  = ThemeBrush("SwDimBrush", Color.FromArgb(0xFF, 0x7d, 0x83, 0x7d));

            int index = 0;
            foreach (var item in IndicatorItemsControl.Items)
            {
                // Containers that are not yet generated, or whose first visual child is not an
                // Ellipse, are skipped, but the index still advances so dots stay aligned with
                // alerts.
                if (IndicatorItemsControl.ContainerFromIndex(index) is ContentPresenter cp)
                {
                    if (VisualTreeHelper.GetChildrenCount(cp) > 0)
                    {
                        DependencyObject visualChild = VisualTreeHelper.GetChild(cp, 0);
                        if (visualChild is Ellipse indicatorEllipse)
                        {
                            bool isCurrent = (index == _currentIndex);
                            indicatorEllipse.Fill   = isCurrent ? activeBrush : inactiveBrush;
                            indicatorEllipse.Width  = indicatorEllipse.Height = isCurrent ? 10 : 8;
                        }
                    }
                }
                index++;
            }
        }

        /// <summary>
        /// Returns the app resource brush for key when one exists. A missing key, a non-brush value
        /// or any exception during lookup gives a new solid brush of the fallback colour.
        /// </summary>
        private static Microsoft.UI.Xaml.Media.Brush ThemeBrush(string key, Color fallback)
        {
            try
            {
                if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(key, out var v) &&
                    v is Microsoft.UI.Xaml.Media.Brush b)
                    return b;
            }
            catch { }
            return new Microsoft.UI.Xaml.Media.SolidColorBrush(fallback);
        }

        private void HideAlertButton_Click(object sender, RoutedEventArgs e)
        {
            string? alertId = null;
            // The alert ID comes from the button's Tag first, then from the alert on screen. A
            // blank ID means nothing is hidden.
            if (sender is Button btn && btn.Tag != null)
                alertId = Convert.ToString(btn.Tag);
            if (string.IsNullOrWhiteSpace(alertId))
                alertId = CurrentAlertDisplay?.ID;
            if (!string.IsNullOrWhiteSpace(alertId))
                HandleHideAlert(alertId.Trim());
        }

        private void HandleHideAlert(string alertId)
        {
            try
            {
                // The skipped ID is recorded first, and failures are swallowed, so the alert still
                // leaves the carousel even if persisting fails.
                lanneren.Engine.Management.UserDataVault.AddSkippedAlertId(alertId);
            }
            catch { }

            // IDs are compared trimmed and case-insensitively. If none matches, the alert on
            // screen is removed instead.
            var toRemove = _alerty.FirstOrDefault(a =>
                string.Equals((a.ID ?? "").Trim(), alertId, StringComparison.OrdinalIgnoreCase));
            if (toRemove == null)
                toRemove = CurrentAlertDisplay;
            if (toRemove == null)
                return;

            int removedIndex = _alerty.IndexOf(toRemove);
            _alerty.Remove(toRemove);

            // Keeps the same slot, pulled back at the end: removing index 2 of 3 leaves Count 2,
            // so the index becomes 1. Removing index 0 shows what was item 1.
            if (_alerty.Count > 0)
                _currentIndex = removedIndex >= _alerty.Count ? _alerty.Count - 1 : removedIndex;

            UpdateCurrentAlertView();
        }

        private async void OpenUrlButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn &&
                btn.Tag is string url &&
                !string.IsNullOrWhiteSpace(url))
            {
                // The URL may be rewritten by the service before launch. A malformed string makes
                // new Uri throw, and that error is swallowed.
                url = lanneren.Services.TrialUpsellService.AppendAlertUtmIfAccountUrl(url);
                try { await Launcher.LaunchUriAsync(new Uri(url)); }
                catch { /* invalid URI */ }
            }
        }

        private void Exit_func(object sender, RoutedEventArgs e) => Close();
    }
}
