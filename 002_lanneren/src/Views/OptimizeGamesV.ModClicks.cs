/*
 * Wires the Install and Remove buttons of game and FiveM mod rows, the CS2 config editor's
 * autosave and re-colouring, and the config backup and restore dialog. The mod handlers await an
 * install or remove call, then show or hide the row's buttons, and hide a section header once none
 * of that list's rows stay visible. Errors are shown in a notification or message window. The
 * editor handler debounces edits with two generation counters, so only the newest pending call
 * re-colours the text or writes the file. Backup results are read from output that starts with
 * "BackupDone", with an optional session id after a pipe.
 */
using H.NotifyIcon;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using lanneren.Core;
using lanneren.Services;
using System;
using System.IO;
using System.Linq;
using Windows.UI.Popups;
using System.Threading.Tasks;

namespace lanneren.Views
{
    public sealed partial class OptimizeGamesV : Microsoft.UI.Xaml.Controls.UserControl
    {
        /// <summary>
        /// The button stays disabled while the install runs, so it cannot be clicked twice. Any
        /// exception from the service counts as a failed install.
        /// </summary>
        private async void install_game_mod(string game, int mid, string modGameName, Button install)
        {
            install.IsEnabled = false;
            var progress = new lanneren.Engine.Windows.InstallProgressWindow();
            progress.ShowProgress(0, IsPl() ? "Instalacja moda..." : "Installing mod...");
            bool ok;
            try
            {
                // The callback passes each percentage and message from the service on to the
                // progress window.
                ok = await _games.InstallModToGameAsync(game, mid.ToString(), modGameName, (pct, msg) => progress.UpdateProgress(pct, msg));
            }
            catch { ok = false; }
            finally
            {
                // Close runs inside finally and its own errors are caught, so the button is
                // re-enabled even when the install or Close throws.
                try { progress.Close(); } catch { }
                install.IsEnabled = true;
            }
            // The result message is shown only after the progress window has closed.
            if (ok)
                lanneren.Engine.Windows.OptimizeMessageWindow.ShowOnUi(IsPl() ? "Mod został dodany do gry." : "Mod pack was added to the game.");
            else
                lanneren.Engine.Windows.OptimizeMessageWindow.ShowOnUi(IsPl() ? "Nie udało się zainstalować moda." : "Could not install the mod.");
        }

        /// <summary>
        /// On a successful remove, this row is collapsed. If no visible rows remain in
        /// Citizen_list_installed, the "currently installed" header is hidden too.
        /// </summary>
        private async void fivem_citizen_delete_installed_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e, string filename, StackPanel mainPanel)
        {
            try
            {
                if (await RemoveFivemModWithProgressAsync(filename))
                {
                    mainPanel.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                    // The null-conditional gives a bool?, and comparing it with true makes a
                    // missing list count as having no visible rows.
                    bool any = Citizen_list_installed?.Children.OfType<FrameworkElement>().Any(el => el.Visibility == Microsoft.UI.Xaml.Visibility.Visible) == true;
                    if (!any) SetVis(Fivem_citizen_currently_installed, false);
                }
            }
            catch (Exception ex)
            {
                NotificationWindow.Show(ex.Message, NotificationWindowTypes.red);
            }
        }

        /// <summary>
        /// A known mod with a download URL keeps its row and shows Install again. An unknown mod,
        /// or one without a URL, has its whole grid collapsed.
        /// </summary>
        private async void fivem_delete_installed_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e, string filename, Button remove, bool unknown, string url, Button install, Grid grid)
        {
            try
            {
                if (await RemoveFivemModWithProgressAsync(filename))
                {
                    remove.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                    if (!unknown && !string.IsNullOrWhiteSpace(url))
                    {
                        install.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                    }
                    else
                    {
                        grid.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                        // Only the unknown list decides whether its header hides. It hides once
                        // none of its rows stay visible.
                        if (unknown && Mod_list_fivem_unknown != null)
                        {
                            bool any = Mod_list_fivem_unknown.Children.OfType<FrameworkElement>().Any(el => el.Visibility == Microsoft.UI.Xaml.Visibility.Visible);
                            if (!any) SetVis(Unknown_text_fivem, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NotificationWindow.Show(ex.Message, NotificationWindowTypes.red);
            }
        }

        private async void fivem_install_game_mod_mod_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e, string url, string filename, Button install, Button remove)
        {
            try
            {
                // On success the row switches from Install to Remove.
                if (await InstallFivemFileAsync(url, filename, false))
                {
                    install.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                    remove.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                NotificationWindow.Show(ex.Message, NotificationWindowTypes.red);
            }
        }

        // Checks for a pending change and, after a short pause, saves and re-colours.
        private async void CheckCs2ConfigChange()
        {
            // Returns early when there is no editor, while _cs2ApplyingDocument is set, or until
            // _cs2ReadyToSave is set.
            if (CS2_config_file_data == null || _cs2ApplyingDocument || !_cs2ReadyToSave) return;
            CS2_config_file_data.Document.GetText(TextGetOptions.None, out string text);
            text = SanitizeCs2SmartQuotes(text);
            // An ordinal comparison with the last seen text skips re-colouring and saving when the
            // text has not changed.
            if (string.Equals(text, _cs2LastSeenText, StringComparison.Ordinal)) return;

            _cs2LastSeenText = text;
            UpdateCs2LineNumbers(text);
            StartCs2SaveCountdown();

            // Each change bumps the counter, and only the newest call re-colours. For example,
            // three edits within 250 ms take generations 5, 6 and 7, and only the call holding 7
            // still matches after its delay.
            int gen = System.Threading.Interlocked.Increment(ref _cs2HighlightGen);
            await System.Threading.Tasks.Task.Delay(250);
            if (gen == _cs2HighlightGen)
            {
                // The scroll offset is saved before highlighting and restored afterwards with
                // animation off, so re-colouring does not move the view.
                double offset = CS2ConfigScroll?.VerticalOffset ?? 0;
                ApplyCs2SyntaxHighlighting(text);
                CS2ConfigScroll?.ChangeView(null, offset, null, true);
            }

            // With no config path, the text is re-coloured but never saved.
            if (string.IsNullOrEmpty(_lastCfgPath)) return;
            // A second counter delays the save until a further second passes with no newer edit.
            int saveGen = System.Threading.Interlocked.Increment(ref _cs2SaveGen);
            await System.Threading.Tasks.Task.Delay(1000);
            if (saveGen != _cs2SaveGen) return;
            try
            {
                // Each "\r" from the editor text is written as "\r\n". A failed write is
                // swallowed, so the saved indicator is simply not shown.
                System.IO.File.WriteAllText(_lastCfgPath, (text ?? "").Replace("\r", "\r\n"));
                ShowCs2Saved(saveGen);
            }
            catch (Exception) { }
        }

        private async void cs2_restore_backup_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null) return;
            // Falls back to AppPaths.Root when the app instance or its folder is null.
            var root = AppCurrent?.mainfolderofapp ?? AppPaths.Root;
            var result = await lanneren.Engine.Windows.GConfigBackupRestoreWindow.ShowAsync(
                root,
                _selected.Id ?? "",
                "game",
                _selected.Name ?? "");

            if (result.Cancelled) return;
            // The dialog reports "snapshot" or "restore" as its action. A restore is run only when
            // it also returns a session id.
            if (result.Action == "snapshot")
            {
                var snapOutput = await RunGameWithWindowProgressAsync(
                    "snapshot",
                    IsPl() ? "Tworzenie backupu configu" : "Creating config backup",
                    IsPl() ? "Backup utworzony" : "Backup created",
                    null,
                    null);

                if (snapOutput.StartsWith("BackupDone", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, "BackupDone|abc" gives session "abc". Without a pipe, the
                    // message ends with a period instead of a session.
                    string sessionId = snapOutput.Contains('|') ? snapOutput.Split('|')[1] : "";
                    lanneren.Engine.Windows.OptimizeMessageWindow.ShowOnUi(IsPl()
                        ? "Utworzono backup configu" + (string.IsNullOrWhiteSpace(sessionId) ? "." : ": " + sessionId)
                        : "Config backup created" + (string.IsNullOrWhiteSpace(sessionId) ? "." : ": " + sessionId));
                }
                else
                {
                    lanneren.Engine.Windows.OptimizeMessageWindow.ShowOnUi(IsPl()
                        ? "Nie znaleziono plików configu do backupu."
                        : "No config files found to back up.");
                }
            }
            else if (result.Action == "restore" && !string.IsNullOrWhiteSpace(result.SessionId))
            {
                string output = await RunGameWithWindowProgressAsync(
                    "backup",
                    IsPl() ? "Przywracanie configu z backupu" : "Restoring config from backup",
                    IsPl() ? "Config przywrócony" : "Config restored",
                    result.SessionId,
                    null);

                // The output is checked for blank text before its prefix is tested.
                if (!string.IsNullOrWhiteSpace(output) && output.StartsWith("BackupDone", StringComparison.OrdinalIgnoreCase))
                {
                    string restoredSession = output.Contains('|') ? output.Split('|')[1] : "";
                    var restoredTitle = lanneren.Services.GConfig.GConfigBackupCatalog.FormatSessionTitle(restoredSession, IsPl());
                    // The label text from RestoredBackupFrom is used when it has any. Otherwise a
                    // localized default is used.
                    string baseMsg = RestoredBackupFrom?.Text;
                    if (string.IsNullOrWhiteSpace(baseMsg))
                        baseMsg = IsPl() ? "Odzyskano konfig z" : "Config recovered from";
                    lanneren.Engine.Windows.OptimizeMessageWindow.ShowOnUi(
                        string.IsNullOrWhiteSpace(restoredTitle) ? baseMsg : baseMsg + ": " + restoredTitle);
                }
                else
                {
                    lanneren.Engine.Windows.OptimizeMessageWindow.ShowOnUi(IsPl()
                        ? "Nie udało się przywrócić wybranego backupu."
                        : "Could not restore the selected backup.");
                }
            }
        }
    }
}
