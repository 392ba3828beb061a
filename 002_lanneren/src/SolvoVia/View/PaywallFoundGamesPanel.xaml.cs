/*
 * Lists the games a catalog match scan finds as an upsell panel that hides itself when nothing
 * matches. On load it starts RefreshAsync, which streams matches from PaywallCatalogMatchService
 * into a bound collection and swaps the loading indicator for the list on the first hit. A
 * cancellation source and a generation counter let a newer scan discard an older one's results.
 * Each row's unlock button opens the upsell dialog titled with that game's name.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using lanneren.Core;
using lanneren.Properties.Langs;
using lanneren.Services;
using lanneren.Engine.Windows;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace lanneren.SolvoVia.View;

/// <summary>Pro gate upsell when catalog sources are found.</summary>
public partial class PaywallFoundGamesPanel : UserControl
{
    /// <summary>
    /// Set as the list's items source in the constructor, so adds and clears appear in the UI
    /// directly.
    /// </summary>
    private readonly ObservableCollection<PaywallMatchedGame> _paywallMatchedGames = new();
    private Action? _onUpgrade;
    private Action? _onTrial;
    private CancellationTokenSource? _refreshCts;
    /// <summary>
    /// Incremented by every refresh; the callback and completion steps compare their captured value
    /// with it to ignore stale scans.
    /// </summary>
    private int _refreshGeneration;

    public PaywallFoundGamesPanel()
    {
        InitializeComponent();
        PaywallMatchedGamesList.ItemsSource = _paywallMatchedGames;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        PaywallViewportScrollHelper.Attach(this, PaywallGamesScroll, "AppContentScroll");
        // Started without awaiting; RefreshAsync catches its own exceptions.
        _ = RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        if (PaywallMatchedGamesList == null) return;

        CancelRefresh();
        var cts = new CancellationTokenSource();
        _refreshCts = cts;
        var generation = Interlocked.Increment(ref _refreshGeneration);
        var token = cts.Token;

        try
        {
            Visibility = Visibility.Visible;
            if (PaywallGamesLoading != null) PaywallGamesLoading.Visibility = Visibility.Visible;
            if (PaywallNoFoundGamesText != null) PaywallNoFoundGamesText.Visibility = Visibility.Collapsed;
            PaywallMatchedGamesList.Visibility = Visibility.Collapsed;
            _paywallMatchedGames.Clear();

            var app = (App)Application.Current;

            var any = false;
            await PaywallCatalogMatchService.ScanIncrementalAsync(app, game =>
                {
                    // Drops matches that arrive after cancellation or after a newer refresh has
                    // raised the generation.
                    if (token.IsCancellationRequested || generation != _refreshGeneration)
                        return;

                    if (!any)
                    {
                        any = true;
                        if (PaywallGamesLoading != null) PaywallGamesLoading.Visibility = Visibility.Collapsed;
                        PaywallMatchedGamesList.Visibility = Visibility.Visible;
                    }

                    _paywallMatchedGames.Add(game);
                }, token)
                .ConfigureAwait(true);

            if (token.IsCancellationRequested || generation != _refreshGeneration)
                return;

            if (PaywallGamesLoading != null) PaywallGamesLoading.Visibility = Visibility.Collapsed;
            // With no match at all, the whole panel is hidden, not just the list.
            if (!any)
            {
                Visibility = Visibility.Collapsed;
                PaywallMatchedGamesList.Visibility = Visibility.Collapsed;
                return;
            }

            PaywallMatchedGamesList.Visibility = Visibility.Visible;
            PaywallViewportScrollHelper.Attach(
                this,
                PaywallGamesScroll,
                "AppContentScroll");
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // On failure, a panel already showing matches stays visible; only an empty one is
            // hidden, and a superseded scan changes nothing.
            if (generation != _refreshGeneration) return;
            if (PaywallGamesLoading != null) PaywallGamesLoading.Visibility = Visibility.Collapsed;
            if (_paywallMatchedGames.Count == 0)
            {
                Visibility = Visibility.Collapsed;
                PaywallMatchedGamesList.Visibility = Visibility.Collapsed;
            }
        }
    }

    private void PaywallGamesScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        e.Handled = true;
        // Delta is positive when the wheel turns away from the user, so a delta of 120 lowers the
        // offset by 120 and scrolls up; marking the event handled keeps an outer scroll viewer
        // from also moving.
        PaywallGamesScroll.ScrollToVerticalOffset(PaywallGamesScroll.VerticalOffset - e.Delta);
    }

    private void UnlockButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not PaywallMatchedGame game) return;

        PaywallCatalogUpsellDialog.Show(
            Window.GetWindow(this),
            string.Format(lang.paywall_game_upsell_title, game.Name),
            lang.paywall_game_upsell_body,
            _onUpgrade,
            _onTrial,
            Application.Current is App app && TrialUiHelper.CanOfferTrial(app));
    }
}
