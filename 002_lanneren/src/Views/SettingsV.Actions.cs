/*
 * Event handlers for the settings view: a confirmed reset of the basic, app and look settings, a
 * delayed scroll to the tray pin editor, a rendered tray badge preview, the MCP auto-approve
 * switch and the desktop shortcut icon style. The reset and auto-approve paths each ask through a
 * dialog before changing anything and stop on a decline or on failure. The MCP handler reads the
 * shared _syncing flag and AppCurrent, and calls SyncMcpMode to put the combo back in line with
 * the stored value.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using lanneren.Core;
using lanneren.Engine.Management;
using System;
using System.IO;
using System.Linq;

namespace lanneren.Views;

public sealed partial class SettingsV : UserControl
    {
        private async void ResetSettings_Click(object sender, RoutedEventArgs e)
        {
            // Default reset sets app/basic toggles to their defaults, not factory state
            // Saves a recoverable profile first, then restarts LanneRen
            var dialog = Dialog(P("setauto_reset", "Resetuj ustawienia"),
                new TextBlock { Text = P("setauto_reset_body", "Przełączniki optymalizacji podstawowej, aplikacji i wyglądu wrócą do domyślnych, a LanneRen uruchomi się ponownie. Ustawienia PRO, systemowe, profile i zmiany w Windows zostają. Przed resetem zapiszemy kopię, którą potem przywrócisz tutaj."), TextWrapping = TextWrapping.Wrap, MaxWidth = 460d },
                P("setauto_reset_ok", "Resetuj"));
            // With no default button, pressing Enter cannot confirm the reset by accident.
            dialog.DefaultButton = ContentDialogButton.None;
            var choice = await dialog.ShowAsync();
            if (choice != ContentDialogResult.Primary) return;
            try
            {
                // A null snapshot means the backup copy was not saved, so the reset is abandoned
                // before any setting changes.
                if (SettingsProfileStore.AutoSnapshot(false, "reset") == null)
                {
                    ShowProfileMessage(P("setauto_reset_fail", "Nie udało się zapisać kopii, więc nic nie zresetowano."));
                    return;
                }
                SettingsShareExport.ResetBasicAppLook();
                // If AppCurrent is null, the reset is still applied but no restart happens.
                AppCurrent?.RestartApplication();
            }
            catch (Exception ex)
            {
                // The same failure message is shown whichever step threw: the snapshot, the reset
                // or the restart.
                CrashProbe.Fail("SettingsV.ResetSettings", ex);
                ShowProfileMessage(P("setauto_reset_fail", "Nie udało się zapisać kopii, więc nic nie zresetowano."));
            }
        }

        private async System.Threading.Tasks.Task FocusTrayPinsSectionAsync()
        {
            // Jump to the tray pin editor
            for (int i = 0; i < 6; i++)
            {
                // Tries up to six times, waiting 80 ms and then 120 ms each time, about 680 ms in
                // all, for the section to exist while the view is visible. If it never does, the
                // method returns without doing anything. ConfigureAwait(true) keeps the code after
                // each wait on the UI thread, which it needs to touch the controls.
                await System.Threading.Tasks.Task.Delay(i == 0 ? 80 : 120).ConfigureAwait(true);
                if (CockpitTrayPinsSection != null && Visibility == Visibility.Visible)
                {
                    if (SetCatNav_Tray != null) SetCatNav_Tray.IsChecked = true;
                    // If the call with options throws, the plain overload is tried, and a failure
                    // there is swallowed so the highlight still runs.
                    try { CockpitTrayPinsSection.StartBringIntoView(new BringIntoViewOptions { AnimationDesired = true, VerticalAlignmentRatio = 0.15d }); }
                    catch { try { CockpitTrayPinsSection.StartBringIntoView(); } catch { } }
                    HighlightCockpitTrayPinsSection();
                    return;
                }
            }
        }

        private async System.Threading.Tasks.Task RefreshBadgePreviewAsync(int mode)
        {
            // Without a preview image control there is nowhere to show the result, so nothing is
            // rendered.
            if (_badgePreview == null) return;
            try
            {
                byte[]? png = MainWindow.RenderTrayBadgePng(mode, 3, 64);
                // A null render leaves the current preview image unchanged.
                if (png == null) return;
                using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                using (var writer = new Windows.Storage.Streams.DataWriter(stream))
                {
                    writer.WriteBytes(png);
                    await writer.StoreAsync();
                    await writer.FlushAsync();
                    // Detaching keeps the stream open when the writer is disposed, because the
                    // bitmap still has to read it.
                    writer.DetachStream();
                }
                // Writing leaves the position at the end, so it is rewound before decoding.
                stream.Seek(0);
                var bmp = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
                await bmp.SetSourceAsync(stream);
                _badgePreview.Source = bmp;
            }
            catch (Exception ex) { CrashProbe.Line("Settings badge preview: " + ex.Message); }
        }

        private async void McpMode_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Index 1 selects auto-approve; any other index means it is off.
            if (_syncing || AppCurrent == null || McpModeCombo.SelectedIndex < 0) return;
            // Auto-approve switches AI tools off asking first, warn before turning it on
            bool turningOn = McpModeCombo.SelectedIndex == 1;
            // Nothing happens when the selection already matches the stored state.
            if (turningOn == AppCurrent.McpAutoApprove) return;
            if (turningOn)
            {
                bool go;
                try
                {
                    var warn = new ContentDialog
                    {
                        XamlRoot = XamlRoot,
                        Title = LangExtension.Get("settings_mcp_auto_warn_title", null),
                        Content = new TextBlock { Text = LangExtension.Get("settings_mcp_auto_warn_body", null), TextWrapping = TextWrapping.Wrap, MaxWidth = 460d },
                        PrimaryButtonText = LangExtension.Get("settings_mcp_auto_warn_ok", null),
                        CloseButtonText = LangExtension.Get("settings_mcp_auto_warn_cancel", null),
                        DefaultButton = ContentDialogButton.Close
                    };
                    // Close is the default button, and a dialog that throws counts as declined.
                    go = await warn.ShowAsync() == ContentDialogResult.Primary;
                }
                catch { go = false; }
                // On a decline, the combo is set back to the stored value.
                if (!go) { SyncMcpMode(); return; }
            }
            AppCurrent.McpAutoApprove = turningOn;
            AppCurrent.SettingUse("McpAutoApprove", turningOn);
            SyncMcpMode();
        }

        private async System.Threading.Tasks.Task ApplyShortcutStyleAsync(string style)
        {
            // An unchanged style returns early, which skips the desktop restyle.
            if (style == ToolShortcut.Style) return;
            ToolShortcut.Style = style;
            PaintShortcutTiles();
            // The restyle runs on the thread pool and returns the count of updated shortcuts. The
            // status line is shown only when that count is above zero.
            int n = await System.Threading.Tasks.Task.Run(ToolShortcut.RestyleDesktop);
            ShortcutIconsStatus.Text = string.Format(LangExtension.Get("settings_shortcut_icons_restyled", "Shortcuts on the desktop updated: {0}"), n);
            ShortcutIconsStatus.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

    }
