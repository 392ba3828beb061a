/*
 * Runs part of the settings page: theme tiles, the app background image and its sliders, automatic
 * settings backups with restore and reset, switching between category tabs, and the MCP server
 * controls. A shared _syncing flag marks changes made by code to controls, so the Changed and
 * Toggled handlers return early and write nothing back. SyncAppBg and the MCP sync methods set the
 * flag around their assignments. User edits go to App properties or static services
 * (AppBackgroundService, SettingsProfileStore, McpHttpServer), and then a Sync method reads that
 * state back into the controls. Slider moves are debounced with DispatcherTimers, so they are
 * saved only after the user pauses.
 */
using H.NotifyIcon;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Microsoft.Windows.Storage.Pickers;
using lanneren.Core;
using lanneren.Engine.Management;
using lanneren.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI;
using WinRT.Interop;
using TextAlign = Microsoft.UI.Xaml.TextAlignment;
using static lanneren.Core.LangExtension;
using SBorder = Microsoft.UI.Xaml.Controls.Border;
using SButton = Microsoft.UI.Xaml.Controls.Button;
using SCheckBox = Microsoft.UI.Xaml.Controls.CheckBox;
using SColor = Windows.UI.Color;
using SComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using SOrientation = Microsoft.UI.Xaml.Controls.Orientation;
using SPanel = Microsoft.UI.Xaml.Controls.Panel;
using SRectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using STextBox = Microsoft.UI.Xaml.Controls.TextBox;
using STextWrapping = Microsoft.UI.Xaml.TextWrapping;
using SToggleSwitch = Microsoft.UI.Xaml.Controls.ToggleSwitch;
using MenuFlyout = Microsoft.UI.Xaml.Controls.MenuFlyout;
using MenuFlyoutItem = Microsoft.UI.Xaml.Controls.MenuFlyoutItem;

namespace lanneren.Views;

public sealed partial class SettingsV : UserControl
{
    /// <summary>
    /// Styles one tile from three states: selected, hovered, and premium-locked. The padding
    /// balances the border so the content never shifts. Selected gives a 2 border plus 4 padding,
    /// and unselected gives 1 plus 5, so both total 6.
    /// </summary>
    private void PaintThemeTile(ThemeTile tile)
    {
        // Ordinal, case-sensitive comparison. _selectedTheme is already normalized by
        // SelectThemeTile, so tile ids must use that same normalized form to match.
        bool selected = string.Equals(tile.Id, _selectedTheme, StringComparison.Ordinal);
        // A tile is locked only when the theme is premium and the current user cannot customize.
        bool locked = AppearanceAccess.IsPremiumTheme(tile.Id)
                   && !AppearanceAccess.CanCustomize(AppCurrent);

        var res = Microsoft.UI.Xaml.Application.Current.Resources;
        // Border colour priority is selected, then hover, then the default tile border.
        string borderKey = selected ? "SwAccBrush"
                         : tile.Hover ? "SwMutedBrush"
                         : "SwTileBorderBrush";
        tile.Frame.BorderBrush = res[borderKey] as Microsoft.UI.Xaml.Media.Brush;
        tile.Frame.BorderThickness = new Thickness(selected ? 2 : 1);
        
        tile.Frame.Padding = new Thickness(selected ? 4 : 5);

        // The selection mark takes precedence over the lock mark. A selected premium tile shows
        // the selection glyph, not the lock glyph.
        if (selected)
        {
            tile.Mark.Glyph = "\uE73E";
            tile.Mark.Foreground = res["SwAccBrush"] as Microsoft.UI.Xaml.Media.Brush;
            tile.Mark.Visibility = Visibility.Visible;
        }
        else if (locked)
        {
            tile.Mark.Glyph = "\uE72E";
            tile.Mark.Foreground = res["SwDimBrush"] as Microsoft.UI.Xaml.Media.Brush;
            tile.Mark.Visibility = Visibility.Visible;
        }
        else
        {
            tile.Mark.Visibility = Visibility.Collapsed;
        }
    }

    
    private void SelectThemeTile(string theme)
    {
        // The id is normalized before it is stored, so PaintThemeTile and the "custom" check in
        // SyncThemeCustom compare against the same form.
        _selectedTheme = RedesignThemeService.Normalize(theme);
        PaintThemeTiles();
    }

    private void ThemeTile_Click(object sender, RoutedEventArgs e)
    {
        if (_syncing) return;
        // The button Tag carries the theme id. Buttons without a string Tag are ignored.
        if (sender is not Microsoft.UI.Xaml.Controls.Button { Tag: string sid }) return;

        App app = AppCurrent;
        // This pattern is also true when AppCurrent is null, so a click with no app does nothing.
        if (app is not App) return;

        string id = RedesignThemeService.Normalize(sid);
        bool custom = AppearanceAccess.CanCustomize(app);

        // A premium theme picked without customize rights moves the visible selection to "onyx"
        // and shows the upsell. app.UiTheme is left unchanged and nothing is saved.
        if (!custom && AppearanceAccess.IsPremiumTheme(id))
        {
            SelectThemeTile("onyx");
            SyncThemeCustom();
            AppearanceAccess.ShowUpsell(XamlRoot, id, false);
            return;
        }

        SelectThemeTile(id);
        // If the id already matches the current theme (case-insensitive), nothing is saved or
        // re-applied. Only the custom editor visibility is refreshed.
        if (string.Equals(app.UiTheme, id, StringComparison.OrdinalIgnoreCase)) { SyncThemeCustom(); return; }

        // The order is: set the in-memory value, save it when the vault is ready, then apply it.
        // If the vault is not initialized, the change lasts only for this session.
        app.UiTheme = id;
        if (UserDataVault.IsInitialized)
            UserDataVault.UpsertSettingValue("UiTheme", id);
        AppearanceAccess.ApplyStored(app);
        SyncThemeCustom();
    }

    
    /// <summary>
    /// Shows the custom theme editor only when "custom" is selected and the user may customize. The
    /// editor is reloaded each time it is shown.
    /// </summary>
    private void SyncThemeCustom()
    {
        if (ThemeCustomHost == null) return;
        bool show = _selectedTheme == "custom" && AppearanceAccess.CanCustomize(AppCurrent);
        ThemeCustomHost.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        if (show) ThemeCustom?.Reload();
    }

    private void SyncAppBg()
    {
        // Returns early while the row is not yet available. Everything below is re-read from
        // AppBackgroundService, so the method can be called after any change.
        if (AppBgRow == null) return;
        AppBgNewBadge.Visibility = SeenNew.Has("settings-app-bg") ? Visibility.Collapsed : Visibility.Visible;
        bool locked = !AppearanceAccess.CanCustomize(AppCurrent);
        bool hasBg = AppBackgroundService.Enabled;
        AppBackgroundStatus status = AppBackgroundService.Status;
        bool hasSource = AppBackgroundService.Current != null;

        AppBgPickBtn.IsEnabled = !AppBackgroundService.Busy;
        // The button label has three states: busy text while the service is working, "change" when
        // a background is enabled, and "pick" otherwise.
        AppBgPickBtn.Content   = Get(AppBackgroundService.Busy ? "settings_bg_busy"
                                   : hasBg                      ? "settings_bg_change"
                                                                : "settings_bg_pick");
        AppBgRemoveBtn.Visibility = hasBg ? Visibility.Visible : Visibility.Collapsed;
        AppBgOptions.Visibility   = hasSource ? Visibility.Visible : Visibility.Collapsed;
        AppBgThumb.Source  = AppBackgroundService.Current;
        // The thumbnail opacity has a floor of 0.35 so it stays visible. For example, Opacity 20
        // gives 0.20, which shows as 0.35, while 80 shows as 0.80.
        AppBgThumb.Opacity = Math.Max(0.35, AppBackgroundService.Opacity / 100d);

        // The locked message appears only when a background is enabled and customizing is not
        // allowed. Other statuses produce null, which hides the text.
        string statusText = status switch
        {
            AppBackgroundStatus.Missing                 => Get("settings_bg_missing"),
            AppBackgroundStatus.Restored                => Get("settings_bg_restored"),
            AppBackgroundStatus.Locked when hasBg && locked => Get("settings_bg_locked"),
            _                                           => null
        };
        AppBgStatusText.Text = statusText ?? "";
        AppBgStatusText.Visibility = statusText == null ? Visibility.Collapsed : Visibility.Visible;

        // The previous flag value is saved and restored, so a sync nested inside another sync does
        // not clear the outer flag. While the flag is set, the slider handlers skip their debounce
        // and do not save.
        bool wasSyncing = _syncing;
        _syncing = true;
        try
        {
            AppBgBlurSlider.Value    = AppBackgroundService.Blur;
            AppBgOpacitySlider.Value = AppBackgroundService.Opacity;
        }
        finally { _syncing = wasSyncing; }
        // The value labels are set here as well, because assigning a slider an unchanged value
        // raises no ValueChanged event.
        AppBgBlurValue.Text    = AppBackgroundService.Blur.ToString();
        AppBgOpacityValue.Text = AppBackgroundService.Opacity + "%";
    }

    private void AppBgRow_PointerEntered(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // The first hover marks the feature as seen and hides the badge. Later hovers return at
        // once.
        if (SeenNew.Has("settings-app-bg")) return;
        SeenNew.Mark("settings-app-bg");
        AppBgNewBadge.Visibility = Visibility.Collapsed;
    }

    private async void AppBgPick_Click(object sender, RoutedEventArgs e)
    {
        List<string> fileTargets;
        try
        {
            // Suppress.Spawn(false) and ForceRestore always run in the finally block. This covers
            // cancel, an unsafe path, an empty result and exceptions alike.
            Suppress.Spawn(true);
            var result = await DcsUiAutomation.PickBackgroundImagesAsync(
                Get("settings_bg_open"), Get("settings_bg_filter_desc"),
                App.Shell.Win.HideForDialog, App.Shell.Win.ShowAfterDialog);

            if (result.Status == DcsOpenSaveStatus.Cancelled) return;
            if (result.Status == DcsOpenSaveStatus.UnsafePath) { ConfirmDialogHelper.ShowStyled(XamlRoot, Get("settings_bg_unsafe"), Get("settings_bg_title")); return; }
            // Any other non-success status, or a success with no paths, ends silently with no
            // message.
            if (result.Status != DcsOpenSaveStatus.Success || result.Paths.Count == 0) return;
            fileTargets = result.Paths.ToList();
        }
        finally
        {
            Suppress.Spawn(false);
            ForceRestore();
        }

        // The import runs on the thread pool. The continuation resumes on the UI context captured
        // by the await, so the dialog and SyncAppBg below touch controls from the UI thread.
        AppBackgroundImportResult imported = await Task.Run(() => AppBackgroundService.ImportFromFiles(fileTargets));

        string msg = imported.Status switch
        {
            AppBackgroundImportStatus.Success       => Get("settings_bg_ok"),
            AppBackgroundImportStatus.ResultUnsafe  => Get("settings_bg_result_unsafe"),
            AppBackgroundImportStatus.Invalid       => Get("settings_bg_invalid"),
            AppBackgroundImportStatus.TooBig        => Get("settings_bg_too_big"),
            _                                       => Get("settings_bg_failed")
        };
        // A message from the service takes precedence over the localized status text and is cut to
        // 260 characters. For example, a 300-character message shows only its first 260.
        ConfirmDialogHelper.ShowStyled(XamlRoot, imported.Message.Length == 0 ? msg : (imported.Message.Length > 260 ? imported.Message[..260] : imported.Message), Get("settings_bg_title"));
        SyncAppBg();
    }

    private void AppBgRemove_Click(object sender, RoutedEventArgs e)
    {
        AppBackgroundService.Remove();
        SyncAppBg();
    }

    private void AppBgBlur_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        // The label follows the slider at once, even during a sync. Saving happens only after 170
        // ms without further moves. Each move restarts the timer, and the timer reads the slider
        // value when it fires, not the value from this event.
        if (AppBgBlurValue != null) AppBgBlurValue.Text = ((int)e.NewValue).ToString();
        if (_syncing) return;
        _bgBlurDebounce ??= CreateDebounce(170, () => AppBackgroundService.SetBlur((int)AppBgBlurSlider.Value));
        _bgBlurDebounce.Stop();
        _bgBlurDebounce.Start();
    }

    private void AppBgOpacity_Changed(object sender, Microsoft.UI.Xaml.Controls.Primitives.RangeBaseValueChangedEventArgs e)
    {
        if (AppBgOpacityValue != null) AppBgOpacityValue.Text = ((int)e.NewValue) + "%";
        if (_syncing) return;
        // The opacity preview and the thumbnail update immediately, using the same 0.35 floor as
        // SyncAppBg. The commit waits for 450 ms of no movement.
        AppBackgroundService.PreviewOpacity((int)e.NewValue);
        if (AppBgThumb != null) AppBgThumb.Opacity = Math.Max(0.35, e.NewValue / 100d);
        _bgOpacityDebounce ??= CreateDebounce(450, () => AppBackgroundService.CommitOpacity((int)AppBgOpacitySlider.Value));
        _bgOpacityDebounce.Stop();
        _bgOpacityDebounce.Start();
    }

    /// <summary>
    /// Creates a one-shot timer. Tick stops the timer before running the action, so each Start runs
    /// the action at most once.
    /// </summary>
    private static DispatcherTimer CreateDebounce(int ms, Action action)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
        timer.Tick += (_, __) => { timer.Stop(); action(); };
        return timer;
    }

    /// <summary>
    /// Rebuilds the backup list each time the backup tab opens. The first entry returned by GetAuto
    /// is preselected. Restore is disabled when there are no backups.
    /// </summary>
    private void RefreshAutoBackups()
    {
        if (AutoBackupCombo == null) return;
        AutoBackupTitle.Text = P("setauto_title", "Automatyczne kopie ustawień");
        AutoBackupHint.Text = P("setauto_hint", "Przy starcie aplikacja zapisuje kopię wszystkich ustawień (ostatnie 5). Zapisane są w folderze danych LanneRen w LocalAppData.");
        BtnAutoBackupRestore.Content = P("setauto_restore", "Przywróć kopię");
        BtnResetSettings.Content     = P("setauto_reset", "Resetuj ustawienia");
        var backups = SettingsProfileStore.GetAuto();
        AutoBackupCombo.Items.Clear();
        foreach (var b in backups)
            AutoBackupCombo.Items.Add(new ComboBoxItem { Content = AutoBackupLabel(b), Tag = b.Id });
        AutoBackupCombo.SelectedIndex = backups.Count > 0 ? 0 : -1;
        BtnAutoBackupRestore.IsEnabled = backups.Count > 0;
    }

    private static string AutoBackupLabel(SettingsProfileStore.Profile p)
    {
        // CreatedUtc is parsed as UTC with the invariant culture and shown in local time. If it
        // cannot be parsed, the raw string is shown instead.
        string when = DateTime.TryParse(p.CreatedUtc, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var u) ? u.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentCulture) : p.CreatedUtc;
        // Only the names "start", "reset" and "restore" add a reason after " · ". Any other name
        // shows the date alone.
        string why = p.Name switch { "start" => P("setauto_why_start", "start aplikacji"), "reset" => P("setauto_why_reset", "przed resetem"), "restore" => P("setauto_why_restore", "przed przywróceniem"), _ => "" };
        return why.Length > 0 ? when + " · " + why : when;
    }

    private async void BtnAutoBackupRestore_Click(object sender, RoutedEventArgs e)
    {
        if (AutoBackupCombo?.SelectedItem is not ComboBoxItem { Tag: string id }) return;
        // The backup is looked up again in a fresh GetAuto list. If it has been removed since the
        // combo was filled, the handler returns silently.
        var b = SettingsProfileStore.GetAuto().FirstOrDefault(x => x.Id == id);
        if (b is null) return;
        string body = P("setauto_restore_warn", "Bieżące ustawienia zostaną zastąpione wybraną kopią. Wszystkie otwarte okna zostaną zamknięte — aplikacja uruchamia się ponownie.");
        if (!await ConfirmEditBlockerDialog(body, P("setauto_warn_title", "Brak możliwości edycji ustawień"))) return;

        string err = null;
        // The restore runs under the activity overlay. A non-null error string shows an info
        // dialog and skips the restart. Success restarts the app into the Look view.
        await ActivityOverlay.RunAsync(P("setauto_busy", "Przywracanie…"), () => err = SettingsProfileStore.ApplyAuto(b));
        if (err != null) { InfoDialog(err); return; }
        AppShellCommands.RestartToLook();
    }

    private async void BtnResetSettings_Click(object sender, RoutedEventArgs e)
    {
        string body = P("setauto_reset_warn", "Usunięte zostaną pliki konfiguracyjne (wyjątki: Wolumen — [Wolumen.txt], Zagadnienia — [Zagadnienia.txt]) i cała zawartość folderu [Profile], po czym zostaną utworzone na nowo wartości domyślne.");
        if (!await ConfirmEditBlockerDialog(body, P("setauto_warn_title", "Brak możliwości edycji ustawień"))) return;

        string err = null;
        // Same flow as restore: confirm first, then reset under the overlay. The app restarts only
        // when ResetAll returns null.
        await ActivityOverlay.RunAsync(P("setauto_reset_busy", "Resetowanie…"), () => err = SettingsProfileStore.ResetAll());
        if (err != null) { InfoDialog(err); return; }
        AppShellCommands.RestartToLook();
    }

    private void ProfilesNewBadge_Loaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        ProfilesNewBadge.Visibility = SeenNew.Has("settings-profiles") ? Visibility.Collapsed : Visibility.Visible;
    }

    private void SettingsTab_Checked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (sender is not Microsoft.UI.Xaml.Controls.RadioButton { Tag: string cat }) return;
        // Does nothing until every category panel exists. After that, only the panel whose name
        // matches the Tag is visible. An unknown Tag hides all of them.
        if (SetCat_General == null || SetCat_Look == null || SetCat_Tray == null
            || SetCat_Notify == null || SetCat_Profiles == null || SetCat_Backup == null) return;
        SetCat_General.Visibility = cat == "general" ? Visibility.Visible : Visibility.Collapsed;
        SetCat_Look.Visibility = cat == "look" ? Visibility.Visible : Visibility.Collapsed;
        SetCat_Tray.Visibility = cat == "tray" ? Visibility.Visible : Visibility.Collapsed;
        SetCat_Notify.Visibility = cat == "notify" ? Visibility.Visible : Visibility.Collapsed;
        SetCat_Profiles.Visibility = cat == "profiles" ? Visibility.Visible : Visibility.Collapsed;
        // Opening the profiles tab marks its badge as seen, which hides the badge that
        // ProfilesNewBadge_Loaded would otherwise show.
        if (cat == "profiles" && !SeenNew.Has("settings-profiles"))
        {
            SeenNew.Mark("settings-profiles");
            if (ProfilesNewBadge != null) ProfilesNewBadge.Visibility = Visibility.Collapsed;
        }
        SetCat_Backup.Visibility = cat == "backup" ? Visibility.Visible : Visibility.Collapsed;
        if (cat == "backup") RefreshAutoBackups();
    }

    private void SettingsBetaToggle_Loaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        CollapsibleSection.Attach(SettingsBetaToggle, SettingsBetaBody, SettingsBetaTitle, SettingsBetaChevron,
            "settings_beta_show", "settings_beta_hide");
        // Loaded can fire more than once, so the StateChanged handler is attached only once. The
        // handler goes through DispatcherQueue.TryEnqueue so SyncMcpUi runs on this control's UI
        // thread.
        if (!_mcpHooked)
        {
            _mcpHooked = true;
            lanneren.Services.Mcp.McpHttpServer.StateChanged += () => DispatcherQueue.TryEnqueue(SyncMcpUi);
        }
        // The switch is set under _syncing so McpServer_Toggled does not start or stop the server
        // only because the page loaded.
        _syncing = true;
        try { McpServerSwitch.IsOn = AppCurrent?.McpServerEnabled ?? false; }
        finally { _syncing = false; }
        SyncMcpUi();
    }

    private void McpServer_Toggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Saves the new state, starts or stops the server to match, then refreshes the status
        // display.
        if (_syncing || AppCurrent == null) return;
        bool on = McpServerSwitch.IsOn;
        AppCurrent.McpServerEnabled = on;
        AppCurrent.SettingUse("McpServerEnabled", on);
        if (on) lanneren.Services.Mcp.McpHttpServer.Start();
        else lanneren.Services.Mcp.McpHttpServer.Stop();
        SyncMcpUi();
    }

    private void SyncMcpUi()
    {
        if (McpInfoCard == null || McpStatusText == null || McpUrlText == null) return;
        bool on = AppCurrent?.McpServerEnabled ?? false;
        // Brings the switch back in line when the stored setting and the switch disagree, for
        // example after a StateChanged event.
        if (McpServerSwitch != null && McpServerSwitch.IsOn != on)
        {
            _syncing = true;
            try { McpServerSwitch.IsOn = on; }
            finally { _syncing = false; }
        }
        McpInfoCard.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        SyncMcpMode();
        if (!on) return;
        // When enabled but not running, the failure text is formatted with LastError, or with an
        // empty string when that is null, and the URL is cleared.
        if (lanneren.Services.Mcp.McpHttpServer.IsRunning)
        {
            McpStatusText.Text = Get("settings_mcp_running");
            McpUrlText.Text = lanneren.Services.Mcp.McpHttpServer.Url;
        }
        else
        {
            McpStatusText.Text = string.Format(Get("settings_mcp_failed"),
                lanneren.Services.Mcp.McpHttpServer.LastError ?? "");
            McpUrlText.Text = "";
        }
    }

    private void SyncMcpMode()
    {
        if (McpModeCombo == null || McpModeHint == null) return;
        bool auto = AppCurrent?.McpAutoApprove ?? false;
        _syncing = true;
        try
        {
            // Index 0 is manual approval and index 1 is auto-approve. The hint text follows the
            // same choice.
            McpModeCombo.SelectedIndex = auto ? 1 : 0;
            if (McpShowSwitch != null) McpShowSwitch.IsOn = AppCurrent?.McpShowChanges ?? false;
        }
        finally { _syncing = false; }
        McpModeHint.Text = Get(auto ? "settings_mcp_mode_hint_auto" : "settings_mcp_mode_hint_manual");
    }

    
    private async void McpModeCombo_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        if (_syncing || AppCurrent == null) return;
        bool want = McpModeCombo.SelectedIndex == 1;
        // Switching to auto-approve needs confirmation. The combo is first set back to manual, so
        // declining the dialog leaves manual visible. It is set to 1 only after the user confirms.
        // Switching to manual saves with no prompt.
        if (want)
        {
            bool was = _syncing; _syncing = true;
            try { McpModeCombo.SelectedIndex = 0; }
            finally { _syncing = was; }

            bool ok = await ConfirmEditBlockerDialog(
                Get("settings_mcp_auto_warning"),
                Get("settings_mcp_auto_warning_title"));
            if (!ok) return;

            was = _syncing; _syncing = true;
            try { McpModeCombo.SelectedIndex = 1; }
            finally { _syncing = was; }
        }
        AppCurrent.McpAutoApprove = want;
        AppCurrent.SettingUse("McpAutoApprove", want);
        SyncMcpMode();
    }

    private void McpShowSwitch_Toggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_syncing || AppCurrent == null) return;
        AppCurrent.McpShowChanges = McpShowSwitch.IsOn;
        AppCurrent.SettingUse("McpShowChanges", McpShowSwitch.IsOn);
    }

    private void McpCopyConfig_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage();
        // Copies the client config JSON to the clipboard. The confirmation replaces the status
        // text until the next SyncMcpUi.
        pkg.SetText(lanneren.Services.Mcp.McpHttpServer.ClientConfigJson());
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
        McpStatusText.Text = Get("settings_mcp_copied");
    }

    private void McpNewToken_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Renews the token and reports it in the status text.
        lanneren.Services.Mcp.McpToken.Renew();
        McpStatusText.Text = Get("settings_mcp_token_renewed");
    }

    private static string N(string key, string fallback) => Get(key, fallback);

    /// <summary>
    /// Builds the notify tab once, the first time it loads. The flag is set before building, so a
    /// failed build is not retried. Exceptions go to CrashProbe.Fail instead of propagating out of
    /// the Loaded handler.
    /// </summary>
    private void SetCatNotify_Loaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_notifyBuilt) return;
        _notifyBuilt = true;
        try { BuildNotifyTab(); }
        catch (Exception ex) { CrashProbe.Fail("SettingsV.BuildNotifyTab", ex); }
    }
}
