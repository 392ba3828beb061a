/*
 * Handles three button clicks for the selected game. The first applies an NVIDIA LOD bias profile
 * while a progress window is shown, and records the applied mode on success. The second runs a
 * step-by-step Minecraft mod install with two user confirmations. The third runs the main optimize
 * session and then shows its summary and follow-up prompts. All three read the shared `_selected`
 * game, and the LOD bias and Minecraft handlers also use the `_games` service.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using lanneren.Engine;
using lanneren.Engine.Windows;
using lanneren.Properties.Langs;
using lanneren.Services;
using lanneren.Services.Optimize;

namespace lanneren.Views
{
    public sealed partial class OptimizeGamesV : UserControl
    {
        private async void SetLodBiasBtnClick(object sender, RoutedEventArgs e)
        {
            if (_selected == null) return;

            // A null combo box or one with no selection (index -1) falls back to
            // `_lodBiasModeIndex`.
            int mode = ChooseLODBIAS?.SelectedIndex ?? _lodBiasModeIndex;
            if (mode < 0) mode = _lodBiasModeIndex;
            int npiPick = ChooseNPIversion?.SelectedIndex ?? 0;
            string npiVersion = NvidiaNpiCatalog.GetSelectedVersion(ChooseNPIversion);

            var progress = new OptimizeWindowProgress();
            progress.ShowProgress("LOD Bias", 0, IsPl() ? "Rozpoczynam ustawienie LOD BIAS" : "Starting setting LOD BIAS");
            // Yields once to the UI thread before the long call starts, so the new progress window
            // can show its first message.
            await Task.Delay(1);
            try
            {
                // The vendor and state arguments are fixed here. A null `Exe` or `Id` is passed as
                // an empty string rather than null.
                bool ok = await _games.ChangeLODBIAS("nVidia", "on", _selected.Exe ?? "", _selected.Id ?? "", mode, progress, npiPick, npiVersion);
                progress.UpdateProgress(ok ? 100 : 0, ok ? (IsPl() ? "LOD Bias ustawiony" : "LOD Bias applied") : (IsPl() ? "Błąd LOD Bias" : "LOD Bias failed"));

                // Keeps the final success or failure text visible for 700 ms before the `finally`
                // block closes the window.
                await Task.Delay(700);
                if (ok)
                {
                    // Game state is saved only on success. A failed apply leaves the previously
                    // stored mode and flags unchanged.
                    SaveLodBiasGameState(_selected.Id ?? "", true, mode, npiPick);
                    _lodBiasEnabled = true;
                    // The stored mode is kept in the range 0 to 6. For example, an index of 9 is
                    // stored as 6.
                    _lodBiasAppliedMode = Math.Clamp(mode, 0, 6);
                    UpdateLodBiasActions();
                    if (LodBiasSavedHint != null)
                    {
                        LodBiasSavedHint.Text = IsPl() ? "Zapisano w profilu NVIDIA." : "Saved to the NVIDIA profile.";
                        LodBiasSavedHint.Visibility = Visibility.Visible;
                    }
                }
            }
            finally
            {
                // Exceptions from `Close` are swallowed so they cannot escape this async void
                // handler.
                try { progress.Close(); } catch { }
            }
        }

        private async void OptimizeMCBtnClick(object sender, RoutedEventArgs e)
        {
            // `_modsid` identifies the chosen Minecraft version and loader, and every later lookup
            // is keyed on it.
            if (String.IsNullOrWhiteSpace(_modsid))
            {
                OptimizeMessageWindow.ShowOnUi(IsPl() ? "Wybierz wersję i loader Minecraft." : "Select a Minecraft version and loader.", null, null, null);
                return;
            }

            Minecraft minecraft = new Minecraft();
            if (OptimizeBtnClick != null) OptimizeBtnClick.IsEnabled = false;
            MinecraftInstallWindow instwindow = new MinecraftInstallWindow();
            instwindow.ShowProgress(5, lang.MC_txt_1);
            try
            {
                // The four lookups run in order because each needs the result of an earlier one.
                // The progress value rises from 5 to 40 as they finish.
                string moddownloadurl = await minecraft.Get_Minecraft_Mods_URLAsync(_modsid);
                instwindow.UpdateProgress(15, lang.MC_txt_2);
                string baseidfromurl = await minecraft.Get_Minecraft_Mods_BASEIDAsync(_modsid);
                instwindow.UpdateProgress(25, lang.MC_txt_3);
                string modbasedownloadurl = await minecraft.Get_Minecraft_Mods_BASE_URLAsync(baseidfromurl);
                instwindow.UpdateProgress(40, lang.MC_txt_4);
                string installbasepath = await Task.Run(() => minecraft.Go_To_Base_Minecraft_FolderAsync(moddownloadurl));
                // The folder helpers return the literal string "Error" instead of throwing. Each
                // such result ends the flow with the failure message.
                if (installbasepath != "Error")
                {
                    instwindow.UpdateProgress(55, lang.MC_txt_5);
                    // The install window stops being topmost while the base install runs.
                    instwindow.SetTopmost(false);
                    await Task.Run(() => minecraft.Install_Mods_BaseAsync(modbasedownloadurl, installbasepath));
                }
                else
                {
                    instwindow.ShowResult(lang.MC_txt_8, false);
                    return;
                }
                // This confirmation is asked only after the base folder lookup succeeded.
                bool installbase = await instwindow.AskConfirmAsync(lang.MC_txt_7, lang.MC_txt_6);
                if (!installbase)
                {
                    instwindow.ShowResult(lang.MC_txt_8, false);
                    return;
                }

                instwindow.UpdateProgress(70, lang.MC_txt_10);
                string installmodspath = await Task.Run(() => minecraft.Go_To_Mcloader_Mods_FolderAsync(moddownloadurl));
                if (installmodspath == "Error")
                {
                    instwindow.ShowResult(lang.MC_txt_8, false);
                    return;
                }
                bool installmods = await instwindow.AskConfirmAsync(
                    lang.MC_txt_12, lang.MC_txt_11);
                if (!installmods)
                {
                    instwindow.ShowResult(lang.MC_txt_8, false);
                    return;
                }
                instwindow.UpdateProgress(90, lang.MC_txt_13);
                await Task.Run(() => minecraft.Install_Modsloader_And_ModsAsync(installmodspath, installbasepath, moddownloadurl));
                instwindow.ShowResult(lang.MC_txt_9, true);
                // The last-optimize time is recorded only when a game is selected. The install
                // itself does not need one.
                if (_selected != null)
                {
                    _games.LastOptimieUpdate(_selected.Id ?? "");
                    RememberLastDone(_selected);
                }
            }
            catch (Exception)
            {
                // The nested try stops a failure while showing the error result from escaping this
                // async void handler.
                try { instwindow.ShowResult(lang.MC_txt_8, false); } catch { }
            }
            finally
            {
                // Runs on every path, including the early returns above, so the optimize button is
                // always re-enabled.
                if (OptimizeBtnClick != null) OptimizeBtnClick.IsEnabled = true;
            }
        }

        /// <summary>
        /// Disables the button and shows the loading animation only while the session runs. The
        /// summary and prompts come after the UI has been restored.
        /// </summary>
        private async void MainOptimizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_selected == null) return;
            // Snapshot the game - _selected may be cleared while we're awaiting.
            var game = _selected;
            if (MainOptimizeButton != null) MainOptimizeButton.IsEnabled = false;
            if (loading_anim != null) loading_anim.Visibility = Visibility.Visible;
            GameOptimizeResult result;
            try
            {
                result = await GameOptimizeSession.RunAsync(game);
                if (result.Ok) RememberLastDone(game);
                // A backup check runs only when the session produced a config. It uses an empty id
                // if the game has none.
                if (result.HasConfig)
                    await CheckIfBackupAsync(game.Id ?? "");
            }
            finally
            {
                if (MainOptimizeButton != null) MainOptimizeButton.IsEnabled = true;
                if (loading_anim != null) loading_anim.Visibility = Visibility.Collapsed;
            }

            // The summary also reports a cancelled pick or a failure, because it depends on
            // `HasConfig` and not on `Ok`.
            if (result.HasConfig)
                ShowGConfigRunSummary(result.PickCancelled, result.Ok, result.Summary);

            // The upsell and the feedback prompt appear only after a successful run.
            if (result.Ok)
            {
                TryShowTrialFirstWinUpsell();
                await BetaFeedback.AskAfterOptimizeAsync(
                    XamlRoot, "game", game.Id ?? "", game.Name ?? "", game.Functions);
            }
        }
    }
}
