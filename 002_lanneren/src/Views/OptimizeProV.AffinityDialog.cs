/*
 * Shows a modal dialog for choosing between two CPU core layouts, and handles the Affinity Pro and
 * Close Explorer toggles. In the dialog, the local tile function builds each option card and gets
 * its core map from Blueprint. Pick, the tap handlers and the final return all share the local
 * pick variable and the cards list. Each toggle handler first checks two guard flags and asks for
 * confirmation only when switching on. It then stores the result in a field, shows or hides a
 * dependent panel, persists the value and raises a mismatch notification.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Core.Compat;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace lanneren.Views;

public sealed partial class OptimizeProV : Microsoft.UI.Xaml.Controls.UserControl
{
    // Lets the user pick which core layout the performance variant uses.
    //   safe     = core 0 for background work, the rest shared
    //   improved = the given core group shared, the rest for the game
    // Returns null when the dialog is cancelled.
    async Task<string> AffinityVariantDialogAsync(int n, List<int> core0, bool improvedOk)
    {
        // pick changes only through Pick, which is called for taps on enabled tiles and once with
        // "safe". So when improvedOk is false, the method can only return "safe" or null.
        string pick = "safe"; // default = recommendation

        // tiles registry so Pick() can restyle
        var cards = new List<(string id, Border b)>();

        // kind maps a core index to 0 (game), 1 (background) or 2 (shared). A disabled tile is
        // drawn at half opacity and gets no tap handler. Every tile is added to cards so that Pick
        // can restyle it later.
        Border tile(string id, string titleKey, string tagKey, string textKey,
                        string warnKey, Func<int, int> kind, bool enabled)
        {
            var b = new Border { CornerRadius = new CornerRadius(12),
                                 Padding = new Thickness(14, 12, 14, 12),
                                 Opacity = enabled ? 1 : .5 };
            var col = new StackPanel { Spacing = 7 };
            var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            head.Children.Add(new TextBlock { Text = LangText(titleKey), FontSize = 14,
                                              FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"],
                                              Foreground = Srbrush("SwFgBrush"), VerticalAlignment = VerticalAlignment.Center });
            // The "improved" card gets the New chip styles and any other id gets the Beta ones.
            var chip = new Border { Style = (Style)Application.Current.Resources[id == "improved" ? "SwNavNewMini" : "SwNavBetaMini"], Margin = new Thickness(0) };
            chip.Child = new TextBlock { Text = LangText(tagKey), Style = (Style)Application.Current.Resources[id == "improved" ? "SwNavNewText" : "SwNavBetaText"] };
            head.Children.Add(chip);
            col.Children.Add(head);

            col.Children.Add(new TextBlock { Text = LangText(textKey), FontSize = 12, Foreground = Srbrush("SwMutedBrush"), TextWrapping = TextWrapping.Wrap });

            // Core map: game = accent, background = warn, both = hi.
            col.Children.Add(Blueprint(kind));
            // An empty warnKey, as the safe tile passes, leaves out the warning line. A disabled
            // tile shows the not-available text instead of its warning.
            if (warnKey.Length > 0) col.Children.Add(new TextBlock
            { Text = LangText(enabled ? warnKey : "pro_aff_var_improved_na"), FontSize = 11.5,
              Foreground = Srbrush("SwWarnBrush"), TextWrapping = TextWrapping.Wrap });

            b.Child = col;
            // Only enabled tiles get the hand cursor and the tap that selects them.
            if (enabled) { UiCursor.SetKind(b, "Hand"); b.Tapped += (a, e) => Pick(id); }
            AutomationProperties.SetName(b, LangText(titleKey));
            cards.Add((id, b));
            return b;
        }

        var legend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        // The third entry has an accent border so it matches the shared swatches drawn by
        // Blueprint.
        foreach (var (brush, key, border) in new[]
        {
            ("SwAccBrush",    "pro_aff_leg_game", false),
            ("SwWarnBrush",   "pro_aff_leg_bg",   false),
            ("SwCardHiBrush", "pro_aff_leg_both", true),
        })
        {
            var item = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            item.Children.Add(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(3),
                Background = Srbrush(brush), BorderBrush = border ? Srbrush("SwAccBrush") : null,
                BorderThickness = new Thickness(border ? 1 : 0), VerticalAlignment = VerticalAlignment.Center });
            item.Children.Add(new TextBlock { Text = LangText(key), FontSize = 11.5,
                Foreground = Srbrush("SwDimBrush"), VerticalAlignment = VerticalAlignment.Center });
            legend.Children.Add(item);
        }

        // Core map: up to 64 swatches.
        // kind 0 = game cores (accent), 1 = background (warn),
        //      2 = shared by both (hi, accent border).
        FrameworkElement Blueprint(Func<int, int> kind)
        {
            var wp   = new lanneren.Core.Compat.WrapPanel();
            // Draws at most 64 cores, so cores at index 64 and above get no swatch. If n is zero
            // or negative, the panel is empty.
            for (int i = 0; i < n && i < 64; i++)
            {
                // Any value other than 1 or 2 falls through to the accent (game) colour.
                int k = kind(i);
                var cell = new Border
                {
                    Width = 26, Height = 26, CornerRadius = new CornerRadius(5),
                    Background = k == 1 ? Srbrush("SwWarnBrush") : k == 2 ? Srbrush("SwCardHiBrush") : Srbrush("SwAccBrush"),
                    BorderBrush = k == 2 ? Srbrush("SwAccBrush") : null,
                    BorderThickness = new Thickness(k == 2 ? 1 : 0),
                    Margin = new Thickness(0, 0, 4, 4),
                };
                cell.Child = new TextBlock { Text = i.ToString(CultureInfo.InvariantCulture), FontSize = 10.5,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = k == 2 ? Srbrush("SwFgBrush") : Srbrush("SwAccInkBrush"),
                    FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"] };
                wp.Children.Add(cell);
            }
            return wp;
        }


        void Pick(string id)
        {
            pick = id;
            // Restyles every card: the selected one gets a 2px accent border and a soft accent
            // background, and the others get a 1px tile border and the row background.
            foreach (var (cid, cb) in cards)
            { bool on = cid == pick;
              cb.BorderBrush = Srbrush(on ? "SwAccBrush" : "SwTileBorderBrush");
              cb.BorderThickness = new Thickness(on ? 2 : 1);
              cb.Background = Srbrush(on ? "SwAccSoftBrush" : "SwRowBrush"); }
        }

        var col = new StackPanel { Spacing = 12 };
        // Width is the window width minus 140, clamped to the range 300–620. For example, 1200
        // gives 1060, which is clamped to 620, and 400 gives 260, which is raised to 300. Without
        // a XamlRoot, the 900 fallback gives 760, which becomes 620.
        col.Width = Math.Clamp(((XamlRoot?.Size.Width ?? 900) - 140), 300, 620);
        col.Children.Add(new TextBlock { Text = LangText("pro_aff_var_hint"), FontSize = 12.5,
            Foreground = Srbrush("SwMutedBrush"), TextWrapping = TextWrapping.Wrap });
        // Safe layout: core 0 is background work and every other core is shared. With n = 4, this
        // gives kinds 1, 2, 2, 2.
        col.Children.Add(tile("safe", "pro_aff_var_safe", "pro_aff_var_safe_tag", "pro_aff_var_safe_d", "",
            i => i == 0 ? 1 : 2, true));
        // Improved layout: cores listed in core0 are shared and the rest are game cores. With
        // core0 = {0, 1} and n = 4, this gives kinds 2, 2, 0, 0.
        col.Children.Add(tile("improved", "pro_aff_var_improved", "pro_aff_var_improved_tag", "pro_aff_var_improved_d", "pro_aff_var_improved_warn",
            i => core0.Contains(i) ? 2 : 0,
            improvedOk));
        col.Children.Add(legend);
        // Applies the selection style before the dialog opens, so the safe card already appears
        // selected.
        Pick(pick);

        var dlg = new ContentDialog
        {
            Title = LangText("pro_aff_var_title"),
            Content = new ScrollViewer { Content = col, MaxHeight = 560,
                                         VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                         Padding = new Thickness(0,0,12,0) },
            PrimaryButtonText = LangText("pro_aff_var_apply"),
            CloseButtonText = LangText("cfg_adv_cancel"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = this.XamlRoot,
        };
        // Wider dialog so the options have room.
        dlg.Resources["ContentDialogMaxWidth"] = 720d;
        // Keys ending in PointerOver get the highlight accent brush, and the normal and Pressed
        // keys get the plain accent brush.
        foreach (var k in new[] { "AccentButtonBackground", "AccentButtonBackgroundPointerOver",
                                  "AccentButtonBackgroundPressed", "AccentButtonBorderBrush",
                                  "AccentButtonBorderBrushPointerOver", "AccentButtonBorderBrushPressed" })
            dlg.Resources[k] = Srbrush(k.EndsWith("PointerOver", StringComparison.Ordinal) ? "SwAccHiBrush" : "SwAccBrush");
        foreach (var k in new[] { "AccentButtonForeground", "AccentButtonForegroundPointerOver",
                                  "AccentButtonForegroundPressed" })
            dlg.Resources[k] = Srbrush("SwAccInkBrush");
        // The background and border are set both as resources and as properties.
        dlg.Resources["ContentDialogBackground"] = Srbrush("SwPopupBrush");
        dlg.Resources["ContentDialogBorderBrush"] = Srbrush("SwTileBorderBrush");
        dlg.Background  = Srbrush("SwPopupBrush");
        dlg.BorderBrush = Srbrush("SwTileBorderBrush");

        // Apply returns the last picked id, and Cancel or any other way of closing returns null.
        return await dlg.ShowAsync() == ContentDialogResult.Primary ? pick : null;
    }

    /// <summary>
    /// Affinity Pro toggle; turning it on asks for confirmation when the hardware advice is against it.
    /// </summary>
    private async void BtnAfinity_pro_new_Toggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // While _syncingProToggles is set or before _proSettingsReady, the handler returns without
        // storing, persisting or notifying anything.
        if (_syncingProToggles || !_proSettingsReady) return;
        bool wantOn = Afinity_pro_new.IsOn;
        var advice = lanneren.Engine.HwOptionAdvisor.Evaluate();
        // Confirmation is requested only when switching on, and a refusal stores off.
        // ConfigureAwait(true) resumes on the UI thread, which the following lines need because
        // they change element visibility.
        if (wantOn && !await ConfirmHwEnableAsync(Afinity_pro_new, advice.Affinity,
                "affinity_low_threads_title", "CPU core control", advice.AffinityOffReason).ConfigureAwait(true))
            wantOn = false;
        _affinityProOnOff = wantOn;
        // The core control panel is shown only while the stored value is on.
        OptimizeCoreControl.Visibility = _affinityProOnOff ? Visibility.Visible : Visibility.Collapsed;
        PersistProBool("Afinity_pro", _affinityProOnOff);
        // Runs after the value is persisted, so the mismatch notification follows the saved state.
        NotifyHwMismatchChanged();
    }

    /// <summary>
    /// Close Explorer toggle; turning it on asks for confirmation when the hardware advice is against it.
    /// </summary>
    private async void BtnExplorer_exe_new_Toggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Uses the same guard flags as the affinity handler, for the same reason.
        if (_syncingProToggles || !_proSettingsReady) return;
        bool wantOn = BtnExplorer_exe_new.IsOn;
        var advice = lanneren.Engine.HwOptionAdvisor.Evaluate();
        // As with affinity, a refused confirmation turns the requested on into a stored off.
        if (wantOn && !await ConfirmHwEnableAsync(BtnExplorer_exe_new, advice.Explorer,
                "TurnOfUserInterface", "Close Explorer", advice.ExplorerOffReason).ConfigureAwait(true))
            wantOn = false;
        _explorerExe = wantOn;
        this.BtnExplorer_exe_mask_new_stackpanel.Visibility = _explorerExe ? Visibility.Visible : Visibility.Collapsed;
        PersistProBool("explorer_exe", _explorerExe);
        // The change is forwarded to the mobile server only when both AppCurrent and its
        // _mobileServer are non-null.
        AppCurrent?._mobileServer?.SendOptionChangeONOFF("OptimizePro_explorer", _explorerExe);
        NotifyHwMismatchChanged();
    }
}
