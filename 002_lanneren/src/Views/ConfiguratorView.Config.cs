using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Services;
using lanneren.Services.Config;

namespace lanneren.Views;

// The page's own members its parts call: PRO state now, scope and length changes, toasts, the
// failure / second-arena / PRO strip cards of a result, history actions and the advanced dialog.
public sealed partial class ConfiguratorView
{
    private enum ToastKind { Info, Warn }

    /// <summary>PRO access right now (the licence can change while the page is open).</summary>
    private static bool ProNow()
    {
        try { return (Application.Current as App)?.HasProCatalogAccess() == true; }
        catch { return false; }
    }

    private void RefreshNow() => BuildStart();

    /// <summary>Re-renders the settings list after a scope chip changed (the start panel is rebuilt by the caller).</summary>
    private void BuildList() { if (SettingsScroll.Visibility == Visibility.Visible) BuildSettings(); }

    /// <summary>Saves the answers (the length picker, the chips) and redraws the start panel.</summary>
    private void SaveState() => Configurator.SaveAnswers(_answers);
    private void Render() => BuildStart();

    /// <summary>Picks the scope segment: rec, full or pick (ScopePicks order).</summary>
    private void SetScope(string scope)
    {
        ScopePicks(_answers)[scope == "rec" ? 0 : scope == "full" ? 1 : 2]();
        ScopeChanged();
    }

    /// <summary>Whether an advanced test is set differently from the default (recommended) scope.</summary>
    private static bool IsAdvChanged(ConfigAnswers a, string test) => a.Wants(test) != new ConfigAnswers().Wants(test);

    /// <summary>Styles the coverage dialog's arena cards: the picked one gets the accent border.</summary>
    private static void RestyleArenaTiles(List<(string Id, Border Card, TextBlock Label)> tiles, string pick)
    {
        foreach (var (id, card, label) in tiles)
        {
            bool on = id == pick;
            card.BorderBrush = Res<Brush>(on ? "SwAccBrush" : "SwTileBorderBrush");
            card.BorderThickness = new Thickness(on ? 2 : 1);
            card.Background = Res<Brush>(on ? "SwAccSoftBrush" : "SwRowBrush");
            label.Foreground = Res<Brush>(on ? "SwFgBrush" : "SwMutedBrush");
        }
    }

    /// <summary>A short note anchored to an element.</summary>
    private static void ToastAt(FrameworkElement target, ToastKind kind, string text)
    {
        var tb = new TextBlock { Text = text, FontSize = 12, MaxWidth = 320, TextWrapping = TextWrapping.Wrap,
            Foreground = Res<Brush>(kind == ToastKind.Warn ? "SwWarnBrush" : "SwFgBrush") };
        new Flyout { Content = tb }.ShowAt(target);
    }

    private void HideResults()
    {
        _showResult = false;
        _shown = null;
        ResultPanel.Children.Clear();
        Refresh();
    }

    /// <summary>A run that did not finish: stopped by the user, or why it failed.</summary>
    private Border FailCard(ConfigResult r)
    {
        var card = Card(false);
        var stack = new StackPanel { Spacing = 10 };
        bool stopped = r.Phase == "stop";
        string why = stopped ? T("cfg_hist_unfinished") : r.Id == Configurator.Last?.Id && Configurator.Error is { Length: > 0 } e ? e : T("cfg_hist_error");
        stack.Children.Add(Head("M12,3 A9,9 0 1 0 12.01,3 Z M12,11 V16.5 M12,7.6 V7.7", T(stopped ? "cfg_hist_unfinished" : "cfg_hist_error"), why, 42));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actions.Children.Add(NewTestButton());
        var discard = new Button { Content = T("cfg_discard"), Style = (Style)Resources["CfgSmallButton"] };
        discard.Click += (_, _) => HideResults();
        actions.Children.Add(discard);
        stack.Children.Add(actions);
        card.Child = stack;
        return card;
    }

    /// <summary>The second arena's measurement: its before/after and what it kept.</summary>
    private Border SecondCard(ConfigResult r, SeekView two)
    {
        var card = Card(false);
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(Head("M4.6,17.2 A8,8 0 1 1 19.4,17.2 M12,14.6 L16,9.6 M8.2,17.2 L15.8,17.2",
            T("cfg_second_title"), Configurator.ArenaName(r.Arena2), 42));
        if (two.BeforeAvg > 0 && two.AfterAvg > 0)
        {
            double avg = (two.AfterAvg - two.BeforeAvg) / two.BeforeAvg * 100;
            double low = two.BeforeLow > 0 && two.AfterLow > 0 ? (two.AfterLow - two.BeforeLow) / two.BeforeLow * 100 : 0;
            stack.Children.Add(Rows(new (string, string, string?)[]
            {
                (T("cfg_res_avg"), two.BeforeAvg.ToString("0", Cul) + " → " + two.AfterAvg.ToString("0", Cul) + " FPS (" + Pct(avg) + ")", avg >= 0.05 ? "SwAccBrush" : null),
                (T("cfg_res_low"), two.BeforeLow.ToString("0", Cul) + " → " + two.AfterLow.ToString("0", Cul) + " FPS (" + Pct(low) + ")", low >= 0.05 ? "SwAccBrush" : null),
            }));
        }
        if (two.Picks.Count > 0)
            stack.Children.Add(Chips(two.Picks.Select(p => p.Title), "SwAccBrush"));
        card.Child = stack;
        return card;
    }

    /// <summary>Free result footer: what PRO would have measured, with the purchase button.</summary>
    private FrameworkElement HeroProStrip(bool improved)
    {
        var row = new Grid { ColumnSpacing = 12, Margin = new Thickness(0, 4, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new TextBlock { Text = T(improved ? "cfg_out_pro_free" : "cfg_res_title_free_none"), Style = (Style)Resources["CfgCap"],
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center });
        var buy = new Button { Content = T("cfg_pro_buy"), Style = Res<Style>("SwAccentButton"), MinHeight = 34 };
        buy.Click += (_, _) => Safe(() => TrialUpsellService.OpenPurchase("configurator", false), "StripBuy");
        Grid.SetColumn(buy, 1);
        row.Children.Add(buy);
        return row;
    }

    /// <summary>History: shows a stored result on the main tab.</summary>
    private void OpenResult(ConfigResult r) => Safe(() =>
    {
        _shown = r;
        _showResult = true;
        BuildResult(r);
        TabMain.IsChecked = true;
        Refresh();
    }, "HistoryOpen");

    /// <summary>History: removes a stored result after the user confirms.</summary>
    private async void ConfirmRemove(ConfigResult r)
    {
        try
        {
            var dlg = new ContentDialog
            {
                Title = T("cfg_history_remove"),
                PrimaryButtonText = T("cfg_history_remove"),
                CloseButtonText = T("cfg_adv_cancel"),
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot,
            };
            if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
            Configurator.RemoveHistory(r.Id);
            BuildHistory();
        }
        catch (Exception) { }
    }

    /// <summary>The advanced tests picker: a card per test; the primary button keeps the choice as a hand-picked scope.</summary>
    private async Task AdvancedDialogAsync(ConfigAnswers a)
    {
        var count = new TextBlock { Style = (Style)Resources["CfgCap"] };
        var wrap = new lanneren.Core.Compat.WrapPanel();
        var col = new StackPanel { Spacing = 10, Children = { count, wrap } };
        var dlg = new ContentDialog
        {
            Title = T("cfg_adv_title"),
            Content = new ScrollViewer { Content = col, MaxHeight = 520 },
            PrimaryButtonText = T("ok"),
            SecondaryButtonText = T("cfg_adv_all"),
            CloseButtonText = T("cfg_adv_cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot,
        };
        AutomationProperties.SetAutomationId(dlg, "CfgAdvanced");
        var picked = WireAdvancedPicker(dlg, a, count, item =>
        {
            var iconHost = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(8) };
            var title = new TextBlock { Text = T(item.Item2), FontSize = 12.5, FontFamily = Res<FontFamily>("SwFontSemiBold"), VerticalAlignment = VerticalAlignment.Center };
            var mark = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1) };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { iconHost, title, mark } };
            var card = new Border { BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 8, 12, 8),
                Margin = new Thickness(0, 0, 8, 8), Child = row };
            wrap.Children.Add(card);
            return (card, iconHost, title, mark);
        });
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        a.Scope = "pick";
        a.Tests = ConfigAnswers.AllTests.Where(picked.Contains).ToList();
        foreach (var t in a.Tests) a.Allow.Remove(t);
        ScopeChanged();
    }
}
