/*
 * Runs the Tools page's text prompts, desktop shortcuts for tool tiles, and the system tweak
 * cards. The restore point and DNS prompts open TextPromptWindow and act only on a Primary result.
 * ShortcutTool maps a tool id to its tile and click handler, and the shortcut button, agent and
 * shortcut-launch paths all go through it. Tweak cards get their text from T, which picks Polish
 * when the app language is "pl-PL". Their switches are moved through SetTweakSwitch with
 * _tweakSync raised. All messages go through Notify, which swallows any error from the message
 * window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using H.NotifyIcon;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using lanneren.Core;
using lanneren.Engine.Windows;
using lanneren.Scripts.SystemOpt;
using Windows.Foundation;
using WinRT;
using WinRT.Interop;
using Button = Microsoft.UI.Xaml.Controls.Button;
using CheckBox = Microsoft.UI.Xaml.Controls.CheckBox;
using Color = Windows.UI.Color;
using DispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue;

namespace lanneren.Views;

public sealed partial class ToolsView : UserControl
{
    /// <summary>
    /// Asks for a restore point description; nothing runs unless the dialog returns a result and
    /// the user confirms with the primary button.
    /// </summary>
    async Task RestoreWindowAsync()
    {
        string title = T("Punkt przywracania", "Restore point");
        string placeholder = T("Opis, np. Przed instalacją sterownika", "Description, e.g. Before installing a driver");
        if (await TextPromptWindow.ShowAsync(title, placeholder) is { } drc && drc.Result == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
        {
            string text = drc.Text;
            // The admin check comes first, so without rights only a notice is shown and no restore
            // point is attempted.
            if (!await ToolRunner.IsAdminAsync())
                Notify(T("Tworzenie punktu przywracania wymaga uprawnień administratora.", "Creating a restore point requires administrator privileges."));
            else
                Notify(await DriverUpdate.CreateRestorePointAsync(string.IsNullOrWhiteSpace(text) ? "Smootheye" : text.Trim()));
        }
    }

    async Task DnsWindowAsync()
    {
        string title = T("Szukaj adresów serwerów DNS", "Find DNS server addresses");
        string placeholder = T("Najlepsze DNS dla ciebie...", "Best DNS for you...");
        // A null result or any button other than Primary ends the prompt silently, with no notice.
        if (await TextPromptWindow.ShowAsync(title, placeholder) is not { } drr || drr.Result != Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            return;
        string text = drr.Text;
        if (string.IsNullOrWhiteSpace(text))
        {
            Notify(T("Nie podano adresu strony.", "No address entered."));
            return;
        }
        // The site is trimmed and lowercased before the search, e.g. " Example.COM " becomes
        // "example.com".
        await ShowDnsResultsWindowAsync(text.Trim().ToLowerInvariant());
    }

    // Tool shortcut on a tile, by id.
    (Border Card, RoutedEventHandler Open)? ShortcutTool(string id)
    {
        // A null id gives null, the same as an unknown id, so every caller treats it as "no such
        // tool".
        if (id == null) return null;
        // Dispatches on length, then on first letter, and still compares the whole string;
        // "ram-cleaner" has length 11 and starts with 'r', so only that one comparison runs. A new
        // id must go under the case for its own length or it will never match.
        switch (id.Length)
        {
            case 11:
                switch (id[0])
                {
                    case 'u': if (id == "uninstaller") return (ToolsTileUninstall, UninstallTool_Click); break;
                    case 'r': if (id == "ram-cleaner") return (ToolsTileRam, RamClean_Click); break;
                }
                break;
            case 13:
                switch (id[0])
                {
                    case 'd': if (id == "disk-analyzer") return (ToolsTileDiskUsage, DiskUsageTool_Click); break;
                    case 'r': if (id == "restore-point") return (ToolsTileRestore, RestorePoint_create); break;
                }
                break;
            case 12:
                switch (id[0])
                {
                    case 't': if (id == "task-manager") return (ToolsTileTaskMgr, TaskMgr_Click); break;
                    case 's': if (id == "shader-cache") return (ToolsTileShader, ShaderClean_Click); break;
                    case 'w': if (id == "window-zones") return (ToolsTileZones, ZonesTool_Click); break;
                }
                break;
            case 7: if (id == "browser") return (ToolsTileBrowser, BrowserTool_Click); break;
            case 14: if (id == "process-killer") return (ToolsTileKiller, ProcessKiller_Click); break;
            case 9: if (id == "crash-log") return (ToolsTileCrash, CrashLog_Click); break;
            case 3: if (id == "dns") return (ToolsTileDns, DNS_Search_Click); break;
        }
        return null;
    }

    // Adds a shortcut button to every tool actions bar, once.
    void AddShortcutButtons()
    {
        // The flag makes repeat calls do nothing, so each actions bar gets at most one shortcut
        // button.
        if (_shortcutButtons) return;
        _shortcutButtons = true;
        string tip = Core.LangExtension.Get("tools_shortcut_create", "Create desktop shortcut");
        foreach (string id in ToolShortcut.Ids)
        {
            (Border card, RoutedEventHandler open)? tool = ShortcutTool(id);
            // Ids without a tile here are skipped, as are tiles whose child is not a Grid or that
            // have no StackPanel tagged "act".
            if (tool == null) continue;
            Border card = tool.Value.card;
            if (!(card.Child is Grid grid)) continue;
            // the tile's tool action row
            var act = grid.Children.OfType<StackPanel>().FirstOrDefault(p => p.Tag as string == "act");
            if (act == null) continue;
            var btn = new Button { Style = (Style)Resources["ToolBtn"], Padding = new Thickness(9, 0, 9, 0),
                                   Content = new FontIcon { Glyph = "\uE71B", FontSize = 13 } };
            AutomationProperties.SetName(btn, tip);
            AutomationProperties.SetAutomationId(btn, "ToolsShortcut-" + id);
            ToolTipService.SetToolTip(btn, tip);
            string cardId = id;
            // The click awaits the shortcut creation; its success or failure is reported through
            // Notify.
            btn.Click += async (_, _) => await CreateShortcutAsync(cardId, grid);
            act.Children.Add(btn);
        }
    }

    // Creates the desktop shortcut.
    async Task CreateShortcutAsync(string id, Grid grid)
    {
        // The boolean from ToolShortcut.CreateAsync picks which of the two notices is shown.
        if (await ToolShortcut.CreateAsync(id))
            Notify(T("Skrót utworzony na pulpicie.", "Shortcut created on the desktop."));
        else
            Notify(T("Nie udało się utworzyć skrótu.", "Could not create the shortcut."));
    }

    internal Task CreateShortcutFromAgentAsync(string id)
    {
        // An unknown id, or a tile whose child is not a Grid, returns a completed task with no
        // shortcut made and no notice.
        Border card = ShortcutTool(id)?.Card;
        return card?.Child is Grid grid ? CreateShortcutAsync(id, grid) : Task.CompletedTask;
    }

    // Opens a tool from a desktop shortcut argument, once the page has loaded.
    internal void OpenFromShortcut(string id)
    {
        (Border card, RoutedEventHandler open)? tool = ShortcutTool(id);
        // Unknown ids are ignored, so a bad shortcut argument opens nothing.
        if (tool == null) return;
        // A tool with an options window (TryShowActionWindow: RAM, shader cache, restore point,
        // DNS) opens it, and nothing runs before the user confirms there; any other tool handler
        // gets ToolsTileKiller as its sender, whichever tile the tool belongs to.
        if (IsLoaded) { if (!TryShowActionWindow(id)) tool.Value.open(ToolsTileKiller, new RoutedEventArgs()); return; }
        // Before load, the open is deferred to the first Loaded event; the handler unsubscribes
        // itself first, so later reloads of the page do not reopen the tool.
        Loaded += ToolShortcutOpenOnce;
        void ToolShortcutOpenOnce(object _, RoutedEventArgs __)
        { Loaded -= ToolShortcutOpenOnce; if (!TryShowActionWindow(id)) tool.Value.open(ToolsTileKiller, new RoutedEventArgs()); }
    }

    // System tweaks: hibernation, reserved storage, repair after a custom OS, Fault Tolerant Heap, Clean Windows.
    // T() picks the Polish or English text.
    static bool Pl => (Microsoft.UI.Xaml.Application.Current as App)?.language == "pl-PL";
    /// <summary>
    /// Used for every visible string on these cards, so the language is read at each call, not
    /// cached.
    /// </summary>
    static string T(string pl, string en) => Pl ? pl : en;

    void InitSystemTweaks()
    {
        // Any exception while setting labels is swallowed, so the tile refresh below still starts.
        try
        {
            // Static copy in both languages so the labels are right before the first await below.
            HiberTitle.Text = T("Wyłącz hibernację", "Turn off hibernation");
            ReserveTitle.Text = T("Wyłącz zarezerwowane miejsce Windows", "Turn off Windows reserved storage");
            ReserveDesc.Text = T("Około 7 GB, które Windows trzyma na aktualizacje. Po wyłączeniu aktualizacja może poprosić o wolne miejsce.",
                                 "About 7 GB Windows keeps for updates. With it off, an update may ask you to free space.");
            CustomOsTitle.Text = T("Naprawa po custom OS", "Repair after a custom OS");
            CustomOsDesc.Text = T("Masz AtlasOS, ReviOS, VainOS albo przerobione ISO? Sprawdzimy, co wyłączyli (drukarka, Bluetooth, aktualizacje, odpoczynek procesora), i przywrócimy domyślne.",
                                  "On AtlasOS, ReviOS, VainOS or a modded ISO? We check what they turned off (printer, Bluetooth, updates, CPU idle) and bring back the defaults.");
            CustomOsCheckBtn.Content = T("Sprawdź", "Check");
            FthTitle.Text = T("Wyłącz Fault Tolerant Heap", "Turn off Fault Tolerant Heap");
            // An empty list gives only the general explanation, without the "Slowing down now"
            // part.
            FthDesc.Text = FthText([]);
            CleanWinTitle.Text = T("Czysty Windows", "Clean Windows");
            CleanWinDesc.Text = T("Wygląd jak po custom OS, bez reinstalacji. Zaznacz, co chcesz, każdą zmianę cofniesz odznaczeniem. To wygląd, nie FPS. Eksplorator uruchomi się ponownie.",
                                  "The custom OS look without reinstalling. Tick what you want; untick to undo. This is looks, not FPS. File Explorer restarts.");
            CleanWinApplyBtn.Content = T("Zastosuj", "Apply");
        }
        catch (Exception) { }
        // Started without awaiting; the method returns while the tiles are still refreshing.
        _ = RefreshToolTilesAsync();
    }

    void ShowHiber(bool on, long bytes)
    {
        // Bytes are divided by 2^30 and shown with at most one decimal: 8589934592 gives "8 GB",
        // 13421772800 gives "12.5 GB". Zero or a negative size falls back to the RAM wording.
        string sz = bytes > 0 ? $"{bytes / 1073741824.0:0.#} GB" : T("tyle GB, ile masz RAM", "as many GB as you have RAM");
        HiberDesc.Text = on
            ? T("Zwolni " + sz + " (plik hiberfil.sys). Wyłącza też Szybkie uruchamianie. Zwykłe usypianie działa dalej.",
                "Frees " + sz + " (hiberfil.sys). Also turns off Fast Startup. Normal sleep keeps working.")
            : T("Hibernacja jest wyłączona, plik hiberfil.sys nie zajmuje miejsca.", "Hibernation is off, hiberfil.sys takes no space.");
        // The switch means "turned off", so it shows the inverse of the hibernation state.
        SetTweakSwitch(HiberSwitch, !on);
    }

    void CustomOsCheck_Click(object sender, RoutedEventArgs e) => CustomOsCheckAsync();

    // explain exactly what CustomOsRepair changes before any admin click

    void ShowCustomOsList(List<CustomOsRepair.Finding> list)
    {
        // Earlier results are removed so a second check does not stack rows.
        CustomOsList.Children.Clear();
        // Same check style as the cleanup sections (SwChk).
        Style chk = Application.Current.Resources.TryGetValue("SwChk", out object cs) ? cs as Style : null;
        foreach (CustomOsRepair.Finding f in list)
        {
            string text = Pl ? f.Pl : f.En;
            // Unfixable findings are added as plain panels, not CheckBoxes, so the fix button's
            // counts and the selection ignore them.
            if (!f.Fixable) { CustomOsList.Children.Add(UnfixableRow(text)); continue; }
            // Fixable findings start ticked, and the Tag carries the finding so the selection can
            // hand it back.
            var row = new CheckBox { Content = text, Tag = f, IsChecked = true };
            if (chk != null) row.Style = chk;
            // Colons in the finding id become underscores in the automation id.
            AutomationProperties.SetAutomationId(row, "ToolsCustomOs_" + f.Id.Replace(':', '_'));
            // Each tick or untick recounts the selection and relabels the fix button.
            row.Click += (_, _) => UpdateCustomOsFixBtn();
            CustomOsList.Children.Add(row);
        }
        UpdateCustomOsFixBtn();
    }

    // A finding the app cannot fix yet, shown with a "SOON" badge and no control to tick.
    static FrameworkElement UnfixableRow(string text)
    {
        string tip = T("Rozwiązanie tego problemu będzie w aplikacji wkrótce. Na razie zalecamy zapytać nasz czat AI (Support w menu po lewej) albo poszukać rozwiązania w sieci.",
                       "A fix for this is coming to the app soon. For now we recommend asking our AI chat (Support in the left menu) or searching online.");
        var res = Application.Current.Resources;
        // Missing resources leave the style or brush null, so the row still shows with defaults.
        var badge = new Border { Style = res.TryGetValue("SwPageBetaChip", out var bObj) ? bObj as Style : null, VerticalAlignment = VerticalAlignment.Center };
        badge.Child = new TextBlock { Text = T("WKRÓTCE", "SOON"), Style = res.TryGetValue("SwNavBetaText", out var tObj) ? tObj as Style : null };
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(2, 2, 0, 2) };
        panel.Children.Add(new TextBlock { Text = "• " + text, TextWrapping = TextWrapping.Wrap, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                                           Foreground = res.TryGetValue("SwWarnBrush", out var wObj) ? wObj as Microsoft.UI.Xaml.Media.Brush : null });
        panel.Children.Add(badge);
        ToolTipService.SetToolTip(panel, tip);
        AutomationProperties.SetName(badge, tip);
        AutomationProperties.SetAutomationId(badge, "ToolsCustomOsSoon");
        return panel;
    }

    /// <summary>
    /// Only ticked CheckBoxes whose Tag is a Finding are returned, in list order.
    /// </summary>
    List<CustomOsRepair.Finding> SelectedCustomOsFindings() =>
        CustomOsList.Children.OfType<CheckBox>().Where(c => c.IsChecked == true && c.Tag is CustomOsRepair.Finding)
                    .Select(c => (CustomOsRepair.Finding)c.Tag).ToList();

    void UpdateCustomOsFixBtn()
    {
        // With three fixable rows and two ticked, the button reads "Restore selected (2)"; with
        // all three ticked, "Restore all (3)". No CheckBoxes hides it, and none ticked disables
        // it.
        int total = CustomOsList.Children.OfType<CheckBox>().Count();
        int selected = SelectedCustomOsFindings().Count;
        CustomOsFixBtn.Visibility = total > 0 ? Visibility.Visible : Visibility.Collapsed;
        CustomOsFixBtn.IsEnabled = selected > 0;
        CustomOsFixBtn.Content = selected == total
            ? T($"Przywróć wszystkie ({total})", $"Restore all ({total})")
            : T($"Przywróć wybrane ({selected})", $"Restore selected ({selected})");
    }

    string FthText(string[] listed) => T("Po kilku crashach gry Windows na stałe nakłada na nią wolniejszą obsługę pamięci. Wyłączenie czyści też tę listę.",
                                         "After a few crashes Windows keeps a slower memory mode on that game for good. Turning it off also clears that list.")
        + (listed.Length > 0 ? T(" Teraz spowalnia: " + string.Join(", ", listed) + ".", " Slowing down now: " + string.Join(", ", listed) + ".") : "");

    void ShowFth(bool on, string[] listed)
    {
        FthDesc.Text = FthText(listed);
        // The tooltip repeats the full text, including the list of slowed programs.
        ToolTipService.SetToolTip(FthDesc, FthDesc.Text);
        SetTweakSwitch(FthSwitch, !on);
    }

    // "Clean Windows" checklist: the items this Windows offers, each with its current state (registry reads).
    static List<(CleanWindowsPack.Item item, bool on)> ReadCleanWinItems() =>
        CleanWindowsPack.Items.Where(CleanWindowsPack.Available).Select(i => (item: i, on: CleanWindowsPack.IsOnSafe(i))).ToList();

    void ShowCleanWinItems(List<(CleanWindowsPack.Item item, bool on)> items)
    {
        CleanWinItems.Children.Clear();
        Style chk = Application.Current.Resources.TryGetValue("SwChk", out object obj) ? obj as Style : null;
        foreach ((CleanWindowsPack.Item item, bool on) in items)
        {
            // The Tag holds the item id, the key Apply hands to CleanWindowsPack.Apply.
            var row = new CheckBox { Content = Pl ? item.Pl : item.En, Tag = item.Id, IsChecked = on, Margin = new Thickness(0, 0, 20, 0) };
            if (chk != null) row.Style = chk;
            AutomationProperties.SetAutomationId(row, "ToolsCleanWin_" + item.Id);
            CleanWinItems.Children.Add(row);
        }
    }

    async void CleanWinApply_Click(object sender, RoutedEventArgs e)
    {
        MarkToolSeen("tool-cleanwin");
        // Every row goes to CleanWindowsPack.Apply by its id: ticked turns the item on, unticked
        // undoes it. When no row differs from the item's current state, a notice is shown and
        // nothing runs.
        var wanted = CleanWinItems.Children.OfType<CheckBox>().ToDictionary(c => (string)c.Tag, c => c.IsChecked == true);
        // Only ids with a row are compared, and only against their current state, so rows the user
        // left alone never count as a change.
        if (!CleanWindowsPack.Items.Any(i => wanted.TryGetValue(i.Id, out bool on) && CleanWindowsPack.IsOnSafe(i) != on))
        { Notify(T("Nic do zmiany.", "Nothing to change.")); return; }
        // The button stays disabled until the re-read finishes, so a second click cannot start a
        // parallel Apply.
        CleanWinApplyBtn.IsEnabled = false;
        // Apply runs on a worker thread and returns how many items it changed.
        int changed = await Task.Run(() => CleanWindowsPack.Apply(wanted));
        // Re-read like the other switches of the page (off the UI thread, as the load reads them), so an
        // item Windows refused (e.g. the lock screen policy without admin rights) shows unticked again.
        ShowCleanWinItems(await Task.Run(ReadCleanWinItems));
        CleanWinApplyBtn.IsEnabled = true;
        // The done notice opens only when at least one item actually changed.
        CleanWinDone.IsOpen = changed > 0;
    }

    // "New" markers on the system tweak cards.
    // Returns the ids of the cards that are showing.
    IEnumerable<string> SyncSystemTweaksNew()
    {
        // Each entry ties a tweak card to its "new" mark and to the id SeenNew stores.
        var blocks = new (Border card, Border mark, string id)[]
        {
            (ToolsTileHiber,     ToolNewHiber,     "tool-hiber"),
            (ToolsTileReserve,   ToolNewReserve,   "tool-reserve"),
            (ToolsTileCustomOs,  ToolNewCustomOs,  "tool-customos"),
            (ToolsTileFth,       ToolNewFth,       "tool-fth"),
            (ToolsTileCleanWin,  ToolNewCleanWin,  "tool-cleanwin"),
        };
        var shown = new List<string>();
        foreach ((Border card, Border mark, string id) in blocks)
        {
            // A mark stays visible until SeenNew holds its id; a null mark or card is skipped.
            if (mark != null) mark.Visibility = SeenNew.Has(id) ? Visibility.Collapsed : Visibility.Visible;
            // Only cards that are currently visible are counted as showing.
            if (card != null && card.Visibility == Visibility.Visible) shown.Add(id);
        }
        return shown;
    }

    // Opening a new tool clears its mark at once.
    void MarkToolSeen(string id) { try { SeenNew.Mark(id); SyncToolNew(); } catch (Exception) { } }

    void Notify(string text)
    {
        // If the message window fails to open, the message is dropped without an error.
        try { new OptimizeMessageWindow(text).ActivatePainted(); }
        catch (Exception) { }
    }

    void SetTweakSwitch(ToggleSwitch toggle, bool on)
    {
        // When the switch already shows the value, nothing changes and _tweakSync is not touched.
        if (toggle.IsOn == on) return;
        // _tweakSync is true only while this method sets IsOn, so code that reads it can tell this
        // change from a user toggle.
        _tweakSync = true;
        toggle.IsOn = on;
        _tweakSync = false;
    }

}
