/*
 * Runs the shell's sidebar footer layout, the colours of the nav items and the theme wash, plus
 * two overlay cards: a guided tour and a health-run progress card. The tour keeps its state in
 * _tourSteps and _tourIndex: StartOptimizeTour builds the steps, the Next and Back handlers move
 * the index, ApplyTourStep renders the current step and switches the sidebar panel, and
 * StopOptimizeTour clears everything. A health run is driven from outside: BeginHealthRun, then
 * SetHealthRunStep for each action, then FinishHealthRun, and HideHealthRun when the user
 * confirms. A tour cannot start while HealthRunActive is set, and BeginHealthRun ends any open
 * tour first. The dot and label lists that FillHealthRunList builds line up index for index with
 * _healthRunActions.
 */
using CommunityToolkit.WinUI.Helpers;
using H.NotifyIcon;
using LibreHardwareMonitor.Hardware;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using Svg;
using Newtonsoft.Json;
using lanneren.Core;
using lanneren.Engine;
using lanneren.Models;
using lanneren.Services;
using lanneren.Views;
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace lanneren.Shell;

public sealed partial class AppShell : UserControl
{
    private void ApplyNavFooterLayout()
    {
        // In collapsed (icon-only) mode the footer stacks vertically. The account text is hidden,
        // and Friends and the collapse button drop from row 0, column 1 to row 1, column 0 under
        // the account button. Expanded mode keeps them beside it on one row.
        bool icons = _navCollapsed;
        NavAccountText.Visibility = icons ? Visibility.Collapsed : Visibility.Visible;
        Menu_Account.Margin = icons ? new Thickness(8, 0, 8, 0) : new Thickness(8, 0, 4, 0);
        Grid.SetRow(Menu_Friends, icons ? 1 : 0);
        Grid.SetColumn(Menu_Friends, icons ? 0 : 1);
        Menu_Friends.HorizontalAlignment = HorizontalAlignment.Left;
        Menu_Friends.Margin = icons ? new Thickness(8, 2, 0, 0) : new Thickness(0, 0, 8, 0);
        Radio_menu_tail.Orientation = icons ? Orientation.Vertical : Orientation.Horizontal;
        Grid.SetRow(NavCollapseBtn, icons ? 1 : 0);
        Grid.SetColumn(NavCollapseBtn, icons ? 0 : 1);
        NavCollapseBtn.HorizontalAlignment = HorizontalAlignment.Left;
        NavCollapseBtn.Margin = icons ? new Thickness(10, 2, 0, 0) : new Thickness(0, 0, 8, 0);
    }

    private IEnumerable<RadioButton> EnumNavRadios()
    {
        foreach (var radio in EnumerateSidebarMenuLeaves())
            yield return radio;
    }

    /// <summary>
    /// Colours every sidebar radio by its checked state. The checked item gets the foreground brush
    /// and accent icon strokes, and the others get the muted brush for both.
    /// </summary>
    private void SyncNavItemChrome()
    {
        var accent = (Brush)Application.Current.Resources["SwAccHiBrush"];
        var muted = (Brush)Application.Current.Resources["SwMutedBrush"];
        var fg = (Brush)Application.Current.Resources["SwFgBrush"];
        foreach (var radio in EnumNavRadios())
        {
            bool on = radio.IsChecked == true;
            radio.Foreground = on ? fg : muted;
            // Only radios whose Content is a Panel are searched for icons. Other radios still get
            // their Foreground set above.
            if (radio.Content is not Panel itemStack)
                continue;
            foreach (UIElement child in itemStack.Children)
            {
                // Only Path shapes sitting directly in the item's panel are recoloured. Nested
                // shapes or other icon types are left as they are.
                if (child is Microsoft.UI.Xaml.Shapes.Path pathIcon)
                    pathIcon.Stroke = on ? accent : muted;
            }
        }
    }

    private void OnRedesignThemeChanged(string theme)
    {
        // Queues the chrome update on this control's DispatcherQueue, so the element changes run
        // on its UI thread whatever thread raised the theme change.
        DispatcherQueue.TryEnqueue(() => ApplyThemeChrome(theme));
    }

    private void ApplyThemeChrome(string theme)
    {
        // Does nothing until the AuroraWash element exists. The wash is shown only for glass
        // themes, but its gradient colours are still written when it is collapsed.
        if (AuroraWash is null)
            return;
        bool glass = RedesignThemeService.IsGlass(theme);
        AuroraWash.Visibility = glass ? Visibility.Visible : Visibility.Collapsed;

        var (top, bottom, clear) = RedesignThemeService.WashColors(theme);
        if (AuroraWashTop is not null) AuroraWashTop.Color = top;
        if (AuroraWashBottom is not null) AuroraWashBottom.Color = bottom;
        if (AuroraWashTopFade is not null) AuroraWashTopFade.Color = clear;
        if (AuroraWashBottomFade is not null) AuroraWashBottomFade.Color = clear;
    }

    private void StartCtaGlow()
    {
        if (HeaderCtaGlow is null)
            return;
        // Stops any running glow storyboard and leaves the glow static at 10% opacity and unit
        // scale.
        _ctaGlowSb?.Stop();
        _ctaGlowSb = null;
        HeaderCtaGlow.Opacity = 0.10;
        if (HeaderCtaGlowXf is not null)
        {
            HeaderCtaGlowXf.ScaleX = 1;
            HeaderCtaGlowXf.ScaleY = 1;
        }
    }

    private void StartOptimizeTour()
    {
        // A tour cannot open over an active health run. A finished but still visible run card is
        // hidden, so the two cards never overlap.
        if (HealthRunActive)
            return;
        HideHealthRun();
        bool pro = Application.Current is App app && app.HasProCatalogAccess();
        // The step list depends on whether the app grants pro catalogue access. Its shape
        // therefore differs between pro and free users.
        _tourSteps = OptimizeTour.Build(pro);
        _tourIndex = 0;
        if (TourCard is not null)
            TourCard.Visibility = Visibility.Visible;
        if (TourCardShift is not null)
        {
            // Resets any earlier drag offset, so each new tour starts with the card in its layout
            // position.
            TourCardShift.X = 0;
            TourCardShift.Y = 0;
        }
        ApplyTourStep();
        // Asks for a blur/acrylic refresh once the card has just become visible.
        BlurAcrylicRefreshHelper.ScheduleRefresh(TourCard);
    }

    private void TourSkip_Click(object sender, RoutedEventArgs e) => StopOptimizeTour();

    private void TourBack_Click(object sender, RoutedEventArgs e)
    {
        // Back does nothing on the first step or after the tour has ended.
        if (_tourSteps is null || _tourIndex <= 0)
            return;
        _tourIndex--;
        ApplyTourStep();
    }

    private void TourHelpSite_Click(object sender, RoutedEventArgs e)
        => new Functions().OpenBrowserSafe(OptimizeTour.HelpUrl(), TrayUrlBrowserMode.ReuseTab, null);

    private void TourDiscord_Click(object sender, RoutedEventArgs e)
        => new Functions().OpenBrowserSafe("https://chat.example", TrayUrlBrowserMode.ReuseTab, null);

    private void TourNext_Click(object sender, RoutedEventArgs e)
    {
        if (_tourSteps is null || _tourSteps.Count == 0)
        {
            StopOptimizeTour();
            return;
        }

        // An upsell step opens the purchase flow and then still advances. So Next on an upsell
        // step both opens the purchase flow and moves the tour on.
        var st = _tourSteps[_tourIndex];
        if (st.Upsell)
            TrialUpsellService.OpenPurchase("optimize_tour", true);

        // With 5 steps, Next on index 4 closes the tour instead of going to index 5. The button
        // text shows "done" on that step.
        if (_tourIndex >= _tourSteps.Count - 1)
        {
            StopOptimizeTour();
            return;
        }

        _tourIndex++;
        ApplyTourStep();
    }

    private void TourDrag_Pressed(object sender, PointerRoutedEventArgs e)
    {
        if (TourCardShift is null || sender is not UIElement drag)
            return;
        _tourDrag = true;
        // Records the pointer and the card offset at press time. Moves are then applied as deltas
        // from these. Capturing the pointer keeps move events coming when the pointer leaves the
        // drag handle.
        _tourDragPt = e.GetCurrentPoint(this).Position;
        _tourDragX = TourCardShift.X;
        _tourDragY = TourCardShift.Y;
        drag.CapturePointer(e.Pointer);
    }

    private void TourDrag_Moved(object sender, PointerRoutedEventArgs e)
    {
        if (!_tourDrag || TourCardShift is null || TourCard is null)
            return;
        var p = e.GetCurrentPoint(this).Position;
        // The new offset is the starting offset plus how far the pointer has moved since it was
        // pressed, in this control's coordinates.
        double nx = _tourDragX + (p.X - _tourDragPt.X);
        double ny = _tourDragY + (p.Y - _tourDragPt.Y);
        // The card can move left and up by at most the free space less margins, and only 16 px
        // right or down. For a 1000 px wide shell and a 300 px card, maxX is 672, so X stays
        // within -672..16. Math.Max keeps the range valid when the card is wider than the shell.
        double maxX = Math.Max(0, ActualWidth - TourCard.ActualWidth - 28);
        double maxY = Math.Max(0, ActualHeight - TourCard.ActualHeight - 64);
        TourCardShift.X = Math.Clamp(nx, -maxX, 16);
        TourCardShift.Y = Math.Clamp(ny, -maxY, 16);
    }

    private void TourDrag_Released(object sender, PointerRoutedEventArgs e)
    {
        // Ends the drag even if capture was already lost. Moved events are ignored from here on.
        _tourDrag = false;
        if (sender is UIElement drag)
            drag.ReleasePointerCapture(e.Pointer);
    }

    private void StopOptimizeTour()
    {
        // Clears the steps, which is also how pending highlight callbacks know the tour is gone.
        // It then hides the card, stops the float animation and clears any search highlight.
        _tourSteps = null;
        _tourIndex = 0;
        if (TourCard is not null)
            TourCard.Visibility = Visibility.Collapsed;
        _tourFloatSb?.Stop();
        _tourFloatSb = null;
        ClearSearchHighlight();
    }

    public void BeginHealthRun(IReadOnlyList<CockpitHealthAction> actions)
    {
        // Closes any open tour and resets the cancel flag before marking the run active.
        StopOptimizeTour();
        _healthRunCancel = false;
        HealthRunActive = true;
        // Null becomes an empty list. With no actions the card shows only the lead text and no
        // step is marked running.
        _healthRunActions = actions ?? Array.Empty<CockpitHealthAction>();
        if (HealthRunCard is not null)
        {
            HealthRunCard.Visibility = Visibility.Visible;
            BlurAcrylicRefreshHelper.ScheduleRefresh(HealthRunCard);
        }
        if (HealthRunStopBtn is not null)
        {
            HealthRunStopBtn.Visibility = Visibility.Visible;
            HealthRunStopBtn.IsEnabled = true;
        }
        if (HealthRunOkBtn is not null)
            HealthRunOkBtn.Visibility = Visibility.Collapsed;
        if (HealthRunBar is not null)
            HealthRunBar.Visibility = Visibility.Visible;
        if (HealthRunCharacter is not null)
            HealthRunCharacter.Source = EmbeddedAssets.GetBitmap("characters/tour/point.png", 280);
        if (HealthRunTitle is not null)
            HealthRunTitle.Text = LangExtension.Get("cockpit_health_run_title", null);
        if (HealthRunBody is not null)
            HealthRunBody.Text = LangExtension.Get("cockpit_health_actions_lead", null);
        FillHealthRunList(_healthRunActions);
        if (_healthRunActions.Count > 0)
            SetHealthRunStep(0, CockpitHealthRunState.Running);
    }

    public void SetHealthRunStep(int index, CockpitHealthRunState state)
    {
        // Indexes outside the action list are ignored, so callers can report freely.
        if (index < 0 || index >= _healthRunActions.Count)
            return;
        if (HealthRunStepLabel is not null)
            HealthRunStepLabel.Text = $"{index + 1} / {_healthRunActions.Count}";
        var action = _healthRunActions[index];
        // Title is preferred and Label is the fallback. The same rule names the rows in
        // FillHealthRunList.
        string name = string.IsNullOrWhiteSpace(action.Title) ? action.Label : action.Title;
        if (HealthRunTitle is not null)
            HealthRunTitle.Text = state == CockpitHealthRunState.Running
                ? string.Format(LangExtension.Get("cockpit_health_run_now", null), name)
                : name;
        if (HealthRunBody is not null)
            HealthRunBody.Text = string.IsNullOrWhiteSpace(action.Why) ? action.Label : action.Why;
        ApplyHealthRunRow(index, state);
        // When a step starts running, every later row is reset to Pending. Re-running an earlier
        // index therefore clears later Done/Fail marks.
        if (state == CockpitHealthRunState.Running)
        {
            for (int later = index + 1; later < _healthRunActions.Count; later++)
                ApplyHealthRunRow(later, CockpitHealthRunState.Pending);
        }
    }

    public void FinishHealthRun(bool cancelled)
    {
        // The step label always shows the full count (e.g. "5 / 5"), even after a cancel. Only the
        // title tells stopped and done apart.
        HealthRunActive = false;
        if (HealthRunBar is not null)
            HealthRunBar.Visibility = Visibility.Collapsed;
        if (HealthRunStopBtn is not null)
            HealthRunStopBtn.Visibility = Visibility.Collapsed;
        if (HealthRunOkBtn is not null)
            HealthRunOkBtn.Visibility = Visibility.Visible;
        if (HealthRunCharacter is not null)
            HealthRunCharacter.Source = EmbeddedAssets.GetBitmap("characters/tour/cheer.png", 280);
        if (HealthRunTitle is not null)
            HealthRunTitle.Text = cancelled ? LangExtension.Get("cockpit_health_run_stopped", null) : LangExtension.Get("cockpit_health_run_done", null);
        if (HealthRunBody is not null)
            HealthRunBody.Text = LangExtension.Get("cockpit_health_run_done_body", null);
        if (HealthRunStepLabel is not null)
            HealthRunStepLabel.Text = $"{_healthRunActions.Count} / {_healthRunActions.Count}";
    }

    public void HideHealthRun()
    {
        // Resets all run state and empties the row list. Any later SetHealthRunStep calls fall
        // outside the now-empty action list and do nothing.
        HealthRunActive = false;
        _healthRunCancel = false;
        _healthRunActions = Array.Empty<CockpitHealthAction>();
        _healthRunDots.Clear();
        _healthRunLabels.Clear();
        HealthRunList?.Children.Clear();
        if (HealthRunCard is not null)
            HealthRunCard.Visibility = Visibility.Collapsed;
    }

    private void HealthRunStop_Click(object sender, RoutedEventArgs e)
    {
        // Only raises the cancel flag and disables the button. The run itself ends when
        // FinishHealthRun is called.
        _healthRunCancel = true;
        if (HealthRunStopBtn is not null)
            HealthRunStopBtn.IsEnabled = false;
        if (HealthRunBody is not null)
            HealthRunBody.Text = LangExtension.Get("cockpit_health_run_stopping", null);
    }

    private void HealthRunOk_Click(object sender, RoutedEventArgs e) => HideHealthRun();

    private void FillHealthRunList(IReadOnlyList<CockpitHealthAction> actions)
    {
        // The dot and label lists are rebuilt in step with the rows. ApplyHealthRunRow reads them
        // by action index, so they must stay the same length as the actions.
        _healthRunDots.Clear();
        _healthRunLabels.Clear();
        if (HealthRunList is null)
            return;
        HealthRunList.Children.Clear();
        var muted = Application.Current.Resources["SwMutedBrush"] as Brush;
        var dim = Application.Current.Resources["SwDimBrush"] as Brush;
        // Each row is a two-column grid: a fixed 8 px dot, then a label that wraps in the
        // remaining width. Rows start dimmed, as not yet run.
        for (int i = 0; i < actions.Count; i++)
        {
            var action = actions[i];
            var dot = new Ellipse { Width = 8, Height = 8, Fill = dim };
            var label = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(action.Title) ? action.Label : action.Title,
                FontFamily = Application.Current.Resources["SwFont"] as FontFamily,
                FontSize = 12.5,
                Foreground = muted,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(label, 1);
            row.Children.Add(dot);
            row.Children.Add(label);
            HealthRunList.Children.Add(row);
            _healthRunDots.Add(dot);
            _healthRunLabels.Add(label);
        }
    }

    private void ApplyHealthRunRow(int index, CockpitHealthRunState state)
    {
        // Checks against the dot list rather than the actions. If HealthRunList was missing when
        // the rows were built, every row update is skipped.
        if (index < 0 || index >= _healthRunDots.Count)
            return;
        var ok = (Brush)Application.Current.Resources["SwAccBrush"];
        var warn = (Brush)Application.Current.Resources["SwWarnBrush"];
        var muted = (Brush)Application.Current.Resources["SwMutedBrush"];
        var dim = (Brush)Application.Current.Resources["SwDimBrush"];
        var fg = (Brush)Application.Current.Resources["SwFgBrush"];
        var dot = _healthRunDots[index];
        // Running and Done share the same brush, so a row's dot and text do not change when it
        // finishes. Only Fail stands out, in the warning brush.
        dot.Fill = state switch
        {
            CockpitHealthRunState.Running => ok,
            CockpitHealthRunState.Done => ok,
            CockpitHealthRunState.Fail => warn,
            CockpitHealthRunState.Skipped => dim,
            _ => dim
        };
        var label = _healthRunLabels[index];
        label.Foreground = state switch
        {
            CockpitHealthRunState.Running => fg,
            CockpitHealthRunState.Done => fg,
            CockpitHealthRunState.Fail => warn,
            _ => muted
        };
        // Pending and Skipped rows are faded to 70% opacity. Every other state is drawn fully
        // opaque.
        label.Opacity = state == CockpitHealthRunState.Pending || state == CockpitHealthRunState.Skipped ? 0.7 : 1;
        if (HealthRunStopBtn is not null)
            HealthRunStopBtn.IsEnabled = HealthRunActive && !_healthRunCancel;
    }

    private void ApplyTourStep()
    {
        // An out-of-range index or missing steps ends the tour rather than rendering a stale card.
        if (_tourSteps is null || _tourIndex < 0 || _tourIndex >= _tourSteps.Count)
        {
            StopOptimizeTour();
            return;
        }

        var step = _tourSteps[_tourIndex];
        if (TourStepLabel is not null)
            TourStepLabel.Text = $"{_tourIndex + 1} / {_tourSteps.Count}";
        if (TourTitle is not null)
            TourTitle.Text = OptimizeTour.Title(step);
        if (TourBody is not null)
            TourBody.Text = OptimizeTour.Body(step);

        if (TourNextBtn is not null)
        {
            bool last = _tourIndex >= _tourSteps.Count - 1;
            // Button text by priority: "done" on the last step, the pro call-to-action on upsell
            // steps, otherwise "next".
            TourNextBtn.Content = last
                ? LangExtension.Get("tour_done", null)
                : step.Upsell ? LangExtension.Get("nav_search_pro_cta", null) : LangExtension.Get("tour_next", null);
        }

        if (TourBackBtn is not null)
            TourBackBtn.Visibility = _tourIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (TourLinks is not null)
            TourLinks.Visibility = step.HelpLinks ? Visibility.Visible : Visibility.Collapsed;
        if (TourSkipBtn is not null)
            TourSkipBtn.Visibility = _tourIndex >= _tourSteps.Count - 1 ? Visibility.Collapsed : Visibility.Visible;

        FillTourDots(_tourIndex, _tourSteps.Count);
        ApplyTourCharacter(step);

        // Moves the sidebar to the step's panel by its radio name. Setting IsChecked to true on an
        // already checked radio changes nothing, so that case calls ShowPanel directly.
        var row = EnumNavRadios().FirstOrDefault(r => r.Name == step.NavName);
        if (row is not null)
        {
            if (row.IsChecked == true)
                ShowPanel(row);
            else
                row.IsChecked = true;
        }

        if (!string.IsNullOrWhiteSpace(step.Highlight))
        {
            // The pulse is deferred until after the panel switch. The captured epoch lets it bail
            // out if the highlight epoch has moved on or the tour has stopped in the meantime.
            int epoch = _searchHighlightEpoch;
            DispatcherQueue.TryEnqueue(() =>
            {
                if (epoch != _searchHighlightEpoch || _tourSteps is null)
                    return;
                PulseSearchTarget(step.NavName, step.Highlight!);
            });
        }
    }

    private void ApplyTourCharacter(OptimizeTourStep step)
    {
        if (TourCharacter is null)
            return;
        // Chooses the character pose from the step's title key. Any key not listed falls back to
        // the floating pose.
        string path = step.TitleKey switch
        {
            "tour_welcome_title" => "characters/tour/cheer.png",
            "tour_kokpit_title" => "characters/tour/float.png",
            "tour_basic_title" or "tour_quick_title" or "tour_games_title" => "characters/tour/point.png",
            "tour_upsell_title" or "tour_pro_title" or "tour_support_title" or "tour_apps_title" => "characters/tour/cheer.png",
            "tour_finish_title" or "tour_end_title" or "tour_pc_title" => "characters/tour/book.png",
            "tour_pro_setup_title" => "characters/tour/point.png",
            _ => "characters/tour/float.png"
        };
        TourCharacter.Source = EmbeddedAssets.GetBitmap(path, 360);
        // Starts the tour float animation after each character change; StopOptimizeTour is what
        // stops it.
        StartTourFloat();
    }
}
