/*
 * Shows or hides a notice about PRO settings according to ProHwMismatchService and offers three
 * actions: apply the recommended fixes, dismiss the current notice, or hide notices for good.
 * While loaded, the control listens to the service's static Changed event and posts Refresh to its
 * own dispatcher queue. Refresh asks ShouldShow first and only then calls Evaluate to fill the
 * text. The Compact property shrinks spacing and fonts and collapses the names and reason lines,
 * and Refresh builds a one-line title in that mode.
 */
using System;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Engine.Windows;

namespace lanneren.Views.Controls
{
    public sealed partial class ProHwMismatchBanner : UserControl
    {
        /// <summary>
        /// Defaults to false; the callback reapplies layout at once, while the title text only
        /// changes at the next Refresh.
        /// </summary>
        public static readonly DependencyProperty CompactProperty =
            DependencyProperty.Register(
                nameof(Compact),
                typeof(bool),
                typeof(ProHwMismatchBanner),
                new PropertyMetadata(false, OnCompactChanged));

        /// <summary>Skrócony tekst, kompaktowe przyciski.</summary>
        public bool Compact
        {
            get => (bool)GetValue(CompactProperty);
            set => SetValue(CompactProperty, value);
        }

        private static void OnCompactChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ProHwMismatchBanner banner)
                banner.ApplyCompactLayout();
        }

        /// <summary>
        /// Blocks FixBtn_Click from running again while a fix pass is still in progress.
        /// </summary>
        private bool _busy;

        public ProHwMismatchBanner() => InitializeComponent();

        private void Banner_Loaded(object sender, RoutedEventArgs e)
        {
            // Removing the handler before adding it keeps a repeated Loaded from attaching it
            // twice, which would refresh twice per change.
            ProHwMismatchService.Changed -= OnMismatchChanged;
            ProHwMismatchService.Changed += OnMismatchChanged;
            ApplyCompactLayout();
            Refresh();
        }

        private void Banner_Unloaded(object sender, RoutedEventArgs e)
        {
            // The event is static, so a handler left attached would keep this control alive and
            // refreshing after it leaves the tree.
            ProHwMismatchService.Changed -= OnMismatchChanged;
        }

        /// <summary>
        /// Refresh is posted to this control's DispatcherQueue rather than called directly, so UI
        /// elements are updated on the control's thread whichever thread raises Changed.
        /// </summary>
        private void OnMismatchChanged() => DispatcherQueue.TryEnqueue(Refresh);

        /// <summary>
        /// Both branches set every value, so switching Compact back to false fully restores the
        /// normal layout.
        /// </summary>
        private void ApplyCompactLayout()
        {
            bool c = Compact;
            Root.Margin = c ? new Microsoft.UI.Xaml.Thickness(0, 0, 0, 8) : new Microsoft.UI.Xaml.Thickness(0, 0, 0, 10);
            TextCol.Margin = c ? new Microsoft.UI.Xaml.Thickness(8, 5, 6, 5) : new Microsoft.UI.Xaml.Thickness(10, 7, 8, 7);
            TextCol.Spacing = c ? 0 : 2;
            BtnCol.Margin = c ? new Microsoft.UI.Xaml.Thickness(0, 0, 6, 0) : new Microsoft.UI.Xaml.Thickness(0, 0, 8, 0);
            BtnCol.Spacing = c ? 4 : 6;
            TitleText.FontSize = c ? 11 : 12;
            NamesText.Visibility = c ? Visibility.Collapsed : Visibility.Visible;
            ReasonText.Visibility = c ? Visibility.Collapsed : Visibility.Visible;
            FixBtn.MinHeight = c ? 24 : 26;
            DismissBtn.MinHeight = c ? 24 : 26;
            DismissForeverBtn.MinHeight = c ? 24 : 26;
            DismissForeverBtn.FontSize = c ? 10.5 : 11;
            DismissForeverBtn.Padding = c ? new Microsoft.UI.Xaml.Thickness(6, 0, 6, 0) : new Microsoft.UI.Xaml.Thickness(8, 0, 8, 0);
            FixBtn.FontSize = c ? 10.5 : 11;
            DismissBtn.FontSize = c ? 10.5 : 11;
            FixBtn.Padding = c ? new Microsoft.UI.Xaml.Thickness(8, 0, 8, 0) : new Microsoft.UI.Xaml.Thickness(10, 0, 10, 0);
            DismissBtn.Padding = c ? new Microsoft.UI.Xaml.Thickness(6, 0, 6, 0) : new Microsoft.UI.Xaml.Thickness(8, 0, 8, 0);
        }

        public void Refresh()
        {
            var app = Application.Current as App;
            // When the notice should not show, the banner collapses and Evaluate is never called.
            if (!ProHwMismatchService.ShouldShow(app))
            {
                Root.Visibility = Visibility.Collapsed;
                return;
            }

            var report = ProHwMismatchService.Evaluate(app);
            if (Compact)
            {
                // With blank names the full title is used as the fallback, giving "Niezalecane:
                // Non-recommended PRO settings"; NamesText and ReasonText are left untouched
                // because they are collapsed in this mode.
                string pkg = string.IsNullOrWhiteSpace(report.SummaryNames)
                    ? LangExtension.Get("pro_hw_mismatch_title", "Non-recommended PRO settings")
                    : report.SummaryNames;
                TitleText.Text = LangExtension.Get("pro_hw_mismatch_title_short", "Niezalecane") + ": " + pkg;
            }
            else
            {
                TitleText.Text = LangExtension.Get("pro_hw_mismatch_title", "You have non-recommended PRO settings");
                NamesText.Text = report.SummaryNames;
                ReasonText.Text = FirstSentence(report.PrimaryReason);
            }

            Root.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Cuts at the first period only if it sits beyond index 24 and is not the last character.
        /// For "Too short. More text", i is 9, so the whole trimmed text is returned.
        /// </summary>
        private static string FirstSentence(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return "";
            string t = text.Trim();
            int i = t.IndexOf('.');
            return i > 24 && i < t.Length - 1 ? t.Substring(0, i + 1) : t;
        }

        private void DismissBtn_Click(object sender, RoutedEventArgs e)
        {
            // The App cast may yield null here, whereas the other handlers skip the call when the
            // application is not App.
            ProHwMismatchService.DismissCurrent(Application.Current as App);
        }

        private void DismissForeverBtn_Click(object sender, RoutedEventArgs e)
        {
            if (Application.Current is App app)
                ProHwMismatchService.SetNoticesHidden(app, true);
        }

        private void FixBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
                return;
            if (Application.Current is not App app)
                return;

            // The flag is reset in finally so that an exception from applying fixes does not leave
            // the button blocked for good.
            _busy = true;
            try
            {
                string details = ProHwMismatchService.FormatFixLog(ProHwMismatchService.ApplyRecommendedFixes(app));
                string title = LangExtension.Get("pro_hw_mismatch_fix_title", "Settings updated");
                OptimizeMessageWindow.ShowSummaryOnUi(details, title);
                // Refresh re-evaluates after the fixes, so the banner collapses or updates if the
                // mismatch is gone.
                Refresh();
            }
            finally
            {
                _busy = false;
            }
        }
    }
}
