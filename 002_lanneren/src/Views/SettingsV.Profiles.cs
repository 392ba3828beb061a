/*
 * Switches to a saved settings profile section by section, and overwrites a profile with the
 * current settings, each behind a confirmation dialog. A switch marks the profile list busy,
 * applies the chosen sections, reloads the panel if anything changed, and then reports the
 * outcome. Either path rebuilds the list when it finishes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using lanneren.Core;
using lanneren.Engine.Management;

namespace lanneren.Views;

public sealed partial class SettingsV : UserControl
{
    private async Task SwitchProfileAsync(string id)
    {
        var prof = SettingsProfileStore.FindById(id);
        // A missing profile ends silently, and _profilesBusy blocks a second switch while one is
        // still applying.
        if (prof == null || _profilesBusy) return;

        // Per-section switch (v2.3.5.3). The user picks which parts of the
        // profile to apply; everything else current stays put. Default: all.
        var collect = SectionPicker(prof.Sections, prof.Sections, enableMissing: true);
        var body = new StackPanel { Spacing = 14, MaxWidth = 460 };
        body.Children.Add(new TextBlock { Text = P("setprof_switch_body", "Te ustawienia zastąpią bieżące. Jeśli chcesz do nich wrócić, najpierw zapisz je jako profil."), Style = (Style)Application.Current.Resources["SwBodyText"], TextWrapping = TextWrapping.Wrap });
        body.Children.Add(collect.Panel);

        var r = await Dialog(string.Format(P("setprof_switch_title", "Przełącz na „{0}”"), prof.Name), body, P("setprof_switch", "Przełącz")).ShowAsync();
        if (r != ContentDialogResult.Primary) return;
        // Only rows whose checkbox is both enabled and checked count, so a disabled row is ignored
        // even if it is ticked.
        var chosen = collect.Rows.Where(row => row.Check.IsEnabled && row.Check.IsChecked == true).Select(row => row.Content).ToList();
        if (chosen.Count == 0) { ShowProfileMessage(P("setprof_pick_one", "Zaznacz przynajmniej jedną sekcję.")); return; }

        // The busy flag and id are set before the first RebuildProfiles call. The finally block
        // clears them whether ApplyAsync returns or throws.
        _profilesBusy = true;
        _profilesBusyId = id;
        RebuildProfiles();
        SettingsProfileStore.ApplyResult res;
        try { res = await SettingsProfileStore.ApplyAsync(id, chosen); }
        catch (Exception ex) { CrashProbe.Fail("SettingsV.ProfileSwitch", ex); res = new SettingsProfileStore.ApplyResult { Error = ex.Message }; }
        finally { _profilesBusy = false; _profilesBusyId = ""; }

        // The reload runs only when at least one section was applied. Calling SettingLoad directly
        // re-runs the Loaded handler on this instance.
        if (res.Applied.Count > 0)
        {
            // The panel only reads its state in Loaded, so it would keep showing
            // the old values until the user navigates away and back.
            try { AppCurrent?.ReadSettings(); AppCurrent?.NotifyProSettingsUiChanged(); SettingLoad(this, new RoutedEventArgs()); }
            catch (Exception ex) { CrashProbe.Fail("SettingsV.ProfileSwitch reload", ex); }
        }

        RebuildProfiles();
        ShowProfileMessage(SwitchResultText(prof.Name, res));
    }

    private async Task OverwriteProfileAsync(string id)
    {
        var prof = SettingsProfileStore.FindById(id);
        if (prof == null) return;
        var dialog = Dialog(
            P("setprof_update_title", "Nadpisać profil?"),
            new TextBlock { Text = string.Format(P("setprof_update_body", "Profil „{0}” dostanie Twoje bieżące ustawienia ({1}). Poprzednia zawartość profilu zniknie."), prof.Name, SettingsProfileStore.SectionList(prof, SectionTitle)), TextWrapping = TextWrapping.Wrap, MaxWidth = 460 },
            P("setprof_update_ok", "Nadpisz"));
        // With no default button set, pressing Enter does not confirm the destructive overwrite.
        dialog.DefaultButton = ContentDialogButton.None;
        var r = await dialog.ShowAsync();
        if (r != ContentDialogResult.Primary) return;
        // A false return shows a save-failure message, and the list is rebuilt in either case.
        if (!SettingsProfileStore.UpdateFromCurrent(id))
            ShowProfileMessage(P("setprof_save_fail", "Nie udało się zapisać profilu."));
        RebuildProfiles();
    }
}
