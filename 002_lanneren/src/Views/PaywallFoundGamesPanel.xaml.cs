/*
 * Shows the games that a catalog scan matches on the paywall, adding each match to a bound list as
 * soon as the scan reports it and hiding the whole panel when none turn up. RefreshAsync cancels
 * any earlier scan and tags the new one with a generation number, so callbacks and results from a
 * superseded scan change nothing. A rotating spinner runs until the first match arrives or the
 * scan ends. The game wrap is laid out again after loads and size changes, and clicking a game
 * opens an upsell dialog with the actions stored by ConfigureHandlers.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Windows;
using lanneren.Properties.Langs;
using lanneren.Services;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace lanneren.Views
{
    public sealed partial class PaywallFoundGamesPanel : UserControl
    {
        private readonly ObservableCollection<PaywallMatchedGame> _paywallMatchedGames = new();
        private Action _onUpgrade;
        private Action _onTrial;
        private CancellationTokenSource _refreshCts;
        /// <summary>
        /// Raised once per refresh. A scan acts only while its captured number still equals this
        /// one: refresh one captures 1, refresh two raises it to 2, and late callbacks from the
        /// first scan then return early.
        /// </summary>
        private int _refreshGeneration;
        private Storyboard _spinnerStoryboard;

        public PaywallFoundGamesPanel()
        {
            InitializeComponent();
            PaywallMatchedGamesList.ItemsSource = _paywallMatchedGames;
            Loaded += OnPanelLoaded;
            SizeChanged += OnPanelSizeChanged;
        }

        private void OnPanelLoaded(object sender, RoutedEventArgs e)
        {
            PaywallViewportScrollHelper.Attach(this, PaywallGamesScroll, "AppContentScroll");
            // Built only once, so later Loaded events reuse the same storyboard. A refresh that
            // runs before the first load finds it null and skips the spinner through the
            // null-conditional calls.
            if (_spinnerStoryboard == null) _spinnerStoryboard = BuildSpinnerStoryboard();
        }

        private Storyboard BuildSpinnerStoryboard()
        {
            var anim = new DoubleAnimation { From = 0, To = 360, Duration = new Duration(TimeSpan.FromSeconds(1.2)) };
            Storyboard.SetTarget(anim, PaywallSpinnerRotate);
            Storyboard.SetTargetProperty(anim, "Angle");
            var sb = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
            sb.Children.Add(anim);
            return sb;
        }

        public void ConfigureHandlers(Action onUpgrade, Action onTrial)
        {
            _onUpgrade = onUpgrade;
            _onTrial = onTrial;
        }

        public async Task RefreshAsync()
        {
            if (PaywallMatchedGamesList == null) return;
            // Cancels and drops the previous scan before the new source replaces _refreshCts.
            CancelRefresh();
            var cts = new CancellationTokenSource();
            _refreshCts = cts;
            int generation = Interlocked.Increment(ref _refreshGeneration);
            var token = cts.Token;

            // The list is cleared and the spinner shown before scanning, so results from an
            // earlier run never mix with new ones.
            this.Visibility = Visibility.Visible;
            PaywallGamesLoading.Visibility = Visibility.Visible;
            _spinnerStoryboard?.Begin();
            PaywallNoFoundGamesText.Visibility = Visibility.Collapsed;
            PaywallMatchedGamesList.Visibility = Visibility.Collapsed;
            _paywallMatchedGames.Clear();

            var app = (App)Application.Current;
            bool any = false;
            try
            {
                await PaywallCatalogMatchService.ScanIncrementalAsync(app, game =>
                {
                    // Drops matches from a cancelled or superseded scan, so they never touch the
                    // list or visibility.
                    if (token.IsCancellationRequested || generation != _refreshGeneration) return;
                    any = true;
                    PaywallGamesLoading.Visibility = Visibility.Collapsed;
                    _spinnerStoryboard?.Stop();
                    PaywallMatchedGamesList.Visibility = Visibility.Visible;
                    _paywallMatchedGames.Add(game);
                    PaywallHeroLayout.RelayoutGameWrap(PaywallMatchedGamesList);
                }, token);

                // A superseded scan leaves the final visibility to the newer refresh.
                if (token.IsCancellationRequested || generation != _refreshGeneration) return;
                PaywallGamesLoading.Visibility = Visibility.Collapsed;
                _spinnerStoryboard?.Stop();
                // With no matches at all, the whole panel is hidden rather than left showing an
                // empty list.
                if (!any)
                {
                    this.Visibility = Visibility.Collapsed;
                    PaywallMatchedGamesList.Visibility = Visibility.Collapsed;
                }
                else
                {
                    PaywallMatchedGamesList.Visibility = Visibility.Visible;
                    PaywallHeroLayout.RelayoutGameWrap(PaywallMatchedGamesList);
                }
            }
            catch (OperationCanceledException) { }
            catch
            {
                // For other failures, only the current refresh updates the UI. Matches that
                // already arrived stay visible, and the panel hides only if none came.
                if (generation != _refreshGeneration) return;
                PaywallGamesLoading.Visibility = Visibility.Collapsed;
                _spinnerStoryboard?.Stop();
                if (_paywallMatchedGames.Count == 0)
                {
                    this.Visibility = Visibility.Collapsed;
                    PaywallMatchedGamesList.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void CancelRefresh()
        {
            // Failures here are ignored so that a new refresh can always proceed. Cancelling the
            // token makes the older RefreshAsync exit through its cancellation or generation
            // checks.
            try { _refreshCts?.Cancel(); } catch { }
            try { _refreshCts?.Dispose(); } catch { }
            _refreshCts = null;
        }

        private void PaywallGamesList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (sender is ListView lv)
                PaywallHeroLayout.RelayoutGameWrap(lv);
        }

        private void PaywallGamesList_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ListView lv)
                PaywallHeroLayout.RelayoutGameWrap(lv);
        }

        private void OnPanelSizeChanged(object sender, SizeChangedEventArgs e)
            => PaywallHeroLayout.RelayoutGameWrap(PaywallMatchedGamesList);

        private void PaywallGamesList_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
        {
            // A forward wheel notch gives a positive delta, so subtracting it scrolls up. For
            // example, 120 moves the offset 120 toward the top. Marking the event handled stops
            // the list from scrolling on its own.
            int delta = e.GetCurrentPoint(PaywallMatchedGamesList).Properties.MouseWheelDelta;
            PaywallGamesScroll.ChangeView(null, PaywallGamesScroll.VerticalOffset - delta, null);
            e.Handled = true;
        }

        private void PaywallGameButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is PaywallMatchedGame game)
            {
                // Trial is offered only when the current application is App and the helper allows
                // it.
                bool canTrial = Application.Current is App app && TrialUiHelper.CanOfferTrial(app);
                PaywallCatalogUpsellDialog.Show(
                    this.XamlRoot,
                    string.Format(lang.paywall_game_upsell_title, game.Name),
                    lang.paywall_game_upsell_body,
                    _onUpgrade,
                    _onTrial,
                    canTrial);
            }
        }
    }
}
