/*
 * Builds the Profiles tab of the settings view and runs its actions: create, import, switch,
 * update, rename, export and delete. BuildProfilesTab redraws the SetCat_Profiles panel from
 * SettingsProfileStore each time it runs, and most actions call RebuildProfiles afterwards so the
 * list matches the store. Switch and update share the _profilesBusy and _profilesBusyId fields.
 * Each sets them, redraws so that buttons disable and the target card shows its progress text,
 * then clears them in finally and redraws again. Results appear in a separate message window, and
 * dialog choices are read from controls after the ContentDialog closes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using lanneren.Core;
using lanneren.Engine.ApiCrypto;
using lanneren.Engine.Management;
using lanneren.Engine.Windows;
using lanneren.Properties;

namespace lanneren.Views;

// Zakładka "Profile" w Ustawieniach: profil zapisuje ustawienia pod nazwą i można go przełączyć.
public sealed partial class SettingsV
{
    /// <summary>
    /// Every redraw goes through this wrapper, so an exception while building controls is reported
    /// to CrashProbe.Fail and does not escape into the click handler or finally block that called
    /// it.
    /// </summary>
    private void RebuildProfiles()
    {
        try { BuildProfilesTab(); }
        catch (Exception ex) { CrashProbe.Fail("SettingsV.BuildProfilesTab", ex); }
    }

    private void BuildProfilesTab()
    {
        // The panel is emptied first, so each rebuild replaces the tab's content instead of
        // appending a second copy.
        var panel = SetCat_Profiles;
        panel.Children.Clear();

        panel.Children.Add(Section(P("setprof_title", "Profile ustawień")));
        panel.Children.Add(Note(P("setprof_intro",
            "Profil zapisuje pod nazwą Twoje ustawienia: Basic, System z myszą i klawiaturą, PRO z listami programów i profilami gier, start gier i strojenie GPU. Przełączenie profilu stosuje je tak samo jak import kopii ustawień.")));

        // Create and Import are disabled while a switch or update runs or the store is full. This
        // state is only as fresh as the last rebuild, so ProfileNew_Click checks IsFull again.
        var create = new Button
        {
            Content = P("setprof_new", "Nowy profil"),
            Style = (Style)Application.Current.Resources["SwAccentButton"],
            MinHeight = 33,
            IsEnabled = !_profilesBusy && !SettingsProfileStore.IsFull
        };
        create.Click += ProfileNew_Click;
        var import = new Button
        {
            Content = P("setprof_import", "Importuj"),
            Style = (Style)Application.Current.Resources["SwBtn2"],
            MinHeight = 33,
            IsEnabled = !_profilesBusy && !SettingsProfileStore.IsFull
        };
        import.Click += ProfileImport_Click;
        panel.Children.Add(Row("\uE74E", P("setprof_save_title", "Zapisz bieżące ustawienia"),
            P("setprof_save_hint", "Nowy profil z tym, co masz teraz ustawione. Możesz wybrać, co ma zawierać."),
            Pair(create, import)));

        // With no profiles the method returns after the empty note, so the closing PRO note is
        // shown only when at least one card exists.
        var profiles = SettingsProfileStore.GetAll();
        panel.Children.Add(Section(P("setprof_list_title", "Twoje profile")));
        if (profiles.Count == 0)
        {
            panel.Children.Add(Note(P("setprof_empty", "Nie masz jeszcze profili. Ustaw aplikację tak, jak lubisz, i zapisz to jako pierwszy profil.")));
            return;
        }

        // ActiveId is read once and compared with each profile's Id, so at most the card whose Id
        // equals it is marked active.
        var activeId = SettingsProfileStore.ActiveId;
        foreach (var profile in profiles)
            panel.Children.Add(ProfileCard(profile, profile.Id == activeId));
        panel.Children.Add(Note(P("setprof_pro_note",
            "Profile PRO z Optymalizacji Pro działają jak dotąd. Pełny profil zapisuje je w sekcji PRO i przywraca przy przełączeniu.")));
    }

    /// <summary>
    /// Builds one card as a three-column grid: icon (auto width), name and details (star), and
    /// buttons (auto). An active profile gets a different glyph, a badge and the secondary button
    /// style. Its Switch button stays enabled, so it can be applied again.
    /// </summary>
    private Border ProfileCard(SettingsProfileStore.Profile profile, bool active)
    {
        var grid = new Grid { ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new Border
        {
            Style = (Style)Application.Current.Resources["SwSetRowIco"],
            Child = new FontIcon { Glyph = active ? "\uE73E" : "\uE77B", FontSize = 16, Foreground = (Brush)Application.Current.Resources["SwFgBrush"] }
        });

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        var titleLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        titleLine.Children.Add(new TextBlock
        {
            Text = profile.Name,
            Style = (Style)Application.Current.Resources["SwSetRowTitle"],
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        });
        if (active)
            titleLine.Children.Add(new Border
            {
                Style = (Style)Application.Current.Resources["SwNavNewMini"],
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = P("setprof_active", "AKTYWNY"), Style = (Style)Application.Current.Resources["SwNavNewText"] }
            });
        text.Children.Add(titleLine);
        // The hint line joins the section titles from SectionTitle with the saved time from
        // FormatWhen.
        text.Children.Add(new TextBlock
        {
            Text = SettingsProfileStore.SectionList(profile, SectionTitle) + "  ·  " +
                   string.Format(P("setprof_saved_at", "zapisany {0}"), FormatWhen(profile.UpdatedUtc)),
            Style = (Style)Application.Current.Resources["SwSetRowHint"],
            TextWrapping = TextWrapping.Wrap
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // Only the card whose Id matches _profilesBusyId shows the progress text. All cards still
        // disable their buttons while _profilesBusy is set.
        var busy = _profilesBusy && _profilesBusyId == profile.Id;
        var switchButton = new Button
        {
            Content = busy ? P("setprof_switching", "Przełączam...") : P("setprof_switch", "Przełącz"),
            Style = (Style)Application.Current.Resources[active ? "SwBtn2" : "SwAccentButton"],
            MinHeight = 33,
            IsEnabled = !_profilesBusy
        };
        // The lambda captures profile.Id, not the card, so the switch targets the stored profile
        // even after the list has been rebuilt.
        switchButton.Click += async (_, _) => await ProfileSwitchAsync(profile.Id);

        var menu = new MenuFlyout();
        // Menu actions are Func<Task>. Export is synchronous, so its lambda runs it and returns
        // Task.CompletedTask.
        AddMenu(menu, "\uE74E", P("setprof_update", "Zapisz bieżące ustawienia w tym profilu"), () => ProfileUpdateAsync(profile.Id));
        AddMenu(menu, "\uE8AC", P("setprof_rename", "Zmień nazwę"), () => ProfileRenameAsync(profile.Id));
        AddMenu(menu, "\uEDE1", P("setprof_export", "Eksportuj do pliku"), () => { ProfileExport(profile.Id); return Task.CompletedTask; });
        menu.Items.Add(new MenuFlyoutSeparator());
        AddMenu(menu, "\uE74D", P("setprof_delete", "Usuń"), () => ProfileDeleteAsync(profile.Id));

        var more = new Button
        {
            Content = new FontIcon { Glyph = "\uE712", FontSize = 14 },
            Style = (Style)Application.Current.Resources["SwGhostButton"],
            MinHeight = 33,
            Padding = new Thickness(10, 0, 10, 0),
            Flyout = menu,
            IsEnabled = !_profilesBusy
        };
        ToolTipService.SetToolTip(more, P("setprof_more", "Więcej"));

        var right = Pair(switchButton, more);
        right.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        return new Border { Style = (Style)Application.Current.Resources["SwSetRow"], Child = grid };
    }

    /// <summary>
    /// Adds one flyout item whose Click handler awaits the given action, so the item's work
    /// finishes after the handler returns control to the dispatcher.
    /// </summary>
    private static void AddMenu(MenuFlyout menu, string glyph, string text, Func<Task> action)
    {
        var item = new MenuFlyoutItem
        {
            Text = text,
            Icon = new FontIcon { Glyph = glyph }
        };
        item.Click += async (_, _) => await action();
        menu.Items.Add(item);
    }

    /// <summary>
    /// The stored string is parsed with the invariant culture. AssumeUniversal reads a value with
    /// no offset as UTC, and AdjustToUniversal keeps it in UTC, so ToLocalTime shifts it exactly
    /// once before it is formatted as day.month.year hour:minute. An unparseable value gives an
    /// empty string, so the card then shows the saved label with no time.
    /// </summary>
    private static string FormatWhen(string utc) =>
        DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time)
            ? time.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture)
            : "";

    // Wspólne nagłówki sekcji dla listy przełącznika profilu i listy wyboru w kreatorze.
    private static string SectionTitle(string section) => section switch
    {
        "basic"     => P("setprof_s_basic", "Basic"),
        "look"      => P("setprof_s_look", "Wygląd"),
        "tray"      => P("setprof_s_tray", "Zasobnik"),
        "overlay"   => P("setprof_s_overlay", "Nakładka"),
        "crosshair" => P("setprof_s_xh", "Celowniki"),
        "system"    => P("setprof_s_system", "System"),
        "pro"       => P("setprof_s_pro", "PRO"),
        "games"     => P("setprof_s_games", "Gry"),
        "gpu"       => P("setprof_s_gpu", "GPU"),
        "app"       => P("setprof_s_app", "Aplikacja"),
        _           => section
    };

    /// <summary>
    /// An unknown section id gets an empty description, while SectionTitle falls back to showing
    /// the id itself.
    /// </summary>
    private static string SectionDesc(string section) => section switch
    {
        "basic"     => P("setprof_d_basic", "Przełączniki Optymalizacji Basic i autostart."),
        "look"      => P("setprof_d_look", "Motyw, kolory, szkło okna i zwinięte menu."),
        "tray"      => P("setprof_d_tray", "Menu zasobnika i piny kokpitu."),
        "overlay"   => P("setprof_d_overlay", "Moduły nakładki, wygląd HUD, skróty i pomiar FPS."),
        "crosshair" => P("setprof_d_xh", "Aktywny celownik i zapisane celowniki."),
        "system"    => P("setprof_d_system", "Optymalizacje Systemu: prywatność, telemetria, Game Mode, mysz, klawiatura, Eksplorator, HAGS i plan zasilania."),
        "pro"       => P("setprof_d_pro", "Optymalizacje Pro: przełączniki, listy programów i gier oraz profile PRO."),
        "games"     => P("setprof_d_games", "Na którym monitorze startują gry i czy zamykać SteamVR."),
        "gpu"       => P("setprof_d_gpu", "Przetestowane strojenie GPU wstawiane przy starcie aplikacji. Tylko dla tej samej karty."),
        "app"       => P("setprof_d_app", "Język, autostart z Windows, start w zasobniku i aplikacja mobilna."),
        _           => ""
    };

    /// <summary>
    /// Returns the checkbox list together with (section id, box) pairs, so the caller can read
    /// IsChecked after its dialog closes. A section is locked only when lockProWithoutPro is true,
    /// the app has no PRO catalog and the id is in ProSections. A locked box is unchecked, disabled
    /// and shows the locked note in place of its description.
    /// </summary>
    private static (StackPanel panel, List<(string id, CheckBox box)> boxes) SectionPicker(
        IEnumerable<string> sections, IEnumerable<string> ticked, bool lockProWithoutPro)
    {
        var hasPro = Application.Current is App app && LicenseAccessGate.HasProCatalog(app);
        // The ticked set ignores case, so a ticked "PRO" still checks the "pro" box.
        var selected = new HashSet<string>(ticked, StringComparer.OrdinalIgnoreCase);
        var list = new StackPanel { Spacing = 10 };
        var boxes = new List<(string, CheckBox)>();

        foreach (var section in sections)
        {
            var locked = lockProWithoutPro && !hasPro && SettingsProfileStore.ProSections.Contains(section);

            var box = new CheckBox
            {
                Style = (Style)Application.Current.Resources["SwChk"],
                IsChecked = !locked && selected.Contains(section),
                IsEnabled = !locked,
                VerticalAlignment = VerticalAlignment.Top
            };

            var text = new StackPanel { Spacing = 1 };
            text.Children.Add(new TextBlock
            {
                Text = SectionTitle(section),
                Style = (Style)Application.Current.Resources["SwBodyText"],
                FontFamily = (FontFamily)Application.Current.Resources["SwFontSemiBold"]
            });
            text.Children.Add(new TextBlock
            {
                Text = locked ? P("setprof_locked", "Wymaga PRO albo triala. Ta sekcja nie zostanie zastosowana.") : SectionDesc(section),
                Style = (Style)Application.Current.Resources["SwDimText"],
                TextWrapping = TextWrapping.Wrap
            });
            // Tapping the label toggles the box unless it is disabled. A null IsChecked counts as
            // unchecked, so the first tap checks it.
            text.Tapped += (_, _) => { if (box.IsEnabled) box.IsChecked = !(box.IsChecked ?? false); };

            var line = new Grid { ColumnSpacing = 8 };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.Children.Add(box);
            Grid.SetColumn(text, 1);
            line.Children.Add(text);

            list.Children.Add(line);
            boxes.Add((section, box));
        }

        return (list, boxes);
    }

    /// <summary>
    /// Wraps the content in a ScrollViewer capped at 460 pixels high, so long section lists scroll
    /// inside the dialog. XamlRoot is set from the view because a WinUI ContentDialog needs it to
    /// be shown. Primary is the default button, so Enter confirms.
    /// </summary>
    private ContentDialog Dialog(string title, UIElement content, string primary) => new()
    {
        XamlRoot = XamlRoot,
        Title = title,
        Content = new ScrollViewer
        {
            Content = content,
            MaxHeight = 460,
            Padding = new Thickness(0, 0, 14, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        },
        PrimaryButtonText = primary,
        CloseButtonText = P("setprof_cancel", "Anuluj"),
        DefaultButton = ContentDialogButton.Primary
    };

    /// <summary>
    /// Opens a separate message window and returns at once without waiting for it to close.
    /// </summary>
    private void ShowProfileMessage(string text) =>
        new OptimizeMessageWindow(text, P("setprof_title", "Profile ustawień"), null).ActivatePainted();

    // --- akcje ---------------------------------------------------------------

    private async void ProfileNew_Click(object sender, RoutedEventArgs e)
    {
        // The handler is async void, so the whole body sits in a try. Otherwise an exception
        // thrown after an await would go to the dispatcher unhandled.
        try
        {
        // The store may have filled since the last redraw, so it is checked again before the
        // dialog opens.
        if (SettingsProfileStore.IsFull)
        {
            ShowProfileMessage(P("setprof_full", "Masz już maksymalną liczbę profili. Usuń któryś, żeby dodać nowy."));
            return;
        }
        // Collects every section that appears in any stored profile, plus all PRO sections,
        // ignoring case.
        var available = SettingsProfileStore.GetAll()
                            .SelectMany(p => p.Sections)
                            .Concat(SettingsProfileStore.ProSections)
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // "games" is offered only if the set above contains it. Every other section in AllSections
        // is always listed.
        var sections = SettingsProfileStore.AllSections.Where(section => section != "games" || available.Contains("games")).ToList();

        var name = new TextBox { Text = P("setprof_default_name", "Mój profil"), MaxLength = SettingsProfileStore.NameMax };
        // The same list is passed as both offered and ticked, so every box starts checked. Passing
        // lockProWithoutPro: false means no section is locked here.
        var (list, boxes) = SectionPicker(sections, sections, lockProWithoutPro: false);
        var dialog = Dialog(P("setprof_new", "Nowy profil"), new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = P("setprof_name_hint", "Pod tą nazwą profil będzie można przełączać w każdej chwili."), Style = (Style)Application.Current.Resources["SwBodyText"], TextWrapping = TextWrapping.Wrap },
                name,
                new TextBlock { Text = P("setprof_includes", "W profilu:"), Style = (Style)Application.Current.Resources["SwCatText"], Margin = new Thickness(0, 4, 0, 0) },
                list
            }
        }, P("setprof_save", "Zapisz"));

        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // IsChecked == true keeps only boxes that are definitely checked, excluding both false and
        // null.
        var chosen = boxes.Where(b => b.box.IsChecked == true).Select(b => b.id).ToArray();
        if (chosen.Length == 0)
        {
            ShowProfileMessage(P("setprof_none_picked", "Zostaw zaznaczoną przynajmniej jedną sekcję."));
            return;
        }
        // Saving runs off the UI thread. The confirmation shows the name as stored (numbered on a
        // clash), not as typed; a null profile (list full, nothing captured) gets the failure text.
        string typed = name.Text; // read here: a text box can be read on the UI thread only
        var created = await Task.Run(() => SettingsProfileStore.Create(typed, chosen));
        ShowProfileMessage(created == null ? P("setprof_save_fail", "Nie udało się zapisać profilu.")
            : string.Format(P("setprof_saved", "Zapisano profil „{0}”."), created.Name));
        // Redraws so the new card appears and Create disables itself if this profile filled the
        // store.
        RebuildProfiles();
        }
        catch (Exception ex) { CrashProbe.Fail("SettingsV.ProfileNew_Click", ex); }
    }

    /// <summary>
    /// Applies a stored profile, then refreshes everything that caches settings: app settings, PRO
    /// pages, the window look when "look" was applied, tray pins and this page's controls.
    /// </summary>
    private async Task ProfileSwitchAsync(string id)
    {
        // Guards against re-entry. Update uses the same flag, so a click on either is ignored
        // while the other runs.
        if (_profilesBusy) return;
        _profilesBusy = true;
        _profilesBusyId = id;
        // Redraws before the await so every card's buttons are disabled and the target card shows
        // its progress text during the apply.
        RebuildProfiles();
        try
        {
            var result = await SettingsProfileStore.ApplyAsync(id);
            // The profile is looked up after the apply. If it no longer exists, the message uses
            // an empty name.
            var target = SettingsProfileStore.FindById(id);
            ShowProfileMessage(SwitchResultText(target?.Name ?? "", result));

            // Żeby menu tray i pin nie pokazywały starego wyboru, dopóki ktoś nie ruszy strony.
            AppCurrent?.ReadSettings();
            // The pages that hold PRO settings (PRO page, list editors) read them again, as the page's other switch form does.
            AppCurrent?.NotifyProSettingsUiChanged();
            // The switched look reaches the window as the start hands the stored look on (the tiles show it below).
            if (result.Applied.Contains("look")) lanneren.Services.AppearanceAccess.ApplyStored(AppCurrent);
            // Runs only when ApplyAsync returned. If it threw, the catch skips these refreshes,
            // but finally still clears the busy state.
            RefreshCockpitTrayPins();
            // Reloads this page's controls from the settings that were just applied.
            SettingLoad(this, new RoutedEventArgs());
        }
        catch (Exception ex) { CrashProbe.Fail("SettingsV.ProfileSwitch_Click", ex); }
        finally
        {
            // Both fields are cleared in finally, even on failure, so the tab does not stay locked
            // with disabled buttons.
            _profilesBusy = false;
            _profilesBusyId = null;
            RebuildProfiles();
        }
    }

    /// <summary>
    /// Builds the message text. A failed result gives one line, chosen by whether Error is
    /// "requires_pro". A successful result starts with the switched line and adds one sentence per
    /// flag set, joined with spaces. For example, Locked containing "pro", "pro" and "gpu" lists
    /// "PRO, GPU", because duplicates are removed before titles are mapped.
    /// </summary>
    private static string SwitchResultText(string name, SettingsProfileStore.ApplyResult result)
    {
        if (!result.Ok)
            return result.Error == "requires_pro"
                ? P("setprof_res_locked_all", "Nic nie zostało zastosowane: wybrane sekcje wymagają PRO albo triala.")
                : P("setprof_res_fail", "Nie udało się przełączyć profilu.");

        var lines = new List<string> { string.Format(P("setprof_res_ok", "Przełączono na „{0}”."), name) };
        if (result.Locked.Count > 0)
            lines.Add(P("setprof_res_locked", "Pominięte, bo wymagają PRO albo triala:") + " " +
                      string.Join(", ", result.Locked.Distinct().Select(SectionTitle)) + ".");
        if (result.CrosshairsSkipped > 0)
            lines.Add(string.Format(P("setprof_res_xh_full", "Pominięte celowniki: {0} (limit 24 zapisanych)."), result.CrosshairsSkipped));
        if (result.NeedsRestart)
            lines.Add(P("setprof_res_restart",
                "Zmiana HAGS albo VBS zadziała po ponownym uruchomieniu Windows."));
        if (result.GpuNextStart)
            lines.Add(P("setprof_res_gpu", "Strojenie GPU zadziała przy następnym starcie aplikacji."));
        if (result.LanguageChanged)
            lines.Add(Properties.Langs.lang.settings_share_import_lang_restart);
        return string.Join(" ", lines);
    }

    /// <summary>
    /// Overwrites the profile with the current settings on a worker thread. The lambda returns the
    /// profile only when UpdateFromCurrent reports true. A false result and a missing profile both
    /// become null and the not-found message.
    /// </summary>
    private async Task ProfileUpdateAsync(string id)
    {
        if (_profilesBusy) return;
        _profilesBusy = true;
        _profilesBusyId = id;
        RebuildProfiles();
        try
        {
            var summary = await Task.Run(() => SettingsProfileStore.UpdateFromCurrent(id) ? SettingsProfileStore.FindById(id) : null);
            if (summary == null) ShowProfileMessage(P("setprof_gone", "Nie znaleziono profilu. Odśwież stronę."));
            else
                ShowProfileMessage(string.Format(P("setprof_updated", "Profil „{0}” ma teraz bieżące ustawienia."), summary.Name));
            // The settings and the page are reloaded whether or not the update succeeded.
            AppCurrent?.ReadSettings();
            RefreshCockpitTrayPins();
            SettingLoad(this, new RoutedEventArgs());
        }
        catch (Exception ex) { CrashProbe.Fail("SettingsV.ProfileUpdateAsync", ex); }
        finally
        {
            _profilesBusy = false;
            _profilesBusyId = null;
            RebuildProfiles();
        }
    }

    private async Task ProfileRenameAsync(string id)
    {
        // Task.Yield runs the rest of the method as a later dispatcher callback, not inside the
        // menu item's Click.
        await Task.Yield();
        var profile = SettingsProfileStore.FindById(id);
        // A profile deleted in the meantime ends the method silently, without a redraw.
        if (profile == null) return;

        var name = new TextBox { Text = profile.Name, MaxLength = SettingsProfileStore.NameMax };
        var dialog = Dialog(P("setprof_rename", "Zmień nazwę"), name, P("setprof_save", "Zapisz"));
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;

        // Rename reports only success or failure. On failure an error message is shown, and the
        // list is redrawn either way.
        var error = SettingsProfileStore.Rename(id, name.Text) ? null : "invalid";
        if (error != null)
            ShowProfileMessage(error == SettingsProfileStore.ErrNameTaken
                ? P("setprof_name_taken", "Masz już profil o takiej nazwie. Wybierz inną.")
                : P("setprof_name_invalid", "Podaj nazwę."));
        RebuildProfiles();
    }

    private async Task ProfileDeleteAsync(string id)
    {
        await Task.Yield();
        var profile = SettingsProfileStore.FindById(id);
        if (profile == null) return;

        string text = string.Format(P("setprof_delete_q", "Usunąć profil „{0}”? Ustawienia, które z niego zastosowano, pozostaną."), profile.Name);
        // The same text is used for the dialog's confirm label and its second label argument.
        // Deletion happens only when the dialog returns true.
        var confirmed = await ConfirmEditBlockerDialog(text, P("setprof_delete", "Usuń"), P("setprof_delete", "Usuń"));
        if (!confirmed) return;

        // Deletes only the stored profile. Settings it already applied stay in effect, as the
        // confirmation text says.
        SettingsProfileStore.Delete(id);
        RebuildProfiles();
    }

    /// <summary>
    /// Saves one profile as JSON through a native save dialog. A missing profile or an empty path
    /// returned by the dialog ends the method without a message.
    /// </summary>
    private void ProfileExport(string id)
    {
        var profile = SettingsProfileStore.FindById(id);
        if (profile == null) return;
        try
        {
            string path = NativeFileDialog.SaveJson(ResolveHwnd(), P("setprof_export", "Eksportuj do pliku"),
                SettingsProfileStore.FileNameFor(profile));
            if (string.IsNullOrWhiteSpace(path)) return;
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(path, SettingsProfileStore.ExportJson(profile), new UTF8Encoding(false));
            ShowProfileMessage(string.Format(P("setprof_export_ok", "Zapisano profil „{0}” do pliku."), profile.Name));
        }
        catch (Exception ex)
        {
            // Dialog or write errors are shown with the exception message appended to the failure
            // text.
            ShowProfileMessage(P("setprof_export_fail", "Nie udało się zapisać pliku.") + " " + ex.Message);
        }
    }

    /// <summary>
    /// Reads a JSON file and passes it to ImportJson, which returns an error code and the imported
    /// profile through its out argument. A non-null code or a null profile both count as failure.
    /// The import does not check IsFull itself and relies on the store's "full" code.
    /// </summary>
    private void ProfileImport_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string path = NativeFileDialog.OpenJson(ResolveHwnd(), P("setprof_import", "Importuj"));
            if (string.IsNullOrWhiteSpace(path)) return;
            var error = SettingsProfileStore.ImportJson(File.ReadAllText(path, Encoding.UTF8), out var imported);
            if (error != null || imported == null)
            {
                // "full" and the two invalid-file codes get their own texts. Any other code,
                // including null with no profile, gets the generic failure text.
                var message = error switch
                {
                    "full" => P("setprof_import_full", "Masz już maksymalną liczbę profili. Usuń któryś i spróbuj ponownie."),
                    "bad_seal" or "not_sw_profile" => P("setprof_import_invalid", "To nie jest plik profilu LanneRen albo został zmieniony."),
                    _ => P("setprof_import_fail", "Nie udało się wczytać profilu.")
                };
                ShowProfileMessage(message);
                return;
            }
            // The list is redrawn before the message so the new card is already visible. The
            // imported profile is only stored and is not applied until the user switches to it.
            RebuildProfiles();
            ShowProfileMessage(string.Format(P("setprof_import_ok", "Dodano profil „{0}”. Przełącz na niego, żeby zastosować ustawienia."), imported.Name));
        }
        catch (Exception ex)
        {
            // File read errors and exceptions from the import are shown with the exception message
            // appended.
            ShowProfileMessage(P("setprof_import_fail", "Nie udało się wczytać profilu.") + " " + ex.Message);
        }
    }
}
