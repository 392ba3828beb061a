/*
 * Handles the system-optimization switches and their sub-options in the OptimizeSystem view, along
 * with the Polish/English text for the category navigation and several option cards. Each switch
 * handler shown passes its switch, a work delegate and a flag setter to RunToggle. The mouse and
 * Explorer handlers also read the live settings back after switching on and bind them into the
 * sub-option controls on the UI dispatcher. A shared _syncingToggles flag marks control changes
 * made by code, so event handlers that would otherwise apply settings return early. Sub-option
 * checkboxes, label taps and the mouse combo and slider apply only while their parent switch is
 * on. Picking a category shows one of four grids, then refreshes the copy, the card layout, the
 * summary and the sticky bounds.
 */
using H.NotifyIcon.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System;
using System.Collections.Generic;
using lanneren.Scripts;
using lanneren.Scripts.SystemOpt;
using lanneren.Services;
using lanneren.Models;
using lanneren.Core;
using lanneren.Core.Compat;
using lanneren.Engine.Management;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using System.Security.Principal;
using System.IO;
using System.Windows.Input;
using Windows.UI;
using H.NotifyIcon;
using Windows.Graphics;
using WinRT.Interop;

namespace lanneren.Views;

public sealed partial class OptimizeSystem : UserControl
{
    // ── Prywatność ──
    private void OptimizeSearchHighlights_Click(object sender, RoutedEventArgs e) => RunToggle(OptimizeSearchHighlights, OptimizeSearchHighlightsWork, v => OptimizeSearchHighlightsBool = v);

    // Ustawienia / Wygląd / Explorer
    private void OptimizeMenuDelay_Click(object sender, RoutedEventArgs e)
    {
        // Ignoruj zdarzenie wywołane przez kod (odśwież), nie przez klik.
        if (_syncingToggles) return;
        Core.CrashProbe.Line("SYS-TOGGLE OptimizeMenuDelay click");
        // The option is marked seen before SyncSystemNew runs, so the same click hides this
        // option's dot and recomputes the Look badge.
        Core.SeenNew.Mark("sys-menu");
        SyncSystemNew();
        RunToggle(OptimizeMenuDelay, OptimizeMenuDelayWork, v => OptimizeMenuDelayBool = v);
    }

    private void OptimizeStartRec_Click(object sender, RoutedEventArgs e)
    {
        if (_syncingToggles) return;
        // This handler has the same code-driven guard as the menu delay handler, but it uses its
        // own "sys-start" key, so each option clears only its own dot.
        Core.CrashProbe.Line("SYS-TOGGLE OptimizeStartRec click");
        Core.SeenNew.Mark("sys-start");
        SyncSystemNew();
        RunToggle(OptimizeStartRec, OptimizeStartRecWork, v => OptimizeStartRecBool = v);
    }
    // Dwie nowe opcje Wyglądu mają kropkę, zanim użytkownik je otworzy.
    private void SyncSystemNew()
    {
        // The menu delay dot stays visible until "sys-menu" has been marked seen.
        if (SysNewMenuDelay != null) SysNewMenuDelay.Visibility = Core.SeenNew.Has("sys-menu") ? Visibility.Collapsed : Visibility.Visible;
        // The Start recommendations option counts only while its card is visible. A missing card
        // compares as not visible, so startOn is false.
        bool startOn = StartRecCard?.Visibility == Visibility.Visible;
        if (SysNewStartRec != null) SysNewStartRec.Visibility = (startOn && !Core.SeenNew.Has("sys-start")) ? Visibility.Visible : Visibility.Collapsed;
        // The "system" group lists only the ids whose cards can be seen, so Pending("system")
        // never waits on a hidden Start card. For example, with the card collapsed and "sys-menu"
        // already seen, the group is just "sys-menu" and the badge is hidden.
        var ids = new List<string> { "sys-menu" };
        if (startOn) ids.Add("sys-start");
        Core.SeenNew.SetGroup("system", ids.ToArray());
        if (SysNewLook != null) SysNewLook.Visibility = Core.SeenNew.Pending("system") ? Visibility.Visible : Visibility.Collapsed;    // kropka badge
    }


    // ── Ustawienia: nowe opcje ──
    private static string MenuDelayFailText()
        => AppCurrent?.language == "pl-PL" ? "Tej opcji nie udało się ustawić." : "This option could not be set.";

    private void ApplyMenuDelayCopy()
    {
        // Any language other than "pl-PL", including a null AppCurrent, gets the English text.
        bool pl = AppCurrent?.language == "pl-PL";
        if (MenuDelayTitleText != null) MenuDelayTitleText.Text = pl ? "Szybsze menu" : "Faster menus";
        if (MenuDelayDescText != null) MenuDelayDescText.Text = pl
            ? "Klasyczne menu otwiera się od razu zamiast po 400 ms. Nowe menu Windows 11 często to ignoruje. Nie podnosi FPS."
            : "Classic menus open right away instead of after 400 ms. Windows 11's new menus often ignore this. It does not raise FPS.";
        // The tooltip text is replaced only when the info element's tooltip is a ToolTip whose
        // content is a TextBlock. Any other tooltip shape is left unchanged.
        if (MenuDelayInfo != null && ToolTipService.GetToolTip(MenuDelayInfo) is ToolTip tip
            && tip.Content is TextBlock tb)
            tb.Text = pl ? "Windows domyślnie czeka 400 ms, zanim narysuje stare menu Win32. Włączenie ustawia 0 ms i od razu informuje o tym system. Wyłączenie wraca do 400 ms. Menu WinUI w Windows 11 często tego nie słucha."
                         : "Windows waits 400 ms before drawing an old Win32 menu. On sets that wait to 0 ms and tells Windows immediately. Off puts 400 ms back. Windows 11 WinUI menus often ignore this.";
    }

    private void ApplyStartRecCopy()
    {
        bool pl = AppCurrent?.language == "pl-PL";
        if (StartRecTitleText != null) StartRecTitleText.Text = pl ? "Bez polecanych w Start" : "Hide Start recommendations";
        if (StartRecDescText != null) StartRecDescText.Text = pl
            ? "Chowa polecane aplikacje, pliki i porady w menu Start. Nie podnosi FPS."
            : "Hides recommended apps, files, and tips in the Start menu. It does not raise FPS.";
        // This uses the same tooltip shape check as the menu delay card. A differently built
        // tooltip keeps its text.
        if (StartRecInfo != null && ToolTipService.GetToolTip(StartRecInfo) is ToolTip tip
            && tip.Content is TextBlock tb)
            tb.Text = pl ? "Windows 11. Włączenie chowa sekcję Polecane. Wyłączenie kasuje wpis i wraca do ustawienia Windowsa. Widać to po następnym otwarciu menu Start."
                         : "Windows 11. On hides the Recommended section. Off deletes the entry and returns the Windows setting. It shows up the next time Start opens.";
    }

    private void ApplyRecallTitle()
    {
        // The method returns early when the title block has not been created yet.
        if (RecallTitleText == null) return;
        bool pl = AppCurrent?.language == "pl-PL";
        RecallTitleText.Text = pl ? "Wyłącz zrzuty AI (Recall i Click to Do)" : "Turn off AI snapshots (Recall and Click to Do)";
    }

    private void SysCategoryNav_Checked(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the category index as text. A missing tag, a non-RadioButton
        // sender or non-numeric text leaves the selection as it is.
        if (sender is not RadioButton rb || rb.Tag == null) return;
        if (!int.TryParse(rb.Tag.ToString(), out int idx)) return;
        SelectSysCategory(idx);
    }

    private void SelectSysCategory(int index)
    {
        // Exactly one grid is shown for indexes 0 to 3. An index outside that range collapses all
        // four grids.
        if (OptSysBasicGrid != null) OptSysBasicGrid.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (OptSysLookGrid != null) OptSysLookGrid.Visibility = index == 1 ? Visibility.Visible : Visibility.Collapsed;
        if (OptSysGameGrid != null) OptSysGameGrid.Visibility = index == 2 ? Visibility.Visible : Visibility.Collapsed;
        if (OptSysRegGrid != null) OptSysRegGrid.Visibility = index == 3 ? Visibility.Visible : Visibility.Collapsed;
        // The grids are switched first, and then the copy, card layout and recommendation summary
        // are refreshed.
        ApplySystemTopicCopy();
        RelayoutOptSysCards();
        UpdateRecSummary();
        // UpdateStickyBounds is queued at low priority instead of being called directly, so it
        // runs later on the dispatcher, after the visibility changes above have had a chance to be
        // laid out.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, UpdateStickyBounds);
    }

    // Szczegóły kategorii bez zmiany zaznaczenia.
    private void ApplySystemTopicCopy()
    {
        bool pl = AppCurrent?.language == "pl-PL";
        if (SysCatNav_Privacy != null) SysCatNav_Privacy.Content = pl ? "Prywatność" : "Privacy";
        if (SysCatNav_Look != null) SysCatNav_Look.Content = pl ? "Wygląd" : "Look";
        if (SysCatNav_Game != null) SysCatNav_Game.Content = pl ? "Gra" : "Game";
        // The Windows label reads the same in both languages.
        if (SysCatNav_Windows != null) SysCatNav_Windows.Content = pl ? "Windows" : "Windows";
        // If the title block is missing, the method stops after the navigation labels and leaves
        // the title and hint alone.
        if (SysOptTopicTitle == null) return;
        // The selection is read from the navigation buttons. Look is checked before Game and Game
        // before Windows. When none is checked, sel stays 0, which is the Privacy default arm of
        // both switches.
        int sel = 0;
        if (SysCatNav_Look?.IsChecked == true) sel = 1;
        else if (SysCatNav_Game?.IsChecked == true) sel = 2;
        else if (SysCatNav_Windows?.IsChecked == true) sel = 3;
        if (pl)
        {
            SysOptTopicTitle.Text = sel switch { 1 => "Wygląd", 2 => "Gra", 3 => "Windows", _ => "Prywatność" };
            SysOptTopicHint.Text = sel switch
            {
                1 => "Animacje, menu i Eksplorator. Szczegóły są pod ikoną informacji.",
                2 => "Tryb gry, nagrywanie i mysz. To nie jest sesja PRO.",
                3 => "Aktualizacje, zasilanie, sterowniki i USB.",
                _ => "Reklamy, telemetria i funkcje AI Windowsa."
            };
        }
        else
        {
            SysOptTopicTitle.Text = sel switch { 1 => "Look", 2 => "Game", 3 => "Windows", _ => "Privacy" };
            SysOptTopicHint.Text = sel switch
            {
                1 => "Animations, menus and File Explorer. Details sit under the info icon.",
                2 => "Game Mode, recording and the mouse. This is not the PRO session.",
                3 => "Updates, power, drivers and USB.",
                _ => "Ads, telemetry and Windows AI features."
            };
        }
    }
    // ── Wydajność ──
    private void OptimizeDeliveryOpt_Click(object sender, RoutedEventArgs e) => RunToggle(OptimizeDeliveryOpt, OptimizeDeliveryOptWork, v => OptimizeDeliveryOptBool = v);

    private void OptimizeTransferInternet_Click(object sender, RoutedEventArgs e) => RunToggle(OptimizeTransferInternet, OptimizeTransferWork, v => OptimizeOptimizeTransferInternetBool = v, true);

    private void OptimizeMouse_Click(object sender, RoutedEventArgs e)
    {
        // The extras panels and card layout are refreshed from the switch's new IsOn state before
        // RunToggle runs.
        UpdateExtraPanelsVisibility();
        RelayoutOptSysCards();
        // Speed and precision are captured here on the UI thread, before the work delegate runs.
        // Precision comes from the cached hardware advice and is false when no advice is cached.
        var desiredSpeed = ReadMouseSpeedFromUi();
        var desiredPrecision = _cachedHardwareAdvice?.MousePrecision ?? false;
        // After switching on, the applied curve, speed and precision are read back into the
        // sub-options (queued before RunToggle's save, under the sync guard so their handlers do
        // not apply again), so the saved extras are the applied ones.
        RunToggle(OptimizeMouse,
            work: on =>
            {
                // Switching off calls Optimize(false) and ignores the captured speed and
                // precision.
                if (!on) { MouseOptimization.Optimize(false); return; }
                MouseOptimization.Optimize(desiredSpeed, desiredPrecision);
                // Reading back after applying gives the state actually in effect, which may differ
                // from the requested values.
                var live = MouseOptimization.Read();
                UiDispatcher.BeginInvoke(() => { _syncingToggles = true; try { BindMouseExtras(live); } finally { _syncingToggles = false; } });
            },
            setFlag: v => OptimizeMouseBool = v);
    }


    private void OptimizeKeyboard_Click(object sender, RoutedEventArgs e) => RunToggle(OptimizeKeyboard, OptimizeKeyboardWork, v => OptimizeKeyboardBool = v);

    private void OptimizeExplorer_Click(object sender, RoutedEventArgs e)
    {
        UpdateExtraPanelsVisibility();
        RelayoutOptSysCards();
        RunToggle(OptimizeExplorer,
            work: on =>
            {
                OptimizeExplorerWork(on);
                // Live Explorer options are read back only after switching on and shown in the
                // sub-option boxes (queued before RunToggle's save, which captures the boxes), so
                // the saved extras are the applied ones. Handed to the UI thread because this
                // callback may run off it.
                if (!on) return;
                var live = ExplorerOptimization.ReadOptions();
                // The cache is assigned inside the queued call, so the cache and the sub-option
                // boxes are both updated on the UI thread with the same values.
                UiDispatcher.BeginInvoke(() => BindExplorerExtras(_cachedExplorerOptions = live));
            },
            setFlag: v => OptimizeExplorerBool = v);
    }

    private void OptimizeHags_Click(object sender, RoutedEventArgs e) => RunToggle(OptimizeHags, OptimizeHagsWork, v => OptimizeHagsBool = v);

    private void OptimizeUsbSuspend_Click(object sender, RoutedEventArgs e) => RunToggle(OptimizeUsbSuspend, OptimizeUsbWork, v => OptimizeUsbSuspendBool = v);

    private void OptimizeVbs_Click(object sender, RoutedEventArgs e) => RunToggle(OptimizeVbs, OptimizeVbsWork, v => OptimizeVbsBool = v);

// ═════════ Mouse: profil, tempo, linia ═════════
private void MouseCurveCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
{
    // The handler does nothing for changes made by code or while the mouse switch is off.
    // Otherwise it first resets the dependent slider and checkbox for the new profile, then
    // applies everything once.
    if (_syncingToggles || OptimizeMouse?.IsOn != true) return;
    // For example, choosing HighDpi sets the slider to 6 and leaves the precision box unchecked
    // and disabled before the apply.
    SyncMouseExtrasToProfile(ReadMouseCurveFromUi());
    ApplyMouseExtrasFromUi();
}

private void MouseSpeedSlider_ValueChanged(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
{
    // The number label is updated even when the guard returns, so slider changes made by code keep
    // the text in step. The cast truncates, so 10.7 shows as "10".
    if (MouseSpeedValue != null) MouseSpeedValue.Text = ((int)e.NewValue).ToString();
    if (_syncingToggles || OptimizeMouse?.IsOn != true) return;
    ApplyMouseExtrasFromUi();
}

private void MousePrecisionCheck_Click(object sender, RoutedEventArgs e)
{
    if (_syncingToggles || OptimizeMouse?.IsOn != true) return;
    ApplyMouseExtrasFromUi();
}

private void MousePrecisionLabel_Click(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
{
    // Tapping the label does nothing when the checkbox is missing or disabled. Setting IsChecked
    // from code does not raise Click, so the handler is called directly afterwards.
    if (MousePrecisionCheck == null || !MousePrecisionCheck.IsEnabled) return;
    // An indeterminate (null) state counts as unchecked, so it becomes checked.
    MousePrecisionCheck.IsChecked = !MousePrecisionCheck.IsChecked.GetValueOrDefault();
    MousePrecisionCheck_Click(MousePrecisionCheck, e);
}

private void ExplorerExtra_Click(object sender, RoutedEventArgs e)
{
    // Explorer sub-options apply only when a user changes them while the Explorer switch is on.
    if (_syncingToggles || OptimizeExplorer?.IsOn != true) return;
    ApplyExplorerExtrasFromUi();
}

private void ExplorerCompactLabel_Click(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e) => ToggleExplorerExtraFromLabel(ExplorerCompactCheck);
private void ExplorerFullPathLabel_Click(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e) => ToggleExplorerExtraFromLabel(ExplorerFullPathCheck);
private void ExplorerQuickAccessLabel_Click(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e) => ToggleExplorerExtraFromLabel(ExplorerQuickAccessCheck);
private void ExplorerAltTabLabel_Click(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e) => ToggleExplorerExtraFromLabel(ExplorerAltTabCheck);

private void TelemetryExtra_Click(object sender, RoutedEventArgs e)
{
    // Telemetry sub-options apply only when a user changes them while the telemetry switch is on.
    if (_syncingToggles || BlockTelemetryandSomeAdds?.IsOn != true) return;
    ApplyTelemetryExtrasFromUi();
}

private void TelemetryPolicyLabel_Click(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e) => ToggleTelemetryExtraFromLabel(TelemetryPolicyCheck);
private void TelemetryHostsLabel_Click(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e) => ToggleTelemetryExtraFromLabel(TelemetryHostsCheck);
private void TelemetryTasksLabel_Click(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e) => ToggleTelemetryExtraFromLabel(TelemetryTasksCheck);

private void ToggleTelemetryExtraFromLabel(CheckBox box)
{
    // This follows the same label pattern as the mouse precision label: it flips the box, then
    // calls the click handler itself.
    if (box == null || !box.IsEnabled) return;
    box.IsChecked = !box.IsChecked.GetValueOrDefault();
    TelemetryExtra_Click(box, new RoutedEventArgs());
}

    private void ApplyTelemetryExtrasFromUi()
    {
        // Extras live under the telemetry switch; never flip the switch from this submenu.
        var desired = CaptureUiDesired();
        desired.Telemetry = true;
        // The apply is started on the thread pool and not awaited, so the save below runs without
        // waiting for it to finish.
        _ = Task.Run(() => SystemOptiHealService.ApplyTelemetryDesired(desired));
        PersistDesiredFromUi(SystemOptiVault.HasIntent);
    }

    private void ToggleExplorerExtraFromLabel(CheckBox box)
    {
        if (box == null || !box.IsEnabled) return;
        box.IsChecked = !box.IsChecked.GetValueOrDefault();
        ExplorerExtra_Click(box, new RoutedEventArgs());
    }

private void UpdateExtraPanelsVisibility()
{
    // Each extras panel is visible only while its parent switch is on. A missing switch counts as
    // off.
    if (MouseExtrasPanel != null) MouseExtrasPanel.Visibility = OptimizeMouse?.IsOn == true ? Visibility.Visible : Visibility.Collapsed;
    if (ExplorerExtrasPanel != null) ExplorerExtrasPanel.Visibility = OptimizeExplorer?.IsOn == true ? Visibility.Visible : Visibility.Collapsed;
    if (TelemetryExtrasPanel != null) TelemetryExtrasPanel.Visibility = BlockTelemetryandSomeAdds?.IsOn == true ? Visibility.Visible : Visibility.Collapsed;
}

private void BindMouseExtras(MouseOptimizeState state)
{
    if (state == null) return;

    // Bind without writing registry.
    if (MouseCurveCombo != null)
    {
        // The combo item is chosen by an ordinal match between the item's Tag and the profile's
        // enum name. If nothing matches, the current selection is kept.
        string tag = state.Profile.ToString();
        foreach (ComboBoxItem item in MouseCurveCombo.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is string s && string.Equals(s, tag, StringComparison.Ordinal))
            {
                // Setting SelectedItem raises SelectionChanged. The mouse click handler binds
                // under _syncingToggles so that MouseCurveCombo_SelectionChanged does not apply
                // the profile again.
                MouseCurveCombo.SelectedItem = item;
                break;
            }
        }
    }

    // The sensitivity is clamped before it reaches the slider and the label, so both show the same
    // value.
    if (MouseSpeedSlider != null) MouseSpeedSlider.Value = MouseOptimization.ClampSensitivity(state.Sensitivity);
    if (MouseSpeedValue != null) MouseSpeedValue.Text = MouseOptimization.ClampSensitivity(state.Sensitivity).ToString();
    if (MousePrecisionCheck != null) MousePrecisionCheck.IsChecked = state.PrecisionOn;
    // Whether the slider and checkbox are enabled depends on the combo selection just bound, so
    // these two lines must stay after the combo step.
    if (MouseSpeedSlider != null) MouseSpeedSlider.IsEnabled = OptimizeMouse?.IsOn == true && CanEditMouseSpeed();
    if (MousePrecisionCheck != null) MousePrecisionCheck.IsEnabled = OptimizeMouse?.IsOn == true && CanEditMousePrecision();
}

private void BindExplorerExtras(ExplorerOptimizeOptions options)
{
    if (options == null) return;
    // The four checkboxes map one to one onto the option fields. Setting IsChecked does not raise
    // Click, so ExplorerExtra_Click does not apply anything during binding.
    if (ExplorerCompactCheck != null) ExplorerCompactCheck.IsChecked = options.CompactView;
    if (ExplorerFullPathCheck != null) ExplorerFullPathCheck.IsChecked = options.FullPath;
    if (ExplorerQuickAccessCheck != null) ExplorerQuickAccessCheck.IsChecked = options.HideQuickAccessRecent;
    if (ExplorerAltTabCheck != null) ExplorerAltTabCheck.IsChecked = options.AltTabWindowsOnly;
}

    private void BindTelemetryExtras()
    {
        // All three boxes default to checked. They keep that default when the vault is not
        // initialized or when no extras were saved.
        bool policy = true;
        bool hosts = true;
        bool tasks = true;
        if (SystemOptiVault.IsInitialized)
        {
            var desired = SystemOptiVault.GetDesired();
            if (desired.TelemetryExtrasSaved)
            {
                policy = desired.TelemetryPolicy;
                hosts = desired.TelemetryHosts;
                tasks = desired.TelemetryTasks;
            }
            else if (BlockTelemetryandSomeAdds?.IsOn == true)
            {
                // Legacy: no extras keys recorded, so treat the main toggle as “all on”.
                policy = true;
                hosts = true;
                tasks = true;
            }
        }
        if (TelemetryPolicyCheck != null) TelemetryPolicyCheck.IsChecked = policy;
        if (TelemetryHostsCheck != null) TelemetryHostsCheck.IsChecked = hosts;
        if (TelemetryTasksCheck != null) TelemetryTasksCheck.IsChecked = tasks;
    }

    private bool CanEditMousePrecision()
    {
        // Precision can be edited only for Raw and WindowsLinear. Even so,
        // SyncMouseExtrasToProfile unchecks it for WindowsLinear while leaving it enabled.
        return ReadMouseCurveFromUi() is MouseCurveProfile.Raw or MouseCurveProfile.WindowsLinear;
    }

private bool CanEditMouseSpeed()
{
    var p = ReadMouseCurveFromUi();
    // Speed can be edited for every profile except the two DPI profiles, whose slider values
    // SyncMouseExtrasToProfile fixes.
    return p != MouseCurveProfile.LowDpi && p != MouseCurveProfile.HighDpi;
}

private void SyncMouseExtrasToProfile(MouseCurveProfile profile)
{
    // The guard stops the slider's ValueChanged handler and others from applying each change made
    // here. The caller applies once afterwards, and the finally block clears the guard even if a
    // step throws.
    _syncingToggles = true;
    try
    {
        if (MouseSpeedSlider != null)
        {
            // HighDpi pins the slider to 6 and LowDpi pins it to 14. Any other profile resets a
            // value of exactly 6 or 14 to 10. For example, leaving HighDpi at 6 for Raw gives 10,
            // while a value of 12 is kept.
            if (profile == MouseCurveProfile.HighDpi) MouseSpeedSlider.Value = 6;
            else if (profile == MouseCurveProfile.LowDpi) MouseSpeedSlider.Value = 14;
            else if ((int)MouseSpeedSlider.Value is 6 or 14) MouseSpeedSlider.Value = 10;
            MouseSpeedSlider.IsEnabled = OptimizeMouse?.IsOn == true && CanEditMouseSpeed();
        }
        // The label is written from the slider's final value, because the guard above stops the
        // slider's own handler from being the one that updates it here.
        if (MouseSpeedValue != null && MouseSpeedSlider != null) MouseSpeedValue.Text = ((int)MouseSpeedSlider.Value).ToString();
        if (MousePrecisionCheck != null)
        {
            // These three profiles force precision off. Raw keeps whatever state the box already
            // has.
            if (profile is MouseCurveProfile.WindowsLinear or MouseCurveProfile.LowDpi or MouseCurveProfile.HighDpi)
                MousePrecisionCheck.IsChecked = false;
            MousePrecisionCheck.IsEnabled = OptimizeMouse?.IsOn == true && CanEditMousePrecision();
        }
    }
    finally { _syncingToggles = false; }
}

private MouseCurveProfile ReadMouseCurveFromUi()
{
    // No selection, a non-string tag or a tag that does not parse as a profile name all fall back
    // to Raw.
    if (MouseCurveCombo?.SelectedItem is ComboBoxItem item
        && item.Tag is string tag
        && Enum.TryParse(tag, out MouseCurveProfile profile))
        return profile;
    return MouseCurveProfile.Raw;
}
}
