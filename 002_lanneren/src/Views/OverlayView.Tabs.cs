/*
 * Switches the overlay settings tabs, sets up the view when it loads, and opens the PRO upsell
 * from the paywall. ShowOverlayTab turns a tag into one visible pane. Module cards are built the
 * first time their tab opens, and the matching tab button is checked. OverlayView_Loaded hooks up
 * the license, preference and preset events, writes Polish or English labels, and then binds the
 * controls and paints the preview. The current tab is kept in _overlayPane, the seek history
 * signature in _seekHistSig, and the last upsell time in _upsellTick.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using H.NotifyIcon;
using lanneren.Core;
using lanneren.Services;
using WinRT.Interop;
using Microsoft.UI.Input;
using Windows.Media.Control;
using Windows.Graphics;
using Windows.Storage;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Windows.System;

namespace lanneren.Views;

public sealed partial class OverlayView : UserControl
{
    /// <summary>
    /// Brings one pane forward by its tag and hides all the others. It can be called again with the
    /// same tag, for example after a module is turned off, and the check below can then send the
    /// view back to settings.
    /// </summary>
    private void ShowOverlayTab(string tag)
    {
        // Karta "Wygląd" nie ma własnego okna - to skrót do karty Performance.
        if (tag == "look") tag = "perf";
        // Any tag not in this list falls back to settings. For example "look" has already become
        // "perf" and is kept, while "foo" becomes "set".
        if (tag is not ("set" or "perf" or "xh" or "seek" or "music" or "input" or "pad" or "thermal" or "friends" or "pins" or "sens" or "mixer" or "oc" or "mpro" or "prostatus" or "stream")) tag = "set";
        // HUD pokazuje tylko ustawienia i włączone zakładki. Każda zakładka ładuje swoją
        // kartę za pierwszym razem i potem tylko pokazuje gotowy obiekt.
        if (!ModuleTabOpen(tag)) tag = "set";
        // This is read before _overlayPane is overwritten, so clicking the tab that is already
        // open does not replay the entrance animation.
        bool changed = _overlayPane != tag;
        _overlayPane = tag;
        // Only the module tabs get a card name. The set, perf, xh, seek and stream panes give null
        // here and are never built at runtime.
        string? modName = tag switch
        {
            "music" => "OverlayPaneMusic",
            "input" => "OverlayPaneInput",
            "thermal" => "OverlayPaneThermal",
            "friends" => "OverlayPaneFriends",
            "pins" => "OverlayPanePins",
            "sens" => "OverlayPaneSens",
            "pad" => "OverlayPanePad",
            "mixer" => "OverlayPaneMixer",
            "mpro" => "ManualProPanel",
            "oc" => "OverlayPaneOc",
            "prostatus" => "ProStatusPanel",
            _ => null
        };
        // Maps the card name to its ScrollViewer field. The names differ for two of them: "mpro"
        // uses the card name ManualProPanel but fills OverlayPaneManualPro.
        ScrollViewer? pane = modName switch
        {
            "OverlayPaneMusic" => OverlayPaneMusic,
            "OverlayPaneInput" => OverlayPaneInput,
            "OverlayPaneThermal" => OverlayPaneThermal,
            "OverlayPaneFriends" => OverlayPaneFriends,
            "OverlayPanePins" => OverlayPanePins,
            "OverlayPaneSens" => OverlayPaneSens,
            "OverlayPanePad" => OverlayPanePad,
            "OverlayPaneMixer" => OverlayPaneMixer,
            "ManualProPanel" => OverlayPaneManualPro,
            "OverlayPaneOc" => OverlayPaneOc,
            "ProStatusPanel" => OverlayPaneProStatus,
            _ => null
        };
        // A card is created only while the pane is still empty. Each later visit reuses the same
        // object, so any state in the card stays between tab switches.
        if (modName != null && pane != null && pane.Content == null)
        {
            try
            {
                // The bottom margin of 12 is passed to every card built here.
                pane.Content = OverlayModuleCards.Create(modName, new Thickness(0, 0, 0, 12));
                // Kafelki karty dostają ikony od razu, jak karta jest gotowa.
                if (pane.Content is FrameworkElement card) card.Loaded += (_, _) => OverlayOptionIcons.Apply(card);
            }
            catch { }
        }
        // Each pane is shown only when its tag matches, so one pane at most is visible. Null
        // checks skip panes that do not exist.
        if (OverlayPaneSet != null) OverlayPaneSet.Visibility = tag == "set" ? Visibility.Visible : Visibility.Collapsed;
        if (OverlayPanePerf != null) OverlayPanePerf.Visibility = tag == "perf" ? Visibility.Visible : Visibility.Collapsed;
        if (OverlayPaneXh != null) OverlayPaneXh.Visibility = tag == "xh" ? Visibility.Visible : Visibility.Collapsed;
        if (OverlayPaneSeek != null) OverlayPaneSeek.Visibility = tag == "seek" ? Visibility.Visible : Visibility.Collapsed;
        if (OverlayPaneMusic != null) OverlayPaneMusic.Visibility = tag == "music" ? Visibility.Visible : Visibility.Collapsed;
        if (OverlayPaneInput != null) OverlayPaneInput.Visibility = tag == "input" ? Visibility.Visible : Visibility.Collapsed;
        if (OverlayPanePad != null) OverlayPanePad.Visibility = tag == "pad" ? Visibility.Visible : Visibility.Collapsed;
        if (OverlayPaneThermal != null) OverlayPaneThermal.Visibility = tag == "thermal" ? Visibility.Visible : Visibility.Collapsed;
        if (OverlayPaneFriends != null) OverlayPaneFriends.Visibility = tag == "friends" ? Visibility.Visible : Visibility.Collapsed;
        if (OverlayPanePins != null) OverlayPanePins.Visibility = tag == "pins" ? Visibility.Visible : Visibility.Collapsed;
        if (OverlayPaneSens != null) OverlayPaneSens.Visibility = tag == "sens" ? Visibility.Visible : Visibility.Collapsed;
        if (OverlayPaneMixer != null) OverlayPaneMixer.Visibility = tag == "mixer" ? Visibility.Visible : Visibility.Collapsed;
        if (OverlayPaneOc != null) OverlayPaneOc.Visibility = tag == "oc" ? Visibility.Visible : Visibility.Collapsed;
        if (OverlayPaneManualPro != null) OverlayPaneManualPro.Visibility = tag == "mpro" ? Visibility.Visible : Visibility.Collapsed;
        if (OverlayPaneProStatus != null) OverlayPaneProStatus.Visibility = tag == "prostatus" ? Visibility.Visible : Visibility.Collapsed;
        if (OverlayPaneStream != null) OverlayPaneStream.Visibility = tag == "stream" ? Visibility.Visible : Visibility.Collapsed;
        // The seek history is filled again each time its tab is shown. The previous signature goes
        // in and the returned one is kept for the next call.
        if (tag == "seek" && SeekHistList != null) _seekHistSig = SeekHistoryList.Fill(SeekHistList, _seekHistSig);
        // The buttons are kept in step with the tag, which matters when the tag was changed by a
        // fallback above. The Look button is never checked, because "look" has already been turned
        // into "perf".
        MarkOverlayTab(OverlayTabSet, tag == "set");
        MarkOverlayTab(OverlayTabPerf, tag == "perf");
        MarkOverlayTab(OverlayTabOc, tag == "oc");
        MarkOverlayTab(OverlayTabXh, tag == "xh");
        MarkOverlayTab(OverlayTabSeek, tag == "seek");
        MarkOverlayTab(OverlayTabMusic, tag == "music");
        MarkOverlayTab(OverlayTabInput, tag == "input");
        MarkOverlayTab(OverlayTabPad, tag == "pad");
        MarkOverlayTab(OverlayTabThermal, tag == "thermal");
        MarkOverlayTab(OverlayTabFriends, tag == "friends");
        MarkOverlayTab(OverlayTabPins, tag == "pins");
        MarkOverlayTab(OverlayTabMixer, tag == "mixer");
        MarkOverlayTab(OverlayTabSens, tag == "sens");
        MarkOverlayTab(OverlayTabManualPro, tag == "mpro");
        MarkOverlayTab(OverlayTabProStatus, tag == "prostatus");
        MarkOverlayTab(OverlayTabStream, tag == "stream");
        var shown = PaneOf(tag);
        // Row tidying runs only on the pane that is now visible, which may be a card created just
        // above.
        OverlayRowTidy.Apply(shown);
        // Queued at low priority, so it runs after the current layout and input work instead of
        // inside this switch.
        DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () => AutoShowPrevTab.PrepareSwitch());
        if (changed) AnimatePaneIn(shown);
    }
    /// <summary>
    /// IsChecked is written only when it differs from the wanted state. A missing button is
    /// skipped.
    /// </summary>
    private static void MarkOverlayTab(RadioButton? tab, bool on) { if (tab != null && tab.IsChecked != on) tab.IsChecked = on; }
    /// <summary>
    /// Loaded can fire more than once for the same control, so every handler is removed before it
    /// is added. This keeps one subscription per event instead of one for each load.
    /// </summary>
    private void OverlayView_Loaded(object sender, RoutedEventArgs e)
    {
        // The App instance carries the license and HUD measurement change events.
        if (Application.Current is App license)
        {
            license.LicenseUiChanged -= OnLicenseUiChanged;
            license.LicenseUiChanged += OnLicenseUiChanged;
            license.HudMeasureUiChanged -= OnHudMeasureUi;
            license.HudMeasureUiChanged += OnHudMeasureUi;
        }
        // Nazwy kart sa tlumaczone ale zakladki byly wpisane na sztywno po polsku.
        bool plTab = lanneren.Core.LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal);
        // plTab is true when the translated About_3 text starts with "Aktualna". Hard-coded labels
        // use that check to pick Polish or English.
        if (OverlayTabSetLabel != null) OverlayTabSetLabel.Text = plTab ? "Ustawienia" : "Settings";
        if (ModSectionTitle != null) ModSectionTitle.Text = plTab ? "Moduły" : "Modules";
        // This hint comes from the translation table, with the English text as the fallback when
        // the key is missing.
        if (ModSectionHint != null) ModSectionHint.Text = lanneren.Core.LangExtension.Get("overlay_profile_hint", "A game profile saves only this module list. The rest of the overlay settings stay shared.");
        if (EverywhereTitle != null) EverywhereTitle.Text = plTab ? "Nakładka wszędzie" : "Overlay everywhere";
        // Karta zablokowana: co obejmuje naglowek i podglad, co jest szare w podgladzie, co kupujacy dostaje.
        if (PaywallAbout != null) PaywallAbout.Text = plTab ? "Nakładka jest w LanneRen PRO. HUD, celownik, muzyka, klawisze i widok na całym ekranie. Działa w oknie i w fullscreen borderless." : "The overlay is part of LanneRen PRO. HUD, crosshair, music, keys, and a full-screen view. It works in a window and in borderless fullscreen.";
        if (PaywallPreviewLead != null) PaywallPreviewLead.Text = plTab ? "Podgląd PRO. Ustawienia, moduły i skróty odblokowują się po zakupie." : "PRO preview. Settings, modules, and shortcuts unlock after you buy.";
        if (PayPreviewSet != null) PayPreviewSet.Content = plTab ? "Ustawienia" : "Settings";
        if (PayEverywhereTitle != null) PayEverywhereTitle.Text = plTab ? "Nakładka wszędzie" : "Overlay everywhere";
        if (PayEverywhereHint != null) PayEverywhereHint.Text = plTab ? "Widoczna zawsze, niezależnie od tego, czy jest proces, w którym da się mierzyć FPS." : "Stays visible even when no process can be measured for FPS.";
        if (PayFollowTitle != null) PayFollowTitle.Text = plTab ? "Przepnij na grę" : "Snap to the game";
        if (PayFollowHint != null) PayFollowHint.Text = plTab ? "Aktywna gra albo pełny ekran przejmuje nakładkę. Inaczej zostaje na wybranym monitorze." : "An active game or fullscreen window takes the overlay. Otherwise it stays on the chosen monitor.";
        if (PayMonTitle != null) PayMonTitle.Text = plTab ? "Monitor" : "Monitor";
        if (PayMonMain != null) PayMonMain.Content = plTab ? "Tylko główny" : "Main only";
        if (PayMonPick != null) PayMonPick.Content = plTab ? "Ręcznie" : "Manual";
        if (PayMonAll != null) PayMonAll.Content = plTab ? "Wszystkie" : "All";
        if (PayModTitle != null) PayModTitle.Text = plTab ? "Moduły" : "Modules";
        if (PayMusicHint != null) PayMusicHint.Text = plTab ? "Sterowanie odtwarzaniem ze skrótów, gdy nakładka jest włączona." : "Playback controls from shortcuts while the overlay is on.";
        if (PayInputHint != null) PayInputHint.Text = plTab ? "Pokazuje wciśnięte klawisze i mysz na nakładce." : "Shows pressed keys and the mouse on the overlay.";
        if (EverywhereHint != null) EverywhereHint.Text = plTab ? "Nakładka będzie widoczna zawsze, niezależnie od tego, czy jest proces, w którym da się mierzyć FPS." : "The overlay stays visible even when no process can be measured for FPS.";
        if (EverywhereFollowTitle != null) EverywhereFollowTitle.Text = plTab ? "Przepnij na grę" : "Snap to the game";
        if (EverywhereFollowHint != null) EverywhereFollowHint.Text = plTab ? "Gdy gra albo pełny ekran jest aktywnym oknem, nakładka siada na nim tak jak zwykła nakładka. Inaczej zostaje na wybranym monitorze." : "When a game or fullscreen window is active, the overlay sits on it the same way the normal overlay does. Otherwise it stays on the chosen monitor.";
        if (EverywhereMonTitle != null) EverywhereMonTitle.Text = plTab ? "Monitor" : "Monitor";
        if (EverywhereMonHint != null) EverywhereMonHint.Text = plTab ? "Automatycznie (monitor z aktywnym oknem), tylko główny, ręcznie wybrany albo rozciągnięty na wszystkie." : "Automatic (the monitor with the active window), main only, a monitor you pick, or stretched across all of them.";
        if (EverywhereMonAuto != null) EverywhereMonAuto.Content = plTab ? "Automatycznie" : "Automatic";
        if (EverywhereMonMain != null) EverywhereMonMain.Content = plTab ? "Tylko główny" : "Main only";
        if (EverywhereMonPick != null) EverywhereMonPick.Content = plTab ? "Ręcznie" : "Manual";
        if (EverywhereMonAll != null) EverywhereMonAll.Content = plTab ? "Wszystkie" : "All";
        // Sets the screen reader names of the two switches, which have no visible label of their
        // own to take a name from.
        if (AlwaysSwitch != null) AutomationProperties.SetName(AlwaysSwitch, plTab ? "Nakładka wszędzie" : "Overlay everywhere");
        if (EverywhereFollowSwitch != null) AutomationProperties.SetName(EverywhereFollowSwitch, plTab ? "Przepnij na grę" : "Snap to the game");
        // Every module and preference store reports to the same OnModulesChanged handler, so a
        // change in any of them refreshes the view the same way.
        OverlayModulePrefs.Changed -= OnModulesChanged;
        OverlayModulePrefs.Changed += OnModulesChanged;
        OverlayMusicPrefs.Changed -= OnModulesChanged;
        OverlayMusicPrefs.Changed += OnModulesChanged;
        OverlayInputPrefs.Changed -= OnModulesChanged;
        OverlayInputPrefs.Changed += OnModulesChanged;
        OverlayThermalPrefs.Changed -= OnModulesChanged;
        OverlayThermalPrefs.Changed += OnModulesChanged;
        OverlayFriendsPrefs.Changed -= OnModulesChanged;
        OverlayFriendsPrefs.Changed += OnModulesChanged;
        OverlayPinPrefs.Changed -= OnModulesChanged;
        OverlayPinPrefs.Changed += OnModulesChanged;
        OverlayPadPrefs.Changed -= OnModulesChanged;
        OverlayPadPrefs.Changed += OnModulesChanged;
        OverlayManualProPrefs.Changed -= OnModulesChanged;
        OverlayManualProPrefs.Changed += OnModulesChanged;
        OverlayBrowserPrefs.Changed -= OnModulesChanged;
        OverlayBrowserPrefs.Changed += OnModulesChanged;
        OverlayModuleIgnore.Changed -= OnModulesChanged;
        OverlayModuleIgnore.Changed += OnModulesChanged;
        // Binding, the profile list and the preview run after the subscriptions are in place, so a
        // change raised while they run is not lost.
        Bind();
        FillProfileList();
        PaintPreview();
        OverlayXhExtra.Changed -= OnXhExtraChanged;
        OverlayXhExtra.Changed += OnXhExtraChanged;
        OverlayXhExtraCard.Imported -= OnXhImported;
        OverlayXhExtraCard.Imported += OnXhImported;
        // Icons and row tidying are applied to the whole view first. The three tab buttons then
        // get their image content afterwards, which replaces whatever these passes put there.
        OverlayOptionIcons.Apply(this);
        OverlayRowTidy.Apply(this);
        // Zakładki mają obrazek, nie emoji.
        OverlayTabPerf.Content = OverlayOptionIcons.Tab("overlay/fps.png", "overlay_tab_performance");
        OverlayTabXh.Content = OverlayOptionIcons.Tab("overlay/crosshair.png", "overlay_tab_crosshair");
        OverlayTabLook.Content = OverlayOptionIcons.Tab("overlay/look.png", "overlay_tab_appearance");
        // When a crosshair preset is applied from a hotkey, the view shows which preset is now
        // active.
        OverlayXhPresetStore.AppliedFromHotkey -= OnPresetHotkey;
        OverlayXhPresetStore.AppliedFromHotkey += OnPresetHotkey;
    }
    private void OnPresetHotkey()
    {
        // Does nothing when the running application is not App.
        if (Application.Current is App app) ShowAppliedPreset(app);
    }
    private void OnLicenseUiChanged(object? sender, EventArgs e)
    {
        // Locks or unlocks the PRO parts again whenever the license state changes, using the
        // catalog access at that moment.
        if (Application.Current is App app) ApplyProGate(app.HasProCatalogAccess());
    }
    private void PaywallBuy_Click(object sender, RoutedEventArgs e) => ShowOverlayUpsell();
    private void PaywallSurface_Tapped(object sender, TappedRoutedEventArgs e) => ShowOverlayUpsell();
    /// <summary>
    /// Opens the PRO upsell dialog, with the trial offer only when the helper allows it.
    /// </summary>
    private void ShowOverlayUpsell()
    {
        // Przycisk i powierzchnia to dwie drogi do jednego okna: bez tego drugie
        // kliknięcie w tę samą chwilę otwiera je dwa razy.
        long now = Environment.TickCount64;
        // Calls less than 600 ms after the last accepted one are dropped. For example, a button
        // click at 10000 ms followed by a tap on the surface at 10300 ms shows one dialog. Without
        // a XamlRoot the dialog has nowhere to open, and the time is not updated.
        if (now - _upsellTick < 600 || XamlRoot == null) return;
        _upsellTick = now;
        // canTrial is false when the application is not App or the helper declines, and it is
        // passed on so the dialog can hide the trial choice.
        bool canTrial = Application.Current is App app && TrialUiHelper.CanOfferTrial(app);
        bool plUp = lanneren.Core.LangExtension.Get("About_3", "").StartsWith("Aktualna", StringComparison.Ordinal);
        // Arguments in order: root, title, body, a buy callback tagged "overlay_buy", a trial
        // callback, and whether a trial can be offered.
        lanneren.Engine.Windows.PaywallCatalogUpsellDialog.Show(
            XamlRoot, plUp ? "Nakładka jest w PRO" : "The overlay is in PRO",
            plUp ? "Nakładka jest w LanneRen PRO. HUD, celownik, muzyka, klawisze i widok na całym ekranie. Działa w oknie i w fullscreen borderless."
                 : "The overlay is part of LanneRen PRO. HUD, crosshair, music, keys, and a full-screen view. It works in a window and in borderless fullscreen.",
            () => TrialUpsellService.OpenPurchase("overlay_buy", false), () => PaywallTrialAsync(), canTrial);
    }
}
